/*
 * Plain ranked card data whose cost comes from rank and rarity and can't be set.
 */
using Celeste.Mod.LeashOfMemories.UI;

namespace Celeste.Mod.LeashOfMemories.Game;

public struct NumberCard : ICardData
{
    public int Rank { get; set; }
    public int Value { get; set; }
    public Rarity Rarity { get; set; }
    public Card.Suit Suit { get; set; }
    public Players Owner { get; set; }

    public int Cost
    {
        // Rank 7 with rarity value 1 costs 3 + 2 = 5.
        get => (Rank <= 5 ? 2 : 3) + (int)Rarity * 2;
        set { }
    }
}

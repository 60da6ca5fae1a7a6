/*
 * Card data for a tableau card that carries a power and a modifier. Its cost is fixed at 6, and
 * setting Cost does nothing.
 */
using Celeste.Mod.LeashOfMemories.UI;

namespace Celeste.Mod.LeashOfMemories.Game;

public struct FaceCard : ICardData
{
    public int Rank { readonly get;
        set; }
    public int Value { readonly get;
        set; }
    public Card.Suit Suit { readonly get;
        set; }
    public Players Owner { readonly get;
        set; }

    public CardPower Power;

    public Modifier Modifier { readonly get;
        set; }
    
    public int Cost
    {
        get => 6;
        set { }
    }
}

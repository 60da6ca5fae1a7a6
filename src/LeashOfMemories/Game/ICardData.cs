/*
 * Common data for number, face and treat cards. Comparisons look only at Rank, with < and <= built
 * by negating >= and >, so equal ranks are neither less nor greater.
 */
using Celeste.Mod.LeashOfMemories.UI;

namespace Celeste.Mod.LeashOfMemories.Game;

public interface ICardData
{
    public int Rank { get; set; }
    public int Value { get; set; }
    public Card.Suit Suit { get; set; }
    public Players Owner { get; set; }
    public int Cost { get; set; }

    public static bool operator >(ICardData c1, ICardData c2) => c1.Rank > c2.Rank;
    public static bool operator >=(ICardData c1, ICardData c2) => c1.Rank >= c2.Rank;

    public static bool operator <(ICardData c1, ICardData c2) => !(c1 >= c2);
    public static bool operator <=(ICardData c1, ICardData c2) => !(c1 > c2);
}

/*
 * Moves a colour's RGB toward another's by at most maxMove, returning a fully opaque colour.
 */
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LeashOfMemories.UI;

public static class ColorExt
{
    public static Color Approach(this Color c1, Color c2, float maxMove)
    {
        // Wow I love pointless abstraction
        return new Color(Calc.Approach(c1.ToVector3(), c2.ToVector3(), maxMove));
    }
}

using Microsoft.Xna.Framework;

namespace Celeste.Mod.LeashOfMemories.Utils;

/// <summary>
/// Text in the 640x360 pixel HUD, drawn with the game's font scaled down to fit it.
/// </summary>
public static class TextUtils
{
    public enum Justification
    {
        Left,
        Center,
    }

    /// <summary>
    /// The font's size in the pixel HUD at a scale of one.
    /// </summary>
    private const float BaseScale = 0.15f;

    /// <summary>
    /// Centred vertically on position; Center also centres it horizontally, Left starts it there.
    /// </summary>
    public static void DrawText(Vector2 position, string text, Color color, Vector2 scale, Justification justification)
    {
        Vector2 justify = new(justification == Justification.Center ? 0.5f : 0f, 0.5f);
        ActiveFont.Draw(text, position, justify, scale * BaseScale, color);
    }

    public static float GetTextLength(string text)
    {
        return ActiveFont.Measure(text).X * BaseScale;
    }
}

using Monocle;

namespace Celeste.Mod.LeashOfMemories.Utils;

public static class LeashTags
{
    /// <summary>
    /// Entities drawn by PixelHudRenderer into the 640x360 pixel HUD.
    /// </summary>
    public static BitTag PixelHud;

    public static void Load()
    {
        PixelHud = new BitTag("PixelHud");
    }
}

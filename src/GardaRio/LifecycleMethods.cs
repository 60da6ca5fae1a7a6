/*
 * Runs module setup and teardown by calling the load and unload hooks of the heart, HUD renderer
 * and tag helpers.
 */
using Celeste.Mod.garrodex_Rival.Entities;
using Celeste.Mod.LeashOfMemories.Utils;
using Celeste.Mod.LeashOfMemories.Renderers;

namespace Celeste.Mod.GardaRio;

internal static class LifecycleMethods
{
    public static void OnLoad()
    {
        ShatteredHeart.Load();
        PixelHudRenderer.Load();
        LeashTags.Load();
    }

    public static void OnUnload()
    {
        ShatteredHeart.Unload();
        PixelHudRenderer.Unload();
    }
}

/*
 * Checks the module's load and unload. Creating Play loads the module, and disposing it unloads
 * it. The hooks listed in HookRegistry are therefore all present inside the using block and gone
 * after it. Also checks that each level gets the pixel HUD renderer.
 */
using System.Linq;
using Celeste.Mod;
using Celeste.Mod.LeashOfMemories.Renderers;
using Celeste.Mod.LeashOfMemories.UI;
using Monocle;
using MonoMod;
using Xunit;

namespace GardaRio.Tests;

public class LoadingTests
{
    [Fact]
    public void Load_installs_every_hook_and_Unload_removes_them()
    {
        // Failed-effect log lines already present are counted first, so only the five added by
        // this load are compared.
        int errors = Logger.Lines.Count(l => l.Contains("Failed loading effect"));
        using (new Play(Play.Room("a_00", "")))
        {
            string[] expected =
            [
                "On.Celeste.Player.Die", "On.Celeste.LevelLoader.LoadingThread", "On.Celeste.Level.LoadLevel",
                "On.Celeste.HeartGem.Collect", "Everest.Events.Level.OnLoadEntity", "IL.Celeste.Level.Render",
                "IL.Celeste.GameplayRenderer.Render", "IL.Celeste.TheoCrystal.Added", "IL.Celeste.TheoCrystal.Update",
                "IL.Celeste.Level.EnforceBounds", "Hook ExtendedVariants.Variants.JumpCount.RefillJumpBuffer",
            ];
            Assert.All(expected, h => Assert.Contains(h, HookRegistry.Installed));
            // Besides the named hooks, six ILHook entries are expected.
            Assert.Equal(6, HookRegistry.Installed.Count(h => h.StartsWith("ILHook ")));
            Assert.Equal(5, Logger.Lines.Count(l => l.Contains("Failed loading effect")) - errors);
            Assert.Null(Celeste.Mod.GardaRio.GardaRioModule.Rarity);
        }
        Assert.Empty(HookRegistry.Installed);
    }

    [Fact]
    public void Every_level_load_adds_the_pixel_hud_renderer_which_draws_pixel_hud_entities()
    {
        using var play = new Play(Play.Room("a_00", "{\"Name\": \"LeashOfMemories/Paw\"}"));
        play.Run("mouse 960 540\nframes 2");
        Assert.Single(play.Level.RendererList.Renderers.OfType<PixelHudRenderer>());
        // With the mouse at screen x 960, the paw icon is drawn on the pixelHud target between x
        // 300 and 330.
        Assert.Contains(DrawLog.Of("pixelHud"), e => e.Name == "icons/grog/LeashOfMemories/paw" && e.Position.X is > 300 and < 330);
        Assert.Contains("texture pixelHud", play.Run("screen"));
    }
}

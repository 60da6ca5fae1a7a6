/*
 * Adds a 640×360 HUD layer drawn at 3× scale. Each frame, BeforeRender clears an offscreen target
 * and draws the entities tagged LeashTags.PixelHud into it, and the patched Level.Render then
 * draws that target after the sub-HUD. Load hooks level loading to attach one renderer per level
 * under the level's "PixelHud" dynamic data. A second patch adds the PixelHud bit to the
 * HUD/SubHUD tag mask in GameplayRenderer.Render.
 */
using Celeste.Mod.Helpers;
using ModLifecycleAttributes = Celeste.Mod.Roslyn.ModLifecycleAttributes;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using MonoMod.Cil;
using MonoMod.Utils;

namespace Celeste.Mod.LeashOfMemories.Renderers;

public class PixelHudRenderer : Renderer
{
    /// <summary>
    /// Static, so every instance shares one target, created by the first constructor.
    /// </summary>
    private static VirtualRenderTarget Buffer;
    
    public PixelHudRenderer()
    {
        if (Buffer == null)
        {
            Buffer = VirtualContent.CreateRenderTarget("pixelHud", 640, 360);
        }
    }

    public static void BeginRender(BlendState blend = null)
    {
        // The identity matrix means content is drawn in buffer pixels, and point sampling keeps
        // them sharp.
        Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, blend ?? BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.Default, RasterizerState.CullNone, null, Matrix.Identity);
    }

    public static void EndRender()
    {
        Draw.SpriteBatch.End();
    }
    
    public override void BeforeRender(Scene scene)
    {
        base.BeforeRender(scene);
        GraphicsDevice gd = Engine.Graphics.GraphicsDevice;
        gd.SetRenderTarget(Buffer);
        // Cleared to transparent so that only this frame's tagged entities show when the buffer is
        // overlaid.
        gd.Clear(Color.Transparent);
        RenderContent(scene);
    }

    public override void Render(Scene scene)
    {
        // 640 × 3 = 1920, so once ScreenMatrix maps 1920×1080 to the window, the buffer covers the
        // screen.
        Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, null, Engine.ScreenMatrix * Matrix.CreateScale(3));
        Draw.SpriteBatch.Draw(Buffer, Vector2.Zero, Color.White);
        Draw.SpriteBatch.End();
    }

    private static void RenderContent(Scene scene)
    {
        // When the scene is null or no tagged entity is visible, the batch is never begun and the
        // buffer stays empty.
        if (scene?.Entities.HasVisibleEntities((int)Utils.LeashTags.PixelHud) != true) return;
        
        BeginRender();
        scene.Entities.RenderOnly((int)Utils.LeashTags.PixelHud);
        EndRender();
    }
    
    [ModLifecycleAttributes.OnLoad]
    internal static void Load()
    {
        On.Celeste.LevelLoader.LoadingThread += LevelLoaderOnLoadingThread;
        IL.Celeste.Level.Render += LevelOnRender;
        IL.Celeste.GameplayRenderer.Render += GameplayRendererOnRender;
    }
    
    [ModLifecycleAttributes.OnUnload]
    internal static void Unload()
    {
        On.Celeste.LevelLoader.LoadingThread -= LevelLoaderOnLoadingThread;
        IL.Celeste.Level.Render -= LevelOnRender;
        IL.Celeste.GameplayRenderer.Render -= GameplayRendererOnRender;
    }

    private static void LevelLoaderOnLoadingThread(On.Celeste.LevelLoader.orig_LoadingThread orig, LevelLoader self)
    {
        orig(self);
        PixelHudRenderer renderer = new PixelHudRenderer();
        // As a scene renderer it gets BeforeRender each frame. It is stored so the patched
        // Level.Render can fetch and draw it.
        self.Level.Add(renderer);
        DynamicData.For(self.Level).Set("PixelHud", renderer);
    }

    private static void LevelOnRender(ILContext il)
    {
        ILCursor c = new(il);

        // Places the cursor just after SubHudRenderer.Render, so the pixel HUD draws over the
        // sub-HUD.
        if (!c.TryGotoNextBestFit(MoveType.After, 
                i => i.MatchLdarg0(), 
                i => i.MatchLdfld<Level>("SubHudRenderer"), 
                i => i.MatchLdarg0(), 
                i => i.MatchCallvirt<Renderer>("Render")))
        {
            Logger.Log(LogLevel.Info, "DEBUG", "failed");
        }

        void RenderPixelHud(Level level)
        {
            DynamicData.For(level).Get<PixelHudRenderer>("PixelHud")?.Render(level);
        }

        // Pushes the Level for the delegate's parameter.
        c.EmitLdarg0();
        c.EmitDelegate(RenderPixelHud);
    }

    private static void GameplayRendererOnRender(ILContext il)
    {
        ILCursor c = new(il);

        if (!c.TryGotoNextBestFit(MoveType.After,
                i => i.MatchLdsfld(typeof(Tags), "HUD"), 
                i => i.MatchCall<BitTag>("op_Implicit"),
                i => i.MatchLdsfld(typeof(TagsExt), "SubHUD"), 
                i => i.MatchCall<BitTag>("op_Implicit"),
                i => i.MatchOr()))
        {
            Logger.Log(LogLevel.Info, "DEBUG", "failed");
        }

        int ExcludePixelHud(int orig)
        {
            // ORs the PixelHud bit into the HUD|SubHUD mask, so gameplay rendering leaves those
            // entities to this renderer.
            return orig | (int)Utils.LeashTags.PixelHud;
        }
        
        c.EmitDelegate(ExcludePixelHud);
    }
}

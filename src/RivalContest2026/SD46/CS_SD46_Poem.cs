/*
 * A cutscene shows one of three poem pages on the HUD and freezes the player until the page is
 * dismissed. Routine locks the player in the dummy state, adds a PoemPage and waits for its
 * ease-in. It then waits for menu confirm, waits for the ease-out and ends the cutscene, and OnEnd
 * gives the player back control. Each frame the page composes paper and parsed dialog text into a
 * lazily created render target before rendering. Render then draws that target faded and rotated,
 * with a bobbing confirm prompt. The target is disposed when the page is removed or the scene
 * ends.
 */
using System.Collections;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste.Mod.RivalContest2026.SD46;

public sealed class CS_SD46_Poem : CutsceneEntity {
    private sealed class PoemPage : Entity {
        private const float TextScale = .7f;
        private readonly MTexture paper;
        private readonly FancyText.Text text;
        private VirtualRenderTarget target;
        private float rotation, timer;
        private bool easingOut;
        private float alpha = 1, scale = 1;

        /// <summary>
        /// Indexes 0, 1 and 2 pick the dialog key for the poem text.
        /// </summary>
        public PoemPage(int index) {
            Tag = (int) Tags.HUD;
            string poemID = index switch {
                0 => "RIVALCONTEST2026_SD46_POEM_FEATHER",
                1 => "RIVALCONTEST2026_SD46_POEM_LIGHTS",
                2 => "RIVALCONTEST2026_SD46_POEM_HEART",
                _ => null
            };
            paper = GFX.Gui["poempage"];
            // The wrap width is divided by TextScale because the text is later drawn at 0.7 scale.
            // A 1000-pixel page gives (1000 - 120) / 0.7 ≈ 1257 layout units, which shrink back to
            // 880 pixels on screen and leave a 60-pixel margin on each side.
            text = FancyText.Parse(
                Dialog.Get(poemID),
                (int) ((paper.Width - 120) / TextScale),
                -1,
                1f,
                Color.Black * .6f
            );
            // The page is composed off-screen in BeforeRender so that Render only has to draw one
            // finished texture.
            Add(new BeforeRenderHook(BeforeRender));
        }

        /// <summary>
        /// p grows by DeltaTime, so the page takes about one second to ease in. It rises from 200
        /// pixels below the screen center, fades in and turns from -0.1 to 0.05 radians. The loop
        /// stops once p reaches 1, so the last frame lands just short of the end values.
        /// </summary>
        public IEnumerator EaseIn() {
            Audio.Play("event:/game/03_resort/memo_in");
            Vector2 center = new Vector2(Engine.Width, Engine.Height) / 2;
            Vector2 from = center + new Vector2(0, 200), to = center;
            float rFrom = -.1f, rTo = .05f;
            for (float p = 0f; p < 1f; p += Engine.DeltaTime) {
                float eased = Ease.CubeOut(p);
                Position = from + (to - from) * eased;
                alpha = eased;
                rotation = rFrom + (rTo - rFrom) * eased;
                yield return null;
            }
        }

        /// <summary>
        /// The step is 1.5 times DeltaTime, so the ease-out lasts about two thirds of a second.
        /// easingOut is set first so that the confirm prompt disappears at once. RemoveSelf at the
        /// end triggers Removed, which disposes the target.
        /// </summary>
        public IEnumerator EaseOut() {
            Audio.Play("event:/game/03_resort/memo_out");
            easingOut = true;
            Vector2 from = Position;
            Vector2 to = new Vector2(Engine.Width, Engine.Height) / 2 + new Vector2(0, -200);
            float rFrom = rotation, rTo = rotation + .1f;
            for (float p = 0f; p < 1f; p += Engine.DeltaTime * 1.5f) {
                float eased = Ease.CubeIn(p);
                Position = from + (to - from) * eased;
                alpha = 1 - eased;
                rotation = rFrom + (rTo - rFrom) * eased;
                yield return null;
            }
            RemoveSelf();
        }

        private void BeforeRender() {
            // The target is created on the first BeforeRender at the paper's size. Until then
            // Render returns early.
            target ??= VirtualContent.CreateRenderTarget(
                "rivalContest2026-sd46-poem",
                paper.Width,
                paper.Height
            );

            Engine.Graphics.GraphicsDevice.SetRenderTarget(target);
            // The target is cleared to transparent each frame so nothing from the previous frame
            // remains.
            Engine.Graphics.GraphicsDevice.Clear(Color.Transparent);
            Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);
            {
                paper.Draw(Vector2.Zero);
                // The text is centered on the paper (justify 0.5, 0.5) at the same scale used for
                // the wrap width.
                text.DrawJustifyPerLine(
                    new Vector2(paper.Width, paper.Height) / 2, new Vector2(.5f), Vector2.One * TextScale, 1f, 0, int.MaxValue
                );
            }
            Draw.SpriteBatch.End();
        }

        private void Dispose() {
            target?.Dispose();
            target = null;
        }

        /// <summary>
        /// Both removal and scene end release the render target, so it does not stay alive after
        /// the page.
        /// </summary>
        public override void Removed(Scene scene) { Dispose(); base.Removed(scene); }
        public override void SceneEnd(Scene scene) { Dispose(); base.SceneEnd(scene); }

        public override void Update() {
            // timer drives the prompt bob: while timer % 1 is below 0.25, the first quarter of
            // each second, the button sits 6 pixels lower.
            timer += Engine.DeltaTime;
            base.Update();
        }

        public override void Render() {
            if (Scene is Level level) {
                // Nothing is drawn while the level is frozen or paused, while a player corpse
                // exists, or while the cutscene is being skipped.
                if (level.FrozenOrPaused || level.RetryPlayerCorpse != null || level.SkippingCutscene) {
                    return;
                }
            }
            if (target == null) {
                return;
            }
            // The origin is the target's center, so Position is the page center and rotation
            // pivots around it.
            Draw.SpriteBatch.Draw(
                target, Position, target.Bounds, Color.White * alpha,
                rotation, new Vector2(target.Width, target.Height) / 2, scale, 0, 0
            );
            if (!easingOut) {
                // The prompt sits 40 pixels right of the unrotated page's bottom-right corner.
                GFX.Gui["textboxbutton"].DrawCentered(
                    Position + new Vector2(target.Width / 2 + 40, target.Height / 2 + (timer % 1f < .25f ? 6 : 0))
                );
            }
        }
    }

    private readonly Player player;
    private readonly int index;
    private PoemPage page;

    public CS_SD46_Poem(Player player, int index) : base(true) {
        this.player = player;
        this.index = index;
    }

    public override void OnBegin(Level level) {
        Add(new Coroutine(Routine()));
    }

    private IEnumerator Routine() {
        // The dummy state plus Locked keeps the player from moving or changing state while the
        // poem is shown.
        player.StateMachine.State = Player.StDummy;
        player.StateMachine.Locked = true;

        page = new PoemPage(index);
        Scene.Add(page);
        yield return page.EaseIn();

        while (!Input.MenuConfirm.Pressed) {
            yield return null;
        }

        Audio.Play("event:/ui/main/button_lowkey");
        yield return page.EaseOut();
        // page is cleared after a normal exit, where the page has already removed itself. If the
        // cutscene is skipped earlier, OnEnd still holds the page and removes it.
        page = null;

        EndCutscene(Level);
    }

    public override void OnEnd(Level level) {
        player.StateMachine.Locked = false;
        // The state is unlocked before it is set, because a locked state machine would keep the
        // player in the dummy state.
        player.StateMachine.State = Player.StNormal;
        page?.RemoveSelf();
    }
}

/*
 * Draws the walk button, using a different texture once the game state's Pass is set, and shows
 * the session's games won out of 5. A click tints the button green for a few frames and calls the
 * manager's Walk.
 */
using Celeste.Mod.GardaRio;
using Celeste.Mod.LeashOfMemories.Game;
using Celeste.Mod.LeashOfMemories.Utils;
using Microsoft.Xna.Framework;
using Monocle;


namespace Celeste.Mod.LeashOfMemories.UI
{
    public class WalkButton : Entity
    {
        private MTexture Button
        {
            get
            {
                if(!_manager.GameState.Pass)
                {
                    return GFX.Game["icons/grog/LeashOfMemories/walkButton"];
                }
                return GFX.Game["icons/grog/LeashOfMemories/walkButtonOn"];
            }
        }

        PlayerManager _manager;
        Color color;
        int _tintFrames;

        public WalkButton(PlayerManager manager)
        {
            _manager = manager;
            // Below the play area, clear of the hand.
            Position = new Vector2(380, 272);
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            Collider = new Hitbox(36, 12);
            Add(new ButtonHandler(() =>
            {
                color = new Color(0, 255, 0);
                // Render draws before it counts down, so after a click the button stays green for
                // 6 renders (5 down to 0) before it goes back to white.
                _tintFrames = 5;
                _manager.Walk();
            }, () => { }, null, null));
            Tag = LeashTags.PixelHud;
        }

        public override void Render()
        {
            // Subtracts half the 36x12 hitbox and then another (18, 6), drawing the texture's
            // corner at Position - (36, 12).
            Vector2 pos = Position - new Vector2(Width * 0.5f, Height * 0.5f) - new Vector2(18, 6);
            Button.Draw(pos, Vector2.Zero, color);
            if (_tintFrames == 0)
            {
                color = Color.White;
            }
            else
                _tintFrames--;

            // The same black-outline-then-white method as the deck count, 118 below the hitbox's
            // bottom-left corner.
            TextUtils.DrawText(BottomLeft + new Vector2(0, 118) + Vector2.UnitX, $"{GardaRioModule.Session.GamesWon}/5", Color.Black, Vector2.One,
                TextUtils.Justification.Left);
            TextUtils.DrawText(BottomLeft + new Vector2(0, 118) - Vector2.UnitX,
                $"{GardaRioModule.Session.GamesWon}/5", Color.Black, Vector2.One,
                TextUtils.Justification.Left);
            TextUtils.DrawText(BottomLeft + new Vector2(0, 118) + Vector2.UnitY,
                $"{GardaRioModule.Session.GamesWon}/5", Color.Black, Vector2.One,
                TextUtils.Justification.Left);
            TextUtils.DrawText(BottomLeft + new Vector2(0, 118) - Vector2.UnitY,
                $"{GardaRioModule.Session.GamesWon}/5", Color.Black, Vector2.One,
                TextUtils.Justification.Left);
            TextUtils.DrawText(BottomLeft + new Vector2(0, 118),
                $"{GardaRioModule.Session.GamesWon}/5", Color.White, Vector2.One,
                TextUtils.Justification.Left);
        }
    }
}

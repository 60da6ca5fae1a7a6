/*
 * A button in the pixel HUD whose ButtonHandler's first action sets the shared PlayerManager's
 * BarkMode, and whose texture shows that flag: the "On" image while BarkMode is true. Added gives
 * it its hitbox, handler and HUD tag.
 */
using Celeste.Mod.LeashOfMemories.Game;
using Celeste.Mod.LeashOfMemories.Utils;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LeashOfMemories.UI
{
    /// <summary>
    /// Turns bark mode on; the next two cards clicked are barked with.
    /// </summary>
    public class BarkButton : Entity
    {
        private MTexture Button
        {
            get
            {
                if (!_manager.BarkMode)
                {
                    return GFX.Game["icons/grog/LeashOfMemories/barkButton"];
                }
                return GFX.Game["icons/grog/LeashOfMemories/barkButtonOn"];
            }
        }

        PlayerManager _manager;

        public BarkButton(PlayerManager manager)
        {
            _manager = manager;
            // Beside the walk button, below the play area.
            Position = new Vector2(300, 272);
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            Collider = new Hitbox(36, 12);
            Add(new ButtonHandler(() => _manager.BarkMode = true, () => { }, null, null));
            Tag = LeashTags.PixelHud;
        }

        public override void Render()
        {
            // Width and Height come from the 36x12 hitbox, so this subtracts (36, 12) in all,
            // putting the texture's corner at (264, 260) for the starting position.
            Vector2 pos = Position - new Vector2(Width * 0.5f, Height * 0.5f) - new Vector2(18, 6);
            Button.Draw(pos);
        }
    }
}

/*
 * Draws the shop backdrop, an animated tail sprite and a puppy image that changes while the cursor
 * holds a left press over her. Her ButtonHandler does nothing on click and only tracks hover
 * through OnHover and OnUnhover.
 */
using System.Linq;
using Celeste.Mod.Entities;
using Celeste.Mod.LeashOfMemories.Utils;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LeashOfMemories.UI
{
    [CustomEntity("LeashOfMemories/ShopPuppygirl")]
    public class ShopPuppygirl : Entity
    {
        private Sprite FluffyFuckingTail;

        private ButtonHandler Handler;

        bool IsHovered = false;

        static MTexture ShopBackground => GFX.Game["shop/grog/LeashOfMemories/background"];
        static MTexture PuppyNormal => GFX.Game["shop/grog/LeashOfMemories/happy"];
        static MTexture PuppyWag => GFX.Game["shop/grog/LeashOfMemories/wag"];

        public ShopPuppygirl(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
            Collider = new Hitbox(64, 24);
            Depth = 1000;
            Tag = LeashTags.PixelHud;
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            FluffyFuckingTail = new Sprite(GFX.Game, "shop/grog/LeashOfMemories/tail/");
            // Subtracting Position makes the tail draw in the same origin-based space as the
            // background and puppy textures drawn at Vector2.Zero.
            FluffyFuckingTail.Position -= Position;
            FluffyFuckingTail.AddLoop("idle", "tail", 0.08f, Enumerable.Range(0, 18).ToArray());
            // The fast loop uses only the 9 odd frames at the same delay, so the full wag cycle
            // takes half as long as idle.
            FluffyFuckingTail.AddLoop("fast", "tail", 0.08f, Enumerable.Range(0,18).Where(x => (x%2 == 1)).ToArray());
            FluffyFuckingTail.Play("idle", false, false);
            Add(FluffyFuckingTail);
            Vector2 levelPos = SceneAs<Level>().Session.LevelData.Position;
            Add(Handler = new ButtonHandler(() => { }, () => { }, OnHover, OnUnhover));
            Handler.Offset = -(levelPos / 2) + new Vector2(72, 32);
        }

        void OnHover()
        {
            IsHovered = true;
        }
        void OnUnhover()
        {
            IsHovered = false;
        }

        public override void Render() {
            ShopBackground.Draw(Vector2.Zero, Vector2.Zero, Color.White);
            bool wag = IsHovered && Handler.IsLeftHeld;
            string animation = wag ? "fast" : "idle";
            // Called every frame; with restart false, Play keeps the running animation going when
            // the id is unchanged.
            FluffyFuckingTail.Play(animation, false, false);
            // base.Render draws the tail between the background and the puppy texture.
            base.Render();
            MTexture texture = wag ? PuppyWag : PuppyNormal;
            texture.Draw(Vector2.Zero, Vector2.Zero, Color.White);
        }

    }
}

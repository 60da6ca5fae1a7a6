/*
 * Renders a reroll button with the current reroll cost from the session. A click plays a note and
 * asks the tracked ShopManager, if there is one, to reroll.
 */
using Celeste.Mod.GardaRio;
using Celeste.Mod.Entities;
using Celeste.Mod.LeashOfMemories.Game;
using Celeste.Mod.LeashOfMemories.Utils;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LeashOfMemories.UI
{
    [CustomEntity("LeashOfMemories/RerollButton")]
    public class RerollButton : Entity
    {
        static MTexture Button => GFX.Game["icons/grog/LeashOfMemories/rerollButton"];
        ButtonHandler Handler;

        public RerollButton(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
            Collider = new Hitbox(24, 24);
            Depth = -100;
            Tag = LeashTags.PixelHud;
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            Vector2 levelPos = SceneAs<Level>().Session.LevelData.Position;
            Add(Handler = new ButtonHandler(OnClick, () => { }, null, null));
            // Moves the click area by half the level's position plus a fixed (74, 30), because
            // drawing happens at doubled room-relative coordinates rather than at Position.
            Handler.Offset = -(levelPos / 2) + new Vector2(74, 30);
        }

        void OnClick()
        {
            Audio.Play("event:/grog_leashofmemories/musicnote8");
            Scene.Tracker.GetEntity<ShopManager>()?.Reroll();
        }

        public override void Render()
        {
            base.Render();
            Vector2 levelPos = SceneAs<Level>().Session.LevelData.Position;
            // Draws relative to the room origin at double scale; the cost label uses the undoubled
            // room-relative position plus (148, 55).
            Button.Draw((Position - levelPos) * 2);
            int cost = GardaRioModule.Session.MetaState.RerollCost;
            TextUtils.DrawText(Position - levelPos + new Vector2(148, 55), $"${cost}", Color.Black, Vector2.One, TextUtils.Justification.Center);
        }
    }
}

// Stand-in for the CollabUtils2 mod's mini heart: a dashing player breaks it, it calls
// heartBroken, then hides and disables itself (it stays in the scene so what an override adds
// still runs).
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.CollabUtils2.Entities
{
    [CustomEntity("CollabUtils2/MiniHeart")]
    public class MiniHeart : Entity
    {
        public bool Broken;
        public MiniHeart(EntityData data, Vector2 offset, EntityID gid) : base(data.Position + offset)
        {
            Collider = new Hitbox(12, 12, -6, -6);
            Add(new PlayerCollider(OnPlayer));
        }

        private void OnPlayer(Player player)
        {
            if (Broken || !player.DashAttacking) return;
            Broken = true;
            heartBroken(player, null, SceneAs<Level>());
        }

        protected virtual void heartBroken(Player player, Holdable holdable, Level level)
        {
            Audio.Play("event:/game/general/crystalheart_blue_get");
            Visible = false;
            Collidable = false;
        }

        public override void Render() => DrawLog.Add("miniheart", Broken ? "broken" : "whole", Position);
    }
}

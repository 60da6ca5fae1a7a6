// Stand-in for the ChroniaHelper mod's pettable cat: a TalkComponent whose talk sets the session
// flag named by its catFlag attribute.
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.ChroniaHelper
{
    [CustomEntity("ChroniaHelper/PettableCat")]
    public class PettableCat : Entity
    {
        public PettableCat(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
            string flag = data.Attr("catFlag", "");
            Depth = data.Int("depth", 0);
            Collider = new Hitbox(16, 16, -8, -8);
            Add(new TalkComponent(new Rectangle(-16, -16, 32, 32), new Vector2(0, data.Int("interactorY", -12)), player =>
            {
                Audio.Play(data.Attr("catPetSound", ""));
                SceneAs<Level>().Session.SetFlag(flag, true);
            }));
        }
    }
}

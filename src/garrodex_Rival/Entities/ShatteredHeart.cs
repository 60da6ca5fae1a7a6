using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.garrodex_Rival.Entities;

/// <summary>
/// A crystal heart that shatters instead of being collected. ShatterBlock stays shut while any is
/// in the level.
/// </summary>
[CustomEntity("garrodex_Rival/ShatteredHeart")]
public class ShatteredHeart : HeartGem
{
    public ShatteredHeart(EntityData data, Vector2 offset) : base(data, offset)
    {
    }

    public static void Load()
    {
        On.Celeste.HeartGem.Collect += OnCollect;
    }

    public static void Unload()
    {
        On.Celeste.HeartGem.Collect -= OnCollect;
    }

    /// <summary>
    /// Any other heart is collected as before.
    /// </summary>
    private static void OnCollect(On.Celeste.HeartGem.orig_Collect orig, HeartGem self, Player player)
    {
        if (self is not ShatteredHeart)
        {
            orig(self, player);
            return;
        }
        Audio.Play(SFX.game_general_wallbreak_ice, self.Position);
        self.SceneAs<Level>().ParticlesFG.Emit(Refill.P_Shatter, 12, self.Center, Vector2.One * 8f);
        self.RemoveSelf();
    }
}

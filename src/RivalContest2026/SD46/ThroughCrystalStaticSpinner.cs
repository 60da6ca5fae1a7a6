using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.RivalContest2026.SD46;

/// <summary>
/// The game's crystal spinner in this map's own colours, red or blue by height.
/// </summary>
[Tracked]
public class ThroughCrystalStaticSpinner : CrystalStaticSpinner {
    public enum Colors {
        Red,
        Blue,
    }

    public ThroughCrystalStaticSpinner(EntityData data, Vector2 offset, Colors color)
        : base(data, offset, color == Colors.Red ? CrystalColor.Red : CrystalColor.Blue) {
    }
}

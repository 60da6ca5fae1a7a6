using Monocle;

namespace Celeste.Mod.RivalContest2026.SD46;

/// <summary>
/// Its presence in the level switches on the feather changes in SD46Hooks. Global, so it stays
/// for the whole level.
/// </summary>
[Tracked]
public class ThroughFlyFeatherController : Entity {
    public ThroughFlyFeatherController() {
        Tag = Tags.Global;
    }

    public static bool IsPresent(Scene scene) {
        return scene?.Tracker.GetEntity<ThroughFlyFeatherController>() != null;
    }

    public static bool IsPresent(Entity entity) {
        return IsPresent(entity.Scene);
    }
}

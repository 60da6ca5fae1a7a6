using Monocle;

namespace Celeste.Mod.RivalContest2026.SD46;

/// <summary>
/// Sets the music parameter "feather" to 1 while the player flies in the feather state, else 0,
/// each time that changes.
/// </summary>
public class ThroughMusicAmbienceHandler : Entity {
    private bool flying;

    public ThroughMusicAmbienceHandler() {
        Tag = Tags.Global;
    }

    public override void Update() {
        base.Update();
        Player player = Scene.Tracker.GetEntity<Player>();
        bool now = player != null && player.StateMachine.State == Player.StStarFly;
        if (now != flying) {
            flying = now;
            Audio.SetMusicParam("feather", flying ? 1f : 0f);
        }
    }
}

/*
 * Runs the ending cutscene: the player is locked in the dummy state and walks to a "far" node, and
 * dialogue plays. During the dialogue, ApproachAndSit walks the player to a "sit" node, sits them
 * down and pans the camera right. Afterwards all dash blocks are removed and the cutscene lingers
 * ten seconds before ending. OnEnd restores normal control and, if skipped, removes the dash
 * blocks itself.
 */
using System.Collections;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.garrodex_Rival.Entities;

[CustomEvent("garrodex_Rival/CS_Garrodex_Ending")]
public class CS_Garrodex_Ending : CutsceneEntity
{
    private readonly EventTrigger Trigger;

    private readonly Player Player;

    private readonly string EventId;

    public CS_Garrodex_Ending(EventTrigger trigger, Player player, string eventId) : base()
    {
        Trigger = trigger;
        Player = player;
        EventId = eventId;
    }

    public override void OnBegin(Level level)
    {
        Player.StateMachine.State = Player.StDummy;
        Player.StateMachine.Locked = true;
        Add(new Coroutine(Cutscene(level)));
    }

    private IEnumerator Cutscene(Level level)
    {
        Player.RefillDash();
        Player.RefillStamina();
        Player.ForceCameraUpdate = true;

        Vector2 fartherPos = CutsceneNode.Find("far").Position;
        yield return Player.DummyWalkTo(fartherPos.X);
        yield return 1f;

        // ApproachAndSit is passed as a dialogue event, so it runs when the dialogue reaches its
        // trigger.
        yield return Textbox.Say("RivalContest2026_garrodex_ending", ApproachAndSit);
        yield return 1f;
        foreach (DashBlock dashBlock in level.Tracker.GetEntitiesTrackIfNeeded<DashBlock>())
        {
            dashBlock.RemoveSelf();
        }

        yield return 10f;
        EndCutscene(level);
    }

    private IEnumerator ApproachAndSit()
    {
        Vector2 cutscenePos = CutsceneNode.Find("sit").Position;
        yield return 0.5f;
        yield return Player.DummyWalkTo(cutscenePos.X);

        yield return 0.5f;
        Player.DummyAutoAnimate = false;
        Player.Sprite.Play("sitDown");

        yield return 3f;
        // Stops if the cutscene is no longer in a level.
        if (Scene is not Level level)
            yield break;

        // Camera following is released first so that CameraTo controls the pan.
        Player.ForceCameraUpdate = false;
        yield return CameraTo(level.Camera.Position + new Vector2(80f,0f), 2f, Ease.BackOut);
    }

    public override void OnEnd(Level level)
    {
        Player.StateMachine.Locked = false;
        Player.StateMachine.State = Player.StNormal;

        // A skip can end the coroutine before the dash blocks are removed, so they are removed
        // here too.
        if (WasSkipped)
        {
            foreach (DashBlock dashBlock in level.Tracker.GetEntitiesTrackIfNeeded<DashBlock>())
            {
                dashBlock.RemoveSelf();
            }
        }
    }
}

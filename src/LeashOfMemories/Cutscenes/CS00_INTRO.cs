/*
 * Runs the intro cutscene: it holds the player still, shows a dialog, sets the blackout flag and
 * an introLoop counter of 10, then shows a second dialog. When the cutscene ends, the player is
 * teleported to room a_00 with a wake-up intro. At the following end of frame, a tutorial dialog
 * runs with the Paw disabled.
 */
using Celeste.Mod.Entities;
using Celeste.Mod.LeashOfMemories.Cards;
using Celeste.Mod.LeashOfMemories.Cutscenes;
using Celeste.Mod.LeashOfMemories.UI;
using Monocle;
using System.Collections;

namespace Celeste.Mod.LeashOfMemories.Cutscenes;

[CustomEvent("LeashOfMemories/CS00_INTRO")]
public class CS00_INTRO : CutsceneEntity
{
    public override void OnBegin(Level level)
    {
        Add(new Coroutine(Routine(level)));
    }

    public override void OnEnd(Level level)
    {
        level.OnEndOfFrame += () => {
            level.TeleportTo(level.Tracker.GetEntity<Player>(), "a_00", Player.IntroTypes.WakeUp);
            // This second deferral waits until after the teleport, so the player found here is the
            // one in the current scene.
            Engine.Scene.OnEndOfFrame += () => {
                // The tutorial runs as a coroutine on the player, not on this cutscene entity.
                Engine.Scene.Tracker.GetEntity<Player>().Add(new Coroutine(TutorialRoutine(Engine.Scene as Level)));
            };
        };
    }

    public IEnumerator Routine(Level level)
    {
        level.Tracker.GetEntity<Player>().StateMachine.State = Player.StDummy;

        yield return 1f;

        yield return Textbox.Say("grog_LeashOfMemories_introDialog");

        level.Session.SetFlag("blackout", true);
        level.Session.SetCounter("introLoop", 10);

        yield return 1f;

        yield return Textbox.Say("grog_LeashOfMemories_introDark");
        
        yield return 1f;
        EndCutscene(level);
    }

    public IEnumerator TutorialRoutine(Level level)
    {
        // The Paw is disabled only while the tutorial dialog is open.
        level.Tracker.GetEntity<Paw>().Disabled = true;
        yield return Textbox.Say("grog_LeashOfMemories_tutorialLMAO");
        level.Tracker.GetEntity<Paw>().Disabled = false;
    }
}

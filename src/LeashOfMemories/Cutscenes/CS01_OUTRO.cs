/*
 * Plays the ending: the player is frozen while flags grogEndingA through D are set at 2, 4, 8 and
 * 12 seconds, with sounds for the first three. The routine then waits forever, so the cutscene
 * only stops when skipped. OnEnd also sets grogEndingD, so a skip still reaches the final flag.
 */
using Celeste.Mod.Entities;
using Celeste.Mod.LeashOfMemories.Cards;
using Celeste.Mod.LeashOfMemories.Cutscenes;
using Monocle;
using System.Collections;

namespace Celeste.Mod.LeashOfMemories.Cutscenes;

[CustomEvent("LeashOfMemories/CS01_OUTRO")]
public class CS01_OUTRO : CutsceneEntity
{
    public override void OnBegin(Level level)
    {
        Add(new Coroutine(Routine(level)));
    }

    public override void OnEnd(Level level)
    {
        level.Session.SetFlag("grogEndingD", true);
    }

    public IEnumerator Routine(Level level)
    {
        level.Tracker.GetEntity<Player>().StateMachine.State = Player.StDummy;
        
        yield return 2f;
        level.Session.SetFlag("grogEndingA", true);
        Audio.Play(SFX.game_general_wallbreak_ice);

        yield return 2f;
        level.Session.SetFlag("grogEndingB", true);
        Audio.Play(SFX.game_general_wallbreak_ice);

        yield return 4f;
        level.Session.SetFlag("grogEndingC", true);
        Audio.Play("event:/grog_leashofmemories/lol");
        
        yield return 4f;
        level.Session.SetFlag("grogEndingD", true);
        while (true) yield return null;
    }
}

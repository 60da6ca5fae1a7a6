/*
 * Drives the mod's cutscenes through Play, which builds a level from JSON rooms, runs frames and
 * feeds inputs. Each test then checks the player's state, session flags and counters, the dialog
 * keys recorded in Textbox.Said and the sounds in Audio.Played. Inputs and checks fall at fixed
 * frame counts, so each test pins down its cutscene's timing.
 */
using Celeste;
using Celeste.Mod.LeashOfMemories.UI;
using Xunit;

namespace GardaRio.Tests;

public class CutsceneTests
{
    /// <summary>
    /// The doubled braces in the interpolated string become literal JSON braces. The event trigger
    /// covers x 0 to 100 and y 100 to 184 of the room and starts the named cutscene.
    /// </summary>
    private static string EventRoom(string name, string evt, string entities = "") =>
        Play.Room(name, entities, triggers: $"{{\"Name\": \"eventTrigger\", \"X\": 0, \"Y\": 100, \"Width\": 100, \"Height\": 84, \"Attributes\": {{\"event\": \"{evt}\"}}}}");

    [Fact]
    public void The_intro_talks_darkens_and_wakes_the_player_in_the_game_room_with_the_paw_held_during_the_tutorial()
    {
        // The intro ends in the second room, at x 400. It holds a Paw so the test can see the Paw
        // disabled while the tutorial text is up.
        using var play = new Play(EventRoom("intro", "LeashOfMemories/CS00_INTRO") + ", " +
            Play.Room("a_00", "{\"Name\": \"LeashOfMemories/Paw\"}", x: 400));
        play.Run("frames 80");
        Assert.Equal(Player.StDummy, play.Get<Player>().StateMachine.State);
        Assert.Equal(["grog_LeashOfMemories_introDialog"], Textbox.Said);
        Assert.False(play.Level.Session.GetFlag("blackout"));
        // Each confirm closes the text shown. The first leads into the blackout, after which the
        // introLoop counter reads 10 once the dark text is up.
        play.Run("press confirm\nframes 80");
        Assert.True(play.Level.Session.GetFlag("blackout"));
        Assert.Equal(10, play.Level.Session.GetCounter("introLoop"));
        Assert.Equal("grog_LeashOfMemories_introDark", Textbox.Said[^1]);
        play.Run("press confirm\nframes 80");
        Assert.Equal("a_00", play.Level.Session.Level);
        Assert.Equal(Player.IntroTypes.WakeUp, play.Get<Player>().IntroType);
        Assert.Equal("grog_LeashOfMemories_tutorialLMAO", Textbox.Said[^1]);
        Assert.True(play.Get<Paw>().Disabled);
        // Three frames after the tutorial text is confirmed, the Paw is enabled again.
        play.Run("press confirm\nframes 3");
        Assert.False(play.Get<Paw>().Disabled);
    }

    [Fact]
    public void A_confirm_before_the_text_is_up_does_not_end_it()
    {
        using var play = new Play(EventRoom("intro", "LeashOfMemories/CS00_INTRO"));
        // The confirm at frame 30 comes before the first text is up, so it does not close that
        // text, and the blackout flag is still clear 60 frames later.
        play.Run("frames 30\npress confirm\nframes 60");
        Assert.False(play.Level.Session.GetFlag("blackout"));
    }

    [Fact]
    public void The_outro_holds_the_player_and_sets_the_ending_flags_with_their_sounds()
    {
        using var play = new Play(EventRoom("outro", "LeashOfMemories/CS01_OUTRO"));
        // The ending flags are checked at cumulative frames 130, 255, 495 and 740. Each check
        // comes after one flag is set and before the next.
        play.Run("frames 130");
        Assert.Equal(Player.StDummy, play.Get<Player>().StateMachine.State);
        Assert.True(play.Level.Session.GetFlag("grogEndingA"));
        Assert.False(play.Level.Session.GetFlag("grogEndingB"));
        play.Run("frames 125");
        Assert.True(play.Level.Session.GetFlag("grogEndingB"));
        // By the time flag B is set, the ice wall-break sound has played exactly twice.
        Assert.Equal(2, Audio.Played.FindAll(s => s == SFX.game_general_wallbreak_ice).Count);
        play.Run("frames 240");
        Assert.True(play.Level.Session.GetFlag("grogEndingC"));
        Assert.Contains("event:/grog_leashofmemories/lol", Audio.Played);
        Assert.False(play.Level.Session.GetFlag("grogEndingD"));
        play.Run("frames 245");
        Assert.True(play.Level.Session.GetFlag("grogEndingD"));
    }
}

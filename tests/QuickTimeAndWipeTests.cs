/*
 * Exercises AuroraHelper QuickTimeEvent zones, whose entities are gone a few frames after load
 * while their tasks live on in QuickTimeEventManager. While a task waits, time runs at its
 * Slowdown and a prompt is drawn. A matching input sets FlagAfter, and for a dash it also moves
 * the player to the zone. A timeout or an early release kills the player. The last test covers
 * RainbowDeathWipe set as the session's wipe.
 */
using System.Linq;
using Celeste;
using Celeste.Mod.GardaRio;
using Celeste.Mod.WeldeLix;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

namespace GardaRio.Tests;

public class QuickTimeAndWipeTests
{
    /// <summary>A zone of radius 10 at x, y (room coordinates).</summary>
    private static string Zone(int x, int y, int button, string more = "") =>
        $"{{\"Name\": \"AuroraHelper/QuickTimeEvent\", \"X\": {x}, \"Y\": {y}, \"Nodes\": [[{x + 10}, {y}]], " +
        $"\"Attributes\": {{\"Button\": {button}, \"FlagAfter\": \"done{button}\"{more}}}}}";

    /// <summary>
    /// Joins the names of all text entries drawn to the screen target with a bar, so Contains can
    /// find a prompt fragment anywhere in them.
    /// </summary>
    private static string Hud() => string.Join("|", DrawLog.Of("screen").Where(e => e.Kind == "text").Select(e => e.Name));

    [Fact]
    public void A_zone_slows_time_shows_its_prompt_and_a_matching_dash_teleports_and_sets_the_flag()
    {
        // Zone(50, 150, 2) gives a node at 60,150 and the FlagAfter done2.
        using var play = new Play(Play.Room("a_00", Zone(50, 150, 2, ", \"Slowdown\": 0.5")));
        play.Run("frames 3");
        Assert.Null(play.Get<QuickTimeEvent>());
        // The last argument makes Assert.Equal compare the two times to five decimal places.
        Assert.Equal(Engine.RawDeltaTime * 0.5f, Engine.DeltaTime, 5);
        Assert.Contains("DASH ", Hud());
        Assert.Contains("(1.0s)", Hud());
        // Button 2 needs a rightward dash, so a dash aimed left sets no flag.
        play.Run("aim -1 0\npress dash\nframes 1"); // the wrong way: nothing happens
        Assert.False(play.Level.Session.GetFlag("done2"));
        // After the right dash the player's center is the zone position 50,150, and one frame
        // later time runs at normal speed again.
        play.Run("player 40 160\nframes 30\naim 1 0\npress dash\nframes 1");
        Assert.True(play.Level.Session.GetFlag("done2"));
        Assert.Equal(new Vector2(50, 150), play.Get<Player>().Center);
        play.Run("frames 1");
        Assert.Equal(Engine.RawDeltaTime, Engine.DeltaTime, 5);
    }

    [Fact]
    public void Running_out_of_time_kills_the_player_and_clears_every_task()
    {
        using var play = new Play(Play.Room("a_00", Zone(40, 155, 0) + ", " + Zone(45, 155, 8)));
        // Nothing answers the zones for buttons 0 and 8. By frame 62 time has run out, the player
        // has died, time speed is normal again and no PRESS prompt is drawn.
        play.Run("frames 62");
        Assert.True(play.Level.Entities.OfType<PlayerDeadBody>().Any());
        Assert.Equal(Engine.RawDeltaTime, Engine.DeltaTime, 5);
        Assert.DoesNotContain(DrawLog.Of("screen"), e => e.Name == "PRESS ");
    }

    [Fact]
    public void The_slowest_slowdown_of_the_waiting_tasks_wins()
    {
        // Of the factors 0.5 and 0.2, the smaller one applies. Answering button 9 with grab leaves
        // only the 0.5 zone waiting.
        using var play = new Play(Play.Room("a_00", Zone(40, 155, 0, ", \"Slowdown\": 0.5") + ", " + Zone(45, 155, 9, ", \"Slowdown\": 0.2")));
        play.Run("frames 3");
        Assert.Equal(Engine.RawDeltaTime * 0.2f, Engine.DeltaTime, 5);
        play.Run("press grab\nframes 1");
        Assert.True(play.Level.Session.GetFlag("done9"));
        play.Run("frames 1");
        Assert.Equal(Engine.RawDeltaTime * 0.5f, Engine.DeltaTime, 5);
    }

    [Fact]
    public void Dash_directions_must_match_in_sign_on_both_axes()
    {
        // Button 1 maps to up-right and button 6 to left.
        Assert.Equal(new Vector2(1, -1), QuickTimeEventManager.GetDirForButton(1));
        Assert.Equal(new Vector2(-1, 0), QuickTimeEventManager.GetDirForButton(6));
        using var play = new Play(Play.Room("a_00", Zone(40, 155, 1)));
        play.Run("frames 2\naim 1 0\npress dash\nframes 1");
        Assert.False(play.Level.Session.GetFlag("done1"));
        // The diagonal 0.7,-0.7 matches (1,-1) in sign on both axes, which the purely rightward
        // dash did not.
        play.Run("frames 10\naim 0.7 -0.7\npress dash\nframes 1");
        Assert.True(play.Level.Session.GetFlag("done1"));
    }

    [Fact]
    public void A_held_task_is_handed_to_the_next_zone_of_its_button_and_released_there()
    {
        // Both zones use button 8 with Hold. The Replace removes the default FlagAfter done8 that
        // Zone writes first, so each zone keeps only its own pressed or released flag.
        string zones = Zone(40, 155, 8, ", \"Hold\": true, \"FlagAfter\": \"pressed\"") + ", " + Zone(200, 155, 8, ", \"Hold\": true, \"FlagAfter\": \"released\"");
        using var play = new Play(Play.Room("a_00", zones.Replace("\"FlagAfter\": \"done8\", ", "")));
        play.Run("frames 2\nhold jump\nframes 2");
        Assert.True(play.Level.Session.GetFlag("pressed"));
        Assert.Contains("HOLD ", Hud());
        // Moving to the second zone while jump is still held turns its prompt to RELEASE.
        play.Run("player 200 160\nframes 2");
        Assert.Contains("RELEASE ", Hud());
        Assert.False(play.Level.Session.GetFlag("released"));
        play.Run("release jump\nframes 1");
        Assert.True(play.Level.Session.GetFlag("released"));
        Assert.False(play.Get<Player>().Dead);
    }

    [Fact]
    public void Letting_go_of_a_hold_early_kills()
    {
        using var play = new Play(Play.Room("a_00", Zone(40, 155, 9, ", \"Hold\": true")));
        // Releasing grab five frames into the hold kills the player.
        play.Run("frames 2\nhold grab\nframes 5\nrelease grab\nframes 2");
        Assert.True(play.Level.Entities.OfType<PlayerDeadBody>().Any());
    }

    [Fact]
    public void A_death_in_a_rainbow_wipe_map_wipes_out_and_in_and_respawns_the_player()
    {
        // The session names the wipe, and the spinner at 100,160 kills the player placed on it.
        using var play = new Play(Play.Room("a_00", "{\"Name\": \"spinner\", \"X\": 100, \"Y\": 160}"), "\"SID\": \"test\", \"Wipe\": \"GardaRio/RainbowDeathWipe\"");
        play.Run("player 100 162\nframes 40");
        var wipe = Assert.IsType<RainbowDeathWipe>(play.Level.Wipe);
        Assert.False(wipe.WipeIn);
        // The out-wipe draws a primitives batch of 4788 vertices.
        Assert.Contains(DrawLog.Of("screen"), e => e.Kind == "primitives" && e.Name == "4788 vertices");
        Assert.True(wipe.Percent > 0);
        // Thirty frames later a new wipe instance is wiping in, the first has completed and the
        // player has respawned.
        play.Run("frames 30");
        var wipeIn = Assert.IsType<RainbowDeathWipe>(play.Level.Wipe);
        Assert.True(wipeIn.WipeIn);
        Assert.True(wipe.Completed);
        Assert.False(play.Get<Player>().Dead);
        // Once the in-wipe completes, the level has no wipe left.
        play.Run("frames 40");
        Assert.True(wipeIn.Completed);
        Assert.Null(play.Level.Wipe);
    }
}

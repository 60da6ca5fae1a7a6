/*
 * Checks the SD46 map's hooks, which these tests turn on by setting the session SID. Spinners are
 * replaced by ThroughCrystalStaticSpinner, colored by height. A feather controller, and outside
 * the B side a music handler, are added at level start. Die clears a private forced-death flag. A
 * poem trigger shows a page while holding the player, and a mini heart shatters the spinners. Some
 * tests also run without the SID to show the vanilla path.
 */
using System.Linq;
using System.Reflection;
using Celeste;
using Celeste.Mod.RivalContest2026.SD46;
using Microsoft.Xna.Framework;
using Xunit;

namespace GardaRio.Tests;

public class SD46Tests
{
    private const string SD46 = "\"SID\": \"RivalContest2026/1-Maps/SD46\"";

    private static string Spinner(int x, int y) => $"{{\"Name\": \"spinner\", \"X\": {x}, \"Y\": {y}}}";

    [Fact]
    public void Spinners_above_minus_1300_are_red_and_the_rest_blue_in_SD46_only()
    {
        // The room sits at y -1400, so spinners at room y 95 and 100 land at -1305 and -1300. The
        // first is above -1300 and turns red, and the second turns blue.
        string rooms = Play.Room("a_00", Spinner(100, 95) + ", " + Spinner(100, 100), y: -1400);
        using (var play = new Play(rooms, SD46))
        {
            var spinners = play.Level.Entities.OfType<ThroughCrystalStaticSpinner>().OrderBy(s => s.Y).ToArray();
            Assert.Equal([CrystalColor.Red, CrystalColor.Blue], spinners.Select(s => s.Color));
            Assert.Equal(-1305, spinners[0].Y);
            // The replacements are tracked under their own type, and none are tracked as
            // CrystalStaticSpinner.
            Assert.Equal(2, play.Level.Tracker.GetEntities<ThroughCrystalStaticSpinner>().Count);
            Assert.Empty(play.Level.Tracker.GetEntities<CrystalStaticSpinner>());
        }
        using (var play = new Play(rooms))
        {
            Assert.Empty(play.Level.Entities.OfType<ThroughCrystalStaticSpinner>());
            Assert.Equal(2, play.Level.Tracker.GetEntities<CrystalStaticSpinner>().Count);
        }
    }

    [Fact]
    public void Level_start_adds_the_feather_controller_and_on_the_normal_side_the_music_handler()
    {
        string rooms = Play.Room("a_00", "{\"Name\": \"flyFeather\", \"X\": 200, \"Y\": 160}");
        // On the B side the feather controller is present but no music handler is added.
        using (var play = new Play(rooms, SD46 + ", \"Mode\": \"BSide\""))
        {
            play.Run("frames 1");
            Assert.True(ThroughFlyFeatherController.IsPresent(play.Level));
            Assert.Null(play.Get<ThroughMusicAmbienceHandler>());
        }
        using (var play = new Play(rooms, SD46))
        {
            play.Run("frames 1");
            // IsPresent is shown accepting the level in one case and the player in another.
            Assert.True(ThroughFlyFeatherController.IsPresent(play.Get<Player>()));
            Assert.NotNull(play.Get<ThroughMusicAmbienceHandler>());
            // Touching the feather at 200,160 starts star flight and sets the feather music
            // parameter to 1. After the player moves away and 150 frames pass, the parameter is
            // back to 0.
            play.Run("frames 2\nplayer 200 160\nframes 2");
            Assert.Equal(Player.StStarFly, play.Get<Player>().StateMachine.State);
            Assert.Equal(1f, Audio.MusicParams["feather"]);
            play.Run("player 40 160\nframes 150");
            Assert.Equal(0f, Audio.MusicParams["feather"]);
        }
        using (var play = new Play(rooms))
        {
            play.Run("frames 1");
            Assert.False(ThroughFlyFeatherController.IsPresent(play.Level));
        }
    }

    [Fact]
    public void A_death_through_Die_clears_the_forced_death_flag()
    {
        using var play = new Play(Play.Room("a_00", ""), SD46);
        // The flag is a private static field of SD46Hooks, reached by reflection through the
        // controller's assembly.
        var flag = typeof(ThroughFlyFeatherController).Assembly.GetType("Celeste.Mod.RivalContest2026.SD46.SD46Hooks")
            .GetField("forceDieOutOfInvincibleFeather", BindingFlags.NonPublic | BindingFlags.Static);
        flag.SetValue(null, true);
        // Die returns a non-null body, and the flag is false afterwards.
        Assert.NotNull(play.Get<Player>().Die(Vector2.Zero));
        Assert.False((bool)flag.GetValue(null));
    }

    [Fact]
    public void Talking_at_a_poem_shows_its_page_until_confirm_and_lets_the_player_go()
    {
        // The trigger covers x 20 to 60 and y 140 to 170 and shows poem index 2.
        string trigger = "{\"Name\": \"RivalsContest2026/SD46/PoemInteractTrigger\", \"X\": 20, \"Y\": 140, \"Width\": 40, \"Height\": 30, \"Attributes\": {\"index\": 2}}";
        using var play = new Play(Play.Room("a_00", trigger), SD46);
        // A talk press inside the trigger locks the player in the dummy state and draws the page
        // text "A heart." on some draw target.
        play.Run("frames 2\npress talk\nframes 30");
        var player = play.Get<Player>();
        Assert.Equal(Player.StDummy, player.StateMachine.State);
        Assert.True(player.StateMachine.Locked);
        Assert.Contains(Monocle.DrawLog.Targets.Values.SelectMany(t => t), e => e.Name == "A heart.");
        // The first confirm does not free the player. The second returns them to the normal state,
        // unlocked, with the memo_out sound.
        play.Run("press confirm\nframes 60");
        Assert.Equal(Player.StDummy, player.StateMachine.State);
        play.Run("press confirm\nframes 60");
        Assert.Equal(Player.StNormal, player.StateMachine.State);
        Assert.False(player.StateMachine.Locked);
        Assert.Contains("event:/game/03_resort/memo_out", Audio.Played);
    }

    [Fact]
    public void Breaking_the_mini_heart_shatters_every_spinner_two_frames_later()
    {
        // In a room at y -1400, spinners at room y 20 sit at -1380, above -1300, so both are SD46
        // replacements.
        string entities = Spinner(100, 20) + ", " + Spinner(200, 20) + ", {\"Name\": \"RivalsContest2026/SD46/MiniHeartShatterCrystalsOnCollect\", \"X\": 250, \"Y\": 150}";
        using var play = new Play(Play.Room("a_00", entities, y: -1400), SD46);
        play.Run("player 250 155\nframes 1");
        Assert.Equal(2, play.Level.Tracker.GetEntities<ThroughCrystalStaticSpinner>().Count);
        // The burst sound has not played yet in the frame of the dash into the heart. Four frames
        // later it has, and every replacement spinner is gone.
        play.Run("press dash");
        Assert.DoesNotContain("event:/game/06_reflection/boss_spikes_burst", Audio.Played);
        play.Run("frames 4");
        Assert.Contains("event:/game/06_reflection/boss_spikes_burst", Audio.Played);
        Assert.Empty(play.Level.Tracker.GetEntities<ThroughCrystalStaticSpinner>());
    }
}

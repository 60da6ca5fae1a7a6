/*
 * Checks two garrodex_Rival pieces. The first is a ShatterBlock that stays solid while any
 * ShatteredHeart remains and breaks into debris once the last heart is broken, without completing
 * the level. The second is the CS_Garrodex_Ending cutscene started by an event trigger, checked
 * played in full and skipped at two points.
 */
using System.Linq;
using Celeste;
using Celeste.Mod.garrodex_Rival.Entities;
using Xunit;

namespace GardaRio.Tests;

public class ShatterAndEndingTests
{
    /// <summary>
    /// The block is 16 by 24 at 200,100.
    /// </summary>
    private const string Block = "{\"Name\": \"garrodex_Rival/ShatterBlock\", \"X\": 200, \"Y\": 100, \"Width\": 16, \"Height\": 24}";

    private static string Heart(int x) => $"{{\"Name\": \"garrodex_Rival/ShatteredHeart\", \"X\": {x}, \"Y\": 150}}";

    [Fact]
    public void The_block_stays_until_the_last_shattered_heart_is_broken_then_bursts_into_debris()
    {
        using var play = new Play(Play.Room("a_00", Block + ", " + Heart(80) + ", " + Heart(140)));
        // Dashing through the heart at 80 leaves one heart, and the block stays solid and visible.
        play.Run("frames 2\nplayer 80 160\naim 1 0\npress dash\nframes 2");
        Assert.Single(play.Level.Entities.OfType<ShatteredHeart>());
        Assert.False(play.Level.Completed);
        var block = play.Get<ShatterBlock>();
        Assert.True(block.Collidable && block.Visible);
        // Breaking the second heart removes the block with the stone break sound and 6 debris of
        // texture debris/4. The level stays incomplete.
        play.Run("frames 30\nplayer 140 160\npress dash\nframes 3");
        Assert.Null(play.Get<ShatterBlock>());
        Assert.Contains("event:/game/general/wall_break_stone", Audio.Played);
        Assert.Equal(6, play.Level.Entities.OfType<Debris>().Count());
        Assert.All(play.Level.Entities.OfType<Debris>(), d => Assert.Equal("debris/4", d.image.Texture.AtlasPath));
        Assert.False(play.Level.Completed);
    }

    [Fact]
    public void A_room_with_no_hearts_opens_at_once_and_other_hearts_are_collected_as_before()
    {
        // With no ShatteredHeart in the room, the block is gone within two frames.
        using var play = new Play(Play.Room("a_00", Block));
        play.Run("frames 2");
        Assert.Null(play.Get<ShatterBlock>());
        // A vanilla HeartGem added at runtime is still collected and completes the level.
        var heart = new HeartGem(new(60, 150));
        play.Level.Add(heart);
        play.Run("frames 1\nplayer 60 160\naim 1 0\npress dash\nframes 1");
        Assert.True(heart.Collected);
        Assert.True(play.Level.Completed);
    }

    /// <summary>
    /// The cutscene uses two nodes, far at x 100 and sit at x 150, and a dash block at 280. The
    /// event trigger spans x 0 to 60.
    /// </summary>
    private static string EndingRoom() => Play.Room("a_00",
        "{\"Name\": \"cutsceneNode\", \"X\": 100, \"Y\": 160, \"Attributes\": {\"nodeName\": \"far\"}}, " +
        "{\"Name\": \"cutsceneNode\", \"X\": 150, \"Y\": 160, \"Attributes\": {\"nodeName\": \"sit\"}}, " +
        "{\"Name\": \"dashBlock\", \"X\": 280, \"Y\": 120, \"Width\": 16, \"Height\": 40}",
        triggers: "{\"Name\": \"eventTrigger\", \"X\": 0, \"Y\": 100, \"Width\": 60, \"Height\": 84, \"Attributes\": {\"event\": \"garrodex_Rival/CS_Garrodex_Ending\"}}");

    [Fact]
    public void The_ending_walks_talks_sits_pans_removes_the_dash_blocks_and_lets_the_player_go()
    {
        using var play = new Play(EndingRoom());
        // At frame 60 the player is locked and has walked to the far node.
        play.Run("frames 60");
        var player = play.Get<Player>();
        Assert.True(player.StateMachine.Locked);
        Assert.Equal(100, player.X);
        play.Run("frames 70");
        Assert.Equal(["RivalContest2026_garrodex_ending"], Textbox.Said);
        // The camera x is taken once the dialog has begun, so the later pan can be measured
        // against it.
        float camera = play.Level.Camera.X;
        // By frame 610 the player is sitting at the sit node and the camera has panned 80 pixels
        // right. The dash block stays until the text is confirmed.
        play.Run("frames 480");
        Assert.Equal(150, player.X);
        Assert.Equal("sitDown", player.Sprite.CurrentAnimationID);
        Assert.Equal(camera + 80, play.Level.Camera.X);
        Assert.NotNull(play.Get<DashBlock>());
        // After the confirm the dash block is gone, but the player stays locked. Control returns
        // only within the next 600 frames.
        play.Run("press confirm\nframes 90");
        Assert.Null(play.Get<DashBlock>());
        Assert.True(player.StateMachine.Locked);
        play.Run("frames 600");
        Assert.False(player.StateMachine.Locked);
        Assert.Equal(Player.StNormal, player.StateMachine.State);
    }

    [Fact]
    public void Skipping_the_ending_still_removes_the_dash_blocks_and_gives_the_player_back()
    {
        using (var play = new Play(EndingRoom()))
        {
            // Skipping at frame 30 still removes the dash blocks and unlocks the player, and a
            // right dash then plays its dash sound.
            play.Run("frames 30\nskip\nframes 2");
            Assert.Null(play.Get<DashBlock>());
            var player = play.Get<Player>();
            Assert.False(player.StateMachine.Locked);
            Assert.Equal(Player.StNormal, player.StateMachine.State);
            play.Run("aim 1 0\npress dash\nframes 2");
            Assert.Contains("event:/char/madeline/dash_red_right", Audio.Played);
        }
        // Skipped during the dialogue, its trigger no longer walks the player to the seat.
        using (var play = new Play(EndingRoom()))
        {
            // Skipping at frame 160, during the dialog, leaves the player in the normal state left
            // of the sit node at 150.
            play.Run("frames 160\nskip\nframes 300");
            var player = play.Get<Player>();
            Assert.Equal(Player.StNormal, player.StateMachine.State);
            Assert.True(player.X < 150);
        }
    }
}

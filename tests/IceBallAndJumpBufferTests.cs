/*
 * Checks two contest entities. The first is the LinkedIceBallBlock: each ice ball at its nodes
 * bounces the player and breaks, and the block cracks, then shatters and sets its flag once every
 * ball is broken. The second is the DontCapJumpsOnDashRefillController, which changes what a dash
 * refill does to the ExtendedVariants jump buffer. The buffer is a private static field read and
 * written through reflection. Its value lasts beyond a single test, so each test sets it before
 * acting.
 */
using System.Linq;
using System.Reflection;
using Celeste;
using Celeste.Mod.galdafen_RivalContest2026.Entities;
using ExtendedVariants.Variants;
using Monocle;
using Xunit;

namespace GardaRio.Tests;

public class IceBallAndJumpBufferTests
{
    /// <summary>
    /// The block is 32 by 16 at 100,100, with balls at nodes 60,150 and 200,150. flagOnBreak names
    /// the session flag set when the block finally breaks.
    /// </summary>
    private const string Block = "{\"Name\": \"galdafen_RivalContest2026/LinkedIceBallBlock\", \"X\": 100, \"Y\": 100, \"Width\": 32, \"Height\": 16, " +
        "\"Nodes\": [[60, 150], [200, 150]], \"Attributes\": {\"flagOnBreak\": \"broken\"}}";

    /// <summary>
    /// The field is static, so SetValue and GetValue take null as the target.
    /// </summary>
    private static readonly FieldInfo Buffer = typeof(JumpCount).GetField("jumpBuffer", BindingFlags.NonPublic | BindingFlags.Static);

    [Fact]
    public void Landing_on_every_ball_cracks_then_shatters_the_block_and_sets_its_flag()
    {
        // The session lists broken among its flags, and the test checks that the flag starts
        // clear.
        using var play = new Play(Play.Room("a_00", Block), "\"SID\": \"test\", \"Flags\": [\"broken\"]");
        Assert.False(play.Level.Session.GetFlag("broken"));
        // With its bottom at 152, the player lands on the ball at 60,150. It is pushed up to a
        // bottom of 148, given upward speed, and the ball breaks.
        play.Run("frames 2\nplayer 60 152\nframes 1");
        var player = play.Get<Player>();
        Assert.Equal(148, player.Bottom);
        Assert.True(player.Speed.Y < 0);
        Assert.Contains("event:/RivalContest2026/galdafen/linkediceballblock_iceball_break", Audio.Played);
        // With one of the two balls broken, the block only cracks and stays in the level.
        play.Run("frames 15");
        Assert.Contains("event:/RivalContest2026/galdafen/linkediceballblock_crack", Audio.Played);
        Assert.NotNull(play.Get<LinkedIceBallBlock>());
        // Breaking the last ball, at 200,150, breaks the block into 8 Debris and sets the flag,
        // and the player survives.
        play.Run("player 200 152\nframes 20");
        Assert.Contains("event:/RivalContest2026/galdafen/linkediceballblock_break", Audio.Played);
        Assert.Null(play.Get<LinkedIceBallBlock>());
        Assert.Equal(8, play.Level.Entities.OfType<Debris>().Count());
        Assert.True(play.Level.Session.GetFlag("broken"));
        Assert.False(player.Dead);
    }

    [Fact]
    public void Touching_a_ball_below_its_kill_plane_kills_or_when_moving_up_does_not_break_it()
    {
        using (var play = new Play(Play.Room("a_00", Block)))
        {
            // With its bottom at 155, below the ball's kill plane, the contact kills the player
            // and the ball does not break.
            play.Run("frames 2\nplayer 60 155\nframes 2");
            Assert.True(play.Get<Player>() == null);
            Assert.DoesNotContain("event:/RivalContest2026/galdafen/linkediceballblock_iceball_break", Audio.Played);
        }
        using (var play = new Play(Play.Room("a_00", Block)))
        {
            play.Run("frames 2");
            var player = play.Get<Player>();
            // At 154 but moving upward, the same contact neither kills the player nor breaks the
            // ball.
            player.Position = new(60, 154);
            player.Speed.Y = -10;
            play.Run("frames 2");
            Assert.False(player.Dead);
            Assert.DoesNotContain("event:/RivalContest2026/galdafen/linkediceballblock_iceball_break", Audio.Played);
        }
    }

    [Fact]
    public void With_the_controller_a_dash_refill_raises_the_jump_buffer_but_never_lowers_it()
    {
        // The variant trigger covers the whole 320 by 184 room and sets JumpCount to 3.
        string room = Play.Room("a_00", "{\"Name\": \"galdafen_RivalContest2026/DontCapJumpsOnDashRefillController\"}",
            triggers: "{\"Name\": \"ExtendedVariantMode/ExtendedVariantTrigger\", \"X\": 0, \"Y\": 0, \"Width\": 320, \"Height\": 184, \"Attributes\": {\"variantChange\": \"JumpCount\", \"newValue\": 3}}");
        using var play = new Play(room);
        play.Run("frames 2");
        // A buffer already above what the refill gives is kept, so 5 stays 5.
        Buffer.SetValue(null, 5);
        play.Run("aim 1 0\npress dash\nframes 2");
        Assert.Equal(5, Buffer.GetValue(null));
        // Starting from 0, the refill raises the buffer to 2 under a JumpCount of 3.
        Buffer.SetValue(null, 0);
        play.Run("press dash\nframes 2");
        Assert.Equal(2, Buffer.GetValue(null));
        // The harness's state dump reports the same buffer value.
        Assert.Contains("jump buffer 2", play.Run("state"));
    }

    [Fact]
    public void Without_the_controller_the_refill_caps_the_buffer()
    {
        using var play = new Play(Play.Room("a_00", ""));
        play.Run("frames 2");
        Buffer.SetValue(null, 5);
        play.Run("aim 1 0\npress dash\nframes 2");
        // Without the controller, the same refill brings 5 down to 0.
        Assert.Equal(0, Buffer.GetValue(null));
    }

    [Fact]
    public void A_load_that_is_not_a_transition_sets_the_buffer_and_a_transition_leaves_it()
    {
        string controller = "{\"Name\": \"galdafen_RivalContest2026/DontCapJumpsOnDashRefillController\"}";
        using var play = new Play(Play.Room("a_00", controller) + ", " + Play.Room("b_00", controller, x: 400));
        // JumpCount is set to 4 directly through the trigger manager, without a trigger entity.
        ExtendedVariants.Module.ExtendedVariantsModule.Instance.TriggerManager.SetVariantValue(ExtendedVariants.Module.ExtendedVariantsModule.Variant.JumpCount, 4);
        Buffer.SetValue(null, 7);
        // A transition load keeps the buffer at 7, while the respawn load after it sets it to 3
        // under the count of 4.
        play.Level.TeleportTo(play.Get<Player>(), "b_00", Player.IntroTypes.Transition);
        Assert.Equal(7, Buffer.GetValue(null));
        play.Level.TeleportTo(play.Get<Player>(), "a_00", Player.IntroTypes.Respawn);
        Assert.Equal(3, Buffer.GetValue(null));
    }
}

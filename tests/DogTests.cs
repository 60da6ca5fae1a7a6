/*
 * Covers the dog entity VibeCodedTheoCrystal and the PettableCat companion placed with it. Petting
 * goes through a talk prompt that needs the enable_dog_petting session flag and a wait after the
 * dog was last set down. The dog's sprite turns toward whoever pets or holds it. Only one dog is
 * kept per room, and a dog that falls out of the room is removed with its companion.
 */
using System.Linq;
using Celeste;
using Celeste.Mod.ChroniaHelper;
using Celeste.Mod.GardaRio;
using Xunit;

namespace GardaRio.Tests;

public class DogTests
{
    /// <summary>
    /// The default y of 160 matches the floor height the players in these tests stand at.
    /// </summary>
    private static string Dog(int x, int y = 160) => $"{{\"Name\": \"GardaRio/VibeCodedTheoCrystal\", \"X\": {x}, \"Y\": {y}}}";

    /// <summary>
    /// This session JSON fragment sets the SID and lists enable_dog_petting among the flags, which
    /// petting requires.
    /// </summary>
    private const string Petting = "\"SID\": \"test\", \"Flags\": [\"enable_dog_petting\"]";

    [Fact]
    public void The_dog_is_petted_after_the_prompt_wait_and_woofs_squishes_and_faces_the_player()
    {
        using var play = new Play(Play.Room("a_00", Dog(60)), Petting);
        play.Run("frames 2");
        var dog = play.Get<VibeCodedTheoCrystal>();
        var pet = play.Get<PettableCat>();
        // The companion sits one pixel below the dog's center.
        Assert.Equal(dog.Center.Y + 1, pet.Center.Y);
        var talk = pet.Get<TalkComponent>();
        // The talk press comes at frame 7, before the prompt is up, so it neither enables anything
        // nor makes the dog woof.
        play.Run("player 60 160\nframes 5\npress talk\nframes 2"); // too early: the prompt is not up yet
        Assert.False(talk.Enabled);
        Assert.DoesNotContain("event:/modded/sunset_doggy/woof", Audio.Played);
        // By frame 27 the prompt is on.
        play.Run("frames 20");
        Assert.True(talk.Enabled);
        play.Run("player 50 160\npress talk\nframes 3");
        Assert.Contains("event:/modded/sunset_doggy/woof", Audio.Played);
        Assert.False(play.Level.Session.GetFlag("specialflag_woof"));
        // The sign of Scale.X gives the facing, and a magnitude above 1 on X with below 1 on Y
        // shows the squish. The player at x 50 is left of the dog at 60, so X is negative.
        Assert.True(dog.sprite.Scale.X < -1f); // squished, and turned to the player on its left
        Assert.True(dog.sprite.Scale.Y < 1f);

        // Carried away from where it was placed and set down, it still turns to whoever pets it.
        play.Run("frames 60\nplayer 55 160\npress grab\nframes 2\nplayer 200 160\nframes 2\npress grab\nframes 30");
        // The dog was set down at the player's x of 200.
        Assert.Equal(200, dog.X);
        // At x 192 the player is left of the dog at 200, and at x 208 right of it. Facing
        // therefore follows where the dog is now, not where it was placed at x 60.
        play.Run("player 192 160\nframes 30\npress talk\nframes 3");
        Assert.True(dog.sprite.Scale.X < -1f);
        play.Run("frames 60\nplayer 208 160\nframes 30\npress talk\nframes 3");
        Assert.True(dog.sprite.Scale.X > 1f);
    }

    [Fact]
    public void The_prompt_waits_for_the_flag_and_restarts_its_wait_when_the_dog_is_picked_up()
    {
        // Without the petting flag, the prompt is still off after 40 frames, which is longer than
        // the wait.
        using (var play = new Play(Play.Room("a_00", Dog(60))))
        {
            play.Run("frames 40");
            Assert.False(play.Get<PettableCat>().Get<TalkComponent>().Enabled);
        }
        using (var play = new Play(Play.Room("a_00", Dog(50)), Petting))
        {
            // A grab at frame 20 picks the dog up, and the prompt stays off while it is held.
            play.Run("frames 20\npress grab\nframes 2");
            var dog = play.Get<VibeCodedTheoCrystal>();
            Assert.True(dog.Hold.IsHeld);
            Assert.False(play.Get<PettableCat>().Get<TalkComponent>().Enabled);
            // 19 frames after the drop the prompt is still off, and 20 frames later it is on, so
            // the wait restarts from the drop.
            play.Run("press grab\nframes 19");
            Assert.False(dog.Hold.IsHeld);
            Assert.False(play.Get<PettableCat>().Get<TalkComponent>().Enabled);
            play.Run("frames 20");
            Assert.True(play.Get<PettableCat>().Get<TalkComponent>().Enabled);
        }
    }

    [Fact]
    public void Of_several_dogs_only_the_one_nearest_the_player_stays_with_one_companion()
    {
        // Of the dogs at 250, 70 and 150, only the one at 70 remains, with a single companion.
        using var play = new Play(Play.Room("a_00", Dog(250) + ", " + Dog(70) + ", " + Dog(150)));
        play.Run("frames 2");
        var dog = Assert.Single(play.Level.Entities.OfType<VibeCodedTheoCrystal>());
        Assert.Equal(70, dog.X);
        Assert.Single(play.Level.Entities.OfType<PettableCat>());
    }

    [Fact]
    public void A_carried_dog_faces_its_holder_and_a_loose_one_its_way()
    {
        using var play = new Play(Play.Room("a_00", Dog(50)));
        play.Run("frames 2\npress grab\nframes 2");
        var dog = play.Get<VibeCodedTheoCrystal>();
        var player = play.Get<Player>();
        // Facing is set directly on the player while the dog is held, and the sprite follows it
        // within two frames.
        player.Facing = Facings.Left;
        play.Run("frames 2");
        Assert.True(dog.sprite.Scale.X < 0);
        player.Facing = Facings.Right;
        play.Run("frames 2");
        Assert.True(dog.sprite.Scale.X > 0);
        play.Run("press grab\nframes 1");
        // Once released, the dog faces the way it moves, so a leftward speed gives a negative X
        // scale.
        dog.Speed.X = -60;
        play.Run("frames 5");
        Assert.True(dog.sprite.Scale.X < 0);
    }

    [Fact]
    public void A_dog_falling_below_the_room_dies_and_takes_its_companions()
    {
        // The floor solid spans only x 0 to 100, so the dog at 200 has nothing under it and falls
        // out of the room.
        string room = "{\"Name\": \"a_00\", \"Width\": 320, \"Height\": 184, \"Entities\": [{\"Name\": \"player\", \"X\": 40, \"Y\": 160}, " +
            "{\"Name\": \"solid\", \"X\": 0, \"Y\": 160, \"Width\": 100, \"Height\": 24}, " + Dog(200) + "]}";
        using var play = new Play(room);
        play.Run("frames 2");
        var dog = play.Get<VibeCodedTheoCrystal>();
        play.Run("frames 60");
        // Within 60 frames the dog is dead, and both it and its companion are gone from the level.
        Assert.True(dog.dead);
        Assert.Null(play.Get<VibeCodedTheoCrystal>());
        Assert.Null(play.Get<PettableCat>());
    }
}

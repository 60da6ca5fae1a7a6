/*
 * Drives the LeashOfMemories shop with mouse clicks. The shop room holds the manager, the reroll
 * and leave buttons, the shop puppy and the Paw cursor, and the room a_00 holds the card game.
 * Money, reroll cost and deck live in GardaRioModule.Session.MetaState, which Shop initializes
 * before the first frame. Purchases and rerolls are checked there, and the deck carries into the
 * game after leaving.
 */
using System.Linq;
using Celeste.Mod.GardaRio;
using Celeste.Mod.LeashOfMemories.Game;
using Celeste.Mod.LeashOfMemories.UI;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;
using Card = Celeste.Mod.LeashOfMemories.UI.Card;

namespace GardaRio.Tests;

public class ShopTests
{
    /// <summary>
    /// The shop room, at x 400, is listed first. Leaving sends the player to a_00.
    /// </summary>
    private const string Rooms =
        "{\"Name\": \"shop\", \"X\": 400, \"Width\": 320, \"Height\": 184, \"Entities\": [{\"Name\": \"player\", \"X\": 40, \"Y\": 160}, " +
        "{\"Name\": \"LeashOfMemories/ShopManager\"}, {\"Name\": \"LeashOfMemories/RerollButton\"}, {\"Name\": \"LeashOfMemories/LeaveThisFuckingShopButton\"}, " +
        "{\"Name\": \"LeashOfMemories/ShopPuppygirl\"}, {\"Name\": \"LeashOfMemories/Paw\"}]}, " +
        "{\"Name\": \"a_00\", \"Width\": 320, \"Height\": 184, \"Entities\": [{\"Name\": \"player\", \"X\": 40, \"Y\": 160}, " +
        "{\"Name\": \"LeashOfMemories/Paw\"}, {\"Name\": \"LeashOfMemories/GameStateManager\"}]}";

    /// <summary>The mouse where the paw's tip is at a point of the gameplay view.</summary>
    private static string Mouse(Vector2 view) => $"mouse {(view.X + 4) * 6:0} {(view.Y + 6) * 1080 / 184:0}";

    /// <summary>
    /// Moves the mouse to the view point, waits two frames, clicks the left button and waits two
    /// more.
    /// </summary>
    private static string Click(Vector2 view) => $"{Mouse(view)}\nframes 2\nclick left\nframes 2";

    /// <summary>
    /// Through Mouse, Reroll becomes mouse 468, 211: (74+4)*6 = 468, and (30+6)*1080/184 ≈ 211.3,
    /// which rounds to 211.
    /// </summary>
    private static readonly Vector2 Reroll = new(74, 30), Leave = new(28, 88), Puppy = new(50, 30);

    private static Play Shop(int money)
    {
        var play = new Play(Rooms);
        // Initialize runs after Play is built and before any frame, and Money is set after it so
        // the reset does not overwrite it.
        GardaRioModule.Session.MetaState.Initialize();
        GardaRioModule.Session.MetaState.Money = money;
        play.Run("frames 2");
        return play;
    }

    private static Card[] Offers(Play play) => play.Level.Entities.OfType<Card>().ToArray();

    [Fact]
    public void The_shop_sells_cards_rerolls_and_leaves_with_the_bought_cards_in_the_deck()
    {
        using var play = Shop(100);
        Card[] offers = Offers(play);
        // The shop offers 10 cards: 3 treats, 3 face cards and 4 number cards.
        Assert.Equal(3, offers.Count(c => c.CardData is TreatCard));
        Assert.Equal(3, offers.Count(c => c.CardData is FaceCard));
        Assert.Equal(4, offers.Count(c => c.CardData is NumberCard));
        Assert.Contains(DrawLog.Of("pixelHud"), e => e.Name == "money: 100");

        Card bought = offers.First(c => c.CardData is NumberCard);
        // The card's position is halved to give the view point Click takes. The bought card leaves
        // the scene and its cost is taken from the money.
        play.Run(Click(bought.Position / 2));
        Assert.Equal(100 - bought.CardData.Cost, GardaRioModule.Session.MetaState.Money);
        Assert.Null(bought.Scene);

        int money = GardaRioModule.Session.MetaState.Money;
        // The first reroll costs 1, removes every old offer and deals 10 new ones.
        play.Run(Click(Reroll));
        Assert.Equal(money - 1, GardaRioModule.Session.MetaState.Money);
        Assert.DoesNotContain(offers, c => c.Scene != null);
        Assert.Equal(10, Offers(play).Length);

        // After leaving, the deck holds 37 cards, two of them with the bought card's rank and
        // suit. 150 frames into a_00, player 1's deck and hand together hold all 37.
        play.Run(Click(Leave) + "\nframes 90");
        Assert.Equal("a_00", play.Level.Session.Level);
        var deck = GardaRioModule.Session.MetaState.Deck;
        Assert.Equal(37, deck.Count);
        Assert.Equal(2, deck.Count(c => c.Rank == bought.CardData.Rank && c.Suit == bought.CardData.Suit));
        play.Run("frames 150");
        var game = play.Get<GameStateManager>();
        Assert.Equal(37, game.Player1.Deck.Count + game.Player1.Hand.Count);
    }

    [Fact]
    public void Rerolls_cost_one_three_five_and_do_nothing_when_money_is_short()
    {
        using var play = Shop(9);
        // Starting from 9, the reroll at cost 1 leaves 8 and the one at cost 3 leaves 5, with the
        // cost now 5. The next takes the last 5 and raises the cost to 7. The fourth, at 0 money,
        // changes neither the money nor the offers.
        play.Run(Click(Reroll) + "\n" + Click(Reroll));
        Assert.Equal(9 - 1 - 3, GardaRioModule.Session.MetaState.Money);
        Assert.Equal(5, GardaRioModule.Session.MetaState.RerollCost);
        Card[] offers = Offers(play);
        play.Run(Click(Reroll));
        Assert.Equal(0, GardaRioModule.Session.MetaState.Money);
        Assert.Equal(7, GardaRioModule.Session.MetaState.RerollCost);
        play.Run(Click(Reroll));
        Assert.Equal(0, GardaRioModule.Session.MetaState.Money);
        // Comparing with [] checks that every earlier offer still in the scene is still among the
        // current offers.
        Assert.Equal(offers.Where(c => c.Scene != null).Except(Offers(play)), []);
    }

    [Fact]
    public void An_unaffordable_card_stays_and_its_tooltip_shows_the_cost_in_red()
    {
        using var play = Shop(0);
        Card offer = Offers(play).First(c => c.CardData is FaceCard);
        // With no money, the face card that costs 6 stays in the shop, and its tooltip draws the
        // cost in red.
        play.Run(Click(offer.Position / 2));
        Assert.NotNull(offer.Scene);
        Assert.Equal(0, GardaRioModule.Session.MetaState.Money);
        Assert.Contains(DrawLog.Of("pixelHud"), e => e.Name == "cost: 6" && e.Color == Color.Red);
    }

    [Fact]
    public void The_puppy_wags_its_tail_while_hovered_with_the_left_button_held()
    {
        using var play = Shop(0);
        // Hovering the puppy shows the happy frame. Holding the left button over it shows wag, and
        // releasing the button takes wag away.
        play.Run(Mouse(Puppy) + "\nframes 3");
        Assert.Contains(DrawLog.Of("pixelHud"), e => e.Name == "shop/grog/LeashOfMemories/happy");
        play.Run("hold left\nframes 3");
        Assert.Contains(DrawLog.Of("pixelHud"), e => e.Name == "shop/grog/LeashOfMemories/wag");
        play.Run("release left\nframes 3");
        Assert.DoesNotContain(DrawLog.Of("pixelHud"), e => e.Name == "shop/grog/LeashOfMemories/wag");
    }
}

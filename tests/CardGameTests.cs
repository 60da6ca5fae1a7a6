/*
 * Drives the card game inside a running level through the Play harness's script commands
 * ("frames", "mouse", "click") and checks the logic players, the UI hand, piles and DrawLog
 * output. Most tests share one shape: build the two rooms, run 150 frames so both hands are dealt,
 * fetch the GameStateManager, reshape its state directly, then click HUD positions and wait frames
 * for animations and the opponent's turn. Rule checks on suits, validity and powers call the logic
 * methods directly instead. Hold puts an extra card into both the logic hand and the UI hand so a
 * test can click it.
 */
using System.Linq;
using Celeste.Mod.GardaRio;
using Celeste.Mod.LeashOfMemories.Cards;
using Celeste.Mod.LeashOfMemories.Game;
using Celeste.Mod.LeashOfMemories.UI;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;
using Card = Celeste.Mod.LeashOfMemories.UI.Card;

namespace GardaRio.Tests;

public class CardGameTests
{
    /// <summary>
    /// Two rooms: a_00 holds the player, the Paw and the GameStateManager, and "shop" sits beside
    /// it at X 400; a won game is expected to move the session's level to "shop".
    /// </summary>
    private const string Rooms = "{\"Name\": \"a_00\", \"Width\": 320, \"Height\": 184, \"Entities\": [{\"Name\": \"player\", \"X\": 40, \"Y\": 160}, " +
        "{\"Name\": \"LeashOfMemories/Paw\"}, {\"Name\": \"LeashOfMemories/GameStateManager\"}]}, " +
        "{\"Name\": \"shop\", \"X\": 400, \"Width\": 320, \"Height\": 184, \"Entities\": [{\"Name\": \"player\", \"X\": 40, \"Y\": 160}]}";

    /// <summary>The mouse over a point of the 640x360 pixel HUD, with the camera at the room's origin.</summary>
    private static string Mouse(Vector2 hud) => $"mouse {(hud.X / 2 + 4) * 6:0} {(hud.Y / 2 + 6) * 1080 / 184:0}";

    /// <summary>
    /// Moves the mouse, waits two frames, clicks and waits two more, so the move and the click land
    /// on separate frames. Mouse maps a 640x360 HUD point to screen pixels: WalkButton (380, 272)
    /// gives x (190 + 4) * 6 = 1164 and y (136 + 6) * 1080 / 184 ≈ 833.
    /// </summary>
    private static string Click(Vector2 hud) => $"{Mouse(hud)}\nframes 2\nclick left\nframes 2";

    /// <summary>
    /// HUD positions of the two buttons, in the same coordinates as a Card's Position, which Click
    /// is also given.
    /// </summary>
    private static readonly Vector2 WalkButton = new(380, 272), BarkButton = new(300, 272);

    [Fact]
    public void A_won_game_deals_plays_walks_scores_pays_and_goes_to_the_shop()
    {
        using var play = new Play(Rooms);
        // 150 frames let the opening deal finish, so both hands hold eight cards.
        play.Run("frames 150");
        var game = play.Get<GameStateManager>();
        Assert.Equal(8, game.UIHand.Hand.Count);
        Assert.Equal(8, game.Player2.Hand.Count);
        // Nothing left to draw, and an opponent with nothing to play: this is the last round.
        game.Player1.Deck.Clear();
        game.Player2.Deck.Clear();
        game.Player2.ClearHand();
        // The hand's last card is the one clicked; 120 frames then cover the play and the
        // opponent's reply.
        Card chosen = game.UIHand.Hand[^1];
        play.Run(Click(chosen.Position) + "\nframes 120");
        Assert.Equal(chosen.CardData, game.State.Lead);
        Assert.True(game.Pass); // the opponent walked
        play.Run(Click(WalkButton) + "\nframes 120");
        Assert.Equal(1, game.Player1.Score);
        // The won card ends four pixels from (200, 360), compared to three decimal places.
        Assert.Equal(4, Vector2.Distance(new Vector2(200, 360), chosen.Position), 3); // the won card flew to player one's pile
        // The deck ran dry while this round was dealt, so one more round is played, and walked away.
        play.Run(Click(WalkButton) + "\nframes 120");
        // Expected money is 15; the lost-game test uses the same 10 and 4 but subtracts the
        // opponent's score instead of adding the win.
        Assert.Equal(10 + 1 + 4, GardaRioModule.Session.MetaState.Money);
        Assert.Contains(DrawLog.Of("pixelHud"), e => e.Name == "your winner");
        // A click at the HUD centre (320, 180) leaves the end screen; 90 frames cover the move to
        // the next room.
        play.Run(Click(new Vector2(320, 180)) + "\nframes 90");
        Assert.Equal(1, GardaRioModule.Session.GamesWon);
        Assert.Equal("shop", play.Level.Session.Level);
    }

    [Fact]
    public void A_lost_game_with_few_wins_completes_the_area()
    {
        using var play = new Play(Rooms);
        play.Run("frames 150");
        var game = play.Get<GameStateManager>();
        game.Player1.Deck.Clear();
        game.Player2.Deck.Clear();
        // Walking every turn hands each round to the opponent; the loop stops once a GameEndUI
        // exists, and the bound of 20 keeps a game that never ends from hanging the test.
        for (int i = 0; i < 20 && play.Get<GameEndUI>() == null; i++) play.Run(Click(WalkButton) + "\nframes 120");
        int lost = game.Player2.Score;
        Assert.True(lost > 0);
        // With lost = 3, for example, the expected money is 10 - 3 + 4 = 11.
        Assert.Equal(10 - lost + 4, GardaRioModule.Session.MetaState.Money);
        play.Run(Click(new Vector2(320, 180)) + "\nframes 5");
        // After a lost game the same centre click completes the area instead of moving to the
        // shop.
        Assert.True(play.Level.Completed);
    }

    [Fact]
    public void Only_valid_number_cards_are_clickable_and_an_invalid_click_does_nothing()
    {
        using var play = new Play(Rooms);
        play.Run("frames 150");
        var game = play.Get<GameStateManager>();
        // Walking first gives the opponent the lead, so player one's cards are then judged against
        // it.
        play.Run(Click(WalkButton) + "\nframes 150"); // the opponent leads
        Assert.Equal(Players.P2, game.State.Lead.Owner);
        var invalid = game.UIHand.Hand.FirstOrDefault(c => c.CardData is NumberCard n && !game.Player1.ValidateCard(n));
        // A card is clickable exactly when it is not a number card or is a valid number card, so
        // face cards stay clickable whatever the lead.
        Assert.All(game.UIHand.Hand, c => Assert.Equal(c.CardData is not NumberCard n || game.Player1.ValidateCard(n), c.Collidable));
        // If every number card in this deal beats the lead there is nothing invalid to click, and
        // the test ends here.
        if (invalid == null) return;
        var lead = game.State.Lead;
        // No frames follow the click; the lead and the hand must be unchanged anyway.
        play.Run(Click(invalid.Position));
        Assert.Equal(lead, game.State.Lead);
        Assert.Contains(invalid, game.UIHand.Hand);
    }

    [Fact]
    public void Bark_puts_both_cards_under_the_deck_and_redraws_one_from_the_discard_pile()
    {
        using var play = new Play(Rooms);
        play.Run("frames 150");
        var game = play.Get<GameStateManager>();
        // With an empty hand the opponent can only walk, so player one keeps the turn.
        game.Player2.ClearHand(); // the opponent walks
        // A card won from player two stays player two's; its pile card and its logic card are copies, as at a round's end.
        var won = new NumberCard { Rank = 9, Value = 9, Suit = Card.Suit.Mind, Owner = Players.P2 };
        // The pile card and the logic discard are set up separately, one in the UI pile and one in
        // the player's discard list.
        var onPile = new Card(game.P1Discard.Position, won);
        play.Level.Add(onPile);
        game.P1Discard.Add(onPile);
        game.Player1.DiscardCards([won]);
        Card a = game.UIHand.Hand[0], b = game.UIHand.Hand[^1];
        play.Run(Click(BarkButton));
        Assert.True(game.Player1.BarkMode);
        // Clicking two cards in bark mode ends the mode; the cards go to the end of the deck in
        // click order.
        play.Run(Click(a.Position) + "\n" + Click(b.Position));
        Assert.False(game.Player1.BarkMode);
        Assert.Equal([a.CardData, b.CardData], game.Player1.Deck.TakeLast(2));
        ICardData drawn = Assert.Single(game.Player1.RecentDraw);
        // The redrawn card equals the won card with only its owner changed, so ownership passes to
        // the barker.
        Assert.Equal(won with { Owner = Players.P1 }, drawn);
        // The hand holds the very object recorded in RecentDraw, not an equal copy.
        Assert.Contains(game.Player1.Hand, c => ReferenceEquals(c, drawn));
        Assert.Empty(game.Player1.Discard);
        Assert.DoesNotContain(onPile, game.P1Discard.Area);
        // Redrawn, it is the barker's: clicked, it leads for player one.
        play.Run("frames 150");
        Card redrawn = game.UIHand.Hand.Single(c => c.CardData == drawn);
        play.Run(Click(redrawn.Position) + "\nframes 30");
        Assert.Equal(Players.P1, game.State.Lead.Owner);
        Assert.Contains(redrawn, game.UIPlayArea.Area);
        Assert.DoesNotContain(game.Player1.Hand, c => ReferenceEquals(c, drawn));
    }

    [Fact]
    public void A_second_click_on_the_card_barked_with_waits_for_another_card()
    {
        using var play = new Play(Rooms);
        play.Run("frames 150");
        var game = play.Get<GameStateManager>();
        // A face card is added by hand, and 90 frames let its UI card settle before it is clicked.
        Card face = Hold(game, new SpiritQueen().Initialize());
        play.Run("frames 90");
        // The second click on the same face card must not pair it with itself: Barked stays that
        // card until a different card is clicked.
        play.Run(Click(BarkButton) + "\n" + Click(face.Position) + "\n" + Click(face.Position));
        Assert.Same(face.CardData, game.Player1.Barked);
        Card other = game.UIHand.Hand.First(c => c != face);
        play.Run(Click(other.Position));
        Assert.Equal([face.CardData, other.CardData], game.Player1.Deck.TakeLast(2));
    }

    [Fact]
    public void Suits_and_rarity_decide_which_card_beats_the_lead()
    {
        // Suit matching is one-way: Body matches None but None does not match Body, and a two-part
        // suit such as BodyMind matches either of its parts in both directions.
        Assert.True(Card.Suit.Body.SuitEquals(Card.Suit.None));
        Assert.False(Card.Suit.None.SuitEquals(Card.Suit.Body));
        Assert.True(Card.Suit.BodyMind.SuitEquals(Card.Suit.Mind));
        Assert.True(Card.Suit.Body.SuitEquals(Card.Suit.BodyMind));
        Assert.False(Card.Suit.BodyMind.SuitEquals(Card.Suit.Spirit));
        Assert.True(Card.Suit.Ego.SuitEquals(Card.Suit.SpiritEgo));
        Assert.False(Card.Suit.Ego.SuitEquals(Card.Suit.Mind));

        using var play = new Play(Rooms);
        play.Run("frames 2");
        var game = play.Get<GameStateManager>();
        // Against a 9 Body Uncommon lead: a Rare 3 wins, a Common 10 loses, an equal 9 loses, an
        // Uncommon 10 wins and a Legendary Mind 10 loses, so suit must match, rarity outranks
        // value, and value breaks ties only within the same rarity.
        game.State.Lead = new NumberCard { Rank = 9, Value = 9, Suit = Card.Suit.Body, Rarity = Rarity.Uncommon };
        Assert.True(game.Player1.ValidateCard(new() { Value = 3, Suit = Card.Suit.Body, Rarity = Rarity.Rare }));
        Assert.False(game.Player1.ValidateCard(new() { Value = 10, Suit = Card.Suit.Body, Rarity = Rarity.Common }));
        Assert.False(game.Player1.ValidateCard(new() { Value = 9, Suit = Card.Suit.Body, Rarity = Rarity.Uncommon }));
        Assert.True(game.Player1.ValidateCard(new() { Value = 10, Suit = Card.Suit.Body, Rarity = Rarity.Uncommon }));
        Assert.False(game.Player1.ValidateCard(new() { Value = 10, Suit = Card.Suit.Mind, Rarity = Rarity.Legendary }));

        // With the Mind Jack's power, player one's card equal to the lead is valid too, but only player one's.
        game.WinTies = true;
        // WinTies lets player one's equal card win, but only in a matching suit and only for
        // player one.
        Assert.True(game.Player1.ValidateCard(new() { Value = 9, Suit = Card.Suit.Body, Rarity = Rarity.Uncommon }));
        Assert.False(game.Player1.ValidateCard(new() { Value = 9, Suit = Card.Suit.Mind, Rarity = Rarity.Uncommon }));
        Assert.False(game.Player2.ValidateCard(new() { Value = 9, Suit = Card.Suit.Body, Rarity = Rarity.Uncommon }));
    }

    [Fact]
    public void Walking_twice_in_a_row_ends_the_round_and_the_lead_owner_takes_the_cards()
    {
        using var play = new Play(Rooms);
        play.Run("frames 150");
        var game = play.Get<GameStateManager>();
        // The opponent's empty hand forces its walk, so player one's lead is followed by two walks
        // in a row.
        game.Player2.ClearHand(); // the opponent can only walk
        Card chosen = game.UIHand.Hand[0];
        play.Run(Click(chosen.Position) + "\nframes 120" + "\n" + Click(WalkButton) + "\nframes 90");
        // The round ends with the lead owner taking the played card to their pile, scoring one and
        // clearing the play area; PreviousLead keeps the round's lead.
        Assert.Contains(chosen, game.P1Discard.Area);
        Assert.Equal(1, game.Player1.Score);
        Assert.Empty(game.UIPlayArea.Area);
        Assert.Equal(Players.P1, game.State.PreviousLead.Owner);
    }

    [Fact]
    public void Toy_powers_run_in_their_phase_and_order_with_their_modifier()
    {
        using var play = new Play(Rooms);
        play.Run("frames 150");
        var game = play.Get<GameStateManager>();
        FaceCard jack = new BodyJack().Initialize();
        jack.Modifier = Modifier.Fluffy;
        game.Player1.AddToTableau([jack]);
        game.Player1.RecentDraw = [new NumberCard { Rank = 3, Value = 3 }, new NumberCard { Rank = 8, Value = 8 }];
        // The Fluffy Body Jack acts only in the Draw phase's AfterSelf step: the first two calls
        // leave 3 and 8, the third turns the 3 into 7 and leaves the 8.
        game.Player1.InvokeEffectStack(EffectPhase.Draw, EffectOrder.BeforeSelf);
        game.Player1.InvokeEffectStack(EffectPhase.Fetch, EffectOrder.AfterSelf);
        Assert.Equal([3, 8], game.Player1.RecentDraw.Select(c => c.Value));
        game.Player1.InvokeEffectStack(EffectPhase.Draw, EffectOrder.AfterSelf);
        Assert.Equal([7, 8], game.Player1.RecentDraw.Select(c => c.Value));
        // Loved: twice one time in three, and once the other times.
        game.Player1.Tableau.Clear();
        jack.Modifier = Modifier.Loved;
        game.Player1.AddToTableau([jack]);
        // A fixed seed keeps the Loved modifier's random choice repeatable; each of the six draws
        // of a 3 must come out as 5 or 7.
        Calc.Random = new System.Random(1);
        for (int i = 0; i < 6; i++)
        {
            game.Player1.RecentDraw = [new NumberCard { Rank = 3, Value = 3 }];
            game.Player1.InvokeEffectStack(EffectPhase.Draw, EffectOrder.AfterSelf);
            Assert.Contains(game.Player1.RecentDraw[0].Value, new[] { 5, 7 });
        }

        FaceCard mindJack = new MindJack().Initialize();
        game.Player1.AddToTableau([mindJack]);
        // The Mind Jack's turn-start power sets WinTies.
        game.Player1.InvokeEffectStack(EffectPhase.TurnStart, EffectOrder.Instant);
        Assert.True(game.WinTies);

        int money = GardaRioModule.Session.MetaState.Money;
        var happy = new EgoAce().Initialize().Power;
        GameStateManager state = game;
        // The Ego Ace's power is called directly with the Happy modifier and the game passed by
        // ref; it sets RedrawLoss and adds one to the session's money.
        happy.Func(Modifier.Happy, ref state);
        Assert.True(game.RedrawLoss);
        Assert.Equal(money + 1, GardaRioModule.Session.MetaState.Money);
    }

    [Fact]
    public void Treats_use_their_power_when_clicked()
    {
        using var play = new Play(Rooms);
        play.Run("frames 150");
        var game = play.Get<GameStateManager>();
        Card card = Hold(game, new MindThree().Initialize());
        play.Run("frames 60");
        play.Run(Click(card.Position) + "\nframes 5");
        Assert.DoesNotContain(card, game.UIHand.Hand);
        // Clicking the treat removes it from the hand; afterwards either the round is over or the
        // previous lead has suit None.
        Assert.True(game.RoundOver || game.State.PreviousLead.Suit == Card.Suit.None);
    }

    /// <summary>A card in player one's hand, in the logic hand and the UI hand.</summary>
    private static Card Hold(GameStateManager game, ICardData data)
    {
        // The owner is set before the card is stored, since ownership decides which player a card
        // belongs to.
        data.Owner = Players.P1;
        // The logic hand is keyed by rank.
        game.Player1.SortedHand.Add(data.Rank, data);
        // The UI card starts at the deck's top position and is then added to the UI hand, which
        // lays it out.
        var card = new Card(game.Deck.Top, data);
        game.UIHand.Add(card);
        return card;
    }

    [Fact]
    public void Powers_that_move_or_change_one_card_leave_every_other_card_as_it_was()
    {
        using var play = new Play(Rooms);
        play.Run("frames 150");
        var game = play.Get<GameStateManager>();
        // Two Fluffy Body Aces at a round's start: a card the first raised is not raised again.
        FaceCard bodyAce = new BodyAce().Initialize();
        bodyAce.Modifier = Modifier.Fluffy;
        // The same Fluffy Body Ace object is added twice, and a fixed seed keeps its random
        // choices repeatable.
        game.Player1.AddToTableau([bodyAce, bodyAce]);
        Calc.Random = new System.Random(1);
        game.Player1.InvokeEffectStack(EffectPhase.RoundStart, EffectOrder.Instant);
        // Every hand card is still a number card of at most Uncommon rarity, so no card was raised
        // by both aces, and the UI hand keeps its eight cards.
        Assert.All(game.Player1.Hand, c => Assert.True(((NumberCard)c).Rarity <= Rarity.Uncommon));
        Assert.Equal(8, game.UIHand.Hand.Count);
        game.Player1.Tableau.Clear();
        // Ego Three: the discard pile goes into the deck, and off the pile; a card won from player two becomes player one's.
        game.Player1.DiscardCards([new NumberCard { Rank = 9, Value = 21, Suit = Card.Suit.Mind, Owner = Players.P2 }]);
        int deck = game.Player1.Deck.Count;
        Card egoThree = Hold(game, new EgoThree().Initialize());
        play.Run("frames 60\n" + Click(egoThree.Position));
        Assert.Empty(game.Player1.Discard);
        // Playing Ego Three empties the discard pile into the deck, growing it by one, and the
        // card's owner becomes player one.
        Assert.Equal(deck + 1, game.Player1.Deck.Count);
        Assert.Equal(Players.P1, game.Player1.Deck.Single(c => c.Value == 21).Owner);

        // Spirit Three: the toy it picks takes a modifier in its own place, above or below the others.
        FaceCard spiritJack = new SpiritJack().Initialize(), king = new BodyKing().Initialize(), queen = new MindQueen().Initialize();
        game.Player1.AddToTableau([spiritJack, king, queen]);
        // Each toy needs a UI card in the tableau as well as its logic entry.
        foreach (FaceCard toy in new[] { spiritJack, king, queen }) game.UITableau.Add(new Card(Vector2.Zero, toy));
        Calc.Random = new System.Random(1);
        for (int i = 0; i < 4; i++)
        {
            game.Player1.Treat(new SpiritThree().Initialize());
            // After four Spirit Three treats the tableau's rank order, 12, 13, 11, is unchanged,
            // so a modifier never moves a toy.
            Assert.Equal([12, 13, 11], game.Player1.Tableau.Select(f => f.Rank));
        }

        // Spirit Jack under other toys: a fetch turns only the Jack into a random toy.
        ICardData mindJack = new MindJack().Initialize();
        Hold(game, mindJack);
        // Fetching the Mind Jack adds a fourth toy; the first three must read (11 Mind), (12
        // Mind), (13 Body).
        game.Player1.Fetch(mindJack);
        Assert.Equal([(11, Card.Suit.Mind), (12, Card.Suit.Mind), (13, Card.Suit.Body)], game.Player1.Tableau.Take(3).Select(f => (f.Rank, f.Suit)));
        Assert.Equal(4, game.Player1.Tableau.Count);

        // A Spirit King copying a power is still found by Spirit Three.
        game.Player1.Tableau.Clear();
        game.Player1.AddToTableau([king]);
        game.UITableau.Add(new Card(Vector2.Zero, king));
        ICardData spiritKing = new SpiritKing().Initialize();
        Hold(game, spiritKing);
        game.Player1.Fetch(spiritKing);
        for (int i = 0; i < 4; i++) game.Player1.Treat(new SpiritThree().Initialize());
        // After the Spirit King is fetched next to a Body King, four Spirit Three treats leave the
        // tableau as a Spirit King and a Body King, in that order.
        Assert.Equal([(13, Card.Suit.Spirit), (13, Card.Suit.Body)], game.Player1.Tableau.Select(f => (f.Rank, f.Suit)));

        // Two Ego Queens after a bark: the first raises the redrawn card, the second finds it raised.
        game.Player1.AddToTableau([new EgoQueen().Initialize(), new EgoQueen().Initialize()]);
        var won = new NumberCard { Rank = 7, Value = 20, Suit = Card.Suit.Spirit, Owner = Players.P1 };
        // The won card's value of 20 makes it the one identifiable card after the bark redraws it.
        game.Player1.DiscardCards([won]);
        game.Player1.Bark(game.Player1.Hand[0]);
        game.Player1.Bark(game.Player1.Hand[1]);
        // Exactly one hand card is the redrawn 20 at Uncommon: the first queen raised it and the
        // second left it, so it was raised once, not twice.
        Assert.Single(game.Player1.Hand, c => c is NumberCard { Value: 20, Rarity: Rarity.Uncommon });
    }

    [Fact]
    public void With_the_ego_ace_power_a_lost_round_gives_the_chased_card_back_and_the_winner_the_rest()
    {
        using var play = new Play(Rooms);
        play.Run("frames 150");
        var game = play.Get<GameStateManager>();
        // With RedrawLoss set, a lost round returns player one's played card to the hand instead
        // of the winner's pile.
        game.RedrawLoss = true;
        Card chosen = game.UIHand.Hand[0];
        ICardData data = chosen.CardData;
        // The opponent beats it with its only card, then walks.
        game.Player2.ClearHand();
        // The opponent's only card is a Legendary 14 of the same suit, high enough to beat the
        // chosen card.
        game.Player2.SortedHand.Add(14, new NumberCard { Rank = 14, Value = 14, Suit = data.Suit, Rarity = Rarity.Legendary, Owner = Players.P2 });
        play.Run(Click(chosen.Position) + "\nframes 120\n" + Click(WalkButton) + "\nframes 90");
        Assert.Equal(1, game.Player2.Score);
        Assert.DoesNotContain(data, game.Player2.Discard);
        Assert.Contains(chosen, game.UIHand.Hand);
        Assert.Contains(game.Player1.Hand, c => ReferenceEquals(c, data));
    }

    [Fact]
    public void A_card_played_while_a_new_hand_is_still_dealt_stops_the_deal_and_lays_out_the_hand()
    {
        using var play = new Play(Rooms);
        play.Run("frames 150");
        var game = play.Get<GameStateManager>();
        game.Player2.ClearHand();
        // Ego Two deals a new hand one card at a time, and the dealing runs past the opponent's
        // turn.
        Card egoTwo = Hold(game, new EgoTwo().Initialize());
        play.Run("frames 60\n" + Click(egoTwo.Position));
        // Ego Two's new hand is dealt a card at a time, past the opponent's turn: play while the last card flies.
        for (int i = 0; i < 120 && (game.Mouse.DisableLeftClick || !game.UIHand.Hand[^1].Visible); i++) play.Run("frames 1");
        Assert.True(game.UIHand.Running);
        // Moving the mouse to 0 0 after the click leaves no card hovered, so the positions checked
        // below are resting ones.
        play.Run(Click(game.UIHand.Hand[0].Position) + "\nmouse 0 0\nframes 30");
        Assert.False(game.UIHand.Running);
        Assert.Equal(7, game.UIHand.Hand.Count);
        Assert.All(game.UIHand.Hand, c => Assert.True(c.Visible));
        // Seven cards lie on y 342 with x = LerpClamp(572, 270, i / 7): 572 for the first, down to
        // about 313 for the seventh, since i never reaches 7.
        Assert.Equal(game.UIHand.Hand.Select((c, i) => new Vector2(Calc.LerpClamp(572f, 270f, i / 7f), 342f)), game.UIHand.Hand.Select(c => c.Position));
    }

    [Fact]
    public void Hovering_raises_a_card_and_shows_its_tooltip_and_a_right_click_wobbles_it()
    {
        using var play = new Play(Rooms);
        play.Run("frames 150");
        var game = play.Get<GameStateManager>();
        Card card = game.UIHand.Hand[^1];
        Vector2 rest = card.Position;
        play.Run(Mouse(rest) + "\nframes 3");
        Assert.True(card.Hovered);
        // A hovered card rises eight pixels and its tooltip draws the rarity in brackets and a
        // line starting with suit and rank.
        Assert.Equal(rest.Y - 8, card.Position.Y);
        var n = (NumberCard)card.CardData;
        Assert.Contains(DrawLog.Of("pixelHud"), e => e.Name == $"[{n.Rarity}]");
        Assert.Contains(DrawLog.Of("pixelHud"), e => e.Name.StartsWith($"{n.Suit} {n.Rank}"));
        float frequency = card.Get<SineWave>().Frequency;
        // A right click raises the card's SineWave frequency, making it wobble faster.
        play.Run("click right\nframes 3");
        Assert.True(card.Get<SineWave>().Frequency > frequency);
        play.Run("mouse 0 0\nframes 3");
        Assert.False(card.Hovered);
        // Moving the mouse away drops the card back to its resting y.
        Assert.Equal(rest.Y, card.Position.Y);
    }

    [Fact]
    public void A_card_placed_in_a_map_shows_its_value_and_suit_and_its_tooltip_on_hover()
    {
        // Play.Room builds a single room from the given entities: a Paw and one card placed in the
        // map with value 7 and suit Spirit.
        using var play = new Play(Play.Room("a_00", "{\"Name\": \"LeashOfMemories/Paw\"}, " +
            "{\"Name\": \"LeashOfMemories/Card\", \"X\": 100, \"Y\": 100, \"Attributes\": {\"value\": 7, \"suit\": \"Spirit\"}}"));
        play.Run("frames 3");
        Assert.Contains(DrawLog.Of("pixelHud"), e => e.Name.StartsWith("card"));
        Assert.Contains(DrawLog.Targets.Values.SelectMany(t => t), e => e.Name == "icons/grog/LeashOfMemories/Spirit");
        Assert.Contains(DrawLog.Targets.Values.SelectMany(t => t), e => e.Name == "objects/grog/LeashOfMemories/7");
        // Hovering the placed card shows a tooltip naming its suit and value.
        play.Run(Mouse(new Vector2(100, 100)) + "\nframes 3");
        Assert.Contains(DrawLog.Of("pixelHud"), e => e.Name == "Spirit 7");
    }

    [Fact]
    public void The_paw_follows_the_mouse_and_clicks_only_the_topmost_button_while_enabled()
    {
        using var play = new Play(Rooms);
        play.Run("frames 150");
        var game = play.Get<GameStateManager>();
        var paw = play.Get<Paw>();
        // Screen point (960, 540) puts the paw at the camera position plus (160, 92).
        play.Run("mouse 960 540\nframes 1");
        Assert.Equal(play.Level.Camera.Position + new Vector2(160, 92), paw.Position);
        // Two overlapping cards: only the one drawn in front is hovered.
        Card back = game.UIHand.Hand[0], front = game.UIHand.Hand[1];
        play.Run(Mouse((back.Position + front.Position) / 2) + "\nframes 3");
        // Between two overlapping cards only the one with lower Depth, drawn in front, is hovered.
        Assert.True(front.Depth < back.Depth);
        Assert.True(front.Hovered);
        Assert.False(back.Hovered);
        // With the paw disabled, or with only left clicks disabled, a click on Walk does nothing.
        paw.Disabled = true;
        play.Run(Click(WalkButton));
        Assert.False(game.Pass);
        paw.Disabled = false;
        paw.DisableLeftClick = true;
        play.Run(Click(WalkButton));
        Assert.False(game.Pass);
        paw.DisableLeftClick = false;
        play.Run(Click(WalkButton));
        // Once re-enabled, the click either passes the turn or counts as taken, depending on how
        // the opponent replied.
        Assert.True(game.Pass || game.TakenTurn);
    }
}

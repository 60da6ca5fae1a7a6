/*
 * Carries out one side's turn actions against the shared game state: drawing, walking (passing),
 * barking (trading two hand cards for redraws from the discard), chasing with a number card,
 * fetching a face card to the tableau, and playing treats. Its data lives in the
 * GameStateManager's State and is picked by Player. On-screen cards are updated only for P1-owned
 * cards. Most actions first run this side's BeforeSelf effects and the opponent's BeforeOpponent
 * effects, then AfterSelf and AfterOpponent, and set TakenTurn and Pass. The hand is a SortedList
 * keyed by rank, so adding a rank that is already held throws.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.LeashOfMemories.UI;
using Card = Celeste.Mod.LeashOfMemories.UI.Card;

namespace Celeste.Mod.LeashOfMemories.Game;

public class PlayerManager : Component
{
    private Players Player;
    public int MaxHandSize;
    private GameStateManager _gameState;
    /// <summary>
    /// Cards most recently added by AddToHand, DrawHand or Bark's redraws.
    /// </summary>
    public List<ICardData> RecentDraw;
    public FaceCard RecentFetch;
    public NumberCard RecentChase;
    /// <summary>
    /// Holds the first card of a bark that is still waiting for its second card. Completing the
    /// bark or walking clears it.
    /// </summary>
    public ICardData Barked;
    public bool BarkMode;
    /// <summary>
    /// Options read by Bark: discard the traded cards instead of sending them to the deck bottom,
    /// raise the rarity of redrawn number cards, and redraw two cards instead of one.
    /// </summary>
    public bool _barkDiscard, _barkRarity, _barkExtra;

    /// <summary>
    /// The base call makes the component active but not visible. The hand size starts at 8.
    /// </summary>
    public PlayerManager(GameStateManager stateMgr, Players player) : base(true, false)
    {
        Player = player;
        MaxHandSize = 8;
        _gameState = stateMgr;
        RecentDraw = [];
    }
    #region Utility Properties
    /// <summary>
    /// Any Player other than P1, including None, maps to the P2 state.
    /// </summary>
    private PlayerState _managed => Player switch
    {
        Players.P1 => _gameState.State.P1,
        _ => _gameState.State.P2,
    };
    private PlayerManager _opponent => Player switch
    {
        Players.P1 => _gameState.Player2,
        _ => _gameState.Player1,
    };
    public IList<ICardData> Hand => _managed.Hand.Values;
    public SortedList<int, ICardData> SortedHand => _managed.Hand;
    public IList<ICardData> Discard => _managed.Discard;
    public int Score => _managed.Score;
    public LinkedList<ICardData> Deck => _managed.Deck;
    public GameStateManager GameState => _gameState;
    public Stack<FaceCard> Tableau => _managed.Tableau;
    #endregion
    #region Effects
    /// <summary>
    /// Builds the queue of this side's powers that match the phase and order. A power whose Func
    /// equals a delegate made from a new SpiritKing's EffectFunc is replaced by the first matching
    /// power. One equal to a new SpiritAce's EffectFunc is replaced by the power just before it. A
    /// first-listed Ace has no power before it and is queued as itself.
    /// </summary>
    private Queue<CardPower> GetEffectStack(EffectPhase phase, EffectOrder order)
    {
        Queue<CardPower> effects = new();
        CardPower? maybeKing = null;
        CardPower? maybeAce = null;
        foreach (var power in _managed.EffectStack.Where((e) => e.Order == order && e.Phase == phase))
        {
            if (maybeKing == null)
            {
                maybeKing = power;
            }
            // maybeKing is set before this check, so it is never null here.
            if (power.Func == new CardPower.Effect(new Cards.SpiritKing().EffectFunc) && maybeKing != null)
            {
                effects.Enqueue((CardPower)maybeKing);
            }
            else if (power.Func == new CardPower.Effect(new Cards.SpiritAce().EffectFunc) && maybeAce != null)
            {
                effects.Enqueue((CardPower)maybeAce);
            }
            else
            {
                effects.Enqueue(power);
            }
            maybeAce = power;
        }
        return effects;
    }
    /// <summary>
    /// Each effect gets its modifier and a ref to _gameState, so an effect can replace that field.
    /// </summary>
    public void InvokeEffectStack(EffectPhase phase, EffectOrder order)
    {
        foreach (var effect in GetEffectStack(phase, order))
        {
            effect.Func(effect.Modifier, ref this._gameState);
        }
    }
    #endregion
    #region Drawing
    /// <summary>
    /// Takes the card at the front of the deck, or null when the deck is empty.
    /// </summary>
    private ICardData? Draw()
    {
        if (!Deck.Any())
        {
            return null;
        }
        var card = _managed.Deck.First!.Value;
        _managed.Deck.RemoveFirst();
        return card;
    }
    /// <summary>
    /// Shuffles the whole discard on every call, then removes and returns the first card, so the
    /// pick is random.
    /// </summary>
    private ICardData? DrawFromDiscard()
    {
        if (!Discard.Any())
        {
            return null;
        }
        var random = new System.Random();
        Calc.Shuffle(_managed.Discard, random);
        var card = _managed.Discard.FirstOrDefault();
        _managed.Discard.RemoveAt(0);
        return card;
    }
    public bool TryDraw(out ICardData? card)
    {
        var temp = Draw();
        if (temp is not null)
        {
            card = temp;
            return true;
        }
        card = null;
        return false;
    }
    public bool TryDrawFromDiscard(out ICardData? card)
    {
        var temp = DrawFromDiscard();
        if (temp is not null)
        {
            card = temp;
            return true;
        }
        card = null;
        return false;
    }
    /// <summary>
    /// Makes no hand-size check.
    /// </summary>
    public void AddToHand(ICardData[] cards)
    {
        InvokeEffectStack(EffectPhase.Draw, EffectOrder.BeforeSelf);
        _opponent.InvokeEffectStack(EffectPhase.Draw, EffectOrder.BeforeOpponent);
        List<ICardData> added = [];
        foreach (var card in cards)
        {
            _managed.Hand.Add(card.Rank, card);
            added.Add(card);
        }
        RecentDraw = added;
        InvokeEffectStack(EffectPhase.Draw, EffectOrder.AfterSelf);
        _opponent.InvokeEffectStack(EffectPhase.Draw, EffectOrder.AfterOpponent);
    }
    public void AddToTableau(FaceCard[] cards)
    {
        foreach (var card in cards)
        {
            _managed.Tableau.Push(card);
        }
    }
    public bool DrawHand()
    {
        return DrawHand(out _);
    }
    /// <summary>
    /// Fills the hand up to MaxHandSize from the deck. If the deck runs out first, it returns false
    /// at once. The cards drawn so far stay in the hand and in added, but RecentDraw is not set and
    /// the After effects don't run. For example, a hand of 5 and a deck of 2 draws two cards, then
    /// returns false.
    /// </summary>
    public bool DrawHand(out List<ICardData> added)
    {
        InvokeEffectStack(EffectPhase.Draw, EffectOrder.BeforeSelf);
        _opponent.InvokeEffectStack(EffectPhase.Draw, EffectOrder.BeforeOpponent);
        added = [];
        while (_managed.Hand.Count < MaxHandSize)
        {
            if (!TryDraw(out var card))
            {
                return false;
            }
            _managed.Hand.Add(card!.Rank, card!);
            added.Add(card);
        }
        RecentDraw = added;
        InvokeEffectStack(EffectPhase.Draw, EffectOrder.AfterSelf);
        _opponent.InvokeEffectStack(EffectPhase.Draw, EffectOrder.AfterOpponent);
        return true;
    }
    #endregion
    #region Actions
    /// <summary>
    /// The first walk sets Pass. A walk while Pass is still set, meaning nobody acted since the
    /// other side walked, ends the round and returns before the After effects run. Either way, a
    /// half-finished bark is cancelled.
    /// </summary>
    public void Walk()
    {
        InvokeEffectStack(EffectPhase.Walk, EffectOrder.BeforeSelf);
        _opponent.InvokeEffectStack(EffectPhase.Walk, EffectOrder.BeforeOpponent);
        BarkMode = false;
        Barked = null;
        if (Player == Players.P1)
        {
            Audio.Play("event:/grog_leashofmemories/walk");
        }
        if (_gameState.Pass)
        {
            _gameState.EndRound();
            _gameState.TakenTurn = true;
            return;
        }
        _gameState.Pass = true;
        _gameState.TakenTurn = true;

        InvokeEffectStack(EffectPhase.Walk, EffectOrder.AfterSelf);
        _opponent.InvokeEffectStack(EffectPhase.Walk, EffectOrder.AfterOpponent);
    }
    public void Bark(ICardData c1)
    {
        // Bark takes two calls with two cards: the first only remembers the card, the second swaps
        // both. A face card stays clickable, so clicking it again leaves it remembered.
        if (Barked == null || Barked == c1)
        {
            Barked = c1;
            return;
        }
        RecentDraw.Clear();
        InvokeEffectStack(EffectPhase.Bark, EffectOrder.BeforeSelf);
        _opponent.InvokeEffectStack(EffectPhase.Bark, EffectOrder.BeforeOpponent);
        // Discarding lowers the hand size by one for good. The two cards may come straight back in
        // the redraw below.
        if (_barkDiscard)
        {
            _managed.Discard.Add(Barked);
            _managed.Discard.Add(c1);
            MaxHandSize -= 1;
        }
        else
        {
            _managed.Deck.AddLast(Barked);
            _managed.Deck.AddLast(c1);
        }
        // Both cards must still be in the hand, since IndexOfValue gives -1 otherwise and RemoveAt
        // rejects that.
        _managed.Hand.RemoveAt(_managed.Hand.IndexOfValue(Barked));
        _managed.Hand.RemoveAt(_managed.Hand.IndexOfValue(c1));
        Card? card;
        // UI cards move only when c1 belongs to P1.
        if (c1.Owner == Players.P1)
        {
            card = _gameState.UIHand.Hand.FirstOrDefault((Card car) => car.CardData == c1);
            if (card != null)
            {
                if (_barkDiscard)
                {
                    _gameState.P1Discard.Add(card);
                }
                else
                {
                    _gameState.Deck.MoveToBottom(card);
                }
                _gameState.UIHand.Remove(card);
            }
            card = _gameState.UIHand.Hand.FirstOrDefault((Card car) => car.CardData == Barked);
            if (card != null)
            {
                if (_barkDiscard)
                {
                    _gameState.P1Discard.Add(card);
                }
                else
                {
                    _gameState.Deck.MoveToBottom(card);
                }
                _gameState.UIHand.Remove(card);
            }
        }
        Barked = null;
        BarkMode = false;
        // Redraws one card from the discard, or two with _barkExtra. An empty discard gives fewer.
        for (int index = 0; index < (_barkExtra ? 2 : 1); index++) // bark one is standard
        {
            if (TryDrawFromDiscard(out var redrawn))
            {
                if (_barkRarity && redrawn is NumberCard number)
                {
                    ++number.Rarity;
                }
                RecentDraw.Add(redrawn);
                _managed.Hand.Add(redrawn.Rank, redrawn);
                // The new UI card starts at the discard pile's position, and the matching card in
                // the discard pile is taken off the pile and out of the scene. The redrawn card
                // then belongs to this player.
                _gameState.UIHand.Add(new Card(_gameState.P1Discard.Position, redrawn));
                var discarded = _gameState.P1Discard.Area.Find((Card f) => f.CardData.Equals(redrawn));
                _gameState.P1Discard.Remove(discarded);
                Scene.Remove(discarded);
                redrawn.Owner = Player;
            }
        }
        _gameState.TakenTurn = true;
        _gameState.Pass = false;
        InvokeEffectStack(EffectPhase.Bark, EffectOrder.AfterSelf);
        _opponent.InvokeEffectStack(EffectPhase.Bark, EffectOrder.AfterOpponent);
    }
    /// <summary>
    /// Only number cards are played, but any card still counts as a taken turn and clears Pass. A
    /// card owned by P1 or None gets its UI card moved to the play area; if it isn't in the hand
    /// UI, a new one is made at (320, 0). Removal from the hand is skipped if the card is already
    /// gone, as when AutoTurn removed it first.
    /// </summary>
    public void Chase(ICardData c1)
    {
        InvokeEffectStack(EffectPhase.Chase, EffectOrder.BeforeSelf);
        _opponent.InvokeEffectStack(EffectPhase.Chase, EffectOrder.BeforeOpponent);
        if (c1 is NumberCard n1)
        {
            _gameState.PlayCard(n1);
            RecentChase = n1;
            if (n1.Owner == Players.P1 || n1.Owner == Players.None)
            {
                var card = _gameState.UIHand.Hand.FirstOrDefault((Card car) => car.CardData == c1);
                if (card == null)
                {
                    card = new(new Vector2(320, 0), n1);
                    Scene.Add(card);
                }
                _gameState.UIPlayArea.Add(card);
                _gameState.UIHand.Remove(card);
            }
            // remove
            if (_managed.Hand.ContainsValue(c1))
            {
                _managed.Hand.RemoveAt(_managed.Hand.IndexOfValue(c1));
            }
        }
        _gameState.Pass = false;
        _gameState.TakenTurn = true;
        InvokeEffectStack(EffectPhase.Chase, EffectOrder.AfterSelf);
        _opponent.InvokeEffectStack(EffectPhase.Chase, EffectOrder.AfterOpponent);
    }

    /// <summary>
    /// A face card goes onto the tableau, and its power runs at once only when its phase is Fetch.
    /// Any other card type only ends the turn.
    /// </summary>
    public void Fetch(ICardData c)
    {
        InvokeEffectStack(EffectPhase.Fetch, EffectOrder.BeforeSelf);
        _opponent.InvokeEffectStack(EffectPhase.Fetch, EffectOrder.BeforeOpponent);
        if (c is FaceCard f1)
        {
            RecentFetch = f1;
            _managed.Tableau.Push(f1);
            if (f1.Owner == Players.P1)
            {
                var card = _gameState.UIHand.Hand.FirstOrDefault((Card car) => car.CardData == c);
                if (card != null)
                {
                    _gameState.UITableau.Add(card);
                    _gameState.UIHand.Remove(card);
                }
            }
            if (f1.Power.Phase == EffectPhase.Fetch)
            {
                f1.Power.Func(f1.Modifier, ref this._gameState);
            }
            // Unlike Chase, this removal expects the card to be in the hand.
            _managed.Hand.RemoveAt(_managed.Hand.IndexOfValue(c));
        }
        _gameState.TakenTurn = true;
        _gameState.Pass = false;
        InvokeEffectStack(EffectPhase.Fetch, EffectOrder.AfterSelf);
        _opponent.InvokeEffectStack(EffectPhase.Fetch, EffectOrder.AfterOpponent);
    }
    /// <summary>
    /// Runs the treat's power once, through a ref to a local copy of GameState, so a reassignment
    /// inside the power does not change _gameState. No effect stack runs for treats, and the
    /// treat's UI card is taken out of the scene instead of being moved.
    /// </summary>
    public void Treat(ICardData c)
    {
        if (c is TreatCard t1)
        {
            var gs = GameState;
            t1.Power.Func(t1.Modifier, ref gs);
            if (t1.Owner == Players.P1)
            {
                var card = _gameState.UIHand.Hand.FirstOrDefault((Card car) => car.CardData == c);
                if (card != null)
                {
                    _gameState.UIHand.Remove(card);
                    Scene.Remove(card);
                }
            }
            if (_managed.Hand.ContainsValue(c))
            {
                _managed.Hand.RemoveAt(_managed.Hand.IndexOfValue(c));
            }
        }
        _gameState.Pass = false;
        _gameState.TakenTurn = true;
    }
    /// <summary>
    /// Any card that is not a number card goes to Fetch, which ignores cards that are not face
    /// cards.
    /// </summary>
    public void ArbitraryHandAction(ICardData c)
    {
        if (c is NumberCard)
        {
            Chase(c);
        }
        else
        {
            Fetch(c);
        }
    }
    #endregion
    /// <summary>
    /// A card beats the lead only in the same suit (by SuitEquals) and at no lower rarity. Higher
    /// rarity wins whatever the value. Equal rarity needs a higher value, or an equal one when
    /// WinTies is set and this is P1. For example, against a Common 7 lead, a Rare 3 passes, while
    /// a Common 7 passes only for P1 with WinTies.
    /// </summary>
    public bool ValidateCard(NumberCard card)
    {
        var success = true;
        success &= card.Suit.SuitEquals(_gameState.State.Lead.Suit);
        if (card.Rarity < _gameState.State.Lead.Rarity)
        {
            success = false;
        }
        else if (card.Rarity <= _gameState.State.Lead.Rarity)
        {
            success &= card.Value > _gameState.State.Lead.Value
                || (_gameState.WinTies && Player == Players.P1 && card.Value == _gameState.State.Lead.Value);
        }
        return success;
    }
    /// <summary>
    /// Walks when no number card beats the lead; otherwise it plays the valid card with the lowest
    /// value. Once TimesPlayedLow is above 2, it resets that count. Then, with more than two valid
    /// cards, it plays the highest or the second highest at even odds; with two or fewer it still
    /// plays the lowest.
    /// </summary>
    public IEnumerator AutoTurn()
    {
        NumberCard[] cards = [.. Hand.OfType<NumberCard>().Where(ValidateCard)];
        if (!cards.Any())
        {
            Walk();
            yield break;
        }
        cards.AsSpan().Sort((c1, c2) => c1.Value.CompareTo(c2.Value));
        ICardData card = cards[0];
        if (_gameState.TimesPlayedLow > 2)
        {
            _gameState.TimesPlayedLow = 0;
            var next = new System.Random().Next(0, 2);
            bool notEmpty = cards.Length > 1;
            if (cards.Length > 2)
            {
                card = (next == 0 && notEmpty) ? cards[^1] : cards[^2];
                if (!notEmpty)
                {
                    card = cards[^1];
                }
            }
        }
        // The card is removed here before ArbitraryHandAction, so Chase later finds it already
        // gone.
        _managed.Hand.RemoveAt(_managed.Hand.IndexOfValue(card));
        // A UI card that can't be clicked shows the play at x = 680. Its depth is set one below
        // the lowest depth in the play area, so it is drawn in front of those cards.
        var played = new Card(680 * Vector2.UnitX, card)
        {
            Collidable = false,
        };
        ArbitraryHandAction(card);
        Scene.Add(played);
        if (_gameState.UIPlayArea.Area.Any())
        {
            played.Depth = _gameState.UIPlayArea.Area.Min((Card c) => c.Depth) - 1;
        }
        _gameState.UIPlayArea.Add(played);
    }
    /// <summary>
    /// Adds to the discard list only; the hand and the UI are left as they are.
    /// </summary>
    public void DiscardCards(ICardData[] cards)
    {
        _managed.Discard.AddRange(cards);
    }
    /// <summary>
    /// Empties only the hand data and touches no UI cards.
    /// </summary>
    public void ClearHand()
    {
        _managed.Hand.Clear();
    }
}

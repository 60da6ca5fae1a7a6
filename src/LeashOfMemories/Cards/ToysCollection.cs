/*
 * Face cards called toys live here, each subclass fixing a rank, suit, effect order, phase and an
 * effect on the game state. Initialize packs these into a FaceCard whose power points at Effect,
 * which applies the card's modifier around the subclass effect. Toys.ToyConstructors is the
 * weighted pool the shop draws from. Effects change recently drawn cards, the hand, the play area
 * or shared flags. Because UI cards hold their own data, an effect that changes a card shown on
 * screen replaces its UI card at the same position.
 */
using Celeste.Mod.LeashOfMemories.Cards;
using Monocle;
using System;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.GardaRio;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.LeashOfMemories.Cards;

public abstract class Toy
{
    public abstract int Rank { get; }
    public abstract UI.Card.Suit Suit { get; }
    public abstract Game.EffectOrder Order { get; }
    public abstract Game.EffectPhase Phase { get; }
    public abstract void EffectFunc(Game.Modifier mod, ref Game.GameStateManager state);
    /// <summary>
    /// Value starts equal to Rank. Func is bound to Effect rather than EffectFunc, so the modifier
    /// rules run on every trigger.
    /// </summary>
    public Game.FaceCard Initialize()
    {
        return new Game.FaceCard()
        {
            Rank = Rank,
            Value = Rank,
            Suit = Suit,
            Power = new Game.CardPower()
            {
                Order = Order,
                Phase = Phase,
                Func = Effect
            }
        };
    }
    
    /// <summary>
    /// With Loved, a one-in-three roll (0.33333334) runs the effect twice and returns early; a
    /// failed roll falls through to a single run. With Happy, each trigger runs once and then adds
    /// one Money with a coin sound. Any other modifier just runs the effect once.
    /// </summary>
    public void Effect(Game.Modifier mod, ref Game.GameStateManager state)
    {
        if (mod == Game.Modifier.Loved && Calc.Chance(Calc.Random, 0.33333334f))
        {
            EffectFunc(mod, ref state);
            EffectFunc(mod, ref state);
            return;
        }

        EffectFunc(mod, ref state);
        if (mod == Game.Modifier.Happy)
        {
            Audio.Play("event:/grog_leashofmemories/pickupCoin");
            GardaRioModule.Session.MetaState.Money++;
        }
    }

    /// <summary>
    /// A tableau card's UI card holds a copy of its data. After the data changes, the UI card is
    /// rebuilt at the same position, so that powers looking it up by value still find it.
    /// </summary>
    protected static void RebuildUICard(Game.GameStateManager state, Game.FaceCard old, Game.FaceCard changed)
    {
        // The match is made with Equals against the old data, so this must run before anything
        // compares against the changed data.
        UI.Card originalCard = state.UITableau.Hand.Find(f => f.CardData.Equals(old));
        // Without a matching UI card there is nothing to redraw.
        if (originalCard == null)
        {
            return;
        }
        state.UITableau.Remove(originalCard);
        // The position is read from the old UI card before it is removed from the scene.
        state.UITableau.Add(new UI.Card(originalCard.Position, changed));
        state.Scene.Remove(originalCard);
    }
}

public static class Toys
{
    /// <summary>
    /// Duplicates set the odds of a uniform pick: each suit has 1 Ace, 4 Jacks, 3 Queens and 2
    /// Kings, 40 entries in all. A Jack is therefore four times as likely as an Ace of the same
    /// suit (4/40 against 1/40). Entries are shared instances, so a toy must keep no per-card
    /// state.
    /// </summary>
    public static Toy[] ToyConstructors =
    [
        new BodyAce(),
        new BodyJack(),new BodyJack(),new BodyJack(),new BodyJack(),
        new BodyKing(),new BodyKing(),
        new BodyQueen(),new BodyQueen(),new BodyQueen(),
        new EgoAce(),
        new EgoJack(),new EgoJack(),new EgoJack(),new EgoJack(),
        new EgoQueen(),new EgoQueen(),new EgoQueen(),
        new EgoKing(),new EgoKing(),
        new SpiritAce(),
        new SpiritJack(),new SpiritJack(),new SpiritJack(),new SpiritJack(),
        new SpiritQueen(),new SpiritQueen(),new SpiritQueen(),
        new SpiritKing(),new SpiritKing(),
        new MindAce(),
        new MindJack(),new MindJack(),new MindJack(),new MindJack(),
        new MindQueen(),new MindQueen(),new MindQueen(),
        new MindKing(),new MindKing()
    ];
}

public class SampleToy : Toy
{
    public override int Rank => 11;
    public override UI.Card.Suit Suit => UI.Card.Suit.Ego;
    public override Game.EffectOrder Order => Game.EffectOrder.AfterSelf;
    public override Game.EffectPhase Phase => Game.EffectPhase.Draw;

    public override void EffectFunc(Game.Modifier mod, ref Game.GameStateManager state)
    {
        // Adds 1 to the Value of every card in the last draw, whatever its rank.
        foreach (var card in state.Player1.RecentDraw)
        {
            card.Value += 1;
        }
    }
}
public class BodyJack : Toy
{
    public override int Rank => 11;
    public override UI.Card.Suit Suit => UI.Card.Suit.Body;
    public override Game.EffectOrder Order => Game.EffectOrder.AfterSelf;
    public override Game.EffectPhase Phase => Game.EffectPhase.Draw;

    public override void EffectFunc(Game.Modifier mod, ref Game.GameStateManager state)
    {
        // Fluffy doubles the bonus from 2 to 4.
        int amount = mod == Game.Modifier.Fluffy ? 4 : 2;
        // The filter uses Rank, not Value, so a card already raised still qualifies. A drawn 4
        // becomes Value 6, or 8 when Fluffy.
        var lowCards = state.Player1.RecentDraw.Where(c => c.Rank <= 5);
        foreach (var card in lowCards)
        {
            card.Value += amount;
        }
    }
}
public class BodyQueen : Toy
{
    public override int Rank => 12;
    public override UI.Card.Suit Suit => UI.Card.Suit.Body;
    public override Game.EffectOrder Order => Game.EffectOrder.AfterSelf;
    public override Game.EffectPhase Phase => Game.EffectPhase.Draw;

    public override void EffectFunc(Game.Modifier mod, ref Game.GameStateManager state)
    {
        foreach (var card in state.Player1.RecentDraw)
        {
            // Face cards keep their suit; only number cards are recoloured.
            if (card is not Game.NumberCard)
            {
                continue;
            }
            
            // None and Mind become BodyMind. Every other suit becomes SpiritEgo, Body included.
            if (card.Suit is UI.Card.Suit.None or UI.Card.Suit.Mind)
            {
                card.Suit = UI.Card.Suit.BodyMind;
            }
            else
            {
                card.Suit = UI.Card.Suit.SpiritEgo;
            }
        }
    }
}
public class BodyKing : Toy
{
    public override int Rank => 13;
    public override UI.Card.Suit Suit => UI.Card.Suit.Body;
    public override Game.EffectOrder Order => Game.EffectOrder.Instant;
    public override Game.EffectPhase Phase => Game.EffectPhase.Instant;

    public override void EffectFunc(Game.Modifier mod, ref Game.GameStateManager state)
    {
        // Each trigger raises player one's maximum hand size by one, so the increases stack.
        state[Game.Players.P1].MaxHandSize += 1;
    }
}
public class BodyAce : Toy
{
    public override int Rank => 14;
    public override UI.Card.Suit Suit => UI.Card.Suit.Body;
    public override Game.EffectOrder Order => Game.EffectOrder.Instant;
    public override Game.EffectPhase Phase => Game.EffectPhase.RoundStart;

    public override void EffectFunc(Game.Modifier mod, ref Game.GameStateManager state)
    {
        // The roll below is seedChance / 3: a 1 in 3 chance per card normally and 2 in 3 with
        // Fluffy.
        float seedChance = mod == Game.Modifier.Fluffy ? 2.0f : 1.0f;
        
        // Only number cards from the last draw are candidates, and each is rolled independently.
        Game.NumberCard[] possibleCards = state.Player1.RecentDraw.OfType<Game.NumberCard>().ToArray();
        for (int i = 0; i < possibleCards.Count(); i++)
        {
            if (Calc.Chance(Calc.Random, seedChance / 3))
            {
                // The hand is searched by value to find the card's current index.
                int? index = state[Game.Players.P1]?.SortedHand.IndexOfValue(possibleCards[i]);
                // A card that left the hand, or was replaced by an earlier raise, is not found.
                if (index is null or < 0)
                {
                    continue;
                }
                // A ref parameter cannot be captured by a lambda, so the lambda below reads a
                // local copy.
                var stateCopy = state;
                UI.Card uiCard = state.UIHand.Hand.Find(f => f.CardData == stateCopy[Game.Players.P1]?.SortedHand.GetValueAtIndex(index.GetValueOrDefault()));

                // Rarity rises by one step. The UI card and the SortedHand entry are then both
                // replaced, and the entry is re-added under its Rank key.
                possibleCards[i].Rarity += 1;
                state.UIHand.Remove(uiCard);
                state.UIHand.Add(new UI.Card(uiCard.Position, possibleCards[i]));
                state[Game.Players.P1]?.SortedHand.RemoveAt(index.GetValueOrDefault());
                state[Game.Players.P1]?.SortedHand.Add(possibleCards[i].Rank, possibleCards[i]);
            }
        }
    }
}
public class MindJack : Toy
{
    public override int Rank => 11;
    public override UI.Card.Suit Suit => UI.Card.Suit.Mind;
    public override Game.EffectOrder Order => Game.EffectOrder.Instant;
    public override Game.EffectPhase Phase => Game.EffectPhase.TurnStart;

    public override void EffectFunc(Game.Modifier mod, ref Game.GameStateManager state)
    {
        // Sets the shared WinTies flag at each turn start.
        state.WinTies = true;
    }
}
public class MindQueen : Toy
{
    public override int Rank => 12;
    public override UI.Card.Suit Suit => UI.Card.Suit.Mind;
    public override Game.EffectOrder Order => Game.EffectOrder.Instant;
    public override Game.EffectPhase Phase => Game.EffectPhase.TurnStart;

    public override void EffectFunc(Game.Modifier mod, ref Game.GameStateManager state)
    {
        // Sets the shared FivesSwitch flag at each turn start.
        state.FivesSwitch = true;
    }
}
public class MindKing : Toy
{
    public override int Rank => 13;
    public override UI.Card.Suit Suit => UI.Card.Suit.Mind;
    public override Game.EffectOrder Order => Game.EffectOrder.Instant;
    public override Game.EffectPhase Phase => Game.EffectPhase.RoundEnd;

    public override void EffectFunc(Game.Modifier mod, ref Game.GameStateManager state)
    {
        // Each card is kept, and on a 50% roll a second copy goes right next to it. For example,
        // with A on top of B, if only A is duplicated the new stack reads A, A, B from the top.
        Stack<Game.NumberCard> newArea = new Stack<Game.NumberCard>();
        // Bottom first, so the new stack keeps the play area's order.
        foreach (var card in state.State.PlayArea.Reverse())
        {
            newArea.Push(card);
            if (Calc.Chance(Calc.Random, 0.5f))
            {
                newArea.Push(card);
            }
        }
        // The whole stack is replaced rather than edited in place.
        state.State.PlayArea = newArea;
    }
}
public class MindAce : Toy
{
    public override int Rank => 14;
    public override UI.Card.Suit Suit => UI.Card.Suit.Mind;
    public override Game.EffectOrder Order => Game.EffectOrder.Instant;
    public override Game.EffectPhase Phase => Game.EffectPhase.TurnEnd;

    public override void EffectFunc(Game.Modifier mod, ref Game.GameStateManager state)
    {
        // A lead owned by no player counts as no lead, and the effect does nothing.
        Game.NumberCard newCard = state.State.Lead;
        if (newCard.Owner == Game.Players.None)
        {
            return;
        }
        
        // The UI card is looked up before the values change, because the match compares card data.
        UI.Card cardUI = state.UIPlayArea.Area.Find(f => f.CardData.Equals(newCard));
        
        // The lead becomes one above the previous lead in both Value and Rank, with each floored
        // at 1. A previous lead of Value 7 and Rank 7 gives 8 and 8; a previous Value of -3 gives
        // -2, which is then raised to 1.
        newCard.Value = state.State.PreviousLead.Value + 1;
        newCard.Rank = state.State.PreviousLead.Rank + 1;
        
        if (newCard.Value < 1)
        {
            newCard.Value = 1;
        }

        if (newCard.Rank < 1)
        {
            newCard.Rank = 1;
        }

        if (cardUI is null)
        {
            return;
        }
        
        state.UIPlayArea.Remove(cardUI);
        state.Scene.Remove(cardUI);
        // The replacement takes the old UI card's position and is added to both the scene and the
        // play area view.
        var newCardUI = new UI.Card(cardUI.Position, newCard);
        newCardUI.Collidable = false;
        state.Scene.Add(newCardUI);
        state.UIPlayArea.Add(newCardUI);

        // Swaps the play area's top entry for the changed card.
        state.State.PlayArea.Pop();
        state.State.PlayArea.Push(newCard);
    }
}

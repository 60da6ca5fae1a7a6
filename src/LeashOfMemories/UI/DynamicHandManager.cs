/*
 * Lays out one player's hand as a row of cards sorted by rank and animates each card into its
 * slot. Before any change to Hand, the current layout coroutine and every move in _moves are
 * stopped, because those moves read cards by index and would move the wrong card once the list
 * shifts. A single add deals the whole row one card at a time. A batch add quickly slides the old
 * cards and then deals only the new ones, and a removal moves every card at once. Validate drops
 * any card whose data no longer appears in the PlayerManager's hand.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.LeashOfMemories.Game;
using Celeste.Mod.LeashOfMemories.Utils;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LeashOfMemories.UI;

public class DynamicHandManager : Entity
{
    private PlayerManager _manager;

    public List<Card> Hand;

    public bool Running = false;

    public Coroutine RecalculatePositionsCoroutine;

    /// <summary>
    /// A batch's deal and the per-card moves, which index Hand: a new layout stops them first.
    /// </summary>
    private readonly LayoutMoves _moves = new();

    public DynamicHandManager(PlayerManager mgr)
    {
        _manager = mgr;
        Hand = new List<Card>();
    }

    public void Add(Card card)
    {
        // The card stays hidden until SingleRecalculate starts moving it, so a dealt card appears
        // only when its turn comes.
        card.Visible = false;
        Hand.Add(card);
        base.Scene.Add(card);

        Hand.Sort((a, b) => a.CardData.Rank.CompareTo(b.CardData.Rank));
        
        if (RecalculatePositionsCoroutine != null)
        {
            base.Remove(RecalculatePositionsCoroutine);
        }
        _moves.Stop(this);
        Running = false;
        base.Add(RecalculatePositionsCoroutine = new Coroutine(SequentialRecalculate()));
    }

    public void Add(IEnumerable<Card> cards)
    {
        List<Card> cardsL = cards.ToList();
        foreach (Card card in cardsL)
        {
            card.Visible = false;
            Hand.Add(card);
            base.Scene.Add(card);
        }

        Hand.Sort((a, b) => a.CardData.Rank.CompareTo(b.CardData.Rank));
        
        if (RecalculatePositionsCoroutine != null)
        {
            base.Remove(RecalculatePositionsCoroutine);
        }
        _moves.Stop(this);
        // Stays true until the staggered deal in SequentialRecalculate(include) has placed every
        // new card, or a later layout stops it and places them.
        Running = true;
        _moves.Start(this, SimultaneousRecalculate(cardsL));
        _moves.Start(this, SequentialRecalculate(cardsL));
    }

    public void Remove(Card card)
    {
        Hand.Remove(card);
        if (RecalculatePositionsCoroutine is not null)
        {
            base.Remove(RecalculatePositionsCoroutine);
        }
        _moves.Stop(this);
        Running = false;
        base.Add(RecalculatePositionsCoroutine = new Coroutine(SimultaneousRecalculate()));
    }

    public IEnumerator SingleRecalculate(int i, float speed)
    {
        var orig = Hand[i].Position;
        // Slots run leftward from x 572 toward 270 and never reach 270. With 5 cards, i = 0..4
        // gives 572, 511.6, 451.2, 390.8 and 330.4.
        var pos = Calc.LerpClamp(572f, 270f, (float)i / Hand.Count);
        Hand[i].Visible = true;
        for (float t = 0f; t <= 1f; t += Engine.DeltaTime * speed)
        {
            // Later slots get a lower depth, so they draw on top of earlier ones.
            Hand[i].Depth = -i;
            Hand[i].Position = Vector2.Lerp(orig, new Vector2(pos, 342f), t);
            yield return null;
        }
        
        // This snaps the card to its exact slot, since the last loop step can stop short of t = 1.
        Hand[i].Position = new Vector2(pos, 342f);
    }
    
    public IEnumerator SequentialRecalculate()
    {
        for (var i = 0; i < Hand.Count; i++)
        {
            yield return SingleRecalculate(i, 10f);
            // One extra frame between cards spaces out the deal.
            yield return null;
        }
    }
    
    public IEnumerator SimultaneousRecalculate()
    {
        for (var i = 0; i < Hand.Count; i++)
        {
            // Each move runs on its own through _moves, and this coroutine ends after one frame.
            _moves.Start(this, SingleRecalculate(i, 10f));
        }
        yield return null;
    }


    public IEnumerator SimultaneousRecalculate(List<Card> exclude)
    {
        for (var i = 0; i < Hand.Count; i++)
        {
            if(!exclude.Contains(Hand[i]))
                _moves.Start(this, SingleRecalculate(i, 50f));
        }
        yield return null;
    }

    public IEnumerator SequentialRecalculate(List<Card> include)
    {
        var i = 0;
        while (i < Hand.Count)
        {
            if (include.Contains(Hand[i]))
            {
                Audio.Play("event:/grog_leashofmemories/Shoot");
                yield return SingleRecalculate(i, 10f);
                yield return null;
            }
            i++;
        }
        Running = false;
    }

    public void RedrawAll()
    {
        foreach (var card in Hand)
        {
            card.Redraw();
        }
    }

    public void Validate()
    {
        var toRemove = new List<Card>();
        foreach (var card in Hand)
        {
            // If _manager or its Hand is null, the comparison yields null rather than false, and
            // no card is removed.
            if (_manager?.Hand?.Any(c => c.Equals(card.CardData)) == false)
                toRemove.Add(card);
        }

        foreach (var card in toRemove)
        {
            Hand.Remove(card);
            // Unlike Remove, this also takes the card out of the scene.
            base.Scene.Remove(card);
        }
    }
}

/*
 * Lays out a player's tableau as a vertical column at x 72 and moves the cards into their slots
 * with coroutines. Like the hand, every change first stops the current layout coroutine and all
 * moves in _moves before Hand is reordered, because the moves index Hand. Single adds and inserts
 * play a sound, put soggy face cards at the bottom, and then move every card in turn. Batch adds
 * sort by rank, quickly slide the old cards and then place the new ones one by one, while removals
 * move all cards at once. Unlike the hand, cards here are never hidden and no Running flag is
 * kept.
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

public class DynamicTableauManager : Entity
{
    private PlayerManager _manager;
    
    public List<Card> Hand;

    public Coroutine RecalculatePositionsCoroutine;

    /// <summary>
    /// A batch's placing and the per-card moves, which index Hand: a new layout stops them first.
    /// </summary>
    private readonly LayoutMoves _moves = new();

    public DynamicTableauManager(PlayerManager mgr)
    {
        _manager = mgr;
        Hand = new List<Card>();
    }

    public void Add(Card card)
    {
        Audio.Play("event:/grog_leashofmemories/Shoot");
        Hand.Add(card);
        base.Scene.Add(card);
        // Face cards with the Soggy modifier go after face cards without it, and any pair that
        // includes a non-face card compares as equal.
        Hand.Sort((a, b) =>
        {
            if (a.CardData is FaceCard af && b.CardData is FaceCard bf) {

                if (af.Modifier == Modifier.Soggy && bf.Modifier != Modifier.Soggy) {
                    return 1;
                }
                if (af.Modifier != Modifier.Soggy && bf.Modifier == Modifier.Soggy) {
                    return -1;
                }
                return 0;
            }
            else {
                return 0;
            }
        });
        if (RecalculatePositionsCoroutine is not null)
        {
            base.Remove(RecalculatePositionsCoroutine);
        }
        _moves.Stop(this);
        base.Add(RecalculatePositionsCoroutine = new Coroutine(SequentialRecalculate()));
    }

    public void Insert(int index, Card card)
    {
        Audio.Play("event:/grog_leashofmemories/Shoot");
        Hand.Insert(index, card);
        base.Scene.Add(card);
        
        // The sort after the insert decides the final order, so index only sets where the card
        // sits before sorting.
        Hand.Sort((a, b) =>
        {
            if (a.CardData is FaceCard af && b.CardData is FaceCard bf) {

                if (af.Modifier == Modifier.Soggy && bf.Modifier != Modifier.Soggy) {
                    return 1;
                }
                if (af.Modifier != Modifier.Soggy && bf.Modifier == Modifier.Soggy) {
                    return -1;
                }
                return 0;
            }
            else {
                return 0;
            }
        });
        
        if (RecalculatePositionsCoroutine is not null)
        {
            base.Remove(RecalculatePositionsCoroutine);
        }
        _moves.Stop(this);
        base.Add(RecalculatePositionsCoroutine = new Coroutine(SequentialRecalculate()));
    }

    public void Add(IEnumerable<Card> cards)
    {
        List<Card> cardsL = cards.ToList();
        foreach (Card card in cardsL)
        {
            Hand.Add(card);
            base.Scene.Add(card);
        }

        // Batch adds order cards by rank instead of by the soggy rule used for single adds.
        Hand.Sort((a, b) => a.CardData.Rank.CompareTo(b.CardData.Rank));
        
        if (RecalculatePositionsCoroutine is not null)
        {
            base.Remove(RecalculatePositionsCoroutine);
        }
        _moves.Stop(this);
        // The old cards slide at once while the new ones are placed in turn. Both coroutines go
        // through _moves, so the next layout change stops them.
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
        base.Add(RecalculatePositionsCoroutine = new Coroutine(SimultaneousRecalculate()));
    }

    public IEnumerator SingleRecalculate(int i, float speed)
    {
        var orig = Hand[i].Position;
        // Slots run down from y 72 toward 296. With 4 cards, i = 0..3 gives 72, 128, 184 and 240.
        var pos = Calc.LerpClamp(72f, 296f, (float)i / Hand.Count);
        for (float t = 0f; t <= 1f; t += Engine.DeltaTime * speed)
        {
            // Lower cards in the column get a lower depth and draw over the cards above them.
            Hand[i].Depth = -i;
            Hand[i].Position = Vector2.Lerp(orig, new Vector2(72f, pos), t);
            yield return null;
        }
        
        // This snaps the card onto its slot in case the loop stopped short of t = 1.
        Hand[i].Position = new Vector2(72f, pos);
    }
    
    public IEnumerator SequentialRecalculate()
    {
        for (var i = 0; i < Hand.Count; i++)
        {
            yield return SingleRecalculate(i, 10f);
            yield return null;
        }
    }
    
    public IEnumerator SimultaneousRecalculate()
    {
        for (var i = 0; i < Hand.Count; i++)
        {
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
                // Unlike the hand's version, no sound plays for each card and no flag is cleared
                // when the placing finishes.
                yield return SingleRecalculate(i, 10f);
                yield return null;
            }
            i++;
        }
    }

    public void RedrawAll()
    {
        foreach (var card in Hand)
        {
            card.Redraw();
        }
    }
}

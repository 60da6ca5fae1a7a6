/*
 * Holds one player's discarded cards and draws that player's score. Cards passed to Add join Area,
 * stop colliding and fly toward the player's pile on a coroutine. A batch flies one card after
 * another, because SequentialRoutine waits for each Routine to finish before starting the next.
 * Render reads the score from the shared GameStateManager through mgr[_player] on every frame.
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

public class DiscardManager : Entity
{
    private Players _player;

    public List<Card> Area;

    public GameStateManager mgr;

    public DiscardManager(GameStateManager manager, Players player)
    {
        _player = player;
        Area = new List<Card>();
        mgr = manager;
    }

    public override void Added(Scene scene)
    {
        base.Added(scene);
        // A large negative depth puts this entity in front of nearly every other entity.
        base.Depth = -1000000;
        base.Tag = LeashTags.PixelHud;
        Position = new Vector2(200f, 360f);
    }

    public void Add(Card card)
    {
        Area.Add(card);
        card.Collidable = false;
        Add(new Coroutine(Routine(card)));
    }

    public void Add(IEnumerable<Card> cards)
    {
        // The cards are copied once, so the Area loop and the later coroutine walk the same cards
        // even if cards is a lazy query.
        List<Card> cardsL = cards.ToList();
        
        foreach (Card card in cardsL)
        {
            card.Collidable = false;
            Area.Add(card);
        }
        Add(new Coroutine(SequentialRoutine(cardsL)));
    }

    public void Remove(Card card)
    {
        // Area.Remove changes nothing for a card that is not in the list, but the sound plays
        // either way.
        Area.Remove(card);
        Audio.Play("event:/grog_leashofmemories/Shoot");
    }

    public IEnumerator SequentialRoutine(List<Card> cards)
    {
        foreach (Card card in cards)
        {
            yield return Routine(card);
        }
    }
    
    public IEnumerator Routine(Card c)
    {
        Audio.Play("event:/grog_leashofmemories/Shoot");
        var pos = c.Position;
        var end = (_player == Players.P1) ? new Vector2(200f, 360f) : new Vector2(500f, 0f);
        // The card lands within 4 pixels of the pile in a random direction, so a stack shows a
        // slight scatter.
        var next = end + Calc.AngleToVector(Calc.NextAngle(Calc.Random), 4f);
        // t grows by 25 × DeltaTime, so the move takes about 1/25 s. At 60 fps t runs 0, 0.42 and
        // 0.83, and then the line after the loop snaps the card onto next.
        for (var t = 0f; t < 1f; t += Engine.DeltaTime * 25f)
        {
            c.Position = Vector2.Lerp(pos, next, t);
            yield return null;
        }
        c.Position = next;
    }

    public override void Render()
    {
        base.Render();
        
        var scorePosition = (_player == Players.P1) ? new Vector2(200f, 360f) : new Vector2(500f, 0f);
        // The score sits 64 px above the pile for P1, at (200, 296), and 40 px below it for the
        // other player, at (500, 40).
        var dir = (_player == Players.P1) ? -1f : 0.625f;
        scorePosition += dir * 64f * Vector2.UnitY;
        
        // Four black copies, each one pixel off in a different direction, are drawn before the
        // white one on top to give the number an outline.
        TextUtils.DrawText(scorePosition + Vector2.UnitX, $"{mgr[_player].Score}", Color.Black, Vector2.One,
            TextUtils.Justification.Center);
        TextUtils.DrawText(scorePosition - Vector2.UnitX, $"{mgr[_player].Score}", Color.Black, Vector2.One,
            TextUtils.Justification.Center);
        TextUtils.DrawText(scorePosition + Vector2.UnitY, $"{mgr[_player].Score}", Color.Black, Vector2.One,
            TextUtils.Justification.Center);
        TextUtils.DrawText(scorePosition - Vector2.UnitY, $"{mgr[_player].Score}", Color.Black, Vector2.One,
            TextUtils.Justification.Center);
        TextUtils.DrawText(scorePosition, $"{mgr[_player].Score}", Color.White, Vector2.One,
            TextUtils.Justification.Center);
    }
}

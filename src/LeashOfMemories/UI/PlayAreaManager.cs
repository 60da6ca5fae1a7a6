/*
 * Keeps the list of cards in the play area, re-sorted by CardData.Rank after each addition. Every
 * added card gets a coroutine that plays a sound and slides it from where it is to a random point
 * 4 units from (320, 180).
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.LeashOfMemories.Game;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LeashOfMemories.UI
{
    public class PlayAreaManager : Entity
    {
        GameStateManager _manager;

        public List<Card> Area;

        public PlayAreaManager(GameStateManager mgr)
        {
            _manager = mgr;
            Area = new List<Card>();
        }

        public void Add(Card card)
        {
            Area.Add(card);
            Area.Sort((c1, c2) => c1.CardData.Rank.CompareTo(c2.CardData.Rank));
            // Puts the new card one depth below the lowest among UIPlayArea's cards, so it draws
            // over them.
            card.Depth = _manager.UIPlayArea.Area.Min(c => c.Depth) - 1;
            Add(new Coroutine(Routine(card), true));
        }

        /// <summary>
        /// Unlike the single-card overload, this one leaves depths unchanged and sorts once after
        /// all the cards are added.
        /// </summary>
        public void Add(IEnumerable<Card> cards)
        {
            foreach (Card c in cards.ToList())
            {
                Area.Add(c);
                Add(new Coroutine(Routine(c), true));
            }

            Area.Sort((c1, c2) => c1.CardData.Rank.CompareTo(c2.CardData.Rank));
        }

        public void Remove(Card card)
        {
            Area.Remove(card);
        }

        public IEnumerator Routine(Card c)
        {
            Audio.Play("event:/grog_leashofmemories/Shoot");
            Vector2 pos = c.Position;
            Vector2 next = new Vector2(320, 180) + Calc.AngleToVector(Calc.NextAngle(Calc.Random), 4f);
            // t grows by DeltaTime * 10, so the slide lasts about a tenth of a second. The
            // assignment after the loop snaps the card onto the target, because t stops short of
            // 1.
            for (float t = 0; t < 1f; t += Engine.DeltaTime * 10f)
            {
                c.Position = Vector2.Lerp(pos, next, t);
                yield return null;
            }

            c.Position = next;
        }

        public void RedrawAll()
        {
            foreach (Card c in Area)
            {
                c.Redraw();
            }
        }
    }
}

/*
 * Draws the owner's deck as a stack of card backs with an outlined count below it. It also
 * animates cards flying to the top of that stack, after which they are removed from the scene.
 */
using Celeste.Mod.LeashOfMemories.Game;
using Celeste.Mod.LeashOfMemories.Utils;
using Microsoft.Xna.Framework;
using Monocle;
using System.Collections;

namespace Celeste.Mod.LeashOfMemories.UI
{
    public class UIDeck : Entity
    {
        PlayerManager _deckOwner, _player;

        public UIDeck(PlayerManager owner)
        {
            // Both fields start as the same owner.
            _deckOwner = _player = owner;
            // Right of the hand, clear of the side HUD.
            Position = new Vector2(616, 250);
        }

        /// <summary>
        /// Each card raises the stack top by 0.25; with 20 cards, Top is 5 above Position.
        /// </summary>
        public Vector2 Top => Position - 0.25f * _deckOwner.Deck.Count * Vector2.UnitY;

        public override void Added(Scene scene)
        {
            base.Added(scene);
            Tag = LeashTags.PixelHud;
        }

        public override void Render()
        {
            for (int i = 0; i < _deckOwner.Deck.Count; i++)
            {
                Card.Back.DrawCentered(Position - 0.25f * i * Vector2.UnitY);
            }

            // Four black copies offset by one unit, followed by a white copy, give the count a
            // black outline.
            TextUtils.DrawText(BottomCenter + 32 * Vector2.UnitY + Vector2.UnitX, $"{_deckOwner.Deck.Count}", Color.Black, Vector2.One,
                TextUtils.Justification.Center);
            TextUtils.DrawText(BottomCenter + 32 * Vector2.UnitY - Vector2.UnitX, $"{_deckOwner.Deck.Count}", Color.Black, Vector2.One,
                TextUtils.Justification.Center);
            TextUtils.DrawText(BottomCenter + 32 * Vector2.UnitY + Vector2.UnitY, $"{_deckOwner.Deck.Count}", Color.Black, Vector2.One,
                TextUtils.Justification.Center);
            TextUtils.DrawText(BottomCenter + 32 * Vector2.UnitY - Vector2.UnitY, $"{_deckOwner.Deck.Count}", Color.Black, Vector2.One,
                TextUtils.Justification.Center);
            TextUtils.DrawText(BottomCenter + 32 * Vector2.UnitY, $"{_deckOwner.Deck.Count}", Color.White, Vector2.One,
                TextUtils.Justification.Center);
        }

        public void MoveToBottom(Card card)
        {
            Audio.Play("event:/grog_leashofmemories/Shoot");
            card.Add(new Coroutine(MoveToBottomRoutine(card), true));
        }

        /// <summary>
        /// Depth 1 and Visible = true show the card during the flight. The card is removed at the
        /// end instead of being placed, since the deck count already accounts for it.
        /// </summary>
        private IEnumerator MoveToBottomRoutine(Card card)
        {
            Vector2 orig = card.Position, pos = Top;
            card.Depth = 1;
            card.Visible = true;
            // t grows by DeltaTime * 10, so the flight takes about a tenth of a second.
            for (float t = 0; t <= 1; t += Engine.DeltaTime * 10)
            {
                card.Position = Vector2.Lerp(orig, pos, t);
                yield return null;
            }

            card.RemoveSelf();
        }
    }
}

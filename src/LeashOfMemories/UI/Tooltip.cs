/*
 * Draws a word-wrapped hover box above a card that describes it by card type. It adds a cost line
 * when a ShopManager exists in the scene and turns the text red when the session's money is below
 * the cost.
 */
using System.Collections.Generic;
using Celeste.Mod.GardaRio;
using Celeste.Mod.LeashOfMemories.Game;
using Celeste.Mod.LeashOfMemories.Utils;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LeashOfMemories.UI
{
    public class Tooltip : Component
    {
        private Card _parentCard;
        private ShopManager? _shopManager;
        private bool _inShop => _shopManager != null;

        public Tooltip(Card parentCard) : base(true, true)
        {
            _parentCard = parentCard;
        }

        public override void Added(Entity entity)
        {
            base.Added(entity);
            // Reads the ShopManager once, when the tooltip is added; a shop created later is not
            // picked up.
            _shopManager = Scene.Tracker.GetEntity<ShopManager>();
        }

        public override void Update()
        {
            base.Update();
            // Visible is refreshed from the card's hover state every update and controls whether
            // Render runs.
            Visible = _parentCard.Hovered;
        }

        public override void Render()
        {
            base.Render();
            string text = "";
            switch (_parentCard.CardData)
            {
                case NumberCard n:
                    // Shows the bonus over rank; for example, rank 7 with value 9 reads "+2".
                    if (n.Value != n.Rank) {
                        text = $"[{n.Rarity}] <br> {_parentCard.CardData.Suit} {_parentCard.CardData.Rank} +{_parentCard.CardData.Value - _parentCard.CardData.Rank}";
                    }
                    else {
                        text = $"[{n.Rarity}] <br> {_parentCard.CardData.Suit} {_parentCard.CardData.Rank}";
                    }
                    break;
                case FaceCard f:
                    if (f.Modifier != Modifier.None)
                        text += $"[{f.Modifier}] <br> ";
                    text += $"{f.Suit} {Dialog.Clean($"LeashOfMemories_{f.Rank}")} <br> ";
                    text += Dialog.Clean($"LeashOfMemories_{f.Suit}_{f.Rank}");
                    break;
                case TreatCard t:
                    if (t.Modifier != Modifier.None)
                        text += $"[{t.Modifier}] <br> ";
                    text += $"{t.Suit} {Dialog.Clean($"LeashOfMemories_treat_{t.Rank}")} <br> ";
                    text += Dialog.Clean($"LeashOfMemories_treat_{t.Suit}_{t.Rank}");
                    break;
            }

            // Splits on spaces and treats a "<br>" token as a forced line break. Words are
            // appended until GetTextLength of the line passes 99, after which the next line begins
            // with the word that overflowed.
            string[] words = text.Split(' ');
            List<string> lines = new List<string>();
            string currentLine = "";

            foreach (string word in words)
            {
                if (word == "<br>")
                {
                    lines.Add(currentLine);
                    currentLine = "";
                }
                else
                {
                    string testLine = string.IsNullOrEmpty(currentLine) ? word : currentLine + " " + word;
                    if (TextUtils.GetTextLength(testLine) > 99f) {
                        lines.Add(currentLine);
                        currentLine = word;
                    } else {
                        currentLine = testLine;
                    }
                }
            }
            lines.Add(currentLine);

            if (_inShop)
            {
                lines.Add($"cost: {_parentCard.CardData.Cost}");
            }
            // Each line is 10 units tall plus 12 of padding; three lines give a height of 42 and a
            // box top 86 above the card.
            float height = lines.Count * 10 + 12;
            float y_offset = height + 44;
            Vector2 start = Entity.Position - new Vector2(52, y_offset);
            // When the box would start left of x = 64, it moves below and to the right of the
            // card.
            if (start.X < 64) start = Entity.Position - new Vector2(-52, 28);
            Draw.Rect(start - Vector2.One, 106, height + 2, Color.Black);
            Draw.Rect(start, 104, height, Color.White);

            Color color = _inShop && GardaRioModule.Session.MetaState.Money < _parentCard.CardData.Cost ? Color.Red : Color.Black;
            int i = 0;
            foreach (string line in lines)
            {
                float offset = start.Y + 6 + (i * 10);
                TextUtils.DrawText(new Vector2(start.X + 52, offset), line, color, Vector2.One,
                    TextUtils.Justification.Center);
                i++;
            }
        }
    }
}

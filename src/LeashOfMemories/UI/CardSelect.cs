/*
 * Provides an overlay entity tied to a card and its player, drawn as a black panel 56 pixels wide
 * and two card heights tall, centred on its position. A button handler raised 20 pixels sends left
 * clicks to OnLeft. HandSelect fetches face cards and ignores number cards.
 */
using Celeste.Mod.LeashOfMemories.Game;
using Celeste.Mod.LeashOfMemories.Utils;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using static Celeste.Mod.LeashOfMemories.UI.Card;

namespace Celeste.Mod.LeashOfMemories.UI;

public abstract class CardSelect : Entity
{
    internal Card Parent;
    internal PlayerManager PlayerManager;

    protected CardSelect(Card card, PlayerManager player)
    {
        Parent = card;
        PlayerManager = player;
    }

    public override void Added(Scene scene)
    {
        base.Added(scene);
        Tag = (int)LeashTags.PixelHud;
        // Sits one depth step behind its card.
        Depth = Parent.Depth + 1;
        Collider = new Hitbox(36, 8);

        Add(new ButtonHandler(OnLeft, () => { }, null, null) { Offset = -Vector2.UnitY * 20 });
    }

    public virtual void OnLeft() { }
    public virtual void OnRight() { }

    public override void Render()
    {
        var p = Position - new Vector2(28, HEIGHT);

        base.Render();

        Draw.Rect(p.X, p.Y, 56, HEIGHT * 2, Color.Black);
    }
}

public class HandSelect : CardSelect
{

    public HandSelect(Card card, PlayerManager player) : base(card, player) { }

    public override void OnLeft()
    {
        if (Parent.CardData is NumberCard)
        {
            return;
        }
        if (Parent.CardData is FaceCard facecard)
        {
            PlayerManager.Fetch(facecard);
        }
    }
}

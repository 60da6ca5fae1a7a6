/*
 * Treat cards: each subclass fixes a rank, a suit, and an instant order and phase.
 * Treat.Initialize turns a subclass into a TreatCard whose power carries that timing plus a
 * delegate back to the subclass's effect. The shared Treats pool repeats instances to weight any
 * uniform pick. The effects change player one's hand (recolouring every card, adding value,
 * drawing cards) or the lead card in state.State. The hand effects then refresh the UI hand.
 */
namespace Celeste.Mod.LeashOfMemories.Cards;

using System.Linq;
using LeashOfMemories.Game;
using LeashOfMemories.UI;
using Monocle;

public abstract class Treat
{
    public abstract int Rank { get; }

    public abstract Card.Suit Suit { get; }

    public abstract EffectOrder Order { get; }

    public abstract EffectPhase Phase { get; }

    /// <summary>
    /// Value starts equal to Rank, e.g. a rank-12 treat is worth 12. Func is bound to Effect on
    /// this instance, so the stored power calls back into the subclass's EffectFunc.
    /// </summary>
    public TreatCard Initialize()
    {
        TreatCard data = new()
        {
            Rank = this.Rank,
            Value = this.Rank,
            Suit = this.Suit,
        };

        CardPower power = new()
        {
            Order = this.Order,
            Phase = this.Phase,
            Func = Effect
        };

        data.Power = power;

        return data;
    }

    public abstract void EffectFunc(Modifier mod, ref GameStateManager state);

    /// <summary>
    /// Entry point stored in CardPower.Func; it passes mod and the ref state unchanged to the
    /// subclass override.
    /// </summary>
    public void Effect(Modifier mod, ref GameStateManager state)
    {
        this.EffectFunc(mod, ref state);
    }
}

public static class Treats
{
    /// <summary>
    /// 24 shared instances whose repeats set the odds of a uniform pick: per suit, the One appears
    /// three times, the Two twice and the Three once. So BodyOne comes up 3 times in 24 (1/8) and
    /// BodyThree 1 in 24. Entries are reused, so each Initialize call builds new card data.
    /// </summary>
    public static Treat[] TreatConstructors =
    [
        new BodyOne(), new BodyOne(), new BodyOne(), new BodyTwo(),
        new BodyTwo(), new BodyThree(), new EgoOne(), new EgoOne(),
        new EgoOne(), new EgoTwo(), new EgoTwo(), new EgoThree(),
        new SpiritOne(), new SpiritOne(), new SpiritOne(), new SpiritTwo(),
        new SpiritTwo(), new SpiritThree(), new MindOne(), new MindOne(), new MindOne(), new MindTwo(),
        new MindTwo(), new MindThree(),
    ];
}

public class BodyOne : Treat
{
    public override int Rank => 11;
    public override Card.Suit Suit => Card.Suit.Body;
    public override EffectOrder Order => EffectOrder.Instant;
    public override EffectPhase Phase => EffectPhase.Instant;

    /// <summary>
    /// Recolours every card in player one's hand to Body, then redraws the whole UI hand so it
    /// shows the new suits.
    /// </summary>
    public override void EffectFunc(Modifier mod, ref GameStateManager state)
    {
        foreach (ICardData playerDraw in state.Player1.Hand)
        {
            playerDraw.Suit = Card.Suit.Body;
        }

        state.UIHand.RedrawAll();
    }
}

public class MindOne : Treat
{
    public override int Rank => 11;
    public override Card.Suit Suit => Card.Suit.Mind;
    public override EffectOrder Order => EffectOrder.Instant;
    public override EffectPhase Phase => EffectPhase.Instant;

    /// <summary>
    /// Same as BodyOne, but recolours the hand to Mind.
    /// </summary>
    public override void EffectFunc(Modifier mod, ref GameStateManager state)
    {
        foreach (ICardData playerDraw in state.Player1.Hand)
        {
            playerDraw.Suit = Card.Suit.Mind;
        }

        state.UIHand.RedrawAll();
    }
}

public class SpiritOne : Treat
{
    public override int Rank => 11;
    public override Card.Suit Suit => Card.Suit.Spirit;
    public override EffectOrder Order => EffectOrder.Instant;
    public override EffectPhase Phase => EffectPhase.Instant;

    /// <summary>
    /// Same as BodyOne, but recolours the hand to Spirit.
    /// </summary>
    public override void EffectFunc(Modifier mod, ref GameStateManager state)
    {
        foreach (ICardData playerDraw in state.Player1.Hand)
        {
            playerDraw.Suit = Card.Suit.Spirit;
        }

        state.UIHand.RedrawAll();
    }
}

public class EgoOne : Treat
{
    public override int Rank => 11;
    public override Card.Suit Suit => Card.Suit.Ego;
    public override EffectOrder Order => EffectOrder.Instant;
    public override EffectPhase Phase => EffectPhase.Instant;

    /// <summary>
    /// Same as BodyOne, but recolours the hand to Ego.
    /// </summary>
    public override void EffectFunc(Modifier mod, ref GameStateManager state)
    {
        foreach (ICardData playerDraw in state.Player1.Hand)
        {
            playerDraw.Suit = Card.Suit.Ego;
        }

        state.UIHand.RedrawAll();
    }
}

public class BodyTwo : Treat
{
    public override int Rank => 12;
    public override Card.Suit Suit => Card.Suit.Body;
    public override EffectOrder Order => EffectOrder.Instant;
    public override EffectPhase Phase => EffectPhase.Instant;

    /// <summary>
    /// Adds 2 to the Value of three random picks from player one's hand. GetItems picks with
    /// replacement, so one card can gain +4 or +6, and a one-card hand always gains +6.
    /// </summary>
    public override void EffectFunc(Modifier mod, ref GameStateManager state)
    {
        foreach (ICardData random in Calc.Random.GetItems<ICardData>(state.Player1.Hand.ToArray(), 3))
        {
            random!.Value += 2;
        }

        state.UIHand.RedrawAll();
    }
}

public class BodyThree : Treat
{
    public override int Rank => 13;
    public override Card.Suit Suit => Card.Suit.Body;
    public override EffectOrder Order => EffectOrder.Instant;
    public override EffectPhase Phase => EffectPhase.Instant;

    /// <summary>
    /// Draws up to three cards for player one. A failed TryDraw leaves its slot null, and the whole
    /// array, nulls included, goes to AddToHand and to the UI.
    /// </summary>
    public override void EffectFunc(Modifier mod, ref GameStateManager state)
    {
        ICardData?[] drawn = new ICardData?[3];
        for (int i = 0; i < 3; i++)
        {
            if (state[Players.P1]?.TryDraw(out ICardData? card) ?? false)
            {
                drawn[i] = card;
            }
        }

        state[Players.P1]?.AddToHand(drawn);
        // Copy of the ref parameter so the Select lambda can read Deck.Top, the position where the
        // new UI cards start.
        GameStateManager current = state;
        state.UIHand.Add(drawn.Select(d => new Card(current.Deck.Top, d)));
    }
}

public class MindTwo : Treat
{
    public override int Rank => 12;
    public override Card.Suit Suit => Card.Suit.Mind;
    public override EffectOrder Order => EffectOrder.Instant;
    public override EffectPhase Phase => EffectPhase.Instant;

    /// <summary>
    /// Player one chases with a new rank-1, value-1, cost -1 card in the current lead's suit, and
    /// that card becomes the new lead.
    /// </summary>
    public override void EffectFunc(Modifier mod, ref GameStateManager state)
    {
        NumberCard duplicate = new()
        {
            Cost = -1,
            Suit = state.State.Lead.Suit,
            Rank = 1, Owner = Players.None, Rarity = Rarity.Common, Value = 1
        };
        state[Players.P1]?.Chase(duplicate);
        state.State.Lead = duplicate;
    }
}

public class MindThree : Treat
{
    public override int Rank => 13;
    public override Card.Suit Suit => Card.Suit.Mind;
    public override EffectOrder Order => EffectOrder.Instant;
    public override EffectPhase Phase => EffectPhase.Instant;

    /// <summary>
    /// Replaces the lead with a suitless rank-1, value-1 card and marks the round as over.
    /// </summary>
    public override void EffectFunc(Modifier mod, ref GameStateManager state)
    {
        NumberCard desire = new()
        {
            Cost = -1,
            Suit = Card.Suit.None,
            Rank = 1, Owner = Players.None, Rarity = Rarity.Common, Value = 1
        };
        state.State.Lead = desire;
        state.RoundOver = true;
    }
}

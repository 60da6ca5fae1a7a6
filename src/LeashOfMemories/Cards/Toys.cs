/*
 * Spirit and Ego face-card toys: each declares a rank, a suit, and when its effect runs (order and
 * phase), and implements that effect in EffectFunc against the shared GameStateManager. The Spirit
 * cards change one card in player one's tableau. FaceCard is a value type, so each change is made
 * on a copy and written back, either by popping and pushing or by rebuilding the tableau. The UI
 * card for it is swapped so the display matches the data. EgoQueen raises recently drawn cards in
 * the sorted hand; the other Ego cards only set a flag on the player or on the game state.
 */
namespace Celeste.Mod.LeashOfMemories.Cards;

using System.Linq;
using LeashOfMemories.Game;
using LeashOfMemories.UI;
using Monocle;

public class SpiritJack : Toy
{
    public override int Rank => 11;

    public override Card.Suit Suit => Card.Suit.Spirit;

    public override EffectOrder Order => EffectOrder.AfterSelf;

    public override EffectPhase Phase => EffectPhase.Fetch;

    /// <summary>
    /// Swaps this Jack, wherever it sits in player one's tableau, for a freshly initialized random
    /// toy, replacing both the UI card (at the same position) and the tableau entry.
    /// </summary>
    public override void EffectFunc(Modifier mod, ref GameStateManager state)
    {
        // Get the card; default doesn't work if you've drawn a new card here
        FaceCard? jack = state[Players.P1]?.Tableau.ToList().Find(f => f.Rank == Rank && f.Suit == Suit);
        // The UI card is found by data equality; if no UI card holds this Jack, the method returns
        // below before changing any state.
        Card? original = state.UITableau.Hand.Find(f => f.CardData.Equals(jack));
        // Random Toy effect
        FaceCard toy = Calc.Random.Choose(Toys.ToyConstructors).Initialize();
        // No effect if Jack isn't on table
        if (original == null)
        {
            return;
        }
        // Remove the original card
        state.UITableau.Remove(original);
        state.Scene.Remove(original);
        // Make an attached UI card
        Card replacement = new(original.Position, toy);
        state.Scene.Add(replacement);
        state.UITableau.Add(replacement);
        // Modify the guiding data: the toy takes the Jack's place, which need not be the top.
        FaceCard[] tableau = state[Players.P1]!.Tableau.ToArray();
        // Tableau is used as a stack, so ToArray lists it top first; e.g. [X, Jack, Y] becomes [X,
        // toy, Y].
        tableau[System.Array.IndexOf(tableau, jack.GetValueOrDefault())] = toy;
        state[Players.P1]!.Tableau.Clear();
        // Reversed to bottom-first order before re-adding, e.g. [Y, toy, X], so the stack is
        // rebuilt with X on top again.
        state[Players.P1]!.AddToTableau(tableau.Reverse().ToArray());
    }
}

public class SpiritQueen : Toy
{
    public override int Rank => 12;

    public override Card.Suit Suit => Card.Suit.Spirit;

    public override EffectOrder Order => EffectOrder.AfterSelf;

    public override EffectPhase Phase => EffectPhase.Fetch;

    /// <summary>
    /// Gives the top tableau card a random modifier, but only if it has none yet. The chance is
    /// 1/3, or 2/3 when the effect is called with Modifier.Fluffy.
    /// </summary>
    public override void EffectFunc(Modifier mod, ref GameStateManager state)
    {
        float extra = mod == Modifier.Fluffy ? 2f : 1f;
        FaceCard card = state.Player1.Tableau.Peek();
        // extra / 3 is 1f/3 ≈ 0.33 normally and 2f/3 ≈ 0.67 with Fluffy; a card that already
        // carries a modifier is left alone.
        if (!Calc.Chance(Calc.Random, extra / 3f) || card.Modifier != Modifier.None)
        {
            return;
        }

        // Looked up before the modifier changes, while card still equals the data the UI card
        // holds.
        Card? originalCard = state.UITableau.Hand.Find(f => f.CardData.Equals(card));

        // Drawn from every Modifier value, so the roll can land on None and leave the card as it
        // was.
        Modifier random = Calc.Choose<Modifier>(Calc.Random, System.Enum.GetValues<Modifier>());
        card.Modifier = random;

        state.UITableau.Remove(originalCard!);
        state.UITableau.Add(new Card(originalCard!.Position, card));
        state.Scene.Remove(originalCard!);

        // card is only a local copy of the value-type FaceCard, so popping the old top and pushing
        // the copy writes the new modifier into the tableau.
        state[Players.P1]?.Tableau.Pop();
        state[Players.P1]?.Tableau.Push(card);

        state.UIHand.Validate();
    }
}

public class SpiritKing : Toy
{
    public override int Rank => 13;

    public override Card.Suit Suit => Card.Suit.Spirit;

    public override EffectOrder Order => EffectOrder.AfterSelf;

    public override EffectPhase Phase => EffectPhase.Fetch;

    /// <summary>
    /// When this King is on top of the tableau, it takes the power of the bottom card, which is the
    /// last entry of the stack's top-first list.
    /// </summary>
    public override void EffectFunc(Modifier mod, ref GameStateManager state)
    {
        FaceCard card = state.Player1.Tableau.Peek();
        if (card.Rank == Rank && card.Suit == Suit)
        {
            // old keeps the unchanged copy, and RebuildUICard receives it together with the
            // updated card.
            FaceCard old = card;
            card.Power = state.Player1.Tableau.ToList().Last().Power;
            RebuildUICard(state, old, card);
        }

        // Also runs when the top is not this King; then the same value is pushed back and the
        // tableau is unchanged.
        state[Players.P1]?.Tableau.Pop();
        state[Players.P1]?.Tableau.Push(card);

        state.UIHand.Validate();
    }
}

public class SpiritAce : Toy
{
    public override int Rank => 14;

    public override Card.Suit Suit => Card.Suit.Spirit;

    public override EffectOrder Order => EffectOrder.AfterOpponent;

    public override EffectPhase Phase => EffectPhase.Chase;

    /// <summary>
    /// Runs in the Chase phase after the opponent. When this Ace is on top, it copies the power of
    /// the card directly beneath it, at index 1 of the top-first list.
    /// </summary>
    public override void EffectFunc(Modifier mod, ref GameStateManager state)
    {
        FaceCard card = state.Player1.Tableau.Peek();
        // Count > 1 guarantees index 1 exists, so an Ace alone in the tableau keeps its own power.
        if (card.Rank == Rank && card.Suit == Suit && state.Player1.Tableau.Count > 1)
        {
            FaceCard old = card;
            card.Power = state.Player1.Tableau.ToList()[1].Power;
            RebuildUICard(state, old, card);
        }

        state[Players.P1]?.Tableau.Pop();
        state[Players.P1]?.Tableau.Push(card);

        state.UIHand.Validate();
    }
}






// EGO
public class EgoJack : Toy
{
    public override int Rank => 11;

    public override Card.Suit Suit => Card.Suit.Ego;

    public override EffectOrder Order => EffectOrder.AfterSelf;

    public override EffectPhase Phase => EffectPhase.Fetch;

    /// <summary>
    /// Only sets player one's _barkDiscard flag, and does nothing when that player is absent.
    /// </summary>
    public override void EffectFunc(Modifier mod, ref GameStateManager state)
    {
        PlayerManager? player = state[Players.P1];
        if (player is null)
        {
            return;
        }
        player._barkDiscard = true;
    }
}

public class EgoQueen : Toy
{
    public override int Rank => 12;

    public override Card.Suit Suit => Card.Suit.Ego;

    public override EffectOrder Order => EffectOrder.AfterSelf;

    public override EffectPhase Phase => EffectPhase.Bark;

    /// <summary>
    /// In the Bark phase, raises by one step the rarity of each number card player one just drew,
    /// updating both the UI hand and the sorted hand.
    /// </summary>
    public override void EffectFunc(Modifier mod, ref GameStateManager state)
    {
        // Cards of other types in RecentDraw are skipped.
        NumberCard[] recent = state.Player1.RecentDraw.OfType<NumberCard>().ToArray();
        for (int i = 0; i < recent.Count(); i++)
        {
            int? sortedIndex = state[Players.P1]?.SortedHand.IndexOfValue(recent[i]);
            // A card that left the hand, or was replaced by an earlier raise, is not found.
            if (sortedIndex is null or < 0)
            {
                continue;
            }
            // A ref parameter can't be captured by a lambda, so the lookup below reads this copy
            // of state instead.
            GameStateManager current = state;
            // The bounds check keeps GetValueAtIndex in range, and the UI card is matched before
            // Rarity++ changes the card.
            Card? ui = (state[Players.P1]?.SortedHand.Count > sortedIndex && sortedIndex.HasValue)
                    ? state.UIHand.Hand.Find(f => f?.CardData == current[Players.P1]!.SortedHand.GetValueAtIndex(sortedIndex.GetValueOrDefault())) : null;
            recent[i].Rarity++;
            if (ui != null)
            {
                state.UIHand.Remove(ui);
                // The replacement UI card takes the old one's position.
                state.UIHand.Add(new Card(ui.Position, recent[i]));
            }

            // The entry at that index is removed and the raised card is re-added under its rank
            // key, so the sorted hand holds the updated card.
            state[Players.P1]?.SortedHand.RemoveAt(sortedIndex.GetValueOrDefault());
            state[Players.P1]?.SortedHand.Add(recent[i].Rank, recent[i]);
        }
    }
}

public class EgoKing : Toy
{
    public override int Rank => 13;

    public override Card.Suit Suit => Card.Suit.Ego;

    public override EffectOrder Order => EffectOrder.AfterSelf;

    public override EffectPhase Phase => EffectPhase.Fetch;

    /// <summary>
    /// Only sets player one's _barkExtra flag, and does nothing when that player is absent.
    /// </summary>
    public override void EffectFunc(Modifier mod, ref GameStateManager state)
    {
        PlayerManager? player = state[Players.P1];
        if (player is null)
        {
            return;
        }
        player._barkExtra = true;
    }
}

public class EgoAce : Toy
{
    public override int Rank => 14;

    public override Card.Suit Suit => Card.Suit.Ego;

    public override EffectOrder Order => EffectOrder.AfterSelf;

    public override EffectPhase Phase => EffectPhase.Fetch;

    /// <summary>
    /// Sets the game-wide RedrawLoss flag, whatever the modifier.
    /// </summary>
    public override void EffectFunc(Modifier mod, ref GameStateManager state)
    {
        state.RedrawLoss = true;
    }
}

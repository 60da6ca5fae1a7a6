/*
 * Gives one randomly picked card in player one's tableau a random modifier. It swaps that card's
 * on-screen card for a new one at the same slot and position, then writes the tableau back.
 */
using Celeste.Mod.LeashOfMemories.Game;
using Celeste.Mod.LeashOfMemories.UI;
using Monocle;

namespace Celeste.Mod.LeashOfMemories.Cards;

public class SpiritThree : Treat {
    public override int Rank => 13;
    public override global::Celeste.Mod.LeashOfMemories.UI.Card.Suit Suit => global::Celeste.Mod.LeashOfMemories.UI.Card.Suit.Spirit;
    public override EffectOrder Order => EffectOrder.Instant;
    public override EffectPhase Phase => EffectPhase.Instant;

    public override void EffectFunc(Modifier mod, ref GameStateManager state) {
        var tableau = state[Players.P1]?.Tableau.ToArray()!;
        int picked = Calc.Random.Next(tableau.Length);
        var draw = tableau[picked];
        // The first UI card whose CardData equals the picked card is the one replaced.
        var cardToReplace = state.UITableau.Hand.Find((f) => {return f.CardData.Equals(draw);});

        // Any value of Modifier can be chosen, including the one the card already has.
        draw.Modifier = Calc.Random.Choose(Enum.GetValues<Modifier>());

        int index = state.UITableau.Hand.IndexOf(cardToReplace);
        state.UITableau.Remove(cardToReplace);
        state.UITableau.Insert(index, new(cardToReplace.Position, draw));

        state.Scene.Remove(cardToReplace);

        // The picked card goes back in its own place, which need not be the top.
        tableau[picked] = draw;
        state[Players.P1]?.Tableau.Clear();
        // The whole array is added back to the tableau in reverse order.
        state[Players.P1]?.AddToTableau(tableau.Reverse().ToArray());
        state.UIHand.Validate();
    }
}

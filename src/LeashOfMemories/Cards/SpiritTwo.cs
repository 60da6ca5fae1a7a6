/*
 * Shuffles player one's tableau and rebuilds every on-screen tableau card from the new order.
 */
using Celeste.Mod.LeashOfMemories.Game;
using Celeste.Mod.LeashOfMemories.UI;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LeashOfMemories.Cards;

public class SpiritTwo : Treat {
    public override int Rank => 12;
    public override global::Celeste.Mod.LeashOfMemories.UI.Card.Suit Suit => global::Celeste.Mod.LeashOfMemories.UI.Card.Suit.Spirit;
    public override EffectOrder Order => EffectOrder.Instant;
    public override EffectPhase Phase => EffectPhase.Instant;

    public override void EffectFunc(Modifier mod, ref GameStateManager state) {
        var tableau = state[Players.P1]?.Tableau.ToList();
        Calc.Shuffle(tableau);

        if (tableau is not null) {
            state[Players.P1]?.Tableau.Clear();
            state[Players.P1]?.AddToTableau(tableau.ToArray());

            // The old UI cards are taken out of the scene before the list is cleared, so none
            // remain drawn.
            foreach (var card in state.UITableau.Hand) {
                card.RemoveSelf();
            }

            // Copied because a lambda cannot capture a ref parameter. Each new card starts at the
            // tableau's own position. The Select is deferred, so it reads the tableau only when it
            // is enumerated.
            var currentState = state;
            var uiDeck = state[Players.P1]?.Tableau.Select((c) => {
                return new global::Celeste.Mod.LeashOfMemories.UI.Card(currentState.UITableau.Position, c);
            });

            state.UITableau.Hand.Clear();
            state.UITableau.Add(uiDeck);
        }
    }
}

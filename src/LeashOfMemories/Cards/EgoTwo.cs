/*
 * Discards player one's whole hand, both in the game data and in the on-screen hand, then draws a
 * fresh hand and shows it.
 */
using Celeste.Mod.LeashOfMemories.Game;
using Celeste.Mod.LeashOfMemories.UI;

namespace Celeste.Mod.LeashOfMemories.Cards;

public class EgoTwo : Treat {
    public override int Rank => 12;
    public override global::Celeste.Mod.LeashOfMemories.UI.Card.Suit Suit => global::Celeste.Mod.LeashOfMemories.UI.Card.Suit.Ego;
    public override EffectOrder Order => EffectOrder.Instant;
    public override EffectPhase Phase => EffectPhase.Instant;

    public override void EffectFunc(Modifier mod, ref GameStateManager state) {
        foreach (var card in state[Players.P1].Hand) {
            state[Players.P1].Discard.Add(card);
        }

        foreach (var card in state.UIHand.Hand) {
            state.P1Discard.Add(card);
        }

        state.UIHand.Hand.Clear();

        // Copied because a lambda cannot capture a ref parameter. Each new UI card starts at the
        // deck's top position. If DrawHand returns false, the UI hand stays empty.
        var currentState = state;
        state[Players.P1]?.ClearHand();
        if (state[Players.P1]?.DrawHand(out var newHand) ?? false) {
            state.UIHand.Add(newHand?.Select((c) => {
                return new global::Celeste.Mod.LeashOfMemories.UI.Card(currentState.Deck.Top, c);
            }));
        }
    }
}

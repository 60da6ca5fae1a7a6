using Celeste.Mod.LeashOfMemories.Game;
using Celeste.Mod.LeashOfMemories.UI;
using Monocle;

namespace Celeste.Mod.LeashOfMemories.Cards;

public class EgoThree : Treat {
    public override int Rank => 13;
    public override global::Celeste.Mod.LeashOfMemories.UI.Card.Suit Suit => global::Celeste.Mod.LeashOfMemories.UI.Card.Suit.Ego;
    public override EffectOrder Order => EffectOrder.Instant;
    public override EffectPhase Phase => EffectPhase.Instant;

    public override void EffectFunc(Modifier mod, ref GameStateManager state) {
        // The discard goes to the front of the deck, and the deck is shuffled and rebuilt. A card
        // won from the opponent becomes player one's.
        foreach (var card in state[Players.P1].Discard) {
            card.Owner = Players.P1;
            state[Players.P1].Deck.AddFirst(card);
        }
        state[Players.P1].Discard.Clear();
        var deckCopy = state[Players.P1].Deck.ToList();

        Calc.Shuffle(deckCopy);
        state[Players.P1].Deck.Clear();

        foreach (var card in deckCopy) {
            state[Players.P1].Deck.AddFirst(card);
        }
        foreach (var card in state.P1Discard.Area) {
            state.Deck.MoveToBottom(card);
        }

        // Cleared only after the loop, because the loop reads this collection.
        state.P1Discard.Area.Clear();
    }
}

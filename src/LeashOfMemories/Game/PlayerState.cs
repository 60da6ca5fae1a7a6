using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.GardaRio;
using Celeste.Mod.LeashOfMemories.UI;
using Celeste.Mod.LeashOfMemories.Utils;

namespace Celeste.Mod.LeashOfMemories.Game;

public struct PlayerState
{
    public LinkedList<ICardData> Deck;
    public List<ICardData> Discard;
    public Stack<FaceCard> Tableau;
    public SortedList<int, ICardData> Hand;

    /// <summary>
    /// Score is the number of won cards in Discard.
    /// </summary>
    public int Score => Discard.Count;

    /// <summary>
    /// A new list on every call, in stack order, so the most recently pushed card's power comes
    /// first. Each power carries its card's modifier.
    /// </summary>
    public List<CardPower> EffectStack => Tableau.Select(t => t.Power with { Modifier = t.Modifier }).ToList();

    public void Initialize(bool isP1)
    {
        // P1 plays from the session's meta deck, while P2 gets a deck built fresh for P2.
        Deck = isP1 ? GardaRioModule.Session.MetaState.CopyDeck() : MetaState.CreateDeck(Players.P2);
        Discard = [];
        Tableau = [];
        // Hand is keyed by rank; the default comparer would throw when two cards share a rank.
        Hand = new SortedList<int, ICardData>(new DuplicateKeyComparer<int>());
    }
}

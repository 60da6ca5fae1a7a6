/*
 * Holds both players' states, the stack of number cards played this round, and the current lead.
 * Setting Lead moves the old lead into PreviousLead.
 */
using System.Collections.Generic;
using Celeste.Mod.LeashOfMemories.UI;

namespace Celeste.Mod.LeashOfMemories.Game;

public struct GameState
{
    public PlayerState P1;
    public PlayerState P2;
    
    public Stack<NumberCard> PlayArea;

    private NumberCard _lead;
    private NumberCard _previousLead;
    public NumberCard Lead
    {
        get => _lead;
        set
        {
            _previousLead = Lead;
            _lead = value; 
        }
    }

    public NumberCard PreviousLead => _previousLead;
    
    public void Initialize()
    {
        PlayArea = [];
        Lead = new NumberCard();
        // Overrides the blank value that the Lead setter just moved into _previousLead.
        _previousLead = new NumberCard { Rank = 1, Value = 1, Suit = Card.Suit.None };
        // Writes the backing field directly, because Lead returns a copy of the struct.
        _lead.Rank = -1;
        _lead.Suit = Card.Suit.None;
    }
}

using System.Collections;
using System.Collections.Generic;
using Monocle;

namespace Celeste.Mod.LeashOfMemories.Utils;

/// <summary>
/// The coroutines a layout starts on its entity beside the one it keeps in a field. They index
/// the laid out cards, so the next layout stops them all first.
/// </summary>
public class LayoutMoves
{
    private readonly List<Coroutine> _moves = [];

    public void Start(Entity entity, IEnumerator move)
    {
        Coroutine coroutine = new(move);
        _moves.Add(coroutine);
        entity.Add(coroutine);
    }

    public void Stop(Entity entity)
    {
        foreach (Coroutine move in _moves)
        {
            entity.Remove(move);
        }
        _moves.Clear();
    }
}

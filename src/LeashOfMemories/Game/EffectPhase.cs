/*
 * Lists the stages of a round and a turn that card effects can be attached to.
 */
namespace Celeste.Mod.LeashOfMemories.Game;

public enum EffectPhase
{
    Instant,

    RoundStart,

    TurnStart,

    Draw,

    Bark,

    Chase,

    Fetch,

    Walk,

    TurnEnd,

    RoundEnd,
}

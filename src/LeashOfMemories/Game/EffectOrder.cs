/*
 * Lists the points, relative to either player's own actions, at which a card effect can be
 * ordered.
 */
namespace Celeste.Mod.LeashOfMemories.Game;

public enum EffectOrder
{
    Instant,

    BeforeSelf,

    AfterSelf,

    BeforeOpponent,

    AfterOpponent,
}

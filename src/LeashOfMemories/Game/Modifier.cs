/*
 * Lists the modifiers a card effect can carry, with explicit numeric values starting at zero for
 * none.
 */
namespace Celeste.Mod.LeashOfMemories.Game;

public enum Modifier
{
    None = 0,

    Loved = 1,

    Fluffy = 2,

    Happy = 3,

    Soggy = 4,
}

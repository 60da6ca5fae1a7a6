/*
 * Identifies the two players, with a third value for no player.
 */
namespace Celeste.Mod.LeashOfMemories.Game;

public enum Players
{
    P1,

    P2,

    None,
}

using Celeste.Mod.LeashOfMemories.Game;

namespace Celeste.Mod.LeashOfMemories;

/// <summary>
/// The card game's progress for one play of the map: the game state, the money and deck carried
/// between games, and the games won.
/// </summary>
public class LeashOfMemoriesModuleSession : EverestModuleSession
{
    public GameState State;

    public MetaState MetaState;

    public int GamesWon;
}

/*
 * Lists the card rarity tiers from lowest to highest in declaration order.
 */
namespace Celeste.Mod.LeashOfMemories.Game;

public enum Rarity
{
    Common,

    Uncommon,

    Rare,

    Epic,

    Legendary,
}

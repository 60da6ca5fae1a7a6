/*
 * Bundles one card effect: the phase and order it runs in, the callback, and the modifier passed
 * to it.
 */
namespace Celeste.Mod.LeashOfMemories.Game;

public struct CardPower
{
    public EffectPhase Phase;

    public EffectOrder Order;

    public Effect Func;

    public Modifier Modifier;

    public delegate void Effect(Modifier modifier, ref GameStateManager state);
}

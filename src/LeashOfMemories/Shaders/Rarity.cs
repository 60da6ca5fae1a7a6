using Celeste.Mod.GardaRio;

namespace Celeste.Mod.LeashOfMemories.Shaders
{
    /// <summary>
    /// Sprite effect built from GardaRioModule.Rarity, with no state of its own.
    /// </summary>
    public class Rarity : CustomSpriteEffect
    {
        public Rarity() : base(GardaRioModule.Rarity) { }
    }
}

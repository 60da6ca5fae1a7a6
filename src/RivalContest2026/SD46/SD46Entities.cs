/*
 * An entity-load hook is registered in Load and removed in Unload. In the GardaRio area, every
 * "spinner" entity is replaced with a ThroughCrystalStaticSpinner whose color depends on its
 * height. Returning true marks the entity as handled, so the standard spinner is not also created.
 */
using Celeste.Mod.GardaRio;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.RivalContest2026.SD46;

internal static class SD46Entities {
	internal static void Load() {
		Everest.Events.Level.OnLoadEntity += onLoadEntity;
	}

	internal static void Unload() {
		Everest.Events.Level.OnLoadEntity -= onLoadEntity;
	}

	private static bool onLoadEntity(Level level, LevelData levelData, Vector2 offset, EntityData entityData) {
		switch (entityData.Name) {
			case "spinner":
				if (level.Session.Area.SID == GardaRioModule.AreaSID) {
					// The world Y is the entity Y plus the room offset. Y 100 with an offset of
					// -1500 gives -1400, which is above -1300, so the spinner is red. Anything at
					// -1300 or lower is blue.
					ThroughCrystalStaticSpinner.Colors color = entityData.Position.Y + offset.Y < -1300 ? ThroughCrystalStaticSpinner.Colors.Red : ThroughCrystalStaticSpinner.Colors.Blue;
					level.Add(new ThroughCrystalStaticSpinner(entityData, offset, color));
					return true;
				}
				break;
		}
		return false;
	}
}

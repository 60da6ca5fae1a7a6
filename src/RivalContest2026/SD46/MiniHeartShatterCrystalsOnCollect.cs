/*
 * A mini heart variant first runs the base break behavior when broken. It then starts a coroutine
 * on the heart that waits two frames, plays a burst sound and calls Destroy(true) on every tracked
 * CrystalStaticSpinner and ThroughCrystalStaticSpinner in the level.
 */
using System.Collections;
using Celeste.Mod.CollabUtils2.Entities;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.RivalContest2026.SD46;

[CustomEntity("RivalsContest2026/SD46/MiniHeartShatterCrystalsOnCollect")]
public sealed class MiniHeartShatterCrystalsOnCollect(EntityData data, Vector2 offset, EntityID gid)
	: MiniHeart(data, offset, gid) {
	protected override void heartBroken(Player player, Holdable holdable, Level level) {
		base.heartBroken(player, holdable, level);
		// The coroutine belongs to the heart entity, so it advances with the heart's updates.
		Add(new Coroutine(ShatterCrystalsRoutine(level)));
	}

	private static IEnumerator ShatterCrystalsRoutine(Level level) {
		// The two empty yields delay the shatter by two frame updates after the break.
		yield return null;
		yield return null;
		Audio.Play("event:/game/06_reflection/boss_spikes_burst");
		// The tracker returns plain entities, so each one is cast back to its spinner type.
		foreach (var entity in level.Tracker.GetEntities<CrystalStaticSpinner>()) {
			((CrystalStaticSpinner) entity).Destroy(true);
		}
		foreach (var entity in level.Tracker.GetEntities<ThroughCrystalStaticSpinner>()) {
			((ThroughCrystalStaticSpinner) entity).Destroy(true);
		}
	}
}

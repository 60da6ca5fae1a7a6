/*
 * These hooks change feather behavior whenever a ThroughFlyFeatherController is in the scene. A
 * player in star fly ignores deaths as if the invincibility assist were on, except deaths forced
 * by falling out of bounds. Flight time becomes 1.2 seconds at all three places starFlyTimer is
 * set. The feather respawn time becomes 2.5 seconds and five feather sounds are swapped. The
 * thread-static flag links three patches: the EnforceBounds patch sets it just before calling Die,
 * the orig_Die patch reads it, and the On hook around Die clears it. Load and Unload must be
 * called as a pair.
 */
using Celeste.Mod.GardaRio;
using System;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Mono.Cecil.Cil;
using Monocle;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using MonoMod.Utils;
using System.Reflection;

namespace Celeste.Mod.RivalContest2026.SD46;

internal static class SD46Hooks {
	private static ILHook hook_Player_Die;
	private static ILHook hook_Level_EnforceBounds;

	private static ILHook hook_Player_StartStarFly;
	private static ILHook hook_Player_StarFlyBegin;
	private static ILHook hook_Player_StarFlyCoroutine_MoveNext;

	private static ILHook hook_FlyFeather_OnPlayer;

	/// <summary>
	/// The flag stays true only from an out-of-bounds Die call until that Die returns. It is
	/// cleared in a finally block so it cannot leak into a later death, even if Die throws.
	/// </summary>
	[ThreadStatic]
	private static bool forceDieOutOfInvincibleFeather;

	internal static void Load() {
		// The On hook wraps the whole Die call so the flag is reset after the IL-patched orig_Die
		// body has run.
		On.Celeste.Player.Die += On_Player_Die;

		hook_Player_Die = new ILHook(
			typeof(Player).GetMethod("orig_Die", BindingFlags.Public | BindingFlags.Instance),
			IL_Player_Die
		);
		hook_Level_EnforceBounds = new ILHook(
			typeof(Level).GetMethod("EnforceBounds", BindingFlags.Public | BindingFlags.Instance),
			IL_Level_EnforceBounds
		);

		hook_Player_StartStarFly = new ILHook(
			typeof(Player).GetMethod("StartStarFly", BindingFlags.Public | BindingFlags.Instance),
			IL_Player_StartStarFly
		);
		hook_Player_StarFlyBegin = new ILHook(
			typeof(Player).GetMethod("StarFlyBegin", BindingFlags.NonPublic | BindingFlags.Instance),
			IL_Player_StarFlyBegin
		);
		// The patch targets the coroutine's MoveNext, where the coroutine body lives, rather than
		// the method that only creates it.
		hook_Player_StarFlyCoroutine_MoveNext = new ILHook(
			typeof(Player).GetMethod("StarFlyCoroutine", BindingFlags.Instance | BindingFlags.NonPublic).GetStateMachineTarget(),
			IL_Player_StarFlyCoroutine_MoveNext
		);

		hook_FlyFeather_OnPlayer = new ILHook(
			typeof(FlyFeather).GetMethod("OnPlayer", BindingFlags.NonPublic | BindingFlags.Instance),
			IL_FlyFeather_OnPlayer
		);
	}

	internal static void Unload() {
		On.Celeste.Player.Die -= On_Player_Die;

		hook_Player_Die?.Dispose();
		hook_Player_Die = null;
		hook_Level_EnforceBounds?.Dispose();
		hook_Level_EnforceBounds = null;

		hook_Player_StartStarFly?.Dispose();
		hook_Player_StartStarFly = null;
		hook_Player_StarFlyBegin?.Dispose();
		hook_Player_StarFlyBegin = null;
		hook_Player_StarFlyCoroutine_MoveNext?.Dispose();
		hook_Player_StarFlyCoroutine_MoveNext = null;

		hook_FlyFeather_OnPlayer?.Dispose();
		hook_FlyFeather_OnPlayer = null;
	}

	private static PlayerDeadBody On_Player_Die(On.Celeste.Player.orig_Die orig, Player self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats) {
		try {
			return orig(self, direction, evenIfInvincible, registerDeathInStats);
		} finally {
			forceDieOutOfInvincibleFeather = false;
		}
	}

	private static void IL_Player_Die(ILContext il) {
		Logger.Debug(GardaRioModule.LogTag, "Applying IL patch for Celeste.Player.orig_Die: add a check for feather invincibility");
		var cursor = new ILCursor(il);
		// The patch goes right after Assists.Invincible is loaded and ORs that bool with the
		// feather condition. With the assist off, the controller present, star-fly state and the
		// flag false, the result is true and the death is skipped. From EnforceBounds the flag is
		// true, so the player dies.
		cursor.GotoNext(MoveType.After, instr => instr.MatchLdfld<Assists>("Invincible"));
		cursor.MoveAfterLabels();
		cursor.EmitLdarg0();
		cursor.EmitDelegate((bool orig_Invincible, Player self) =>
			orig_Invincible || ThroughFlyFeatherController.IsPresent(self.level) && self.StateMachine.State is Player.StStarFly && !forceDieOutOfInvincibleFeather);
	}

	private static void IL_Level_EnforceBounds(ILContext il) {
		Logger.Debug(GardaRioModule.LogTag, "Applying IL patch for Celeste.Level.EnforceBounds: force a death when falling out of bounds during feather invincibility");
		var cursor = new ILCursor(il);
		// AfterLabel places the flag setter before each Die call, so branches that jump to the
		// call also run it. Index++ steps past the call so the loop does not match the same call
		// again.
		while(cursor.TryGotoNext(MoveType.AfterLabel, instr => instr.MatchCallvirt<Player>(nameof(Player.Die)))) {
			cursor.EmitDelegate(() => {
				forceDieOutOfInvincibleFeather = true;
			});
			cursor.Index++;
		}
	}

	private static void IL_Player_StartStarFly(ILContext il) {
		Logger.Debug(GardaRioModule.LogTag, "Applying IL patch for Celeste.Player.StartStarFly: alter flight time when the feather controller is present");
		var cursor = new ILCursor(il);
		// At the point before the timer is stored, the original time is on the stack. Ldarg0 adds
		// the player, and the delegate returns the value that is actually stored.
		cursor.GotoNext(MoveType.AfterLabel, instr => instr.MatchStfld<Player>("starFlyTimer"));
		cursor.EmitLdarg0();
		cursor.EmitDelegate<Func<float, Player, float>>(ModStarFlyTime);
	}

	private static void IL_Player_StarFlyBegin(ILContext il) {
		Logger.Debug(GardaRioModule.LogTag, "Applying IL patch for Celeste.Player.StarFlyBegin: alter flight time and loop sound effect when the feather controller is present");
		// A new local caches the controller check once per call. The timer and sound patches below
		// both reuse it.
		var varHasController = new VariableDefinition(il.Import(typeof(bool)));
		il.Body.Variables.Add(varHasController);

		var cursor = new ILCursor(il);
		// These instructions are emitted at the very start of the method, so the local is set
		// before any patched point is reached.
		cursor.EmitLdarg0();
		cursor.EmitDelegate((Entity self) => ThroughFlyFeatherController.IsPresent(self));
		cursor.EmitStloc(varHasController);

		cursor.GotoNext(MoveType.AfterLabel, instr => instr.MatchStfld<Player>("starFlyTimer"));
		cursor.EmitLdloc(varHasController);
		cursor.EmitDelegate<Func<float, bool, float>>(ModStarFlyTime);

		// After the loop sound path is loaded, the delegate replaces it on the stack.
		cursor.GotoNext(MoveType.After, instr => instr.MatchLdstr("event:/game/06_reflection/feather_state_loop"));
		cursor.EmitLdloc(varHasController);
		cursor.EmitDelegate(ModFeatherStateLoopSfx);
	}

	private static void IL_Player_StarFlyCoroutine_MoveNext(ILContext il) {
		Logger.Debug(GardaRioModule.LogTag, "Applying IL patch for MoveNext of Celeste.Player.StarFlyCoroutine: alter flight time when the feather controller is present");
		var cursor = new ILCursor(il);
		cursor.GotoNext(MoveType.AfterLabel, instr => instr.MatchStfld<Player>("starFlyTimer"));
		// Local 1 is passed as the Player argument for the controller check.
		cursor.EmitLdloc1();
		cursor.EmitDelegate<Func<float, Player, float>>(ModStarFlyTime);
	}

	/// <summary>
	/// This overload checks the scene each call, while the bool overload uses the cached result.
	/// Both return 1.2 with the controller present, whatever the original time was.
	/// </summary>
	private static float ModStarFlyTime(float orig_flyTime, Player self) {
		if (!ThroughFlyFeatherController.IsPresent(self)) {
			return orig_flyTime;
		}
		return 1.2f;
	}

	private static float ModStarFlyTime(float orig_flyTime, bool hasController) {
		if (!hasController) {
			return orig_flyTime;
		}
		return 1.2f;
	}

	private static string ModFeatherStateLoopSfx(string orig_sfx, bool hasController) {
		if (!hasController) {
			return orig_sfx;
		}
		return "event:/RivalContest2026/game/SD46/feather_state_loop";
	}

	private static void IL_FlyFeather_OnPlayer(ILContext il) {
		Logger.Debug(GardaRioModule.LogTag, "Applying IL patch for Celeste.FlyFeather.OnPlayer: alter respawn time and sound effects when the feather controller is present");
		var varHasController = new VariableDefinition(il.Import(typeof(bool)));
		il.Body.Variables.Add(varHasController);

		var cursor = new ILCursor(il);
		cursor.EmitLdarg0();
		cursor.EmitDelegate((Entity self) => ThroughFlyFeatherController.IsPresent(self));
		cursor.EmitStloc(varHasController);

		cursor.GotoNext(MoveType.After, instr => instr.MatchLdstr("event:/game/06_reflection/feather_get"));
		cursor.EmitLdloc(varHasController);
		cursor.EmitDelegate(ModFeatherGetSfx);

		// Resetting Index to 0 makes each search start from the method start, so the order of the
		// strings in the body does not matter.
		cursor.Index = 0;
		cursor.GotoNext(MoveType.After, instr => instr.MatchLdstr("event:/game/06_reflection/feather_bubble_get"));
		cursor.EmitLdloc(varHasController);
		cursor.EmitDelegate(ModFeatherBubbleGetSfx);

		cursor.Index = 0;
		cursor.GotoNext(MoveType.After, instr => instr.MatchLdstr("event:/game/06_reflection/feather_renew"));
		cursor.EmitLdloc(varHasController);
		cursor.EmitDelegate(ModFeatherRenewSfx);

		cursor.Index = 0;
		cursor.GotoNext(MoveType.After, instr => instr.MatchLdstr("event:/game/06_reflection/feather_bubble_renew"));
		cursor.EmitLdloc(varHasController);
		cursor.EmitDelegate(ModFeatherBubbleRenewSfx);

		cursor.Index = 0;
		// The respawn time on the stack is replaced just before it is stored.
		cursor.GotoNext(MoveType.AfterLabel, instr => instr.MatchStfld<FlyFeather>("respawnTimer"));
		cursor.EmitLdloc(varHasController);
		cursor.EmitDelegate(ModFlyFeatherRespawnTime);
	}

	private static string ModFeatherGetSfx(string orig_sfx, bool hasController) {
		if (!hasController) {
			return orig_sfx;
		}
		return "event:/RivalContest2026/game/SD46/feather_get";
	}

	private static string ModFeatherBubbleGetSfx(string orig_sfx, bool hasController) {
		if (!hasController) {
			return orig_sfx;
		}
		return "event:/RivalContest2026/game/SD46/feather_bubble_get";
	}

	private static string ModFeatherRenewSfx(string orig_sfx, bool hasController) {
		if (!hasController) {
			return orig_sfx;
		}
		return "event:/RivalContest2026/game/SD46/feather_renew";
	}

	private static string ModFeatherBubbleRenewSfx(string orig_sfx, bool hasController) {
		if (!hasController) {
			return orig_sfx;
		}
		return "event:/RivalContest2026/game/SD46/feather_bubble_renew";
	}

	private static float ModFlyFeatherRespawnTime(float orig_respawnTime, bool hasController) {
		if (!hasController) {
			return orig_respawnTime;
		}
		return 2.5f;
	}
}

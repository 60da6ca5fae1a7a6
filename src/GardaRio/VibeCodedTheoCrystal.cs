/*
 * A Theo crystal subclass that behaves as a pettable dog: it draws itself squished and mirrored,
 * faces its holder, its direction of motion or the player, and barks when petted. Because it is
 * tracked as TheoCrystal, code that looks up crystals also finds it. Static IL hooks, installed by
 * Load and removed by Unload, make the base TheoCrystal Added, Update and Level.EnforceBounds
 * treat it specially. Each instance spawns a ChroniaHelper pettable entity that follows it and
 * sets a session flag when petted. PetListener polls that flag and clears it.
 */
using Celeste.Mod.Entities;
using Celeste.Mod.Helpers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using MonoMod.Cil;
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;

namespace Celeste.Mod.GardaRio;

[Tracked(false)]
[TrackedAs(typeof(TheoCrystal))]
[CustomEntity("GardaRio/VibeCodedTheoCrystal")]
public class VibeCodedTheoCrystal : TheoCrystal
{
	/// <summary>
	/// Entity that only stores its owning dog; the dog adds it at depth 20 and recreates it
	/// whenever it has left the scene.
	/// </summary>
	private class PetHelper : Entity
	{
		private readonly VibeCodedTheoCrystal parent;

		public PetHelper(VibeCodedTheoCrystal parent)
		{
			this.parent = parent;
		}
	}

	/// <summary>
	/// Render scale multiplier; a bark sets it to 1.3 by 0.7 and Update eases both axes back to 1.
	/// </summary>
	private Vector2 squish;

	private bool flip;

	/// <summary>
	/// Position at the end of the last Update, used to tell which way the dog moved this frame.
	/// </summary>
	private Vector2 prevPos;

	private PetHelper helper;

	private Entity pettable;

	// how long the dog and the player must both be on the ground
	// before the pet prompt is shown
	// (to avoid the prompt flickering when the player is jumping around on the dog)
	private const float promptDebounceTime = 0.35f;

	/// <summary>
	/// Counts down from promptDebounceTime while petting conditions hold; the prompt is enabled
	/// only once it reaches exactly 0.
	/// </summary>
	private float promptDebounce;

	public VibeCodedTheoCrystal(EntityData data, Vector2 offset) : base(data, offset)
	{
		promptDebounce = promptDebounceTime;
		squish = Vector2.One;
		prevPos = base.Position;
		// When moving right into a solid whose left edge is less than 4 pixels to the right of the
		// dog's left edge, snaps the dog onto that edge instead of the base response.
		onCollideH = delegate (CollisionData data)
		{
			if (data.Direction.X > 0 && base.Left - data.Hit.Left < 4)
			{
				MoveHExact((int)(data.Hit.Left - base.Left));
			}
		};
		// Replaces the base vertical collision response with no action.
		onCollideV = delegate (CollisionData data)
		{
		};
	}

	private void CreateHelper(Scene scene)
	{
		helper = new PetHelper(this)
		{
			Depth = 20
		};
		scene.Add(helper);
	}

	private void CreatePettable()
	{
		// LoadCustomEntity only reports success, so the new entity is taken afterwards from the
		// pending-add list. EntityData positions are relative to the room, so the level origin is
		// subtracted, and the entity sits one pixel lower. The catFlag value is the flag that
		// PetListener waits on.
		if (!Level.LoadCustomEntity(new EntityData
        {
            ID = 2147414227,
            Name = "ChroniaHelper/PettableCat",
            Level = (Scene as Level).Session.LevelData,
            Position = base.Position - ((Scene as Level).Session.LevelData.Position) + Vector2.UnitY,
            Values = new Dictionary<string, object>
            {
                    { "petterSpriteXML", "HonlyHelper_CatPetter" },
                    { "catFlag", "specialflag_woof" },
                    { "catPetSound", "event:/modded/sunset_doggy/pant" },
                    { "depth", -25 },
                    { "interactorY", -12 },
                    { "catSpriteXML", "RivalContest2026_calsanor_invisiblepet" },
                    { "catGroup", -1 }
            }
		}, Scene as Level))
		{
			Logger.Log(LogLevel.Error, "GardaRioModule", $" (RivalContest2026/calsanor): Failed to create pettable dog!");
			return;
		}

		// this is realllllllly bad, i hate it
		pettable = Scene.Entities.ToAdd.Last();
		// Logs a mismatch but still keeps whatever entity was last queued.
		if (pettable.SourceData.Name != "ChroniaHelper/PettableCat")
        {
			Logger.Log(LogLevel.Error, "GardaRioModule", $" (RivalContest2026/calsanor): Expected newest entity to be 'ChroniaHelper/PettableCat', but was {pettable.SourceData.Name}!");
        }
	}

	public static void Load()
	{
		IL.Celeste.TheoCrystal.Added += TheoCrystal_Added;
		IL.Celeste.Level.EnforceBounds += Level_EnforceBounds;
		IL.Celeste.TheoCrystal.Update += TheoCrystal_Update;
	}

	private static void TheoCrystal_Update(ILContext il)
	{
		var cursor = new ILCursor(il);
		
		// Finds the first ldarg.0, get_Left, ldarg.0 run in TheoCrystal.Update, then moves just
		// after that get_Left so the delegate can replace the loaded value.
		if (cursor.TryGotoNextBestFit(
			MoveType.Before,
			instr => instr.MatchLdarg0(),
			instr => instr.MatchCallOrCallvirt<Entity>("get_Left"),
			instr => instr.MatchLdarg0()
		))
		{
			if (cursor.TryGotoNext(
				MoveType.After,
				instr => instr.MatchCallOrCallvirt<Entity>("get_Left")
			))
			{
				cursor.EmitLdarg0();
				cursor.EmitDelegate(DogBoundsLeft);
			}
		}
	}

	/// <summary>
	/// For dogs, the following check always receives float.MaxValue instead of Left. Meanwhile, a
	/// dog whose center is past the room's left bound drifts left at 32 px/s (about 0.53 px per
	/// frame at 60 fps). It is removed once its right edge is more than 8 pixels beyond that bound.
	/// </summary>
	private static float DogBoundsLeft(float orig_left, TheoCrystal self)
	{
		if (self is VibeCodedTheoCrystal)
		{
			if (self.Center.X < ((Level)self.Scene).Bounds.Left)
			{
				self.MoveH(-32f * Engine.DeltaTime);
				if (self.Right + 8f < ((Level)self.Scene).Bounds.Left)
				{
					self.RemoveSelf();
				}
			}
			return float.MaxValue;
		}
		return orig_left;
	}

	private static void Level_EnforceBounds(ILContext il)
	{
		var cursor = new ILCursor(il);

		if (cursor.TryGotoNextBestFit(
			MoveType.Before,
			instr => instr.MatchLdarg1(),
			instr => instr.MatchCallOrCallvirt<Entity>("get_Left"),
			instr => instr.MatchLdloca(0)
		))
		{
			if (cursor.TryGotoNext(
				MoveType.After,
				instr => instr.MatchCallOrCallvirt<Entity>("get_Left")
			))
			{
				cursor.EmitLdarg0();
				cursor.EmitLdarg1();
				cursor.EmitDelegate(EnforceBoundsLeft);
			}
		}
	}

	/// <summary>
	/// When any dog is in the level and the player holds nothing currently held, pins the player
	/// one pixel inside the left bound. It then returns float.MaxValue so the original left check
	/// gets that value; otherwise the real Left passes through.
	/// </summary>
	private static float EnforceBoundsLeft(float orig_left, Level level, Player player)
	{
		if (level.Tracker.GetEntity<VibeCodedTheoCrystal>() is not null)
		{
			if (player.Holding is null || !player.Holding.IsHeld)
			{
				if (player.Left < level.Bounds.Left + 1)
				{
					player.Left = level.Bounds.Left + 1;
					return float.MaxValue;
				}
			}
		}
		return orig_left;
	}

	/// <summary>
	/// Inserts an early return before the first read of the Level field in TheoCrystal.Added. For
	/// dogs, CheckForDog returns true, brfalse does not branch and ret runs. Other crystals jump to
	/// the label and continue normally.
	/// </summary>
	private static void TheoCrystal_Added(ILContext il)
	{
		var cursor = new ILCursor(il);
		ILLabel label = cursor.DefineLabel();
		if (cursor.TryGotoNextBestFit(
			MoveType.Before,
			instr => instr.MatchLdarg0(),
			instr => instr.MatchLdfld<TheoCrystal>("Level")
		))
		{
			cursor.EmitLdarg0();
			cursor.EmitDelegate(CheckForDog);
			cursor.EmitBrfalse(label);
			cursor.EmitRet();
			cursor.MarkLabel(label);
		}
	}

	private static bool CheckForDog(TheoCrystal self)
	{
		if (self is VibeCodedTheoCrystal)
		{
			return true;
		}
		return false;
	}

	public static void Unload()
	{
		IL.Celeste.TheoCrystal.Added -= TheoCrystal_Added;
		IL.Celeste.Level.EnforceBounds -= Level_EnforceBounds;
		IL.Celeste.TheoCrystal.Update -= TheoCrystal_Update;
	}

	public override void Added(Scene scene)
	{
		base.Added(scene);
		CreateHelper(scene);
		// The coroutine lives as long as the entity, so barks work whenever the flag is raised.
		Add(new Coroutine(PetListener()));
	}

	private IEnumerator PetListener()
	{
		while (true)
		{
			// Polls every frame until the pettable raises the flag, then clears it so one pet
			// gives one reaction.
			while (!(Scene as Level).Session.GetFlag("specialflag_woof"))
			{
				yield return null;
			}
			(Scene as Level).Session.SetFlag("specialflag_woof", false);
			yield return null;
			Player player = Scene.Tracker.GetEntity<Player>();
			if (player is not null)
			{
				// Faces toward the player: flipped when the player is to the left of center.
				flip = player.X < base.CenterX;
			}
			Audio.Play("event:/modded/sunset_doggy/woof", base.Center);
			squish = new Vector2(1.3f, 0.7f);
			// Chance(0.2) is true one time in five, so four pets in five get a second bark after
			// 0.2 to 0.5 seconds.
			if (!Calc.Chance(Calc.Random, 0.2f))
			{
				yield return Calc.Range(Calc.Random, 0.2f, 0.5f);
				squish = new Vector2(1.3f, 0.7f);
				Audio.Play("event:/modded/sunset_doggy/woof", base.Center);
			}
		}
	}

	public override void Awake(Scene scene)
	{
		base.Awake(scene);
		Player player = Scene.Tracker.GetEntity<Player>();
		bool foundHeldDog = false;
		// If some other dog is held, this one removes itself; a held dog keeps itself.
		foreach (TheoCrystal crystal in Scene.Tracker.GetEntities<TheoCrystal>())
		{
			if (crystal is VibeCodedTheoCrystal && crystal.Hold.IsHeld)
			{
				foundHeldDog = true;
				if (crystal != this)
				{
					RemoveSelf();
				}
			}
		}
		
		// if no dog is held, keep only the dog nearest to the player
		if (!foundHeldDog && player is not null)
		{
			foreach (TheoCrystal crystal in Scene.Tracker.GetEntities<TheoCrystal>())
			{
				// The nearest check covers every TheoCrystal, so this dog goes only if another dog
				// is the closest crystal of all.
				if (crystal != this && crystal is VibeCodedTheoCrystal && crystal == Scene.Tracker.GetNearestEntity<TheoCrystal>(player.Center))
				{
					RemoveSelf();
				}
			}
		}

		CreatePettable();

		// Sets the initial facing toward the player after this frame has finished, when the
		// player's position is settled.
		scene.OnEndOfFrame += () =>
		{
			Player playerAtFrameEnd = scene.Tracker.GetEntity<Player>();
			if (playerAtFrameEnd is not null)
			{
				if (playerAtFrameEnd.CenterX <= CenterX)
				{
					flip = true;
					return;
				}
				else
				{
					flip = false;
				}
			}
		};
    }

	public override void Removed(Scene scene)
	{
		// The helper and pettable are separate scene entities, so they are removed with the dog.
		helper?.RemoveSelf();
		pettable?.RemoveSelf();
		base.Removed(scene);
	}

	public override void Update()
	{
		Player player = base.Scene.Tracker.GetEntity<Player>();
		// Recreates the helper if it was removed from the scene independently.
		if (helper is null || helper.Scene is null)
        {
			helper = null;
			CreateHelper(base.Scene);
        }
		if (!Hold.IsHeld)
		{
			// Keeps a dog that is not held on whole-pixel positions before base movement runs.
			base.Position = Calc.Round(base.Position);
		}
		base.Update();
		// Whenever the depth reads 100 after base Update, it is set to -20, which draws the dog in
		// front.
		if (base.Depth == 100)
		{
			base.Depth = -20;
		}
		float movedX = base.Position.X - prevPos.X;
		// A held dog mirrors its holder's facing; otherwise it faces its horizontal motion since
		// last frame and keeps its facing when still.
		if (Hold.IsHeld)
		{
			flip = Hold.Holder?.Facing == Facings.Left;
		}
		else if (movedX > 0f)
		{
			flip = false;
		}
		else if (movedX < 0f)
		{
			flip = true;
		}
		// At 2 units per second, a bark's 1.3 by 0.7 squish returns to 1 in 0.15 seconds.
		squish.X = Calc.Approach(squish.X, 1f, Engine.DeltaTime * 2f);
		squish.Y = Calc.Approach(squish.Y, 1f, Engine.DeltaTime * 2f);

		// check if we need to recreate the pettable
		if (pettable is null || pettable.Scene is null)
        {
			pettable = null;
			CreatePettable();
        }

		if (pettable is not null)
		{
			// Keeps the pettable one pixel below the dog's center every frame.
			pettable.Center = Center + Vector2.UnitY;
		}

		// debounce the pet prompt so it does not frequently show and hide
		// while controls act upon a dodgy floor edge
		if (OnGround() && !Hold.IsHeld && player is not null && player.OnGround() && !dead && (Scene as Level).Session.GetFlag("enable_dog_petting"))
		{
			// Both dog and player must stay grounded, with the dog neither held nor dead and
			// petting enabled. At 60 fps that is about 21 consecutive frames before the prompt
			// appears.
			promptDebounce = Calc.Approach(promptDebounce, 0f, Engine.DeltaTime);
		}
		else
        {
			promptDebounce = promptDebounceTime;
        }

		TalkComponent talker = pettable?.Get<TalkComponent>();
		if (talker is not null)
		{
			talker.Enabled = promptDebounce == 0f; // display prompt when debounce is done
		}
	
		// kill dog if they fall off the bottom of the room
		if (base.Top > (Scene as Level).Camera.Bottom + 16f && player is not null && base.Top > player.Bottom + 16f)
		{
			Die();
		}
		prevPos = base.Position;
	}

	public override void Render()
	{
        // A negative X scale mirrors the sprite horizontally while keeping the squish amount.
        sprite.Scale = squish * new Vector2(flip ? -1f : 1f, 1f);
		sprite.DrawSimpleOutline();
		base.Render();
	}
}

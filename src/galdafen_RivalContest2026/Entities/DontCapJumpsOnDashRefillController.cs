/*
 * While this controller is in the level, changes how the Extended Variants jump count refill
 * works. A hook on JumpCount.RefillJumpBuffer only raises the private jumpBuffer up to the current
 * JumpCount variant value minus one, so extra jumps already stored above that are never lowered.
 * On level loads other than room transitions the buffer is also set to that value. Load must run
 * before any of this, and Unload removes both hooks.
 */
using System;
using System.Reflection;
using Celeste.Mod.Entities;
using Celeste.Mod.Helpers;
using ExtendedVariants.Module;
using ExtendedVariants.Variants;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.RuntimeDetour;

namespace Celeste.Mod.galdafen_RivalContest2026.Entities {
    [CustomEntity("galdafen_RivalContest2026/DontCapJumpsOnDashRefillController")]
    [Tracked(false)]
    public class DontCapJumpsOnDashRefillController : Entity {
        /// <summary>
        /// Reflection handles filled by Load and used by both hook methods.
        /// </summary>
        private static MethodInfo m_JumpCount_RefillJumpBuffer;
        private static FieldInfo f_JumpCount_jumpBuffer;
        private static Hook on_JumpCount_RefillJumpBuffer;

        public DontCapJumpsOnDashRefillController(EntityData data, Vector2 offset)
            : base(data.Position + offset) {

        }

        internal static void Load() {
            On.Celeste.Level.LoadLevel += On_Level_LoadLevel;

            m_JumpCount_RefillJumpBuffer = typeof(JumpCount).GetMethod("RefillJumpBuffer", BindingFlags.Public | BindingFlags.Static);
            f_JumpCount_jumpBuffer = typeof(JumpCount).GetField("jumpBuffer", BindingFlags.NonPublic | BindingFlags.Static);
            
            // Inlining is disabled so the detour takes effect on every call. If the method, the
            // field or that step fails, Load throws rather than leave the hook half set up.
            if (m_JumpCount_RefillJumpBuffer != null && f_JumpCount_jumpBuffer != null && HookUtils.TryDisableInlining(m_JumpCount_RefillJumpBuffer)) {
                on_JumpCount_RefillJumpBuffer = new Hook(m_JumpCount_RefillJumpBuffer, On_JumpCount_RefillJumpBuffer);
            } else {
                throw new Exception("Unable to hook `ExtendedVariants.Variants.JumpCount.RefillJumpBuffer`, please report this to @galdafen on Discord!");
            }
        }

        internal static void Unload() {
            On.Celeste.Level.LoadLevel -= On_Level_LoadLevel;
            
            on_JumpCount_RefillJumpBuffer?.Dispose();
            on_JumpCount_RefillJumpBuffer = null;
        }

        private static void On_Level_LoadLevel(On.Celeste.Level.orig_LoadLevel orig, Level self, Player.IntroTypes playerIntro, bool isFromLoader) {
            orig(self, playerIntro, isFromLoader);
            
            // Skipped without a controller, and on room transitions so jumps held in the buffer
            // carry across rooms.
            if (self.Tracker.GetEntity<DontCapJumpsOnDashRefillController>() == null || playerIntro == Player.IntroTypes.Transition)
                return;
            
            // Variant value 3 gives a buffer of 2.
            int currentGlobalBuffer = (int)ExtendedVariantsModule.Instance.TriggerManager.GetCurrentVariantValue(ExtendedVariantsModule.Variant.JumpCount) - 1;
            f_JumpCount_jumpBuffer.SetValue(null, currentGlobalBuffer);
        }

        /// <summary>
        /// Without a controller the original refill runs. Otherwise the buffer becomes the larger
        /// of its current value and variant minus one. With a buffer of 4 and a variant of 3 it
        /// stays 4 and returns false; with a buffer of 0 it becomes 2 and returns true. The result
        /// is true only when the buffer grew.
        /// </summary>
        private static bool On_JumpCount_RefillJumpBuffer(Func<bool> orig) {
            Level level = Engine.Scene as Level;
            if (level == null || level.Tracker.GetEntity<DontCapJumpsOnDashRefillController>() == null)
                return orig();
            
            int currentFrameBuffer = (int)f_JumpCount_jumpBuffer.GetValue(null);
            int globalMaxBuffer = (int)ExtendedVariantsModule.Instance.TriggerManager.GetCurrentVariantValue(ExtendedVariantsModule.Variant.JumpCount) - 1;
            
            int result = Math.Max(currentFrameBuffer, globalMaxBuffer);
            f_JumpCount_jumpBuffer.SetValue(null, result);
            
            return currentFrameBuffer != result;
        }
    }
}

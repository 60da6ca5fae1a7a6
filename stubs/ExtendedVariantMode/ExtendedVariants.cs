// Stand-in for the Extended Variants mod: its module with its Instance, a JumpCount variant value
// that a map sets as that mod's variant trigger does, and the jump buffer, refilled to that value
// less one through RefillJumpBuffer whenever the player's dashes are refilled.
using System;
using System.Collections.Generic;
using System.Reflection;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace ExtendedVariants.Module
{
    public class ExtendedVariantsModule : EverestModule
    {
        public enum Variant { JumpCount }
        public static ExtendedVariantsModule Instance;
        public ExtendedVariantTriggerManager TriggerManager = new();
        public ExtendedVariantsModule() { Instance = this; }

        public override string StateLine =>
            $"extended variants: JumpCount {TriggerManager.GetCurrentVariantValue(Variant.JumpCount)}, jump buffer {Variants.JumpCount.Buffer}";

        public override void Load() => On.Celeste.Player.RefillDash += OnRefillDash;
        public override void Unload() => On.Celeste.Player.RefillDash -= OnRefillDash;

        private static bool OnRefillDash(On.Celeste.Player.orig_RefillDash orig, Player self)
        {
            bool result = orig(self);
            Variants.JumpCount.RefillJumpBuffer();
            return result;
        }
    }

    public class ExtendedVariantTriggerManager
    {
        private readonly Dictionary<ExtendedVariantsModule.Variant, object> values = new() { [ExtendedVariantsModule.Variant.JumpCount] = 1 };
        public object GetCurrentVariantValue(ExtendedVariantsModule.Variant variant) => values[variant];
        public void SetVariantValue(ExtendedVariantsModule.Variant variant, object value) => values[variant] = value;
    }

    /// <summary>The variant trigger: a player entering it sets the variant to its value.</summary>
    [CustomEntity("ExtendedVariantMode/ExtendedVariantTrigger")]
    public class ExtendedVariantTrigger : Trigger
    {
        private readonly ExtendedVariantsModule.Variant variant;
        private readonly int value;
        public ExtendedVariantTrigger(EntityData data, Vector2 offset) : base(data, offset)
        {
            variant = data.Enum("variantChange", ExtendedVariantsModule.Variant.JumpCount);
            value = data.Int("newValue", 1);
        }
        public override void OnEnter(Player player) => ExtendedVariantsModule.Instance.TriggerManager.SetVariantValue(variant, value);
    }
}

namespace ExtendedVariants.Variants
{
    public class JumpCount
    {
        private static int jumpBuffer;
        internal static int Buffer => jumpBuffer;

        /// <summary>Refills the buffer to the variant's value less one; true when it changed.</summary>
        public static bool RefillJumpBuffer() =>
            MonoMod.HookRegistry.Call(MethodBase.GetCurrentMethod(), () =>
            {
                int old = jumpBuffer;
                jumpBuffer = (int)Module.ExtendedVariantsModule.Instance.TriggerManager.GetCurrentVariantValue(Module.ExtendedVariantsModule.Variant.JumpCount) - 1;
                return old != jumpBuffer;
            });
    }
}

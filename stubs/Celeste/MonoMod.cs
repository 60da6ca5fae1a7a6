// Stand-in for the MonoMod hooking library: On.* hooks are events that the stand-in methods they
// name call through, in order; Hook detours the stand-in methods written to consult it; IL.*
// hooks and ILHooks are accepted and kept but never applied. Mono.Cecil is the real package.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;

namespace MonoMod
{
    /// <summary>Every hook and handler installed now, by name, for `state` and the tests.</summary>
    public static class HookRegistry
    {
        public static readonly List<string> Installed = new();
        private static readonly Dictionary<MethodBase, List<Delegate>> detours = new();
        public static void Added(string name) => Installed.Add(name);
        public static void Removed(string name) => Installed.Remove(name);

        public static void AddDetour(MethodBase method, Delegate hook)
        {
            if (!detours.TryGetValue(method, out var list)) detours[method] = list = new();
            list.Add(hook);
            Added($"Hook {method.DeclaringType?.FullName}.{method.Name}");
        }
        public static void RemoveDetour(MethodBase method, Delegate hook)
        {
            if (detours.TryGetValue(method, out var list) && list.Remove(hook)) Removed($"Hook {method.DeclaringType?.FullName}.{method.Name}");
        }

        /// <summary>Calls a static method with no arguments through its detours; the last added runs outermost.</summary>
        public static T Call<T>(MethodBase method, Func<T> orig)
        {
            Func<T> f = orig;
            foreach (var hook in detours.GetValueOrDefault(method, new()).ToList())
            {
                var inner = f;
                f = () => (T)hook.DynamicInvoke(inner);
            }
            return f();
        }

        /// <summary>Builds the chain of On.* hooks around orig; the last added runs outermost.</summary>
        internal static TOrig Chain<TOrig, THook>(List<THook> hooks, TOrig orig, Func<THook, TOrig, TOrig> wrap) where TOrig : Delegate
        {
            TOrig f = orig;
            foreach (var h in hooks.ToList()) f = wrap(h, f);
            return f;
        }
    }
}

namespace MonoMod.RuntimeDetour
{
    public class Hook : IDisposable
    {
        private MethodBase method;
        private readonly Delegate target;
        /// <summary>
        /// MonoMod's Hook checks that the delegate's return and parameter types fit the method and
        /// throws if they don't; this stub stores any delegate unchecked, so a mismatch only shows
        /// up when HookRegistry.Call invokes it.
        /// </summary>
        public Hook(MethodBase from, Delegate to)
        {
            method = from ?? throw new ArgumentNullException(nameof(from));
            target = to;
            HookRegistry.AddDetour(from, to);
        }
        public void Dispose()
        {
            if (method == null) return;
            HookRegistry.RemoveDetour(method, target);
            method = null;
        }
    }

    public class ILHook : IDisposable
    {
        private string name;
        public ILHook(MethodBase from, ILContext.Manipulator manipulator)
        {
            if (from == null) throw new ArgumentNullException(nameof(from));
            name = $"ILHook {from.DeclaringType?.FullName}.{from.Name}";
            HookRegistry.Added(name);
        }
        public void Dispose()
        {
            if (name == null) return;
            HookRegistry.Removed(name);
            name = null;
        }
    }
}

namespace MonoMod.Utils
{
    public static class ReflectionExt
    {
        /// <summary>The MoveNext of an iterator or async method's state machine.</summary>
        public static MethodInfo GetStateMachineTarget(this MethodInfo method) =>
            method.GetCustomAttribute<StateMachineAttribute>()?.StateMachineType.GetMethod("MoveNext", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
    }

    /// <summary>Reads and writes an object's members by name, or data kept beside it.</summary>
    public class DynamicData
    {
        private static readonly ConditionalWeakTable<object, DynamicData> all = new();
        private readonly object target;
        private readonly Dictionary<string, object> data = new();
        private DynamicData(object target) { this.target = target; }
        public static DynamicData For(object target) => all.GetValue(target, t => new DynamicData(t));
        private MemberInfo Member(string name) => target.GetType().GetMember(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .FirstOrDefault(m => m is FieldInfo || m is PropertyInfo);
        public void Set(string name, object value)
        {
            switch (Member(name))
            {
                case FieldInfo f: f.SetValue(target, value); break;
                case PropertyInfo p: p.SetValue(target, value); break;
                default: data[name] = value; break;
            }
        }
        public T Get<T>(string name) => Member(name) switch
        {
            FieldInfo f => (T)f.GetValue(target),
            PropertyInfo p => (T)p.GetValue(target),
            _ => data.TryGetValue(name, out var v) ? (T)v : default
        };
    }
}

namespace MonoMod.Cil
{
    public enum MoveType { Before, AfterLabel, After }

    public class ILLabel { public Instruction Target; }

    public class ILContext
    {
        public delegate void Manipulator(ILContext il);
        public MethodDefinition Method;
        public ILContext(MethodDefinition method) { Method = method; }
        public Mono.Cecil.Cil.MethodBody Body => Method.Body;
        public TypeReference Import(Type type) => Method.Module.ImportReference(type);
    }

    /// <summary>IL hooks are never applied on the stand-in, so no cursor is ever given an ILContext to edit.</summary>
    public class ILCursor
    {
        public ILContext Context;
        public int Index { get; set; }
        public ILCursor(ILContext context) { Context = context; }
        private static Exception NotApplied() => new NotSupportedException("IL hooks are not applied by the stand-in host");
        public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates) => throw NotApplied();
        public bool TryGotoNextBestFit(MoveType moveType, params Func<Instruction, bool>[] predicates) => throw NotApplied();
        public ILCursor GotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates) => throw NotApplied();
        public ILCursor MoveAfterLabels() => throw NotApplied();
        public ILLabel DefineLabel() => new();
        public ILCursor MarkLabel(ILLabel label) => throw NotApplied();
        public ILCursor EmitLdarg0() => throw NotApplied();
        public ILCursor EmitLdarg1() => throw NotApplied();
        public ILCursor EmitLdloc1() => throw NotApplied();
        public ILCursor EmitLdloc(VariableDefinition variable) => throw NotApplied();
        public ILCursor EmitStloc(VariableDefinition variable) => throw NotApplied();
        public ILCursor EmitBrfalse(ILLabel label) => throw NotApplied();
        public ILCursor EmitRet() => throw NotApplied();
        public int EmitDelegate<T>(T cb) where T : Delegate => throw NotApplied();
    }

    public static class ILPatternMatchingExt
    {
        private static bool Is<T>(Instruction i, OpCode op, string name) =>
            i.OpCode == op && i.Operand is MemberReference m && m.Name == name && m.DeclaringType.FullName == typeof(T).FullName;
        public static bool MatchLdarg0(this Instruction i) => i.OpCode == OpCodes.Ldarg_0;
        public static bool MatchLdarg1(this Instruction i) => i.OpCode == OpCodes.Ldarg_1;
        public static bool MatchOr(this Instruction i) => i.OpCode == OpCodes.Or;
        public static bool MatchLdstr(this Instruction i, string value) => i.OpCode == OpCodes.Ldstr && (string)i.Operand == value;
        public static bool MatchLdloca(this Instruction i, int index) =>
            (i.OpCode == OpCodes.Ldloca || i.OpCode == OpCodes.Ldloca_S) && i.Operand is VariableDefinition v && v.Index == index;
        public static bool MatchLdfld<T>(this Instruction i, string name) => Is<T>(i, OpCodes.Ldfld, name);
        public static bool MatchStfld<T>(this Instruction i, string name) => Is<T>(i, OpCodes.Stfld, name);
        public static bool MatchCall<T>(this Instruction i, string name) => Is<T>(i, OpCodes.Call, name);
        public static bool MatchCallvirt<T>(this Instruction i, string name) => Is<T>(i, OpCodes.Callvirt, name);
        public static bool MatchCallOrCallvirt<T>(this Instruction i, string name) => i.MatchCall<T>(name) || i.MatchCallvirt<T>(name);
        public static bool MatchLdsfld(this Instruction i, Type type, string name) =>
            i.OpCode == OpCodes.Ldsfld && i.Operand is FieldReference f && f.Name == name && f.DeclaringType.FullName == type.FullName;
    }
}

namespace On.Celeste
{
    using MonoMod;
    using G = global::Celeste;

    public static class Player
    {
        public delegate G.PlayerDeadBody orig_Die(G.Player self, Microsoft.Xna.Framework.Vector2 direction, bool evenIfInvincible, bool registerDeathInStats);
        public delegate G.PlayerDeadBody hook_Die(orig_Die orig, G.Player self, Microsoft.Xna.Framework.Vector2 direction, bool evenIfInvincible, bool registerDeathInStats);
        public delegate bool orig_RefillDash(G.Player self);
        public delegate bool hook_RefillDash(orig_RefillDash orig, G.Player self);
        private static readonly List<hook_Die> die = new();
        private static readonly List<hook_RefillDash> refillDash = new();
        public static event hook_Die Die { add { die.Add(value); HookRegistry.Added("On.Celeste.Player.Die"); } remove { die.Remove(value); HookRegistry.Removed("On.Celeste.Player.Die"); } }
        public static event hook_RefillDash RefillDash { add { refillDash.Add(value); HookRegistry.Added("On.Celeste.Player.RefillDash"); } remove { refillDash.Remove(value); HookRegistry.Removed("On.Celeste.Player.RefillDash"); } }
        internal static G.PlayerDeadBody Call(orig_Die orig, G.Player self, Microsoft.Xna.Framework.Vector2 d, bool e, bool r) =>
            HookRegistry.Chain(die, orig, (h, inner) => (s, d2, e2, r2) => h(inner, s, d2, e2, r2))(self, d, e, r);
        internal static bool Call(Func<G.Player, bool> orig, G.Player self) =>
            HookRegistry.Chain(refillDash, new orig_RefillDash(orig), (h, inner) => s => h(inner, s))(self);
    }

    public static class Level
    {
        public delegate void orig_LoadLevel(G.Level self, G.Player.IntroTypes playerIntro, bool isFromLoader);
        public delegate void hook_LoadLevel(orig_LoadLevel orig, G.Level self, G.Player.IntroTypes playerIntro, bool isFromLoader);
        private static readonly List<hook_LoadLevel> loadLevel = new();
        public static event hook_LoadLevel LoadLevel { add { loadLevel.Add(value); HookRegistry.Added("On.Celeste.Level.LoadLevel"); } remove { loadLevel.Remove(value); HookRegistry.Removed("On.Celeste.Level.LoadLevel"); } }
        internal static void Call(Action<G.Level, G.Player.IntroTypes, bool> orig, G.Level self, G.Player.IntroTypes intro, bool fromLoader) =>
            HookRegistry.Chain(loadLevel, new orig_LoadLevel(orig), (h, inner) => (s, i, f) => h(inner, s, i, f))(self, intro, fromLoader);
    }

    public static class LevelLoader
    {
        public delegate void orig_LoadingThread(G.LevelLoader self);
        public delegate void hook_LoadingThread(orig_LoadingThread orig, G.LevelLoader self);
        private static readonly List<hook_LoadingThread> loadingThread = new();
        public static event hook_LoadingThread LoadingThread { add { loadingThread.Add(value); HookRegistry.Added("On.Celeste.LevelLoader.LoadingThread"); } remove { loadingThread.Remove(value); HookRegistry.Removed("On.Celeste.LevelLoader.LoadingThread"); } }
        internal static void Call(Action<G.LevelLoader> orig, G.LevelLoader self) =>
            HookRegistry.Chain(loadingThread, new orig_LoadingThread(orig), (h, inner) => s => h(inner, s))(self);
    }

    public static class HeartGem
    {
        public delegate void orig_Collect(G.HeartGem self, G.Player player);
        public delegate void hook_Collect(orig_Collect orig, G.HeartGem self, G.Player player);
        private static readonly List<hook_Collect> collect = new();
        public static event hook_Collect Collect { add { collect.Add(value); HookRegistry.Added("On.Celeste.HeartGem.Collect"); } remove { collect.Remove(value); HookRegistry.Removed("On.Celeste.HeartGem.Collect"); } }
        internal static void Call(Action<G.HeartGem, G.Player> orig, G.HeartGem self, G.Player player) =>
            HookRegistry.Chain(collect, new orig_Collect(orig), (h, inner) => (s, p) => h(inner, s, p))(self, player);
    }
}

namespace IL.Celeste
{
    using MonoMod;
    using MonoMod.Cil;

    public static class Level
    {
        public static event ILContext.Manipulator Render { add => HookRegistry.Added("IL.Celeste.Level.Render"); remove => HookRegistry.Removed("IL.Celeste.Level.Render"); }
        public static event ILContext.Manipulator EnforceBounds { add => HookRegistry.Added("IL.Celeste.Level.EnforceBounds"); remove => HookRegistry.Removed("IL.Celeste.Level.EnforceBounds"); }
    }

    public static class GameplayRenderer
    {
        public static event ILContext.Manipulator Render { add => HookRegistry.Added("IL.Celeste.GameplayRenderer.Render"); remove => HookRegistry.Removed("IL.Celeste.GameplayRenderer.Render"); }
    }

    public static class TheoCrystal
    {
        public static event ILContext.Manipulator Added { add => HookRegistry.Added("IL.Celeste.TheoCrystal.Added"); remove => HookRegistry.Removed("IL.Celeste.TheoCrystal.Added"); }
        public static event ILContext.Manipulator Update { add => HookRegistry.Added("IL.Celeste.TheoCrystal.Update"); remove => HookRegistry.Removed("IL.Celeste.TheoCrystal.Update"); }
    }
}

/*
 * Helpers for IL hooking: an extension that adds a new local of a given type to a method body, and
 * an exception whose message names the failed hook.
 */
using System;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;

namespace Celeste.Mod.garrodex_Rival.Utils;

public static class HookUtils
{
    /// <summary>
    /// Appends the local to the body and returns it.
    /// </summary>
    private static VariableDefinition AddVariable(this MethodBody self, TypeReference type)
    {
        var variable = new VariableDefinition(type);
        self.Variables.Add(variable);
        return variable;
    }

    public class HookException : Exception
    {
        public HookException(string message, Exception inner = null) : base($"Hook application failed: {message}", inner) {}
        /// <summary>
        /// This overload names the hooked method's full name in its message.
        /// </summary>
        public HookException(ILContext il, string message, Exception inner = null) : base($"IL hook application on method {il.Method.FullName} failed: {message}", inner) {}
    }
}

/*
 * Four empty marker attributes name the load, initialize, load content and unload stages. Each can
 * only be applied to a method, and each carries no data or behavior of its own.
 */
using System;

namespace Celeste.Mod.Roslyn.ModLifecycleAttributes {
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class OnLoadAttribute : Attribute { };

    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class OnInitializeAttribute : Attribute { };

    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class OnLoadContentAttribute : Attribute { };

    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class OnUnloadAttribute : Attribute { };
}

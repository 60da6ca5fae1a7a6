using System.Collections.Generic;
using Monocle;

namespace Celeste.Mod.LeashOfMemories.Utils;

/// <summary>
/// Orders components by their entity's depth, lowest (topmost) first.
/// </summary>
public class DepthComparer : IComparer<Component>
{
    public int Compare(Component x, Component y)
    {
        return x.Entity.Depth.CompareTo(y.Entity.Depth);
    }
}

using System;
using System.Collections.Generic;

namespace Celeste.Mod.LeashOfMemories.Utils;

/// <summary>
/// Never reports two keys as equal, so a sorted list can hold several entries under one key.
/// Lookups by key then fail; find entries by value or index instead.
/// </summary>
public class DuplicateKeyComparer<T> : IComparer<T> where T : IComparable<T>
{
    public int Compare(T x, T y)
    {
        int result = x.CompareTo(y);
        return result == 0 ? 1 : result;
    }
}

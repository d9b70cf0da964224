/*
 * Keeps extra per-owner state outside the owner object: five reference slots and one ContainsFiles
 * flag. Both are kept in weak tables keyed by the owner's Il2CppSystem.Object, and every lookup
 * and write happens under Store.Sync. An entry is created only when a non-default value is first
 * written, so reads with no entry give null or false.
 */
using System;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSystem.Runtime.CompilerServices;

namespace Il2CppInterop.Runtime.Injection;

public static class NativeWebFormState
{
    private static class Store
    {
        internal static readonly object Sync = new();
        /// <summary>
        /// Each entry is a one-element int array whose element 0 holds the ContainsFiles flag as 1
        /// or 0.
        /// </summary>
        internal static readonly ConditionalWeakTable<Il2CppSystem.Object, Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int>> Scalars = new();
        /// <summary>
        /// Each entry is a five-slot array indexed 0 through 4.
        /// </summary>
        internal static readonly ConditionalWeakTable<Il2CppSystem.Object, Il2CppReferenceArray<Il2CppSystem.Object>> References = new();
    }

    /// <summary>
    /// A null owner throws NullReferenceException. The unsigned comparison rejects negative indexes
    /// as well: -1 becomes 4294967295, which is not below 5.
    /// </summary>
    public static Il2CppObjectBase? GetReference(Il2CppObjectBase? owner, int index)
    {
        if (owner == null)
            throw new NullReferenceException();
        if ((uint)index >= 5u)
            throw new ArgumentOutOfRangeException(nameof(index));
        Il2CppReferenceArray<Il2CppSystem.Object>? references = null;
        Il2CppSystem.Object? retained = null;
        try
        {
            Il2CppSystem.Object managedOwner = RequireOwner(owner);
            lock (Store.Sync)
            {
                // An owner that has no entry yet reads as null for every slot.
                if (!Store.References.TryGetValue(managedOwner, ref references))
                    return null;
                retained = references[index];
                // Returns a new Il2CppSystem.Object over the stored pointer instead of the stored
                // wrapper.
                Il2CppSystem.Object? retainedOwner = (object?)retained == null
                    ? null
                    : new Il2CppSystem.Object(retained.Pointer);
                return retainedOwner;
            }
        }
        finally
        {
            GC.KeepAlive(retained);
            GC.KeepAlive(references);
            GC.KeepAlive(owner);
        }
    }

    public static void SetReference(Il2CppObjectBase? owner, Il2CppObjectBase? value, int index)
    {
        if (owner == null)
            throw new NullReferenceException();
        if ((uint)index >= 5u)
            throw new ArgumentOutOfRangeException(nameof(index));
        Il2CppReferenceArray<Il2CppSystem.Object>? references = null;
        Il2CppSystem.Object? replacement = null;
        try
        {
            Il2CppSystem.Object managedOwner = RequireOwner(owner);
            replacement = (Il2CppSystem.Object?)value;
            lock (Store.Sync)
            {
                // Writing null to an owner that has no entry creates nothing; the first non-null
                // value creates the five-slot array and stores it.
                if (!Store.References.TryGetValue(managedOwner, ref references))
                {
                    if ((object?)replacement == null)
                        return;
                    references = new Il2CppReferenceArray<Il2CppSystem.Object>(5);
                    references[index] = replacement;
                    Store.References.Add(managedOwner, references);
                    return;
                }
                // Once an array exists it is kept, even when null is written to a slot.
                references[index] = replacement;
            }
        }
        finally
        {
            GC.KeepAlive(replacement);
            GC.KeepAlive(references);
            GC.KeepAlive(value);
            GC.KeepAlive(owner);
        }
    }

    public static bool GetContainsFiles(Il2CppObjectBase? owner)
    {
        Il2CppStructArray<int>? values = null;
        try
        {
            // A null owner throws NullReferenceException from RequireOwner.
            Il2CppSystem.Object managedOwner = RequireOwner(owner);
            lock (Store.Sync)
                return Store.Scalars.TryGetValue(managedOwner, ref values) && values[0] != 0;
        }
        finally
        {
            GC.KeepAlive(values);
            GC.KeepAlive(owner);
        }
    }

    public static void SetContainsFiles(Il2CppObjectBase? owner, bool value)
    {
        Il2CppStructArray<int>? values = null;
        try
        {
            Il2CppSystem.Object managedOwner = RequireOwner(owner);
            lock (Store.Sync)
            {
                // Writing false to an owner with no entry stores nothing; the first true value
                // creates the array with element 0 set to 1.
                if (!Store.Scalars.TryGetValue(managedOwner, ref values))
                {
                    if (!value)
                        return;
                    values = new Il2CppStructArray<int>(1);
                    values[0] = 1;
                    Store.Scalars.Add(managedOwner, values);
                    return;
                }
                values[0] = value ? 1 : 0;
            }
        }
        finally
        {
            GC.KeepAlive(values);
            GC.KeepAlive(owner);
        }
    }

    /// <summary>
    /// Shared null check for the public methods that do not test owner themselves.
    /// </summary>
    private static Il2CppSystem.Object RequireOwner(Il2CppObjectBase? owner)
        => (Il2CppSystem.Object?)owner ?? throw new NullReferenceException();
}

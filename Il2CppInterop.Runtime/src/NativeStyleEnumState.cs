/*
 * Stores one ValuesEnum value per native style-animation owner in an IL2CPP ConditionalWeakTable
 * keyed by the owner object. Get and Set first check that the owner's class is assignable to the
 * published owner class and that the thread is attached, then touch the table only under
 * Store.Sync. Each value sits in a one-element reference array, so a value can be replaced or
 * cleared without removing the table entry.
 */
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Il2CppInterop.Runtime.Injection;

/// <summary>Thread-safe side state for a native generated style animation owner.</summary>
public static class NativeStyleEnumState
{
    static class Store
    {
        internal static readonly object Sync = new();

        internal static readonly Il2CppSystem.Runtime.CompilerServices.ConditionalWeakTable<Il2CppSystem.Object,
            Il2CppReferenceArray<Il2CppSystem.Object>> Values = new();
    }
    /// <summary>Gets the current native ValuesEnum value for an exact native owner pointer.</summary>
    public static Il2CppObjectBase? Get(Il2CppObjectBase owner)
    {
        Il2CppSystem.Object? weakOwner = null, storedOwner = null;
        Il2CppReferenceArray<Il2CppSystem.Object>? storage = null;
        // The finally block keeps every managed wrapper alive until the native calls that use
        // their pointers have finished.
        try
        {
            weakOwner = RequireOwner(owner);
            lock (Store.Sync)
            {
                if (!Store.Values.TryGetValue(weakOwner, ref storage)) return null;
                storedOwner = storage[0];
                // A cleared slot returns null, the same result as an owner with no entry.
                if (storedOwner is null) return null;
                RequireValue(storedOwner);
                // The caller gets a fresh wrapper over the stored pointer, not the wrapper held in
                // the array.
                return new Il2CppSystem.Object(storedOwner.Pointer);
            }
        }
        finally { GC.KeepAlive(storedOwner); GC.KeepAlive(storage); GC.KeepAlive(weakOwner); GC.KeepAlive(owner); }
    }

    /// <summary>Replaces or clears the current native ValuesEnum value for an exact owner pointer.</summary>
    public static void Set(Il2CppObjectBase owner, Il2CppObjectBase? value)
    {
        Il2CppSystem.Object? weakOwner = null, storedValue = null;
        Il2CppReferenceArray<Il2CppSystem.Object>? storage = null;
        try
        {
            weakOwner = RequireOwner(owner);
            if (value is not null) RequireValue(value);
            storedValue = (Il2CppSystem.Object?)(object?)value;
            lock (Store.Sync)
            {
                // Clearing an owner that has no entry does nothing and creates no entry. An
                // existing entry is overwritten in place, and a null value clears it.
                if (!Store.Values.TryGetValue(weakOwner, ref storage))
                {
                    if (storedValue is null) return;
                    storage = new Il2CppReferenceArray<Il2CppSystem.Object>(1) { [0] = storedValue };
                    Store.Values.Add(weakOwner, storage);
                }
                else storage[0] = storedValue;
            }
        }
        finally { GC.KeepAlive(storedValue); GC.KeepAlive(storage); GC.KeepAlive(value); GC.KeepAlive(weakOwner); GC.KeepAlive(owner); }
    }
    static Il2CppSystem.Object RequireOwner(Il2CppObjectBase owner)
    {
        if (owner is null) throw new NullReferenceException();
        nint classPointer = NativeStyleEnumRegistration.RequireOwnerClass();
        // The owner may be any class assignable to the published owner class, for example a
        // derived class.
        if (IL2CPP.il2cpp_thread_current() == IntPtr.Zero || !IL2CPP.il2cpp_class_is_assignable_from(classPointer, IL2CPP.il2cpp_object_get_class(owner.Pointer)))
            throw new InvalidOperationException("Enum animation state requires its native style animation owner and an attached thread.");
        return (Il2CppSystem.Object)(object)owner;
    }
    static void RequireValue(Il2CppObjectBase value)
    {
        // The value check uses exact class equality, so a value of a derived class is rejected,
        // unlike the assignability check used for owners.
        if (IL2CPP.il2cpp_object_get_class(value.Pointer) != NativeStyleEnumRegistration.RequirePublishedClass())
            throw new ArgumentException("Enum animation state requires the published native ValuesEnum identity.", nameof(value));
    }
}

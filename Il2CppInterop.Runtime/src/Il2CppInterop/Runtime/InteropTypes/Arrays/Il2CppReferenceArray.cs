/*
 * Exposes an IL2CPP array of object references by index: reads turn each stored pointer into a
 * managed object through Il2CppObjectPool, and writes store the raw pointer through the GC write
 * barrier.
 */
using Il2CppInterop.Runtime.Runtime;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

/// <summary>
/// An IL2CPP array of object references. Stores go through the GC write barrier.
/// </summary>
public sealed unsafe class Il2CppReferenceArray<T> : Il2CppObjectBase where T : Il2CppObjectBase
{
    public Il2CppReferenceArray(nint pointer) : base(pointer)
    {
    }

    public Il2CppReferenceArray(int size) : base(Il2CppArrays.Allocate(Il2CppClassPointerStore<T>.NativeClassPtr, size))
    {
    }

    public int Length => checked((int)IL2CPP.il2cpp_array_length(Pointer));

    public T? this[int index]
    {
        get => Il2CppObjectPool.Get<T>(*(nint*)Il2CppArrays.Element(Pointer, index, sizeof(nint)));
        set
        {
            nint array = Pointer;
            IL2CPP.il2cpp_gc_wbarrier_set_field(array, Il2CppArrays.Element(array, index, sizeof(nint)), value?.Pointer ?? 0);
            // Keeps the wrapper, and so its handle on the native object, alive until the pointer
            // is stored in the array.
            GC.KeepAlive(value);
        }
    }
}

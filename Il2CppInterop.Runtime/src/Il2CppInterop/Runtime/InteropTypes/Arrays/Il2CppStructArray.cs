namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

/// <summary>
/// An IL2CPP array of unmanaged values, read and written in place. IL2CPP's collector does not
/// move objects, so element addresses stay valid while the array is alive.
/// </summary>
public sealed unsafe class Il2CppStructArray<T> : Il2CppObjectBase where T : unmanaged
{
    public Il2CppStructArray(nint pointer) : base(pointer)
    {
    }

    public Il2CppStructArray(int size) : base(Il2CppArrays.Allocate(Il2CppClassPointerStore<T>.NativeClassPtr, size))
    {
    }

    public int Length => checked((int)IL2CPP.il2cpp_array_length(Pointer));

    public T this[int index]
    {
        get => *Element(index);
        set => *Element(index) = value;
    }

    private T* Element(int index) => (T*)Il2CppArrays.Element(Pointer, index, sizeof(T));
}

internal static unsafe class Il2CppArrays
{
    internal static nint Allocate(nint elementClass, int size)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(size);
        if (elementClass == 0)
            throw new NotSupportedException("The array element type has no IL2CPP class.");
        nint array = IL2CPP.il2cpp_array_new(elementClass, (nuint)size);
        return array != 0 ? array : throw new OutOfMemoryException("The IL2CPP array could not be allocated.");
    }

    /// <summary>Elements start after the array header, whose size the runtime reports.</summary>
    internal static nint Element(nint array, int index, int elementSize)
    {
        if ((uint)index >= IL2CPP.il2cpp_array_length(array))
            throw new IndexOutOfRangeException();
        return array + IL2CPP.il2cpp_array_object_header_size() + (nint)index * elementSize;
    }
}

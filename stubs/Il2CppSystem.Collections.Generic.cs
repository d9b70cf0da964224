// Stands in for the game's generated corlib wrappers of System.Collections.Generic (README.md,
// "Stand-ins"); members call the wrapped IL2CPP methods through il2cpp_runtime_invoke.
namespace Il2CppSystem.Collections.Generic;

public sealed class List<T> : Object
{
    public List(nint pointer) : base(pointer)
    {
    }

    public unsafe void Add(T item)
    {
        void** arguments = stackalloc void*[1];
        arguments[0] = Argument(ref item);
        Invoke(nameof(Add), 1, arguments);
        GC.KeepAlive(item);
    }
}

public sealed class Dictionary<TKey, TValue> : Object
{
    public Dictionary(nint pointer) : base(pointer)
    {
    }
}

public sealed class IList<T> : Object
{
    public IList(nint pointer) : base(pointer)
    {
    }
}

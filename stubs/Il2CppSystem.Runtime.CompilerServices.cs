// Stands in for the game's generated corlib wrapper of
// System.Runtime.CompilerServices.ConditionalWeakTable (README.md, "Stand-ins"); members call the
// wrapped IL2CPP methods through il2cpp_runtime_invoke.
using Il2CppInterop.Runtime;

namespace Il2CppSystem.Runtime.CompilerServices;

public sealed class ConditionalWeakTable<TKey, TValue> : Object
{
    public ConditionalWeakTable() : base(Construct(Il2CppClassPointerStore<ConditionalWeakTable<TKey, TValue>>.NativeClassPtr))
    {
    }

    public ConditionalWeakTable(nint pointer) : base(pointer)
    {
    }

    public unsafe void Add(TKey key, TValue value)
    {
        void** arguments = stackalloc void*[2];
        arguments[0] = Argument(ref key);
        arguments[1] = Argument(ref value);
        Invoke(nameof(Add), 2, arguments);
        GC.KeepAlive(key);
        GC.KeepAlive(value);
    }

    /// <summary>The wrapped method's out parameter receives an object reference.</summary>
    public unsafe bool TryGetValue(TKey key, ref TValue value)
    {
        nint found = 0;
        void** arguments = stackalloc void*[2];
        arguments[0] = Argument(ref key);
        arguments[1] = &found;
        bool result = Result<bool>(Invoke(nameof(TryGetValue), 2, arguments));
        GC.KeepAlive(key);
        value = Result<TValue>(found);
        return result;
    }
}

using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.Runtime;

public static class Il2CppObjectPool
{
    /// <summary>Null for a null pointer; otherwise a wrapper of the native object.</summary>
    public static T? Get<T>(nint ptr)
    {
        if (ptr == 0)
            return default;
        return Il2CppObjectBase.InitializerStore<T>.Initializer(ptr);
    }
}

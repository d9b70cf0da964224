using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.Runtime;

public static class Il2CppObjectPool
{
    /// <summary>
    /// Null for a null pointer; the managed object bound to an injected object; otherwise a new
    /// wrapper of the native object.
    /// </summary>
    public static T? Get<T>(nint ptr)
    {
        if (ptr == 0)
            return default;
        if (ClassInjectorBase.GetMonoObjectFromIl2CppPointer(ptr) is T bound)
            return bound;
        return Il2CppObjectBase.InitializerStore<T>.Initializer(ptr);
    }
}

using System.Linq.Expressions;
using System.Reflection;

namespace Il2CppInterop.Runtime.InteropTypes;

/// <summary>
/// Managed wrapper of one IL2CPP object. A GC handle keeps the native object alive for as long as
/// the wrapper lives; a weak handle leaves its lifetime to the native side.
/// </summary>
public class Il2CppObjectBase
{
    private nint handle;
    private bool weak;

    public Il2CppObjectBase(nint pointer)
    {
        if (pointer == 0)
            throw new NullReferenceException("An IL2CPP object wrapper needs a native object.");
        handle = IL2CPP.il2cpp_gchandle_new(pointer, false);
        if (handle == 0)
            throw new InvalidOperationException("The native object could not be retained.");
    }

    /// <summary>Throws once a weakly held native object has been collected.</summary>
    public nint Pointer => IL2CPP.il2cpp_gchandle_get_target(handle) is var target and not 0 ? target
        : throw new ObjectDisposedException(GetType().FullName, "The native object has been collected.");

    public nint ObjectClass => IL2CPP.il2cpp_object_get_class(Pointer);

    /// <summary>
    /// Wraps the same native object as T, after checking that its class is assignable to T's.
    /// </summary>
    public T Cast<T>() where T : Il2CppObjectBase
    {
        if (this is T typed)
            return typed;
        nint klass = Il2CppClassPointerStore<T>.NativeClassPtr;
        nint pointer = Pointer;
        if (klass == 0 || !IL2CPP.il2cpp_class_is_assignable_from(klass, IL2CPP.il2cpp_object_get_class(pointer)))
            throw new InvalidCastException($"The native object is not a {typeof(T)}.");
        return InitializerStore<T>.Initializer(pointer);
    }

    /// <summary>
    /// Swaps the strong handle for a weak one, so the native object no longer depends on this
    /// wrapper; used when the native object holds its wrapper instead.
    /// </summary>
    public void UseWeakNativeReference()
    {
        if (weak)
            return;
        nint replacement = IL2CPP.il2cpp_gchandle_new_weakref(Pointer, false);
        if (replacement == 0)
            throw new InvalidOperationException("The native object could not be referenced weakly.");
        IL2CPP.il2cpp_gchandle_free(handle);
        handle = replacement;
        weak = true;
    }

    ~Il2CppObjectBase()
    {
        if (handle != 0)
            IL2CPP.il2cpp_gchandle_free(handle);
    }

    /// <summary>
    /// Builds wrappers of T, or of the type T's class redirects to, through its IntPtr constructor.
    /// </summary>
    public static class InitializerStore<T>
    {
        public static Func<nint, T> Initializer { get; } = Create();

        private static Func<nint, T> Create()
        {
            var type = Il2CppClassPointerStore<T>.CreatedTypeRedirect ?? typeof(T);
            var constructor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, [typeof(nint)]);
            if (!typeof(T).IsAssignableFrom(type) || type.IsAbstract || constructor is null)
                throw new NotSupportedException($"{type} has no IntPtr constructor for wrapping {typeof(T)}.");
            var pointer = Expression.Parameter(typeof(nint), "pointer");
            return Expression.Lambda<Func<nint, T>>(
                Expression.Convert(Expression.New(constructor, pointer), typeof(T)), pointer).Compile();
        }
    }
}

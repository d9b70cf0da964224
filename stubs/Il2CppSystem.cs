// Stands in for the game's generated corlib wrappers of the System types that this code names
// (README.md, "Stand-ins"). Like a generated wrapper, each member finds its IL2CPP method on the
// object's class and calls it through il2cpp_runtime_invoke.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Runtime;

namespace Il2CppSystem;

public class Object : Il2CppObjectBase
{
    public Object(nint pointer) : base(pointer)
    {
    }

    /// <summary>Allocates an object of klass and runs its parameterless constructor.</summary>
    private protected static unsafe nint Construct(nint klass)
    {
        if (klass == 0)
            throw new NotSupportedException("The wrapped class is unavailable.");
        nint instance = IL2CPP.il2cpp_object_new(klass);
        if (instance == 0)
            throw new OutOfMemoryException("The IL2CPP object could not be allocated.");
        Call(Method(klass, ".ctor", 0), instance, null);
        return instance;
    }

    /// <summary>Calls the named method as found on this object's own class, so overrides win.</summary>
    private protected unsafe nint Invoke(string name, int count, void** arguments)
    {
        nint self = Pointer;
        // Unlike the generated Il2CppInterop wrappers, which resolve each method once into a
        // static field and choose overrides with il2cpp_object_get_virtual_method, this stub looks
        // the method up by name and argument count on the object's runtime class at every call, so
        // overloads with the same argument count are not told apart.
        nint result = Call(Method(IL2CPP.il2cpp_object_get_class(self), name, count), self, arguments);
        GC.KeepAlive(this);
        return result;
    }

    /// <summary>Objects pass their pointer, boxed values their payload, plain values their address.</summary>
    private protected static unsafe void* Argument<T>(ref T value) => value switch
    {
        null => null,
        ValueType boxed => (void*)IL2CPP.il2cpp_object_unbox(boxed.Pointer),
        Il2CppObjectBase wrapper => (void*)wrapper.Pointer,
        _ => Unsafe.AsPointer(ref value),
    };

    /// <summary>Wraps a returned object, or copies a plain value out of its box.</summary>
    private protected static unsafe T Result<T>(nint result)
    {
        if (typeof(Il2CppObjectBase).IsAssignableFrom(typeof(T)))
            return Il2CppObjectPool.Get<T>(result)!;
        if (result == 0)
            throw new System.InvalidOperationException("The IL2CPP method returned no value.");
        return Unsafe.Read<T>((void*)IL2CPP.il2cpp_object_unbox(result));
    }

    private static nint Method(nint klass, string name, int count) =>
        IL2CPP.il2cpp_class_get_method_from_name(klass, name, count) is var method and not 0 ? method
        : throw new MissingMethodException(IL2CPP.il2cpp_class_get_name_(klass), name);

    private static unsafe nint Call(nint method, nint instance, void** arguments)
    {
        nint exception = 0;
        nint result = IL2CPP.il2cpp_runtime_invoke(method, instance, arguments, ref exception);
        Il2CppException.RaiseExceptionIfNecessary(exception);
        return result;
    }
}

public class ValueType : Object
{
    public ValueType(nint pointer) : base(pointer)
    {
    }
}

public class Enum : ValueType
{
    public Enum(nint pointer) : base(pointer)
    {
    }
}

public sealed class Void : ValueType
{
    public Void(nint pointer) : base(pointer)
    {
    }
}

public sealed class Nullable<T> : ValueType
{
    public Nullable(nint pointer) : base(pointer)
    {
    }
}

public class Attribute : Object
{
    public Attribute(nint pointer) : base(pointer)
    {
    }
}

public class Exception : Object
{
    public Exception(nint pointer) : base(pointer)
    {
    }
}

public class InvalidOperationException : Exception
{
    public InvalidOperationException(nint pointer) : base(pointer)
    {
    }
}

public class IAsyncResult : Object
{
    public IAsyncResult(nint pointer) : base(pointer)
    {
    }
}

public class Delegate : Object
{
    public Delegate(nint pointer) : base(pointer)
    {
    }
}

public class MulticastDelegate : Delegate
{
    public MulticastDelegate(nint pointer) : base(pointer)
    {
    }
}

public sealed class AsyncCallback : MulticastDelegate
{
    public AsyncCallback(nint pointer) : base(pointer)
    {
    }
}

public sealed class Action<T> : MulticastDelegate
{
    public Action(nint pointer) : base(pointer)
    {
    }
}

public sealed class Func<T, TResult> : MulticastDelegate
{
    public Func(nint pointer) : base(pointer)
    {
    }

    public unsafe TResult Invoke(T arg)
    {
        void** arguments = stackalloc void*[1];
        arguments[0] = Argument(ref arg);
        var result = Result<TResult>(Invoke(nameof(Invoke), 1, arguments));
        GC.KeepAlive(arg);
        return result;
    }
}

public class Type : Object
{
    public Type(nint pointer) : base(pointer)
    {
    }

    public unsafe string? AssemblyQualifiedName => IL2CPP.Il2CppStringToManaged(Invoke("get_AssemblyQualifiedName", 0, null));

    public unsafe bool ContainsGenericParameters => Result<bool>(Invoke("get_ContainsGenericParameters", 0, null));

    public unsafe Il2CppReferenceArray<Type> GetGenericArguments() =>
        Result<Il2CppReferenceArray<Type>>(Invoke(nameof(GetGenericArguments), 0, null));

    public unsafe Type GetGenericTypeDefinition() => Result<Type>(Invoke(nameof(GetGenericTypeDefinition), 0, null));

    public unsafe Type MakeGenericType(Il2CppReferenceArray<Type> typeArguments)
    {
        void** arguments = stackalloc void*[1];
        arguments[0] = Argument(ref typeArguments);
        var result = Result<Type>(Invoke(nameof(MakeGenericType), 1, arguments));
        GC.KeepAlive(typeArguments);
        return result;
    }
}

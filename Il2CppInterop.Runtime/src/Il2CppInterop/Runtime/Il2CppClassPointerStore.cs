using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Il2CppInterop.Runtime;

/// <summary>
/// The native class of the managed type T. A generated wrapper assigns NativeClassPtr in its own
/// static constructor, which runs first; primitives, strings and the corlib wrappers are looked up
/// in corlib, and array wrappers get the rank-1 array class of their element.
/// </summary>
public static class Il2CppClassPointerStore<T>
{
    public static nint NativeClassPtr;

    /// <summary>The wrapper type to create for objects of this class, when it is not T itself.</summary>
    public static Type? CreatedTypeRedirect;

    static Il2CppClassPointerStore()
    {
        RuntimeHelpers.RunClassConstructor(typeof(T).TypeHandle);
        if (NativeClassPtr == 0)
            NativeClassPtr = Il2CppClassPointerStore.FindClass(typeof(T));
    }
}

public static class Il2CppClassPointerStore
{
    private const string WrapperPrefix = "Il2Cpp";

    /// <summary>Reads Il2CppClassPointerStore&lt;type&gt;; void maps to System.Void.</summary>
    public static nint GetNativeClassPointer(Type type)
    {
        if (type == typeof(void))
            type = typeof(Il2CppSystem.Void);
        return (nint)typeof(Il2CppClassPointerStore<>).MakeGenericType(type)
            .GetField(nameof(Il2CppClassPointerStore<int>.NativeClassPtr))!.GetValue(null)!;
    }

    internal static nint FindClass(Type type)
    {
        if (type.IsConstructedGenericType && type.GetGenericTypeDefinition() is var array &&
            (array == typeof(Il2CppStructArray<>) || array == typeof(Il2CppReferenceArray<>)))
        {
            nint element = GetNativeClassPointer(type.GetGenericArguments()[0]);
            return element == 0 ? 0 : IL2CPP.il2cpp_array_class_get(element, 1);
        }
        if (type.Namespace == "System" && (type.IsPrimitive || type == typeof(string) || type == typeof(object) ||
                                           type == typeof(nint) || type == typeof(nuint)))
            return IL2CPP.il2cpp_class_from_name(IL2CPP.il2cpp_get_corlib(), "System", type.Name);
        if (type.Namespace is not { } ns || !(ns == "Il2CppSystem" || ns.StartsWith("Il2CppSystem.", StringComparison.Ordinal)))
            return 0;
        if (type.IsConstructedGenericType)
            return Inflate(type);
        nint klass = type.DeclaringType is { } declaring
            ? IL2CPP.GetIl2CppNestedType(GetNativeClassPointer(declaring), type.Name)
            : IL2CPP.il2cpp_class_from_name(IL2CPP.il2cpp_get_corlib(), ns[WrapperPrefix.Length..], type.Name);
        return klass;
    }

    /// <summary>
    /// Closes the corlib generic definition over the native classes of the type arguments, through
    /// System.Type.MakeGenericType.
    /// </summary>
    private static nint Inflate(Type type)
    {
        nint definition = FindClass(type.GetGenericTypeDefinition());
        var arguments = type.GetGenericArguments();
        if (definition == 0)
            return 0;
        var nativeArguments = new Il2CppReferenceArray<Il2CppSystem.Type>(arguments.Length);
        for (int i = 0; i < arguments.Length; i++)
        {
            nint argument = GetNativeClassPointer(arguments[i]);
            if (argument == 0)
                return 0;
            nativeArguments[i] = Il2CppType.TypeFromPointer(argument, arguments[i].FullName ?? arguments[i].Name);
        }
        var closed = Il2CppType.TypeFromPointer(definition, type.FullName ?? type.Name).MakeGenericType(nativeArguments);
        return IL2CPP.il2cpp_class_from_system_type(closed.Pointer);
    }
}

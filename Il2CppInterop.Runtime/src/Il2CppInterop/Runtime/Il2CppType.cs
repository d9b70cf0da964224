/*
 * Wraps the runtime System.Type object of a native IL2CPP class, going from the class to its type
 * and then to the type object, and throws, naming typeName, when either step yields zero.
 */
namespace Il2CppInterop.Runtime;

public static class Il2CppType
{
    /// <summary>The System.Type object of a native class.</summary>
    public static Il2CppSystem.Type TypeFromPointer(nint classPointer, string typeName = "<unknown type>")
    {
        if (classPointer == 0)
            throw new ArgumentException($"{typeName} has no IL2CPP class.", nameof(classPointer));
        // The class's type record comes first; its System.Type object is resolved from that
        // record.
        nint type = IL2CPP.il2cpp_type_get_object(IL2CPP.il2cpp_class_get_type(classPointer));
        if (type == 0)
            throw new InvalidOperationException($"{typeName} has no System.Type object.");
        return new Il2CppSystem.Type(type);
    }
}

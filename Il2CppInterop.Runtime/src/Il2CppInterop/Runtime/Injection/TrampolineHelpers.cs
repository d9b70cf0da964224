namespace Il2CppInterop.Runtime.Injection;

internal static class TrampolineHelpers
{
    /// <summary>
    /// The type a managed parameter or return crosses the native boundary as: objects and strings
    /// as their pointer, bool as its one C++ byte, a reference to a value as a reference to its
    /// native form, a reference to an object slot as the slot's address; other values as they are.
    /// </summary>
    internal static Type NativeType(Type managedType)
    {
        if (managedType.IsByRef)
        {
            var element = managedType.GetElementType()!;
            return element.IsValueType ? NativeType(element).MakeByRefType() : typeof(nint);
        }
        if (managedType == typeof(bool))
            return typeof(byte);
        return managedType.IsValueType || managedType.IsPointer || managedType == typeof(void) ? managedType : typeof(nint);
    }
}

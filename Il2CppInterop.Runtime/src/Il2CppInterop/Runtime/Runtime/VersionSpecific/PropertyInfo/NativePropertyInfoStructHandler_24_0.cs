/*
 * Reads IL2CPP property records in place. Wrap casts the raw pointer, and the wrapper returns the
 * name and parent straight from native memory on each access.
 */
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime.Runtime.VersionSpecific.PropertyInfo;

public interface INativePropertyInfoStructHandler
{
    int Size();
    unsafe INativePropertyInfoStruct Wrap(Il2CppPropertyInfo* property);
}

public unsafe interface INativePropertyInfoStruct
{
    nint Pointer { get; }
    nint Name { get; }
    Il2CppClass* Parent { get; }
}

/// <summary>PropertyInfo of IL2CPP metadata 24 and later, x64: 40 bytes.</summary>
public sealed unsafe class NativePropertyInfoStructHandler_24_0 : INativePropertyInfoStructHandler
{
    public int Size() => sizeof(Il2CppPropertyInfo_24_0);

    public INativePropertyInfoStruct Wrap(Il2CppPropertyInfo* property) =>
        new NativePropertyInfoStruct((Il2CppPropertyInfo_24_0*)property);

    [StructLayout(LayoutKind.Sequential)]
    public struct Il2CppPropertyInfo_24_0
    {
        public Il2CppClass* parent;
        public nint name;
        /// <summary>
        /// The accessor pointers, attrs and token are not exposed by the wrapper, but they fix the
        /// record's size and layout.
        /// </summary>
        public Il2CppMethodInfo* get;
        public Il2CppMethodInfo* set;
        public uint attrs;
        public uint token;
    }

    private sealed class NativePropertyInfoStruct(Il2CppPropertyInfo_24_0* native) : INativePropertyInfoStruct
    {
        public nint Pointer => (nint)native;
        public nint Name => native->name;
        public Il2CppClass* Parent => native->parent;
    }
}

/*
 * Reads IL2CPP field records in place. Wrap casts a raw field pointer to Il2CppFieldInfo_24_0, and
 * the wrapper's properties dereference it on every access, copying nothing.
 */
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime.Runtime.VersionSpecific.FieldInfo;

public interface INativeFieldInfoStructHandler
{
    int Size();
    unsafe INativeFieldInfoStruct Wrap(Il2CppFieldInfo* field);
}

public unsafe interface INativeFieldInfoStruct
{
    nint Pointer { get; }
    nint Name { get; }
    Il2CppTypeStruct* Type { get; }
    Il2CppClass* Parent { get; }
    int Offset { get; }
}

/// <summary>FieldInfo of IL2CPP metadata 24 and later, x64: 32 bytes.</summary>
public sealed unsafe class NativeFieldInfoStructHandler_24_0 : INativeFieldInfoStructHandler
{
    public int Size() => sizeof(Il2CppFieldInfo_24_0);

    public INativeFieldInfoStruct Wrap(Il2CppFieldInfo* field) => new NativeFieldInfoStruct((Il2CppFieldInfo_24_0*)field);

    [StructLayout(LayoutKind.Sequential)]
    public struct Il2CppFieldInfo_24_0
    {
        public nint name;
        public Il2CppTypeStruct* type;
        public Il2CppClass* parent;
        /// <summary>
        /// Returned exactly as stored, with no adjustment by the wrapper.
        /// </summary>
        public int offset;
        /// <summary>
        /// No interface member reads the token, but it is kept so that Size covers the whole native
        /// record.
        /// </summary>
        public uint token;
    }

    private sealed class NativeFieldInfoStruct(Il2CppFieldInfo_24_0* native) : INativeFieldInfoStruct
    {
        public nint Pointer => (nint)native;
        public nint Name => native->name;
        public Il2CppTypeStruct* Type => native->type;
        public Il2CppClass* Parent => native->parent;
        public int Offset => native->offset;
    }
}

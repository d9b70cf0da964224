using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime.Runtime.VersionSpecific.Type;

public interface INativeTypeStructHandler
{
    int Size();
    unsafe INativeTypeStruct Wrap(Il2CppTypeStruct* type);
}

/// <summary>An Il2CppType read in place; only its data can be rewritten.</summary>
public unsafe interface INativeTypeStruct
{
    Il2CppTypeStruct* TypePointer { get; }

    /// <summary>The class, generic class or element type the type refers to, by kind.</summary>
    nint Data { get; set; }

    ushort Attrs { get; }
    Il2CppTypeEnum Type { get; }
    bool ByRef { get; }
    bool Pinned { get; }
    bool ValueType { get; }
}

/// <summary>
/// Il2CppType of IL2CPP metadata 27 and later, x64: a data pointer, then a 32-bit bitfield of
/// attrs:16, type:8, num_mods:5, byref:1, pinned:1, valuetype:1.
/// </summary>
public sealed unsafe class NativeTypeStructHandler_27_0 : INativeTypeStructHandler
{
    public int Size() => sizeof(Il2CppType_27_0);

    public INativeTypeStruct Wrap(Il2CppTypeStruct* type) => new NativeTypeStruct((Il2CppType_27_0*)type);

    [StructLayout(LayoutKind.Sequential)]
    public struct Il2CppType_27_0
    {
        public nint data;
        public ushort attrs;
        public Il2CppTypeEnum type;
        public Modifiers mods;

        internal readonly bool ValueType => (mods & Modifiers.valuetype) != 0;

        [Flags]
        public enum Modifiers : byte
        {
            byref = 1 << 5,
            pinned = 1 << 6,
            valuetype = 1 << 7,
        }
    }

    private sealed class NativeTypeStruct(Il2CppType_27_0* native) : INativeTypeStruct
    {
        public Il2CppTypeStruct* TypePointer => (Il2CppTypeStruct*)native;

        public nint Data
        {
            get => native->data;
            set => native->data = value;
        }

        public ushort Attrs => native->attrs;
        public Il2CppTypeEnum Type => native->type;
        public bool ByRef => (native->mods & Il2CppType_27_0.Modifiers.byref) != 0;
        public bool Pinned => (native->mods & Il2CppType_27_0.Modifiers.pinned) != 0;
        public bool ValueType => native->ValueType;
    }
}

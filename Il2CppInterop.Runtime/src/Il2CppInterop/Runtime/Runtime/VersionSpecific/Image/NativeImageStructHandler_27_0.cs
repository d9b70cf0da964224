/*
 * Reads IL2CPP image records in place. Wrap reinterprets the pointer as Il2CppImage_27_0, and the
 * wrapper returns its fields straight from native memory on each access, with no copy and no null
 * check.
 */
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime.Runtime.VersionSpecific.Image;

public interface INativeImageStructHandler
{
    int Size();
    unsafe INativeImageStruct Wrap(Il2CppImage* image);
}

public unsafe interface INativeImageStruct
{
    Il2CppImage* ImagePointer { get; }
    nint Name { get; }
    nint NameNoExt { get; }
    Il2CppAssembly* Assembly { get; }
    byte Dynamic { get; }
}

/// <summary>Il2CppImage of IL2CPP metadata 27 and later, x64: 72 bytes.</summary>
public sealed unsafe class NativeImageStructHandler_27_0 : INativeImageStructHandler
{
    public int Size() => sizeof(Il2CppImage_27_0);

    public INativeImageStruct Wrap(Il2CppImage* image) => new NativeImageStruct((Il2CppImage_27_0*)image);

    [StructLayout(LayoutKind.Sequential)]
    public struct Il2CppImage_27_0
    {
        public nint name;
        public nint nameNoExt;
        public Il2CppAssembly* assembly;
        /// <summary>
        /// No interface member reads these counts or the handle fields after them. They stay in the
        /// struct so that token and dynamic land at their native offsets and Size matches the
        /// record.
        /// </summary>
        public uint typeCount;
        public uint exportedTypeCount;
        public uint customAttributeCount;
        public void* metadataHandle;
        public void* nameToClassHashTable;
        public void* codeGenModule;
        public uint token;
        /// <summary>
        /// Exposed as the raw byte rather than converted to a bool.
        /// </summary>
        public byte dynamic;
    }

    private sealed class NativeImageStruct(Il2CppImage_27_0* native) : INativeImageStruct
    {
        public Il2CppImage* ImagePointer => (Il2CppImage*)native;
        public nint Name => native->name;
        public nint NameNoExt => native->nameNoExt;
        public Il2CppAssembly* Assembly => native->assembly;
        public byte Dynamic => native->dynamic;
    }
}

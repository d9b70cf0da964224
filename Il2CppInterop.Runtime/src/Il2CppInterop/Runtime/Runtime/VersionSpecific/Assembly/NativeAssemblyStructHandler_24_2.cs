/*
 * Describes the Il2CppAssembly record and reads it in place. Wrap only casts the raw pointer. Name
 * wraps the embedded assembly name through the handler that UnityVersionHandler holds at call
 * time.
 */
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.AssemblyName;

namespace Il2CppInterop.Runtime.Runtime.VersionSpecific.Assembly;

public interface INativeAssemblyStructHandler
{
    int Size();
    unsafe INativeAssemblyStruct Wrap(Il2CppAssembly* assembly);
}

public unsafe interface INativeAssemblyStruct
{
    nint Pointer { get; }
    Il2CppImage* Image { get; }
    INativeAssemblyNameStruct Name { get; }
}

/// <summary>Il2CppAssembly of IL2CPP metadata 24.2 and later, x64: 88 bytes, its name inline.</summary>
public sealed unsafe class NativeAssemblyStructHandler_24_2 : INativeAssemblyStructHandler
{
    public int Size() => sizeof(Il2CppAssembly_24_2);

    public INativeAssemblyStruct Wrap(Il2CppAssembly* assembly) => new NativeAssemblyStruct((Il2CppAssembly_24_2*)assembly);

    [StructLayout(LayoutKind.Sequential)]
    public struct Il2CppAssembly_24_2
    {
        public Il2CppImage* image;
        public uint token;
        public int referencedAssemblyStart;
        public int referencedAssemblyCount;
        /// <summary>
        /// aname starts at offset 24, after the 8-byte image pointer, three 4-byte fields and 4
        /// bytes of padding that align it to 8. Because the name is embedded, Size includes it.
        /// </summary>
        public NativeAssemblyNameStructHandler_24_1.Il2CppAssemblyName_24_1 aname;
    }

    private sealed class NativeAssemblyStruct(Il2CppAssembly_24_2* native) : INativeAssemblyStruct
    {
        public nint Pointer => (nint)native;
        public Il2CppImage* Image => native->image;
        /// <summary>
        /// Throws Unsupported when no name handler is set.
        /// </summary>
        public INativeAssemblyNameStruct Name =>
            (UnityVersionHandler.assemblyNameStructHandler ?? throw UnityVersionHandler.Unsupported()).Wrap(&native->aname);
    }
}

/*
 * Describes the Il2CppAssemblyName record and exposes only its name pointer, read in place through
 * a wrapper around the raw address.
 */
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime.Runtime.VersionSpecific.AssemblyName;

public interface INativeAssemblyNameStructHandler
{
    int Size();
    /// <summary>
    /// Takes void* because this record sits inside others, such as an assembly's aname field.
    /// </summary>
    unsafe INativeAssemblyNameStruct Wrap(void* name);
}

public interface INativeAssemblyNameStruct
{
    /// <summary>The UTF-8 simple name.</summary>
    nint Name { get; }
}

/// <summary>Il2CppAssemblyName of IL2CPP metadata 24.1 and later, x64: 64 bytes.</summary>
public sealed unsafe class NativeAssemblyNameStructHandler_24_1 : INativeAssemblyNameStructHandler
{
    public int Size() => sizeof(Il2CppAssemblyName_24_1);

    public INativeAssemblyNameStruct Wrap(void* name) => new NativeAssemblyNameStruct((Il2CppAssemblyName_24_1*)name);

    [StructLayout(LayoutKind.Sequential)]
    public struct Il2CppAssemblyName_24_1
    {
        public nint name;
        public nint culture;
        public nint public_key;
        public uint hash_alg;
        public int hash_len;
        public uint flags;
        public int major;
        public int minor;
        public int build;
        public int revision;
        /// <summary>
        /// The three pointers end at 24 and the seven 4-byte fields end at 52, so this starts at 56
        /// after padding and ends at 64.
        /// </summary>
        public ulong public_key_token;
    }

    private sealed class NativeAssemblyNameStruct(Il2CppAssemblyName_24_1* native) : INativeAssemblyNameStruct
    {
        public nint Name => native->name;
    }
}

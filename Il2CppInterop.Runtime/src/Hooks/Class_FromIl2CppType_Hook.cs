using Il2CppInterop.Runtime.Runtime;

namespace Il2CppInterop.Runtime.Injection.Hooks;

/// <summary>
/// Holds the Il2CppType view that type hooks receive: a data pointer, then the 32-bit bitfield
/// whose attrs take two bytes and whose type takes the third.
/// </summary>
internal static class Class_FromIl2CppType_Hook
{
    internal unsafe struct Il2CppType
    {
        public void* data;
        public ushort attrs;
        public Il2CppTypeEnum type;
        public byte mods;
    }
}

/*
 * Binds the GameAssembly export il2cpp_object_header_size as a cdecl platform call that takes no
 * arguments and returns an unsigned 32-bit value.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;

namespace Il2CppInterop.Runtime.Runtime;

internal static class NativeValueReference
{
    [DllImport("GameAssembly", EntryPoint = "il2cpp_object_header_size", CallingConvention = CallingConvention.Cdecl)]
    internal static extern uint ObjectHeaderSize();
}

/*
 * Replaces the native lookup from a type handle to its class so that injected classes can be
 * found. A class or value-type handle whose data field is negative is resolved from the injector's
 * token table, and every other handle goes to the original routine. The target address is accepted
 * only for one exact Windows x64 runtime version and struct layout, a module of a recorded size,
 * and a 50-byte entry whose SHA-256 digest equals a recorded value. Any mismatch throws instead of
 * returning an address.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Type;
using Il2CppInterop.Runtime.Startup;

namespace Il2CppInterop.Runtime.Injection.Hooks;

internal sealed class MetadataCache_GetTypeInfoFromTypeHandle_Hook
    : Hook<MetadataCache_GetTypeInfoFromTypeHandle_Hook.MethodDelegate>
{
    public override string TargetMethodName => "MetadataCache::GetTypeInfoFromTypeHandle";

    public override unsafe MethodDelegate GetDetour() => Hook;

    private unsafe Il2CppClass* Hook(Class_FromIl2CppType_Hook.Il2CppType* type)
    {
        // Negative data is treated as an injected token only for class and value-type handles;
        // other kinds of handle keep the original lookup even when their data is negative.
        if (type != null && (nint)type->data < 0
            && (type->type == Il2CppTypeEnum.IL2CPP_TYPE_CLASS
                || type->type == Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE))
        {
            // An unknown negative token leaves pointer at its default, so the hook returns a null
            // class rather than passing the handle to the original lookup.
            InjectorHelpers.s_InjectedClasses.TryGetValue((long)type->data, out var pointer);
            return (Il2CppClass*)pointer;
        }

        return Original.Invoke(type);
    }

    public override unsafe nint FindTargetMethod()
    {
        if (!OperatingSystem.IsWindows()
            || RuntimeInformation.ProcessArchitecture != Architecture.X64
            || Il2CppInteropRuntime.Instance.UnityVersion != new Version(2022, 2, 16)
            || UnityVersionHandler.classStructHandler is not NativeClassStructHandler_29_1
            || UnityVersionHandler.typeStructHandler is not NativeTypeStructHandler_27_0)
            throw new PlatformNotSupportedException(
                "Type-handle resolution requires the inspected Windows x64 Unity "
                + "2022.2.16 layout.");

        ProcessModule module = InjectorHelpers.Il2CppModule;
        // The module size, entry offset and digest are fixed values, so a changed binary fails one
        // of these checks before any address is returned.
        if (module.ModuleMemorySize != 103288832)
            throw new NotSupportedException(
                "The native type-handle resolver has an incompatible module layout.");

        var entry = module.BaseAddress + 5509472;
        var recordedBytes = new ReadOnlySpan<byte>((void*)entry, 50);
        var digest = System.Security.Cryptography.SHA256.HashData(recordedBytes);
        if (Convert.ToHexString(digest) != "F1503B72A14E9A94F53A0D2B5F27DCA4AFDD8679995FA48C3167BA9DE7A1C863")
            throw new NotSupportedException(
                "The native type-handle resolver does not match its inspected entry.");

        return entry;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate Il2CppClass* MethodDelegate(Class_FromIl2CppType_Hook.Il2CppType* type);
}

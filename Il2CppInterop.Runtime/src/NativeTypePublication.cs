/*
 * Guards an early native type publication step on Windows x64. GetWindow turns a native bootstrap
 * query pointer into a callable delegate. RequirePlayer finds the loaded UnityPlayer.dll, checks
 * its size and SHA-256 digest, and returns its base address. RequireEarlyWindow uses both results
 * to confirm that the call runs on an attached IL2CPP thread and that two pointer slots in the
 * player image are still unset. Each method throws instead of returning a failure value.
 */
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Security.Cryptography;
using SystemConvert = System.Convert;


namespace Il2CppInterop.Runtime.Injection;

internal static class NativeTypePublication
{
    internal static BootstrapWindow GetWindow(nint bootstrapWindowQuery)
    {
        if(!OperatingSystem.IsWindows()||RuntimeInformation.ProcessArchitecture!=Architecture.X64)
            throw new PlatformNotSupportedException(
                "Early native type publication requires Windows x64.");
        if(bootstrapWindowQuery==0)
            throw new ArgumentException("The native bootstrap query is unavailable.",
                nameof(bootstrapWindowQuery));
        return Marshal.GetDelegateForFunctionPointer<BootstrapWindow>(bootstrapWindowQuery);
    }

    internal static nint RequirePlayer()
    {
        using var process=Process.GetCurrentProcess();
        // SingleOrDefault throws InvalidOperationException, not NotSupportedException, if two
        // loaded modules share this name.
        using var player=process.Modules.Cast<ProcessModule>()
            .SingleOrDefault(module=>string.Equals(module.ModuleName,"UnityPlayer.dll",StringComparison.OrdinalIgnoreCase));
        // The minimum size 29918376 equals the highest offset read in RequireEarlyWindow,
        // 29918368, plus the 8 bytes of that pointer read, so both reads stay inside the module's
        // memory.
        if(player==null||string.IsNullOrEmpty(player.FileName)||player.ModuleMemorySize<29918376)
            throw new NotSupportedException("The Unity player startup image is unavailable.");
        using(var stream=File.OpenRead(player.FileName))
        using(var sha=SHA256.Create())
        {
            if(SystemConvert.ToHexString(sha.ComputeHash(stream))!=
                "DD22770D205DF6125A8BE8F391DC8B55B2E7AE0B7BAABCFCCDDC3945A923EEB6")
                throw new NotSupportedException(
                    "UnityPlayer does not match the inspected early type publication contract.");
        }
        return player.BaseAddress;
    }

    internal static void RequireEarlyWindow(BootstrapWindow window,nint player)
    {
        // The query is called with 1 and must return exactly 1, and an IL2CPP domain and current
        // thread must already exist; the conditions short-circuit, so later calls are skipped once
        // one fails.
        if(window(1)!=1||IL2CPP.il2cpp_domain_get()==0||IL2CPP.il2cpp_thread_current()==0)
            throw new InvalidOperationException(
                "The attached initial IL2CPP bootstrap thread is required.");
        // Both pointer-sized slots in the player image must still read zero; any nonzero value is
        // reported as an existing MonoManager and rejected.
        if(Marshal.ReadIntPtr(player+29476808)!=0||Marshal.ReadIntPtr(player+29918368)!=0)
            throw new InvalidOperationException(
                "Unity's MonoManager already exists; late type publication is not supported.");
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal delegate int BootstrapWindow(uint abi);
}

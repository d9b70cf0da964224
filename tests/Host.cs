using Il2CppInterop.Runtime.Startup;
using Xunit;

namespace Tests;

/// <summary>
/// Plays the mod loader: creates and starts the runtime with a detour provider that refuses. Off
/// the game the start stops at its GameAssembly check, after the version's layouts are selected.
/// </summary>
internal static class Host
{
    internal static Il2CppInteropRuntime Start(Version unityVersion)
    {
        var runtime = Il2CppInteropRuntime.Create(unityVersion, new RefusingDetourProvider(), 0);
        Assert.Throws<NotSupportedException>(() => runtime.Start());
        return runtime;
    }

    private sealed class RefusingDetourProvider : IDetourProvider
    {
        public IDetour Create<TDelegate>(nint original, TDelegate target) where TDelegate : Delegate =>
            throw new NotSupportedException("Tests apply no native detours.");
    }
}

using Il2CppInterop.Runtime.Startup;

namespace Tests;

/// <summary>Plays the mod loader: creates and starts the runtime with a detour provider that refuses.</summary>
internal static class Host
{
    internal static Il2CppInteropRuntime Start(Version unityVersion) =>
        Il2CppInteropRuntime.Create(unityVersion, new RefusingDetourProvider()).Start();

    private sealed class RefusingDetourProvider : IDetourProvider
    {
        public IDetour Create<TDelegate>(nint original, TDelegate target) where TDelegate : Delegate =>
            throw new NotSupportedException("Tests apply no native detours.");
    }
}

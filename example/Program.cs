// Does the host's part and no more: the game's mod loader creates and starts the runtime with its
// own detour provider, and the native preloader calls each PublishDuringBootstrap inside the
// bootstrap window. Every step prints what it returned or threw; off the game each one stops at its
// host check.
using Il2CppInterop.Runtime.Startup;

Step("create the runtime for Unity 2022.2.16", () =>
{
    var runtime = Il2CppInteropRuntime.Create(new Version(2022, 2, 16), new RefusingDetourProvider());
    return $"current instance: {ReferenceEquals(runtime, Il2CppInteropRuntime.Instance)}";
});
Step("start the runtime", () => $"native jobs ready: {Il2CppInteropRuntime.Instance.Start().NativeJobsReady}");

static void Step(string name, Func<string> action)
{
    string result;
    try
    {
        result = "ok, " + action();
    }
    catch (Exception error)
    {
        result = $"{error.GetType().Name}: {error.Message}";
    }
    Console.WriteLine($"{name}: {result}");
}

/// <summary>
/// Stand-in for the mod loader's detour provider: this example patches no native code, so every
/// detour is refused.
/// </summary>
internal sealed class RefusingDetourProvider : IDetourProvider
{
    public IDetour Create<TDelegate>(nint original, TDelegate target) where TDelegate : Delegate =>
        throw new NotSupportedException("The example host applies no native detours.");
}

// Does the host's part and no more: the game's mod loader creates and starts the runtime with its
// own detour provider and the Class::Init its preloader resolved, and the native preloader calls
// each PublishDuringBootstrap inside the bootstrap window; the mod loader then hands its Harmony
// instance to the inventory call trace. Then a mod registers and schedules a job.
// Every step prints what it returned or threw; off the game each one stops at its host check.
using System.Reflection;
using System.Runtime.InteropServices;
using HarmonyLib;
using Il2CppInterop.HarmonySupport;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.Startup;

Step("create the runtime for Unity 2022.2.16", () =>
{
    // No preloader runs here, so there is no Class::Init to hand in.
    var runtime = Il2CppInteropRuntime.Create(new Version(2022, 2, 16), new RefusingDetourProvider(), classInit: 0);
    return $"current instance: {ReferenceEquals(runtime, Il2CppInteropRuntime.Instance)}";
});
Step("start the runtime", () => $"native jobs ready: {Il2CppInteropRuntime.Instance.Start().NativeJobsReady}");

// The preloader's bootstrap window query; none exists here, so each publication gets 0.
Step("publish the NavMesh types", () => Published(() => NativeNavMeshRegistration.PublishDuringBootstrap(0)));
Step("publish the video types", () => Published(() => NativeVideoRegistration.PublishDuringBootstrap(0)));
// WWW's signatures name AudioType and MovieTexture, so those two are published before it. Its
// entry is internal: the preloader finds it by name.
Step("publish the AudioType type", () => Published(() => NativeAudioTypeRegistration.PublishDuringBootstrap(0)));
Step("publish the MovieTexture type", () => Published(() => NativeMovieTextureRegistration.PublishDuringBootstrap(0)));
Step("publish the WWW type", () => Published(() => typeof(NativeWwwRegistration)
    .GetMethod("PublishDuringBootstrap", BindingFlags.Static | BindingFlags.NonPublic)!
    .Invoke(null, BindingFlags.DoNotWrapExceptions, null, [(nint)0], null)));
Step("publish the UIElements ValuesEnum type", () => Published(() => NativeStyleEnumRegistration.PublishDuringBootstrap(0)));
Step("publish the EventDebugger types", () => Published(() => NativeEventDebuggerRegistration.PublishDuringBootstrap(0)));
// The mod loader hands its Harmony instance to the inventory call trace at startup.
Step("apply the inventory call trace", () =>
    $"patched methods: {InventoryCallTracePatches.Apply(new Harmony("example.mod-loader"))}");

NativeJobRegistration? registration = null;
Step("register a job callback", () =>
{
    registration = NativeJobRegistration.GetOrCreate(new CountJob(Count));
    return $"reflection data 0x{registration.ReflectionData:X}";
});
Step("schedule the job and complete it", () =>
{
    using var job = NativeJobScheduler.ScheduleParallelFor(registration!, new Counter { Step = 2 }, length: 8, batchSize: 4);
    job.Complete();
    return $"completed: {job.IsCompleted}";
});

static void Count(ref Counter payload, nint additional, nint patches, ref JobRanges ranges, int index) =>
    Interlocked.Add(ref payload.Total, payload.Step);

static string Published(Action publish)
{
    publish();
    return "published";
}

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

internal delegate void CountJob(ref Counter payload, nint additional, nint patches, ref JobRanges ranges, int index);

/// <summary>The job's payload: a reference-free struct, copied into native job memory.</summary>
internal struct Counter
{
    public int Step;
    public int Total;
}

/// <summary>The managed form of Unity's JobRanges, which the scheduler hands to each batch.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct JobRanges
{
    public int BatchSize;
    public int NumJobs;
    public int TotalIterationCount;
    public int NumPhases;
    public nint StartEndIndex;
    public nint PhaseData;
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

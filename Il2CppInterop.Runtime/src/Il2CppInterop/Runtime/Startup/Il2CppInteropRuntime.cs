using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.Runtime;

namespace Il2CppInterop.Runtime.Startup;

/// <summary>
/// The runtime a host creates and starts once the game's IL2CPP domain exists. Native work holds it
/// through RetainNativeJob, and a held runtime cannot be replaced, because native code may still
/// call into the state it owns.
/// </summary>
public sealed class Il2CppInteropRuntime
{
    private static readonly object CreationGate = new();
    private static Il2CppInteropRuntime? instance;

    private int nativeJobHolds;
    private volatile bool nativeJobsReady;

    private Il2CppInteropRuntime(Version unityVersion, IDetourProvider detourProvider, nint classInit)
    {
        UnityVersion = unityVersion;
        DetourProvider = detourProvider;
        ClassInitEntry = classInit;
    }

    public static Il2CppInteropRuntime Instance =>
        Volatile.Read(ref instance) ?? throw new InvalidOperationException("The IL2CPP interop runtime has not been created.");

    public Version UnityVersion { get; }

    public IDetourProvider DetourProvider { get; }

    /// <summary>IL2CPP's Class::Init, which the host's preloader resolves in GameAssembly.</summary>
    internal nint ClassInitEntry { get; }

    /// <summary>Serialises native job registration and scheduling against this runtime.</summary>
    public object NativeJobGate { get; } = new();

    /// <summary>True once Start has completed.</summary>
    public bool NativeJobsReady => nativeJobsReady;

    /// <summary>
    /// Creates the runtime and makes it the current instance. A runtime that still has native
    /// holds is never replaced.
    /// </summary>
    public static Il2CppInteropRuntime Create(Version unityVersion, IDetourProvider detourProvider, nint classInit)
    {
        ArgumentNullException.ThrowIfNull(unityVersion);
        ArgumentNullException.ThrowIfNull(detourProvider);
        lock (CreationGate)
        {
            if (instance is { } current && Volatile.Read(ref current.nativeJobHolds) != 0)
                throw new InvalidOperationException("The current IL2CPP interop runtime is still held by native work.");
            var runtime = new Il2CppInteropRuntime(unityVersion, detourProvider, classInit);
            Volatile.Write(ref instance, runtime);
            return runtime;
        }
    }

    /// <summary>Starts this runtime; native jobs are ready only after every step succeeded.</summary>
    public Il2CppInteropRuntime Start()
    {
        lock (NativeJobGate)
        {
            if (!ReferenceEquals(this, Volatile.Read(ref instance)))
                throw new InvalidOperationException("A replaced IL2CPP interop runtime cannot start.");
            UnityVersionHandler.Initialize(UnityVersion);
            InjectorHelpers.Setup();
            nativeJobsReady = true;
        }
        return this;
    }

    /// <summary>Takes one hold; it must be released by exactly one ReleaseNativeJob.</summary>
    public void RetainNativeJob()
    {
        lock (CreationGate)
        {
            if (!ReferenceEquals(this, instance))
                throw new InvalidOperationException("A replaced IL2CPP interop runtime cannot take native work.");
            Interlocked.Increment(ref nativeJobHolds);
        }
    }

    /// <summary>May run on any thread, including native callback threads.</summary>
    public void ReleaseNativeJob()
    {
        if (Interlocked.Decrement(ref nativeJobHolds) < 0)
        {
            Interlocked.Increment(ref nativeJobHolds);
            throw new InvalidOperationException("A native job hold was released more often than it was taken.");
        }
    }
}

/*
 * Publishes a single NativeStyleEnumMetadata graph during bootstrap and makes every later accessor
 * depend on that published graph, all under one lock. PublishDuringBootstrap holds a native job on
 * the runtime while it builds, retains and publishes a candidate. Any exception is captured and
 * rethrown by every later call, so one failed publication is permanent. The accessors go through
 * RequireGraph, which rethrows that failure, rejects an unpublished graph and checks the graph's
 * context.
 */
using Il2CppInterop.Runtime.InteropTypes;
using System.Runtime.ExceptionServices;

namespace Il2CppInterop.Runtime.Injection;
public static class NativeStyleEnumRegistration
{
    public const int PublishedGraphVersion = 1;
    static readonly object Gate = new();
    static NativeStyleEnumMetadata? graph;
    static ExceptionDispatchInfo? failure;
    /// <summary>Returns the native ValuesEnum published during runtime startup.</summary>
    public static nint RequirePublishedClass() { lock (Gate) return RequireGraph().Class; }
    internal static nint RequireOwnerClass() { lock (Gate) return RequireGraph().OwnerClass; }
    public static void Initialize(Il2CppObjectBase receiver)
    { NativeStyleEnumMetadata published; lock (Gate) published = RequireGraph(); published.Initialize(receiver); }
    public static void BindOverrides<T>(nint nativeClass, Action<T> updateAll, Action<T, int> updateOne) where T : Il2CppObjectBase
    { lock (Gate) RequireGraph().BindOverrides(nativeClass, updateAll, updateOne); }
    public static void PublishDuringBootstrap(nint query)
    {
        NativeTypePublication.BootstrapWindow window = NativeTypePublication.GetWindow(query);
        lock (Gate)
        {
            failure?.Throw();
            // A repeat call after a successful publication returns here without retaining another
            // native job.
            if (graph?.Published == true) return;
            var runtime = Startup.Il2CppInteropRuntime.Instance;
            runtime.RetainNativeJob();
            try
            {
                nint player = NativeTypePublication.RequirePlayer();
                NativeTypePublication.RequireEarlyWindow(window, player);
                using (var candidate = new NativeStyleEnumMetadata())
                {
                    candidate.Retain();
                    // The graph is stored before Publish runs. If Publish throws, the captured
                    // failure makes RequireGraph throw before it reads this graph.
                    graph = candidate;
                    // The delegate re-checks the same early window and player while publication is
                    // in progress.
                    candidate.Publish(() => NativeTypePublication.RequireEarlyWindow(window, player));
                }
            }
            catch (Exception exception)
            {
                // The captured failure makes later publications and all accessors rethrow this
                // exception.
                failure = ExceptionDispatchInfo.Capture(exception);
                throw;
            }
            finally { runtime.ReleaseNativeJob(); }
        }
    }
    static NativeStyleEnumMetadata RequireGraph()
    {
        failure?.Throw();
        NativeStyleEnumMetadata? current = graph;
        if (current?.Published != true) throw new InvalidOperationException("Native ValuesEnum was not published during startup. Use a matching native host, runtime and preloader.");
        // Every accessor also requires the graph's retained, attached context, not just a
        // published graph.
        current.RequireContext(requirePublished: true);
        return current;
    }
}

/*
 * Publishes the AudioType graph once during startup and later returns its class pointer, with a
 * single lock guarding both steps. PublishDuringBootstrap checks the early publication window and
 * the player, builds the metadata, registers it for lookup with a callback that retains it, and
 * stores it. A failure is captured and rethrown on every later call to either method.
 * RequirePublishedClass returns the class only after the stored graph passes its context check.
 */
using System.Runtime.ExceptionServices;
using Il2CppInterop.Common;
using Il2CppInterop.Runtime.Startup;

namespace Il2CppInterop.Runtime.Injection;

public static class NativeAudioTypeRegistration
{
    public const int PublishedGraphVersion = 1;

    private static readonly object Gate = new();
    private static NativeAudioTypeMetadata published;
    private static ExceptionDispatchInfo failure;

    public static IntPtr RequirePublishedClass()
    {
        lock (Gate)
        {
            // A failed bootstrap is permanent: the captured exception is rethrown with its
            // original stack trace.
            failure?.Throw();
            var graph = published ?? throw new InvalidOperationException("Native AudioType was not published during startup. Use a matching native host, runtime and preloader.");
            graph.RequireContext();
            return graph.Class;
        }
    }

    public static void PublishDuringBootstrap(IntPtr query)
    {
        var window = NativeTypePublication.GetWindow(query);
        lock (Gate)
        {
            failure?.Throw();
            if (published is not null)
            {
                published.RequireContext();
                return;
            }

            var instance = Il2CppInteropRuntime.Instance;
            instance.RetainNativeJob();
            try
            {
                var authenticatedPlayer = NativeTypePublication.RequirePlayer();
                NativeTypePublication.RequireEarlyWindow(window, authenticatedPlayer);
                // The using disposes the graph at scope exit, but once the lookup callback has run
                // Retain, Dispose returns without freeing, so the published graph survives.
                using var graph = new NativeAudioTypeMetadata();
                InjectorHelpers.AddPreparedTypesToLookup(
                    "UnityEngine",
                    graph.Image,
                    [("AudioType", graph.Class)],
                    () =>
                    {
                        NativeTypePublication.RequireEarlyWindow(window, authenticatedPlayer);
                        graph.Retain();
                    }
                );
                published = graph;
            }
            catch (Exception ex)
            {
                failure = ExceptionDispatchInfo.Capture(ex);
                throw;
            }
            finally
            {
                instance.ReleaseNativeJob();
            }
        }
    }
}

/*
 * Keeps one process-wide NativeMovieTextureMetadata graph and routes every class lookup, base
 * initialization and body binding through it under a single lock. PublishDuringBootstrap builds
 * the graph, registers its class in the UnityEngine lookup under MovieTexture, and stores it; any
 * exception there is captured and rethrown by every later call, including later publish attempts.
 * The other methods work only after a successful publish, and each one checks the graph's context
 * again before using it.
 */
using Il2CppInterop.Common;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Assembly;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;
using Il2CppInterop.Runtime.Startup;
using System;
using System.Runtime.ExceptionServices;

namespace Il2CppInterop.Runtime.Injection;

public static unsafe class NativeMovieTextureRegistration
{
    public const int PublishedGraphVersion = 1;
    private static readonly object Gate = new();
    /// <summary>
    /// Set only after the lookup registration succeeds, and never cleared once set.
    /// </summary>
    private static NativeMovieTextureMetadata? published;
    /// <summary>
    /// Sticky: once captured, this failure is rethrown by RequireGraph and by
    /// PublishDuringBootstrap for the rest of the process, so a failed publish cannot be retried.
    /// </summary>
    private static ExceptionDispatchInfo? failure;

    public static IntPtr RequirePublishedClass()
    {
        lock (Gate)
        {
            return RequireGraph().Class;
        }
    }

    public static void InitializeTextureBase(Il2CppObjectBase receiver)
    {
        NativeMovieTextureMetadata graph;
        // The lock covers only fetching the graph; graph.InitializeTextureBase then runs without
        // holding Gate.
        lock (Gate)
        {
            graph = RequireGraph();
        }

        graph.InitializeTextureBase(receiver);
    }

    public static void BindBodies<T>(
        IntPtr nativeClass,
        Action featureRemoved,
        Action<T> initialize,
        Action<T> play,
        Action<T> stop,
        Action<T> pause,
        Func<T, Il2CppObjectBase?> audioClip,
        Func<T, bool> getLoop,
        Action<T, bool> setLoop,
        Func<T, bool> isPlaying,
        Func<T, bool> isReadyToPlay,
        Func<T, float> duration)
        where T : Il2CppObjectBase
    {
        lock (Gate)
        {
            RequireGraph().BindBodies(
                nativeClass,
                featureRemoved,
                initialize,
                play,
                stop,
                pause,
                audioClip,
                getLoop,
                setLoop,
                isPlaying,
                isReadyToPlay,
                duration);
        }
    }

    public static void PublishDuringBootstrap(IntPtr query)
    {
        // The window is read before taking Gate and checked twice: once before building the graph
        // and again inside the registration callback.
        var window = NativeTypePublication.GetWindow(query);
        lock (Gate)
        {
            failure?.Throw();
            // A repeated publish is a no-op apart from checking that the stored graph's context is
            // still valid.
            if (published is not null)
            {
                published.RequireContext();
                return;
            }

            var runtime = Il2CppInteropRuntime.Instance;
            // The native job stays retained for the whole build and registration and is released
            // in the finally block whether publishing succeeds or fails.
            runtime.RetainNativeJob();
            try
            {
                var player = NativeTypePublication.RequirePlayer();
                NativeTypePublication.RequireEarlyWindow(window, player);
                using var graph = new NativeMovieTextureMetadata();
                InjectorHelpers.AddPreparedTypesToLookup(
                    "UnityEngine",
                    graph.Image,
                    [("MovieTexture", graph.Class)],
                    () =>
                    {
                        // Inside the callback the early window is checked again before the graph
                        // is retained.
                        NativeTypePublication.RequireEarlyWindow(window, player);
                        graph.Retain();
                    });
                // Assigned only after AddPreparedTypesToLookup returns without throwing, so a
                // failed registration leaves published null and failure set.
                published = graph;
            }
            catch (Exception exception)
            {
                failure = ExceptionDispatchInfo.Capture(exception);
                throw;
            }
            finally
            {
                runtime.ReleaseNativeJob();
            }
        }
    }

    /// <summary>
    /// Callers must hold Gate; it throws the captured failure first, then throws if nothing was
    /// published, then validates the context.
    /// </summary>
    private static NativeMovieTextureMetadata RequireGraph()
    {
        failure?.Throw();
        if (published is not { } value)
        {
            throw new InvalidOperationException(
                "Native MovieTexture was not published during startup. Use a matching native host, runtime and preloader.");
        }

        value.RequireContext();
        return value;
    }
}

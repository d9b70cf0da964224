/*
 * Publishes a fixed set of native video metadata classes once during startup and later maps full
 * type names to their class pointers. PublishDuringBootstrap checks the bootstrap window and holds
 * a native job while it builds a NativeVideoPlaybackMetadata graph. It adds five of that graph's
 * classes to the injector lookup under one namespace and stores the graph only after that call
 * returns. RequirePublishedClass reads the stored graph under the same Gate lock and throws until
 * publication has succeeded.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.Startup;

namespace Il2CppInterop.Runtime.Injection;

public static class NativeVideoRegistration
{
    public const int PublishedGraphVersion = 1;
    /// <summary>
    /// Stays null until PublishDuringBootstrap completes; once set, further publish calls return
    /// early.
    /// </summary>
    private static NativeVideoPlaybackMetadata? published;
    private static readonly object Gate = new object();

    /// <summary>
    /// Resolves eight names, including three nested Callback types that are not among the five
    /// added to the lookup; for example "UnityEngineInternal.Video.VideoError" yields graph.Error,
    /// and any other name throws ArgumentException.
    /// </summary>
    public static nint RequirePublishedClass(string fullName)
    {
        lock (Gate)
        {
            var graph = published ?? throw new InvalidOperationException(
                "Native video restoration was not published during startup. Use a matching native host, runtime and preloader.");
            nint pointer = fullName switch
            {
                "UnityEngineInternal.Video.VideoPlayback" => graph.Playback,
                "UnityEngineInternal.Video.VideoPlaybackMgr" => graph.Manager,
                "UnityEngineInternal.Video.VideoPlayback+Callback" => graph.PlaybackCallback,
                "UnityEngineInternal.Video.VideoPlaybackMgr+Callback" => graph.ManagerCallback,
                "UnityEngineInternal.Video.VideoPlaybackMgr+MessageCallback" => graph.MessageCallback,
                "UnityEngineInternal.Video.VideoError" => graph.Error,
                "UnityEngineInternal.Video.VideoPixelFormat" => graph.PixelFormat,
                "UnityEngineInternal.Video.VideoAlphaLayout" => graph.AlphaLayout,
                _ => throw new ArgumentException("The type is not part of the published video graph.", nameof(fullName)),
            };
            return pointer;
        }
    }

    public static void PublishDuringBootstrap(nint bootstrapWindowQuery)
    {
        // The window delegate is fetched before the lock is taken; it is checked for the value 1
        // below and checked again, together with the player, by RequireEarlyWindow.
        var window = NativeTypePublication.GetWindow(bootstrapWindowQuery);
        lock (Gate)
        {
            // A repeated call returns here without checking the window again, so only the first
            // successful call builds a graph.
            if (published != null)
                return;
            if (window(1) != 1)
                throw new InvalidOperationException("Video types require the original native bootstrap thread and interval.");
            var runtime = Il2CppInteropRuntime.Instance;
            // The retain is paired with ReleaseNativeJob in the finally block, so it is released
            // even when a check below throws.
            runtime.RetainNativeJob();
            try
            {
                nint player = NativeTypePublication.RequirePlayer();
                NativeTypePublication.RequireEarlyWindow(window, player);

                using var graph = new NativeVideoPlaybackMetadata();
                var types = new (string Name, nint Class)[]
                {
                    ("VideoPlayback", graph.Playback),
                    ("VideoPlaybackMgr", graph.Manager),
                    ("VideoError", graph.Error),
                    ("VideoPixelFormat", graph.PixelFormat),
                    ("VideoAlphaLayout", graph.AlphaLayout),
                };
                // The callback passed here checks the early window again and then retains the
                // graph.
                InjectorHelpers.AddPreparedTypesToLookup(
                    "UnityEngineInternal.Video",
                    graph.Image,
                    types,
                    () =>
                    {
                        NativeTypePublication.RequireEarlyWindow(window, player);
                        graph.Retain();
                    });
                // Assigned only after AddPreparedTypesToLookup returns without throwing; if it
                // throws, published stays null and a later call can try again.
                published = graph;
            }
            finally
            {
                runtime.ReleaseNativeJob();
            }
        }
    }
}

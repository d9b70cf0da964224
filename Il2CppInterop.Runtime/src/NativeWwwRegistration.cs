/*
 * Publishes the WWW metadata graph at most once per process under Gate, and remembers either the
 * published graph or the first failure. Bootstrap publication builds the metadata and its image
 * name, exposes the unpublished graph to the current thread through a thread-static slot, and runs
 * the WWW wrapper's static constructor, so calls made through the public members reach the graph
 * early. The name and image are published only once all bodies are bound and the startup window
 * still holds. Every public member goes through RequireGraph, which rethrows a recorded failure
 * first.
 */
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Startup;

namespace Il2CppInterop.Runtime.Injection;

/// <summary>
/// Publishes generated UnityEngine.WWW metadata through WWW's native type initializer.
/// </summary>
public static class NativeWwwRegistration
{
    public const int PublishedGraphVersion = 0;
    private static readonly object Gate = new();
    private static NativeWwwMetadata? published;
    private static ExceptionDispatchInfo? failure;
    /// <summary>
    /// Thread-static, so only the thread running the wrapper's static constructor can see the graph
    /// before it is published.
    /// </summary>
    [ThreadStatic] private static NativeWwwMetadata? preparing;

    public static nint RequirePublishedClass() => RequireGraph().Class;

    public static void InitializeBase(Il2CppObjectBase receiver) =>
        RequireGraph().InitializeBase(receiver);

    public static void BindBodies<T>(
        nint nativeClass,
        Delegate[] callbacks,
        Type hashType,
        Type cachedBundleType)
        where T : Il2CppObjectBase =>
        RequireGraph().BindBodies<T>(nativeClass, callbacks, hashType, cachedBundleType);

    public static T ReadCachedAssetBundle<T>(nint payload)
        where T : Il2CppObjectBase
    {
        // Only the CachedAssetBundle proxy type recorded in the graph is accepted as T.
        if (typeof(T) != RequireGraph().CachedBundleType)
            throw new ArgumentException(
                "The WWW aggregate bridge requires its matching CachedAssetBundle proxy.",
                nameof(T));
        return NativeValueReference<T>.Read(payload, false);
    }

    internal static void PublishDuringBootstrap(nint query)
    {
        var window = NativeTypePublication.GetWindow(query);
        lock (Gate)
        {
            // A failed publication is never retried; every later call rethrows the first captured
            // exception.
            failure?.Throw();
            if (published is not null)
            {
                published.RequireContext();
                return;
            }

            var runtime = Il2CppInteropRuntime.Instance;
            // The native job is retained for the whole attempt and released in the finally block,
            // on success and failure alike.
            runtime.RetainNativeJob();
            try
            {
                var player = NativeTypePublication.RequirePlayer();
                NativeTypePublication.RequireEarlyWindow(window, player);
                using var metadata = new NativeWwwMetadata();
                using var name = NativeTypeNameLookup.PrepareOwnedImage(
                    "UnityEngine",
                    metadata.Image,
                    [("WWW", metadata.Class)]);
                // The window is checked again after each preparation step, so a window that closes
                // midway aborts before anything is published.
                NativeTypePublication.RequireEarlyWindow(window, player);
                metadata.Retain();
                preparing = metadata;
                try
                {
                    var module = Assembly.Load(new AssemblyName("UnityEngine.UnityWebRequestWWWModule"))
                        .GetType("UnityEngine.WWW", throwOnError: true)!;
                    RuntimeHelpers.RunClassConstructor(module.TypeHandle);

                    if (!metadata.BodiesBound)
                        throw new InvalidOperationException(
                            "The generated WWW wrapper did not bind all restored bodies.");
                    NativeTypePublication.RequireEarlyWindow(window, player);
                    name.Publish();
                    metadata.PublishImage(query, player);
                    // The volatile write makes the graph visible only after all publication steps,
                    // matching the Volatile.Read in RequireGraph.
                    Volatile.Write(ref published, metadata);
                }
                finally
                {
                    // Cleared even when the constructor throws, so the thread does not keep
                    // resolving an unpublished graph.
                    preparing = null;
                }
            }
            catch (Exception exception)
            {
                Volatile.Write(ref failure, ExceptionDispatchInfo.Capture(exception));
                throw;
            }
            finally
            {
                runtime.ReleaseNativeJob();
            }
        }
    }

    private static NativeWwwMetadata RequireGraph()
    {
        Volatile.Read(ref failure)?.Throw();
        var graph = Volatile.Read(ref published)
            ?? preparing
            ?? throw new InvalidOperationException(
                "Native WWW was not published during startup. Use a matching native host, runtime "
                + "and preloader.");
        graph.RequireContext();
        return graph;
    }
}

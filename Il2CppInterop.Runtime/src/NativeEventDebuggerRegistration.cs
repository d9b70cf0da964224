/*
 * Publishes a native class graph for the UIElements EventDebugger trace types once during startup,
 * then serves their class pointers and iterator bindings. PublishDuringBootstrap builds the graph
 * and adds its five classes to the type lookup. It stores the graph in a static field and then
 * publishes the replay classes. RequirePublishedClass and BindIterator work only after that and
 * throw before it, and all three touch the stored graph only under one lock.
 * NativeEventDebuggerState keeps integer and reference slots for each owner object in two weak
 * tables, and an owner with no entry reads as zero or null.
 */
using System;
using Il2CppSystem.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Startup;
using Object = Il2CppSystem.Object;

namespace Il2CppInterop.Runtime.Injection;

public static class NativeEventDebuggerRegistration
{
    public const int PublishedGraphVersion = 2;
    /// <summary>
    /// Guards every read and write of published, so lookups and iterator binding block while
    /// bootstrap publication is running.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Set once the five classes are in the lookup. It stays set if the later replay step throws,
    /// so a repeat bootstrap call skips rebuilding and only retries PublishReplay.
    /// </summary>
    private static NativeEventDebuggerMetadata? published;

    public static nint RequirePublishedClass(string fullName)
    {
        lock (Gate)
        {
            var metadata = published
                ?? throw new InvalidOperationException("Native EventDebugger restoration was not published during startup. Use a matching native host, runtime and preloader.");
            // The five core trace types map straight to fields of the graph. Any other name is
            // passed to RequireReplayClass on the same graph.
            return fullName switch
            {
                "UnityEngine.UIElements.EventDebuggerEventRecord" => metadata.Record,
                "UnityEngine.UIElements.EventDebuggerTrace" => metadata.Trace,
                "UnityEngine.UIElements.EventDebuggerCallTrace" => metadata.CallTrace,
                "UnityEngine.UIElements.EventDebuggerDefaultActionTrace" => metadata.DefaultActionTrace,
                "UnityEngine.UIElements.EventDebuggerPathTrace" => metadata.PathTrace,
                _ => metadata.RequireReplayClass(fullName)
            };
        }
    }

    public static void BindIterator<T>(
        nint nativeClass,
        Func<T, bool> moveNext,
        Func<T, Object?> genericCurrent,
        Func<T, Object?> current,
        Action<T> reset,
        Action<T> dispose)
        where T : Il2CppObjectBase
    {
        // Delegates are attached under the same lock as publication, so binding cannot interleave
        // with the bootstrap steps.
        lock (Gate)
            (published ?? throw new InvalidOperationException("Native EventDebugger types are not published."))
                .BindReplayIterator(nativeClass, moveNext, genericCurrent, current, reset, dispose);
    }

    public static void PublishDuringBootstrap(nint query)
    {
        // The window delegate is fetched before the lock is taken. It is then checked here, again
        // inside the lookup commit callback, and again before replay publication.
        var window = NativeTypePublication.GetWindow(query);
        lock (Gate)
        {
            // Returns early only when a previous call finished both steps, so repeated bootstrap
            // calls do nothing.
            if (published?.ReplayPublished == true)
                return;
            // Probes the window with 1 and requires 1 back. Any other reply throws before anything
            // is built or retained.
            if (window(1) != 1)
                throw new InvalidOperationException("EventDebugger types require the original native bootstrap thread and interval.");
            var runtime = Il2CppInteropRuntime.Instance;
            // Holds a native-job retain on the runtime for the whole publication, and the finally
            // releases it whether publication succeeds or throws.
            runtime.RetainNativeJob();
            try
            {
                var player = NativeTypePublication.RequirePlayer();
                NativeTypePublication.RequireEarlyWindow(window, player);
                // Only the first call builds the graph. A call after a failed replay step reuses
                // the stored one.
                if (published is null)
                {
                    using var graph = new NativeEventDebuggerMetadata();
                    // Registers the five prepared classes under UnityEngine.UIElements in the
                    // graph's image. The callback re-checks the early window and retains the graph
                    // as part of the commit.
                    InjectorHelpers.AddPreparedTypesToLookup(
                        "UnityEngine.UIElements",
                        graph.Image,
                        [
                            ("EventDebuggerEventRecord", graph.Record),
                            ("EventDebuggerTrace", graph.Trace),
                            ("EventDebuggerCallTrace", graph.CallTrace),
                            ("EventDebuggerDefaultActionTrace", graph.DefaultActionTrace),
                            ("EventDebuggerPathTrace", graph.PathTrace)
                        ],
                        () =>
                        {
                            NativeTypePublication.RequireEarlyWindow(window, player);
                            graph.Retain();
                        });
                    // Stored only after AddPreparedTypesToLookup returns, so a throw there leaves
                    // published null and a later call starts over.
                    published = graph;
                }
                (published ?? throw new InvalidOperationException("EventDebugger trace publication did not commit."))
                    .PublishReplay(() => NativeTypePublication.RequireEarlyWindow(window, player));
            }
            finally
            {
                runtime.ReleaseNativeJob();
            }
        }
    }
}

/// <summary>
/// Keeps state for an object outside the object itself: five integer scalar slots and eight
/// reference slots per owner, each created on first write.
/// </summary>
public static class NativeEventDebuggerState
{
    private const int IsReplaying = 0;
    private const int PlaybackSpeed = 1;
    private const int Paused = 2;
    private const int Suspended = 3;
    private const int Log = 4;
    /// <summary>
    /// Panel and Root are both slot 0. Collection indexes are shifted by Root + 1, so they never
    /// overlap the panel slot.
    /// </summary>
    private const int Panel = 0;
    private const int Root = 0;
    /// <summary>
    /// Collection index 0 maps to reference slot 1 and index 6 to slot 7, which together with the
    /// panel fills the Count of 8 slots.
    /// </summary>
    private const int CollectionCount = 7;
    private const int Count = 8;

    /// <summary>
    /// Booleans are stored as 1 or 0 and read back as nonzero. An owner that was never written
    /// reads as false.
    /// </summary>
    public static bool GetIsReplaying(Il2CppObjectBase owner) => ReadScalar(owner, IsReplaying) != 0;
    public static void SetIsReplaying(Il2CppObjectBase owner, bool value) => WriteScalar(owner, IsReplaying, value ? 1 : 0);
    /// <summary>
    /// Floats are stored as their raw 32-bit pattern: 1.0f is written as 1065353216 and read back
    /// bit for bit. An owner with no storage reads 0, which decodes to 0.0f.
    /// </summary>
    public static float GetPlaybackSpeed(Il2CppObjectBase owner) => BitConverter.Int32BitsToSingle(ReadScalar(owner, PlaybackSpeed));
    public static void SetPlaybackSpeed(Il2CppObjectBase owner, float value) => WriteScalar(owner, PlaybackSpeed, BitConverter.SingleToInt32Bits(value));
    public static bool GetIsPlaybackPaused(Il2CppObjectBase owner) => ReadScalar(owner, Paused) != 0;
    public static void SetIsPlaybackPaused(Il2CppObjectBase owner, bool value) => WriteScalar(owner, Paused, value ? 1 : 0);
    public static bool GetSuspended(Il2CppObjectBase owner) => ReadScalar(owner, Suspended) != 0;
    public static void SetSuspended(Il2CppObjectBase owner, bool value) => WriteScalar(owner, Suspended, value ? 1 : 0);
    public static bool GetLog(Il2CppObjectBase owner) => ReadScalar(owner, Log) != 0;
    public static void SetLog(Il2CppObjectBase owner, bool value) => WriteScalar(owner, Log, value ? 1 : 0);
    public static Il2CppObjectBase? GetPanel(Il2CppObjectBase owner) => ReadReference(owner, Panel);
    public static void SetPanel(Il2CppObjectBase owner, Il2CppObjectBase? value) => WriteReference(owner, value, Panel);
    public static Il2CppObjectBase? GetCollection(Il2CppObjectBase owner, int index)
    {
        // The null check runs before the index check, so a null owner reports
        // NullReferenceException even when the index is also bad.
        if (owner is null) throw new NullReferenceException();
        // The unsigned cast turns negative indexes into huge values, so one comparison rejects
        // both -1 and 7.
        if ((uint)index >= (uint)CollectionCount) throw new ArgumentOutOfRangeException(nameof(index));
        return ReadReference(owner, Root + 1 + index);
    }
    public static void SetCollection(Il2CppObjectBase owner, Il2CppObjectBase? value, int index)
    {
        if (owner is null) throw new NullReferenceException();
        if ((uint)index >= (uint)CollectionCount) throw new ArgumentOutOfRangeException(nameof(index));
        WriteReference(owner, value, Root + 1 + index);
    }

    /// <summary>
    /// Looks up the owner's reference array under the store lock. Returns a new Il2CppSystem.Object
    /// wrapper over the stored element's pointer, or null when the owner has no array or the slot
    /// is empty.
    /// </summary>
    private static Il2CppObjectBase? ReadReference(Il2CppObjectBase owner, int index)
    {
        Il2CppReferenceArray<Object>? storage = null;
        Object? value = null;
        try
        {
            var key = RequireOwner(owner);
            lock (Store.Sync)
                return Store.References.TryGetValue(key, ref storage)
                    ? (value = storage[index]) is null ? null : new Object(value.Pointer)
                    : null;
        }
        finally
        {
            // Keeps the managed wrappers reachable until after the native array access, so the
            // collector cannot reclaim them while their pointers are in use.
            GC.KeepAlive(value);
            GC.KeepAlive(storage);
            GC.KeepAlive(owner);
        }
    }

    /// <summary>
    /// Creates the owner's eight-slot array on first use. Writing null to an owner that has no
    /// array returns without allocating, so clearing never creates storage.
    /// </summary>
    private static void WriteReference(Il2CppObjectBase owner, Il2CppObjectBase? value, int index)
    {
        Il2CppReferenceArray<Object>? storage = null;
        Object? wrapper = null;
        try
        {
            var key = RequireOwner(owner);
            wrapper = (Object?)value;
            lock (Store.Sync)
            {
                if (!Store.References.TryGetValue(key, ref storage))
                {
                    if (wrapper is null) return;
                    storage = new Il2CppReferenceArray<Object>(Count);
                    storage[index] = wrapper;
                    // The add runs under the same lock as the failed lookup, so two writers cannot
                    // both add an array for one owner.
                    Store.References.Add(key, storage);
                }
                else
                {
                    storage[index] = wrapper;
                }
            }
        }
        finally
        {
            GC.KeepAlive(wrapper);
            GC.KeepAlive(storage);
            GC.KeepAlive(value);
            GC.KeepAlive(owner);
        }
    }

    /// <summary>
    /// Returns the slot from the owner's integer array, or 0 when nothing has been written for that
    /// owner.
    /// </summary>
    private static int ReadScalar(Il2CppObjectBase owner, int index)
    {
        Il2CppStructArray<int>? storage = null;
        try
        {
            var key = RequireOwner(owner);
            lock (Store.Sync)
                return Store.Scalars.TryGetValue(key, ref storage) ? storage[index] : 0;
        }
        finally
        {
            GC.KeepAlive(storage);
            GC.KeepAlive(owner);
        }
    }

    private static void WriteScalar(Il2CppObjectBase owner, int index, int value)
    {
        Il2CppStructArray<int>? storage = null;
        try
        {
            var key = RequireOwner(owner);
            lock (Store.Sync)
            {
                if (!Store.Scalars.TryGetValue(key, ref storage))
                {
                    // Five slots cover IsReplaying through Log, indexes 0 to 4. Unlike references,
                    // any scalar write creates storage, even a write of 0.
                    storage = new Il2CppStructArray<int>(5);
                    storage[index] = value;
                    Store.Scalars.Add(key, storage);
                }
                else
                {
                    storage[index] = value;
                }
            }
        }
        finally
        {
            GC.KeepAlive(storage);
            GC.KeepAlive(owner);
        }
    }

    /// <summary>
    /// A null owner throws NullReferenceException as an instance call would. Otherwise the cast
    /// result is the key used in both tables.
    /// </summary>
    private static Object RequireOwner(Il2CppObjectBase owner) => owner is null ? throw new NullReferenceException() : (Object)owner;

    /// <summary>
    /// Holds both tables and their lock. Every read and write of either table in this file runs
    /// under Sync.
    /// </summary>
    private static class Store
    {
        internal static readonly object Sync = new();
        internal static readonly ConditionalWeakTable<Object, Il2CppStructArray<int>> Scalars = new();
        internal static readonly ConditionalWeakTable<Object, Il2CppReferenceArray<Object>> References = new();
    }
}

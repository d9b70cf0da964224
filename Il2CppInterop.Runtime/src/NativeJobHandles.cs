/*
 * Tracks Unity JobHandle values exported from managed NativeJob producers, so that later schedule
 * or combine calls passing those handles can find, complete and report failures of the managed
 * producers behind them. NativeJobExecution gives each run a positive token in a process-wide
 * table and wraps a producer delegate so its payload travels in an envelope carrying that token;
 * exceptions from the callback or from projection are recorded against both the execution and its
 * registration. NativeJobHandles keeps one Registry, created on first export and tied to that
 * export's binding, which holds a graph of entries keyed by group and version. Exports and
 * combines add entries, capture returns a Scope over the matching entries, and owner completion
 * retires entries bottom-up once all of their inputs have retired. A Scope holds a native job
 * reference from capture until Dispose and may report one combine or completion.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Threading;
using Il2CppInterop.Common;
using Il2CppInterop.Runtime.Startup;

namespace Il2CppInterop.Runtime.Injection;

internal sealed class NativeJobExecution
{
    /// <summary>
    /// Maps each execution token to its execution from Create until Release; callbacks and
    /// projection failures find their owner here by the token alone.
    /// </summary>
    private static readonly ConcurrentDictionary<long, NativeJobExecution> Active =
        new();

    /// <summary>
    /// Reflected handle to CreateAdapter, so it can be closed over the payload type and a ranges
    /// type that is only known at runtime.
    /// </summary>
    private static readonly MethodInfo AdapterFactory = typeof(NativeJobExecution)
        .GetMethod(
            nameof(CreateAdapter),
            BindingFlags.Static | BindingFlags.NonPublic)!;
    private readonly NativeJobRegistration registration;
    private readonly NativeJobCallback.FailureState failure = new();
    /// <summary>
    /// Shared counter for tokens; the first token is 1, which leaves 0 free to mean "no execution"
    /// in RecordProjectionFailure.
    /// </summary>
    private static long sequence;

    internal long Token { get; }
    internal Exception? FirstException => failure.FirstException;

    private NativeJobExecution(
        long token,
        NativeJobRegistration registration)
    {
        Token = token;
        this.registration = registration;
    }

    internal static NativeJobExecution Create(NativeJobRegistration registration)
    {
        // Interlocked.Increment hands out distinct values across threads; if the counter wraps
        // past long.MaxValue it turns negative, which the check below rejects.
        var token = Interlocked.Increment(ref sequence);
        if (token <= 0)
        {
            throw new InvalidOperationException(
                "Native job execution identifiers are exhausted.");
        }
        var execution = new NativeJobExecution(token, registration);
        // The execution is registered before it is returned, so its token already resolves when a
        // callback first presents it.
        if (!Active.TryAdd(token, execution))
        {
            throw new InvalidOperationException(
                "Duplicate native job execution identifier.");
        }
        return execution;
    }

    internal void ThrowIfFailed()
    {
        failure.ThrowIfFailed();
    }

    /// <summary>
    /// After this, callbacks carrying the token throw in Adapter.Execute and projection failures
    /// for it are dropped; TryRemove makes repeated calls harmless.
    /// </summary>
    internal void Release()
    {
        Active.TryRemove(Token, out _);
    }

    internal static void RecordProjectionFailure(
        long token,
        Exception error)
    {
        // Token 0, or a token that was already released, is ignored silently.
        if (token == 0 ||
            !Active.TryGetValue(token, out var execution))
        {
            return;
        }
        execution.failure.Record(error);
        execution.registration.RecordFailure(error);
    }


    /// <summary>
    /// Builds a registration whose delegate accepts NativeJobEnvelope&lt;T&gt; in place of T. The
    /// ranges type is read from the fourth parameter of the producer's Invoke, which is by-ref, so
    /// GetElementType strips the reference: a parameter declared ref R yields R. The producer's
    /// signature must match the Producer shape, otherwise CreateDelegate fails inside
    /// CreateAdapter.
    /// </summary>
    internal static NativeJobRegistration CreateRegistration<T>(
        NativeJobRegistration original,
        Delegate producer,
        Type userType,
        IReadOnlyDictionary<Type, Type> attributes)
        where T : struct
    {
        var invoke = producer.GetType().GetMethod(
            "Invoke",
            BindingFlags.Instance | BindingFlags.Public)!;
        var ranges = invoke.GetParameters()[3].ParameterType.GetElementType()!;
        Delegate adapter;
        try
        {
            // Invoke wraps anything CreateAdapter throws in TargetInvocationException; the catch
            // rethrows the inner exception with its original stack.
            adapter = (Delegate)AdapterFactory
                .MakeGenericMethod(typeof(T), ranges)
                .Invoke(null, [original, producer, invoke])!;
        }
        catch (TargetInvocationException error) when (error.InnerException is not null)
        {
            ExceptionDispatchInfo.Capture(error.InnerException).Throw();
            // Never reached, because Throw always raises; it only lets the catch block end in a
            // throw.
            throw;
        }
        return NativeJobRegistration.GetOrCreate(
            adapter,
            userType,
            attributes);
    }

    private static Delegate CreateAdapter<T, TRanges>(
        NativeJobRegistration original,
        Delegate producer,
        MethodInfo invoke)
        where T : struct
    {
        // Binds the producer as the target of its own Invoke method, turning an arbitrary delegate
        // type into the typed Producer used by the adapter.
        var typed = (Producer<T, TRanges>)invoke.CreateDelegate(
            typeof(Producer<T, TRanges>),
            producer);
        return new Producer<NativeJobEnvelope<T>, TRanges>(
            new Adapter<T, TRanges>(original, typed).Execute);
    }

    /// <summary>
    /// Stands between the envelope-based callback and the original producer, checking the execution
    /// token before each call.
    /// </summary>
    private sealed class Adapter<T, TRanges>
        where T : struct
    {
        private readonly NativeJobRegistration original;
        private readonly Producer<T, TRanges> producer;

        internal Adapter(
            NativeJobRegistration original,
            Producer<T, TRanges> producer)
        {
            this.original = original;
            this.producer = producer;
        }

        internal void Execute(
            ref NativeJobEnvelope<T> envelope,
            nint additional,
            nint patches,
            ref TRanges ranges,
            int index)
        {
            // A callback whose token was never registered or is already released throws here
            // instead of running the producer.
            if (!Active.TryGetValue(envelope.Execution, out var execution))
            {
                throw new InvalidOperationException(
                    "Native job callback has no active execution owner.");
            }
            try
            {
                // Passing the envelope's payload by ref means the producer's writes land inside
                // the envelope itself.
                producer(
                    ref envelope.Payload,
                    additional,
                    patches,
                    ref ranges,
                    index);
            }
            catch (Exception error)
            {
                // The failure goes to both the execution and the original registration before the
                // rethrow, so it stays visible through ThrowIfFailed and FirstException as well as
                // through the propagating exception.
                execution.failure.Record(error);
                original.RecordFailure(error);
                throw;
            }
        }
    }

    private delegate void Producer<T, TRanges>(
        ref T payload,
        nint additional,
        nint patches,
        ref TRanges ranges,
        int index)
        where T : struct;
}

/// <summary>
/// Native Unity.Jobs.JobHandle operations.
/// Handles are treated as exact-layout byte images.
/// </summary>
public static class NativeJobHandles
{
    /// <summary>
    /// Identifies a handle by group and version; the same group with a different version is a
    /// different key.
    /// </summary>
    internal readonly record struct Key(ulong Group, int Version)
        : IEquatable<Key>
    {
        internal static Key From(NativeJobHandle handle)
        {
            return new Key(handle.JobGroup, handle.Version);
        }
    }

    /// <summary>
    /// The check runs once per handle type when the static field is first read, and its result is
    /// kept for later calls.
    /// </summary>
    private static class HandleLayout<THandle>
        where THandle : struct
    {
        private static readonly bool Supported = Validate();

        internal static void Require()
        {
            if (!Supported)
            {
                throw new NotSupportedException(
                    "The handle must have Unity's exact reference-free JobHandle layout.");
            }
        }

        private static unsafe bool Validate()
        {
            var type = typeof(THandle);
            // The type must be Unity.Jobs.JobHandle from UnityEngine.CoreModule, contain no
            // references, match NativeJobHandle's size, and have sequential or explicit layout.
            if (type.FullName != "Unity.Jobs.JobHandle" ||
                type.Assembly.GetName().Name != "UnityEngine.CoreModule" ||
                RuntimeHelpers.IsReferenceOrContainsReferences<THandle>() ||
                Unsafe.SizeOf<THandle>() != sizeof(NativeJobHandle) ||
                (!type.IsLayoutSequential && !type.IsExplicitLayout))
            {
                return false;
            }
            const BindingFlags flags = BindingFlags.Instance |
                BindingFlags.Public |
                BindingFlags.NonPublic;
            var fields = type.GetFields(flags);
            // Exactly two instance fields, a ulong jobGroup at offset 0 and an int version at
            // offset 8, so callers can reinterpret THandle as NativeJobHandle with Unsafe.As and
            // MemoryMarshal.Cast.
            if (fields.Length != 2)
            {
                return false;
            }
            var jobGroup = type.GetField("jobGroup", flags);
            var version = type.GetField("version", flags);
            return jobGroup?.FieldType == typeof(ulong) &&
                version?.FieldType == typeof(int) &&
                Marshal.OffsetOf<THandle>("jobGroup") == nint.Zero &&
                Marshal.OffsetOf<THandle>("version") == 8;
        }
    }

    /// <summary>
    /// A node in the dependency graph. Inputs are the entries this one waits on; Parents are the
    /// entries that list this one among their inputs. Owner is the exporting job, or null for a
    /// combined result. Failure is set at retirement, and Queued keeps an entry from being queued
    /// twice.
    /// </summary>
    internal sealed class Entry(
        Key key,
        NativeJob? owner,
        Entry[] inputs)
    {
        internal readonly HashSet<Entry> Parents = [];
        internal readonly Key Key = key;
        internal NativeJob? Owner = owner;
        internal Entry[] Inputs = inputs;
        internal NativeJobExecution? Failure;
        internal bool Retired;
        internal bool Queued;
    }

    /// <summary>
    /// Every mutation happens under gate. entries maps each key to its newest entry, owners maps
    /// each job to its unretired exported entries, and activeEntries counts unretired entries,
    /// including ones displaced from entries. count mirrors entries.Count so it can be read without
    /// the lock.
    /// </summary>
    internal sealed class Registry
    {
        private readonly object gate = new();
        private readonly Dictionary<Key, Entry> entries = [];
        private readonly Dictionary<NativeJob, HashSet<Entry>> owners = [];
        private readonly Queue<Entry> work = [];
        private int activeEntries;
        private int count;

        internal Registry(NativeJobBindings binding)
        {
            Binding = binding;
        }

        internal NativeJobBindings Binding { get; }
        internal int Count => Volatile.Read(ref count);

        internal void Export(NativeJob owner, Key key)
        {
            lock (gate)
            {
                entries.TryGetValue(key, out var existing);
                // Exporting the same key again from the same owner changes nothing.
                if (existing is not null && existing.Owner == owner)
                {
                    return;
                }
                // Otherwise a new entry takes the key and keeps the displaced entry as its sole
                // input, so it cannot retire before the older one does.
                Publish(
                    key,
                    owner,
                    existing is null ? [] : [existing]);
            }
        }

        internal Scope? Capture(ReadOnlySpan<NativeJobHandle> handles)
        {
            // Handles whose group is 0 or whose key is unknown are skipped, and duplicates
            // collapse in the set. With no match the method returns null and takes no native
            // reference. Otherwise a reference is taken before the Scope exists and released again
            // if the binding is no longer current; on success, releasing it is left to
            // Scope.Dispose.
            NativeJobScheduler.RequireOutsideCallback();
            lock (gate)
            {
                HashSet<Entry>? captured = null;
                foreach (var handle in handles)
                {
                    if (handle.JobGroup != 0 &&
                        entries.TryGetValue(Key.From(handle), out var entry))
                    {
                        (captured ??= []).Add(entry);
                    }
                }
                if (captured is null)
                {
                    return null;
                }
                var capturedEntries = new Entry[captured.Count];
                captured.CopyTo(capturedEntries);
                Binding.Runtime.RetainNativeJob();
                try
                {
                    if (!ReferenceEquals(NativeJobBindings.Get(Binding.Runtime), Binding))
                    {
                        throw new NotSupportedException(
                            "Captured job handles belong to a different native runtime or domain.");
                    }
                    return new Scope(this, capturedEntries);
                }
                catch
                {
                    Binding.Runtime.ReleaseNativeJob();
                    throw;
                }
            }
        }

        internal void Combined(
            Key result,
            Entry[] captured)
        {
            lock (gate)
            {
                // Captured entries that have already retired are dropped; if none are left,
                // nothing is published.
                var inputs = new HashSet<Entry>();
                foreach (var entry in captured)
                {
                    if (!entry.Retired)
                    {
                        inputs.Add(entry);
                    }
                }
                if (inputs.Count == 0)
                {
                    return;
                }
                if (entries.TryGetValue(result, out var existing))
                {
                    // An entry already stored under the result key joins the inputs. For example,
                    // captured {A retired, B live} with C at the key gives a new entry with inputs
                    // {B, C}.
                    inputs.Add(existing);
                }
                var normalized = new Entry[inputs.Count];
                inputs.CopyTo(normalized);
                Publish(result, owner: null, normalized);
            }
        }

        private void Publish(
            Key key,
            NativeJob? owner,
            Entry[] inputs)
        {
            var entry = new Entry(key, owner, inputs);
            // Capacity in every collection is reserved, and the checked overflow of activeEntries
            // is raised, before any of them changes, so a failure here leaves the graph as it was.
            var nextActive = checked(activeEntries + 1);
            entries.EnsureCapacity(entries.Count + 1);
            // The work queue never holds more than the unretired entries, because Queued blocks
            // duplicates.
            work.EnsureCapacity(nextActive);
            HashSet<Entry>? owned = null;
            if (owner is not null)
            {
                if (!owners.TryGetValue(owner, out owned))
                {
                    owned = [];
                }
                owners.EnsureCapacity(owners.Count + 1);
                owned.EnsureCapacity(owned.Count + 1);
            }
            foreach (var input in inputs)
            {
                input.Parents.EnsureCapacity(input.Parents.Count + 1);
            }
            foreach (var input in inputs)
            {
                input.Parents.Add(entry);
            }
            if (owner is not null)
            {
                owners[owner] = owned!;
                owned!.Add(entry);
            }
            // Replaces any prior entry for the key; the replaced entry stays counted in
            // activeEntries until it retires.
            entries[key] = entry;
            activeEntries = nextActive;
            // Published with a volatile write so that Count and the fast paths in the capture
            // methods can read it without the lock.
            Volatile.Write(ref count, entries.Count);
        }

        internal NativeJob[] Snapshot(
            NativeJobHandle handle,
            out NativeJobExecution? failure)
        {
            lock (gate)
            {
                // An unknown handle yields no owners and no failure; the nested call re-enters the
                // same lock, which Monitor allows.
                if (entries.TryGetValue(Key.From(handle), out var entry))
                {
                    return Snapshot([entry], out failure);
                }
                failure = null;
                return [];
            }
        }

        /// <summary>
        /// Walks from the roots through Inputs. A retired entry ends its branch and contributes its
        /// Failure if none has been found yet, while live entries contribute their owners, which
        /// are returned sorted by ascending Order.
        /// </summary>
        internal NativeJob[] Snapshot(
            Entry[] roots,
            out NativeJobExecution? failure)
        {
            lock (gate)
            {
                failure = null;
                var pending = new List<Entry>(roots);
                var seen = new HashSet<Entry>();
                var owners = new HashSet<NativeJob>();
                // pending grows during the loop, so indexing it serves as a queue; seen prevents
                // revisiting shared subgraphs.
                for (int index = 0; index < pending.Count; ++index)
                {
                    var entry = pending[index];
                    if (!seen.Add(entry))
                    {
                        continue;
                    }
                    if (entry.Retired)
                    {
                        failure ??= entry.Failure;
                        continue;
                    }
                    if (entry.Owner is not null)
                    {
                        owners.Add(entry.Owner);
                    }
                    pending.AddRange(entry.Inputs);
                }
                var result = new NativeJob[owners.Count];
                owners.CopyTo(result);
                Array.Sort(
                    result,
                    (left, right) => left.Order.CompareTo(right.Order));
                return result;
            }
        }

        /// <summary>
        /// Queues every entry the owner exported and then drains the queue. Because each retirement
        /// queues its parents, combined entries above the owner can retire in the same call. An
        /// owner with no exports returns at once.
        /// </summary>
        internal void OwnerCompleted(NativeJob owner)
        {
            lock (gate)
            {
                if (!owners.TryGetValue(owner, out var exported))
                {
                    return;
                }
                foreach (var entry in exported)
                {
                    Enqueue(entry);
                }
                while (work.Count > 0)
                {
                    var entry = work.Dequeue();
                    // Cleared first, so an entry that cannot retire yet can be queued again when a
                    // later input retires.
                    entry.Queued = false;
                    TryRetire(entry);
                }
                Volatile.Write(ref count, entries.Count);
            }
        }

        private void Enqueue(Entry entry)
        {
            if (entry.Retired || entry.Queued)
            {
                return;
            }
            entry.Queued = true;
            work.Enqueue(entry);
        }

        private void TryRetire(Entry entry)
        {
            // An entry retires only when its owner is null or has released ownership, and every
            // one of its inputs has retired.
            if (entry.Retired || entry.Owner is { OwnershipReleased: false })
            {
                return;
            }
            foreach (var input in entry.Inputs)
            {
                if (!input.Retired)
                {
                    return;
                }
            }
            // The owner's failure takes precedence; otherwise the first non-null input failure, in
            // Inputs order, is used.
            entry.Failure = entry.Owner?.CompletedFailure;
            foreach (var input in entry.Inputs)
            {
                entry.Failure ??= input.Failure;
            }
            entry.Retired = true;
            // A newer export may have taken the key, so only this exact entry is removed from
            // entries.
            if (entries.TryGetValue(entry.Key, out var registered) &&
                ReferenceEquals(registered, entry))
            {
                entries.Remove(entry.Key);
            }
            if (entry.Owner is not null &&
                owners.TryGetValue(entry.Owner, out var exported))
            {
                exported.Remove(entry);
                if (exported.Count == 0)
                {
                    owners.Remove(entry.Owner);
                }
            }
            foreach (var input in entry.Inputs)
            {
                input.Parents.Remove(entry);
            }
            // Each parent re-checks whether all of its inputs have now retired.
            foreach (var parent in entry.Parents)
            {
                Enqueue(parent);
            }
            entry.Parents.Clear();
            // A retired entry keeps only Key, Failure and its flags; Snapshot reads nothing else
            // from it.
            entry.Inputs = [];
            entry.Owner = null;
            --activeEntries;
        }
    }

    /// <summary>
    /// Consumes the native handles passed to a schedule or combine operation.
    /// The scope holds a native job reference until it is disposed.
    /// </summary>
    public sealed class Scope : IDisposable
    {
        /// <summary>
        /// Each Scope accepts at most one report, either Complete or a combine, while Dispose stays
        /// separate and releases the native reference.
        /// </summary>
        private readonly Registry registry;
        private readonly Entry[] inputs;
        private int consumed;
        private int disposed;

        internal Scope(
            Registry registry,
            Entry[] inputs)
        {
            this.registry = registry;
            this.inputs = inputs;
        }

        public void Complete()
        {
            // Completes by observing the owners' native completion without waiting.
            Consume();
            CompleteOwners(wait: false);
        }

        /// <summary>Publishes a handle returned by JobHandle.CombineDependencies.</summary>
        public void Combined<THandle>(THandle result)
            where THandle : struct
        {
            // The layout check must pass before the reinterpretation that follows.
            HandleLayout<THandle>.Require();
            var handle = Unsafe.As<THandle, NativeJobHandle>(ref result);
            CombinedResult(handle);
        }

        /// <summary>Publishes a JobHandle image from native storage.</summary>
        public unsafe void CombinedBuffer(nint result)
        {
            if (result == nint.Zero)
            {
                throw new ArgumentNullException(nameof(result));
            }
            // Unaligned read, since the native storage is not guaranteed to be aligned for
            // NativeJobHandle.
            var handle = Unsafe.ReadUnaligned<NativeJobHandle>(result.ToPointer());
            CombinedResult(handle);
        }

        private void CombinedResult(NativeJobHandle handle)
        {
            Consume();
            // A zero group means there is no pending handle to publish; the owners are waited on
            // and their failures rethrown instead.
            if (handle.JobGroup == 0)
            {
                CompleteOwners(wait: true);
                return;
            }
            registry.Combined(Key.From(handle), inputs);
        }

        private void Consume()
        {
            NativeJobScheduler.RequireOutsideCallback();
            // The disposed check comes first, so a disposed scope never marks itself consumed; the
            // exchange then makes the single report atomic across threads.
            if (Volatile.Read(ref disposed) != 0)
            {
                throw new ObjectDisposedException(nameof(Scope));
            }
            if (Interlocked.Exchange(ref consumed, 1) != 0)
            {
                throw new InvalidOperationException(
                    "A captured native operation can only be reported once.");
            }
        }

        private void CompleteOwners(bool wait)
        {
            // Owners are snapshotted now, so those that retired after capture contribute only
            // their recorded failure. Every owner is visited even if one throws; the first thrown
            // exception is rethrown with its stack before any recorded failure is raised. A
            // failure found in the snapshot takes precedence over one observed from an owner.
            var owners = registry.Snapshot(inputs, out var failure);
            ExceptionDispatchInfo? first = null;
            foreach (var owner in owners)
            {
                try
                {
                    var observedFailure = wait
                        ? owner.WaitForCompletion()
                        : owner.ObserveNativeCompletion();
                    failure ??= observedFailure;
                }
                catch (Exception error)
                {
                    first ??= ExceptionDispatchInfo.Capture(error);
                }
            }
            first?.Throw();
            failure?.ThrowIfFailed();
        }

        public void Dispose()
        {
            // Only the first Dispose releases the reference; Dispose works whether or not the
            // scope was ever reported.
            if (Interlocked.Exchange(ref disposed, 1) == 0)
            {
                registry.Binding.Runtime.ReleaseNativeJob();
            }
        }
    }

    /// <summary>
    /// Set only once, by the first export, through a compare-exchange.
    /// </summary>
    private static Registry? registry;

    /// <summary>
    /// Zero until something has been exported.
    /// </summary>
    public static int TrackedHandleCount =>
        Volatile.Read(ref registry)?.Count ?? 0;

    /// <summary>
    /// Returns the JobHandle of <paramref name="job"/> and tracks it for later capture.
    /// </summary>
    public static THandle Export<THandle>(NativeJob job)
        where THandle : struct
    {
        ArgumentNullException.ThrowIfNull(job);
        NativeJobScheduler.RequireOutsideCallback();
        // Every failure below, including an unsupported handle type, is wrapped in
        // NativeJobSchedulingException, which carries the job.
        try
        {
            HandleLayout<THandle>.Require();
            var handle = RetainNativeHandle(job);
            THandle exported = default;
            // Writes the native handle into a default THandle through the verified
            // reinterpretation.
            Unsafe.As<THandle, NativeJobHandle>(ref exported) = handle;
            return exported;
        }
        catch (Exception error)
        {
            throw new NativeJobSchedulingException(
                job,
                error,
                "Native job handle export failed; inspect Job before releasing any payload-owned resources.");
        }
    }

    /// <summary>
    /// Runs under the job's gate. A handle with group 0 completes the job and returns default
    /// without tracking anything. Otherwise the handle is recorded in the registry, which is
    /// created on demand and must share the job's binding.
    /// </summary>
    internal static NativeJobHandle RetainNativeHandle(NativeJob job)
    {
        NativeJobHandle handle;
        Registry current;
        lock (job.Gate)
        {
            handle = job.GetDependency(job.Binding);
            if (handle.JobGroup == 0)
            {
                job.Complete();
                return default;
            }
            if (!ReferenceEquals(NativeJobBindings.Get(job.Binding.Runtime), job.Binding))
            {
                throw new NotSupportedException(
                    "The job's native runtime or domain is no longer active.");
            }
            current = Volatile.Read(ref registry);
            if (current is null)
            {
                var created = new Registry(job.Binding);
                // CompareExchange returns the previous value, null when this thread won; a thread
                // that lost the race uses the winner's registry.
                current = Interlocked.CompareExchange(
                    ref registry,
                    created,
                    null) ?? created;
            }
            if (!ReferenceEquals(current.Binding, job.Binding))
            {
                throw new NotSupportedException(
                    "Exported job handles cannot cross native runtime or domain boundaries.");
            }
            current.Export(job, Key.From(handle));
        }
        return handle;
    }

    /// <summary>
    /// Captures the live, managed producers named by one native JobHandle.
    /// </summary>
    public static unsafe Scope? Capture<THandle>(THandle handle)
        where THandle : struct
    {
        var current = Volatile.Read(ref registry);
        // When nothing is tracked this returns null before the layout check runs.
        if (current is null || current.Count == 0)
        {
            return null;
        }
        HandleLayout<THandle>.Require();
        var native = Unsafe.As<THandle, NativeJobHandle>(ref handle);
        // The span points at a local, which stays valid because Capture finishes before the method
        // returns.
        return current.Capture(new ReadOnlySpan<NativeJobHandle>(&native, 1));
    }

    /// <summary>Captures every present handle among a target's schedule/combine arguments.</summary>
    public static unsafe Scope? CaptureLocations(nint first, nint second, nint third)
    {
        var current = Volatile.Read(ref registry);
        if (current is null || current.Count == 0)
        {
            return null;
        }
        // Only non-null locations are packed, in order; for example, first and third given leaves
        // two handles at indices 0 and 1.
        var native = stackalloc NativeJobHandle[3];
        var present = 0;
        if (first != nint.Zero)
        {
            native[present++] = Unsafe.ReadUnaligned<NativeJobHandle>(first.ToPointer());
        }
        if (second != nint.Zero)
        {
            native[present++] = Unsafe.ReadUnaligned<NativeJobHandle>(second.ToPointer());
        }
        if (third != nint.Zero)
        {
            native[present++] = Unsafe.ReadUnaligned<NativeJobHandle>(third.ToPointer());
        }
        return current.Capture(new ReadOnlySpan<NativeJobHandle>(native, present));
    }

    public static Scope? CaptureMany<THandle>(ReadOnlySpan<THandle> handles)
        where THandle : struct
    {
        var current = Volatile.Read(ref registry);
        if (current is null || current.Count == 0)
        {
            return null;
        }
        HandleLayout<THandle>.Require();
        // Reinterprets the span without copying, which the verified layout allows.
        return current.Capture(
            MemoryMarshal.Cast<THandle, NativeJobHandle>(handles));
    }

    /// <summary>
    /// Captures the handles currently stored in a native buffer.
    /// Returns null when no handles are tracked.
    /// </summary>
    public static unsafe Scope? CaptureBuffer(nint buffer, int count)
    {
        if (count < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }
        // A zero count with a null buffer is accepted and gives an empty span, for which Capture
        // returns null.
        if (count > 0 && buffer == nint.Zero)
        {
            throw new ArgumentNullException(nameof(buffer));
        }
        var current = Volatile.Read(ref registry);
        if (current is null || current.Count == 0)
        {
            return null;
        }
        return current.Capture(new ReadOnlySpan<NativeJobHandle>(buffer.ToPointer(), count));
    }

    internal static void OwnerCompleted(NativeJob owner)
    {
        // Does nothing before the first export.
        Volatile.Read(ref registry)?.OwnerCompleted(owner);
    }

    internal static NativeJob? ImportDependency<THandle>(
        Il2CppInteropRuntime runtime,
        THandle dependency)
        where THandle : struct
    {
        NativeJobScheduler.RequireOutsideCallback();
        HandleLayout<THandle>.Require();
        var handle = Unsafe.As<THandle, NativeJobHandle>(ref dependency);
        return ImportNativeDependency(runtime, handle);
    }

    /// <summary>
    /// A handle with group 0 returns null and takes no reference. Otherwise a native reference is
    /// taken and, if anything below throws, released again; on success it is not released here. The
    /// returned job carries the live owners behind the handle and the first recorded failure, or no
    /// owners when no registry exists yet.
    /// </summary>
    internal static NativeJob? ImportNativeDependency(
        Il2CppInteropRuntime runtime,
        NativeJobHandle handle)
    {
        NativeJobScheduler.RequireOutsideCallback();
        if (handle.JobGroup == 0)
        {
            return null;
        }
        runtime.RetainNativeJob();
        try
        {
            var binding = NativeJobBindings.Get(runtime);
            var current = Volatile.Read(ref registry);
            var entries = Array.Empty<NativeJob>();
            NativeJobExecution? failure = null;
            if (current is not null)
            {
                if (!ReferenceEquals(current.Binding, binding))
                {
                    throw new NotSupportedException(
                        "Imported job handles cannot cross native runtime or domain boundaries.");
                }
                entries = current.Snapshot(handle, out failure);
            }
            return new NativeJob(binding, entries, failure) { Handle = handle };
        }
        catch
        {
            runtime.ReleaseNativeJob();
            throw;
        }
    }

    internal static void AbandonImportedDependency(NativeJob? dependency)
    {
        // A null dependency is allowed and ignored.
        dependency?.MarkCompleted();
    }
}

/*
 * Wraps one native job submission, or a combination of several, as a managed object that tracks
 * completion, failure and the jobs it waits on. Each job gets a rising Order number and keeps its
 * native handle, dependencies and execution record under its own Gate. This class locks the job
 * first and then each dependency in ascending Order. Completion either waits on the native handle
 * or trusts an observed native finish, marks the transitive dependencies completed before the job
 * itself, and tears down through MarkCompleted, which does nothing on a second call. Failures are
 * looked up in a fixed precedence: the job's own execution, a failure given at construction, then
 * its dependencies by Order.
 */
using System.Runtime.CompilerServices;

namespace Il2CppInterop.Runtime.Injection;

/// <summary>
/// Thrown once submission has reached the native scheduler and then failed. It carries the job so
/// the caller can complete it before freeing anything the payload points to.
/// </summary>
public sealed class NativeJobSchedulingException : Exception
{
    public NativeJob Job { get; }
    internal NativeJobSchedulingException(NativeJob job, Exception error)
        : this(job, error, "Native job submission failed; inspect Job before releasing any payload-owned resources.") { }
    internal NativeJobSchedulingException(NativeJob job, Exception error, string message)
        : base(message, error) => Job = job;
}

public sealed class NativeJob : IDisposable
{
    internal NativeJobHandle Handle;
    internal bool SubmissionStarted;
    /// <summary>
    /// Shared counter behind Order. It starts at 0, so the first job gets 1.
    /// </summary>
    private static long _sequence;
    internal long Order { get; }
    /// <summary>
    /// Reads the completion flag with a volatile read. MarkCompleted writes _completionFailure
    /// before it sets the flag, so once this returns true the recorded failure is visible.
    /// </summary>
    internal bool OwnershipReleased => Volatile.Read(ref _completed);
    internal NativeJobExecution? CompletedFailure => OwnershipReleased ? _completionFailure : null;
    private NativeJob[] _dependencies;
    /// <summary>
    /// Failure handed in at construction. It ranks below this job's own execution failure and above
    /// any dependency's.
    /// </summary>
    private readonly NativeJobExecution? _dependencyFailure;
    internal NativeJobBindings Binding { get; }
    internal NativeJobExecution? Execution { get; }
    private NativeJobExecution? _completionFailure;
    private bool _completed;
    internal object Gate { get; } = new();

    /// <summary>
    /// Constructor for payload jobs. A null dependency becomes an empty array, and the execution
    /// record is created from the registration.
    /// </summary>
    internal NativeJob(NativeJobBindings binding, NativeJobRegistration registration, NativeJob? dependency)
        : this(binding, dependency is null ? [] : [dependency])
    {
        Registration = registration;
        Execution = NativeJobExecution.Create(registration);
    }

    internal NativeJob(NativeJobBindings binding, NativeJob[] dependencies, NativeJobExecution? dependencyFailure = null)
    {
        Order = Interlocked.Increment(ref _sequence);
        // Interlocked.Increment wraps to a negative value after long.MaxValue, so a non-positive
        // Order means the counter has run out and ordering by it would no longer hold.
        if (Order <= 0) throw new InvalidOperationException("Native job owner identifiers are exhausted.");
        Binding = binding;
        _dependencies = dependencies;
        _dependencyFailure = dependencyFailure;
    }

    public NativeJobRegistration? Registration { get; }

    public Exception? FirstException => FindFailure()?.FirstException;
    public void ThrowIfFailed() => FindFailure()?.ThrowIfFailed();
    public Exception? SubmissionException { get; internal set; }

    public bool IsCompleted
    {
        get
        {
            NativeJobScheduler.RequireOutsideCallback();
            lock (Gate)
            {
                if (_completed)
                    return true;
                RequireKnownHandle();
                // A live native handle that has not finished means the job is not complete.
                if (Handle.JobGroup != 0 && !Binding.IsCompleted(ref Handle))
                    return false;
                // A handle from a successful submission already carried the dependencies into the
                // native scheduler, so its finish covers theirs and the dependency walk is
                // skipped.
                if (Handle.JobGroup != 0 && SubmissionException is null)
                    return true;
                // Without such a handle, for example a combined job with no live dependency
                // handles, each unfinished transitive dependency is checked on its own handle.
                foreach (var dependency in CollectDependencies())
                {
                    lock (dependency.Gate)
                    {
                        if (dependency._completed)
                            continue;
                        dependency.RequireKnownHandle();
                        if (dependency.Handle.JobGroup != 0 && !Binding.IsCompleted(ref dependency.Handle))
                            return false;
                    }
                }
                return true;
            }
        }
    }

    public void Complete() => WaitForCompletion()?.ThrowIfFailed();

    internal NativeJobExecution? WaitForCompletion()
        => FinishCompletion(nativeCompletionObserved: false);

    internal NativeJobExecution? ObserveNativeCompletion()
        => FinishCompletion(nativeCompletionObserved: true);

    /// <summary>
    /// Shared by Complete, Dispose and the native-completion path. When nativeCompletionObserved is
    /// true the native work is known to be finished, so no handle is checked or waited on and the
    /// dependencies are only marked completed.
    /// </summary>
    private NativeJobExecution? FinishCompletion(bool nativeCompletionObserved)
    {
        NativeJobScheduler.RequireOutsideCallback();
        lock (Gate)
        {
            if (_completed)
                return FindFailure();
            if (!nativeCompletionObserved)
                RequireKnownHandle();
            var dependencies = CollectDependencies();
            // True when this job's own native wait covers the dependencies: either native
            // completion was observed, or the handle came from a successful submission. Otherwise
            // each dependency handle is completed explicitly below.
            var recordedDependencies = nativeCompletionObserved || Handle.JobGroup != 0 && SubmissionException is null;
            if (!nativeCompletionObserved && Handle.JobGroup != 0)
                Binding.Complete(Handle);
            // Dependencies come sorted by ascending Order, and each is locked while this job's
            // Gate is held, the same order IsCompleted uses.
            foreach (var dependency in dependencies)
            {
                lock (dependency.Gate)
                {
                    if (dependency._completed)
                        continue;
                    if (!recordedDependencies)
                    {
                        dependency.RequireKnownHandle();
                        if (dependency.Handle.JobGroup != 0)
                            Binding.Complete(dependency.Handle);
                    }
                    // Marking the dependencies first lets this job's CaptureCompletedFailure see
                    // their recorded failures.
                    dependency.MarkCompleted();
                }
            }
            MarkCompleted();
            return _completionFailure;
        }
    }

    /// <summary>
    /// Dispose waits for the job but does not rethrow its failure; Complete does.
    /// </summary>
    public void Dispose() => WaitForCompletion();

    /// <summary>
    /// Returns the handle a new submission should wait on. A completed job returns the default
    /// handle, which has a zero JobGroup and so counts as no dependency. The scheduler calls this
    /// while holding this job's Gate.
    /// </summary>
    internal NativeJobHandle GetDependency(NativeJobBindings binding)
    {
        if (Binding != binding)
            throw new ArgumentException("The dependency belongs to a different native job runtime.");
        if (SubmissionException is not null)
            throw new InvalidOperationException("A failed submission cannot be used as a dependency.", SubmissionException);
        return _completed ? default : Handle;
    }

    private void RequireKnownHandle()
    {
        // Rejects only a submission error that came without any handle. A failed submission that
        // still got a handle can be waited on normally.
        if (SubmissionException is not null && Handle.JobGroup == 0)
            throw new InvalidOperationException(
                "Scheduling failed without a usable completion handle. Native ownership is unresolved; runtime teardown is blocked for this process. Restart the game before retrying.",
                SubmissionException);
    }

    /// <summary>
    /// The failure is captured before the dependency array is cleared, because
    /// CaptureCompletedFailure reads that array. Clearing it also cuts the graph, so later walks
    /// stop at this job.
    /// </summary>
    internal void MarkCompleted()
    {
        if (_completed)
            return;
        _completionFailure = CaptureCompletedFailure();
        Handle = default;
        Execution?.Release();
        // Balances the RetainNativeJob taken before each job is created.
        Binding.Runtime.ReleaseNativeJob();
        Volatile.Write(ref _completed, true);
        Volatile.Write(ref _dependencies, []);
        NativeJobHandles.OwnerCompleted(this);
    }

    /// <summary>
    /// Builds the transitive closure breadth first: the list grows while it is walked and the set
    /// drops repeats. Example: this job depends on B and C, and B depends on C; the walk yields B
    /// and C once each, then sorts them by Order. Completed jobs have an empty array, so the walk
    /// does not pass through them.
    /// </summary>
    private IReadOnlyList<NativeJob> CollectDependencies()
    {
        var initial = Volatile.Read(ref _dependencies);
        if (initial.Length == 0)
            return [];
        var ordered = new List<NativeJob>();
        var seen = new HashSet<NativeJob>();
        foreach (var dependency in initial)
        {
            if (seen.Add(dependency))
                ordered.Add(dependency);
        }
        for (var index = 0; index < ordered.Count; index++)
        {
            foreach (var dependency in Volatile.Read(ref ordered[index]._dependencies))
            {
                if (seen.Add(dependency))
                    ordered.Add(dependency);
            }
        }
        ordered.Sort(static (left, right) => left.Order.CompareTo(right.Order));
        return ordered;
    }

    /// <summary>
    /// Checks in order: the recorded failure of a completed job, this job's execution exception,
    /// the failure given at construction, then each transitive dependency by Order. A dependency's
    /// recorded failure is used if it has completed, and its live state otherwise.
    /// </summary>
    private NativeJobExecution? FindFailure()
    {
        if (Volatile.Read(ref _completed))
            return _completionFailure;
        if (Execution?.FirstException is not null)
            return Execution;
        if (_dependencyFailure is not null)
            return _dependencyFailure;
        foreach (var dependency in CollectDependencies())
        {
            var candidate = Volatile.Read(ref dependency._completed)
                ? dependency._completionFailure
                : dependency.Execution?.FirstException is not null ? dependency.Execution : dependency._dependencyFailure;
            if (candidate is not null)
                return candidate;
        }
        // Reads the flag again because the job may have completed during the scan, in which case
        // its recorded failure is returned.
        return Volatile.Read(ref _completed) ? _completionFailure : null;
    }

    /// <summary>
    /// Looks only at direct dependencies, and only at those already marked completed.
    /// FinishCompletion marks them before it calls MarkCompleted on this job.
    /// </summary>
    private NativeJobExecution? CaptureCompletedFailure()
    {
        if (Execution?.FirstException is not null)
            return Execution;
        if (_dependencyFailure is not null)
            return _dependencyFailure;
        foreach (var dependency in _dependencies)
            if (Volatile.Read(ref dependency._completed) && dependency._completionFailure is not null)
                return dependency._completionFailure;
        return null;
    }
}

/*
 * Turns scheduling requests into native job submissions. Each public entry point builds a
 * NativeJobSchedule and funnels into Submit, which checks the payload type, takes a runtime
 * retain, creates the NativeJob and hands the pinned payload bytes to the native binding. Payloads
 * holding managed references are first encoded into a reference-free native projection chosen per
 * type. The WithHandle variants wrap raw handles as dependency jobs and export the result as a
 * handle. Particle paths chain on the particle system's own handle and write the new one back, and
 * transform paths read the TransformAccessArray first. A failure before native submission starts
 * releases everything; after that the job is kept and surfaced in NativeJobSchedulingException,
 * except for mode 0 runs.
 */
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Startup;

namespace Il2CppInterop.Runtime.Injection;

/// <summary>
/// Schedules managed job payloads on Unity's native job scheduler. Payloads
/// that contain managed references must supply a native projection.
/// </summary>
public static class NativeJobScheduler
{
	/// <summary>
	/// Signature of the cached per-type projection entry point. It matches InvokeProjected once
	/// both of its type arguments are bound.
	/// </summary>
	private delegate void ProjectedSubmit<T>(NativeJob job, in T payload, nint reflection, NativeJobHandle dependency, in NativeJobSchedule schedule)
		where T : struct;

	/// <summary>
	/// Caches one delegate per payload type, so the reflection lookup runs once for each T. If
	/// Create throws, the runtime reports it as a TypeInitializationException on this and every
	/// later use for that T.
	/// </summary>
	private static class ProjectedInvocation<T>
		where T : struct
	{
		private static ProjectedSubmit<T> Create()
		{
			var plan = NativeJobPayloadPlan.Get(typeof(T));
			// A plan whose native type is the payload type itself means no separate projection
			// exists.
			if (plan.NativeType == typeof(T))
				throw new NotSupportedException("Reference-bearing job payloads require an explicit native projection.");
			var method = typeof(NativeJobScheduler).GetMethod(nameof(InvokeProjected), BindingFlags.Static | BindingFlags.NonPublic)!.MakeGenericMethod(typeof(T), plan.NativeType);
			return (ProjectedSubmit<T>)method.CreateDelegate(typeof(ProjectedSubmit<T>));
		}

		internal static readonly ProjectedSubmit<T> Invoke = Create();
	}

	/// <summary>Submits an integrated job as a single unit.</summary>
	public static NativeJob Schedule<T>(NativeJobRegistration registration, in T payload, NativeJob? dependency = null)
		where T : struct
	{
		// Mode 2 is shared by Schedule, ScheduleFor and their WithHandle forms. Only mode 0 is
		// treated as a synchronous run by Submit's failure handling.
		var schedule = new NativeJobSchedule(NativeJobScheduleKind.Single, 2);
		return Submit(registration, in payload, dependency, schedule);
	}

	/// <summary>Submits an integrated job over a fixed range as a single batch.</summary>
	public static NativeJob ScheduleFor<T>(NativeJobRegistration registration, in T payload, int length, NativeJob? dependency = null)
		where T : struct
	{
		if (length < 0)
			throw new ArgumentOutOfRangeException(nameof(length));
		// The batch size equals the length, so the whole range is one batch: length 100 gives a
		// single batch of 100.
		var schedule = new NativeJobSchedule(NativeJobScheduleKind.ParallelFor, 2, length, length);
		return Submit(registration, in payload, dependency, schedule);
	}

	/// <summary>Submits an integrated job over a fixed range in fixed batches.</summary>
	public static NativeJob ScheduleParallelFor<T>(NativeJobRegistration registration, in T payload, int length, int batchSize, NativeJob? dependency = null)
		where T : struct
	{
		if (length < 0)
			throw new ArgumentOutOfRangeException(nameof(length));
		if (batchSize < 1)
			throw new ArgumentOutOfRangeException(nameof(batchSize));
		var schedule = new NativeJobSchedule(NativeJobScheduleKind.ParallelFor, 1, length, batchSize);
		return Submit(registration, in payload, dependency, schedule);
	}

	/// <summary>Runs a job synchronously and waits for it to complete.</summary>
	public static void Run<T>(NativeJobRegistration registration, in T payload)
		where T : struct
	{
		var schedule = new NativeJobSchedule(NativeJobScheduleKind.Single, 0);
		// The using block disposes the job even if Complete throws. Complete rethrows a payload
		// failure, which Dispose alone would not.
		using var job = Submit(registration, in payload, null, schedule);
		job.Complete();
	}

	/// <summary>
	/// Runs a fixed-range job synchronously as a single batch and waits for it
	/// to complete.
	/// </summary>
	public static void RunParallelFor<T>(NativeJobRegistration registration, in T payload, int length)
		where T : struct
	{
		if (length < 0)
			throw new ArgumentOutOfRangeException(nameof(length));
		// Math.Max keeps the batch size at least 1, so length 0 still passes a batch of 1 with
		// nothing to run.
		var schedule = new NativeJobSchedule(NativeJobScheduleKind.ParallelFor, 0, length, Math.Max(1, length));
		using var job = Submit(registration, in payload, null, schedule);
		job.Complete();
	}

	/// <summary>Submits a fixed-range job whose active count is read from native list storage.</summary>
	public static NativeJob ScheduleParallelForDeferred<T>(NativeJobRegistration registration, in T payload, nint listData, int batchSize, NativeJob? dependency = null, nint listSafetyHandle = default)
		where T : struct
		=> Submit(registration, in payload, dependency, DeferredSchedule(listData, batchSize, listSafetyHandle));

	/// <summary>
	/// Submits a deferred fixed-range job while exposing its native completion as
	/// Unity's reference-free JobHandle value. The returned handle must be
	/// combined or completed by the caller.
	/// </summary>
	public static THandle ScheduleParallelForDeferredWithHandle<T, THandle>(NativeJobRegistration registration, in T payload, nint listData, int batchSize, THandle dependency, nint listSafetyHandle = default)
		where T : struct
		where THandle : struct
		=> SubmitWithHandle(registration, in payload, dependency, DeferredSchedule(listData, batchSize, listSafetyHandle));

	private static NativeJobSchedule DeferredSchedule(nint listData, int batchSize, nint listSafetyHandle)
	{
		if (listData == nint.Zero)
			throw new ArgumentNullException(nameof(listData));
		// Alignment is checked by masking with nint.Size - 1. In a 64-bit process the mask is 7,
		// so an address ending in 0x4 is rejected.
		if ((listData.ToInt64() & (nint.Size - 1)) != 0)
			throw new ArgumentException("The native list header must be pointer-aligned.", nameof(listData));
		if (batchSize < 1)
			throw new ArgumentOutOfRangeException(nameof(batchSize));
		// Length is 0 because the count is read from the list at run time. The list pointer and
		// its safety handle travel as AdditionalData and SafetyHandleData.
		return new NativeJobSchedule(NativeJobScheduleKind.ParallelForDeferred, 1, 0, batchSize, listData, listSafetyHandle);
	}

	/// <summary>
	/// Combines any number of dependencies into a single job. The dependency
	/// array and order are snapshots; all dependency locks are acquired in
	/// stable order before the handles are combined so concurrent combinations
	/// cannot deadlock or publish a mixed dependency graph.
	/// </summary>
	public static NativeJob CombineDependencies(params NativeJob[] dependencies)
	{
		ArgumentNullException.ThrowIfNull(dependencies);
		RequireOutsideCallback();
		// Cloned so that later changes to the caller's array cannot alter the graph.
		var snapshot = (NativeJob[])dependencies.Clone();
		foreach (var dependency in snapshot)
			ArgumentNullException.ThrowIfNull(dependency);
		// Sorted newest first by Order, and every combination locks its gates in this order. Equal
		// entries end up next to each other, so the loop below skips repeats; Monitor is
		// reentrant, so a repeated gate is entered twice and exited twice.
		Array.Sort(snapshot, (left, right) => right.Order.CompareTo(left.Order));
		// The newest dependency supplies the runtime. An empty call uses the global runtime
		// instance and yields a job with no handle.
		var runtime = snapshot.Length == 0 ? Il2CppInteropRuntime.Instance : snapshot[0].Binding.Runtime;
		// Retain for the combined job. The catch releases it if the job was never created;
		// otherwise MarkCompleted on the job releases it.
		runtime.RetainNativeJob();
		NativeJob? combined = null;
		var locked = 0;
		try
		{
			var binding = NativeJobBindings.Get(runtime);
			combined = new NativeJob(binding, snapshot, null);
			// locked counts the gates already entered, so the finally exits exactly those, in
			// reverse order, even if an Enter throws partway.
			for (; locked < snapshot.Length; locked++)
				System.Threading.Monitor.Enter(snapshot[locked].Gate);
			var handles = new NativeJobHandle[snapshot.Length];
			var count = 0;
			NativeJob? previous = null;
			foreach (var dependency in snapshot)
			{
				if (!ReferenceEquals(previous, dependency))
				{
					previous = dependency;
					var handle = dependency.GetDependency(binding);
					// Completed dependencies return a zero handle and are left out. With three
					// dependencies of which one has finished, count is 2 and the two handles are
					// combined natively; with one live handle, that handle is reused directly.
					if (handle.JobGroup != 0)
						handles[count++] = handle;
				}
			}
			if (count == 1)
				combined.Handle = handles[0];
			else if (count > 1)
				binding.Combine(combined, handles, count);
			return combined;
		}
		catch (Exception error)
		{
			// Before submission has started, no native work refers to the job, so it is torn down
			// and the original exception rethrown. After that point the job is handed to the
			// caller inside the wrapper exception.
			if (combined is null || !combined.SubmissionStarted)
			{
				if (combined is null)
					runtime.ReleaseNativeJob();
				else
					combined.MarkCompleted();
				throw;
			}
			combined.SubmissionException = error;
			throw new NativeJobSchedulingException(combined, error);
		}
		finally
		{
			while (locked > 0)
				System.Threading.Monitor.Exit(snapshot[--locked].Gate);
		}
	}

	/// <summary>Submits an integrated job while returning its immutable native completion token.</summary>
	public static THandle ScheduleWithHandle<T, THandle>(NativeJobRegistration registration, in T payload, THandle dependency)
		where T : struct
		where THandle : struct
		=> SubmitWithHandle(registration, in payload, dependency, new NativeJobSchedule(NativeJobScheduleKind.Single, 2));

	/// <summary>Submits an integrated fixed-range job while returning its immutable native completion token.</summary>
	public static THandle ScheduleForWithHandle<T, THandle>(NativeJobRegistration registration, in T payload, int length, THandle dependency)
		where T : struct
		where THandle : struct
	{
		if (length < 0)
			throw new ArgumentOutOfRangeException(nameof(length));
		return SubmitWithHandle(registration, in payload, dependency, new NativeJobSchedule(NativeJobScheduleKind.ParallelFor, 2, length, length));
	}

	/// <summary>Submits an integrated batched fixed-range job while returning its immutable native completion token.</summary>
	public static THandle ScheduleParallelForWithHandle<T, THandle>(NativeJobRegistration registration, in T payload, int length, int batchSize, THandle dependency)
		where T : struct
		where THandle : struct
	{
		if (length < 0)
			throw new ArgumentOutOfRangeException(nameof(length));
		if (batchSize < 1)
			throw new ArgumentOutOfRangeException(nameof(batchSize));
		return SubmitWithHandle(registration, in payload, dependency, new NativeJobSchedule(NativeJobScheduleKind.ParallelFor, 1, length, batchSize));
	}

	/// <summary>
	/// Wraps the raw dependency handle as a NativeJob, submits through the normal path, and exports
	/// the new job as a handle of the caller's type.
	/// </summary>
	private static THandle SubmitWithHandle<T, THandle>(NativeJobRegistration registration, in T payload, THandle dependency, in NativeJobSchedule schedule)
		where T : struct
		where THandle : struct
	{
		ArgumentNullException.ThrowIfNull(registration);
		RequireOutsideCallback();
		var dependencyWrapper = NativeJobHandles.ImportDependency(registration.Runtime, dependency);
		var dependencyRetained = false;
		try
		{
			return NativeJobHandles.Export<THandle>(Submit(registration, in payload, dependencyWrapper, schedule, out dependencyRetained));
		}
		finally
		{
			// If the new job did not take the wrapper into its graph, the wrapper is abandoned
			// here; otherwise the new job's completion accounts for it.
			if (!dependencyRetained)
				NativeJobHandles.AbandonImportedDependency(dependencyWrapper);
		}
	}

	/// <summary>
	/// Schedules particle work for a ParticleSystem, depending on the system's
	/// current job handle, and publishes the resulting handle back to it.
	/// </summary>
	public static NativeJob ScheduleParticleSystem<T>(NativeJobRegistration registration, in T payload, Il2CppObjectBase particleSystem, NativeJob? dependency = null)
		where T : struct
		=> SubmitParticleSystem(registration, in payload, particleSystem, dependency, parallel: false, 0, out _);

	/// <summary>
	/// Parallel version of ScheduleParticleSystem with a fixed, nonzero batch size.
	/// </summary>
	public static NativeJob ScheduleParticleSystemParallelFor<T>(
		NativeJobRegistration registration,
		in T payload,
		Il2CppObjectBase particleSystem,
		int batchSize,
		NativeJob? dependency = null)
		where T : struct
	{
		if (batchSize < 1)
			throw new ArgumentOutOfRangeException(nameof(batchSize));
		return SubmitParticleSystem(registration, in payload, particleSystem, dependency, parallel: true, batchSize, out _);
	}

	/// <summary>
	/// Particle version of ScheduleWithHandle, returning the job's native
	/// completion token.
	/// </summary>
	public static THandle ScheduleParticleSystemWithHandle<T, THandle>(
		NativeJobRegistration registration,
		in T payload,
		Il2CppObjectBase particleSystem,
		THandle dependency)
		where T : struct
		where THandle : struct
		=> SubmitParticleSystemWithHandle(registration, in payload, particleSystem, dependency, parallel: false, 0);

	/// <summary>
	/// Parallel particle version of ScheduleWithHandle, returning the job's
	/// native completion token.
	/// </summary>
	public static THandle ScheduleParticleSystemParallelForWithHandle<T, THandle>(
		NativeJobRegistration registration,
		in T payload,
		Il2CppObjectBase particleSystem,
		int batchSize,
		THandle dependency)
		where T : struct
		where THandle : struct
	{
		if (batchSize < 1)
			throw new ArgumentOutOfRangeException(nameof(batchSize));
		return SubmitParticleSystemWithHandle(registration, in payload, particleSystem, dependency, parallel: true, batchSize);
	}

	private static THandle SubmitParticleSystemWithHandle<T, THandle>(
		NativeJobRegistration registration,
		in T payload,
		Il2CppObjectBase particleSystem,
		THandle dependency,
		bool parallel,
		int batchSize)
		where T : struct
		where THandle : struct
	{
		ArgumentNullException.ThrowIfNull(registration);
		ArgumentNullException.ThrowIfNull(particleSystem);
		RequireOutsideCallback();
		// Same import, submit and export sequence as SubmitWithHandle, with the particle capture
		// and publication steps added by SubmitParticleSystem.
		var dependencyWrapper = NativeJobHandles.ImportDependency(registration.Runtime, dependency);
		var dependencyRetained = false;
		try
		{
			return NativeJobHandles.Export<THandle>(SubmitParticleSystem(
				registration, in payload, particleSystem, dependencyWrapper, parallel, batchSize, out dependencyRetained));
		}
		finally
		{
			if (!dependencyRetained)
				NativeJobHandles.AbandonImportedDependency(dependencyWrapper);
		}
	}

	private static NativeJob SubmitParticleSystem<T>(
		NativeJobRegistration registration,
		in T payload,
		Il2CppObjectBase particleSystem,
		NativeJob? dependency,
		bool parallel,
		int batchSize,
		out bool dependencyRetained)
		where T : struct
	{
		dependencyRetained = false;
		ArgumentNullException.ThrowIfNull(registration);
		ArgumentNullException.ThrowIfNull(particleSystem);
		RequireOutsideCallback();
		var runtime = registration.Runtime;
		runtime.RetainNativeJob();
		NativeJob? particleWrapper = null;
		NativeJob? combinedDependency = null;
		try
		{
			var binding = NativeJobBindings.Get(runtime);
			// Reads the particle system's current private job handle and safety handle.
			var (privateHandle, safetyHandle) = binding.CaptureParticleSystem(particleSystem);
			// Wraps the private handle as a dependency job. The wrapper can be null, in which case
			// only the caller's dependency applies.
			particleWrapper = NativeJobHandles.ImportNativeDependency(runtime, privateHandle);
			if (particleWrapper is not null && dependency is not null)
			{
				try
				{
					combinedDependency = CombineDependencies(particleWrapper, dependency);
				}
				catch (NativeJobSchedulingException)
				{
					// The combined job now belongs to the exception being thrown, so the finally
					// must not abandon the particle wrapper it depends on.
					dependencyRetained = true;
					throw;
				}
			}
			// A parallel particle job is a parallel-for whose count Unity reads from the particle job
			// data, so it takes the deferred-count path with that data as its list.
			var schedule = new NativeJobSchedule(
				parallel ? NativeJobScheduleKind.ParallelForDeferred : NativeJobScheduleKind.Particle,
				1,
				batchSize: batchSize,
				additionalData: safetyHandle);
			// Waits on the combined dependency when both exist, otherwise on whichever one is
			// present, or on nothing.
			var job = Submit(
				registration,
				in payload,
				combinedDependency ?? particleWrapper ?? dependency,
				in schedule,
				out dependencyRetained);
			try
			{
				// The new job's handle is retained and written back to the particle system, so
				// later particle work waits on this job.
				var rebuilt = NativeJobHandles.RetainNativeHandle(job);
				binding.PublishParticleSystem(particleSystem, rebuilt);
				return job;
			}
			catch (Exception error)
			{
				// The job is already submitted at this point, so it is returned inside the
				// exception for the caller to complete.
				throw new NativeJobSchedulingException(
					job,
					error,
					"Particle work was submitted but handle tracking or publication failed; complete Job before releasing particle resources.");
			}
		}
		finally
		{
			try
			{
				// If the submission did not keep the dependency, the combined job is marked
				// completed, which releases its retain, and the particle wrapper is abandoned. The
				// nested finally blocks make each later step run even if an earlier one throws.
				if (!dependencyRetained)
					try
					{
						combinedDependency?.MarkCompleted();
					}
					finally
					{
						NativeJobHandles.AbandonImportedDependency(particleWrapper);
					}
			}
			finally
			{
				try
				{
					// Releases the retain taken at the top of this method. The submitted job holds
					// its own retain from Submit.
					runtime.ReleaseNativeJob();
				}
				finally
				{
					// Keeps the particle system wrapper reachable through the native capture and
					// publication calls.
					GC.KeepAlive(particleSystem);
				}
			}
		}
	}

	/// <summary>
	/// Encodes the managed payload into its native projection and submits that instead. The encoded
	/// value sits in a one-element array, and InvokeReferenceFree pins that element while the
	/// native binding reads it.
	/// </summary>
	private static void InvokeProjected<TSource, TNative>(NativeJob job, in TSource payload, nint reflection, NativeJobHandle dependency, in NativeJobSchedule schedule)
		where TSource : struct
		where TNative : struct
	{
		var nativePayload = new TNative[1];
		NativeJobPayloadBinding<TSource, TNative>.Encode(in payload, out nativePayload[0]);
		InvokeReferenceFree(job, in nativePayload[0], reflection, dependency, in schedule);
	}

	private static unsafe void InvokeReferenceFree<T>(NativeJob job, in T payload, nint reflection, NativeJobHandle dependency, in NativeJobSchedule schedule)
		where T : struct
	{
		// Rejects a projection type that still holds references, since it is passed to native code
		// as raw bytes.
		if (System.Runtime.CompilerServices.RuntimeHelpers.IsReferenceOrContainsReferences<T>())
			throw new NotSupportedException("The native job projection still contains managed references.");
		// Pins the payload's first byte. The pointer given to Binding.Submit is pinned only for
		// the duration of this block.
		fixed (byte* data = &System.Runtime.CompilerServices.Unsafe.As<T, byte>(ref System.Runtime.CompilerServices.Unsafe.AsRef(in payload)))
		{
			var parameters = new NativeJobScheduleParameters
			{
				Dependency = dependency,
				ScheduleMode = schedule.Mode,
				ReflectionData = reflection,
				JobDataPtr = (nint)data,
			};
			job.Binding.Submit(job, ref parameters, in schedule);
		}
	}

	private static NativeJob Submit<T>(NativeJobRegistration registration, in T payload, NativeJob? dependency, in NativeJobSchedule schedule)
		where T : struct
		=> Submit(registration, in payload, dependency, in schedule, out _);

	private static NativeJob Submit<T>(NativeJobRegistration registration, in T payload, NativeJob? dependency, in NativeJobSchedule schedule, out bool dependencyRetained)
		where T : struct
	{
		dependencyRetained = false;
		ArgumentNullException.ThrowIfNull(registration);
		RequireOutsideCallback();
		// Reference-bearing payloads fetch their plan first, so plan errors surface before any
		// retain is taken or job created.
		if (System.Runtime.CompilerServices.RuntimeHelpers.IsReferenceOrContainsReferences<T>())
		{
			NativeJobPayloadPlan.Get(typeof(T));
		}
		// Requires the exact type: a different struct with the same layout is still rejected.
		if (registration.ManagedPayloadType != typeof(T))
			throw new ArgumentException("The payload must have the registration's exact CLR type.", nameof(payload));
		var runtime = registration.Runtime;
		// Retain for the new job. The catch releases it if the job was never created; otherwise
		// MarkCompleted on the job releases it.
		runtime.RetainNativeJob();
		NativeJob? job = null;
		try
		{
			var binding = NativeJobBindings.Get(runtime);
			var reflection = registration.GetExecutionRegistration<T>().RequireSchedulingData();
			job = new NativeJob(binding, registration, dependency);
			// The payload and the execution token travel together in one envelope, and the
			// envelope's type is what Invoke projects or pins.
			var envelope = new NativeJobEnvelope<T>[1];
			envelope[0].Payload = payload;
			envelope[0].Execution = job.Execution.Token;
			// The dependency's Gate is held across GetDependency and the submission, so the
			// dependency cannot complete and clear its handle in between.
			if (dependency is null)
				Invoke(job, in envelope[0], reflection, default, schedule);
			else
				lock (dependency.Gate)
					Invoke(job, in envelope[0], reflection, dependency.GetDependency(binding), schedule);
			// Set only after Invoke returns, so the dependency now belongs to this job's graph.
			dependencyRetained = true;
			return job;
		}
		catch (Exception error)
		{
			if (job is null || !job.SubmissionStarted)
			{
				if (job is null)
					runtime.ReleaseNativeJob();
				else
					job.MarkCompleted();
				throw;
			}
			// A failed mode 0 submission is torn down at once and the original exception rethrown.
			if (schedule.Mode == 0)
			{
				job.MarkCompleted();
				throw;
			}
			// The native scheduler may already own the completion flag, so the
			// job is kept for Dispose to drain and release.
			dependencyRetained = true;
			job.SubmissionException = error;
			throw new NativeJobSchedulingException(job, error);
		}
	}

	private static void Invoke<T>(NativeJob job, in T payload, nint reflection, NativeJobHandle dependency, in NativeJobSchedule schedule)
		where T : struct
	{
		// Reference-bearing payloads go through the cached projection delegate; all others are
		// pinned and submitted directly.
		if (System.Runtime.CompilerServices.RuntimeHelpers.IsReferenceOrContainsReferences<T>())
			ProjectedInvocation<T>.Invoke(job, in payload, reflection, dependency, schedule);
		else
			InvokeReferenceFree(job, in payload, reflection, dependency, schedule);
	}

	/// <summary>
	/// Rejects any submit or wait made from inside a managed job callback. The submission paths
	/// here and NativeJob's waits call this first.
	/// </summary>
	internal static void RequireOutsideCallback()
	{
		if (NativeJobCallback.IsInvoking)
			throw new InvalidOperationException("Do not submit or wait for native jobs from a managed job callback.");
	}

	/// <summary>
	/// Runs a ReadOnly parallel-for over a Unity TransformAccessArray
	/// synchronously and waits for it to complete.
	/// </summary>
	public static void RunParallelForTransformReadOnly<T, TTransforms>(NativeJobRegistration registration, in T payload, in TTransforms transforms)
		where T : struct
		where TTransforms : struct
	{
		// Mode 0 makes CreateTransformSchedule use the transform count as the batch size, so all
		// transforms run as one batch.
		var schedule = CreateTransformSchedule(registration, in transforms, readOnly: true, 0, 0);
		using var job = Submit(registration, in payload, null, schedule);
		job.Complete();
	}

	/// <summary>Submits a writable parallel-for over a Unity TransformAccessArray.</summary>
	public static NativeJob ScheduleParallelForTransform<T, TTransforms>(NativeJobRegistration registration, in T payload, in TTransforms transforms, NativeJob? dependency = null)
		where T : struct
		where TTransforms : struct
	{
		var schedule = CreateTransformSchedule(registration, in transforms, false, 1, 0);
		return Submit(registration, in payload, dependency, schedule);
	}

	/// <summary>Submits a batched ReadOnly parallel-for over a Unity TransformAccessArray.</summary>
	public static NativeJob ScheduleParallelForTransformReadOnly<T, TTransforms>(NativeJobRegistration registration, in T payload, in TTransforms transforms, int batchSize, NativeJob? dependency = null)
		where T : struct
		where TTransforms : struct
	{
		if (batchSize < 1)
			throw new ArgumentOutOfRangeException(nameof(batchSize));
		var schedule = CreateTransformSchedule(registration, in transforms, true, 1, batchSize);
		return Submit(registration, in payload, dependency, schedule);
	}

	/// <summary>Raw-handle version of ScheduleParallelForTransform.</summary>
	public static THandle ScheduleParallelForTransformWithHandle<T, TTransforms, THandle>(NativeJobRegistration registration, in T payload, in TTransforms transforms, THandle dependency)
		where T : struct
		where TTransforms : struct
		where THandle : struct
	{
		var schedule = CreateTransformSchedule(registration, in transforms, false, 1, 0);
		return SubmitWithHandle(registration, in payload, dependency, schedule);
	}

	/// <summary>Reference-free raw-handle version of ScheduleParallelForTransformReadOnly.</summary>
	public static THandle ScheduleParallelForTransformReadOnlyWithHandle<T, TTransforms, THandle>(NativeJobRegistration registration, in T payload, in TTransforms transforms, int batchSize, THandle dependency)
		where T : struct
		where TTransforms : struct
		where THandle : struct
	{
		if (batchSize < 1)
			throw new ArgumentOutOfRangeException(nameof(batchSize));
		var schedule = CreateTransformSchedule(registration, in transforms, true, 1, batchSize);
		return SubmitWithHandle(registration, in payload, dependency, schedule);
	}

	private static NativeJobSchedule CreateTransformSchedule<TTransforms>(NativeJobRegistration registration, in TTransforms transforms, bool readOnly, int mode, int batchSize)
		where TTransforms : struct
	{
		ArgumentNullException.ThrowIfNull(registration);
		RequireOutsideCallback();
		var runtime = registration.Runtime;
		// The runtime's job gate is held while the transform array is read from the struct and,
		// for mode 0, measured.
		lock (runtime.NativeJobGate)
		{
			var binding = NativeJobBindings.Get(runtime);
			var transformArray = binding.ReadTransformAccess(in transforms);
			if (mode == 0)
				batchSize = binding.GetTransformLength(transformArray);
			// The native transform array pointer is carried as AdditionalData.
			return new NativeJobSchedule(readOnly ? NativeJobScheduleKind.TransformReadOnly : NativeJobScheduleKind.Transform, mode, batchSize: batchSize, additionalData: transformArray);
		}
	}
}

/// <summary>
/// Immutable bundle of what a submission needs besides the payload and dependency. Kind, Mode,
/// Length and BatchSize set the native scheduling shape. The two pointer fields carry list,
/// particle or transform data, depending on the Kind.
/// </summary>
internal readonly struct NativeJobSchedule
{
	internal NativeJobSchedule(NativeJobScheduleKind kind, int mode, int length = 0, int batchSize = 0, nint additionalData = default, nint safetyHandleData = default)
	{
		Kind = kind;
		Mode = mode;
		Length = length;
		BatchSize = batchSize;
		AdditionalData = additionalData;
		SafetyHandleData = safetyHandleData;
	}

	internal readonly NativeJobScheduleKind Kind;
	internal readonly int Mode;
	internal readonly int Length;
	internal readonly int BatchSize;
	internal readonly nint AdditionalData;
	internal readonly nint SafetyHandleData;
}

/*
 * Exercises the native job layer without a live game: registration, callback validation,
 * scheduling, handle capture, payload mirroring, array memory and shared statics. Most tests
 * assert that argument checks fire before anything reaches the runtime. Assert.Throws matches the
 * exact exception type, so ArgumentNullException versus ArgumentOutOfRangeException shows which
 * check fired. Calls that do reach native code fail with DllNotFoundException here, and the tests
 * then confirm that the runtime hold taken for the call was given back. The structs and delegate
 * shapes declared here are the inputs those checks accept or refuse.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.Injection;
using Xunit;

namespace Tests;

public class JobTests
{
    internal struct Payload
    {
        public int Count;
        public long Sum;
    }

    /// <summary>
    /// Passed by ref as the fourth job argument; a default instance is what Capture sees when there
    /// are no handles in it.
    /// </summary>
    internal struct JobRanges
    {
        public int BatchSize, NumJobs, TotalIterationCount, NumPhases;
        public nint StartEndIndex, PhaseData;
    }

    /// <summary>
    /// Holds a NativeArray, so the payload plan replaces that field with a container payload in a
    /// generated mirror struct.
    /// </summary>
    internal struct WithContainer
    {
        public int Count;
        public Unity.Collections.NativeArray<float> Samples;
    }

    /// <summary>
    /// Nests WithContainer, so its mirror must embed the inner mirror type rather than the original
    /// struct.
    /// </summary>
    internal struct Nested
    {
        public WithContainer Inner;
        public byte Flag;
    }

    /// <summary>
    /// A string field is a managed reference, which payload planning refuses and registration
    /// rejects as a user type.
    /// </summary>
    internal struct WithText
    {
        public string Text;
    }

    /// <summary>
    /// The job shape ValidateSignature accepts: ref payload, two native-sized ints, ref ranges and
    /// an int index.
    /// </summary>
    internal delegate void Job<T>(ref T payload, nint additional, nint patches, ref JobRanges ranges, int index);
    /// <summary>
    /// Same shape but with an int payload, refused because the payload must be a composite struct.
    /// </summary>
    internal delegate void PrimitiveJob(ref int payload, nint additional, nint patches, ref JobRanges ranges, int index);
    /// <summary>
    /// Takes the payload as out rather than ref, which the signature check refuses.
    /// </summary>
    internal delegate void OutJob(out Payload payload, nint additional, nint patches, ref JobRanges ranges, int index);

    /// <summary>
    /// Shared valid callback, also used as the callback inside the RegistrationKey instances built
    /// below.
    /// </summary>
    private static readonly Job<Payload> Execute = (ref Payload payload, nint additional, nint patches, ref JobRanges ranges, int index) => payload.Count++;

    [Fact]
    public void RegistrationChecksTheCallbackThenNeedsAStartedRuntime()
    {
        Host.Start(new Version(2022, 2, 16));

        Assert.Throws<ArgumentNullException>(() => NativeJobRegistration.GetOrCreate(null!));
        // A kind value outside the defined ones is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => NativeJobRegistration.GetOrCreate(Execute, (NativeJobCallbackKind)2));
        // An Animation callback whose user type holds a reference is refused as an argument.
        Assert.Throws<ArgumentException>(() => NativeJobRegistration.GetOrCreate(Execute, NativeJobCallbackKind.Animation, typeof(WithText)));
        // With every argument valid, the call gets as far as the runtime check, which throws
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => NativeJobRegistration.GetOrCreate(Execute));
    }

    [Fact]
    public void CallbacksNeedTheJobShapeAndAComposite()
    {
        // A valid shape yields the delegate's Invoke method, whose parameters later calls inspect.
        Assert.Equal("Invoke", NativeJobCallback.ValidateSignature(typeof(Job<Payload>)).Name);
        Assert.Throws<ArgumentException>(() => NativeJobCallback.ValidateSignature(typeof(Action)));
        Assert.Throws<ArgumentException>(() => NativeJobCallback.ValidateSignature(typeof(PrimitiveJob)));
        Assert.Throws<ArgumentException>(() => NativeJobCallback.ValidateSignature(typeof(OutJob)));
        // An open generic delegate type is refused; only a closed Job<T> names a concrete payload.
        Assert.Throws<ArgumentException>(() => NativeJobCallback.ValidateSignature(typeof(Job<>)));
        Assert.Throws<ArgumentOutOfRangeException>(() => NativeJobCallback.ValidateKind((NativeJobCallbackKind)2));

        Host.Start(new Version(2022, 2, 16));
        // A valid callback reaches the payload's native registration, which refuses this host.
        Assert.Throws<NotSupportedException>(() => NativeJobCallback.Create(Execute));
    }

    [Fact]
    public void TheFirstRecordedFailureWins()
    {
        var failure = new NativeJobCallback.FailureState();
        var first = new InvalidOperationException("first");
        // Record keeps only the first exception and drops later ones; ThrowIfFailed rethrows that
        // same instance, not a wrapper.
        failure.Record(first);
        failure.Record(new ArgumentException("second"));

        Assert.Same(first, failure.FirstException);
        Assert.Same(first, Assert.Throws<InvalidOperationException>(failure.ThrowIfFailed));
    }

    [Fact]
    public void RegistrationKeysIgnoreAttributeOrderAndTreatEmptyAsNone()
    {
        // RegistrationKey is a private nested type, so keys are built through reflection with its
        // non-public constructor taking callback, kind, user type and attribute map.
        var keyType = typeof(NativeJobRegistration).GetNestedType("RegistrationKey", BindingFlags.NonPublic)!;
        object Key(Type? userType, IReadOnlyDictionary<Type, Type>? attributes) =>
            Activator.CreateInstance(keyType, BindingFlags.Instance | BindingFlags.NonPublic, null,
                [Execute, NativeJobCallbackKind.Scheduled, userType, attributes], null)!;
        var forward = new Dictionary<Type, Type> { [typeof(int)] = typeof(long), [typeof(byte)] = typeof(short) };
        var backward = new Dictionary<Type, Type> { [typeof(byte)] = typeof(short), [typeof(int)] = typeof(long) };

        // A null attribute map and an empty one name the same registration.
        Assert.Equal(Key(null, null), Key(null, new Dictionary<Type, Type>()));
        // Maps with the same pairs inserted in opposite order are equal and hash alike, so
        // insertion order never splits a registration.
        Assert.Equal(Key(null, forward), Key(null, backward));
        Assert.Equal(Key(null, forward).GetHashCode(), Key(null, backward).GetHashCode());
        // A map holding only one of the two pairs is a different key, and so is a different user
        // type.
        Assert.NotEqual(Key(null, forward), Key(null, new Dictionary<Type, Type> { [typeof(int)] = typeof(long) }));
        Assert.NotEqual(Key(null, null), Key(typeof(Payload), null));
    }

    [Fact]
    public void SchedulingChecksItsArgumentsBeforeTheRuntime()
    {
        var payload = new Payload();
        Assert.Throws<ArgumentNullException>(() => NativeJobScheduler.Schedule(null!, in payload));
        // The negative count is reported rather than the null callback, so the range check runs
        // before any callback check.
        Assert.Throws<ArgumentOutOfRangeException>(() => NativeJobScheduler.ScheduleFor(null!, in payload, -1));
        // A final 0 after an accepted 4 is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => NativeJobScheduler.ScheduleParallelFor(null!, in payload, 4, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => NativeJobScheduler.RunParallelFor(null!, in payload, -1));
        Assert.Throws<ArgumentNullException>(() => NativeJobScheduler.ScheduleParallelForDeferred(null!, in payload, 0, 1));
        // For the deferred form, a third argument of 0 is refused as null and 12 as invalid; with
        // 16, the final 0 is what gets reported as out of range.
        Assert.Throws<ArgumentException>(() => NativeJobScheduler.ScheduleParallelForDeferred(null!, in payload, 12, 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => NativeJobScheduler.ScheduleParallelForDeferred(null!, in payload, 16, 0));
        Assert.Throws<ArgumentNullException>(() => NativeJobScheduler.CombineDependencies(null!));
        // A null entry inside the array is refused, as well as a null array.
        Assert.Throws<ArgumentNullException>(() => NativeJobScheduler.CombineDependencies([null!]));
        // The particle and transform forms also check their counts and references before the
        // runtime.
        Assert.Throws<ArgumentOutOfRangeException>(() => NativeJobScheduler.ScheduleParticleSystemParallelFor(null!, in payload, null!, 0));
        Assert.Throws<ArgumentNullException>(() => NativeJobScheduler.ScheduleParticleSystem(null!, in payload, null!));
        Assert.Throws<ArgumentOutOfRangeException>(() => NativeJobScheduler.ScheduleParallelForTransformReadOnly(null!, in payload, 0L, 0));
        Assert.Throws<ArgumentNullException>(() => NativeJobScheduler.RunParallelForTransformReadOnly(null!, in payload, 0L));

        Host.Start(new Version(2022, 2, 16));
        // Combining nothing still binds the native scheduler, which refuses this host.
        Assert.Throws<NotSupportedException>(() => NativeJobScheduler.CombineDependencies());
    }

    [Fact]
    public void HandleCaptureChecksItsBufferAndFindsNothingUntracked()
    {
        // A negative count is out of range, and a non-zero count at address 0 is refused as null.
        Assert.Throws<ArgumentOutOfRangeException>(() => NativeJobHandles.CaptureBuffer(0, -1));
        Assert.Throws<ArgumentNullException>(() => NativeJobHandles.CaptureBuffer(0, 1));
        // Empty input captures nothing and returns null instead of an empty result.
        Assert.Null(NativeJobHandles.CaptureBuffer(0, 0));
        Assert.Null(NativeJobHandles.CaptureLocations(0, 0, 0));
        Assert.Null(NativeJobHandles.Capture(new JobRanges()));
        // No handle has been tracked, so the count stays 0.
        Assert.Equal(0, NativeJobHandles.TrackedHandleCount);
        Assert.Throws<ArgumentNullException>(() => NativeJobHandles.Export<JobRanges>(null!));
    }

    [Fact]
    public void PayloadsCrossAsThemselvesOrAsAContainerMirror()
    {
        // A payload without containers crosses as its own type, with no mirror.
        Assert.Same(typeof(Payload), NativeJobPayloadPlan.Get(typeof(Payload)).NativeType);
        Assert.Throws<NotSupportedException>(() => NativeJobPayloadPlan.Get(typeof(WithText)));
        // An array type is rejected as an argument rather than as unsupported content.
        Assert.Throws<ArgumentException>(() => NativeJobPayloadPlan.Get(typeof(int[])));

        // The mirror of Nested embeds the very mirror type built for WithContainer, so mirrors are
        // reused per source type rather than rebuilt.
        var mirror = NativeJobPayloadPlan.Get(typeof(Nested)).NativeType;
        var inner = mirror.GetField("Inner")!.FieldType;
        Assert.Same(NativeJobPayloadPlan.Get(typeof(WithContainer)).NativeType, inner);
        // Only the container field is replaced; the int keeps its type.
        Assert.Equal(typeof(NativeJobContainerPayload<Unity.Collections.NativeArray<float>>), inner.GetField("Samples")!.FieldType);
        Assert.Equal(typeof(int), inner.GetField("Count")!.FieldType);
        // The container payload holds no managed references, so the mirror is plain value storage
        // that ManagedValueLayout can measure, 32 bytes in all.
        Assert.False(RuntimeHelpers.IsReferenceOrContainsReferences<NativeJobContainerPayload<Unity.Collections.NativeArray<float>>>());
        Assert.Equal(8 + 16 + 8, ManagedValueLayout.Create(mirror).Size);
        // No native class has been created for Payload, so the lookup reports false.
        Assert.False(NativeJobPayloadPlan.TryGetNativeClass(typeof(Payload), out _));
    }

    [Fact]
    public void OnlyMirroredPayloadsGetAnAdaptedCallback()
    {
        var plain = NativeJobCallback.ValidateSignature(typeof(Job<Payload>));
        // A payload that needs no mirror gets the same delegate instance back, unwrapped.
        Assert.Same(Execute, NativeJobPayloadBridge.Adapt(Execute, plain, NativeJobPayloadPlan.Get(typeof(Payload))));

        Job<WithContainer> callback = (ref WithContainer payload, nint additional, nint patches, ref JobRanges ranges, int index) => { };
        var signature = NativeJobCallback.ValidateSignature(callback.GetType());
        var plan = NativeJobPayloadPlan.Get(typeof(WithContainer));
        // A mirrored payload gets a new delegate of valid job shape whose first parameter is ref
        // to the mirror type.
        var adapted = NativeJobPayloadBridge.Adapt(callback, signature, plan);
        var payload = NativeJobCallback.ValidateSignature(adapted.GetType()).GetParameters()[0].ParameterType;
        Assert.Same(plan.NativeType.MakeByRefType(), payload);
    }

    [Fact]
    public void NativeMemoryChecksArgumentsAndSkipsEmptyWork()
    {
        // Exception factory that the memory calls require; a null one is refused.
        Func<Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase, Exception> factory = _ => new Exception();
        // Payload measures 16 bytes at alignment 8: the int at 0, padding to 8, then the long at
        // 8.
        Assert.Equal((16, 8), NativeArrayMemory.GetElementLayout<Payload>());
        Assert.Throws<ArgumentNullException>(() => NativeArrayMemory.AllocateTracked(8, 8, 4, null!));
        // A negative first argument, a 3 in the second and a 1 in the third are each out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => NativeArrayMemory.AllocateTracked(-1, 8, 4, factory));
        Assert.Throws<ArgumentOutOfRangeException>(() => NativeArrayMemory.AllocateTracked(8, 3, 4, factory));
        Assert.Throws<ArgumentOutOfRangeException>(() => NativeArrayMemory.AllocateTracked(8, 8, 1, factory));
        // A non-zero first argument with 0 after it is out of range, while 0 with 4 is a no-op
        // below.
        Assert.Throws<ArgumentOutOfRangeException>(() => NativeArrayMemory.FreeTracked(1, 0, factory));
        Assert.Throws<ArgumentNullException>(() => NativeArrayMemory.Copy(0, 1, 4, factory));
        Assert.Throws<ArgumentNullException>(() => NativeArrayMemory.Clear(0, 4, factory));
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            NativeArrayMemory.CreateArrayView<float, Unity.Collections.NativeArray<float>>(0, 0, -1));
        // Nothing to do means no native call at all.
        NativeArrayMemory.FreeTracked(0, 4, factory);
        NativeArrayMemory.Copy(0, 0, 0, factory);
        NativeArrayMemory.Clear(0, 0, factory);
    }

    [Fact]
    public void NativeCallsHoldTheRuntimeAndGiveTheHoldBackOnRefusal()
    {
        var runtime = Host.Start(new Version(2022, 2, 16));
        // The hold blocks replacing the runtime until it is released, and a release with no hold
        // outstanding throws.
        runtime.RetainNativeJob();
        Assert.Throws<InvalidOperationException>(() => Host.Start(new Version(2022, 2, 16)));
        runtime.ReleaseNativeJob();
        Assert.Throws<InvalidOperationException>(runtime.ReleaseNativeJob);

        // Both calls take a hold and then fail with DllNotFoundException, since the native library
        // cannot be loaded here.
        Assert.Throws<DllNotFoundException>(() => NativeArrayMemory.ReadNativeValue<Il2CppSystem.Object>(1, 16));
        Assert.Throws<DllNotFoundException>(() =>
            NativeArrayMemory.CreateArrayView<float, Unity.Collections.NativeArray<float>>(1, 1, 4));
        // Both refused calls released their hold, so the runtime can be replaced; the replaced
        // one takes no more native work.
        Host.Start(new Version(2022, 2, 16));
        Assert.Throws<InvalidOperationException>(runtime.RetainNativeJob);
    }

    [Fact]
    public void SharedMemoryHashesAndAlignmentsAreCheckedBeforeTheRuntime()
    {
        // The identity hash is deterministic; even an empty string maps to a fixed non-zero value,
        // and null is refused.
        Assert.Equal(4234415749695766298UL, NativeSharedMemory.HashContextIdentity("Job"));
        Assert.Equal(14695981039346656037UL, NativeSharedMemory.HashContextIdentity(""));
        Assert.Throws<ArgumentNullException>(() => NativeSharedMemory.HashContextIdentity(null!));
        // A type's managed context hash is the identity hash of its assembly-qualified name.
        Assert.Equal(NativeSharedMemory.HashContextIdentity(typeof(Payload).AssemblyQualifiedName!),
            NativeSharedMemory.GetManagedContextHash<Payload>());
        // A final 12 here and a final 6 for shared statics are out of range before any runtime
        // call.
        Assert.Throws<ArgumentOutOfRangeException>(() => NativeSharedMemory.GetOrCreate<long>(1, 0, 12));
        Assert.Throws<ArgumentOutOfRangeException>(() => NativeSharedMemory.CreateSharedStatic<Il2CppSystem.Object, long>(1, 0, 6));

        Host.Start(new Version(2022, 2, 16));
        // Alignment 0 becomes 4 and is accepted; the unstarted runtime is refused next.
        Assert.Throws<InvalidOperationException>(() => NativeSharedMemory.GetOrCreate<long>(1));
    }
}

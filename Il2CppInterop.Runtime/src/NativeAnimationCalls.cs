/*
 * Exposes Unity's native animation, playable and animation-stream calls to managed code. Each
 * public entry point first checks its arguments and opens a CallLease. It then fetches a lazily
 * built binding of NativeAnimationCall objects under Gate, packs its arguments into a stackalloc
 * pointer array, invokes the call and converts any reported IL2CPP exception through the caller's
 * factory. The core Binding is built first and records the runtime and domain it was built for.
 * BulkBinding and StreamBinding are created only after GetBinding succeeds. Boxed scalar results
 * are unboxed by ReadValue after a class check, and job payloads go through per-type codecs that
 * verify the playable's job class.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.Startup;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.Injection;

public static partial class NativeAnimationCalls {
    /// <summary>
    /// Public counterpart of the six bulk operations, listed in the same order as the private
    /// BulkOperation members.
    /// </summary>
    public enum BulkArrayOperation {
        ReadSceneInts,
        ReadSceneFloats,
        ReadStreamInts,
        ReadStreamFloats,
        WriteStreamInts,
        WriteStreamFloats,
    }

    /// <summary>
    /// Also used as the index into BulkBinding's six-slot call cache, so the member order and count
    /// must stay in step with that array and with the name switch in BulkBinding.Get.
    /// </summary>
    private enum BulkOperation {
        ReadSceneInts,
        ReadSceneFloats,
        ReadStreamInts,
        ReadStreamFloats,
        WriteStreamInts,
        WriteStreamFloats,
    }

    /// <summary>
    /// One lock guards lazy creation of all three bindings and the per-operation call slots inside
    /// BulkBinding and StreamBinding.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// The three bindings are created on first use and never cleared; binding holds the runtime and
    /// domain it was built for, which GetBinding checks on every later lease.
    /// </summary>
    private static BulkBinding? bulk;
    private static Binding? binding;
    private static StreamBinding? streams;

    /// <summary>
    /// Read operations always pass false for the mask flag; their calling description in
    /// BulkBinding.Get lists only four parameters.
    /// </summary>
    public static void ReadSceneInts(nint stream, nint handles, nint buffer, int count, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        InvokeBulk(BulkOperation.ReadSceneInts, stream, handles, buffer, count, false, exceptionFactory);

    public static void ReadSceneFloats(nint stream, nint handles, nint buffer, int count, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        InvokeBulk(BulkOperation.ReadSceneFloats, stream, handles, buffer, count, false, exceptionFactory);

    public static void ReadStreamInts(nint stream, nint handles, nint buffer, int count, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        InvokeBulk(BulkOperation.ReadStreamInts, stream, handles, buffer, count, false, exceptionFactory);

    public static void ReadStreamFloats(nint stream, nint handles, nint buffer, int count, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        InvokeBulk(BulkOperation.ReadStreamFloats, stream, handles, buffer, count, false, exceptionFactory);

    public static void WriteStreamInts(nint stream, nint handles, nint buffer, int count, bool useMask, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        InvokeBulk(BulkOperation.WriteStreamInts, stream, handles, buffer, count, useMask, exceptionFactory);

    public static void WriteStreamFloats(nint stream, nint handles, nint buffer, int count, bool useMask, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        InvokeBulk(BulkOperation.WriteStreamFloats, stream, handles, buffer, count, useMask, exceptionFactory);

    /// <summary>
    /// Shared body of the six bulk calls. stream is passed as the raw address of a native
    /// AnimationStream, while handles, buffer, count and useMask are passed as addresses of these
    /// locals. This matches the Pointer=true entry and the by-value entries of the calling list
    /// built in BulkBinding.Get.
    /// </summary>
    private static unsafe void InvokeBulk(BulkOperation operation, nint stream, nint handles, nint buffer, int count, bool useMask, Func<Il2CppObjectBase, Exception> exceptionFactory) {
        ArgumentNullException.ThrowIfNull(exceptionFactory);
        RequireAddress(stream);
        if (count < 0)
            throw new ArgumentOutOfRangeException(nameof(count));
        // Only a positive count requires both arrays; with count zero, null handles and buffer are
        // accepted, while a count of 3 with either pointer zero throws.
        if (count != 0) {
            if (handles == IntPtr.Zero)
                throw new ArgumentNullException(nameof(handles));
            if (buffer == IntPtr.Zero)
                throw new ArgumentNullException(nameof(buffer));
        }

        // The lease keeps the native job retained and this thread attached until the using scope
        // ends, which is after RaiseException has run.
        using var lease = new CallLease();
        var call = GetBulkBinding(lease).Get(operation);
        // These pointers refer to locals of this frame, so the array is valid only for the
        // duration of this call.
        void** arguments = stackalloc void*[] {
            (void*)stream, &handles, &buffer, &count, &useMask
        };
        // The return value is ignored because every bulk call is declared with a Void result
        // class.
        call.Invoke(arguments, out var error);
        RaiseException(error, exceptionFactory);
    }

    /// <summary>
    /// GetBinding runs first so that a replaced runtime or domain throws before the cached bulk
    /// binding is reused.
    /// </summary>
    private static BulkBinding GetBulkBinding(CallLease lease) {
        GetBinding(lease);
        lock (Gate) return bulk ??= new BulkBinding();
    }

    /// <summary>
    /// Holds one lazily created native call per bulk operation, each declared against the native
    /// AnimationStream class, whose layout is checked once when the binding is constructed.
    /// </summary>
    private sealed class BulkBinding {
        private readonly NativeAnimationCall[] calls = new NativeAnimationCall[6];
        private readonly nint stream;

        internal BulkBinding() {
            stream = IL2CPP.GetIl2CppClass("UnityEngine.AnimationModule.dll", "UnityEngine.Animations", "AnimationStream");
            nint reference = Il2CppClassPointerStore<nint>.NativeClassPtr;
            // 56 bytes: a uint version at offset 0, then six pointer-sized fields at 8, 16, 24,
            // 32, 40 and 48, so 8 + 6 × 8 = 56; the IL2CPP class of nint stands for each pointer
            // field.
            NativeJobBindings.ValidateLayout(stream, 56,
                ("m_AnimatorBindingsVersion", 0, Il2CppClassPointerStore<uint>.NativeClassPtr),
                ("constant", 8, reference),
                ("input", 16, reference),
                ("output", 24, reference),
                ("workspace", 32, reference),
                ("inputStreamAccessor", 40, reference),
                ("animationHandleBinder", 48, reference));
        }

        /// <summary>
        /// Returns the cached call or builds it under Gate, so concurrent callers asking for the
        /// same operation receive the same instance.
        /// </summary>
        internal NativeAnimationCall Get(BulkOperation operation) {
            lock (Gate) {
                if (calls[(int)operation] is { } existing) return existing;
                string method = operation switch {
                    BulkOperation.ReadSceneInts => "AnimationSceneHandleUtility::ReadSceneIntsInternal",
                    BulkOperation.ReadSceneFloats => "AnimationSceneHandleUtility::ReadSceneFloatsInternal",
                    BulkOperation.ReadStreamInts => "AnimationStreamHandleUtility::ReadStreamIntsInternal",
                    BulkOperation.ReadStreamFloats => "AnimationStreamHandleUtility::ReadStreamFloatsInternal",
                    BulkOperation.WriteStreamInts => "AnimationStreamHandleUtility::WriteStreamIntsInternal",
                    BulkOperation.WriteStreamFloats => "AnimationStreamHandleUtility::WriteStreamFloatsInternal",
                    _ => throw new ArgumentOutOfRangeException(nameof(operation)),
                };
                nint reference = Il2CppClassPointerStore<nint>.NativeClassPtr;
                nint integer = Il2CppClassPointerStore<int>.NativeClassPtr;
                // Only the two write operations take the trailing bool mask, so they get a
                // five-entry calling list and the IntBool signature; the four reads get four
                // entries.
                bool masked = operation is BulkOperation.WriteStreamInts or BulkOperation.WriteStreamFloats;
                // The stream entry is marked Pointer=true because InvokeBulk passes the stream's
                // own address; the other entries are values whose addresses InvokeBulk supplies.
                var calling = masked ? new (nint Type, bool Pointer)[] {
                    (stream, true), (reference, false), (reference, false), (integer, false), (Il2CppClassPointerStore<bool>.NativeClassPtr, false),
                } : new (nint Type, bool Pointer)[] { (stream, true), (reference, false), (reference, false), (integer, false) };
                // The name is qualified with the namespace, e.g.
                // UnityEngine.Animations.AnimationStreamHandleUtility::WriteStreamFloatsInternal,
                // and the result class is Void.
                var created = new NativeAnimationCall("UnityEngine.Animations." + method, stream,
                    masked ? NativeAnimationCall.Signature.VoidReferencePointersIntBool : NativeAnimationCall.Signature.VoidReferencePointersInt,
                    Il2CppClassPointerStore<Il2CppSystem.Void>.NativeClassPtr, calling);
                calls[(int)operation] = created;
                return created;
            }
        }
    }

    /// <summary>
    /// Checks once per stream and handle type pair that the CLR structs match the expected native
    /// layouts and records whether the handle is a scene handle. Because the check runs in a static
    /// initializer, a failure surfaces as a TypeInitializationException on that use and on every
    /// later use of the same pair.
    /// </summary>
    private static class BulkArrayShape<TStream, THandle>
        where TStream : struct
        where THandle : struct {
        private static bool Validate() {
            RequireBulkValueLayout<TStream>("UnityEngine.Animations.AnimationStream", 56, 8,
                ("m_AnimatorBindingsVersion", 0, typeof(uint)),
                ("constant", 8, typeof(nint)),
                ("input", 16, typeof(nint)),
                ("output", 24, typeof(nint)),
                ("workspace", 32, typeof(nint)),
                ("inputStreamAccessor", 40, typeof(nint)),
                ("animationHandleBinder", 48, typeof(nint)));
            // Both types must come from the same loaded assembly, so a stream and handle from two
            // different copies of AnimationModule are rejected.
            if (typeof(THandle).Assembly != typeof(TStream).Assembly)
                throw new NotSupportedException("Bulk animation stream and handles must belong to the same CLR AnimationModule.");
            // Any handle type not named PropertySceneHandle is checked against the
            // PropertyStreamHandle contract, so an unrelated struct fails that check instead of
            // being accepted.
            bool scene = typeof(THandle).FullName == "UnityEngine.Animations.PropertySceneHandle";
            if (scene) {
                // 8 bytes: a uint valid flag at 0 and an int handleIndex at 4, with 4-byte
                // alignment.
                RequireBulkValueLayout<THandle>("UnityEngine.Animations.PropertySceneHandle", 8, 4,
                    ("valid", 0, typeof(uint)),
                    ("handleIndex", 4, typeof(int)));
            } else {
                // 16 bytes: four 4-byte fields at offsets 0, 4, 8 and 12, with 4-byte alignment.
                RequireBulkValueLayout<THandle>("UnityEngine.Animations.PropertyStreamHandle", 16, 4,
                    ("m_AnimatorBindingsVersion", 0, typeof(uint)),
                    ("handleIndex", 4, typeof(int)),
                    ("valueArrayIndex", 8, typeof(int)),
                    ("bindType", 12, typeof(int)));
            }
            return scene;
        }

        internal static readonly bool IsScene = Validate();
    }

    /// <summary>
    /// Rejects anything other than the exact named, non-generic struct from
    /// UnityEngine.AnimationModule. The struct must be unmanaged, use sequential or explicit layout
    /// and have the given Unsafe.SizeOf. ManagedValueLayout must then report the same size,
    /// alignment and field count, and each field must match by name, offset and type in the order
    /// that ManagedValueLayout lists them.
    /// </summary>
    private static void RequireBulkValueLayout<T>(string name, int size, int alignment, params (string Name, int Offset, Type Type)[] fields) where T : struct {
        Type type = typeof(T);
        // IntPtr.Size must be 8 because the expected offsets assume 8-byte pointer fields.
        if (IntPtr.Size != 8 || type.FullName != name || type.Assembly.GetName().Name != "UnityEngine.AnimationModule" ||
            type.IsGenericType || !(type.IsLayoutSequential || type.IsExplicitLayout) || RuntimeHelpers.IsReferenceOrContainsReferences<T>() ||
            Unsafe.SizeOf<T>() != size) {
            throw new NotSupportedException($"Bulk animation calls require the exact restored CLR layout of {name}.");
        }
        ManagedValueLayout layout = ManagedValueLayout.Create(type);
        if (layout.Size != size || layout.Alignment != alignment || layout.Fields.Count != fields.Length) {
            throw new NotSupportedException($"The CLR bulk animation value has an incompatible layout: {name}.");
        }
        // Fields are compared by position, so a reordered field fails even when every expected
        // name exists.
        for (int i = 0; i < fields.Length; i++) {
            ManagedValueFieldLayout actual = layout.Fields[i];
            (string expected, int offset, Type expectedType) = fields[i];
            if (actual.Field.Name != expected || actual.Offset != offset || actual.Field.FieldType != expectedType) {
                throw new NotSupportedException($"The CLR bulk animation field differs from its contract: {name}.{expected}.");
            }
        }
    }

    /// <summary>
    /// Accepts only a closed NativeArray`1 wrapper from UnityEngine.CoreModule whose element is int
    /// or float, and caches that element type. For example, NativeArray&lt;float&gt; yields
    /// typeof(float) and NativeArray&lt;double&gt; throws. As with BulkArrayShape, a failure
    /// surfaces from the static initializer.
    /// </summary>
    private static class BulkNumericArray<TArray> where TArray : Il2CppObjectBase {
        private static Type Validate() {
            Type type = typeof(TArray);
            if (!type.IsConstructedGenericType || type.ContainsGenericParameters || type.Assembly.GetName().Name != "UnityEngine.CoreModule" ||
                type.GetGenericTypeDefinition().FullName != "Unity.Collections.NativeArray`1") {
                throw new NotSupportedException("Bulk animation buffers must be exact native NativeArray<int> or NativeArray<float> wrappers.");
            }
            Type[] arguments = type.GetGenericArguments();
            if (arguments.Length != 1 || (arguments[0] != typeof(int) && arguments[0] != typeof(float))) {
                throw new NotSupportedException("Bulk animation buffers require an Int32 or Single element.");
            }
            return arguments[0];
        }

        internal static readonly Type Element = Validate();
    }

    /// <summary>
    /// Core binding created once per runtime and domain. It validates the PlayableGraph and
    /// PlayableHandle layouts, resolves Unity's main-thread check, and builds the three playable
    /// calls used by CreateHandle, GetJobData, GetJobType and the job-data helpers.
    /// </summary>
    private sealed class Binding {
        internal readonly Il2CppInteropRuntime Runtime;
        internal readonly nint Domain;
        internal readonly NativeAnimationCall Create;
        internal readonly NativeAnimationCall Data;
        internal readonly NativeAnimationCall Type;
        /// <summary>
        /// Method pointer for Object.CurrentThreadIsMainThread, invoked with no instance and no
        /// arguments; ReadValue&lt;bool&gt; reads its boxed result.
        /// </summary>
        internal readonly nint MainThread;

        internal Binding(Il2CppInteropRuntime runtime, nint domain) {
            Runtime = runtime;
            Domain = domain;
            nint graph = IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "UnityEngine.Playables", "PlayableGraph");
            nint handle = IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "UnityEngine.Playables", "PlayableHandle");
            nint script = IL2CPP.GetIl2CppClass("UnityEngine.AnimationModule.dll", "UnityEngine.Animations", "AnimationScriptPlayable");
            nint reference = Il2CppClassPointerStore<nint>.NativeClassPtr;
            nint version = Il2CppClassPointerStore<uint>.NativeClassPtr;
            // Both structs hold a pointer-sized handle at offset 0 and a uint version at offset 8,
            // for 16 bytes in total.
            NativeJobBindings.ValidateLayout(graph, 16, ("m_Handle", 0, reference), ("m_Version", 8, version));
            NativeJobBindings.ValidateLayout(handle, 16, ("m_Handle", 0, reference), ("m_Version", 8, version));
            nint @object = IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "UnityEngine", "Object");
            if (@object == IntPtr.Zero)
                throw new NotSupportedException("Native Unity Object is unavailable.");
            MainThread = NativeJobBindings.Resolve(@object, "CurrentThreadIsMainThread", Il2CppClassPointerStore<bool>.NativeClassPtr);
            // If a later call fails to build, the calls already built are disposed before
            // rethrowing; fields not yet assigned are still null, which the ?. calls skip.
            try {
                // The graph and handle are passed by their own addresses, and the reflection data
                // as the address of a pointer-sized local, as CreateHandle's argument array shows.
                Create = new("UnityEngine.Animations.AnimationScriptPlayable::CreateHandleInternal_Injected", script,
                    NativeAnimationCall.Signature.BoolReferencesPointer, Il2CppClassPointerStore<bool>.NativeClassPtr,
                    (graph, true), (handle, true), (reference, false));
                Data = new("UnityEngine.Playables.PlayableHandle::GetJobData_Injected", handle,
                    NativeAnimationCall.Signature.PointerReference, reference, (handle, true));
                Type = new("UnityEngine.Playables.PlayableHandle::GetJobType_Injected", handle,
                    NativeAnimationCall.Signature.ObjectReference, Il2CppClassPointerStore<Il2CppSystem.Type>.NativeClassPtr, (handle, true));
            }
            catch {
                Create?.Dispose();
                Data?.Dispose();
                Type?.Dispose();
                throw;
            }
        }
    }

    /// <summary>
    /// Scope of one native call. It retains the runtime's native job, captures the current IL2CPP
    /// domain and, only if this thread is not yet known to IL2CPP, attaches it. Dispose detaches
    /// only a thread that this lease attached, and always releases the retain. Every caller here
    /// holds it in a using declaration, so it is disposed exactly once.
    /// </summary>
    private readonly struct CallLease : IDisposable {
        internal readonly Il2CppInteropRuntime Runtime;
        internal readonly nint Domain;
        private readonly nint thread;

        public CallLease() {
            Runtime = Il2CppInteropRuntime.Instance;
            Domain = IntPtr.Zero;
            thread = IntPtr.Zero;
            // The retain happens before anything that can fail, and the catch releases it, so a
            // lease that fails to construct never leaves the count raised.
            Runtime.RetainNativeJob();
            try {
                Domain = IL2CPP.il2cpp_domain_get();
                if (Domain == IntPtr.Zero)
                    throw new InvalidOperationException("No active IL2CPP domain is available.");
                // A thread that is already attached leaves thread at zero, so Dispose does not
                // detach a thread the lease did not attach.
                if (IL2CPP.il2cpp_thread_current() == IntPtr.Zero) {
                    thread = IL2CPP.il2cpp_thread_attach(Domain);
                    if (thread == IntPtr.Zero)
                        throw new InvalidOperationException("Could not attach the animation call thread.");
                }
            }
            catch {
                Runtime.ReleaseNativeJob();
                throw;
            }
        }

        /// <summary>
        /// The release is in finally, so a failing detach still drops the retain.
        /// </summary>
        public void Dispose() {
            try {
                if (thread != IntPtr.Zero) IL2CPP.il2cpp_thread_detach(thread);
            }
            finally {
                Runtime.ReleaseNativeJob();
            }
        }
    }

    /// <summary>
    /// Both properties read their values straight from NativeAnimationOwnership, the tracker that
    /// CreateHandle uses for managed nodes.
    /// </summary>
    public static int ManagedNodeOwnerCount => NativeAnimationOwnership.OwnerCount;
    public static Exception? LifecycleException => NativeAnimationOwnership.FirstException;

    /// <summary>
    /// Creates a native AnimationScriptPlayable handle. When reflectionData matches a registered
    /// managed animation job, the call must run on Unity's main thread outside any job callback. In
    /// that case, ownership of the new handle is tracked around the native call.
    /// </summary>
    public static unsafe bool CreateHandle(nint graphAddress, nint handleAddress, nint reflectionData,
        Func<Il2CppObjectBase, Exception> exceptionFactory) {
        ArgumentNullException.ThrowIfNull(exceptionFactory);
        RequireAddress(graphAddress);
        RequireAddress(handleAddress);
        if (reflectionData == IntPtr.Zero)
            throw new ArgumentNullException(nameof(reflectionData));

        using var lease = new CallLease();
        var current = GetBinding(lease);
        var registration = NativeJobRegistration.FindAnimationRegistration(reflectionData);
        if (registration is not null) {
            var thrown = IntPtr.Zero;
            // The main-thread check is called as a parameterless static method; any exception it
            // throws comes back in thrown and is raised before its result is read.
            nint value = IL2CPP.il2cpp_runtime_invoke(current.MainThread, IntPtr.Zero, null, ref thrown);
            RaiseException(thrown, exceptionFactory);
            // Being off the main thread and being inside a job callback both lead to the same
            // error.
            if (!ReadValue<bool>(value) || NativeJobCallback.IsInvoking)
                throw new InvalidOperationException("Managed animation nodes must be created on Unity's main thread outside a job callback.");
        }
        // owner is null for unregistered reflection data, so every owner?. step below is skipped;
        // when present, it is disposed when the method leaves, including on an exception.
        using var owner = registration is null ? null : NativeAnimationOwnership.Prepare(registration, handleAddress);
        void** arguments = stackalloc void*[] { (void*)graphAddress, (void*)handleAddress, &reflectionData };
        nint result = current.Create.Invoke(arguments, out nint error);
        // ObserveCreate runs before RaiseException, so the owner sees the handle address even when
        // Unity reported an exception.
        owner?.ObserveCreate(handleAddress);
        RaiseException(error, exceptionFactory);
        bool created = ReadValue<bool>(result);
        // ConfirmResult runs only after the bool result has been read; if reading fails, the owner
        // is disposed without confirmation.
        owner?.ConfirmResult(created);
        return created;
    }

    /// <summary>
    /// Returns a playable's job data pointer, which the native call returns boxed and ReadValue
    /// copies out; unlike GetDataAddress, a zero pointer is returned rather than rejected.
    /// </summary>
    public static unsafe nint GetJobData(nint handleAddress, Func<Il2CppObjectBase, Exception> exceptionFactory) {
        ArgumentNullException.ThrowIfNull(exceptionFactory);
        RequireAddress(handleAddress);
        using var lease = new CallLease();
        void** arguments = stackalloc void*[] { (void*)handleAddress };
        nint result = GetBinding(lease).Data.Invoke(arguments, out nint error);
        RaiseException(error, exceptionFactory);
        return ReadValue<nint>(result);
    }

    /// <summary>
    /// Wraps the returned Type object; a zero pointer means the playable has no job type and yields
    /// null.
    /// </summary>
    public static unsafe Il2CppObjectBase? GetJobType(nint handleAddress, Func<Il2CppObjectBase, Exception> exceptionFactory) {
        ArgumentNullException.ThrowIfNull(exceptionFactory);
        RequireAddress(handleAddress);
        using var lease = new CallLease();
        void** arguments = stackalloc void*[] { (void*)handleAddress };
        nint value = GetBinding(lease).Type.Invoke(arguments, out nint error);
        RaiseException(error, exceptionFactory);
        return value == IntPtr.Zero ? null : new Il2CppObjectBase(value);
    }

    /// <summary>
    /// Does nothing for a zero error. Otherwise it wraps the IL2CPP exception object and throws
    /// whatever the factory builds from it, and a null from the factory becomes an
    /// InvalidOperationException. If the factory itself throws, that exception propagates instead.
    /// </summary>
    private static void RaiseException(nint error, Func<Il2CppObjectBase, Exception> exceptionFactory) {
        if (error == IntPtr.Zero) return;
        var exception = new Il2CppObjectBase(error);
        try {
            throw exceptionFactory(exception) ?? new InvalidOperationException("The native animation exception factory returned no exception.");
        }
        finally {
            // Keeps the wrapper reachable until the throw statement has completed.
            GC.KeepAlive(exception);
        }
    }

    /// <summary>
    /// Unboxes a value-type result returned by a native call. The object is held by a pinned GC
    /// handle while its class is compared with T's IL2CPP class and its payload is copied. For
    /// example, a boxed System.Boolean with T = bool yields the stored bool, while a boxed Int32
    /// with T = bool throws.
    /// </summary>
    private static unsafe T ReadValue<T>(nint result) where T : unmanaged {
        if (result == IntPtr.Zero)
            throw new InvalidOperationException("Unity returned no animation call result.");
        // The true argument requests a pinned handle, so the object cannot move between unboxing
        // and the copy.
        nint handle = IL2CPP.il2cpp_gchandle_new(result, true);
        if (handle == IntPtr.Zero)
            throw new InvalidOperationException("Could not retain the animation call result.");
        try {
            nint target = IL2CPP.il2cpp_gchandle_get_target(handle);
            if (target == IntPtr.Zero || IL2CPP.il2cpp_object_get_class(target) != Il2CppClassPointerStore<T>.NativeClassPtr)
                throw new InvalidOperationException("Unity returned an unexpected animation call result type.");
            nint box = IL2CPP.il2cpp_object_unbox(target);
            if (box == IntPtr.Zero)
                throw new InvalidOperationException("The animation call result has no storage.");
            // The value is copied out before the finally frees the handle, so the returned T no
            // longer refers to IL2CPP memory.
            return *(T*)box;
        }
        finally {
            IL2CPP.il2cpp_gchandle_free(handle);
        }
    }

    /// <summary>
    /// Builds the core binding on first use under Gate and ties it to that lease's runtime instance
    /// and domain. Any later lease with a different runtime object or domain pointer throws instead
    /// of reusing calls resolved against the old one.
    /// </summary>
    private static Binding GetBinding(CallLease lease) {
        lock (Gate) {
            if (binding is not null && (!ReferenceEquals(binding.Runtime, lease.Runtime) || binding.Domain != lease.Domain))
                throw new NotSupportedException("Animation call bindings cannot survive runtime or domain replacement.");
            return binding ??= new(lease.Runtime, lease.Domain);
        }
    }

    /// <summary>
    /// The exception names the parameter address, not the caller's own parameter name.
    /// </summary>
    private static void RequireAddress(nint address) {
        if (address == IntPtr.Zero) throw new ArgumentNullException(nameof(address));
    }

    /// <summary>
    /// Reads a playable's job payload as T. The order matters: the main-thread and callback checks
    /// come first, then the codec compares the playable's job class with T's, and only then does it
    /// read.
    /// </summary>
    public static T ReadJobData<T>(nint handleAddress, Func<Il2CppObjectBase, Exception> exceptionFactory) where T : struct {
        ArgumentNullException.ThrowIfNull(exceptionFactory);
        RequireAddress(handleAddress);
        using var lease = new CallLease();
        var current = GetBinding(lease);
        RequireDataAccess(current, exceptionFactory);
        // One codec is built per T; the first use throws from its static initializer if T is a
        // primitive or an enum.
        var codec = DataCodec<T>.Instance;
        codec.Validate(GetDataClass(current, handleAddress, exceptionFactory));
        return codec.Read(current, handleAddress, exceptionFactory);
    }

    /// <summary>
    /// Writes a job payload with the same checks, in the same order, as ReadJobData.
    /// </summary>
    public static void WriteJobData<T>(nint handleAddress, in T value, Func<Il2CppObjectBase, Exception> exceptionFactory) where T : struct {
        ArgumentNullException.ThrowIfNull(exceptionFactory);
        RequireAddress(handleAddress);
        using var lease = new CallLease();
        var current = GetBinding(lease);
        RequireDataAccess(current, exceptionFactory);
        var codec = DataCodec<T>.Instance;
        codec.Validate(GetDataClass(current, handleAddress, exceptionFactory));
        codec.Write(current, handleAddress, in value, exceptionFactory);
    }

    /// <summary>
    /// The callback check comes before the native call, so job callbacks are rejected even when
    /// they run on the main thread.
    /// </summary>
    private static unsafe void RequireDataAccess(Binding current, Func<Il2CppObjectBase, Exception> exceptionFactory) {
        if (NativeJobCallback.IsInvoking)
            throw new InvalidOperationException("Animation job data cannot be accessed from a job callback.");
        var thrown = IntPtr.Zero;
        nint value = IL2CPP.il2cpp_runtime_invoke(current.MainThread, IntPtr.Zero, null, ref thrown);
        RaiseException(thrown, exceptionFactory);
        if (!ReadValue<bool>(value))
            throw new InvalidOperationException("Animation job data must be accessed on Unity's main thread.");
    }

    /// <summary>
    /// Gets the job's System.Type from the playable and converts it to the IL2CPP class pointer
    /// that the codec validates; a playable without a job type throws instead of returning zero.
    /// </summary>
    private static unsafe nint GetDataClass(Binding current, nint handleAddress, Func<Il2CppObjectBase, Exception> exceptionFactory) {
        void** arguments = stackalloc void*[] { (void*)handleAddress };
        nint typeAddress = current.Type.Invoke(arguments, out nint thrown);
        RaiseException(thrown, exceptionFactory);
        if (typeAddress == IntPtr.Zero)
            throw new InvalidOperationException("The playable has no animation job type.");
        var type = new Il2CppObjectBase(typeAddress);
        try {
            nint klass = IL2CPP.il2cpp_class_from_system_type(type.Pointer);
            if (klass == IntPtr.Zero)
                throw new InvalidOperationException("The animation job type has no native class.");
            return klass;
        }
        finally {
            GC.KeepAlive(type);
        }
    }

    /// <summary>
    /// Same native call as GetJobData, but a zero payload address is an error here, so callers
    /// always receive a usable address.
    /// </summary>
    private static unsafe nint GetDataAddress(Binding current, nint handleAddress, Func<Il2CppObjectBase, Exception> exceptionFactory) {
        void** arguments = stackalloc void*[] { (void*)handleAddress };
        nint result = current.Data.Invoke(arguments, out nint thrown);
        RaiseException(thrown, exceptionFactory);
        nint address = ReadValue<nint>(result);
        if (address == IntPtr.Zero) throw new InvalidOperationException("The animation job has no native payload storage.");
        return address;
    }

    /// <summary>
    /// Strategy interface that lets DataCodec&lt;T&gt; choose a DataCodec&lt;T, TNative&gt; at run
    /// time while callers stay generic only in T.
    /// </summary>
    private interface IDataCodec<T> where T : struct {
        void Validate(nint klass);
        T Read(Binding current, nint handleAddress, Func<Il2CppObjectBase, Exception> exceptionFactory);
        void Write(Binding current, nint handleAddress, in T value, Func<Il2CppObjectBase, Exception> exceptionFactory);
    }

    /// <summary>
    /// Builds the codec for T once. Primitives and enums are rejected; otherwise
    /// NativeJobPayloadPlan supplies the native struct type, and the closed DataCodec&lt;T,
    /// TNative&gt; is created by reflection with non-public constructors allowed.
    /// </summary>
    private static class DataCodec<T> where T : struct {
        private static IDataCodec<T> Create() {
            if (typeof(T).IsPrimitive || typeof(T).IsEnum)
                throw new NotSupportedException("An animation job must be a composite value type.");
            var plan = NativeJobPayloadPlan.Get(typeof(T));
            return (IDataCodec<T>)Activator.CreateInstance(typeof(DataCodec<,>).MakeGenericType(typeof(T), plan.NativeType), true)!;
        }

        internal static readonly IDataCodec<T> Instance = Create();
    }

    private sealed partial class DataCodec<T, TNative> : IDataCodec<T>
        where T : struct
        where TNative : struct {
        /// <summary>
        /// Layout of the native struct, computed once per codec and used by both validation paths.
        /// </summary>
        private readonly ManagedValueLayout layout = ManagedValueLayout.Create(typeof(TNative));
        private readonly object gate = new();
        /// <summary>
        /// The last class pointers that passed validation, so repeated calls for the same job class
        /// skip the layout checks.
        /// </summary>
        private nint validatedProjection;
        private nint validatedNative;

        /// <summary>
        /// Accepts klass if it is the class ValueTypeInjector registered for TNative, or, when T is
        /// its own native form, T's existing IL2CPP class. Each accepted class is checked once
        /// against the layout and then remembered. Any other class means the playable holds a
        /// different job, and ArgumentException is thrown.
        /// </summary>
        public void Validate(nint klass) {
            lock (gate) {
                if (klass == validatedProjection || klass == validatedNative) return;
                nint projection = ValueTypeInjector.FindRegisteredDataType(typeof(TNative));
                if (projection != IntPtr.Zero && klass == projection) {
                    NativeValueLayoutContract.ValidateLayout(klass, layout);
                    validatedProjection = klass;
                    return;
                }
                // This path applies only when the plan kept T itself as the native type, and it
                // uses the check for an existing class layout.
                if (typeof(T) == typeof(TNative) && klass == Il2CppClassPointerStore<T>.NativeClassPtr) {
                    NativeValueLayoutContract.ValidateExistingLayout(klass, layout);
                    validatedNative = klass;
                    return;
                }
                throw new ArgumentException($"The playable does not contain animation job {typeof(T)}.");
            }
        }

        /// <summary>
        /// Explicit interface member that forwards to the codec's own Write overload with the same
        /// arguments.
        /// </summary>
        void IDataCodec<T>.Write(Binding current, nint handleAddress, in T value, Func<Il2CppObjectBase, Exception> exceptionFactory)
            => Write(current, handleAddress, in value, exceptionFactory);
    }

    /// <summary>
    /// Mutable holder pairing a managed value with its native counterpart; because it is a class,
    /// its fields can be passed by reference.
    /// </summary>
    private sealed class DataFrame<T, TNative> where T : struct where TNative : struct {
        internal T Value;
        internal TNative Native;
    }

    /// <summary>
    /// Used as the index into StreamBinding's fifteen-slot call cache; the switches in
    /// StreamBinding.Get and Describe must cover every member.
    /// </summary>
    private enum StreamOperation {
        CopyMotion,
        DeltaTime,
        IsHuman,
        GetVelocity,
        SetVelocity,
        GetAngularVelocity,
        SetAngularVelocity,
        RootPosition,
        RootRotation,
        InputCount,
        InputStream,
        InputWeight,
        HumanStream,
        ReadScene,
        WriteScene,
    }

    /// <summary>
    /// Builds AnimationStream calls lazily, after validating the AnimationStream,
    /// AnimationHumanStream, Vector3 and Quaternion layouts once when the binding is constructed.
    /// </summary>
    private sealed class StreamBinding {
        private readonly NativeAnimationCall[] calls = new NativeAnimationCall[15];
        private readonly nint stream;
        private readonly nint human;
        private readonly nint vector;
        private readonly nint quaternion;

        internal StreamBinding() {
            stream = IL2CPP.GetIl2CppClass("UnityEngine.AnimationModule.dll", "UnityEngine.Animations", "AnimationStream");
            human = IL2CPP.GetIl2CppClass("UnityEngine.AnimationModule.dll", "UnityEngine.Animations", "AnimationHumanStream");
            vector = IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "UnityEngine", "Vector3");
            quaternion = IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "UnityEngine", "Quaternion");
            nint reference = Il2CppClassPointerStore<nint>.NativeClassPtr;
            nint single = Il2CppClassPointerStore<float>.NativeClassPtr;
            NativeJobBindings.ValidateLayout(stream, 56,
                ("m_AnimatorBindingsVersion", 0, Il2CppClassPointerStore<uint>.NativeClassPtr),
                ("constant", 8, reference), ("input", 16, reference), ("output", 24, reference),
                ("workspace", 32, reference), ("inputStreamAccessor", 40, reference),
                ("animationHandleBinder", 48, reference));
            // AnimationHumanStream is a single pointer at offset 0, giving 8 bytes; Vector3 is
            // three floats (12 bytes) and Quaternion four floats (16 bytes), both 4-byte aligned.
            NativeJobBindings.ValidateLayout(human, 8, ("stream", 0, reference));
            NativeJobBindings.ValidateLayout(vector, 12, 4U,
                ("x", 0, single), ("y", 4, single), ("z", 8, single));
            NativeJobBindings.ValidateLayout(quaternion, 16, 4U,
                ("x", 0, single), ("y", 4, single), ("z", 8, single), ("w", 12, single));
        }

        /// <summary>
        /// Uses the same caching as BulkBinding.Get; each name becomes
        /// AnimationStream::&lt;name&gt;_Injected, e.g.
        /// UnityEngine.Animations.AnimationStream::GetDeltaTime_Injected.
        /// </summary>
        internal NativeAnimationCall Get(StreamOperation operation) {
            lock (Gate) {
                if (calls[(int)operation] is { } existing) return existing;
                string method = operation switch {
                    StreamOperation.CopyMotion => "CopyAnimationStreamMotionInternal",
                    StreamOperation.DeltaTime => "GetDeltaTime",
                    StreamOperation.IsHuman => "GetIsHumanStream",
                    StreamOperation.GetVelocity => "GetVelocity",
                    StreamOperation.SetVelocity => "SetVelocity",
                    StreamOperation.GetAngularVelocity => "GetAngularVelocity",
                    StreamOperation.SetAngularVelocity => "SetAngularVelocity",
                    StreamOperation.RootPosition => "GetRootMotionPosition",
                    StreamOperation.RootRotation => "GetRootMotionRotation",
                    StreamOperation.InputCount => "GetInputStreamCount",
                    StreamOperation.InputStream => "InternalGetInputStream",
                    StreamOperation.InputWeight => "InternalGetInputWeight",
                    StreamOperation.HumanStream => "GetHumanStream",
                    StreamOperation.ReadScene => "InternalReadSceneTransforms",
                    StreamOperation.WriteScene => "InternalWriteSceneTransforms",
                    _ => throw new ArgumentOutOfRangeException(nameof(operation)),
                };
                var (signature, result, calling) = Describe(operation);
                var created = new NativeAnimationCall("UnityEngine.Animations.AnimationStream::" + method + "_Injected",
                    stream, signature, result, calling);
                calls[(int)operation] = created;
                return created;
            }
        }

        /// <summary>
        /// Maps an operation to its signature, result class and parameter list. The first entry is
        /// always the stream passed by address. Vector3, Quaternion, human-stream and second-stream
        /// arguments are also passed by address, while the int index is passed by value.
        /// </summary>
        private (NativeAnimationCall.Signature Signature, nint Result, (nint Type, bool Pointer)[] Calling)
            Describe(StreamOperation operation) {
            nint integer = Il2CppClassPointerStore<int>.NativeClassPtr;
            nint single = Il2CppClassPointerStore<float>.NativeClassPtr;
            nint @void = Il2CppClassPointerStore<Il2CppSystem.Void>.NativeClassPtr;
            return operation switch {
                StreamOperation.DeltaTime => (NativeAnimationCall.Signature.FloatReference,
                    single, new[] { (stream, true) }),
                StreamOperation.IsHuman => (NativeAnimationCall.Signature.BoolReference,
                    Il2CppClassPointerStore<bool>.NativeClassPtr, new[] { (stream, true) }),
                StreamOperation.InputCount => (NativeAnimationCall.Signature.IntReference,
                    integer, new[] { (stream, true) }),
                StreamOperation.InputWeight => (NativeAnimationCall.Signature.FloatReferenceInt,
                    single, new[] { (stream, true), (integer, false) }),
                StreamOperation.InputStream => (NativeAnimationCall.Signature.VoidReferenceIntReference,
                    @void, new[] { (stream, true), (integer, false), (stream, true) }),
                StreamOperation.ReadScene or StreamOperation.WriteScene => (NativeAnimationCall.Signature.VoidReference,
                    @void, new[] { (stream, true) }),
                StreamOperation.CopyMotion => (NativeAnimationCall.Signature.VoidReferences,
                    @void, new[] { (stream, true), (stream, true) }),
                StreamOperation.HumanStream => (NativeAnimationCall.Signature.VoidReferences,
                    @void, new[] { (stream, true), (human, true) }),
                StreamOperation.RootRotation => (NativeAnimationCall.Signature.VoidReferences,
                    @void, new[] { (stream, true), (quaternion, true) }),
                StreamOperation.GetVelocity or StreamOperation.SetVelocity or
                    StreamOperation.GetAngularVelocity or StreamOperation.SetAngularVelocity or
                    StreamOperation.RootPosition => (NativeAnimationCall.Signature.VoidReferences,
                    @void, new[] { (stream, true), (vector, true) }),
                _ => throw new ArgumentOutOfRangeException(nameof(operation)),
            };
        }
    }

    /// <summary>
    /// These four return a boxed value that ReadStreamScalar unboxes; the index is zero except for
    /// the input weight.
    /// </summary>
    public static float GetStreamDeltaTime(nint stream, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        ReadStreamScalar<float>(StreamOperation.DeltaTime, stream, 0, exceptionFactory);

    public static bool GetStreamIsHuman(nint stream, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        ReadStreamScalar<bool>(StreamOperation.IsHuman, stream, 0, exceptionFactory);

    public static int GetStreamInputCount(nint stream, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        ReadStreamScalar<int>(StreamOperation.InputCount, stream, 0, exceptionFactory);

    public static float GetStreamInputWeight(nint stream, int index, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        ReadStreamScalar<float>(StreamOperation.InputWeight, stream, index, exceptionFactory);

    /// <summary>
    /// The second address must point to a struct of the type that Describe lists for the operation:
    /// a stream, Vector3, Quaternion or human stream.
    /// </summary>
    public static void CopyStreamMotion(nint stream, nint other, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        InvokeStreamVoid(StreamOperation.CopyMotion, stream, other, 0, exceptionFactory);

    public static void GetStreamVelocity(nint stream, nint output, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        InvokeStreamVoid(StreamOperation.GetVelocity, stream, output, 0, exceptionFactory);

    public static void SetStreamVelocity(nint stream, nint value, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        InvokeStreamVoid(StreamOperation.SetVelocity, stream, value, 0, exceptionFactory);

    public static void GetStreamAngularVelocity(nint stream, nint output, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        InvokeStreamVoid(StreamOperation.GetAngularVelocity, stream, output, 0, exceptionFactory);

    public static void SetStreamAngularVelocity(nint stream, nint value, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        InvokeStreamVoid(StreamOperation.SetAngularVelocity, stream, value, 0, exceptionFactory);

    public static void GetStreamRootMotionPosition(nint stream, nint output, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        InvokeStreamVoid(StreamOperation.RootPosition, stream, output, 0, exceptionFactory);

    public static void GetStreamRootMotionRotation(nint stream, nint output, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        InvokeStreamVoid(StreamOperation.RootRotation, stream, output, 0, exceptionFactory);

    public static void GetStreamHuman(nint stream, nint output, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        InvokeStreamVoid(StreamOperation.HumanStream, stream, output, 0, exceptionFactory);

    /// <summary>
    /// The index and output are placed in separate argument slots by InvokeStreamVoid.
    /// </summary>
    public static void GetStreamInput(nint stream, int index, nint output, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        InvokeStreamVoid(StreamOperation.InputStream, stream, output, index, exceptionFactory);

    /// <summary>
    /// Scene transform calls take only the stream; zero is passed for the unused address, and
    /// InvokeStreamVoid skips its address check.
    /// </summary>
    public static void ReadStreamSceneTransforms(nint stream, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        InvokeStreamVoid(StreamOperation.ReadScene, stream, IntPtr.Zero, 0, exceptionFactory);

    public static void WriteStreamSceneTransforms(nint stream, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        InvokeStreamVoid(StreamOperation.WriteScene, stream, IntPtr.Zero, 0, exceptionFactory);

    /// <summary>
    /// The index slot is always filled, but Describe lists a second parameter only for InputWeight.
    /// </summary>
    private static unsafe T ReadStreamScalar<T>(StreamOperation operation, nint stream, int index,
        Func<Il2CppObjectBase, Exception> exceptionFactory) where T : unmanaged {
        ArgumentNullException.ThrowIfNull(exceptionFactory);
        RequireAddress(stream);
        using var lease = new CallLease();
        var call = GetStreamBinding(lease).Get(operation);
        void** arguments = stackalloc void*[] { (void*)stream, &index };
        nint result = call.Invoke(arguments, out nint error);
        RaiseException(error, exceptionFactory);
        return ReadValue<T>(result);
    }

    private static unsafe void InvokeStreamVoid(StreamOperation operation, nint stream, nint other, int index,
        Func<Il2CppObjectBase, Exception> exceptionFactory) {
        ArgumentNullException.ThrowIfNull(exceptionFactory);
        RequireAddress(stream);
        if (operation is not StreamOperation.ReadScene and not StreamOperation.WriteScene) RequireAddress(other);
        using var lease = new CallLease();
        var call = GetStreamBinding(lease).Get(operation);
        // Three slots cover the longest parameter list, InputStream's; other operations leave the
        // third slot null.
        void** arguments = stackalloc void*[3];
        arguments[0] = (void*)stream;
        // InputStream places the index's address in the second slot and the output stream in the
        // third, matching its (stream, int, stream) description.
        if (operation == StreamOperation.InputStream) {
            arguments[1] = &index;
            arguments[2] = (void*)other;
        } else {
            arguments[1] = (void*)other;
            arguments[2] = null;
        }
        call.Invoke(arguments, out nint error);
        RaiseException(error, exceptionFactory);
    }

    /// <summary>
    /// As with GetBulkBinding, the core binding check runs first so that a replaced runtime or
    /// domain throws before the cached stream binding is reused.
    /// </summary>
    private static StreamBinding GetStreamBinding(CallLease lease) {
        GetBinding(lease);
        lock (Gate) return streams ??= new StreamBinding();
    }
}

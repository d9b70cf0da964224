/*
 * Binds Unity's native job scheduling entry points inside an IL2CPP process and calls them through
 * il2cpp_runtime_invoke. Get builds one cached instance per runtime and domain; its constructor
 * checks the native JobHandle and JobScheduleParameters layouts against the managed structs and
 * resolves the core schedule, complete, completion-query and combine methods. Transform,
 * deferred-count and particle methods are resolved lazily on first use under the same static lock.
 * Every call into IL2CPP first creates a NativeThread, which confirms that the bound runtime and
 * domain are still current and attaches the calling thread if needed.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Startup;

namespace Il2CppInterop.Runtime.Injection;

internal sealed class NativeJobBindings
{
    /// <summary>
    /// Single lock shared by Get and by every lazy resolver, so creating the cache and each first
    /// resolution never run concurrently.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Process-wide instance. Once set, it is returned only while the same runtime object and
    /// domain pointer are current; otherwise Get throws instead of rebuilding it.
    /// </summary>
    private static NativeJobBindings? cached;

    /// <summary>
    /// Method info pointers resolved in the constructor, plus the domain the bindings were created
    /// in; none of these change after construction.
    /// </summary>
    private readonly nint domain, schedule, parallel, complete, isCompleted, combine;
    /// <summary>
    /// Lazily resolved and published with Volatile.Write inside Gate; null here, like 0 in
    /// deferredParallel, means not yet resolved.
    /// </summary>
    private TransformMethods? transformMethods;
    private nint deferredParallel;
    private ParticleMethods? particleMethods;
    internal Il2CppInteropRuntime Runtime { get; }

    /// <summary>
    /// Must run on a thread attached to IL2CPP, which Get arranges. It throws NotSupportedException
    /// if either Unity class is missing or a native layout differs from the managed struct, so no
    /// method pointer is stored for a mismatched build.
    /// </summary>
    private unsafe NativeJobBindings(Il2CppInteropRuntime runtime, nint domain)
    {
        Runtime = runtime;
        this.domain = domain;
        var jobs = IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "Unity.Jobs.LowLevel.Unsafe", "JobsUtility");
        var handleClass = IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "Unity.Jobs", "JobHandle");
        if (jobs == 0 || handleClass == 0) throw new NotSupportedException("Native Unity job scheduler types are unavailable.");
        // The class is initialized before its nested type and method list are queried.
        InjectorHelpers.InitializeClass((Il2CppClass*)jobs);
        var parameters = IL2CPP.GetIl2CppNestedType(jobs, "JobScheduleParameters");
        // JobHandle must be 16 bytes with 8-byte alignment: a ulong jobGroup at 0 and an int
        // version at 8. This matches NativeJobHandle, so its address can be handed to native code
        // as is.
        ValidateLayout(handleClass, sizeof(NativeJobHandle), ("jobGroup", 0, Il2CppClassPointerStore<ulong>.NativeClassPtr), ("version", 8, Il2CppClassPointerStore<int>.NativeClassPtr));
        // JobScheduleParameters gets the same check: the dependency handle at 0, ScheduleMode at
        // 16, then two pointer-sized fields at 24 and 32.
        ValidateLayout(parameters, sizeof(NativeJobScheduleParameters), ("Dependency", 0, handleClass), ("ScheduleMode", 16, Il2CppClassPointerStore<int>.NativeClassPtr), ("ReflectionData", 24, Il2CppClassPointerStore<nint>.NativeClassPtr), ("JobDataPtr", 32, Il2CppClassPointerStore<nint>.NativeClassPtr));
        var intClass = Il2CppClassPointerStore<int>.NativeClassPtr;
        // A result class of 0 asks for a void return. Each tuple gives a parameter class and
        // whether it is passed by reference; here the shape is (ref parameters, ref handle).
        schedule = Resolve(jobs, "Schedule_Injected", 0, (parameters, true), (handleClass, true));
        parallel = Resolve(jobs, "ScheduleParallelFor_Injected", 0, (parameters, true), (intClass, false), (intClass, false), (handleClass, true));
        complete = Resolve(handleClass, "ScheduleBatchedJobsAndComplete", 0, (handleClass, true));
        isCompleted = Resolve(handleClass, "ScheduleBatchedJobsAndIsCompleted",
            Il2CppClassPointerStore<bool>.NativeClassPtr, (handleClass, true));
        // A parameter class of 0 means a plain by-value void*, which later receives the raw
        // address of a pinned handle array.
        combine = Resolve(handleClass, "CombineDependenciesInternalPtr_Injected", 0, (0, false), (intClass, false), (handleClass, true));
    }

    internal static NativeJobBindings Get(Il2CppInteropRuntime runtime)
    {
        // Rejects every platform other than Windows x64 and every Unity version other than exactly
        // 2022.2.16, because the layouts and signatures below are checked against that build.
        if (!OperatingSystem.IsWindows() || RuntimeInformation.ProcessArchitecture != Architecture.X64 ||
            runtime.UnityVersion != new Version(2022, 2, 16))
            throw new NotSupportedException("Native managed-job scheduling requires Windows x64 Unity 2022.2.16.");
        // The domain is read before the lock is taken and becomes part of the cache identity.
        nint attached = IL2CPP.il2cpp_domain_get();
        if (attached == 0) throw new InvalidOperationException("No active IL2CPP domain is available.");
        lock (Gate)
        {
            if (cached != null)
            {
                // A cached instance belongs to one runtime object and one domain pointer; a change
                // in either throws rather than rebinding.
                if (!ReferenceEquals(cached.Runtime, runtime) || cached.domain != attached)
                    throw new NotSupportedException("Native job scheduler bindings cannot survive runtime or domain replacement.");
                return cached;
            }
            using NativeThread thread = new(runtime, attached);
            // The temporary NativeThread covers the constructor's IL2CPP queries and detaches
            // again afterwards if it did the attaching.
            return cached = new(runtime, attached);
        }
    }

    /// <summary>
    /// Schedules one job. The submission kind picks the resolved method and decides how the
    /// argument slots are filled, and the resulting handle is stored on owner.
    /// </summary>
    internal unsafe void Submit(NativeJob owner, ref NativeJobScheduleParameters parameters,
        in NativeJobSchedule submission)
    {
        using NativeThread thread = new(Runtime, domain);
        // Native code receives the address of this local copy, so native writes to the parameters
        // never reach the caller's struct.
        var pointer = parameters;
        // Transform, particle and deferred methods are resolved here on first use, so an
        // unavailable method throws before anything is scheduled.
        nint method = submission.Kind switch
        {
            NativeJobScheduleKind.Single => schedule,
            NativeJobScheduleKind.ParallelFor => parallel,
            NativeJobScheduleKind.Transform => GetTransformMethods().Write,
            NativeJobScheduleKind.TransformReadOnly => GetTransformMethods().ReadOnly,
            NativeJobScheduleKind.Particle => GetParticleMethods().Single,
            NativeJobScheduleKind.ParallelForDeferred => GetDeferredParallelMethod(),
            _ => throw new ArgumentOutOfRangeException(nameof(submission))
        };
        // Locals give the int and IntPtr values addresses that can be placed in argument slots.
        int length = submission.Length, batch = submission.BatchSize;
        nint additional = submission.AdditionalData, safety = submission.SafetyHandleData;
        var result = new NativeJobHandle();
        // Five slots fit the longest shape, the deferred-count schedule; each method reads only as
        // many slots as it has parameters.
        void** arguments = stackalloc void*[5];
        arguments[0] = &pointer;
        switch (submission.Kind)
        {
            // Schedule_Injected takes (ref parameters, ref handle).
            case NativeJobScheduleKind.Single:
                arguments[1] = &result;
                break;
            // ScheduleParallelFor_Injected takes (ref parameters, length, batch size, ref handle).
            case NativeJobScheduleKind.ParallelFor:
                arguments[1] = &length;
                arguments[2] = &batch;
                arguments[3] = &result;
                break;
            // The transform array is IntPtr-typed, a value type, so its slot holds the address of
            // additional.
            case NativeJobScheduleKind.Transform:
                arguments[1] = &additional;
                arguments[2] = &result;
                break;
            // The read-only transform variant also takes batch as its third argument.
            case NativeJobScheduleKind.TransformReadOnly:
                arguments[1] = &additional;
                arguments[2] = &batch;
                arguments[3] = &result;
                break;
            // This parameter is a bare void*, so the slot holds the pointer value itself rather
            // than an address of it.
            case NativeJobScheduleKind.Particle:
                arguments[1] = additional.ToPointer();
                arguments[2] = &result;
                break;
            // Deferred shape: batch, then two void* values taken straight from AdditionalData and
            // SafetyHandleData, then the handle. No length is passed.
            case NativeJobScheduleKind.ParallelForDeferred:
                arguments[1] = &batch;
                arguments[2] = additional.ToPointer();
                arguments[3] = safety.ToPointer();
                arguments[4] = &result;
                break;
        }
        nint exception = 0;
        try
        {
            // SubmissionStarted is set before the call, so the owner is marked even if the native
            // call throws.
            owner.SubmissionStarted = true;
            // The method is static, so the object argument is 0. A managed exception raised
            // natively comes back in exception and is rethrown on the next line.
            IL2CPP.il2cpp_runtime_invoke(method, 0, arguments, ref exception);
            Il2CppException.RaiseExceptionIfNecessary(exception);
        }
        finally
        {
            // Stores whatever handle exists when the call ends; if native code never wrote it,
            // this is the zero-initialized handle.
            owner.Handle = result;
        }
    }

    /// <summary>
    /// Resolves the transform methods while attached, then hands off to NativeJobTransformAccess,
    /// passing this instance along for its own calls.
    /// </summary>
    internal nint ReadTransformAccess<TTransforms>(in TTransforms transforms) where TTransforms : struct
    {
        using NativeThread thread = new(Runtime, domain);
        GetTransformMethods();
        return NativeJobTransformAccess<TTransforms>.Read(in transforms, this);
    }

    /// <summary>
    /// Returns TransformAccessArray.GetLength for an array pointer. The int comes back boxed; a
    /// pinned GC handle holds the box while its class is checked and its value read, and the handle
    /// is freed in the finally.
    /// </summary>
    internal unsafe int GetTransformLength(nint array)
    {
        using NativeThread thread = new(Runtime, domain);
        void** arguments = stackalloc void*[1]; arguments[0] = &array;
        nint exception = 0;
        nint boxed = IL2CPP.il2cpp_runtime_invoke(GetTransformMethods().Length, 0, arguments, ref exception);
        Il2CppException.RaiseExceptionIfNecessary(exception);
        if (boxed == 0) throw new InvalidOperationException("Unity returned no transform array length.");
        nint handle = IL2CPP.il2cpp_gchandle_new(boxed, true);
        if (handle == 0) throw new InvalidOperationException("Could not retain the transform array length.");
        try
        {
            nint value = IL2CPP.il2cpp_gchandle_get_target(handle);
            // The box must be exactly System.Int32; a null target or any other class throws.
            if (value == 0 || IL2CPP.il2cpp_object_get_class(value) != Il2CppClassPointerStore<int>.NativeClassPtr)
                throw new InvalidOperationException("Unity returned an unexpected transform array length type.");
            nint data = IL2CPP.il2cpp_object_unbox(value);
            if (data == 0) throw new InvalidOperationException("The transform array length has no value storage.");
            int length = *(int*)data;
            if (length < 0) throw new InvalidOperationException("Unity returned a negative transform array length.");
            return length;
        }
        finally { IL2CPP.il2cpp_gchandle_free(handle); }
    }

    /// <summary>
    /// Double-checked lazy resolution: a lock-free Volatile.Read fast path, then a recheck under
    /// Gate before resolving. Volatile.Write publishes the finished record for readers on other
    /// threads.
    /// </summary>
    private unsafe TransformMethods GetTransformMethods()
    {
        var methods = Volatile.Read(ref transformMethods);
        if (methods != null) return methods;
        lock (Gate)
        {
            if (transformMethods != null) return transformMethods;
            var jobs = IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "Unity.Jobs.LowLevel.Unsafe", "JobsUtility");
            var transform = IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "UnityEngine.Jobs", "TransformAccessArray");
            var handle = IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "Unity.Jobs", "JobHandle");
            if (jobs == 0 || transform == 0 || handle == 0)
                throw new NotSupportedException("Native transform job scheduler types are unavailable.");
            InjectorHelpers.InitializeClass((Il2CppClass*)jobs);
            InjectorHelpers.InitializeClass((Il2CppClass*)transform);
            var parameters = IL2CPP.GetIl2CppNestedType(jobs, "JobScheduleParameters");
            var intClass = Il2CppClassPointerStore<int>.NativeClassPtr;
            var reference = Il2CppClassPointerStore<nint>.NativeClassPtr;
            // Write takes (ref parameters, IntPtr array, ref handle). ReadOnly adds an int batch
            // before the handle. Length takes the IntPtr and returns int.
            methods = new(
                Resolve(jobs, "ScheduleParallelForTransform_Injected",
                    0, (parameters, true), (reference, false), (handle, true)),
                Resolve(jobs, "ScheduleParallelForTransformReadOnly_Injected",
                    0, (parameters, true), (reference, false), (intClass, false), (handle, true)),
                Resolve(transform, "GetLength", intClass, (reference, false)));
            Volatile.Write(ref transformMethods, methods);
            return methods;
        }
    }

    /// <summary>
    /// Merges the first count handles into one handle stored on owner. The array is pinned so its
    /// address can fill the void* slot; a null or empty array gives a null pointer.
    /// </summary>
    internal unsafe void Combine(NativeJob owner, NativeJobHandle[] handles, int count)
    {
        using NativeThread thread = new(Runtime, domain);
        var handle = new NativeJobHandle();
        fixed (NativeJobHandle* array = handles)
        {
            void** arguments = stackalloc void*[3];
            arguments[0] = array; arguments[1] = &count; arguments[2] = &handle;
            nint exception = 0;
            try
            {
                // As in Submit, the owner is marked started first, and its Handle is assigned in
                // the finally even when the call throws.
                owner.SubmissionStarted = true;
                IL2CPP.il2cpp_runtime_invoke(combine, 0, arguments, ref exception);
                Il2CppException.RaiseExceptionIfNecessary(exception);
            }
            finally { owner.Handle = handle; }
        }
    }

    /// <summary>
    /// Calls ScheduleBatchedJobsAndComplete with the address of a local copy, so the caller never
    /// sees changes native code makes to the handle.
    /// </summary>
    internal unsafe void Complete(NativeJobHandle handle)
    {
        using NativeThread thread = new(Runtime, domain);
        void** arguments = stackalloc void*[1]; arguments[0] = &handle;
        nint exception = 0;
        IL2CPP.il2cpp_runtime_invoke(complete, 0, arguments, ref exception);
        Il2CppException.RaiseExceptionIfNecessary(exception);
    }

    /// <summary>
    /// Queries completion through a copy of the handle. The copy is written back to ownerHandle
    /// only after the bool is read, so on any exception ownerHandle keeps its old value.
    /// </summary>
    internal unsafe bool IsCompleted(ref NativeJobHandle ownerHandle)
    {
        using NativeThread thread = new(Runtime, domain);
        var handle = ownerHandle;
        void** arguments = stackalloc void*[1]; arguments[0] = &handle;
        nint exception = 0;
        nint boxed = IL2CPP.il2cpp_runtime_invoke(isCompleted, 0, arguments, ref exception);
        Il2CppException.RaiseExceptionIfNecessary(exception);
        if (boxed == 0) throw new InvalidOperationException("Unity returned no job completion status.");
        nint retained = IL2CPP.il2cpp_gchandle_new(boxed, true);
        if (retained == 0) throw new InvalidOperationException("Could not retain the native completion status.");
        try
        {
            // The boxed result must be System.Boolean. Its storage is read as one byte, and any
            // non-zero value counts as completed.
            if (IL2CPP.il2cpp_object_get_class(boxed) != Il2CppClassPointerStore<bool>.NativeClassPtr)
                throw new InvalidOperationException("Unity returned an unexpected completion status type.");
            nint data = IL2CPP.il2cpp_object_unbox(boxed);
            if (data == 0) throw new InvalidOperationException("Native completion status has no value storage.");
            bool completed = *(byte*)data != 0;
            ownerHandle = handle;
            return completed;
        }
        finally { IL2CPP.il2cpp_gchandle_free(retained); }
    }

    /// <summary>
    /// Finds a static method by exact signature, with resultClass 0 meaning a void return;
    /// void*-returning static methods go through ResolvePointerReturn instead.
    /// </summary>
    internal static nint Resolve(nint klass, string name, nint resultClass,
        params (nint klass, bool byRef)[] parameters)
        => ResolveNative(klass, name, resultClass, false, false, parameters);

    internal static nint ResolvePointerReturn(nint klass, string name,
        params (nint klass, bool byRef)[] parameters)
        => ResolveNative(klass, name, 0, false, true, parameters);

    /// <summary>
    /// Walks every method of klass and keeps the one whose name, instance flag, non-generic status
    /// and parameter count match, whose return type fits, and whose parameters match class and
    /// by-ref flag one by one. The loop runs to the end, so a second match throws
    /// AmbiguousMatchException and no match throws MissingMethodException.
    /// </summary>
    private static unsafe nint ResolveNative(nint klass, string name, nint resultClass,
        bool instance, bool pointerReturn, params (nint klass, bool byRef)[] parameters)
    {
        nint iterator = 0, match = 0;
        while (IL2CPP.il2cpp_class_get_methods(klass, ref iterator) is var candidate && candidate != 0)
        {
            if (IL2CPP.il2cpp_method_get_name_(candidate) != name ||
                IL2CPP.il2cpp_method_is_instance(candidate) != instance ||
                IL2CPP.il2cpp_method_is_generic(candidate) || IL2CPP.il2cpp_method_is_inflated(candidate) ||
                IL2CPP.il2cpp_method_get_param_count(candidate) != (uint)parameters.Length) continue;
            nint returnType = IL2CPP.il2cpp_method_get_return_type(candidate);
            // With pointerReturn the return must be void*. Otherwise resultClass 0 demands void
            // and any other value demands that class by value. For example, isCompleted passes the
            // Boolean class, so a candidate returning void or ref bool is skipped.
            if (pointerReturn ? !IsVoidPointer(returnType)
                : resultClass == 0 ? !IsVoid(returnType) : !IsType(returnType, resultClass, false)) continue;
            bool signature = true;
            for (int index = 0; index < parameters.Length; index++)
            {
                var expected = parameters[index];
                var parameter = IL2CPP.il2cpp_method_get_param(candidate, (uint)index);
                // A void* expectation cannot be by reference, so a (0, true) tuple never matches.
                if (expected.klass == 0 ? expected.byRef || !IsVoidPointer(parameter) : !IsType(parameter, expected.klass, expected.byRef))
                { signature = false; break; }
            }
            if (!signature) continue;
            if (match != 0) throw new System.Reflection.AmbiguousMatchException($"Native job method {name} is ambiguous.");
            // A candidate whose wrapped info lacks a method pointer or an invoker throws here
            // instead of being skipped.
            var wrapped = UnityVersionHandler.Wrap((Il2CppMethodInfo*)candidate);
            if (wrapped == null || wrapped.MethodPointer == 0 || wrapped.InvokerMethod == 0)
                throw new MissingMethodException($"Native job method {name} has no callable implementation.");
            match = candidate;
        }
        if (match == 0) throw new MissingMethodException($"Exact native job method {name} is unavailable.");
        return match;
    }

    /// <summary>
    /// Compares the class behind a type, so a by-value and a by-ref type of the same class differ
    /// only by the byRef check.
    /// </summary>
    private static bool IsType(nint type, nint klass, bool byRef) => type != 0 && klass != 0 &&
        IL2CPP.il2cpp_type_is_byref(type) == byRef && IL2CPP.il2cpp_class_from_type(type) == klass;
    /// <summary>
    /// Matches only a non-by-ref type of kind VOID.
    /// </summary>
    private static unsafe bool IsVoid(nint type)
        => type != 0 && !IL2CPP.il2cpp_type_is_byref(type) &&
           UnityVersionHandler.Wrap((Il2CppTypeStruct*)type) is { } wrapped &&
           wrapped.Type == Il2CppTypeEnum.IL2CPP_TYPE_VOID;

    /// <summary>
    /// True only for a non-by-ref PTR type that is not a value type and whose Data points at a type
    /// entry of kind VOID. An int* or any other pointer fails.
    /// </summary>
    private static unsafe bool IsVoidPointer(nint type)
    {
        if (type == 0) return false;
        var pointer = UnityVersionHandler.Wrap((Il2CppTypeStruct*)type);
        return pointer is { ByRef: false, ValueType: false, Type: Il2CppTypeEnum.IL2CPP_TYPE_PTR, Data: not 0 } &&
            UnityVersionHandler.Wrap((Il2CppTypeStruct*)pointer.Data) is { } target &&
            target.Type == Il2CppTypeEnum.IL2CPP_TYPE_VOID;
    }

    /// <summary>
    /// Uses 8 as the expected alignment, shared by the structs checked in the constructor.
    /// </summary>
    internal static void ValidateLayout(nint klass, int size, params (string name, int offset, nint type)[] fields)
        => ValidateLayout(klass, size, 8, fields);

    /// <summary>
    /// Confirms a native value type matches a managed struct byte for byte. It must be a
    /// reference-free value type whose value size and array element size both equal size and whose
    /// alignment matches. Each instance field must appear once in fields, at the listed offset and
    /// with the listed class by value.
    /// </summary>
    internal static unsafe void ValidateLayout(nint klass, int size, uint expectedAlignment,
        params (string name, int offset, nint type)[] fields)
    {
        if (klass == 0) throw new NotSupportedException("A required native job value type is unavailable.");
        InjectorHelpers.InitializeClass((Il2CppClass*)klass);
        uint actualAlignment = 0;
        if (!IL2CPP.il2cpp_class_is_valuetype(klass) || IL2CPP.il2cpp_class_has_references(klass) ||
            IL2CPP.il2cpp_class_value_size(klass, ref actualAlignment) != size ||
            actualAlignment != expectedAlignment ||
            IL2CPP.il2cpp_class_array_element_size(klass) != size)
            throw new NotSupportedException("Native job value layout differs from the inspected x64 contract.");
        nint iterator = 0;
        int seen = 0;
        while (IL2CPP.il2cpp_class_get_fields(klass, ref iterator) is var field && field != 0)
        {
            // Static fields are ignored; only instance layout is compared.
            if ((IL2CPP.il2cpp_field_get_flags(field) & (int)System.Reflection.FieldAttributes.Static) != 0) continue;
            string name = IL2CPP.il2cpp_field_get_name_(field);
            int index = Array.FindIndex(fields, expected => expected.name == name);
            // seen is a bitmask of matched entries, so a field missing from the list or a name met
            // twice throws.
            if (index < 0 || (seen & (1 << index)) != 0) throw new NotSupportedException("Native job value fields differ from the expected contract.");
            var (_, offset, type) = fields[index];
            // IL2CPP reports value-type field offsets from the start of a boxed object, so the
            // object header size is added. With the 16-byte x64 header, JobHandle.version at 8
            // must report 24.
            if (IL2CPP.il2cpp_field_get_offset(field) != sizeof(Il2CppObject) + offset ||
                !IsType(IL2CPP.il2cpp_field_get_type(field), type, false))
                throw new NotSupportedException($"Native job field {name} has an incompatible offset or type.");
            seen |= 1 << index;
        }
        // Every listed field must have been met. With four expected fields, seen must equal (1 <<
        // 4) - 1 = 15.
        if (seen != (1 << fields.Length) - 1) throw new NotSupportedException("Native job value fields are incomplete.");
    }

    /// <summary>
    /// Same lazy pattern as GetTransformMethods, with 0 as the unresolved value. The shape is (ref
    /// parameters, int batch, void*, void*, ref handle).
    /// </summary>
    private unsafe nint GetDeferredParallelMethod()
    {
        nint method = Volatile.Read(ref deferredParallel);
        if (method != 0) return method;
        lock (Gate)
        {
            if (deferredParallel != 0) return deferredParallel;
            var jobs = IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "Unity.Jobs.LowLevel.Unsafe", "JobsUtility");
            var handle = IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "Unity.Jobs", "JobHandle");
            if (jobs == 0 || handle == 0) throw new NotSupportedException("Native deferred-count scheduler types are unavailable.");
            InjectorHelpers.InitializeClass((Il2CppClass*)jobs);
            var parameters = IL2CPP.GetIl2CppNestedType(jobs, "JobScheduleParameters");
            if (parameters == 0) throw new NotSupportedException("Native job schedule parameters are unavailable.");
            InjectorHelpers.InitializeClass((Il2CppClass*)parameters);
            method = Resolve(jobs, "ScheduleParallelForDeferArraySize_Injected", 0, (parameters, true),
                (Il2CppClassPointerStore<int>.NativeClassPtr, false), (0, false), (0, false), (handle, true));
            Volatile.Write(ref deferredParallel, method);
            return method;
        }
    }

    /// <summary>
    /// Resolves ParticleSystem members lazily. GetManagedJobData is an instance method returning
    /// void*, the Get and Set handle methods are instance methods taking JobHandle by reference,
    /// and ScheduleManagedJob_Injected is static with (ref parameters, void*, ref handle). The
    /// class pointer is kept for type checks.
    /// </summary>
    private unsafe ParticleMethods GetParticleMethods()
    {
        var methods = Volatile.Read(ref particleMethods);
        if (methods != null) return methods;
        lock (Gate)
        {
            if (particleMethods != null) return particleMethods;
            var particle = IL2CPP.GetIl2CppClass("UnityEngine.ParticleSystemModule.dll", "UnityEngine", "ParticleSystem");
            var jobs = IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "Unity.Jobs.LowLevel.Unsafe", "JobsUtility");
            var handle = IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "Unity.Jobs", "JobHandle");
            if (particle == 0 || jobs == 0 || handle == 0)
                throw new NotSupportedException("Native particle job scheduler types are unavailable.");
            InjectorHelpers.InitializeClass((Il2CppClass*)particle);
            InjectorHelpers.InitializeClass((Il2CppClass*)jobs);
            InjectorHelpers.InitializeClass((Il2CppClass*)handle);
            var parameters = IL2CPP.GetIl2CppNestedType(jobs, "JobScheduleParameters");
            if (parameters == 0) throw new NotSupportedException("Native particle job schedule parameters are unavailable.");
            InjectorHelpers.InitializeClass((Il2CppClass*)parameters);
            methods = new(
                particle,
                ResolveNative(particle, "GetManagedJobData", 0, true, true),
                ResolveNative(particle, "GetManagedJobHandle_Injected", 0, true, false, (handle, true)),
                ResolveNative(particle, "SetManagedJobHandle_Injected", 0, true, false, (handle, true)),
                ResolveNative(particle, "ScheduleManagedJob_Injected", 0, false, false,
                    (parameters, true), (0, false), (handle, true)));
            Volatile.Write(ref particleMethods, methods);
            return methods;
        }
    }

    /// <summary>
    /// Reads a ParticleSystem's managed job handle and job data pointer. The object's class must be
    /// ParticleSystem or derive from it. GetHandle fills handle through its by-ref slot, and
    /// GetData's returned value is taken as the data pointer itself, with 0 rejected.
    /// </summary>
    internal (NativeJobHandle handle, nint data) CaptureParticleSystem(Il2CppObjectBase particleSystem)
    {
        try
        {
        using NativeThread thread = new(Runtime, domain);
        var methods = GetParticleMethods();
        nint system = IL2CPP.Il2CppObjectBaseToPtrNotNull(particleSystem);
        nint actual = IL2CPP.il2cpp_object_get_class(system);
        if (actual == 0 || !IL2CPP.il2cpp_class_is_assignable_from(methods.Class, actual))
            throw new ArgumentException("The native object must be a ParticleSystem.", nameof(particleSystem));
        var handle = new NativeJobHandle();
        unsafe
        {
            void** query = stackalloc void*[1]; query[0] = &handle;
            nint exception = 0;
            IL2CPP.il2cpp_runtime_invoke(methods.GetHandle, system, query, ref exception);
            Il2CppException.RaiseExceptionIfNecessary(exception);
            // exception is reset before it serves as the output slot of the second call.
            exception = 0;
            nint data = IL2CPP.il2cpp_runtime_invoke(methods.GetData, system, null, ref exception);
            Il2CppException.RaiseExceptionIfNecessary(exception);
            if (data == 0) throw new InvalidOperationException("Unity returned no particle job data pointer.");
            return (handle, data);
        }
        }
        finally
        {
            // KeepAlive holds the managed wrapper until every native call that used its pointer
            // has returned.
            GC.KeepAlive(particleSystem);
        }
    }

    /// <summary>
    /// Stores handle as the system's managed job handle after the same ParticleSystem type check
    /// used by CaptureParticleSystem.
    /// </summary>
    internal void PublishParticleSystem(Il2CppObjectBase particleSystem, NativeJobHandle handle)
    {
        try
        {
        using NativeThread thread = new(Runtime, domain);
        var methods = GetParticleMethods();
        nint system = IL2CPP.Il2CppObjectBaseToPtrNotNull(particleSystem);
        nint actual = IL2CPP.il2cpp_object_get_class(system);
        if (actual == 0 || !IL2CPP.il2cpp_class_is_assignable_from(methods.Class, actual))
            throw new ArgumentException("The native object must be a ParticleSystem.", nameof(particleSystem));
        unsafe
        {
            void** arguments = stackalloc void*[1]; arguments[0] = &handle;
            nint exception = 0;
            IL2CPP.il2cpp_runtime_invoke(methods.SetHandle, system, arguments, ref exception);
            Il2CppException.RaiseExceptionIfNecessary(exception);
        }
        }
        finally { GC.KeepAlive(particleSystem); }
    }

    /// <summary>
    /// Method info pointers for the write schedule, the read-only schedule and the length query on
    /// transform arrays.
    /// </summary>
    private sealed record TransformMethods(nint Write, nint ReadOnly, nint Length);

    /// <summary>
    /// Scoped guard around IL2CPP calls. Construction checks that the runtime is still ready and
    /// current and that the domain is unchanged, and it attaches the thread only if the thread is
    /// not already attached. Dispose detaches only a thread this guard attached, so nested guards
    /// leave an outer attachment in place.
    /// </summary>
    private readonly struct NativeThread : IDisposable
    {
        private readonly nint owned;

        internal NativeThread(Il2CppInteropRuntime runtime, nint domain)
        {
            owned = 0;
            if (!runtime.NativeJobsReady || !ReferenceEquals(Il2CppInteropRuntime.Instance, runtime) ||
                IL2CPP.il2cpp_domain_get() != domain)
                throw new InvalidOperationException("The job's native runtime or domain is no longer active.");
            if (IL2CPP.il2cpp_thread_current() != 0) return;
            owned = IL2CPP.il2cpp_thread_attach(domain);
            if (owned == 0) throw new InvalidOperationException("Could not attach the job caller to IL2CPP.");
        }

        public void Dispose()
        {
            if (owned != 0) IL2CPP.il2cpp_thread_detach(owned);
        }
    }

    /// <summary>
    /// The ParticleSystem class pointer plus the GetManagedJobData, GetManagedJobHandle_Injected,
    /// SetManagedJobHandle_Injected and ScheduleManagedJob_Injected method pointers.
    /// </summary>
    private sealed record ParticleMethods(nint Class, nint GetData, nint GetHandle, nint SetHandle, nint Single);
}

/*
 * Calls a native particle-system trigger query through one IL2CPP method invoke, but only after
 * checking that the platform, the UnityPlayer.dll file on disk, the internal-call address and the
 * native type layouts all match one inspected ABI. Get takes a CallLease, then gets or builds the
 * process-wide Binding under Gate. It validates the wrapper arguments, fills a stack TriggerFrame
 * with native pointers and invokes Binding.Method with that frame's address. Native code writes
 * back array pointers, GC handles, a count, a status and a root mask. Get rewraps each returned
 * array from its handle, frees every handle and raises any native exception through the caller's
 * factory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Startup;

namespace Il2CppInterop.Runtime.Injection;

/// <summary>
///     Safe native variant of the generated Particle List wrapper call for one agreed Unity ABI.
/// </summary>
public static partial class NativeParticleTriggerCalls
{
    /// <summary>
    /// Uppercase SHA-256 hex string that the loaded UnityPlayer.dll file must hash to.
    /// Convert.ToHexString emits uppercase, so the ordinal comparison in the Binding constructor
    /// needs this casing.
    /// </summary>
    private const string PlayerHash = "DD22770D205DF6125A8BE8F391DC8B55B2E7AE0B7BAABCFCCDDC3945A923EEB6";

    /// <summary>
    /// Returns the native Count only when native code reports Status 2 and has rooted all three
    /// arrays (RootMask 7). The three ref arrays are both inputs and outputs. Each one the native
    /// side rooted is replaced by a wrapper around the array it left in the frame. The caller's
    /// wrapper is reused when the pointer did not change. A native exception object is turned into
    /// a managed exception by exceptionFactory.
    /// </summary>
    public static unsafe int Get<TParticle, TComponent>(
        Il2CppObjectBase system,
        int type,
        Il2CppObjectBase particles,
        ref Il2CppReferenceArray<TComponent>? colliders,
        ref Il2CppStructArray<int>? colliderIndices,
        ref Il2CppStructArray<int>? particleStartIndices,
        Func<Il2CppObjectBase, Exception> exceptionFactory)
        where TParticle : unmanaged
        where TComponent : Il2CppObjectBase
    {
        // Checked before any native work, so a null factory can never be discovered only after the
        // native call has already run.
        ArgumentNullException.ThrowIfNull(exceptionFactory);
        // The refs are snapshotted because colliderIndices is reassigned before the start-index
        // step runs. Validation, the frame and the wrapper-reuse comparisons must all see the
        // values the caller passed in.
        var inputColliders = colliders;
        var inputColliderIndices = colliderIndices;
        var inputStarts = particleStartIndices;
        // The lease is declared outside the try, so it is disposed only after the finally block
        // below has freed the GC handles, while the thread is still attached.
        using var lease = new CallLease();
        // A zero-initialised stack frame. If anything throws before native code writes handles,
        // the finally block sees zero handles and frees nothing.
        var frame = new TriggerFrame();
        try
        {
            // May throw NotSupportedException or PlatformNotSupportedException on the first call
            // if the process does not match the inspected ABI.
            var binding = GetBinding(lease);
            binding.ValidateArguments<TParticle, TComponent>(
                system,
                particles,
                inputColliders,
                inputColliderIndices,
                inputStarts);
            // The adapter receives the resolved internal-call address and the il2cpp_gchandle_new
            // export through the frame. MatchesFrame has already checked the offsets it reads them
            // from.
            frame.Call = binding.GetData;
            frame.CreateHandle = binding.CreateHandle;
            // A null wrapper is passed as a zero pointer. ValidateArguments has already accepted
            // null and zero-pointer inputs.
            frame.System = system?.Pointer ?? nint.Zero;
            frame.Particles = particles?.Pointer ?? nint.Zero;
            frame.Colliders = inputColliders?.Pointer ?? nint.Zero;
            frame.Indices = inputColliderIndices?.Pointer ?? nint.Zero;
            frame.Starts = inputStarts?.Pointer ?? nint.Zero;
            frame.Type = type;
            // il2cpp_runtime_invoke takes an array of pointers to argument values. The single
            // argument is therefore the address of a local that holds the frame's address, and the
            // method receives the frame pointer itself.
            var framePointer = &frame;
            var args = stackalloc void*[] { &framePointer };
            var exception = nint.Zero;
            // The instance is zero because the created method is called without a target. On a
            // managed throw, exception receives the IL2CPP exception object and stays zero
            // otherwise.
            IL2CPP.il2cpp_runtime_invoke(binding.Method, nint.Zero, args, ref exception);
            // The native exception is wrapped right after the invoke and kept reachable by the
            // finally block below. Either it is thrown, or it is combined with a publication
            // failure.
            var rootedException = exception == nint.Zero ? null : new Il2CppObjectBase(exception);
            try
            {
                try
                {
                    // Bit 1 means native code rooted the colliders result in ColliderHandle.
                    // Target checks that the handle still points at frame.Colliders. Covariance is
                    // allowed, so an array whose class is assignable to Component[] is accepted as
                    // well as Component[] itself.
                    if ((frame.RootMask & 1) != 0)
                    {
                        var pointer = Target(
                            frame.Colliders,
                            frame.ColliderHandle,
                            binding.ComponentArray,
                            true);
                        // If native code returned the same array the caller passed, the caller's
                        // wrapper is kept. A different pointer gets a new wrapper, and a zero
                        // pointer publishes null.
                        var array = pointer == nint.Zero
                            ? null
                            : inputColliders != null && inputColliders.Pointer == pointer
                                ? inputColliders
                                : new Il2CppReferenceArray<TComponent>(pointer);
                        // Guards against a wrapper that did not end up holding the exact native
                        // pointer that was checked through the handle.
                        if (array != null && array.Pointer != pointer)
                            throw new InvalidOperationException(
                                "Could not retain the particle trigger component array.");
                        colliders = array;
                    }
                    // Bit 2 covers the collider index array. Native code may return either input
                    // array, so both caller wrappers are offered for reuse before a new one is
                    // made.
                    if ((frame.RootMask & 2) != 0)
                        colliderIndices = WrapInts(
                            frame.Indices,
                            frame.IndexHandle,
                            binding.IntArray,
                            inputColliderIndices,
                            inputStarts);
                    // Bit 4 covers the start indices. The index wrapper just published is offered
                    // as well, so two refs that end up on the same native array share one wrapper.
                    if ((frame.RootMask & 4) != 0)
                        particleStartIndices = WrapInts(
                            frame.Starts,
                            frame.StartHandle,
                            binding.IntArray,
                            inputStarts,
                            inputColliderIndices,
                            colliderIndices);
                    // Success needs Status 2 and all of bits 1, 2 and 4 set. For example, RootMask
                    // 3 means the start array was not rooted, and this throws. Refs already
                    // assigned above are not rolled back when it does.
                    if (frame.Status != 2 || frame.RootMask != 7)
                        throw new InvalidOperationException(
                            "Could not retain all native particle trigger array references.");
                }
                catch (Exception failure) when (rootedException != null)
                {
                    // When native code threw and publishing the refs also failed, both are
                    // reported. The converted native exception comes first and the publication
                    // failure second.
                    throw new AggregateException(
                        "Particle trigger ref publication failed after a native exception.",
                        WrapException(rootedException, exceptionFactory),
                        failure);
                }
                // A native exception takes precedence over the count even when every array was
                // published without error.
                if (rootedException != null)
                    throw WrapException(rootedException, exceptionFactory);
                return frame.Count;
            }
            finally
            {
                // Keeps the native exception wrapper reachable until every throw path above has
                // finished.
                GC.KeepAlive(rootedException);
            }
        }
        finally
        {
            // Handles are freed on every path, success or failure. Target has already read them,
            // so any published wrappers were built before their handles were released.
            if (frame.ColliderHandle != nint.Zero)
                IL2CPP.il2cpp_gchandle_free(frame.ColliderHandle);
            if (frame.IndexHandle != nint.Zero)
                IL2CPP.il2cpp_gchandle_free(frame.IndexHandle);
            if (frame.StartHandle != nint.Zero)
                IL2CPP.il2cpp_gchandle_free(frame.StartHandle);
            // Keeps the caller's wrappers reachable until after the native call and the handle
            // frees, so their pointers stay backed by live managed objects the whole time.
            GC.KeepAlive(inputColliders);
            GC.KeepAlive(inputColliderIndices);
            GC.KeepAlive(inputStarts);
            GC.KeepAlive(system);
            GC.KeepAlive(particles);
        }
    }

    /// <summary>
    /// Uses whatever exception the factory returns and substitutes an InvalidOperationException
    /// when it returns null. An exception thrown by the factory itself propagates unchanged.
    /// </summary>
    private static Exception WrapException(
        Il2CppObjectBase native,
        Func<Il2CppObjectBase, Exception> factory) =>
        factory(native) ?? new InvalidOperationException(
            "The particle trigger exception factory returned no exception.");

    /// <summary>
    /// Resolves the returned pointer through its handle with an exact Int32[] class check, then
    /// returns null for zero. Otherwise it returns the first existing wrapper whose Pointer
    /// matches, checking first, then second, then published, and creates a new wrapper only when
    /// none match.
    /// </summary>
    private static Il2CppStructArray<int>? WrapInts(
        nint pointer,
        nint handle,
        nint arrayClass,
        Il2CppStructArray<int>? first,
        Il2CppStructArray<int>? second,
        Il2CppStructArray<int>? published = null)
    {
        var current = Target(pointer, handle, arrayClass, false);
        if (current == nint.Zero)
            return null;
        if (first != null && first.Pointer == current)
            return first;
        if (second != null && second.Pointer == current)
            return second;
        if (published != null && published.Pointer == current)
            return published;
        var array = new Il2CppStructArray<int>(current);
        if (array.Pointer != current)
            throw new InvalidOperationException(
                "Could not retain a particle trigger integer array.");
        return array;
    }

    /// <summary>
    /// Returns zero only when both pointer and handle are zero, meaning no array came back. A zero
    /// handle with a non-zero pointer, or a handle whose target differs from the pointer, throws.
    /// The class must match expectedClass exactly, unless covariant is set and the actual class is
    /// assignable to it.
    /// </summary>
    private static nint Target(
        nint pointer,
        nint handle,
        nint expectedClass,
        bool covariant)
    {
        if (pointer == nint.Zero && handle == nint.Zero)
            return nint.Zero;
        var target = handle == nint.Zero
            ? nint.Zero
            : IL2CPP.il2cpp_gchandle_get_target(handle);
        if (target == nint.Zero || target != pointer)
            throw new InvalidOperationException(
                "A particle trigger array lost its native root.");
        var actualClass = IL2CPP.il2cpp_object_get_class(target);
        if (actualClass != expectedClass &&
            (!covariant ||
             !IL2CPP.il2cpp_class_is_assignable_from(expectedClass, actualClass)))
            throw new InvalidOperationException(
                "Unity returned an unexpected particle trigger array identity.");
        return target;
    }

    private sealed partial class Binding
    {
        /// <summary>
        /// Generic static slots give each TParticle and TComponent pair its own cache. List holds
        /// the validated native List&lt;TParticle&gt; class, and Owner records which Binding
        /// performed that validation.
        /// </summary>
        private static class ArgumentContract<TParticle, TComponent>
            where TParticle : unmanaged
            where TComponent : Il2CppObjectBase
        {
            internal static Binding? Owner;
            internal static nint List;
        }

        /// <summary>
        /// Native class of one-dimensional Particle arrays. It is used to check a list's _items
        /// field and its backing storage.
        /// </summary>
        private readonly nint particleArray;
        private readonly nint integer;
        internal readonly Il2CppInteropRuntime Runtime;
        internal readonly nint Domain;
        internal readonly nint GetData;
        internal readonly nint CreateHandle;
        internal readonly nint SystemClass;
        internal readonly nint Particle;
        internal readonly nint Component;
        internal readonly nint ComponentArray;
        internal readonly nint IntArray;
        /// <summary>
        /// The method created by CreateMethod from the implementation class and the two adapter
        /// entries. Get invokes it through il2cpp_runtime_invoke.
        /// </summary>
        internal readonly nint Method;

        /// <summary>
        /// Each check throws on mismatch, so a constructor that returns has passed all of them. The
        /// checks cover platform and frame layout, the UnityPlayer.dll file hash and the
        /// internal-call address relative to the module base. They also cover the GameAssembly
        /// gchandle export, class identities and reference layouts, the Particle and Int32 layouts,
        /// the vector array classes and the adapter entry points. A failure leaves GetBinding's
        /// cached binding null, so the next call tries again.
        /// </summary>
        internal unsafe Binding(Il2CppInteropRuntime runtime, nint domain)
        {
            Runtime = runtime;
            Domain = domain;
            // MatchesFrame confirms that TriggerFrame has the offsets the native adapter reads.
            // The two UnityVersionHandler checks restrict the binding to one metadata format.
            if (!OperatingSystem.IsWindows() ||
                RuntimeInformation.ProcessArchitecture != Architecture.X64 ||
                runtime.UnityVersion != new Version(2022, 2, 16) ||
                !MatchesFrame() ||
                !UnityVersionHandler.IsMetadataV29OrHigher ||
                UnityVersionHandler.ParameterInfoHasNamePosToken())
                throw new PlatformNotSupportedException(
                    "Particle trigger calls require the matched Windows x64 Unity 2022.2.16 ABI.");
            using var process = Process.GetCurrentProcess();
            // SingleOrDefault throws if more than one loaded module is named UnityPlayer.dll,
            // compared case-insensitively. A missing module yields null, which the next check
            // rejects.
            using var player = process.Modules.Cast<ProcessModule>().SingleOrDefault(
                module => string.Equals(
                    module.ModuleName,
                    "UnityPlayer.dll",
                    StringComparison.OrdinalIgnoreCase));
            // The property pattern rejects both a null module and a module with an empty file
            // name.
            if (player is not { FileName.Length: > 0 })
                throw new NotSupportedException("The loaded UnityPlayer has no file identity.");
            // Hashes the whole module file as it is on disk, not the mapped image, and compares it
            // ordinally with PlayerHash.
            using (var stream = File.OpenRead(player.FileName))
                if (Convert.ToHexString(SHA256.HashData(stream)) != PlayerHash)
                    throw new NotSupportedException(
                        "UnityPlayer does not match the inspected particle trigger ABI.");
            GetData = IL2CPP.il2cpp_resolve_icall(
                "UnityEngine.ParticleSystemExtensionsImpl::GetTriggerParticlesWithData");
            // The resolved internal call must sit at a fixed offset from the player module's base
            // address. This ties the binding to the hashed binary.
            if (GetData != player.BaseAddress + 0x285330)
                throw new NotSupportedException(
                    "The particle trigger internal call does not match its inspected binding.");
            using var runtimeModule = process.Modules.Cast<ProcessModule>().SingleOrDefault(
                module => string.Equals(
                    module.ModuleName,
                    "GameAssembly.dll",
                    StringComparison.OrdinalIgnoreCase));
            if (runtimeModule == null)
                throw new NotSupportedException("GameAssembly is not loaded.");
            // NativeLibrary.GetExport throws when the export is missing, so CreateHandle is never
            // zero after this line.
            CreateHandle = NativeLibrary.GetExport(
                runtimeModule.BaseAddress,
                "il2cpp_gchandle_new");
            var implementation = IL2CPP.GetIl2CppClass(
                "UnityEngine.ParticleSystemModule.dll",
                "UnityEngine",
                "ParticleSystemExtensionsImpl");
            SystemClass = IL2CPP.GetIl2CppClass(
                "UnityEngine.ParticleSystemModule.dll",
                "UnityEngine",
                "ParticleSystem");
            Component = IL2CPP.GetIl2CppClass(
                "UnityEngine.CoreModule.dll",
                "UnityEngine",
                "Component");
            var unityObject = IL2CPP.GetIl2CppClass(
                "UnityEngine.CoreModule.dll",
                "UnityEngine",
                "Object");
            // GetIl2CppClass yields zero for a class it cannot find, so all four lookups are
            // checked together before any class is initialised.
            if (implementation == nint.Zero ||
                SystemClass == nint.Zero ||
                Component == nint.Zero ||
                unityObject == nint.Zero)
                throw new NotSupportedException(
                    "Native particle trigger object identities are unavailable.");
            // Classes are initialised before their sizes, fields and assignability are queried
            // below.
            InjectorHelpers.InitializeClass(
                (Il2CppInterop.Runtime.Runtime.Il2CppClass*)implementation);
            InjectorHelpers.InitializeClass(
                (Il2CppInterop.Runtime.Runtime.Il2CppClass*)SystemClass);
            InjectorHelpers.InitializeClass(
                (Il2CppInterop.Runtime.Runtime.Il2CppClass*)Component);
            InjectorHelpers.InitializeClass(
                (Il2CppInterop.Runtime.Runtime.Il2CppClass*)unityObject);
            // ParticleSystem must be a reference type derived from Component, and Component must
            // derive from Object. Object needs at least 24 bytes so that the 8-byte m_CachedPtr at
            // offset 16 fits inside it.
            if (IL2CPP.il2cpp_class_is_valuetype(SystemClass) ||
                IL2CPP.il2cpp_class_is_valuetype(Component) ||
                IL2CPP.il2cpp_class_is_valuetype(unityObject) ||
                !IL2CPP.il2cpp_class_is_assignable_from(Component, SystemClass) ||
                !IL2CPP.il2cpp_class_is_assignable_from(unityObject, Component) ||
                IL2CPP.il2cpp_class_instance_size(unityObject) < 24)
                throw new NotSupportedException(
                    "Native particle trigger objects have incompatible reference layouts.");
            ValidateField(
                unityObject,
                "m_CachedPtr",
                16,
                Il2CppClassPointerStore<nint>.NativeClassPtr);
            // Particle is resolved as a nested type of ParticleSystem, and its field layout is
            // checked at once by ValidateParticleLayout.
            Particle = IL2CPP.GetIl2CppNestedType(SystemClass, "Particle");
            ValidateParticleLayout();
            integer = IL2CPP.il2cpp_class_from_name(
                IL2CPP.il2cpp_get_corlib(),
                "System",
                "Int32");
            // Int32 must be a value type whose array element size is 4 bytes. Both the index
            // arrays and the list's _size and _version fields rely on this.
            if (integer == nint.Zero ||
                !IL2CPP.il2cpp_class_is_valuetype(integer) ||
                IL2CPP.il2cpp_class_array_element_size(integer) != 4)
                throw new NotSupportedException(
                    "Native Int32 array storage is unavailable.");
            RequireIdentity<int>(integer);
            // Rank-1 array classes for Particle, Component and Int32. IsVector then rejects any of
            // them that is not a single-dimension zero-based array.
            particleArray = IL2CPP.il2cpp_array_class_get(Particle, 1);
            ComponentArray = IL2CPP.il2cpp_array_class_get(Component, 1);
            IntArray = IL2CPP.il2cpp_array_class_get(integer, 1);
            if (!IsVector(particleArray) || !IsVector(ComponentArray) || !IsVector(IntArray))
                throw new NotSupportedException(
                    "Native particle trigger vector array classes are unavailable.");
            // Fetches the adapter's lookup function from a native export. It asks for entries 0
            // and 1 of ABI 1, and both must be non-zero before CreateMethod uses them.
            var entry = Marshal.GetDelegateForFunctionPointer<GetEntry>(
                NativeAnimationCall.GetNativeExport(
                    "Il2CppInterop_GetParticleTriggerEntry"));
            var typed = entry(1, 0);
            var sparse = entry(1, 1);
            if (typed == nint.Zero || sparse == nint.Zero)
                throw new NotSupportedException(
                    "The native particle trigger adapter ABI is unavailable.");
            Method = CreateMethod(implementation, typed, sparse);
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate nint GetEntry(uint abi, uint entry);

        /// <summary>
        /// The expensive contract check runs once for each type pair under Gate. The identity and
        /// object checks after the lock run on every call. Null or zero-pointer arguments pass all
        /// the object checks.
        /// </summary>
        internal unsafe void ValidateArguments<TParticle, TComponent>(
            Il2CppObjectBase? system,
            Il2CppObjectBase? particles,
            Il2CppReferenceArray<TComponent>? colliders,
            Il2CppStructArray<int>? indices,
            Il2CppStructArray<int>? starts)
            where TParticle : unmanaged
            where TComponent : Il2CppObjectBase
        {
            nint list;
            lock (Gate)
            {
                // If ValidateContract throws, Owner stays null, so a later call for the same pair
                // validates again.
                if (ArgumentContract<TParticle, TComponent>.Owner == null)
                {
                    ArgumentContract<TParticle, TComponent>.List = ValidateContract<TParticle, TComponent>();
                    ArgumentContract<TParticle, TComponent>.Owner = this;
                }
                // The cached contract belongs to the Binding that created it. A different Binding
                // instance is refused instead of reusing its list class.
                if (ArgumentContract<TParticle, TComponent>.Owner != this)
                    throw new NotSupportedException(
                        "Particle trigger argument contracts cannot survive binding replacement.");
                list = ArgumentContract<TParticle, TComponent>.List;
            }
            RequireIdentity<TParticle>(Particle);
            RequireIdentity<TComponent>(Component);
            RequireIdentity<Il2CppSystem.Collections.Generic.List<TParticle>>(list);
            RequireIdentity<int>(integer);
            ValidateObject(system, SystemClass, "ParticleSystem");
            var listPointer = ValidateObject(particles, list, "List<Particle>");
            if (listPointer != nint.Zero)
            {
                // Reads the list's _items field directly at offset 16, an offset ValidateContract
                // confirmed. A non-null backing array must be exactly Particle[].
                var backing = *(nint*)((byte*)listPointer + 16);
                if (backing != nint.Zero &&
                    IL2CPP.il2cpp_object_get_class(backing) != particleArray)
                    throw new NotSupportedException(
                        "The native particle list backing storage is not Particle[].");
            }
            // The not (0) pattern skips null wrappers and wrappers with a zero pointer. Only real
            // native arrays are inspected.
            if (colliders is { Pointer: not (0)})
            {
                var actual = IL2CPP.il2cpp_object_get_class(colliders.Pointer);
                if (!IsVector(actual) ||
                    !IL2CPP.il2cpp_class_is_assignable_from(ComponentArray, actual))
                    throw new NotSupportedException(
                        "Particle trigger colliders require a native Component-compatible vector array.");
                // The element check is separate from the array check. It requires reference
                // elements that derive from Component.
                var element = IL2CPP.il2cpp_class_get_element_class(actual);
                if (element == nint.Zero ||
                    IL2CPP.il2cpp_class_is_valuetype(element) ||
                    !IL2CPP.il2cpp_class_is_assignable_from(Component, element))
                    throw new NotSupportedException(
                        "Particle trigger colliders require native Component reference elements.");
            }
            ValidateIntArray(indices);
            ValidateIntArray(starts);
        }

        /// <summary>
        /// Confirms that the generated wrapper types for Particle, ParticleSystem, Component,
        /// Vector3 and Color32 are the expected ones, with matching native classes. Then it
        /// resolves and checks the native List&lt;TParticle&gt; class and returns it for caching.
        /// The list's fields must sit at _items 16, _size 24 and _version 28, which gives the
        /// minimum instance size of 32.
        /// </summary>
        private unsafe nint ValidateContract<TParticle, TComponent>()
            where TParticle : unmanaged
            where TComponent : Il2CppObjectBase
        {
            var particleWrapper = typeof(TParticle);
            RequireGeneratedType(
                particleWrapper,
                "UnityEngine.ParticleSystem+Particle",
                "UnityEngine.ParticleSystemModule",
                Particle);
            // The Particle wrapper must be nested in the ParticleSystem wrapper. Its declaring
            // type is checked against SystemClass.
            RequireGeneratedType(
                particleWrapper.DeclaringType!,
                "UnityEngine.ParticleSystem",
                "UnityEngine.ParticleSystemModule",
                SystemClass);
            RequireGeneratedType(
                typeof(TComponent),
                "UnityEngine.Component",
                "UnityEngine.CoreModule",
                Component);
            // 132 bytes is eight Vector3 fields of 12 (96), plus one Color32 of 4, plus eight
            // 4-byte fields (32).
            if (sizeof(TParticle) != 132 ||
                typeof(TComponent).GetConstructor([typeof(nint)]) == null)
                throw new NotSupportedException(
                    "Particle trigger calls require the generated Particle layout and Component wrapper.");
            var layout = ManagedValueLayout.Create(particleWrapper);
            NativeValueLayoutContract.ValidateExistingLayout(Particle, layout);
            // The field types of m_Position and m_StartColor are taken from the managed layout.
            // They must be the generated Vector3 and Color32 wrappers, not just fields of the same
            // size.
            var positionType = layout.Fields.Single(static field => field.Field.Name == "m_Position")
                .Field.FieldType;
            var colorType = layout.Fields.Single(static field => field.Field.Name == "m_StartColor")
                .Field.FieldType;
            RequireGeneratedType(
                positionType,
                "UnityEngine.Vector3",
                "UnityEngine.CoreModule",
                IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "UnityEngine", "Vector3"));
            RequireGeneratedType(
                colorType,
                "UnityEngine.Color32",
                "UnityEngine.CoreModule",
                IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "UnityEngine", "Color32"));
            var list = Il2CppClassPointerStore<Il2CppSystem.Collections.Generic.List<TParticle>>.NativeClassPtr;
            var definition = IL2CPP.il2cpp_class_from_name(
                IL2CPP.il2cpp_get_corlib(),
                "System.Collections.Generic",
                "List`1");
            // The class must be a reference type, an inflated generic instance and owned by the
            // corlib image, like List`1 itself.
            if (list == nint.Zero ||
                definition == nint.Zero ||
                IL2CPP.il2cpp_class_is_valuetype(list) ||
                !IL2CPP.il2cpp_class_is_inflated(list) ||
                IL2CPP.il2cpp_class_get_image(list) != IL2CPP.il2cpp_get_corlib())
                throw new NotSupportedException(
                    "Particle triggers require the native constructed List<Particle> identity.");
            RequireIdentity<Il2CppSystem.Collections.Generic.List<TParticle>>(list);
            InjectorHelpers.InitializeClass(
                (Il2CppInterop.Runtime.Runtime.Il2CppClass*)list);
            ValidateListIdentity(list, definition);
            // 32 bytes is what _version at offset 28 plus its 4 bytes needs.
            if (IL2CPP.il2cpp_class_instance_size(list) < 32)
                throw new NotSupportedException(
                    "Native List<Particle> has insufficient instance storage.");
            ValidateField(list, "_items", 16, particleArray);
            ValidateField(list, "_size", 24, integer);
            ValidateField(list, "_version", 28, integer);
            return list;
        }

        /// <summary>
        /// Checks the native layouts against fixed sizes and per-field offsets and classes. Vector3
        /// is three floats at 0, 4 and 8. Particle has eight Vector3 fields at steps of 12 from 0
        /// to 84, Color32 at 96 and 4-byte fields from 100 to 128, ending at 132.
        /// </summary>
        private void ValidateParticleLayout()
        {
            var vector = IL2CPP.GetIl2CppClass(
                "UnityEngine.CoreModule.dll",
                "UnityEngine",
                "Vector3");
            var color = IL2CPP.GetIl2CppClass(
                "UnityEngine.CoreModule.dll",
                "UnityEngine",
                "Color32");
            var single = Il2CppClassPointerStore<float>.NativeClassPtr;
            var unsigned = Il2CppClassPointerStore<uint>.NativeClassPtr;
            var signed = Il2CppClassPointerStore<int>.NativeClassPtr;
            NativeJobBindings.ValidateLayout(
                vector,
                12,
                4,
                ("x", 0, single),
                ("y", 4, single),
                ("z", 8, single));
            NativeJobBindings.ValidateLayout(
                Particle,
                132,
                4,
                ("m_Position", 0, vector),
                ("m_Velocity", 12, vector),
                ("m_AnimatedVelocity", 24, vector),
                ("m_InitialVelocity", 36, vector),
                ("m_AxisOfRotation", 48, vector),
                ("m_Rotation", 60, vector),
                ("m_AngularVelocity", 72, vector),
                ("m_StartSize", 84, vector),
                ("m_StartColor", 96, color),
                ("m_RandomSeed", 100, unsigned),
                ("m_ParentRandomSeed", 104, unsigned),
                ("m_Lifetime", 108, single),
                ("m_StartLifetime", 112, single),
                ("m_MeshIndex", 116, signed),
                ("m_EmitAccumulator0", 120, single),
                ("m_EmitAccumulator1", 124, single),
                ("m_Flags", 128, unsigned));
        }

        /// <summary>
        /// Uses IL2CPP reflection to confirm that list is a closed List`1 whose one generic
        /// argument resolves to the Particle class. The KeepAlive calls keep the reflection
        /// wrappers reachable while their pointers are in use.
        /// </summary>
        private void ValidateListIdentity(nint list, nint definition)
        {
            Il2CppSystem.Type type = null!;
            Il2CppSystem.Type definitionType = null!;
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Il2CppSystem.Type> arguments = null!;
            try
            {
                type = Il2CppType.TypeFromPointer(list, "<unknown type>");
                definitionType = type.GetGenericTypeDefinition();
                arguments = type.GetGenericArguments();
                if (type.ContainsGenericParameters ||
                    definitionType == null ||
                    arguments == null ||
                    arguments.Length != 1 ||
                    IL2CPP.il2cpp_class_from_system_type(definitionType.Pointer) != definition)
                    throw new NotSupportedException(
                        "The particle list has a different native generic definition.");
                var argument = arguments[0];
                try
                {
                    if (argument == null ||
                        argument.ContainsGenericParameters ||
                        IL2CPP.il2cpp_class_from_system_type(argument.Pointer) != Particle)
                        throw new NotSupportedException(
                            "The native particle list has a different element identity.");
                }
                finally
                {
                    GC.KeepAlive(argument);
                }
            }
            finally
            {
                GC.KeepAlive(arguments);
                GC.KeepAlive(definitionType);
                GC.KeepAlive(type);
            }
        }

        /// <summary>
        /// A generated type must match the name, assembly and non-generic shape, and the class
        /// pointer store must map it to the expected native class. A CreatedTypeRedirect to any
        /// other type is refused. It is read by reflection because the type is known only at run
        /// time.
        /// </summary>
        private static void RequireGeneratedType(
            Type type,
            string name,
            string assembly,
            nint expected)
        {
            if (type.FullName != name ||
                type.Assembly.GetName().Name != assembly ||
                type.IsGenericType ||
                expected == nint.Zero ||
                Il2CppClassPointerStore.GetNativeClassPointer(type) != expected)
                throw new NotSupportedException(
                    $"Particle trigger calls require the matching generated {name} identity.");
            var redirect = (Type)typeof(Il2CppClassPointerStore<>)
                .MakeGenericType(type)
                .GetField(nameof(Il2CppClassPointerStore<int>.CreatedTypeRedirect))!
                .GetValue(null)!;
            if (redirect != null && redirect != type)
                throw new NotSupportedException(
                    $"Particle trigger calls cannot use a redirected {name} wrapper.");
        }

        /// <summary>
        /// The generic form of the same identity check. It is used where the type is a compile-time
        /// parameter, so no reflection is needed.
        /// </summary>
        private static void RequireIdentity<T>(nint expected)
        {
            if (Il2CppClassPointerStore<T>.NativeClassPtr != expected ||
                Il2CppClassPointerStore<T>.CreatedTypeRedirect is { } redirect &&
                redirect != typeof(T))
                throw new NotSupportedException(
                    "A particle trigger argument native identity or wrapper redirect changed.");
        }

        /// <summary>
        /// Returns zero for a null or zero-pointer argument. Otherwise the object's class must be a
        /// reference type assignable to expected, and the pointer is returned for further checks.
        /// </summary>
        private static nint ValidateObject(Il2CppObjectBase? value, nint expected, string name)
        {
            var pointer = value?.Pointer ?? nint.Zero;
            if (pointer == nint.Zero)
                return pointer;
            var actual = IL2CPP.il2cpp_object_get_class(pointer);
            if (actual == nint.Zero ||
                IL2CPP.il2cpp_class_is_valuetype(actual) ||
                !IL2CPP.il2cpp_class_is_assignable_from(expected, actual))
                throw new NotSupportedException(
                    $"Particle triggers require a native {name} object.");
            return pointer;
        }

        /// <summary>
        /// Requires the exact Int32[] class. Any other class, even an assignable one, is rejected.
        /// </summary>
        private void ValidateIntArray(Il2CppStructArray<int>? array)
        {
            if (array is { Pointer: not (0)} &&
                IL2CPP.il2cpp_object_get_class(array.Pointer) != IntArray)
                throw new NotSupportedException(
                    "Particle trigger indices require exact native Int32[] vectors.");
        }

        /// <summary>
        /// Rank 1 alone is not enough, because a multidimensional array can have rank 1. The type
        /// must also be IL2CPP_TYPE_SZARRAY and not by-reference.
        /// </summary>
        private static bool IsVector(nint klass)
        {
            if (klass == nint.Zero || IL2CPP.il2cpp_class_get_rank(klass) != 1)
                return false;
            var type = IL2CPP.il2cpp_class_get_type(klass);
            return type != nint.Zero &&
                   !IL2CPP.il2cpp_type_is_byref(type) &&
                   IL2CPP.il2cpp_type_get_type(type) ==
                   (int)Il2CppTypeEnum.IL2CPP_TYPE_SZARRAY;
        }

        /// <summary>
        /// The field must be declared on owner itself, not inherited, and must have flag bit 0x10
        /// clear. Its offset must match exactly, and its type must be non-byref with exactly the
        /// expected class.
        /// </summary>
        private static void ValidateField(nint owner, string name, uint offset, nint expected)
        {
            var field = IL2CPP.il2cpp_class_get_field_from_name(owner, name);
            if (field == nint.Zero ||
                expected == nint.Zero ||
                IL2CPP.il2cpp_field_get_parent(field) != owner ||
                (IL2CPP.il2cpp_field_get_flags(field) & 0x10) != 0 ||
                IL2CPP.il2cpp_field_get_offset(field) != offset)
                throw new NotSupportedException(
                    $"Native particle trigger field {name} has an incompatible offset or owner.");
            var type = IL2CPP.il2cpp_field_get_type(field);
            if (type == nint.Zero ||
                IL2CPP.il2cpp_type_is_byref(type) ||
                IL2CPP.il2cpp_class_from_type(type) != expected)
                throw new NotSupportedException(
                    $"Native particle trigger field {name} has an incompatible type.");
        }

        /// <summary>
        /// Ten pointer-sized fields occupy offsets 0 to 72, and four 4-byte fields occupy 80, 84,
        /// 88 and 92. That gives a total of 96 bytes.
        /// </summary>
        private static unsafe bool MatchesFrame() =>
            sizeof(TriggerFrame) == 96 &&
            Marshal.OffsetOf<TriggerFrame>(nameof(TriggerFrame.Call)) == 0 &&
            Marshal.OffsetOf<TriggerFrame>(nameof(TriggerFrame.CreateHandle)) == 8 &&
            Marshal.OffsetOf<TriggerFrame>(nameof(TriggerFrame.System)) == 16 &&
            Marshal.OffsetOf<TriggerFrame>(nameof(TriggerFrame.Particles)) == 24 &&
            Marshal.OffsetOf<TriggerFrame>(nameof(TriggerFrame.Colliders)) == 32 &&
            Marshal.OffsetOf<TriggerFrame>(nameof(TriggerFrame.Indices)) == 40 &&
            Marshal.OffsetOf<TriggerFrame>(nameof(TriggerFrame.Starts)) == 48 &&
            Marshal.OffsetOf<TriggerFrame>(nameof(TriggerFrame.ColliderHandle)) == 56 &&
            Marshal.OffsetOf<TriggerFrame>(nameof(TriggerFrame.IndexHandle)) == 64 &&
            Marshal.OffsetOf<TriggerFrame>(nameof(TriggerFrame.StartHandle)) == 72 &&
            Marshal.OffsetOf<TriggerFrame>(nameof(TriggerFrame.Type)) == 80 &&
            Marshal.OffsetOf<TriggerFrame>(nameof(TriggerFrame.Count)) == 84 &&
            Marshal.OffsetOf<TriggerFrame>(nameof(TriggerFrame.Status)) == 88 &&
            Marshal.OffsetOf<TriggerFrame>(nameof(TriggerFrame.RootMask)) == 92;
    }

    /// <summary>
    /// Holds a native-job retain on the runtime for the duration of a call. It attaches the current
    /// thread only when no IL2CPP thread is current, and Dispose detaches only a thread this lease
    /// attached.
    /// </summary>
    private readonly struct CallLease : IDisposable
    {
        internal readonly Il2CppInteropRuntime Runtime;
        internal readonly nint Domain;
        private readonly nint thread;

        public CallLease()
        {
            Runtime = Il2CppInteropRuntime.Instance;
            Domain = nint.Zero;
            thread = nint.Zero;
            Runtime.RetainNativeJob();
            try
            {
                Domain = IL2CPP.il2cpp_domain_get();
                if (Domain == nint.Zero)
                    throw new InvalidOperationException(
                        "No active IL2CPP domain is available.");
                if (IL2CPP.il2cpp_thread_current() == nint.Zero)
                {
                    thread = IL2CPP.il2cpp_thread_attach(Domain);
                    if (thread == nint.Zero)
                        throw new InvalidOperationException(
                            "Could not attach the particle trigger call thread.");
                }
            }
            catch
            {
                // A failed constructor never reaches Dispose, so the retain taken above is
                // released here before rethrowing.
                Runtime.ReleaseNativeJob();
                throw;
            }
        }

        public void Dispose()
        {
            // The retain is released even if detaching the thread throws.
            try
            {
                if (thread != nint.Zero)
                    IL2CPP.il2cpp_thread_detach(thread);
            }
            finally
            {
                Runtime.ReleaseNativeJob();
            }
        }
    }

    /// <summary>
    /// Shared with the native adapter, which writes back Colliders, Indices, Starts, the three
    /// handles, Count, Status and RootMask. Any change to it must keep MatchesFrame and the adapter
    /// in agreement.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private struct TriggerFrame
    {
        internal nint Call;
        internal nint CreateHandle;
        internal nint System;
        internal nint Particles;
        internal nint Colliders;
        internal nint Indices;
        internal nint Starts;
        internal nint ColliderHandle;
        internal nint IndexHandle;
        internal nint StartHandle;
        internal int Type;
        internal int Count;
        internal uint Status;
        internal uint RootMask;
    }

    /// <summary>
    /// Guards the cached binding and every ArgumentContract slot.
    /// </summary>
    private static readonly object Gate = new();
    private static Binding? binding;

    /// <summary>
    /// Builds the binding lazily on the first call and reuses it afterwards. A later lease with a
    /// different runtime instance or domain is refused instead of rebinding. If the constructor
    /// throws, nothing is cached.
    /// </summary>
    private static Binding GetBinding(CallLease lease)
    {
        lock (Gate)
        {
            if (binding != null &&
                (!ReferenceEquals(binding.Runtime, lease.Runtime) ||
                 binding.Domain != lease.Domain))
                throw new NotSupportedException(
                    "Particle trigger bindings cannot survive runtime or domain replacement.");
            return binding ??= new(lease.Runtime, lease.Domain);
        }
    }
}

/*
 * Obtains native memory blocks that Unity's BurstCompilerService hands out per 128-bit key, and
 * exposes them to managed code either as a typed NativeSharedMemory<T> or as a boxed native
 * SharedStatic wrapper. Every allocation goes through Allocate, which holds the runtime's
 * NativeJobGate and then Gate, attaches the calling thread to IL2CPP if needed, and resolves and
 * caches the native allocation method on first use. That first use also ties the static state to
 * one runtime and domain. Context hashes come from HashContextIdentity, applied to either the CLR
 * or the IL2CPP assembly-qualified name. Per-type bindings are built once in static constructors
 * and re-checked against the active runtime on each use.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Startup;

namespace Il2CppInterop.Runtime.Injection;

/// <summary>
/// Shared state lives in static fields, so every allocation in the process uses the same cached
/// method and must come from the same runtime and domain.
/// </summary>
public static class NativeSharedMemory
{
    /// <summary>
    /// Set together with boundDomain on the first successful method resolution; from then on
    /// Allocate rejects any other runtime instance.
    /// </summary>
    private static Il2CppInteropRuntime boundRuntime;
    /// <summary>
    /// Guards boundRuntime, boundDomain and allocationMethod; it is always taken inside
    /// NativeJobGate, so both locks are acquired in the same order.
    /// </summary>
    private static readonly object Gate = new();
    private static IntPtr boundDomain;
    /// <summary>
    /// Native method pointer for GetOrCreateSharedMemory; zero until the first Allocate call
    /// resolves it.
    /// </summary>
    private static IntPtr allocationMethod;

    /// <summary>
    /// Passed by reference as the native Hash128 key, so its layout must match: two ulongs, 16
    /// bytes. ValidateKeyLayout checks the native side against sizeof(Key).
    /// </summary>
    private readonly struct Key
    {
        public readonly ulong Context;
        public readonly ulong SubContext;

        public Key(ulong context, ulong subContext)
        {
            Context = context;
            SubContext = subContext;
        }
    }

    /// <summary>
    /// Computed once per TContext from the CLR name, with no native calls, so it works even when
    /// the runtime is not started.
    /// </summary>
    private static class ManagedContext<TContext>
    {
        internal static readonly ulong Hash = HashContextIdentity(
            typeof(TContext).AssemblyQualifiedName ??
                throw new NotSupportedException("The managed context has no assembly-qualified identity."));
    }

    /// <summary>
    /// Holds the hash of IL2CPP's own name for TContext together with the runtime it was computed
    /// under. If Create throws inside the static constructor, the CLR rethrows a
    /// TypeInitializationException on every later access for that TContext.
    /// </summary>
    private sealed class NativeContext<TContext>
    {
        internal static readonly NativeContext<TContext> Instance;

        /// <summary>
        /// Kept so that callers can reject a cached hash once a different runtime has become the
        /// active one.
        /// </summary>
        internal readonly Il2CppInteropRuntime Runtime;
        internal readonly ulong Hash;

        static NativeContext()
        {
            Instance = Create();
        }

        private NativeContext(Il2CppInteropRuntime runtime, ulong hash)
        {
            Runtime = runtime;
            Hash = hash;
        }

        /// <summary>
        /// Runs under NativeJobGate so that class initialization and reflection calls do not
        /// overlap other native job work.
        /// </summary>
        private static unsafe NativeContext<TContext> Create()
        {
            var current = Il2CppInteropRuntime.Instance;
            lock (current.NativeJobGate)
            {
                RequireActive(current);
                // The native layouts this class relies on are only accepted for one platform,
                // architecture and Unity version; anything else fails here rather than reading the
                // wrong memory.
                if (!OperatingSystem.IsWindows() ||
                    System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture !=
                        System.Runtime.InteropServices.Architecture.X64 ||
                    current.UnityVersion != new Version(2022, 2, 16))
                {
                    throw new NotSupportedException("Native shared-memory context hashing requires Windows x64 Unity 2022.2.16.");
                }

                // Attaches the thread only if it is not already an IL2CPP thread, and detaches it
                // when Create returns or throws.
                using var _ = new SharedMemoryThread();
                var klass = Il2CppClassPointerStore<TContext>.NativeClassPtr;
                if (klass == IntPtr.Zero)
                {
                    throw new NotSupportedException("The shared-memory context has no native identity.");
                }

                // The class must be initialized before il2cpp_class_get_type and
                // il2cpp_type_get_object can return usable metadata.
                InjectorHelpers.InitializeClass((Il2CppClass*)klass);
                var type = IL2CPP.il2cpp_class_get_type(klass);
                if (type == IntPtr.Zero)
                {
                    throw new InvalidOperationException("The native context has no type metadata.");
                }

                var reflection = IL2CPP.il2cpp_type_get_object(type);
                if (reflection == IntPtr.Zero)
                {
                    throw new InvalidOperationException("The native context has no reflection identity.");
                }

                // A pinned strong handle keeps the reflection object from being collected or moved
                // while the managed wrapper reads from it.
                var strong = IL2CPP.il2cpp_gchandle_new(reflection, true);
                if (strong == IntPtr.Zero)
                {
                    throw new InvalidOperationException("Could not retain the native context identity.");
                }

                try
                {
                    var nativeType = new Il2CppSystem.Type(reflection);
                    var identity = nativeType.AssemblyQualifiedName;
                    // Keeps the wrapper reachable until the name has been read from the native
                    // object.
                    GC.KeepAlive(nativeType);
                    if (string.IsNullOrEmpty(identity))
                    {
                        throw new NotSupportedException("The native context has no assembly-qualified identity.");
                    }

                    // The name is hashed with the same function as the managed path, so the two
                    // hashes match only when the CLR and IL2CPP names are identical.
                    return new NativeContext<TContext>(current, HashContextIdentity(identity));
                }
                finally
                {
                    // Freed in every case, including when the name is empty and the method throws.
                    IL2CPP.il2cpp_gchandle_free(strong);
                }
            }
        }
    }

    /// <summary>
    /// Disposable scope that detaches the thread on exit only when it attached it; owned stays zero
    /// for a thread that was already attached.
    /// </summary>
    private readonly struct SharedMemoryThread : IDisposable
    {
        private readonly IntPtr owned;

        public SharedMemoryThread()
        {
            owned = IntPtr.Zero;
            var domain = IL2CPP.il2cpp_domain_get();
            if (domain == IntPtr.Zero)
            {
                throw new InvalidOperationException("No active IL2CPP domain is available.");
            }
            // Already attached, for example a game thread, so nothing is done and Dispose leaves
            // the thread alone.
            if (IL2CPP.il2cpp_thread_current() != IntPtr.Zero)
            {
                return;
            }

            owned = IL2CPP.il2cpp_thread_attach(domain);
            if (owned == IntPtr.Zero)
            {
                throw new InvalidOperationException("Could not attach the shared-memory caller to IL2CPP.");
            }
        }

        public void Dispose()
        {
            if (owned != IntPtr.Zero)
            {
                IL2CPP.il2cpp_thread_detach(owned);
            }
        }
    }

    /// <summary>
    /// Zero alignment becomes 4, and any other value must be a power of two. The size comes from
    /// the CLR layout of T, so every caller sharing a key must agree on T's size and on the
    /// alignment.
    /// </summary>
    public static NativeSharedMemory<T> GetOrCreate<T>(ulong contextHash,
        ulong subContextHash = 0,
        uint alignment = 0)
        where T : unmanaged
    {
        alignment = NormalizeAlignment(alignment);
        var current = Il2CppInteropRuntime.Instance;
        var storage = Allocate(current,
            contextHash,
            subContextHash,
            checked((uint)Unsafe.SizeOf<T>()),
            alignment);
        // The returned object re-checks on each access that the runtime which made the allocation
        // is still the active one.
        return new NativeSharedMemory<T>(current, storage, alignment);
    }

    /// <summary>
    /// Built once per storage/payload pair; it caches the native SharedStatic class and the byte
    /// offset of its buffer pointer inside a boxed instance.
    /// </summary>
    private sealed class SharedStaticBinding<TStorage, TValue>
        where TStorage : Il2CppObjectBase
    {
        internal static readonly SharedStaticBinding<TStorage, TValue> Instance;

        internal readonly Il2CppInteropRuntime Runtime;
        internal readonly IntPtr Class;
        internal readonly int Offset;

        static SharedStaticBinding()
        {
            Instance = Create();
        }

        private SharedStaticBinding(Il2CppInteropRuntime runtime, IntPtr klass, int offset)
        {
            Runtime = runtime;
            Class = klass;
            Offset = offset;
        }

        private static SharedStaticBinding<TStorage, TValue> Create()
        {
            var type = typeof(TStorage);
            // Checks on the managed side first: TStorage must be the SharedStatic wrapper from the
            // core module, specialised on TValue, and TValue must be a non-ref-like value type
            // with no managed references, because its bytes will live in native memory.
            if (!type.IsConstructedGenericType ||
                type.GetGenericArguments().Length != 1 ||
                type.GetGenericArguments()[0] != typeof(TValue) ||
                type.GetGenericTypeDefinition().FullName !=
                    "Unity.Collections.LowLevel.Unsafe.BurstLike+SharedStatic`1" ||
                type.Assembly.GetName().Name != "UnityEngine.CoreModule" ||
                !typeof(TValue).IsValueType ||
                typeof(TValue).IsByRefLike ||
                RuntimeHelpers.IsReferenceOrContainsReferences<TValue>())
            {
                throw new NotSupportedException("SharedStatic references require the exact native wrapper and reference-free CLR payload.");
            }

            var current = Il2CppInteropRuntime.Instance;
            lock (current.NativeJobGate)
            {
                RequireActive(current);
                if (!OperatingSystem.IsWindows() ||
                    System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture !=
                        System.Runtime.InteropServices.Architecture.X64 ||
                    current.UnityVersion != new Version(2022, 2, 16))
                {
                    throw new NotSupportedException("Native SharedStatic references require Windows x64 Unity 2022.2.16.");
                }

                var domain = IL2CPP.il2cpp_domain_get();
                if (domain == IntPtr.Zero)
                {
                    throw new InvalidOperationException("No active IL2CPP domain is available.");
                }

                var attached = IntPtr.Zero;
                try
                {
                    // The same attach-if-needed rule as SharedMemoryThread, written out inline;
                    // detaching happens in the finally block only for a thread attached here.
                    if (IL2CPP.il2cpp_thread_current() == IntPtr.Zero)
                    {
                        attached = IL2CPP.il2cpp_thread_attach(domain);
                        if (attached == IntPtr.Zero)
                        {
                            throw new InvalidOperationException("Could not attach the SharedStatic caller to IL2CPP.");
                        }
                    }

                    return Bind(current);
                }
                finally
                {
                    if (attached != IntPtr.Zero)
                    {
                        IL2CPP.il2cpp_thread_detach(attached);
                    }
                }
            }
        }

        /// <summary>
        /// Checks that the native classes match what the managed side assumes before any raw
        /// pointer arithmetic is done on boxes of TStorage.
        /// </summary>
        private static unsafe SharedStaticBinding<TStorage, TValue> Bind(Il2CppInteropRuntime runtime)
        {
            var storageClass = Il2CppClassPointerStore<TStorage>.NativeClassPtr;
            var valueClass = Il2CppClassPointerStore<TValue>.NativeClassPtr;
            if (storageClass == IntPtr.Zero || valueClass == IntPtr.Zero)
            {
                throw new NotSupportedException("SharedStatic or its payload has no native identity.");
            }

            InjectorHelpers.InitializeClass((Il2CppClass*)storageClass);
            InjectorHelpers.InitializeClass((Il2CppClass*)valueClass);
            uint storageSize = 0, valueSize = 0;
            // The storage struct must be exactly pointer-sized with no references, as must the
            // value written back for it, since it holds only the buffer pointer. The payload's
            // native size must equal the CLR size of TValue, so a ref TValue covers exactly the
            // native bytes.
            if (!IL2CPP.il2cpp_class_is_valuetype(storageClass) ||
                IL2CPP.il2cpp_class_has_references(storageClass) ||
                IL2CPP.il2cpp_class_value_size(storageClass, ref storageSize) != IntPtr.Size ||
                storageSize != (uint)IntPtr.Size ||
                !IL2CPP.il2cpp_class_is_valuetype(valueClass) ||
                IL2CPP.il2cpp_class_has_references(valueClass) ||
                IL2CPP.il2cpp_class_value_size(valueClass, ref valueSize) != Unsafe.SizeOf<TValue>())
            {
                throw new NotSupportedException("SharedStatic or its payload has a different native layout.");
            }

            var iterator = IntPtr.Zero;
            int offset = -1;
            // Walks every field; static fields are skipped, and exactly one instance field may
            // remain.
            for (IntPtr field; (field = IL2CPP.il2cpp_class_get_fields(storageClass, ref iterator)) != IntPtr.Zero;)
            {
                const int staticFlag = 0x10;
                if ((IL2CPP.il2cpp_field_get_flags(field) & staticFlag) != 0)
                {
                    continue;
                }

                // A second instance field, a different name or type, or an offset other than just
                // past the object header all mean the boxed layout differs from the one
                // GetSharedStaticValue reads.
                if (offset >= 0 ||
                    IL2CPP.il2cpp_field_get_name_(field) != "_buffer" ||
                    !NativeSharedMemory.IsVoidPointer(IL2CPP.il2cpp_field_get_type(field)) ||
                    IL2CPP.il2cpp_field_get_offset(field) != (uint)sizeof(Il2CppObject))
                {
                    throw new NotSupportedException("SharedStatic does not have the expected single native buffer field.");
                }

                // Field offsets for a value type are reported as if it were boxed, so the buffer
                // pointer sits right after the Il2CppObject header inside a box.
                offset = sizeof(Il2CppObject);
            }

            // A negative offset means no instance field was found at all.
            return offset < 0
                ? throw new NotSupportedException("SharedStatic's native buffer field is unavailable.")
                : new SharedStaticBinding<TStorage, TValue>(runtime, storageClass, offset);
        }
    }

    public static ulong GetManagedContextHash<TContext>()
    {
        return ManagedContext<TContext>.Hash;
    }

    /// <summary>
    /// Computes the native SharedStatic context hash with IL2CPP's own Type.AssemblyQualifiedName. This deliberately does
    /// not fall back to CLR names, preventing a successful-looking managed/native namespace split.
    /// </summary>
    public static ulong GetNativeContextHash<TContext>()
    {
        // Checked before touching NativeContext, so that its static constructor is not triggered
        // while the runtime is inactive; the cached context's own runtime is checked again
        // afterwards.
        var current = Il2CppInteropRuntime.Instance;
        RequireActive(current);
        var context = NativeContext<TContext>.Instance;
        RequireActive(context.Runtime);
        return context.Hash;
    }

    /// <summary>
    /// Allocates the shared buffer and boxes its address as a native SharedStatic, returning the
    /// wrapper for that box. The same key, size and alignment rules as GetOrCreate apply.
    /// </summary>
    public static unsafe TStorage CreateSharedStatic<TStorage, TValue>(ulong contextHash,
        ulong subContextHash = 0,
        uint alignment = 0)
        where TStorage : Il2CppObjectBase
    {
        alignment = NormalizeAlignment(alignment);
        var current = Il2CppInteropRuntime.Instance;
        RequireActive(current);
        // Reading Instance may run SharedStaticBinding's static constructor, which takes
        // NativeJobGate itself, so it is done before the lock below.
        var binding = SharedStaticBinding<TStorage, TValue>.Instance;
        lock (current.NativeJobGate)
        {
            RequireActive(current);
            RequireActive(binding.Runtime);
            // Allocate attaches the thread only when it finds none, so with this scope already
            // open it does not attach or detach again.
            using var _ = new SharedMemoryThread();
            var storage = Allocate(current,
                contextHash,
                subContextHash,
                checked((uint)Unsafe.SizeOf<TValue>()),
                alignment);
            // The storage struct's only field is the buffer pointer, so boxing the address of the
            // local pointer yields a box whose _buffer holds the allocated memory.
            var box = IL2CPP.il2cpp_value_box(binding.Class, (IntPtr)(&storage));
            if (box == IntPtr.Zero)
            {
                throw new OutOfMemoryException("Native SharedStatic boxing failed.");
            }

            // The strong handle keeps the fresh box alive until the pool has produced a wrapper
            // for it.
            var retained = IL2CPP.il2cpp_gchandle_new(box, true);
            if (retained == IntPtr.Zero)
            {
                throw new InvalidOperationException("Could not retain the native SharedStatic box.");
            }
            try
            {
                var wrapper = Il2CppObjectPool.Get<TStorage>(box);
                return wrapper ?? throw new InvalidOperationException("The native SharedStatic box has no wrapper.");
            }
            finally
            {
                IL2CPP.il2cpp_gchandle_free(retained);
            }
        }
    }

    /// <summary>
    /// Returns a ref straight into the native buffer, so writes through it are seen by every holder
    /// of the same key; the ref stays usable only as long as Unity keeps that memory.
    /// </summary>
    public static unsafe ref TValue GetSharedStaticValue<TStorage, TValue>(TStorage source)
        where TStorage : Il2CppObjectBase
    {
        ArgumentNullException.ThrowIfNull(source);
        var current = Il2CppInteropRuntime.Instance;
        RequireActive(current);
        var binding = SharedStaticBinding<TStorage, TValue>.Instance;
        RequireActive(binding.Runtime);
        var storage = source.Pointer;
        // The first word of an IL2CPP object is its class pointer; comparing it with the bound
        // class rejects wrappers of some other type before reading at the cached offset.
        if (storage == IntPtr.Zero || *(IntPtr*)storage != binding.Class)
        {
            throw new ArgumentException("The wrapper does not contain the expected native SharedStatic value.", nameof(source));
        }

        // Reads the _buffer field at the offset found in Bind, for example 16 bytes into the box
        // when the object header is 16 bytes.
        var memory = *(IntPtr*)((byte*)storage + binding.Offset);
        if (memory == IntPtr.Zero)
        {
            throw new InvalidOperationException("The SharedStatic buffer has not been initialized.");
        }

        // Keeps the wrapper, and so its native object, reachable until the buffer pointer has been
        // read.
        GC.KeepAlive(source);
        return ref Unsafe.AsRef<TValue>(memory.ToPointer());
    }

    /// <summary>
    /// Example: 0 becomes 4; 8 passes because 8 &amp; 7 is 0; 12 fails because 12 &amp; 11 is 8.
    /// </summary>
    private static uint NormalizeAlignment(uint alignment)
    {
        if (alignment == 0)
        {
            alignment = 4;
        }
        return (alignment & (alignment - 1)) != 0
            ? throw new ArgumentOutOfRangeException(nameof(alignment), "Shared-memory alignment must be a power of two.")
            : alignment;
    }

    /// <summary>
    /// Every public allocation path ends here. It returns Unity's pointer for the key, which may be
    /// memory already handed out to an earlier caller with the same key.
    /// </summary>
    private static unsafe IntPtr Allocate(Il2CppInteropRuntime current,
        ulong contextHash,
        ulong subContextHash,
        uint size,
        uint alignment)
    {
        // Monitor locks are reentrant, so callers that already hold NativeJobGate, such as
        // CreateSharedStatic, can enter again here.
        lock (current.NativeJobGate)
        {
            RequireActive(current);
            if (!OperatingSystem.IsWindows() ||
                System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture !=
                    System.Runtime.InteropServices.Architecture.X64 ||
                current.UnityVersion != new Version(2022, 2, 16))
            {
                throw new NotSupportedException("Native shared memory requires Windows x64 Unity 2022.2.16.");
            }

            var domain = IL2CPP.il2cpp_domain_get();
            if (domain == IntPtr.Zero)
            {
                throw new InvalidOperationException("No active IL2CPP domain is available.");
            }

            lock (Gate)
            {
                // Once bound, a different runtime object or a different domain pointer is refused,
                // because the cached method pointer belongs to the first pair.
                if (boundRuntime is not null && (!ReferenceEquals(boundRuntime, current) || domain != boundDomain))
                {
                    throw new NotSupportedException(
                        "Native shared-memory bindings cannot survive runtime or domain replacement.");
                }

                var attached = IntPtr.Zero;
                try
                {
                    if (IL2CPP.il2cpp_thread_current() == IntPtr.Zero)
                    {
                        attached = IL2CPP.il2cpp_thread_attach(domain);
                        if (attached == IntPtr.Zero)
                        {
                            throw new InvalidOperationException("Could not attach the shared-memory caller to IL2CPP.");
                        }
                    }

                    // Resolution happens once; if it throws, nothing is cached and the next call
                    // tries again.
                    if (allocationMethod == IntPtr.Zero)
                    {
                        allocationMethod = ResolveAllocationMethod();
                        boundRuntime = current;
                        boundDomain = domain;
                    }

                    var key = new Key(contextHash, subContextHash);
                    // il2cpp_runtime_invoke takes one pointer per parameter; the key is passed by
                    // address to match its by-ref parameter, and size and alignment by address as
                    // value types.
                    var arguments = stackalloc void*[3];
                    arguments[0] = &key;
                    arguments[1] = &size;
                    arguments[2] = &alignment;
                    var exception = IntPtr.Zero;
                    // A null instance is passed because the method was checked to be static; a
                    // native exception is raised as a managed one before the result is read.
                    var result = IL2CPP.il2cpp_runtime_invoke(allocationMethod, IntPtr.Zero, arguments, ref exception);
                    Il2CppException.RaiseExceptionIfNecessary(exception);
                    // Null means Unity refused the request, which the message links to a key
                    // already used with a different size or alignment.
                    if (result == IntPtr.Zero)
                    {
                        throw new InvalidOperationException(
                            "Unity did not provide shared storage. The key may already use a different size or alignment.");
                    }
                    // Example: with alignment 16, a pointer ending in 0x08 gives 0x08 & 15 = 8 and
                    // is rejected.
                    if (((nint)result.ToPointer() & (alignment - 1)) != 0)
                    {
                        throw new InvalidOperationException("Unity returned shared storage with an unexpected alignment.");
                    }
                    return result;
                }
                finally
                {
                    if (attached != IntPtr.Zero)
                    {
                        IL2CPP.il2cpp_thread_detach(attached);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Computes 64-bit FNV-1a over each UTF-16 code unit, feeding the low byte and then the high
    /// byte. For "A" (0x0041) the hash is xored with 0x41 and multiplied, then xored with 0 and
    /// multiplied again. Multiplication wraps silently, and an empty string returns the starting
    /// value unchanged.
    /// </summary>
    public static ulong HashContextIdentity(string identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        var hash = 14695981039346656037UL;
        foreach (var character in identity)
        {
            hash = (hash ^ (byte)character) * 1099511628211;
            hash = (hash ^ (byte)(character >> 8)) * 1099511628211;
        }
        return hash;
    }

    /// <summary>
    /// Used at every entry point and by NativeSharedMemory&lt;T&gt;, so a binding or allocation
    /// made under one runtime fails with this error once another runtime becomes Instance or the
    /// runtime is not ready.
    /// </summary>
    internal static void RequireActive(Il2CppInteropRuntime current)
    {
        if (!current.NativeJobsReady || !ReferenceEquals(Il2CppInteropRuntime.Instance, current))
        {
            throw new InvalidOperationException("Native shared memory requires the active, started IL2CPP runtime.");
        }
    }

    /// <summary>
    /// Finds the static, non-generic GetOrCreateSharedMemory overload whose signature is (ref
    /// Hash128, uint, uint) returning void*, after confirming that Hash128 matches Key.
    /// </summary>
    private static unsafe IntPtr ResolveAllocationMethod()
    {
        var keyClass = IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "UnityEngine", "Hash128");
        ValidateKeyLayout(keyClass);

        var owner = IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll",
            "Unity.Burst.LowLevel", "BurstCompilerService");
        if (owner == IntPtr.Zero)
        {
            throw new MissingMethodException("Native BurstCompilerService is unavailable.");
        }
        InjectorHelpers.InitializeClass((Il2CppClass*)owner);
        var uintClass = Il2CppClassPointerStore<uint>.NativeClassPtr;
        if (uintClass == IntPtr.Zero)
        {
            throw new NotSupportedException("Native UInt32 identity is unavailable.");
        }

        var iterator = IntPtr.Zero;
        IntPtr exactMethod = IntPtr.Zero;
        // Methods that differ in any checked part of the signature are skipped rather than
        // rejected, so other overloads with the same name do no harm.
        for (IntPtr method; (method = IL2CPP.il2cpp_class_get_methods(owner, ref iterator)) != IntPtr.Zero;)
        {
            if (IL2CPP.il2cpp_method_get_name_(method) != "GetOrCreateSharedMemory" ||
                IL2CPP.il2cpp_method_is_instance(method) ||
                IL2CPP.il2cpp_method_is_generic(method) ||
                IL2CPP.il2cpp_method_is_inflated(method) ||
                IL2CPP.il2cpp_method_get_param_count(method) != 3 ||
                !IsVoidPointer(IL2CPP.il2cpp_method_get_return_type(method)) ||
                !IsExactParameter(IL2CPP.il2cpp_method_get_param(method, 0), keyClass, byRef: true) ||
                !IsExactParameter(IL2CPP.il2cpp_method_get_param(method, 1), uintClass, false) ||
                !IsExactParameter(IL2CPP.il2cpp_method_get_param(method, 2), uintClass, false))
            {
                continue;
            }
            // A second exact match throws instead of picking one.
            if (exactMethod != IntPtr.Zero)
            {
                throw new AmbiguousMatchException("Native shared-memory allocation is ambiguous.");
            }

            // The method needs both a native entry point and an invoker, since
            // il2cpp_runtime_invoke calls it through the invoker.
            var wrapped = UnityVersionHandler.Wrap(
                (Il2CppMethodInfo*)method);
            if (wrapped is null ||
                wrapped.MethodPointer == IntPtr.Zero ||
                wrapped.InvokerMethod == IntPtr.Zero)
            {
                throw new MissingMethodException("Native shared-memory allocation has no callable implementation.");
            }
            exactMethod = method;
        }

        return exactMethod == IntPtr.Zero
            ? throw new MissingMethodException("The exact native shared-memory allocation method is unavailable.")
            : exactMethod;
    }

    /// <summary>
    /// True only for an unmanaged pointer type whose element type is void; a by-ref type or a
    /// pointer to any other type returns false.
    /// </summary>
    private static unsafe bool IsVoidPointer(IntPtr type)
    {
        if (type == IntPtr.Zero)
        {
            return false;
        }
        var wrapped = UnityVersionHandler.Wrap((Il2CppTypeStruct*)type);
        // For a pointer type, Data refers to the pointee's type description, which is then checked
        // for VOID.
        if (wrapped is not null &&
            !wrapped.ByRef &&
            !wrapped.ValueType &&
            wrapped.Type == Il2CppTypeEnum.IL2CPP_TYPE_PTR &&
            wrapped.Data != IntPtr.Zero)
        {
            var pointee = UnityVersionHandler.Wrap((Il2CppTypeStruct*)wrapped.Data);
            return pointee is not null && pointee.Type == Il2CppTypeEnum.IL2CPP_TYPE_VOID;
        }
        return false;
    }

    /// <summary>
    /// Compares the by-ref flag as well as the class, so a plain uint does not match a ref uint; it
    /// is also used for field types.
    /// </summary>
    private static bool IsExactParameter(IntPtr type, IntPtr klass, bool byRef)
    {
        return type != IntPtr.Zero &&
            IL2CPP.il2cpp_type_is_byref(type) == byRef &&
            IL2CPP.il2cpp_class_from_type(type) == klass;
    }

    /// <summary>
    /// Makes sure native Hash128 can be filled from Key's bytes: a 16-byte value type with no
    /// references that has an 8 written back for it, and exactly two ulong instance fields in the
    /// order of Key.
    /// </summary>
    private static unsafe void ValidateKeyLayout(IntPtr klass)
    {
        if (klass == IntPtr.Zero)
        {
            throw new NotSupportedException("Native Hash128 is unavailable.");
        }
        InjectorHelpers.InitializeClass((Il2CppClass*)klass);
        uint align = 0;
        if (!IL2CPP.il2cpp_class_is_valuetype(klass) ||
            IL2CPP.il2cpp_class_has_references(klass) ||
            IL2CPP.il2cpp_class_value_size(klass, ref align) != sizeof(Key) ||
            align != 8)
        {
            throw new NotSupportedException("Native Hash128 does not have the expected two-word layout.");
        }
        var uint64Class = Il2CppClassPointerStore<ulong>.NativeClassPtr;
        if (uint64Class == IntPtr.Zero)
        {
            throw new NotSupportedException("Native UInt64 identity is unavailable.");
        }
        var iterator = IntPtr.Zero;
        int fields = 0;
        for (IntPtr field; (field = IL2CPP.il2cpp_class_get_fields(klass, ref iterator)) != IntPtr.Zero;)
        {
            const int staticFlag = 0x10;
            if ((IL2CPP.il2cpp_field_get_flags(field) & staticFlag) != 0)
            {
                continue;
            }
            var name = IL2CPP.il2cpp_field_get_name_(field);
            // Each expected name gets one bit, 1 for u64_0 and 2 for u64_1; any other name gets 0
            // and fails below.
            var bit = name == "u64_0" ? 1 : name == "u64_1" ? 2 : 0;
            var offset = bit == 1 ? 0 : sizeof(ulong);
            // The offsets are checked in boxed form: u64_0 just after the object header and u64_1
            // eight bytes later. A repeated name fails because its bit is already set.
            if (bit == 0 || (fields & bit) != 0 ||
                IL2CPP.il2cpp_field_get_offset(field) != (uint)(sizeof(Il2CppObject) + offset) ||
                !IsExactParameter(IL2CPP.il2cpp_field_get_type(field), uint64Class, false))
            {
                throw new NotSupportedException("Native Hash128 fields differ from the expected key layout.");
            }
            fields |= bit;
        }
        // 3 means both bits were set, so neither field is missing.
        if (fields != 3)
        {
            throw new NotSupportedException("Native Hash128 key fields are incomplete.");
        }
    }
}

/// <summary>
/// Typed view of one native allocation. It owns no memory and never frees it; it only rechecks that
/// the allocating runtime is still the active one.
/// </summary>
public sealed class NativeSharedMemory<T> where T : unmanaged
{
    private readonly nint pointer;
    private readonly Il2CppInteropRuntime runtime;

    internal NativeSharedMemory(Il2CppInteropRuntime runtime, nint pointer, uint alignment)
    {
        this.runtime = runtime;
        this.pointer = pointer;
        Alignment = alignment;
    }

    public uint Alignment { get; }
    /// <summary>
    /// The CLR size of T, which is the size that was requested from Unity for this key.
    /// </summary>
    public int Size => Unsafe.SizeOf<T>();

    public nint Pointer
    {
        get
        {
            NativeSharedMemory.RequireActive(runtime);
            return pointer;
        }
    }

    /// <summary>
    /// Returns a ref into the native block, so reads and writes go straight to the memory shared by
    /// every holder of the key.
    /// </summary>
    public unsafe ref T Value
    {
        get
        {
            NativeSharedMemory.RequireActive(runtime);
            return ref Unsafe.AsRef<T>(pointer.ToPointer());
        }
    }
}

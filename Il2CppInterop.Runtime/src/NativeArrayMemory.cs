/*
 * Lets managed code use native memory and value layouts from the IL2CPP runtime, by calling Unity
 * allocation and copy routines through il2cpp_runtime_invoke. Each public entry point first opens
 * a CallLease, which holds a native-job retain on the runtime and makes sure the calling thread is
 * attached to the current IL2CPP domain. Under that lease it fetches a cached binding (Binding for
 * raw memory, NativeValueBinding<TValue> for boxed value types). Before reuse, each binding is
 * checked against the lease's runtime and domain. Container view methods hand the lease-scoped
 * work to NativeJobContainerCodec. Native exceptions are turned into managed ones through a
 * caller-supplied factory.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Startup;

namespace Il2CppInterop.Runtime.Injection;

public static class NativeArrayMemory
{
    /// <summary>
    /// Per-T cache of element size and alignment; the static initializer runs once per closed T, so
    /// the checks below run on first use only.
    /// </summary>
    private static class ElementLayout<T> where T : struct
    {
        /// <summary>
        /// An exception thrown by Create during type initialization surfaces as
        /// TypeInitializationException and is rethrown on every later access for that T.
        /// </summary>
        internal static readonly (int Size, int Alignment) Shape = Create();
        private static (int Size, int Alignment) Create()
        {
            // Element storage is raw native memory, so any managed reference inside T is rejected
            // outright.
            if (RuntimeHelpers.IsReferenceOrContainsReferences<T>())
                throw new NotSupportedException("Native array elements cannot contain CLR references.");
            var layout = ManagedValueLayout.Create(typeof(T));
            // The computed native layout must agree byte for byte with the CLR's own size of T;
            // otherwise indexing by Unsafe.SizeOf<T>() would stride differently from the native
            // layout.
            if (layout.Size != Unsafe.SizeOf<T>())
                throw new NotSupportedException("Native array element layout does not match its CLR storage.");
            return (layout.Size, layout.Alignment);
        }
    }

    /// <summary>
    /// Resolved method handles for Unity's UnsafeUtility allocation routines, built once by
    /// GetBinding and tied to one runtime instance and domain.
    /// </summary>
    private sealed class Binding
    {
        internal readonly Il2CppInteropRuntime Runtime;
        /// <summary>
        /// Allocate, Free, Copy and Clear are method handles passed straight to
        /// il2cpp_runtime_invoke by the public methods of the outer class.
        /// </summary>
        internal readonly IntPtr Domain, Allocate, Free, Copy, Clear;
        internal unsafe Binding(Il2CppInteropRuntime runtime, IntPtr domain)
        {
            // Binding is refused on any other OS, architecture or Unity version, since the
            // resolved signatures are only checked against that exact runtime.
            if (!OperatingSystem.IsWindows() || RuntimeInformation.ProcessArchitecture != Architecture.X64 ||
                runtime.UnityVersion != new Version(2022, 2, 16))
                throw new PlatformNotSupportedException("Native array memory requires the matched Windows x64 Unity 2022.2.16 runtime.");
            Runtime = runtime; Domain = domain;
            var unsafeUtility = IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "Unity.Collections.LowLevel.Unsafe", "UnsafeUtility");
            var allocator = IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "Unity.Collections", "Allocator");
            if (unsafeUtility == IntPtr.Zero || allocator == IntPtr.Zero) throw new NotSupportedException("Native Unity allocation types are unavailable.");
            // The class is initialized before its methods are resolved, so that static setup has
            // run before the first invoke.
            InjectorHelpers.InitializeClass((Il2CppClass*)unsafeUtility);
            var allocatorInt = Il2CppClassPointerStore<int>.NativeClassPtr;
            var longType = Il2CppClassPointerStore<long>.NativeClassPtr;
            if (allocatorInt == IntPtr.Zero || longType == IntPtr.Zero) throw new NotSupportedException("Native integer identities are unavailable.");
            // The Allocator enum must be 4 bytes with 4-byte alignment and a single int value__
            // field at offset 0, so passing an int by address matches its native layout.
            NativeJobBindings.ValidateLayout(allocator, 4, 4, ("value__", 0, allocatorInt));
            // Parameter tuples give each argument's class identity; IntPtr.Zero marks a raw
            // pointer argument. MallocTracked takes a long size, an int alignment, an Allocator
            // and a further int.
            Allocate = NativeJobBindings.ResolvePointerReturn(unsafeUtility, "MallocTracked", (longType, false), (allocatorInt, false), (allocator, false), (allocatorInt, false));
            Free     = NativeJobBindings.Resolve(unsafeUtility, "FreeTracked", IntPtr.Zero, (IntPtr.Zero, false), (allocator, false));
            Copy     = NativeJobBindings.Resolve(unsafeUtility, "MemCpy", IntPtr.Zero, (IntPtr.Zero, false), (IntPtr.Zero, false), (longType, false));
            Clear    = NativeJobBindings.Resolve(unsafeUtility, "MemClear", IntPtr.Zero, (IntPtr.Zero, false), (longType, false));
        }
    }

    /// <summary>
    /// Guards the lazy creation and the identity check of the shared binding.
    /// </summary>
    private static readonly object Gate = new();
    private static Binding? binding;

    /// <summary>
    /// Scopes one native call: the constructor retains the runtime and attaches the thread if
    /// needed, and Dispose undoes exactly that, so each use must be wrapped in using.
    /// </summary>
    private readonly struct CallLease : IDisposable
    {
        internal readonly Il2CppInteropRuntime Runtime;
        internal readonly IntPtr Domain;
        private readonly IntPtr thread;
        /// <summary>
        /// Fields are zeroed first so that, if a later step throws, the partly built lease holds no
        /// stale values.
        /// </summary>
        public CallLease()
        {
            Runtime = Il2CppInteropRuntime.Instance; Domain = IntPtr.Zero; thread = IntPtr.Zero;
            // The retain is taken before any IL2CPP call, and the catch below releases it on any
            // failure, so the retain and release calls stay balanced.
            Runtime.RetainNativeJob();
            try
            {
                Domain = IL2CPP.il2cpp_domain_get();
                if (Domain == IntPtr.Zero) throw new InvalidOperationException("No active IL2CPP domain is available.");
                // The thread is only attached when it is not already attached, and only then is
                // the attached handle kept; an already attached thread is left untouched on
                // Dispose.
                if (IL2CPP.il2cpp_thread_current() == IntPtr.Zero)
                {
                    thread = IL2CPP.il2cpp_thread_attach(Domain);
                    if (thread == IntPtr.Zero) throw new InvalidOperationException("Could not attach the native allocation thread.");
                }
            }
            catch { Runtime.ReleaseNativeJob(); throw; }
        }
        public void Dispose()
        {
            // Detaching comes first, but the finally makes sure the runtime retain is released
            // even if detach throws.
            try { if (thread != IntPtr.Zero) IL2CPP.il2cpp_thread_detach(thread); }
            finally { Runtime.ReleaseNativeJob(); }
        }
    }

    /// <summary>
    /// Returns the cached (size, alignment) of T, and throws the same initialization error on every
    /// call if T was rejected.
    /// </summary>
    public static (int Size, int Alignment) GetElementLayout<T>() where T : struct => ElementLayout<T>.Shape;

    /// <summary>
    /// Asks GameAssembly for the byte size of an object header, which is checked against the
    /// managed Il2CppObject struct size.
    /// </summary>
    [DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl, EntryPoint = "il2cpp_object_header_size")]
    private static extern uint NativeValueObjectHeaderSize();

    /// <summary>
    /// Per-TValue description of a native value type's class, type, payload size and boxing header,
    /// used to copy values between raw memory and IL2CPP boxes.
    /// </summary>
    private sealed class NativeValueBinding<TValue> where TValue : Il2CppObjectBase
    {
        /// <summary>
        /// Published with Volatile.Write after full construction, so readers of Get never see a
        /// partly built instance.
        /// </summary>
        private static NativeValueBinding<TValue>? cached;
        internal readonly IntPtr Class;
        internal readonly int Size;
        internal readonly Func<IntPtr, TValue> Wrap;
        private readonly Il2CppInteropRuntime runtime;
        private readonly IntPtr domain, type;
        private readonly uint header;
        /// <summary>
        /// Built under a live lease; the runtime and domain are captured so RequireCurrent can
        /// reject reuse after either changes.
        /// </summary>
        private unsafe NativeValueBinding(CallLease lease)
        {
            runtime = lease.Runtime; domain = lease.Domain;
            if (!OperatingSystem.IsWindows() || RuntimeInformation.ProcessArchitecture != Architecture.X64 ||
                runtime.UnityVersion != new Version(2022, 2, 16))
                throw new PlatformNotSupportedException("Native array values require the matched Windows x64 Unity 2022.2.16 runtime.");
            var managed = typeof(TValue);
            // TValue must be a concrete, closed wrapper deriving from Il2CppSystem.ValueType and
            // constructible from a native pointer, since Wrap creates it from a box pointer.
            if (!managed.IsClass || managed.IsAbstract || managed.ContainsGenericParameters ||
                !typeof(Il2CppSystem.ValueType).IsAssignableFrom(managed) ||
                managed.GetConstructor([typeof(IntPtr)]) is null)
                throw new NotSupportedException("Native array values require an exact closed, nonabstract value wrapper with an IntPtr constructor.");

            Class = Il2CppClassPointerStore<TValue>.NativeClassPtr;
            // Checked before the class pointer is trusted, so a wrapper type redirected to another
            // type is refused.
            RequireWrapperIdentity();
            if (Class == IntPtr.Zero) throw new NotSupportedException("The native array value has no native class identity.");
            InjectorHelpers.InitializeClass((Il2CppClass*)Class);
            type = IL2CPP.il2cpp_class_get_type(Class);
            // The native class must be a closed, non-abstract value type without references, and
            // its type must map back to the same class; a generic class must be inflated.
            if (!IL2CPP.il2cpp_class_is_valuetype(Class) || IL2CPP.il2cpp_class_is_abstract(Class) || IL2CPP.il2cpp_class_has_references(Class) ||
                ((managed.IsGenericType || IL2CPP.il2cpp_class_is_generic(Class)) && !IL2CPP.il2cpp_class_is_inflated(Class)) ||
                type == IntPtr.Zero || IL2CPP.il2cpp_type_is_byref(type) || IL2CPP.il2cpp_class_from_type(type) != Class)
                throw new NotSupportedException("Native array values require closed, reference-free native value identities; untracked buffers cannot root native references.");
            // il2cpp_class_value_size fills in the alignment through the ref argument.
            uint alignment = 0;
            Size = IL2CPP.il2cpp_class_value_size(Class, ref alignment);
            header = NativeValueObjectHeaderSize();
            // Size must be positive, alignment a power of two up to 128 (8 & 7 is 0 and passes, 12
            // & 11 is 8 and fails). A box must be exactly header plus Size; for example, a 16-byte
            // header and 12-byte value give instance size 28. The array stride must equal Size.
            if (Size <= 0 || alignment == 0 || alignment > 128 || (alignment & (alignment - 1)) != 0 ||
                header != (uint)sizeof(Il2CppObject) ||
                IL2CPP.il2cpp_class_instance_size(Class) != (int)(header + Size) ||
                IL2CPP.il2cpp_class_array_element_size(Class) != Size)
                throw new NotSupportedException("The native array value has no bounded boxed payload, alignment or array stride.");
            // Wrap builds a TValue around a native box pointer; ReadNativeValue checks that the
            // result keeps that exact pointer.
            Wrap = Il2CppObjectBase.InitializerStore<TValue>.Initializer;
        }
        private static readonly object BindingGate = new();
        /// <summary>
        /// Double-checked lazy creation: the lock is only taken while nothing is cached, and the
        /// second read inside the lock stops two threads from both building it.
        /// </summary>
        internal static NativeValueBinding<TValue> Get(CallLease lease)
        {
            var current = Volatile.Read(ref cached);
            if (current is null)
            {
                lock (BindingGate)
                {
                    current = cached;
                    if (current is null)
                    {
                        current = new NativeValueBinding<TValue>(lease);
                        // A new binding is validated before publishing, so a failed check leaves
                        // nothing cached.
                        current.RequireCurrent(lease);
                        Volatile.Write(ref cached, current);
                    }
                }
            }
            // Every call re-checks the cached binding against the current lease, runtime, domain
            // and class identity.
            current.RequireCurrent(lease);
            return current;
        }
        private static void RequireWrapperIdentity()
        {
            var redirect = Il2CppClassPointerStore<TValue>.CreatedTypeRedirect;
            if (redirect is not null && redirect != typeof(TValue))
                throw new NotSupportedException("Native array values cannot use a redirected wrapper type.");
        }
        /// <summary>
        /// Throws if the runtime, domain, wrapper redirect, class pointer or type pointer differ
        /// from the values captured at construction.
        /// </summary>
        private void RequireCurrent(CallLease lease)
        {
            if (!ReferenceEquals(runtime, lease.Runtime) || domain != lease.Domain || IL2CPP.il2cpp_domain_get() != domain)
                throw new NotSupportedException("Native array value bindings cannot survive runtime or domain replacement.");
            RequireWrapperIdentity();
            if (Il2CppClassPointerStore<TValue>.NativeClassPtr != Class || IL2CPP.il2cpp_class_get_type(Class) != type || IL2CPP.il2cpp_class_from_type(type) != Class)
                throw new NotSupportedException("Native array value bindings cannot survive native class or type replacement.");
        }
        /// <summary>
        /// Checks that the target buffer is non-null, holds at least Size bytes and does not run
        /// past the top of the address space.
        /// </summary>
        internal unsafe void RequireBuffer(IntPtr address, long availableBytes)
        {
            if (address == IntPtr.Zero) throw new ArgumentNullException(nameof(address));
            if (availableBytes < Size) throw new ArgumentOutOfRangeException(nameof(availableBytes), "The buffer cannot hold the complete native value.");
            // Written as address > MaxValue - Size, which avoids overflow in the address + Size
            // sum it stands for.
            if ((ulong)address.ToPointer() > ulong.MaxValue - unchecked((uint)Size))
                throw new ArgumentException("The native value byte-address extent wraps the native address space.", nameof(address));
        }
        /// <summary>
        /// Creates a pinned GC handle, so the box cannot move while its payload is read or written
        /// by address.
        /// </summary>
        internal static IntPtr Pin(IntPtr box)
        {
            if (box == IntPtr.Zero) throw new InvalidOperationException("The native array value has no box to pin.");
            // The second argument asks for a pinned handle.
            var pin = IL2CPP.il2cpp_gchandle_new(box, true);
            if (pin == IntPtr.Zero) throw new InvalidOperationException("The native array value could not be pinned.");
            return pin;
        }
        internal static IntPtr Target(IntPtr pin)
        {
            var target = IL2CPP.il2cpp_gchandle_get_target(pin);
            if (target == IntPtr.Zero) throw new InvalidOperationException("The native array value pin has no target.");
            return target;
        }
        /// <summary>
        /// Returns the unboxed payload address after checking the box's class and that the payload
        /// sits exactly header bytes past the box start.
        /// </summary>
        internal unsafe IntPtr Payload(IntPtr box)
        {
            if (IL2CPP.il2cpp_object_get_class(box) != Class) throw new InvalidCastException("The native array value box has a different native class.");
            var payload = IL2CPP.il2cpp_object_unbox(box);
            var start = (ulong)box.ToPointer();
            // The bound check comes before start + header is used, so the sum cannot wrap.
            if (payload == IntPtr.Zero || start > ulong.MaxValue - header - unchecked((uint)Size) || (ulong)payload.ToPointer() != start + header)
                throw new InvalidOperationException("The native array value box has no bounded payload at the expected header offset.");
            return payload;
        }
    }

    /// <summary>
    /// Allocates byteCount bytes through Unity's tracked allocator; a zero result is only accepted
    /// for a zero-byte request.
    /// </summary>
    public static unsafe IntPtr AllocateTracked(long byteCount, int alignment, int allocator,
        Func<Il2CppObjectBase, Exception> exceptionFactory)
    {
        ArgumentNullException.ThrowIfNull(exceptionFactory);
        if (byteCount < 0) throw new ArgumentOutOfRangeException(nameof(byteCount));
        // Alignment must be a power of two from 1 to 128, the same rule NativeValueBinding applies
        // to value types.
        if (alignment < 1 || alignment > 128 || (alignment & (alignment - 1)) != 0)
            throw new ArgumentOutOfRangeException(nameof(alignment));
        // Allocator values 0 and 1 are rejected here and by FreeTracked.
        if (allocator <= 1) throw new ArgumentOutOfRangeException(nameof(allocator), "An owning Unity allocator is required.");

        // The lease stays open until the method returns, so the thread stays attached across the
        // invoke.
        using var lease = new CallLease();
        var value = GetBinding(lease);
        // Passed by address as the fourth MallocTracked argument, with value zero.
        var pendingType = 0;
        // il2cpp_runtime_invoke takes an array of argument pointers; value arguments are passed by
        // the address of these locals, which live on the stack for the duration of the call.
        var parameters = stackalloc void*[]
        {
            &byteCount,
            &alignment,
            &allocator,
            &pendingType
        };
        IntPtr pendingException = IntPtr.Zero;
        // A static method is invoked, so the instance pointer is zero; a native exception is
        // reported through pendingException rather than thrown.
        var allocation = IL2CPP.il2cpp_runtime_invoke(value.Allocate, IntPtr.Zero, parameters, ref pendingException);
        RaiseException(pendingException, exceptionFactory);
        // The native exception is raised before the null check, so a failing allocation reports
        // the native error rather than OutOfMemoryException.
        if (allocation == IntPtr.Zero && byteCount != 0) throw new OutOfMemoryException("Unity could not allocate the requested native array storage.");
        return allocation;
    }

    /// <summary>
    /// Releases memory from AllocateTracked; a zero pointer is a no-op and is accepted before the
    /// allocator is checked.
    /// </summary>
    public static unsafe void FreeTracked(IntPtr memory, int allocator, Func<Il2CppObjectBase, Exception> exceptionFactory)
    {
        ArgumentNullException.ThrowIfNull(exceptionFactory);
        if (memory == IntPtr.Zero) return;
        if (allocator <= 1) throw new ArgumentOutOfRangeException(nameof(allocator), "Borrowed storage cannot be freed.");
        using var lease = new CallLease();
        var value = GetBinding(lease);
        // The memory pointer is passed as the argument value itself, while the allocator is passed
        // by address.
        var parameters = stackalloc void*[] { memory.ToPointer(), &allocator };
        IntPtr pendingException = IntPtr.Zero;
        IL2CPP.il2cpp_runtime_invoke(value.Free, IntPtr.Zero, parameters, ref pendingException);
        RaiseException(pendingException, exceptionFactory);
    }

    /// <summary>
    /// Copies byteCount bytes via Unity's MemCpy; a zero count returns before pointers are checked
    /// or a lease is taken.
    /// </summary>
    public static unsafe void Copy(IntPtr destination, IntPtr source, long byteCount,
        Func<Il2CppObjectBase, Exception> exceptionFactory)
    {
        ArgumentNullException.ThrowIfNull(exceptionFactory);
        if (byteCount < 0) throw new ArgumentOutOfRangeException(nameof(byteCount));
        // With nothing to copy, null pointers are accepted.
        if (byteCount == 0) return;
        if (destination == IntPtr.Zero) throw new ArgumentNullException(nameof(destination));
        if (source == IntPtr.Zero) throw new ArgumentNullException(nameof(source));
        using var lease = new CallLease();
        var value = GetBinding(lease);
        var parameters = stackalloc void*[] { destination.ToPointer(), source.ToPointer(), &byteCount };
        IntPtr pendingException = IntPtr.Zero;
        IL2CPP.il2cpp_runtime_invoke(value.Copy, IntPtr.Zero, parameters, ref pendingException);
        RaiseException(pendingException, exceptionFactory);
    }

    public static unsafe void Clear(IntPtr memory, long byteCount, Func<Il2CppObjectBase, Exception> exceptionFactory)
    {
        ArgumentNullException.ThrowIfNull(exceptionFactory);
        if (byteCount < 0) throw new ArgumentOutOfRangeException(nameof(byteCount));
        if (byteCount == 0) return;
        if (memory == IntPtr.Zero) throw new ArgumentNullException(nameof(memory));
        using var lease = new CallLease();
        var value = GetBinding(lease);
        var parameters = stackalloc void*[] { memory.ToPointer(), &byteCount };
        IntPtr pendingException = IntPtr.Zero;
        IL2CPP.il2cpp_runtime_invoke(value.Clear, IntPtr.Zero, parameters, ref pendingException);
        RaiseException(pendingException, exceptionFactory);
    }

    /// <summary>
    /// Turns a native exception pointer into a managed throw using the caller's factory.
    /// </summary>
    private static void RaiseException(IntPtr error, Func<Il2CppObjectBase, Exception> exceptionFactory)
    {
        if (error == IntPtr.Zero) return;
        Il2CppObjectBase exception = new(error);
        try
        {
            // If the factory returns null, an InvalidOperationException is thrown instead of the
            // missing exception.
            throw exceptionFactory(exception) ?? new InvalidOperationException("The native allocation exception factory returned no exception.");
        }
        finally { GC.KeepAlive(exception); }
    }

    /// <summary>
    /// Creates the shared Binding on first use and then only hands it out for the same runtime
    /// instance and domain.
    /// </summary>
    private static Binding GetBinding(CallLease lease)
    {
        lock (Gate)
        {
            // A runtime or domain change is reported as an error instead of silently rebuilding
            // the binding.
            if (binding is not null &&
                (!ReferenceEquals(binding.Runtime, lease.Runtime) || binding.Domain != lease.Domain))
                throw new NotSupportedException("Native array memory bindings cannot survive runtime or domain replacement.");
            return binding ??= new Binding(lease.Runtime, lease.Domain);
        }
    }

    /// <summary>
    /// Builds a proxy-element array view over buffer through the container codec while a lease is
    /// held.
    /// </summary>
    public static TContainer ReinterpretToArrayView<TElement, TContainer>(
        IntPtr buffer, int sourceLength, int sourceElementSize, int allocator, bool readOnly, bool resize)
        where TElement : Il2CppObjectBase where TContainer : Il2CppObjectBase
    {
        using var lease = new CallLease();
        return NativeJobContainerCodec<TContainer>.DecodeProxyArrayView<TElement>(buffer, sourceLength, sourceElementSize, allocator, readOnly, resize);
    }

    /// <summary>
    /// Reads a proxy array view back out: Value0 gives the length and Value1 the allocator, and the
    /// read-only flag echoes the argument as 1 or 0.
    /// </summary>
    public static (IntPtr Buffer, int Length, int ReadOnly, int Allocator) ReadNativeArrayView<TElement, TContainer>(
        TContainer source, bool readOnly) where TElement : Il2CppObjectBase where TContainer : Il2CppObjectBase
    {
        ArgumentNullException.ThrowIfNull(source);
        using var lease = new CallLease();
        var (payload, _) = NativeJobContainerCodec<TContainer>.EncodeProxyArrayView<TElement>(source, readOnly);
        return (payload.Buffer, payload.Value0, readOnly ? 1 : 0, payload.Value1);
    }

    /// <summary>
    /// Builds a slice view over struct elements with the given byte stride and length.
    /// </summary>
    public static TContainer CreateSliceView<TElement, TContainer>(IntPtr buffer, int stride, int length)
        where TElement : struct where TContainer : Il2CppObjectBase
    {
        using var lease = new CallLease();
        return NativeJobContainerCodec<TContainer>.DecodeSliceView<TElement>(buffer, stride, length);
    }

    /// <summary>
    /// Returns a slice view's buffer, with Value0 as stride and Value1 as length.
    /// </summary>
    public static (IntPtr Buffer, int Stride, int Length) ReadSliceView<TElement, TContainer>(TContainer source)
        where TElement : struct where TContainer : Il2CppObjectBase
    {
        ArgumentNullException.ThrowIfNull(source);
        using var lease = new CallLease();
        var payload = NativeJobContainerCodec<TContainer>.EncodeSliceView<TElement>(source);
        return (payload.Buffer, payload.Value0, payload.Value1);
    }

    /// <summary>
    /// Proxy-element variant of CreateSliceView, for elements that are IL2CPP wrappers.
    /// </summary>
    public static TContainer CreateNativeSliceView<TElement, TContainer>(IntPtr buffer, int stride, int length)
        where TElement : Il2CppObjectBase where TContainer : Il2CppObjectBase
    {
        using var lease = new CallLease();
        return NativeJobContainerCodec<TContainer>.DecodeProxySliceView<TElement>(buffer, stride, length);
    }

    /// <summary>
    /// Also returns the element size reported by the codec alongside the slice fields.
    /// </summary>
    public static (IntPtr Buffer, int Stride, int Length, int ElementSize) ReadNativeSliceView<TElement, TContainer>(TContainer source)
        where TElement : Il2CppObjectBase where TContainer : Il2CppObjectBase
    {
        ArgumentNullException.ThrowIfNull(source);
        using var lease = new CallLease();
        var (payload, elementSize) = NativeJobContainerCodec<TContainer>.EncodeProxySliceView<TElement>(source);
        return (payload.Buffer, payload.Value0, payload.Value1, elementSize);
    }

    /// <summary>
    /// Even this size query runs under a lease, since the codec may touch the IL2CPP runtime.
    /// </summary>
    public static int GetNativeSliceElementSize<TElement, TContainer>()
        where TElement : Il2CppObjectBase where TContainer : Il2CppObjectBase
    {
        using var lease = new CallLease();
        return NativeJobContainerCodec<TContainer>.GetProxySliceElementSize<TElement>();
    }

    /// <summary>
    /// Copies Size bytes from address into a new native box and returns a TValue wrapping that box.
    /// </summary>
    public static unsafe TValue ReadNativeValue<TValue>(IntPtr address, long availableBytes) where TValue : Il2CppObjectBase
    {
        using var lease = new CallLease();
        var value = NativeValueBinding<TValue>.Get(lease);
        value.RequireBuffer(address, availableBytes);
        // A fresh box of the value class receives the copy; the source memory is never wrapped
        // directly.
        var box = IL2CPP.il2cpp_object_new(value.Class);
        if (box == IntPtr.Zero) throw new OutOfMemoryException("The native array value could not be allocated.");
        // The box is pinned from here until the finally, so its payload address stays valid during
        // the raw copy.
        var handle = NativeValueBinding<TValue>.Pin(box);
        TValue? wrapper = null;
        try
        {
            var boxedTarget = NativeValueBinding<TValue>.Target(handle);
            var payload = value.Payload(boxedTarget);
            // The payload is then read back through the handle target, which is the box's current
            // address.
            Buffer.MemoryCopy(address.ToPointer(), payload.ToPointer(), value.Size, value.Size);
            wrapper = value.Wrap(boxedTarget);
            // The wrapper must be exactly TValue and must point at the same box, or the returned
            // object would not own the copied value.
            if (wrapper is null || wrapper.GetType() != typeof(TValue) || wrapper.Pointer != boxedTarget)
                throw new InvalidOperationException("The native array value wrapper did not retain the exact native box.");
            return wrapper;
        }
        finally
        {
            // The pin is dropped once the wrapper exists; KeepAlive holds the wrapper live until
            // this point.
            IL2CPP.il2cpp_gchandle_free(handle);
            GC.KeepAlive(wrapper);
        }
    }

    /// <summary>
    /// Copies a boxed value's payload into native memory at address, after the same buffer checks
    /// as ReadNativeValue.
    /// </summary>
    public static unsafe void WriteNativeValue<TValue>(IntPtr address, long availableBytes, TValue value)
        where TValue : Il2CppObjectBase
    {
        using var lease = new CallLease();
        var binding = NativeValueBinding<TValue>.Get(lease);
        binding.RequireBuffer(address, availableBytes);
        // A null value writes Size zero bytes rather than throwing.
        if (value is null)
        {
            new Span<byte>(address.ToPointer(), binding.Size).Clear();
            return;
        }
        var pin = IntPtr.Zero;
        try
        {
            // The source box is pinned so its payload can be copied by address; the finally frees
            // the pin only if one was made.
            pin = NativeValueBinding<TValue>.Pin(value.Pointer);
            // The copy runs from the payload to the buffer, the reverse of ReadNativeValue.
            Buffer.MemoryCopy(
                binding.Payload(NativeValueBinding<TValue>.Target(pin)).ToPointer(),
                address.ToPointer(), binding.Size, binding.Size);
        }
        finally
        {
            if (pin != IntPtr.Zero) IL2CPP.il2cpp_gchandle_free(pin);
            GC.KeepAlive(value);
        }
    }

    /// <summary>
    /// Creates a writable array view; negative allocators are rejected here, though 0 and 1 are
    /// allowed, unlike AllocateTracked.
    /// </summary>
    public static TContainer CreateArrayView<TElement, TContainer>(IntPtr buffer, int length, int allocator)
        where TElement : struct where TContainer : Il2CppObjectBase
    {
        if (allocator < 0)
            throw new ArgumentOutOfRangeException(nameof(allocator));
        using var lease = new CallLease();
        return NativeJobContainerCodec<TContainer>.DecodeArrayView<TElement>(buffer, length, allocator, false);
    }

    public static TContainer CreateReadOnlyArrayView<TElement, TContainer>(IntPtr buffer, int length)
        where TElement : struct where TContainer : Il2CppObjectBase
    {
        using var lease = new CallLease();
        // The read-only view always passes allocator 1 with the read-only flag set.
        return NativeJobContainerCodec<TContainer>.DecodeArrayView<TElement>(buffer, length, 1, true);
    }

    /// <summary>
    /// Returns buffer, length (Value0) and the echoed read-only flag for a struct-element array
    /// view.
    /// </summary>
    public static (IntPtr Buffer, int Length, int ReadOnly) ReadArrayView<TElement, TContainer>(
        TContainer source, bool readOnly) where TElement : struct where TContainer : Il2CppObjectBase
    {
        ArgumentNullException.ThrowIfNull(source);
        using var lease = new CallLease();
        var payload = NativeJobContainerCodec<TContainer>.EncodeArrayView<TElement>(source, readOnly);
        return (payload.Buffer, payload.Value0, readOnly ? 1 : 0);
    }
}

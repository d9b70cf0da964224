/*
 * Converts between IL2CPP interop wrappers for Unity's NativeArray, NativeSlice and
 * NativeArray.ReadOnly and their raw 16-byte native value, the NativeJobContainerPayload. Encoding
 * pins the wrapper's native box, checks its class, unboxes it and copies the payload out. Decoding
 * builds or takes a payload, validates it, boxes it as the container class and hands the box to
 * the wrapper initializer. Every entry point first resolves the domain through GetDomain, keeps
 * the calling thread attached to IL2CPP through a NativeThread for the call, and fetches a
 * Binding. That Binding is built once per closed TContainer under runtime.NativeJobGate and is
 * rechecked against the live runtime, domain and class identities on every use.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Common;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Startup;
using Type = Il2CppSystem.Type;

namespace Il2CppInterop.Runtime.Injection;

internal static class NativeJobContainerCodec<TContainer>
    where TContainer : Il2CppObjectBase
{
    /// <summary>
    /// The single Binding for this closed TContainer. Because the class is generic, each
    /// constructed container type has its own field. It stays null until the first GetBinding call
    /// and is only ever written while it is still null, so it is never replaced or cleared.
    /// </summary>
    private static Binding? cached;

    internal static NativeJobContainerPayload<TContainer> Encode(TContainer? source)
    {
        Il2CppInteropRuntime runtime = Il2CppInteropRuntime.Instance;
        nint domain = GetDomain(runtime);
        using NativeThread thread = new(domain);
        Binding binding = GetBinding(runtime, domain);
        // A null wrapper still goes through the runtime checks and the binding lookup. It then
        // yields the default payload, which has a zero buffer and zero counts and passes
        // ValidateDescriptor as an empty container.
        return source == null ? default : EncodeCore(source, binding);
    }

    internal static NativeJobContainerPayload<TContainer> EncodeArrayView<TElement>(
        TContainer source,
        bool readOnly)
        where TElement : struct
    {
        ArgumentNullException.ThrowIfNull(source);
        Il2CppInteropRuntime runtime = Il2CppInteropRuntime.Instance;
        nint domain = GetDomain(runtime);
        using NativeThread thread = new(domain);
        Binding binding = GetBinding(runtime, domain);
        // Throws unless TElement is exactly the container's CLR element struct and the container
        // kind matches readOnly. The first successful call also runs the one-time element layout
        // check.
        binding.RequireArrayElement<TElement>(readOnly);
        return EncodeCore(source, binding);
    }

    internal static (NativeJobContainerPayload<TContainer> Payload, int ElementSize) EncodeProxyArrayView<TElement>(
        TContainer source,
        bool readOnly)
        where TElement : Il2CppObjectBase
    {
        ArgumentNullException.ThrowIfNull(source);
        Il2CppInteropRuntime runtime = Il2CppInteropRuntime.Instance;
        nint domain = GetDomain(runtime);
        using NativeThread thread = new(domain);
        Binding binding = GetBinding(runtime, domain);
        // The returned size is the native value size of the element class. It is the stride of a
        // NativeArray buffer.
        int elementSize = binding.RequireProxyArrayElement<TElement>(readOnly);
        return (EncodeCore(source, binding), elementSize);
    }

    internal static NativeJobContainerPayload<TContainer> EncodeSliceView<TElement>(TContainer source)
        where TElement : struct
    {
        ArgumentNullException.ThrowIfNull(source);
        Il2CppInteropRuntime runtime = Il2CppInteropRuntime.Instance;
        nint domain = GetDomain(runtime);
        using NativeThread thread = new(domain);
        Binding binding = GetBinding(runtime, domain);
        binding.RequireSliceElement<TElement>();
        return EncodeCore(source, binding);
    }

    internal static (NativeJobContainerPayload<TContainer> Payload, int ElementSize) EncodeProxySliceView<TElement>(
        TContainer source)
        where TElement : Il2CppObjectBase
    {
        ArgumentNullException.ThrowIfNull(source);
        Il2CppInteropRuntime runtime = Il2CppInteropRuntime.Instance;
        nint domain = GetDomain(runtime);
        using NativeThread thread = new(domain);
        Binding binding = GetBinding(runtime, domain);
        // Slices carry their own stride in the payload, so the returned size is only the native
        // element size, not the stride.
        int elementSize = binding.RequireProxySliceElement<TElement>();
        return (EncodeCore(source, binding), elementSize);
    }

    private static unsafe NativeJobContainerPayload<TContainer> EncodeCore(
        TContainer source, Binding binding)
    {
        // Starts at zero so the finally block frees a handle only if Pin actually created one.
        nint pin = nint.Zero;
        try
        {
            // A pinned GC handle keeps the native box from moving or being collected while its
            // payload is read.
            pin = Pin(source.Pointer);
            nint box = Target(pin);
            // Rejects a wrapper whose native object is of a different class, for example a
            // NativeArray of another element type passed through the same pointer.
            if (IL2CPP.il2cpp_object_get_class(box) != binding.Class)
            {
                throw new ArgumentException(
                    "The wrapper does not contain the expected native job container value.",
                    nameof(source));
            }
            // Unboxing yields the address of the value data that follows the object header.
            nint payload = IL2CPP.il2cpp_object_unbox(box);
            if (payload == nint.Zero)
            {
                throw new InvalidOperationException("The native job container box has no payload.");
            }
            // Copies the 16 bytes out of the box, so the returned value no longer depends on the
            // box.
            NativeJobContainerPayload<TContainer> result =
                Unsafe.ReadUnaligned<NativeJobContainerPayload<TContainer>>(payload.ToPointer());
            binding.ValidateDescriptor(result);
            return result;
        }
        finally
        {
            if (pin != nint.Zero)
            {
                IL2CPP.il2cpp_gchandle_free(pin);
            }
            // Keeps the managed wrapper reachable until its Pointer is no longer in use.
            GC.KeepAlive(source);
        }
    }

    internal static TContainer Decode(NativeJobContainerPayload<TContainer> source)
    {
        Il2CppInteropRuntime runtime = Il2CppInteropRuntime.Instance;
        nint domain = GetDomain(runtime);
        using NativeThread thread = new(domain);
        Binding binding = GetBinding(runtime, domain);
        return DecodeCore(source, binding);
    }

    internal static TContainer DecodeArrayView<TElement>(
        nint buffer, int length, int allocator, bool readOnly)
        where TElement : struct
    {
        // The allocator is checked even for read-only views, where the payload then stores 0 in
        // its place.
        if (allocator < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(allocator));
        }
        Il2CppInteropRuntime runtime = Il2CppInteropRuntime.Instance;
        nint domain = GetDomain(runtime);
        using NativeThread thread = new(domain);
        Binding binding = GetBinding(runtime, domain);
        binding.RequireArrayElement<TElement>(readOnly);
        // Array and ReadOnly payloads keep the length in Value0 and the allocator in Value1. For
        // example, length 5 with allocator 4 gives Value0 5 and Value1 4, or Value1 0 when
        // readOnly is set.
        NativeJobContainerPayload<TContainer> payload = new()
        {
            Buffer = buffer,
            Value0 = length,
            Value1 = readOnly ? 0 : allocator,
        };
        return DecodeCore(payload, binding);
    }

    internal static TContainer DecodeSliceView<TElement>(
        nint buffer, int stride, int length)
        where TElement : struct
    {
        Il2CppInteropRuntime runtime = Il2CppInteropRuntime.Instance;
        nint domain = GetDomain(runtime);
        using NativeThread thread = new(domain);
        Binding binding = GetBinding(runtime, domain);
        binding.RequireSliceElement<TElement>();
        // Slice payloads put the stride first and the length second. This matches the m_Stride and
        // m_Length offsets that ValidateFields requires.
        NativeJobContainerPayload<TContainer> payload = new()
        {
            Buffer = buffer, Value0 = stride, Value1 = length,
        };
        return DecodeCore(payload, binding);
    }

    internal static TContainer DecodeProxySliceView<TElement>(
        nint buffer, int stride, int length)
        where TElement : Il2CppObjectBase
    {
        Il2CppInteropRuntime runtime = Il2CppInteropRuntime.Instance;
        nint domain = GetDomain(runtime);
        using NativeThread thread = new(domain);
        Binding binding = GetBinding(runtime, domain);
        // The stride is not compared with the native element size here. Only ValidateDescriptor
        // bounds the resulting byte extent.
        binding.RequireProxySliceElement<TElement>();
        NativeJobContainerPayload<TContainer> payload = new()
        {
            Buffer = buffer, Value0 = stride, Value1 = length,
        };
        return DecodeCore(payload, binding);
    }

    internal static int GetProxySliceElementSize<TElement>()
        where TElement : Il2CppObjectBase
    {
        Il2CppInteropRuntime runtime = Il2CppInteropRuntime.Instance;
        nint domain = GetDomain(runtime);
        using NativeThread thread = new(domain);
        return GetBinding(runtime, domain).RequireProxySliceElement<TElement>();
    }

    private static unsafe TContainer DecodeCore(
        NativeJobContainerPayload<TContainer> source, Binding binding)
    {
        // Validation happens before any native allocation, so a bad descriptor never produces a
        // box.
        binding.ValidateDescriptor(source);
        // A stack local gives Unsafe.AsPointer a fixed address to pass to il2cpp_value_box, which
        // copies the 16 bytes into a new box of the container class.
        NativeJobContainerPayload<TContainer> payload = source;
        nint box = IL2CPP.il2cpp_value_box(binding.Class, (nint)Unsafe.AsPointer(ref payload));
        if (box == nint.Zero)
        {
            throw new OutOfMemoryException("The native job container value could not be boxed.");
        }
        // Boxes are created before the pin, so a failure to box reports OutOfMemoryException and
        // no handle has to be freed.
        nint pin = Pin(box);
        try
        {
            // Keep one pin across the invoke and managed wrapper.
            return binding.Wrap(Target(pin));
        }
        finally
        {
            IL2CPP.il2cpp_gchandle_free(pin);
        }
    }

    internal static TContainer DecodeProxyArrayView<TElement>(
        nint buffer, int sourceLength, int sourceElementSize,
        int allocator, bool readOnly, bool resize)
        where TElement : Il2CppObjectBase
    {
        // Length, element size and allocator are checked before the runtime is touched, so bad
        // arguments fail without attaching a thread.
        if (sourceLength < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sourceLength));
        }
        if (sourceElementSize <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sourceElementSize));
        }
        if (allocator < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(allocator));
        }
        Il2CppInteropRuntime runtime = Il2CppInteropRuntime.Instance;
        nint domain = GetDomain(runtime);
        using NativeThread thread = new(domain);
        Binding binding = GetBinding(runtime, domain);
        // Only the native element size of a proxy element decides the resulting count. No CLR
        // layout check is made for proxy elements.
        int elementSize = binding.RequireProxyArrayElement<TElement>(readOnly);
        int length = sourceLength;
        if (resize)
        {
            // The byte count is computed in long. For example, 6 source elements of 8 bytes give
            // 48 bytes, which is 4 native elements of 12 bytes. With a native size of 32, the
            // remainder of 16 makes the call throw.
            long bytes = checked((long)sourceLength * sourceElementSize);
            if (bytes % elementSize != 0)
            {
                throw new ArgumentException(
                    "The source byte length must be divisible by the native element size.",
                    nameof(sourceLength));
            }
            // The checked cast throws OverflowException when a smaller native element would push
            // the count past int.MaxValue.
            length = checked((int)(bytes / elementSize));
        }
        else if (sourceElementSize != elementSize)
        {
            throw new ArgumentException(
                "Reinterpretation without resizing requires the exact native element size.",
                nameof(sourceElementSize));
        }
        NativeJobContainerPayload<TContainer> payload = new()
        {
            Buffer = buffer,
            Value0 = length,
            Value1 = readOnly ? 0 : allocator,
        };
        return DecodeCore(payload, binding);
    }

    internal static nint GetNativeClass()
    {
        Il2CppInteropRuntime runtime = Il2CppInteropRuntime.Instance;
        // The whole lookup runs under the gate. GetBinding takes the same lock again on first use,
        // which the same thread may do.
        lock (runtime.NativeJobGate)
        {
            nint domain = GetDomain(runtime);
            using NativeThread thread = new(domain);
            return GetBinding(runtime, domain).Class;
        }
    }

    private static nint GetDomain(Il2CppInteropRuntime runtime)
    {
        // The runtime must have finished starting native jobs and must still be the process-wide
        // instance. A replaced runtime object is therefore refused even if it was once ready.
        if (!runtime.NativeJobsReady || !ReferenceEquals(Il2CppInteropRuntime.Instance, runtime))
        {
            throw new InvalidOperationException(
                "Native container job payloads require the active, started IL2CPP runtime.");
        }
        // The 16-byte header, offsets and layouts validated below are only accepted for this one
        // platform and Unity version.
        if (!OperatingSystem.IsWindows()
            || RuntimeInformation.ProcessArchitecture != Architecture.X64
            || runtime.UnityVersion != SupportedUnityVersion)
        {
            throw new NotSupportedException(
                "Native container job payloads require Windows x64 Unity 2022.2.16.");
        }
        // GetBinding calls this again under the lock to detect a domain that changed between the
        // caller's lookup and binding creation.
        nint domain = IL2CPP.il2cpp_domain_get();
        if (domain == nint.Zero)
        {
            throw new InvalidOperationException("No active IL2CPP domain is available.");
        }
        return domain;
    }

    private static Binding GetBinding(Il2CppInteropRuntime runtime, nint domain)
    {
        // The first read is lock-free. Volatile read and write publish a fully constructed Binding
        // to other threads, and the second read under the lock stops two threads from both
        // building one.
        Binding? current = Volatile.Read(ref cached);
        if (current == null)
        {
            lock (runtime.NativeJobGate)
            {
                current = cached;
                if (current == null)
                {
                    if (GetDomain(runtime) != domain)
                    {
                        throw new NotSupportedException(
                            "The native domain changed while binding the job container.");
                    }
                    current = Binding.Create(runtime, domain);
                    // A freshly created binding is checked before publication, so a binding that
                    // fails its own identity checks is never cached.
                    current.RequireCurrent(runtime, domain);
                    Volatile.Write(ref cached, current);
                }
            }
        }
        // Even a cached binding is rechecked on every call. Because the cache is never cleared,
        // every later call throws after a runtime, domain or class replacement instead of using
        // stale pointers.
        current.RequireCurrent(runtime, domain);
        return current;
    }

    private static readonly Version SupportedUnityVersion = new(2022, 2, 16);

    /// <summary>
    /// Holds the native identities and sizes resolved for one closed container type, together with
    /// the checks every encode and decode applies before touching native memory.
    /// </summary>
    private sealed class Binding
    {
        /// <summary>
        /// Native class of TContainer at binding time. Encoding compares boxes against it, and
        /// decoding boxes payloads as it.
        /// </summary>
        internal readonly nint Class;
        /// <summary>
        /// Turns a native object pointer into a new TContainer wrapper. It is read once from the
        /// initializer store when the binding is built.
        /// </summary>
        internal readonly Func<nint, TContainer> Wrap;

        private readonly Il2CppInteropRuntime runtime;
        private readonly nint domain;
        private readonly nint type;
        private readonly nint elementClass;
        private readonly nint elementType;
        /// <summary>
        /// Bound to ReadElementClass for the element type, so RequireCurrent can reread the
        /// element's class pointer without knowing the element type statically.
        /// </summary>
        private readonly Func<nint> readElementClass;
        /// <summary>
        /// Native value size of the element class. It is the stride for arrays and the size of the
        /// last element in every extent.
        /// </summary>
        private readonly int elementSize;
        private readonly ContainerKind kind;
        private readonly System.Type managedElement;
        private readonly bool isValueProxyElement;
        /// <summary>
        /// Not readonly. It is set once the first struct view passes RequireElementLayout, and
        /// stays false for bindings used only through proxy views.
        /// </summary>
        private bool elementLayoutValidated;

        private Binding(Il2CppInteropRuntime runtime, nint domain, nint klass, nint type,
            nint elementClass, nint elementType,
            Func<nint> readElementClass, int elementSize, ContainerKind kind,
            System.Type managedElement, bool isValueProxyElement)
        {
            this.runtime = runtime;
            this.domain = domain;
            Class = klass;
            this.type = type;
            this.elementClass = elementClass;
            this.elementType = elementType;
            this.readElementClass = readElementClass;
            this.elementSize = elementSize;
            this.kind = kind;
            this.managedElement = managedElement;
            this.isValueProxyElement = isValueProxyElement;
            Wrap = Il2CppObjectBase.InitializerStore<TContainer>.Initializer;
        }

        internal void RequireCurrent(Il2CppInteropRuntime current, nint currentDomain)
        {
            if (!ReferenceEquals(runtime, current) || domain != currentDomain)
            {
                throw new NotSupportedException(
                    "Native container job bindings cannot survive runtime or domain replacement.");
            }
            // Each class must round-trip through its type and back, for both the container and the
            // element. Any change in the stored class pointers or native types invalidates the
            // binding.
            if (Il2CppClassPointerStore<TContainer>.NativeClassPtr != Class
                || readElementClass() != elementClass
                || IL2CPP.il2cpp_class_get_type(Class) != type
                || IL2CPP.il2cpp_class_from_type(type) != Class
                || IL2CPP.il2cpp_class_get_type(elementClass) != elementType
                || IL2CPP.il2cpp_class_from_type(elementType) != elementClass)
            {
                throw new NotSupportedException(
                    "Native container job bindings cannot survive native class or type replacement.");
            }
        }

        internal void RequireArrayElement<TElement>(bool readOnly) where TElement : struct
        {
            // A read-only request needs a ReadOnly binding and a writable request needs an Array
            // binding, so each container type accepts only one of the two.
            if (kind != (readOnly ? ContainerKind.ReadOnly : ContainerKind.Array)
                || managedElement != typeof(TElement))
            {
                throw new NotSupportedException(
                    "The native array view requires the exact wrapper kind and managed element type.");
            }
            RequireElementLayout<TElement>();
        }

        internal void RequireSliceElement<TElement>() where TElement : struct
        {
            if (kind != ContainerKind.Slice || managedElement != typeof(TElement))
            {
                throw new NotSupportedException(
                    "The native slice view requires the exact wrapper kind and managed element type.");
            }
            RequireElementLayout<TElement>();
        }

        // Check the element layout lazily, once, for the element type used by the view.
        private void RequireElementLayout<TElement>() where TElement : struct
        {
            // A single flag is enough because the callers have already required TElement to equal
            // managedElement, so only one element type ever reaches this check.
            if (Volatile.Read(ref elementLayoutValidated))
            {
                return;
            }
            lock (runtime.NativeJobGate)
            {
                // Rechecked under the lock so concurrent first callers validate only once.
                if (elementLayoutValidated)
                {
                    return;
                }
                if (GetDomain(runtime) != domain)
                {
                    throw new NotSupportedException(
                        "The native domain changed while validating the array element.");
                }
                RequireCurrent(runtime, domain);
                // Structs holding CLR references cannot be read over native memory, so they are
                // refused before any layout is computed.
                if (RuntimeHelpers.IsReferenceOrContainsReferences<TElement>())
                {
                    throw new NotSupportedException(
                        "Native array view elements cannot contain CLR references.");
                }
                // The computed layout must cover exactly the CLR storage size before it is
                // compared with the native element class by NativeValueLayoutContract.
                ManagedValueLayout layout = ManagedValueLayout.Create(typeof(TElement));
                if (layout.Size != Unsafe.SizeOf<TElement>())
                {
                    throw new NotSupportedException(
                        "Native array element layout does not match its CLR storage.");
                }
                NativeValueLayoutContract.ValidateExistingLayout(elementClass, layout);
                // Identities are confirmed again after the native comparison, so the flag is set
                // only if nothing changed during validation.
                RequireCurrent(runtime, domain);
                Volatile.Write(ref elementLayoutValidated, true);
            }
        }

        internal unsafe void ValidateDescriptor(NativeJobContainerPayload<TContainer> source)
        {
            // Slices read their length from Value1 and their stride from Value0. Arrays and
            // ReadOnly views read their length from Value0 and use elementSize as stride, so only
            // slices can supply a negative stride.
            int length = kind == ContainerKind.Slice ? source.Value1 : source.Value0;
            int stride = kind == ContainerKind.Slice ? source.Value0 : elementSize;
            if (length < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(source), "Native container length cannot be negative.");
            }
            if (stride < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(source), "NativeSlice stride cannot be negative.");
            }
            // An empty container is accepted with any buffer, including zero.
            if (length == 0)
            {
                return;
            }
            if (source.Buffer == nint.Zero)
            {
                throw new ArgumentException(
                    "A nonempty native job container requires a buffer.", nameof(source));
            }
            // Overflow here means the native byte-address extent wraps the 64-bit address
            // space.
            ulong span = (ulong)(length - 1) * (uint)stride + (uint)elementSize;
            // The comparison subtracts from the maximum rather than adding to the buffer address,
            // so the test itself cannot wrap.
            if ((ulong)source.Buffer.ToPointer() > ulong.MaxValue - span)
            {
                throw new ArgumentException(
                    "The native container byte-address extent wraps the native address space.",
                    nameof(source));
            }
        }

        internal int RequireProxyArrayElement<TElement>(bool readOnly)
            where TElement : Il2CppObjectBase
        {
            // Proxy views need the same kind and exact managed element as struct views, plus an
            // element that Create judged to be a concrete proxy with an IntPtr constructor.
            if (kind != (readOnly ? ContainerKind.ReadOnly : ContainerKind.Array)
                || managedElement != typeof(TElement)
                || !isValueProxyElement)
            {
                throw new NotSupportedException(
                    "The native array view requires the exact wrapper kind and a concrete closed native value proxy element with an IntPtr constructor.");
            }
            return elementSize;
        }

        internal int RequireProxySliceElement<TElement>() where TElement : Il2CppObjectBase
        {
            if (kind != ContainerKind.Slice
                || managedElement != typeof(TElement)
                || !isValueProxyElement)
            {
                throw new NotSupportedException(
                    "The native slice view requires the exact wrapper kind and a concrete closed native value proxy element with an IntPtr constructor.");
            }
            return elementSize;
        }

        internal static unsafe Binding Create(Il2CppInteropRuntime runtime, nint domain)
        {
            System.Type definition = typeof(TContainer);
            string? definitionName = definition.IsConstructedGenericType
                ? definition.GetGenericTypeDefinition().FullName
                : null;
            // The generic definition's full name selects the kind. The nested ReadOnly type
            // appears with a '+' separator, and any other type, including a non-generic one,
            // throws.
            ContainerKind kind = definitionName switch
            {
                "Unity.Collections.NativeArray`1" => ContainerKind.Array,
                "Unity.Collections.NativeSlice`1" => ContainerKind.Slice,
                "Unity.Collections.NativeArray`1+ReadOnly" => ContainerKind.ReadOnly,
                _ => throw new NotSupportedException(
                    "The wrapper has no native job container contract."),
            };
            // Beyond the name, the wrapper must come from the CoreModule interop assembly, be an
            // interop value type with an IntPtr constructor, and the payload must be a
            // reference-free 16-byte struct.
            if (!definition.IsConstructedGenericType || definition.ContainsGenericParameters
                || definition.IsAbstract
                || definition.Assembly.GetName().Name != "UnityEngine.CoreModule"
                || !typeof(Il2CppSystem.ValueType).IsAssignableFrom(definition)
                || definition.GetConstructor(new[] { typeof(nint) }) == null
                || RuntimeHelpers.IsReferenceOrContainsReferences<NativeJobContainerPayload<TContainer>>()
                || Unsafe.SizeOf<NativeJobContainerPayload<TContainer>>() != 0x10)
            {
                throw new NotSupportedException(
                    "Job container payloads require an exact closed NativeArray, NativeSlice or NativeArray.ReadOnly wrapper and x64 header.");
            }
            System.Type[] arguments = definition.GetGenericArguments();
            // The element must be a CLR struct that is not a ref struct, or an interop proxy
            // derived from Il2CppSystem.ValueType.
            if (arguments.Length != 1 || arguments[0].IsByRefLike
                || (!arguments[0].IsValueType
                    && !typeof(Il2CppSystem.ValueType).IsAssignableFrom(arguments[0])))
            {
                throw new NotSupportedException(
                    "Native container job payloads require one native value element identity.");
            }
            // This is true only for concrete, closed proxy classes with an IntPtr constructor. CLR
            // struct elements always get false, so they can use only the struct views.
            bool isValueProxyElement = arguments[0].IsClass && !arguments[0].IsAbstract
                && !arguments[0].ContainsGenericParameters
                && typeof(Il2CppSystem.ValueType).IsAssignableFrom(arguments[0])
                && arguments[0].GetConstructor(new[] { typeof(nint) }) != null;
            Func<nint> readElementClass = typeof(NativeJobContainerCodec<TContainer>)
                .GetMethod(nameof(ReadElementClass), BindingFlags.NonPublic | BindingFlags.Static)!
                .MakeGenericMethod(arguments[0]).CreateDelegate<Func<nint>>();
            nint klass = Il2CppClassPointerStore<TContainer>.NativeClassPtr;
            nint elementClass = readElementClass();
            // NativeArray and its ReadOnly view share the NativeArray`1 definition, and ReadOnly
            // is then resolved as its nested type.
            nint definitionClass = IL2CPP.GetIl2CppClass(
                "UnityEngine.CoreModule.dll", "Unity.Collections",
                kind == ContainerKind.Slice ? "NativeSlice`1" : "NativeArray`1");
            if (kind == ContainerKind.ReadOnly)
            {
                definitionClass = IL2CPP.GetIl2CppNestedType(definitionClass, "ReadOnly");
            }
            if (klass == nint.Zero || elementClass == nint.Zero || definitionClass == nint.Zero)
            {
                throw new NotSupportedException(
                    "The native container or its element has no exact native identity.");
            }
            InjectorHelpers.InitializeClass((Il2CppClass*)klass);
            InjectorHelpers.InitializeClass((Il2CppClass*)elementClass);
            // The constructed wrapper, not the generic definition, has the storage type.
            nint type = RequireValueType(klass);
            nint elementType = RequireValueType(elementClass);
            // The container class must be an inflated generic instance from the same image as its
            // definition, which rules out similarly named classes elsewhere.
            if (!IL2CPP.il2cpp_class_is_inflated(klass)
                || IL2CPP.il2cpp_class_get_image(klass) != IL2CPP.il2cpp_class_get_image(definitionClass))
            {
                throw new NotSupportedException(
                    "The native container class is not an exact constructed CoreModule value.");
            }
            ValidateGenericIdentity(klass, definitionClass, elementClass);
            // The same alignment variable is reused. It first receives the container's alignment
            // and is later overwritten with the element's.
            uint alignment = 0;
            uint header = NativeValueReference.ObjectHeaderSize();
            // The object header must match sizeof(Il2CppObject). The value must be 16 bytes with
            // 8-byte alignment, the same as an array slot, and the boxed instance must be exactly
            // header plus 16.
            if (header != sizeof(Il2CppObject)
                || IL2CPP.il2cpp_class_value_size(klass, ref alignment) != 0x10 || alignment != 8
                || IL2CPP.il2cpp_class_array_element_size(klass) != 0x10
                || IL2CPP.il2cpp_class_instance_size(klass) != header + 0x10)
            {
                throw new NotSupportedException(
                    "The native container does not have the expected 16-byte, 8-aligned native header.");
            }
            ValidateFields(klass, header, kind);
            int stride = IL2CPP.il2cpp_class_value_size(elementClass, ref alignment);
            // The element alignment must be a power of two. For example, 4 gives 4 & 3 = 0 and
            // passes, while 6 gives 6 & 5 = 4 and fails. The array slot size must also equal the
            // value size.
            if (stride <= 0 || alignment == 0 || (alignment & (alignment - 1)) != 0
                || IL2CPP.il2cpp_class_array_element_size(elementClass) != stride)
            {
                throw new NotSupportedException(
                    "The native container element has no bounded native value stride.");
            }
            return new Binding(runtime, domain, klass, type, elementClass, elementType,
                readElementClass, stride, kind, arguments[0], isValueProxyElement);
        }

        private static nint RequireValueType(nint klass)
        {
            nint type = IL2CPP.il2cpp_class_get_type(klass);
            // Accepts only reference-free value classes that are either non-generic or inflated,
            // whose type is present, not by-ref, and maps back to the same class.
            if (!IL2CPP.il2cpp_class_is_valuetype(klass)
                || IL2CPP.il2cpp_class_has_references(klass)
                || (IL2CPP.il2cpp_class_is_generic(klass) && !IL2CPP.il2cpp_class_is_inflated(klass))
                || type == nint.Zero || IL2CPP.il2cpp_type_is_byref(type)
                || IL2CPP.il2cpp_class_from_type(type) != klass)
            {
                throw new NotSupportedException(
                    "Native container job values require closed, reference-free native value identities.");
            }
            return type;
        }

        private static void ValidateGenericIdentity(nint klass, nint definition, nint element)
        {
            // Walks the container through Il2CppSystem reflection. The generic definition and its
            // single argument must convert back to the class pointers resolved from metadata.
            Type wrapper = Il2CppType.TypeFromPointer(klass, "<unknown type>");
            Type genericDefinition = wrapper.GetGenericTypeDefinition();
            Il2CppReferenceArray<Type> arguments = wrapper.GetGenericArguments();
            try
            {
                if (wrapper.ContainsGenericParameters || genericDefinition == null
                    || arguments == null || arguments.Length != 1
                    || IL2CPP.il2cpp_class_from_system_type(genericDefinition.Pointer) != definition)
                {
                    throw new NotSupportedException(
                        "The native container generic definition differs from its wrapper.");
                }
                Type argument = arguments[0];
                try
                {
                    if (argument == null || argument.ContainsGenericParameters
                        || IL2CPP.il2cpp_class_from_system_type(argument.Pointer) != element)
                    {
                        throw new NotSupportedException(
                            "The native container element differs from its wrapper.");
                    }
                }
                finally
                {
                    GC.KeepAlive(argument);
                }
            }
            finally
            {
                // These keep each managed reflection wrapper reachable while its Pointer is passed
                // to native calls.
                GC.KeepAlive(arguments);
                GC.KeepAlive(genericDefinition);
                GC.KeepAlive(wrapper);
            }
        }

        private static unsafe void ValidateFields(nint klass, uint header, ContainerKind kind)
        {
            bool slice = kind == ContainerKind.Slice;
            nint int32 = Il2CppClassPointerStore<int>.NativeClassPtr;
            if (int32 == nint.Zero)
            {
                throw new NotSupportedException("Native container field identities are unavailable.");
            }

            nint allocator = nint.Zero;
            // Only writable NativeArray has an allocator field. It must be typed by an
            // Int32-backed Allocator enum of exactly 4 bytes with 4-byte alignment.
            if (kind == ContainerKind.Array)
            {
                allocator = IL2CPP.GetIl2CppClass(
                    "UnityEngine.CoreModule.dll", "Unity.Collections", "Allocator");
                if (allocator == nint.Zero)
                {
                    throw new NotSupportedException(
                        "NativeArray allocator identity is unavailable.");
                }
                InjectorHelpers.InitializeClass((Il2CppClass*)allocator);
                RequireValueType(allocator);
                uint allocatorAlignment = 0;
                if (!IL2CPP.il2cpp_class_is_enum(allocator)
                    || !IsExactType(IL2CPP.il2cpp_class_enum_basetype(allocator), int32)
                    || IL2CPP.il2cpp_class_value_size(allocator, ref allocatorAlignment) != 4
                    || allocatorAlignment != 4
                    || IL2CPP.il2cpp_class_array_element_size(allocator) != 4)
                {
                    throw new NotSupportedException(
                        "NativeArray requires the Int32-backed Unity.Collections.Allocator enum.");
                }
            }

            nint iterator = nint.Zero;
            int seen = 0;
            // Each expected field sets one bit, and offsets are relative to the header. Array
            // gives m_Buffer 0, m_Length 8 and m_AllocatorLabel 12. Slice gives m_Buffer 0,
            // m_Stride 8 and m_Length 12. ReadOnly gives m_Buffer 0 and m_Length 8.
            const int buffer = 1, bufferOffset = 0, stride = 2, strideOffset = 8,
                length = 4, allocatorBit = 4;
            while (true)
            {
                nint field = IL2CPP.il2cpp_class_get_fields(klass, ref iterator);
                if (field == nint.Zero)
                {
                    break;
                }
                // Static fields are skipped because they are not part of the instance value.
                if ((IL2CPP.il2cpp_field_get_flags(field)
                        & (int)FieldAttributes.Static) != 0)
                {
                    continue;
                }
                string name = IL2CPP.il2cpp_field_get_name_(field);
                nint fieldType = IL2CPP.il2cpp_field_get_type(field);
                (int bit, int offset, bool validType) = name switch
                {
                    "m_Buffer" => (buffer, bufferOffset,
                        IsBufferPointer(fieldType, slice)),
                    "m_Stride" when slice => (stride, strideOffset,
                        IsExactType(fieldType, int32)),
                    "m_Length" when slice => (length, 12,
                        IsExactType(fieldType, int32)),
                    "m_Length" => (2, 8, IsExactType(fieldType, int32)),
                    "m_AllocatorLabel" when kind == ContainerKind.Array
                        => (allocatorBit, 12, IsExactType(fieldType, allocator)),
                    _ => (0, 0, false),
                };
                // Any unknown instance field, repeated field, wrong type, inherited field or wrong
                // offset fails the whole contract.
                if (bit == 0 || (seen & bit) != 0 || !validType
                    || IL2CPP.il2cpp_field_get_parent(field) != klass
                    || IL2CPP.il2cpp_field_get_offset(field) != header + (uint)offset)
                {
                    throw new NotSupportedException(
                        "Native container fields differ from the exact native job header contract.");
                }
                seen |= bit;
            }
            // ReadOnly needs bits 1 and 2, which make 3. Array and Slice need all three bits,
            // which make 7, so a missing field also fails.
            if (seen != (kind == ContainerKind.ReadOnly ? 3 : 7))
            {
                throw new NotSupportedException("Native container job header fields are incomplete.");
            }
        }

        private static bool IsExactType(nint type, nint klass)
        {
            // A null or by-ref type never matches, and otherwise the type must map to exactly the
            // given class.
            return type != nint.Zero && !IL2CPP.il2cpp_type_is_byref(type)
                && IL2CPP.il2cpp_class_from_type(type) == klass;
        }

        private static unsafe bool IsBufferPointer(nint type, bool isSlice)
        {
            if (type == nint.Zero)
            {
                return false;
            }
            Runtime.VersionSpecific.Type.INativeTypeStruct outer =
                UnityVersionHandler.Wrap((Il2CppTypeStruct*)type);
            // The field type must be a plain, non-by-ref pointer type with a pointee type.
            if (outer == null || outer.ByRef || outer.ValueType
                || outer.Type != Il2CppTypeEnum.IL2CPP_TYPE_PTR || outer.Data == IntPtr.Zero)
            {
                return false;
            }
            Runtime.VersionSpecific.Type.INativeTypeStruct pointee =
                UnityVersionHandler.Wrap((Il2CppTypeStruct*)outer.Data);
            if (pointee == null || pointee.ByRef)
            {
                return false;
            }
            // NativeArray buffers must be void pointers, while NativeSlice buffers must be byte
            // pointers whose pointee maps to the native byte class.
            if (!isSlice)
            {
                return !pointee.ValueType && pointee.Type == Il2CppTypeEnum.IL2CPP_TYPE_VOID;
            }
            nint @byte = Il2CppClassPointerStore<byte>.NativeClassPtr;
            return @byte != nint.Zero
                && pointee.Type == Il2CppTypeEnum.IL2CPP_TYPE_U1
                && IsExactType(outer.Data, @byte);
        }
    }

    private enum ContainerKind
    {
        Array,
        Slice,
        ReadOnly,
    }

    /// <summary>
    /// Attaches the calling thread to IL2CPP only when it is not already attached, and detaches
    /// only a thread it attached itself. A default instance owns nothing, so disposing it does
    /// nothing.
    /// </summary>
    private readonly struct NativeThread : IDisposable
    {
        private readonly nint owned;

        internal NativeThread(nint domain)
        {
            owned = nint.Zero;
            if (IL2CPP.il2cpp_thread_current() != nint.Zero)
            {
                return;
            }
            owned = IL2CPP.il2cpp_thread_attach(domain);
            if (owned == nint.Zero)
            {
                throw new InvalidOperationException(
                    "Could not attach the native job container caller to IL2CPP.");
            }
        }

        public void Dispose()
        {
            if (owned != nint.Zero)
            {
                IL2CPP.il2cpp_thread_detach(owned);
            }
        }
    }

    /// <summary>
    /// Reads the class pointer store each time it is called, so RequireCurrent sees any later
    /// change to the element's stored class.
    /// </summary>
    private static nint ReadElementClass<TElement>()
    {
        return Il2CppClassPointerStore<TElement>.NativeClassPtr;
    }

    private static nint Pin(nint box)
    {
        // The second argument requests a pinned handle, so the target keeps a fixed address until
        // the handle is freed.
        nint pin = IL2CPP.il2cpp_gchandle_new(box, true);
        if (pin == nint.Zero)
        {
            throw new InvalidOperationException(
                "The native job container value could not be pinned.");
        }
        return pin;
    }

    private static nint Target(nint pin)
    {
        // A handle whose target reads back as zero is treated as a failure rather than passed on
        // to unboxing or wrapping.
        nint target = IL2CPP.il2cpp_gchandle_get_target(pin);
        if (target == nint.Zero)
        {
            throw new InvalidOperationException("The native job container pin has no target.");
        }
        return target;
    }
}

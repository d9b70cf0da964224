/*
 * Exposes the IL2CPP runtime to managed code in two layers: P/Invoke bindings to the game
 * library's exports, and lookups built from them. GetIl2CppImage walks the domain's assembly list
 * and caches each image it finds by file name. GetIl2CppClass, GetIl2CppNestedType and
 * GetIl2CppMethod start from that image or a class pointer and iterate native members, comparing
 * names as managed strings. RenderTypeName produces the type-name strings that GetIl2CppMethod
 * compares against. ImagePublication shares the Images dictionary and its lock with
 * GetIl2CppImage, and is used in order: construct, Publish, then Dispose.
 */
using System.Runtime.InteropServices;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime;

/// <summary>
/// The IL2CPP runtime's exports, bound by name in the game's GameAssembly, and the managed helpers
/// built on them. C++ bool results and arguments are one byte, so every bool is marshalled as I1.
/// </summary>
public static unsafe class IL2CPP
{
    /// <summary>
    /// The library name has no extension, so the runtime's native library probing adds the
    /// platform's suffix.
    /// </summary>
    private const string GameAssembly = "GameAssembly";

    /// <summary>
    /// Images found by name. Only hits are kept, so an image published later is still found, and
    /// a publication holds this lock while it adds its image.
    /// </summary>
    private static readonly Dictionary<string, nint> Images = new(StringComparer.Ordinal);

    /// <summary>
    /// Searches the domain's assemblies for the image whose file name (for example
    /// "UnityEngine.CoreModule.dll") matches; zero when none does.
    /// </summary>
    public static nint GetIl2CppImage(string name)
    {
        // This is the same monitor that ImagePublication holds, so a lookup waits while a
        // publication is in progress. The lock also guards the plain Dictionary against concurrent
        // writers.
        lock (Images)
        {
            // A cache hit makes no native calls. Misses are never stored, so each failed lookup
            // walks the whole assembly list again.
            if (Images.TryGetValue(name, out var cached))
                return cached;
            uint count = 0;
            // The wrapper below reads the native size_t count and narrows it with an overflow
            // check.
            nint* assemblies = il2cpp_domain_get_assemblies(il2cpp_domain_get(), ref count);
            // A null list leaves count unused and ends the loop at once, so the method returns
            // zero.
            for (uint i = 0; assemblies != null && i < count; i++)
            {
                nint image = il2cpp_assembly_get_image(assemblies[i]);
                // String equality is ordinal and case-sensitive, so "foo.dll" does not find
                // "Foo.dll". The first image whose name matches wins, and the assignment
                // expression both caches the image and returns it.
                if (image != 0 && Marshal.PtrToStringUTF8(il2cpp_image_get_name(image)) == name)
                    return Images[name] = image;
            }
            // The miss is not cached.
            return 0;
        }
    }

    /// <summary>Zero when the image or the class is absent.</summary>
    public static nint GetIl2CppClass(string assemblyName, string namespaze, string className)
    {
        nint image = GetIl2CppImage(assemblyName);
        // A missing image short-circuits, so il2cpp_class_from_name is never called with a zero
        // image.
        return image == 0 ? 0 : il2cpp_class_from_name(image, namespaze, className);
    }

    /// <summary>Zero when the enclosing class is zero or declares no nested class of that name.</summary>
    public static nint GetIl2CppNestedType(nint enclosingType, string nestedTypeName)
    {
        if (enclosingType == 0)
            return 0;
        // The iterator starts at zero and the native call advances it. The loop ends when the call
        // returns zero.
        nint iterator = 0, nested;
        // The first nested class with an exactly equal name is returned.
        while ((nested = il2cpp_class_get_nested_types(enclosingType, ref iterator)) != 0)
            if (il2cpp_class_get_name_(nested) == nestedTypeName)
                return nested;
        return 0;
    }

    /// <summary>
    /// Finds the method declared on clazz with this name, genericity, return type and parameter
    /// types, all given as IL2CPP full type names such as "System.Int32". Zero when none matches.
    /// </summary>
    public static nint GetIl2CppMethod(nint clazz, bool isGeneric, string methodName, string returnTypeName,
        params string[] argTypes)
    {
        if (clazz == 0)
            return 0;
        nint iterator = 0, method;
        while ((method = il2cpp_class_get_methods(clazz, ref iterator)) != 0)
        {
            // The cheap name, genericity and count checks run before any type name is allocated.
            // For example, (klass, false, "Add", "System.Void", "System.Int32") accepts only a
            // non-generic Add with one int parameter that returns void.
            if (il2cpp_method_get_name_(method) != methodName || il2cpp_method_is_generic(method) != isGeneric ||
                il2cpp_method_get_param_count(method) != argTypes.Length ||
                TypeName(il2cpp_method_get_return_type(method)) != returnTypeName)
                continue;
            bool matches = true;
            // The parameter counts already match, so every index is in range. The loop stops at
            // the first mismatching parameter.
            for (uint i = 0; matches && i < argTypes.Length; i++)
                matches = TypeName(il2cpp_method_get_param(method, i)) == argTypes[i];
            // When several overloads qualify, the first one in iteration order is returned.
            if (matches)
                return method;
        }
        return 0;
    }

    private static string? TypeName(nint type)
    {
        // A zero type yields null, which never equals the non-null expected name.
        if (type == 0)
            return null;
        nint name = il2cpp_type_get_name(type);
        // The name is copied into a managed string before the finally block releases the IL2CPP
        // buffer. The buffer is freed even if marshalling throws.
        try { return Marshal.PtrToStringUTF8(name); }
        finally { if (name != 0) il2cpp_free(name); }
    }

    /// <summary>
    /// Renders a wrapper type the way IL2CPP names the type it wraps: namespace, '+' between nested
    /// types and generic arguments in angle brackets. The generated corlib wrappers live in
    /// Il2CppSystem, so with stripWrapperPrefix that namespace renders as System.
    /// </summary>
    public static string RenderTypeName(Type type, bool stripWrapperPrefix = true)
    {
        // Generic parameters render by their bare name, such as "T", with no namespace.
        if (type.IsGenericParameter)
            return type.Name;
        var name = new StringBuilder();
        // Nested types take their prefix from the declaring type, rendered recursively, so only
        // the outermost type contributes the namespace.
        if (type.DeclaringType is { } declaring)
            name.Append(RenderTypeName(declaring, stripWrapperPrefix)).Append('+');
        else if (!string.IsNullOrEmpty(type.Namespace))
        {
            string ns = type.Namespace;
            // Only "Il2CppSystem" itself or a namespace starting with "Il2CppSystem." is
            // rewritten, so "Il2CppSystemX" is left unchanged. Slicing off the six characters
            // turns "Il2CppSystem.Collections" into "System.Collections".
            if (stripWrapperPrefix && (ns == "Il2CppSystem" || ns.StartsWith("Il2CppSystem.", StringComparison.Ordinal)))
                ns = ns["Il2Cpp".Length..];
            name.Append(ns).Append('.');
        }
        // The arity suffix is dropped, so "List`1" becomes "List".
        int tick = type.Name.IndexOf('`');
        name.Append(tick < 0 ? type.Name : type.Name[..tick]);
        // Only constructed types get brackets, and an open definition renders as "List" alone. For
        // example, Il2CppSystem.Collections.Generic.List<Il2CppSystem.String> renders as
        // "System.Collections.Generic.List<System.String>", with arguments joined by "," and no
        // space.
        if (type.IsConstructedGenericType)
            name.Append('<').AppendJoin(",", type.GetGenericArguments().Select(argument => RenderTypeName(argument, stripWrapperPrefix))).Append('>');
        return name.ToString();
    }

    /// <summary>Zero for null; otherwise a new IL2CPP string holding the same UTF-16 text.</summary>
    public static nint ManagedStringToIl2Cpp(string? str)
    {
        if (str is null)
            return 0;
        // Pinning keeps the characters in place during the native copy. The length counts UTF-16
        // code units, not bytes.
        fixed (char* chars = str)
            return il2cpp_string_new_utf16(chars, str.Length);
    }

    /// <summary>Null for zero; otherwise the string's UTF-16 text.</summary>
    public static string? Il2CppStringToManaged(nint il2CppString)
    {
        if (il2CppString == 0)
            return null;
        // Exactly length characters are copied from the native buffer into a new managed string,
        // so no terminator is needed.
        return new string(il2cpp_string_chars(il2CppString), 0, il2cpp_string_length(il2CppString));
    }

    /// <summary>
    /// A null wrapper maps to the zero pointer.
    /// </summary>
    public static nint Il2CppObjectBaseToPtr(Il2CppObjectBase? obj) => obj?.Pointer ?? 0;

    /// <summary>
    /// Unlike the method above, a null wrapper throws here instead of yielding zero.
    /// </summary>
    public static nint Il2CppObjectBaseToPtrNotNull(Il2CppObjectBase obj) =>
        obj?.Pointer ?? throw new NullReferenceException("The IL2CPP object wrapper is null.");

    /// <summary>
    /// These helpers wrap the raw exports of the same name without the underscore, turning the
    /// returned UTF-8 pointer into a managed string. A zero pointer becomes null.
    /// </summary>
    public static string? il2cpp_class_get_name_(nint klass) => Marshal.PtrToStringUTF8(il2cpp_class_get_name(klass));
    public static string? il2cpp_class_get_namespace_(nint klass) => Marshal.PtrToStringUTF8(il2cpp_class_get_namespace(klass));
    public static string? il2cpp_field_get_name_(nint field) => Marshal.PtrToStringUTF8(il2cpp_field_get_name(field));
    public static string? il2cpp_method_get_name_(nint method) => Marshal.PtrToStringUTF8(il2cpp_method_get_name(method));

    /// <summary>The native export takes a size_t count; callers read it as uint.</summary>
    public static nint* il2cpp_domain_get_assemblies(nint domain, ref uint size)
    {
        // The native count is size_t, which is why the private binding takes nuint.
        nuint count = 0;
        nint* assemblies = DomainGetAssemblies(domain, ref count);
        // A count above uint.MaxValue throws OverflowException instead of being truncated.
        size = checked((uint)count);
        return assemblies;
    }

    /// <summary>
    /// Makes a native image, already published in the domain's assembly list, visible to
    /// GetIl2CppImage. The image cache stays locked from construction to Dispose, so no lookup can
    /// run between the native publication and Publish.
    /// </summary>
    public sealed class ImagePublication
    {
        private readonly string moduleName;
        private readonly nint image;
        /// <summary>
        /// This is true only while this instance holds the Images monitor. Monitor.Enter sets it
        /// only once the lock is actually taken.
        /// </summary>
        private bool locked;

        public ImagePublication(string moduleName, nint image)
        {
            // Arguments are validated before the lock is taken, so a bad argument never leaves the
            // monitor held.
            ArgumentException.ThrowIfNullOrEmpty(moduleName);
            if (image == 0)
                throw new ArgumentException("A published image is required.", nameof(image));
            // The monitor is thread-affine and stays held after the constructor returns, so
            // Publish and Dispose must run on the constructing thread. Otherwise Monitor.Exit
            // throws SynchronizationLockException.
            Monitor.Enter(Images, ref locked);
            if (Images.ContainsKey(moduleName))
            {
                // A throwing constructor hands the caller no object to dispose, so the lock is
                // released here before the exception leaves.
                Dispose();
                throw new InvalidOperationException($"The image {moduleName} is already known.");
            }
            this.moduleName = moduleName;
            this.image = image;
        }

        public void Publish()
        {
            if (!locked)
                throw new ObjectDisposedException(nameof(ImagePublication));
            // The indexer overwrites instead of adding, so calling Publish twice stores the same
            // entry again without throwing.
            Images[moduleName] = image;
        }

        public void Dispose()
        {
            // A second Dispose returns here, so the monitor is exited at most once.
            if (!locked)
                return;
            // The flag is cleared before the exit, so Publish rejects any later call even if
            // Monitor.Exit throws.
            locked = false;
            Monitor.Exit(Images);
        }
    }

    /// <summary>
    /// Rank 1 gives the single-dimension array class, which is the rank Il2CppClassPointerStore
    /// asks for.
    /// </summary>
    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_array_class_get(nint elementClass, uint rank);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint il2cpp_array_get_byte_length(nint array);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint il2cpp_array_length(nint array);

    /// <summary>
    /// The length is pointer-sized, matching the native size_t parameter.
    /// </summary>
    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_array_new(nint elementClass, nuint length);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern int il2cpp_array_object_header_size();

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_assembly_get_image(nint assembly);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern int il2cpp_class_array_element_size(nint klass);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_class_enum_basetype(nint klass);

    /// <summary>
    /// Both strings are marshalled into temporary UTF-8 buffers that live only for the duration of
    /// the call.
    /// </summary>
    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_class_from_name(nint image,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string namespaze, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_class_from_system_type(nint type);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_class_from_type(nint type);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_class_get_declaring_type(nint klass);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_class_get_element_class(nint klass);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_class_get_field_from_name(nint klass, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    /// <summary>
    /// This export and the other get_* exports that take a ref iter follow the same pattern: start
    /// iter at zero and call until the result is zero.
    /// </summary>
    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_class_get_fields(nint klass, ref nint iter);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern int il2cpp_class_get_flags(nint klass);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_class_get_image(nint klass);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_class_get_interfaces(nint klass, ref nint iter);

    /// <summary>
    /// The argument count filters overloads by arity only. DelegateSupport relies on this to pick
    /// Invoke and the two-argument .ctor.
    /// </summary>
    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_class_get_method_from_name(nint klass,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int argsCount);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_class_get_methods(nint klass, ref nint iter);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_class_get_name(nint klass);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_class_get_namespace(nint klass);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_class_get_nested_types(nint klass, ref nint iter);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_class_get_parent(nint klass);

    /// <summary>The name is a UTF-8 pointer owned by the caller.</summary>
    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_class_get_property_from_name(nint klass, nint name);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern int il2cpp_class_get_rank(nint klass);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_class_get_type(nint klass);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint il2cpp_class_get_type_token(nint klass);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool il2cpp_class_has_references(nint klass);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern int il2cpp_class_instance_size(nint klass);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool il2cpp_class_is_abstract(nint klass);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool il2cpp_class_is_assignable_from(nint klass, nint oklass);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool il2cpp_class_is_enum(nint klass);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool il2cpp_class_is_generic(nint klass);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool il2cpp_class_is_inflated(nint klass);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool il2cpp_class_is_interface(nint klass);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool il2cpp_class_is_valuetype(nint klass);

    /// <summary>
    /// The class's alignment is returned through align alongside the value size.
    /// </summary>
    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern int il2cpp_class_value_size(nint klass, ref uint align);

    /// <summary>The name is a UTF-8 pointer owned by the caller.</summary>
    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_domain_assembly_open(nint domain, nint name);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_domain_get();

    /// <summary>
    /// This binding is private and renamed so the public wrapper of the same export name can
    /// present a uint count.
    /// </summary>
    [DllImport(GameAssembly, EntryPoint = "il2cpp_domain_get_assemblies", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint* DomainGetAssemblies(nint domain, ref nuint size);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern int il2cpp_field_get_flags(nint field);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_field_get_name(nint field);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint il2cpp_field_get_offset(nint field);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_field_get_parent(nint field);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_field_get_type(nint field);

    /// <summary>Writes the exception's text, as UTF-8, into a caller-owned buffer.</summary>
    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern void il2cpp_format_exception(nint ex, byte* message, int messageSize);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern void il2cpp_free(nint ptr);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern void il2cpp_gc_wbarrier_set_field(nint obj, nint targetAddress, nint gcObj);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern void il2cpp_gchandle_free(nint gchandle);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_gchandle_get_target(nint gchandle);

    /// <summary>
    /// The pinned flag is a one-byte bool, like every bool in these bindings.
    /// </summary>
    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_gchandle_new(nint obj, [MarshalAs(UnmanagedType.I1)] bool pinned);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_gchandle_new_weakref(nint obj, [MarshalAs(UnmanagedType.I1)] bool trackResurrection);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_get_corlib();

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_image_get_class(nint image, nuint index);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint il2cpp_image_get_class_count(nint image);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_image_get_name(nint image);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_method_get_class(nint method);

    /// <summary>
    /// The method's implementation flags come back through iflags, and the return value holds the
    /// other flags.
    /// </summary>
    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint il2cpp_method_get_flags(nint method, ref uint iflags);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_method_get_name(nint method);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_method_get_param(nint method, uint index);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint il2cpp_method_get_param_count(nint method);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_method_get_return_type(nint method);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint il2cpp_method_get_token(nint method);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool il2cpp_method_is_generic(nint method);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool il2cpp_method_is_inflated(nint method);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool il2cpp_method_is_instance(nint method);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_object_get_class(nint obj);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_object_new(nint klass);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_object_unbox(nint obj);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_property_get_parent(nint prop);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_property_get_set_method(nint prop);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_resolve_icall([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    /// <summary>
    /// When the invoked method throws, exc receives the IL2CPP exception object, and callers check
    /// it afterwards as DelegateSupport does with RaiseExceptionIfNecessary. As DelegateSupport
    /// shows, each param entry holds an object pointer directly, or the address of a value such as
    /// a pointer-sized method record.
    /// </summary>
    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_runtime_invoke(nint method, nint obj, void** param, ref nint exc);

    /// <summary>
    /// The pointer addresses characters inside the IL2CPP string object, and Il2CppStringToManaged
    /// copies them out immediately.
    /// </summary>
    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern char* il2cpp_string_chars(nint str);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern int il2cpp_string_length(nint str);

    /// <summary>
    /// The length counts UTF-16 code units, as passed by ManagedStringToIl2Cpp.
    /// </summary>
    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_string_new_utf16(char* text, int len);

    /// <summary>
    /// The returned thread handle is what il2cpp_thread_detach later takes.
    /// </summary>
    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_thread_attach(nint domain);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_thread_current();

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern void il2cpp_thread_detach(nint thread);

    /// <summary>The returned name is allocated by IL2CPP and must be released with il2cpp_free.</summary>
    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_type_get_name(nint type);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_type_get_object(nint type);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern int il2cpp_type_get_type(nint type);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool il2cpp_type_is_byref(nint type);

    /// <summary>
    /// Here data points at the raw value whose bytes are copied into a new boxed object of class
    /// klass.
    /// </summary>
    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_value_box(nint klass, nint data);
}

/*
 * Redirects the IL2CPP runtime's custom-attribute lookup functions to a native adapter and feeds
 * that adapter records of extra attributes attached to classes, methods, fields and other owners.
 * The nested Binding is built once per process through Shared. It pins the platform, Unity version
 * and GameAssembly image, checks function bytes and exports at fixed offsets, and validates
 * reflection class layouts in ConfigureData. It then installs detours whose original trampolines
 * reach the native side before the detours are applied. Each instance turns managed Entry records
 * into temporary unmanaged blocks, registers them as one batch and mirrors class and field owners
 * in ValueTypeAttributes; Dispose unregisters the batch and then removes that mirror.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Il2CppInterop.Common;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Type;
using Il2CppInterop.Runtime.Startup;

namespace Il2CppInterop.Runtime.Injection;

/// <summary>
/// Owns one registered native batch from construction until a successful Dispose; the Entry array
/// is kept so the same owners can be removed from ValueTypeAttributes afterwards.
/// </summary>
internal sealed unsafe class NativeAttributeReflection : IDisposable
{
    /// <summary>
    /// Passed on every call into the native adapter (Register, Unregister, GetEntry, Configure) so
    /// both sides agree on the record layouts that Binding checks.
    /// </summary>
    private const uint NativeAbiVersion = 2;

    /// <summary>
    /// Set only when native configuration succeeded but a later step failed; the hooks are then
    /// kept referenced here instead of disposed, because the adapter has already been given their
    /// original trampolines.
    /// </summary>
    private static IDetour[]? failedHooks;
    /// <summary>
    /// Process-wide binding taken from Shared at construction.
    /// </summary>
    private readonly Binding binding;
    private readonly Entry[] entries;
    /// <summary>
    /// Native batch handle; zero once disposed. It is swapped atomically in Dispose.
    /// </summary>
    private nint batch;

    internal NativeAttributeReflection(IEnumerable<Entry> source)
    {
        var runtime = Il2CppInteropRuntime.Instance;
        var domain = IL2CPP.il2cpp_domain_get();
        // All three conditions are checked before Shared.Value, so the Binding, which calls into
        // the runtime, is never built from a thread that is not attached to a live domain.
        if (!runtime.NativeJobsReady || domain == nint.Zero || IL2CPP.il2cpp_thread_current() == nint.Zero)
            throw new InvalidOperationException("Attribute reflection requires an attached live-domain thread.");

        // Shared.Value builds the Binding on first use; Lazy<T> in its default mode caches a
        // factory exception, so a failed first build is rethrown here on every later construction.
        binding = Shared.Value;
        // The Binding recorded the runtime and domain when it was created and its detours and
        // configuration were built for that pair, so a different pair is refused.
        if (!ReferenceEquals(binding.Runtime, runtime) || binding.Domain != domain)
            throw new NotSupportedException("Attribute reflection cannot survive runtime or domain replacement.");

        // Materializes the source once so that RemovePresence later walks exactly the entries that
        // were registered.
        entries = [.. source];
        if (entries.Length == 0)
            throw new ArgumentException("Attribute ownership cannot be empty.", nameof(source));

        // Every unmanaged block made here is tracked and freed in the finally block, on success as
        // well as failure, so the blocks only have to outlive the Register call.
        var allocations = new List<nint>();
        try
        {
            var natives = new NativeEntry[entries.Length];
            for (var entryIndex = 0; entryIndex < entries.Length; entryIndex++)
            {
                var entry = entries[entryIndex];
                // One NativeDeclaration per attribute; checked multiplication turns an oversized
                // count into OverflowException, and a zero count yields a null pointer from
                // Allocate.
                var declarations = (NativeDeclaration*)Allocate(checked(entry.Attributes.Length * sizeof(NativeDeclaration)), ref allocations);
                for (var attributeIndex = 0; attributeIndex < entry.Attributes.Length; attributeIndex++)
                {
                    var declaration = entry.Attributes[attributeIndex];
                    // Allocated before validation; if the check below throws, the block is already
                    // tracked and is freed by the finally.
                    var arguments = (NativeArgument*)Allocate(checked(declaration.Arguments.Length * sizeof(NativeArgument)), ref allocations);
                    // At most two constructor arguments are accepted, and their count must equal
                    // the constructor's parameter count so that each argument can be matched by
                    // position to a parameter type.
                    if (declaration.Constructor == nint.Zero || declaration.Arguments.Length > 2 ||
                        IL2CPP.il2cpp_method_get_param_count(declaration.Constructor) != declaration.Arguments.Length)
                        throw new NotSupportedException("An attribute constructor does not match its argument count.");

                    for (var argumentIndex = 0; argumentIndex < declaration.Arguments.Length; argumentIndex++)
                    {
                        // Each argument is checked against the declared parameter type at the same
                        // index.
                        var type = IL2CPP.il2cpp_method_get_param(declaration.Constructor, checked((uint)argumentIndex));
                        arguments[argumentIndex] = Prepare(type, declaration.Arguments[argumentIndex], ref allocations);
                    }

                    // Null named properties are treated as an empty list, giving a zero NamedCount
                    // and a null pointer.
                    var properties = declaration.Properties ?? [];
                    var namedProperties = (NativeNamedProperty*)Allocate(checked(properties.Length * sizeof(NativeNamedProperty)), ref allocations);
                    // Named properties are matched against the class that declares the
                    // constructor.
                    var attributeClass = IL2CPP.il2cpp_method_get_class(declaration.Constructor);
                    for (var propertyIndex = 0; propertyIndex < properties.Length; propertyIndex++)
                    {
                        var property = properties[propertyIndex];
                        // Only properties declared directly on that class pass; a property
                        // inherited from a base class has a different parent and is rejected.
                        if (property.Property == nint.Zero || IL2CPP.il2cpp_property_get_parent(property.Property) != attributeClass)
                            throw new NotSupportedException("A named attribute property must belong to its attribute class.");

                        var setter = IL2CPP.il2cpp_property_get_set_method(property.Property);
                        var setterInfo = UnityVersionHandler.Wrap((Il2CppMethodInfo*)setter);
                        // ReturnType is wrapped only when the setter was wrapped, and the check
                        // below tests setterInfo for null before it reads any member.
                        var setterReturn = setterInfo == null ? null : UnityVersionHandler.Wrap(setterInfo.ReturnType);
                        // Rejects generic or inflated setters, setters without code or invoker,
                        // setters declared elsewhere, setters without exactly one parameter and
                        // non-void returns. Under ECMA-335 values the mask is 0x17: public (6)
                        // stays 6, but public static (0x16), family (4) or assembly (3) do not.
                        if (setterInfo == null || setterInfo.IsGeneric || setterInfo.IsInflated ||
                            setterInfo.MethodPointer == nint.Zero || setterInfo.InvokerMethod == nint.Zero ||
                            (nint)setterInfo.Class != attributeClass || setterInfo.ParametersCount != 1 ||
                            (setterInfo.Flags & (Il2CppMethodFlags.METHOD_ATTRIBUTE_PRIVATE |
                                Il2CppMethodFlags.METHOD_ATTRIBUTE_FAM_AND_ASSEM |
                                Il2CppMethodFlags.METHOD_ATTRIBUTE_FAMILY |
                                Il2CppMethodFlags.METHOD_ATTRIBUTE_STATIC)) != Il2CppMethodFlags.METHOD_ATTRIBUTE_PUBLIC ||
                            setterReturn == null || setterReturn.ByRef || setterReturn.Type != Il2CppTypeEnum.IL2CPP_TYPE_VOID)
                            throw new NotSupportedException("A named attribute property requires a concrete public instance setter.");

                        // The named value is validated against the setter's single parameter type,
                        // not against the property type.
                        var parameterType = IL2CPP.il2cpp_method_get_param(setter, 0);
                        namedProperties[propertyIndex] = new NativeNamedProperty
                        {
                            Property = property.Property,
                            Value = Prepare(parameterType, property.Value, ref allocations),
                        };
                    }

                    // The pointers stored here refer to tracked blocks, which stay valid until the
                    // finally runs after Register.
                    declarations[attributeIndex] = new NativeDeclaration
                    {
                        Constructor = declaration.Constructor,
                        Count = checked((uint)declaration.Arguments.Length),
                        Arguments = (nint)arguments,
                        NamedCount = checked((uint)properties.Length),
                        NamedProperties = (nint)namedProperties,
                    };
                }

                // Owner, Kind and Position are copied as given; Position is not checked here.
                natives[entryIndex] = new NativeEntry
                {
                    Owner = entry.Owner,
                    Kind = entry.Kind,
                    Position = entry.Position,
                    Count = checked((uint)entry.Attributes.Length),
                    Attributes = (nint)declarations,
                };
            }

            // Any failure from here on may already have touched ValueTypeAttributes, so the catch
            // removes this batch's owners before rethrowing.
            try
            {
                // Hooks are installed before owners are added, and only Class and Field owners are
                // mirrored.
                ValueTypeAttributes.InstallHooks();
                foreach (var entry in entries)
                    if (entry.Kind == OwnerKind.Class || entry.Kind == OwnerKind.Field)
                    {
                        // One attribute class per declaration, taken from each constructor's
                        // declaring class in declaration order; duplicates are kept.
                        var classes = entry.Attributes.Select(attribute => IL2CPP.il2cpp_method_get_class(attribute.Constructor)).ToArray();
                        if (entry.Kind == OwnerKind.Class)
                            ValueTypeAttributes.AddClass(entry.Owner, classes);
                        else
                            ValueTypeAttributes.AddField(entry.Owner, classes);
                    }

                // fixed pins the managed array for the Register call, which receives its address
                // and length.
                fixed (NativeEntry* pointer = natives)
                    batch = binding.Register(NativeAbiVersion, pointer, checked((uint)natives.Length));
                // A zero handle means the batch was refused, so there is nothing to unregister,
                // only the mirrored owners to remove.
                if (batch == nint.Zero)
                    throw new NotSupportedException("Native attribute reflection rejected its ownership records.");
            }
            catch
            {
                RemovePresence();
                throw;
            }
        }
        finally
        {
            // Frees in reverse order of allocation after Register returns or after any exception,
            // so the pointers handed to Register are invalid once the constructor ends.
            for (var allocationIndex = allocations.Count - 1; allocationIndex >= 0; allocationIndex--)
                Marshal.FreeCoTaskMem(allocations[allocationIndex]);
        }
    }

    public void Dispose()
    {
        // Exchange lets only one of several concurrent or repeated calls see the handle; the rest
        // find zero and return.
        var handle = Interlocked.Exchange(ref batch, nint.Zero);
        if (handle == nint.Zero)
            return;

        // Any result other than 1 is a failure. The handle is put back so Dispose can be retried,
        // and the ValueTypeAttributes entries stay in place while the records remain registered.
        if (binding.Unregister(NativeAbiVersion, handle) != 1)
        {
            Interlocked.Exchange(ref batch, handle);
            throw new InvalidOperationException("Native attribute records could not be removed; their owners must remain alive.");
        }

        // Presence is removed only after the native records are gone.
        RemovePresence();
    }

    /// <summary>
    /// Walks every entry of the batch; only Class and Field owners were ever mirrored, so other
    /// kinds are ignored.
    /// </summary>
    private void RemovePresence()
    {
        foreach (var entry in entries)
            if (entry.Kind == OwnerKind.Class)
                ValueTypeAttributes.RemoveClass(entry.Owner);
            else if (entry.Kind == OwnerKind.Field)
                ValueTypeAttributes.RemoveField(entry.Owner);
    }

    /// <summary>
    /// Resolves a class by image, namespace and name, then uses the exact-signature search; a
    /// missing class is reported with the requested name.
    /// </summary>
    internal static nint Constructor(string image, string ns, string name, params nint[] parameterClasses)
    {
        var klass = IL2CPP.GetIl2CppClass(image, ns, name);
        if (klass == nint.Zero)
            throw new NotSupportedException("The native attribute class is unavailable: " + name);

        return Constructor(klass, parameterClasses);
    }

    /// <summary>
    /// Returns the first .ctor whose parameter count matches and whose every parameter is by value
    /// with exactly the given class, compared by pointer, so a base class or interface does not
    /// match. For example, ConstructorInfo plus the two IList classes selects only a
    /// three-parameter constructor with those exact types.
    /// </summary>
    private static nint Constructor(nint klass, params nint[] parameterClasses)
    {
        if (klass == nint.Zero || parameterClasses.Any(pointer => pointer == nint.Zero))
            throw new NotSupportedException("A native attribute constructor type is unavailable.");

        // The class is initialized first so that its method list can be enumerated.
        InjectorHelpers.InitializeClass((Il2CppClass*)klass);
        var iterator = nint.Zero;
        nint method;
        // The opaque iterator is advanced by each call, which returns zero after the last method.
        while ((method = IL2CPP.il2cpp_class_get_methods(klass, ref iterator)) != nint.Zero)
        {
            if (Marshal.PtrToStringUTF8(IL2CPP.il2cpp_method_get_name(method)) != ".ctor" ||
                IL2CPP.il2cpp_method_get_param_count(method) != parameterClasses.Length)
                continue;

            var matches = true;
            for (var index = 0; index < parameterClasses.Length; index++)
            {
                var type = IL2CPP.il2cpp_method_get_param(method, checked((uint)index));
                var typeValue = UnityVersionHandler.Wrap((Il2CppTypeStruct*)type);
                if (typeValue == null || typeValue.ByRef || IL2CPP.il2cpp_class_from_type(type) != parameterClasses[index])
                {
                    matches = false;
                    break;
                }
            }

            if (matches)
                return method;
        }

        throw new NotSupportedException("The exact native attribute constructor is unavailable.");
    }

    /// <summary>
    /// Validates the reflection data classes the native adapter will build, by identity, value
    /// size, instance size and field offsets, then finds their constructors and stores them in the
    /// configuration. Any difference throws, leaving the Binding unbuilt.
    /// </summary>
    private static void ConfigureData(ref Configuration config)
    {
        var list = Il2CppClassPointerStore<Il2CppSystem.Collections.Generic.IList<Il2CppSystem.Reflection.CustomAttributeTypedArgument>>.NativeClassPtr;
        var namedList = Il2CppClassPointerStore<Il2CppSystem.Collections.Generic.IList<Il2CppSystem.Reflection.CustomAttributeNamedArgument>>.NativeClassPtr;
        var readOnly = Il2CppClassPointerStore<Il2CppSystem.Collections.ObjectModel.ReadOnlyCollection<Il2CppSystem.Reflection.CustomAttributeTypedArgument>>.NativeClassPtr;
        var namedReadOnly = Il2CppClassPointerStore<Il2CppSystem.Collections.ObjectModel.ReadOnlyCollection<Il2CppSystem.Reflection.CustomAttributeNamedArgument>>.NativeClassPtr;
        // The read-only collections must be assignable to the list interfaces, since the data
        // constructor is looked up with those interfaces.
        if (list == nint.Zero || namedList == nint.Zero || readOnly == nint.Zero || namedReadOnly == nint.Zero ||
            config.Int32Class == nint.Zero || config.BooleanClass == nint.Zero ||
            !IL2CPP.il2cpp_class_is_assignable_from(list, readOnly) ||
            !IL2CPP.il2cpp_class_is_assignable_from(namedList, namedReadOnly) ||
            config.TypedArgumentClass != Il2CppClassPointerStore<Il2CppSystem.Reflection.CustomAttributeTypedArgument>.NativeClassPtr ||
            config.NamedArgumentClass != Il2CppClassPointerStore<Il2CppSystem.Reflection.CustomAttributeNamedArgument>.NativeClassPtr)
            throw new NotSupportedException("Native attribute data collection identities are unavailable.");

        // Boolean must be a value type whose value size and boxed size are both one byte.
        var boxedSize = 0u;
        if (!IL2CPP.il2cpp_class_is_valuetype(config.BooleanClass) ||
            IL2CPP.il2cpp_class_value_size(config.BooleanClass, ref boxedSize) != 1 || boxedSize != 1)
            throw new NotSupportedException("Native attribute Boolean storage differs from the inspected layout.");

        // Instance sizes include the object header. CustomAttributeData's four fields checked
        // below sit at 16, 24, 32 and 40, so it ends at 48; the typed argument's fields at 16 and
        // 24 end at 32.
        foreach (var (klass, name, size, valueType) in new[]
                 {
                     (config.DataClass, "CustomAttributeData", (uint)48, false),
                     (config.TypedArgumentClass, "CustomAttributeTypedArgument", (uint)32, true),
                     (config.NamedArgumentClass, "CustomAttributeNamedArgument", (uint)64, true)
                 })
        {
            var native = UnityVersionHandler.Wrap((Il2CppClass*)klass) ??
                         throw new NotSupportedException("Native attribute data class is unavailable: " + name);
            if (native.InstanceSize != size || native.ValueType != valueType)
                throw new NotSupportedException($"Native attribute data layout mismatch for {name}: " +
                    $"instance size {native.InstanceSize} (expected {size}), value type {native.ValueType} " +
                    $"(expected {valueType}), by-value type {native.ByValArg?.Type.ToString() ?? "unavailable"}/{native.ByValArg?.ValueType}, " +
                    $"this type {native.ThisArg?.Type.ToString() ?? "unavailable"}/{native.ThisArg?.ValueType}, " +
                    $"initialized {native.InitializedAndNoError}, size initialized {native.SizeInited}.");
        }

        // The named argument's TypedValue at 16 spans 16 bytes, which is the typed argument's 32
        // minus its 16-byte header, so IsField follows at 32.
        foreach (var (klass, name, offset) in new[]
                 {
                     (config.DataClass, "ctorInfo", 16),
                     (config.DataClass, "ctorArgs", 24),
                     (config.DataClass, "namedArgs", 32),
                     (config.DataClass, "lazyData", 40),
                     (config.TypedArgumentClass, "<ArgumentType>k__BackingField", 16),
                     (config.TypedArgumentClass, "<Value>k__BackingField", 24),
                     (config.NamedArgumentClass, "<TypedValue>k__BackingField", 16),
                     (config.NamedArgumentClass, "<IsField>k__BackingField", 32),
                     (config.NamedArgumentClass, "<MemberName>k__BackingField", 40),
                     (config.NamedArgumentClass, "_attributeType", 48),
                     (config.NamedArgumentClass, "_lazyMemberInfo", 56),
                     (config.RuntimeAssemblyClass, "_mono_assembly", 16),
                     (config.RuntimeModuleClass, "_impl", 16)
                 })
        {
            var field = IL2CPP.il2cpp_class_get_field_from_name(klass, name);
            if (field == nint.Zero)
                throw new NotSupportedException("Native attribute data field is unavailable: " + name);

            var actual = IL2CPP.il2cpp_field_get_offset(field);
            if (actual != offset)
                throw new NotSupportedException($"Native attribute data field layout mismatch for {name}: " +
                                                $"offset {actual} (expected {offset}).");
        }

        // Each constructor is found by exact parameter classes; the data constructor takes the
        // list interfaces resolved above, not the read-only classes.
        config.DataConstructor = Constructor(config.DataClass,
            IL2CPP.GetIl2CppClass("mscorlib.dll", "System.Reflection", "ConstructorInfo"), list, namedList);
        config.TypedArgumentConstructor = Constructor(config.TypedArgumentClass,
            IL2CPP.GetIl2CppClass("mscorlib.dll", "System", "Type"),
            IL2CPP.GetIl2CppClass("mscorlib.dll", "System", "Object"));
        // Each read-only collection is built from its matching list interface.
        config.TypedCollectionConstructor = Constructor(readOnly, list);
        config.NamedCollectionConstructor = Constructor(namedReadOnly, namedList);
        config.NamedArgumentConstructor = Constructor(config.NamedArgumentClass,
            IL2CPP.GetIl2CppClass("mscorlib.dll", "System.Reflection", "MemberInfo"),
            IL2CPP.GetIl2CppClass("mscorlib.dll", "System", "Object"));

        // Compares the first pointer-sized word of each constructor's method record with fixed
        // offsets from the GameAssembly base; both collection constructors are expected at one
        // shared offset.
        var module = InjectorHelpers.Il2CppModule.BaseAddress;
        if (Marshal.ReadIntPtr(config.DataConstructor) != module + 0x00F9ADA0 ||
            Marshal.ReadIntPtr(config.TypedArgumentConstructor) != module + 0x02014F90 ||
            Marshal.ReadIntPtr(config.TypedCollectionConstructor) != module + 0x014597D0 ||
            Marshal.ReadIntPtr(config.NamedCollectionConstructor) != module + 0x014597D0 ||
            Marshal.ReadIntPtr(config.NamedArgumentConstructor) != module + 0x02014310)
            throw new NotSupportedException("Native attribute data constructors differ from their inspected implementations.");
    }

    /// <summary>
    /// Built at most once per process under Lazy's default thread-safe mode; every instance shares
    /// its detours and native registration functions.
    /// </summary>
    private static readonly Lazy<Binding> Shared = new(() => new Binding());

    /// <summary>
    /// Detour shapes: Binary takes an owner and a filter and returns a pointer, Predicate returns a
    /// byte result, Unary takes only the owner.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint Binary(nint owner, nint filter);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate byte Predicate(nint owner, nint filter);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint Unary(nint owner);

    /// <summary>
    /// The numeric values 0 to 6 go to native code in NativeEntry.Kind, so the member order is part
    /// of the layout.
    /// </summary>
    internal enum OwnerKind : uint { Class, Method, Field, Property, Parameter, Assembly, Module }

    /// <summary>
    /// Forty-two pointer-sized fields, giving the 336 bytes Binding checks. The first nine take the
    /// trampolines of hook targets 0 to 8 by position, so their order must follow the targets
    /// array; target 9 goes to OriginalGetData.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Configuration
    {
        internal nint OriginalGetAttributes;
        internal nint OriginalIsDefined;
        internal nint OriginalFromClass;
        internal nint OriginalFromMethod;
        internal nint OriginalFromField;
        internal nint OriginalGetAttribute;
        internal nint OriginalHasAttribute;
        internal nint OriginalConstruct;
        internal nint OriginalMethodHasAttribute;
        internal nint ArrayNew;
        internal nint ObjectNew;
        internal nint StringNew;
        internal nint RuntimeInvoke;
        internal nint RaiseException;
        internal nint HandleNew;
        internal nint HandleFree;
        internal nint WriteBarrier;
        internal nint IsAssignable;
        internal nint AttributeClass;
        internal nint RuntimeTypeClass;
        internal nint RuntimeMethodClass;
        internal nint RuntimeConstructorClass;
        internal nint RuntimeFieldClass;
        internal nint RuntimePropertyClass;
        internal nint RuntimeParameterClass;
        internal nint OriginalGetData;
        internal nint GetMethodObject;
        internal nint TypeGetObject;
        internal nint ValueBox;
        internal nint Int32Class;
        internal nint DataClass;
        internal nint TypedArgumentClass;
        internal nint NamedArgumentClass;
        internal nint DataConstructor;
        internal nint TypedArgumentConstructor;
        internal nint TypedCollectionConstructor;
        internal nint NamedCollectionConstructor;
        internal nint BooleanClass;
        internal nint RuntimeAssemblyClass;
        internal nint RuntimeModuleClass;
        internal nint GetPropertyObject;
        internal nint NamedArgumentConstructor;
    }

    /// <summary>
    /// A constructor or named value: Text for strings, otherwise Integer for Boolean, Int32 or
    /// Int32-based enums; Class must equal the parameter's class.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal readonly record struct Argument(nint Class, string? Text, int Integer = 0);

    /// <summary>
    /// 32 bytes on x64: Owner 8, Kind 4, Position 4, Count 4, four bytes of padding, Attributes 8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeEntry
    {
        internal nint Owner;
        internal OwnerKind Kind;
        internal int Position;
        internal uint Count;
        internal nint Attributes;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal readonly record struct NamedProperty(nint Property, Argument Value);

    /// <summary>
    /// 40 bytes: each uint count is padded to eight bytes before the pointer that follows it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeDeclaration
    {
        internal nint Constructor;
        internal uint Count;
        internal nint Arguments;
        internal uint NamedCount;
        internal nint NamedProperties;
    }

    /// <summary>
    /// Receives sizeof(Configuration) as size and returns 1 on success.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint Configure(uint abi, ref Configuration config, uint size);

    /// <summary>
    /// Returns the native replacement for the hook target with the given index, or zero.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint GetEntry(uint abi, uint kind);

    /// <summary>
    /// 16 bytes: Kind 0 for text, 1 for Int32 or an Int32 enum, 2 for Boolean; Value carries the
    /// integer and Text a UTF-8 pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeArgument
    {
        internal uint Kind;
        internal int Value;
        internal nint Text;
    }

    /// <summary>
    /// 24 bytes: the property pointer followed by an inline 16-byte NativeArgument.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeNamedProperty
    {
        internal nint Property;
        internal NativeArgument Value;
    }

    /// <summary>
    /// Returns the batch handle, or zero when the records are refused.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private unsafe delegate nint RegisterBatch(uint abi, NativeEntry* entries, uint count);

    /// <summary>
    /// Returns 1 when the batch was removed.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint UnregisterBatch(uint abi, nint batch);

    /// <summary>
    /// Properties may be null, meaning none.
    /// </summary>
    internal readonly record struct Declaration(nint Constructor, Argument[] Arguments, NamedProperty[]? Properties = null);

    internal readonly record struct Entry(nint Owner, OwnerKind Kind, int Position, Declaration[] Attributes);

    /// <summary>
    /// Converts one argument after checking it against the parameter type, which must be by value
    /// and map to exactly Argument.Class. A non-null Text always takes precedence over Integer.
    /// </summary>
    private static NativeArgument Prepare(nint type, Argument argument, ref List<nint> allocations)
    {
        var typeValue = UnityVersionHandler.Wrap((Il2CppTypeStruct*)type);
        if (typeValue == null || typeValue.ByRef || argument.Class == nint.Zero ||
            IL2CPP.il2cpp_class_from_type(type) != argument.Class)
            throw new NotSupportedException("A native attribute argument does not match its parameter type.");

        if (argument.Text != null)
        {
            // Text is allowed only for System.String; an embedded NUL is rejected because the
            // null-terminated UTF-8 copy would end early at it.
            if (argument.Class != Il2CppClassPointerStore<string>.NativeClassPtr ||
                argument.Text.Contains('\0'))
                throw new NotSupportedException("Native attribute text must be a complete string argument.");

            // The UTF-8 buffer is tracked at once so it is freed with the other blocks.
            var text = Marshal.StringToCoTaskMemUTF8(argument.Text);
            Track(text, ref allocations);
            return new NativeArgument
            {
                Kind = 0,
                Text = text,
            };
        }

        // Boolean accepts only 0 or 1; Integer 2, for example, throws instead of being passed on
        // as true.
        if (argument.Class == Il2CppClassPointerStore<bool>.NativeClassPtr)
        {
            if (argument.Integer is not (0 or 1))
                throw new NotSupportedException("Native attribute Boolean values must be zero or one.");

            return new NativeArgument { Kind = 2, Value = argument.Integer };
        }

        // Anything else must be Int32 itself or an enum whose underlying type maps to the Int32
        // class, so a Byte- or Int64-backed enum is rejected.
        var classValue = UnityVersionHandler.Wrap((Il2CppClass*)argument.Class);
        var intClass = Il2CppClassPointerStore<int>.NativeClassPtr;
        if (classValue == null || (argument.Class != intClass &&
            (!classValue.EnumType ||
             IL2CPP.il2cpp_class_from_type(IL2CPP.il2cpp_class_enum_basetype(argument.Class)) != intClass)))
            throw new NotSupportedException("Native attribute values require Boolean, Int32 or an Int32 enum.");

        return new NativeArgument { Kind = 1, Value = argument.Integer };
    }

    /// <summary>
    /// Returns null for zero bytes, so empty arrays become null pointers with zero counts;
    /// otherwise the block is tracked before it is zeroed, so padding reaches native code as zero.
    /// </summary>
    private static void* Allocate(int size, ref List<nint> allocations)
    {
        if (size == 0)
            return null;

        var memory = Marshal.AllocCoTaskMem(size);
        Track(memory, ref allocations);
        new Span<byte>((void*)memory, size).Clear();
        return (void*)memory;
    }

    /// <summary>
    /// If the list cannot grow, the pointer is freed here instead of leaking, and the exception
    /// propagates.
    /// </summary>
    private static void Track(nint pointer, ref List<nint> allocations)
    {
        try { allocations.Add(pointer); }
        catch { Marshal.FreeCoTaskMem(pointer); throw; }
    }

    /// <summary>
    /// Holds process-wide hook state: the runtime and domain at creation, the register and
    /// unregister delegates, and the detours, which nothing here disposes after a successful build.
    /// </summary>
    private sealed class Binding
    {
        internal readonly Il2CppInteropRuntime Runtime;
        internal readonly nint Domain;
        internal readonly RegisterBatch Register;
        internal readonly UnregisterBatch Unregister;
        private readonly IDetour[] hooks;

        internal Binding()
        {
            // Captured once; every NativeAttributeReflection compares both at construction.
            Runtime = Il2CppInteropRuntime.Instance;
            Domain = IL2CPP.il2cpp_domain_get();
            // Only Windows x64 with Unity 2022.2.16 and the expected struct sizes proceeds, since
            // the structs are shared with native code by layout.
            if (!OperatingSystem.IsWindows() ||
                RuntimeInformation.ProcessArchitecture != Architecture.X64 ||
                Runtime.UnityVersion != new Version(2022, 2, 16) ||
                Domain == nint.Zero || sizeof(Configuration) != 336 || sizeof(NativeEntry) != 32 ||
                sizeof(NativeDeclaration) != 40 || sizeof(NativeArgument) != 16 || sizeof(NativeNamedProperty) != 24)
                throw new PlatformNotSupportedException("Attribute reflection requires the inspected Windows x64 metadata-29 ABI.");

            var module = InjectorHelpers.Il2CppModule;
            // The module file on disk is hashed with SHA-256 and compared with one fixed digest,
            // so every offset below applies to a single build.
            if (string.IsNullOrEmpty(module.FileName))
                throw new NotSupportedException("GameAssembly has no file identity.");

            using (var stream = File.OpenRead(module.FileName))
            using (var sha256 = SHA256.Create())
            {
                if (Convert.ToHexString(sha256.ComputeHash(stream)) !=
                    "9BEED2673A205A07F9CB00A6911CA7B3372F74F98F8AA05D90A021423980AA9B")
                    throw new NotSupportedException("GameAssembly does not match the attribute reflection adapter.");
            }

            // Offsets from the module base of exported runtime functions; ExportByName confirms
            // each against the export table.
            const int il2cppArrayNewRva = 0x00535910;
            const int il2cppObjectNewRva = 0x005373F0;
            const int il2cppStringNewRva = 0x00537520;
            const int il2cppRuntimeInvokeRva = 0x005374D0;
            const int il2cppRaiseExceptionRva = 0x00536370;
            const int il2cppGcHandleNewRva = 0x00536C40;
            const int il2cppGcHandleFreeRva = 0x00536D30;
            const int il2cppWriteBarrierRva = 0x00536CD0;
            const int il2cppClassIsAssignableRva = 0x005154C0;
            const int il2cppTypeGetObjectRva = 0x00537B10;
            const int il2cppValueBoxRva = 0x00514C30;

            // Offsets of hook targets and helpers; Export confirms each by comparing the bytes
            // there with the matching string below.
            const int getAttributesRva = 0x004C8E50;
            const int isDefinedRva = 0x004C9530;
            const int customAttrsFromClassRva = 0x00537FF0;
            const int customAttrsFromMethodRva = 0x00538050;
            const int customAttrsFromFieldRva = 0x005380C0;
            const int customAttrsGetAttrRva = 0x005381E0;
            const int customAttrsHasAttrRva = 0x00538130;
            const int customAttrsConstructRva = 0x005381F0;
            const int customMethodHasAttrRva = 0x00537000;
            const int customDataRva = 0x004F3140;
            const int getMethodObjectRva = 0x004C80D0;
            const int getPropertyObjectRva = 0x004C8500;

            const string getAttributesBytes = "48895C24085556574154415541564157";
            const string isDefinedBytes = "48895C2408555657488D6C24B94881EC";
            const string customAttrsFromClassBytes = "4883EC38488B11488B058A68600548C7";
            const string customAttrsFromMethodBytes = "4883EC38488B412048C7442440000000";
            const string customAttrsFromFieldBytes = "4883EC38488B411048C7442440000000";
            const string customAttrsGetAttrBytes = "E95B16F9FFCCCCCCCCCCCCCCCCCCCCCC";
            const string customAttrsHasAttrBytes = "4889742410574883EC404533DB488BF2";
            const string customAttrsConstructBytes = "40574883EC404533DB488BF94885C974";
            const string customMethodHasAttrBytes = "48895C2410574883EC50488B4120488B";
            const string customDataBytes = "48895C24085556574154415541564157";
            const string getMethodObjectBytes = "48895C24085556574154415541564157";
            const string getPropertyObjectBytes = "";

            // Reads as many bytes as the hex string encodes from base plus offset and returns that
            // address only on an exact match.
            nint Export(int rva, string bytes)
            {
                var expected = Convert.FromHexString(bytes);
                var actual = new byte[expected.Length];
                var address = module.BaseAddress + rva;
                Marshal.Copy(address, actual, 0, actual.Length);
                if (!actual.AsSpan().SequenceEqual(expected))
                    throw new NotSupportedException("Native attribute reflection entry was changed or does not match.");

                return address;
            }

            // Accepts an export only when its resolved address equals base plus offset.
            nint ExportByName(string name, int rva)
            {
                var address = InjectorHelpers.GetIl2CppExport(name);
                if (address != module.BaseAddress + rva)
                    throw new NotSupportedException("Native attribute export differs from its inspected address: " + name);

                return address;
            }

            // Looks up an mscorlib class and initializes it before its pointer goes into the
            // configuration.
            nint Class(string ns, string name)
            {
                var pointer = IL2CPP.GetIl2CppClass("mscorlib.dll", ns, name);
                if (pointer == nint.Zero)
                    throw new NotSupportedException("The native reflection class is unavailable: " + name);

                InjectorHelpers.InitializeClass((Il2CppClass*)pointer);
                return pointer;
            }

            // The order of this array fixes the index passed to GetEntry, the delegate shape
            // chosen below and the Configuration slot that receives the trampoline. Entries with a
            // name must also be exported at the same address.
            var targets = new[]
            {
                (getAttributesRva, getAttributesBytes, (string?)null),
                (isDefinedRva, isDefinedBytes, (string?)null),
                (customAttrsFromClassRva, customAttrsFromClassBytes, "il2cpp_custom_attrs_from_class"),
                (customAttrsFromMethodRva, customAttrsFromMethodBytes, "il2cpp_custom_attrs_from_method"),
                (customAttrsFromFieldRva, customAttrsFromFieldBytes, "il2cpp_custom_attrs_from_field"),
                (customAttrsGetAttrRva, customAttrsGetAttrBytes, "il2cpp_custom_attrs_get_attr"),
                (customAttrsHasAttrRva, customAttrsHasAttrBytes, "il2cpp_custom_attrs_has_attr"),
                (customAttrsConstructRva, customAttrsConstructBytes, "il2cpp_custom_attrs_construct"),
                (customMethodHasAttrRva, customMethodHasAttrBytes, "il2cpp_method_has_attribute"),
                (customDataRva, customDataBytes, (string?)null)
            };
            // Every target is checked before any detour is created, so a mismatch throws with
            // nothing installed.
            var addresses = targets.Select(target =>
            {
                var address = Export(target.Item1, target.Item2);
                if (target.Item3 != null && ExportByName(target.Item3, target.Item1) != address)
                    throw new NotSupportedException("Native attribute export differs from its inspected entry.");
                return address;
            }).ToArray();

            // Only helpers and class pointers are set here; the trampoline slots are filled in the
            // hook loop.
            var config = new Configuration
            {
                ArrayNew = ExportByName("il2cpp_array_new", il2cppArrayNewRva),
                ObjectNew = ExportByName("il2cpp_object_new", il2cppObjectNewRva),
                StringNew = ExportByName("il2cpp_string_new", il2cppStringNewRva),
                RuntimeInvoke = ExportByName("il2cpp_runtime_invoke", il2cppRuntimeInvokeRva),
                RaiseException = ExportByName("il2cpp_raise_exception", il2cppRaiseExceptionRva),
                HandleNew = ExportByName("il2cpp_gchandle_new", il2cppGcHandleNewRva),
                HandleFree = ExportByName("il2cpp_gchandle_free", il2cppGcHandleFreeRva),
                WriteBarrier = ExportByName("il2cpp_gc_wbarrier_set_field", il2cppWriteBarrierRva),
                IsAssignable = ExportByName("il2cpp_class_is_assignable_from", il2cppClassIsAssignableRva),
                AttributeClass = Class("System", "Attribute"),
                RuntimeTypeClass = Class("System", "RuntimeType"),
                RuntimeMethodClass = Class("System.Reflection", "RuntimeMethodInfo"),
                RuntimeConstructorClass = Class("System.Reflection", "RuntimeConstructorInfo"),
                RuntimeFieldClass = Class("System.Reflection", "RuntimeFieldInfo"),
                RuntimePropertyClass = Class("System.Reflection", "RuntimePropertyInfo"),
                RuntimeParameterClass = Class("System.Reflection", "RuntimeParameterInfo"),
                GetMethodObject = Export(getMethodObjectRva, getMethodObjectBytes),
                TypeGetObject = ExportByName("il2cpp_type_get_object", il2cppTypeGetObjectRva),
                ValueBox = ExportByName("il2cpp_value_box", il2cppValueBoxRva),
                Int32Class = Il2CppClassPointerStore<int>.NativeClassPtr,
                DataClass = Class("System.Reflection", "CustomAttributeData"),
                TypedArgumentClass = Class("System.Reflection", "CustomAttributeTypedArgument"),
                NamedArgumentClass = Class("System.Reflection", "CustomAttributeNamedArgument"),
                BooleanClass = Il2CppClassPointerStore<bool>.NativeClassPtr,
                RuntimeAssemblyClass = Class("System.Reflection", "RuntimeAssembly"),
                RuntimeModuleClass = Class("System.Reflection", "RuntimeModule"),
                GetPropertyObject = Export(getPropertyObjectRva, getPropertyObjectBytes)
            };
            // Layout validation runs after the class pointers are filled and before any call into
            // the adapter.
            ConfigureData(ref config);

            // The adapter's four entry points are resolved by name through NativeAnimationCall.
            Register = Marshal.GetDelegateForFunctionPointer<RegisterBatch>(
                NativeAnimationCall.GetNativeExport("Il2CppInterop_RegisterAttributes"));
            Unregister = Marshal.GetDelegateForFunctionPointer<UnregisterBatch>(
                NativeAnimationCall.GetNativeExport("Il2CppInterop_UnregisterAttributes"));
            var getEntry = Marshal.GetDelegateForFunctionPointer<GetEntry>(
                NativeAnimationCall.GetNativeExport("Il2CppInterop_GetAttributeReflectionEntry"));
            var configure = Marshal.GetDelegateForFunctionPointer<Configure>(
                NativeAnimationCall.GetNativeExport("Il2CppInterop_ConfigureAttributeReflection"));

            // One detour per target, in target order.
            hooks = new IDetour[targets.Length];
            var installedConfiguration = false;
            try
            {
                for (var index = 0; index < hooks.Length; index++)
                {
                    // Asks the adapter for the replacement of target index; zero means this ABI
                    // version provides none.
                    var native = getEntry(NativeAbiVersion, checked((uint)index));
                    if (native == nint.Zero)
                        throw new NotSupportedException("The native attribute reflection ABI is unavailable.");

                    // Indexes 1, 6 and 8 are the byte-returning checks, 2, 3, 4, 7 and 9 take one
                    // owner, and 0 and 5 take an owner and a filter.
                    hooks[index] = index switch
                    {
                        1 or 6 or 8 => Runtime.DetourProvider.Create<Predicate>(addresses[index], Marshal.GetDelegateForFunctionPointer<Predicate>(native)),
                        2 or 3 or 4 or 7 or 9 => Runtime.DetourProvider.Create<Unary>(addresses[index], Marshal.GetDelegateForFunctionPointer<Unary>(native)),
                        _ => Runtime.DetourProvider.Create<Binary>(addresses[index], Marshal.GetDelegateForFunctionPointer<Binary>(native)),
                    };
                    // The detour must jump straight to the native function; any other address
                    // means the provider wrapped it, which is refused.
                    if (hooks[index].Detour != native)
                        throw new NotSupportedException("Attribute reflection must not introduce a managed callback frame.");

                    // The trampoline uses the same delegate shape as its detour.
                    if (index is 1 or 6 or 8)
                        hooks[index].GenerateTrampoline<Predicate>();
                    else if (index is 2 or 3 or 4 or 7 or 9)
                        hooks[index].GenerateTrampoline<Unary>();
                    else
                        hooks[index].GenerateTrampoline<Binary>();
                    // Indexes 0 to 8 write to the matching pointer slot of Configuration, so index
                    // 2 lands in OriginalFromClass. Slot 9 is ArrayNew, so index 9 is written to
                    // OriginalGetData instead.
                    if (index == 9)
                        config.OriginalGetData = hooks[index].OriginalTrampoline;
                    else
                        ((nint*)&config)[index] = hooks[index].OriginalTrampoline;
                }

                // Only a return of 1 lets construction continue.
                if (configure(NativeAbiVersion, ref config, (uint)sizeof(Configuration)) != 1)
                    throw new NotSupportedException("Native attribute reflection could not be configured.");
                // From here on the adapter holds the trampolines, which changes how a failure is
                // cleaned up.
                installedConfiguration = true;
                // Applied only after configuration, so the targets are redirected only once the
                // adapter has received the trampolines.
                foreach (var hook in hooks)
                    hook.Apply();
            }
            catch
            {
                // Before configuration the detours are disposed in reverse order, skipping unset
                // slots; after it they are kept in failedHooks so the trampolines handed to native
                // code stay referenced.
                if (installedConfiguration)
                    failedHooks = hooks;
                else
                    for (var index = hooks.Length - 1; index >= 0; index--)
                        hooks[index]?.Dispose();
                throw;
            }
        }
    }
}

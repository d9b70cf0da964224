/*
 * Registers CLR value types as native data types, and only on the one Windows x64 runtime version
 * and struct layout it checks. RegisterDataType first builds a Plan tree from the managed layout
 * outside the lock, reusing one plan per type and treating known job payload types, primitives and
 * enums as leaves. Then, under Gate, it checks the tree against earlier registrations, runs setup,
 * installs the attribute hooks and registers through a RegistrationTransaction. The transaction
 * records each allocation, token, class and field it creates. Commit moves its pending
 * registrations into the shared table, while disposal without Commit removes those records and
 * frees the memory.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Il2CppInterop.Common;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.FieldInfo;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Type;
using Il2CppInterop.Runtime.Startup;

namespace Il2CppInterop.Runtime.Injection;

public static partial class ValueTypeInjector
{
    private const ushort FieldAttributeNotSerialized = 0x0080;
    private static readonly object Gate = new();
    /// <summary>
    /// Shared table of committed registrations keyed by CLR type, read and written under Gate.
    /// </summary>
    private static readonly Dictionary<Type, Registration> Registrations = [];

    /// <summary>
    /// Returns zero for a type that has no committed registration; pending ones are not visible
    /// here.
    /// </summary>
    internal static nint FindRegisteredDataType(Type type)
    {
        lock (Gate)
            return Registrations.TryGetValue(type, out var existing) ? existing.Pointer : nint.Zero;
    }

    public static nint RegisterDataType(
        Type type,
        IReadOnlyDictionary<Type, Type>? attributeTypes = null)
    {
        ArgumentNullException.ThrowIfNull(type);
        RequireSupportedLayout();

        // Planning and attribute resolution happen before the lock, so their failures leave shared
        // state untouched.
        var plan = Plan.Create(ManagedValueLayout.Create(type), attributeTypes);
        lock (Gate)
        {
            // Preserve objects already delivered to Unity; differing attributes require a new type.
            ValidateExistingPlans(plan, []);
            // Setup and hook installation run only after validation passes.
            InjectorHelpers.Setup();
            ValueTypeAttributes.InstallHooks();

            // If Register or Commit throws, disposal rolls back everything the transaction
            // created; after Commit, disposal does nothing.
            using var transaction = new RegistrationTransaction();
            var pointer = transaction.Register(plan);
            transaction.Commit();
            return pointer;
        }
    }

    private static void RequireSupportedLayout()
    {
        var version = Il2CppInteropRuntime.Instance.UnityVersion;
        // Only major, minor and build are compared, so any revision of 2022.2.16 passes, and an
        // IntPtr.Size of 8 requires a 64-bit process.
        if (!OperatingSystem.IsWindows()
            || IntPtr.Size != 8
            || version.Major != 2022
            || version.Minor != 2
            || version.Build != 16
            || UnityVersionHandler.classStructHandler is not NativeClassStructHandler_29_1
            || UnityVersionHandler.fieldInfoStructHandler is not NativeFieldInfoStructHandler_24_0
            || UnityVersionHandler.typeStructHandler is not NativeTypeStructHandler_27_0)
            throw new NotSupportedException(
                "Native data registration currently requires Windows x64 Unity 2022.2.16 metadata.");
    }

    private static void ValidateExistingPlans(Plan plan, HashSet<Type> visited)
    {
        // Each type is visited once, since plans are shared between fields. A type without an
        // earlier registration passes, and only a mismatch against a committed one throws.
        if (!visited.Add(plan.Layout.Type))
            return;
        if (Registrations.TryGetValue(plan.Layout.Type, out var existing) && !existing.Plan.Matches(plan))
            throw new InvalidOperationException(
                $"Native data attributes for {plan.Layout.Type} differ from its existing registration.");
        foreach (var field in plan.Fields)
            ValidateExistingPlans(field, visited);
    }

    /// <summary>
    /// A node of the planning tree: its layout, sorted attribute pointers for the type and for each
    /// field, child plans in field order, and a native class set only for job payload leaves.
    /// </summary>
    private sealed class Plan(
        ManagedValueLayout layout,
        nint[] attributes,
        nint[][] fieldAttributes,
        Plan[] fields,
        nint nativeClass = 0)
    {
        internal ManagedValueLayout Layout { get; } = layout;
        internal nint[] Attributes { get; } = attributes;
        internal nint[][] FieldAttributes { get; } = fieldAttributes;
        internal Plan[] Fields { get; } = fields;
        internal nint NativeClass { get; } = nativeClass;

        internal static Plan Create(ManagedValueLayout layout, IReadOnlyDictionary<Type, Type>? mappings)
        {
            return Create(layout, mappings, []);
        }

        private static Plan Create(
            ManagedValueLayout layout,
            IReadOnlyDictionary<Type, Type>? mappings,
            Dictionary<Type, Plan> completed)
        {
            // Memoized by type, so a type used by several fields gets one shared plan and its
            // attributes are resolved once.
            if (completed.TryGetValue(layout.Type, out var alreadyPlanned))
                return alreadyPlanned;

            // Alignment above the pointer size is rejected; for example, a 16-byte-aligned payload
            // fails on this 8-byte platform.
            if (layout.Alignment > IntPtr.Size)
                throw new NotSupportedException(
                    $"Over-aligned payload {layout.Type} needs a separate native allocation contract.");

            if (NativeJobPayloadPlan.TryGetNativeClass(layout.Type, out var nativeClass))
            {
                var plan = new Plan(layout, [], [], [], nativeClass);
                completed.Add(layout.Type, plan);
                return plan;
            }

            // Primitives and enums are leaves whose own attributes are not resolved.
            if (layout.Type.IsPrimitive || layout.Type.IsEnum)
            {
                var plan = new Plan(layout, [], [], []);
                completed.Add(layout.Type, plan);
                return plan;
            }

            // Child plans are built before this type's attributes are resolved, and the plan is
            // recorded only after both succeed.
            var fields = layout.Fields
                .Select(field => Create(field.Layout, mappings, completed))
                .ToArray();
            var attributes = ValueTypeAttributes.Resolve(layout.Type, mappings);
            var fieldAttributes = layout.Fields
                .Select(field => ValueTypeAttributes.Resolve(field.Field, mappings))
                .ToArray();
            var result = new Plan(layout, attributes, fieldAttributes, fields);
            completed.Add(layout.Type, result);
            return result;
        }

        /// <summary>
        /// Compares the native class and the attribute lists only, not layout or children, because
        /// ValidateExistingPlans recurses to children itself. For example, type attributes [0x10]
        /// against [0x10, 0x30] do not match.
        /// </summary>
        internal bool Matches(Plan other) =>
            NativeClass == other.NativeClass
            && Attributes.SequenceEqual(other.Attributes)
            && FieldAttributes.Length == other.FieldAttributes.Length
            && FieldAttributes.Select((set, i) => set.SequenceEqual(other.FieldAttributes[i])).All(equal => equal);
    }

    private sealed record Registration(Plan Plan, nint Pointer);

    private sealed unsafe partial class RegistrationTransaction : IDisposable
    {
        /// <summary>
        /// Each list records something this transaction created, so Dispose can undo it.
        /// </summary>
        private readonly List<nint> _allocations = [];
        private readonly List<long> _tokens = [];
        private readonly List<nint> _classes = [];
        private readonly List<nint> _fields = [];
        private readonly Dictionary<Type, Registration> _pending = [];
        private bool _committed;

        /// <summary>
        /// Accepts an existing metadata-backed class only when it is a value type without
        /// references with non-negative type data, which excludes the negative tokens used for
        /// injected classes. Its value size, value alignment and array element size must all equal
        /// the CLR layout, with a matching enum flag and type kind. For example, int needs size 4,
        /// alignment 4 and IL2CPP_TYPE_I4.
        /// </summary>
        private static unsafe nint ResolveNativeScalar(ManagedValueLayout layout)
        {
            var pointer = Il2CppClassPointerStore.GetNativeClassPointer(layout.Type);
            if (pointer == IntPtr.Zero)
                throw new NotSupportedException(
                    $"{layout.Type} needs an existing metadata-backed native scalar or enum.");

            var native = UnityVersionHandler.Wrap((Il2CppClass*)pointer)
                ?? throw new NotSupportedException($"The native class for {layout.Type} is unavailable.");
            InjectorHelpers.InitializeClass(native.ClassPointer);
            var metadata = native.ByValArg ?? throw new NotSupportedException(
                $"The native class for {layout.Type} has no by-value metadata.");

            uint valueAlignment = 0;
            var matches = native.ValueType
                && !IL2CPP.il2cpp_class_has_references(pointer)
                && metadata.Data.ToInt64() >= 0
                && IL2CPP.il2cpp_class_value_size(pointer, ref valueAlignment) == layout.Size
                && valueAlignment == (uint)layout.Alignment
                && IL2CPP.il2cpp_class_array_element_size(pointer) == layout.Size
                && native.EnumType == layout.Type.IsEnum
                && metadata.Type == ScalarType(layout.Type);
            if (!matches)
                throw new NotSupportedException(
                    $"The native size, alignment or value contract of {layout.Type} differs from its CLR layout.");
            if (layout.Type.IsEnum)
            {
                // An enum must also share its underlying type: the native element class has to be
                // the class registered for Enum.GetUnderlyingType.
                var underlying = Il2CppClassPointerStore.GetNativeClassPointer(Enum.GetUnderlyingType(layout.Type));
                if ((nint)native.ElementClass != underlying)
                    throw new NotSupportedException(
                        $"The native enum underlying type for {layout.Type} differs from the CLR type.");
            }
            return pointer;
        }

        private static Il2CppTypeEnum ScalarType(Type type)
        {
            if (type.IsEnum)
                return Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE;
            if (type == typeof(nint))
                return Il2CppTypeEnum.IL2CPP_TYPE_I;
            if (type == typeof(nuint))
                return Il2CppTypeEnum.IL2CPP_TYPE_U;
            return Type.GetTypeCode(type) switch
            {
                TypeCode.Boolean => Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN,
                TypeCode.Char => Il2CppTypeEnum.IL2CPP_TYPE_CHAR,
                TypeCode.SByte => Il2CppTypeEnum.IL2CPP_TYPE_I1,
                TypeCode.Byte => Il2CppTypeEnum.IL2CPP_TYPE_U1,
                TypeCode.Int16 => Il2CppTypeEnum.IL2CPP_TYPE_I2,
                TypeCode.UInt16 => Il2CppTypeEnum.IL2CPP_TYPE_U2,
                TypeCode.Int32 => Il2CppTypeEnum.IL2CPP_TYPE_I4,
                TypeCode.UInt32 => Il2CppTypeEnum.IL2CPP_TYPE_U4,
                TypeCode.Int64 => Il2CppTypeEnum.IL2CPP_TYPE_I8,
                TypeCode.UInt64 => Il2CppTypeEnum.IL2CPP_TYPE_U8,
                TypeCode.Single => Il2CppTypeEnum.IL2CPP_TYPE_R4,
                TypeCode.Double => Il2CppTypeEnum.IL2CPP_TYPE_R8,
                _ => throw new NotSupportedException($"Unsupported native scalar {type}."),
            };
        }

        /// <summary>
        /// Zero bytes yields a null pointer that is not tracked; any other block is zero-filled and
        /// tracked so Dispose frees it.
        /// </summary>
        private nint Allocate(int bytes)
        {
            if (bytes == 0)
                return IntPtr.Zero;
            var pointer = Marshal.AllocHGlobal(bytes);
            _allocations.Add(pointer);
            new Span<byte>((void*)pointer, bytes).Clear();
            return pointer;
        }

        /// <summary>
        /// One extra byte is allocated and left zero by Allocate, giving the terminator; for "abc",
        /// three bytes are copied into a four-byte block. The checked addition throws on overflow
        /// instead of allocating too little.
        /// </summary>
        private nint String(string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            var pointer = Allocate(checked(bytes.Length + 1));
            Marshal.Copy(bytes, 0, pointer, bytes.Length);
            return pointer;
        }

        /// <summary>
        /// Registrations.Add throws on a key that is already present; in that case _committed stays
        /// false and Dispose rolls back.
        /// </summary>
        internal void Commit()
        {
            foreach (var registration in _pending)
                Registrations.Add(registration.Key, registration.Value);
            _committed = true;
        }

        public void Dispose()
        {
            if (_committed)
                return;
            // Attribute records, injected tokens and pending registrations are removed before
            // memory is freed, newest allocation first.
            foreach (var pointer in _fields)
                ValueTypeAttributes.RemoveField(pointer);
            foreach (var pointer in _classes)
                ValueTypeAttributes.RemoveClass(pointer);
            foreach (var token in _tokens)
                InjectorHelpers.s_InjectedClasses.TryRemove(token, out _);
            foreach (var registration in _pending)
                Registrations.Remove(registration.Key);
            for (var i = _allocations.Count - 1; i >= 0; i--)
                Marshal.FreeHGlobal(_allocations[i]);
        }
    }
}

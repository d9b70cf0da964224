/*
 * Keeps per-pointer lists of native attribute classes for injected classes and fields, and detours
 * the two IL2CPP presence queries. Pointers with a record are answered from it, and all others
 * reach the original export. Resolve turns a member's CLR custom attributes into those lists.
 * Layout and compiler markers are skipped, and every other attribute needs a mapping to an IL2CPP
 * attribute proxy with a native class and must carry no arguments. The result is deduplicated and
 * sorted.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.Runtime;
using Microsoft.Extensions.Logging;

namespace Il2CppInterop.Runtime.Injection;

internal static class ValueTypeAttributes
{
    private static readonly ConcurrentDictionary<nint, nint[]> Classes = [];
    private static readonly ConcurrentDictionary<nint, nint[]> Fields = [];

    private static readonly PresenceHook ClassHook =
        new("il2cpp_class_has_attribute", Classes);

    private static readonly PresenceHook FieldHook =
        new("il2cpp_field_has_attribute", Fields);

    internal static void InstallHooks()
    {
        ClassHook.ApplyHook();
        FieldHook.ApplyHook();
    }

    internal static void AddClass(nint pointer, nint[] attributes) => Classes[pointer] = attributes;
    internal static void AddField(nint pointer, nint[] attributes) => Fields[pointer] = attributes;
    internal static void RemoveClass(nint pointer) => Classes.TryRemove(pointer, out _);
    internal static void RemoveField(nint pointer) => Fields.TryRemove(pointer, out _);

    internal static nint[] Resolve(
        MemberInfo member,
        IReadOnlyDictionary<Type, Type>? mappings)
    {
        // The set removes duplicates; for example, two CLR attributes mapped to the same proxy
        // yield one pointer.
        var attributes = new HashSet<nint>();
        foreach (var data in member.CustomAttributes)
        {
            var type = data.AttributeType;
            if (IsLayoutAttribute(type))
                continue;
            // With null mappings, any attribute that is not a layout marker throws.
            if (mappings is null || !mappings.TryGetValue(type, out var proxy))
                throw new NotSupportedException(
                    $"Attribute {type} on {member} needs an explicit native attribute mapping.");
            if (!typeof(Il2CppSystem.Attribute).IsAssignableFrom(proxy))
                throw new ArgumentException(
                    $"Attribute mapping for {type} must name an IL2CPP attribute proxy.",
                    nameof(mappings));

            var pointer = Il2CppClassPointerStore.GetNativeClassPointer(proxy);
            if (pointer == nint.Zero ||
                !IL2CPP.il2cpp_class_is_assignable_from(
                    Il2CppClassPointerStore<Il2CppSystem.Attribute>.NativeClassPtr,
                    pointer))
                throw new NotSupportedException(
                    $"Attribute mapping for {type} has no native attribute identity.");
            // Only presence is recorded, so an attribute with constructor or named arguments is
            // rejected rather than stored without its values.
            if (data.ConstructorArguments.Count != 0 || data.NamedArguments.Count != 0)
                throw new NotSupportedException(
                    $"Attribute {type} on {member} has values that cannot be represented by a "
                    + "presence mapping.");
            attributes.Add(pointer);
        }

        // Sorting by address gives equal sets the same order, so Plan.Matches can compare them
        // with SequenceEqual; for example, pointers 0x30 and 0x10 become [0x10, 0x30].
        return [.. attributes.OrderBy(static pointer => pointer.ToInt64())];
    }

    internal static bool IsLayoutAttribute(Type type) =>
        type == typeof(StructLayoutAttribute)
        || type == typeof(FieldOffsetAttribute)
        || type == typeof(CompilerGeneratedAttribute)
        || type == typeof(IsReadOnlyAttribute)
        || type == typeof(NonSerializedAttribute);

    private sealed class PresenceHook(
        string export,
        ConcurrentDictionary<nint, nint[]> records)
        : Hook<PresenceHook.MethodDelegate>
    {
        public override string TargetMethodName { get; } = export;
        public override MethodDelegate GetDetour() => Query;
        public override nint FindTargetMethod() => InjectorHelpers.GetIl2CppExport(TargetMethodName);

        private byte Query(nint owner, nint attributeClass)
        {
            if (!records.TryGetValue(owner, out var attributes))
                return Original.Invoke(owner, attributeClass);
            // A zero attribute class asks whether any attribute is present, which is true exactly
            // when the record is non-empty.
            if (attributeClass == nint.Zero)
                return attributes.Length == 0 ? (byte)0 : (byte)1;

            foreach (var attribute in attributes)
            {
                // The query also matches when the recorded class is assignable to the requested
                // one, so asking for a base attribute class finds derived ones.
                if (attribute == attributeClass ||
                    IL2CPP.il2cpp_class_is_assignable_from(attributeClass, attribute))
                    return 1;
            }

            return 0;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate byte MethodDelegate(nint owner, nint attributeClass);
    }
}

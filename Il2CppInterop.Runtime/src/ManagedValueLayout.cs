/*
 * Measures the managed memory layout of a reference-free value type: its size, alignment, packing
 * and every instance field's offset with a nested layout. Sizes and offsets come from small
 * dynamic IL methods run by the runtime itself, not from layout rules. `Create` recurses through
 * field types, memoising finished layouts and tracking the active path to reject cycles.
 * Unsupported shapes throw `NotSupportedException`, including references, pointers, byref-like
 * types, Auto layout, inline arrays, fixed buffers and function-pointer fields.
 */
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime.Injection;

internal sealed class ManagedValueLayout
{
    /// <summary>
    /// A byte followed by `T` under the largest pack size, so `Value`'s offset equals `T`'s natural
    /// alignment. For example, a type aligned to 8 lands at offset 8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 128)]
    private struct AlignmentProbe<T>
    {
        public byte Prefix;
        public T Value;
    }

    private ManagedValueLayout(
        Type type,
        int size,
        int alignment,
        int packing,
        IReadOnlyList<ManagedValueFieldLayout> fields)
    {
        Type = type;
        Size = size;
        Alignment = alignment;
        Packing = packing;
        Fields = fields;
    }

    public Type Type { get; }
    public int Size { get; }
    public int Alignment { get; }
    public int Packing { get; }
    public IReadOnlyList<ManagedValueFieldLayout> Fields { get; }

    public static ManagedValueLayout Create(Type type)
    {
        if (type is null)
            throw new ArgumentNullException(nameof(type));
        return Create(type, new Dictionary<Type, ManagedValueLayout>(), []);
    }

    /// <summary>
    /// `completed` lets a type shared by several fields be measured once. `active` holds types on
    /// the current path; a type is added to `completed` only after full success.
    /// </summary>
    private static ManagedValueLayout Create(
        Type type,
        Dictionary<Type, ManagedValueLayout> completed,
        HashSet<Type> active)
    {
        if (completed.TryGetValue(type, out ManagedValueLayout? existing))
            return existing;
        if (!active.Add(type))
            throw new NotSupportedException($"Recursive value layout is not supported: {type}.");

        try
        {
            if (type == typeof(void) || type.IsPointer || type.IsByRef || type.IsByRefLike || !type.IsValueType)
                throw new NotSupportedException(
                    $"Type {type} is not supported reference-free value data. References, pointers, function pointers and byref-like values are unsupported.");

            // Primitives and enums are treated as leaves whose fields are never inspected.
            bool intrinsic = type.IsPrimitive || type.IsEnum || type == typeof(nint) || type == typeof(nuint);
            if (type.ContainsGenericParameters)
                throw new NotSupportedException($"Open generic {type} has no concrete value layout.");
            if (!intrinsic && !type.IsLayoutSequential && !type.IsExplicitLayout)
                throw new NotSupportedException(
                    $"Composite {type} must use Sequential or Explicit layout; Auto layout is unsupported.");
            // The attribute is matched by full name, so the check works without a compile-time
            // reference to the attribute type.
            if (HasAttribute(type, "System.Runtime.CompilerServices.InlineArrayAttribute"))
                throw new NotSupportedException(
                    $"Inline array {type} is unsupported: native field reflection cannot describe its full element storage.");

            int packing = type.StructLayoutAttribute?.Pack ?? 0;
            // 0 means default packing. Otherwise the value must be a power of two from 1 to 128;
            // for example, 6 fails because 6 & 5 is 4.
            if (packing != 0 && (packing is > 128 or < 1 || (packing & (packing - 1)) != 0))
                throw new NotSupportedException($"Type {type} has unsupported packing {packing}.");

            var fields = new List<ManagedValueFieldLayout>();
            if (!intrinsic)
                foreach (var f in type.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (HasAttribute(f, typeof(FixedBufferAttribute).FullName!))
                        throw new NotSupportedException(
                            $"Fixed buffer {type}.{f.Name} is unsupported: native field reflection cannot describe its full element storage.");
                    if (IsFunctionPointerField(f))
                        throw new NotSupportedException($"Function pointer field {type}.{f.Name} is unsupported.");
                    var fieldLayout = Create(f.FieldType, completed, active);
                    // Each field's layout is built before its offset is taken, so a nested
                    // unsupported type fails first.
                    fields.Add(new ManagedValueFieldLayout(f, MeasureOffset(type, f), fieldLayout));
                }

            int size = MeasureSize(type);
            var probeType = typeof(AlignmentProbe<>).MakeGenericType(type);
            // `size` and `alignment` are measured before validation so both checks see runtime
            // values.
            int alignment = MeasureOffset(probeType, probeType.GetField(nameof(AlignmentProbe<>.Value))!);
            if (size <= 0)
                throw new NotSupportedException($"Type {type} has invalid payload size {size}.");
            if (alignment is < 1 or > 128 || (alignment & (alignment - 1)) != 0)
                throw new NotSupportedException($"Type {type} has unsupported alignment {alignment}.");
            foreach (var field in fields)
                if (field.Offset < 0 || field.Offset > size || field.Layout.Size > size - field.Offset)
                    throw new NotSupportedException($"Field {type}.{field.Field.Name} extends outside its {size}-byte payload.");

            // Ties on offset, as with overlapping explicit-layout fields, are broken by metadata
            // token so the field order is deterministic.
            fields.Sort((left, right) =>
            {
                int order = left.Offset.CompareTo(right.Offset);
                return order != 0 ? order : left.Field.MetadataToken.CompareTo(right.Field.MetadataToken);
            });
            var result = new ManagedValueLayout(type, size, alignment, packing, fields.AsReadOnly());
            completed.Add(type, result);
            return result;
        }
        finally
        {
            active.Remove(type);
        }
    }

    private static bool HasAttribute(MemberInfo member, string fullName)
    {
        foreach (var data in member.GetCustomAttributesData())
            if (data.AttributeType.FullName == fullName)
                return true;
        return false;
    }

    internal static bool IsFunctionPointerField(FieldInfo field)
    {
        // System.Reflection.FieldInfo.FieldType deliberately maps this metadata to IntPtr, erasing the
        // distinction from an ordinary pointer field. Read the declaring module's own metadata directly.
        byte[] signature = field.Module.ResolveSignature(field.MetadataToken);
        // Parses the field signature from the CLI metadata standard. Byte 0 must be 0x06 (FIELD).
        // Each 0x1f or 0x20 custom modifier is followed by a compressed token, and the type's
        // element byte 0x1b marks a function pointer.
        int cursor = 1;
        while (cursor < signature.Length && (signature[cursor] is 0x1f or 0x20))
        {
            cursor++;
            if (cursor >= signature.Length)
                throw new NotSupportedException($"Invalid field signature for {field}.");
            byte value = signature[cursor];
            // Compressed integers are 1, 2 or 4 bytes depending on their top bits. For example, a
            // lead byte of 0x85 matches `10xxxxxx`, so the cursor skips 2 bytes.
            if ((value & 0x80) == 0)
            {
                cursor++;
                continue;
            }
            if ((value & 0xc0) == 0x80)
            {
                cursor += 2;
                continue;
            }
            if ((value & 0xe0) == 0xc0)
            {
                cursor += 4;
                continue;
            }
            throw new NotSupportedException($"Invalid field signature for {field}.");
        }
        // The header byte is checked only after skipping, so a truncated modifier list and a wrong
        // header both reach the same error.
        if (cursor >= signature.Length || signature[0] != 0x06)
            throw new NotSupportedException($"Invalid field signature for {field}.");
        return signature[cursor] == 0x1b;
    }

    private static int MeasureSize(Type type)
    {
        // `skipVisibility` and the owning module let the emitted `sizeof` name non-public types.
        var method = new DynamicMethod("ManagedValueSize", typeof(int), Type.EmptyTypes, typeof(ManagedValueLayout).Module, skipVisibility: true);
        var il = method.GetILGenerator();
        il.Emit(OpCodes.Sizeof, type);
        il.Emit(OpCodes.Ret);
        return ((Func<int>)method.CreateDelegate(typeof(Func<int>)))();
    }

    private static int MeasureOffset(Type type, FieldInfo field)
    {
        // Inspect an ordinary interior slot without running a constructor for an unknown reflected type.
        var method = new DynamicMethod("ManagedValueOffset", typeof(int), Type.EmptyTypes, typeof(ManagedValueLayout).Module, skipVisibility: true)
        { InitLocals = true };
        var il = method.GetILGenerator();
        // The pinned local keeps the element address fixed between taking the field address and
        // subtracting the base. `conv.ovf.i4` throws rather than truncating a huge difference.
        var array = il.DeclareLocal(type.MakeArrayType());
        var reference = il.DeclareLocal(type.MakeByRefType(), pinned: true);
        il.Emit(OpCodes.Ldc_I4_1);
        il.Emit(OpCodes.Newarr, type);
        il.Emit(OpCodes.Stloc, array);
        il.Emit(OpCodes.Ldloc, array);
        il.Emit(OpCodes.Ldc_I4_0);
        il.Emit(OpCodes.Ldelema, type);
        il.Emit(OpCodes.Stloc, reference);
        il.Emit(OpCodes.Ldloc, reference);
        il.Emit(OpCodes.Ldflda, field);
        il.Emit(OpCodes.Conv_I);
        il.Emit(OpCodes.Ldloc, reference);
        il.Emit(OpCodes.Conv_I);
        il.Emit(OpCodes.Sub);
        il.Emit(OpCodes.Conv_Ovf_I4);
        il.Emit(OpCodes.Ret);
        return ((Func<int>)method.CreateDelegate(typeof(Func<int>)))();
    }
}

/// <summary>
/// Pairs a reflected field with its measured byte offset inside the parent and the layout of the
/// field's own type.
/// </summary>
internal sealed class ManagedValueFieldLayout
{
    public ManagedValueFieldLayout(FieldInfo field, int offset, ManagedValueLayout layout)
    {
        Field = field;
        Offset = offset;
        Layout = layout;
    }

    public FieldInfo Field { get; }
    public int Offset { get; }
    public ManagedValueLayout Layout { get; }
}

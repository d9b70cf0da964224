/*
 * Copies the unboxed payload of an IL2CPP value type between raw native memory and a boxed proxy
 * `T`. The payload is split into plain byte ranges and pointer-sized reference slots. Plain bytes
 * are copied directly, and each reference goes through the GC write barrier with an owning object.
 * The layout is computed once per `T` during static initialisation by walking native fields
 * recursively. `Read` fills a fresh pinned box from an address, and `WriteOwned` copies a pinned
 * box's payload out to an address. Every box access pins through a GC handle that is freed in a
 * `finally` block.
 */
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.Runtime;

internal static class NativeValueReference<T> where T : Il2CppObjectBase
{
    private readonly record struct Range(int Offset, int Size);

    private sealed class Layout
    {
        internal readonly nint Class;
        private readonly Range[] raw;
        private readonly int[] references;

        internal Layout(nint nativeClass, Range[] raw, int[] references)
        {
            Class = nativeClass;
            this.raw = raw;
            this.references = references;
        }

        /// <summary>
        /// Ranges and slots never overlap, so the order of the two loops does not matter. `owner`
        /// is the object recorded by the write barrier for each stored reference; zero means none.
        /// </summary>
        internal unsafe void Copy(nint source, nint target, nint owner)
        {
            if (source == target)
                return;
            var s = (byte*)source;
            var t = (byte*)target;
            foreach (var range in raw)
                Buffer.MemoryCopy(s + range.Offset, t + range.Offset, range.Size, range.Size);
            foreach (int slot in references)
                IL2CPP.il2cpp_gc_wbarrier_set_field(owner, (nint)(t + slot), *(nint*)(s + slot));
        }

        /// <summary>
        /// Zeroes every plain byte and stores null into each reference slot through the barrier,
        /// which together leaves the whole payload at its default value.
        /// </summary>
        internal unsafe void Clear(nint target, nint owner)
        {
            var t = (byte*)target;
            foreach (var range in raw)
                new Span<byte>(t + range.Offset, range.Size).Clear();
            foreach (int slot in references)
                IL2CPP.il2cpp_gc_wbarrier_set_field(owner, (nint)(t + slot), nint.Zero);
        }
    }

    /// <summary>
    /// If `CreateLayout` throws, the static initialiser fails and every later use of this generic
    /// type rethrows `TypeInitializationException`.
    /// </summary>
    private static readonly Layout ValueLayout = CreateLayout();
    private static readonly Func<nint, T> Wrap = Il2CppObjectBase.InitializerStore<T>.Initializer;

    /// <summary>
    /// The address is validated even when `outputOnly` is set. In that case a zero-initialised box
    /// is returned without reading the source.
    /// </summary>
    internal static T Read(nint address, bool outputOnly)
    {
        RequireAddress(address);
        var layout = ValueLayout;
        var value = CreateDefault();
        if (outputOnly)
            return value;
        nint handle = nint.Zero;
        try
        {
            handle = Pin(value);
            nint source = Target(handle);
            // The box itself is passed as owner, so the barrier records references written into
            // the box's payload against that box.
            layout.Copy(address, Payload(source), source);
            return value;
        }
        finally
        {
            if (handle != nint.Zero)
                IL2CPP.il2cpp_gchandle_free(handle);
            GC.KeepAlive(value);
        }
    }

    internal static T CreateDefault() =>
        IL2CPP.il2cpp_object_new(ValueLayout.Class) is var result and not 0 ? Wrap(result)
        : throw new OutOfMemoryException("The native callback value could not be allocated.");

    /// <summary>
    /// Native-to-native copy with no owning object passed to the barrier.
    /// </summary>
    internal static void Copy(nint source, nint target)
    {
        RequireAddress(source);
        RequireAddress(target);
        ValueLayout.Copy(source, target, nint.Zero);
    }

    internal static void Write(nint address, T value) => WriteOwned(address, value, nint.Zero);

    internal static void WriteOwned(nint address, T value, nint owner)
    {
        RequireAddress(address);
        var layout = ValueLayout;
        // A null proxy means "default value": the target payload is cleared rather than rejected.
        if (value is null)
        {
            layout.Clear(address, owner);
            return;
        }
        // Requires the exact native class. A box of any other value type has a different payload
        // layout and would be copied with the wrong ranges.
        if (value.ObjectClass != layout.Class)
            throw new InvalidCastException("The callback replaced a native value with a different boxed type.");
        nint handle = nint.Zero;
        try
        {
            handle = Pin(value);
            layout.Copy(Payload(Target(handle)), address, owner);
        }
        finally
        {
            if (handle != nint.Zero)
                IL2CPP.il2cpp_gchandle_free(handle);
            GC.KeepAlive(value);
        }
    }

    private static void RequireAddress(nint address)
    {
        if (address == nint.Zero)
            throw new ArgumentNullException(nameof(address), "Native value reference storage is null.");
    }

    /// <summary>
    /// The second argument requests a pinned handle, so the box cannot move while its unboxed
    /// payload address is in use.
    /// </summary>
    private static nint Pin(Il2CppObjectBase value) =>
        IL2CPP.il2cpp_gchandle_new(value.Pointer, true) is var result and not 0 ? result
        : throw new InvalidOperationException("The native callback value could not be pinned.");

    private static nint Target(nint handle) =>
        IL2CPP.il2cpp_gchandle_get_target(handle) is var result and not 0 ? result
        : throw new InvalidOperationException("The native callback value pin has no target.");

    private static nint Payload(nint box) =>
        IL2CPP.il2cpp_object_unbox(box) is var result and not 0 ? result
        : throw new InvalidOperationException("The boxed callback value has no payload.");

    private static Layout CreateLayout()
    {
        // Only 64-bit is accepted, because slot validation below assumes `nint.Size` is 8. `T`
        // must also be a closed value proxy constructible from a native pointer.
        var type = typeof(T);
        if (IntPtr.Size != 8 || !typeof(Il2CppSystem.ValueType).IsAssignableFrom(type) || type.ContainsGenericParameters
            || type.GetConstructor(new[] { typeof(nint) }) is null)
            throw new NotSupportedException("Native callback values require a closed x64 value proxy with an IntPtr constructor.");
        nint klass = Il2CppClassPointerStore<T>.NativeClassPtr;
        if (klass == nint.Zero || !IL2CPP.il2cpp_class_is_valuetype(klass) || (IL2CPP.il2cpp_class_is_generic(klass) && !IL2CPP.il2cpp_class_is_inflated(klass)))
            throw new NotSupportedException("The native callback value has no exact constructed class.");
        // `value_size` is the unboxed payload size. The boxed instance size must hold the object
        // header plus that payload, and the check uses `long` so the sum cannot overflow.
        uint alignment = 0;
        int size = IL2CPP.il2cpp_class_value_size(klass, ref alignment);
        uint header = NativeValueReference.ObjectHeaderSize();
        if (size <= 0 || header == 0 || header + (long)size > IL2CPP.il2cpp_class_instance_size(klass))
            throw new NotSupportedException("The native callback value has no bounded boxed payload.");
        var slots = new SortedSet<int>();
        CollectReferences(klass, 0, size, header, slots, new HashSet<nint>());
        var ranges = new List<Range>();
        // `cursor` walks the payload in ascending slot order, emitting the gap before each slot as
        // a raw range. For example, size 24 with slot {8} gives `Range(0,8)`, then cursor 16, then
        // a tail `Range(16,8)`.
        int cursor = 0;
        foreach (int slot in slots)
        {
            // A slot below the cursor overlaps the previous slot. A slot past `size - 8` runs off
            // the payload. A slot not divisible by 8 is unaligned.
            if (slot < cursor || slot > size - nint.Size || slot % nint.Size != 0)
                throw new NotSupportedException("Native callback reference slots overlap, are unaligned or exceed their payload.");
            if (slot > cursor)
                ranges.Add(new Range(cursor, slot - cursor));
            cursor = slot + nint.Size;
        }
        if (cursor < size)
            ranges.Add(new Range(cursor, size - cursor));
        return new Layout(klass, ranges.ToArray(), [.. slots]);
    }

    /// <summary>
    /// Adds to `slots` the payload-relative offset of every reference field, descending into
    /// reference-bearing inline value types. `baseOffset` is where this class's payload starts
    /// inside the outermost payload. `active` holds the classes currently on the recursion path.
    /// </summary>
    private static void CollectReferences(nint nativeClass, int baseOffset, int size, uint header, SortedSet<int> slots, HashSet<nint> active)
    {
        if (!IL2CPP.il2cpp_class_has_references(nativeClass))
            return;
        // A class already on the path would mean a value type containing itself inline, which
        // would recurse forever.
        if (!active.Add(nativeClass))
            throw new NotSupportedException("The native callback value has recursive inline storage.");
        try
        {
            bool hasReference = false;
            nint iterator = nint.Zero, field;
            while ((field = IL2CPP.il2cpp_class_get_fields(nativeClass, ref iterator)) != nint.Zero)
            {
                // Static and literal fields occupy no instance storage, so they are skipped.
                if ((IL2CPP.il2cpp_field_get_flags(field) & (int)(FieldAttributes.Static | FieldAttributes.Literal)) != 0)
                    continue;
                if (IL2CPP.il2cpp_field_get_parent(field) != nativeClass)
                    throw new NotSupportedException("The native callback field has a different declaring class.");
                nint fieldType = IL2CPP.il2cpp_field_get_type(field);
                if (fieldType == nint.Zero || IL2CPP.il2cpp_type_is_byref(fieldType))
                    throw new NotSupportedException("A native callback field has unresolved or byref storage.");
                var type = (Il2CppTypeEnum)IL2CPP.il2cpp_type_get_type(fieldType);
                // Only the listed element kinds are accepted; any other kind of field stops layout
                // creation.
                if (!(type is >= Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN and <= Il2CppTypeEnum.IL2CPP_TYPE_R8
                      or Il2CppTypeEnum.IL2CPP_TYPE_STRING or Il2CppTypeEnum.IL2CPP_TYPE_PTR
                      or Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE or Il2CppTypeEnum.IL2CPP_TYPE_CLASS
                      or Il2CppTypeEnum.IL2CPP_TYPE_ARRAY or Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST
                      or Il2CppTypeEnum.IL2CPP_TYPE_I or Il2CppTypeEnum.IL2CPP_TYPE_U
                      or Il2CppTypeEnum.IL2CPP_TYPE_FNPTR or Il2CppTypeEnum.IL2CPP_TYPE_OBJECT
                      or Il2CppTypeEnum.IL2CPP_TYPE_SZARRAY))
                    throw new NotSupportedException("A native callback field has no closed reference-copy contract.");
                nint child = IL2CPP.il2cpp_class_from_type(fieldType);
                if (child == nint.Zero || (IL2CPP.il2cpp_class_is_generic(child) && !IL2CPP.il2cpp_class_is_inflated(child)))
                    throw new NotSupportedException("The native callback field type is not fully constructed.");
                bool valueType = IL2CPP.il2cpp_class_is_valuetype(child);
                // Inline value types with no references contribute only raw bytes, which the gap
                // ranges already cover.
                if (valueType && !IL2CPP.il2cpp_class_has_references(child))
                    continue;
                uint align = 0;
                int valueSize = valueType ? IL2CPP.il2cpp_class_value_size(child, ref align) : nint.Size;
                // Field offsets are measured from the start of a boxed object, so the header is
                // subtracted at each level. For example, header 16 and offset 24 give payload
                // offset 8.
                uint offset = IL2CPP.il2cpp_field_get_offset(field);
                if (valueSize <= 0 || offset < header || offset > int.MaxValue || (long)(offset - header) + valueSize > size)
                    throw new NotSupportedException("A reference-bearing callback field exceeds its value payload.");
                // `checked` turns an out-of-range nested offset into an exception instead of a
                // wrapped slot.
                int absolute = checked(baseOffset + (int)(offset - header));
                if (valueType)
                    CollectReferences(child, absolute, valueSize, header, slots, active);
                else
                    slots.Add(absolute);
                hasReference = true;
            }
            // `has_references` said true but no field produced a slot or nested walk. Continuing
            // would silently copy references as plain bytes.
            if (!hasReference)
                throw new NotSupportedException("The native callback value reports references but exposes no corresponding fields.");
        }
        finally
        {
            // Removal happens even on failure, so `active` only ever holds the current recursion
            // path.
            active.Remove(nativeClass);
        }
    }
}

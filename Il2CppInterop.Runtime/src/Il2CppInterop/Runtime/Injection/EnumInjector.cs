using System.Collections.Concurrent;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;

namespace Il2CppInterop.Runtime.Injection;

/// <summary>
/// Default values of the constants of prepared enums. Prepared enums have no metadata to read a
/// constant's value from, so each value is a pinned box, kept under its GC handle.
/// </summary>
internal static unsafe class EnumInjector
{
    private const ushort ValueFieldAttributes = 0x0606; // public, special name, runtime special name
    private const ushort ConstantFieldAttributes = 0x8056; // public, static, literal, has default

    /// <summary>The constant field each pinned default belongs to, by the default's GC handle.</summary>
    private static readonly ConcurrentDictionary<nint, nint> PreparedDefaultValues = new();

    /// <summary>
    /// The record of a prepared enum over the underlying value class: a sealed subclass of
    /// System.Enum, sized as its underlying value and typed as a value type. It stays
    /// uninitialized, with no token in its type data and no fields, until the caller gives it its
    /// token and AttachEnumFields.
    /// </summary>
    internal static NativeClassStructHandler_29_1.Il2CppClass_29_1* CreateEnumClass(INativeClassStruct enumBase, nint image,
        string namespaze, string name, nint underlying, Func<int, nint> allocate, Func<string, nint> utf8)
    {
        uint alignment = 0;
        int size = IL2CPP.il2cpp_class_value_size(underlying, ref alignment);
        var klass = ClassInjector.DeriveClass(enumBase.Pointer, name, namespaze,
            Il2CppClassAttributes.TYPE_ATTRIBUTE_PUBLIC | Il2CppClassAttributes.TYPE_ATTRIBUTE_SEALED |
            Il2CppClassAttributes.TYPE_ATTRIBUTE_SERIALIZABLE, allocate, utf8);
        klass->image = (Il2CppImage*)image;
        // An enum's element and cast class are its underlying class.
        klass->element_class = klass->castClass = (Il2CppClass*)underlying;
        ClassInjector.SetValueLayout(klass, size, (int)alignment);
        ClassInjector.SetPreparedType(klass, 0, valueType: true);
        klass->_bitfield0 = NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield0.enumtype;
        klass->_bitfield1 = NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield1.is_blittable;
        return klass;
    }

    /// <summary>
    /// value__ and one literal constant per value. Each constant's default is boxed as the
    /// underlying value, which needs no initialized enum, and its handle goes to defaults, which
    /// the owner hands back to RemovePreparedDefaultValue.
    /// </summary>
    internal static void AttachEnumFields(NativeClassStructHandler_29_1.Il2CppClass_29_1* klass, nint underlying,
        (string Name, int Value)[] values, Func<int, nint> allocate, Func<string, nint> utf8, ICollection<nint> defaults)
    {
        var fields = new (string Name, nint Class, int Offset, ushort Attributes)[values.Length + 1];
        fields[0] = ("value__", underlying, sizeof(Il2CppObject), ValueFieldAttributes);
        for (int i = 0; i < values.Length; i++)
            fields[i + 1] = (values[i].Name, (nint)klass, 0, ConstantFieldAttributes);
        var native = ClassInjector.AttachFields(klass, fields, allocate, utf8);
        for (int i = 0; i < values.Length; i++)
            defaults.Add(AddPreparedDefaultValue((nint)(native + i + 1), underlying, values[i].Value));
    }

    private static nint AddPreparedDefaultValue(nint field, nint underlying, int value)
    {
        nint box = IL2CPP.il2cpp_value_box(underlying, (nint)(&value));
        nint handle = box == 0 ? 0 : IL2CPP.il2cpp_gchandle_new(box, true);
        if (handle == 0)
            throw new InvalidOperationException("A prepared enum constant could not be boxed.");
        PreparedDefaultValues[handle] = field;
        return handle;
    }

    /// <summary>Forgets a prepared default and releases its box; unknown handles are ignored.</summary>
    internal static void RemovePreparedDefaultValue(nint value)
    {
        if (PreparedDefaultValues.TryRemove(value, out _))
            IL2CPP.il2cpp_gchandle_free(value);
    }
}

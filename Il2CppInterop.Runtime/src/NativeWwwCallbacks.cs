/*
 * Maps the metadata token of a WWW callback's source method to a numeric ABI id, and returns the
 * native method and invoke pair for that id from NativeCallbackExceptions. Tokens whose callbacks
 * carry a value argument require the managed aggregate type, Hash128 or CachedAssetBundle, and
 * validate it first. Every other token requires valueType to be null. ValidateCachedAssetBundle
 * checks the proxy both through managed reflection and against the native class layout.
 */
using System;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;

namespace Il2CppInterop.Runtime.Injection;

internal static class NativeWwwCallbacks
{
    /// <summary>
    /// Image file name used both for native lookups and to compare with type.Module.Name.
    /// </summary>
    private const string CoreModule = "UnityEngine.CoreModule.dll";

    internal static (IntPtr Method, IntPtr Invoke) GetTarget(
        int sourceMethodToken, Type valueType)
    {
        // Several tokens share one ABI id; for example, 0x6000001 and 0x6000003 both give 8154. An
        // unknown token throws before any type validation.
        var abi = sourceMethodToken switch
        {
            0x6000001 or 0x6000003 => 8154u,
            0x6000002 or 0x6000004 => 8156u,
            0x6000005 => 8158u,
            0x6000006 => 8160u,
            0x6000007 => 8162u,
            0x6000008 => 8164u,
            0x6000009 => 8166u,
            0x600001C or 0x6000028 or 0x600002C => 8168u,
            0x6000029 => 8170u,
            0x600002D => 8172u,
            0x600002A => 8174u,
            0x6000026 => 8176u,
            0x600000F => 8178u,
            _ => throw new ArgumentOutOfRangeException(nameof(sourceMethodToken)),
        };
        // These three tokens take a Hash128 value.
        if (sourceMethodToken == 0x6000007 ||
            sourceMethodToken == 0x6000008 ||
            sourceMethodToken == 0x600000F)
        {
            ArgumentNullException.ThrowIfNull(valueType);
            NativeDelegateTargets.ValidateHash128(valueType,
                Il2CppClassPointerStore.GetNativeClassPointer(valueType));
        }
        else if (sourceMethodToken == 0x6000009)
        {
            ArgumentNullException.ThrowIfNull(valueType);
            ValidateCachedAssetBundle(valueType);
        }
        else if (valueType is not null)
            throw new ArgumentException(
                "This WWW callback does not take a native aggregate.", nameof(valueType));
        // Only 8178 (token 0x600000F) uses the scalar target; every other id uses the
        // reference-result target.
        return abi == 8178u
            ? NativeCallbackExceptions.GetScalarTarget(abi)
            : NativeCallbackExceptions.GetReferenceResultTarget(abi);
    }

    /// <summary>
    /// Requires a sealed, non-generic CoreModule proxy with an IntPtr constructor whose native
    /// class is the original, non-injected CachedAssetBundle value type with the expected type
    /// token. Its Hash128 member is validated as well.
    /// </summary>
    private static unsafe void ValidateCachedAssetBundle(Type type)
    {
        var native = Il2CppClassPointerStore.GetNativeClassPointer(type);
        var coreImage = IL2CPP.GetIl2CppImage(CoreModule);
        if (!NativeCallbackAbi.IsNativeValue(type) ||
            !type.IsSealed || type.IsGenericType || type.ContainsGenericParameters ||
            type.FullName != "UnityEngine.CachedAssetBundle" ||
            type.Assembly.GetName().Name != "UnityEngine.CoreModule" ||
            type.Module.Name != CoreModule ||
            type.GetConstructor(new[] { typeof(IntPtr) }) is null ||
            coreImage == IntPtr.Zero || native == IntPtr.Zero ||
            RuntimeSpecificsStore.IsInjected(native) ||
            native != IL2CPP.GetIl2CppClass(CoreModule, "UnityEngine", "CachedAssetBundle") ||
            IL2CPP.il2cpp_class_get_image(native) != coreImage ||
            IL2CPP.il2cpp_class_get_type_token(native) != 0x200008F ||
            !IL2CPP.il2cpp_class_is_valuetype(native) ||
            IL2CPP.il2cpp_class_is_enum(native) ||
            IL2CPP.il2cpp_class_is_generic(native) ||
            IL2CPP.il2cpp_class_is_inflated(native))
            throw new NotSupportedException(
                "WWW callbacks require the existing CoreModule CachedAssetBundle proxy.");
        // The declared m_Hash property supplies the Hash128 proxy type checked next.
        var hashProperty = type.GetProperty("m_Hash", BindingFlags.Instance |
            BindingFlags.Public | BindingFlags.DeclaredOnly);
        if (hashProperty is null || hashProperty.GetIndexParameters().Length > 0)
            throw new NotSupportedException("CachedAssetBundle has no declared Hash128 field accessor.");
        var hashNative = Il2CppClassPointerStore.GetNativeClassPointer(hashProperty.PropertyType);
        NativeDelegateTargets.ValidateHash128(hashProperty.PropertyType, hashNative);
        var stringNative = Il2CppClassPointerStore.GetNativeClassPointer(typeof(string));
        if (stringNative == IntPtr.Zero || IL2CPP.il2cpp_class_is_valuetype(stringNative))
            throw new NotSupportedException("CachedAssetBundle requires the native String reference identity.");
        InjectorHelpers.InitializeClass((Il2CppClass*)native);
        // The header must be 16 bytes. The value must be 24 bytes with 8-byte alignment: an 8-byte
        // string reference at 0 followed by 16 bytes of hash at 8. The boxed instance size is
        // therefore 16 + 24 = 40.
        var header = NativeValueReference.ObjectHeaderSize();
        var align = 0u;
        if (header != 16 || header != sizeof(Il2CppObject) ||
            !IL2CPP.il2cpp_class_has_references(native) ||
            IL2CPP.il2cpp_class_value_size(native, ref align) != 24 || align != 8 ||
            IL2CPP.il2cpp_class_array_element_size(native) != 24 ||
            IL2CPP.il2cpp_class_instance_size(native) != header + 24U)
            throw new NotSupportedException(
                "CachedAssetBundle does not match the required 24-byte reference-bearing layout.");
        var iterator = IntPtr.Zero;
        var seen = 0;
        while (true)
        {
            var field = IL2CPP.il2cpp_class_get_fields(native, ref iterator);
            if (field == IntPtr.Zero) break;
            // 80 is 0x50, Static plus Literal, so only instance fields are examined.
            if ((IL2CPP.il2cpp_field_get_flags(field) & 80) != 0) continue;
            var name = IL2CPP.il2cpp_field_get_name_(field);
            (IntPtr Class, uint Offset, Il2CppInterop.Runtime.Runtime.Il2CppTypeEnum Kind, int Bit)
                expected = name switch
                {
                    "m_Name" => (stringNative, 0, Il2CppInterop.Runtime.Runtime.Il2CppTypeEnum.IL2CPP_TYPE_STRING, 1),
                    "m_Hash" => (hashNative, 8, Il2CppInterop.Runtime.Runtime.Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE, 2),
                    _ => throw new NotSupportedException(
                        "CachedAssetBundle has an unexpected native instance field."),
                };
            var fieldType = IL2CPP.il2cpp_field_get_type(field);
            // Each expected field owns one bit, and a repeated name throws. m_Name must sit at 16
            // + 0 and m_Hash at 16 + 8.
            if ((seen & expected.Bit) != 0 ||
                IL2CPP.il2cpp_field_get_parent(field) != native || fieldType == IntPtr.Zero ||
                IL2CPP.il2cpp_type_is_byref(fieldType) ||
                IL2CPP.il2cpp_class_from_type(fieldType) != expected.Class ||
                IL2CPP.il2cpp_type_get_type(fieldType) != (byte)expected.Kind ||
                IL2CPP.il2cpp_field_get_offset(field) != header + expected.Offset)
                throw new NotSupportedException(
                    $"CachedAssetBundle field {name} has an incompatible native layout.");
            seen |= expected.Bit;
        }
        // 3 means both bit 1 (m_Name) and bit 2 (m_Hash) were seen, and any other instance field
        // would already have thrown.
        if (seen != 3)
            throw new NotSupportedException("CachedAssetBundle native fields are incomplete.");
        // The managed proxy's payload size must agree with the native 24 bytes.
        if (NativeCallbackAbi.GetValueSize(type) != 24)
            throw new NotSupportedException(
                "The CachedAssetBundle proxy has an incompatible payload size.");
    }
}

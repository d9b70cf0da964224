/*
 * Decides whether native callback support may run against the loaded IL2CPP module, and checks
 * that managed proxy types match the native classes the runtime reports before they take part in
 * callbacks. A lazily computed SHA-256 of the module file decides whether the shared Binding is
 * built at all. Binding then requires Windows x64, Unity 2022.2.16, a live domain and the
 * metadata-29 method-info handler. Each validator compares a managed type's reflection shape with
 * the native class's image, enum base type, sizes, alignment, field names and offsets. It throws
 * on the first mismatch and returns normally only when every check agrees.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo;
using Il2CppInterop.Runtime.Startup;

namespace Il2CppInterop.Runtime.Injection;

internal static class NativeDelegateTargets
{
    /// <summary>
    /// Holds the runtime, domain and string class captured once the environment checks pass;
    /// construction throws rather than yielding a partially usable instance.
    /// </summary>
    private sealed class Binding
    {
        internal readonly IntPtr StringClass;
        /// <summary>
        /// Hashes the whole module file on every call, so callers go through the InspectedImage
        /// lazy. A missing path, an IOException or an UnauthorizedAccessException gives false; any
        /// other exception propagates.
        /// </summary>
        internal static bool IsInspectedImage()
        {
            string? path = InjectorHelpers.Il2CppModule?.FileName;
            if (string.IsNullOrEmpty(path)) { return false; }
            try
            {
                using var image = File.OpenRead(path);
                // Convert.ToHexString produces uppercase hex, so the comparison with the uppercase
                // literal is exact and case-sensitive.
                return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(image)) == "9BEED2673A205A07F9CB00A6911CA7B3372F74F98F8AA05D90A021423980AA9B";
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return false; }
        }
        /// <summary>
        /// Field initialisers run before the constructor body, so Runtime and Domain are already
        /// read when the checks below inspect them.
        /// </summary>
        internal readonly Il2CppInteropRuntime Runtime = Il2CppInteropRuntime.Instance;
        internal readonly IntPtr Domain = IL2CPP.il2cpp_domain_get();

        internal Binding()
        {
            // Every condition must hold: Windows, x64 process, exactly Unity 2022.2.16, a non-zero
            // domain, and the 29_1 method-info struct handler; failing any one throws before
            // StringClass is resolved.
            if (!OperatingSystem.IsWindows() || RuntimeInformation.ProcessArchitecture != Architecture.X64
                || Runtime.UnityVersion != new Version(2022, 2, 16) || Domain == IntPtr.Zero
                || Il2CppInterop.Runtime.Runtime.UnityVersionHandler.methodInfoStructHandler is not NativeMethodInfoStructHandler_29_1)
            {
                throw new PlatformNotSupportedException("Callback failures require the inspected Windows x64 metadata-29 ABI.");
            }

            // Resolved only after the environment checks, so the class pointer store is queried
            // only on the supported runtime.
            StringClass = Il2CppClassPointerStore.GetNativeClassPointer(typeof(string));
            if (StringClass == IntPtr.Zero) { throw new NotSupportedException("Native callback primitive types are unavailable."); }
        }
    }

    /// <summary>
    /// Lazy with the default thread-safety mode runs the hash at most once and caches the result
    /// for all threads; an exception escaping IsInspectedImage would be cached and rethrown on each
    /// access.
    /// </summary>
    private static readonly Lazy<bool> InspectedImage = new(Binding.IsInspectedImage);
    internal static bool OnInspectedImage => InspectedImage.Value;
    /// <summary>
    /// Yields null on a non-matching image without touching the runtime. If the Binding constructor
    /// throws, the Lazy caches that exception, so every later Value access rethrows it instead of
    /// retrying.
    /// </summary>
    private static readonly Lazy<Binding?> Shared = new(() =>
    {
        return InspectedImage.Value ? new Binding() : null;
    });
    private static readonly object Gate = new();
    /// <summary>
    /// The key pairs a managed method with both a native image and a native class pointer, so the
    /// same method gets separate entries per class.
    /// </summary>
    private static readonly Dictionary<(IntPtr Image, MethodInfo Method, IntPtr Class), INativeMethodInfoStruct> Targets = new();
    private static readonly List<NativeMethodParameterReflection> Parameters = [];

    /// <summary>
    /// Returns silently for non-enum types, so callers can run it on any parameter type. For an
    /// int-backed enum, the native base type must resolve to the same class as Int32, and the
    /// native value size must equal Marshal.SizeOf(int), which is 4.
    /// </summary>
    private static void ValidateEnum(Type type, IntPtr nativeClass)
    {
        if (!type.IsEnum) { return; }
        if (!IL2CPP.il2cpp_class_is_enum(nativeClass) || !IL2CPP.il2cpp_class_is_valuetype(nativeClass))
        {
            throw new ArgumentException("The native callback type is not an enum: " + type + ".");
        }

        Type underlying = Enum.GetUnderlyingType(type);
        IntPtr underlyingClass = Il2CppClassPointerStore.GetNativeClassPointer(underlying);
        IntPtr baseType = IL2CPP.il2cpp_class_enum_basetype(nativeClass);
        // Filled in by il2cpp_class_value_size through ref; only the returned size is checked
        // here.
        uint alignment = 0;
        if (underlyingClass == IntPtr.Zero || baseType == IntPtr.Zero || IL2CPP.il2cpp_type_is_byref(baseType)
            || IL2CPP.il2cpp_class_from_type(baseType) != underlyingClass
            || IL2CPP.il2cpp_class_value_size(nativeClass, ref alignment) != Marshal.SizeOf(underlying))
        {
            throw new ArgumentException("The native callback enum storage differs from " + type + ".");
        }
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so string always qualifies. Any other type must derive
    /// from Il2CppObjectBase, must not be a native value, and must have no open generic parameters.
    /// </summary>
    private static bool IsReferenceType(Type type)
        => type == typeof(string) || typeof(Il2CppObjectBase).IsAssignableFrom(type)
            && !NativeCallbackAbi.IsNativeValue(type) && !type.ContainsGenericParameters;

    /// <summary>
    /// Accepts only type kinds that can denote references. GENERICINST also covers generic
    /// value-type instances, so the value-type test on the class is what rejects those.
    /// </summary>
    private static bool IsNativeReference(IntPtr type, IntPtr nativeClass)
    {
        var kind = (Il2CppTypeEnum)IL2CPP.il2cpp_type_get_type(type);
        bool reference = kind is Il2CppTypeEnum.IL2CPP_TYPE_STRING or Il2CppTypeEnum.IL2CPP_TYPE_CLASS
            or Il2CppTypeEnum.IL2CPP_TYPE_ARRAY or Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST
            or Il2CppTypeEnum.IL2CPP_TYPE_OBJECT or Il2CppTypeEnum.IL2CPP_TYPE_SZARRAY;
        return reference && !IL2CPP.il2cpp_class_is_valuetype(nativeClass);
    }

    /// <summary>
    /// Recognises the (reference, T) -&gt; T shape. The callback must have exactly two parameters,
    /// the first a reference type, the second exactly the return type. A non-matching shape returns
    /// null without throwing, so callers can fall through to other shapes.
    /// </summary>
    private static uint? GetReferenceValueFunctionKind(
        Type returnType, ParameterInfo[] parameters)
    {
        if (parameters.Length != 2 || !IsReferenceType(parameters[0].ParameterType)
            || parameters[1].ParameterType != returnType)
        {
            return null;
        }

        uint? kind = NativeCallbackExceptions.GetReferenceValueFunctionKind(returnType);
        // Only the full name is matched here; the assembly and native identity checks live in
        // ValidateHash128.
        if (kind == null && returnType.FullName == "UnityEngine.Hash128")
        {
            kind = 6102;
        }
        if (kind == null) { return null; }
        // Runs only after a kind was found, so unsupported types have already returned null. A
        // matching shape with in, out, optional or defaulted parameters throws instead of silently
        // returning null.
        foreach (ParameterInfo parameter in parameters)
        {
            if (parameter.IsIn || parameter.IsOut || parameter.IsOptional || parameter.HasDefaultValue)
            {
                throw new NotSupportedException("Reference/value callbacks require by-value arguments without defaults.");
            }
        }
        return kind;
    }

    /// <summary>
    /// Requires the managed Hash128 to be the plain CoreModule struct and the native class to be
    /// the non-injected CoreModule class found by name, belonging to the CoreModule image.
    /// </summary>
    internal static void ValidateHash128(Type type, IntPtr nativeClass)
    {
        if (!type.IsValueType || type.IsEnum || type.IsByRefLike || type.IsGenericType
            || type.FullName != "UnityEngine.Hash128"
            || type.Assembly.GetName().Name != "UnityEngine.CoreModule"
            || nativeClass == IntPtr.Zero || RuntimeSpecificsStore.IsInjected(nativeClass)
            || nativeClass != IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "UnityEngine", "Hash128")
            || IL2CPP.il2cpp_class_get_image(nativeClass) != IL2CPP.GetIl2CppImage("UnityEngine.CoreModule.dll"))
        {
            throw new NotSupportedException("Hash128 callbacks require the existing UnityEngine.CoreModule native identity.");
        }

        // Managed layout must be 16 bytes, 8-aligned, with exactly two fields, which matches two
        // back-to-back UInt64 values.
        ManagedValueLayout layout = ManagedValueLayout.Create(type);
        if (layout.Size != 16 || layout.Alignment != 8 || layout.Fields.Count != 2)
        {
            throw new NotSupportedException("Hash128 callbacks require the managed two-UInt64 layout.");
        }
        for (int index = 0; index < layout.Fields.Count; index++)
        {
            ManagedValueFieldLayout field = layout.Fields[index];
            // Field 0 must be u64_0 at offset 0 and field 1 u64_1 at offset 8, both ulong with no
            // marshalling attribute that could change their native form.
            if (field.Field.Name != (index == 0 ? "u64_0" : "u64_1")
                || field.Field.FieldType != typeof(ulong) || field.Offset != index * 8
                || field.Field.IsDefined(typeof(MarshalAsAttribute), false))
            {
                throw new NotSupportedException("Hash128 callback fields differ from the managed two-UInt64 layout.");
            }
        }
        // After the managed checks pass, the native class layout is compared against the same
        // ManagedValueLayout.
        NativeValueLayoutContract.ValidateExistingLayout(nativeClass, layout);
    }

    /// <summary>
    /// Validates the return parameter and every argument the same way. ParameterAttributes.None
    /// rules out in, out, optional, default values and field marshalling flags. The custom-modifier
    /// checks reject modreq or modopt markers such as those added for readonly references.
    /// </summary>
    private static void ValidateValueCallbackSignature(MethodInfo method, ParameterInfo[] parameters)
    {
        void Validate(ParameterInfo parameter)
        {
            if (parameter.Attributes != ParameterAttributes.None
                || parameter.IsDefined(typeof(MarshalAsAttribute), false)
                || parameter.GetRequiredCustomModifiers().Length != 0
                || parameter.GetOptionalCustomModifiers().Length != 0)
            {
                throw new NotSupportedException("Typed value callbacks require unmodified by-value signatures without marshalling attributes.");
            }
        }
        Validate(method.ReturnParameter);
        foreach (ParameterInfo parameter in parameters) { Validate(parameter); }
    }

    /// <summary>
    /// The expected field names are chosen from the full name first, so an unrecognised type throws
    /// before any native lookup. The native class is then looked up by the short name in the
    /// UnityEngine namespace, which the full-name match has already fixed.
    /// </summary>
    private static void ValidateFloatValue(Type type, IntPtr nativeClass)
    {
        string[] fields = type.FullName switch
        {
            "UnityEngine.Vector2" => ["x", "y"],
            "UnityEngine.Vector3" => ["x", "y", "z"],
            "UnityEngine.Quaternion" => ["x", "y", "z", "w"],
            "UnityEngine.Color" => ["r", "g", "b", "a"],
            "UnityEngine.Rect" => ["m_XMin", "m_YMin", "m_Width", "m_Height"],
            _ => throw new NotSupportedException("The callback value is not a supported Unity float aggregate.")
        };
        if (!type.IsValueType || type.IsEnum || type.IsByRefLike || type.IsGenericType
            || type.Assembly.GetName().Name != "UnityEngine.CoreModule"
            || nativeClass == IntPtr.Zero || RuntimeSpecificsStore.IsInjected(nativeClass)
            || nativeClass != IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "UnityEngine", type.Name)
            || IL2CPP.il2cpp_class_get_image(nativeClass) != IL2CPP.GetIl2CppImage("UnityEngine.CoreModule.dll"))
        {
            throw new NotSupportedException("Float aggregate callbacks require the existing UnityEngine.CoreModule native identity.");
        }
        var layout = ManagedValueLayout.Create(type);
        // Each field is one 4-byte Single. Rect, for example, has four fields, so it must be 16
        // bytes, 4-aligned, with exactly four fields.
        if (layout.Size != fields.Length * 4 || layout.Alignment != 4 || layout.Fields.Count != fields.Length)
        {
            throw new NotSupportedException("The callback value differs from its expected contiguous Single layout.");
        }
        for (int fieldIndex = 0; fieldIndex < layout.Fields.Count; fieldIndex++)
        {
            var field = layout.Fields[fieldIndex];
            // Field i must sit at i*4 with the listed name; for Vector3, z must be at offset 8.
            if (field.Field.Name != fields[fieldIndex] || field.Field.FieldType != typeof(float)
                || field.Offset != fieldIndex * 4 || field.Field.IsDefined(typeof(MarshalAsAttribute), false))
            {
                throw new NotSupportedException("The callback fields differ from their expected names, Single types or offsets.");
            }
        }
        NativeValueLayoutContract.ValidateExistingLayout(nativeClass, layout);
    }

    /// <summary>
    /// Groups the aggregates by shape: Vector2 is 0, Vector3 is 1, and the three four-float types
    /// share 2. Unlike ValidateFloatValue, an unknown type gives null rather than throwing.
    /// </summary>
    private static uint? GetFloatValueShape(Type type) => type.FullName switch
    {
        "UnityEngine.Vector2" => 0, "UnityEngine.Vector3" => 1,
        "UnityEngine.Rect" or "UnityEngine.Color" or "UnityEngine.Quaternion" => 2,
        _ => null
    };

    /// <summary>
    /// Accepts only the sealed, non-generic UIElements StyleSelectorPart proxy with an IntPtr
    /// constructor, bound to the non-injected native class of that name in the UIElements image.
    /// That native class must be a plain, non-enum, non-generic value type.
    /// </summary>
    private static unsafe void ValidateSelectorPart(Type type, IntPtr nativeClass)
    {
        IntPtr unityUiElementsImage = IL2CPP.GetIl2CppImage("UnityEngine.UIElementsModule.dll");
        if (!NativeCallbackAbi.IsNativeValue(type) || !type.IsSealed || type.IsGenericType
            || type.ContainsGenericParameters || type.FullName != "UnityEngine.UIElements.StyleSelectorPart"
            || type.Assembly.GetName().Name != "UnityEngine.UIElementsModule"
            || type.GetConstructor([typeof(IntPtr)]) == null || unityUiElementsImage == IntPtr.Zero
            || nativeClass == IntPtr.Zero || RuntimeSpecificsStore.IsInjected(nativeClass)
            || nativeClass != IL2CPP.GetIl2CppClass("UnityEngine.UIElementsModule.dll", "UnityEngine.UIElements", "StyleSelectorPart")
            || IL2CPP.il2cpp_class_get_image(nativeClass) != unityUiElementsImage
            || !IL2CPP.il2cpp_class_is_valuetype(nativeClass) || IL2CPP.il2cpp_class_is_enum(nativeClass)
            || IL2CPP.il2cpp_class_is_generic(nativeClass) || IL2CPP.il2cpp_class_is_inflated(nativeClass))
        {
            throw new NotSupportedException("Selector callbacks require the existing UIElements StyleSelectorPart value proxy.");
        }

        // The class is initialised before its sizes and fields are read, so the checks below see
        // the runtime's settled layout.
        InjectorHelpers.InitializeClass((Il2CppClass*)nativeClass);
        uint headerSize = NativeValueReference.ObjectHeaderSize();
        uint alignment = 0;
        // The boxed instance size must be the object header plus the 24-byte payload, and the
        // header must equal sizeof(Il2CppObject), so the offsets compared later share one base.
        if (headerSize != sizeof(Il2CppObject)
            || !IL2CPP.il2cpp_class_has_references(nativeClass)
            || IL2CPP.il2cpp_class_value_size(nativeClass, ref alignment) != 24
            || alignment != 8
            || IL2CPP.il2cpp_class_array_element_size(nativeClass) != 24
            || IL2CPP.il2cpp_class_instance_size(nativeClass) != headerSize + 24)
        {
            throw new NotSupportedException("StyleSelectorPart does not match the supported 24-byte reference-bearing layout.");
        }

        // Resolves the classes the three native fields must use: string, object, and the
        // StyleSelectorType enum, which must itself be a non-injected enum value type in the same
        // image.
        IntPtr stringClass = Il2CppClassPointerStore.GetNativeClassPointer(typeof(string));
        IntPtr objectClass = Il2CppClassPointerStore<Il2CppSystem.Object>.NativeClassPtr;
        IntPtr int32Class = Il2CppClassPointerStore<int>.NativeClassPtr;
        IntPtr selectorTypeClass = IL2CPP.GetIl2CppClass("UnityEngine.UIElementsModule.dll", "UnityEngine.UIElements", "StyleSelectorType");
        if (stringClass == IntPtr.Zero || objectClass == IntPtr.Zero || int32Class == IntPtr.Zero
            || IL2CPP.il2cpp_class_is_valuetype(stringClass) || IL2CPP.il2cpp_class_is_valuetype(objectClass)
            || selectorTypeClass == IntPtr.Zero || RuntimeSpecificsStore.IsInjected(selectorTypeClass)
            || IL2CPP.il2cpp_class_get_image(selectorTypeClass) != unityUiElementsImage
            || !IL2CPP.il2cpp_class_is_enum(selectorTypeClass) || !IL2CPP.il2cpp_class_is_valuetype(selectorTypeClass)
            || IL2CPP.il2cpp_class_is_generic(selectorTypeClass) || IL2CPP.il2cpp_class_is_inflated(selectorTypeClass))
        {
            throw new NotSupportedException("StyleSelectorPart field identities are unavailable or incompatible.");
        }
        InjectorHelpers.InitializeClass((Il2CppClass*)selectorTypeClass);
        // The selector enum must be backed by Int32 and occupy 4 bytes with 4-byte alignment and
        // no references, so the m_Type slot at payload offset 8 holds exactly that value.
        IntPtr enumUnderlyingType = IL2CPP.il2cpp_class_enum_basetype(selectorTypeClass);
        alignment = 0;
        if (enumUnderlyingType == IntPtr.Zero || IL2CPP.il2cpp_type_is_byref(enumUnderlyingType)
            || IL2CPP.il2cpp_class_from_type(enumUnderlyingType) != int32Class
            || IL2CPP.il2cpp_class_has_references(selectorTypeClass)
            || IL2CPP.il2cpp_class_value_size(selectorTypeClass, ref alignment) != 4 || alignment != 4
            || IL2CPP.il2cpp_class_array_element_size(selectorTypeClass) != 4)
        {
            throw new NotSupportedException("StyleSelectorType requires native Int32 storage.");
        }

        // Walks every native field, skipping statics and constants. Each instance field must be
        // one of three names, and each name owns one mask bit. A repeated name hits its bit again
        // and throws, and an unknown name throws from the switch.
        IntPtr iterator = IntPtr.Zero;
        int seenFields = 0;
        while (true)
        {
            IntPtr field = IL2CPP.il2cpp_class_get_fields(nativeClass, ref iterator);
            if (field == IntPtr.Zero) { break; }
            if ((IL2CPP.il2cpp_field_get_flags(field) & (uint)(FieldAttributes.Static | FieldAttributes.Literal)) != 0) { continue; }
            string name = IL2CPP.il2cpp_field_get_name_(field);
            (IntPtr ValueClass, uint Offset, Il2CppTypeEnum TypeKind, int Mask) expected = name switch
            {
                "m_Value" => (stringClass, 0u, Il2CppTypeEnum.IL2CPP_TYPE_STRING, 1),
                "m_Type" => (selectorTypeClass, 8u, Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE, 2),
                "tempData" => (objectClass, 16u, Il2CppTypeEnum.IL2CPP_TYPE_OBJECT, 4),
                _ => throw new NotSupportedException("StyleSelectorPart has an unexpected native field.")
            };
            IntPtr fieldType = IL2CPP.il2cpp_field_get_type(field);
            // il2cpp_field_get_offset includes the object header, so the expected offset is the
            // header plus the payload offset. With a 16-byte header, m_Type must report 24 and
            // tempData 32.
            if ((seenFields & expected.Mask) != 0 || IL2CPP.il2cpp_field_get_parent(field) != nativeClass
                || fieldType == IntPtr.Zero || IL2CPP.il2cpp_type_is_byref(fieldType)
                || IL2CPP.il2cpp_class_from_type(fieldType) != expected.ValueClass
                || IL2CPP.il2cpp_type_get_type(fieldType) != (byte)expected.TypeKind
                || IL2CPP.il2cpp_field_get_offset(field) != headerSize + expected.Offset)
            {
                throw new NotSupportedException("StyleSelectorPart field " + name + " has an incompatible native layout.");
            }
            seenFields |= expected.Mask;
        }
        // 7 is 1|2|4, so reaching it means m_Value, m_Type and tempData were each seen exactly
        // once.
        if (seenFields != 7)
        {
            throw new NotSupportedException("StyleSelectorPart native fields are incomplete.");
        }
        // The managed proxy must also report a 24-byte payload, matching the native value size
        // checked above.
        if (NativeCallbackAbi.GetValueSize(type) != 24)
        {
            throw new NotSupportedException("The selector callback proxy has an incompatible payload size.");
        }
    }

    /// <summary>
    /// Accepts only the sealed UIElements.Experimental StyleValues proxy. Its native class must
    /// equal both the pointer recorded for the managed type and the one found by name, and must
    /// carry the fixed type token.
    /// </summary>
    private static unsafe void ValidateStyleValuesReturn(Type type, IntPtr nativeClass)
    {
        IntPtr unityUiElementsImage = IL2CPP.GetIl2CppImage("UnityEngine.UIElementsModule.dll");
        const uint StyleValuesTypeToken = 0x02000419, StyleValueCollectionTypeToken = 0x0200028C;
        if (!NativeCallbackAbi.IsNativeValue(type) || !type.IsSealed || type.IsGenericType
            || type.ContainsGenericParameters || type.FullName != "UnityEngine.UIElements.Experimental.StyleValues"
            || type.Assembly.GetName().Name != "UnityEngine.UIElementsModule"
            || type.GetConstructor([typeof(IntPtr)]) == null || unityUiElementsImage == IntPtr.Zero
            || nativeClass == IntPtr.Zero || RuntimeSpecificsStore.IsInjected(nativeClass)
            || nativeClass != Il2CppClassPointerStore.GetNativeClassPointer(type)
            || nativeClass != IL2CPP.GetIl2CppClass("UnityEngine.UIElementsModule.dll", "UnityEngine.UIElements.Experimental", "StyleValues")
            || IL2CPP.il2cpp_class_get_image(nativeClass) != unityUiElementsImage
            || IL2CPP.il2cpp_class_get_type_token(nativeClass) != StyleValuesTypeToken
            || !IL2CPP.il2cpp_class_is_valuetype(nativeClass) || IL2CPP.il2cpp_class_is_enum(nativeClass)
            || IL2CPP.il2cpp_class_is_generic(nativeClass) || IL2CPP.il2cpp_class_is_inflated(nativeClass))
        {
            throw new NotSupportedException("StyleValues returns require the existing UIElements StyleValues value proxy.");
        }
        // The field's declared class must be the non-injected StyleValueCollection reference class
        // in the same image, pinned by its own fixed type token.
        IntPtr collectionClass = IL2CPP.GetIl2CppClass("UnityEngine.UIElementsModule.dll", "UnityEngine.UIElements", "StyleValueCollection");
        if (collectionClass == IntPtr.Zero || RuntimeSpecificsStore.IsInjected(collectionClass)
            || IL2CPP.il2cpp_class_get_image(collectionClass) != unityUiElementsImage
            || IL2CPP.il2cpp_class_get_type_token(collectionClass) != StyleValueCollectionTypeToken
            || IL2CPP.il2cpp_class_is_valuetype(collectionClass) || IL2CPP.il2cpp_class_is_interface(collectionClass)
            || IL2CPP.il2cpp_class_is_generic(collectionClass) || IL2CPP.il2cpp_class_is_inflated(collectionClass))
        {
            throw new NotSupportedException("StyleValues returns require the original native StyleValueCollection field identity.");
        }
        InjectorHelpers.InitializeClass((Il2CppClass*)nativeClass);
        uint headerSize = NativeValueReference.ObjectHeaderSize();
        uint alignment = 0;
        // The value holds exactly one reference: 8 bytes, 8-aligned, a boxed size of header plus
        // 8, and the class must report that it has references.
        if (headerSize != sizeof(Il2CppObject) || !IL2CPP.il2cpp_class_has_references(nativeClass)
            || IL2CPP.il2cpp_class_value_size(nativeClass, ref alignment) != 8 || alignment != 8
            || IL2CPP.il2cpp_class_array_element_size(nativeClass) != 8
            || IL2CPP.il2cpp_class_instance_size(nativeClass) != headerSize + 8)
        {
            throw new NotSupportedException("StyleValues does not match the supported one-reference native value layout.");
        }

        // Exactly one instance field may exist. It must be named m_StyleValues, with flags exactly
        // Assembly, of kind CLASS for the collection class, at the first payload byte. A second
        // instance field throws because seenStorage is already set.
        IntPtr iterator = IntPtr.Zero;
        bool seenStorage = false;
        while (true)
        {
            IntPtr field = IL2CPP.il2cpp_class_get_fields(nativeClass, ref iterator);
            if (field == IntPtr.Zero) { break; }
            var flags = (FieldAttributes)IL2CPP.il2cpp_field_get_flags(field);
            if ((flags & (FieldAttributes.Static | FieldAttributes.Literal)) != 0) { continue; }
            IntPtr fieldType = IL2CPP.il2cpp_field_get_type(field);
            if (seenStorage || IL2CPP.il2cpp_field_get_name_(field) != "m_StyleValues"
                || flags != FieldAttributes.Assembly || IL2CPP.il2cpp_field_get_parent(field) != nativeClass
                || fieldType == IntPtr.Zero || IL2CPP.il2cpp_type_is_byref(fieldType)
                || IL2CPP.il2cpp_type_get_type(fieldType) != (byte)Il2CppTypeEnum.IL2CPP_TYPE_CLASS
                || IL2CPP.il2cpp_class_from_type(fieldType) != collectionClass
                || IL2CPP.il2cpp_field_get_offset(field) != headerSize)
            {
                throw new NotSupportedException("StyleValues has an incompatible native collection field.");
            }
            seenStorage = true;
        }
        if (!seenStorage)
        {
            throw new NotSupportedException("StyleValues is missing its native collection field.");
        }
        // The proxy payload must be one pointer wide, matching the 8-byte native value on the x64
        // process Binding requires.
        if (NativeCallbackAbi.GetValueSize(type) != IntPtr.Size)
        {
            throw new NotSupportedException("The StyleValues callback proxy has an incompatible payload size.");
        }
    }
}

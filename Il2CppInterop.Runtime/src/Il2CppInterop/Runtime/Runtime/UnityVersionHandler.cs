/*
 * Picks the native layout handlers for IL2CPP metadata records and routes every size query and
 * Wrap call through them. Until Initialize runs, all nine handler fields are null, so every size
 * query and every Wrap of a non-null pointer throws the Unsupported exception. Initialize sets the
 * fields together from one flag, so they are either all set or all null. Failure therefore comes
 * at first use, not at startup.
 */
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Assembly;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.AssemblyName;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.FieldInfo;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Image;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.ParameterInfo;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.PropertyInfo;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Type;

namespace Il2CppInterop.Runtime.Runtime;

/// <summary>
/// The layouts of IL2CPP's metadata records for the Unity version the runtime started with. Only
/// Unity 2022.2.16 has handlers; for any other version they stay null and every caller refuses.
/// </summary>
public static unsafe class UnityVersionHandler
{
    public static INativeClassStructHandler? classStructHandler;
    public static INativeMethodInfoStructHandler? methodInfoStructHandler;
    public static INativeTypeStructHandler? typeStructHandler;
    public static INativeFieldInfoStructHandler? fieldInfoStructHandler;
    public static INativePropertyInfoStructHandler? propertyInfoStructHandler;
    public static INativeParameterInfoStructHandler? parameterInfoStructHandler;
    public static INativeImageStructHandler? imageStructHandler;
    public static INativeAssemblyStructHandler? assemblyStructHandler;
    /// <summary>
    /// NativeAssemblyStruct.Name also reads this field, at each call.
    /// </summary>
    public static INativeAssemblyNameStructHandler? assemblyNameStructHandler;

    /// <summary>Unity 2021.2 brought metadata 29.</summary>
    public static bool IsMetadataV29OrHigher { get; private set; }

    internal static void Initialize(Version unityVersion)
    {
        // The property pattern does not check Revision, so 2022.2.16.5 also matches, while
        // 2022.2.17 does not.
        bool supported = unityVersion is { Major: 2022, Minor: 2, Build: 16 };
        // This is set for every version, supported or not. For example, 2021.3.0 compares greater
        // than 2021.2 and passes, and 2021.1.9 fails.
        IsMetadataV29OrHigher = unityVersion >= new Version(2021, 2);
        classStructHandler = supported ? new NativeClassStructHandler_29_1() : null;
        methodInfoStructHandler = supported ? new NativeMethodInfoStructHandler_29_1() : null;
        typeStructHandler = supported ? new NativeTypeStructHandler_27_0() : null;
        fieldInfoStructHandler = supported ? new NativeFieldInfoStructHandler_24_0() : null;
        propertyInfoStructHandler = supported ? new NativePropertyInfoStructHandler_24_0() : null;
        parameterInfoStructHandler = supported ? new NativeParameterInfoStructHandler_27_3() : null;
        imageStructHandler = supported ? new NativeImageStructHandler_27_0() : null;
        assemblyStructHandler = supported ? new NativeAssemblyStructHandler_24_2() : null;
        assemblyNameStructHandler = supported ? new NativeAssemblyNameStructHandler_24_1() : null;
    }

    /// <summary>
    /// Sizes come from the handler's struct, so with no handler these throw rather than return a
    /// guess.
    /// </summary>
    public static int MethodSize() => (methodInfoStructHandler ?? throw Unsupported()).Size();

    public static int FieldInfoSize() => (fieldInfoStructHandler ?? throw Unsupported()).Size();

    public static bool ParameterInfoHasNamePosToken() => (parameterInfoStructHandler ?? throw Unsupported()).HasNamePosToken;

    /// <summary>
    /// The null check comes first, so a null class pointer yields null even on an unsupported
    /// version.
    /// </summary>
    public static INativeClassStruct? Wrap(Il2CppClass* klass) =>
        klass == null ? null : (classStructHandler ?? throw Unsupported()).Wrap(klass);

    public static INativeMethodInfoStruct? Wrap(Il2CppMethodInfo* method) =>
        method == null ? null : (methodInfoStructHandler ?? throw Unsupported()).Wrap(method);

    public static INativeTypeStruct? Wrap(Il2CppTypeStruct* type) =>
        type == null ? null : (typeStructHandler ?? throw Unsupported()).Wrap(type);

    public static INativeFieldInfoStruct? Wrap(Il2CppFieldInfo* field) =>
        field == null ? null : (fieldInfoStructHandler ?? throw Unsupported()).Wrap(field);

    public static INativePropertyInfoStruct? Wrap(Il2CppPropertyInfo* property) =>
        property == null ? null : (propertyInfoStructHandler ?? throw Unsupported()).Wrap(property);

    public static INativeImageStruct? Wrap(Il2CppImage* image) =>
        image == null ? null : (imageStructHandler ?? throw Unsupported()).Wrap(image);

    public static INativeAssemblyStruct? Wrap(Il2CppAssembly* assembly) =>
        assembly == null ? null : (assemblyStructHandler ?? throw Unsupported()).Wrap(assembly);

    /// <summary>
    /// Returned rather than thrown, so callers can write "?? throw Unsupported()" inside
    /// expressions.
    /// </summary>
    internal static NotSupportedException Unsupported() =>
        new("The IL2CPP metadata layouts of this Unity version are not supported.");
}

/*
 * Declares three int-backed enum classes, VideoError, VideoPixelFormat and VideoAlphaLayout, in
 * the video namespace. Before creating them it checks that none of the three already exists and
 * that System.Enum and Int32 have the expected layout. AttachEnums stores the created class
 * pointers in Error, PixelFormat and AlphaLayout. ReleaseEnumDefaults returns the boxes listed in
 * enumDefaults and clears those pointers. RequireDisposable checks that IDisposable declares a
 * single void Dispose in slot 0, and IsVoid tests whether a type is a by-value void.
 */
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Type;

namespace Il2CppInterop.Runtime.Injection;

internal sealed partial class NativeVideoPlaybackMetadata
{
    /// <summary>
    /// Zero until AttachEnums runs, and zero again after ReleaseEnumDefaults or Dispose.
    /// </summary>
    internal IntPtr Error { get; private set; }
    internal IntPtr PixelFormat { get; private set; }
    internal IntPtr AlphaLayout { get; private set; }

    private unsafe void AttachEnums()
    {
        // The enum names are checked as well, since these classes are also declared in the video
        // namespace.
        foreach (var name in new[] { "VideoError", "VideoPixelFormat", "VideoAlphaLayout" })
            if (IL2CPP.GetIl2CppClass(AssemblyName, Namespace, name) != IntPtr.Zero)
                throw new NotSupportedException("Video preparation cannot replace an existing native class: " + name);

        var enumClass = Il2CppClassPointerStore<Il2CppSystem.Enum>.NativeClassPtr;
        if (enumClass == IntPtr.Zero) throw new NotSupportedException("The native System.Enum class is unavailable.");
        // Initialized before wrapping, so the initialization and vtable flags checked below are
        // populated.
        InjectorHelpers.InitializeClass((Il2CppClass*)enumClass);
        var enum_ = UnityVersionHandler.Wrap((Il2CppClass*)enumClass);
        // System.Enum must be a header-sized reference class with no references, whose last
        // hierarchy entry is itself.
        if (enum_ == null || enum_.ValueType || enum_.EnumType || enum_.IsGeneric || enum_.HasFinalize ||
            enum_.InstanceSize != (ulong)sizeof(Il2CppObject) || IL2CPP.il2cpp_class_has_references(enumClass) ||
            enum_.TypeHierarchyDepth == 0 || enum_.TypeHierarchy == null ||
            *(IntPtr*)(enum_.TypeHierarchy + (enum_.TypeHierarchyDepth - 1)) != (IntPtr)enum_.ClassPointer ||
            enum_.VtableCount == 0 || enum_.VTable == IntPtr.Zero ||
            enum_.InterfaceCount != 0 && enum_.ImplementedInterfaces == null ||
            enum_.InterfaceOffsetsCount != 0 && enum_.InterfaceOffsets == null ||
            !enum_.InitializedAndNoError || !enum_.IsVtableInitialized)
            throw new NotSupportedException("System.Enum differs from the inspected video inheritance contract.");

        // Int32 supplies the underlying type for all three enums.
        var int32 = Il2CppClassPointerStore<int>.NativeClassPtr;
        if (int32 == IntPtr.Zero) throw new NotSupportedException("The native video enum underlying type is unavailable.");
        var underlying = UnityVersionHandler.Wrap((Il2CppTypeStruct*)IL2CPP.il2cpp_class_get_type(int32));
        uint int32Size = 0;
        // The underlying type must be a 4-byte I4 value type. Here too the ref argument receives
        // the alignment, which must also be 4.
        if (underlying == null || underlying.ByRef || underlying.Type != Il2CppTypeEnum.IL2CPP_TYPE_I4 ||
            !IL2CPP.il2cpp_class_is_valuetype(int32) ||
            IL2CPP.il2cpp_class_value_size(int32, ref int32Size) != 4u || int32Size != 4u)
            throw new NotSupportedException("The native video enum underlying type has an incompatible representation.");

        // Values run contiguously from 0.
        Error = CreateEnum("VideoError", enum_, int32, [
            ("NoErr", 0), ("OutOfMemoryErr", 1), ("CantReadFile", 2), ("CantWriteFile", 3), ("BadParams", 4),
            ("NoData", 5), ("BadPermissions", 6), ("DeviceNotAvailable", 7),
            ("ResourceNotAvailable", 8), ("NetworkErr", 9)
        ]);
        PixelFormat = CreateEnum("VideoPixelFormat", enum_, int32, [("RGB", 0), ("RGBA", 1), ("YUV", 2), ("YUVA", 3)]);
        AlphaLayout = CreateEnum("VideoAlphaLayout", enum_, int32, [("Native", 0), ("Split", 1)]);
    }

    /// <summary>
    /// Prepared default boxes are released before the enum pointers are zeroed.
    /// </summary>
    private void ReleaseEnumDefaults()
    {
        // Each box is handed back to EnumInjector before the list is cleared. A repeated call
        // therefore finds an empty list and only re-zeroes the pointers.
        foreach (var box in enumDefaults) EnumInjector.RemovePreparedDefaultValue(box);
        enumDefaults.Clear();
        PixelFormat = AlphaLayout = Error = IntPtr.Zero;
    }

    private static unsafe INativeClassStruct RequireDisposable()
    {
        var klass = IL2CPP.GetIl2CppClass("mscorlib.dll", "System", "IDisposable");
        if (klass == IntPtr.Zero) throw new NotSupportedException("The native IDisposable interface is unavailable.");
        InjectorHelpers.InitializeClass((Il2CppClass*)klass);
        var wrapped = UnityVersionHandler.Wrap((Il2CppClass*)klass);
        // A nonzero class-semantic bit marks an interface. With no fields, no base interfaces and
        // exactly one method, Methods[0] must be Dispose.
        if (wrapped == null || (wrapped.Flags & Il2CppClassAttributes.TYPE_ATTRIBUTE_CLASS_SEMANTIC_MASK) == 0 ||
            wrapped.IsGeneric || wrapped.FieldCount != 0 || wrapped.InterfaceCount != 0 || wrapped.MethodCount != 1 ||
            wrapped.Methods == null)
            throw new NotSupportedException("The native IDisposable declaration is incompatible.");
        var method = UnityVersionHandler.Wrap((Il2CppMethodInfo*)*(IntPtr*)wrapped.Methods);
        // FAM_AND_ASSEM, FAMILY, VIRTUAL and ABSTRACT must all be set and STATIC must be clear.
        // Slot 0 and zero parameters make it the interface's only dispatch entry.
        if (method == null || method.Class != wrapped.ClassPointer || method.ParametersCount != 0 || method.Slot != 0 ||
            Marshal.PtrToStringUTF8(method.Name) != "Dispose" ||
            (method.Flags & (Il2CppMethodFlags.METHOD_ATTRIBUTE_FAM_AND_ASSEM |
                Il2CppMethodFlags.METHOD_ATTRIBUTE_FAMILY | Il2CppMethodFlags.METHOD_ATTRIBUTE_VIRTUAL |
                Il2CppMethodFlags.METHOD_ATTRIBUTE_ABSTRACT)) !=
            (Il2CppMethodFlags.METHOD_ATTRIBUTE_FAM_AND_ASSEM | Il2CppMethodFlags.METHOD_ATTRIBUTE_FAMILY |
                Il2CppMethodFlags.METHOD_ATTRIBUTE_VIRTUAL | Il2CppMethodFlags.METHOD_ATTRIBUTE_ABSTRACT) ||
            (method.Flags & Il2CppMethodFlags.METHOD_ATTRIBUTE_STATIC) != 0 || method.IsGeneric ||
            method.IsInflated || !IsVoid(method.ReturnType))
            throw new NotSupportedException("The native IDisposable dispatch slot is incompatible.");
        return wrapped;
    }

    /// <summary>
    /// True only for a non-null, by-value void type.
    /// </summary>
    private static unsafe bool IsVoid(Il2CppTypeStruct* pointer)
    {
        // A null wrapper counts as not void.
        var type = UnityVersionHandler.Wrap(pointer);
        return type != null && !type.ByRef && type.Type == Il2CppTypeEnum.IL2CPP_TYPE_VOID;
    }
}

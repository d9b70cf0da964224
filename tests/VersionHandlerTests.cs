/*
 * Pins the native struct layouts that the version handlers choose for one Unity version, and
 * checks that another version leaves them unset. Sizes and offsets are asserted directly. A class
 * struct on the stack is wrapped to confirm that flag setters write the expected bits and that
 * derived addresses land where the layout puts them.
 */
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Assembly;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.FieldInfo;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.PropertyInfo;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Type;
using Xunit;

namespace Tests;

public unsafe class VersionHandlerTests
{
    [Fact]
    public void TheInspectedVersionGetsTheLayoutsTheCodeAsserts()
    {
        Host.Start(new Version(2022, 2, 16));

        // This version pairs the 29_1 class handler with the 27_0 type handler.
        Assert.IsType<NativeClassStructHandler_29_1>(UnityVersionHandler.classStructHandler);
        Assert.IsType<NativeTypeStructHandler_27_0>(UnityVersionHandler.typeStructHandler);
        Assert.Equal(88, UnityVersionHandler.MethodSize());
        Assert.Equal(88, UnityVersionHandler.assemblyStructHandler!.Size());
        Assert.Equal(32, UnityVersionHandler.FieldInfoSize());
        Assert.Equal(40, UnityVersionHandler.propertyInfoStructHandler!.Size());
        Assert.Equal(16, UnityVersionHandler.typeStructHandler.Size());
        Assert.Equal(16, sizeof(Il2CppObject));
        Assert.Equal(248, Marshal.OffsetOf<NativeClassStructHandler_29_1.Il2CppClass_29_1>("instance_size").ToInt32());
        Assert.Equal(309, Marshal.OffsetOf<NativeClassStructHandler_29_1.Il2CppClass_29_1>("_bitfield0").ToInt32());
        Assert.Equal(312, UnityVersionHandler.classStructHandler.Size());
        Assert.True(UnityVersionHandler.IsMetadataV29OrHigher);
        Assert.False(UnityVersionHandler.ParameterInfoHasNamePosToken());
    }

    [Fact]
    public void ClassFlagsAndTypeBitsLandInTheirBitfields()
    {
        Host.Start(new Version(2022, 2, 16));
        // Zeroed class struct on the stack; only the type modifiers are set, marking it a value
        // type.
        var native = new NativeClassStructHandler_29_1.Il2CppClass_29_1();
        native.byval_arg.mods = NativeTypeStructHandler_27_0.Il2CppType_27_0.Modifiers.valuetype;
        var klass = UnityVersionHandler.Wrap((Il2CppClass*)&native)!;

        // Each setter writes one bit in a different bitfield, so each field ends up holding
        // exactly that flag.
        klass.InitializedAndNoError = klass.SizeInited = true;

        Assert.Equal(NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield0.initialized_and_no_error, native._bitfield0);
        Assert.Equal(NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield1.size_inited, native._bitfield1);
        Assert.True(klass.ValueType && klass.ByValArg!.ValueType && !klass.ByValArg.ByRef);
        // The vtable starts right after the class struct: its address plus the 312-byte struct
        // size.
        Assert.Equal((nint)(&native) + 312, klass.VTable);
    }

    [Fact]
    public void AnyOtherVersionLeavesTheHandlersUnsetAndRefused()
    {
        Host.Start(new Version(2021, 3, 5));

        Assert.Null(UnityVersionHandler.classStructHandler);
        Assert.Null(UnityVersionHandler.methodInfoStructHandler);
        Assert.Throws<NotSupportedException>(() => UnityVersionHandler.MethodSize());
        // A non-null pointer needs a handler and is refused, while null wraps to null before any
        // handler is consulted.
        Assert.Throws<NotSupportedException>(() => UnityVersionHandler.Wrap((Il2CppClass*)16));
        Assert.Null(UnityVersionHandler.Wrap((Il2CppClass*)null));
    }
}

using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;

namespace Il2CppInterop.Runtime.Injection;

internal sealed partial class NativeAudioTypeMetadata
{
    /// <summary>
    /// UnityEngine.AudioType over Int32 in the core image. Its token is recorded in classToken,
    /// which Dispose takes back.
    /// </summary>
    private unsafe INativeClassStruct CreateClass(INativeClassStruct enumBase, IntPtr integer)
    {
        var klass = EnumInjector.CreateEnumClass(enumBase, Image, Namespace, "AudioType", integer, Allocate, String);
        classToken = InjectorHelpers.CreateClassToken((IntPtr)klass);
        klass->byval_arg.data = klass->this_arg.data = (IntPtr)classToken;
        return UnityVersionHandler.Wrap((Il2CppClass*)klass)!;
    }

    /// <summary>value__ and the engine's AudioType constants.</summary>
    private unsafe void AttachFields(INativeClassStruct klass, IntPtr integer)
    {
        EnumInjector.AttachEnumFields((NativeClassStructHandler_29_1.Il2CppClass_29_1*)klass.Pointer, integer,
        [
            ("UNKNOWN", 0), ("ACC", 1), ("AIFF", 2), ("IT", 10), ("MOD", 12), ("MPEG", 13), ("OGGVORBIS", 14),
            ("S3M", 17), ("WAV", 20), ("XM", 21), ("XMA", 22), ("VAG", 23), ("AUDIOQUEUE", 24),
        ], Allocate, String, enumDefaults);
    }
}

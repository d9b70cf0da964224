/*
 * Creates the native MovieTexture class and its members. CreateClass derives it from Texture,
 * clears its initialization flags, and gives it a class token that both its by-value and this
 * types carry. AttachMethods works on the class CreateClass returns. It builds eleven method infos
 * whose array index is their Operation value, records each one in methods, and maps each method
 * pointer to a Dispatch for that operation. It then attaches five properties over the table and
 * records the parameter name for set_loop.
 */
using System;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;

namespace Il2CppInterop.Runtime.Injection;

internal sealed partial class NativeMovieTextureMetadata
{
    /// <summary>
    /// The sealed MovieTexture over Texture in the audio image. It inherits Texture's layout and
    /// vtable as they are, and stays uninitialized until its methods are attached.
    /// </summary>
    private unsafe INativeClassStruct CreateClass(INativeClassStruct baseClass)
    {
        // No added slots or fields: the class reuses Texture's layout and vtable.
        var klass = ClassInjector.DeriveClass(baseClass.Pointer, "MovieTexture", Namespace,
            Il2CppClassAttributes.TYPE_ATTRIBUTE_PUBLIC | Il2CppClassAttributes.TYPE_ATTRIBUTE_SEALED |
            Il2CppClassAttributes.TYPE_ATTRIBUTE_BEFORE_FIELD_INIT, Allocate, String);
        klass->image = (Il2CppImage*)Image;
        klass->_bitfield0 = 0;
        klass->_bitfield1 = 0;
        // The token is kept in classToken and written into byval_arg and this_arg, so both type
        // descriptors of the class resolve through it.
        classToken = InjectorHelpers.CreateClassToken((nint)klass);
        klass->byval_arg.data = klass->this_arg.data = (nint)classToken;
        return UnityVersionHandler.Wrap((Il2CppClass*)klass)!;
    }

    /// <summary>
    /// The eleven source methods in Operation order, each served by the callback target of its
    /// shape and dispatched by its record to the bound body, and the five properties over them.
    /// </summary>
    private unsafe void AttachMethods(INativeClassStruct klass)
    {
        nint @void = Il2CppClassPointerStore<Il2CppSystem.Void>.NativeClassPtr;
        nint boolean = Il2CppClassPointerStore<bool>.NativeClassPtr;
        // Plain public instance methods; Accessor adds the special-name flag for property getters
        // and setters.
        const Il2CppMethodFlags Instance =
            Il2CppMethodFlags.METHOD_ATTRIBUTE_PUBLIC | Il2CppMethodFlags.METHOD_ATTRIBUTE_HIDE_BY_SIG;
        const Il2CppMethodFlags Accessor = Instance | Il2CppMethodFlags.METHOD_ATTRIBUTE_SPECIAL_NAME;
        var action = NativeCallbackExceptions.GetDirectTarget(0);
        var flag = NativeCallbackExceptions.GetBooleanTarget();
        // Shared bodies: invoke serves the constructor, Play, Stop and Pause, and readBoolean
        // serves the three bool getters. The Dispatch registered per method tells each body which
        // operation is meant.
        nint invoke = (nint)(delegate* unmanaged[Cdecl]<nint, nint, void>)&InvokeAction;
        nint readBoolean = (nint)(delegate* unmanaged[Cdecl]<nint, nint, byte>)&ReadBoolean;
        // Row order must follow Operation, because the loop casts the row index to Operation; for
        // example, set_loop sits at index 7, so Operation.SetLoop must be 7.
        var signatures = new (string Name, Il2CppMethodFlags Flags, nint Result,
            (nint Target, nint Invoker) Entries, nint Body)[]
        {
            ("FeatureRemoved", Il2CppMethodFlags.METHOD_ATTRIBUTE_PRIVATE |
                Il2CppMethodFlags.METHOD_ATTRIBUTE_STATIC | Il2CppMethodFlags.METHOD_ATTRIBUTE_HIDE_BY_SIG,
                @void, action, (nint)(delegate* unmanaged[Cdecl]<nint, void>)&InvokeStatic),
            (".ctor", Il2CppMethodFlags.METHOD_ATTRIBUTE_PRIVATE |
                Il2CppMethodFlags.METHOD_ATTRIBUTE_HIDE_BY_SIG |
                Il2CppMethodFlags.METHOD_ATTRIBUTE_SPECIAL_NAME |
                Il2CppMethodFlags.METHOD_ATTRIBUTE_RT_SPECIAL_NAME, @void, action, invoke),
            ("Play", Instance, @void, action, invoke),
            ("Stop", Instance, @void, action, invoke),
            ("Pause", Instance, @void, action, invoke),
            ("get_audioClip", Accessor, audioClip, NativeCallbackExceptions.GetReferenceFactoryTarget(),
                (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint>)&ReadAudioClip),
            ("get_loop", Accessor, boolean, flag, readBoolean),
            ("set_loop", Accessor, @void, NativeCallbackExceptions.GetScalarTarget(
                NativeCallbackExceptions.GetScalarArgumentKind(typeof(bool), false)!.Value),
                (nint)(delegate* unmanaged[Cdecl]<nint, byte, nint, void>)&WriteLoop),
            ("get_isPlaying", Accessor, boolean, flag, readBoolean),
            ("get_isReadyToPlay", Accessor, boolean, flag, readBoolean),
            ("get_duration", Accessor, Il2CppClassPointerStore<float>.NativeClassPtr,
                NativeCallbackExceptions.GetScalarTarget(
                    NativeCallbackExceptions.GetScalarKind(typeof(float))!.Value),
                (nint)(delegate* unmanaged[Cdecl]<nint, nint, float>)&ReadDuration),
        };
        var table = (Il2CppMethodInfo**)Allocate(signatures.Length * IntPtr.Size);
        for (var index = 0; index < signatures.Length; index++)
        {
            var (name, flags, result, entries, body) = signatures[index];
            // set_loop is the only method with a parameter, a bool; every other method takes none.
            nint[] parameters = (Operation)index == Operation.SetLoop
                ? [IL2CPP.il2cpp_class_get_type(boolean)]
                : [];
            // The return type comes from the result class; entries chooses the callback target for
            // the method's shape, and body is the function that target reaches.
            var method = NativeCallbackExceptions.CreateTargetMethod(klass.ClassPointer, String(name), flags,
                IL2CPP.il2cpp_class_get_type(result), parameters, entries, body, Allocate);
            table[index] = (Il2CppMethodInfo*)method;
            // The slot is filled before the dispatch entry, which RequireDispatch only accepts
            // while the slot still holds its method.
            methods[index] = (nint)method;
            // Lookups by method pointer yield the owning metadata and the operation.
            Methods[(nint)method] = new Dispatch(this, (Operation)index);
        }

        // Only loop has a setter; the other four properties are read-only.
        var properties = new (string Name, Operation Get, Operation? Set)[]
        {
            ("audioClip", Operation.AudioClip, null), ("loop", Operation.Loop, Operation.SetLoop),
            ("isPlaying", Operation.IsPlaying, null), ("isReadyToPlay", Operation.IsReady, null),
            ("duration", Operation.Duration, null),
        };
        var native = (NativeClassStructHandler_29_1.Il2CppClass_29_1*)klass.Pointer;
        native->methods = table;
        native->method_count = (ushort)signatures.Length;
        // Each property takes its getter from the table by Operation index, and its setter the
        // same way, or zero when there is none.
        ClassInjector.AttachProperties(native, Array.ConvertAll(properties, property => (property.Name,
                (nint)table[(int)property.Get], property.Set is { } set ? (nint)table[(int)set] : 0)),
            Allocate, String);
        // The only parameter name recorded is value, for set_loop.
        parameterReflection = new NativeMethodParameterReflection(
            [new NativeMethodParameterReflection.Entry(methods[(int)Operation.SetLoop], ["value"])]);
    }
}

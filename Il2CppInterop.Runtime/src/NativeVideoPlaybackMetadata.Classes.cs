/*
 * Builds the native records of a video playback graph: two System.Object subclasses carrying an
 * m_Ptr field, enums, nested callback delegates and their methods. CreateMethod builds each method
 * over a pair of entry points from an adapter table and adds its parameter names and defaults to a
 * caller's list for reflection. Lifecycle and playback methods are appended to the existing tables
 * of Playback and Manager, with vtables patched where a method owns a slot. Callback delegates
 * copy a donor delegate's record and slots. Their BeginInvoke keeps a dispatch method in extra
 * bytes after its record.
 */
using System.Reflection;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo;
using Il2CppInterop.Runtime.Startup;

namespace Il2CppInterop.Runtime.Injection;

internal sealed partial class NativeVideoPlaybackMetadata
{
    private const Il2CppMethodFlags PublicMethod =
        Il2CppMethodFlags.METHOD_ATTRIBUTE_PUBLIC | Il2CppMethodFlags.METHOD_ATTRIBUTE_HIDE_BY_SIG;
    private const Il2CppMethodFlags PublicStatic = PublicMethod | Il2CppMethodFlags.METHOD_ATTRIBUTE_STATIC;
    private const Il2CppMethodFlags PrivateMethod =
        Il2CppMethodFlags.METHOD_ATTRIBUTE_PRIVATE | Il2CppMethodFlags.METHOD_ATTRIBUTE_HIDE_BY_SIG;
    private const Il2CppMethodFlags PrivateStatic = PrivateMethod | Il2CppMethodFlags.METHOD_ATTRIBUTE_STATIC;
    /// <summary>
    /// Gives m_Ptr assembly (internal) visibility in its field attributes.
    /// </summary>
    private const ushort InternalField = (ushort)FieldAttributes.Assembly;

    /// <summary>
    /// VideoPlayback or VideoPlaybackMgr: an internal System.Object subclass holding its native
    /// object in m_Ptr. The manager implements IDisposable, whose Dispose takes the one slot after
    /// System.Object's.
    /// </summary>
    private unsafe IntPtr CreateClass(string name, INativeClassStruct parent, Il2CppTypeStruct* pointerType, bool manager)
    {
        // Only the manager needs IDisposable, and it is resolved before the class is derived, so a
        // missing interface fails before any allocation.
        var disposable = manager ? RequireDisposable() : null;
        // The manager passes 1 as the final argument and playback passes 0, matching the single
        // extra slot that Dispose fills later.
        var klass = ClassInjector.DeriveClass(parent.Pointer, name, Namespace,
            Il2CppClassAttributes.TYPE_ATTRIBUTE_BEFORE_FIELD_INIT, Allocate, String, manager ? 1 : 0);
        klass->image = (Il2CppImage*)Image;
        // m_Ptr is appended after the inherited fields, so the size grows by one pointer; for
        // example, a 16-byte parent on a 64-bit process gives 24.
        klass->instance_size = klass->actualSize = parent.InstanceSize + (uint)IntPtr.Size;
        // The field offset is the parent's instance size, the first byte past the inherited data.
        ClassInjector.AttachFields(klass,
            [("m_Ptr", IL2CPP.il2cpp_class_from_type((IntPtr)pointerType), (int)parent.InstanceSize, InternalField)],
            Allocate, String);
        if (disposable != null)
        {
            klass->implementedInterfaces = (Il2CppClass**)Allocate(IntPtr.Size);
            klass->implementedInterfaces[0] = disposable.ClassPointer;
            klass->interfaces_count = 1;
            klass->interfaceOffsets = (Il2CppInterfaceOffsetPair*)Allocate(sizeof(Il2CppInterfaceOffsetPair));
            // IDisposable's methods start at the parent's vtable count, the first slot after
            // System.Object's.
            klass->interfaceOffsets[0] = new Il2CppInterfaceOffsetPair
            {
                interfaceType = disposable.ClassPointer, offset = parent.VtableCount
            };
            klass->interface_offsets_count = 1;
        }
        // The record is flagged as already initialized, with its size and vtable ready, because
        // its fields and slots are filled by hand here.
        klass->_bitfield0 = NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield0.initialized_and_no_error |
                            NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield0.initialized;
        klass->_bitfield1 = NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield1.size_inited |
                            NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield1.is_vtable_initialized;
        SetClassToken(UnityVersionHandler.Wrap((Il2CppClass*)klass)!);
        return (IntPtr)klass;
    }

    private unsafe IntPtr CreateEnum(string name, INativeClassStruct enumBase, IntPtr underlying, (string Name, int Value)[] values)
    {
        var klass = EnumInjector.CreateEnumClass(enumBase, Image, Namespace, name, underlying, Allocate, String);
        var wrapped = UnityVersionHandler.Wrap((Il2CppClass*)klass)!;
        // The constants are typed by the enum itself, so its token comes first.
        SetClassToken(wrapped);
        EnumInjector.AttachEnumFields(klass, underlying, values, Allocate, String, enumDefaults);
        // All four state flags are set together, only after the fields are attached.
        wrapped.InitializedAndNoError = wrapped.IsVtableInitialized = wrapped.SizeInited = wrapped.Initialized = true;
        return (IntPtr)klass;
    }

    /// <summary>
    /// The manager's constructor and Dispose and the playback constructor, over the adapter's
    /// lifecycle table in that order. Dispose also fills IDisposable's slot, which follows the
    /// vtableCount slots of System.Object.
    /// </summary>
    private unsafe void AttachLifecycleMethods(Il2CppInteropRuntime runtime, IntPtr player, int vtableCount,
        List<NativeMethodParameterReflection.Entry> names)
    {
        var entries = LifecycleBindings.Get(runtime, player).Entries;
        var void_ = Il2CppClassPointerStore<Il2CppSystem.Void>.NativeClassPtr;
        const Il2CppMethodFlags constructor = PublicMethod | Il2CppMethodFlags.METHOD_ATTRIBUTE_SPECIAL_NAME |
                                              Il2CppMethodFlags.METHOD_ATTRIBUTE_RT_SPECIAL_NAME;
        // Virtual together with NewSlot makes Dispose claim a fresh slot instead of overriding an
        // inherited one.
        var dispose = CreateMethod(Manager, "Dispose", PublicMethod | Il2CppMethodFlags.METHOD_ATTRIBUTE_VIRTUAL |
            Il2CppMethodFlags.METHOD_ATTRIBUTE_NEW_SLOT, void_, [], entries[1], names);
        // With a vtableCount of 4, Dispose takes slot 4, the same index recorded as IDisposable's
        // offset in CreateClass; the vtable is read directly after the class record.
        dispose->slot = (ushort)vtableCount;
        ((VirtualInvokeData*)((NativeClassStructHandler_29_1.Il2CppClass_29_1*)Manager + 1))[vtableCount] =
            new VirtualInvokeData { methodPtr = dispose->virtualMethodPointer, method = (Il2CppMethodInfo*)dispose };
        // The manager's .ctor and Dispose are appended in that order, after any methods the table
        // already holds.
        AppendMethods(Manager, (IntPtr)CreateMethod(Manager, ".ctor", constructor, void_, [], entries[0], names), (IntPtr)dispose);
        AppendMethods(Playback, (IntPtr)CreateMethod(Playback, ".ctor", constructor, void_,
            [new VideoParameter("ptr", Il2CppClassPointerStore<IntPtr>.NativeClassPtr)], entries[2], names));
    }

    /// <summary>
    /// One method per PlaybackCalls entry over the adapter's playback table: the first 32 belong
    /// to VideoPlayback, the rest to VideoPlaybackMgr.
    /// </summary>
    private unsafe void AttachPlaybackMethods(Il2CppInteropRuntime runtime, IntPtr player,
        List<NativeMethodParameterReflection.Entry> names)
    {
        // entries is indexed in step with PlaybackCalls and signatures, so all three must keep the
        // same order.
        var entries = PlaybackBindings.Get(runtime, player).Entries;
        IntPtr void_ = Il2CppClassPointerStore<Il2CppSystem.Void>.NativeClassPtr, boolean = Il2CppClassPointerStore<bool>.NativeClassPtr;
        IntPtr unsigned = Il2CppClassPointerStore<uint>.NativeClassPtr, single = Il2CppClassPointerStore<float>.NativeClassPtr;
        IntPtr track = Il2CppClassPointerStore<ushort>.NativeClassPtr, frames = Il2CppClassPointerStore<ulong>.NativeClassPtr;
        IntPtr frame = Il2CppClassPointerStore<long>.NativeClassPtr;
        var texture = IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "UnityEngine", "Texture");
        var audioSource = IL2CPP.GetIl2CppClass("UnityEngine.AudioModule.dll", "UnityEngine", "AudioSource");
        // A boxed false becomes the default value of the splitAlpha parameter.
        var noSplit = false;
        // The box copies the local through its address; GC.KeepAlive at the end keeps the wrapper
        // reachable until every method has been built.
        var noSplitValue = new Il2CppSystem.Object(IL2CPP.il2cpp_value_box(boolean, (IntPtr)(&noSplit)));
        VideoParameter Value(string name, IntPtr klass) => new(name, klass);
        (Il2CppMethodFlags, IntPtr, VideoParameter[])[] signatures =
        [
            (PublicMethod, void_, []), // StartPlayback
            (PublicMethod, void_, []), // PausePlayback
            (PublicMethod, void_, []), // StopPlayback
            (PublicMethod, Error, []), // GetStatus
            (PublicMethod, boolean, []), // IsReady
            (PublicMethod, boolean, []), // IsPlaying
            (PublicMethod, void_, []), // Step
            (PublicMethod, boolean, []), // CanStep
            (PublicMethod, unsigned, []), // GetWidth
            (PublicMethod, unsigned, []), // GetHeight
            (PublicMethod, single, []), // GetFrameRate
            (PublicMethod, single, []), // GetDuration
            (PublicMethod, frames, []), // GetFrameCount
            (PublicMethod, unsigned, []), // GetPixelAspectRatioNumerator
            (PublicMethod, unsigned, []), // GetPixelAspectRatioDenominator
            (PublicMethod, PixelFormat, []), // GetPixelFormat
            (PublicMethod, boolean, []), // CanNotSkipOnDrop
            (PublicMethod, void_, [Value("skipOnDrop", boolean)]), // SetSkipOnDrop
            (PublicMethod, texture, [Value("texture", texture), // GetTexture
                new VideoParameter("outputFrameNum", frame, true, ParameterAttributes.Out)]),
            (PublicMethod, void_, [Value("frameIndex", frame), Value("seekCompletedCallback", PlaybackCallback)]), // SeekToFrame
            (PublicMethod, void_, [Value("secs", Il2CppClassPointerStore<double>.NativeClassPtr), // SeekToTime
                Value("seekCompletedCallback", PlaybackCallback)]),
            (PublicMethod, single, []), // GetPlaybackSpeed
            (PublicMethod, void_, [Value("value", single)]), // SetPlaybackSpeed
            (PublicMethod, boolean, []), // GetLoop
            (PublicMethod, void_, [Value("value", boolean)]), // SetLoop
            (PublicMethod, void_, [Value("enable", boolean)]), // SetAdjustToLinearSpace
            (PublicMethod, track, []), // GetAudioTrackCount
            (PublicMethod, track, [Value("trackIdx", track)]), // GetAudioChannelCount
            (PublicMethod, unsigned, [Value("trackIdx", track)]), // GetAudioSampleRate
            (PublicMethod, void_, [Value("trackIdx", track), Value("enabled", boolean), // SetAudioTarget
                Value("softwareOutput", boolean), Value("audioSource", audioSource)]),
            (PrivateMethod, unsigned, [Value("trackIndex", track)]), // GetAudioSampleProviderId
            (PublicStatic, boolean, []), // PlatformSupportsH265
            (PrivateStatic, Il2CppClassPointerStore<IntPtr>.NativeClassPtr, []), // Internal_Create
            (PrivateStatic, void_, [Value("ptr", Il2CppClassPointerStore<IntPtr>.NativeClassPtr)]), // Internal_Destroy
            (PublicMethod, Playback, [Value("fileName", Il2CppClassPointerStore<string>.NativeClassPtr), // CreateVideoPlayback
                Value("errorCallback", MessageCallback), Value("readyCallback", ManagerCallback),
                Value("reachedEndCallback", ManagerCallback),
                new VideoParameter("splitAlpha", boolean, false, ParameterAttributes.Optional | ParameterAttributes.HasDefault,
                    noSplitValue)]),
            (PublicMethod, void_, [Value("playback", Playback)]), // ReleaseVideoPlayback
            (PublicMethod | Il2CppMethodFlags.METHOD_ATTRIBUTE_SPECIAL_NAME, frames, []), // get_videoPlaybackCount
            (PublicMethod, void_, []), // Update
            (Il2CppMethodFlags.METHOD_ATTRIBUTE_PRIVATE | // ProcessOSMainLoopMessagesForTesting
             Il2CppMethodFlags.METHOD_ATTRIBUTE_FAM_AND_ASSEM | Il2CppMethodFlags.METHOD_ATTRIBUTE_STATIC |
             Il2CppMethodFlags.METHOD_ATTRIBUTE_HIDE_BY_SIG, void_, []),
        ];
        // signatures is read at the same index as PlaybackCalls, so adding a call means adding its
        // tuple at the matching position.
        var methods = new IntPtr[PlaybackCalls.Length];
        for (var index = 0; index < methods.Length; index++)
        {
            var (flags, result, parameters) = signatures[index];
            // Index 32 is the first manager method: index 31 goes to Playback and index 32 to
            // Manager.
            methods[index] = (IntPtr)CreateMethod(index < 32 ? Playback : Manager, PlaybackCalls[index].Name, flags, result,
                parameters, entries[index], names);
        }
        // Both ranges slice the same array: [..32] covers indices 0 to 31, and [32..] covers the
        // rest.
        AppendMethods(Playback, methods[..32]);
        AppendMethods(Manager, methods[32..]);
        GC.KeepAlive(noSplitValue);
    }

    /// <summary>
    /// The method a callback's BeginInvoke hands to the native async dispatcher: the donor
    /// Invoke's signature over the adapter's dispatch entry for void or string callbacks.
    /// </summary>
    private IntPtr CreateAsyncDispatch(INativeMethodInfoStruct invoke, AsyncBindings bindings,
        List<NativeMethodParameterReflection.Entry> names)
    {
        // A donor Invoke with exactly one parameter is treated as the string callback; any other
        // count is treated as the void form.
        var message = invoke.ParametersCount == 1;
        unsafe
        {
            // The dispatch method is owned by the donor Invoke's class and takes either the single
            // message argument or none.
            return (IntPtr)CreateMethod((IntPtr)invoke.Class, "Invoke", PublicMethod,
                Il2CppClassPointerStore<Il2CppSystem.Void>.NativeClassPtr, Arguments(message),
                message ? (bindings.DispatchString, bindings.StringInvoker) : (bindings.DispatchVoid, bindings.VoidInvoker), names);
        }
    }

    /// <summary>
    /// A callback delegate nested in owner. Its record and vtable copy the donor's, so it has the
    /// donor's layout and bodies, but it derives from the donor's MulticastDelegate; its
    /// BeginInvoke enters the native begin with the dispatch method after its record.
    /// </summary>
    private unsafe IntPtr CreateCallback(IntPtr owner, string name, CallbackDonor donor, IntPtr begin, IntPtr dispatch,
        List<NativeMethodParameterReflection.Entry> names)
    {
        // The class is derived from the donor to copy its record and vtable, then reparented below
        // to the donor's own parent, so it is a sibling of the donor rather than a subclass.
        var klass = ClassInjector.DeriveClass(donor.Class.Pointer, name, "",
            Il2CppClassAttributes.TYPE_ATTRIBUTE_NESTED_PUBLIC | Il2CppClassAttributes.TYPE_ATTRIBUTE_SEALED, Allocate, String);
        klass->parent = donor.Class.Parent;
        // The hierarchy depth matches the donor's, and the last hierarchy entry becomes the new
        // class; for example, depth 4 writes typeHierarchy[3].
        klass->typeHierarchyDepth = (byte)donor.Class.TypeHierarchyDepth;
        klass->typeHierarchy[klass->typeHierarchyDepth - 1] = (Il2CppClass*)klass;
        klass->declaringType = (Il2CppClass*)owner;
        klass->image = (Il2CppImage*)Image;
        SetClassToken(UnityVersionHandler.Wrap((Il2CppClass*)klass)!);
        var void_ = Il2CppClassPointerStore<Il2CppSystem.Void>.NativeClassPtr;
        var objectClass = Il2CppClassPointerStore<Il2CppSystem.Object>.NativeClassPtr;
        var message = donor.Invoke.ParametersCount == 1;
        // Four methods, in the order constructor, Invoke, BeginInvoke, EndInvoke; the donors array
        // below follows the same order.
        var methods = (Il2CppMethodInfo**)Allocate(4 * IntPtr.Size);
        methods[0] = (Il2CppMethodInfo*)CreateMethod((IntPtr)klass, ".ctor", donor.Constructor.Flags, void_,
            [new VideoParameter("object", objectClass), new VideoParameter("method", Il2CppClassPointerStore<IntPtr>.NativeClassPtr)],
            (donor.Constructor.MethodPointer, donor.Constructor.InvokerMethod), names);
        methods[1] = (Il2CppMethodInfo*)CreateMethod((IntPtr)klass, "Invoke", donor.Invoke.Flags, void_, Arguments(message),
            (donor.Invoke.MethodPointer, donor.Invoke.InvokerMethod), names);
        // BeginInvoke enters begin instead of the donor's body, and its trailing bytes make room
        // for the rest of an AsyncBeginMethod, where Dispatch is written next.
        var beginInvoke = CreateMethod((IntPtr)klass, "BeginInvoke", donor.BeginInvoke.Flags,
            Il2CppClassPointerStore<Il2CppSystem.IAsyncResult>.NativeClassPtr,
            [.. Arguments(message), new VideoParameter("callback", Il2CppClassPointerStore<Il2CppSystem.AsyncCallback>.NativeClassPtr),
                new VideoParameter("object", objectClass)],
            (begin, donor.BeginInvoke.InvokerMethod), names, sizeof(AsyncBeginMethod) - sizeof(NativeMethodInfoStructHandler_29_1.Il2CppMethodInfo_29_1));
        ((AsyncBeginMethod*)beginInvoke)->Dispatch = dispatch;
        methods[2] = (Il2CppMethodInfo*)beginInvoke;
        methods[3] = (Il2CppMethodInfo*)CreateMethod((IntPtr)klass, "EndInvoke", donor.EndInvoke.Flags, void_,
            [new VideoParameter("result", Il2CppClassPointerStore<Il2CppSystem.IAsyncResult>.NativeClassPtr)],
            (donor.EndInvoke.MethodPointer, donor.EndInvoke.InvokerMethod), names);
        var donors = new[] { donor.Constructor, donor.Invoke, donor.BeginInvoke, donor.EndInvoke };
        var vtable = (VirtualInvokeData*)(klass + 1);
        for (var index = 0; index < donors.Length; index++)
        {
            var record = (NativeMethodInfoStructHandler_29_1.Il2CppMethodInfo_29_1*)methods[index];
            // Implementation flags and slot come from the matching donor method, so each slot of
            // the copied vtable points at the new method instead of the donor's.
            record->iflags = ((NativeMethodInfoStructHandler_29_1.Il2CppMethodInfo_29_1*)donors[index].Pointer)->iflags;
            record->slot = donors[index].Slot;
            // A slot of ushort.MaxValue means the method has no vtable entry.
            if (record->slot != ushort.MaxValue)
                vtable[record->slot] = new VirtualInvokeData { methodPtr = record->virtualMethodPointer, method = methods[index] };
        }
        klass->methods = methods;
        klass->method_count = 4;
        return (IntPtr)klass;
    }

    /// <summary>
    /// The method a callback delegate calls on an object of an injected class: the managed
    /// instance method, which takes what the callback's Invoke takes, behind an emitted entry.
    /// Each pair of class and method is built once.
    /// </summary>
    private unsafe INativeMethodInfoStruct? GetCallbackTargetCore(IntPtr callbackClass, MethodInfo managedInvoke, IntPtr targetClass)
    {
        // The cache is keyed by target class and managed method, so a repeated request returns the
        // same record.
        if (callbackTargets.TryGetValue((targetClass, managedInvoke), out var existing)) return existing;
        var parameters = managedInvoke.GetParameters();
        // Only MessageCallback targets record a parameter name, which is the first managed
        // parameter's name; other targets record none.
        var message = callbackClass == MessageCallback;
        var method = UnityVersionHandler.Wrap(ClassInjector.CreateInjectedMethod((Il2CppClass*)targetClass, managedInvoke, null))!;
        if (message)
            callbackTargetParameters.Add(new NativeMethodParameterReflection(
                [new NativeMethodParameterReflection.Entry(method.Pointer, [parameters[0].Name!])]));
        callbackTargets.Add((targetClass, managedInvoke), method);
        return method;
    }

    /// <summary>
    /// String callbacks take one string argument named message; void callbacks take none.
    /// </summary>
    private static VideoParameter[] Arguments(bool message) =>
        message ? [new VideoParameter("message", Il2CppClassPointerStore<string>.NativeClassPtr)] : [];

    /// <summary>
    /// A method of the graph over an adapter entry; the names and defaults of its parameters go
    /// to names.
    /// </summary>
    private unsafe NativeMethodInfoStructHandler_29_1.Il2CppMethodInfo_29_1* CreateMethod(IntPtr owner, string name,
        Il2CppMethodFlags flags, IntPtr result, VideoParameter[] parameters, (IntPtr NativeCall, IntPtr Managed) entry,
        List<NativeMethodParameterReflection.Entry> names, int trailingBytes = 0)
    {
        // By-ref parameters and parameters with attributes get a new parameter type from
        // ParameterType; all others reuse VideoSignature's type for their class.
        var method = ClassInjector.CreateMethod((Il2CppClass*)owner, String(name), flags, (IntPtr)VideoSignature(result),
            Array.ConvertAll(parameters, parameter => parameter.ByRef || parameter.Attributes != ParameterAttributes.None
                ? ClassInjector.ParameterType(parameter.Class, parameter.ByRef, (ushort)parameter.Attributes, Allocate)
                : (IntPtr)VideoSignature(parameter.Class)),
            entry.NativeCall, entry.Managed, 0, Allocate, trailingBytes);
        // Methods without parameters record nothing. Defaults are recorded only when at least one
        // parameter has one, and then as a full array with null for the other parameters.
        if (parameters.Length != 0)
            names.Add(new NativeMethodParameterReflection.Entry((IntPtr)method, Array.ConvertAll(parameters, parameter => parameter.Name),
                parameters.Any(parameter => parameter.DefaultValue != null)
                    ? Array.ConvertAll(parameters, parameter => parameter.DefaultValue!) : null));
        return method;
    }

    /// <summary>Replaces owner's method table with one that adds methods after the existing ones.</summary>
    private unsafe void AppendMethods(IntPtr owner, params IntPtr[] methods)
    {
        var klass = (NativeClassStructHandler_29_1.Il2CppClass_29_1*)owner;
        var count = klass->method_count + methods.Length;
        // checked guards the byte count; for example, 10 existing and 2 new methods on a 64-bit
        // process allocate 96 bytes.
        var table = (IntPtr*)Allocate(checked(count * IntPtr.Size));
        // Existing pointers are copied first, so earlier indices stay the same and the new methods
        // follow in the order given.
        for (var index = 0; index < klass->method_count; index++) table[index] = (IntPtr)klass->methods[index];
        methods.CopyTo(new Span<IntPtr>(table + klass->method_count, methods.Length));
        klass->methods = (Il2CppMethodInfo**)table;
        // The checked cast throws if the total exceeds 65535, the largest value method_count can
        // hold as a ushort.
        klass->method_count = checked((ushort)count);
    }
}

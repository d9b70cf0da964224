/*
 * Creates native IL2CPP class metadata for UIElements EventDebugger record and trace types, and
 * later adds replay iterator classes nested under the native EventDebugger whose native iterator
 * methods run bound managed bodies. The constructor validates platform, versions, a resolver
 * address and the binary's SHA-256, checks each field type's native layout, then creates the
 * classes. Dispose frees tracked allocations in reverse unless Retain has succeeded. PublishReplay
 * needs a retained instance on its original domain and attached thread; BindReplayIterator then
 * stores managed bodies, which static cdecl entry points find by native method pointer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Il2CppInterop.Common;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.FieldInfo;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Type;
using Il2CppInterop.Runtime.Startup;
namespace Il2CppInterop.Runtime.Injection;

internal sealed unsafe partial class NativeEventDebuggerMetadata : IDisposable
{
    /// <summary>
    /// Native handle of the UIElements image; stays zero if construction fails and is reset to zero
    /// by Dispose.
    /// </summary>
    internal nint Image { get; private set; }
    /// <summary>
    /// Class pointers of the created classes. CallTrace, DefaultActionTrace and PathTrace are built
    /// on the Trace class, and Dispose zeroes every one of these properties.
    /// </summary>
    internal nint Record { get; private set; }
    internal nint Trace { get; private set; }
    internal nint CallTrace { get; private set; }
    internal nint DefaultActionTrace { get; private set; }
    internal nint PathTrace { get; private set; }

    const string AssemblyName = "UnityEngine.UIElementsModule.dll";
    const string Namespace = "UnityEngine.UIElements";
    /// <summary>
    /// Ends with '+' so appending a nested name yields its full nested name, e.g.
    /// "UnityEngine.UIElements.EventDebugger+&lt;ReplayEvents&gt;d__32", the form
    /// RequireReplayClass compares against.
    /// </summary>
    const string ReplayOwnerName = Namespace + ".EventDebugger+";
    /// <summary>
    /// PublishReplay refuses to run if EventDebugger already has a nested type with this name, the
    /// DoReplay name or the display class name, and uses all four names for the classes it creates.
    /// </summary>
    const string ReplayName = "<ReplayEvents>d__32";
    const string ReplayDoName = "<DoReplayEvents>d__34";
    const string ReplayDisplayName = "<>c__DisplayClass34_0";
    const string ReplayAwaitName = "<<DoReplayEvents>g__AwaitForNextEvent|1>d";

    /// <summary>
    /// Captured once; Retain and RequireReplayContext compare it by reference with the current
    /// Il2CppInteropRuntime.Instance to detect a replaced runtime.
    /// </summary>
    readonly Il2CppInteropRuntime runtime;
    /// <summary>
    /// Domain seen at construction; later calls refuse to work if il2cpp_domain_get returns a
    /// different handle.
    /// </summary>
    readonly nint domain;
    /// <summary>
    /// Every block from Allocate is added here, and Dispose frees them in reverse order of
    /// allocation.
    /// </summary>
    readonly List<nint> allocations = new(128);
    /// <summary>
    /// Keys that Dispose removes from InjectorHelpers.s_InjectedClasses before freeing memory.
    /// </summary>
    readonly List<long> tokens = new(5);
    /// <summary>
    /// Slots indexed by iterator phase as BindReplayIterator maps them: 0 for the await class, 1
    /// for DoReplay, 2 for Replay. The array also serves as the lock for binding.
    /// </summary>
    readonly ReplayDispatch[] replayDispatches = new ReplayDispatch[3];
    /// <summary>
    /// First PublishReplay failure; later PublishReplay and RequireReplayClass calls rethrow it
    /// with its original stack instead of retrying.
    /// </summary>
    ExceptionDispatchInfo? replayFailure;
    /// <summary>
    /// These four class pointers are assigned only inside a successful publish, before
    /// replayPublished becomes 1.
    /// </summary>
    nint replay;
    nint doReplay;
    nint replayDisplay;
    nint replayAwait;
    /// <summary>
    /// 0 or 1; written with Volatile.Write after the four pointers so a reader that sees 1 through
    /// ReplayPublished also sees the pointers.
    /// </summary>
    int replayPublished;
    /// <summary>
    /// Assembly of the first bound wrapper; every later binding must come from the same assembly.
    /// </summary>
    Assembly? replayWrapperAssembly;
    /// <summary>
    /// Once true it is never cleared here, and it makes Dispose return without freeing anything.
    /// </summary>
    bool retained;
    bool disposed;

    internal NativeEventDebuggerMetadata()
    {
        // The native job retention taken here is released in the finally block, so it covers only
        // the construction work.
        runtime = Il2CppInteropRuntime.Instance;
        domain = IL2CPP.il2cpp_domain_get();
        runtime.RetainNativeJob();
        try
        {
            // Runs before any metadata is read so that the struct casts and fixed layouts used
            // below apply to this build.
            ValidateEnvironment();
            Image = IL2CPP.GetIl2CppImage(AssemblyName);
            if (Image == nint.Zero)
                throw new NotSupportedException(
                    "The native Unity UIElements image is unavailable.");
            // Preparation only adds classes: if any of the five names already exists natively in
            // the module, the constructor throws instead of shadowing it.
            foreach (string name in new[]
            {
                "EventDebuggerEventRecord", "EventDebuggerTrace",
                "EventDebuggerCallTrace", "EventDebuggerDefaultActionTrace",
                "EventDebuggerPathTrace"
            })
                if (IL2CPP.GetIl2CppClass(AssemblyName, Namespace, name) != nint.Zero)
                    throw new NotSupportedException(
                        "EventDebugger preparation cannot replace an existing native class: " +
                        name);

            // Each Require call returns a FieldType holding class pointer, byte size and
            // alignment; references are nint.Size bytes, value types carry their exact native
            // size.
            INativeClassStruct objectType = RequireObjectBase();
            FieldType stringType = RequireReference(
                Il2CppClassPointerStore<string>.NativeClassPtr,
                Il2CppTypeEnum.IL2CPP_TYPE_STRING);
            // Size and alignment are passed explicitly, e.g. bool must report a value size of 1,
            // alignment 1 and a boxed instance size of 16 + 1 = 17.
            FieldType boolType = RequireValue(
                Il2CppClassPointerStore<bool>.NativeClassPtr,
                Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN, 1, 1);
            FieldType charType = RequireValue(
                Il2CppClassPointerStore<char>.NativeClassPtr,
                Il2CppTypeEnum.IL2CPP_TYPE_CHAR, 2, 2);
            FieldType intType = RequireValue(
                Il2CppClassPointerStore<int>.NativeClassPtr,
                Il2CppTypeEnum.IL2CPP_TYPE_I4, 4, 4);
            FieldType longType = RequireValue(
                Il2CppClassPointerStore<long>.NativeClassPtr,
                Il2CppTypeEnum.IL2CPP_TYPE_I8, 8, 8);
            FieldType ulongType = RequireValue(
                Il2CppClassPointerStore<ulong>.NativeClassPtr,
                Il2CppTypeEnum.IL2CPP_TYPE_U8, 8, 8);
            // IEventHandler must be an interface, so the interface flag is passed as true.
            FieldType handlerType = RequireReference(
                IL2CPP.GetIl2CppClass(AssemblyName, Namespace, "IEventHandler"),
                Il2CppTypeEnum.IL2CPP_TYPE_CLASS, true);
            FieldType pathsType = RequireReference(
                IL2CPP.GetIl2CppClass(AssemblyName, Namespace, "PropagationPaths"));
            // The list type is taken from EventBase's own skipElements field, so the new record
            // uses the identical closed List type.
            FieldType skipType = RequireSkipElements(handlerType.Class);
            // Every enum here must be a 4-byte value type whose base type is the same Int32 class
            // just validated.
            FieldType phaseType = RequireEnum(
                IL2CPP.GetIl2CppClass(AssemblyName, Namespace, "PropagationPhase"),
                intType.Class);
            FieldType deviceType = RequireEnum(
                IL2CPP.GetIl2CppClass(AssemblyName, Namespace, "NavigationDeviceType"),
                intType.Class);
            FieldType moveType = RequireReference(
                IL2CPP.GetIl2CppClass(AssemblyName, Namespace, "NavigationMoveEvent"));
            FieldType directionType = RequireEnum(
                IL2CPP.GetIl2CppNestedType(moveType.Class, "Direction"),
                intType.Class);
            FieldType modifierType = RequireEnum(
                IL2CPP.GetIl2CppClass(
                    "UnityEngine.IMGUIModule.dll", "UnityEngine", "EventModifiers"),
                intType.Class);
            FieldType keyType = RequireEnum(
                IL2CPP.GetIl2CppClass(
                    "UnityEngine.CoreModule.dll", "UnityEngine", "KeyCode"),
                intType.Class);
            // Vector2 must be 8 bytes and Vector3 12 bytes, both 4-aligned with float components.
            FieldType vector2 = RequireVector("Vector2", 2);
            FieldType vector3 = RequireVector("Vector3", 3);
            // Called only after every dependency has passed validation and before the first
            // CreateClass call.
            InjectorHelpers.Setup();
            InjectorHelpers.EnablePreparedTypeHandleResolution();

            // The record is the only class created with the serializable flag set; its fields go
            // to CreateClass in the order listed.
            INativeClassStruct record = CreateClass(
                "EventDebuggerEventRecord", objectType, true,
                new Field("<eventBaseName>k__BackingField", stringType),
                new Field("<eventTypeId>k__BackingField", longType),
                new Field("<eventId>k__BackingField", ulongType),
                new Field("<triggerEventId>k__BackingField", ulongType),
                new Field("<timestamp>k__BackingField", longType),
                new Field("<target>k__BackingField", handlerType),
                new Field("<skipElements>k__BackingField", skipType),
                new Field("<hasUnderlyingPhysicalEvent>k__BackingField", boolType),
                new Field("<isPropagationStopped>k__BackingField", boolType),
                new Field("<isImmediatePropagationStopped>k__BackingField", boolType),
                new Field("<isDefaultPrevented>k__BackingField", boolType),
                new Field("<propagationPhase>k__BackingField", phaseType),
                new Field("<currentTarget>k__BackingField", handlerType),
                new Field("<dispatch>k__BackingField", boolType),
                new Field("<originalMousePosition>k__BackingField", vector2),
                new Field("<modifiers>k__BackingField", modifierType),
                new Field("<mousePosition>k__BackingField", vector2),
                new Field("<clickCount>k__BackingField", intType),
                new Field("<button>k__BackingField", intType),
                new Field("<pressedButtons>k__BackingField", intType),
                new Field("<delta>k__BackingField", vector3),
                new Field("<character>k__BackingField", charType),
                new Field("<keyCode>k__BackingField", keyType),
                new Field("<commandName>k__BackingField", stringType),
                new Field("<deviceType>k__BackingField", deviceType),
                new Field("<navigationDirection>k__BackingField", directionType));
            // Record must exist before the trace class, because the trace's eventBase field type
            // is RequireReference(Record), which also re-validates the new class.
            Record = record.Pointer;
            // The trace structure, not just its pointer, is kept because the three subclasses
            // below pass it as their parent.
            INativeClassStruct trace = CreateClass(
                "EventDebuggerTrace", objectType, false,
                new Field("<eventBase>k__BackingField", RequireReference(Record),
                    Attr | FieldAttributes.InitOnly),
                new Field("<focusedElement>k__BackingField", handlerType,
                    Attr | FieldAttributes.InitOnly),
                new Field("<mouseCapture>k__BackingField", handlerType,
                    Attr | FieldAttributes.InitOnly),
                new Field("<duration>k__BackingField", longType));
            Trace = trace.Pointer;
            CallTrace = CreateClass(
                "EventDebuggerCallTrace", trace, false,
                new Field("<callbackHashCode>k__BackingField", intType,
                    Attr | FieldAttributes.InitOnly),
                new Field("<callbackName>k__BackingField", stringType,
                    Attr | FieldAttributes.InitOnly),
                new Field("<propagationHasStopped>k__BackingField", boolType,
                    Attr | FieldAttributes.InitOnly),
                new Field("<immediatePropagationHasStopped>k__BackingField", boolType,
                    Attr | FieldAttributes.InitOnly),
                new Field("<defaultHasBeenPrevented>k__BackingField", boolType,
                    Attr | FieldAttributes.InitOnly)).Pointer;
            DefaultActionTrace = CreateClass(
                "EventDebuggerDefaultActionTrace", trace, false,
                new Field("<phase>k__BackingField", phaseType,
                    Attr | FieldAttributes.InitOnly)).Pointer;
            PathTrace = CreateClass(
                "EventDebuggerPathTrace", trace, false,
                new Field("<paths>k__BackingField", pathsType,
                    Attr | FieldAttributes.InitOnly)).Pointer;
        }
        catch
        {
            // retained is still false here, so Dispose unregisters tokens and frees whatever was
            // allocated before the failure; the bare throw keeps the original exception.
            Dispose();
            throw;
        }
        finally
        {
            // Runs on success and on failure, balancing the RetainNativeJob call at the start.
            runtime.ReleaseNativeJob();
        }
    }

    /// <summary>
    /// Throws unless the process matches one exact platform, Unity version, set of struct handlers,
    /// resolver address and GameAssembly file content.
    /// </summary>
    void ValidateEnvironment()
    {
        // The later casts to Il2CppClass_29_1 and the fixed field offsets rely on these exact
        // handler types and the 16-byte object header.
        if (!OperatingSystem.IsWindows() ||
            RuntimeInformation.ProcessArchitecture != Architecture.X64 ||
            runtime.UnityVersion != new Version(2022, 2, 16) ||
            sizeof(Il2CppObject) != 16 ||
            UnityVersionHandler.classStructHandler is not
                NativeClassStructHandler_29_1 ||
            UnityVersionHandler.fieldInfoStructHandler is not
                NativeFieldInfoStructHandler_24_0 ||
            UnityVersionHandler.methodInfoStructHandler is not
                NativeMethodInfoStructHandler_29_1 ||
            UnityVersionHandler.typeStructHandler is not
                NativeTypeStructHandler_27_0)
            throw new PlatformNotSupportedException(
                "EventDebugger declarations require Windows x64 Unity 2022.2.16 metadata.");
        // Metadata calls need a live domain and a thread attached to it; either handle being zero
        // throws.
        if (domain == nint.Zero || IL2CPP.il2cpp_thread_current() == nint.Zero)
            throw new InvalidOperationException(
                "EventDebugger metadata preparation requires an attached live-domain thread.");
        ProcessModule implementation = InjectorHelpers.Il2CppModule;
        // The ClassInit delegate's function pointer must equal the module base plus a fixed
        // offset, otherwise the class initializer in use is not the one this code expects.
        if (InjectorHelpers.ClassInit == null ||
            Marshal.GetFunctionPointerForDelegate(InjectorHelpers.ClassInit) !=
                implementation.BaseAddress + 0x508B80)
            throw new InvalidOperationException(
                "EventDebugger preparation requires the matched Class::Init resolver.");
        // Hashes the GameAssembly file on disk; a missing path throws before any file access.
        string? image = implementation.FileName;
        if (string.IsNullOrEmpty(image))
            throw new NotSupportedException(
                "The loaded GameAssembly has no file identity.");
        using FileStream stream = File.OpenRead(image);
        using SHA256 sha = SHA256.Create();
        // Convert.ToHexString yields uppercase hex, matching the uppercase constant, so any change
        // in file bytes produces a mismatch and throws.
        if (Convert.ToHexString(sha.ComputeHash(stream)) !=
            "9BEED2673A205A07F9CB00A6911CA7B3372F74F98F8AA05D90A021423980AA9B")
            throw new NotSupportedException(
                "GameAssembly differs from the inspected EventDebugger metadata contract.");
    }

    /// <summary>
    /// Confirms native System.Object is a plain root class, since every created class uses it as
    /// the base or root of its chain.
    /// </summary>
    static INativeClassStruct RequireObjectBase()
    {
        INativeClassStruct type = RequireClass(
            Il2CppClassPointerStore<Il2CppSystem.Object>.NativeClassPtr);
        NativeClassStructHandler_29_1.Il2CppClass_29_1* native =
            (NativeClassStructHandler_29_1.Il2CppClass_29_1*)type.Pointer;
        // Requires a class that is neither a value type, enum, generic nor finalizable, not an
        // interface or sealed, with no parent, exactly the 16-byte header as size, no interfaces,
        // depth 1 with itself as the only hierarchy entry, an initialized non-empty vtable, no
        // references, and pointer-sized minimum alignment.
        if (type.ValueType || type.EnumType || type.IsGeneric || type.HasFinalize ||
            (type.Flags & (Il2CppClassAttributes.TYPE_ATTRIBUTE_CLASS_SEMANTIC_MASK |
                Il2CppClassAttributes.TYPE_ATTRIBUTE_SEALED)) != 0 ||
            type.Parent != null || type.InstanceSize != (uint)sizeof(Il2CppObject) ||
            type.ActualSize != (uint)sizeof(Il2CppObject) ||
            type.InterfaceCount != 0 || type.InterfaceOffsetsCount != 0 ||
            type.TypeHierarchyDepth != 1 || type.TypeHierarchy == null ||
            *(nint*)type.TypeHierarchy != (nint)type.ClassPointer || !type.IsVtableInitialized ||
            type.VtableCount == 0 || type.VTable == nint.Zero ||
            IL2CPP.il2cpp_class_has_references(type.Pointer) ||
            native->minimumAlignment != nint.Size)
            throw new NotSupportedException(
                "System.Object differs from the inspected EventDebugger inheritance contract.");
        return type;
    }

    /// <summary>
    /// Resolves a class pointer into an initialized structure; a zero pointer throws because every
    /// caller passes a lookup result that may be missing.
    /// </summary>
    static INativeClassStruct RequireClass(nint pointer)
    {
        if (pointer == nint.Zero)
            throw new NotSupportedException(
                "A required native EventDebugger field or base class is unavailable.");
        // Initialization runs before wrapping so the initialized and size flags read next reflect
        // the finished class.
        InjectorHelpers.InitializeClass((Il2CppClass*)pointer);
        INativeClassStruct type = UnityVersionHandler.Wrap((Il2CppClass*)pointer) ??
            throw new NotSupportedException(
                "A required native EventDebugger class has no metadata.");
        INativeTypeStruct? byValue = type.ByValArg;
        // The by-value type must be neither byref nor pinned and must map back to this exact
        // class, so a class whose type record points elsewhere is refused.
        if (!type.InitializedAndNoError || !type.SizeInited || byValue == null ||
            byValue.ByRef || byValue.Pinned ||
            IL2CPP.il2cpp_class_from_type((nint)byValue.TypePointer) != pointer)
            throw new NotSupportedException(
                "A native EventDebugger dependency has an incompatible class signature: " +
                IL2CPP.il2cpp_class_get_name_(pointer));
        return type;
    }

    /// <summary>
    /// Accepts a reference class whose by-value type enum equals the expected one; a match returns
    /// size and alignment of nint.Size, which is 8 on the x64 target.
    /// </summary>
    static FieldType RequireReference(
        nint pointer,
        Il2CppTypeEnum type = Il2CppTypeEnum.IL2CPP_TYPE_CLASS,
        bool isInterface = false)
    {
        INativeClassStruct details = RequireClass(pointer);
        INativeTypeStruct? byValue = details.ByValArg;
        // il2cpp_class_is_inflated must be true exactly when GENERICINST is expected, and a
        // nonzero class semantic mask (interface) must equal isInterface; the comparison parses as
        // ((Flags & mask) != 0) == isInterface.
        if (!details.ValueType && !details.EnumType && !details.IsGeneric &&
            byValue?.Type == type && IL2CPP.il2cpp_class_is_inflated(pointer) ==
                (type == Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST) &&
            (details.Flags & Il2CppClassAttributes.TYPE_ATTRIBUTE_CLASS_SEMANTIC_MASK) != 0 ==
                isInterface)
            return new FieldType(pointer, nint.Size, nint.Size);
        throw new NotSupportedException(
            "A native EventDebugger reference field has an incompatible type: " +
            IL2CPP.il2cpp_class_get_name_(pointer));
    }

    /// <summary>
    /// Accepts a sealed, non-generic, non-inflated value type without references whose native sizes
    /// match the arguments.
    /// </summary>
    static FieldType RequireValue(
        nint pointer,
        Il2CppTypeEnum type,
        int size,
        int alignment,
        bool isEnum = false)
    {
        INativeClassStruct details = RequireClass(pointer);
        uint nativeAlignment = 0;
        INativeTypeStruct? byValue = details.ByValArg;
        // For int this means value size 4 with alignment 4, array element size 4 and boxed
        // instance size 16 + 4 = 20; any mismatch throws.
        if (details.ValueType && details.EnumType == isEnum && !details.IsGeneric &&
            !details.HasFinalize && byValue?.Type == type &&
            !IL2CPP.il2cpp_class_is_inflated(pointer) &&
            (details.Flags & Il2CppClassAttributes.TYPE_ATTRIBUTE_SEALED) != 0 &&
            !IL2CPP.il2cpp_class_has_references(pointer) &&
            IL2CPP.il2cpp_class_value_size(pointer, ref nativeAlignment) == size &&
            nativeAlignment == (uint)alignment &&
            IL2CPP.il2cpp_class_array_element_size(pointer) == size &&
            details.InstanceSize == (uint)sizeof(Il2CppObject) + (uint)size)
            return new FieldType(pointer, size, alignment);
        throw new NotSupportedException(
            "A native EventDebugger value field has an incompatible layout: " +
            IL2CPP.il2cpp_class_get_name_(pointer));
    }

    /// <summary>
    /// Validates an enum as a 4-byte, 4-aligned value type with the enum flag set, then checks its
    /// underlying type.
    /// </summary>
    static FieldType RequireEnum(nint pointer, nint integer)
    {
        FieldType result = RequireValue(
            pointer, Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE, 4, 4, true);
        // The base type must exist, must not be byref, and must resolve to the exact Int32 class
        // pointer passed in.
        nint underlying = IL2CPP.il2cpp_class_enum_basetype(pointer);
        if (underlying == nint.Zero ||
            IL2CPP.il2cpp_type_is_byref(underlying) ||
            IL2CPP.il2cpp_class_from_type(underlying) != integer)
            throw new NotSupportedException(
                "A native EventDebugger enum does not use Int32 storage.");
        return result;
    }

    /// <summary>
    /// Looks up a UnityEngine vector in the core module and requires components * 4 bytes; checked
    /// makes an overflowing count throw.
    /// </summary>
    static FieldType RequireVector(string name, int components)
    {
        nint pointer = IL2CPP.GetIl2CppClass(
            "UnityEngine.CoreModule.dll", "UnityEngine", name);
        FieldType result = RequireValue(
            pointer, Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE, checked(components * 4), 4);
        // Float is validated again so its class pointer can be used as the expected type of each
        // component.
        FieldType single = RequireValue(
            Il2CppClassPointerStore<float>.NativeClassPtr,
            Il2CppTypeEnum.IL2CPP_TYPE_R4, 4, 4);
        INativeClassStruct type = UnityVersionHandler.Wrap((Il2CppClass*)pointer) ??
            throw new NotSupportedException("A native EventDebugger vector class has no metadata.");
        // Only sequential layout is accepted, so field offsets follow declaration order.
        if ((type.Flags & Il2CppClassAttributes.TYPE_ATTRIBUTE_LAYOUT_MASK) !=
                Il2CppClassAttributes.TYPE_ATTRIBUTE_SEQUENTIAL_LAYOUT)
            throw new NotSupportedException(
                "A native EventDebugger vector does not use sequential layout.");
        // A count of 2 checks x and y at 0x00 and 0x04 in 8 bytes; any other count is checked
        // against x, y and z at 0x00, 0x04 and 0x08 in 12 bytes.
        if (components == 2)
            NativeJobBindings.ValidateLayout(
                pointer, 0x08, 4,
                ("x", 0x00, single.Class),
                ("y", 0x04, single.Class));
        else
            NativeJobBindings.ValidateLayout(
                pointer, 0x0C, 4,
                ("x", 0x00, single.Class),
                ("y", 0x04, single.Class),
                ("z", 0x08, single.Class));
        return result;
    }

    /// <summary>
    /// Derives the skipElements type from native EventBase and proves it is the core library's List
    /// closed over the given handler class.
    /// </summary>
    static FieldType RequireSkipElements(nint handler)
    {
        FieldType baseType = RequireReference(
            IL2CPP.GetIl2CppClass(AssemblyName, Namespace, "EventBase"));
        nint field = IL2CPP.il2cpp_class_get_field_from_name(
            baseType.Class, "<skipElements>k__BackingField");
        if (field == nint.Zero)
            throw new NotSupportedException(
                "Native EventBase has no skipElements field to supply the handler list identity.");
        INativeFieldInfoStruct info = UnityVersionHandler.Wrap(
            (Il2CppFieldInfo*)field) ??
            throw new NotSupportedException("Native EventBase.skipElements has no field metadata.");
        INativeTypeStruct? byValue = UnityVersionHandler.Wrap(info.Type);
        // The field must be declared on EventBase itself, be a non-byref, non-pinned reference
        // generic instance with this exact attribute word, and sit pointer-aligned after the
        // 16-byte header with its 8 bytes inside the instance; e.g. offset 0x40 needs an instance
        // size of at least 0x48.
        if ((nint)info.Parent != baseType.Class || byValue == null || byValue.ByRef ||
            byValue.Pinned ||
            byValue.ValueType || byValue.Type != Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST ||
            byValue.Attrs != 0x21 || info.Offset < sizeof(Il2CppObject) ||
            info.Offset % nint.Size != 0 ||
            checked((long)info.Offset + nint.Size) > IL2CPP.il2cpp_class_instance_size(baseType.Class))
            throw new NotSupportedException(
                "Native EventBase.skipElements differs from the inspected reference field contract.");
        // The field's class must itself pass the reference check as an inflated generic instance.
        FieldType result = RequireReference(
            IL2CPP.il2cpp_class_from_type((nint)info.Type),
            Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST);
        nint list = IL2CPP.il2cpp_class_from_name(
            IL2CPP.il2cpp_get_corlib(), "System.Collections.Generic", "List`1");
        // Both the List`1 definition and the field's class must come from the native core library
        // image.
        if (list == nint.Zero ||
            IL2CPP.il2cpp_class_get_image(result.Class) != IL2CPP.il2cpp_get_corlib())
            throw new NotSupportedException(
                "Native EventBase.skipElements does not use the native core library's List type.");
        Il2CppSystem.Type type = Il2CppType.TypeFromPointer(result.Class);
        Il2CppSystem.Type? definition = type.GetGenericTypeDefinition();
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Il2CppSystem.Type>? arguments =
            type.GetGenericArguments();
        try
        {
            // Goes through the managed reflection wrappers to confirm a closed type with one
            // argument whose definition is the core List`1 class.
            if (type.ContainsGenericParameters || definition == null ||
                arguments == null || arguments.Length != 1 ||
                IL2CPP.il2cpp_class_from_system_type(definition.Pointer) != list)
                throw new NotSupportedException(
                    "Native EventBase.skipElements does not use a closed List<T> identity.");
            Il2CppSystem.Type? argument = arguments[0];
            try
            {
                // The single type argument must be closed and resolve to the handler class passed
                // in, i.e. the validated IEventHandler.
                if (argument == null || argument.ContainsGenericParameters ||
                    IL2CPP.il2cpp_class_from_system_type(argument.Pointer) != handler)
                    throw new NotSupportedException(
                        "Native EventBase.skipElements does not contain IEventHandler references.");
            }
            finally
            {
                // Keeps the argument wrapper alive until its native pointer has been compared.
                GC.KeepAlive(argument);
            }
        }
        finally
        {
            // The wrappers stay reachable until every comparison using their native pointers has
            // finished.
            GC.KeepAlive(arguments);
            GC.KeepAlive(definition);
            GC.KeepAlive(type);
        }
        return result;
    }

    /// <summary>
    /// Class pointer plus the byte size and alignment that a field of this type occupies.
    /// </summary>
    readonly record struct FieldType(nint Class, int Size, int Alignment);

    /// <summary>
    /// Field attributes default to private; trace fields pass InitOnly on top of that.
    /// </summary>
    readonly record struct Field(
        string Name,
        FieldType Type,
        FieldAttributes Attributes = FieldAttributes.Private);

    const FieldAttributes Attr = FieldAttributes.Private;
    /// <summary>
    /// Forwards with 0 and nint.Zero for the last two arguments, whereas PublishReplay passes an
    /// owner class pointer last and 0 or 5 before it.
    /// </summary>
    INativeClassStruct CreateClass(
        string name,
        INativeClassStruct parent,
        bool serializable,
        params Field[] fields) =>
        CreateClass(name, parent, serializable, fields, 0, nint.Zero);

    /// <summary>
    /// Rounds up to a multiple of alignment, e.g. Align(17, 8) = (17 + 7) / 8 * 8 = 24 and
    /// Align(16, 8) = 16; alignment must be positive, and checked makes overflow throw.
    /// </summary>
    static int Align(int offset, int alignment) =>
        checked((offset + alignment - 1) / alignment * alignment);

    /// <summary>
    /// Makes the metadata permanent: after success, Dispose no longer frees it, and the native job
    /// retention taken here is never released.
    /// </summary>
    internal void Retain()
    {
        if (disposed)
            throw new ObjectDisposedException(nameof(NativeEventDebuggerMetadata));
        // Repeated calls return without taking another retention.
        if (retained)
            return;
        runtime.RetainNativeJob();
        try
        {
            // Retention is allowed only for the same runtime instance and domain, on an attached
            // thread.
            if (!ReferenceEquals(
                    runtime, Il2CppInteropRuntime.Instance) ||
                domain != IL2CPP.il2cpp_domain_get() ||
                IL2CPP.il2cpp_thread_current() == nint.Zero)
                throw new InvalidOperationException(
                    "EventDebugger metadata must retain its original attached native domain.");
            retained = true;
        }
        catch
        {
            // Failure releases the retention just taken, leaving the instance disposable.
            runtime.ReleaseNativeJob();
            throw;
        }
    }

    /// <summary>
    /// Does nothing once disposed or retained; otherwise it unregisters, clears the pointers and
    /// frees memory in that order.
    /// </summary>
    public void Dispose()
    {
        if (disposed || retained)
            return;
        disposed = true;
        // Tokens are removed before the memory they may refer to is freed.
        foreach (long token in tokens)
            InjectorHelpers.s_InjectedClasses.TryRemove(token, out _);
        tokens.Clear();
        PathTrace = DefaultActionTrace = CallTrace = Trace = Record = Image = nint.Zero;
        // Frees in reverse so blocks are released opposite to the order they were allocated.
        for (int index = allocations.Count - 1; index >= 0; index--)
            Marshal.FreeHGlobal(allocations[index]);
        allocations.Clear();
    }

    /// <summary>
    /// Records a native block so Dispose frees it; if the list cannot grow, the block is freed here
    /// before rethrowing so nothing leaks.
    /// </summary>
    void Track(nint pointer)
    {
        try { allocations.Add(pointer); }
        catch
        {
            Marshal.FreeHGlobal(pointer);
            throw;
        }
    }

    /// <summary>
    /// Returns a zero-filled native block of size bytes; tracking happens before clearing so the
    /// block is owned as soon as it exists.
    /// </summary>
    nint Allocate(int size)
    {
        nint result = Marshal.AllocHGlobal(size);
        Track(result);
        new Span<byte>((void*)result, size).Clear();
        return result;
    }

    /// <summary>
    /// Copies value as UTF-8 into a block one byte longer than its bytes; since Allocate
    /// zero-fills, that last byte is the terminator, e.g. "ab" gives 3 bytes.
    /// </summary>
    nint String(string value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        nint result = Allocate(checked(bytes.Length + 1));
        Marshal.Copy(bytes, 0, result, bytes.Length);
        return result;
    }

    /// <summary>
    /// Volatile read pairs with the Volatile.Write at the end of a successful publish.
    /// </summary>
    internal bool ReplayPublished => Volatile.Read(ref replayPublished) != 0;

    /// <summary>
    /// Maps a full nested name to its published native class; unknown names throw
    /// ArgumentException.
    /// </summary>
    internal nint RequireReplayClass(string fullName)
    {
        if (!ReplayPublished)
        {
            // A captured publish failure is rethrown in preference to the generic not-published
            // message.
            replayFailure?.Throw();
            throw new InvalidOperationException(
                "Native EventDebugger replay was not published during bootstrap.");
        }
        // The await class is matched under the display class name, e.g.
        // "UnityEngine.UIElements.EventDebugger+<>c__DisplayClass34_0+<<DoReplayEvents>g__AwaitForNextEvent|1>d".
        return fullName == ReplayOwnerName + ReplayName ? replay :
            fullName == ReplayOwnerName + ReplayDoName ? doReplay :
            fullName == ReplayOwnerName + ReplayDisplayName ? replayDisplay :
            fullName == ReplayOwnerName + ReplayDisplayName + "+" + ReplayAwaitName ? replayAwait :
            throw new ArgumentException(
                "The type is not part of the native EventDebugger graph.", nameof(fullName));
    }

    /// <summary>
    /// Builds the replay classes and splices them into native EventDebugger's nested type list;
    /// succeeds at most once, and any failure is stored and rethrown on later calls.
    /// </summary>
    internal void PublishReplay(Action requireWindow)
    {
        if (ReplayPublished) return;
        replayFailure?.Throw();
        // Requires Retain first, because the new classes reference Record and must outlive this
        // instance.
        if (!retained || disposed || domain != IL2CPP.il2cpp_domain_get() ||
            IL2CPP.il2cpp_thread_current() == nint.Zero)
            throw new InvalidOperationException(
                "Replay requires the retained trace graph and its attached native domain.");
        try
        {
            // Called again right before mutation, so the caller's condition is checked both before
            // the work and just before the swap.
            requireWindow();
            INativeClassStruct objectType = RequireObjectBase();
            FieldType owner = RequireReference(IL2CPP.GetIl2CppClass(
                AssemblyName, Namespace, "EventDebugger"));
            List<nint> preservedNested = new();
            nint iterator = nint.Zero;
            // Walks EventDebugger's nested types through the native iterator, refusing names that
            // would collide with the classes about to be created.
            nint nested = IL2CPP.il2cpp_class_get_nested_types(owner.Class, ref iterator);
            while (nested != nint.Zero)
            {
                string nestedName = IL2CPP.il2cpp_class_get_name_(nested);
                if (nestedName == ReplayName || nestedName == ReplayDoName ||
                        nestedName == ReplayDisplayName)
                    throw new NotSupportedException(
                        "Replay cannot replace an existing native nested type: " + nestedName);
                preservedNested.Add(nested);
                nested = IL2CPP.il2cpp_class_get_nested_types(owner.Class, ref iterator);
            }
            NativeClassStructHandler_29_1.Il2CppClass_29_1* ownerNative =
                (NativeClassStructHandler_29_1.Il2CppClass_29_1*)owner.Class;
            Il2CppClass** originalNested = ownerNative->nestedTypes;
            ushort originalCount = ownerNative->nested_type_count;
            // The raw array and count must agree with the iterator's view, in the same order,
            // since the published array copies the raw entries directly.
            if (originalCount != preservedNested.Count ||
                (originalCount > 0 && originalNested == null))
                throw new NotSupportedException(
                    "Native EventDebugger nesting metadata is inconsistent.");
            for (int index = 0; index < preservedNested.Count; index++)
                if (*(nint*)(originalNested + index) != preservedNested[index])
                    throw new NotSupportedException(
                        "Native EventDebugger nesting order is inconsistent.");
            FieldType intType = RequireValue(
                Il2CppClassPointerStore<int>.NativeClassPtr,
                Il2CppTypeEnum.IL2CPP_TYPE_I4, 4, 4);
            FieldType longType = RequireValue(
                Il2CppClassPointerStore<long>.NativeClassPtr,
                Il2CppTypeEnum.IL2CPP_TYPE_I8, 8, 8);
            FieldType floatType = RequireValue(
                Il2CppClassPointerStore<float>.NativeClassPtr,
                Il2CppTypeEnum.IL2CPP_TYPE_R4, 4, 4);
            FieldType objectReference = RequireReference(
                objectType.Pointer, Il2CppTypeEnum.IL2CPP_TYPE_OBJECT);
            FieldType recordReference = RequireReference(Record);
            // Validates the closed generic types the replay fields use: List of records,
            // IEnumerable of records as an interface, and Action of two Int32.
            FieldType generic = RequireReplayGeneric(
                "System.Collections.Generic.List`1", false, Record);
            FieldType listGeneric = RequireReplayGeneric(
                "System.Collections.Generic.IEnumerable`1", true, Record);
            FieldType actionGeneric = RequireReplayGeneric(
                "System.Action`2", false, intType.Class, intType.Class);
            FieldType enumerator = RequireReference(IL2CPP.GetIl2CppClass(
                "mscorlib.dll", "System.Collections", "IEnumerator"),
                Il2CppTypeEnum.IL2CPP_TYPE_CLASS, true);
            FieldType eventBase = RequireReference(IL2CPP.GetIl2CppClass(
                "UnityEngine.IMGUIModule.dll", "UnityEngine", "Event"));
            // The display class is nested under EventDebugger; its FieldType is needed below
            // because the await and DoReplay classes point to it.
            INativeClassStruct displayType = CreateClass(
                ReplayDisplayName, objectType, false,
                new[]
                {
                    new Field("sortedEvents", generic, FieldAttributes.Public),
                    new Field("<>4__this", owner, FieldAttributes.Public)
                },
                0, owner.Class);
            FieldType display = RequireReference(displayType.Pointer);
            // The await class passes the display class as its last argument, matching the
            // display-class-nested name RequireReplayClass returns for it.
            INativeClassStruct awaitType = CreateClass(
                ReplayAwaitName, objectType, false,
                new[]
                {
                    new Field("<>1__state", intType, Attr),
                    new Field("<>2__current", objectReference, Attr),
                    new Field("currentIndex", intType, FieldAttributes.Public),
                    new Field("<>4__this", display, FieldAttributes.Public),
                    new Field("<deltaTimestampMs>5__1", longType, Attr),
                    new Field("<timeMs>5__2", floatType, Attr),
                    new Field("<time>5__3", longType, Attr),
                    new Field("<delta>5__4", longType, Attr)
                },
                5, displayType.Pointer);
            INativeClassStruct innerType = CreateClass(
                ReplayDoName, objectType, false,
                new[]
                {
                    new Field("<>1__state", intType, Attr),
                    new Field("<>2__current", objectReference, Attr),
                    new Field("eventBases", listGeneric, FieldAttributes.Public),
                    new Field("refreshList", actionGeneric, FieldAttributes.Public),
                    new Field("<>4__this", owner, FieldAttributes.Public),
                    new Field("<>8__1", display, Attr),
                    new Field("<sortedEventsCount>5__2", intType, Attr),
                    new Field("<i>5__3", intType, Attr),
                    new Field("<eventBase>5__4", recordReference, Attr),
                    new Field("<newEvent>5__5", eventBase, Attr),
                    new Field("<await>5__6", enumerator, Attr),
                    new Field("<awaitSkipped>5__7", enumerator, Attr),
                    new Field("<awaitSkipped>5__8", enumerator, Attr)
                },
                5, owner.Class);
            INativeClassStruct ownerType = CreateClass(
                ReplayName, objectType, false,
                new[]
                {
                    new Field("<>1__state", intType, Attr),
                    new Field("<>2__current", objectReference, Attr),
                    new Field("eventBases", listGeneric, FieldAttributes.Public),
                    new Field("refreshList", actionGeneric, FieldAttributes.Public),
                    new Field("<>4__this", owner, FieldAttributes.Public),
                    new Field("<doReplay>5__1", enumerator, Attr)
                },
                5, owner.Class);
            // All three iterator classes receive their interfaces before any of them is published.
            AttachReplayInterfaces(awaitType);
            AttachReplayInterfaces(innerType);
            AttachReplayInterfaces(ownerType);
            NativeClassStructHandler_29_1.Il2CppClass_29_1* displayNative =
                (NativeClassStructHandler_29_1.Il2CppClass_29_1*)displayType.Pointer;
            // The display class gets its own one-entry nested array holding the await class.
            displayNative->nestedTypes = (Il2CppClass**)Allocate(nint.Size);
            *displayNative->nestedTypes = awaitType.ClassPointer;
            displayNative->nested_type_count = 1;
            // The published array holds the originals plus three new classes, e.g. 4 originals
            // give 7 entries; checked throws beyond the ushort range.
            ushort publishedCount = checked((ushort)(originalCount + 3));
            Il2CppClass** publishedNested = (Il2CppClass**)Allocate(
                checked(publishedCount * nint.Size));
            // Originals are copied in their existing order so current nested indices stay valid.
            for (int index = 0; index < originalCount; index++)
                *(nint*)(publishedNested + index) = *(nint*)(originalNested + index);
            publishedNested[originalCount] = displayType.ClassPointer;
            publishedNested[originalCount + 1] = innerType.ClassPointer;
            publishedNested[originalCount + 2] = ownerType.ClassPointer;
            // Name lookup entries for the four new classes are prepared before the swap and
            // published inside it.
            NativeTypeNameLookup lookup = NativeTypeNameLookup.PrepareEnumeration(
                Image, displayType.Pointer, awaitType.Pointer, innerType.Pointer,
                ownerType.Pointer);
            try
            {
                requireWindow();
                // If another writer changed the owner's nested array or count since validation,
                // the swap is abandoned.
                if ((nint)ownerNative->nestedTypes != (nint)originalNested ||
                    ownerNative->nested_type_count != originalCount)
                    throw new InvalidOperationException(
                        "Native EventDebugger nesting changed during replay preparation.");
                lookup.Publish();
                // The array pointer is stored and fenced before the larger count, so the new count
                // never becomes visible ahead of an array holding that many entries.
                ownerNative->nestedTypes = publishedNested;
                Thread.MemoryBarrier();
                ownerNative->nested_type_count = publishedCount;
                replayDisplay = displayType.Pointer;
                replayAwait = awaitType.Pointer;
                doReplay = innerType.Pointer;
                replay = ownerType.Pointer;
                // Set last, after the class pointers, so ReplayPublished readers see fully
                // assigned pointers.
                Volatile.Write(ref replayPublished, 1);
            }
            finally
            {
                lookup?.Dispose();
            }
        }
        catch (Exception failure)
        {
            // Stored so later PublishReplay and RequireReplayClass calls rethrow this failure
            // instead of trying again.
            replayFailure = ExceptionDispatchInfo.Capture(failure);
            throw;
        }
    }

    /// <summary>
    /// Closes a core library generic definition over the given class pointers and proves the native
    /// result round-trips to the same definition and arguments.
    /// </summary>
    FieldType RequireReplayGeneric(
        string fullName, bool isInterface, params nint[] arguments)
    {
        // Splits at the last dot, e.g. "System.Action`2" gives namespace "System" and name
        // "Action`2".
        int separator = fullName.LastIndexOf('.');
        nint image = IL2CPP.il2cpp_get_corlib();
        nint pointer = IL2CPP.il2cpp_class_from_name(
            image, fullName[..separator], fullName[(separator + 1)..]);
        // The lookup must yield a generic definition from the core library image itself.
        if (!RequireClass(pointer).IsGeneric ||
            IL2CPP.il2cpp_class_get_image(pointer) != image)
            throw new NotSupportedException(
                "The native replay generic definition is unavailable: " + fullName);
        Il2CppSystem.Type type = Il2CppType.TypeFromPointer(pointer);
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Il2CppSystem.Type> managed =
            new(arguments.Length);
        Il2CppSystem.Type? inflated = null, rawDefinition = null;
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Il2CppSystem.Type>? closure = null;
        try
        {
            // Converts each native class pointer to a managed Type for MakeGenericType, keeping
            // the wrapper alive while it is stored.
            for (int index = 0; index < arguments.Length; index++)
            {
                Il2CppSystem.Type argument =
                    Il2CppType.TypeFromPointer(arguments[index]);
                try { managed[index] = argument; }
                finally { GC.KeepAlive(argument); }
            }
            inflated = type.MakeGenericType(managed);
            if (inflated == null || inflated.ContainsGenericParameters)
                throw new NotSupportedException(
                    "Native replay requires a closed generic identity: " + fullName);
            // The inflated type is converted back to a native class and must pass the GENERICINST
            // reference check with the requested interface flag.
            nint inflatedPointer = IL2CPP.il2cpp_class_from_system_type(inflated.Pointer);
            FieldType result = RequireReference(
                inflatedPointer, Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST, isInterface);
            rawDefinition = inflated.GetGenericTypeDefinition();
            closure = inflated.GetGenericArguments();
            // The inflated class must come from the same image, expose the original definition and
            // carry exactly as many arguments as requested.
            if (IL2CPP.il2cpp_class_get_image(inflatedPointer) != image ||
                    rawDefinition == null || closure == null ||
                    IL2CPP.il2cpp_class_from_system_type(
                        rawDefinition.Pointer) != pointer ||
                    closure.Length != arguments.Length)
                throw new NotSupportedException(
                    "Native replay generic identity differs from its definition: " +
                    fullName);
            for (int index = 0; index < arguments.Length; index++)
            {
                Il2CppSystem.Type? argument = closure[index];
                try
                {
                    // Each resolved argument must be closed and map back to the very class pointer
                    // passed in at the same position.
                    if (argument == null || argument.ContainsGenericParameters ||
                        IL2CPP.il2cpp_class_from_system_type(argument.Pointer) !=
                            arguments[index])
                        throw new NotSupportedException(
                            "Native replay generic argument differs from its native identity: " +
                            fullName);
                }
                finally { GC.KeepAlive(argument); }
            }
            return result;
        }
        finally
        {
            // Every managed wrapper stays reachable until all comparisons of their native pointers
            // are done.
            GC.KeepAlive(closure);
            GC.KeepAlive(rawDefinition);
            GC.KeepAlive(inflated);
            GC.KeepAlive(managed);
            GC.KeepAlive(type);
        }
    }

    /// <summary>
    /// Validates a core library interface with no fields, exactly the given method and interface
    /// counts, a method table and the abstract flag.
    /// </summary>
    static INativeClassStruct RequireReplayInterface(
        nint pointer, int methods, int interfaces, bool generic)
    {
        RequireReference(
            pointer, generic ? Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST :
                Il2CppTypeEnum.IL2CPP_TYPE_CLASS, true);
        INativeClassStruct type = RequireClass(pointer);
        if (IL2CPP.il2cpp_class_get_image(pointer) !=
                IL2CPP.il2cpp_get_corlib() ||
            type.FieldCount != 0 || type.MethodCount != methods ||
            type.Methods == null || type.InterfaceCount != interfaces ||
            (type.Flags & Il2CppClassAttributes.TYPE_ATTRIBUTE_ABSTRACT) == 0)
            throw new NotSupportedException(
                "A native replay interface has an incompatible declaration.");
        return type;
    }

    /// <summary>
    /// Finds the single method in the given vtable slot and checks its name, flags, owner,
    /// parameters, inflation and return class exactly.
    /// </summary>
    static INativeMethodInfoStruct RequireReplayInterfaceMethod(
        INativeClassStruct type,
        string name,
        ushort slot,
        nint result,
        Il2CppTypeEnum resultType,
        bool inflated,
        bool getter)
    {
        INativeMethodInfoStruct? found = null;
        // Scans all methods; a second method with the same slot throws rather than picking one.
        for (int index = 0; index < type.MethodCount; index++)
        {
            INativeMethodInfoStruct? value = UnityVersionHandler.Wrap(
                *(type.Methods + index));
            if (value != null && value.Slot == slot)
            {
                if (found != null)
                    throw new NotSupportedException(
                        "A native replay interface repeats a dispatch slot: " + name);
                found = value;
            }
        }
        INativeTypeStruct? returnType = found == null ? null :
            UnityVersionHandler.Wrap(found.ReturnType);
        // Expected flags are public, virtual, hide-by-sig, new-slot and abstract, plus
        // special-name for property getters or compiler-controlled for the others.
        Il2CppMethodFlags expectedFlags = Il2CppMethodFlags.METHOD_ATTRIBUTE_PUBLIC |
            Il2CppMethodFlags.METHOD_ATTRIBUTE_VIRTUAL |
            Il2CppMethodFlags.METHOD_ATTRIBUTE_HIDE_BY_SIG |
            Il2CppMethodFlags.METHOD_ATTRIBUTE_NEW_SLOT |
            Il2CppMethodFlags.METHOD_ATTRIBUTE_ABSTRACT |
            (getter ? Il2CppMethodFlags.METHOD_ATTRIBUTE_SPECIAL_NAME :
                Il2CppMethodFlags.METHOD_ATTRIBUTE_COMPILER_CONTROLLED);
        // Besides the flags, the method must be declared on this interface, take no parameters, be
        // non-generic, match the inflated flag, and return a non-byref, non-pinned type of the
        // given kind resolving to result.
        if (found == null || (nint)found.Class != (nint)type.ClassPointer ||
            found.Slot != slot ||
            Marshal.PtrToStringUTF8(found.Name) != name ||
            found.Flags != expectedFlags || found.ParametersCount != 0 ||
            found.IsGeneric || found.IsInflated != inflated ||
            returnType == null || returnType.ByRef || returnType.Pinned ||
            returnType.Type != resultType || IL2CPP.il2cpp_class_from_type(
                (nint)found.ReturnType) != result)
            throw new NotSupportedException(
                "A native replay interface method has an incompatible dispatch contract: " + name);
        return found;
    }

    /// <summary>
    /// Per-iterator record tying a native class and its five native method pointers to managed
    /// bodies that are bound later.
    /// </summary>
    sealed class ReplayDispatch
    {
        internal readonly NativeEventDebuggerMetadata Owner;
        internal readonly nint NativeClass;
        internal readonly string FullName;
        /// <summary>
        /// Null until BindReplayIterator stores it with Volatile.Write; RequireReplayBodies reads
        /// it with Volatile.Read.
        /// </summary>
        internal ReplayBodies? Bodies;
        /// <summary>
        /// Indexed by ReplayMethod: MoveNext, GenericCurrent, Current, Reset, Dispose.
        /// </summary>
        internal readonly nint[] Methods = new nint[5];

        /// <summary>
        /// methods must point to at least five entries; they are copied in ReplayMethod order.
        /// </summary>
        internal unsafe ReplayDispatch(
            NativeEventDebuggerMetadata owner, nint nativeClass, string fullName,
            Il2CppMethodInfo** methods)
        {
            Owner = owner;
            NativeClass = nativeClass;
            FullName = fullName;
            for (int index = 0; index < Methods.Length; index++)
                Methods[index] = *(nint*)(methods + index);
        }
    }

    /// <summary>
    /// Binds the five managed bodies for one published iterator class to its wrapper type T, at
    /// most once per iterator.
    /// </summary>
    internal void BindReplayIterator<T>(
        nint nativeClass,
        Func<T, bool> moveNext,
        Func<T, Il2CppSystem.Object?> genericCurrent,
        Func<T, Il2CppSystem.Object?> current,
        Action<T> reset,
        Action<T> dispose) where T : Il2CppObjectBase
    {
        RequireReplayContext(true);
        // Maps the native class to its dispatch slot; any other class gives -1 and is refused
        // below.
        int phase = nativeClass == replayAwait ? 0 :
            nativeClass == doReplay ? 1 : nativeClass == replay ? 2 : -1;
        ReplayDispatch? dispatch = phase < 0 ? null : replayDispatches[phase];
        if (nativeClass == nint.Zero || dispatch == null ||
            dispatch.NativeClass != nativeClass)
            throw new ArgumentException(
                "The native class is not one of this graph's three replay iterators.",
                nameof(nativeClass));
        Type type = typeof(T);
        Assembly wrapper = type.Assembly;
        // T must be a concrete, non-generic, direct Il2CppSystem.Object subclass from a
        // non-dynamic, non-collectible UIElementsModule wrapper assembly whose module file is
        // named AssemblyName, with a nint constructor.
        if (type.IsAbstract || type.IsGenericType ||
                type.BaseType != typeof(Il2CppSystem.Object) ||
                wrapper.IsDynamic || wrapper.IsCollectible ||
                wrapper.GetName().Name != "UnityEngine.UIElementsModule" ||
                type.Module.Name != AssemblyName ||
                type.GetConstructor(new[] { typeof(nint) }) == null)
            throw new ArgumentException(
                "The replay receiver is not the matching native UIElements wrapper.",
                nameof(T));
        // The rendered wrapper name must equal the dispatch full name, and its declaring type must
        // render as the part before the last '+', so a wrapper not nested like the native class is
        // refused.
        if (IL2CPP.RenderTypeName(type, false) != dispatch.FullName ||
                (type.DeclaringType == null ||
                    dispatch.FullName[..dispatch.FullName.LastIndexOf('+')] !=
                    IL2CPP.RenderTypeName(type.DeclaringType, false)))
            throw new ArgumentException(
                "The replay wrapper does not identify its original native nesting.", nameof(T));
        // The wrapper's class pointer store must already hold this native class, and any
        // created-type redirect must be T itself.
        if (Il2CppClassPointerStore<T>.NativeClassPtr != nativeClass ||
                (Il2CppClassPointerStore<T>.CreatedTypeRedirect is not null &&
                    Il2CppClassPointerStore<T>.CreatedTypeRedirect != type))
            throw new InvalidOperationException(
                "The replay wrapper has not initialized its matching native class pointer.");
        // Each callback must be a static method on T taking T and returning exactly the listed
        // type.
        RequireReplayCallback(moveNext, type, typeof(bool));
        RequireReplayCallback(genericCurrent, type, typeof(Il2CppSystem.Object));
        RequireReplayCallback(current, type, typeof(Il2CppSystem.Object));
        RequireReplayCallback(reset, type, typeof(void));
        RequireReplayCallback(dispose, type, typeof(void));
        // Using one method for both current getters, or for both reset and dispose, is refused.
        if (genericCurrent.Method == current.Method || reset.Method == dispose.Method)
            throw new ArgumentException(
                "Replay interface bodies must retain their distinct source methods.");
        // Reading the initializer runs InitializerStore<T>'s static setup now, before any native
        // callback wraps a receiver.
        _ = Il2CppObjectBase.InitializerStore<T>.Initializer;
        ReplayBodies bodies = new ReplayBodies<T>(
            moveNext, genericCurrent, current, reset, dispose);
        lock (replayDispatches)
        {
            // Within the lock, the assembly check and the once-only check happen together with the
            // store, so two binders cannot both succeed on one iterator.
            if (replayWrapperAssembly is not null &&
                    !ReferenceEquals(replayWrapperAssembly, wrapper))
                throw new InvalidOperationException(
                    "Replay iterators cannot bind wrappers from different assemblies.");
            if (dispatch.Bodies != null)
                throw new InvalidOperationException(
                    "The replay iterator's bodies are already bound.");
            replayWrapperAssembly = wrapper;
            // Volatile.Write publishes the fully constructed bodies to the native entry points.
            Volatile.Write(ref dispatch.Bodies, bodies);
        }
    }

    /// <summary>
    /// Rejects any delegate other than a single static method, declared on receiver, with one
    /// receiver parameter, standard calling convention and exactly the given return type.
    /// </summary>
    static void RequireReplayCallback(
        Delegate? callback,
        Type receiver,
        Type result)
    {
        if (callback is null)
            throw new ArgumentNullException(nameof(callback));
        MethodInfo method = callback.Method;
        ParameterInfo[] parameters = method.GetParameters();
        // A non-null Target means a bound instance or closure, and an invocation list longer than
        // one means a multicast delegate; both are refused.
        if (callback.Target is not null || callback.GetInvocationList().Length != 1 ||
            !method.IsStatic || method.DeclaringType != receiver || method.IsGenericMethod ||
            method.ContainsGenericParameters ||
            method.CallingConvention != CallingConventions.Standard ||
            method.ReturnType != result || parameters.Length != 1 ||
            parameters[0].ParameterType != receiver || !IsReplayParameter(parameters[0]) ||
            !IsReplayParameter(method.ReturnParameter))
            throw new ArgumentException(
                "A replay callback must be a single static body on its exact native wrapper.",
                nameof(callback));
    }

    /// <summary>
    /// A parameter passes only with no attributes and no required or optional custom modifiers, so
    /// in, out and optional parameters are refused.
    /// </summary>
    static bool IsReplayParameter(ParameterInfo parameter) =>
        parameter.Attributes == ParameterAttributes.None &&
        parameter.GetRequiredCustomModifiers().Length == 0 &&
        parameter.GetOptionalCustomModifiers().Length == 0;

    /// <summary>
    /// Non-generic base so ReplayDispatch can hold bodies for any wrapper type.
    /// </summary>
    abstract class ReplayBodies
    {
        internal abstract bool MoveNext(nint self);
        internal abstract nint Current(nint self, nint frame, bool generic);
        internal abstract void Invoke(nint self, bool dispose);
    }

    /// <summary>
    /// Adapts native receivers to wrapper instances of T and runs the matching delegate.
    /// </summary>
    sealed class ReplayBodies<T> : ReplayBodies where T : Il2CppObjectBase
    {
        readonly Func<T, bool> moveNext;
        readonly Func<T, Il2CppSystem.Object?> genericCurrent;
        readonly Func<T, Il2CppSystem.Object?> current;
        readonly Action<T> reset;
        readonly Action<T> dispose;

        internal ReplayBodies(
            Func<T, bool> moveNext,
            Func<T, Il2CppSystem.Object?> genericCurrent,
            Func<T, Il2CppSystem.Object?> current,
            Action<T> reset,
            Action<T> dispose)
        {
            this.moveNext = moveNext;
            this.genericCurrent = genericCurrent;
            this.current = current;
            this.reset = reset;
            this.dispose = dispose;
        }

        /// <summary>
        /// Each call resolves the wrapper from the native pointer and keeps it alive until the body
        /// returns.
        /// </summary>
        internal override bool MoveNext(nint self)
        {
            T iterator = Wrap(self);
            try { return moveNext(iterator); }
            finally { GC.KeepAlive(iterator); }
        }

        /// <summary>
        /// Returns the current value's native pointer, or zero for null, after registering it with
        /// the claimed frame.
        /// </summary>
        internal override nint Current(nint self, nint frame, bool generic)
        {
            T iterator = Wrap(self);
            Il2CppSystem.Object? value = null;
            try
            {
                value = (generic ? genericCurrent : current)(iterator);
                nint result = value == null ? nint.Zero : value.Pointer;
                // The pointer is registered with the frame before returning; value is kept alive
                // in the finally until after that.
                NativeCallbackExceptions.PreserveReturn(frame, result);
                return result;
            }
            finally
            {
                GC.KeepAlive(value);
                GC.KeepAlive(iterator);
            }
        }

        /// <summary>
        /// The disposing flag picks between dispose and reset, matching the native Dispose and
        /// Reset entry points.
        /// </summary>
        internal override void Invoke(nint self, bool disposing)
        {
            T iterator = Wrap(self);
            try
            {
                (disposing ? dispose : reset)(iterator);
            }
            finally
            {
                GC.KeepAlive(iterator);
            }
        }

        /// <summary>
        /// The pool must supply a wrapper whose Pointer equals self; a missing or mismatched
        /// wrapper throws.
        /// </summary>
        T Wrap(nint self)
        {
            T value = Il2CppObjectPool.Get<T>(self) ??
                throw new InvalidOperationException(
                    "The replay iterator has no native wrapper.");
            if (value.Pointer != self)
                throw new InvalidOperationException(
                    "The replay wrapper did not retain its native receiver.");
            return value;
        }
    }

    /// <summary>
    /// Member order is the index into ReplayDispatch.Methods, so it must follow the order of the
    /// native method array.
    /// </summary>
    enum ReplayMethod
    {
        MoveNext,
        GenericCurrent,
        Current,
        Reset,
        Dispose
    }

    /// <summary>
    /// Maps a native method pointer to its dispatch; RequireReplayBodies refuses calls whose
    /// pointer has no entry.
    /// </summary>
    static readonly ConcurrentDictionary<nint, ReplayDispatch> ReplayMethods = new();

    /// <summary>
    /// Native cdecl entry point for MoveNext. Exceptions must not escape an UnmanagedCallersOnly
    /// method, so every failure is captured into the frame and 0 is returned.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    static byte ReplayMoveNext(nint self, nint method)
    {
        // Starts at zero so a failure in ClaimReplayFrame reaches CaptureReplayFailure with a zero
        // frame.
        nint frame = nint.Zero;
        try
        {
            frame = ClaimReplayFrame(method);
            return RequireReplayBodies(self, method, ReplayMethod.MoveNext).MoveNext(self) ?
                (byte)1 : (byte)0;
        }
        catch (Exception failure)
        {
            CaptureReplayFailure(frame, failure);
            return 0;
        }
    }

    /// <summary>
    /// Generic Current getter; shares ReadReplayCurrent with the non-generic one, differing only in
    /// the flag.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    static nint ReplayGenericCurrent(nint self, nint method) =>
        ReadReplayCurrent(self, method, true);

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    static nint ReplayCurrent(nint self, nint method) =>
        ReadReplayCurrent(self, method, false);

    /// <summary>
    /// Returns nint.Zero after capturing any failure, so the native caller gets a null object plus
    /// the recorded exception.
    /// </summary>
    static nint ReadReplayCurrent(nint self, nint method, bool generic)
    {
        nint frame = nint.Zero;
        try
        {
            frame = ClaimReplayFrame(method);
            return RequireReplayBodies(self, method,
                generic ? ReplayMethod.GenericCurrent : ReplayMethod.Current)
                .Current(self, frame, generic);
        }
        catch (Exception failure)
        {
            CaptureReplayFailure(frame, failure);
            return nint.Zero;
        }
    }

    /// <summary>
    /// Reset and Dispose entry points share InvokeReplayAction, selected by the dispose flag.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    static void ReplayReset(nint self, nint method) =>
        InvokeReplayAction(self, method, false);

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    static void ReplayDispose(nint self, nint method) =>
        InvokeReplayAction(self, method, true);

    static void InvokeReplayAction(nint self, nint method, bool dispose)
    {
        nint frame = nint.Zero;
        try
        {
            frame = ClaimReplayFrame(method);
            RequireReplayBodies(self, method,
                dispose ? ReplayMethod.Dispose : ReplayMethod.Reset).Invoke(self, dispose);
        }
        catch (Exception failure)
        {
            CaptureReplayFailure(frame, failure);
        }
    }

    /// <summary>
    /// Resolves and checks the bound bodies for a native call: the method pointer must be
    /// registered in the slot for this exact operation, so a MoveNext pointer arriving at Current
    /// is refused.
    /// </summary>
    static ReplayBodies RequireReplayBodies(nint self, nint method, ReplayMethod operation)
    {
        if (!ReplayMethods.TryGetValue(method, out ReplayDispatch? dispatch) ||
                dispatch.Methods[(int)operation] != method)
            throw new InvalidOperationException(
                "The native replay callback has no matching method registration.");
        // Every native call re-checks retention, runtime, domain, attached thread and publication.
        dispatch.Owner.RequireReplayContext(true);
        if (self == nint.Zero)
            throw new NullReferenceException("The native replay iterator receiver is null.");
        // The receiver's class must equal the dispatch class exactly, so a different class is
        // refused even if related.
        if (IL2CPP.il2cpp_object_get_class(self) != dispatch.NativeClass)
            throw new InvalidCastException(
                "The native replay method was called with a different iterator class.");
        // Unbound bodies throw, so a call arriving before BindReplayIterator fails through the
        // frame instead of running nothing.
        return Volatile.Read(ref dispatch.Bodies) ??
            throw new InvalidOperationException(
                "The native replay iterator's five restored bodies have not been bound.");
    }

    /// <summary>
    /// The frame is the native exception boundary; zero means the method was called without one and
    /// the call throws.
    /// </summary>
    static nint ClaimReplayFrame(nint method)
    {
        nint frame = NativeCallbackExceptions.Claim(method);
        if (frame == nint.Zero)
            throw new InvalidOperationException(
                "Replay was invoked without its native exception boundary.");
        return frame;
    }

    /// <summary>
    /// If the failure cannot be handed to the native caller, the process is terminated with
    /// FailFast rather than letting the exception cross the native boundary.
    /// </summary>
    static void CaptureReplayFailure(nint frame, Exception failure)
    {
        if (!NativeCallbackExceptions.TryCapture(frame, failure))
            Environment.FailFast(
                "A replay iterator failure could not be returned to its native caller.",
                failure);
    }

    /// <summary>
    /// Shared context guard; with published true it also requires a completed PublishReplay.
    /// </summary>
    void RequireReplayContext(bool published)
    {
        if (!retained || disposed ||
            !ReferenceEquals(runtime, Il2CppInteropRuntime.Instance) ||
            domain != IL2CPP.il2cpp_domain_get() ||
            IL2CPP.il2cpp_thread_current() == nint.Zero ||
            (published && !ReplayPublished))
            throw new InvalidOperationException(
                "Replay dispatch requires its retained graph and original attached native domain.");
    }
}

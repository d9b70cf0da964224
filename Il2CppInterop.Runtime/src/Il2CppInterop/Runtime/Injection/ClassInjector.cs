using System.Collections.Concurrent;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Il2CppInterop.Common;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.FieldInfo;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.PropertyInfo;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Type;
using Microsoft.Extensions.Logging;

namespace Il2CppInterop.Runtime.Injection;

public sealed class RegisterTypeOptions
{
    /// <summary>Native classes for the value types that the injected methods take.</summary>
    public IReadOnlyDictionary<Type, nint>? DataTypes { get; set; }

    public bool LogSuccess { get; set; } = true;
}

/// <summary>
/// Creates native classes for managed types deriving from an IL2CPP class. The native class
/// inherits its parent's layout and vtable, adds one slot per instance for a handle to the managed
/// object, overrides Finalize to release that handle, and exposes the type's declared public
/// instance methods through emitted native entries.
/// </summary>
public static unsafe class ClassInjector
{
    private static readonly object Gate = new();
    private static readonly HashSet<Type> Registered = new();

    /// <summary>Where each injected class keeps the handle of an instance's managed object.</summary>
    internal static readonly ConcurrentDictionary<nint, int> HandleSlots = new();

    private static readonly ConcurrentDictionary<nint, VirtualInvokeData> ParentFinalizers = new();
    private static readonly ConcurrentDictionary<MethodInfo, Delegate> Invokers = new();
    private static readonly ConcurrentDictionary<string, Type> EntryTypes = new();

    /// <summary>Emitted entries; native code keeps their pointers for the life of the process.</summary>
    private static readonly List<Delegate> Entries = new();

    private static readonly ModuleBuilder EntryModule = AssemblyBuilder
        .DefineDynamicAssembly(new AssemblyName("Il2CppInjectedEntries"), AssemblyBuilderAccess.Run)
        .DefineDynamicModule("Il2CppInjectedEntries");

    private static long entryTypeSequence;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void InvokerDelegate(nint methodPointer, Il2CppMethodInfo* method, nint obj, nint* args, nint ret);

    public static void RegisterTypeInIl2Cpp(Type type, RegisterTypeOptions options)
    {
        ArgumentNullException.ThrowIfNull(type);
        ArgumentNullException.ThrowIfNull(options);
        if (!typeof(Il2CppSystem.Object).IsAssignableFrom(type) || type.IsAbstract || type.ContainsGenericParameters ||
            type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, [typeof(nint)]) is null)
            throw new ArgumentException("Only closed, concrete IL2CPP object types with an IntPtr constructor can be injected.", nameof(type));
        lock (Gate)
        {
            if (Registered.Contains(type))
                return;
            RequireLayouts();
            InjectorHelpers.Setup();
            InjectorHelpers.EnablePreparedTypeHandleResolution();
            nint klass = CreateClass(type, options.DataTypes);
            typeof(Il2CppClassPointerStore<>).MakeGenericType(type)
                .GetField(nameof(Il2CppClassPointerStore<int>.NativeClassPtr))!.SetValue(null, klass);
            Registered.Add(type);
        }
        if (options.LogSuccess)
            Logger.Instance.LogInformation("Registered {Type} in IL2CPP", type);
    }

    /// <summary>
    /// Binds a new native object of an injected class to its managed wrapper, which from then on
    /// lives as long as the native object.
    /// </summary>
    public static void ProcessNewObject(Il2CppObjectBase obj)
    {
        ArgumentNullException.ThrowIfNull(obj);
        nint pointer = obj.Pointer;
        if (!HandleSlots.TryGetValue(IL2CPP.il2cpp_object_get_class(pointer), out int offset))
            throw new ArgumentException("The object's class was not injected.", nameof(obj));
        var handle = GCHandle.Alloc(obj);
        if (Interlocked.CompareExchange(ref *(nint*)(pointer + offset), GCHandle.ToIntPtr(handle), 0) != 0)
        {
            handle.Free();
            throw new InvalidOperationException("The native object already has a managed object.");
        }
    }

    /// <summary>
    /// An IL2CPP invoker for the native form of method: it loads each argument from the argument
    /// array, calls the method pointer with the trailing MethodInfo, and stores the result.
    /// </summary>
    public static Delegate GetOrCreateInvoker(MethodInfo method) => Invokers.GetOrAdd(method, CreateInvoker);

    private static void RequireLayouts()
    {
        if (UnityVersionHandler.classStructHandler is not NativeClassStructHandler_29_1 ||
            UnityVersionHandler.methodInfoStructHandler is not NativeMethodInfoStructHandler_29_1 ||
            UnityVersionHandler.typeStructHandler is not NativeTypeStructHandler_27_0)
            throw new NotSupportedException("Class injection requires the metadata 29 class, method and type layouts.");
    }

    private static nint CreateClass(Type type, IReadOnlyDictionary<Type, nint>? dataTypes)
    {
        nint parentPointer = Il2CppClassPointerStore.GetNativeClassPointer(type.BaseType!);
        if (parentPointer == 0)
            throw new NotSupportedException($"The base of {type} has no IL2CPP class.");
        InjectorHelpers.InitializeClass((Il2CppClass*)parentPointer);
        var parent = UnityVersionHandler.Wrap((Il2CppClass*)parentPointer)!;
        if (parent.ValueType || !parent.InitializedAndNoError || !parent.IsVtableInitialized ||
            (parent.Flags & (Il2CppClassAttributes.TYPE_ATTRIBUTE_SEALED | Il2CppClassAttributes.TYPE_ATTRIBUTE_CLASS_SEMANTIC_MASK)) != 0)
            throw new NotSupportedException($"The base of {type} cannot be derived from natively.");

        var source = (NativeClassStructHandler_29_1.Il2CppClass_29_1*)parentPointer;
        var klass = DeriveClass(parentPointer, type.Name, type.Namespace ?? "", (Il2CppClassAttributes)(uint)type.Attributes, Allocate, Utf8);
        // An injected parent already has the slot; otherwise it follows the parent's fields.
        int slot = HandleSlots.TryGetValue(parentPointer, out int inherited) ? inherited : (int)((source->instance_size + 7) & ~7u);
        klass->instance_size = klass->actualSize = (uint)Math.Max(slot + nint.Size, source->instance_size);
        klass->_bitfield0 = NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield0.initialized_and_no_error |
                            NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield0.initialized |
                            (source->_bitfield0 & NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield0.has_references);
        klass->_bitfield1 = NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield1.size_inited |
                            NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield1.has_finalize |
                            NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield1.is_vtable_initialized;

        SetPreparedType(klass, InjectorHelpers.CreateClassToken((nint)klass), valueType: false);

        var managed = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly)
            .Where(method => !method.IsSpecialName && !method.IsGenericMethodDefinition).ToArray();
        klass->methods = (Il2CppMethodInfo**)Allocate(Math.Max(managed.Length, 1) * sizeof(nint));
        klass->method_count = (ushort)managed.Length;
        for (int i = 0; i < managed.Length; i++)
            klass->methods[i] = CreateInjectedMethod((Il2CppClass*)klass, managed[i], dataTypes);
        OverrideFinalize(klass, parent.VtableCount);
        HandleSlots[(nint)klass] = slot;
        return (nint)klass;
    }

    /// <summary>
    /// A method record for an instance method of an injected type, behind an emitted entry that
    /// calls it on the managed object bound to the native receiver.
    /// </summary>
    internal static Il2CppMethodInfo* CreateInjectedMethod(Il2CppClass* owner, MethodInfo managed, IReadOnlyDictionary<Type, nint>? dataTypes)
    {
        var abi = new NativeCallbackAbi(managed, hasThis: true);
        var target = managed.DeclaringType!;
        nint entry = EmitEntry($"{target.FullName}.{managed.Name}", managed, abi, il =>
        {
            il.Emit(OpCodes.Ldarg, (short)abi.ReceiverIndex);
            il.Emit(OpCodes.Call, typeof(ClassInjectorBase).GetMethod(nameof(ClassInjectorBase.GetMonoObjectFromIl2CppPointer))!);
            il.Emit(OpCodes.Castclass, target);
        });
        return CreateMethod(owner, managed, entry, dataTypes);
    }

    /// <summary>
    /// A new class record derived from an initialized parent: the parent's record and vtable are
    /// copied, so its sizes, GC descriptor, image and interface offsets carry over; what belongs
    /// to the parent alone, its type kind included, is reset, and the names, flags and hierarchy
    /// become the type's. Callers add the type data, fields or methods and the initialized state,
    /// and fill the addedSlots vtable slots that follow the parent's.
    /// </summary>
    internal static NativeClassStructHandler_29_1.Il2CppClass_29_1* DeriveClass(nint parentPointer, string name,
        string namespaze, Il2CppClassAttributes flags, Func<int, nint> allocate, Func<string, nint> utf8, int addedSlots = 0)
    {
        var parent = UnityVersionHandler.Wrap((Il2CppClass*)parentPointer)!;
        var source = (NativeClassStructHandler_29_1.Il2CppClass_29_1*)parentPointer;
        var klass = (NativeClassStructHandler_29_1.Il2CppClass_29_1*)allocate(
            sizeof(NativeClassStructHandler_29_1.Il2CppClass_29_1) + (parent.VtableCount + addedSlots) * sizeof(VirtualInvokeData));
        *klass = *source;
        klass->vtable_count = (ushort)(parent.VtableCount + addedSlots);
        Buffer.MemoryCopy((void*)parent.VTable, klass + 1, parent.VtableCount * sizeof(VirtualInvokeData),
            parent.VtableCount * sizeof(VirtualInvokeData));
        klass->name = utf8(name);
        klass->namespaze = utf8(namespaze);
        klass->parent = (Il2CppClass*)source;
        klass->klass = klass->castClass = klass->element_class = (Il2CppClass*)klass;
        klass->declaringType = null;
        klass->generic_class = null;
        klass->genericContainerHandle = null;
        klass->typeMetadataHandle = default;
        klass->interopData = null;
        klass->fields = null;
        klass->events = null;
        klass->properties = null;
        klass->methods = null;
        klass->nestedTypes = null;
        klass->implementedInterfaces = null;
        klass->static_fields = 0;
        klass->rgctx_data = 0;
        klass->unity_user_data = null;
        klass->method_count = klass->field_count = klass->property_count = klass->event_count = 0;
        klass->nested_type_count = klass->interfaces_count = 0;
        klass->static_fields_size = klass->thread_static_fields_size = 0;
        klass->thread_static_fields_offset = -1;
        klass->initializationExceptionGCHandle = 0;
        klass->cctor_started = 0;
        klass->cctor_finished_or_no_cctor = 1;
        klass->cctor_thread = 0;
        klass->token = 0;
        // System.Object's kind is OBJECT; a derived record is a CLASS until its caller makes it a VALUETYPE.
        klass->byval_arg.type = klass->this_arg.type = Il2CppTypeEnum.IL2CPP_TYPE_CLASS;
        klass->flags = flags;
        klass->typeHierarchyDepth = (byte)(source->typeHierarchyDepth + 1);
        klass->typeHierarchy = (Il2CppClass**)allocate(klass->typeHierarchyDepth * sizeof(nint));
        for (int i = 0; i < source->typeHierarchyDepth; i++)
            klass->typeHierarchy[i] = source->typeHierarchy[i];
        klass->typeHierarchy[source->typeHierarchyDepth] = (Il2CppClass*)klass;
        return klass;
    }

    /// <summary>
    /// The type data of a prepared class: a negative token, which the type-handle hook resolves,
    /// by value and as the by-reference this type.
    /// </summary>
    internal static void SetPreparedType(NativeClassStructHandler_29_1.Il2CppClass_29_1* klass, long token, bool valueType)
    {
        klass->byval_arg = new NativeTypeStructHandler_27_0.Il2CppType_27_0
        {
            data = (nint)token,
            type = valueType ? Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE : Il2CppTypeEnum.IL2CPP_TYPE_CLASS,
            mods = valueType ? NativeTypeStructHandler_27_0.Il2CppType_27_0.Modifiers.valuetype : 0,
        };
        klass->this_arg = klass->byval_arg;
        klass->this_arg.mods |= NativeTypeStructHandler_27_0.Il2CppType_27_0.Modifiers.byref;
    }

    /// <summary>
    /// SetPreparedType with a new token that tokens records for its owner's Dispose; a token that
    /// cannot be recorded is taken back before rethrowing.
    /// </summary>
    internal static void SetPreparedType(NativeClassStructHandler_29_1.Il2CppClass_29_1* klass, ICollection<long> tokens, bool valueType)
    {
        long token = InjectorHelpers.CreateClassToken((nint)klass);
        try { tokens.Add(token); }
        catch { InjectorHelpers.s_InjectedClasses.TryRemove(token, out _); throw; }
        SetPreparedType(klass, token, valueType);
    }

    /// <summary>The sizes of a value class whose unboxed value takes size bytes.</summary>
    internal static void SetValueLayout(NativeClassStructHandler_29_1.Il2CppClass_29_1* klass, int size, int alignment)
    {
        klass->instance_size = klass->actualSize = (uint)(sizeof(Il2CppObject) + size);
        klass->stack_slot_size = (uint)size;
        klass->element_size = 0;
        klass->minimumAlignment = (byte)alignment;
    }

    /// <summary>
    /// The fields of a prepared class, at offsets that include the object header. A field's
    /// attributes live in its own copy of its class's type.
    /// </summary>
    internal static NativeFieldInfoStructHandler_24_0.Il2CppFieldInfo_24_0* AttachFields(
        NativeClassStructHandler_29_1.Il2CppClass_29_1* klass, (string Name, nint Class, int Offset, ushort Attributes)[] fields,
        Func<int, nint> allocate, Func<string, nint> utf8)
    {
        var native = (NativeFieldInfoStructHandler_24_0.Il2CppFieldInfo_24_0*)allocate(
            Math.Max(fields.Length, 1) * sizeof(NativeFieldInfoStructHandler_24_0.Il2CppFieldInfo_24_0));
        for (int i = 0; i < fields.Length; i++)
        {
            native[i].name = utf8(fields[i].Name);
            native[i].type = (Il2CppTypeStruct*)ParameterType(fields[i].Class, false, fields[i].Attributes, allocate);
            native[i].parent = (Il2CppClass*)klass;
            native[i].offset = fields[i].Offset;
        }
        klass->fields = (Il2CppFieldInfo*)native;
        klass->field_count = (ushort)fields.Length;
        return native;
    }

    /// <summary>The properties of a prepared class over its accessor records; a zero setter means get-only.</summary>
    internal static NativePropertyInfoStructHandler_24_0.Il2CppPropertyInfo_24_0* AttachProperties(
        NativeClassStructHandler_29_1.Il2CppClass_29_1* klass, (string Name, nint Get, nint Set)[] properties,
        Func<int, nint> allocate, Func<string, nint> utf8)
    {
        var native = (NativePropertyInfoStructHandler_24_0.Il2CppPropertyInfo_24_0*)allocate(
            Math.Max(properties.Length, 1) * sizeof(NativePropertyInfoStructHandler_24_0.Il2CppPropertyInfo_24_0));
        for (int i = 0; i < properties.Length; i++)
        {
            native[i].parent = (Il2CppClass*)klass;
            native[i].name = utf8(properties[i].Name);
            native[i].get = (Il2CppMethodInfo*)properties[i].Get;
            native[i].set = (Il2CppMethodInfo*)properties[i].Set;
        }
        klass->properties = (Il2CppPropertyInfo*)native;
        klass->property_count = (ushort)properties.Length;
        return native;
    }

    /// <summary>
    /// The type of a signature entry of class klass: its own by-value type, or a copy that carries
    /// by-reference or parameter and field attributes.
    /// </summary>
    internal static nint ParameterType(nint klass, bool byRef, ushort attributes, Func<int, nint> allocate)
    {
        if (klass == 0)
            throw new NotSupportedException("A prepared signature type is unavailable.");
        nint byValue = IL2CPP.il2cpp_class_get_type(klass);
        if (!byRef && attributes == 0)
            return byValue;
        var copy = (NativeTypeStructHandler_27_0.Il2CppType_27_0*)allocate(sizeof(NativeTypeStructHandler_27_0.Il2CppType_27_0));
        *copy = *(NativeTypeStructHandler_27_0.Il2CppType_27_0*)byValue;
        copy->attrs = attributes;
        if (byRef)
            copy->mods |= NativeTypeStructHandler_27_0.Il2CppType_27_0.Modifiers.byref;
        return (nint)copy;
    }

    /// <summary>
    /// A method record over native code, outside any vtable. A non-virtual record is reached
    /// through its method pointer by virtual calls too. trailingBytes more are allocated after the
    /// record for callers whose native code reads data that follows it.
    /// </summary>
    internal static NativeMethodInfoStructHandler_29_1.Il2CppMethodInfo_29_1* CreateMethod(Il2CppClass* owner, nint name,
        Il2CppMethodFlags flags, nint returnType, nint[] parameters, nint method, nint invoker, nint virtualMethod,
        Func<int, nint> allocate, int trailingBytes = 0)
    {
        var record = (NativeMethodInfoStructHandler_29_1.Il2CppMethodInfo_29_1*)allocate(
            sizeof(NativeMethodInfoStructHandler_29_1.Il2CppMethodInfo_29_1) + trailingBytes);
        record->methodPointer = method;
        record->virtualMethodPointer = virtualMethod != 0 ? virtualMethod : method;
        record->invoker_method = invoker;
        record->name = name;
        record->klass = owner;
        record->return_type = (Il2CppTypeStruct*)returnType;
        record->parameters = (Il2CppTypeStruct**)allocate(Math.Max(parameters.Length, 1) * sizeof(nint));
        for (int i = 0; i < parameters.Length; i++)
            record->parameters[i] = (Il2CppTypeStruct*)parameters[i];
        record->parameters_count = (byte)parameters.Length;
        record->flags = flags;
        record->slot = ushort.MaxValue;
        return record;
    }

    /// <summary>
    /// A private static void(IntPtr frame) method of owner over a native adapter's body and its
    /// invoker: engine internals are called through il2cpp_runtime_invoke with a filled frame. The
    /// record lives as long as the process, as the bindings that hold it do.
    /// </summary>
    internal static nint CreateFrameMethod(nint owner, nint body, nint invoker)
    {
        if (UnityVersionHandler.methodInfoStructHandler is not NativeMethodInfoStructHandler_29_1)
            throw new NotSupportedException("Frame methods require the metadata 29 method layout.");
        return (nint)CreateMethod((Il2CppClass*)owner, Utf8("InvokeNativeFrame"),
            Il2CppMethodFlags.METHOD_ATTRIBUTE_PRIVATE | Il2CppMethodFlags.METHOD_ATTRIBUTE_STATIC | Il2CppMethodFlags.METHOD_ATTRIBUTE_HIDE_BY_SIG,
            ParameterType(Il2CppClassPointerStore<Il2CppSystem.Void>.NativeClassPtr, false, 0, Allocate),
            [ParameterType(Il2CppClassPointerStore<nint>.NativeClassPtr, false, 0, Allocate)], body, invoker, 0, Allocate);
    }

    /// <summary>Runs a frame method on frame; returns the managed exception it raised, or zero.</summary>
    internal static nint InvokeFrameMethod(nint method, void* frame)
    {
        void** argument = stackalloc void*[1];
        argument[0] = &frame;
        nint exception = 0;
        IL2CPP.il2cpp_runtime_invoke(method, 0, argument, ref exception);
        return exception;
    }

    /// <summary>An adapter's status is 2 once the call is done; otherwise its error buffer says why.</summary>
    internal static void RequireFrameStatus(uint status, byte* error, string operation)
    {
        if (status != 2)
            throw new InvalidOperationException($"{operation} failed: {Marshal.PtrToStringUTF8((nint)error)}");
    }

    /// <summary>
    /// A method record for an injected entry; it is not virtual, so it has no vtable slot.
    /// </summary>
    internal static Il2CppMethodInfo* CreateMethod(Il2CppClass* owner, MethodInfo managed, nint entry,
        IReadOnlyDictionary<Type, nint>? dataTypes) =>
        (Il2CppMethodInfo*)CreateMethod(owner, Utf8(managed.Name),
            Il2CppMethodFlags.METHOD_ATTRIBUTE_PUBLIC | Il2CppMethodFlags.METHOD_ATTRIBUTE_HIDE_BY_SIG,
            (nint)SignatureType(managed.ReturnType, dataTypes),
            managed.GetParameters().Select(parameter => (nint)SignatureType(parameter.ParameterType, dataTypes)).ToArray(),
            entry, Marshal.GetFunctionPointerForDelegate(GetOrCreateInvoker(managed)), 0, Allocate);

    /// <summary>
    /// The native type of a signature entry: the data class given for a value type, or the class
    /// of the type's wrapper; references get a by-reference copy of that class's type.
    /// </summary>
    private static Il2CppTypeStruct* SignatureType(Type type, IReadOnlyDictionary<Type, nint>? dataTypes)
    {
        var element = type.IsByRef ? type.GetElementType()! : type;
        nint klass = dataTypes != null && dataTypes.TryGetValue(element, out var data) ? data
            : Il2CppClassPointerStore.GetNativeClassPointer(element);
        if (klass == 0)
            throw new NotSupportedException($"{element} has no IL2CPP class for an injected signature.");
        return (Il2CppTypeStruct*)ParameterType(klass, type.IsByRef, 0, Allocate);
    }

    /// <summary>Replaces the inherited Finalize slot with one that first releases the managed object.</summary>
    private static void OverrideFinalize(NativeClassStructHandler_29_1.Il2CppClass_29_1* klass, int vtableCount)
    {
        var vtable = (VirtualInvokeData*)(klass + 1);
        for (int i = 0; i < vtableCount; i++)
        {
            var inherited = UnityVersionHandler.Wrap(vtable[i].method);
            if (inherited == null || Marshal.PtrToStringUTF8(inherited.Name) != "Finalize" || inherited.ParametersCount != 0)
                continue;
            ParentFinalizers[(nint)klass] = vtable[i];
            var finalize = (NativeMethodInfoStructHandler_29_1.Il2CppMethodInfo_29_1*)Allocate(
                sizeof(NativeMethodInfoStructHandler_29_1.Il2CppMethodInfo_29_1));
            *finalize = *(NativeMethodInfoStructHandler_29_1.Il2CppMethodInfo_29_1*)vtable[i].method;
            finalize->klass = (Il2CppClass*)klass;
            finalize->methodPointer = finalize->virtualMethodPointer =
                (nint)(delegate* unmanaged[Cdecl]<nint, Il2CppMethodInfo*, void>)&FinalizeInjected;
            finalize->invoker_method = Marshal.GetFunctionPointerForDelegate(GetOrCreateInvoker(
                typeof(object).GetMethod("Finalize", BindingFlags.Instance | BindingFlags.NonPublic)!));
            vtable[i] = new VirtualInvokeData { methodPtr = finalize->methodPointer, method = (Il2CppMethodInfo*)finalize };
            return;
        }
        throw new NotSupportedException("The injected class inherits no Finalize slot.");
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void FinalizeInjected(nint self, Il2CppMethodInfo* method)
    {
        try
        {
            nint klass = IL2CPP.il2cpp_object_get_class(self);
            if (HandleSlots.TryGetValue(klass, out int offset) &&
                Interlocked.Exchange(ref *(nint*)(self + offset), 0) is var handle and not 0)
                GCHandle.FromIntPtr(handle).Free();
            if (ParentFinalizers.TryGetValue(klass, out var parent) && parent.methodPtr != 0)
                ((delegate* unmanaged[Cdecl]<nint, Il2CppMethodInfo*, void>)parent.methodPtr)(self, parent.method);
        }
        catch (Exception error)
        {
            // Nothing may unwind into the native finalizer thread.
            Logger.Instance.LogError(error, "Finalizing an injected object failed");
        }
    }

    /// <summary>
    /// Emits the native entry of a managed method: it converts the native arguments, calls the
    /// method on the target that loadTarget leaves on the stack, writes references back and
    /// converts the result. Exceptions are reported and never reach native code; the entry then
    /// returns zero.
    /// </summary>
    internal static nint EmitEntry(string name, MethodInfo managed, NativeCallbackAbi abi, Action<ILGenerator> loadTarget)
    {
        var parameters = managed.GetParameters();
        var method = new DynamicMethod(name, abi.ReturnType, abi.ParameterTypes, typeof(ClassInjector).Module, skipVisibility: true);
        var il = method.GetILGenerator();
        var phase = il.DeclareLocal(typeof(int));
        var failed = il.DeclareLocal(typeof(bool));
        var nativeReturn = abi.ReturnType == typeof(void) ? null : il.DeclareLocal(abi.ReturnType);
        var managedResult = managed.ReturnType == typeof(void) ? null : il.DeclareLocal(managed.ReturnType);
        var references = new NativeCallbackReferences(il, parameters, abi.ArgumentOffset,
            abi.UsesRawValueReferences, abi.AllowsNullJobRanges);
        if (abi.HasReturnBuffer)
        {
            // The x64 ABI returns the caller's buffer address.
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Stloc, nativeReturn!);
        }
        il.BeginExceptionBlock();
        NativeCallbackReferences.EmitPhase(il, phase, -1);
        abi.EmitInitializeReturn(il);
        var target = il.DeclareLocal(managed.DeclaringType!.IsValueType ? typeof(object) : managed.DeclaringType);
        loadTarget(il);
        il.Emit(OpCodes.Stloc, target);
        references.Initialize(phase);
        NativeCallbackReferences.EmitPhase(il, phase, -2);
        il.Emit(OpCodes.Ldloc, target);
        for (int i = 0; i < parameters.Length; i++)
        {
            if (references.EmitArgument(i) || NativeCallbackAbi.TryEmitValueArgument(il, parameters[i].ParameterType, abi.ArgumentOffset + i))
                continue;
            EmitNativeToManaged(il, parameters[i].ParameterType, abi.ArgumentOffset + i);
        }
        il.Emit(OpCodes.Callvirt, managed);
        if (managedResult != null)
            il.Emit(OpCodes.Stloc, managedResult);
        references.WriteBack(failed, name);
        NativeCallbackReferences.EmitPhase(il, phase, -3);
        if (managedResult != null)
        {
            if (abi.IsNativeValueReturn)
                abi.EmitValueReturn(il, managedResult, nativeReturn!);
            else
            {
                il.Emit(OpCodes.Ldloc, managedResult);
                EmitManagedToNative(il, managed.ReturnType);
                il.Emit(OpCodes.Stloc, nativeReturn!);
            }
        }
        NativeCallbackReferences.EmitCatch(il, name, phase);
        abi.EmitClearReturn(il);
        il.EndExceptionBlock();
        if (nativeReturn != null)
            il.Emit(OpCodes.Ldloc, nativeReturn);
        il.Emit(OpCodes.Ret);
        return Pin(method.CreateDelegate(EntryType(abi.ReturnType, abi.ParameterTypes)));
    }

    private static void EmitNativeToManaged(ILGenerator il, Type type, int nativeIndex)
    {
        if (type.IsByRef)
            throw new NotSupportedException($"By-reference {type} cannot cross into an injected method.");
        il.Emit(OpCodes.Ldarg, (short)nativeIndex);
        if (type == typeof(string))
            il.Emit(OpCodes.Call, typeof(IL2CPP).GetMethod(nameof(IL2CPP.Il2CppStringToManaged))!);
        else if (typeof(Il2CppObjectBase).IsAssignableFrom(type))
            il.Emit(OpCodes.Call, typeof(Il2CppObjectPool).GetMethod(nameof(Il2CppObjectPool.Get))!.MakeGenericMethod(type));
        else if (type == typeof(bool))
        {
            il.Emit(OpCodes.Ldc_I4_0);
            il.Emit(OpCodes.Cgt_Un);
        }
        else if (!type.IsValueType && !type.IsPointer)
            throw new NotSupportedException($"{type} cannot cross into an injected method.");
    }

    private static void EmitManagedToNative(ILGenerator il, Type type)
    {
        if (type == typeof(string))
            il.Emit(OpCodes.Call, typeof(IL2CPP).GetMethod(nameof(IL2CPP.ManagedStringToIl2Cpp))!);
        else if (typeof(Il2CppObjectBase).IsAssignableFrom(type))
            il.Emit(OpCodes.Call, typeof(IL2CPP).GetMethod(nameof(IL2CPP.Il2CppObjectBaseToPtr))!);
        else if (type == typeof(bool))
            il.Emit(OpCodes.Conv_U1);
        else if (!type.IsValueType && !type.IsPointer)
            throw new NotSupportedException($"{type} cannot be returned from an injected method.");
    }

    private static Delegate CreateInvoker(MethodInfo method)
    {
        var abi = new NativeCallbackAbi(method, hasThis: !method.IsStatic);
        var parameters = method.GetParameters();
        var callParameters = abi.ParameterTypes.Select(type => type.IsByRef ? typeof(nint) : type).ToArray();
        var invoker = new DynamicMethod("Invoke_" + method.Name, typeof(void),
            [typeof(nint), typeof(Il2CppMethodInfo*), typeof(nint), typeof(nint*), typeof(nint)],
            typeof(ClassInjector).Module, skipVisibility: true);
        var il = invoker.GetILGenerator();
        if (abi.HasReturnBuffer)
            il.Emit(OpCodes.Ldarg_S, (byte)4);
        if (abi.ReceiverIndex >= 0)
            il.Emit(OpCodes.Ldarg_2);
        for (int i = 0; i < parameters.Length; i++)
        {
            // Each argument slot points at a value, or holds an object or reference directly.
            il.Emit(OpCodes.Ldarg_3);
            il.Emit(OpCodes.Ldc_I4, i * nint.Size);
            il.Emit(OpCodes.Add);
            il.Emit(OpCodes.Ldind_I);
            var type = parameters[i].ParameterType;
            var native = callParameters[abi.ArgumentOffset + i];
            if (NativeCallbackAbi.IsNativeValue(type) && NativeCallbackAbi.IsRegisterValueSize(NativeCallbackAbi.GetValueSize(type)))
                EmitLoad(il, NativeCallbackAbi.GetValueSize(type));
            else if (type.IsValueType)
                il.Emit(OpCodes.Ldobj, native);
        }
        il.Emit(OpCodes.Ldarg_1);
        il.Emit(OpCodes.Ldarg_0);
        il.EmitCalli(OpCodes.Calli, CallingConvention.Cdecl, abi.ReturnType, callParameters);
        if (abi.HasReturnBuffer)
            il.Emit(OpCodes.Pop);
        else if (abi.ReturnType != typeof(void))
        {
            var result = il.DeclareLocal(abi.ReturnType);
            il.Emit(OpCodes.Stloc, result);
            il.Emit(OpCodes.Ldarg_S, (byte)4);
            il.Emit(OpCodes.Ldloc, result);
            if (abi.IsNativeValueReturn)
                EmitStore(il, abi.ReturnValueSize);
            else
                il.Emit(OpCodes.Stobj, abi.ReturnType);
        }
        il.Emit(OpCodes.Ret);
        return invoker.CreateDelegate<InvokerDelegate>();
    }

    private static void EmitLoad(ILGenerator il, int size)
    {
        il.Emit(size switch { 1 => OpCodes.Ldind_U1, 2 => OpCodes.Ldind_U2, 4 => OpCodes.Ldind_U4, _ => OpCodes.Ldind_I8 });
        il.Emit(OpCodes.Conv_U);
    }

    private static void EmitStore(ILGenerator il, int size) =>
        il.Emit(size switch { 1 => OpCodes.Stind_I1, 2 => OpCodes.Stind_I2, 4 => OpCodes.Stind_I4, _ => OpCodes.Stind_I });

    /// <summary>A Cdecl delegate type for one native signature, emitted once per signature.</summary>
    private static Type EntryType(Type returnType, Type[] parameters) =>
        EntryTypes.GetOrAdd(string.Join(";", parameters.Prepend(returnType).Select(type => type.AssemblyQualifiedName ?? type.ToString())), _ =>
        {
            lock (EntryModule)
            {
                var builder = EntryModule.DefineType($"Il2CppInjectedEntry_{++entryTypeSequence}",
                    TypeAttributes.Public | TypeAttributes.Sealed, typeof(MulticastDelegate));
                builder.SetCustomAttribute(new CustomAttributeBuilder(
                    typeof(UnmanagedFunctionPointerAttribute).GetConstructor([typeof(CallingConvention)])!,
                    [CallingConvention.Cdecl]));
                builder.DefineConstructor(MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.RTSpecialName |
                        MethodAttributes.SpecialName, CallingConventions.Standard, [typeof(object), typeof(nint)])
                    .SetImplementationFlags(MethodImplAttributes.Runtime | MethodImplAttributes.Managed);
                builder.DefineMethod("Invoke", MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.NewSlot |
                        MethodAttributes.Virtual, returnType, parameters)
                    .SetImplementationFlags(MethodImplAttributes.Runtime | MethodImplAttributes.Managed);
                return builder.CreateType();
            }
        });

    private static nint Pin(Delegate entry)
    {
        lock (Entries)
            Entries.Add(entry);
        return Marshal.GetFunctionPointerForDelegate(entry);
    }

    /// <summary>Zeroed native memory that lives as long as the class or method that uses it.</summary>
    internal static nint Allocate(int size)
    {
        nint memory = Marshal.AllocHGlobal(size);
        new Span<byte>((void*)memory, size).Clear();
        return memory;
    }

    private static nint Utf8(string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        nint memory = Allocate(bytes.Length + 1);
        Marshal.Copy(bytes, 0, memory, bytes.Length);
        return memory;
    }
}

public static class ClassInjectorBase
{
    /// <summary>The managed object bound to a native object of an injected class, if any.</summary>
    public static unsafe object? GetMonoObjectFromIl2CppPointer(nint pointer)
    {
        if (pointer == 0 || !ClassInjector.HandleSlots.TryGetValue(IL2CPP.il2cpp_object_get_class(pointer), out int offset))
            return null;
        nint handle = *(nint*)(pointer + offset);
        return handle == 0 ? null : GCHandle.FromIntPtr(handle).Target;
    }
}

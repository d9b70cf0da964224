/*
 * Wraps a managed job delegate in an emitted IL2CPP-registered object whose native instance
 * Unity's job scheduler can call. Create checks the delegate shape (ref payload, IntPtr, IntPtr,
 * ref ranges, int), adapts it through NativeJobPayloadBridge, and registers the payload type. It
 * then checks the ranges type against native JobRanges. On the first request for each pair of
 * delegate type and kind, it emits and registers a subclass of Il2CppSystem.Object and caches it
 * under Gate. Each call then allocates and pins a native instance, stores the delegate and a
 * FailureState in its fields, and returns a NativeJobCallback that shares that FailureState. The
 * emitted Invoke forwards to the delegate, records the first exception before rethrowing it, and
 * keeps a per-thread invocation depth.
 */
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;
using Il2CppInterop.Runtime.Startup;

namespace Il2CppInterop.Runtime.Injection
{
    /// <summary>
    /// Identifies the native scheduler that may invoke a generated job callback.
    /// </summary>
    public enum NativeJobCallbackKind
    {
        /// <summary>
        /// A managed job invoked by the native scheduler.
        /// </summary>
        Scheduled,

        /// <summary>
        /// An animation job.
        /// </summary>
        Animation
    }

    /// <summary>
    /// Marks an emitted job callback method and records whether it accepts null ranges.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class NativeJobCallbackMethodAttribute : Attribute
    {
        /// <summary>
        /// Defaults to not accepting null ranges, the same as passing false.
        /// </summary>
        public NativeJobCallbackMethodAttribute() : this(false)
        {
        }

        /// <summary>
        /// EmitTarget applies this constructor with true only for the Animation kind.
        /// </summary>
        public NativeJobCallbackMethodAttribute(bool allowsNullRanges)
            => AllowsNullRanges = allowsNullRanges;

        public bool AllowsNullRanges { get; }
    }

    /// <summary>
    /// Owns one registered managed delegate and exposes its native IL2CPP target.
    /// The native wrapper must remain strongly referenced while Unity may invoke the target.
    /// </summary>
    public sealed class NativeJobCallback
    {
        /// <summary>
        /// Held around the Bindings lookup, and around the emission and registration done on a
        /// cache miss, so two concurrent Create calls for the same key emit only one type.
        /// </summary>
        internal static readonly object Gate = new();

        /// <summary>
        /// Keyed by the adapted delegate type, not the caller's delegate type, together with the
        /// kind; each key is emitted and registered in IL2CPP once.
        /// </summary>
        private static readonly Dictionary<(Type, NativeJobCallbackKind), Binding> Bindings = new();

        /// <summary>
        /// Run-only dynamic assembly that holds every emitted callback type and the access-grant
        /// attribute type.
        /// </summary>
        private static readonly AssemblyBuilder EmissionAssembly =
            AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("Il2CppNativeJobCallbacks"), AssemblyBuilderAccess.Run);

        /// <summary>
        /// The same instance is stored in the emitted object's _failure field, so exceptions caught
        /// inside the native callback surface through FirstException and ThrowIfFailed.
        /// </summary>
        private readonly FailureState failure;

        /// <summary>
        /// Static initializers run in textual order: this must follow EmissionAssembly, and
        /// AccessGrantConstructor must follow this, because EmitAccessGrantAttribute defines its
        /// type in this module.
        /// </summary>
        internal static readonly ModuleBuilder EmissionModule =
            EmissionAssembly.DefineDynamicModule("Il2CppNativeJobCallbacks");

        private static readonly ConstructorInfo AccessGrantConstructor = EmitAccessGrantAttribute();

        /// <summary>
        /// Simple names of assemblies that already carry a grant attribute, so each assembly gets
        /// one attribute for the whole process.
        /// </summary>
        private static readonly HashSet<string> AccessGrantedAssemblies = new(StringComparer.Ordinal);

        /// <summary>
        /// Per-thread nesting count: the emitted Invoke increments it before its try block and
        /// decrements it in its finally, so a callback that runs another callback on the same
        /// thread gives depth 2.
        /// </summary>
        [ThreadStatic] private static int invocationDepth;

        /// <summary>
        /// Gives each emitted type a distinct name; it is only advanced inside EmitTarget, which
        /// Create reaches only under Gate.
        /// </summary>
        private static long targetTypeSequence;

        internal static bool IsInvoking => invocationDepth != 0;

        internal static void EnterInvocation() => invocationDepth++;

        internal static void ExitInvocation() => invocationDepth--;

        /// <summary>
        /// The payload type of the delegate as the caller passed it, taken before adaptation, so it
        /// can differ from the payload type registered natively.
        /// </summary>
        internal Type ManagedPayloadType { get; }

        /// <summary>
        /// Only Create constructs instances, after the native object and its fields are fully set
        /// up.
        /// </summary>
        private NativeJobCallback(
            Il2CppSystem.Object target,
            Il2CppSystem.Type payloadType,
            Type managedPayloadType,
            FailureState failure)
        {
            Target = target;
            PayloadType = payloadType;
            ManagedPayloadType = managedPayloadType;
            this.failure = failure;
        }

        /// <summary>
        /// Wraps the same native pointer as the emitted instance, but is a separate wrapper created
        /// before that instance switches to a weak native reference.
        /// </summary>
        public Il2CppSystem.Object Target { get; }

        /// <summary>
        /// Managed System.Type object for the registered native payload class, not for the managed
        /// payload type.
        /// </summary>
        public Il2CppSystem.Type PayloadType { get; }

        /// <summary>
        /// Gets the first exception raised by the user delegate, if any.
        /// </summary>
        public Exception? FirstException => failure.FirstException;

        /// <summary>
        /// Rethrows the first recorded delegate exception, preserving its original stack.
        /// </summary>
        public void ThrowIfFailed() => failure.ThrowIfFailed();

        /// <summary>
        /// Feeds the same first-wins store that the emitted catch block uses, so it has no effect
        /// once an exception has been recorded.
        /// </summary>
        internal void RecordFailure(Exception error) => failure.Record(error);

        /// <summary>
        /// Creates a scheduled job callback for a delegate of the form
        /// (ref payload, IntPtr, IntPtr, ref JobRanges, int).
        /// </summary>
        public static NativeJobCallback Create(
            Delegate callback,
            IReadOnlyDictionary<Type, Type>? attributeTypes = null)
            => Create(callback, NativeJobCallbackKind.Scheduled, attributeTypes);

        /// <summary>
        /// Creates a callback for the given scheduler kind.
        /// </summary>
        public static NativeJobCallback Create(
            Delegate callback,
            NativeJobCallbackKind kind,
            IReadOnlyDictionary<Type, Type>? attributeTypes = null)
        {
            ArgumentNullException.ThrowIfNull(callback);
            // Rejects any kind value outside the two declared members, such as
            // (NativeJobCallbackKind)2.
            ValidateKind(kind);

            var signature = ValidateSignature(callback.GetType());
            // The element type of the first ref parameter is the caller's payload; it is kept for
            // ManagedPayloadType.
            var callbackPayload = signature.GetParameters()[0].ParameterType.GetElementType()!;
            var callbackPayloadPlan = NativeJobPayloadPlan.Get(callbackPayload);
            // Adapt may return a delegate of a different type whose payload matches the plan, so
            // the signature is checked again and all later steps use the adapted delegate.
            callback = NativeJobPayloadBridge.Adapt(callback, signature, callbackPayloadPlan);
            signature = ValidateSignature(callback.GetType());
            var parameters = signature.GetParameters();
            var payload = parameters[0].ParameterType.GetElementType()!;
            var ranges = parameters[3].ParameterType.GetElementType()!;
            // Returns the native class pointer for the adapted payload; it is used in dataTypes
            // and to build PayloadType.
            var nativePayload = ValueTypeInjector.RegisterDataType(payload, attributeTypes);
            // Either returns the native JobRanges class or throws when the ranges type does not
            // match it.
            var nativeRanges = ResolveRanges(ranges);

            // Maps each managed value type in the signature to its native class for type
            // registration; a ranges type that is not a CLR value type, such as a proxy class, is
            // left out.
            var dataTypes = new Dictionary<Type, nint> { [payload] = nativePayload };
            if (ranges.IsValueType)
            {
                // Dictionary.Add would also throw on the duplicate key, but this check gives a
                // clear message first.
                if (ranges == payload)
                    throw new ArgumentException(
                        "Job payload and JobRanges must be distinct types.",
                        nameof(callback));
                dataTypes.Add(ranges, nativeRanges);
            }

            Binding binding;
            lock (Gate)
            {
                var key = (callback.GetType(), kind);
                // On a miss the type is emitted and registered while the lock is held.
                if (!Bindings.TryGetValue(key, out binding!))
                {
                    binding = EmitTarget(callback.GetType(), signature, kind);
                    ClassInjector.RegisterTypeInIl2Cpp(
                        binding.Type,
                        new RegisterTypeOptions { LogSuccess = false, DataTypes = dataTypes });
                    // Cached only after registration succeeds; if registration throws, nothing is
                    // stored, and the next call emits a new type under the next sequence number.
                    Bindings.Add(key, binding);
                }
            }

            var nativeType = new Il2CppSystem.Type(IL2CPP.il2cpp_type_get_object(IL2CPP.il2cpp_class_get_type(nativePayload)));
            // Allocates an instance of the class that RegisterTypeInIl2Cpp created for the emitted
            // type.
            var objectPointer = IL2CPP.il2cpp_object_new(
                Il2CppClassPointerStore.GetNativeClassPointer(binding.Type));
            if (objectPointer == IntPtr.Zero)
                throw new OutOfMemoryException("Native job callback allocation failed.");

            // Pins the native object while its managed wrapper is built and its fields are set;
            // the finally block frees the pin on success and on failure.
            var pin = IL2CPP.il2cpp_gchandle_new(objectPointer, pinned: true);
            if (pin == IntPtr.Zero)
                throw new InvalidOperationException("Native job callback pinning failed.");
            try
            {
                // The emitted constructor only chains to Il2CppSystem.Object(nint) with the native
                // pointer.
                var target = (Il2CppObjectBase)binding.Constructor.Invoke([objectPointer]);
                var failure = new FailureState();
                // The emitted constructor does not initialize these fields.
                binding.CallbackField.SetValue(target, callback);
                binding.FailureField.SetValue(target, failure);
                // Wraps the pointer before the injected instance is made weak, so the returned
                // Target is a distinct wrapper over the same native object.
                var retained = new Il2CppSystem.Object(target.Pointer);
                target.UseWeakNativeReference();
                ClassInjector.ProcessNewObject(target);
                // Keeps the managed wrapper, which holds the delegate and the failure state,
                // reachable until registration has finished.
                GC.KeepAlive(target);
                // Reports the caller's payload type, not the adapted one.
                return new NativeJobCallback(
                    retained,
                    nativeType,
                    callbackPayload,
                    failure);
            }
            finally
            {
                IL2CPP.il2cpp_gchandle_free(pin);
            }
        }

        internal static void ValidateKind(NativeJobCallbackKind kind)
        {
            if (kind is not (NativeJobCallbackKind.Scheduled or NativeJobCallbackKind.Animation))
                throw new ArgumentOutOfRangeException(nameof(kind));
        }

        /// <summary>
        /// Returns the delegate's own public Invoke method, which both Create and EmitTarget use as
        /// the signature to forward to.
        /// </summary>
        internal static MethodInfo ValidateSignature(Type type)
        {
            var invoke = type.GetMethod(
                "Invoke",
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);

            // Open generic delegates, types that are not delegates (Invoke is then absent) and
            // Invoke methods that return a value are all rejected.
            if (!typeof(MulticastDelegate).IsAssignableFrom(type) ||
                type.ContainsGenericParameters ||
                invoke is null ||
                invoke.ReturnType != typeof(void))
            {
                throw new ArgumentException(
                    "A closed managed void-returning job delegate is required.",
                    nameof(type));
            }

            var parameters = invoke.GetParameters();
            // Only plain ref is accepted at positions 0 and 3: an in parameter carries IsIn and a
            // required modifier, and an out parameter carries IsOut, so for example (in Payload,
            // ...) fails here.
            if (parameters.Length != 5 ||
                !parameters[0].ParameterType.IsByRef ||
                parameters[1].ParameterType != typeof(IntPtr) ||
                parameters[2].ParameterType != typeof(IntPtr) ||
                !parameters[3].ParameterType.IsByRef ||
                parameters[4].ParameterType != typeof(int) ||
                parameters.Any(parameter => parameter.IsIn ||
                        parameter.IsOut ||
                        parameter.GetRequiredCustomModifiers().Length != 0 ||
                        parameter.GetOptionalCustomModifiers().Length != 0))
            {
                throw new ArgumentException(
                    "Job callbacks require exactly (ref payload, IntPtr, IntPtr, ref JobRanges, int).",
                    nameof(type));
            }

            var payload = parameters[0].ParameterType.GetElementType()!;
            // Excludes reference types, ref structs such as Span<T>, primitives such as int, and
            // enums, which leaves user-defined structs.
            if (!payload.IsValueType || payload.IsByRefLike || payload.IsPrimitive || payload.IsEnum)
                throw new ArgumentException(
                    "The job payload must be a composite CLR value type with a supported native representation.",
                    nameof(type));

            return invoke;
        }

        private static unsafe IntPtr ResolveRanges(Type managedType)
        {
            // Looks up the native class by assembly, namespace and name; it is zero when the
            // runtime has no such class.
            var nativeClass = IL2CPP.GetIl2CppClass(
                "UnityEngine.CoreModule.dll",
                "Unity.Jobs.LowLevel.Unsafe",
                "JobRanges");
            if (nativeClass == IntPtr.Zero)
                throw new NotSupportedException(
                    "The native JobRanges value class is unavailable.");
            // Initializes the class before its size, flags and fields are queried.
            InjectorHelpers.InitializeClass((Il2CppClass*)nativeClass);
            if (!IL2CPP.il2cpp_class_is_valuetype(nativeClass) || IL2CPP.il2cpp_class_has_references(nativeClass))
                throw new NotSupportedException("Native JobRanges is not a reference-free value class.");

            // Proxy ranges types are checked by identity of the native class alone; their field
            // layout is not compared.
            if (typeof(Il2CppSystem.ValueType).IsAssignableFrom(managedType))
            {
                // The proxy must map to the native JobRanges class itself.
                if (Il2CppClassPointerStore.GetNativeClassPointer(managedType) != nativeClass)
                    throw new NotSupportedException(
                        "The callback ranges proxy does not identify native JobRanges.");

                // Forces static initialization of NativeValueReference for this proxy before the
                // class is returned.
                RuntimeHelpers.RunClassConstructor(
                    typeof(NativeValueReference<>).MakeGenericType(managedType).TypeHandle);
                return nativeClass;
            }

            // A CLR struct path: its declared managed layout must match the native class exactly.
            var declaredLayout = ManagedValueLayout.Create(managedType);
            uint nativeSize = 0;
            // il2cpp_class_value_size returns the value size and writes the alignment through its
            // ref argument, so nativeSize holds the alignment here; a managed struct one byte
            // shorter than native fails the first comparison.
            if (IL2CPP.il2cpp_class_value_size(nativeClass, ref nativeSize) != declaredLayout.Size ||
                nativeSize != declaredLayout.Alignment ||
                IL2CPP.il2cpp_class_array_element_size(nativeClass) != declaredLayout.Size)
                throw new NotSupportedException(
                    "The callback ranges size or alignment differs from native JobRanges.");

            // Managed fields by name; each native field removes its match, so any leftovers are
            // managed fields with no native counterpart.
            var expected = declaredLayout.Fields.ToDictionary(
                field => field.Field.Name,
                StringComparer.Ordinal);

            // Walks native fields with an opaque iterator until the call returns zero; static
            // fields are skipped because they are not part of the value.
            nint iterator = IntPtr.Zero;
            while (true)
            {
                var nativeField = IL2CPP.il2cpp_class_get_fields(nativeClass, ref iterator);
                if (nativeField == IntPtr.Zero)
                    break;
                if ((IL2CPP.il2cpp_field_get_flags(nativeField) & (int)FieldAttributes.Static) != 0)
                    continue;

                var name = IL2CPP.il2cpp_field_get_name_(nativeField);
                // A native field fails when its name is unknown or already matched, when its
                // offset differs, or when its type maps to another class. Native offsets include
                // the boxed object header, so a managed offset of 4 must equal
                // sizeof(Il2CppObject) + 4; checked throws OverflowException on overflow.
                if (name is null ||
                    !expected.Remove(name, out var field) ||
                    IL2CPP.il2cpp_field_get_offset(nativeField) !=
                        checked(sizeof(Il2CppObject) + field.Offset) ||
                    IL2CPP.il2cpp_class_from_type(IL2CPP.il2cpp_field_get_type(nativeField)) !=
                        Il2CppClassPointerStore.GetNativeClassPointer(field.Field.FieldType))
                    throw new NotSupportedException(
                        "The callback ranges fields differ from native JobRanges.");
            }

            if (expected.Count != 0)
                throw new NotSupportedException(
                    "The callback ranges contain fields absent from native JobRanges.");

            return nativeClass;
        }

        /// <summary>
        /// Builds a sealed subclass of Il2CppSystem.Object with private _callback and _failure
        /// fields, a pointer constructor and an Invoke method with the delegate's parameters, then
        /// returns reflected handles to the created type's members.
        /// </summary>
        private static Binding EmitTarget(
            Type delegateType,
            MethodInfo invoke,
            NativeJobCallbackKind kind)
        {
            var parameters = invoke.GetParameters();
            var parameterTypes = new Type[parameters.Length];
            var grantedTypes = new HashSet<Type>();
            // Every type that appears in the emitted code's fields, attribute and signature needs
            // a grant, so that the emitted assembly can reference non-public types.
            GrantSignatureAccess(delegateType, grantedTypes);
            GrantSignatureAccess(typeof(FailureState), grantedTypes);
            GrantSignatureAccess(typeof(NativeJobCallbackMethodAttribute), grantedTypes);
            GrantSignatureAccess(invoke.ReturnType, grantedTypes);
            for (var i = 0; i < parameters.Length; i++)
            {
                parameterTypes[i] = parameters[i].ParameterType;
                GrantSignatureAccess(parameterTypes[i], grantedTypes);
            }
            var typeBuilder = EmissionModule.DefineType(
                $"Il2CppNativeJobCallback_{++targetTypeSequence}",
                TypeAttributes.Public | TypeAttributes.Sealed,
                typeof(Il2CppSystem.Object));
            var callbackField = typeBuilder.DefineField(
                "_callback",
                delegateType,
                FieldAttributes.Private);
            var failureField = typeBuilder.DefineField(
                "_failure",
                typeof(FailureState),
                FieldAttributes.Private);

            var wrapperConstructorParameters = new[] { typeof(nint) };
            // Family | FamANDAssem has the same bit value as Public (4 | 2 = 6), so this
            // constructor is public.
            var wrapperConstructor = typeBuilder.DefineConstructor(
                MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.HideBySig | MethodAttributes.RTSpecialName | MethodAttributes.SpecialName,
                CallingConventions.HasThis,
                wrapperConstructorParameters);
            var constructorIl = wrapperConstructor.GetILGenerator();
            // The body passes the native pointer to the base constructor and returns; it leaves
            // both fields unset, so Create assigns them afterwards.
            constructorIl.Emit(OpCodes.Ldarg_0);
            constructorIl.Emit(OpCodes.Ldarg_1);
            constructorIl.Emit(OpCodes.Call, typeof(Il2CppSystem.Object).GetConstructor(wrapperConstructorParameters)!);
            constructorIl.Emit(OpCodes.Ret);
            // Named Invoke, with the delegate's exact parameter types; access again resolves to
            // Public.
            var method = typeBuilder.DefineMethod(
                nameof(Action<int>.Invoke),
                MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.HideBySig,
                CallingConventions.HasThis,
                typeof(void),
                parameterTypes);
            // Records that null ranges are allowed only for the Animation kind.
            method.SetCustomAttribute(new CustomAttributeBuilder(
                typeof(NativeJobCallbackMethodAttribute).GetConstructor([typeof(bool)])!,
                [kind == NativeJobCallbackKind.Animation]));
            var il = method.GetILGenerator();
            var errorLocal = il.DeclareLocal(typeof(Exception));
            // Track that a job callback is running on this thread.
            il.Emit(OpCodes.Call, typeof(NativeJobCallback)
                .GetMethod(nameof(EnterInvocation), BindingFlags.NonPublic | BindingFlags.Static)!);
            // The outer block becomes try/finally and the inner one try/catch: Enter; try { try {
            // _callback.Invoke(args) } catch (Exception e) { _failure.Record(e); throw; } }
            // finally { Exit }.
            il.BeginExceptionBlock();
            var protectedTail = il.BeginExceptionBlock();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, callbackField);
            for (var i = 0; i < parameters.Length; i++)
                il.Emit(OpCodes.Ldarg, (short)(i + 1));
            il.Emit(OpCodes.Callvirt, invoke);
            // A catch fall-through is invalid, so route the normal path through Leave before Catch.
            il.Emit(OpCodes.Leave, protectedTail);
            il.BeginCatchBlock(typeof(Exception));
            // The caught exception is stored, then passed with this object's FailureState to
            // Record.
            il.Emit(OpCodes.Stloc, errorLocal);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, failureField);
            il.Emit(OpCodes.Ldloc, errorLocal);
            il.Emit(OpCodes.Call, typeof(FailureState)
                .GetMethod(nameof(FailureState.Record), BindingFlags.Instance | BindingFlags.NonPublic, binder: null, [typeof(Exception)], modifiers: null)!);
            // Record the failure, then rethrow it to the caller.
            il.Emit(OpCodes.Rethrow);
            il.EndExceptionBlock();
            // Placed after the inner block ends so that ExitInvocation also runs when the
            // exception is rethrown.
            il.BeginFinallyBlock();
            il.Emit(OpCodes.Call, typeof(NativeJobCallback)
                .GetMethod(nameof(ExitInvocation), BindingFlags.NonPublic | BindingFlags.Static)!);
            il.EndExceptionBlock();
            il.Emit(OpCodes.Ret);
            // Binding holds members looked up on the created runtime type, because Create invokes
            // and sets them through reflection.
            var type = typeBuilder.CreateType()!;
            return new Binding(
                type,
                type.GetConstructor(wrapperConstructorParameters)!,
                type.GetField(
                    "_callback",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)!,
                type.GetField(
                    "_failure",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)!);
        }

        // Grants the emitted assembly access to the assembly of every type in a signature,
        // recursing into element, declaring and generic argument types.
        internal static void GrantSignatureAccess(Type type, HashSet<Type> visitedTypes)
        {
            // The visited set stops repeated walks, for example through a nested type whose
            // declaring type appears again as a generic argument.
            if (!visitedTypes.Add(type))
                return;

            // Grants are keyed by simple assembly name, the form the attribute takes.
            var assemblyName = type.Assembly.GetName().Name!;
            if (!AccessGrantedAssemblies.Contains(assemblyName))
            {
                EmissionAssembly.SetCustomAttribute(new CustomAttributeBuilder(
                    AccessGrantConstructor,
                    [assemblyName]));
                AccessGrantedAssemblies.Add(assemblyName);
            }

            // Element types let ref, array and pointer types reach their underlying type, for
            // example ref Payload to Payload.
            if (type.HasElementType)
                GrantSignatureAccess(type.GetElementType()!, visitedTypes);
            if (type.DeclaringType is not null)
                GrantSignatureAccess(type.DeclaringType, visitedTypes);

            // Generic arguments are walked too, so List<Payload> grants the assembly of Payload as
            // well.
            if (type.IsGenericType)
                foreach (var argument in type.GetGenericArguments())
                    GrantSignatureAccess(argument, visitedTypes);
        }

        /// <summary>
        /// Defines in the emitted module an attribute named
        /// System.Runtime.CompilerServices.IgnoresAccessChecksToAttribute, which the runtime
        /// matches by full name to let the emitted assembly reference non-public members of the
        /// named assembly.
        /// </summary>
        private static ConstructorInfo EmitAccessGrantAttribute()
        {
            var attributeBuilder = EmissionModule.DefineType(
                "System.Runtime.CompilerServices.IgnoresAccessChecksToAttribute",
                TypeAttributes.Public | TypeAttributes.Sealed,
                typeof(Attribute));
            // Limited to assemblies, with AllowMultiple set, so one instance can be applied for
            // each granted assembly.
            attributeBuilder.SetCustomAttribute(new CustomAttributeBuilder(
                typeof(AttributeUsageAttribute).GetConstructor([typeof(AttributeTargets)])!,
                [AttributeTargets.Assembly],
                [typeof(AttributeUsageAttribute).GetProperty(nameof(AttributeUsageAttribute.AllowMultiple))!],
                [true]));

            var assemblyNameField = attributeBuilder.DefineField(
                "_assemblyName",
                typeof(string),
                FieldAttributes.Private | FieldAttributes.InitOnly);
            var constructor = attributeBuilder.DefineConstructor(
                MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.HideBySig | MethodAttributes.RTSpecialName | MethodAttributes.SpecialName,
                CallingConventions.HasThis,
                [typeof(string)]);
            var constructorIl = constructor.GetILGenerator();
            constructorIl.Emit(OpCodes.Ldarg_0);
            // Attribute's parameterless constructor is protected, so it is looked up with
            // NonPublic.
            constructorIl.Emit(
                OpCodes.Call,
                typeof(Attribute).GetConstructor(
                    BindingFlags.Instance | BindingFlags.NonPublic,
                    binder: null,
                    Type.EmptyTypes,
                    modifiers: null)!);
            constructorIl.Emit(OpCodes.Ldarg_0);
            constructorIl.Emit(OpCodes.Ldarg_1);
            constructorIl.Emit(OpCodes.Stfld, assemblyNameField);
            constructorIl.Emit(OpCodes.Ret);

            var assemblyNameProperty = attributeBuilder.DefineProperty(
                "AssemblyName",
                PropertyAttributes.None,
                typeof(string),
                Type.EmptyTypes);
            var getter = attributeBuilder.DefineMethod(
                "get_AssemblyName",
                MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.HideBySig | MethodAttributes.SpecialName,
                CallingConventions.HasThis,
                typeof(string),
                Type.EmptyTypes);
            var getterIl = getter.GetILGenerator();
            getterIl.Emit(OpCodes.Ldarg_0);
            getterIl.Emit(OpCodes.Ldfld, assemblyNameField);
            getterIl.Emit(OpCodes.Ret);
            assemblyNameProperty.SetGetMethod(getter);

            // The constructor comes from the created type, because a constructor builder cannot
            // back CustomAttributeBuilder after emission is finished.
            return attributeBuilder.CreateType()!.GetConstructor([typeof(string)])!;
        }

        /// <summary>
        /// Cached per delegate type and kind; Create uses Constructor to wrap each new native
        /// object and the two fields to set the delegate and failure state.
        /// </summary>
        private sealed record Binding(
            Type Type,
            ConstructorInfo Constructor,
            FieldInfo CallbackField,
            FieldInfo FailureField);

        /// <summary>
        /// A first-wins exception store shared between the emitted Invoke, which records into it
        /// from job threads, and the NativeJobCallback that reports from it.
        /// </summary>
        internal sealed class FailureState
        {
            private ExceptionDispatchInfo? first;

            internal Exception? FirstException => Volatile.Read(ref first)?.SourceException;

            /// <summary>
            /// Rethrows with the recorded original stack trace; does nothing when no exception has
            /// been recorded.
            /// </summary>
            internal void ThrowIfFailed() => Volatile.Read(ref first)?.Throw();

            internal void Record(Exception error)
            {
                // The plain read skips the capture once an exception is stored; the
                // compare-exchange against null keeps only the first of several concurrent
                // recordings, and a capture that loses the race is discarded.
                if (Volatile.Read(ref first) is null)
                    Interlocked.CompareExchange(
                        ref first,
                        ExceptionDispatchInfo.Capture(error),
                        null);
            }
        }
    }
}

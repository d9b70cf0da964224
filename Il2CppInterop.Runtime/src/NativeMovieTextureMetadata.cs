/*
 * Checks that the running IL2CPP process matches one exact Windows x64 metadata layout, then
 * builds a native MovieTexture class under the original Texture class, attaches attribute metadata
 * to it, and routes native calls on its methods to managed static bodies. The constructor checks
 * the platform, the module hash, the dependency classes and the Texture, UnityEngine.Object and
 * System.Object chain before it creates the class, and it disposes everything it built if any step
 * throws. A caller must then call Retain, which holds a native job and makes Dispose a no-op, and
 * then bind one set of bodies through BindBodies. Native entry points look up the calling method
 * in a shared static table, recheck the retained context and the receiver class, and forward to
 * the bound bodies. Any exception is captured into a native frame instead of crossing the
 * unmanaged boundary.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Il2CppInterop.Common;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.FieldInfo;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.PropertyInfo;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Type;
using Il2CppInterop.Runtime.Startup;

namespace Il2CppInterop.Runtime.Injection;

/// <summary>
/// Injects the native MovieTexture class for Windows x64 Unity 2022.2.16 and dispatches its
/// eleven source methods to bound managed bodies.
/// </summary>
internal sealed partial class NativeMovieTextureMetadata : IDisposable
{
    #region Constants
    /// <summary>
    /// Names both the image that holds AudioClip and the new class, and the module the managed
    /// wrapper type must come from; BindBodies strips the extension to compare assembly names.
    /// </summary>
    private const string AssemblyName = "UnityEngine.AudioModule.dll";
    private const string CoreModule = "UnityEngine.CoreModule.dll";
    private const string Namespace = "UnityEngine";
    #endregion

    #region Source callbacks
    /// <summary>
    /// Holds one native method pointer per Operation, indexed by the enum's integer value.
    /// RequireDispatch checks that the shared table entry still matches the slot here, and
    /// UnregisterMethods skips zero slots.
    /// </summary>
    private readonly nint[] methods = new nint[11];

    /// <summary>
    /// Stored per native method pointer in the static Methods table, so a static callback can reach
    /// instance state such as the bound bodies and the expected AudioClip class.
    /// </summary>
    private readonly record struct Dispatch(NativeMovieTextureMetadata Owner, Operation Operation);

    /// <summary>
    /// The integer values index the methods array and follow the order of the expectedMethods names
    /// in AttachAttributes, so the 11 members must not be reordered independently.
    /// </summary>
    private enum Operation
    {
        FeatureRemoved,
        Construct,
        Play,
        Stop,
        Pause,
        AudioClip,
        Loop,
        SetLoop,
        IsPlaying,
        IsReady,
        Duration,
    }

    /// <summary>
    /// Gives a non-generic base so the bodies field can hold bodies bound for any wrapper type;
    /// each native callback shape maps to one abstract member.
    /// </summary>
    private abstract class Bodies
    {
        internal abstract Type WrapperType { get; }
        internal abstract void FeatureRemoved();
        internal abstract void Invoke(nint self, Operation operation);
        internal abstract bool ReadBoolean(nint self, Operation operation);
        internal abstract void SetLoop(nint self, bool value);
        internal abstract nint AudioClip(nint self, nint frame, nint expectedClass);
        internal abstract float Duration(nint self);
    }

    /// <summary>
    /// Holds the eleven delegates checked by BindBodies. Each instance call turns the native
    /// pointer into the pooled wrapper T and keeps that wrapper reachable until the body returns.
    /// </summary>
    private sealed class Bodies<T> : Bodies
        where T : Il2CppObjectBase
    {
        private readonly Action featureRemoved;
        private readonly Action<T> initialize;
        private readonly Action<T> play;
        private readonly Action<T> stop;
        private readonly Action<T> pause;
        private readonly Func<T, Il2CppObjectBase?> audioClip;
        private readonly Func<T, bool> loop;
        private readonly Action<T, bool> setLoop;
        private readonly Func<T, bool> isPlaying;
        private readonly Func<T, bool> isReady;
        private readonly Func<T, float> duration;

        /// <summary>
        /// InitializeTextureBase compares a receiver's runtime type with this, so only the exact
        /// bound wrapper type passes.
        /// </summary>
        internal override Type WrapperType => typeof(T);

        internal Bodies(
            Action featureRemoved,
            Action<T> initialize,
            Action<T> play,
            Action<T> stop,
            Action<T> pause,
            Func<T, Il2CppObjectBase?> audioClip,
            Func<T, bool> loop,
            Action<T, bool> setLoop,
            Func<T, bool> isPlaying,
            Func<T, bool> isReady,
            Func<T, float> duration)
        {
            this.featureRemoved = featureRemoved;
            this.initialize = initialize;
            this.play = play;
            this.stop = stop;
            this.pause = pause;
            this.audioClip = audioClip;
            this.loop = loop;
            this.setLoop = setLoop;
            this.isPlaying = isPlaying;
            this.isReady = isReady;
            this.duration = duration;
        }

        internal override void FeatureRemoved() => featureRemoved();

        internal override void Invoke(nint self, Operation operation)
        {
            // Only the constructor and the three void playback operations are valid here; any
            // other Operation throws, and the calling native entry point turns that into a
            // captured failure.
            Action<T> body = operation switch
            {
                Operation.Construct => initialize,
                Operation.Play => play,
                Operation.Stop => stop,
                Operation.Pause => pause,
                _ => throw new InvalidOperationException("Unexpected MovieTexture action.")
            };
            // Wrap runs before the try, so a missing or mismatched wrapper throws before any body
            // runs.
            T receiver = Wrap(self);
            try { body(receiver); }
            finally { GC.KeepAlive(receiver); }
        }

        internal override bool ReadBoolean(nint self, Operation operation)
        {
            // Covers the three Boolean getters; SetLoop, AudioClip and Duration have their own
            // members because their native signatures differ.
            Func<T, bool> body = operation switch
            {
                Operation.Loop => loop,
                Operation.IsPlaying => isPlaying,
                Operation.IsReady => isReady,
                _ => throw new InvalidOperationException("Unexpected MovieTexture Boolean getter.")
            };
            T receiver = Wrap(self);
            try { return body(receiver); }
            finally { GC.KeepAlive(receiver); }
        }

        internal override void SetLoop(nint self, bool value)
        {
            T receiver = Wrap(self);
            try { setLoop(receiver, value); }
            finally { GC.KeepAlive(receiver); }
        }

        /// <summary>
        /// frame is the native exception frame claimed by ReadAudioClip, and expectedClass is the
        /// original AudioClip class pointer saved by the constructor.
        /// </summary>
        internal override nint AudioClip(nint self, nint frame, nint expectedClass)
        {
            T receiver = Wrap(self);
            Il2CppObjectBase? clip = null;
            try
            {
                clip = audioClip(receiver);
                // A null wrapper and a wrapper whose Pointer is zero both become a native null
                // return.
                nint pointer = clip?.Pointer ?? 0;
                // A non-null result must be an AudioClip or a subclass of it; for example, a body
                // returning a Texture wrapper throws here, and the native caller receives 0 with
                // the exception captured.
                if (pointer != 0 && !IL2CPP.il2cpp_class_is_assignable_from(
                    expectedClass, IL2CPP.il2cpp_object_get_class(pointer)))
                    throw new InvalidCastException(
                        "MovieTexture returned an object that is not an AudioClip.");
                // The returned pointer is handed to the frame through PreserveReturn before it is
                // returned.
                NativeCallbackExceptions.PreserveReturn(frame, pointer);
                return pointer;
            }
            finally
            {
                // Both wrappers stay reachable until the raw pointer has been recorded, so neither
                // can be collected while only its address is held.
                GC.KeepAlive(clip);
                GC.KeepAlive(receiver);
            }
        }

        internal override float Duration(nint self)
        {
            T receiver = Wrap(self);
            try { return duration(receiver); }
            finally { GC.KeepAlive(receiver); }
        }

        /// <summary>
        /// Il2CppObjectPool.Get&lt;T&gt; supplies the managed wrapper for the native pointer. The
        /// result is rejected if it is null, if its runtime type is a subclass rather than exactly
        /// T, or if its Pointer differs from self.
        /// </summary>
        private static T Wrap(nint self)
        {
            T receiver = Il2CppObjectPool.Get<T>(self) ??
                throw new InvalidOperationException("MovieTexture has no native wrapper.");
            return receiver.GetType() == typeof(T) && receiver.Pointer == self
                ? receiver
                : throw new InvalidOperationException(
                    "The MovieTexture wrapper did not retain its native receiver.");
        }
    }

    /// <summary>
    /// Scratch state for BindBodies: the wrapper type that every callback must be declared on and
    /// take as its receiver, and the set of methods already bound, used to refuse one method for
    /// two operations.
    /// </summary>
    private struct AttachedCallbacks<T>
        where T : Il2CppObjectBase
    {
        public Type wrapper;
        public HashSet<MethodInfo> callbacks;
    }
    #endregion

    #region Lifetime
    /// <summary>
    /// Captured once; RequireContext compares it with the current Instance, so a replaced runtime
    /// fails every later call.
    /// </summary>
    private readonly Il2CppInteropRuntime runtime;
    /// <summary>
    /// The domain at construction; ValidateEnvironment and RequireContext require the current
    /// domain to be this same pointer.
    /// </summary>
    private readonly nint domain;
    private NativeAttributeReflection? attributeReflection;
    /// <summary>
    /// Texture's class pointer, set by RequireTextureBase only after all checks pass; BindBodies
    /// requires the wrapper's base type to map to it.
    /// </summary>
    private nint nativeTexture;
    /// <summary>
    /// Texture's parameterless constructor, run on each new receiver by InitializeTextureBase.
    /// </summary>
    private nint baseConstructor;
    /// <summary>
    /// The original AudioClip class; ReadAudioClip passes it as the class every returned clip must
    /// be assignable to.
    /// </summary>
    private nint audioClip;
    /// <summary>
    /// Key into InjectorHelpers.s_InjectedClasses; Dispose removes that entry only when it is
    /// nonzero.
    /// </summary>
    private long classToken;
    /// <summary>
    /// Set by Retain. While it is true, Dispose returns without doing anything, and while it is
    /// false, RequireContext fails.
    /// </summary>
    private bool retained;
    private bool disposed;
    private NativeMethodParameterReflection? parameterReflection;
    private Bodies? bodies;

    /// <summary>
    /// Builds attribute records for the class, for each of its 11 methods and their parameter
    /// entries, and for its 5 properties, and stores them in a NativeAttributeReflection. The
    /// EditorBrowsableState enum is checked first because its argument is declared through a 4-byte
    /// Int32 value type with no references or finalizer.
    /// </summary>
    private unsafe void AttachAttributes(INativeClassStruct klass)
    {
        // Resolved by assembly, namespace, name and a fixed type token; RequireNativeClass throws
        // on any mismatch.
        INativeClassStruct exclusionState = RequireNativeClass("System.dll",
            "System.ComponentModel", "EditorBrowsableState", 0x0200_0274);
        nint intClass = Il2CppClassPointerStore<int>.NativeClassPtr;
        nint stringClass = Il2CppClassPointerStore<string>.NativeClassPtr;
        nint booleanClass = Il2CppClassPointerStore<bool>.NativeClassPtr;
        // il2cpp_class_value_size both returns a size and writes one here; both must equal
        // sizeof(int), which is 4.
        uint exclusionStateSize = 0;
        if (intClass == 0 || stringClass == 0 || booleanClass == 0 ||
            !exclusionState.ValueType || !exclusionState.EnumType ||
            IL2CPP.il2cpp_class_has_references(exclusionState.Pointer) ||
            exclusionState.HasFinalize ||
            exclusionState.ByValArg.Type != Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE ||
            !IsType((Il2CppTypeStruct*)IL2CPP.il2cpp_class_enum_basetype(exclusionState.Pointer),
                intClass, Il2CppTypeEnum.IL2CPP_TYPE_I4) ||
            IL2CPP.il2cpp_class_value_size(exclusionState.Pointer, ref exclusionStateSize)
                != sizeof(int) || exclusionStateSize != sizeof(int) ||
            !IsType((Il2CppTypeStruct*)IL2CPP.il2cpp_class_get_type(stringClass), stringClass,
                Il2CppTypeEnum.IL2CPP_TYPE_STRING) ||
            !IsType((Il2CppTypeStruct*)IL2CPP.il2cpp_class_get_type(booleanClass), booleanClass,
                Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN))
            throw new NotSupportedException(
                "MovieTexture attributes require native Int32 enum, String and Boolean representations.");

        // Each constructor is resolved by its parameter classes: EditorBrowsableAttribute takes
        // the enum, ObsoleteAttribute takes a string and a Boolean, and the two Unity attributes
        // take no arguments.
        nint hideInEditor = RequireAttributeConstructor("System.dll", "System.ComponentModel",
            "EditorBrowsableAttribute", 0x0200_0273, 0x0600_0FA0, exclusionState.Pointer);
        nint excludeFromPreset = RequireAttributeConstructor(CoreModule, Namespace,
            "ExcludeFromPresetAttribute", 0x0200_016E, 0x0600_0E3F);
        nint excludeFromFactory = RequireAttributeConstructor(CoreModule, Namespace,
            "ExcludeFromObjectFactoryAttribute", 0x0200_017E, 0x0600_0E9B);
        nint obsolete = RequireAttributeConstructor("mscorlib.dll", "System", "ObsoleteAttribute",
            0x0200_0122, 0x0600_0959, stringClass, booleanClass);
        // Shared empty arrays used for every owner or constructor with nothing to attach.
        NativeAttributeReflection.Declaration[] none = Array.Empty<NativeAttributeReflection.Declaration>();
        NativeAttributeReflection.Argument[] noArguments =
            Array.Empty<NativeAttributeReflection.Argument>();
        // One Obsolete declaration, carrying the removal message, is reused for the class, for
        // Play, Stop and Pause, and for all five properties.
        NativeAttributeReflection.Declaration removal = new(obsolete,
            new[]
            {
                new NativeAttributeReflection.Argument(stringClass,
                    "MovieTexture is removed. Use VideoPlayer instead.", 0),
                new NativeAttributeReflection.Argument(booleanClass, null, 1)
            }, null);
        var removed = new[] { removal };
        // The class receives four attributes: EditorBrowsable with the enum argument,
        // ExcludeFromPreset, ExcludeFromObjectFactory and the shared Obsolete declaration.
        var klassAttributes = new[]
        {
            new NativeAttributeReflection.Declaration(hideInEditor,
                new[] { new NativeAttributeReflection.Argument(exclusionState.Pointer, null, 1) }, null),
            new NativeAttributeReflection.Declaration(excludeFromPreset, noArguments, null),
            new NativeAttributeReflection.Declaration(excludeFromFactory, noArguments, null),
            removal
        };

        unsafe
        {
            // Reads property_count and properties straight from the 29.1 class layout, which
            // ValidateEnvironment has confirmed is the active handler.
            var nativeClass = (NativeClassStructHandler_29_1.Il2CppClass_29_1*)klass.Pointer;
            // The class built by AttachMethods must have exactly 11 methods and 5 properties, or
            // no record is created.
            if (klass.MethodCount != 11 || klass.Methods == null ||
                nativeClass->property_count != 5 || nativeClass->properties == null)
                throw new InvalidOperationException(
                    "MovieTexture attribute ownership requires all source methods and properties.");
            // The capacity is the exact record count: 1 class entry, 11 method entries, 12
            // parameter entries (10 methods without parameters add one each, set_loop adds two)
            // and 5 property entries, giving 1 + 11 + 12 + 5 = 29.
            var records = new List<NativeAttributeReflection.Entry>(29)
            {
                new(klass.Pointer, NativeAttributeReflection.OwnerKind.Class, 0, klassAttributes)
            };
            // Same order as the Operation enum; index 7, set_loop, is the only method expected to
            // take a parameter.
            var expectedMethods = new[]
            {
                "FeatureRemoved", ".ctor", "Play", "Stop", "Pause", "get_audioClip", "get_loop",
                "set_loop", "get_isPlaying", "get_isReadyToPlay", "get_duration"
            };
            for (int i = 0; i < expectedMethods.Length; i++)
            {
                var method = UnityVersionHandler.Wrap(klass.Methods[i]);
                // Each slot must be declared on this class and have the expected name and
                // parameter count, so a reordered or foreign method table fails before any record
                // is added.
                if (method is null || method.Class != klass.ClassPointer ||
                    Marshal.PtrToStringUTF8(method.Name) != expectedMethods[i] ||
                    method.ParametersCount != (i == 7 ? 1 : 0))
                    throw new InvalidOperationException(
                        "MovieTexture attributes have an inconsistent method owner: " +
                        expectedMethods[i]);
                // Indices 2, 3 and 4 are Play, Stop and Pause, the only methods marked obsolete;
                // every other method gets an empty attribute list.
                var methodAttributes = i is 2 or 3 or 4 ? removed : none;
                records.Add(new(method.Pointer, NativeAttributeReflection.OwnerKind.Method, 0,
                    methodAttributes));
                // The loop starts at -1, so each method gets one more parameter entry than it has
                // parameters: only -1 for most methods, and -1 and 0 for set_loop.
                for (int parameter = -1; parameter < method.ParametersCount; parameter++)
                    records.Add(new(method.Pointer, NativeAttributeReflection.OwnerKind.Parameter,
                        parameter, none));
            }
            var expectedProperties = new[]
            {
                "audioClip", "loop", "isPlaying", "isReadyToPlay", "duration"
            };
            for (int i = 0; i < expectedProperties.Length; i++)
            {
                // Property structs lie next to each other, so the address steps by the version
                // handler's struct size rather than by a managed sizeof.
                var property = (Il2CppPropertyInfo*)((byte*)nativeClass->properties +
                    i * UnityVersionHandler.propertyInfoStructHandler.Size());
                INativePropertyInfoStruct? wrapped = UnityVersionHandler.Wrap(property);
                if (wrapped is null || wrapped.Parent != klass.ClassPointer ||
                    Marshal.PtrToStringUTF8(wrapped.Name) != expectedProperties[i])
                    throw new InvalidOperationException(
                        "MovieTexture attributes have an inconsistent property owner: " +
                        expectedProperties[i]);
                // Every property gets the shared Obsolete declaration.
                records.Add(new(wrapped.Pointer, NativeAttributeReflection.OwnerKind.Property, 0,
                    removed));
            }
            // The reflection object keeps the records and is released in Dispose.
            attributeReflection = new NativeAttributeReflection(records);
        }
    }

    /// <summary>
    /// Resolves an attribute class, then its constructor by parameter classes. The constructor must
    /// be declared on that class, carry the given token, be compiled with a method pointer and
    /// invoker, sit in no vtable slot (ushort.MaxValue), and return void. The access bits
    /// FamANDAssem (2) and Family (4) combine to 6, which is public access in ECMA-335 metadata.
    /// </summary>
    private static unsafe nint RequireAttributeConstructor(string assembly, string ns, string name,
        uint classToken, uint methodToken, params nint[] arguments)
    {
        INativeClassStruct owner = RequireNativeClass(assembly, ns, name, classToken);
        nint pointer = NativeAttributeReflection.Constructor(assembly, ns, name, arguments);
        var method = UnityVersionHandler.Wrap((Il2CppMethodInfo*)pointer);
        if (owner.ValueType || owner.EnumType || method is null ||
            method.Class != owner.ClassPointer ||
            method.Token != methodToken ||
            method.Flags != (Il2CppMethodFlags.METHOD_ATTRIBUTE_FAM_AND_ASSEM |
                Il2CppMethodFlags.METHOD_ATTRIBUTE_FAMILY |
                Il2CppMethodFlags.METHOD_ATTRIBUTE_HIDE_BY_SIG |
                Il2CppMethodFlags.METHOD_ATTRIBUTE_SPECIAL_NAME |
                Il2CppMethodFlags.METHOD_ATTRIBUTE_RT_SPECIAL_NAME) ||
            method.Slot != ushort.MaxValue || method.IsGeneric || method.IsInflated ||
            method.MethodPointer == 0 || method.InvokerMethod == 0 ||
            !IsType(method.ReturnType, Il2CppClassPointerStore<Il2CppSystem.Void>.NativeClassPtr,
                Il2CppTypeEnum.IL2CPP_TYPE_VOID))
            throw new NotSupportedException(
                "A native MovieTexture attribute constructor differs from its inspected identity: " + name);
        return pointer;
    }

    /// <summary>Initializes and publishes the injected native MovieTexture declaration.</summary>
    internal unsafe NativeMovieTextureMetadata()
    {
        // Holds a native job only while the constructor runs; the finally block releases it on
        // success and on failure, and the long-lived hold is taken separately by Retain.
        runtime = Il2CppInteropRuntime.Instance;
        runtime.RetainNativeJob();
        try
        {
            domain = IL2CPP.il2cpp_domain_get();
            ValidateEnvironment();
            // AudioClip must be an ordinary reference class; its image becomes Image, where the
            // new class is placed.
            INativeClassStruct originalClip = RequireNativeClass(AssemblyName, Namespace,
                "AudioClip", 0x0200_0005);
            if (originalClip.ValueType || originalClip.EnumType ||
                originalClip.ByValArg.Type != Il2CppTypeEnum.IL2CPP_TYPE_CLASS)
                throw new NotSupportedException(
                    "MovieTexture requires the original native AudioClip reference type.");
            audioClip = originalClip.Pointer;
            Image = (nint)originalClip.Image;
            // The image must not already contain a class named MovieTexture, so the injected class
            // never shares its name with an existing one.
            if (IL2CPP.GetIl2CppClass(AssemblyName, Namespace, "MovieTexture") != 0)
                throw new NotSupportedException(
                    "MovieTexture preparation cannot replace an existing native class.");
            // All base checks run before InjectorHelpers.Setup, so a mismatched Texture stops
            // construction before any injection state is set up.
            INativeClassStruct baseClass = RequireTextureBase();
            InjectorHelpers.Setup();
            InjectorHelpers.EnablePreparedTypeHandleResolution();
            INativeClassStruct created = CreateClass(baseClass);
            Class = created.Pointer;
            AttachMethods(created);
            // The hand-built class is marked fully initialized, with its size and vtable done, so
            // native initialization treats it as already complete.
            created.SizeInited = created.Initialized = created.InitializedAndNoError =
                created.IsVtableInitialized = true;
            AttachAttributes(created);
        }
        catch
        {
            // retained is still false here, so Dispose actually releases reflection data,
            // registrations and allocations before the exception is rethrown.
            Dispose();
            throw;
        }
        finally { runtime.ReleaseNativeJob(); }
    }

    /// <summary>
    /// Requires one exact combination of OS, architecture, Unity version, a 16-byte object header
    /// and the specific struct handlers whose layouts the raw pointer casts in this class assume.
    /// It then checks the live runtime, domain and thread, the Class::Init resolver's address and a
    /// hash of the whole GameAssembly file.
    /// </summary>
    private unsafe void ValidateEnvironment()
    {
        if (!OperatingSystem.IsWindows() ||
            RuntimeInformation.ProcessArchitecture != Architecture.X64 ||
            runtime.UnityVersion != new Version(2022, 2, 16) || sizeof(Il2CppObject) != 16 ||
            UnityVersionHandler.classStructHandler is not NativeClassStructHandler_29_1 ||
            UnityVersionHandler.fieldInfoStructHandler is not NativeFieldInfoStructHandler_24_0 ||
            UnityVersionHandler.methodInfoStructHandler is not NativeMethodInfoStructHandler_29_1 ||
            UnityVersionHandler.propertyInfoStructHandler is not NativePropertyInfoStructHandler_24_0 ||
            UnityVersionHandler.typeStructHandler is not NativeTypeStructHandler_27_0)
            throw new PlatformNotSupportedException(
                "MovieTexture requires Windows x64 Unity 2022.2.16 metadata.");
        // The calling thread must be attached to IL2CPP, and the domain and runtime must be the
        // ones captured at construction.
        if (!runtime.NativeJobsReady || !ReferenceEquals(runtime, Il2CppInteropRuntime.Instance) ||
            domain == 0 || domain != IL2CPP.il2cpp_domain_get() ||
            IL2CPP.il2cpp_thread_current() == 0)
            throw new InvalidOperationException(
                "MovieTexture preparation requires an attached live-domain thread and active runtime.");
        // The resolved Class::Init delegate must point to a fixed offset from the module's base
        // address; any other address fails.
        ProcessModule module = InjectorHelpers.Il2CppModule;
        if (InjectorHelpers.ClassInit is null ||
            Marshal.GetFunctionPointerForDelegate(InjectorHelpers.ClassInit) !=
                module.BaseAddress + 0x508B80)
            throw new InvalidOperationException(
                "MovieTexture requires the matched Class::Init resolver.");
        if (string.IsNullOrEmpty(module.FileName))
            throw new NotSupportedException("The loaded GameAssembly has no file identity.");
        using FileStream file = File.OpenRead(module.FileName);
        using SHA256 sha = SHA256.Create();
        if (Convert.ToHexString(sha.ComputeHash(file)) !=
            "9BEED2673A205A07F9CB00A6911CA7B3372F74F98F8AA05D90A021423980AA9B")
            throw new NotSupportedException(
                "GameAssembly differs from the inspected MovieTexture metadata contract.");
    }

    /// <summary>
    /// Looks up a class by name and requires that it is not injected, belongs to the named image,
    /// has the given type token, and is neither generic nor inflated. It then initializes the class
    /// and requires a completed, error-free initialization, a type that resolves back to the same
    /// class, and matching name and namespace strings.
    /// </summary>
    private static unsafe INativeClassStruct RequireNativeClass(string assembly, string ns,
        string name, uint token)
    {
        nint image = IL2CPP.GetIl2CppImage(assembly);
        nint klass = IL2CPP.GetIl2CppClass(assembly, ns, name);
        if (image == 0 || klass == 0 || RuntimeSpecificsStore.IsInjected(klass) ||
            IL2CPP.il2cpp_class_get_image(klass) != image ||
            IL2CPP.il2cpp_class_get_type_token(klass) != token ||
            IL2CPP.il2cpp_class_is_generic(klass) || IL2CPP.il2cpp_class_is_inflated(klass))
            throw new NotSupportedException(
                "An original native MovieTexture dependency is unavailable: " + name);
        // Initialization must happen before the wrapped flags are read, because the checks below
        // require them to be set.
        InjectorHelpers.InitializeClass((Il2CppClass*)klass);
        INativeClassStruct wrapped = UnityVersionHandler.Wrap((Il2CppClass*)klass) ??
            throw new NotSupportedException(
                "A native MovieTexture dependency has no class metadata: " + name);
        INativeTypeStruct type = wrapped.ByValArg;
        var native = (NativeClassStructHandler_29_1.Il2CppClass_29_1*)klass;
        if (!wrapped.InitializedAndNoError || !wrapped.SizeInited || !wrapped.IsVtableInitialized ||
            wrapped.Class != wrapped.ClassPointer || wrapped.IsGeneric ||
            native->generic_class != null || native->typeMetadataHandle.dummy == null ||
            native->initializationExceptionGCHandle != 0 || type is null || type.ByRef ||
            type.Pinned || type.Data.ToInt64() < 0 ||
            IL2CPP.il2cpp_class_from_type((nint)type.TypePointer) != klass ||
            Marshal.PtrToStringUTF8(wrapped.Name) != name ||
            Marshal.PtrToStringUTF8(wrapped.Namespace) != ns)
            throw new NotSupportedException(
                "A native MovieTexture dependency has incompatible metadata: " + name);
        return wrapped;
    }

    /// <summary>
    /// Checks the Texture, UnityEngine.Object and System.Object chain: exact flags, method,
    /// property and field counts, hierarchy arrays and vtable sizes, then layouts, fields and
    /// inherited slots. Finally it pins Texture's constructor by token, flags, address and a hash
    /// of its machine code, and saves the class and constructor pointers for later use.
    /// </summary>
    private unsafe INativeClassStruct RequireTextureBase()
    {
        INativeClassStruct texture = RequireNativeClass(CoreModule, Namespace, "Texture", 0x0200_0122);
        INativeClassStruct unityObject = RequireNativeClass(CoreModule, Namespace, "Object",
            0x0200_019D);
        INativeClassStruct systemObject = RequireNativeClass("mscorlib.dll", "System", "Object",
            0x0200_01C1);
        var native = (NativeClassStructHandler_29_1.Il2CppClass_29_1*)texture.Pointer;
        var unityNative = (NativeClassStructHandler_29_1.Il2CppClass_29_1*)unityObject.Pointer;
        if (texture.Flags != (Il2CppClassAttributes.TYPE_ATTRIBUTE_PUBLIC |
                Il2CppClassAttributes.TYPE_ATTRIBUTE_BEFORE_FIELD_INIT) ||
            texture.Parent != unityObject.ClassPointer ||
            unityObject.Parent != systemObject.ClassPointer || systemObject.Parent != null ||
            systemObject.Pointer != Il2CppClassPointerStore<Il2CppSystem.Object>.NativeClassPtr ||
            texture.ByValArg.Type != Il2CppTypeEnum.IL2CPP_TYPE_CLASS ||
            unityObject.ByValArg.Type != Il2CppTypeEnum.IL2CPP_TYPE_CLASS ||
            systemObject.ByValArg.Type != Il2CppTypeEnum.IL2CPP_TYPE_OBJECT ||
            texture.MethodCount != 44 || native->property_count != 21 || texture.FieldCount != 1 ||
            texture.Fields == null || texture.Methods == null || native->properties == null ||
            texture.TypeHierarchyDepth != 3 || texture.TypeHierarchy == null ||
            texture.TypeHierarchy[0] != systemObject.ClassPointer ||
            texture.TypeHierarchy[1] != unityObject.ClassPointer ||
            texture.TypeHierarchy[2] != texture.ClassPointer ||
            unityObject.TypeHierarchyDepth != 2 || unityObject.TypeHierarchy == null ||
            unityObject.TypeHierarchy[0] != systemObject.ClassPointer ||
            unityObject.TypeHierarchy[1] != unityObject.ClassPointer ||
            systemObject.TypeHierarchyDepth != 1 || systemObject.TypeHierarchy == null ||
            systemObject.TypeHierarchy[0] != systemObject.ClassPointer ||
            texture.VtableCount != 12 || unityObject.VtableCount != 4 ||
            systemObject.VtableCount != 4 || texture.VTable == 0 || unityObject.VTable == 0 ||
            systemObject.VTable == 0)
            throw new NotSupportedException(
                "MovieTexture requires the exact Texture/Object inheritance and dispatch metadata.");
        // On x64, System.Object is the 16-byte header alone, while UnityEngine.Object and Texture
        // are 16 + 8 = 24 bytes: the header plus the single m_CachedPtr field.
        ValidateReferenceLayout(systemObject, sizeof(Il2CppObject));
        ValidateReferenceLayout(unityObject, sizeof(Il2CppObject) + sizeof(nint));
        ValidateReferenceLayout(texture, sizeof(Il2CppObject) + sizeof(nint));
        // Texture adds no instance field, so its GC descriptor must equal UnityEngine.Object's.
        if (native->gc_desc != unityNative->gc_desc)
            throw new NotSupportedException(
                "Texture and Object have inconsistent fieldless GC layouts.");
        ValidateFields(texture, unityObject, systemObject);
        ValidateSlots(texture, unityObject, systemObject);
        // Family alone, with no FamANDAssem bit, means this constructor has protected access.
        INativeMethodInfoStruct constructor = RequireDeclaredMethod(texture, ".ctor", 0);
        if (constructor.Token != 0x0600_09DE || constructor.Flags != (Il2CppMethodFlags
                .METHOD_ATTRIBUTE_FAMILY | Il2CppMethodFlags.METHOD_ATTRIBUTE_HIDE_BY_SIG |
                Il2CppMethodFlags.METHOD_ATTRIBUTE_SPECIAL_NAME |
                Il2CppMethodFlags.METHOD_ATTRIBUTE_RT_SPECIAL_NAME) ||
            constructor.Slot != ushort.MaxValue || constructor.IsGeneric || constructor.IsInflated ||
            constructor.InvokerMethod == 0 ||
            !IsType(constructor.ReturnType, Il2CppClassPointerStore<Il2CppSystem.Void>.NativeClassPtr,
                Il2CppTypeEnum.IL2CPP_TYPE_VOID) ||
            constructor.MethodPointer != InjectorHelpers.Il2CppModule.BaseAddress + 0x44C8EC0)
            throw new NotSupportedException(
                "Texture has no matching same-object base constructor.");
        // The first 62 bytes of machine code at that address are hashed and compared with a fixed
        // value, so any change to the constructor's code fails.
        var bytes = new byte[62];
        Marshal.Copy(constructor.MethodPointer, bytes, 0, bytes.Length);
        using SHA256 sha = SHA256.Create();
        if (Convert.ToHexString(sha.ComputeHash(bytes)) !=
            "BDF82215FF175F785D6F3424E4E8352C8EEEBE80AA4269BB319D5756C18A0512")
            throw new NotSupportedException(
                "The loaded Texture constructor differs from its inspected nonallocating implementation.");
        // Both pointers are stored only after every check has passed.
        nativeTexture = texture.Pointer;
        baseConstructor = constructor.Pointer;
        return texture;
    }

    /// <summary>
    /// Requires a public, non-abstract, non-sealed reference class with no finalizer, no GC
    /// references, no interfaces and no thread-static data, whose instance and actual sizes both
    /// equal size. Because it is a reference type, its stack slot, alignment and array element size
    /// must each be pointer-sized, 8 bytes here. NativeSize may lie anywhere from -1 up to size.
    /// </summary>
    private static unsafe void ValidateReferenceLayout(INativeClassStruct klass, int size)
    {
        var native = (NativeClassStructHandler_29_1.Il2CppClass_29_1*)klass.Pointer;
        if (klass.ValueType || klass.EnumType || klass.HasFinalize ||
            (native->_bitfield0 & NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield0
                .has_references) != 0 || (klass.Flags & (
                Il2CppClassAttributes.TYPE_ATTRIBUTE_CLASS_SEMANTIC_MASK |
                Il2CppClassAttributes.TYPE_ATTRIBUTE_ABSTRACT |
                Il2CppClassAttributes.TYPE_ATTRIBUTE_SEALED)) != 0 ||
            (klass.Flags & Il2CppClassAttributes.TYPE_ATTRIBUTE_VISIBILITY_MASK) !=
                Il2CppClassAttributes.TYPE_ATTRIBUTE_PUBLIC ||
            klass.InstanceSize != size || klass.ActualSize != size || klass.NativeSize < -1 ||
            klass.NativeSize > size ||
            native->stack_slot_size != (uint)sizeof(nint) || native->element_size != 0 ||
            native->minimumAlignment != sizeof(nint) || native->packingSize != 0 ||
            native->rank != 0 ||
            IL2CPP.il2cpp_class_has_references(klass.Pointer) ||
            IL2CPP.il2cpp_class_array_element_size(klass.Pointer) != sizeof(nint) ||
            klass.InterfaceCount != 0 || klass.InterfaceOffsetsCount != 0 ||
            native->thread_static_fields_size != 0)
            throw new NotSupportedException(
                "MovieTexture requires the native fieldless reference layout with no finalizer override.");
    }

    private static unsafe void ValidateFields(INativeClassStruct parent, INativeClassStruct unityObject,
        INativeClassStruct root)
    {
        // Reads Texture's first declared field directly: it must be the static Int32
        // GenerateAllMips owned by Texture, so Texture contributes no instance storage.
        var declaredField = (NativeFieldInfoStructHandler_24_0.Il2CppFieldInfo_24_0*)parent.Fields;
        if (declaredField->parent != parent.ClassPointer || declaredField->token != 0x0400_03F0 ||
            Marshal.PtrToStringUTF8(declaredField->name) != "GenerateAllMips" ||
            (IL2CPP.il2cpp_field_get_flags((nint)declaredField) &
                (int)FieldAttributes.Static) == 0 ||
            !IsType(declaredField->type, Il2CppClassPointerStore<int>.NativeClassPtr,
                Il2CppTypeEnum.IL2CPP_TYPE_I4))
            throw new NotSupportedException("Texture has an unexpected declared field layout.");
        // Counts UnityEngine.Object's instance fields; the increment inside the check throws on a
        // second one, so the loop cannot finish with more than one.
        int inherited = 0;
        nint iterator = 0;
        nint field;
        while ((field = IL2CPP.il2cpp_class_get_fields(unityObject.Pointer, ref iterator)) != 0)
        {
            int flags = IL2CPP.il2cpp_field_get_flags(field);
            // Static and literal fields are skipped because they take up no space in the object.
            if ((flags & ((int)FieldAttributes.Static | (int)FieldAttributes.Literal)) != 0)
                continue;
            var current = (NativeFieldInfoStructHandler_24_0.Il2CppFieldInfo_24_0*)field;
            if (++inherited != 1 || current->parent != unityObject.ClassPointer ||
                current->token != 0x0400_0641 ||
                Marshal.PtrToStringUTF8(current->name) != "m_CachedPtr" ||
                current->offset != sizeof(Il2CppObject) ||
                !IsType(current->type, Il2CppClassPointerStore<nint>.NativeClassPtr,
                    Il2CppTypeEnum.IL2CPP_TYPE_I))
                throw new NotSupportedException(
                    "UnityEngine.Object has an unexpected native instance field.");
        }
        // Also catches zero instance fields, and requires that System.Object declares no fields at
        // all.
        if (inherited != 1 || root.FieldCount != 0)
            throw new NotSupportedException(
                "MovieTexture requires exactly one inherited native pointer field.");
    }

    /// <summary>
    /// Checks Texture's first 12 vtable slots against the expected virtual methods. Each slot must
    /// hold the MethodInfo and virtual pointer of a non-static, non-abstract virtual method with
    /// the expected return type. Slots 0 to 3 must also match UnityEngine.Object's vtable, and slot
    /// 1 must be System.Object's finalizer.
    /// </summary>
    private static unsafe void ValidateSlots(INativeClassStruct parent, INativeClassStruct unityObject,
        INativeClassStruct root)
    {
        nint booleanClass = Il2CppClassPointerStore<bool>.NativeClassPtr;
        nint intClass = Il2CppClassPointerStore<int>.NativeClassPtr;
        nint stringClass = Il2CppClassPointerStore<string>.NativeClassPtr;
        nint voidClass = Il2CppClassPointerStore<Il2CppSystem.Void>.NativeClassPtr;
        // The two enum return and parameter types must be original, non-injected enums from
        // Texture's own image.
        nint graphicsFormat = IL2CPP.GetIl2CppClass(CoreModule,
            "UnityEngine.Experimental.Rendering", "GraphicsFormat");
        nint textureDimension = IL2CPP.GetIl2CppClass(CoreModule, "UnityEngine.Rendering",
            "TextureDimension");
        if (graphicsFormat == 0 || textureDimension == 0 ||
            RuntimeSpecificsStore.IsInjected(graphicsFormat) ||
            RuntimeSpecificsStore.IsInjected(textureDimension) ||
            IL2CPP.il2cpp_class_get_image(graphicsFormat) != (nint)parent.Image ||
            IL2CPP.il2cpp_class_get_image(textureDimension) != (nint)parent.Image ||
            !IL2CPP.il2cpp_class_is_enum(graphicsFormat) ||
            !IL2CPP.il2cpp_class_is_enum(textureDimension))
            throw new NotSupportedException(
                "Texture virtual accessors require their original native enum identities.");
        // Expected return class and type kind for each slot, in the same order as names.
        var operations = new[]
        {
            (booleanClass, Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN),
            (voidClass, Il2CppTypeEnum.IL2CPP_TYPE_VOID),
            (intClass, Il2CppTypeEnum.IL2CPP_TYPE_I4),
            (stringClass, Il2CppTypeEnum.IL2CPP_TYPE_STRING),
            (graphicsFormat, Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE),
            (intClass, Il2CppTypeEnum.IL2CPP_TYPE_I4),
            (voidClass, Il2CppTypeEnum.IL2CPP_TYPE_VOID),
            (intClass, Il2CppTypeEnum.IL2CPP_TYPE_I4),
            (voidClass, Il2CppTypeEnum.IL2CPP_TYPE_VOID),
            (textureDimension, Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE),
            (voidClass, Il2CppTypeEnum.IL2CPP_TYPE_VOID),
            (booleanClass, Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN),
        };
        var names = new[]
        {
            "Equals", "Finalize", "GetHashCode", "ToString", "get_graphicsFormat", "get_width",
            "set_width", "get_height", "set_height", "get_dimension", "set_dimension",
            "get_isReadable"
        };
        for (int i = 0; i < names.Length; i++)
        {
            // Finalize (i = 1) comes from System.Object, the other three object methods from
            // UnityEngine.Object, and the rest from Texture; for example, i = 2 (GetHashCode) is
            // looked up on UnityEngine.Object, and i = 5 (get_width) on Texture.
            INativeClassStruct owner = i == 1 ? root : i < 4 ? unityObject : parent;
            INativeMethodInfoStruct method = RequireDeclaredMethod(owner, names[i],
                i is 0 or 6 or 8 or 10 ? 1 : 0);
            VirtualInvokeData slot = ((VirtualInvokeData*)parent.VTable)[i];
            if (method.Slot != i || method.IsGeneric || method.IsInflated ||
                method.MethodPointer == 0 || method.VirtualMethodPointer == 0 ||
                method.InvokerMethod == 0 || !IsType(method.ReturnType, operations[i].Item1,
                    operations[i].Item2) || (method.Flags & (Il2CppMethodFlags.METHOD_ATTRIBUTE_STATIC |
                    Il2CppMethodFlags.METHOD_ATTRIBUTE_VIRTUAL |
                    Il2CppMethodFlags.METHOD_ATTRIBUTE_ABSTRACT)) !=
                    Il2CppMethodFlags.METHOD_ATTRIBUTE_VIRTUAL ||
                (nint)slot.method != (nint)method.MethodInfoPointer ||
                slot.methodPtr != method.VirtualMethodPointer ||
                (i < 4 && ((nint)((VirtualInvokeData*)unityObject.VTable)[i].method !=
                    (nint)method.MethodInfoPointer ||
                    ((VirtualInvokeData*)unityObject.VTable)[i].methodPtr != slot.methodPtr)))
                throw new NotSupportedException(
                    "Texture has an incompatible inherited virtual slot: " + names[i]);
            if (i is 0 or 6 or 8 or 10)
            {
                var parameter = (Il2CppTypeStruct*)IL2CPP.il2cpp_method_get_param(method.Pointer, 0);
                // Equals takes System.Object, set_dimension takes the TextureDimension value type,
                // and set_width and set_height take Int32.
                nint expectedClass = i == 10 ? textureDimension : i == 0 ? root.Pointer : intClass;
                Il2CppTypeEnum expectedType = i == 10 ? Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE :
                    i == 0 ? Il2CppTypeEnum.IL2CPP_TYPE_OBJECT : Il2CppTypeEnum.IL2CPP_TYPE_I4;
                if (!IsType(parameter, expectedClass, expectedType))
                    throw new NotSupportedException(
                        "Texture has an incompatible virtual parameter: " + names[i]);
            }
            // Finalize must also keep its token and its own slot in System.Object's vtable, so
            // Texture must not override it.
            if (i == 1 && (method.Token != 0x0600_1019 ||
                (nint)((VirtualInvokeData*)root.VTable)[i].method != (nint)method.MethodInfoPointer ||
                !IsType(method.ReturnType, Il2CppClassPointerStore<Il2CppSystem.Void>.NativeClassPtr,
                    Il2CppTypeEnum.IL2CPP_TYPE_VOID)))
                throw new NotSupportedException(
                    "Texture does not preserve the System.Object finalizer slot.");
        }
    }

    /// <summary>
    /// Scans the owner's method table for one method with the given name and parameter count. A
    /// second match, or a match declared on another class, throws, and no match also throws.
    /// </summary>
    private static unsafe INativeMethodInfoStruct RequireDeclaredMethod(INativeClassStruct owner,
        string name, int parameters)
    {
        INativeMethodInfoStruct? method = null;
        if (owner.MethodCount == 0 || owner.Methods == null)
            throw new NotSupportedException(
                "A native MovieTexture dependency has no declared method table.");
        for (int i = 0; i < owner.MethodCount; i++)
        {
            INativeMethodInfoStruct? current = UnityVersionHandler.Wrap(owner.Methods[i]);
            if (current is null || Marshal.PtrToStringUTF8(current.Name) != name ||
                current.ParametersCount != parameters)
                continue;
            if (method is not null || current.Class != owner.ClassPointer)
                throw new NotSupportedException(
                    "A native MovieTexture dependency method has ambiguous ownership: " + name);
            method = current;
        }
        return method ?? throw new NotSupportedException(
            "A required native MovieTexture dependency method is unavailable: " + name);
    }

    /// <summary>
    /// Returns true only for a non-byref, non-pinned type of the given kind that resolves to the
    /// given class; a zero class pointer always gives false, so a missing class never matches.
    /// </summary>
    private static unsafe bool IsType(Il2CppTypeStruct* pointer, nint klass, Il2CppTypeEnum type)
    {
        INativeTypeStruct? wrapped = UnityVersionHandler.Wrap(pointer);
        return klass != 0 && wrapped is not null && !wrapped.ByRef && !wrapped.Pinned &&
            wrapped.Type == type && IL2CPP.il2cpp_class_from_type((nint)pointer) == klass;
    }
    #endregion

    #region Source bodies
    /// <summary>
    /// The injected class pointer; it is zero after Dispose.
    /// </summary>
    internal nint Class { get; private set; }
    internal nint Image { get; private set; }
    /// <summary>
    /// Native blocks from Allocate, freed in reverse order by Dispose.
    /// </summary>
    private readonly List<nint> allocations = new(48);

    /// <summary>
    /// Every native callback checks this through RequireDispatch, as do BindBodies and
    /// InitializeTextureBase. It fails before Retain, after Dispose, on a thread not attached to
    /// IL2CPP, or when the runtime or domain has changed.
    /// </summary>
    internal void RequireContext()
    {
        if (!retained || disposed || !runtime.NativeJobsReady ||
            !ReferenceEquals(runtime, Il2CppInteropRuntime.Instance) ||
            domain != IL2CPP.il2cpp_domain_get() || IL2CPP.il2cpp_thread_current() == 0)
            throw new InvalidOperationException(
                "MovieTexture requires its retained graph and original attached native domain.");
    }

    private Bodies RequireBodies()
    {
        // Volatile.Read pairs with the Interlocked.CompareExchange in BindBodies, so a callback on
        // another thread sees either null or a fully built Bodies.
        return Volatile.Read(in bodies) ??
            throw new InvalidOperationException(
                "The native MovieTexture's eleven restored bodies have not been bound.");
    }

    /// <summary>
    /// Can be called more than once. The job is held before retained is set, because RequireContext
    /// needs both, and both are undone if the context check fails. Once this succeeds, Dispose
    /// returns without releasing anything.
    /// </summary>
    internal void Retain()
    {
        if (disposed)
            throw new ObjectDisposedException(nameof(NativeMovieTextureMetadata));
        if (retained)
            return;
        runtime.RetainNativeJob();
        retained = true;
        try { RequireContext(); }
        catch { retained = false; runtime.ReleaseNativeJob(); throw; }
    }

    /// <summary>
    /// Checks the wrapper type T: sealed, concrete, non-generic, top-level, in a static
    /// non-collectible assembly named after the AudioModule, rendered as UnityEngine.MovieTexture,
    /// with an (nint) constructor and no declared instance fields. Its base must be the Texture
    /// wrapper mapped to the saved Texture class, and the AudioClip wrapper in the same assembly
    /// must map to the original AudioClip. Each delegate is then checked, and the bodies are
    /// published once.
    /// </summary>
    internal void BindBodies<T>(nint nativeClass, Action featureRemoved, Action<T> initialize,
        Action<T> play, Action<T> stop, Action<T> pause, Func<T, Il2CppObjectBase?> getAudioClip,
        Func<T, bool> getLoop, Action<T, bool> setLoop, Func<T, bool> isPlaying,
        Func<T, bool> isReadyToPlay, Func<T, float> duration)
        where T : Il2CppObjectBase
    {
        RequireContext();
        if (nativeClass == 0 || nativeClass != Class)
            throw new ArgumentException("The native class is not the published MovieTexture declaration.",
                nameof(nativeClass));
        AttachedCallbacks<T> attached = default;
        attached.wrapper = typeof(T);
        Type? baseType = attached.wrapper.BaseType;
        const string TextureNamespace = "UnityEngine";
        const string TextureCoreModule = "UnityEngine.CoreModule.dll";
        // Looked up in T's own assembly, so the AudioClip wrapper and T must ship together.
        Type? audioClip = attached.wrapper.Assembly.GetType(
            TextureNamespace + ".AudioClip", throwOnError: false);
        if (!attached.wrapper.IsSealed || attached.wrapper.IsAbstract ||
            attached.wrapper.IsGenericType || attached.wrapper.DeclaringType is not null ||
            attached.wrapper.Assembly.IsDynamic || attached.wrapper.Assembly.IsCollectible ||
            attached.wrapper.Assembly.GetName().Name != Path.GetFileNameWithoutExtension(AssemblyName) ||
            attached.wrapper.Module.Name != AssemblyName ||
            IL2CPP.RenderTypeName(attached.wrapper, false) !=
                TextureNamespace + ".MovieTexture" ||
            attached.wrapper.GetConstructor(new[] { typeof(nint) }) is null ||
            attached.wrapper.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance |
                BindingFlags.DeclaredOnly).Length != 0 || baseType is null ||
            baseType.IsGenericType || baseType.Module.Name != TextureCoreModule ||
            IL2CPP.RenderTypeName(baseType, false) != TextureNamespace + ".Texture" ||
            Il2CppClassPointerStore.GetNativeClassPointer(baseType) != nativeTexture || audioClip is null ||
            audioClip.IsGenericType || !typeof(Il2CppObjectBase).IsAssignableFrom(audioClip) ||
            Il2CppClassPointerStore.GetNativeClassPointer(audioClip) != this.audioClip)
            throw new ArgumentException(
                "The MovieTexture receiver is not its matching native AudioModule wrapper.",
                nameof(T));
        // T's class pointer store must already map to this class, and a created type redirect, if
        // present, must be T itself.
        if (Il2CppClassPointerStore<T>.NativeClassPtr != nativeClass ||
            Il2CppClassPointerStore<T>.CreatedTypeRedirect is { } wrapper &&
            wrapper != attached.wrapper)
            throw new InvalidOperationException(
                "The MovieTexture wrapper has not initialized its matching native class pointer.");

        attached.callbacks = new();
        // Every delegate must be a static method declared on T. Instance operations take T first,
        // and getAudioClip must return exactly Il2CppObjectBase, since return types are compared
        // for equality.
        Require(featureRemoved, typeof(void), [], ref attached);
        Require(initialize, typeof(void), [attached.wrapper], ref attached);
        Require(play, typeof(void), [attached.wrapper], ref attached);
        Require(stop, typeof(void), [attached.wrapper], ref attached);
        Require(pause, typeof(void), [attached.wrapper], ref attached);
        Require(getAudioClip, typeof(Il2CppObjectBase), [attached.wrapper], ref attached);
        Require(getLoop, typeof(bool), [attached.wrapper], ref attached);
        Require(setLoop, typeof(void), [attached.wrapper, typeof(bool)], ref attached);
        Require(isPlaying, typeof(bool), [attached.wrapper], ref attached);
        Require(isReadyToPlay, typeof(bool), [attached.wrapper], ref attached);
        Require(duration, typeof(float), [attached.wrapper], ref attached);
        // Reading the static Initializer runs InitializerStore<T>'s type initialization now, so a
        // failure there surfaces during binding rather than inside a native callback.
        _ = Il2CppObjectBase.InitializerStore<T>.Initializer;
        Bodies<T> body = new(featureRemoved, initialize, play, stop, pause, getAudioClip,
            getLoop, setLoop, isPlaying, isReadyToPlay, duration);
        // Only the first successful bind is kept; a second call throws even with the same
        // delegates.
        if (Interlocked.CompareExchange(ref bodies, body, null) is not null)
            throw new InvalidOperationException("The native MovieTexture bodies are already bound.");
    }

    /// <summary>
    /// Rejects closed or multicast delegates, instance methods, methods declared on any type but
    /// the wrapper, generic or vararg methods, and return or parameter types that differ exactly.
    /// Parameters and the return value must also carry no attributes or custom modifiers.
    /// </summary>
    private static void RequireCallback(Delegate callback, Type receiver, Type result, Type[] arguments)
    {
        if (callback is null) throw new ArgumentNullException(nameof(callback));
        MethodInfo method = callback.Method;
        ParameterInfo[] parameters = method.GetParameters();
        if (callback.Target is not null || callback.GetInvocationList().Length != 1 ||
            !method.IsStatic || method.DeclaringType != receiver || method.IsGenericMethod ||
            method.ContainsGenericParameters ||
            method.CallingConvention != CallingConventions.Standard ||
            method.ReturnType != result || parameters.Length != arguments.Length ||
            !IsParameter(method.ReturnParameter))
            throw new ArgumentException(
                "A MovieTexture callback must be a single static body on its exact native wrapper.",
                nameof(callback));
        for (int i = 0; i < parameters.Length; i++)
            if (parameters[i].ParameterType != arguments[i] || !IsParameter(parameters[i]))
                throw new ArgumentException(
                    "A MovieTexture callback has an incompatible parameter.", nameof(callback));
    }

    /// <summary>
    /// For example, an in or out parameter sets ParameterAttributes flags, and an in parameter also
    /// carries a required modifier, so either fails here.
    /// </summary>
    private static bool IsParameter(ParameterInfo parameter) =>
        parameter.Attributes == ParameterAttributes.None &&
        parameter.GetRequiredCustomModifiers().Length == 0 &&
        parameter.GetOptionalCustomModifiers().Length == 0;

    /// <summary>
    /// The shared set keeps callbacks distinct: using one static method for both Play and Stop
    /// throws on the second Add.
    /// </summary>
    private static void Require<T>(Delegate callback, Type result, Type[] arguments,
        ref AttachedCallbacks<T> attached)
        where T : Il2CppObjectBase
    {
        RequireCallback(callback, attached.wrapper, result, arguments);
        if (!attached.callbacks!.Add(callback.Method))
            throw new ArgumentException(
                "MovieTexture callbacks must retain their distinct source bodies.");
    }

    /// <summary>
    /// Runs Texture's parameterless constructor on the receiver's native object. It requires a live
    /// context, bound bodies, a receiver of exactly the bound wrapper type, and a native object of
    /// exactly the injected class. A native exception from the constructor is rethrown as a managed
    /// one.
    /// </summary>
    internal unsafe void InitializeTextureBase(Il2CppObjectBase receiver)
    {
        try
        {
            RequireContext();
            if (receiver is null) throw new NullReferenceException(
                "The native MovieTexture receiver is null.");
            if (receiver.GetType() != RequireBodies().WrapperType)
                throw new InvalidCastException(
                    "The MovieTexture constructor requires its matching bound wrapper.");
            nint self = receiver.Pointer;
            RequireReceiver(self);
            nint exception = 0;
            // The constructor takes no arguments, so the argument array is null; any thrown native
            // exception comes back through exception.
            IL2CPP.il2cpp_runtime_invoke(baseConstructor, self, null, ref exception);
            Il2CppException.RaiseExceptionIfNecessary(exception);
        }
        finally { GC.KeepAlive(receiver); }
    }

    /// <summary>
    /// Compares classes for equality, so an object of a class derived from MovieTexture is also
    /// rejected.
    /// </summary>
    private void RequireReceiver(nint self)
    {
        if (self == 0)
            throw new NullReferenceException("The native MovieTexture receiver is null.");
        if (IL2CPP.il2cpp_object_get_class(self) != Class)
            throw new InvalidCastException(
                "A native MovieTexture method was called with a different receiver class.");
    }
    #endregion

    #region Native callbacks
    /// <summary>
    /// Shared by all instances and keyed by native method pointer; UnregisterMethods removes
    /// entries, after which calls through those pointers fail in RequireDispatch.
    /// </summary>
    private static readonly ConcurrentDictionary<nint, Dispatch> Methods = new();

    /// <summary>
    /// The entry must exist and still match its owner's methods slot. The static FeatureRemoved
    /// call passes self as 0, so it skips the receiver check.
    /// </summary>
    private static Dispatch RequireDispatch(nint self, nint method)
    {
        if (!Methods.TryGetValue(method, out Dispatch dispatch) ||
            dispatch.Owner.methods[(int)dispatch.Operation] != method)
            throw new InvalidOperationException(
                "The native MovieTexture callback has no matching method registration.");
        dispatch.Owner.RequireContext();
        if (dispatch.Operation != Operation.FeatureRemoved)
            dispatch.Owner.RequireReceiver(self);
        return dispatch;
    }

    /// <summary>
    /// A zero frame means the native side set up no exception boundary; the throw then reaches
    /// CaptureFailure with a frame of 0.
    /// </summary>
    private static nint ClaimFrame(nint method)
    {
        nint frame = NativeCallbackExceptions.Claim(method);
        if (frame == 0)
            throw new InvalidOperationException(
                "MovieTexture was invoked without its native exception boundary.");
        return frame;
    }

    /// <summary>
    /// If the error cannot be stored in the frame, including when the frame is 0, the process ends
    /// through FailFast, because exceptions must not unwind out of an UnmanagedCallersOnly method.
    /// </summary>
    private static void CaptureFailure(nint frame, Exception error)
    {
        if (!NativeCallbackExceptions.TryCapture(frame, error))
            Environment.FailFast(
                "A MovieTexture failure could not be returned to its native caller.", error);
    }

    /// <summary>
    /// Entry point for the static method: it receives only the method pointer, and only
    /// FeatureRemoved is accepted.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void InvokeStatic(nint method)
    {
        nint frame = 0;
        try
        {
            frame = ClaimFrame(method);
            Dispatch dispatch = RequireDispatch(0, method);
            if (dispatch.Operation != Operation.FeatureRemoved)
                throw new InvalidOperationException("Unexpected static MovieTexture method.");
            dispatch.Owner.RequireBodies().FeatureRemoved();
        }
        catch (Exception error) { CaptureFailure(frame, error); }
    }

    /// <summary>
    /// Serves the constructor, Play, Stop and Pause; Bodies.Invoke rejects any other operation.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void InvokeAction(nint self, nint method)
    {
        nint frame = 0;
        try
        {
            frame = ClaimFrame(method);
            Dispatch dispatch = RequireDispatch(self, method);
            dispatch.Owner.RequireBodies().Invoke(self, dispatch.Operation);
        }
        catch (Exception error) { CaptureFailure(frame, error); }
    }

    /// <summary>
    /// Returns a byte, 1 or 0, instead of bool, so the native return value has a fixed one-byte
    /// form; a failure returns 0 after being captured.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static byte ReadBoolean(nint self, nint method)
    {
        nint frame = 0;
        try
        {
            frame = ClaimFrame(method);
            Dispatch dispatch = RequireDispatch(self, method);
            return (byte)(dispatch.Owner.RequireBodies().ReadBoolean(self, dispatch.Operation)
                ? 1 : 0);
        }
        catch (Exception error) { CaptureFailure(frame, error); return 0; }
    }

    /// <summary>
    /// Any nonzero native byte counts as true.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void WriteLoop(nint self, byte value, nint method)
    {
        nint frame = 0;
        try
        {
            frame = ClaimFrame(method);
            Dispatch dispatch = RequireDispatch(self, method);
            if (dispatch.Operation != Operation.SetLoop)
                throw new InvalidOperationException("Unexpected MovieTexture Boolean setter.");
            dispatch.Owner.RequireBodies().SetLoop(self, value != 0);
        }
        catch (Exception error) { CaptureFailure(frame, error); }
    }

    /// <summary>
    /// Passes the claimed frame and the owner's AudioClip class so the body can check the returned
    /// object and keep its pointer.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static nint ReadAudioClip(nint self, nint method)
    {
        nint frame = 0;
        try
        {
            frame = ClaimFrame(method);
            Dispatch dispatch = RequireDispatch(self, method);
            if (dispatch.Operation != Operation.AudioClip)
                throw new InvalidOperationException("Unexpected MovieTexture reference getter.");
            return dispatch.Owner.RequireBodies().AudioClip(self, frame,
                dispatch.Owner.audioClip);
        }
        catch (Exception error) { CaptureFailure(frame, error); return 0; }
    }

    /// <summary>
    /// A failure returns 0 as the duration after the exception is captured.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static float ReadDuration(nint self, nint method)
    {
        nint frame = 0;
        try
        {
            frame = ClaimFrame(method);
            Dispatch dispatch = RequireDispatch(self, method);
            if (dispatch.Operation != Operation.Duration)
                throw new InvalidOperationException("Unexpected MovieTexture Single getter.");
            return dispatch.Owner.RequireBodies().Duration(self);
        }
        catch (Exception error) { CaptureFailure(frame, error); return 0; }
    }
    #endregion

    #region Disposal
    /// <summary>
    /// Removes each nonzero registered method from the shared table, so later native calls through
    /// them fail in RequireDispatch.
    /// </summary>
    private void UnregisterMethods()
    {
        foreach (nint method in methods)
            if (method != 0)
                Methods.TryRemove(method, out _);
    }

    /// <summary>Releases inactive metadata that was never retained.</summary>
    public void Dispose()
    {
        // Returns early for a retained or already disposed instance, so retained metadata is never
        // released here.
        if (disposed || retained)
            return;
        try
        {
            attributeReflection?.Dispose();
            parameterReflection?.Dispose();
            UnregisterMethods();
        }
        catch { runtime.RetainNativeJob(); retained = true; throw; }
        disposed = true;
        // Removes this class's injected-class registration, keyed by its token.
        if (classToken != 0)
            InjectorHelpers.s_InjectedClasses.TryRemove(classToken, out _);
        classToken = 0;
        Class = Image = 0;
        // Frees the blocks from last to first.
        for (int i = allocations.Count - 1; i >= 0; i--)
            Marshal.FreeHGlobal(allocations[i]);
        allocations.Clear();
    }

    /// <summary>
    /// If List.Add throws, for example while growing its array, the block is freed before the
    /// rethrow, so it is never left unowned.
    /// </summary>
    private void Track(nint pointer)
    {
        try { allocations.Add(pointer); }
        catch { Marshal.FreeHGlobal(pointer); throw; }
    }

    /// <summary>
    /// Returns zero-filled native memory owned by allocations until Dispose.
    /// </summary>
    private unsafe nint Allocate(int bytes)
    {
        nint pointer = Marshal.AllocHGlobal(bytes);
        Track(pointer);
        new Span<byte>((void*)pointer, bytes).Clear();
        return pointer;
    }

    /// <summary>
    /// Copies the UTF-8 bytes into a block one byte longer; that last byte stays zero from Allocate
    /// and ends the string. For example, "loop" takes 4 bytes plus the zero, a 5-byte block.
    /// </summary>
    private nint String(string value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        nint pointer = Allocate(bytes.Length + 1);
        Marshal.Copy(bytes, 0, pointer, bytes.Length);
        return pointer;
    }
    #endregion
}

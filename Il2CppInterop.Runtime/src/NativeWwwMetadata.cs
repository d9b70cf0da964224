/*
 * Builds the native IL2CPP metadata for an injected UnityEngine.WWW class, owns that metadata, and
 * routes native calls on the class's methods to managed bodies. The constructor first checks the
 * exact platform, runtime, struct handlers and module file. It then resolves and verifies the
 * native types named in member signatures, creates the class, attaches fields, methods and custom
 * attributes, and finally marks the class initialized; if any step fails, it disposes what was
 * built and rethrows. Native calls enter through the static UnmanagedCallersOnly entry points,
 * which find the called MethodInfo in the shared Methods map, check the context and receiver, and
 * invoke the delegate that BindBodies stored at the same index. Retain pins the graph, and
 * PublishImage and InitializeBase require it; Dispose frees native memory only when nothing is
 * retained.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.FieldInfo;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.PropertyInfo;
using Il2CppInterop.Runtime.Startup;
using Il2CppSystemDictionary = Il2CppSystem.Collections.Generic.Dictionary<string, string>;
using Il2CppSystemType = Il2CppSystem.Type;

namespace Il2CppInterop.Runtime.Injection;

internal sealed unsafe partial class NativeWwwMetadata : IDisposable
{
    /// <summary>
    /// Describes one parameter by its name and type name; when Attributes is not given, it is
    /// ParameterAttributes.None.
    /// </summary>
    private readonly record struct WwwParameter(
        string Name,
        string Type,
        ParameterAttributes Attributes = ParameterAttributes.None);

    /// <summary>
    /// Lets the static entry points reach instance state: Index selects the same slot in the
    /// owner's methods, bodyTypes and resultClasses arrays and in its bound bodies.
    /// </summary>
    private readonly record struct Dispatch(NativeWwwMetadata Owner, int Index);

    /// <summary>
    /// Records the delegate type, the entry address and the captured pair of entries;
    /// CallbackTargetFor builds it.
    /// </summary>
    private readonly record struct CallbackTarget(
        Type BodyType,
        nint Trampoline,
        (nint Data, nint Return) Entries);

    [StructLayout(LayoutKind.Auto)]
    private struct CallbackEntries
    {
        public (nint Data, nint Return) entries;
    }

    /// <summary>
    /// Static map shared by every instance, keyed by native MethodInfo address. RequireDispatch
    /// checks that the entry still matches its owner's methods slot. ReleaseMethods removes an
    /// owner's entries when it releases.
    /// </summary>
    private static readonly ConcurrentDictionary<nint, Dispatch> Methods = new();
    /// <summary>
    /// Holds every unmanaged block from Allocate and String. Dispose frees them newest first; 160
    /// is only the initial capacity.
    /// </summary>
    private readonly List<nint> allocations = new(160);
    /// <summary>
    /// Maps exact type names to native class pointers with ordinal comparison. Add throws on a
    /// duplicate name, so each name is registered once: PrepareSignatures adds the dependencies and
    /// the constructor adds UnityEngine.WWW itself.
    /// </summary>
    private readonly Dictionary<string, nint> signatureClasses = new(StringComparer.Ordinal);
    /// <summary>
    /// One native MethodInfo address per declared method. AttachAttributes requires index i to
    /// carry token 0x0600_0001 + i. RequireDispatch treats indices below 9 as static methods.
    /// </summary>
    private readonly nint[] methods = new nint[47];
    /// <summary>
    /// Property info addresses, in the order of the propertyNames list in AttachAttributes.
    /// </summary>
    private readonly nint[] properties = new nint[18];
    /// <summary>
    /// Expected delegate type per method index; RequireCallback demands that each bound callback
    /// has exactly this type.
    /// </summary>
    private readonly Type[] bodyTypes = new Type[47];
    /// <summary>
    /// Native class that a reference result of each method must be assignable to; PreserveResult
    /// checks returned objects against it.
    /// </summary>
    private readonly nint[] resultClasses = new nint[47];
    private NativeAttributeReflection? attributeReflection;
    /// <summary>
    /// Set by Retain. While it is true, ReleaseAttributes refuses to dispose the attribute
    /// reflection.
    /// </summary>
    private bool attributesRetained;
    private const string CoreModule = "UnityEngine.CoreModule.dll";
    private const string Namespace = "UnityEngine";
    private readonly Il2CppInteropRuntime runtime;
    private readonly nint domain;
    private NativeWwwImage? imageOwner;
    /// <summary>
    /// Native parent class. InitializeBase requires receivers to be assignable to it, and
    /// BindBodies compares the wrapper's base type pointer with it.
    /// </summary>
    private nint nativeBase;
    /// <summary>
    /// Native constructor MethodInfo that InitializeBase runs on a receiver with no arguments.
    /// </summary>
    private nint baseConstructor;
    /// <summary>
    /// Key of this class in InjectorHelpers.s_InjectedClasses; zero means nothing is registered to
    /// remove at Dispose.
    /// </summary>
    private long classToken;
    /// <summary>
    /// Pins the graph. Dispose returns without freeing while this is set, and RequireContext fails
    /// while it is clear.
    /// </summary>
    private bool retained;
    private bool disposed;
    private NativeMethodParameterReflection? parameterReflection;
    private Type? hashProxyType;
    private Type? cachedBundleProxyType;
    /// <summary>
    /// Published once through Interlocked.CompareExchange in BindBodies and always read with
    /// Volatile.Read, so callers on other threads see the complete array or null.
    /// </summary>
    private Delegate[]? bodies;
    /// <summary>
    /// Set by Retain. While it is true, ReleaseMethods reports failure and leaves dispatch entries
    /// in place.
    /// </summary>
    private bool methodsRetained;

    /// <summary>
    /// imageOwner is null after Dispose, so these accessors throw NullReferenceException on a
    /// disposed instance.
    /// </summary>
    internal nint Image => imageOwner!.Image;
    internal nint Assembly => imageOwner!.Assembly;
    internal nint Class { get; private set; }

    internal NativeWwwMetadata()
    {
        // The runtime is captured once. RequireContext later demands that it is still
        // Il2CppInteropRuntime.Instance.
        runtime = Il2CppInteropRuntime.Instance;
        // This native job is held only while the constructor runs and is released in the finally
        // block; Retain takes its own separate job.
        runtime.RetainNativeJob();
        try
        {
            // The domain is captured here, and every later context check compares the current
            // domain with this value.
            domain = IL2CPP.il2cpp_domain_get();
            ValidateEnvironment();
            imageOwner = new NativeWwwImage();
            PrepareSignatures();
            // RequireBase supplies the parent class that CreateClass uses below, so it must run
            // before the class is created.
            var parent = RequireBase();
            InjectorHelpers.Setup();
            InjectorHelpers.EnablePreparedTypeHandleResolution();
            var klass = CreateClass(parent);
            Class = klass.Pointer;
            // Registers the new class under its own name after creation, so later lookups of
            // UnityEngine.WWW in signatureClasses resolve to it.
            signatureClasses.Add("UnityEngine.WWW", Class);
            AttachFields(klass);
            AttachMethods(klass);
            // AttachAttributes reads the field table, the methods array and the property table and
            // throws if they are incomplete, so it runs after fields and methods are attached.
            AttachAttributes(klass);
            // The initialization flags are raised only once every member and attribute is in
            // place, so the class never looks initialized while half built.
            klass.InitializedAndNoError = klass.IsVtableInitialized = klass.Initialized = klass.SizeInited = true;
        }
        catch
        {
            // retained is still false at this point, so Dispose really releases the partial
            // registrations and frees the allocations before the exception propagates.
            Dispose();
            throw;
        }
        finally
        {
            runtime.ReleaseNativeJob();
        }
    }

    private void ValidateEnvironment()
    {
        // Accepts only one exact combination of OS, architecture, Unity version, object header
        // size and version-specific struct handlers; any mismatch throws
        // PlatformNotSupportedException.
        if (!OperatingSystem.IsWindows() ||
            RuntimeInformation.ProcessArchitecture != Architecture.X64 ||
            runtime.UnityVersion != new Version(2022, 2, 16) ||
            sizeof(Il2CppObject) != 16 ||
            UnityVersionHandler.classStructHandler is not NativeClassStructHandler_29_1 ||
            UnityVersionHandler.fieldInfoStructHandler is not NativeFieldInfoStructHandler_24_0 ||
            UnityVersionHandler.methodInfoStructHandler is not NativeMethodInfoStructHandler_29_1 ||
            UnityVersionHandler.propertyInfoStructHandler is not NativePropertyInfoStructHandler_24_0 ||
            UnityVersionHandler.typeStructHandler is not Il2CppInterop.Runtime.Runtime.VersionSpecific.Type.NativeTypeStructHandler_27_0)
            throw new PlatformNotSupportedException("WWW requires Windows x64 Unity 2022.2.16 metadata.");
        // Requires active native jobs, the same runtime singleton, a non-zero domain equal to the
        // current one, and a thread attached to IL2CPP.
        if (!runtime.NativeJobsReady || !ReferenceEquals(runtime, Il2CppInteropRuntime.Instance) ||
            domain == nint.Zero || domain != IL2CPP.il2cpp_domain_get() || IL2CPP.il2cpp_thread_current() == nint.Zero)
            throw new InvalidOperationException("WWW preparation requires an attached live-domain thread and active runtime.");
        var module = InjectorHelpers.Il2CppModule;
        // The Class::Init delegate must resolve to a fixed offset from the module's base address;
        // a null delegate fails the same way.
        if (InjectorHelpers.ClassInit == null ||
            Marshal.GetFunctionPointerForDelegate(InjectorHelpers.ClassInit) != module.BaseAddress + 0x508B80)
            throw new InvalidOperationException("WWW requires the matched Class::Init resolver.");
        if (string.IsNullOrEmpty(module.FileName)) throw new NotSupportedException("The loaded GameAssembly has no file identity.");
        // Hashes the whole module file on disk. Convert.ToHexString yields uppercase hex, so it
        // compares exactly with the uppercase digest below.
        using var stream = File.OpenRead(module.FileName);
        using var sha256 = SHA256.Create();
        if (Convert.ToHexString(sha256.ComputeHash(stream)) != "9BEED2673A205A07F9CB00A6911CA7B3372F74F98F8AA05D90A021423980AA9B")
            throw new NotSupportedException("GameAssembly differs from the inspected WWW metadata contract.");
    }

    private void PrepareSignatures()
    {
        // Primitives and String come first; AddSignature also checks each of them against the
        // class of the same name in mscorlib.
        AddSignature("System.Void", Il2CppClassPointerStore<Il2CppSystem.Void>.NativeClassPtr, Il2CppTypeEnum.IL2CPP_TYPE_VOID);
        AddSignature("System.String", Il2CppClassPointerStore<string>.NativeClassPtr, Il2CppTypeEnum.IL2CPP_TYPE_STRING);
        AddSignature("System.Boolean", Il2CppClassPointerStore<bool>.NativeClassPtr, Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN);
        AddSignature("System.Int32", Il2CppClassPointerStore<int>.NativeClassPtr, Il2CppTypeEnum.IL2CPP_TYPE_I4);
        AddSignature("System.Single", Il2CppClassPointerStore<float>.NativeClassPtr, Il2CppTypeEnum.IL2CPP_TYPE_R4);
        AddSignature("System.UInt32", Il2CppClassPointerStore<uint>.NativeClassPtr, Il2CppTypeEnum.IL2CPP_TYPE_U4);
        AddSignature("System.Text.Encoding", RequireNativeClass("mscorlib.dll", "System.Text", "Encoding").Pointer, Il2CppTypeEnum.IL2CPP_TYPE_CLASS);
        AddSignature("System.Collections.Hashtable", RequireNativeClass("mscorlib.dll", "System.Collections", "Hashtable").Pointer, Il2CppTypeEnum.IL2CPP_TYPE_CLASS);
        // The byte array class must be non-zero, its element class must be mscorlib's System.Byte,
        // and it must equal the rank-1 array class the runtime builds for that element with rank
        // 1.
        var bytes = Il2CppClassPointerStore<Il2CppStructArray<byte>>.NativeClassPtr;
        var byteClass = Il2CppClassPointerStore<byte>.NativeClassPtr;
        if (bytes == nint.Zero || byteClass != RequireNativeClass("mscorlib.dll", "System", "Byte").Pointer ||
            bytes != IL2CPP.il2cpp_array_class_get(byteClass, 1) ||
            IL2CPP.il2cpp_class_get_element_class(bytes) != byteClass ||
            IL2CPP.il2cpp_class_get_rank(bytes) != 1)
            throw new NotSupportedException("WWW requires the native System.Byte[] identity.");
        AddSignature("System.Byte[]", bytes, Il2CppTypeEnum.IL2CPP_TYPE_SZARRAY);
        var headers = Il2CppClassPointerStore<Il2CppSystemDictionary>.NativeClassPtr;
        // The header dictionary must be a corlib inflation of Dictionary`2 whose two arguments
        // both map to the String class.
        RequireStringDictionary(headers);
        AddSignature($"System.Collections.Generic.Dictionary`2<System.String,System.String>", headers, Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST);
        AddSignature("UnityEngine.ThreadPriority", RequireNativeClass(CoreModule, Namespace, "ThreadPriority").Pointer, Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE);
        AddSignature("UnityEngine.WWWForm", RequireNativeClass("UnityEngine.UnityWebRequestModule.dll", Namespace, "WWWForm").Pointer, Il2CppTypeEnum.IL2CPP_TYPE_CLASS);
        AddSignature("UnityEngine.Hash128", RequireNativeClass(CoreModule, Namespace, "Hash128").Pointer, Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE);
        AddSignature("UnityEngine.CachedAssetBundle", RequireNativeClass(CoreModule, Namespace, "CachedAssetBundle").Pointer, Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE);
        AddSignature("UnityEngine.Texture2D", RequireNativeClass(CoreModule, Namespace, "Texture2D").Pointer, Il2CppTypeEnum.IL2CPP_TYPE_CLASS);
        // The optional token argument pins Object and AudioClip to a specific type definition in
        // their image.
        AddSignature("UnityEngine.Object", RequireNativeClass(CoreModule, Namespace, "Object", 0x0200_019D).Pointer, Il2CppTypeEnum.IL2CPP_TYPE_CLASS);
        AddSignature("UnityEngine.AudioClip", RequireNativeClass("UnityEngine.AudioModule.dll", Namespace, "AudioClip", 0x0200_0005).Pointer, Il2CppTypeEnum.IL2CPP_TYPE_CLASS);
        AddSignature("UnityEngine.AssetBundle", RequireNativeClass("UnityEngine.AssetBundleModule.dll", Namespace, "AssetBundle").Pointer, Il2CppTypeEnum.IL2CPP_TYPE_CLASS);
        AddSignature("UnityEngine.Networking.UnityWebRequest", RequireNativeClass("UnityEngine.UnityWebRequestModule.dll", "UnityEngine.Networking", "UnityWebRequest").Pointer, Il2CppTypeEnum.IL2CPP_TYPE_CLASS);
        // These two classes come from other registrations, so they go through
        // AddPreparedSignature, which checks their published identity instead of an original one.
        AddPreparedSignature(CoreModule, "AudioType", NativeAudioTypeRegistration.RequirePublishedClass(), Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE);
        AddPreparedSignature("UnityEngine.AudioModule.dll", "MovieTexture", NativeMovieTextureRegistration.RequirePublishedClass(), Il2CppTypeEnum.IL2CPP_TYPE_CLASS);
        // ThreadPriority and AudioType values reach managed code as plain int arguments, so both
        // must be enums with a 4-byte Int32 base.
        RequireInt32Enum(signatureClasses["UnityEngine.ThreadPriority"]);
        RequireInt32Enum(signatureClasses["UnityEngine.AudioType"]);
    }

    private void AddSignature(string name, nint pointer, Il2CppTypeEnum kind)
    {
        // RequireClass also initializes the class and rejects incomplete or faulted metadata.
        var klass = RequireClass(pointer);
        // The class's by-value type must carry the requested kind and map back to the same class,
        // and the class must not be generic.
        var compatible = IsType(klass.ByValArg.TypePointer, pointer, kind) && !klass.IsGeneric;
        // Reference kinds (String, Class, GenericInst, SZArray) must not belong to a value-type
        // class; for other kinds this check has no effect.
        if (compatible) compatible = !(kind switch
        {
            Il2CppTypeEnum.IL2CPP_TYPE_STRING or Il2CppTypeEnum.IL2CPP_TYPE_CLASS or Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST or Il2CppTypeEnum.IL2CPP_TYPE_SZARRAY => true,
            _ => false
        } && klass.ValueType);
        if (!compatible) throw new NotSupportedException("WWW has an incompatible native signature dependency: " + name);
        // Applies only to the primitive and String kinds. The name minus its "System." prefix is
        // looked up in mscorlib; for example, "System.Single" becomes "Single" and must resolve to
        // the same pointer.
        if (kind is Il2CppTypeEnum.IL2CPP_TYPE_VOID or Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN or Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_U4 or Il2CppTypeEnum.IL2CPP_TYPE_R4 or Il2CppTypeEnum.IL2CPP_TYPE_STRING &&
            RequireNativeClass("mscorlib.dll", "System", name["System.".Length..]).Pointer != pointer)
            throw new NotSupportedException("WWW requires the original native primitive identity: " + name);
        // Dictionary.Add throws if the name is already registered.
        signatureClasses.Add(name, pointer);
    }

    private void AddPreparedSignature(string assembly, string name, nint pointer, Il2CppTypeEnum kind)
    {
        var klass = RequireClass(pointer);
        // The class must be found by name in the given assembly and namespace, belong to that
        // image, carry the same name and namespace strings, and have by-value type data of -2 or
        // less; RequireNativeClass requires data of zero or more for original classes.
        if (IL2CPP.GetIl2CppClass(assembly, Namespace, name) != pointer ||
            (nint)klass.Image != IL2CPP.GetIl2CppImage(assembly) ||
            Marshal.PtrToStringUTF8(klass.Name) != name ||
            Marshal.PtrToStringUTF8(klass.Namespace) != Namespace ||
            klass.ByValArg.Data.ToInt64() >= -1)
            throw new NotSupportedException("WWW requires the prepared native audio dependency: " + name);
        AddSignature("UnityEngine." + name, pointer, kind);
    }

    /// <summary>
    /// Used before every dispatch and publication: the instance must be retained and not disposed,
    /// and the runtime, domain and attached thread must be the ones captured at construction.
    /// </summary>
    internal void RequireContext()
    {
        if (!retained || disposed || !runtime.NativeJobsReady || !ReferenceEquals(runtime, Il2CppInteropRuntime.Instance) ||
            domain != IL2CPP.il2cpp_domain_get() || IL2CPP.il2cpp_thread_current() == nint.Zero)
            throw new InvalidOperationException("WWW requires its retained graph and original attached native domain.");
    }

    internal void Retain()
    {
        if (disposed) throw new ObjectDisposedException(nameof(NativeWwwMetadata));
        // Retain is idempotent, and a second call takes no further native job.
        if (retained) return;
        runtime.RetainNativeJob();
        // The flag is set before RequireContext because that check itself requires retained; if
        // the check fails, the flag and the job are rolled back before rethrowing.
        retained = true;
        try { RequireContext(); }
        catch { retained = false; runtime.ReleaseNativeJob(); throw; }
        RetainMethods();
        RetainAttributes();
        // The image owner is retained last, after the method and attribute flags are set.
        imageOwner!.Retain();
    }

    internal void PublishImage(nint query, nint player)
    {
        RequireContext();
        // The captured domain is passed along, so publication uses the same domain that later
        // calls are checked against.
        imageOwner!.Publish(query, player, domain);
    }

    internal void InitializeBase(Il2CppObjectBase receiver)
    {
        try
        {
            RequireContext();
            // Null is checked twice: once for the managed wrapper and once for a wrapper whose
            // native pointer is zero.
            if (receiver == null) throw new NullReferenceException("The native WWW receiver is null.");
            var pointer = receiver.Pointer;
            if (pointer == nint.Zero) throw new NullReferenceException("The native WWW receiver is null.");
            var receiverClass = IL2CPP.il2cpp_object_get_class(pointer);
            // The receiver must be assignable both to the injected class and to the native base
            // before the base constructor runs on it.
            if (!IL2CPP.il2cpp_class_is_assignable_from(Class, receiverClass) ||
                !IL2CPP.il2cpp_class_is_assignable_from(nativeBase, receiverClass))
                throw new InvalidCastException("The native WWW constructor requires a compatible WWW receiver.");
            nint exception = nint.Zero;
            // Runs the base constructor with no arguments; a native exception is written to
            // exception and then rethrown as a managed exception on the next line.
            IL2CPP.il2cpp_runtime_invoke(baseConstructor, pointer, null, ref exception);
            Il2CppException.RaiseExceptionIfNecessary(exception);
        }
        finally { GC.KeepAlive(receiver); }
    }

    public void Dispose()
    {
        // A retained instance cannot be disposed, and a second Dispose does nothing.
        if (disposed || retained) return;
        try
        {
            var methodsReleased = ReleaseMethods();
            var attributesReleased = ReleaseAttributes();
            // Either release returns false while its retained flag is set. In that case freeing
            // native memory would leave live registrations pointing at freed data, so this throws
            // instead.
            if (!methodsReleased || !attributesReleased)
                throw new InvalidOperationException("Native WWW registrations could not be removed; their owners must remain alive.");
        }
        catch
        {
            // On failure the instance re-retains its job, its flag and its image, so every owner
            // stays alive, and then rethrows; disposed stays false.
            runtime.RetainNativeJob();
            retained = true;
            imageOwner?.Retain();
            throw;
        }
        disposed = true;
        // Removes the injected-class registration before the native memory behind it is freed.
        if (classToken != 0) InjectorHelpers.s_InjectedClasses.TryRemove(classToken, out _);
        classToken = 0;
        Class = nint.Zero;
        // Frees blocks in reverse allocation order, from newest to oldest.
        for (int index = allocations.Count - 1; index >= 0; --index) Marshal.FreeHGlobal(allocations[index]);
        allocations.Clear();
        imageOwner?.Dispose();
        imageOwner = null;
    }

    private void Track(nint pointer)
    {
        // If the list cannot grow, the just-allocated block is freed before rethrowing, so it does
        // not leak untracked.
        try { allocations.Add(pointer); }
        catch { Marshal.FreeHGlobal(pointer); throw; }
    }
    /// <summary>
    /// Returns tracked, zero-filled unmanaged memory of the requested size, owned by this instance
    /// until Dispose.
    /// </summary>
    private nint Allocate(int bytes)
    {
        var pointer = Marshal.AllocHGlobal(bytes);
        Track(pointer);
        new Span<byte>((void*)pointer, bytes).Clear();
        return pointer;
    }
    /// <summary>
    /// Produces a NUL-terminated UTF-8 copy. For "abc", 3 bytes are copied into a 4-byte zeroed
    /// block, and the last byte stays 0 as the terminator.
    /// </summary>
    private nint String(string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        var pointer = Allocate(bytes.Length + 1);
        Marshal.Copy(bytes, 0, pointer, bytes.Length);
        return pointer;
    }

    /// <summary>
    /// Throws until the cached-bundle proxy type has been set; BindBodies requires callers to pass
    /// that same type.
    /// </summary>
    internal Type CachedBundleType => cachedBundleProxyType ?? throw new InvalidOperationException("The WWW CachedAssetBundle proxy has not been prepared.");
    /// <summary>
    /// True once BindBodies has published the callbacks.
    /// </summary>
    internal bool BodiesBound => Volatile.Read(ref bodies) != null;
    private Il2CppTypeStruct* MethodSignature(string name)
    {
        // A missing name and a name registered with a zero pointer both throw.
        if (!signatureClasses.TryGetValue(name, out var klass) || klass == nint.Zero)
            throw new NotSupportedException("A WWW native signature class is unavailable: " + name);
        // Chooses the expected kind from the name; any name not listed is treated as a class. For
        // example, "UnityEngine.Texture2D" expects IL2CPP_TYPE_CLASS and "UnityEngine.Hash128"
        // expects IL2CPP_TYPE_VALUETYPE.
        var kind = name switch
        {
            "System.Void" => Il2CppTypeEnum.IL2CPP_TYPE_VOID,
            "System.Boolean" => Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN,
            "System.Int32" => Il2CppTypeEnum.IL2CPP_TYPE_I4,
            "System.UInt32" => Il2CppTypeEnum.IL2CPP_TYPE_U4,
            "System.Single" => Il2CppTypeEnum.IL2CPP_TYPE_R4,
            "System.String" => Il2CppTypeEnum.IL2CPP_TYPE_STRING,
            "System.Byte[]" => Il2CppTypeEnum.IL2CPP_TYPE_SZARRAY,
            "System.Collections.Generic.Dictionary`2<System.String,System.String>" => Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST,
            "UnityEngine.ThreadPriority" or "UnityEngine.AudioType" or "UnityEngine.Hash128" or "UnityEngine.CachedAssetBundle" => Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE,
            _ => Il2CppTypeEnum.IL2CPP_TYPE_CLASS
        };
        // Returns the class's own type struct after confirming that it has the expected kind and
        // maps back to the same class.
        var signature = (Il2CppTypeStruct*)IL2CPP.il2cpp_class_get_type(klass);
        if (!IsType(signature, klass, kind)) throw new NotSupportedException("A WWW native signature differs from its source declaration: " + name);
        return signature;
    }

    /// <summary>
    /// Validates the managed wrapper, the proxy types and all callbacks, and then publishes the
    /// callbacks exactly once. A second successful validation still throws at the final exchange.
    /// </summary>
    internal void BindBodies<T>(nint nativeClass, Delegate[] callbacks, Type hashType, Type cachedBundleType) where T : Il2CppObjectBase
    {
        RequireContext();
        // Only the class this instance created is accepted.
        if (nativeClass == nint.Zero || nativeClass != Class) throw new ArgumentException("The native class is not the prepared WWW declaration.", nameof(nativeClass));
        ArgumentNullException.ThrowIfNull(callbacks);
        Type wrapper = typeof(T), baseType = wrapper.BaseType!;
        // The wrapper must be a concrete, non-generic, top-level type without declared instance
        // fields, defined in the static UnityWebRequestWWWModule assembly, rendered as
        // UnityEngine.WWW, with an nint constructor, and deriving directly from a CoreModule
        // CustomYieldInstruction whose native pointer is nativeBase.
        if (wrapper.IsSealed || wrapper.IsAbstract || wrapper.IsGenericType ||
            wrapper.ContainsGenericParameters || wrapper.DeclaringType != null || wrapper.Assembly.IsDynamic ||
            wrapper.Assembly.IsCollectible || wrapper.Assembly.GetName().Name != "UnityEngine.UnityWebRequestWWWModule" ||
            wrapper.Module.Name != "UnityEngine.UnityWebRequestWWWModule.dll" ||
            IL2CPP.RenderTypeName(wrapper) != "UnityEngine.WWW" ||
            wrapper.GetConstructor(new[] { typeof(nint) }) == null ||
            wrapper.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly).Length != 0 ||
            baseType == null || baseType.IsGenericType ||
            baseType.Module.Name != CoreModule ||
            IL2CPP.RenderTypeName(baseType) != "UnityEngine.CustomYieldInstruction" ||
            Il2CppClassPointerStore.GetNativeClassPointer(baseType) != nativeBase)
            throw new ArgumentException("The WWW receiver is not its matching native module wrapper.", nameof(T));
        // The wrapper's pointer store must already hold the injected class, and any type redirect
        // it holds must be the wrapper itself.
        if (Il2CppClassPointerStore<T>.NativeClassPtr != nativeClass ||
            Il2CppClassPointerStore<T>.CreatedTypeRedirect is Type redirectType && redirectType != wrapper)
            throw new InvalidOperationException("The WWW wrapper has not initialized its matching native class pointer.");
        // Both proxy types must be the exact instances this object prepared, compared by
        // reference.
        if (hashType != hashProxyType || cachedBundleType != cachedBundleProxyType)
            throw new ArgumentException("The WWW bridges must use the prepared CoreModule aggregate types.");
        NativeDelegateTargets.ValidateHash128(hashType, signatureClasses["UnityEngine.Hash128"]);
        NativeWwwCallbacks.GetTarget(0x0600_0009, cachedBundleType);
        // The callback count must equal the method count of 47, so index i binds method i.
        if (callbacks.Length != methods.Length)
            throw new ArgumentException("WWW requires all forty-seven source bodies in declaration order.", nameof(callbacks));
        // The callbacks are copied, so later edits to the caller's array cannot change the bound
        // bodies.
        var copy = (Delegate[])callbacks.Clone();
        var declaredBodies = new HashSet<MethodInfo>();
        for (int index = 0; index < copy.Length; index++)
        {
            RequireCallback(copy[index], wrapper, bodyTypes[index]);
            // Two slots bound to the same MethodInfo are rejected, even when each slot's delegate
            // type would match.
            if (!declaredBodies.Add(copy[index].Method))
                throw new ArgumentException("WWW callbacks must retain their distinct source bodies.", nameof(callbacks));
        }
        // Reading the initializer runs the wrapper's initializer-store setup before any body can
        // be dispatched.
        _ = Il2CppObjectBase.InitializerStore<T>.Initializer;
        // Only the first caller to publish wins; any later call throws, even if it passes the same
        // callbacks.
        if (Interlocked.CompareExchange(ref bodies, copy, null) != null)
            throw new InvalidOperationException("The native WWW bodies are already bound.");
    }
    private static void RequireCallback(Delegate callback, Type wrapper, Type expectedType)
    {
        // Each callback must have exactly the expected delegate type, no target, a single
        // invocation, and a static, non-generic, standard-calling method declared on the wrapper.
        // Its return type and parameter count must match the delegate's Invoke method.
        ArgumentNullException.ThrowIfNull(callback);
        var method = callback.Method;
        var parameters = method.GetParameters();
        var invoke = expectedType.GetMethod(nameof(Action.Invoke))!;
        var expected = invoke.GetParameters();
        if (callback.GetType() != expectedType || callback.Target != null ||
            callback.GetInvocationList().Length != 1 || !method.IsStatic ||
            method.DeclaringType != wrapper || method.IsGenericMethod || method.ContainsGenericParameters ||
            method.CallingConvention != CallingConventions.Standard ||
            method.ReturnType != invoke.ReturnType || parameters.Length != expected.Length ||
            !IsBridgeParameter(method.ReturnParameter!))
            throw new ArgumentException("A WWW callback must be a single static body with its exact erased signature.", nameof(callback));
        // Parameters are compared pairwise by exact type; each one must also carry no attributes
        // and no custom modifiers.
        for (int index = 0; index < parameters.Length; index++)
            if (parameters[index].ParameterType != expected[index].ParameterType ||
                !IsBridgeParameter(parameters[index]))
                throw new ArgumentException("A WWW callback has an incompatible bridge parameter.", nameof(callback));
    }
    /// <summary>
    /// Rejects parameters or returns that carry ref/out/in-style attributes or custom modifiers;
    /// such parameters would not match the plain values the native entry points pass.
    /// </summary>
    private static bool IsBridgeParameter(ParameterInfo parameter) =>
        parameter.Attributes == ParameterAttributes.None &&
        parameter.GetRequiredCustomModifiers().Length == 0 &&
        parameter.GetOptionalCustomModifiers().Length == 0;
    private void RetainMethods()
    {
        methodsRetained = true;
    }

    private bool ReleaseMethods()
    {
        // Refuses while retained. Otherwise it disposes the parameter reflection and removes every
        // non-zero method address from the shared dispatch map.
        if (methodsRetained) return false;
        parameterReflection?.Dispose();
        parameterReflection = null;
        foreach (var address in methods)
            if (address != 0)
                Methods.TryRemove(address, out _);
        return true;
    }

    /// <summary>
    /// Builds attribute declarations for the assembly, the module, the class, four fields, 47
    /// methods with their parameters, and 18 properties, and hands them to
    /// NativeAttributeReflection. Every constructor and enum used is first checked against its
    /// original native identity.
    /// </summary>
    private void AttachAttributes(INativeClassStruct klass)
    {
        var text = Il2CppClassPointerStore<string>.NativeClassPtr;
        var boolean = Il2CppClassPointerStore<bool>.NativeClassPtr;
        var int32 = Il2CppClassPointerStore<int>.NativeClassPtr;
        // The attribute arguments below are typed by these three classes, so none of them may be
        // missing.
        if (text == nint.Zero || boolean == nint.Zero || int32 == nint.Zero)
            throw new NotSupportedException("WWW attributes require native String, Boolean and Int32 identities.");
        var browsableState = RequireAttributeEnum("System.dll", "System.ComponentModel", "EditorBrowsableState");
        var debuggerState = RequireAttributeEnum("mscorlib.dll", "System.Diagnostics", "DebuggerBrowsableState");
        var debuggable = RequireNativeClass("mscorlib.dll", "System.Diagnostics", "DebuggableAttribute").Pointer;
        nint debuggingModes = nint.Zero, iterator = nint.Zero, nested;
        // Walks every nested type of DebuggableAttribute and accepts exactly one named
        // DebuggingModes, declared by it and in the same image; a second match throws.
        while ((nested = IL2CPP.il2cpp_class_get_nested_types(debuggable, ref iterator)) != nint.Zero)
        {
            if (IL2CPP.il2cpp_class_get_name_(nested) != "DebuggingModes") continue;
            if (debuggingModes != nint.Zero || IL2CPP.il2cpp_class_get_declaring_type(nested) != debuggable ||
                IL2CPP.il2cpp_class_get_image(nested) != IL2CPP.il2cpp_class_get_image(debuggable))
                throw new NotSupportedException("WWW requires the original DebuggableAttribute.DebuggingModes identity.");
            debuggingModes = nested;
        }
        // If no nested type matched, debuggingModes is still zero here and ValidateAttributeEnum
        // throws.
        ValidateAttributeEnum(debuggingModes);
        var obsolete = RequireWwwAttributeConstructor("mscorlib.dll", "System", "ObsoleteAttribute", text);
        var obsoleteError = RequireWwwAttributeConstructor("mscorlib.dll", "System", "ObsoleteAttribute", text, boolean);
        var editorBrowsable = RequireWwwAttributeConstructor("System.dll", "System.ComponentModel", "EditorBrowsableAttribute", browsableState);
        var compilerGenerated = RequireWwwAttributeConstructor("mscorlib.dll", "System.Runtime.CompilerServices", "CompilerGeneratedAttribute");
        var debuggerBrowsable = RequireWwwAttributeConstructor("mscorlib.dll", "System.Diagnostics", "DebuggerBrowsableAttribute", debuggerState);
        var internalsVisibleTo = RequireWwwAttributeConstructor("mscorlib.dll", "System.Runtime.CompilerServices", "InternalsVisibleToAttribute", text);

        // Local helpers build Obsolete (message only, or message plus error flag) and
        // InternalsVisibleTo declarations; the flag is encoded as 1 or 0.
        NativeAttributeReflection.Declaration Message(string value) =>
            new(obsolete, new[] { new NativeAttributeReflection.Argument(text, value, 0) }, null);
        NativeAttributeReflection.Declaration MessageWithError(string value, bool error) =>
            new(obsoleteError, new[] { new NativeAttributeReflection.Argument(text, value, 0), new NativeAttributeReflection.Argument(boolean, null, error ? 1 : 0) }, null);
        NativeAttributeReflection.Declaration Friend(string value) =>
            new(internalsVisibleTo, new[] { new NativeAttributeReflection.Argument(text, value, 0) }, null);

        var debuggableConstructor = RequireWwwAttributeConstructor("mscorlib.dll", "System.Diagnostics", "DebuggableAttribute", debuggingModes);
        var runtimeCompatibility = RequireWwwAttributeConstructor("mscorlib.dll", "System.Runtime.CompilerServices", "RuntimeCompatibilityAttribute");
        var compilationRelaxations = RequireWwwAttributeConstructor("mscorlib.dll", "System.Runtime.CompilerServices", "CompilationRelaxationsAttribute", int32);
        var extension = RequireWwwAttributeConstructor("mscorlib.dll", "System.Runtime.CompilerServices", "ExtensionAttribute");
        var moduleAssembly = RequireWwwAttributeConstructor("UnityEngine.SharedInternalsModule.dll", Namespace, "UnityEngineModuleAssembly");
        var unverifiable = RequireWwwAttributeConstructor("mscorlib.dll", "System.Security", "UnverifiableCodeAttribute");
        // The property is looked up by a NUL-terminated UTF-8 name allocated through String, so it
        // is freed with the other allocations at Dispose.
        var wrapNonExceptionThrows = IL2CPP.il2cpp_class_get_property_from_name(IL2CPP.il2cpp_method_get_class(runtimeCompatibility), String("WrapNonExceptionThrows"));
        if (wrapNonExceptionThrows == nint.Zero)
            throw new NotSupportedException("WWW requires RuntimeCompatibilityAttribute.WrapNonExceptionThrows.");

        var none = Array.Empty<NativeAttributeReflection.Declaration>();
        var noArguments = Array.Empty<NativeAttributeReflection.Argument>();
        var compilerGeneratedDeclaration = new NativeAttributeReflection.Declaration(compilerGenerated, noArguments, null);
        // Enum and boolean arguments carry their value in the numeric slot with a null string.
        var neverBrowsable = new NativeAttributeReflection.Declaration(editorBrowsable, new[] { new NativeAttributeReflection.Argument(browsableState, null, 1) }, null);
        var assemblyAttributes = new NativeAttributeReflection.Declaration[]
        {
            Friend("UnityEngine.VFXModule"), Friend("Unity.IntegrationTests.UnityAnalytics"), Friend("Unity.IntegrationTests.Timeline"),
            Friend("Unity.IntegrationTests.Framework"), Friend("Unity.RuntimeTests"), Friend("Unity.RuntimeTests.Framework"),
            Friend("Unity.RuntimeTests.Framework.Tests"), Friend("Unity.PerformanceTests.RuntimeTestRunner.Tests"),
            Friend("Unity.RuntimeTests.AllIn1Runner"), Friend("Unity.Timeline"), Friend("Assembly-CSharp-testable"),
            Friend("Assembly-CSharp-firstpass-testable"), Friend("UnityEngine.SpatialTracking"), Friend("GoogleAR.UnityNative"),
            Friend("Unity.WindowsMRAutomation"), Friend("Unity.2D.Sprite.Editor"), Friend("Unity.2D.Sprite.EditorTests"),
            Friend("Unity.UI.Builder.Editor"), Friend("UnityEditor.UIBuilderModule"), Friend("Unity.UI.Builder.EditorTests"),
            Friend("Unity.IntegrationTests"), Friend("Unity.DeploymentTests.Services"), Friend("Unity.Burst.Editor"),
            Friend("Unity.Burst"), Friend("UnityEngine.VehiclesModule"), Friend("UnityEngine.VideoModule"),
            Friend("UnityEngine.VirtualTexturingModule"), Friend("UnityEngine.WindModule"), Friend("UnityEngine.SwitchModule"),
            Friend("UnityEngine.XboxOneModule"), Friend("UnityEngine.PS4Module"), Friend("UnityEngine.PS4VRModule"),
            Friend("UnityEngine.PS5Module"), Friend("Unity.UIElements"), Friend("UnityEngine.PS5VRModule"),
            Friend("UnityEngine.Cloud"), Friend("UnityEngine.Cloud.Service"), Friend("Unity.Analytics"),
            Friend("UnityEngine.Analytics"), Friend("UnityEngine.UnityAnalyticsCommon"), Friend("UnityEngine.Advertisements"),
            Friend("UnityEngine.Purchasing"), Friend("UnityEngine.TestRunner"), Friend("Unity.Automation"),
            Friend("UnityEngine.Networking"), Friend("UnityEngine.VRModule"), Friend("UnityEngine.UIElementsGameObjectsModule"),
            Friend("Unity.UIElements.PlayModeTests"), Friend("Unity.InternalAPIEngineBridge.012"), Friend("Unity.InternalAPIEngineBridge.013"),
            Friend("Unity.InternalAPIEngineBridge.014"), Friend("Unity.InternalAPIEngineBridge.015"), Friend("Unity.InternalAPIEngineBridge.016"),
            Friend("Unity.InternalAPIEngineBridge.017"), Friend("Unity.InternalAPIEngineBridge.018"), Friend("Unity.InternalAPIEngineBridge.019"),
            Friend("Unity.InternalAPIEngineBridge.020"), Friend("Unity.InternalAPIEngineBridge.021"), Friend("Unity.InternalAPIEngineBridge.022"),
            Friend("Unity.InternalAPIEngineBridge.023"), Friend("Unity.InternalAPIEngineBridge.024"), Friend("Unity.InternalAPIEngineBridgeDev.001"),
            Friend("Unity.InternalAPIEngineBridgeDev.002"), Friend("Unity.InternalAPIEngineBridgeDev.003"), Friend("Unity.InternalAPIEngineBridgeDev.004"),
            Friend("Unity.InternalAPIEngineBridgeDev.005"), Friend("Unity.Subsystem.Registration"), Friend("Unity.InternalAPIEngineBridge.011"),
            Friend("Unity.InternalAPIEngineBridge.010"), Friend("Unity.InternalAPIEngineBridge.009"), Friend("Unity.InternalAPIEngineBridge.008"),
            Friend("UnityEngine.UIElements.Tests"), Friend("Unity.UIElements.EditorTests"), Friend("UnityEngine.UI"),
            Friend("Unity.Networking.Transport"), Friend("Unity.ucg.QoS"), Friend("Unity.Services.QoS"),
            Friend("Unity.Logging"), Friend("Unity.Entities"), Friend("Unity.Entities.Tests"),
            Friend("Unity.UIElements.Editor"), Friend("Unity.Collections"), Friend("Unity.Core"),
            Friend("UnityEngine.Core.Runtime.Tests"), Friend("Unity.InternalAPIEngineBridge.001"), Friend("Unity.InternalAPIEngineBridge.002"),
            Friend("Unity.InternalAPIEngineBridge.003"), Friend("Unity.InternalAPIEngineBridge.004"), Friend("Unity.InternalAPIEngineBridge.005"),
            Friend("Unity.InternalAPIEngineBridge.006"), Friend("Unity.InternalAPIEngineBridge.007"), Friend("Unity.Runtime"),
            Friend("UnityEngine.XRModule"), Friend("UnityEngine.UnityWebRequestTextureModule"), Friend("UnityEngine.ClothModule"),
            Friend("UnityEngine.GIModule"), Friend("UnityEngine.DirectorModule"), Friend("UnityEngine.CrashReportingModule"),
            Friend("UnityEngine.UnityAnalyticsModule"), Friend("UnityEngine.JSONSerializeModule"), Friend("UnityEngine.UnityWebRequestModule"),
            Friend("UnityEngine.TLSModule"), Friend("UnityEngine.UnityAnalyticsCommonModule"), Friend("UnityEngine.UnityConnectModule"),
            Friend("UnityEngine.ContentLoadModule"), Friend("UnityEngine.ClusterRendererModule"), Friend("UnityEngine.ClusterInputModule"),
            Friend("UnityEngine.UnityWebRequestWWWModule"), Friend("UnityEngine.ImageConversionModule"), Friend("UnityEngine.PhysicsModule"),
            Friend("UnityEngine.AssetBundleModule"), Friend("UnityEngine.HotReloadModule"), Friend("UnityEngine.AnimationModule"),
            Friend("UnityEngine.AndroidJNIModule"), Friend("UnityEngine.AccessibilityModule"), Friend("UnityEngine.AIModule"),
            Friend("UnityEngine.CoreModule"), Friend("UnityEngine.SharedInternalsModule"), Friend(Namespace),
            new(debuggableConstructor, new[] { new NativeAttributeReflection.Argument(debuggingModes, null, 263) }, null),
            new(runtimeCompatibility, noArguments, new[] { new NativeAttributeReflection.NamedProperty(wrapNonExceptionThrows, new NativeAttributeReflection.Argument(boolean, null, 1)) }),
            new(compilationRelaxations, new[] { new NativeAttributeReflection.Argument(int32, null, 8) }, null),
            new(extension, noArguments, null),
            Friend("UnityEngine.AudioModule"), Friend("UnityEngine.GameCenterModule"), Friend("UnityEngine.DSPGraphModule"),
            Friend("UnityEngine.TextRenderingModule"),
            new(moduleAssembly, noArguments, null),
            Friend("UnityEngine.UnityWebRequestAudioModule"), Friend("UnityEngine.UnityWebRequestAssetBundleModule"), Friend("UnityEngine.UnityTestProtocolModule"),
            Friend("UnityEngine.UnityCurlModule"), Friend("UnityEngine.UmbraModule"), Friend("UnityEngine.UIElementsModule"),
            Friend("UnityEngine.UIModule"), Friend("UnityEngine.TilemapModule"), Friend("UnityEngine.TerrainPhysicsModule"),
            Friend("UnityEngine.GridModule"), Friend("UnityEngine.SubsystemsModule"), Friend("UnityEngine.SubstanceModule"),
            Friend("UnityEngine.StreamingModule"), Friend("UnityEngine.SpriteShapeModule"), Friend("UnityEngine.TerrainModule"),
            Friend("UnityEngine.ScreenCaptureModule"), Friend("UnityEngine.InputLegacyModule"), Friend("UnityEngine.TextCoreFontEngineModule"),
            Friend("UnityEngine.SpriteMaskModule"), Friend("UnityEngine.IMGUIModule"), Friend("UnityEngine.InputModule"),
            Friend("UnityEngine.LocalizationModule"), Friend("UnityEngine.TextCoreTextEngineModule"), Friend("UnityEngine.PerformanceReportingModule"),
            Friend("UnityEngine.Physics2DModule"), Friend("UnityEngine.ProfilerModule"), Friend("UnityEngine.PropertiesModule"),
            Friend("UnityEngine.RuntimeInitializeOnLoadManagerInitializerModule"), Friend("UnityEngine.ParticleSystemModule")
        };
        var raw = (NativeClassStructHandler_29_1.Il2CppClass_29_1*)klass.Pointer;
        // Requires the assembly, the image, exactly 157 assembly declarations, 4 fields, 47
        // methods and 18 properties before any entry is built.
        if (Assembly == nint.Zero || Image == nint.Zero || assemblyAttributes.Length != 157 ||
            klass.FieldCount != 4 || (nint)klass.Fields == 0 || klass.MethodCount != 47 || (nint)klass.Methods == 0 ||
            raw->property_count != 18 || (nint)raw->properties == 0)
            throw new InvalidOperationException("WWW attributes require the complete owned assembly, module and member graph.");

        // Assembly, module and class entries come first; member entries follow in declaration
        // order.
        var entries = new List<NativeAttributeReflection.Entry>
        {
            new(Assembly, NativeAttributeReflection.OwnerKind.Assembly, 0, assemblyAttributes),
            new(Image, NativeAttributeReflection.OwnerKind.Module, 0, new[] { new NativeAttributeReflection.Declaration(unverifiable, noArguments, null) }),
            new(klass.Pointer, NativeAttributeReflection.OwnerKind.Class, 0, new[] { Message("Use UnityWebRequest, a fully featured replacement which is more efficient and has additional features") })
        };

        string[] fieldNames = { "<threadPriority>k__BackingField", "_uwr", "_assetBundle", "_responseHeaders" };
        for (int index = 0; index < fieldNames.Length; index++)
        {
            // Field info structs lie contiguously, so field i is at Fields plus i times the
            // handler's struct size. Each one must name this class as its parent and match the
            // expected name.
            var field = UnityVersionHandler.Wrap((Il2CppFieldInfo*)((byte*)klass.Fields + index * UnityVersionHandler.fieldInfoStructHandler.Size()));
            if (field == null || (nint)field.Parent != (nint)klass.ClassPointer || Marshal.PtrToStringUTF8(field.Name) != fieldNames[index])
                throw new InvalidOperationException("WWW attributes have an inconsistent field owner: " + fieldNames[index]);
            // Only the first field, the auto-property backing field, receives the
            // CompilerGenerated and DebuggerBrowsable declarations.
            entries.Add(new(field.Pointer, NativeAttributeReflection.OwnerKind.Field, 0, index == 0
                ? new[] { compilerGeneratedDeclaration, new NativeAttributeReflection.Declaration(debuggerBrowsable, new[] { new NativeAttributeReflection.Argument(debuggerState, null, 0) }, null) }
                : none));
        }

        for (int index = 0; index < methods.Length; index++)
        {
            var method = UnityVersionHandler.Wrap((Il2CppMethodInfo*)methods[index]);
            // Method i must belong to this class, carry token 0x0600_0001 + i (for example, index
            // 12 gives 0x0600_000D), and equal entry i of the class method table.
            if (method == null || (nint)method.Class != (nint)klass.ClassPointer || method.Token != 0x0600_0001 + index ||
                method.Pointer != Marshal.ReadIntPtr((nint)klass.Methods, index * nint.Size))
                throw new InvalidOperationException("WWW attributes have an inconsistent source method owner.");
            // Only methods 12, 31, 32 and 45 receive declarations; every other method gets an
            // empty set.
            var declarations = index switch
            {
                12 => new[] { Message("This overload is deprecated. Use UnityEngine.WWW.WWW(string, byte[], System.Collections.Generic.Dictionary<string, string>) instead.") },
                31 or 32 => new[] { compilerGeneratedDeclaration },
                45 => new[] { neverBrowsable, MessageWithError("MovieTexture is deprecated. Use VideoPlayer instead.", false) },
                _ => none
            };
            entries.Add(new(method.Pointer, NativeAttributeReflection.OwnerKind.Method, 0, declarations));
            // Adds one parameter entry for each index from -1 up to ParametersCount - 1, so a
            // two-parameter method gets entries -1, 0 and 1.
            for (int parameter = -1; parameter < method.ParametersCount; parameter++)
                entries.Add(new(method.Pointer, NativeAttributeReflection.OwnerKind.Parameter, parameter, none));
        }

        string[] propertyNames =
        {
            "assetBundle", "audioClip", "bytes", "movie", "size", "bytesDownloaded", "error", "isDone", "progress",
            "responseHeaders", "data", "text", "texture", "textureNonReadable", "threadPriority", "uploadProgress", "url", "keepWaiting"
        };
        for (int index = 0; index < properties.Length; index++)
        {
            var property = UnityVersionHandler.Wrap((Il2CppPropertyInfo*)properties[index]);
            // Property i must belong to this class, match its expected name, and sit at properties
            // plus i times the handler's struct size.
            if (property == null || (nint)property.Parent != (nint)klass.ClassPointer ||
                Marshal.PtrToStringUTF8(property.Name) != propertyNames[index] ||
                property.Pointer != (nint)((byte*)raw->properties + index * UnityVersionHandler.propertyInfoStructHandler.Size()))
                throw new InvalidOperationException("WWW attributes have an inconsistent property owner: " + propertyNames[index]);
            // Only properties 1, 3, 4 and 10 receive declarations; for property 10 the Obsolete
            // declaration comes before EditorBrowsable.
            var declarations = index switch
            {
                1 => new[] { neverBrowsable, MessageWithError("Obsolete msg (UnityUpgradable) -> * UnityEngine.WWW.GetAudioClip()", true) },
                3 => new[] { neverBrowsable, MessageWithError("Obsolete msg (UnityUpgradable) -> * UnityEngine.WWW.GetMovieTexture()", true) },
                4 => new[] { Message("WWW.size is obsolete. Please use WWW.bytesDownloaded instead") },
                10 => new[] { MessageWithError("Please use WWW.text instead. (UnityUpgradable) -> text", true), neverBrowsable },
                _ => none
            };
            entries.Add(new(property.Pointer, NativeAttributeReflection.OwnerKind.Property, 0, declarations));
        }
        attributeReflection = new NativeAttributeReflection(entries);
    }

    private static nint RequireAttributeEnum(string image, string ns, string name)
    {
        // Enums looked up this way must be original, non-injected classes that pass
        // ValidateAttributeEnum.
        var pointer = RequireNativeClass(image, ns, name).Pointer;
        ValidateAttributeEnum(pointer);
        return pointer;
    }

    private static void ValidateAttributeEnum(nint pointer)
    {
        // Rejects zero, injected, generic or inflated classes before initializing anything.
        if (pointer == nint.Zero || RuntimeSpecificsStore.IsInjected(pointer) ||
            IL2CPP.il2cpp_class_is_generic(pointer) || IL2CPP.il2cpp_class_is_inflated(pointer))
            throw new NotSupportedException("WWW attribute enums require original native identities.");
        // The class is initialized first, so the value-size and base-type queries below read
        // completed metadata.
        InjectorHelpers.InitializeClass((Il2CppClass*)pointer);
        var klass = RequireClass(pointer);
        uint size = 0;
        // The enum must be a reference-free value type without a finalizer, with an Int32 base and
        // a 4-byte value size, measured both by the return value and by the out size.
        if (!klass.ValueType || !klass.EnumType || klass.HasFinalize || IL2CPP.il2cpp_class_has_references(pointer) ||
            klass.ByValArg.Type != Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE ||
            !IsType((Il2CppTypeStruct*)IL2CPP.il2cpp_class_enum_basetype(pointer),
                Il2CppClassPointerStore<int>.NativeClassPtr, Il2CppTypeEnum.IL2CPP_TYPE_I4) ||
            IL2CPP.il2cpp_class_value_size(pointer, ref size) != 4 || size != 4)
            throw new NotSupportedException("WWW attribute enum arguments require their native Int32 representation.");
    }

    private static nint RequireWwwAttributeConstructor(string image, string ns, string name, params nint[] arguments)
    {
        // The constructor is resolved by its argument classes, in order; an empty list selects the
        // parameterless constructor.
        var owner = RequireNativeClass(image, ns, name).Pointer;
        var constructor = NativeAttributeReflection.Constructor(image, ns, name, arguments);
        var method = UnityVersionHandler.Wrap((Il2CppMethodInfo*)constructor);
        var attribute = RequireNativeClass("mscorlib.dll", "System", "Attribute").Pointer;
        // The method's flags must equal this exact set (not merely include it). The slot must be
        // 0xFFFF, the method must have code and an invoker, its class must derive from
        // System.Attribute, and it must return void.
        const Il2CppMethodFlags flags = Il2CppMethodFlags.METHOD_ATTRIBUTE_FAM_AND_ASSEM |
                                        Il2CppMethodFlags.METHOD_ATTRIBUTE_FAMILY |
                                        Il2CppMethodFlags.METHOD_ATTRIBUTE_HIDE_BY_SIG |
                                        Il2CppMethodFlags.METHOD_ATTRIBUTE_SPECIAL_NAME |
                                        Il2CppMethodFlags.METHOD_ATTRIBUTE_RT_SPECIAL_NAME;
        if (method == null || (nint)method.Class != owner || method.Flags != flags || method.Slot != 0xFFFF ||
            method.IsGeneric || method.IsInflated || method.MethodPointer == nint.Zero || method.InvokerMethod == nint.Zero ||
            !IL2CPP.il2cpp_class_is_assignable_from(attribute, owner) ||
            !IsType(method.ReturnType, Il2CppClassPointerStore<Il2CppSystem.Void>.NativeClassPtr, Il2CppTypeEnum.IL2CPP_TYPE_VOID))
            throw new NotSupportedException("A native WWW attribute constructor is unavailable or incompatible: " + name);
        return constructor;
    }

    private void RetainAttributes()
    {
        // Set by Retain. While it is true, ReleaseAttributes returns false and keeps the attribute
        // reflection alive.
        attributesRetained = true;
    }

    private bool ReleaseAttributes()
    {
        // Refuses while retained; otherwise it disposes the attribute reflection and reports
        // success.
        if (attributesRetained) return false;
        attributeReflection?.Dispose();
        attributeReflection = null;
        return true;
    }

    private static INativeClassStruct RequireClass(nint pointer)
    {
        if (pointer == nint.Zero) throw new NotSupportedException("A native WWW dependency is unavailable.");
        // Initializes the class before wrapping it, so the flags checked below describe the
        // finished metadata.
        InjectorHelpers.InitializeClass((Il2CppClass*)pointer);
        var klass = UnityVersionHandler.Wrap((Il2CppClass*)pointer) ?? throw new NotSupportedException("A native WWW dependency has no class metadata.");
        var type = klass.ByValArg;
        var raw = (NativeClassStructHandler_29_1.Il2CppClass_29_1*)pointer;
        // The class must be fully initialized without a stored initialization exception, point to
        // itself, and have a by-value type that is neither by-ref nor pinned and maps back to the
        // same pointer.
        if (!klass.InitializedAndNoError || !klass.SizeInited || !klass.IsVtableInitialized ||
            klass.Class != klass.ClassPointer || raw->initializationExceptionGCHandle != 0 ||
            type == null || type.ByRef || type.Pinned || IL2CPP.il2cpp_class_from_type((nint)type.TypePointer) != pointer)
            throw new NotSupportedException("A native WWW dependency has incompatible initialized metadata.");
        return klass;
    }

    private static INativeClassStruct RequireNativeClass(string assembly, string ns, string name, uint token = 0)
    {
        // A token of zero skips the token check, so only callers that pass a token pin the exact
        // definition.
        nint image = IL2CPP.GetIl2CppImage(assembly), pointer = IL2CPP.GetIl2CppClass(assembly, ns, name);
        if (image == nint.Zero || pointer == nint.Zero || RuntimeSpecificsStore.IsInjected(pointer) ||
            IL2CPP.il2cpp_class_get_image(pointer) != image ||
            (token != 0 && IL2CPP.il2cpp_class_get_type_token(pointer) != token) ||
            IL2CPP.il2cpp_class_is_generic(pointer) || IL2CPP.il2cpp_class_is_inflated(pointer))
            throw new NotSupportedException("An original native WWW dependency is unavailable: " + name);
        var klass = RequireClass(pointer);
        var raw = (NativeClassStructHandler_29_1.Il2CppClass_29_1*)pointer;
        // An original class must also be non-generic, have a metadata handle, have non-negative
        // type data, and carry exactly the requested name and namespace.
        if (klass.IsGeneric || (nint)raw->generic_class != 0 || (nint)raw->typeMetadataHandle.dummy == 0 || klass.ByValArg.Data.ToInt64() < 0 ||
            Marshal.PtrToStringUTF8(klass.Name) != name || Marshal.PtrToStringUTF8(klass.Namespace) != ns)
            throw new NotSupportedException("A native WWW dependency differs from its original identity: " + name);
        return klass;
    }

    private static void ValidateFieldlessLayout(INativeClassStruct klass)
    {
        var raw = (NativeClassStructHandler_29_1.Il2CppClass_29_1*)klass.Pointer;
        const Il2CppClassAttributes semantics = Il2CppClassAttributes.TYPE_ATTRIBUTE_CLASS_SEMANTIC_MASK |
                                                Il2CppClassAttributes.TYPE_ATTRIBUTE_SEALED;
        // Requires a 16-byte reference class with no fields, statics, cctor, finalizer,
        // references, nesting or events; sealed or interface semantic flags are rejected.
        if (klass.ValueType || klass.EnumType || klass.IsGeneric || klass.HasFinalize ||
            (nint)klass.DeclaringType != 0 || (klass.Flags & semantics) != 0 ||
            klass.FieldCount != 0 || klass.InstanceSize != 16 || klass.ActualSize != 16 || klass.NativeSize != -1 ||
            raw->static_fields_size != 0 || raw->thread_static_fields_size != 0 || raw->static_fields != 0 ||
            raw->stack_slot_size != nint.Size || raw->element_size != nint.Size ||
            raw->minimumAlignment != nint.Size || raw->packingSize != 0 || raw->rank != 0 ||
            raw->event_count != 0 || raw->nested_type_count != 0 || raw->cctor_finished_or_no_cctor != 1 ||
            (raw->_bitfield1 & NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield1.has_cctor) != 0 ||
            (raw->_bitfield0 & NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield0.has_references) != 0 ||
            IL2CPP.il2cpp_class_has_references(klass.Pointer) ||
            IL2CPP.il2cpp_class_array_element_size(klass.Pointer) != nint.Size)
            throw new NotSupportedException("WWW requires its fieldless native 16-byte base layout without a finalizer.");
        // The field iterator is checked as well, because the declared counts could miss a field
        // reachable through iteration.
        nint iterator = nint.Zero;
        if (IL2CPP.il2cpp_class_get_fields(klass.Pointer, ref iterator) != nint.Zero)
            throw new NotSupportedException("The native WWW base unexpectedly declares a field.");
    }

    private static INativeClassStruct RequireInterface(string ns, string name, uint token, ushort methods, ushort properties)
    {
        INativeClassStruct klass = RequireNativeClass("mscorlib.dll", ns, name, token);
        var raw = (NativeClassStructHandler_29_1.Il2CppClass_29_1*)klass.Pointer;
        const Il2CppClassAttributes flags = Il2CppClassAttributes.TYPE_ATTRIBUTE_PUBLIC |
                                            Il2CppClassAttributes.TYPE_ATTRIBUTE_CLASS_SEMANTIC_MASK |
                                            Il2CppClassAttributes.TYPE_ATTRIBUTE_ABSTRACT;
        // The interface's flags must equal public, interface and abstract exactly. It must have no
        // parent, fields, interfaces or vtable, and its method and property counts must match the
        // arguments.
        if (klass.Flags != flags || klass.ValueType || klass.EnumType || klass.HasFinalize ||
            (nint)klass.Parent != 0 || (nint)klass.DeclaringType != 0 || klass.FieldCount != 0 ||
            klass.MethodCount != methods || (nint)klass.Methods == 0 || raw->property_count != properties ||
            (properties != 0 && (nint)raw->properties == 0) || (klass.InterfaceCount != 0 || klass.InterfaceOffsetsCount != 0 ||
                klass.VtableCount != 0 || klass.ByValArg.Type != Il2CppTypeEnum.IL2CPP_TYPE_CLASS))
            throw new NotSupportedException("WWW requires the exact native interface declaration: " + name);
        return klass;
    }

    private INativeClassStruct RequireDisposable()
    {
        // IDisposable must have one method, no properties, and the given type token.
        var klass = RequireInterface("System", "IDisposable", 0x0200_00F8, 1, 0);
        ValidateInterfaceMethod(klass, "Dispose", 0x0600_07C4, 0x05C6, 0, "System.Void", Il2CppTypeEnum.IL2CPP_TYPE_VOID);
        return klass;
    }

    private static void ValidateBaseSlot(INativeClassStruct parent, INativeMethodInfoStruct method, int slot)
    {
        // The parent vtable entry at this slot must hold exactly this method and its virtual entry
        // point.
        var virtualEntry = ((VirtualInvokeData*)parent.VTable)[slot];
        if (virtualEntry.method != method.MethodInfoPointer || virtualEntry.methodPtr != method.VirtualMethodPointer)
            throw new NotSupportedException("CustomYieldInstruction has an incompatible native dispatch slot: " + slot);
    }

    private static void RequireCode(nint pointer, string bytes)
    {
        // The hex text sets the length: a string of 2n hex characters compares n bytes starting at
        // pointer.
        var expected = Convert.FromHexString(bytes);
        var actual = new byte[expected.Length];
        Marshal.Copy(pointer, actual, 0, actual.Length);
        if (!actual.AsSpan().SequenceEqual(expected))
            throw new NotSupportedException("A native WWW base entry differs from its inspected implementation.");
    }

    private static void RequireInt32Enum(nint pointer)
    {
        // Same representation rules as ValidateAttributeEnum, but without the injected, generic
        // and by-value kind checks.
        var klass = RequireClass(pointer);
        uint size = 0;
        if (!klass.ValueType || !klass.EnumType || klass.HasFinalize || IL2CPP.il2cpp_class_has_references(pointer) ||
            !IsType((Il2CppTypeStruct*)IL2CPP.il2cpp_class_enum_basetype(pointer),
                Il2CppClassPointerStore<int>.NativeClassPtr, Il2CppTypeEnum.IL2CPP_TYPE_I4) ||
            IL2CPP.il2cpp_class_value_size(pointer, ref size) != 4 || size != 4)
            throw new NotSupportedException("WWW requires its original native Int32 enum representation.");
    }

    private static void RequireStringDictionary(nint pointer)
    {
        var klass = RequireClass(pointer);
        // The Dictionary`2 definition is looked up in corlib so the closed type's definition can
        // be compared with it.
        var definition = IL2CPP.il2cpp_class_from_name(IL2CPP.il2cpp_get_corlib(), "System.Collections.Generic", "Dictionary`2");
        if (definition == nint.Zero || RuntimeSpecificsStore.IsInjected(pointer) ||
            (nint)klass.Image != IL2CPP.il2cpp_get_corlib() || !IL2CPP.il2cpp_class_is_inflated(pointer) || klass.ValueType)
            throw new NotSupportedException("WWW requires the native closed Dictionary<String,String> identity.");
        // The managed type objects are kept alive in finally blocks, so their native pointers stay
        // valid while they are compared.
        var type = Il2CppType.TypeFromPointer(pointer);
        Il2CppSystemType? definitionType = null;
        Il2CppReferenceArray<Il2CppSystemType>? arguments = null;
        try
        {
            definitionType = type.GetGenericTypeDefinition();
            arguments = type.GetGenericArguments();
            // Requires a closed type with exactly two arguments whose generic definition maps to
            // corlib's Dictionary`2.
            if (type.ContainsGenericParameters || definitionType == null || arguments == null ||
                arguments.Length != 2 || IL2CPP.il2cpp_class_from_system_type(definitionType.Pointer) != definition)
                throw new NotSupportedException("WWW has an incompatible native dictionary generic definition.");
            for (int index = 0; index < arguments.Length; index++)
            {
                var argument = arguments[index];
                try
                {
                    if (argument == null || argument.ContainsGenericParameters ||
                        IL2CPP.il2cpp_class_from_system_type(argument.Pointer) != Il2CppClassPointerStore<string>.NativeClassPtr)
                        throw new NotSupportedException("WWW requires both native dictionary arguments to be System.String.");
                }
                finally { GC.KeepAlive(argument); }
            }
        }
        finally { GC.KeepAlive(arguments); GC.KeepAlive(definitionType); GC.KeepAlive(type); }
    }

    private static INativeMethodInfoStruct RequireDeclaredMethod(INativeClassStruct owner, string name, int parameters)
    {
        INativeMethodInfoStruct? result = null;
        // A non-zero method count with a null table throws instead of reading through a null
        // pointer.
        if (owner.MethodCount != 0 && (nint)owner.Methods == 0)
            throw new NotSupportedException("A native WWW dependency has no declared method table.");
        for (int index = 0; index < owner.MethodCount; index++)
        {
            var method = UnityVersionHandler.Wrap((Il2CppMethodInfo*)Marshal.ReadIntPtr((nint)owner.Methods, index * nint.Size));
            // Matches by exact name and parameter count. A second match, or a match not owned by
            // this class, throws as ambiguous.
            if (method == null || Marshal.PtrToStringUTF8(method.Name) != name || method.ParametersCount != parameters) continue;
            if (result != null || method.Class != owner.ClassPointer) throw new NotSupportedException("A native WWW dependency has ambiguous method ownership: " + name);
            result = method;
        }
        return result ?? throw new NotSupportedException("A required native WWW dependency method is unavailable: " + name);
    }

    private static bool IsType(Il2CppTypeStruct* pointer, nint klass, Il2CppTypeEnum kind)
    {
        // True only for a non-zero class and a type that is not by-ref or pinned, has the given
        // kind, and maps back to that class.
        var type = UnityVersionHandler.Wrap(pointer);
        return klass != nint.Zero && type != null && !type.ByRef && !type.Pinned &&
            type.Type == kind && IL2CPP.il2cpp_class_from_type((nint)pointer) == klass;
    }

    private void RequireReceiver(nint self)
    {
        // Instance calls reject a null receiver and any object whose class is not assignable to
        // the injected class.
        if (self == nint.Zero) throw new NullReferenceException("The native WWW receiver is null.");
        var receiverClass = IL2CPP.il2cpp_object_get_class(self);
        if (!IL2CPP.il2cpp_class_is_assignable_from(Class, receiverClass))
            throw new InvalidCastException("A native WWW method was called with an incompatible receiver class.");
    }

    private Delegate[] RequireBodies() => Volatile.Read(ref bodies) ??
        throw new InvalidOperationException("The native WWW's forty-seven restored bodies have not been bound.");
    /// <summary>
    /// Indices 0 to 8 are the static methods. For example, index 3 reached with isStatic false, or
    /// index 9 reached with isStatic true, throws; so does an entry whose owner slot no longer
    /// holds this address.
    /// </summary>
    private static Dispatch RequireDispatch(nint self, nint method, bool isStatic = false)
    {
        if (!Methods.TryGetValue(method, out var dispatch) || dispatch.Owner.methods[dispatch.Index] != method ||
            (dispatch.Index < 9) != isStatic)
            throw new InvalidOperationException("The native WWW callback has no matching method registration.");
        // Context is checked on the owner instance found in the map, not on a particular instance
        // chosen by the caller.
        dispatch.Owner.RequireContext();
        if (!isStatic) dispatch.Owner.RequireReceiver(self);
        return dispatch;
    }
    private static TDelegate Body<TDelegate>(Dispatch dispatch) where TDelegate : Delegate =>
        (TDelegate)dispatch.Owner.RequireBodies()[dispatch.Index];
    private static CallbackTarget CallbackTargetFor<TDelegate>(nint trampoline, ref CallbackEntries captured)
        where TDelegate : Delegate => new(typeof(TDelegate), trampoline, captured.entries);
    private static nint ClaimFrame(nint method)
    {
        // The claimed frame is where failures and preserved results go back to the native caller.
        var frame = NativeCallbackExceptions.Claim(method);
        if (frame == nint.Zero) throw new InvalidOperationException("WWW was invoked without its native exception boundary.");
        return frame;
    }
    private static void CaptureFailure(nint frame, Exception error)
    {
        // If the exception cannot be handed back, the process is terminated rather than letting
        // the exception leave an UnmanagedCallersOnly method.
        if (!NativeCallbackExceptions.TryCapture(frame, error)) Environment.FailFast("A WWW failure could not be returned to its native caller.", error);
    }
    private static nint ReturnReference(Dispatch dispatch, nint frame, Il2CppObjectBase? value)
    {
        try
        {
            // A null wrapper becomes a zero pointer; the wrapper is kept alive until its pointer
            // has been checked and preserved.
            var pointer = value == null ? nint.Zero : value.Pointer;
            PreserveResult(dispatch, frame, pointer);
            return pointer;
        }
        finally { GC.KeepAlive(value); }
    }
    private static nint ReturnString(Dispatch dispatch, nint frame, string value)
    {
        // The managed result is converted to a native string first, and that native pointer is
        // then type-checked and preserved.
        var pointer = IL2CPP.ManagedStringToIl2Cpp(value);
        PreserveResult(dispatch, frame, pointer);
        return pointer;
    }
    private static void PreserveResult(Dispatch dispatch, nint frame, nint pointer)
    {
        // Zero needs no type check. Any other object must be assignable to the result class
        // recorded for this method index.
        if (pointer != nint.Zero && !IL2CPP.il2cpp_class_is_assignable_from(
            dispatch.Owner.resultClasses[dispatch.Index], IL2CPP.il2cpp_object_get_class(pointer)))
            throw new InvalidCastException("A WWW callback returned an object incompatible with its native result type.");
        // The result is preserved on the frame before it is returned, so the native side receives
        // a pointer the frame has recorded.
        NativeCallbackExceptions.PreserveReturn(frame, pointer);
    }

    /// <summary>
    /// Two 8-byte halves with 8-byte packing give a 16-byte value that matches a by-value Hash128
    /// argument.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private struct Hash128Value
    {
        internal ulong Low, High;
    }

    /// <summary>
    /// Every entry point follows the same pattern: claim the frame, dispatch, call the body, and
    /// return. Exceptions are captured, and a zero or default value is returned.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static nint InvokeStaticString(nint value, nint method)
    {
        nint frame = nint.Zero;
        try { frame = ClaimFrame(method); var dispatch = RequireDispatch(nint.Zero, method, true); return ReturnString(dispatch, frame, Body<Func<nint, string>>(dispatch)(value)); }
        catch (Exception error) { CaptureFailure(frame, error); return nint.Zero; }
    }
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static nint InvokeStaticStringPair(nint value, nint encoding, nint method)
    {
        nint frame = nint.Zero;
        try { frame = ClaimFrame(method); var dispatch = RequireDispatch(nint.Zero, method, true); return ReturnString(dispatch, frame, Body<Func<nint, nint, string>>(dispatch)(value, encoding)); }
        catch (Exception error) { CaptureFailure(frame, error); return nint.Zero; }
    }
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static nint InvokeStaticVersion(nint url, int version, nint method)
    {
        nint frame = nint.Zero;
        try { frame = ClaimFrame(method); var dispatch = RequireDispatch(nint.Zero, method, true); return ReturnReference(dispatch, frame, Body<Func<nint, int, Il2CppObjectBase?>>(dispatch)(url, version)); }
        catch (Exception error) { CaptureFailure(frame, error); return nint.Zero; }
    }
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static nint InvokeStaticVersionCrc(nint url, int version, uint crc, nint method)
    {
        nint frame = nint.Zero;
        try { frame = ClaimFrame(method); var dispatch = RequireDispatch(nint.Zero, method, true); return ReturnReference(dispatch, frame, Body<Func<nint, int, uint, Il2CppObjectBase?>>(dispatch)(url, version, crc)); }
        catch (Exception error) { CaptureFailure(frame, error); return nint.Zero; }
    }
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static nint InvokeStaticHash(nint url, Hash128Value hash, nint method)
    {
        nint frame = nint.Zero;
        // The by-value hash is copied to a local, and the body receives its address, which is
        // valid only during this call.
        try { frame = ClaimFrame(method); var dispatch = RequireDispatch(nint.Zero, method, true); var value = hash; return ReturnReference(dispatch, frame, Body<Func<nint, nint, Il2CppObjectBase?>>(dispatch)(url, (nint)(&value))); }
        catch (Exception error) { CaptureFailure(frame, error); return nint.Zero; }
    }
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static nint InvokeStaticHashCrc(nint url, Hash128Value hash, uint crc, nint method)
    {
        nint frame = nint.Zero;
        try { frame = ClaimFrame(method); var dispatch = RequireDispatch(nint.Zero, method, true); var value = hash; return ReturnReference(dispatch, frame, Body<Func<nint, nint, uint, Il2CppObjectBase?>>(dispatch)(url, (nint)(&value), crc)); }
        catch (Exception error) { CaptureFailure(frame, error); return nint.Zero; }
    }
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static nint InvokeStaticCachedBundle(nint url, nint bundle, uint crc, nint method)
    {
        nint frame = nint.Zero;
        // The bundle pointer is checked for null only after dispatch succeeds, so a null bundle
        // surfaces as ArgumentNullException through the frame.
        try { frame = ClaimFrame(method); var dispatch = RequireDispatch(nint.Zero, method, true); if (bundle == nint.Zero) throw new ArgumentNullException(nameof(bundle)); return ReturnReference(dispatch, frame, Body<Func<nint, nint, uint, Il2CppObjectBase?>>(dispatch)(url, bundle, crc)); }
        catch (Exception error) { CaptureFailure(frame, error); return nint.Zero; }
    }
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void InvokeReferenceAction(nint self, nint value, nint method)
    {
        nint frame = nint.Zero;
        // Instance entry points pass the receiver to RequireDispatch, which also checks its class
        // against the injected class.
        try { frame = ClaimFrame(method); Body<Action<nint, nint>>(RequireDispatch(self, method))(self, value); }
        catch (Exception error) { CaptureFailure(frame, error); }
    }
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void InvokeReferencePairAction(nint self, nint first, nint second, nint method)
    {
        nint frame = nint.Zero;
        try { frame = ClaimFrame(method); Body<Action<nint, nint, nint>>(RequireDispatch(self, method))(self, first, second); }
        catch (Exception error) { CaptureFailure(frame, error); }
    }
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void InvokeReferenceTripleAction(nint self, nint first, nint second, nint third, nint method)
    {
        nint frame = nint.Zero;
        try { frame = ClaimFrame(method); Body<Action<nint, nint, nint, nint>>(RequireDispatch(self, method))(self, first, second, third); }
        catch (Exception error) { CaptureFailure(frame, error); }
    }
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void InvokeHashConstructor(nint self, nint url, nint name, Hash128Value hash, uint crc, nint method)
    {
        nint frame = nint.Zero;
        // The hash is passed by address as in the static hash entry points; the pointer must not
        // be kept after the body returns.
        try { frame = ClaimFrame(method); var dispatch = RequireDispatch(self, method); var value = hash; Body<Action<nint, nint, nint, nint, uint>>(dispatch)(self, url, name, (nint)(&value), crc); }
        catch (Exception error) { CaptureFailure(frame, error); }
    }
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static nint ReadReference(nint self, nint method)
    {
        nint frame = nint.Zero;
        try { frame = ClaimFrame(method); var dispatch = RequireDispatch(self, method); return ReturnReference(dispatch, frame, Body<Func<nint, Il2CppObjectBase?>>(dispatch)(self)); }
        catch (Exception error) { CaptureFailure(frame, error); return nint.Zero; }
    }
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static int ReadInt32(nint self, nint method)
    {
        nint frame = nint.Zero;
        // On failure the native caller receives 0 along with the captured exception.
        try { frame = ClaimFrame(method); return Body<Func<nint, int>>(RequireDispatch(self, method))(self); }
        catch (Exception error) { CaptureFailure(frame, error); return 0; }
    }
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static nint ReadString(nint self, nint method)
    {
        nint frame = nint.Zero;
        try { frame = ClaimFrame(method); var dispatch = RequireDispatch(self, method); return ReturnString(dispatch, frame, Body<Func<nint, string>>(dispatch)(self)); }
        catch (Exception error) { CaptureFailure(frame, error); return nint.Zero; }
    }
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static byte ReadBoolean(nint self, nint method)
    {
        nint frame = nint.Zero;
        // The managed bool is returned as the byte 1 or 0.
        try { frame = ClaimFrame(method); return Body<Func<nint, bool>>(RequireDispatch(self, method))(self) ? (byte)1 : (byte)0; }
        catch (Exception error) { CaptureFailure(frame, error); return 0; }
    }
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static float ReadSingle(nint self, nint method)
    {
        nint frame = nint.Zero;
        try { frame = ClaimFrame(method); return Body<Func<nint, float>>(RequireDispatch(self, method))(self); }
        catch (Exception error) { CaptureFailure(frame, error); return 0; }
    }
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static nint InvokeBooleanReference(nint self, byte value, nint method)
    {
        nint frame = nint.Zero;
        // The incoming byte is passed to the body unchanged, not converted to bool.
        try { frame = ClaimFrame(method); var dispatch = RequireDispatch(self, method); return ReturnReference(dispatch, frame, Body<Func<nint, byte, Il2CppObjectBase?>>(dispatch)(self, value)); }
        catch (Exception error) { CaptureFailure(frame, error); return nint.Zero; }
    }
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void WriteInt32(nint self, int value, nint method)
    {
        nint frame = nint.Zero;
        try { frame = ClaimFrame(method); Body<Action<nint, int>>(RequireDispatch(self, method))(self, value); }
        catch (Exception error) { CaptureFailure(frame, error); }
    }
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void InvokeAction(nint self, nint method)
    {
        nint frame = nint.Zero;
        try { frame = ClaimFrame(method); Body<Action<nint>>(RequireDispatch(self, method))(self); }
        catch (Exception error) { CaptureFailure(frame, error); }
    }
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static nint InvokeAudioClipInternal(nint self, byte threeD, byte stream, byte compressed, int audioType, nint method)
    {
        nint frame = nint.Zero;
        // The three flags arrive as bytes and the audio type as the int of its Int32 enum, as
        // PrepareSignatures required.
        try { frame = ClaimFrame(method); var dispatch = RequireDispatch(self, method); return ReturnReference(dispatch, frame, Body<Func<nint, byte, byte, byte, int, Il2CppObjectBase?>>(dispatch)(self, threeD, stream, compressed, audioType)); }
        catch (Exception error) { CaptureFailure(frame, error); return nint.Zero; }
    }
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static nint InvokeBooleanPairReference(nint self, byte threeD, byte stream, nint method)
    {
        nint frame = nint.Zero;
        try { frame = ClaimFrame(method); var dispatch = RequireDispatch(self, method); return ReturnReference(dispatch, frame, Body<Func<nint, byte, byte, Il2CppObjectBase?>>(dispatch)(self, threeD, stream)); }
        catch (Exception error) { CaptureFailure(frame, error); return nint.Zero; }
    }
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static nint InvokeBooleanPairInt32Reference(nint self, byte threeD, byte stream, int audioType, nint method)
    {
        nint frame = nint.Zero;
        try { frame = ClaimFrame(method); var dispatch = RequireDispatch(self, method); return ReturnReference(dispatch, frame, Body<Func<nint, byte, byte, int, Il2CppObjectBase?>>(dispatch)(self, threeD, stream, audioType)); }
        catch (Exception error) { CaptureFailure(frame, error); return nint.Zero; }
    }
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static nint InvokeBooleanInt32Reference(nint self, byte threeD, int audioType, nint method)
    {
        nint frame = nint.Zero;
        try { frame = ClaimFrame(method); var dispatch = RequireDispatch(self, method); return ReturnReference(dispatch, frame, Body<Func<nint, byte, int, Il2CppObjectBase?>>(dispatch)(self, threeD, audioType)); }
        catch (Exception error) { CaptureFailure(frame, error); return nint.Zero; }
    }
}

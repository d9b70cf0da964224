/*
 * Creates two classes in the native video module image at runtime, attaches their enums, lifecycle
 * methods, callbacks and playback methods, and tears all of it down on disposal. The constructor
 * holds a native-job retain while it validates the platform, the struct handlers, the Class::Init
 * resolver and the SHA-256 of both native modules. It then builds everything in a fixed order and
 * registers the callback classes last; any failure disposes the partial state and rethrows.
 * Allocate and String track every native block so that Dispose can free it, and once Retain has
 * run, Dispose does nothing.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Il2CppInterop.Common;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.FieldInfo;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Type;
using Il2CppInterop.Runtime.Startup;

namespace Il2CppInterop.Runtime.Injection;

// Declares UnityEngine.VideoModule.dll's VideoPlayback and VideoPlaybackMgr
// types in the native runtime of Unity 2022.2.16.
internal sealed partial class NativeVideoPlaybackMetadata : IDisposable
{
    private const string AssemblyName = "UnityEngine.VideoModule.dll";
    private const string Namespace = "UnityEngineInternal.Video";
    private readonly Il2CppInteropRuntime runtime;
    private readonly IntPtr domain;
    /// <summary>
    /// Set by Retain; while it is true, Dispose returns immediately.
    /// </summary>
    private bool retained;
    private bool disposed;
    private NativeMethodParameterReflection? parameterReflection;

    private static readonly (string Name, int Offset)[] PlaybackCalls =
    [
        ("StartPlayback", 0x30C800),
        ("PausePlayback", 0x30C890),
        ("StopPlayback", 0x30C920),
        ("GetStatus", 0x30C9B0),
        ("IsReady", 0x30CA40),
        ("IsPlaying", 0x0F8A10),
        ("Step", 0x30CAD0),
        ("CanStep", 0x1F9D00),
        ("GetWidth", 0x1F9D90),
        ("GetHeight", 0x30CB60),
        ("GetFrameRate", 0x30CBF0),
        ("GetDuration", 0x1FBFC0),
        ("GetFrameCount", 0x30CC80),
        ("GetPixelAspectRatioNumerator", 0x30CD10),
        ("GetPixelAspectRatioDenominator", 0x30CDA0),
        ("GetPixelFormat", 0x30CE30),
        ("CanNotSkipOnDrop", 0x30CEC0),
        ("SetSkipOnDrop", 0x30CF50),
        ("GetTexture", 0x30CFF0),
        ("SeekToFrame", 0x30D100),
        ("SeekToTime", 0x30D200),
        ("GetPlaybackSpeed", 0x30D320),
        ("SetPlaybackSpeed", 0x30D3B0),
        ("GetLoop", 0x0F8C50),
        ("SetLoop", 0x0F8CE0),
        ("SetAdjustToLinearSpace", 0x30D450),
        ("GetAudioTrackCount", 0x30D4E0),
        ("GetAudioChannelCount", 0x30D570),
        ("GetAudioSampleRate", 0x30D600),
        ("SetAudioTarget", 0x30D690),
        ("GetAudioSampleProviderId", 0x30D7D0),
        ("PlatformSupportsH265", 0x30D870),
        ("Internal_Create", 0x30D9A0),
        ("Internal_Destroy", 0x30D9F0),
        ("CreateVideoPlayback", 0x30DB10),
        ("ReleaseVideoPlayback", 0x30E060),
        ("get_videoPlaybackCount", 0x30E120),
        ("Update", 0x30E280),
        ("ProcessOSMainLoopMessagesForTesting", 0x04F9C0)
    ];

    internal unsafe NativeVideoPlaybackMetadata()
    {
        // Runtime and domain are captured first so that Retain can later confirm the domain has
        // not changed.
        runtime = Il2CppInteropRuntime.Instance;
        domain = IL2CPP.il2cpp_domain_get();
        // This retain covers construction only: the finally releases it whether setup succeeds or
        // fails.
        runtime.RetainNativeJob();
        try
        {
            // Returns the player module's base address, which later steps receive as
            // pipelineCalls.
            var pipelineCalls = ValidateEnvironment(runtime);
            Image = IL2CPP.GetIl2CppImage(AssemblyName);
            if (Image == IntPtr.Zero) throw new NotSupportedException("The native Unity video image is unavailable.");

            // Construction is refused if either class name already resolves in the image, so an
            // existing class is never replaced.
            string[] target = ["VideoPlayback", "VideoPlaybackMgr"];
            foreach (var name in target)
                if (IL2CPP.GetIl2CppClass(AssemblyName, Namespace, name) != IntPtr.Zero)
                    throw new NotSupportedException("Video preparation cannot replace an existing native class: " + name);
            var objectBase = RequireObjectBase();
            var pointerType = RequirePointerType();

            InjectorHelpers.Setup();
            InjectorHelpers.EnablePreparedTypeHandleResolution();
            // Both classes are created before the enums, methods and callbacks, because those
            // steps attach to these class pointers.
            Playback = CreateClass("VideoPlayback", objectBase, pointerType, false);
            Manager = CreateClass("VideoPlaybackMgr", objectBase, pointerType, true);
            AttachEnums();
            // One shared list collects parameter-name entries from every attach step before
            // NativeMethodParameterReflection is built from it; 56 is only the starting capacity.
            var names = new List<NativeMethodParameterReflection.Entry>(56);
            AttachLifecycleMethods(runtime, pipelineCalls, objectBase.VtableCount, names);
            AttachCallbacks(names);
            AttachPlaybackMethods(runtime, pipelineCalls, names);
            parameterReflection = new NativeMethodParameterReflection(names);
            parameterReflection.EnableAsyncMessages();
            // The return value is not needed; the call installs the shared hooks, or confirms that
            // existing ones match this runtime, domain and player.
            ReadyJobBindings.Get(runtime, pipelineCalls);
            // Registration comes last, so an earlier failure leaves no CallbackOwners entries
            // behind.
            RegisterCallbackOwners();
        }
        catch
        {
            // retained is still false at this point, so Dispose does the full cleanup before the
            // finally releases the retain.
            Dispose();
            throw;
        }
        finally
        {
            runtime.ReleaseNativeJob();
        }
    }

    private static IntPtr ValidateEnvironment(Il2CppInteropRuntime runtime)
    {
        unsafe
        {
            // Every layout assumption used by this class is checked here at once: a 16-byte object
            // header, the 29.1 class and method handlers, the 24.0 field handler and the 27.0 type
            // handler.
            if (!OperatingSystem.IsWindows() || RuntimeInformation.ProcessArchitecture != Architecture.X64 ||
                runtime.UnityVersion != new Version(2022, 2, 16) || sizeof(Il2CppObject) != 16 ||
                UnityVersionHandler.classStructHandler is not NativeClassStructHandler_29_1 ||
                UnityVersionHandler.fieldInfoStructHandler is not NativeFieldInfoStructHandler_24_0 ||
                UnityVersionHandler.methodInfoStructHandler is not NativeMethodInfoStructHandler_29_1 ||
                UnityVersionHandler.typeStructHandler is not NativeTypeStructHandler_27_0)
            {
                throw new PlatformNotSupportedException("Video declarations require Windows x64 Unity 2022.2.16 metadata.");
            }
        }

        if (IL2CPP.il2cpp_domain_get() == IntPtr.Zero || IL2CPP.il2cpp_thread_current() == IntPtr.Zero)
            throw new InvalidOperationException("Video metadata preparation requires an attached live-domain thread.");
        var module = InjectorHelpers.Il2CppModule;
        // The registered Class::Init delegate must resolve to a fixed offset from the IL2CPP
        // module base.
        if (InjectorHelpers.ClassInit == null || Marshal.GetFunctionPointerForDelegate(InjectorHelpers.ClassInit) !=
            module.BaseAddress + 0x508B80)
            throw new InvalidOperationException("Video preparation requires the matched Class::Init resolver.");
        // The files on disk for the IL2CPP module and UnityPlayer.dll must each hash to a fixed
        // SHA-256 value.
        RequireHash(module.FileName, "9BEED2673A205A07F9CB00A6911CA7B3372F74F98F8AA05D90A021423980AA9B");
        using var process = Process.GetCurrentProcess();
        // SingleOrDefault returns null when no module has that name and throws
        // InvalidOperationException when more than one does.
        using var player = process.Modules.Cast<ProcessModule>()
            .SingleOrDefault(module => string.Equals(module.ModuleName, "UnityPlayer.dll",
                StringComparison.OrdinalIgnoreCase));
        if (player == null) throw new NotSupportedException("The native Unity video player is not loaded.");
        RequireHash(player.FileName, "DD22770D205DF6125A8BE8F391DC8B55B2E7AE0B7BAABCFCCDDC3945A923EEB6");
        return player.BaseAddress;
    }

    /// <summary>
    /// Hashes the whole file and compares the uppercase hex from Convert.ToHexString with the
    /// expected string, so the expected value must also be uppercase. An empty path throws before
    /// any file is opened.
    /// </summary>
    private static void RequireHash(string path, string expected)
    {
        if (string.IsNullOrEmpty(path)) throw new NotSupportedException("A native video dependency has no file identity.");
        using var stream = File.OpenRead(path);
        using var sha = System.Security.Cryptography.SHA256.Create();
        if (Convert.ToHexString(sha.ComputeHash(stream)) != expected)
            throw new NotSupportedException("A native video dependency differs from the inspected image: " + Path.GetFileName(path));
    }

    /// <summary>
    /// Initializes System.Object and then requires a plain root class. It must not be a value type,
    /// enum or generic, and must have no finalizer, no parent and no interfaces. Its instance size
    /// must equal the object header, with hierarchy depth 1 and itself as the first entry. It must
    /// be initialized with a nonempty vtable, hold no references, and use pointer-size alignment.
    /// The returned wrapper supplies the vtable count for the lifecycle methods.
    /// </summary>
    private static unsafe INativeClassStruct RequireObjectBase()
    {
        var klass = Il2CppClassPointerStore<Il2CppSystem.Object>.NativeClassPtr;
        if (klass == IntPtr.Zero) throw new NotSupportedException("The native System.Object class is unavailable.");
        InjectorHelpers.InitializeClass((Il2CppClass*)klass);
        var wrapped = UnityVersionHandler.Wrap((Il2CppClass*)klass);
        var data = (NativeClassStructHandler_29_1.Il2CppClass_29_1*)klass;
        if (wrapped == null || wrapped.ValueType || wrapped.EnumType || wrapped.IsGeneric || wrapped.HasFinalize ||
            wrapped.Parent != null || wrapped.InstanceSize != (ulong)sizeof(Il2CppObject) ||
            wrapped.InterfaceCount != 0 || wrapped.InterfaceOffsetsCount != 0 || wrapped.TypeHierarchyDepth != 1 ||
            wrapped.TypeHierarchy == null || *(IntPtr*)wrapped.TypeHierarchy != (IntPtr)wrapped.ClassPointer ||
            !wrapped.InitializedAndNoError || !wrapped.IsVtableInitialized || wrapped.VtableCount == 0 ||
            wrapped.VTable == IntPtr.Zero || IL2CPP.il2cpp_class_has_references(klass) ||
            data->minimumAlignment != IntPtr.Size)
        {
            throw new NotSupportedException("System.Object differs from the inspected video inheritance contract.");
        }
        return wrapped;
    }

    /// <summary>
    /// Returns IntPtr's by-value type after checking that it is the non-by-ref native-int element
    /// type and a value type whose returned and reported value sizes both equal the pointer size,
    /// which is 8 on x64.
    /// </summary>
    private static unsafe Il2CppTypeStruct* RequirePointerType()
    {
        var klass = Il2CppClassPointerStore<IntPtr>.NativeClassPtr;
        if (klass == IntPtr.Zero) throw new NotSupportedException("The native IntPtr class is unavailable.");
        var pointer = (Il2CppTypeStruct*)IL2CPP.il2cpp_class_get_type(klass);
        var type = UnityVersionHandler.Wrap(pointer);
        uint size = 0;
        if (type == null || type.ByRef || type.Type != Il2CppTypeEnum.IL2CPP_TYPE_I ||
            !IL2CPP.il2cpp_class_is_valuetype(klass) ||
            IL2CPP.il2cpp_class_value_size(klass, ref size) != IntPtr.Size ||
            size != (uint)IntPtr.Size)
        {
            throw new NotSupportedException("The native video pointer field has an incompatible representation.");
        }
        return pointer;
    }

    /// <summary>
    /// Throws once disposed and returns at once if already retained. The native-job retain taken
    /// here is kept from then on; if the domain or thread check fails, the retain is released and
    /// retained stays false.
    /// </summary>
    internal void Retain()
    {
        lock (CallbackGate)
        {
            if (disposed) throw new ObjectDisposedException(nameof(NativeVideoPlaybackMetadata));
            if (retained) return;
            runtime.RetainNativeJob();
            try
            {
                if (domain != IL2CPP.il2cpp_domain_get() || IL2CPP.il2cpp_thread_current() == IntPtr.Zero)
                    throw new InvalidOperationException("Video metadata must retain its original attached native domain.");
                retained = true;
            }
            catch
            {
                runtime.ReleaseNativeJob();
                throw;
            }
        }
    }

    public void Dispose()
    {
        lock (CallbackGate)
        {
            if (disposed || retained) return;
            // Callback parameter reflections are disposed before the main one, and the owners are
            // unregistered while CallbackGate is still held, so GetCallbackTarget cannot reach a
            // half-torn-down instance.
            foreach (var parameterReflection in callbackTargetParameters) parameterReflection.Dispose();
            parameterReflection?.Dispose();
            UnregisterCallbackOwners();
            // Set before any native memory is freed, so a later Dispose returns early.
            disposed = true;
            ReleaseEnumDefaults();
            // TryRemove ignores tokens that are already gone.
            foreach (var token in tokens) InjectorHelpers.s_InjectedClasses.TryRemove(token, out _);
            tokens.Clear();
            // Every published pointer is zeroed before the memory it refers to is freed.
            PixelFormat = AlphaLayout = Error = Manager = Playback = Image = ManagerCallback = MessageCallback = PlaybackCallback = IntPtr.Zero;
            // Blocks are freed newest first, the reverse of allocation order.
            for (var index = allocations.Count - 1; index >= 0; index--) Marshal.FreeHGlobal(allocations[index]);
            allocations.Clear();
        }
    }

    /// <summary>
    /// If adding to the list fails, the block is freed at once, so every allocated block is either
    /// tracked or released.
    /// </summary>
    private void Track(IntPtr pointer)
    {
        try { allocations.Add(pointer); }
        catch { Marshal.FreeHGlobal(pointer); throw; }
    }

    /// <summary>
    /// Both signatures are read before the token is created, so a missing signature leaves no token
    /// registered. The by-value and by-reference signatures then get the same token as their data;
    /// if recording it fails, the token is removed from s_InjectedClasses before rethrowing.
    /// </summary>
    private void SetClassToken(INativeClassStruct klass)
    {
        var by = klass.ByValArg ?? throw new NotSupportedException("The native video class has no by-value signature.");
        var byref = klass.ThisArg ?? throw new NotSupportedException("The native video class has no by-reference signature.");
        var token = InjectorHelpers.CreateClassToken(klass.Pointer);
        try { tokens.Add(token); }
        catch { InjectorHelpers.s_InjectedClasses.TryRemove(token, out _); throw; }
        by.Data = byref.Data = (IntPtr)token;
    }

    /// <summary>
    /// Zero-filled and tracked; only Dispose frees it.
    /// </summary>
    private unsafe IntPtr Allocate(int size)
    {
        var pointer = Marshal.AllocHGlobal(size);
        Track(pointer);
        new Span<byte>((void*)pointer, size).Clear();
        return pointer;
    }

    /// <summary>
    /// Copies the UTF-8 bytes into a block one byte longer, which Allocate has already zeroed, so
    /// the result is NUL-terminated; "Update" is 6 bytes, so 7 are allocated and the last stays 0.
    /// </summary>
    private IntPtr String(string value)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(value);
        var pointer = Allocate(checked(bytes.Length + 1));
        Marshal.Copy(bytes, 0, pointer, bytes.Length);
        return pointer;
    }
}

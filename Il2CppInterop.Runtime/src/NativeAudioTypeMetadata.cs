/*
 * Builds and owns a native IL2CPP class for AudioType from the verified System.Enum and int
 * classes, and refuses to run unless the platform, runtime version, struct handlers and loaded
 * game binary match one checked layout. The constructor holds a native job while it validates the
 * environment, confirms that no AudioType exists yet, creates the class, attaches its fields,
 * marks it initialized and builds attribute reflection entries. Native memory comes from Allocate,
 * which records each block so Dispose can free them all. Retain pins the graph by holding a native
 * job; while it is pinned, Dispose returns without freeing anything, and RequireContext checks the
 * pin and the live domain before each use.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Il2CppInterop.Common;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.FieldInfo;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Type;
using Il2CppInterop.Runtime.Startup;

namespace Il2CppInterop.Runtime.Injection;

internal sealed partial class NativeAudioTypeMetadata : IDisposable
{
    private const string AssemblyName = "UnityEngine.CoreModule.dll";
    private const string Namespace = "UnityEngine";
    private readonly Il2CppInteropRuntime runtime;
    private readonly IntPtr domain;
    /// <summary>
    /// Blocks handed out by Allocate; Dispose frees them in reverse order of allocation.
    /// </summary>
    private readonly List<IntPtr> allocations = new(40);
    /// <summary>
    /// Each entry is removed from EnumInjector's prepared default values during Dispose.
    /// </summary>
    private readonly List<IntPtr> enumDefaults = new(13);
    private NativeAttributeReflection attributeReflection;
    /// <summary>
    /// Key into InjectorHelpers.s_InjectedClasses; zero means Dispose has nothing to remove there.
    /// </summary>
    private long classToken;
    /// <summary>
    /// True while this object holds its own native job through Retain, which makes Dispose a no-op.
    /// </summary>
    private bool retained;
    private bool disposed;

    internal IntPtr Class { get; private set; }
    internal IntPtr Image { get; private set; }

    internal NativeAudioTypeMetadata()
    {
        runtime = Il2CppInteropRuntime.Instance;
        // This job covers construction only and is released in finally; Retain takes a separate
        // job for the long-lived pin.
        runtime.RetainNativeJob();
        try
        {
            domain = IL2CPP.il2cpp_domain_get();
            ValidateEnvironment();
            Image = IL2CPP.GetIl2CppImage(AssemblyName);
            var unityObject = IL2CPP.GetIl2CppClass(AssemblyName, Namespace, "Object");
            // Both the image and UnityEngine.Object must resolve, and Object must belong to that
            // same image, before anything is built.
            if (Image == IntPtr.Zero || unityObject == IntPtr.Zero || IL2CPP.il2cpp_class_get_image(unityObject) != Image)
            {
                throw new NotSupportedException("The original native Unity core image is unavailable.");
            }

            // Stops if the name already resolves, so the prepared type never coexists with a
            // native class of the same name.
            if (IL2CPP.GetIl2CppClass(AssemblyName, Namespace, "AudioType") != IntPtr.Zero)
            {
                throw new NotSupportedException("AudioType preparation cannot replace an existing native class.");
            }

            var enumBase = RequireEnumBase();
            var integer = RequireInteger();
            // The helpers are prepared before CreateClass runs.
            InjectorHelpers.Setup();
            InjectorHelpers.EnablePreparedTypeHandleResolution();
            var klass = CreateClass(enumBase, integer);
            Class = klass.Pointer;
            AttachFields(klass, integer);
            // The four flags are set together, and only after the fields are attached, so the
            // class reads as fully initialized in one step.
            klass.InitializedAndNoError = klass.IsVtableInitialized = klass.SizeInited = klass.Initialized = true;
            attributeReflection = CreateAttributeReflection(klass);
        }
        catch
        {
            // Disposes whatever was allocated so far; retained is still false at this point, so
            // Dispose proceeds with the cleanup.
            Dispose();
            throw;
        }
        finally
        {
            runtime.ReleaseNativeJob();
        }
    }

    private unsafe void ValidateEnvironment()
    {
        // Fixes the platform, Unity version, object header size and exact struct-handler versions
        // that the native layout written here depends on.
        if (!OperatingSystem.IsWindows() ||
            RuntimeInformation.ProcessArchitecture != Architecture.X64 ||
            runtime.UnityVersion != new Version(2022, 2, 16) ||
            sizeof(Il2CppObject) != 16 ||
            (UnityVersionHandler.classStructHandler as NativeClassStructHandler_29_1) == null ||
            (UnityVersionHandler.fieldInfoStructHandler as NativeFieldInfoStructHandler_24_0) == null ||
            (UnityVersionHandler.methodInfoStructHandler as NativeMethodInfoStructHandler_29_1) == null ||
            (UnityVersionHandler.typeStructHandler as NativeTypeStructHandler_27_0) == null)
        {
            throw new PlatformNotSupportedException("AudioType requires Windows x64 Unity 2022.2.16 metadata.");
        }

        // Also requires the same runtime instance and a calling thread attached to the domain
        // captured in the constructor.
        if (!runtime.NativeJobsReady || !ReferenceEquals(runtime, Il2CppInteropRuntime.Instance) ||
            domain == IntPtr.Zero || domain != IL2CPP.il2cpp_domain_get() ||
            IL2CPP.il2cpp_thread_current() == IntPtr.Zero)
        {
            throw new InvalidOperationException("AudioType preparation requires an attached live-domain thread and active runtime.");
        }

        var game = InjectorHelpers.Il2CppModule;
        // ClassInit must resolve to the exact address checked here, measured relative to the
        // module base.
        if (InjectorHelpers.ClassInit == null || Marshal.GetFunctionPointerForDelegate(InjectorHelpers.ClassInit) != game.BaseAddress + 0x508B80)
        {
            throw new InvalidOperationException("AudioType requires the matched Class::Init resolver.");
        }

        var gamePath = game.FileName;
        if (string.IsNullOrEmpty(gamePath))
        {
            throw new NotSupportedException("The loaded GameAssembly has no file identity.");
        }

        // Hashes the whole game binary with SHA-256 and compares the uppercase hex digest, so any
        // other build is rejected.
        using var stream = File.OpenRead(gamePath);
        using var sha = SHA256.Create();
        if (Convert.ToHexString(sha.ComputeHash(stream)) !=
            "9BEED2673A205A07F9CB00A6911CA7B3372F74F98F8AA05D90A021423980AA9B")
        {
            throw new NotSupportedException("GameAssembly differs from the inspected AudioType metadata contract.");
        }
    }

    private static unsafe INativeClassStruct RequireEnumBase()
    {
        var pointer = Il2CppClassPointerStore<Il2CppSystem.Enum>.NativeClassPtr;
        if (pointer == IntPtr.Zero)
        {
            throw new NotSupportedException("The native System.Enum class is unavailable.");
        }

        // Initializes System.Enum first so that its vtable and hierarchy are populated before they
        // are inspected.
        InjectorHelpers.InitializeClass((Il2CppClass*)pointer);
        var enumClass = UnityVersionHandler.Wrap((Il2CppClass*)pointer);
        // The base must be a non-generic reference class with a bare object header and no
        // references, a hierarchy whose last entry is the class itself, a vtable, consistent
        // interface arrays, and completed initialization.
        if (enumClass == null || enumClass.ValueType || enumClass.EnumType || enumClass.IsGeneric ||
            enumClass.HasFinalize || enumClass.InstanceSize != (uint)sizeof(Il2CppObject) || IL2CPP.il2cpp_class_has_references(pointer) ||
            enumClass.TypeHierarchyDepth == 0 || (nint)enumClass.TypeHierarchy == 0 ||
            enumClass.TypeHierarchy[enumClass.TypeHierarchyDepth - 1] != enumClass.ClassPointer ||
            enumClass.VtableCount == 0 || enumClass.VTable == IntPtr.Zero ||
            (enumClass.InterfaceCount != 0 && (nint)enumClass.ImplementedInterfaces == 0) ||
            (enumClass.InterfaceOffsetsCount != 0 && (nint)enumClass.InterfaceOffsets == 0) ||
            !enumClass.InitializedAndNoError || !enumClass.IsVtableInitialized)
        {
            throw new NotSupportedException("System.Enum differs from the inspected AudioType inheritance contract.");
        }

        return enumClass;
    }

    private static unsafe IntPtr RequireInteger()
    {
        var pointer = Il2CppClassPointerStore<int>.NativeClassPtr;
        if (pointer == IntPtr.Zero)
        {
            throw new NotSupportedException("The native AudioType underlying type is unavailable.");
        }

        // int must be a non-byref I4 value type with size 4 and alignment 4.
        var type = UnityVersionHandler.Wrap((Il2CppTypeStruct*)IL2CPP.il2cpp_class_get_type(pointer));
        uint alignment = 0;
        if (type == null || type.ByRef || type.Type != Il2CppTypeEnum.IL2CPP_TYPE_I4 || !IL2CPP.il2cpp_class_is_valuetype(pointer) ||
            IL2CPP.il2cpp_class_value_size(pointer, ref alignment) != 4 || alignment != 4)
        {
            throw new NotSupportedException("The native AudioType underlying type has an incompatible representation.");
        }

        return pointer;
    }

    private static unsafe NativeAttributeReflection CreateAttributeReflection(INativeClassStruct klass)
    {
        // One class entry comes first, then one entry per field, none with declarations; field
        // addresses step by FieldInfoSize, so field 2 is at Fields + 2 * FieldInfoSize.
        var noDeclarations = Array.Empty<NativeAttributeReflection.Declaration>();
        var entries = new List<NativeAttributeReflection.Entry>(klass.FieldCount + 1)
        {
            new(klass.Pointer, NativeAttributeReflection.OwnerKind.Class, 0, noDeclarations),
        };
        for (var i = 0; i < klass.FieldCount; i++)
        {
            entries.Add(new NativeAttributeReflection.Entry(
                (nint)((byte*)klass.Fields + i * UnityVersionHandler.FieldInfoSize()),
                NativeAttributeReflection.OwnerKind.Field, 0, noDeclarations));
        }

        return new NativeAttributeReflection(entries);
    }

    internal void RequireContext()
    {
        // Fails unless the object is retained and not disposed, the runtime is still the current
        // instance, and the thread is attached to the captured domain.
        if (!retained || disposed || !runtime.NativeJobsReady ||
            !ReferenceEquals(runtime, Il2CppInteropRuntime.Instance) || domain != IL2CPP.il2cpp_domain_get() ||
            IL2CPP.il2cpp_thread_current() == IntPtr.Zero)
        {
            throw new InvalidOperationException("AudioType requires its retained graph and original attached native domain.");
        }
    }

    internal void Retain()
    {
        if (disposed)
        {
            throw new ObjectDisposedException(nameof(NativeAudioTypeMetadata));
        }

        // A second call returns early, so this object never holds more than one native job.
        if (retained)
        {
            return;
        }

        runtime.RetainNativeJob();
        retained = true;
        // If the context check fails, the pin is undone and the job released, which leaves the
        // object disposable.
        try
        {
            RequireContext();
        }
        catch
        {
            retained = false;
            runtime.ReleaseNativeJob();
            throw;
        }
    }

    public void Dispose()
    {
        // A retained graph is not torn down; Dispose after Retain returns without freeing
        // anything.
        if (disposed || retained)
        {
            return;
        }

        if (attributeReflection is not null)
        {
            // If releasing attribute reflection throws, the object takes a native job and marks
            // itself retained, so native memory stays allocated and later Dispose calls return
            // early.
            try
            {
                attributeReflection.Dispose();
            }
            catch
            {
                runtime.RetainNativeJob();
                retained = true;
                throw;
            }
        }

        // Set only after attribute reflection is released, so a failed release leaves disposed
        // false.
        disposed = true;
        foreach (var item in enumDefaults)
        {
            EnumInjector.RemovePreparedDefaultValue(item);
        }

        enumDefaults.Clear();

        if (classToken != 0)
        {
            InjectorHelpers.s_InjectedClasses.TryRemove(classToken, out _);
        }

        classToken = 0;
        Image = Class = IntPtr.Zero;
        // Frees the blocks from newest to oldest.
        for (var i = allocations.Count - 1; i >= 0; i--)
        {
            Marshal.FreeHGlobal(allocations[i]);
        }

        allocations.Clear();
    }

    private void Track(IntPtr pointer)
    {
        // If recording the pointer throws, the block is freed here so it is not lost.
        try
        {
            allocations.Add(pointer);
        }
        catch
        {
            Marshal.FreeHGlobal(pointer);
            throw;
        }
    }

    private unsafe IntPtr Allocate(int bytes)
    {
        var pointer = Marshal.AllocHGlobal(bytes);
        Track(pointer);
        // Zeroes the block, so callers start from all-zero native memory.
        new Span<byte>((void*)pointer, bytes).Clear();
        return pointer;
    }

    private IntPtr String(string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        // The extra byte is the NUL terminator, which stays zero from Allocate; "AudioType" needs
        // 9 bytes plus 1.
        var pointer = Allocate(bytes.Length + 1);
        Marshal.Copy(bytes, 0, pointer, bytes.Length);
        return pointer;
    }
}

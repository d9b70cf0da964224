/*
 * Builds an unmanaged table of 16 method descriptors for the native UnityEngine.AI NavMeshData
 * class. Before building it, the code checks that the owner class, its build-settings struct and
 * the Vector3, Quaternion and Bounds layouts match exactly. A process-wide Binding is created once
 * under a lock. It checks the platform, Unity version, metadata struct handlers, the
 * UnityPlayer.dll hash and eight internal-call addresses, then asks a native adapter for an info
 * and invoker pointer per slot. Each instance owns the unmanaged blocks it allocates and frees
 * them in Dispose unless Retain was called first.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Il2CppInterop.Runtime.Runtime;
using Microsoft.Extensions.Logging;
using VersionSpecific = Il2CppInterop.Runtime.Runtime.VersionSpecific;

namespace Il2CppInterop.Runtime.Injection;

internal sealed partial class NativeNavMeshDataMethods : IDisposable
{
    /// <summary>
    /// Number of method slots. The Add indexes run 0 to 15, Binding.Entries has this length, and
    /// Binding's version check reuses it as the patch number 16.
    /// </summary>
    internal const int Count = 16;
    /// <summary>
    /// Serializes creation and reuse checks of the shared binding.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Shared by all instances and tied to the runtime and domain that created it; see GetBinding.
    /// </summary>
    private static Binding? binding;
    /// <summary>
    /// Every block handed out by Allocate, including the table and string copies, so Dispose can
    /// free them all.
    /// </summary>
    private readonly List<nint> allocations;
    /// <summary>
    /// Cleared by Dispose along with the unmanaged memory.
    /// </summary>
    internal readonly List<NativeMethodParameterReflection.Entry> ParameterNames;
    /// <summary>
    /// Once set, Dispose returns without freeing anything, so the table and its strings stay
    /// allocated.
    /// </summary>
    private bool retained;
    private bool disposed;
    /// <summary>
    /// Zeroed block of Count pointer-sized slots, set back to zero by Dispose.
    /// </summary>
    internal nint Table { get; private set; }

    /// <summary>
    /// Runs the binding checks and caches the result without building a table, so an unsupported
    /// environment fails before any instance is made.
    /// </summary>
    internal static void ValidateEnvironment(Startup.Il2CppInteropRuntime runtime) =>
        GetBinding(runtime);

    /// <summary>
    /// Needs a thread attached to the live IL2CPP domain; on any failure it frees what it allocated
    /// and rethrows.
    /// </summary>
    internal NativeNavMeshDataMethods(nint owner, nint buildSettings)
    {
        allocations = new(80);
        ParameterNames = new(Count);
        var runtime = Startup.Il2CppInteropRuntime.Instance;
        // Held for the whole build and released in finally, whether construction succeeds or
        // throws.
        runtime.RetainNativeJob();
        try
        {
            // Fetched first so the platform, thread and ABI checks fail before any class is
            // inspected or memory allocated.
            var current = GetBinding(runtime);
            ValidateOwner(owner);
            ValidateBuildSettings(buildSettings);
            var vector3 = ResolveCore("Vector3");
            var quaternion = ResolveCore("Quaternion");
            var bounds = ResolveCore("Bounds");
            var floatClass = Il2CppClassPointerStore<float>.NativeClassPtr;
            // Vector3 must be 12 bytes with float x, y and z at offsets 0, 4 and 8; Quaternion
            // adds w at 12 for 16 bytes.
            NativeJobBindings.ValidateLayout(vector3, 12, 4, ("x", 0, floatClass), ("y", 4, floatClass),
                ("z", 8, floatClass));
            NativeJobBindings.ValidateLayout(quaternion, 16, 4, ("x", 0, floatClass), ("y", 4, floatClass),
                ("z", 8, floatClass), ("w", 12, floatClass));
            // Bounds is two Vector3 values, center at 0 and extents at 12, so 12 + 12 = 24 bytes.
            NativeJobBindings.ValidateLayout(bounds, 24, 4, ("m_Center", 0, vector3), ("m_Extents", 12, vector3));
            // Resolving these eagerly makes a missing void, int or bool class throw before the
            // table exists.
            var voidClass = RequireType(Il2CppClassPointerStore<Il2CppSystem.Void>.NativeClassPtr);
            var intClass = RequireType(Il2CppClassPointerStore<int>.NativeClassPtr);
            var boolClass = RequireType(Il2CppClassPointerStore<bool>.NativeClassPtr);
            // On x64, which Binding enforces, this is 16 × 8 = 128 bytes, zeroed by Allocate.
            Table = Allocate(Count * nint.Size);
            // input marks a by-value parameter; output marks one as both by-reference and out.
            static Parameter input(string name, nint type) => new(name, type);
            static Parameter output(string name, nint type) => new(name, type, true, true);
            // Slots 0 and 1 are the parameterless and agentTypeID constructors; every slot gets
            // the same owner, build settings and shared binding.
            Add(0, ".ctor",
                Il2CppMethodFlags.METHOD_ATTRIBUTE_FAM_AND_ASSEM | Il2CppMethodFlags.METHOD_ATTRIBUTE_FAMILY |
                Il2CppMethodFlags.METHOD_ATTRIBUTE_HIDE_BY_SIG | Il2CppMethodFlags.METHOD_ATTRIBUTE_SPECIAL_NAME |
                Il2CppMethodFlags.METHOD_ATTRIBUTE_RT_SPECIAL_NAME, voidClass, Array.Empty<Parameter>(),
                owner, buildSettings, current);
            Add(1, ".ctor",
                Il2CppMethodFlags.METHOD_ATTRIBUTE_FAM_AND_ASSEM | Il2CppMethodFlags.METHOD_ATTRIBUTE_FAMILY |
                Il2CppMethodFlags.METHOD_ATTRIBUTE_HIDE_BY_SIG | Il2CppMethodFlags.METHOD_ATTRIBUTE_SPECIAL_NAME |
                Il2CppMethodFlags.METHOD_ATTRIBUTE_RT_SPECIAL_NAME, voidClass,
                new[] { input("agentTypeID", intClass) }, owner, buildSettings, current);
            // The only static slot; it takes an owner-typed instance and an agent type id.
            Add(2, "Internal_Create",
                Il2CppMethodFlags.METHOD_ATTRIBUTE_PRIVATE | Il2CppMethodFlags.METHOD_ATTRIBUTE_STATIC |
                Il2CppMethodFlags.METHOD_ATTRIBUTE_HIDE_BY_SIG, voidClass,
                new[] { input("mono", owner), input("agentTypeID", intClass) }, owner, buildSettings, current);
            // Slots 3 to 9 are accessors returning Bounds, Vector3, Quaternion, bool or the
            // build-settings struct by value.
            Add(3, "get_sourceBounds", Il2CppMethodFlags.METHOD_ATTRIBUTE_FAM_AND_ASSEM |
                Il2CppMethodFlags.METHOD_ATTRIBUTE_FAMILY | Il2CppMethodFlags.METHOD_ATTRIBUTE_HIDE_BY_SIG |
                Il2CppMethodFlags.METHOD_ATTRIBUTE_SPECIAL_NAME, bounds, Array.Empty<Parameter>(),
                owner, buildSettings, current);
            Add(4, "get_position", Il2CppMethodFlags.METHOD_ATTRIBUTE_FAM_AND_ASSEM |
                Il2CppMethodFlags.METHOD_ATTRIBUTE_FAMILY | Il2CppMethodFlags.METHOD_ATTRIBUTE_HIDE_BY_SIG |
                Il2CppMethodFlags.METHOD_ATTRIBUTE_SPECIAL_NAME, vector3, Array.Empty<Parameter>(),
                owner, buildSettings, current);
            Add(5, "set_position", Il2CppMethodFlags.METHOD_ATTRIBUTE_FAM_AND_ASSEM |
                Il2CppMethodFlags.METHOD_ATTRIBUTE_FAMILY | Il2CppMethodFlags.METHOD_ATTRIBUTE_HIDE_BY_SIG |
                Il2CppMethodFlags.METHOD_ATTRIBUTE_SPECIAL_NAME, voidClass, new[] { input("value", vector3) }, owner,
                buildSettings, current);
            Add(6, "get_rotation", Il2CppMethodFlags.METHOD_ATTRIBUTE_FAM_AND_ASSEM |
                Il2CppMethodFlags.METHOD_ATTRIBUTE_FAMILY | Il2CppMethodFlags.METHOD_ATTRIBUTE_HIDE_BY_SIG |
                Il2CppMethodFlags.METHOD_ATTRIBUTE_SPECIAL_NAME, quaternion, Array.Empty<Parameter>(),
                owner, buildSettings, current);
            Add(7, "set_rotation", Il2CppMethodFlags.METHOD_ATTRIBUTE_FAM_AND_ASSEM |
                Il2CppMethodFlags.METHOD_ATTRIBUTE_FAMILY | Il2CppMethodFlags.METHOD_ATTRIBUTE_HIDE_BY_SIG |
                Il2CppMethodFlags.METHOD_ATTRIBUTE_SPECIAL_NAME, voidClass, new[] { input("value", quaternion) }, owner,
                buildSettings, current);
            Add(8, "get_hasHeightMeshData",
                Il2CppMethodFlags.METHOD_ATTRIBUTE_PRIVATE | Il2CppMethodFlags.METHOD_ATTRIBUTE_FAM_AND_ASSEM |
                Il2CppMethodFlags.METHOD_ATTRIBUTE_HIDE_BY_SIG | Il2CppMethodFlags.METHOD_ATTRIBUTE_SPECIAL_NAME,
                boolClass, Array.Empty<Parameter>(), owner, buildSettings, current);
            Add(9, "get_buildSettings",
                Il2CppMethodFlags.METHOD_ATTRIBUTE_PRIVATE | Il2CppMethodFlags.METHOD_ATTRIBUTE_FAM_AND_ASSEM |
                Il2CppMethodFlags.METHOD_ATTRIBUTE_HIDE_BY_SIG | Il2CppMethodFlags.METHOD_ATTRIBUTE_SPECIAL_NAME,
                buildSettings, Array.Empty<Parameter>(), owner, buildSettings, current);
            // Slots 10 to 15 are the _Injected forms, which return void and pass the struct
            // through a single by-reference parameter.
            Add(10, "get_sourceBounds_Injected", Il2CppMethodFlags.METHOD_ATTRIBUTE_PRIVATE |
                Il2CppMethodFlags.METHOD_ATTRIBUTE_HIDE_BY_SIG | Il2CppMethodFlags.METHOD_ATTRIBUTE_SPECIAL_NAME,
                voidClass, new[] { output("ret", bounds) }, owner, buildSettings, current);
            Add(11, "get_position_Injected", Il2CppMethodFlags.METHOD_ATTRIBUTE_PRIVATE |
                Il2CppMethodFlags.METHOD_ATTRIBUTE_HIDE_BY_SIG | Il2CppMethodFlags.METHOD_ATTRIBUTE_SPECIAL_NAME,
                voidClass, new[] { output("ret", vector3) }, owner, buildSettings, current);
            // The setter's value is by-reference but not out, unlike the getters' ret parameters.
            Add(12, "set_position_Injected", Il2CppMethodFlags.METHOD_ATTRIBUTE_PRIVATE |
                Il2CppMethodFlags.METHOD_ATTRIBUTE_HIDE_BY_SIG | Il2CppMethodFlags.METHOD_ATTRIBUTE_SPECIAL_NAME,
                voidClass, new[] { new Parameter("value", vector3, true) }, owner, buildSettings, current);
            Add(13, "get_rotation_Injected", Il2CppMethodFlags.METHOD_ATTRIBUTE_PRIVATE |
                Il2CppMethodFlags.METHOD_ATTRIBUTE_HIDE_BY_SIG | Il2CppMethodFlags.METHOD_ATTRIBUTE_SPECIAL_NAME,
                voidClass, new[] { output("ret", quaternion) }, owner, buildSettings, current);
            Add(14, "set_rotation_Injected", Il2CppMethodFlags.METHOD_ATTRIBUTE_PRIVATE |
                Il2CppMethodFlags.METHOD_ATTRIBUTE_HIDE_BY_SIG | Il2CppMethodFlags.METHOD_ATTRIBUTE_SPECIAL_NAME,
                voidClass, new[] { new Parameter("value", quaternion, true) }, owner, buildSettings, current);
            Add(15, "get_buildSettings_Injected", Il2CppMethodFlags.METHOD_ATTRIBUTE_PRIVATE |
                Il2CppMethodFlags.METHOD_ATTRIBUTE_HIDE_BY_SIG | Il2CppMethodFlags.METHOD_ATTRIBUTE_SPECIAL_NAME,
                voidClass, new[] { output("ret", buildSettings) }, owner, buildSettings, current);
        }
        catch
        {
            // retained is still false here, so Dispose frees everything allocated so far before
            // the exception propagates.
            Dispose();
            throw;
        }
        finally
        {
            runtime.ReleaseNativeJob();
        }
    }

    /// <summary>
    /// Keeps the table alive past Dispose; throws once disposed because the memory is already
    /// freed.
    /// </summary>
    internal void Retain()
    {
        if (disposed) throw new ObjectDisposedException(nameof(NativeNavMeshDataMethods));
        retained = true;
    }

    /// <summary>
    /// Repeat calls and retained instances return at once, so blocks are freed exactly once.
    /// </summary>
    public void Dispose()
    {
        if (retained || disposed) return;
        disposed = true;
        // Table is cleared before its memory is freed, so it never reports a freed address.
        Table = 0;
        ParameterNames.Clear();
        // Frees in reverse allocation order, last block first.
        for (var index = allocations.Count - 1; index >= 0; --index) Marshal.FreeHGlobal(allocations[index]);
        allocations.Clear();
    }

    private void Track(nint pointer)
    {
        // If the list cannot grow, the block is freed here, since nothing else holds it, and the
        // exception continues.
        try { allocations.Add(pointer); }
        catch { Marshal.FreeHGlobal(pointer); throw; }
    }

    private unsafe nint Allocate(int size)
    {
        var pointer = Marshal.AllocHGlobal(size);
        Track(pointer);
        // Zeroing guarantees unset table slots read as zero and string copies end in a zero byte.
        new Span<byte>((void*)pointer, size).Clear();
        return pointer;
    }

    private nint String(string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        // The extra byte stays zero and terminates the string: "ret" is 3 bytes and gets a 4-byte
        // block ending in 0. checked makes an oversized length throw OverflowException.
        var pointer = Allocate(checked(bytes.Length + 1));
        Marshal.Copy(bytes, 0, pointer, bytes.Length);
        return pointer;
    }

    /// <summary>
    /// Turns a zero class pointer into NotSupportedException, so later layout checks never see
    /// zero.
    /// </summary>
    private static nint RequireType(nint pointer) => pointer != 0
        ? pointer
        : throw new NotSupportedException("A NavMeshData method signature type is unavailable.");
    /// <summary>
    /// Looks up a class by name in the UnityEngine namespace of UnityEngine.CoreModule.dll,
    /// throwing if it is absent.
    /// </summary>
    private static nint ResolveCore(string name) => RequireType(IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "UnityEngine", name));

    private static void ValidateIdentity(nint pointer, string name)
    {
        // A zero pointer, a different name, a namespace other than UnityEngine.AI, or an image
        // other than UnityEngine.AIModule.dll all throw.
        if (pointer == 0 || IL2CPP.il2cpp_class_get_name_(pointer) != name ||
            IL2CPP.il2cpp_class_get_namespace_(pointer) != "UnityEngine.AI" ||
            IL2CPP.il2cpp_class_get_image(pointer) != IL2CPP.GetIl2CppImage("UnityEngine.AIModule.dll"))
            throw new NotSupportedException("NavMeshData methods require exact native AI module identities.");
    }

    private static unsafe void ValidateOwner(nint pointer)
    {
        // Beyond its identity, the owner must be a reference type of instance size 24, with no
        // fields and no methods, whose parent is UnityEngine.Object.
        ValidateIdentity(pointer, "NavMeshData");
        var metadata = UnityVersionHandler.Wrap((Il2CppClass*)pointer);
        if (metadata is null || metadata.ValueType || metadata.InstanceSize != 24 || metadata.FieldCount != 0 ||
            metadata.MethodCount != 0 || (nint)metadata.Parent != ResolveCore("Object"))
            throw new NotSupportedException("NavMeshData methods require a new fieldless UnityEngine.Object-derived class.");
    }

    internal static void ValidateBuildSettings(nint pointer)
    {
        // Checks the struct's identity, the type of its m_Debug field, and then the full layout of
        // both.
        ValidateIdentity(pointer, "NavMeshBuildSettings");
        var debug = IL2CPP.il2cpp_class_get_field_from_name(pointer, "m_Debug");
        if (debug == 0) throw new NotSupportedException("NavMesh build debug storage is unavailable.");
        // The field's declared type gives the class checked next; a one-byte struct holding
        // m_Flags at offset 0.
        var debugClass = IL2CPP.il2cpp_class_from_type(IL2CPP.il2cpp_field_get_type(debug));
        ValidateIdentity(debugClass, "NavMeshBuildDebugSettings");
        NativeJobBindings.ValidateLayout(debugClass, 1, 1, ("m_Flags", 0, Il2CppClassPointerStore<byte>.NativeClassPtr));
        var intClass = Il2CppClassPointerStore<int>.NativeClassPtr;
        var floatClass = Il2CppClassPointerStore<float>.NativeClassPtr;
        // Sixteen four-byte-spaced fields; m_Debug at 60 is one byte, so the data ends at 61 and
        // the expected size is 64.
        NativeJobBindings.ValidateLayout(pointer, 64, 4,
            ("m_AgentTypeID", 0, intClass), ("m_AgentRadius", 4, floatClass),
            ("m_AgentHeight", 8, floatClass), ("m_AgentSlope", 12, floatClass),
            ("m_AgentClimb", 16, floatClass), ("m_LedgeDropHeight", 20, floatClass),
            ("m_MaxJumpAcrossDistance", 24, floatClass), ("m_MinRegionArea", 28, floatClass),
            ("m_OverrideVoxelSize", 32, intClass), ("m_VoxelSize", 36, floatClass),
            ("m_OverrideTileSize", 40, intClass), ("m_TileSize", 44, intClass),
            ("m_BuildHeightMesh", 48, intClass), ("m_MaxJobWorkers", 52, Il2CppClassPointerStore<uint>.NativeClassPtr),
            ("m_PreserveTilesOutsideBounds", 56, intClass), ("m_Debug", 60, debugClass));
    }

    private static Binding GetBinding(Startup.Il2CppInteropRuntime runtime)
    {
        var domain = IL2CPP.il2cpp_domain_get();
        // Checked outside the lock; without a domain and an attached thread no metadata call is
        // made.
        if (domain == 0 || IL2CPP.il2cpp_thread_current() == 0)
            throw new InvalidOperationException("NavMeshData metadata preparation requires an attached live-domain thread.");
        lock (Gate)
        {
            // A cached binding from another runtime instance or domain is rejected rather than
            // reused or rebuilt.
            if (binding is not null && (!ReferenceEquals(binding.Runtime, runtime) || binding.Domain != domain))
                throw new NotSupportedException("NavMeshData method bindings cannot survive runtime or domain replacement.");
            // Built at most once per process; later calls with the same runtime and domain return
            // the cached one.
            return binding ??= new(runtime, domain);
        }
    }


    /// <summary>
    /// ByRef and Out default to false, giving a plain by-value parameter.
    /// </summary>
    private readonly record struct Parameter(string Name, nint Class, bool ByRef = false, bool Out = false);
    /// <summary>
    /// Checks the native environment once and records the adapter's per-slot method pointers.
    /// </summary>
    private sealed class Binding
    {
        internal readonly Startup.Il2CppInteropRuntime Runtime;
        internal readonly nint Domain;
        /// <summary>
        /// One (Info, Invoker) pair per slot, indexed like the table; a pair is never left as zero
        /// once construction succeeds.
        /// </summary>
        internal readonly (nint Info, nint Invoker)[] Entries = new (nint, nint)[Count];
        internal unsafe Binding(Startup.Il2CppInteropRuntime runtime, nint domain)
        {
            Runtime = runtime;
            Domain = domain;
            // Windows x64, Unity version 2022.2.16 and these exact struct handlers are all
            // required; any mismatch throws PlatformNotSupportedException.
            if (!OperatingSystem.IsWindows() || RuntimeInformation.ProcessArchitecture != Architecture.X64 ||
                runtime.UnityVersion != new Version(2022, 2, Count) ||
                UnityVersionHandler.classStructHandler is not VersionSpecific.Class.NativeClassStructHandler_29_1 ||
                UnityVersionHandler.methodInfoStructHandler is not VersionSpecific.MethodInfo.NativeMethodInfoStructHandler_29_1 ||
                UnityVersionHandler.parameterInfoStructHandler is not VersionSpecific.ParameterInfo.NativeParameterInfoStructHandler_27_3 ||
                UnityVersionHandler.typeStructHandler is not VersionSpecific.Type.NativeTypeStructHandler_27_0)
                throw new PlatformNotSupportedException("NavMeshData methods require Windows x64 Unity 2022.2.16 metadata.");
            using var player = Process.GetCurrentProcess();
            // Matches the module name case-insensitively; SingleOrDefault also throws if more than
            // one module has that name.
            using var module = player.Modules.Cast<ProcessModule>().SingleOrDefault(module => string.Equals(module.ModuleName, "UnityPlayer.dll", StringComparison.OrdinalIgnoreCase));
            if (module is null || string.IsNullOrEmpty(module.FileName)) throw new NotSupportedException("The loaded UnityPlayer has no file identity.");
            // The whole UnityPlayer.dll file is hashed with SHA-256 and compared as uppercase hex
            // to a fixed value.
            using (var stream = File.OpenRead(module.FileName))
            using (var sha256 = SHA256.Create())
                if (Convert.ToHexString(sha256.ComputeHash(stream)) != "DD22770D205DF6125A8BE8F391DC8B55B2E7AE0B7BAABCFCCDDC3945A923EEB6")
                    throw new NotSupportedException("UnityPlayer does not match the inspected NavMeshData ABI.");
            // Each internal call is paired with its expected offset from UnityPlayer.dll's base
            // address.
            var expected = new[]
            {
                ("Internal_Create", 0x16A840), ("get_sourceBounds_Injected", 0x16A950),
                ("get_position_Injected", 0x16AA90), ("set_position_Injected", 0x16ABD0),
                ("get_rotation_Injected", 0x16AD10), ("set_rotation_Injected", 0x16AE50),
                ("get_hasHeightMeshData", 0x16AFA0), ("get_buildSettings_Injected", 0x16B0F0)
            };
            // Only eight resolved addresses are needed, so they live on the stack and are passed
            // to the adapter by pointer.
            var calls = stackalloc nint[expected.Length];
            for (var index = 0; index < expected.Length; ++index)
            {
                calls[index] = IL2CPP.il2cpp_resolve_icall("UnityEngine.AI.NavMeshData::" + expected[index].Item1);
                // A resolved address must equal base plus offset exactly; an unresolved call,
                // which would be zero, fails this too.
                if (calls[index] != module.BaseAddress + expected[index].Item2)
                    throw new NotSupportedException("A NavMeshData internal call does not match its inspected binding.");
            }
            var configure = Marshal.GetDelegateForFunctionPointer<Configure>(NativeAnimationCall.GetNativeExport("Il2CppInterop_ConfigureNavMeshData"));
            var getEntry = Marshal.GetDelegateForFunctionPointer<GetEntry>(NativeAnimationCall.GetNativeExport("Il2CppInterop_GetNavMeshDataEntry"));
            // Passes ABI 1 and the eight verified addresses; any result other than 1 means
            // rejection.
            if (configure(1, calls, checked((uint)expected.Length)) != 1)
                throw new NotSupportedException("The native NavMeshData adapter rejected its method bindings.");
            for (var index = 0; index < Count; ++index)
            {
                // Kind 0 yields the Info pointer and kind 1 the Invoker pointer for the same slot.
                Entries[index] = (getEntry(1, (uint)index, 0),
                    getEntry(1, (uint)index, 1));
                if (Entries[index].Info == 0 || Entries[index].Invoker == 0)
                    throw new NotSupportedException("The native NavMeshData method table is incomplete.");
            }
        }
        /// <summary>
        /// Both native exports are called with the cdecl convention.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private unsafe delegate uint Configure(uint abi, nint* calls, uint count);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint GetEntry(uint abi, uint method, uint kind);
    }
}

/*
 * Registers seven static NavMeshBuilder methods on an IL2CPP class, building each method record
 * around a method and invoker pointer pair taken from a native adapter. Attach first gets the
 * shared Binding. The Binding checks that four resolved internal calls sit at fixed offsets inside
 * UnityPlayer.dll, passes them to the adapter and reads back seven pointer pairs. Attach then
 * resolves the signature types and allocates a method table sized to those pairs. It fills the
 * table slot by slot through Add, and only after the last Add does it point the class's methods
 * and method_count at the table.
 */
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;
using Il2CppInterop.Runtime.Startup;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime.Injection;

/// <summary>
/// Binds NavMeshBuilder internal calls to the native adapter. It accepts only the player build
/// whose call addresses match fixed offsets.
/// </summary>
internal static unsafe class NativeNavMeshBuilderMethods
{
    /// <summary>
    /// Serializes the check and creation of the cached binding in GetBinding.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Set on the first successful GetBinding and never replaced. If the Binding constructor
    /// throws, the assignment does not happen, so a later call tries again.
    /// </summary>
    private static Binding? binding;

    /// <summary>
    /// Turns a zero class or type pointer into NotSupportedException.
    /// </summary>
    private static IntPtr RequireType(IntPtr pointer)
    {
        if (pointer == IntPtr.Zero)
        {
            throw new NotSupportedException("A NavMesh builder signature type is unavailable.");
        }

        return pointer;
    }

    /// <summary>
    /// Looks up a class in UnityEngine.CoreModule.dll by simple name; for example, "Bounds" yields
    /// UnityEngine.Bounds, and a missing class throws through RequireType.
    /// </summary>
    private static IntPtr Core(string name)
    {
        return RequireType(IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "UnityEngine", name));
    }

    /// <summary>
    /// Converts a class pointer to its Il2CppType, checking both the class and the resulting type
    /// for zero.
    /// </summary>
    private static IntPtr NativeType(IntPtr klass)
    {
        return RequireType(IL2CPP.il2cpp_class_get_type(RequireType(klass)));
    }

    /// <summary>
    /// Gives NavMeshBuilder its static internal calls over the adapter's table: each call that
    /// passes values by reference follows the one that passes them by value.
    /// </summary>
    internal static void Attach(NativeNavMeshDataMetadata owner)
    {
        // GetBinding runs first, so an unattached thread, a changed domain or an unexpected player
        // build throws before any memory is allocated.
        var descriptors = new Descriptors
        {
            owner = owner,
            current = GetBinding(Il2CppInteropRuntime.Instance),
            klass = UnityVersionHandler.Wrap((Il2CppClass*)RequireType(owner.Builder)),
            integer = RequireType(Il2CppClassPointerStore<int>.NativeClassPtr),
            boolean = RequireType(Il2CppClassPointerStore<bool>.NativeClassPtr),
            obj = RequireType(Il2CppClassPointerStore<Il2CppSystem.Object>.NativeClassPtr),
            bounds = Core("Bounds"),
            transform = Core("Transform"),
            geometry = RequireType(owner.CollectGeometry),
            markupArray = RequireType(IL2CPP.il2cpp_array_class_get(RequireType(owner.Markup), 1)),
            data = RequireType(owner.Data),
            settings = RequireType(owner.Settings),
        };
        // One pointer slot per adapter entry; with seven entries in a 64-bit process this is 56
        // bytes.
        descriptors.table = (Il2CppMethodInfo**)owner.Allocate(
            descriptors.current!.Entries.Length * IntPtr.Size);
        // A one-dimensional array class of owner.Source, used as the return type of both collect
        // calls.
        var sources = RequireType(IL2CPP.il2cpp_array_class_get(RequireType(owner.Source), 1));
        // The return type of the two async update calls.
        var operation = Core("AsyncOperation");
        // The index selects both the adapter's pointer pair and the table slot, so these indexes
        // must follow the adapter's entry order.
        Add(ref descriptors, 0, "CollectSourcesInternal", sources, Collect(false, ref descriptors));
        Add(ref descriptors, 1, "CollectSourcesInternal_Injected", sources, Collect(true, ref descriptors));
        Add(ref descriptors, 2, "UpdateNavMeshDataListInternal", descriptors.boolean,
            Update(false, ref descriptors));
        Add(ref descriptors, 3, "UpdateNavMeshDataListInternal_Injected", descriptors.boolean,
            Update(true, ref descriptors));
        // NavMeshBuilder.Cancel(NavMeshData) is public; the internal calls are private.
        Add(ref descriptors, 4, "Cancel",
            RequireType(Il2CppClassPointerStore<Il2CppSystem.Void>.NativeClassPtr),
            [new("data", descriptors.data)], Il2CppMethodFlags.METHOD_ATTRIBUTE_PUBLIC);
        Add(ref descriptors, 5, "UpdateNavMeshDataAsyncListInternal", operation,
            Update(false, ref descriptors));
        Add(ref descriptors, 6, "UpdateNavMeshDataAsyncListInternal_Injected", operation,
            Update(true, ref descriptors));
        // The struct is written with the 29.1 layout. If any Add above threw, these writes never
        // run and the class keeps its previous method table.
        var klass = (NativeClassStructHandler_29_1.Il2CppClass_29_1*)descriptors.klass!.Pointer;
        klass->methods = descriptors.table;
        // Narrowed to ushort; the seven entries fit.
        klass->method_count = (ushort)descriptors.current!.Entries.Length;
    }

    /// <summary>
    /// Creates one static, hide-by-sig method record on the target class. By-value parameters use
    /// the class's native type, and by-reference ones are built by ClassInjector.ParameterType with
    /// the by-ref flag set. Access defaults to private.
    /// </summary>
    private static void Add(ref Descriptors descriptors, int index, string name, IntPtr result,
        Parameter[] parameters, Il2CppMethodFlags access = Il2CppMethodFlags.METHOD_ATTRIBUTE_PRIVATE)
    {
        var owner = descriptors.owner!;
        // The second pointer of the pair, stored by Binding as Field, is passed here as the
        // invoker.
        var (method, invoker) = descriptors.current!.Entries[index];
        var types = Array.ConvertAll(parameters, parameter => parameter.ByRef
            ? ClassInjector.ParameterType(parameter.Type, true, 0, owner.Allocate)
            : NativeType(parameter.Type));
        var record = ClassInjector.CreateMethod(descriptors.klass!.ClassPointer, owner.String(name),
            access | Il2CppMethodFlags.METHOD_ATTRIBUTE_STATIC |
            Il2CppMethodFlags.METHOD_ATTRIBUTE_HIDE_BY_SIG, NativeType(result), types, method, invoker, 0,
            owner.Allocate);
        // Each index is written once, so after the seven Add calls in Attach every slot of the
        // table is filled.
        descriptors.table[index] = (Il2CppMethodInfo*)record;
        // Records the parameter names against the method pointer, in the same order as the types
        // above.
        owner.MethodParameters.Add(new NativeMethodParameterReflection.Entry((IntPtr)record,
            Array.ConvertAll(parameters, parameter => parameter.Name)));
    }

    /// <summary>
    /// Returns the process-wide Binding, creating it under Gate on first use.
    /// </summary>
    private static Binding GetBinding(Il2CppInteropRuntime runtime)
    {
        var domain = IL2CPP.il2cpp_domain_get();
        // Unlike the triangulation path, this never attaches a thread. The caller must already be
        // attached, and native jobs must be ready.
        if (!runtime.NativeJobsReady || domain == IntPtr.Zero || IL2CPP.il2cpp_thread_current() == IntPtr.Zero)
        {
            throw new InvalidOperationException(
                "NavMesh builder methods require an attached live-domain thread.");
        }

        // The thread and domain checks above run outside the lock; only the cached binding needs
        // guarding.
        lock (Gate)
        {
            // Same rule as the navigation binding: a runtime or domain change is rejected, not
            // rebound.
            if (binding is not null && (!ReferenceEquals(binding.Runtime, runtime) || binding.Domain != domain))
            {
                throw new NotSupportedException(
                    "NavMesh builder bindings cannot survive runtime or domain replacement.");
            }

            // Construction runs inside the lock, so concurrent first callers build at most one
            // Binding.
            return binding ?? (binding = new Binding(runtime, domain));
        }
    }

    /// <summary>
    /// Holds the adapter's seven pointer pairs for one runtime and domain, and is created only
    /// after the player build has been matched against known call addresses.
    /// </summary>
    private sealed unsafe class Binding
    {
        internal readonly Il2CppInteropRuntime Runtime;
        internal readonly IntPtr Domain;
        /// <summary>
        /// Seven method/field pairs at indexes 0 to 6, all filled by the constructor or it throws.
        /// </summary>
        internal readonly (IntPtr Method, IntPtr Field)[] Entries = new (IntPtr Method, IntPtr Field)[7];

        /// <summary>
        /// Takes the ABI version, a pointer to the call addresses and their count. The constructor
        /// treats any result other than 1 as a rejection.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint Configure(uint abi, nint* calls, uint count);

        /// <summary>
        /// For entry number method, kind 0 yields the method pointer and kind 1 the second pointer
        /// of the pair.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate nint GetEntry(uint abi, uint method, uint kind);

        internal Binding(Il2CppInteropRuntime runtime, IntPtr domain)
        {
            Runtime = runtime;
            Domain = domain;
            using var process = Process.GetCurrentProcess();
            // SingleOrDefault throws if more than one module has this name, which also stops the
            // binding.
            using var player = process.Modules.Cast<ProcessModule>().SingleOrDefault(
                module => string.Equals(module.ModuleName, "UnityPlayer.dll", StringComparison.OrdinalIgnoreCase));
            if (player is null)
            {
                throw new NotSupportedException("The Unity player is unavailable.");
            }

            (string Name, int Offset)[] expected =
            [
                ("CollectSourcesInternal_Injected", 0x1614C0),
                ("UpdateNavMeshDataListInternal_Injected", 0x161A80),
                ("Cancel", 0x161C60),
                ("UpdateNavMeshDataAsyncListInternal_Injected", 0x161D40),
            ];
            // Filled in the order of expected, and the adapter receives them in that order.
            var calls = stackalloc nint[expected.Length];
            // For example, if UnityPlayer.dll is loaded at base B, Cancel must resolve to exactly
            // B + 0x161C60.
            for (var i = 0; i < expected.Length; i++)
            {
                // The lookup key is the class name and the method name joined by "::".
                calls[i] = IL2CPP.il2cpp_resolve_icall("UnityEngine.AI.NavMeshBuilder::" + expected[i].Name);
                // An unresolved call returns zero, which also fails this check.
                if (calls[i] != player.BaseAddress + expected[i].Offset)
                {
                    throw new NotSupportedException(
                        "A NavMesh builder binding differs from its inspected implementation.");
                }
            }

            var configure = Marshal.GetDelegateForFunctionPointer<Configure>(
                NativeAnimationCall.GetNativeExport("Il2CppInterop_ConfigureNavMeshBuilder"));
            var getEntry = Marshal.GetDelegateForFunctionPointer<GetEntry>(
                NativeAnimationCall.GetNativeExport("Il2CppInterop_GetNavMeshBuilderEntry"));
            // The entry table is read only after the adapter accepts the four call addresses with
            // result 1.
            if (configure(1, calls, (uint)expected.Length) != 1)
            {
                throw new NotSupportedException("The native NavMesh builder adapter rejected its bindings.");
            }

            // The loop reads seven entries whatever count was passed to configure, and every index
            // from 0 to 6 must yield two nonzero pointers.
            for (var index = 0; index < Entries.Length; index++)
            {
                var method = getEntry(1, (uint)index, 0);
                var field = getEntry(1, (uint)index, 1);
                if (method == IntPtr.Zero || field == IntPtr.Zero)
                {
                    throw new NotSupportedException("The native NavMesh builder method table is incomplete.");
                }

                Entries[index] = (method, field);
            }
        }
    }

    /// <summary>
    /// Parameter order of the collect-sources signature. includedWorldBounds is by reference only
    /// when injected is true.
    /// </summary>
    private static Parameter[] Collect(bool injected, ref Descriptors descriptors)
    {
        // This order is the argument order of the method record, and the same order is used for
        // the recorded names; reordering changes both.
        return
        [
            new("includedLayerMask", descriptors.integer),
            new("includedWorldBounds", descriptors.bounds, injected),
            new("root", descriptors.transform),
            new("useBounds", descriptors.boolean),
            new("geometry", descriptors.geometry),
            new("defaultArea", descriptors.integer),
            new("generateLinksByDefault", descriptors.boolean),
            new("markups", descriptors.markupArray),
            new("includeOnlyMarkedObjects", descriptors.boolean),
        ];
    }

    /// <summary>
    /// Parameter order of the update signature. buildSettings and localBounds are by reference only
    /// when injected is true.
    /// </summary>
    private static Parameter[] Update(bool injected, ref Descriptors descriptors)
    {
        // sources is typed as Il2CppSystem.Object, not as a specific list class.
        return
        [
            new("data", descriptors.data),
            new("buildSettings", descriptors.settings, injected),
            new("sources", descriptors.obj),
            new("localBounds", descriptors.bounds, injected),
        ];
    }

    /// <summary>
    /// Only the field values are read, and the struct is never passed to native code, so automatic
    /// layout is enough.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct Descriptors
    {
        /// <summary>
        /// Class pointers for the signature types; Attach checks each one for zero as it fills it.
        /// </summary>
        public IntPtr integer, bounds, transform, boolean, geometry, markupArray, data, settings, obj;
        public NativeNavMeshDataMetadata? owner;
        public INativeClassStruct? klass;
        public Binding? current;
        /// <summary>
        /// Points into memory from owner.Allocate, with one slot per adapter entry.
        /// </summary>
        public Il2CppMethodInfo** table;
    }

    /// <summary>
    /// ByRef defaults to false, so only the injected signatures mark a parameter as by-reference.
    /// </summary>
    private readonly record struct Parameter(string Name, IntPtr Type, bool ByRef = false);
}

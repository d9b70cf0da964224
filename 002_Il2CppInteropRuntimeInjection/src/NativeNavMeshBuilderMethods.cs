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
    private static readonly object Gate = new();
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

    private static IntPtr Core(string name)
    {
        return RequireType(IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "UnityEngine", name));
    }

    private static IntPtr NativeType(IntPtr klass)
    {
        return RequireType(IL2CPP.il2cpp_class_get_type(RequireType(klass)));
    }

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

        lock (Gate)
        {
            // Same rule as the navigation binding: a runtime or domain change is rejected, not
            // rebound.
            if (binding is not null && (!ReferenceEquals(binding.Runtime, runtime) || binding.Domain != domain))
            {
                throw new NotSupportedException(
                    "NavMesh builder bindings cannot survive runtime or domain replacement.");
            }

            return binding ?? (binding = new Binding(runtime, domain));
        }
    }

    private sealed unsafe class Binding
    {
        internal readonly Il2CppInteropRuntime Runtime;
        internal readonly IntPtr Domain;
        /// <summary>
        /// Seven method/field pairs at indexes 0 to 6, all filled by the constructor or it throws.
        /// </summary>
        internal readonly (IntPtr Method, IntPtr Field)[] Entries = new (IntPtr Method, IntPtr Field)[7];

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint Configure(uint abi, nint* calls, uint count);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate nint GetEntry(uint abi, uint method, uint kind);

        internal Binding(Il2CppInteropRuntime runtime, IntPtr domain)
        {
            Runtime = runtime;
            Domain = domain;
            using var process = Process.GetCurrentProcess();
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
            for (var i = 0; i < expected.Length; i++)
            {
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
        return
        [
            new("data", descriptors.data),
            new("buildSettings", descriptors.settings, injected),
            new("sources", descriptors.obj),
            new("localBounds", descriptors.bounds, injected),
        ];
    }

    [StructLayout(LayoutKind.Auto)]
    private struct Descriptors
    {
        public IntPtr integer, bounds, transform, boolean, geometry, markupArray, data, settings, obj;
        public NativeNavMeshDataMetadata? owner;
        public INativeClassStruct? klass;
        public Binding? current;
        public Il2CppMethodInfo** table;
    }

    private readonly record struct Parameter(string Name, IntPtr Type, bool ByRef = false);
}

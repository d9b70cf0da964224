/*
 * Binds the NavMesh build source and markup types to a native adapter after checking their IL2CPP
 * layout. Attach checks that both shape enums are four-byte Int32 enums and resolves the core
 * Unity classes used as field and method types. It then passes field and getter signatures to
 * Materialize, together with method tables from one shared Binding. GetBinding builds that Binding
 * once under a lock. The Binding constructor checks resolved pointers against fixed module
 * offsets, configures the adapter, then reads its tables.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.Startup;

namespace Il2CppInterop.Runtime.Injection;

internal static partial class NativeNavMeshSourceMethods
{
    private static readonly object Gate = new();
    /// <summary>
    /// Cached binding shared by every Attach call. It is never cleared, so later calls must come
    /// from the same runtime and domain.
    /// </summary>
    private static Binding? binding;

    internal static unsafe void Attach(NativeNavMeshDataMetadata owner)
    {
        NativeNavMeshDataMetadata metadata = owner;
        var runtime = Il2CppInteropRuntime.Instance;
        // Throws before any type lookup if there is no live domain or attached thread. This local
        // shadows the static field.
        var binding = GetBinding(runtime);
        nint integer = RequireType(Il2CppClassPointerStore<int>.NativeClassPtr);
        nint boolean = RequireType(Il2CppClassPointerStore<bool>.NativeClassPtr);
        nint empty = RequireType(Il2CppClassPointerStore<Il2CppSystem.Void>.NativeClassPtr);
        nint obj = Core("Object"), component = Core("Component"), transform = Core("Transform");
        // Each enum must have Int32 as its element class and a value size of 4, both as returned
        // and as written to size. Any other layout throws.
        foreach (nint shape in new[] { metadata.SourceShape, metadata.CollectGeometry })
        {
            var @class = Il2CppInterop.Runtime.Runtime.UnityVersionHandler.Wrap(
                (Il2CppInterop.Runtime.Runtime.Il2CppClass*)RequireType(shape));
            uint size = 0;
            if (@class == null || !@class.EnumType ||
                (nint)@class.ElementClass != integer || IL2CPP.il2cpp_class_value_size(shape, ref size) != 4 ||
                size != 4)
            {
                throw new NotSupportedException(
                    "NavMesh source enums require the inspected native Int32 layout.");
            }
        }

        // Source takes seven fields and two internal getters, paired with the 16-entry Source
        // table.
        Materialize(
            metadata.Source,
            "NavMeshBuildSource",
            binding.Source,
            new (string Name, nint Type)[]
            {
                ("transform", Core("Matrix4x4")), ("size", Core("Vector3")), ("shape", metadata.SourceShape),
                ("area", integer), ("generateLinks", boolean), ("sourceObject", obj), ("component", component),
            },
            new (string Name, nint Type)[]
            {
                ("InternalGetComponent", component), ("InternalGetObject", obj),
            },
            metadata, integer, empty);
        // Markup takes eight fields and one getter, and uses the 17-entry Markup table.
        Materialize(
            metadata.Markup,
            "NavMeshBuildMarkup",
            binding.Markup,
            new (string Name, nint Type)[]
            {
                ("overrideArea", boolean), ("area", integer), ("overrideIgnore", boolean),
                ("ignoreFromBuild", boolean), ("overrideGenerateLinks", boolean), ("generateLinks", boolean),
                ("applyToChildren", boolean), ("root", transform),
            },
            new (string Name, nint Type)[] { ("InternalGetRootGO", transform) },
            metadata, integer, empty);
    }

    /// <summary>
    /// Turns a zero class pointer into NotSupportedException, so Attach stops before passing a null
    /// class onward.
    /// </summary>
    private static nint RequireType(nint pointer)
    {
        if (pointer == 0)
        {
            throw new NotSupportedException(
                "A NavMesh source signature type is unavailable.");
        }
        return pointer;
    }

    private static nint Core(string name)
    {
        return RequireType(IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "UnityEngine", name));
    }

    private static Binding GetBinding(Il2CppInteropRuntime runtime)
    {
        nint domain = IL2CPP.il2cpp_domain_get();
        // Domain and thread are read before the lock. The domain is also the key compared with the
        // cached binding.
        if (!runtime.NativeJobsReady || domain == 0 ||
            IL2CPP.il2cpp_thread_current() == 0)
        {
            throw new InvalidOperationException(
                "NavMesh source methods require an attached live-domain thread.");
        }
        lock (Gate)
        {
            // A binding built for another runtime instance or domain would hold stale native
            // pointers, so replacement throws instead of rebuilding.
            if (binding != null &&
                (!ReferenceEquals(binding.Runtime, runtime) || binding.Domain != domain))
            {
                throw new NotSupportedException(
                    "NavMesh source bindings cannot survive runtime or domain replacement.");
            }
            // Construction runs inside the lock, so it succeeds at most once. If it throws, the
            // field stays null and the next call retries.
            return binding ??= new Binding(runtime, domain);
        }
    }

    private readonly record struct Entry(nint Method, nint Invoker, nint Virtual);

    private sealed class Binding
    {
        internal readonly Il2CppInteropRuntime Runtime;
        internal readonly nint Domain;
        /// <summary>
        /// The array sizes fix how many method indexes Read requests per family.
        /// </summary>
        internal readonly Entry[] Source = new Entry[16], Markup = new Entry[17];

        internal Binding(Il2CppInteropRuntime runtime, nint domain)
        {
            Runtime = runtime;
            Domain = domain;
            using var process = Process.GetCurrentProcess();
            // SingleOrDefault also throws if more than one loaded module has this name.
            using var player = process.Modules.Cast<ProcessModule>()
                .SingleOrDefault(module => string.Equals(
                    module.ModuleName, "UnityPlayer.dll", StringComparison.OrdinalIgnoreCase));
            if (player is null)
            {
                throw new NotSupportedException("The Unity player is unavailable.");
            }
            nint component = Resolve(player, "NavMeshBuildSource::InternalGetComponent", 0x16D4C0);
            nint obj = Resolve(player, "NavMeshBuildSource::InternalGetObject", 0x16D740);
            nint root = Resolve(player, "NavMeshBuildMarkup::InternalGetRootGO", 0x16D900);
            nint corelib = Core("Object");
            nint instanceId = IL2CPP.GetIl2CppMethod(
                corelib, false, "GetInstanceID", "System.Int32");
            nint inequality = IL2CPP.GetIl2CppMethod(
                corelib, false, "op_Inequality", "System.Boolean",
                "UnityEngine.Object", "UnityEngine.Object");
            // Treats the first pointer of each method handle as its native body. Both must sit at
            // fixed offsets from the IL2CPP module base.
            nint instanceIdBody = Marshal.ReadIntPtr(instanceId);
            nint inequalityBody = Marshal.ReadIntPtr(inequality);
            if (instanceIdBody != InjectorHelpers.Il2CppModule.BaseAddress + 0x44F40E0 ||
                inequalityBody != InjectorHelpers.Il2CppModule.BaseAddress + 0x44F5E80)
            {
                throw new NotSupportedException(
                    "Unity object identity methods differ from the inspected native bodies.");
            }
            var configure = Marshal.GetDelegateForFunctionPointer<Configure>(
                NativeAnimationCall.GetNativeExport("Il2CppInterop_ConfigureNavMeshSources"));
            var get = Marshal.GetDelegateForFunctionPointer<GetEntry>(
                NativeAnimationCall.GetNativeExport("Il2CppInterop_GetNavMeshSourceEntry"));
            // ABI 1 is passed here and to every table read. Any return other than 1 means the
            // adapter refused these pointers.
            if (configure(
                    1, component, obj, root,
                    instanceIdBody, inequalityBody) != 1)
            {
                throw new NotSupportedException(
                    "The native NavMesh source adapter rejected its bindings.");
            }
            // Family 0 fills Source and family 1 fills Markup, only after configuration succeeds.
            Read(Source, 0, get);
            Read(Markup, 1, get);
        }

        internal static nint Resolve(ProcessModule player, string name, int rva)
        {
            // Prefixes the namespace, so "NavMeshBuildSource::InternalGetComponent" is looked up
            // as "UnityEngine.AI.NavMeshBuildSource::InternalGetComponent". The result must equal
            // the player base plus the offset.
            nint method = IL2CPP.il2cpp_resolve_icall("UnityEngine.AI." + name);
            if (method != player.BaseAddress + rva)
            {
                throw new NotSupportedException(
                    "A NavMesh source binding differs from the inspected implementation: " + name);
            }
            return method;
        }

        internal static void Read(Entry[] entries, uint family, GetEntry get)
        {
            // For each index the adapter is asked for kinds 0, 1 and 2, stored as method, invoker
            // and virtual pointers. A single zero aborts the read, leaving earlier entries already
            // written.
            for (var method = 0; method < entries.Length; method++)
            {
                Entry entry = new(
                    get(1, family, (uint)method, 0),
                    get(1, family, (uint)method, 1),
                    get(1, family, (uint)method, 2));
                if (entry.Method == 0 || entry.Invoker == 0 || entry.Virtual == 0)
                {
                    throw new NotSupportedException(
                        "The native NavMesh source method table is incomplete.");
                }
                entries[method] = entry;
            }
        }

        /// <summary>
        /// Cdecl signatures of the two adapter exports; the parameter order must match the native
        /// side.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint Configure(
            uint abi, nint component, nint obj, nint root, nint instanceId, nint inequality);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate nint GetEntry(uint abi, uint family, uint method, uint kind);
    }
}

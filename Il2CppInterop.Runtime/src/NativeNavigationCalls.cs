/*
 * Calls the native NavMesh triangulation internal call through an IL2CPP method and returns its
 * vertex, index and area arrays as managed wrappers. CalculateTriangulation opens a CallLease,
 * which retains the native job and attaches the thread when needed. It then gets the cached
 * Binding, checks that TVector is the matching Vector3, and invokes the method with a pointer to a
 * stack TriangulationFrame that the native side fills with GC handles and a status. The Binding is
 * built once, only after platform, Unity version, file hash, address and layout checks pass. The
 * frame's handles are freed in a finally block after wrapping.
 */
using Il2CppInterop.Common;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;
using Il2CppInterop.Runtime.Startup;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Il2CppInterop.Runtime.Injection;

public static unsafe partial class NativeNavigationCalls
{
    private const string ICall = "UnityEngine.AI.NavMesh::CalculateTriangulation_Injected";
    private const string PlayerHash = "DD22770D205DF6125A8BE8F391DC8B55B2E7AE0B7BAABCFCCDDC3945A923EEB6";
    private static readonly object Gate = new();
    /// <summary>
    /// Built lazily on the first call and kept for the process; a later call from a different
    /// runtime instance or domain throws instead of rebuilding.
    /// </summary>
    private static Binding? binding;

    public static void CalculateTriangulation<TVector>(
        out Il2CppStructArray<TVector>? vertices,
        out Il2CppStructArray<int>? indices,
        out Il2CppStructArray<int>? areas,
        Func<Il2CppObjectBase, Exception> exceptionFactory)
        where TVector : unmanaged
    {
        // Checked before the lease is opened, so a null factory never retains the native job or
        // attaches the thread.
        ArgumentNullException.ThrowIfNull(exceptionFactory);
        using var lease = new CallLease();
        var state = GetBinding(lease);
        // Both the managed shape (VectorContract) and the native class identity must match; for
        // example, a correct 12-byte struct whose class pointer differs from the one the Binding
        // resolved is rejected.
        if (!VectorContract<TVector>.Matches || Il2CppClassPointerStore<TVector>.NativeClassPtr != state.Vector)
        {
            throw new NotSupportedException(
                "Triangulation requires the matching generated UnityEngine.Vector3 layout and identity.");
        }

        // The frame carries the two native function pointers in; the native side writes the three
        // handles and Status back into it.
        var frame = new TriangulationFrame
        {
            Calculate = state.Calculate,
            CreateHandle = state.CreateHandle,
        };
        var pointer = &frame;
        void** argument = stackalloc void*[1];
        // il2cpp_runtime_invoke takes an array of pointers to argument values, so the method's
        // single argument is the frame pointer itself.
        argument[0] = &pointer;
        try
        {
            IntPtr raw = default;
            // A non-zero raw receives a managed exception object raised during the invoke.
            IL2CPP.il2cpp_runtime_invoke(state.Method, IntPtr.Zero, argument, ref raw);
            if (raw != IntPtr.Zero)
            {
                var wrapper = new Il2CppObjectBase(raw);
                try
                {
                    // If the factory returns null, the throw falls back to
                    // InvalidOperationException rather than throwing null.
                    throw exceptionFactory(wrapper) ?? new InvalidOperationException(
                        "The native navigation exception factory returned no exception.");
                }
                finally
                {
                    GC.KeepAlive(wrapper);
                }
            }

            // Any status other than 2 is treated as failure; handles that were already written are
            // still freed by the finally block.
            if (frame.Status != 2)
            {
                throw new InvalidOperationException("Could not retain all native triangulation arrays.");
            }

            // All three arrays are wrapped before any out parameter is assigned, so a failed Wrap
            // leaves no partial result.
            var valueVertices = Wrap<TVector>(frame.Vertices, state.VectorArray);
            var valueIndices = Wrap<int>(frame.Indices, state.IntArray);
            var valueAreas = Wrap<int>(frame.Areas, state.IntArray);
            vertices = valueVertices;
            indices = valueIndices;
            areas = valueAreas;
        }
        finally
        {
            // Each non-zero handle is freed on both success and failure, after Wrap has confirmed
            // that each wrapper points at the handle's target.
            if (frame.Vertices != IntPtr.Zero)
            {
                IL2CPP.il2cpp_gchandle_free(frame.Vertices);
            }

            if (frame.Indices != IntPtr.Zero)
            {
                IL2CPP.il2cpp_gchandle_free(frame.Indices);
            }

            if (frame.Areas != IntPtr.Zero)
            {
                IL2CPP.il2cpp_gchandle_free(frame.Areas);
            }
        }
    }

    /// <summary>
    /// A zero handle becomes a null array, for example when no area array was produced; otherwise
    /// the target's class must equal the expected rank-1 array class exactly.
    /// </summary>
    private static Il2CppStructArray<T>? Wrap<T>(IntPtr handle, IntPtr arrayClass) where T : unmanaged
    {
        if (handle == IntPtr.Zero)
        {
            return null;
        }

        var pointer = IL2CPP.il2cpp_gchandle_get_target(handle);
        if (pointer == IntPtr.Zero || IL2CPP.il2cpp_object_get_class(pointer) != arrayClass)
        {
            throw new InvalidOperationException("Unity returned an unexpected triangulation array identity.");
        }

        var wrapper = new Il2CppStructArray<T>(pointer);
        if (wrapper.Pointer != pointer)
        {
            throw new InvalidOperationException("Could not retain a triangulation array wrapper.");
        }

        return wrapper;
    }

    private static class VectorContract<T> where T : unmanaged
    {
        /// <summary>
        /// Computed once per T by the static initializer and cached for every later call with that
        /// T.
        /// </summary>
        internal static readonly bool Matches = Validate();

        private static bool Validate()
        {
            var type = typeof(T);
            // Name and assembly must both match, so a Vector3 with an identical layout from
            // another assembly still fails.
            if (type.FullName != "UnityEngine.Vector3" ||
                type.Assembly.GetName().Name != "UnityEngine.CoreModule" ||
                (!type.IsLayoutSequential && !type.IsExplicitLayout) ||
                sizeof(T) != 12)
            {
                return false;
            }

            var fields = type.GetFields(
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic);
            // Exactly three instance fields of any visibility, each a float at offsets 0, 4 and 8.
            return fields.Length == 3 &&
                Is(fields, "x", 0) &&
                Is(fields, "y", 4) &&
                Is(fields, "z", 8);
        }

        private static bool Is(System.Reflection.FieldInfo[] fields, string name, int offset)
        {
            return fields.Any(field =>
                field.Name == name &&
                field.FieldType == typeof(float) &&
                Marshal.OffsetOf<T>(name) == offset);
        }
    }

    private static Binding GetBinding(CallLease lease)
    {
        lock (Gate)
        {
            if (binding is not null && (!ReferenceEquals(binding.Runtime, lease.Runtime) || binding.Domain != lease.Domain))
            {
                throw new NotSupportedException(
                    "Navigation bindings cannot survive runtime or domain replacement.");
            }

            // If the Binding constructor throws, binding stays null and the next call repeats all
            // of the checks.
            return binding ?? (binding = new Binding(lease.Runtime, lease.Domain));
        }
    }

    private readonly struct CallLease : IDisposable
    {
        internal readonly Il2CppInteropRuntime Runtime;
        internal readonly IntPtr Domain;
        private readonly IntPtr thread;

        /// <summary>
        /// The job is retained first and released on any later failure; a thread is attached only
        /// when IL2CPP reports no current thread.
        /// </summary>
        public CallLease()
        {
            Runtime = Il2CppInteropRuntime.Instance;
            Domain = IntPtr.Zero;
            thread = IntPtr.Zero;
            Runtime.RetainNativeJob();
            try
            {
                Domain = IL2CPP.il2cpp_domain_get();
                if (Domain == IntPtr.Zero)
                {
                    throw new InvalidOperationException("No active IL2CPP domain is available.");
                }

                if (IL2CPP.il2cpp_thread_current() == IntPtr.Zero)
                {
                    thread = IL2CPP.il2cpp_thread_attach(Domain);
                    if (thread == IntPtr.Zero)
                    {
                        throw new InvalidOperationException("Could not attach the navigation call thread.");
                    }
                }
            }
            catch
            {
                Runtime.ReleaseNativeJob();
                throw;
            }
        }

        /// <summary>
        /// Detaches only a thread this lease attached, then releases the job even if detaching
        /// throws.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (thread != IntPtr.Zero)
                {
                    IL2CPP.il2cpp_thread_detach(thread);
                }
            }
            finally
            {
                Runtime.ReleaseNativeJob();
            }
        }
    }

    private sealed partial class Binding
    {
        internal readonly Il2CppInteropRuntime Runtime;
        internal readonly IntPtr Domain;
        internal readonly IntPtr Calculate;
        internal readonly IntPtr CreateHandle;
        internal readonly IntPtr Vector;
        internal readonly IntPtr VectorArray;
        internal readonly IntPtr IntArray;
        internal readonly IntPtr Method;

        internal Binding(Il2CppInteropRuntime runtime, IntPtr domain)
        {
            Runtime = runtime;
            Domain = domain;
            // 48 follows from the frame layout: five 8-byte pointers take 40 bytes, the uint adds
            // 4 to make 44, and 8-byte packing pads that to 48.
            if (!OperatingSystem.IsWindows() ||
                RuntimeInformation.ProcessArchitecture != Architecture.X64 ||
                runtime.UnityVersion != new Version(2022, 2, 16) ||
                sizeof(TriangulationFrame) != 48 ||
                !global::Il2CppInterop.Runtime.Runtime.UnityVersionHandler.IsMetadataV29OrHigher ||
                global::Il2CppInterop.Runtime.Runtime.UnityVersionHandler.ParameterInfoHasNamePosToken())
            {
                throw new PlatformNotSupportedException(
                    "Triangulation requires the matched Windows x64 Unity 2022.2.16 ABI.");
            }

            using var process = Process.GetCurrentProcess();
            // SingleOrDefault throws if more than one module has this name, and yields null if
            // none does.
            using var player = process.Modules.Cast<ProcessModule>().SingleOrDefault(
                module => string.Equals(module.ModuleName, "UnityPlayer.dll", StringComparison.OrdinalIgnoreCase));
            if (player?.FileName is not { Length: > 0 } playerPath)
            {
                throw new NotSupportedException("The loaded UnityPlayer has no file identity.");
            }
            using (var stream = File.OpenRead(playerPath))
            using (var sha = SHA256.Create())
            {
                // Convert.ToHexString yields uppercase hex, which is compared with PlayerHash
                // using ordinal string equality.
                if (Convert.ToHexString(sha.ComputeHash(stream)) != PlayerHash)
                {
                    throw new NotSupportedException(
                        "UnityPlayer does not match the inspected triangulation output ABI.");
                }
            }

            Calculate = IL2CPP.il2cpp_resolve_icall(ICall);
            // The resolved internal call must lie at this fixed offset from the loaded UnityPlayer
            // base address.
            if (Calculate != player.BaseAddress + 0x16B840)
            {
                throw new NotSupportedException(
                    "The triangulation internal call does not match its inspected binding.");
            }

            using var il2cpp = process.Modules.Cast<ProcessModule>().SingleOrDefault(
                module => string.Equals(module.ModuleName, "GameAssembly.dll", StringComparison.OrdinalIgnoreCase));
            if (il2cpp is null)
            {
                throw new NotSupportedException("GameAssembly is not loaded.");
            }

            // GetExport throws if the export is absent, so CreateHandle is never zero here.
            CreateHandle = NativeLibrary.GetExport(il2cpp.BaseAddress, "il2cpp_gchandle_new");
            var @class = IL2CPP.GetIl2CppClass(
                "UnityEngine.AIModule.dll",
                "UnityEngine.AI",
                "NavMesh");
            if (@class == IntPtr.Zero)
            {
                throw new NotSupportedException("Native NavMesh identity is unavailable.");
            }

            // The NavMesh class is initialized before CreateMethod is given its pointer.
            InjectorHelpers.InitializeClass((Il2CppClass*)@class);
            Vector = IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "UnityEngine", "Vector3");
            var scalar = Il2CppClassPointerStore<float>.NativeClassPtr;
            // Checks the native Vector3 against the same shape VectorContract checks on the
            // managed side: 12 bytes, alignment 4, and float fields x, y and z at offsets 0, 4 and
            // 8.
            NativeJobBindings.ValidateLayout(
                Vector,
                12,
                4,
                [
                    ("x", 0, scalar),
                    ("y", 4, scalar),
                    ("z", 8, scalar),
                ]);
            var ints = Il2CppClassPointerStore<int>.NativeClassPtr;
            // The Int32 class must exist and store 4 bytes per array element.
            if (ints == IntPtr.Zero || IL2CPP.il2cpp_class_array_element_size(ints) != sizeof(int))
            {
                throw new NotSupportedException("Native Int32 array storage is unavailable.");
            }

            // These rank-1 array classes are the identities Wrap later compares against.
            VectorArray = IL2CPP.il2cpp_array_class_get(Vector, 1);
            IntArray = IL2CPP.il2cpp_array_class_get(ints, 1);
            if (VectorArray == IntPtr.Zero || IntArray == IntPtr.Zero)
            {
                throw new NotSupportedException("Native triangulation array classes are unavailable.");
            }

            var getEntry = Marshal.GetDelegateForFunctionPointer<GetEntry>(
                NativeAnimationCall.GetNativeExport("Il2CppInterop_GetNavigationEntry"));
            // Entries 0 and 1 of adapter ABI 1 are both required before CreateMethod runs.
            var method = getEntry(1, 0);
            var field = getEntry(1, 1);
            if (method == IntPtr.Zero || field == IntPtr.Zero)
            {
                throw new NotSupportedException("The native navigation adapter ABI is unavailable.");
            }

            Method = CreateMethod(@class, method, field);
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate nint GetEntry(uint abi, uint entry);
    }

    /// <summary>
    /// The field order and 8-byte packing are part of the contract with the native adapter, and the
    /// constructor's 48-byte check depends on them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private struct TriangulationFrame
    {
        internal IntPtr Calculate;
        internal IntPtr CreateHandle;
        internal IntPtr Vertices;
        internal IntPtr Indices;
        internal IntPtr Areas;
        internal uint Status;
    }
}

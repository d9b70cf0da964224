/*
 * Binds the video manager's create and destroy internal calls to the native adapter once per
 * process. Get requires an attached thread in a live domain. Under Gate it returns the existing
 * binding or builds a new one, and throws when a later call passes a different runtime, domain or
 * player base. The constructor checks both resolved icalls against fixed player offsets, finds
 * GC.SuppressFinalize, configures manager reentry, hands four pointers to the adapter and reads
 * back three entry pairs. binding is assigned only after the constructor returns, so a failed
 * build leaves no binding behind.
 */
using System.Runtime.InteropServices;
using System.Reflection;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo;

namespace Il2CppInterop.Runtime.Injection;

internal sealed partial class NativeVideoPlaybackMetadata
{
    /// <summary>
    /// One per process, pinned to the first runtime, domain and player.
    /// </summary>
    private sealed class LifecycleBindings
    {
        /// <summary>
        /// Stays null if the constructor throws, so a later Get tries the build again.
        /// </summary>
        private static LifecycleBindings? binding;
        private static readonly object Gate = new();
        private readonly Il2CppInterop.Runtime.Startup.Il2CppInteropRuntime runtime;
        private readonly IntPtr domain;
        private readonly IntPtr player;

        internal static LifecycleBindings Get(Il2CppInterop.Runtime.Startup.Il2CppInteropRuntime runtime, IntPtr player)
        {
            // Read outside the lock and compared with the pinned domain inside it.
            var domain = IL2CPP.il2cpp_domain_get();
            if (domain == IntPtr.Zero || IL2CPP.il2cpp_thread_current() == IntPtr.Zero)
                throw new InvalidOperationException("Video lifecycle bindings require an attached live-domain thread.");
            lock (Gate)
            {
                // The player base is part of the pinned identity, so a different UnityPlayer base
                // address is refused too.
                if (binding != null && (!ReferenceEquals(binding.runtime, runtime) ||
                    binding.domain != domain || binding.player != player))
                    throw new NotSupportedException("Video lifecycle bindings cannot survive runtime or domain replacement.");
                return binding ??= new LifecycleBindings(runtime, domain, player);
            }
        }

        /// <summary>
        /// Three (NativeCall, Managed) pairs, read from the adapter as kinds 0 and 1.
        /// </summary>
        internal readonly (IntPtr NativeCall, IntPtr Managed)[] Entries = new (IntPtr, IntPtr)[3];

        private unsafe LifecycleBindings(Il2CppInterop.Runtime.Startup.Il2CppInteropRuntime runtime, IntPtr domain, IntPtr player)
        {
            this.runtime = runtime;
            this.domain = domain;
            this.player = player;

            // Both icalls are resolved by their full name. A zero or a different address fails the
            // check below.
            var create = IL2CPP.il2cpp_resolve_icall("UnityEngineInternal.Video.VideoPlaybackMgr::Internal_Create");
            var destroy = IL2CPP.il2cpp_resolve_icall("UnityEngineInternal.Video.VideoPlaybackMgr::Internal_Destroy");
            // The resolved icalls must equal the player offsets also listed in PlaybackCalls.
            if (create != player + 0x30d9a0 || destroy != player + 0x30d9f0)
                throw new NotSupportedException("Video lifecycle calls differ from the inspected native bindings.");
            // Looked up before any adapter call, so a missing or ambiguous SuppressFinalize throws
            // before anything is configured.
            var suppressFinalize = RequireSuppressFinalize();
            // Reentry is configured before the lifecycle calls are handed over.
            ConfigureManagerReentry();
            var configure = Marshal.GetDelegateForFunctionPointer<Configure>(NativeAnimationCall.GetNativeExport("Il2CppInterop_ConfigureVideoPlayback"));
            var getEntry = Marshal.GetDelegateForFunctionPointer<GetEntry>(NativeAnimationCall.GetNativeExport("Il2CppInterop_GetVideoPlaybackEntry"));
            // The order is create, destroy, SuppressFinalize body, SuppressFinalize method record.
            // The count passed is 4.
            var calls = stackalloc[] { create, destroy, suppressFinalize.MethodPointer, suppressFinalize.Pointer };
            // ABI 1. The adapter returns 1 when it accepts the bindings.
            if (configure(1, calls, 4) != 1)
                throw new NotSupportedException("The native video adapter rejected its lifecycle bindings.");
            // Entries has three slots, so methods 0 to 2 are read.
            for (var index = 0; index < Entries.Length; index++)
            {
                // Reads use ABI 3, while configure is called with ABI 1.
                Entries[index] = (getEntry(3, (uint)index, 0), getEntry(3, (uint)index, 1));
                // A zero in either half of any pair throws, so a partly filled table is never
                // returned.
                if (Entries[index].NativeCall == IntPtr.Zero || Entries[index].Managed == IntPtr.Zero)
                    throw new NotSupportedException("The native video lifecycle method table is incomplete.");
            }
        }

        private static void ConfigureManagerReentry()
        {
            var module = InjectorHelpers.Il2CppModule.BaseAddress;
            // NativeLibrary.GetExport throws if an export is missing, so the comparisons below
            // always get real addresses.
            var corlib = NativeLibrary.GetExport(module, "il2cpp_get_corlib");
            var fromName = NativeLibrary.GetExport(module, "il2cpp_exception_from_name_msg");
            var raise = NativeLibrary.GetExport(module, "il2cpp_raise_exception");
            // InvalidOperationException's class must already be loaded, and the export addresses
            // must match those in ReadyJobBindings.
            if (Marshal.SizeOf<ReentryConfiguration>() != 24 || corlib != module + 0x5358b0 ||
                fromName != module + 0x536380 || raise != module + 0x536370 ||
                Il2CppClassPointerStore<Il2CppSystem.InvalidOperationException>.NativeClassPtr == IntPtr.Zero)
            {
                throw new NotSupportedException("Video manager reentry requires the inspected native exception ABI.");
            }
            // Corlib holds the image returned by il2cpp_get_corlib, not the export address checked
            // above.
            var configuration = new ReentryConfiguration
            {
                Corlib = IL2CPP.il2cpp_get_corlib(),
                ExceptionFromName = fromName,
                Raise = raise
            };
            var configure = Marshal.GetDelegateForFunctionPointer<ConfigureReentry>(
                NativeAnimationCall.GetNativeExport("Il2CppInterop_ConfigureVideoManagerReentry"));
            // 24 is the size of the three-pointer struct, which was checked above.
            if (configure(1, ref configuration, 24) != 1)
                throw new NotSupportedException("The native video adapter rejected its manager reentry bindings.");
        }

        /// <summary>
        /// Finds the single static void SuppressFinalize(object). Other overloads are skipped; a
        /// second match or a null body throws.
        /// </summary>
        private static unsafe INativeMethodInfoStruct RequireSuppressFinalize()
        {
            var gc = IL2CPP.GetIl2CppClass("mscorlib.dll", "System", "GC");
            if (gc == IntPtr.Zero) throw new NotSupportedException("The native GC class is unavailable.");
            // Initialized so that il2cpp_class_get_methods can enumerate GC's methods.
            InjectorHelpers.InitializeClass((Il2CppInterop.Runtime.Runtime.Il2CppClass*)gc);
            INativeMethodInfoStruct? method = null;
            for (IntPtr cursor = IntPtr.Zero;;)
            {
                var candidate = IL2CPP.il2cpp_class_get_methods(gc, ref cursor);
                if (candidate == IntPtr.Zero) break;
                var wrapped = Il2CppInterop.Runtime.Runtime.UnityVersionHandler.Wrap((Il2CppInterop.Runtime.Runtime.Il2CppMethodInfo*)candidate);
                // Keeps only methods named SuppressFinalize that have one parameter, are declared
                // on GC itself, are non-generic and static, and return void.
                if (wrapped == null || Marshal.PtrToStringUTF8(wrapped.Name) != "SuppressFinalize" ||
                    wrapped.ParametersCount != 1 || (IntPtr)wrapped.Class != gc || wrapped.IsGeneric || wrapped.IsInflated ||
                    (wrapped.Flags & Il2CppInterop.Runtime.Runtime.Il2CppMethodFlags.METHOD_ATTRIBUTE_STATIC) == 0 ||
                    !IsVoid(wrapped.ReturnType))
                {
                    continue;
                }
                var parameter = IL2CPP.il2cpp_method_get_param(candidate, 0);
                // Only the by-value object overload stays a candidate.
                if (parameter == IntPtr.Zero || IL2CPP.il2cpp_type_is_byref(parameter) ||
                    IL2CPP.il2cpp_class_from_type(parameter) != Il2CppClassPointerStore<Il2CppSystem.Object>.NativeClassPtr)
                {
                    continue;
                }
                // A second qualifying candidate throws even if the first one was valid.
                if (method != null || wrapped.MethodPointer == IntPtr.Zero)
                    throw new NotSupportedException("The native SuppressFinalize method is ambiguous or unavailable.");
                method = wrapped;
            }
            return method ?? throw new NotSupportedException("The native SuppressFinalize method is unavailable.");
        }

        /// <summary>
        /// Cdecl signatures for the adapter exports. The uint results are compared with 1 for
        /// acceptance.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private unsafe delegate uint Configure(uint abi, IntPtr* calls, uint count);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint ConfigureReentry(uint abi, ref ReentryConfiguration configuration, uint size);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr GetEntry(uint abi, uint method, uint kind);
        /// <summary>
        /// The field order and the three-pointer size (24 bytes on x64) form the native layout.
        /// </summary>
        private struct ReentryConfiguration
        {
            internal IntPtr Corlib;
            internal IntPtr ExceptionFromName;
            internal IntPtr Raise;
        }
    }
}

/*
 * Binds the 39 video internal calls listed in PlaybackCalls to the native adapter once per
 * process, and declares VideoParameter, a parameter description with by-value defaults.
 * PlaybackBindings.Get works like the lifecycle bindings. It checks for an attached thread, then,
 * under a lock, returns the pinned instance or builds it, and throws on a different runtime,
 * domain or player base. The constructor resolves each icall by name, requires it at the listed
 * offset from the player base, passes the whole array to the adapter and reads back one entry pair
 * per call.
 */
using System.Runtime.InteropServices;
using System.Reflection;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo;

namespace Il2CppInterop.Runtime.Injection;

internal sealed partial class NativeVideoPlaybackMetadata
{
    private sealed class PlaybackBindings
    {
        /// <summary>
        /// Stays null if the constructor throws, so a later Get tries the build again.
        /// </summary>
        private static PlaybackBindings? binding;
        private static readonly object Gate = new();
        private readonly Il2CppInterop.Runtime.Startup.Il2CppInteropRuntime runtime;
        private readonly IntPtr domain;
        private readonly IntPtr player;

        internal static PlaybackBindings Get(Il2CppInterop.Runtime.Startup.Il2CppInteropRuntime runtime, IntPtr player)
        {
            var domain = IL2CPP.il2cpp_domain_get();
            if (domain == IntPtr.Zero || IL2CPP.il2cpp_thread_current() == IntPtr.Zero)
                throw new InvalidOperationException("Video playback bindings require an attached live-domain thread.");
            lock (Gate)
            {
                // The player base is part of the pinned identity, alongside the runtime and the
                // domain.
                if (binding != null && (!ReferenceEquals(binding.runtime, runtime) ||
                    binding.domain != domain || binding.player != player))
                    throw new NotSupportedException("Video playback bindings cannot survive runtime or domain replacement.");
                return binding ??= new PlaybackBindings(runtime, domain, player);
            }
        }

        /// <summary>
        /// 39, the length of PlaybackCalls.
        /// </summary>
        internal readonly (IntPtr NativeCall, IntPtr Managed)[] Entries = new (IntPtr, IntPtr)[39];

        private unsafe PlaybackBindings(Il2CppInterop.Runtime.Startup.Il2CppInteropRuntime runtime, IntPtr domain, IntPtr player)
        {
            this.runtime = runtime;
            this.domain = domain;
            this.player = player;
            // 39 pointers, 312 bytes on the stack.
            var calls = stackalloc IntPtr[PlaybackCalls.Length];
            // Each resolved pointer goes into the stack buffer at its table index, so configure
            // receives the calls in table order.
            for (var index = 0; index < PlaybackCalls.Length; index++)
            {
                // Indices 0 to 31 name VideoPlayback calls and 32 to 38 name VideoPlaybackMgr
                // calls. For example, index 32 resolves
                // UnityEngineInternal.Video.VideoPlaybackMgr::Internal_Create.
                var type = index < 32 ? "VideoPlayback" : "VideoPlaybackMgr";
                calls[index] = IL2CPP.il2cpp_resolve_icall("UnityEngineInternal.Video." + type + "::" + PlaybackCalls[index].Name);
                // Each resolved icall must equal the player base plus its table offset.
                if (calls[index] != player + PlaybackCalls[index].Offset)
                    throw new NotSupportedException("A video internal call differs from the inspected binding: " + PlaybackCalls[index].Name);
            }
            var configure = Marshal.GetDelegateForFunctionPointer<Configure>(NativeAnimationCall.GetNativeExport("Il2CppInterop_ConfigureVideoPlaybackCalls"));
            var getEntry = Marshal.GetDelegateForFunctionPointer<GetEntry>(NativeAnimationCall.GetNativeExport("Il2CppInterop_GetVideoPlaybackCallEntry"));
            // ABI 1 with all 39 calls, in table order.
            if (configure(1, calls, checked((uint)PlaybackCalls.Length)) != 1)
                throw new NotSupportedException("The native video adapter rejected its playback bindings.");
            // Entries.Length is 39, which matches the count passed to configure.
            for (var index = 0; index < Entries.Length; index++)
            {
                // Read with ABI 3, like the lifecycle table. Kind 0 gives the native call and kind
                // 1 the managed entry.
                Entries[index] = (getEntry(3, (uint)index, 0), getEntry(3, (uint)index, 1));
                if (Entries[index].NativeCall == IntPtr.Zero || Entries[index].Managed == IntPtr.Zero)
                    throw new NotSupportedException("The native video playback method table is incomplete.");
            }
        }
        /// <summary>
        /// Cdecl signatures for the adapter exports. configure returns 1 when it accepts the calls.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private unsafe delegate uint Configure(uint abi, IntPtr* calls, uint count);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr GetEntry(uint abi, uint method, uint kind);
    }

    /// <summary>
    /// Defaults: by-value, no attributes, no default value.
    /// </summary>
    private readonly record struct VideoParameter(string Name, IntPtr Class,
        bool ByRef = false, ParameterAttributes Attributes = ParameterAttributes.None,
        Il2CppSystem.Object? DefaultValue = null);
}

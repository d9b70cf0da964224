/*
 * Hooks two player functions, submit and shutdown, so that they jump directly to trampolines
 * exported by the native adapter. The adapter is given the original functions and the IL2CPP
 * handle and exception exports it needs. ReadyJobBindings.Get lazily creates one shared instance
 * bound to the runtime, domain and player base of the first caller, and rejects later callers that
 * differ. The constructor takes a native-job retain, checks entry bytes at four fixed player
 * offsets and the addresses of six exports, then creates both detours and configures the adapter.
 * Only after that does it apply the hooks, and it releases the retain only if setup fails before
 * that point.
 */
using System.Runtime.InteropServices;
using Il2CppInterop.Common;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo;
using Il2CppInterop.Runtime.Startup;

namespace Il2CppInterop.Runtime.Injection;

internal sealed partial class NativeVideoPlaybackMetadata
{
    private sealed class ReadyJobBindings
    {
        /// <summary>
        /// A Lazy ensures concurrent first callers construct at most one instance; with the default
        /// thread-safety mode, a constructor exception is cached and rethrown to every later
        /// caller.
        /// </summary>
        private static Lazy<ReadyJobBindings>? shared;
        /// <summary>
        /// Set only when the adapter accepted the configuration but applying a hook then threw; the
        /// static reference keeps that instance and its detours referenced.
        /// </summary>
        private static ReadyJobBindings? failedBinding;
        private static readonly object Gate = new();
        private readonly Il2CppInteropRuntime runtime;
        private readonly IntPtr domain;
        private readonly IntPtr player;
        private readonly IDetour submitHook;
        private readonly IDetour shutdownHook;

        internal static ReadyJobBindings Get(Il2CppInteropRuntime runtime, IntPtr player)
        {
            var domain = IL2CPP.il2cpp_domain_get();
            if (domain == IntPtr.Zero || IL2CPP.il2cpp_thread_current() == IntPtr.Zero)
                throw new InvalidOperationException("Video ready jobs require an attached live-domain thread.");
            // Only the active runtime instance and a nonzero player base are accepted.
            if (!ReferenceEquals(runtime, Il2CppInteropRuntime.Instance) || player == IntPtr.Zero)
                throw new NotSupportedException("Video ready jobs require the active runtime and matched player.");
            Lazy<ReadyJobBindings> binding;
            lock (Gate)
            {
                // The lambda captures this call's arguments, so the instance is always built from
                // the first caller's runtime, domain and player.
                binding = shared ??= new Lazy<ReadyJobBindings>(() => new ReadyJobBindings(runtime, domain, player));
            }
            // Value is read outside Gate; Lazy itself serializes construction.
            var value = binding.Value;
            // A later caller whose runtime, domain or player differs from the first gets an
            // exception instead of the shared instance.
            if (!ReferenceEquals(value.runtime, runtime) || value.domain != domain || value.player != player)
                throw new NotSupportedException("Video ready jobs cannot survive runtime, domain or player replacement.");
            return value;
        }

        private ReadyJobBindings(Il2CppInteropRuntime runtime, IntPtr domain, IntPtr player)
        {
            this.runtime = runtime;
            this.domain = domain;
            this.player = player;
            // The finally releases this retain only when setup did not succeed, so a working
            // binding keeps it.
            runtime.RetainNativeJob();
            IDetour? submit = null;
            IDetour? shutdown = null;
            // Becomes true only after the adapter accepts the configuration, just before the hooks
            // are applied.
            var succeeded = false;
            try
            {
                // The check is repeated here because the factory runs on whichever caller reads
                // Value first, which may not be the caller whose arguments were captured.
                if (domain != IL2CPP.il2cpp_domain_get() || IL2CPP.il2cpp_thread_current() == IntPtr.Zero)
                    throw new NotSupportedException("Video ready jobs require their original attached native domain.");
                // Eleven pointers at 8 bytes each give 88 bytes, so any process with a different
                // pointer size is rejected.
                if (Marshal.SizeOf<Configuration>() != 88)
                    throw new PlatformNotSupportedException("Video ready jobs require the inspected x64 configuration.");
                // Each of the four addresses is checked by RequireEntryBytes before any detour is
                // created.
                var submitTarget = player + 0x556d10;
                var readyTarget = player + 0xf1d7e0;
                var shutdownTarget = player + 0x55c330;
                var waitTarget = player + 0x55b160;
                RequireEntryBytes(submitTarget, "48895c24084c894c24204c89442418555657415441554156", "submission");
                RequireEntryBytes(readyTarget, "40555357488d6c24904881ec7001000033db837920027506", "ready callback");
                RequireEntryBytes(shutdownTarget, "4053574883ec488b413c418bd8488bf985c00f850b020000", "scheduler shutdown");
                RequireEntryBytes(waitTarget, "4c8bdc4589431848895424105553564154498d6ba14881ecb8000000", "fence wait");
                var image = InjectorHelpers.Il2CppModule.BaseAddress;
                var handleNew = NativeLibrary.GetExport(image, "il2cpp_gchandle_new");
                var handleGet = NativeLibrary.GetExport(image, "il2cpp_gchandle_get_target");
                var handleFree = NativeLibrary.GetExport(image, "il2cpp_gchandle_free");
                var corlib = NativeLibrary.GetExport(image, "il2cpp_get_corlib");
                var fromName = NativeLibrary.GetExport(image, "il2cpp_exception_from_name_msg");
                var raise = NativeLibrary.GetExport(image, "il2cpp_raise_exception");
                // Each export must resolve to a fixed offset from the IL2CPP module base.
                if (handleNew != image + 0x536c40 || handleGet != image + 0x536c90 || handleFree != image + 0x536d30 ||
                    corlib != image + 0x5358b0 || fromName != image + 0x536380 || raise != image + 0x536370)
                {
                    throw new NotSupportedException("Video ready jobs require the inspected native handle and exception exports.");
                }
                // Three pointer slots inside the player must already hold the handle exports that
                // were just resolved.
                if (Marshal.ReadIntPtr(player + 0x1c841c8) != handleNew ||
                    Marshal.ReadIntPtr(player + 0x1c84260) != handleGet ||
                    Marshal.ReadIntPtr(player + 0x1c841b0) != handleFree)
                {
                    throw new NotSupportedException("The video ready job handle slots differ from the inspected player.");
                }
                var corlibObject = IL2CPP.il2cpp_get_corlib();
                if (corlibObject == IntPtr.Zero)
                    throw new NotSupportedException("The native video ready job corlib is unavailable.");
                var getEntry = Marshal.GetDelegateForFunctionPointer<GetEntry>(NativeAnimationCall.GetNativeExport("Il2CppInterop_GetVideoReadyJobEntry"));
                var configure = Marshal.GetDelegateForFunctionPointer<Configure>(NativeAnimationCall.GetNativeExport("Il2CppInterop_ConfigureVideoReadyJobs"));
                // Kinds 0 and 1 are the native submit and shutdown trampolines, which are
                // installed directly as detour targets.
                var submitTrampoline = getEntry(1, 0);
                var shutdownTrampoline = getEntry(1, 1);
                if (submitTrampoline == IntPtr.Zero || shutdownTrampoline == IntPtr.Zero)
                    throw new NotSupportedException("The native video ready job adapter is unavailable.");
                submit = runtime.DetourProvider.Create(submitTarget,
                    Marshal.GetDelegateForFunctionPointer<Submit>(submitTrampoline));
                submitHook = submit;
                shutdown = runtime.DetourProvider.Create(shutdownTarget,
                    Marshal.GetDelegateForFunctionPointer<Shutdown>(shutdownTrampoline));
                shutdownHook = shutdown;
                // The installed detour pointers must be the adapter's trampolines themselves; a
                // different pointer means the provider put its own code in between.
                if (submit.Detour != submitTrampoline || shutdown.Detour != shutdownTrampoline)
                    throw new NotSupportedException("Video ready job hooks must not introduce a managed frame.");
                // Trampolines to the unhooked functions are generated before configuration so that
                // their addresses can be handed to the adapter.
                submit.GenerateTrampoline<Submit>();
                shutdown.GenerateTrampoline<Shutdown>();
                if (submit.OriginalTrampoline == IntPtr.Zero || shutdown.OriginalTrampoline == IntPtr.Zero)
                    throw new NotSupportedException("The native video ready job trampoline is unavailable.");
                // The submit and shutdown originals go through the generated trampolines because
                // their entries are about to be patched, while the ready and wait functions are
                // not hooked and are passed as raw addresses.
                var configuration = new Configuration
                {
                    OriginalSubmit = submit.OriginalTrampoline,
                    OriginalReady = readyTarget,
                    HandleNew = handleNew,
                    HandleGet = handleGet,
                    HandleFree = handleFree,
                    Corlib = corlibObject,
                    ExceptionFromName = fromName,
                    Raise = raise,
                    OriginalShutdown = shutdown.OriginalTrampoline,
                    SchedulerHolder = player + 0x1c836c0,
                    WaitForFence = waitTarget
                };
                if (configure(1, ref configuration, checked((uint)Marshal.SizeOf<Configuration>())) != 1)
                    throw new NotSupportedException("Native video ready jobs could not be configured.");
                // Set before Apply, so an exception from either Apply skips the disposal in the
                // finally, keeps the retain, and is recorded in failedBinding; shutdown is hooked
                // before submit.
                succeeded = true;
                shutdown.Apply();
                submit.Apply();
            }
            catch
            {
                if (succeeded) failedBinding = this;
                throw;
            }
            finally
            {
                // On failure before configuration succeeded, the shutdown detour and then the
                // submit detour are disposed and the retain is released; the nested finally blocks
                // keep a throwing Dispose from skipping the later steps.
                if (!succeeded) try { shutdown?.Dispose(); } finally
                {
                    try { submit?.Dispose(); } finally { runtime.ReleaseNativeJob(); }
                }
            }
        }

        /// <summary>
        /// Copies as many bytes from the target as the pattern holds and compares them exactly; any
        /// difference throws with the given name.
        /// </summary>
        private static void RequireEntryBytes(IntPtr target, string bytes, string name)
        {
            var pattern = Convert.FromHexString(bytes);
            var actual = new byte[pattern.Length];
            Marshal.Copy(target, actual, 0, actual.Length);
            if (!actual.AsSpan().SequenceEqual(pattern))
                throw new NotSupportedException("The native video job " + name + " was changed or does not match.");
        }

        /// <summary>
        /// The field order defines the layout passed by reference to the adapter together with its
        /// marshalled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Configuration
        {
            internal IntPtr OriginalSubmit;
            internal IntPtr OriginalReady;
            internal IntPtr HandleNew;
            internal IntPtr HandleGet;
            internal IntPtr HandleFree;
            internal IntPtr Corlib;
            internal IntPtr ExceptionFromName;
            internal IntPtr Raise;
            internal IntPtr OriginalShutdown;
            internal IntPtr SchedulerHolder;
            internal IntPtr WaitForFence;
        }
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint Configure(uint abi, ref Configuration configuration, uint size);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr GetEntry(uint abi, uint kind);
        /// <summary>
        /// These signatures only give types to the detours and their generated trampolines; the
        /// installed hooks are native entries.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void Shutdown(IntPtr scheduler, nuint unused, uint allowSteal);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void Submit(IntPtr batch, IntPtr inOutFence, IntPtr function, IntPtr context, IntPtr dependency);
    }

    /// <summary>
    /// A 29.1 method info with one extra pointer appended; AsyncBindings checks that it is 96 bytes
    /// with Dispatch at offset 88.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AsyncBeginMethod
    {
        internal NativeMethodInfoStructHandler_29_1.Il2CppMethodInfo_29_1 Metadata;
        internal IntPtr Dispatch;
    }
}

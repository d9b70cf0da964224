/*
 * Builds the callback delegate classes for the injected video types, links them into their owner
 * classes, and keeps a process-wide map from each callback class to the metadata instance that
 * created it. AttachCallbacks finds two existing delegate classes to use as layout donors and gets
 * the shared native async entry points from AsyncBindings. It then creates the dispatch methods
 * and the three callback classes and records them as nested types of Playback and Manager.
 * RegisterCallbackOwners, UnregisterCallbackOwners and GetCallbackTarget all work on the static
 * map under CallbackGate. AsyncBindings is created once per process: it checks the native layout
 * and entry addresses, configures the native adapter, and reads back six entry pointers.
 */
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo;
using Il2CppInterop.Runtime.Startup;

namespace Il2CppInterop.Runtime.Injection;

internal sealed partial class NativeVideoPlaybackMetadata
{
    // Callback classes borrow their layout from the game's
    // AnimateTiledTexture.VoidEvent and RootMotion's Warning.Logger delegates.
    private void AttachCallbacks(List<NativeMethodParameterReflection.Entry> names)
    {
        // Both donor owners must be found before any callback class is created; if either lookup
        // returns zero, this throws before the creation calls.
        var base_ = RequireMulticastBase();
        var voidOwner = IL2CPP.GetIl2CppClass("Sons.dll", "", "AnimateTiledTexture");
        var messageOwner = IL2CPP.GetIl2CppClass("RootMotion.dll", "RootMotion", "Warning");
        if (voidOwner == IntPtr.Zero || messageOwner == IntPtr.Zero)
            throw new NotSupportedException("A native video callback donor owner is unavailable.");
        var voidType = RequireCallbackDonor(IL2CPP.GetIl2CppNestedType(voidOwner, "VoidEvent"), base_, false);
        var messageType = RequireCallbackDonor(IL2CPP.GetIl2CppNestedType(messageOwner, "Logger"), base_, true);
        // Both donors' Invoke pointers go to AsyncBindings.Get, which rejects them unless each
        // sits at its fixed offset from the IL2CPP module base.
        var bindings = AsyncBindings.Get(runtime, voidType.Invoke.MethodPointer, messageType.Invoke.MethodPointer);
        // A dispatch is built once per donor Invoke and shared by every callback using that donor,
        // so PlaybackCallback and ManagerCallback both reuse voidResult.
        var voidResult = CreateAsyncDispatch(voidType.Invoke, bindings, names);
        var messageResult = CreateAsyncDispatch(messageType.Invoke, bindings, names);

        // Playback gets one void callback; Manager gets a void callback with the same name plus a
        // string-message callback, each started through the matching Begin entry.
        PlaybackCallback = CreateCallback(Playback, "Callback", voidType, bindings.BeginVoid, voidResult, names);
        ManagerCallback = CreateCallback(Manager, "Callback", voidType, bindings.BeginVoid, voidResult, names);
        MessageCallback = CreateCallback(Manager, "MessageCallback", messageType, bindings.BeginString, messageResult, names);

        // Nested types are set only after all three callback classes exist, because SetNestedTypes
        // copies their pointers into the owner's array.
        SetNestedTypes(Playback, PlaybackCallback);
        SetNestedTypes(Manager, ManagerCallback, MessageCallback);
    }

    /// <summary>
    /// Overwrites the owner's nested-type count and array with a fresh pointer array from Allocate,
    /// so a second call replaces rather than appends and the array is freed with the other tracked
    /// blocks on Dispose. The checked cast throws OverflowException above 65535 children.
    /// </summary>
    private unsafe void SetNestedTypes(IntPtr owner, params IntPtr[] children)
    {
        var klass = (NativeClassStructHandler_29_1.Il2CppClass_29_1*)owner;
        klass->nested_type_count = checked((ushort)children.Length);
        klass->nestedTypes = (Il2CppClass**)Allocate(checked(children.Length * IntPtr.Size));
        for (var index = 0; index < children.Length; index++) ((IntPtr*)klass->nestedTypes)[index] = children[index];
    }

    /// <summary>
    /// Returns the class's by-value type from il2cpp_class_get_type and throws
    /// NotSupportedException on a zero class or a zero result, so a null signature is never
    /// returned.
    /// </summary>
    private static unsafe Il2CppTypeStruct* VideoSignature(IntPtr klass)
    {
        if (klass == IntPtr.Zero) throw new NotSupportedException("A native video method signature type is unavailable.");
        var type = (Il2CppTypeStruct*)IL2CPP.il2cpp_class_get_type(klass);
        if ((nuint)type == 0) throw new NotSupportedException("A native video method signature is unavailable.");
        return type;
    }

    /// <summary>
    /// Native pointers to the injected image, classes and callback classes; each stays IntPtr.Zero
    /// until it is built, and Dispose resets all of them to zero.
    /// </summary>
    internal IntPtr Image { get; private set; }
    internal IntPtr Playback { get; private set; }
    internal IntPtr Manager { get; private set; }
    internal IntPtr PlaybackCallback { get; private set; }
    internal IntPtr ManagerCallback { get; private set; }
    internal IntPtr MessageCallback { get; private set; }
    /// <summary>
    /// Every block from Allocate, which Dispose frees in reverse order.
    /// </summary>
    private readonly List<IntPtr> allocations = new(256);
    /// <summary>
    /// Class tokens recorded by SetClassToken; Dispose removes each one from
    /// InjectorHelpers.s_InjectedClasses.
    /// </summary>
    private readonly List<long> tokens = new(8);
    private readonly List<IntPtr> enumDefaults = new(16);
    private readonly Dictionary<(IntPtr Owner, System.Reflection.MethodInfo Method), INativeMethodInfoStruct>
        callbackTargets = new();
    /// <summary>
    /// Dispose disposes these before parameterReflection.
    /// </summary>
    private readonly List<NativeMethodParameterReflection> callbackTargetParameters = [];

    /// <summary>
    /// One lock shared by all instances: it guards CallbackOwners and also serializes Retain and
    /// Dispose.
    /// </summary>
    private static readonly object CallbackGate = new();
    /// <summary>
    /// Static so that GetCallbackTarget can find the owning instance from a class pointer alone.
    /// </summary>
    private static readonly Dictionary<IntPtr, NativeVideoPlaybackMetadata> CallbackOwners = new();

    private void RegisterCallbackOwners()
    {
        lock (CallbackGate)
        {
            // Room for all three entries is reserved first, so the Adds do not have to grow the
            // table partway through; Add still throws ArgumentException on a pointer that is
            // already present.
            CallbackOwners.EnsureCapacity(checked(CallbackOwners.Count + 3));
            CallbackOwners.Add(PlaybackCallback, this);
            CallbackOwners.Add(ManagerCallback, this);
            CallbackOwners.Add(MessageCallback, this);
        }
    }

    /// <summary>
    /// Removes only entries that still map to this instance, so a pointer now registered to another
    /// instance stays. Dispose calls this with CallbackGate already held, which is why it takes no
    /// lock; if registration never happened, every lookup misses and nothing is removed.
    /// </summary>
    private void UnregisterCallbackOwners()
    {
        foreach (var callback in new[] { PlaybackCallback, ManagerCallback, MessageCallback })
            if (CallbackOwners.TryGetValue(callback, out var owner) && ReferenceEquals(owner, this))
                CallbackOwners.Remove(callback);
    }

    /// <summary>
    /// Returns null for an unregistered class, for example after its owner was disposed. The owner
    /// is consulted while CallbackGate is held, so Dispose cannot run at the same time.
    /// </summary>
    internal static INativeMethodInfoStruct? GetCallbackTarget(
        IntPtr callbackClass, System.Reflection.MethodInfo managedInvoke, IntPtr targetClass)
    {
        lock (CallbackGate)
        {
            return CallbackOwners.TryGetValue(callbackClass, out var owner) ?
                owner.GetCallbackTargetCore(callbackClass, managedInvoke, targetClass) : null;
        }
    }

    /// <summary>
    /// Process-wide native async entry points, bound to the runtime and domain current at first
    /// creation.
    /// </summary>
    private sealed class AsyncBindings
    {
        private static AsyncBindings? binding;
        private static readonly object Gate = new();
        private readonly Il2CppInteropRuntime runtime;
        private readonly IntPtr domain;
        internal readonly IntPtr BeginVoid;
        internal readonly IntPtr BeginString;
        internal readonly IntPtr DispatchVoid;
        internal readonly IntPtr DispatchString;
        internal readonly IntPtr VoidInvoker;
        internal readonly IntPtr StringInvoker;

        /// <summary>
        /// Checks the thread and the donors' Invoke addresses before taking Gate. A second call
        /// with the same runtime and domain returns the first instance without configuring the
        /// adapter again; a different runtime or domain throws instead of reusing it.
        /// </summary>
        internal static AsyncBindings Get(Il2CppInteropRuntime runtime, IntPtr invokeVoid, IntPtr invokeString)
        {
            var domain = IL2CPP.il2cpp_domain_get();
            if (domain == IntPtr.Zero || IL2CPP.il2cpp_thread_current() == IntPtr.Zero)
                throw new InvalidOperationException("Video async bindings require an attached live-domain thread.");
            var game = InjectorHelpers.Il2CppModule.BaseAddress;
            if (invokeVoid != game + 0x5be710 || invokeString != game + 0x608f40)
                throw new NotSupportedException("Video async invocation differs from the inspected delegate bodies.");
            lock (Gate)
            {
                if (binding != null && (!ReferenceEquals(binding.runtime, runtime) || binding.domain != domain))
                    throw new NotSupportedException("Video async bindings cannot survive runtime or domain replacement.");
                // If the constructor throws, binding stays null and the next call tries again from
                // the start.
                return binding ??= new AsyncBindings(runtime, domain, game, invokeVoid, invokeString);
            }
        }

        private unsafe AsyncBindings(Il2CppInteropRuntime runtime, IntPtr domain, IntPtr game, IntPtr invokeVoid,
            IntPtr invokeString)
        {
            this.runtime = runtime;
            this.domain = domain;
            // Configuration is refused unless the 29.1 method-info handler is active and the sizes
            // match. That means an 88-byte method info, an AsyncBeginMethod of 96 bytes with
            // Dispatch at offset 88, and a 24-byte Configuration of three pointers.
            if (UnityVersionHandler.methodInfoStructHandler is not NativeMethodInfoStructHandler_29_1 ||
                UnityVersionHandler.MethodSize() != 88 || sizeof(AsyncBeginMethod) != 96 ||
                Marshal.OffsetOf<AsyncBeginMethod>(nameof(AsyncBeginMethod.Dispatch)).ToInt32() != 88 ||
                Marshal.SizeOf<Configuration>() != 24)
            {
                throw new NotSupportedException("Video async dispatch requires the inspected metadata-29 layout.");
            }
            // Begin is a fixed offset from the module base; the two Invoke pointers were already
            // checked against their offsets in Get.
            var configuration = new Configuration
            {
                Begin = game + 0x4bd840,
                InvokeVoid = invokeVoid,
                InvokeString = invokeString
            };
            var configure = Marshal.GetDelegateForFunctionPointer<Configure>(
                NativeAnimationCall.GetNativeExport("Il2CppInterop_ConfigureVideoAsyncCallbacks"));
            // The call passes ABI 1 and the struct size 24; any result other than 1 counts as a
            // rejection.
            if (configure(1, ref configuration, 24) != 1)
                throw new NotSupportedException("The native adapter rejected its video async bindings.");
            var getEntry = Marshal.GetDelegateForFunctionPointer<GetEntry>(
                NativeAnimationCall.GetNativeExport("Il2CppInterop_GetVideoAsyncCallbackEntry"));
            // Kinds 0 through 5 fill the six fields in order, and RequireEntry throws on a zero
            // entry, so a constructed instance holds no zero entry.
            BeginVoid = RequireEntry(getEntry, 0);
            BeginString = RequireEntry(getEntry, 1);
            DispatchVoid = RequireEntry(getEntry, 2);
            DispatchString = RequireEntry(getEntry, 3);
            VoidInvoker = RequireEntry(getEntry, 4);
            StringInvoker = RequireEntry(getEntry, 5);
        }

        private static IntPtr RequireEntry(GetEntry get, uint kind)
        {
            var entry = get(1, kind);
            if (entry == IntPtr.Zero) throw new NotSupportedException("A native video async entry is unavailable.");
            return entry;
        }

        /// <summary>
        /// Three pointers in declaration order; the constructor checks that the marshalled size is
        /// 24 before passing it.
        /// </summary>
        private struct Configuration
        {
            internal IntPtr Begin;
            internal IntPtr InvokeVoid;
            internal IntPtr InvokeString;
        }
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint Configure(uint abi, ref Configuration config, uint size);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr GetEntry(uint abi, uint kind);
    }
}

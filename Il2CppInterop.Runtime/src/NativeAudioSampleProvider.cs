/*
 * Gives audio sample provider objects a native backing inside IL2CPP. A lazily built Binding first
 * checks the running process against fixed module hashes and addresses, then resolves the engine's
 * internal calls as delegates. Each provider object carries a State record at a fixed offset
 * inside its allocation. Every accessor reaches that record through Metadata.GetState, after
 * NativeThread has made sure the calling thread is attached to IL2CPP. Create and Lookup build the
 * binding on first use, while every other entry point requires it to exist already. Changes to
 * ids, scripting pointers and handlers happen under one shared lock, and DisposeNative is the one
 * path that detaches or removes a native provider, from Dispose or from the finalizer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using Il2CppInterop.Common;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Startup;
using Microsoft.Extensions.Logging;

namespace Il2CppInterop.Runtime.Injection;

/// <summary>
/// Stores an `AudioSampleProvider`'s native state inside its managed object allocation,
/// at a fixed offset from the object pointer.
/// </summary>
public static partial class NativeAudioSampleProvider
{
    /// <summary>
    /// Serializes each step that reads a provider's id and then acts on it natively, so a dispose
    /// or finalizer cannot zero the id between the read and the call. GetBinding takes it after
    /// runtime.NativeJobGate, and that order has to be kept.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Keeping these delegates in static readonly fields keeps them reachable while the class is
    /// loaded, which any function pointer taken from them relies on.
    /// </summary>
    private static readonly Finalizer FinalizerCallback = FinalizeNative;
    private static readonly FinalizerInvoker FinalizerInvokerCallback = InvokeFinalizer;
    /// <summary>
    /// Published once with Volatile.Write in GetBinding and read with Volatile.Read elsewhere. It
    /// stays null until the first Create or Lookup succeeds, so RequireBinding throws before then.
    /// </summary>
    private static Binding? binding;
    /// <summary>
    /// Holds only the first exception seen by FinalizeNative; later ones lose its CompareExchange
    /// and are dropped.
    /// </summary>
    private static Exception? finalizerFailure;

    /// <summary>
    /// Installs a native callback for available sample frames.
    /// </summary>
    public static void SetSampleFramesAvailableNativeHandler<THandler>(
        Il2CppObjectBase provider,
        THandler handler,
        nint userData)
        where THandler : Delegate
    {
        SetHandler(provider, handler, userData, overflow: false);
    }

    /// <summary>
    /// Installs a native callback for overflowing sample frames.
    /// </summary>
    public static void SetSampleFramesOverflowNativeHandler<THandler>(
        Il2CppObjectBase provider,
        THandler handler,
        nint userData)
        where THandler : Delegate
    {
        SetHandler(provider, handler, userData, overflow: true);
    }

    /// <summary>
    /// Clears the native available-frame callback.
    /// </summary>
    public static void ClearSampleFramesAvailableNativeHandler(Il2CppObjectBase provider)
    {
        ClearHandler(provider, overflow: false);
    }

    /// <summary>
    /// Clears the native frame-overflow callback.
    /// </summary>
    public static void ClearSampleFramesOverflowNativeHandler(Il2CppObjectBase provider)
    {
        ClearHandler(provider, overflow: true);
    }

    /// <summary>
    /// Validates the delegate type and turns the delegate into a native function pointer. It then
    /// passes that pointer with userData to the available or overflow setter chosen by the flag,
    /// keyed by the provider's current id.
    /// </summary>
    private static unsafe void SetHandler<THandler>(
        Il2CppObjectBase provider,
        THandler handler,
        nint userData,
        bool overflow)
        where THandler : Delegate
    {
        ArgumentNullException.ThrowIfNull(handler);
        // The shape check is cached once per delegate type in HandlerContract, so a mismatched
        // type is rejected here before any native state is touched.
        if (!HandlerContract<THandler>.IsValid)
        {
            throw new NotSupportedException(
                "An audio callback must be a Cdecl void(IntPtr, uint, uint) delegate without custom marshalling.");
        }

        var active = RequireBinding();
        // Attaches the calling thread to IL2CPP for the length of the call if it is not attached
        // already. It also checks that the runtime and domain are still the ones the binding was
        // built for.
        using var thread = new NativeThread(active);
        try
        {
            var function = Marshal.GetFunctionPointerForDelegate(handler);
            lock (Gate)
            {
                // GetState throws unless the object's class is the one Metadata stores, so a
                // foreign object never gets a pointer into its memory.
                var state = active.Metadata.GetState(provider.Pointer);
                // The id is read under Gate with a volatile read because DisposeNative, which
                // zeroes it with Volatile.Write, also runs under Gate.
                var id = Volatile.Read(ref state->Id);
                (overflow ? active.SetOverflowHandler : active.SetAvailableHandler)(
                    id,
                    function,
                    userData);
            }
        }
        finally
        {
            // Keeps both the delegate and the wrapper reachable until the native call has
            // returned, since only raw pointers are passed across.
            GC.KeepAlive(handler);
            GC.KeepAlive(provider);
        }
    }

    /// <summary>
    /// Mirrors SetHandler without a delegate: the id is read under Gate and handed to the matching
    /// clear entry.
    /// </summary>
    private static unsafe void ClearHandler(Il2CppObjectBase provider, bool overflow)
    {
        var active = RequireBinding();
        using var thread = new NativeThread(active);
        try
        {
            lock (Gate)
            {
                var state = active.Metadata.GetState(provider.Pointer);
                (overflow ? active.ClearOverflowHandler : active.ClearAvailableHandler)(
                    Volatile.Read(ref state->Id));
            }
        }
        finally
        {
            GC.KeepAlive(provider);
        }
    }

    /// <summary>
    /// The first failure observed in the native finalizer.
    /// </summary>
    public static Exception? FinalizerFailure => Volatile.Read(ref finalizerFailure);

    /// <summary>
    /// Creates a native `AudioSampleProvider`. Returns null when the native provider
    /// is not valid.
    /// </summary>
    public static Il2CppSystem.Object? Create(ushort channelCount, uint sampleRate)
    {
        // Create may build the binding on first use, unlike the accessors that call
        // RequireBinding.
        var active = GetBinding();
        using var thread = new NativeThread(active);
        lock (Gate)
        {
            // The native side returns an id, and IsValid decides whether it names a live provider.
            // An invalid id yields null without creating any scripting object.
            var id = active.Create(channelCount, sampleRate);
            if (!active.IsValid(id))
            {
                return null;
            }

            try
            {
                // A new provider starts with no owner and track index zero.
                return CreateObject(active, id, IntPtr.Zero, 0);
            }
            catch
            {
                // If building the scripting object fails, the native provider just created is
                // removed so no native entry is left without an object, and the exception is
                // rethrown.
                active.Remove(id);
                throw;
            }
        }
    }

    /// <summary>
    /// Resolves or creates the one scripting identity for <paramref name="providerId"/>.
    /// </summary>
    public static Il2CppSystem.Object? Lookup(uint providerId, Il2CppObjectBase owner, ushort trackIndex)
    {
        var active = GetBinding();
        using var thread = new NativeThread(active);
        try
        {
            lock (Gate)
            {
                // If the native provider already points at a scripting object, that object is
                // reused, so each id maps to one identity rather than a second wrapper.
                var existing = active.GetScriptingPtr(providerId);
                if (existing != IntPtr.Zero)
                {
                    unsafe
                    {
                        // Reading its State also checks its class through GetState. An id that
                        // differs means the stored pointer and the object's state disagree, and
                        // this is thrown instead of returned.
                        if (active.Metadata.GetState(existing)->Id != providerId)
                        {
                            throw new InvalidOperationException(
                                "The audio provider's scripting identity does not match its native id.");
                        }
                    }

                    return Il2CppObjectPool.Get<Il2CppSystem.Object>(existing);
                }

                if (!active.IsValid(providerId))
                {
                    return null;
                }

                // A null owner becomes a zero pointer and skips the type check below.
                var ownerPointer = owner?.Pointer ?? IntPtr.Zero;
                // A non-null owner must be an instance of UnityEngine.Object or a subclass,
                // checked against the class Binding resolved.
                if (ownerPointer != IntPtr.Zero
                    && !IL2CPP.il2cpp_class_is_assignable_from(
                        active.OwnerClass,
                        IL2CPP.il2cpp_object_get_class(ownerPointer)))
                {
                    throw new ArgumentException("An audio provider owner must be a UnityEngine.Object.", nameof(owner));
                }

                return CreateObject(active, providerId, ownerPointer, trackIndex);
            }
        }
        finally
        {
            GC.KeepAlive(owner);
        }
    }

    /// <summary>
    /// Returns the native provider id or zero for an unmanaged provider object.
    /// </summary>
    public static uint GetId(Il2CppObjectBase provider)
    {
        // Reads zero after Dispose or finalization, because DisposeNative writes zero into the
        // state's Id.
        return ReadState(provider).Id;
    }

    /// <summary>
    /// Returns the provider's track index.
    /// </summary>
    public static ushort GetTrackIndex(Il2CppObjectBase provider)
    {
        return ReadState(provider).TrackIndex;
    }

    /// <summary>
    /// Returns the current channel count.
    /// </summary>
    public static ushort GetChannelCount(Il2CppObjectBase provider)
    {
        return ReadState(provider).ChannelCount;
    }

    /// <summary>
    /// Returns the current sample rate.
    /// </summary>
    public static uint GetSampleRate(Il2CppObjectBase provider)
    {
        return ReadState(provider).SampleRate;
    }

    /// <summary>
    /// Consumes this provider's frames into a managed float array allocated by the
    /// caller.
    /// </summary>
    public static unsafe uint ConsumeSampleFrames<TArray>(Il2CppObjectBase provider, TArray sampleFrames)
        where TArray : Il2CppObjectBase
    {
        var active = RequireBinding();
        using var thread = new NativeThread(active);
        try
        {
            // No Gate is taken here, so the id is read with a volatile read just before the native
            // call.
            var state = active.Metadata.GetState(provider.Pointer);
            var channels = state->ChannelCount;
            // A zero channel count returns zero frames before the division below, which would
            // otherwise divide by zero.
            if (channels == 0)
            {
                return 0;
            }

            // Encodes the caller's array as a writable float view so native code writes samples
            // straight into its buffer.
            var container = NativeJobContainerCodec<TArray>.EncodeArrayView<float>(sampleFrames, readOnly: false);
            // The view's Value0 is divided by the channel count to give whole frames. For example,
            // 1024 with 2 channels asks for 512 frames, and 1023 with 2 channels rounds down to
            // 511. The native return value is passed back unchanged.
            return active.ConsumeFrames(
                Volatile.Read(ref state->Id),
                container.Buffer,
                (uint)container.Value0 / channels);
        }
        finally
        {
            GC.KeepAlive(sampleFrames);
            GC.KeepAlive(provider);
        }
    }

    /// <summary>
    /// Returns the scripting identity of the provider's owner.
    /// </summary>
    public static unsafe Il2CppSystem.Object? GetOwner(Il2CppObjectBase provider)
    {
        var active = RequireBinding();
        using var thread = new NativeThread(active);
        try
        {
            // Owner is the pointer stored in the state, and the pool supplies the wrapper for that
            // pointer.
            return Il2CppObjectPool.Get<Il2CppSystem.Object>(active.Metadata.GetState(provider.Pointer)->Owner);
        }
        finally
        {
            GC.KeepAlive(provider);
        }
    }

    /// <summary>
    /// Detaches the native provider from its scripting object and exposes id zero
    /// afterwards. The native provider is removed when its owner is gone.
    /// </summary>
    public static void Dispose(Il2CppObjectBase provider)
    {
        // Requires an existing binding; disposing does not create one.
        var active = RequireBinding();
        using var thread = new NativeThread(active);
        try
        {
            lock (Gate)
            {
                // With finalizing false, DisposeNative asks Unity whether the owner is still alive
                // before deciding whether to remove the native provider.
                DisposeNative(active, provider.Pointer, finalizing: false);
            }
        }
        finally
        {
            GC.KeepAlive(provider);
        }
    }

    /// <summary>
    /// Copies the whole State out of the object so callers get a snapshot. The Id is then re-read
    /// with a volatile read to match how DisposeNative writes it.
    /// </summary>
    private static unsafe State ReadState(Il2CppObjectBase provider)
    {
        var active = RequireBinding();
        using var thread = new NativeThread(active);
        try
        {
            var state = active.Metadata.GetState(provider.Pointer);
            var result = *state;
            result.Id = Volatile.Read(ref state->Id);
            return result;
        }
        finally
        {
            GC.KeepAlive(provider);
        }
    }

    /// <summary>
    /// The single detach path shared by Dispose and the finalizer, and its callers hold Gate. A
    /// zero id means the object was already detached, so a second call returns without native work.
    /// </summary>
    private static unsafe void DisposeNative(Binding current, IntPtr pointer, bool finalizing)
    {
        var state = current.Metadata.GetState(pointer);
        var id = state->Id;
        if (id == 0)
        {
            return;
        }

        // If the native side now names another scripting object, this object's id is zeroed so it
        // cannot reach that provider again, and the mismatch is thrown.
        var scripted = current.GetScriptingPtr(id);
        if (scripted != IntPtr.Zero && scripted != pointer)
        {
            Volatile.Write(ref state->Id, 0);
            throw new InvalidOperationException("The native audio provider is now associated with a different scripting object.");
        }

        // While finalizing, the owner is treated as gone; otherwise OwnerIsNull asks Unity.
        // Example: Dispose with a live owner only clears the scripting pointer and leaves the
        // native provider to its owner. Dispose with a destroyed or zero owner also removes the
        // provider.
        var ownerGone = finalizing || current.OwnerIsNull(state->Owner);
        // The scripting pointer is cleared before any removal so the native side no longer refers
        // to this object.
        current.SetScriptingPtr(id, IntPtr.Zero);
        if (ownerGone)
        {
            current.Remove(id);
        }

        // Zeroing the id last makes every later call on this object see a detached provider.
        Volatile.Write(ref state->Id, 0);
    }

    /// <summary>
    /// Runs when the runtime finalizes a provider object. Exceptions must not escape back into
    /// native code, so every failure is caught here.
    /// </summary>
    private static void FinalizeNative(IntPtr pointer, IntPtr method)
    {
        try
        {
            var active = RequireBinding();
            using var thread = new NativeThread(active);
            lock (Gate)
            {
                DisposeNative(active, pointer, finalizing: true);
            }
        }
        catch (Exception exception)
        {
            // Only the first failure is stored and logged; later ones return right after losing
            // the CompareExchange.
            if (Interlocked.CompareExchange(ref finalizerFailure, exception, null) is not null)
            {
                return;
            }

            try
            {
                Logger.Instance.LogError(
                    exception,
                    "Native audio provider finalization failed for object {NativeObject}",
                    pointer);
            }
            catch
            {
                // No further surface exists from a native finalizer.
            }
        }
    }

    /// <summary>
    /// Adapts the runtime-invoke calling shape to FinalizeNative, forwarding only the instance and
    /// method and ignoring the other arguments.
    /// </summary>
    private static void InvokeFinalizer(
        IntPtr methodPointer,
        IntPtr method,
        IntPtr instance,
        IntPtr arguments,
        IntPtr result)
    {
        FinalizeNative(instance, method);
    }

    /// <summary>
    /// Used by operations on an existing provider. It does not build a binding and throws when none
    /// has been published.
    /// </summary>
    private static Binding RequireBinding()
    {
        return Volatile.Read(ref binding)
            ?? throw new InvalidOperationException("Native audio provider storage has not been initialized.");
    }

    /// <summary>
    /// Builds the binding on first use with double-checked locking. A binding that is already
    /// published is still checked by RequireActive on each call.
    /// </summary>
    private static Binding GetBinding()
    {
        var current = Volatile.Read(ref binding);
        if (current is not null)
        {
            current.RequireActive();
            return current;
        }

        var runtime = Il2CppInteropRuntime.Instance;
        // Takes NativeJobGate and then Gate; keeping this order matters wherever both locks are
        // held.
        lock (runtime.NativeJobGate)
        {
            if (!runtime.NativeJobsReady)
            {
                throw new InvalidOperationException("Native audio providers require the started IL2CPP runtime.");
            }

            lock (Gate)
            {
                // Re-checked under Gate because another thread may have published a binding after
                // the unlocked read above.
                if (binding is not null)
                {
                    binding.RequireActive();
                    return binding;
                }

                // Holds a native-job reference for the binding's lifetime. If construction throws,
                // that reference is released before rethrowing.
                runtime.RetainNativeJob();
                try
                {
                    var created = new Binding(runtime);
                    // Retain makes a later Metadata.Dispose return without freeing, so the
                    // published binding keeps its class data.
                    created.Metadata.Retain();
                    Volatile.Write(ref binding, created);
                    return created;
                }
                catch
                {
                    runtime.ReleaseNativeJob();
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// Holds the verified runtime, the domain and the resolved native entry points. It is built
    /// once and shared by every provider operation.
    /// </summary>
    private sealed class Binding
    {
        internal readonly Il2CppInteropRuntime Runtime;
        /// <summary>
        /// Captured at construction and compared on each RequireActive, so a changed domain makes
        /// the binding unusable.
        /// </summary>
        internal readonly IntPtr Domain;
        internal readonly IntPtr OwnerClass;
        /// <summary>
        /// Method pointer for UnityEngine.Object's op_Equality(Object, Object), invoked by
        /// OwnerIsNull.
        /// </summary>
        private readonly IntPtr ownerEquality;
        internal readonly Metadata Metadata;
        internal readonly CreateProvider Create;
        internal readonly RemoveProvider Remove;
        internal readonly FormatInfo GetFormat;
        internal readonly GetScriptingPointer GetScriptingPtr;
        internal readonly SetScriptingPointer SetScriptingPtr;
        internal readonly IsValidProvider IsValid;
        internal readonly ConsumeProvider ConsumeFrames;
        internal readonly SetProviderHandler SetAvailableHandler;
        internal readonly SetProviderHandler SetOverflowHandler;
        internal readonly ClearProviderHandler ClearAvailableHandler;
        internal readonly ClearProviderHandler ClearOverflowHandler;

        internal unsafe Binding(Il2CppInteropRuntime runtime)
        {
            Runtime = runtime;
            Domain = IL2CPP.il2cpp_domain_get();
            // Every offset below is tied to one platform, architecture, Unity version and
            // class-struct layout. Any other combination is refused before any address is trusted.
            if (!OperatingSystem.IsWindows()
                || RuntimeInformation.ProcessArchitecture != Architecture.X64
                || runtime.UnityVersion != new Version(2022, 2, 16)
                || Domain == IntPtr.Zero
                || UnityVersionHandler.classStructHandler is not Il2CppInterop.Runtime.Runtime.VersionSpecific.Class.NativeClassStructHandler_29_1)
            {
                throw new PlatformNotSupportedException("Native audio provider storage requires Windows x64 Unity 2022.2.16.");
            }

            using var thread = new NativeThread(this);
            // RequireImage hashes the IL2CPP module file on disk and compares it with a fixed
            // SHA-256 string, so the fixed offsets below are only used against a matching file.
            var il2cpp = InjectorHelpers.Il2CppModule;
            RequireImage(
                il2cpp.FileName,
                "9BEED2673A205A07F9CB00A6911CA7B3372F74F98F8AA05D90A021423980AA9B");
            // The ClassInit delegate must sit at a fixed offset from the IL2CPP module base; a
            // missing or relocated resolver is refused.
            if (InjectorHelpers.ClassInit == null
                || Marshal.GetFunctionPointerForDelegate(InjectorHelpers.ClassInit) != il2cpp.BaseAddress + 0x508B80)
            {
                throw new NotSupportedException(
                    "Native audio provider storage requires the matched Class::Init resolver.");
            }

            using var currentProcess = Process.GetCurrentProcess();
            // SingleOrDefault throws if more than one loaded module has this name and returns null
            // when none does.
            using var player = currentProcess.Modules
                .Cast<ProcessModule>()
                .SingleOrDefault(module =>
                    string.Equals(module.ModuleName, "UnityPlayer.dll", StringComparison.OrdinalIgnoreCase));
            if (player == null)
            {
                throw new NotSupportedException("UnityPlayer is not loaded.");
            }

            RequireImage(
                player.FileName,
                "DD22770D205DF6125A8BE8F391DC8B55B2E7AE0B7BAABCFCCDDC3945A923EEB6");
            // Each internal call is resolved by name through IL2CPP and must also equal the player
            // module base plus a fixed offset. Resolve throws on any mismatch.
            Create = Resolve<CreateProvider>("InternalCreateSampleProvider", 0x1E9700, player);
            Remove = Resolve<RemoveProvider>("InternalRemove", 0x1E9710, player);
            GetFormat = Resolve<FormatInfo>("InternalGetFormatInfo", 0x1E9720, player);
            GetScriptingPtr = Resolve<GetScriptingPointer>("InternalGetScriptingPtr", 0x1E9820, player);
            SetScriptingPtr = Resolve<SetScriptingPointer>("InternalSetScriptingPtr", 0x1E9930, player);
            IsValid = Resolve<IsValidProvider>("InternalIsValid", 0x1E9A70, player);
            // This icall returns a function pointer rather than being the consume routine itself.
            // It is therefore called once here, and its result is checked against its own fixed
            // offset.
            var consumeFunctionPointer = Resolve<GetConsumeFunctionPointer>(
                "InternalGetConsumeSampleFramesNativeFunctionPtr",
                0x1EA750,
                player)();
            if (consumeFunctionPointer != player.BaseAddress + 0xB80920)
            {
                throw new NotSupportedException("The native audio consumption function does not match the inspected build.");
            }

            ConsumeFrames = Marshal.GetDelegateForFunctionPointer<ConsumeProvider>(consumeFunctionPointer);
            SetAvailableHandler = Resolve<SetProviderHandler>(
                "InternalSetSampleFramesAvailableNativeHandler",
                0x1EA1C0,
                player);
            ClearAvailableHandler = Resolve<ClearProviderHandler>(
                "InternalClearSampleFramesAvailableNativeHandler",
                0x1EA2C0,
                player);
            SetOverflowHandler = Resolve<SetProviderHandler>(
                "InternalSetSampleFramesOverflowNativeHandler",
                0x1EA3A0,
                player);
            ClearOverflowHandler = Resolve<ClearProviderHandler>(
                "InternalClearSampleFramesOverflowNativeHandler",
                0x1EA4A0,
                player);
            // Provider owners must be this class or a subclass. The class is initialized before
            // its methods are looked up.
            OwnerClass = IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "UnityEngine", "Object");
            if (OwnerClass == IntPtr.Zero)
            {
                throw new NotSupportedException("Native UnityEngine.Object is unavailable.");
            }

            InjectorHelpers.InitializeClass((Il2CppClass*)OwnerClass);
            // Resolves the static equality operator that takes two Objects and returns bool.
            ownerEquality = NativeJobBindings.Resolve(
                OwnerClass,
                "op_Equality",
                Il2CppClassPointerStore<bool>.NativeClassPtr,
                (OwnerClass, false),
                (OwnerClass, false));
            Metadata = new Metadata(OwnerClass);
        }

        /// <summary>
        /// Fails once the runtime stops reporting ready, a different runtime instance is current,
        /// or the current domain no longer matches the captured one. NativeThread calls this on
        /// every entry.
        /// </summary>
        internal void RequireActive()
        {
            if (!Runtime.NativeJobsReady
                || !ReferenceEquals(Il2CppInteropRuntime.Instance, Runtime)
                || Domain == IntPtr.Zero
                || IL2CPP.il2cpp_domain_get() != Domain)
            {
                throw new InvalidOperationException("The audio provider's native runtime or domain is no longer active.");
            }
        }

        /// <summary>
        /// Asks Unity's own op_Equality whether owner equals null, so the engine's overloaded
        /// comparison decides rather than a raw pointer check. A zero pointer counts as null
        /// without any call.
        /// </summary>
        internal unsafe bool OwnerIsNull(IntPtr owner)
        {
            if (owner == IntPtr.Zero)
            {
                return true;
            }

            // The two-argument array carries the owner and a null second operand, matching
            // op_Equality(Object, Object).
            var arguments = stackalloc void*[2];
            *arguments = owner.ToPointer();
            arguments[1] = null;
            var exception = IntPtr.Zero;
            var result = IL2CPP.il2cpp_runtime_invoke(ownerEquality, IntPtr.Zero, arguments, ref exception);
            // A managed exception thrown by the operator surfaces here, before the result is
            // inspected.
            Il2CppException.RaiseExceptionIfNecessary(exception);
            // The result must be a boxed bool; anything else is rejected rather than read.
            if (result == IntPtr.Zero
                || IL2CPP.il2cpp_object_get_class(result) != Il2CppClassPointerStore<bool>.NativeClassPtr)
            {
                throw new InvalidOperationException("Unity returned an invalid object-equality result.");
            }

            var storage = IL2CPP.il2cpp_object_unbox(result);
            if (storage == IntPtr.Zero)
            {
                throw new InvalidOperationException("Unity's object-equality result has no value storage.");
            }

            // A boxed bool stores one byte, and any non-zero value counts as true.
            return *(byte*)storage != 0;
        }

        /// <summary>
        /// Hashes the whole file with SHA-256 and compares the uppercase hex from
        /// Convert.ToHexString with the expected string exactly. An empty path throws first.
        /// </summary>
        private static void RequireImage(string path, string hash)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new NotSupportedException("A native audio dependency has no file identity.");
            }

            using var stream = File.OpenRead(path);
            using var sha = SHA256.Create();
            if (Convert.ToHexString(sha.ComputeHash(stream)) != hash)
            {
                throw new NotSupportedException("The native audio dependency does not match the inspected build.");
            }
        }

        /// <summary>
        /// Resolves an internal call by its full AudioSampleProvider name and accepts it only when
        /// the address equals the player module base plus rva. A zero pointer is refused as well.
        /// </summary>
        private static T Resolve<T>(string name, int rva, ProcessModule player) where T : Delegate
        {
            var pointer = IL2CPP.il2cpp_resolve_icall(
                "UnityEngine.Experimental.Audio.AudioSampleProvider::" + name);
            if (pointer == IntPtr.Zero || pointer != player.BaseAddress + rva)
            {
                throw new NotSupportedException("The native audio provider binding does not match " + name + ".");
            }

            return Marshal.GetDelegateForFunctionPointer<T>(pointer);
        }
    }

    /// <summary>
    /// A scoped attachment: disposing detaches only a thread that this instance attached, so uses
    /// on an already attached thread leave it attached.
    /// </summary>
    private readonly struct NativeThread : IDisposable
    {
        private readonly IntPtr owned;

        internal NativeThread(Binding current)
        {
            current.RequireActive();
            owned = IntPtr.Zero;
            // A thread that IL2CPP already knows is used as it is, and owned stays zero.
            if (IL2CPP.il2cpp_thread_current() != IntPtr.Zero)
            {
                return;
            }

            owned = IL2CPP.il2cpp_thread_attach(current.Domain);
            if (owned == IntPtr.Zero)
            {
                throw new InvalidOperationException("Could not attach the audio provider caller to IL2CPP.");
            }
        }

        public void Dispose()
        {
            if (owned != IntPtr.Zero)
            {
                IL2CPP.il2cpp_thread_detach(owned);
            }
        }
    }

    /// <summary>
    /// Sequential layout fixes the field offsets: Id at 0, TrackIndex at 4, ChannelCount at 6,
    /// SampleRate at 8, and Owner at 16 on x64 after padding to pointer alignment, 24 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct State
    {
        internal uint Id;
        internal ushort TrackIndex;
        internal ushort ChannelCount;
        internal uint SampleRate;
        internal IntPtr Owner;
    }

    private sealed partial class Metadata : IDisposable
    {
        private const int StateOffset = 32;
        /// <summary>
        /// Key into InjectorHelpers.s_InjectedClasses; zero means there is nothing to unregister on
        /// Dispose.
        /// </summary>
        private long token;
        private bool retained;
        private bool disposed;
        internal IntPtr Class { get; private set; }
        /// <summary>
        /// Native blocks owned by this instance, which Dispose frees in reverse order.
        /// </summary>
        private readonly List<IntPtr> allocations = [];

        /// <summary>
        /// Rejects a zero pointer or any object whose class is not Class, then returns the address
        /// StateOffset bytes in. For an object at 0x1000, the State starts at 0x1020.
        /// </summary>
        internal unsafe State* GetState(IntPtr pointer)
        {
            if (pointer == IntPtr.Zero || IL2CPP.il2cpp_object_get_class(pointer) != Class)
            {
                throw new NotSupportedException("The audio provider does not use this runtime's native shared state.");
            }

            return (State*)(pointer + StateOffset);
        }

        /// <summary>
        /// Scans the parent's vtable for a slot whose method is named Finalize. Empty slots are
        /// skipped, and a slot without method metadata throws.
        /// </summary>
        private static unsafe ushort FindFinalizerSlot(Il2CppInterop.Runtime.Runtime.VersionSpecific.Class.INativeClassStruct parent)
        {
            var table = (Il2CppInterop.Runtime.Runtime.VirtualInvokeData*)parent.VTable;
            // ushort.MaxValue serves as the not-found marker.
            var found = ushort.MaxValue;
            for (ushort i = 0; i < parent.VtableCount; i++)
            {
                var slot = table[i].method;
                if ((IntPtr)slot == IntPtr.Zero)
                {
                    continue;
                }

                var method = UnityVersionHandler.Wrap(slot)
                    ?? throw new NotSupportedException("A native audio virtual method has no metadata.");
                if (Marshal.PtrToStringUTF8(method.Name) is not "Finalize")
                {
                    continue;
                }

                var returnType = UnityVersionHandler.Wrap(method.ReturnType);
                // A second Finalize, or one with parameters, one that is static, or one returning
                // anything but plain void, throws rather than having a slot picked.
                if (found != ushort.MaxValue || method.ParametersCount != 0
                    || (method.Flags & Il2CppMethodFlags.METHOD_ATTRIBUTE_STATIC) != 0
                    || returnType == null || returnType.ByRef || returnType.Type != Il2CppTypeEnum.IL2CPP_TYPE_VOID)
                {
                    throw new NotSupportedException("The native audio finalizer slot is incompatible.");
                }

                found = i;
            }

            if (found == ushort.MaxValue)
            {
                throw new NotSupportedException("The native audio finalizer slot is unavailable.");
            }

            return found;
        }

        internal void Retain()
        {
            retained = true;
        }

        /// <summary>
        /// Returns at once when retained or already disposed, so repeated calls do nothing.
        /// Otherwise the class is unregistered, Class is cleared so GetState stops matching
        /// objects, and the blocks are freed.
        /// </summary>
        public void Dispose()
        {
            if (retained || disposed)
            {
                return;
            }

            disposed = true;
            if (token != 0)
            {
                InjectorHelpers.s_InjectedClasses.TryRemove(token, out _);
            }

            Class = IntPtr.Zero;
            for (var index = allocations.Count - 1; index >= 0; index--)
            {
                Marshal.FreeHGlobal(allocations[index]);
            }

            allocations.Clear();
        }

        /// <summary>
        /// If adding to the list throws, the block is freed at once, so it is neither leaked nor
        /// freed a second time later.
        /// </summary>
        private void Track(IntPtr pointer)
        {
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

        /// <summary>
        /// Each allocation is tracked before it is zeroed, so the list owns a block from the moment
        /// it exists.
        /// </summary>
        private unsafe IntPtr Allocate(int size)
        {
            var pointer = Marshal.AllocHGlobal(size);
            Track(pointer);
            new Span<byte>(pointer.ToPointer(), size).Clear();
            return pointer;
        }

        /// <summary>
        /// Allocate zero-fills, so the extra byte left after copying is the NUL terminator: "abc"
        /// takes four bytes ending in zero.
        /// </summary>
        private IntPtr String(string value)
        {
            var encoded = System.Text.Encoding.UTF8.GetBytes(value);
            var pointer = Allocate(encoded.Length + 1);
            Marshal.Copy(encoded, 0, pointer, encoded.Length);
            return pointer;
        }
    }

    /// <summary>
    /// Matches the native finalizer shape: the object being finalized and its method.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void Finalizer(IntPtr instance, IntPtr method);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void FinalizerInvoker(
        IntPtr methodPointer,
        IntPtr method,
        IntPtr instance,
        IntPtr arguments,
        IntPtr result);
    /// <summary>
    /// Cdecl signatures for the resolved internal calls, each addressing a provider by its uint id.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate uint CreateProvider(ushort channels, uint rate);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void RemoveProvider(uint id);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void FormatInfo(uint id, out ushort channels, out uint rate);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr GetScriptingPointer(uint id);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void SetScriptingPointer(uint id, IntPtr pointer);
    /// <summary>
    /// The native result is a single byte, marshalled as bool.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private delegate bool IsValidProvider(uint id);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr GetConsumeFunctionPointer();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate uint ConsumeProvider(uint id, IntPtr samples, uint frames);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void SetProviderHandler(uint id, IntPtr handler, IntPtr userData);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void ClearProviderHandler(uint id);

    /// <summary>
    /// Works out once per delegate type whether it fits the native handler shape and caches the
    /// answer in a static field.
    /// </summary>
    private static class HandlerContract<THandler> where THandler : Delegate
    {
        internal static readonly bool IsValid = Matches();

        private static bool Matches()
        {
            var type = typeof(THandler);
            var invoke = type.GetMethod("Invoke", BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
            // Requires a plain, non-generic delegate declared Cdecl through
            // UnmanagedFunctionPointer. It must return void, must not be varargs, and must have no
            // MarshalAs on the return.
            if (type.BaseType != typeof(MulticastDelegate)
                || type.IsGenericType
                || invoke is null
                || type.GetCustomAttribute<UnmanagedFunctionPointerAttribute>()?.CallingConvention != CallingConvention.Cdecl
                || invoke.ReturnType != typeof(void)
                || (invoke.CallingConvention & CallingConventions.VarArgs) != 0
                || invoke.ReturnParameter.IsDefined(typeof(MarshalAsAttribute), false))
            {
                return false;
            }

            // The parameters must be exactly IntPtr, uint, uint with no MarshalAs, so only default
            // blittable marshalling applies.
            var parameters = invoke.GetParameters();
            return parameters.Length == 3
                && parameters[0].ParameterType == typeof(IntPtr)
                && parameters[1].ParameterType == typeof(uint)
                && parameters[2].ParameterType == typeof(uint)
                && !parameters[0].IsDefined(typeof(MarshalAsAttribute), false)
                && !parameters[1].IsDefined(typeof(MarshalAsAttribute), false)
                && !parameters[2].IsDefined(typeof(MarshalAsAttribute), false);
        }
    }
}

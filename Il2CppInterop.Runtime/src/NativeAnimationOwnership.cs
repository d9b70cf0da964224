/*
 * Tracks animation nodes that Unity creates for registered native jobs, so that each node keeps a
 * runtime job reference until Unity's own destructor for that node has finished. Prepare retains
 * the runtime and issues a token before the native call. Entry.ObserveCreate binds the new node to
 * that token, and ConfirmResult and Dispose close the call, releasing the reference if no node
 * appeared. A detour on the player's destructor, installed by the lazily built Hook, reports Begin
 * and End so that ownership is dropped only after destruction completes. Nodes, Owners, pending
 * and the token counter are shared state guarded by Gate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using Il2CppInterop.Runtime.Startup;

namespace Il2CppInterop.Runtime.Injection;

// Retains jobs accepted by Unity's native animation-lifetime interlock.
internal static class NativeAnimationOwnership
{
    /// <summary>
    /// Guards Nodes, Owners, pending, nextToken and every Entry's Destroying flag.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Maps a node address to the entry that owns it; an entry is added only after ObserveCreate
    /// has validated its node.
    /// </summary>
    private static readonly Dictionary<nint, Entry> Nodes = new();
    /// <summary>
    /// Maps a token to its entry from Prepare until End reports completed destruction, or until
    /// Dispose finds that nothing was observed.
    /// </summary>
    private static readonly Dictionary<nint, Entry> Owners = new();
    /// <summary>
    /// Only the first failure is kept here; later failures still reach the affected entry's
    /// registration.
    /// </summary>
    private static Exception? firstException;
    private static IDetour? failedHook;
    private static long nextToken;
    /// <summary>
    /// Entries prepared but not yet disposed, counted so that Prepare can reserve a Nodes slot for
    /// each of them.
    /// </summary>
    private static int pending;
    private static readonly Lazy<Hook> Lifecycle = new(() => new Hook());
    /// <summary>
    /// Holding these delegates in static fields keeps the function pointers given to native code
    /// valid, because a collected delegate would leave native code calling a freed thunk.
    /// </summary>
    private static readonly BeginDestroy BeginCallback = Begin;
    private static readonly EndDestroy EndCallback = End;

    internal static int OwnerCount
    {
        // Includes observed entries that are still waiting for End.
        get { lock (Gate) return Owners.Count; }
    }

    /// <summary>
    /// Volatile read pairs with the CompareExchange in RecordFailure.
    /// </summary>
    internal static Exception? FirstException => Volatile.Read(ref firstException);

    /// <summary>
    /// Requires the same runtime and domain that the Hook captured. The job is retained before the
    /// lock, and the catch releases it if capacity, token overflow or a duplicate key throws.
    /// </summary>
    internal static Entry Prepare(NativeJobRegistration registration, nint handleAddress)
    {
        Hook lifecycle = Lifecycle.Value;
        Il2CppInteropRuntime current = registration.Runtime;
        if (!ReferenceEquals(lifecycle.Runtime, current)
            || IL2CPP.il2cpp_domain_get() != lifecycle.Domain)
            throw new NotSupportedException(
                "Animation lifetime observation cannot survive runtime or domain replacement.");

        var entry = new Entry(registration, handleAddress);
        current.RetainNativeJob();
        try
        {
            lock (Gate)
            {
                // With 3 nodes and 2 pending entries this reserves room for 6, so the insert in
                // ObserveCreate should not need to grow the dictionary.
                Nodes.EnsureCapacity(checked(Nodes.Count + pending + 1));
                // Tokens start at 1, which keeps zero free as Begin's "not owned here" result.
                entry.Token = new nint(nextToken = checked(nextToken + 1));
                Owners.Add(entry.Token, entry);
                pending++;
            }
            return entry;
        }
        catch
        {
            current.ReleaseNativeJob();
            throw;
        }
    }

    /// <summary>
    /// Called from native code before the original destructor. It returns the entry's token, which
    /// End later looks up in Owners. Exceptions must not escape into native frames, so they are
    /// recorded and zero is returned.
    /// </summary>
    private static nint Begin(nint node)
    {
        try
        {
            lock (Gate)
            {
                if (!Nodes.TryGetValue(node, out Entry? entry) || entry.Destroying)
                    return nint.Zero;
                // Destroying blocks a second Begin for the same node and lets ObserveCreate
                // replace this node's mapping.
                entry.Destroying = true;
                return entry.Token;
            }
        }
        catch (Exception error)
        {
            RecordFailure(error);
            return nint.Zero;
        }
    }

    /// <summary>
    /// A nonzero completed value drops the entry from both maps and releases the runtime. Zero only
    /// clears Destroying, so the entry and its reference stay retained and a failure is recorded.
    /// </summary>
    private static void End(nint token, int completed)
    {
        Entry? entry = null;
        try
        {
            lock (Gate)
            {
                if (!Owners.TryGetValue(token, out entry) || !entry.Destroying)
                    return;
                entry.Destroying = false;
                if (completed != 0)
                {
                    // The node mapping is removed only if it still points at this entry, because
                    // ObserveCreate may have remapped the address while this entry was destroying.
                    if (Nodes.TryGetValue(entry.Node, out Entry? current)
                        && ReferenceEquals(current, entry))
                        Nodes.Remove(entry.Node);
                    Owners.Remove(token);
                }
            }
            // The release runs after the lock is left, so ReleaseNativeJob never runs while Gate
            // is held.
            if (completed != 0) entry.Registration.Runtime.ReleaseNativeJob();
            else
                RecordFailure(
                    new InvalidOperationException(
                        "Unity's animation node destructor failed; its runtime ownership was retained."),
                    entry);
        }
        catch (Exception error)
        {
            RecordFailure(error, entry);
        }
    }

    /// <summary>
    /// Swallows its own errors because it runs inside native callbacks and catch blocks, where a
    /// new exception would escape.
    /// </summary>
    private static void RecordFailure(Exception error, Entry? entry = null)
    {
        try
        {
            Interlocked.CompareExchange(ref firstException, error, null);
            entry?.Registration.RecordFailure(error);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Tracks one native creation call from Prepare through ConfirmResult and Dispose. After a node
    /// is observed, it waits for End.
    /// </summary>
    internal sealed class Entry : IDisposable
    {
        internal readonly NativeJobRegistration Registration;
        internal nint Token;
        internal nint Node;
        internal bool Destroying;
        /// <summary>
        /// Snapshot of the handle before the call, compared later to detect whether Unity wrote a
        /// new one.
        /// </summary>
        private readonly Handle previous;
        private bool observed;
        private bool disposed;

        internal Entry(NativeJobRegistration registration, nint handleAddress)
        {
            Registration = registration;
            // handleAddress must point to a readable Handle, a pointer followed by a 32-bit
            // version.
            unsafe { previous = *(Handle*)handleAddress; }
        }

        internal void ObserveCreate(nint address)
        {
            Handle current;
            unsafe { current = *(Handle*)address; }
            // An unchanged pointer and version mean nothing was created, so observed stays false
            // and Dispose releases the reference.
            if (current.Pointer == previous.Pointer && current.Version == previous.Version)
                return;

            // Set before validation so that a rejected node still keeps its reference instead of
            // being released in Dispose.
            observed = true;
            try
            {
                // The version stored in the block must equal the handle version with its low bit
                // cleared; for example, handle version 7 expects 6.
                if (current.Pointer == nint.Zero
                    || Marshal.ReadInt32(current.Pointer + 32)
                        != (int)(current.Version & ~1u))
                    throw new InvalidOperationException(
                        "Unity returned an invalid new animation handle.");
                // The node pointer read here must point back to this registration's reflection
                // data and to an address inside itself, which checks the expected layout.
                Node = Marshal.ReadIntPtr(current.Pointer + 40);
                if (Node == nint.Zero
                    || Marshal.ReadIntPtr(Node + 176) != Registration.ReflectionData
                    || Marshal.ReadIntPtr(Node + 184) != Node + 312)
                    throw new InvalidOperationException(
                        "The created animation node differs from the matched native layout.");
                lock (Gate)
                {
                    // A mapping whose owner is already destroying may be overwritten; an active
                    // owner may not.
                    if (Nodes.TryGetValue(Node, out Entry? owner) && !owner.Destroying)
                        throw new InvalidOperationException(
                            "The native animation node already has an active owner.");
                    Nodes[Node] = this;
                }
            }
            catch (Exception error)
            {
                RecordFailure(error, this);
                throw;
            }
        }

        /// <summary>
        /// A call reported as created without a new handle is marked observed, so Dispose keeps the
        /// retained reference rather than releasing it.
        /// </summary>
        internal void ConfirmResult(bool created)
        {
            if (created && !observed)
            {
                observed = true;
                var error = new InvalidOperationException(
                    "Unity reported animation creation without a new native handle.");
                RecordFailure(error, this);
                throw error;
            }
        }

        /// <summary>
        /// Repeated calls do nothing. Observed entries stay in Owners until End releases them.
        /// </summary>
        public void Dispose()
        {
            bool release = false;
            lock (Gate)
            {
                if (disposed) return;
                disposed = true;
                pending--;
                if (!observed)
                {
                    Owners.Remove(Token);
                    release = true;
                }
            }
            // Unobserved means Unity did not create an animation from our prefix.
            if (release) Registration.Runtime.ReleaseNativeJob();
        }
    }

    /// <summary>
    /// Checks the platform, version and exact player build, then redirects the player's destructor
    /// to a native forwarder that calls Begin and End.
    /// </summary>
    private sealed class Hook
    {
        internal readonly Il2CppInteropRuntime Runtime;
        internal readonly nint Domain;
        private readonly IDetour detour;
        private const string PlayerHash =
            "DD22770D205DF6125A8BE8F391DC8B55B2E7AE0B7BAABCFCCDDC3945A923EEB6";

        internal Hook()
        {
            // Captured so that Prepare can refuse a later runtime or domain.
            Runtime = Il2CppInteropRuntime.Instance;
            Domain = IL2CPP.il2cpp_domain_get();
            if (!OperatingSystem.IsWindows()
                || RuntimeInformation.ProcessArchitecture != Architecture.X64
                || Runtime.UnityVersion != new Version(2022, 2, 16)
                || Domain == nint.Zero)
                throw new PlatformNotSupportedException(
                    "Animation lifetime observation requires the matched Windows x64 player.");

            using Process process = Process.GetCurrentProcess();
            using ProcessModule? module = process.Modules.Cast<ProcessModule>()
                .SingleOrDefault(module => string.Equals(
                    module.ModuleName, "UnityPlayer.dll",
                    StringComparison.OrdinalIgnoreCase));
            if (module is null)
                throw new NotSupportedException("UnityPlayer is not loaded.");
            string path = module.FileName;
            if (string.IsNullOrEmpty(path))
                throw new NotSupportedException("UnityPlayer has no file identity.");
            // The file on disk must match a fixed hash, so the fixed offset below is applied only
            // to that exact build.
            using (var file = File.OpenRead(path))
            using (var sha = SHA256.Create())
                if (Convert.ToHexString(sha.ComputeHash(file)) != PlayerHash)
                    throw new NotSupportedException(
                        "UnityPlayer does not match the animation lifetime adapter.");

            // The bytes at this fixed offset are compared with the expected entry before anything
            // is patched.
            nint destructor = module.BaseAddress + 11463728;
            byte[] expected = [0x48, 0x89, 0x5C, 0x24, 0x08, 0x57, 0x48, 0x83,
                0xEC, 0x20, 0x48, 0x8B, 0xD9, 0x8B, 0xFA];
            var current = new byte[expected.Length];
            Marshal.Copy(destructor, current, 0, current.Length);
            if (!current.AsSpan().SequenceEqual(expected))
                throw new NotSupportedException(
                    "The animation destructor is already changed or does not match its inspected entry.");
            // ABI 1 is requested; a zero pointer means the native side lacks this lifecycle
            // support.
            nint originalAddress = Marshal.GetDelegateForFunctionPointer<GetDestructor>(
                NativeAnimationCall.GetNativeExport(
                    "Il2CppInterop_GetAnimationDestructor"))(1u);
            if (originalAddress == nint.Zero)
                throw new NotSupportedException(
                    "The native animation lifecycle ABI is unavailable.");
            var original = Marshal.GetDelegateForFunctionPointer<Destructor>(originalAddress);
            detour = Runtime.DetourProvider.Create(destructor, original);
            bool success = false;
            try
            {
                // Only a direct pointer prevents another runtime's hop.
                if (detour.Detour != originalAddress)
                    throw new NotSupportedException(
                        "The detour provider inserted a managed frame in the native destruction path.");
                // The trampoline is generated first so that its address can be handed to native
                // code as the original destructor.
                detour.GenerateTrampoline<Destructor>();
                var exchange = Marshal.GetDelegateForFunctionPointer<Configure>(
                    NativeAnimationCall.GetNativeExport(
                        "Il2CppInterop_ConfigureAnimationLifecycle"));
                // Registers the trampoline and both callbacks under ABI 1; any result other than 1
                // aborts the hook.
                if (exchange(1u,
                    detour.OriginalTrampoline,
                    Marshal.GetFunctionPointerForDelegate(NativeAnimationOwnership.BeginCallback),
                    Marshal.GetFunctionPointerForDelegate(NativeAnimationOwnership.EndCallback))
                    != 1)
                    throw new NotSupportedException(
                        "Native animation lifetime forwarding could not be configured.");
                success = true;
                // Applied last, so the destructor is redirected only after native forwarding is
                // configured.
                detour.Apply();
            }
            catch
            {
                // The native table may retain this incomplete detour.
                if (success) failedHook = detour;
                else detour.Dispose();
                throw;
            }
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint BeginDestroy(nint node);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Configure(uint abi, nint original, nint begin, nint end);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint Destructor(nint node, uint flags);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void EndDestroy(nint token, int completed);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint GetDestructor(uint abi);

    /// <summary>
    /// Read through raw pointer casts, so its field order and sizes must match native memory.
    /// </summary>
    private struct Handle
    {
        internal nint Pointer;
        internal uint Version;
    }
}

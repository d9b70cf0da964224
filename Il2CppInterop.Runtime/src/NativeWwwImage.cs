/*
 * Builds a native IL2CPP image record and assembly record for the WWW module in unmanaged memory,
 * then hands them to a native export that appends the assembly to the domain's assembly list. The
 * constructor allocates the two records and links them to each other, and it records every
 * allocation so that Dispose can free them from last to first. Callers must call Retain before
 * Publish. Once the object is retained, Dispose frees nothing, so the records stay valid after
 * publication. Before it calls the export, Publish checks that the module is absent, that the
 * early window still holds, that the native list has the expected shape, and that two native code
 * ranges hash to known values.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Assembly;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Image;

namespace Il2CppInterop.Runtime.Injection;

internal sealed class NativeWwwImage : IDisposable
{
    internal const string ModuleName = "UnityEngine.UnityWebRequestWWWModule.dll";
    internal const string AssemblyName = "UnityEngine.UnityWebRequestWWWModule";

    /// <summary>
    /// Holds every unmanaged block this object owns, in the order it was allocated.
    /// </summary>
    private readonly List<nint> allocations = [];
    /// <summary>
    /// Setting retained makes Dispose do nothing, and setting disposed blocks both Retain and
    /// Publish.
    /// </summary>
    private bool retained, disposed;

    internal nint Image { get; private set; }
    internal nint Assembly { get; private set; }

    /// <summary>
    /// The image and assembly records of the WWW module, which the native side appends to the
    /// domain's assembly list on Publish. Both names must agree, as owned name lookups require.
    /// </summary>
    internal unsafe NativeWwwImage()
    {
        // The pointer casts below assume exactly these two struct layouts, so any other handler is
        // refused before anything is allocated.
        if (UnityVersionHandler.imageStructHandler is not NativeImageStructHandler_27_0 ||
            UnityVersionHandler.assemblyStructHandler is not NativeAssemblyStructHandler_24_2)
            throw new NotSupportedException("The WWW image requires the inspected native image and assembly layouts.");
        try
        {
            var image = (NativeImageStructHandler_27_0.Il2CppImage_27_0*)Marshal.AllocHGlobal(
                sizeof(NativeImageStructHandler_27_0.Il2CppImage_27_0));
            // The block is tracked before it is zeroed, so a failure later in the constructor
            // still frees it through Dispose.
            Track((nint)image);
            *image = default;
            var assembly = (NativeAssemblyStructHandler_24_2.Il2CppAssembly_24_2*)Marshal.AllocHGlobal(
                sizeof(NativeAssemblyStructHandler_24_2.Il2CppAssembly_24_2));
            Track((nint)assembly);
            *assembly = default;
            image->name = String(ModuleName);
            image->nameNoExt = String(AssemblyName);
            image->assembly = (Il2CppAssembly*)assembly;
            assembly->image = (Il2CppImage*)image;
            assembly->referencedAssemblyStart = -1;
            // This reuses the nameNoExt buffer instead of copying it, so the assembly name and the
            // image name can never differ.
            assembly->aname.name = image->nameNoExt;
            assembly->aname.culture = String("");
            Image = (nint)image;
            Assembly = (nint)assembly;
        }
        catch
        {
            // This frees whatever was tracked so far. It runs because retained is still false at
            // this point.
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// The export takes an ABI number (1 is passed here), the request by reference together with
    /// its byte size, and an out stage value that is reported when publication fails.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint PublishAssembly(uint abi, ref Request request,
        uint size, out uint failureStage);

    /// <summary>
    /// Sequential layout keeps the field order the native side reads. Changing the fields also
    /// changes the size that is passed with the request.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Request
    {
        internal nint Vector, Begin, End, Capacity, Entries;
        internal nuint Count; internal nint Assembly, Mutex, Lock, Unlock;
        internal nint Window, Domain, GetDomain, GetThread, MonoManagerSlot, CallbackSlot;
    }

    private static unsafe void RequireAbsent()
    {
        // A domain and an attached current thread are required before the runtime lookups below
        // are used.
        nint domain = IL2CPP.il2cpp_domain_get();
        if (domain == IntPtr.Zero || IL2CPP.il2cpp_thread_current() == IntPtr.Zero)
            throw new InvalidOperationException("WWW image preparation requires an attached native domain.");
        fixed (byte* name = Encoding.UTF8.GetBytes(AssemblyName + '\0'))
        fixed (byte* file = Encoding.UTF8.GetBytes(ModuleName + '\0'))
        {
            // The image name and both spellings of the assembly name (plain and .dll) are checked.
            // Any match means publishing would add a duplicate entry.
            if (IL2CPP.GetIl2CppImage(ModuleName) != IntPtr.Zero ||
                IL2CPP.il2cpp_domain_assembly_open(domain, (nint)name) != IntPtr.Zero ||
                IL2CPP.il2cpp_domain_assembly_open(domain, (nint)file) != IntPtr.Zero)
                throw new InvalidOperationException("The WWW image is already present in the native domain.");
        }
    }

    internal void Retain()
    {
        if (disposed) throw new ObjectDisposedException(nameof(NativeWwwImage));
        retained = true;
    }

    internal unsafe void Publish(nint query, nint player, nint domain)
    {
        if (!retained || disposed)
            throw new InvalidOperationException("The WWW image must be retained before publication.");
        RequireAbsent();
        var queryWindow = NativeTypePublication.GetWindow(query);
        NativeTypePublication.RequireEarlyWindow(queryWindow, player);
        nint moduleBase = InjectorHelpers.Il2CppModule.BaseAddress;
        var mutable = (nint*)(moduleBase + 0x5B3DF68);
        // The list is read as three pointers: begin, end and capacity.
        nint originalBegin = mutable[0], originalEnd = mutable[1], originalCapacity = mutable[2];
        // Only a list of exactly 210 entries with room for one more is accepted. On 64-bit, end
        // minus begin must be 1680 bytes and capacity minus end must be 8 bytes.
        if (originalBegin == IntPtr.Zero ||
            (originalEnd.ToInt64() - originalBegin.ToInt64()) != 210 * IntPtr.Size ||
            (originalCapacity.ToInt64() - originalEnd.ToInt64()) != IntPtr.Size)
            throw new NotSupportedException("The native assembly list no longer has its inspected single spare slot.");

        // This snapshot of the current entries is handed to the native side through Entries.
        var original = new nint[210];
        Marshal.Copy(originalBegin, original, 0, original.Length);
        var publish = Marshal.GetDelegateForFunctionPointer<PublishAssembly>(
            NativeAnimationCall.GetNativeExport("Il2CppInterop_PublishWwwAssembly"));

        // Each address is used only after the bytes at it hash to the expected value, so any other
        // module build is rejected.
        nint entryAddress = RequireEntry(0x4B9B20, 90,
            "D69108ED0A88ABCA8C2923321EC27A363A99E9DB37F0F4A26421FAF236FD8CB6");
        nint unlockAddress = RequireEntry(0x4B9D40, 52,
            "FAFB8E7B8AB9DCBE06EC8144FCC9A3DC4111D1BE3460250C58D42E729AC7A645");
        var request = new Request
        {
            Vector = (nint)mutable, Begin = originalBegin, End = originalEnd, Capacity = originalCapacity,
            Count = (nuint)original.Length, Assembly = Assembly,
            Mutex = moduleBase + 0x5B3B2F0, Lock = entryAddress,
            Unlock = unlockAddress, Window = query, Domain = domain,
            GetDomain = InjectorHelpers.GetIl2CppExport("il2cpp_domain_get"),
            GetThread = InjectorHelpers.GetIl2CppExport("il2cpp_thread_current"),
            MonoManagerSlot = player + 0x1C1C7C8, CallbackSlot = player + 0x1C884A0,
        };

        var publication = new IL2CPP.ImagePublication(ModuleName, Image);
        try
        {
            // The window is checked again just before the native call, because the earlier steps
            // may have taken time.
            NativeTypePublication.RequireEarlyWindow(queryWindow, player);
            // The array stays pinned only for the duration of the call.
            fixed (nint* entries = original)
            {
                request.Entries = (nint)entries;
                var status = publish(1, ref request, (uint)sizeof(Request), out var stage);
                // Status 1 and status 3 both register the image on the managed side. Only status 1
                // counts as success, so status 3 registers the image and still throws.
                if (status is 1 or 3) publication.Publish();
                if (status != 1) throw new InvalidOperationException(
                    $"Native WWW assembly publication failed with status {status} at stage {stage}.");
            }
        }
        finally { publication?.Dispose(); }
    }

    private static nint RequireEntry(int rva, int length, string expected)
    {
        nint address = InjectorHelpers.Il2CppModule.BaseAddress + rva;
        var bytes = new byte[length];
        Marshal.Copy(address, bytes, 0, bytes.Length);
        // Convert.ToHexString returns uppercase hex, so the expected strings must be uppercase
        // too.
        if (Convert.ToHexString(SHA256.HashData(bytes)) != expected)
            throw new NotSupportedException("The native WWW assembly publication entry differs from the inspected implementation.");
        return address;
    }

    private void Track(nint pointer)
    {
        // If adding to the list fails, nothing would own the block, so it is freed here before the
        // exception is rethrown.
        try { allocations.Add(pointer); }
        catch { Marshal.FreeHGlobal(pointer); throw; }
    }

    private nint String(string value)
    {
        var text = Encoding.UTF8.GetBytes(value);
        // The extra byte holds the terminating zero. The checked context turns an overflow into an
        // exception before any allocation happens.
        nint pointer = Marshal.AllocHGlobal(checked(text.Length + 1));
        Track(pointer); Marshal.Copy(text, 0, pointer, text.Length);
        Marshal.WriteByte(pointer, text.Length, 0);
        return pointer;
    }

    public void Dispose()
    {
        // A retained object keeps its memory for good, and repeated calls do nothing.
        if (disposed || retained) return;
        disposed = true;
        Image = Assembly = IntPtr.Zero;
        // Blocks are freed in reverse order of allocation.
        for (int i = allocations.Count - 1; i >= 0; i--) Marshal.FreeHGlobal(allocations[i]);
        allocations.Clear();
    }
}

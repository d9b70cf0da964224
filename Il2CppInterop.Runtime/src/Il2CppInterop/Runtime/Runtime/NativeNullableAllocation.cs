/*
 * Binds managed delegates to native allocation routines inside the loaded game assembly. It does
 * so only after checking the platform, the Unity version, two class-struct offsets, the module's
 * SHA-256 and the opening bytes of two entry points. The binding is created once, lazily, and
 * shared. Per-class `Layout` objects are cached by native class pointer. `Allocate` creates and
 * caches a `Layout` on first use of a class. `TryAllocate` only reuses a cached one, so it fails
 * for any class that has not yet passed through `Allocate`.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.Startup;
using Microsoft.Extensions.Logging;

namespace Il2CppInterop.Runtime.Runtime;

internal static partial class NativeNullableAllocation
{
    /// <summary>
    /// Entries are only ever added by `GetOrAdd` in `Allocate`. Under contention the factory may
    /// run more than once for the same key, but only one `Layout` is stored and returned.
    /// </summary>
    private static readonly ConcurrentDictionary<nint, Layout> Layouts = new();
    /// <summary>
    /// With the default `Lazy` mode the `Binding` constructor runs once across threads. If it
    /// throws, that same exception is rethrown on every later access.
    /// </summary>
    private static readonly Lazy<Binding> Shared = new(() => new Binding());

    /// <summary>
    /// All three delegates use Cdecl so the marshalled calls match the native entry points they are
    /// bound to.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint RawAllocate(nuint size, int kind);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint TypedAllocate(nuint size, nint klass);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void ProfileAllocation(nint value, nint klass);

    private sealed class Binding
    {
        private readonly Il2CppInteropRuntime runtime;
        private readonly nint domain;

        internal readonly RawAllocate Raw;
        internal readonly TypedAllocate Typed;
        internal readonly ProfileAllocation Profile;
        internal readonly nint ObjectCount;
        internal readonly nint ProfilerFlags;

        /// <summary>
        /// The checks run in order: platform and version first, then the file hash, then the entry
        /// bytes. Any mismatch throws before a native address is turned into a delegate.
        /// </summary>
        internal Binding()
        {
            runtime = Il2CppInteropRuntime.Instance;
            domain = IL2CPP.il2cpp_domain_get();
            if (!OperatingSystem.IsWindows()
                || RuntimeInformation.ProcessArchitecture != Architecture.X64
                || runtime.UnityVersion != new Version(2022, 2, 16)
                || domain == nint.Zero
                || Marshal.OffsetOf<VersionSpecific.Class.NativeClassStructHandler_29_1.Il2CppClass_29_1>("instance_size").ToInt32() != 248
                || Marshal.OffsetOf<VersionSpecific.Class.NativeClassStructHandler_29_1.Il2CppClass_29_1>("_bitfield0").ToInt32() != 309)
                throw new PlatformNotSupportedException("Exact nullable storage requires the inspected Windows x64 Unity 2022.2.16 runtime.");

            var module = InjectorHelpers.Il2CppModule;
            if (string.IsNullOrEmpty(module.FileName))
                throw new NotSupportedException("GameAssembly has no file identity.");
            using (var stream = File.OpenRead(module.FileName))
            using (var sha = SHA256.Create())
            {
                if (Convert.ToHexString(sha.ComputeHash(stream)) != "9BEED2673A205A07F9CB00A6911CA7B3372F74F98F8AA05D90A021423980AA9B")
                    throw new NotSupportedException("GameAssembly does not match the nullable storage allocator.");
            }

            // Reads as many bytes at module base plus `rva` as the expected hex string decodes to.
            // It returns that address only when every byte matches, and throws otherwise.
            nint Expect(int rva, string expected)
            {
                var address = module.BaseAddress + rva;
                var bytes = Convert.FromHexString(expected);
                unsafe
                {
                    if (!new ReadOnlySpan<byte>((void*)address, bytes.Length).SequenceEqual(bytes))
                        throw new NotSupportedException("A native allocation entry differs from its inspected implementation.");
                }
                return address;
            }
            Raw = Marshal.GetDelegateForFunctionPointer<RawAllocate>(Expect(0x49d290, "48895C24084889742410574883EC20"));
            Typed = Marshal.GetDelegateForFunctionPointer<TypedAllocate>(Expect(0x4c67c0, "48895C24105556574881ECD0060000"));
            Profile = Marshal.GetDelegateForFunctionPointer<ProfileAllocation>(module.BaseAddress + 0x531b20);
            // `ObjectCount` and `ProfilerFlags` are only computed addresses here; this constructor
            // never reads or writes through them.
            ObjectCount = module.BaseAddress + 0x5b3e980;
            ProfilerFlags = module.BaseAddress + 0x5b3dc40;
        }

        /// <summary>
        /// A binding captured for one runtime instance or one domain is refused once either has
        /// been replaced, because its cached addresses and delegates belong to the earlier one.
        /// </summary>
        internal void RequireCurrent()
        {
            if (!ReferenceEquals(runtime, Il2CppInteropRuntime.Instance) || IL2CPP.il2cpp_domain_get() != domain)
                throw new NotSupportedException("Nullable storage allocation cannot survive native runtime or domain replacement.");
        }
    }

    private sealed partial class Layout
    {
        private readonly Binding binding;
        private readonly nint klass;
        private readonly int size;
        private readonly bool references;
        private readonly bool typed;
    }

    internal static bool TryAllocate(nint klass, out nint value)
    {
        if (Layouts.TryGetValue(klass, out var layout))
        {
            value = layout.Allocate();
            return true;
        }
        value = nint.Zero;
        return false;
    }

    internal static nint Allocate(nint klass) => Layouts.GetOrAdd(klass, key => new Layout(key)).Allocate();
}

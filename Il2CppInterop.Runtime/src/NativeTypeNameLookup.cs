/*
 * Registers managed-prepared class sets with a native helper library so that IL2CPP name lookup,
 * image type enumeration and, for owned images, assembly loading can find them. Each entry point
 * first checks that the process, the GameAssembly file and the byte hashes of every hooked or
 * called routine match fixed expectations. Only then does it install native-to-native detours
 * through three lazily created bindings. The main constructor walks the declared classes into flat
 * name records, asks the native side for a batch handle, and attaches enumeration or
 * owned-assembly data to that batch. Publish then commits the batch, and Dispose releases it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Assembly;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.AssemblyName;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Image;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Type;
using Il2CppInterop.Runtime.Startup;
using Microsoft.Extensions.Logging;

namespace Il2CppInterop.Runtime.Injection;

internal sealed unsafe partial class NativeTypeNameLookup : IDisposable
{
    /// <summary>
    /// Passed by reference to the native configure call; its size must be 16 (two 8-byte pointers
    /// on x64). OriginalLookup is the trampoline back to the unhooked lookup routine, and
    /// EqualsIgnoreCase is the hash-verified comparison routine.
    /// </summary>
    private struct Configuration
    {
        internal nint OriginalLookup;
        internal nint EqualsIgnoreCase;
    }
    /// <summary>
    /// Six pointers, so the binding requires its size to be 48. OriginalLoadFrom is filled in only
    /// after the trampoline exists; the other five fields are hash-verified addresses inside
    /// GameAssembly.
    /// </summary>
    private struct AssemblyLookupConfiguration
    {
        internal nint OriginalLoadFrom;
        internal nint ReserveString;
        internal nint Utf16ToUtf8;
        internal nint BasenameNoExtension;
        internal nint DestroyString;
        internal nint AssemblyGetObject;
    }
    /// <summary>
    /// Eight pointers, so its size must be 64. The three Original fields come from detour
    /// trampolines, and the other five are export addresses that are checked against both an
    /// expected offset and a byte hash.
    /// </summary>
    private struct EnumerationConfiguration
    {
        internal nint OriginalCount;
        internal nint OriginalClass;
        internal nint OriginalGetTypes;
        internal nint ArrayNewSpecific;
        internal nint TypeGetObject;
        internal nint HandleNew;
        internal nint HandleFree;
        internal nint WriteBarrier;
    }
    /// <summary>
    /// One record per class for the enumeration hooks. The size must be 32 bytes: three pointers
    /// plus a uint plus 4 bytes of padding. Exported holds 1 or 0 as computed by IsExported.
    /// </summary>
    private struct EnumerationEntry
    {
        internal nint Image;
        internal nint Class;
        internal nint Type;
        internal uint Exported;
    }
    /// <summary>
    /// Must be 40 bytes on x64: three pointers, a uint padded to 8 bytes, then Names. Names points
    /// to NameCount pointers to UTF-8 strings, ordered outermost class first. All of them are
    /// CoTaskMem blocks that the constructor frees once it finishes.
    /// </summary>
    private struct NativeEntry
    {
        internal nint Image;
        internal nint Class;
        internal nint Namespace;
        internal uint NameCount;
        internal nint Names;
    }
    /// <summary>
    /// Lazy&lt;T&gt; in its default thread-safe mode caches a thrown exception, so a binding whose
    /// constructor failed is never retried; every later Value access rethrows the same exception.
    /// </summary>
    private static readonly Lazy<AssemblyLookupBinding> AssemblyLookupShared = new(static () => new());
    private static readonly Lazy<Binding> Shared = new(static () => new());
    private static readonly Lazy<EnumerationBinding> EnumerationShared = new(static () => new());
    /// <summary>
    /// Built on the first owned-image preparation and then reused for every later owned batch.
    /// </summary>
    private static readonly Lazy<nint> OwnedArrayClass = new(CreateOwnedArrayClass);

    /// <summary>
    /// Set only when the native side had already accepted a configuration before Apply threw. The
    /// binding stays referenced from here, and its native job is not released.
    /// </summary>
    private static AssemblyLookupBinding? failedAssemblyLookupBinding;
    private static Binding? failedBinding;
    /// <summary>
    /// Always the Shared binding. Publish, Dispose and the plain prepare call all go through it.
    /// </summary>
    private readonly NativeTypeNameLookup.Binding binding;
    /// <summary>
    /// Handle returned by a native prepare call. Zero means not yet prepared, rejected or already
    /// released; Publish and Dispose both test for this.
    /// </summary>
    private nint batch;
    private static EnumerationBinding? failedEnumerationBinding;
    /// <summary>
    /// Turned on only after a successful PrepareOwned. It is read and written through Volatile, so
    /// TryGetOwnedClass can skip the native call cheaply when no owned batch exists.
    /// </summary>
    private static bool ownedLookupRequired;

    /// <summary>
    /// Detours the native load-from routine so that the assemblies of owned images can be found by
    /// name. It is created lazily by the first AddOwnedAssembly.
    /// </summary>
    private sealed class AssemblyLookupBinding
    {
        private readonly IDetour hook;
        internal readonly AddOwnedAssemblyLookup Add;

        /// <summary>
        /// Checks context, layout sizes, the RuntimeAssembly class and the code bytes first. It
        /// then creates the hook, gives the native side the trampoline, and only after that applies
        /// the hook.
        /// </summary>
        internal AssemblyLookupBinding()
        {
            Shared.Value.RequireContext();
            if (sizeof(AssemblyLookupConfiguration) != 48 || sizeof(Il2CppObject) != 16)
            {
                throw new PlatformNotSupportedException(
                    "Owned assembly lookup requires the inspected Windows x64 layout.");
            }
            RequireReflectionAssemblyClass();
            // loadFromAddress is the hook target. The two following RequireEntry calls only verify
            // bytes, and their returned addresses are discarded.
            nint loadFromAddress = NativeTypeNameLookup.RequireEntry(
                0x4B54E0, 442,
                "8538DB7EED188C24E23C5564603D7480DCB767E6D6D766823916C3F28210F14B");
            NativeTypeNameLookup.RequireEntry(
                0x2017C70, 5, "08FF73C3C3D2F15C1FF2793521808C6816A225CF7D1936693324C592A49FEFAD");
            NativeTypeNameLookup.RequireEntry(
                0x2017C80, 12, "877D2585AAEC3C7153E9077655A62D0565CBF22FA5E6A7EDED0B161D9AE26D61");
            AssemblyLookupConfiguration configuration = new()
            {
                ReserveString = NativeTypeNameLookup.RequireEntry(
                    0x4AE310, 383, "F2716E8EFAD14513BF62914AD9209E978EE3939F5AEB75658D31A0041763DEDF"),
                Utf16ToUtf8 = NativeTypeNameLookup.RequireEntry(
                    0x54F9A0, 435, "52E7A9FAA5292BABC501F41EEF95406AFF27106666554F957692F779DA545BD8"),
                BasenameNoExtension = NativeTypeNameLookup.RequireEntry(
                    0x54F020, 329, "ACE6D9FD7AFE15CBADD426E8ADEA47AC79D1A2A6F4636654C8DA6E0B121E21D4"),
                DestroyString = NativeTypeNameLookup.RequireEntry(
                    0x4ADA30, 95, "DA5A80F9073F791F535EF98C649E8253F6281994B11CE1811776DC1042A2C962"),
                AssemblyGetObject = NativeTypeNameLookup.RequireEntry(
                    0x4C7E30, 201, "82E26F81E1927F52FA6FF54B624C0ADDA7545A45C7E71CF4E1F8D680CF3A8CFD"),
            };
            // Add is kept for AddOwnedAssembly; getEntry and configure are only needed during
            // construction.
            Add = Marshal.GetDelegateForFunctionPointer<AddOwnedAssemblyLookup>(
                NativeAnimationCall.GetNativeExport("Il2CppInterop_AddOwnedAssemblyLookup"));
            var getEntry = Marshal.GetDelegateForFunctionPointer<NativeTypeNameLookup.GetEntry>(
                NativeAnimationCall.GetNativeExport("Il2CppInterop_GetOwnedAssemblyLookupEntry"));
            var configure = Marshal.GetDelegateForFunctionPointer<ConfigureAssemblyLookup>(
                NativeAnimationCall.GetNativeExport("Il2CppInterop_ConfigureOwnedAssemblyLookup"));
            // getEntry(1) returns the native replacement for load-from; zero means the helper
            // library does not offer this ABI.
            nint loadFrom = getEntry(1);
            if (loadFrom == nint.Zero)
            {
                throw new NotSupportedException("The native owned assembly lookup ABI is unavailable.");
            }
            Il2CppInteropRuntime runtime = Il2CppInteropRuntime.Instance;
            // Every RetainNativeJob is balanced by ReleaseNativeJob only on the rollback path
            // below. A successfully applied hook keeps its job retained.
            runtime.RetainNativeJob();
            bool published = false;
            try
            {
                hook = runtime.DetourProvider.Create<NativeLoadFrom>(
                    loadFromAddress, Marshal.GetDelegateForFunctionPointer<NativeLoadFrom>(loadFrom));
                // The provider must point the detour straight at the native replacement. Any other
                // address would mean a managed thunk sits in the call path.
                if (hook.Detour != loadFrom)
                {
                    throw new NotSupportedException(
                        "Owned assembly loading must not introduce a managed callback frame.");
                }
                hook.GenerateTrampoline<NativeLoadFrom>();
                configuration.OriginalLoadFrom = hook.OriginalTrampoline;
                // Configuring happens before Apply, so the native replacement already knows
                // OriginalLoadFrom when the first redirected call arrives. A return value other
                // than 1 counts as rejection.
                if (configure(1, ref configuration,
                        (uint)sizeof(AssemblyLookupConfiguration)) != 1)
                {
                    throw new NotSupportedException(
                        "The native owned assembly lookup could not be configured.");
                }
                // The flag is raised before Apply. If Apply throws, the native side already holds
                // the trampoline, so the hook is kept alive rather than disposed.
                published = true;
                hook.Apply();
            }
            catch
            {
                if (published)
                {
                    failedAssemblyLookupBinding = this;
                }
                else
                {
                    try { hook?.Dispose(); }
                    finally { runtime.ReleaseNativeJob(); }
                }
                throw;
            }
        }

        /// <summary>
        /// Accepts only the corlib RuntimeAssembly class when it is identical to the pointer cached
        /// at a fixed GameAssembly offset, a second cached slot is non-null, and the class is
        /// neither injected, generic nor inflated.
        /// </summary>
        private static void RequireReflectionAssemblyClass()
        {
            nint gameAssembly = InjectorHelpers.Il2CppModule.BaseAddress;
            nint runtimeAssembly = IL2CPP.GetIl2CppClass(
                "mscorlib.dll", "System.Reflection", "RuntimeAssembly");
            if (runtimeAssembly == nint.Zero ||
                runtimeAssembly != Marshal.ReadIntPtr(gameAssembly + 0x5B3E788) ||
                Marshal.ReadIntPtr(gameAssembly + 0x5B3E7E0) == nint.Zero ||
                IL2CPP.il2cpp_class_get_image(runtimeAssembly) != IL2CPP.il2cpp_get_corlib() ||
                IL2CPP.il2cpp_class_get_type_token(runtimeAssembly) != 0x2000511 ||
                RuntimeSpecificsStore.IsInjected(runtimeAssembly) ||
                IL2CPP.il2cpp_class_is_generic(runtimeAssembly) ||
                IL2CPP.il2cpp_class_is_inflated(runtimeAssembly))
            {
                throw new NotSupportedException(
                    "Owned assembly loading requires the original native RuntimeAssembly class and cache.");
            }
            // Initializing before the checks below makes the size and initialization flags
            // meaningful. Instance size 0x60, the exact flag set, no stored initialization
            // exception and no static constructor bit are all required.
            InjectorHelpers.InitializeClass((Il2CppClass*)runtimeAssembly);
            var runtimeClass = UnityVersionHandler.Wrap((Il2CppClass*)runtimeAssembly);
            var nativeClass = (NativeClassStructHandler_29_1.Il2CppClass_29_1*)runtimeAssembly;
            if (!runtimeClass.InitializedAndNoError || !runtimeClass.SizeInited ||
                runtimeClass.ValueType || runtimeClass.HasFinalize ||
                runtimeClass.InstanceSize != 0x60 ||
                runtimeClass.Flags != (Il2CppClassAttributes.TYPE_ATTRIBUTE_SEQUENTIAL_LAYOUT |
                    Il2CppClassAttributes.TYPE_ATTRIBUTE_SERIALIZABLE |
                    Il2CppClassAttributes.TYPE_ATTRIBUTE_BEFORE_FIELD_INIT) ||
                nativeClass->initializationExceptionGCHandle != 0 ||
                (nativeClass->_bitfield1 & NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield1.has_cctor) != 0)
            {
                throw new NotSupportedException(
                    "The original native RuntimeAssembly has an incompatible initialized layout.");
            }
        }
    }

    /// <summary>
    /// Wraps the list so that Allocate and Track can add to it through a ref parameter.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct AllocationSet
    {
        public List<nint> allocations;
    }

    /// <summary>
    /// The public path for non-owned images; it ends up adding enumeration data to the batch rather
    /// than an owned assembly lookup.
    /// </summary>
    internal NativeTypeNameLookup(string namespaze, nint image,
        IReadOnlyList<(string Name, nint Pointer)> types)
        : this(namespaze, image, types, false)
    {
    }

    /// <summary>
    /// Validates the inputs, flattens the roots and their nested classes into NativeEntry records,
    /// obtains a batch, and attaches either an owned assembly or enumeration data. Any failure
    /// releases the batch and rethrows.
    /// </summary>
    private NativeTypeNameLookup(
        string namespaze,
        nint image,
        IReadOnlyList<(string Name, nint Pointer)> types,
        bool ownedImage)
    {
        // An empty type list, a zero image or an embedded NUL in the namespace is rejected before
        // any native work starts.
        if (image == nint.Zero || types.Count == 0 || namespaze.Contains('\0'))
        {
            throw new ArgumentException("Native type names require an image, namespace and complete class set.");
        }
        // Touching Value may install the shared lookup hook on first use; RequireContext then
        // checks the runtime, domain and thread.
        binding = NativeTypeNameLookup.Shared.Value;
        binding.RequireContext();
        // Declarations come out breadth-first, with roots before their nested classes, and each
        // one carries its full scope path.
        List<Declaration> declarations = ReadDeclarations(namespaze, image, types);
        NativeEntry[] entries = new NativeEntry[declarations.Count];
        AllocationSet allocations = new() { allocations = [] };
        try
        {
            for (int entryI = 0; entryI < declarations.Count; entryI++)
            {
                Declaration declaration = declarations[entryI];
                // One pointer-sized slot per scope name. For example, scope ["Outer","Inner"]
                // takes 16 bytes holding two UTF-8 string pointers.
                nint names = Allocate(declaration.Names.Length * nint.Size, ref allocations);
                for (int nameI = 0; nameI < declaration.Names.Length; nameI++)
                {
                    Marshal.WriteIntPtr(names, nameI * nint.Size,
                        Allocate(declaration.Names[nameI], ref allocations));
                }
                entries[entryI] = new NativeEntry
                {
                    Image = image,
                    Class = declaration.Class,
                    Namespace = Allocate(declaration.Namespace, ref allocations),
                    NameCount = (uint)declaration.Names.Length,
                    Names = names,
                };
            }
            // Owned images take a combined names-plus-types prepare; other images prepare names
            // only and receive enumeration entries afterwards.
            if (ownedImage)
            {
                batch = PrepareOwnedBatch(image, entries, declarations);
            }
            else
            {
                fixed (NativeEntry* nativeEntries = entries)
                {
                    batch = binding.Prepare(1, nativeEntries, (uint)entries.Length);
                }
            }
            // A zero batch is treated as rejection; the exception message reports duplicate names
            // as one cause.
            if (batch == nint.Zero)
            {
                throw new NotSupportedException(
                    "Native type-name preparation rejected its declarations or duplicate names.");
            }
            // This step needs a non-zero batch, because both Add calls take the batch handle.
            if (ownedImage)
            {
                AddOwnedAssembly(image);
            }
            else
            {
                AddEnumeration(image, declarations);
            }
        }
        catch
        {
            // Releases the batch if one was obtained. When batch is still zero, Dispose does not
            // touch binding, so it also works if Shared.Value threw.
            Dispose();
            throw;
        }
        finally
        {
            // Frees every temporary string and name array in reverse order of allocation, whether
            // or not preparation succeeded. The object afterwards keeps only the batch handle.
            for (int allocationI = allocations.allocations.Count - 1; allocationI >= 0; allocationI--)
            {
                Marshal.FreeCoTaskMem(allocations.allocations[allocationI]);
            }
        }
    }

    /// <summary>
    /// Used by PrepareEnumeration, which fills in batch itself.
    /// </summary>
    private NativeTypeNameLookup(Binding binding)
    {
        this.binding = binding;
    }

    /// <summary>
    /// Links an owned image to a name-keyed assembly lookup entry. It first requires specific
    /// struct handlers and an 88-byte assembly struct, then rejects any clash with assemblies that
    /// already exist.
    /// </summary>
    private void AddOwnedAssembly(nint image)
    {
        binding.RequireContext();
        if (UnityVersionHandler.imageStructHandler is not NativeImageStructHandler_27_0 ||
            UnityVersionHandler.assemblyStructHandler is not NativeAssemblyStructHandler_24_2 ||
            UnityVersionHandler.assemblyNameStructHandler is not NativeAssemblyNameStructHandler_24_1 ||
            UnityVersionHandler.assemblyStructHandler.Size() != 88)
        {
            throw new NotSupportedException(
                "Owned assembly lookup requires the inspected native image and assembly layouts.");
        }
        INativeImageStruct module = UnityVersionHandler.Wrap((Il2CppImage*)image) ??
            throw new ArgumentException("The owned native image is null.", nameof(image));
        INativeAssemblyStruct assembly = UnityVersionHandler.Wrap(module.Assembly) ??
            throw new NotSupportedException("The owned native image has no assembly.");
        string? name = Marshal.PtrToStringUTF8(module.NameNoExt);
        // Rejects an existing assembly that matches the owned one by assembly pointer, by image
        // pointer or by UTF-8 name; a null entry is also rejected.
        void RejectExistingAssembly(nint pointer)
        {
            INativeAssemblyStruct existing = UnityVersionHandler.Wrap((Il2CppAssembly*)pointer) ??
                throw new NotSupportedException("The native assembly list contains a null assembly.");
            if (existing.Pointer == assembly.Pointer ||
                (nint)existing.Image == (nint)module.ImagePointer ||
                Marshal.PtrToStringUTF8(existing.Name.Name) == name)
            {
                throw new InvalidOperationException(
                    "An existing native assembly cannot be replaced by an owned lookup entry.");
            }
        }
        // The owned image must be non-dynamic, its assembly must point back to it, and the names
        // must agree. For example, NameNoExt "Foo" requires assembly name "Foo" and module name
        // "Foo.dll".
        if (module.Dynamic != 0 || (nint)assembly.Image != (nint)module.ImagePointer ||
            string.IsNullOrEmpty(name) ||
            Marshal.PtrToStringUTF8(assembly.Name.Name) != name ||
            Marshal.PtrToStringUTF8(module.Name) != name + ".dll")
        {
            throw new NotSupportedException(
                "Owned assembly lookup requires matching stable assembly and module identities.");
        }
        uint assemblyCount = 0;
        nint* assemblies = IL2CPP.il2cpp_domain_get_assemblies(IL2CPP.il2cpp_domain_get(), ref assemblyCount);
        // A null or empty domain list is treated as an uninitialized domain and rejected.
        if (assemblies == null || assemblyCount == 0)
        {
            throw new InvalidOperationException(
                "Owned assembly lookup requires the original initialized domain assembly list.");
        }
        for (uint assemblyI = 0; assemblyI < assemblyCount; assemblyI++)
        {
            RejectExistingAssembly(assemblies[assemblyI]);
        }
        nint gameAssembly = InjectorHelpers.Il2CppModule.BaseAddress;
        // A second assembly table read from fixed GameAssembly offsets; its count field must be
        // exactly 210.
        nint table = Marshal.ReadIntPtr(gameAssembly + 0x5B3E8D8);
        if (table == nint.Zero || Marshal.ReadInt32(gameAssembly + 0x5B3E8F0) != 210)
        {
            throw new NotSupportedException(
                "The converted native assembly table differs from its inspected layout.");
        }
        // Entries are 88 bytes apart, matching the assembly struct size required above, so entry 2
        // starts at table + 176.
        for (int tableI = 0; tableI < 210; tableI++)
        {
            RejectExistingAssembly(table + tableI * 88);
        }
        // The first access installs the load-from hook; if that install failed before, this access
        // rethrows the cached exception.
        AssemblyLookupBinding lookup = AssemblyLookupShared.Value;
        nint nativeName = Marshal.StringToCoTaskMemUTF8(name);
        try
        {
            // The native side receives a temporary UTF-8 copy of the name, which is freed in the
            // finally block whatever Add returns.
            if (lookup.Add(1, batch, image, assembly.Pointer, nativeName) != 1)
            {
                throw new NotSupportedException(
                    "The private owned assembly lookup rejected its identity or duplicate name.");
            }
        }
        finally
        {
            Marshal.FreeCoTaskMem(nativeName);
        }
    }

    /// <summary>
    /// Reads one enumeration entry per declaration, in declaration order, and adds them to the
    /// existing name batch. A result other than 1, which includes duplicate classes, throws.
    /// </summary>
    private void AddEnumeration(nint image, IReadOnlyList<Declaration> declarations)
    {
        EnumerationEntry[] entries = new EnumerationEntry[declarations.Count];
        for (int entryI = 0; entryI < entries.Length; entryI++)
        {
            entries[entryI] = ReadEnumerationEntry(image, declarations[entryI].Class);
        }
        EnumerationBinding enumeration = EnumerationShared.Value;
        fixed (EnumerationEntry* nativeEntries = entries)
        {
            if (enumeration.Add(1, batch, nativeEntries, (uint)entries.Length) != 1)
            {
                throw new NotSupportedException(
                    "Native type enumeration rejected its declarations or duplicate classes.");
            }
        }
    }

    /// <summary>
    /// Builds an enumeration-only batch for classes that need no name records. The returned lookup
    /// still has to be published and disposed by the caller.
    /// </summary>
    internal static NativeTypeNameLookup PrepareEnumeration(nint image, params nint[] classes)
    {
        Binding shared = Shared.Value;
        shared.RequireContext();
        if (image == nint.Zero || classes.Length == 0)
        {
            throw new ArgumentException("Native type enumeration requires an image and complete class set.");
        }
        // Every class is validated before any native call, so a bad class throws without creating
        // a batch.
        EnumerationEntry[] entries = new EnumerationEntry[classes.Length];
        for (int classI = 0; classI < classes.Length; classI++)
        {
            entries[classI] = ReadEnumerationEntry(image, classes[classI]);
        }
        EnumerationBinding enumeration = EnumerationShared.Value;
        // Ownership of the batch passes to this object at once, so the catch block can release it
        // through Dispose.
        NativeTypeNameLookup lookup = new(shared);
        try
        {
            fixed (EnumerationEntry* nativeEntries = entries)
            {
                lookup.batch = enumeration.Prepare(1, nativeEntries, (uint)entries.Length);
            }
            if (lookup.batch == nint.Zero)
            {
                throw new NotSupportedException(
                    "Native type enumeration rejected its declarations or duplicate classes.");
            }
            return lookup;
        }
        catch
        {
            lookup.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Requires the class's by-value type to be a class or value type that maps back to the same
    /// class pointer, and records its export status.
    /// </summary>
    private static EnumerationEntry ReadEnumerationEntry(nint image, nint pointer)
    {
        var klass = RequireClass(pointer, image);
        INativeTypeStruct type = klass.ByValArg;
        Il2CppTypeEnum kind = type.Type;
        if (kind != Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE && kind != Il2CppTypeEnum.IL2CPP_TYPE_CLASS ||
            IL2CPP.il2cpp_class_from_type((nint)type.TypePointer) != pointer)
        {
            throw new NotSupportedException(
                "A prepared enumeration class has an incompatible native type identity.");
        }
        return new EnumerationEntry
        {
            Image = image,
            Class = pointer,
            Type = (nint)type.TypePointer,
            Exported = IsExported(klass, image) ? 1u : 0u,
        };
    }

    /// <summary>
    /// Walks outward through the declaring classes. Visibility is the low three bits of the type
    /// flags, as in ECMA-335: 1 is public, 2 is nested public, and any other value makes the class
    /// non-exported.
    /// </summary>
    private static bool IsExported(INativeClassStruct klass, nint image)
    {
        HashSet<nint> visited = [];
        while (true)
        {
            // The visited set stops a declaring-type cycle. Each class in the chain must belong to
            // the same image and have its class field equal to its own class pointer.
            if (!visited.Add(klass.Pointer) || (nint)klass.Image != image ||
                (nint)klass.Class != (nint)klass.ClassPointer)
            {
                throw new NotSupportedException(
                    "A prepared enumeration class has inconsistent declaring metadata.");
            }
            // For example, a nested-public class inside a public root gives 2 and then 1, so it is
            // exported. The same class inside a non-public root gives 2 and then 0, so it is not.
            uint visibility = (uint)klass.Flags & 7u;
            if (visibility == 1)
            {
                if ((nint)klass.DeclaringType != nint.Zero)
                {
                    throw new NotSupportedException(
                        "A public enumeration root unexpectedly has a declaring class.");
                }
                return true;
            }
            if (visibility != 2)
            {
                return false;
            }
            // A nested-public class must have a declaring class, otherwise the walk cannot finish.
            klass = UnityVersionHandler.Wrap(klass.DeclaringType) ??
                throw new NotSupportedException("A public nested enumeration class has no declaring class.");
        }
    }

    /// <summary>
    /// Owned-image entry point: it takes the combined prepare path and, after that, registers the
    /// image's assembly by name.
    /// </summary>
    internal static NativeTypeNameLookup PrepareOwnedImage(string namespaze, nint image,
        IReadOnlyList<(string Name, nint Pointer)> types)
    {
        return new NativeTypeNameLookup(namespaze, image, types, true);
    }

    /// <summary>
    /// The &amp;&amp; stops evaluation when the flag is false, so Shared.Value is not touched and
    /// no hook is forced before an owned batch exists. The out value stays zero on a miss.
    /// </summary>
    internal static bool TryGetOwnedClass(nint image, nint namespaze, nint name, out nint klass)
    {
        klass = nint.Zero;
        return Volatile.Read(ref ownedLookupRequired) &&
            Shared.Value.FindOwned(1, image, namespaze, name, out klass) == 1;
    }

    /// <summary>
    /// Refuses any image that already belongs to a domain assembly. It then makes sure the
    /// enumeration hooks and name resolution are active before handing names, types and the
    /// MonoType array class to the native prepare.
    /// </summary>
    private nint PrepareOwnedBatch(nint image, NativeEntry[] names,
        IReadOnlyList<Declaration> declarations)
    {
        uint assemblyCount = 0;
        nint* assemblies = IL2CPP.il2cpp_domain_get_assemblies(IL2CPP.il2cpp_domain_get(), ref assemblyCount);
        if (assemblies == null || assemblyCount == 0)
        {
            throw new InvalidOperationException(
                "Owned-image preparation requires an initialized native assembly list.");
        }
        for (uint assemblyI = 0; assemblyI < assemblyCount; assemblyI++)
        {
            if (IL2CPP.il2cpp_assembly_get_image(assemblies[assemblyI]) == image)
            {
                throw new InvalidOperationException("An existing native image cannot become an owned image.");
            }
        }
        EnumerationEntry[] types = new EnumerationEntry[declarations.Count];
        for (int typeI = 0; typeI < types.Length; typeI++)
        {
            types[typeI] = ReadEnumerationEntry(image, declarations[typeI].Class);
        }
        // The value is discarded; the access only forces the enumeration hooks to be installed, or
        // rethrows their cached failure.
        _ = EnumerationShared.Value;
        // The exported il2cpp_class_from_name must sit exactly at the hash-verified entry, or
        // owned-image name resolution is refused.
        if (InjectorHelpers.GetIl2CppExport("il2cpp_class_from_name") != RequireEntry(
                0x535A10, 5, "0269B2898D5403DECE1A92C0EFE614278C1298134CAECE68600BBF824ED4EEBC"))
        {
            throw new NotSupportedException("The owned-image name export has an inconsistent address.");
        }
        InjectorHelpers.EnableOwnedImageNameResolution(InjectorHelpers.Il2CppModule.BaseAddress + 0x551B70);
        nint arrayClass = OwnedArrayClass.Value;
        nint prepared;
        fixed (NativeEntry* nativeNames = names)
        {
            fixed (EnumerationEntry* nativeTypes = types)
            {
                prepared = binding.PrepareOwned(1, nativeNames, (uint)names.Length,
                    nativeTypes, (uint)types.Length, arrayClass);
            }
        }
        // The flag is raised only on success, so a rejected batch leaves TryGetOwnedClass on its
        // fast path.
        if (prepared != nint.Zero)
        {
            Volatile.Write(ref ownedLookupRequired, true);
        }
        return prepared;
    }

    /// <summary>
    /// Resolves the rank-1 array class of the native System.MonoType. The class is first confirmed
    /// to be the original corlib class cached at a fixed GameAssembly offset with a fixed type
    /// token.
    /// </summary>
    private static nint CreateOwnedArrayClass()
    {
        Shared.Value.RequireContext();
        nint corlib = IL2CPP.il2cpp_get_corlib();
        nint monoType = IL2CPP.GetIl2CppClass("mscorlib.dll", "System", "MonoType");
        if (corlib == nint.Zero || corlib != IL2CPP.GetIl2CppImage("mscorlib.dll") ||
            monoType == nint.Zero ||
            monoType != Marshal.ReadIntPtr(InjectorHelpers.Il2CppModule.BaseAddress + 0x5B3DD38) ||
            IL2CPP.il2cpp_class_get_image(monoType) != corlib ||
            IL2CPP.il2cpp_class_get_type_token(monoType) != 0x20001BE ||
            RuntimeSpecificsStore.IsInjected(monoType) ||
            IL2CPP.il2cpp_class_is_valuetype(monoType) ||
            IL2CPP.il2cpp_class_is_generic(monoType) ||
            IL2CPP.il2cpp_class_is_inflated(monoType))
        {
            throw new NotSupportedException(
                "Owned-image reflection requires the original native System.MonoType class.");
        }
        nint arrayClassGet = InjectorHelpers.GetIl2CppExport("il2cpp_array_class_get");
        if (arrayClassGet != RequireEntry(
                0x535900, 8, "9791343063AF6930B7730C95AC93ED3DE11FB48FE319A6C2F3AE9B2A187ED267"))
        {
            throw new NotSupportedException("The owned-image array-class export has an inconsistent address.");
        }
        // Called through the verified export address with rank 1.
        nint arrayClass = Marshal.GetDelegateForFunctionPointer<ArrayClass>(arrayClassGet)(monoType, 1);
        // The result must be a reference-type array with rank 1, MonoType elements and
        // pointer-sized slots, so each element holds one object reference.
        if (arrayClass == nint.Zero || IL2CPP.il2cpp_class_get_element_class(arrayClass) != monoType ||
            IL2CPP.il2cpp_class_get_rank(arrayClass) != 1 ||
            IL2CPP.il2cpp_class_array_element_size(arrayClass) != nint.Size ||
            IL2CPP.il2cpp_class_is_valuetype(arrayClass))
        {
            throw new NotSupportedException(
                "Owned-image reflection requires the original native MonoType[] layout.");
        }
        return arrayClass;
    }

    /// <summary>
    /// Breadth-first walk from the given roots through each class's native nested-type table. It
    /// yields one Declaration per class, whose scope lists the simple names from the root down.
    /// </summary>
    private static List<Declaration> ReadDeclarations(
        string namespaze,
        nint image,
        IReadOnlyList<(string Name, nint Pointer)> types)
    {
        List<Declaration> declarations = [];
        Queue<(nint Pointer, nint Declaring, string[] Scope)> pending = [];
        HashSet<nint> visited = [];
        // Each root must be top-level and have exactly the expected simple name and namespace.
        foreach ((string expectedName, nint root) in types)
        {
            var klass = RequireClass(root, image);
            if ((nint)klass.DeclaringType != nint.Zero ||
                Marshal.PtrToStringUTF8(klass.Name) != expectedName ||
                Marshal.PtrToStringUTF8(klass.Namespace) != namespaze)
            {
                throw new NotSupportedException(
                    "A prepared root differs from its original native name or namespace.");
            }
            pending.Enqueue((root, nint.Zero, Array.Empty<string>()));
        }
        while (pending.TryDequeue(out var current))
        {
            // A class reached twice, whether listed again as a root or nested in two places, is
            // rejected, and the same check stops cycles.
            if (!visited.Add(current.Pointer))
            {
                throw new NotSupportedException(
                    "Prepared native nesting repeats a class or contains a cycle.");
            }
            var klass = RequireClass(current.Pointer, image);
            // A child must name the class whose table listed it as its declaring type; roots are
            // queued with zero, so they must have none.
            if ((nint)klass.DeclaringType != current.Declaring)
            {
                throw new NotSupportedException(
                    "A prepared native child has a different declaring class.");
            }
            string? name = Marshal.PtrToStringUTF8(klass.Name);
            if (string.IsNullOrEmpty(name) || name.Contains('\0'))
            {
                throw new NotSupportedException(
                    "A prepared native class has no complete simple name.");
            }
            // The scope is a fresh array each time, so sibling children never share it. For
            // example, root scope [] gives ["Outer"], and a child of Outer gives
            // ["Outer","Inner"].
            string[] scope = new string[current.Scope.Length + 1];
            current.Scope.CopyTo(scope, 0);
            scope[^1] = name;
            declarations.Add(new Declaration(current.Pointer, namespaze, scope));
            var nativeClass = (NativeClassStructHandler_29_1.Il2CppClass_29_1*)klass.Pointer;
            // A non-zero count with a null table is rejected before the table is indexed.
            if (nativeClass->nested_type_count != 0 && nativeClass->nestedTypes == null)
            {
                throw new NotSupportedException(
                    "Prepared native nesting has no complete child table.");
            }
            for (int childI = 0; childI < nativeClass->nested_type_count; childI++)
            {
                pending.Enqueue((*(nint*)(nativeClass->nestedTypes + childI), current.Pointer, scope));
            }
        }
        return declarations;
    }

    /// <summary>
    /// Commits a prepared batch. It can be called only while the batch is held; after Dispose it
    /// throws ObjectDisposedException. Publishing does not release the batch.
    /// </summary>
    internal void Publish()
    {
        binding.RequireContext();
        nint prepared = batch;
        if (prepared == nint.Zero)
        {
            throw new ObjectDisposedException(nameof(NativeTypeNameLookup));
        }

        if (binding.Publish(1, prepared) != 1)
        {
            throw new InvalidOperationException(
                "Native type-name publication changed during preparation; no stale snapshot was published.");
        }
    }
    /// <summary>
    /// Exchanging the handle with zero means only one caller ever releases a given batch. If
    /// Release fails, the handle is already cleared and later calls do nothing.
    /// </summary>
    public void Dispose()
    {
        nint owned = Interlocked.Exchange(ref batch, nint.Zero);
        if (owned != nint.Zero && binding.Release(1, owned) != 1)
        {
            throw new InvalidOperationException(
                "The native type-name preparation batch could not be released.");
        }
    }

    /// <summary>
    /// Copies length bytes from GameAssembly at base plus rva and compares their SHA-256 with the
    /// expected uppercase hex string, since Convert.ToHexString emits uppercase. It returns the
    /// address only on a match.
    /// </summary>
    private static nint RequireEntry(int rva, int length, string hash)
    {
        nint address = InjectorHelpers.Il2CppModule.BaseAddress + rva;
        byte[] code = new byte[length];
        Marshal.Copy(address, code, 0, code.Length);
        if (Convert.ToHexString(SHA256.HashData(code)) != hash)
        {
            throw new NotSupportedException(
                "A native type-discovery entry was changed or does not match.");
        }
        return address;
    }

    /// <summary>
    /// Class is the native class pointer; Names is the scope path from the outermost class to this
    /// class.
    /// </summary>
    private readonly record struct Declaration(
        nint Class,
        string Namespace,
        string[] Names);

    /// <summary>
    /// The shared binding behind every lookup. It pins the runtime instance and domain it was built
    /// in, detours the native name lookup, and exposes the native prepare, publish and release
    /// calls.
    /// </summary>
    private sealed class Binding
    {
        private readonly Il2CppInteropRuntime runtime;
        /// <summary>
        /// Recorded at construction; RequireContext later demands the current domain be this same
        /// pointer.
        /// </summary>
        private readonly nint domain;
        private readonly IDetour hook;
        internal readonly PrepareBatch Prepare;
        internal readonly PrepareOwnedBatchDelegate PrepareOwned;
        internal readonly FindOwnedClass FindOwned;
        internal readonly PublishBatch Publish;
        internal readonly ReleaseBatch Release;

        internal Binding()
        {
            runtime = Il2CppInteropRuntime.Instance;
            domain = IL2CPP.il2cpp_domain_get();
            // Only Windows x64 with Unity 2022.2.16, the 29.1 class handler and the expected
            // struct sizes is accepted.
            if (!OperatingSystem.IsWindows() ||
                RuntimeInformation.ProcessArchitecture != Architecture.X64 ||
                runtime.UnityVersion != new Version(2022, 2, 16) ||
                UnityVersionHandler.classStructHandler is not
                    NativeClassStructHandler_29_1 ||
                sizeof(Configuration) != 16 || sizeof(NativeEntry) != 40)
            {
                throw new PlatformNotSupportedException(
                    "Native type-name lookup requires the inspected Windows x64 metadata-29 ABI.");
            }
            RequireContext();
            ProcessModule module = InjectorHelpers.Il2CppModule;
            if (string.IsNullOrEmpty(module.FileName))
            {
                throw new NotSupportedException("GameAssembly has no file identity.");
            }
            // Hashes the whole GameAssembly file on disk before any code bytes are checked.
            using (FileStream stream = File.OpenRead(module.FileName))
            {
                if (Convert.ToHexString(SHA256.HashData(stream)) !=
                    "9BEED2673A205A07F9CB00A6911CA7B3372F74F98F8AA05D90A021423980AA9B")
                {
                    throw new NotSupportedException(
                        "GameAssembly differs from the native type-name parser contract.");
                }
            }
            nint lookupAddress = NativeTypeNameLookup.RequireEntry(
                0x5521D0, 743, "DF4D80B61F89E653A0FA5C3BD817CD47AFE639E459EBA55BCE270CB234390B1A");
            nint icallIgnoreCase = NativeTypeNameLookup.RequireEntry(
                0x4AD750, 401, "B0FB542C73D03B5919A5903787120059501856494C9398A4431D2A3A9876A87D");

            Prepare = Marshal.GetDelegateForFunctionPointer<PrepareBatch>(
                NativeAnimationCall.GetNativeExport("Il2CppInterop_PrepareTypeNameLookup"));
            PrepareOwned = Marshal.GetDelegateForFunctionPointer<PrepareOwnedBatchDelegate>(
                NativeAnimationCall.GetNativeExport("Il2CppInterop_PrepareOwnedTypeLookup"));
            FindOwned = Marshal.GetDelegateForFunctionPointer<FindOwnedClass>(
                NativeAnimationCall.GetNativeExport("Il2CppInterop_TryGetOwnedClass"));
            Publish = Marshal.GetDelegateForFunctionPointer<PublishBatch>(
                NativeAnimationCall.GetNativeExport("Il2CppInterop_PublishTypeNameLookup"));
            Release = Marshal.GetDelegateForFunctionPointer<ReleaseBatch>(
                NativeAnimationCall.GetNativeExport("Il2CppInterop_ReleaseTypeNameLookup"));
            var getEntry = Marshal.GetDelegateForFunctionPointer<GetEntry>(
                NativeAnimationCall.GetNativeExport("Il2CppInterop_GetTypeNameLookupEntry"));
            var configure = Marshal.GetDelegateForFunctionPointer<Configure>(
                NativeAnimationCall.GetNativeExport("Il2CppInterop_ConfigureTypeNameLookup"));
            // Zero means the helper library has no replacement for the lookup routine.
            nint lookup = getEntry(1);
            if (lookup == nint.Zero)
            {
                throw new NotSupportedException("The native type-name lookup ABI is unavailable.");
            }
            runtime.RetainNativeJob();
            bool published = false;
            try
            {
                hook = runtime.DetourProvider.Create<Lookup>(
                    lookupAddress, Marshal.GetDelegateForFunctionPointer<Lookup>(lookup));
                if (hook.Detour != lookup)
                {
                    throw new NotSupportedException(
                        "Native type-name lookup must not introduce a managed callback frame.");
                }
                hook.GenerateTrampoline<Lookup>();
                NativeTypeNameLookup.Configuration configuration = new()
                {
                    OriginalLookup = hook.OriginalTrampoline,
                    EqualsIgnoreCase = icallIgnoreCase,
                };
                if (configure(1, ref configuration, (uint)sizeof(NativeTypeNameLookup.Configuration)) != 1)
                {
                    throw new NotSupportedException(
                        "The native type-name lookup could not be configured.");
                }
                // Same ordering as the assembly binding: configure hands over the trampoline
                // first, and once that succeeds, a failing Apply leaves the hook in place.
                published = true;
                hook.Apply();
            }
            catch
            {
                if (published)
                {
                    NativeTypeNameLookup.failedBinding = this;
                }
                else
                {
                    try { hook?.Dispose(); }
                    finally { runtime.ReleaseNativeJob(); }
                }
                throw;
            }
        }

        /// <summary>
        /// Used before every native operation. It requires native jobs to be ready, the same
        /// runtime instance and domain as at construction, and an attached IL2CPP thread.
        /// </summary>
        internal void RequireContext()
        {
            if (!runtime.NativeJobsReady || runtime != Il2CppInteropRuntime.Instance ||
                domain == nint.Zero || domain != IL2CPP.il2cpp_domain_get() ||
                IL2CPP.il2cpp_thread_current() == nint.Zero)
            {
                throw new InvalidOperationException(
                    "Native type-name lookup requires its original active runtime and attached domain.");
            }
        }
    }

    /// <summary>
    /// Detours three routines so that image class counts, class-by-index lookups and type arrays
    /// include the entries added by batches.
    /// </summary>
    private sealed class EnumerationBinding
    {
        /// <summary>
        /// Indices 0, 1 and 2 stand for the count routine, the class-by-index routine and the types
        /// wrapper, and the same order is used for targets, delegate types and configuration
        /// fields.
        /// </summary>
        private readonly IDetour[] hooks = new IDetour[3];
        internal readonly AddEnumerationBatch Add;
        internal readonly PrepareEnumerationBatch Prepare;

        internal EnumerationBinding()
        {
            NativeTypeNameLookup.Shared.Value.RequireContext();
            if (sizeof(EnumerationConfiguration) != 64 ||
                sizeof(EnumerationEntry) != 32)
            {
                throw new PlatformNotSupportedException(
                    "Native type enumeration requires the inspected x64 configuration.");
            }
            // These three hashed addresses become the detour targets below.
            nint original = NativeTypeNameLookup.RequireEntry(
                0x6330, 16, "20FBCA7A3605F6F85C6D6DF9374A894A136593E9A35BDA78AAB06D4B0C143CE0");
            nint icallCallers = NativeTypeNameLookup.RequireEntry(
                0x537DE0, 87, "06CDA5929CC71DD972EC4520F4F0BF360EA8280327B43346114C27D16FDF834D");
            nint typesWrapper = NativeTypeNameLookup.RequireEntry(
                0x551EB0, 572, "B44DA292CF5A62D773473E8C76F501EAF468FF3006F69E217F77803EBE6D3310");
            // Three different exports resolve to one address at offset 0x6330, so that code is
            // shared; il2cpp_image_get_class must resolve to the second hooked routine.
            RequireExport("il2cpp_image_get_class_count", 0x6330);
            RequireExport("il2cpp_array_length", 0x6330);
            RequireExport("mono_field_get_offset", 0x6330);
            RequireExport("il2cpp_image_get_class", 0x537DE0);
            EnumerationConfiguration configuration = new()
            {
                ArrayNewSpecific = Entry("il2cpp_array_new_specific", 0x535940, 5,
                    "C0D3C6FDE7BAD91D82C321517FC0B3EE99896CB161F0E932141059D1D20B50D8"),
                TypeGetObject = Entry("il2cpp_type_get_object", 0x537B10, 5,
                    "B7F1FACB347C75A31032360943AD64953A22AD7858DED2EA44793FF8DFA5264C"),
                HandleNew = Entry("il2cpp_gchandle_new", 0x536C40, 29,
                    "6DA72296A006C3F2D84F54EB82D7612BE0E801A790E05862F6E488036DF30AA7"),
                HandleFree = Entry("il2cpp_gchandle_free", 0x536D30, 5,
                    "CF9CB64FE32654675D8A1BF46C3DACE69B50E83B56BC514BB371F6A15F671379"),
                WriteBarrier = Entry("il2cpp_gc_wbarrier_set_field", 0x536CD0, 82,
                    "DBB7877E7D040BFA05108D76B1DCFBCEA3FD3D3ED531542B33D2068297F708FA"),
            };
            Add = Marshal.GetDelegateForFunctionPointer<AddEnumerationBatch>(
                NativeAnimationCall.GetNativeExport("Il2CppInterop_AddTypeEnumeration"));
            Prepare = Marshal.GetDelegateForFunctionPointer<PrepareEnumerationBatch>(
                NativeAnimationCall.GetNativeExport("Il2CppInterop_PrepareTypeEnumeration"));
            var getEntry = Marshal.GetDelegateForFunctionPointer<GetEnumerationEntry>(
                NativeAnimationCall.GetNativeExport("Il2CppInterop_GetTypeEnumerationEntry"));
            var configure = Marshal.GetDelegateForFunctionPointer<ConfigureEnumeration>(
                NativeAnimationCall.GetNativeExport("Il2CppInterop_ConfigureTypeEnumeration"));
            Il2CppInteropRuntime runtime = Il2CppInteropRuntime.Instance;
            runtime.RetainNativeJob();
            bool published = false;
            try
            {
                nint[] targets = [original, icallCallers, typesWrapper];
                for (int kind = 0; kind < hooks.Length; kind++)
                {
                    // The kind argument selects the native replacement for each index, and zero
                    // for any of them means the ABI is missing.
                    nint lookup = getEntry(1, (uint)kind);
                    if (lookup == nint.Zero)
                    {
                        throw new NotSupportedException(
                            "The native type enumeration ABI is unavailable.");
                    }
                    IDetour created = hooks[kind] = kind == 0
                        ? runtime.DetourProvider.Create<ImageClassCount>(
                            targets[kind], Marshal.GetDelegateForFunctionPointer<ImageClassCount>(lookup))
                        : kind == 1
                        ? runtime.DetourProvider.Create<ImageClass>(
                            targets[kind], Marshal.GetDelegateForFunctionPointer<ImageClass>(lookup))
                        : runtime.DetourProvider.Create<ImageTypes>(
                            targets[kind], Marshal.GetDelegateForFunctionPointer<ImageTypes>(lookup));
                    if (created.Detour != lookup)
                    {
                        throw new NotSupportedException(
                            "Native type enumeration must not introduce a managed callback frame.");
                    }
                    if (kind == 0)
                    {
                        created.GenerateTrampoline<ImageClassCount>();
                        // The first four bytes of the count trampoline must equal this constant.
                        // The hooked code is shared by several exports, so a changed trampoline
                        // would affect all of them.
                        if (Marshal.ReadInt32(created.OriginalTrampoline) != unchecked((int)0xC318418B))
                        {
                            throw new NotSupportedException(
                                "The native provider did not preserve the shared count leaf's original return.");
                        }
                        configuration.OriginalCount = created.OriginalTrampoline;
                    }
                    else if (kind == 1)
                    {
                        created.GenerateTrampoline<ImageClass>();
                        configuration.OriginalClass = created.OriginalTrampoline;
                    }
                    else
                    {
                        created.GenerateTrampoline<ImageTypes>();
                        configuration.OriginalGetTypes = created.OriginalTrampoline;
                    }
                }
                // All three trampolines must be stored before configure runs, and all hooks are
                // applied only after it succeeds.
                if (configure(1, ref configuration,
                        (uint)sizeof(EnumerationConfiguration)) != 1)
                {
                    throw new NotSupportedException(
                        "Native type enumeration could not be configured.");
                }
                published = true;
                foreach (IDetour applied in hooks)
                {
                    applied.Apply();
                }
            }
            catch
            {
                if (published)
                {
                    NativeTypeNameLookup.failedEnumerationBinding = this;
                }
                else
                {
                    try
                    {
                        // Rollback disposes the hooks in reverse order; slots that were never
                        // created are null and skipped.
                        for (int kind = hooks.Length - 1; kind >= 0; kind--)
                        {
                            hooks[kind]?.Dispose();
                        }
                    }
                    finally { runtime.ReleaseNativeJob(); }
                }
                throw;
            }
        }

        /// <summary>
        /// Returns an export address only when it equals both base plus rva and the hash-verified
        /// entry at that offset.
        /// </summary>
        private static nint Entry(string name, int rva, int length, string hash)
        {
            nint export = RequireExport(name, rva);
            if (NativeTypeNameLookup.RequireEntry(rva, length, hash) != export)
            {
                throw new NotSupportedException(
                    "A native enumeration export has an inconsistent address: " + name);
            }
            return export;
        }

        /// <summary>
        /// Looks up the export by name and requires it to sit exactly at base plus rva.
        /// </summary>
        private static nint RequireExport(string name, int rva)
        {
            nint export = InjectorHelpers.GetIl2CppExport(name);
            if (export != InjectorHelpers.Il2CppModule.BaseAddress + rva)
            {
                throw new NotSupportedException(
                    "A native enumeration export differs from its inspected address: " + name);
            }
            return export;
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private unsafe delegate nint ArrayClass(nint element, uint rank);
    /// <summary>
    /// Every native helper in this file is called with abi 1, and a uint result is treated as
    /// success only when it equals 1.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint Configure(uint abi,
        ref NativeTypeNameLookup.Configuration config, uint size);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint ConfigureAssemblyLookup(uint abi,
        ref NativeTypeNameLookup.AssemblyLookupConfiguration config, uint size);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private unsafe delegate uint ConfigureEnumeration(uint abi,
        ref NativeTypeNameLookup.EnumerationConfiguration config, uint size);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private unsafe delegate nint PrepareBatch(uint abi, NativeTypeNameLookup.NativeEntry* entries, uint count);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private unsafe delegate nint PrepareEnumerationBatch(uint abi, NativeTypeNameLookup.EnumerationEntry* entries, uint count);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private unsafe delegate nint PrepareOwnedBatchDelegate(uint abi, NativeTypeNameLookup.NativeEntry* names,
        uint nameCount, NativeTypeNameLookup.EnumerationEntry* types, uint typeCount, nint arrayClass);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint FindOwnedClass(uint abi, nint image, nint namespaze, nint name, out nint klass);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint PublishBatch(uint abi, nint batch);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint ReleaseBatch(uint abi, nint batch);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint GetEntry(uint abi);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint GetEnumerationEntry(uint abi, uint kind);
    /// <summary>
    /// ImageClass, ImageClassCount, ImageTypes, Lookup and NativeLoadFrom give the signatures of
    /// the hooked GameAssembly routines, used both for creating the detours and for generating
    /// their trampolines.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint ImageClass(nint image, nuint index);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nuint ImageClassCount(nint image);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint ImageTypes(nint image, byte exportedOnly);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint Lookup(nint image, nint info, byte ignoreCase);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint NativeLoadFrom(nint file, byte reflectionOnly, nint stackMark);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint AddEnumerationBatch(uint abi, nint batch,
        NativeTypeNameLookup.EnumerationEntry* entries, uint count);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint AddOwnedAssemblyLookup(uint abi, nint batch, nint image,
        nint assembly, nint name);
    /// <summary>
    /// Every block is recorded in the set, so the constructor's finally block can free it with
    /// FreeCoTaskMem.
    /// </summary>
    private static nint Allocate(int bytes, ref AllocationSet allocations)
    {
        nint pointer = Marshal.AllocCoTaskMem(bytes);
        Track(pointer, ref allocations);
        return pointer;
    }

    /// <summary>
    /// The string is stored as NUL-terminated UTF-8, so names containing NUL are rejected before
    /// they get here.
    /// </summary>
    private static nint Allocate(string value, ref AllocationSet allocations)
    {
        nint pointer = Marshal.StringToCoTaskMemUTF8(value);
        Track(pointer, ref allocations);
        return pointer;
    }

    /// <summary>
    /// If adding to the list throws, the pointer is freed here so it is not lost, and the exception
    /// is rethrown.
    /// </summary>
    private static void Track(nint pointer, ref AllocationSet allocations)
    {
        try { allocations.allocations.Add(pointer); }
        catch
        {
            Marshal.FreeCoTaskMem(pointer);
            throw;
        }
    }
}

/*
 * Verifies that the running process hosts one exact native UnityWebRequest build, and prepares a
 * cached Binding used to construct native web requests through an adapter. A caller first takes a
 * RuntimeCallLease, which keeps the native job alive and attaches the thread to IL2CPP. It then
 * calls GetBinding, which builds the Binding once under a lock from the lease's runtime and
 * domain. Building the Binding checks the platform, module hashes, internal-call addresses, class
 * layout, fields, methods and virtual slots; any mismatch throws. Afterwards ValidateInstance
 * checks each wrapper object before its native pointer is handed on.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.FieldInfo;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Type;
using Il2CppInterop.Runtime.Startup;

namespace Il2CppInterop.Runtime.Injection;

/// <summary>
/// Constructs original UnityWebRequest objects.
/// </summary>
public static partial class NativeWebRequestConstruction
{
    /// <summary>
    /// Serializes the first construction and every later read of the cached binding, so concurrent
    /// callers build at most one Binding.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Once set, it is never cleared, so the process stays tied to the runtime and domain seen when
    /// it was built.
    /// </summary>
    private static Binding? binding;

    /// <summary>
    /// Returns the cached Binding, or builds it from the lease's runtime and domain. A later call
    /// with another wrapper type still gets the first Binding; the per-object wrapper check happens
    /// in ValidateInstance.
    /// </summary>
    private static Binding GetBinding(RuntimeCallLease lease, Type wrapper)
    {
        lock (Gate)
        {
            // The runtime is compared by reference and the domain by pointer value. A replaced
            // runtime or domain would leave the native addresses held by the Binding stale, so
            // this throws instead of reusing it.
            if (binding is not null &&
                (!ReferenceEquals(binding.Runtime, lease.Runtime) ||
                 binding.Domain != lease.Domain))
            {
                throw new NotSupportedException(
                    "Web request bindings cannot survive runtime or domain replacement.");
            }

            // If the constructor throws, binding stays null and the next call repeats the whole
            // validation.
            return binding ??= new(lease.Runtime, lease.Domain, wrapper);
        }
    }

    /// <summary>
    /// Generic so it reads the per-type static pointer store for T. Binding closes it over the
    /// wrapper type by reflection. It fails when T is registered with a different native class, or
    /// when T's created type redirects to another managed type.
    /// </summary>
    private static void ValidateWrapperIdentity<T>(IntPtr expected)
        where T : Il2CppObjectBase
    {
        if (Il2CppClassPointerStore<T>.NativeClassPtr != expected ||
            (Il2CppClassPointerStore<T>.CreatedTypeRedirect is { } redirect &&
             redirect != typeof(T)))
            throw new NotSupportedException(
                "Web request construction cannot use a changed native class or redirected wrapper.");
    }

    private sealed partial class Binding
    {
        /// <summary>
        /// Offset from the IL2CPP module base, checked by RequireMethod in the same way as the
        /// inline offsets of the other methods.
        /// </summary>
        private const int DisposeRva = 0x4825F30;
        /// <summary>
        /// Runtime and Domain record what this binding was validated against; GetBinding compares
        /// them on every call.
        /// </summary>
        internal readonly Il2CppInteropRuntime Runtime;
        internal readonly IntPtr Domain;
        /// <summary>
        /// Create is the resolved internal-call address, and it must match a fixed UnityPlayer
        /// offset. Method is what CreateMethod produces from the two adapter entries.
        /// </summary>
        internal readonly IntPtr Create;
        internal readonly IntPtr Method;

        /// <summary>
        /// request is the native UnityWebRequest class. pointer and result are the native classes
        /// for IntPtr and Void, used as the expected field and return types.
        /// </summary>
        private readonly IntPtr request;
        private readonly IntPtr pointer;
        private readonly IntPtr result;
        /// <summary>
        /// Base of the IL2CPP module; every method RVA below is added to it.
        /// </summary>
        private readonly IntPtr gameBase;
        private readonly Type wrapperType;
        private readonly Action<IntPtr> validateWrapper;
        private readonly INativeClassStruct klass;
        private readonly INativeMethodInfoStruct createMethod;
        private readonly INativeMethodInfoStruct release;
        private readonly INativeMethodInfoStruct abort;
        private readonly INativeMethodInfoStruct destroy;
        private readonly INativeMethodInfoStruct defaults;
        private readonly INativeMethodInfoStruct finalizer;
        private readonly INativeMethodInfoStruct dispose;

        /// <summary>
        /// Checks run in this order: platform and ABI, wrapper identity, module hashes,
        /// internal-call addresses, class layout, fields, methods, virtual slots, cleanup, and then
        /// the adapter entries. A throw at any step leaves no Binding cached.
        /// </summary>
        internal unsafe Binding(
            Il2CppInteropRuntime runtime, IntPtr domain, Type wrapper)
        {
            Runtime = runtime;
            Domain = domain;
            // The version-handler checks matter because later code casts raw field infos to the
            // 24_0 layout and reads method and class structs through the 29_1 handlers.
            if (!OperatingSystem.IsWindows() ||
                RuntimeInformation.ProcessArchitecture != Architecture.X64 ||
                runtime.UnityVersion != new Version(2022, 2, 16) ||
                !MatchesFrame() ||
                UnityVersionHandler.classStructHandler is not NativeClassStructHandler_29_1 ||
                UnityVersionHandler.fieldInfoStructHandler is not NativeFieldInfoStructHandler_24_0 ||
                UnityVersionHandler.methodInfoStructHandler is not NativeMethodInfoStructHandler_29_1 ||
                UnityVersionHandler.ParameterInfoHasNamePosToken())
            {
                throw new PlatformNotSupportedException(
                    "Web request creation requires the matched Windows x64 Unity 2022.2.16 metadata-29 ABI.");
            }

            if (wrapper.FullName != "UnityEngine.Networking.UnityWebRequest" ||
                wrapper.Assembly.GetName().Name != "UnityEngine.UnityWebRequestModule" ||
                wrapper.IsGenericType || wrapper.Assembly.IsDynamic ||
                wrapper.Assembly.IsCollectible)
                throw new ArgumentException(
                    "Web request construction requires the exact generated UnityWebRequest wrapper.", nameof(wrapper));
            wrapperType = wrapper;
            // Builds an Action<IntPtr> from ValidateWrapperIdentity<wrapper>, so the per-type
            // static store of the runtime wrapper type can be checked without knowing it at
            // compile time.
            validateWrapper = typeof(NativeWebRequestConstruction)
                .GetMethod(
                    nameof(ValidateWrapperIdentity),
                    BindingFlags.Static | BindingFlags.NonPublic)!
                .MakeGenericMethod(wrapper)
                .CreateDelegate<Action<IntPtr>>();

            using var process = Process.GetCurrentProcess();
            // SingleOrDefault returns null when no module has that name and throws when more than
            // one does. Either way, construction stops.
            using var player = process.Modules.Cast<ProcessModule>()
                .SingleOrDefault(module =>
                    string.Equals(module.ModuleName, "UnityPlayer.dll",
                        StringComparison.OrdinalIgnoreCase));
            if (player is null || string.IsNullOrEmpty(player.FileName))
                throw new NotSupportedException("The loaded UnityPlayer has no file identity.");
            // The whole file on disk is hashed with SHA-256 and compared with the uppercase hex
            // that Convert.ToHexString produces.
            RequireHash(player.FileName,
                "DD22770D205DF6125A8BE8F391DC8B55B2E7AE0B7BAABCFCCDDC3945A923EEB6");
            RequireHash(InjectorHelpers.Il2CppModule.FileName,
                "9BEED2673A205A07F9CB00A6911CA7B3372F74F98F8AA05D90A021423980AA9B");
            gameBase = InjectorHelpers.Il2CppModule.BaseAddress;

            Create = IL2CPP.il2cpp_resolve_icall(
                "UnityEngine.Networking.UnityWebRequest::Create");
            var releaseCallback = IL2CPP.il2cpp_resolve_icall(
                "UnityEngine.Networking.UnityWebRequest::Release");
            var abortCallback = IL2CPP.il2cpp_resolve_icall(
                "UnityEngine.Networking.UnityWebRequest::Abort");
            // Each internal call must resolve to a fixed offset inside the loaded UnityPlayer,
            // which ties the bindings to the hashed binary.
            if (Create != player.BaseAddress + 0x1F8440 ||
                releaseCallback != player.BaseAddress + 0x1F8490 ||
                abortCallback != player.BaseAddress + 0xF8B30)
                throw new NotSupportedException(
                    "Web request creation and cleanup differ from the inspected internal-call bindings.");

            var image = IL2CPP.GetIl2CppImage("UnityEngine.UnityWebRequestModule.dll");
            request = IL2CPP.GetIl2CppClass(
                "UnityEngine.UnityWebRequestModule.dll",
                "UnityEngine.Networking", "UnityWebRequest");
            // IsOriginalDefinition requires the class to be listed in this image and not injected.
            if (image == IntPtr.Zero || !IsOriginalDefinition(image, request))
                throw new NotSupportedException(
                    "The original native UnityWebRequest definition is unavailable.");
            var corlib = IL2CPP.il2cpp_get_corlib();
            var objectClass = IL2CPP.il2cpp_class_from_name(corlib, "System", "Object");
            var disposable = IL2CPP.il2cpp_class_from_name(
                corlib, "System", "IDisposable");
            pointer = Il2CppClassPointerStore<IntPtr>.NativeClassPtr;
            result = Il2CppClassPointerStore<Il2CppSystem.Void>.NativeClassPtr;
            if (objectClass == IntPtr.Zero || disposable == IntPtr.Zero ||
                pointer == IntPtr.Zero || result == IntPtr.Zero)
                throw new NotSupportedException(
                    "The native web request signature types are unavailable.");

            // The class is initialized before its instance size, vtable and interface offsets are
            // read below.
            InjectorHelpers.InitializeClass((Il2CppClass*)request);
            klass = UnityVersionHandler.Wrap((Il2CppClass*)request);
            // The layout expected here is a 64-byte instance, 14 fields, a parent of
            // System.Object, and IDisposable as the only interface at vtable offset 4 in a 5-slot
            // vtable.
            if (klass.ValueType || klass.EnumType || klass.IsGeneric ||
                IL2CPP.il2cpp_class_is_inflated(request) ||
                IL2CPP.il2cpp_class_get_type_token(request) != 0x200000C ||
                IL2CPP.il2cpp_class_get_parent(request) != objectClass ||
                klass.InstanceSize != 64 ||
                IL2CPP.il2cpp_class_instance_size(request) != 64 ||
                klass.FieldCount != 14 ||
                IL2CPP.il2cpp_class_get_flags(request) != 0x100009 ||
                klass.InterfaceCount != 1 || klass.ImplementedInterfaces == null ||
                *(IntPtr*)klass.ImplementedInterfaces != disposable ||
                klass.InterfaceOffsetsCount != 1 ||
                klass.InterfaceOffsets == null ||
                (IntPtr)klass.InterfaceOffsets->interfaceType != disposable ||
                klass.InterfaceOffsets->offset != 4 ||
                klass.VtableCount != 5)
                throw new NotSupportedException(
                    "The native web request layout or IDisposable contract changed.");
            ValidateFields(image);

            // The arguments are token, name, RVA from gameBase, return class, method flags and
            // implementation flags. For example, Create must return IntPtr and start at gameBase +
            // 0x4825A00.
            createMethod = RequireMethod(0x600004A, "Create",
                0x4825A00, pointer, 0x93, 0x1000);
            release = RequireMethod(0x600004B, "Release",
                0x4825A50, result, 0x81, 0x1000);
            destroy = RequireMethod(0x600004C, "InternalDestroy", 0x4825AA0,
                result, 0x83, 0);
            defaults = RequireMethod(0x600004D, "InternalSetDefaults",
                0x4825B40, result, 0x81, 0);
            finalizer = RequireMethod(0x6000051, "Finalize", 0x4825E70, result,
                0xC4, 0);
            dispose = RequireMethod(0x6000052, "Dispose", DisposeRva, result,
                0x1E6, 0);
            abort = RequireMethod(0x6000056, "Abort", 0x4826180, result, 0x86,
                0x1000);
            var objectFinalizer = UnityVersionHandler.Wrap((Il2CppMethodInfo*)
                IL2CPP.il2cpp_class_get_method_from_name(objectClass, "Finalize", 0));
            // Finalize must override System.Object's Finalize in slot 1. Dispose must sit in slot
            // 4, the single IDisposable slot given by the interface offset of 4 checked above.
            if (objectFinalizer == null || finalizer.Slot != objectFinalizer.Slot ||
                finalizer.Slot != 1 || dispose.Slot != 4 ||
                (finalizer.Flags & Il2CppMethodFlags.METHOD_ATTRIBUTE_VIRTUAL) == 0 ||
                (dispose.Flags & Il2CppMethodFlags.METHOD_ATTRIBUTE_VIRTUAL) == 0)
                throw new NotSupportedException(
                    "The native web request finalizer or Dispose slots changed.");

            // Also rerun for each instance in ValidateInstance.
            ValidateCleanup();
            validateWrapper(request);

            var getEntry = Marshal.GetDelegateForFunctionPointer<GetEntry>(
                NativeAnimationCall.GetNativeExport("Il2CppInterop_GetWebRequestEntry"));
            // The arguments are (abi, entry) as declared by GetEntry. Both entries must be
            // non-null before CreateMethod combines them.
            var createCall = getEntry(1, 0);
            var create = getEntry(1, 1);
            if (createCall == IntPtr.Zero || create == IntPtr.Zero)
                throw new NotSupportedException(
                    "The native web request adapter ABI is unavailable.");
            Method = CreateMethod(createCall, create);
        }

        /// <summary>
        /// Returns the raw native pointer of a fresh UnityWebRequest. Its field offsets are the
        /// ones checked in ValidateFields: m_Ptr at 0x10, the three handlers at 0x18 to 0x28, m_Uri
        /// at 0x30, and the three dispose flags at 0x38 to 0x3A. All of them must be zero.
        /// </summary>
        internal unsafe IntPtr ValidateInstance(Il2CppObjectBase value)
        {
            // The exact runtime type is required, so subclasses of the bound wrapper are rejected.
            if (value.GetType() != wrapperType)
                throw new ArgumentException(
                    "Web request construction requires the bound exact UnityWebRequest wrapper.",
                    nameof(value));
            validateWrapper(request);
            var p = value.Pointer;
            if (p == IntPtr.Zero || IL2CPP.il2cpp_object_get_class(p) != request ||
                RuntimeSpecificsStore.IsInjected(request))
                throw new ArgumentException(
                    "Web request construction requires the exact original native class.",
                    nameof(value));
            ValidateCleanup();
            if (*(IntPtr*)((byte*)p + 0x10) != IntPtr.Zero ||
                *(IntPtr*)((byte*)p + 0x18) != IntPtr.Zero ||
                *(IntPtr*)((byte*)p + 0x20) != IntPtr.Zero ||
                *(IntPtr*)((byte*)p + 0x28) != IntPtr.Zero ||
                *(IntPtr*)((byte*)p + 0x30) != IntPtr.Zero ||
                ((byte*)p)[0x38] != 0 || ((byte*)p)[0x39] != 0 ||
                ((byte*)p)[0x3A] != 0)
                throw new ArgumentException(
                    "Web request construction requires a fresh object with zero resource, handlers, URI and disposal flags.",
                    nameof(value));
            return p;
        }

        /// <summary>
        /// Scans every method of the class for the token rather than taking the first match, so a
        /// duplicate token throws. The match must then agree on owner, name, both method pointers
        /// equal to gameBase + rva, no generics, zero parameters, flags (read from the struct and
        /// from the API), implementation flags and return type.
        /// </summary>
        private unsafe INativeMethodInfoStruct RequireMethod(
            uint token, string name, int rva, IntPtr returnType, ushort flags,
            uint implementationFlags)
        {
            var found = IntPtr.Zero;
            var iterator = IntPtr.Zero;
            IntPtr method;
            while ((method = IL2CPP.il2cpp_class_get_methods(request, ref iterator)) != IntPtr.Zero)
            {
                if (IL2CPP.il2cpp_method_get_token(method) != token) continue;
                if (found != IntPtr.Zero)
                    throw new NotSupportedException(
                        "The native web request has duplicate method tokens.");
                found = method;
            }
            if (found == IntPtr.Zero)
                throw new NotSupportedException(
                    $"The native web request {name} method is unavailable.");

            var wrapped = UnityVersionHandler.Wrap((Il2CppMethodInfo*)found);
            var implementation = 0u;
            // The return value is the method attribute flags; the implementation flags come back
            // through the ref argument.
            var metadata = IL2CPP.il2cpp_method_get_flags(found, ref implementation);
            if ((IntPtr)wrapped.Class != request || wrapped.Token != token ||
                IL2CPP.il2cpp_method_get_name_(found) != name ||
                wrapped.MethodPointer != gameBase + rva ||
                wrapped.VirtualMethodPointer != gameBase + rva ||
                wrapped.InvokerMethod == IntPtr.Zero || wrapped.IsGeneric ||
                wrapped.IsInflated || wrapped.ParametersCount != 0 ||
                (ushort)wrapped.Flags != flags || metadata != flags ||
                implementation != implementationFlags ||
                !IsType((IntPtr)wrapped.ReturnType, returnType))
                throw new NotSupportedException(
                    $"The native web request {name} method changed its owner, token, implementation or signature.");
            return wrapped;
        }

        /// <summary>
        /// Checks the eight instance fields by name, token, offset and type, and then checks that
        /// every static field is one of the string literals.
        /// </summary>
        private unsafe void ValidateFields(IntPtr image)
        {
            var downloadClass = IL2CPP.GetIl2CppClass(
                "UnityEngine.UnityWebRequestModule.dll",
                "UnityEngine.Networking", "DownloadHandler");
            var uploadClass = IL2CPP.GetIl2CppClass(
                "UnityEngine.UnityWebRequestModule.dll",
                "UnityEngine.Networking", "UploadHandler");
            var certificateClass = IL2CPP.GetIl2CppClass(
                "UnityEngine.UnityWebRequestModule.dll",
                "UnityEngine.Networking", "CertificateHandler");
            var uriClass = IL2CPP.GetIl2CppClass(
                "System.dll", "System", "Uri");
            var boolean = Il2CppClassPointerStore<bool>.NativeClassPtr;
            var text = Il2CppClassPointerStore<string>.NativeClassPtr;
            if (!IsOriginalDefinition(image, downloadClass) ||
                !IsOriginalDefinition(image, uploadClass) ||
                !IsOriginalDefinition(image, certificateClass) ||
                uriClass == IntPtr.Zero || boolean == IntPtr.Zero ||
                text == IntPtr.Zero)
                throw new NotSupportedException(
                    "The native web request handler, URI or flag field types are unavailable.");
            RequireField("m_Ptr", 0x400001E, 0x10, pointer);
            RequireField("m_DownloadHandler", 0x400001F, 0x18, downloadClass);
            RequireField("m_UploadHandler", 0x4000020, 0x20, uploadClass);
            RequireField("m_CertificateHandler", 0x4000021, 0x28, certificateClass);
            RequireField("m_Uri", 0x4000022, 0x30, uriClass);
            RequireField("<disposeCertificateHandlerOnDispose>k__BackingField",
                0x4000029, 0x38, boolean);
            RequireField("<disposeDownloadHandlerOnDispose>k__BackingField",
                0x400002A, 0x39, boolean);
            RequireField("<disposeUploadHandlerOnDispose>k__BackingField",
                0x400002B, 0x3A, boolean);
            // Tokens 0x4000023 to 0x4000028 give six literals. Together with the eight instance
            // fields required above, that makes the 14 in klass.FieldCount.
            var iterator = IntPtr.Zero;
            var staticCount = 0;
            IntPtr field;
            while ((field = IL2CPP.il2cpp_class_get_fields(request, ref iterator)) != IntPtr.Zero)
            {
                var flags = (System.Reflection.FieldAttributes)
                    IL2CPP.il2cpp_field_get_flags(field);
                if ((flags & System.Reflection.FieldAttributes.Static) == 0) continue;
                var wrapped = (NativeFieldInfoStructHandler_24_0.Il2CppFieldInfo_24_0*)field;
                if ((flags & System.Reflection.FieldAttributes.Literal) == 0 ||
                    (IntPtr)wrapped->parent != request ||
                    wrapped->token < 0x4000023 || wrapped->token > 0x4000028 ||
                    !IsType((IntPtr)wrapped->type, text))
                    throw new NotSupportedException(
                        "The native web request static fields differ from their literal-only contract.");
                staticCount++;
            }
            if (staticCount != 6)
                throw new NotSupportedException(
                    "The native web request literal field count changed.");
        }

        /// <summary>
        /// The mask 0x50 is Static (0x10) plus Literal (0x40) from the ECMA field attributes, so an
        /// instance field must have neither.
        /// </summary>
        private unsafe void RequireField(string name, uint token, int offset, IntPtr expected)
        {
            var field = (NativeFieldInfoStructHandler_24_0.Il2CppFieldInfo_24_0*)
                IL2CPP.il2cpp_class_get_field_from_name(request, name);
            if (field == null || (IntPtr)field->parent != request || field->token != token ||
                field->offset != offset ||
                (IL2CPP.il2cpp_field_get_flags((IntPtr)field) & 0x50) != 0 ||
                !IsType((IntPtr)field->type, expected))
                throw new NotSupportedException(
                    $"The native web request {name} field changed its owner, token, offset or type.");
        }

        /// <summary>
        /// Returns true only when the type is neither by-ref nor pinned, has the same type kind as
        /// the expected class's type, and maps back to that exact class.
        /// </summary>
        private static unsafe bool IsType(IntPtr address, IntPtr expected)
        {
            if (address == IntPtr.Zero || expected == IntPtr.Zero) return false;
            var actual = UnityVersionHandler.Wrap((Il2CppTypeStruct*)address);
            var required = UnityVersionHandler.Wrap((Il2CppTypeStruct*)
                IL2CPP.il2cpp_class_get_type(expected));
            return required is not null && !actual.ByRef && !actual.Pinned &&
                   actual.Type == required.Type &&
                   IL2CPP.il2cpp_class_from_type(address) == expected;
        }

        /// <summary>
        /// Linear scan over every class in the image, so a class pointer from another image or an
        /// injected class is not accepted.
        /// </summary>
        private static bool IsOriginalDefinition(IntPtr image, IntPtr type)
        {
            if (type == IntPtr.Zero || IL2CPP.il2cpp_class_get_image(type) != image ||
                RuntimeSpecificsStore.IsInjected(type)) return false;
            var count = IL2CPP.il2cpp_image_get_class_count(image);
            for (uint i = 0; i < count; i++)
                if (IL2CPP.il2cpp_image_get_class(image, i) == type) return true;
            return false;
        }

        private static void RequireHash(string path, string expected)
        {
            using var file = File.OpenRead(path);
            using var sha256 = SHA256.Create();
            if (Convert.ToHexString(sha256.ComputeHash(file)) != expected)
                throw new NotSupportedException(
                    "The loaded native image does not match the inspected web request ownership contract.");
        }

        /// <summary>
        /// The fields take 8 + 8 + 4 + 256 = 276 bytes, which Pack = 8 rounds up to 280. Status
        /// sits at 16 and Error follows at 20.
        /// </summary>
        private static unsafe bool MatchesFrame()
        {
            return sizeof(CreateFrame) == 280 &&
                   Marshal.OffsetOf<CreateFrame>(nameof(CreateFrame.Create)) == 0 &&
                   Marshal.OffsetOf<CreateFrame>(nameof(CreateFrame.Instance)) == 8 &&
                   Marshal.OffsetOf<CreateFrame>(nameof(CreateFrame.Status)) == 16 &&
                   Marshal.OffsetOf<CreateFrame>(nameof(CreateFrame.Error)) == 20;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr GetEntry(uint abi, uint entry);
    }

    /// <summary>
    /// Holds a native-job reference and, where needed, an IL2CPP thread attachment for one call.
    /// Its parameterless constructor runs with new but not with default.
    /// </summary>
    private readonly struct RuntimeCallLease : IDisposable
    {
        internal readonly Il2CppInteropRuntime Runtime;
        internal readonly IntPtr Domain;
        private readonly IntPtr thread;

        public RuntimeCallLease()
        {
            Runtime = Il2CppInteropRuntime.Instance;
            Domain = IntPtr.Zero;
            thread = IntPtr.Zero;
            Runtime.RetainNativeJob();
            try
            {
                Domain = IL2CPP.il2cpp_domain_get();
                if (Domain == IntPtr.Zero)
                    throw new InvalidOperationException(
                        "No active IL2CPP domain is available.");
                // A thread is attached only when none is current, so Dispose detaches only threads
                // this lease attached.
                if (IL2CPP.il2cpp_thread_current() == IntPtr.Zero)
                {
                    thread = IL2CPP.il2cpp_thread_attach(Domain);
                    if (thread == IntPtr.Zero)
                        throw new InvalidOperationException(
                            "Could not attach the web request caller to IL2CPP.");
                }
            }
            catch
            {
                Runtime.ReleaseNativeJob();
                throw;
            }
        }

        public void Dispose()
        {
            try
            {
                // The job is released in finally even if the detach throws.
                if (thread != IntPtr.Zero) IL2CPP.il2cpp_thread_detach(thread);
            }
            finally
            {
                Runtime.ReleaseNativeJob();
            }
        }
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private unsafe struct CreateFrame
    {
        internal IntPtr Create;
        internal IntPtr Instance;
        internal uint Status;
        internal fixed byte Error[256];
    }
}

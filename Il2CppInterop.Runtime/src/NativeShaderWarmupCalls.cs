/*
 * Validates and calls Unity's native shader warm-up internal calls from managed code, and refuses
 * to run unless the OS, architecture, Unity version, player binary and IL2CPP layouts all match
 * one configuration. Both public entry points forward to Invoke, which differs only in the
 * collection argument and the from-collection flag. A CallLease retains a native job and attaches
 * the thread to IL2CPP when needed. GetBinding then builds or reuses one process-wide Binding
 * under Gate. Binding checks addresses, class identities and field layouts once, and leaves
 * per-call checks of thread, vertex wrapper type and object arguments to its validation methods.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo;
using Il2CppInterop.Runtime.Startup;
#pragma warning disable CS1591

namespace Il2CppInterop.Runtime.Injection;

/// <summary>Directly invokes Unity's exact ShaderWarmup ABI within a validated transaction.</summary>
public static partial class NativeShaderWarmupCalls
{
    /// <summary>
    /// Compared with Convert.ToHexString output, which is uppercase, so the string match is exact
    /// and case-sensitive.
    /// </summary>
    private const string PlayerHash = "DD22770D205DF6125A8BE8F391DC8B55B2E7AE0B7BAABCFCCDDC3945A923EEB6";
    /// <summary>
    /// Serializes creation of the shared binding and the first validation of each vertex wrapper
    /// type in VertexContract.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Stays null until a Binding constructor finishes; once set, it is never replaced.
    /// </summary>
    private static Binding binding;
    private static Binding GetBinding(CallLease lease)
    {
        lock (Gate)
        {
            // The runtime is compared by reference, so a new runtime instance or a different
            // domain makes every later call throw instead of reusing stale native pointers.
            if (binding != null && (!ReferenceEquals(binding.Runtime, lease.Runtime) || binding.Domain != lease.Domain))
                throw new NotSupportedException("Shader warm-up bindings cannot survive runtime or domain replacement.");
            // If the constructor throws, the assignment does not happen and binding stays null, so
            // the next call builds it again from scratch.
            return binding ??= new(lease.Runtime, lease.Domain);
        }
    }

    public static void Warmup<TVertex>(Il2CppObjectBase shader, Il2CppStructArray<TVertex> vertices, Func<Il2CppObjectBase, Exception> exceptionFactory)
        where TVertex : unmanaged
    {
        // A null collection with a false flag selects the direct warm-up path.
        Invoke(null, shader, vertices, false, exceptionFactory);
    }

    public static void WarmupFromCollection<TVertex>(Il2CppObjectBase collection, Il2CppObjectBase shader, Il2CppStructArray<TVertex> vertices, Func<Il2CppObjectBase, Exception> exceptionFactory)
        where TVertex : unmanaged
    {
        Invoke(collection, shader, vertices, true, exceptionFactory);
    }

    /// <summary>
    /// Takes a raw IL2CPP array pointer and checks its contents before they reach native code.
    /// </summary>
    private static unsafe void ValidateVertices(nint array)
    {
        var length = IL2CPP.il2cpp_array_length(array);
        // The byte length must equal the element count times 16, the descriptor size enforced on
        // the native VertexAttributeDescriptor layout; for example, 3 elements must occupy exactly
        // 48 bytes.
        if (length > int.MaxValue || IL2CPP.il2cpp_array_get_byte_length(array) != length * 16ul)
            throw new NotSupportedException("The shader vertex-description array has an incompatible extent.");
        // Element data is read starting 32 bytes past the array pointer, as four Int32 values per
        // element, matching offsets 0, 4, 8 and 12 of the descriptor.
        var description = (int*)((byte*)array + 32);
        for (uint i = 0; i < length; ++i, description += 4)
        {
            // The uint casts make negative values fail as large numbers; for example, -1 becomes
            // 4294967295 and exceeds 13. Allowed ranges are attribute 0..13, format 0..11,
            // dimension 1..4 and stream 0..3.
            if ((uint)description[0] > 13 || (uint)description[1] > 11 || description[2] < 1 || description[2] > 4 || (uint)description[3] > 3)
                throw new ArgumentOutOfRangeException("vertices", $"Vertex description {i} has an invalid attribute, format, dimension or stream.");
        }
    }

    /// <summary>
    /// MatchesFrame pins this layout: four pointers at 0..24, two uints at 32 and 36, and a
    /// 256-byte buffer at 40, for 296 bytes in total.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private unsafe struct WarmupFrame
    {
        internal nint Call;
        internal nint Collection;
        internal nint Shader;
        internal nint Vertices;
        internal uint FromCollection;
        internal uint Status;
        internal fixed byte Error[256];
    }

    /// <summary>
    /// Brackets each call. It keeps a native job retained on the runtime and ensures the thread is
    /// attached to IL2CPP for the call's duration.
    /// </summary>
    private readonly struct CallLease : IDisposable
    {
        internal readonly Il2CppInteropRuntime Runtime;
        internal readonly nint Domain;
        private readonly nint thread;
        public CallLease()
        {
            Runtime = Il2CppInteropRuntime.Instance;
            // Fields are zeroed first so that each one is definitely assigned on every path
            // through the try.
            Domain = IntPtr.Zero;
            thread = IntPtr.Zero;
            // The job is retained before any IL2CPP call, and the catch releases it, so a failed
            // constructor leaves the count balanced.
            Runtime.RetainNativeJob();
            try
            {
                Domain = IL2CPP.il2cpp_domain_get();
                if (Domain == IntPtr.Zero) throw new InvalidOperationException("No active IL2CPP domain is available.");
                // Only a thread that is not already attached gets attached, and only that attach
                // is undone later.
                if (IL2CPP.il2cpp_thread_current() == IntPtr.Zero)
                {
                    thread = IL2CPP.il2cpp_thread_attach(Domain);
                    if (thread == IntPtr.Zero) throw new InvalidOperationException("Could not attach the shader caller to IL2CPP.");
                }
            }
            catch { Runtime.ReleaseNativeJob(); throw; }
        }
        public void Dispose()
        {
            // The detach runs inside try so that the finally still releases the job even if
            // detaching throws.
            try { if (thread != IntPtr.Zero) IL2CPP.il2cpp_thread_detach(thread); }
            finally { Runtime.ReleaseNativeJob(); }
        }
    }

    private sealed partial class Binding
    {
        internal readonly Il2CppInteropRuntime Runtime;
        internal readonly nint Domain;
        /// <summary>
        /// Warmup and WarmupCollection hold the resolved internal-call addresses, each checked
        /// against a fixed offset from the UnityPlayer base.
        /// </summary>
        internal readonly nint Warmup;
        internal readonly nint WarmupCollection;
        internal readonly nint Shader;
        internal readonly nint Collection;
        internal readonly nint VertexArray;
        /// <summary>
        /// Holds the result of CreateMethod over the Shader class and the two adapter entries
        /// returned by the export.
        /// </summary>
        internal readonly nint Method;
        internal readonly MainThreadCheck IsMainThread;
        private readonly nint vertex;
        private readonly nint attribute;
        private readonly nint format;
        private readonly nint integer;
        /// <summary>
        /// Address inside UnityPlayer where a TLS slot index is stored. ValidateThread reads the
        /// index from it on each check.
        /// </summary>
        private readonly nint graphicsTlsIndex;
        /// <summary>
        /// Returns the calling thread's value for a TLS slot, which is zero when nothing is stored
        /// there.
        /// </summary>
        [DllImport("kernel32.dll", ExactSpelling = true)] private static extern nint TlsGetValue(uint index);

        internal unsafe Binding(Il2CppInteropRuntime runtime, nint domain)
        {
            Runtime = runtime;
            Domain = domain;
            // The cheap managed checks, including the frame layout, run before any module, file or
            // IL2CPP lookup.
            if (!OperatingSystem.IsWindows() || RuntimeInformation.ProcessArchitecture != Architecture.X64 ||
                runtime.UnityVersion != new Version(2022, 2, 16) || !MatchesFrame() ||
                !UnityVersionHandler.IsMetadataV29OrHigher || UnityVersionHandler.ParameterInfoHasNamePosToken())
                throw new PlatformNotSupportedException("Shader warm-up requires the matched Windows x64 Unity 2022.2.16 ABI.");
            using var process = Process.GetCurrentProcess();
            // SingleOrDefault throws if more than one loaded module has this name.
            using var module = process.Modules.Cast<ProcessModule>().SingleOrDefault(module => string.Equals(module.ModuleName, "UnityPlayer.dll", StringComparison.OrdinalIgnoreCase));
            if (module == null || string.IsNullOrEmpty(module.FileName))
                throw new NotSupportedException("The loaded UnityPlayer has no file identity.");
            // Hashes the file on disk named by the module, not the mapped image in memory.
            using (var stream = File.OpenRead(module.FileName))
            using (var sha = SHA256.Create())
                if (Convert.ToHexString(sha.ComputeHash(stream)) != PlayerHash)
                    throw new NotSupportedException("UnityPlayer does not match the inspected shader warm-up ABI.");
            Warmup = IL2CPP.il2cpp_resolve_icall("UnityEngine.Experimental.Rendering.ShaderWarmup::WarmupShader_Injected");
            WarmupCollection = IL2CPP.il2cpp_resolve_icall("UnityEngine.Experimental.Rendering.ShaderWarmup::WarmupShaderFromCollection_Injected");
            var mainThread = IL2CPP.il2cpp_resolve_icall("UnityEngine.Object::CurrentThreadIsMainThread");
            // All three addresses must sit at fixed offsets from the module base. The main-thread
            // delegate is created only after its address passes this check.
            if (Warmup != module.BaseAddress + 1379696 || WarmupCollection != module.BaseAddress + 1379936 || mainThread != module.BaseAddress + 1072960)
                throw new NotSupportedException("Shader warm-up internal calls differ from the inspected bindings.");
            IsMainThread = Marshal.GetDelegateForFunctionPointer<MainThreadCheck>(mainThread);
            graphicsTlsIndex = module.BaseAddress + 28907696;
            // Checking here means a binding can only be built on Unity's main thread while a
            // graphics device is present.
            ValidateThread();
            Shader = IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "UnityEngine", "Shader");
            Collection = IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "UnityEngine", "ShaderVariantCollection");
            var objectClass = IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "UnityEngine", "Object");
            if (Shader == IntPtr.Zero || Collection == IntPtr.Zero || objectClass == IntPtr.Zero)
                throw new NotSupportedException("Native shader warm-up object identities are unavailable.");
            InjectorHelpers.InitializeClass((Il2CppClass*)Shader);
            InjectorHelpers.InitializeClass((Il2CppClass*)Collection);
            InjectorHelpers.InitializeClass((Il2CppClass*)objectClass);
            // The minimum Object size of 24 covers the cached pointer at offset 16 plus its 8
            // bytes, the slot that ValidateCachedPointer checks and ValidateObject reads.
            if (IL2CPP.il2cpp_class_is_valuetype(Shader) || IL2CPP.il2cpp_class_is_valuetype(Collection) ||
                IL2CPP.il2cpp_class_is_valuetype(objectClass) || !IL2CPP.il2cpp_class_is_assignable_from(objectClass, Shader) ||
                !IL2CPP.il2cpp_class_is_assignable_from(objectClass, Collection) || IL2CPP.il2cpp_class_instance_size(objectClass) < 24)
                throw new NotSupportedException("Native shader warm-up objects have incompatible reference layouts.");
            ValidateCachedPointer(objectClass);
            // Int32 must be resolved before RequireEnum and the descriptor layout check, because
            // both compare against it.
            integer = IL2CPP.il2cpp_class_from_name(IL2CPP.il2cpp_get_corlib(), "System", "Int32");
            if (integer == IntPtr.Zero || integer != Il2CppClassPointerStore<int>.NativeClassPtr) throw new NotSupportedException("Native Int32 storage is unavailable.");
            NativeValueLayoutContract.ValidateLayout(integer, ManagedValueLayout.Create(typeof(int)));
            attribute = RequireEnum("VertexAttribute");
            format = RequireEnum("VertexAttributeFormat");
            vertex = IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "UnityEngine.Rendering", "VertexAttributeDescriptor");
            // The native names use angle-bracket backing fields with Int32 dimension and stream.
            // The 16-byte size and 4-byte alignment match the stride ValidateVertices assumes.
            NativeJobBindings.ValidateLayout(vertex, 16, 4, [("<attribute>k__BackingField", 0, attribute), ("<format>k__BackingField", 4, format),
                ("<dimension>k__BackingField", 8, integer), ("<stream>k__BackingField", 12, integer)]);
            VertexArray = IL2CPP.il2cpp_array_class_get(vertex, 1);
            var arrayType = VertexArray == IntPtr.Zero ? IntPtr.Zero : IL2CPP.il2cpp_class_get_type(VertexArray);
            // The class must be a single-dimension, zero-based, non-byref array whose element
            // class is exactly the descriptor.
            if (arrayType == IntPtr.Zero || IL2CPP.il2cpp_class_get_rank(VertexArray) != 1 || IL2CPP.il2cpp_type_is_byref(arrayType) ||
                IL2CPP.il2cpp_type_get_type(arrayType) != (uint)Il2CppTypeEnum.IL2CPP_TYPE_SZARRAY || IL2CPP.il2cpp_class_get_element_class(VertexArray) != vertex)
                throw new NotSupportedException("Native VertexAttributeDescriptor[] storage is unavailable.");
            var export = Marshal.GetDelegateForFunctionPointer<GetEntry>(NativeAnimationCall.GetNativeExport("Il2CppInterop_GetShaderWarmupEntry"));
            // The first argument selects the ABI, and the second selects the entry: 0 for the
            // direct call, 1 for the collection call.
            var direct = export(1, 0);
            var collection = export(1, 1);
            if (direct == IntPtr.Zero || collection == IntPtr.Zero) throw new NotSupportedException("The native shader warm-up adapter ABI is unavailable.");
            Method = CreateMethod(Shader, direct, collection);
        }

        internal unsafe void ValidateThread()
        {
            // IsMainThread returns a byte, and zero means the current thread is not Unity's main
            // thread.
            if (IsMainThread() == 0) throw new InvalidOperationException("Shader warm-up requires Unity's main thread.");
            // Dereferences the stored slot index and asks for this thread's value, and a zero
            // value is treated as no graphics device.
            if (TlsGetValue(*(uint*)graphicsTlsIndex) == IntPtr.Zero) throw new InvalidOperationException("Unity's graphics device is not available on the current thread.");
        }

        /// <summary>
        /// The static generic class gives each TVertex its own Owner slot, which records the
        /// Binding that validated that type.
        /// </summary>
        private static class VertexContract<TVertex> where TVertex : unmanaged
        {
            // Access requires Gate.
            internal static Binding Owner;
        }
        internal unsafe void ValidateVertexType<TVertex>() where TVertex : unmanaged
        {
            lock (Gate)
            {
                // The full reflection check runs only on the first call for each type. Later calls
                // just compare the owner.
                if (VertexContract<TVertex>.Owner == null)
                {
                    RequireGeneratedType(typeof(TVertex), "VertexAttributeDescriptor", vertex);
                    var layout = ManagedValueLayout.Create(typeof(TVertex));
                    NativeValueLayoutContract.ValidateLayout(vertex, layout);
                    if (sizeof(TVertex) != 16 || layout.Fields.Count != 4) throw new NotSupportedException("The generated vertex descriptor has incompatible fields.");
                    // The generated wrapper uses different names from the native fields. For
                    // example, index 2 must be "_dimension_k__BackingField" at offset 8.
                    string[] names = ["_attribute_k__BackingField", "_format_k__BackingField", "_dimension_k__BackingField", "_stream_k__BackingField"];
                    for (var i = 0; i < names.Length; ++i)
                    {
                        var field = layout.Fields[i];
                        if (field.Field.Name != names[i] || field.Offset != i * 4 || field.Layout.Size != 4 || field.Layout.Alignment != 4)
                            throw new NotSupportedException("The generated vertex descriptor differs from its native field layout.");
                        var type = field.Field.FieldType;
                        if (i < 2)
                        {
                            RequireGeneratedType(type, i == 0 ? "VertexAttribute" : "VertexAttributeFormat", i == 0 ? attribute : format);
                            if (!type.IsEnum || Enum.GetUnderlyingType(type) != typeof(int)) throw new NotSupportedException("Vertex attribute enums must use Int32 storage.");
                        }
                        else if (type != typeof(int)) throw new NotSupportedException("Vertex dimension and stream fields must use Int32 storage.");
                    }
                    // Set only after every check passes, so a failed validation leaves Owner null
                    // and the next call validates again.
                    VertexContract<TVertex>.Owner = this;
                }
                if (!ReferenceEquals(VertexContract<TVertex>.Owner, this)) throw new NotSupportedException("Vertex descriptor contracts cannot survive binding replacement.");
            }
            // These pointer-store checks run outside the lock on every call, not only the first
            // one.
            if (Il2CppClassPointerStore<TVertex>.NativeClassPtr != vertex ||
                (Il2CppClassPointerStore<TVertex>.CreatedTypeRedirect is { } redirect && redirect != typeof(TVertex)) ||
                Il2CppClassPointerStore<int>.NativeClassPtr != integer) throw new NotSupportedException("The vertex descriptor native identity or wrapper redirect changed.");
        }

        /// <summary>
        /// Returns the native pointer to pass on, or zero for an optional argument that is absent.
        /// </summary>
        internal unsafe nint ValidateObject(Il2CppObjectBase value, nint expected, string name, bool required)
        {
            // A null wrapper and a zero pointer are handled the same way.
            var pointer = value != null ? value.Pointer : IntPtr.Zero;
            if (pointer == IntPtr.Zero)
            {
                if (required) throw new ArgumentNullException(name);
                return IntPtr.Zero;
            }
            var actual = IL2CPP.il2cpp_object_get_class(pointer);
            if (actual == IntPtr.Zero || IL2CPP.il2cpp_class_is_valuetype(actual) || !IL2CPP.il2cpp_class_is_assignable_from(expected, actual))
                throw new ArgumentException("Shader warm-up requires the matching native Unity object.", name);
            // Reads the m_CachedPtr slot at offset 16. When it is zero, the native Unity object is
            // gone, and the argument is treated like a missing one.
            if (*(nint*)((byte*)pointer + 16) == IntPtr.Zero)
            {
                if (required) throw new ArgumentException("Shader warm-up requires a live Unity object.", name);
                return IntPtr.Zero;
            }
            return pointer;
        }

        /// <summary>
        /// Enums must be Int32-backed and reference-free, with a value size, alignment and array
        /// element size of 4.
        /// </summary>
        private unsafe nint RequireEnum(string name)
        {
            var type = IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "UnityEngine.Rendering", name);
            if (type == IntPtr.Zero || !IL2CPP.il2cpp_class_is_enum(type)) throw new NotSupportedException($"Native {name} enum storage is unavailable.");
            InjectorHelpers.InitializeClass((Il2CppClass*)type);
            var basetype = IL2CPP.il2cpp_class_enum_basetype(type);
            uint align = 0;
            if (basetype == IntPtr.Zero || IL2CPP.il2cpp_class_from_type(basetype) != integer || IL2CPP.il2cpp_class_has_references(type) ||
                IL2CPP.il2cpp_class_value_size(type, ref align) != 4 || align != 4 || IL2CPP.il2cpp_class_array_element_size(type) != 4)
                throw new NotSupportedException($"Native {name} must use Int32 value storage.");
            return type;
        }

        private static void RequireGeneratedType(Type type, string name, nint expected)
        {
            // Checks the managed name, the assembly, non-genericity and that the pointer store
            // maps the type to the expected native class.
            if (type.FullName != "UnityEngine.Rendering." + name || type.Assembly.GetName().Name != "UnityEngine.CoreModule" || type.IsGenericType ||
                expected == IntPtr.Zero || Il2CppClassPointerStore.GetNativeClassPointer(type) != expected)
                throw new NotSupportedException($"Shader warm-up requires the matching generated {name} identity.");
            // Reflection is needed because the type is only known at runtime, so the generic store
            // cannot be named directly.
            var redirect = (Type)typeof(Il2CppClassPointerStore<>).MakeGenericType(type).GetField("CreatedTypeRedirect").GetValue(null);
            if (redirect != null && redirect != type)
                throw new NotSupportedException($"Shader warm-up cannot use a redirected {name} wrapper.");
        }

        private static void ValidateCachedPointer(nint owner)
        {
            // The field must be declared on Object itself, must be an instance field, and must sit
            // at offset 16 with a non-byref IntPtr type.
            var field = IL2CPP.il2cpp_class_get_field_from_name(owner, "m_CachedPtr");
            if (field == IntPtr.Zero || IL2CPP.il2cpp_field_get_parent(field) != owner || (IL2CPP.il2cpp_field_get_flags(field) & (uint)System.Reflection.FieldAttributes.Static) != 0 ||
                IL2CPP.il2cpp_field_get_offset(field) != 16) throw new NotSupportedException("Unity Object's cached pointer has an incompatible offset or owner.");
            var type = IL2CPP.il2cpp_field_get_type(field);
            var expected = Il2CppClassPointerStore<nint>.NativeClassPtr;
            if (type == IntPtr.Zero || expected == IntPtr.Zero || IL2CPP.il2cpp_type_is_byref(type) || IL2CPP.il2cpp_class_from_type(type) != expected)
                throw new NotSupportedException("Unity Object's cached pointer has an incompatible type.");
        }
    }

    /// <summary>
    /// Called from the Binding constructor, so a managed layout mismatch stops setup before any
    /// native lookup.
    /// </summary>
    private static unsafe bool MatchesFrame() =>
        sizeof(WarmupFrame) == 296 && Marshal.OffsetOf<WarmupFrame>(nameof(WarmupFrame.Call)) == 0 &&
        Marshal.OffsetOf<WarmupFrame>(nameof(WarmupFrame.Collection)) == 8 && Marshal.OffsetOf<WarmupFrame>(nameof(WarmupFrame.Shader)) == 16 &&
        Marshal.OffsetOf<WarmupFrame>(nameof(WarmupFrame.Vertices)) == 24 && Marshal.OffsetOf<WarmupFrame>(nameof(WarmupFrame.FromCollection)) == 32 &&
        Marshal.OffsetOf<WarmupFrame>(nameof(WarmupFrame.Status)) == 36 && Marshal.OffsetOf<WarmupFrame>(nameof(WarmupFrame.Error)) == 40;
    /// <summary>
    /// On Windows x64 there is one native calling convention, so Cdecl here matches the platform
    /// default.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint GetEntry(uint abi, uint entry);
    /// <summary>
    /// Returns nonzero when the calling thread is Unity's main thread.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate byte MainThreadCheck();
}
#pragma warning restore CS1591

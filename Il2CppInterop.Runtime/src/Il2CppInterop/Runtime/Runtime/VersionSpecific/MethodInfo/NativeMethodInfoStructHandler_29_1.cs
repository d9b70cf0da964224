/*
 * Reads IL2CPP method records for metadata 29 in place. Wrap casts the raw MethodInfo pointer, and
 * each wrapper property dereferences it on every access, so the values follow the native record.
 * The audio provider code also copies and edits this struct directly, so it depends on the same
 * field order and sizes.
 */
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo;

public interface INativeMethodInfoStructHandler
{
    int Size();
    unsafe INativeMethodInfoStruct Wrap(Il2CppMethodInfo* method);
}

/// <summary>A MethodInfo read in place through its version's layout.</summary>
public unsafe interface INativeMethodInfoStruct
{
    nint Pointer { get; }
    /// <summary>
    /// The same address as Pointer, typed for calls that take an Il2CppMethodInfo.
    /// </summary>
    Il2CppMethodInfo* MethodInfoPointer { get; }
    nint MethodPointer { get; }
    nint VirtualMethodPointer { get; }
    nint InvokerMethod { get; }
    nint Name { get; }
    Il2CppClass* Class { get; }
    Il2CppTypeStruct* ReturnType { get; }
    uint Token { get; }
    Il2CppMethodFlags Flags { get; }
    ushort Slot { get; }
    int ParametersCount { get; }
    bool IsGeneric { get; }
    bool IsInflated { get; }
}

/// <summary>MethodInfo of IL2CPP metadata 29 (Unity 2022.2), x64: 88 bytes.</summary>
public sealed unsafe class NativeMethodInfoStructHandler_29_1 : INativeMethodInfoStructHandler
{
    public int Size() => sizeof(Il2CppMethodInfo_29_1);

    public INativeMethodInfoStruct Wrap(Il2CppMethodInfo* method) => new NativeMethodInfoStruct((Il2CppMethodInfo_29_1*)method);

    [StructLayout(LayoutKind.Sequential)]
    public struct Il2CppMethodInfo_29_1
    {
        public nint methodPointer;
        public nint virtualMethodPointer;
        public nint invoker_method;
        public nint name;
        public Il2CppClass* klass;
        public Il2CppTypeStruct* return_type;
        /// <summary>
        /// An array of parameters_count type pointers; no wrapper member exposes it.
        /// </summary>
        public Il2CppTypeStruct** parameters;

        /// <summary>The RGCTX data of an inflated method, else its metadata handle.</summary>
        public nint runtime_data;

        /// <summary>The Il2CppGenericMethod of an inflated method, else its generic container.</summary>
        public nint generic_data;

        public uint token;
        public Il2CppMethodFlags flags;
        public ushort iflags;
        public ushort slot;
        /// <summary>
        /// Stored in one byte, so a record describes at most 255 parameters; ParametersCount widens
        /// it to int.
        /// </summary>
        public byte parameters_count;
        public Bitfield0 _bitfield0;

        [Flags]
        public enum Bitfield0 : byte
        {
            /// <summary>
            /// The bits are numbered lowest first, as in the native bitfield. IsGeneric and
            /// IsInflated each test one bit and ignore the rest.
            /// </summary>
            is_generic = 1 << 0,
            is_inflated = 1 << 1,
            wrapper_type = 1 << 2,
            has_full_generic_sharing_signature = 1 << 3,
        }
    }

    private sealed class NativeMethodInfoStruct(Il2CppMethodInfo_29_1* native) : INativeMethodInfoStruct
    {
        public nint Pointer => (nint)native;
        public Il2CppMethodInfo* MethodInfoPointer => (Il2CppMethodInfo*)native;
        public nint MethodPointer => native->methodPointer;
        public nint VirtualMethodPointer => native->virtualMethodPointer;
        public nint InvokerMethod => native->invoker_method;
        public nint Name => native->name;
        public Il2CppClass* Class => native->klass;
        public Il2CppTypeStruct* ReturnType => native->return_type;
        public uint Token => native->token;
        public Il2CppMethodFlags Flags => native->flags;
        public ushort Slot => native->slot;
        public int ParametersCount => native->parameters_count;
        public bool IsGeneric => (native->_bitfield0 & Il2CppMethodInfo_29_1.Bitfield0.is_generic) != 0;
        public bool IsInflated => (native->_bitfield0 & Il2CppMethodInfo_29_1.Bitfield0.is_inflated) != 0;
    }
}

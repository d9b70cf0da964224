/*
 * Gives typed, in-place access to an IL2CPP class record for metadata 29 on x64. Wrap reinterprets
 * a raw Il2CppClass pointer as Il2CppClass_29_1 and returns a NativeClassStruct that holds that
 * pointer and copies nothing. Every getter dereferences the pointer on each call, so it sees the
 * record's current contents. The flag setters rewrite single bits of the shared native bitfield
 * bytes. The struct's field order and sizes must match the native layout exactly, because each
 * member offset, the VTable address and Size all follow from them.
 */
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Type;

namespace Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;

/// <summary>Il2CppClass of IL2CPP metadata 29 (Unity 2022.2), x64.</summary>
public sealed unsafe class NativeClassStructHandler_29_1 : INativeClassStructHandler
{
    /// <summary>
    /// Counts only the fixed record; the variable-length vtable that follows it is not included.
    /// </summary>
    public int Size() => sizeof(Il2CppClass_29_1);

    /// <summary>
    /// The pointer is cast without any null or layout check, so callers must pass only class
    /// records from a runtime that uses this layout.
    /// </summary>
    public INativeClassStruct Wrap(Il2CppClass* klass) => new NativeClassStruct((Il2CppClass_29_1*)klass);

    /// <summary>The record ends at 312, where the vtable starts.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Il2CppClass_29_1
    {
        public Il2CppImage* image;
        public nint gc_desc;
        public nint name;
        public nint namespaze;
        /// <summary>
        /// Embedded by value rather than pointed to, so this type record sits inside the class
        /// record and ByValArg wraps an address within this struct.
        /// </summary>
        public NativeTypeStructHandler_27_0.Il2CppType_27_0 byval_arg;
        public NativeTypeStructHandler_27_0.Il2CppType_27_0 this_arg;
        public Il2CppClass* element_class;
        public Il2CppClass* castClass;
        public Il2CppClass* declaringType;
        public Il2CppClass* parent;
        public void* generic_class;
        public Il2CppMetadataTypeHandle typeMetadataHandle;
        public void* interopData;
        public Il2CppClass* klass;
        public Il2CppFieldInfo* fields;
        public void* events;
        public Il2CppPropertyInfo* properties;
        public Il2CppMethodInfo** methods;
        public Il2CppClass** nestedTypes;
        public Il2CppClass** implementedInterfaces;
        public Il2CppInterfaceOffsetPair* interfaceOffsets;
        public nint static_fields;
        public nint rgctx_data;
        public Il2CppClass** typeHierarchy;
        public void* unity_user_data;
        /// <summary>
        /// Nothing in the wrapper reads the static-constructor fields. They keep their exact sizes
        /// because every later field's offset depends on them.
        /// </summary>
        public uint initializationExceptionGCHandle;
        public uint cctor_started;
        public uint cctor_finished_or_no_cctor;
        public nuint cctor_thread;
        public void* genericContainerHandle;
        public uint instance_size;
        public uint stack_slot_size;
        public uint actualSize;
        public uint element_size;
        public int native_size;
        public uint static_fields_size;
        public uint thread_static_fields_size;
        public int thread_static_fields_offset;
        public Il2CppClassAttributes flags;
        public uint token;
        /// <summary>
        /// The counts are stored as ushort, and the wrapper widens them to int, so they range from
        /// 0 to 65535.
        /// </summary>
        public ushort method_count;
        public ushort property_count;
        public ushort field_count;
        public ushort event_count;
        public ushort nested_type_count;
        public ushort vtable_count;
        public ushort interfaces_count;
        public ushort interface_offsets_count;
        public byte typeHierarchyDepth;
        public byte genericRecursionDepth;
        public byte rank;
        public byte minimumAlignment;
        public byte packingSize;
        /// <summary>
        /// On x64 the pointer fields give the struct 8-byte alignment, so sizeof includes trailing
        /// padding after these two flag bytes.
        /// </summary>
        public Bitfield0 _bitfield0;
        public Bitfield1 _bitfield1;

        [Flags]
        public enum Bitfield0 : byte
        {
            /// <summary>
            /// The bits are numbered lowest first, matching the native bitfield. Each enum is a
            /// whole byte, so Has and Set can mask single bits of it.
            /// </summary>
            initialized_and_no_error = 1 << 0,
            initialized = 1 << 1,
            enumtype = 1 << 2,
            nullabletype = 1 << 3,
            is_generic = 1 << 4,
            has_references = 1 << 5,
            init_pending = 1 << 6,
            size_init_pending = 1 << 7,
        }

        [Flags]
        public enum Bitfield1 : byte
        {
            /// <summary>
            /// Only seven bits are named. Set leaves the unnamed top bit as it was, because it only
            /// ORs in or masks out the chosen bit.
            /// </summary>
            size_inited = 1 << 0,
            has_finalize = 1 << 1,
            has_cctor = 1 << 2,
            is_blittable = 1 << 3,
            is_import_or_windows_runtime = 1 << 4,
            is_vtable_initialized = 1 << 5,
            is_byref_like = 1 << 6,
        }
    }

    /// <summary>
    /// Keeps only the raw pointer given to Wrap. Nothing here keeps the native record alive, so the
    /// record must outlive the wrapper.
    /// </summary>
    private sealed class NativeClassStruct(Il2CppClass_29_1* native) : INativeClassStruct
    {
        public nint Pointer => (nint)native;
        public Il2CppClass* ClassPointer => (Il2CppClass*)native;
        public Il2CppClass* Class => native->klass;
        public Il2CppImage* Image => native->image;
        public nint Name => native->name;
        public nint Namespace => native->namespaze;
        /// <summary>
        /// Wraps the embedded type's address, not a copy, so setting Data on the result rewrites
        /// this class record.
        /// </summary>
        public INativeTypeStruct? ByValArg => UnityVersionHandler.Wrap((Il2CppTypeStruct*)&native->byval_arg);
        public INativeTypeStruct? ThisArg => UnityVersionHandler.Wrap((Il2CppTypeStruct*)&native->this_arg);
        public Il2CppClass* ElementClass => native->element_class;
        public Il2CppClass* DeclaringType => native->declaringType;
        public Il2CppClass* Parent => native->parent;
        public Il2CppFieldInfo* Fields => native->fields;
        public Il2CppMethodInfo** Methods => native->methods;
        public Il2CppClass** ImplementedInterfaces => native->implementedInterfaces;
        public Il2CppInterfaceOffsetPair* InterfaceOffsets => native->interfaceOffsets;
        public Il2CppClass** TypeHierarchy => native->typeHierarchy;
        public uint InstanceSize => native->instance_size;
        public uint ActualSize => native->actualSize;
        public int NativeSize => native->native_size;
        public Il2CppClassAttributes Flags => native->flags;
        public int MethodCount => native->method_count;
        public int FieldCount => native->field_count;
        public int VtableCount => native->vtable_count;
        public int InterfaceCount => native->interfaces_count;
        public int InterfaceOffsetsCount => native->interface_offsets_count;
        public int TypeHierarchyDepth => native->typeHierarchyDepth;
        /// <summary>
        /// Read from the valuetype modifier bit of the embedded byval_arg, not from the class's own
        /// flag bytes.
        /// </summary>
        public bool ValueType => native->byval_arg.ValueType;
        public bool EnumType => Has(Il2CppClass_29_1.Bitfield0.enumtype);
        public bool IsGeneric => Has(Il2CppClass_29_1.Bitfield0.is_generic);
        public bool HasFinalize => Has(Il2CppClass_29_1.Bitfield1.has_finalize);
        /// <summary>
        /// Pointer arithmetic on the typed pointer steps by sizeof(Il2CppClass_29_1), so this is
        /// the first byte after the fixed record, where the vtable entries begin.
        /// </summary>
        public nint VTable => (nint)(native + 1);

        /// <summary>
        /// Each setter does an unlocked read-modify-write of the whole flag byte. Callers must not
        /// change flags in the same byte from two threads at once.
        /// </summary>
        public bool Initialized
        {
            get => Has(Il2CppClass_29_1.Bitfield0.initialized);
            set => Set(Il2CppClass_29_1.Bitfield0.initialized, value);
        }

        public bool InitializedAndNoError
        {
            get => Has(Il2CppClass_29_1.Bitfield0.initialized_and_no_error);
            set => Set(Il2CppClass_29_1.Bitfield0.initialized_and_no_error, value);
        }

        public bool SizeInited
        {
            get => Has(Il2CppClass_29_1.Bitfield1.size_inited);
            set => Set(Il2CppClass_29_1.Bitfield1.size_inited, value);
        }

        public bool IsVtableInitialized
        {
            get => Has(Il2CppClass_29_1.Bitfield1.is_vtable_initialized);
            set => Set(Il2CppClass_29_1.Bitfield1.is_vtable_initialized, value);
        }

        /// <summary>
        /// True when the given bit is set, whatever the other bits hold.
        /// </summary>
        private bool Has(Il2CppClass_29_1.Bitfield0 bit) => (native->_bitfield0 & bit) != 0;
        private bool Has(Il2CppClass_29_1.Bitfield1 bit) => (native->_bitfield1 & bit) != 0;

        /// <summary>
        /// Example: with the byte at 0b0000_0011 and bit initialized (0b10), value false gives
        /// 0b0000_0001, and true leaves the byte at 0b0000_0011.
        /// </summary>
        private void Set(Il2CppClass_29_1.Bitfield0 bit, bool value) =>
            native->_bitfield0 = value ? native->_bitfield0 | bit : native->_bitfield0 & ~bit;

        private void Set(Il2CppClass_29_1.Bitfield1 bit, bool value) =>
            native->_bitfield1 = value ? native->_bitfield1 | bit : native->_bitfield1 & ~bit;
    }
}

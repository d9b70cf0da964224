using Il2CppInterop.Runtime.Runtime.VersionSpecific.Type;

namespace Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;

public interface INativeClassStructHandler
{
    int Size();
    unsafe INativeClassStruct Wrap(Il2CppClass* klass);
}

/// <summary>An Il2CppClass read and written in place through its version's layout.</summary>
public unsafe interface INativeClassStruct
{
    nint Pointer { get; }
    Il2CppClass* ClassPointer { get; }

    /// <summary>The class's own klass field, which points back at the class once it is set up.</summary>
    Il2CppClass* Class { get; }

    Il2CppImage* Image { get; }
    nint Name { get; }
    nint Namespace { get; }
    INativeTypeStruct? ByValArg { get; }
    INativeTypeStruct? ThisArg { get; }
    Il2CppClass* ElementClass { get; }
    Il2CppClass* DeclaringType { get; }
    Il2CppClass* Parent { get; }
    Il2CppFieldInfo* Fields { get; }
    Il2CppMethodInfo** Methods { get; }
    Il2CppClass** ImplementedInterfaces { get; }
    Il2CppInterfaceOffsetPair* InterfaceOffsets { get; }
    Il2CppClass** TypeHierarchy { get; }
    uint InstanceSize { get; }
    uint ActualSize { get; }
    int NativeSize { get; }
    Il2CppClassAttributes Flags { get; }
    int MethodCount { get; }
    int FieldCount { get; }
    int VtableCount { get; }
    int InterfaceCount { get; }
    int InterfaceOffsetsCount { get; }
    int TypeHierarchyDepth { get; }
    bool ValueType { get; }
    bool EnumType { get; }
    bool IsGeneric { get; }
    bool HasFinalize { get; }
    bool Initialized { get; set; }
    bool InitializedAndNoError { get; set; }
    bool SizeInited { get; set; }
    bool IsVtableInitialized { get; set; }

    /// <summary>The address of the first VirtualInvokeData, right after the class record.</summary>
    nint VTable { get; }
}

/// <summary>One entry of a class's interface offset table.</summary>
public unsafe struct Il2CppInterfaceOffsetPair
{
    public Il2CppClass* interfaceType;
    public int offset;
}

/// <summary>The class's metadata definition handle, a single pointer.</summary>
public unsafe struct Il2CppMetadataTypeHandle
{
    public void* dummy;
}

using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime.Runtime;

// Native IL2CPP records. The opaque ones are only ever handled through pointers, whose layout the
// version-specific handlers read.
public struct Il2CppClass;
public struct Il2CppMethodInfo;
public struct Il2CppTypeStruct;
public struct Il2CppFieldInfo;
public struct Il2CppPropertyInfo;
public struct Il2CppImage;
public struct Il2CppAssembly;

/// <summary>The object header: class pointer, then monitor.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct Il2CppObject
{
    public nint klass;
    public nint monitor;
}

/// <summary>One vtable slot: the code to call and the method it implements.</summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct VirtualInvokeData
{
    public nint methodPtr;
    public Il2CppMethodInfo* method;
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct Il2CppGenericInst
{
    public uint type_argc;
    public Il2CppTypeStruct** type_argv;
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct Il2CppGenericContext
{
    public Il2CppGenericInst* class_inst;
    public Il2CppGenericInst* method_inst;
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct Il2CppGenericMethod
{
    public Il2CppMethodInfo* methodDefinition;
    public Il2CppGenericContext context;
}

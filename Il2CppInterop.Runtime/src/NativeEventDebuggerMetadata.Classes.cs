/*
 * Builds native IL2CPP class structures by hand. CreateClass derives a class from a parent,
 * appends fields after the parent's instance storage, sets the size, reference and initialization
 * flags itself, and registers the class in the shared tokens table. AttachReplayInterfaces then
 * takes such a class, created with five added vtable slots, and makes it implement
 * IEnumerator<object>, IDisposable and IEnumerator. It writes the interface and offset tables,
 * builds five explicit method infos, fills the vtable slots that start at the parent's vtable
 * count, and records a ReplayDispatch keyed by each method pointer. Native memory and names come
 * from the shared Allocate and String helpers.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo;

namespace Il2CppInterop.Runtime.Injection;

internal sealed unsafe partial class NativeEventDebuggerMetadata
{
    /// <summary>
    /// A class over parent whose fields follow the parent's storage in order, each at the next
    /// offset its alignment allows. A class nested in declaringType is private and sealed and has
    /// addedSlots vtable slots after its parent's for AttachReplayInterfaces to fill. The class is
    /// initialized on return.
    /// </summary>
    INativeClassStruct CreateClass(
        string name,
        INativeClassStruct parent,
        bool serializable,
        Field[] fields,
        int addedSlots,
        nint declaringType)
    {
        // Public and NestedPublic together are the metadata encoding of nested private.
        Il2CppClassAttributes flags = Il2CppClassAttributes.TYPE_ATTRIBUTE_BEFORE_FIELD_INIT |
            (serializable ? Il2CppClassAttributes.TYPE_ATTRIBUTE_SERIALIZABLE : 0) |
            (declaringType == nint.Zero ? 0 : Il2CppClassAttributes.TYPE_ATTRIBUTE_PUBLIC |
                Il2CppClassAttributes.TYPE_ATTRIBUTE_NESTED_PUBLIC |
                Il2CppClassAttributes.TYPE_ATTRIBUTE_SEALED);
        // A nested class gets an empty namespace and is placed through declaringType, while a
        // top-level one goes in the graph's Namespace; addedSlots extends the vtable past the
        // parent's.
        NativeClassStructHandler_29_1.Il2CppClass_29_1* klass = ClassInjector.DeriveClass(
            parent.Pointer, name, declaringType == nint.Zero ? Namespace : "", flags,
            Allocate, String, addedSlots);
        // Image and declaring type are set after derivation; a declaringType of zero leaves the
        // class top-level.
        klass->image = (Il2CppImage*)Image;
        klass->declaringType = (Il2CppClass*)declaringType;
        (string Name, nint Class, int Offset, ushort Attributes)[] native =
            new (string Name, nint Class, int Offset, ushort Attributes)[fields.Length];
        // Offsets start at the parent's instance size, so new fields never overlap inherited
        // storage. Example: with a parent size of 16, an int (size 4, alignment 4) lands at 16 and
        // end becomes 20; a following 8-aligned long lands at 24 and end becomes 32.
        int end = (int)parent.InstanceSize;
        // Starts from the parent's answer; each new field whose class is not a value type sets it,
        // while value-type fields leave it unchanged.
        bool references = IL2CPP.il2cpp_class_has_references(parent.Pointer);
        for (int index = 0; index < fields.Length; index++)
        {
            (string fieldName, FieldType type, FieldAttributes attributes) = fields[index];
            int offset = Align(end, type.Alignment);
            // Each entry keeps the field's class, computed offset and attributes narrowed to 16
            // bits, in the order of fields.
            native[index] = (fieldName, type.Class, offset, (ushort)attributes);
            end = offset + type.Size;
            references |= !IL2CPP.il2cpp_class_is_valuetype(type.Class);
        }
        ClassInjector.AttachFields(klass, native, Allocate, String);
        // The total is rounded up to pointer size and written to both sizes: with 8-byte pointers,
        // an end of 20 gives 24. With no fields, the parent's size is kept, rounded the same way.
        klass->instance_size = klass->actualSize = (uint)Align(end, nint.Size);
        // References in the new fields are traced conservatively: no GC descriptor describes them.
        if (fields.Length != 0) klass->gc_desc = nint.Zero;
        // Assigned rather than combined, so any flag DeriveClass left here is cleared;
        // has_references follows the scan above.
        klass->_bitfield0 =
            NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield0.initialized_and_no_error |
            NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield0.initialized |
            (references ? NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield0.has_references : 0);
        // Size and vtable are marked as set up, since both are fixed at this point.
        klass->_bitfield1 =
            NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield1.size_inited |
            NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield1.is_vtable_initialized;
        // Registers the class as a reference type in the shared tokens table before it is
        // returned.
        ClassInjector.SetPreparedType(klass, tokens, valueType: false);
        return UnityVersionHandler.Wrap((Il2CppClass*)klass)!;
    }

    /// <summary>
    /// Makes a replay iterator an IEnumerator&lt;object&gt;, IDisposable and IEnumerator, in the
    /// five slots after its parent's, and gives it the five explicit implementations in
    /// ReplayMethod order, each served by the callback target of its shape.
    /// </summary>
    void AttachReplayInterfaces(INativeClassStruct klass)
    {
        // Class pointers used as return types: object for both get_Current methods, bool for
        // MoveNext, and void for Reset and Dispose.
        nint objectClass = Il2CppClassPointerStore<Il2CppSystem.Object>.NativeClassPtr;
        nint boolean = Il2CppClassPointerStore<bool>.NativeClassPtr;
        nint @void = Il2CppClassPointerStore<Il2CppSystem.Void>.NativeClassPtr;
        INativeClassStruct generic = RequireReplayInterface(
            RequireReplayGeneric("System.Collections.Generic.IEnumerator`1", true, objectClass).Class,
            1, 2, true);
        INativeClassStruct disposable = RequireReplayInterface(
            IL2CPP.GetIl2CppClass("mscorlib.dll", "System", "IDisposable"), 1, 0, false);
        INativeClassStruct enumerator = RequireReplayInterface(
            IL2CPP.GetIl2CppClass("mscorlib.dll", "System.Collections", "IEnumerator"), 3, 0, false);
        // Declarations are in ReplayMethod order and must line up index by index with bodies
        // below, because each method takes its return type and special-name flag from the
        // declaration at the same index.
        INativeMethodInfoStruct[] declarations = new[]
        {
            RequireReplayInterfaceMethod(
                enumerator, "MoveNext", 0, boolean, Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN, false, false),
            RequireReplayInterfaceMethod(
                generic, "get_Current", 0, objectClass, Il2CppTypeEnum.IL2CPP_TYPE_OBJECT, true, true),
            RequireReplayInterfaceMethod(
                enumerator, "get_Current", 1, objectClass, Il2CppTypeEnum.IL2CPP_TYPE_OBJECT, false, true),
            RequireReplayInterfaceMethod(
                enumerator, "Reset", 2, @void, Il2CppTypeEnum.IL2CPP_TYPE_VOID, false, false),
            RequireReplayInterfaceMethod(
                disposable, "Dispose", 0, @void, Il2CppTypeEnum.IL2CPP_TYPE_VOID, false, false),
        };
        INativeClassStruct parent = UnityVersionHandler.Wrap(klass.Parent)!;
        // New slots begin right after the parent's vtable. Example: with a parent count of 4,
        // generic get_Current takes 4, Dispose 5, MoveNext 6, non-generic get_Current 7 and Reset
        // 8.
        int first = parent.VtableCount;
        NativeClassStructHandler_29_1.Il2CppClass_29_1* raw =
            (NativeClassStructHandler_29_1.Il2CppClass_29_1*)klass.Pointer;
        // The three interfaces, in the same order as the offset pairs below.
        raw->implementedInterfaces = (Il2CppClass**)Allocate(3 * nint.Size);
        raw->implementedInterfaces[0] = generic.ClassPointer;
        raw->implementedInterfaces[1] = disposable.ClassPointer;
        raw->implementedInterfaces[2] = enumerator.ClassPointer;
        raw->interfaces_count = 3;
        // IEnumerator<object> and IDisposable each own one slot, so IEnumerator starts at first +
        // 2 and spans its three methods through first + 4, matching the slots given in bodies.
        raw->interfaceOffsets =
            (Il2CppInterfaceOffsetPair*)Allocate(3 * sizeof(Il2CppInterfaceOffsetPair));
        raw->interfaceOffsets[0] = new Il2CppInterfaceOffsetPair
        {
            interfaceType = generic.ClassPointer, offset = first
        };
        raw->interfaceOffsets[1] = new Il2CppInterfaceOffsetPair
        {
            interfaceType = disposable.ClassPointer, offset = first + 1
        };
        raw->interfaceOffsets[2] = new Il2CppInterfaceOffsetPair
        {
            interfaceType = enumerator.ClassPointer, offset = first + 2
        };
        raw->interface_offsets_count = 3;

        (nint Target, nint Invoker) action = NativeCallbackExceptions.GetDirectTarget(0);
        (nint Target, nint Invoker) current = NativeCallbackExceptions.GetReferenceFactoryTarget();
        (string Name, int Slot, (nint, nint) Entries, nint Body)[] bodies =
            new (string Name, int Slot, (nint, nint) Entries, nint Body)[]
            {
                ("MoveNext", first + 2, NativeCallbackExceptions.GetBooleanTarget(),
                    (nint)(delegate* unmanaged[Cdecl]<nint, nint, byte>)&ReplayMoveNext),
                ("System.Collections.Generic.IEnumerator<System.Object>.get_Current", first,
                    current, (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint>)&ReplayGenericCurrent),
                ("System.Collections.IEnumerator.get_Current", first + 3, current,
                    (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint>)&ReplayCurrent),
                ("System.Collections.IEnumerator.Reset", first + 4, action,
                    (nint)(delegate* unmanaged[Cdecl]<nint, nint, void>)&ReplayReset),
                ("System.IDisposable.Dispose", first + 1, action,
                    (nint)(delegate* unmanaged[Cdecl]<nint, nint, void>)&ReplayDispose),
            };
        // Private, final, virtual and a new slot: explicit interface implementations.
        const Il2CppMethodFlags explicitImplementation = Il2CppMethodFlags.METHOD_ATTRIBUTE_PRIVATE |
            (Il2CppMethodFlags)0x0020 | Il2CppMethodFlags.METHOD_ATTRIBUTE_VIRTUAL |
            Il2CppMethodFlags.METHOD_ATTRIBUTE_HIDE_BY_SIG | Il2CppMethodFlags.METHOD_ATTRIBUTE_NEW_SLOT;
        Il2CppMethodInfo** methods = (Il2CppMethodInfo**)Allocate(bodies.Length * nint.Size);
        VirtualInvokeData* vtable = (VirtualInvokeData*)klass.VTable;
        for (int index = 0; index < bodies.Length; index++)
        {
            (string implementation, int slot, (nint, nint) entries, nint body) = bodies[index];
            // Flags combine the explicit-implementation set with only the declaration's
            // special-name bit, so an accessor such as get_Current keeps it; none of the five
            // takes parameters.
            NativeMethodInfoStructHandler_29_1.Il2CppMethodInfo_29_1* method =
                NativeCallbackExceptions.CreateTargetMethod(
                    klass.ClassPointer, String(implementation),
                    explicitImplementation |
                        (declarations[index].Flags & Il2CppMethodFlags.METHOD_ATTRIBUTE_SPECIAL_NAME),
                    (nint)declarations[index].ReturnType, Array.Empty<nint>(), entries, body, Allocate);
            // The slot stored on the method and the vtable index written below must agree.
            method->slot = (ushort)slot;
            methods[index] = (Il2CppMethodInfo*)method;
            // The vtable entry calls the method's virtual entry point, paired with the method info
            // itself.
            vtable[slot] = new VirtualInvokeData
            {
                methodPtr = method->virtualMethodPointer, method = methods[index]
            };
        }
        // The five method infos become the class's method table, replacing whatever DeriveClass
        // left there.
        raw->methods = methods;
        raw->method_count = (ushort)bodies.Length;

        // The class name picks the phase: ReplayAwaitName gives 0, ReplayDoName gives 1, and any
        // other name gives 2. Only phase 0 inserts ReplayDisplayName and a plus sign after
        // ReplayOwnerName in the dispatch's name.
        string name = Marshal.PtrToStringUTF8(klass.Name)!;
        int phase = name == ReplayAwaitName ? 0 : name == ReplayDoName ? 1 : 2;
        ReplayDispatch dispatch = new ReplayDispatch(this, klass.Pointer,
            ReplayOwnerName + (phase == 0 ? ReplayDisplayName + "+" : "") + name, methods);
        // One dispatch is kept per phase; attaching another class of the same phase replaces the
        // earlier entry.
        replayDispatches[phase] = dispatch;
        // Each method pointer maps back to its dispatch, so a lookup by method finds the iterator
        // class it belongs to.
        foreach (nint method in dispatch.Methods) ReplayMethods[method] = dispatch;
    }
}

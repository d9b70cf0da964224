/*
 * Builds a nested class named ValuesEnum from a closed ValuesDiscrete<int> class and gives it a
 * constructor and two overrides of UpdateComputedStyle. CreateClass derives the record, points it
 * at this graph's image and declaring class, and assigns its prepared type data. AttachMethods
 * then allocates the method table, places each override into the inherited vtable slot it keeps,
 * and keys every method record back to this instance in the shared Methods map. Override copies an
 * abstract declaration, rebinds it to the new class and swaps its entry points for a callback
 * target and a trampoline body.
 */
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo;

namespace Il2CppInterop.Runtime.Injection;

internal sealed unsafe partial class NativeStyleEnumMetadata
{
    /// <summary>
    /// The private nested ValuesEnum under ValuesDiscrete&lt;int&gt;: its record, layout and vtable
    /// are the closed base's, its type data a token of this graph.
    /// </summary>
    INativeClassStruct CreateClass(INativeClassStruct discrete)
    {
        // Public and NestedPublic together are the metadata encoding of nested private.
        var klass = ClassInjector.DeriveClass(discrete.Pointer, "ValuesEnum", "",
            Il2CppClassAttributes.TYPE_ATTRIBUTE_PUBLIC | Il2CppClassAttributes.TYPE_ATTRIBUTE_NESTED_PUBLIC |
            Il2CppClassAttributes.TYPE_ATTRIBUTE_BEFORE_FIELD_INIT, Allocate, String);
        klass->image = (Il2CppImage*)image;
        klass->declaringType = (Il2CppClass*)OwnerClass;
        // valueType: false records the derived class as a reference type in its prepared type
        // data.
        ClassInjector.SetPreparedType(klass, tokens, valueType: false);
        return UnityVersionHandler.Wrap((Il2CppClass*)klass)!;
    }

    /// <summary>
    /// The constructor and the two UpdateComputedStyle overrides, each served by the callback
    /// target of its shape. An override copies its abstract declaration, keeps its slot and
    /// replaces the inherited placeholder there.
    /// </summary>
    void AttachMethods(INativeClassStruct klass, INativeClassStruct discrete, INativeMethodInfoStruct update,
        INativeMethodInfoStruct updateOne)
    {
        var action = NativeCallbackExceptions.GetDirectTarget(0);
        // One pointer per Operation, sized from the methods array, which the loop below fills at
        // the same indices.
        var table = (Il2CppMethodInfo**)Allocate(methods.Length * IntPtr.Size);
        table[(int)Operation.Construct] = (Il2CppMethodInfo*)NativeCallbackExceptions.CreateTargetMethod(klass.ClassPointer,
            String(".ctor"), Il2CppMethodFlags.METHOD_ATTRIBUTE_PUBLIC | Il2CppMethodFlags.METHOD_ATTRIBUTE_HIDE_BY_SIG |
            Il2CppMethodFlags.METHOD_ATTRIBUTE_SPECIAL_NAME | Il2CppMethodFlags.METHOD_ATTRIBUTE_RT_SPECIAL_NAME,
            IL2CPP.il2cpp_class_get_type(Il2CppClassPointerStore<Il2CppSystem.Void>.NativeClassPtr), [], action,
            (nint)(delegate* unmanaged[Cdecl]<nint, nint, void>)&Construct, Allocate);
        table[(int)Operation.UpdateAll] = Override(klass, update, action, (nint)(delegate* unmanaged[Cdecl]<nint, nint, void>)&UpdateAll);
        // UpdateOne takes a non-ref int argument, so it uses the scalar target for that kind
        // instead of the direct target used by the other two methods.
        table[(int)Operation.UpdateOne] = Override(klass, updateOne, NativeCallbackExceptions.GetScalarTarget(
                NativeCallbackExceptions.GetScalarArgumentKind(typeof(int), false)!.Value),
            (nint)(delegate* unmanaged[Cdecl]<nint, int, nint, void>)&UpdateOne);
        var vtable = (VirtualInvokeData*)klass.VTable;
        for (int i = 0; i < methods.Length; i++)
        {
            var record = (NativeMethodInfoStructHandler_29_1.Il2CppMethodInfo_29_1*)table[i];
            // A record whose slot is ushort.MaxValue, or lies beyond the base vtable, is left out
            // of the vtable; any other slot has the inherited placeholder overwritten.
            if (record->slot != ushort.MaxValue && record->slot < discrete.VtableCount)
                vtable[record->slot] = new VirtualInvokeData { methodPtr = record->virtualMethodPointer, method = table[i] };
            methods[i] = (nint)record;
            // Each record is keyed back to this instance in the shared Methods map.
            Methods[(nint)record] = this;
        }
        var native = (NativeClassStructHandler_29_1.Il2CppClass_29_1*)klass.Pointer;
        // The table and its count are set only after every entry has been filled.
        native->methods = table;
        native->method_count = (ushort)methods.Length;
    }

    Il2CppMethodInfo* Override(INativeClassStruct klass, INativeMethodInfoStruct declaration, (nint Target, nint Invoker) entries, nint body)
    {
        var record = (NativeCallbackExceptions.TargetMethod*)Allocate(sizeof(NativeCallbackExceptions.TargetMethod));
        Copy((void*)declaration.Pointer, &record->Metadata, sizeof(NativeMethodInfoStructHandler_29_1.Il2CppMethodInfo_29_1));
        record->Metadata.klass = klass.ClassPointer;
        // Clearing the abstract flag and the layout mask keeps the copied slot instead of claiming
        // a new one.
        record->Metadata.flags &= ~(Il2CppMethodFlags.METHOD_ATTRIBUTE_ABSTRACT | Il2CppMethodFlags.METHOD_ATTRIBUTE_VTABLE_LAYOUT_MASK);
        // The direct and virtual pointers both go to the shared target; the method-specific body
        // is held in Trampoline after the record.
        record->Metadata.methodPointer = record->Metadata.virtualMethodPointer = entries.Target;
        record->Metadata.invoker_method = entries.Invoker;
        record->Trampoline = body;
        return (Il2CppMethodInfo*)record;
    }
}

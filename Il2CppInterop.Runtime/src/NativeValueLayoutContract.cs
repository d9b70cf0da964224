/*
 * Checks that an IL2CPP value type has the same memory layout as a managed description of it.
 * ValidateLayout compares size, alignment and array element size, and rejects types that hold
 * references. ValidateExistingLayout runs that check and then walks the native instance fields. It
 * matches each field by name to a managed field and recurses into that field's type, sharing one
 * visited set across the whole walk.
 */
using System.Reflection;
using Il2CppInterop.Runtime.Runtime;

namespace Il2CppInterop.Runtime.Injection;

internal static unsafe class NativeValueLayoutContract
{
    internal static void ValidateLayout(nint klass, ManagedValueLayout layout)
    {
        InjectorHelpers.InitializeClass((Il2CppClass*)klass);
        if (!IL2CPP.il2cpp_class_is_valuetype(klass)
            || IL2CPP.il2cpp_class_has_references(klass))
            throw new NotSupportedException("The native value layout differs from its managed representation.");
        uint native = 0;
        // il2cpp_class_value_size returns the size and writes the alignment into native. The
        // alignment must equal the managed one and be at most the pointer size. The array element
        // size must equal the value size, so arrays have no padding between elements.
        if(IL2CPP.il2cpp_class_value_size(klass,ref native)!=layout.Size
            ||(nint)native!=layout.Alignment
            ||native>nint.Size
            ||IL2CPP.il2cpp_class_array_element_size(klass)!=layout.Size)
            throw new NotSupportedException("The native value layout differs from its managed representation.");
    }

    internal static void ValidateExistingLayout(nint klass,ManagedValueLayout layout)
        => ValidateExistingLayout(klass,layout,new HashSet<Type>());

    private static void ValidateExistingLayout(nint klass,ManagedValueLayout layout,HashSet<Type> visited)
    {
        // Self-referential managed inflations can contain circular metadata.
        if(!visited.Add(layout.Type)) return;
        ValidateLayout(klass,layout);
        // Primitives, enums and native-sized integers have no fields to match, so only the layout
        // check above applies to them.
        if(layout.Type.IsPrimitive || layout.Type.IsEnum
            || layout.Type==typeof(nint)
            || layout.Type==typeof(nuint))
            return;

        var managed = new Dictionary<string,ManagedValueFieldLayout>();
        foreach(var field in layout.Fields) managed.Add(field.Field.Name,field);
        nint iterator = 0;
        while(true)
        {
            nint native = IL2CPP.il2cpp_class_get_fields(klass,ref iterator);
            if(native==0) break;
            if((IL2CPP.il2cpp_field_get_flags(native)
                & (int)FieldAttributes.Static)!=0) continue;
            string? name=IL2CPP.il2cpp_field_get_name_(native);
            // Remove both finds and consumes the managed entry, so a native name seen twice fails
            // the second time, and unmatched managed fields remain for the count check at the end.
            if(name==null||!managed.Remove(name,out var field))
                throw new NotSupportedException("The native value has an unexpected field.");
            nint fieldType=IL2CPP.il2cpp_field_get_type(native),fieldClass=
                Il2CppClassPointerStore.GetNativeClassPointer(field.Field.FieldType);
            // Native field offsets include the object header, so a managed offset of 4 must appear
            // natively at sizeof(Il2CppObject) + 4, which is 20 with a 16-byte header.
            if(fieldClass==0||fieldType==0||IL2CPP.il2cpp_type_is_byref(fieldType)
                ||IL2CPP.il2cpp_class_from_type(fieldType)!=fieldClass
                ||(nint)IL2CPP.il2cpp_field_get_offset(native)!=sizeof(Il2CppObject)+field.Offset)
                throw new NotSupportedException("Native value field "+name+" has a different native layout.");
            ValidateExistingLayout(fieldClass,field.Layout,visited);
        }
        if(managed.Count!=0)
            throw new NotSupportedException("The native value is missing managed fields.");
    }
}

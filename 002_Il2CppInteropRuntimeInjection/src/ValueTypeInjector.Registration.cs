using System.Reflection;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.FieldInfo;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Type;

namespace Il2CppInterop.Runtime.Injection;

public static partial class ValueTypeInjector
{
    private sealed unsafe partial class RegistrationTransaction
    {
        /// <summary>
        /// Returns the native class for a plan: its existing class, a metadata scalar or enum, a
        /// type already registered, or a new value class built from the CLR layout after its field
        /// types.
        /// </summary>
        internal nint Register(Plan plan)
        {
            var type = plan.Layout.Type;
            if (plan.NativeClass != nint.Zero)
                return plan.NativeClass;
            if (type.IsPrimitive || type.IsEnum)
                return ResolveNativeScalar(plan.Layout);
            if (Registrations.TryGetValue(type, out var existing) || _pending.TryGetValue(type, out existing))
                return existing.Pointer;
            var fieldClasses = plan.Fields.Select(Register).ToArray();
            var pointer = CreateValueClass(plan, fieldClasses);
            _pending.Add(type, new Registration(plan, pointer));
            return pointer;
        }

        /// <summary>
        /// A sealed System.ValueType subclass whose fields sit at the CLR offsets after the object
        /// header. Its type data is a negative token, so the type-handle hook resolves it.
        /// </summary>
        private nint CreateValueClass(Plan plan, nint[] fieldClasses)
        {
            var layout = plan.Layout;
            var parentPointer = Il2CppClassPointerStore<Il2CppSystem.ValueType>.NativeClassPtr;
            if (parentPointer == nint.Zero)
                throw new NotSupportedException("The native System.ValueType class is unavailable.");
            InjectorHelpers.InitializeClass((Il2CppClass*)parentPointer);
            InjectorHelpers.EnablePreparedTypeHandleResolution();
            var klass = ClassInjector.DeriveClass(parentPointer, layout.Type, Allocate, String);
            klass->instance_size = klass->actualSize = (uint)(sizeof(Il2CppObject) + layout.Size);
            klass->stack_slot_size = (uint)layout.Size;
            klass->element_size = 0;
            klass->minimumAlignment = (byte)layout.Alignment;
            klass->packingSize = (byte)layout.Packing;
            klass->_bitfield0 = NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield0.initialized_and_no_error |
                                NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield0.initialized;
            klass->_bitfield1 = NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield1.size_inited |
                                NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield1.is_blittable |
                                NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield1.is_vtable_initialized;

            var token = InjectorHelpers.CreateClassToken((nint)klass);
            _tokens.Add(token);
            klass->byval_arg = new NativeTypeStructHandler_27_0.Il2CppType_27_0
            {
                data = (nint)token,
                type = Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE,
                mods = NativeTypeStructHandler_27_0.Il2CppType_27_0.Modifiers.valuetype,
            };
            klass->this_arg = klass->byval_arg;
            klass->this_arg.mods |= NativeTypeStructHandler_27_0.Il2CppType_27_0.Modifiers.byref;

            var fieldSize = UnityVersionHandler.FieldInfoSize();
            klass->field_count = (ushort)layout.Fields.Count;
            klass->fields = (Il2CppFieldInfo*)Allocate(layout.Fields.Count * fieldSize);
            for (var i = 0; i < layout.Fields.Count; i++)
            {
                var field = (NativeFieldInfoStructHandler_24_0.Il2CppFieldInfo_24_0*)((byte*)klass->fields + i * fieldSize);
                var managed = layout.Fields[i].Field;
                // A field's attributes live in its own copy of the field type.
                var fieldType = (NativeTypeStructHandler_27_0.Il2CppType_27_0*)Allocate(sizeof(NativeTypeStructHandler_27_0.Il2CppType_27_0));
                *fieldType = *(NativeTypeStructHandler_27_0.Il2CppType_27_0*)IL2CPP.il2cpp_class_get_type(fieldClasses[i]);
                fieldType->attrs = (ushort)((ushort)(managed.Attributes & FieldAttributes.FieldAccessMask) |
                                            (managed.IsNotSerialized ? FieldAttributeNotSerialized : 0));
                field->name = String(managed.Name);
                field->type = (Il2CppTypeStruct*)fieldType;
                field->parent = (Il2CppClass*)klass;
                field->offset = sizeof(Il2CppObject) + layout.Fields[i].Offset;
                ValueTypeAttributes.AddField((nint)field, plan.FieldAttributes[i]);
                _fields.Add((nint)field);
            }
            ValueTypeAttributes.AddClass((nint)klass, plan.Attributes);
            _classes.Add((nint)klass);
            return (nint)klass;
        }
    }
}

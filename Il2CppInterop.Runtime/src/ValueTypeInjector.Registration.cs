/*
 * Maps a plan to a native class pointer: a plan's existing class, a scalar or enum, or a class
 * already registered or pending in this transaction is returned as is, and otherwise the field
 * types are registered first and a new value class is built. CreateValueClass derives that class
 * from System.ValueType, sets its size, alignment and packing from the CLR layout, attaches its
 * fields, and records the new class and each of its fields in the transaction's lists together
 * with their attributes.
 */
using System.Reflection;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;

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
            // Both the committed registrations and this transaction's pending ones are checked, so
            // a type reached through several fields or plans gets one native class.
            if (Registrations.TryGetValue(type, out var existing) || _pending.TryGetValue(type, out existing))
                return existing.Pointer;
            // Field classes are resolved first because CreateValueClass needs their pointers,
            // matched by position against layout.Fields.
            var fieldClasses = plan.Fields.Select(Register).ToArray();
            var pointer = CreateValueClass(plan, fieldClasses);
            // The type is added to the pending set only after its class is built, so a throw while
            // creating it leaves no entry.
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
            var klass = ClassInjector.DeriveClass(parentPointer, layout.Type.Name, layout.Type.Namespace ?? "",
                (Il2CppClassAttributes)(uint)layout.Type.Attributes, Allocate, String);
            ClassInjector.SetValueLayout(klass, layout.Size, layout.Alignment);
            klass->packingSize = (byte)layout.Packing;
            klass->_bitfield0 = NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield0.initialized_and_no_error |
                                NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield0.initialized;
            klass->_bitfield1 = NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield1.size_inited |
                                NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield1.is_blittable |
                                NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield1.is_vtable_initialized;

            ClassInjector.SetPreparedType(klass, _tokens, valueType: true);

            // Native offsets include the object header; if that header is 16 bytes, a field at CLR
            // offset 4 lands at 20. The field flags keep only the access bits plus the
            // not-serialized bit.
            var fields = ClassInjector.AttachFields(klass, layout.Fields.Select((field, i) => (field.Field.Name, fieldClasses[i],
                sizeof(Il2CppObject) + field.Offset,
                (ushort)((ushort)(field.Field.Attributes & FieldAttributes.FieldAccessMask) |
                         (field.Field.IsNotSerialized ? FieldAttributeNotSerialized : 0)))).ToArray(), Allocate, String);
            // AttachFields returns a contiguous array, so fields + i is the field built from
            // layout.Fields[i].
            for (var i = 0; i < layout.Fields.Count; i++)
            {
                ValueTypeAttributes.AddField((nint)(fields + i), plan.FieldAttributes[i]);
                _fields.Add((nint)(fields + i));
            }
            ValueTypeAttributes.AddClass((nint)klass, plan.Attributes);
            _classes.Add((nint)klass);
            return (nint)klass;
        }
    }
}

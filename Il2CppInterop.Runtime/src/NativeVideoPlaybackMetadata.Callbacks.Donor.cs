/*
 * Checks that two existing native delegate classes can lend their layout to the injected callback
 * classes. RequireMulticastBase validates the Delegate and MulticastDelegate pair first. Its
 * result is passed as the parent to RequireCallbackDonor, which checks the donor's header fields,
 * ancestry and vtable. RequireCallbackDonor then calls RequireCallbackMethod once each for the
 * constructor, Invoke, BeginInvoke and EndInvoke, pinning each method's flags, slot, bodies,
 * invoker and signature to fixed offsets from the IL2CPP module base. Every mismatch throws
 * NotSupportedException, and a CallbackDonor is built only after all checks pass.
 */
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo;

namespace Il2CppInterop.Runtime.Injection;

internal sealed partial class NativeVideoPlaybackMetadata
{
    /// <summary>
    /// Bundles the validated donor class with its four method records. The Invoke record's
    /// MethodPointer is later passed to AsyncBindings.Get to identify the delegate body.
    /// </summary>
    private readonly record struct CallbackDonor(INativeClassStruct Class, INativeMethodInfoStruct Constructor,
        INativeMethodInfoStruct Invoke, INativeMethodInfoStruct BeginInvoke, INativeMethodInfoStruct EndInvoke);

    /// <summary>
    /// Delegate (120 bytes) and MulticastDelegate (128 bytes) must form the chain Object → Delegate
    /// → MulticastDelegate, depth 3, with references present.
    /// </summary>
    private static unsafe INativeClassStruct RequireMulticastBase()
    {
        // A zero pointer for either class stops validation before any native memory is read.
        var klass = Il2CppClassPointerStore<Il2CppSystem.MulticastDelegate>.NativeClassPtr;
        var parent = Il2CppClassPointerStore<Il2CppSystem.Delegate>.NativeClassPtr;
        if (klass == 0 || parent == 0) throw new NotSupportedException("The native delegate base classes are unavailable.");
        // Initialized before wrapping, so the initialization and vtable flags checked below are
        // populated.
        InjectorHelpers.InitializeClass((Il2CppClass*)klass);
        var wrapped = UnityVersionHandler.Wrap((Il2CppClass*)klass);
        var baseParent = UnityVersionHandler.Wrap((Il2CppClass*)parent);
        // The hierarchy array holds one class pointer per depth, with the root first. Entries 0, 1
        // and 2 must therefore be Object, Delegate and MulticastDelegate, in that order.
        if (wrapped == null || baseParent == null || wrapped.Parent != baseParent.ClassPointer ||
            wrapped.InstanceSize != 128 || baseParent.InstanceSize != 120 ||
            (IntPtr)baseParent.Parent != Il2CppClassPointerStore<Il2CppSystem.Object>.NativeClassPtr ||
            wrapped.ValueType || wrapped.EnumType || wrapped.IsGeneric || wrapped.HasFinalize ||
            !wrapped.InitializedAndNoError || !wrapped.IsVtableInitialized || wrapped.TypeHierarchyDepth != 3 ||
            wrapped.TypeHierarchy == null ||
            *(IntPtr*)wrapped.TypeHierarchy != (IntPtr)baseParent.Parent ||
            *(IntPtr*)(wrapped.TypeHierarchy + 1) != (IntPtr)baseParent.ClassPointer ||
            *(IntPtr*)(wrapped.TypeHierarchy + 2) != (IntPtr)wrapped.ClassPointer ||
            !IL2CPP.il2cpp_class_has_references(klass))
        {
            throw new NotSupportedException("The native delegate ancestry or object layout is incompatible.");
        }
        // This wrapper is the parent every donor must have. RequireCallbackDonor compares the
        // donor's hierarchy against it entry by entry.
        return wrapped;
    }

    /// <summary>
    /// A donor must be a sealed, non-generic, field-free direct subclass of the multicast base. Its
    /// 128-byte layout therefore equals the base. Its hierarchy has depth 4 with itself last, and
    /// its vtable has 16 slots.
    /// </summary>
    private static unsafe CallbackDonor RequireCallbackDonor(IntPtr pointer, INativeClassStruct parent, bool message)
    {
        if (pointer == IntPtr.Zero) throw new NotSupportedException("A native video callback donor is unavailable.");
        InjectorHelpers.InitializeClass((Il2CppClass*)pointer);
        var wrapped = UnityVersionHandler.Wrap((Il2CppClass*)pointer);
        // Cast to the metadata-29 layout to read generic_class, minimumAlignment and the static
        // field sizes directly.
        var native = (NativeClassStructHandler_29_1.Il2CppClass_29_1*)pointer;
        // A NativeSize and minimumAlignment equal to the pointer size (8 on x64), with no
        // instance, static or thread-static fields, keeps the instance exactly the inherited
        // layout. Interface arrays may be null only when their counts are zero.
        if (wrapped == null || wrapped.Parent != parent.ClassPointer || wrapped.ValueType || wrapped.EnumType ||
            wrapped.IsGeneric || wrapped.HasFinalize || (IntPtr)native->generic_class != IntPtr.Zero ||
            (wrapped.Flags & Il2CppClassAttributes.TYPE_ATTRIBUTE_SEALED) == 0 || wrapped.InstanceSize != 128 ||
            wrapped.NativeSize != IntPtr.Size || native->minimumAlignment != IntPtr.Size ||
            wrapped.FieldCount != 0 || native->static_fields_size != 0 ||
            native->thread_static_fields_size != 0 || !wrapped.InitializedAndNoError || !wrapped.IsVtableInitialized ||
            !IL2CPP.il2cpp_class_has_references(pointer) || wrapped.TypeHierarchyDepth != 4 ||
            wrapped.TypeHierarchy == null || *(IntPtr*)(wrapped.TypeHierarchy + 3) != (IntPtr)wrapped.ClassPointer ||
            wrapped.VtableCount != 16 || wrapped.VTable == IntPtr.Zero ||
            wrapped.InterfaceCount != 0 && wrapped.ImplementedInterfaces == null ||
            wrapped.InterfaceOffsetsCount != 0 && wrapped.InterfaceOffsets == null)
        {
            throw new NotSupportedException("A native video callback donor differs from the inspected layout.");
        }
        // Every ancestor entry must be the same pointer as in the parent's hierarchy.
        for (var index = 0; index < parent.TypeHierarchyDepth; index++)
        {
            // After RequireMulticastBase the parent depth is 3, so only indices 0 to 2 are
            // compared here. Index 3, the donor itself, was checked above.
            if (*(IntPtr*)(wrapped.TypeHierarchy + index) != *(IntPtr*)(parent.TypeHierarchy + index))
            {
                throw new NotSupportedException("A native video callback donor has incompatible ancestry.");
            }
        }

        // The module base for every body and invoker offset below. AsyncBindings.Get expects the
        // same Invoke offsets.
        var base_ = InjectorHelpers.Il2CppModule.BaseAddress;
        // These class pointers are not checked for zero here. RequireCallbackMethod throws on a
        // zero result class or a zero parameter class.
        var void_ = Il2CppClassPointerStore<Il2CppSystem.Void>.NativeClassPtr;
        var async = Il2CppClassPointerStore<Il2CppSystem.IAsyncResult>.NativeClassPtr;
        var asyncCallback = Il2CppClassPointerStore<Il2CppSystem.AsyncCallback>.NativeClassPtr;
        var objectClass = Il2CppClassPointerStore<Il2CppSystem.Object>.NativeClassPtr;
        // Slot 0xffff marks a non-virtual method. The void and message donors use different
        // constructor bodies but the same invoker.
        var constructor = RequireCallbackMethod(wrapped, ".ctor", 0x1886, 0xffff,
            base_ + (message ? 0x6fa3a0 : 0x965750), base_ + 0x2c7440, void_, objectClass,
            Il2CppClassPointerStore<nint>.NativeClassPtr);
        // Invoke, BeginInvoke and EndInvoke take slots 13, 14 and 15, the last three of the 16.
        var invoke = message ?
            RequireCallbackMethod(wrapped, "Invoke", 0x1c6, 0x000d, base_ + 0x608f40, base_ + 0x2d9420, void_,
                Il2CppClassPointerStore<string>.NativeClassPtr) :
            RequireCallbackMethod(wrapped, "Invoke", 0x1c6, 0x000d, base_ + 0x5be710, base_ + 0x2e03f0, void_);
        // The message variant adds a string parameter before AsyncCallback and the object state.
        // Both variants return IAsyncResult.
        var beginInvoke = message ?
            RequireCallbackMethod(wrapped, "BeginInvoke", 0x1c6, 0x000e, base_ + 0x608f50, base_ + 0x2b07e0, async,
                Il2CppClassPointerStore<string>.NativeClassPtr, asyncCallback, objectClass) :
            RequireCallbackMethod(wrapped, "BeginInvoke", 0x1c6, 0x000e, base_ + 0x965820, base_ + 0x2bc160, async,
                asyncCallback, objectClass);
        // EndInvoke is the same for both donors: one body, a void result and a single IAsyncResult
        // parameter.
        var endInvoke = RequireCallbackMethod(wrapped, "EndInvoke", 0x1c6, 0x000f, base_ + 0x608f80, base_ + 0x2d9420, void_, async);
        // Each vtable entry pairs a method record with its body pointer and is indexed by slot.
        var virtuals = (VirtualInvokeData*)wrapped.VTable;
        // Each invoke-family vtable entry must point at the same method record and body found by
        // name.
        foreach (var method in new[] { invoke, beginInvoke, endInvoke })
        {
            // method.Slot is 13, 14 or 15 here, all below the checked VtableCount of 16.
            if ((IntPtr)virtuals[method.Slot].method != (IntPtr)method.MethodInfoPointer ||
                virtuals[method.Slot].methodPtr != method.VirtualMethodPointer)
            {
                throw new NotSupportedException("A native video callback donor has an incompatible invocation slot.");
            }
        }
        // Slots 0 to 12 must each hold a non-null method from an ancestor, so the donor adds
        // nothing beyond the three invoke slots.
        for (var index = 0; index < 13; index++)
        {
            // A null method or a null body leaves inherited false, which throws below.
            var method = UnityVersionHandler.Wrap(virtuals[index].method);
            // Set when the slot's declaring class is any hierarchy entry. For example, a slot
            // declared by Delegate matches entry 1.
            var inherited = false;
            if (method != null && virtuals[index].methodPtr != IntPtr.Zero)
                for (var depth = 0; depth < parent.TypeHierarchyDepth; depth++)
                    inherited |= (IntPtr)method.Class == *(IntPtr*)(parent.TypeHierarchy + depth);
            if (!inherited) throw new NotSupportedException("A native video callback donor overrides an unmapped virtual slot.");
        }
        return new CallbackDonor(wrapped, constructor, invoke, beginInvoke, endInvoke);
    }

    /// <summary>
    /// Exactly one method may carry name. A second match throws, as does a mismatch in flags, slot,
    /// bodies, invoker, result or parameters.
    /// </summary>
    private static unsafe INativeMethodInfoStruct RequireCallbackMethod(INativeClassStruct owner, string name,
        ushort flags, ushort slot, IntPtr body, IntPtr invoker, IntPtr result, params IntPtr[] parameters)
    {
        // Stays null until the first method with this name passes every check. Any later method
        // with the same name throws, so exactly one is accepted.
        INativeMethodInfoStruct? match = null;
        // il2cpp_class_get_methods advances cursor on each call and returns zero once the methods
        // are exhausted, which ends the loop.
        for (IntPtr cursor = IntPtr.Zero;;)
        {
            var method = IL2CPP.il2cpp_class_get_methods(owner.Pointer, ref cursor);
            if (method == IntPtr.Zero) break;
            var wrapped = UnityVersionHandler.Wrap((Il2CppMethodInfo*)method);
            // Methods with other names are skipped without any checks.
            if (wrapped == null || Marshal.PtrToStringUTF8(wrapped.Name) != name) continue;
            // Cast to the metadata-29 layout to read iflags, which must equal 3.
            var info = (NativeMethodInfoStructHandler_29_1.Il2CppMethodInfo_29_1*)method;
            var returnType = UnityVersionHandler.Wrap(wrapped.ReturnType);
            // The body must serve as both the direct and the virtual entry point.
            if (match != null || wrapped.Class != owner.ClassPointer || (ushort)wrapped.Flags != flags || wrapped.Slot != slot ||
                info->iflags != 3 || wrapped.IsGeneric || wrapped.IsInflated || result == IntPtr.Zero ||
                returnType == null || returnType.ByRef || IL2CPP.il2cpp_class_from_type((nint)wrapped.ReturnType) != result ||
                wrapped.ParametersCount != parameters.Length || wrapped.MethodPointer != body ||
                wrapped.VirtualMethodPointer != body || wrapped.InvokerMethod != invoker)
            {
                throw new NotSupportedException("A native video callback donor method is incompatible: " + name);
            }
            // Parameters are compared in declaration order. ParametersCount has already been
            // matched against the array length.
            for (var index = 0; index < parameters.Length; index++)
            {
                var type = IL2CPP.il2cpp_method_get_param(method, (uint)index);
                var wrappedType = UnityVersionHandler.Wrap((Il2CppTypeStruct*)type);
                // Each parameter must be by-value, carry no attributes and resolve to exactly the
                // expected class.
                if (parameters[index] == IntPtr.Zero || wrappedType == null || wrappedType.ByRef ||
                    wrappedType.Attrs != 0 || IL2CPP.il2cpp_class_from_type(type) != parameters[index])
                {
                    throw new NotSupportedException("A native video callback parameter is incompatible: " + name);
                }
            }
            // Recorded only after all parameter checks pass. The loop keeps scanning so that a
            // duplicate name still throws.
            match = wrapped;
        }
        // Throws when no method carries the name at all.
        return match ?? throw new NotSupportedException("A native video callback donor method is unavailable: " + name);
    }
}

/*
 * Checks that the running IL2CPP GameAssembly matches one exact inspected build, then checks the
 * exact layout of the UIElements generic base chain ending in ValuesDiscrete<int>. It then builds
 * a native class for the nested ValuesEnum type and appends it to the owner class's native
 * nested-type table. The expected order is: construct (environment and file-hash checks), Retain,
 * Publish, BindOverrides. After that, native code calls the UnmanagedCallersOnly entry points.
 * Those entry points look up the owning instance in a static map keyed by method pointer, check
 * the context and receiver, and forward the call to the bound managed bodies inside a claimed
 * native exception frame. Every native block is tracked in one list, and Dispose frees the list
 * only while the instance has not been retained.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo;
using Il2CppInterop.Runtime.Startup;

namespace Il2CppInterop.Runtime.Injection;
#nullable enable

/// <summary>
/// Publishes UIElements' nested ValuesEnum under its exact inspected native
/// generic ValuesDiscrete&lt;int&gt; base so its virtual Il2CppObject wrappers
/// dispatch through the runtime vtables they already expose.
/// </summary>
internal sealed unsafe partial class NativeStyleEnumMetadata : IDisposable
{
    // Fixed metadata contract for Windows x64 GameAssembly 2022.2.16.
    internal nint Class { get; private set; }
    /// <summary>
    /// Set in Publish to the native class found by OwnerName. Its nestedTypes and nested_type_count
    /// fields are the only native owner state this class rewrites.
    /// </summary>
    internal nint OwnerClass { get; private set; }
    /// <summary>
    /// Backed by an int so it can be read with Volatile.Read. It becomes nonzero only after the new
    /// nested table and count have both been stored, so true means publication is complete.
    /// </summary>
    internal bool Published => Volatile.Read(ref published) != 0;

    const string AssemblyName = "UnityEngine.UIElementsModule.dll";
    const string Namespace = "UnityEngine.UIElements";
    const string OwnerName = "StylePropertyAnimationSystem";
    /// <summary>
    /// Uses '+' as the nested-type separator. BindOverrides compares this string against
    /// IL2CPP.RenderTypeName of the wrapper type.
    /// </summary>
    const string FullName = Namespace + "." + OwnerName + "+ValuesEnum";

    /// <summary>
    /// Allocate adds every pointer here, including names from String and the rewritten nested
    /// table. Dispose frees them in reverse order.
    /// </summary>
    readonly List<nint> allocations = new();     // Native memory owned by the graph until close.
    /// <summary>
    /// Dispose removes each token from InjectorHelpers.s_InjectedClasses before freeing the native
    /// memory those entries may point into.
    /// </summary>
    readonly List<long> tokens = new();          // Tokens registered for this graph's generic proxies.
    /// <summary>
    /// Captured at construction. RequireContext rejects any later call made while a different
    /// runtime instance is current.
    /// </summary>
    readonly Il2CppInteropRuntime runtime = Il2CppInteropRuntime.Instance;
    /// <summary>
    /// Compared with il2cpp_domain_get on every RequireContext call, so a graph prepared in one
    /// domain is never used from another.
    /// </summary>
    readonly nint domain = IL2CPP.il2cpp_domain_get();
    /// <summary>
    /// Indexed by the Operation enum. RequireDispatch requires the entry for the requested
    /// operation to equal the pointer native code passed in, so a method registered for one entry
    /// point cannot drive another.
    /// </summary>
    readonly nint[] methods = new nint[3];

    /// <summary>
    /// Set only by Retain. While it is true, Dispose does nothing and RequireContext can succeed.
    /// </summary>
    bool retained;
    bool disposed;
    int published;
    nint image;
    /// <summary>
    /// Assigned in ValidateBase once ValuesDiscrete&lt;int&gt; passes every check. BindOverrides
    /// requires the wrapper's immediate base to map to this exact pointer.
    /// </summary>
    nint nativeBase;
    /// <summary>
    /// The validated protected parameterless constructor of ValuesDiscrete&lt;int&gt;. Initialize
    /// invokes it on each new receiver.
    /// </summary>
    nint baseConstructor;
    /// <summary>
    /// Stored once with Interlocked.CompareExchange in BindOverrides and read with Volatile.Read,
    /// so every entry point sees either no bodies or a fully built instance.
    /// </summary>
    Bodies? bodies;

    internal NativeStyleEnumMetadata()
    {
        // Rejects the environment unless all of these match: the OS, the process architecture, the
        // runtime's Unity version, a 16-byte Il2CppObject header, and the exact version-specific
        // struct handlers. The raw struct casts used later rely on these handlers.
        if (!OperatingSystem.IsWindows() || RuntimeInformation.ProcessArchitecture != Architecture.X64 ||
            runtime.UnityVersion != new Version(2022, 2, 16) || sizeof(Il2CppObject) != 16 ||
            UnityVersionHandler.classStructHandler is not NativeClassStructHandler_29_1 ||
            UnityVersionHandler.fieldInfoStructHandler is not Il2CppInterop.Runtime.Runtime.VersionSpecific.FieldInfo.NativeFieldInfoStructHandler_24_0 ||
            UnityVersionHandler.methodInfoStructHandler is not NativeMethodInfoStructHandler_29_1 ||
            UnityVersionHandler.typeStructHandler is not Il2CppInterop.Runtime.Runtime.VersionSpecific.Type.NativeTypeStructHandler_27_0)
        {
            throw new PlatformNotSupportedException("ValuesEnum requires Windows x64 Unity 2022.2.16 metadata.");
        }
        // il2cpp_thread_current returns zero for a thread that is not attached to the IL2CPP
        // runtime. Preparation then stops before reading any native metadata.
        if (domain == nint.Zero || IL2CPP.il2cpp_thread_current() == nint.Zero)
            throw new InvalidOperationException("ValuesEnum preparation requires an attached live-domain thread.");
        // The resolver delegate's function pointer must sit at one fixed offset from the module
        // base. Any other resolver throws before any native table is touched.
        var module = InjectorHelpers.Il2CppModule;
        // Native class table writes require the matched Class::Init resolver
        // before they are prepared.
        if (InjectorHelpers.ClassInit == null ||
            Marshal.GetFunctionPointerForDelegate(InjectorHelpers.ClassInit) != module.BaseAddress + 0x508B80)
        {
            throw new InvalidOperationException("ValuesEnum requires the matched Class::Init resolver.");
        }
        if (string.IsNullOrEmpty(module.FileName))
            throw new NotSupportedException("The loaded GameAssembly has no file identity.");
        // The whole module file on disk is hashed, so any change to any byte fails the comparison
        // below. Convert.ToHexString yields uppercase hex, which matches the literal's case.
        using var stream = File.OpenRead(module.FileName);
        using var sha = System.Security.Cryptography.SHA256.Create();
        if (Convert.ToHexString(sha.ComputeHash(stream)) != "9BEED2673A205A07F9CB00A6911CA7B3372F74F98F8AA05D90A021423980AA9B")
            throw new NotSupportedException("GameAssembly differs from the inspected ValuesEnum metadata contract.");
    }

    /// <summary>
    /// requireWindow runs before any metadata read and again immediately before the owner's table
    /// is swapped. An exception from either call stops Publish before the owner class is modified,
    /// though allocations made so far stay in the tracked list.
    /// </summary>
    internal void Publish(Action requireWindow)
    {
        // Needs a retained, live context but not a published one, because publication is what this
        // method performs.
        RequireContext(false);
        requireWindow();
        image = IL2CPP.GetIl2CppImage(AssemblyName);
        var owner = RequireClass(IL2CPP.GetIl2CppClass(AssemblyName, Namespace, OwnerName));
        // The owner must come from the UIElements image and be a non-generic, top-level reference
        // class. Otherwise its raw Il2CppClass_29_1 fields cannot be trusted.
        if (image == nint.Zero || (nint)owner.Image != image || owner.IsGeneric || owner.ValueType ||
            owner.ByValArg.Type != Il2CppTypeEnum.IL2CPP_TYPE_CLASS || (nint)owner.DeclaringType != nint.Zero)
        {
            throw new NotSupportedException("The native style animation owner is unavailable.");
        }
        OwnerClass = owner.Pointer;
        var declaration = (NativeClassStructHandler_29_1.Il2CppClass_29_1*)OwnerClass;
        // Snapshots the raw table pointer and count. Both are re-read after preparation to detect
        // concurrent changes.
        var original = declaration->nestedTypes;
        var originalCount = declaration->nested_type_count;
        var expected = new List<nint>();
        nint iterator = nint.Zero;
        // Walks the nested types through the public IL2CPP iterator API. An existing ValuesEnum is
        // refused rather than replaced.
        while (true)
        {
            var nested = IL2CPP.il2cpp_class_get_nested_types(OwnerClass, ref iterator);
            if (nested == nint.Zero) break;
            if (IL2CPP.il2cpp_class_get_name_(nested) == "ValuesEnum")
                throw new NotSupportedException("ValuesEnum publication cannot replace an existing native nested class.");
            expected.Add(nested);
        }
        // The iterator's list must equal the raw count and match the raw table entry by entry.
        // This ensures the raw fields copied below describe the same children the runtime reports.
        if (expected.Count != originalCount || (originalCount != 0 && original == null))
            throw new NotSupportedException("Native style animation nesting metadata is inconsistent.");
        for (int i = 0; i < expected.Count; i++)
            if (expected[i] != (nint)original[i])
                throw new NotSupportedException("Native style animation nesting order is inconsistent.");
        // Resolves System.Int32 first because every closed generic below is instantiated and
        // checked against this exact class pointer.
        var integer = RequireInteger();
        var nativeValues = RequireNested("Values`1", true);
        var nativeDiscrete = RequireNested("ValuesDiscrete`1", true);
        var valuesDefinition = RequireNested("Values", false);
        // Values<int> and ValuesDiscrete<int> are obtained by closing the open nested definitions
        // over Int32. RequireClosed then insists they are fully initialized inflated classes.
        var values = RequireClosed(nativeValues, integer);
        var discrete = RequireClosed(nativeDiscrete, integer);
        ValidateBase(valuesDefinition, values, nativeValues, discrete, nativeDiscrete, integer);
        // Both UpdateComputedStyle overloads are declared on the non-generic Values class. They
        // are checked against the ValuesDiscrete<int> vtable, where the new class inherits their
        // slots.
        var update = RequireOverride(valuesDefinition, discrete, integer, false);
        var updateOne = RequireOverride(valuesDefinition, discrete, integer, true);
        // Two overloads on one slot would make the two entry points indistinguishable to native
        // dispatch, so that case is rejected.
        if (update.Slot == updateOne.Slot) throw new NotSupportedException("Native style animation overloads share a virtual slot.");

        // The injector must be set up, with prepared type-handle resolution enabled, before
        // CreateClass builds the new class from the validated base.
        InjectorHelpers.Setup();
        InjectorHelpers.EnablePreparedTypeHandleResolution();
        var result = CreateClass(discrete);
        // Class is visible from here on, but Published stays false until the table swap at the
        // end. RequireContext therefore still blocks dispatch until then.
        Class = result.Pointer;
        AttachMethods(result, discrete, update, updateOne);

        // The new children table copies the existing native children and
        // appends the prepared class.
        var nestedCount = checked((ushort)(originalCount + 1));
        // For example, three existing children give nestedCount 4 and a 32-byte zeroed table on
        // x64. A count beyond ushort.MaxValue throws OverflowException before anything is
        // allocated.
        var table = (Il2CppClass**)Allocate(checked(nestedCount * IntPtr.Size));
        for (int i = 0; i < originalCount; i++) table[i] = original[i];
        // The new class always goes last, so every existing child keeps its index.
        table[originalCount] = result.ClassPointer;

        // Disposed when Publish returns or throws. A record that is never published therefore
        // leaves no lasting type-name entry.
        using var record = NativeTypeNameLookup.PrepareEnumeration(image, [result.Pointer]);
        requireWindow();
        // Re-read the live native nesting. Only the appended child is allowed to
        // be a new value, so preparation cannot add or replace native members.
        if (declaration->nestedTypes != original || declaration->nested_type_count != originalCount)
            throw new InvalidOperationException("Native style animation nesting changed during ValuesEnum preparation.");
        // Compares the live entries of the old array with the copy made earlier. A child replaced
        // in place since the copy would otherwise be silently overwritten.
        for (int i = 0; i < originalCount; i++)
            if (original[i] != table[i])
                throw new InvalidOperationException("Native style animation children changed during ValuesEnum preparation.");
        // Record the type first, then publish children and count.
        record.Publish();
        // The table pointer is stored first. It holds at least originalCount valid entries, so a
        // reader pairing it with the old count still sees a consistent prefix.
        declaration->nestedTypes = table;
        // The full fence keeps the table store ahead of the count store. A reader that observes
        // the larger count then also finds the appended entry.
        Thread.MemoryBarrier();
        declaration->nested_type_count = nestedCount;
        // Set last, so Published and every dispatch path only succeed after the owner already
        // exposes the new child.
        Volatile.Write(ref published, 1);
    }

    /// <summary>
    /// Forces class initialization, then requires an initialized, error-free, size-computed class.
    /// Its by-value type must not be by-ref or pinned and must map back to this same pointer. A
    /// zero pointer throws NotSupportedException instead of reaching native code.
    /// </summary>
    static INativeClassStruct RequireClass(nint pointer)
    {
        if (pointer == nint.Zero) throw new NotSupportedException("A native ValuesEnum dependency is unavailable.");
        InjectorHelpers.InitializeClass((Il2CppClass*)pointer);
        var klass = UnityVersionHandler.Wrap((Il2CppClass*)pointer) ??
            throw new NotSupportedException("A native ValuesEnum dependency has no class metadata.");
        var type = klass.ByValArg;
        if (!klass.InitializedAndNoError || !klass.SizeInited || type == null || type.ByRef || type.Pinned ||
            IL2CPP.il2cpp_class_from_type((nint)type.TypePointer) != pointer)
        {
            throw new NotSupportedException("A native ValuesEnum dependency has an incompatible type signature.");
        }
        return klass;
    }

    /// <summary>
    /// Returns the native Int32 class pointer that every generic-argument and parameter check in
    /// this class compares against.
    /// </summary>
    static nint RequireInteger()
    {
        // The existing Il2CppClassPointerStore registers the runtime's real
        // non-generated System.Int32 descriptor. Accept none of the private
        // enum-like variants or alternate native identities.
        var integer = RequireClass(Il2CppClassPointerStore<int>.NativeClassPtr);
        // il2cpp_class_value_size returns a value and also writes through this ref argument. Both
        // must equal 4 for Int32.
        uint size = 0;
        if (!integer.ValueType || integer.EnumType || integer.IsGeneric ||
            integer.ByValArg.Type != Il2CppTypeEnum.IL2CPP_TYPE_I4 ||
            IL2CPP.il2cpp_class_value_size(integer.Pointer, ref size) != 4 || size != 4 ||
            IL2CPP.il2cpp_class_has_references(integer.Pointer))
        {
            throw new NotSupportedException("ValuesEnum requires the native System.Int32 identity and layout.");
        }
        return integer.Pointer;
    }

    /// <summary>
    /// Looks up a nested class of the owner by name. It requires exactly the flags public, nested
    /// public, abstract and beforefieldinit; the same image and declaring class; the requested
    /// generic state; not inflated; and the same name.
    /// </summary>
    INativeClassStruct RequireNested(string name, bool generic)
    {
        var nested = RequireClass(IL2CPP.GetIl2CppNestedType(OwnerClass, name));
        var attributes = Il2CppClassAttributes.TYPE_ATTRIBUTE_PUBLIC |
            Il2CppClassAttributes.TYPE_ATTRIBUTE_NESTED_PUBLIC |
            Il2CppClassAttributes.TYPE_ATTRIBUTE_ABSTRACT |
            Il2CppClassAttributes.TYPE_ATTRIBUTE_BEFORE_FIELD_INIT;
        if ((nint)nested.Image != image || (nint)nested.DeclaringType != OwnerClass || nested.Flags != attributes ||
            nested.IsGeneric != generic || nested.ValueType || nested.EnumType || nested.HasFinalize ||
            IL2CPP.il2cpp_class_is_inflated(nested.Pointer) ||
            Marshal.PtrToStringUTF8(nested.Name) != name)
        {
            throw new NotSupportedException("The native style animation base definition differs from its source: " + name);
        }
        return nested;
    }

    /// <summary>
    /// Builds a one-element Il2Cpp Type array holding Int32 and calls MakeGenericType on the open
    /// definition. It then converts the result back to a native class and requires a fully
    /// initialized inflated class with generic_class, RGCTX data, a vtable and a finished or absent
    /// static constructor.
    /// </summary>
    INativeClassStruct RequireClosed(INativeClassStruct definition, nint integer)
    {
        var definitionType = Il2CppType.TypeFromPointer(definition.Pointer);
        Il2CppSystem.Type integerType = Il2CppType.TypeFromPointer(integer);
        var arguments = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray
            <Il2CppSystem.Type>(1);
        Il2CppSystem.Type? closed = null;
        try
        {
            arguments[0] = integerType;
            closed = definitionType.MakeGenericType(arguments);
            if (closed == null || closed.ContainsGenericParameters) throw new NotSupportedException("ValuesEnum requires an available closed native generic base.");
            var result = RequireClass(IL2CPP.il2cpp_class_from_system_type(closed.Pointer));
            RequireGenericIdentity(result.Pointer, definition.Pointer, integer);

            var inflated = (NativeClassStructHandler_29_1.Il2CppClass_29_1*)result.Pointer;
            if ((nint)result.Image != image || (nint)result.DeclaringType != OwnerClass || result.IsGeneric ||
                result.ValueType || result.EnumType || result.HasFinalize || result.Flags != definition.Flags ||
                result.ByValArg.Type != Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST ||
                (nint)inflated->generic_class == 0 || (nint)inflated->rgctx_data == 0 ||
                !result.IsVtableInitialized || inflated->initializationExceptionGCHandle != 0 ||
                inflated->cctor_finished_or_no_cctor != 1)
            {
                throw new NotSupportedException("The closed native style animation base lacks initialized layout or RGCTX metadata.");
            }
            return result;
        }
        finally { GC.KeepAlive(closed); GC.KeepAlive(arguments); GC.KeepAlive(integerType); GC.KeepAlive(definitionType); }
    }

    /// <summary>
    /// Confirms that the class at pointer is closed and inflated, that its generic definition maps
    /// to definition, and that its argument classes equal arguments in order. For example, SameFunc
    /// must be Func`3 over Int32, Int32, Boolean in exactly that sequence.
    /// </summary>
    static void RequireGenericIdentity(nint pointer, nint definition, params nint[] arguments)
    {
        Il2CppSystem.Type? type = null;
        Il2CppSystem.Type? definitionType = null;
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray
            <Il2CppSystem.Type>? arrayType = null;
        try
        {
            type = Il2CppType.TypeFromPointer(pointer);
            if (!IL2CPP.il2cpp_class_is_inflated(pointer) || type.ContainsGenericParameters)
                throw new NotSupportedException("The native style animation generic is not a closed identity.");
            definitionType = type.GetGenericTypeDefinition();
            arrayType = type.GetGenericArguments();
            if (definitionType == null || arrayType == null ||
                IL2CPP.il2cpp_class_from_system_type(definitionType.Pointer) != definition ||
                arrayType.Length != arguments.Length)
            {
                throw new NotSupportedException("The native style animation generic differs from its required definition.");
            }
            for (int i = 0; i < arguments.Length; i++)
            {
                var argument = arrayType[i];
                try
                {
                    if (argument == null || argument.ContainsGenericParameters ||
                        IL2CPP.il2cpp_class_from_system_type(argument.Pointer) != arguments[i])
                        throw new NotSupportedException("The native style animation generic argument differs from its required identity.");
                }
                finally { GC.KeepAlive(argument); }
            }
        }
        finally { GC.KeepAlive(arrayType); GC.KeepAlive(definitionType); GC.KeepAlive(type); }
    }

    /// <summary>
    /// root is the non-generic Values class: its parent is Object, it has no fields and its size is
    /// the 16-byte object header. The chain must be Values, then Values&lt;int&gt;, then
    /// ValuesDiscrete&lt;int&gt;, with the four-entry type hierarchy [Object, Values,
    /// Values&lt;int&gt;, ValuesDiscrete&lt;int&gt;].
    /// </summary>
    void ValidateBase(
        INativeClassStruct root, INativeClassStruct values, INativeClassStruct valuesDefinition,
        INativeClassStruct discrete, INativeClassStruct discreteDefinition, nint integer)
    {
        var objectClass = RequireClass(Il2CppClassPointerStore<Il2CppSystem.Object>.NativeClassPtr);
        var hierarchy = (nint*)discrete.TypeHierarchy;
        if (root.Parent != objectClass.ClassPointer || root.FieldCount != 0 ||
            root.InstanceSize != (uint)sizeof(Il2CppObject) || root.ActualSize != (uint)sizeof(Il2CppObject) ||
            values.Parent != root.ClassPointer || discrete.Parent != values.ClassPointer ||
            values.FieldCount != 5 || discrete.FieldCount != 1 ||
            discrete.MethodCount != 5 || discrete.TypeHierarchyDepth != 4 || hierarchy == null ||
            hierarchy[0] != (nint)objectClass.ClassPointer || hierarchy[1] != (nint)root.ClassPointer ||
            hierarchy[2] != (nint)values.ClassPointer || hierarchy[3] != (nint)discrete.ClassPointer ||
            discrete.VtableCount == 0 || discrete.VTable == nint.Zero ||
            !IL2CPP.il2cpp_class_has_references(values.Pointer) ||
            !IL2CPP.il2cpp_class_has_references(discrete.Pointer))
        {
            throw new NotSupportedException("ValuesEnum requires the exact Object/Values/Values<int>/ValuesDiscrete<int> hierarchy.");
        }

        // Exact field order, offsets, static slots, supported category, and the
        // source SameFunc backing field identity.
        ValidateFields(values, root, ["m_CurrentTimeMs", "m_CurrentFrameEventsState", "m_NextFrameEventsState", "running", "completed"]);
        ValidateFields(discrete, values, ["<SameFunc>k__BackingField"]);

        // Fields points at the first FieldInfo. ValidateFields has just proven that
        // ValuesDiscrete<int> declares exactly one, the SameFunc backing field.
        var sameFunc = discrete.Fields;
        var sameFuncClass = IL2CPP.il2cpp_class_from_type(IL2CPP.il2cpp_field_get_type((nint)sameFunc));
        var funcDefinition = IL2CPP.il2cpp_class_from_name(
            IL2CPP.il2cpp_get_corlib(), "System", "Func`3");
        // The backing field must be a reference type marked private and initonly with no other
        // flags, and corlib must expose the open Func`3 definition.
        if (funcDefinition == nint.Zero || IL2CPP.il2cpp_class_is_valuetype(sameFuncClass) ||
            IL2CPP.il2cpp_field_get_flags((nint)sameFunc) !=
                (int)(System.Reflection.FieldAttributes.Private | System.Reflection.FieldAttributes.InitOnly))
        {
            throw new NotSupportedException("ValuesDiscrete<int> has an incompatible SameFunc backing field.");
        }
        RequireGenericIdentity(sameFuncClass, funcDefinition, integer, integer,
            Il2CppClassPointerStore<bool>.NativeClassPtr);

        // The inherited constructor must be the exact closed base-chain
        // constructor with matching generic identity and body handles.
        var constructor = RequireDeclaredMethod(discrete, ".ctor", 0);
        var constructorDefinition = RequireDeclaredMethod(discreteDefinition, ".ctor", 0);
        if (constructor.Flags != (Il2CppMethodFlags.METHOD_ATTRIBUTE_FAMILY | Il2CppMethodFlags.METHOD_ATTRIBUTE_HIDE_BY_SIG |
                Il2CppMethodFlags.METHOD_ATTRIBUTE_SPECIAL_NAME | Il2CppMethodFlags.METHOD_ATTRIBUTE_RT_SPECIAL_NAME) ||
            constructor.Slot != ushort.MaxValue ||
            !IsType(constructor.ReturnType, Il2CppClassPointerStore<Il2CppSystem.Void>.NativeClassPtr, Il2CppTypeEnum.IL2CPP_TYPE_VOID))
        {
            throw new NotSupportedException("ValuesDiscrete<int> has no matching same-object base constructor.");
        }
        ValidateInflatedMethod(constructor, constructorDefinition, integer);
        // Stored only after the constructor passes inflation validation. Initialize never invokes
        // an unchecked method.
        nativeBase = discrete.Pointer;
        baseConstructor = constructor.Pointer;
        // Every non-abstract method declared on Values<int> and ValuesDiscrete<int> must be a
        // proper Int32 inflation of its definition.
        ValidateDeclaredBodies(values, valuesDefinition, integer);
        ValidateDeclaredBodies(discrete, discreteDefinition, integer);
        if ((discrete.InterfaceCount != 0 && discrete.ImplementedInterfaces == null) ||
            (discrete.InterfaceOffsetsCount != 0 && discrete.InterfaceOffsets == null))
        {
            throw new NotSupportedException("ValuesDiscrete<int> has incomplete inherited interface metadata.");
        }
        // Each interface's method range must fit inside the vtable. For example, offset 5 for an
        // interface with 3 methods needs VtableCount of at least 8.
        for (int i = 0; i < discrete.InterfaceOffsetsCount; i++)
        {
            var pair = discrete.InterfaceOffsets[i];
            var interfaceClass = RequireClass((nint)pair.interfaceType);
            if ((interfaceClass.Flags & Il2CppClassAttributes.TYPE_ATTRIBUTE_CLASS_SEMANTIC_MASK) == 0 ||
                pair.offset < 0 || pair.offset + interfaceClass.MethodCount > discrete.VtableCount)
            {
                throw new NotSupportedException("ValuesDiscrete<int> has an invalid inherited interface dispatch range.");
            }
        }
    }

    /// <summary>
    /// Walks every declared method and requires it to be owned by klass. Each non-abstract method
    /// is matched by name and parameter count in the definition and then checked as an inflation.
    /// Abstract methods are skipped because they have no body to prove.
    /// </summary>
    static void ValidateDeclaredBodies(INativeClassStruct klass, INativeClassStruct genericDefinition, nint integer)
    {
        // A generic class with no declared methods cannot prove any of its
        // virtual overrides.
        if (klass.MethodCount == 0 || klass.Methods == null)
            throw new NotSupportedException("The native style animation generic has no declared methods.");
        for (int i = 0; i < klass.MethodCount; i++)
        {
            var method = UnityVersionHandler.Wrap(klass.Methods[i]) ??
                throw new NotSupportedException("The native style animation generic has missing method metadata.");
            if (method.Class != klass.ClassPointer)
                throw new NotSupportedException("The native style animation generic has a mismatched declared method owner.");
            if ((method.Flags & Il2CppMethodFlags.METHOD_ATTRIBUTE_ABSTRACT) == 0)
            {
                var definitionMethod = RequireDeclaredMethod(
                    genericDefinition, Marshal.PtrToStringUTF8(method.Name)!, method.ParametersCount);
                ValidateInflatedMethod(method, definitionMethod, integer);
            }
        }
    }

    /// <summary>
    /// Requires the listed instance fields in declaration order, with no static or thread-static
    /// storage, pointer-size minimum alignment and an instance size that is a multiple of the
    /// pointer size. Each field must be non-static, non-literal, not by-ref, closed, suitably
    /// aligned, after the previous field's end and inside ActualSize.
    /// </summary>
    static void ValidateFields(INativeClassStruct klass, INativeClassStruct parent, string[] names)
    {
        var handler = (NativeClassStructHandler_29_1.Il2CppClass_29_1*)klass.Pointer;
        if (klass.Fields == null || klass.FieldCount != names.Length ||
            klass.ActualSize > klass.InstanceSize || klass.InstanceSize < parent.InstanceSize ||
            klass.InstanceSize > int.MaxValue || handler->minimumAlignment != IntPtr.Size ||
            klass.InstanceSize % IntPtr.Size != 0 || handler->static_fields_size != 0 ||
            handler->thread_static_fields_size != 0)
            throw new NotSupportedException("The native style animation base has incompatible instance storage.");

        // Starts at the end of the parent's data. For example, if the parent's ActualSize is 16, a
        // first field at offset 16 with 8-byte storage moves previousEnd to 24, so the next field
        // must start at 24 or later.
        long previousEnd = parent.ActualSize;
        for (int i = 0; i < names.Length; i++)
        {
            // FieldInfo records are contiguous, so the i-th record lies at Fields plus i times the
            // runtime's FieldInfo size.
            var field = (nint)((byte*)klass.Fields + i * UnityVersionHandler.FieldInfoSize());
            var type = IL2CPP.il2cpp_field_get_type(field);
            var fieldClass = RequireClass(IL2CPP.il2cpp_class_from_type(type));
            var fieldType = Il2CppType.TypeFromPointer(fieldClass.Pointer);
            try
            {
                var offset = IL2CPP.il2cpp_field_get_offset(field);
                uint storageAlignment = (uint)IntPtr.Size;
                // Value-type fields take their size and alignment from il2cpp_class_value_size.
                // Reference fields occupy one pointer with pointer alignment.
                int storageSize = fieldClass.ValueType
                    ? IL2CPP.il2cpp_class_value_size(fieldClass.Pointer, ref storageAlignment) : IntPtr.Size;
                if (IL2CPP.il2cpp_field_get_parent(field) != klass.Pointer ||
                    IL2CPP.il2cpp_field_get_name_(field) != names[i] ||
                    (IL2CPP.il2cpp_field_get_flags(field) & (int)(System.Reflection.FieldAttributes.Static |
                        System.Reflection.FieldAttributes.Literal)) != 0 ||
                    IL2CPP.il2cpp_type_is_byref(type) || fieldType.ContainsGenericParameters ||
                    storageSize <= 0 || storageAlignment == 0 || storageAlignment > (uint)IntPtr.Size ||
                    offset % storageAlignment != 0 || offset < previousEnd ||
                    offset + storageSize > klass.ActualSize)
                {
                    throw new NotSupportedException("The native style animation field has incompatible closed storage: " + names[i]);
                }
                previousEnd = offset + storageSize;
            }
            finally { GC.KeepAlive(fieldType); }
        }
    }

    /// <summary>
    /// Scans only the owner's declared method table for a name and parameter-count match. A second
    /// match or a match owned by another class throws, and no match throws as well.
    /// </summary>
    static Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo.INativeMethodInfoStruct RequireDeclaredMethod(
        INativeClassStruct owner, string name, int parameters)
    {
        Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo.INativeMethodInfoStruct? result = null;
        if (owner.MethodCount != 0 && owner.Methods == null)
            throw new NotSupportedException("A native style animation class has no declared method table.");
        for (int i = 0; i < owner.MethodCount; i++)
        {
            var candidate = UnityVersionHandler.Wrap(owner.Methods[i]);
            if (candidate == null || Marshal.PtrToStringUTF8(candidate.Name) != name ||
                candidate.ParametersCount != parameters)
                continue;
            if (result != null || candidate.Class != owner.ClassPointer)
                throw new NotSupportedException("A native style animation method has ambiguous ownership: " + name);
            result = candidate;
        }
        // Never accept a method with a different declaring class.
        return result ?? throw new NotSupportedException("A required native style animation method is unavailable: " + name);
    }

    /// <summary>
    /// Proves that method is the non-generic, Int32 class inflation of definition: same flags,
    /// token and parameter count; not abstract; an invoker present; and generic_data pointing back
    /// to the definition with a single Int32 class argument.
    /// </summary>
    static void ValidateInflatedMethod(
        Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo.INativeMethodInfoStruct method,
        Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo.INativeMethodInfoStruct definition, nint integer)
    {
        // Builds the exception only when a check fails. Each message names the method and the
        // definition token.
        Exception Unavailable(string reason) => new NotSupportedException(
            $"Native style animation method '{Marshal.PtrToStringUTF8(method.Name)}' " +
            $"(definition token 0x{definition.Token:X8}) cannot be used: {reason}.");

        // generic_data is read through the raw 29.1 MethodInfo layout, which the constructor's
        // handler check guarantees.
        var handler = (NativeMethodInfoStructHandler_29_1.Il2CppMethodInfo_29_1*)method.Pointer;
        var generic = (Il2CppGenericMethod*)handler->generic_data;
        if (method.IsGeneric)
            throw Unavailable("the closed method is still generic");
        if (!method.IsInflated)
            throw Unavailable("the closed method is not inflated");
        if (definition.IsGeneric)
            throw Unavailable("the declared method has its own generic parameters");
        if (definition.IsInflated)
            throw Unavailable("the declared method is already inflated");
        if (method.Flags != definition.Flags)
            throw Unavailable($"flags {method.Flags:X} differ from the declared flags {definition.Flags:X}");
        if (method.Token != definition.Token)
            throw Unavailable($"token 0x{method.Token:X8} differs from the declared token");
        if (method.ParametersCount != definition.ParametersCount)
            throw Unavailable($"parameter count {method.ParametersCount} differs from the declared count {definition.ParametersCount}");
        if ((method.Flags & Il2CppInterop.Runtime.Runtime.Il2CppMethodFlags.METHOD_ATTRIBUTE_ABSTRACT) != 0)
            throw Unavailable("the method is abstract");
        // A zero method pointer is accepted only for the single shared Lerp body checked by
        // HasSharedDiscreteLerpInvoker. Any other method without AOT code fails here.
        if (method.MethodPointer == nint.Zero && !HasSharedDiscreteLerpInvoker(method, integer))
            throw Unavailable("the native AOT method pointer and supported shared invoker are missing");
        if (method.InvokerMethod == nint.Zero)
            throw Unavailable("the native invoker pointer is missing");
        if (generic == null)
            throw Unavailable("generic method metadata is missing");
        if ((nint)generic->methodDefinition != (nint)definition.MethodInfoPointer)
            throw Unavailable("generic metadata refers to a different method definition");
        // Only the declaring-class Int32 instantiation may be present.
        if (generic->context.method_inst != null)
            throw Unavailable("the class-generic method has an unexpected method instantiation");
        if (generic->context.class_inst == null)
            throw Unavailable("the declaring class instantiation is missing");
        if (generic->context.class_inst->type_argc != 1)
            throw Unavailable($"the declaring class has {generic->context.class_inst->type_argc} generic arguments instead of one");
        if (generic->context.class_inst->type_argv == null)
            throw Unavailable("the declaring class argument table is missing");
        if (!IsType(generic->context.class_inst->type_argv[0], integer, Il2CppTypeEnum.IL2CPP_TYPE_I4))
            throw Unavailable("the declaring class argument does not identify native System.Int32");
    }

    /// <summary>
    /// Returns false rather than throwing, so ValidateInflatedMethod reports the missing method
    /// pointer. Token, flags, slot, name, owner name, Int32 return, (Int32, Int32, Single)
    /// parameters, the full-generic-sharing bit and the invoker address must all match fixed
    /// values.
    /// </summary>
    static bool HasSharedDiscreteLerpInvoker(
        Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo.INativeMethodInfoStruct method, nint integer)
    {
        var handler = (NativeMethodInfoStructHandler_29_1.Il2CppMethodInfo_29_1*)method.Pointer;
        nint baseAddress = InjectorHelpers.Il2CppModule.BaseAddress;
        // Only the inspected release's shared Lerp(int, int, float) body is
        // accepted. Anything else stops.
        if (method.Token != 0x06001437 ||
            method.Flags != (Il2CppMethodFlags.METHOD_ATTRIBUTE_PRIVATE | Il2CppMethodFlags.METHOD_ATTRIBUTE_STATIC |
                Il2CppMethodFlags.METHOD_ATTRIBUTE_HIDE_BY_SIG) ||
            handler->iflags != 0 ||
            method.Slot != ushort.MaxValue || method.ParametersCount != 3 ||
            Marshal.PtrToStringUTF8(method.Name) != "Lerp" ||
            IL2CPP.il2cpp_class_get_name_((nint)method.Class) != "ValuesDiscrete`1" ||
            !IsType(method.ReturnType, integer, Il2CppTypeEnum.IL2CPP_TYPE_I4) ||
            !IsType((Il2CppTypeStruct*)IL2CPP.il2cpp_method_get_param(method.Pointer, 0), integer, Il2CppTypeEnum.IL2CPP_TYPE_I4) ||
            !IsType((Il2CppTypeStruct*)IL2CPP.il2cpp_method_get_param(method.Pointer, 1), integer, Il2CppTypeEnum.IL2CPP_TYPE_I4) ||
            !IsType((Il2CppTypeStruct*)IL2CPP.il2cpp_method_get_param(method.Pointer, 2),
                Il2CppClassPointerStore<float>.NativeClassPtr, Il2CppTypeEnum.IL2CPP_TYPE_R4) ||
            (handler->_bitfield0 & NativeMethodInfoStructHandler_29_1.Il2CppMethodInfo_29_1
                .Bitfield0.has_full_generic_sharing_signature) == 0 ||
            method.InvokerMethod != baseAddress + 0x4FCB90)
        {
            return false;
        }

        // The three pointers stored after the method info must match the
        // inspected shared bodies.
        nint* parameters = (nint*)((byte*)method.Pointer +
            sizeof(NativeMethodInfoStructHandler_29_1.Il2CppMethodInfo_29_1));
        // All three stored pointers must equal fixed offsets from the loaded module base, so a
        // relocated module still matches.
        return parameters[0] == baseAddress + 0x172AB40 &&
            parameters[1] == baseAddress + 0x172AB40 &&
            parameters[2] == baseAddress + 0x368C50;
    }

    /// <summary>
    /// Finds UpdateComputedStyle on the non-generic Values class. It must be an abstract protected
    /// virtual new-slot method with a fixed token and slot (11 without a parameter, 12 with the
    /// Int32 index). The inherited ValuesDiscrete&lt;int&gt; vtable entry at that slot must still
    /// hold the fixed abstract placeholder.
    /// </summary>
    static Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo.INativeMethodInfoStruct RequireOverride(
        INativeClassStruct root, INativeClassStruct parent, nint integer, bool indexed)
    {
        var method = RequireDeclaredMethod(root, "UpdateComputedStyle", indexed ? 1 : 0);
        Exception Unavailable(string reason) => new NotSupportedException(
            $"Native style animation override 'UpdateComputedStyle({(indexed ? "Int32" : string.Empty)})' " +
            $"(token 0x{method.Token:X8}, slot {method.Slot}) cannot be bound: {reason}.");

        var expected = Il2CppMethodFlags.METHOD_ATTRIBUTE_FAMILY | Il2CppMethodFlags.METHOD_ATTRIBUTE_VIRTUAL |
            Il2CppMethodFlags.METHOD_ATTRIBUTE_HIDE_BY_SIG | Il2CppMethodFlags.METHOD_ATTRIBUTE_VTABLE_LAYOUT_MASK |
            Il2CppMethodFlags.METHOD_ATTRIBUTE_ABSTRACT;
        if (method.Flags != expected || method.IsGeneric || method.IsInflated)
            throw Unavailable("the abstract declaration flags or generic state differ");
        if (method.Token != (indexed ? 0x060013F2u : 0x060013F1u) ||
            method.Slot != (indexed ? 12 : 11) || method.Slot >= parent.VtableCount)
        {
            throw Unavailable("the declaration token or inherited slot differs");
        }
        if (!IsType(method.ReturnType, Il2CppClassPointerStore<Il2CppSystem.Void>.NativeClassPtr, Il2CppTypeEnum.IL2CPP_TYPE_VOID))
            throw Unavailable("the return type is not native System.Void");
        if (indexed)
        {
            if (!IsType((Il2CppTypeStruct*)IL2CPP.il2cpp_method_get_param(method.Pointer, 0), integer, Il2CppTypeEnum.IL2CPP_TYPE_I4))
                throw Unavailable("the parameter is not native System.Int32");
        }
        // VTable is an array of VirtualInvokeData indexed by slot number. Both its method and
        // methodPtr members are compared.
        var slot = ((VirtualInvokeData*)parent.VTable)[method.Slot];
        nint baseAddress = InjectorHelpers.Il2CppModule.BaseAddress;
        if ((nint)slot.method != baseAddress + 0x53BECA0 || slot.methodPtr != baseAddress + 0x542C60)
            throw Unavailable("the inherited slot is not the expected abstract placeholder");
        return method;
    }

    /// <summary>
    /// True only when the type is by value, not pinned, has the expected type enum and maps back to
    /// exactly the expected class pointer.
    /// </summary>
    static bool IsType(
        Il2CppInterop.Runtime.Runtime.Il2CppTypeStruct* pointer, nint klass, Il2CppTypeEnum type)
    {
        var wrapped = UnityVersionHandler.Wrap(pointer);
        return wrapped != null && !wrapped.ByRef && !wrapped.Pinned && wrapped.Type == type &&
            IL2CPP.il2cpp_class_from_type((nint)pointer) == klass;
    }

    void Track(nint pointer)
    {
        // If adding to the list fails, the block is freed at once and the exception rethrown, so
        // no allocation exists outside the tracked list.
        try { allocations.Add(pointer); }
        catch { Marshal.FreeHGlobal(pointer); throw; }
    }

    /// <summary>
    /// Blocks are tracked before being zeroed and returned. Every byte not explicitly written, such
    /// as the string terminator, reads as zero.
    /// </summary>
    nint Allocate(int bytes)
    {
        var result = Marshal.AllocHGlobal(bytes);
        Track(result);
        new Span<byte>((void*)result, bytes).Clear();
        return result;
    }

    static void Copy(void* source, void* destination, int bytes) =>
        System.Buffer.MemoryCopy(source, destination, bytes, bytes);

    nint String(string value)
    {
        // Il2CppClass::name and every generated Il2CppMethodInfo::name must
        // identify native metadata memory, never this managed string buffer.
        var encoded = System.Text.Encoding.UTF8.GetBytes(value);
        // One extra zeroed byte follows the copied UTF-8 data. For example, "Lerp" gets five
        // bytes, the last being the terminating zero.
        var result = Allocate(checked(encoded.Length + 1));
        Marshal.Copy(encoded, 0, result, encoded.Length);
        return result;
    }

    /// <summary>
    /// Binds the two managed bodies for the native overrides. This succeeds only on a published
    /// graph, for the exact nested UIElements wrapper whose immediate base is a constructed Int32
    /// generic mapping to the validated ValuesDiscrete&lt;int&gt; class.
    /// </summary>
    internal void BindOverrides<T>(nint nativeClass, Action<T> updateAll, Action<T, int> updateOne)
        where T : Il2CppObjectBase
    {
        RequireContext();
        if (nativeClass == nint.Zero || nativeClass != Class)
            throw new ArgumentException("The native class is not the published ValuesEnum declaration.", nameof(nativeClass));
        var wrapperType = typeof(T);
        var immediateBase = wrapperType.BaseType;
        // Both identities and the one-argument declaring-class proof are checked
        // before registration.
        if (wrapperType.IsAbstract || wrapperType.IsGenericType || wrapperType.Assembly.IsDynamic ||
            wrapperType.Assembly.IsCollectible || wrapperType.Assembly.GetName().Name != "UnityEngine.UIElementsModule" ||
            wrapperType.Module.Name != AssemblyName || IL2CPP.RenderTypeName(wrapperType) != FullName ||
            wrapperType.DeclaringType == null ||
            IL2CPP.RenderTypeName(wrapperType.DeclaringType) != Namespace + "." + OwnerName ||
            wrapperType.GetConstructor(new[] { typeof(nint) }) == null ||
            // Reject every declared CLR instance field on the wrapper.
            wrapperType.GetFields(
                System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Length != 0 ||
            // Validate the actually bound wrapper's immediate base, not the
            // generic parameter constraint, so a redefined derived type is rejected.
            immediateBase == null || !immediateBase.IsConstructedGenericType || immediateBase.GetGenericArguments().Length != 1 ||
            immediateBase.GetGenericArguments()[0] != typeof(int) ||
            immediateBase.Assembly != wrapperType.Assembly || immediateBase.GetGenericTypeDefinition().DeclaringType !=
                wrapperType.DeclaringType || Il2CppClassPointerStore.GetNativeClassPointer(immediateBase) != nativeBase)
        {
            throw new ArgumentException("The ValuesEnum receiver is not its matching native UIElements wrapper.", nameof(T));
        }
        // A created-type redirect may be unset or already this wrapper. The wrapper's class
        // pointer must already equal the published class.
        var previousType = Il2CppClassPointerStore<T>.CreatedTypeRedirect;
        if (Il2CppClassPointerStore<T>.NativeClassPtr != nativeClass ||
            (previousType != null && previousType != wrapperType))
        {
            throw new InvalidOperationException("The ValuesEnum wrapper has not initialized its matching native class pointer.");
        }
        RequireCallback(updateAll, wrapperType, false);
        RequireCallback(updateOne, wrapperType, true);

        // Run the wrapper's initializer before the bodies are published.
        _ = Il2CppObjectBase.InitializerStore<T>.Initializer;
        // Only the first binding wins. A second call throws even when it passes the same
        // callbacks, so the bodies never change after dispatch begins.
        if (Interlocked.CompareExchange(ref bodies, new Bodies<T>(updateAll, updateOne), null) != null)
            throw new InvalidOperationException("The native ValuesEnum overrides are already bound.");
    }

    /// <summary>
    /// Accepts only a single-target, static, non-generic, standard-convention delegate declared on
    /// the wrapper. Its signature must be exactly (wrapper) or (wrapper, int) returning void.
    /// </summary>
    static void RequireCallback(Delegate callback, Type receiver, bool indexed)
    {
        if (callback == null) throw new ArgumentNullException(nameof(callback));
        var method = callback.Method;
        var parameters = method.GetParameters();
        if (callback.Target != null || callback.GetInvocationList().Length != 1 || !method.IsStatic ||
            method.DeclaringType != receiver || method.IsGenericMethod || method.ContainsGenericParameters ||
            method.CallingConvention != System.Reflection.CallingConventions.Standard ||
            method.ReturnType != typeof(void) ||
            parameters.Length != (indexed ? 2 : 1) || parameters[0].ParameterType != receiver ||
            (indexed && parameters[1].ParameterType != typeof(int)) || !IsParameter(method.ReturnParameter))
        {
            throw new ArgumentException(
                "A ValuesEnum callback must be a single static body on its exact native wrapper.", nameof(callback));
        }
        foreach (var parameter in parameters)
            if (!IsParameter(parameter))
                throw new ArgumentException("A ValuesEnum callback has unsupported parameter modifiers.", nameof(callback));
    }

    /// <summary>
    /// Attributes of zero excludes in, out, optional and similar parameter flags. Custom modifiers
    /// would change the effective signature.
    /// </summary>
    static bool IsParameter(System.Reflection.ParameterInfo parameter) =>
        parameter.Attributes == 0 && parameter.GetRequiredCustomModifiers().Length == 0 &&
        parameter.GetOptionalCustomModifiers().Length == 0;

    /// <summary>
    /// Called through Bodies.Initialize from the native Construct entry point. It requires the
    /// receiver's CLR type to equal the bound wrapper type and its native class to be Class, then
    /// runs the validated base constructor.
    /// </summary>
    internal void Initialize(Il2CppObjectBase receiver)
    {
        try
        {
            RequireContext();
            if (receiver == null) throw new NullReferenceException("The native ValuesEnum receiver is null.");
            var bound = RequireBodies();
            if (receiver.GetType() != bound.WrapperType)
                throw new InvalidCastException("The ValuesEnum constructor requires its matching bound wrapper.");
            nint self = receiver.Pointer;
            RequireReceiver(self);
            nint exception = nint.Zero;
            // Preserve the source chain: construct exactly the inherited
            // same-object Values<int>/ValuesDiscrete<int> base for this receiver.
            IL2CPP.il2cpp_runtime_invoke(baseConstructor, self, null, ref exception);
            Il2CppException.RaiseExceptionIfNecessary(exception);
        }
        finally { GC.KeepAlive(receiver); }
    }

    void RequireReceiver(nint self)
    {
        if (self == nint.Zero)
            throw new NullReferenceException("The native ValuesEnum receiver is null.");
        // Exact class equality is required, so an instance of any other class, even a subclass, is
        // rejected.
        if (IL2CPP.il2cpp_object_get_class(self) != Class)
            throw new InvalidCastException("A native ValuesEnum method was called with a different receiver class.");
    }

    Bodies RequireBodies() => Volatile.Read(ref bodies) ??
        throw new InvalidOperationException("The two native ValuesEnum overrides have not been bound.");

    /// <summary>
    /// Resolves the graph registered for a native callback method and checks
    /// its context and receiver.
    /// </summary>
    static NativeStyleEnumMetadata RequireDispatch(nint self, nint method, Operation operation)
    {
        NativeStyleEnumMetadata? owner;
        // A pointer is accepted only if the static map holds it and the owner recorded it for this
        // same operation.
        if (!Methods.TryGetValue(method, out owner) || owner.methods[(int)operation] != method)
            throw new InvalidOperationException("The native ValuesEnum callback has no matching method registration.");
        owner.RequireContext();
        owner.RequireReceiver(self);
        return owner;
    }

    static nint ClaimFrame(nint method)
    {
        var frame = NativeCallbackExceptions.Claim(method);
        if (frame == nint.Zero)
            throw new InvalidOperationException("ValuesEnum was invoked without its native exception boundary.");
        return frame;
    }

    /// <summary>
    /// If the error cannot be handed back to the claimed native frame, the process ends with
    /// FailFast instead of letting an exception cross the unmanaged-caller boundary.
    /// </summary>
    static void CaptureFailure(nint frame, Exception error)
    {
        if (!NativeCallbackExceptions.TryCapture(frame, error))
            Environment.FailFast(
                "A ValuesEnum failure could not be returned to its native caller.", error);
    }

    /// <summary>
    /// Uses the cdecl native signature with the MethodInfo pointer as the last argument. That
    /// pointer is the key for both the exception frame and the registration lookup.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    static void Construct(nint self, nint method)
    {
        nint frame = nint.Zero;
        // The frame is claimed before dispatch, so validation failures are also reported through
        // it.
        try { frame = ClaimFrame(method); var owner = RequireDispatch(self, method, Operation.Construct); owner.RequireBodies().Initialize(owner, self); }
        catch (Exception error) { CaptureFailure(frame, error); }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    static void UpdateAll(nint self, nint method)
    {
        nint frame = nint.Zero;
        try { frame = ClaimFrame(method); var owner = RequireDispatch(self, method, Operation.UpdateAll); owner.RequireBodies().UpdateAll(self); }
        catch (Exception error) { CaptureFailure(frame, error); }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    static void UpdateOne(nint self, int index, nint method)
    {
        nint frame = nint.Zero;
        try { frame = ClaimFrame(method); var owner = RequireDispatch(self, method, Operation.UpdateOne); owner.RequireBodies().UpdateOne(self, index); }
        catch (Exception error) { CaptureFailure(frame, error); }
    }

    /// <summary>
    /// Shared by all instances, so a static entry point can find the instance that registered a
    /// given method pointer.
    /// </summary>
    static readonly ConcurrentDictionary<nint, NativeStyleEnumMetadata> Methods = new();
    enum Operation { Construct, UpdateAll, UpdateOne }
    /// <summary>
    /// Non-generic base class, so one field can hold bodies bound for any wrapper type T.
    /// </summary>
    abstract class Bodies
    {
        internal abstract Type WrapperType { get; }
        internal abstract void Initialize(NativeStyleEnumMetadata graph, nint self);
        internal abstract void UpdateAll(nint self);
        internal abstract void UpdateOne(nint self, int index);
    }

    sealed class Bodies<T> : Bodies where T : Il2CppObjectBase
    {
        readonly Action<T> updateAll;
        readonly Action<T, int> updateOne;
        internal override Type WrapperType => typeof(T);
        internal Bodies(Action<T> updateAll, Action<T, int> updateOne) { this.updateAll = updateAll; this.updateOne = updateOne; }
        internal override void Initialize(NativeStyleEnumMetadata graph, nint self) { var wrapper = Wrap(self); try { graph.Initialize(wrapper); } finally { GC.KeepAlive(wrapper); } }
        internal override void UpdateAll(nint self) { var wrapper = Wrap(self); try { updateAll(wrapper); } finally { GC.KeepAlive(wrapper); } }
        internal override void UpdateOne(nint self, int index) { var wrapper = Wrap(self); try { updateOne(wrapper, index); } finally { GC.KeepAlive(wrapper); } }

        /// <summary>
        /// Obtains the pooled wrapper for the native pointer. It throws if none exists or if the
        /// wrapper reports a different pointer, so callbacks never receive a mismatched receiver.
        /// </summary>
        static T Wrap(nint self)
        {
            var result = Il2CppObjectPool.Get<T>(self);
            if (result == null) throw new InvalidOperationException("ValuesEnum has no native wrapper.");
            if (result.Pointer != self) throw new InvalidOperationException("The ValuesEnum wrapper did not retain its native receiver.");
            return result;
        }
    }
    /// <summary>
    /// Returns without freeing once retained, so native memory referenced by a published class
    /// stays valid. Otherwise the injected-class tokens are removed first and the tracked blocks
    /// are then freed newest first.
    /// </summary>
    public void Dispose()
    {
        if (disposed || retained) return;
        disposed = true;
        foreach (long token in tokens)
            InjectorHelpers.s_InjectedClasses.TryRemove(token, out _);
        for (int i = allocations.Count - 1; i >= 0; i--)
            Marshal.FreeHGlobal(allocations[i]);
        tokens.Clear();
        allocations.Clear();
    }

    /// <summary>
    /// Throws unless the graph is retained and not disposed, the same runtime instance and domain
    /// are current, and the calling thread is attached. Unless requirePublished is false,
    /// publication must also be complete.
    /// </summary>
    internal void RequireContext(bool requirePublished = true)
    {
        // Never bind managed callbacks to an unpublished draft or a plugin loaded
        // into a different runtime/domain/thread than the proxies they serve.
        if (!retained || disposed || !ReferenceEquals(runtime, Il2CppInteropRuntime.Instance) ||
            domain != IL2CPP.il2cpp_domain_get() || IL2CPP.il2cpp_thread_current() == nint.Zero ||
            requirePublished && !Published)
        {
            throw new InvalidOperationException("ValuesEnum requires its retained graph and original attached native domain.");
        }
    }

    /// <summary>
    /// Idempotent once retained. If the context check fails, the retain flag and the runtime
    /// native-job count are rolled back before the exception propagates.
    /// </summary>
    internal void Retain()
    {
        if (disposed) throw new ObjectDisposedException(nameof(NativeStyleEnumMetadata));
        if (retained) return;
        runtime.RetainNativeJob();
        retained = true;
        // retained is set before the check because RequireContext itself requires it.
        try { RequireContext(false); }
        catch { retained = false; runtime.ReleaseNativeJob(); throw; }
    }
}

using System.Collections.Concurrent;
using System.Reflection.Emit;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo;

namespace Il2CppInterop.Runtime;

public static unsafe class DelegateSupport
{
    /// <summary>
    /// The managed delegate behind each converted delegate's method record. Native code may keep a
    /// converted delegate anywhere, so both live for the life of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<nint, Delegate> Targets = new();
    private static readonly ConcurrentDictionary<Type, nint> Entries = new();

    /// <summary>
    /// Wraps a managed delegate in a new IL2CPP delegate of TIl2Cpp's class. The IL2CPP delegate's
    /// target is itself and its method is an injected Invoke, whose entry finds the managed
    /// delegate through the method record it is called with.
    /// </summary>
    public static TIl2Cpp ConvertDelegate<TIl2Cpp>(Delegate @delegate) where TIl2Cpp : Il2CppObjectBase
    {
        ArgumentNullException.ThrowIfNull(@delegate);
        nint klass = Il2CppClassPointerStore<TIl2Cpp>.NativeClassPtr;
        if (klass == 0 || !IL2CPP.il2cpp_class_is_assignable_from(Il2CppClassPointerStore<Il2CppSystem.Delegate>.NativeClassPtr, klass))
            throw new ArgumentException($"{typeof(TIl2Cpp)} is not an IL2CPP delegate type.", nameof(TIl2Cpp));
        if (UnityVersionHandler.methodInfoStructHandler is not NativeMethodInfoStructHandler_29_1)
            throw new NotSupportedException("Delegate conversion requires the metadata 29 method layout.");
        InjectorHelpers.Setup();
        InjectorHelpers.InitializeClass((Il2CppClass*)klass);
        var managedInvoke = @delegate.GetType().GetMethod("Invoke")!;
        nint nativeInvoke = IL2CPP.il2cpp_class_get_method_from_name(klass, "Invoke", managedInvoke.GetParameters().Length);
        if (nativeInvoke == 0)
            throw new ArgumentException($"{typeof(TIl2Cpp)} has no Invoke taking {managedInvoke.GetParameters().Length} arguments.", nameof(@delegate));

        var method = (NativeMethodInfoStructHandler_29_1.Il2CppMethodInfo_29_1*)ClassInjector.CreateMethod(
            (Il2CppClass*)klass, managedInvoke, Entry(@delegate.GetType(), managedInvoke), null);
        // The record takes the native Invoke's own signature types.
        method->return_type = (Il2CppTypeStruct*)IL2CPP.il2cpp_method_get_return_type(nativeInvoke);
        for (uint i = 0; i < method->parameters_count; i++)
            method->parameters[i] = (Il2CppTypeStruct*)IL2CPP.il2cpp_method_get_param(nativeInvoke, i);
        Targets[(nint)method] = @delegate;

        nint instance = IL2CPP.il2cpp_object_new(klass);
        if (instance == 0)
            throw new OutOfMemoryException("The IL2CPP delegate could not be allocated.");
        nint methodArgument = (nint)method;
        void** arguments = stackalloc void*[2];
        arguments[0] = (void*)instance;
        arguments[1] = &methodArgument;
        nint exception = 0;
        IL2CPP.il2cpp_runtime_invoke(IL2CPP.il2cpp_class_get_method_from_name(klass, ".ctor", 2), instance, arguments, ref exception);
        Il2CppException.RaiseExceptionIfNecessary(exception);
        return Il2CppObjectPool.Get<TIl2Cpp>(instance)!;
    }

    /// <summary>One native entry per managed delegate type; the trailing method record selects the delegate.</summary>
    private static nint Entry(Type delegateType, System.Reflection.MethodInfo invoke) =>
        Entries.GetOrAdd(delegateType, _ =>
        {
            var abi = new NativeCallbackAbi(invoke, hasThis: true);
            return ClassInjector.EmitEntry($"{delegateType.FullName}.Invoke", invoke, abi, il =>
            {
                il.Emit(OpCodes.Ldarg, (short)(abi.ParameterTypes.Length - 1));
                il.Emit(OpCodes.Call, typeof(DelegateSupport).GetMethod(nameof(Target), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!);
                il.Emit(OpCodes.Castclass, delegateType);
            });
        });

    private static Delegate Target(Il2CppMethodInfo* method) =>
        Targets.TryGetValue((nint)method, out var target) ? target
        : throw new InvalidOperationException("The native delegate has no managed target.");
}

/*
 * Builds native predicate objects that let native UIElements code test visual elements with a
 * managed Il2CppSystem.Func. A lazily created Binding injects VisualPredicateTarget once and
 * validates its Predicate signature. It then builds a replacement method record whose entry point
 * is Invoke and swaps that record into the class's method table. Create allocates a native
 * instance of that class and attaches a managed target whose callback filters values to T before
 * running the caller's predicate. When native code calls Predicate, Invoke claims an exception
 * slot for the method, finds the managed target and turns managed failures into captured native
 * exceptions, or ends the process if that is not possible.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo;
using Il2CppInterop.Runtime.Startup;

namespace Il2CppInterop.Runtime.Injection;

public static class NativeVisualPredicate
{
    /// <summary>
    /// Lazy with a factory is thread-safe by default, so the Binding constructor runs at most once;
    /// if it throws, that exception is cached and rethrown on every later Create.
    /// </summary>
    private static readonly Lazy<Binding> Shared = new(static () => new Binding());
    private static readonly object CallbackGate = new();
    /// <summary>
    /// Written only by the Binding constructor, and only under CallbackGate; Dictionary.Add would
    /// throw on a duplicate key, which the single Lazy construction avoids.
    /// </summary>
    private static readonly Dictionary<(nint Domain, MethodInfo Managed, nint NativeClass),
        INativeMethodInfoStruct> CallbackTargets = new();
    private static readonly List<NativeMethodParameterReflection> CallbackTargetParameters = new();

    private sealed class VisualPredicateTarget : Il2CppSystem.Object
    {
        /// <summary>
        /// Assigned in Create's object initializer and invoked from Predicate and Invoke.
        /// </summary>
        internal Func<nint, bool> Callback = null!;

        public VisualPredicateTarget(nint pointer)
            : base(pointer)
        {
        }

        public bool Predicate(Il2CppSystem.Object value)
        {
            try
            {
                // A null value is passed to the callback as a zero pointer, and Create's callback
                // answers false for a zero pointer.
                return Callback((object)value == null ? IntPtr.Zero : value.Pointer);
            }
            finally
            {
                GC.KeepAlive(value);
            }
        }
    }

    private sealed class Binding
    {
        internal readonly nint Domain;
        internal readonly nint VisualElement;
        internal readonly nint TargetClass;
        private readonly NativeMethodParameterReflection parameterReflection;

        /// <summary>
        /// Injects the predicate object's class once, then serves its Predicate through the
        /// boolean(object) callback target, whose trampoline is Invoke, so that no managed
        /// exception reaches the native caller.
        /// </summary>
        internal unsafe Binding()
        {
            Domain = IL2CPP.il2cpp_domain_get();
            VisualElement = IL2CPP.GetIl2CppClass("UnityEngine.UIElementsModule.dll", "UnityEngine.UIElements", "VisualElement");
            // The domain and the VisualElement class are both needed later: Create compares its
            // domain with this one and checks T against this class.
            if (Domain == IntPtr.Zero || VisualElement == IntPtr.Zero)
                throw new NotSupportedException("The native UIElements VisualElement identity is unavailable.");
            ClassInjector.RegisterTypeInIl2Cpp(typeof(VisualPredicateTarget), new RegisterTypeOptions { LogSuccess = false });
            TargetClass = Il2CppClassPointerStore<VisualPredicateTarget>.NativeClassPtr;
            // Looks up the one-parameter Predicate method on the freshly injected class; it is
            // validated before anything is derived from it.
            var injected = UnityVersionHandler.Wrap((Il2CppMethodInfo*)IL2CPP.il2cpp_class_get_method_from_name(TargetClass, "Predicate", 1))
                ?? throw new NotSupportedException("The injected visual predicate has no Predicate method.");
            RequirePredicate(injected);
            var managed = typeof(VisualPredicateTarget).GetMethod(nameof(VisualPredicateTarget.Predicate))!;
            lock (CallbackGate)
            {
                // The record copies the injected method's class, name, flags, return type and
                // single parameter, uses the boolean(object) callback target and points at Invoke;
                // its memory comes from ClassInjector.Allocate.
                var record = NativeCallbackExceptions.CreateTargetMethod(injected.Class, injected.Name, injected.Flags,
                    (nint)injected.ReturnType, [IL2CPP.il2cpp_method_get_param(injected.Pointer, 0)],
                    NativeCallbackExceptions.GetBooleanObjectTarget(), (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, byte>)&Invoke,
                    ClassInjector.Allocate);
                var target = UnityVersionHandler.Wrap((Il2CppMethodInfo*)record)!;
                // The replacement record is checked against the same signature rules as the
                // injected method.
                RequirePredicate(target);
                // The class's method table dispatches Predicate to the target from now on.
                var klass = UnityVersionHandler.Wrap((Il2CppClass*)TargetClass)!;
                // Every method-table slot that holds the injected pointer is overwritten; if no
                // slot matches, the table is left unchanged.
                for (var index = 0; index < klass.MethodCount; index++)
                    if ((nint)klass.Methods[index] == injected.Pointer)
                        klass.Methods[index] = (Il2CppMethodInfo*)record;
                // Exposes the single parameter of the replacement method under the name "value".
                parameterReflection = new NativeMethodParameterReflection(
                    [new NativeMethodParameterReflection.Entry(target.Pointer, ["value"])]);
                CallbackTargetParameters.Add(parameterReflection);
                CallbackTargets.Add((Domain, managed, TargetClass), target);
            }
        }

        /// <summary>
        /// Accepts only a non-generic instance method named Predicate with exactly one non-byref
        /// parameter of class Object and a non-byref bool return; any other parameter count leaves
        /// parameter zero and fails.
        /// </summary>
        private static unsafe void RequirePredicate(
            INativeMethodInfoStruct method)
        {
            var parameter = method.ParametersCount == 1
                ? IL2CPP.il2cpp_method_get_param(method.Pointer, 0) : IntPtr.Zero;
            if (Marshal.PtrToStringUTF8(method.Name) != "Predicate" || method.IsGeneric
                || (method.Flags & Il2CppMethodFlags.METHOD_ATTRIBUTE_STATIC) != 0
                || parameter == IntPtr.Zero
                || IL2CPP.il2cpp_type_is_byref(parameter)
                || IL2CPP.il2cpp_type_is_byref((nint)method.ReturnType)
                || IL2CPP.il2cpp_class_from_type(parameter)
                    != Il2CppClassPointerStore<Il2CppSystem.Object>.NativeClassPtr
                || IL2CPP.il2cpp_class_from_type((nint)method.ReturnType)
                    != Il2CppClassPointerStore<bool>.NativeClassPtr)
            {
                throw new NotSupportedException(
                    "The native predicate must have the instance signature bool Predicate(object).");
            }
        }
    }

    /// <summary>
    /// Native entry point for Predicate: self is the receiver, value is the argument, and method
    /// identifies the callback record. It returns 1 for true and 0 for false or a failure.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static byte Invoke(nint self, nint value, nint method)
    {
        nint exception = IntPtr.Zero;
        try
        {
            // A zero slot means the call did not come through its native exception boundary; the
            // throw below is handled by the same catch block.
            exception = NativeCallbackExceptions.Claim(method);
            if (exception == IntPtr.Zero)
                throw new InvalidOperationException("A visual predicate was invoked without its native exception boundary.");
            if (self == IntPtr.Zero)
                throw new NullReferenceException("The native visual predicate receiver is null.");
            var target = (VisualPredicateTarget)(ClassInjectorBase.GetMonoObjectFromIl2CppPointer(self)
                ?? throw new InvalidOperationException("The native visual predicate has lost its managed target."));
            return target.Callback(value) ? (byte)1 : (byte)0;
        }
        catch (Exception error)
        {
            // If the failure cannot be captured for the native caller, the process is terminated;
            // otherwise the native caller receives 0 with the exception captured.
            if (!NativeCallbackExceptions.TryCapture(exception, error))
                Environment.FailFast("A visual predicate failure could not be returned to its native caller.", error);
            return 0;
        }
    }

    public static Il2CppSystem.Object Create<T>(Il2CppSystem.Func<T, bool> predicate)
        where T : Il2CppObjectBase
    {
        var runtime = Il2CppInteropRuntime.Instance;
        runtime.RetainNativeJob();
        try
        {
            var domain = IL2CPP.il2cpp_domain_get();
            // Requires a native domain and a thread attached to the native runtime.
            if (domain == IntPtr.Zero || IL2CPP.il2cpp_thread_current() == IntPtr.Zero)
                throw new InvalidOperationException("Creating a visual predicate requires an attached native-domain thread.");
            var binding = Shared.Value;
            // The binding keeps the domain from its first creation, so a call from a different
            // domain is rejected.
            if (binding.Domain != domain)
                throw new InvalidOperationException("Visual predicates cannot cross native domains.");
            var elementClass = Il2CppClassPointerStore<T>.NativeClassPtr;
            // T must be VisualElement or one of its subclasses in the native runtime.
            if (elementClass == IntPtr.Zero
                || !IL2CPP.il2cpp_class_is_assignable_from(binding.VisualElement, elementClass))
                throw new ArgumentException("The predicate element must have a native VisualElement identity.");
            var pointer = IL2CPP.il2cpp_object_new(binding.TargetClass);
            if (pointer == IntPtr.Zero)
                throw new OutOfMemoryException("Native visual predicate allocation failed.");
            // A pinned GC handle keeps the new native object in place while its managed target is
            // set up; the handle is freed in the finally block once setup is done.
            var pin = IL2CPP.il2cpp_gchandle_new(pointer, true);
            if (pin == IntPtr.Zero)
                throw new InvalidOperationException("Native visual predicate pinning failed.");
            try
            {
                var target = new VisualPredicateTarget(pointer)
                {
                    Callback = value =>
                    {
                        // Values that are null or not of T's class return false without running
                        // the predicate; for example, with T set to Button, a Label element yields
                        // false.
                        if (value == IntPtr.Zero
                            || !IL2CPP.il2cpp_class_is_assignable_from(
                                elementClass, IL2CPP.il2cpp_object_get_class(value)))
                            return false;
                        try
                        {
                            // A missing wrapper throws here, and Invoke turns that into a captured
                            // native exception.
                            T element = Il2CppObjectPool.Get<T>(value)
                                ?? throw new InvalidOperationException("The native visual element has no wrapper.");
                            return predicate.Invoke(element);
                        }
                        finally
                        {
                            GC.KeepAlive(predicate);
                        }
                    },
                };
                // The caller receives a plain Il2CppSystem.Object over the same native pointer
                // rather than the VisualPredicateTarget itself.
                var result = new Il2CppSystem.Object(pointer);
                // The target switches to a weak native reference before
                // ClassInjector.ProcessNewObject registers it.
                target.UseWeakNativeReference();
                ClassInjector.ProcessNewObject(target);
                GC.KeepAlive(target);
                return result;
            }
            finally
            {
                IL2CPP.il2cpp_gchandle_free(pin);
            }
        }
        finally
        {
            runtime.ReleaseNativeJob();
        }
    }
}

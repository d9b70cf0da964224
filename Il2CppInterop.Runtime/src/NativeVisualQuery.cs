/*
 * Builds an Il2CppSystem.Action<T> that runs a selector on each element it receives and appends
 * the result to a native list. It performs the same thread, domain and VisualElement checks as
 * NativeVisualPredicate.Create. Unlike that predicate, the action does not filter incoming values
 * by class, and it adds one result per call.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Startup;

namespace Il2CppInterop.Runtime.Injection;

public static class NativeVisualQuery
{
    public static Il2CppSystem.Action<T> CreateProjection<T, TResult>(
        Il2CppSystem.Collections.Generic.List<TResult> result,
        Il2CppSystem.Func<T, TResult> selector)
        where T : Il2CppObjectBase
    {
        var runtime = Il2CppInteropRuntime.Instance;
        runtime.RetainNativeJob();
        try
        {
            // Both a native domain and an attached native thread are required before any class
            // lookup.
            if (IL2CPP.il2cpp_domain_get() == IntPtr.Zero
                || IL2CPP.il2cpp_thread_current() == IntPtr.Zero)
                throw new InvalidOperationException("Creating a visual query projection requires an attached native-domain thread.");
            var visualElement = IL2CPP.GetIl2CppClass(
                "UnityEngine.UIElementsModule.dll", "UnityEngine.UIElements", "VisualElement");
            if (visualElement == IntPtr.Zero)
                throw new NotSupportedException("The native UIElements VisualElement type is unavailable.");
            // T must resolve to a native class that VisualElement is assignable from.
            var elementClass = Il2CppClassPointerStore<T>.NativeClassPtr;
            if (elementClass == IntPtr.Zero
                || !IL2CPP.il2cpp_class_is_assignable_from(visualElement, elementClass))
                throw new ArgumentException("The query element must have a native VisualElement identity.");
            // The managed Action is converted into a native delegate; a selector exception is not
            // caught here.
            return DelegateSupport.ConvertDelegate<Il2CppSystem.Action<T>>(
                new Action<T>(value =>
                {
                    try
                    {
                        result.Add(selector.Invoke(value));
                    }
                    finally
                    {
                        // The value, the selector and the list are kept alive until Add returns.
                        GC.KeepAlive(value);
                        GC.KeepAlive(selector);
                        GC.KeepAlive(result);
                    }
                }));
        }
        finally
        {
            runtime.ReleaseNativeJob();
        }
    }
}

/*
 * Runs a shader warm-up through a native frame method. A call lease pins the binding, and the
 * thread, vertex type, objects and vertex array are validated. A WarmupFrame is then handed to
 * ClassInjector.InvokeFrameMethod, and a native exception or a failed frame status becomes a
 * managed exception.
 */
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Il2CppInterop.Runtime.Injection;

public static partial class NativeShaderWarmupCalls
{
    /// <summary>
    /// Warms up the shader, from the collection when fromCollection is set, through the frame
    /// method on Unity's main thread with a graphics device. The collection is required only in
    /// that form, and a dead optional collection counts as absent.
    /// </summary>
    private static unsafe void Invoke<TVertex>(Il2CppObjectBase? collection, Il2CppObjectBase shader,
        Il2CppStructArray<TVertex> vertices, bool fromCollection, Func<Il2CppObjectBase, Exception> exceptionFactory)
        where TVertex : unmanaged
    {
        ArgumentNullException.ThrowIfNull(vertices);
        ArgumentNullException.ThrowIfNull(exceptionFactory);
        try
        {
            using var lease = new CallLease();
            // The lease stays held across the native invoke and is released when the try block
            // exits.
            var current = GetBinding(lease);
            current.ValidateThread();
            current.ValidateVertexType<TVertex>();
            var frame = new WarmupFrame
            {
                Call = fromCollection ? current.WarmupCollection : current.Warmup,
                Collection = current.ValidateObject(collection!, current.Collection, nameof(collection), fromCollection),
                Shader = current.ValidateObject(shader, current.Shader, nameof(shader), true),
                Vertices = vertices.Pointer,
                FromCollection = fromCollection ? 1u : 0u,
            };
            // The array's runtime class must equal the binding's vertex array class, so an array
            // of the wrong element type throws before the native call.
            if (IL2CPP.il2cpp_object_get_class(frame.Vertices) != current.VertexArray)
                throw new ArgumentException("Shader warm-up requires a native VertexAttributeDescriptor[].", nameof(vertices));
            ValidateVertices(frame.Vertices);
            nint exception = ClassInjector.InvokeFrameMethod(current.Method, &frame);
            if (exception != IntPtr.Zero)
            {
                var wrapper = new Il2CppObjectBase(exception);
                try
                {
                    // A null result from the factory is replaced by InvalidOperationException, so
                    // a raised native exception is never dropped.
                    throw exceptionFactory(wrapper) ?? new InvalidOperationException(
                        "The native shader warm-up exception factory returned no exception.");
                }
                finally { GC.KeepAlive(wrapper); }
            }
            // The frame status is checked only when no native exception came back.
            ClassInjector.RequireFrameStatus(frame.Status, frame.Error, "Shader warm-up");
        }
        finally
        {
            // Keeps all three arguments reachable until the native call and error handling have
            // finished.
            GC.KeepAlive(collection);
            GC.KeepAlive(shader);
            GC.KeepAlive(vertices);
        }
    }

    private sealed partial class Binding
    {
        private static nint CreateMethod(nint shader, nint direct, nint collection) =>
            ClassInjector.CreateFrameMethod(shader, direct, collection);
    }
}

/*
 * Allocates a default boxed `T` and pins it so a native invoker can write a return value straight
 * into its unboxed payload at `Address`, with `ObjectPointer` as the box. The pin lasts until
 * `Dispose`. A failure during construction releases any handle already taken before rethrowing.
 */
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.Runtime;

internal sealed class NativeValueReturn<T> : IDisposable where T : Il2CppObjectBase
{
    private readonly T value;
    private nint handle;

    internal NativeValueReturn()
    {
        value = NativeValueReference<T>.CreateDefault();
        try
        {
            handle = IL2CPP.il2cpp_gchandle_new(value.Pointer, true);
            if (handle == nint.Zero)
                throw new InvalidOperationException("The native invoker return value could not be pinned.");
            ObjectPointer = IL2CPP.il2cpp_gchandle_get_target(handle);
            if (ObjectPointer == nint.Zero)
                throw new InvalidOperationException("The native invoker return value pin has no target.");
            Address = IL2CPP.il2cpp_object_unbox(ObjectPointer);
            if (Address == nint.Zero)
                throw new InvalidOperationException("The native invoker return value has no payload.");
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    internal nint Address { get; }
    internal nint ObjectPointer { get; }

    public void Dispose()
    {
        // The exchange makes repeated or concurrent `Dispose` calls free the handle at most once.
        // The constructor's failure path relies on this being safe when the handle is still zero.
        nint current = Interlocked.Exchange(ref handle, nint.Zero);
        try
        {
            if (current != nint.Zero)
                IL2CPP.il2cpp_gchandle_free(current);
        }
        finally
        {
            GC.KeepAlive(value);
        }
    }
}

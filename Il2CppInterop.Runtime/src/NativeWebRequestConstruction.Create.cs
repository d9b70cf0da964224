using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;

namespace Il2CppInterop.Runtime.Injection;

public static partial class NativeWebRequestConstruction
{
    /// <summary>
    /// Creates the native request of a fresh generated UnityWebRequest wrapper, as the original
    /// constructor's Create does; the wrapper's Dispose and finalizer release it.
    /// </summary>
    public static unsafe void Create(Il2CppObjectBase value)
    {
        ArgumentNullException.ThrowIfNull(value);
        try
        {
            using var lease = new RuntimeCallLease();
            var current = GetBinding(lease, value.GetType());
            var frame = new CreateFrame { Create = current.Create, Instance = current.ValidateInstance(value) };
            Il2CppException.RaiseExceptionIfNecessary(ClassInjector.InvokeFrameMethod(current.Method, &frame));
            ClassInjector.RequireFrameStatus(frame.Status, frame.Error, "Web request creation");
        }
        finally { GC.KeepAlive(value); }
    }

    private sealed partial class Binding
    {
        private nint CreateMethod(nint createCall, nint create) => ClassInjector.CreateFrameMethod(request, createCall, create);

        /// <summary>
        /// The cleanup a created request relies on: Dispose and Finalize are still the entries of
        /// their vtable slots and keep their inspected bodies, so disposing or finalizing the
        /// wrapper releases the native request.
        /// </summary>
        private unsafe void ValidateCleanup()
        {
            var vtable = (VirtualInvokeData*)klass.VTable;
            if (dispose.MethodPointer != gameBase + DisposeRva ||
                (IntPtr)vtable[dispose.Slot].method != (IntPtr)dispose.MethodInfoPointer ||
                vtable[dispose.Slot].methodPtr != dispose.MethodPointer ||
                (IntPtr)vtable[finalizer.Slot].method != (IntPtr)finalizer.MethodInfoPointer ||
                vtable[finalizer.Slot].methodPtr != finalizer.MethodPointer)
                throw new NotSupportedException(
                    "The native web request cleanup no longer dispatches to its inspected Dispose and finalizer.");
        }
    }
}

using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;

namespace Il2CppInterop.Runtime.Injection;

public static partial class NativeVfxSpawnerState
{
    /// <summary>
    /// Creates the native spawner state of a fresh generated VFXSpawnerState wrapper: the adapter
    /// creates the resource and runs the original constructor, which makes the wrapper its owner.
    /// </summary>
    public static unsafe void Create(Il2CppObjectBase value)
    {
        ArgumentNullException.ThrowIfNull(value);
        try
        {
            using var lease = new RuntimeCallLease();
            var current = GetBinding(lease);
            var frame = new CreateFrame
            {
                Create = current.Create,
                Constructor = current.Constructor,
                ConstructorMethod = current.ConstructorMethod,
                Instance = current.ValidateInstance(value),
            };
            Il2CppException.RaiseExceptionIfNecessary(ClassInjector.InvokeFrameMethod(current.Method, &frame));
            ClassInjector.RequireFrameStatus(frame.Status, frame.Error, "VFX spawner creation");
        }
        finally { GC.KeepAlive(value); }
    }

    private sealed partial class Binding
    {
        private nint CreateMethod(nint payload, nint callback) => ClassInjector.CreateFrameMethod(state, payload, callback);
    }
}

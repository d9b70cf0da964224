/*
 * Creates the particle trigger binding's frame method by passing its three pointers, in order, to
 * ClassInjector.CreateFrameMethod.
 */
namespace Il2CppInterop.Runtime.Injection;

public static partial class NativeParticleTriggerCalls
{
    private sealed partial class Binding
    {
        private static nint CreateMethod(nint implementation, nint typed, nint sparse) =>
            ClassInjector.CreateFrameMethod(implementation, typed, sparse);
    }
}

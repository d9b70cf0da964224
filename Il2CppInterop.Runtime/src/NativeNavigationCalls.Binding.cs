/*
 * Builds the navigation binding's frame method by passing owner, method and field, in order, to
 * ClassInjector.CreateFrameMethod.
 */
namespace Il2CppInterop.Runtime.Injection;

public static unsafe partial class NativeNavigationCalls
{
    private sealed partial class Binding
    {
        private static nint CreateMethod(nint owner, nint method, nint field) =>
            ClassInjector.CreateFrameMethod(owner, method, field);
    }
}

namespace Il2CppInterop.Runtime.Injection;

public static partial class NativeScreenCalls
{
    private sealed partial class Binding
    {
        /// <summary>Shared by the layout binding, which builds its frame method on Screen too.</summary>
        internal static nint CreateMethod(nint screen, nint body, nint resolver) =>
            ClassInjector.CreateFrameMethod(screen, body, resolver);
    }
}

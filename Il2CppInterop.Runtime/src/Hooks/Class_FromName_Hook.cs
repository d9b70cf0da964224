using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime.Injection.Hooks;

/// <summary>
/// Lets owned images answer class-by-name lookups before the original resolver; every other
/// lookup reaches the original unchanged.
/// </summary>
internal sealed class Class_FromName_Hook(nint target) : Hook<Class_FromName_Hook.MethodDelegate>
{
    internal nint Target { get; } = target;

    public override string TargetMethodName => "Class::FromName";

    public override MethodDelegate GetDetour() => Hook;

    public override nint FindTargetMethod() => Target;

    private nint Hook(nint image, nint namespaze, nint name) =>
        NativeTypeNameLookup.TryGetOwnedClass(image, namespaze, name, out var klass)
            ? klass
            : Original.Invoke(image, namespaze, name);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate nint MethodDelegate(nint image, nint namespaze, nint name);
}

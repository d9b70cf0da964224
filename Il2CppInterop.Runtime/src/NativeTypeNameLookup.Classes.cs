/*
 * Validates a prepared class pointer: it must be non-zero, it is initialized, and it is accepted
 * only when its image matches, initialization finished without error and its by-value type is
 * present.
 */
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;

namespace Il2CppInterop.Runtime.Injection;

internal sealed unsafe partial class NativeTypeNameLookup
{
    /// <summary>
    /// A prepared class of image, initialized so its type, names and nesting can be read.
    /// </summary>
    private static INativeClassStruct RequireClass(nint pointer, nint image)
    {
        if (pointer == nint.Zero)
        {
            throw new ArgumentException("A prepared native class is missing.", nameof(pointer));
        }
        // Initialization runs before the checks, so InitializedAndNoError reflects this attempt.
        InjectorHelpers.InitializeClass((Il2CppClass*)pointer);
        INativeClassStruct klass = UnityVersionHandler.Wrap((Il2CppClass*)pointer)!;
        if ((nint)klass.Image != image || !klass.InitializedAndNoError || klass.ByValArg == null)
        {
            throw new NotSupportedException(
                "A prepared native class is not an initialized class of its image.");
        }
        return klass;
    }
}

namespace Il2CppInterop.Runtime;

/// <summary>
/// Imported statically by the NativeVideoPlaybackMetadata parts, which use none of its members.
/// </summary>
public static class UnhollowerSupport
{
}

namespace Il2CppInterop.Runtime.Runtime.VersionSpecific.ParameterInfo;

public interface INativeParameterInfoStructHandler
{
    /// <summary>Whether a parameter record carries its name, position and token.</summary>
    bool HasNamePosToken { get; }
}

/// <summary>
/// Parameters from metadata 27.3 on: a method lists bare Il2CppType pointers, and names come from
/// the metadata instead of a parameter record.
/// </summary>
public sealed class NativeParameterInfoStructHandler_27_3 : INativeParameterInfoStructHandler
{
    public bool HasNamePosToken => false;
}

namespace Il2CppInterop.Runtime.Startup;

/// <summary>
/// Native function detours, supplied by the host. The runtime never implements them itself.
/// </summary>
public interface IDetourProvider
{
    /// <summary>Prepares a detour of original to target; nothing changes until Apply.</summary>
    IDetour Create<TDelegate>(nint original, TDelegate target) where TDelegate : Delegate;
}

public interface IDetour : IDisposable
{
    /// <summary>The address that replaces the original entry.</summary>
    nint Detour { get; }

    /// <summary>Calls the original code; valid after GenerateTrampoline.</summary>
    nint OriginalTrampoline { get; }

    void GenerateTrampoline<TDelegate>() where TDelegate : Delegate;

    void Apply();
}

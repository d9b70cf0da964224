using System.Collections.Concurrent;

namespace Il2CppInterop.Runtime.Injection;

/// <summary>
/// Default values of the constants of prepared enums. Prepared enums have no metadata to read a
/// constant's value from, so each value is a pinned box, kept under its GC handle.
/// </summary>
internal static class EnumInjector
{
    private static readonly ConcurrentDictionary<nint, nint> PreparedDefaultValues = new();

    /// <summary>Forgets a prepared default and releases its box; unknown handles are ignored.</summary>
    internal static void RemovePreparedDefaultValue(nint value)
    {
        if (PreparedDefaultValues.TryRemove(value, out _))
            IL2CPP.il2cpp_gchandle_free(value);
    }
}

using System.Collections.Concurrent;

namespace Il2CppInterop.Runtime.Runtime;

/// <summary>Records which native classes this runtime created rather than found.</summary>
public static class RuntimeSpecificsStore
{
    private static readonly ConcurrentDictionary<nint, byte> Injected = new();

    public static bool IsInjected(nint klass) => Injected.ContainsKey(klass);

    internal static void MarkInjected(nint klass) => Injected[klass] = 0;
}

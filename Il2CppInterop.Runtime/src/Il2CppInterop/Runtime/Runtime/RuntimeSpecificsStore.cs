using Il2CppInterop.Runtime.Injection;

namespace Il2CppInterop.Runtime.Runtime;

public static class RuntimeSpecificsStore
{
    /// <summary>
    /// Whether this runtime created the class rather than found it: every class it creates is
    /// recorded under a type token for as long as it lives.
    /// </summary>
    public static bool IsInjected(nint klass) => InjectorHelpers.s_InjectedClasses.Values.Contains(klass);
}

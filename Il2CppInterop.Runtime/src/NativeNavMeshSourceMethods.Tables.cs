using System;
using Il2CppInterop.Runtime.Runtime;

namespace Il2CppInterop.Runtime.Injection;

internal static partial class NativeNavMeshSourceMethods
{
    /// <summary>
    /// Gives a source value class its properties over the adapter's table, then its static
    /// internal calls, which take an instance ID.
    /// </summary>
    private static void Materialize(
        nint owner,
        string name,
        Entry[] entries,
        (string Name, nint Type)[] properties,
        (string Name, nint Type)[] internalMethods,
        NativeNavMeshDataMetadata metadata,
        nint integer,
        nint empty)
    {
        metadata.AttachMembers(owner, name, Array.ConvertAll(entries, entry => (entry.Method, entry.Invoker, entry.Virtual)),
            properties, empty, Array.ConvertAll(internalMethods, method => (method.Name,
                Il2CppMethodFlags.METHOD_ATTRIBUTE_PRIVATE | Il2CppMethodFlags.METHOD_ATTRIBUTE_STATIC |
                Il2CppMethodFlags.METHOD_ATTRIBUTE_HIDE_BY_SIG, method.Type, new[] { ("instanceID", integer, false) })));
    }
}

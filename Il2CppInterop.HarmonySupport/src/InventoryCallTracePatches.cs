using System.Reflection;
using HarmonyLib;

namespace Il2CppInterop.HarmonySupport;

/// <summary>
/// Traces each call of the game methods that InventoryCallTrace selects: the arguments on entry,
/// then the result or the failure.
/// </summary>
public static class InventoryCallTracePatches
{
    private const BindingFlags Declared =
        BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Called by the mod loader at startup with its Harmony instance. Patches every loaded method
    /// the trace selects and returns how many; off the game, or unarmed, the trace selects none.
    /// </summary>
    public static int Apply(Harmony harmony)
    {
        ArgumentNullException.ThrowIfNull(harmony);
        var prefix = PatchMethod(nameof(Prefix));
        var finalizer = PatchMethod(nameof(Finalizer));
        var patched = 0;
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            foreach (var type in LoadableTypes(assembly))
            {
                foreach (var method in type.GetMethods(Declared))
                {
                    if (!InventoryCallTrace.Matches(method))
                        continue;
                    // A void method has no result to hand on, so it takes the postfix without one.
                    harmony.Patch(method, prefix,
                        PatchMethod(method.ReturnType == typeof(void) ? nameof(VoidPostfix) : nameof(Postfix)), finalizer: finalizer);
                    patched++;
                }
            }
        }
        return patched;
    }

    private static HarmonyMethod PatchMethod(string name) =>
        new(typeof(InventoryCallTracePatches).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic)!);

    /// <summary>Types of an assembly that only partly loads are the ones that did.</summary>
    private static IEnumerable<Type> LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException partial)
        {
            return partial.Types.OfType<Type>();
        }
    }

    private static void Prefix(MethodBase __originalMethod, object?[] __args, out int __state)
    {
        __state = InventoryCallTrace.Begin(__originalMethod.DeclaringType?.Name + "." + __originalMethod.Name);
        InventoryCallTrace.Arguments(__state, __args);
    }

    private static void Postfix(int __state, object? __result) => InventoryCallTrace.Finish(__state, __result);

    private static void VoidPostfix(int __state) => InventoryCallTrace.Finish(__state, null);

    /// <summary>Observes a failure only; returning nothing leaves the exception as it was.</summary>
    private static void Finalizer(int __state, Exception? __exception, object?[] __args)
    {
        if (__exception != null)
            InventoryCallTrace.Failure(__state, __exception, __args);
    }
}

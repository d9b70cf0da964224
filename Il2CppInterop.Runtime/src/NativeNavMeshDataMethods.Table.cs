using Il2CppInterop.Runtime.Runtime;

namespace Il2CppInterop.Runtime.Injection;

internal sealed partial class NativeNavMeshDataMethods
{
    private const ushort ParameterAttributeOut = 0x0002;

    /// <summary>
    /// Builds the method record of one table slot over the adapter's entry for that slot. The
    /// names of a method's parameters are kept for the parameter reflection of the graph.
    /// </summary>
    private unsafe void Add(int index, string name, Il2CppMethodFlags flags, nint returnType, Parameter[] parameters,
        nint owner, nint buildSettings, Binding binding)
    {
        var types = new nint[parameters.Length];
        for (var i = 0; i < parameters.Length; i++)
            types[i] = ClassInjector.ParameterType(parameters[i].Class, parameters[i].ByRef,
                parameters[i].Out ? ParameterAttributeOut : (ushort)0, Allocate);
        var (info, invoker) = binding.Entries[index];
        var method = ClassInjector.CreateMethod((Il2CppClass*)owner, String(name), flags,
            ClassInjector.ParameterType(returnType, false, 0, Allocate), types, info, invoker, 0, Allocate);
        ((nint*)Table)[index] = (nint)method;
        if (parameters.Length != 0)
            ParameterNames.Add(new NativeMethodParameterReflection.Entry((nint)method,
                Array.ConvertAll(parameters, parameter => parameter.Name)));
    }
}

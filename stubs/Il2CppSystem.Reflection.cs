// Stands in for the game's generated corlib wrappers of System.Reflection (README.md,
// "Stand-ins"). Both are value types in corlib, so they wrap boxes.
namespace Il2CppSystem.Reflection;

public sealed class CustomAttributeTypedArgument : ValueType
{
    public CustomAttributeTypedArgument(nint pointer) : base(pointer)
    {
    }
}

public sealed class CustomAttributeNamedArgument : ValueType
{
    public CustomAttributeNamedArgument(nint pointer) : base(pointer)
    {
    }
}

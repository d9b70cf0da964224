// Stands in for the game's generated corlib wrapper of System.Collections.ObjectModel
// (README.md, "Stand-ins").
namespace Il2CppSystem.Collections.ObjectModel;

public sealed class ReadOnlyCollection<T> : Object
{
    public ReadOnlyCollection(nint pointer) : base(pointer)
    {
    }
}

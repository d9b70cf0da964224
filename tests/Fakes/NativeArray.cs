namespace Unity.Collections;

// Carries the full name of the generated NativeArray wrapper, the container a job payload may hold.
public sealed class NativeArray<T> : Il2CppSystem.ValueType
{
    public NativeArray(nint pointer) : base(pointer)
    {
    }
}

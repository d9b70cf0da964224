/*
 * Declares data-only structs, an enum and a delegate for job scheduling and screen data; none
 * carries behaviour, so their meaning comes from the code that fills and reads them.
 */
using System;
using System.Reflection.Emit;
using Il2CppInterop.Common;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.FieldInfo;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Type;
using Il2CppInterop.Runtime.Startup;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace Il2CppInterop.Runtime.Injection;

public struct NativeScreenInfo
{
    public ulong Handle;
    public int Width;
    public int Height;
    public uint RefreshNumerator;
    public uint RefreshDenominator;
    public int WorkX;
    public int WorkY;
    public int WorkWidth;
    public int WorkHeight;
    public string Name;
}

internal struct NativeJobEnvelope<T> where T : struct
{
    internal T Payload;
    internal long Execution;
}

/// <summary>
/// The source is passed by readonly reference, and any implementation must assign the target before
/// returning, as out parameters require.
/// </summary>
internal delegate void NativeJobPayloadCopy<TSource, TTarget>(
    in TSource source, out TTarget target);

internal struct NativeJobContainerPayload<TContainer>
    where TContainer : Il2CppObjectBase
{
    internal nint Buffer;
    internal int Value0;
    internal int Value1;
}

/// <summary>
/// Members have explicit numbers, so each integer value stays fixed even if members are reordered.
/// </summary>
internal enum NativeJobScheduleKind
{
    Single = 0,
    ParallelFor = 1,
    Transform = 2,
    TransformReadOnly = 3,
    Particle = 4,
    ParallelForDeferred = 5,
}

/// <summary>
/// C# structs use sequential layout by default, so the field order here decides the memory layout
/// seen through a pointer.
/// </summary>
internal struct NativeJobScheduleParameters
{
    internal NativeJobHandle Dependency;
    internal int ScheduleMode;
    internal nint ReflectionData;
    internal nint JobDataPtr;
}

internal struct NativeJobHandle
{
    internal ulong JobGroup;
    internal int Version;
}

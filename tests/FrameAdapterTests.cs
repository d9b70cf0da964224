/*
 * Checks another group of native adapters the same way: missing factories, lists, selectors,
 * vertex arrays or wrappers are refused with ArgumentNullException, and once Host.Start has run,
 * the calls reach a native call and fail with DllNotFoundException. A theory also calls each
 * adapter's private MatchesFrame self-check through reflection and requires it to report true.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Xunit;

namespace Tests;

public class FrameAdapterTests
{
    private static readonly Func<Il2CppObjectBase, Exception> Factory = _ => new InvalidOperationException();

    /// <summary>
    /// Three floats, a 12-byte value type used wherever an adapter takes a vertex or point element
    /// type.
    /// </summary>
    private struct Vector
    {
        public float X, Y, Z;
    }

    /// <summary>A wrapper whose constructor never ran: off the game no native object can be wrapped.</summary>
    private static T Unwrapped<T>() where T : class => (T)RuntimeHelpers.GetUninitializedObject(typeof(T));

    [Fact]
    public void TriangulationAndParticleTriggersNeedAFactoryThenTheHost()
    {
        Il2CppReferenceArray<Il2CppObjectBase>? colliders = null;
        Il2CppStructArray<int>? indices = null, starts = null;
        Assert.Throws<ArgumentNullException>(() => NativeNavigationCalls.CalculateTriangulation<Vector>(out _, out _, out _, null!));
        // Only the factory is checked up front: with it supplied, the same null and zero arguments
        // go on to the native call below.
        Assert.Throws<ArgumentNullException>(() => NativeParticleTriggerCalls.Get<Vector, Il2CppObjectBase>(
            null!, 0, null!, ref colliders, ref indices, ref starts, null!));

        Host.Start(new Version(2022, 2, 16));
        Assert.Throws<DllNotFoundException>(() => NativeNavigationCalls.CalculateTriangulation<Vector>(out _, out _, out _, Factory));
        Assert.Throws<DllNotFoundException>(() => NativeParticleTriggerCalls.Get<Vector, Il2CppObjectBase>(
            null!, 0, null!, ref colliders, ref indices, ref starts, Factory));
    }

    [Fact]
    public void ScreenCallsCheckTheirArgumentsAndListBeforeTheHost()
    {
        Assert.Throws<ArgumentNullException>(() => NativeScreenCalls.GetMainWindowDisplayInfo(null!));
        Assert.Throws<ArgumentNullException>(() => NativeScreenCalls.MoveMainWindow<Il2CppObjectBase>(default, 0, 0, null!));
        // GetDisplayLayout refuses a null list and a null element selector.
        Assert.Throws<ArgumentNullException>(() => NativeScreenCalls.GetDisplayLayout<int>(null!, _ => 0, Factory));
        Assert.Throws<ArgumentNullException>(() => NativeScreenCalls.GetDisplayLayout([1], null!, Factory));

        Host.Start(new Version(2022, 2, 16));
        // The list's version is read through the emitted accessor before the call reaches IL2CPP.
        Assert.Throws<DllNotFoundException>(() => NativeScreenCalls.GetDisplayLayout([1, 2], _ => 0, Factory));
        Assert.Throws<DllNotFoundException>(() => NativeScreenCalls.GetMainWindowDisplayInfo(Factory));
    }

    [Fact]
    public void ShaderWarmupNeedsVerticesAndAFactoryThenTheHost()
    {
        // An uninitialized wrapper is enough, because Warmup checks only that vertices is non-null
        // before calling out; its first argument may be null.
        var vertices = Unwrapped<Il2CppStructArray<Vector>>();
        Assert.Throws<ArgumentNullException>(() => NativeShaderWarmupCalls.Warmup<Vector>(null!, null!, Factory));
        Assert.Throws<ArgumentNullException>(() => NativeShaderWarmupCalls.WarmupFromCollection(null!, null!, vertices, null!));

        Host.Start(new Version(2022, 2, 16));
        Assert.Throws<DllNotFoundException>(() => NativeShaderWarmupCalls.Warmup(null!, vertices, Factory));
    }

    [Fact]
    public void SpawnerStateAndWebRequestCreationNeedAWrapperThenTheHost()
    {
        Assert.Throws<ArgumentNullException>(() => NativeVfxSpawnerState.Create(null!));
        Assert.Throws<ArgumentNullException>(() => NativeWebRequestConstruction.Create(null!));

        var runtime = Host.Start(new Version(2022, 2, 16));
        Assert.Throws<DllNotFoundException>(() => NativeVfxSpawnerState.Create(Unwrapped<Il2CppObjectBase>()));
        Assert.Throws<DllNotFoundException>(() => NativeWebRequestConstruction.Create(Unwrapped<Il2CppObjectBase>()));
        // No retain is pending after both refused creations, so neither kept a native job hold.
        Assert.Throws<InvalidOperationException>(runtime.ReleaseNativeJob);
    }

    [Theory]
    [InlineData(typeof(NativeParticleTriggerCalls), "Binding")]
    [InlineData(typeof(NativeShaderWarmupCalls), null)]
    [InlineData(typeof(NativeVfxSpawnerState), "Binding")]
    [InlineData(typeof(NativeWebRequestConstruction), "Binding")]
    public void FramesKeepTheLayoutsTheirAdaptersRead(Type owner, string? nested)
    {
        // MatchesFrame is a parameterless non-public static check, looked up on the nested Binding
        // type where one is named. If the lookup fails, Invoke on null throws
        // NullReferenceException and the case fails without ever returning false.
        var type = nested is null ? owner : owner.GetNestedType(nested, BindingFlags.NonPublic)!;
        var matches = type.GetMethod("MatchesFrame", BindingFlags.Static | BindingFlags.NonPublic)!;

        Assert.True((bool)matches.Invoke(null, null)!);
    }
}

/*
 * Checks that audio sample providers, nullable allocation and visual predicates refuse work
 * without a started runtime or bound storage. Argument and delegate checks run before the storage
 * check, since a null handler is reported as null rather than as unbound. Calls that reach native
 * code give their runtime hold back when they fail.
 */
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;
using Xunit;

namespace Tests;

public class ProviderAndPredicateTests
{
    /// <summary>
    /// Non-generic Cdecl delegate, so it can be converted to a native function pointer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void FramesHandler(nint provider, uint first, uint count);

    [Fact]
    public void AudioProvidersNeedAStartedRuntimeAndAPlainCdeclHandler()
    {
        Host.Start(new Version(2022, 2, 16));
        // Uninitialized wrapper: a non-null provider object that wraps no native instance.
        var provider = (Il2CppObjectBase)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(Il2CppObjectBase));

        Assert.Throws<InvalidOperationException>(() => NativeAudioSampleProvider.Create(2, 48000));
        Assert.Throws<InvalidOperationException>(() => NativeAudioSampleProvider.Lookup(1, null!, 0));
        Assert.Throws<ArgumentNullException>(() =>
            NativeAudioSampleProvider.SetSampleFramesAvailableNativeHandler<FramesHandler>(provider, null!, 0));
        // A generic delegate type has no native function pointer.
        Assert.Throws<NotSupportedException>(() =>
            NativeAudioSampleProvider.SetSampleFramesOverflowNativeHandler<Action<nint, uint, uint>>(provider, (_, _, _) => { }, 0));
        // Nothing has bound the provider storage, so per-provider calls are refused.
        Assert.Throws<InvalidOperationException>(() =>
            NativeAudioSampleProvider.SetSampleFramesAvailableNativeHandler<FramesHandler>(provider, (_, _, _) => { }, 0));
        Assert.Throws<InvalidOperationException>(() => NativeAudioSampleProvider.GetId(provider));
        Assert.Throws<InvalidOperationException>(() => NativeAudioSampleProvider.ConsumeSampleFrames(provider, provider));
        // No provider finalizer has recorded a failure.
        Assert.Null(NativeAudioSampleProvider.FinalizerFailure);
    }

    [Fact]
    public void NullableStorageIsLaidOutOnlyOnFirstAllocation()
    {
        Host.Start(new Version(2022, 2, 16));

        // TryAllocate reports false with 0 before any layout exists, and again after Allocate
        // fails, so a failed first layout leaves nothing behind.
        Assert.False(NativeNullableAllocation.TryAllocate(1, out var value));
        Assert.Equal(0, value);
        Assert.Throws<DllNotFoundException>(() => NativeNullableAllocation.Allocate(1));
        Assert.False(NativeNullableAllocation.TryAllocate(1, out _));
    }

    [Fact]
    public void VisualPredicatesAndProjectionsReachTheHostAndGiveTheirHoldBack()
    {
        var runtime = Host.Start(new Version(2022, 2, 16));

        Assert.Throws<DllNotFoundException>(() => NativeVisualPredicate.Create<Il2CppObjectBase>(null!));
        Assert.Throws<DllNotFoundException>(() => NativeVisualQuery.CreateProjection<Il2CppObjectBase, Il2CppSystem.Object>(null!, null!));
        // Release throws because no hold is outstanding: both failed calls gave theirs back.
        Assert.Throws<InvalidOperationException>(runtime.ReleaseNativeJob);
    }
}

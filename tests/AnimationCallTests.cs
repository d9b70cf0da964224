/*
 * Checks each native animation adapter in two phases. First, inputs it must refuse throw
 * ArgumentNullException or ArgumentOutOfRangeException, and zero addresses count as null. Then,
 * after Host.Start, inputs that pass those checks reach a native call and throw
 * DllNotFoundException, since no game library loads here. The last test also uses the runtime's
 * native job retain count to show that a refused acquire keeps no hold.
 */
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Xunit;

namespace Tests;

public class AnimationCallTests
{
    private static readonly Func<Il2CppObjectBase, Exception> Factory = _ => new InvalidOperationException();

    private struct Payload
    {
        public int Frame;
    }

    [Fact]
    public void BulkStreamCallsCheckStreamCountAndBuffersThenTheHost()
    {
        // A null factory, a zero first address, a count of -1, or a zero second or third address
        // while the count is 1 each fail with an argument exception before any native access.
        Assert.Throws<ArgumentNullException>(() => NativeAnimationCalls.ReadSceneInts(1, 1, 1, 1, null!));
        Assert.Throws<ArgumentNullException>(() => NativeAnimationCalls.ReadStreamFloats(0, 1, 1, 1, Factory));
        Assert.Throws<ArgumentOutOfRangeException>(() => NativeAnimationCalls.WriteStreamInts(1, 1, 1, -1, false, Factory));
        Assert.Throws<ArgumentNullException>(() => NativeAnimationCalls.WriteStreamFloats(1, 0, 1, 1, true, Factory));
        Assert.Throws<ArgumentNullException>(() => NativeAnimationCalls.ReadSceneFloats(1, 1, 0, 1, Factory));

        Host.Start(new Version(2022, 2, 16));
        // With nothing to read, null handles and buffer are accepted and the call goes on to IL2CPP.
        Assert.Throws<DllNotFoundException>(() => NativeAnimationCalls.ReadStreamInts(1, 0, 0, 0, Factory));
    }

    [Fact]
    public void StreamQueriesNeedASecondAddressExceptForSceneTransforms()
    {
        Assert.Throws<ArgumentNullException>(() => NativeAnimationCalls.GetStreamDeltaTime(0, Factory));
        Assert.Throws<ArgumentNullException>(() => NativeAnimationCalls.GetStreamIsHuman(1, null!));
        // CopyStreamMotion and GetStreamInput take a second address after the stream and refuse
        // zero there.
        Assert.Throws<ArgumentNullException>(() => NativeAnimationCalls.CopyStreamMotion(1, 0, Factory));
        Assert.Throws<ArgumentNullException>(() => NativeAnimationCalls.GetStreamInput(1, 0, 0, Factory));

        Host.Start(new Version(2022, 2, 16));
        // ReadStreamSceneTransforms takes only the stream, so once started it goes straight to the
        // native call, as GetStreamInputWeight does with both addresses nonzero.
        Assert.Throws<DllNotFoundException>(() => NativeAnimationCalls.ReadStreamSceneTransforms(1, Factory));
        Assert.Throws<DllNotFoundException>(() => NativeAnimationCalls.GetStreamInputWeight(1, 2, Factory));
    }

    [Fact]
    public void PlayableCreationNeedsGraphHandleAndReflectionData()
    {
        // CreateHandle refuses a null factory and a zero in any of its three addresses, each
        // checked on its own here.
        Assert.Throws<ArgumentNullException>(() => NativeAnimationCalls.CreateHandle(1, 1, 1, null!));
        Assert.Throws<ArgumentNullException>(() => NativeAnimationCalls.CreateHandle(0, 1, 1, Factory));
        Assert.Throws<ArgumentNullException>(() => NativeAnimationCalls.CreateHandle(1, 0, 1, Factory));
        Assert.Throws<ArgumentNullException>(() => NativeAnimationCalls.CreateHandle(1, 1, 0, Factory));

        Host.Start(new Version(2022, 2, 16));
        Assert.Throws<DllNotFoundException>(() => NativeAnimationCalls.CreateHandle(1, 1, 1, Factory));
        // The refused native call must leave no managed node owner registered and no lifecycle
        // exception recorded, so a failed creation has no lasting side effect.
        Assert.Equal(0, NativeAnimationCalls.ManagedNodeOwnerCount);
        Assert.Null(NativeAnimationCalls.LifecycleException);
    }

    [Fact]
    public void JobDataNeedsAHandleThenTheHost()
    {
        var payload = new Payload();
        Assert.Throws<ArgumentNullException>(() => NativeAnimationCalls.GetJobData(0, Factory));
        Assert.Throws<ArgumentNullException>(() => NativeAnimationCalls.GetJobType(1, null!));
        Assert.Throws<ArgumentNullException>(() => NativeAnimationCalls.ReadJobData<Payload>(0, Factory));
        Assert.Throws<ArgumentNullException>(() => NativeAnimationCalls.WriteJobData(0, in payload, Factory));

        Host.Start(new Version(2022, 2, 16));
        Assert.Throws<DllNotFoundException>(() => NativeAnimationCalls.GetJobType(1, Factory));
        Assert.Throws<DllNotFoundException>(() => NativeAnimationCalls.ReadJobData<Payload>(1, Factory));
        Assert.Throws<DllNotFoundException>(() => NativeAnimationCalls.WriteJobData(1, in payload, Factory));
    }

    [Fact]
    public void TransitionReceiversGiveTheirHoldBackWhenRefused()
    {
        Assert.Throws<ArgumentNullException>(() => NativeTransitionAnimations.Acquire<Il2CppObjectBase>(null!));

        var runtime = Host.Start(new Version(2022, 2, 16));
        // A wrapper whose constructor never ran: off the game no native object can be wrapped.
        var receiver = (Il2CppObjectBase)RuntimeHelpers.GetUninitializedObject(typeof(Il2CppObjectBase));
        Assert.Throws<DllNotFoundException>(() => NativeTransitionAnimations.Acquire<Il2CppObjectBase>(receiver));
        // Retain then release brings the count back to where Acquire left it, so the second
        // release throwing proves that the refused Acquire took no hold or gave it back; had it
        // kept one, that release would succeed.
        runtime.RetainNativeJob();
        runtime.ReleaseNativeJob();
        Assert.Throws<InvalidOperationException>(runtime.ReleaseNativeJob);
    }
}

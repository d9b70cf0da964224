/*
 * Checks that the native-side state helpers reject a null owner before looking at an index or
 * slot. With an owner present, a slot out of range is caught before any table is read.
 */
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.Injection;
using Xunit;

namespace Tests;

public class NativeSideStateTests
{
    [Fact]
    public void WebFormStateChecksOwnerBeforeIndex()
    {
        // Index 0 and index 9 alike lose to the null owner, which throws NullReferenceException,
        // not ArgumentNullException.
        Assert.Throws<NullReferenceException>(() => NativeWebFormState.GetReference(null, 0));
        Assert.Throws<NullReferenceException>(() => NativeWebFormState.SetReference(null, null, 9));
        Assert.Throws<NullReferenceException>(() => NativeWebFormState.GetContainsFiles(null));
        Assert.Throws<NullReferenceException>(() => NativeWebFormState.SetContainsFiles(null, true));
    }

    [Fact]
    public void StyleAndEventDebuggerStateCheckOwnerAndSlotBeforeAnyTable()
    {
        Host.Start(new Version(2022, 2, 16));
        // A wrapper whose constructor never ran: off the game no native object can be wrapped.
        var owner = (Il2CppSystem.Object)RuntimeHelpers.GetUninitializedObject(typeof(Il2CppSystem.Object));

        Assert.Throws<NullReferenceException>(() => NativeStyleEnumState.Get(null!));
        Assert.Throws<NullReferenceException>(() => NativeStyleEnumState.Set(null!, null));
        Assert.Throws<NullReferenceException>(() => NativeEventDebuggerState.GetCollection(null!, 0));
        Assert.Throws<NullReferenceException>(() => NativeEventDebuggerState.GetPanel(null!));
        // With an owner present the slot is checked next, so 7 and -1 are both out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => NativeEventDebuggerState.GetCollection(owner, 7));
        Assert.Throws<ArgumentOutOfRangeException>(() => NativeEventDebuggerState.SetCollection(owner, null, -1));
        // Style state belongs to the published owner class, so nothing is kept before publication.
        Assert.Throws<InvalidOperationException>(() => NativeStyleEnumState.Get(owner));
    }
}

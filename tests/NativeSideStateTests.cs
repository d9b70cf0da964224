using Il2CppInterop.Runtime.Injection;
using Xunit;

namespace Tests;

public class NativeSideStateTests
{
    [Fact]
    public void WebFormStateChecksOwnerBeforeIndex()
    {
        Assert.Throws<NullReferenceException>(() => NativeWebFormState.GetReference(null, 0));
        Assert.Throws<NullReferenceException>(() => NativeWebFormState.SetReference(null, null, 9));
        Assert.Throws<NullReferenceException>(() => NativeWebFormState.GetContainsFiles(null));
        Assert.Throws<NullReferenceException>(() => NativeWebFormState.SetContainsFiles(null, true));
    }
}

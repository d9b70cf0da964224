using Il2CppInterop.Runtime.Injection;
using Xunit;

namespace Tests;

public class PublicationTests
{
    [Fact]
    public void NavMeshPublicationRefusesThisHostAndPublishesNothing()
    {
        Host.Start(new Version(2022, 2, 16));

        Assert.Throws<PlatformNotSupportedException>(() => NativeNavMeshRegistration.PublishDuringBootstrap(0));
        Assert.Throws<InvalidOperationException>(() => NativeNavMeshRegistration.RequirePublishedClass("NavMeshData"));
    }

    [Fact]
    public void NavMeshGraphNeedsTheLiveDomainAndGivesItsHoldBack()
    {
        var runtime = Host.Start(new Version(2022, 2, 16));

        Assert.Throws<DllNotFoundException>(() => new NativeNavMeshDataMetadata());
        Assert.Throws<DllNotFoundException>(() => NativeNavMeshDataMethods.ValidateEnvironment(runtime));
        Assert.Throws<InvalidOperationException>(runtime.ReleaseNativeJob);
    }

    [Fact]
    public void VideoPublicationRefusesThisHostAndKnowsNoCallbackClass()
    {
        Host.Start(new Version(2022, 2, 16));

        Assert.Throws<PlatformNotSupportedException>(() => NativeVideoRegistration.PublishDuringBootstrap(0));
        Assert.Throws<InvalidOperationException>(() => NativeVideoRegistration.RequirePublishedClass("UnityEngineInternal.Video.VideoPlayback"));
        Assert.Null(NativeVideoPlaybackMetadata.GetCallbackTarget(1, typeof(object).GetMethod(nameof(ToString))!, 1));
        Assert.Throws<DllNotFoundException>(() => new NativeVideoPlaybackMetadata());
    }
}

/*
 * Checks the bootstrap publication of native class graphs for nav mesh, video, audio, movie
 * texture, WWW, style enum and event debugger types. On this host each PublishDuringBootstrap
 * refuses the platform. Lookups, initializers and readers that need a published class then throw
 * InvalidOperationException. Building a metadata graph fails with DllNotFoundException, and a
 * following ReleaseNativeJob that throws shows the graph's runtime hold was returned. The WWW
 * image is built and read entirely in process.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;
using Xunit;

namespace Tests;

public class PublicationTests
{
    [Fact]
    public void NavMeshPublicationRefusesThisHostAndPublishesNothing()
    {
        Host.Start(new Version(2022, 2, 16));

        Assert.Throws<PlatformNotSupportedException>(() => NativeNavMeshRegistration.PublishDuringBootstrap(0));
        // Nothing was published, so the lookup by class name throws.
        Assert.Throws<InvalidOperationException>(() => NativeNavMeshRegistration.RequirePublishedClass("NavMeshData"));
    }

    [Fact]
    public void NavMeshGraphNeedsTheLiveDomainAndGivesItsHoldBack()
    {
        var runtime = Host.Start(new Version(2022, 2, 16));

        // Both metadata construction and environment validation fail at the native library.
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
        // With no published class, the callback target lookup yields null rather than throwing.
        Assert.Null(NativeVideoPlaybackMetadata.GetCallbackTarget(1, typeof(object).GetMethod(nameof(ToString))!, 1));
        Assert.Throws<DllNotFoundException>(() => new NativeVideoPlaybackMetadata());
    }

    [Fact]
    public void AudioMovieAndWwwPublicationRefuseThisHostAndServeNothingUnpublished()
    {
        Host.Start(new Version(2022, 2, 16));
        // The WWW publish method is non-public, so it is reached through reflection.
        var publishWww = typeof(NativeWwwRegistration).GetMethod(nameof(NativeWwwRegistration.PublishDuringBootstrap),
            BindingFlags.Static | BindingFlags.NonPublic)!;

        Assert.Throws<PlatformNotSupportedException>(() => NativeAudioTypeRegistration.PublishDuringBootstrap(0));
        Assert.Throws<PlatformNotSupportedException>(() => NativeMovieTextureRegistration.PublishDuringBootstrap(0));
        // DoNotWrapExceptions lets the PlatformNotSupportedException surface directly instead of
        // inside a TargetInvocationException.
        Assert.Throws<PlatformNotSupportedException>(() => publishWww.Invoke(null, BindingFlags.DoNotWrapExceptions, null, [(nint)0], null));
        // The platform refusal comes before the lock, so no failure is captured: lookups still say
        // the graphs were never published.
        Assert.Throws<InvalidOperationException>(() => NativeAudioTypeRegistration.RequirePublishedClass());
        Assert.Throws<InvalidOperationException>(() => NativeMovieTextureRegistration.RequirePublishedClass());
        Assert.Throws<InvalidOperationException>(() => NativeWwwRegistration.RequirePublishedClass());
        // Null arguments still get InvalidOperationException, so the published-class check runs
        // before any argument check.
        Assert.Throws<InvalidOperationException>(() => NativeMovieTextureRegistration.InitializeTextureBase(null!));
        Assert.Throws<InvalidOperationException>(() => NativeWwwRegistration.InitializeBase(null!));
        Assert.Throws<InvalidOperationException>(() => NativeWwwRegistration.ReadCachedAssetBundle<Il2CppObjectBase>(1));
    }

    [Fact]
    public void AudioMovieAndWwwGraphsNeedTheLiveDomainAndGiveTheirHoldsBack()
    {
        var runtime = Host.Start(new Version(2022, 2, 16));

        Assert.Throws<DllNotFoundException>(() => new NativeAudioTypeMetadata());
        Assert.Throws<DllNotFoundException>(() => new NativeMovieTextureMetadata());
        Assert.Throws<DllNotFoundException>(() => new NativeWwwMetadata());
        Assert.Throws<InvalidOperationException>(runtime.ReleaseNativeJob);
    }

    [Fact]
    public unsafe void TheWwwImageNamesItsModuleAndPublishesOnlyOnceRetained()
    {
        Host.Start(new Version(2022, 2, 16));
        // Builds a native image with its module and assembly, which the version handlers can wrap
        // and read back.
        var image = new NativeWwwImage();
        var module = UnityVersionHandler.Wrap((Il2CppImage*)image.Image)!;
        var assembly = UnityVersionHandler.Wrap(module.Assembly)!;

        Assert.Equal(NativeWwwImage.ModuleName, Marshal.PtrToStringUTF8(module.Name));
        Assert.Equal(NativeWwwImage.AssemblyName, Marshal.PtrToStringUTF8(module.NameNoExt));
        Assert.Equal(NativeWwwImage.AssemblyName, Marshal.PtrToStringUTF8(assembly.Name.Name));
        // The assembly points back at the same image.
        Assert.Equal(image.Image, (nint)assembly.Image);
        // Publishing before Retain is refused.
        Assert.Throws<InvalidOperationException>(() => image.Publish(0, 0, 0));
        image.Dispose();
        // Dispose zeroes the image pointer, after which Retain reports disposal.
        Assert.Equal(0, image.Image);
        Assert.Throws<ObjectDisposedException>(image.Retain);
    }

    [Fact]
    public void StyleEnumAndEventDebuggerPublicationRefuseThisHostAndServeNothingUnpublished()
    {
        var runtime = Host.Start(new Version(2022, 2, 16));

        Assert.Throws<PlatformNotSupportedException>(() => NativeStyleEnumRegistration.PublishDuringBootstrap(0));
        Assert.Throws<PlatformNotSupportedException>(() => NativeEventDebuggerRegistration.PublishDuringBootstrap(0));
        Assert.Throws<InvalidOperationException>(() => NativeStyleEnumRegistration.RequirePublishedClass());
        Assert.Throws<InvalidOperationException>(() => NativeStyleEnumRegistration.Initialize(null!));
        Assert.Throws<InvalidOperationException>(() =>
            NativeEventDebuggerRegistration.RequirePublishedClass("UnityEngine.UIElements.EventDebuggerTrace"));
        // The iterator binding also needs the published trace class, and checks for it before any
        // of its null arguments.
        Assert.Throws<InvalidOperationException>(() =>
            NativeEventDebuggerRegistration.BindIterator<Il2CppObjectBase>(1, null!, null!, null!, null!, null!));
        Assert.Throws<DllNotFoundException>(() => new NativeStyleEnumMetadata());
        Assert.Throws<DllNotFoundException>(() => new NativeEventDebuggerMetadata());
        Assert.Throws<InvalidOperationException>(runtime.ReleaseNativeJob);
    }
}

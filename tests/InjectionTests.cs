/*
 * Checks that the injection entry points refuse bad input, and refuse this host, before they
 * change any state. After each refusal the hooks, lookups and registries are left empty. Each test
 * that touches the runtime first starts a fresh one, which replaces whatever an earlier test left.
 */
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.Injection;
using Xunit;

namespace Tests;

public class InjectionTests
{
    private sealed class MarkerAttribute : Attribute;

    [StructLayout(LayoutKind.Sequential)]
    private struct Plain
    {
        public int Value;
    }

    [Marker]
    private struct Marked
    {
        public int Value;
    }

    [Fact]
    public void PreparedTypeHandlesRefuseAnyOtherPlatformBeforeHooking()
    {
        Host.Start(new Version(2022, 2, 16));

        Assert.Throws<PlatformNotSupportedException>(InjectorHelpers.EnablePreparedTypeHandleResolution);
    }

    [Fact]
    public void PreparedNamesRequireAnImageBeforeTheirCommitRuns()
    {
        Host.Start(new Version(2022, 2, 16));
        var committed = false;

        // Image 0 is refused as an argument before the commit callback runs, which the flag
        // confirms.
        Assert.Throws<ArgumentException>(() =>
            InjectorHelpers.AddPreparedTypesToLookup("UnityEngine.AI", 0, [("NavMeshData", 1)], () => committed = true));
        Assert.False(committed);
        // Native UTF-8 copy passed for both string arguments of the lookup; the finally block
        // frees it.
        nint name = Marshal.StringToCoTaskMemUTF8("NavMeshData");
        try
        {
            // No owned batch exists, so the owned-image hook always defers to the original lookup.
            Assert.False(NativeTypeNameLookup.TryGetOwnedClass(1, name, name, out var klass));
            Assert.Equal(0, klass);
        }
        finally
        {
            Marshal.FreeCoTaskMem(name);
        }
    }

    [Fact]
    public void DataTypeRegistrationChecksItsTypeThenTheHost()
    {
        Host.Start(new Version(2022, 2, 16));

        Assert.Throws<ArgumentNullException>(() => ValueTypeInjector.RegisterDataType(null!));
        Assert.Throws<NotSupportedException>(() => ValueTypeInjector.RegisterDataType(typeof(Plain)));
        // Lookup returns 0 for this type, so the refused registration left nothing behind.
        Assert.Equal(0, ValueTypeInjector.FindRegisteredDataType(typeof(Plain)));
    }

    [Fact]
    public void AttributeMappingsSkipLayoutAttributesAndNeedANativeProxy()
    {
        // Plain carries only StructLayout, which is skipped as a layout attribute, so nothing is
        // mapped.
        Assert.Empty(ValueTypeAttributes.Resolve(typeof(Plain), null));
        Assert.True(ValueTypeAttributes.IsLayoutAttribute(typeof(NonSerializedAttribute)));
        Assert.Throws<NotSupportedException>(() => ValueTypeAttributes.Resolve(typeof(Marked), null));
        // Mapping to an ordinary managed attribute rather than a native proxy type is rejected as
        // an argument.
        Assert.Throws<ArgumentException>(() => ValueTypeAttributes.Resolve(typeof(Marked),
            new Dictionary<Type, Type> { [typeof(MarkerAttribute)] = typeof(ObsoleteAttribute) }));
    }
}

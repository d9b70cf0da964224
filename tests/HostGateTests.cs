/*
 * Checks that the host-only entry points stay inert off the game: bootstrap type publication, the
 * inventory call trace and its Harmony patches.
 */
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.HarmonySupport;
using Il2CppInterop.Runtime.Injection;
using Xunit;

namespace Tests;

public class HostGateTests
{
    [Fact]
    public void BootstrapPublicationRefusesAnyOtherPlatformFirst()
    {
        // The platform check comes before any window check, so even 0 gets
        // PlatformNotSupportedException.
        Assert.Throws<PlatformNotSupportedException>(() => NativeTypePublication.GetWindow(0));
        Assert.Throws<PlatformNotSupportedException>(() => NativeTypePublication.GetWindow(1));
    }

    [Fact]
    public void InventoryTraceStaysOffOutsideTheGameExecutable()
    {
        MethodBase traced = typeof(TheForest.Items.Inventory.PlayerInventory).GetMethod("TryEquip")!;

        Assert.False(InventoryCallTrace.Matches(traced));
        Assert.Equal(0, InventoryCallTrace.Begin("PlayerInventory.TryEquip"));
        // Id 0 means "not traced", so the other calls return without touching the writer.
        InventoryCallTrace.Arguments(0, [1]);
        InventoryCallTrace.Finish(0, null);
        InventoryCallTrace.Failure(0, new InvalidOperationException(), []);
    }

    [Fact]
    public void TheInventoryTracePatchesNothingOutsideTheGame()
    {
        var harmony = new Harmony("tests.inventory-call-trace");

        Assert.Throws<ArgumentNullException>(() => InventoryCallTracePatches.Apply(null!));
        // Off the game, Apply reports 0 and leaves the Harmony instance with no patched methods,
        // though a null instance is still refused first.
        Assert.Equal(0, InventoryCallTracePatches.Apply(harmony));
        Assert.Empty(harmony.GetPatchedMethods());
    }
}

/*
 * Checks plug-in startup and teardown. It reads settings from the config file and registers the
 * Harmony patch on ZDO.Deserialize under Plugin.PluginId. Destroying the plug-in's GameObject
 * removes that patch. When another backpack plug-in is registered with the BepInEx chainloader,
 * the backpack stays blocked.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using SolvaVik.ServerQoL;
using Xunit;

public sealed class PluginLoadTests : PluginTest
{
    [Fact]
    public void LoadsSettingsAppliesPatchesAndRemovesThemOnDestroy()
    {
        Start(false, "[AutoDoors]", "DelaySeconds = 500", "[AutoStore]", "Range = 12");
        Plugin plugin = Plugin.Instance;
        Assert.Equal(12f, plugin.AutoStoreRange.Value);
        // A DelaySeconds of 500 reads back as 120.
        Assert.Equal(120f, plugin.AutoDoorsDelaySeconds.Value);
        Assert.Equal(16, plugin.BackpackInitialSlots.Value);
        Assert.Contains("[RHSQOL] 1.0.1 loaded.", Output);
        Assert.DoesNotContain("Argus Backpack detected", Output);

        // The patched ZDO.Deserialize reaches AutoDoors: a door opened by its owner is tracked.
        Run("join 1 Ann 0 0", "build wood_door 2 0 1", "open #2 1");
        Assert.Contains("[RHSQOL AutoDoors] OPEN", Output);

        var deserialize = AccessTools.Method(typeof(ZDO), "Deserialize");
        Assert.Contains(Plugin.PluginId, Harmony.GetPatchInfo(deserialize).Owners);
        UnityEngine.Object.Destroy(plugin.gameObject);
        Assert.Null(Plugin.Instance);
        // GetPatchInfo returns null once no patches remain, so either outcome counts as removed.
        Assert.True(Harmony.GetPatchInfo(deserialize) == null || !Harmony.GetPatchInfo(deserialize).Owners.Contains(Plugin.PluginId));
    }

    [Fact]
    public void ConflictingBackpackPluginKeepsBackpackBlocked()
    {
        // Registering a PluginInfo under the Argus guid before Start makes the plug-in treat that
        // plug-in as installed.
        Chainloader.PluginInfos[BackpackModule.ArgusBackpackGuid] = new PluginInfo();
        Start();
        Assert.Contains("Existing Argus Backpack detected", Output);
        Run("join 1 Ann 0 0", "emote 1 wave", "wait 1");
        Assert.DoesNotContain("RHSQOL_BackpackOpen_v1", Output);
        Assert.Contains("Rusty Backpack is blocked", Output);
    }
}

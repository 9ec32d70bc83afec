// Load behind the pins, activation, and unload.
using System;
using System.Linq;
using BepInEx.Bootstrap;
using EpicLoot;
using EpicLoot_UnityLib;
using HarmonyLib;
using Solrerix.RunicEnchantingCompatibility;
using Xunit;

/// <summary>
/// Each test builds a World, either left as the loader leaves it or activated, and checks the
/// plug-in only through its outside effects. These are the log text, whether Plugin.Id is in
/// API.InventoryProviders, and which methods Harmony reports as patched under that id. Copying an
/// entry in Chainloader.PluginInfos under another key before Activate makes that other mod look
/// loaded.
/// </summary>
public class ActivationTests
{
    [Fact]
    public void LoaderWithStandInsLeavesPluginInactive()
    {
        using var w = new World(activate: false);
        Assert.Contains("INACTIVE: original enchanting behavior retained. System.NotSupportedException: Unreviewed dependency: randyknapp.mods.epicloot", w.Log.ToString());
        Assert.DoesNotContain(Plugin.Id, API.InventoryProviders);
        Assert.False(Harmony.HasAnyPatches(Plugin.Id));
    }

    [Fact]
    public void ActivateRegistersProviderAndPatchesTable()
    {
        using var w = new World();
        Assert.Contains("ACTIVE: reviewed EpicLoot 0.14.13", w.Log.ToString());
        Assert.Contains(Plugin.Id, API.InventoryProviders);
        // Names are built as type plus method and sorted, so the comparison does not depend on the
        // order Harmony returns methods: seven panels' DoMainAction plus UpgradeTableUI.Refresh.
        var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Id)).Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n);
        Assert.Equal(new[] { "AugmentUI.DoMainAction", "ConvertUI.DoMainAction", "DisenchantUI.DoMainAction", "EnchantUI.DoMainAction", "RuneUI.DoMainAction", "SacrificeUI.DoMainAction", "UpgradeTableUI.DoMainAction", "UpgradeTableUI.Refresh" }, patched);
    }

    [Fact]
    public void UnreviewedExtraSlotsStopsActivation()
    {
        using var w = new World(activate: false);
        // Reusing RunicStorage's plug-in info under the ExtraSlots key makes that mod appear
        // present; Activate must then throw instead of logging, and register no provider.
        Chainloader.PluginInfos["shudnal.ExtraSlots"] = Chainloader.PluginInfos["chazman.RunicStorage"];
        Assert.Equal("Unreviewed ExtraSlots inventory layout.", Assert.Throws<NotSupportedException>(w.Activate).Message);
        Assert.DoesNotContain(Plugin.Id, API.InventoryProviders);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void UnreviewedBackpackOnlyWarnsAndTheSettingSkipsIt(bool useBackpack)
    {
        using var w = new World(activate: false);
        Chainloader.PluginInfos["vapok.mods.adventurebackpacks"] = Chainloader.PluginInfos["chazman.RunicStorage"];
        // Binding the same section and key returns the plug-in's own setting, so setting Value
        // here changes what Activate sees.
        w.Plugin.Config.Bind("General", "Use equipped backpack", true, "").Value = useBackpack;
        w.Activate();
        // The warning is logged only when the backpack setting is on; either way activation still
        // succeeds.
        Assert.Equal(useBackpack, w.Log.ToString().Contains("Backpack materials unavailable; chest integration remains enabled. Unreviewed AdventureBackpacks binary."));
        Assert.Contains("ACTIVE: reviewed", w.Log.ToString());
    }

    [Fact]
    public void DestroyUnregistersAndUnpatches()
    {
        using var w = new World();
        World.Put(w.Chest.GetInventory(), "Dust", 20);
        // Destroy runs the plug-in's OnDestroy, which must drop both the provider and every patch.
        UnityEngine.Object.Destroy(w.Plugin);
        Assert.DoesNotContain(Plugin.Id, API.InventoryProviders);
        Assert.False(Harmony.HasAnyPatches(Plugin.Id));
        var upgrade = w.Upgrade();
        // Once unloaded, the upgrade counts only the player's empty inventory, so it fails, the
        // level stays 1 and all 20 Dust stay in the chest.
        upgrade.DoMainAction();
        Assert.Equal("You do not have the required materials.", w.Player.m_lastMessage);
        Assert.Equal(1, w.Table.Features[EnchantingFeature.Enchant].Level);
        Assert.Equal(20, World.Count(w.Chest.GetInventory(), "Dust"));
    }
}

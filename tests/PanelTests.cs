// Panel actions with stored items, and the cost refresh after them.
using System.Linq;
using EpicLoot_UnityLib;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Each test fills the player's or the chest's inventory with World.Put, opens a table panel,
/// selects rows and calls DoMainAction. It then reads the results back through item counts, the
/// item's custom data and the player's last message. Tests that expect a stop take World.Bytes of
/// the chest first and compare it afterwards, so a cancelled action may not move anything. The last
/// test sends LateUpdate by hand to see when the panel's cost is refreshed.
/// </summary>
public class PanelTests
{
    [Fact]
    public void EnchantMovesStoredItemAndMaterialsAndRemapsTheRow()
    {
        using var w = new World();
        World.Put(w.Chest.GetInventory(), "Sword", 1);
        World.Put(w.Chest.GetInventory(), "Dust", 10);
        var panel = w.Panel<EnchantUI>();
        InventoryItemListElement row = World.Row(panel.AvailableItems, "Sword");
        // The row is kept so the test can check what it points at after the action.
        panel.AvailableItems.Select(row, 1);
        panel.DoMainAction();
        ItemDrop.ItemData sword = Assert.Single(w.Player.GetInventory().GetAllItems());
        // The row must now refer to the sword in the player's inventory, not to the chest item it
        // was built from.
        Assert.Same(sword, row.Item);
        Assert.Equal("Magic", sword.m_customData["enchanted"]);
        Assert.Equal(0, World.Count(w.Chest.GetInventory(), "Sword"));
        // 10 Dust less the enchant cost leaves 8 in the chest, and the player holds only the
        // sword, so the cost was taken straight from storage.
        Assert.Equal(8, World.Count(w.Chest.GetInventory(), "Dust"));
    }

    [Fact]
    public void RuneEtchConsumesStoredRune()
    {
        using var w = new World();
        World.Put(w.Player.GetInventory(), "Sword", 1);
        World.Put(w.Player.GetInventory(), "Dust", 5);
        World.Put(w.Chest.GetInventory(), "Rune", 3);
        var panel = w.Panel<RuneUI>();
        panel._runeAction = RuneUI.RuneAction.Etch;
        panel.AvailableItems.Select(World.Row(panel.AvailableItems, "Sword"), 1);
        panel.AvailableRunes.Select(World.Row(panel.AvailableRunes, "Rune"), 1);
        panel.DoMainAction();
        Assert.Equal("Magic", w.Player.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "Sword").m_customData["etched"]);
        Assert.Equal(0, World.Count(w.Player.GetInventory(), "Rune"));
        // One of the three stored runes pays for the etch, and none is left in the player's
        // inventory.
        Assert.Equal(2, World.Count(w.Chest.GetInventory(), "Rune"));
    }

    [Fact]
    public void ConversionIsPaidFromTheChest()
    {
        using var w = new World();
        World.Put(w.Chest.GetInventory(), "Dust", 20);
        var recipe = new ConversionRecipeUnity { Product = ObjectDB.CreateItem("Wood", 5), Cost = { new(ObjectDB.CreateItem("Dust", 3)) } };
        var panel = w.Add<ConvertUI>(default);
        panel.Recipes.Add(recipe);
        panel.Refresh();
        // The recipe gives 5 Wood for 3 Dust; amount 2 runs it twice, 10 Wood for 6 Dust, so 20 -
        // 6 = 14 Dust stay in the chest.
        panel.AvailableItems.Select(recipe, 2);
        panel.DoMainAction();
        Assert.Equal(10, World.Count(w.Player.GetInventory(), "Wood"));
        Assert.Equal(14, World.Count(w.Chest.GetInventory(), "Dust"));
    }

    [Fact]
    public void IdentifyCostFollowsTheChosenCategory()
    {
        using var w = new World();
        World.Put(w.Chest.GetInventory(), "Sword", 1);
        World.Put(w.Chest.GetInventory(), "Dust", 10);
        var panel = w.Panel<SacrificeUI>();
        panel._sacrificeMode = SacrificeUI.SacrificeMode.Identify;
        panel.IdentifyStyle.options.AddRange(new Dropdown.OptionData[] { new("Any"), new("Weapons") });
        // Index 1 picks Weapons; the identified value written to the item must follow that choice,
        // and 2 of the 10 Dust are spent.
        panel.IdentifyStyle.value = 1;
        panel.AvailableItems.Select(World.Row(panel.AvailableItems, "Sword"), 1);
        panel.DoMainAction();
        Assert.Equal("Weapons", w.Player.GetInventory().GetAllItems().Single().m_customData["identified"]);
        Assert.Equal(8, World.Count(w.Chest.GetInventory(), "Dust"));
    }

    [Fact]
    public void PlainSacrificeIsCheckedAgainstSacrificeNotIdentify()
    {
        using var w = new World();
        World.Put(w.Chest.GetInventory(), "Sword", 1);
        // Only Identify is locked; a plain sacrifice must still go through, since it is checked
        // against its own feature.
        w.Table.Features[EnchantingFeature.Identify].Level = 0;
        var panel = w.Panel<SacrificeUI>();
        panel.AvailableItems.Select(World.Row(panel.AvailableItems, "Sword"), 1);
        panel.DoMainAction();
        Assert.False(panel.Cancelled);
        // The sacrificed sword is gone from the chest and does not stay with the player.
        Assert.Empty(w.Player.GetInventory().GetAllItems());
        Assert.Equal(0, World.Count(w.Chest.GetInventory(), "Sword"));
    }

    [Fact]
    public void TwoTargetsOnASingleTargetPanelStopTheIntegration()
    {
        using var w = new World();
        World.Put(w.Chest.GetInventory(), "Sword", 1);
        World.Put(w.Chest.GetInventory(), "Sword", 1);
        string chest = World.Bytes(w.Chest.GetInventory());
        var panel = w.Panel<EnchantUI>();
        // Selecting both sword rows gives the single-target enchant panel two targets.
        foreach (IListElement row in panel.AvailableItems.Rows) panel.AvailableItems.Select(row, 1);
        panel.DoMainAction();
        Assert.True(panel.Cancelled);
        Assert.Equal("Enchanting transfer stopped. Check the log before retrying.", w.Player.m_lastMessage);
        Assert.Contains("Unexpected multiple table targets.", w.Log.ToString());
        // The chest bytes match the snapshot, so nothing moved before the stop.
        Assert.Equal(chest, World.Bytes(w.Chest.GetInventory()));
    }

    [Fact]
    public void LockedFeatureCancelsAndMovesNothing()
    {
        using var w = new World();
        World.Put(w.Chest.GetInventory(), "Sword", 1);
        World.Put(w.Chest.GetInventory(), "Dust", 10);
        string chest = World.Bytes(w.Chest.GetInventory());
        w.Table.Features[EnchantingFeature.Augment].Level = 0;
        var panel = w.Panel<AugmentUI>();
        panel.AvailableItems.Select(World.Row(panel.AvailableItems, "Sword"), 1);
        panel.DoMainAction();
        Assert.True(panel.Cancelled);
        Assert.Empty(w.Player.GetInventory().GetAllItems());
        Assert.Equal(chest, World.Bytes(w.Chest.GetInventory()));
    }

    [Fact]
    public void SelectedCurrencyIsRefusedWithItsMessage()
    {
        using var w = new World();
        World.Put(w.Chest.GetInventory(), "Dust", 10);
        var panel = w.Panel<SacrificeUI>();
        panel._sacrificeMode = SacrificeUI.SacrificeMode.Identify;
        panel.IdentifyStyle.options.Add(new("Any"));
        // Four Dust are selected as the item while Identify is paid in Dust too, so the action is
        // refused and all 10 stay.
        panel.AvailableItems.Select(World.Row(panel.AvailableItems, "Dust"), 4);
        panel.DoMainAction();
        Assert.True(panel.Cancelled);
        Assert.Equal("A selected item is also used as this action's currency. Separate the items and use the ordinary inventory flow.", w.Player.m_lastMessage);
        Assert.Equal(10, World.Count(w.Chest.GetInventory(), "Dust"));
    }

    [Fact]
    public void NextLateUpdateRefreshesTheCostOnceUnlessHiddenOrLocked()
    {
        using var w = new World();
        World.Put(w.Player.GetInventory(), "Sword", 1);
        World.Put(w.Player.GetInventory(), "Dust", 10);
        var panel = w.Panel<DisenchantUI>();
        panel.AvailableItems.Select(World.Row(panel.AvailableItems, "Sword"), 1);
        // CostRefreshes counts cost refreshes: DoMainAction adds none, the next LateUpdate adds
        // one, and a second LateUpdate adds nothing.
        int before = panel.CostRefreshes;
        panel.DoMainAction();
        Assert.Equal(before, panel.CostRefreshes);
        w.Plugin.gameObject.SendMessage("LateUpdate");
        w.Plugin.gameObject.SendMessage("LateUpdate");
        Assert.Equal(before + 1, panel.CostRefreshes);
        // While the panel is hidden, an action followed by LateUpdate must not refresh it.
        panel.gameObject.SetActive(false);
        panel.DoMainAction();
        w.Plugin.gameObject.SendMessage("LateUpdate");
        Assert.Equal(before + 1, panel.CostRefreshes);
        panel.gameObject.SetActive(true);
        w.Table.Features[EnchantingFeature.Disenchant].Level = 0;
        panel.Refresh();
        // before is read after Refresh, so only the action and the LateUpdate are measured; with
        // Disenchant locked they add nothing.
        before = panel.CostRefreshes;
        panel.DoMainAction();
        w.Plugin.gameObject.SendMessage("LateUpdate");
        Assert.Equal(before, panel.CostRefreshes);
    }
}

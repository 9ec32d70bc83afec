// Stored items at the table, material counts, and the upgrade with stored materials.
using System.Linq;
using EpicLoot;
using EpicLoot_UnityLib;
using Xunit;

/// <summary>
/// Tests check that API.GetAllItems and API.CountItems see chest contents only while the table UI
/// is shown, the player stands close enough and no ward blocks access. The upgrade panel must show
/// stored materials and spend them, taking from the chest only what the player lacks.
/// </summary>
public class TableTests
{
    [Fact]
    public void ProviderListsChestItemsOnlyWhileTableIsUsable()
    {
        using var w = new World();
        ItemDrop.ItemData sword = World.Put(w.Chest.GetInventory(), "Sword", 1);
        World.Put(w.Chest.GetInventory(), "Dust", 7);
        ItemDrop.ItemData rune = ObjectDB.CreateItem("Rune", 1);
        // An item marked with the RunicStorage.Protected key must stay out of the listing.
        rune.m_customData["RunicStorage.Protected"] = "1";
        w.Chest.GetInventory().AddItem(rune);
        var listed = API.GetAllItems(w.Player);
        Assert.Equal(new[] { "Dust:7", "Sword:1" }, listed.Select(i => i.m_dropPrefab.name + ":" + i.m_stack).OrderBy(s => s));
        // The listed sword is a different object from the chest's item.
        Assert.DoesNotContain(sword, listed);
        w.UI.Hide();
        Assert.Empty(API.GetAllItems(w.Player));
        w.UI.Show(w.Table);
        w.Player.transform.position = new(9, 0, 0);
        Assert.Empty(API.GetAllItems(w.Player));
        w.Player.transform.position = new(0, 0, 0);
        // A ward one unit away that does not permit the player hides the chest again.
        w.Add<PrivateArea>(new(1, 0, 0));
        Assert.Empty(API.GetAllItems(w.Player));
    }

    [Fact]
    public void RefreshShowsChestCountCappedAtCost()
    {
        using var w = new World();
        World.Put(w.Chest.GetInventory(), "Dust", 25);
        Assert.Equal(25, API.CountItems(w.Player, "$item_dust"));
        var upgrade = w.Upgrade();
        // The 25 stored Dust are counted, but the cost line shows 10 of 10: the count shown is
        // capped at the amount required.
        Assert.Equal(("$item_dust", 10, 10), Assert.Single(upgrade.ShownCost));
    }

    [Fact]
    public void UpgradePullsShortfallFromChest()
    {
        using var w = new World();
        World.Put(w.Player.GetInventory(), "Dust", 4);
        World.Put(w.Chest.GetInventory(), "Dust", 20);
        var upgrade = w.Upgrade();
        upgrade.DoMainAction();
        Assert.Equal(2, w.Table.Features[EnchantingFeature.Enchant].Level);
        Assert.Equal(0, World.Count(w.Player.GetInventory(), "Dust"));
        // The upgrade needs 10 Dust: the player's 4 are used and the 6 still missing come from the
        // chest, leaving 20 - 6 = 14.
        Assert.Equal(14, World.Count(w.Chest.GetInventory(), "Dust"));
    }

    [Fact]
    public void UpgradeIsCancelledWhenStorageCannotCoverIt()
    {
        using var w = new World();
        World.Put(w.Player.GetInventory(), "Dust", 2);
        World.Put(w.Chest.GetInventory(), "Dust", 5);
        string player = World.Bytes(w.Player.GetInventory()), chest = World.Bytes(w.Chest.GetInventory());
        var upgrade = w.Upgrade();
        // 2 carried plus 5 stored is below the 10 needed, so the action is cancelled and both
        // inventories stay unchanged byte for byte.
        upgrade.DoMainAction();
        Assert.True(upgrade.Cancelled);
        Assert.Equal("Nearby items or materials are unavailable or busy. Close chests and reselect the action.", w.Player.m_lastMessage);
        Assert.Equal(1, w.Table.Features[EnchantingFeature.Enchant].Level);
        Assert.Equal(player, World.Bytes(w.Player.GetInventory()));
        Assert.Equal(chest, World.Bytes(w.Chest.GetInventory()));
    }
}

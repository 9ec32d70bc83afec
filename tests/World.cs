// The host's side, shared by the tests: the loader with the dependency stand-ins and the plug-in,
// activation behind the pins, a player beside an open table, and a chest within reach. Dispose
// destroys it all, so no provider, patch or chest outlives a test.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using EpicLoot_UnityLib;
using RunicCrafting;
using RunicStorage;
using Solrerix.RunicEnchantingCompatibility;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

sealed class World : IDisposable
{
    public readonly StringWriter Log = new();
    public readonly Plugin Plugin;
    public readonly Player Player;
    public readonly EnchantingTable Table;
    public readonly EnchantingTableUI UI;
    public readonly Container Chest;
    private readonly List<GameObject> objects = new();

    static World()
    {
        ObjectDB.Register("Dust", "$item_dust", 100);
        ObjectDB.Register("Sword", "$item_sword", 1);
        ObjectDB.Register("Rune", "$item_rune", 10);
        ObjectDB.Register("Wood", "$item_wood", 50);
    }

    public World(bool activate = true)
    {
        Console.SetOut(Log);
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "runic-tests-" + Guid.NewGuid().ToString("N"));
        Chainloader.Load(typeof(EpicLoot.EpicLootPlugin), typeof(RunicCraftingPlugin), typeof(RunicStoragePlugin), typeof(Plugin));
        Plugin = (Plugin)Chainloader.PluginInfos[Plugin.Id].Instance;
        Player = Player.m_localPlayer = Add<Player>(new(0, 0, 0));
        Table = Add<EnchantingTable>(new(1, 0, 0));
        UI = Add<EnchantingTableUI>(default);
        UI.Show(Table);
        Chest = Add<Container>(new(2, 0, 0));
        if (activate) Activate();
    }

    public void Activate() => Plugin.Activate(typeof(RunicCraftingPlugin).Assembly, typeof(RunicStoragePlugin).Assembly);

    public T Add<T>(Vector3 at) where T : Component
    {
        var go = new GameObject(typeof(T).Name);
        go.transform.position = at;
        objects.Add(go);
        return go.AddComponent<T>();
    }

    // A panel as the table shows it, its rows read from the player and the providers.
    public T Panel<T>() where T : EnchantingTableUIPanelBase { T panel = Add<T>(default); panel.Refresh(); return panel; }

    // The Enchant feature's upgrade table, selected: 5 Dust a level, so 10 Dust from level 1.
    public UpgradeTableUI Upgrade()
    {
        Table.Features[EnchantingFeature.Enchant].Cost.Add(("Dust", 5));
        var upgrade = Add<UpgradeTableUI>(default);
        upgrade.SelectFeature(EnchantingFeature.Enchant);
        return upgrade;
    }

    public static InventoryItemListElement Row(MultiSelectItemList list, string prefab)
        => list.Rows.OfType<InventoryItemListElement>().First(r => r.Item.m_dropPrefab.name == prefab);

    public static ItemDrop.ItemData Put(Inventory inventory, string prefab, int stack)
    {
        ItemDrop.ItemData item = ObjectDB.CreateItem(prefab, stack);
        Assert.True(inventory.AddItem(item));
        return item;
    }

    public static int Count(Inventory inventory, string prefab) => inventory.GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

    public static string Bytes(Inventory inventory) { var pkg = new ZPackage(); inventory.Save(pkg); return pkg.GetBase64(); }

    // Runs action once, at the next change of the inventory, as another mod or the game would.
    public static void OnNextChange(Inventory inventory, Action action)
    {
        bool done = false;
        inventory.m_onChanged += () => { if (!done) { done = true; action(); } };
    }

    public void Dispose()
    {
        foreach (PluginInfo info in Chainloader.PluginInfos.Values.ToList()) UnityEngine.Object.Destroy(info.Instance.gameObject);
        foreach (GameObject go in objects) UnityEngine.Object.Destroy(go);
        Chainloader.PluginInfos.Clear();
        Player.m_localPlayer = null;
    }
}

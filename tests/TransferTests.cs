// Checked transfer, failure stop, slot policy, and the rules they rest on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EpicLoot;
using EpicLoot_UnityLib;
using RunicAutomation;
using RunicCrafting;
using RunicStorage;
using Solrerix.RunicEnchantingCompatibility;
using Xunit;

/// <summary>
/// CheckedTransfer and Rules are run directly with plain delegates and costs, RunicBridge on an
/// inactive World, and the full panel path on an active one, where World.OnNextChange forces a
/// change partway through. A failure must leave the inventories as they were. When that cannot be
/// confirmed, MutationGate must block them and a recovery file must be written.
/// </summary>
public class TransferTests
{
    [Fact]
    public void CheckedTransferRestoresKnownStatesAndQuarantinesUnknownOnes()
    {
        string state = "0";
        bool quarantined = false;
        // Each checkpoint is a one-element state list, the current state reads as [state], the
        // restore resets state to 0 and quarantine sets a flag.
        void Run(Action[] steps, params string[] checkpoints)
            => CheckedTransfer.Run(steps, checkpoints.Select(c => new[] { c }).ToList(), () => [state], () => { }, _ => state = "0", () => quarantined = true);
        // Step one reaches checkpoint 1, then step two throws; the restore brings state back to 0,
        // which matches the first checkpoint, so the originals are reported verified and only the
        // thrown exception is wrapped.
        var restored = Assert.Throws<AggregateException>(() => Run([() => state = "1", () => throw new InvalidOperationException()], "0", "1", "2"));
        Assert.Contains("original inventories verified", restored.Message);
        Assert.Single(restored.InnerExceptions);
        Assert.Equal("0", state);
        Assert.False(quarantined);
        // X matches neither checkpoint, so quarantine runs, the state stays X and at least two
        // errors are reported.
        var unknown = Assert.Throws<AggregateException>(() => Run([() => state = "X"], "0", "1"));
        Assert.True(unknown.InnerExceptions.Count >= 2);
        Assert.True(quarantined);
        Assert.Equal("X", state);
        // The calls above give one checkpoint more than the steps; one step with a single
        // checkpoint is rejected.
        Assert.Throws<ArgumentException>(() => Run([() => state = "1"], "0"));
    }

    [Fact]
    public void ChestChangedBetweenStepsRollsBack()
    {
        using var w = new World();
        Inventory chest = w.Chest.GetInventory();
        World.Put(chest, "Sword", 1);
        World.Put(chest, "Dust", 10);
        string before = World.Bytes(chest);
        var panel = w.Panel<EnchantUI>();
        panel.AvailableItems.Select(World.Row(panel.AvailableItems, "Sword"), 1);
        // The chest is resynchronized once the sword lands: same contents, new item objects.
        World.OnNextChange(w.Player.GetInventory(), () => chest.Load(new ZPackage(Convert.FromBase64String(World.Bytes(chest)))));
        panel.DoMainAction();
        // Reloading the chest gave it new item objects, so the transfer rolls back: the player
        // ends empty and the chest bytes match the snapshot.
        Assert.Contains("original inventories verified", w.Log.ToString());
        Assert.Empty(w.Player.GetInventory().GetAllItems());
        Assert.Equal(before, World.Bytes(chest));
    }

    [Fact]
    public void UnverifiableRestoreBlocksInventoriesStopsAndWritesEvidence()
    {
        using var w = new World();
        World.Put(w.Chest.GetInventory(), "Dust", 20);
        var upgrade = w.Upgrade();
        // Invalidating the chest's ZDO when the player first gains items stops the chest writing
        // to its network object.
        World.OnNextChange(w.Player.GetInventory(), () => w.Chest.GetComponent<ZNetView>().GetZDO().Invalidate());
        upgrade.DoMainAction();
        Assert.True(MutationGate.IsBlocked(w.Player.GetInventory()));
        Assert.True(MutationGate.IsBlocked(w.Chest.GetInventory()));
        Assert.Equal(1, w.Table.Features[EnchantingFeature.Enchant].Level);
        World.Put(w.Add<Container>(new(2, 0, 1)).GetInventory(), "Wood", 3);
        Assert.Equal(10, API.GetAllItems(w.Player).Single().m_stack);
        // The recovery folder under the config path must hold exactly one file, with the player's
        // before and current states.
        string evidence = File.ReadAllText(Directory.GetFiles(Path.Combine(BepInEx.Paths.ConfigPath, "RunicEnchantingCompatibility-recovery")).Single());
        Assert.Contains("player\nbefore\n", evidence);
        Assert.Contains("\ncurrent\n", evidence);
    }

    [Fact]
    public void PullsLandOnlyInOrdinaryCells()
    {
        using var w = new World(activate: false);
        World.Put(w.Chest.GetInventory(), "Sword", 1);
        World.Put(w.Chest.GetInventory(), "Dust", 10);
        var bridge = new RunicBridge(typeof(RunicCraftingPlugin).Assembly, typeof(RunicStoragePlugin).Assembly);
        // The policy admits only cells with y above 0, so row 0 is kept free of pulled items.
        bridge.SetSlotPolicy((x, y) => y > 0);
        ItemDrop.ItemData stored = bridge.ReadItems(w.Player).Single(i => i.m_dropPrefab.name == "Sword");
        Assert.True(bridge.Pull(w.Player, [], [new Selection(stored, 1)], out var moved, out _));
        // moved maps the stored item to the copy placed in the player's inventory.
        Assert.Equal(1, moved[stored].m_gridPos.y);
        string player = World.Bytes(w.Player.GetInventory()), chest = World.Bytes(w.Chest.GetInventory());
        // This pull is refused with its reason, and both inventories match the snapshots taken
        // after the first pull.
        Assert.False(bridge.Pull(w.Player, [new Cost("$item_dust", "Dust", 5)], out string reason));
        Assert.Equal("Keep enough ordinary inventory space for the selected items and materials.", reason);
        Assert.Equal(player, World.Bytes(w.Player.GetInventory()));
        Assert.Equal(chest, World.Bytes(w.Chest.GetInventory()));
    }

    [Fact]
    public void NormalizeRefusesExcessAndAmbiguousRowsAndMergesTheRest()
    {
        // Two very large rows are refused; two rows with the same name and material merge into one
        // of 5; the same name with different materials is ambiguous.
        Assert.Throws<NotSupportedException>(() => Rules.Normalize([new("a", "A", 60000), new("b", "B", 50000)]));
        Assert.Equal(5, Assert.Single(Rules.Normalize([new("a", "A", 2), new("a", "A", 3)])).Amount);
        Assert.Equal("Ambiguous material name in upgrade cost.", Assert.Throws<NotSupportedException>(() => Rules.Normalize([new("a", "A", 2), new("a", "B", 3)])).Message);
    }

    [Fact]
    public void MissingKeepsOnlyTheShortfall()
    {
        var carried = new Dictionary<string, int> { ["a"] = 7, ["b"] = 5, ["c"] = -2 };
        // a: 7 of 10 leaves 3 short; b: 5 of 4 is covered; c: -2 of 3 leaves 3, not 5, so a
        // negative count is treated as nothing carried.
        var missing = Rules.Missing([new("a", "A", 10), new("b", "B", 4), new("c", "C", 3)], n => carried[n]);
        Assert.Equal(new[] { "a:3", "c:3" }, missing.Select(c => c.Name + ":" + c.Amount));
    }

    [Fact]
    public void TheSameItemSelectedTwiceIsRefused()
    {
        using var w = new World(activate: false);
        ItemDrop.ItemData sword = World.Put(w.Player.GetInventory(), "Sword", 1);
        var bridge = new RunicBridge(typeof(RunicCraftingPlugin).Assembly, typeof(RunicStoragePlugin).Assembly);
        // The same item object in two selections makes Pull fail with the changed-selection
        // reason.
        Assert.False(bridge.Pull(w.Player, [], [new Selection(sword, 1), new Selection(sword, 1)], out _, out string reason));
        Assert.Equal("The selected items changed. Reopen the table and select them again.", reason);
    }
}

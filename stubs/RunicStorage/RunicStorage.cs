// Stand-in for the RunicStorage mod, written from the plug-in's calls: the one-at-a-time mutation
// lease, chest authority, moves and restores, exact snapshots, the recovery gate, and item
// protection. Its protection rule: an item whose m_customData has the key "RunicStorage.Protected"
// is protected, and so is an equipped item when the capture is strict.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using RunicStorage.Runtime;

namespace RunicStorage
{
    [BepInPlugin("chazman.RunicStorage", "RunicStorage", "2.3.0")]
    public sealed class RunicStoragePlugin : BaseUnityPlugin
    {
        private void Awake() => PluginConfig.Enabled = Config.Bind("General", "Enabled", true, "Let other mods move items in storage.");
    }

    public static class PluginConfig { public static ConfigEntry<bool> Enabled { get; internal set; } }
}

namespace RunicStorage.Runtime
{
    public static class StorageActions
    {
        private static Lease current;
        private sealed class Lease(string reason) : IDisposable
        {
            public readonly string Reason = reason;
            public void Dispose() { if (current == this) current = null; }
        }
        // One lease at a time, for the local player.
        public static bool TryBeginMutation(string reason, out Player owner, out IDisposable lease, bool requireLocalPlayer)
        {
            owner = Player.m_localPlayer; lease = null;
            if (current != null || (requireLocalPlayer && !owner)) return false;
            lease = current = new Lease(reason);
            return true;
        }
        internal static void Require(object lease) { if (lease == null || lease != current) throw new InvalidOperationException("No storage mutation lease is held."); }
    }

    public static class StorageContainerAuthority
    {
        public static bool TryGetSynchronizedServerInventory(Container container, out Inventory inventory)
        {
            inventory = container && container.GetComponent<ZNetView>() is { } view && view.IsValid() ? container.GetInventory() : null;
            return inventory != null;
        }
        // Holds while the same view and inventory stay valid.
        public static Func<bool> CaptureAuthority(Container container)
        {
            ZNetView view = container.GetComponent<ZNetView>(); ZDO zdo = view.GetZDO(); Inventory inventory = container.GetInventory();
            return () => container && view && view.IsValid() && view.GetZDO() == zdo && container.GetInventory() == inventory;
        }
    }

    public sealed class StorageInventorySnapshot
    {
        private readonly string name;
        private readonly int width, height;
        internal readonly byte[] Bytes;
        public StorageInventorySnapshot(Inventory inventory)
        {
            name = inventory.GetName(); width = inventory.GetWidth(); height = inventory.GetHeight();
            Bytes = ValheimContainerService.SaveInventory(inventory).GetArray();
        }
        // A detached inventory with the same name, size and contents.
        public Inventory CreateShadow()
        {
            var shadow = new Inventory(name, null, width, height);
            shadow.Load(new ZPackage(Bytes));
            return shadow;
        }
    }

    public static class ValheimContainerService
    {
        // Moves up to amount of the stack, onto exactly matching stacks first, then into free
        // cells row by row; returns how many moved. Shadows and live inventories behave alike.
        public static int MoveUpTo(Inventory source, Inventory destination, ItemDrop.ItemData item, int amount, object filter, Player player, IDisposable lease, Container chest, object report)
        {
            StorageActions.Require(lease);
            if (item == null || amount <= 0 || !source.GetAllItems().Contains(item)) return 0;
            int max = item.m_shared.m_maxStackSize, wanted = Math.Min(amount, item.m_stack), left = wanted;
            foreach (ItemDrop.ItemData stack in destination.GetAllItems().Where(i => CanMergeExact(i, item) && i.m_stack < max).ToList())
                if (left > 0 && destination.AddItem(item, Math.Min(left, max - stack.m_stack), stack.m_gridPos.x, stack.m_gridPos.y)) left -= Math.Min(left, max - stack.m_stack);
            for (int y = 0; y < destination.GetHeight(); y++)
                for (int x = 0; x < destination.GetWidth(); x++)
                    if (left > 0 && destination.GetItemAt(x, y) is null && destination.AddItem(item, Math.Min(left, max), x, y)) left -= Math.Min(left, max);
            if (wanted > left) source.RemoveItem(item, wanted - left);
            return wanted - left;
        }
        public static void RestoreInventory(Inventory inventory, StorageInventorySnapshot snapshot, Player player, IDisposable lease)
        {
            StorageActions.Require(lease);
            inventory.Load(new ZPackage(snapshot.Bytes));
        }
        public static ZPackage SaveInventory(Inventory inventory) { var pkg = new ZPackage(); inventory.Save(pkg); return pkg; }
        public static bool AddAt(Inventory inventory, ItemDrop.ItemData item, int amount, Vector2i cell) => inventory.AddItem(item, amount, cell.x, cell.y);
        public static bool CanMergeExact(ItemDrop.ItemData a, ItemDrop.ItemData b)
            => a != null && b != null && a.m_dropPrefab == b.m_dropPrefab && a.m_quality == b.m_quality && a.m_crafterName == b.m_crafterName
               && a.m_customData.Count == b.m_customData.Count && !a.m_customData.Except(b.m_customData).Any();
    }
}

namespace RunicStorage.Engine
{
    public sealed class StorageProtectionSnapshot(int[] states) { public int StateAt(int index) => states[index]; }

    public static class StorageItemProtection
    {
        public static bool TryCapture<T>(IReadOnlyList<T> items, out StorageProtectionSnapshot snapshot, out string reason, bool strict)
        {
            snapshot = null; reason = "No items to capture.";
            if (items == null) return false;
            snapshot = new(items.Select(i => i is ItemDrop.ItemData d && (d.m_customData.ContainsKey("RunicStorage.Protected") || strict && d.m_equipped) ? 2 : 0).ToArray());
            reason = null;
            return true;
        }
    }
}

namespace RunicAutomation
{
    // Inventories marked for manual recovery; nothing moves them automatically again.
    public static class MutationGate
    {
        private static readonly HashSet<Inventory> blocked = new();
        public static bool IsBlocked(Inventory inventory) => blocked.Contains(inventory);
        public static void Block(Inventory inventory) => blocked.Add(inventory);
    }
}

/*
 * Lets an enchanting table count, list and pull upgrade materials and selected items from a
 * backpack and nearby chests, by calling into a crafting assembly and a storage assembly through
 * reflection. The constructor resolves the foreign members once, and later calls go through Call
 * and Flag. ReadItems hands out clones and records in a weak table where each one came from, so a
 * later Pull can find the real stack again. Pull checks the selections, gathers sources, plans
 * transfer lines with selected items first and missing materials second, and passes them to
 * Transfer. Transfer rehearses every move on shadow inventories and stores a checkpoint after each
 * step before any live inventory is touched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace Solrerix.RunicEnchantingCompatibility;

internal sealed class RunicBridge
{
    /// <summary>
    /// These are resolved once in the constructor. Most are invoked with a null target, but
    /// previewCount, stateAt and shadow are invoked on objects returned by other calls.
    /// </summary>
    private readonly MethodInfo query, eligible, readPreview, previewCount, resourceId, begin, acquire, move, restore, save, protect, stateAt, isBlocked, block, captureAuthority;
    private readonly ConstructorInfo snapshot;
    /// <summary>
    /// While this is null there is no backpack source, and Preview, ReadItems and Pull skip the
    /// bag.
    /// </summary>
    private BackpackAccess backpack;
    internal void SetBackpack(BackpackAccess access) => backpack = access;
    private readonly MethodInfo shadow;
    private readonly PropertyInfo range, candidates, returned, initialized, enabled, crafting, wardAccess, storageEnabled;
    private const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
    /// <summary>
    /// Keys are the clones returned by ReadItems. Because the table is weak, an entry lives only as
    /// long as its clone, and a selection whose clone has no entry is rejected.
    /// </summary>
    private readonly ConditionalWeakTable<ItemDrop.ItemData, Origin> origins = new();
    /// <summary>
    /// By default every slot counts as ordinary. FindSlot and ShadowFits both consult this policy.
    /// </summary>
    private Func<int, int, bool> ordinarySlot = (x, y) => true;
    /// <summary>
    /// This is assigned only by the last callback passed to CheckedTransfer.Run, so RecoveryRecord
    /// returns null until that callback has run.
    /// </summary>
    private List<TransferEndpoint>? recoveryEndpoints;
    /// <summary>
    /// Single throws when no method, or more than one method, has this name and parameter count, so
    /// construction fails instead of binding the wrong overload.
    /// </summary>
    private static MethodInfo Method(Type t, string name, int args) => t.GetMethods(All).Single(m => m.Name == name && m.GetParameters().Length == args);
    private static PropertyInfo Property(Type t, string name) => t.GetProperty(name, All) ?? throw new MissingMemberException(t.FullName, name);
    private static object Call(MethodInfo m, object target, params object[] args) => m.Invoke(target, args);
    /// <summary>
    /// The property must be static and hold a ConfigEntry&lt;bool&gt;; any other type fails the
    /// cast.
    /// </summary>
    private static bool Flag(PropertyInfo f) => ((ConfigEntry<bool>)f.GetValue(null)).Value;
    /// <summary>
    /// Every type lookup passes throwOnError true and every member helper throws, so a missing type
    /// or member makes construction throw instead of leaving a null field.
    /// </summary>
    internal RunicBridge(Assembly craftingAssembly, Assembly storageAssembly)
    {
        Type Crafting(string n) => craftingAssembly.GetType("RunicCrafting." + n, true)!;
        Type Storage(string n) => storageAssembly.GetType("RunicStorage." + n, true)!;
        query = Method(Crafting("Integration.ContainerSpatialIndex"), "Query", 3);
        eligible = Method(Crafting("Integration.ContainerQueryRuntime"), "IsEligibleContainer", 6);
        readPreview = Method(Crafting("Integration.ValheimReflection"), "TryReadContainerInventory", 2);
        previewCount = Method(Crafting("Integration.PreviewMaterialCounts"), "Count", 1);
        // The ResourceId overload is selected by its exact ItemData parameter, not by name and
        // count.
        resourceId = Crafting("Integration.ValheimReflection").GetMethod("ResourceId", All, null, [typeof(ItemDrop.ItemData)], null) ?? throw new MissingMethodException("Material identity method unavailable.");
        range = Property(Crafting("Configuration"), "SafeRangeCap");
        candidates = Property(Crafting("Configuration"), "SafeMaximumCandidates"); returned = Property(Crafting("Configuration"), "SafeMaximumReturned");
        initialized = Property(Crafting("Integration.CraftingRuntime"), "IsInitialized");
        enabled = Property(Crafting("Configuration"), "Enabled"); crafting = Property(Crafting("Configuration"), "CraftFromContainers"); wardAccess = Property(Crafting("Configuration"), "RequireWardAccess");
        storageEnabled = Property(Storage("PluginConfig"), "Enabled");
        begin = Method(Storage("Runtime.StorageActions"), "TryBeginMutation", 4); acquire = Method(Storage("Runtime.StorageContainerAuthority"), "TryGetSynchronizedServerInventory", 2);
        move = Method(Storage("Runtime.ValheimContainerService"), "MoveUpTo", 9); restore = Method(Storage("Runtime.ValheimContainerService"), "RestoreInventory", 4);
        isBlocked = Method(storageAssembly.GetType("RunicAutomation.MutationGate", true)!, "IsBlocked", 1);
        block = Method(storageAssembly.GetType("RunicAutomation.MutationGate", true)!, "Block", 1);
        captureAuthority = Method(Storage("Runtime.StorageContainerAuthority"), "CaptureAuthority", 1);
        save = Method(Storage("Runtime.ValheimContainerService"), "SaveInventory", 1);
        // The generic capture method is closed over ItemData so it can accept the item lists that
        // Usable builds.
        protect = Method(Storage("Engine.StorageItemProtection"), "TryCapture", 4).MakeGenericMethod(typeof(ItemDrop.ItemData));
        stateAt = Method(Storage("Engine.StorageProtectionSnapshot"), "StateAt", 1);
        snapshot = Storage("Runtime.StorageInventorySnapshot").GetConstructor(All, null, [typeof(Inventory)], null) ?? throw new MissingMethodException("Exact inventory snapshot unavailable.");
        shadow = Method(snapshot.DeclaringType!, "CreateShadow", 0);
        addAt = Method(Storage("Runtime.ValheimContainerService"), "AddAt", 4);
        sameItem = Method(Storage("Runtime.ValheimContainerService"), "CanMergeExact", 2);
    }
    /// <summary>
    /// All three configuration switches must be on and the crafting runtime must report itself
    /// initialized.
    /// </summary>
    internal bool Enabled => Flag(enabled) && Flag(crafting) && Flag(storageEnabled) && (bool)initialized.GetValue(null);
    /// <summary>
    /// The ward check runs only when RequireWardAccess is on.
    /// </summary>
    internal bool AllowsTable(Vector3 position) => !Flag(wardAccess) || PrivateArea.CheckAccess(position, 0f, false, false);
    internal string Resource(ItemDrop.ItemData item) => (string)Call(resourceId, null, item);
    private float Radius => (float)range.GetValue(null);
    /// <summary>
    /// Preview and ReadItems pass writable false; Pull passes true because it takes items out.
    /// </summary>
    private bool Eligible(Container chest, Player player, bool writable) => (bool)Call(eligible, null, chest, player, player.transform.position, Radius, null, writable);
    /// <summary>
    /// The spatial query returns at most SafeMaximumCandidates chests, and the loop keeps at most
    /// SafeMaximumReturned eligible ones. For example, with caps of 20 and 5, the result is the
    /// first 5 eligible chests among the 20 candidates.
    /// </summary>
    private List<Container> Nearby(Player player, bool writable)
    {
        var result = new List<Container>();
        foreach (Container chest in ((IReadOnlyList<Container>)Call(query, null, player.transform.position, Radius, (int)candidates.GetValue(null)))!)
        {
            if (result.Count >= (int)returned.GetValue(null)) break;
            if (Eligible(chest, player, writable)) result.Add(chest);
        }
        return result;
    }
    private Inventory? Acquire(Container chest)
    {
        // The second element receives the out inventory. A false return, or a value that is not an
        // Inventory, yields null.
        object?[] args = [chest, null];
        return (bool)Call(acquire, null, args) && args[1] is Inventory inventory ? inventory : null;
    }
    /// <summary>
    /// The base64 form makes inventories comparable as strings, and the checkpoints and recovery
    /// records are built from it.
    /// </summary>
    private string Serialized(Inventory inventory) => ((ZPackage)Call(save, null, inventory)).GetBase64();
    /// <summary>
    /// Totals are keyed by cost name, and each is capped at that cost's amount. For a cost of 10
    /// with 4 in the bag and chests holding 5 and 7, the total goes 4, then 9, then min(10, 16) =
    /// 10.
    /// </summary>
    internal Dictionary<string, int> Preview(Player player, List<Cost> costs)
    {
        var total = costs.ToDictionary(c => c.Name, _ => 0, StringComparer.Ordinal);
        // Only usable bag items whose name and resource identity both match are counted.
        if (backpack?.Current(player) is { } bag)
            foreach (Cost cost in costs) total[cost.Name] = Math.Min(cost.Amount, Usable(bag.Inventory).Where(i => i.m_shared.m_name == cost.Name && Resource(i) == cost.Resource).Sum(i => i.m_stack));
        foreach (Container chest in Nearby(player, false))
        {
            object?[] args = [chest, null];
            if (!(bool)Call(readPreview, null, args)) continue;
            foreach (Cost cost in costs)
            {
                int add = (int)Call(previewCount, args[1], cost.Resource);
                // Adding as long avoids int overflow, and a negative count from a chest is treated
                // as zero.
                total[cost.Name] = (int)Math.Min(cost.Amount, (long)total[cost.Name] + Math.Max(0, add));
            }
        }
        return total;
    }
    /// <summary>
    /// A bag source has no Chest. Items is the Usable list captured when the source was built.
    /// </summary>
    private sealed class Source
    {
        internal Container? Chest;
        internal Inventory Inventory = null!;
        internal List<ItemDrop.ItemData> Items = [];
        internal BackpackAccess.Endpoint? Bag;
    }
    /// <summary>
    /// PreviewItem is set only for a selected stored item. SlotX stays -1 until Transfer assigns a
    /// player slot with FindSlot.
    /// </summary>
    private sealed class Line
    {
        internal Source Source = null!;
        internal ItemDrop.ItemData Item = null!;
        internal int Quantity;
        internal int SlotX = -1, SlotY;
        internal ItemDrop.ItemData? PreviewItem;
    }
    /// <summary>
    /// Proof is a separate clone of the stored item taken at read time. PlanSelections matches live
    /// stacks against it, stack size included.
    /// </summary>
    private sealed class Origin
    {
        internal Container? Chest;
        internal Inventory? BagInventory;
        internal ItemDrop.ItemData? Parent;
        internal ItemDrop.ItemData Proof = null!;
    }
    /// <summary>
    /// Move returns how many items were moved, and callers treat anything less than the requested
    /// quantity as failure.
    /// </summary>
    private int Move(Inventory source, Inventory destination, ItemDrop.ItemData item, int quantity, Player player, object lease, Container? chest)
    {
        object?[] args = [source, destination, item, quantity, null, player, lease, chest, null];
        return (int)Call(move, null, args);
    }
    private bool Valid(Source source, Player player)
    {
        // A chest source stays valid only while it is still writable-eligible and the authority
        // still returns the very same inventory object.
        if (source.Bag is null) return Eligible(source.Chest!, player, true) && ReferenceEquals(Acquire(source.Chest!), source.Inventory);
        return source.Bag.Valid();
    }
    private List<ItemDrop.ItemData> Usable(Inventory inventory)
    {
        // Sorting by row and then column makes the order deterministic, and the index into this
        // list is also the index passed to StateAt below.
        var items = inventory.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToList();
        object?[] protection = [items, null, null, true];
        // More than 1024 stacks, or a failed protection capture, makes the whole inventory
        // unusable.
        if (items.Count > 1024 || !(bool)Call(protect, null, protection)) return [];
        var result = new List<ItemDrop.ItemData>();
        for (int index = 0; index < items.Count; index++)
            if (items[index] is { m_shared: not null } item && item.m_stack > 0 && !item.m_equipped && !item.m_shared.m_questItem && item.m_worldLevel >= Game.m_worldLevel && Convert.ToInt32(Call(stateAt, protection[1], index)) != 2)
                result.Add(item);
        return result;
    }
    internal bool Pull(Player player, List<Cost> costs, out string reason)
        => Pull(player, costs, [], out _, out reason);
    internal bool Pull(Player player, List<Cost> costs, List<Selection> selections, out Dictionary<ItemDrop.ItemData, ItemDrop.ItemData> remapped, out string reason)
    {
        remapped = new(); reason = "Nearby materials are unavailable or busy. Close any open chests and try again.";
        // Missing materials are measured against the player's own inventory before any storage is
        // consulted.
        List<Cost> missing = Rules.Missing(costs, name => player.GetInventory().CountItems(name));
        if (!ValidateCarried(player, selections, costs, remapped, out reason)) return false;
        // When nothing is missing and every selection is already carried (ValidateCarried mapped
        // those to themselves), no lease or transfer is needed.
        if (missing.Count == 0 && remapped.Count == selections.Count) return true;
        reason = "Nearby items or materials are unavailable or busy. Close chests and reselect the action.";
        // Elements 1 and 2 receive outputs. The lease must name this player, and its scope stays
        // open until Pull returns.
        object?[] lease = ["Enchanting table upgrade", null, null, true];
        if (!(bool)Call(begin, null, lease)) return false;
        using var leaseScope = (IDisposable)lease[2]!;
        if (!ReferenceEquals(lease[1], player)) return false;
        var sources = new List<Source>();
        // The bag is listed first, so material lines draw from it before any chest.
        if (backpack?.Current(player) is { } bag) sources.Add(new() { Bag = bag, Inventory = bag.Inventory, Items = Usable(bag.Inventory) });
        // A chest that resolves to the player's own inventory, or that holds more than 1024
        // stacks, is not used as a source.
        foreach (Container chest in Nearby(player, true))
            if (Acquire(chest) is { } inventory && !ReferenceEquals(inventory, player.GetInventory()) && inventory.GetAllItems().Count <= 1024) sources.Add(new() { Chest = chest, Inventory = inventory, Items = Usable(inventory) });
        var lines = new List<Line>();
        // Selected items are planned before materials, so their lines come first in the transfer
        // order.
        if (!PlanSelections(player, selections, sources, lines, remapped, out string planReason)) { reason = planReason; return false; }
        foreach (Cost cost in missing)
        {
            int needed = cost.Amount;
            // Sources are filled greedily in order. If 12 are needed and the bag has a stack of 5
            // and a chest a stack of 10, the lines are 5 and 7.
            foreach (Source source in sources) foreach (var item in source.Items)
            {
                if (needed <= 0 || item.m_shared.m_name != cost.Name || Resource(item) != cost.Resource) continue;
                int quantity = Math.Min(needed, item.m_stack);
                lines.Add(new() { Source = source, Item = item, Quantity = quantity });
                needed -= quantity;
            }
            // Any shortfall aborts here, before any inventory has changed.
            if (needed > 0) return false;
        }
        if (lines.Count > 1024) { reason = "Too many material stacks for one upgrade."; return false; }
        if (!Transfer(player, leaseScope, lines, costs, out reason))
            return false;
        var inv = player.GetInventory();
        // Each preview clone is mapped to the item now sitting at the slot that was planned for it
        // in the player inventory.
        foreach (Line stored in lines.Where(l => l.PreviewItem is not null)) remapped.Add(stored.PreviewItem!, inv.GetItemAt(stored.SlotX, stored.SlotY));
        reason = "";
        return true;
    }
    private object? Restore(Inventory inventory, object backup, Player player, object lease)
    {
        // Rollback is refused for an inventory the storage gate has blocked.
        if ((bool)Call(isBlocked, null, inventory))
            throw new InvalidOperationException("Runic marked this inventory for recovery; automatic rollback is blocked.");
        return Call(restore, null, inventory, backup, player, lease);
    }
    /// <summary>
    /// The result is a list of clones, not live items. The seen set keeps a chest from being read
    /// twice.
    /// </summary>
    internal List<ItemDrop.ItemData> ReadItems(Player player)
    {
        var result = new List<ItemDrop.ItemData>();
        var seen = new HashSet<Container>();
        if (backpack?.Current(player) is { } bag) AddInventory(bag.Inventory, null, bag);
        foreach (Container chest in Nearby(player, false))
            if (seen.Add(chest)) AddInventory(ChestPreview.Read(chest), chest);
        return result;
        void AddInventory(Inventory? inventory, Container? chest, BackpackAccess.Endpoint? bag = null)
        {
            // Inventories over 1024 stacks are skipped, and the result stops growing at 4096
            // items.
            if (inventory is null || inventory.GetAllItems().Count > 1024) return;
            foreach (ItemDrop.ItemData item in Usable(inventory)) { if (result.Count >= 4096) return; ItemDrop.ItemData clone = item.Clone(); origins.Add(clone, new() { Chest = chest, BagInventory = bag?.Inventory, Parent = bag?.Parent, Proof = item.Clone() }); result.Add(clone); }
        }
    }
    /// <summary>
    /// Stack size is not compared here; PlanSelections checks it separately against the proof.
    /// </summary>
    private bool Same(ItemDrop.ItemData a, ItemDrop.ItemData b)
        => a is not null && b is not null && string.Equals(Resource(a), Resource(b), StringComparison.Ordinal)
            && a.m_durability.Equals(b.m_durability) && a.m_equipped == b.m_equipped && a.m_pickedUp == b.m_pickedUp
            && string.Equals(a.m_crafterName ?? "", b.m_crafterName ?? "", StringComparison.Ordinal)
            && (bool)Call(sameItem, null, a, b);
    /// <summary>
    /// Rejects more than 128 selections, null entries, amounts that are not positive or exceed the
    /// stack, and duplicate items. Carried items map to themselves, and any other selection must be
    /// a clone produced by ReadItems.
    /// </summary>
    private bool ValidateCarried(Player player, List<Selection> selections, List<Cost> costs, Dictionary<ItemDrop.ItemData, ItemDrop.ItemData> map, out string reason)
    {
        reason = "The selected items changed. Reopen the table and select them again.";
        if (selections.Count > 128 || selections.Any(s => s is null || s.Item is null || s.Amount <= 0 || s.Amount > s.Item.m_stack)
            || selections.Select(s => s.Item).Distinct().Count() != selections.Count) return false;
        // A selected item whose name is also a cost name could be counted both as a selection and
        // as payment, so such a request is refused.
        if (selections.Any(s => costs.Any(c => c.Name == s.Item.m_shared.m_name)))
        {
            reason = "A selected item is also used as this action's currency. Separate the items and use the ordinary inventory flow.";
            return false;
        }
        foreach (Selection selection in selections)
            if (player.GetInventory().GetAllItems().Contains(selection.Item)) map.Add(selection.Item, selection.Item);
            else if (!origins.TryGetValue(selection.Item, out _)) return false;
        return true;
    }
    /// <summary>
    /// Finds the origin's source by chest identity, or for a bag by the same inventory object and
    /// parent.
    /// </summary>
    private bool PlanSelections(Player player, List<Selection> selections, List<Source> sources, List<Line> lines, Dictionary<ItemDrop.ItemData, ItemDrop.ItemData> map, out string reason)
    {
        reason = "A selected stored item changed or is ambiguous. Select it again.";
        foreach (Selection selection in selections)
        {
            if (map.ContainsKey(selection.Item)) continue;
            if (!origins.TryGetValue(selection.Item, out var origin)) return false;
            Source? source = sources.FirstOrDefault(s => origin.Chest != null ? s.Chest == origin.Chest : s.Bag is not null && ReferenceEquals(s.Inventory, origin.BagInventory) && ReferenceEquals(s.Bag.Parent, origin.Parent));
            if (source is null) { reason = "The selected item's storage is busy or still synchronizing. Close chests and try again."; return false; }
            // Taking two makes ambiguity detectable, since the plan requires exactly one live
            // stack equal to the proof, with the same stack size.
            List<ItemDrop.ItemData> matches = source.Items.Where(i => Same(i, origin.Proof) && i.m_stack == origin.Proof.m_stack).Take(2).ToList();
            if (matches.Count != 1) return false;
            ItemDrop.ItemData item = matches[0];
            // The amount must fit within one stack, and the same live item cannot be planned twice
            // from the same inventory.
            if (selection.Amount > item.m_stack || selection.Amount > item.m_shared.m_maxStackSize || lines.Any(l => ReferenceEquals(l.Source.Inventory, source.Inventory) && ReferenceEquals(l.Item, item))) return false;
            lines.Add(new() { Source = source, Item = item, Quantity = selection.Amount, PreviewItem = selection.Item });
        }
        return true;
    }
    private bool FindSlot(Inventory inventory, out int x, out int y)
    {
        // Scans row by row and returns the first empty slot that the policy allows; if none is
        // found, both coordinates are -1.
        for (y = 0; y < inventory.GetHeight(); y++) for (x = 0; x < inventory.GetWidth(); x++) if (ordinarySlot(x, y) && inventory.GetItemAt(x, y) is null) return true;
        x = y = -1; return false;
    }
    internal void SetSlotPolicy(Func<int, int, bool> policy) => ordinarySlot = policy ?? throw new ArgumentNullException(nameof(policy));
    /// <summary>
    /// For each endpoint this writes its name, its pre-transfer state and its current live state,
    /// all separated by newlines.
    /// </summary>
    internal string? RecoveryRecord() => recoveryEndpoints is null ? null : string.Join("\n", recoveryEndpoints.Select(e => e.Name + "\nbefore\n" + Serialized((Inventory)Call(shadow, e.Before)!) + "\ncurrent\n" + Serialized(e.Live)));
    private sealed class TransferEndpoint
    {
        internal Inventory Live = null!;
        internal Inventory Shadow = null!;
        internal object Before = null!;
        /// <summary>
        /// Authority is checked for every endpoint each time a live checkpoint is taken.
        /// </summary>
        internal Func<bool> Authority = null!;
        internal Source? Source;
        internal string Name = "";
    }
    /// <summary>
    /// This is thrown only while planning on shadows, and it is turned into a plain false return
    /// before any live change.
    /// </summary>
    private sealed class NoCapacityException : Exception { }
    private bool Transfer(Player player, object lease, List<Line> lines, List<Cost> costs, out string reason)
    {
        reason = "Keep enough ordinary inventory space for the selected items and materials.";
        var endpoints = new List<TransferEndpoint>();
        TransferEndpoint Endpoint(string name, Inventory live, Func<bool> authority, Source? source = null)
        {
            // Each live inventory may appear only once, so each position in a checkpoint array
            // belongs to exactly one endpoint.
            if (endpoints.Any(e => ReferenceEquals(e.Live, live))) throw new InvalidOperationException("Duplicate transfer inventory.");
            // The before snapshot is taken when the endpoint is registered, ahead of all planning,
            // and rollback restores to it.
            object before = snapshot.Invoke([live]);
            var result = new TransferEndpoint { Name = name, Live = live, Before = before, Shadow = (Inventory)Call(shadow, before)!, Authority = authority, Source = source };
            endpoints.Add(result);
            return result;
        }
        Inventory playerInventory = player.GetInventory();
        // Player authority holds only while this player is the local, owning player and still has
        // the same inventory object.
        bool PlayerAuthority() => ReferenceEquals(player, Player.m_localPlayer) && player.IsOwner() && ReferenceEquals(player.GetInventory(), playerInventory);
        TransferEndpoint carried = Endpoint("player", playerInventory, PlayerAuthority);
        var containers = new Dictionary<Source, TransferEndpoint>();
        foreach (Source source in lines.Select(l => l.Source).Distinct())
        {
            // Chest authority is captured now as a delegate, and Valid adds the eligibility and
            // same-inventory checks.
            Func<bool> authority = source.Bag is null ? (Func<bool>)Call(captureAuthority, null, source.Chest!)! : source.Bag.Valid;
            containers.Add(source, Endpoint("source-" + containers.Count, source.Inventory, () => authority() && Valid(source, player), source));
        }
        var staging = new Dictionary<Line, TransferEndpoint>();
        foreach (Line line in lines.Where(l => l.Source.Bag is not null && l.PreviewItem is null))
        {
            // This is the number of stacks, rounded up. A quantity of 45 with a maximum stack of
            // 20 gives 44/20 + 1 = 3, and the staging grid is then 8 wide with (3+7)/8 = 1 row.
            int count = checked((line.Quantity - 1) / Math.Max(1, line.Item.m_shared.m_maxStackSize) + 1);
            if (count > 1024) throw new NotSupportedException("Transfer staging limit exceeded.");
            staging.Add(line, Endpoint("staging-" + staging.Count, new Inventory("Compatibility material staging", null, 8, (count + 7) / 8), () => true));
        }
        var steps = new List<Action>();
        // The first checkpoint is the untouched shadow state. Each step adds one more, so there is
        // always one checkpoint more than there are steps.
        var checkpoints = new List<string[]> { Checkpoint() };
        long checkpointCharacters = checkpoints[0].Sum(s => (long)s.Length);
        string[] Checkpoint() => endpoints.Select(e => Serialized(e.Shadow)).ToArray();
        void Authorize()
        {
            foreach (TransferEndpoint endpoint in endpoints)
                if (!endpoint.Authority() || (bool)Call(isBlocked, null, endpoint.Live)!)
                    throw new InvalidOperationException("Enchanting endpoint ownership changed or requires recovery: " + endpoint.Name);
        }
        string[] LiveCheckpoint()
        {
            Authorize();
            return endpoints.Select(e => Serialized(e.Live)).ToArray();
        }
        // Only bag sources react; chest and player endpoints do nothing here.
        void Persist(TransferEndpoint endpoint) => endpoint.Source?.Bag?.UpdateShadowParent(carried.Shadow, endpoint.Shadow, Serialized(endpoint.Shadow));
        // The projection runs on shadows immediately, and its resulting state is stored as a
        // checkpoint. The live action is only stored for CheckedTransfer.Run.
        void Step(Action project, Action execute)
        {
            project();
            string[] state = Checkpoint();
            checkpointCharacters += state.Sum(s => (long)s.Length);
            // Planning is capped at 1024 steps and at 16 × 1024 × 1024 = 16,777,216 checkpoint
            // characters in total.
            if (steps.Count >= 1024 || checkpointCharacters > 16L * 1024 * 1024)
                throw new NotSupportedException("Enchanting transfer exceeds the bounded recovery-plan size.");
            checkpoints.Add(state);
            steps.Add(execute);
        }
        // Any player slot whose planned content differs from the pre-line state must be an
        // ordinary slot.
        bool ShadowFits(Inventory before)
        {
            foreach (ItemDrop.ItemData staged in carried.Shadow.GetAllItems())
            {
                ItemDrop.ItemData? original = before.GetItemAt(staged.m_gridPos.x, staged.m_gridPos.y);
                if (original is null || !Same(staged, original) || staged.m_stack != original.m_stack)
                    if (!ordinarySlot(staged.m_gridPos.x, staged.m_gridPos.y)) return false;
            }
            return true;
        }
        void Add(TransferEndpoint from, TransferEndpoint to, ItemDrop.ItemData original, int amount, Container? chest)
        {
            // The grid position is captured now, so both the shadow step and the live step look up
            // the item at the same slot.
            Vector2i position = original.m_gridPos;
            Step(() =>
            {
                // The shadow move passes no player, while the live move below passes the real one.
                if (Move(from.Shadow, to.Shadow, from.Shadow.GetItemAt(position.x, position.y), amount, null!, lease, chest) != amount)
                    throw new NoCapacityException();
                Persist(from);
            }, () =>
            {
                if (Move(from.Live, to.Live, from.Live.GetItemAt(position.x, position.y), amount, player, lease, chest) != amount)
                    throw new InvalidOperationException("Material transfer was incomplete.");
                from.Source?.Bag?.Persist(Serialized(from.Live));
            });
        }
        try
        {
        // Build exact inventory shadows and the complete operation before changing live storage.
        foreach (Line line in lines)
        {
            var source = containers[line.Source];
            Inventory before = (Inventory)Call(shadow, snapshot.Invoke([carried.Shadow]))!;
            if (line.PreviewItem is not null)
            {
                // If no ordinary empty slot remains, the plan is abandoned with live storage
                // untouched.
                if (!FindSlot(carried.Shadow, out line.SlotX, out line.SlotY)) return false;
                Vector2i position = line.Item.m_gridPos;
                Vector2i slot = position; slot.x = line.SlotX; slot.y = line.SlotY;
                // The player gains the selected stack at the exact planned slot first, and the
                // source loses it in the next step.
                Step(() => Call(addAt, null, carried.Shadow, source.Shadow.GetItemAt(position.x, position.y), line.Quantity, slot), () => Call(addAt, null, carried.Live, line.Item, line.Quantity, slot));
                Step(() => { if (!source.Shadow.RemoveItem(source.Shadow.GetItemAt(position.x, position.y), line.Quantity)) throw new InvalidOperationException("Selected shadow item changed."); Persist(source); }, () => { if (!source.Live.RemoveItem(line.Item, line.Quantity)) throw new InvalidOperationException("Selected source item changed."); line.Source.Bag?.Persist(Serialized(source.Live)); });
            }
            else if (staging.TryGetValue(line, out var stage))
            {
                // Bag materials pass through a staging inventory, and then every staged stack
                // moves to the player in full.
                Add(source, stage, line.Item, line.Quantity, null);
                before = (Inventory)Call(shadow, snapshot.Invoke([carried.Shadow]))!; foreach (ItemDrop.ItemData item in stage.Shadow.GetAllItems().ToArray()) Add(stage, carried, item, item.m_stack, null);
            }
            else Add(source, carried, line.Item, line.Quantity, line.Source.Chest);
            if (line.PreviewItem is not null && line.Source.Bag is not null) line.Source.Bag.UpdateShadowParent(before, source.Shadow, Serialized(source.Shadow));
            if (!ShadowFits(before)) return false;
        }
        }
        catch (NoCapacityException) { return false; }
        // Besides steps and checkpoints, Run receives a live-checkpoint source, a check that the
        // player now holds the full cost, a rollback callback, and a final callback that stores
        // the endpoints for RecoveryRecord and blocks each live inventory.
        CheckedTransfer.Run(steps, checkpoints, LiveCheckpoint, () =>
        {
            if (Rules.Missing(costs, name => playerInventory.CountItems(name)).Count != 0) throw new InvalidOperationException("The complete table cost was not delivered.");
        }, current =>
        {
            // Confirm rollback authority before changing any live inventory.
            CheckedTransfer.Match(LiveCheckpoint(), current);
            // Shadows are rebuilt from live state so each restore can be projected before it is
            // applied.
            foreach (TransferEndpoint endpoint in endpoints) endpoint.Shadow = (Inventory)Call(shadow, snapshot.Invoke([endpoint.Live]))!;
            // Chests are restored first, then bags, and the player inventory last.
            foreach (TransferEndpoint endpoint in endpoints.Where(e => !ReferenceEquals(e, carried)).OrderBy(e => e.Source?.Bag is null ? 0 : 1).Concat([carried]))
            {
                CheckedTransfer.Match(LiveCheckpoint(), current);
                // The endpoint is projected back to its before state. A live restore happens only
                // if that projection changes the checkpoint.
                endpoint.Shadow = (Inventory)Call(shadow, endpoint.Before)!;
                Persist(endpoint);
                string[] final = Checkpoint();
                if (!current.SequenceEqual(final, StringComparer.Ordinal))
                {
                    Restore(endpoint.Live, endpoint.Before, player, lease);
                    endpoint.Source?.Bag?.Persist(Serialized(endpoint.Live));
                    CheckedTransfer.Match(LiveCheckpoint(), final);
                    current = final;
                }
            }
        }, () => { recoveryEndpoints = endpoints; foreach (TransferEndpoint endpoint in endpoints) Call(block, null, endpoint.Live); });
        reason = "";
        return true;
    }

    private readonly MethodInfo addAt, sameItem;
}

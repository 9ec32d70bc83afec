// Stand-in for the EpicLoot mod, written from the plug-in's calls: its inventory-provider API, the
// enchanting table with its features, the table UI, the upgrade table and the six action panels,
// and the costs of their actions. Every cost is paid in one material, Dust, whose amounts follow
// the arguments; it renders nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using EpicLoot;
using EpicLoot.CraftingV2;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLoot
{
    [BepInPlugin("randyknapp.mods.epicloot", "Epic Loot", "0.14.13")]
    public sealed class EpicLootPlugin : BaseUnityPlugin { }

    public enum ItemRarity { Magic, Rare, Epic, Legendary, Mythic }

    public static class API
    {
        private static readonly Dictionary<string, (Func<List<ItemDrop.ItemData>> Items, Func<string, int> Count)> providers = new();
        public static IReadOnlyCollection<string> InventoryProviders => providers.Keys;
        public static bool RegisterInventoryProvider(string id, Func<List<ItemDrop.ItemData>> items, Func<string, int> count, Action<ItemDrop.ItemData, int> removed, Action changed)
            => providers.TryAdd(id, (items, count));
        public static void UnregisterInventoryProvider(string id) => providers.Remove(id);
        // What the table offers: the player's own items, then every provider's.
        public static List<ItemDrop.ItemData> GetAllItems(Player player) => player.GetInventory().GetAllItems().Concat(providers.Values.SelectMany(p => p.Items())).ToList();
        public static int CountItems(Player player, string name) => player.GetInventory().CountItems(name) + providers.Values.Sum(p => p.Count(name));
    }
}

namespace EpicLoot.CraftingV2
{
    public static class EnchantingUIController
    {
        public const string Material = "Dust";
        private static List<EpicLoot_UnityLib.InventoryItemListElement> Cost(float amount)
            => amount <= 0 ? new() : new() { new(ObjectDB.CreateItem(Material, (int)Math.Ceiling(amount))) };
        // A chosen category costs twice a random ("Any") one.
        public static List<EpicLoot_UnityLib.InventoryItemListElement> GetIdentifyCostForCategory(string category, List<Tuple<ItemDrop.ItemData, int>> items, float reduction)
            => Cost(items.Sum(i => i.Item2) * (category == "Any" ? 1 : 2) * (1 - reduction));
        public static List<EpicLoot_UnityLib.InventoryItemListElement> GetEnchantCost(ItemDrop.ItemData item, ItemRarity rarity) => Cost(((int)rarity + 1) * 2 * item.m_quality);
        public static List<EpicLoot_UnityLib.InventoryItemListElement> GetAugmentCost(ItemDrop.ItemData item, int augmentIndex) => Cost((augmentIndex + 1) * item.m_quality);
        public static List<EpicLoot_UnityLib.InventoryItemListElement> GetDisenchantCost(ItemDrop.ItemData item) => Cost(item.m_quality);
        public static List<EpicLoot_UnityLib.InventoryItemListElement> GetRuneExtractCost(ItemDrop.ItemData item, ItemRarity rarity, float reduction) => Cost(((int)rarity + 1) * 2 * (1 - reduction));
        public static List<EpicLoot_UnityLib.InventoryItemListElement> GetRuneEtchCost(ItemDrop.ItemData item, ItemRarity rarity, float reduction) => Cost(((int)rarity + 1) * (1 - reduction));
    }
}

namespace EpicLoot_UnityLib
{
    public enum EnchantingFeature { Sacrifice, Identify, Enchant, Augment, Disenchant, Convert, Runes }

    public class EnchantingTable : MonoBehaviour
    {
        // Set by the host: a feature is locked at level 0, and each level's cost scales its rows.
        public sealed class Feature { public bool Available = true; public int Level = 1, MaxLevel = 5; public List<(string Prefab, int Amount)> Cost = new(); }
        public readonly Dictionary<EnchantingFeature, Feature> Features = Enum.GetValues<EnchantingFeature>().ToDictionary(f => f, _ => new Feature());
        public float m_useDistance = 3f;
        public bool IsFeatureAvailable(EnchantingFeature f) => Features[f].Available;
        public bool IsFeatureLocked(EnchantingFeature f) => Features[f].Level == 0;
        public bool IsFeatureUnlocked(EnchantingFeature f) => !IsFeatureLocked(f);
        public bool IsFeatureMaxLevel(EnchantingFeature f) => Features[f].Level >= Features[f].MaxLevel;
        public List<InventoryItemListElement> GetFeatureUnlockCost(EnchantingFeature f) => Rows(f, 1);
        public List<InventoryItemListElement> GetFeatureUpgradeCost(EnchantingFeature f) => Rows(f, Features[f].Level + 1);
        private List<InventoryItemListElement> Rows(EnchantingFeature f, int factor) => Features[f].Cost.Select(c => new InventoryItemListElement(ObjectDB.CreateItem(c.Prefab, c.Amount * factor))).ToList();
        // Each level gives 10 to the first value and 5 to the second.
        public Tuple<float, float> GetFeatureCurrentValue(EnchantingFeature f) => Tuple.Create(Features[f].Level * 10f, Features[f].Level * 5f);
        private bool InUseDistance(Humanoid human) => Vector3.Distance(human.transform.position, transform.position) <= m_useDistance;
    }

    public class EnchantingTableUI : MonoBehaviour
    {
        public static EnchantingTableUI instance;
        public EnchantingTable SourceTable;
        private bool shown;
        private void Awake() => instance = this;
        public static bool IsVisible() => instance && instance.shown;
        public void Show(EnchantingTable table) { SourceTable = table; shown = true; }
        public void Hide() => shown = false;
    }

    public interface IListElement { ItemDrop.ItemData GetItem(); }

    public class InventoryItemListElement(ItemDrop.ItemData item) : IListElement
    {
        public ItemDrop.ItemData Item { get; set; } = item;
        public ItemDrop.ItemData GetItem() => Item;
    }

    public class ConversionRecipeUnity : IListElement
    {
        public ItemDrop.ItemData Product;
        public List<InventoryItemListElement> Cost = new();
        public ItemDrop.ItemData GetItem() => Product;
    }

    public class MultiSelectItemList
    {
        private readonly List<IListElement> rows = new();
        private readonly List<Tuple<IListElement, int>> selected = new();
        internal Action Changed;
        public IReadOnlyList<IListElement> Rows => rows;
        public void SetRows(IEnumerable<IListElement> items) { rows.Clear(); rows.AddRange(items); selected.Clear(); }
        // The host's selection of a row with an amount, in the order chosen.
        public void Select(IListElement row, int amount) { selected.RemoveAll(s => s.Item1 == row); selected.Add(Tuple.Create(row, amount)); Changed?.Invoke(); }
        public List<Tuple<T, int>> GetSelectedItems<T>() => selected.Where(s => s.Item1 is T).Select(s => Tuple.Create((T)s.Item1, s.Item2)).ToList();
        public Tuple<T, int> GetSingleSelectedItem<T>() => GetSelectedItems<T>().FirstOrDefault();
    }

    public abstract class EnchantingTableUIPanelBase : MonoBehaviour
    {
        public MultiSelectItemList AvailableItems = new();
        protected bool _locked;
        public bool Cancelled;
        public int CostRefreshes;
        public List<(string Name, int Have, int Need)> ShownCost = new();
        protected abstract EnchantingFeature Feature { get; }
        protected abstract List<InventoryItemListElement> GetCost();
        protected internal static EnchantingTable Table => EnchantingTableUI.instance.SourceTable;
        protected static Inventory Carried => Player.m_localPlayer.GetInventory();
        protected virtual void Awake() => AvailableItems.Changed = OnSelectedItemsChanged;
        protected float Reduction => RuneUI.GetCostReduction(Table.GetFeatureCurrentValue(Feature).Item1);
        protected List<Tuple<ItemDrop.ItemData, int>> Selected => AvailableItems.GetSelectedItems<InventoryItemListElement>().Select(s => Tuple.Create(s.Item1.Item, s.Item2)).ToList();
        protected ItemDrop.ItemData Target => Selected.FirstOrDefault()?.Item1;
        protected virtual IEnumerable<IListElement> Rows() => API.GetAllItems(Player.m_localPlayer).Select(i => new InventoryItemListElement(i));
        public virtual void Refresh() { _locked = Table.IsFeatureLocked(Feature); AvailableItems.SetRows(Rows()); OnSelectedItemsChanged(); }
        public virtual void OnSelectedItemsChanged() { CostRefreshes++; ShownCost = Compare(GetCost()); }
        public abstract void DoMainAction();
        public void Cancel() => Cancelled = true;
        internal static List<(string, int, int)> Compare(List<InventoryItemListElement> cost)
            => cost.Select(r => (r.Item.m_shared.m_name, API.CountItems(Player.m_localPlayer, r.Item.m_shared.m_name), r.Item.m_stack)).ToList();
        // The table's own checks: every target is carried, and the whole cost comes from the
        // player's own inventory.
        protected bool Pay(params ItemDrop.ItemData[] targets)
        {
            if (targets.Any(t => t is null || !Carried.GetAllItems().Contains(t))) { Player.m_localPlayer.Message(MessageHud.MessageType.Center, "The selected item is not in your inventory."); return false; }
            return PayCost(GetCost());
        }
        internal static bool PayCost(List<InventoryItemListElement> cost)
        {
            if (cost.GroupBy(r => r.Item.m_shared.m_name).Any(g => Carried.CountItems(g.Key) < g.Sum(r => r.Item.m_stack))) { Player.m_localPlayer.Message(MessageHud.MessageType.Center, "You do not have the required materials."); return false; }
            foreach (InventoryItemListElement row in cost) Carried.RemoveItem(row.Item.m_shared.m_name, row.Item.m_stack);
            return true;
        }
    }

    public class UpgradeTableUI : MonoBehaviour
    {
        private int _selectedFeature;
        public bool Cancelled;
        public List<(string Name, int Have, int Need)> ShownCost = new();
        private EnchantingFeature Feature => (EnchantingFeature)_selectedFeature;
        private static EnchantingTable Table => EnchantingTableUIPanelBase.Table;
        private List<InventoryItemListElement> NextCost() => Table.IsFeatureLocked(Feature) ? Table.GetFeatureUnlockCost(Feature) : Table.GetFeatureUpgradeCost(Feature);
        public void SelectFeature(EnchantingFeature feature) { _selectedFeature = (int)feature; Refresh(); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Refresh() => ShownCost = EnchantingTableUIPanelBase.Compare(NextCost());
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoMainAction() { if (EnchantingTableUIPanelBase.PayCost(NextCost())) Table.Features[Feature].Level++; }
        public void Cancel() => Cancelled = true;
    }

    public class SacrificeUI : EnchantingTableUIPanelBase
    {
        public enum SacrificeMode { Sacrifice, Identify }
        public SacrificeMode _sacrificeMode;
        public Dropdown IdentifyStyle = new();
        private bool Identifying => _sacrificeMode == SacrificeMode.Identify;
        protected override EnchantingFeature Feature => Identifying ? EnchantingFeature.Identify : EnchantingFeature.Sacrifice;
        protected override List<InventoryItemListElement> GetCost()
            => Identifying && Target != null ? EnchantingUIController.GetIdentifyCostForCategory(IdentifyStyle.options[IdentifyStyle.value].text, Selected, Reduction) : new();
        public override void DoMainAction()
        {
            var chosen = Selected;
            if (!Pay(chosen.Select(s => s.Item1).ToArray())) return;
            foreach (var (item, amount) in chosen)
                if (Identifying) item.m_customData["identified"] = IdentifyStyle.options[IdentifyStyle.value].text;
                else Carried.RemoveItem(item, amount);
        }
    }

    public class EnchantUI : EnchantingTableUIPanelBase
    {
        public ItemRarity _rarity;
        protected override EnchantingFeature Feature => EnchantingFeature.Enchant;
        protected override List<InventoryItemListElement> GetCost() => Target is { } t ? EnchantingUIController.GetEnchantCost(t, _rarity) : new();
        public override void DoMainAction() { if (Target is var t && Pay(t)) t.m_customData["enchanted"] = _rarity.ToString(); }
    }

    public class AugmentUI : EnchantingTableUIPanelBase
    {
        public int _augmentIndex;
        protected override EnchantingFeature Feature => EnchantingFeature.Augment;
        protected override List<InventoryItemListElement> GetCost() => Target is { } t ? EnchantingUIController.GetAugmentCost(t, _augmentIndex) : new();
        public override void DoMainAction() { if (Target is var t && Pay(t)) t.m_customData["augmented"] = _augmentIndex.ToString(); }
    }

    public class DisenchantUI : EnchantingTableUIPanelBase
    {
        protected override EnchantingFeature Feature => EnchantingFeature.Disenchant;
        protected override List<InventoryItemListElement> GetCost() => Target is { } t ? EnchantingUIController.GetDisenchantCost(t) : new();
        public override void DoMainAction() { if (Target is var t && Pay(t)) t.m_customData["disenchanted"] = "1"; }
    }

    public class ConvertUI : EnchantingTableUIPanelBase
    {
        public List<ConversionRecipeUnity> Recipes = new();
        protected override EnchantingFeature Feature => EnchantingFeature.Convert;
        protected override IEnumerable<IListElement> Rows() => Recipes;
        protected override List<InventoryItemListElement> GetCost() => GetConversionCost(AvailableItems.GetSelectedItems<ConversionRecipeUnity>());
        public static List<InventoryItemListElement> GetConversionCost(List<Tuple<ConversionRecipeUnity, int>> recipes)
            => recipes.SelectMany(r => r.Item1.Cost.Select(c => new InventoryItemListElement(ObjectDB.CreateItem(c.Item.m_dropPrefab.name, c.Item.m_stack * r.Item2)))).ToList();
        public override void DoMainAction()
        {
            var chosen = AvailableItems.GetSelectedItems<ConversionRecipeUnity>();
            if (!Pay()) return;
            foreach (var (recipe, amount) in chosen) { ItemDrop.ItemData product = recipe.Product.Clone(); product.m_stack *= amount; Carried.AddItem(product); }
        }
    }

    public class RuneUI : EnchantingTableUIPanelBase
    {
        public enum RuneAction { Extract, Etch }
        public const string Rune = "Rune";
        public RuneAction _runeAction;
        public ItemRarity _selectedRarity;
        public MultiSelectItemList AvailableRunes = new();
        private ItemDrop.ItemData _selectedItem, _selectedOverrideRune;
        protected override EnchantingFeature Feature => EnchantingFeature.Runes;
        protected override void Awake() { base.Awake(); AvailableRunes.Changed = OnSelectedItemsChanged; }
        // Each level of the feature takes a hundredth off, at most nine tenths.
        public static float GetCostReduction(float value) => Math.Clamp(value / 100f, 0f, 0.9f);
        public override void Refresh() { AvailableRunes.SetRows(API.GetAllItems(Player.m_localPlayer).Where(i => i.m_dropPrefab && i.m_dropPrefab.name == Rune).Select(i => new InventoryItemListElement(i))); base.Refresh(); }
        public override void OnSelectedItemsChanged()
        {
            _selectedItem = Target;
            _selectedOverrideRune = AvailableRunes.GetSingleSelectedItem<InventoryItemListElement>()?.Item1.Item;
            base.OnSelectedItemsChanged();
        }
        protected override List<InventoryItemListElement> GetCost()
            => _selectedItem is null ? new() : _runeAction == RuneAction.Etch ? EnchantingUIController.GetRuneEtchCost(_selectedItem, _selectedRarity, Reduction) : EnchantingUIController.GetRuneExtractCost(_selectedItem, _selectedRarity, Reduction);
        public override void DoMainAction()
        {
            if (_runeAction == RuneAction.Extract) { if (Pay(_selectedItem)) Carried.AddItem(ObjectDB.CreateItem(Rune, 1)); }
            else if (Pay(_selectedItem, _selectedOverrideRune)) { _selectedItem.m_customData["etched"] = _selectedRarity.ToString(); Carried.RemoveItem(_selectedOverrideRune, 1); }
        }
    }
}

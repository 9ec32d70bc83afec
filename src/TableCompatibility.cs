/*
 * Reads and drives the private state of the enchanting table's UI panels through reflection, so
 * that what a panel has selected and what it will charge can be captured and later repointed. The
 * constructor looks up every field and static cost method once and throws if any is missing.
 * Create reads the active panel's selected rows and chooses a cost method by panel type. It
 * returns a Plan, or null if the table's feature is unavailable or locked. Remap then swaps the
 * Plan's row items for other item instances, and RefreshCosts asks a live panel to recompute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Solrerix.RunicEnchantingCompatibility;

/// <summary>
/// Pairs a selected item with the amount chosen for it.
/// </summary>
sealed class Selection(ItemDrop.ItemData item, int amount) { internal readonly ItemDrop.ItemData Item = item; internal readonly int Amount = amount; }
sealed class TableActions
{
    /// <summary>
    /// Reaches private and static members as well as public ones.
    /// </summary>
    const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    readonly FieldInfo sacrificeMode, rarity, augmentIndex, runeMode, runeRarity, runeItem;
    readonly FieldInfo overrideRune, locked; readonly MethodInfo costReduction;
    /// <summary>
    /// Static cost methods of the controller, keyed by their own names so that Get can invoke them
    /// by string.
    /// </summary>
    readonly Dictionary<string, MethodInfo> costs = new();
    /// <summary>
    /// Selections and Rows hold the same entries in the same order, each row's item paired with its
    /// amount.
    /// </summary>
    internal sealed class Plan { internal List<Selection> Selections; internal List<Cost> Costs;
        internal List<EpicLoot_UnityLib.InventoryItemListElement> Rows; }
    internal TableActions()
    {
        // Throws at once when a field is missing, so the object is never built half-bound.
        FieldInfo Field(Type type, string name) => type.GetField(name, All) ?? throw new MissingFieldException(type.FullName, name);
        Type controller = typeof(EpicLoot_UnityLib.SacrificeUI).Assembly.GetType(
            "EpicLoot.CraftingV2.EnchantingUIController", true)!;
        foreach (string method in new[]{ "GetIdentifyCostForCategory", "GetEnchantCost", "GetAugmentCost",
                                         "GetDisenchantCost", "GetRuneExtractCost", "GetRuneEtchCost" })
            costs.Add(method, controller.GetMethod(method, All) ?? throw new MissingMethodException(method));
        sacrificeMode = Field(typeof(EpicLoot_UnityLib.SacrificeUI), "_sacrificeMode");
        rarity = Field(typeof(EpicLoot_UnityLib.EnchantUI), "_rarity");
        augmentIndex = Field(typeof(EpicLoot_UnityLib.AugmentUI), "_augmentIndex");
        runeMode = Field(typeof(EpicLoot_UnityLib.RuneUI), "_runeAction");
        runeRarity = Field(typeof(EpicLoot_UnityLib.RuneUI), "_selectedRarity");
        runeItem = Field(typeof(EpicLoot_UnityLib.RuneUI), "_selectedItem");
        overrideRune = Field(typeof(EpicLoot_UnityLib.RuneUI), "_selectedOverrideRune");
        locked = Field(typeof(EpicLoot_UnityLib.EnchantingTableUIPanelBase), "_locked");
        costReduction = typeof(EpicLoot_UnityLib.RuneUI).GetMethod("GetCostReduction", All)
            ?? throw new MissingMethodException("Rune cost reduction");
    }
    internal Plan Create(EpicLoot_UnityLib.EnchantingTableUIPanelBase panel,
        EpicLoot_UnityLib.EnchantingTable table, RunicBridge bridge)
    {
        // The convert panel's list holds recipes, not items, so it yields no rows and its cost
        // comes from the recipe selection further down.
        var rows = panel is EpicLoot_UnityLib.ConvertUI ? [] : panel.AvailableItems.GetSelectedItems<EpicLoot_UnityLib.IListElement>();
        // Only the sacrifice panel may target several items. Every other panel allows at most one.
        if (!(panel is EpicLoot_UnityLib.SacrificeUI) && rows.Count > 1) throw new NotSupportedException("Unexpected multiple table targets.");
        // This check makes the cast below succeed for every row.
        if (rows.Any(x => x.Item1 is not EpicLoot_UnityLib.InventoryItemListElement)) throw new NotSupportedException("Unsupported table item row.");
        var elements = rows.Select(x => (EpicLoot_UnityLib.InventoryItemListElement)x.Item1).ToList();
        var selections = rows.Select(x => new Selection(x.Item1.GetItem(), x.Item2)).ToList();
        ItemDrop.ItemData? target = selections.FirstOrDefault()?.Item;
        var itemCost = new List<EpicLoot_UnityLib.InventoryItemListElement>();
        EpicLoot_UnityLib.EnchantingFeature feature;
        switch (panel)
        {
            case EpicLoot_UnityLib.SacrificeUI ui:
                // Compares the enum value's name, so a renamed mode would count as Sacrifice.
                bool identify = sacrificeMode.GetValue(ui).ToString() == "Identify";
                feature = identify ? EpicLoot_UnityLib.EnchantingFeature.Identify : EpicLoot_UnityLib.EnchantingFeature.Sacrifice;
                if (identify && target != null)
                    itemCost = Get("GetIdentifyCostForCategory", ui.IdentifyStyle.options[ui.IdentifyStyle.value].text,
                        selections.Select(s => Tuple.Create(s.Item, s.Amount)).ToList(), Reduction(feature));
                break;
            case EpicLoot_UnityLib.EnchantUI ui: feature = EpicLoot_UnityLib.EnchantingFeature.Enchant;
                if (target != null) itemCost = Get("GetEnchantCost", target, rarity.GetValue(ui));
                break;
            case EpicLoot_UnityLib.AugmentUI ui: feature = EpicLoot_UnityLib.EnchantingFeature.Augment;
                if (target != null) itemCost = Get("GetAugmentCost", target, augmentIndex.GetValue(ui));
                break;
            case EpicLoot_UnityLib.DisenchantUI: feature = EpicLoot_UnityLib.EnchantingFeature.Disenchant;
                if (target != null) itemCost = Get("GetDisenchantCost", target);
                break;
            case EpicLoot_UnityLib.ConvertUI ui: feature = EpicLoot_UnityLib.EnchantingFeature.Convert;
                itemCost = EpicLoot_UnityLib.ConvertUI.GetConversionCost(ui.AvailableItems
                    .GetSelectedItems<EpicLoot_UnityLib.ConversionRecipeUnity>());
                break;
            case EpicLoot_UnityLib.RuneUI ui: feature = EpicLoot_UnityLib.EnchantingFeature.Runes;
                bool etch = runeMode.GetValue(ui).ToString() == "Etch";
                if (target != null) itemCost = Get(etch ? "GetRuneEtchCost" : "GetRuneExtractCost",
                    target, runeRarity.GetValue(ui), Reduction(feature));
                // When etching, the chosen rune becomes an extra row with amount 1, so Remap also
                // repoints it.
                if (etch && ui.AvailableRunes.GetSingleSelectedItem<EpicLoot_UnityLib.InventoryItemListElement>() is var rune && rune != null)
                { elements.Add(rune.Item1); selections.Add(new Selection(rune.Item1.Item, 1)); }
                break;
            default: throw new NotSupportedException("Unsupported table panel.");
        }
        // A null return means the action can't run now, and callers must check for it before using
        // the plan.
        if (!table.IsFeatureAvailable(feature) || !table.IsFeatureUnlocked(feature)) return null!;
        // With the no-cost cheat the plan keeps its rows and selections but charges nothing.
        if (Player.m_localPlayer.NoCostCheat()) itemCost.Clear();
        return new Plan { Rows = elements, Selections = selections,
            Costs = Rules.Normalize(itemCost.Select(r => new Cost(r.Item?.m_shared?.m_name, bridge.Resource(r.Item), r.Item?.m_stack ?? 0))) };
        List<EpicLoot_UnityLib.InventoryItemListElement> Get(string method, params object[] args)
            => (List<EpicLoot_UnityLib.InventoryItemListElement>)costs[method].Invoke(null, args);
        // Feeds the first part of the table's current value for the feature into the rune panel's
        // reduction method.
        float Reduction(EpicLoot_UnityLib.EnchantingFeature value) => (float)costReduction.Invoke(null,
            [table.GetFeatureCurrentValue(value).Item1]);
    }
    /// <summary>
    /// Every plan row's item must be a key in map, or the dictionary indexer throws. The rune
    /// panel's own selected and override items change only when they are mapped.
    /// </summary>
    internal void Remap(EpicLoot_UnityLib.EnchantingTableUIPanelBase panel, Plan plan, Dictionary<ItemDrop.ItemData, ItemDrop.ItemData> map)
    {
        foreach (var row in plan.Rows) row.Item = map[row.Item];
        if (panel is EpicLoot_UnityLib.RuneUI)
            foreach (var field in new[] { runeItem, overrideRune })
                if (field.GetValue(panel) is ItemDrop.ItemData old && map.TryGetValue(old, out var item))
                    field.SetValue(panel, item);
    }
    internal void RefreshCosts(EpicLoot_UnityLib.EnchantingTableUIPanelBase panel)
    {
        // Unity's bool conversion is false for a destroyed panel. Locked or hidden panels are left
        // as they are.
        if (panel && panel.gameObject.activeInHierarchy && !(bool)locked.GetValue(panel))
            panel.GetType().GetMethod("OnSelectedItemsChanged", All)?.Invoke(panel, null);
    }
    /// <summary>
    /// The panel types that Create accepts. Any other type makes it throw.
    /// </summary>
    internal static readonly Type[] Panels = [typeof(EpicLoot_UnityLib.SacrificeUI), typeof(EpicLoot_UnityLib.EnchantUI),
        typeof(EpicLoot_UnityLib.AugmentUI), typeof(EpicLoot_UnityLib.DisenchantUI),
        typeof(EpicLoot_UnityLib.ConvertUI), typeof(EpicLoot_UnityLib.RuneUI)];
}

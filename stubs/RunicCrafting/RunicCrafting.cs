// Stand-in for the RunicCrafting mod, written from the plug-in's calls: its settings, and finding,
// checking and counting the chests near a player.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using RunicCrafting.Integration;
using UnityEngine;

namespace RunicCrafting
{
    [BepInPlugin("chazman.RunicCrafting", "RunicCrafting", "2.3.0")]
    public sealed class RunicCraftingPlugin : BaseUnityPlugin
    {
        private void Awake() { Configuration.Bind(Config); CraftingRuntime.IsInitialized = true; }
    }

    public static class Configuration
    {
        private static ConfigEntry<float> range;
        private static ConfigEntry<int> candidates, returned;
        public static ConfigEntry<bool> Enabled { get; private set; }
        public static ConfigEntry<bool> CraftFromContainers { get; private set; }
        public static ConfigEntry<bool> RequireWardAccess { get; private set; }
        public static float SafeRangeCap => Math.Clamp(range.Value, 1f, 50f);
        public static int SafeMaximumCandidates => Math.Clamp(candidates.Value, 1, 256);
        public static int SafeMaximumReturned => Math.Clamp(returned.Value, 1, 128);
        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("General", "Enabled", true, "Craft with items from nearby containers.");
            CraftFromContainers = config.Bind("General", "Craft from containers", true, "Use nearby containers as material sources.");
            RequireWardAccess = config.Bind("General", "Require ward access", true, "Skip containers inside wards that do not permit the player.");
            range = config.Bind("Search", "Range", 20f, "Search radius in metres.");
            candidates = config.Bind("Search", "Maximum candidates", 64, "Containers examined per search.");
            returned = config.Bind("Search", "Maximum returned", 32, "Containers used per search.");
        }
    }
}

namespace RunicCrafting.Integration
{
    public static class CraftingRuntime { public static bool IsInitialized { get; internal set; } }

    public static class PreviewRefreshRuntime { public static Inventory LoadingPreview; }

    public static class ContainerSpatialIndex
    {
        // The live containers within radius, nearest first.
        public static IReadOnlyList<Container> Query(Vector3 position, float radius, int max)
            => UnityEngine.Object.FindObjectsOfType<Container>().Select(c => (c, d: Vector3.Distance(c.transform.position, position))).Where(x => x.d <= radius).OrderBy(x => x.d).Take(max).Select(x => x.c).ToList();
    }

    public static class ContainerQueryRuntime
    {
        public static bool IsEligibleContainer(Container container, Player player, Vector3 position, float radius, object filter, bool writable)
            => container && player && ValheimReflection.GetView(container) is { } view && view && view.IsValid()
                && Vector3.Distance(container.transform.position, position) <= radius
                && (!Configuration.RequireWardAccess.Value || PrivateArea.CheckAccess(container.transform.position, 0f, false, true))
                && (!writable || !container.IsInUse());
    }

    public static class ValheimReflection
    {
        public static string ResourceId(ItemDrop.ItemData item) => item?.m_dropPrefab ? item.m_dropPrefab.name : null;
        public static ZNetView GetView(Container container) => container.GetComponent<ZNetView>();
        public static bool TryReadContainerInventory(Container container, out PreviewMaterialCounts counts)
        {
            counts = null;
            if (!container || GetView(container) is not { } view || !view || !view.IsValid()) return false;
            counts = new(container.GetInventory().GetAllItems().Where(i => ResourceId(i) != null).GroupBy(ResourceId).ToDictionary(g => g.Key, g => g.Sum(i => i.m_stack)));
            return true;
        }
    }

    public sealed class PreviewMaterialCounts(Dictionary<string, int> counts)
    {
        public int Count(string resource) => resource != null && counts.TryGetValue(resource, out int n) ? n : 0;
    }

    public static class CraftingInventoryPayloadComparison
    {
        public static bool MatchesLoaded(byte[] stored, byte[] resaved) => stored != null && resaved != null && stored.AsSpan().SequenceEqual(resaved);
    }
}

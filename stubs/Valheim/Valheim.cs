// Stand-in for the game: players, items, inventories that really stack, save and load, chests that
// store their contents in their network object, and wards. Just what the plug-in, the other
// stand-ins and the host call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Items are prefabs registered in ObjectDB and handed out as clones, so the shared data and the
/// prefab stay shared while the stack, grid position and custom data belong to each copy. Inventory
/// places items on a width-by-height grid and fills stacks that match by name, quality and world
/// level before it uses empty cells. It calls m_onChanged when an add, remove or load goes through.
/// Container hooks that callback to write its inventory, through ZPackage, into its ZDO, and skips
/// the write once the ZDO is invalidated. PrivateArea checks every live ward against the local
/// player, and Character prints messages to the console and keeps the last one.
/// </summary>
public struct Vector2i(int x, int y) { public int x = x, y = y; }

public static class Game { public static int m_worldLevel; }

public static class MessageHud { public enum MessageType { TopLeft = 1, Center = 2 } }

public class Character : MonoBehaviour
{
    public string m_lastMessage;
    public void Message(MessageHud.MessageType type, string msg) { Console.WriteLine($"[{type}] {msg}"); m_lastMessage = msg; }
}

public class Humanoid : Character
{
    protected readonly Inventory m_inventory = new("Inventory", null, 8, 4);
    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public bool m_owner = true, m_dead, m_teleporting, m_noCost;
    public bool IsOwner() => m_owner;
    public bool IsDead() => m_dead;
    public bool IsTeleporting() => m_teleporting;
    public bool NoCostCheat() => m_noCost;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        public class SharedData { public string m_name; public int m_maxStackSize = 1; public bool m_questItem; }
        public SharedData m_shared = new();
        public int m_stack = 1, m_quality = 1, m_worldLevel;
        public float m_durability = 100f;
        public bool m_equipped, m_pickedUp;
        public string m_crafterName = "";
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new();
        public GameObject m_dropPrefab;
        // The shared data and prefab stay shared; the custom data is the clone's own.
        public ItemData Clone() { var clone = (ItemData)MemberwiseClone(); clone.m_customData = new(m_customData); return clone; }
    }
}

public static class ObjectDB
{
    private static readonly Dictionary<string, GameObject> prefabs = new();
    public static GameObject Register(string prefab, string name, int maxStack)
    {
        var go = new GameObject(prefab);
        var data = go.AddComponent<ItemDrop>().m_itemData;
        data.m_shared = new() { m_name = name, m_maxStackSize = maxStack };
        data.m_dropPrefab = go;
        return prefabs[prefab] = go;
    }
    public static GameObject GetItemPrefab(string prefab) => prefabs.TryGetValue(prefab, out GameObject go) ? go : null;
    public static ItemDrop.ItemData CreateItem(string prefab, int stack)
    {
        ItemDrop.ItemData item = GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = stack;
        return item;
    }
}

public class Inventory(string name, Sprite background, int w, int h)
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();
    public Action m_onChanged;
    public string GetName() => name;
    public int GetWidth() => w;
    public int GetHeight() => h;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
    public void Changed() => m_onChanged?.Invoke();
    private static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b) => a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;
    private IEnumerable<Vector2i> EmptyCells() { for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) if (GetItemAt(x, y) is null) yield return new(x, y); }
    // Fills matching stacks up to the max stack, then empty cells row by row; all or nothing.
    public bool AddItem(ItemDrop.ItemData item)
    {
        int max = item.m_shared.m_maxStackSize, left = item.m_stack;
        var stacks = m_inventory.Where(i => i != item && Stacks(i, item) && i.m_stack < max).ToList();
        var cells = EmptyCells().ToList();
        if (stacks.Sum(i => (long)max - i.m_stack) + (long)cells.Count * max < left) return false;
        foreach (ItemDrop.ItemData stack in stacks) { int n = Math.Min(left, max - stack.m_stack); stack.m_stack += n; left -= n; }
        foreach (Vector2i cell in cells)
        {
            if (left <= 0) break;
            ItemDrop.ItemData part = left == item.m_stack && left <= max ? item : item.Clone();
            part.m_stack = Math.Min(left, max); part.m_gridPos = cell; left -= part.m_stack;
            m_inventory.Add(part);
        }
        Changed();
        return true;
    }
    // Adds a copy with amount to an empty cell, or amount onto the stack already there.
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (amount <= 0 || x < 0 || y < 0 || x >= w || y >= h) return false;
        ItemDrop.ItemData at = GetItemAt(x, y);
        if (at is null) { at = item.Clone(); at.m_stack = amount; at.m_gridPos = new(x, y); m_inventory.Add(at); }
        else if (Stacks(at, item) && at.m_stack + amount <= at.m_shared.m_maxStackSize) at.m_stack += amount;
        else return false;
        Changed();
        return true;
    }
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || amount <= 0 || amount > item.m_stack) return false;
        if ((item.m_stack -= amount) == 0) m_inventory.Remove(item);
        Changed();
        return true;
    }
    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int n = Math.Min(amount, item.m_stack);
            if ((item.m_stack -= n) == 0) m_inventory.Remove(item);
            if ((amount -= n) == 0) break;
        }
        Changed();
    }
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            pkg.Write(i.m_dropPrefab ? i.m_dropPrefab.name : ""); pkg.Write(i.m_stack); pkg.Write(i.m_durability);
            pkg.Write(i.m_gridPos.x); pkg.Write(i.m_gridPos.y); pkg.Write(i.m_equipped); pkg.Write(i.m_quality);
            pkg.Write(i.m_crafterName ?? ""); pkg.Write(i.m_worldLevel); pkg.Write(i.m_pickedUp);
            pkg.Write(i.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in i.m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        }
    }
    // Replaces the contents; items whose prefab is unknown are dropped, as the game does.
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            GameObject prefab = ObjectDB.GetItemPrefab(pkg.ReadString());
            ItemDrop.ItemData i = prefab ? prefab.GetComponent<ItemDrop>().m_itemData.Clone() : new();
            i.m_stack = pkg.ReadInt(); i.m_durability = pkg.ReadSingle();
            i.m_gridPos = new(pkg.ReadInt(), pkg.ReadInt()); i.m_equipped = pkg.ReadBool(); i.m_quality = pkg.ReadInt();
            i.m_crafterName = pkg.ReadString(); i.m_worldLevel = pkg.ReadInt(); i.m_pickedUp = pkg.ReadBool();
            for (int pairs = pkg.ReadInt(); pairs > 0; pairs--) i.m_customData[pkg.ReadString()] = pkg.ReadString();
            if (prefab) m_inventory.Add(i);
        }
        Changed();
    }
}

public class ZPackage
{
    private readonly MemoryStream stream = new();
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;
    public ZPackage() { writer = new(stream); reader = new(stream); }
    public ZPackage(byte[] data) : this() { stream.Write(data); stream.Position = 0; }
    public void Write(int v) => writer.Write(v);
    public void Write(float v) => writer.Write(v);
    public void Write(bool v) => writer.Write(v);
    public void Write(string v) => writer.Write(v);
    public int ReadInt() => reader.ReadInt32();
    public float ReadSingle() => reader.ReadSingle();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();
    public byte[] GetArray() { writer.Flush(); return stream.ToArray(); }
    public string GetBase64() => Convert.ToBase64String(GetArray());
}

public static class ZDOVars { public static readonly int s_items = 1; }

public class ZDO
{
    private readonly Dictionary<int, byte[]> bytes = new();
    private bool valid = true;
    public bool IsValid() => valid;
    // The host's way to lose the network object, as when its owner leaves.
    public void Invalidate() => valid = false;
    public void Set(int key, byte[] value) => bytes[key] = value;
    public byte[] GetByteArray(int key, byte[] defaultValue) => bytes.TryGetValue(key, out byte[] value) ? value : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    private readonly ZDO m_zdo = new();
    public bool IsValid() => m_zdo.IsValid();
    public ZDO GetZDO() => m_zdo;
}

public class Container : MonoBehaviour
{
    private ZNetView m_nview;
    private Inventory m_inventory;
    private bool m_inUse;
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>() ?? gameObject.AddComponent<ZNetView>();
        m_inventory = new Inventory("Chest", null, 8, 4);
        m_inventory.m_onChanged += Save;
    }
    // Every change is written to the network object, as the game syncs a chest.
    private void Save()
    {
        if (!m_nview.IsValid()) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
    }
    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) => m_inUse = inUse;
}

public class PrivateArea : MonoBehaviour
{
    public float m_radius = 32f;
    public readonly List<Player> m_permitted = new();
    // False when a ward that covers the point does not permit the local player.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
        => FindObjectsOfType<PrivateArea>().All(w => Vector3.Distance(w.transform.position, point) > w.m_radius + radius || w.m_permitted.Contains(Player.m_localPlayer));
}

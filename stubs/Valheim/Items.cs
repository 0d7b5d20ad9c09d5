// Stand-in for Valheim's items: ItemDrop (saves and loads its ItemData, custom data included, to its ZDO), Inventory
// (add, remove, count, save, load), Container (its inventory saved to its ZDO), ObjectDB, Recipe and status effects.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }

[Serializable] public class EffectList { public GameObject[] m_effectPrefabs = Array.Empty<GameObject>(); }

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket }
        [Serializable]
        public class SharedData
        {
            public string m_name = "", m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = Array.Empty<Sprite>();
            public int m_maxStackSize = 1, m_maxQuality = 1;
            public float m_weight = 1, m_movementModifier;
            public bool m_useDurability, m_autoStack = true;
            public StatusEffect m_equipStatusEffect;
            public PieceTable m_buildPieces;
        }
        public int m_stack = 1, m_quality = 1, m_variant;
        public bool m_equipped, m_cheated;
        public long m_crafterID;
        public string m_crafterName = "";
        public SharedData m_shared = new();
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new();
        public ItemData Clone() { var c = (ItemData)MemberwiseClone(); c.m_customData = new(m_customData); c.m_equipped = false; return c; }
    }

    public ItemData m_itemData = new();
    bool m_haveAutoStacked;
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab) { m_itemData.m_dropPrefab = prefab; m_itemData.m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared; }
        if (!m_nview || !m_nview.IsValid()) return;
        if (m_nview.GetZDO().Has("stack")) Load(); else SaveToZDO(m_itemData, m_nview.GetZDO());
    }
    void Start() => AutoStackItems();
    /// <summary>Merges nearby drops of the same kind into this one (found through physics, which here finds nothing).</summary>
    void AutoStackItems()
    {
        if (m_itemData.m_shared.m_maxStackSize <= 1 || m_haveAutoStacked) return;
        m_haveAutoStacked = true;
        foreach (Collider c in Physics.OverlapSphere(transform.position, 4f, LayerMask.GetMask("item")))
            if (c.attachedRigidbody && c.attachedRigidbody.GetComponent<ItemDrop>() is ItemDrop other && other != this && other.m_itemData.m_shared.m_name == m_itemData.m_shared.m_name
                && m_itemData.m_stack + other.m_itemData.m_stack <= m_itemData.m_shared.m_maxStackSize)
            { m_itemData.m_stack += other.m_itemData.m_stack; ZNetScene.instance.Destroy(other.gameObject); SaveToZDO(m_itemData, m_nview.GetZDO()); }
    }
    public void Load() { if (m_nview && m_nview.IsValid()) LoadFromZDO(m_itemData, m_nview.GetZDO()); }
    public static void SaveToZDO(ItemData item, ZDO zdo, int index = -1)
    {
        zdo.Set("stack", item.m_stack); zdo.Set("quality", item.m_quality); zdo.Set("variant", item.m_variant);
        zdo.Set("crafterID", item.m_crafterID); zdo.Set("crafterName", item.m_crafterName); zdo.Set("cheated", item.m_cheated);
        var data = new ZPackage();
        data.Write(item.m_customData.Count);
        foreach (var pair in item.m_customData) { data.Write(pair.Key); data.Write(pair.Value); }
        zdo.Set("customData", data.GetArray());
    }
    public static void LoadFromZDO(ItemData item, ZDO zdo)
    {
        item.m_stack = zdo.GetInt("stack", item.m_stack); item.m_quality = zdo.GetInt("quality", item.m_quality); item.m_variant = zdo.GetInt("variant");
        item.m_crafterID = zdo.GetLong("crafterID"); item.m_crafterName = zdo.GetString("crafterName"); item.m_cheated = zdo.GetBool("cheated");
        item.m_customData.Clear();
        if (zdo.GetByteArray("customData") is byte[] bytes)
        {
            var data = new ZPackage(bytes);
            for (int i = data.ReadInt(); i > 0; i--) item.m_customData[data.ReadString()] = data.ReadString();
        }
    }
    /// <summary>Called on every drop the world creates (mining, destruction, spawning).</summary>
    public static void OnCreateNew(ItemDrop item, bool cheated)
    {
        item.m_itemData.m_cheated |= cheated;
        if (item.m_nview && item.m_nview.IsValid()) SaveToZDO(item.m_itemData, item.m_nview.GetZDO());
    }
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        if (drop.m_nview && drop.m_nview.IsValid()) SaveToZDO(drop.m_itemData, drop.m_nview.GetZDO());
        return drop;
    }
}

public class Inventory
{
    /// <summary>
    /// Items here have no grid position. Room is free slots (width times height minus the item
    /// count) times the max stack size, plus the space left in matching stacks; for example, 8 by 4
    /// with 30 items and a max stack of 50 gives 100. Valheim's Inventory keeps each item at a cell
    /// of the grid.
    /// </summary>
    readonly List<ItemDrop.ItemData> m_inventory = new();
    readonly string m_name;
    readonly int m_width, m_height;
    public Action m_onChanged;
    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
    void Changed() => m_onChanged?.Invoke();
    static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b) => a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality &&
        a.m_customData.Count == b.m_customData.Count && !a.m_customData.Except(b.m_customData).Any();
    int Room(ItemDrop.ItemData item) =>
        m_inventory.Where(i => Stacks(i, item)).Sum(i => Math.Max(0, i.m_shared.m_maxStackSize - i.m_stack)) + (m_width * m_height - m_inventory.Count) * item.m_shared.m_maxStackSize;
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => Room(item) >= (stack < 0 ? item.m_stack : stack);
    public bool CanAddItem(GameObject prefab, int stack = -1) => CanAddItem(prefab.GetComponent<ItemDrop>().m_itemData, stack);
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (var slot in m_inventory.Where(i => Stacks(i, item)))
        {
            int moved = Math.Min(left, slot.m_shared.m_maxStackSize - slot.m_stack);
            if (moved > 0) { slot.m_stack += moved; left -= moved; }
        }
        while (left > 0)
        {
            var part = item.Clone(); part.m_stack = Math.Min(left, item.m_shared.m_maxStackSize); left -= part.m_stack;
            m_inventory.Add(part);
        }
        Changed();
        return true;
    }
    /// <summary>Adds a new stack of the named item, as the game does for crafting and buying.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp, bool cheated)
    {
        // pickedUp is ignored in this stub, and the new stack never merges with existing ones.
        // Valheim records pickedUp on the created item.
        var prefab = ObjectDB.instance.GetItemPrefab(name);
        if (!prefab || m_inventory.Count >= m_width * m_height) return null;
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab; item.m_stack = stack; item.m_quality = quality; item.m_variant = variant;
        item.m_crafterID = crafterID; item.m_crafterName = crafterName; item.m_cheated = cheated;
        m_inventory.Add(item);
        Changed();
        return item;
    }
    public void RemoveItem(string name, int amount)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name).ToArray())
        {
            int taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken; amount -= taken;
            if (item.m_stack <= 0) m_inventory.Remove(item);
            if (amount <= 0) break;
        }
        Changed();
    }
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }
    /// <summary>
    /// This writes only the prefab name, stack, quality, cheated flag and custom data, with no
    /// version. Valheim's inventory save also holds a version, grid position, durability, equipped
    /// state, variant and crafter, so the two formats cannot read each other.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : ""); pkg.Write(item.m_stack); pkg.Write(item.m_quality); pkg.Write(item.m_cheated);
            pkg.Write(item.m_customData.Count);
            foreach (var pair in item.m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        }
    }
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            string name = pkg.ReadString(); int stack = pkg.ReadInt(), quality = pkg.ReadInt(); bool cheated = pkg.ReadBool();
            var data = new Dictionary<string, string>();
            for (int c = pkg.ReadInt(); c > 0; c--) data[pkg.ReadString()] = pkg.ReadString();
            var prefab = ObjectDB.instance.GetItemPrefab(name);
            if (!prefab) continue;
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab; item.m_stack = stack; item.m_quality = quality; item.m_cheated = cheated; item.m_customData = data;
            m_inventory.Add(item);
        }
    }
}

public class Container : MonoBehaviour
{
    public int m_width = 5, m_height = 2;
    Inventory m_inventory;
    ZNetView m_nview;
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(name, null, m_width, m_height);
        if (m_nview && m_nview.IsValid() && m_nview.GetZDO().GetByteArray(ZDOVars.s_items) is byte[] bytes) m_inventory.Load(new ZPackage(bytes));
        m_inventory.m_onChanged = Save;
    }
    public Inventory GetInventory() => m_inventory;
    void Save()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        var pkg = new ZPackage(); m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1, m_minStationLevel = 1;
    public bool m_enabled = true;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();
    public List<StatusEffect> m_StatusEffects = new();
    void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i && i.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(i => i && i.name.GetStableHashCode() == hash);
    public StatusEffect GetStatusEffect(int hash) => m_StatusEffects.FirstOrDefault(s => s && s.NameHash() == hash);
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "", m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl, m_time;
    public int NameHash() => name.GetStableHashCode();
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual bool IsDone() => m_ttl > 0 && m_time > m_ttl;
    public void ResetTime() => m_time = 0;
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
}

/// <summary>
/// SE_Stats does not override ModifySpeed here, so m_speedModifier leaves the run speed unchanged.
/// In Valheim, SE_Stats applies it to the speed.
/// </summary>
public class SE_Stats : StatusEffect { public float m_speedModifier; }

public class SEMan
{
    readonly List<StatusEffect> m_statusEffects = new();
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public StatusEffect GetStatusEffect(int hash) => m_statusEffects.FirstOrDefault(s => s.NameHash() == hash);
    public bool HaveStatusEffect(int hash) => GetStatusEffect(hash);
    /// <summary>
    /// itemLevel and skillLevel are ignored by both AddStatusEffect overloads in this stub. Valheim
    /// passes them on to set the effect's level.
    /// </summary>
    public StatusEffect AddStatusEffect(int hash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0)
    {
        if (GetStatusEffect(hash) is StatusEffect existing) { if (resetTime) existing.ResetTime(); return existing; }
        var se = ObjectDB.instance.GetStatusEffect(hash);
        return se ? AddStatusEffect(se, resetTime) : null;
    }
    public StatusEffect AddStatusEffect(StatusEffect se, bool resetTime = false, int itemLevel = 0, float skillLevel = 0)
    {
        if (GetStatusEffect(se.NameHash()) is StatusEffect existing) { if (resetTime) existing.ResetTime(); return existing; }
        var copy = Object.Instantiate(se); copy.m_time = 0;
        m_statusEffects.Add(copy);
        return copy;
    }
    public bool RemoveStatusEffect(int hash) => m_statusEffects.RemoveAll(s => s.NameHash() == hash) > 0;
    internal void Update(float dt)
    {
        foreach (var se in m_statusEffects.ToArray()) se.UpdateStatusEffect(dt);
        m_statusEffects.RemoveAll(s => s.IsDone());
    }
    public void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
        foreach (var se in m_statusEffects) se.ModifySpeed(baseSpeed, ref speed, character, dir);
    }
}

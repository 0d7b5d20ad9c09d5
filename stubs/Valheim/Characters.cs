// Stand-in for Valheim's characters: Character (status effects, speed, position synced to its ZDO), Humanoid
// (inventory, pick up, drop, equipping written to its ZDO) and Player (the local player's actions: place, interact, emote).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Character : MonoBehaviour
{
    public float m_runSpeed = 7f, m_health = 100f;
    protected ZNetView m_nview;
    protected SEMan m_seman = new();
    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();
    protected virtual void Update()
    {
        m_seman.Update(Time.deltaTime);
        if (m_nview && m_nview.IsOwner()) { m_nview.GetZDO().SetPosition(transform.position); m_nview.GetZDO().SetRotation(transform.rotation); }
    }
    public SEMan GetSEMan() => m_seman;
    public bool IsDead() => m_health <= 0;
    /// <summary>Running speed after status effects.</summary>
    public float GetRunSpeed()
    {
        float speed = m_runSpeed;
        m_seman.ModifySpeed(m_runSpeed, ref speed, this, transform.forward);
        return speed;
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new("Inventory", null, 8, 4);
    ItemDrop.ItemData m_rightItem, m_leftItem, m_utilityItem, m_trinketItem;
    public Inventory GetInventory() => m_inventory;
    /// <summary>
    /// autoequip and autoPickupDelay are ignored in this stub. Valheim's Pickup uses autoequip to
    /// equip some picked-up items at once.
    /// </summary>
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        var drop = go ? go.GetComponent<ItemDrop>() : null;
        if (!drop) return false;
        drop.Load();
        if (!m_inventory.AddItem(drop.m_itemData.Clone())) return false;
        ZNetScene.instance.Destroy(go);
        return true;
    }
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount <= 0 || !inventory.GetAllItems().Contains(item)) return false;
        if (item.m_equipped) UnequipItem(item);
        ItemDrop.DropItem(item, amount, transform.position + transform.forward + Vector3.up * .5f, transform.rotation);
        inventory.RemoveItem(item, amount);
        return true;
    }
    ref ItemDrop.ItemData Slot(ItemDrop.ItemData.ItemType type)
    {
        switch (type)
        {
            case ItemDrop.ItemData.ItemType.Shield: return ref m_leftItem;
            case ItemDrop.ItemData.ItemType.Utility: return ref m_utilityItem;
            case ItemDrop.ItemData.ItemType.Trinket: return ref m_trinketItem;
            default: return ref m_rightItem;
        }
    }
    static bool Equipable(ItemDrop.ItemData item) => item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Shield or ItemDrop.ItemData.ItemType.Utility
        or ItemDrop.ItemData.ItemType.Trinket or ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeapon
        or ItemDrop.ItemData.ItemType.Tool or ItemDrop.ItemData.ItemType.Torch or ItemDrop.ItemData.ItemType.Bow;
    /// <summary>
    /// triggerEquipEffects is ignored here, so no equip effects play. Valheim creates the equip
    /// effects when it is true.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (!Equipable(item)) return false;
        ref var slot = ref Slot(item.m_shared.m_itemType);
        if (slot != null) UnequipItem(slot);
        slot = item; item.m_equipped = true;
        if (item.m_shared.m_equipStatusEffect) m_seman.AddStatusEffect(item.m_shared.m_equipStatusEffect);
        WriteEquipment();
        return true;
    }
    /// <summary>
    /// triggerEquipEffects is ignored here as well. Valheim uses it to decide whether unequip
    /// effects play.
    /// </summary>
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        ref var slot = ref Slot(item.m_shared.m_itemType);
        if (slot != item) return;
        slot = null; item.m_equipped = false;
        if (item.m_shared.m_equipStatusEffect) m_seman.RemoveStatusEffect(item.m_shared.m_equipStatusEffect.NameHash());
        WriteEquipment();
    }
    void WriteEquipment()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        static int Hash(ItemDrop.ItemData i) => i?.m_dropPrefab ? i.m_dropPrefab.name.GetStableHashCode() : 0;
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_rightItem, Hash(m_rightItem)); zdo.Set(ZDOVars.s_leftItem, Hash(m_leftItem));
        zdo.Set(ZDOVars.s_utilityItem, Hash(m_utilityItem)); zdo.Set(ZDOVars.s_trinketItem, Hash(m_trinketItem));
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new();
    public long m_playerID = 1;
    public string m_playerName = "Viking";
    public bool m_noPlacementCost;
    protected override void Awake() { base.Awake(); s_players.Add(this); }
    void OnDestroy() { s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }
    public static List<Player> GetAllPlayers() => s_players.Where(p => p).ToList();
    public static Player GetClosestPlayer(Vector3 point, float maxRange) =>
        GetAllPlayers().Where(p => Vector3.Distance(p.transform.position, point) <= maxRange).OrderBy(p => Vector3.Distance(p.transform.position, point)).FirstOrDefault();
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public bool NoCostCheat() => m_noPlacementCost;
    /// <summary>
    /// This is fixed to false in this stub. Valheim's InIntro reports whether the intro is running.
    /// </summary>
    public bool InIntro() => false;
    /// <summary>
    /// The eye point here is a fixed 1.6 units above the transform. Valheim takes it from the
    /// character's eye transform.
    /// </summary>
    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;
    public void StartEmote(string emote)
    {
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_emoteID, zdo.GetInt(ZDOVars.s_emoteID) + 1);
        zdo.Set(ZDOVars.s_emote, emote);
    }
    public bool Interact(GameObject go, bool hold, bool alt) => go.GetComponentInParent<Interactable>() is Interactable i && i.Interact(this, hold, alt);
    public bool HaveRequirements(Piece.Requirement[] resources) => NoCostCheat() || resources.All(r => m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);
    public void ConsumeResources(Piece.Requirement[] resources)
    {
        if (!NoCostCheat()) foreach (var r in resources) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
    }
    /// <summary>Builds a piece from the hammer's table, paying its requirements.</summary>
    public GameObject PlacePiece(GameObject piece, Vector3 position, Quaternion rotation)
    {
        var resources = piece.GetComponent<Piece>().m_resources;
        if (!HaveRequirements(resources)) return null;
        ConsumeResources(resources);
        return Instantiate(piece, position, rotation);
    }
}

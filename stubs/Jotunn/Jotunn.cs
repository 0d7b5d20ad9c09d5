// Stand-in for Jotunn: PrefabManager (prefabs kept under an inactive container, registered into ZNetScene), ItemManager
// (items into ObjectDB and ZNetScene, a Recipe when a crafting station is named, status effects into ObjectDB),
// PieceManager (pieces into the named piece table, requirements resolved), the entity and config types, and RenderManager
// (a blank sprite: nothing is rendered).
using System;
using System.Linq;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn
{
    [BepInPlugin("com.jotunn.jotunn", "Jotunn", "2.26.0")]
    public class Main : BaseUnityPlugin { }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are dropped, so no version check is made when a client connects, as
        /// Jotunn does.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness strictness) { }
    }
}

namespace Jotunn.Configs
{
    public class ConfigurationManagerAttributes { public bool? IsAdminOnly; }
    public class RequirementConfig
    {
        public string Item; public int Amount, AmountPerLevel; public bool Recover;
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false) { Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover; }
        internal Piece.Requirement Resolve() => new() { m_resItem = ObjectDB.instance.GetItemPrefab(Item).GetComponent<ItemDrop>(), m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover };
    }
    public class ItemConfig
    {
        public string Name, Description, CraftingStation;
        public int MinStationLevel = 1, Amount = 1;
        public RequirementConfig[] Requirements = Array.Empty<RequirementConfig>();
    }
    public class PieceConfig
    {
        public string Name, Description, PieceTable, Category;
        public RequirementConfig[] Requirements = Array.Empty<RequirementConfig>();
    }
}

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        public GameObject Prefab { get; }
        /// <summary>
        /// fixReference is ignored: no mock references are swapped for vanilla objects, which
        /// Jotunn does when it is true.
        /// </summary>
        public CustomPrefab(GameObject prefab, bool fixReference) { Prefab = prefab; }
    }
    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference = false) { StatusEffect = statusEffect; }
    }
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        internal ItemConfig Config { get; }
        public CustomItem(string name, string basePrefabName)
        {
            ItemPrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, Managers.PrefabManager.Instance.GetPrefab(basePrefabName));
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
        }
        public CustomItem(string name, string basePrefabName, ItemConfig config) : this(name, basePrefabName)
        {
            Config = config;
            if (config.Name != null) ItemDrop.m_itemData.m_shared.m_name = config.Name;
            if (config.Description != null) ItemDrop.m_itemData.m_shared.m_description = config.Description;
        }
    }
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        internal PieceConfig Config { get; }
        public CustomPiece(GameObject prefab, bool fixReference, PieceConfig config)
        {
            PiecePrefab = prefab; Config = config;
            Piece = prefab.GetComponent<Piece>() ?? prefab.AddComponent<Piece>();
            if (config.Name != null) Piece.m_name = config.Name;
            if (config.Description != null) Piece.m_description = config.Description;
            if (config.Category != null) Piece.m_category = Enum.Parse<Piece.PieceCategory>(config.Category);
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new();
        public static event Action OnVanillaPrefabsAvailable;
        internal static void VanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
        static GameObject container;
        internal static Transform Container
        {
            get { if (!container) { container = new GameObject("JotunnPrefabs"); container.SetActive(false); } return container.transform; }
        }
        public void AddPrefab(CustomPrefab prefab)
        {
            prefab.Prefab.transform.SetParent(Container, false);
            if (!ZNetScene.instance.m_prefabs.Contains(prefab.Prefab)) ZNetScene.instance.m_prefabs.Add(prefab.Prefab);
        }
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            var clone = Object.Instantiate(baseObject, Container, false);
            clone.name = name;
            return clone;
        }
        public GameObject GetPrefab(string name)
        {
            var found = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            if (!found && ObjectDB.instance) found = ObjectDB.instance.GetItemPrefab(name);
            return found ? found : Container.Cast<Transform>().FirstOrDefault(t => t.name == name)?.gameObject;
        }
    }
    public class ItemManager
    {
        public static ItemManager Instance { get; } = new();
        /// <summary>
        /// Registers into ObjectDB and ZNetScene at once, so ObjectDB.instance and
        /// ZNetScene.instance must already exist; Jotunn queues the item and registers it when
        /// ObjectDB loads.
        /// </summary>
        public void AddItem(CustomItem item)
        {
            PrefabManager.Instance.AddPrefab(new CustomPrefab(item.ItemPrefab, false));
            ObjectDB.instance.m_items.Add(item.ItemPrefab);
            if (string.IsNullOrEmpty(item.Config?.CraftingStation)) return;
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + item.ItemPrefab.name;
            recipe.m_item = item.ItemDrop; recipe.m_amount = item.Config.Amount; recipe.m_minStationLevel = item.Config.MinStationLevel;
            recipe.m_resources = item.Config.Requirements.Select(r => r.Resolve()).ToArray();
            ObjectDB.instance.m_recipes.Add(recipe);
        }
        public void AddStatusEffect(CustomStatusEffect effect) => ObjectDB.instance.m_StatusEffects.Add(effect.StatusEffect);
    }
    public class PieceManager
    {
        public static PieceManager Instance { get; } = new();
        /// <summary>
        /// Acts at once like AddItem, so ObjectDB.instance must exist, and an unknown piece table
        /// throws.
        /// </summary>
        public void AddPiece(CustomPiece piece)
        {
            var table = ObjectDB.instance.m_items.Select(i => i.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces)
                .FirstOrDefault(t => t && (t.name == piece.Config.PieceTable || t.name == "_" + piece.Config.PieceTable + "PieceTable"));
            if (!table) throw new InvalidOperationException("No piece table " + piece.Config.PieceTable);
            piece.Piece.m_resources = piece.Config.Requirements.Select(r => r.Resolve()).ToArray();
            table.m_pieces.Add(piece.PiecePrefab);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(piece.PiecePrefab, false));
        }
    }
    public class RenderManager
    {
        public static RenderManager Instance { get; } = new();
        /// <summary>
        /// Returns a blank 64 by 64 sprite and ignores target and rotation, where Jotunn renders
        /// the object into the sprite.
        /// </summary>
        public Sprite Render(GameObject target, Quaternion rotation) => Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), new Vector2(.5f, .5f));
    }
}

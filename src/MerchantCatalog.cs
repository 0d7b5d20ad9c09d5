/*
 * Sorts item prefab names into gear, seeds, hides, meat, wood, ores and refined metals, using
 * naming rules and fixed lists. From those classes it derives stock, required counts, unlock keys
 * and prices. RegisterSeeds must run with an ObjectDB first; until then Seeds and Stock are empty,
 * so IsSeed and Tracked return false. Resource maps ore and scrap to their metal, so an ore shares
 * its metal's unlock key and price.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace TravelingMerchant;

public static class MerchantEconomy
{
    private static readonly string[] Metals =
        { "Copper", "Tin", "Bronze", "Iron", "Silver", "BlackMetal", "Flametal", "FlametalNew" };
    /// <summary>
    /// Maps ore and scrap names to the metal they yield; these keys also count as ore in IsOre.
    /// </summary>
    private static readonly Dictionary<string, string> ores = new()
    {
        { "CopperOre", "Copper" }, { "CopperScrap", "Copper" }, { "TinOre", "Tin" },
        { "IronScrap", "Iron" }, { "SilverOre", "Silver" }, { "BlackMetalScrap", "BlackMetal" },
        { "FlametalOre", "Flametal" }, { "FlametalOreNew", "FlametalNew" }
    };
    /// <summary>
    /// The name of the global unlock key is this prefix followed by the resource name from
    /// Resource.
    /// </summary>
    public const string UnlockPrefix = "tm.harvest.unlocked.";
    public const string CountPrefix = "tm.harvest.count.";

    public static bool IsTailwind(string name) => name is "TailwindBelt" or "TailwindCharm";
    public static bool IsGear(string name) => name is "TravelingMerchantStaff" or "TailwindBelt" or "BeltStrength";
    public static string[] Seeds { get; private set; } = Array.Empty<string>();
    public static string[] Stock { get; private set; } = Array.Empty<string>();
    public static bool IsSeed(string name) => Array.IndexOf(Seeds, name) >= 0;
    /// <summary>
    /// Besides the two named items, matches on name suffix ignoring case, e.g. "DeerHide",
    /// "WolfPelt".
    /// </summary>
    public static bool IsHide(string n) => n == "LeatherScraps" || n == "SealSkin" ||
        n.EndsWith("Hide", StringComparison.OrdinalIgnoreCase) ||
        n.EndsWith("Pelt", StringComparison.OrdinalIgnoreCase) ||
        n.EndsWith("Leather", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so NeckTail and FishRaw count as meat outright, while
    /// "CookedDeerMeat" and "RottenMeat" are excluded.
    /// </summary>
    public static bool IsMeat(string n) => n.EndsWith("Meat", StringComparison.OrdinalIgnoreCase) &&
        !n.StartsWith("Cooked", StringComparison.OrdinalIgnoreCase) &&
        !n.StartsWith("Rotten", StringComparison.OrdinalIgnoreCase) || n == "NeckTail" || n == "FishRaw";
    public static bool WoodBundle(string n) => n.EndsWith("Wood", StringComparison.OrdinalIgnoreCase) ||
        n.EndsWith("Log", StringComparison.OrdinalIgnoreCase) ||
        n.EndsWith("Bark", StringComparison.OrdinalIgnoreCase);
    public static bool IsRefinedMetal(string n) => Array.IndexOf(Metals, n) >= 0;
    /// <summary>
    /// True for names in the ore map (including scrap), any name ending in "Ore", and Obsidian.
    /// </summary>
    public static bool IsOre(string n) => ores.ContainsKey(n) ||
        n.EndsWith("Ore", StringComparison.OrdinalIgnoreCase) || n == "Obsidian";

    /// <summary>
    /// Seeds must be filled before Stock, because the Stock filter calls IsSeed.
    /// </summary>
    internal static void RegisterSeeds(ObjectDB db)
    {
        var prefabs = db.m_items.Where(p => p && p.GetComponent<ItemDrop>()).ToArray();
        Seeds = prefabs.Select(p => p.name)
            .Where(n => n.EndsWith("Seed", StringComparison.OrdinalIgnoreCase) ||
                n.EndsWith("Seeds", StringComparison.OrdinalIgnoreCase) ||
                n.EndsWith("Cone", StringComparison.OrdinalIgnoreCase) || n == "Acorn" ||
                n == "Barley" || n == "Flax").Distinct()
            .OrderBy(n => n, StringComparer.Ordinal).ToArray();
        // Tools, typeless items and items without icons are never stocked. Seeds and gear are kept
        // whatever their type; anything else must be a Material in one of the named classes.
        Stock = prefabs.Where(p => {
                var shared = p.GetComponent<ItemDrop>().m_itemData.m_shared;
                if (shared.m_itemType == ItemDrop.ItemData.ItemType.Tool ||
                    shared.m_itemType == ItemDrop.ItemData.ItemType.None ||
                    shared.m_icons == null || shared.m_icons.Length == 0) return false;
                if (IsSeed(p.name) || IsGear(p.name)) return true;
                return shared.m_itemType == ItemDrop.ItemData.ItemType.Material &&
                    (IsHide(p.name) || IsMeat(p.name) || WoodBundle(p.name) || IsOre(p.name) || IsRefinedMetal(p.name));
            })
            .Select(p => p.name).Distinct()
            .OrderBy(n => n, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Names not in the ore map come back unchanged, e.g. "TinOre" gives "Tin" and "Wood" gives
    /// "Wood".
    /// </summary>
    public static string Resource(string source) => ores.TryGetValue(source, out var resource) ? resource : source;
    public static int Required(string resource) => IsSeed(resource) ? Plugin.RequiredSeeds.Value :
        IsHide(resource) ? Plugin.RequiredHides.Value : Plugin.Required.Value;
    /// <summary>
    /// Gear is never tracked, even when it is in Stock.
    /// </summary>
    public static bool Tracked(string source) => !IsGear(source) && Array.IndexOf(Stock, source) >= 0;
    /// <summary>
    /// Scrap counts as ore but does not need mining.
    /// </summary>
    public static bool NeedsMining(string source) => IsOre(source) && source != "BlackMetalScrap" && source != "CopperScrap";
    /// <summary>
    /// Gear gets an empty key; ore is keyed by its metal, e.g. "CopperScrap" gives
    /// "tm.harvest.unlocked.Copper".
    /// </summary>
    public static string Key(string resource) => IsGear(resource) ? string.Empty : UnlockPrefix + Resource(resource);
    /// <summary>
    /// Gear is always unlocked; anything else is locked while no ZoneSystem exists.
    /// </summary>
    public static bool Unlocked(string resource) => IsGear(resource) || ZoneSystem.instance &&
        ZoneSystem.instance.GetGlobalKey(Key(resource));
    /// <summary>
    /// Covers the same special meats and hides that Price lists before its switch, plus all gear
    /// and wood.
    /// </summary>
    public static bool FixedPrice(string resource) => IsGear(resource) || WoodBundle(resource) ||
        IsMeat(resource) && (resource.IndexOf("Bonemaw", StringComparison.OrdinalIgnoreCase) >= 0 ||
            resource is "SerpentMeat" or "AsksvinMeat" or "ChickenMeat" or "HareMeat" ||
            resource is "LoxMeat" or "MooseMeat" or "VoltureMeat" or "VultureMeat" or "WolfMeat") ||
        IsHide(resource) && (resource.StartsWith("Asksvin", StringComparison.OrdinalIgnoreCase) ||
            resource.StartsWith("Moose", StringComparison.OrdinalIgnoreCase) ||
            resource.StartsWith("Bear", StringComparison.OrdinalIgnoreCase) ||
            resource.StartsWith("Seal", StringComparison.OrdinalIgnoreCase) ||
            resource.StartsWith("Scale", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Checks run in order after mapping ore to metal. For example "IronScrap" becomes "Iron" and
    /// costs 30 once Silver is unlocked, else 50. "BearHide" hits the prefix rule for 80, while
    /// "LoxPelt" falls through to the switch for 100.
    /// </summary>
    public static int Price(string resource)
    {
        resource = Resource(resource);
        if (resource == "BeltStrength") return 950;
        if (IsGear(resource)) return 1000;
        if (IsSeed(resource)) return 5;
        if (IsMeat(resource))
        {
            if (resource.IndexOf("Bonemaw", StringComparison.OrdinalIgnoreCase) >= 0 || resource == "SerpentMeat") return 50;
            if (resource is "AsksvinMeat" or "ChickenMeat" or "HareMeat" or "LoxMeat" or
                "MooseMeat" or "VoltureMeat" or "VultureMeat") return 20;
            if (resource == "WolfMeat") return 15;
        }
        if (IsHide(resource) && (resource.StartsWith("Asksvin", StringComparison.OrdinalIgnoreCase) ||
            resource.StartsWith("Moose", StringComparison.OrdinalIgnoreCase) ||
            resource.StartsWith("Bear", StringComparison.OrdinalIgnoreCase) ||
            resource.StartsWith("Seal", StringComparison.OrdinalIgnoreCase) ||
            resource.StartsWith("Scale", StringComparison.OrdinalIgnoreCase))) return 80;
        // The default gives 10 for other meat, 5 for other wood and 50 for anything else, e.g.
        // "BlackMetal".
        return resource switch
        {
            "LeatherScraps" => 10, "DeerHide" => 15, "Copper" or "Tin" => 20, "Bronze" => 30,
            "Iron" => Unlocked("Silver") ? 30 : 50, "Silver" => Unlocked("BlackMetal") ? 30 : 50,
            "Obsidian" => 10, "FineWood" or "RoundLog" or "Wood" => 2,
            "YggdrasilWood" or "ElderBark" or "Blackwood" => 5, "TrollHide" => 70,
            "WolfPelt" => 80, "LoxPelt" => 100, _ => IsMeat(resource) ? 10 : WoodBundle(resource) ? 5 : 50
        };
    }
}

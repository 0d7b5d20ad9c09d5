// Stand-in for Valheim's Trader, StoreGui (its own panel: list root, buy button, coin text; a row per item with a "name"
// text), InventoryGui crafting, and Game with the stand-in's own boot of the scene, the vanilla prefabs and the local player.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Boot assembles the scene in a fixed order: singletons and the hidden shelf first, then the
/// material items, then the pieces and rocks, which look those items up by name in ObjectDB, then
/// the local player, and last the Jotunn callback. StoreGui builds its own panel in Awake and
/// rebuilds every row on Show and after each purchase. A purchase checks the coins and the
/// inventory room, adds the item, removes the price in coins and then tells the trader. Crafting
/// consumes the recipe's resources, then either raises the upgrade item's quality by one or adds
/// the crafted amount.
/// </summary>
public class Trader : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1, m_price = 100;
        public string m_requiredGlobalKey = "", m_name = "", m_tooltip = "", m_buyKey = "", m_incrementKey = "";
        public EffectList m_buyPlayerEffects = new();
    }
    public string m_name = "Haldor";
    public float m_greetRange = 5f;
    public List<TradeItem> m_items = new();
    public List<string> m_randomTalk = new() { "Hello" }, m_randomStartTrade = new() { "Let's trade" }, m_randomBuy = new() { "A fine choice" }, m_randomSell = new() { "Thank you" };
    float m_randomTalkTimer;
    void Update()
    {
        m_randomTalkTimer += Time.deltaTime;
        if (m_randomTalkTimer < 10f || !Player.GetClosestPlayer(transform.position, m_greetRange)) return;
        m_randomTalkTimer = 0;
        Say(m_randomTalk, "Talk");
    }
    /// <summary>
    /// The trigger argument is ignored here, whereas the game's trader passes it to its animator.
    /// </summary>
    void Say(List<string> texts, string trigger)
    {
        if (texts.Count > 0 && Chat.instance) Chat.instance.AddInworldText(gameObject, GetInstanceID(), transform.position + Vector3.up * 2f, Talker.Type.Normal, new UserInfo { Name = m_name }, texts[UnityEngine.Random.Range(0, texts.Count)]);
    }
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        StoreGui.instance.Show(this);
        Say(m_randomStartTrade, "Talk");
        return false;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $raven_interact");
    public string GetHoverName() => m_name;
    public List<TradeItem> GetAvailableItems() =>
        m_items.Where(i => string.IsNullOrEmpty(i.m_requiredGlobalKey) || ZoneSystem.instance.GetGlobalKey(i.m_requiredGlobalKey)).ToList();
    public void OnBought(TradeItem item) => Say(m_randomBuy, "Buy");
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public GameObject m_rootPanel;
    public RectTransform m_listRoot;
    public Button m_buyButton;
    public TMP_Text m_coinText;
    Trader m_trader;
    Trader.TradeItem m_selectedItem;
    readonly List<GameObject> m_itemList = new();
    static GameObject Part(string name, Transform parent, params Type[] types)
    {
        var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(types).ToArray());
        go.transform.SetParent(parent, false);
        return go;
    }
    void Awake()
    {
        instance = this;
        m_rootPanel = Part("Store", transform, typeof(Image));
        m_listRoot = (RectTransform)Part("ListRoot", m_rootPanel.transform).transform;
        m_buyButton = Part("BuyButton", m_rootPanel.transform, typeof(Button)).GetComponent<Button>();
        Part("Text", m_buyButton.transform, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>().text = "Buy";
        m_buyButton.onClick.AddListener(OnBuyItem);
        m_coinText = Part("Coins", m_rootPanel.transform, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        m_rootPanel.SetActive(false);
    }
    public static bool IsVisible() => instance && instance.m_rootPanel.activeSelf;
    public void Show(Trader trader) { m_trader = trader; m_rootPanel.SetActive(true); FillList(); }
    public void Hide() { m_trader = null; m_rootPanel.SetActive(false); }
    int Coins() => Player.m_localPlayer ? Player.m_localPlayer.GetInventory().CountItems("$item_coins") : 0;
    public void FillList()
    {
        m_coinText.text = Coins().ToString();
        foreach (var row in m_itemList) DestroyImmediate(row);
        m_itemList.Clear();
        var items = m_trader ? m_trader.GetAvailableItems() : new List<Trader.TradeItem>();
        for (int i = 0; i < items.Count; i++)
        {
            var row = Part("ItemElement", m_listRoot, typeof(Button));
            var label = Part("name", row.transform, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
            label.text = Localization.instance.Localize(items[i].m_prefab.m_itemData.m_shared.m_name);
            label.color = CanAfford(items[i]) ? Color.white : Color.grey;
            Part("price", row.transform, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>().text = items[i].m_price.ToString();
            int index = i;
            row.GetComponent<Button>().onClick.AddListener(() => SelectItem(index, false));
            m_itemList.Add(row);
        }
        // Keeps the previous selection if it is still offered; otherwise it falls back to the
        // first row, or to null when the list is empty.
        SelectItem(m_selectedItem != null && items.Contains(m_selectedItem) ? items.IndexOf(m_selectedItem) : 0, false);
    }
    public void SelectItem(int index, bool center)
    {
        var items = m_trader ? m_trader.GetAvailableItems() : new List<Trader.TradeItem>();
        m_selectedItem = index >= 0 && index < items.Count ? items[index] : null;
        m_buyButton.interactable = m_selectedItem != null && CanAfford(m_selectedItem);
    }
    void OnBuyItem() => BuySelectedItem();
    void BuySelectedItem()
    {
        if (m_selectedItem == null || !m_trader || !CanAfford(m_selectedItem)) return;
        // Reaching this point assumes a local player exists, because CanAfford treats a missing
        // player as zero coins.
        var inventory = Player.m_localPlayer.GetInventory();
        if (!inventory.CanAddItem(m_selectedItem.m_prefab.gameObject, m_selectedItem.m_stack)) return;
        if (inventory.AddItem(m_selectedItem.m_prefab.name, m_selectedItem.m_stack, m_selectedItem.m_prefab.m_itemData.m_quality, 0, 0, "", false, false) == null) return;
        inventory.RemoveItem("$item_coins", m_selectedItem.m_price);
        m_trader.OnBought(m_selectedItem);
        FillList();
    }
    bool CanAfford(Trader.TradeItem item) => Coins() >= item.m_price;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    Recipe m_craftRecipe;
    ItemDrop.ItemData m_craftUpgradeItem;
    void Awake() => instance = this;
    /// <summary>Picks a recipe (and an item to upgrade, if any) and presses craft.</summary>
    public void Craft(Recipe recipe, ItemDrop.ItemData upgrade = null)
    {
        m_craftRecipe = recipe; m_craftUpgradeItem = upgrade;
        DoCrafting(Player.m_localPlayer);
    }
    public void DoCrafting(Player player)
    {
        if (!m_craftRecipe || !player.HaveRequirements(m_craftRecipe.m_resources)) return;
        player.ConsumeResources(m_craftRecipe.m_resources);
        // An upgrade only bumps the quality in place, so no new item is added.
        if (m_craftUpgradeItem != null) { m_craftUpgradeItem.m_quality++; return; }
        player.GetInventory().AddItem(m_craftRecipe.m_item.name, m_craftRecipe.m_amount, 1, 0, player.GetPlayerID(), player.GetPlayerName(), false, false);
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    static bool m_paused;
    void Awake() => instance = this;
    public static bool IsPaused() => m_paused;
    public static void Pause() => m_paused = true;
    public static void Unpause() => m_paused = false;

    static Transform shelf;
    static Sprite Icon() => Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), new Vector2(.5f, .5f));
    static GameObject Prefab(string name, params Type[] components)
    {
        var go = new GameObject(name);
        go.transform.SetParent(shelf, false);
        foreach (Type type in components.Prepend(typeof(ZNetView))) go.AddComponent(type);
        var model = GameObject.CreatePrimitive(PrimitiveType.Cube);
        model.name = "model"; model.transform.SetParent(go.transform, false);
        return go;
    }
    static GameObject Item(string name, ItemDrop.ItemData.ItemType type, int stack = 50)
    {
        var go = Prefab(name, typeof(ItemDrop), typeof(Rigidbody));
        var data = go.GetComponent<ItemDrop>().m_itemData;
        data.m_dropPrefab = go;
        data.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_" + name.ToLowerInvariant(), m_itemType = type, m_icons = new[] { Icon() }, m_maxStackSize = stack };
        ObjectDB.instance.m_items.Add(go);
        ZNetScene.instance.m_prefabs.Add(go);
        return go;
    }
    static T Rock<T>(string name, string ore) where T : Component
    {
        var go = Prefab(name, typeof(T));
        ZNetScene.instance.m_prefabs.Add(go);
        var table = new DropTable();
        table.m_drops.Add(new DropTable.DropData { m_item = ObjectDB.instance.GetItemPrefab(ore), m_stackMin = 3, m_stackMax = 3 });
        typeof(T).GetFields().First(f => f.FieldType == typeof(DropTable)).SetValue(go.GetComponent<T>(), table);
        return go.GetComponent<T>();
    }
    /// <summary>The stand-in's game start: scene singletons, the vanilla prefabs, the local player; then Jotunn's
    /// OnVanillaPrefabsAvailable fires as it does when the game's ZNetScene and ObjectDB are ready.</summary>
    public static Player Boot()
    {
        ZDOMan.instance = new ZDOMan();
        ZRoutedRpc.instance = new ZRoutedRpc();
        Localization.instance = new Localization();
        var main = new GameObject("_GameMain", typeof(ZNet), typeof(ZNetScene), typeof(ObjectDB), typeof(ZoneSystem), typeof(EnvMan), typeof(Pathfinding),
            typeof(Game), typeof(Chat), typeof(MusicMan), typeof(AudioMan), typeof(InventoryGui));
        new GameObject("StoreGui", typeof(StoreGui));
        shelf = new GameObject("VanillaPrefabs").transform;
        shelf.gameObject.SetActive(false);
        var M = ItemDrop.ItemData.ItemType.Material;
        Item("Coins", M, 999);
        foreach (string name in new[] { "Wood", "FineWood", "RoundLog", "Resin", "CopperOre", "TinOre", "IronScrap", "SilverOre", "Obsidian", "Copper", "Tin", "Bronze", "Iron", "Silver",
            "DeerHide", "TrollHide", "LeatherScraps", "WolfPelt", "RawMeat", "DeerMeat", "NeckTail", "CarrotSeeds", "TurnipSeeds", "BeechSeeds", "Acorn" })
            Item(name, M);
        Item("Tankard", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1);
        Item("ShieldWood", ItemDrop.ItemData.ItemType.Shield, 1);
        Item("BeltStrength", ItemDrop.ItemData.ItemType.Utility, 1);
        Item("Wishbone", ItemDrop.ItemData.ItemType.Utility, 1);
        var hammer = Item("Hammer", ItemDrop.ItemData.ItemType.Tool, 1).GetComponent<ItemDrop>().m_itemData.m_shared;
        hammer.m_buildPieces = ScriptableObject.CreateInstance<PieceTable>();
        hammer.m_buildPieces.name = "_HammerPieceTable";
        var sign = Prefab("sign", typeof(Piece), typeof(Sign), typeof(MeshFilter), typeof(MeshRenderer), typeof(BoxCollider));
        sign.GetComponent<MeshFilter>().sharedMesh = sign.transform.Find("model").GetComponent<MeshFilter>().sharedMesh;
        sign.GetComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null) { name = "wood", mainTexture = new Texture2D(8, 8) };
        var text = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
        text.transform.SetParent(sign.transform, false);
        var chest = Prefab("piece_chest_wood", typeof(Piece), typeof(Container));
        chest.GetComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 10 } };
        hammer.m_buildPieces.m_pieces.AddRange(new[] { sign, chest });
        ZNetScene.instance.m_prefabs.AddRange(new[] { sign, chest });
        Rock<MineRock5>("rock4_copper", "CopperOre");
        Rock<MineRock>("MineRock_Obsidian", "Obsidian");
        Rock<Destructible>("MineRock_Tin", "TinOre");
        var player = Prefab("Player", typeof(Player));
        ZNetScene.instance.m_prefabs.Add(player);
        Player.m_localPlayer = Instantiate(player, Vector3.zero, Quaternion.identity).GetComponent<Player>();
        Jotunn.Managers.PrefabManager.VanillaPrefabsAvailable();
        return Player.m_localPlayer;
    }
}

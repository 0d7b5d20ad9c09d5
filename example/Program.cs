// The start: what Valheim and BepInEx do for this plug-in, and no more. BepInEx's chainloader loads Jotunn and the
// plug-in (its config under <game folder>/BepInEx/config), the stand-in game boots (scene singletons, vanilla prefabs,
// the local player) and fires OnVanillaPrefabsAvailable, and frames run.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using TravelingMerchant;
using UnityEngine;

// The game folder comes from the first argument, otherwise from a "game" folder beside the
// executable.
string game = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "game");
Chainloader.Initialize(game);
Chainloader.Load(typeof(Jotunn.Main), typeof(Plugin));
Player player = Game.Boot();
Engine.Run(2f);

Console.WriteLine("Loaded: " + string.Join(", ", Chainloader.PluginInfos.Values.Select(p => p.Metadata.Name + " " + p.Metadata.Version)));
Console.WriteLine("Config: " + Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Id + ".cfg"));
foreach (string name in new[] { Plugin.Merchant, Plugin.Record, MerchantStaff.Name, BeetleSign.Name, "TailwindBelt", "TailwindCharm" })
{
    GameObject prefab = ZNetScene.instance.GetPrefab(name);
    // Prints "no" when the scene has no prefab of that name.
    Console.WriteLine($"Registered {name}: " + (prefab ? string.Join(", ", prefab.GetComponents<Component>().Select(c => c.GetType().Name)) : "no"));
}
Console.WriteLine("Hammer pieces: " + string.Join(", ", ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Select(p => p.name)));

// Inviting Beedle: the player builds a beetle sign in front of them, and he walks in and sits down.
var inventory = player.GetInventory();
player.Give("Wood", 10);
player.Give("Resin", 2);
GameObject signPiece = ZNetScene.instance.GetPrefab(BeetleSign.Name);
player.PlacePiece(signPiece, player.transform.position + player.transform.forward * 6f, Quaternion.identity);
MerchantBody beedle = null;
// Runs up to 120 seconds and stops once a MerchantBody exists and reports SeatedIdle. The
// assignment inside the predicate keeps the last body found, so beedle can be set even when he
// never sat.
bool seated = Engine.Run(120f, () => (beedle = UnityEngine.Object.FindFirstObjectByType<MerchantBody>()) && beedle.CurrentMotion == "SeatedIdle");
ZDO visit = beedle ? beedle.VisitData : null;
Console.WriteLine(seated ? "Beedle is seated" : "Beedle did not sit down");
if (visit != null)
    Console.WriteLine($"Route: {MerchantNavigation.Length(Server.ReadPath(visit)):F1} m; seat {visit.GetVec3("tm.seat", Vector3.zero)}");
foreach (string line in Chat.instance.m_chatBuffer) Console.WriteLine("Chat: " + line);
foreach (var text in Chat.instance.m_worldTexts) Console.WriteLine($"Shout over {text.m_position}: {text.m_text}");

// Trading: the player steps up to Beedle, opens his shop and buys the Wanderer's staff.
if (seated)
{
    // One metre in front of Beedle, along the direction he faces.
    player.transform.position = beedle.transform.position + beedle.transform.forward;
    player.Give("Coins", 1200);
    Engine.Step();
    player.Interact(beedle.gameObject, false, false);
    Engine.Run(1f);
    var rows = StoreGui.instance.m_listRoot.Cast<Transform>().ToList();
    Console.WriteLine("Shop: " + string.Join(", ", rows.Select(r => r.Find("name").GetComponent<TMPro.TMP_Text>().text)));
    int before = inventory.CountItems("$item_coins");
    // First throws if no row is named "Wanderer's staff". Pressing the row selects it before the
    // buy button is pressed.
    rows.First(r => r.Find("name").GetComponent<TMPro.TMP_Text>().text == "Wanderer's staff").GetComponent<UnityEngine.UI.Button>().Press();
    StoreGui.instance.m_buyButton.Press();
    Console.WriteLine($"Coins before {before}, after {inventory.CountItems("$item_coins")}; bought the staff: {inventory.GetAllItems().Any(i => i.m_dropPrefab.name == MerchantStaff.Name)}");
}

static class Hands
{
    /// <summary>
    /// The stack size is set on the object returned by Clone, not on the prefab's own m_itemData.
    /// </summary>
    internal static void Give(this Player player, string item, int amount)
    {
        var data = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.Clone();
        data.m_stack = amount;
        player.GetInventory().AddItem(data);
    }
}

// The start: what Valheim and BepInEx do for this plug-in, and no more. BepInEx's chainloader loads Jotunn and the
// plug-in (its config under <game folder>/BepInEx/config), the stand-in game boots (scene singletons, vanilla prefabs,
// the local player) and fires OnVanillaPrefabsAvailable, and frames run.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using TravelingMerchant;
using UnityEngine;

string game = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "game");
Chainloader.Initialize(game);
Chainloader.Load(typeof(Jotunn.Main), typeof(Plugin));
Player player = Game.Boot();
Engine.Run(2f);

Console.WriteLine("Loaded: " + string.Join(", ", Chainloader.PluginInfos.Values.Select(p => p.Metadata.Name + " " + p.Metadata.Version)));
Console.WriteLine("Config: " + Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Id + ".cfg"));
foreach (string name in new[] { Plugin.Merchant, Plugin.Record, MerchantStaff.Name, "BeedleBeetleSign", "TailwindBelt", "TailwindCharm" })
{
    GameObject prefab = ZNetScene.instance.GetPrefab(name);
    Console.WriteLine($"Registered {name}: " + (prefab ? string.Join(", ", prefab.GetComponents<Component>().Select(c => c.GetType().Name)) : "no"));
}
Console.WriteLine("Hammer pieces: " + string.Join(", ", ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Select(p => p.name)));

// Inviting Beedle: the player builds a beetle sign in front of them, and he walks in and sits down.
var inventory = player.GetInventory();
inventory.AddItem("Wood", 10, 1, 0, 0, "", false, false);
inventory.AddItem("Resin", 2, 1, 0, 0, "", false, false);
GameObject signPiece = ZNetScene.instance.GetPrefab("BeedleBeetleSign");
player.PlacePiece(signPiece, player.transform.position + player.transform.forward * 6f, Quaternion.identity);
MerchantBody beedle = null;
bool seated = Engine.Run(120f, () => (beedle = UnityEngine.Object.FindFirstObjectByType<MerchantBody>()) && beedle.CurrentMotion == "SeatedIdle");
ZDO visit = beedle ? beedle.VisitData : null;
Console.WriteLine(seated ? "Beedle is seated" : "Beedle did not sit down");
if (visit != null)
    Console.WriteLine($"Route: {MerchantNavigation.Length(Server.ReadPath(visit)):F1} m; seat {visit.GetVec3("tm.seat", Vector3.zero)}");
foreach (string line in Chat.instance.m_chatBuffer) Console.WriteLine("Chat: " + line);
foreach (var text in Chat.instance.m_worldTexts) Console.WriteLine($"Shout over {text.m_position}: {text.m_text}");

/*
 * Marks item drops spawned during rock mining by keeping a per-thread nesting depth that is raised
 * while mining calls or rock destruction run. Any drop created new while the depth is above zero
 * and not cheated gets a "tm.mined" flag.
 */
using System;using System.Collections.Generic;using HarmonyLib;using UnityEngine;
namespace TravelingMerchant{
[HarmonyPatch]static class MiningProvenance{[ThreadStatic]internal static int Depth;static IEnumerable<System.Reflection.MethodBase> TargetMethods(){yield return AccessTools.Method(typeof(MineRock5),"DamageArea");yield return AccessTools.Method(typeof(MineRock),"RPC_Hit");}
static void Prefix(out int __state){__state=Depth;Depth++;}
/// <summary>
/// Restoring the saved depth instead of decrementing keeps the counter correct even when the
/// patched method throws.
/// </summary>
static Exception Finalizer(Exception __exception,int __state){Depth=__state;return __exception;}}
[HarmonyPatch(typeof(ItemDrop),nameof(ItemDrop.OnCreateNew),typeof(ItemDrop),typeof(bool))]static class MarkMinedDrop{
/// <summary>
/// Writing the item data back to the ZDO is what lets the flag persist beyond the local ItemDrop
/// object.
/// </summary>
static void Postfix(ItemDrop item,bool cheated){if(MiningProvenance.Depth==0||cheated||!item)return;item.m_itemData.m_customData["tm.mined"]="1";var view=item.GetComponent<ZNetView>();if(view&&view.IsValid())ItemDrop.SaveToZDO(item.m_itemData,view.GetZDO(),-1);}}
/// <summary>
/// Only destructibles named "MineRock_…" or ones that spawn a MineRock5 when destroyed raise the
/// depth.
/// </summary>
[HarmonyPatch(typeof(Destructible),"Destroy")]static class MarkSimpleMine{static void Prefix(Destructible __instance,out int __state){__state=MiningProvenance.Depth;if(__instance.name.StartsWith("MineRock_",StringComparison.Ordinal)||__instance.m_spawnWhenDestroyed&&__instance.m_spawnWhenDestroyed.GetComponent<MineRock5>())MiningProvenance.Depth++;}static Exception Finalizer(Exception __exception,int __state){MiningProvenance.Depth=__state;return __exception;}}
}

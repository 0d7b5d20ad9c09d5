using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace TravelingMerchant.WindGear
{
    /// <summary>Fallback helpers used only when Sailing Progression is absent.</summary>
    public static class TailwindItems
    {
        public const string Id="selbedor.sailingprogression",Belt="TailwindBelt",Charm="TailwindCharm",ActiveKey="selbedor.tailwindgear.equipped",Favor="NjordsFavor";
        static StatusEffect favor;
        static bool ownsItems,craftable;
        public static void Initialize(bool allowCrafting=true){ownsItems=true;craftable=allowCrafting;PrefabManager.OnVanillaPrefabsAvailable+=Register;}
        static void Register()
        {
            Add(Belt,"BeltStrength","Njord's Belt",ItemDrop.ItemData.ItemType.Utility);
            Add(Charm,"Wishbone","Njord's Charm",ItemDrop.ItemData.ItemType.Trinket);
            PrefabManager.OnVanillaPrefabsAvailable-=Register;
        }
        static void Add(string name,string source,string label,ItemDrop.ItemData.ItemType slot)
        {
            var item=new CustomItem(name,source,new ItemConfig{Name=label,Description="Equip to gain Njord's Favor: steady tailwind while steering a boat. Belt and charm provide the same effect and do not stack.",CraftingStation=craftable?"piece_workbench":null,MinStationLevel=1,Amount=1,Requirements=craftable?new[]{new RequirementConfig("SerpentScale",5,0,true),new RequirementConfig("TrophySerpent",1,0,true),new RequirementConfig("Bronze",name==Charm?10:5,0,true),new RequirementConfig("LeatherScraps",name==Charm?5:10,0,true)}:null});
            var shared=item.ItemDrop.m_itemData.m_shared;shared.m_itemType=slot;shared.m_equipStatusEffect=null;shared.m_maxStackSize=1;shared.m_maxQuality=1;shared.m_useDurability=false;
            TailwindVisuals.Apply(item.ItemPrefab,name==Charm);
            if(!favor)
            {
                favor=ScriptableObject.CreateInstance<StatusEffect>();favor.name=Favor;favor.m_name="Njord's Favor";favor.m_tooltip="Steady tailwind while steering a boat.";favor.m_icon=shared.m_icons[0];
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(favor,false));
            }
            shared.m_equipStatusEffect=favor;
            ItemManager.Instance.AddItem(item);
        }
        public static bool Equipped(Player player)
        {
            return player.GetInventory().GetAllItems().Any(i=>i.m_equipped&&i.m_dropPrefab&&(i.m_dropPrefab.name==Belt||i.m_dropPrefab.name==Charm));
        }
        public static void Update()
        {
            var player=Player.m_localPlayer;if(!player)return;
            var z=player.GetComponent<ZNetView>();
            if(!z||!z.IsValid()||!z.IsOwner())return;
            bool value=Equipped(player);
            if(z.GetZDO().GetBool(ActiveKey)!=value)z.GetZDO().Set(ActiveKey,value);
        }
        static readonly AccessTools.FieldRef<Ship,List<Player>> Aboard=AccessTools.FieldRefAccess<Ship,List<Player>>("m_players");
        public static Player Captain(Ship ship)
        {
            if(!ship||!ship.m_shipControlls)return null;
            long user=ship.m_shipControlls.GetUser();if(user==0)return null;
            return Aboard(ship).FirstOrDefault(p=>p&&!p.IsDead()&&p.GetPlayerID()==user);
        }
        public static bool Active(Ship ship)
        {
            var p=Captain(ship);if(!p)return false;
            if(p==Player.m_localPlayer)return Equipped(p);
            var z=p.GetComponent<ZNetView>();return z&&z.IsValid()&&z.GetZDO().GetBool(ActiveKey);
        }
        [HarmonyPatch]static class BoatWind
        {
            [HarmonyPrepare] static bool Prepare()=>ownsItems;
            static IEnumerable<MethodBase> TargetMethods(){foreach(string m in new[]{"GetSailForce","GetWindAngleFactor","UpdateSail","GetWindAngle"})yield return AccessTools.Method(typeof(Ship),m);}
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var direction=AccessTools.Method(typeof(EnvMan),"GetWindDir");var intensity=AccessTools.Method(typeof(EnvMan),"GetWindIntensity");
                foreach(var instruction in instructions)
                {
                    bool wind=instruction.Calls(direction),windIntensity=instruction.Calls(intensity);
                    if(wind||windIntensity)
                    {
                        var ship=new CodeInstruction(OpCodes.Ldarg_0);ship.labels.AddRange(instruction.labels);instruction.labels.Clear();ship.blocks.AddRange(instruction.blocks);instruction.blocks.Clear();
                        yield return ship;instruction.opcode=OpCodes.Call;
                        instruction.operand=AccessTools.Method(typeof(TailwindItems),wind?nameof(Direction):nameof(Intensity));
                    }
                    yield return instruction;
                }
            }
        }
        public static Vector3 Direction(EnvMan env,Ship ship)
        {
            if(!Active(ship))return env.GetWindDir();
            return Vector3.ProjectOnPlane(ship.transform.forward,Vector3.up).normalized;
        }
        public static float Intensity(EnvMan env,Ship ship)
        {
            if(!Active(ship))return env.GetWindIntensity();
            return 1f;
        }
        public static void Shutdown()=>PrefabManager.OnVanillaPrefabsAvailable-=Register;
    }
}

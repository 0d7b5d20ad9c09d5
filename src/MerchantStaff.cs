/*
 * Registers a shield-slot staff item cloned from ShieldWood whose equip effect adds 5% speed. The
 * effect is applied to the local player when any living player within 16 m, including that player,
 * has the staff in the networked left-item slot. On clients, Register swaps the visuals for a
 * bundled model, copies its materials, renders an icon and strips trail and LOD components; on all
 * builds the colliders become one pickup box. MerchantStaffAura.Update must be called regularly
 * and MerchantStaffPose keeps the held model upright.
 */
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace TravelingMerchant;

public static class MerchantStaff
{
    public const string Name = "TravelingMerchantStaff";
    public const string Stride = "TravelingMerchantStride";
    public const float AuraRadius = 16f;

    internal static void Register()
    {
        CustomItem item = new(Name, "ShieldWood");
        GameObject prefab = item.ItemPrefab;
        ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = "Wanderer's staff";
        shared.m_description = "Hold this weathered staff in your shield hand to give yourself and nearby companions +5% movement speed within 16 metres. Does not stack.";
        shared.m_weight = 1.5f;
        shared.m_maxQuality = 1;
        shared.m_maxStackSize = 1;
        // No movement modifier; the speed change comes only from the status effect.
        shared.m_movementModifier = 0;
        shared.m_useDurability = false;

        SE_MerchantStride stride = ScriptableObject.CreateInstance<SE_MerchantStride>();
        stride.name = Stride;
        stride.m_name = "Wanderer's stride";
        stride.m_speedModifier = 0.05f;
        // The 1.5 s lifetime outlasts the 0.25 s aura poll, so the effect stays while in range and
        // ends soon after leaving it.
        stride.m_ttl = 1.5f;
        shared.m_equipStatusEffect = stride;

        if (!Plugin.Dedicated)
        {
            // The inherited visual is removed at once so the new attach child created below is the
            // only one.
            Transform attach = prefab.transform.Find("attach");
            if (attach)
            {
                attach.gameObject.SetActive(false);
                Object.DestroyImmediate(attach.gameObject);
            }
            GameObject root = new("attach");
            root.transform.SetParent(prefab.transform, false);
            GameObject model = Object.Instantiate(Plugin.Assets.LoadAsset<GameObject>("Assets/Built/Staff.prefab"), root.transform, false);
            model.name = "MerchantStaffModel";
            model.transform.localRotation = Quaternion.Euler(90, 0, 0);
            model.AddComponent<MerchantStaffPose>();
            // Offset by StaffGrip along local z so the hand holds the model at its grip point.
            model.transform.localPosition = new(0, 0, -MerchantMotion.StaffGrip);
            Shader shader = Shader.Find("Custom/Creature") ?? Shader.Find("Standard");
            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>())
                renderer.sharedMaterials = renderer.sharedMaterials.Select(material =>
                {
                    // Materials are copied before changing the shader so the bundled asset's
                    // materials stay unchanged.
                    Material copy = new(material);
                    if (shader)
                        copy.shader = shader;
                    return copy;
                }).ToArray();
            foreach (MeleeWeaponTrail trail in prefab.GetComponentsInChildren<MeleeWeaponTrail>(true))
                Object.DestroyImmediate(trail);
            foreach (LODGroup group in prefab.GetComponents<LODGroup>())
                Object.DestroyImmediate(group);
            // One rendered icon serves both the item and the status effect.
            Sprite icon = RenderManager.Instance.Render(model, Quaternion.Euler(0, 35, -28));
            if (icon)
            {
                shared.m_icons = [icon];
                stride.m_icon = icon;
            }
        }

        // Replacing every collider with one thin 1.85 m box gives a pickup collider even on
        // dedicated servers, where no model is added.
        foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
            Object.DestroyImmediate(collider);
        BoxCollider pickup = prefab.AddComponent<BoxCollider>();
        pickup.center = new(0, 0, -0.195f);
        pickup.size = new(0.12f, 0.12f, 1.85f);

        ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(stride));
        ItemManager.Instance.AddItem(item);
    }
}

internal static class MerchantStaffAura
{
    static float next;
    internal static void Update()
    {
        // Runs only on clients with a local player, at most four times per second.
        if (Plugin.Dedicated || !Player.m_localPlayer || Time.time < next)
            return;
        next = Time.time + 0.25f;
        Player player = Player.m_localPlayer;
        if (player.IsDead())
            return;
        if (Object.FindObjectsByType<Player>(FindObjectsSortMode.None).Any(other =>
        {
            if (other.IsDead() || Vector3.Distance(other.transform.position, player.transform.position) > MerchantStaff.AuraRadius)
                return false;
            ZNetView view = other.GetComponent<ZNetView>();
            // Compares the left-item hash stored in the player's ZDO with the staff name's stable
            // hash.
            return view && view.IsValid() && view.GetZDO().GetInt(ZDOVars.s_leftItem, 0) == MerchantStaff.Name.GetStableHashCode();
        }))
            player.GetSEMan().AddStatusEffect(MerchantStaff.Stride.GetStableHashCode(), true);
    }
}

public sealed class SE_MerchantStride : SE_Stats
{
    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 direction)
    {
        // Scales whatever speed is current by 1.05, a 5% increase.
        speed *= 1.05f;
    }
}

/// <summary>
/// Order 200 runs this LateUpdate after scripts at the default order, so its pose is applied after
/// theirs.
/// </summary>
[DefaultExecutionOrder(200)]
public sealed class MerchantStaffPose : MonoBehaviour
{
    void LateUpdate()
    {
        Player player = GetComponentInParent<Player>();
        if (!player)
            return;
        Vector3 forward = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up);
        // Falls back to a direction from the player's right axis, then to world forward, when the
        // flattened forward vanishes.
        if (forward.sqrMagnitude < 0.0001f)
            forward = Vector3.Cross(player.transform.right, Vector3.up);
        if (forward.sqrMagnitude < 0.0001f)
            forward = Vector3.forward;
        forward.Normalize();
        // Tilts the shaft about 4.6° (atan 0.08) toward the player's facing.
        Vector3 axis = (Vector3.up + forward * 0.08f).normalized;
        transform.rotation = Quaternion.FromToRotation(Vector3.up, axis) * Quaternion.LookRotation(-forward, Vector3.up);
        // Positions the model so the parent attach point sits StaffGrip up the shaft from the
        // model's origin.
        transform.position = transform.parent.position - axis * MerchantMotion.StaffGrip;
    }
}

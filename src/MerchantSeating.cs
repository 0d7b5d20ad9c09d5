/*
 * Identifies player-built seat furniture. Placeable keeps Chair components that have an attach
 * point, are not on a ship and sit under a Piece. FurnitureCollider lets navigation ignore such
 * furniture. Matches and PlayerNearSeat work out a seat's world attach point from the prefab's
 * local offset and a ZDO's stored position and rotation.
 */
using System.Linq;
using UnityEngine;

namespace TravelingMerchant;

/// <summary>Runtime validation for the stock player furniture used as seats.</summary>
internal static class MerchantSeating
{
    internal static ZNetView View(Chair chair) => chair ? chair.GetComponentInParent<ZNetView>() : null;
    internal static bool Placeable(Chair chair) => chair && !chair.m_inShip && chair.m_attachPoint && chair.GetComponentInParent<Piece>(true);

    internal static bool FurnitureCollider(Collider collider)
    {
        // Any collider under a Chair counts; otherwise its networked object counts if it contains
        // a placeable chair anywhere.
        if (collider.GetComponentInParent<Chair>())
            return true;
        ZNetView view = collider.GetComponentInParent<ZNetView>();
        return view && view.GetComponentsInChildren<Chair>(true).Any(Placeable);
    }

    internal static bool Matches(ZDO furniture, Vector3 position, Quaternion rotation)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(furniture.GetPrefab());
        if (!prefab)
            return false;
        foreach (Chair chair in prefab.GetComponentsInChildren<Chair>(true).Where(Placeable))
        {
            // The attach point is taken into prefab-local space, then placed with the ZDO's
            // rotation, so it holds for any placed orientation.
            Vector3 offset = prefab.transform.InverseTransformPoint(chair.m_attachPoint.position);
            Vector3 expected = furniture.GetPosition() + furniture.GetRotation() * offset;
            // Removes the prefab root's own rotation before applying the stored one.
            Quaternion expectedRotation = furniture.GetRotation() * Quaternion.Inverse(prefab.transform.rotation) * chair.m_attachPoint.rotation;
            // Tolerances are 0.2 m in position and 10° in rotation.
            if (Vector3.Distance(expected, position) < 0.2f && Quaternion.Angle(expectedRotation, rotation) < 10f)
                return true;
        }
        return false;
    }

    internal static bool PlayerNearSeat(ZDO furniture, Vector3 playerPosition)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(furniture.GetPrefab());
        if (!prefab)
            return false;
        // Unlike Placeable, this also accepts seats without a Piece.
        Chair[] seats = prefab.GetComponentsInChildren<Chair>(true).Where(chair => !chair.m_inShip && chair.m_attachPoint).ToArray();
        if (Plugin.Diagnostics.Value)
            Plugin.Instance.LogWarning($"Seat validation: prefab={prefab.name} count={seats.Length} player={playerPosition} root={furniture.GetPosition()} offsets=" + string.Join(";", seats.Select(chair => prefab.transform.InverseTransformPoint(chair.m_attachPoint.position).ToString())));
        // Near means within 2 m of any seat's world attach point.
        return seats.Any(chair => Vector3.Distance(furniture.GetPosition() + furniture.GetRotation() * prefab.transform.InverseTransformPoint(chair.m_attachPoint.position), playerPosition) < 2f);
    }
}

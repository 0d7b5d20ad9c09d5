/*
 * Adds the lantern motion component to a pack and initializes it with it.
 */
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace TravelingMerchant;

internal static class MerchantLantern
{
    internal static void Attach(Transform pack) => pack.gameObject.AddComponent<MerchantLanternMotion>().Initialize(pack);
}

using Jotunn.Managers;
using System.Linq;
using UnityEngine;

namespace TravelingMerchant.WindGear
{
    /// <summary>Sea-blue look and icon for Njord's belt and charm, so they stand apart from the vanilla items they were cloned from.</summary>
    public static class TailwindVisuals
    {
        public static void Apply(GameObject prefab,bool charm)
        {
            if(Plugin.Dedicated)return;
            var tint=charm?new Color(.45f,.85f,.95f):new Color(.25f,.55f,.9f);
            foreach(var renderer in prefab.GetComponentsInChildren<Renderer>(true))
                renderer.sharedMaterials=renderer.sharedMaterials.Select(material=>new Material(material){color=material.color*tint}).ToArray();
            Sprite icon=RenderManager.Instance.Render(prefab,Quaternion.Euler(0,35,-28));
            // If rendering gives no sprite, the item keeps the icon it was cloned with.
            if(icon)prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons=[icon];
        }
    }
}

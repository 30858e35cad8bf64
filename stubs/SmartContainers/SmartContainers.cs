// Stand-in for the optional mod SmartContainers (puts what goes into a chest on to a nearby chest that
// already holds that kind): its plug-in id, and Inventory_Patch with the two members the plug-in reaches
// by name (GetNearbyRoutingCandidates, ShouldHandle) and the routing they serve. Written from the
// plug-in's calls; loaded only when asked.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace SmartContainers
{
    [BepInPlugin(Guid, "SmartContainers", "1.0.0")]
    public class SmartContainersPlugin : BaseUnityPlugin
    {
        public const string Guid = "flueno.SmartContainers";

        public void Awake()
        {
            new Harmony(Guid).CreateClassProcessor(typeof(Inventory_Patch)).Patch();
        }
    }

    [HarmonyPatch]
    public static class Inventory_Patch
    {
        /// <summary>How far from the chest an item goes on.</summary>
        public const float RoutingRadius = 20f;

        /// <summary>The chests within the radius of the source chest that an item may go on to,
        /// nearest first (the source itself left out).</summary>
        public static List<Container> GetNearbyRoutingCandidates(Container source, float radius)
        {
            Vector3 at = source.transform.position;
            return Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
                .Where(c => c != source && c.gameObject.activeInHierarchy && c.GetInventory() != null
                    && Vector3.Distance(c.transform.position, at) <= radius)
                .OrderBy(c => Vector3.Distance(c.transform.position, at))
                .ToList();
        }

        /// <summary>Whether an item added to dest is routed: dest is the inventory of the chest open
        /// on the inventory screen.</summary>
        public static bool ShouldHandle(Inventory dest)
        {
            Container open = InventoryGui.instance != null && InventoryGui.IsVisible() ? InventoryGui.instance.m_currentContainer : null;
            return open != null && dest != null && open.GetInventory() == dest;
        }

        /// <summary>An item put into the open chest goes on to the nearest candidate that holds the same
        /// kind and has room for all of it; with none, it stays where it was put.</summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData)), HarmonyPrefix]
        private static bool Route(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (item == null || !ShouldHandle(__instance))
            {
                return true;
            }
            Container target = GetNearbyRoutingCandidates(InventoryGui.instance.m_currentContainer, RoutingRadius)
                .FirstOrDefault(c => c.GetInventory().HaveItem(item.m_shared.m_name) && c.GetInventory().CanAddItem(item));
            if (target == null)
            {
                return true;
            }
            int amount = item.m_stack;
            __result = target.GetInventory().AddItem(item);
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, $"{item.m_shared.m_name} x{amount} -> {target.m_name}");
            return false;
        }
    }
}

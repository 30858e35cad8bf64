/*
 * When the SmartContainers plugin is loaded, Apply looks up two methods on its routing patch class
 * by name and adds a postfix to each. One postfix removes storage chests, the sorting chest and
 * locked chests from the routing candidate list. The other sets ShouldHandle to false when the
 * target is the open chest and that chest is one of these. Reserved decides which chests count,
 * using ZDO markers and the lock state. If either method can't be found, it logs a warning and
 * patches nothing.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace ValdeTra.Storage
{
    // SmartContainers не должен раскидывать предметы по сундукам хранилища,
    // сундуку сортировки и запертым сундукам — их содержимым распоряжается наш сортер.
    internal static class SmartContainersCompat
    {
        /// <summary>
        /// Looked up by full type name at runtime, so no compile-time reference to SmartContainers
        /// is needed.
        /// </summary>
        const string RoutingType = "SmartContainers.Inventory_Patch";

        internal static void Apply(Harmony harmony)
        {
            if (!Chainloader.PluginInfos.ContainsKey("flueno.SmartContainers"))
            {
                return;
            }

            Type patch = AccessTools.TypeByName(RoutingType);
            // Both methods are checked before either is patched, so the plugin is never left half
            // patched.
            if (patch == null ||
                AccessTools.Method(patch, "GetNearbyRoutingCandidates") == null ||
                AccessTools.Method(patch, "ShouldHandle") == null)
            {
                Plugin.Log.LogWarning("SmartContainers: routing methods not found (another version?), storage chests are not shielded from it");
                return;
            }

            harmony.Patch(AccessTools.Method(patch, "GetNearbyRoutingCandidates"), postfix: new HarmonyMethod(typeof(SmartContainersCompat), nameof(DropStorageChests)));
            harmony.Patch(AccessTools.Method(patch, "ShouldHandle"), postfix: new HarmonyMethod(typeof(SmartContainersCompat), nameof(KeepInStorageChest)));
            Plugin.Log.LogInfo("SmartContainers: storage chests and the sorting chest are left to the sorter");
        }

        static void DropStorageChests(List<Container> __result)
        {
            try
            {
                // Filters in place the list the original method returned; an exception here is
                // logged instead of reaching SmartContainers.
                __result?.RemoveAll(Reserved);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"SmartContainers compat failed: {e}");
            }
        }

        // вторая точка входа: открытый сундук хранилища SmartContainers не обрабатывает
        static void KeepInStorageChest(Inventory dest, ref bool __result)
        {
            // Only ever turns an existing true into false.
            if (!__result)
            {
                return;
            }

            // The open chest is only protected when dest is that chest's own inventory.
            Container source = InventoryGui.instance != null ? InventoryGui.instance.m_currentContainer : null;
            if (source != null && source.GetInventory() == dest && Reserved(source))
            {
                __result = false;
            }
        }

        static bool Reserved(Container container)
        {
            // Containers without a valid network view are treated as not reserved.
            if (container == null || container.m_nview == null || !container.m_nview.IsValid())
            {
                return false;
            }

            ZDO zdo = container.m_nview.GetZDO();
            return StoreKeys.IsStore(zdo) || ZdoChests.IsSorter(zdo) || StorageLocks.IsLocked(container);
        }
    }
}

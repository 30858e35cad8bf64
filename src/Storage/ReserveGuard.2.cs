/*
 * Stops the local player from taking items out of a container when that would dig into amounts
 * that other players' requests have reserved at a nearby storage table. Three Harmony prefixes on
 * InventoryGui cover clicking an item, confirming a split and take all. Each works out how many
 * items would leave the container and asks CanTake. When CanTake refuses, it supplies a localized
 * reason, which is shown in the center of the screen. The prefix then returns false, so the game's
 * own method is skipped.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValdeTra.Storage
{
    [HarmonyPatch]
    internal static class ReserveGuard
    {
        /// <summary>
        /// Lets everything through when the feature is off, for admins, and for items without a
        /// drop prefab. Otherwise it checks each valid loaded table of level 2 or higher whose
        /// radius covers the container, and the first table where the amount exceeds the free stock
        /// blocks.
        /// </summary>
        internal static bool CanTake(Container container, ItemDrop.ItemData item, int amount, out string reason)
        {
            reason = null;
            var player = Player.m_localPlayer;
            if (!PackConfig.Enabled.Value || !PackConfig.ReserveEnabled.Value) return true;
            if (player == null || container == null || item == null) return true;
            if (StorageTable.LocalIsAdmin) return true;
            string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            if (prefab == null) return true;
            long playerId = player.GetPlayerID();
            var pos = container.transform.position;

            foreach (var table in StorageTable.Loaded)
            {
                if (table == null || !table.IsValid) continue;
                int level = table.Level;
                float radius = StorageLevels.Radius(level);
                if (!StorageLevels.HasReserve(level)) continue;   // level 1 table: no claims, free access
                if (Vector3.Distance(table.transform.position, pos) > radius) continue;
                // Counts only other players' requests whose reservation is still active. For each
                // request it uses the first line for this prefab with a positive Reserved.
                var claimants = table.ReadData().Requests
                    .Where(r => r.AuthorId != playerId && StorageTable.IsReserveActive(r))
                    .Select(r => new { Request = r, Line = r.Lines.FirstOrDefault(l => l.Prefab == prefab && l.Reserved > 0) })
                    .Where(x => x.Line != null)
                    .ToList();
                if (claimants.Count == 0) continue;

                // Stock is counted across all base containers within the table's radius, not just
                // this one. Example: claims of 10 and 5 against 20 in stock leave 5 free, so
                // taking 5 passes and taking 6 is refused. With less stock than reserved, free
                // clamps to 0.
                int reserved = claimants.Sum(x => x.Line.Reserved);
                int items = StorageScanner.Summarize(StorageScanner.FindBaseContainers(table.transform.position, radius))
                    .FirstOrDefault(i => i.PrefabName == prefab)?.Total ?? 0;
                int free = Mathf.Max(0, items - reserved);
                if (amount <= free) continue;

                // A single claimant is named by title and author; several claimants are reported
                // only as a count.
                var names = claimants[0].Request;
                string who = claimants.Count == 1
                    ? Loc.T("заявка «" + names.Title + "» (" + names.AuthorName + ")", "request \"" + names.Title + "\" (" + names.AuthorName + ")")
                    : Loc.T($"заявки: {claimants.Count}", $"{claimants.Count} requests");
                reason = Loc.T(
                    $"{ItemNames.Get(prefab)} в резерве — {who}.\nСвободно: {free}",
                    $"{ItemNames.Get(prefab)} is reserved — {who}.\nFree: {free}");
                return false;
            }
            return true;
        }

        [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool GuardPickup(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod)
        {
            // Only clicks on the container grid are checked.
            if (item == null || grid != __instance.m_containerGrid) return true;
            if (__instance.m_dragItem != null)
            {
                // Allowed without a check while the dragged item comes from this same container.
                if (__instance.m_dragInventory == __instance.m_currentContainer?.GetInventory()) return true;
            }
            // Also allowed without a check when the dragged item has the same shared name as the
            // clicked one.
            if (__instance.m_dragItem != null && __instance.m_dragItem.m_shared.m_name == item.m_shared.m_name) return true;
            // A split click takes one item; any other click takes the whole stack.
            int amount = mod == InventoryGrid.Modifier.Split ? 1 : item.m_stack;
            if (CanTake(__instance.m_currentContainer, item, amount, out var reason)) return true;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, reason);
            return false;
        }

        [HarmonyPatch(typeof(InventoryGui), "OnSplitOk")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool GuardSplit(InventoryGui __instance)
        {
            var container = __instance.m_currentContainer;
            var item = __instance.m_splitItem;
            if (container == null || item == null || __instance.m_splitInventory == null ||
                __instance.m_splitInventory != container.GetInventory()) return true;
            // The amount comes from the split slider. On refusal the split dialog is cancelled
            // rather than left open.
            int amount = (int)__instance.m_splitDialog.m_splitSlider.value;
            if (CanTake(container, item, amount, out var reason)) return true;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, reason);
            __instance.OnSplitCancel();
            return false;
        }

        [HarmonyPatch(typeof(InventoryGui), "OnTakeAll")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool GuardTakeAll(InventoryGui __instance)
        {
            var container = __instance.m_currentContainer;
            var inventory = container != null ? container.GetInventory() : null;
            if (inventory == null) return true;
            // Stack sizes add up per prefab, so stacks of 8 and 7 of one item are checked as 8 and
            // then 15. A single refusal cancels the whole take all before the original method
            // runs. Items without a drop prefab are keyed by shared name, and CanTake always lets
            // them through.
            var perPrefab = new Dictionary<string, int>();
            foreach (var item in inventory.GetAllItems())
            {
                string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
                perPrefab.TryGetValue(prefab, out int have);
                perPrefab[prefab] = have + item.m_stack;
                if (!CanTake(container, item, perPrefab[prefab], out var reason))
                {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                        reason + Loc.T("\n«Взять всё» отменено", "\n\"Take all\" cancelled"));
                    return false;
                }
            }
            return true;
        }
    }
}

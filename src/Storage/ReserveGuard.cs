/*
 * Harmony patches that stop the local player from taking items out of a chest when the take would
 * dip into amounts reserved by other players' active requests on a storage table whose radius
 * covers that chest. Each GUI guard works out how many items its action removes and asks CanTake.
 * CanTake checks every loaded table, adds up the reserved lines for the item and compares them
 * with the stock counted across all containers in that table's radius. Table data and stock are
 * cached for one frame. Dismantling a chest is refused through CanBeRemoved, and the refusal
 * message is shown after RemovePiece ends, so the prefix that clears the message must run before
 * it.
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
        /// Frame number the two caches belong to; starting at -1 makes the first call in any frame
        /// clear them.
        /// </summary>
        static int _cacheFrame = -1;
        static readonly Dictionary<StorageTable, TableData> DataCache = new Dictionary<StorageTable, TableData>();
        static readonly Dictionary<StorageTable, Dictionary<string, int>> StockCache = new Dictionary<StorageTable, Dictionary<string, int>>();

        /// <summary>
        /// Several CanTake calls in one frame, such as the loop in CanTakeAll, reuse one read of
        /// each table and one container scan; the next frame starts over and sees the current chest
        /// contents.
        /// </summary>
        static void ResetCacheOnNewFrame()
        {
            if (_cacheFrame == Time.frameCount)
            {
                return;
            }

            _cacheFrame = Time.frameCount;
            DataCache.Clear();
            StockCache.Clear();
        }

        static TableData DataOf(StorageTable table)
        {
            if (!DataCache.TryGetValue(table, out TableData data))
            {
                DataCache[table] = data = table.ReadData();
            }

            return data;
        }

        /// <summary>
        /// Adds up stack sizes per StorageScanner.Key over every container FindBaseContainers
        /// returns; for example, chests holding 20 and 30 of one key give 50. The result is cached
        /// per table, so radius only counts on the first call in a frame.
        /// </summary>
        static Dictionary<string, int> StockOf(StorageTable table, float radius)
        {
            if (StockCache.TryGetValue(table, out Dictionary<string, int> stock))
            {
                return stock;
            }

            stock = new Dictionary<string, int>();
            foreach (Container container in StorageScanner.FindBaseContainers(table.transform.position, radius))
            {
                Inventory inventory = container.GetInventory();
                if (inventory == null)
                {
                    continue;
                }

                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    string key = StorageScanner.Key(item);
                    // For a key not yet seen, TryGetValue leaves have at 0.
                    stock.TryGetValue(key, out int have);
                    stock[key] = have + item.m_stack;
                }
            }

            StockCache[table] = stock;
            return stock;
        }

        // можно ли забрать столько штук данного предмета из конкретного сундука
        internal static bool CanTake(Container container, ItemDrop.ItemData item, int amount, out string reason)
        {
            // Returns false with a localized reason when taking amount of this item would leave
            // less in range than other players have reserved; otherwise true with reason null.
            reason = null;

            Player player = Player.m_localPlayer;
            // With the feature or reserves turned off, no local player, a missing argument or an
            // admin player, every take is allowed.
            if (!PackConfig.Enabled.Value ||
                !PackConfig.ReserveEnabled.Value ||
                player == null ||
                container == null ||
                item == null ||
                StorageTable.LocalIsAdmin)
            {
                return true;
            }

            // Items without a drop prefab can't be matched to request lines, so they are never
            // restricted.
            string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            if (prefab == null)
            {
                return true;
            }

            // Has to run before DataOf and StockOf so they don't return data from an earlier
            // frame.
            ResetCacheOnNewFrame();

            long playerId = player.GetPlayerID();
            Vector3 chestPos = container.transform.position;

            foreach (StorageTable table in StorageTable.Loaded)
            {
                if (table == null || !table.IsValid)
                {
                    continue;
                }

                // Only tables whose level has reserves and whose radius reaches the chest count; a
                // chest inside several radii is checked against each table in turn, and the first
                // refusal ends the check.
                int level = table.Level;
                float radius = StorageLevels.Radius(level);
                if (!StorageLevels.HasReserve(level) || Vector3.Distance(table.transform.position, chestPos) > radius)
                {
                    continue;
                }

                // The player's own requests never block them. From each other active request, only
                // the first line for this prefab with a positive reservation is counted.
                var locked = DataOf(table).Requests
                    .Where(r => r.AuthorId != playerId && StorageTable.IsReserveActive(r))
                    .Select(r => new { Request = r, Line = r.Lines.FirstOrDefault(l => l.Prefab == prefab && l.Reserved > 0) })
                    .Where(x => x.Line != null)
                    .ToList();

                if (locked.Count == 0)
                {
                    continue;
                }

                // Example: reservations of 10 and 5 give 15; with 40 in stock, free is 25, so
                // taking 25 passes and taking 30 is refused. If stock is below the reserved total,
                // free is clamped to 0.
                int reserved = locked.Sum(x => x.Line.Reserved);
                Dictionary<string, int> stock = StockOf(table, radius);
                stock.TryGetValue(prefab, out int have);
                int free = Mathf.Max(0, have - reserved);

                if (amount > free)
                {
                    // With one blocking request the message names it and its author; with more it
                    // gives only the count.
                    BaseRequest holder = locked[0].Request;
                    string who = locked.Count == 1
                        ? Loc.T("заявка «" + holder.Title + "» (" + holder.AuthorName + ")", "request \"" + holder.Title + "\" (" + holder.AuthorName + ")")
                        : Loc.T($"заявки: {locked.Count}", $"{locked.Count} requests");

                    reason = Loc.T($"{ItemNames.Get(prefab)} в резерве — {who}.\nСвободно: {free}", $"{ItemNames.Get(prefab)} is reserved — {who}.\nFree: {free}");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Keeps a running total per key and checks every stack against the total so far. With 30
        /// free, two stacks of 20 fail on the second, where 40 is checked. No container or
        /// inventory means no restriction, and reason comes from the failing CanTake.
        /// </summary>
        static bool CanTakeAll(Container container, out string reason)
        {
            reason = null;
            Inventory inventory = container != null ? container.GetInventory() : null;
            if (inventory == null)
            {
                return true;
            }

            // к уже взятому накапливаем остаток — два стака подряд не должны пройти вдвоём
            var taken = new Dictionary<string, int>();

            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                string key = StorageScanner.Key(item);
                taken.TryGetValue(key, out int before);
                taken[key] = before + item.m_stack;

                if (!CanTake(container, item, taken[key], out reason))
                {
                    return false;
                }
            }

            return true;
        }

        // перетаскивание / shift-клик — выбор уже сделан в OnSelectedItem
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        static bool GuardPickup(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod)
        {
            // Only clicks on the chest's grid are guarded; clicks on the player's own grid pass.
            if (item == null || grid != __instance.m_containerGrid)
            {
                return true;
            }

            // кладём своё в этот же сундук — предмет просто возвращается на место
            if (__instance.m_dragItem != null && __instance.m_dragInventory == __instance.m_currentContainer?.GetInventory())
            {
                return true;
            }

            // слияние стаков внутри сундука — штук не убывает
            if (__instance.m_dragItem != null && __instance.m_dragItem.m_shared.m_name == item.m_shared.m_name)
            {
                return true;
            }

            // A split click is counted as one item; any other click takes the whole stack.
            int amount = mod == InventoryGrid.Modifier.Split ? 1 : item.m_stack;
            if (CanTake(__instance.m_currentContainer, item, amount, out string reason))
            {
                return true;
            }

            // Returning false skips the original handler, so the item stays in the chest.
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, reason);
            return false;
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnRightClickItem))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        static bool GuardRightClick(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item)
        {
            // A right-click is checked as taking a single item.
            if (item == null || grid != __instance.m_containerGrid)
            {
                return true;
            }

            if (CanTake(__instance.m_currentContainer, item, 1, out string reason))
            {
                return true;
            }

            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, reason);
            return false;
        }

        // выбор количества слайдером — проверяем до того, как разделение выполнится
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSplitOk))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        static bool GuardSplit(InventoryGui __instance)
        {
            // Only splits from the open chest's own inventory are checked; splits from any other
            // inventory pass unchanged.
            Container chest = __instance.m_currentContainer;
            ItemDrop.ItemData item = __instance.m_splitItem;
            if (chest == null || item == null || __instance.m_splitInventory == null || __instance.m_splitInventory != chest.GetInventory())
            {
                return true;
            }

            // The slider value, cut down to an integer, is the amount the split would take.
            int amount = (int)__instance.m_splitDialog.m_splitSlider.value;
            if (CanTake(chest, item, amount, out string reason))
            {
                return true;
            }

            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, reason);
            // Cancels the pending split so it can't complete after the refusal.
            __instance.OnSplitCancel();
            return false;
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnTakeAll))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        static bool GuardTakeAll(InventoryGui __instance)
        {
            // The whole contents are checked first, so one conflict cancels the entire take-all.
            if (CanTakeAll(__instance.m_currentContainer, out string reason))
            {
                return true;
            }

            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, reason + Loc.T("\n«Взять всё» отменено", "\n\"Take all\" cancelled"));
            return false;
        }

        // ломают сундук с запертым содержимым — штуки улетают кучкой
        static string _removeReason;

        /// <summary>
        /// Lets other code set the message AfterRemovePiece shows when the current removal is
        /// refused.
        /// </summary>
        internal static void RemoveRefused(string reason)
        {
            _removeReason = reason;
        }

        [HarmonyPatch(typeof(Container), nameof(Container.CanBeRemoved))]
        [HarmonyPostfix]
        static void GuardRemove(Container __instance, ref bool __result)
        {
            // Removals that are already refused, and containers without a Piece, are left alone.
            if (!__result || __instance.GetComponent<Piece>() == null)
            {
                return;
            }

            if (CanTakeAll(__instance, out string reason))
            {
                return;
            }

            // Refuses the removal and keeps the message until AfterRemovePiece shows it.
            __result = false;
            _removeReason = reason + Loc.T("\nСундук нельзя разобрать", "\nThe chest can't be dismantled");
        }

        [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
        [HarmonyPrefix]
        static void BeforeRemovePiece()
        {
            // Clears the message before each removal attempt so an old reason is never shown.
            _removeReason = null;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
        [HarmonyPostfix]
        static void AfterRemovePiece(Player __instance)
        {
            // A message is shown only when a guard set one during this RemovePiece call.
            if (_removeReason == null)
            {
                return;
            }

            __instance.Message(MessageHud.MessageType.Center, _removeReason);
            // Cleared after it is shown so the next removal starts clean.
            _removeReason = null;
        }
    }
}

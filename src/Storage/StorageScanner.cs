using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValdeTra.Storage;

// One row of the chest summary: how much of an item lies in base chests.
internal sealed class StoredItem
{
    public string Name;
    public string PrefabName;          // the item's key in the chests
    public Sprite Icon;
    public int Total;
    public readonly List<Container> Containers = new();
}

// Reads the chests a player is allowed into within a radius of a point.
// Built chests count — graves, chests owned by another object and tavern
// feast tables do not (see IsBaseChest).
internal static class StorageScanner
{
    internal static List<Container> FindBaseContainers(Vector3 center, float radius)
    {
        var player = Player.m_localPlayer;
        // With no local player there is no one to check access for, so the list is empty.
        if (player == null)
            return new List<Container>();
        var playerId = player.GetPlayerID();
        // Compares squared distances to avoid a square root per chest; radius 20 gives 400.
        var radiusSqr = radius * radius;
        // Scans every loaded Container in the scene on each call, so cost grows with the number of
        // loaded chests.
        return UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
            .Where(c => c != null && c.m_nview != null && c.m_nview.IsValid() && IsBaseChest(c)
                        && (c.transform.position - center).sqrMagnitude <= radiusSqr
                        && c.CheckAccess(playerId))
            .ToList();
    }

    // A buildable piece chest: not a grave, not part of another object, not a
    // world prop.
    private static bool IsBaseChest(Container container)
    {
        if (container.m_rootObjectOverride != null)
            return false; // belongs to another object
        if (container.GetComponent<TombStone>() != null)
            return false; // graves: someone else's gear
        if (container.GetComponent<ValdeTra.Tavern.FeastTable>() != null)
            return false; // tavern feast stock
        // Only objects with a Piece count, which excludes world props.
        return container.GetComponent<Piece>() != null;
    }

    // All chests by item. Stacks combine per prefab, like the crafting menu.
    internal static List<StoredItem> Summarize(IEnumerable<Container> containers)
    {
        var byKey = new Dictionary<string, StoredItem>();
        foreach (var container in containers)
        {
            var inventory = container.GetInventory();
            if (inventory == null)
                continue;
            foreach (var item in inventory.GetAllItems())
            {
                // Grouping is by drop prefab name where one exists, so stacks of the same item
                // merge regardless of quality or other item data.
                var key = Key(item);
                if (!byKey.TryGetValue(key, out var entry))
                {
                    entry = new StoredItem
                    {
                        PrefabName = key,
                        Name = Localization.instance.Localize(item.m_shared.m_name),
                        Icon = item.GetIcon(),
                    };
                    byKey.Add(key, entry);
                }
                entry.Total += item.m_stack;
                // Each chest is listed once per item even when it holds several stacks of it.
                if (!entry.Containers.Contains(container))
                    entry.Containers.Add(container);
            }
        }
        // Sorted by localized name, ignoring case in the current culture.
        return byKey.Values.OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Falls back to the shared name token when an item has no drop prefab.
    /// </summary>
    internal static string Key(ItemDrop.ItemData item) =>
        item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;

    // How much of one item lies in a single chest.
    internal static int CountIn(Container container, string key)
    {
        var inventory = container.GetInventory();
        if (inventory == null)
            return 0;
        var total = 0;
        foreach (var item in inventory.GetAllItems())
            if (Key(item) == key)
                total += item.m_stack;
        return total;
    }

    // The largest stacks in one chest.
    internal static List<KeyValuePair<string, int>> TopItems(Container container, int count)
    {
        var inventory = container.GetInventory();
        if (inventory == null)
            return new List<KeyValuePair<string, int>>();
        // This groups by the shared name token rather than Key, so it can merge differently from
        // Summarize and CountIn.
        return inventory.GetAllItems().GroupBy(i => i.m_shared.m_name)
            .Select(g => new KeyValuePair<string, int>(Localization.instance.Localize(g.Key), g.Sum(i => i.m_stack)))
            .OrderByDescending(p => p.Value).Take(count).ToList();
    }
}

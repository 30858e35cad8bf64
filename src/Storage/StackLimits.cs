using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValdeTra.Storage
{
    /// <summary>
    /// Stack limits per item as the players' games have them. A client may run a mod that raises an
    /// item's stack size; the server learns that limit from the stacks clients send, so chests are
    /// topped up and loaded to it instead of to the server's own maximum.
    /// </summary>
    internal static class StackLimits
    {
        /// <summary>Learned limits by item key (see StorageScanner.Key).</summary>
        private static readonly Dictionary<string, int> Learned = new Dictionary<string, int>();

        /// <summary>Above zero while Load runs, so the game's load keeps stacks as they are.</summary>
        private static int _unclamped;

        /// <summary>The game's own maximums raised while an unclamped load runs, to put back after.</summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, int> Raised =
            new Dictionary<ItemDrop.ItemData.SharedData, int>();

        internal static void Apply(Harmony harmony)
        {
            var load = AccessTools.Method(typeof(Inventory), nameof(Inventory.Load));
            harmony.Patch(load, prefix: new HarmonyMethod(typeof(StackLimits), nameof(LoadPrefix)),
                finalizer: new HarmonyMethod(typeof(StackLimits), nameof(LoadFinalizer)));
        }

        /// <summary>Forgets what was learned, as on a new world.</summary>
        internal static void Reset() => Learned.Clear();

        /// <summary>The stack limit of an item: the learned one when it is above the item's own.</summary>
        internal static int Of(ItemDrop.ItemData item)
        {
            int own = item.m_shared.m_maxStackSize;
            return Learned.TryGetValue(StorageScanner.Key(item), out int learned) && learned > own ? learned : own;
        }

        /// <summary>Keeps the stack size a client reported for an item; zero or less tells nothing.</summary>
        internal static void Learn(ItemDrop.ItemData item, int stackSize)
        {
            if (item == null || stackSize <= 0) return;
            Learned[StorageScanner.Key(item)] = stackSize;
        }

        /// <summary>Loads saved stacks into an inventory without clamping them to the item's own maximum.</summary>
        internal static void Load(Inventory inventory, byte[] data)
        {
            _unclamped++;
            try { inventory.Load(new ZPackage(data)); }
            finally { _unclamped--; }
        }

        /// <summary>
        /// Moves up to amount of item from one inventory onto the stack at (x, y) of another, filling
        /// it up to max even where max is above the item's own maximum; an empty slot takes the move
        /// the game's way.
        /// </summary>
        internal static void Move(Inventory to, Inventory from, ItemDrop.ItemData item, int amount, int x, int y, int max)
        {
            ItemDrop.ItemData target = to.GetItemAt(x, y);
            if (target == null)
            {
                to.MoveItemToThis(from, item, amount, x, y);
                return;
            }
            int moved = Mathf.Min(amount, item.m_stack, max - target.m_stack);
            if (moved <= 0) return;
            target.m_stack += moved;
            item.m_stack -= moved;
            if (item.m_stack <= 0) from.RemoveItem(item);
            else from.Changed();
            to.Changed();
        }

        // While an unclamped load runs, every known item's maximum is lifted, and put back after.
        private static void LoadPrefix()
        {
            if (_unclamped <= 0 || ObjectDB.instance == null) return;
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null || Raised.ContainsKey(drop.m_itemData.m_shared)) continue;
                Raised[drop.m_itemData.m_shared] = drop.m_itemData.m_shared.m_maxStackSize;
                drop.m_itemData.m_shared.m_maxStackSize = int.MaxValue;
            }
        }

        private static System.Exception LoadFinalizer(System.Exception __exception)
        {
            foreach (var pair in Raised) pair.Key.m_maxStackSize = pair.Value;
            Raised.Clear();
            return __exception;
        }
    }
}

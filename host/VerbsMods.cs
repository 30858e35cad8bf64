// The player verbs of the other mods the plug-in supports (started with --mods): reading an inventory
// item's tooltip (where EpicLoot shows its magic), and MultiUserChest's item requests sent for a
// chest as a player elsewhere sends them from their own chest window.
using System.Linq;
using System.Runtime.CompilerServices;
using static ValdeTra.Host.Verbs;

namespace ValdeTra.Host
{
    public static class VerbsMods
    {
        /// <summary>
        /// An item matches by its prefab name or by its shared display name, and every matching
        /// stack is kept, not only the first.
        /// </summary>
        [Verb("tooltip", "<item>: the tooltip of each stack of that item in the inventory, as hovering it shows (with what mods add)")]
        private static void Tooltip(string[] args)
        {
            string name = args.Length > 0 ? args[0] : "";
            var stacks = Me.GetInventory().GetAllItems()
                .Where(i => (i.m_dropPrefab != null && i.m_dropPrefab.name == name) || i.m_shared.m_name == name).ToList();
            if (stacks.Count == 0) { Say("no " + name + " in the inventory"); return; }
            // Each stack is prefixed by its grid column and row, and the tooltip's line breaks
            // become " | " so each stack prints on one line.
            foreach (ItemDrop.ItemData item in stacks)
                Say($"{name} at {item.m_gridPos.x},{item.m_gridPos.y}: " + item.GetTooltip().Replace("\n", " | "));
        }

        [Verb("request", "<put|take> <item> [n]: with MultiUserChest, sends its request to put (from the inventory) or take n (default: a stack) of an item for the chest looked at, as a player elsewhere with that chest open does, and prints the answer")]
        private static void Request(string[] args)
        {
            // The mod is looked up by its plug-in GUID in the loader's table before Send is
            // called, because Send refers to the mod's types.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("com.maxsch.valheim.MultiUserChest")) { Say("MultiUserChest is not loaded (start with --mods MultiUserChest)"); return; }
            // The Container may sit on a child of the object looked at, so children are searched
            // too.
            Container chest = Target != null ? Target.GetComponentInChildren<Container>() : null;
            if (chest == null) { Say("not looking at a chest"); return; }
            if (args.Length < 2 || (args[0] != "put" && args[0] != "take")) { Say("request put|take <item> [n]"); return; }
            // Put draws the stack from the player's inventory, take from the chest's own
            // inventory.
            Inventory from = args[0] == "put" ? Me.GetInventory() : chest.GetInventory();
            // Among the matching stacks the fullest is chosen: with stacks of 50 and 20, the 50 is
            // sent.
            ItemDrop.ItemData item = from.GetAllItems()
                .Where(i => (i.m_dropPrefab != null && i.m_dropPrefab.name == args[1]) || i.m_shared.m_name == args[1])
                .OrderByDescending(i => i.m_stack).FirstOrDefault();
            if (item == null) { Say("no " + args[1] + (args[0] == "put" ? " in the inventory" : " in the chest")); return; }
            // The count comes from the third argument, with the chosen stack's size passed to Int
            // as the fallback.
            Say(Send(args[0] == "put", chest, item, Int(args, 2, item.m_stack)));
            GameHost.Frame();
        }

        /// <summary>Kept apart so the stand-in's assembly is loaded only when the mod is.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string Send(bool put, Container chest, ItemDrop.ItemData item, int amount)
        {
            // Reset before each call, so a request that stores no answer prints "no answer" rather
            // than the answer left by an earlier request.
            MultiUserChest.ContainerHandler.LastAnswer = "no answer";
            if (put) MultiUserChest.ContainerHandler.AddItemToChest(chest, Me.GetInventory(), item, amount);
            else MultiUserChest.ContainerHandler.RemoveItemFromChest(chest, item, amount);
            return "answer: " + MultiUserChest.ContainerHandler.LastAnswer;
        }
    }
}

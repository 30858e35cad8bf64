// The tavern area's player verbs: brewing at the station the player looks at, drinking (or eating)
// from the inventory, and how the player stands as the HUD and the others see it. Each goes through
// the game's own methods, so the plug-in's patches see it as they see a player's.
using System;
using System.Linq;
using UnityEngine;
using static ValdeTra.Host.Verbs;

namespace ValdeTra.Host
{
    public static class VerbsTavern
    {
        [Verb("brew", "<item> [n]: crafts n (default 1) of an item at the crafting station the player looks at, as its crafting screen offers it (its own recipes, from its level)")]
        private static void Brew(string[] args)
        {
            // The station may sit on a child of the object looked at.
            CraftingStation station = Target != null ? Target.GetComponentInChildren<CraftingStation>() : null;
            if (station == null) { Say("not looking at a crafting station"); return; }
            // The station's own m_useDistance is the reach, measured between the player's position
            // and the station's.
            if (Vector3.Distance(Me.transform.position, station.transform.position) > station.m_useDistance)
            { Say($"too far from {station.m_name} (use it within {station.m_useDistance:0.#} m)"); return; }
            string name = args.Length > 0 ? args[0] : "";
            // Takes the first recipe whose product prefab name is the argument and whose station
            // has the same m_name as this one; stations are compared by name, not as objects.
            Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.name == name
                && r.m_craftingStation != null && r.m_craftingStation.m_name == station.m_name);
            if (recipe == null) { Say($"{station.m_name} has no recipe for {name}"); return; }
            int level = station.GetLevel();
            // Recipes above the station's current level are refused before any crafting.
            if (level < recipe.m_minStationLevel) { Say($"{name} needs {station.m_name} level {recipe.m_minStationLevel} (it is level {level})"); return; }
            InventoryGui gui = InventoryGui.instance;
            // Counts the product by prefab name across all stacks, before and after, so made is
            // what the crafts added.
            int Count() => Me.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == name).Sum(i => i.m_stack);
            int before = Count();
            // At least one craft is made: a count of 0 or below still crafts once.
            for (int i = Math.Max(1, Int(args, 1, 1)); i > 0; i--)
            {
                // The recipe is placed in m_craftRecipe for DoCrafting, with no upgrade item, so a
                // new item is made; the finally clears the recipe even if crafting throws.
                gui.m_craftRecipe = recipe;
                gui.m_craftUpgradeItem = null;
                try { gui.DoCrafting(Me); }
                finally { gui.m_craftRecipe = null; }
            }
            // When nothing was added, the message lists the recipe's resources with their amounts.
            int made = Count() - before;
            Say(made > 0 ? $"brewed {name} x{made}" : "not brewed: it takes " + string.Join(", ",
                recipe.m_resources.Where(r => r.m_resItem != null).Select(r => r.m_resItem.name + " x" + r.m_amount)));
            GameHost.Frame();
        }

        [Verb("drink", "<item>: drinks (or eats) one of an item from the inventory")]
        private static void Drink(string[] args)
        {
            string name = args.Length > 0 ? args[0] : "";
            // Only prefab names match here, not display names, and the first matching stack is
            // used.
            ItemDrop.ItemData item = Me.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == name);
            if (item == null) { Say("no " + name + " in the inventory"); return; }
            Say(Me.ConsumeItem(Me.GetInventory(), item) ? "drank " + name : "could not drink " + name);
            GameHost.Frame();
        }

        [Verb("self", ": the player as the HUD shows them (max health and stamina, carry weight, comfort) and the name others see over them")]
        private static void Self(string[] args)
        {
            // The hp and stamina totals that GetTotalFoodValue returns are printed as max health
            // and max stamina.
            Me.GetTotalFoodValue(out float hp, out float stamina, out float eitr);
            Say($"{Me.GetHoverName()}: max health {hp:0.#}, max stamina {stamina:0.#}, carry weight {Me.GetMaxCarryWeight():0}, comfort {SE_Rested.CalculateComfortLevel(Me)}");
        }
    }
}

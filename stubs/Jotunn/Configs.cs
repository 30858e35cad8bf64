// Stand-in for the modding library's config types: what a custom piece, item or conversion is made of.
using System.Collections.Generic;
using Jotunn.Utils;
using UnityEngine;

namespace Jotunn.Configs
{
    /// <summary>One material of a build cost or recipe.</summary>
    public class RequirementConfig
    {
        public RequirementConfig()
        {
        }

        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; set; }

        public int Amount { get; set; } = 1;

        public int AmountPerLevel { get; set; }

        public bool Recover { get; set; }

        /// <summary>The game's requirement; null when the item prefab does not exist.</summary>
        internal Piece.Requirement GetRequirement()
        {
            var item = Managers.PrefabManager.Instance.GetPrefab(Item)?.GetComponent<ItemDrop>();
            if (item == null) return null;
            return new Piece.Requirement
            {
                m_resItem = item,
                m_amount = Amount,
                m_amountPerLevel = AmountPerLevel,
                m_recover = Recover
            };
        }

        internal static Piece.Requirement[] GetRequirements(RequirementConfig[] configs)
        {
            var requirements = new List<Piece.Requirement>();
            foreach (var config in configs ?? new RequirementConfig[0])
            {
                var requirement = config?.GetRequirement();
                if (requirement != null) requirements.Add(requirement);
                else if (config != null) Logger.LogWarning($"Requirement item \"{config.Item}\" not found");
            }
            return requirements.ToArray();
        }
    }

    /// <summary>How a custom piece is named, built and where it appears in the build menu.</summary>
    public class PieceConfig
    {
        public string Name { get; set; }

        public string Description { get; set; }

        /// <summary>Prefab name of the piece table the piece goes into, see <see cref="PieceTables"/>.</summary>
        public string PieceTable { get; set; }

        public string Category { get; set; }

        /// <summary>What the piece is for, see <see cref="PieceUsages"/>.</summary>
        public string[] Usage { get; set; }

        /// <summary>Prefab name of the station needed nearby, see <see cref="CraftingStations"/>.</summary>
        public string CraftingStation { get; set; }

        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    /// <summary>How a custom item is named and crafted.</summary>
    public class ItemConfig
    {
        public string Name { get; set; }

        public string Description { get; set; }

        /// <summary>Prefab name of the station the item is crafted at; none means no recipe.</summary>
        public string CraftingStation { get; set; }

        public int MinStationLevel { get; set; } = 1;

        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    /// <summary>One fermenter conversion: an item in, a number of another item out.</summary>
    public class FermenterConversionConfig
    {
        /// <summary>Prefab name of the fermenting station.</summary>
        public string Station { get; set; } = "fermenter";

        public string FromItem { get; set; }

        public string ToItem { get; set; }

        public int ProducedItems { get; set; } = 4;
    }

    /// <summary>Prefab names of the game's piece tables.</summary>
    public static class PieceTables
    {
        public const string Hammer = "_HammerPieceTable";
    }

    /// <summary>Build menu categories.</summary>
    public static class PieceCategories
    {
        public const string Misc = "Misc";
        public const string Crafting = "Crafting";
        public const string Furniture = "Furniture";
    }

    /// <summary>What a piece is used for.</summary>
    public static class PieceUsages
    {
        public const string Misc = "Misc";
        public const string Crafting = "Crafting";
        public const string Storage = "Storage";
        public const string Furniture = "Furniture";
        public const string Defense = "Defense";
    }

    /// <summary>Prefab names of the game's crafting stations.</summary>
    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
        public const string Forge = "forge";
    }
}

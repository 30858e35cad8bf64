// Stand-in for the modding library's entities: console commands and the custom pieces, items,
// status effects and conversions handed to its managers.
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Jotunn.Entities
{
    /// <summary>A console command; CommandManager makes the game's console run it by Name.</summary>
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }

        public abstract string Help { get; }

        public abstract void Run(string[] args);
    }

    /// <summary>A build piece cloned from a game prefab and set up from a PieceConfig.</summary>
    public class CustomPiece
    {
        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            Piece = PiecePrefab != null ? PiecePrefab.GetComponent<Piece>() : null;
            PieceTable = pieceConfig?.PieceTable;
            Category = pieceConfig?.Category;
            Usage = pieceConfig?.Usage ?? new string[0];
            if (Piece == null || pieceConfig == null) return;

            if (pieceConfig.Name != null) Piece.m_name = pieceConfig.Name;
            if (pieceConfig.Description != null) Piece.m_description = pieceConfig.Description;
            if (!string.IsNullOrEmpty(pieceConfig.CraftingStation))
            {
                Piece.m_craftingStation = PrefabManager.Instance.GetPrefab(pieceConfig.CraftingStation)
                    ?.GetComponent<CraftingStation>();
                if (Piece.m_craftingStation == null)
                    Logger.LogWarning($"{name}: crafting station \"{pieceConfig.CraftingStation}\" not found");
            }
            Piece.m_resources = RequirementConfig.GetRequirements(pieceConfig.Requirements);
        }

        public GameObject PiecePrefab { get; }

        public Piece Piece { get; }

        /// <summary>Prefab name of the piece table the piece is added to.</summary>
        public string PieceTable { get; }

        public string Category { get; }

        public string[] Usage { get; }

        public bool IsValid() => PiecePrefab != null && Piece != null;
    }

    /// <summary>An item cloned from a game prefab, with a recipe when ItemConfig names a station.</summary>
    public class CustomItem
    {
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab != null ? ItemPrefab.GetComponent<ItemDrop>() : null;
            ItemConfig = itemConfig;
            if (ItemDrop == null || itemConfig == null) return;

            var shared = ItemDrop.m_itemData.m_shared;
            if (itemConfig.Name != null) shared.m_name = itemConfig.Name;
            if (itemConfig.Description != null) shared.m_description = itemConfig.Description;

            // A crafting station or materials make the item craftable.
            if (string.IsNullOrEmpty(itemConfig.CraftingStation) && (itemConfig.Requirements?.Length ?? 0) == 0) return;
            Recipe = ScriptableObject.CreateInstance<Recipe>();
            Recipe.name = "Recipe_" + name;
            Recipe.m_item = ItemDrop;
            Recipe.m_minStationLevel = itemConfig.MinStationLevel;
            Recipe.m_resources = RequirementConfig.GetRequirements(itemConfig.Requirements);
            if (!string.IsNullOrEmpty(itemConfig.CraftingStation))
            {
                Recipe.m_craftingStation = PrefabManager.Instance.GetPrefab(itemConfig.CraftingStation)
                    ?.GetComponent<CraftingStation>();
                if (Recipe.m_craftingStation == null)
                    Logger.LogWarning($"{name}: crafting station \"{itemConfig.CraftingStation}\" not found");
            }
        }

        public GameObject ItemPrefab { get; }

        public ItemDrop ItemDrop { get; }

        public ItemConfig ItemConfig { get; }

        /// <summary>The item's recipe; null when the config names no station and no materials.</summary>
        internal Recipe Recipe { get; }

        public bool IsValid() => ItemPrefab != null && ItemDrop != null;
    }

    /// <summary>A status effect to be listed in the object database.</summary>
    public class CustomStatusEffect
    {
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
            FixReference = fixReference;
        }

        public StatusEffect StatusEffect { get; }

        public bool FixReference { get; }

        public bool IsValid() => StatusEffect != null;
    }

    /// <summary>A conversion added to every station of the configured kind.</summary>
    public class CustomItemConversion
    {
        public CustomItemConversion(FermenterConversionConfig config)
        {
            Config = config;
        }

        public FermenterConversionConfig Config { get; }
    }
}

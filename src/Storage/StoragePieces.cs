/*
 * Adds the storage table and its three extension pieces to the hammer once vanilla prefabs are
 * loaded. Each piece is cloned from piece_table and has its interaction, model and behaviour
 * replaced. Register must run first: it queues AddPieces for the prefab event and ties every
 * recipe and range setting to ApplySettings, so already-built prefabs are updated when settings
 * change. Levels 2 to 4 map to a prefab name, a recipe and a description through three level
 * switches that must stay in step.
 */
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using ValdeTra.Models;
using UnityEngine;
using PieceUsages = Jotunn.Configs.PieceUsages;

namespace ValdeTra.Storage;

// Hand-built pieces for the Storages module: the storage table, plus its three
// extensions (level 2, 3 and 4). The table shows what nearby chests hold; an
// extension lifts it a level. Copied from piece_table so each fits the hammer;
// a range marker shows how far the chests are read.
internal static class StoragePieces
{
    /// <summary>
    /// Internal, so other code can use this name; ApplySettings also finds the table by it.
    /// </summary>
    internal const string StorageTablePrefab = "LC_StorageTable";

    private const string BasePrefab = "piece_table";

    /// <summary>
    /// Extensions copy this prefab's connection effect in AddExtension.
    /// </summary>
    private const string ConnectionSource = "piece_workbench_ext1";

    /// <summary>
    /// AddAreaMarker copies this prefab's area marker and build range.
    /// </summary>
    private const string MarkerSource = "piece_workbench";

    internal static void Register()
    {
        PrefabManager.OnVanillaPrefabsAvailable += AddPieces;
        PackConfig.StorageTableRecipe.SettingChanged += (_, _) => ApplySettings();
        PackConfig.ScalesRecipe.SettingChanged += (_, _) => ApplySettings();
        PackConfig.VaultRecipe.SettingChanged += (_, _) => ApplySettings();
        PackConfig.ShelfRecipe.SettingChanged += (_, _) => ApplySettings();
        // The range appears only in the extension descriptions, so changing it also re-runs
        // ApplySettings to rewrite that text.
        PackConfig.ExtensionRange.SettingChanged += (_, _) => ApplySettings();
        // The board recipe affects only the contract board, so the storage pieces are left alone.
        PackConfig.BoardRecipe.SettingChanged += (_, _) => Contracts.ContractBoard.ApplySettings();
    }

    // Recipe changes apply to a live world: the table, its extensions and the
    // contract board are updated in place.
    internal static void ApplySettings()
    {
        PieceUtil.ApplyRecipe(StorageTablePrefab, PackConfig.StorageTableRecipe.Value, null);
        // Levels 2 to 4 are the three extensions; the table itself counts as level 1.
        for (var level = 2; level <= 4; level++)
            PieceUtil.ApplyRecipe(ExtensionPrefab(level), ExtensionRecipe(level), ExtensionDescription(level));
        Contracts.ContractBoard.ApplySettings();
    }

    /// <summary>
    /// Any level other than 2 or 3 falls through to the shelf, so both level 4 and an out-of-range
    /// value give "LC_StorageShelf".
    /// </summary>
    private static string ExtensionPrefab(int level) => level switch
    {
        3 => "LC_StorageVault",
        2 => "LC_StorageScales",
        _ => "LC_StorageShelf",
    };

    private static string ExtensionRecipe(int level) => level switch
    {
        3 => PackConfig.VaultRecipe.Value,
        2 => PackConfig.ScalesRecipe.Value,
        _ => PackConfig.ShelfRecipe.Value,
    };

    private static string ExtensionDescription(int level)
    {
        var what = level switch
        {
            2 => Loc.T("Поднимает стол склада до 2-го уровня: радиус больше, больше заявок, резерв.",
                       "Raises the storage table to level 2: larger radius, more requests, reserves."),
            3 => Loc.T("Поднимает стол склада до 3-го уровня: заявки попадают на доску контрактов.",
                       "Raises the storage table to level 3: requests go up on the contract board."),
            _ => Loc.T("Поднимает стол склада до 4-го уровня: оповещения о собранных заявках и направление к сундукам.",
                       "Raises the storage table to level 4: notices when a request is gathered and directions to chests."),
        };
        // The range is read on each call and formatted with no decimals, so 20.4 shows as "20 m".
        return what + Loc.T($" Ставится не дальше {PackConfig.ExtensionRange.Value:0} м от стола склада.",
                            $" Place within {PackConfig.ExtensionRange.Value:0} m of a storage table.");
    }

    private static void AddPieces()
    {
        // Unsubscribing first means a later firing of the event cannot register the pieces twice.
        PrefabManager.OnVanillaPrefabsAvailable -= AddPieces;

        var table = new CustomPiece(StorageTablePrefab, BasePrefab, new PieceConfig
        {
            Name = Loc.T("Стол склада", "Storage table"),
            Description = Loc.T("Показывает, что лежит в сундуках базы, и помогает найти нужный предмет.",
                                "Shows what the base chests hold and helps find the item you need."),
            PieceTable = PieceTables.Hammer,
            Category = PieceCategories.Crafting,
            Usage = [PieceUsages.Crafting, PieceUsages.Storage],
            CraftingStation = CraftingStations.Workbench,
            Requirements = ParseRecipe(PackConfig.StorageTableRecipe.Value),
        });
        // If the table cannot be cloned, nothing else is added: no extensions, no board and no
        // ApplySettings pass.
        if (!table.IsValid())
        {
            Plugin.Log.LogError("Could not create the storage table from piece_table");
            return;
        }

        // The cloned piece_table loses its interaction before the storage model, radius marker and
        // StorageTable behaviour are added.
        PieceUtil.StripInteraction(table.PiecePrefab);
        StorageModel.Build(table.PiecePrefab);
        AddAreaMarker(table.PiecePrefab);
        table.PiecePrefab.AddComponent<StorageTable>();

        PieceUtil.RenderIcon(table.Piece);
        PieceManager.Instance.AddPiece(table);

        AddExtension(2, ExtensionModels.BuildScales);
        AddExtension(3, ExtensionModels.BuildVault);
        AddExtension(4, ExtensionModels.BuildShelf);
        Contracts.ContractBoard.AddPiece();
        // Runs once every piece exists, so the recipe pass can find all the prefabs by name.
        ApplySettings();
    }

    private static void AddExtension(int level, System.Action<GameObject> build)
    {
        var prefabName = ExtensionPrefab(level);
        var extension = new CustomPiece(prefabName, BasePrefab, new PieceConfig
        {
            Name = StorageLevels.ExtensionName(level),
            Description = ExtensionDescription(level),
            PieceTable = PieceTables.Hammer,
            Category = PieceCategories.Crafting,
            Usage = [PieceUsages.Crafting, PieceUsages.Storage],
            CraftingStation = CraftingStations.Workbench,
            Requirements = ParseRecipe(ExtensionRecipe(level)),
        });
        // A failed extension is only skipped, so the higher levels are still attempted.
        if (!extension.IsValid())
        {
            Plugin.Log.LogError($"Could not create {prefabName} from piece_table");
            return;
        }

        PieceUtil.StripInteraction(extension.PiecePrefab);
        build(extension.PiecePrefab);
        var component = extension.PiecePrefab.AddComponent<StorageExtension>();
        // Grants is the level this extension raises the table to.
        component.Grants = level;
        // If the prefab or its StationExtension is missing, the chain yields null; the extension
        // is still added, with only a warning.
        component.ConnectionPrefab = PrefabManager.Instance.GetPrefab(ConnectionSource)?.GetComponent<StationExtension>()?.m_connectionPrefab;
        if (component.ConnectionPrefab == null)
            Plugin.Log.LogWarning($"{prefabName}: no connection effect found on piece_workbench_ext1");

        PieceUtil.RenderIcon(extension.Piece);
        PieceManager.Instance.AddPiece(extension);
    }

    private static void AddAreaMarker(GameObject prefab)
    {
        var area = PrefabManager.Instance.GetPrefab(MarkerSource)?.GetComponent<CraftingStation>();
        var projectorPrefab = area != null ? area.m_areaMarker : null;
        // Without a marker prefab carrying a CircleProjector, the table is added with no radius
        // marker.
        if (projectorPrefab == null || projectorPrefab.GetComponent<CircleProjector>() == null)
            return;

        // Parenting without keeping world position, plus a zero local position, puts the marker at
        // the table's origin.
        var marker = Object.Instantiate(projectorPrefab, prefab.transform, worldPositionStays: false);
        marker.name = "StorageRadius";
        marker.transform.localPosition = Vector3.zero;
        // The circle uses the workbench's build range, not the ExtensionRange setting.
        marker.GetComponent<CircleProjector>().m_radius = area.m_rangeBuild;
        // The marker is inactive in the prefab, so placed tables show no circle until something
        // enables it.
        marker.SetActive(false);
    }

    // "Iron:8, FineWood:4" -> requirements; falls back to wood on a bad entry.
    internal static RequirementConfig[] ParseRecipe(string recipe)
    {
        var requirements = new List<RequirementConfig>();
        foreach (var part in recipe.Split(','))
        {
            var pair = part.Split(':');
            // For "Iron:8, FineWood:x", Iron is kept with 8 and FineWood is skipped because "x"
            // does not parse; "Wood:0" and "Wood" are skipped too. Item names are not checked
            // here.
            if (pair.Length != 2 || !int.TryParse(pair[1].Trim(), out var amount) || amount <= 0)
            {
                Plugin.Log.LogWarning($"Recipe: skipping \"{part.Trim()}\"");
                continue;
            }
            // Sets an amount of 0 per extra level, and marks the materials as recoverable.
            requirements.Add(new RequirementConfig(pair[0].Trim(), amount, 0, recover: true));
        }
        // When every entry is skipped, the piece still gets a recipe of 10 Wood. An empty string
        // splits into one empty part, which fails and so ends up here.
        if (requirements.Count == 0)
            requirements.Add(new RequirementConfig("Wood", 10, 0, recover: true));
        return requirements.ToArray();
    }

}

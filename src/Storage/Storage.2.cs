/*
 * Builds the storage table, its level 2 to 4 extension pieces and the level-5 sorter chest as
 * hammer pieces, and re-applies their recipes and descriptions whenever a recipe or range setting
 * changes. AddPieces is hooked to the vanilla-prefabs event and unsubscribes itself, so the pieces
 * are created once and then overwritten from the current settings. StorageScanner finds the chests
 * near a point that the local player may open, and totals their live inventories by item key. It
 * also splits one key into distinct items by ItemSignature, reading each chest's saved data
 * through a cache that is refreshed when the chest's data revision changes.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using ValdeTra.Contracts;
using ValdeTra.Models;
using UnityEngine;

namespace ValdeTra.Storage
{
    internal static class StoragePieces
    {
        internal const string StorageTablePrefab = "LC_StorageTable";
        internal const string SorterPrefab = "LC_StorageSorter";
        private const string SorterBasePrefab = "piece_chest";
        /// <summary>
        /// 6 x 4 gives the sorter 24 slots; AddSorter writes these onto the copied chest's
        /// Container.
        /// </summary>
        internal const int SorterWidth = 6;
        internal const int SorterHeight = 4;
        private const string BasePrefab = "piece_table";
        /// <summary>
        /// Every extension borrows the connection effect from this vanilla workbench extension's
        /// StationExtension.
        /// </summary>
        private const string ConnectionSource = "piece_workbench_ext1";
        private const string MarkerSource = "piece_workbench";

        /// <summary>
        /// ExtensionRange triggers the full ApplySettings because the range is printed into every
        /// extension description. The board recipe refreshes only the board.
        /// </summary>
        internal static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += AddPieces;

            PackConfig.StorageTableRecipe.SettingChanged += (_, __) => ApplySettings();
            PackConfig.ScalesRecipe.SettingChanged += (_, __) => ApplySettings();
            PackConfig.VaultRecipe.SettingChanged += (_, __) => ApplySettings();
            PackConfig.ShelfRecipe.SettingChanged += (_, __) => ApplySettings();
            PackConfig.SorterRecipe.SettingChanged += (_, __) => ApplySettings();
            PackConfig.ExtensionRange.SettingChanged += (_, __) => ApplySettings();

            PackConfig.BoardRecipe.SettingChanged += (_, __) => ContractBoard.ApplySettings();
        }

        internal static void ApplySettings()
        {
            PieceUtil.ApplyRecipe(StorageTablePrefab, PackConfig.StorageTableRecipe.Value, null);
            // Level 5 falls to the default arm of ExtensionPrefab and ExtensionRecipe, so this
            // loop covers the sorter too.
            for (int level = 2; level <= 5; level++)
                PieceUtil.ApplyRecipe(ExtensionPrefab(level), ExtensionRecipe(level), ExtensionDescription(level));

            // Any storage recipe change therefore also refreshes the contract board.
            ContractBoard.ApplySettings();
        }

        internal static string ExtensionPrefab(int level)
        {
            // The default arm catches 5 and any other number, so 1 or 6 would also yield the
            // sorter prefab.
            return level switch
            {
                4 => "LC_StorageShelf",
                3 => "LC_StorageVault",
                2 => "LC_StorageScales",
                _ => SorterPrefab
            };
        }

        private static string ExtensionRecipe(int level)
        {
            // Uses the same level mapping as ExtensionPrefab; both switches must stay in step or a
            // piece gets another piece's recipe.
            return level switch
            {
                4 => PackConfig.ShelfRecipe.Value,
                3 => PackConfig.VaultRecipe.Value,
                2 => PackConfig.ScalesRecipe.Value,
                _ => PackConfig.SorterRecipe.Value
            };
        }

        private static string ExtensionDescription(int level)
        {
            // Every level other than 2, 3 or 4 gets the sorter text, matching the default arms
            // above.
            string ru =
                level == 2 ? "Поднимает стол склада до 2-го уровня: радиус больше, больше заявок, резерв." :
                level == 3 ? "Поднимает стол склада до 3-го уровня: заявки попадают на доску контрактов." :
                level == 4 ? "Поднимает стол склада до 4-го уровня: оповещения о собранных заявках и направление к сундукам." :
                    "Поднимает стол склада до 5-го уровня. Сундук: положенное в него сервер разложит по складским сундукам (Shift + E на сундуке). В окне стола — выдача предметов из сундуков и список складских сундуков.";
            string en =
                level == 2 ? "Raises the storage table to level 2: larger radius, more requests, reserves." :
                level == 3 ? "Raises the storage table to level 3: requests go up on the contract board." :
                level == 4 ? "Raises the storage table to level 4: notices when a request is gathered and directions to chests." :
                    "Raises the storage table to level 5. A chest: what is put in is sorted by the server into storage chests (Shift + E on a chest). The table window can hand out items from the chests and lists the storage chests.";
            // The "0" format rounds to whole metres, so a range of 12.6 prints as 13.
            return Loc.T(ru, en) + Loc.T($" Ставится не дальше {PackConfig.ExtensionRange.Value:0} м от стола склада.",
                $" Place within {PackConfig.ExtensionRange.Value:0} m of a storage table.");
        }

        private static void AddPieces()
        {
            // Removing the handler first keeps a repeated event from registering duplicate pieces.
            PrefabManager.OnVanillaPrefabsAvailable -= AddPieces;

            PieceConfig config = new PieceConfig
            {
                Name = Loc.T("Стол склада", "Storage table"),
                Description = Loc.T("Показывает, что лежит в сундуках базы, и помогает найти нужный предмет.",
                    "Shows what the base chests hold and helps find the item you need."),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Crafting,
                Usage = new[] { PieceUsages.Crafting, PieceUsages.Storage },
                CraftingStation = CraftingStations.Workbench,
                Requirements = ParseRecipe(PackConfig.StorageTableRecipe.Value)
            };

            CustomPiece piece = new CustomPiece(StorageTablePrefab, BasePrefab, config);
            // An early return here also skips every extension, the sorter and the board, since
            // they are created further down.
            if (!piece.IsValid())
            {
                Plugin.Log.LogError("Could not create the storage table from piece_table");
                return;
            }

            PieceUtil.StripInteraction(piece.PiecePrefab);

            StorageModel.Build(piece.PiecePrefab);
            AddAreaMarker(piece.PiecePrefab);

            piece.PiecePrefab.AddComponent<StorageTable>();

            PieceUtil.RenderIcon(piece.Piece);
            PieceManager.Instance.AddPiece(piece);

            // Extensions are added after the table. ApplySettings runs last so that recipes and
            // descriptions reflect the current settings rather than the ones parsed here.
            AddExtension(2, ExtensionModels.BuildScales);
            AddExtension(3, ExtensionModels.BuildVault);
            AddExtension(4, ExtensionModels.BuildShelf);
            AddSorter();

            ContractBoard.AddPiece();
            ApplySettings();
        }

        // piece_chest, copied, as the level-5 extension: what lies in it is what the
        // sorter picks up.
        private static void AddSorter()
        {
            PieceConfig config = new PieceConfig
            {
                Name = StorageLevels.ExtensionName(5),
                Description = ExtensionDescription(5),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Crafting,
                Usage = new[] { PieceUsages.Crafting, PieceUsages.Storage },
                CraftingStation = CraftingStations.Workbench,
                Requirements = ParseRecipe(PackConfig.SorterRecipe.Value)
            };

            CustomPiece piece = new CustomPiece(SorterPrefab, SorterBasePrefab, config);
            if (!piece.IsValid())
            {
                Plugin.Log.LogError("Could not create LC_StorageSorter from piece_chest");
                return;
            }

            GameObject prefab = piece.PiecePrefab;

            Container container = prefab.GetComponent<Container>();
            // Without a Container the sorter is not registered at all.
            if (container == null)
            {
                Plugin.Log.LogError("LC_StorageSorter: piece_chest has no Container");
                return;
            }
            container.m_name = StorageLevels.ExtensionName(5);
            container.m_width = SorterWidth;
            container.m_height = SorterHeight;
            container.m_privacy = Container.PrivacySetting.Public;

            // The Container keeps no reference to the base chest's open and closed objects.
            container.m_open = null;
            container.m_closed = null;

            ExtensionModels.BuildSorter(prefab);

            // Unlike AddExtension, a missing connection effect is not logged here.
            StorageExtension extension = prefab.AddComponent<StorageExtension>();
            extension.Grants = 5;
            extension.ConnectionPrefab = PrefabManager.Instance.GetPrefab(ConnectionSource)
                    ?.GetComponent<StationExtension>()?.m_connectionPrefab;

            PieceUtil.RenderIcon(piece.Piece);
            PieceManager.Instance.AddPiece(piece);
        }

        /// <summary>
        /// The build callback shapes the model after StripInteraction and before the
        /// StorageExtension is attached. Grants is the level the piece unlocks.
        /// </summary>
        private static void AddExtension(int level, System.Action<GameObject> build)
        {
            string prefabName = ExtensionPrefab(level);
            PieceConfig config = new PieceConfig
            {
                Name = StorageLevels.ExtensionName(level),
                Description = ExtensionDescription(level),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Crafting,
                Usage = new[] { PieceUsages.Crafting, PieceUsages.Storage },
                CraftingStation = CraftingStations.Workbench,
                Requirements = ParseRecipe(ExtensionRecipe(level))
            };

            CustomPiece piece = new CustomPiece(prefabName, BasePrefab, config);
            if (!piece.IsValid())
            {
                Plugin.Log.LogError($"Could not create {prefabName} from piece_table");
                return;
            }

            PieceUtil.StripInteraction(piece.PiecePrefab);

            build(piece.PiecePrefab);

            StorageExtension extension = piece.PiecePrefab.AddComponent<StorageExtension>();
            extension.Grants = level;
            extension.ConnectionPrefab = PrefabManager.Instance.GetPrefab(ConnectionSource)
                    ?.GetComponent<StationExtension>()?.m_connectionPrefab;
            // A missing effect is only logged; the piece is still registered.
            if (extension.ConnectionPrefab == null)
                Plugin.Log.LogWarning($"{prefabName}: no connection effect found on {ConnectionSource}");

            PieceUtil.RenderIcon(piece.Piece);
            PieceManager.Instance.AddPiece(piece);
        }

        // A ring on the ground showing the table's radius. The size comes from the
        // workbench's build range, and the look is borrowed from its marker.
        private static void AddAreaMarker(GameObject prefab)
        {
            CraftingStation workbench = PrefabManager.Instance.GetPrefab(MarkerSource)
                ?.GetComponent<CraftingStation>();
            GameObject source = workbench?.m_areaMarker;
            // If the workbench has no usable marker, the table simply gets no radius ring.
            if (source == null || source.GetComponent<CircleProjector>() == null) return;

            // Passing false keeps the copy's local transform, so it is then placed at the table's
            // origin.
            GameObject marker = Object.Instantiate(source, prefab.transform, false);
            marker.name = "StorageRadius";
            marker.transform.localPosition = Vector3.zero;
            // The ring shows the workbench's build range, e.g. 20 if m_rangeBuild is 20.
            marker.GetComponent<CircleProjector>().m_radius = workbench.m_rangeBuild;
            // The copy starts hidden inside the prefab.
            marker.SetActive(false);
        }

        /// <summary>
        /// Reads "Item:amount" entries separated by commas. "Wood:10, Stone:5" gives Wood 10 and
        /// Stone 5. Entries such as "Wood", "Wood:0", "Wood:x" or "Wood:2:3" are logged and
        /// skipped. If nothing is valid, an empty string included, the piece falls back to 10 Wood.
        /// </summary>
        internal static RequirementConfig[] ParseRecipe(string recipe)
        {
            List<RequirementConfig> requirements = new List<RequirementConfig>();
            foreach (string entry in recipe.Split(','))
            {
                string[] parts = entry.Split(':');
                if (parts.Length != 2 || !int.TryParse(parts[1].Trim(), out int amount) || amount <= 0)
                {
                    Plugin.Log.LogWarning($"Recipe: skipping \"{entry.Trim()}\"");
                    continue;
                }
                // Zero extra per level, and the last argument marks the resources as recoverable.
                requirements.Add(new RequirementConfig(parts[0].Trim(), amount, 0, true));
            }

            if (requirements.Count == 0)
                requirements.Add(new RequirementConfig("Wood", 10, 0, true));

            return requirements.ToArray();
        }
    }

    /// <summary>
    /// One line of Summarize: the total stack count for an item key and the chests that hold it.
    /// </summary>
    internal sealed class StoredItem
    {
        public string Name;
        public string PrefabName;
        public Sprite Icon;
        public int Total;
        /// <summary>
        /// Each container appears once, in the order it was first met.
        /// </summary>
        public readonly List<Container> Containers = new List<Container>();
    }

    // One item as it really is: the quality, the star level, how worn it is.
    internal sealed class ItemInstance
    {
        public ItemSignature Signature;
        public ItemDrop.ItemData Item;   // a representative, for the icon
        public int Amount;
        /// <summary>
        /// Amount sums the stack sizes while Stacks counts the slots, so stacks of 20 and 5 give
        /// Amount 25 and Stacks 2.
        /// </summary>
        public int Stacks;
    }

    /// <summary>
    /// Value identity of an item. Equals and GetHashCode use the same six fields, which lets it
    /// serve as a dictionary key in Instances.
    /// </summary>
    internal sealed class ItemSignature : System.IEquatable<ItemSignature>
    {
        public int Quality;
        public int Variant;
        public int Durability;
        public int WorldLevel;
        public int CustomHash;
        public long CrafterId;

        internal static ItemSignature Of(ItemDrop.ItemData item)
        {
            return new ItemSignature
            {
                Quality = item.m_quality,
                Variant = item.m_variant,
                Durability = Mathf.RoundToInt(item.m_durability),
                WorldLevel = item.m_worldLevel,
                CrafterId = item.m_crafterID,
                CustomHash = HashOf(item.m_customData)
            };
        }

        /// <summary>
        /// Keys are sorted ordinally so that insertion order cannot change the hash. A null
        /// dictionary and an empty one both give 0. GetStableHashCode yields the same value in
        /// every run.
        /// </summary>
        private static int HashOf(Dictionary<string, string> data)
        {
            if (data == null || data.Count == 0) return 0;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (var pair in data.OrderBy(p => p.Key, System.StringComparer.Ordinal))
                sb.Append(pair.Key).Append('=').Append(pair.Value).Append('\n');
            return sb.ToString().GetStableHashCode();
        }

        /// <summary>
        /// A new signature is built on every call; Instances caches its signatures per item
        /// instead.
        /// </summary>
        internal bool Matches(ItemDrop.ItemData item) => Equals(Of(item));

        /// <summary>
        /// Read must consume the fields in this exact order: four ints, the long, then the int.
        /// </summary>
        internal void Write(ZPackage pkg)
        {
            pkg.Write(Quality);
            pkg.Write(Variant);
            pkg.Write(Durability);
            pkg.Write(WorldLevel);
            pkg.Write(CrafterId);
            pkg.Write(CustomHash);
        }

        internal static ItemSignature Read(ZPackage pkg)
        {
            // Object initializer assignments run top to bottom, so the reads happen in the order
            // Write used.
            return new ItemSignature
            {
                Quality = pkg.ReadInt(),
                Variant = pkg.ReadInt(),
                Durability = pkg.ReadInt(),
                WorldLevel = pkg.ReadInt(),
                CrafterId = pkg.ReadLong(),
                CustomHash = pkg.ReadInt()
            };
        }

        public bool Equals(ItemSignature other)
        {
            return other != null
                && Quality == other.Quality
                && Variant == other.Variant
                && Durability == other.Durability
                && WorldLevel == other.WorldLevel
                && CrafterId == other.CrafterId
                && CustomHash == other.CustomHash;
        }

        public override bool Equals(object obj) => Equals(obj as ItemSignature);

        public override int GetHashCode()
        {
            // The multiply-and-add may overflow, which only wraps the hash in an unchecked
            // context.
            int h = Quality;
            h = h * 31 + Variant;
            h = h * 31 + Durability;
            h = h * 31 + WorldLevel;
            h = h * 31 + CrafterId.GetHashCode();
            h = h * 31 + CustomHash;
            return h;
        }
    }

    internal static class StorageScanner
    {
        // Every chest of the base this player may read: accessible, inside the radius,
        // and not a tomb, a feast table or a storage extension.
        internal static List<Container> FindBaseContainers(Vector3 center, float radius)
        {
            // Access is checked for the local player, so with none there is nothing to list.
            Player local = Player.m_localPlayer;
            if (local == null) return new List<Container>();

            long playerId = local.GetPlayerID();
            // Comparing squared distances avoids a square root. With radius 10 the limit is 100,
            // and a chest 6 and 8 units away on two axes sits at exactly 100 and is included.
            float radiusSqr = radius * radius;

            // Only Containers currently loaded in the scene are found, in no particular order.
            return Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
                .Where(c => c != null && c.m_nview != null && c.m_nview.IsValid()
                    && IsBaseChest(c)
                    && (c.transform.position - center).sqrMagnitude <= radiusSqr
                    && c.CheckAccess(playerId))
                .ToList();
        }

        /// <summary>
        /// The chest must be a built Piece. Tombstones, feast tables, overridden containers and
        /// storage extensions are excluded, and the StorageExtension check keeps the sorter chest
        /// out as well.
        /// </summary>
        internal static bool IsBaseChest(Container container)
        {
            if (container.m_rootObjectOverride != null) return false;
            if (container.GetComponent<TombStone>() != null) return false;
            if (container.GetComponent<ValdeTra.Tavern.FeastTable>() != null) return false;
            if (container.GetComponent<StorageExtension>() != null) return false;
            return container.GetComponent<Piece>() != null;
        }

        /// <summary>
        /// Reads live inventories rather than saved data, and orders the result by localized name,
        /// ignoring case in the current culture.
        /// </summary>
        internal static List<StoredItem> Summarize(IEnumerable<Container> containers)
        {
            Dictionary<string, StoredItem> byKey = new Dictionary<string, StoredItem>();

            foreach (Container container in containers)
            {
                Inventory inventory = container.GetInventory();
                if (inventory == null) continue;

                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    string key = Key(item);
                    if (!byKey.TryGetValue(key, out StoredItem stored))
                    {
                        stored = new StoredItem
                        {
                            PrefabName = key,
                            Name = Localization.instance.Localize(item.m_shared.m_name),
                            Icon = item.GetIcon()
                        };
                        byKey.Add(key, stored);
                    }

                    stored.Total += item.m_stack;
                    if (!stored.Containers.Contains(container)) stored.Containers.Add(container);
                }
            }

            return byKey.Values.OrderBy(i => i.Name, System.StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        internal static string Key(ItemDrop.ItemData item)
        {
            // Two items with the same drop prefab share one key whatever their quality or wear.
            return item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
        }

        // How much of one item lies in a container.
        internal static int CountIn(Container container, string key)
        {
            Inventory inventory = container.GetInventory();
            if (inventory == null) return 0;

            int total = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (Key(item) == key) total += item.m_stack;
            }
            return total;
        }

        // The picture of a chest kept from one read of its saved data to the next. It is
        // read again when the chest's data revision changes.
        private sealed class SavedChest
        {
            public uint Revision;
            public List<ItemDrop.ItemData> Items;
            /// <summary>
            /// Signatures are cached per item object. A revision change replaces the whole
            /// SavedChest, so no stale signature survives.
            /// </summary>
            public readonly Dictionary<ItemDrop.ItemData, ItemSignature> Signatures = new Dictionary<ItemDrop.ItemData, ItemSignature>();
        }
        /// <summary>
        /// Entries persist across calls and are dropped only by ForgetSaved.
        /// </summary>
        private static readonly Dictionary<ZDOID, SavedChest> Saved = new Dictionary<ZDOID, SavedChest>();

        internal static void ForgetSaved()
        {
            Saved.Clear();
        }

        private static SavedChest SavedOf(Container container)
        {
            ZDO zdo = container != null && container.m_nview != null ? container.m_nview.GetZDO() : null;
            if (zdo == null || !zdo.IsValid()) return null;

            // A cached picture is used only while its revision still matches the chest's current
            // data revision.
            if (Saved.TryGetValue(zdo.m_uid, out SavedChest got) && got.Revision == zdo.DataRevision) return got;

            got = new SavedChest { Revision = zdo.DataRevision };
            try
            {
                // Items come from the chest's saved data, not from the live Inventory that
                // Summarize reads.
                got.Items = ZdoChests.Load(zdo).GetAllItems();
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Storage: a chest's saved items could not be read: " + e.Message);
                // The empty list is cached under this revision, so a failed read is not retried
                // until the revision changes.
                got.Items = new List<ItemDrop.ItemData>();
            }
            Saved[zdo.m_uid] = got;
            return got;
        }

        // A sum over these chests' ids and data revisions, so a caller can tell whether
        // anything saved somewhere changed since his last look.
        internal static int RevisionsOf(IEnumerable<Container> containers)
        {
            // The result depends on order, so the same chests given in a different order give
            // another number. A chest without data still shifts the sum by the multiply.
            int sum = 17;
            foreach (Container c in containers)
            {
                ZDO zdo = c != null && c.m_nview != null ? c.m_nview.GetZDO() : null;
                sum = sum * 31 + (zdo != null ? zdo.m_uid.GetHashCode() * 7 + (int)zdo.DataRevision : 0);
            }
            return sum;
        }

        // What is stored for one item, as distinct items.
        internal static List<ItemInstance> Instances(IEnumerable<Container> containers, string key)
        {
            // The dictionary finds an existing group, and the list keeps groups in first-seen
            // order before the final sort.
            Dictionary<ItemSignature, ItemInstance> bySignature = new Dictionary<ItemSignature, ItemInstance>();
            List<ItemInstance> result = new List<ItemInstance>();

            foreach (Container container in containers)
            {
                SavedChest chest = SavedOf(container);
                if (chest == null) continue;

                foreach (ItemDrop.ItemData item in chest.Items)
                {
                    if (Key(item) != key) continue;

                    if (!chest.Signatures.TryGetValue(item, out ItemSignature sig))
                        chest.Signatures[item] = sig = ItemSignature.Of(item);

                    if (!bySignature.TryGetValue(sig, out ItemInstance inst))
                    {
                        // The first stack with a new signature becomes the representative item.
                        inst = new ItemInstance { Signature = sig, Item = item };
                        bySignature.Add(sig, inst);
                        result.Add(inst);
                    }

                    inst.Amount += item.m_stack;
                    inst.Stacks += 1;
                }
            }

            // Higher quality comes first, then higher durability, then crafter name; e.g. quality
            // 3 at 80 comes before quality 3 at 50, which comes before quality 2.
            return result.OrderByDescending(r => r.Signature.Quality)
                .ThenByDescending(r => r.Signature.Durability)
                .ThenBy(r => r.Item.m_crafterName ?? "", System.StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        // The few items a container holds the most of.
        internal static List<KeyValuePair<string, int>> TopItems(Container container, int count)
        {
            Inventory inventory = container.GetInventory();
            if (inventory == null) return new List<KeyValuePair<string, int>>();

            return inventory.GetAllItems()
                .GroupBy(i => i.m_shared.m_name)
                .Select(g => new KeyValuePair<string, int>(Localization.instance.Localize(g.Key), g.Sum(i => i.m_stack)))
                .OrderByDescending(p => p.Value)
                .Take(count)
                .ToList();
        }
    }
}

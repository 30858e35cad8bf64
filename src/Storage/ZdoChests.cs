using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValdeTra.Storage
{
    /// <summary>
    /// Chests handled as data, by reading and editing their ZDOs. Also covers who may use a
    /// chest: its privacy, and the wards around it.
    /// </summary>
    internal static class ZdoChests
    {
        /// <summary>
        /// Values read once from a chest prefab's Container; Info fills and caches them per prefab
        /// hash.
        /// </summary>
        internal sealed class ChestInfo
        {
            public string Name;
            public int Width;
            public int Height;
            public bool CheckGuard;
            public bool Private;
        }

        /// <summary>
        /// Also caches null for hashes that are not chests, so such a prefab is looked up only once
        /// until Reset.
        /// </summary>
        private static readonly Dictionary<int, ChestInfo> Infos = new Dictionary<int, ChestInfo>();
        private static int _sorterHash;
        /// <summary>
        /// Computed on first use; 0 means not yet computed.
        /// </summary>
        internal static int SorterHash => _sorterHash != 0 ? _sorterHash
            : _sorterHash = StringExtensionMethods.GetStableHashCode("LC_StorageSorter");

        /// <summary>
        /// Empties every cache here, including the ward radius map, so each is rebuilt on next use.
        /// </summary>
        internal static void Reset()
        {
            Infos.Clear();
            Counts.Clear();
            _wards = null;
            StackLimits.Reset();
        }

        /// <summary>The chest prefab's face (null: not a chest).</summary>
        internal static ChestInfo Info(int prefabHash)
        {
            if (Infos.TryGetValue(prefabHash, out ChestInfo info)) { return info; }

            // With no ZNetScene this yields null, and that null is cached too: the hash reads as
            // not a chest until Reset.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabHash) : null;
            Container container = prefab != null ? prefab.GetComponent<Container>() : null;
            // Only built pieces with their own Container count; containers with a root override,
            // tombstones and feast tables are left out.
            if (container != null && container.m_rootObjectOverride == null && prefab.GetComponent<Piece>() != null
                && prefab.GetComponent<TombStone>() == null && prefab.GetComponent<Tavern.FeastTable>() == null)
            {
                info = new ChestInfo
                {
                    Name = container.m_name, Width = container.m_width, Height = container.m_height,
                    CheckGuard = container.m_checkGuardStone, Private = container.m_privacy == Container.PrivacySetting.Private
                };
            }
            Infos[prefabHash] = info;
            return info;
        }

        internal static bool IsSorter(ZDO zdo)
        {
            return zdo != null && zdo.GetPrefab() == SorterHash;
        }

        internal static bool IsBaseChest(ZDO zdo)
        {
            return zdo != null && zdo.IsValid() && !IsSorter(zdo) && Info(zdo.GetPrefab()) != null;
        }

        internal static bool InUse(ZDO zdo)
        {
            return zdo.GetInt(ZDOVars.s_inUse, 0) == 1;
        }

        /// <summary>The chest's grid (width by height, empty when never filled), grown to fit.</summary>
        internal static Inventory Load(ZDO zdo)
        {
            ChestInfo info = Info(zdo.GetPrefab());
            // A prefab that is not a chest falls back to an 8 by 4 grid named "chest".
            Inventory inventory = new Inventory(info?.Name ?? "chest", null,
                info != null ? info.Width : 8, info != null ? info.Height : 4);
            byte[] data = zdo.GetByteArray(ZDOVars.s_items);
            if (data == null) { return inventory; }

            StackLimits.Load(inventory, data);
            // Grows the grid so no item sits outside it: an item at m_gridPos.y 5 in a 4-row grid
            // makes the height 6.
            int height = inventory.GetHeight();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                height = Mathf.Max(height, item.m_gridPos.y + 1);
            }
            inventory.SetHeight(height);
            return inventory;
        }

        /// <summary>The chest's grid for editing, or null when the chest holds items this game
        /// does not know (saving the loaded grid would drop them).</summary>
        internal static Inventory LoadForWrite(ZDO zdo)
        {
            Inventory inventory = Load(zdo);
            // CountsOf counts the stacks straight from the raw data; fewer loaded stacks than that
            // means some did not load, and saving would lose them.
            if (inventory.NrOfItems() != CountsOf(zdo).Stacks)
            {
                Plugin.Log.LogWarning($"Storage: a chest at {zdo.GetPosition()} holds items unknown to this game; it is not touched");
                return null;
            }
            return inventory;
        }

        internal static void Save(ZDO zdo, Inventory inventory)
        {
            // Replaces the chest's whole item data with the grid's.
            zdo.Set(ZDOVars.s_items, Bytes(inventory));
        }

        internal static byte[] Bytes(Inventory inventory)
        {
            ZPackage package = new ZPackage();
            inventory.Save(package);
            return package.GetArray();
        }

        /// <summary>What a chest holds, per prefab hash and per (prefab, world level, quality),
        /// cached under the chest's ZDO until its data revision changes.</summary>
        internal static CountCache CountsOf(ZDO zdo)
        {
            // A hit only while the ZDO's data revision is the one counted.
            if (Counts.TryGetValue(zdo.m_uid, out CountCache cached) && cached.Revision == zdo.DataRevision)
            {
                return cached;
            }
            // The same CountCache object is reused and refilled, so a reference kept by a caller
            // sees the recount.
            if (cached == null) { Counts[zdo.m_uid] = cached = new CountCache(); }
            cached.Revision = zdo.DataRevision;
            cached.Stacks = 0;
            cached.ByPrefab.Clear();
            cached.Kinds.Clear();

            byte[] data = zdo.GetByteArray(ZDOVars.s_items);
            // No item data gives an empty count: 0 stacks, no entries.
            if (data == null) { return cached; }

            // The fast path: read the items straight from the package, with their prefab hashes.
            try
            {
                ZPackage package = new ZPackage(data);
                Version.Item version = (Version.Item)package.ReadInt();
                // Older data versions skip this path and are counted through Load below.
                if (version >= Version.Item.Vegvisir)
                {
                    int count = package.ReadUShort();
                    for (int index = 0; index < count; index++)
                    {
                        (int prefabHash, ItemDrop.ItemData item) = ItemDrop.ItemData.Load(package, version);
                        // Items read with a prefab hash of 0 are not counted.
                        if (prefabHash != 0) { cached.Add(prefabHash, item); }
                    }
                    return cached;
                }
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("Storage: could not count a chest's items: " + error.Message);
                // A read error drops the partial counts; the slow path below counts everything
                // again.
                cached.Stacks = 0;
                cached.ByPrefab.Clear();
                cached.Kinds.Clear();
            }

            // Slow path: the hash comes from the drop prefab's name, and items without a drop
            // prefab are not counted.
            foreach (ItemDrop.ItemData item in Load(zdo).GetAllItems())
            {
                if (item.m_dropPrefab != null) { cached.Add(StringExtensionMethods.GetStableHashCode(item.m_dropPrefab.name), item); }
            }
            return cached;
        }

        /// <summary>Drops the cached count of a removed chest.</summary>
        internal static void Forget(ZDOID id)
        {
            Counts.Remove(id);
        }

        internal sealed class CountCache
        {
            public uint Revision;
            public int Stacks;
            public readonly Dictionary<int, int> ByPrefab = new Dictionary<int, int>();
            /// <summary>Per (prefab, world level, quality): total amount and number of stacks.</summary>
            public readonly Dictionary<(int prefabHash, int worldLevel, int quality), (int amount, int stacks)> Kinds = new Dictionary<(int, int, int), (int, int)>();

            /// <summary>
            /// Stacks of 20 and 30 of one prefab, world level and quality give ByPrefab 50 and
            /// Kinds (50, 2).
            /// </summary>
            internal void Add(int hash, ItemDrop.ItemData item)
            {
                Stacks++;
                ByPrefab.TryGetValue(hash, out int amount);
                ByPrefab[hash] = amount + item.m_stack;
                Kinds.TryGetValue((hash, item.m_worldLevel, item.m_quality), out (int, int) kind);
                Kinds[(hash, item.m_worldLevel, item.m_quality)] = (kind.Item1 + item.m_stack, kind.Item2 + 1);
            }
        }

        /// <summary>
        /// Scratch shared by every Near call, so a match predicate must not call Near itself.
        /// </summary>
        private static readonly HashSet<ZoneSystem.SectorIndex> Visited = new HashSet<ZoneSystem.SectorIndex>();
        private static readonly List<ZDO> SectorTemp = new List<ZDO>();
        private static readonly Dictionary<ZDOID, CountCache> Counts = new Dictionary<ZDOID, CountCache>();

        /// <summary>The objects of a point's surroundings, gathered per sector, and those that
        /// match (FindObjects has no query, and its list is filled without clearing it); flat
        /// measures the distance in XZ alone.</summary>
        internal static void Near(Vector3 center, float radius, List<ZDO> result, Predicate<ZDO> match, bool flat = false)
        {
            if (ZDOMan.instance == null || ZoneSystem.instance == null) { return; }
            Vector2s zone = ZoneSystem.GetZone(center);
            // Zones to each side, with one extra: a radius of 30 and a zone size of 64 give
            // ceil(0.47) + 1 = 2, a 5 by 5 block of zones.
            int reach = Mathf.CeilToInt(radius / ZoneSystem.instance.m_zoneSize) + 1;
            float radiusSq = radius * radius;
            Visited.Clear();
            SectorTemp.Clear();
            for (int x = zone.x - reach; x <= zone.x + reach; x++)
            {
                for (int y = zone.y - reach; y <= zone.y + reach; y++)
                {
                    // Visited keeps a sector from being added twice.
                    ZDOMan.instance.FindObjects(new Vector2s(x, y), SectorTemp, Visited);
                }
            }
            foreach (ZDO candidate in SectorTemp)
            {
                // This distance is 3D, height included, unless flat; ward coverage in WardAllows
                // uses the XZ distance.
                if (candidate != null && candidate.IsValid() && (flat ? Utils.DistanceXZ(candidate.GetPosition(), center) <= radius
                    : (candidate.GetPosition() - center).sqrMagnitude <= radiusSq) && match(candidate))
                {
                    result.Add(candidate);
                }
            }
            // Cleared so the scratch list keeps no ZDOs between calls.
            SectorTemp.Clear();
        }

        /// <summary>May this player use this chest: it is not private to another, and, when
        /// its face checks for wards, the wards around it admit the player.</summary>
        internal static bool CanAccess(ZDO chest, long playerId)
        {
            ChestInfo info = Info(chest.GetPrefab());
            if (info == null) { return false; }
            // A private chest is only for its creator; a chest with no creator stored reads 0.
            if (info.Private && chest.GetLong(ZDOVars.s_creator, 0L) != playerId) { return false; }
            return !info.CheckGuard || WardAllows(chest.GetPosition(), playerId);
        }

        /// <summary>The wards of the game (found once, then by list): the prefab-to-radius map.</summary>
        private static Dictionary<int, float> _wards;

        /// <summary>Does an enabled ward covering this point admit this player? True when one
        /// of them does or none covers the point; false when only refusing ones cover it.</summary>
        internal static bool WardAllows(Vector3 point, long playerId)
        {
            if (_wards == null)
            {
                _wards = new Dictionary<int, float>();
                if (ZNetScene.instance != null)
                {
                    foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                    {
                        if (prefab != null && prefab.GetComponent<PrivateArea>() is PrivateArea area)
                        {
                            _wards[StringExtensionMethods.GetStableHashCode(prefab.name)] = area.m_radius;
                        }
                    }
                }
            }
            // With no ward prefabs in the game, every point is allowed.
            if (_wards.Count == 0) { return true; }
            float reach = 0f;
            // The search radius is the largest ward radius, plus 1 as margin.
            foreach (float radius in _wards.Values) { reach = Mathf.Max(reach, radius); }

            WardTemp.Clear();
            // Flat, as each ward's own XZ radius is checked below: a ward high above or below
            // the point still covers it.
            Near(point, reach + 1f, WardTemp, z => _wards.ContainsKey(z.GetPrefab()), flat: true);
            bool denied = false;
            foreach (ZDO ward in WardTemp)
            {
                // Disabled wards are ignored, as are wards whose own radius does not reach the
                // point (XZ distance, strictly less).
                if (!ward.GetBool(ZDOVars.s_enabled, false) || Utils.DistanceXZ(ward.GetPosition(), point) >= _wards[ward.GetPrefab()]) { continue; }
                // One admitting ward is enough, even with refusing ones also covering the point.
                if (ward.GetLong(ZDOVars.s_creator, 0L) == playerId || Permitted(ward, playerId)) { WardTemp.Clear(); return true; }
                denied = true;
            }
            WardTemp.Clear();
            return !denied;
        }
        private static readonly List<ZDO> WardTemp = new List<ZDO>();

        private static bool Permitted(ZDO ward, long playerId)
        {
            int count = ward.GetInt(ZDOVars.s_permitted, 0);
            for (int index = 0; index < count; index++)
            {
                // Permitted players are stored under "pu_id0" to "pu_id" + (count - 1).
                if (ward.GetLong("pu_id" + index, 0L) == playerId) { return true; }
            }
            return false;
        }
    }
}

/*
 * A placeable accessory that adds itself to a static list while its network object has a ZDO.
 * StorageLevels reads that list to count it toward a nearby table's level, matching it by its
 * Grants value. Hovering over it finds the table it is attached to, draws a temporary connection
 * object to that table, and reports whether it is connected, a duplicate or out of range. The
 * connection object is created once, re-stretched on each call, and destroyed by a timed
 * HideConnection or when the extension is destroyed.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValdeTra.Storage
{
    /// <summary>
    /// An accessory that upgrades a nearby storage table.
    /// </summary>
    internal sealed class StorageExtension : MonoBehaviour, Hoverable
    {
        internal static readonly List<StorageExtension> Loaded = new List<StorageExtension>();

        /// <summary>
        /// Which extension kind this is. Attached counts it only if the value is between 2 and
        /// MaxLevel.
        /// </summary>
        public int Grants;
        public GameObject ConnectionPrefab;

        private const float ConnectionHeight = 0.8f;
        private ZNetView _nview;
        private GameObject _connection;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            if (_nview == null || _nview.GetZDO() == null) return;
            Loaded.Add(this);
        }

        private void OnDestroy()
        {
            Loaded.Remove(this);
            HideConnection();
        }

        internal bool IsValid => _nview != null && _nview.IsValid();
        /// <summary>
        /// The point 0.8 units above the pivot in local space, where the connection line starts.
        /// </summary>
        internal Vector3 ConnectionPoint => transform.TransformPoint(new Vector3(0f, ConnectionHeight, 0f));

        internal void ShowConnection(Vector3 target, float timeout = 1f)
        {
            if (ConnectionPrefab == null) return;
            Vector3 from = ConnectionPoint;
            if (_connection == null) _connection = Instantiate(ConnectionPrefab, from, Quaternion.identity);
            Vector3 span = target - from;
            _connection.transform.position = from;
            // The prefab is stretched along its local z axis: it is turned toward the target and
            // its z scale is set to the distance, so a target 5 units away gives a scale of (1, 1,
            // 5).
            _connection.transform.rotation = Quaternion.LookRotation(span.normalized);
            _connection.transform.localScale = new Vector3(1f, 1f, span.magnitude);
            // Rescheduling on every call keeps the line visible while calls continue. It
            // disappears timeout seconds after the last call.
            CancelInvoke(nameof(HideConnection));
            Invoke(nameof(HideConnection), timeout);
        }

        internal void HideConnection()
        {
            if (_connection != null) Destroy(_connection);
            _connection = null;
        }

        public string GetHoverName() => StorageLevels.ExtensionName(Grants);

        public float GetHoverOffset() => 0f;

        public string GetHoverText()
        {
            var tables = StorageLevels.TablesInRange(transform.position);
            // mine is a table for which Attached chose this very extension for its kind.
            var mine = tables.FirstOrDefault(t =>
                StorageLevels.Attached(t.transform.position).TryGetValue(Grants, out var e) && e == this);
            // If no table chose this extension but one is in range, a closer extension of the same
            // kind won, so this one is shown as a duplicate.
            var nearest = mine ?? tables.FirstOrDefault();
            if (nearest != null) ShowConnection(nearest.ConnectionPoint, 1f);
            string status = mine != null
                ? $"<color=#8fe070>{Loc.T($"Подключено к столу склада (уровень {mine.Level})", $"Connected to a storage table (level {mine.Level})")}</color>"
                : nearest != null
                    ? $"<color=#e0a040>{Loc.T("Лишнее: у этого стола уже есть такое", "Duplicate: this table already has one")}</color>"
                    : $"<color=#e06050>{Loc.T($"Нет стола склада ближе {PackConfig.ExtensionRange.Value:0} м", $"No storage table within {PackConfig.ExtensionRange.Value:0} m")}</color>";
            return GetHoverName() + "\n" +
                   Loc.T($"Расширение склада: уровень {Grants}", $"Storage extension: level {Grants}") +
                   "\n" + status;
        }
    }
}

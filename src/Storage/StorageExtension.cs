using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValdeTra.Storage;

/// A placed upgrade part for a storage table. It grants one level, named by
/// StorageLevels.ExtensionName. A part mounts to the nearest table within
/// range that has no part of its kind yet.
///
/// Hovering a part shows its status and draws a connection line to the
/// table it belongs to, or to the nearest table.
internal sealed class StorageExtension : MonoBehaviour, Hoverable
{
    // Which upgrade this part grants - StorageLevels.ExtensionName names it.
    public int Grants;
    // The link drawn to the parent table on hover; assigned on the prefab.
    public GameObject ConnectionPrefab;

    /// <summary>
    /// Height above the part's pivot where the connection line starts.
    /// </summary>
    private const float ConnectionHeight = 0.8f;
    private ZNetView _nview;
    private GameObject _connection;
    private string _hoverText;
    private float _hoverAt = -1;

    internal static readonly List<StorageExtension> Loaded = new();

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        // A part without a network object or ZDO is never added to Loaded, so TablesInRange,
        // Attached and the level count never see it.
        if (_nview == null || _nview.GetZDO() == null) return;
        Loaded.Add(this);
    }

    private void OnDestroy()
    {
        Loaded.Remove(this);
        HideConnection();
    }

    internal bool IsValid => _nview != null && _nview.IsValid();
    internal Vector3 ConnectionPoint =>
        transform.TransformPoint(new Vector3(0, ConnectionHeight, 0));

    /// Draws the connection line down to a table's connection point.
    internal void ShowConnection(Vector3 target, float timeout = 1.0f)
    {
        if (ConnectionPrefab == null) return;
        var from = ConnectionPoint;
        // One line object per part is kept and moved on each call, so repeated hovers do not pile
        // up copies.
        if (_connection == null)
            _connection = Object.Instantiate(ConnectionPrefab, from,
                Quaternion.identity);
        var delta = target - from;
        _connection.transform.position = from;
        _connection.transform.rotation = Quaternion.LookRotation(delta.normalized);
        // Stretches the prefab along its local z by the distance. A table point 3 m away gives
        // scale (1, 1, 3).
        _connection.transform.localScale = new Vector3(1, 1, delta.magnitude);
        // Restarting the timer on every call means the line disappears timeout seconds after the
        // last hover, not the first.
        CancelInvoke(nameof(HideConnection));
        Invoke(nameof(HideConnection), timeout);
    }

    internal void HideConnection()
    {
        if (_connection != null) Object.Destroy(_connection);
        _connection = null;
    }

    // Hoverable interface

    public string GetHoverName() => StorageLevels.ExtensionName(Grants);

    public float GetHoverOffset() => 0;

    public string GetHoverText()
    {
        // Cached for half a second. The table scans and the line redraw then run at most about
        // twice a second per hovered part.
        if (_hoverText != null && Time.time - _hoverAt < 0.5f) return _hoverText;
        _hoverAt = Time.time;
        return _hoverText = GetHoverName() + "\n" + StatusText();
    }

    internal string StatusText()
    {
        var tables = StorageLevels.TablesInRange(transform.position);
        // The parent is the table whose attached part of this kind is this very object. Being in
        // range alone is not enough.
        var parent = tables.FirstOrDefault(t =>
            StorageLevels.Attached(t.transform.position)
                .TryGetValue(Grants, out var e) && e == this);
        var nearest = parent ?? tables.FirstOrDefault();

        // Hovering the part shows the link it actually has: to its table when
        // mounted, otherwise toward the nearest table.
        if (nearest != null) ShowConnection(nearest.ConnectionPoint);

        // Tables in range but no parent means another part of the same kind is closer to each of
        // them, so this one reads as a duplicate.
        var line = parent != null
            ? "<color=#8fe070>" + Loc.T(
                $"Подключено к столу склада (уровень {parent.Level})",
                $"Connected to a storage table (level {parent.Level})") + "</color>"
            : nearest != null
                ? "<color=#e0a040>" + Loc.T(
                    "Лишнее: у этого стола уже есть такое",
                    "Duplicate: this table already has one") + "</color>"
                : "<color=#e06050>" + Loc.T(
                    $"Нет стола склада ближе {PackConfig.ExtensionRange.Value:0} м",
                    $"No storage table within {PackConfig.ExtensionRange.Value:0} m") + "</color>";
        return Loc.T($"Расширение склада: уровень {Grants}",
                     $"Storage extension: level {Grants}") + "\n" + line;
    }
}

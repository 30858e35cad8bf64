using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using ValdeTra.Models;
using ValdeTra.Storage;
using UnityEngine;

namespace ValdeTra.Tavern;

/// <summary>
/// The feast table: a chest with six slots whose dishes are shown on the table, and eight
/// seats for the guests. With three or more different dishes near a tavern whose counter
/// is level 3, raising a cup of tavern mead starts a feast toast.
/// </summary>
[HarmonyPatch]
internal sealed class FeastTable : MonoBehaviour
{
    private const string BasePrefab = "piece_chest_wood";
    private const string ModelName = "feast_table";
    internal const string EatRpc = "LC_FeastEat";
    internal const int Slots = 6;
    internal const int MinDishes = 3;
    private ZNetView _nview;
    private Container _container;
    /// <summary>The six hand-modelled slots, found by name once.</summary>
    private const int Places = 6;
    private static Vector3[] _places;
    private readonly string[] _shown = new string[Places];
    private readonly GameObject[] _dishes = new GameObject[Places];
    /// <summary>The box a shown dish is fitted into, and how often the slots are looked at.</summary>
    private const float DishWidth = 0.26f, DishHeight = 0.22f, LookInterval = 0.5f;
    private float _nextLook;

    private static Vector3 Place(int index)
    {
        // Built lazily on first use, after the scale is known; a missing Dish_n anchor falls back
        // to a row 0.6 m apart along x from -1.5 m, alternating 15 cm front and back.
        if (_places == null)
        {
            _places = new Vector3[Places];
            for (int i = 0; i < Places; i++)
            {
                Transform anchor = ModelLibrary.Anchor(ModelName, "Dish_" + (i + 1));
                // Anchor positions are in the unscaled model's space, so they are multiplied by
                // the fitted scale.
                _places[i] = anchor != null
                    ? anchor.localPosition * _scale
                    : new Vector3(-1.5f + i * 0.6f, TableHeight, i % 2 == 0 ? 0.15f : -0.15f);
            }
        }
        return _places[index];
    }

    private void Update()
    {
        // Slots are compared only every half second and never on a headless server, where nothing
        // is drawn.
        if (Time.time < _nextLook || UiState.Headless || _nview == null || !_nview.IsValid())
            return;
        _nextLook = Time.time + LookInterval;
        Inventory inv = _container != null ? _container.GetInventory() : null;
        if (inv == null)
            return;

        for (int i = 0; i < Places; i++)
        {
            ItemDrop.ItemData item = inv.GetItemAt(i, 0);
            string kind = item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            // Only a slot whose item kind changed is rebuilt; an empty slot has kind null and just
            // drops its old dish.
            if (kind == _shown[i])
                continue;
            if (_dishes[i] != null)
                Destroy(_dishes[i]);
            _dishes[i] = kind != null ? ShowDish(kind, i) : null;
            _shown[i] = kind;
        }
    }

    /// <summary>A copy of the slot's item, turned, scaled into the dish box and set on its place.</summary>
    private GameObject ShowDish(string kind, int index)
    {
        // Instantiating a copy of a networked prefab would otherwise set up a ZNetView and its ZDO
        // for a purely visual dish; the flag is reset in finally so a failed copy cannot leave
        // every later spawn in the game without network init.
        ZNetView.m_forceDisableInit = true;
        GameObject obj;
        try { obj = Kitbash.CopyVisual(kind, transform, "Dish_" + (index + 1)); }
        finally { ZNetView.m_forceDisableInit = false; }
        if (obj == null) return null;

        // squeezed into a 26 × 22 × 26 cm box at the table's scale, never more than doubled
        Transform t = obj.transform;
        // Each slot turns its dish by a different 57° step, so six equal dishes do not all face
        // the same way.
        t.localRotation = Quaternion.Euler(0f, index * 57f, 0f);
        t.localScale = Vector3.one;
        Bounds b = Kitbash.LocalBounds(obj);
        float footprint = Mathf.Max(b.size.x, b.size.z);
        // The smaller of the width and height factors keeps the whole dish inside the box, capped
        // at 2 so tiny items are not blown up; a 0.13 m wide, 0.05 m high item at scale 1 gives
        // min(2, 4.4, 2) = 2.
        float scale = Mathf.Min(footprint > 0.001f ? DishWidth * _scale / footprint : 1f,
            b.size.y > 0.001f ? DishHeight * _scale / b.size.y : 1f, 2f);
        t.localScale = Vector3.one * scale;
        Vector3 at = Place(index);
        // The bounds centre is rotated and scaled the same way as the dish, so subtracting it
        // centres the mesh itself on the slot rather than its pivot.
        Vector3 center = t.localRotation * (b.center * scale);
        // the dish sits on the surface (its parts' bottom turned level) and centred on the slot
        t.localPosition = new Vector3(at.x - center.x, at.y - b.min.y * scale, at.z - center.z);
        return obj;
    }

    // ---- the toast -------------------------------------------------------------------

    /// <summary>Applies the configured recipe and the description to the piece.</summary>
    internal static void ApplySettings()
        => PieceUtil.ApplyRecipe("LC_FeastTable", PackConfig.FeastTableRecipe.Value, Description);

    private static string Description => Loc.T(
        $"Стол на {Slots} блюд и {Seats} мест. Разложите {MinDishes} и больше разных блюд у таверны " +
        "со стойкой 3-го уровня и поднимите кубок медовухи таверны — начнётся пир. Чем больше " +
        "гостей, тем он сильнее; одному кубок поднимет Сигрун.",
        $"Holds {Slots} dishes and seats {Seats}. Lay out {MinDishes} or more different dishes near a " +
        "tavern whose counter is level 3 and raise a cup of tavern mead to start a feast. The " +
        "more guests, the stronger it is; a lone guest drinks with Sigrun.");

    internal static void AddPiece()
    {
        // bound only once the game has loaded (can come up after Start)
        PrefabManager.OnVanillaPrefabsAvailable -= AddPiece;

        var config = new PieceConfig
        {
            Name = Loc.T("Пиршественный стол", "Feast table"),
            Description = Description,
            PieceTable = PieceTables.Hammer,
            Category = PieceCategories.Furniture,
            Usage = new[] { PieceUsages.Furniture },
            // a feast table is a table: the typed recipe, built at a workbench
            CraftingStation = CraftingStations.Workbench,
            Requirements = StoragePieces.ParseRecipe(PackConfig.FeastTableRecipe.Value)
        };
        var piece = new CustomPiece("LC_FeastTable", BasePrefab, config);
        if (!piece.IsValid())
        {
            Plugin.Log.LogError("Could not create the feast table from " + BasePrefab);
            return;
        }

        GameObject prefab = piece.PiecePrefab;

        Container container = prefab.GetComponent<Container>();
        if (container != null)
        {
            container.m_name = Loc.T("Пиршественный стол", "Feast table");
            // One row of six: Update reads slots (i, 0) for i below Places, so width and Places
            // must stay equal.
            container.m_width = Slots;
            container.m_height = 1;
            // the chest's lid animation shows nothing on a table
            container.m_open = null;
            container.m_closed = null;
        }

        // our own model instead of the chest: one fitting pass onto the vanilla table
        // (ModelLibrary first — an artist's feast_table scene replaces the kitbash)
        LogVanillaSizes();
        // Fitting and seats only follow an artist model; the kitbashed table keeps its own size
        // and has no seats.
        if (BuildModel(prefab))
        {
            FitToVanilla(prefab);
            AddSeats(prefab);
        }

        // and the toast on top of the chest's own use
        prefab.AddComponent<FeastTable>();

        // the comfort of the long heavy table
        ComfortLikeLongTable(piece.Piece);
        // the toast counts the comfort of the benches themselves
        BenchComfortFromVanilla();
        PieceUtil.RenderIcon(piece.Piece);
        PieceManager.Instance.AddPiece(piece);

        ApplySettings();
    }

    /// <summary>True when an artist build was dropped into ValdeTra/Models/feast_table;
    /// otherwise the table is kitbashed from vanilla pieces.</summary>
    private static bool BuildModel(GameObject prefab)
    {
        // An artist model wins over the kitbash and is reported by returning true; the kitbash
        // returns false.
        if (ModelLibrary.TryApply(prefab, ModelName, out _))
            return true;

        GameObject model = Kitbash.PrepareRoot(prefab, "feast table");
        Transform root = model.transform;

        // the long table, or two small ones end to end, and a bench along each side
        GameObject table = Kitbash.CopyVisual("piece_table_oak", root, "Table");
        // Without the long oak table, two small tables each half the length stand end to end at ±1
        // m.
        if (table != null)
            FitLong(table, new Vector3(0f, TableHeight / 2f, 0f), new Vector3(TableLength, TableHeight, TableWidth));
        else
            for (int i = -1; i <= 1; i += 2)
                FitLong(Kitbash.CopyVisual("piece_table", root, "Table" + i),
                    new Vector3(i * TableLength / 4f, TableHeight / 2f, 0f),
                    new Vector3(TableLength / 2f, TableHeight, TableWidth));
        for (int i = -1; i <= 1; i += 2)
            FitLong(Kitbash.CopyVisual("piece_bench01", root, i < 0 ? "BenchFront" : "BenchBack"),
                new Vector3(0f, 0.25f, i * 0.95f),
                new Vector3(TableLength - 0.4f, 0.5f, 0.45f));

        // the dishes along the table: meat, bread, fish and the mead
        Kitbash.Upright(Kitbash.CopyVisual("CookedMeat", root, "DishMeat"), new Vector3(-1.2f, TableHeight, 0.10f), 0.12f, 30f);
        Kitbash.Upright(Kitbash.CopyVisual("Bread", root, "DishBread"), new Vector3(-0.4f, TableHeight, -0.15f), 0.15f, -15f);
        Kitbash.Upright(Kitbash.CopyVisual("FishCooked", root, "DishFish"), new Vector3(0.5f, TableHeight, 0.12f), 0.10f, 70f);
        Kitbash.Upright(Kitbash.CopyVisual("MeadTasty", root, "Mead"), new Vector3(1.3f, TableHeight, -0.10f), 0.30f, 0f);

        // The box spans twice the table width so both benches fit inside the piece.
        Kitbash.Finish(prefab, model, new Vector3(0f, TableHeight / 2f, 0f), new Vector3(TableLength, TableHeight, 2 * TableWidth));
        return false;
    }

    /// <summary>Logs the size, top, comfort and seat of the vanilla pieces the feast table
    /// is fitted to.</summary>
    private static void LogVanillaSizes()
    {
        foreach (string name in new[] { "piece_table_oak", "piece_table", "piece_bench01", "piece_chair", "piece_blackmarble_table" })
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            if (prefab == null)
                continue;
            float top = VanillaTop(prefab, out Bounds bounds);
            Piece piece = prefab.GetComponent<Piece>();
            Chair chair = prefab.GetComponentInChildren<Chair>(true);
            Plugin.Log.LogInfo($"Vanilla size {name}: {bounds.size.x:0.00} × {bounds.size.y:0.00} × {bounds.size.z:0.00} m (W×H×D), top at {top:0.00} m"
                + (piece != null ? $", comfort {piece.m_comfort} ({piece.m_comfortGroup})" : "")
                + (chair != null && chair.m_attachPoint != null
                    ? $", sits at {prefab.transform.InverseTransformPoint(chair.m_attachPoint.position)} ({chair.m_attachAnimation}, " +
                      $"use {chair.m_useDistance:0.0} m, stands up at {chair.m_detachOffset})"
                    : ""));
        }
    }

    /// <summary>The height of the piece's top in its own local space, measured on its intact
    /// model when it has one.</summary>
    private static float VanillaTop(GameObject prefab, out Bounds bounds)
    {
        WearNTear wear = prefab.GetComponent<WearNTear>();
        GameObject model = wear != null && wear.m_new != null ? wear.m_new : prefab;
        bounds = Kitbash.LocalBounds(model);
        // The top is measured on the undamaged WearNTear model when there is one, so damage states
        // do not change it.
        return prefab.transform.InverseTransformPoint(model.transform.TransformPoint(bounds.max)).y;
    }

    /// <summary>Fits a part into the box, turned when its longer side runs along z.</summary>
    private static void FitLong(GameObject part, Vector3 center, Vector3 size)
    {
        if (part == null)
            return;
        Bounds b = Kitbash.LocalBounds(part);
        // Parts whose long side runs along z are turned 90° and get the box with x and z swapped,
        // so they lie along the table.
        bool longInZ = b.size.z > b.size.x;
        Kitbash.Fit(part, center, longInZ ? new Vector3(size.z, size.y, size.x) : size, longInZ ? 90f : 0f, true);
    }

    /// <summary>
    /// The model is scaled so its tabletop is as high as the long heavy table's, clamped to
    /// <see cref="MinScale"/>–<see cref="MaxScale"/>. The scale goes onto the model and its
    /// colliders; the dish places and the seats are multiplied by it.
    /// </summary>
    private static float _scale = 1f;
    private const float TableLength = 4f, TableHeight = 0.9f, TableWidth = 1.2f;
    private const float MinScale = 0.7f, MaxScale = 1.6f;

    private static void FitToVanilla(GameObject prefab)
    {
        // Reset each time so a failed measurement leaves scale 1 rather than a stale value.
        _scale = 1f;
        Transform model = prefab.transform.Find("LC_Model");
        Transform colliders = prefab.transform.Find("LC_Collider");
        GameObject reference = PrefabManager.Instance.GetPrefab("piece_table_oak");
        if (model == null || reference == null)
        {
            Plugin.Log.LogWarning("Feast table: no long heavy table in the game, the model keeps its own size");
            return;
        }
        float vanillaTop = VanillaTop(reference, out Bounds vanillaBounds);
        float ours = TabletopHeight(prefab, model);
        // Below 10 cm a measurement is taken as failed and the model keeps its size.
        if (ours < 0.1f || vanillaTop < 0.1f)
        {
            Plugin.Log.LogWarning($"Feast table: tabletop not measured (ours {ours:0.00} m, vanilla {vanillaTop:0.00} m), the model keeps its own size");
            return;
        }
        // For example a vanilla top at 0.95 m over ours at 0.80 m gives 1.1875; a ratio of 2.5 is
        // clamped to 1.6.
        _scale = Mathf.Clamp(vanillaTop / ours, MinScale, MaxScale);
        foreach (Transform container in new[] { model, colliders })
            if (container != null)
            {
                // Positions scale with sizes so model and colliders keep their place relative to
                // the prefab root.
                container.localPosition *= _scale;
                container.localScale *= _scale;
            }
        Bounds b = Kitbash.LocalBounds(prefab);
        Plugin.Log.LogInfo($"Feast table: vanilla long table {vanillaBounds.size.x:0.00} × {vanillaBounds.size.y:0.00} × {vanillaBounds.size.z:0.00} m, " +
            $"top at {vanillaTop:0.00} m; our tabletop at {ours:0.00} m → scale {_scale:0.###} (clamped to {MinScale}–{MaxScale}), " +
            $"now {b.size.x:0.00} × {b.size.y:0.00} × {b.size.z:0.00} m");
    }

    /// <summary>The top of the table in the prefab's coordinates: in the mesh with the largest
    /// footprint, the highest 2 cm layer above half its top height that covers at least 80 %
    /// of that footprint.</summary>
    private static float TabletopHeight(GameObject prefab, Transform model)
    {
        // Layers are 2 cm bands of vertex height; the top layer must cover at least 80 % of the
        // largest mesh's footprint.
        const float bandHeight = 0.02f, byArea = 0.8f;
        Matrix4x4 toObject = prefab.transform.worldToLocalMatrix;
        List<Vector3> best = null;
        float bestFootprint = 0f;
        foreach (MeshFilter mf in model.GetComponentsInChildren<MeshFilter>(true))
        {
            Mesh mesh = mf.sharedMesh;
            // Meshes whose vertices cannot be read from the CPU are skipped; with none left the
            // height is 0, which FitToVanilla treats as not measured.
            if (mesh == null || !mesh.isReadable || mesh.vertexCount == 0)
                continue;
            Matrix4x4 toModel = toObject * mf.transform.localToWorldMatrix;
            var points = mesh.vertices.Select(v => toModel.MultiplyPoint3x4(v)).ToList();
            float footprint = Footprint(points);
            if (footprint > bestFootprint)
            {
                bestFootprint = footprint;
                best = points;
            }
        }
        if (best == null)
            return 0f;
        float top = best.Max(p => p.y);
        // Only vertices above half the top height count, so legs and feet cannot pass as the
        // tabletop; bands are tried from the highest down.
        foreach (var layer in best.Where(p => p.y > top / 2f)
            .GroupBy(p => Mathf.FloorToInt(p.y / bandHeight))
            .OrderByDescending(g => g.Key))
        {
            var points = layer.ToList();
            if (Footprint(points) >= bestFootprint * byArea)
                return points.Max(p => p.y);
        }
        // No band wide enough means no flat top was found, again reported as 0.
        return 0f;
    }

    private static float Footprint(List<Vector3> points)
        => (points.Max(p => p.x) - points.Min(p => p.x)) * (points.Max(p => p.z) - points.Min(p => p.z));

    // ---- the seats ---------------------------------------------------------------------
    private const int Seats = 8;
    private const float BenchWidth = 0.4f, SeatThickness = 0.15f;

    /// <summary>Eight Chair seats at the model's Seat_n anchors, each with a box collider on
    /// the collider layer, sitting, used and left like the vanilla bench.</summary>
    private static void AddSeats(GameObject prefab)
    {
        GameObject bench = PrefabManager.Instance.GetPrefab("piece_bench01");
        Chair benchChair = bench != null ? bench.GetComponentInChildren<Chair>(true) : null;
        // sit height: the bench's attach point below the top of its model
        float attach = -0.55f;
        if (benchChair != null && benchChair.m_attachPoint != null)
            attach = Mathf.Clamp(bench.transform.InverseTransformPoint(benchChair.m_attachPoint.position).y
                                 - VanillaTop(bench, out _), -0.8f, 0.2f);

        // seat length: the distance between the first two seat anchors
        Transform first = ModelLibrary.Anchor(ModelName, "Seat_1");
        Transform last = ModelLibrary.Anchor(ModelName, "Seat_2");
        float length = first != null && last != null
            ? Mathf.Clamp(Vector3.Distance(first.localPosition, last.localPosition), 0.5f, 1.5f) : 1f;

        Transform collider = prefab.transform.Find("LC_Collider");
        // Seats share the collider child's layer so they are hit like the table's own colliders.
        int layer = collider != null ? collider.gameObject.layer : prefab.layer;
        int added = 0;
        for (int i = 1; i <= Seats; i++)
        {
            Transform anchor = ModelLibrary.Anchor(ModelName, "Seat_" + i);
            if (anchor == null)
                continue;

            GameObject seat = new("LC_Seat_" + i) { layer = layer };
            seat.transform.SetParent(prefab.transform, false);
            seat.transform.localPosition = anchor.localPosition * _scale;
            seat.transform.localRotation = anchor.localRotation;
            var c = seat.AddComponent<BoxCollider>();
            c.size = new Vector3(length, SeatThickness, BenchWidth) * _scale;
            // The collider top sits 2 cm above the anchor and extends the scaled seat thickness
            // downward.
            c.center = new Vector3(0f, 0.020f - SeatThickness * _scale / 2f, 0f);

            GameObject attachPoint = new("AttachPoint") { layer = layer };
            attachPoint.transform.SetParent(seat.transform, false);
            attachPoint.transform.localPosition = new Vector3(0f, attach, 0f);

            var chair = seat.AddComponent<Chair>();
            chair.m_name = Loc.T("Скамья", "Bench");
            chair.m_attachPoint = attachPoint.transform;
            if (benchChair != null)
            {
                chair.m_useDistance = benchChair.m_useDistance;
                chair.m_attachAnimation = benchChair.m_attachAnimation;
                // The stand-up offset's z is clamped to zero or less so guests stand up toward one
                // side rather than into the table.
                chair.m_detachOffset = new Vector3(benchChair.m_detachOffset.x, benchChair.m_detachOffset.y, Mathf.Min(0f, benchChair.m_detachOffset.z));
            }
            added++;
        }
        Plugin.Log.LogInfo($"Feast table: {added} seats, {length * _scale:0.00} m of bench each, sitting {attach:0.00} m above the seat " +
            $"({(benchChair != null ? benchChair.m_attachAnimation : "no vanilla bench, Chair defaults")})");
    }

    /// <summary>The feast table the player is sitting on, or null.</summary>
    internal static FeastTable SeatedAt(Player player)
    {
        Transform attach = player != null && player.IsAttached() ? player.GetAttachPoint() : null;
        return attach != null ? attach.GetComponentInParent<FeastTable>() : null;
    }

    /// <summary>Raises the cup for the local player seated at this table with a tavern mead,
    /// unless the player has already joined or raised a cup here recently.</summary>
    internal static void JoinIfSeated(ZDOID id)
    {
        Player player = Player.m_localPlayer;
        FeastTable table = SeatedAt(player);
        // Only the table the local player is seated on, with the same ZDO id, and only once per
        // toast and not again soon after raising.
        if (table == null || table.Id != id || !Tavern.Enabled || TavernNet.HasJoined(id) || TavernNet.RaisedRecently(id))
            return;
        if (!player.GetInventory().GetAllItems().Any(Tavern.IsTavernMead))
            return;
        // Joining from a seat skips the dish and level checks that Raise applies when opening a
        // toast.
        TavernNet.Raise(id, table.transform.position, Tavern.LevelNear(table.transform.position, TavernNet.CounterRadius));
    }

    /// <summary>
    /// The comfort, group and name of the vanilla bench, which the feast table's benches give
    /// to the toast.
    /// </summary>
    internal static int BenchComfort;
    /// <summary>
    /// Stays None with comfort 0 when the game has no vanilla bench.
    /// </summary>
    internal static Piece.ComfortGroup BenchGroup = Piece.ComfortGroup.None;
    internal static string BenchName = "";

    private static void BenchComfortFromVanilla()
    {
        Piece bench = PrefabManager.Instance.GetPrefab("piece_bench01")?.GetComponent<Piece>();
        if (bench == null)
        {
            Plugin.Log.LogWarning("Feast table: no bench in the game, its benches give no comfort");
            return;
        }
        BenchComfort = bench.m_comfort;
        BenchGroup = bench.m_comfortGroup;
        BenchName = bench.m_name;
        Plugin.Log.LogInfo($"Feast table: its benches give the comfort of {bench.m_name}: {BenchComfort} ({BenchGroup})");
    }

    /// <summary>Copies the comfort of the long heavy table, or comfort 2 of the table group
    /// when the game has none.</summary>
    private static void ComfortLikeLongTable(Piece piece)
    {
        Piece reference = PrefabManager.Instance.GetPrefab("piece_table_oak")?.GetComponent<Piece>();
        if (reference == null)
        {
            Plugin.Log.LogWarning("Feast table: no long heavy table in the game, comfort 2 (Table) used");
            piece.m_comfort = 2;
            piece.m_comfortGroup = Piece.ComfortGroup.Table;
            return;
        }
        piece.m_comfort = reference.m_comfort;
        piece.m_comfortGroup = reference.m_comfortGroup;
    }

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        _container = GetComponent<Container>();
        if (_nview == null || _nview.GetZDO() == null)
            return;

        _nview.Register<ZPackage>(EatRpc, RPC_Eat);
    }

    internal ZDOID Id => _nview != null && _nview.GetZDO() != null ? _nview.GetZDO().m_uid : ZDOID.None;

    internal int Dishes() => _container?.GetInventory() is { } inv ? DishKinds(inv.GetAllItems()).Count : 0;

    /// <summary>A dish is any consumable that feeds health, stamina or eitr; the feast counts kinds.</summary>
    internal static bool IsDish(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.SharedData shared = item?.m_shared;
        // Counting kinds through DishKinds means two stacks of one food count once toward the
        // minimum of three.
        return shared is not null && shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
            && (shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f);
    }

    internal static List<string> DishKinds(IEnumerable<ItemDrop.ItemData> items)
        => items.Where(IsDish).Select(StorageScanner.Key).Distinct().ToList();

    /// <summary>On the owner: removes one item of each named dish kind from the table.</summary>
    private void RPC_Eat(long sender, ZPackage pkg)
    {
        try
        {
            // Only the ZDO owner changes the inventory, so eating is applied once; kinds missing
            // from the table are skipped.
            if (!_nview.IsOwner() || _container?.GetInventory() is not { } inv)
                return;
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                string kind = pkg.ReadString();
                // Each name read removes at most one item; a name sent twice removes two.
                if (inv.GetAllItems().FirstOrDefault(it => StorageScanner.Key(it) == kind) is { } item)
                    inv.RemoveOneItem(item);
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Feast table: dishes not removed: " + ex.Message);
        }
    }

    // ---- raising the cup ---------------------------------------------------------------

    private void Raise(Humanoid user)
    {
        if (user != Player.m_localPlayer || !PackConfig.Enabled.Value)
            return;
        if (!Tavern.Enabled)
        {
            user.Message(MessageHud.MessageType.Center, Loc.T("Таверна выключена в настройках", "The tavern is disabled in the settings"));
            return;
        }
        ZDOID id = Id;
        if (id == ZDOID.None)
            return;
        if (TavernNet.HasJoined(id))
        {
            user.Message(MessageHud.MessageType.Center, Loc.T("Вы уже подняли кубок", "You have already raised your cup"));
            return;
        }
        if (!user.GetInventory().GetAllItems().Any(Tavern.IsTavernMead))
        {
            user.Message(MessageHud.MessageType.Center, Loc.T("Чтобы поднять кубок, нужна медовуха таверны", "You need a tavern mead to raise a cup"));
            return;
        }
        int level = Tavern.LevelNear(transform.position, TavernNet.CounterRadius);
        // The level and dish checks apply only to opening a new toast.
        if (!TavernNet.ToastOpen(id))
        {
            if (level < Tavern.FeastLevel)
            {
                user.Message(MessageHud.MessageType.Center, Loc.T(
                    $"Пир — только у таверны со стойкой {Tavern.FeastLevel}-го уровня (очаг с вертелом) не дальше {TavernNet.CounterRadius:0} м",
                    $"A feast needs a tavern counter of level {Tavern.FeastLevel} (with the spit hearth) within {TavernNet.CounterRadius:0} m"));
                return;
            }
            if (Dishes() < MinDishes)
            {
                user.Message(MessageHud.MessageType.Center, TavernNet.TooFewDishes());
                return;
            }
        }
        // a toast already open is joined whatever the tavern's level
        TavernNet.Raise(id, transform.position, level);
    }

    private string HoverExtra()
    {
        if (!PackConfig.Enabled.Value || !Tavern.Enabled)
            return "";
        string text = $"\n{Loc.T("Блюд", "Dishes")}: {Dishes()}/{MinDishes}";
        float left = TavernNet.ToastSecondsLeft(Id);
        if (left > 0f)
            text += "\n<color=#e8c05a>"
                + Loc.T($"Тост! Ещё {Mathf.CeilToInt(left)} с", $"A toast! {Mathf.CeilToInt(left)} s left")
                + "</color>";
        return text + Localization.instance.Localize("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] ")
            + Loc.T("Поднять кубок", "Raise a cup");
    }

    // ---- hooks ---------------------------------------------------------------

    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    [HarmonyPrefix]
    private static bool BeforeInteract(Container __instance, Humanoid character, bool hold, bool alt, ref bool __result)
    {
        // Plain use and holding still open the chest; only alt-use raises the cup.
        if (!alt || hold)
            return true;
        FeastTable table = __instance.GetComponent<FeastTable>();
        if (table == null)
            return true;
        try { table.Raise(character); }
        catch (Exception ex) { Plugin.Log.LogError($"Feast table: toast failed: {ex}"); }
        // Returning false skips the chest's own Interact, and the result reports the use as
        // handled even when the toast threw.
        __result = true;
        return false;
    }

    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    [HarmonyPostfix]
    private static void AfterHoverText(Container __instance, ref string __result)
    {
        FeastTable table = __instance.GetComponent<FeastTable>();
        if (table == null)
            return;
        // Errors are logged so a failing hover line never breaks the chest's own hover text.
        try { __result += table.HoverExtra(); }
        catch (Exception ex) { Plugin.Log.LogWarning("Feast table: hover text: " + ex.Message); }
    }

    [HarmonyPatch(typeof(Game), nameof(Game.Start))]
    [HarmonyPostfix]
    private static void OnGameStart() => ApplySettings();
}

/*
 * Marks the chests that hold a searched item with gold beams, screen labels showing the count, and
 * an edge arrow towards the nearest one. Show creates one persistent component on first use and
 * calls Begin, which counts the item in each of the item's containers and builds a beam for each
 * chest holding it. Update then runs Tick each frame while any mark exists. Tick rechecks chests
 * every half second, drops gone or emptied ones, sorts the rest nearest first, and fades and draws
 * beams, labels and arrow until 30 seconds pass. Harmony postfixes unmark a chest whose inventory
 * is shown and clear everything when a game starts, and an exception from Begin or Tick switches
 * the finder off for the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ValdeTra.Legends;
using ValdeTra.UI;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeTra.Storage
{
    /// <summary>
    /// Shows which chests hold a searched item: a beam over each chest, a count
    /// label above it, and an arrow at the screen edge towards the nearest one.
    /// </summary>
    [HarmonyPatch]
    internal sealed class ChestFinder : MonoBehaviour
    {
        /// <summary>
        /// Lifetime of one search in unscaled seconds; Tick clears everything once elapsed reaches
        /// it.
        /// </summary>
        private const float Seconds = 30f;
        /// <summary>
        /// Length of the closing fade: at elapsed 29.25 the factor is (30 - 29.25) / 1.5 = 0.5.
        /// </summary>
        private const float FadeOut = 1.5f;
        /// <summary>
        /// Interval between Check passes, which recount chests and re-sort them by distance.
        /// </summary>
        private const float CheckSeconds = 0.5f;
        /// <summary>
        /// Size of the label pool; only the nearest 12 marks get a label, but all marks get a beam.
        /// </summary>
        private const int MaxLabels = 12;
        private const float PillarHeight = 6f;
        /// <summary>
        /// Taller beam used only for the mark at index 0, the nearest after sorting.
        /// </summary>
        private const float NearestHeight = 11f;
        /// <summary>
        /// How far the count label sits above the lid top.
        /// </summary>
        private const float LabelLift = 0.4f;
        /// <summary>
        /// Used both as the arrow's screen margin, multiplied by the canvas scale, and as the
        /// distance at which labels reach their faintest.
        /// </summary>
        private const float EdgeMargin = 70f;
        private const int SortingOrder = 1;

        private static readonly Color Gold = new Color(1f, 0.76f, 0.32f);
        /// <summary>
        /// The single instance behind every static entry point; Show creates it lazily and it
        /// survives scene loads.
        /// </summary>
        private static ChestFinder _instance;
        /// <summary>
        /// Set by Fail and never cleared in this class; while it is true, Show refuses every
        /// request.
        /// </summary>
        private static bool _broken;

        private sealed class Mark
        {
            public Container Chest;
            public GameObject Pillar;
            public LineRenderer Core;
            public LineRenderer Glow;
            public float Lift;   // off the chest's own origin up to the top of its lid
            /// <summary>
            /// Both are refreshed by Check; Distance stays 0 until the first Check runs.
            /// </summary>
            public int Count;
            public float Distance;
        }

        /// <summary>
        /// One pooled screen label; Build creates the pool once and every search reuses it.
        /// </summary>
        private sealed class Label
        {
            public RectTransform Root;
            public CanvasGroup Group;
            public Image Icon;
            public Text Count;
            /// <summary>
            /// Count currently painted in the text; -1 forces the next Labels pass to rewrite it.
            /// </summary>
            public int Shown = -1;
        }

        /// <summary>
        /// Prefab name being searched; null while nothing is shown, which makes Showing false.
        /// </summary>
        private string _key;
        private float _started;
        /// <summary>
        /// Begin sets this to 0 so the first Tick runs Check at once.
        /// </summary>
        private float _nextCheck;
        /// <summary>
        /// Show/hide fade level from 0 to 1, moved 4 units per second, so a full fade takes 0.25 s.
        /// </summary>
        private float _alpha;
        private readonly List<Mark> _marks = new List<Mark>();
        private readonly Label[] _labels = new Label[MaxLabels];
        private Canvas _canvas;
        private CanvasGroup _group;
        private CanvasGroup _arrowGroup;
        private RectTransform _arrow;
        private RectTransform _arrowLabel;
        private Text _arrowText;
        /// <summary>
        /// Distance last written to the arrow text; -1 forces a rewrite.
        /// </summary>
        private int _arrowMeters = -1;
        private static Sprite _triangle;

        /// <summary>
        /// Ascending order, so after a sort index 0 is the nearest chest.
        /// </summary>
        private static readonly Comparison<Mark> ByDistance = (a, b) => a.Distance.CompareTo(b.Distance);

        /// <summary>Whether chests holding this item are being shown right now.</summary>
        internal static bool Showing(string key)
        {
            // After Clear the mark list is empty, so a search that has ended reports false even if
            // _key matched.
            return _instance != null && _instance._key == key && _instance._marks.Count > 0;
        }

        /// <summary>
        /// Returns true only if at least one chest got a beam; a null item, no local player, a
        /// headless client or a missing beam material make it return false without creating
        /// anything.
        /// </summary>
        internal static bool Show(StoredItem item)
        {
            if (_broken || UiState.Headless || Player.m_localPlayer == null
                || item == null || LootBeam.BeamMaterial() == null) return false;
            if (_instance == null)
            {
                GameObject host = new GameObject("ValdeTra_ChestFinder");
                // Keeps the host across scene loads; OnGameStart clears its marks instead.
                DontDestroyOnLoad(host);
                _instance = host.AddComponent<ChestFinder>();
            }
            try
            {
                _instance.Begin(item);
                return _instance._marks.Count > 0;
            }
            catch (Exception e)
            {
                // Fail sets _broken, so one error here also disables every later Show.
                _instance.Fail(e);
                return false;
            }
        }

        internal static void Stop()
        {
            if (_instance != null) _instance.Clear();
        }

        /// <summary>
        /// Rebuilds the mark list for a new item and resets the timer; Build runs only the first
        /// time, when _group is still null.
        /// </summary>
        private void Begin(StoredItem item)
        {
            // Destroys the previous search's beams before new ones are made.
            Clear();
            if (_group == null) Build();
            _key = item.PrefabName;
            _started = Time.unscaledTime;
            _nextCheck = 0f;
            foreach (Container chest in item.Containers)
            {
                if (chest == null) continue;
                // Chests where the count is zero or less get no mark.
                int count = StorageScanner.CountIn(chest, _key);
                if (count <= 0) continue;
                Mark mark = new Mark { Chest = chest, Count = count, Lift = TopOf(chest) };
                mark.Pillar = new GameObject("LC_ChestPillar");
                mark.Pillar.transform.position = chest.transform.position + Vector3.up * mark.Lift;
                // If the beam can't be built, the empty pillar object is destroyed and the chest
                // is skipped.
                if (!LootBeam.Build(mark.Pillar.transform, Gold, out mark.Core, out mark.Glow))
                {
                    UnityEngine.Object.Destroy(mark.Pillar);
                    continue;
                }
                _marks.Add(mark);
            }
            foreach (Label label in _labels)
            {
                label.Icon.sprite = item.Icon;
                // A null icon hides the Image instead of drawing an empty box.
                label.Icon.enabled = item.Icon != null;
                label.Shown = -1;   // repainted on the next refresh
            }
        }

        /// <summary>
        /// The pillar rises from the lid, not the chest's origin.
        /// </summary>
        private static float TopOf(Container chest)
        {
            // Uses the highest top of all enabled solid colliders under the chest, measured from
            // the chest's origin. With the origin at y 10 and a top at 10.8 the result is 0.8; a
            // top at 14 gives 4, clamped to 3. With no solid collider the result is 1.
            float top = float.MinValue;
            foreach (Collider c in chest.GetComponentsInChildren<Collider>())
            {
                if (c.enabled && !c.isTrigger) top = Mathf.Max(top, c.bounds.max.y);
            }
            return top > float.MinValue
                ? Mathf.Clamp(top - chest.transform.position.y, 0.3f, 3f)
                : 1f;
        }

        /// <summary>
        /// Resets to the idle state; the canvas, labels and arrow stay built for the next search.
        /// </summary>
        private void Clear()
        {
            foreach (Mark mark in _marks)
            {
                if (mark.Pillar != null) UnityEngine.Object.Destroy(mark.Pillar);
            }
            _marks.Clear();
            _key = null;
            // Setting _alpha to 0 makes the next search fade in from nothing, and _group.alpha 0
            // hides every label and the arrow at once.
            _alpha = 0f;
            _arrowMeters = -1;
            if (_group != null) _group.alpha = 0f;
        }

        /// <summary>One chest went away while the others still glow.</summary>
        private void Drop(int index)
        {
            // Callers loop from the end so removing this index doesn't shift the ones not yet
            // visited.
            if (_marks[index].Pillar != null) UnityEngine.Object.Destroy(_marks[index].Pillar);
            _marks.RemoveAt(index);
        }

        private void Update()
        {
            // An idle instance does no work per frame.
            if (_marks.Count == 0) return;
            try { Tick(); }
            catch (Exception e) { Fail(e); }
        }

        private void Fail(Exception e)
        {
            // Only the first error is logged; later calls return at once.
            if (_broken) return;
            _broken = true;
            Plugin.Log.LogError("Chest finder: switched off after an error: " + e);
            // Cleanup is wrapped so that a second error during Clear can't escape Update.
            try { Clear(); } catch (Exception) { }
            // Disabling the component stops Update for good.
            enabled = false;
        }

        private void Tick()
        {
            Player me = Player.m_localPlayer;
            float elapsed = Time.unscaledTime - _started;
            // Ends the search on death, on timeout, on a missing player or when the pack is
            // switched off in config.
            if (me == null || me.IsDead() || elapsed >= Seconds || !PackConfig.Enabled.Value)
            {
                Clear();
                return;
            }
            if (Time.unscaledTime >= _nextCheck) Check(me.transform.position);
            // Check may have dropped every chest; clearing here also keeps Arrow from reading
            // _marks[0] on an empty list.
            if (_marks.Count == 0)
            {
                Clear();
                return;
            }

            bool hidden = UiState.AnyOpen || UiState.GameMenuOpen
                || (Hud.instance != null && (Hud.IsUserHidden() || !Hud.instance.IsVisible()));
            _alpha = Mathf.MoveTowards(_alpha, hidden ? 0f : 1f, Time.unscaledDeltaTime * 4f);
            // Example: with _alpha 1 and elapsed 29, the factor is (30 - 29) / 1.5 = 0.67; before
            // 28.5 s the clamp keeps it at 1.
            float shown = _alpha * Mathf.Clamp01((Seconds - elapsed) / FadeOut);
            _group.alpha = shown;

            Camera cam = Utils.GetMainCamera();
            Pillars(shown);
            Labels(cam, shown);
            Arrow(cam, me.transform.position, shown);
        }

        /// <summary>
        /// Walks backwards so Drop can remove entries in place, then sorts the survivors nearest
        /// first for Pillars, Labels and Arrow.
        /// </summary>
        private void Check(Vector3 me)
        {
            _nextCheck = Time.unscaledTime + CheckSeconds;
            for (int i = _marks.Count - 1; i >= 0; i--)
            {
                Mark mark = _marks[i];
                // Taken, smashed, or emptied — drop it rather than point at air.
                if (mark.Chest == null || mark.Chest.m_nview == null || !mark.Chest.m_nview.IsValid())
                {
                    Drop(i);
                    continue;
                }
                // Recounts, so a chest that was emptied since the last pass is dropped.
                mark.Count = StorageScanner.CountIn(mark.Chest, _key);
                if (mark.Count <= 0)
                {
                    Drop(i);
                    continue;
                }
                mark.Distance = Vector3.Distance(mark.Chest.transform.position, me);
            }
            _marks.Sort(ByDistance);
        }

        private void Pillars(float alpha)
        {
            // Below 0.01 the beams are switched off instead of drawn almost transparent.
            bool visible = alpha > 0.01f;
            // Pulse between 0.6 and 1.0 shared by all beams this frame.
            float breath = 0.8f + 0.2f * Mathf.Sin(Time.time * 2.2f);
            for (int i = 0; i < _marks.Count; i++)
            {
                Mark mark = _marks[i];
                bool on = visible && mark.Chest != null;
                // The renderers are toggled only on a change, not every frame.
                if (mark.Core.enabled != on)
                {
                    mark.Core.enabled = on;
                    mark.Glow.enabled = on;
                }
                if (!on) continue;
                bool near = i == 0;
                // The pillar follows the chest each frame in case the chest moves.
                Vector3 at = mark.Chest.transform.position + Vector3.up * mark.Lift;
                mark.Pillar.transform.position = at;
                // The nearest beam is taller, 1.7 times the width factor and fully opaque; the
                // others use 0.7 of the alpha.
                LootBeam.Pose(mark.Core, mark.Glow, at,
                    near ? NearestHeight : PillarHeight, Gold, breath,
                    near ? 1.7f : 1f, alpha * (near ? 1f : 0.7f));
            }
        }

        private void Labels(Camera camera, float alpha)
        {
            // The floor of 0.01 keeps the division below from ever using zero.
            float scale = Mathf.Max(0.01f, _canvas.scaleFactor);
            for (int i = 0; i < _labels.Length; i++)
            {
                Label label = _labels[i];
                // Label i follows mark i, so the gold label 0 always sits over the nearest chest.
                Mark mark = i < _marks.Count ? _marks[i] : null;
                if (mark == null || mark.Chest == null || camera == null || alpha <= 0f)
                {
                    label.Group.alpha = 0f;
                    continue;
                }
                Vector3 point = camera.WorldToScreenPoint(
                    mark.Chest.transform.position + Vector3.up * (mark.Lift + LabelLift));
                // A z of 0.1 or less means the point is behind or nearly at the camera, where the
                // projection is meaningless.
                if (point.z <= 0.1f) { label.Group.alpha = 0f; continue; }
                // Screen pixels divided by the canvas scale give canvas units from the
                // bottom-left, matching the anchors set by Pin.
                label.Root.anchoredPosition = (Vector2)point / scale;
                label.Root.localScale = Vector3.one
                    * Mathf.Lerp(1.1f, 0.65f, Mathf.InverseLerp(4f, 60f, mark.Distance));
                // Opacity: 15 or nearer gives 1, 70 or farther gives 0.45, and 42.5 gives 0.725;
                // it multiplies with the overlay's own alpha.
                label.Group.alpha = Mathf.Lerp(1f, 0.45f, Mathf.InverseLerp(15f, EdgeMargin, mark.Distance));
                // The text is rebuilt only when the count changed.
                if (label.Shown == mark.Count) continue;
                label.Shown = mark.Count;
                label.Count.text = "×" + mark.Count.ToString("N0");
            }
        }

        private void Arrow(Camera camera, Vector3 me, float alpha)
        {
            // Tick has already returned when the list is empty, so index 0 exists here.
            Mark mark = _marks[0];
            if (mark.Chest == null || camera == null || alpha <= 0f)
            {
                _arrowGroup.alpha = 0f;
                return;
            }
            Vector3 world = mark.Chest.transform.position + Vector3.up * mark.Lift;
            Vector3 point = camera.WorldToScreenPoint(world);
            float scale = Mathf.Max(0.01f, _canvas.scaleFactor);
            float margin = EdgeMargin * scale;
            float width = Screen.width, height = Screen.height;
            bool behind = point.z < 0f;
            // The arrow shows only when the nearest chest is behind the camera or outside the
            // rectangle inset by the margin.
            bool visible = !behind && point.x > margin && point.x < width - margin && point.y > margin && point.y < height - margin;
            if (visible)
            {
                _arrowGroup.alpha = 0f;
                return;
            }

            Vector2 center = new Vector2(width, height) * 0.5f;
            Vector2 dir = new Vector2(point.x, point.y) - center;
            // A point behind the camera projects mirrored through the screen centre, so the
            // direction is negated.
            if (behind) dir = -dir;   // it is behind us — flip it to point at it
            // A point exactly at the centre has no direction, so the arrow points down.
            if (dir.sqrMagnitude < 1f) dir = Vector2.down;
            dir.Normalize();
            // Distance from the centre along dir to the inset rectangle. At 1920x1080 with scale
            // 1, the centre is (960, 540) and the margin 70; dir (1, 0) gives min(890, 470 /
            // 0.0001) = 890, so the edge is at (1850, 540).
            float t = Mathf.Min(
                (center.x - margin) / Mathf.Max(Mathf.Abs(dir.x), 0.0001f),
                (center.y - margin) / Mathf.Max(Mathf.Abs(dir.y), 0.0001f));
            Vector2 edge = center + dir * t;

            _arrowGroup.alpha = 1f;
            _arrow.anchoredPosition = edge / scale;
            // The triangle sprite points up, hence the -90 degrees: dir (1, 0) gives an angle of 0
            // and a rotation of -90, pointing right.
            _arrow.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg - 90f);
            // Pulses between 0.92 and 1.08 of its size.
            _arrow.localScale = Vector3.one * (1f + 0.08f * Mathf.Sin(Time.unscaledTime * 5f));

            // Pulled in from the edge towards the centre of the screen.
            _arrowLabel.anchoredPosition = edge / scale - dir * 50f;
            // Measured from the lid-top point to the player, rounded; the text changes only when
            // the whole number changes.
            int meters = Mathf.RoundToInt(Vector3.Distance(world, me));
            if (meters == _arrowMeters) return;
            _arrowMeters = meters;
            _arrowText.text = Loc.T(meters + " м", meters + " m");
        }

        /// <summary>An opened chest is no longer marked.</summary>
        [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), "Show")]
        private static void OnChestShown(Container container)
        {
            // Postfix on InventoryGui.Show; the chest whose inventory was shown loses its mark,
            // and the last one ending ends the search.
            if (_instance == null || container == null || _instance._marks.Count == 0) return;
            try
            {
                for (int i = _instance._marks.Count - 1; i >= 0; i--)
                {
                    if (_instance._marks[i].Chest == container) _instance.Drop(i);
                }
                if (_instance._marks.Count == 0) _instance.Clear();
            }
            catch (Exception e)
            {
                // Errors here are only logged; unlike Fail, this doesn't switch the finder off.
                Plugin.Log.LogWarning("Chest finder: an opened chest was not unmarked: " + e.Message);
            }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Game), "Start")]
        private static void OnGameStart()
        {
            // The host survives scene loads, so marks from an earlier session are cleared when a
            // game starts.
            Stop();
        }

        // ------------------------------------------------------------ screen part

        private void Build()
        {
            // A screen-space overlay canvas on the host, scaled from a 1920x1080 reference that
            // weighs width and height equally.
            _canvas = gameObject.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = SortingOrder;

            CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            _group = gameObject.AddComponent<CanvasGroup>();
            // The overlay never takes mouse input.
            _group.blocksRaycasts = false;
            _group.interactable = false;
            _group.alpha = 0f;

            for (int i = 0; i < _labels.Length; i++)
                _labels[i] = MakeLabel(transform, i == 0 ? Gold : Ui.Beige);

            RectTransform arrowPanel = Ui.Rect(Ui.Node("Arrow", transform));
            Ui.Stretch(arrowPanel, 0f, 0f, 0f, 0f);
            // Its own group lets Arrow hide or show the arrow and its distance text independently
            // of the labels.
            _arrowGroup = arrowPanel.gameObject.AddComponent<CanvasGroup>();
            _arrowGroup.alpha = 0f;

            _arrow = Ui.Rect(Ui.Node("Point", arrowPanel));
            // Pivot at the centre, so the arrow rotates about its middle.
            Pin(_arrow, new Vector2(0.5f, 0.5f), new Vector2(46f, 46f));
            Image pointImage = _arrow.gameObject.AddComponent<Image>();
            pointImage.sprite = TriangleSprite();
            pointImage.color = Gold;
            pointImage.raycastTarget = false;
            Outline pointOutline = _arrow.gameObject.AddComponent<Outline>();
            pointOutline.effectColor = new Color(0f, 0f, 0f, 0.7f);
            pointOutline.effectDistance = new Vector2(1.5f, -1.5f);

            _arrowText = Ui.Label(arrowPanel, "", 20, Gold, TextAnchor.MiddleCenter, true);
            _arrowText.horizontalOverflow = HorizontalWrapMode.Overflow;
            _arrowText.raycastTarget = false;
            _arrowText.gameObject.AddComponent<Outline>().effectColor = new Color(0f, 0f, 0f, 0.8f);
            _arrowLabel = Ui.Rect(_arrowText.gameObject);
            Pin(_arrowLabel, new Vector2(0.5f, 0.5f), new Vector2(120f, 28f));
        }

        private static Label MakeLabel(Transform parent, Color color)
        {
            Label label = new Label();
            label.Root = Ui.Rect(Ui.Node("Label", parent));
            // Bottom-centre pivot, so the box sits on top of the projected point above the lid.
            Pin(label.Root, new Vector2(0.5f, 0f), new Vector2(104f, 40f));
            label.Group = label.Root.gameObject.AddComponent<CanvasGroup>();
            label.Group.alpha = 0f;

            Image box = label.Root.gameObject.AddComponent<Image>();
            box.color = new Color(0f, 0f, 0f, 0.55f);
            box.raycastTarget = false;
            Outline edge = label.Root.gameObject.AddComponent<Outline>();
            edge.effectColor = new Color(Gold.r, Gold.g, Gold.b, 0.5f);
            edge.effectDistance = new Vector2(1f, -1f);

            RectTransform iconRt = Ui.Rect(Ui.Node("Icon", label.Root));
            iconRt.anchorMin = iconRt.anchorMax = new Vector2(0f, 0.5f);
            iconRt.pivot = new Vector2(0f, 0.5f);
            iconRt.anchoredPosition = new Vector2(4f, 0f);
            iconRt.sizeDelta = new Vector2(34f, 34f);
            label.Icon = iconRt.gameObject.AddComponent<Image>();
            label.Icon.preserveAspect = true;
            label.Icon.raycastTarget = false;

            label.Count = Ui.Label(label.Root, "", 20, color, TextAnchor.MiddleLeft, true);
            label.Count.horizontalOverflow = HorizontalWrapMode.Overflow;
            label.Count.raycastTarget = false;
            RectTransform countRt = Ui.Rect(label.Count.gameObject);
            Ui.Stretch(countRt, 42f, 0f, 4f, 0f);
            return label;
        }

        /// <summary>Bottom-left origin: the WorldToScreen point divided by the scale lands here.</summary>
        private static void Pin(RectTransform rt, Vector2 pivot, Vector2 size)
        {
            // Anchoring both corners at (0, 0) makes anchoredPosition a plain offset from the
            // bottom-left.
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = pivot;
            rt.sizeDelta = size;
        }

        /// <summary>An upward-pointing triangle, drawn in code.</summary>
        private static Sprite TriangleSprite()
        {
            // Built once and cached in a static field for all later Builds.
            if (_triangle != null) return _triangle;
            Texture2D tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.name = "LC_FinderArrow";
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    // Pixel centres mapped to 0..1, with y growing upwards.
                    float fx = (x + 0.5f) / 32f, fy = (y + 0.5f) / 32f;
                    // Signed horizontal distance inside the triangle: the half-width is 0.42 at fy
                    // 0.1 and narrows to 0 at fy 0.94, so the apex is at the top. In the centre
                    // column at fy 0.5 it is 0.42 × 0.44 / 0.84 = 0.22.
                    float fill = 0.42f * (0.94f - fy) / (0.94f - 0.1f) - Mathf.Abs(fx - 0.5f);
                    // The smaller of the distance above the base and the distance inside the
                    // sides, scaled to pixels; the centre example gives min(0.4, 0.22) × 32 = 7,
                    // fully opaque.
                    float alpha = Mathf.Min(fy - 0.1f, fill) * 32f;   // 1 px of anti-alias
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(alpha + 0.5f)));
                }
            }
            tex.Apply();
            _triangle = Sprite.Create(tex, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
            return _triangle;
        }
    }
}

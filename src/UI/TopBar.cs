using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using ValdeTra.Invasions;
using ValdeTra.Legends;

namespace ValdeTra.UI
{
    // The one status surface. Up to three short bars ride at the top of the
    // HUD: the invasion first, then the nearest legends by distance. Each is
    // a filled bar with a pale trailing sliver and a line under it; the line
    // is the thing that may change. A bar whose subject is gone fades out,
    // and the bars below it ease up into its place.
    internal sealed class TopBar : MonoBehaviour
    {
        private static readonly Color Crimson = new Color(0.72f, 0.10f, 0.08f);
        private static readonly Color Trail = new Color(1.00f, 0.86f, 0.60f, 0.85f);
        private static readonly Color Frame = new Color(0.85f, 0.68f, 0.35f, 0.55f);

        private const float ScanSeconds = 0.25f;
        private const float LegendRange = 60f;
        private const float LegendCloseRange = 25f;
        private const float FightReach = 120f;
        private const float StaleSeconds = 15f;
        private const float BarWidth = 480f;
        private const float SlotHeight = 62f;
        private const float TopMargin = 34f;
        private const int SortingOrder = 1;

        private static TopBar _instance;

        private readonly Slot[] _slots = new Slot[3];
        private readonly List<Character> _legends = new List<Character>(2);
        private readonly List<(Character Character, float Distance)> _found =
            new List<(Character, float)>();
        private CanvasGroup _group;
        private float _alpha;
        private float _nextScan;

        private sealed class Slot
        {
            public RectTransform Root;
            public CanvasGroup Group;
            public Text Title, Sub;
            public RectTransform Fill, Trail;
            public bool Wanted;              // does the world say this should show?
            public float Alpha;              // 0 hidden .. 1 shown, eased
            public float Shown, Trailing;    // the bar's own easing
            public float Target;
            public float Y;                  // home position on the stack, eased
            public object Subject;           // what the line below is about
            public int Felled = -1, Total = -1;
        }

        internal static void Ensure()
        {
            if (_instance != null || UiState.Headless)
            {
                return;
            }
            var go = new GameObject("ValdeTra_TopBar");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<TopBar>();
        }

        private void Update()
        {
            try
            {
                Tick();
            }
            catch (System.Exception ex)
            {
                // Any exception disables this component for the rest of the session instead of
                // logging the same error every frame.
                Plugin.Log.LogError($"Top bars: switched off after an error: {ex}");
                if (_group != null)
                {
                    _group.alpha = 0;
                }
                enabled = false;
            }
        }

        private void Tick()
        {
            if (_group == null)
            {
                Build();
            }
            bool visible = Visible();

            // One fade for the whole bar: while it is up at all, every slot
            // reports its own wish. Losing the player hides them in the same
            // beat, so a death or a vanished camera leaves nothing stranded.
            _alpha = Mathf.MoveTowards(_alpha, visible ? 1f : 0f, Time.unscaledDeltaTime * 4f);
            _group.alpha = _alpha;
            if (!visible)
            {
                // Slots are reset only once the whole group is fully faded, so their contents stay
                // on screen during the fade-out.
                if (_alpha <= 0)
                {
                    foreach (var slot in _slots)
                    {
                        slot.Wanted = false;
                        slot.Alpha = 0;
                        slot.Group.alpha = 0;
                        slot.Subject = null;
                    }
                }
                return;
            }
            // Scanning every character is throttled to four times a second; the bars themselves
            // still update every frame from the cached list.
            if (Time.unscaledTime >= _nextScan)
            {
                _nextScan = Time.unscaledTime + ScanSeconds;
                ScanLegends(Player.m_localPlayer.transform.position);
            }
            FeedInvasion(_slots[0], Player.m_localPlayer.transform.position);
            FeedLegend(_slots[1], 0);
            FeedLegend(_slots[2], 1);
            Arrange();
        }

        // ---- Which bars are up ----

        private static bool Visible()
        {
            var local = Player.m_localPlayer;
            return PackConfig.Enabled.Value
                && PackConfig.TopBarsEnabled.Value
                && local != null
                && !local.IsDead()
                && Hud.instance != null
                && !Hud.IsUserHidden()
                && Hud.instance.IsVisible()
                && !UiState.AnyOpen
                && !UiState.GameMenuOpen;
        }

        // Nearest living legends, capped at the number of legend slots: a pocket
        // of champions is still at most two bars.
        private void ScanLegends(Vector3 me)
        {
            _found.Clear();
            foreach (var character in Character.GetAllCharacters())
            {
                if (character == null || character.IsPlayer() || character.IsDead())
                {
                    continue;
                }
                var distance = Vector3.Distance(character.transform.position, me);
                // The legend lookup and the fight test run only after the cheap distance test has
                // passed.
                if (distance > LegendRange || LegendSpawner.LegendOf(character) == null
                    || !InFight(character, distance))
                {
                    continue;
                }
                _found.Add((character, distance));
            }
            // Nearest first, so the closer legend always takes the upper slot.
            _found.Sort((a, b) => a.Distance.CompareTo(b.Distance));

            _legends.Clear();
            for (var i = 0; i < _found.Count && i < 2; i++)
            {
                _legends.Add(_found[i].Character);
            }
        }

        // The "engaged" test: close, hurt, or with something on its heels.
        // A legend walking the world is not asking for your attention.
        private static bool InFight(Character c, float distance)
        {
            if (distance <= LegendCloseRange || c.GetHealthPercentage() < 0.999f)
            {
                return true;
            }
            var zdo = c.m_nview.GetZDO();
            return zdo.GetBool(ZDOVars.s_alert, false)
                || zdo.GetBool(ZDOVars.s_haveTargetHash, false);
        }

        private void FeedLegend(Slot slot, int index)
        {
            var character = index < _legends.Count ? _legends[index] : null;
            var legend = LegendSpawner.LegendOf(character);
            if (legend == null)
            {
                slot.Wanted = false;
                return;
            }

            // Whichever legend last entered this slot owns the easing block:
            // sorting a list must not hand one monster's health bar to another.
            if (slot.Subject != character)
            {
                slot.Subject = character;
                slot.Title.text = "<color=" + legend.Color + ">" + legend.LocalName + "</color>";
                slot.Sub.text = legend.LocalEpithet ?? "";
                slot.Shown = slot.Trailing = character.GetHealthPercentage();
                SetFillColor(slot, Crimson);
            }
            slot.Wanted = true;
            slot.Target = character.IsDead() ? 0f : Mathf.Clamp01(character.GetHealthPercentage());
        }

        private static void FeedInvasion(Slot slot, Vector3 me)
        {
            var view = InvasionNet.Client;
            // Up near the fighting or near the defended base, while a recently
            // seen invasion is still fighting.
            bool live = view != null
                && view.Phase == InvasionPhase.Fighting
                && Time.time - view.SeenAt < StaleSeconds
                && (Flat(me, view.Position) <= Mathf.Max(FightReach, PackConfig.InvasionBaseRadius.Value)
                    || Flat(me, view.Base) <= PackConfig.InvasionBaseRadius.Value + 90f);
            if (!live)
            {
                slot.Wanted = false;
                return;
            }
            // Total is floored at 1 so the fraction below never divides by zero; with Total 0 the
            // bar reads felled 0 of 1.
            int max = Mathf.Max(1, view.Total);
            // Clamped because Remaining can exceed Total or go negative in a stale view; Total 10,
            // Remaining 3 gives 7 felled and a target of 0.7.
            int felled = Mathf.Clamp(view.Total - view.Remaining, 0, max);
            // Equals rather than reference comparison, because the invasion key may be a boxed
            // value that differs by reference on each read.
            if (!Equals(slot.Subject, view.Key))
            {
                slot.Subject = view.Key;
                slot.Title.text = view.Name;
                slot.Shown = slot.Trailing = (float)felled / max;
                // Any real count differs from -1, so the sub line is always rewritten for a new
                // invasion even if the numbers match the last one.
                slot.Felled = slot.Total = -1;           // force the line to be written
                SetFillColor(slot, Ui.Orange);
            }
            if (felled != slot.Felled || max != slot.Total)
            {
                slot.Felled = felled;
                slot.Total = max;
                slot.Sub.text = Loc.T(
                    $"Повержено: {felled} из {max}",
                    $"Felled: {felled} of {max}");
            }
            slot.Wanted = true;
            slot.Target = (float)felled / max;
        }

        private static float Flat(Vector3 a, Vector3 b) =>
            new Vector2(a.x - b.x, a.z - b.z).magnitude;

        // ---- Stack, animation ----

        // A bar that was hidden appears straight at its place on the stack;
        // one already showing eases towards it when the bars above change.
        private void Arrange()
        {
            float dt = Time.unscaledDeltaTime;
            float top = -TopMargin;
            foreach (var slot in _slots)
            {
                // Read before the fade step so a bar that just came back from zero can snap to its
                // stack place instead of sliding in from an old one.
                bool hidden = slot.Alpha <= 0f;
                slot.Alpha = Mathf.MoveTowards(slot.Alpha, slot.Wanted ? 1f : 0f, dt * 4f);
                slot.Group.alpha = slot.Alpha;
                if (slot.Alpha <= 0f)
                {
                    // A fully faded slot drops its subject, so the next legend or invasion in it
                    // counts as new and resets its text and bars.
                    slot.Subject = null;
                    continue;
                }
                // Frame-rate independent easing: each frame closes 1 - e^(-10 dt) of the gap,
                // about 15% at 60 fps, so the rate is the same at any refresh.
                slot.Y = hidden ? top : Mathf.Lerp(slot.Y, top, 1f - Mathf.Exp(-dt * 10f));
                slot.Root.anchoredPosition = new Vector2(0f, slot.Y);
                // Only visible slots take up height, so the bars below close the gap left by a
                // hidden one.
                top -= SlotHeight;

                slot.Shown = Mathf.Lerp(slot.Shown, slot.Target, 1f - Mathf.Exp(-dt * 10f));
                // The pale sliver only falls, at 0.30 of the width per second, so damage leaves a
                // visible trace; on healing it jumps straight up to the fill.
                slot.Trailing = slot.Trailing > slot.Shown
                    ? Mathf.MoveTowards(slot.Trailing, slot.Shown, dt * 0.30f)
                    : slot.Shown;
                slot.Fill.anchorMax = new Vector2(Mathf.Clamp01(slot.Shown), 1f);
                slot.Trail.anchorMax = new Vector2(Mathf.Clamp01(slot.Trailing), 1f);
            }
        }

        private static void SetFillColor(Slot slot, Color color)
        {
            slot.Fill.GetComponent<Image>().color = color;
        }

        // ---- Construction ----

        private void Build()
        {
            var canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = SortingOrder;
            var scaler = gameObject.AddComponent<CanvasScaler>();
            // Scaled from a 1080p reference, weighted evenly between width and height, so the
            // strip keeps its proportions across resolutions.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;

            // One group for the lot: while the bar is on screen at all there is
            // a player, and everything else on it is decided per slot.
            _group = gameObject.AddComponent<CanvasGroup>();
            // The bars never block raycasts, so clicks pass through to the game and to any menu
            // underneath.
            _group.blocksRaycasts = false;
            _group.interactable = false;
            _group.alpha = 0;

            for (var i = 0; i < _slots.Length; i++)
            {
                _slots[i] = MakeSlot(transform);
            }
        }

        private static Slot MakeSlot(Transform parent)
        {
            var slot = new Slot();
            var root = Ui.Rect(Ui.Node("Bar", parent));
            // Anchored and pivoted at top centre, so the anchored Y values set in Arrange are
            // offsets down from the top of the screen.
            root.anchorMin = root.anchorMax = new Vector2(0.5f, 1f);
            root.pivot = new Vector2(0.5f, 1f);
            root.sizeDelta = new Vector2(BarWidth + 40f, SlotHeight);
            slot.Root = root;
            slot.Group = root.gameObject.AddComponent<CanvasGroup>();
            slot.Group.alpha = 0;

            // Valheim's own serif, so the bars read as part of the game's HUD
            // rather than a widget.
            slot.Title = Line(root, 22, Ui.Beige, bold: true, top: 0f, height: 26f);

            var wall = Ui.Rect(Ui.Node("Frame", root));
            // The frame starts below the 26-unit title and is 16 units tall, which leaves 14
            // inside after the 2-unit inset.
            Place(wall, top: -29f, width: BarWidth + 4f, height: SlotHeight - 46f);
            var wallImage = wall.gameObject.AddComponent<Image>();
            wallImage.color = new Color(0f, 0f, 0f, 0.8f);
            var wallOutline = wall.gameObject.AddComponent<Outline>();
            wallOutline.effectColor = Frame;
            wallOutline.effectDistance = new Vector2(1f, -1f);

            var inner = Ui.Rect(Ui.Node("Inner", wall));
            Ui.Stretch(inner, 2f, 2f, 2f, 2f);
            // Created before the fill, so the fill draws over it and only the part of the trail
            // beyond the fill shows.
            slot.Trail = Strip(inner, Trail);
            slot.Fill = Strip(inner, Crimson);

            slot.Sub = Line(root, 15, Ui.Muted, bold: false, top: -46f, height: 18f);
            return slot;
        }

        private static Text Line(RectTransform parent, int size, Color color, bool bold, float top, float height)
        {
            // Jotunn keeps the bulk of Valheim's typography behind
            // GUIManager.ApplyTextStyle, so every line on the pack's screens
            // comes out of the one place the game set it in.
            var text = Ui.Label(parent, "", size, color, TextAnchor.MiddleCenter, bold);
            // Overflow keeps long names and epithets on one line instead of wrapping them into the
            // line below.
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.raycastTarget = false;
            Place(Ui.Rect(text.gameObject), top, BarWidth + 40f, height);
            return text;
        }

        private static void Place(RectTransform rt, float top, float width, float height)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, top);
            rt.sizeDelta = new Vector2(width, height);
        }

        private static RectTransform Strip(RectTransform inner, Color color)
        {
            var rt = Ui.Rect(Ui.Node("Fill", inner));
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = new Vector2(0f, 1f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            var image = rt.gameObject.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return rt;
        }
    }
}

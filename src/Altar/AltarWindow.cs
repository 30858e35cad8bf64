/*
 * Draws the gods' altar as either a pantheon list (each god's blessing, favour bar, givers and
 * time left) or one god's offering page with give buttons for accepted inventory items. Open makes
 * one persistent window, calls AltarNet.Hello, resets to the pantheon and shows it. Select
 * switches pages by rebuilding both the tabs and the content. Update polls twice a second and
 * rebuilds when AltarNet.Revision or an inventory hash no longer matches the values Fill last
 * recorded.
 */
using System.Collections.Generic;
using System.Linq;
using ValdeTra.Storage;
using ValdeTra.UI;
using UnityEngine;

namespace ValdeTra.Altar
{
    /// <summary>
    /// Gods altar window. A group event: anyone can feed a god by hand with the offering
    /// buttons (one, ten or all of an item). Favours are shared and added for the whole party.
    /// </summary>
    internal sealed class AltarWindow : UiWindow
    {
        /// <summary>
        /// One window, created on the first Open and reused after that; DontDestroyOnLoad keeps it
        /// across scene loads.
        /// </summary>
        private static AltarWindow _instance;
        /// <summary>
        /// Revision and inventory hash recorded by the last Fill; Update compares against them to
        /// decide whether to rebuild.
        /// </summary>
        private int _seenRevision = -1;
        private int _seenInventory = -1;
        /// <summary>
        /// Time.time before which Update skips its change check.
        /// </summary>
        private float _nextPoll;

        /// <summary>The god's page being looked at; null = the pantheon.</summary>
        private string _god;

        internal static bool IsOpen => _instance != null && _instance.Visible;

        protected override string Title => Loc.T("Алтарь богов", "Gods' altar");
        protected override Vector2 Size => new Vector2(980f, 800f);

        internal static void Open()
        {
            if (_instance == null)
            {
                var go = new GameObject("ValdeTra_AltarWindow");
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<AltarWindow>();
            }
            // Runs on every Open, not only when the window is first created.
            AltarNet.Hello();
            // Cleared before Show so a reopened window always starts on the pantheon page.
            _instance._god = null;
            _instance.Show();
            _instance.BuildTabs();
        }

        private void BuildTabs()
        {
            // The Gods tab is always present and is active only when no god is selected.
            var tabs = new List<(string label, bool active, System.Action onClick)>
            {
                (Loc.T("Боги", "Gods"), _god == null, () => Select(null)),
            };
            // If the selected id is no longer in the catalog, Find's null leaves only the Gods
            // tab.
            var current = _god == null ? null : AltarCatalog.Current.Find(_god);
            if (current != null)
                tabs.Add((Loc.T($"Дары: {current.LocalName}", $"Offerings: {current.LocalName}"), true, () => Select(_god)));
            SetTabs(tabs);
        }

        private void Select(string god)
        {
            _god = god;
            BuildTabs();
            Rebuild(true);
        }

        protected override void Update()
        {
            base.Update();
            // Throttles the change check to at most once every 0.5 seconds.
            if (!Visible || Time.time < _nextPoll) return;
            _nextPoll = Time.time + 0.5f;
            if (AltarNet.Revision != _seenRevision || InventoryStamp() != _seenInventory)
                Rebuild(false);
        }

        /// <summary>
        /// Order-dependent hash of each item's stack size and name. It is 0 with no local player.
        /// unchecked lets overflow wrap around instead of throwing. Example: one stack of 5 with
        /// name hash H gives 17*31 + 5*7 + H = 562 + H.
        /// </summary>
        private static int InventoryStamp()
        {
            var player = Player.m_localPlayer;
            if (player == null) return 0;
            unchecked
            {
                int h = 17;
                foreach (var it in player.GetInventory().GetAllItems())
                    h = h * 31 + it.m_stack * 7 + it.m_shared.m_name.GetHashCode();
                return h;
            }
        }

        protected override void Fill()
        {
            // Recorded before drawing, so the next poll does not rebuild again for a change
            // already shown.
            _seenRevision = AltarNet.Revision;
            _seenInventory = InventoryStamp();
            // An unknown or null god id falls back to the pantheon page.
            var god = _god == null ? null : AltarCatalog.Current.Find(_god);
            if (god == null) FillGods();
            else FillOfferings(god);
        }

        /// <summary>All gods: favour, the state of his blessing and the buttons that content it.</summary>
        private void FillGods()
        {
            int minutes = Mathf.RoundToInt(PackConfig.BlessingMinutes.Value);
            Ui.Label(Content, Loc.T(
                $"Наполните благосклонность бога — вся группа онлайн получит его благословение на {minutes} мин игры (повторно — ещё столько же). Трофеи принимает любой бог, каждый ценит вдвое свои любимые.",
                $"Fill a god's favour and everyone online is blessed for {minutes} min of play (again — as much more). Any god takes any trophy, and values its favourites double."),
                15, Ui.Muted);
            // The intro label above still shows even when there are no gods.
            if (AltarCatalog.Current.Gods.Count == 0)
                Ui.Label(Content, Loc.T(
                    "Боги молчат… (нет данных от хоста)",
                    "The gods are silent… (nothing from the host yet)"), 17, Ui.Muted);

            foreach (var god in AltarCatalog.Current.Gods)
            {
                AltarNet.GodState s;
                // s stays null for a god with no network state yet; the lines below treat that as
                // zero favour.
                AltarNet.Client.TryGetValue(god.Id, out s);
                double left = AltarNet.SecondsLeft(god.Id);

                // Green tint while the god's blessing is still running; otherwise the box's
                // default colour.
                var box = Ui.Box(Content, left > 0 ? new Color(0.15f, 0.30f, 0.10f, 0.45f) : (Color?)null).transform;
                var top = Ui.Row(box, 8f, TextAnchor.MiddleLeft);
                Ui.Icon(top.transform, StorageWindow.ItemIcon(god.Icon), 40f);
                Ui.Layout(Ui.Label(top.transform, $"{god.LocalName}  <size=15><color=#b8b2a6>— {god.LocalDomain}</color></size>", 22, Ui.Orange).gameObject, -1f, -1f, 1f);
                if (left > 0)
                    Ui.Label(top.transform, Loc.T($"Благословение ещё {Minutes(left)}", $"Blessing for {Minutes(left)} more"), 16, Ui.Good, TextAnchor.MiddleRight);
                Ui.Button(top.transform, Loc.T("Принести дар", "Make an offering"), 210f, () => Select(god.Id));

                Ui.Label(box, Loc.T("Благословение: ", "Blessing: ") + Blessings.Describe(god), 15, Color.white);
                float fav = s != null ? s.Favor : 0f;
                // Clamped to at least 1 so the ratio never divides by zero. With no state the bar
                // shows 0 / 1. A favour of 30 with a needed value of 0 shows as 30 / 1.
                float needed = Mathf.Max(1f, s != null ? s.Needed : 1f);
                Ui.ProgressBar(box, fav / needed, Loc.T($"Благосклонность {fav:0} / {needed:0}", $"Favour {fav:0} / {needed:0}"));
                if (s != null && s.Givers.Count > 0)
                    Ui.Label(box, Loc.T("Дары: ", "Offerings: ") + string.Join(", ", s.Givers.Select(g => $"{g.who} {g.points}")), 14, Ui.Muted);
            }
        }

        /// <summary>The individual offering of one god: everything he takes · what's in the inventory · planned gain · the buttons.</summary>
        private void FillOfferings(God god)
        {
            var file = AltarCatalog.Current;
            Ui.Label(Content, Loc.T($"{god.LocalName} принимает из вашего инвентаря:", $"{god.LocalName} accepts from your inventory:"), 17, Ui.Orange);
            var player = Player.m_localPlayer;
            // Skips items without a drop prefab and sums stacks per prefab name. It keeps only
            // prefabs this god values above zero, then orders them by total worth. Example: 12
            // items at +2 (24) sort ahead of 3 items at +5 (15).
            var held = player == null
                ? new List<(string prefab, int count, float points)>()
                : player.GetInventory().GetAllItems()
                    .Where(i => i.m_dropPrefab != null)
                    .GroupBy(i => i.m_dropPrefab.name)
                    .Select(g => (prefab: g.Key, count: g.Sum(i => i.m_stack), points: file.PointsOf(god, g.Key)))
                    .Where(x => x.points > 0f)
                    .OrderByDescending(x => x.points * x.count)
                    .ToList();
            foreach (var (prefab, have, per) in held)
            {
                var row = Ui.Row(Ui.Box(Content).transform, 8f, TextAnchor.MiddleLeft);
                Ui.Icon(row.transform, StorageWindow.ItemIcon(prefab), 34f);
                bool favored = god.Favored.Contains(prefab);
                Ui.Layout(Ui.Label(row.transform, ItemNames.Get(prefab) + (favored ? Loc.T("  <color=#8fd96f>любимый ×2</color>", "  <color=#8fd96f>favourite ×2</color>") : ""), 17).gameObject, -1f, -1f, 1f);
                Ui.Layout(Ui.Label(row.transform, Loc.T($"у вас {have}", $"you have {have}"), 15, Ui.Muted, TextAnchor.MiddleRight).gameObject, 110f);
                Ui.Layout(Ui.Label(row.transform, $"+{per:0.##}", 16, Ui.Good, TextAnchor.MiddleRight).gameObject, 80f);
                // Local copy captured by the three button callbacks below.
                string p = prefab;
                Ui.Button(row.transform, "1", 56f, () => Give(god, p, 1), 34f);
                Ui.Button(row.transform, "10", 64f, () => Give(god, p, 10), 34f, have >= 10);
                // int.MaxValue is passed as the count for the All button.
                Ui.Button(row.transform, Loc.T("Все", "All"), 72f, () => Give(god, p, int.MaxValue), 34f);
            }
            if (held.Count == 0)
                Ui.Label(Content, Loc.T("В инвентаре нет ничего, что примет этот бог.", "Nothing in your inventory this god accepts."), 16, Ui.Muted);

            Ui.Spacer(Content, 6f, false);
            // Lists every offering the god takes, highest value first, whether or not the player
            // holds it.
            Ui.Label(Content, Loc.T("Любит: ", "Loves: ") + string.Join(", ",
                god.Offerings.OrderByDescending(kv => kv.Value).Select(kv => $"{ItemNames.Get(kv.Key)} (+{kv.Value:0.##})")),
                14, Ui.Muted);
            if (god.Favored.Count > 0)
                Ui.Label(Content, Loc.T("Любимые трофеи (×2): ", "Favourite trophies (×2): ") + string.Join(", ", god.Favored.Select(ItemNames.Get)), 14, Ui.Muted);
        }

        private void Give(God god, string prefab, int count)
        {
            AltarNet.Offer(god, prefab, count);
            // Redraws at once rather than waiting for the next poll.
            Rebuild(false);
        }

        private static string Minutes(double seconds)
        {
            // Rounds up to whole minutes and never shows less than 1. Example: 61 s gives 2 min,
            // and 10 s gives 1 min.
            int m = Mathf.Max(1, Mathf.CeilToInt((float)seconds / 60f));
            return Loc.T($"{m} мин", $"{m} min");
        }
    }
}

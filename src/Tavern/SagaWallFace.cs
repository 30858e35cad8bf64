/*
 * A placed saga wall gives hover text from shared saga state and opens a three-tab panel when
 * used. SagaWallFace finds its SagaWall and StationExtension in its parents on Awake. Its hover
 * text reads entry and trophy counts and the looked-at trophy, and Interact opens the single
 * SagaWindow. That window fills its content for the chosen tab from SagaNet. While visible it
 * checks SagaNet.Revision twice a second and rebuilds when the revision moves, so new entries
 * appear without reopening.
 */
using System.Collections.Generic;
using System.Linq;
using ValdeTra.UI;
using UnityEngine;

namespace ValdeTra.Tavern
{
    /// <summary>The saga wall's hover and use face.</summary>
    internal sealed class SagaWallFace : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Looked up once in Awake from the parent objects and stays null when no such parent
        /// exists; Placed and the null check in GetHoverText cover that case.
        /// </summary>
        private SagaWall _wall;
        private StationExtension _extension;

        private void Awake()
        {
            _wall = GetComponentInParent<SagaWall>();
            _extension = GetComponentInParent<StationExtension>();
        }

        /// <summary>
        /// False when no SagaWall parent was found, so hover and use both treat such a wall as
        /// unplaced.
        /// </summary>
        private bool Placed => _wall != null && _wall.Placed;

        public string GetHoverName()
        {
            return Loc.T("Стена саги", "Saga wall");
        }

        public float GetHoverOffset() { return 0f; }

        /// <summary>Runs while the wall is looked at; re-seats the station tether when it is not continuous.</summary>
        public string GetHoverText()
        {
            // Before placement only the name shows, and nothing on the wall, trophies or network
            // is read.
            if (!Placed) return GetHoverName();
            try
            {
                // The poke runs only when the extension's connection is not continuous, and any
                // exception from it is swallowed so the hover text still gets built.
                if (_extension != null && !_extension.m_continousConnection) _extension.PokeEffect();
            }
            catch (System.Exception)
            {
            }
            // Both language variants are built in full and Loc.T returns one of them.
            string text = GetHoverName() + "\n" + Loc.T(
                "Записей в летописи: " + SagaNet.TotalEntries + ". Трофеев: " + _wall.TrophyCount,
                "Chronicle entries: " + SagaNet.TotalEntries + ". Trophies: " + _wall.TrophyCount);
            // When no trophy is looked at this is null and the trophy line is left out; the
            // victors line is added only when the entry lists at least one person.
            SagaEntry look = _wall.LookedAtTrophy();
            if (look != null)
                text += "\n<color=orange>" + SagaText.Name(look) + "</color> — "
                    + Loc.T("день " + look.Day, "day " + look.Day)
                    + (look.People.Count > 0 ? "\n" + Loc.T("Победители: ", "Victors: ") + SagaText.People(look) : "");
            // Localize runs over the joined text, so the $KEY_Use token is resolved there, while
            // the closing action label is appended after localization.
            return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] ")
                + Loc.T("Читать сагу", "Read the saga");
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only the local player's tap counts; a hold, another user, an unplaced wall or a
            // disabled pack returns false and opens nothing.
            if (hold || user != Player.m_localPlayer || !Placed || !PackConfig.Enabled.Value) return false;
            SagaWindow.Open();
            return true;
        }

        /// <summary>
        /// Items can never be used on the wall.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }

    /// <summary>The wall panel: the shared chronicle, the hall of fame and your own titles. It rebuilds while it
    /// is open, so a raid that ends under your eyes writes itself in.</summary>
    internal sealed class SagaWindow : UiWindow
    {
        /// <summary>
        /// Created lazily by Open and reused for every later open.
        /// </summary>
        private static SagaWindow _instance;
        private Tab _tab = Tab.Chronicle;
        /// <summary>
        /// Game time before which Update does not check the revision again.
        /// </summary>
        private float _nextPoll;

        internal static bool IsOpen => _instance != null && _instance.Visible;

        protected override string Title => Loc.T("Сага", "The saga");
        protected override Vector2 Size => new Vector2(980f, 800f);

        internal static void Open()
        {
            if (_instance == null)
            {
                var go = new GameObject("ValdeTra_SagaWindow");
                // Kept across scene loads, so the static instance keeps pointing at a live window.
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<SagaWindow>();
            }
            // Each open calls SagaNet.Hello and resets to the Chronicle tab, whatever tab was last
            // shown.
            SagaNet.Hello();
            _instance._tab = Tab.Chronicle;
            _instance.Show();
            // The tab list is rebuilt after Show so that the Chronicle flag is the one set.
            _instance.BuildTabs();
        }

        private void BuildTabs()
        {
            SetTabs(new List<(string, bool, System.Action)>
            {
                (Loc.T("Летопись", "Chronicle"), _tab == Tab.Chronicle, () => Select(Tab.Chronicle)),
                (Loc.T("Зал славы", "Hall of fame"), _tab == Tab.Fame, () => Select(Tab.Fame)),
                (Loc.T("Мои титулы", "My titles"), _tab == Tab.Titles, () => Select(Tab.Titles)),
            });
        }

        /// <summary>
        /// The tabs are rebuilt first so the flag for the new tab is set, then the content is
        /// rebuilt for it.
        /// </summary>
        private void Select(Tab tab)
        {
            _tab = tab;
            BuildTabs();
            Rebuild(true);
        }

        private enum Tab { Chronicle, Fame, Titles }

        protected override void Update()
        {
            base.Update();
            // At most one check every half second. For example, if Fill saw revision 4 and SagaNet
            // moves to 5, the next poll rebuilds, and later polls do nothing until it moves again.
            if (!Visible || Time.time < _nextPoll) return;
            _nextPoll = Time.time + 0.5f;
            if (SagaNet.Revision != _seenRevision) Rebuild(false);
        }

        /// <summary>
        /// Holds the revision that the last Fill drew from; -1 is the value before any Fill.
        /// </summary>
        private int _seenRevision = -1;

        protected override void Fill()
        {
            // Recorded before filling so that Update compares against the state just drawn.
            _seenRevision = SagaNet.Revision;
            switch (_tab)
            {
                case Tab.Fame: FillFame(); break;
                case Tab.Titles: FillTitles(); break;
                // Chronicle is the default, so any tab without its own case shows the chronicle.
                default: FillChronicle(); break;
            }
        }

        private void FillChronicle()
        {
            // With no entries only the prompt is shown, and the method returns before the count
            // header.
            if (SagaNet.Entries.Count == 0)
            {
                Ui.Label(Content, Loc.T(
                    "Летопись пуста. Отбейте набег, одолейте легенду или закатите пир — и скальды возьмутся за перо.",
                    "The chronicle is empty. Repel a raid, slay a legend or throw a feast, and the skalds will take up the quill."),
                    16, Ui.Muted);
                return;
            }
            Ui.Label(Content, Loc.T(
                "Записей в летописи: " + SagaNet.TotalEntries + ". Здесь последние " + SagaNet.Entries.Count + ", новые сверху.",
                "Chronicle entries: " + SagaNet.TotalEntries + ". The last " + SagaNet.Entries.Count + " are here, newest first."),
                15, Ui.Muted);
            // AsEnumerable makes this LINQ's Reverse, which yields a reversed sequence and leaves
            // the shared list untouched. The header calls this order newest first.
            foreach (var entry in SagaNet.Entries.AsEnumerable().Reverse())
            {
                var card = Ui.Box(Content, null);
                var row = Ui.Row(card.transform, 8f);
                Ui.Layout(Ui.Label(row.transform, Loc.T("День " + entry.Day, "Day " + entry.Day), 16, Ui.Orange).gameObject, width: 110f);
                Ui.Layout(Ui.Label(row.transform, SagaText.Text(entry), 16, Color.white, TextAnchor.MiddleLeft, false).gameObject, flexWidth: 1f);
            }
        }

        private void FillFame()
        {
            Ui.Label(Content, Loc.T("Повергнутые легенды", "Slain legends"), 20, Ui.Orange);
            // Legend kills are taken in the same reversed order as the chronicle.
            var legends = SagaNet.Entries.AsEnumerable().Reverse().Where(e => e.Kind == SagaKind.LegendSlain).ToList();
            if (legends.Count == 0)
                Ui.Label(Content, Loc.T("Ни одна легенда ещё не пала.", "No legend has fallen yet."), 15, Ui.Muted);
            foreach (var entry in legends)
            {
                var card = Ui.Box(Content, null).transform;
                var top = Ui.Row(card, 8f);
                Ui.Layout(Ui.Label(top.transform, SagaText.Name(entry), 18, Ui.Orange).gameObject, flexWidth: 1f);
                Ui.Label(top.transform, Loc.T("День " + entry.Day, "Day " + entry.Day), 15, Ui.Muted, TextAnchor.MiddleRight);
                Ui.Label(card, Loc.T("Победители: ", "Victors: ") + SagaText.People(entry), 15, Color.white, TextAnchor.MiddleLeft, false);
            }

            Ui.Spacer(Content);
            Ui.Label(Content, Loc.T("Лучшие", "The best"), 20, Ui.Orange);
            var any = false;
            // Each stat index from 0 to StatCount - 1 is cast to SagaStat and gets its own row.
            for (int i = 0; i < SagaTitles.StatCount; i++)
            {
                var stat = (SagaStat)i;
                // Players with a zero count are dropped and the rest are sorted by count, highest
                // first, keeping the top three. LINQ's stable sort keeps ties in dictionary order.
                var leaders = SagaNet.Players.Values.Where(p => SagaTitles.Count(p.Counts, stat) > 0)
                    .OrderByDescending(p => SagaTitles.Count(p.Counts, stat)).Take(3).ToList();
                if (leaders.Count == 0) continue;
                any = true;
                var card = Ui.Box(Content, null);
                var row = Ui.Row(card.transform, 8f);
                Ui.Layout(Ui.Label(row.transform, SagaTitles.StatName(stat), 16, Ui.Beige).gameObject, width: 320f);
                Ui.Layout(Ui.Label(row.transform, string.Join(",  ",
                    leaders.Select(p => p.Name + " <color=#8fd96f>" + SagaTitles.Count(p.Counts, stat) + "</color>")), 16,
                    Color.white, TextAnchor.MiddleLeft, false).gameObject, flexWidth: 1f);
            }
            // Shown only when no stat had any player with a positive count.
            if (!any) Ui.Label(Content, Loc.T("Пока никто не отличился.", "Nobody has made a name yet."), 15, Ui.Muted);
        }

        private void FillTitles()
        {
            var me = SagaNet.Me;
            // With no record of your own, every count is zero and the choice is empty.
            var counts = me?.Counts ?? new int[SagaTitles.StatCount];
            var choice = me?.Choice ?? "";
            // Null means no title is shown as worn, which picks the header text and the perk line
            // below.
            var worn = SagaTitles.Worn(choice, counts);

            Ui.Label(Content, worn != null
                ? Loc.T("Вы носите титул «" + worn.Name() + "». Его видят все: в имени над головой и в строке тоста.",
                        "You wear the title \"" + worn.Name() + "\". Everyone sees it: in your name overhead and in your toast line.")
                : Loc.T("Вы не носите титула.", "You wear no title."), 16, Ui.Beige);
            // The perk text appears only when perks are on and the worn title defines a Perk
            // delegate; otherwise a muted note explains why.
            if (!SagaPerks.Enabled)
                Ui.Label(Content, Loc.T("Бонусы титулов на этом сервере выключены.", "Title perks are off on this server."),
                    15, Ui.Muted);
            else if (worn != null && worn.Perk != null)
                Ui.Label(Content, worn.Perk(), 15, Ui.Good, TextAnchor.MiddleLeft, false);
            else
                Ui.Label(Content, Loc.T("Бонус даёт только носимый титул, и не каждый титул его имеет.",
                        "Only the worn title gives a perk, and not every title has one."), 15, Ui.Muted);

            var setRow = Ui.Row(Content, 8f);
            // "" asks for the rarest earned title and "-" for none. Each button is disabled while
            // its mode is already chosen.
            Ui.Button(setRow.transform, Loc.T("Самый редкий", "The rarest"), 220f, () => SagaNet.Wear(""), height: 34f, interactable: choice != "");
            Ui.Button(setRow.transform, Loc.T("Без титула", "No title"), 220f, () => SagaNet.Wear("-"), height: 34f, interactable: choice != "-");

            // Descending on a bool puts earned titles first, then titles sort by stat and by the
            // count they need.
            foreach (var title in SagaTitles.All.OrderByDescending(t => SagaTitles.Has(counts, t)).ThenBy(t => t.Stat).ThenBy(t => t.Need))
            {
                var has = SagaTitles.Has(counts, title);
                var card = Ui.Box(Content, has ? new Color(0.15f, 0.30f, 0.10f, 0.45f) : (Color?)null);
                var row = Ui.Row(card.transform, 8f);
                Ui.Layout(Ui.Label(row.transform, title.Name(), 19, has ? Ui.Orange : Ui.Muted).gameObject, flexWidth: 1f);
                // Reference equality against the object Worn returned marks the worn card.
                if (ReferenceEquals(worn, title))
                    Ui.Label(row.transform, Loc.T("Носите", "Worn"), 16, Ui.Good, TextAnchor.MiddleRight);
                else if (has)
                {
                    // The id is copied to a local so that each button's lambda captures its own
                    // title.
                    var name = title.Id;
                    Ui.Button(row.transform, Loc.T("Носить", "Wear"), 160f, () => SagaNet.Wear(name), height: 34f, interactable: true);
                }
                Ui.Label(card.transform, title.How(), 15, Color.white, TextAnchor.MiddleLeft, false);
                if (title.Perk != null)
                    Ui.Label(card.transform, title.Perk(), 15, ReferenceEquals(worn, title) && SagaPerks.Enabled ? Ui.Good : Ui.Muted,
                        TextAnchor.MiddleLeft, false);
                if (!has)
                {
                    var count = SagaTitles.Count(counts, title.Stat);
                    // Only unearned titles get a bar. With a count of 3 and a Need of 10, the bar
                    // fills to 0.3 and reads "3 / 10".
                    Ui.ProgressBar(card.transform, (float)count / title.Need, count + " / " + title.Need);
                }
            }
        }
    }
}

/*
 * Runs one persistent window for a storage table. It scans the containers within the table's
 * radius, summarizes the items they hold, and shows either a searchable stock list or the table's
 * build requests, with the shortfall for each line. Open creates the window object once and reuses
 * it; OpenFor resets state, rescans, and builds the tabs and header through BuildChrome before
 * showing. While the requests tab is visible, Update polls the table data every second and rescans
 * stock every five seconds, rebuilding only when the serialized data or a stock hash changes. The
 * _creating flag turns the requests tab into a form whose lines are sent through the table, and
 * "Where?" buttons hand an item to ChestFinder and pulse container highlights.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValdeTra.UI;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeTra.Storage
{
    /// <summary>
    /// Главное окно стола складирования.
    /// </summary>
    internal sealed class StorageWindow : UiWindow
    {
        /// <summary>
        /// Single shared instance. It is created on the first Open and kept across scene loads, so
        /// later opens reuse it instead of making a second window.
        /// </summary>
        private static StorageWindow _instance;

        /// <summary>
        /// True only when the instance exists and is visible; a window that was created but is
        /// hidden reports false.
        /// </summary>
        internal static bool IsOpen => _instance != null && _instance.Visible;

        protected override string Title => Loc.T("Склад базы", "Base storage");

        protected override Vector2 Size => new Vector2(860f, 820f);

        /// <summary>
        /// Table the window is bound to. Each OpenFor replaces it, and Update closes the window
        /// once it is null or no longer valid.
        /// </summary>
        private StorageTable _table;
        private Tab _tab;
        /// <summary>
        /// Cached scan results and table data that the Fill methods read. Refresh and the polling
        /// in Update replace these objects wholesale rather than changing them in place.
        /// </summary>
        private List<Container> _containers = new List<Container>();
        private List<StoredItem> _items = new List<StoredItem>();
        private TableData _data = new TableData();
        /// <summary>
        /// Search text for the storage tab. Each OpenFor clears it, while _newTitle and _itemQuery
        /// are cleared only by StartNewRequest.
        /// </summary>
        private string _query = "";
        private string _newTitle = "";
        private string _itemQuery = "";
        /// <summary>
        /// Lines of the request draft. The list is readonly and cleared in place, and its lines are
        /// passed to SendCreate.
        /// </summary>
        private readonly List<RequestLine> _newLines = new List<RequestLine>();

        /// <summary>
        /// Last serialized table data seen by the poll. A null value forces the next poll to count
        /// as a change, which SwitchTab and CreateRequest rely on.
        /// </summary>
        private byte[] _dataBytes;
        private float _nextDataPoll;
        /// <summary>
        /// Item whose containers PulseHighlight highlights again until _highlightUntil, with pulses
        /// spaced by HighlightInterval through _nextHighlightPulse.
        /// </summary>
        private StoredItem _highlighted;
        private float _highlightUntil;
        private float _nextHighlightPulse;
        private bool _creating;

        /// <summary>
        /// Stock rescans are throttled separately from data polling. With one-second polls and
        /// five-second scans, roughly one poll in five also rescans containers.
        /// </summary>
        private float _nextStockScan;
        /// <summary>
        /// Hash of the last stock summary from StockStamp. A rescan triggers a rebuild only when
        /// the new hash differs from this one.
        /// </summary>
        private int _stockStamp;
        private const float StockScanSeconds = 5f;

        private const float HighlightSeconds = 8f;
        private const float HighlightInterval = 0.4f;
        private const float DataPollSeconds = 1f;
        /// <summary>
        /// Upper limit on draft lines. FillNewRequest stops offering matches once the draft holds
        /// this many.
        /// </summary>
        private const int MaxRequestLines = 20;

        private enum Tab
        {
            Storage,
            Requests
        }

        /// <summary>
        /// Creates the window's GameObject only on the first call; DontDestroyOnLoad keeps it, and
        /// so _instance, alive across scene changes.
        /// </summary>
        internal static void Open(StorageTable table)
        {
            if (_instance == null)
            {
                var go = new GameObject("ValdeTra_StorageWindow");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _instance = go.AddComponent<StorageWindow>();
            }
            _instance.OpenFor(table);
        }

        /// <summary>
        /// Resets search and draft state, chooses a tab, loads data, then builds and shows the
        /// window. If EnsurePanel fails, the data is loaded but nothing is shown.
        /// </summary>
        private void OpenFor(StorageTable table)
        {
            _table = table;
            _query = "";
            _creating = false;
            // When neither summary nor search is enabled, the window opens on the requests tab. If
            // requests are disabled too, Fill still falls back to FillStorage.
            _tab = PackConfig.SummaryEnabled.Value || PackConfig.SearchEnabled.Value
                ? Tab.Storage
                : Tab.Requests;
            // Data has to be loaded before BuildChrome, because the label of the requests tab
            // shows the current request count.
            Refresh();
            if (!EnsurePanel()) return;
            BuildChrome();
            Show();
        }

        private void Refresh()
        {
            // When the table is missing or invalid, the previous lists are left as they were.
            if (_table == null || !_table.IsValid) return;
            _containers = StorageScanner.FindBaseContainers(_table.transform.position, _table.Radius);
            _items = StorageScanner.Summarize(_containers);
            _data = _table.ReadData();
        }

        protected override void Update()
        {
            base.Update();
            // Closes the window once its table has been destroyed or is no longer valid.
            if (Visible && (_table == null || !_table.IsValid)) Close();

            // Only the requests tab polls, and polling is skipped while a draft is being edited,
            // so the form is not rebuilt while the player is filling it in.
            if (Visible && _tab == Tab.Requests && !_creating && Time.time >= _nextDataPoll)
            {
                _nextDataPoll = Time.time + DataPollSeconds;
                _data = _table.ReadData();
                // Comparing the serialized bytes catches any change in the table data without
                // comparing field by field.
                var bytes = _data.Serialize();
                // A null _dataBytes, as left by SwitchTab or CreateRequest, always counts as
                // changed.
                bool changed = _dataBytes == null || !bytes.SequenceEqual(_dataBytes);
                _dataBytes = bytes;
                if (Time.time >= _nextStockScan)
                {
                    _nextStockScan = Time.time + StockScanSeconds;
                    _containers = StorageScanner.FindBaseContainers(_table.transform.position, _table.Radius);
                    var fresh = StorageScanner.Summarize(_containers);
                    // If a chest gains one item of a kind, that item's Total term changes the
                    // hash, so the list is rebuilt even though the data bytes are identical.
                    int stamp = StockStamp(fresh);
                    if (stamp != _stockStamp) changed = true;
                    _stockStamp = stamp;
                    _items = fresh;
                }
                if (changed)
                {
                    // BuildChrome runs as well because the label of the requests tab includes the
                    // request count.
                    BuildChrome();
                    Rebuild(false);
                }
            }

            // Called outside the Visible checks above, so the highlight pulsing does not depend on
            // the tab or on visibility.
            PulseHighlight();
        }

        /// <summary>
        /// Order-dependent rolling hash. It starts at 17, then for each item computes hash = hash *
        /// 31 + (nameHash * 7 + Total), so two items with terms a and b give (17 * 31 + a) * 31 +
        /// b. Overflow wraps silently in C#'s default unchecked context.
        /// </summary>
        private static int StockStamp(List<StoredItem> items)
        {
            int hash = 17;
            foreach (var item in items)
                hash = hash * 31 + (item.PrefabName.GetHashCode() * 7 + item.Total);
            return hash;
        }

        /// <summary>
        /// Highlights each non-null container of the chosen item at most once per HighlightInterval
        /// until the deadline. Eight seconds at 0.4-second spacing gives about 20 pulses.
        /// </summary>
        private void PulseHighlight()
        {
            if (_highlighted == null) return;
            if (Time.time > _highlightUntil) return;
            if (Time.time < _nextHighlightPulse) return;
            _nextHighlightPulse = Time.time + HighlightInterval;
            foreach (var c in _highlighted.Containers)
            {
                // Containers destroyed since the scan compare equal to null under Unity's object
                // equality and are skipped.
                if (c == null) continue;
                var wnt = c.GetComponent<WearNTear>();
                if (wnt != null) wnt.Highlight();
            }
        }

        /// <summary>
        /// Rebuilds the tab strip and the header for the current tab and mode. Each branch sets its
        /// own header height, and the height is 0 when neither search nor the draft form applies.
        /// </summary>
        private void BuildChrome()
        {
            // вкладки
            var tabs = new List<(string, bool, Action)>();
            // The storage tab is offered only when summary or search is enabled, which matches the
            // fallback in OpenFor.
            if (PackConfig.SummaryEnabled.Value || PackConfig.SearchEnabled.Value)
                tabs.Add((Loc.T("Склад", "Storage"), _tab == Tab.Storage, () =>
                {
                    SwitchTab(Tab.Storage);
                }));
            if (PackConfig.RequestsEnabled.Value)
                tabs.Add((Loc.T($"Заявки ({_data.Requests.Count})", $"Requests ({_data.Requests.Count})"),
                    _tab == Tab.Requests, () => SwitchTab(Tab.Requests)));
            SetTabs(tabs);

            // шапка: поиск (склад) или создание заявки
            Ui.Clear(Header);
            // Each keystroke stores _query and rebuilds with true. The Refresh button rescans
            // first and then rebuilds with false.
            if (_tab == Tab.Storage && PackConfig.SearchEnabled.Value)
            {
                var row = Ui.Row(Header, 8f, TextAnchor.MiddleLeft);
                Ui.Label(row.transform, Loc.T("Поиск:", "Search:"), 18, anchor: TextAnchor.MiddleLeft);
                Ui.Input(row.transform, Loc.T("название предмета...", "item name..."), 0f, _query, v =>
                    {
                        _query = v;
                        Rebuild(true);
                    });
                Ui.Button(row.transform, Loc.T("Обновить", "Refresh"), 140f, () =>
                    {
                        Refresh();
                        Rebuild(false);
                    }, 34f);
                SetHeaderHeight(40f);
            }
            else if (_tab == Tab.Requests && _creating)
            {
                var titleRow = Ui.Row(Header, 8f, TextAnchor.MiddleLeft);
                Ui.Layout(Ui.Label(titleRow.transform, Loc.T("Название:", "Title:"), 18, anchor: TextAnchor.MiddleLeft).gameObject, 130f);
                Ui.Input(titleRow.transform, Loc.T("например, «Мост через реку»", "e.g. \"Bridge over the river\""), 0f,
                    _newTitle, v => _newTitle = v, InputField.ContentType.Standard, 60);
                var addRow = Ui.Row(Header, 8f, TextAnchor.MiddleLeft);
                Ui.Layout(Ui.Label(addRow.transform, Loc.T("Добавить:", "Add:"), 18, anchor: TextAnchor.MiddleLeft).gameObject, 130f);
                // Typing in the add field stores the query and rebuilds the content, where
                // FillNewRequest lists the matching items.
                Ui.Input(addRow.transform, Loc.T("начните вводить название ресурса...", "start typing a resource name..."), 0f,
                    _itemQuery, v =>
                    {
                        _itemQuery = v;
                        Rebuild(false);
                    });
                SetHeaderHeight(82f);
            }
            else SetHeaderHeight(0f);
        }

        /// <summary>
        /// Clears draft mode and _dataBytes so the first poll on the new tab always rebuilds.
        /// </summary>
        private void SwitchTab(Tab tab)
        {
            _tab = tab;
            _creating = false;
            _dataBytes = null;
            BuildChrome();
            Rebuild(true);
        }

        /// <summary>
        /// Chooses the content by tab. The requests tab renders only while requests are enabled;
        /// otherwise the storage list is shown.
        /// </summary>
        protected override void Fill()
        {
            if (_tab == Tab.Requests && PackConfig.RequestsEnabled.Value)
            {
                if (_creating) FillNewRequest();
                else FillRequests();
            }
            else FillStorage();
        }

        private void FillStorage()
        {
            LevelBanner();
            Ui.Label(Content, Loc.T($"Сундуков в радиусе {_table.Radius:0} м: {_containers.Count}   ·   видов предметов: {_items.Count}",
                $"Chests within {_table.Radius:0} m: {_containers.Count}   ·   kinds of items: {_items.Count}"), 16, Ui.Muted);

            // Reserved amount per prefab across the table's requests, shown next to the matching
            // stock rows.
            var reserved = StorageTable.ReservedTotals(_data.Requests);
            var shown = Filter(_items, _query);
            // An empty result tells apart two cases: no stock at all, and a search that matched
            // nothing.
            if (shown.Count == 0)
                Ui.Label(Content, _items.Count == 0
                        ? Loc.T("Сундуки базы пусты или вне радиуса.", "The base chests are empty or out of range.")
                        : Loc.T("Ничего не найдено.", "Nothing found."),
                    18, Ui.Muted);

            foreach (var item in shown)
            {
                var row = Ui.Row(Content, 8f, TextAnchor.MiddleLeft);
                Ui.Icon(row.transform, item.Icon);
                Ui.Layout(Ui.Label(row.transform, item.Name, 18, anchor: TextAnchor.MiddleLeft).gameObject, flex: 1f);
                // Only prefabs that have an entry in the reserved totals get the orange reserved
                // column.
                if (reserved.TryGetValue(item.PrefabName, out int res))
                    Ui.Layout(Ui.Label(row.transform, Loc.T($"резерв {res}", $"reserved {res}"), 16, Ui.Orange,
                            TextAnchor.MiddleRight).gameObject, 110f);
                Ui.Layout(Ui.Label(row.transform, item.Total.ToString("N0"), 20, Color.white,
                    TextAnchor.MiddleRight).gameObject, 90f);
                if (PackConfig.SearchEnabled.Value)
                {
                    string n = item.Containers.Count == 1
                        ? Loc.T("1 сундук", "1 chest")
                        : Loc.T($"{item.Containers.Count} сунд.", $"{item.Containers.Count} chests");
                    // Each foreach iteration has its own item variable in C# 5 and later, so every
                    // button highlights its own item.
                    Ui.Button(row.transform, Loc.T($"Где? ({n})", $"Where? ({n})"), 170f,
                        () => StartHighlight(item));
                }
            }
        }

        /// <summary>
        /// Builds a banner that summarizes the limits and features of the table level, plus the
        /// extensions still missing near the table.
        /// </summary>
        private void LevelBanner()
        {
            int level = _table.Level;
            var banner = Ui.Box(Content, new Color(0.30f, 0.20f, 0.06f, 0.4f)).transform;
            var bits = new List<string>
            {
                Loc.T($"радиус {StorageLevels.Radius(level):0} м", $"radius {StorageLevels.Radius(level):0} m"),
                Loc.T($"заявок {StorageLevels.Requests(level)}", $"{StorageLevels.Requests(level)} requests")
            };
            if (StorageLevels.HasReserve(level)) bits.Add(Loc.T("резерв", "reserves"));
            if (StorageLevels.HasRequestContracts(level)) bits.Add(Loc.T("заявки на доске контрактов", "requests on the contract board"));
            if (StorageLevels.HasReadyNotice(level)) bits.Add(Loc.T("оповещения и направление к сундукам", "notices and directions to chests"));

            Ui.Label(banner, Loc.T($"Уровень стола {level} из {4}",
                                    $"Table level {level} of {4}")
                + $"  <size=15><color=#b8b2a6>— {string.Join(", ", bits)}</color></size>",
                19, Ui.Orange);

            // Returns early when no extension is missing, so the banner then has no placement
            // hint.
            var missing = StorageLevels.MissingExtensions(_table.transform.position);
            if (missing.Count == 0) return;
            string list = string.Join(", ", missing.Select(l => $"«{StorageLevels.ExtensionName(l)}» ({StorageLevels.ExtensionMaterial(l)})"));
            Ui.Label(banner, Loc.T($"Поставьте рядом (до {PackConfig.ExtensionRange.Value:0} м), чтобы поднять уровень: {list}",
                                    $"Place nearby (within {PackConfig.ExtensionRange.Value:0} m) to raise the level: {list}"),
                15, Ui.Muted);
        }

        /// <summary>
        /// Acts as a toggle. If ChestFinder already shows this prefab, the markers are stopped and
        /// the window closes. Otherwise it starts ChestFinder and the pulsing highlight, reports
        /// the nearest chest, and closes.
        /// </summary>
        private void StartHighlight(StoredItem item)
        {
            // повторное нажатие на тот же предмет — снять метки
            if (ChestFinder.Showing(item.PrefabName))
            {
                ChestFinder.Stop();
                _highlighted = null;
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    Loc.T(item.Name + ": метки сняты", item.Name + ": markers removed"));
                Close();
                return;
            }
            _highlighted = item;
            _highlightUntil = Time.time + HighlightSeconds;
            // Setting this to zero makes the first pulse fire on the next PulseHighlight call.
            _nextHighlightPulse = 0f;
            // The returned flag only selects the message wording: light pillars or plain
            // highlights.
            bool pillars = ChestFinder.Show(item);

            // Finds the nearest non-null container by squared distance, which ranks the same as
            // true distance without square roots. When every container is gone, no message is
            // shown, but the window still closes.
            var nearest = item.Containers.Where(c => c != null)
                .OrderBy(c => (c.transform.position - Player.m_localPlayer.transform.position).sqrMagnitude)
                .FirstOrDefault();
            if (nearest != null)
            {
                float d = Vector3.Distance(nearest.transform.position, Player.m_localPlayer.transform.position);
                // Direction text is added only when the table level has the ready-notice feature.
                string dir = StorageLevels.HasReadyNotice(_table.Level)
                    ? ", " + Direction(nearest.transform.position)
                    : "";
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    pillars
                        ? Loc.T($"{item.Name}: сундуки отмечены столбами света — {item.Containers.Count}\nближайший (самый высокий столб) в {d:0} м{dir}",
                                $"{item.Name}: {item.Containers.Count} chests marked with pillars of light\nnearest (the tallest pillar) {d:0} m away{dir}")
                        : Loc.T($"{item.Name}: подсвечено сундуков — {item.Containers.Count}\nближайший в {d:0} м{dir}",
                                $"{item.Name}: {item.Containers.Count} chests highlighted\nnearest {d:0} m away{dir}"));
            }
            Close();
        }

        /// <summary>
        /// Куда от игрока относительно его взгляда: спереди, справа, сзади и выше/ниже.
        /// </summary>
        private static string Direction(Vector3 target)
        {
            // Uses the camera's facing when a game camera exists, and the player's own forward
            // otherwise.
            var cam = GameCamera.instance != null ? GameCamera.instance.transform : Player.m_localPlayer.transform;
            var toTarget = target - Player.m_localPlayer.transform.position;
            // Both vectors are flattened to the horizontal plane so the angle ignores pitch;
            // height is handled separately through dy.
            toTarget.y = 0f;
            var forward = cam.forward;
            forward.y = 0f;
            // The angle is positive when the target lies to the right. For example, forward
            // (0,0,1) and target offset (1,0,1) give 45. A target straight above or below gives a
            // zero vector and lands in the "ahead" sector.
            float angle = Vector3.SignedAngle(forward, toTarget, Vector3.up);
            float dy = target.y - Player.m_localPlayer.transform.position.y;
            // Sectors: within 35 degrees is ahead, 145 or more is behind, and anything else is a
            // side, split into ahead or behind at 90 degrees. For example, 60 gives ahead to the
            // right and -120 gives behind to the left.
            string ahead = Mathf.Abs(angle) <= 35f ? Loc.T("впереди", "ahead")
                : Mathf.Abs(angle) >= 145f ? Loc.T("сзади", "behind")
                : angle > 0f ? (angle < 90f ? Loc.T("впереди справа", "ahead to the right") : Loc.T("сзади справа", "behind to the right"))
                : (angle > -90f ? Loc.T("впереди слева", "ahead to the left") : Loc.T("сзади слева", "behind to the left"));
            // A height difference of up to 2.5 units either way adds no above or below note.
            if (dy > 2.5f) ahead += Loc.T(", выше", ", above");
            else if (dy < -2.5f) ahead += Loc.T(", ниже", ", below");
            return ahead;
        }

        /// <summary>
        /// A blank or whitespace query returns the same list instance, not a copy. Otherwise the
        /// trimmed query is matched as a substring of the display name (culture-aware, ignoring
        /// case) or of the prefab name (ordinal, ignoring case).
        /// </summary>
        private static List<StoredItem> Filter(List<StoredItem> items, string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return items;
            string q = query.Trim();
            return items.Where(i => i.Name.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0
                                    || i.PrefabName.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        }

        // ------------------------------------------------------------------
        // Заявки
        // ------------------------------------------------------------------

        private void FillRequests()
        {
            // The new-request button receives Count < MaxRequests as its last argument, which is
            // false once the open requests reach the table's limit.
            var head = Ui.Row(Content, 8f, TextAnchor.MiddleLeft);
            Ui.Layout(Ui.Label(head.transform,
                Loc.T($"Открыто заявок: {_data.Requests.Count} из {_table.MaxRequests}",
                      $"Open requests: {_data.Requests.Count} of {_table.MaxRequests}"), 18, anchor: TextAnchor.MiddleLeft).gameObject, flex: 1f);
            Ui.Button(head.transform, Loc.T("Новая заявка", "New request"),
                200f, StartNewRequest, 34f, _data.Requests.Count < _table.MaxRequests);

            if (_data.Requests.Count == 0)
                Ui.Label(Content,
                    Loc.T("Заявок нет. Строители могут указать здесь, что нужно для проекта, — склад покажет, чего не хватает.",
                          "No requests. Builders can list here what a project needs, and the storage will show what is missing."),
                    17, Ui.Muted);

            foreach (var request in _data.Requests) FillRequest(request);
        }

        /// <summary>
        /// Renders one request card: a header, the days left on the reserve, a stock-versus-need
        /// row for each line, and action buttons only when CanManage allows them.
        /// </summary>
        private void FillRequest(BaseRequest request)
        {
            bool reserved = StorageTable.IsReserveActive(request);
            var card = Ui.Box(Content);
            Ui.Label(card.transform, request.Title + $"  <size=15><color=#b8b2a6>— {request.AuthorName}</color></size>", 21,
                Ui.Orange, TextAnchor.MiddleLeft);

            if (reserved)
            {
                // Days left are the expiry days minus the days elapsed since reserving. With 3
                // expiry days, reserved on day 10 and now day 11, it shows 2.
                int days = PackConfig.ReserveExpiryDays.Value - (StorageTable.CurrentDay - request.ReservedOnDay);
                Ui.Label(card.transform, Loc.T($"Резерв активен, снимется через {days} дн.", $"Reserve active, lifts in {days} days"), 15,
                    Ui.Orange, TextAnchor.MiddleLeft);
            }

            foreach (var line in request.Lines)
            {
                // Stock is matched by prefab name. An item missing from the scan counts as 0, and
                // its icon then comes from ItemIcon.
                var stock = _items.FirstOrDefault(i => i.PrefabName == line.Prefab);
                int total = stock != null ? stock.Total : 0;
                // The shortfall is clamped at zero. A need of 50 with 35 in stock shows 15
                // missing, while 60 in stock gives 0 and shows "enough".
                int missing = Mathf.Max(0, line.Needed - total);

                var row = Ui.Row(card.transform, 8f, TextAnchor.MiddleLeft);
                Ui.Icon(row.transform, stock?.Icon ?? ItemIcon(line.Prefab), 30f);
                Ui.Layout(Ui.Label(row.transform, line.DisplayName, 17, anchor: TextAnchor.MiddleLeft).gameObject, flex: 1f);
                // The reserved amount for a line is shown only while the request's reserve is
                // active.
                string res = reserved && line.Reserved > 0
                    ? Loc.T($"  ·  резерв {line.Reserved}", $"  ·  reserved {line.Reserved}")
                    : "";
                Ui.Layout(Ui.Label(row.transform, $"{total} / {line.Needed}{res}", 16, Color.white,
                    TextAnchor.MiddleRight).gameObject, 200f);
                Ui.Layout(Ui.Label(row.transform,
                    missing > 0 ? Loc.T($"не хватает {missing}", $"{missing} missing") : Loc.T("хватает", "enough"), 16,
                    missing > 0 ? Ui.Bad : Ui.Good, TextAnchor.MiddleRight).gameObject, 160f);
            }

            // Players who cannot manage the request get no action row.
            if (!StorageTable.CanManage(request)) return;
            var actions = Ui.Row(card.transform, 8f, TextAnchor.MiddleLeft);
            Ui.Spacer(actions.transform);
            // Reserve buttons need both the config switch and a table level that has reserves.
            // Reserving passes along the current stock list.
            if (PackConfig.ReserveEnabled.Value && StorageLevels.HasReserve(_table.Level))
            {
                if (reserved)
                    Ui.Button(actions.transform, Loc.T("Снять резерв", "Lift reserve"), 200f,
                        () => _table.SendUnreserve(request.Id));
                else
                    Ui.Button(actions.transform, Loc.T("Зарезервировать", "Reserve"), 200f,
                        () => _table.SendReserve(request, _items));
            }
            Ui.Button(actions.transform, Loc.T("Закрыть заявку", "Close request"), 200f, () => _table.SendClose(request.Id));
        }

        /// <summary>
        /// Enters draft mode with an empty title, search and line list. While _creating holds, the
        /// poll in Update is paused.
        /// </summary>
        private void StartNewRequest()
        {
            _creating = true;
            _newTitle = "";
            _itemQuery = "";
            _newLines.Clear();
            BuildChrome();
            Rebuild(true);
        }

        private void FillNewRequest()
        {
            // поиск предмета
            var matches = ItemNames.Search(_itemQuery, 10).Where(m => _newLines.All(l => l.Prefab != m.Key)).ToList();
            // Matches come from ItemNames.Search with a limit of 10, minus prefabs already in the
            // draft, so fewer than 10 may remain. They are listed only while the query has text.
            if (!string.IsNullOrWhiteSpace(_itemQuery))
            {
                Ui.Label(Content, matches.Count > 0 ? Loc.T("Нажмите, чтобы добавить:", "Click to add:") : Loc.T("Ничего не найдено.", "Nothing found."), 16, Ui.Muted);
                foreach (var m in matches)
                {
                    // Nothing inside this loop changes the line count, so once the draft is full
                    // no match buttons appear, and otherwise all of them do.
                    if (_newLines.Count >= MaxRequestLines) break;
                    var row = Ui.Row(Content, 8f, TextAnchor.MiddleLeft);
                    Ui.Icon(row.transform, ItemIcon(m.Key), 30f);
                    // Copied into a local so that each button's closure adds its own prefab.
                    string pick = m.Key;
                    Ui.Layout(Ui.Button(row.transform, m.Value, -1f, () => AddLine(pick), 32f).gameObject,
                        flex: 1f, height: 32f);
                }
            }

            // выбранные ресурсы
            Ui.Label(Content, _newLines.Count > 0 ? Loc.T("Что нужно:", "What is needed:") : Loc.T("Добавьте ресурсы через поле «Добавить».", "Add resources with the \"Add\" field."),
                18, Ui.Orange);
            foreach (var line in _newLines.ToList())
            {
                var row = Ui.Row(Content, 8f, TextAnchor.MiddleLeft);
                Ui.Icon(row.transform, ItemIcon(line.Prefab), 30f);
                Ui.Layout(Ui.Label(row.transform, line.DisplayName, 17, anchor: TextAnchor.MiddleLeft).gameObject, flex: 1f);
                // The amount and remove callbacks capture target, so they edit or remove exactly
                // that line object.
                var target = line;
                Ui.Input(row.transform, Loc.T("кол-во", "amount"), 110f, line.Needed.ToString(), v =>
                {
                    // An empty or unparsable amount becomes 0, which CreateRequest then rejects.
                    target.Needed = int.TryParse(v, out int n) ? n : 0;
                }, InputField.ContentType.IntegerNumber, 6);
                Ui.Button(row.transform, Loc.T("Убрать", "Remove"), 110f, () =>
                {
                    _newLines.Remove(target);
                    Rebuild(false);
                });
            }

            var actions = Ui.Row(Content, 10f, TextAnchor.MiddleCenter);
            Ui.Button(actions.transform, Loc.T("Создать заявку", "Create request"), 220f, CreateRequest);
            // Cancel leaves draft mode but keeps _newTitle and _newLines until the next
            // StartNewRequest clears them.
            Ui.Button(actions.transform, Loc.T("Отмена", "Cancel"), 160f, () =>
            {
                _creating = false;
                BuildChrome();
                Rebuild(true);
            });
        }

        /// <summary>
        /// New lines start with a need of 10. Clearing _itemQuery and rebuilding the header empties
        /// the add field and hides the match list.
        /// </summary>
        private void AddLine(string prefab)
        {
            _newLines.Add(new RequestLine { Prefab = prefab, Needed = 10 });
            _itemQuery = "";
            BuildChrome();
            Rebuild(false);
        }

        /// <summary>
        /// Validation order is title, then at least one line, then every amount above zero. The
        /// first failure is shown to the local player and nothing is sent.
        /// </summary>
        private void CreateRequest()
        {
            string err = string.IsNullOrWhiteSpace(_newTitle)
                ? Loc.T("Укажите название заявки.", "Give the request a title.")
                : _newLines.Count == 0
                    ? Loc.T("Добавьте хотя бы один ресурс.", "Add at least one resource.")
                    : _newLines.Any(l => l.Needed <= 0)
                        ? Loc.T("У каждого ресурса должно быть количество больше нуля.", "Every resource needs an amount above zero.")
                        : null;
            if (err != null)
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, err);
                return;
            }
            // The title is sent trimmed. Afterwards draft mode ends and _dataBytes is cleared, so
            // the next poll counts as a change.
            _table.SendCreate(_newTitle.Trim(), _newLines);
            _creating = false;
            _dataBytes = null;
            BuildChrome();
            Rebuild(true);
        }

        /// <summary>
        /// Looks up the item prefab in ObjectDB. It returns null when ObjectDB is not ready, when
        /// the prefab or its ItemDrop is missing, or when the item has an empty icon array.
        /// </summary>
        internal static Sprite ItemIcon(string prefab)
        {
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData.m_shared.m_icons.Length == 0) return null;
            return drop.m_itemData.GetIcon();
        }
    }
}

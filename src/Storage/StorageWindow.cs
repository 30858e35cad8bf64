/*
 * Shows, for one base table, what the containers within its radius hold, as a category list, an
 * item grid and a details inspector, with two more tabs for build requests and storage chests. One
 * window object survives scene loads and is pointed at a table through Open. The static hooks
 * TableChanged, AfterTake and InstanceGone only schedule or force a Rescan. Update decides when
 * Rescan runs: each second from serialized table data on the requests tab, otherwise on a timer,
 * on scheduled times or on a new SorterNet revision. Rescan redraws only when a hash stamp of the
 * visible state changes. Takes, category edits and request actions go out through SorterNet and
 * the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ValdeTra.UI;

namespace ValdeTra.Storage
{
    // Окно склада. Слева — фильтры по категориям, по центру — сетка предметов, справа — детали
    // выбранного предмета и выдача. Есть также вкладки заявок и складских сундуков.
    internal sealed class StorageWindow : UiWindow
    {
        /// <summary>
        /// The Chests tab is added by BuildChrome only while Sorter is true, and BuildChrome moves
        /// the window back to Storage if Sorter is lost.
        /// </summary>
        private enum Tab { Storage, Requests, Chests }

        /// <summary>
        /// After "Where?" the chests are pulsed for this many seconds; with the 0.4 s interval
        /// below that is at most about 20 Highlight calls per chest.
        /// </summary>
        private const float HighlightSeconds = 8f;
        /// <summary>
        /// Minimum spacing between highlight pulses, checked in PulseHighlight against
        /// _nextHighlightPulse.
        /// </summary>
        private const float HighlightInterval = 0.4f;
        /// <summary>
        /// On the requests tab the table data is reread and compared at most this often.
        /// </summary>
        private const float DataPollSeconds = 1f;
        /// <summary>
        /// Interval of the periodic rescan; every Rescan call pushes _nextScan this far ahead, so
        /// forced rescans also postpone the next timed one.
        /// </summary>
        private const float ScanSeconds = 2f;
        /// <summary>
        /// SorterNet.Watch is repeated for the open table at this interval while the window is
        /// visible; OpenFor starts the first wait and OnClosed sends ZDOID.None.
        /// </summary>
        private const float WatchSeconds = 60f;
        /// <summary>
        /// The new-request form stops offering search matches once this many lines are added.
        /// </summary>
        private const int MaxRequestLines = 20;
        /// <summary>
        /// Side of an item cell in the main grid, in UI units.
        /// </summary>
        private const float CellSize = 68f;
        /// <summary>
        /// Side of a category cell in the details picker; also the header height used for the
        /// single search row on the storage tab.
        /// </summary>
        private const float SmallCell = 40f;
        /// <summary>
        /// Upper bound on candidate prefabs asked for in the icon picker, before those without an
        /// icon are dropped.
        /// </summary>
        private const int IconResults = 40;

        /// <summary>
        /// The single window; Open creates it on first use and every static hook reads it and
        /// returns early when it is null or hidden.
        /// </summary>
        private static StorageWindow _instance;

        private StorageTable _table;
        private Tab _tab = Tab.Storage;
        private List<Container> _containers = new List<Container>();
        private List<StoredItem> _items = new List<StoredItem>();
        /// <summary>
        /// Prefab name to category id. Refresh rebuilds it for every stored item, and CategoryOf
        /// fills gaps lazily.
        /// </summary>
        private readonly Dictionary<string, string> _categoryOf = new Dictionary<string, string>();
        /// <summary>
        /// Reserved amount per prefab summed over all requests of the table; an entry's presence
        /// alone turns on a cell's marker and the reserve line in the details.
        /// </summary>
        private Dictionary<string, int> _reserved = new Dictionary<string, int>();
        private TableData _data = new TableData();
        /// <summary>
        /// Last serialized snapshot of the table data. Null makes the next poll count as a change,
        /// which SwitchTab and CreateRequest rely on.
        /// </summary>
        private byte[] _dataBytes;
        private float _nextDataPoll;
        /// <summary>
        /// End time of the current highlight and the time of the next pulse; StartHighlight and
        /// StartChestHighlight set the pulse time to 0 so the first pulse fires at once.
        /// </summary>
        private float _highlightUntil;
        private float _nextHighlightPulse;

        // видимое состояние
        private string _filter;                // null — все
        /// <summary>
        /// Prefab name of the selected item, or null; a selected prefab that no longer appears in
        /// _items shows the "pick an item" hint.
        /// </summary>
        private string _selected;              // выбранный предмет
        private string _query = "";
        private readonly List<Container> _highlighted = new List<Container>();
        /// <summary>
        /// Raw text of the custom amount field, parsed only when Take is clicked; text that does
        /// not parse becomes 0, which Take ignores.
        /// </summary>
        private string _takeAmount = "10";
        private InputField _amountField;
        /// <summary>
        /// Set when a details redraw had to wait because the amount field had focus; Update
        /// performs the redraw once focus leaves.
        /// </summary>
        private bool _detailsStale;
        /// <summary>
        /// Prefab name to grid cell and the order the cells were drawn in. FillGrid fills both,
        /// UpdateGrid compares against them, and Select uses _cells to move the selection mark
        /// without a redraw.
        /// </summary>
        private readonly Dictionary<string, UiCell> _cells = new Dictionary<string, UiCell>();
        private readonly List<string> _cellOrder = new List<string>();

        // панели основной области и прокрутки, чтобы перерисовывать их без перестройки окна
        private Transform _catPane, _gridPane, _detailPane;
        private ScrollRect _catScroll, _gridScroll, _detailScroll;

        // записи открытого предмета: одна строка — один экземпляр
        private List<ItemInstance> _instances;
        /// <summary>
        /// Cache key for _instances: the prefab listed and the revision sum of its containers at
        /// that moment; InstancesOf reuses the list only while both match.
        /// </summary>
        private string _instancesFor;
        private int _instancesRevisions;
        /// <summary>
        /// Rendered description per instance row; keyed by the row object, so it is cleared
        /// whenever the instance list is rebuilt.
        /// </summary>
        private readonly Dictionary<ItemInstance, string> _descriptions = new Dictionary<ItemInstance, string>();
        /// <summary>
        /// Signature of the instance picked in the inspector; null, or a signature no longer
        /// present, falls back to the first row.
        /// </summary>
        private ItemSignature _pickedInstance;

        /// <summary>
        /// Time of the next timed rescan.
        /// </summary>
        private float _nextScan;
        /// <summary>
        /// One-shot rescan times, 0 when nothing is scheduled; Update treats a passed time as due
        /// and Rescan resets each one to 0 once it has passed.
        /// </summary>
        private float _rescanAt;
        private float _rescanAgainAt;
        /// <summary>
        /// Per prefab: amount taken locally and not yet confirmed, the total shown before the first
        /// of those takes, and when the mark lapses.
        /// </summary>
        private readonly Dictionary<string, (int count, int before, float until)> _taken
            = new Dictionary<string, (int, int, float)>();
        /// <summary>
        /// Stamp of the state at the last Refresh; Rescan compares it with the new stamp to decide
        /// whether anything must be redrawn.
        /// </summary>
        private int _stamp;
        /// <summary>
        /// SorterNet.Revision at the last Rescan; a different value in Update triggers a rescan on
        /// the non-request tabs and forces a redraw.
        /// </summary>
        private int _revision;
        private float _nextWatch;

        // создание новой категории и выбор значка
        private string _newName = "";
        private string _pickedIcon;
        private string _iconQuery = "";
        private Transform _iconGrid;
        private Action<string> _onIcon;
        private float _iconSearchAt;
        /// <summary>
        /// True while the new-request form is open; polling then neither rereads the requests nor
        /// rebuilds, so typed input is kept.
        /// </summary>
        private bool _creating;
        private const float SearchDelay = 0.25f;
        /// <summary>
        /// Debounce time for the main search field in unscaled time; 0 means no grid redraw is
        /// pending.
        /// </summary>
        private float _searchRebuildAt;

        // форма новой заявки
        private string _newTitle = "";
        private string _itemQuery = "";
        private readonly List<RequestLine> _newLines = new List<RequestLine>();
        /// <summary>
        /// Summary label in the storage header, rewritten in place by RefreshTerminal so the header
        /// need not be rebuilt.
        /// </summary>
        private Text _summary;
        private const float DoubleClickSeconds = 0.35f;
        /// <summary>
        /// Last left-clicked prefab and its unscaled click time, used for double-click detection in
        /// OnCell.
        /// </summary>
        private string _lastClicked;
        private float _lastClickAt;

        internal static bool IsOpen => _instance != null && _instance.Visible;
        protected override string Title => Loc.T("Склад базы", "Base storage");
        protected override Vector2 Size => new Vector2(1180f, 860f);

        /// <summary>
        /// Gates every action that changes chests: taking, the Chests tab, item category choice and
        /// the new-category chip.
        /// </summary>
        private bool Sorter => _table != null && _table.IsValid && StorageLevels.HasSorter(_table.Level);

        internal static void Open(StorageTable table)
        {
            // The holder is marked DontDestroyOnLoad, so later calls reuse the same component
            // instead of creating another.
            if (_instance == null)
            {
                var holder = new GameObject("ValdeTra_StorageWindow");
                DontDestroyOnLoad(holder);
                _instance = holder.AddComponent<StorageWindow>();
            }
            _instance.OpenFor(table);
        }

        // Чужое изменение стола: перечитываем вскоре и ещё раз чуть позже, на случай если
        // первое перечитывание пришлось на момент до обновления состояния.
        internal static void TableChanged(ZDOID table)
        {
            // Ignored unless the window is showing the table whose id changed.
            StorageWindow w = _instance;
            if (w == null || !w.Visible || w._table == null || w._table.ZdoId != table)
            {
                return;
            }
            // The first rescan is set only when none is pending, so a burst of changes does not
            // keep pushing it back. Example: changes at t=10 and t=10.3 give a first rescan at
            // 10.5.
            if (w._rescanAt <= 0f)
            {
                w._rescanAt = Time.time + 0.5f;
            }
            // The second rescan always follows the latest change; in the example above it lands at
            // 11.9.
            w._rescanAgainAt = Time.time + 1.6f;
        }

        // Мгновенная пометка выдачи: взятое вычитается из показанного количества на несколько секунд,
        // чтобы счётчик не мигал до ответа сервера.
        internal static void AfterTake(string prefab, int amount)
        {
            // Ignored when the window is hidden or the amount is not positive.
            StorageWindow w = _instance;
            if (w == null || !w.Visible || amount <= 0)
            {
                return;
            }
            StoredItem item = w._items.FirstOrDefault(i => i.PrefabName == prefab);
            // Takes add up and refresh the 4 s expiry, but keep the first "before" total. Example:
            // 50 shown, take 10 gives (10, 50); another 5 within 4 s gives (15, 50), so 35 is
            // shown. An item missing from the list gets before 0.
            w._taken[prefab] = w._taken.TryGetValue(prefab, out (int n, int before, float until) mark)
                ? (mark.n + amount, mark.before, Time.time + 4f)
                : (amount, item?.Total ?? 0, Time.time + 4f);
            // The forced rescan shows the subtracted count at once; the one 1.2 s later picks up
            // the server's answer.
            w.Rescan(force: true);
            w._rescanAgainAt = Time.time + 1.2f;
        }

        // Сервер больше не знает выбранного в инспекторе экземпляра — перестраиваем.
        internal static void InstanceGone()
        {
            // Same visibility guard as the other hooks; the forced rescan drops the instance cache
            // so the inspector is rebuilt from fresh rows.
            StorageWindow w = _instance;
            if (w == null || !w.Visible)
            {
                return;
            }
            w.Rescan(force: true);
        }

        private void ForgetInstances()
        {
            // Clearing both caches together keeps descriptions from pointing at rows of an old
            // list.
            _instances = null;
            _descriptions.Clear();
            StorageScanner.ForgetSaved();
        }

        private void OpenFor(StorageTable table)
        {
            // Switching tables resets the search, filter, selection, pending takes and the request
            // form, so nothing from the previous table leaks over.
            _table = table;
            _query = "";
            _searchRebuildAt = 0f;
            _creating = false;
            _filter = null;
            _selected = null;
            _taken.Clear();
            ForgetInstances();
            // With both summary and search turned off the storage tab has no entry in the tab bar,
            // so the window opens on requests instead.
            _tab = (PackConfig.SummaryEnabled.Value || PackConfig.SearchEnabled.Value) ? Tab.Storage : Tab.Requests;
            Refresh();
            // The first Watch call comes from Update after WatchSeconds; the revision is recorded
            // so Update does not treat the current one as new.
            SorterNet.Hello(table);
            _nextWatch = Time.time + WatchSeconds;
            _revision = SorterNet.Revision;

            // If the panel cannot be made the window stays hidden, though the data was already
            // refreshed.
            if (!EnsurePanel())
            {
                return;
            }
            BuildChrome();
            Show();
        }

        protected override void OnClosed()
        {
            // Watching ZDOID.None ends the subscription for this table; the amount field is
            // cleared so Update does not check focus on a destroyed input.
            SorterNet.Watch(ZDOID.None);
            _amountField = null;
            ForgetInstances();
        }

        // ---------- данные ----------

        private void Refresh()
        {
            // Does nothing for a missing or invalid table; Update closes the window in that case.
            if (_table == null || !_table.IsValid)
            {
                return;
            }
            // Containers are rescanned around the table's current position and radius on every
            // call, so moving or upgrading the table shows up on the next refresh.
            _containers = StorageScanner.FindBaseContainers(_table.transform.position, _table.Radius);
            _items = StorageScanner.Summarize(_containers);
            // Local takes are subtracted right after summarizing, before the stamp is taken, so
            // the stamp and every pane see the same reduced totals.
            ApplyTaken();
            _data = _table.ReadData();
            // Reserves are recomputed from the freshly read requests each time; a closed request
            // stops counting at the next refresh.
            _reserved = StorageTable.ReservedTotals(_data.Requests);
            _categoryOf.Clear();
            foreach (var it in _items)
            {
                _categoryOf[it.PrefabName] = SorterNet.CategoryOf(it.PrefabName);
            }
            SorterNet.AskCategories();
            // The stamp comes last so it covers items, reserves and chest categories from this
            // same pass.
            _stamp = Stamp();
        }

        private void ApplyTaken()
        {
            // The keys are copied first because entries are removed inside the loop.
            foreach (string prefab in _taken.Keys.ToList())
            {
                (int count, int before, float until) = _taken[prefab];
                // A mark is dropped once it expires, its item vanishes, or the server total falls
                // below the pre-take total. Example: before 50, taken 10; server still says 50, so
                // 40 is shown; server says 40, so the mark is dropped and 40 stays.
                StoredItem item = _items.FirstOrDefault(i => i.PrefabName == prefab);
                // пометка истекла или сервер уже показал меньше, чем было до выдачи, — вычитать больше нечего
                if (Time.time > until || item == null || item.Total < before)
                {
                    _taken.Remove(prefab);
                    continue;
                }
                // The count cannot go below zero, and an item brought to zero leaves the list so
                // the grid shows no empty cell.
                item.Total = Mathf.Max(0, item.Total - count);
                if (item.Total == 0)
                {
                    _items.Remove(item);
                }
            }
        }

        protected override void Update()
        {
            base.Update();
            // A table that was destroyed or became invalid closes the window, and the rest of
            // Update then takes the hidden path.
            if (Visible && (_table == null || !_table.IsValid))
            {
                Close();
            }
            // Pulsing continues while hidden because StartHighlight and StartChestHighlight close
            // the window right after starting a highlight.
            if (!Visible)
            {
                PulseHighlight();
                return;
            }
            // The watch is renewed only while visible; when hidden this branch is never reached.
            if (Time.time >= _nextWatch)
            {
                _nextWatch = Time.time + WatchSeconds;
                SorterNet.Watch(_table.ZdoId);
            }
            // на вкладке заявок свежесть берётся из данных стола — сравнением байтов снимка раз в секунду.
            // Пока заявка в правке, страницу не перестраиваем: иначе схлопнется форма на полпути.
            if (_tab == Tab.Requests && !_creating && Time.time >= _nextDataPoll)
            {
                // Every poll serializes the whole table data and compares bytes with the last
                // snapshot.
                _nextDataPoll = Time.time + DataPollSeconds;
                _data = _table.ReadData();
                byte[] bytes = _data.Serialize();
                // A first poll with no snapshot counts as a change.
                bool changed = _dataBytes == null || !bytes.SequenceEqual(_dataBytes);
                _dataBytes = bytes;
                // A data change forces a rescan with rebuild; without one, the periodic rescan
                // still runs and rebuilds only if the stamp moved.
                if (changed || Time.time >= _nextScan)
                {
                    Rescan(force: changed);
                }
            }
            else if (_tab != Tab.Requests && (Time.time >= _nextScan || (_rescanAt > 0f && Time.time >= _rescanAt)
                || (_rescanAgainAt > 0f && Time.time >= _rescanAgainAt) || SorterNet.Revision != _revision))
            {
                // Covers the timer, both scheduled times and a new SorterNet revision; Rescan
                // itself decides whether anything is redrawn.
                Rescan(force: false);
            }
            // The search debounce fires once, 0.25 s after the last keystroke, and only redraws
            // the grid, scrolled to the top.
            if (_searchRebuildAt > 0f && Time.unscaledTime >= _searchRebuildAt)
            {
                _searchRebuildAt = 0f;
                if (_tab == Tab.Storage)
                {
                    RefreshGrid(resetScroll: true);
                }
            }
            if (_iconSearchAt > 0f && Time.unscaledTime >= _iconSearchAt)
            {
                _iconSearchAt = 0f;
                FillIconGrid();
            }
            // A postponed details redraw waits here until the amount field loses focus or no
            // longer exists.
            if (_detailsStale && (_amountField == null || !_amountField.isFocused))
            {
                _detailsStale = false;
                RefreshDetails();
            }
            PulseHighlight();
        }

        private void Rescan(bool force)
        {
            // Scheduled times are cleared only when they have passed, so an early forced rescan
            // leaves a later scheduled one in place.
            if (Time.time >= _rescanAt && _rescanAt > 0f)
            {
                _rescanAt = 0f;
            }
            if (Time.time >= _rescanAgainAt && _rescanAgainAt > 0f)
            {
                _rescanAgainAt = 0f;
            }
            _nextScan = Time.time + ScanSeconds;
            // A forced rescan drops the instance cache so the inspector rereads rows even when the
            // stamp did not change.
            if (force)
            {
                ForgetInstances();
            }
            // The old stamp and the revision check are captured before Refresh overwrites both.
            int before = _stamp;
            bool revised = SorterNet.Revision != _revision;
            _revision = SorterNet.Revision;
            Refresh();
            // Nothing visible changed: no redraw, which keeps the panes from flickering on every
            // timed pass.
            if (!force && !revised && before == _stamp)
            {
                return;
            }
            // On the storage tab the panes are redrawn in place; other tabs are rebuilt, except
            // while the request form is open.
            if (_tab == Tab.Storage && BodyMode && _gridPane != null)
            {
                RefreshTerminal();
            }
            else if (!_creating)
            {
                BuildChrome();
                Rebuild(preserveScroll: false);
            }
        }

        // Сумма того, что видно в окне: содержимое сундуков, резервы по заявкам, категории складских
        // сундуков. Без неё таймер перестраивал бы окно на каждом проходе.
        private int Stamp()
        {
            // Standard 17/31 hash combining; values can wrap around, and only equality with the
            // previous stamp matters, not the number itself.
            int stamp = 17;
            foreach (var it in _items)
            {
                // Counting containers per item also catches an item moving between chests with the
                // same total.
                stamp = stamp * 31 + it.PrefabName.GetHashCode() * 7 + it.Total + it.Containers.Count;
            }
            foreach (var row in _reserved)
            {
                stamp = stamp * 31 + row.Key.GetHashCode() + row.Value;
            }
            foreach (Container chest in _containers)
            {
                // Only storage chests contribute chest data; their id, category, fixed flag and
                // used slots enter the stamp.
                ZDO zdo = chest.m_nview.GetZDO();
                if (zdo == null || !StoreKeys.IsStore(zdo))
                {
                    continue;
                }
                stamp = stamp * 31 + zdo.m_uid.GetHashCode();
                stamp = stamp * 31 + StoreKeys.Category(zdo, out bool manual).GetHashCode() + (manual ? 1 : 0);
                // подпись по содержимому — иначе выдача и пополнение не обновили бы цифры в окне
                stamp = stamp * 31 + (chest.GetInventory()?.NrOfItems() ?? 0);
            }
            StoredItem open = _selected == null ? null : _items.FirstOrDefault(i => i.PrefabName == _selected);
            if (open != null)
            {
                // изменения в сундуках выбранного предмета обновляют и его инспектор
                stamp = stamp * 31 + StorageScanner.RevisionsOf(open.Containers);
            }
            return stamp;
        }

        // Пульсация — это тоже перекраска, её нельзя делать каждый кадр.
        private void PulseHighlight()
        {
            // Nothing happens without targets, after the highlight window ends, or before the next
            // pulse is due.
            if (_highlighted.Count == 0 || Time.time > _highlightUntil || Time.time < _nextHighlightPulse)
            {
                return;
            }
            // The next pulse is set before the loop, so a failure on one chest does not cause a
            // pulse every frame.
            _nextHighlightPulse = Time.time + HighlightInterval;
            foreach (Container chest in _highlighted)
            {
                // Destroyed chests compare equal to null and are skipped while the rest keep
                // pulsing.
                if (chest == null)
                {
                    continue;
                }
                WearNTear wnt = chest.GetComponent<WearNTear>();
                if (wnt != null)
                {
                    wnt.Highlight();
                }
            }
        }

        // ---------- окно ----------

        private void BuildChrome()
        {
            // Tab entries depend on configuration: storage needs summary or search enabled,
            // requests need requests enabled and show the current request count.
            var tabs = new List<(string name, bool on, Action go)>();
            if (PackConfig.SummaryEnabled.Value || PackConfig.SearchEnabled.Value)
            {
                tabs.Add((Loc.T("Склад", "Storage"), _tab == Tab.Storage, () => SwitchTab(Tab.Storage)));
            }
            if (PackConfig.RequestsEnabled.Value)
            {
                tabs.Add((Loc.T($"Заявки ({_data.Requests.Count})", $"Requests ({_data.Requests.Count})"),
                    _tab == Tab.Requests, () => SwitchTab(Tab.Requests)));
            }
            // Dropping back to Storage happens before the tab list is set, so the bar never marks
            // an absent tab as active.
            if (!Sorter && _tab == Tab.Chests)
            {
                _tab = Tab.Storage;    // сундуки в вариантах без сортировки не показываются
            }
            if (Sorter)
            {
                tabs.Add((Loc.T("Сундуки", "Chests"), _tab == Tab.Chests, () => SwitchTab(Tab.Chests)));
            }
            SetTabs(tabs);
            Ui.Clear(Header);
            // Only the storage tab uses the three-pane body; other tabs draw into Content.
            UseBody(_tab == Tab.Storage);

            if (_tab == Tab.Storage)
            {
                GameObject bar = Ui.Row(Header, 8f);
                Ui.Label(bar.transform, Loc.T("Поиск:", "Search:"));
                // Each keystroke only stores the query and restarts the debounce; Update performs
                // the grid redraw.
                Ui.Input(bar.transform, Loc.T("название предмета...", "item name..."), 0f, _query, v =>
                {
                    _query = v;
                    _searchRebuildAt = Time.unscaledTime + SearchDelay;
                });
                _summary = Ui.Label(bar.transform, SummaryText(), 15, Ui.Muted, TextAnchor.MiddleRight);
                Ui.Layout(_summary.gameObject, width: 420f);
                Ui.Button(bar.transform, Loc.T("Обновить", "Refresh"), 130f, () => Rescan(force: true));
                SetHeaderHeight(SmallCell);  // одна строка поиска, подгоняем шапку под неё
                return;
            }

            if (_tab == Tab.Requests && _creating)
            {
                GameObject title = Ui.Row(Header, 8f);
                Ui.Layout(Ui.Label(title.transform, Loc.T("Название:", "Title:")).gameObject, width: 130f);
                Ui.Input(title.transform, Loc.T("например, «Мост через реку»", "e.g. \"Bridge over the river\""), 0f, _newTitle,
                    v => _newTitle = v, InputField.ContentType.Standard, 60);
                GameObject search = Ui.Row(Header, 8f);
                Ui.Layout(Ui.Label(search.transform, Loc.T("Добавить:", "Add:")).gameObject, width: 130f);
                // The request item search rebuilds the form on every keystroke, with no debounce.
                Ui.Input(search.transform, Loc.T("начните вводить название ресурса...", "start typing a resource name..."), 0f, _itemQuery,
                    v => { _itemQuery = v; Rebuild(preserveScroll: false); });
                SetHeaderHeight(82f);
                return;
            }
            SetHeaderHeight(0f);
        }

        private void SwitchTab(Tab tab)
        {
            // Switching tabs leaves the request form and clears the snapshot so the requests tab
            // rereads its data on the next poll.
            _tab = tab;
            _creating = false;
            _dataBytes = null;
            ClosePopup();
            BuildChrome();
            Rebuild(preserveScroll: true);
        }

        protected override void Fill()
        {
            // Picks the page for the current tab; with requests disabled the requests tab stays
            // empty.
            if (_tab == Tab.Storage)
            {
                BuildTerminal();
            }
            else if (_tab == Tab.Chests)
            {
                FillChests();
            }
            else if (_tab == Tab.Requests && PackConfig.RequestsEnabled.Value)
            {
                if (_creating)
                {
                    FillNewRequest();
                }
                else
                {
                    FillRequests();
                }
            }
        }

        // ---------- терминал ----------

        private void BuildTerminal()
        {
            // Category list 250 wide, grid taking the remaining width, details 380 wide, each
            // inside its own scroll view kept in fields for later in-place redraws.
            _catPane = Ui.Scroll(Ui.Pane(Body, 250f), out _catScroll, gap: 3f);
            _gridPane = Ui.Scroll(Ui.Pane(Body), out _gridScroll, gap: 6f);
            _detailPane = Ui.Scroll(Ui.Pane(Body, 380f), out _detailScroll, gap: 6f);
            FillCategories();
            FillGrid();
            FillDetails();
        }

        private string SummaryText() => Loc.T($"Сундуков в радиусе {_table.Radius:0} м: {_containers.Count}   ·   видов предметов: {_items.Count}",
            $"Chests within {_table.Radius:0} m: {_containers.Count}   ·   kinds of items: {_items.Count}");

        // опрос по содержимому: обновляет только то, что изменилось, — без этого список бы подёргивался раз в две секунды
        private void RefreshTerminal()
        {
            // The summary label gets the same text SummaryText builds.
            if (_summary != null)
            {
                _summary.text = Loc.T($"Сундуков в радиусе {_table.Radius:0} м: {_containers.Count}   ·   видов предметов: {_items.Count}",
                    $"Chests within {_table.Radius:0} m: {_containers.Count}   ·   kinds of items: {_items.Count}");
            }
            Redraw(_catPane, _catScroll, FillCategories);
            // Counts are updated in place when the shown cells are unchanged; otherwise the grid
            // is redrawn, keeping its scroll position.
            if (!UpdateGrid())
            {
                RefreshGrid(resetScroll: false);
            }
            // Redrawing the details while the amount field is focused would destroy it mid-typing,
            // so the redraw is marked for later.
            if (_amountField != null && _amountField.isFocused)
            {
                _detailsStale = true;
            }
            else
            {
                RefreshDetails();
            }
        }

        private void RefreshGrid(bool resetScroll) => Redraw(_gridPane, _gridScroll, FillGrid, resetScroll);
        private void RefreshDetails() => Redraw(_detailPane, _detailScroll, FillDetails);

        private void Redraw(Transform pane, ScrollRect scroll, Action fill, bool resetScroll = false)
        {
            // Does nothing outside the three-pane layout or before the panes exist.
            if (pane == null || !BodyMode)
            {
                return;
            }
            // The scroll position is read before clearing; a pane without a scroll view restores
            // to the top (1).
            float at = scroll != null ? scroll.verticalNormalizedPosition : 1f;
            Ui.Clear(pane);
            fill();
            StartCoroutine(RestoreScroll(scroll, resetScroll ? 1f : at));
        }

        private string CategoryOf(string prefab)
        {
            // A miss asks SorterNet and stores the answer, so each prefab is looked up once
            // between refreshes.
            return _categoryOf.TryGetValue(prefab, out string id) ? id : _categoryOf[prefab] = SorterNet.CategoryOf(prefab);
        }

        private void FillCategories()
        {
            // Totals per category are sums of item counts, not numbers of item kinds.
            var counts = new Dictionary<string, int>();
            foreach (var it in _items)
            {
                string cat = CategoryOf(it.PrefabName);
                counts.TryGetValue(cat, out int had);
                counts[cat] = had + it.Total;
            }
            // The "All" chip shows the grand total and is active when no filter is set.
            Ui.Chip(_catPane, null, Loc.T("Всё", "All"), _items.Sum(i => i.Total).ToString("N0"), _filter == null, _ => SetFilter(null));
            foreach (StorageCategory c in SorterNet.Categories)
            {
                counts.TryGetValue(c.Id, out int n);
                string id = c.Id;
                // Categories with no stored items show an empty count and a muted tint but stay
                // clickable.
                UiCell cell = Ui.Chip(_catPane, CategoryIcon(c), c.DisplayName,
                    n > 0 ? n.ToString("N0") : "", _filter == id, _ => SetFilter(id),
                    tint: n <= 0 ? Ui.Muted : (Color?)null);
                if (c.Custom)
                {
                    Ui.Tooltip(cell.gameObject, c.DisplayName, Loc.T("Своя категория мира", "The world's own category"));
                }
            }
            // Creating categories is offered in the list only when the sorter is available.
            if (Sorter)
            {
                Ui.Chip(_catPane, null, Loc.T("+ Новая категория", "+ New category"), "", false, _ => OpenCreateCategory(), tint: Ui.Orange);
            }
        }

        private void SetFilter(string id)
        {
            _filter = id;
            Redraw(_catPane, _catScroll, FillCategories);
            RefreshGrid(resetScroll: true);
        }

        private List<StoredItem> Shown()
        {
            // The text query is applied first, then the category filter; with neither set the full
            // item list is returned as is.
            List<StoredItem> list = Filter(_items, _query);
            return _filter == null ? list : list.Where(i => CategoryOf(i.PrefabName) == _filter).ToList();
        }

        private void FillGrid()
        {
            // The maps are cleared first so UpdateGrid never finds cells from a previous drawing.
            _cells.Clear();
            _cellOrder.Clear();
            List<StoredItem> shown = Shown();
            // The empty message tells apart storage with no items at all from a search or filter
            // that matched nothing.
            if (shown.Count == 0)
            {
                Ui.Label(_gridPane, _items.Count == 0 ? Loc.T("Сундуки базы пусты или вне радиуса.", "The base chests are empty or out of range.") : Loc.T("Ничего не найдено.", "Nothing found."), 18, Ui.Muted);
                return;
            }
            GameObject grid = Ui.Grid(_gridPane, new Vector2(CellSize, CellSize));
            foreach (StoredItem item in shown)
            {
                StoredItem target = item;
                // The item is copied into a local so each cell's click handler refers to its own
                // item.
                UiCell cell = Ui.Cell(grid.transform, item.Icon, Short(item.Total), CellSize, item.PrefabName == _selected, b => OnCell(target, b));
                _cells[item.PrefabName] = cell;
                _cellOrder.Add(item.PrefabName);
                ShowCounts(cell, item);
            }
        }

        private void ShowCounts(UiCell cell, StoredItem item)
        {
            // Rewrites corner text, reserve marker and tooltip of an existing cell; used both when
            // drawing and for in-place updates.
            bool reserved = _reserved.TryGetValue(item.PrefabName, out int res);
            cell.SetCorner(Short(item.Total));
            cell.SetMarker(reserved);
            string hint = Sorter ? Loc.T("\n<color=#b8b2a6>Двойной клик — стопка, Shift+ЛКМ — всё, ПКМ — 1</color>",
                "\n<color=#b8b2a6>Double-click: a stack, Shift+LMB: all, RMB: 1</color>") : "";
            string text = Loc.T($"На складе: {item.Total:N0}", $"In storage: {item.Total:N0}")
                + (reserved ? Loc.T($"\nв резерве: {res:N0}", $"\nreserved: {res:N0}") : "") + hint;
            Ui.Tooltip(cell.gameObject, item.Name, text);
        }

        // Если набор и порядок клеток не изменились, сетку не перестраиваем, а только обновляем числа —
        // прокрутка не сбрасывается
        private bool UpdateGrid()
        {
            // Any difference in the set, order or liveness of cells returns false, and the caller
            // then redraws the whole grid.
            if (_gridPane == null || !BodyMode || _cells.Count == 0)
            {
                return false;
            }
            // Both the count and the prefab at each position must match; otherwise the grid is
            // rebuilt.
            List<StoredItem> shown = Shown();
            if (shown.Count != _cellOrder.Count)
            {
                return false;
            }
            for (int i = 0; i < shown.Count; i++)
            {
                if (i >= _cellOrder.Count || shown[i].PrefabName != _cellOrder[i])
                {
                    return false;
                }
            }
            // A cell destroyed outside this code also forces a rebuild.
            foreach (StoredItem item in shown)
            {
                if (!_cells.TryGetValue(item.PrefabName, out UiCell cell) || cell == null)
                {
                    return false;
                }
            }
            // Only numbers, markers and tooltips change here, so the scroll position and selection
            // stay as they were.
            foreach (StoredItem item in shown)
            {
                ShowCounts(_cells[item.PrefabName], item);
            }
            return true;
        }

        private static string Short(int n)
        {
            // остальное уже не влезет в клетку, но в подсказке клетки всё равно точное число
            if (n < 10000)
            {
                // Below 10000 the exact number fits.
                return n.ToString();
            }
            // Integer division truncates: 12345 shows as "12k", 999999 as "999k", 2500000 as "2M".
            return n >= 1000000 ? n / 1000000 + "M" : n / 1000 + "k";
        }

        // ЛКМ — выбор. Двойной по той же клетке — взять стопку, Shift+ЛКМ — всё из сундуков, ПКМ — одну штуку.
        private void OnCell(StoredItem item, PointerEventData.InputButton button)
        {
            // Every click selects; taking through cells needs the sorter.
            Select(item.PrefabName);
            if (!Sorter)
            {
                return;
            }
            // Either shift key counts; right click takes one whatever the shift state.
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            if (button == PointerEventData.InputButton.Right)
            {
                Take(item.PrefabName, 1);
                return;
            }
            if (button == PointerEventData.InputButton.Left && shift)
            {
                Take(item.PrefabName, item.Total);
                return;
            }
            if (button == PointerEventData.InputButton.Left)
            {
                // A double click is a second left click on the same prefab within 0.35 s. The last
                // click is reset to null after one, so a third quick click starts over instead of
                // taking another stack.
                bool again = _lastClicked == item.PrefabName && Time.unscaledTime - _lastClickAt <= DoubleClickSeconds;
                _lastClicked = again ? null : item.PrefabName;
                _lastClickAt = Time.unscaledTime;
                if (again)
                {
                    // A double click takes one stack, capped by what is stored: stack 50 with 30
                    // stored takes 30.
                    Take(item.PrefabName, Mathf.Min(StackSize(item.PrefabName), item.Total));
                }
            }
        }

        private void Select(string prefab)
        {
            // Reselecting the same item does nothing, so the picked instance and the details stay
            // as they are.
            if (_selected == prefab)
            {
                return;
            }
            if (_selected != null && _cells.TryGetValue(_selected, out UiCell old) && old != null)
            {
                old.SetSelected(false);
            }
            _selected = prefab;
            // Picking another item forgets the picked instance, and the inspector starts at the
            // first row.
            _pickedInstance = null;
            if (prefab != null && _cells.TryGetValue(prefab, out UiCell cell) && cell != null)
            {
                cell.SetSelected(true);
            }
            RefreshDetails();
        }

        private void FillDetails()
        {
            // Cleared first so the field reference is valid only when this drawing actually
            // creates an amount input.
            _amountField = null;
            StoredItem item = _selected == null ? null : _items.FirstOrDefault(i => i.PrefabName == _selected);
            // Without a selected item still in storage, only usage hints and the level banner are
            // shown.
            if (item == null)
            {
                Ui.Label(_detailPane, Loc.T("Выберите предмет.", "Pick an item."), 18, Ui.Muted);
                Ui.Label(_detailPane, Sorter
                    ? Loc.T("Клик по ячейке — выбрать предмет. Двойной клик — взять стопку, Shift+ЛКМ — всё, ПКМ — одну штуку. Чужие резервы не выдаются; берётся столько, сколько унесёте.", "Click a cell to pick the item. Double-click takes a stack, Shift+left all of it, right one. Other players' reserves stay; you get as much as you can carry.")
                    : Loc.T("Склад только показывает: брать предметы из окна можно с распределительным сундуком (5-й уровень).", "The storage only shows: taking items from the window needs the sorting chest (level 5)."), 15, Ui.Muted);
                LevelBanner(_detailPane);
                return;
            }

            GameObject head = Ui.Row(_detailPane, 10f);
            Ui.Icon(head.transform, item.Icon, 56f);
            Ui.Layout(Ui.Label(head.transform, item.Name, 20, Ui.Orange).gameObject, flexWidth: 1f);
            Ui.Label(_detailPane, Loc.T($"На складе: {item.Total:N0}", $"In storage: {item.Total:N0}"), 17, Color.white);
            // The reserve line appears only for prefabs with an entry in the reserve totals.
            if (_reserved.TryGetValue(item.PrefabName, out int reserved))
            {
                Ui.Label(_detailPane, Loc.T($"В резерве под заявки: {reserved:N0}", $"Reserved for requests: {reserved:N0}"), 16, Ui.Orange);
            }
            GameObject acts = Ui.Row(_detailPane, 8f);
            Ui.Layout(Ui.Label(acts.transform, item.Containers.Count == 1 ? Loc.T("в 1 сундуке", "in 1 chest") : Loc.T($"в сундуках: {item.Containers.Count}", $"in {item.Containers.Count} chests"), 16, Ui.Muted).gameObject, flexWidth: 1f);
            if (PackConfig.SearchEnabled.Value)
            {
                Ui.Button(acts.transform, Loc.T("Где?", "Where?"), 110f, () => StartHighlight(item));
            }

            string prefab = item.PrefabName;
            // Take buttons need the sorter; the stack button is hidden for unstackable items,
            // where it would equal "1".
            if (Sorter)
            {
                Ui.Label(_detailPane, Loc.T("Взять", "Take"), 18, Ui.Orange);
                int stack = StackSize(prefab);
                int total = item.Total;
                GameObject steps = Ui.Row(_detailPane, 6f);
                Ui.Button(steps.transform, "1", 60f, () => Take(prefab, 1));
                if (stack > 1)
                {
                    Ui.Button(steps.transform, Loc.T("Стопка", "Stack"), 110f, () => Take(prefab, Mathf.Min(stack, total)));
                }
                Ui.Button(steps.transform, Loc.T("Всё", "All"), 90f, () => Take(prefab, total));
                GameObject custom = Ui.Row(_detailPane, 6f);
                // The amount field takes whole numbers of up to 5 digits, and keeps the last typed
                // value across redraws through _takeAmount.
                _amountField = Ui.Input(custom.transform, "10", 100f, _takeAmount, v => _takeAmount = v, InputField.ContentType.IntegerNumber, 5);
                // The amount is parsed at click time; unparsable text becomes 0, which Take
                // ignores.
                Ui.Button(custom.transform, Loc.T("Взять", "Take"), 120f, () => Take(prefab, int.TryParse(_takeAmount, out int n) ? n : 0));
            }

            // Экземпляры предмета и описание выбранного из них.
            ItemDetails(item);
            // A category chosen for the world takes precedence in the label; otherwise the
            // automatic category is shown.
            string override_ = StorageCategories.OverrideOf(prefab) ?? "";
            Ui.Label(_detailPane, override_ != ""
                    ? Loc.T("Категория: " + StorageMarks.CategoryName(override_) + " (выбрана для мира)", "Category: " + StorageMarks.CategoryName(override_) + " (chosen for the world)")
                    : Loc.T("Категория: " + StorageMarks.CategoryName(CategoryOf(prefab)) + " (авто)", "Category: " + StorageMarks.CategoryName(CategoryOf(prefab)) + " (auto)"), 16, Ui.Orange);
            if (Sorter)
            {
                Ui.Label(_detailPane, Loc.T("Выбор действует для всех игроков: новые вещи пойдут туда сразу, уже разложенные переедут при «Переразложить».", "The choice applies to every player: new items go there right away, ones already stored move on the next Re-sort."), 13, Ui.Muted);
                // The category cells send the choice for this prefab to SorterNet; the "Auto" cell
                // sends an empty id.
                CategoryCells(_detailPane, override_, id => SorterNet.SetItemCategory(_table, prefab, id));
            }
            // самый нижний блок окна — ниже категорий ему делать нечего, иначе выбор категорий сдвигал бы его вверх
            LevelBanner(_detailPane);
        }

        private void ItemDetails(StoredItem item)
        {
            // No rows means no instance list and no description.
            List<ItemInstance> rows = InstancesOf(item);
            if (rows.Count == 0)
            {
                return;
            }
            string prefab = item.PrefabName;
            int stack = StackSize(prefab);
            // The shown row is the one matching the picked signature, else the first row.
            ItemInstance shown = rows.FirstOrDefault(r => r.Signature.Equals(_pickedInstance)) ?? rows[0];
            // Rows are listed for unstackable items, or when copies differ. Example: 200 identical
            // wood give one row and no list; three swords give three rows.
            bool differs = stack == 1 || rows.Count > 1;
            if (differs)
            {
                Ui.Label(_detailPane, Loc.T($"Экземпляры: {rows.Count}", $"Instances: {rows.Count}"), 18, Ui.Orange);
                foreach (ItemInstance row in rows)
                {
                    ItemInstance target = row;
                    // строка, которую не удалось показать, пропускается, остальные выводятся
                    Sprite icon;
                    string text;
                    try
                    {
                        icon = row.Item.GetIcon();
                        text = InstanceText(row);
                    }
                    catch (Exception ex)
                    {
                        // RowFailed is static, so each prefab logs at most one warning per
                        // session, while failing rows are skipped on every drawing.
                        if (RowFailed.Add(prefab))
                        {
                            Plugin.Log.LogWarning($"Storage: a row of {prefab} could not be shown, skipped: {ex.Message}");
                        }
                        continue;
                    }
                    Ui.Chip(_detailPane, icon, text,
                        row.Amount > 1 ? $"×{row.Amount}" : "", ReferenceEquals(row, shown), _ => PickInstance(target), 32f);
                }
                if (Sorter)
                {
                    GameObject take = Ui.Row(_detailPane, 6f);
                    // "Take" takes up to one stack of the shown row; "All like it" appears only
                    // when the row holds more. Example: stack 1, three identical swords: Take
                    // gives 1, the other button 3.
                    int some = Mathf.Min(stack, shown.Amount);
                    Ui.Button(take.transform, Loc.T("Взять", "Take"), 120f, () => TakeInstance(prefab, shown, some));
                    if (shown.Amount > some)
                    {
                        Ui.Button(take.transform, Loc.T($"Все такие ({shown.Amount})", $"All like it ({shown.Amount})"),
                            200f, () => TakeInstance(prefab, shown, shown.Amount));
                    }
                }
            }
            Ui.Label(_detailPane, Loc.T("Описание", "Description"), 18, Ui.Orange);
            Ui.Label(_detailPane, Describe(shown), 14, Ui.Beige, TextAnchor.UpperLeft, false);
            Ui.Label(_detailPane, Loc.T("Подробности — по сундукам рядом.", "Details for chests nearby."), 13, Ui.Muted);
        }

        private List<ItemInstance> InstancesOf(StoredItem item)
        {
            // The instance list is reused while the same item is open and the revision sum of its
            // containers is unchanged.
            int revision = StorageScanner.RevisionsOf(item.Containers);
            if (_instances != null && _instancesFor == item.PrefabName && _instancesRevisions == revision)
            {
                return _instances;
            }
            _instances = StorageScanner.Instances(item.Containers, item.PrefabName);
            _instancesFor = item.PrefabName;
            _instancesRevisions = revision;
            // описания относились к прежним записям
            _descriptions.Clear();
            return _instances;
        }

        // выбор экземпляра перерисовывает только панель деталей
        private void PickInstance(ItemInstance row)
        {
            // Picking the row already shown does nothing; otherwise only the details pane is
            // redrawn.
            if (row.Signature.Equals(_pickedInstance))
            {
                return;
            }
            _pickedInstance = row.Signature;
            RefreshDetails();
        }

        private void TakeInstance(string prefab, ItemInstance row, int amount)
        {
            if (amount > 0 && Sorter)
            {
                SorterNet.Take(_table, prefab, amount, row.Signature);
            }
        }

        // Строка инспектора: магическое имя, качество, прочность и имя создателя.
        private static string InstanceText(ItemInstance row)
        {
            // Builds the row text from optional parts joined with a dot separator.
            ItemDrop.ItemData item = row.Item;
            var parts = new List<string>();
            string magic = MagicName(item);
            if (magic != null)
            {
                parts.Add(magic);
            }
            // Stars appear only for items that have quality levels, clamped to between 1 and 10
            // stars.
            if (item.m_shared.m_maxQuality > 1)
            {
                parts.Add("<color=#ffd24a>" + new string('*', Mathf.Clamp(item.m_quality, 1, 10)) + "</color>");
            }
            if (item.m_shared.m_useDurability)
            {
                float max = item.GetMaxDurability();
                // Durability as a percentage of the maximum, e.g. 90 of 200 gives 45%; a maximum
                // of 0 shows 100%.
                parts.Add((max > 0f ? Mathf.RoundToInt(100f * item.m_durability / max) : 100) + "%");
            }
            if (!string.IsNullOrEmpty(item.m_crafterName))
            {
                // Angle brackets are stripped from the crafter name so it cannot open rich-text
                // tags in the label.
                parts.Add(item.m_crafterName.Replace("<", "").Replace(">", ""));
            }
            // With no parts at all, the localized item name is shown instead.
            return parts.Count > 0 ? string.Join("  ·  ", parts) : Localization.instance.Localize(item.m_shared.m_name);
        }

        // Описание экземпляра из подсказки игры, с запасным вариантом — общим описанием предмета.
        private string Describe(ItemInstance row)
        {
            // Descriptions are cached per row object, so a tooltip is built once per instance
            // list.
            if (_descriptions.TryGetValue(row, out string cached))
            {
                return cached;
            }
            // GetTooltip может бросить исключение; тогда берётся общее описание
            try
            {
                cached = row.Item.GetTooltip();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Storage: the description of {row.Item.m_shared.m_name} could not be made: {ex.Message}");
                cached = row.Item.m_shared.m_description;
            }
            // Localization runs before the rich-text conversion, and a null text becomes empty.
            cached = Ui.UiRichText(Localization.instance.Localize(cached ?? ""), 14);
            _descriptions[row] = cached;
            return cached;
        }

        /// <summary>
        /// Prefabs that already logged a failed row; shared by all windows and never cleared.
        /// </summary>
        private static readonly HashSet<string> RowFailed = new HashSet<string>();

        /// <summary>
        /// Cached reflection targets for the optional EpicLoot extensions; null when the mod or a
        /// method is missing.
        /// </summary>
        private static MethodInfo _isMagic;
        private static MethodInfo _decoratedName;
        private static bool _epicLootLooked;

        // подпись магии — тот же текст, которым EpicLoot подписывает вещь в инвентаре; без мода имени нет
        private static string MagicName(ItemDrop.ItemData item)
        {
            // The lookup runs once per session; afterwards only the cached methods are used.
            if (!_epicLootLooked)
            {
                _epicLootLooked = true;
                Type type = AccessTools.TypeByName("EpicLoot.ItemDataExtensions");
                _isMagic = type == null ? null : AccessTools.Method(type, "IsMagic", new[] { typeof(ItemDrop.ItemData) });
                _decoratedName = type == null ? null : AccessTools.Method(type, "GetDecoratedName", new[] { typeof(ItemDrop.ItemData), typeof(string) });
            }
            // Without both methods there is no magic name and the row shows its other parts.
            if (_isMagic == null || _decoratedName == null)
            {
                return null;
            }
            try
            {
                // IsMagic is invoked first; only magic items get the decorated name, localized and
                // converted to rich text at size 15.
                return (bool)_isMagic.Invoke(null, new object[] { item })
                    ? Ui.UiRichText(Localization.instance.Localize((string)_decoratedName.Invoke(null, new object[] { item, null })), 15)
                    : null;
            }
            catch (Exception ex)
            {
                // непрочитанное имя не должно прятать остальное, что строка умеет; второй раз не повторяем
                Plugin.Log.LogWarning($"Storage: EpicLoot's item name could not be read, shown without it: {ex.Message}");
                // Nulling one method disables every later call through the check above, so a
                // failure is logged only once.
                _isMagic = null;
                return null;
            }
        }

        private void CategoryCells(Transform parent, string current, Action<string> pick)
        {
            // The first cell is "Auto", selected when no category is set, and picks the empty id.
            GameObject grid = Ui.Grid(parent, new Vector2(SmallCell, SmallCell), 4f);
            Ui.Tooltip(Ui.Cell(grid.transform, null, null, SmallCell, string.IsNullOrEmpty(current), _ => pick(""), Loc.T("Авто", "Auto"), false).gameObject,
                Loc.T("Авто", "Auto"), Loc.T("Как решают файл категорий и игра", "As the category file and the game decide"));
            foreach (StorageCategory c in SorterNet.Categories)
            {
                string id = c.Id;
                // Each category cell shows at most the first three characters of its name, which
                // also handles names shorter than three.
                Ui.Tooltip(Ui.Cell(grid.transform, CategoryIcon(c), null,
                    SmallCell, id == current, _ => pick(id), c.DisplayName.Substring(0, Math.Min(3, c.DisplayName.Length)), false).gameObject, c.DisplayName,
                    c.Custom ? Loc.T("Своя категория мира", "The world's own category") : "");
            }
        }

        // значок категории — иконка предмета, имя которого задано у категории
        private static Sprite CategoryIcon(StorageCategory category)
        {
            // A null category, or one whose icon prefab has no icon, yields null.
            return category == null ? null : ItemIcon(StorageCategories.IconPrefab(category.Icon));
        }

        private void LevelBanner(Transform parent)
        {
            // The banner lists what the table's current level allows, then which extensions would
            // raise it.
            int level = _table.Level;
            Transform banner = Ui.Box(parent, new Color(0.30f, 0.20f, 0.06f, 0.4f)).transform;
            var abilities = new List<string>
            {
                Loc.T($"радиус {StorageLevels.Radius(level):0} м", $"radius {StorageLevels.Radius(level):0} m"),
                Loc.T($"заявок {StorageLevels.Requests(level)}", $"{StorageLevels.Requests(level)} requests"),
            };
            if (StorageLevels.HasReserve(level))
            {
                abilities.Add(Loc.T("резерв", "reserves"));
            }
            if (StorageLevels.HasRequestContracts(level))
            {
                abilities.Add(Loc.T("заявки на доске контрактов", "requests on the contract board"));
            }
            if (StorageLevels.HasReadyNotice(level))
            {
                abilities.Add(Loc.T("оповещения и направление к сундукам", "notices and directions to chests"));
            }
            if (StorageLevels.HasSorter(level))
            {
                abilities.Add(Loc.T("распределитель и выдача", "sorting and taking"));
            }
            Ui.Label(banner, Loc.T($"Уровень стола {level} из {StorageLevels.MaxLevel}", $"Table level {level} of {StorageLevels.MaxLevel}")
                + "  <size=15><color=#b8b2a6>— " + string.Join(", ", abilities) + "</color></size>", 19, Ui.Orange);
            // With no missing extensions the banner has no second line.
            List<int> missing = StorageLevels.MissingExtensions(_table.transform.position);
            if (missing.Count == 0)
            {
                return;
            }
            string parts = string.Join(", ", missing.Select(l => $"«{StorageLevels.ExtensionName(l)}» ({StorageLevels.ExtensionMaterial(l)})"));
            Ui.Label(banner, Loc.T($"Поставьте рядом (до {PackConfig.ExtensionRange.Value:0} м), чтобы поднять уровень: {parts}",
                $"Place nearby (within {PackConfig.ExtensionRange.Value:0} m) to raise the level: {parts}"), 15, Ui.Muted);
        }

        // ---------- подсветка ----------

        private void StartHighlight(StoredItem item)
        {
            // Pressing "Where?" again for an item already marked removes the markers instead of
            // showing them again.
            if (ChestFinder.Showing(item.PrefabName))
            {
                ChestFinder.Stop();
                _highlighted.Clear();
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, Loc.T($"{item.Name}: метки сняты", $"{item.Name}: markers removed"));
                Close();
                return;
            }
            // Highlight targets are replaced, not added to, so only the current item's chests
            // pulse.
            _highlighted.Clear();
            _highlighted.AddRange(item.Containers);
            _highlightUntil = Time.time + HighlightSeconds;
            _nextHighlightPulse = 0f;
            bool markers = ChestFinder.Show(item);
            // The nearest chest is chosen by squared distance, which orders the same as distance
            // without a square root.
            Container nearest = item.Containers
                .Where(c => c != null)
                .OrderBy(c => (c.transform.position - Player.m_localPlayer.transform.position).sqrMagnitude)
                .FirstOrDefault();
            if (nearest != null)
            {
                float distance = Vector3.Distance(nearest.transform.position, Player.m_localPlayer.transform.position);
                // A direction hint is added only when the table level has ready notices.
                string direction = StorageLevels.HasReadyNotice(_table.Level) ? ", " + Direction(nearest.transform.position) : "";
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    markers ? Loc.T($"{item.Name}: сундуки отмечены столбами света — {item.Containers.Count}\nближайший (самый высокий столб) в {distance:0} м{direction}",
                    $"{item.Name}: {item.Containers.Count} chests marked with pillars of light\nnearest (the tallest pillar) {distance:0} m away{direction}")
                    : Loc.T($"{item.Name}: подсвечено сундуков — {item.Containers.Count}\nближайший в {distance:0} м{direction}",
                    $"{item.Name}: {item.Containers.Count} chests highlighted\nnearest {distance:0} m away{direction}"));
            }
            // Closing lets the player see the chests; Update keeps pulsing while the window is
            // hidden.
            Close();
        }

        // Подсветка одного конкретного сундука с вкладки «Сундуки».
        private void StartChestHighlight(Container chest)
        {
            // A missing chest leaves the current highlight untouched.
            if (chest == null)
            {
                return;
            }
            _highlighted.Clear();
            _highlighted.Add(chest);
            _highlightUntil = Time.time + HighlightSeconds;
            _nextHighlightPulse = 0f;
            float distance = Vector3.Distance(chest.transform.position, Player.m_localPlayer.transform.position);
            Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                Loc.T($"Сундук подсвечен: {distance:0} м, {Direction(chest.transform.position)}", $"Chest highlighted: {distance:0} m away, {Direction(chest.transform.position)}"));
            Close();
        }

        // где сундук относительно взгляда игрока
        private static string Direction(Vector3 target)
        {
            // Direction is relative to the camera when one exists, otherwise to the player's
            // facing.
            Transform eye = GameCamera.instance != null ? GameCamera.instance.transform : Player.m_localPlayer.transform;
            Vector3 to = target - Player.m_localPlayer.transform.position;
            // Both vectors are flattened so the angle is horizontal only; height is judged
            // separately below.
            to.y = 0f;
            Vector3 forward = eye.forward;
            forward.y = 0f;
            // Positive angles are treated as to the right of the view and negative as to the left.
            float angle = Vector3.SignedAngle(forward, to, Vector3.up);
            float height = target.y - Player.m_localPlayer.transform.position.y;
            // Sectors: within 35° ahead, 145° or more behind, the rest split at 90°. Example: 120°
            // is "behind to the right", -60° "ahead to the left".
            string place = Mathf.Abs(angle) <= 35f ? Loc.T("впереди", "ahead")
                : Mathf.Abs(angle) >= 145f ? Loc.T("сзади", "behind")
                : angle > 0f ? (angle < 90f ? Loc.T("впереди справа", "ahead to the right") : Loc.T("сзади справа", "behind to the right"))
                : (angle > -90f ? Loc.T("впереди слева", "ahead to the left") : Loc.T("сзади слева", "behind to the left"));
            // More than 2.5 above or below the player adds a height hint.
            if (height > 2.5f)
            {
                place += Loc.T(", выше", ", above");
            }
            else if (height < -2.5f)
            {
                place += Loc.T(", ниже", ", below");
            }
            return place;
        }

        // ---------- фильтр и действия ----------

        private static List<StoredItem> Filter(List<StoredItem> items, string query)
        {
            // A blank query returns the same list instance, not a copy.
            if (string.IsNullOrWhiteSpace(query))
            {
                return items;
            }
            string q = query.Trim();
            // The display name is matched with the current culture and the prefab name ordinally,
            // both case-insensitive; the query is trimmed first.
            return items.Where(i => i.Name.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0
                || i.PrefabName.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        }

        private void Take(string prefab, int amount)
        {
            // Non-positive amounts and tables without the sorter send nothing.
            if (amount <= 0 || !Sorter)
            {
                return;
            }
            // сколько реально взяли, считает сервер
            SorterNet.Take(_table, prefab, amount, null);
        }

        // сколько влезает в одну ячейку инвентаря; больше — отдавать по стопке
        private static int StackSize(string prefab)
        {
            // Unknown prefabs, or no ObjectDB, count as a stack of 1.
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            // A stack size below 1 is raised to 1, so callers never divide or cap by zero.
            return drop != null ? Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize) : 1;
        }

        // ---------- сундуки ----------

        private void FillChests()
        {
            // Only containers marked as storage chests are listed.
            Player player = Player.m_localPlayer;
            var chests = new List<Container>();
            foreach (Container c in _containers)
            {
                if (c != null && StoreKeys.IsStore(c.m_nview.GetZDO()))
                {
                    chests.Add(c);
                }
            }

            GameObject bar = Ui.Row(Content, 8f);
            Ui.Layout(Ui.Label(bar.transform, Loc.T($"Складских сундуков: {chests.Count}", $"Storage chests: {chests.Count}"), 18).gameObject, flexWidth: 1f);
            // The re-sort wait is shown in whole minutes rounded up: 61 s shows "2 min".
            float wait = SorterNet.ResortWait(_table);
            string resort = wait > 0f ? Loc.T($"Переразложить (через {Mathf.CeilToInt(wait / 60f)} мин)", $"Re-sort (in {Mathf.CeilToInt(wait / 60f)} min)") : Loc.T("Переразложить", "Re-sort");
            // The button is disabled while waiting or with no storage chests.
            Ui.Button(bar.transform, resort, 280f, () => { SorterNet.Resort(_table); SorterNet.Hello(_table); }, interactable: wait <= 0f && chests.Count > 0);

            Ui.Label(Content, Loc.T("Shift + E на сундуке в радиусе стола — сделать его складским. Распределитель кладёт только в складские сундуки. «Авто»: сундук сам закрепляется за категорией первых положенных в него вещей и освобождается, когда опустеет.", "Shift + E on a chest within the table's radius makes it a storage chest. The sorter only puts things into storage chests. \"Auto\": a chest takes the category of the first things put in and is freed once empty."), 15, Ui.Muted);

            // The category manager is drawn even when there are no storage chests.
            CategoryManager();

            if (chests.Count == 0)
            {
                return;
            }
            List<StorageCategory> categories = SorterNet.Categories;
            Vector3 from = player != null ? player.transform.position : _table.transform.position;
            GameObject grid = Ui.Grid(Content, new Vector2(350f, 136f), 10f);
            // Cards are ordered by category key, then by distance from the player, or from the
            // table without a player.
            foreach (Container chest in chests.OrderBy(CategorySortKey).ThenBy(c => (c.transform.position - from).sqrMagnitude))
            {
                ChestCard(grid.transform, chest, categories, from);
            }
        }

        private void ChestCard(Transform parent, Container chest, List<StorageCategory> categories, Vector3 from)
        {
            // Category id and fixed flag come from the chest's ZDO; an id with no matching
            // category draws the card as "no category".
            ZDO zdo = chest.m_nview.GetZDO();
            string id = StoreKeys.Category(zdo, out bool manual);
            StorageCategory category = categories.FirstOrDefault(c => c.Id == id);
            Inventory inv = chest.GetInventory();
            // At least 1, so the load fraction below never divides by zero.
            int size = Mathf.Max(1, chest.m_width * chest.m_height);
            int used = inv == null ? 0 : inv.NrOfItems();    // сколько занято слотов, а не сумма штук
            // Load is clamped to 0..1; from 0.9 it is drawn as bad and from 0.6 as a warning.
            // Example: 27 of 32 slots is 0.84, orange.
            float load = Mathf.Clamp01(used / (float)size);
            float distance = Vector3.Distance(chest.transform.position, from);

            GameObject card = Ui.Box(parent);
            GameObject head = Ui.Row(card.transform, 8f);
            Ui.Icon(head.transform, CategoryIcon(category), 34f);
            string name = category == null ? Loc.T("без категории", "no category") : category.DisplayName + (manual ? Loc.T(" (закреплено)", " (fixed)") : Loc.T(" (авто)", " (auto)"));
            Ui.Layout(Ui.Label(head.transform, name, 17).gameObject, flexWidth: 1f);
            Ui.Layout(Ui.Label(head.transform, Loc.T($"{distance:0} м", $"{distance:0} m"), 15, Ui.Muted, TextAnchor.MiddleRight).gameObject, width: 60f);
            Ui.FillBar(card.transform, load, Loc.T($"занято {used} из {size}", $"{used} of {size} slots"),
                load >= 0.9f ? Ui.Bad : load >= 0.6f ? Ui.Orange : Ui.Good);
            GameObject buttons = Ui.Row(card.transform, 6f);
            Container target = chest;
            Ui.Button(buttons.transform, Loc.T("Где?", "Where?"), 100f, () => StartChestHighlight(target));
            // закреплённая категория, которой больше нет, показывается как «авто»
            string current = zdo.GetString(StoreKeys.Manual, "");
            // A fixed id is dropped only when the category is neither known to StorageCategories
            // nor in the current list.
            if (!StorageCategories.Exists(current) && categories.All(c => c.Id != current))
            {
                current = "";
            }
            string label = string.IsNullOrEmpty(current) ? Loc.T("Категория: авто", "Category: auto") : Loc.T("Категория: " + StorageMarks.CategoryName(current), "Category: " + StorageMarks.CategoryName(current));
            // The chest id and current value are copied so the popup works on this chest after the
            // list is redrawn.
            ZDOID chestId = zdo.m_uid;
            Ui.Layout(Ui.Button(buttons.transform, label, -1f, () => OpenChestCategory(chestId, current)).gameObject, flexWidth: 1f, height: 34f);
        }

        // сундуки «авто» идут после всех именованных категорий
        private static string CategorySortKey(Container chest)
        {
            // Chests without a category get "~" as key; the others sort by display name.
            string id = StoreKeys.Category(chest.m_nview.GetZDO(), out _);
            return string.IsNullOrEmpty(id) ? "~" : StorageMarks.CategoryName(id);
        }

        // ---------- категории (только распределитель) ----------

        private void OpenChestCategory(ZDOID chest, string current)
        {
            // No popup, no content; picking a chip sends the category and closes the popup.
            Transform box = OpenPopup(Loc.T("Категория сундука", "Chest category"), 640f);
            if (box == null)
            {
                return;
            }
            Ui.Label(box, Loc.T("«Авто»: сундук берёт категорию первых положенных вещей. Закреплённая — только эта категория.", "\"Auto\": the chest takes the category of the first things put in. Fixed: only this category."), 14, Ui.Muted);
            GameObject grid = Ui.Grid(box, new Vector2(196f, 36f));
            Ui.Chip(grid.transform, null, Loc.T("Авто", "Auto"), "", string.IsNullOrEmpty(current), _ => { SorterNet.SetCategory(chest, ""); ClosePopup(); });
            foreach (StorageCategory c in SorterNet.Categories)
            {
                string id = c.Id;
                Ui.Chip(grid.transform, CategoryIcon(c), c.DisplayName, "", id == current, _ => { SorterNet.SetCategory(chest, id); ClosePopup(); });
            }
            CancelButton(box);
        }

        private void CategoryManager()
        {
            // Custom categories are listed from StorageCategories.Custom, and creating one is
            // disabled once the limit is reached.
            Transform box = Ui.Box(Content, new Color(0.30f, 0.20f, 0.06f, 0.35f)).transform;
            GameObject head = Ui.Row(box, 8f);
            List<StorageCategory> custom = StorageCategories.Custom;
            Ui.Layout(Ui.Label(head.transform, Loc.T($"Свои категории мира: {custom.Count} из {ItemOverrides.MaxCustom}", $"The world's own categories: {custom.Count} of {ItemOverrides.MaxCustom}"), 18, Ui.Orange).gameObject, flexWidth: 1f);
            Ui.Button(head.transform, Loc.T("Новая категория", "New category"), 220f, OpenCreateCategory, interactable: custom.Count < ItemOverrides.MaxCustom);
            if (custom.Count == 0)
            {
                Ui.Label(box, Loc.T("Пока нет. Своя категория работает как встроенные: в неё можно отправить предметы (вкладка «Склад») и закрепить за ней сундуки. Встроенные категории меняются только в файле хоста.", "None yet. A custom category works like the built-in ones: send items to it (Storage tab) and fix chests to it. Built-in categories are changed only in the host's file."), 14, Ui.Muted);
            }
            foreach (StorageCategory c in custom)
            {
                GameObject row = Ui.Row(box, 8f);
                Ui.Icon(row.transform, CategoryIcon(c), 30f);
                Ui.Layout(Ui.Label(row.transform, c.DisplayName, 17).gameObject, flexWidth: 1f);
                string id = c.Id;
                string name = c.DisplayName;
                Ui.Button(row.transform, Loc.T("Переименовать", "Rename"), 170f, () => OpenRename(id, name));
                // The icon picker's callback sends only the icon change for this category, with an
                // empty name.
                Ui.Button(row.transform, Loc.T("Значок", "Icon"), 110f, () => OpenIconPicker(Loc.T("Значок: " + name, "Icon: " + name), icon =>
                {
                    SorterNet.CustomCategory(_table, SorterNet.CustomOp.Icon, id, "", icon);
                    ClosePopup();
                }));
                Ui.Button(row.transform, Loc.T("Удалить", "Delete"), 110f, () => OpenDelete(id, name));
            }
        }

        private void OpenCreateCategory()
        {
            // Name and icon are reset every time the popup opens, so a cancelled attempt leaves
            // nothing behind.
            Transform box = OpenPopup(Loc.T("Новая категория", "New category"), 680f);
            if (box == null)
            {
                return;
            }
            _newName = "";
            _pickedIcon = null;
            GameObject name = Ui.Row(box, 8f);
            Ui.Layout(Ui.Label(name.transform, Loc.T("Название:", "Name:"), 17).gameObject, width: 120f);
            Ui.Input(name.transform, Loc.T("например, «Стрелы»", "e.g. \"Arrows\""), 0f, "", v => _newName = v, InputField.ContentType.Standard, ItemOverrides.MaxNameLength);
            // Picking an icon only stores it and redraws the grid to mark the choice; nothing is
            // sent until Create.
            IconSearch(box, icon =>
            {
                _pickedIcon = icon;
                FillIconGrid();
            });
            GameObject buttons = Ui.Row(box, 10f, TextAnchor.MiddleCenter);
            Ui.Button(buttons.transform, Loc.T("Создать", "Create"), 200f, () =>
            {
                // Create needs a non-blank name and a picked icon; the name is trimmed before
                // sending.
                if (string.IsNullOrWhiteSpace(_newName) || _pickedIcon == null)
                {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Loc.T("Введите название и выберите значок", "Type a name and pick an icon"));
                    return;
                }
                SorterNet.CustomCategory(_table, SorterNet.CustomOp.Create, "", _newName.Trim(), _pickedIcon);
                ClosePopup();
            });
            Ui.Button(buttons.transform, Loc.T("Отмена", "Cancel"), 160f, ClosePopup);
        }

        // Значок — предмет: у категории нет своих значков, берётся любая иконка предмета.
        private void OpenIconPicker(string title, Action<string> onPick)
        {
            // Unlike creation, a pick here goes straight to the given callback.
            Transform box = OpenPopup(title, 680f);
            if (box == null)
            {
                return;
            }
            // Cleared so no icon is marked as picked in the new grid.
            _pickedIcon = null;
            IconSearch(box, onPick);
            CancelButton(box);
        }

        private void IconSearch(Transform box, Action<string> onPick)
        {
            // The callback is stored for FillIconGrid, which also runs later from the debounced
            // search in Update.
            _onIcon = onPick;
            _iconQuery = "";
            GameObject search = Ui.Row(box, 8f);
            Ui.Layout(Ui.Label(search.transform, Loc.T("Значок:", "Icon:"), 17).gameObject, width: 120f);
            Ui.Input(search.transform, Loc.T("поиск предмета...", "search an item..."), 0f, "", v =>
            {
                _iconQuery = v;
                // Typing restarts a 0.25 s debounce; Update then refills the grid once.
                _iconSearchAt = Time.unscaledTime + SearchDelay;
            });
            _iconGrid = Ui.Column(box, 4f).transform;
            // постоянная высота сетки значков, чтобы окно не скакало при поиске
            Ui.Layout(_iconGrid.gameObject, height: 232f);
            FillIconGrid();
        }

        private void FillIconGrid()
        {
            // A debounced refill can arrive after the popup closed, so it returns when there is no
            // popup or grid.
            if (_iconGrid == null || !PopupOpen)
            {
                return;
            }
            Ui.Clear(_iconGrid);
            // A blank query offers up to 40 items currently in storage; otherwise up to 40 name
            // matches across all items.
            List<string> prefabs = string.IsNullOrWhiteSpace(_iconQuery)
                ? _items.Select(i => i.PrefabName).Take(IconResults).ToList()
                : ItemNames.SearchAll(_iconQuery, IconResults);
            // Prefabs without an icon are removed, so fewer than 40 cells can appear.
            prefabs = prefabs.Where(p => ItemIcon(p) != null).ToList();
            if (prefabs.Count == 0)
            {
                Ui.Label(_iconGrid, Loc.T("Ничего не найдено.", "Nothing found."), 16, Ui.Muted);
                return;
            }
            GameObject grid = Ui.Grid(_iconGrid, new Vector2(52f, 52f), 6f);
            foreach (string prefab in prefabs)
            {
                Ui.Tooltip(Ui.Cell(grid.transform, ItemIcon(prefab), null, 52f, prefab == _pickedIcon, _ => _onIcon?.Invoke(prefab)).gameObject,
                    ItemNames.Get(prefab), "");
            }
        }

        private void OpenRename(string id, string name)
        {
            // The popup starts with the current name; Save sends it trimmed, with an empty icon.
            Transform box = OpenPopup(Loc.T("Переименовать категорию", "Rename category"), 520f);
            if (box == null)
            {
                return;
            }
            _newName = name;
            Ui.Input(box, Loc.T("новое название", "new name"), 0f, name, v => _newName = v, InputField.ContentType.Standard, ItemOverrides.MaxNameLength);
            GameObject buttons = Ui.Row(box, 10f, TextAnchor.MiddleCenter);
            Ui.Button(buttons.transform, Loc.T("Сохранить", "Save"), 180f, () =>
            {
                SorterNet.CustomCategory(_table, SorterNet.CustomOp.Rename, id, (_newName ?? "").Trim(), "");
                ClosePopup();
            });
            Ui.Button(buttons.transform, Loc.T("Отмена", "Cancel"), 160f, ClosePopup);
        }

        private void OpenDelete(string id, string name)
        {
            Transform box = OpenPopup(Loc.T("Удалить «" + name + "»?", "Delete \"" + name + "\"?"), 560f);
            if (box == null)
            {
                return;
            }
            Ui.Label(box, Loc.T("Сундуки этой категории снова станут «авто», предметы, отправленные в неё, вернутся в автоматическую категорию. Сами вещи останутся на местах.", "Chests of this category become \"auto\" again, items sent to it go back to their automatic category. The things themselves stay where they are."), 15, Ui.Muted);
            GameObject buttons = Ui.Row(box, 10f, TextAnchor.MiddleCenter);
            Ui.Button(buttons.transform, Loc.T("<color=#e06a5a>Удалить</color>", "<color=#e06a5a>Delete</color>"), 180f, () =>
            {
                // Delete sends only the id; empty name and icon are passed.
                SorterNet.CustomCategory(_table, SorterNet.CustomOp.Delete, id, "", "");
                ClosePopup();
            });
            Ui.Button(buttons.transform, Loc.T("Отмена", "Cancel"), 160f, ClosePopup);
        }

        private void CancelButton(Transform box)
        {
            // A centered row with a single Cancel button that closes the popup.
            GameObject row = Ui.Row(box, 10f, TextAnchor.MiddleCenter);
            Ui.Button(row.transform, Loc.T("Отмена", "Cancel"), 160f, ClosePopup);
        }

        // ---------- заявки ----------

        private void FillRequests()
        {
            // Shows the open count against the table's limit; "New request" is disabled at the
            // limit.
            GameObject bar = Ui.Row(Content, 8f);
            Ui.Layout(Ui.Label(bar.transform, Loc.T($"Открыто заявок: {_data.Requests.Count} из {_table.MaxRequests}", $"Open requests: {_data.Requests.Count} of {_table.MaxRequests}"), 18).gameObject, flexWidth: 1f);
            Ui.Button(bar.transform, Loc.T("Новая заявка", "New request"), 200f, StartNewRequest, interactable: _data.Requests.Count < _table.MaxRequests);

            if (_data.Requests.Count == 0)
            {
                Ui.Label(Content, Loc.T("Заявок нет. Строители могут указать здесь, что нужно для проекта, — склад покажет, чего не хватает.", "No requests. Builders can list here what a project needs, and the storage will show what is missing."), 17, Ui.Muted);
            }
            foreach (BaseRequest request in _data.Requests)
            {
                FillRequest(request);
            }
        }

        private void FillRequest(BaseRequest request)
        {
            // Whether the reserve is active decides both the remaining-days line and the per-line
            // reserve text.
            bool reserved = StorageTable.IsReserveActive(request);
            Transform box = Ui.Box(Content).transform;
            Ui.Label(box, request.Title + "  <size=15><color=#b8b2a6>— " + request.AuthorName + "</color></size>", 21, Ui.Orange);
            if (reserved)
            {
                // Days left are the expiry setting minus days since reserving. Example: expiry 7,
                // day 12, reserved on day 9: 4 days.
                int days = PackConfig.ReserveExpiryDays.Value - (StorageTable.CurrentDay - request.ReservedOnDay);
                Ui.Label(box, Loc.T($"Резерв активен, снимется через {days} дн.", $"Reserve active, lifts in {days} days"), 15, Ui.Orange);
            }

            foreach (RequestLine line in request.Lines)
            {
                // Stored amounts come from the current item totals, after local takes have been
                // subtracted.
                StoredItem at = _items.FirstOrDefault(i => i.PrefabName == line.Prefab);
                int have = at != null ? at.Total : 0;
                // Missing never goes below zero. Example: need 100, have 60, so 40 missing; have
                // 120, so "enough".
                int missing = Mathf.Max(0, line.Needed - have);
                GameObject row = Ui.Row(box, 8f);
                Ui.Icon(row.transform, at?.Icon ?? ItemIcon(line.Prefab), 30f);
                Ui.Layout(Ui.Label(row.transform, line.DisplayName, 17).gameObject, flexWidth: 1f);
                string left = reserved && line.Reserved > 0 ? Loc.T($"  ·  резерв {line.Reserved}", $"  ·  reserved {line.Reserved}") : "";
                Ui.Layout(Ui.Label(row.transform, $"{have} / {line.Needed}{left}", 16, Color.white, TextAnchor.MiddleRight).gameObject, width: 200f);
                Ui.Layout(Ui.Label(row.transform, missing > 0 ? Loc.T($"не хватает {missing}", $"{missing} missing") : Loc.T("хватает", "enough"),
                    16, missing > 0 ? Ui.Bad : Ui.Good, TextAnchor.MiddleRight).gameObject, width: 160f);
            }

            // Only players who may manage the request get the action buttons.
            if (!StorageTable.CanManage(request))
            {
                return;
            }
            GameObject actions = Ui.Row(box, 8f);
            Ui.Spacer(actions.transform, -1f, true);
            // Reserve controls need both the reserve setting and a table level with reserves.
            if (PackConfig.ReserveEnabled.Value && StorageLevels.HasReserve(_table.Level))
            {
                if (reserved)
                {
                    Ui.Button(actions.transform, Loc.T("Снять резерв", "Lift reserve"), 200f, () => _table.SendUnreserve(request.Id));
                }
                else
                {
                    Ui.Button(actions.transform, Loc.T("Зарезервировать", "Reserve"), 200f, () => _table.SendReserve(request, _items));
                }
            }
            Ui.Button(actions.transform, Loc.T("Закрыть заявку", "Close request"), 200f, () => _table.SendClose(request.Id));
        }

        private void StartNewRequest()
        {
            // Opening the form starts from an empty title, query and line list.
            _creating = true;
            _newTitle = "";
            _itemQuery = "";
            _newLines.Clear();
            BuildChrome();
            Rebuild(preserveScroll: true);
        }

        private void FillNewRequest()
        {
            // Up to 10 matches, leaving out prefabs already on the form.
            var matches = ItemNames.Search(_itemQuery, 10)
                .Where(m => _newLines.All(l => l.Prefab != m.Key)).ToList();
            if (!string.IsNullOrWhiteSpace(_itemQuery))
            {
                Ui.Label(Content, matches.Count > 0 ? Loc.T("Нажмите, чтобы добавить:", "Click to add:") : Loc.T("Ничего не найдено.", "Nothing found."), 16, Ui.Muted);
                foreach (var match in matches)
                {
                    // Matches stop being offered once the form reaches the line limit.
                    if (_newLines.Count >= MaxRequestLines)
                    {
                        break;
                    }
                    GameObject row = Ui.Row(Content, 8f);
                    Ui.Icon(row.transform, ItemIcon(match.Key), 30f);
                    string prefab = match.Key;
                    Ui.Layout(Ui.Button(row.transform, match.Value, -1f, () => AddLine(prefab), 32f).gameObject, flexWidth: 1f, height: 32f);
                }
            }
            Ui.Label(Content, _newLines.Count > 0 ? Loc.T("Что нужно:", "What is needed:") : Loc.T("Добавьте ресурсы через поле «Добавить».", "Add resources with the \"Add\" field."), 18, Ui.Orange);
            foreach (RequestLine line in _newLines.ToList())
            {
                GameObject row = Ui.Row(Content, 8f);
                Ui.Icon(row.transform, ItemIcon(line.Prefab), 30f);
                Ui.Layout(Ui.Label(row.transform, line.DisplayName, 17).gameObject, flexWidth: 1f);
                RequestLine target = line;
                // The amount is parsed on each edit; text that does not parse becomes 0, which
                // CreateRequest rejects.
                Ui.Input(row.transform, Loc.T("кол-во", "amount"), 110f, line.Needed.ToString(),
                    v => target.Needed = int.TryParse(v, out int n) ? n : 0, InputField.ContentType.IntegerNumber, 6);
                Ui.Button(row.transform, Loc.T("Убрать", "Remove"), 110f, () => { _newLines.Remove(target); Rebuild(preserveScroll: false); });
            }

            GameObject buttons = Ui.Row(Content, 10f, TextAnchor.MiddleCenter);
            Ui.Button(buttons.transform, Loc.T("Создать заявку", "Create request"), 220f, CreateRequest);
            Ui.Button(buttons.transform, Loc.T("Отмена", "Cancel"), 160f, () => { _creating = false; BuildChrome(); Rebuild(preserveScroll: true); });
        }

        private void AddLine(string prefab)
        {
            // New lines start at 10; clearing the query and rebuilding the header empties the
            // search field.
            _newLines.Add(new RequestLine { Prefab = prefab, Needed = 10 });
            _itemQuery = "";
            BuildChrome();
            Rebuild(preserveScroll: false);
        }

        private void CreateRequest()
        {
            // Checks run in order, title, then lines, then amounts, and only the first problem is
            // shown.
            string error = string.IsNullOrWhiteSpace(_newTitle) ? Loc.T("Укажите название заявки.", "Give the request a title.")
                : _newLines.Count == 0 ? Loc.T("Добавьте хотя бы один ресурс.", "Add at least one resource.")
                : _newLines.Any(l => l.Needed <= 0) ? Loc.T("У каждого ресурса должно быть количество больше нуля.", "Every resource needs an amount above zero.") : null;
            if (error != null)
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, error);
                return;
            }
            // The title is trimmed; the lines are sent as they stand on the form.
            _table.SendCreate(_newTitle.Trim(), _newLines);
            _creating = false;
            // Clearing the snapshot makes the next poll treat the data as changed, so the new
            // request appears without waiting for another change.
            _dataBytes = null;
            BuildChrome();
            Rebuild(preserveScroll: true);
        }

        // ---------- прочее ----------

        // иконка предмета по имени префаба; null, если предмет неизвестен или у него нет иконки
        internal static Sprite ItemIcon(string prefab)
        {
            // An empty or null prefab, or no ObjectDB, gives no icon.
            GameObject go = ObjectDB.instance != null && !string.IsNullOrEmpty(prefab) ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            // Items whose icon array is empty return null instead of calling GetIcon.
            return drop != null && drop.m_itemData.m_shared.m_icons.Length > 0 ? drop.m_itemData.GetIcon() : null;
        }
    }
}

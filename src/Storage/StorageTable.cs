/*
 * Runs a storage-table object that draws the base radius, opens the storage window and keeps the
 * base's shared requests as serialized bytes in the object's ZDO. Any client builds an operation
 * packet with Header and one of the Send methods and invokes the single RPC. Only the ZDO owner
 * applies it in RPC_Op: it reads the data, drops expired reserves, checks the claimed player id
 * against the sender's character, applies the operation and writes the whole data back. Update
 * periodically compares the local player's own requests with container totals and queues one ready
 * message per refill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValdeTra.Storage
{
    /// <summary>
    /// Стол склада: показывает радиус базы, открывает окно склада и хранит в своём ZDO общие
    /// заявки. Менять данные заявок может только владелец объекта (через <see cref="RPC_Op"/>).
    /// </summary>
    internal sealed class StorageTable : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Tables whose Awake found a valid ZDO are listed here, and OnDestroy removes them. A
        /// table without a ZDO is never added, and its Remove call then finds nothing.
        /// </summary>
        internal static readonly List<StorageTable> Loaded = new List<StorageTable>();

        /// <summary>Заявки, о готовности которых уже оповестили (ключ стола + id заявки).</summary>
        private static readonly HashSet<string> AnnouncedReady = new HashSet<string>();

        /// <summary>
        /// ZDO field holding the serialized TableData. ReadData reads it, and RPC_Op writes the
        /// whole value back at its end.
        /// </summary>
        private const string DataKey = "LC_StorageTableData";
        /// <summary>
        /// All four operations share this one RPC name and are told apart by the leading Op
        /// integer.
        /// </summary>
        private const string OpRpc = "LC_StorageTableOp";
        private ZNetView _nview;

        /// <summary>
        /// Каждые 15 с (плюс случайная добавка, чтобы столы загружаемой базы не проверяли все
        /// разом): собралась ли на складе какая-нибудь заявка локального игрока. Оповещение уходит
        /// раз на такое пополнение — см. <see cref="AnnouncedReady"/>.
        /// </summary>
        private float _nextReadyCheck;
        private const float ReadyCheckSeconds = 15f;

        /// <summary>Стабильный ключ стола, хранится в ZDO.</summary>
        private const string StableKey = "LC_TableKey";

        internal const string StableKeyName = "LC_TableKey";
        internal const string PrefabName = "LC_StorageTable";

        /// <summary>
        /// The cache starts empty with a time of -1, so the first GetHoverText call always builds
        /// the text.
        /// </summary>
        private string _hoverText;
        private float _hoverAt = -1f;
        private CircleProjector _marker;
        /// <summary>
        /// Segment density of the marker as placed in the prefab, taken once in Awake so resizing
        /// keeps similar spacing. For example, 40 segments on a 10 m radius gives 4 per meter, so a
        /// 25 m radius later asks for 100 segments.
        /// </summary>
        private float _segmentsPerMeter;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            // Without a view or ZDO the table returns here. It registers no handler, joins no list
            // and finds no marker, so IsValid stays false and Key and ReadData return empty
            // values.
            if (_nview == null || _nview.GetZDO() == null)
            {
                return;
            }
            _nview.Register<ZPackage>(OpRpc, RPC_Op);
            Loaded.Add(this);
            _marker = GetComponentInChildren<CircleProjector>(true);
            if (_marker != null)
            {
                // Max with 1 keeps the division defined when the prefab radius is zero or below
                // one meter.
                _segmentsPerMeter = _marker.m_nrOfSegments / Mathf.Max(_marker.m_radius, 1f);
            }
            // Reading Key on the owner creates and stores a GUID if none exists, so other clients
            // later read the same key rather than the ZDO id fallback.
            if (_nview.IsOwner())
            {
                // Владелец сразу заводит стабильный ключ стола.
                _ = Key;
            }
        }

        private void OnDestroy()
        {
            Loaded.Remove(this);
        }

        private void Update()
        {
            if (Time.time < _nextReadyCheck)
            {
                return;
            }
            // _nextReadyCheck starts at 0, so the first Update checks at once. Each later check
            // comes 15 to 18 s after the previous one.
            _nextReadyCheck = Time.time + ReadyCheckSeconds + UnityEngine.Random.Range(0f, 3f);
            Player player = Player.m_localPlayer;
            // Skips when the local player is more than 30 m beyond the base radius, for example
            // beyond 70 m for a 40 m radius. A null player passes here and is rejected on the next
            // check.
            if (player != null && Vector3.Distance(player.transform.position, transform.position) > Radius + 30f)
            {
                return;
            }
            if (player == null || !IsValid || !PackConfig.Enabled.Value || !StorageLevels.HasReadyNotice(Level))
            {
                return;
            }
            // Only requests authored by the local player are checked, so each client announces
            // only its own.
            List<BaseRequest> own = ReadData().Requests.Where(r => r.AuthorId == player.GetPlayerID()).ToList();
            if (own.Count == 0)
            {
                return;
            }
            // Builds prefab totals over containers within the radius around the table.
            // ToDictionary expects Summarize to return one entry per prefab name.
            Dictionary<string, int> stock = StorageScanner
                .Summarize(StorageScanner.FindBaseContainers(this.transform.position, Radius))
                .ToDictionary(i => i.PrefabName, i => i.Total);
            foreach (BaseRequest request in own)
            {
                // Combining the table key with the request id keeps equal ids on different tables
                // apart; key abc and id 3 give abc#3.
                string announceKey = $"{Key}#{request.Id}";
                // A request is ready only when every line's prefab is present with at least
                // Needed, and a missing prefab fails it. Reserved amounts are not subtracted from
                // the stock here.
                bool ready = request.Lines.All(l => stock.TryGetValue(l.Prefab, out int has) && has >= l.Needed);
                if (!ready)
                {
                    // Ниже заказа — запись сбрасывается, чтобы при следующем пополнении выдать
                    // уведомление снова.
                    AnnouncedReady.Remove(announceKey);
                    continue;
                }
                // Add returns false for a key already announced, so the message is queued once
                // until the request falls short again.
                if (!AnnouncedReady.Add(announceKey))
                {
                    continue;
                }
                // The icon comes from the first line; RPC_Op stores only requests that have at
                // least one line. The null-conditional skips the message when no HUD exists.
                MessageHud.instance?.QueueUnlockMsg(
                    StorageWindow.ItemIcon(request.Lines[0].Prefab),
                    Loc.T("Заявка собрана", "Request gathered"),
                    Loc.T($"«{request.Title}»: всё нужное уже на складе", $"\"{request.Title}\": everything it needs is in storage"));
            }
        }

        internal bool IsValid => _nview != null && _nview.IsValid();

        /// <summary>
        /// Extension connection lines drawn in BuildHoverText end one meter above the table origin.
        /// </summary>
        internal Vector3 ConnectionPoint => transform.position + Vector3.up;

        /// <summary>The table's ZDO id, or ZDOID.None when it has no valid view.</summary>
        internal ZDOID ZdoId => IsValid ? _nview.GetZDO().m_uid : ZDOID.None;

        /// <summary>Уровень стола по его позиции, см. <see cref="StorageLevels"/> для радиуса и количества заявок.</summary>
        internal int Level => StorageLevels.LevelAt(transform.position);
        /// <summary>
        /// Level is recomputed from the position on each access, so the radius and the request
        /// limit follow whatever StorageLevels reports for that spot.
        /// </summary>
        internal float Radius => StorageLevels.Radius(Level);
        internal int MaxRequests => StorageLevels.Requests(Level);

        /// <summary>
        /// Once stored in the ZDO the key no longer changes, so request keys such as key#id stay
        /// stable. A non-owner that finds no stored key gets the ZDO id text, and an invalid table
        /// gets an empty string.
        /// </summary>
        internal string Key
        {
            get
            {
                if (!IsValid)
                {
                    return "";
                }
                ZDO zdo = _nview.GetZDO();
                string key = zdo.GetString(StableKey, "");
                if (!string.IsNullOrEmpty(key))
                {
                    return key;
                }
                if (!_nview.IsOwner())
                {
                    return zdo.m_uid.ToString();
                }
                // The N format gives 32 hex digits without hyphens.
                key = Guid.NewGuid().ToString("N");
                zdo.Set(StableKey, key);
                return key;
            }
        }

        /// <summary>
        /// An invalid view yields a fresh empty TableData. RPC_Op is the only code here that writes
        /// these bytes back.
        /// </summary>
        internal TableData ReadData()
        {
            if (!IsValid)
            {
                return new TableData();
            }
            return TableData.Deserialize(_nview.GetZDO().GetByteArray(DataKey));
        }

        /// <summary>
        /// Falls back to day 0 when no environment manager exists.
        /// </summary>
        internal static int CurrentDay => EnvMan.instance != null ? EnvMan.instance.GetCurrentDay() : 0;

        /// <summary>Резерв работает и не протух.</summary>
        internal static bool IsReserveActive(BaseRequest request)
        {
            // Reserves stay active while fewer than ReserveExpiryDays days have passed. With
            // expiry 3, a reserve made on day 10 holds through day 12 and lapses on day 13.
            return PackConfig.ReserveEnabled.Value &&
                   request.HasReserve &&
                   CurrentDay - request.ReservedOnDay < PackConfig.ReserveExpiryDays.Value;
        }

        internal static bool LocalIsAdmin => ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost();

        /// <summary>Заявку может менять её автор и администратор.</summary>
        internal static bool CanManage(BaseRequest request)
        {
            Player local = Player.m_localPlayer;
            // This client-side check only guides the UI; the owner repeats the author-or-admin
            // test in RPC_Op.
            return local != null && (request.AuthorId == local.GetPlayerID() || LocalIsAdmin);
        }

        public string GetHoverName()
        {
            return Loc.T("Стол склада", "Storage table");
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            if (!PackConfig.Enabled.Value)
            {
                return GetHoverName();
            }
            // The marker is refreshed on every hover call, even when the cached text is reused.
            // The text itself is rebuilt at most every 0.5 s, and extension lines redraw only on a
            // rebuild.
            ShowAreaMarker();
            if (_hoverText != null && Time.time - _hoverAt < 0.5f)
            {
                return _hoverText;
            }
            _hoverAt = Time.time;
            return _hoverText = BuildHoverText();
        }

        private string BuildHoverText()
        {
            Dictionary<int, StorageExtension> attached = StorageLevels.Attached(transform.position);
            foreach (StorageExtension extension in attached.Values)
            {
                extension.ShowConnection(ConnectionPoint, 1f);
            }
            int level = Level;
            // With requests disabled the count is forced to 0, which hides the requests line.
            int open = PackConfig.RequestsEnabled.Value ? ReadData().Requests.Count : 0;
            string requestsLine = open > 0
                ? "\n" + Loc.T($"Открытых заявок: {open}", $"Open requests: {open}")
                : "";
            // Range(2, 4) yields levels 2, 3, 4 and 5, and each extension name is colored by
            // whether one for that level is attached.
            string extensions = string.Join(", ", Enumerable.Range(2, 4).Select(l =>
                (attached.ContainsKey(l) ? "<color=#8fe070>" : "<color=#888888>") + StorageLevels.ExtensionName(l) + "</color>"));
            return Localization.instance.Localize(
                GetHoverName() + "  <color=#ffcb4a>" + Loc.T($"уровень {level}", $"level {level}") + "</color>\n" +
                Loc.T($"Радиус базы {StorageLevels.Radius(level):0} м", $"Base radius {StorageLevels.Radius(level):0} m") +
                requestsLine +
                "\n<size=14>" + Loc.T("Расширения: ", "Extensions: ") + extensions + "</size>\n" +
                "[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("Открыть склад", "Open storage"));
        }

        /// <summary>
        /// Показывает круг радиуса базы; пока на стол смотрят, каждый вызов откладывает скрытие
        /// ещё на 0.5 с.
        /// </summary>
        private void ShowAreaMarker()
        {
            if (_marker == null)
            {
                return;
            }
            float radius = Radius;
            // Segments are rebuilt only when the radius changes by more than 0.01, and markers
            // with slice lines just take the new radius. The count is clamped to 8..200, so 4 per
            // meter at 60 m would give 240 and is capped at 200.
            if (Mathf.Abs(_marker.m_radius - radius) > 0.01f)
            {
                _marker.m_radius = radius;
                if (!_marker.m_sliceLines)
                {
                    _marker.m_nrOfSegments = Mathf.Clamp(Mathf.RoundToInt(radius * _segmentsPerMeter), 8, 200);
                    _marker.CreateSegments();
                }
            }
            _marker.gameObject.SetActive(true);
            // Cancelling and re-invoking restarts the 0.5 s timer, so the circle hides half a
            // second after hover calls stop.
            CancelInvoke(nameof(HideAreaMarker));
            Invoke(nameof(HideAreaMarker), 0.5f);
        }

        private void HideAreaMarker()
        {
            if (_marker != null)
            {
                _marker.gameObject.SetActive(false);
            }
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Hold presses, a disabled pack and humanoids other than the local player return false
            // without opening anything.
            if (hold || !PackConfig.Enabled.Value || user != Player.m_localPlayer)
            {
                return false;
            }
            // With summary, search and requests all off, a centered message is shown and the
            // interaction reports not handled.
            if (!PackConfig.SummaryEnabled.Value && !PackConfig.SearchEnabled.Value &&
                !PackConfig.RequestsEnabled.Value)
            {
                user.Message(MessageHud.MessageType.Center,
                    Loc.T("Функции склада выключены в настройках", "Storage features are disabled in the settings"));
                return false;
            }
            StorageWindow.Open(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        internal void SendCreate(string title, List<RequestLine> lines)
        {
            // Requires a local player. After the header come the title, author name, line count,
            // then prefab and needed for each line, the order RPC_Op reads.
            Player local = Player.m_localPlayer;
            ZPackage pkg = Header(Op.Create);
            pkg.Write(title);
            pkg.Write(local.GetPlayerName());
            pkg.Write(lines.Count);
            foreach (RequestLine line in lines)
            {
                pkg.Write(line.Prefab);
                pkg.Write(line.Needed);
            }
            _nview.InvokeRPC(OpRpc, pkg);
        }

        internal void SendClose(int requestId)
        {
            ZPackage pkg = Header(Op.Close);
            pkg.Write(requestId);
            _nview.InvokeRPC(OpRpc, pkg);
        }

        /// <summary>
        /// Резервирует под заявку то, что сейчас лежит на складе и не занято резервами других
        /// заявок: id, день, количество строк и пары (префаб, сколько зарезервировать).
        /// </summary>
        internal void SendReserve(BaseRequest request, List<StoredItem> baseItems)
        {
            // Active reserves of other requests are subtracted so two requests cannot claim the
            // same stock. This request's own earlier reserve is left out, so re-reserving does not
            // count against itself.
            Dictionary<string, int> held = ReservedTotals(ReadData().Requests.Where(r => r.Id != request.Id));
            ZPackage pkg = Header(Op.Reserve);
            pkg.Write(request.Id);
            // The sender's current day becomes the reserve start day, and the owner stores it as
            // sent.
            pkg.Write(CurrentDay);
            pkg.Write(request.Lines.Count);
            foreach (RequestLine line in request.Lines)
            {
                StoredItem have = baseItems.FirstOrDefault(i => i.PrefabName == line.Prefab);
                // Reserve equals stock minus what others hold, clamped to 0..Needed. With 50 in
                // stock and 30 held elsewhere, a need of 40 reserves 20 and a need of 10 reserves
                // 10.
                int reserve = Mathf.Clamp((have == null ? 0 : have.Total) -
                                          (held.TryGetValue(line.Prefab, out int h) ? h : 0), 0, line.Needed);
                pkg.Write(line.Prefab);
                pkg.Write(reserve);
            }
            _nview.InvokeRPC(OpRpc, pkg);
        }

        internal void SendUnreserve(int requestId)
        {
            ZPackage pkg = Header(Op.Unreserve);
            pkg.Write(requestId);
            _nview.InvokeRPC(OpRpc, pkg);
        }

        /// <summary>
        /// Every packet starts with the op code, the local player id and the sender's admin flag,
        /// which RPC_Op reads first in that order. A local player must exist.
        /// </summary>
        private static ZPackage Header(Op op)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write((int)op);
            pkg.Write(Player.m_localPlayer.GetPlayerID());
            pkg.Write(LocalIsAdmin);
            return pkg;
        }

        private void RPC_Op(long sender, ZPackage pkg)
        {
            // Only the owner applies operations, so the ZDO bytes have a single writer.
            if (!_nview.IsOwner())
            {
                return;
            }
            Op op = (Op)pkg.ReadInt();
            long playerId = pkg.ReadLong();
            bool isAdmin = pkg.ReadBool();
            // The claimed id must match the sender's character, or the operation is dropped
            // without saving.
            if (playerId != SenderPlayerId(sender))
            {
                return;
            }
            // Once an operation passes the id check, expired reserves are cleared and the data is
            // saved at the end, even if the operation itself changed nothing.
            TableData data = ReadData();
            DropExpiredReserves(data);
            switch (op)
            {
                case Op.Create:
                    // At the request limit the create is ignored, and the remaining packet fields
                    // go unread.
                    if (data.Requests.Count < MaxRequests)
                    {
                        BaseRequest request = new BaseRequest
                        {
                            Id = data.NextId++,
                            Title = Trim(pkg.ReadString(), 60),
                            AuthorId = playerId,
                            AuthorName = pkg.ReadString()
                        };
                        int count = pkg.ReadInt();
                        // At most 20 lines are read. Non-positive counts and repeated prefabs are
                        // skipped and counts above 100000 are capped, so Wood 5, Wood 7 and Stone
                        // 0 keep only Wood 5.
                        for (int i = 0; i < count && i < 20; i++)
                        {
                            string prefab = pkg.ReadString();
                            int needed = pkg.ReadInt();
                            if (needed > 0 && request.Lines.All(l => l.Prefab != prefab))
                            {
                                request.Lines.Add(new RequestLine { Prefab = prefab, Needed = Mathf.Min(needed, 100000) });
                            }
                        }
                        if (request.Lines.Count > 0)
                        {
                            data.Requests.Add(request);
                            if (StorageLevels.HasRequestContracts(Level))
                            {
                                // The request is announced under the same key#id form that Close
                                // later sends.
                                ValdeTra.Contracts.ContractNet.SendRequestOpened(
                                    $"{Key}#{request.Id}",
                                    request.Title,
                                    request.AuthorName,
                                    request.Lines.Select(l => (l.Prefab, l.Needed)).ToList());
                            }
                        }
                    }
                    break;
                case Op.Close:
                    int closeId = pkg.ReadInt();
                    // Removes the request only when the id matches and the sender is the author or
                    // flagged as admin. The closed message goes out only when a request was
                    // removed.
                    if (data.Requests.RemoveAll(r => r.Id == closeId && (r.AuthorId == playerId || isAdmin)) > 0)
                    {
                        ValdeTra.Contracts.ContractNet.SendRequestClosed($"{Key}#{closeId}");
                    }
                    break;
                case Op.Reserve:
                    int reserveId = pkg.ReadInt();
                    int reserveDay = pkg.ReadInt();
                    BaseRequest target = data.Requests.FirstOrDefault(r => r.Id == reserveId);
                    // Amounts are clamped to 0..Needed per line, and prefabs not in the request
                    // are ignored. The day is stored even when no line matched.
                    if (target != null && (target.AuthorId == playerId || isAdmin))
                    {
                        int reserveCount = pkg.ReadInt();
                        for (int i = 0; i < reserveCount; i++)
                        {
                            string prefab = pkg.ReadString();
                            int amount = pkg.ReadInt();
                            RequestLine line = target.Lines.FirstOrDefault(l => l.Prefab == prefab);
                            if (line != null)
                            {
                                line.Reserved = Mathf.Clamp(amount, 0, line.Needed);
                            }
                        }
                        target.ReservedOnDay = reserveDay;
                    }
                    break;
                case Op.Unreserve:
                    int unreserveId = pkg.ReadInt();
                    BaseRequest unreserving = data.Requests.FirstOrDefault(r => r.Id == unreserveId);
                    if (unreserving != null && (unreserving.AuthorId == playerId || isAdmin))
                    {
                        ClearReserve(unreserving);
                    }
                    break;
            }
            _nview.GetZDO().Set(DataKey, data.Serialize());
        }

        /// <summary>Игрок, за которого играет приславший: автор берётся не из пакета, а по его персонажу.</summary>
        private static long SenderPlayerId(long sender)
        {
            // A call from this same peer resolves to the local player, or 0 when none exists.
            if (sender == ZRoutedRpc.instance.m_id)
            {
                return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            }
            // Remote senders resolve through their peer's character ZDO, or else through a loaded
            // player whose ZDO the sender owns. The result is 0 when none is found.
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            ZDO zdo = peer != null ? ZDOMan.instance.GetZDO(peer.m_characterID)
                : Player.GetAllPlayers().Select(p => p.m_nview.GetZDO()).FirstOrDefault(z => z != null && z.GetOwner() == sender);
            return zdo != null ? zdo.GetLong(ZDOVars.s_playerID, 0L) : 0L;
        }

        /// <summary>Снимает протухшие резервы перед любой операцией владельца над данными.</summary>
        private static void DropExpiredReserves(TableData data)
        {
            foreach (BaseRequest request in data.Requests)
            {
                if (request.HasReserve && !IsReserveActive(request))
                {
                    ClearReserve(request);
                }
            }
        }

        private static void ClearReserve(BaseRequest request)
        {
            // Resets the reserve day to -1 and every line's reserved count to 0.
            request.ReservedOnDay = -1;
            foreach (RequestLine line in request.Lines)
            {
                line.Reserved = 0;
            }
        }

        /// <summary>
        /// Всё, что резервировали неистекшие заявки, по префабам — столько не отдаётся другому
        /// сбору, пока резерв не истечёт или не снимется.
        /// </summary>
        internal static Dictionary<string, int> ReservedTotals(IEnumerable<BaseRequest> requests)
        {
            Dictionary<string, int> held = new Dictionary<string, int>();
            // Only active reserves count, so expired ones free their stock before the owner clears
            // them. Two active requests reserving 10 and 15 Wood give Wood 25.
            foreach (BaseRequest request in requests.Where(IsReserveActive))
            {
                foreach (RequestLine line in request.Lines.Where(l => l.Reserved > 0))
                {
                    held.TryGetValue(line.Prefab, out int have);
                    held[line.Prefab] = have + line.Reserved;
                }
            }
            return held;
        }

        private static string Trim(string text, int max)
        {
            // Null becomes an empty string, and whitespace is trimmed before cutting. A
            // 75-character title keeps its first 60.
            text = (text ?? "").Trim();
            return text.Length <= max ? text : text.Substring(0, max);
        }

        /// <summary>
        /// Values travel as ints in the header. An unknown value matches no case, so only the
        /// expired-reserve cleanup is saved.
        /// </summary>
        private enum Op
        {
            Create = 1,
            Close = 2,
            Reserve = 3,
            Unreserve = 4
        }
    }
}

/*
 * Carries tavern toasts, feasts and celebrations between peers over routed RPCs, and keeps each
 * peer's local view of them. A client's Raise goes to the server, where RPC_Raise hands it to
 * TavernServer. The server answers through Refuse, Accepted, FellThrough, Feast, Cheer and
 * SendState, or broadcasts through ToastOpened and Celebrate, and each of these lands in a
 * matching RPC_ handler. The static dictionaries, keyed by table ZDOID, are shared by those
 * handlers and by Tick. Register must run first, because it resets them and installs TavernClient,
 * which calls Hello and Tick every two seconds.
 */
using System.Collections.Generic;
using System.Linq;
using ValdeTra.Storage;
using ValdeTra.UI;
using UnityEngine;

namespace ValdeTra.Tavern;

/// <summary>Raising a cup with the feast: the counter's own level decides to who, and the tables hold one toast at a time.</summary>
internal static class TavernNet
{
    /// <summary>
    /// Handlers are matched by these strings on every peer, so sender and receiver must use the
    /// same name; HelloRpc and RaiseRpc are registered only on the server.
    /// </summary>
    private const string HelloRpc = "LC_TavernHello";
    private const string RaiseRpc = "LC_TavernRaise";
    private const string RefusedRpc = "LC_TavernRefused";
    private const string JoinedRpc = "LC_TavernJoined";
    private const string ToastRpc = "LC_TavernToast";
    private const string FeastRpc = "LC_TavernFeast";
    private const string StateRpc = "LC_TavernState";
    private const string CelebrateRpc = "LC_TavernCelebrate";
    private const string CheerRpc = "LC_TavernCheer";
    private const string FellThroughRpc = "LC_TavernFellThrough";

    /// <summary>The counter's aura.</summary>
    internal const float CounterRadius = 30f;
    /// <summary>How close a guest has to be to the table to be counted.</summary>
    internal const float GuestRadius = 10f;
    /// <summary>How close to the counter the celebration's buff is granted.</summary>
    internal const float BuffRadius = 25f;
    /// <summary>Close enough to notice a toast.</summary>
    internal const float ToastNoticeRadius = 40f;

    /// <summary>
    /// Local Time.time at which each table's joining window closes, computed from the seconds the
    /// server broadcast; Tick keeps an entry for 30 seconds past that before dropping it.
    /// </summary>
    private static readonly Dictionary<ZDOID, float> Toasts = new();
    /// <summary>
    /// Tables whose current toast this peer has joined; a new toast at the same table clears the
    /// entry, so each toast must be joined again.
    /// </summary>
    private static readonly HashSet<ZDOID> Joined = new();
    /// <summary>
    /// Prefab name of the mead removed from the inventory when joining a table's toast; FellThrough
    /// reads it to give the mead back, while Feast and Tick forget it without returning anything.
    /// </summary>
    private static readonly Dictionary<ZDOID, string> Taken = new();
    /// <summary>
    /// Time.time of this peer's last Raise per table; only RaisedRecently reads it, and only
    /// Register clears it.
    /// </summary>
    private static readonly Dictionary<ZDOID, float> Asked = new();
    private static float _celebrationUntil;
    /// <summary>
    /// Server-issued id of the current celebration; Tick compares it with _claimedKey so the buff
    /// is granted once per celebration, not on every tick.
    /// </summary>
    private static int _celebrationKey;
    private static int _claimedKey;

    /// <summary>How long to look around for others before the toast is raised on your own.</summary>
    private const float AskSeconds = 5f;

    /// <summary>
    /// Registers the handlers before resetting state, so a new session starts with no toasts, no
    /// joins and no celebration; Ensure then makes sure the update driver exists.
    /// </summary>
    internal static void Register()
    {
        var rpc = ZRoutedRpc.instance;
        rpc.Register<string>(RefusedRpc, RPC_Refused);
        rpc.Register<ZDOID>(JoinedRpc, RPC_Joined);
        rpc.Register<ZPackage>(ToastRpc, RPC_Toast);
        rpc.Register<ZPackage>(FeastRpc, RPC_Feast);
        rpc.Register<ZPackage>(StateRpc, RPC_State);
        rpc.Register<string>(CelebrateRpc, RPC_Celebrate);
        rpc.Register<ZPackage>(CheerRpc, RPC_Cheer);
        rpc.Register<ZPackage>(FellThroughRpc, RPC_FellThrough);
        if (ZNet.instance.IsServer())
        {
            // Hello has no payload, so it is registered as a plain Action taking the sender id; if
            // TavernServer.Instance is null the hello is dropped.
            rpc.Register(HelloRpc, new System.Action<long>(sender => TavernServer.Instance?.OnHello(sender)));
            rpc.Register<ZPackage>(RaiseRpc, RPC_Raise);
        }
        Toasts.Clear();
        Joined.Clear();
        Taken.Clear();
        Asked.Clear();
        _celebrationUntil = 0f;
        _celebrationKey = 0;
        Tavern.CelebrationActive = false;
        TavernClient.Ensure();
    }

    /// <summary>
    /// Remaining window, clamped so it never goes negative; an unknown table gives 0. Example:
    /// until 105, now 100 gives 5; now 107 gives 0.
    /// </summary>
    internal static float ToastSecondsLeft(ZDOID table) =>
        Toasts.TryGetValue(table, out var until) ? Mathf.Max(0f, until - Time.time) : 0f;

    internal static bool ToastOpen(ZDOID table) => ToastSecondsLeft(table) > 0f;
    /// <summary>
    /// A Joined entry can outlive its window until Tick or a new toast removes it, so the open
    /// window is checked as well.
    /// </summary>
    internal static bool HasJoined(ZDOID table) => ToastOpen(table) && Joined.Contains(table);

    /// <summary>You have asked, but nobody has answered yet.</summary>
    internal static bool RaisedRecently(ZDOID table) =>
        Asked.TryGetValue(table, out var at) && Time.time - at < AskSeconds;

    /// <summary>The tavern turns down a "toast" over the few cooked dishes the board offers.</summary>
    internal static string TooFewDishes() =>
        Loc.T($"На столе нужно хотя бы {FeastTable.MinDishes} разных блюда", $"The table needs at least {FeastTable.MinDishes} different dishes");

    /// <summary>
    /// Only a client sends this, to the server's peer id; the server does not greet itself.
    /// </summary>
    internal static void Hello()
    {
        var rpc = ZRoutedRpc.instance;
        if (rpc != null && ZNet.instance != null && !ZNet.instance.IsServer())
            rpc.InvokeRoutedRPC(rpc.GetServerPeerID(), HelloRpc);
    }

    /// <summary>
    /// The write order must match RPC_Raise's read order: table, position, counter level, player
    /// id, name, then the three phrase fields. With no local player or RPC instance nothing is sent
    /// and Asked stays unchanged.
    /// </summary>
    internal static void Raise(ZDOID table, Vector3 position, int counterLevel)
    {
        var player = Player.m_localPlayer;
        if (player == null || ZRoutedRpc.instance == null)
            return;
        var pkg = new ZPackage();
        pkg.Write(table);
        pkg.Write(position);
        pkg.Write(counterLevel);
        pkg.Write(player.GetPlayerID());
        pkg.Write(player.GetPlayerName());
        var (level, theme, externalText) = ToastPhrases.Pick();
        pkg.Write(level);
        pkg.Write(theme);
        pkg.Write(externalText);
        // Recorded before sending, so RaisedRecently is true at once, before the server replies.
        Asked[table] = Time.time;
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), RaiseRpc, pkg);
    }

    /// <summary>
    /// The text carries both languages and Loc.Pick chooses one on arrival; the cup is lowered
    /// because the raise was turned down.
    /// </summary>
    private static void RPC_Refused(long sender, string text)
    {
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Loc.Pick(text));
        RaiseCup.Lowered(Player.m_localPlayer);
    }

    private static void RPC_Joined(long sender, ZDOID table)
    {
        // Add returns false on a repeated acceptance for the same toast, so mead is taken at most
        // once per toast, while the message and the cup animation still repeat.
        if (Joined.Add(table))
            TakeMead(table);
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Loc.T("Вы подняли кубок!", "You raise your cup!"));
        RaiseCup.Raised(Player.m_localPlayer, ToastSecondsLeft(table));
    }

    /// <summary>
    /// Reads in ToastOpened's write order. Every peer records the window, whatever its distance,
    /// but only players within ToastNoticeRadius get the sound, banner and hint.
    /// </summary>
    private static void RPC_Toast(long sender, ZPackage pkg)
    {
        var table = pkg.ReadZDOID();
        var position = pkg.ReadVector3();
        var seconds = pkg.ReadSingle();
        var initiator = pkg.ReadString();
        Toasts[table] = Time.time + seconds;
        // Clears the join, but not Taken, so a new toast at the table needs a new join.
        Joined.Remove(table);
        FeastTable.JoinIfSeated(table);
        Keeper.ToastNear(position);
        var player = Player.m_localPlayer;
        if (player == null || Vector3.Distance(player.transform.position, position) > ToastNoticeRadius)
            return;
        SoundFx.Play("toast");
        Banner.Show(Loc.T("ТОСТ!", "A TOAST!"), Loc.T("Поднимите кубки", "Raise your cups"),
            BannerStyle.Triumph, BannerSound.None);
        var key = Localization.instance.Localize("$KEY_AltPlace + $KEY_Use");
        player.Message(MessageHud.MessageType.TopLeft,
            Loc.T($"{initiator} поднимает кубок! Присоединяйтесь у стола за {seconds:0} с ({key}, нужна медовуха таверны)",
                  $"{initiator} raises a cup! Join at the table within {seconds:0} s ({key}, a tavern mead is needed)"));
    }

    /// <summary>
    /// Reads in Feast's write order, then forgets the toast and the taken mead, which has now been
    /// spent.
    /// </summary>
    private static void RPC_Feast(long sender, ZPackage pkg)
    {
        var table = pkg.ReadZDOID();
        var power = pkg.ReadSingle();
        var seconds = pkg.ReadSingle();
        var guests = pkg.ReadInt();
        var dishes = pkg.ReadInt();
        Toasts.Remove(table);
        Joined.Remove(table);
        Taken.Remove(table);
        var player = Player.m_localPlayer;
        if (player == null)
            return;
        RaiseCup.Sipped(player);
        // The server's duration passes through SagaPerks.FeastSeconds before it is applied and
        // shown. Example: 720 s is shown as 12 min.
        seconds = SagaPerks.FeastSeconds(seconds);
        FeastEffects.ApplyFeast(power, seconds);
        var toasted = Altar.Blessings.ToastForTheGod(0.5f) > 0;
        // Fewer than two guests counts as a solo feast, so the keeper toasts with the player and
        // the solo wording is used.
        if (guests < 2)
            Keeper.ToastWithGuest(player.transform.position);
        var text = guests < 2
            ? Loc.T($"Сигрун подняла кубок с вами, {dishes} блюд. На {Mathf.RoundToInt(seconds / 60f)} мин: {FeastEffects.FeastDescription(power)}.",
                    $"Sigrun raised a cup with you, {dishes} dishes. For {Mathf.RoundToInt(seconds / 60f)} min: {FeastEffects.FeastDescription(power)}.")
            : Loc.T($"{guests} за столом, {dishes} блюд. На {Mathf.RoundToInt(seconds / 60f)} мин: {FeastEffects.FeastDescription(power)}.",
                    $"{guests} at the table, {dishes} dishes. For {Mathf.RoundToInt(seconds / 60f)} min: {FeastEffects.FeastDescription(power)}.");
        if (toasted)
            text += Loc.T(" Тост за бога: ваше благословение продлено.", " A toast to the gods: your blessing lasts longer.");
        SoundFx.Play("feast");
        MessageHud.instance?.QueueUnlockMsg(StorageWindow.ItemIcon("CookedMeat"), Loc.T("Пир!", "A feast!"), text);
    }

    /// <summary>
    /// The toast failed, so its window and join are cleared and any mead taken for it is returned.
    /// </summary>
    private static void RPC_FellThrough(long sender, ZPackage pkg)
    {
        var table = pkg.ReadZDOID();
        var both = pkg.ReadString();
        Toasts.Remove(table);
        Joined.Remove(table);
        var player = Player.m_localPlayer;
        if (player != null)
            player.Message(MessageHud.MessageType.Center, Loc.Pick(both));
        RaiseCup.Lowered(player);
        // The entry is removed before GiveBack, so the mead can be returned only once; with no
        // local player GiveBack returns without giving anything.
        if (Taken.TryGetValue(table, out var prefab))
        {
            Taken.Remove(table);
            GiveBack(player, prefab);
        }
    }

    /// <summary>
    /// Takes the first inventory item that Tavern.IsTavernMead accepts. The prefab is recorded only
    /// if the removal succeeded, so FellThrough never returns mead that was not taken.
    /// </summary>
    private static void TakeMead(ZDOID table)
    {
        var inventory = Player.m_localPlayer?.GetInventory();
        var mead = inventory?.GetAllItems().FirstOrDefault(Tavern.IsTavernMead);
        if (mead == null)
            return;
        var prefab = mead.m_dropPrefab.name;
        if (inventory.RemoveOneItem(mead))
            Taken[table] = prefab;
    }

    /// <summary>
    /// Rebuilds one mead from its prefab name and does nothing if ObjectDB, the prefab or its
    /// ItemDrop is missing. A full inventory makes it drop the item half a metre in front of the
    /// player and one metre up.
    /// </summary>
    private static void GiveBack(Player player, string prefabName)
    {
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
        if (player == null || prefab == null || prefab.GetComponent<ItemDrop>() == null)
            return;
        if (player.GetInventory().AddItem(prefab, 1))
        {
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("Медовуха вернулась в сумку", "Your mead is back in your bag"));
            return;
        }
        // A clone of the prefab's item data, set to a stack of one at the current world level, so
        // the dropped item matches one from the inventory.
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = 1;
        item.m_worldLevel = (byte)Game.m_worldLevel;
        ItemDrop.DropItem(item, 1, player.transform.position + player.transform.forward * 0.5f + Vector3.up,
            Quaternion.identity);
        player.Message(MessageHud.MessageType.TopLeft, Loc.T("Сумка полна — медовуха у ваших ног", "Your bag is full — the mead is at your feet"));
    }

    /// <summary>
    /// The server sends remaining seconds rather than a timestamp, so adding them to the local
    /// Time.time gives the end time on this peer's own clock; active with zero seconds leaves the
    /// flag off.
    /// </summary>
    private static void RPC_State(long sender, ZPackage pkg)
    {
        var active = pkg.ReadBool();
        var seconds = pkg.ReadSingle();
        var key = pkg.ReadInt();
        _celebrationUntil = active ? Time.time + seconds : 0f;
        _celebrationKey = key;
        Tavern.CelebrationActive = active && seconds > 0f;
    }

    private static void RPC_Celebrate(long sender, string reason)
    {
        var player = Player.m_localPlayer;
        if (player == null || MessageHud.instance == null)
            return;
        SoundFx.Play("celebration");
        Banner.Show(Loc.T("ПРАЗДНИК В ТАВЕРНЕ", "A FEAST AT THE TAVERN"), Loc.Pick(reason),
            BannerStyle.Triumph, BannerSound.None);
        var minutes = PackConfig.CelebrationMinutes.Value;
        string where;
        // Searches for a FeastLevel counter within 100000 units of the player; the distance shown
        // uses only x and z, so height is ignored.
        var counter = Tavern.CounterNear(
            player.transform.position, 100000f, Tavern.FeastLevel);
        if (counter != null)
        {
            var delta = counter.transform.position - player.transform.position;
            where = Loc.T($"Ближайшая таверна — {Mathf.RoundToInt(new Vector2(delta.x, delta.z).magnitude)} м {Direction(delta)}.",
                $"The nearest tavern is {Mathf.RoundToInt(new Vector2(delta.x, delta.z).magnitude)} m {Direction(delta)}.");
        }
        else
            where = Loc.T($"Найдите таверну со стойкой {Tavern.FeastLevel}-го уровня (очаг с вертелом).",
                $"Find a tavern whose counter is level {Tavern.FeastLevel} (with the spit hearth).");
        MessageHud.instance.QueueUnlockMsg(StorageWindow.ItemIcon("MeadTasty"),
            Loc.T("Праздник в таверне", "A feast at the tavern"),
            Loc.T($"{Loc.Pick(reason)}! {minutes} мин праздника. {where} У стойки — комфорт +3 и «Отдых».",
                  $"{Loc.Pick(reason)}! The celebration lasts {minutes} min. {where} By the counter: comfort +3 and Rested."));
    }

    /// <summary>
    /// Reads in Cheer's write order; the phrase triple is rebuilt into text on this peer.
    /// </summary>
    private static void RPC_Cheer(long sender, ZPackage pkg)
    {
        var playerId = pkg.ReadLong();
        var name = pkg.ReadString();
        var phrase = (pkg.ReadInt(), pkg.ReadInt(), pkg.ReadString());
        ToastPhrases.Show(playerId, name, ToastPhrases.Text(phrase.Item1, phrase.Item2, phrase.Item3));
    }

    /// <summary>
    /// Maps a horizontal offset to one of eight compass words, taking +z as north and +x as east.
    /// </summary>
    private static string Direction(Vector3 d)
    {
        var bearing = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        var names = new[]
        {
            Loc.T("на север", "to the north"), Loc.T("на северо-восток", "to the north-east"),
            Loc.T("на восток", "to the east"), Loc.T("на юго-восток", "to the south-east"),
            Loc.T("на юг", "to the south"), Loc.T("на юго-запад", "to the south-west"),
            Loc.T("на запад", "to the west"), Loc.T("на северо-запад", "to the north-west")
        };
        // Atan2 gives -180..180; adding 360 and taking mod 360 gives 0..360, dividing by 45 and
        // rounding gives 0..8, and %8 folds 8 back to north. Example: (-1,0,0) gives -90, then
        // 270, then 6, which is west.
        return names[Mathf.RoundToInt((bearing + 360f) % 360f / 45f) % 8];
    }

    /// <summary>Runs on every peer: clears expired toasts, ends the celebration and grants its one-off buff.</summary>
    internal static void Tick()
    {
        if (Tavern.CelebrationActive && Time.time >= _celebrationUntil)
            Tavern.CelebrationActive = false;
        // Copied with ToList because removing from a dictionary while enumerating it would throw;
        // entries stay for 30 s after their window closes.
        foreach (var expired in Toasts.Where(kv => kv.Value < Time.time - 30f).Select(kv => kv.Key).ToList())
        {
            Toasts.Remove(expired);
            Joined.Remove(expired);
            Taken.Remove(expired);
        }
        var player = Player.m_localPlayer;
        // The buff needs an active celebration, a living player, a key not yet claimed and the
        // tavern feature enabled.
        if (!Tavern.CelebrationActive || player == null || player.IsDead() ||
            _claimedKey == _celebrationKey || !Tavern.Enabled)
            return;
        if (Tavern.CounterNear(player.transform.position, BuffRadius, Tavern.FeastLevel) == null)
            return;
        // The key is claimed just before the buff is applied, so leaving and re-entering the
        // radius during the same celebration grants nothing more.
        _claimedKey = _celebrationKey;
        FeastEffects.ApplyCelebration(PackConfig.CelebrationBuffMinutes.Value * 60f);
        player.Message(MessageHud.MessageType.Center, Loc.T("Праздник! Комфорт +3, и вы отдохнули", "Celebration! Comfort +3, and you feel rested"));
    }

    /// <summary>
    /// Runs only on the server and reads in Raise's write order, passing the sender's peer id on so
    /// replies go back to it.
    /// </summary>
    private static void RPC_Raise(long sender, ZPackage pkg)
    {
        var table = pkg.ReadZDOID();
        var position = pkg.ReadVector3();
        var counterLevel = pkg.ReadInt();
        var playerId = pkg.ReadLong();
        var name = pkg.ReadString();
        var phrase = (pkg.ReadInt(), pkg.ReadInt(), pkg.ReadString());
        TavernServer.Instance?.OnRaise(sender, table, position, counterLevel, playerId, name, phrase);
    }

    internal static void Refuse(long peer, string both)
    {
        // Sends to the one peer that asked; the text holds both languages and that peer picks one.
        ZRoutedRpc.instance?.InvokeRoutedRPC(peer, RefusedRpc, both);
    }

    internal static void Accepted(long peer, ZDOID table)
    {
        ZRoutedRpc.instance?.InvokeRoutedRPC(peer, JoinedRpc, table);
    }

    internal static void FellThrough(long peer, ZDOID table, string both)
    {
        var pkg = new ZPackage();
        pkg.Write(table);
        // Null strings are sent as empty, so the reader's ReadString always has a value to read.
        pkg.Write(both ?? "");
        ZRoutedRpc.instance?.InvokeRoutedRPC(peer, FellThroughRpc, pkg);
    }

    internal static void ToastOpened(ZDOID table, Vector3 position, float seconds, string initiator)
    {
        var pkg = new ZPackage();
        pkg.Write(table);
        pkg.Write(position);
        pkg.Write(seconds);
        pkg.Write(initiator ?? "");
        // Target 0 broadcasts to every peer, so all of them record the window, even those too far
        // away to notice it.
        ZRoutedRpc.instance?.InvokeRoutedRPC(0L, ToastRpc, pkg);
    }

    internal static void Cheer(long peer, long playerId, string name, (int, int, string) phrase)
    {
        var pkg = new ZPackage();
        pkg.Write(playerId);
        pkg.Write(name ?? "");
        pkg.Write(phrase.Item1);
        pkg.Write(phrase.Item2);
        pkg.Write(phrase.Item3 ?? "");
        // Field order must match RPC_Cheer: id, name, two ints, string.
        ZRoutedRpc.instance?.InvokeRoutedRPC(peer, CheerRpc, pkg);
    }

    /// <summary>
    /// Sent to one peer at a time; the field order must match RPC_Feast.
    /// </summary>
    internal static void Feast(long peer, ZDOID table, float power, float seconds, int guests, int dishes)
    {
        var pkg = new ZPackage();
        pkg.Write(table);
        pkg.Write(power);
        pkg.Write(seconds);
        pkg.Write(guests);
        pkg.Write(dishes);
        ZRoutedRpc.instance?.InvokeRoutedRPC(peer, FeastRpc, pkg);
    }

    /// <summary>
    /// Seconds are relative; RPC_State turns them into a local end time.
    /// </summary>
    internal static void SendState(long peer, bool active, float seconds, int key)
    {
        var pkg = new ZPackage();
        pkg.Write(active);
        pkg.Write(seconds);
        pkg.Write(key);
        ZRoutedRpc.instance?.InvokeRoutedRPC(peer, StateRpc, pkg);
    }

    internal static void Celebrate(string reasonBoth)
    {
        // Broadcast to every peer, so each shows its own banner and looks for its own nearest
        // counter.
        ZRoutedRpc.instance?.InvokeRoutedRPC(0L, CelebrateRpc, reasonBoth);
    }
}

/// <summary>Drives <see cref="TavernNet"/> from every peer's update loop.</summary>
internal sealed class TavernClient : MonoBehaviour
{
    /// <summary>
    /// Stats are reported every five minutes after the first report.
    /// </summary>
    private const float StatsSeconds = 300f;
    private static TavernClient _instance;
    /// <summary>
    /// The player object the last hello was sent for; a new local player object makes the client
    /// send hello again.
    /// </summary>
    private Player _helloFor;
    private float _nextTick;
    private float _nextStats;

    /// <summary>
    /// Keeps a single driver that survives scene loads, so repeated Register calls do not create
    /// more.
    /// </summary>
    internal static void Ensure()
    {
        if (_instance != null)
            return;
        var go = new GameObject("ValdeTra_TavernClient");
        DontDestroyOnLoad(go);
        _instance = go.AddComponent<TavernClient>();
    }

    private void Update()
    {
        if (Time.time < _nextTick || ZNet.instance == null)
            return;
        // Work runs at most once every two seconds, and only while ZNet exists.
        _nextTick = Time.time + 2f;
        try
        {
            var player = Player.m_localPlayer;
            if (player != null && player != _helloFor)
            {
                _helloFor = player;
                TavernNet.Hello();
                SagaNet.Hello();
                // The first stats report comes ten seconds after a hello; after that, reports come
                // every StatsSeconds.
                _nextStats = Time.time + 10f;
            }
            // Now and then tell the server what this adventurer has achieved.
            if (player != null && Time.time >= _nextStats)
            {
                _nextStats = Time.time + StatsSeconds;
                SagaNet.ReportStats();
            }
            TavernNet.Tick();
        }
        catch (System.Exception e)
        {
            // An exception is logged as a warning and not passed on, and the next run comes two
            // seconds later.
            Plugin.Log.LogWarning("Tavern: " + e.Message);
        }
    }
}

/*
 * Carries tavern toasts, table feasts and celebrations between server and clients over ZRoutedRpc.
 * A client's Raise goes to the server, where RPC_Raise and the hello handler hand off to
 * TavernServer. TavernServer answers through Refuse, Accepted, ToastOpened, Cheer, Feast,
 * SendState and Celebrate, and each of these lands in the matching RPC_ handler on the receiving
 * machine. Register must run after ZNet and ZRoutedRpc exist, because it asks IsServer to decide
 * whether the server-only handlers are added. Toast deadlines and the celebration end are stored
 * as local Time.time values built from the seconds left that the server sends. Tick, driven by
 * TavernClient, expires them and grants the celebration buff.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValdeTra.Storage;
using ValdeTra.UI;
using UnityEngine;

namespace ValdeTra.Tavern;

// Сетевая часть таверны: тосты, пир у стола и праздник — между сервером и клиентами.
internal static class TavernNet
{
    /// <summary>
    /// Every machine uses these names to match invocations with handlers, so a renamed constant
    /// must change on server and clients together.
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

    /// <summary>
    /// Tick also uses this value as a grace period in seconds, after a toast deadline has passed,
    /// before its entry is dropped.
    /// </summary>
    internal const float CounterRadius = 30f;

    internal const float GuestRadius = 10f;

    /// <summary>
    /// Tick grants the celebration buff only within this distance of a level-3 counter.
    /// </summary>
    internal const float BuffRadius = 25f;
    /// <summary>
    /// RPC_Toast shows the banner and chat line only to players within this distance of the toast
    /// position.
    /// </summary>
    internal const float ToastNoticeRadius = 40f;

    // Времена — по местным часам: между машинами шлётся только остаток секунд.
    private static readonly Dictionary<ZDOID, float> Toasts = new();
    /// <summary>
    /// Holds the tables where the server accepted the local player's join. It counts only while
    /// that table's entry in Toasts is still open.
    /// </summary>
    private static readonly HashSet<ZDOID> Joined = new();
    /// <summary>
    /// Holds the local time of the last Raise for each table. RaisedRecently reads it so a second
    /// request is not sent while the first is still unanswered.
    /// </summary>
    private static readonly Dictionary<ZDOID, float> Asked = new();
    private static float _celebrationUntil;
    /// <summary>
    /// Holds the key last sent by the server with the celebration state.
    /// </summary>
    private static int _celebrationKey;
    /// <summary>
    /// Holds the celebration key whose buff was already applied here, so each key grants the buff
    /// once. Register leaves it unchanged.
    /// </summary>
    private static int _claimedKey;

    // Окно между запросом и ответом сервера.
    private const float AskSeconds = 5f;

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
        // Only the server can handle hello and raise requests, so only it registers them.
        if (ZNet.instance.IsServer())
        {
            rpc.Register(HelloRpc, (long sender) => TavernServer.Instance?.OnHello(sender));
            rpc.Register<ZPackage>(RaiseRpc, RPC_Raise);
        }

        // Clears toast and celebration state left over from a previous session before the client
        // object starts ticking.
        Toasts.Clear();
        Joined.Clear();
        Asked.Clear();
        _celebrationUntil = 0;
        _celebrationKey = 0;
        Tavern.CelebrationActive = false;
        TavernClient.Ensure();
    }

    /// <summary>
    /// Returns the seconds left on a table's toast. With a deadline of 100 and Time.time at 97 it
    /// returns 3. After the deadline, or for an unknown table, it returns 0.
    /// </summary>
    internal static float ToastSecondsLeft(ZDOID table) =>
        Toasts.TryGetValue(table, out float until) ? Mathf.Max(0f, until - Time.time) : 0f;

    internal static bool ToastOpen(ZDOID table) => ToastSecondsLeft(table) > 0f;

    /// <summary>
    /// A Joined entry left over from an expired toast does not count, because the toast must still
    /// be open.
    /// </summary>
    internal static bool HasJoined(ZDOID table) => ToastOpen(table) && Joined.Contains(table);

    internal static bool RaisedRecently(ZDOID table) =>
        Asked.TryGetValue(table, out float at) && Time.time - at < AskSeconds;

    internal static string TooFewDishes() =>
        Loc.T("На столе нужно хотя бы 3 разных блюда",
              "The table needs at least 3 different dishes");

    // --- клиент → сервер ---

    internal static void Hello()
    {
        var rpc = ZRoutedRpc.instance;
        // The hello is sent only from a non-server client, so a host never sends one to itself.
        if (rpc != null && ZNet.instance != null && !ZNet.instance.IsServer())
            rpc.InvokeRoutedRPC(rpc.GetServerPeerID(), HelloRpc);
    }

    internal static void Raise(ZDOID table, Vector3 position, int counterLevel)
    {
        var player = Player.m_localPlayer;
        if (player == null || ZRoutedRpc.instance == null) return;

        // RPC_Raise reads these fields in this exact order, so both sides must change together.
        var pkg = new ZPackage();
        pkg.Write(table);
        pkg.Write(position);
        pkg.Write(counterLevel);
        pkg.Write(player.GetPlayerID());
        pkg.Write(player.GetPlayerName());
        var (intro, lead, call) = ToastPhrases.Pick();
        pkg.Write(intro);
        pkg.Write(lead);
        pkg.Write(call);
        // Stamped before sending, so RaisedRecently is already true while the request travels.
        Asked[table] = Time.time;
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), RaiseRpc, pkg);
    }

    private static void RPC_Refused(long sender, string text)
    {
        // The refusal text carries both languages, and Loc.Pick chooses the one to show locally.
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Loc.Pick(text));
        RaiseCup.Lowered(Player.m_localPlayer);
    }

    private static void RPC_Joined(long sender, ZDOID table)
    {
        Joined.Add(table);
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
            Loc.T("Вы подняли кубок!", "You raise your cup!"));
        RaiseCup.Raised(Player.m_localPlayer, ToastSecondsLeft(table));
    }

    // --- сервер → клиенты ---

    private static void RPC_Toast(long sender, ZPackage pkg)
    {
        ZDOID table = pkg.ReadZDOID();
        Vector3 pos = pkg.ReadVector3();
        float seconds = pkg.ReadSingle();
        string by = pkg.ReadString();

        // The server sends seconds left rather than a time, and the deadline is rebuilt from the
        // local clock. Clearing Joined makes a new toast on the same table need a fresh join.
        Toasts[table] = Time.time + seconds;
        Joined.Remove(table);
        FeastTable.JoinIfSeated(table);

        var me = Player.m_localPlayer;
        // Toast state above is updated for every receiver, but only nearby players get the banner
        // and the message.
        if (me == null || Vector3.Distance(me.transform.position, pos) > ToastNoticeRadius) return;

        SoundFx.Play("triumph");
        Banner.Show(Loc.T("ТОСТ!", "A TOAST!"), Loc.T("Поднимите кубки", "Raise your cups"),
            BannerStyle.Triumph, BannerSound.None);
        string key = Localization.instance.Localize("$KEY_AltPlace + $KEY_Use");
        me.Message(MessageHud.MessageType.TopLeft,
            Loc.T($"{by} поднимает кубок! Присоединяйтесь у стола за {seconds:0} с ({key}, нужна медовуха таверны)",
                  $"{by} raises a cup! Join at the table within {seconds:0} s ({key}, a tavern mead is needed)"));
    }

    private static void RPC_Feast(long sender, ZPackage pkg)
    {
        ZDOID table = pkg.ReadZDOID();
        float total = pkg.ReadSingle();
        float seconds = pkg.ReadSingle();
        int guests = pkg.ReadInt();
        int dishes = pkg.ReadInt();
        // Toast state is cleared before the player check, so the table closes even for a receiver
        // without a local player.
        Toasts.Remove(table);
        Joined.Remove(table);

        var player = Player.m_localPlayer;
        if (player == null) return;

        RaiseCup.Sipped(player);

        // Медовуха таверны уходит на тост.
        var inv = player.GetInventory();
        // Removes one tavern mead if the inventory has any. The feast still applies when none is
        // found.
        var mead = inv.GetAllItems().FirstOrDefault(Tavern.IsTavernMead);
        if (mead != null) inv.RemoveOneItem(mead);

        FeastEffects.ApplyFeast(total, seconds);
        int divine = Altar.Blessings.ToastForTheGod(0.5f);
        if (guests < 2) Keeper.ToastWithGuest(player.transform.position);
        // The minute count is rounded, so seconds = 1800 shows 30 and seconds = 90 shows 2.
        string text = guests < 2
            ? Loc.T($"Сигрун подняла кубок с вами, {dishes} блюд. На {Mathf.RoundToInt(seconds / 60f)} мин: {FeastEffects.FeastDescription(total)}.",
                    $"Sigrun raised a cup with you, {dishes} dishes. For {Mathf.RoundToInt(seconds / 60f)} min: {FeastEffects.FeastDescription(total)}.")
            : Loc.T($"{guests} за столом, {dishes} блюд. На {Mathf.RoundToInt(seconds / 60f)} мин: {FeastEffects.FeastDescription(total)}.",
                    $"{guests} at the table, {dishes} dishes. For {Mathf.RoundToInt(seconds / 60f)} min: {FeastEffects.FeastDescription(total)}.");
        // The shown code only checks whether ToastForTheGod returned a positive value, and adds
        // the extra line when it did.
        if (divine > 0)
            text += Loc.T(" Тост за бога: ваше благословение продлено.", " A toast to the gods: your blessing lasts longer.");
        SoundFx.Play("triumph");
        MessageHud.instance?.QueueUnlockMsg(StorageWindow.ItemIcon("CookedMeat"),
            Loc.T("Пир!", "A feast!"), text);
    }

    private static void RPC_State(long sender, ZPackage pkg)
    {
        bool active = pkg.ReadBool();
        float seconds = pkg.ReadSingle();
        int key = pkg.ReadInt();
        // Inactive state zeroes the deadline. Active state with zero seconds sets a deadline of
        // now, and the flag stays false.
        _celebrationUntil = active ? Time.time + seconds : 0f;
        _celebrationKey = key;
        Tavern.CelebrationActive = active && seconds > 0f;
    }

    private static void RPC_Celebrate(long sender, string reason)
    {
        var me = Player.m_localPlayer;
        if (me == null || MessageHud.instance == null) return;

        Banner.Show(Loc.T("ПРАЗДНИК В ТАВЕРНЕ", "A FEAST AT THE TAVERN"), Loc.Pick(reason),
            BannerStyle.Triumph, BannerSound.Fanfare);
        int minutes = PackConfig.CelebrationMinutes.Value;
        string where;
        // Searches with a very large radius for a level-3 counter, the same level that Tick
        // requires for the buff.
        var tavern = Tavern.CounterNear(me.transform.position, 100000f, 3);
        if (tavern != null)
        {
            // Only the horizontal x and z distance is shown, so height differences do not count.
            var d = tavern.transform.position - me.transform.position;
            where = Loc.T($"Ближайшая таверна — {Mathf.RoundToInt(new Vector2(d.x, d.z).magnitude)} м {Direction(d)}.",
                          $"The nearest tavern is {Mathf.RoundToInt(new Vector2(d.x, d.z).magnitude)} m {Direction(d)}.");
        }
        else
            where = Loc.T("Найдите таверну со стойкой 3-го уровня (очаг с вертелом).",
                          "Find a tavern whose counter is level 3 (with the spit hearth).");
        MessageHud.instance.QueueUnlockMsg(StorageWindow.ItemIcon("MeadTasty"),
            Loc.T("Праздник в таверне", "A feast at the tavern"),
            Loc.T($"{Loc.Pick(reason)}! {minutes} мин праздника. {where} У стойки — комфорт +3 и «Отдых».",
                  $"{Loc.Pick(reason)}! The celebration lasts {minutes} min. {where} By the counter: comfort +3 and Rested."));
    }

    // Фраза и её зачин приходят номерами (ToastPhrases).
    private static void RPC_Cheer(long sender, ZPackage pkg)
    {
        // The receiver reads these fields in the order Cheer writes them.
        long playerId = pkg.ReadLong();
        string name = pkg.ReadString();
        int intro = pkg.ReadInt();
        int lead = pkg.ReadInt();
        string call = pkg.ReadString();
        ToastPhrases.Show(playerId, name, ToastPhrases.Text(intro, lead, call));
    }

    /// <summary>
    /// Maps +z to north and +x to east, then rounds to the nearest of eight sectors. For d = (10,
    /// 0, 10), the angle is 45°, which gives sector 1, north-east. An angle of 350° gives 7.78,
    /// which rounds to 8, and 8 % 8 gives north.
    /// </summary>
    private static string Direction(Vector3 d) =>
        (Mathf.RoundToInt((Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg + 360f) % 360f / 45f) % 8) switch
        {
            0 => Loc.T("на север", "to the north"),
            1 => Loc.T("на северо-восток", "to the north-east"),
            2 => Loc.T("на восток", "to the east"),
            3 => Loc.T("на юго-восток", "to the south-east"),
            4 => Loc.T("на юг", "to the south"),
            5 => Loc.T("на юго-запад", "to the south-west"),
            6 => Loc.T("на запад", "to the west"),
            _ => Loc.T("на северо-запад", "to the north-west"),
        };

    // --- раз в две секунды на клиенте ---

    internal static void Tick()
    {
        // Флаг ставит StateRpc с сервера; здесь — запасной сброс по таймеру.
        if (Tavern.CelebrationActive && Time.time >= _celebrationUntil)
            Tavern.CelebrationActive = false;

        // Drops a toast once its deadline is more than CounterRadius (30) seconds in the past,
        // along with its join flag. ToList copies the keys first so the dictionary can be changed
        // inside the loop.
        foreach (var id in Toasts.Where(kv => kv.Value < Time.time - CounterRadius)
                                 .Select(kv => kv.Key).ToList())
        {
            Toasts.Remove(id);
            Joined.Remove(id);
        }

        var player = Player.m_localPlayer;
        // The buff goes only to a living local player while a celebration is active, tavern
        // features are enabled, and the current key has not been claimed yet.
        if (!Tavern.CelebrationActive || player == null || player.IsDead() ||
            _claimedKey == _celebrationKey || !Tavern.Enabled) return;
        if (Tavern.CounterNear(player.transform.position, BuffRadius, 3) == null) return;

        // The key is marked as claimed before the buff is applied, so the next two-second tick
        // cannot apply it again.
        _claimedKey = _celebrationKey;
        FeastEffects.ApplyCelebration(PackConfig.CelebrationBuffMinutes.Value * 60f);
        player.Message(MessageHud.MessageType.Center,
            Loc.T("Праздник! Комфорт +3, и вы отдохнули",
                  "Celebration! Comfort +3, and you feel rested"));
    }

    // --- сервер ---

    private static void RPC_Raise(long sender, ZPackage pkg)
    {
        ZDOID table = pkg.ReadZDOID();
        Vector3 pos = pkg.ReadVector3();
        int counterLevel = pkg.ReadInt();
        long who = pkg.ReadLong();
        string name = pkg.ReadString();
        // Tuple elements are evaluated left to right, so the three reads follow the order Raise
        // wrote them.
        var phrase = (intro: pkg.ReadInt(), lead: pkg.ReadInt(), call: pkg.ReadString());
        TavernServer.Instance?.OnRaise(sender, table, pos, counterLevel, who, name, phrase);
    }

    // --- к вызывающему модулю (сервер) ---

    internal static void Refuse(long peer, string both)
    {
        // Sent only to the requesting peer. The string is expected to hold both languages for
        // Loc.Pick.
        ZRoutedRpc.instance?.InvokeRoutedRPC(peer, RefusedRpc, both);
    }

    internal static void Accepted(long peer, ZDOID table)
    {
        ZRoutedRpc.instance?.InvokeRoutedRPC(peer, JoinedRpc, table);
    }

    internal static void ToastOpened(ZDOID table, Vector3 position, float seconds, string initiator)
    {
        var pkg = new ZPackage();
        pkg.Write(table);
        pkg.Write(position);
        pkg.Write(seconds);
        pkg.Write(initiator ?? "");
        // Broadcast to everybody, so each client records the toast deadline whatever its distance.
        ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, ToastRpc, pkg);
    }

    internal static void Cheer(long peer, long playerId, string name, (int, int, string) phrase)
    {
        var pkg = new ZPackage();
        pkg.Write(playerId);
        pkg.Write(name ?? "");
        pkg.Write(phrase.Item1);
        pkg.Write(phrase.Item2);
        pkg.Write(phrase.Item3 ?? "");
        ZRoutedRpc.instance?.InvokeRoutedRPC(peer, CheerRpc, pkg);
    }

    internal static void Feast(long peer, ZDOID table, float power, float seconds, int guests, int dishes)
    {
        var pkg = new ZPackage();
        pkg.Write(table);
        // RPC_Feast reads this value as the total it passes to FeastEffects.
        pkg.Write(power);
        pkg.Write(seconds);
        pkg.Write(guests);
        pkg.Write(dishes);
        ZRoutedRpc.instance?.InvokeRoutedRPC(peer, FeastRpc, pkg);
    }

    /// <summary>
    /// Sent to one peer. The key lets the client tell a new celebration from one it already
    /// claimed.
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
        // Broadcast to every client. The reason text is picked per language on receipt.
        ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, CelebrateRpc, reasonBoth);
    }
}

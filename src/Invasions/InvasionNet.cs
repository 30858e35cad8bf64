/*
 * Carries invasion traffic between the host and the peers over routed RPCs. The host broadcasts
 * each state change to everybody. It also asks one peer to spawn a warband, and that peer answers
 * with the spawned object ids. Whoever owns a tagged invader when it dies reports the damage
 * dealers back to the host. Each peer keeps a small static state: the last announced key and
 * phase, two minimap pins and a client view. Register resets that state for a new session, and a
 * Minimap.Update postfix clears it once broadcasts have gone stale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ValdeTra.Contracts;
using ValdeTra.Legends;
using ValdeTra.UI;
using TMPro;
using UnityEngine;

namespace ValdeTra.Invasions;

/// <summary>
/// Invasion traffic over routed RPCs: one broadcast when the situation changes, one spawn
/// request to a peer and its answer, and one report when an invader dies. The minimap pins
/// and the announcements are rebuilt on every peer from the broadcast.
/// </summary>
[HarmonyPatch]
internal static class InvasionNet
{
    /// <summary>
    /// RPC names must match on every peer; the state and spawn handlers are registered everywhere,
    /// the other two only on the server.
    /// </summary>
    private const string StateRpc = "LC_InvasionState";
    private const string SpawnRpc = "LC_InvasionSpawn";
    private const string SpawnedRpc = "LC_InvasionSpawned";
    private const string KillRpc = "LC_InvasionKill";

    /// Invasion key in the ZDO of every spawned invader; the leader also carries ZdoLeader.
    internal const string ZdoInvader = "LC_Invader";
    /// <summary>
    /// Set to true on the captain and on a legend so the host can tell leaders from rank-and-file
    /// spawns.
    /// </summary>
    internal const string ZdoLeader = "LC_InvaderLeader";

    /// Client side of the broadcast.
    internal sealed class ClientView
    {
        /// <summary>
        /// Filled only from the latest broadcast; SeenAt is local Time.time, used for the staleness
        /// check.
        /// </summary>
        public string Key = default!;
        public string Name = default!;
        public InvasionPhase Phase;
        public Vector3 Position;
        public Vector3 Base;
        public int Remaining;
        public int Total;
        public float SeenAt;
    }

    /// <summary>
    /// Returns the view only while it is fresh: a view seen at 100 s is served until 114.99 s and
    /// is null from 115 s on.
    /// </summary>
    internal static ClientView? Client => _client != null && Time.time - _client.SeenAt < ClientStaleSeconds
        ? _client
        : null;

    private const float ClientStaleSeconds = 15f;
    /// <summary>
    /// Each spawn lands up to this far from the requested point on x and on z, so within a 24 by 24
    /// square.
    /// </summary>
    private const float SpawnSpread = 12f;
    private const float PinSize = 160f;

    /// <summary>
    /// The last key and phase actually announced; a broadcast repeating both is not announced
    /// again.
    /// </summary>
    private static string? _key;
    private static InvasionPhase _phase;
    private static Minimap.PinData? _pin;
    private static Minimap.PinData? _basePin;
    /// <summary>
    /// The raw view; ExpireStale uses it to tell whether anything is left to clear, while outside
    /// code reads the filtered Client.
    /// </summary>
    private static ClientView? _client;

    internal static void Register()
    {
        var routed = ZRoutedRpc.instance;
        routed.Register<ZPackage>(StateRpc, RPC_State);
        routed.Register<ZPackage>(SpawnRpc, RPC_Spawn);
        // Spawn replies and kill reports are only ever sent to the server peer, so only the server
        // listens for them.
        if (ZNet.instance.IsServer())
        {
            routed.Register<ZPackage>(SpawnedRpc, RPC_Spawned);
            routed.Register<ZPackage>(KillRpc, RPC_Kill);
        }

        // A pin left over from the end of a fight must not outlive the module's state.
        try
        {
            RemovePin();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Invasions: stale pin not removed: {e.Message}");
        }

        // Static fields live on between world sessions, so each registration starts clean even if
        // the pin removal above failed.
        _pin = null;
        _basePin = null;
        _key = null;
        _phase = InvasionPhase.Idle;
        _client = null;
    }

    /// Send the situation to every peer.
    internal static void Broadcast(string key, int tier, InvasionPhase phase, Vector3 position,
        float eta, int remaining, int total, string? legendId, Vector3 basePos)
    {
        // The write order here is the read order in RPC_State; a field added on one side must be
        // added on the other in the same place.
        var pkg = new ZPackage();
        pkg.Write(key);
        pkg.Write(tier);
        pkg.Write((int)phase);
        pkg.Write(position);
        pkg.Write(eta);
        pkg.Write(remaining);
        pkg.Write(total);
        // No legend is sent as an empty string; the receiving side passes it to LegendCatalog.Get
        // and shows no legend line.
        pkg.Write(legendId ?? "");
        pkg.Write(basePos);
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, StateRpc, pkg);
    }

    /// Host asks a peer to spawn the warband; the reply names the spawns.
    internal static void RequestSpawn(long peer, string key, int request, int tier,
        Vector3 where, Vector3 basePos, float size, string? legendId)
    {
        // Same rule as Broadcast: the order must mirror RPC_Spawn. The request number travels to
        // the peer and back unchanged in the reply.
        var pkg = new ZPackage();
        pkg.Write(key);
        pkg.Write(request);
        pkg.Write(tier);
        pkg.Write(where);
        pkg.Write(basePos);
        pkg.Write(size);
        pkg.Write(legendId ?? "");
        ZRoutedRpc.instance.InvokeRoutedRPC(peer, SpawnRpc, pkg);
    }

    private static void RPC_State(long sender, ZPackage pkg)
    {
        var key = pkg.ReadString();
        var tier = pkg.ReadInt();
        var phase = (InvasionPhase)pkg.ReadInt();
        var position = pkg.ReadVector3();
        var eta = pkg.ReadSingle();
        var remaining = pkg.ReadInt();
        var total = pkg.ReadInt();
        var legendId = pkg.ReadString();
        var basePos = pkg.ReadVector3();

        // The name is not sent; each peer looks it up in its own catalog by tier.
        var name = InvasionCatalog.ForTier(tier)?.LocalName ?? Loc.T("Отряд", "Warband");
        // Repelled and Left are the two end phases: they drop the client view, the pins and the
        // announced key.
        var gone = phase is InvasionPhase.Repelled or InvasionPhase.Left;
        _client = gone
            ? null
            : new ClientView
            {
                Key = key, Name = name, Phase = phase, Position = position, Base = basePos,
                Remaining = remaining, Total = total, SeenAt = Time.time,
            };

        // Every phase change is announced once, on the local player.
        if (key != _key || phase != _phase)
        {
            // Nothing is recorded without a local player, so the same phase is announced by the
            // next broadcast after the player exists.
            if (Player.m_localPlayer != null)
            {
                _key = key;
                _phase = phase;
                Announce(phase, name, eta, total, LegendCatalog.Get(legendId)?.LocalName);
                Banner(phase, name);
                // Only the march and the arrival at the base get a sound; the horn is used for the
                // march and the alarm for the base.
                if (phase is InvasionPhase.Marching or InvasionPhase.AtBase)
                {
                    Horn(phase == InvasionPhase.Marching);
                }
            }
        }

        // Pins are also dropped when there is no minimap. They are then re-added by the first
        // broadcast after the minimap appears.
        if (gone || Minimap.instance == null)
        {
            RemovePin();
        }
        else
        {
            var fighting = phase == InvasionPhase.Fighting;
            // The ETA label rounds up to whole minutes: an eta of 90 s reads "at the base in 2
            // min".
            var label = fighting
                ? Loc.T($"{name}: бой, осталось {remaining}", $"{name}: fighting, {remaining} left")
                : Loc.T($"{name} ({total}), у базы через {Minutes(eta)}", $"{name} ({total}), at the base in {Minutes(eta)}");
            if (_pin == null)
            {
                // The pin is created once per invasion and then moved in place; the world size
                // makes it mark an area, not a point.
                _pin = Minimap.instance.AddPin(position, Minimap.PinType.EventArea, label, false, false);
                if (_pin != null)
                {
                    _pin.m_worldSize = PinSize;
                }
            }
            else
            {
                MovePin(_pin, position, label);
            }

            var target = Loc.T($"Цель: {name}", $"Target of {name}");
            // While fighting, the base pin is removed. It is added again if a later non-fighting
            // broadcast arrives.
            if (fighting)
            {
                if (_basePin != null)
                {
                    Minimap.instance.RemovePin(_basePin);
                }

                _basePin = null;
            }
            else if (_basePin == null)
            {
                _basePin = Minimap.instance.AddPin(basePos, Minimap.PinType.Icon3, target, false, false);
            }
            else
            {
                MovePin(_basePin, basePos, target);
            }
        }

        // Clearing the key makes the next invasion announce its first phase even if its key and
        // phase happen to match the last ones.
        if (gone) // Repelled or Left ends the cycle.
        {
            _key = null;
        }
    }

    // Moves a pin in place and touches its label only when the text has changed.
    private static void MovePin(Minimap.PinData pin, Vector3 position, string label)
    {
        // The visible text component is written as well, so a renamed pin shows its new label
        // without being removed and added again.
        pin.m_pos = position;
        if (pin.m_name == label)
        {
            return;
        }

        pin.m_name = label;
        var text = pin.m_NamePinData?.PinNameText;
        if (text != null)
        {
            text.text = label;
        }
    }

    // Drops the pins and the client view once no broadcast has arrived for a while.
    [HarmonyPatch(typeof(Minimap), "Update"), HarmonyPostfix]
    private static void ExpireStale()
    {
        // Runs every minimap frame; it returns early when there is nothing to clear or the last
        // broadcast is still fresh.
        if ((_pin == null && _basePin == null && _client == null) || Client != null)
        {
            return;
        }

        RemovePin();
        _client = null;
        _key = null;
    }

    private static void Announce(InvasionPhase phase, string name, float eta, int total, string? legend)
    {
        var icon = ContractIcons.Board();
        string title;
        string text;
        switch (phase)
        {
            case InvasionPhase.Announced:
                title = Loc.T("Вторжение!", "Invasion!");
                var legendTail = legend == null
                    ? ""
                    : Loc.T($" С ними идёт легенда — {legend}.", $" A legend marches with them — {legend}.");
                text = Loc.T(
                    $"{name} ({total}) выступит на базу — у стен через {Minutes(eta)}.{legendTail} Отряд отмечен на карте.",
                    $"{name} ({total}) will march on the base — at the walls in {Minutes(eta)}.{legendTail} The warband is marked on the map.");
                break;
            case InvasionPhase.Marching:
                title = Loc.T("Отряд выступил", "The warband has set off");
                text = Loc.T($"{name} идёт к базе, будет через {Minutes(eta)}. Перехватите его в поле или готовьте оборону.",
                    $"{name} marches on the base, there in {Minutes(eta)}. Intercept it in the field or prepare the defence.");
                break;
            case InvasionPhase.Halfway:
                title = Loc.T("Отряд на полпути", "The warband is halfway");
                text = Loc.T($"{name} будет у базы через {Minutes(eta)}.", $"{name} reaches the base in {Minutes(eta)}.");
                break;
            case InvasionPhase.AtBase:
                title = Loc.T("Враг у стен!", "The enemy is at the walls!");
                text = Loc.T($"{name} стоит у базы и ждёт защитников.", $"{name} stands at the base, waiting for its defenders.");
                break;
            case InvasionPhase.Fighting:
                title = Loc.T("Бой!", "Battle!");
                text = Loc.T($"{name} вступил в бой.", $"{name} has engaged.");
                break;
            case InvasionPhase.Repelled:
                title = Loc.T("Вторжение отбито", "Invasion repelled");
                text = Loc.T($"{name} разбит. Награда ждёт у доски контрактов.", $"{name} is defeated. Rewards are waiting at the contract board.");
                break;
            default:
                title = Loc.T("Отряд ушёл", "The warband has left");
                text = Loc.T($"{name} ушёл, так и не дождавшись боя.", $"{name} has left without a fight.");
                break;
        }

        // Without a message HUD the announcement is skipped; the banner and sound are separate
        // calls.
        MessageHud.instance?.QueueUnlockMsg(icon, title, text);
    }

    // A banner only for the moments that matter; the rest stay as the message above.
    private static void Banner(InvasionPhase phase, string name)
    {
        // Announced, AtBase, Repelled and Left get a banner; Marching, Halfway and Fighting only
        // get the queued message.
        switch (phase)
        {
            case InvasionPhase.Announced:
                UI.Banner.Show(Loc.T("ВТОРЖЕНИЕ", "INVASION"), name, BannerStyle.Threat, BannerSound.Alarm);
                break;
            case InvasionPhase.AtBase:
                UI.Banner.Show(Loc.T("ВРАГ У СТЕН", "THE ENEMY IS AT THE WALLS"), name, BannerStyle.Threat, BannerSound.None);
                break;
            case InvasionPhase.Repelled:
                UI.Banner.Show(Loc.T("ВТОРЖЕНИЕ ОТБИТО", "INVASION REPELLED"), name, BannerStyle.Triumph, BannerSound.Fanfare);
                break;
            case InvasionPhase.Left:
                UI.Banner.Show(Loc.T("ОТРЯД УШЁЛ", "THE WARBAND HAS LEFT"),
                    Loc.T($"{name} — набег не отбит", $"{name} — the invasion was not repelled"),
                    BannerStyle.Threat, BannerSound.None);
                break;
        }
    }

    private static string Minutes(float seconds)
    {
        // Rounds up with a floor of one: 61 s gives 2 min, while 0 s or a negative eta gives 1
        // min.
        var m = Mathf.Max(1, Mathf.CeilToInt(seconds / 60f));

        return Loc.T($"{m} мин", $"{m} min");
    }

    private static void RemovePin()
    {
        // The references are cleared even when no minimap exists, so no stale pin is reused later.
        if (Minimap.instance != null)
        {
            if (_pin != null)
            {
                Minimap.instance.RemovePin(_pin);
            }

            if (_basePin != null)
            {
                Minimap.instance.RemovePin(_basePin);
            }
        }

        _pin = null;
        _basePin = null;
    }

    private static void Horn(bool marching)
    {
        if (Player.m_localPlayer != null)
        {
            SoundFx.Play(marching ? "march" : "alarm");
        }
    }

    /// Peer side: spawn the warband, its leader and its legend, then report the spawns back
    /// so the host can watch them without owning them.
    private static void RPC_Spawn(long sender, ZPackage pkg)
    {
        // Only the server peer may order a spawn; requests from anyone else are ignored without a
        // reply.
        if (sender != ZRoutedRpc.instance.GetServerPeerID())
        {
            return;
        }

        var key = pkg.ReadString();
        var request = pkg.ReadInt();
        var tier = pkg.ReadInt();
        var near = pkg.ReadVector3();
        var basePos = pkg.ReadVector3();
        var size = pkg.ReadSingle();
        var legendId = pkg.ReadString();

        var warband = InvasionCatalog.ForTier(tier);
        var spawns = new List<ZDOID>();
        if (warband != null && ZNetScene.instance != null)
        {
            foreach (var unit in warband.Units)
            {
                // An empty Count gives 0 to 0, and a single value [3] gives 3 to 3, because high
                // is never below low. The integer Range excludes its top, hence high + 1.
                var low = unit.Count.ElementAtOrDefault(0);
                var high = Mathf.Max(low, unit.Count.ElementAtOrDefault(1));
                // The roll is scaled by size and rounded: a roll of 3 with size 2 spawns 6, and
                // size 0 spawns none.
                var amount = Mathf.RoundToInt(UnityEngine.Random.Range(low, high + 1) * size);
                for (var i = 0; i < amount; i++)
                {
                    var pawn = SpawnOne(unit.Prefab, near, basePos, key, RollStars(PackConfig.InvasionMinStars.Value, 3));
                    if (pawn != null)
                    {
                        spawns.Add(pawn.m_nview.GetZDO().m_uid);
                    }
                }
            }

            if (warband.Leader != null)
            {
                // The leader's own stars are raised to at least the configured minimum plus two,
                // then extra stars may still be rolled on top.
                var stars = Mathf.Max(warband.Leader.Stars, PackConfig.InvasionMinStars.Value + 2);
                var pawn = SpawnOne(warband.Leader.Prefab, near, basePos, key, RollStars(stars, 4));
                if (pawn != null)
                {
                    pawn.m_nview.GetZDO().Set(ZdoLeader, true);
                    spawns.Add(pawn.m_nview.GetZDO().m_uid);
                }
            }

            var legend = LegendCatalog.Get(legendId);
            if (legend != null)
            {
                // The legend gets no random extra stars; its level is the larger of its own and
                // the minimum plus two, then capped.
                var stars = PovStars.Cap(Mathf.Max(legend.Stars, PackConfig.InvasionMinStars.Value + 2), 4);
                var pawn = LegendSpawner.SpawnAt(legend, Ground(near), key, stars);
                if (pawn != null)
                {
                    MakeInvader(pawn, basePos, key);
                    pawn.m_nview.GetZDO().Set(ZdoLeader, true);
                    spawns.Add(pawn.m_nview.GetZDO().m_uid);
                }
            }
        }

        // The reply is sent even when nothing spawned, with a count of zero, so the host always
        // hears back for this request.
        var reply = new ZPackage();
        reply.Write(key);
        reply.Write(request);
        reply.Write(spawns.Count);
        foreach (var z in spawns)
        {
            reply.Write(z);
        }

        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), SpawnedRpc, reply);
    }

    private static int RollStars(int min, int vanillaMax)
    {
        // Starts at the minimum, or at 0 if that is negative, and adds one star per successful
        // roll: min 1 with a 0.25 chance usually stays 1 or 2. The 50 bound ends the loop even
        // when the chance is 1 or more.
        var stars = Mathf.Max(0, min);
        var extra = PackConfig.InvasionExtraStarChance.Value;
        while (stars < 50 && UnityEngine.Random.value < extra)
        {
            stars++;
        }

        return PovStars.Cap(stars, vanillaMax);
    }

    private static Character? SpawnOne(string prefabName, Vector3 around, Vector3 basePos, string key, int stars)
    {
        var prefab = ZNetScene.instance.GetPrefab(prefabName);
        if (prefab == null)
        {
            return null;
        }

        var ground = Ground(around);
        // Each spawn faces a random direction around the vertical axis.
        var pawn = UnityEngine.Object.Instantiate(prefab, ground, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)).GetComponent<Character>();
        if (pawn == null || pawn.m_nview == null || !pawn.m_nview.IsValid())
        {
            return null;
        }

        PovStars.Apply(pawn, stars);
        MakeInvader(pawn, basePos, key);

        return pawn;
    }

    private static Vector3 Ground(Vector3 around)
    {
        var spot = around + new Vector3(UnityEngine.Random.Range(-SpawnSpread, SpawnSpread), 0f, UnityEngine.Random.Range(-SpawnSpread, SpawnSpread));
        // When no ground height is found, the point keeps the height it was given.
        if (ZoneSystem.instance.GetGroundHeight(spot, out var height))
        {
            spot.y = height + 0.5f;
        }

        return spot;
    }

    // Tags the monster as an invader and sends it against the base: it patrols on the base's
    // coordinates, attacks buildings, hunts players and does not despawn by day.
    private static void MakeInvader(Character pawn, Vector3 basePos, string key)
    {
        // The tag is written before the AI check, so a character without MonsterAI is still
        // reported on death.
        pawn.m_nview.GetZDO().Set(ZdoInvader, key);
        if (pawn.GetComponent<MonsterAI>() is not { } ai)
        {
            return;
        }

        // With these settings the invader damages player-built objects, stays by day, patrols
        // around the base and hunts players.
        ai.m_attackPlayerObjects = true;
        ai.SetDespawnInDay(false);
        ai.SetPatrolPoint(basePos);
        ai.SetHuntPlayer(true);
    }

    /// Host side: hand the reported spawns to the invasion server.
    private static void RPC_Spawned(long sender, ZPackage pkg)
    {
        // Reads in the order RPC_Spawn wrote: key, request, count, then that many ids.
        var key = pkg.ReadString();
        var request = pkg.ReadInt();
        var count = pkg.ReadInt();
        var spawns = new List<ZDOID>(count);
        for (var i = 0; i < count; i++)
        {
            spawns.Add(pkg.ReadZDOID());
        }

        // If no invasion server exists here, the report is dropped.
        InvasionServer.Instance?.OnSpawned(key, request, spawns);
    }

    /// Host side: credit the players who damaged a dead invader.
    private static void RPC_Kill(long sender, ZPackage pkg)
    {
        var key = pkg.ReadString();
        var count = pkg.ReadInt();
        var players = new List<(long Id, string Name)>(count);
        for (var i = 0; i < count; i++)
        {
            players.Add((pkg.ReadLong(), pkg.ReadString()));
        }

        InvasionServer.Instance?.OnKill(key, players);
    }

    /// The owner of a dead invader reports the death to the host.
    [HarmonyPatch(typeof(Character), "OnDeath"), HarmonyPrefix]
    private static void OnInvaderDeath(Character __instance)
    {
        // An exception here is logged and swallowed so the character's death still runs.
        try
        {
            InvaderDied(__instance);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Invasions: death handling failed: {e}");
        }
    }

    private static void InvaderDied(Character __instance)
    {
        // Only the current owner reports, so a death seen by several peers reaches the host once;
        // players are never counted.
        if (__instance is Player
            || __instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner())
        {
            return;
        }

        // Characters without the tag read as empty and are ignored.
        var key = __instance.m_nview.GetZDO().GetString(ZdoInvader, "");
        if (string.IsNullOrEmpty(key))
        {
            return;
        }

        var own = LegendSpawner.PlayerNames();
        var extra = new Dictionary<long, string>();
        // Only attackers with positive damage are credited. The extra map collects names for ids
        // that the local player list lacks.
        var combatants = ContractTracking.DamageBy(__instance, extra).Where(kv => kv.Value > 0f).ToList();
        var report = new ZPackage();
        report.Write(key);
        report.Write(combatants.Count);
        foreach (var kv in combatants)
        {
            report.Write(kv.Key);
            // Each credited attacker is sent as an id and a display name pair, matching the pairs
            // RPC_Kill reads.
            report.Write(LegendSpawner.NameOf(kv.Key, own, extra));
        }

        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), KillRpc, report);
    }
}

/*
 * Runs on the client as a single persistent object whose Update each frame turns the local
 * player's activity into contract events for ContractNet. It greets the server once per character
 * per connection and reports distance sailed while steering a ship in 100-metre batches. Every 3
 * seconds it reports each nearby location once. Sailing and location state is reset whenever the
 * local character or the world uid changes, so reports never carry over between characters or
 * worlds.
 */
using HarmonyLib;
using UnityEngine;

namespace ValdeTra.Contracts
{
    // Клиентский трекер игрока: приветствие серверу, пройденное на корабле расстояние
    // и найденные локации отправляются как события.
    [HarmonyPatch]
    internal sealed class ContractClientTracker : MonoBehaviour
    {
        private const float ExploreCheckSeconds = 3f;

        // Сколько метров проплыть, прежде чем отправить событие плавания.
        private const float SailReportMeters = 100f;

        /// <summary>
        /// The single tracker. Ensure creates it once on a GameObject that survives scene loads and
        /// is never rebuilt while it exists.
        /// </summary>
        private static ContractClientTracker _instance;

        internal static void Ensure()
        {
            if (_instance != null) return;
            var go = new GameObject("ValdeTra_ContractTracker");
            Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<ContractClientTracker>();
        }

        private float _nextExploreCheck;

        // Последняя позиция корабля и накопленное, ещё не отправленное расстояние.
        private Vector3? _lastShipPos;
        private float _sailed;

        // Для какого персонажа уже отправлено приветствие.
        private Player _greetedAs;

        // Персонаж и мир, для которых собраны текущие сведения.
        private Player _seenPlayer;
        private long _seenWorld;

        // Локации, о которых уже сообщено — по одному событию на каждую, пока не сменится персонаж или мир.
        private readonly System.Collections.Generic.HashSet<string> _reportedLocations = new System.Collections.Generic.HashSet<string>();

        /// <summary>
        /// Event tracking needs both config switches, a routed RPC channel and a local player;
        /// greeting has its own, looser check in Update.
        /// </summary>
        private static bool Tracking =>
            PackConfig.Enabled.Value && PackConfig.ContractsEnabled.Value
            && ZRoutedRpc.instance != null && Player.m_localPlayer != null;

        private void Update()
        {
            // Runs every frame before any checks, even when tracking is off.
            ContractNet.GiveOwed();

            var player = Player.m_localPlayer;
            var world = ZNet.World != null ? ZNet.World.m_uid : 0L;
            // A change of character or world clears reported locations and drops unsent sail
            // distance.
            if (player != _seenPlayer || world != _seenWorld)
            {
                _seenPlayer = player;
                _seenWorld = world;
                _reportedLocations.Clear();
                _lastShipPos = null;
                _sailed = 0f;
            }

            // The hello is sent once per character while connected, for contracts and legends
            // separately. Losing the connection or the player clears _greetedAs, so reconnecting
            // greets again.
            var connected = PackConfig.Enabled.Value && ZRoutedRpc.instance != null && player != null;
            if (connected && _greetedAs != player)
            {
                _greetedAs = player;
                if (PackConfig.ContractsEnabled.Value)
                    ContractNet.SendAction(BoardAction.Hello, 0, "");
                if (PackConfig.LegendsEnabled.Value)
                    ValdeTra.Legends.LegendNet.SendHello();
            }
            if (!connected)
                _greetedAs = null;

            if (!Tracking)
            {
                // Dropping the last position means sailing starts fresh when tracking resumes,
                // instead of counting the gap as distance.
                _lastShipPos = null;
                return;
            }

            ContractNotices.FlushProgress();
            TrackSailing();
            if (Time.time >= _nextExploreCheck)
            {
                _nextExploreCheck = Time.time + ExploreCheckSeconds;
                TrackExploring();
            }
        }

        private void TrackSailing()
        {
            var player = Player.m_localPlayer;
            var ship = Ship.GetLocalShip();
            // Distance counts only while the local player steers this ship with a valid network
            // view; a passenger or a ship without a view resets the baseline.
            if (ship == null || ship.m_nview == null || !ship.m_nview.IsValid() || player.GetControlledShip() != ship)
            {
                _lastShipPos = null;
                return;
            }

            var pos = ship.transform.position;
            if (_lastShipPos.HasValue)
            {
                var delta = pos - _lastShipPos.Value;
                // Only horizontal movement counts, so waves and bobbing add nothing.
                delta.y = 0f;
                // Скачки (телепорт, смена сцены) не считаются.
                if (delta.magnitude < 50f)
                    _sailed += delta.magnitude;
            }
            _lastShipPos = pos;

            if (_sailed >= SailReportMeters)
            {
                // Whole metres are sent and the fraction is kept: 100.7 accumulated sends 100 and
                // leaves 0.7 for the next report.
                var meters = Mathf.FloorToInt(_sailed);
                _sailed -= meters;
                ContractNet.SendEvent(new GameEvent
                {
                    Kind = GameEventKind.Sail,
                    PlayerId = player.GetPlayerID(),
                    PlayerName = player.GetPlayerName(),
                    Amount = meters,
                    Position = pos,
                });
            }
        }

        private void TrackExploring()
        {
            var player = Player.m_localPlayer;
            var playerPos = player.transform.position;
            foreach (var location in Location.s_allLocations)
            {
                if (location == null) continue;
                // Locations with a small or zero exterior radius still trigger within 10 metres.
                var radius = Mathf.Max(10f, location.m_exteriorRadius);
                if (Vector3.Distance(location.transform.position, playerPos) > radius) continue;

                var prefab = Utils.GetPrefabName(location.gameObject);
                var pos = location.transform.position;
                // The key combines the prefab name with rounded x and z, so two instances of the
                // same location prefab count as separate finds.
                var key = $"{prefab}@{Mathf.RoundToInt(pos.x)},{Mathf.RoundToInt(pos.z)}";
                // HashSet.Add returns false for a key already seen, which limits each location to
                // one event until the reset in Update.
                if (_reportedLocations.Add(key))
                {
                    ContractNet.SendEvent(new GameEvent
                    {
                        Kind = GameEventKind.Explore,
                        PlayerId = player.GetPlayerID(),
                        PlayerName = player.GetPlayerName(),
                        Prefab = prefab,
                        Position = pos,
                        Key = key,
                    });
                }
            }
        }
    }

    /// <summary>
    /// One reward entry: an item prefab name and how many of it.
    /// </summary>
    internal sealed class RewardStack
    {
        public string Prefab;

        public int Amount;
    }

    // Активный контракт игрока.
    internal sealed class Contract
    {
        public string TargetId;

        public string Kind;

        // Prefab names of whatever the target asks to be interacted with: creatures
        // to slay, items to craft, pieces to build, locations to find.
        public System.Collections.Generic.List<string> Targets;

        public int Tier;

        /// <summary>
        /// Whether the contract is personal or group, matching a catalog target's scope.
        /// </summary>
        public ContractScope Scope;

        public int Amount;

        public string Title;

        public string ModifierId;
        public string ChainId;
        public int ChainStep;
        public float Points;
        public int Coins;

        public string Runestone;

        public System.Collections.Generic.List<RewardStack> Materials =
            new System.Collections.Generic.List<RewardStack>();

        /// <summary>
        /// Free-form text recording where the contract came from; nothing in this code reads it.
        /// </summary>
        public string Source;
    }
}

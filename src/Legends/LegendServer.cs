/*
 * Runs on the server and decides when a legend appears, near whom, and what happens when it dies
 * or its time runs out. Update rolls a chance at set intervals and calls TrySpawn, which picks a
 * ready player whose biome has an allowed legend and sends that client SpawnRpc with a fresh
 * pending key. The client's answer arrives through OnSpawned, which turns the pending key into the
 * single active legend, saves it and announces it. OnKilled and SendAway end it, either paying the
 * damagers or removing the legend and its minions from the world. Only one legend is active or
 * pending at a time, and the active one is saved to disk so it survives a restart.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using ValdeTra.Caravan;
using ValdeTra.Contracts;
using ValdeTra.Tavern;
using UnityEngine;
using Random = System.Random;

namespace ValdeTra.Legends
{
    /// <summary>
    /// Редкие мировые события поверх карт дня: в мире может бродить одна легенда.
    /// К кому она придёт, сервер выбирает случайно по биому игрока.
    /// Убьют — награда и праздник в таверне.
    /// </summary>
    internal sealed class LegendServer : MonoBehaviour
    {
        internal static LegendServer Instance { get; private set; }

        /// <summary>
        /// Replaces any earlier instance so only one runs. The save file name joins the world name,
        /// stripped of characters not allowed in file names, with the world UID, so two worlds with
        /// the same name keep separate files. The first roll waits 60 seconds after start.
        /// </summary>
        internal static void Start(ZNet znet)
        {
            if (Instance != null) Destroy(Instance.gameObject);
            GameObject go = new("ValdeTra_LegendServer");
            Instance = go.AddComponent<LegendServer>();
            string fileName = string.Concat(znet.GetWorldName().Split(Path.GetInvalidFileNameChars()));
            Instance._savePath = Path.Combine(Paths.ConfigPath, "ValdeTra", "boards",
                $"legends_{fileName}_{znet.GetWorldUID()}.bin");
            Instance.Load();
            Instance._nextCheck = Time.time + FirstCheckDelaySeconds;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// _active is the legend in the world. _pendingKey is the key of a spawn request still
        /// awaiting its client's report, and Update drops it after 30 seconds.
        /// </summary>
        private LegendServer.Active _active;
        private string _pendingKey;
        private float _pendingSince;
        /// <summary>
        /// Time.time of the next chance roll.
        /// </summary>
        private float _nextCheck;
        private readonly Random _random = new();
        private string _savePath;
        private const float LateRetrySeconds = 5f;
        private const float FirstCheckDelaySeconds = 60f;
        // Появилась, когда сервер уже перестал ждать ответа на спавн: убираем её вместе с охраной.
        private IEnumerator RemoveLate(LegendDef legend, string key, ZDOID id)
        {
            // Trace: the first full scan runs at once. After that, only the legend's own ZDO is
            // checked every 5 seconds until 15 seconds have passed, when the second scan runs, and
            // likewise until 60 seconds for the third, after which the loop ends. It also ends if
            // the ZDO manager goes away.
            float since = Time.time;
            int scan = 0;
            // Через 0, 15 и 60 секунд после спавна: второй проход добирает породившуюся ею самой
            // охрану — её искать нельзя было до того, как породит.
            while (scan < LateScansAt.Length && ZDOMan.instance != null)
            {
                if (Time.time - since >= LateScansAt[scan])
                {
                    scan++;
                    yield return StartCoroutine(RemoveAll(legend, key, id));
                }
                else
                {
                    DestroyIfKeyed(ZDOMan.instance.GetZDO(id), key);
                    yield return new WaitForSeconds(LateRetrySeconds);
                }
            }
        }

        // Убирает саму легенду и всех, кто помечен её ключом, по её префабу и префабам охраны.
        private static IEnumerator RemoveAll(LegendDef legend, string key, ZDOID id)
        {
            // The legend's own ZDO goes first, so it is removed even when the catalog no longer
            // knows the id and the prefab scan is skipped.
            if (ZDOMan.instance == null) yield break;
            DestroyIfKeyed(ZDOMan.instance.GetZDO(id), key);
            if (legend == null) yield break;

            List<string> prefabs = new() { legend.Prefab };
            prefabs.AddRange(legend.Minions);
            List<ZDO> zdos = new();
            // Empty and repeated prefab names are skipped, so each prefab is scanned once.
            foreach (string prefab in prefabs.Where(p => !string.IsNullOrEmpty(p)).Distinct().ToList())
            {
                zdos.Clear();
                int index = 0;
                // The iterative lookup fills the list over several frames and returns true when
                // done; yielding between calls spreads the scan. Only ZDOs carrying this spawn's
                // key are destroyed, so ordinary creatures of the same prefab stay.
                while (ZDOMan.instance != null && !ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, zdos, ref index))
                    yield return null;
                if (ZDOMan.instance == null) yield break;
                foreach (ZDO zdo in zdos)
                    DestroyIfKeyed(zdo, key);
            }
        }

        private static void DestroyIfKeyed(ZDO zdo, string key)
        {
            // Skips anything missing, invalid or carrying another key.
            if (zdo == null || !zdo.IsValid() || zdo.GetString(LegendNet.ZdoKey) != key) return;
            try
            {
                // Takes ownership for this session before destroying. A failure is logged and not
                // rethrown, so one bad ZDO does not stop the coroutine's other removals.
                zdo.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(zdo);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Legends: could not remove {key}: {e.Message}"); }
        }

        /// <summary>
        /// Day 0 when the environment manager is absent.
        /// </summary>
        private static int Day => EnvMan.instance != null ? EnvMan.instance.GetCurrentDay() : 0;

        /// <summary>
        /// The lifetime is checked every frame, apart from the roll interval: with a lifetime of 3
        /// days, a legend spawned on day 10 is sent away once day 13 starts.
        /// </summary>
        private void Update()
        {
            if (!PackConfig.Enabled.Value || !PackConfig.LegendsEnabled.Value) return;
            if (ZNet.instance == null || EnvMan.instance == null) return;

            // Истекло время — легенда уходит домой, даже если не встретили.
            if (_active != null && Day - _active.SpawnDay >= PackConfig.LegendLifetimeDays.Value)
                SendAway();

            // A request with no answer for 30 seconds is abandoned, and a report arriving after
            // that goes to the late-removal path in OnSpawned.
            if (_pendingKey != null && Time.time - _pendingSince > 30f) _pendingKey = null;
            if (Time.time < _nextCheck) return;
            // The next roll is scheduled before checking whether a legend is active or pending, so
            // a check that finds one still waits the full interval. With a chance of 0.1, about
            // one check in ten starts a spawn.
            _nextCheck = Time.time + PackConfig.LegendCheckMinutes.Value * 60f;
            if (_active != null || _pendingKey != null) return;
            if (_random.NextDouble() < PackConfig.LegendSpawnChance.Value)
                TrySpawn(null, null);
        }

        /// Выбрать жертву (игрока на месте по вкусу этого мира и потолку
        /// открытых тиров) и отправить к ней легенду. ignoreProgress —
        /// только для админ-команды: по живому выбору потолок обязателен.
        /// Возвращает текст для ответа админу.
        internal string TrySpawn(string forcedId, long? forcedPeer, bool ignoreProgress = false)
        {
            // One legend at a time: an active or pending one blocks any new spawn, admin-forced
            // ones included.
            if (_active != null)
                return Loc.T("Уже бродит легенда: ", "A legend already roams: ") + (LegendCatalog.Get(_active.Id)?.LocalName ?? _active.Id);
            if (_pendingKey != null)
                return Loc.T("Легенда уже появляется", "A legend is already appearing");

            List<(long peer, Vector3 pos)> candidates = Candidates();
            if (forcedPeer.HasValue) // отладка: именно этот игрок, если он есть в списке
                candidates = candidates.Where(p => p.peer == forcedPeer.Value).ToList();
            // A forced peer that is not among the ready candidates leaves the list empty.
            if (candidates.Count == 0) return Loc.T("Нет игроков", "No players");

            // Потолок тиров — по прогрессу этого мира.
            IReadOnlyCollection<int> unlocked = ContractGenerator
                .ForCurrentWorld(new Random()).UnlockedTiers;

            // Если в биоме игрока нет подходящей легенды — спрашиваем следующего,
            // не ослабляя требования к биому.
            foreach ((long peer, Vector3 pos) in candidates.OrderBy(_ => _random.Next()))
            {
                // Candidates are tried in random order. A forced id ignores biome and tier, so the
                // first candidate gets it, while an unknown forced id matches nothing for any
                // candidate and falls through to the message below.
                Heightmap.Biome biome = WorldGenerator.instance.GetBiome(pos);
                List<LegendDef> options = LegendCatalog.All.Where(l =>
                    forcedId != null ? l.Id == forcedId : l.BiomeValue == biome).ToList();
                // Without a forced id or ignoreProgress, only legends whose tier is among the
                // world's unlocked tiers remain.
                if (forcedId == null && !ignoreProgress)
                    options = options.Where(l => unlocked.Contains(l.Tier)).ToList();
                if (options.Count == 0) continue;

                LegendDef pick = options[_random.Next(options.Count)];
                // A new random key for each attempt. It travels to the client, marks the spawned
                // ZDOs, and must match in OnSpawned for the spawn to count.
                _pendingKey = Guid.NewGuid().ToString("N");
                _pendingSince = Time.time;
                ZPackage pkg = new();
                pkg.Write(pick.Id);
                pkg.Write(_pendingKey);
                // Only the chosen player's client spawns the legend; the server learns the result
                // from its SpawnedRpc report.
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, LegendNet.SpawnRpc, pkg);
                return Loc.T("Призываю «" + pick.LocalName + "» к игроку", "Summoning \"" + pick.LocalName + "\" near a player");
            }

            if (forcedId != null) return Loc.T("Нет легенды «" + forcedId + "»", "No legend \"" + forcedId + "\"");
            return Loc.T("Ни один игрок не стоит в биоме с доступной легендой", "No player stands in a biome with an available legend");
        }

        private static List<(long peer, Vector3 pos)> Candidates()
        {
            // Only peers that are ready count, each at its reference position.
            List<(long peer, Vector3 pos)> peers = ZNet.instance.GetPeers()
                .Where(p => p.IsReady()).Select(p => (p.m_uid, p.m_refPos)).ToList();
            // На сервере он сам ещё и игрок — иначе одиночный мир лишился бы легенды.
            if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null)
                peers.Add((ZRoutedRpc.instance.m_id, Player.m_localPlayer.transform.position));
            return peers;
        }

        internal void OnSpawned(string key, bool ok, string id, Vector3 position, ZDOID zdo)
        {
            // A report whose key is not the pending one belongs to a request abandoned after 30
            // seconds or to an older attempt.
            if (key != _pendingKey)
            {
                // Появилась, когда сервер уже перестал её ждать, — убираем.
                if (ok)
                {
                    StartCoroutine(RemoveLate(LegendCatalog.Get(id), key, zdo));
                    Plugin.Log.LogInfo($"Legends: removing {id} that appeared too late");
                }
                return;
            }
            // Clearing the pending key first means a failed spawn frees the slot for the next
            // roll.
            _pendingKey = null;
            // Спавн не удался — тихо ждём следующей проверки.
            if (!ok) return;

            LegendDef legend = LegendCatalog.Get(id);
            if (legend == null) return;

            // Район, а не точка: центр сдвинут от места появления.
            float radius = PackConfig.LegendAreaRadius.Value;
            // The circle's centre is shifted by up to 0.6 of the radius from the spawn point, so
            // with a radius of 100 the legend stands within 60 m of the centre, well inside the
            // marked area.
            Vector2 offset = UnityEngine.Random.insideUnitCircle * radius * 0.6f;
            _active = new Active
            {
                Key = key, Id = id, Zdo = zdo,
                Area = position + new Vector3(offset.x, 0f, offset.y),
                SpawnDay = Day,
            };
            // Saved before announcing, so a restart right after the notice still knows the legend.
            Save();
            LegendNet.Announce(LegendNotice.Spawned, legend, _active.Key, _active.Area,
                radius, "");
        }

        internal void OnKilled(string key, Dictionary<long, (string name, float score)> damagers)
        {
            // Only the active spawn's key is accepted. Clearing and saving first means a repeated
            // report for the same key does nothing.
            if (_active == null || _active.Key != key) return;
            LegendDef legend = LegendCatalog.Get(_active.Id);
            _active = null;
            Save();
            if (legend == null) return;

            // Сага запоминает всех, кто её бил; они же делят награду.
            SagaServer.Instance?.LegendSlain(legend, damagers.Select(d => (d.Key, d.Value.name)));
            // With no damagers there is no payout; the broadcast only says the legend fell.
            if (damagers.Count == 0)
            {
                LegendNet.Announce(LegendNotice.Killed, legend, key, Vector3.zero, 0f,
                    Loc.Both("Легенда пала, но не от рук игроков",
                             "The legend has fallen, but not by any player's hand"), 0);
                return;
            }

            // The same damager scores that fed the saga are passed to the shared payout, with the
            // legend's tier, points and reward rarity.
            ContractServer.Instance?.PayShared(Loc.Both("Легенда: " + legend.Name, "Legend: " + (legend.NameEn ?? legend.Name)),
                legend.Tier, legend.Points, legend.RewardRarity,
                damagers, true);

            // Only the three highest scores are named: with five damagers, the message lists the
            // top three.
            string names = string.Join(", ", damagers.OrderByDescending(d => d.Value.score)
                .Take(3).Select(d => d.Value.name));
            LegendNet.Announce(LegendNotice.Killed, legend, key, Vector3.zero, 0f,
                Loc.Both("Её одолели: " + names + ". Награда ждёт у доски контрактов",
                         "Slain by: " + names + ". Rewards are waiting at the contract board"), 0);

            // И праздник в таверне.
            TavernServer.Instance?.Celebrate(Loc.Both("Повержена легенда: " + legend.Name, "A legend has fallen: " + (legend.NameEn ?? legend.Name)));
        }

        // Срок вышел: легенда уходит, её и охрану убираем из мира.
        private void SendAway()
        {
            // Cleared and saved before removal, so Update does not send it away again on the next
            // frame.
            Active gone = _active;
            _active = null;
            Save();
            LegendDef legend = LegendCatalog.Get(gone.Id);
            // Removal runs even for an id no longer in the catalog, using the stored key and ZDO;
            // the saga entry and the notice need the definition.
            StartCoroutine(RemoveAll(legend, gone.Key, gone.Zdo));
            if (legend != null)
            {
                SagaServer.Instance?.LegendLeft(legend);
                LegendNet.Announce(LegendNotice.Gone, legend, gone.Key, Vector3.zero, 0f,
                    Loc.Both("Никто не вышел на бой — она ушла", "Nobody came to fight — it has gone"), 0);
            }
        }

        internal string Status()
        {
            if (_active == null)
            {
                if (_pendingKey == null)
                    return Loc.T("Живых легенд нет", "No legend is alive");
                return Loc.T("Легенда появляется...", "A legend is appearing...");
            }

            LegendDef legend = LegendCatalog.Get(_active.Id);
            // Days left, for example lifetime 3, spawned on day 10, now day 11: 2.
            int left = PackConfig.LegendLifetimeDays.Value - (Day - _active.SpawnDay);
            return Loc.T($"Бродит «{legend?.LocalName ?? _active.Id}» около {_active.Area:F0}, уйдёт через {left} дн.",
                         $"\"{legend?.LocalName ?? _active.Id}\" roams near {_active.Area:F0}, leaves in {left} days");
        }

        internal void SendCurrentTo(long peer)
        {
            // Nothing is sent when no legend is active or its id is unknown; the radius comes from
            // config, as in OnSpawned.
            if (_active == null) return;
            LegendDef legend = LegendCatalog.Get(_active.Id);
            if (legend != null) LegendNet.Announce(LegendNotice.Reminder, legend, _active.Key,
                _active.Area, PackConfig.LegendAreaRadius.Value, "", peer);
        }

        // Запоминаем на диск, чтобы после перезапуска сервер помнил бродящую легенду.
        private void Save()
        {
            // A failed save is only logged; the legend stays in memory and is written again at the
            // next change.
            try
            {
                ZPackage pkg = new();
                // Layout: version 1, a flag for an active legend, then key, id, ZDO id, area and
                // spawn day. Load reads them in the same order.
                pkg.Write(1);
                pkg.Write(_active != null);
                if (_active != null)
                {
                    pkg.Write(_active.Key);
                    pkg.Write(_active.Id);
                    pkg.Write(_active.Zdo);
                    pkg.Write(_active.Area);
                    pkg.Write(_active.SpawnDay);
                }
                SafeFile.WriteAtomic(_savePath, pkg.GetArray());
            }
            catch (Exception e) { Plugin.Log.LogError($"Legends: not saved: {e.Message}"); }
        }

        /// <summary>
        /// Seconds after a late report at which RemoveLate runs its full scans.
        /// </summary>
        private static readonly float[] LateScansAt = { 0f, 15f, 60f };

        private void Load()
        {
            // No file means no active legend.
            if (!File.Exists(_savePath)) return;
            try
            {
                ZPackage pkg = new(File.ReadAllBytes(_savePath));
                int version = pkg.ReadInt();
                // An unknown version or unreadable data sets the file aside through
                // SafeFile.Quarantine and starts with no legend.
                if (version != 1)
                {
                    SafeFile.Quarantine(_savePath, "Legends", $"unknown save version {version}");
                    return;
                }
                if (!pkg.ReadBool()) return;
                _active = new Active
                {
                    Key = pkg.ReadString(), Id = pkg.ReadString(), Zdo = pkg.ReadZDOID(), Area = pkg.ReadVector3(),
                    SpawnDay = pkg.ReadInt(),
                };
            }
            catch (Exception e)
            {
                _active = null;
                SafeFile.Quarantine(_savePath, "Legends", e.Message);
            }
        }

        /// <summary>
        /// The one roaming legend: Key ties it to its ZDOs, Zdo is its own object, Area is the
        /// shifted centre of the marked circle, and SpawnDay is the day its lifetime counts from.
        /// </summary>
        private sealed class Active
        {
            public string Key, Id;
            public ZDOID Zdo;
            public Vector3 Area;
            public int SpawnDay;
        }
    }
}

/*
 * Keeps each god's favor and blessing time on the server and saves them per world. OnOffer credits
 * points from an offering and calls Bless once favor reaches Needed. Bless extends the blessing,
 * trims leftover favor and broadcasts it through AltarNet. Every change goes through Changed,
 * which schedules one batched broadcast and save half a second later. Update also counts blessings
 * down, autosaves every 30 seconds while players are online and rebroadcasts every minute. Start
 * builds the single Instance and loads its file before the other members are used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ValdeTra.Altar
{
    /// <summary>
    /// Altar: the favor of each god toward the group, kept on the server.
    /// The favor needed grows with the top tier of the world; when it is reached
    /// the god blesses the group for a limited time.
    /// Blessing time runs down on the server only while players are online.
    /// Saved per world in the config folder, atomically and versioned.
    /// </summary>
    internal sealed class AltarServer : MonoBehaviour
    {
        /// <summary>
        /// One god's server state; Givers sums points per player name since the last blessing.
        /// </summary>
        internal sealed class State
        {
            public float Favor;
            public float Remaining;
            public Dictionary<string, float> Givers = new Dictionary<string, float>();
        }

        internal static AltarServer Instance { get; private set; }

        private readonly Dictionary<string, State> _gods = new Dictionary<string, State>();
        private string _savePath;
        private const float BroadcastDelay = 0.5f;
        /// <summary>
        /// Negative while no broadcast is pending; otherwise it holds the Time.time at which the
        /// batched broadcast and save run.
        /// </summary>
        private float _broadcastAt = -1;
        /// <summary>
        /// Starts at zero, so the first Update sends a full refresh.
        /// </summary>
        private float _nextRefresh;
        /// <summary>
        /// Set far in the past, so the first read of Tier computes the tier instead of returning
        /// the unset value.
        /// </summary>
        private float _tierAt = -999;
        private int _tier;
        private const float RefreshSeconds = 60f;

        internal static void Start(ZNet znet)
        {
            // Unity destroys the old object at the end of the frame, and its OnDestroy saves it
            // then. The Instance check there keeps it from clearing the new instance.
            if (Instance != null) { Destroy(Instance.gameObject); }
            AltarCatalog.Load();
            Instance = new GameObject("ValdeTra_AltarServer").AddComponent<AltarServer>();
            // Characters not allowed in file names are dropped, so My:World becomes MyWorld. The
            // world UID keeps worlds with the same name apart.
            string worldName = string.Concat(
                znet.GetWorldName().Split(Path.GetInvalidFileNameChars()));
            Instance._savePath = Path.Combine(BepInEx.Paths.ConfigPath,
                "ValdeTra", "boards",
                $"altar_{worldName}_{znet.GetWorldUID()}.bin");
            Instance.Load();
        }

        private void OnDestroy()
        {
            // Saves once more when the object goes away, unless _keepFile blocks saving.
            Save();
            if (Instance == this) { Instance = null; }
        }

        internal State StateOf(string god)
        {
            // Creates an empty state for a missing god on demand. Callers such as Status and
            // SendState therefore add entries that are later saved.
            if (!_gods.TryGetValue(god, out State state)) { _gods[god] = state = new State(); }
            return state;
        }

        /// <summary>Top tier of the current world, refreshed once a minute - a higher tier needs more favor.</summary>
        private int Tier
        {
            get
            {
                if (Time.time - _tierAt > RefreshSeconds)
                {
                    // Rebuilt at most once per RefreshSeconds; between rebuilds the cached tier is
                    // returned.
                    _tier = Contracts.ContractGenerator
                        .ForCurrentWorld(new System.Random(), null).TopTier;
                    _tierAt = Time.time;
                }
                return _tier;
            }
        }

        internal float Needed
        {
            get
            {
                GodsFile file = AltarCatalog.Current;
                // With FavorBase 100, FavorPerTier 50, tier 3 and multiplier 1 the result is 250.
                // The floor of 1 keeps it positive when the product is zero or below.
                return Mathf.Max(1, (file.FavorBase + file.FavorPerTier * Tier)
                                    * PackConfig.FavorMultiplier.Value);
            }
        }

        private void Update()
        {
            // Blessings run down only while someone is connected, and autosave follows the same
            // condition.
            if (ZNet.instance != null && ZNet.instance.GetNrOfPlayers() > 0)
            {
                foreach (State state in _gods.Values)
                {
                    if (state.Remaining > 0)
                    {
                        // Clamped at zero so a long frame cannot leave a negative time.
                        state.Remaining = Mathf.Max(0,
                            state.Remaining - Time.deltaTime);
                    }
                }
                if (Time.time >= _nextSave)
                {
                    _nextSave = Time.time + SaveSeconds;
                    Save();
                }
            }
            // The batched broadcast set by Changed also triggers a save, whether or not players
            // are online.
            if (_broadcastAt >= 0 && Time.time >= _broadcastAt)
            {
                _broadcastAt = -1;
                Broadcast();
                Save();
            }
            if (Time.time >= _nextRefresh)
            {
                // A full broadcast every minute keeps clients in sync even when nothing changed.
                _nextRefresh = Time.time + RefreshSeconds;
                Broadcast();
            }
        }

        private void Changed()
        {
            // Only the first change schedules a broadcast; later changes within the same half
            // second join it, so a burst of offerings causes one broadcast.
            if (_broadcastAt < 0) { _broadcastAt = Time.time + BroadcastDelay; }
        }

        private void Broadcast()
        {
            if (ZRoutedRpc.instance != null)
            {
                // The gods file text is attached only after FileReloaded. The flag stays set while
                // routed RPCs are unavailable, so a later broadcast still carries the file.
                AltarNet.SendState(ZRoutedRpc.Everybody, this, _fileChanged);
                _fileChanged = false;
            }
        }

        /// <summary>
        /// A newly connected client always receives the gods file.
        /// </summary>
        internal void OnHello(long peer) => AltarNet.SendState(peer, this, true);

        internal void FileReloaded()
        {
            _fileChanged = true;
            Changed();
        }

        /// <summary>How many favor points the offering gives to the god; counted on the server.</summary>
        internal float OnOffer(string godId, string prefab, int count, string giver)
        {
            // A disabled altar or a non-positive count credits nothing, and the client is told 0
            // points.
            if (!PackConfig.Enabled.Value || !PackConfig.AltarEnabled.Value || count <= 0)
            {
                return 0;
            }
            God god = AltarCatalog.Current.Find(godId);
            // Points per item times count: 2 points for 5 items gives 10, and a blood moon trophy
            // multiplier of 2 makes it 20.
            float gained = AltarCatalog.Current.PointsOf(god, prefab) * count;
            if (gained <= 0) { return 0; }
            if (BloodMoon.BloodMoonServer.Risen
                && AltarCatalog.Current.Trophies.ContainsKey(prefab))
            {
                gained *= PackConfig.BloodMoonTrophies.Value;
            }
            State state = StateOf(godId);
            state.Favor += gained;
            // Offerings from an empty giver name are collected under ?.
            string name = string.IsNullOrEmpty(giver) ? "?" : giver;
            state.Givers[name] = (state.Givers.TryGetValue(name, out float have)
                                  ? have : 0) + gained;
            // Checked after crediting, so the offering that crosses the threshold triggers the
            // blessing.
            if (state.Favor >= Needed) { Bless(god, state); }
            Changed();
            return gained;
        }

        internal void Bless(God god, State state)
        {
            float gain = PackConfig.BlessingMinutes.Value * 60f;
            // With 10 minutes configured, gain is 600 seconds, and Remaining 900 becomes min(1500,
            // 1200) = 1200. The total never exceeds twice one blessing.
            state.Remaining = Mathf.Min(state.Remaining + gain, gain * 2f);
            // Favor 300 against Needed 250 leaves 50. Favor 400 leaves 150, which the cap below
            // cuts to 125.
            state.Favor = Mathf.Max(0, state.Favor - Needed);
            // Leftover favor is capped at half, so it cannot trigger the next blessing right away.
            state.Favor = Mathf.Min(state.Favor, Needed * 0.5f);
            // The giver list restarts for the next blessing.
            state.Givers.Clear();
            // Broadcasts the whole remaining time, which clients show as the blessing length.
            AltarNet.Blessed(god.Id, state.Remaining);
            Tavern.SagaServer.Instance?.BlessingGranted();
            Plugin.Log.LogInfo($"Altar: {god.NameEn ?? god.Name} blesses the group for "
                               + $"{state.Remaining / 60:0} min");
            Changed();
        }

        internal string ForceBless(string godId)
        {
            God god = AltarCatalog.Current.Find(godId);
            if (god == null)
            {
                // An unknown id returns the list of valid ids in both languages and blesses no
                // one.
                return Loc.T("Нет бога «" + godId + "». Есть: "
                             + string.Join(", ", AltarCatalog.Current.Gods.ConvertAll(g => g.Id)),
                             "No god \"" + godId + "\". There are: "
                             + string.Join(", ", AltarCatalog.Current.Gods.ConvertAll(g => g.Id)));
            }
            Bless(god, StateOf(godId));
            return Loc.T(god.LocalName + " благословляет группу", god.LocalName + " blesses the group");
        }

        internal string Reset()
        {
            // Removes every god; the next broadcast recreates each one at zero through StateOf.
            _gods.Clear();
            Changed();
            return Loc.T("Благосклонность и благословения сброшены", "Favour and blessings reset");
        }

        internal string Status()
        {
            List<string> lines = new List<string>
            {
                Loc.T($"Нужно благосклонности: {Needed:0}",
                      $"Favour needed: {Needed:0}")
            };
            foreach (God god in AltarCatalog.Current.Gods)
            {
                State state = StateOf(god.Id);
                // Remaining is stored in seconds and shown in rounded minutes.
                string blessing = state.Remaining > 0
                    ? Loc.T($", благословение ещё {state.Remaining / 60:0} мин",
                            $", blessing for {state.Remaining / 60:0} more min") : "";
                lines.Add($"  {god.Id}: {state.Favor:0}{blessing}");
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Version 1 files are still read; they held a double where version 2 stores Remaining as a
        /// float.
        /// </summary>
        private const int SaveVersion = 2;

        private void Save()
        {
            // Writes nothing before Start has set the path, or after a failed backup has set
            // _keepFile.
            if (_savePath == null || _keepFile) { return; }
            try
            {
                ZPackage pkg = new ZPackage();
                // The layout is version, god count, then for each god its id, favor, remaining
                // time, giver count and name-points pairs. Load reads the same order.
                pkg.Write(SaveVersion);
                pkg.Write(_gods.Count);
                foreach (KeyValuePair<string, State> pair in _gods)
                {
                    pkg.Write(pair.Key);
                    pkg.Write(pair.Value.Favor);
                    pkg.Write(pair.Value.Remaining);
                    pkg.Write(pair.Value.Givers.Count);
                    foreach (KeyValuePair<string, float> giver in pair.Value.Givers)
                    {
                        pkg.Write(giver.Key);
                        pkg.Write(giver.Value);
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(_savePath));
                WriteAtomic(_savePath, pkg.GetArray());
            }
            catch (Exception ex)
            {
                // Failures are only logged, and the state in memory stays as it is.
                Plugin.Log.LogWarning($"Altar: could not save {_savePath}: {ex.Message}");
            }
        }

        private void Load()
        {
            // A world with no save starts with no gods.
            if (!File.Exists(_savePath)) { return; }
            try
            {
                ZPackage pkg = new ZPackage(File.ReadAllBytes(_savePath));
                int version = pkg.ReadInt();
                // An unknown version leaves the state empty and keeps a copy of the file.
                if (version < 1 || version > SaveVersion)
                {
                    Plugin.Log.LogWarning(
                        $"Altar: {_savePath} has unknown version {version}");
                    BackUpBad();
                    return;
                }
                int godsCount = pkg.ReadInt();
                for (int i = 0; i < godsCount; i++)
                {
                    State state = new State();
                    string id = pkg.ReadString();
                    state.Favor = pkg.ReadSingle();
                    // The double from version 1 is read and dropped, so those blessings start with
                    // zero remaining time.
                    if (version == 1) { pkg.ReadDouble(); }
                    else { state.Remaining = pkg.ReadSingle(); }
                    int givers = pkg.ReadInt();
                    for (int k = 0; k < givers; k++)
                    {
                        state.Givers[pkg.ReadString()] = pkg.ReadSingle();
                    }
                    _gods[id] = state;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Altar: could not read {_savePath}: {ex.Message}");
                // Discards any gods read before the failure, so no half-loaded state is used.
                _gods.Clear();
                BackUpBad();
            }
        }

        private void BackUpBad()
        {
            try
            {
                // Each backup name carries the local time, so repeated failures keep separate
                // copies.
                string copy = $"{_savePath}.bad-{DateTime.Now:yyyyMMdd-HHmmss}";
                File.Copy(_savePath, copy, true);
                Plugin.Log.LogWarning($"Altar: the unreadable save was kept as {copy}");
            }
            catch (Exception ex)
            {
                // Cannot keep the copy - do not overwrite what could not be read.
                Plugin.Log.LogError($"Altar: could not back up {_savePath}, it will not be overwritten: {ex.Message}");
                _keepFile = true;
            }
        }

        private bool _fileChanged;
        /// <summary>
        /// Seconds between autosaves while players are online.
        /// </summary>
        private const float SaveSeconds = 30;
        private float _nextSave;
        private bool _keepFile;

        /// <summary>Save via a temporary file + replace - a crash while saving cannot leave a half-written file.</summary>
        internal static void WriteAtomic(string path, byte[] bytes)
        {
            string temp = path + ".tmp";
            // Any temp file left from an earlier run is overwritten.
            File.WriteAllBytes(temp, bytes);
            // With no existing file, a plain move is enough.
            if (!File.Exists(path)) { File.Move(temp, path); return; }
            try
            {
                File.Replace(temp, path, null);
            }
            catch (PlatformNotSupportedException)
            {
                // Where File.Replace is not supported, the old file is deleted and the temp file
                // is moved into its place.
                File.Delete(path);
                File.Move(temp, path);
            }
        }
    }
}

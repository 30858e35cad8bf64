/*
 * Runs on the server as a single component that wakes every five seconds, reads the world clock
 * and works out the blood moon phase from the scheduled day. Once per evening, with players
 * online, it rolls whether that night becomes a blood moon, respecting a minimum gap since the
 * last one. Each phase change is broadcast through BloodMoonNet along with a notice, and an
 * unchanged phase is re-sent every thirty seconds. The last, scheduled and rolled days are written
 * to a per-world file whenever they change and read back by Start. ForceTonight, Stop and Status
 * are GM levers on the same schedule.
 */
using System;
using System.IO;
using ValdeTra.Altar;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

namespace ValdeTra.BloodMoon
{
    /// <summary>Sometimes of an evening a blood moon is scheduled. The server rolls the day,
    /// tells the clients the phase, and keeps the day and the schedule in its own save.</summary>
    internal sealed class BloodMoonServer : MonoBehaviour
    { 
        private const float TickSeconds = 5f;
        private const float RefreshSeconds = 30f;
        // The night runs from the day fraction 0.75 to 0.25. Announced strictly before it,
        // so nobody is caught out by a notice that arrived on moonrise.
        private const float AnnounceFrom = 0.5f;
        private const float NightFrom = 0.75f;
        private const float NightUntil = 0.25f;

        internal static BloodMoonServer Instance { get; private set; }

        private readonly System.Random _random = new System.Random();
        /// <summary>
        /// Half of int.MinValue makes the first day minus this value a large positive number that
        /// passes any minimum gap; a full int.MinValue would overflow the subtraction into a
        /// negative.
        /// </summary>
        private int _lastBloodDay = int.MinValue / 2;
        /// <summary>
        /// Minus one means no evening has been rolled yet; the day numbers from Clock start at
        /// zero.
        /// </summary>
        private int _rolledDay = -1;
        /// <summary>
        /// Minus one means no blood moon is scheduled; Update treats any non-negative value as the
        /// night of that day.
        /// </summary>
        private int _scheduledDay = -1;

        private string _savePath;
        private MoonPhase _phase = MoonPhase.None;
        private float _nextTick;
        private float _nextRefresh;
        private const int SaveVersion = 2;

        internal static bool Risen { get { return Instance != null && Instance._phase == MoonPhase.Risen; } }

        internal static void Start(ZNet znet)
        { 
            // A repeat Start replaces the old component; OnDestroy clears Instance only when it
            // still points to itself, so the new one survives the old one's teardown.
            if (Instance != null) UnityEngine.Object.Destroy(Instance.gameObject);
            Instance = new GameObject("ValdeTra_BloodMoonServer").AddComponent<BloodMoonServer>();
            // Characters not allowed in file names are dropped from the world name; the world UID
            // keeps two worlds with the same name in separate files.
            var world = String.Concat(znet.GetWorldName().Split(Path.GetInvalidFileNameChars()));
            Instance._savePath = Path.Combine(Paths.ConfigPath, "ValdeTra", "boards",
                "bloodmoon_" + world + "_" + znet.GetWorldUID() + ".bin");
            Instance.Load();
        }

        private void OnDestroy() { if (Instance == this) Instance = null; }

        private void Update()
        { 
            if (Time.time < _nextTick || EnvMan.instance == null || ZNet.instance == null) return;
            _nextTick = Time.time + TickSeconds;

            // Switching the feature off only forces the phase to None; the saved schedule is left
            // as it was.
            if (!PackConfig.Enabled.Value || !PackConfig.BloodMoonEnabled.Value)
            { 
                if (_phase != MoonPhase.None) SetPhase(MoonPhase.None);
                return;
            }

            var (day, dayFraction) = Clock();

            // The day is rolled once, in the evening before its night, and only with players online.
            if (_scheduledDay < 0 && day != _rolledDay && dayFraction >= AnnounceFrom && dayFraction < NightFrom
                && ZNet.instance.GetNrOfPlayers() > 0)
            { 
                _rolledDay = day;
                // For example, with a minimum of 5 days, a last blood day of 10 and today 14, the
                // gap is 4 and no roll happens. _rolledDay is still stored and saved, so a restart
                // the same evening does not roll again.
                if (day - _lastBloodDay >= PackConfig.BloodMoonMinDays.Value
                    && _random.NextDouble() < PackConfig.BloodMoonChance.Value)
                    Schedule(day);
                else Save();
            }

            var phase = MoonPhase.None;
            if (_scheduledDay >= 0)
            { 
                // For example, with day 20 scheduled: day 20 at 0.6 is Announced, day 20 at 0.8
                // and day 21 at 0.1 are Risen, and day 21 at 0.3 falls through and clears the
                // schedule.
                var tonight = day == _scheduledDay && dayFraction >= NightFrom;
                var dawn = day == _scheduledDay + 1 && dayFraction < NightUntil;
                if (tonight || dawn) phase = MoonPhase.Risen;
                else if (day == _scheduledDay && dayFraction < NightFrom) phase = MoonPhase.Announced;
                else
                { 
                    // A night missed entirely (server down through it) counts as spent.
                    _lastBloodDay = _scheduledDay;
                    _scheduledDay = -1;
                    Save();
                }
            }

            // Changes go out at once, and the periodic refresh re-sends the unchanged phase to
            // peers that missed it.
            if (phase != _phase) SetPhase(phase);
            else if (Time.time >= _nextRefresh) Broadcast();
        }

        // Night runs through midnight: the day fraction wraps where EnvMan's own clock does.
        private static (int day, float dayFraction) Clock()
        { 
            // The day index is whole seconds divided by the day length. The fraction is the
            // remainder over the day length, passed through EnvMan's rescale. The one-second floor
            // avoids division by zero.
            var seconds = ZNet.instance.GetTimeSeconds();
            var dayLength = Math.Max(1L, EnvMan.instance.m_dayLengthSec);
            var fraction = Mathf.Clamp01((float)((seconds % dayLength) / dayLength));
            return ((int)(seconds / dayLength), EnvMan.instance.RescaleDayFraction(fraction));
        }

        private void Schedule(int day)
        { 
            _scheduledDay = day;
            Save();
            Plugin.Log.LogInfo("Blood moon: tonight (day " + day + ")");
        }

        private void SetPhase(MoonPhase phase)
        { 
            var was = _phase;
            _phase = phase;
            // Setting the field before Broadcast makes the state message carry the new phase.
            Plugin.Log.LogInfo("Blood moon: " + was + " → " + phase);
            Broadcast();
            BloodMoonNet.Notice(was, phase);
            // Surviving the night is the feast people remember: give the tavern its wake, and the
            // saga its entry.
            if (was == MoonPhase.Risen && phase == MoonPhase.None && PackConfig.Enabled.Value && PackConfig.BloodMoonEnabled.Value)
            {
                // The config check keeps the celebration from firing when disabling the feature
                // mid-night forces Risen to None.
                ValdeTra.Tavern.SagaServer.Instance?.BloodMoonSurvived();
                ValdeTra.Tavern.TavernServer.Instance?.Celebrate(
                    Loc.Both("Кровавая луна пережита", "The blood moon is survived"));
            }
        }

        private void Broadcast()
        { 
            // Resetting the timer here means a phase change also postpones the next quiet refresh
            // by thirty seconds.
            _nextRefresh = Time.time + RefreshSeconds;
            BloodMoonNet.SendState(ZRoutedRpc.Everybody, _phase);
        }

        /// <summary>
        /// Answers only the peer that said hello, not everybody.
        /// </summary>
        internal void OnHello(long peer) { BloodMoonNet.SendState(peer, _phase); }

        // GM levers: tonight is always possible; a cancelled night counts as the last one.
        internal string ForceTonight()
        { 
            // For example, at fraction 0.1 on day 30 this schedules day 29, which the dawn test in
            // Update reads as Risen until 0.25.
            var (day, dayFraction) = Clock();
            Schedule(dayFraction < NightUntil ? day - 1 : day);  // after midnight it is this morning's night
            // Zeroing the tick makes the next Update apply the new phase at once instead of up to
            // five seconds later.
            _nextTick = 0f;
            return Loc.T("Кровавая луна — этой ночью", "Blood moon — tonight");
        }

        internal string Stop()
        { 
            if (_scheduledDay < 0) return Loc.T("Кровавой луны нет", "No blood moon");
            // Treating the cancelled night as the last one restarts the minimum-days gap from it.
            _lastBloodDay = _scheduledDay;
            _scheduledDay = -1;
            Save();
            _nextTick = 0f;
            return Loc.T("Кровавая луна отменена", "Blood moon cancelled");
        }

        internal string Status()
        { 
            // The day comes from EnvMan's own counter rather than Clock and is only used for
            // display.
            var day = EnvMan.instance != null ? EnvMan.instance.GetCurrentDay() : 0;
            if (_scheduledDay < 0)
                return Loc.T("Кровавой луны нет; последняя — день " + _lastBloodDay + ", сейчас " + day,
                    "No blood moon; the last one on day " + _lastBloodDay + ", today is " + day);
            return Loc.T("Кровавая луна: " + _phase + ", ночь дня " + _scheduledDay,
                "Blood moon: " + _phase + ", the night of day " + _scheduledDay);
        }

        private void Save()
        { 
            if (_savePath == null) return;
            try
            { 
                // The field order here must match the reads in Load: version, last blood day,
                // scheduled day, rolled day.
                var package = new ZPackage();
                package.Write(SaveVersion);
                package.Write(_lastBloodDay);
                package.Write(_scheduledDay);
                package.Write(_rolledDay);
                Directory.CreateDirectory(Path.GetDirectoryName(_savePath));
                AltarServer.WriteAtomic(_savePath, package.GetArray());
            }
            catch (Exception e) { Plugin.Log.LogWarning("Blood moon: not saved: " + e.Message); }
        }

        private void Load()
        { 
            if (!File.Exists(_savePath)) return;
            try
            { 
                var package = new ZPackage(File.ReadAllBytes(_savePath));
                var version = package.ReadInt();
                // Unknown versions leave the defaults in place. A version 1 file has no rolled
                // day, so _rolledDay stays at minus one and this evening can still be rolled.
                if (version < 1 || version > SaveVersion) return;
                _lastBloodDay = package.ReadInt();
                _scheduledDay = package.ReadInt();
                if (version >= 2) _rolledDay = package.ReadInt();
            }
            catch (Exception e) { Plugin.Log.LogWarning("Blood moon: not read: " + e.Message); }
        }
    }
}

/*
 * Tracks the local player's drunkenness as a count of points held by one persistent component. It
 * maps the points to a stage from 0 to 3 and shows that stage through a status effect, random
 * antics and a camera sway. Drink adds points, and Update removes one per step of play time,
 * calling Tick to rebuild the stage effect and Save to store the state. The points, the partial
 * decay and the remaining hangover seconds are kept in the player's custom data as
 * semicolon-separated text. Bind reloads them whenever the local player object changes, so it runs
 * before points are read or changed. Harmony patches swap drunkenness for a hangover on waking and
 * add the sway after the camera's own update.
 */
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using ValdeTra.Storage;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeTra.Tavern
{
    /// <summary>Drunkenness stage effect — stamina regeneration and melee damage modifier; the icon text shows the time until sober.</summary>
    internal sealed class DrunkStage : SE_Stats
    {
        /// <summary>Extra melee damage factor, 0 sober up to 0.15 drunk.</summary>
        public float Melee;
        /// <summary>Drunkenness points, for the bar countdown.</summary>
        public int Points;

        /// <summary>
        /// Base stat modifiers apply first, then damage is scaled by 1 + Melee for the listed melee
        /// skills only, so a drunk hit of 100 becomes 115.
        /// </summary>
        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            base.ModifyAttack(skill, ref hitData);
            if (Melee > 0f && TavernMeadEffect.MeleeSkills.Contains(skill))
                hitData.m_damage.Modify(1f + Melee);
        }

        public override string GetIconText()
        {
            // An empty string hides the countdown once the effect holds no points.
            return Points > 0 ? GetTimeString(Drunk.SecondsToSober) : "";
        }
    }

    /// <summary>
    /// Drunkenness for the local player. Each mead drunk adds points: 1 to 2 is lively, 3 to 4 tipsy, 5 and over drunk. A tipsy or drunk player hiccups and laughs; a drunk one also sits or despairs now and then, staggers while running and the camera sways. Points wear off one per step of play time; a hangover follows a sleep that began tipsy or worse. The level is mirrored to <see cref="Tavern.LocalDrunkenness"/>.
    /// </summary>
    [HarmonyPatch]
    internal sealed class Drunk : MonoBehaviour
    {
        /// <summary>
        /// The stored value is "points;decay;hangover"; Save writes it and Bind parses it.
        /// </summary>
        private const string DataKey = "LC_Drunkenness";
        /// <summary>
        /// Drink and Bind clamp points to this cap, and the stage thresholds below feed Stage.
        /// </summary>
        private const int MaxPoints = 10;
        private const int TipsyAt = 3;
        private const int DrunkAt = 5;
        /// <summary>
        /// The stage effect and the hangover are looked up by these hashes, which match the names
        /// MakeStage and AddHangover give them.
        /// </summary>
        private static readonly int StageHash = "LC_Drunk".GetStableHashCode();
        private static readonly int HangoverHash = "LC_Hangover".GetStableHashCode();
        /// <summary>
        /// Set once by Ensure; the static entry points return early while it is missing.
        /// </summary>
        private static Drunk _instance;
        /// <summary>
        /// Player whose data is loaded; Bind compares against it to detect a change of player.
        /// </summary>
        private Player _player;
        private int _points;
        /// <summary>
        /// Seconds gathered toward losing the next point; reset to zero on each loss.
        /// </summary>
        private float _decay;
        private float _nextTick;
        private float _nextSave;
        private float _nextHiccup;
        private float _nextStumble;
        private float _nextIdleEmote;
        /// <summary>
        /// A laugh or shrug queued after a hiccup, with the time it should start.
        /// </summary>
        private float _emoteAt;
        private string _emote;
        /// <summary>
        /// Current sway strength from 0 to 1, eased toward the stage's target by Sway.
        /// </summary>
        private float _sway;
        private GameObject _hiccupSfx;
        /// <summary>
        /// Set after the first lookup, so a failed lookup is not repeated and a null sound stays
        /// cached.
        /// </summary>
        private bool _hiccupLooked;
        /// <summary>
        /// Zero means the mask has not been built yet.
        /// </summary>
        private static int _groundMask;

        internal static void Ensure()
        {
            // No component is made when one already exists or there is no graphics device, as on a
            // headless server; DontDestroyOnLoad keeps it across scene loads.
            if (_instance || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
                return;
            GameObject go = new GameObject("ValdeTra_Drunk");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<Drunk>();
        }

        /// <summary>Seconds of play until fully sober; zero when sober.</summary>
        internal static float SecondsToSober
        {
            get
            {
                if (!_instance || _instance._points <= 0)
                    return 0f;
                // One point wears off per step of at least 30 s. With 10 minutes a step is 600 s:
                // 3 points and 200 s of decay give 2*600 + 400 = 1600 s. The Bottomless Gullet's
                // title makes each step 1.5 times shorter.
                float step = Mathf.Max(30f, PackConfig.DrunkDecayMinutes.Value * 60f);
                if (SagaPerks.Bottomless) step /= 1.5f;
                return (_instance._points - 1) * step + Mathf.Max(0f, step - _instance._decay);
            }
        }

        /// <summary>
        /// Stage 0 is sober, 1 covers 1–2 points, 2 covers 3–4 and 3 covers 5 and more; for example
        /// 4 points give stage 2.
        /// </summary>
        private static int Stage(int points)
        {
            if (points >= DrunkAt)
                return 3;
            if (points >= TipsyAt)
                return 2;
            return points > 0 ? 1 : 0;
        }

        /// <summary>Adds drunkenness from a mead drunk.</summary>
        internal static void Drink(int points)
        {
            // Bind runs first so the points add to the current player's saved level; with 8
            // stored, drinking 4 gives 12, clamped to 10.
            if (!_instance || !Player.m_localPlayer)
                return;
            _instance.Bind(Player.m_localPlayer);
            _instance._points = Mathf.Clamp(_instance._points + points, 0, MaxPoints);
            // RemoveStatusEffect reports whether something was removed, so the message shows only
            // when a hangover was active.
            if (Player.m_localPlayer.GetSEMan().RemoveStatusEffect(HangoverHash, true))
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, Loc.T("Похмелье как рукой сняло", "The hangover is gone"));
            // Tick and Save run at once, so the effect and the stored value show the new points
            // without waiting for the timers.
            _instance.Tick();
            _instance.Save();
        }

        private void Update()
        {
            Player player = Player.m_localPlayer;
            // With no local player (menus, loading), the binding is dropped so the next player
            // reloads its data, and the mirrored level is zeroed.
            if (!player)
            {
                _player = null;
                Tavern.LocalDrunkenness = 0;
                return;
            }
            Bind(player);

            // Decay advances only while drunk and alive; dying or becoming sober discards the
            // partial step.
            if (_points > 0 && !player.IsDead())
            {
                _decay += Time.deltaTime;
                // This must match the step in SecondsToSober, or the countdown and the real decay
                // drift apart.
                float step = Mathf.Max(30f, PackConfig.DrunkDecayMinutes.Value * 60f);
                if (SagaPerks.Bottomless) step /= 1.5f;
                // With a 600 s step, 3 points become 2 after 600 s; any time past the step is
                // dropped because the decay restarts at zero.
                if (_decay >= step)
                {
                    _decay = 0f;
                    _points--;
                    Tick();
                    Save();
                }
            }
            else
                _decay = 0f;

            // Tick every 0.5 s and Save every 5 s even without a point change, which re-adds the
            // stage effect if it has gone missing and keeps the decay stored.
            if (Time.time >= _nextTick)
                Tick();
            if (Time.time >= _nextSave)
                Save();
            DrunkBody.Publish(player, Stage(_points));
            DrunkBody.Scan();
            RaiseCup.Scan();

            // Below stage 2, or with effects off, a queued emote is cleared so it cannot fire
            // later.
            if (PackConfig.DrunkEffects.Value && Stage(_points) >= 2)
                Antics(player, Stage(_points));
            else
                _emote = null;
        }

        /// <summary>Rebinds on a player change, restoring the saved level.</summary>
        private void Bind(Player player)
        {
            // Unity object equality; the same player skips the reload, so Drink and the sleep
            // patch can call this freely.
            if (player == _player)
                return;
            _player = player;
            // Fields absent from the stored text stay zero, and a failed TryParse also yields
            // zero.
            _points = 0;
            _decay = 0f;
            float hangover = 0f;
            if (player.m_customData.TryGetValue(DataKey, out string data))
            {
                // For example "3;200;0" restores 3 points, 200 s of decay and no hangover.
                string[] parts = data.Split(';');
                if (parts.Length > 0)
                    int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out _points);
                if (parts.Length > 1)
                    float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out _decay);
                if (parts.Length > 2)
                    float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out hangover);
                _points = Mathf.Clamp(_points, 0, MaxPoints);
            }
            // The first hiccup, stumble and idle emote are randomised after each rebind.
            _nextHiccup = Time.time + Random.Range(6f, 16f);
            _nextStumble = Time.time + Random.Range(8f, 18f);
            _nextIdleEmote = Time.time + Random.Range(60f, 120f);
            _emote = null;
            // A zero tick time makes the next Update run Tick at once.
            _nextTick = 0f;
            // A saved hangover is restored with its remaining seconds only when more than 1 s was
            // left and hangovers are enabled.
            if (hangover > 1f && PackConfig.HangoverMinutes.Value > 0)
                AddHangover(player, hangover);
        }

        private void Save()
        {
            // The next periodic save is scheduled before the player check, so the timer advances
            // even with no player.
            _nextSave = Time.time + 5f;
            if (!_player)
                return;
            StatusEffect hangover = _player.GetSEMan().GetStatusEffect(HangoverHash);
            float hangoverTime = hangover ? hangover.GetRemaningTime() : 0f;
            // When sober with no hangover, the key is removed rather than storing zeros.
            if (_points == 0 && hangoverTime <= 0f)
            {
                _player.m_customData.Remove(DataKey);
                return;
            }
            // Decay and hangover are rounded to whole seconds; 3 points, 200.4 s and 95.6 s are
            // stored as "3;200;96".
            _player.m_customData[DataKey] = string.Format(CultureInfo.InvariantCulture, "{0};{1:0};{2:0}", _points, _decay, Mathf.Max(0f, hangoverTime));
        }

        /// <summary>Keeps the drunkenness stage effect at the right stage and the tavern value current.</summary>
        private void Tick()
        {
            _nextTick = Time.time + 0.5f;
            // The mirrored level updates even when no player is bound.
            Tavern.LocalDrunkenness = _points;
            if (!_player)
                return;
            SEMan seMan = _player.GetSEMan();
            int stage = Stage(_points);
            DrunkStage effect = seMan.GetStatusEffect(StageHash) as DrunkStage;
            if (stage == 0)
            {
                if (effect)
                    seMan.RemoveStatusEffect(StageHash, true);
                return;
            }
            if (!effect)
            {
                // If the add does not return a DrunkStage, this tick stops and the next one tries
                // again.
                effect = seMan.AddStatusEffect(MakeStage()) as DrunkStage;
                if (!effect)
                    return;
            }
            // The effect is marked new only on a stage change of a filled effect, such as 4 to 5
            // points moving from stage 2 to 3; a fresh effect with zero points skips this.
            if (effect.Points != 0 && Stage(effect.Points) != stage)
                effect.m_isNew = true;
            effect.Points = _points;
            switch (stage)
            {
                case 1:
                    effect.m_name = Loc.T("Бодрость", "Lively");
                    effect.m_staminaRegenMultiplier = 1.05f;
                    effect.Melee = 0f;
                    effect.m_tooltip = Loc.T("Пара кружек — и жизнь хороша.", "A mug or two, and life is good.");
                    break;
                case 2:
                    effect.m_name = Loc.T("Навеселе", "Tipsy");
                    effect.m_staminaRegenMultiplier = 0.8f;
                    effect.Melee = 0.1f;
                    effect.m_tooltip = Loc.T("Море по колено. +10% урона в ближнем бою, выносливость восстанавливается на 20% медленнее.", "Feeling brave. +10% melee damage, stamina recovers 20% slower.");
                    break;
                // Stage 3 falls into the default branch, because stage 0 returned earlier.
                default:
                    effect.m_name = Loc.T("Пьян", "Drunk");
                    effect.m_staminaRegenMultiplier = 0.6f;
                    effect.Melee = 0.15f;
                    effect.m_tooltip = Loc.T("Земля качается. +15% урона в ближнем бою, выносливость восстанавливается на 40% медленнее.", "The ground is swaying. +15% melee damage, stamina recovers 40% slower.");
                    break;
            }
        }

        private static StatusEffect MakeStage()
        {
            DrunkStage effect = ScriptableObject.CreateInstance<DrunkStage>();
            effect.name = "LC_Drunk";
            effect.m_name = Loc.T("Бодрость", "Lively");
            effect.m_icon = TankardIcon();
            // No time limit is set; Tick removes the effect at stage 0.
            effect.m_ttl = 0f;
            return effect;
        }

        private static Sprite TankardIcon()
        {
            // Falls back to the mead icon when no tankard icon is found; the result can still be
            // null.
            return StorageWindow.ItemIcon("Tankard") ?? StorageWindow.ItemIcon("MeadTasty");
        }

        /// <summary>Waking up from a sleep begun tipsy or worse adds a hangover and sobers fully.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.SetSleeping))]
        [HarmonyPrefix]
        private static void BeforeSleeping(Player __instance, out bool __state)
        {
            // Records whether the player was asleep before the call, for the postfix to see.
            __state = __instance.m_sleeping;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.SetSleeping))]
        [HarmonyPostfix]
        private static void AfterSleeping(Player __instance, bool sleep, bool __state)
        {
            // Acts only when the local player goes from sleeping to awake.
            if (!__state || sleep || __instance != Player.m_localPlayer || !_instance)
                return;
            _instance.Bind(__instance);
            // A sleep begun below tipsy leaves the points to decay as usual.
            if (_instance._points < TipsyAt)
                return;
            _instance._points = 0;
            _instance._decay = 0f;
            // The Bottomless Gullet's title halves the hangover; the saga counts each one.
            if (PackConfig.HangoverMinutes.Value > 0)
            {
                // With 10 minutes configured this is 600 s, or 300 s with the perk.
                AddHangover(__instance, PackConfig.HangoverMinutes.Value * 60f * (SagaPerks.Bottomless ? 0.5f : 1f));
                SagaNet.ReportHangover();
            }
            // Tick removes the stage effect, and Save stores zero points with the hangover time so
            // the hangover persists.
            _instance.Tick();
            _instance.Save();
        }

        private static void AddHangover(Player player, float seconds)
        {
            SEMan seMan = player.GetSEMan();
            // Any existing hangover is removed first, so the new one replaces it instead of
            // stacking.
            seMan.RemoveStatusEffect(HangoverHash, true);
            SE_Stats hangover = ScriptableObject.CreateInstance<SE_Stats>();
            hangover.name = "LC_Hangover";
            hangover.m_name = Loc.T("Похмелье", "Hangover");
            hangover.m_tooltip = Loc.T("Голова раскалывается. Любая медовуха таверны поможет.", "Your head is pounding. Any tavern mead will help.");
            hangover.m_startMessage = Loc.T("Голова раскалывается…", "Your head is pounding…");
            hangover.m_icon = TankardIcon();
            hangover.m_ttl = seconds;
            // Stamina recovers 20% slower until the time runs out or Drink removes the hangover.
            hangover.m_staminaRegenMultiplier = 0.8f;
            seMan.AddStatusEffect(hangover);
        }

        /// <summary>Stage 2 and 3 — hiccups with a sound and an occasional laugh or shrug. Stage 3 also — idle sit or despair emotes and a stagger while running.</summary>
        private void Antics(Player player, int stage)
        {
            // In these states no antics run and no timers advance, so an overdue hiccup fires as
            // soon as the state ends.
            if (player.IsDead() || player.IsSleeping() || player.InCutscene() || player.IsTeleporting())
                return;

            bool drunk = stage == 3;

            if (Time.time >= _nextHiccup)
            {
                // Drunk players hiccup every 8–20 s, tipsy ones every 25–50 s.
                _nextHiccup = Time.time + (drunk ? Random.Range(8f, 20f) : Random.Range(25f, 50f));
                Hiccup(player);
                // An emote follows 35% of drunk hiccups and 25% of tipsy ones; a tipsy player only
                // laughs, and a drunk one laughs or shrugs evenly. It starts 0.7 s later, and only
                // when none is already queued.
                if (_emote == null && Random.value < (drunk ? 0.35f : 0.25f))
                {
                    _emote = drunk && Random.value < 0.5f ? "shrug" : "laugh";
                    _emoteAt = Time.time + 0.7f;
                }
            }
            if (_emote != null && Time.time >= _emoteAt)
            {
                // If the player cannot emote at that moment, the queued emote is dropped rather
                // than retried.
                if (CanEmote(player))
                    player.StartEmote(_emote);
                _emote = null;
            }

            if (drunk && Time.time >= _nextIdleEmote)
            {
                // While emoting is not possible, the idle check retries every 3 s.
                if (!CanEmote(player))
                    _nextIdleEmote = Time.time + 3f;
                else
                {
                    _nextIdleEmote = Time.time + Random.Range(60f, 120f);
                    // Half the checks do nothing; otherwise sitting is chosen half the time, but
                    // only off a ship on ground tilted under 15°, and despair is used in every
                    // other case.
                    if (Random.value < 0.5f)
                    {
                        bool sit = Random.value < 0.5f
                                   && !player.GetStandingOnShip()
                                   && Vector3.Angle(player.m_lastGroundNormal, Vector3.up) < 15f;
                        player.StartEmote(sit ? "sit" : "despair", !sit);
                    }
                }
            }

            if (!drunk)
                return;

            // A stumble that goes through waits 8–18 s for the next; a refused one retries after 2
            // s.
            if (Time.time >= _nextStumble && player.IsRunning() && player.IsOnGround())
            {
                if (Stumble(player))
                    _nextStumble = Time.time + Random.Range(8f, 18f);
                else
                    _nextStumble = Time.time + 2f;
            }
        }

        private void Hiccup(Player player)
        {
            DrunkBody.Hiccuped(player);
            Vector3 pos = player.GetHeadPoint();
            GameObject sfx = HiccupSound();
            if (sfx)
                Instantiate(sfx, pos, Quaternion.identity);
            if (DamageText.instance && GameCamera.instance)
            {
                float dist = Vector3.Distance(GameCamera.instance.transform.position, pos);
                // The text floats 0.3 m above the head, and the camera distance is passed along
                // with it.
                DamageText.instance.AddInworldText(DamageText.TextType.Normal, pos + Vector3.up * 0.3f, dist, Loc.T("*ик*", "*hic*"), false);
            }
        }

        private GameObject HiccupSound()
        {
            if (_hiccupLooked)
                return _hiccupSfx;
            _hiccupLooked = true;
            // Candidates are tried in order; the first usable one is kept.
            string[] candidates = { "sfx_MeadBurp", "sfx_drink" };
            foreach (string candidate in candidates)
            {
                GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(candidate) : null;
                if (!prefab)
                    prefab = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>(candidate);
                // Prefabs carrying a ZNetView are skipped, so Hiccup instantiates only
                // non-networked objects locally.
                if (prefab && !prefab.GetComponent<ZNetView>())
                {
                    _hiccupSfx = prefab;
                    break;
                }
            }
            // Logged once, on the first lookup.
            Plugin.Log.LogInfo("Hiccups: " + (_hiccupSfx ? _hiccupSfx.name : "no sound, text only"));
            return _hiccupSfx;
        }

        /// <summary>Sideways push — only when the ground a step to the side and a little ahead is near the player's height and above water.</summary>
        private static bool Stumble(Player player)
        {
            if (player.InAttack() || player.InDodge() || player.IsBlocking() || player.IsSensed() || player.InWater() || player.IsSwimming()
                || player.IsAttached() || player.GetStandingOnShip() || player.IsEncumbered() || player.IsKnockedBack())
                return false;

            Vector3 pos = player.transform.position;
            Vector3 forward = player.transform.forward;
            forward.y = 0f;
            // When the player faces almost straight up or down, there is no horizontal direction
            // to push across.
            if (forward.sqrMagnitude < 0.01f)
                return false;
            forward.Normalize();
            // Perpendicular to the flattened facing, to the left or right at random.
            Vector3 side = Vector3.Cross(Vector3.up, forward) * (Random.value < 0.5f ? -1f : 1f);

            // One probe is 1.2 m to the side; the other is 1.5 m to the side and 2 m ahead.
            Vector3[] probes = { pos + side * 1.2f, pos + side * 1.5f + forward * 2f };
            foreach (Vector3 probe in probes)
            {
                // Each ray starts 2 m above the probe and reaches 4 m down, so ground more than 2
                // m above or below it counts as missing.
                if (!Physics.Raycast(probe + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 4f, GroundMask()))
                    return false;
                // The ground must be within 0.7 m of the feet; a ledge 1 m lower refuses the
                // stumble.
                if (Mathf.Abs(hit.point.y - pos.y) > 0.7f)
                    return false;
                // Refuses when any liquid surface is higher than 0.3 m below the ground hit.
                if (Floating.GetLiquidLevel(hit.point) > hit.point.y - 0.3f)
                    return false;
            }

            player.m_pushForce = side * 5f;
            // The dot with the player's right gives +1 for a push to the right and -1 for one to
            // the left.
            DrunkBody.Stumbled(player, Vector3.Dot(side, player.transform.right));
            return true;
        }

        private static bool CanEmote(Player player)
        {
            if (UiState.AnyOpen || UiState.GameMenuOpen || (Chat.instance && Chat.instance.HasFocus()))
                return false;
            if (player.m_moveDir.sqrMagnitude > 0.01f || !player.IsOnGround() || player.InWater() || player.IsSwimming())
                return false;
            Vector3 velocity = player.GetVelocity();
            velocity.y = 0f;
            // A horizontal speed squared above 0.1, about 0.32 m/s, counts as moving.
            if (velocity.sqrMagnitude > 0.1f)
                return false;
            return !player.IsTargeted() && !player.IsSensed() && !player.IsAttached() && !player.IsAttachedToShip()
                   && player.GetDoodadController() == null && !player.InAttack() && !player.IsBlocking() && !player.InDodge()
                   && !player.InEmote() && !player.IsCrouching() && !player.IsDrawingBow() && !player.InPlaceMode()
                   && !player.InMinorAction() && !player.IsKnockedBack() && !player.IsStaggering();
        }

        private static int GroundMask()
        {
            // Built on first use and cached for every later raycast.
            if (_groundMask == 0)
                _groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            return _groundMask;
        }

        /// <summary>Slight roll, pitch and yaw of the camera when tipsy or drunk, applied on top of the camera's rotation each frame; off with free fly, cut-scenes, death and open menus.</summary>
        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.LateUpdate))]
        [HarmonyPostfix]
        private static void Sway(GameCamera __instance)
        {
            if (!_instance)
                return;
            Player player = Player.m_localPlayer;
            if (!player || !PackConfig.DrunkEffects.Value || __instance.m_freeFly || player.IsDead()
                || player.InCutscene() || UiState.GameMenuOpen || UiState.AnyOpen)
            {
                // Any disabling condition snaps the sway to zero instead of easing out.
                _instance._sway = 0f;
                return;
            }
            int stage = Stage(_instance._points);
            // Target strength is 1 when drunk, 0.5 when tipsy and 0 otherwise.
            float target = stage == 3 ? 1f : stage == 2 ? 0.5f : 0f;
            // Eases at 0.3 per unscaled second, so going from sober to full drunk sway takes about
            // 3.3 s.
            _instance._sway = Mathf.MoveTowards(_instance._sway, target, Time.unscaledDeltaTime * 0.3f);
            if (_instance._sway <= 0.001f)
                return;
            float t = Time.time;
            float amount = _instance._sway;
            // Two sine waves of different speed and phase are summed; at full strength the roll
            // peaks near 7.4°, the pitch near 2.3° and the yaw 2.4°.
            float roll = (Mathf.Sin(t * 0.7f) * 6f + Mathf.Sin(t * 1.9f + 1f) * 1.4f) * amount;
            float pitch = (Mathf.Sin(t * 0.53f + 2f) * 1.8f + Mathf.Sin(t * 1.3f) * 0.5f) * amount;
            float yaw = Mathf.Sin(t * 0.41f + 4f) * 2.4f * amount;
            // Right-multiplying rotates about the camera's own axes, on top of the rotation the
            // game set this frame.
            __instance.transform.rotation *= Quaternion.Euler(pitch, yaw, roll);
        }
    }
}

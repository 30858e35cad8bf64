/*
 * Registers four tiers of ward building pieces and then uses every loaded ward to suppress wild
 * creatures inside its radius. Register hooks piece creation and config changes, AddPieces builds
 * each tier once vanilla prefabs exist, and each placed instance joins the shared Loaded list in
 * Awake and leaves it in OnDestroy. The Harmony prefixes for world spawns, spawners, nests,
 * monster AI and building damage all ask Covering whether a point lies inside a ward, so they only
 * act while wards are loaded and the config switches are on. WardWatch separately scans characters
 * every two seconds and posts a top-left message when new wild creatures are found inside a ward.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using ValdeTra.Models;
using ValdeTra.Storage;
using UnityEngine;

namespace ValdeTra.Ward
{
    /// Base defense: a torch pillar that keeps wild creatures away inside its radius.
    /// 4 levels with a growing radius — weak ones flee from it, buildings take less damage.
    [HarmonyPatch]
    internal sealed class Ward : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Index i holds level i+1; RadiusOf parses exactly four radii and RecipeOf has cases up to
        /// level 4, so the count and order here must match them.
        /// </summary>
        internal static readonly Tier[] Tiers =
        {
            new Tier { Level = 1, Prefab = "LC_Ward",  NameRu = "Малый оберег",     NameEn = "Lesser ward",
                       Station = CraftingStations.Workbench, Trophy = "TrophyEikthyr", PoleHeight = 2.2f,
                       Flames = new[] { "piece_groundtorch_wood" } },
            new Tier { Level = 2, Prefab = "LC_Ward2", NameRu = "Оберег",            NameEn = "Ward",
                       Station = CraftingStations.Forge, Trophy = "TrophyTheElder", PoleHeight = 2.6f,
                       Flames = new[] { "piece_groundtorch_green", "piece_groundtorch_wood" } },
            new Tier { Level = 3, Prefab = "LC_Ward3", NameRu = "Большой оберег",   NameEn = "Greater ward",
                       Station = CraftingStations.Forge, Trophy = "TrophyBonemass", PoleHeight = 3.0f,
                       Flames = new[] { "piece_groundtorch_blue", "piece_groundtorch_green", "piece_groundtorch_wood" } },
            new Tier { Level = 4, Prefab = "LC_Ward4", NameRu = "Великий оберег",   NameEn = "Grand ward",
                       Station = CraftingStations.Forge, Trophy = "TrophyDragonQueen", PoleHeight = 3.4f,
                       Flames = new[] { "piece_groundtorch_mist", "piece_groundtorch_blue", "piece_groundtorch_wood" } },
        };

        /// <summary>
        /// Vanilla piece cloned for every tier; the clone then has its interaction stripped and its
        /// model rebuilt by WardModel.
        /// </summary>
        private const string BasePrefab = "piece_table";
        /// <summary>
        /// Extra metres past the radius where event spawns are moved to, so a relocated raider
        /// lands outside coverage rather than on the edge, where Covering's &lt;= test would still
        /// match it.
        /// </summary>
        private const float RaidSpawnMargin = 8f;
        /// <summary>
        /// Points whose height differs from the ward's by more than this are ignored by Covering
        /// and Near.
        /// </summary>
        private const float MaxHeightDifference = 1000f;

        /// <summary>
        /// Every ward instance that had a ZDO at Awake, shared by all static checks and by
        /// WardWatch; lookups still skip null or invalid entries.
        /// </summary>
        internal static readonly List<Ward> Loaded = new List<Ward>();
        public int Level = 1;
        private ZNetView _nview;
        private CircleProjector _marker;
        /// <summary>
        /// Next Time.time at which Update re-evaluates the marker, limiting it to about three times
        /// per second.
        /// </summary>
        private float _nextMarkerCheck;

        /// <summary>
        /// Last WardRadii text parsed; RadiusOf reparses only when the config string differs,
        /// caching the result in _radii.
        /// </summary>
        private static string _radiiText;
        private static float[] _radii = { 75f, 100f, 125f, 150f };

        /// <summary>
        /// Subscribing here makes AddPieces run once vanilla prefabs exist; each handler reapplies
        /// recipes and radius-based descriptions whenever a recipe or the radii change.
        /// </summary>
        internal static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += AddPieces;
            PackConfig.WardRecipe.SettingChanged += (_, __) => ApplySettings();
            PackConfig.WardRecipe2.SettingChanged += (_, __) => ApplySettings();
            PackConfig.WardRecipe3.SettingChanged += (_, __) => ApplySettings();
            PackConfig.WardRecipe4.SettingChanged += (_, __) => ApplySettings();
            PackConfig.WardRadii.SettingChanged += (_, __) => ApplySettings();
        }

        /// <summary>
        /// Pushes each tier's current recipe string and a description built from its current radius
        /// onto its piece.
        /// </summary>
        internal static void ApplySettings()
        {
            foreach (Tier tier in Tiers)
                PieceUtil.ApplyRecipe(tier.Prefab, RecipeOf(tier.Level), DescriptionOf(tier.Level));
        }

        private static string DescriptionOf(int level)
        {
            return Loc.T(
                $"Радиус {RadiusOf(level):0} м: мобы не появляются, слабые убегают, постройки получают меньше урона.",
                $"Radius {RadiusOf(level):0} m: creatures do not spawn, weak ones flee, buildings take less damage.");
        }

        private static void AddPieces()
        {
            // Unsubscribes first so the pieces are added only once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddPieces;
            foreach (Tier tier in Tiers)
                AddPiece(tier);
            ApplySettings();
        }

        private static void AddPiece(Tier tier)
        {
            PieceConfig config = new PieceConfig
            {
                Name = Loc.T(tier.NameRu, tier.NameEn),
                Description = DescriptionOf(tier.Level),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                Usage = new[] { PieceUsages.Defense },
                CraftingStation = tier.Station,
                Requirements = StoragePieces.ParseRecipe(RecipeOf(tier.Level)),
            };
            CustomPiece piece = new CustomPiece(tier.Prefab, BasePrefab, config);
            // An invalid clone is logged and skipped, leaving the other tiers unaffected.
            if (!piece.IsValid())
            {
                Plugin.Log.LogError("Could not create " + tier.Prefab + " from piece_table");
                return;
            }

            GameObject go = piece.PiecePrefab;
            PieceUtil.StripInteraction(go);
            WardModel.Build(go, tier);
            AddMarker(go);
            // Level is set on the prefab's component, so placed copies inherit it and Awake can
            // size the marker through Radius.
            go.AddComponent<Ward>().Level = tier.Level;

            PieceUtil.RenderIcon(piece.Piece);
            PieceManager.Instance.AddPiece(piece);
        }

        /// <summary>
        /// Borrows the radius circle from the vanilla guard_stone's PrivateArea; if that prefab or
        /// component is missing the ward has no marker and Update returns early.
        /// </summary>
        private static void AddMarker(GameObject prefab)
        {
            CircleProjector marker = PrefabManager.Instance.GetPrefab("guard_stone")
                ?.GetComponent<PrivateArea>()?.m_areaMarker;
            if (marker == null)
                return;
            GameObject go = UnityEngine.Object.Instantiate(marker.gameObject, prefab.transform, false);
            go.name = "WardRadius";
            go.transform.localPosition = Vector3.zero;
            // Starts hidden; Update shows it only in build mode near the ward.
            go.SetActive(false);
        }

        /// <summary>
        /// Splits WardRadii on commas and parses each part as an invariant-culture float, one per
        /// level; a missing, unparsable or non-positive part keeps its default and parts past the
        /// fourth are ignored. Example: "80,abc,-5" gives 80, 100, 125, 150. Levels are clamped to
        /// 1–4, so level 0 gets 75 and level 7 gets 150.
        /// </summary>
        internal static float RadiusOf(int level)
        {
            // Null is mapped to a string so the comparison and Split below need no null check.
            string text = PackConfig.WardRadii.Value ?? "";
            if (text != _radiiText)
            {
                _radiiText = text;
                float[] parsed = { 75f, 100f, 125f, 150f };
                string[] parts = text.Split(',');
                for (int i = 0; i < 4; i++)
                {
                    float value;
                    parsed[i] = i < parts.Length
                        && float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                        && value > 0f
                        ? value : parsed[i];
                }
                _radii = parsed;
            }
            return _radii[Mathf.Clamp(level, 1, 4) - 1];
        }

        /// <summary>
        /// Any level other than 2–4, including out-of-range values, uses the first recipe.
        /// </summary>
        private static string RecipeOf(int level)
        {
            switch (level)
            {
                case 2: return PackConfig.WardRecipe2.Value;
                case 3: return PackConfig.WardRecipe3.Value;
                case 4: return PackConfig.WardRecipe4.Value;
                default: return PackConfig.WardRecipe.Value;
            }
        }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            // Instances without a ZNetView or ZDO stay out of Loaded, so they never influence
            // spawning, AI or damage.
            if (_nview == null || _nview.GetZDO() == null)
                return;
            Loaded.Add(this);
            // Includes inactive children, since the marker copy starts disabled.
            _marker = GetComponentInChildren<CircleProjector>(true);
            if (_marker != null)
                _marker.m_radius = Radius;
        }

        private void OnDestroy()
        {
            Loaded.Remove(this);
        }

        /// <summary>
        /// Both the global and the ward switch must be on; otherwise Covering returns null, which
        /// turns off every spawn, AI and damage hook built on it.
        /// </summary>
        private static bool Active { get { return PackConfig.Enabled.Value && PackConfig.WardEnabled.Value; } }

        internal float Radius { get { return RadiusOf(Level); } }

        /// <summary>
        /// Clamped like RadiusOf, so an out-of-range Level still names a real tier.
        /// </summary>
        private Tier TierInfo { get { return Tiers[Mathf.Clamp(Level, 1, Tiers.Length) - 1]; } }

        private bool IsValid { get { return _nview != null && _nview.IsValid(); } }

        private static bool SameLayer(Ward ward, Vector3 point)
        {
            // Only points within a limited height difference from the ward count
            return Mathf.Abs(ward.transform.position.y - point.y) <= MaxHeightDifference;
        }

        /// <summary>
        /// Returns the first ward, in Loaded order, whose horizontal distance to the point is
        /// within its radius; height matters only through SameLayer, and squared lengths avoid a
        /// square root. Example: a ward at (0,10,0) with radius 75 covers (60,50,40), since 60²+40²
        /// = 5200 ≤ 5625.
        /// </summary>
        internal static Ward Covering(Vector3 point)
        {
            if (!Active)
                return null;
            foreach (Ward ward in Loaded)
            {
                if (ward == null || !ward.IsValid || !SameLayer(ward, point))
                    continue;
                Vector3 flat = ward.transform.position - point;
                flat.y = 0f;
                float radius = ward.Radius;
                if (flat.sqrMagnitude <= radius * radius)
                    return ward;
            }
            return null;
        }

        /// <summary>
        /// Unlike Covering, this uses full 3D distance, adds margin to each radius and does not
        /// check Active.
        /// </summary>
        internal static bool Near(Vector3 point, float margin)
        {
            return Loaded.Any(w => w != null && w.IsValid && SameLayer(w, point)
                && Vector3.Distance(w.transform.position, point) <= w.Radius + margin);
        }

        /// <summary>
        /// The marker is shown only while Active, with the local player in build mode and within
        /// radius + 40 m; CreateSegments runs only when shown and the radius changed by more than
        /// 0.01, and SetActive only when visibility changes.
        /// </summary>
        private void Update()
        {
            if (Time.time < _nextMarkerCheck)
                return;
            _nextMarkerCheck = Time.time + 0.3f;
            if (_marker == null)
                return;
            Player player = Player.m_localPlayer;
            float radius = Radius;
            bool show = Active && player != null && player.InPlaceMode()
                && Vector3.Distance(player.transform.position, transform.position) < radius + 40f;
            if (show && Mathf.Abs(_marker.m_radius - radius) > 0.01f)
            {
                _marker.m_radius = radius;
                _marker.CreateSegments();
            }
            if (_marker.gameObject.activeSelf != show)
                _marker.gameObject.SetActive(show);
        }

        // Hoverable / Interactable ----------------------------------------

        public string GetHoverName()
        {
            return Loc.T(TierInfo.NameRu, TierInfo.NameEn);
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            if (!Active)
                return GetHoverName() + "\n" + Loc.T("Выключен в настройках", "Disabled in the settings");
            List<string> lines = new List<string>
            {
                GetHoverName(),
                Loc.T($"Радиус {Radius:0} м: мобы здесь не появляются",
                      $"Radius {Radius:0} m: creatures do not spawn here"),
            };
            if (PackConfig.WardScareWeak.Value)
                lines.Add(Loc.T("Слабые мобы бегут прочь", "Weak creatures flee"));
            if (PackConfig.WardBuildingProtection.Value > 0f)
                lines.Add(Loc.T($"Урон мобов по постройкам −{PackConfig.WardBuildingProtection.Value * 100f:0}%",
                                $"Creature damage to buildings −{PackConfig.WardBuildingProtection.Value * 100f:0}%"));
            return string.Join("\n", lines);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            return false;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        // Enforcement -------------------------------------------------------

        private static bool IsBesieger(Character c)
        {
            // Event creatures and characters whose ZDO holds a non-empty LC_Invader or LC_Legend
            // string are exempt from fleeing and from the building-damage reduction.
            if (c == null || c.m_nview == null || !c.m_nview.IsValid())
                return false;
            ZDO zdo = c.m_nview.GetZDO();
            return zdo.GetBool(ZDOVars.s_eventCreature)
                || !string.IsNullOrEmpty(zdo.GetString("LC_Invader", ""))
                || !string.IsNullOrEmpty(zdo.GetString("LC_Legend", ""));
        }

        // Biome and random spawns: nothing appears inside the radius
        [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
        [HarmonyPrefix]
        private static bool NoBiomeSpawns(ref Vector3 spawnPoint, bool eventSpawner)
        {
            // Non-event spawns inside a ward are cancelled by returning false; event spawns go
            // ahead but are pushed radially to radius + RaidSpawnMargin and dropped to ground
            // height when available. Example: ward at the origin, radius 100, spawn at (30,y,40)
            // gives direction (0.6,0,0.8) and a new point at (64.8,·,86.4).
            Ward ward = Covering(spawnPoint);
            if (ward == null)
                return true;
            if (!eventSpawner)
                return false;
            Vector3 center = ward.transform.position;
            Vector3 outward = spawnPoint - center;
            outward.y = 0f;
            // A point almost at the centre has no usable direction, so a random horizontal one
            // replaces the near-zero vector before normalizing.
            if (outward.sqrMagnitude < 0.01f)
                outward = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
            Vector3 placed = center + outward.normalized * (ward.Radius + RaidSpawnMargin);
            float height;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(placed, out height))
                placed.y = height;
            spawnPoint = placed;
            return true;
        }

        // Spawn points and nests currently inside a radius never fire
        [HarmonyPatch(typeof(CreatureSpawner), "UpdateSpawner")]
        [HarmonyPrefix]
        private static bool NoSpawnPoints(CreatureSpawner __instance)
        {
            // Skipping UpdateSpawner keeps a covered spawner idle; it resumes once no active ward
            // covers it.
            return Covering(__instance.transform.position) == null;
        }

        [HarmonyPatch(typeof(SpawnArea), "UpdateSpawn")]
        [HarmonyPrefix]
        private static bool NoNests(SpawnArea __instance)
        {
            return Covering(__instance.transform.position) == null;
        }

        // Weak creatures do not fight: they back off instead of attacking
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        [HarmonyPrefix]
        private static bool ScareWeak(MonsterAI __instance, float dt, ref bool __result)
        {
            // The Loaded count check is a cheap exit before any per-creature work; the rest runs
            // only on the owner of the creature's ZNetView.
            if (Loaded.Count == 0 || !PackConfig.WardScareWeak.Value)
                return true;
            if (__instance.m_nview == null || !__instance.m_nview.IsOwner())
                return true;
            Character npc = __instance.m_character;
            // Only level-1, non-boss, untamed creatures without a Tameable can be scared.
            if (npc == null || npc.GetLevel() > 1 || npc.IsBoss() || npc.IsTamed() || __instance.m_tamable != null)
                return true;
            Ward ward = Covering(npc.transform.position);
            if (ward == null || IsBesieger(npc))
                return true;
            // For a scared creature the MonsterAI override is skipped: base BaseAI logic runs, and
            // only if it returns true does the creature flee from the ward centre, with that
            // result reported through __result.
            if (!BaseUpdateAI(__instance, dt))
            {
                __result = false;
                return false;
            }
            __instance.Flee(dt, ward.transform.position);
            __result = true;
            return false;
        }

        // Original BaseAI.UpdateAI, called without the MonsterAI override
        [HarmonyReversePatch]
        [HarmonyPatch(typeof(BaseAI), "UpdateAI")]
        private static bool BaseUpdateAI(BaseAI instance, float dt)
        {
            // Harmony replaces this body with a copy of BaseAI.UpdateAI, so the call runs the base
            // logic without dispatching to the MonsterAI override; the exception is reached only
            // if that patch was not applied.
            throw new InvalidOperationException("Harmony reverse patch stub");
        }

        // Stronger foundations: less damage per hit
        [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
        [HarmonyPrefix]
        private static void ShieldBuildings(WearNTear __instance, HitData hit)
        {
            // The hit is scaled by 1 minus the reduction, clamped to 0–1, before the original
            // RPC_Damage runs. Example: 0.4 gives a modifier of 0.6, so 100 damage becomes 60.
            float reduction = PackConfig.WardBuildingProtection.Value;
            if (reduction <= 0f || hit == null || Loaded.Count == 0
                || Covering(__instance.transform.position) == null)
                return;
            Character attacker = hit.GetAttacker();
            // Hits with no Character attacker, from players or from besiegers keep full damage.
            if (attacker == null || attacker.IsPlayer() || IsBesieger(attacker))
                return;
            hit.ApplyModifier(1f - Mathf.Clamp01(reduction));
        }

        /// <summary>
        /// Static data for one tier; Trophy, Flames and PoleHeight are not read in this class and
        /// reach WardModel.Build through the whole Tier.
        /// </summary>
        internal sealed class Tier
        {
            public int Level;
            public string Prefab;
            public string NameRu;
            public string NameEn;
            public string Station;
            public string Trophy;
            public string[] Flames;
            public float PoleHeight;
        }
    }

    /// Periodic note when a wild enemy walks across your base.
    internal sealed class WardWatch : MonoBehaviour
    {
        /// <summary>
        /// Single instance created by Ensure; DontDestroyOnLoad keeps it across scene loads.
        /// </summary>
        private static WardWatch _instance;
        private float _nextCheck;
        private float _nextMessage;
        /// <summary>
        /// Instance IDs already reported, so each creature is announced once until the set is
        /// cleared.
        /// </summary>
        private readonly HashSet<int> _seen = new HashSet<int>();

        internal static void Ensure()
        {
            if (_instance != null)
                return;
            GameObject go = new GameObject("ValdeTra_WardWatch");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<WardWatch>();
        }

        private void Update()
        {
            if (Time.time < _nextCheck)
                return;
            // Runs every two seconds, and only while warnings and wards are enabled, no random
            // event is active and the local player is within radius + 40 m of a ward; with the
            // global switch off, Covering returns null and nothing is found.
            _nextCheck = Time.time + 2f;
            Player player = Player.m_localPlayer;
            if (player == null || Ward.Loaded.Count == 0
                || !PackConfig.WardWarnings.Value || !PackConfig.WardEnabled.Value)
                return;
            if (RandEventSystem.HaveActiveEvent())
                return;
            if (!Ward.Near(player.transform.position, 40f))
                return;
            List<Character> fresh = new List<Character>();
            foreach (Character c in Character.GetAllCharacters())
            {
                // Skips players, tamed, dead and non-MonsterAI characters.
                if (c == null || c.IsPlayer() || c.IsTamed() || c.GetComponent<MonsterAI>() == null || c.IsDead())
                    continue;
                if (Ward.Covering(c.transform.position) == null)
                    continue;
                // Only the LC_Invader marker is excluded here; event creatures need no check
                // because the scan stops during active events.
                if (c.m_nview != null && c.m_nview.IsValid()
                    && !string.IsNullOrEmpty(c.m_nview.GetZDO().GetString("LC_Invader", "")))
                    continue;
                if (_seen.Add(c.GetInstanceID()))
                    fresh.Add(c);
            }
            // Past 500 entries the set is emptied, after which creatures still inside a ward can
            // be announced again.
            if (_seen.Count > 500)
                _seen.Clear();
            // Creatures are added to _seen before this 8-second cooldown check, so those found
            // while it runs are not reported later.
            if (fresh.Count == 0 || Time.time < _nextMessage)
                return;
            _nextMessage = Time.time + 8f;
            string first = fresh[0].GetHoverName();
            // One new creature is named; several are counted and the first is named, e.g. three
            // wolves give "Ward: 3 enemies in the base (Wolf and others)".
            string message = fresh.Count == 1
                ? Loc.T("Оберег: враг на базе — " + first, "Ward: an enemy in the base — " + first)
                : Loc.T($"Оберег: врагов на базе — {fresh.Count} ({first} и другие)",
                        $"Ward: {fresh.Count} enemies in the base ({first} and others)");
            player.Message(MessageHud.MessageType.TopLeft, message);
        }
    }
}

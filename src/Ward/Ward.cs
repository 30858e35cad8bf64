using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ValdeTra.Models;
using ValdeTra.Storage;

namespace ValdeTra.Ward
{
    // A warding pillar: within its radius creatures do not spawn, weak creatures flee and creature damage
    // to buildings is reduced. The pillar has four versions: small, ordinary, large and grand — each covers
    // a larger circle, by default 75 / 100 / 125 / 150 metres. The pieces are built as copies of piece_table
    // with their own recipe and model.
    [HarmonyPatch]
    internal sealed class Ward : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// One entry per pillar tier. Level is also the 1-based position of the tier's radius in
        /// the Radii setting, and it picks which recipe setting applies.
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

        /// <summary>
        /// The ward that covers a point, as Covering returns it: the centre to flee from or push
        /// spawns away from, and the radius for the edge.
        /// </summary>
        internal struct Circle
        {
            public Vector3 Centre;
            public float Radius;
        }

        private const string BasePrefab = "piece_table";
        /// <summary>
        /// Event spawns land this far beyond the edge, so under a 100 m ward they end up 108 m from
        /// the centre.
        /// </summary>
        private const float RaidSpawnMargin = 8f;

        /// <summary>
        /// Must stay ordered by Level 1..4: TierInfo reads Tiers[Level - 1], RadiusOf fills the nth
        /// radius for the nth entry, and the registry scans in this order.
        /// </summary>
        internal static readonly Tier[] Tiers =
        {
            new()
            {
                Level = 1, Prefab = "LC_Ward", NameRu = "Малый оберег", NameEn = "Lesser ward",
                Station = CraftingStations.Workbench, Trophy = "TrophyEikthyr",
                Flames = new[] { "piece_groundtorch_wood" }, PoleHeight = 2.2f
            },
            new()
            {
                Level = 2, Prefab = "LC_Ward2", NameRu = "Оберег", NameEn = "Ward",
                Station = CraftingStations.Forge, Trophy = "TrophyTheElder",
                Flames = new[] { "piece_groundtorch_green", "piece_groundtorch_wood" }, PoleHeight = 2.6f
            },
            new()
            {
                Level = 3, Prefab = "LC_Ward3", NameRu = "Большой оберег", NameEn = "Greater ward",
                Station = CraftingStations.Forge, Trophy = "TrophyBonemass",
                Flames = new[] { "piece_groundtorch_blue", "piece_groundtorch_green", "piece_groundtorch_wood" },
                PoleHeight = 3f
            },
            new()
            {
                Level = 4, Prefab = "LC_Ward4", NameRu = "Великий оберег", NameEn = "Grand ward",
                Station = CraftingStations.Forge, Trophy = "TrophyDragonQueen",
                Flames = new[] { "piece_groundtorch_mist", "piece_groundtorch_blue", "piece_groundtorch_wood" },
                PoleHeight = 3.4f
            },
        };

        /// <summary>
        /// Placed wards with a ZDO in this scene. Awake adds them and OnDestroy removes them.
        /// </summary>
        internal static readonly List<Ward> Loaded = new();

        public int Level = 1;
        private ZNetView _nview;
        private CircleProjector _marker;
        private float _nextMarkerCheck;
        /// <summary>
        /// Null at the start, so the first RadiusOf call always parses the setting, even an empty
        /// one.
        /// </summary>
        private static string _radiiText;
        /// <summary>
        /// Four values, one per tier. The parse loop writes radii[tier] for every entry in Tiers,
        /// so the two lengths must match.
        /// </summary>
        private static float[] _radii = { 75f, 100f, 125f, 150f };

        internal static void Register()
        {
            // The pieces are added once the vanilla prefabs (piece_table) are available.
            PrefabManager.OnVanillaPrefabsAvailable += AddPieces;
            // Recipe and radius settings may change later (for example when synced from the server),
            // so they are reapplied every time they change.
            PackConfig.WardRecipe.SettingChanged += (_, _) => ApplySettings();
            PackConfig.WardRecipe2.SettingChanged += (_, _) => ApplySettings();
            PackConfig.WardRecipe3.SettingChanged += (_, _) => ApplySettings();
            PackConfig.WardRecipe4.SettingChanged += (_, _) => ApplySettings();
            PackConfig.WardRadii.SettingChanged += (_, _) => ApplySettings();
        }

        // Patches the recipe and the description of the radius — effective both at the next build and on the build menu.
        internal static void ApplySettings()
        {
            foreach (var tier in Tiers)
                PieceUtil.ApplyRecipe(tier.Prefab, RecipeOf(tier.Level), DescriptionOf(tier.Level));
        }

        private static string DescriptionOf(int level) =>
            Loc.T($"Радиус {RadiusOf(level):0} м: мобы не появляются, слабые убегают, постройки получают меньше урона.",
                $"Radius {RadiusOf(level):0} m: creatures do not spawn, weak ones flee, buildings take less damage.");

        private static void AddPieces()
        {
            // Unsubscribed at once so that a later firing of the event cannot add the pieces a
            // second time.
            PrefabManager.OnVanillaPrefabsAvailable -= AddPieces;
            foreach (var tier in Tiers)
                AddPiece(tier);
            // Reapplies the recipes and descriptions now that the pieces exist, picking up any
            // setting change made before this point.
            ApplySettings();
        }

        private static void AddPiece(Tier tier)
        {
            var config = new PieceConfig
            {
                Name = Loc.T(tier.NameRu, tier.NameEn),
                Description = DescriptionOf(tier.Level),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                Usage = new[] { PieceUsages.Defense },
                CraftingStation = tier.Station,
                Requirements = StoragePieces.ParseRecipe(RecipeOf(tier.Level))
            };
            var custom = new CustomPiece(tier.Prefab, BasePrefab, config);
            // A failed copy skips only this tier, and the other tiers are still added.
            if (!custom.IsValid())
            {
                Plugin.Log.LogError($"Could not create {tier.Prefab} from {BasePrefab}");
                return;
            }

            var prefab = custom.PiecePrefab;
            PieceUtil.StripInteraction(prefab);
            WardModel.Build(prefab, tier);
            AddMarker(prefab);
            // Set on the prefab, so every placed copy carries the component with this tier's
            // level.
            prefab.AddComponent<Ward>().Level = tier.Level;
            // Runs after the model and marker are attached, so the icon is taken from the finished
            // prefab.
            PieceUtil.RenderIcon(custom.Piece);
            PieceManager.Instance.AddPiece(custom);
        }

        // Copies the area marker of the guard stone as the ward's radius display.
        private static void AddMarker(GameObject prefab)
        {
            var area = PrefabManager.Instance.GetPrefab("guard_stone")?.GetComponent<PrivateArea>();
            var marker = area?.m_areaMarker;
            // Without the guard stone marker the ward shows no radius. Update then returns early
            // because _marker stays null.
            if (marker == null) return;
            var copy = UnityEngine.Object.Instantiate(marker.gameObject, prefab.transform, false);
            copy.name = "WardRadius";
            copy.transform.localPosition = Vector3.zero;
            // Hidden until Update shows it in build mode.
            copy.SetActive(false);
        }

        // Radii by the Radii config setting: for each level the nth number of the list
        // (missing or invalid keeps the built-in values). They are cached and re-read as the setting changes.
        internal static float RadiusOf(int level)
        {
            var text = PackConfig.WardRadii.Value ?? "";
            // Parses only when the setting text has changed since the last call. Otherwise the
            // cached radii are reused.
            if (text != _radiiText)
            {
                _radiiText = text;
                var radii = new[] { 75f, 100f, 125f, 150f };
                var parts = text.Split(',');
                // Bad entries fall back one tier at a time. For example, "80,abc,-5" gives 80,
                // 100, 125, 150: text and non-positive values keep the built-in radius, and
                // entries past the fourth are ignored.
                for (var tier = 0; tier < Tiers.Length; tier++)
                    radii[tier] = tier < parts.Length
                                  && float.TryParse(parts[tier].Trim(), NumberStyles.Float,
                                      CultureInfo.InvariantCulture, out var value) && value > 0f
                        ? value
                        : radii[tier];
                _radii = radii;
            }

            // Out-of-range levels are clamped. With the built-in values, level 0 reads 75 m and
            // level 9 reads 150 m.
            return _radii[Mathf.Clamp(level, 1, 4) - 1];
        }

        /// <summary>
        /// Any level other than 2, 3 or 4 uses the first recipe setting.
        /// </summary>
        private static string RecipeOf(int level) => level switch
        {
            2 => PackConfig.WardRecipe2.Value,
            3 => PackConfig.WardRecipe3.Value,
            4 => PackConfig.WardRecipe4.Value,
            _ => PackConfig.WardRecipe.Value
        };

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            // Instances without a ZDO are not added to Loaded and get no marker.
            if (_nview == null || _nview.GetZDO() == null)
                return;
            Loaded.Add(this);
            _marker = GetComponentInChildren<CircleProjector>(true);
            // Sized now so the marker matches the tier before its first Update.
            if (_marker != null) _marker.m_radius = Radius;
        }

        private void OnDestroy() => Loaded.Remove(this);

        /// <summary>
        /// Both the pack switch and the ward switch must be on; otherwise Covering always returns
        /// null.
        /// </summary>
        private static bool Active => PackConfig.Enabled.Value && PackConfig.WardEnabled.Value;

        internal float Radius => RadiusOf(Level);
        private Tier TierInfo => Tiers[Mathf.Clamp(Level, 1, Tiers.Length) - 1];
        private bool IsValid => _nview != null && _nview.IsValid();

        // Points whose height differs from the ward by more than this are not covered.
        private const float MaxHeightDifference = 1000f;

        private static bool SameLayer(Vector3 centre, Vector3 point) =>
            Mathf.Abs(centre.y - point.y) <= MaxHeightDifference;

        /// <summary>
        /// Coverage is a vertical cylinder: only horizontal distance is checked against the radius.
        /// A point 60 m across and 50 m up is inside a 75 m ward, since 60² = 3600 ≤ 75² = 5625.
        /// </summary>
        private static bool Inside(Vector3 centre, float radius, Vector3 point)
        {
            if (!SameLayer(centre, point))
                return false;
            var dx = centre.x - point.x;
            var dz = centre.z - point.z;
            return dx * dx + dz * dz <= radius * radius;
        }

        // Whether any ward is known — loaded in this scene or from the server's list.
        internal static bool AnyWard => Loaded.Count > 0 || WardRegistry.Known.Count > 0;

        // The ward circle covering a point: loaded wards first, then the wards from the server's
        // position/level list.
        internal static Circle? Covering(Vector3 point)
        {
            // Returns the first covering ward found, not the nearest or the largest one. A ward
            // can appear in both Loaded and Known; since the first match returns, seeing it twice
            // does no harm.
            if (!Active)
                return null;
            foreach (var ward in Loaded)
                if (ward != null && ward.IsValid)
                {
                    var pos = ward.transform.position;
                    var radius = ward.Radius;
                    if (Inside(pos, radius, point))
                        return new Circle { Centre = pos, Radius = radius };
                }
            foreach (var entry in WardRegistry.Known)
            {
                var radius = RadiusOf(entry.Level);
                if (Inside(entry.Position, radius, point))
                    return new Circle { Centre = entry.Position, Radius = radius };
            }
            return null;
        }

        // Whether a point is within a ward's radius plus a margin.
        internal static bool Near(Vector3 point, float margin) =>
            Loaded.Any(w => w != null && w.IsValid && SameLayer(w.transform.position, point) && Vector3.Distance(w.transform.position, point) <= w.Radius + margin) ||
            WardRegistry.Known.Any(e => SameLayer(e.Position, point) && Vector3.Distance(e.Position, point) <= RadiusOf(e.Level) + margin);

        private void Update()
        {
            // The check runs every 0.3 s rather than every frame.
            if (Time.time < _nextMarkerCheck)
                return;
            _nextMarkerCheck = Time.time + 0.3f;
            if (_marker == null)
                return;

            var player = Player.m_localPlayer;
            var radius = Radius;
            // Shown only while the local player is in build mode and within radius plus 40 m of
            // the pillar.
            var show = Active && player != null && player.InPlaceMode() &&
                       Vector3.Distance(player.transform.position, transform.position) < radius + 40f;
            // Segments are rebuilt only when the radius changes by more than 1 cm, for example
            // after the Radii setting changes.
            if (show && Mathf.Abs(_marker.m_radius - radius) > 0.01f)
            {
                _marker.m_radius = radius;
                _marker.CreateSegments();
            }

            if (_marker.gameObject.activeSelf != show)
                _marker.gameObject.SetActive(show);
        }

        public string GetHoverName() => Loc.T(TierInfo.NameRu, TierInfo.NameEn);
        public float GetHoverOffset() => 0f;

        public string GetHoverText()
        {
            if (!Active)
                return GetHoverName() + "\n" + Loc.T("Выключен в настройках", "Disabled in the settings");
            var lines = new List<string>
            {
                GetHoverName(),
                Loc.T($"Радиус {Radius:0} м: мобы здесь не появляются",
                    $"Radius {Radius:0} m: creatures do not spawn here")
            };
            if (PackConfig.WardScareWeak.Value)
                lines.Add(Loc.T("Слабые мобы бегут прочь", "Weak creatures flee"));
            // Shown as a percentage, so a setting of 0.25 reads −25%.
            if (PackConfig.WardBuildingProtection.Value > 0f)
                lines.Add(Loc.T($"Урон мобов по постройкам −{PackConfig.WardBuildingProtection.Value * 100f:0}%",
                    $"Creature damage to buildings −{PackConfig.WardBuildingProtection.Value * 100f:0}%"));
            return string.Join("\n", lines);
        }

        /// <summary>
        /// The pillar has no use action: Interact and UseItem always report that nothing happened.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt) => false;
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        // Event creatures and creatures tagged as invaders or legends break through the warding.
        private static bool IsBesieger(Character c)
        {
            // An unloaded or invalid creature counts as an ordinary creature.
            if (c == null || c.m_nview == null || !c.m_nview.IsValid())
                return false;
            var zdo = c.m_nview.GetZDO();
            // Any non-empty LC_Invader or LC_Legend tag counts, whatever its value.
            return zdo.GetBool(ZDOVars.s_eventCreature, false)
                   || !string.IsNullOrEmpty(zdo.GetString(Invasions.InvasionNet.ZdoInvader, ""))
                   || !string.IsNullOrEmpty(zdo.GetString(Legends.LegendNet.ZdoLegend, ""));
        }

        // ---- No spawns inside the radius ---------

        // Biome spawns do not appear in any ward's radius. Event spawns (eventSpawner = true) are moved
        // to just outside the edge of the ward's radius instead.
        [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.Spawn))]
        [HarmonyPrefix]
        private static bool NoBiomeSpawns(ref Vector3 spawnPoint, bool eventSpawner)
        {
            // Returning false skips the original Spawn, so covered biome spawns never appear.
            var ward = Covering(spawnPoint);
            if (ward == null)
                return true;
            if (!eventSpawner)
                return false;

            // The spawn is pushed out along the line from the ward centre through the spawn point,
            // in the horizontal plane.
            var direction = spawnPoint - ward.Value.Centre;
            direction.y = 0f;
            // A point within 10 cm of the centre gives no usable direction, so a random heading is
            // picked.
            if (direction.sqrMagnitude < 0.01f)
                direction = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
            // Example: centre (0,0,0), radius 100, spawn at (30,5,40) gives direction (0.6,0,0.8)
            // and target (64.8,0,86.4). The y value starts at the centre's height and stays there
            // if the ground height is not available.
            var target = ward.Value.Centre + direction.normalized * (ward.Value.Radius + RaidSpawnMargin);
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(target, out var height))
                target.y = height;
            spawnPoint = target;
            return true;
        }

        // Creature spawners inside the radius do not update.
        [HarmonyPatch(typeof(CreatureSpawner), nameof(CreatureSpawner.UpdateSpawner))]
        [HarmonyPrefix]
        private static bool NoSpawnPoints(CreatureSpawner __instance) =>
            Covering(__instance.transform.position) == null;

        // Spawn areas (nests) inside the radius stop spawning.
        [HarmonyPatch(typeof(SpawnArea), nameof(SpawnArea.UpdateSpawn))]
        [HarmonyPrefix]
        private static bool NoNests(SpawnArea __instance) =>
            Covering(__instance.transform.position) == null;

        // ---- Weak creatures flee ----------------------

        // Only level-1 creatures are scared. The control is taken before the whole UpdateAI, so that an
        // approach move cannot overwrite the flee direction within the same update.
        [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
        [HarmonyPrefix]
        private static bool ScareWeak(MonsterAI __instance, float dt, ref bool __result)
        {
            // Only the owner of the creature's ZDO runs this, so a single peer decides whether it
            // flees. Everywhere else the original UpdateAI runs untouched.
            if (!AnyWard || !PackConfig.WardScareWeak.Value || __instance.m_nview == null || !__instance.m_nview.IsOwner())
                return true;
            var character = __instance.m_character;
            // Creatures above level 1, bosses, tamed creatures and anything with a Tamable
            // component keep their normal AI.
            if (character == null || character.GetLevel() > 1 || character.IsBoss() || character.IsTamed() ||
                __instance.m_tamable != null)
                return true;
            var ward = Covering(character.transform.position);
            // Besiegers are never scared.
            if (ward == null || IsBesieger(character))
                return true;

            // The base AI update still runs first. If it returns false, the flee step and
            // MonsterAI's own logic are both skipped.
            if (!BaseUpdateAI(__instance, dt))
            {
                __result = false;
                return false;
            }

            // Returning false skips the whole MonsterAI.UpdateAI, so nothing else moves the
            // creature in this update.
            __instance.Flee(dt, ward.Value.Centre);
            __result = true;
            return false;
        }

        // Harmony replaces this body with the original BaseAI.UpdateAI.
        [HarmonyReversePatch(HarmonyReversePatchType.Original)]
        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.UpdateAI))]
        private static bool BaseUpdateAI(BaseAI instance, float dt)
        {
            // This body never runs because Harmony replaces it. The signature must match
            // BaseAI.UpdateAI, with the instance as the first parameter.
            return false;
        }

        // ---- Buildings take less damage ---------------------------------------

        // A building inside any ward's radius takes less damage from creatures by the warding setting.
        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Damage))]
        [HarmonyPrefix]
        private static void ShieldBuildings(WearNTear __instance, HitData hit)
        {
            // Clamped to 0..1 below: 0.3 scales damage by 0.7, 1 or more removes it entirely, and
            // 0 or less leaves it unchanged.
            var protection = PackConfig.WardBuildingProtection.Value;
            if (protection <= 0f || hit == null || !AnyWard ||
                Covering(__instance.transform.position) == null)
                return;
            var attacker = hit.GetAttacker();
            // Hits with no attacker, hits from players and hits from besiegers keep their full
            // damage.
            if (attacker == null || attacker.IsPlayer() || IsBesieger(attacker))
                return;
            // As a prefix, this changes the hit before RPC_Damage applies it.
            hit.ApplyModifier(1f - Mathf.Clamp01(protection));
        }
    }
}

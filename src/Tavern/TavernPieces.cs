/*
 * Adds the tavern's innkeeper counter and its two extensions (an ale barrel and a spit hearth) to
 * the hammer's crafting pieces, once the vanilla prefabs are loaded. The counter is a clone of the
 * workbench. While its model is built, the bench's working child objects are parked in an inactive
 * holder, then moved back, and the CraftingStation fields are retuned. The cauldron's craft
 * effects replace the bench's. Each extension is a clone of the workbench extension and is tied to
 * the station that AddCounter returns; the hearth also takes the comfort and warm areas of
 * fire_pit. Recipes are applied again whenever a recipe setting changes, and at game start while
 * the tavern is enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using ValdeTra.Caravan;
using ValdeTra.Models;
using ValdeTra.Storage;
using UnityEngine;

namespace ValdeTra.Tavern
{
    /// <summary>
    /// The tavern: the innkeeper's station (level 1) and its extensions (level 2 with the
    /// ale barrel, level 3 with the hearth).
    /// The counter is made from piece_workbench, keeping its working parts (area marker,
    /// connection point, roof check, use areas); the extensions are made from
    /// piece_workbench_ext1.
    /// </summary>
    [HarmonyLib.HarmonyPatch]
    internal static class TavernPieces
    {
        private const string StationSource = "piece_workbench";
        private const string ExtensionSource = "piece_workbench_ext1";
        private const string CraftEffectsSource = "piece_cauldron";
        /// <summary>
        /// Written into each extension's m_maxStationDistance, matching the 6 m given in the
        /// extension descriptions.
        /// </summary>
        private const float ExtensionDistance = 6f;

        /// <summary>
        /// The counter's build range; because m_extraRangePerLevel is set to 0, it stays 8 m at
        /// every level.
        /// </summary>
        private const float CounterBuildRange = 8f;

        private const float CounterUseDistance = 3f;

        internal static void Register()
        {
            // AddPieces unsubscribes itself on entry, so the pieces are created only once even if
            // the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable += AddPieces;
            // Any one of the three recipe settings changing reapplies all three recipes.
            PackConfig.CounterRecipe.SettingChanged += delegate { ApplySettings(); };
            PackConfig.BarrelRecipe.SettingChanged += delegate { ApplySettings(); };
            PackConfig.HearthRecipe.SettingChanged += delegate { ApplySettings(); };
        }

        /// <summary>
        /// Applies the configured recipes to the counter and its extensions.
        /// </summary>
        internal static void ApplySettings()
        {
            PieceUtil.ApplyRecipe("LC_TavernCounter", PackConfig.CounterRecipe.Value, null);
            PieceUtil.ApplyRecipe("LC_TavernBarrel", PackConfig.BarrelRecipe.Value, null);
            PieceUtil.ApplyRecipe("LC_TavernHearth", PackConfig.HearthRecipe.Value, null);
        }

        [HarmonyLib.HarmonyPatch(typeof(Game), "Start")]
        [HarmonyLib.HarmonyPostfix]
        private static void OnGameStart()
        {
            // Postfix on Game.Start; when the tavern is disabled, the recipes are left as they
            // are.
            if (Tavern.Enabled) ApplySettings();
        }

        private static string CounterName => Loc.T("Стойка трактирщика", "Innkeeper's counter");

        private static void AddPieces()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= AddPieces;

            var counter = AddCounter();
            // Both extensions need the counter's station; if the counter could not be made, no
            // extension is registered.
            if (counter == null) return;

            // The last argument is the height in metres where the connection effect starts: 1.2
            // for the barrel, 0.9 for the hearth.
            AddExtension("LC_TavernBarrel", Loc.T("Бочка эля", "Ale barrel"),
                Loc.T("Расширение стойки трактирщика (уровень 2): все хмельные медовухи. Ставится не дальше 6 м от стойки.",
                    "Innkeeper's counter extension (level 2): all tavern meads. Place within 6 m of the counter."),
                PackConfig.BarrelRecipe.Value, TavernModels.BuildBarrel, counter, 1.2f);
            AddExtension("LC_TavernHearth", Loc.T("Очаг с вертелом", "Spit hearth"),
                Loc.T("Расширение стойки трактирщика (уровень 3): пиры у длинного стола и праздники победы. Ставится не дальше 6 м от стойки.",
                    "Innkeeper's counter extension (level 3): feasts at the long table and victory celebrations. Place within 6 m of the counter."),
                PackConfig.HearthRecipe.Value, TavernModels.BuildHearth, counter, 0.9f);
            // Runs after all three pieces exist, so ApplyRecipe can find each of them by prefab
            // name.
            ApplySettings();
        }

        private static CraftingStation AddCounter()
        {
            var config = new PieceConfig
            {
                Name = CounterName,
                Description = Loc.T("Станция таверны: здесь варят основы медовух. Рядом ставят бочку эля и очаг с вертелом. За стойкой — трактирщица Сигрун.",
                    "The tavern's station: mead bases are brewed here. The ale barrel and the spit hearth go next to it. Sigrun the innkeeper stands behind it."),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Crafting,
                Usage = new[] { PieceUsages.Crafting, PieceUsages.Furniture },
                CraftingStation = CraftingStations.Workbench,
                Requirements = StoragePieces.ParseRecipe(PackConfig.CounterRecipe.Value)
            };
            var piece = new CustomPiece("LC_TavernCounter", StationSource, config);
            // Null both when Jotunn could not clone the bench and when the clone has no
            // CraftingStation; either case aborts with an error.
            var station = piece.IsValid() ? piece.PiecePrefab.GetComponent<CraftingStation>() : null;
            if (station == null)
            {
                Plugin.Log.LogError("Could not create the innkeeper's counter from piece_workbench");
                return null;
            }

            var prefab = piece.PiecePrefab;

            // Lift the station's working parts out of the bench while the counter's
            // model is built, then put them back on the prefab.
            var partsHolder = new GameObject("LC_StationParts");
            // The holder is inactive, so the parked parts are inactive in the hierarchy while they
            // are away from the prefab.
            partsHolder.SetActive(false);
            // Must run before BuildCounter, because the station fields that LiftStationParts reads
            // still point at the bench's children here.
            var keeps = LiftStationParts(prefab, station, partsHolder.transform);

            var model = TavernModels.BuildCounter(prefab);
            // The holder was placed at the prefab's pose, and SetParent keeps world positions, so
            // each part returns to the same local placement it had on the bench.
            foreach (var keep in keeps) keep.SetParent(prefab.transform, true);
            // By now the holder is empty, so destroying it removes only the temporary object.
            UnityEngine.Object.DestroyImmediate(partsHolder);

            // Effect areas left without a collider of their own are removed.
            foreach (var area in prefab.GetComponentsInChildren<EffectArea>(true)
                         .Where(a => a.GetComponent<Collider>() == null).ToList())
                UnityEngine.Object.DestroyImmediate(area, true);

            Keeper.Attach(prefab, model);

            station.m_name = CounterName;
            station.m_rangeBuild = CounterBuildRange;
            // With no extra range per level, the extensions never widen the counter's build range.
            station.m_extraRangePerLevel = 0;
            station.m_useDistance = CounterUseDistance;
            station.m_craftRequireRoof = false;
            station.m_craftRequireFire = false;
            // Turning off basic recipes, repair and upgrading leaves the counter as a pure
            // crafting tab for its own recipes.
            station.m_showBasicRecipies = false;
            station.m_canRepair = false;
            station.m_upgrader = false;
            station.m_hasCraftTab = true;
            // Crafting at the counter trains Cooking, not the bench's skill.
            station.m_craftingSkill = Skills.SkillType.Cooking;

            // the cauldron's craft effects and use animation replace the bench's
            station.m_inUseObject = null;
            // Both fields are cleared so the station no longer toggles the bench's in-use and fire
            // objects.
            station.m_haveFireObject = null;
            // If the cauldron prefab or its station is missing, the counter keeps the bench's
            // craft effects and animation.
            var effects = PrefabManager.Instance.GetPrefab(CraftEffectsSource)?.GetComponent<CraftingStation>();
            if (effects != null)
            {
                station.m_craftItemEffects = effects.m_craftItemEffects;
                station.m_craftItemDoneEffects = effects.m_craftItemDoneEffects;
                station.m_useAnimation = effects.m_useAnimation;
            }

            // The icon is rendered first and then copied to the station, so the crafting panel
            // shows the same icon as the build menu.
            PieceUtil.RenderIcon(piece.Piece);
            station.m_icon = piece.Piece.m_icon;
            PieceManager.Instance.AddPiece(piece);
            return station;
        }

        /// <summary>
        /// Moves the station's working parts out of the bench into the holder: the area
        /// marker, the connection point, the roof check point, the effect area collider,
        /// every effect area and every collider tagged StationUseArea. A part inside
        /// another kept part travels with that one. Returns the moved parts.
        /// </summary>
        private static List<Transform> LiftStationParts(GameObject prefab, CraftingStation station, Transform holder)
        {
            var wanted = new List<Transform>();
            void Keep(Component component)
            {
                // Skips nulls, the prefab root itself (moving the root would detach the whole
                // prefab) and anything outside the prefab's hierarchy.
                if (component != null && component.transform != prefab.transform
                    && component.transform.IsChildOf(prefab.transform))
                    wanted.Add(component.transform);
            }
            // The null check comes first because reading .transform from a missing marker would
            // throw.
            Keep(station.m_areaMarker != null ? station.m_areaMarker.transform : null);
            Keep(station.m_connectionPoint);
            Keep(station.m_roofCheckPoint);
            Keep(station.m_effectAreaCollider);
            foreach (var area in prefab.GetComponentsInChildren<EffectArea>(true)) Keep(area);
            foreach (var collider in prefab.GetComponentsInChildren<Collider>(true)
                         .Where(c => c.CompareTag("StationUseArea"))) Keep(collider);

            // The holder gets the prefab's pose so that parts reparented under it keep their world
            // placement.
            holder.SetPositionAndRotation(prefab.transform.position, prefab.transform.rotation);
            // Distinct drops parts that were found more than once, such as a transform that
            // carries both an EffectArea and a use-area collider. For example, if part A and its
            // child A/B are both wanted, only A moves and B comes along with it.
            var moved = wanted.Distinct()
                              // a kept part under another kept part comes along with the outer one
                              .Where(t => !wanted.Any(other => other != t && t.IsChildOf(other)))
                              .ToList();
            // SetParent keeps world positions by default, which matches the holder's pose set
            // above.
            foreach (var part in moved) part.SetParent(holder);
            Plugin.Log.LogInfo("Innkeeper's counter keeps from piece_workbench: "
                               + string.Join(", ", moved.Select(t => t.name)));
            return moved;
        }

        private static void AddExtension(string prefabName, string name, string description, string recipe,
                                         Action<GameObject> build, CraftingStation station, float connectionHeight)
        {
            var config = new PieceConfig
            {
                Name = name,
                Description = description,
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Crafting,
                Usage = new[] { PieceUsages.Crafting, PieceUsages.Furniture },
                Requirements = StoragePieces.ParseRecipe(recipe)
            };
            // Cloned from the workbench extension so that the StationExtension component and its
            // connection effect come with it.
            var extension = new CustomPiece(prefabName, ExtensionSource, config);
            var component = extension.IsValid() ? extension.PiecePrefab.GetComponent<StationExtension>() : null;
            if (component == null)
            {
                Plugin.Log.LogError($"Could not create {prefabName} from piece_workbench_ext1");
                return;
            }

            // The model builder replaces the look of the cloned prefab; the hearth's warmth is
            // added after it, so it sits on the finished prefab.
            build(extension.PiecePrefab);
            // the hearth gets the campfire's warmth
            if (prefabName == "LC_TavernHearth") MakeRealFire(extension.PiecePrefab, extension.Piece);
            // Both the piece and the StationExtension point at the counter: the first for
            // placement, the second for the level link.
            extension.Piece.m_craftingStation = station;
            component.m_craftingStation = station;
            component.m_maxStationDistance = ExtensionDistance;
            // No stacking and no continuous connection: each extension simply counts as one level
            // within 6 m.
            component.m_stack = false;
            component.m_continousConnection = false;
            // the connection effect starts at the given height on the extension
            component.m_connectionOffset = new Vector3(0f, connectionHeight, 0f);
            // Only a warning: the piece is still registered without a connection effect.
            if (component.m_connectionPrefab == null)
                Plugin.Log.LogWarning($"{prefabName}: no connection effect on piece_workbench_ext1");

            PieceUtil.RenderIcon(extension.Piece);
            PieceManager.Instance.AddPiece(extension);
        }

        // The hearth's warmth is the campfire's, read from fire_pit: its comfort and
        // comfort group, and a copy of each of its effect areas at the hearth's fire.
        private static void MakeRealFire(GameObject prefab, Piece piece)
        {
            // Without fire_pit the hearth is still registered, but with neither comfort nor warm
            // areas.
            var fire = PrefabManager.Instance.GetPrefab("fire_pit");
            if (fire == null)
            {
                Plugin.Log.LogWarning("Spit hearth: no campfire in the game to copy its warmth from");
                return;
            }

            var campfire = fire.GetComponent<Piece>();
            // Comfort is copied only when the campfire has a Piece; its effect areas are copied
            // either way.
            if (campfire != null)
            {
                piece.m_comfort = campfire.m_comfort;
                piece.m_comfortGroup = campfire.m_comfortGroup;
            }

            // When the model has no Fire anchor, the fire is assumed 0.3 m above the hearth's
            // origin.
            var anchor = ModelLibrary.Anchor("tavern_hearth", "Fire");
            var local = anchor != null ? anchor.localPosition : new Vector3(0f, 0.3f, 0f);
            var copied = 0;
            foreach (var area in fire.GetComponentsInChildren<EffectArea>(true))
            {
                var holder = new GameObject("LC_FireArea") { layer = area.gameObject.layer };
                holder.transform.SetParent(prefab.transform, false);
                // the area's height above the campfire, placed at the hearth's fire
                var relative = fire.transform.InverseTransformPoint(area.transform.position);
                // Only the area's height above the campfire is kept, clamped at 0, while its
                // horizontal offset is dropped. For example, an area 1.5 m up with the anchor at
                // (0, 0.4, 0.2) ends at (0, 1.9, 0.2).
                holder.transform.localPosition = local + new Vector3(0f, Mathf.Max(0f, relative.y), 0f);
                // a sphere or box area is copied with its scale; anything else becomes a 3 m sphere
                switch (area.GetComponent<Collider>())
                {
                    case SphereCollider sphere:
                    {
                        var c = holder.AddComponent<SphereCollider>();
                        c.center = sphere.center;
                        // The radius is scaled by the x of lossyScale only, with a tiny floor so
                        // that it never becomes zero; for example, radius 2 at scale 1.5 gives 3.
                        c.radius = sphere.radius * Mathf.Max(area.transform.lossyScale.x, 0.0001f);
                        break;
                    }
                    case BoxCollider box:
                    {
                        var c = holder.AddComponent<BoxCollider>();
                        c.center = box.center;
                        // A box's size is scaled per axis by the source area's world scale.
                        c.size = Vector3.Scale(box.size, area.transform.lossyScale);
                        break;
                    }
                    default:
                        holder.AddComponent<SphereCollider>().radius = 3f;
                        break;
                }
                // Every copied collider is a trigger, so the area is sensed without blocking
                // movement.
                holder.GetComponent<Collider>().isTrigger = true;
                var warm = holder.AddComponent<EffectArea>();
                // Copies the area's type, status effect and player-only flag; the area's other
                // settings keep their defaults.
                warm.m_type = area.m_type;
                warm.m_statusEffect = area.m_statusEffect;
                warm.m_playerOnly = area.m_playerOnly;
                copied++;
            }
            Plugin.Log.LogInfo($"Spit hearth: comfort {piece.m_comfort} ({piece.m_comfortGroup}), " +
                               $"{copied} warm area(s) from the campfire");
        }
    }
}

/*
 * Builds the visuals of three tavern props on given prefabs: a counter, an ale barrel and a spit
 * hearth. Each builder first tries an authored model from ModelLibrary and adds flame or light at
 * its named anchors. Otherwise it assembles the prop from copies of existing game prefabs placed
 * in the root's local space, then hands a centre and size to Kitbash.Finish. BuildCounter also
 * returns where the keeper should stand. BoundsIn measures copied parts so later pieces can rest
 * on them or be boxed.
 */
using UnityEngine;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace ValdeTra.Models
{
    internal static class TavernModels
    {
        /// <summary>
        /// Behind the counter: the front panel sits at positive z, so negative z is the serving
        /// side.
        /// </summary>
        private static readonly UnityEngine.Vector3 KeeperSpot = new Vector3(0f, 0f, -0.75f);

        /// <summary>
        /// CounterTop is the height of the top surface that the tankards, keg, jug and lantern
        /// stand on.
        /// </summary>
        private const float CounterLength = 3f, CounterTop = 1.05f, CounterDepth = 0.8f;
        private const float LanternRange = 7f, LanternIntensity = 1.6f;
        private const float LanternFlameScale = 0.12f, HearthFlameScale = 0.7f;
        /// <summary>
        /// Tried in order; the first prefab that copies successfully is used.
        /// </summary>
        private static readonly string[] HearthFlame = { "fire_pit", "piece_brazierfloor01" };
        private static readonly Color LanternColor = new Color(1f, 0.72f, 0.42f);

        internal static UnityEngine.Vector3 BuildCounter(UnityEngine.GameObject prefab)
        {
            if (ModelLibrary.TryApply(prefab, "tavern_counter", out Transform authored))
            {
                var light = ModelLibrary.Anchor("tavern_counter", "Light");
                ModelLibrary.AddFlame(authored, "LanternFlame", new[] { "piece_groundtorch_wood" },
                    light, LanternFlameScale);
                ModelLibrary.AddLight(authored, "Lantern", light, LanternColor, LanternRange,
                    LanternIntensity);
                var keeper = ModelLibrary.Anchor("tavern_counter", "Keeper");
                // Uses the authored model's Keeper anchor when it has one, else the default spot.
                return keeper != null ? keeper.localPosition : KeeperSpot;
            }

            GameObject go = Kitbash.PrepareRoot(prefab, "Innkeeper's counter");
            Transform root = go.transform;
            float half = CounterLength / 2f;

            // Panel centre is at half its 0.97 height so it rests on the ground, and it is 0.1
            // shorter than the counter.
            Kitbash.Fit(Kitbash.CopyVisual("wood_wall_half", root, "Front"),
                new Vector3(0f, 0.97f / 2f, 0.32f), new Vector3(CounterLength - 0.1f, 0.97f, 0.1f), 0f, false);
            // Runs for side −1 and +1, placing end panels at x = ±(1.5 − 0.08) = ±1.42.
            for (int side = -1; side <= 1; side += 2)
            {
                Kitbash.Fit(Kitbash.CopyVisual("wood_wall_half", root, side < 0 ? "EndL" : "EndR"),
                    new Vector3(side * (half - 0.08f), 0.97f / 2f, 0f),
                    new Vector3(0.1f, 0.97f, CounterDepth - 0.1f), 0f, false);
            }
            Kitbash.Fit(Kitbash.CopyVisual("wood_floor_1x1", root, "Shelf"),
                new Vector3(0f, 0.5f, -0.1f), new Vector3(CounterLength - 0.3f, 0.05f, 0.45f), 0f, false);
            // Three tiles at x −1, 0 and 1, each 1.02 wide so neighbours overlap by 0.02. Their
            // centre is 0.04 below CounterTop and they are 0.08 thick, so the upper face is
            // exactly at CounterTop.
            for (int tile = -1; tile <= 1; tile++)
                Kitbash.Fit(Kitbash.CopyVisual("wood_floor_1x1", root, $"Top{tile + 1}"),
                    new Vector3(tile * CounterLength / 3f, CounterTop - 0.04f, 0f),
                    new Vector3(CounterLength / 3f + 0.02f, 0.08f, CounterDepth), tile * 3f, false);

            Kitbash.Upright(Kitbash.CopyVisual("fermenter", root, "Keg"),
                new Vector3(-half + 0.35f, CounterTop, -0.12f), 0.5f, 90f);
            Kitbash.Upright(Kitbash.CopyVisual("Tankard", root, "TankardA"),
                new Vector3(-0.45f, CounterTop, 0.18f), 0.16f, 20f);
            Kitbash.Upright(Kitbash.CopyVisual("TankardAnniversary", root, "TankardB"),
                new Vector3(-0.1f, CounterTop, 0.22f), 0.16f, -35f);
            Kitbash.Upright(Kitbash.CopyVisual("Tankard", root, "TankardC"),
                new Vector3(0.3f, CounterTop, 0.14f), 0.16f, 140f);
            Kitbash.Upright(Kitbash.CopyVisual("MeadTasty", root, "Jug"),
                new Vector3(0.7f, CounterTop, -0.15f), 0.28f, 0f);

            // The lantern sits on the right end; its Fit centre is raised by half its 0.34 height
            // so it stands on the top.
            var lanternAt = new Vector3(half - 0.3f, CounterTop, -0.2f);
            Kitbash.Fit(Kitbash.CopyVisual("Lantern", root, "Lantern"), lanternAt + new Vector3(0f, 0.17f, 0f),
                new Vector3(0.17f, 0.34f, 0.17f), 0f, false);
            Glow(root, "LanternLight", lanternAt + new Vector3(0f, 0.25f, 0f));

            // The box is 1.15 tall (CounterTop plus 0.1) and centred at half that height.
            Kitbash.Finish(prefab, go, new Vector3(0f, (CounterTop + 0.1f) / 2f, 0f),
                new Vector3(CounterLength, CounterTop + 0.1f, CounterDepth));
            return KeeperSpot;
        }

        internal static void BuildBarrel(UnityEngine.GameObject prefab)
        {
            if (ModelLibrary.TryApply(prefab, "tavern_barrel", out _)) return;

            GameObject go = Kitbash.PrepareRoot(prefab, "Ale barrel");
            Transform root = go.transform;

            var barrel = Kitbash.CopyVisual("fermenter", root, "Barrel");
            Kitbash.Upright(barrel, Vector3.zero, 1.4f, 0f);
            // The tankard rests on the measured barrel top; 1.4 is the fallback when the barrel
            // copy failed.
            float topY = barrel != null ? BoundsIn(barrel, root).max.y : 1.4f;
            Kitbash.Upright(Kitbash.CopyVisual("Tankard", root, "Tankard"),
                new Vector3(0.12f, topY, 0.05f), 0.18f, 30f);

            // A part with no meshes falls back to a 1 × 1.5 box.
            var bounds = BoundsIn(go, root, 1f, 1.5f);
            Kitbash.Finish(prefab, go, bounds.center, bounds.size);
        }

        internal static void BuildHearth(UnityEngine.GameObject prefab)
        {
            if (ModelLibrary.TryApply(prefab, "tavern_hearth", out Transform authored))
            {
                ModelLibrary.AddFlame(authored, "Fire", HearthFlame,
                    ModelLibrary.Anchor("tavern_hearth", "Fire"), HearthFlameScale);
                return;
            }

            GameObject go = Kitbash.PrepareRoot(prefab, "Spit hearth");
            Transform root = go.transform;

            Kitbash.Fit(Kitbash.CopyVisual("stone_floor_2x2", root, "Footing"), new Vector3(0f, 0.05f, 0f),
                new Vector3(1.6f, 0.1f, 1.2f), 0f, false);
            GameObject fire = null;
            // Uses the first flame prefab that copies; fire stays null when none do, and
            // UprightByWidth ignores null.
            foreach (string prefabName in HearthFlame)
            {
                fire = Kitbash.CopyLit(prefabName, root, "Fire");
                if (fire != null) break;
            }
            UprightByWidth(fire, new Vector3(0f, 0.1f, 0f), 1.1f);

            GameObject spit = Kitbash.CopyVisual("piece_cookingstation", root, "Spit");
            UprightByWidth(spit, new Vector3(0f, 0.1f, 0f), 1.5f);
            // The meat hangs 0.22 below the measured spit top, or below 1.1 when the spit copy
            // failed.
            float spitTop = spit != null ? BoundsIn(spit, root).max.y : 1.1f;
            Kitbash.Upright(Kitbash.CopyVisual("CookedMeat", root, "MeatA"),
                new Vector3(-0.15f, spitTop - 0.22f, 0f), 0.14f, 90f);
            Kitbash.Upright(Kitbash.CopyVisual("CookedMeat", root, "MeatB"),
                new Vector3(0.15f, spitTop - 0.22f, 0f), 0.14f, -80f);

            Kitbash.Fit(Kitbash.CopyVisual("wood_pole_log", root, "LogA"), new Vector3(0.95f, 0.18f, 0.35f),
                new Vector3(0.16f, 0.16f, 0.7f), 0f, false);
            Kitbash.Fit(Kitbash.CopyVisual("wood_pole_log", root, "LogB"), new Vector3(0.95f, 0.18f, 0.15f),
                new Vector3(0.16f, 0.16f, 0.7f), 0f, false);

            var bounds = BoundsIn(go, root, 1.6f, 1.4f);
            Kitbash.Finish(prefab, go, bounds.center, bounds.size);
        }

        /// <summary>
        /// Resets scale and rotation, measures the part, then converts the wanted horizontal width
        /// into the height that Upright takes. A part sized (2, 1, 1) with width 1.1 has footprint
        /// 2 and gets height 0.55. A near-zero footprint keeps the natural height.
        /// </summary>
        private static void UprightByWidth(GameObject part, Vector3 foot, float width)
        {
            if (part == null) return;
            part.transform.localScale = Vector3.one;
            part.transform.localRotation = Quaternion.identity;
            var size = Kitbash.LocalBounds(part).size;
            var footprint = Mathf.Max(size.x, size.z);
            Kitbash.Upright(part, foot, footprint > 0.0001f ? size.y * width / footprint : size.y, 0f);
        }

        /// <summary>
        /// Transforms all eight corners of every child mesh's bounds into space's local frame and
        /// encloses them, inactive children included. With no meshes it returns a width × height ×
        /// width box resting on the origin.
        /// </summary>
        internal static Bounds BoundsIn(GameObject part, Transform space,
            float width = 1f, float height = 1f)
        {
            var toSpace = space.worldToLocalMatrix;
            bool first = false;
            Bounds bounds = default;
            foreach (var filter in part.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null) continue;
                var local = filter.sharedMesh.bounds;
                var matrix = toSpace * filter.transform.localToWorldMatrix;
                for (int corner = 0; corner < 8; corner++)
                {
                    // Bits 0, 1 and 2 of corner choose the sign on x, y and z, so 0–7 covers every
                    // corner once.
                    Vector3 point = local.center + Vector3.Scale(local.extents, new Vector3(
                        (corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1,
                        (corner & 4) == 0 ? -1 : 1));
                    var inSpace = matrix.MultiplyPoint3x4(point);
                    if (!first) { bounds = new Bounds(inSpace, Vector3.zero); first = true; }
                    else bounds.Encapsulate(inSpace);
                }
            }
            return first ? bounds : new Bounds(new Vector3(0f, height / 2f, 0f), new Vector3(width, height, width));
        }

        /// <summary>
        /// Adds a shadowless point light in the lantern colour, plus a LightLod component on the
        /// same object.
        /// </summary>
        private static void Glow(Transform root, string name, Vector3 at)
        {
            var go = new GameObject(name);
            go.transform.SetParent(root, false);
            go.transform.localPosition = at;
            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = LanternColor;
            light.range = LanternRange;
            light.intensity = LanternIntensity;
            light.shadows = LightShadows.None;
            go.AddComponent<LightLod>();
        }

    }
}

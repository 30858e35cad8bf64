/*
 * Draws a two-line coloured column with an optional point light over marked item drops, one colour
 * and height per rarity. A drop is marked through a ZDO integer, so each client attaches the beam
 * itself in the ItemDrop.Awake postfix, and the marking machine attaches it directly. All live
 * beams sit in one static list that Rank re-sorts by distance every half second, deciding which
 * beams are drawn and which of the nearest get lights. Any exception turns every beam off for the
 * rest of the session through the shared _broken flag.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValdeTra.Legends
{
    // A coloured column over dropped loot, one colour per rarity. Runs on every machine: the ZDO
    // rides with the drop.
    [HarmonyPatch]
    internal sealed class LootBeam : MonoBehaviour
    {
        /// <summary>
        /// Stored offset by one so that 0 can mean unmarked: rarity 2 is stored as 3, and Attach
        /// subtracts the one again.
        /// </summary>
        internal const string ZdoBeam = "LC_Beam"; // rarity + 1; 0 = no beam

        private const float DrawRange = 80f;
        private const float LightRange = 25f;
        private const int MaxLights = 4;
        /// <summary>
        /// How often Rank re-sorts the beams, in unscaled seconds, so pausing or slowing game time
        /// does not stop it.
        /// </summary>
        private const float RankSeconds = 0.5f;

        // One colour per rarity, lowest first.
        private static readonly Color[] Colors =
        {
            new Color32(120, 199, 244, 255),
            new Color32(231, 190, 85, 255),
            new Color32(178, 108, 240, 255),
            new Color32(255, 118, 43, 255),
            new Color32(255, 77, 109, 255),
            new Color32(79, 224, 200, 255),
        };
        /// <summary>
        /// Indexed by the same rarity as Colors, so both arrays must keep the same length.
        /// </summary>
        private static readonly float[] Heights = { 4f, 5f, 6f, 7f, 8f, 8f };

        /// <summary>
        /// Cached after the first search, null included, so a missing shader is looked for only
        /// once.
        /// </summary>
        private static Material _material;
        private static bool _materialLooked;
        /// <summary>
        /// Set by the first failure and never cleared, which blocks every later attach and tick.
        /// </summary>
        private static bool _broken;

        private LineRenderer _core, _glow;
        private Light _light;
        private Color _color;
        private float _height;
        private float _phase, _distance;
        private bool _inRange = true, _lit;

        /// <summary>
        /// Holds every beam for ranking; OnDestroy removes entries, and Rank also drops destroyed
        /// ones.
        /// </summary>
        private static readonly List<LootBeam> All = new List<LootBeam>();
        /// <summary>
        /// Shared by all beams: whichever beam ticks first past this time ranks them all and pushes
        /// it forward, so the others skip ranking that frame.
        /// </summary>
        private static float _nextRank;

        // Marks a drop with its rarity: the ZDO value travels to every client, which attaches the
        // beam when the drop wakes up.
        internal static void Mark(ItemDrop drop, int rarity)
        {
            if (drop == null || drop.m_nview == null || !drop.m_nview.IsValid()) return;
            drop.m_nview.GetZDO().Set(ZdoBeam, rarity + 1);
            // The local drop is given its beam straight away rather than waiting for an Awake on
            // this machine.
            Attach(drop, rarity + 1);
        }

        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Awake))]
        [HarmonyPostfix]
        private static void OnAwake(ItemDrop __instance)
        {
            // A drop whose ZDO holds 0 or lacks the key gets no beam.
            if (_broken || __instance.m_nview == null || !__instance.m_nview.IsValid()) return;
            int mark = __instance.m_nview.GetZDO().GetInt(ZdoBeam, 0);
            if (mark > 0) Attach(__instance, mark);
        }

        private static void Attach(ItemDrop drop, int mark)
        {
            // Headless machines draw nothing, and the component check keeps Mark and OnAwake from
            // attaching a second beam to the same drop.
            if (_broken || UiState.Headless || drop.GetComponent<LootBeam>() != null) return;
            try
            {
                if (BeamMaterial() == null) return;
                // Out-of-range marks fall back to the nearest colour: a mark of 9 gives rarity 8,
                // which is clamped to 5, the last entry.
                drop.gameObject.AddComponent<LootBeam>().Setup(Mathf.Clamp(mark - 1, 0, Colors.Length - 1));
            }
            catch (System.Exception e) { Fail(e); }
        }

        private void Setup(int rarity)
        {
            _color = Colors[rarity];
            _height = Heights[rarity];
            // A random offset of about one full sine period, so neighbouring beams do not pulse in
            // step.
            _phase = Random.Range(0f, 6.28f);
            Build(transform, _color, out _core, out _glow);
            var go = new GameObject("LC_BeamLight");
            go.transform.SetParent(transform, false);
            _light = go.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = _color;
            _light.range = 4f;
            _light.intensity = 1.4f;
            _light.shadows = LightShadows.None;
            // Stays off until Rank places this beam among the nearest lit ones.
            _light.enabled = false;
            All.Add(this);
            _nextRank = 0f; // rank now, not within half a second
        }

        // The two lines of a beam.
        internal static bool Build(Transform parent, Color color, out LineRenderer core, out LineRenderer glow)
        {
            core = glow = null;
            if (BeamMaterial() == null) return false;
            glow = Line(parent, color, "LC_BeamGlow", 0.5f, 0.12f);
            core = Line(parent, color, "LC_BeamCore", 0.09f, 0.03f);
            // Blends the colour halfway to white: the first colour, about (0.47, 0.78, 0.96),
            // becomes about (0.74, 0.89, 0.98) at alpha 0.9.
            core.startColor = CoreColor(color, 1f);
            core.endColor = new Color(color.r, color.g, color.b, 0f); // fade out at the top
            return true;
        }

        /// <summary>
        /// Uses world positions, as the lines are set to world space; pulse scales only the glow's
        /// width and alpha, while width and alpha apply to both lines.
        /// </summary>
        internal static void Pose(LineRenderer core, LineRenderer glow, Vector3 bottom, float height, Color color,
                                  float pulse, float width = 1f, float alpha = 1f)
        {
            var top = bottom + Vector3.up * height;
            core.SetPosition(0, bottom);
            core.SetPosition(1, top);
            glow.SetPosition(0, bottom);
            glow.SetPosition(1, top);
            core.widthMultiplier = width;
            core.startColor = CoreColor(color, alpha);
            glow.widthMultiplier = pulse * width;
            // With pulse between 0.6 and 1.0 the glow's base alpha ranges from 0.21 to 0.35.
            glow.startColor = new Color(color.r, color.g, color.b, 0.35f * pulse * alpha);
        }

        private static Color CoreColor(Color color, float alpha)
            => new Color(Mathf.Lerp(color.r, 1f, 0.5f), Mathf.Lerp(color.g, 1f, 0.5f), Mathf.Lerp(color.b, 1f, 0.5f), 0.9f * alpha);

        private static LineRenderer Line(Transform parent, Color color, string name, float bottom, float top)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = _material;
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.startWidth = bottom;
            line.endWidth = top;
            line.numCapVertices = 0;
            line.alignment = LineAlignment.View;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            line.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            line.startColor = new Color(color.r, color.g, color.b, 0.35f);
            line.endColor = new Color(color.r, color.g, color.b, 0f);
            return line;
        }

        private void OnDestroy() => All.Remove(this);

        private void LateUpdate()
        {
            if (_broken) return;
            try { Tick(); }
            catch (System.Exception e) { Fail(e); }
        }

        private void Tick()
        {
            // Rank runs before the visibility test so a newly set-up beam, whose _nextRank was
            // reset to 0, uses fresh range values on its first frame.
            if (Time.unscaledTime >= _nextRank) Rank();
            bool shown = _inRange && PackConfig.Enabled.Value && PackConfig.LootBeamsEnabled.Value;
            // Renderers and light are switched only when their state changes.
            if (_core.enabled != shown) { _core.enabled = shown; _glow.enabled = shown; }
            if (_light.enabled != (shown && _lit)) _light.enabled = shown && _lit;
            if (!shown) return;

            var bottom = transform.position;
            // Pulse swings between 0.6 and 1.0 at 2.2 radians per second of game time.
            float pulse = 0.8f + 0.2f * Mathf.Sin(Time.time * 2.2f + _phase);
            Pose(_core, _glow, bottom, _height, _color, pulse);
            if (_lit)
            {
                _light.transform.position = bottom + Vector3.up * 0.7f;
                _light.intensity = 1.4f * pulse;
            }
        }

        // The nearest drops get the lights, and past 80 m no-one gets a beam at all.
        private static void Rank()
        {
            _nextRank = Time.unscaledTime + RankSeconds;
            // Distance is measured from the local player, then the game camera, then the world
            // origin.
            var camera = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position
                : GameCamera.instance != null ? GameCamera.instance.transform.position : Vector3.zero;
            // Unity's null test also catches beams whose objects are destroyed but not yet
            // removed.
            All.RemoveAll(b => b == null);
            foreach (var beam in All) beam._distance = Vector3.Distance(beam.transform.position, camera);
            // Sorting nearest first lets the loop below hand out lights in order: with beams at
            // 10, 15, 20, 22 and 24 m, the first four are lit and the one at 24 m is not.
            All.Sort((a, b) => a._distance.CompareTo(b._distance));
            int lights = 0;
            foreach (var beam in All)
            {
                beam._inRange = beam._distance <= DrawRange;
                beam._lit = beam._distance <= LightRange && lights < MaxLights;
                if (beam._lit) lights++;
            }
        }

        // The first of these shaders that exists here is used.
        internal static Material BeamMaterial()
        {
            // Returns the cached result, which may be null, on every call after the first.
            if (_materialLooked) return _material;
            _materialLooked = true;
            foreach (var name in new[]
            {
                "Legacy Shaders/Particles/Additive", "Mobile/Particles/Additive",
                "Particles/Standard Unlit", "Sprites/Default"
            })
            {
                var shader = Shader.Find(name);
                if (shader == null) continue;
                _material = new Material(shader) { name = "LC_LootBeam" };
                if (_material.HasProperty("_TintColor")) _material.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
                if (name == "Particles/Standard Unlit") // transparent, additive blending
                {
                    // In Unity's BlendMode, 5 is SrcAlpha and 1 is One; queue 3000 is the
                    // transparent queue.
                    _material.SetFloat("_Mode", 4f);
                    _material.SetFloat("_SrcBlend", 5f);
                    _material.SetFloat("_DstBlend", 1f);
                    _material.SetFloat("_ZWrite", 0f);
                    _material.EnableKeyword("_ALPHABLEND_ON");
                    _material.SetOverrideTag("RenderType", "Transparent");
                    _material.renderQueue = 3000;
                }
                Plugin.Log.LogInfo($"Loot beams: shader {name}");
                break;
            }
            // Attach and Build then return early, so no drop gets a beam.
            if (_material == null) Plugin.Log.LogInfo("Loot beams: no particle shader in the game, beams are off");
            return _material;
        }

        private static void Fail(System.Exception e)
        {
            if (_broken) return;
            // Only the first error is logged and acted on.
            _broken = true;
            Plugin.Log.LogError($"Loot beams: switched off after an error: {e}");
            foreach (var beam in All)
            {
                if (beam == null) continue;
                if (beam._core != null) beam._core.enabled = false;
                if (beam._glow != null) beam._glow.enabled = false;
                if (beam._light != null) beam._light.enabled = false;
                // Disabling the component also stops its LateUpdate.
                beam.enabled = false;
            }
        }
    }
}

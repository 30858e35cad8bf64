/*
 * One persistent component, created by Ensure, drives the tint each frame. It moves a blend
 * between 0 and 1 and applies it at up to 0.55 strength over base colours captured from the
 * current EnvMan. Those saved colours belong to one EnvMan instance and are dropped when it
 * changes or when ResetWorld finds them stale. The gameplay patches act on the risen state
 * reported by BloodMoonNet, and the sleep patch on the client phase.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValdeTra.BloodMoon;

// What the blood moon does on this machine: a red tint on the fog, ambient light, sun and sky,
// eased in and out, the greeting sent to the host once a local player exists, and the patches for
// fiercer blows, more stars, richer loot and no sleep.
//
// The colours are remembered after every EnvMan.SetEnv, before the tint is laid over them again.
// The sky shader reads _SunFogColor, _SunColor and _AmbientColor as globals, so Apply sets those too,
// and TintSky recolours every colour property of the skybox material (restored when the sky changes).
[HarmonyPatch]
internal sealed class BloodMoonFx : MonoBehaviour
{
    private static readonly Color Blood = new(0.55f, 0.06f, 0.04f);
    private static readonly Color SkyBlood = new(0.75f, 0.28f, 0.36f);
    private static readonly int SunFogColor = Shader.PropertyToID("_SunFogColor");
    private static readonly int SunColor = Shader.PropertyToID("_SunColor");
    private static readonly int AmbientColor = Shader.PropertyToID("_AmbientColor");

    private static BloodMoonFx _instance;

    private static Color _baseFog;
    private static Color _baseAmbient;
    private static Color _baseLight;
    private static Color _baseSunFog;
    private static float _baseIntensity;
    private static bool _haveBase;
    private static bool _tinted;
    private static EnvMan _baseEnv;

    private static Material _sky;
    /// <summary>
    /// Original value of every colour property of the material in _sky, kept so RestoreSky can put
    /// each one back.
    /// </summary>
    private static readonly List<(int id, Color colour)> _skyBase = new();

    private float _blend;
    private Player _helloFor;

    internal static void Ensure()
    {
        // Idempotent, and DontDestroyOnLoad keeps the single object across scene loads.
        if (_instance != null) return;
        GameObject go = new("ValdeTra_BloodMoonFx");
        DontDestroyOnLoad(go);
        _instance = go.AddComponent<BloodMoonFx>();
        // Music is loaded everywhere except on a dedicated server; with no ZNet, as in the main
        // menu, it loads too.
        if (ZNet.instance == null || !ZNet.instance.IsDedicated())
            BloodMoonMusic.Load(_instance);
    }

    internal static void ResetWorld()
    {
        // Saved colours from another or missing EnvMan are stale, so the sky is restored and they
        // are forgotten. Otherwise an active tint is undone with Apply(0), which lerps everything
        // back to the saved colours.
        if (_baseEnv == null || _baseEnv != EnvMan.instance)
        {
            RestoreSky();
            _haveBase = false;
            _baseEnv = null;
        }
        else if (_tinted)
        {
            Apply(0f);
        }
        _tinted = false;
        if (_instance != null)
        {
            _instance._blend = 0f;
            // Clearing this makes the next local player send the greeting again.
            _instance._helloFor = null;
        }
    }

    [HarmonyPatch(typeof(EnvMan), "SetEnv")]
    [HarmonyPostfix]
    private static void RememberGameColours(EnvMan __instance)
    {
        // As a postfix this runs after the game has written the new environment's colours, so
        // these are the untinted values. An active tint is then laid straight back over them so a
        // change of environment does not drop it.
        _baseFog = RenderSettings.fogColor;
        _baseAmbient = RenderSettings.ambientLight;
        _baseLight = __instance.m_dirLight != null ? __instance.m_dirLight.color : Color.white;
        _baseIntensity = __instance.m_dirLight != null ? __instance.m_dirLight.intensity : 1f;
        _baseSunFog = __instance.m_sunFogColor;
        _haveBase = true;
        _baseEnv = __instance;
        if (_tinted && _instance != null)
            Apply(_instance._blend * 0.55f);
    }

    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        // The greeting goes once per local Player object, so a new player object sends it again.
        if (player != null && player != _helloFor)
        {
            _helloFor = player;
            BloodMoonNet.Hello();
        }

        // A different EnvMan means a new world, so the saved colours no longer apply.
        if (_haveBase && _baseEnv != EnvMan.instance)
        {
            RestoreSky();
            _haveBase = false;
            _tinted = false;
            _blend = 0f;
        }

        bool want = BloodMoonNet.RisenHere && PackConfig.BloodMoonRedSky.Value && EnvMan.instance != null;
        // At 0.2 per second a full fade takes 5 seconds. The blend keeps moving even without saved
        // colours, so it is current once they exist.
        _blend = Mathf.MoveTowards(_blend, want ? 1f : 0f, Time.deltaTime * 0.2f);
        if (!_haveBase || EnvMan.instance == null) return;

        if (_blend <= 0f)
        {
            // One last Apply(0) returns fog, light and sky to their saved colours before tinting
            // stops.
            if (_tinted)
            {
                Apply(0f);
                _tinted = false;
            }
            return;
        }
        // The blend is capped at 0.55 strength, so at full blend the fog sits 55% of the way to
        // Blood.
        Apply(_blend * 0.55f);
        _tinted = true;
    }

    private static void Apply(float k)
    {
        RenderSettings.fogColor = Color.Lerp(_baseFog, Blood, k);
        // Ambient light gets only 60% of k: at k = 0.55 it is 0.33 of the way to a darker blood.
        RenderSettings.ambientLight = Color.Lerp(_baseAmbient, Blood * 0.8f, k * 0.6f);
        Light sun = EnvMan.instance.m_dirLight;
        Color light = Color.Lerp(_baseLight, new Color(1f, 0.25f, 0.2f), k);
        if (sun != null) sun.color = light;
        // The sun fog leads the rest: at k = 0.55 the factor is min(1, 0.88) = 0.88.
        Color sunFog = Color.Lerp(_baseSunFog, Blood * 1.4f, Mathf.Min(1f, k * 1.6f));
        EnvMan.instance.m_sunFogColor = sunFog;
        Shader.SetGlobalColor(SunFogColor, sunFog);
        // The shader's sun colour is the tinted light times the intensity saved from the
        // environment.
        Shader.SetGlobalColor(SunColor, light * _baseIntensity);
        Shader.SetGlobalColor(AmbientColor, RenderSettings.ambientLight);
        TintSky(k);
    }

    private static void TintSky(float k)
    {
        Material sky = RenderSettings.skybox;
        if (sky == null) return;
        // On a new skybox material the old one is restored first, then every colour property of
        // the new one is captured once and their names logged.
        if (sky != _sky)
        {
            RestoreSky();
            _sky = sky;
            _skyBase.Clear();
            Shader shader = sky.shader;
            List<string> names = new();
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                if (shader.GetPropertyType(i) != ShaderPropertyType.Color) continue;
                int id = shader.GetPropertyNameId(i);
                _skyBase.Add((id, sky.GetColor(id)));
                names.Add(shader.GetPropertyName(i));
            }
            Plugin.Log.LogInfo($"Blood moon: sky {sky.name} ({shader.name}), colours: {string.Join(", ", names)}");
        }
        foreach ((int id, Color colour) in _skyBase)
        {
            // Each colour moves toward SkyBlood scaled by its brightest channel, with a floor of
            // 0.2, so dark colours stay dark. For a colour whose maximum is 0.5, the target is
            // (0.375, 0.14, 0.18), reached 66% of the way at k = 0.55; alpha is kept.
            Color tinted = Color.Lerp(colour, SkyBlood * Mathf.Max(colour.maxColorComponent, 0.2f), Mathf.Min(1f, k * 1.2f));
            tinted.a = colour.a;
            sky.SetColor(id, tinted);
        }
    }

    private static void RestoreSky()
    {
        // Nothing has been captured yet, so there is nothing to restore.
        if (_sky == null) return;
        foreach ((int id, Color colour) in _skyBase)
            _sky.SetColor(id, colour);
    }

    /// <summary>
    /// Wild means any character that is neither a player nor tamed.
    /// </summary>
    private static bool Wild(Character c) => c != null && !c.IsPlayer() && !c.IsTamed();

    [HarmonyPatch(typeof(Character), "Damage")]
    [HarmonyPrefix]
    private static void FiercerBlows(HitData hit)
    {
        // A prefix, so the modifier scales the hit before Character.Damage applies it, and only
        // for attacks by wild creatures.
        if (!BloodMoonNet.RisenHere || hit == null) return;
        if (Wild(hit.GetAttacker()))
            hit.ApplyModifier(PackConfig.BloodMoonMonsterDamage.Value);
    }

    [HarmonyPatch(typeof(SpawnSystem), "GetLevelUpChance", new[] { typeof(Vector3), typeof(SpawnSystem.SpawnData) })]
    [HarmonyPostfix]
    [HarmonyAfter("treextr.pathofvalheiman")]
    private static void MoreStars(ref float __result)
    {
        // Clamped as a percentage: a chance of 10 with a multiplier of 2 becomes 20. The
        // HarmonyAfter id makes this postfix scale that patch's result.
        if (BloodMoonNet.RisenHere)
            __result = Mathf.Clamp(__result * PackConfig.BloodMoonStarChance.Value, 0f, 100f);
    }

    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    [HarmonyPostfix]
    private static void RicherLoot(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
    {
        if (!BloodMoonNet.RisenHere || __result == null || !Wild(__instance.m_character)) return;
        // The factor is at least 1, so a zero or negative setting never removes drops; a stack of
        // 3 with factor 2 becomes 6.
        int factor = Mathf.Max(1, PackConfig.BloodMoonLoot.Value);
        for (int i = 0; i < __result.Count; i++)
            __result[i] = new KeyValuePair<GameObject, int>(__result[i].Key, __result[i].Value * factor);
        // The blood moon's title may add one more of a drop for the one who wears it.
        Tavern.SagaPerks.BloodMoonDrop(__instance.m_character, __result);
    }

    [HarmonyPatch(typeof(EnvMan), "CanSleep")]
    [HarmonyPostfix]
    private static void NoSleep(ref bool __result)
    {
        // Sleep is refused in any client phase other than the default, not only while the moon is
        // risen.
        if (BloodMoonNet.ClientPhase != default && PackConfig.BloodMoonEnabled.Value && PackConfig.BloodMoonNoSleep.Value)
            __result = false;
    }
}

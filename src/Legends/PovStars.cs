using System;
using System.Collections;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace ValdeTra.Legends
{
    // Sets a legend's star level a frame after its creation, on the owner only. If PathOfValheiman
    // is installed, it is told to leave the level alone, and modifiers a legend must not carry are
    // removed.
    internal sealed class PovStars : MonoBehaviour
    {
        private const string PovGuid = "treextr.pathofvalheiman";
        private const string StarsFlag = "pt.crar.stars";
        private const string ManualFlag = "pt.crar.manual";

        private static PovStars _runner;

        internal static bool PovInstalled => Chainloader.PluginInfos.ContainsKey(PovGuid);

        /// <summary>
        /// Stars above the game's own maximum are kept only where PathOfValheiman is installed to
        /// carry them; otherwise they are capped at vanillaMax.
        /// </summary>
        internal static int Cap(int stars, int vanillaMax) => PovInstalled ? stars : Mathf.Min(stars, vanillaMax);

        internal static void Apply(Character legend, int stars)
        {
            // One persistent runner hosts every coroutine, so the legend's object is not the one
            // running it.
            if (_runner == null)
            {
                var go = new GameObject("ValdeTra_PovStars");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _runner = go.AddComponent<PovStars>();
            }
            _runner.StartCoroutine(_runner.Run(legend, stars));
        }

        private IEnumerator Run(Character legend, int stars)
        {
            yield return null; // one frame, so the creature has woken up
            // The legend may be gone or owned elsewhere after a frame; zero stars leave the level
            // from SetLevel in SpawnAt.
            if (legend == null || stars <= 0 || legend.m_nview == null || !legend.m_nview.IsValid() || !legend.m_nview.IsOwner()) yield break;

            var zdo = legend.m_nview.GetZDO();
            if (PovInstalled)
            {
                // Flags are set before SetLevel so PathOfValheiman sees them when it reacts to the
                // new level.
                zdo.Set(StarsFlag, true);
                zdo.Set(ManualFlag, true); // PoV leaves the level alone from now on
            }
            legend.SetLevel(stars + 1);
            // Another frame passes, so PathOfValheiman's modifiers exist before they are stripped.
            yield return null;
            if (legend == null || !legend.m_nview.IsValid()) yield break;
            if (PovInstalled) StripModifiers(legend);
            // Health is rebuilt last, after stripping, so the modifiers that remain and the new
            // level both count.
            legend.SetupMaxHealth(); // LegendSpawner's health postfix runs again for the new level
            legend.SetHealth(legend.GetMaxHealth());
            Plugin.Log.LogInfo($"Legend {legend.name}: level {legend.GetLevel()} ({stars} stars), health {legend.GetMaxHealth():0}"
                + (PovInstalled ? ", PathOfValheiman modifiers: " + Modifiers(legend) : ", PathOfValheiman not installed"));
        }

        // PoV's RarityMods: Set replaces them all (there is no remove), the bits are read by name.
        private static void LookUp()
        {
            // Reflection runs once; null methods mean the PathOfValheiman API could not be found
            // and stripping is skipped.
            if (_lookedUp) return;
            _lookedUp = true;
            var type = HarmonyLib.AccessTools.TypeByName("PassiveTree.RarityMods");
            _modsOn = type != null ? HarmonyLib.AccessTools.Method(type, "On", new[] { typeof(Character) }) : null;
            _modNames = type != null && _modsOn != null ? HarmonyLib.AccessTools.Method(type, "Names", new[] { _modsOn.ReturnType }) : null;
            _modsSet = type != null && _modsOn != null ? HarmonyLib.AccessTools.Method(type, "Set", new[] { typeof(Character), _modsOn.ReturnType }) : null;
        }

        // Modifiers a legend must not carry; removed only if present.
        private static readonly string[] Banned = { "Splitting", "Unbreakable", "Heir", "Mirror", "Bound", "Blink", "Runecarver" };
        private static MethodInfo _modsOn, _modNames, _modsSet;
        private static bool _lookedUp;

        private static void StripModifiers(Character c)
        {
            LookUp();
            if (_modsOn == null || _modsSet == null) return;
            try
            {
                var type = _modsOn.ReturnType;
                long now = Convert.ToInt64(_modsOn.Invoke(null, new object[] { c }));
                long bad = 0;
                // Names missing from the enum are ignored, so a renamed modifier doesn't stop the
                // rest.
                foreach (var name in Banned) if (Enum.IsDefined(type, name)) bad |= Convert.ToInt64(Enum.Parse(type, name));
                // Set is only called when a banned bit is present, as it replaces the whole
                // modifier set.
                if ((now & bad) == 0) return;
                _modsSet.Invoke(null, new object[] { c, Enum.ToObject(type, now & ~bad) });
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Legend {c.name}: could not remove modifiers: {e.GetBaseException().Message}"); }
        }

        private static string Modifiers(Character c)
        {
            LookUp();
            if (_modsOn == null || _modNames == null) return "unknown (PathOfValheiman API changed?)";
            try { var names = _modNames.Invoke(null, new object[] { _modsOn.Invoke(null, new object[] { c }) }) as string; return string.IsNullOrEmpty(names) ? "none yet" : names; }
            catch (Exception e) { return "unknown: " + e.GetBaseException().Message; }
        }
    }
}

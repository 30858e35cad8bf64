// The player verbs of the caravan and the invasions: looking around for creatures, fighting them
// (hits go through Character.Damage with the player as the attacker, as a swing does), reading the
// map's pins and what the HUD shows over the game (banners, top bars).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeTra.Host
{
    public static class VerbsRaids
    {
        /// <summary>How far a hit reaches: a bow shot.</summary>
        private const float Reach = 50f;

        private static IEnumerable<Character> Creatures(float radius) =>
            Character.GetAllCharacters()
                .Where(c => c != null && !(c is Player) && !c.IsDead() && c.gameObject.activeInHierarchy
                    && Vector3.Distance(c.transform.position, Verbs.Me.transform.position) <= radius)
                .OrderBy(c => Vector3.Distance(c.transform.position, Verbs.Me.transform.position))
                .ToList();

        private static string Describe(Character c) =>
            $"{Utils.GetPrefabName(c.gameObject)} level {c.GetLevel()} health {c.GetHealth():0}/{c.GetMaxHealth():0} " +
            $"at {c.transform.position} ({Vector3.Distance(c.transform.position, Verbs.Me.transform.position):0} m)";

        [Verb("creatures", "[radius]: lists the living creatures around the player (default 100 m), nearest first")]
        private static void List(string[] args)
        {
            List<Character> found = Creatures(Verbs.Float(args, 0, 100f)).ToList();
            foreach (Character c in found) Verbs.Say(Describe(c));
            Verbs.Say(found.Count + " creature(s)");
        }

        [Verb("kill", "<creature|all> [damage]: hits the nearest creature of that name (or each one) within 50 m until it dies (default 50 damage a hit)")]
        private static void Kill(string[] args)
        {
            string name = args.Length > 0 ? args[0] : "";
            float damage = Verbs.Float(args, 1, 50f);
            List<Character> targets = Creatures(Reach).Where(c => name == "all" || Utils.GetPrefabName(c.gameObject) == name).ToList();
            if (name != "all") targets = targets.Take(1).ToList();
            if (targets.Count == 0) { Verbs.Say("no " + name + " within " + Reach + " m"); return; }
            foreach (Character target in targets)
            {
                string label = Utils.GetPrefabName(target.gameObject) + " level " + target.GetLevel();
                int hits = 0;
                // A frame between two swings, so what the game does between them happens.
                while (target != null && !target.IsDead() && hits < 1000)
                {
                    Verbs.Strike(target, damage);
                    hits++;
                    GameHost.Frame();
                }
                Verbs.Say($"killed {label} in {hits} hit(s)");
            }
        }

        [Verb("map", ": lists the pins on the map")]
        private static void Map(string[] args)
        {
            if (Minimap.instance == null) { Verbs.Say("no map"); return; }
            foreach (Minimap.PinData pin in Minimap.instance.m_pins)
                Verbs.Say($"[pin {pin.m_type}] {pin.m_name} at {pin.m_pos}");
            Verbs.Say(Minimap.instance.m_pins.Count + " pin(s)");
        }

        [Verb("hud", ": lists the banners and bars shown over the game (not the windows)")]
        private static void Hud(string[] args)
        {
            GameObject front = Jotunn.Managers.GUIManager.CustomGUIFront;
            foreach (Canvas canvas in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
            {
                GameObject root = canvas.gameObject;
                if (canvas.transform.parent != null || root == front || !root.activeInHierarchy) continue;
                // A title's shadow is the same words again: each text is said once.
                var said = new HashSet<string>();
                foreach (Component c in root.GetComponentsInChildren<Component>(false))
                {
                    string text = c is Text t ? t.text : c is TMPro.TextMeshProUGUI tmp ? tmp.text : null;
                    if (string.IsNullOrWhiteSpace(text) || !Shown(c.transform) || !said.Add(text)) continue;
                    Verbs.Say("[" + root.name + "] " + text);
                }
            }
        }

        /// <summary>Whether no canvas group above the text has faded it out.</summary>
        private static bool Shown(Transform t)
        {
            for (; t != null; t = t.parent)
                foreach (CanvasGroup group in t.gameObject.GetComponents<CanvasGroup>())
                    if (group.alpha <= 0.01f) return false;
            return true;
        }
    }
}

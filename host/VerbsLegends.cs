// The example host's verbs for legends, the altar, blood moons and wards: striking a creature once
// (as a swing does, through Character.Damage with the player as attacker), reading health, the
// status effects (with the values set on them) and skills, the items on the ground and the sky's
// colours, and going to bed.
using System.Linq;
using UnityEngine;
using static ValdeTra.Host.Verbs;

namespace ValdeTra.Host
{
    /// <summary>
    /// Verbs built on Verbs' helpers, which are imported through using static.
    /// </summary>
    public static class VerbsLegends
    {
        [Verb("hit", "<creature> [damage] [skill]: strikes the nearest creature of that prefab or shown name once (default 10 damage, with a sword)")]
        private static void Hit(string[] args)
        {
            // The name may have several words (a legend's); the numbers and the skill come after it.
            int named = 0;
            while (named < args.Length && !float.TryParse(args[named], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _)) named++;
            // Leading words up to the first number form the name. "hit Boar 30 Axes" gives named 1
            // and the name "Boar". A skill can only follow a damage number: without one, the skill
            // word is read as part of the name.
            Character target = named > 0 ? Creature(string.Join(" ", args.Take(named))) : null;
            if (target == null) { Say("nothing called that to hit"); return; }
            // Keeps the last name word at index 0, so damage sits at 1 and skill at 2. "hit Big
            // Troll 30" becomes ["Troll", "30"].
            args = args.Skip(named - 1).ToArray();
            // A missing or unknown skill falls back to Swords; the name is matched ignoring case.
            Skills.SkillType skill = args.Length > 2 && System.Enum.TryParse(args[2], true, out Skills.SkillType s) ? s : Skills.SkillType.Swords;
            // Damage defaults to 10.
            float dealt = Strike(target, Float(args, 1, 10f), skill);
            // Each hit raises the skill used by 1. Nothing happens when the player has no Skills
            // component.
            Me.GetComponent<Skills>()?.RaiseSkill(skill, 1f);
            // Checked after the hit, so a killing blow reports the kill.
            Say(target == null || target.IsDead()
                ? $"killed {Utils.GetPrefabName(target.gameObject)} ({dealt:0.#} damage)"
                : $"hit {Utils.GetPrefabName(target.gameObject)} for {dealt:0.#}: health {target.GetHealth():0.#} of {target.GetMaxHealth():0.#}");
            GameHost.Frame();
        }

        /// <summary>The nearest living creature with that prefab name or that shown name (a legend's).</summary>
        private static Character Creature(string name) =>
            Character.GetAllCharacters()
                .Where(c => c != null && c != Me && !c.IsDead() && c.gameObject.activeInHierarchy
                    && (Utils.GetPrefabName(c.gameObject) == name || Shown(c.GetHoverName()) == name))
                .OrderBy(c => Vector3.Distance(c.transform.position, Me.transform.position))
                .FirstOrDefault();

        /// <summary>A name without its rich-text tags, as the screen shows it.</summary>
        private static string Shown(string text) => System.Text.RegularExpressions.Regex.Replace(text ?? "", "<[^>]*>", "");

        [Verb("ground", "[radius]: the items lying on the ground around the player (default 10 m)")]
        private static void Ground(string[] args)
        {
            float radius = Float(args, 0, 10f);
            // Only active, top-level drops within the radius count. They are grouped by prefab
            // name and sorted by it.
            var items = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Where(d => d.gameObject.activeInHierarchy && d.transform.parent == null
                    && Vector3.Distance(d.transform.position, Me.transform.position) <= radius)
                .GroupBy(d => Utils.GetPrefabName(d.gameObject)).OrderBy(g => g.Key).ToList();
            // Stacks are summed per kind. The beam note is added when any MonoBehaviour on any of
            // the group's drops has the type name "LootBeam", matched by name only.
            foreach (var group in items)
                Say($"{group.Key} x{group.Sum(d => d.m_itemData.m_stack)}"
                    + (group.Any(d => d.gameObject.GetComponents<MonoBehaviour>().Any(c => c.GetType().Name == "LootBeam")) ? " (with a beam of light)" : ""));
            // Counts kinds of item, not items.
            Say(items.Count == 0 ? "nothing lies here" : $"{items.Count} kind(s) of item");
        }

        [Verb("sky", ": the colours of the sky: fog, ambient light and sun")]
        private static void Sky(string[] args)
        {
            // Without a directional light the sun colour is left out.
            Light sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            Say($"fog {Colour(RenderSettings.fogColor)}, ambient {Colour(RenderSettings.ambientLight)}"
                + (sun != null ? $", sun {Colour(sun.color)}" : "") + $", day fraction {EnvMan.instance.GetDayFraction():0.00}");
        }

        /// <summary>
        /// Each channel is scaled from 0..1 to 0..255, truncated, and printed as two hex digits: r
        /// 1, g 0.5, b 0 gives #FF7F00, since 0.5 × 255 = 127.5 becomes 127.
        /// </summary>
        private static string Colour(Color c) => $"#{(int)(c.r * 255):X2}{(int)(c.g * 255):X2}{(int)(c.b * 255):X2}";

        [Verb("health", "[name]: the shown name, level and health of the nearest creature (or piece) of that name; the player's own without one")]
        private static void Health(string[] args)
        {
            if (args.Length == 0) { Say($"health {Me.GetHealth():0.#} of {Me.GetMaxHealth():0.#}"); return; }
            // Tries a living creature with the full name first. Only if there is none does it look
            // for an object named by the first word, skipping the player's own object.
            Character character = Creature(string.Join(" ", args));
            GameObject go = character == null ? Named(args[0]).FirstOrDefault(g => g != Me.gameObject) : null;
            // A piece's health is read from its WearNTear.
            WearNTear piece = go != null ? go.GetComponent<WearNTear>() : null;
            if (character != null)
                Say($"{character.GetHoverName()} level {character.GetLevel()}: health {character.GetHealth():0.#} of {character.GetMaxHealth():0.#}");
            else if (piece != null)
                Say($"{args[0]}: health {piece.m_healthLeft:0.#} of {piece.m_health:0.#}");
            else
                Say("nothing called that");
        }

        [Verb("effects", ": the status effects on the player, with their time left and the values set on them, the map's explore radius, and the skills")]
        private static void Effects(string[] args)
        {
            foreach (StatusEffect effect in Me.GetSEMan().GetStatusEffects())
            {
                // Only effects with a time limit show the time left, divided by 60 for minutes: 90
                // left prints "1.5 min left".
                string left = effect.m_ttl > 0f ? $", {effect.GetRemaningTime() / 60f:0.#} min left" : "";
                Say($"{Localization.instance.Localize(effect.m_name)} ({effect.name}){left}{Values(effect)}");
            }
            Say($"map explore radius {Minimap.instance.m_exploreRadius:0.#}");
            Skills skills = Me.GetComponent<Skills>();
            // Skips None and All, and any skill at level 0.
            if (skills != null)
                foreach (Skills.SkillType type in System.Enum.GetValues(typeof(Skills.SkillType)))
                    if (type != Skills.SkillType.None && type != Skills.SkillType.All && skills.GetSkillLevel(type) > 0f)
                        Say($"skill {type} {skills.GetSkillLevel(type):0.##}");
        }

        /// <summary>The fields of the effect's own kinds (stats and up) that differ from a new one's: what src set on it.</summary>
        private static string Values(StatusEffect effect)
        {
            // A fresh instance of the same type, built even with a non-public constructor, gives
            // the default value of each field to compare against.
            object blank = System.Activator.CreateInstance(effect.GetType(), true);
            var set = new System.Collections.Generic.List<string>();
            // Only public instance fields declared by StatusEffect's subclasses, not
            // StatusEffect's own fields.
            foreach (var field in effect.GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                         .Where(f => f.DeclaringType != typeof(StatusEffect) && f.DeclaringType.IsSubclassOf(typeof(StatusEffect))))
            {
                object value = field.GetValue(effect);
                // Damage-modifier lists are always printed, as type=modifier pairs. Other values
                // are printed only when they differ from the fresh instance's, and floats with at
                // most three decimals.
                string shown = value is System.Collections.Generic.List<HitData.DamageModPair> mods ? string.Join(" ", mods.Select(m => $"{m.m_type}={m.m_modifier}"))
                    : Equals(value, field.GetValue(blank)) ? ""
                    : value is float number ? number.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : value.ToString();
                if (shown != "") set.Add(field.Name + " " + shown);
            }
            // Prefixed with ": " so it joins the effect's line; empty when nothing is printed.
            return set.Count > 0 ? ": " + string.Join(", ", set) : "";
        }

        [Verb("sleep", ": goes to bed; sleeps until morning when sleeping is allowed")]
        private static void Sleep(string[] args)
        {
            if (!EnvMan.instance.CanSleep())
            {
                // When sleeping is refused, the player gets the same center message key the game
                // uses.
                Me.Message(MessageHud.MessageType.Center, "$msg_cantsleep");
                Say("cannot sleep now");
                return;
            }
            // Sleeping is set around the skip to morning and one frame, then cleared.
            Me.SetSleeping(true);
            EnvMan.instance.SkipToMorning();
            GameHost.Frame();
            Me.SetSleeping(false);
            // Prints the current day and the world time in whole seconds.
            Say($"slept until day {EnvMan.instance.GetCurrentDay()}, time {ZNet.instance.GetTimeSeconds():0}s");
        }
    }
}

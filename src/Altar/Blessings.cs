using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ValdeTra.Contracts;
using ValdeTra.Storage;
using UnityEngine;

namespace ValdeTra.Altar
{
    /// <summary>
    /// The blessing itself: a custom status effect. Resistances go through m_mods and the
    /// stat fields of SE_Stats; the damage bonuses are applied to the blessed player's own hits.
    /// </summary>
    internal sealed class GodBlessing : SE_Stats
    {
        // the melee skills whose hits get the melee bonus
        private static readonly HashSet<Skills.SkillType> MeleeSkills = new HashSet<Skills.SkillType>
            { Skills.SkillType.Swords, Skills.SkillType.Knives, Skills.SkillType.Clubs,
              Skills.SkillType.Polearms, Skills.SkillType.Spears, Skills.SkillType.Axes, Skills.SkillType.Unarmed };

        /// <summary>
        /// Each share is already multiplied by the configured strength; 0.25 means +25%.
        /// </summary>
        public float Lightning;
        public float Melee;
        public float Ranged;
        public float Magic;

        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            // Base modifiers run first, so these factors apply on top of whatever SE_Stats itself
            // changes.
            base.ModifyAttack(skill, ref hitData);
            // "+X% damage" scales every damage type of the hit by the factor 1+X
            if (Melee > 0f && MeleeSkills.Contains(skill))
                hitData.m_damage.Modify(1f + Melee);
            // bows and crossbows
            if (Ranged > 0f && (skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows))
                hitData.m_damage.Modify(1f + Ranged);
            // Elemental and blood magic share one bonus.
            if (Magic > 0f && (skill == Skills.SkillType.ElementalMagic || skill == Skills.SkillType.BloodMagic))
                hitData.m_damage.Modify(1f + Magic);
            // extra lightning damage on every hit, as a share of the hit's total damage
            if (Lightning > 0f)
                hitData.m_damage.m_lightning += hitData.GetTotalDamage() * Lightning;
        }
    }

    /// <summary>
    /// Keeps each god's blessing on the local player while it lasts, widens the map reveal
    /// radius and rolls the double-harvest chance when crops are picked.
    /// </summary>
    [HarmonyPatch]
    internal sealed class Blessings : MonoBehaviour
    {
        private static Blessings _instance;
        /// <summary>
        /// Only picks of these item prefabs can roll the double harvest.
        /// </summary>
        private static readonly HashSet<string> Crops = new HashSet<string>
        {
            "Carrot", "Turnip", "Onion", "Barley", "Flax", "CarrotSeeds", "TurnipSeeds",
            "OnionSeeds", "Raspberry", "Blueberries", "Cloudberry", "Dandelion", "Thistle", "Mushroom",
            "MushroomYellow", "MushroomBlue", "MushroomJotunPuffs", "MushroomMagecap",
            "Vineberry", "VineberrySeeds", "Fiddleheadfern", "MushroomSmokePuff",
        };
        private float _nextCheck;
        /// <summary>
        /// -1 means the minimap's own radius has not been read yet.
        /// </summary>
        private float _baseExplore = -1f;
        /// <summary>
        /// Remembers which player object was greeted, so a new character or world greets the host
        /// again.
        /// </summary>
        private Player _helloFor;

        internal static void Ensure()
        {
            if (_instance != null) return;
            var go = new GameObject("ValdeTra_Blessings");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<Blessings>();
        }

        /// <summary>
        /// The name's stable hash is what finds this god's effect on the player, so it must stay
        /// the same between builds.
        /// </summary>
        private static string SeName(string god) => "LC_Blessing_" + god;

        /// <summary>Sum of all currently running blessings for one effect kind, already multiplied by
        /// the configured strength; 0 means nothing of that kind is active.</summary>
        internal static float Active(string effect)
        {
            if (Player.m_localPlayer == null) return 0f;
            float add = 0f;
            foreach (var god in AltarCatalog.Current.Gods.Where(g => SecondsLeft(g.Id) > 0))
                if (god.Effects.TryGetValue(effect, out float p)) add += p * PackConfig.BlessingStrength.Value;
            return add;
        }

        private void Update()
        {
            if (Time.time < _nextCheck) return;
            // The blessings are checked every two seconds, not every frame.
            _nextCheck = Time.time + 2f;
            var p = Player.m_localPlayer;
            if (p == null || ZNet.instance == null) return;
            // The host holds the state itself, so only clients send the hello.
            if (p != _helloFor) { _helloFor = p; if (!ZNet.instance.IsServer()) AltarNet.Hello(); }
            var sem = p.GetSEMan();
            foreach (var god in AltarCatalog.Current.Gods)
            {
                double left = SecondsLeft(god.Id);
                int hash = SeName(god.Id).GetStableHashCode();
                var effect = sem.GetStatusEffect(hash);
                if (left <= 0)
                {
                    // An expired blessing is removed from the player as soon as its time runs out.
                    if (effect != null) sem.RemoveStatusEffect(hash, true);
                    continue;
                }
                if (effect == null)
                {
                    effect = sem.AddStatusEffect(Make(god));
                    // If the status effect manager refuses the effect, this god is skipped and
                    // tried again on the next check.
                    if (effect == null) continue;
                }
                // The effect's lifetime is pushed to the remaining time on every check, so the
                // running effect never ends on its own before the shared timer does.
                effect.m_ttl = effect.m_time + (float)left;
            }
            // map reveal: scale the minimap's own explore radius from its base value
            if (Minimap.instance != null)
            {
                // The base radius is read once and every later value is scaled from it; scaling
                // the current value would compound with each check.
                if (_baseExplore < 0) _baseExplore = Minimap.instance.m_exploreRadius;
                Minimap.instance.m_exploreRadius = _baseExplore * (1f + Active("explore_radius"));
            }
        }

        /// <summary>Remaining time of one god's blessing: the host's own (AltarNet) or the local
        /// extension from <see cref="ToastForTheGod"/>, whichever lasts longer. Extensions are
        /// dropped when the world session changes.</summary>
        internal static double SecondsLeft(string god)
        {
            double host = AltarNet.SecondsLeft(god);
            // Extensions belong to one world session; a new ZNet instance clears them before they
            // are read.
            if (_extendedIn != ZNet.instance) { ExtendedUntil.Clear(); _extendedIn = ZNet.instance; }
            if (!ExtendedUntil.TryGetValue(god, out float local)) return host;
            // Extensions are stored as absolute Time.time, so the local remainder shrinks on its
            // own.
            return System.Math.Max(host, local - Time.time);
        }

        private static readonly Dictionary<string, float> ExtendedUntil = new Dictionary<string, float>();

        /// <summary>Lets one god's blessing run the given seconds from now on this client, where that
        /// is longer than it has left (the god's favour title).</summary>
        internal static void Lengthen(string god, float seconds)
        {
            if (SecondsLeft(god) >= seconds) return;
            ExtendedUntil[god] = Time.time + seconds;
            if (_instance != null) _instance._nextCheck = 0f;
        }
        private static ZNet _extendedIn;

        /// <summary>Extends every running god blessing by the given share of its remaining time,
        /// but never beyond the configured blessing length. Returns the number of gods whose
        /// blessing was actually extended.</summary>
        internal static int ToastForTheGod(float share)
        {
            if (Player.m_localPlayer == null) return 0;
            // clamp each one to the configured length at most
            float cap = PackConfig.BlessingMinutes.Value * 60f;
            int extended = 0;
            foreach (var god in AltarCatalog.Current.Gods)
            {
                float left = (float)SecondsLeft(god.Id);
                if (left <= 0) continue;
                // With 600 s left, share 0.5 and cap 1800: min(900, 1800) - 600 gives 300 more.
                // With 2000 s left the cap is lifted to 2000 by the Max, so extra is 0.
                float extra = Mathf.Min(left * (1f + share), Mathf.Max(left, cap)) - left;
                if (extra <= 0) continue; // already at (or past) the cap
                ExtendedUntil[god.Id] = Time.time + left + extra;
                extended++;
            }
            // Forces the next Update to run right away, so the new lifetimes reach the status
            // effects without the two-second wait.
            if (_instance != null) _instance._nextCheck = 0f;
            return extended;
        }

        /// <summary>Builds the custom status effect one god's blessing makes up.</summary>
        private static StatusEffect Make(God god)
        {
            float s = PackConfig.BlessingStrength.Value;
            var se = ScriptableObject.CreateInstance<GodBlessing>();
            // Effects the god does not have read as 0.
            float E(string key) => god.Effects.TryGetValue(key, out float v) ? v : 0f;
            // Any positive value gives the same flat Resistant modifier; the size of the value
            // does not matter.
            void Resist(string key, HitData.DamageType type)
            { if (E(key) > 0f) se.m_mods.Add(new HitData.DamageModPair { m_type = type, m_modifier = HitData.DamageModifier.Resistant }); }
            se.name = SeName(god.Id);
            se.m_name = Loc.T("Благословение: " + god.LocalName, "Blessing of " + god.LocalName);
            se.m_tooltip = Describe(god);
            se.m_icon = StorageWindow.ItemIcon(god.Icon);
            se.m_category = "LC_Blessing";
            se.Lightning = E("lightning") * s;
            se.Melee = E("melee_damage") * s;
            se.Ranged = E("ranged_damage") * s;
            se.Magic = E("magic_damage") * s;
            if (E("skill_xp") > 0f) { se.m_raiseSkill = Skills.SkillType.All; se.m_raiseSkillModifier = E("skill_xp") * s; }
            if (E("sneak") > 0f) { se.m_skillLevel = Skills.SkillType.Sneak; se.m_skillLevelModifier = E("sneak") * s; }
            // Regen fields are multipliers, so no effect must give 1, not 0.
            se.m_healthRegenMultiplier = 1f + E("health_regen") * s;
            se.m_staminaRegenMultiplier = 1f + E("stamina_regen") * s;
            se.m_eitrRegenMultiplier = 1f + E("eitr_regen") * s;
            // Stamina costs are modifiers where a negative value means less use, so the effect's
            // share is negated.
            se.m_blockStaminaUseModifier = -E("block_stamina") * s;
            se.m_runStaminaDrainModifier = -E("run_stamina") * s;
            se.m_jumpStaminaUseModifier = -E("jump_stamina") * s;
            se.m_swimStaminaUseModifier = -E("swim_stamina") * s;
            se.m_swimSpeedModifier = E("swim_speed") * s;
            se.m_speedModifier = E("speed") * s;
            se.m_addMaxCarryWeight = E("carry_weight") * s;
            se.m_addArmor = E("armor") * s;
            // The list is replaced before the resistances are added; adding them first would lose
            // them.
            se.m_mods = new List<HitData.DamageModPair>();
            Resist("resist_frost", HitData.DamageType.Frost);
            Resist("resist_fire", HitData.DamageType.Fire);
            Resist("resist_poison", HitData.DamageType.Poison);
            Resist("resist_lightning", HitData.DamageType.Lightning);
            Resist("resist_spirit", HitData.DamageType.Spirit);
            return se;
        }
        /// <summary>What one god's blessing is, in words — tooltip text
        /// and the altar's own description, one phrase per owned kind.</summary>
        internal static string Describe(God god)
        {
            float s = PackConfig.BlessingStrength.Value;
            var parts = new List<string>();
            foreach (var kv in god.Effects)
            {
                string k = kv.Key;
                float p = kv.Value * s;
                // pct is for shares (0.15 shows as 15%); num is for flat amounts such as carry
                // weight, armour and Sneak.
                string pct = $"{p * 100f:0}%", num = $"{p:0}";
                // Unknown effect keys give no words, so they stay silent in the tooltip.
                switch (k)
                {
                    case "skill_xp": parts.Add(Loc.T($"+{pct} опыта навыков", $"+{pct} skill experience")); break;
                    case "explore_radius": parts.Add(Loc.T($"+{pct} к обзору карты", $"+{pct} map reveal radius")); break;
                    case "lightning": parts.Add(Loc.T($"+{pct} урона молнией к атакам", $"+{pct} lightning damage on attacks")); break;
                    case "melee_damage": parts.Add(Loc.T($"+{pct} урона в ближнем бою", $"+{pct} melee damage")); break;
                    case "ranged_damage": parts.Add(Loc.T($"+{pct} урона луками и арбалетами", $"+{pct} bow and crossbow damage")); break;
                    case "magic_damage": parts.Add(Loc.T($"+{pct} урона магией", $"+{pct} magic damage")); break;
                    case "harvest": parts.Add(Loc.T($"{pct} шанс двойного сбора урожая", $"{pct} chance of a double harvest")); break;
                    case "health_regen": parts.Add(Loc.T($"+{pct} восстановления здоровья", $"+{pct} health regeneration")); break;
                    case "stamina_regen": parts.Add(Loc.T($"+{pct} восстановления выносливости", $"+{pct} stamina regeneration")); break;
                    case "eitr_regen": parts.Add(Loc.T($"+{pct} восстановления эйтра", $"+{pct} eitr regeneration")); break;
                    case "block_stamina": parts.Add(Loc.T($"−{pct} выносливости на блок", $"−{pct} block stamina")); break;
                    case "run_stamina": parts.Add(Loc.T($"−{pct} выносливости на бег", $"−{pct} running stamina")); break;
                    case "jump_stamina": parts.Add(Loc.T($"−{pct} выносливости на прыжок", $"−{pct} jump stamina")); break;
                    case "swim_stamina": parts.Add(Loc.T($"−{pct} выносливости в воде", $"−{pct} swimming stamina")); break;
                    case "swim_speed": parts.Add(Loc.T($"+{pct} скорости плавания", $"+{pct} swimming speed")); break;
                    case "speed": parts.Add(Loc.T($"+{pct} скорости движения", $"+{pct} movement speed")); break;
                    case "carry_weight": parts.Add(Loc.T($"+{num} к переносимому весу", $"+{num} carry weight")); break;
                    case "armor": parts.Add(Loc.T($"+{num} брони", $"+{num} armour")); break;
                    case "sneak": parts.Add(Loc.T($"+{num} к Скрытности", $"+{num} Sneak")); break;
                    case "resist_frost": parts.Add(Loc.T("сопротивление холоду", "frost resistance")); break;
                    case "resist_fire": parts.Add(Loc.T("сопротивление огню", "fire resistance")); break;
                    case "resist_poison": parts.Add(Loc.T("сопротивление яду", "poison resistance")); break;
                    case "resist_lightning": parts.Add(Loc.T("сопротивление молнии", "lightning resistance")); break;
                    case "resist_spirit": parts.Add(Loc.T("сопротивление духу", "spirit resistance")); break;
                }
            }
            return string.Join(", ", parts);
        }

        /// <summary>
        /// Double harvest: the prefix notes whether this is a not yet picked crop,
        /// the postfix rolls the blessing's chance once the local player has picked it
        /// and gives the same item once more.
        /// </summary>
        [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
        [HarmonyPrefix]
        private static void BeforePick(Pickable __instance, out bool __state)
        {
            // Captured before Interact runs, because once the crop is picked these fields no
            // longer tell a fresh crop apart.
            __state = !__instance.m_picked && !__instance.m_pickedLocal
                      && __instance.m_itemPrefab != null && Crops.Contains(__instance.m_itemPrefab.name);
        }

        [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
        [HarmonyPostfix]
        private static void AfterPick(Pickable __instance, Humanoid character, bool __state)
        {
            // Rolls only when this call really picked a crop and the local player did the picking,
            // so other players' picks never roll here.
            if (!__state || !__instance.m_pickedLocal || character != Player.m_localPlayer) return;
            float share = Active("harvest");
            // The chance is the summed share, so blessings stacked to 1 or more always double the
            // harvest.
            if (share <= 0 || !(UnityEngine.Random.value < share)) return;
            // Gives at least one item even if the pickable's amount is 0.
            ContractNet.Give((Player)character, __instance.m_itemPrefab.name, Mathf.Max(1, __instance.m_amount));
            character.Message(MessageHud.MessageType.TopLeft, Loc.T("Благословение удвоило урожай", "The blessing doubled the harvest"), 0, null);
        }

        [HarmonyPatch(typeof(Pickable), nameof(Pickable.SetPicked))]
        [HarmonyPostfix]
        private static void AfterRegrow(Pickable __instance, bool picked)
        {
            // Clears the local picked flag when the crop regrows, so the next pick passes the
            // prefix check again.
            if (!picked) __instance.m_pickedLocal = false; // regrown, the next pick counts again
        }
    }
}

// Stand-in for the optional mod PathOfValheiman (creature stars with rarity modifiers): its plug-in id,
// PassiveTree.RarityMods (On, Names, Set) that the plug-in reaches by name, the two creature flags it
// sets ("pt.crar.stars": the stars carry modifiers; "pt.crar.manual": another mod sets the level), its
// "Max stars" cap on a creature's level, and its level-up chance patch the blood moon runs after.
// Written from the plug-in's calls; loaded only when asked.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    [BepInPlugin(Guid, "PathOfValheiman", "1.0.0")]
    public class PathOfValheimanPlugin : BaseUnityPlugin
    {
        public const string Guid = "treextr.pathofvalheiman";

        public static ConfigEntry<int> MaxStars;
        public static ConfigEntry<float> LevelUpChance;

        public void Awake()
        {
            MaxStars = Config.Bind("Creatures", "Max stars", 10, "The most stars a creature can have.");
            LevelUpChance = Config.Bind("Creatures", "Level up chance", 1.5f, "Multiplies the chance of each star a spawned creature rolls.");
            new Harmony(Guid).CreateClassProcessor(typeof(CreatureStars)).Patch();
        }

        /// <summary>PoV looks at each creature of this machine on the frame after it appears.</summary>
        public void Update() => CreatureStars.LookAtNew();
    }

    /// <summary>The modifiers a starred creature carries, one bit each: the seven the plug-in takes off
    /// a legend by name, between plain ones of the stand-in's own.</summary>
    [Flags]
    public enum RarityMod : long
    {
        None = 0,
        Splitting = 1L << 0,
        ModA = 1L << 1,
        Unbreakable = 1L << 2,
        ModB = 1L << 3,
        Heir = 1L << 4,
        ModC = 1L << 5,
        Mirror = 1L << 6,
        ModD = 1L << 7,
        Bound = 1L << 8,
        ModE = 1L << 9,
        Blink = 1L << 10,
        ModF = 1L << 11,
        Runecarver = 1L << 12,
    }

    public static class RarityMods
    {
        public const string ModsKey = "creature.mods";
        public const string StarsFlag = "pt.crar.stars";
        public const string ManualFlag = "pt.crar.manual";

        /// <summary>The modifiers on the creature (none without a network object).</summary>
        public static RarityMod On(Character character)
        {
            ZDO zdo = Zdo(character);
            return zdo != null ? (RarityMod)zdo.GetLong(ModsKey, 0L) : RarityMod.None;
        }

        /// <summary>The names of the modifiers set, comma separated, in the order the bits run; "" for none.</summary>
        public static string Names(RarityMod mods) =>
            string.Join(", ", Enum.GetValues(typeof(RarityMod)).Cast<RarityMod>().Where(m => m != RarityMod.None && (mods & m) == m));

        /// <summary>Replaces all of the creature's modifiers.</summary>
        public static void Set(Character character, RarityMod mods) => Zdo(character)?.Set(ModsKey, (long)mods);

        /// <summary>One modifier a star: the n-th star brings the n-th modifier of the list.</summary>
        public static RarityMod ForStars(int stars)
        {
            RarityMod mods = RarityMod.None;
            foreach (RarityMod mod in Enum.GetValues(typeof(RarityMod)).Cast<RarityMod>().Where(m => m != RarityMod.None).Take(Math.Max(0, stars)))
            {
                mods |= mod;
            }
            return mods;
        }

        internal static ZDO Zdo(Character character) =>
            character != null && character.m_nview != null && character.m_nview.IsValid() ? character.m_nview.GetZDO() : null;
    }

    [HarmonyPatch]
    internal static class CreatureStars
    {
        private static readonly HashSet<Character> Seen = new HashSet<Character>();

        /// <summary>No creature passes Max stars, whoever sets its level.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.SetLevel)), HarmonyPrefix]
        private static void Cap(Character __instance, ref int level)
        {
            if (!__instance.IsPlayer())
            {
                level = Mathf.Min(level, PathOfValheimanPlugin.MaxStars.Value + 1);
            }
        }

        /// <summary>A creature whose stars carry modifiers gets them anew for its new level.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.SetLevel)), HarmonyPostfix]
        private static void Reroll(Character __instance)
        {
            ZDO zdo = RarityMods.Zdo(__instance);
            if (zdo != null && zdo.IsOwner() && zdo.GetBool(RarityMods.StarsFlag))
            {
                RarityMods.Set(__instance, RarityMods.ForStars(__instance.GetLevel() - 1));
            }
        }

        /// <summary>Spawned creatures roll their stars more often.</summary>
        [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.GetLevelUpChance), typeof(Vector3), typeof(SpawnSystem.SpawnData)), HarmonyPostfix]
        private static void MoreStars(ref float __result) => __result *= PathOfValheimanPlugin.LevelUpChance.Value;

        /// <summary>A creature seen for the first time, owned here, whose level no other mod has taken
        /// over: its stars carry modifiers from now on, and it gets those of the stars it has.</summary>
        internal static void LookAtNew()
        {
            Seen.RemoveWhere(c => c == null);
            foreach (Character c in Character.GetAllCharacters().ToList())
            {
                if (c == null || c.IsPlayer() || !Seen.Add(c))
                {
                    continue;
                }
                ZDO zdo = RarityMods.Zdo(c);
                if (zdo == null || !zdo.IsOwner() || zdo.GetBool(RarityMods.ManualFlag) || zdo.GetBool(RarityMods.StarsFlag))
                {
                    continue;
                }
                zdo.Set(RarityMods.StarsFlag, true);
                RarityMods.Set(c, RarityMods.ForStars(c.GetLevel() - 1));
            }
        }
    }
}

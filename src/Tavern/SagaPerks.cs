using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValdeTra.Tavern
{
    /// <summary>
    /// What wearing a title is for: a small perk that sits only where its title sits.
    /// </summary>
    [HarmonyPatch]
    internal static class SagaPerks
    {
        // ----- telling -----

        internal static bool Enabled => PackConfig.Enabled.Value && Tavern.Enabled && PackConfig.TitlePerks.Value;

        /// <summary>What a player wears, as this game last heard it. No id means no perk.</summary>
        private static string Worn(long playerId) =>
            playerId != 0 && Enabled ? SagaNet.WornId(playerId) : null;

        /// <summary>
        /// Null without a local player, so a dedicated server never gets these local perks.
        /// </summary>
        private static string LocalWorn => Player.m_localPlayer != null ? Worn(Player.m_localPlayer.GetPlayerID()) : null;

        /// <summary>
        /// On the server, where the saga is, against what a peer wears for it. A client has no saga
        /// to be right with, and the figure is the server's to take.
        /// </summary>
        private static string ServerWorn(long playerId) =>
            Enabled && SagaServer.Instance != null ? SagaServer.Instance.WornId(playerId) : null;

        /// <summary>Coin a taken contract pays its taker besides the standing's own, 5%.</summary>
        internal static int ContractCoins(long playerId, int coins) =>
            coins > 0 && ServerWorn(playerId) == "board2" ? coins + Mathf.Max(1, Mathf.RoundToInt(coins * BoardCoins)) : coins;

        /// <summary>Extra coin on a caravan's earnings, 5%.</summary>
        internal static int CaravanBonus(long peer, int coins)
        {
            // Returns only the extra coin, not the new total. 100 coins give 5. 10 coins give 0,
            // because RoundToInt(0.5) rounds to the even number.
            if (coins <= 0 || !Enabled || SagaServer.Instance == null) return 0;
            return SagaServer.Instance.WornIdOfPeer(peer) == "caravanfriend" ? Mathf.RoundToInt(coins * CaravanPrices) : 0;
        }

        /// <summary>Sigrun's serving lasting 10% longer if she wears the lord's, 5% if the soul's.</summary>
        internal static float FeastSeconds(float seconds)
        {
            // A 60-second serving becomes 66 seconds with the lord's title and 63 with the soul's.
            return LocalWorn switch
            {
                "feast_lord" => seconds * 1.10f,
                "feast_soul" => seconds * 1.05f,
                _ => seconds,
            };
        }

        /// <summary>
        /// Fractions of a whole: 0.05 is 5%.
        /// </summary>
        private const float BoardCoins = 0.05f;
        private const float CaravanPrices = 0.05f;
        private const float BlessingLonger = 0.08f;
        private const float StaminaSaved = 0.05f;
        private const float BloodMoonDropChance = 0.05f;

        // ----- on her -----

        /// <summary>Her drunkenness wears off 1.5 times faster and her hangovers last half as long, on her own game.</summary>
        internal static bool Bottomless => LocalWorn == "bottomless";

        /// <summary>A blessing lasts 8% longer if she wears the god's favour.</summary>
        internal static float BlessingShare => LocalWorn == "godsfavour" ? BlessingLonger : 0f;

        // ----- in the fight -----

        /// <summary>A title's extra damage against the kind of foe it was earned on.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        [HarmonyPrefix]
        static void TitleDamage(Character __instance, HitData hit)
        {
            try
            {
                // Players are never the target of a bonus, so titles add nothing against other
                // players.
                if (hit == null || __instance == null || __instance is Player || !Enabled) return;
                // Only a blow whose attacker is a player counts.
                if (hit.GetAttacker() is not Player p) return;
                // The title comes from this game's copy of who wears what. It is null until a
                // player list has named it.
                string worn = Worn(p.GetPlayerID());
                if (worn == null) return;
                float bonus = DamageBonus(worn, __instance);
                // ApplyModifier scales every damage type of the hit, so 0.03 means ×1.03.
                if (bonus > 0f) hit.ApplyModifier(1f + bonus);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"Saga: title damage failed: {ex.Message}");
            }
        }

        private static float DamageBonus(string worn, Character target) => worn switch
        {
            "legend_hunter" => Legends.LegendSpawner.LegendOf(target) != null ? 0.03f : 0f,
            "legend_slayer" => Legends.LegendSpawner.LegendOf(target) != null ? 0.05f : 0f,
            "legend_bane" => Legends.LegendSpawner.LegendOf(target) != null ? 0.08f : 0f,
            "hearth_defender" => IsInvader(target) ? 0.03f : 0f,
            "shield_wall" => IsInvader(target) ? 0.06f : 0f,
            "godbreaker" => target.IsBoss() ? 0.03f : 0f,
            "nighthunter" => EnvMan.IsNight() ? 0.03f : 0f,
            _ => 0f,
        };

        /// <summary>
        /// Invaders are recognised by a non-empty "LC_Invader" string on their ZDO.
        /// </summary>
        private static bool IsInvader(Character c) =>
            c.m_nview != null && c.m_nview.IsValid() && !string.IsNullOrEmpty(c.m_nview.GetZDO().GetString("LC_Invader", ""));

        /// <summary>A chance at one more of what a creature drops, for the one who wears the blood moon's title.</summary>
        internal static void BloodMoonDrop(Character creature, List<KeyValuePair<GameObject, int>> drops)
        {
            // An empty table stays empty, because the perk only adds to what is already there.
            if (creature == null || drops == null || drops.Count == 0 || !Enabled) return;
            if (creature.m_lastHit?.GetAttacker() is not Player p) return;
            if (Worn(p.GetPlayerID()) != "blood_moon") return;
            // Random.value lies between 0 and 1, so about one kill in twenty passes this check.
            if (Random.value >= BloodMoonDropChance) return;
            // One more of a random entry of the table: an existing entry grows, nothing is added.
            int first = Random.Range(0, drops.Count);
            // If the chosen entry has no prefab, the roll is lost and no other entry is tried.
            if (drops[first].Key != null)
                drops[first] = new KeyValuePair<GameObject, int>(drops[first].Key, drops[first].Value + 1);
        }

        // ----- at work -----

        /// <summary>The builder's labour, as the game counts it her own: stamina is local to her.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.GetBuildStamina))]
        [HarmonyPostfix]
        static void BuilderStamina(Player __instance, ref float __result)
        {
            // Only the local player's cost changes. A cost of 10 becomes 9.5.
            if (__instance == Player.m_localPlayer && LocalWorn == "builder2") __result *= 1f - StaminaSaved;
        }

        // ----- felling -----
        // Felling has no game method of her own to get stamina back from, so it is read from the
        // blow that struck the wood.

        [HarmonyPatch(typeof(TreeBase), nameof(TreeBase.Damage))]
        [HarmonyPrefix] static void ChopTree(HitData hit) => Chopped(hit);

        /// <summary>
        /// Logs and trees are patched one by one, because felling has no single method that covers
        /// both.
        /// </summary>
        [HarmonyPatch(typeof(TreeLog), nameof(TreeLog.Damage))]
        [HarmonyPrefix] static void ChopLog(HitData hit) => Chopped(hit);

        /// <summary>
        /// Stumps are Destructibles, and only the ones of the Tree type count.
        /// </summary>
        [HarmonyPatch(typeof(Destructible), nameof(Destructible.Damage))]
        [HarmonyPrefix]
        static void ChopStump(Destructible __instance, HitData hit)
        {
            if (__instance.GetDestructibleType() == DestructibleType.Tree) Chopped(hit);
        }

        /// <summary>
        /// The last attack that already got its stamina back. A swing that strikes several pieces
        /// of wood refunds once.
        /// </summary>
        private static Attack _refunded;

        private static void Chopped(HitData hit)
        {
            try
            {
                Player me = Player.m_localPlayer;
                // Only an axe blow struck by the local player while she wears the woodcutter's
                // title counts.
                if (hit == null || me == null || hit.m_skill != Skills.SkillType.Axes
                    || hit.GetAttacker() != me || LocalWorn != "woodcutter") return;
                Attack attack = me.m_currentAttack;
                if (attack == null || attack == _refunded) return;
                _refunded = attack;
                float cost = attack.GetAttackStamina();
                // An attack costing 20 stamina gives 1 back.
                if (cost > 0f) me.AddStamina(cost * StaminaSaved);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"Saga: woodcutter's stamina failed: {ex.Message}");
            }
        }
    }
}

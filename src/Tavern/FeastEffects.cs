/*
 * Creates two timed tavern buffs on the local player and patches the game's food and comfort
 * calculations so those buffs take effect. ApplyFeast and ApplyCelebration each build a fresh
 * TavernBuff, remove any active effect with the same hash, then add the new one, so a repeat
 * replaces the old buff instead of stacking with it. The FullBelly postfix adds each TavernBuff's
 * MaxHealth and MaxStamina to the food totals, and AddComfort adds its Comfort to the player's
 * comfort level. BenchComfort separately lifts sheltered comfort near a feast table.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using ValdeTra.Storage;
using UnityEngine;

namespace ValdeTra.Tavern;

/// <summary>
/// The feast's buff (comfort, max health/stamina and regen for the given time) and
/// the celebration buff (comfort), plus the patches that count them.
/// </summary>
[HarmonyPatch]
internal static class FeastEffects
{
    /// <summary>
    /// These names are also the status effects' names, and their stable hashes below are what
    /// RemoveStatusEffect matches, so a buff and its hash must come from the same string.
    /// </summary>
    private const string FeastName = "LC_Feast";
    private const string CelebrationName = "LC_Celebration";

    private static int FeastHash => StringExtensionMethods.GetStableHashCode(FeastName);
    private static int CelebrationHash => StringExtensionMethods.GetStableHashCode(CelebrationName);

    // Regen and max health/stamina scale with the feast's power.
    private const int FeastComfort = 3;
    private const int CelebrationComfort = 3;
    private const float FeastRegenPerPower = 0.25f;
    private const float FeastMaxPerPower = 20f;

    internal static void ApplyFeast(float power, float seconds)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;

        // Worked example: power 2 gives regen 0.5, so both regen multipliers become 1.5, and max
        // health and stamina each become round(20 × 2) = 40.
        float regen = FeastRegenPerPower * power;
        TavernBuff buff = ScriptableObject.CreateInstance<TavernBuff>();
        buff.name = FeastName;
        buff.m_name = Loc.T("Пир", "Feast");
        buff.m_tooltip = FeastDescription(power);
        buff.m_icon = StorageWindow.ItemIcon("CookedMeat");
        buff.m_ttl = seconds;
        buff.Comfort = FeastComfort;
        buff.m_healthRegenMultiplier = 1f + regen;
        buff.m_staminaRegenMultiplier = 1f + regen;
        buff.MaxHealth = buff.MaxStamina = Mathf.Round(FeastMaxPerPower * power);

        SEMan seman = player.GetSEMan();
        // Removing by hash first lets a second feast replace the first with a fresh timer and the
        // new power.
        seman.RemoveStatusEffect(FeastHash, true);
        seman.AddStatusEffect(buff);
    }

    // One function for the effect, its tooltip and its hover entry, so the dish
    // reads as one thing wherever it appears.
    internal static string FeastDescription(float power)
    {
        // Uses the same constants as ApplyFeast, so power 2 reads "+40" and "+50%", matching the
        // buff it grants.
        int regen = Mathf.RoundToInt(FeastRegenPerPower * power * 100f);
        int max = Mathf.RoundToInt(FeastMaxPerPower * power);
        return Loc.T($"Комфорт +{FeastComfort}, +{max} к здоровью и выносливости, +{regen}% к их восстановлению",
            $"Comfort +{FeastComfort}, +{max} health and stamina, +{regen}% to their regeneration");
    }

    internal static void ApplyCelebration(float seconds)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;

        TavernBuff buff = ScriptableObject.CreateInstance<TavernBuff>();
        buff.name = CelebrationName;
        buff.m_name = Loc.T("Праздник", "Celebration");
        buff.m_tooltip = Loc.T($"Комфорт +{CelebrationComfort}", $"Comfort +{CelebrationComfort}");
        buff.m_icon = StorageWindow.ItemIcon("MeadTasty");
        buff.m_ttl = seconds;
        buff.Comfort = CelebrationComfort;

        SEMan seman = player.GetSEMan();
        seman.RemoveStatusEffect(CelebrationHash, true);
        seman.AddStatusEffect(buff);

        // Recompute the comfort level and refresh Rested so the bonus counts at once.
        player.m_comfortLevel = SE_Rested.CalculateComfortLevel(player);
        seman.AddStatusEffect(SEMan.s_statusEffectRested, true);
    }

    // Max health/stamina from the buffs, on top of the food values.
    [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
    [HarmonyPostfix]
    private static void FullBelly(Player __instance, ref float hp, ref float stamina)
    {
        // Every active TavernBuff adds its share, so a feast and a celebration together both
        // count; the celebration leaves MaxHealth and MaxStamina at zero.
        foreach (StatusEffect status in __instance.GetSEMan().GetStatusEffects())
        {
            if (status is TavernBuff buff)
            {
                hp += buff.MaxHealth;
                stamina += buff.MaxStamina;
            }
        }
    }

    [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.CalculateComfortLevel),
        typeof(Player))]
    [HarmonyPostfix]
    private static void AddComfort(Player player, ref int __result)
    {
        // A failure is logged as a warning and the comfort result keeps whatever was added before
        // it, so the rested calculation still completes.
        try
        {
            if (player == null) return;
            foreach (StatusEffect status in player.GetSEMan().GetStatusEffects())
                if (status is TavernBuff buff) __result += buff.Comfort;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Tavern: comfort bonus not counted: {e.Message}");
        }
    }

    // Near a feast table, the bench counts for at least the table's bench comfort.
    private static readonly List<Piece> Nearby = new List<Piece>();

    [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.CalculateComfortLevel),
        typeof(bool), typeof(Vector3))]
    [HarmonyPostfix]
    private static void BenchComfort(bool inShelter, Vector3 position, ref int __result)
    {
        try
        {
            // Only sheltered positions qualify, and nothing is added when the table's bench
            // comfort is zero or less.
            if (!inShelter || FeastTable.BenchComfort <= 0) return;
            // The static list is reused on every call, so it is cleared first to keep pieces from
            // an earlier position out of the count.
            Nearby.Clear();
            Piece.GetAllComfortPiecesInRadius(position, 10f, Nearby);
            bool hearth = false;
            int bench = 0;
            foreach (Piece piece in Nearby)
            {
                if (piece == null) continue;
                // A bench is matched by comfort group when BenchGroup is nonzero, otherwise by
                // piece name; the best bench comfort nearby is kept.
                if (piece.GetComponent<FeastTable>() != null) hearth = true;
                else if (FeastTable.BenchGroup != 0
                    ? piece.m_comfortGroup == FeastTable.BenchGroup
                    : piece.m_name == FeastTable.BenchName)
                    bench = Mathf.Max(bench, piece.GetComfort());
            }
            // Only the shortfall is added: with the best nearby bench at 2 and BenchComfort 3,
            // comfort rises by 1, and a bench already at 3 or more adds nothing.
            if (hearth && FeastTable.BenchComfort > bench)
                __result += FeastTable.BenchComfort - bench;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Tavern: feast bench comfort not counted: {e.Message}");
        }
    }
}

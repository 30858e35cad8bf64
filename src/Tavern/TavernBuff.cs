using UnityEngine;

namespace ValdeTra.Tavern;

/// <summary>
/// A status effect that also adds comfort and max health/stamina. Those are counted
/// by the postfixes in FeastEffects (Player.GetTotalFoodValue and
/// SE_Rested.CalculateComfortLevel).
/// </summary>
internal sealed class TavernBuff : SE_Stats
{
    /// <summary>
    /// Comfort this buff adds.
    /// </summary>
    public int Comfort;
    /// <summary>
    /// Max health/stamina this buff adds.
    /// </summary>
    public float MaxHealth;
    /// <summary>
    /// Both are added to the food totals, so they raise the maximums only while the buff lasts.
    /// </summary>
    public float MaxStamina;
}

/*
 * A status effect that multiplies melee-skill attack damage by 1 + Melee when Melee is positive,
 * and shows the time until sober as icon text while Points is positive.
 */
using System;
using HarmonyLib;

namespace ValdeTra.Tavern
{
    internal sealed class DrunkStage : SE_Stats
    {
        public float Melee;
        public int Points;

        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            base.ModifyAttack(skill, ref hitData);
            if (Melee > 0f && TavernMeadEffect.MeleeSkills.Contains(skill))
            {
                // For example, Melee 0.25 scales the hit's damage by 1.25.
                hitData.m_damage.Modify(1f + Melee);
            }
        }

        public override string GetIconText()
        {
            return Points <= 0 ? "" : StatusEffect.GetTimeString(Drunk.SecondsToSober, false, false);
        }
    }
}

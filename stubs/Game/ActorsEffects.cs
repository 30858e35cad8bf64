// Stand-in for the game's status effects and effect lists: written from the plug-in's calls, holding only the members it uses.
using System;
using System.Collections.Generic;
using UnityEngine;

public class SEMan
{
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();
    public static readonly int s_statusEffectCold = "Cold".GetStableHashCode();
    public static readonly int s_statusEffectFreezing = "Freezing".GetStableHashCode();
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();

    public Character m_character;
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character)
    {
        m_character = character;
    }

    // Adds a copy of the registered status effect with that name hash.
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect effect = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return effect != null ? AddStatusEffect(effect, resetTime, itemLevel, skillLevel) : null;
    }

    // Adds a copy of the effect; an effect already running is kept (its time reset if asked).
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short variant = 0)
    {
        if (statusEffect == null)
        {
            return null;
        }
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime)
            {
                existing.ResetTime();
            }
            return existing;
        }
        StatusEffect effect = UnityEngine.Object.Instantiate(statusEffect);
        effect.name = statusEffect.name;
        effect.m_nameHash = statusEffect.NameHash();
        effect.Setup(m_character);
        m_statusEffects.Add(effect);
        return effect;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect effect = GetStatusEffect(nameHash);
        if (effect == null)
        {
            return false;
        }
        effect.Stop();
        m_statusEffects.Remove(effect);
        return true;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            if (effect.NameHash() == nameHash)
            {
                return effect;
            }
        }
        return null;
    }

    public bool HaveStatusEffect(int nameHash)
    {
        return GetStatusEffect(nameHash) != null;
    }

    public List<StatusEffect> GetStatusEffects()
    {
        return m_statusEffects;
    }

    // Advances every effect by dt seconds and removes the ones whose time is up.
    public void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects.ToArray())
        {
            effect.UpdateStatusEffect(dt);
        }
        foreach (StatusEffect effect in m_statusEffects.ToArray())
        {
            if (effect.IsDone())
            {
                effect.Stop();
                m_statusEffects.Remove(effect);
            }
        }
    }

    // Lets every running effect change an attack's hit.
    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyAttack(skill, ref hitData);
        }
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_category = "";
    public string m_tooltip = "";
    public string m_startMessage = "";
    // Lifetime in seconds; 0 runs until removed.
    public float m_ttl;
    public float m_time;
    public Sprite m_icon;
    public bool m_isNew = true;
    public EffectList m_startEffects = new EffectList();
    public EffectList m_stopEffects = new EffectList();
    public Character m_character;
    public int m_nameHash;

    // The hash of the asset name, the key the manager finds effects by.
    public int NameHash()
    {
        if (m_nameHash == 0)
        {
            m_nameHash = name.GetStableHashCode();
        }
        return m_nameHash;
    }

    public virtual void Setup(Character character)
    {
        m_character = character;
        if (!string.IsNullOrEmpty(m_startMessage))
        {
            character.Message(MessageHud.MessageType.TopLeft, m_startMessage);
        }
        m_startEffects.Create(character.transform.position, character.transform.rotation);
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual bool IsDone()
    {
        return m_ttl > 0f && m_time > m_ttl;
    }

    public virtual void Stop()
    {
        if (m_character != null)
        {
            m_stopEffects.Create(m_character.transform.position, m_character.transform.rotation);
        }
    }

    public void ResetTime()
    {
        m_time = 0f;
    }

    public float GetRemaningTime()
    {
        return m_ttl - m_time;
    }

    public virtual string GetIconText()
    {
        return m_ttl > 0f ? GetTimeString(m_ttl - m_time) : "";
    }

    // "m:ss", or "" once the time is up.
    public static string GetTimeString(float time)
    {
        if (time <= 0f)
        {
            return "";
        }
        int seconds = Mathf.CeilToInt(time);
        return seconds / 60 + ":" + (seconds % 60).ToString("00");
    }

    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
    }
}

public class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public Skills.SkillType m_raiseSkill;
    public float m_raiseSkillModifier;
    public Skills.SkillType m_skillLevel;
    public float m_skillLevelModifier;
    public float m_attackStaminaUseModifier;
    public float m_blockStaminaUseModifier;
    public float m_runStaminaDrainModifier;
    public float m_jumpStaminaUseModifier;
    public float m_swimStaminaUseModifier;
    public float m_swimSpeedModifier;
    public float m_speedModifier;
    public float m_addMaxCarryWeight;
    public float m_addArmor;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
}

public class SE_Rested : SE_Stats
{
    // Rested lasts a minute for each level of the player's comfort.
    public override void Setup(Character character)
    {
        base.Setup(character);
        // The game sets this from a base time plus a set amount for each comfort level above 1;
        // here it is one minute per level, so comfort 3 gives 180 seconds.
        m_ttl = character is Player player ? Mathf.Max(1, player.m_comfortLevel) * 60f : 60f;
    }

    public static int CalculateComfortLevel(Player player)
    {
        return CalculateComfortLevel(player.InShelter(), player.transform.position);
    }

    // 1, plus 1 in shelter, plus the comfort of the pieces around.
    public static int CalculateComfortLevel(bool inShelter, Vector3 position)
    {
        int comfort = 1;
        if (inShelter)
        {
            comfort += 1;
        }
        // Pieces of one comfort group count once, by the best of them.
        var pieces = new List<Piece>();
        Piece.GetAllComfortPiecesInRadius(position, 10f, pieces);
        var best = new Dictionary<Piece.ComfortGroup, int>();
        foreach (Piece piece in pieces)
        {
            if (piece.m_comfortGroup == Piece.ComfortGroup.None)
            {
                comfort += piece.GetComfort();
            }
            else if (!best.TryGetValue(piece.m_comfortGroup, out int value) || piece.GetComfort() > value)
            {
                best[piece.m_comfortGroup] = piece.GetComfort();
            }
        }
        foreach (int value in best.Values)
        {
            comfort += value;
        }
        return comfort;
    }
}

public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    // Visual and sound effects: nothing is made.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot)
    {
        // m_effectPrefabs is ignored: the game instantiates each listed prefab at the position and
        // returns them.
        return new GameObject[0];
    }
}

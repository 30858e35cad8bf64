// Stand-in for the game's creatures, players and combat: written from the plug-in's calls, holding only the members it uses.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    // Every live character, kept by Awake and OnDestroy.
    public static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public bool m_boss;
    // The world's global key a boss's defeat sets.
    public string m_defeatSetGlobalKey = "";
    // Max health at level 1; SetupMaxHealth scales it by the level.
    public float m_health = 10f;
    public ZNetView m_nview;
    public HitData m_lastHit;
    public Vector3 m_moveDir;
    public Vector3 m_pushForce;
    public Vector3 m_lastGroundNormal = Vector3.up;
    public SEMan m_seman;
    public int m_level = 1;
    public bool m_tamed;
    public float m_maxHealth;
    public float m_currentHealth;

    public static List<Character> GetAllCharacters()
    {
        return s_characters;
    }

    // Level, health and tameness come back from the ZDO when the creature is loaded again.
    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this);
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null)
        {
            m_level = zdo.GetInt("level", m_level);
            m_tamed = zdo.GetBool("tamed", m_tamed);
        }
        SetupMaxHealth();
        m_currentHealth = zdo != null ? zdo.GetFloat("health", GetMaxHealth()) : GetMaxHealth();
    }

    public virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    // The status effects run with the frames, as the game's own loop runs them.
    public void Update()
    {
        m_seman.Update(Time.deltaTime);
    }

    public SEMan GetSEMan()
    {
        return m_seman;
    }

    public virtual string GetHoverName()
    {
        return m_name;
    }

    public virtual bool IsPlayer()
    {
        return false;
    }

    public bool IsBoss()
    {
        return m_boss;
    }

    public bool IsTamed()
    {
        return m_tamed;
    }

    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("tamed", tamed);
        }
    }

    public int GetLevel()
    {
        return m_level;
    }

    public void SetLevel(int level)
    {
        m_level = Math.Max(1, level);
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("level", m_level);
        }
        SetupMaxHealth();
    }

    public virtual void SetupMaxHealth()
    {
        SetMaxHealth(m_health * GetLevel());
    }

    // Kept in the ZDO, where patches may also write it.
    public float GetMaxHealth()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            return m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, m_maxHealth);
        }
        return m_maxHealth;
    }

    public void SetMaxHealth(float health)
    {
        m_maxHealth = health;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_maxHealth, health);
        }
        if (GetHealth() > health)
        {
            SetHealth(health);
        }
    }

    // Until it is first hurt (or healed), a creature has its full health, at whatever level.
    public float GetHealth()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            return m_nview.GetZDO().GetFloat("health", GetMaxHealth());
        }
        return m_currentHealth;
    }

    public void SetHealth(float health)
    {
        m_currentHealth = Mathf.Max(0f, health);
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("health", m_currentHealth);
        }
    }

    public float GetHealthPercentage()
    {
        float max = GetMaxHealth();
        return max > 0f ? GetHealth() / max : 0f;
    }

    public bool IsDead()
    {
        return GetHealth() <= 0f;
    }

    // A hit: remembered as the last one, then applied.
    public void Damage(HitData hit)
    {
        if (IsDead())
        {
            return;
        }
        m_lastHit = hit;
        // The creature's mind learns who hit it.
        BaseAI ai = GetComponent<BaseAI>();
        if (ai != null)
        {
            ai.OnDamaged(hit.GetTotalDamage(), hit.GetAttacker());
        }
        ApplyDamage(hit);
    }

    // Takes the hit's total damage off the health; at zero the character dies.
    public void ApplyDamage(HitData hit)
    {
        // The total is taken off as it stands: unlike the game, no resistances, armor or blocking
        // lower it, and the hit is not sent on to the object's owner.
        float health = GetHealth() - hit.GetTotalDamage();
        SetHealth(health);
        if (health <= 0f)
        {
            OnDeath();
        }
    }

    // Drops the loot, sets the defeated boss's global key and removes the creature from the world.
    public virtual void OnDeath()
    {
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null)
        {
            drop.OnDeath();
        }
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey) && ZoneSystem.instance != null)
        {
            ZoneSystem.instance.m_globalKeys.Add(m_defeatSetGlobalKey);
        }
        if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }

    public Vector3 GetCenterPoint()
    {
        return transform.position + Vector3.up;
    }

    public Vector3 GetHeadPoint()
    {
        return transform.position + Vector3.up * 1.8f;
    }

    public Vector3 GetVelocity()
    {
        return m_moveDir;
    }

    // Only players see messages.
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }
}

public class Humanoid : Character
{
    public Inventory m_inventory;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public Attack m_currentAttack;

    public override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    // Puts the item lying on the ground into the inventory and removes it from the world; what
    // does not fit stays there.
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || m_inventory == null)
        {
            return false;
        }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        int before = item.m_stack;
        if (!m_inventory.AddItem(item))
        {
            // What did not fit stays on the ground.
            drop.m_itemData.m_stack = item.m_stack;
            if (drop.m_nview != null && drop.m_nview.IsValid())
            {
                drop.m_nview.GetZDO().Set("stack", item.m_stack);
            }
            return item.m_stack < before;
        }
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(go);
        }
        else
        {
            Destroy(go);
        }
        return true;
    }
}

public interface IDoodadController
{
}

public class Player : Humanoid
{
    public enum PlacementStatus
    {
        Valid,
        Invalid,
        MoreSpace,
        ExtensionMissingStation
    }

    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    public static int s_animatorTagDodge = "dodge".GetStableHashCode();

    public long m_playerID;
    public string m_playerName = "";
    public float m_stamina = 100f;
    public float m_maxCarryWeight = 300f;
    public bool m_sleeping;
    public bool m_teleporting;
    public bool m_inShelter;
    public int m_comfortLevel;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus;
    public GameObject m_hovering;
    public Transform m_attachPoint;
    public Ship m_standingOnShip;
    public Ship m_controlledShip;
    public EffectList m_skillLevelupEffects = new EffectList();

    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        // A copy of a prefab must not share these with it.
        m_customData = new Dictionary<string, string>();
        m_knownMaterial = new HashSet<string>();
        // What comes into the inventory becomes a known material, as the game learns it.
        m_inventory.m_onChanged += () => m_inventory.GetAllItems().ForEach(item => m_knownMaterial.Add(item.m_shared.m_name));
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    public static List<Player> GetAllPlayers()
    {
        return s_players;
    }

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player closest = null;
        float best = maxRange;
        foreach (Player player in s_players)
        {
            float distance = Vector3.Distance(player.transform.position, point);
            if (distance <= best)
            {
                best = distance;
                closest = player;
            }
        }
        return closest;
    }

    // Sets who this player is (the game reads it from the profile).
    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public string GetPlayerName()
    {
        return m_playerName;
    }

    public override string GetHoverName()
    {
        return GetPlayerName();
    }

    public override bool IsPlayer()
    {
        return true;
    }

    // A player's max health is what the food gives.
    public override void SetupMaxHealth()
    {
        // Here this always gives 25, because the stub's GetTotalFoodValue adds no food; in the
        // game a player's max health also rises with what they have eaten.
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        SetMaxHealth(hp);
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
        }
    }

    // A dead player stays where they fell, dead, until they respawn (the game then gives them
    // their health back); the body is not removed as a creature's is.
    public override void OnDeath()
    {
        // Only the death is counted: no tombstone is made and the items stay in the player's
        // inventory, whereas the game leaves a tombstone holding them.
        CountInProfile(PlayerStatType.Deaths);
    }

    // The local player's profile counts what they do (pieces built, deaths).
    private void CountInProfile(PlayerStatType stat)
    {
        if (this != m_localPlayer || Game.instance == null)
        {
            return;
        }
        Dictionary<PlayerStatType, float> stats = Game.instance.GetPlayerProfile().m_playerStats[0].m_stats;
        stats.TryGetValue(stat, out float count);
        stats[stat] = count + 1f;
    }

    public void AddStamina(float v)
    {
        m_stamina += v;
    }

    public float GetBuildStamina()
    {
        return 10f;
    }

    // Base carry weight plus what the running status effects add.
    public float GetMaxCarryWeight()
    {
        float weight = m_maxCarryWeight;
        foreach (StatusEffect effect in m_seman.GetStatusEffects())
        {
            if (effect is SE_Stats stats)
            {
                weight += stats.m_addMaxCarryWeight;
            }
        }
        return weight;
    }

    public bool IsEncumbered()
    {
        return m_inventory != null && m_inventory.GetTotalWeight() > GetMaxCarryWeight();
    }

    public bool IsKnownMaterial(string name)
    {
        return m_knownMaterial.Contains(name);
    }

    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        // These are fixed base values: unlike the game, which adds the health, stamina and eitr of
        // each food the player has eaten, nothing is added here.
        hp = 25f;
        stamina = 50f;
        eitr = 0f;
    }

    // A consumable of a high enough world level whose effect is not already running.
    public bool CanConsumeItem(ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable)
        {
            return false;
        }
        if (checkWorldLevel && Game.m_worldLevel > 0 && item.m_worldLevel < Game.m_worldLevel)
        {
            Message(MessageHud.MessageType.Center, "$msg_ng_item_too_low");
            return false;
        }
        StatusEffect effect = item.m_shared.m_consumeStatusEffect;
        if (effect != null && m_seman.HaveStatusEffect(effect.NameHash()))
        {
            Message(MessageHud.MessageType.Center, "$msg_cantconsume");
            return false;
        }
        return true;
    }

    // Starts the item's status effect and takes one of it from the inventory.
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (!CanConsumeItem(item, checkWorldLevel))
        {
            return false;
        }
        StatusEffect effect = item.m_shared.m_consumeStatusEffect;
        if (effect != null)
        {
            // Only the status effect starts: the game's ConsumeItem also eats food items and adds
            // them to the player's foods, which this stub never does.
            m_seman.AddStatusEffect(effect, true);
        }
        inventory.RemoveItem(item, 1);
        return true;
    }

    public void SetSleeping(bool sleep)
    {
        m_sleeping = sleep;
    }

    public bool IsSleeping()
    {
        return m_sleeping;
    }

    public bool IsTeleporting()
    {
        return m_teleporting;
    }

    public bool InShelter()
    {
        return m_inShelter;
    }

    // ---- building ----

    public bool InPlaceMode()
    {
        return m_placementGhost != null;
    }

    // Checks the ghost where it stands; patches may mark it invalid afterwards.
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        // Here the status depends only on whether a ghost exists; the game also tests the ground,
        // the space, the needed stations and warded areas.
        m_placementStatus = m_placementGhost != null ? PlacementStatus.Valid : PlacementStatus.Invalid;
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    /// <summary>
    /// This does nothing here; the game changes how the ghost is shown to mark it valid or invalid.
    /// </summary>
    public void SetPlacementGhostValid(bool valid)
    {
    }

    // Places the piece at the ghost when the placement is valid.
    public bool TryPlacePiece(Piece piece)
    {
        if (piece == null || m_placementGhost == null || m_placementStatus != PlacementStatus.Valid)
        {
            return false;
        }
        // A piece made at a station needs that station within its build range of the player.
        if (piece.m_craftingStation != null && !CraftingStation.m_allStations.Exists(s => s.gameObject.activeInHierarchy && s.m_name == piece.m_craftingStation.m_name
                && Vector3.Distance(s.transform.position, transform.position) <= s.m_rangeBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement " + piece.m_craftingStation.m_name);
            return false;
        }
        // No materials are checked or taken here, unlike the game, which needs the piece's
        // resources and uses them up.
        GameObject placed = Instantiate(piece.gameObject, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        placed.GetComponent<Piece>().SetCreator(GetPlayerID());
        m_stamina -= GetBuildStamina();
        CountInProfile(PlayerStatType.Builds);
        return true;
    }

    public Piece GetHoveringPiece()
    {
        return m_hovering != null ? m_hovering.GetComponentInParent<Piece>() : null;
    }

    // Removes the hovered piece if it may be removed.
    public bool RemovePiece()
    {
        Piece piece = GetHoveringPiece();
        if (piece == null || !piece.m_canBeRemoved)
        {
            return false;
        }
        Container container = piece.GetComponent<Container>();
        if (container != null && !container.CanBeRemoved())
        {
            return false;
        }
        WearNTear wearNTear = piece.GetComponent<WearNTear>();
        if (wearNTear != null)
        {
            wearNTear.Remove();
            return true;
        }
        piece.DropResources();
        if (container != null)
        {
            container.DropAllItems();
        }
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(piece.gameObject);
        }
        else
        {
            Destroy(piece.gameObject);
        }
        return true;
    }

    /// <summary>
    /// This is empty here; the game rebuilds the list of pieces the player can build with the
    /// equipped tool.
    /// </summary>
    public void UpdateAvailablePiecesList()
    {
    }

    // ---- movement and animation: plain ----

    public Transform GetAttachPoint()
    {
        return m_attachPoint;
    }

    public bool IsAttached()
    {
        return m_attachPoint != null;
    }

    public bool IsAttachedToShip()
    {
        return m_controlledShip != null;
    }

    /// <summary>
    /// This and the other fixed answers below stand for state that the game works out from the
    /// character's controls, animator and body; here they never change.
    /// </summary>
    public bool IsRiding()
    {
        return false;
    }

    public Ship GetStandingOnShip()
    {
        return m_standingOnShip;
    }

    public Ship GetControlledShip()
    {
        return m_controlledShip;
    }

    public IDoodadController GetDoodadController()
    {
        return null;
    }

    public Heightmap.Biome GetCurrentBiome()
    {
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(transform.position) : Heightmap.Biome.Meadows;
    }

    public int GetCurrentAnimHash()
    {
        return 0;
    }

    /// <summary>
    /// Nothing plays here; the game starts the emote's animation.
    /// </summary>
    public bool StartEmote(string emote, bool oneshot = true)
    {
        return true;
    }

    public bool InEmote()
    {
        return false;
    }

    public bool InAttack()
    {
        return m_currentAttack != null;
    }

    public bool InCutscene()
    {
        return false;
    }

    public bool InDodge()
    {
        return false;
    }

    public bool InMinorAction()
    {
        return false;
    }

    public bool InWater()
    {
        return false;
    }

    public bool IsBlocking()
    {
        return false;
    }

    public bool IsCrouching()
    {
        return false;
    }

    public bool IsDrawingBow()
    {
        return false;
    }

    public bool IsKnockedBack()
    {
        return false;
    }

    public bool IsOnGround()
    {
        return true;
    }

    public bool IsRunning()
    {
        return false;
    }

    public bool IsSensed()
    {
        return false;
    }

    public bool IsSitting()
    {
        return false;
    }

    public bool IsStaggering()
    {
        return false;
    }

    public bool IsSwimming()
    {
        return false;
    }

    public bool IsTargeted()
    {
        return false;
    }
}

public class Attack
{
    public float m_attackStamina = 10f;

    public float GetAttackStamina()
    {
        return m_attackStamina;
    }
}

public class VisEquipment : MonoBehaviour
{
    public SkinnedMeshRenderer m_bodyModel;
    public Transform m_rightHand;
    public GameObject m_leftItemInstance;
    public GameObject m_rightItemInstance;
}

public class PlayerController : MonoBehaviour
{
    // Whether input reaches the character.
    public bool TakeInput()
    {
        // This only checks that a local player exists; the game also holds back input while chat,
        // menus or the inventory are open.
        return Player.m_localPlayer != null;
    }
}

public class Talker : MonoBehaviour
{
    public enum Type
    {
        Normal
    }
}

public enum PlayerStatType
{
    Deaths,
    EnemyKills,
    EnemyKillsLastHits,
    KilledPlayer,
    Builds,
    Crafts,
    Jumps,
    Tree,
    DeathByFall,
    DeathByDrowning
}

public class HitData
{
    public enum DamageType
    {
        Blunt = 1,
        Slash = 2,
        Pierce = 4,
        Chop = 8,
        Pickaxe = 16,
        Fire = 32,
        Frost = 64,
        Lightning = 128,
        Poison = 256,
        Spirit = 512
    }

    public enum DamageModifier
    {
        Normal,
        Resistant
    }

    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }

        // Scales every damage type.
        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public ZDOID m_attacker;
    public Skills.SkillType m_skill;

    public float GetTotalDamage()
    {
        return m_damage.GetTotalDamage();
    }

    public void ApplyModifier(float multiplier)
    {
        m_damage.Modify(multiplier);
    }

    // The character whose network object carries the attacker id.
    public Character GetAttacker()
    {
        if (m_attacker.IsNone())
        {
            return null;
        }
        foreach (Character character in Character.s_characters)
        {
            ZDO zdo = character.m_nview != null ? character.m_nview.GetZDO() : null;
            if (zdo != null && zdo.m_uid == m_attacker)
            {
                return character;
            }
        }
        return null;
    }
}

public class Skills : MonoBehaviour
{
    // Bows, ElementalMagic, BloodMagic, Unarmed and Crossbows have the ids the plug-in compares with.
    public enum SkillType
    {
        None = 0,
        Swords = 1,
        Knives = 2,
        Clubs = 3,
        Polearms = 4,
        Spears = 5,
        Axes = 7,
        Bows = 8,
        ElementalMagic = 9,
        BloodMagic = 10,
        Unarmed = 11,
        Crossbows = 14,
        Sneak = 101,
        Cooking = 105,
        All = 999
    }

    public class Skill
    {
        public float m_level;
    }

    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    public Player m_player;

    public void Awake()
    {
        m_player = GetComponent<Player>();
        m_skillData = new Dictionary<SkillType, Skill>();
    }

    public Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out Skill skill))
        {
            skill = new Skill();
            m_skillData[skillType] = skill;
        }
        return skill;
    }

    // The skill's level plus what running status effects add to it.
    public float GetSkillLevel(SkillType skillType)
    {
        float level = GetSkill(skillType).m_level;
        foreach (SE_Stats stats in RunningStats())
        {
            if (stats.m_skillLevel == skillType)
            {
                level += stats.m_skillLevelModifier;
            }
        }
        return level;
    }

    // Raises the skill by factor levels, more under effects that speed up learning; at most 100.
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        float multiplier = 1f;
        foreach (SE_Stats stats in RunningStats())
        {
            if (stats.m_raiseSkill == skillType || stats.m_raiseSkill == SkillType.All)
            {
                multiplier += stats.m_raiseSkillModifier;
            }
        }
        Skill skill = GetSkill(skillType);
        // The level rises by the whole amount at once; the game gathers progress for each skill
        // and levels up one step at a time, with an effect at each new level.
        skill.m_level = Mathf.Min(100f, skill.m_level + factor * multiplier);
    }

    public List<SE_Stats> RunningStats()
    {
        var stats = new List<SE_Stats>();
        // The player may be added to the object after its skills.
        if (m_player == null)
        {
            m_player = GetComponent<Player>();
        }
        if (m_player != null && m_player.GetSEMan() != null)
        {
            foreach (StatusEffect effect in m_player.GetSEMan().GetStatusEffects())
            {
                if (effect is SE_Stats s)
                {
                    stats.Add(s);
                }
            }
        }
        return stats;
    }
}

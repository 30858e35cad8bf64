// Stand-in for the game's creature AI, taming, loot, fish and spawners: written from the plug-in's calls, holding only the members it uses.
using System;
using System.Collections.Generic;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    // Metres per second a creature walks or runs.
    public const float Speed = 5f;

    public Character m_character;
    public ZNetView m_nview;
    public Tameable m_tamable;
    public EffectList m_alertedEffects = new EffectList();
    public bool m_despawnInDay = true;
    public bool m_patrol;
    public Vector3 m_patrolPoint;
    public bool m_fleeing;

    public virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_tamable = GetComponent<Tameable>();
    }

    // One step of the creature's thinking; false when it cannot act.
    public virtual bool UpdateAI(float dt)
    {
        if (m_character == null || m_character.IsDead())
        {
            return false;
        }
        m_fleeing = false;
        return true;
    }

    // The creature thinks every frame where this process owns it.
    public void Update()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
        {
            return;
        }
        UpdateAI(Time.deltaTime);
    }

    // A hit it took, and who dealt it.
    public virtual void OnDamaged(float damage, Character attacker)
    {
    }

    public void SetDespawnInDay(bool despawn)
    {
        m_despawnInDay = despawn;
    }

    public void SetPatrolPoint(Vector3 point)
    {
        m_patrol = true;
        m_patrolPoint = point;
    }

    // Runs straight away from the point.
    public bool Flee(float dt, Vector3 from)
    {
        Vector3 away = transform.position - from;
        away.y = 0f;
        if (away.sqrMagnitude < 0.0001f)
        {
            away = Vector3.forward;
        }
        transform.position += away.normalized * Speed * dt;
        m_fleeing = true;
        return true;
    }

    // Walks towards the point, stopping on it.
    public void MoveTo(float dt, Vector3 point)
    {
        Vector3 way = point - transform.position;
        way.y = 0f;
        float step = Speed * dt;
        transform.position += way.magnitude <= step ? way : way.normalized * step;
    }
}

public class MonsterAI : BaseAI
{
    public bool m_attackPlayerObjects;
    public bool m_huntPlayer;
    public Character m_targetCreature;
    // One blow: its damage, its reach and the seconds between two blows.
    public float m_attackDamage = 5f;
    public float m_attackRange = 2f;
    public float m_attackInterval = 2f;
    public float m_attackTimer;

    public void SetHuntPlayer(bool hunt)
    {
        m_huntPlayer = hunt;
    }

    // Whoever hits it becomes its target.
    public override void OnDamaged(float damage, Character attacker)
    {
        if (attacker != null && attacker != m_character)
        {
            m_targetCreature = attacker;
        }
    }

    // Goes for its target (the closest player when hunting), else for its patrol point, and
    // strikes its target within reach, or else (when it attacks player objects) a piece within reach.
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt))
        {
            return false;
        }
        if (m_targetCreature != null && m_targetCreature.IsDead())
        {
            m_targetCreature = null;
        }
        if (m_targetCreature == null && m_huntPlayer)
        {
            m_targetCreature = Player.GetClosestPlayer(transform.position, float.MaxValue);
        }
        if (m_targetCreature != null)
        {
            MoveTo(dt, m_targetCreature.transform.position);
        }
        else if (m_patrol)
        {
            MoveTo(dt, m_patrolPoint);
        }
        m_attackTimer += dt;
        if (m_attackTimer < m_attackInterval)
        {
            return true;
        }
        if (m_targetCreature != null && Vector3.Distance(m_targetCreature.transform.position, transform.position) <= m_attackRange)
        {
            m_attackTimer = 0f;
            m_targetCreature.Damage(Blow(m_targetCreature.GetCenterPoint()));
            return true;
        }
        if (m_attackPlayerObjects)
        {
            WearNTear nearest = null;
            foreach (WearNTear piece in FindObjectsByType<WearNTear>(FindObjectsSortMode.None))
            {
                float distance = Vector3.Distance(piece.transform.position, transform.position);
                if (piece.m_nview != null && piece.m_nview.IsValid() && distance <= m_attackRange
                    && (nearest == null || distance < Vector3.Distance(nearest.transform.position, transform.position)))
                {
                    nearest = piece;
                }
            }
            if (nearest != null)
            {
                m_attackTimer = 0f;
                nearest.Damage(Blow(nearest.transform.position));
            }
        }
        return true;
    }

    private HitData Blow(Vector3 point)
    {
        var hit = new HitData
        {
            m_point = point,
            m_dir = (point - transform.position).normalized,
            m_attacker = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None,
        };
        hit.m_damage.m_blunt = m_attackDamage;
        return hit;
    }
}

public class Tameable : MonoBehaviour
{
    public ZNetView m_nview;
    public Character m_character;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
    }

    public void Tame()
    {
        if (m_character == null || m_character.IsTamed())
        {
            return;
        }
        m_character.SetTamed(true);
    }
}

public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();
    public Character m_character;

    public void Awake()
    {
        m_character = GetComponent<Character>();
    }

    // Rolls the drop table: each entry by its chance, in an amount between its min and max.
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var drops = new List<KeyValuePair<GameObject, int>>();
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null || UnityEngine.Random.value > drop.m_chance)
            {
                continue;
            }
            int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (amount > 0)
            {
                drops.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
            }
        }
        return drops;
    }

    public void OnDeath()
    {
        Vector3 at = m_character != null ? m_character.GetCenterPoint() : transform.position;
        DropItems(GenerateDropList(), at, 0.5f);
    }

    // One object per unit, scattered round the point.
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (KeyValuePair<GameObject, int> drop in drops)
        {
            for (int i = 0; i < drop.Value; i++)
            {
                Vector2 offset = UnityEngine.Random.insideUnitCircle * dropArea;
                Instantiate(drop.Key, centerPos + new Vector3(offset.x, 0f, offset.y), Quaternion.identity);
            }
        }
    }
}

public class Fish : MonoBehaviour
{
    public GameObject m_pickupItem;
    public int m_pickupItemStackSize = 1;

    // The caught fish goes into the local player's inventory.
    public void RPC_Pickup(long uid)
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_pickupItem == null || !player.GetInventory().AddItem(m_pickupItem, m_pickupItemStackSize))
        {
            return;
        }
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }
}

public class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public string m_name = "";
        public GameObject m_prefab;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
        // Percent chance, per level, of one level more.
        public float m_levelUpChance = 10f;
        // The biomes it lives in, and how many of it may be about at once.
        public Heightmap.Biome m_biome;
        public int m_maxSpawned = 2;
    }

    // The creatures that live in the world's biomes (the content table fills it).
    public static readonly List<SpawnData> s_spawnList = new List<SpawnData>();

    // A spawn round every so many seconds, each creature at a distance from the player (or from
    // the event's centre) between the two below.
    public float m_spawnInterval = 30f;
    public float m_spawnDistanceMin = 40f;
    public float m_spawnDistanceMax = 80f;
    public float m_spawnTimer;

    // A round: around the local player the creatures of its biome, and around a running event
    // the event's creatures, each while fewer than its maximum of it are about.
    public void Update()
    {
        m_spawnTimer += Time.deltaTime;
        if (m_spawnTimer < m_spawnInterval)
        {
            return;
        }
        m_spawnTimer = 0f;
        Player player = Player.m_localPlayer;
        if (player == null || WorldGenerator.instance == null)
        {
            return;
        }
        Vector3 center = player.transform.position;
        UpdateSpawnList(s_spawnList, center, WorldGenerator.instance.GetBiome(center), false);
        RandEventSystem events = RandEventSystem.instance;
        RandEventSystem.RandomEvent active = events != null ? events.GetActiveEvent() : null;
        if (active != null)
        {
            UpdateSpawnList(active.m_spawn, events.m_activeEventPos, Heightmap.Biome.None, true);
        }
    }

    private void UpdateSpawnList(List<SpawnData> list, Vector3 center, Heightmap.Biome biome, bool eventSpawner)
    {
        foreach (SpawnData data in list)
        {
            if (data.m_prefab == null || (!eventSpawner && (data.m_biome & biome) == 0))
            {
                continue;
            }
            int about = 0;
            foreach (Character character in Character.GetAllCharacters())
            {
                if (!character.IsDead() && Utils.GetPrefabName(character.gameObject) == data.m_prefab.name
                    && Vector3.Distance(character.transform.position, center) <= m_spawnDistanceMax + 20f)
                {
                    about++;
                }
            }
            if (about >= data.m_maxSpawned)
            {
                continue;
            }
            Vector2 direction = UnityEngine.Random.insideUnitCircle.normalized;
            Vector3 point = center + new Vector3(direction.x, 0f, direction.y) * UnityEngine.Random.Range(m_spawnDistanceMin, m_spawnDistanceMax);
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(point, out float height))
            {
                point.y = height;
            }
            Spawn(data, point, eventSpawner);
        }
    }

    public float GetLevelUpChance(Vector3 position, SpawnData creature)
    {
        return creature.m_levelUpChance;
    }

    // Creates the creature at the point, rolling its level up from the minimum.
    public void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        if (critter == null || critter.m_prefab == null)
        {
            return;
        }
        GameObject go = Instantiate(critter.m_prefab, spawnPoint, Quaternion.identity);
        int level = Mathf.Max(1, critter.m_minLevel);
        while (level < critter.m_maxLevel && UnityEngine.Random.Range(0f, 100f) <= GetLevelUpChance(spawnPoint, critter))
        {
            level++;
        }
        Character character = go.GetComponent<Character>();
        if (character != null)
        {
            character.SetLevel(level);
        }
        if (eventSpawner)
        {
            ZNetView view = go.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                view.GetZDO().Set(ZDOVars.s_eventCreature, true);
            }
            MonsterAI ai = go.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.SetHuntPlayer(true);
            }
        }
    }
}

public class SpawnArea : MonoBehaviour
{
    public class SpawnData
    {
        public GameObject m_prefab;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
    }

    public List<SpawnData> m_prefabs = new List<SpawnData>();
    public float m_spawnRadius = 2f;
    public int m_maxNear = 3;
    public float m_spawnIntervalSec = 30f;
    public float m_spawnTimer;

    // The nest tries to spawn every so many seconds.
    public void Update()
    {
        m_spawnTimer += Time.deltaTime;
        if (m_spawnTimer >= m_spawnIntervalSec)
        {
            m_spawnTimer = 0f;
            UpdateSpawn();
        }
    }

    // Spawns one creature from the list round the nest while fewer than the maximum are near.
    public void UpdateSpawn()
    {
        if (m_prefabs.Count == 0)
        {
            return;
        }
        int near = 0;
        foreach (Character character in Character.GetAllCharacters())
        {
            if (!character.IsPlayer() && Vector3.Distance(character.transform.position, transform.position) <= m_spawnRadius * 10f)
            {
                near++;
            }
        }
        if (near >= m_maxNear)
        {
            return;
        }
        SpawnData data = m_prefabs[UnityEngine.Random.Range(0, m_prefabs.Count)];
        if (data.m_prefab == null)
        {
            return;
        }
        Vector2 offset = UnityEngine.Random.insideUnitCircle * m_spawnRadius;
        GameObject go = Instantiate(data.m_prefab, transform.position + new Vector3(offset.x, 0f, offset.y), Quaternion.identity);
        Character spawned = go.GetComponent<Character>();
        if (spawned != null)
        {
            spawned.SetLevel(UnityEngine.Random.Range(data.m_minLevel, data.m_maxLevel + 1));
        }
    }
}

public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public int m_minLevel = 1;
    public int m_maxLevel = 1;
    public GameObject m_spawned;
    // Seconds between two looks whether its creature is gone.
    public float m_respawnInterval = 10f;
    public float m_spawnTimer;

    public void Update()
    {
        m_spawnTimer += Time.deltaTime;
        if (m_spawnTimer >= m_respawnInterval)
        {
            m_spawnTimer = 0f;
            UpdateSpawner();
        }
    }

    // Spawns the creature at the spawner while the last one is gone.
    public void UpdateSpawner()
    {
        if (m_creaturePrefab == null || m_spawned != null)
        {
            return;
        }
        m_spawned = Instantiate(m_creaturePrefab, transform.position, transform.rotation);
        Character character = m_spawned.GetComponent<Character>();
        if (character != null)
        {
            character.SetLevel(UnityEngine.Random.Range(m_minLevel, m_maxLevel + 1));
        }
    }
}

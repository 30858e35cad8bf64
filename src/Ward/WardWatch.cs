/*
 * Warns the local player about hostile creatures inside a ward's circle. A single persistent
 * object checks every two seconds. It does this only while the player is within 40 m of some
 * ward's edge and no random event runs. Each creature is announced once, and messages are at least
 * eight seconds apart.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValdeTra.Ward
{
    // Reports enemies inside a ward's radius regardless of who built the pillar:
    // the client looks at the monsters within its own loaded world.
    internal sealed class WardWatch : MonoBehaviour
    {
        private static WardWatch _instance;

        /// <summary>
        /// Safe to call repeatedly; later calls return while the first object still exists.
        /// </summary>
        internal static void Ensure()
        {
            if (_instance != null) return;
            var go = new GameObject("ValdeTra_WardWatch");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<WardWatch>();
        }

        /// <summary>
        /// Instance ids of creatures already counted. The set is cleared once it passes 500
        /// entries, after which a creature still in range can be reported again.
        /// </summary>
        private readonly HashSet<int> _seen = new();
        private float _nextCheck;
        private float _nextMessage;

        private void Update()
        {
            if (Time.time < _nextCheck)
                return;
            _nextCheck = Time.time + 2f;
            var player = Player.m_localPlayer;
            if (player == null || !Ward.AnyWard || !PackConfig.WardWarnings.Value || !PackConfig.WardEnabled.Value)
                return;
            // No warnings while a random event is active.
            if (RandEventSystem.HaveActiveEvent())
                return;
            if (!Ward.Near(player.transform.position, 40f))
                return;

            var fresh = new List<Character>();
            foreach (var character in Character.GetAllCharacters())
            {
                if (character == null || character.IsPlayer() || character.IsTamed() || character.GetComponent<MonsterAI>() == null || character.IsDead())
                    continue;
                if (Ward.Covering(character.transform.position) == null)
                    continue;
                // Creatures tagged as invaders are not reported.
                if (character.m_nview != null && character.m_nview.IsValid() &&
                    !string.IsNullOrEmpty(character.m_nview.GetZDO().GetString(Invasions.InvasionNet.ZdoInvader, "")))
                    continue;
                // Add returns false for an id already in the set, so only creatures not counted
                // before are fresh.
                if (_seen.Add(character.GetInstanceID()))
                    fresh.Add(character);
            }
            if (_seen.Count > 500)
                _seen.Clear();
            // Creatures found during the eight-second pause are already marked as seen, so they
            // are not announced afterwards.
            if (fresh.Count == 0 || Time.time < _nextMessage)
                return;
            _nextMessage = Time.time + 8f;
            var name = fresh[0].GetHoverName();
            // For example, three new creatures give "Ward: 3 enemies in the base (name and
            // others)", where the name is the first one's.
            var message = fresh.Count == 1
                ? Loc.T($"Оберег: враг на базе — {name}", $"Ward: an enemy in the base — {name}")
                : Loc.T($"Оберег: врагов на базе — {fresh.Count} ({name} и другие)",
                    $"Ward: {fresh.Count} enemies in the base ({name} and others)");
            player.Message(MessageHud.MessageType.TopLeft, message, 0, null);
        }
    }
}

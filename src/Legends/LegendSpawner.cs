using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValdeTra.Legends
{
    // A legend: it is instantiated by hand, never through the spawn system. Everything that makes
    // it a legend - health, damage, look, name - is added afterwards, on the owner only, with ZDO
    // values that then travel to every client.
    [HarmonyPatch]
    internal static class LegendSpawner
    {
        private const float MinDistance = 90f;
        private const float MaxDistance = 140f;
        private const int Attempts = 40;

        // Persisted on the legend itself, so the health does not depend on the global status.
        private const string GroupHealthKey = "LC_LegendGroupHealth";

        /// <summary>
        /// Runs on the client that asked for the legend; every way out reports to LegendNet, a
        /// failure with an empty position and ZDOID.None, so the request never stays open.
        /// </summary>
        internal static void Spawn(string id, string key)
        {
            var legend = LegendCatalog.Get(id);
            var spawner = Player.m_localPlayer;
            Vector3 spot;
            if (spawner == null || legend == null || !TryFindSpot(legend, spawner.transform.position, out spot))
            {
                LegendNet.ReportSpawned(key, false, id, Vector3.zero, ZDOID.None);
                return;
            }

            // The legend's stars come from its definition; escorts get no stars or scaling of
            // their own.
            var character = SpawnAt(legend, spot, key, legend.Stars);
            if (character == null) { LegendNet.ReportSpawned(key, false, id, Vector3.zero, ZDOID.None); return; }
            var zdo = character.m_nview.GetZDO();

            // Unmodified escorts. They carry the key, so killing them counts toward the legend.
            int escorts = legend.Minions.Count == 0 ? 0
                : Random.Range(legend.MinionCount.ElementAtOrDefault(0),
                               Mathf.Max(legend.MinionCount.ElementAtOrDefault(0),
                                         legend.MinionCount.ElementAtOrDefault(1)) + 1);
            for (int i = 0; i < escorts; i++)
            {
                var prefab = ZNetScene.instance.GetPrefab(legend.Minions[Random.Range(0, legend.Minions.Count)]);
                if (prefab == null) continue;
                // Escorts stand evenly round the legend at 3 to 6 m: with 4 escorts they sit at 0,
                // 90, 180 and 270 degrees.
                Vector3 at = spot + Quaternion.Euler(0f, i * 360f / escorts, 0f) * Vector3.forward * Random.Range(3f, 6f);
                // Where the ground height is unknown the escort keeps the legend's height.
                if (ZoneSystem.instance.GetGroundHeight(at, out var ground)) at.y = ground + 0.5f;
                var escort = Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<Character>();
                // Random.Range with ints excludes the maximum, so escorts are level 1 or 2 (up to
                // one star).
                escort?.SetLevel(Random.Range(1, 3));
                if (escort != null && escort.m_nview != null && escort.m_nview.IsValid())
                    escort.m_nview.GetZDO().Set(LegendNet.ZdoKey, key);
            }

            // Reported only after the escorts exist, with the legend's ZDO id so others can find
            // it.
            LegendNet.ReportSpawned(key, true, id, spot, zdo.m_uid);
        }

        // Builds one legend. The stars are in vanilla terms: level = star count + 1.
        internal static Character SpawnAt(LegendDef legend, Vector3 spot, string key, int stars)
        {
            var prefab = legend != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(legend.Prefab) : null;
            if (prefab == null) return null;
            var instance = Object.Instantiate(prefab, spot, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            var character = instance.GetComponent<Character>();
            var netView = instance.GetComponent<ZNetView>();
            if (character == null || netView == null || !netView.IsValid()) return null;

            // "LC_Legend" is set before anything else looks at the creature.
            var zdo = netView.GetZDO();
            // The id is written before SetLevel and SetupMaxHealth below, because the Health
            // postfix looks the legend up by this value.
            zdo.Set(LegendNet.ZdoLegend, legend.Id);
            zdo.Set(LegendNet.ZdoKey, key);
            // The player count is frozen at spawn: with LegendHealthPerPlayer 0.5 and 3 players
            // the factor is 1 + 0.5 * 2 = 2.
            int nrOfPlayers = ZNet.instance != null ? Mathf.Max(1, ZNet.instance.GetNrOfPlayers()) : 1;
            zdo.Set(GroupHealthKey, 1f + PackConfig.LegendHealthPerPlayer.Value * (nrOfPlayers - 1));

            character.SetLevel(Mathf.Max(1, legend.Level));
            // SetupMaxHealth triggers the Health postfix, which multiplies in Health, LegendPower
            // and the group factor; SetHealth then fills the legend to that value.
            character.SetupMaxHealth();
            character.SetHealth(character.GetMaxHealth());
            LegendLook.Apply(character, legend);
            // The star level is applied a frame later, after PathOfValheiman has looked at the legend.
            PovStars.Apply(character, stars);
            return character;
        }

        // Away from the spawner (never inside their base), on valid ground, away from protection.
        private static bool TryFindSpot(LegendDef legend, Vector3 around, out Vector3 spot)
        {
            var zones = ZoneSystem.instance;
            for (int i = 0; i < Attempts; i++)
            {
                // normalized gives a direction only; the distance always lies between 90 and 140
                // m, never closer.
                var angle = Random.insideUnitCircle.normalized;
                var candidate = around + new Vector3(angle.x, 0f, angle.y) * Random.Range(MinDistance, MaxDistance);
                // Unloaded zones have no usable ground height, so they are skipped rather than
                // guessed.
                if (!zones.IsZoneLoaded(candidate)) continue;
                if (!zones.GetGroundHeight(candidate, out var ground)) continue;
                // Spots less than half a metre above water level are rejected.
                if (ground < zones.m_waterLevel + 0.5f) continue;
                candidate.y = ground + 0.5f;
                if (WorldGenerator.instance.GetBiome(candidate) != legend.BiomeValue) continue;
                // Rejects points within 40 m of a player base area.
                if (EffectArea.IsPointInsideArea(candidate, EffectArea.Type.PlayerBase, 40f) != null) continue;
                spot = candidate;
                return true;
            }
            // After 40 misses the caller reports a failed spawn instead of placing the legend
            // somewhere wrong.
            spot = Vector3.zero;
            return false;
        }

        // -------- runtime behaviour: the legend's values, true on every machine ------------------

        internal static LegendDef LegendOf(Character c)
        {
            // An empty "LC_Legend" value marks an ordinary creature; every patch below returns
            // early on null.
            if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return null;
            var id = c.m_nview.GetZDO().GetString(LegendNet.ZdoLegend, "");
            return string.IsNullOrEmpty(id) ? null : LegendCatalog.Get(id);
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Awake))]
        [HarmonyPostfix]
        private static void OnAwake(Character __instance)
        {
            var legend = LegendOf(__instance);
            // Awake runs on every client that loads the creature, so scale and glow come back
            // after a zone reload or on late joiners.
            if (legend != null) LegendLook.Apply(__instance, legend);
        }

        [HarmonyPatch(typeof(Character), nameof(Character.GetHoverName))]
        [HarmonyPostfix]
        private static void Name(Character __instance, ref string __result)
        {
            var legend = LegendOf(__instance);
            // Legend.Color is inserted into the rich text tag as written.
            if (legend != null) __result = "<color=" + legend.Color + ">" + legend.LocalName + "</color>";
        }

        [HarmonyPatch(typeof(Character), nameof(Character.SetupMaxHealth))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Health(Character __instance)
        {
            var legend = LegendOf(__instance);
            // Only the owner writes the max health into the ZDO; other clients read it from there.
            if (legend == null || !__instance.m_nview.IsOwner()) return;
            float max = __instance.GetMaxHealth() * legend.Health;
            // MaxHealth caps the base only; LegendPower and the group factor still scale above it,
            // e.g. cap 5000, power 1.5, group 2 gives 15000.
            if (legend.MaxHealth > 0f) max = Mathf.Min(max, legend.MaxHealth);
            // Values below 1 are raised to 1, so group scaling can never weaken a legend.
            float group = Mathf.Max(1f, __instance.m_nview.GetZDO().GetFloat(GroupHealthKey, 1f));
            float value = max * PackConfig.LegendPower.Value * group;
            __instance.m_nview.GetZDO().Set(ZDOVars.s_maxHealth, value);
            // Lowers current health when the new maximum is smaller, without healing when it is
            // larger.
            if (__instance.GetHealth() > value) __instance.SetHealth(value);
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        [HarmonyPrefix]
        private static void Strength(HitData hit)
        {
            var attacker = LegendOf(hit?.GetAttacker());
            // Scales every hit whose attacker is a legend, whichever machine handles the damage.
            if (attacker != null) hit.ApplyModifier(attacker.Damage * PackConfig.LegendPower.Value);
        }

        // The Prefix runs before OnDeath does anything: the damage list is read while its ZDOs are
        // still there - Valheim destroys them when the character dies.
        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        [HarmonyPrefix]
        private static void OnDeath(Character __instance)
        {
            // A failure here is logged and swallowed so the vanilla death still runs.
            try { Died(__instance); }
            catch (System.Exception e) { Plugin.Log.LogError($"Legends: death handling failed: {e}"); }
        }

        /// <summary>
        /// A player's name from the loaded players, then from the names known elsewhere, then from
        /// the contract board's state.
        /// </summary>
        internal static string NameOf(long playerId, Dictionary<long, string> own, Dictionary<long, string> extra)
            => own.TryGetValue(playerId, out var n) ? n
             : extra.TryGetValue(playerId, out n) ? n
             : Contracts.ContractNet.ClientState.NameOf(playerId);

        // Every loaded player, by id.
        internal static Dictionary<long, string> PlayerNames()
        {
            var names = new Dictionary<long, string>();
            foreach (var player in Player.GetAllPlayers())
            {
                if (player == null) continue;
                var id = player.GetPlayerID();
                // Id 0 is skipped; later entries with the same id overwrite earlier ones.
                if (id != 0) names[id] = player.GetPlayerName();
            }
            return names;
        }

        private static void Died(Character __instance)
        {
            var legend = LegendOf(__instance);
            // Only the owner reports and drops loot, so a kill is counted and looted once.
            if (legend == null || !__instance.m_nview.IsOwner()) return;
            var key = __instance.m_nview.GetZDO().GetString(LegendNet.ZdoKey, "");

            // The credit belongs to everyone who damaged it, not only to whoever the game counts.
            var credits = Contracts.ContractTracking.DamageBy(__instance);
            var names = PlayerNames();
            // Attackers with zero damage get no share; players not loaded here are named through
            // ContractNet's client state.
            var shares = credits.Where(kv => kv.Value > 0f)
                .ToDictionary(kv => kv.Key,
                              kv => (name: names.TryGetValue(kv.Key, out var n) ? n : Contracts.ContractNet.ClientState.NameOf(kv.Key), share: 1f));

            // The group that was there: everyone standing close gets a share too, except those
            // already named.
            foreach (var player in Player.GetAllPlayers())
            {
                if (player == null || player.GetPlayerID() == 0) continue;
                if (shares.ContainsKey(player.GetPlayerID())) continue;
                // Players more than 60 m from the body get nothing unless they dealt damage.
                if (Vector3.Distance(player.transform.position, __instance.transform.position) > ShareRadius) continue;
                shares[player.GetPlayerID()] = (player.GetPlayerName(), 1f);
            }

            LegendNet.ReportKilled(key, shares);
            LegendLoot.Drop(__instance, legend);
        }
        private const float ShareRadius = 60f;
    }

    // Only what is applied at run time - the scale and a light, on every client. What the legend
    // is comes from LegendDef.
    internal static class LegendLook
    {
        internal static void Apply(Character character, LegendDef legend)
        {
            // Guards against a second glow, since Apply runs both at spawn and in Awake.
            if (character.transform.Find("LC_LegendGlow") != null) return;
            // Scale is at least 0.5, but the light range below uses the unclamped Scale.
            character.transform.localScale = Vector3.one * Mathf.Max(0.5f, legend.Scale);
            var go = new GameObject("LC_LegendGlow");
            go.transform.SetParent(character.transform, false);
            go.transform.localPosition = Vector3.up * 1.2f;
            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = legend.GlowColor;
            light.range = 6f * legend.Scale;
            light.intensity = 2.2f;
            light.shadows = LightShadows.None;
        }
    }
}

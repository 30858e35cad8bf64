/*
 * Carries invasions between the server and the clients over routed RPCs. The server broadcasts
 * state to every peer; each client keeps a ClientView and shows messages, banners, a horn and map
 * pins when the key or phase changes. To spawn a warband, the server asks one peer, which spawns
 * the units, the leader and an optional legend, tags each with the invasion key and returns their
 * ZDO ids. When a tagged creature dies, its owning client sends the players who damaged it to the
 * server, which hands them to InvasionServer. Register needs ZRoutedRpc and ZNet to exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ValdeTra.Contracts;
using ValdeTra.Legends;
using ValdeTra.UI;
using UnityEngine;

namespace ValdeTra.Invasions
{
	[HarmonyPatch]
	internal static class InvasionNet
	{
		// Server -> everyone: current phase, position, range left
		private const string StateRpc = "LC_InvasionState";
		// Server -> a peer: spawn the hostiles
		private const string SpawnRpc = "LC_InvasionSpawn";
		// That peer -> the server: the invaders are in place
		private const string SpawnedRpc = "LC_InvasionSpawned";
		// Owner client -> the server: who hit a killed invader
		private const string KillRpc = "LC_InvasionKill";

		/// <summary>
		/// ZDO field holding the invasion key on every spawned creature; InvaderDied uses it to
		/// tell invaders apart from other creatures.
		/// </summary>
		internal const string ZdoInvader = "LC_Invader";

		/// <summary>
		/// Each spawn is offset by up to 12 on x and z from the spawn point, so a warband lands
		/// inside a 24 by 24 square.
		/// </summary>
		private const float SpawnSpread = 12f;
		private const float PinSize = 160f;

		/// <summary>
		/// Snapshot of the latest state broadcast as this client saw it; SeenAt records Time.time
		/// on receipt.
		/// </summary>
		internal sealed class ClientView
		{
			public string Key;
			public string Name;
			public InvasionPhase Phase;
			public Vector3 Position;
			public Vector3 Base;
			public int Remaining;
			public int Total;
			public float SeenAt;
		}

		/// <summary>
		/// Null when there is no invasion or the last one has finished.
		/// </summary>
		internal static ClientView Client { get; private set; }

		/// <summary>
		/// Last announced key and phase, kept so that messages, banner and horn fire once per
		/// change, not on every broadcast.
		/// </summary>
		private static string _key;
		private static InvasionPhase _phase;
		/// <summary>
		/// Map pins owned by this class; RPC_State removes them and adds them again on every
		/// update.
		/// </summary>
		private static Minimap.PinData _pin;
		private static Minimap.PinData _basePin;

		internal static void Register()
		{
			ZRoutedRpc rpc = ZRoutedRpc.instance;
			rpc.Register<ZPackage>(StateRpc, RPC_State);
			rpc.Register<ZPackage>(SpawnRpc, RPC_Spawn);
			// Only the server handles spawn reports and kill reports; other peers never register
			// them.
			if (ZNet.instance.IsServer())
			{
				rpc.Register<ZPackage>(SpawnedRpc, RPC_Spawned);
				rpc.Register<ZPackage>(KillRpc, RPC_Kill);
			}
			// A pin failure is logged, and the fields below are cleared anyway, so the new session
			// starts with no pin, key or view.
			try
			{
				RemovePin();
			}
			catch (Exception e)
			{
				Plugin.Log.LogWarning($"Invasions: stale pin not removed: {e.Message}");
			}
			_pin = null;
			_basePin = null;
			_key = null;
			_phase = InvasionPhase.Idle;
			Client = null;
		}

		// ----------------------------------------------------------- server

		internal static void Broadcast(string key, int tier, InvasionPhase phase, Vector3 position, float eta,
			int remaining, int total, string legendId, Vector3 basePos)
		{
			// The write order must match the reads in RPC_State exactly; a null legend id is sent
			// as an empty string.
			ZPackage pkg = new ZPackage();
			pkg.Write(key);
			pkg.Write(tier);
			pkg.Write((int)phase);
			pkg.Write(position);
			pkg.Write(eta);
			pkg.Write(remaining);
			pkg.Write(total);
			pkg.Write(legendId ?? "");
			pkg.Write(basePos);
			ZRoutedRpc.instance.InvokeRoutedRPC(0L, StateRpc, pkg);
		}

		internal static void RequestSpawn(long peer, string key, int tier, Vector3 where, Vector3 basePos,
			float size, string legendId)
		{
			// The write order must match the reads in RPC_Spawn; only the chosen peer receives
			// this.
			ZPackage pkg = new ZPackage();
			pkg.Write(key);
			pkg.Write(tier);
			pkg.Write(where);
			pkg.Write(basePos);
			pkg.Write(size);
			pkg.Write(legendId ?? "");
			ZRoutedRpc.instance.InvokeRoutedRPC(peer, SpawnRpc, pkg);
		}

		// ----------------------------------------------------------- client

		private static void RPC_State(long sender, ZPackage pkg)
		{
			// Fields are read in the order Broadcast writes them; all of them are read before the
			// early return, so the package is always consumed in full.
			string key = pkg.ReadString();
			int tier = pkg.ReadInt();
			InvasionPhase phase = (InvasionPhase)pkg.ReadInt();
			Vector3 position = pkg.ReadVector3();
			float eta = pkg.ReadSingle();
			int remaining = pkg.ReadInt();
			int total = pkg.ReadInt();
			string legendId = pkg.ReadString();
			Vector3 basePos = pkg.ReadVector3();

			// A peer with no local player, such as a dedicated server, ignores the display side.
			if (Player.m_localPlayer == null)
			{
				return;
			}

			// The name comes from this client's own catalog for the tier, with a generic word as
			// fallback.
			string name = InvasionCatalog.ForTier(tier)?.LocalName ?? Loc.T("Отряд", "Warband");
			// Repelled and Left end the invasion: the view is cleared, no pins are added again and
			// the key is forgotten.
			bool finished = phase == InvasionPhase.Repelled || phase == InvasionPhase.Left;

			Client = finished ? null : new ClientView
			{
				Key = key, Name = name, Phase = phase, Position = position, Base = basePos,
				Remaining = remaining, Total = total, SeenAt = Time.time,
			};

			// Repeated broadcasts in the same phase only refresh the view and the pins; the horn
			// plays the march sound when the warband sets off and the alarm when it reaches the
			// base.
			if (key != _key || phase != _phase)
			{
				_key = key;
				_phase = phase;
				Announce(phase, name, eta, total, LegendCatalog.Get(legendId)?.LocalName);
				Banner(phase, name);
				if (phase == InvasionPhase.Marching || phase == InvasionPhase.AtBase)
				{
					Horn(phase == InvasionPhase.Marching);
				}
			}

			// The map pin is refreshed every update so that the ETA doesn't go stale
			RemovePin();
			// While fighting, the pin shows the count left and no base pin is added; in other
			// phases it shows the total and the ETA.
			if (!finished && Minimap.instance != null)
			{
				string note = phase == InvasionPhase.Fighting
					? Loc.T($"{name}: бой, осталось {remaining}", $"{name}: fighting, {remaining} left")
					: Loc.T($"{name} ({total}), у базы через {Minutes(eta)}", $"{name} ({total}), at the base in {Minutes(eta)}");
				_pin = Minimap.instance.AddPin(position, Minimap.PinType.EventArea, note, false, false);
				if (_pin != null)
				{
					_pin.m_worldSize = PinSize;
				}
				if (phase != InvasionPhase.Fighting)
				{
					_basePin = Minimap.instance.AddPin(basePos, Minimap.PinType.Icon3,
						Loc.T("Цель: " + name, "Target of " + name), false, false);
				}
			}

			if (finished)
			{
				// Forgetting the key makes the next broadcast count as a change, so it is
				// announced.
				_key = null;
			}
		}

		/// <summary>
		/// Queues a HUD message with text for the phase; the default branch covers Left and any
		/// other phase.
		/// </summary>
		private static void Announce(InvasionPhase phase, string name, float eta, int total, string legend)
		{
			Sprite icon = ContractIcons.Board();
			string heading;
			string text;

			switch (phase)
			{
				case InvasionPhase.Announced:
					heading = Loc.T("Вторжение!", "Invasion!");
					string withLegend = legend != null ? Loc.T($" С ними идёт легенда — {legend}.", $" A legend marches with them — {legend}.") : "";
					text = Loc.T($"{name} ({total}) выступит на базу — у стен через {Minutes(eta)}.{withLegend} Отряд отмечен на карте.",
						$"{name} ({total}) will march on the base — at the walls in {Minutes(eta)}.{withLegend} The warband is marked on the map.");
					break;
				case InvasionPhase.Marching:
					heading = Loc.T("Отряд выступил", "The warband has set off");
					text = Loc.T($"{name} идёт к базе, будет через {Minutes(eta)}. Перехватите его в поле или готовьте оборону.",
						$"{name} marches on the base, there in {Minutes(eta)}. Intercept it in the field or prepare the defence.");
					break;
				case InvasionPhase.Halfway:
					heading = Loc.T("Отряд на полпути", "The warband is halfway");
					text = Loc.T($"{name} будет у базы через {Minutes(eta)}.", $"{name} reaches the base in {Minutes(eta)}.");
					break;
				case InvasionPhase.AtBase:
					heading = Loc.T("Враг у стен!", "The enemy is at the walls!");
					text = Loc.T($"{name} стоит у базы и ждёт защитников.", $"{name} stands at the base, waiting for its defenders.");
					break;
				case InvasionPhase.Fighting:
					heading = Loc.T("Бой!", "Battle!");
					text = Loc.T($"{name} вступил в бой.", $"{name} has engaged.");
					break;
				case InvasionPhase.Repelled:
					heading = Loc.T("Вторжение отбито", "Invasion repelled");
					text = Loc.T($"{name} разбит. Награда ждёт у доски контрактов.", $"{name} is defeated. Rewards are waiting at the contract board.");
					break;
				default:
					heading = Loc.T("Отряд ушёл", "The warband has left");
					text = Loc.T($"{name} ушёл, так и не дождавшись боя.", $"{name} has left without a fight.");
					break;
			}

			MessageHud.instance?.QueueUnlockMsg(icon, heading, text);
		}

		/// <summary>
		/// Only Announced, AtBase, Repelled and Left show a banner; other phases show none.
		/// </summary>
		private static void Banner(InvasionPhase phase, string name)
		{
			switch (phase)
			{
				case InvasionPhase.Announced:
					UI.Banner.Show(Loc.T("ВТОРЖЕНИЕ", "INVASION"), name, BannerStyle.Threat, BannerSound.Alarm);
					break;
				case InvasionPhase.AtBase:
					UI.Banner.Show(Loc.T("ВРАГ У СТЕН", "THE ENEMY IS AT THE WALLS"), name, BannerStyle.Threat, BannerSound.None);
					break;
				case InvasionPhase.Repelled:
					UI.Banner.Show(Loc.T("ВТОРЖЕНИЕ ОТБИТО", "INVASION REPELLED"), name, BannerStyle.Triumph, BannerSound.Fanfare);
					break;
				case InvasionPhase.Left:
					UI.Banner.Show(Loc.T("ОТРЯД УШЁЛ", "THE WARBAND HAS LEFT"), Loc.T($"{name} — набег не отбит", $"{name} — the invasion was not repelled"),
						BannerStyle.Threat, BannerSound.None);
					break;
			}
		}

		private static string Minutes(float seconds)
		{
			// Rounds up and never shows less than 1: 61 s gives ceil(1.02) = 2 min, and 0 s gives
			// 1 min.
			int m = Mathf.Max(1, Mathf.CeilToInt(seconds / 60f));
			return Loc.T($"{m} мин", $"{m} min");
		}

		private static void RemovePin()
		{
			if (Minimap.instance != null)
			{
				if (_pin != null) Minimap.instance.RemovePin(_pin);
				if (_basePin != null) Minimap.instance.RemovePin(_basePin);
			}
			// The fields are cleared even without a minimap, so stale references are never reused.
			_pin = null;
			_basePin = null;
		}

		private static void Horn(bool marching)
		{
			if (Player.m_localPlayer != null)
			{
				SoundFx.Play(marching ? "march" : "alarm");
			}
		}

		// ------------------------------------------------------------ spawn

		private static void RPC_Spawn(long sender, ZPackage pkg)
		{
			// Runs on the peer the server chose; the reads follow RequestSpawn's write order.
			string key = pkg.ReadString();
			int tier = pkg.ReadInt();
			Vector3 where = pkg.ReadVector3();
			Vector3 basePos = pkg.ReadVector3();
			float size = pkg.ReadSingle();
			string legendId = pkg.ReadString();

			// The warband is looked up in this peer's catalog; if it or the scene is missing,
			// nothing spawns, but an empty id list is still reported.
			Warband warband = InvasionCatalog.ForTier(tier);
			List<ZDOID> ids = new List<ZDOID>();

			if (warband != null && ZNetScene.instance != null)
			{
				foreach (WarbandUnit unit in warband.Units)
				{
					// Count is read as [min, max], with missing entries as 0 and max raised to
					// min. The integer Random.Range excludes its upper bound, hence the +1.
					// Example: [2,4] rolls 3, and at size 1.2 this gives round(3.6) = 4 units.
					int min = unit.Count.ElementAtOrDefault(0);
					int max = Mathf.Max(min, unit.Count.ElementAtOrDefault(1));
					int n = Mathf.RoundToInt(UnityEngine.Random.Range(min, max + 1) * size);
					for (int i = 0; i < n; i++)
					{
						Character c = SpawnOne(unit.Prefab, where, basePos, key, RollStars(PackConfig.InvasionMinStars.Value));
						if (c != null)
						{
							// Units that fail to spawn are skipped, so the reported count can be
							// lower than the number rolled.
							ids.Add(c.m_nview.GetZDO().m_uid);
						}
					}
				}

				if (warband.Leader != null)
				{
					// The leader gets at least two stars above the configured minimum before
					// RollStars adds extra stars.
					int stars = Mathf.Max(warband.Leader.Stars, PackConfig.InvasionMinStars.Value + 2);
					Character leader = SpawnOne(warband.Leader.Prefab, where, basePos, key, RollStars(stars));
					if (leader != null)
					{
						ids.Add(leader.m_nview.GetZDO().m_uid);
					}
				}

				LegendDef legend = LegendCatalog.Get(legendId);
				if (legend != null)
				{
					int stars = Mathf.Max(legend.Stars, PackConfig.InvasionMinStars.Value + 2);
					// The legend is spawned by LegendSpawner instead of SpawnOne, so it is tagged
					// and given its AI orders here.
					Character c = LegendSpawner.SpawnAt(legend, Ground(where), key, stars);
					if (c != null)
					{
						MakeInvader(c, basePos, key);
						ids.Add(c.m_nview.GetZDO().m_uid);
					}
				}
			}

			// The reply holds the key, the count and then each id, which RPC_Spawned reads back on
			// the server.
			ZPackage result = new ZPackage();
			result.Write(key);
			result.Write(ids.Count);
			foreach (ZDOID id in ids)
			{
				result.Write(id);
			}
			ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), SpawnedRpc, result);
		}

		// Extra stars beyond the minimum, each with the configured chance, up to 50
		private static int RollStars(int min)
		{
			// Example: with a minimum of 1 and a chance of 0.3, each loop adds a star 30% of the
			// time until a roll fails or the count reaches 50; with a chance of 0 or less, the
			// minimum is returned.
			int stars = Mathf.Max(0, min);
			float chance = PackConfig.InvasionExtraStarChance.Value;
			while (stars < 50 && UnityEngine.Random.value < chance)
			{
				stars++;
			}
			return stars;
		}

		private static Character SpawnOne(string prefabName, Vector3 around, Vector3 basePos, string key, int stars)
		{
			GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
			// An unknown prefab name yields null, and that unit is skipped.
			if (prefab == null)
			{
				return null;
			}

			Vector3 pos = Ground(around);
			GameObject go = UnityEngine.Object.Instantiate(prefab, pos,
				Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
			Character c = go.GetComponent<Character>();
			// An object without a valid networked Character is not counted as an invader.
			if (c == null || c.m_nview == null || !c.m_nview.IsValid())
			{
				return null;
			}

			PovStars.Apply(c, stars);
			MakeInvader(c, basePos, key);
			return c;
		}

		private static Vector3 Ground(Vector3 around)
		{
			// A random offset within SpawnSpread is applied, and the height is snapped to 0.5
			// above the ground when the ground height is known; otherwise y stays as given.
			Vector3 pos = around + new Vector3(UnityEngine.Random.Range(-SpawnSpread, SpawnSpread), 0f,
				UnityEngine.Random.Range(-SpawnSpread, SpawnSpread));
			if (ZoneSystem.instance.GetGroundHeight(pos, out float ground))
			{
				pos.y = ground + 0.5f;
			}
			return pos;
		}

		private static void MakeInvader(Character c, Vector3 basePos, string key)
		{
			// The tag is written before the AI check, so even a creature without MonsterAI reports
			// its death.
			c.m_nview.GetZDO().Set(ZdoInvader, key);
			MonsterAI ai = c.GetComponent<MonsterAI>();
			if (ai == null)
			{
				return;
			}

			// The invader attacks player buildings, stays through the day, patrols toward the base
			// and hunts players.
			ai.m_attackPlayerObjects = true;
			ai.SetDespawnInDay(false);
			ai.SetPatrolPoint(basePos);
			ai.SetHuntPlayer(true);
		}

		private static void RPC_Spawned(long sender, ZPackage pkg)
		{
			// Reads the key, the count and the ids written at the end of RPC_Spawn.
			string key = pkg.ReadString();
			int n = pkg.ReadInt();
			List<ZDOID> ids = new List<ZDOID>(n);
			for (int i = 0; i < n; i++)
			{
				ids.Add(pkg.ReadZDOID());
			}
			InvasionServer.Instance?.OnSpawned(key, ids);
		}

		// --------------- who hit a killed invader, on its owner's client

		[HarmonyPatch(typeof(Character), "OnDeath")]
		[HarmonyPrefix]
		private static void OnInvaderDeath(Character __instance)
		{
			// Runs before Character.OnDeath; errors are logged and swallowed, so the death still
			// goes ahead.
			try
			{
				InvaderDied(__instance);
			}
			catch (Exception e)
			{
				Plugin.Log.LogError($"Invasions: death handling failed: {e}");
			}
		}

		private static void InvaderDied(Character __instance)
		{
			// Only the owning client reports, giving one report per death; players are never
			// treated as invaders.
			if (__instance is Player || __instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner())
			{
				return;
			}

			string key = __instance.m_nview.GetZDO().GetString(ZdoInvader, "");
			if (string.IsNullOrEmpty(key))
			{
				return;
			}

			Dictionary<long, string> names = LegendSpawner.PlayerNames();
			// Only attackers with positive damage are sent; each name comes from LegendSpawner's
			// player names, else from the contract client state.
			List<KeyValuePair<long, float>> damage = ContractTracking.DamageBy(__instance).Where(kv => kv.Value > 0f).ToList();

			ZPackage pkg = new ZPackage();
			pkg.Write(key);
			pkg.Write(damage.Count);
			foreach (KeyValuePair<long, float> kv in damage)
			{
				pkg.Write(kv.Key);
				pkg.Write(names.TryGetValue(kv.Key, out string named) ? named : ContractNet.ClientState.NameOf(kv.Key));
			}
			ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), KillRpc, pkg);
		}

		private static void RPC_Kill(long sender, ZPackage pkg)
		{
			// Reads the id and name pairs in the order InvaderDied writes them, then hands them to
			// OnKill with the key.
			string key = pkg.ReadString();
			int n = pkg.ReadInt();
			List<(long id, string name)> damage = new List<(long, string)>(n);
			for (int i = 0; i < n; i++)
			{
				damage.Add((pkg.ReadLong(), pkg.ReadString()));
			}
			InvasionServer.Instance?.OnKill(key, damage);
		}
	}
}

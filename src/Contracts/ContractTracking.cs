/*
 * Harmony patches that turn player-visible actions into GameEvent records sent through
 * ContractNet.SendEvent. These actions are kills, boss kills, deaths, taming, crafting, chest
 * withdrawals, pickups, fishing, and placing or removing pieces. The Game.Start postfix registers
 * the network handlers for every feature and starts the server-side parts only on the host. Most
 * patches do nothing unless Tracking is true. Paired prefixes and postfixes carry a before
 * snapshot in __state and act on the difference once the original method has run. Damage dealt by
 * players is accumulated per creature from ApplyDamage and read at death to decide who gets the
 * kill. Items a player drops are flagged on their ZDO so picking them back up can be ignored.
 */
using System.Linq;
using Jotunn.Managers;
using ValdeTra.Altar;
using ValdeTra.BloodMoon;
using ValdeTra.Legends;
using HarmonyLib;
using UnityEngine;

namespace ValdeTra.Contracts
{
    /// <summary>
    /// Ловит события, которые честно видны игроку: он убил, скрафтил, подобрал, прибил,
    /// приручил, поймал рыбу, погиб.
    /// </summary>
    [HarmonyPatch]
    internal static class ContractTracking
    {
        /// <summary>Чтобы подобранное за собой не считалось добычей.</summary>
        private const string PlayerDroppedKey = "LC_PlayerDropped";

        /// <summary>Боссу засчитывают участие всем, кто рядом.</summary>
        private const float BossCreditRadius = 100f;

        /// <summary>Считать незачем, если слушать некому.</summary>
        private static bool Tracking =>
            PackConfig.Enabled.Value && PackConfig.ContractsEnabled.Value && ZRoutedRpc.instance != null;

        /// <summary>
        /// Builds an event stamped with the player's id and name, the current night flag and the
        /// player's position. Amount defaults to 1, and callers set any further fields afterwards.
        /// </summary>
        private static GameEvent For(Player player, GameEventKind kind, string prefab, int amount = 1)
        {
            return new GameEvent
            {
                Kind = kind,
                PlayerId = player.GetPlayerID(),
                PlayerName = player.GetPlayerName(),
                Prefab = prefab,
                Amount = amount,
                Night = EnvMan.IsNight(),
                Position = player.transform.position
            };
        }

        [HarmonyPatch(typeof(Game), nameof(Game.Start)), HarmonyPostfix]
        private static void OnGameStart()
        {
            // Bails out before any registration, so nothing below runs for this session.
            if (ZRoutedRpc.instance == null || ZNet.instance == null)
            {
                Plugin.Log.LogError("Contract board: network not ready when the world started, contracts are disabled");
                return;
            }

            ContractNet.RegisterRpcs();
            LegendNet.Register();
            ValdeTra.Invasions.InvasionNet.Register();
            ValdeTra.Caravan.CaravanNet.Register();
            // Each server component starts only where ZNet reports this instance is the server,
            // while RPC registration runs on every machine.
            if (ZNet.instance.IsServer())
            {
                AltarServer.Start(ZNet.instance);
            }
            AltarNet.Register();
            if (ZNet.instance.IsServer())
            {
                BloodMoonServer.Start(ZNet.instance);
            }
            BloodMoonNet.Register();
            if (ZNet.instance.IsServer())
            {
                ContractServer.Start(ZNet.instance);
                LegendServer.Start(ZNet.instance);
                ValdeTra.Invasions.InvasionServer.Start(ZNet.instance);
                ValdeTra.Caravan.CaravanServer.Start(ZNet.instance);
                ValdeTra.Tavern.TavernServer.Start(ZNet.instance);
                ValdeTra.Tavern.SagaServer.Start(ZNet.instance);
            }
            ValdeTra.Tavern.TavernNet.Register();
            ValdeTra.Tavern.SagaNet.Register();
            ContractClientTracker.Ensure();
            ValdeTra.UI.TopBar.Ensure();
            ValdeTra.UI.Banner.Ensure();
            ValdeTra.UI.SoundFx.Ensure();
        }

        // Кто по сколько влупил – пригодится, когда решаем, кому засчитать убийство.
        // Живет с существом, собирается за ним же.
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Character, System.Collections.Generic.Dictionary<long, float>> Damage
            = new System.Runtime.CompilerServices.ConditionalWeakTable<Character, System.Collections.Generic.Dictionary<long, float>>();

        /// <summary>Снимок урона по участникам. Нужен вторжениям, чтобы наградить сподвижников.</summary>
        internal static System.Collections.Generic.Dictionary<long, float> DamageBy(Character creature)
        {
            // Returns a copy, so callers can change it without touching the live totals. A
            // creature nobody damaged yields an empty map.
            return Damage.TryGetValue(creature, out var map)
                ? new System.Collections.Generic.Dictionary<long, float>(map)
                : new System.Collections.Generic.Dictionary<long, float>();
        }

        /// <summary>The same snapshot; the names the damagers had when they hit are added to names.</summary>
        internal static System.Collections.Generic.Dictionary<long, float> DamageBy(Character creature, System.Collections.Generic.Dictionary<long, string> names)
        {
            // Fills the caller's names dictionary in place. Ids with no recorded name are left
            // out, and existing entries for listed ids are overwritten.
            var map = DamageBy(creature);
            foreach (var id in map.Keys)
                if (DamagerNames.TryGetValue(id, out var name)) names[id] = name;
            return map;
        }

        /// <summary>
        /// Holds the last name seen for each attacking player id across all creatures, overwritten
        /// on every hit.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<long, string> DamagerNames = new System.Collections.Generic.Dictionary<long, string>();

        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage)), HarmonyPrefix]
        private static void RecordDamage(Character __instance, HitData hit)
        {
            // Damage is recorded when contracts are tracked, or when legends or invasions are
            // enabled. Hits on players and hits without a player attacker are skipped.
            if (!(Tracking || (PackConfig.Enabled.Value && (PackConfig.LegendsEnabled.Value || PackConfig.InvasionsEnabled.Value))) || hit == null || __instance is Player) return;
            if (!(hit.GetAttacker() is Player attacker)) return;

            // Totals add up per attacker. For example, two hits of 30 and 45 from the same player
            // leave 75 under that player's id.
            var map = Damage.GetOrCreateValue(__instance);
            map.TryGetValue(attacker.GetPlayerID(), out var sum);
            map[attacker.GetPlayerID()] = sum + hit.GetTotalDamage();
            DamagerNames[attacker.GetPlayerID()] = attacker.GetPlayerName();
        }

        // ------------------ убийство ------------------

        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath)), HarmonyPrefix]
        private static void OnCreatureDeath(Character __instance)
        {
            try
            {
                // Any exception is logged here instead of escaping into the game's own death
                // handling.
                CreatureDied(__instance);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"Contract kill tracking failed: {e}");
            }
        }

        // Засчитывает только владелец ZDO, иначе одно убийство пришло бы несколько раз.
        private static void CreatureDied(Character __instance)
        {
            // Only the ZDO owner reports, so one kill yields one event.
            if (!Tracking || __instance is Player || __instance.m_nview == null || !__instance.m_nview.IsOwner()) return;
            if (PackConfig.IgnoreTamed.Value && __instance.IsTamed()) return;

            var prefab = Utils.GetPrefabName(__instance.gameObject);

            // Level в этой игре начинается с 1, 1 = обычный, 2 и 3 = со звездами.
            var stars = Mathf.Max(0, __instance.GetLevel() - 1);

            // Босс пишется всем, кто в бою рядом с ним.
            if (__instance.IsBoss())
            {
                // Every player within 100 units of the boss is listed as an "id|name" string. No
                // damage share is required.
                var participants = Player.GetAllPlayers()
                    .Where(p => Vector3.Distance(p.transform.position, __instance.transform.position) <= BossCreditRadius)
                    .Select(p => $"{p.GetPlayerID()}|{p.GetPlayerName()}")
                    .ToList();

                if (participants.Count > 0)
                {
                    ContractNet.SendEvent(new GameEvent
                    {
                        Kind = GameEventKind.Boss,
                        Prefab = prefab,
                        Extra = participants,
                        Position = __instance.transform.position
                    });
                }
                // A boss never also produces a Kill event, even when nobody was in range.
                return;
            }

            var killer = CreditedKiller(__instance);
            if (killer == null) return;

            var ev = For(killer, GameEventKind.Kill, prefab);
            ev.Stars = stars;

            // Навык, которым нанесен последний удар.
            ev.Skill = (int?)__instance.m_lastHit?.m_skill ?? 0;
            // The event is positioned at the creature rather than at the killer.
            ev.Position = __instance.transform.position;
            ContractNet.SendEvent(ev);
        }

        /// <summary>
        /// Кому из тех, кто бил это существо, засчитывать убийство.
        /// </summary>
        private static Player CreditedKiller(Character creature)
        {
            // The killing blow wins if its dealer's total share of max health reaches the minimum;
            // otherwise the top damager wins if they reach it. Example: max health 200 and a share
            // of 0.25 need 50 damage. The finisher with 40 fails, a player with 120 succeeds. If
            // nobody reaches the share, no kill is credited.
            if (!Damage.TryGetValue(creature, out var map) || map.Count == 0) return null;

            // Clamped to at least 1 so a zero max health cannot divide by zero.
            var maxHealth = Mathf.Max(1f, creature.GetMaxHealth());
            var minShare = PackConfig.MinDamageShareForKill.Value;
            var chosen = -1L;

            // Killing blow – who actually finished off the monster. If that was not a player
            // with a large enough share, we go by damage.
            var blow = creature.m_lastHit?.GetAttacker() as Player;
            if (blow != null && map.TryGetValue(blow.GetPlayerID(), out var blowDamage) && blowDamage / maxHealth >= minShare)
            {
                chosen = blow.GetPlayerID();
            }
            else
            {
                var top = map.OrderByDescending(kv => kv.Value).First();
                if (top.Value / maxHealth >= minShare)
                {
                    chosen = top.Key;
                }
            }

            if (chosen < 0) return null;

            // The chosen id must belong to a player currently in the player list, or no event is
            // sent.
            return Player.GetAllPlayers().FirstOrDefault(p => p.GetPlayerID() == chosen);
        }

        // ------------------ смерть ------------------

        [HarmonyPatch(typeof(Player), nameof(Player.OnDeath)), HarmonyPrefix]
        private static void OnPlayerDeath(Player __instance)
        {
            try
            {
                // Only the local player's own death is reported, so each client reports just
                // itself.
                if (Tracking && __instance == Player.m_localPlayer)
                {
                    ContractNet.SendEvent(For(__instance, GameEventKind.Death, ""));
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"Contract death tracking failed: {e}");
            }
        }

        // ------------------ приручение ------------------

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.Tame)), HarmonyPostfix]
        private static void OnTamed(Tameable __instance)
        {
            if (!Tracking || __instance.m_nview == null || !__instance.m_nview.IsOwner()) return;

            // Credit goes to the closest player within 30 units of the tamed creature.
            var player = Player.GetClosestPlayer(__instance.transform.position, 30f);
            if (player != null)
            {
                ContractNet.SendEvent(For(player, GameEventKind.Tame, Utils.GetPrefabName(__instance.gameObject)));
            }
        }

        // ------------------ крафт ------------------

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting)), HarmonyPrefix]
        private static void BeforeCrafting(InventoryGui __instance, Player player, out (string Prefab, int Before) __state)
        {
            // A null prefab tells the postfix to skip. Upgrades are excluded by the check below,
            // since only new items are counted.
            __state = (null, 0);
            var recipe = __instance.m_craftRecipe;
            if (!Tracking || recipe?.m_item == null || __instance.m_craftUpgradeItem != null) return;

            var prefab = recipe.m_item.gameObject.name;
            __state = (prefab, CountInInventory(player, prefab));
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting)), HarmonyPostfix]
        private static void AfterCrafting(Player player, (string Prefab, int Before) __state)
        {
            if (__state.Prefab == null || player != Player.m_localPlayer) return;

            // The crafted amount is the inventory difference. For example, 3 before and 5 after
            // give 2.
            var crafted = CountInInventory(player, __state.Prefab) - __state.Before;
            if (crafted > 0)
            {
                ContractNet.SendEvent(For(player, GameEventKind.Crafted, __state.Prefab, crafted));
            }
        }

        internal static int CountInInventory(Player player, string prefab)
        {
            // Sums stack sizes of every inventory item whose drop prefab has this name.
            return player.GetInventory().GetAllItems()
                .Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab)
                .Sum(i => i.m_stack);
        }

        // ------------------ из сундука ------------------

        /// <summary>
        /// What the player took out of storage, so the take-and-return guard can write it off
        /// against a hand-in soon after.
        /// </summary>
        internal static void Withdrawn(Player player, string prefab, int amount)
        {
            // Zero or negative amounts are ignored, which covers prefabs that did not decrease.
            if (Tracking && player != null && amount > 0)
            {
                ContractNet.SendEvent(For(player, GameEventKind.Withdraw, prefab, amount));
            }
        }

        /// <summary>Every way the chest screen takes items out of the open chest: counted before and after.</summary>
        [HarmonyPatch]
        private static class ChestTake
        {
            /// <summary>
            /// The four chest screen handlers patched by this class.
            /// </summary>
            private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() =>
                new[] { nameof(InventoryGui.OnSelectedItem), nameof(InventoryGui.OnRightClickItem), nameof(InventoryGui.OnSplitOk), nameof(InventoryGui.OnTakeAll) }
                    .Select(name => AccessTools.Method(typeof(InventoryGui), name));

            private static void Prefix(InventoryGui __instance, out (Inventory Chest, System.Collections.Generic.Dictionary<string, int> Before) __state)
            {
                // A null chest makes the postfix skip, which happens when tracking is off or no
                // container is open.
                var chest = Tracking ? __instance.m_currentContainer?.GetInventory() : null;
                __state = (chest, chest != null ? Counts(chest) : null);
            }

            private static void Postfix((Inventory Chest, System.Collections.Generic.Dictionary<string, int> Before) __state)
            {
                if (__state.Chest == null) return;
                var after = Counts(__state.Chest);
                // Only prefabs present before are checked. For example, 20 wood before and 5 after
                // report 15; a prefab gone entirely counts its full amount.
                foreach (var kv in __state.Before)
                {
                    after.TryGetValue(kv.Key, out var left);
                    Withdrawn(Player.m_localPlayer, kv.Key, kv.Value - left);
                }
            }

            private static System.Collections.Generic.Dictionary<string, int> Counts(Inventory inventory) =>
                inventory.GetAllItems().Where(i => i.m_dropPrefab != null)
                    .GroupBy(i => i.m_dropPrefab.name).ToDictionary(g => g.Key, g => g.Sum(i => i.m_stack));
        }

        // ------------------ подбор ------------------

        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.DropItem)), HarmonyPostfix]
        private static void MarkPlayerDropped(ItemDrop __result)
        {
            // Flags the dropped item's ZDO so a later pickup can recognise it.
            if (__result != null && __result.m_nview != null && __result.m_nview.IsValid())
            {
                __result.m_nview.GetZDO().Set(PlayerDroppedKey, true);
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup)), HarmonyPrefix]
        private static void BeforePickup(Humanoid __instance, GameObject go, out GameEvent[] __state)
        {
            __state = null;
            // Only the local player's pickups are considered.
            if (!Tracking || __instance != Player.m_localPlayer || go == null) return;

            var drop = go.GetComponent<ItemDrop>();
            if (drop == null || drop.m_nview == null || !drop.m_nview.IsValid()) return;
            // Items flagged as player-dropped are skipped when the config says so.
            if (PackConfig.IgnoreSelfDroppedPickups.Value && drop.m_nview.GetZDO().GetBool(PlayerDroppedKey, false)) return;

            var prefab = Utils.GetPrefabName(go);
            var pickup = For((Player)__instance, GameEventKind.Pickup, prefab, drop.m_itemData.m_stack);
            // Flag marks consumable pickups.
            pickup.Flag = drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable;
            // Picking up an object with a Fish component also yields a Fish event, so the array
            // may hold a null entry.
            var fish = go.GetComponent<Fish>() != null ? For((Player)__instance, GameEventKind.Fish, prefab) : null;
            __state = new[] { pickup, fish };
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup)), HarmonyPostfix]
        private static void AfterPickup(bool __result, GameEvent[] __state)
        {
            // Events are sent only if the original Pickup reported success.
            if (!__result || __state == null) return;

            foreach (var ev in __state)
            {
                if (ev != null)
                {
                    ContractNet.SendEvent(ev);
                }
            }
        }

        // ------------------ рыбалка ------------------

        [HarmonyPatch(typeof(Fish), nameof(Fish.RPC_Pickup)), HarmonyPrefix]
        private static void BeforeFishRpcPickup(Fish __instance, out (string Item, int Before, bool Dropped, string Fish) __state)
        {
            __state = (null, 0, false, null);
            var player = Player.m_localPlayer;
            var item = __instance.m_pickupItem;
            // Handles fish that give a separate pickup item and have no ItemDrop. Fish with an
            // ItemDrop go through the Pickup patch instead.
            if (!Tracking || player == null || item == null || item == __instance.gameObject || __instance.GetComponent<ItemDrop>() != null) return;

            var view = __instance.GetComponent<ZNetView>();
            var dropped = view != null && view.IsValid() && view.GetZDO().GetBool(PlayerDroppedKey, false);
            __state = (item.name, CountInInventory(player, item.name), dropped, Utils.GetPrefabName(__instance.gameObject));
        }

        [HarmonyPatch(typeof(Fish), nameof(Fish.RPC_Pickup)), HarmonyPostfix]
        private static void AfterFishRpcPickup((string Item, int Before, bool Dropped, string Fish) __state)
        {
            var player = Player.m_localPlayer;
            if (__state.Item == null || player == null || (__state.Dropped && PackConfig.IgnoreSelfDroppedPickups.Value)) return;

            // A Fish event is sent only when the pickup item's inventory count actually grew.
            if (CountInInventory(player, __state.Item) > __state.Before)
            {
                ContractNet.SendEvent(For(player, GameEventKind.Fish, __state.Fish));
            }
        }

        // ------------------ стройка ------------------

        [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator)), HarmonyPostfix]
        private static void OnPiecePlaced(Piece __instance, long __0)
        {
            var player = Player.m_localPlayer;
            // The first argument of SetCreator is the creator id, and only pieces credited to the
            // local player count.
            if (!Tracking || player == null || __0 != player.GetPlayerID()) return;

            ContractNet.SendEvent(BuildEvent(player, GameEventKind.Build, __instance));
        }

        [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece)), HarmonyPrefix]
        private static void BeforeRemovePiece(Player __instance, out Piece __state)
        {
            // The hovered piece is captured before removal runs, since the postfix needs the piece
            // that was targeted.
            __state = Tracking && __instance == Player.m_localPlayer ? __instance.GetHoveringPiece() : null;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece)), HarmonyPostfix]
        private static void AfterRemovePiece(Player __instance, bool __result, Piece __state)
        {
            if (__result && __state != null)
            {
                ContractNet.SendEvent(BuildEvent(__instance, GameEventKind.Unbuild, __state));
            }
        }

        private static GameEvent BuildEvent(Player player, GameEventKind kind, Piece piece)
        {
            var ev = For(player, kind, Utils.GetPrefabName(piece.gameObject));
            // Extra lists the distinct prefab names of the piece's build resources.
            ev.Extra = piece.m_resources
                .Where(r => r.m_resItem != null)
                .Select(r => r.m_resItem.gameObject.name)
                .Distinct()
                .ToList();
            return ev;
        }
    }
}

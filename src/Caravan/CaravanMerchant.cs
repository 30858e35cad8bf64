/*
 * Builds a networked caravan merchant by cloning the first vanilla trader figure that exists once
 * vanilla prefabs load. The clone's trade lists are emptied, its dialog is replaced, and it gets
 * transform sync, this component and a kitbashed cart with a box collider. At runtime the ZDO
 * owner checks once a second whether the merchant has been placed. If not, it reads the stored
 * base position, searches rings around it for dry, open, uncovered ground, then moves the merchant
 * there facing the base and records that in the ZDO. Harmony prefixes on Trader take over
 * interaction, item use and hover text only for traders under this component, so talking opens the
 * caravan window with the ZDO's key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ValdeTra.Caravan
{
    /// <summary>
    /// The caravan merchant as a world object: Haldor or Hildir, built from the vanilla
    /// prefab, with a cart kitbashed beside him and placed once near the base.
    /// Talking to the NPC opens the caravan window.
    /// </summary>
    [HarmonyPatch]
    internal sealed class CaravanMerchant : MonoBehaviour
    {
        internal const string PrefabName = "LC_CaravanMerchant";
        /// <summary>
        /// ZDO entries: the caravan key handed to the window, the base position the merchant
        /// settles around, and a flag that stops Update from settling the merchant a second time.
        /// </summary>
        internal const string ZdoKey = "LC_CaravanKey";
        internal const string ZdoBase = "LC_CaravanBase";
        internal const string ZdoPlaced = "LC_CaravanPlaced";

        /// <summary>
        /// Tried in order, so the second figure is cloned only when the first has no vanilla
        /// prefab.
        /// </summary>
        private static readonly string[] Figures = { "Haldor", "Hildir" };

        internal static void Register()
        {
            // Deferred until vanilla prefabs exist, because the clone source is looked up by name.
            PrefabManager.OnVanillaPrefabsAvailable += AddPrefab;
        }

        private static void AddPrefab()
        {
            // Unsubscribing first means the prefab is built and added at most once, even if the
            // event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddPrefab;

            string figure = Figures.FirstOrDefault(f => PrefabManager.Instance.GetPrefab(f) != null);
            // With neither figure present nothing is registered, so no caravan merchant can be
            // spawned.
            if (figure == null)
            {
                Plugin.Log.LogError("Caravan: neither Haldor nor Hildir found, the caravan is disabled");
                return;
            }

            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, figure);
            if (prefab == null)
            {
                Plugin.Log.LogError("Caravan: could not clone " + figure);
                return;
            }

            // The Trader may sit on a child or an inactive object, hence the child search with
            // true. Its stock and use-item lists are emptied and the conditional talk list is
            // cleared, so vanilla goods and dialog do not appear on the merchant.
            var trader = prefab.GetComponentInChildren<Trader>(true);
            if (trader != null)
            {
                trader.m_name = Loc.T("Торговец каравана", "Caravan merchant");
                trader.m_items = new List<Trader.TradeItem>();
                trader.m_useItems = new List<Trader.TraderUseItem>();
                trader.m_randomTalkConditionals = new List<Trader.ConditionalDialog>();
                trader.m_randomTalk = new List<string>
                {
                    Loc.T("Дороги нынче неспокойные…", "The roads are restless these days…"),
                    Loc.T("Всё по честной цене!", "Everything at a fair price!"),
                    Loc.T("Повозка сама себя не разгрузит.", "The cart won't unload itself."),
                };
                trader.m_randomGreets = new List<string>
                {
                    Loc.T("Здравствуй! Взгляни на товар.", "Greetings! Have a look at my wares."),
                    Loc.T("Есть что продать? Беру излишки.", "Anything to sell? I take surplus goods."),
                };
                trader.m_randomGoodbye = new List<string> { Loc.T("Заходи ещё!", "Come again!") };
                trader.m_randomStartTrade = new List<string> { Loc.T("Смотри, выбирай.", "Look around, take your pick.") };
                trader.m_randomBuy = new List<string> { Loc.T("Хороший выбор!", "A fine choice!") };
                trader.m_randomSell = new List<string> { Loc.T("Сгодится.", "That'll do.") };
            }

            // the merchant is moved into place after spawning, so position and rotation must sync
            var nview = prefab.GetComponent<ZNetView>();
            // Persistent so the ZDO, and with it the key, base and placed flag, is kept when the
            // area unloads.
            if (nview != null) nview.m_persistent = true;
            // A sync component is added only when the figure has none, so existing sync settings
            // are left alone.
            if (prefab.GetComponent<ZSyncTransform>() == null)
            {
                var sync = prefab.AddComponent<ZSyncTransform>();
                sync.m_syncPosition = true;
                sync.m_syncRotation = true;
            }

            prefab.AddComponent<CaravanMerchant>();
            AddCart(prefab);
            PrefabManager.Instance.AddPrefab(prefab);
            Plugin.Log.LogInfo("Caravan: merchant made from " + figure);
        }

        private static void AddCart(GameObject prefab)
        {
            // Cleared first, so the warning below shows only what this one copy reported.
            Models.Kitbash.Report.Clear();
            GameObject cart = Models.Kitbash.CopyVisual("Cart", prefab.transform, "CaravanCart");
            if (cart == null)
            {
                Plugin.Log.LogWarning("Caravan: no cart model" + Models.Kitbash.Report);
                return;
            }
            // the cart is turned a quarter round, set on the ground behind the merchant,
            // put on the merchant's layer, and given a slightly smaller box collider
            var bounds = Models.Kitbash.LocalBounds(cart);
            var turn = Quaternion.Euler(0f, 90f, 0f);
            Vector3 rotated = turn * bounds.center;
            cart.transform.localRotation = turn;
            cart.transform.localPosition = new Vector3(-rotated.x, -bounds.min.y, -2.6f - rotated.z);
            // Every child, inactive ones included, takes the merchant's layer so the cart mesh
            // behaves like the NPC it belongs to.
            foreach (var t in cart.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = prefab.layer;

            var shell = new GameObject("CartCollider");
            shell.transform.SetParent(cart.transform, false);
            // NameToLayer returns -1 for an unknown name; in that case the collider falls back to
            // the merchant's layer.
            int layer = LayerMask.NameToLayer("static_solid");
            shell.layer = layer >= 0 ? layer : prefab.layer;
            var collider = shell.AddComponent<BoxCollider>();
            collider.center = bounds.center;
            // Each axis is scaled to 90%, e.g. a 4 × 2 × 3 box becomes 3.6 × 1.8 × 2.7, so the
            // collider sits just inside the visible cart.
            collider.size = Vector3.Scale(bounds.size, new Vector3(0.9f, 0.9f, 0.9f));
        }

        private ZNetView _nview;
        /// <summary>
        /// Time.time before which Update skips its check; this throttles the placement check to
        /// once a second.
        /// </summary>
        private float _nextCheck;

        private void Awake() => _nview = GetComponent<ZNetView>();

        /// <summary>
        /// Empty when the view is missing or invalid, or when the ZDO has no key.
        /// </summary>
        internal string Key => _nview != null && _nview.IsValid()
            ? _nview.GetZDO().GetString(ZdoKey, "") : "";

        // ------------------------------------------------------------------ arrival

        private void Update()
        {
            // Only the ZDO owner settles the merchant, so exactly one peer moves it and the
            // transform sync carries the result to the others.
            if (Time.time < _nextCheck || _nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            _nextCheck = Time.time + 1f;

            var zdo = _nview.GetZDO();
            if (zdo.GetBool(ZdoPlaced, false)) return;

            // If no base was stored, the current position is used, so the merchant searches around
            // where it spawned.
            Vector3 table = zdo.GetVec3(ZdoBase, transform.position);
            Settle(table);
            // Set even when FindSpot found nothing and the merchant was only grounded, so a failed
            // search is never retried.
            zdo.Set(ZdoPlaced, true);
        }

        /// <summary>
        /// Puts the merchant on dry land facing the base, a short way off the table.
        /// </summary>
        private void Settle(Vector3 table)
        {
            // Faces the base along the flat vector to it. Under 0.1 m (sqrMagnitude 0.01) the old
            // rotation is kept, since LookRotation needs a non-zero direction.
            Vector3 position = FindSpot(table) ?? Grounded(transform.position);
            Vector3 toTable = table - position;
            toTable.y = 0f;
            Quaternion rotation = toTable.sqrMagnitude > 0.01f
                ? Quaternion.LookRotation(toTable) : transform.rotation;
            transform.SetPositionAndRotation(position, rotation);
            // The ZDO is written directly as well, so the stored position and rotation match at
            // once instead of waiting for sync.
            _nview.GetZDO().SetPosition(position);
            _nview.GetZDO().SetRotation(rotation);
        }

        /// <summary>
        /// Looks for dry, open ground around the table with room for the merchant and
        /// his cart; null when none is found.
        /// </summary>
        private Vector3? FindSpot(Vector3 table)
        {
            // pieces, static objects and vehicles must not overlap the merchant or the cart
            int mask = LayerMask.GetMask("piece", "piece_nonsolid", "static_solid", "vehicle", "Default_small");
            // A sea level of 30 is assumed when ZoneSystem is not available.
            float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // The random start varies the chosen spot between arrivals. Each ring tries 12
            // directions 30° apart, and the rings run 9, 12, 15, 7 and then 18 m, up to 60
            // candidates in all. Example: a start of 10° tries 10°, 40° … 340° at 9 m before
            // moving out to 12 m.
            float start = UnityEngine.Random.Range(0f, 360f);
            foreach (float distance in new[] { 9f, 12f, 15f, 7f, 18f })
            {
                for (int i = 0; i < 12; i++)
                {
                    float angle = (start + i * 30f) * Mathf.Deg2Rad;
                    Vector3 point = table + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;
                    // Skips points whose ground height is unknown or lies less than 0.5 m above
                    // the water level.
                    if (!ZoneSystem.instance.GetGroundHeight(point, out float ground) || ground < sea + 0.5f) continue;
                    point.y = ground;
                    // A ray from 30 m above, down 40 m, that hits anything more than 0.3 m above
                    // the ground means the spot is covered.
                    if (Physics.Raycast(point + Vector3.up * 30f, Vector3.down, out var hit, 40f, ZoneSystem.instance.m_solidRayMask)
                        && hit.point.y > ground + 0.3f) continue; // a roof or a building overhead
                    // The merchant faces the base, so his cart stands 2.6 m further out from it.
                    // The merchant spot is tested with a 1.2 m sphere and the cart spot with a 2 m
                    // sphere, both raised 1.2 m.
                    Vector3 outward = (point - table); outward.y = 0f;
                    Vector3 beside = point + outward.normalized * 2.6f; // where the cart will stand
                    if (Collides(point + Vector3.up * 1.2f, 1.2f, mask)) continue;
                    if (Collides(beside + Vector3.up * 1.2f, 2f, mask)) continue;
                    return point;
                }
            }
            return null;
        }

        private bool Collides(Vector3 centre, float radius, int mask)
        {
            foreach (var c in Physics.OverlapSphere(centre, radius, mask))
            {
                // The merchant's own colliders, the cart box included, never count as an obstacle.
                if (c == null || c.transform.IsChildOf(transform)) continue;
                return true;
            }
            return false;
        }

        private static Vector3 Grounded(Vector3 p)
        {
            // The height is left unchanged when the ground height cannot be read.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float h)) p.y = h;
            return p;
        }

        // ------------------------------------------------------------------ the NPC

        private static bool IsCaravan(Trader trader)
            => trader != null && trader.GetComponentInParent<CaravanMerchant>() != null;

        /// <summary>
        /// Each prefix returns true so ordinary traders run vanilla code. For the caravan it sets
        /// __result and returns false, which skips the original. A held key is reported as handled
        /// but opens nothing, so holding the key does not reopen the window over and over.
        /// </summary>
        [HarmonyPatch(typeof(Trader), nameof(Trader.Interact)), HarmonyPrefix]
        private static bool OnInteract(Trader __instance, bool hold, ref bool __result)
        {
            if (!IsCaravan(__instance)) return true;
            __result = true;
            if (!hold)
            {
                var merchant = __instance.GetComponentInParent<CaravanMerchant>();
                CaravanWindow.Open(merchant.Key);
            }
            return false;
        }

        [HarmonyPatch(typeof(Trader), nameof(Trader.UseItem)), HarmonyPrefix]
        private static bool OnUseItem(Trader __instance, ref bool __result)
        {
            if (!IsCaravan(__instance)) return true;
            __result = false; // the caravan takes nothing on its own
            return false;
        }

        [HarmonyPatch(typeof(Trader), nameof(Trader.GetHoverText)), HarmonyPrefix]
        private static bool OnHoverText(Trader __instance, ref string __result)
        {
            if (!IsCaravan(__instance)) return true;
            // Uses SecondsNow so the hover countdown runs down locally between server updates; it
            // is shown only while the caravan is trading.
            var state = CaravanNet.ClientState;
            string due = state != null && state.Trading
                ? "\n" + Loc.T("Уедет через " + CaravanNet.Minutes(state.SecondsNow),
                               "Leaves in " + CaravanNet.Minutes(state.SecondsNow))
                : "";
            __result = Loc.T("Торговец каравана", "Caravan merchant") + due
                       + "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("Торговать", "Trade");
            // Localize resolves $KEY_Use into the bound key name inside the markup.
            __result = Localization.instance.Localize(__result);
            return false;
        }

        [HarmonyPatch(typeof(Trader), nameof(Trader.GetHoverName)), HarmonyPrefix]
        private static bool OnHoverName(Trader __instance, ref string __result)
        {
            if (!IsCaravan(__instance)) return true;
            __result = Loc.T("Торговец каравана", "Caravan merchant");
            return false;
        }
    }
}

/*
 * Creates an innkeeper object under a counter and makes it speak through the chat's NPC bubble.
 * Attach builds the child object, applies a model or else adds a box collider, then adds the
 * Keeper component, whose Awake finds the network view and crafting station on the parents. Update
 * polls twice a second to greet the local player on entering range. Interact answers E with a line
 * chosen by station level, and ToastWithGuest picks the nearest enabled keeper from a static list.
 * The greeting timestamp is static, so one greeting anywhere starts the cooldown for every keeper.
 */
using System.Collections.Generic;
using ValdeTra.Models;
using UnityEngine;

namespace ValdeTra.Tavern
{
    // Сигрун — трактирщица за стойкой. Приветствует подошедшего игрока в облаке над головой;
    // на взаимодействие (E) отвечает репликой по уровню станции.

    internal sealed class Keeper : MonoBehaviour, Hoverable, Interactable
    {
        internal static void Attach(GameObject counter, Vector3 spot)
        {
            var go = new GameObject("Sigrun");
            go.layer = counter.layer;
            // The false argument keeps the local transform values, so spot is interpreted relative
            // to the counter.
            go.transform.SetParent(counter.transform, false);
            go.transform.localPosition = spot;
            if (ModelLibrary.TryApply(go, "tavern_keeper", out var idleBase))
            {
                // Ручной оживляж (KeeperIdle): только верхняя половина тела.
                idleBase.gameObject.AddComponent<KeeperIdle>();
            }
            else
            {
                // Without a model the object gets its own collider; the center is raised by half
                // the height so the 1.75 m box stands on the spot instead of being half buried
                // below it.
                var col = go.AddComponent<BoxCollider>();
                col.center = new Vector3(0, StandInSize.y / 2, 0);
                col.size = StandInSize;
            }

            // Keeper is added after the model or collider exists; its Awake then looks up ZNetView
            // and CraftingStation on this object or its parents.
            go.AddComponent<Keeper>();
        }

        private static readonly Vector3 StandInSize = new Vector3(0.6f, 1.75f, 0.5f);

        private const float GreetRange = 6f;
        private const float GreetCooldown = 120f;

        private const float TalkCooldown = 2f; // Е спамить не дают
        private float _lastTalk = -999f;
        /// <summary>
        /// Static, so it is shared by every keeper and the 120 s cooldown is global; -999 lets the
        /// very first greeting pass.
        /// </summary>
        private static float _lastGreet = -999f;

        private const float CheckInterval = 0.5f;
        private const float BubbleHeight = 2.1f;
        private const float BubbleCull = 20f; // дистанция, дальше которой облако не показывается
        private const float BubbleSeconds = 7f;

        private static readonly List<Keeper> s_placed = new List<Keeper>();

        private ZNetView _nview;
        private CraftingStation _station;
        private bool _near;
        private float _nextCheck;

        private void Awake()
        {
            _nview = GetComponentInParent<ZNetView>();
            _station = GetComponentInParent<CraftingStation>();
        }

        private bool Placed => _nview != null && _nview.IsValid();

        private void Update()
        {
            // Throttles the range check to once every 0.5 s.
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + CheckInterval;
            var player = Player.m_localPlayer;
            // Clearing _near here means a player already in range counts as newly arrived once
            // greetings are re-enabled or the keeper becomes placed.
            if (player == null || !Placed || !PackConfig.KeeperGreets.Value || UiState.Headless) { _near = false; return; }
            bool inRange = !player.IsDead() && Vector3.Distance(player.transform.position, transform.position) <= GreetRange;
            // Greets only on the step from out of range to in range, e.g. a player moving from 7 m
            // to 5 m, and only if 120 s have passed since any keeper's greeting or a talk.
            if (inRange && !_near && Time.time - _lastGreet >= GreetCooldown)
            {
                _lastGreet = Time.time;
                Say(KeeperLines.Greeting());
            }
            _near = inRange;
        }

        // Уровень станции (1/2/3); без станции — 1.
        private int Level => _station != null ? _station.GetLevel(true) : 1;

        /// <summary>
        /// The static list holds enabled keepers only, so disabled ones are never toast candidates.
        /// </summary>
        private void OnEnable() => s_placed.Add(this);
        private void OnDisable() => s_placed.Remove(this);

        // Тост за гостя: говорит ближайшая Сигрун в пределах 40 м; если такой нет — тишина.
        internal static void ToastWithGuest(Vector3 near)
        {
            Keeper nearest = null;
            // Starting at 40 limits candidates to 40 m; with <=, a keeper at exactly 40 m still
            // qualifies, and on equal distances the later entry wins.
            float best = 40f;
            foreach (var k in s_placed)
            {
                if (k == null || !k.Placed) continue;
                float d = Vector3.Distance(k.transform.position, near);
                if (d <= best) { best = d; nearest = k; }
            }
            nearest?.Say(KeeperLines.SoloToast());
        }

        private void Say(string text)
        {
            // Nothing is shown if chat is absent or the line is empty; the bubble sits 2.1 m up,
            // is hidden beyond 20 m and lasts 7 s.
            if (Chat.instance == null || string.IsNullOrEmpty(text)) return;
            Chat.instance.SetNpcText(gameObject, Vector3.up * BubbleHeight, BubbleCull, BubbleSeconds, Loc.T("Сигрун", "Sigrun"), text, false);
        }

        public string GetHoverName() => Loc.T("Сигрун, трактирщица", "Sigrun, the innkeeper");
        public float GetHoverOffset() => 0f;
        /// <summary>
        /// Localization replaces $KEY_Use with the bound key; the Talk label is appended after that
        /// call.
        /// </summary>
        public string GetHoverText() => Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] ") + Loc.T("Поговорить", "Talk");

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Rejects held presses, other players, an unplaced keeper and repeats within 2 s.
            if (hold || user != Player.m_localPlayer || !Placed || Time.time - _lastTalk < TalkCooldown)
                return false;
            _lastTalk = Time.time;
            _lastGreet = Time.time; // после разговора приветствие не повторяется сразу
            Say(KeeperLines.Talk(Level));
            return false; // анимацию удара/жеста не запускаем
        }

        /// <summary>
        /// Returning false means no item can be handed to the keeper.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}

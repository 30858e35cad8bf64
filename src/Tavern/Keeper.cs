/*
 * Spawns and runs a talking NPC at a tavern counter. Attach builds her object under the counter,
 * adds either a loaded model with KeeperIdle or a plain box collider, and then adds Keeper;
 * OnEnable then lists her in a static registry that the toast methods search. Update polls every
 * half second for the local player and greets them once on arrival with a line and a gesture or a
 * wave. Interact speaks a talk line chosen by the station level. Every animation goes through
 * Play, which refuses when she is unseen, unplaced or far from the local player.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValdeTra.Tavern
{
    // The tavern keeper: an NPC at the counter who greets nearby players,
    // chats when spoken to (lines from KeeperLines) and plays her gestures.
    internal sealed class Keeper : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Distances are in world units and times are in seconds, all measured against Time.time.
        /// </summary>
        private const float GreetRange = 6f;
        private const float GreetCooldown = 120f;
        private const float TalkCooldown = 2f;
        private const float CheckInterval = 0.5f;
        private const float BubbleHeight = 2.1f;
        private const float BubbleCull = 20f;
        private const float BubbleSeconds = 7f;
        private const float AnimateRange = 40f;
        private const float TalkSeconds = 4f;
        private const float ToastRange = 15f;

        /// <summary>
        /// These are all the triggers Play can fire. Each one is reset before a new trigger is set,
        /// so a trigger left queued by an earlier call cannot fire afterwards.
        /// </summary>
        private static readonly string[] Moves =
            { "Idle2", "Talk", "Wave", "Cheer", "Laugh", "No", "Drink" };

        private ZNetView _nview;
        private CraftingStation _station;
        private static readonly Vector3 StandInSize = new Vector3(0.6f, 1.75f, 0.5f);
        private bool _near;
        private float _nextCheck;
        private Animator _animator;
        private Renderer _skin;
        private float _talkUntil;
        /// <summary>
        /// This field is static, so every keeper in the scene shares one greeting cooldown.
        /// Interact also stamps it, so talking to her delays the next greeting by the full 120 s.
        /// </summary>
        private static float _lastGreet = -999f;
        private float _lastTalk = -999f;
        private float _nextIdle2;
        private float _nextCheer;
        /// <summary>
        /// It starts 100 s in the past, so a keeper that has never drunk always passes the 30 s
        /// check in ToastWithGuest.
        /// </summary>
        private float _drankAt = -100f;

        private static readonly List<Keeper> s_placed = new List<Keeper>();

        internal static void Attach(GameObject counter, Vector3 spot)
        {
            var root = new GameObject("Sigrun");
            root.layer = counter.layer;
            // Passing false keeps local values, so spot is a position in the counter's local
            // space.
            root.transform.SetParent(counter.transform, false);
            root.transform.localPosition = spot;
            if (Models.ModelLibrary.TryApply(root, "tavern_keeper", out var model))
            {
                model.gameObject.AddComponent<KeeperIdle>();
            }
            else
            {
                var body = root.AddComponent<BoxCollider>();
                // The center is raised by half the height (0.875), so the 1.75-high box stands on
                // the spot instead of sinking halfway below it.
                body.center = new Vector3(0f, StandInSize.y / 2f, 0f);
                body.size = StandInSize;
            }
            root.AddComponent<Keeper>();
        }

        private void Awake()
        {
            // The network view and crafting station are looked up on parents. Placed, Level and
            // the toast lookups all depend on them.
            _nview = GetComponentInParent<ZNetView>();
            _station = GetComponentInParent<CraftingStation>();
            // An animator without a controller or an avatar cannot play the triggers. It is
            // dropped here, so every animation path treats her as unanimated.
            _animator = UiState.Headless ? null : GetComponentInChildren<Animator>(true);
            if (_animator != null && (_animator.runtimeAnimatorController == null || _animator.avatar == null))
            {
                _animator = null;
            }
            _skin = GetComponentInChildren<SkinnedMeshRenderer>(true);
            _nextIdle2 = Time.time + Random.Range(25f, 45f);
        }

        private bool Placed => _nview != null && _nview.IsValid();

        private void Update()
        {
            if (Time.time < _nextCheck)
            {
                return;
            }
            _nextCheck = Time.time + CheckInterval;

            var local = Player.m_localPlayer;
            if (local == null || !Placed || UiState.Headless || !Tavern.Enabled)
            {
                // Clearing _near means the next eligible check treats a player who is already
                // close as a new arrival.
                _near = false;
                return;
            }

            var near = !local.IsDead() &&
                       Vector3.Distance(local.transform.position, transform.position) <= GreetRange;
            Animate(near);
            if (!PackConfig.KeeperGreets.Value)
            {
                _near = false;
                return;
            }
            // She greets only on the change from far to near, such as a player walking from 7 m to
            // 5 m. At least 120 s must also have passed since any keeper's last greeting.
            if (near && !_near && Time.time - _lastGreet >= GreetCooldown)
            {
                _lastGreet = Time.time;
                var line = KeeperLines.Greeting();
                Say(line);
                // A line with a laugh or a no gesture plays that gesture. Any other line gets a
                // wave.
                if (!Gesture(line))
                {
                    Play("Wave");
                }
            }
            _near = near;
        }

        // Keeps her alive: a second idle now and then, and an occasional
        // cheer while a celebration is on.
        private void Animate(bool near)
        {
            if (_animator == null)
            {
                return;
            }
            // This ends the talking pose that Interact set once TalkSeconds have passed. A value
            // of 0 means no talk is pending.
            if (_talkUntil > 0f && Time.time >= _talkUntil)
            {
                _talkUntil = 0f;
                _animator.SetBool("Talking", false);
            }
            if (Tavern.CelebrationActive)
            {
                // The first cheer comes 30 to 60 s into a celebration, and later cheers every 90
                // to 150 s. Resetting to 0 when the celebration ends restarts the short first
                // delay for the next one.
                if (_nextCheer <= 0f)
                {
                    _nextCheer = Time.time + Random.Range(30f, 60f);
                }
                // A cheer fires only from the base Idle state and outside a transition. If she is
                // busy, the cheer stays due and is retried at the next check.
                if (Time.time >= _nextCheer && Idle)
                {
                    Play("Cheer");
                    _nextCheer = Time.time + Random.Range(90f, 150f);
                    return;
                }
            }
            else
            {
                _nextCheer = 0f;
            }
            if (Time.time >= _nextIdle2)
            {
                if (Idle)
                {
                    Play("Idle2");
                }
                // The timer is rescheduled even when she was not idle, so a busy moment skips that
                // Idle2 instead of retrying it.
                _nextIdle2 = Time.time + Random.Range(25f, 45f);
            }
        }

        /// <summary>
        /// This reads _animator directly, so callers must first make sure it is not null.
        /// </summary>
        private bool Idle => _animator.GetCurrentAnimatorStateInfo(0).IsName("Idle") &&
                             !_animator.IsInTransition(0);

        private bool Play(string trigger)
        {
            var local = Player.m_localPlayer;
            // Animation is local only. It is skipped when she is off screen, unplaced, or more
            // than 40 m from the local player. The false return tells Interact that the talk pose
            // did not start.
            if (_animator == null || !_animator.isActiveAndEnabled || !Placed ||
                _skin == null || !_skin.isVisible ||
                local == null || Vector3.Distance(local.transform.position, transform.position) > AnimateRange)
            {
                return false;
            }
            foreach (var move in Moves)
            {
                _animator.ResetTrigger(move);
            }
            _animator.SetTrigger(trigger);
            if (trigger == "Drink")
            {
                _drankAt = Time.time;
            }
            // Any gesture pushes the next Idle2 back by 25 to 45 s.
            _nextIdle2 = Time.time + Random.Range(25f, 45f);
            return true;
        }

        private bool Gesture(string line)
        {
            // This returns true for a laugh or no line even when Play declined, so callers never
            // add a wave or a talk pose on top of it.
            switch (KeeperLines.GestureOf(line))
            {
                case KeeperGesture.Laugh:
                    Play("Laugh");
                    return true;
                case KeeperGesture.No:
                    Play("No");
                    return true;
                default:
                    return false;
            }
        }

        // A toast went up at `near` with nobody to answer it: the nearest
        // keeper in range answers it herself and drinks along, unless she
        // has only just had a drink.
        internal static void ToastWithGuest(Vector3 near)
        {
            Keeper best = null;
            // Starting from AnimateRange limits candidates to keepers within 40 m. Because the
            // test is <=, a tie goes to the later entry in s_placed.
            var bestDist = AnimateRange;
            foreach (var keeper in s_placed)
            {
                if (keeper == null || !keeper.Placed)
                {
                    continue;
                }
                var dist = Vector3.Distance(keeper.transform.position, near);
                if (dist <= bestDist)
                {
                    bestDist = dist;
                    best = keeper;
                }
            }
            if (best == null)
            {
                return;
            }
            best.Say(KeeperLines.SoloToast());
            // She always speaks, but she drinks only if more than 30 s have passed since her last
            // Drink.
            if (Time.time - best._drankAt > 30f)
            {
                best.Play("Drink");
            }
        }

        // A toast went up at `table`; she drinks along if she's nearby in hearing.
        internal static void ToastNear(Vector3 table)
        {
            foreach (var keeper in s_placed)
            {
                if (keeper != null && keeper.Placed &&
                    Vector3.Distance(keeper.transform.position, table) <= ToastRange)
                {
                    keeper.Play("Drink");
                }
            }
        }

        /// <summary>
        /// Without a crafting station the level falls back to 1.
        /// </summary>
        private int Level => _station == null ? 1 : _station.GetLevel(true);

        private void OnEnable()
        {
            // OnEnable and OnDisable keep s_placed matched to the enabled keepers, so toasts reach
            // only active ones.
            s_placed.Add(this);
        }

        private void OnDisable()
        {
            s_placed.Remove(this);
        }

        private void Say(string text)
        {
            if (Chat.instance == null || string.IsNullOrEmpty(text))
            {
                return;
            }
            // The bubble floats 2.1 m above her, is culled beyond 20 m, and lasts 7 s.
            Chat.instance.SetNpcText(gameObject, Vector3.up * BubbleHeight, BubbleCull, BubbleSeconds,
                Loc.T("Сигрун", "Sigrun"), text, false);
        }

        public string GetHoverName() => Loc.T("Сигрун, трактирщица", "Sigrun, the innkeeper");

        public float GetHoverOffset() => 0f;

        public string GetHoverText() =>
            Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] ") +
            Loc.T("Поговорить", "Talk");

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held presses, other players, an unplaced or disabled tavern, and repeats within 2 s
            // are all ignored.
            if (hold || user != Player.m_localPlayer || !Placed || !Tavern.Enabled ||
                Time.time - _lastTalk < TalkCooldown)
            {
                return false;
            }
            _lastTalk = Time.time;
            _lastGreet = Time.time;
            var line = KeeperLines.Talk(Level);
            Say(line);
            // The talk pose is used only for lines without a gesture. The Talking bool is set
            // before the trigger and cleared if Play refuses, so it never stays true without a
            // _talkUntil to clear it.
            if (!Gesture(line) && _animator != null)
            {
                _animator.SetBool("Talking", true);
                if (Play("Talk"))
                {
                    _talkUntil = Time.time + TalkSeconds;
                }
                else
                {
                    _animator.SetBool("Talking", false);
                }
            }
            return false;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}

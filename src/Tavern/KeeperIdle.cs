/*
 * Adds small procedural motion to the keeper's model after animation runs each frame. Awake finds
 * the chest, neck and head bones by name and records their resting rotations. It disables the
 * component when headless or when neither a chest nor a head bone exists. LateUpdate picks the
 * nearest living player within 6 m every half second and eases a clamped yaw toward them, split
 * between neck and head. The chest breathes only when no usable animator is present.
 */
using System.Linq;
using UnityEngine;

namespace ValdeTra.Tavern
{
    // Cheap ambient life for the keeper: a slow breath when no animator
    // drives her, and a glance at the nearest player through the chest,
    // neck and head bones found by name.
    internal sealed class KeeperIdle : MonoBehaviour
    {
        private const float LookRange = 6f;
        private const float LookMaxAngle = 55f;
        private const float TurnSpeed = 60f;
        private const float BreathPeriod = 4.2f;
        private const float BreathAngle = 1.5f;
        private const float NeckShare = 0.4f;
        private const float CheckInterval = 0.5f;

        private Transform _body;
        private Transform _chest;
        private Transform _neck;
        private Transform _head;
        private Quaternion _chestPose;
        private Quaternion _neckPose;
        private Quaternion _headPose;
        private Renderer _skin;
        private Transform _target;
        private float _yaw;
        private float _phase;
        private float _nextCheck;
        private bool _animated;

        private void Awake()
        {
            var bones = GetComponentsInChildren<Transform>(true);
            // This returns the bone for the first name in the list that matches, so UpperChest
            // wins over Chest and Spine. It returns null if no name matches.
            Transform Find(params string[] names) =>
                names.Select(n => bones.FirstOrDefault(t => t.name == n)).FirstOrDefault(t => t != null);

            _chest = Find("UpperChest", "Chest", "Spine");
            _neck = Find("Neck");
            _head = Find("Head");
            _skin = GetComponentInChildren<SkinnedMeshRenderer>(true);
            var animator = GetComponent<Animator>();
            _animated = animator != null && animator.runtimeAnimatorController != null && animator.avatar != null;
            // Angles and distances are measured in the parent's frame when there is a parent, and
            // in the model's own frame otherwise.
            _body = transform.parent != null ? transform.parent : transform;
            if (UiState.Headless || (_chest == null && _head == null))
            {
                enabled = false;
                return;
            }
            if (_chest != null)
            {
                _chestPose = _chest.localRotation;
            }
            if (_neck != null)
            {
                _neckPose = _neck.localRotation;
            }
            if (_head != null)
            {
                _headPose = _head.localRotation;
            }
            // A random phase keeps several keepers from breathing in step.
            _phase = Random.value * BreathPeriod;
        }

        private void LateUpdate()
        {
            // Skip all work while she's off screen.
            if (_skin != null && !_skin.isVisible)
            {
                return;
            }
            if (Time.time >= _nextCheck)
            {
                _nextCheck = Time.time + CheckInterval;
                _target = Nearest();
            }

            float yawGoal = 0f;
            if (_target != null)
            {
                // Flattening onto the body's horizontal plane keeps height differences out of the
                // turn. The signed angle gives the side, and the result is clamped to ±55°.
                var to = Vector3.ProjectOnPlane(_target.position - _body.position, _body.up);
                yawGoal = Mathf.Clamp(
                    Vector3.SignedAngle(Vector3.ProjectOnPlane(_body.forward, _body.up), to, _body.up),
                    -LookMaxAngle, LookMaxAngle);
            }
            // She turns at most 60° per second, so a full 55° swing takes about 0.9 s. With no
            // target she eases back to facing forward.
            _yaw = Mathf.MoveTowards(_yaw, yawGoal, TurnSpeed * Time.deltaTime);

            // Without an animator each bone is reset to its resting pose
            // before the offset is applied, so the offsets don't pile up
            // from frame to frame.
            if (_chest != null && !_animated)
            {
                // Breath runs from 0 to 1 over a 4.2 s cycle and tilts the chest back by up to
                // 1.5° about the body's right axis.
                var breath = (Mathf.Sin((Time.time + _phase) * Mathf.PI * 2f / BreathPeriod) + 1f) / 2f;
                _chest.localRotation = _chestPose;
                _chest.rotation = Quaternion.AngleAxis(-breath * BreathAngle, _body.right) * _chest.rotation;
            }
            // The glance is shared between neck and head, on top of whatever
            // pose the animation wrote this frame.
            if (_neck != null)
            {
                if (!_animated)
                {
                    _neck.localRotation = _neckPose;
                }
                // The neck takes 40% of the yaw and the head 60%, so a 50° yaw splits into 20° and
                // 30°. Without a neck bone the head takes all of it.
                _neck.rotation = Quaternion.AngleAxis(_yaw * NeckShare, _body.up) * _neck.rotation;
            }
            if (_head != null)
            {
                if (!_animated)
                {
                    _head.localRotation = _headPose;
                }
                _head.rotation = Quaternion.AngleAxis(_yaw * (_neck != null ? 0.6f : 1f), _body.up) * _head.rotation;
            }
        }

        private Transform Nearest()
        {
            Transform best = null;
            // Only players within 6 m qualify. A null result sends the yaw back to center.
            var bestDist = LookRange;
            foreach (var player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead())
                {
                    continue;
                }
                var dist = Vector3.Distance(player.transform.position, _body.position);
                if (dist <= bestDist)
                {
                    best = player.transform;
                    bestDist = dist;
                }
            }
            return best;
        }
    }
}

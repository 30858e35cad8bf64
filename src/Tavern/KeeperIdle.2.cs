/*
 * Animates the keeper's upper body by hand after animation each frame: the chest tilts in a slow
 * breathing cycle and the neck and head turn toward the nearest living player. Awake finds the
 * bones by name, stores their original local rotations and disables the component when the UI is
 * headless or neither chest nor head exists. LateUpdate resets each bone to its stored pose before
 * adding its offset, so rotations never accumulate; Nearest re-chooses the target every 0.5 s.
 */
using System;
using System.Linq;
using UnityEngine;

namespace ValdeTra.Tavern
{
    /// <summary>Ручной оживляж Сигрун: только верхняя половина тела — дыхание грудью и поворот
    /// шеи/головы за ближайшим игроком в 6 м, иначе прямо перед собой. Повороты накладываются
    /// на исходную позу костей. Кости берутся по имени.</summary>
    internal sealed class KeeperIdle : MonoBehaviour
    {
        const float LookRange = 6f, LookMaxAngle = 55f, TurnSpeed = 60f;
        const float BreathPeriod = 4.2f, BreathAngle = 1.5f;
        const float NeckShare = 0.4f; // доля поворота в шею
        const float CheckInterval = 0.5f;

        Transform _body, _chest, _neck, _head;
        Quaternion _chestPose, _neckPose, _headPose;
        Renderer _skin;
        Transform _target;
        float _yaw, _phase, _nextCheck;

        void Awake()
        {
            var bones = GetComponentsInChildren<Transform>(true);
            // Tries the names in order and returns the first bone found, so UpperChest wins over
            // Chest, then Spine.
            Transform FindBone(params string[] names) => names.Select(n => bones.FirstOrDefault(t => t.name == n)).FirstOrDefault(t => t != null);
            _chest = FindBone("UpperChest", "Chest", "Spine");
            _neck = FindBone("Neck");
            _head = FindBone("Head");
            _skin = GetComponentInChildren<SkinnedMeshRenderer>(true);
            // Оси тела берутся по родителю-носителю.
            _body = transform.parent != null ? transform.parent : transform;
            if (UiState.Headless || _chest == null && _head == null) { enabled = false; return; }
            if (_chest != null) _chestPose = _chest.localRotation;
            if (_neck != null) _neckPose = _neck.localRotation;
            if (_head != null) _headPose = _head.localRotation;
            // A random offset within one period keeps separate instances from breathing in step.
            _phase = UnityEngine.Random.value * BreathPeriod;
        }

        void LateUpdate()
        {
            // While the skinned mesh is off screen nothing is updated and the bones keep their
            // last pose.
            if (_skin != null && !_skin.isVisible) return;
            if (Time.time >= _nextCheck) { _nextCheck = Time.time + CheckInterval; _target = Nearest(); }
            float want = 0f;
            if (_target != null)
            {
                // The direction to the target is flattened onto the body's horizontal plane and
                // measured from the flattened forward; a player 90° to the side is clamped to 55.
                var flat = Vector3.ProjectOnPlane(_target.position - _body.position, _body.up);
                want = Mathf.Clamp(Vector3.SignedAngle(Vector3.ProjectOnPlane(_body.forward, _body.up), flat, _body.up), -LookMaxAngle, LookMaxAngle);
            }
            // Eases at 60°/s, so turning from 0 to 55 takes about 0.9 s, and drifts back to 0 when
            // nobody is near.
            _yaw = Mathf.MoveTowards(_yaw, want, TurnSpeed * Time.deltaTime);
            // Дыхание: грудь плавно наклоняется по синусоиде от 0 до BreathAngle.
            float breath = (Mathf.Sin((Time.time + _phase) * 2f * Mathf.PI / BreathPeriod) + 1f) / 2f * BreathAngle;
            if (_chest != null)
            {
                _chest.localRotation = _chestPose;
                // Premultiplying applies the tilt in world space about the body's right axis,
                // independent of the bone's own axes.
                _chest.rotation = Quaternion.AngleAxis(-breath, _body.right) * _chest.rotation;
            }
            if (_neck != null)
            {
                _neck.localRotation = _neckPose;
                _neck.rotation = Quaternion.AngleAxis(_yaw * NeckShare, _body.up) * _neck.rotation;
            }
            if (_head != null)
            {
                _head.localRotation = _headPose;
                // With a neck the yaw is split 40% neck and 60% head; without one the head takes
                // all of it.
                _head.rotation = Quaternion.AngleAxis(_yaw * (_neck != null ? 0.6f : 1f), _body.up) * _head.rotation;
            }
        }

        Transform Nearest()
        {
            Transform best = null;
            // Only players within 6 m qualify; dead ones are skipped and the closest wins.
            float bestD = LookRange;
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead()) continue;
                float d = Vector3.Distance(p.transform.position, _body.position);
                if (d <= bestD) { bestD = d; best = p.transform; }
            }
            return best;
        }
    }
}

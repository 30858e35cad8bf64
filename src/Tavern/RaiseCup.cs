/*
 * Lets a player raise or sip from a cup so that every nearby client sees the pose. The static
 * Raised, Lowered and Sipped methods run on the owning client and write a raise deadline and a sip
 * timestamp into the player's ZDO. Scan runs at most twice a second and attaches this component to
 * players within range of the camera whose ZDO shows a raise or a recent sip. Each component then
 * turns the arm towards the head in LateUpdate, blending by raise progress, a sip curve and a calm
 * factor. It also shows a cup copied from an item prefab and hides the items held in the hands,
 * and it removes itself once the arm is fully lowered.
 */
using System;
using ValdeTra.Models;
using UnityEngine;
using static ValdeTra.Plugin;

namespace ValdeTra.Tavern;

// While a player raises or sips a cup, the right arm is posed towards the head and a cup
// appears in the grip; the state travels through the player's ZDO so nearby clients see it too.
internal sealed class RaiseCup : MonoBehaviour
{
    /// <summary>
    /// Compared as a squared distance (Range * Range) in both Scan and Pose, so players more than
    /// 40 units from the camera get no component and no posing.
    /// </summary>
    private const float Range = 40f;
    private const float RaiseSeconds = 0.3f;
    private const float LowerSeconds = 0.4f;
    private const float SipSeconds = 1.5f;
    private const float CupHeight = 0.18f;
    private const float SipTilt = 70f;
    /// <summary>
    /// Extends every raise deadline 300 ms past the requested time, so the arm keeps a margin
    /// before it starts lowering.
    /// </summary>
    private const long SlackMs = 300L;

    /// <summary>
    /// UntilKey holds the raise deadline in network milliseconds; SipKey holds the network time at
    /// which the last sip began.
    /// </summary>
    private static readonly int UntilKey = "LC_CupUntil".GetStableHashCode();
    private static readonly int SipKey = "LC_CupSip".GetStableHashCode();
    /// <summary>
    /// Tried in this order; the first name that yields a usable copy is the one used.
    /// </summary>
    private static readonly string[] CupItems = ["Tankard", "TankardAnniversary", "MeadTasty"];

    /// <summary>
    /// Static, so the bone report is logged once per session rather than once per component.
    /// </summary>
    private static bool _logged;
    /// <summary>
    /// Earliest Time.time at which Scan may run again.
    /// </summary>
    private static float _nextScan;

    private Player _player;
    private Renderer _skin;
    private Transform _upperArm, _forearm, _hand, _grip, _head;
    /// <summary>
    /// Covers only the upper arm and forearm, which are the only bones Pose rotates.
    /// </summary>
    private PoseBones _pose;

    private Transform _cup;
    private Vector3 _cupBasePos;
    /// <summary>
    /// The cup's up axis in its own local frame; Pose aligns it with the sip tilt.
    /// </summary>
    private Vector3 _cupUp = Vector3.up;
    private Quaternion _cupBaseRot = Quaternion.identity;
    /// <summary>
    /// True when the cup is a copy of an item's attach child placed at the grip; false for the
    /// scaled visual copy under the hand bone.
    /// </summary>
    private bool _inHand;

    private VisEquipment _vis;
    /// <summary>
    /// The held items currently hidden, kept so they can be shown again when they change or when
    /// the component is destroyed.
    /// </summary>
    private GameObject _hiddenRight, _hiddenLeft;

    /// <summary>
    /// Raise progress from 0 to 1; _calm, also from 0 to 1, fades the pose out while the player is
    /// busy.
    /// </summary>
    private float _raise;
    private float _calm = 1f;

    /// <summary>
    /// Network time in milliseconds, or 0 when there is no network instance.
    /// </summary>
    private static long Now()
    {
        if (ZNet.instance == null) return 0L;
        return (long)(ZNet.instance.GetTimeSeconds() * 1000d);
    }

    /// <summary>
    /// Returns a ZDO only on the owning client, so only the owner writes cup state.
    /// </summary>
    private static ZDO OwnZdo(Player player)
    {
        if (player == null || player.m_nview == null || !player.m_nview.IsValid() || !player.m_nview.IsOwner())
            return null;
        return player.m_nview.GetZDO();
    }

    internal static void Raised(Player player, float secondsLeft)
    {
        var zdo = OwnZdo(player);
        if (zdo == null) return;
        // For example, with now at 50000 and secondsLeft at 2, until becomes 50000 + 2000 + 300 =
        // 52300; a zero or negative secondsLeft counts as 10 seconds.
        var until = Now() + (long)((secondsLeft > 0f ? secondsLeft : 10f) * 1000f) + SlackMs;
        // Writes only when the stored deadline differs by more than 100 ms, so repeated calls with
        // nearly the same value leave the ZDO unchanged.
        if (Math.Abs(zdo.GetLong(UntilKey, 0L) - until) > 100L)
            zdo.Set(UntilKey, until);
    }

    internal static void Lowered(Player player)
    {
        var zdo = OwnZdo(player);
        var now = Now();
        // Pulls the deadline back to now only when it still lies in the future; an expired
        // deadline is not rewritten.
        if (zdo != null && zdo.GetLong(UntilKey, 0L) > now)
            zdo.Set(UntilKey, now);
    }

    internal static void Sipped(Player player)
    {
        var zdo = OwnZdo(player);
        if (zdo == null) return;
        // Ends any raise first, then stamps the sip start, which Pose turns into a 1.5 s sip
        // curve.
        Lowered(player);
        zdo.Set(SipKey, Now());
    }

    /// <summary>
    /// Active while the raise deadline is in the future or a sip began within the last 1500 ms.
    /// </summary>
    private static bool Active(ZDO zdo, long now) =>
        zdo.GetLong(UntilKey, 0L) > now || now - zdo.GetLong(SipKey, 0L) <= 1500L;

    internal static void Scan()
    {
        if (Time.time < _nextScan || UiState.Headless || GameCamera.instance == null || ZNet.instance == null)
            return;
        _nextScan = Time.time + 0.5f;

        var camera = GameCamera.instance.transform.position;
        var now = Now();
        foreach (var player in Player.GetAllPlayers())
        {
            if (player == null || player.m_nview == null || !player.m_nview.IsValid()
                || !Active(player.m_nview.GetZDO(), now))
                continue;
            if ((player.transform.position - camera).sqrMagnitude > Range * Range) continue;
            // Each player gets at most one component; after it destroys itself, a later scan can
            // add a fresh one.
            if (player.GetComponent<RaiseCup>() != null) continue;
            player.gameObject.AddComponent<RaiseCup>();
        }
    }

    private void Awake()
    {
        _player = GetComponent<Player>();
        var bones = PoseBones.Of(transform);
        // Each bone is looked up by several candidate names, because the rig may name it in
        // different ways.
        _upperArm = PoseBones.Find(bones, new[] { "RightArm", "RightUpperArm", "UpperArm_R", "R_UpperArm" });
        _forearm = PoseBones.Find(bones, new[] { "RightForeArm", "RightLowerArm", "LowerArm_R", "ForeArm_R", "R_ForeArm" });
        _hand = PoseBones.Find(bones, new[] { "RightHand", "Hand_R", "R_Hand" });
        _head = PoseBones.Find(bones, new[] { "head" });

        var vis = GetComponent<VisEquipment>();
        _skin = vis != null && vis.m_bodyModel != null ? vis.m_bodyModel : GetComponentInChildren<SkinnedMeshRenderer>();
        // The grip is the equipment's right-hand attach point when there is one, otherwise the
        // hand bone.
        _grip = vis != null && vis.m_rightHand != null ? vis.m_rightHand : _hand;

        _pose = new PoseBones(new[] { _upperArm, _forearm });

        if (!_logged)
        {
            _logged = true;
            Log.LogInfo("Raised cup bones: arm " + PoseBones.Name(_upperArm) + ", forearm "
                + PoseBones.Name(_forearm) + ", hand " + PoseBones.Name(_hand)
                + ", grip " + PoseBones.Name(_grip) + ", head " + PoseBones.Name(_head));
        }

        // If a required bone is missing, the component stays attached but disabled, and Scan,
        // seeing it, adds no other.
        if (_player == null || _skin == null || _upperArm == null || _forearm == null || _hand == null)
        {
            enabled = false;
            return;
        }

        // The item's attach child at the grip is preferred; otherwise a visual copy is scaled
        // under the hand.
        _cup = MakeHeldCup(_grip) ?? MakeCup(_hand);
    }

    private Transform MakeHeldCup(Transform grip)
    {
        foreach (var name in CupItems)
        {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            var attach = prefab != null ? prefab.transform.Find("attach") : null;
            if (attach == null) continue;

            var held = Instantiate(attach.gameObject, grip, false);
            held.name = "LC_Cup";
            held.SetActive(true);
            // Colliders are destroyed so the copy carries no physics shapes on the hand.
            foreach (var collider in held.GetComponentsInChildren<Collider>(true))
                Destroy(collider);

            held.transform.localPosition = Vector3.zero;
            held.transform.localRotation = Quaternion.identity;

            var offset = prefab.transform.Find("equipoffset");
            if (offset != null)
            {
                // The prefab's equipoffset is added on top of the zeroed local pose.
                held.transform.localPosition += offset.position;
                held.transform.localRotation *= offset.rotation;
            }

            // Each part takes the grip's layer so the cup renders with the character.
            foreach (var t in held.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = grip.gameObject.layer;

            _cupBasePos = held.transform.localPosition;
            _cupBaseRot = held.transform.localRotation;
            // Undoes the attach child's local rotation to express world up in the held copy's
            // frame.
            _cupUp = (Quaternion.Inverse(attach.localRotation) * Vector3.up).normalized;
            _inHand = true;
            // Stays hidden until Pose finds the weight high enough to show it.
            held.SetActive(false);
            return held.transform;
        }
        return null;
    }

    private static Transform MakeCup(Transform hand)
    {
        GameObject visual = null;

        // Set only while copying, and cleared in finally even if a copy throws.
        ZNetView.m_forceDisableInit = true;
        try
        {
            foreach (var name in CupItems)
            {
                visual = Kitbash.CopyVisual(name, hand, "LC_Cup");
                if (visual != null) break;
            }
        }
        finally { ZNetView.m_forceDisableInit = false; }
        if (visual == null) return null;

        // Walks backwards because children are destroyed during the loop; an "attach" child
        // holding fewer mesh filters than the whole copy is removed.
        for (var i = visual.transform.childCount - 1; i >= 0; i--)
        {
            var child = visual.transform.GetChild(i);
            if (child.name.StartsWith("attach")
                && child.GetComponentsInChildren<MeshFilter>(true).Length
                < visual.GetComponentsInChildren<MeshFilter>(true).Length)
                DestroyImmediate(child.gameObject);
        }

        // centre the copy over its own pivot and scale it to the cup height
        var holder = new GameObject("LC_CupHolder").transform;
        holder.SetParent(hand, false);
        holder.gameObject.layer = visual.layer;
        visual.transform.SetParent(holder, false);
        var bounds = Kitbash.LocalBounds(visual);
        // Offsetting by the negated bounds centre puts the holder's pivot at the cup's centre.
        visual.transform.localPosition = -bounds.center;
        var parentScale = Mathf.Max(0.0001f, hand.lossyScale.y);
        // For example, a copy 0.36 tall under a hand with lossy scale 1 gets 0.18 / 0.36 = 0.5;
        // heights at or below 0.001 keep scale 1, and dividing by the hand's scale cancels it.
        holder.localScale = Vector3.one * (bounds.size.y > 0.001f ? CupHeight / bounds.size.y : 1f) / parentScale;
        holder.gameObject.SetActive(false);
        return holder;
    }

    private void LateUpdate()
    {
        if (_player == null || _player.m_nview == null || !_player.m_nview.IsValid())
        {
            Destroy(this);
            return;
        }

        // Aim multiplies onto the bones' current rotations, so Pose runs between Restore and
        // Remember every frame.
        _pose.Restore();
        Pose();
        _pose.Remember();
    }

    private void OnDestroy()
    {
        // Shows any hidden items again, releases the pose bones and destroys the cup object.
        HideHeld(false);
        _pose?.Release();
        if (_cup != null) Destroy(_cup.gameObject);
    }

    private void HideHeld(bool hide)
    {
        if (_vis == null) _vis = GetComponent<VisEquipment>();
        var right = hide && _vis != null ? _vis.m_rightItemInstance : null;
        var left = hide && _vis != null ? _vis.m_leftItemInstance : null;
        // When the item to hide changes, the previously hidden one is shown and the new one
        // hidden; a null means nothing stays hidden.
        if (right != _hiddenRight) { Show(_hiddenRight, true); Show(right, false); _hiddenRight = right; }
        if (left != _hiddenLeft) { Show(_hiddenLeft, true); Show(left, false); _hiddenLeft = left; }
    }

    private static void Show(GameObject item, bool visible)
    {
        if (item == null) return;
        // Toggles renderers and lights rather than deactivating the item object.
        foreach (var r in item.GetComponentsInChildren<Renderer>(true)) r.enabled = visible;
        foreach (var l in item.GetComponentsInChildren<Light>(true)) l.enabled = visible;
    }

    private void Pose()
    {
        var zdo = _player.m_nview.GetZDO();
        var now = Now();
        var raised = zdo.GetLong(UntilKey, 0L) > now;
        // Seconds since the last sip; this is negative if the stamp lies in the future.
        var phase = (now - zdo.GetLong(SipKey, 0L)) / 1000f;
        // For example, with deltaTime at 0.03 a raise moves 0.1 per frame and completes in 0.3 s,
        // while lowering takes 0.4 s.
        _raise = Mathf.MoveTowards(_raise, raised ? 1f : 0f, Time.deltaTime / (raised ? RaiseSeconds : LowerSeconds));

        var busy = Busy();
        // Falls to 0 in about 1/6 s while busy and recovers in 0.5 s.
        _calm = Mathf.MoveTowards(_calm, busy ? 0f : 1f, Time.deltaTime * (busy ? 6f : 2f));

        // The sip rises smoothly from 0 to 1 over 0.3 s, holds until 1 s, then eases back to 0 by
        // 1.5 s; at a phase of 1.25 it is SmoothStep(1, 0, 0.5) = 0.5.
        var sip = phase < 0f || phase > SipSeconds ? 0f
            : phase < RaiseSeconds ? Mathf.SmoothStep(0f, 1f, phase / RaiseSeconds)
            : phase < 1f ? 1f
            : Mathf.SmoothStep(1f, 0f, (phase - 1f) / (SipSeconds - 1f));

        // The larger of the smoothed raise and the sip, scaled by calm.
        var weight = Mathf.Max(Mathf.SmoothStep(0f, 1f, _raise), sip) * _calm;

        // Removes itself once nothing is raised or sipping and the raise has fully lowered.
        if (!raised && sip <= 0f && _raise <= 0f)
        {
            Destroy(this);
            return;
        }

        // Below a weight of 0.02 the cup is hidden and the held items are shown again.
        var held = weight > 0.02f;
        if (_cup != null && _cup.gameObject.activeSelf != held) _cup.gameObject.SetActive(held);
        HideHeld(held);
        // Bones are posed only while the body mesh is visible and within range of the camera.
        if (!held || !_skin.isVisible || GameCamera.instance == null
            || (transform.position - GameCamera.instance.transform.position).sqrMagnitude > Range * Range) return;

        var t = transform;
        var forward = t.forward;
        var right = t.right;
        var up = t.up;
        // The share of the weight that comes from the sip: a full sip gives 1, a raise alone gives
        // 0, and this picks between the brace and mouth directions.
        var toMouth = weight > 0.001f ? Mathf.Clamp01(sip * _calm / weight) : 0f;

        var brace = (right * 0.12f + up * 0.7f + forward * 0.7f).normalized;
        var aim = (right * 0.45f - up * 0.2f + forward * 0.85f).normalized;
        Aim(_upperArm, _forearm.position, Vector3.Slerp(brace, aim, toMouth), weight);

        var elbow = (up * 0.95f + forward * 0.25f - right * 0.08f).normalized;
        // Aims slightly in front of and below the head; without a head bone it uses a point 1.6
        // units above the root.
        var reach = ((_head != null ? _head.position + forward * 0.14f - up * 0.06f : t.position + up * 1.6f + forward * 0.15f)
            - _forearm.position);
        // A zero-length reach falls back to forward.
        reach = reach.sqrMagnitude > 1e-6f ? reach.normalized : forward;
        Aim(_forearm, _hand.position, Vector3.Slerp(elbow, reach, toMouth), weight);

        if (_cup != null)
        {
            // Up tilted backwards by as much as 70 degrees at a full sip.
            var lift = Quaternion.AngleAxis(-SipTilt * sip, right) * up;
            if (_inHand)
            {
                _cup.localPosition = _cupBasePos;
                _cup.localRotation = _cupBaseRot;
                var pivot = _grip.position;
                // Resets to the base pose, then rotates about the grip so that the cup's up axis
                // lies along lift.
                var tilt = Quaternion.FromToRotation(_cup.rotation * _cupUp, lift);
                _cup.rotation = tilt * _cup.rotation;
                _cup.position = pivot + tilt * (_cup.position - pivot);
                return;
            }
            // The fallback copy sits 2 cm above the grip, faces forward and tilts with the sip.
            _cup.position = _grip.position + up * 0.02f;
            _cup.rotation = Quaternion.AngleAxis(-SipTilt * sip, right) * Quaternion.LookRotation(forward, up);
        }
    }

    /// <summary>
    /// Rotates the bone so that its vector to the child turns towards direction, blended from no
    /// rotation by weight; this is skipped when the child coincides with the bone.
    /// </summary>
    private static void Aim(Transform bone, Vector3 child, Vector3 direction, float weight)
    {
        var current = child - bone.position;
        if (current.sqrMagnitude < 1e-8f) return;
        bone.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(current, direction), weight) * bone.rotation;
    }

    /// <summary>
    /// Swimming counts only on the owning client.
    /// </summary>
    private bool Busy() => _player.IsDead() || _player.InAttack() || _player.InEmote()
        || (_player.m_nview.IsOwner() && _player.IsSwimming());
}

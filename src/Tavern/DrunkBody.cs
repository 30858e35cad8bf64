using HarmonyLib;
using UnityEngine;

namespace ValdeTra.Tavern;

/// <summary>
/// Body sway while drunk: a slow whole-body drift, a weaker head drift, a lurch on
/// each stumble and a short jolt (with the arms) on each hiccup.
///
/// The state lives on the player's ZDO, so every client near the drinker plays it.
/// </summary>
internal sealed class DrunkBody : MonoBehaviour
{
    /// <summary>
    /// The ZDO keys are stable string hashes, so every client reads the same slot for the same
    /// name.
    /// </summary>
    private static readonly int StageKey = StringExtensionMethods.GetStableHashCode("LC_DrunkStage");
    private static readonly int StumbleKey = StringExtensionMethods.GetStableHashCode("LC_DrunkStumble");
    private static readonly int HiccupKey = StringExtensionMethods.GetStableHashCode("LC_DrunkHic");
    private const float Range = 40f;
    private const float EaseSeconds = 1.5f;
    private const float LurchSeconds = 0.6f;
    private const float JoltSeconds = 0.3f;
    // Set on the stage value while the body is held in a pose it did not choose.
    private const int HeldBit = 4;

    private static bool _logged;
    private static float _nextScan;

    private Player _player;
    private Renderer _skin;
    private Transform _hips, _spine, _chest, _head, _leftShoulder, _rightShoulder;
    private PoseBones _pose;
    private float _lurchAt = -10f;
    private float _joltAt = -10f;
    private float _phase;
    private float _stage;     // eased towards the wanted strength; never jumps
    private float _calm;      // eased towards 1 while the body isn't busy
    private int _stumbles;
    private int _hiccups;
    private float _lurchSide;

    /// <summary>
    /// Owner side: write the stage on the body's own ZDO, so everyone replays it.
    /// </summary>
    internal static void Publish(Player player, int stage)
    {
        ZDO zdo = player.m_nview != null && player.m_nview.IsValid() && player.m_nview.IsOwner()
            ? player.m_nview.GetZDO() : null;
        if (zdo == null) return;

        // Attached, on a ship, riding, steering, swimming, asleep, in a cutscene or
        // teleporting: the body is held, so the sway backs off.
        bool held = player.IsAttached() || player.IsAttachedToShip() || player.IsRiding()
            || player.GetDoodadController() != null || player.IsSwimming() || player.IsSleeping()
            || player.InCutscene() || player.IsTeleporting();
        // Low two bits carry the stage, bit 4 the held flag; a stage of 0 always clears the flag
        // too. Example: stage 3 while riding gives 7.
        int wanted = stage > 0 ? stage | (held ? HeldBit : 0) : 0;
        // Writes only on change, so an unchanged state costs no ZDO revision.
        if (zdo.GetInt(StageKey, 0) != wanted) zdo.Set(StageKey, wanted);
    }

    /// <summary>
    /// A hiccup: bump the hiccup counter on the ZDO, so every client jolts the body.
    /// </summary>
    internal static void Hiccuped(Player player) => Bump(player, HiccupKey, 0);

    /// <summary>
    /// A stumble carries its direction in the low bit and bumps the count above it.
    /// </summary>
    internal static void Stumbled(Player player, float side) =>
        Bump(player, StumbleKey, side > 0f ? 1 : 0);

    private static void Bump(Player player, int key, int low)
    {
        if (player.m_nview == null || !player.m_nview.IsValid() || !player.m_nview.IsOwner()) return;
        ZDO zdo = player.m_nview.GetZDO();
        int was = zdo.GetInt(key, 0);
        // The count lives above bit 0 and the side in bit 0. Example: was 5 (count 2, side 1), low
        // 0 gives 6 (count 3, side 0). Any change to the value is what triggers replay, not the
        // count itself.
        zdo.Set(key, (was >> 1) + 1 << 1 | low);
    }

    internal static void Scan()
    {
        // Runs at most twice a second; headless runs skip it, as they have no camera or view.
        if (Time.time < _nextScan || UiState.Headless || GameCamera.instance == null) return;
        _nextScan = Time.time + 0.5f;
        Vector3 cam = GameCamera.instance.transform.position;

        foreach (Player player in Player.GetAllPlayers())
        {
            if (player == null || player.m_nview == null || !player.m_nview.IsValid()) continue;
            // Only stage 2 or 3 starts a sway; the held bit is masked off here.
            if ((player.m_nview.GetZDO().GetInt(StageKey, 0) & 3) < 2) continue;
            if ((player.transform.position - cam).sqrMagnitude > Range * Range) continue;
            // One component per player; a second would sway the bones twice.
            if (player.GetComponent<DrunkBody>() != null) continue;

            player.gameObject.AddComponent<DrunkBody>();
        }
    }

    private void Awake()
    {
        _player = GetComponent<Player>();

        Transform[] all = PoseBones.Of(transform);
        _hips = PoseBones.Find(all, "hips");
        _spine = PoseBones.Find(all, "spine1", "spine");
        _chest = PoseBones.Find(all, "spine2");
        _head = PoseBones.Find(all, "head");
        _leftShoulder = PoseBones.Find(all, "leftshoulder");
        _rightShoulder = PoseBones.Find(all, "rightshoulder");

        // The body model if VisEquipment has one, else the first skinned mesh.
        VisEquipment visual = GetComponent<VisEquipment>();
        _skin = visual != null && visual.m_bodyModel != null
            ? visual.m_bodyModel : GetComponentInChildren<SkinnedMeshRenderer>();
        _pose = new PoseBones(_hips, _spine, _chest, _head, _leftShoulder, _rightShoulder);

        if (!_logged)
        {
            _logged = true;
            Plugin.Log.LogInfo($"Drunk sway bones: hips {PoseBones.Name(_hips)}, spine {PoseBones.Name(_spine)}, "
                + $"chest {PoseBones.Name(_chest)}, head {PoseBones.Name(_head)}, "
                + $"shoulders {PoseBones.Name(_leftShoulder)}/{PoseBones.Name(_rightShoulder)}");
        }

        // Needs a player, a skin and at least one of the spine, chest or head bones.
        if (_player == null || _skin == null
            || (_spine == null && _chest == null && _head == null)) { enabled = false; return; }

        // A random phase per body keeps nearby drunks from swaying in step.
        _phase = Random.value * 100f;

        ZDO zdo = _player.m_nview.GetZDO();
        // Seeds from the current counters, so events before this component existed do not fire on
        // spawn.
        _stumbles = zdo.GetInt(StumbleKey, 0);
        _hiccups = zdo.GetInt(HiccupKey, 0);
    }

    // After the animator, so the sway sits on top of this frame's pose.
    private void LateUpdate()
    {
        if (_player == null || _player.m_nview == null || !_player.m_nview.IsValid())
        { Destroy(this); return; }

        // Undo last frame's offsets before applying new ones, so the rotations never pile up when
        // the animator leaves a bone untouched.
        _pose.Restore();
        Sway();
        _pose.Remember();
    }

    private void OnDestroy() => _pose?.Release();

    private void Sway()
    {
        ZDO zdo = _player.m_nview.GetZDO();
        int word = zdo.GetInt(StageKey, 0);
        int stage = word & 3;

        int stumbles = zdo.GetInt(StumbleKey, 0);
        if (stumbles != _stumbles)
        {
            _stumbles = stumbles;
            _lurchAt = Time.time;
            _lurchSide = (stumbles & 1) != 0 ? 1f : -1f;
        }
        int hiccups = zdo.GetInt(HiccupKey, 0);
        if (hiccups != _hiccups)
        {
            _hiccups = hiccups;
            _joltAt = Time.time;
        }
        // Ease in and out rather than switching; with the setting off the sway
        // eases down to nothing.
        bool enabled = PackConfig.DrunkEffects.Value;
        // Stage 2 gives a light sway of 0.4, stage 3 the full sway; stage 1 and below give none.
        float wanted = !enabled ? 0f : stage == 3 ? 1f : stage == 2 ? 0.4f : 0f;
        // Takes 1.5 seconds to go from 0 to 1.
        _stage = Mathf.MoveTowards(_stage, wanted, Time.deltaTime / EaseSeconds);

        // Held or busy bodies fade the sway out quickly and back in slowly.
        bool mine = (word & HeldBit) == 0 && !Busy();
        // Fades out in 0.2 seconds and back in over a full second.
        _calm = Mathf.MoveTowards(_calm, mine ? 1f : 0f, Time.deltaTime * (mine ? 1f : 5f));

        // Sober and eased out: stop touching the bones altogether.
        if (stage < 2 && _stage <= 0f) { Destroy(this); return; }

        float ease = Mathf.SmoothStep(0f, 1f, _stage) * Mathf.SmoothStep(0f, 1f, _calm);
        float lurch = (Time.time - _lurchAt) / LurchSeconds;
        float jolt = (Time.time - _joltAt) / JoltSeconds;
        // With the setting off, lurches and jolts stop at once instead of easing out.
        float calm = enabled ? Mathf.SmoothStep(0f, 1f, _calm) : 0f;
        // A half sine over the lurch time: 0 at start, peak at 0.3 s, 0 again at 0.6 s.
        float spike = lurch < 1f ? Mathf.Sin(lurch * Mathf.PI) * calm : 0f;
        float flinch = jolt < 1f ? Mathf.Sin(jolt * Mathf.PI) * calm : 0f;
        // Returns before the bones are touched; Remember still stores the unmodified pose.
        if (ease <= 0.001f && spike <= 0.001f && flinch <= 0.001f) return;
        // Hidden or distant bodies skip the work but keep the component and its easing.
        if (!_skin.isVisible || GameCamera.instance == null
            || (transform.position - GameCamera.instance.transform.position).sqrMagnitude > Range * Range) return;

        // Axes relative to the body's facing.
        Transform tr = transform;
        Vector3 fwd = tr.forward, right = tr.right, up = tr.up;
        float now = Time.time + _phase;
        // Two sines at unrelated rates keep the drift from repeating visibly; the lurch leans up
        // to 12 degrees towards its side.
        float roll = (Mathf.Sin(now * 0.9f) * 6.5f + Mathf.Sin(now * 2.1f + 1f) * 1.5f) * ease
            - _lurchSide * 12f * spike;
        float pitch = (Mathf.Sin(now * 0.6f + 2f) * 3.0f + Mathf.Sin(now * 1.7f) * 0.8f) * ease
            + 4f * spike - 3f * flinch;

        // The hips sway only while moving, more the faster they go.
        if (_hips != null && ease > 0.001f)
        {
            Vector3 travel = _player.GetVelocity(); travel.y = 0f;
            // Full hip sway from 3 units per second of flat speed; slower scales down linearly.
            float pace = Mathf.Clamp01(travel.magnitude / 3f);
            if (pace > 0.01f)
                _hips.rotation = Quaternion.AngleAxis(Mathf.Sin(now * 1.8f) * 4f * ease * pace, fwd) * _hips.rotation;
        }

        // With both bones the bend is split 40/60 so the total matches the single-bone case.
        if (_spine != null && _chest != null) { Turn(_spine, roll * 0.4f, pitch * 0.4f, fwd, right); Turn(_chest, roll * 0.6f, pitch * 0.6f, fwd, right); }
        else Turn(_spine ?? _chest, roll, pitch, fwd, right);

        if (_head != null)
        {
            // Lags the body roll by 0.4 seconds of phase so the head follows the sway.
            float yaw = (Mathf.Sin((now - 0.4f) * 0.9f) * 7f + Mathf.Sin(now * 1.3f + 3f) * 3f) * ease
                + _lurchSide * 5f * spike;
            float nod = Mathf.Sin(now * 0.7f + 1f) * 3f * ease - 4f * flinch;
            float hang = Mathf.Sin(now * 0.45f + 4f) * 4f * ease;
            _head.rotation = Quaternion.AngleAxis(hang, up) * Quaternion.AngleAxis(yaw, fwd)
                * Quaternion.AngleAxis(nod, right) * _head.rotation;
        }

        // The shoulders twitch outwards on a hiccup jolt.
        if (flinch > 0.001f)
        {
            if (_leftShoulder != null) _leftShoulder.rotation = Quaternion.AngleAxis(-8f * flinch, fwd) * _leftShoulder.rotation;
            if (_rightShoulder != null) _rightShoulder.rotation = Quaternion.AngleAxis(8f * flinch, fwd) * _rightShoulder.rotation;
        }
    }

    private static void Turn(Transform bone, float roll, float pitch, Vector3 forward, Vector3 right)
    {
        if (bone != null) bone.rotation = Quaternion.AngleAxis(roll, forward) * Quaternion.AngleAxis(pitch, right) * bone.rotation;
    }

    private bool Busy()
    {
        if (_player.IsDead() || _player.InAttack() || _player.IsBlocking()
            || _player.InEmote() || _player.IsSitting() || _player.IsStaggering()) return true;

        // The owner knows the dodge directly; others only see the synced animation tag.
        if (_player.m_nview.IsOwner())
            return _player.InDodge() || _player.IsAttached() || _player.IsSwimming() || _player.GetDoodadController() != null;
        // Remote clients only see the dodge through the animation tag; attach, swim and controller
        // checks come from the held bit instead.
        return _player.GetCurrentAnimHash() == Player.s_animatorTagDodge;
    }
}

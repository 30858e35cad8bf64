using System;
using UnityEngine;

namespace ValdeTra.Tavern
{
  // Raises a player's right arm with a cup up to the face while a timed drink is in use or a
  // sip is under way. The state is kept as flags on the player's ZDO, so every client sees
  // the same raise. Only the arm bones are posed, after the animator has run.
  internal sealed class RaiseCup : MonoBehaviour
  {
    // Beyond this distance from the camera no cup is raised.
    private const float Range = 40f;

    // The arm coming up and back down.
    private const float RaiseSeconds = 0.3f;
    private const float LowerSeconds = 0.4f;

    // The sip: up, held at the mouth, and back down.
    private const float SipSeconds = 1.5f;
    private const float CupHeight = 0.18f;
    private const float SipTilt = 70f;

    // Slack on a raise flag, so the raise does not drop between two refreshes.
    private const long SlackMs = 300L;

    private static readonly int UntilKey = "LC_CupUntil".GetStableHashCode();
    private static readonly int SipKey = "LC_CupSip".GetStableHashCode();

    // The items whose model is used as the cup, in order of preference.
    private static readonly string[] CupItems = { "Tankard", "TankardAnniversary", "MeadTasty" };

    private static bool _logged;
    private static float _nextScan;

    private Player _player;

    // Visibility checks, so the aim is not held on a body nobody sees.
    private Renderer _skin;

    // The arm up to the hand, and the cup grip.
    private Transform _upperArm;
    private Transform _forearm;
    private Transform _hand;
    private Transform _grip;
    private Transform _head;

    // The posed arm bones.
    private PoseBones _pose;

    // The cup, either the item's attach model held in the grip or a copy of its visual.
    private Transform _cup;
    private Vector3 _cupBasePos;
    private Quaternion _cupBaseRot = Quaternion.identity;

    private bool _inHand;
    private Vector3 _cupUp = Vector3.up;

    // The items in hand, hidden while the cup is up and shown again after.
    private VisEquipment _vis;
    private GameObject _hiddenRight;
    private GameObject _hiddenLeft;

    // How far the arm is raised, 0 to 1.
    private float _raise;

    // How free the body is to hold the raise, eased out on any of its blockers, so an attack,
    // an emote or swimming brings the arm down rather than holding it up.
    private float _calm = 1f;

    private static long Now()
    {
      if (ZNet.instance == null)
      {
        return 0;
      }

      return (long)(ZNet.instance.GetTimeSeconds() * 1000.0);
    }

    // The player's own ZDO, where the flags are stamped. Null off the owner's game.
    private static ZDO OwnZdo(Player player)
    {
      if (player == null || player.m_nview == null || !player.m_nview.IsValid() ||
          !player.m_nview.IsOwner())
      {
        return null;
      }

      return player.m_nview.GetZDO();
    }

    // Keeps the raise asserted for the time left, with slack at the end. Owner only.
    internal static void Raised(Player player, float secondsLeft)
    {
      ZDO zdo = OwnZdo(player);
      if (zdo == null)
      {
        return;
      }

      // A time left of zero or less falls back to ten seconds. The slack covers the gap until the
      // next refresh.
      long until = Now() + (long)((secondsLeft > 0 ? secondsLeft : 10f) * 1000f) + SlackMs;
      // Writes only when the stamp moves by more than 100 ms, so frequent refreshes do not resend
      // the ZDO each time.
      if (Math.Abs(zdo.GetLong(UntilKey, 0L) - until) > 100)
      {
        zdo.Set(UntilKey, until);
      }
    }

    // Lets go now, rather than riding out the slack on the flag. Owner only.
    internal static void Lowered(Player player)
    {
      ZDO zdo = OwnZdo(player);
      long now = Now();
      // Only cuts a raise that is still running, so an expired stamp is not rewritten.
      if (zdo != null && zdo.GetLong(UntilKey, 0L) > now)
      {
        zdo.Set(UntilKey, now);
      }
    }

    // A sip has just begun. Owner only. The raise is lowered and the sip stamped.
    internal static void Sipped(Player player)
    {
      ZDO zdo = OwnZdo(player);
      if (zdo == null)
      {
        return;
      }

      // Lowered comes first so the raise and the sip do not overlap; the sip then runs on its own
      // stamp.
      Lowered(player);
      zdo.Set(SipKey, Now());
    }

    // Raised or sipping.
    private static bool Active(ZDO zdo, long now)
    {
      long until = zdo.GetLong(UntilKey, 0L);
      long sip = zdo.GetLong(SipKey, 0L);
      // 1500 ms matches SipSeconds, so the component is added for exactly as long as the sip curve
      // in Pose is non-zero.
      return until > now || now - sip <= 1500L;
    }

    // Puts the behaviour on nearby players that are raising or sipping, by the synced flags,
    // so it runs on the owner's game and on every other player's copy alike. Throttled.
    internal static void Scan()
    {
      if (Time.time < _nextScan || UiState.Headless || GameCamera.instance == null ||
          ZNet.instance == null)
      {
        return;
      }

      // Throttled to twice a second, since every player is scanned each time.
      _nextScan = Time.time + 0.5f;
      Vector3 camera = GameCamera.instance.transform.position;
      long now = Now();

      foreach (Player player in Player.GetAllPlayers())
      {
        if (player == null || player.m_nview == null || !player.m_nview.IsValid() ||
            !Active(player.m_nview.GetZDO(), now))
        {
          continue;
        }

        // A player already carrying the component is skipped, so a second copy is never added.
        if ((player.transform.position - camera).sqrMagnitude > Range * Range ||
            player.GetComponent<RaiseCup>() != null)
        {
          continue;
        }

        player.gameObject.AddComponent<RaiseCup>();
      }
    }

    private void Awake()
    {
      _player = GetComponent<Player>();

      Transform[] bones = PoseBones.Of(transform);

      // The arm from shoulder to hand, the cup down at the hand (VisEquipment's right-hand grip
      // where the body's gear has one, else the hand itself).
      _upperArm = PoseBones.Find(bones, "RightArm", "RightUpperArm", "UpperArm_R", "R_UpperArm");
      _forearm = PoseBones.Find(bones, "RightForeArm", "RightLowerArm", "LowerArm_R", "ForeArm_R",
        "R_ForeArm");
      _hand = PoseBones.Find(bones, "RightHand", "Hand_R", "R_Hand");
      _head = PoseBones.Find(bones, "head");

      VisEquipment vis = GetComponent<VisEquipment>();

      // The body, for the visibility check.
      _skin = vis != null && vis.m_bodyModel != null ? vis.m_bodyModel
        : GetComponentInChildren<SkinnedMeshRenderer>();
      _grip = vis != null && vis.m_rightHand != null ? vis.m_rightHand : _hand;

      _pose = new PoseBones(_upperArm, _forearm);

      if (!_logged)
      {
        _logged = true;
        Plugin.Log.LogInfo("Raised cup bones: arm " + PoseBones.Name(_upperArm) + ", forearm " +
          PoseBones.Name(_forearm) + ", hand " + PoseBones.Name(_hand) + ", grip " +
          PoseBones.Name(_grip) + ", head " + PoseBones.Name(_head));
      }

      // Without the body or all three arm bones no pose is possible, so the component stays off.
      if (_player == null || _skin == null || _upperArm == null || _forearm == null || _hand == null)
      {
        enabled = false;
        return;
      }

      // The held attach model comes first; the copied visual is the fallback.
      _cup = MakeHeldCup(_grip) ?? MakeCup(_hand);
    }

    // The item's own "attach" model placed in the grip as the item is held, with the prefab's
    // equip offset applied. Null if no cup item has an attach point.
    private Transform MakeHeldCup(Transform grip)
    {
      foreach (string name in CupItems)
      {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        Transform attach = prefab != null ? prefab.transform.Find("attach") : null;
        if (attach == null)
        {
          continue;
        }

        GameObject instance = UnityEngine.Object.Instantiate(attach.gameObject, grip, false);
        instance.name = "LC_Cup";
        instance.SetActive(true);

        // Colliders are removed so the held model does not push against the world or the player.
        foreach (Collider collider in instance.GetComponentsInChildren<Collider>(true))
        {
          UnityEngine.Object.Destroy(collider);
        }

        instance.transform.localPosition = Vector3.zero;
        instance.transform.localRotation = Quaternion.identity;

        Transform offset = prefab.transform.Find("equipoffset");
        if (offset != null)
        {
          instance.transform.localPosition += offset.position;
          instance.transform.localRotation *= offset.rotation;
        }

        // Moved to the grip's layer so the model renders and culls like the hand it sits in.
        foreach (Transform t in instance.GetComponentsInChildren<Transform>(true))
        {
          t.gameObject.layer = grip.gameObject.layer;
        }

        _cupBasePos = instance.transform.localPosition;
        _cupBaseRot = instance.transform.localRotation;
        // The cup's up axis in the attach model's frame, which Pose swings onto the tilt
        // direction.
        _cupUp = (Quaternion.Inverse(attach.localRotation) * Vector3.up).normalized;
        _inHand = true;

        // Kept off until the weight passes the threshold in Pose.
        instance.SetActive(false);
        return instance.transform;
      }

      return null;
    }

    // A copy of a cup item's visual under a holder on the hand, centred and scaled to a hand;
    // off while no drink is raised.
    private static Transform MakeCup(Transform hand)
    {
      GameObject cup = null;

      // Set while copying so a network view on the copied prefab does not register itself; the
      // finally block always clears it.
      ZNetView.m_forceDisableInit = true;
      try
      {
        foreach (string name in CupItems)
        {
          if ((cup = global::ValdeTra.Models.Kitbash.CopyVisual(name, hand, "LC_Cup")) != null)
          {
            break;
          }
        }
      }
      finally
      {
        ZNetView.m_forceDisableInit = false;
      }

      if (cup == null)
      {
        return null;
      }

      // What is held is the mug alone: an attach child that holds only part of the meshes goes.
      for (int i = cup.transform.childCount - 1; i >= 0; i--)
      {
        Transform child = cup.transform.GetChild(i);
        // An attach child is dropped only when it holds fewer meshes than the whole copy, so one
        // that is the entire model stays.
        if (child.name.StartsWith("attach") &&
            child.GetComponentsInChildren<MeshFilter>(true).Length <
            cup.GetComponentsInChildren<MeshFilter>(true).Length)
        {
          // DestroyImmediate so the bounds measured below no longer include the removed meshes.
          UnityEngine.Object.DestroyImmediate(child.gameObject);
        }
      }

      Transform holder = new GameObject("LC_CupHolder").transform;
      // SetParent with worldPositionStays false keeps the holder at the hand's origin, so the
      // centring and scale below are in hand space.
      holder.SetParent(hand, false);
      holder.gameObject.layer = cup.layer;

      // Centred on its own bounds and scaled to a hand, whatever the model.
      cup.transform.SetParent(holder, false);
      Bounds bounds = global::ValdeTra.Models.Kitbash.LocalBounds(cup);
      cup.transform.localPosition = -bounds.center;
      // The floor keeps a zero-scaled hand from dividing by zero.
      float parent = Mathf.Max(0.0001f, hand.lossyScale.y);
      // The holder scale is divided by the hand's world scale so the cup ends up CupHeight tall in
      // world units, e.g. a 0.36 model on a hand of scale 1 gets 0.5.
      holder.localScale = Vector3.one * (bounds.size.y > 0.001f ? CupHeight / bounds.size.y : 1f)
        / parent;
      holder.gameObject.SetActive(false);

      return holder;
    }

    private void LateUpdate()
    {
      if (_player == null || _player.m_nview == null || !_player.m_nview.IsValid())
      {
        UnityEngine.Object.Destroy(this);
        return;
      }

      // Restore first puts back what the animator left before this frame's pose, and Remember
      // saves it after, so the bone rotations do not build up from frame to frame.
      _pose.Restore();
      Pose();
      _pose.Remember();
    }

    private void OnDestroy()
    {
      // Shows the held items again on any teardown, including a removal from LateUpdate.
      HideHeld(false);
      _pose?.Release();

      if (_cup != null)
      {
        UnityEngine.Object.Destroy(_cup.gameObject);
      }
    }

    // Hides the items in both hands while the cup is up and shows them again after.
    private void HideHeld(bool hide)
    {
      if (_vis == null)
      {
        _vis = GetComponent<VisEquipment>();
      }

      GameObject right = hide && _vis != null ? _vis.m_rightItemInstance : null;
      GameObject left = hide && _vis != null ? _vis.m_leftItemInstance : null;

      // Shows the item hidden earlier before hiding the new one, so a swap of weapon while the cup
      // is up never leaves the old item invisible.
      if (right != _hiddenRight)
      {
        Show(_hiddenRight, true);
        Show(right, false);
        _hiddenRight = right;
      }

      if (left != _hiddenLeft)
      {
        Show(_hiddenLeft, true);
        Show(left, false);
        _hiddenLeft = left;
      }
    }

    private static void Show(GameObject item, bool visible)
    {
      if (item == null)
      {
        return;
      }

      foreach (Renderer renderer in item.GetComponentsInChildren<Renderer>(true))
      {
        renderer.enabled = visible;
      }

      foreach (Light light in item.GetComponentsInChildren<Light>(true))
      {
        light.enabled = visible;
      }
    }

    // The raise on the bones: the arm easing up, the forearm turning toward the head for the
    // sip, and the cup tilted back as it is drunk.
    private void Pose()
    {
      ZDO zdo = _player.m_nview.GetZDO();
      long now = Now();

      bool wanted = zdo.GetLong(UntilKey, 0L) > now;
      float sinceSip = (now - zdo.GetLong(SipKey, 0L)) / 1000f;

      // The raise comes up and down on its own clock.
      _raise = Mathf.MoveTowards(_raise, wanted ? 1f : 0f, Time.deltaTime /
        (wanted ? RaiseSeconds : LowerSeconds));

      // The blockers, eased in and out rather than set and cleared on the edge.
      bool blocked = Busy();
      // Blockers pull the arm down in about a sixth of a second, and letting go brings it back
      // over about half a second.
      _calm = Mathf.MoveTowards(_calm, blocked ? 0f : 1f, Time.deltaTime * (blocked ? 6f : 2f));

      // The sip curve over 1.5 s: up by SmoothStep over 0.3 s, held to 1.0 s, down over the last
      // 0.5 s. A sip stamp ahead of this client's clock gives a negative time and counts as no
      // sip.
      float sip = sinceSip < 0f || sinceSip > SipSeconds ? 0f
        : sinceSip < RaiseSeconds ? Mathf.SmoothStep(0f, 1f, sinceSip / RaiseSeconds)
        : sinceSip < 1.0f ? 1f
        : Mathf.SmoothStep(1f, 0f, (sinceSip - 1.0f) / 0.5f);

      // The stronger of raise and sip drives the pose, and the blockers scale it down together.
      float weight = Mathf.Max(Mathf.SmoothStep(0f, 1f, _raise), sip) * _calm;
      // Destroying only once the flag is off, the sip is over and the arm is fully down lets the
      // lowering play out; Scan adds the component again if a flag comes back.
      if (!wanted && sip <= 0f && _raise <= 0f)
      {
        Destroy(this);
        return;
      }

      // Below 2 percent the cup and the hidden items count as down, so no almost-invisible cup is
      // shown.
      bool held = weight > 0.02f;
      if (_cup != null && _cup.gameObject.activeSelf != held)
      {
        _cup.gameObject.SetActive(held);
      }

      HideHeld(held);

      // The cup and the hidden items are updated first, so out of sight or range only the bone
      // posing is skipped.
      if (!held || !_skin.isVisible || GameCamera.instance == null ||
          (transform.position - GameCamera.instance.transform.position).sqrMagnitude >
          Range * Range)
      {
        return;
      }

      Transform body = transform;
      Vector3 forward = body.forward;
      Vector3 right = body.right;
      Vector3 up = body.up;
      // Phase is the share of the weight that comes from the sip, so a plain raise holds the arm
      // forward and a sip swings it toward the mouth; the guard avoids a division by zero.
      float phase = weight > 0.001f ? Mathf.Clamp01(sip * _calm / weight) : 0f;

      // The upper arm: from forward and up when raised to across the front during the sip.
      Vector3 armDown = (right * 0.12f + up * 0.7f + forward * 0.7f).normalized;
      Vector3 armUp = (right * 0.45f - up * 0.2f + forward * 0.85f).normalized;
      Aim(_upperArm, _forearm.position, Vector3.Slerp(armDown, armUp, phase), weight);

      // The forearm: pointing up, turned toward the mouth during the sip.
      Vector3 foreDown = (up * 0.95f + forward * 0.25f - right * 0.08f).normalized;
      Vector3 head = _head != null ? _head.position + forward * 0.14f - up * 0.06f
        : body.position + up * 1.6f + forward * 0.15f;
      Vector3 toHead = head - _forearm.position;
      toHead = toHead.sqrMagnitude > 1e-6f ? toHead.normalized : forward;
      Aim(_forearm, _hand.position, Vector3.Slerp(foreDown, toHead, phase), weight);

      // The cup, upright in the hand and tilted back toward the drinker for the sip.
      if (_cup != null)
      {
        Vector3 tilt = Quaternion.AngleAxis(-SipTilt * sip, right) * up;
        if (_inHand)
        {
          // Reset to the base pose each frame before swinging, otherwise the tilt would build up.
          _cup.localPosition = _cupBasePos;
          _cup.localRotation = _cupBaseRot;
          Vector3 joint = _grip.position;
          // The swing turns about the grip, not the cup's own origin, so the cup stays in the hand
          // as it tilts back.
          Quaternion swing = Quaternion.FromToRotation(_cup.rotation * _cupUp, tilt);
          _cup.rotation = swing * _cup.rotation;
          _cup.position = joint + swing * (_cup.position - joint);
        }
        else
        {
          _cup.position = _grip.position + up * 0.02f;
          _cup.rotation = Quaternion.AngleAxis(-SipTilt * sip, right) *
            Quaternion.LookRotation(forward, up);
        }
      }
    }

    // Turns a bone so that its child lies in the given direction, at the given weight.
    private static void Aim(Transform bone, Vector3 child, Vector3 direction, float weight)
    {
      Vector3 to = child - bone.position;
      // A child at the bone's own position gives no direction to aim from.
      if (to.sqrMagnitude < 1e-8f)
      {
        return;
      }

      Quaternion turn = Quaternion.Slerp(Quaternion.identity,
        Quaternion.FromToRotation(to, direction), weight);
      bone.rotation = turn * bone.rotation;
    }

    // Dead, attacking, emoting or (on the owner's game) swimming: the raise lets go.
    private bool Busy()
    {
      if (_player.IsDead() || _player.InAttack() || _player.InEmote())
      {
        return true;
      }

      // Swimming is read only on the owner's game.
      if (_player.m_nview.IsOwner() && _player.IsSwimming())
      {
        return true;
      }

      return false;
    }
  }
}

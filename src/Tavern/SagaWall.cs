using System;
using System.Collections.Generic;
using System.Linq;
using ValdeTra.Legends;
using ValdeTra.Models;
using Jotunn.Managers;
using UnityEngine;

namespace ValdeTra.Tavern
{
    /// <summary>
    /// The Saga Wall: a wooden board that answers "what did we do?". It sets out
    /// the trophies of the legends the crew has slain, one to each mount, and tells
    /// which one the player is looking at.
    ///
    /// The board is the library's model when there is one, otherwise it is built
    /// from the game's own oak pieces.
    /// </summary>
    internal sealed class SagaWall : MonoBehaviour
    {
        /// <summary>
        /// This names the library model and the anchors read from it: Light_1 and Light_2 for the
        /// torches, and Trophy_1 to Trophy_6 for the mounts.
        /// </summary>
        internal const string ModelName = "saga_wall";
        private ZNetView _nview;
        /// <summary>
        /// At most this many trophies are set out, and further slain legends are not shown. The
        /// default layout fills it as two rows of three.
        /// </summary>
        private const int Mounts = 6;

        /// <summary>
        /// This is the face size a mount takes when its anchor is unscaled, and it is the reference
        /// for depth. A mount of face 0.64 allows a depth of 0.28 × 0.64 / 0.32 = 0.56.
        /// </summary>
        private const float TrophyFace = 0.32f;
        private const float TrophyDepth = 0.28f;
        private const float TrophyInset = 0.04f;   // off the mount, so nothing clips into the wood
        private const float LookInterval = 1f;     // a second is ample between looks at the roll
        private const float Width = 3f;
        private const float Height = 3f;
        private const float PanelZ = -0.15f;
        private const float TorchFlameScale = 1f;

        /// <summary>
        /// The roll as last set out, made of legend ids with their day. A new key redraws every
        /// trophy.
        /// </summary>
        private string _shownKey;
        private float _nextLook;

        // Where a trophy stands, read back off the model: each mount is a spot, with the
        // face size it was drawn at.
        private static (Vector3 Position, Quaternion Rotation, float Face)[] _mounts;

        /// <summary>
        /// The rotation that turns the item stand's attachment to face the hall, worked out
        /// once from the game's own item stand.
        /// </summary>
        private static Quaternion? _standRotation;

        /// <summary>
        /// Both branches end with the wall component on the root and SagaWallFace on the collider.
        /// The collider's name differs between the library model and the kitbash; if it is not
        /// found, the face goes on the root.
        /// </summary>
        internal static void Build(GameObject prefab)
        {
            // The library's model with its two torches lit; without one, the board is built
            // from the game's own pieces.
            Transform col;
            if (ModelLibrary.TryApply(prefab, ModelName, out Transform body))
            {
                foreach (int n in new[]{1, 2})
                {
                    ModelLibrary.AddFlame(body, $"Torch_{n}", TorchSources, ModelLibrary.Anchor(ModelName, $"Light_{n}"),
                        TorchFlameScale);
                }
                col = prefab.transform.Find("LC_Collider");
            }
            else
            {
                BuildKitbash(prefab);
                col = prefab.transform.Find("collider");
            }
            prefab.AddComponent<SagaWall>();
            (col != null ? col.gameObject : prefab).AddComponent<SagaWallFace>();
        }

        private static void BuildKitbash(GameObject prefab)
        {
            GameObject body = Kitbash.PrepareRoot(prefab, "Saga wall");
            Transform t = body.transform;
            const float postX = 1.5f;

            // Posts of the game's own oak closing the panel's ends, a wall panel between
            // them, a lintel over it and a roof of planks above.
            foreach (int side in new[]{-1,1})
            {
                // Posts stand at x = ±(1.5 − 0.12) = ±1.38. Their 0.24 width ends at ±1.5, so the
                // posts span the full 3 m width.
                Kitbash.Fit(Kitbash.CopyVisual("wood_pole_log", t, side < 0 ? "PostL" : "PostR"),
                    new Vector3(side * (postX - 0.12f), 1.5f, PanelZ), new Vector3(0.24f, 3f, 0.24f));
            }
            Kitbash.Fit(Kitbash.CopyVisual("woodwall", t, "Panel"), new Vector3(0, 1.65f, PanelZ), new Vector3(2.6f, 2.3f, 0.1f));
            // A low plank across the bottom hides where the panel stops short of the ground.
            Kitbash.Fit(Kitbash.CopyVisual("wood_wall_half", t, "Base"), new Vector3(0, 0.25f, PanelZ + 0.02f), new Vector3(2.6f, 0.5f, 0.14f));
            Kitbash.Fit(Kitbash.CopyVisual("wood_pole_log", t, "Lintel"), new Vector3(0, 2.9f, PanelZ), new Vector3(3.3f, 0.22f, 0.22f));

            // Two roof boards, set apart along z so they do not z-fight.
            foreach (int side in new[]{-1,1})
            {
                // The boards sit at z = −0.15 ± 0.28, that is −0.43 and 0.13. Their height is just
                // above the lintel's top at 2.9 + 0.11 = 3.01.
                Kitbash.Fit(Kitbash.CopyVisual("wood_floor_1x1", t, side < 0 ? "RoofL" : "RoofR"),
                    new Vector3(0, 3.08f, PanelZ + side * 0.28f), new Vector3(3.5f, 0.06f, 0.6f));
            }

            // A lectern with a book on top, of the same oak.
            Kitbash.Fit(Kitbash.CopyVisual("wood_pole_log", t, "LecternPost"), new Vector3(0, 0.5f, 0.75f), new Vector3(0.16f, 1f, 0.16f));
            Kitbash.Fit(Kitbash.CopyVisual("wood_floor_1x1", t, "LecternTop"), new Vector3(0, 1.05f, 0.75f), new Vector3(0.6f, 0.05f, 0.45f));
            Kitbash.Fit(Kitbash.CopyVisual("wood_wall_half", t, "Book"), new Vector3(0, 1.11f, 0.75f), new Vector3(0.42f, 0.07f, 0.3f));

            // Real light, not a coloured orange panel standing in for one.
            foreach (int side in new[]{-1,1})
            {
                GameObject torch = null;
                // The sources are tried in order, and the first that copies is used.
                foreach (string c in TorchSources)
                {
                    torch = Kitbash.CopyLit(c, t, side < 0 ? "TorchL" : "TorchR");
                    if (torch != null) break;
                }
                // Torches stand at x = ±(1.5 + 0.25) = ±1.75, outside the posts.
                Kitbash.Upright(torch, new Vector3(side * (postX + 0.25f), 0, 0.19999999f), 1.9f, 0);
            }

            Kitbash.Finish(prefab, body, new Vector3(0, 1.55f, 0.15f), new Vector3(3f, 3.1f, 1f));
        }

        /// <summary>
        /// Where a trophy stands: the mount it was built on, with the scale it was built at and a
        /// default where the model carries no mount of its own.
        /// </summary>
        private static (Vector3 Position, Quaternion Rotation, float Face) Mount(int index)
        {
            // This is filled on the first call and shared by every wall for the life of the
            // process. Anchors that only appear later are not picked up.
            if (_mounts == null)
            {
                _mounts = new (Vector3, Quaternion, float)[Mounts];
                for (int i = 0; i < Mounts; i++)
                {
                    Transform a = ModelLibrary.Anchor(ModelName, $"Trophy_{i + 1}");
                    // An anchor whose x scale differs from 1 by more than 0.001 gives that scale
                    // as the face size; an unscaled one keeps TrophyFace. Without anchors, i % 3 −
                    // 1 gives columns −1, 0 and 1, so x is −0.8, 0 or 0.8. Mounts 0–2 take the
                    // upper row at 2.25, and mounts 3–5 the lower row at 1.5.
                    _mounts[i] = a != null
                        ? (a.localPosition, a.localRotation, Mathf.Abs(a.localScale.x - 1f) > 0.001f ? a.localScale.x : TrophyFace)
                        // A model without mounts: two rows of three on the panel.
                        : (new Vector3((i % 3 - 1) * 0.8f, i < 3 ? 2.25f : 1.5f, -0.09f), Quaternion.identity, TrophyFace);
                }
            }
            return _mounts[index];
        }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
        }

        /// <summary>
        /// Only a wall with a valid network view sets trophies out; otherwise Update returns at
        /// once.
        /// </summary>
        internal bool Placed => _nview != null && _nview.IsValid();

        private void Update()
        {
            // Once a second, and only when the saga roll has changed, the trophies are set out anew.
            if (Time.time < _nextLook || UiState.Headless || !Placed) return;
            // The next look is booked before the revision check, so an unchanged roll still waits
            // a full second.
            _nextLook = Time.time + LookInterval;
            if (_seenRevision == SagaNet.Revision) return;
            // The revision is recorded before drawing, so a draw that throws is not retried every
            // second. It waits for the next revision.
            _seenRevision = SagaNet.Revision;
            try
            {
                ShowTrophies();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Saga wall: trophies not shown: {ex.Message}");
            }
        }

        /// <summary>
        /// Sets the slain legends' trophies out: one to each mount, each stood up the way the
        /// game's own item stand places an item. Nothing changes when the roll is the same as
        /// last time; a legend without a trophy, or whose trophy cannot be found, is skipped.
        /// </summary>
        private void ShowTrophies()
        {
            // Nothing is capped here; Mounts limits what is shown below.
            List<SagaEntry> legends = SagaNet.SlainLegends(int.MaxValue);
            // The day is part of the key, so the same legend slain again changes the key and the
            // wall is redrawn.
            string key = string.Join("|", legends.Select(e => e.Id + "@" + e.Day));
            if (key == _shownKey) return;
            _shownKey = key;

            // All old trophies are removed before any are rebuilt, so a changed roll never leaves
            // old ones beside new ones.
            foreach ((Transform t, SagaEntry _) in _trophies)
            {
                if (t != null) Destroy(t.gameObject);
            }
            _trophies.Clear();

            int index = 0;
            foreach (SagaEntry e in legends)
            {
                // The index only moves when a trophy is actually hung, so a skipped legend does
                // not use up a mount.
                if (index >= Mounts) break;                 // no more mounts to set them on
                string trophy = Trophy(e.Id);
                if (string.IsNullOrEmpty(trophy)) continue;
                Transform hung = Hang(trophy, index);
                if (hung == null) continue;
                _trophies.Add((hung, e));
                index++;
            }
        }

        /// <summary>The trophy a legend's drop table holds; empty when it drops none.</summary>
        private static string Trophy(string legendId)
        {
            // Results are cached, empty ones too, so a legend found without a trophy is not looked
            // up again while the process runs.
            if (TrophyOf.TryGetValue(legendId, out string cached)) return cached;
            string found = "";
            LegendDef def = LegendCatalog.Get(legendId);
            GameObject prefab = def != null ? PrefabManager.Instance.GetPrefab(def.Prefab) : null;
            CharacterDrop drop = prefab != null ? prefab.GetComponent<CharacterDrop>() : null;
            if (drop != null)
            {
                foreach (CharacterDrop.Drop d in drop.m_drops)
                {
                    // The first drop whose prefab name contains "Trophy", case-sensitive, is
                    // taken.
                    if (d?.m_prefab != null && d.m_prefab.name.Contains("Trophy"))
                    {
                        found = d.m_prefab.name;
                        break;
                    }
                }
            }
            TrophyOf[legendId] = found;
            return found;
        }

        /// <summary>
        /// Stands a trophy up on the wall, as the game's own item stand places the same items:
        /// turned to face the hall and scaled to the mount rather than at its world size.
        /// </summary>
        private Transform Hang(string trophy, int index)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(trophy);
            if (prefab == null) return null;

            // The spot the model gave, and the scale its mount was drawn at.
            (Vector3 Position, Quaternion Rotation, float Face) spot = Mount(index);

            Transform holder = new GameObject($"Trophy_{index + 1}").transform;
            holder.SetParent(transform, false);
            holder.localPosition = spot.Position;
            holder.localRotation = spot.Rotation;

            Transform body = new GameObject("Trophy").transform;
            body.SetParent(holder, false);
            // `StandRotation` turns the whole stand so the trophy faces the hall.
            body.localRotation = StandRotation();

            // The item stand's attachment for the trophy when it has one, otherwise a bare
            // visual copy of the trophy itself.
            GameObject mesh;
            // The flag is static, so the finally clears it even when a copy throws.
            ZNetView.m_forceDisableInit = true;
            try
            {
                GameObject attach = ItemStand.GetAttachPrefab(prefab);
                if (attach != null)
                {
                    mesh = GameObject.Instantiate(ItemStand.GetAttachGameObject(attach), body, false);
                    mesh.transform.localPosition = attach.transform.localPosition;
                    mesh.transform.localRotation = attach.transform.localRotation;
                    mesh.transform.localScale = attach.transform.localScale;
                    mesh.SetActive(true);
                    // Only for looking at: the copy's scripts are stripped.
                    Kitbash.StripToVisuals(mesh);
                }
                else
                {
                    mesh = Kitbash.CopyVisual(trophy, body, trophy);
                }
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
            }
            // With no mesh, the empty holder is removed and null returned, and the mount stays
            // free for the next legend.
            if (mesh == null)
            {
                Destroy(holder.gameObject);
                return null;
            }
            // The trophy takes the wall's layer.
            foreach (Transform t in mesh.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = gameObject.layer;
            }

            // Scale to the mount: the face across and the depth the mount must hold.
            Bounds b = TavernModels.BoundsIn(mesh, holder, 0, 0);
            // The scale is the smaller of fitting the face and fitting the depth. For a 0.8 × 0.5
            // × 1.4 trophy on a 0.32 mount, the face gives 0.32 / 0.8 = 0.4 and the depth gives
            // 0.28 / 1.4 = 0.2, so the scale is 0.2. A size of 0.001 or less leaves that axis at
            // factor 1.
            float face = Mathf.Max(b.size.x, b.size.y);
            float depth = TrophyDepth * spot.Face / TrophyFace;
            float scale = Mathf.Min(face > 0.001f ? spot.Face / face : 1f,
                                    b.size.z > 0.001f ? depth / b.size.z : 1f);
            body.localScale = Vector3.one * scale;

            // Centred on the holder, with the back of the trophy against the wall.
            b = TavernModels.BoundsIn(mesh, holder, 0, 0);
            body.localPosition += new Vector3(-b.center.x, -b.center.y, -b.min.z - TrophyInset);
            return holder;
        }

        /// <summary>
        /// The stand's attachment turned to face the hall, derived from the game's own item
        /// stand: its attach point's lean, then a turn that brings the stand's thinnest axis,
        /// pointed towards the attach point, onto +Z. When the thinnest axis is up, only the
        /// lean is kept.
        /// </summary>
        private static Quaternion StandRotation()
        {
            // This is worked out once and shared by all walls. Without an item stand or its attach
            // point, it is the identity and stays so.
            if (_standRotation.HasValue) return _standRotation.Value;
            GameObject proto = PrefabManager.Instance.GetPrefab("itemstand");
            ItemStand s = proto != null ? proto.GetComponent<ItemStand>() : null;
            Transform attach = s != null ? s.m_attachOther : null;
            if (attach == null)
            {
                _standRotation = Quaternion.identity;
                return _standRotation.Value;
            }
            // Everything is taken into the stand's own frame, so the prefab's own rotation does
            // not matter.
            Quaternion inv = Quaternion.Inverse(proto.transform.rotation);
            Quaternion lean = inv * attach.rotation;
            Bounds b = Kitbash.LocalBounds(proto);
            Vector3 toFace = inv * (attach.position - proto.transform.position);
            Vector3 e = b.size;
            // The thinnest extent is taken as the plaque's normal. Ties go to x first, then z
            // before y: bounds of 1 × 1 × 0.1 give z.
            int lo = e.x <= e.y && e.x <= e.z ? 0 : (e.z <= e.y ? 2 : 1);
            Vector3 axis = lo == 0 ? Vector3.right : (lo == 2 ? Vector3.forward : Vector3.up);
            // This is the side of the centre the attach point lies on along that axis; zero counts
            // as positive. With the attach point at −z, facing is back and the turn onto +Z is half a
            // revolution.
            float towards = Mathf.Sign(Vector3.Dot(toFace - b.center, axis));
            Vector3 facing = axis * (towards == 0 ? 1f : towards);
            Quaternion orient = lo == 1 ? Quaternion.identity : Quaternion.FromToRotation(facing, Vector3.forward);
            _standRotation = orient * lean;
            Plugin.Log.LogInfo($"Saga wall: item stand faces {facing} (plaque {e}), turned onto +Z");
            return _standRotation.Value;
        }

        /// <summary>
        /// Destroyed holders compare equal to null in Unity and are not counted.
        /// </summary>
        internal int TrophyCount => _trophies.Count(t => t.Holder != null);

        // The trophy under the centre of the player's view counts as looked at if it is
        // near enough to the line of sight.
        private const float TrophyHoverRadius = 0.4f;

        /// <summary>
        /// It starts at −1 so the first look reads the roll, as long as Revision is never −1.
        /// </summary>
        private int _seenRevision = -1;            // the roll the wall last read; nothing is refetched until it is outdated

        /// <summary>The legend whose trophy the player is looking at, if they are close enough to one.</summary>
        internal SagaEntry LookedAtTrophy()
        {
            Transform eye = GameCamera.instance != null ? GameCamera.instance.transform : null;
            if (eye == null) return null;
            Ray view = new Ray(eye.position, eye.forward);
            SagaEntry best = null;
            // This starts at the hover radius, so only a trophy strictly within 0.4 of the line
            // can be picked, and the nearest one wins.
            float bestDist = TrophyHoverRadius;
            foreach ((Transform holder, SagaEntry entry) in _trophies)
            {
                if (holder == null) continue;
                Vector3 centre = CentreOf(holder);
                // With a unit direction, the cross product's length is the distance from the
                // centre to the line of sight.
                float d = Vector3.Cross(view.direction, centre - view.origin).magnitude;
                if (d < bestDist)
                {
                    bestDist = d;
                    best = entry;
                }
            }
            return best;
        }

        private static Vector3 CentreOf(Transform holder)
        {
            // Only active renderers count. With none, the holder's own position is used.
            Renderer[] rends = holder.GetComponentsInChildren<Renderer>();
            if (rends.Length == 0) return holder.position;
            Bounds b = rends[0].bounds;
            foreach (Renderer r in rends) b.Encapsulate(r.bounds);
            return b.center;
        }
        // The trophies on show, each with the legend it stands for.
        private readonly List<(Transform Holder, SagaEntry Entry)> _trophies = new List<(Transform, SagaEntry)>();
        private static readonly string[] TorchSources = {"piece_groundtorch_wood", "piece_groundtorch"};
        /// <summary>
        /// This cache is shared by every wall for the life of the process and keyed by legend id.
        /// </summary>
        private static readonly Dictionary<string, string> TrophyOf = new Dictionary<string, string>();
    }
}

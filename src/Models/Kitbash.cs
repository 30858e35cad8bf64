/*
 * Builds a replacement model for a piece prefab out of meshes and effects copied from other
 * prefabs. PrepareRoot clears the prefab and returns an empty "new" container. Parts are copied
 * into it with CopyVisual, CopyLit or CopyRenderer and placed with Fit or Upright, which both
 * measure through LocalBounds. Finish then sets layers, adds one box collider, points the
 * WearNTear states at the container and logs the report. Report is shared by every step and
 * cleared by PrepareRoot, so models must be built one at a time, while Dumped is never cleared
 * here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jotunn.Managers;
using UnityEngine;
namespace ValdeTra.Models
{
    // Part-by-part assembly of a whole model out of pieces that already ship with the
    // game.
    internal static class Kitbash
    {
        // A static copy of a prefab's visuals (its "new" state when it has one), with
        // every behaviour stripped.
        internal static GameObject CopyVisual(string prefabName, Transform parent, string name)
        {
            // A missing prefab is noted in the report and gives null, which Fit and Upright accept
            // by returning at once.
            GameObject source = PrefabManager.Instance.GetPrefab(prefabName);
            if (source == null)
            {
                Report.AppendLine("  " + name + ": no prefab " + prefabName);
                return null;
            }
            WearNTear wnt = source.GetComponent<WearNTear>();
            // When the prefab has a WearNTear with an m_new state, only that intact state is
            // copied, so the worn and broken meshes are left behind; otherwise the whole prefab is
            // copied.
            GameObject copy = GameObject.Instantiate(wnt != null && wnt.m_new != null ? wnt.m_new : source, parent, false);
            copy.name = name;
            // The local transform is reset so the copy sits at the parent's origin at unit size
            // until Fit or Upright places it.
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            copy.transform.localScale = Vector3.one;
            // Activated so the copy shows even when the chosen object was stored inactive.
            copy.SetActive(true);
            StripToVisuals(copy);
            return copy;
        }

        // A lit copy of a fireplace: its enabled and full objects are switched on, its
        // empty object and the worn, broken and wet states are removed, and every
        // behaviour is stripped.
        internal static GameObject CopyLit(string prefabName, Transform parent, string name)
        {
            GameObject source = PrefabManager.Instance.GetPrefab(prefabName);
            if (source == null)
            {
                Report.AppendLine("  " + name + ": no prefab " + prefabName);
                return null;
            }
            Fireplace light = source.GetComponent<Fireplace>();
            // Paths are taken on the source, because the Fireplace fields point at source objects
            // and only a path can find the matching object in the copy. Null fields, and objects
            // that are not below the prefab root (PathFrom gives null), are dropped.
            List<string> keepShown = light == null ? new List<string>() : (new [] {
                light.m_enabledObject, light.m_enabledObjectLow, light.m_enabledObjectHigh }.Where(delegate (GameObject go)
            {
                return go != null;
            })).Select(delegate (GameObject go)
            {
                return PathFrom(source.transform, go.transform);
            }).Where(delegate (string p)
            {
                return p != null;
            }).ToList();
            if (light != null && light.m_fullObject != null)
            {
                string full = PathFrom(source.transform, light.m_fullObject.transform);
                if (full != null)
                {
                    keepShown.Add(full);
                }
            }

            // Null when there is no Fireplace or no empty object, so nothing is removed for it
            // later.
            string emptyPath = light != null && light.m_emptyObject != null ? PathFrom(source.transform, light.m_emptyObject.transform) : null;
            GameObject copy = UnityEngine.Object.Instantiate<GameObject>(source, parent, false);
            copy.name = name;
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            copy.transform.localScale = Vector3.one;
            copy.SetActive(true);
            foreach (string item in keepShown)
            {
                // Find gives null when the path is not in the copy, and the null-conditional then
                // skips it.
                Transform shown = copy.transform.Find(item);
                ((shown != null) ? shown.gameObject : null)?.SetActive(true);
            }
            if (emptyPath != null)
            {
                Transform empty = copy.transform.Find(emptyPath);
                if (empty != null)
                {
                    UnityEngine.Object.DestroyImmediate(empty.gameObject, true);
                }
            }
            // These states are looked up by name as direct children of the copy only; a name that
            // is not there is skipped.
            foreach (string invisible in new[] { "worn", "broken", "wet" })
            {
                Transform state = copy.transform.Find(invisible);
                if (state != null)
                {
                    UnityEngine.Object.DestroyImmediate(state.gameObject, true);
                }
            }
            // Stripping comes last, after the children have been switched on or removed, and it
            // takes the Fireplace away with the other behaviours.
            StripToVisuals(copy);
            return copy;
        }
        // The slash path from the source prefab's root to a transform below it, in the
        // form Transform.Find expects ("worn/fire" rather than just "fire").
        private static string PathFrom(Transform root, Transform target)
        {
            List<string> names = new List<string>();
            // Walks up from the target, putting each name in front. For root/worn/fire this gives
            // "worn/fire". For a transform outside root the walk runs to the top of its hierarchy,
            // and the IsChildOf test below discards it.
            for (Transform t = target; t != null && t != root; t = t.parent)
            {
                names.Insert(0, t.name);
            }
            // IsChildOf is also true for root itself, but then names is empty, so the root gives
            // null rather than an empty path.
            return target.IsChildOf(root) && names.Count > 0 ? string.Join("/", names) : null;
        }

        // Removes every component that is not purely visual: joints first, then
        // behaviours, then whatever is left.
        internal static void StripToVisuals(GameObject root)
        {
            // Components are gathered from the whole tree, inactive objects included. Kept types
            // are matched on the exact type name, so a type that derives from a kept one is still
            // removed.
            List<Component> allComponents = (from c in root.GetComponentsInChildren<Component>(true)
                                            where c != null && !KeepComponents.Contains(c.GetType().Name)
                                            select c).ToList();
            // Joints go first because a Joint requires a Rigidbody, and Unity refuses to destroy a
            // component that another one still requires.
            foreach (Joint j in allComponents.OfType<Joint>())
            {
                UnityEngine.Object.DestroyImmediate(j, true);
            }
            // LightFlicker, LightLod and ZSFX survive this pass because they were filtered out of
            // the list when it was gathered.
            foreach (MonoBehaviour b in allComponents.OfType<MonoBehaviour>())
            {
                UnityEngine.Object.DestroyImmediate(b, true);
            }
            foreach (Component rest in allComponents.Where(delegate (Component c)
            {
                // Destroyed components compare equal to null in Unity, so this null test skips the
                // joints and behaviours already removed.
                return c != null && !(c is MonoBehaviour);
            }))
            {
                UnityEngine.Object.DestroyImmediate(rest, true);
            }
        }

        private static readonly HashSet<string> KeepComponents = new HashSet<string>
        {
            "Transform", "MeshFilter", "MeshRenderer", "LODGroup", "ParticleSystem",
            "ParticleSystemRenderer", "Light", "LightFlicker", "LightLod", "AudioSource", "ZSFX",
        };

        // One report per model, logged when it is finished; prefabs whose parts were
        // already listed are not listed again.
        internal static readonly StringBuilder Report = new StringBuilder();
        /// <summary>
        /// Names of prefabs whose parts have already been listed by CopyRenderer.
        /// </summary>
        private static readonly HashSet<string> Dumped = new HashSet<string>();

        // Starts a model: the prefab's own children and colliders are taken off and
        // replaced by one plain container.
        internal static GameObject PrepareRoot(GameObject prefab, string title)
        {
            // Cleared here so that Finish logs only this model's lines; starting a second model
            // before finishing the first would drop the first one's lines.
            Report.Clear();
            Report.AppendLine("Building the \"" + title + "\" model:");
            // The children are copied to a list first, so that destroying them does not change the
            // collection being walked.
            foreach (Transform old in prefab.transform.Cast<Transform>().ToList())
            {
                UnityEngine.Object.DestroyImmediate(old.gameObject, true);
            }
            // Only colliders on the prefab's root object are removed here; those on its children
            // went with the children above.
            foreach (Collider collider in prefab.GetComponents<Collider>())
            {
                UnityEngine.Object.DestroyImmediate(collider, true);
            }
            // The container that Finish later assigns to every WearNTear state.
            GameObject root = new GameObject("new");
            root.transform.SetParent(prefab.transform, false);
            root.layer = prefab.layer;
            return root;
        }

        /// <summary>
        /// Completes a model started by PrepareRoot, with the collider given in the prefab's local
        /// coordinates.
        /// </summary>
        internal static void Finish(GameObject prefab, GameObject root, Vector3 colliderCenter, Vector3 colliderSize)
        {
            // Copied parts keep the layers of their source objects, so the whole tree, inactive
            // parts included, is moved onto the prefab's layer.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = prefab.layer;
            }
            GameObject newCollider = new GameObject("collider");
            newCollider.transform.SetParent(prefab.transform, false);
            newCollider.layer = prefab.layer;
            BoxCollider box = newCollider.AddComponent<BoxCollider>();
            box.center = colliderCenter;
            box.size = colliderSize;
            WearNTear wnt = prefab.GetComponent<WearNTear>();
            if (wnt != null)
            {
                // All three damage states show the same container, so the model looks the same at
                // any health. No wet state or fragments remain.
                wnt.m_new = root;
                wnt.m_worn = root;
                wnt.m_broken = root;
                wnt.m_wet = null;
                wnt.m_fragmentRoots = new GameObject[0];
            }
            // Logs everything appended since PrepareRoot, including the lines from Fit, Upright
            // and the copy methods.
            Plugin.Log.LogInfo(ValdeTra.Models.Kitbash.Report.ToString());
        }

        // Bounds of a part's own meshes, in its own coordinates, wherever the parent
        // transform has since been moved.
        internal static Bounds LocalBounds(GameObject part)
        {
            // Combined with each filter's localToWorldMatrix, this maps mesh coordinates into the
            // part's own frame, whatever the parent's transform is.
            Matrix4x4 toPart = part.transform.worldToLocalMatrix;
            bool any = false;
            // Stays a zero-size box at the origin when no filter has a mesh; Fit and Upright then
            // scale by 1.
            Bounds total = default(Bounds);
            foreach (MeshFilter filter in part.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!(filter.sharedMesh == null))
                {
                    Bounds box = filter.sharedMesh.bounds;
                    Matrix4x4 meshToPart = toPart * filter.transform.localToWorldMatrix;
                    // The three low bits of corner pick the sign on each axis. Corner 5 (binary
                    // 101) gives center + (+ex, -ey, +ez).
                    for (int corner = 0; corner < 8; corner++)
                    {
                        Vector3 local = box.center + Vector3.Scale(box.extents, new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (((corner & 4) == 0) ? (-1) : 1)));
                        Vector3 point = meshToPart.MultiplyPoint3x4(local);
                        if (!any)
                        {
                            // The first corner seeds the box; starting from the default box would
                            // wrongly pull the origin into the bounds.
                            total = new Bounds(point, Vector3.zero);
                            any = true;
                        }
                        else
                        {
                            total.Encapsulate(point);
                        }
                    }
                }
            }
            return total;
        }

        // Puts a part (any transform, any mesh layout) into the given bounds: longest
        // axis of the piece onto the tallest dimension asked for, and so on, then sets
        // the measured size exactly. `yaw` turns the piece about the vertical
        // afterwards, `keepAxes` leaves its orientation alone and only scales each axis.
        // `collide` false takes off any collider the part still carries.
        internal static void Fit(GameObject part, Vector3 center, Vector3 size, float yaw = 0f, bool keepAxes = false,
            bool collide = true)
        {
            if (part == null)
            {
                return;
            }
            if (!collide)
            {
                foreach (Collider collider in part.GetComponentsInChildren<Collider>(true))
                {
                    UnityEngine.Object.DestroyImmediate(collider, true);
                }
            }
            // Resetting the transform first makes LocalBounds measure the part at identity, so the
            // bounds are in its native frame.
            Transform t = part.transform;
            t.localPosition = Vector3.zero;
            t.localRotation = Quaternion.identity;
            t.localScale = Vector3.one;
            Bounds bounds = ValdeTra.Models.Kitbash.LocalBounds(part);
            Vector3 native = bounds.size;
            // Rank lists axis indices from smallest to largest, so the same rank in srcRank and
            // dstRank pairs the smallest native axis with the smallest target axis, and so on.
            int[] srcRank = (keepAxes ? new int[3]
            {
            0,
            1,
            2
            } : ValdeTra.Models.Kitbash.Rank(native));
            int[] dstRank = (keepAxes ? new int[3]
            {
            0,
            1,
            2
            } : ValdeTra.Models.Kitbash.Rank(size));
            Vector3[] newAxis = new Vector3[3];
            for (int rank = 0; rank < 3; rank++)
            {
                // Example: native (2, 0.5, 1) gives srcRank [1, 2, 0], and size (0.2, 3, 1) gives
                // dstRank [0, 2, 1]. So part y maps to right, part z to forward and part x to up.
                newAxis[srcRank[rank]] = ValdeTra.Models.Kitbash.Axis(dstRank[rank]);
            }
            // An axis permutation can be a mirror image, which no rotation can produce. In the
            // example, up × right · forward is -1, so part y is flipped to left. Negating an axis
            // leaves its extent unchanged.
            if (Vector3.Dot(Vector3.Cross(newAxis[0], newAxis[1]), newAxis[2]) < 0f)
            {
                newAxis[srcRank[0]] = -newAxis[srcRank[0]];
            }
            // The rotation that sends the part's z onto newAxis[2] and its y onto newAxis[1]; its
            // x then follows from handedness.
            Quaternion fit = Quaternion.LookRotation(newAxis[2], newAxis[1]);
            Vector3 scale = Vector3.one;
            for (int k = 0; k < 3; k++)
            {
                int axis = srcRank[k];
                float target = size[dstRank[k]];
                // Each scale is the target size divided by the native size: in the example, part x
                // is 2 long and becomes the height of 3, so its scale is 1.5. A flat axis (0.0001
                // or less) keeps a scale of 1 rather than dividing by zero.
                scale[axis] = ((native[axis] > 0.0001f) ? (target / native[axis]) : 1f);
            }
            t.localRotation = Quaternion.Euler(0f, yaw, 0f) * fit;
            t.localScale = scale;
            // Shifts the part so the centre of its scaled, rotated bounds lands exactly on center,
            // with yaw already applied.
            t.localPosition = center - t.localRotation * Vector3.Scale(scale, bounds.center);
            ValdeTra.Models.Kitbash.Report.AppendLine(string.Format("  {0}: size {1:0.00}×{2:0.00}×{3:0.00} → {4:0.00}×{5:0.00}×{6:0.00}, centre {7}", part.name, native.x, native.y, native.z, size.x, size.y, size.z, center));
        }

        // Stands a part on the given foot point, scaled evenly to the given height;
        // `spin` turns it about the vertical.
        internal static void Upright(GameObject part, Vector3 foot, float height, float spin = 0f)
        {
            if (part == null)
            {
                return;
            }
            Transform t = part.transform;
            t.localPosition = Vector3.zero;
            t.localRotation = Quaternion.identity;
            t.localScale = Vector3.one;
            Bounds now = ValdeTra.Models.Kitbash.LocalBounds(part);
            // Even scale from the height alone: a mesh 2 tall asked to be 3 tall gets 1.5 on all
            // axes.
            float scale = ((now.size.y > 0.0001f) ? (height / now.size.y) : 1f);
            t.localRotation = Quaternion.Euler(0f, spin, 0f);
            t.localScale = Vector3.one * scale;
            Vector3 rotatedCenter = t.localRotation * (now.center * scale);
            // x and z put the rotated centre over the foot. y puts the bottom of the bounds on
            // foot.y; spin only turns about the vertical, so min.y is the same after turning.
            t.localPosition = new Vector3(foot.x - rotatedCenter.x, foot.y - now.min.y * scale, foot.z - rotatedCenter.z);
            ValdeTra.Models.Kitbash.Report.AppendLine(string.Format("  {0}: height {1:0.00} → {2:0.00}, foot {3}", part.name, now.size.y, height, foot));
        }

        private static int[] Rank(Vector3 v)
        {
            // Ties are broken by index, so (1, 1, 0.5) gives [2, 0, 1] and equal sizes keep a
            // fixed order.
            return (from i in new int[3]
                    {
            0,
            1,
            2
                    }
                    orderby v[i], i
                    select i).ToArray();
        }

        private static Vector3 Axis(int i)
        {
            // Index 0 is right, 1 is up, and any other value is forward.
            if (i != 1)
            {
                if (i == 0)
                {
                    return Vector3.right;
                }
                return Vector3.forward;
            }
            return Vector3.up;
        }

        // A single renderer's mesh and materials out of a prefab: the part the score
        // rates highest. Every part of a prefab is listed in the report the first time
        // that prefab is used.
        internal static GameObject CopyRenderer(string prefabName, Transform parent, string name, Func<MeshRenderer, MeshFilter, float> score)
        {
            GameObject source = PrefabManager.Instance.GetPrefab(prefabName);
            if (source == null)
            {
                Report.AppendLine("  " + name + ": no prefab " + prefabName);
                return null;
            }
            // Each MeshRenderer in the prefab, inactive ones included, is paired with a MeshFilter
            // on the same object. Renderers without a filter or mesh are dropped, and skinned
            // renderers are not MeshRenderers, so they never appear.
            List<(MeshRenderer, MeshFilter)> parts = (from r in source.GetComponentsInChildren<MeshRenderer>(true)
                                                            select (r, r.GetComponent<MeshFilter>()) into x
                                                            where x.Item2 != null && x.Item2.sharedMesh != null
                                                            select x).ToList();
            if (!Dumped.Contains(prefabName))
            {
                Dumped.Add(prefabName);
                Report.AppendLine("  parts of " + prefabName + ":");
                foreach (var (renderer, filter) in parts)
                {
                    Vector3 size = filter.sharedMesh.bounds.size;
                    // The bool conversion of a Unity object skips null or missing material slots.
                    Report.AppendLine(string.Format("    {0}: mesh {1} {2:0.00}×{3:0.00}×{4:0.00}, ", renderer.name, filter.sharedMesh.name, size.x, size.y, size.z) + "materials " + string.Join(",", from m in renderer.sharedMaterials
                                                                                                                                                            where (bool)m
                                                                                                                                                            select m.name));
                }
            }
            // A score of zero or less rules a part out; the highest score wins, and ties go to the
            // first part listed because the ordering is stable. With no part left, FirstOrDefault
            // gives a default tuple whose renderer is null.
            var (best, mesh, _) = (from x in parts
                                   select (x.Item1, x.Item2, score(x.Item1, x.Item2)) into x
                                   where x.Item3 > 0f
                                   orderby x.Item3 descending
                                   select x)
                            .FirstOrDefault();
            if (best == null)
            {
                Report.AppendLine("  " + name + ": no suitable part in " + prefabName);
                return null;
            }
            // The new object holds only a filter and a renderer and shares the source's mesh and
            // materials, so no behaviour or collider comes with it; Fit or Upright places it.
            GameObject copy = new GameObject(name);
            copy.transform.SetParent(parent, false);
            copy.layer = best.gameObject.layer;
            copy.AddComponent<MeshFilter>().sharedMesh = mesh.sharedMesh;
            copy.AddComponent<MeshRenderer>().sharedMaterials = best.sharedMaterials;
            Report.AppendLine("  " + name + ": from " + prefabName + "/" + best.name + ", mesh " + mesh.sharedMesh.name + ", materials " + string.Join(",", from m in best.sharedMaterials
                                                                                                                                                  where (bool)m
                                                                                                                                                  select m.name));
            return copy;
        }
    }
}

using System.Linq;
using UnityEngine;

namespace ValdeTra.Models
{
    /// <summary>
    /// Building the storage table's model: the authored model if available, otherwise a
    /// kitbash from vanilla prefabs: a table, two stacked chests, coins and iron, a lantern
    /// and a parchment ledger on the table.
    /// </summary>
    internal static class StorageModel
    {
        // Table size and the height of its top
        private const float TableWidth = 2f;
        /// <summary>
        /// TableHeight and Top are both 0.85, so the top sits flush with the fitted table and the
        /// items rest on it.
        /// </summary>
        private const float TableHeight = 0.85f;
        private const float TableDepth = 1f;
        private const float Top = 0.85f;
        /// <summary>
        /// The chests sit left of the table; the bottom one spans x from -2.0 to -1.1.
        /// </summary>
        private const float ChestX = -1.55f;

        // Warm light and a small flame for the lantern on the table
        private static readonly Color LanternColor = new Color(1f, 0.72f, 0.42f);
        private const float LanternRange = 7f;
        private const float LanternIntensity = 1.6f;
        private const float LanternFlameScale = 0.12f;

        internal static GameObject Build(GameObject prefab)
        {
            // --- The authored model first, the kitbash is the fallback ---
            if (ModelLibrary.TryApply(prefab, "storage_table", out Transform modelRoot))
            {
                // The flame and the light share the "Light" anchor of the authored model.
                Transform flameAt = ModelLibrary.Anchor("storage_table", "Light");
                ModelLibrary.AddFlame(modelRoot, "LanternFlame", new[] { "piece_groundtorch_wood" },
                    flameAt, LanternFlameScale);
                ModelLibrary.AddLight(modelRoot, "Lantern", flameAt, LanternColor, LanternRange, LanternIntensity);
                return modelRoot.gameObject;
            }

            Kitbash.Report.Clear();
            Kitbash.Report.AppendLine("Building the storage table model:");

            int layer = prefab.layer;
            // The children are copied to a list before they are destroyed, because destroying
            // while walking the transform's own children would skip some.
            foreach (Transform old in prefab.transform.Cast<Transform>().ToList())
            {
                // DestroyImmediate with allowDestroyingAssets is used because the prefab may be an
                // asset, not a scene object.
                Object.DestroyImmediate(old.gameObject, true);
            }

            foreach (Collider c in prefab.GetComponents<Collider>())
            {
                Object.DestroyImmediate(c, true);
            }

            GameObject root = new GameObject("new");
            root.transform.SetParent(prefab.transform, false);
            root.layer = layer;

            // --- Table ---
            GameObject table = Kitbash.CopyVisual("piece_table", root.transform, "Table");
            Kitbash.Fit(table, new Vector3(0f, TableHeight / 2f, 0f),
                new Vector3(TableWidth, TableHeight, TableDepth));

            GameObject chest1 = Kitbash.CopyVisual("piece_chest_wood", root.transform, "ChestBottom");
            Kitbash.Fit(chest1, new Vector3(ChestX, 0.33f, 0f),
                new Vector3(0.9f, 0.66f, 0.62f));

            GameObject chest2 = Kitbash.CopyVisual("piece_chest_wood", root.transform, "ChestTop");
            // The top chest rests on the bottom one: its centre is 0.66 + 0.27 = 0.93, so its base
            // is at 0.66.
            Kitbash.Fit(chest2, new Vector3(ChestX + 0.04f, 0.66f + (0.54f * 0.5f), 0.02f),
                new Vector3(0.72f, 0.54f, 0.5f), yaw: 12f);

            // --- Coins and iron ---
            Kitbash.Fit(Kitbash.CopyVisual("Coins", root.transform, "Coins"),
                new Vector3(-0.6f, Top + 0.04f, 0.18f), new Vector3(0.2f, 0.08f, 0.2f),
                collide: false);
            Kitbash.Fit(Kitbash.CopyVisual("Iron", root.transform, "IronA"),
                new Vector3(0.72f, Top + 0.04f, -0.2f), new Vector3(0.32f, 0.08f, 0.14f),
                collide: false);
            Kitbash.Fit(Kitbash.CopyVisual("Iron", root.transform, "IronB"),
                new Vector3(0.74f, Top + 0.11f, -0.18f), new Vector3(0.32f, 0.08f, 0.14f),
                yaw: 14f, collide: false);

            Kitbash.Fit(Kitbash.CopyVisual("Lantern", root.transform, "Lantern"),
                new Vector3(-0.82f, Top + 0.17f, -0.28f), new Vector3(0.17f, 0.34f, 0.17f),
                collide: false);

            // --- The parchment ledger on the table ---
            BuildLedger(root.transform, table);

            // The copied visuals may bring their own layers; all of them get the prefab's layer so
            // the piece behaves as one.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = layer;
            }

            // --- One box collider over the chests and the table ---
            GameObject colliders = new GameObject("collider");
            colliders.transform.SetParent(prefab.transform, false);
            colliders.layer = layer;
            BoxCollider box = colliders.AddComponent<BoxCollider>();
            // On x the box runs from the chest's left face at -2.0 to x=1.0, which is half the 2 m
            // width. Its centre is -0.5 and its size 3.0.
            const float faceMinusX = ChestX - (0.9f * 0.5f);
            const float facePlusX = TableDepth;
            box.center = new Vector3((faceMinusX + facePlusX) / 2f, 0.62f, 0f);
            // The height 1.24 matches the top of the stacked chests (0.66 + 0.54 = 1.2), plus a
            // little.
            box.size = new Vector3(facePlusX - faceMinusX, 1.24f, TableDepth + 0.1f);

            WearNTear wnt = prefab.GetComponent<WearNTear>();
            if (wnt != null)
            {
                // Every wear state points to the same root, so damage never swaps the model. With
                // no fragments, breaking leaves no debris from the removed children.
                wnt.m_new = root;
                wnt.m_worn = root;
                wnt.m_broken = root;
                wnt.m_wet = null;
                wnt.m_fragmentRoots = new GameObject[0];
            }

            Plugin.Log.LogInfo(Kitbash.Report.ToString());
            return root;
        }

        /// <summary>
        /// A leather pad on the table top with two ledger pages laid on it side by side,
        /// set slightly above the pad and tilted a little apart.
        /// </summary>
        private static void BuildLedger(Transform root, GameObject table)
        {
            // The table's material is passed only as the shader fallback for the parchment.
            Material shaderSource = table != null ? table.GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial : null;
            // The pad is raised 12 mm above the top so it doesn't z-fight with it.
            Vector3 at = new Vector3(0.12f, Top + 0.012f, 0.05f);

            // the leather pad first, larger than the pages
            GameObject pad = Parchment.Create(root, "LedgerCover", shaderSource, 0, Parchment.Style.Leather);
            pad.transform.localPosition = at;
            // Turned 90° on x so the quad lies flat, and 8° on y to sit a little askew.
            pad.transform.localRotation = Quaternion.Euler(90f, 8f, 0f);
            pad.transform.localScale = new Vector3(0.66f, 0.46f, 1f);

            // two ledger pages side by side, tilted slightly apart
            for (int side = -1; side <= 1; side += 2)
            {
                GameObject page = Parchment.Create(root, side < 0 ? "LedgerLeft" : "LedgerRight", shaderSource, side < 0 ? 0 : 1, Parchment.Style.Ledger);
                Transform t = page.transform;
                // The turn is applied right to left: lay flat, tilt by ±6° about the page's own
                // axis, then yaw 8° to match the pad.
                t.localRotation = Quaternion.Euler(0f, 8f, 0f) * Quaternion.AngleAxis(-side * 6f, Vector3.forward) * Quaternion.Euler(90f, 0f, 0f);
                t.localScale = new Vector3(0.3f, 0.42f, 1f);
                // The offset is turned with the same 8° yaw, so the pages sit ±0.155 m along the
                // pad. Another 12 mm up keeps them above it.
                t.localPosition = at + (Quaternion.Euler(0f, 8f, 0f) * new Vector3(side * 0.155f, 0.012f, 0f));
            }
        }
    }
}

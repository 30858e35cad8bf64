using System.Linq;
using UnityEngine;

namespace ValdeTra.Models
{
    /// <summary>
    /// The contract board. A bundled model is used when there is one; otherwise it is built
    /// from vanilla pieces: two posts, a panel between them under a beam and a two-sided roof,
    /// parchment sheets on both faces of the panel, and a lit wall torch. All wear states of
    /// the piece show this one model.
    /// </summary>
    internal static class BoardModel
    {
        /// <summary>The model's measures; the collider follows them.</summary>
        private const float PostX = 1.15f;
        /// <summary>
        /// Also sets the collider's width and height and the beam's length.
        /// </summary>
        private const float PostHeight = 2.7f;
        private const float PanelY = 1.55f;
        private const float PanelWidth = 2.1f;
        private const float PanelHeight = 1.25f;
        private const float PanelDepth = 0.12f;
        private const float RoofY = 2.74f;
        private const float TorchFlameScale = 0.8f;

        internal static GameObject Build(GameObject prefab)
        {
            if (ModelLibrary.TryApply(prefab, "contract_board", out Transform bundled))
            {
                // The torch's flame, at the bundle's own fire point:
                ModelLibrary.AddFlame(bundled, "Torch", TorchFlame, ModelLibrary.Anchor("contract_board", "Fire"), TorchFlameScale);
                // On this path the collider and wear-state setup below are skipped.
                return bundled.gameObject;
            }
            // Report is shared, and cleared so the log below holds only this build.
            Kitbash.Report.Clear();
            Kitbash.Report.AppendLine("Building the contract board model:");
            // The layer is read before the prefab's children are destroyed.
            int layer = prefab.layer;
            // ToList copies the children first, since destroying them changes the list being
            // enumerated.
            foreach (Transform child in prefab.transform.Cast<Transform>().ToList()) { Object.DestroyImmediate(child.gameObject); }
            // The prefab's own colliders go; the single box below replaces them.
            foreach (Collider collider in prefab.GetComponents<Collider>()) { Object.DestroyImmediate(collider); }

            GameObject model = new GameObject("new");
            model.transform.SetParent(prefab.transform, false);
            model.layer = layer;

            for (int side = -1; side <= 1; side += 2)
            {
                Transform post = Kitbash.CopyVisual("wood_pole_log", model.transform, side < 0 ? "PostLeft" : "PostRight");
                Kitbash.Fit(post, new Vector3(side * PostX, PostHeight / 2f, 0f), new Vector3(0.24f, PostHeight, 0.24f));
            }
            Transform panel = Kitbash.CopyVisual("wood_wall_half", model.transform, "Panel");
            Kitbash.Fit(panel, new Vector3(0f, PanelY, 0f), new Vector3(PanelWidth, PanelHeight, PanelDepth));
            Transform beam = Kitbash.CopyVisual("wood_beam", model.transform, "Beam");
            Kitbash.Fit(beam, new Vector3(0f, PostHeight - 0.12f, 0f), new Vector3(PostHeight, 0.18f, 0.2f));

            // A roof over the structure, two slanted planes meeting at a ridge over the beam:
            for (int side = -1; side <= 1; side += 2)
            {
                Transform roof = Kitbash.CopyVisual("wood_floor_1x1", model.transform, side < 0 ? "RoofBack" : "RoofFront");
                Kitbash.Fit(roof, new Vector3(0f, RoofY, side * 0.2f), new Vector3(2.9f, 0.05f, 0.48f));
                // Tilts each plane 28 degrees about its own center, front and back in opposite
                // directions, so they meet as a ridge.
                if (roof != null) { roof.transform.RotateAround(model.transform.TransformPoint(new Vector3(0f, RoofY, side * 0.2f)), model.transform.right, side * 28f); }
            }

            Material woodMat = panel.GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial;
            if (woodMat != null)
            {
                // The notice sheets, in the panel's material, on both faces of the panel:
                for (int face = 0; face < 2; face++)
                {
                    // The sheets sit 0.24 from the panel's center on each side: PanelDepth 0.12
                    // plus 0.12.
                    float facing = face == 0 ? PanelDepth + 0.12f : -(PanelDepth + 0.12f);
                    for (int index = 0; index < Sheets.Length; index++)
                    {
                        (float x, float y, float width, float height, float tilt) sheet = Sheets[index];
                        GameObject notice = Parchment.Create(model.transform, $"Sheet{face}{index}", woodMat,
                            seed: index + face, style: Parchment.Style.Notice);
                        Transform sheetT = notice.transform;
                        // Face 0 is turned 180 degrees and face 1 has x negated, so each face
                        // shows the same layout seen from its own side.
                        sheetT.localRotation = Quaternion.Euler(0f, face == 0 ? 180f : 0f, sheet.tilt);
                        sheetT.localScale = new Vector3(sheet.width, sheet.height, 1f);
                        sheetT.localPosition = new Vector3(face == 0 ? sheet.x : -sheet.x, sheet.y, facing);
                    }
                }
            }
            else { Kitbash.Report.AppendLine("  sheets: panel material not found"); }

            // The torch, lit: the vanilla wall torch shrunk onto the right post.
            const float torchScale = 0.27f;
            Transform torch = Kitbash.CopyLit("piece_walltorch", model.transform, "Torch");
            // The torch is 0.27 by 0.567 by 0.186 at 2.05 up on the right post, half its size in
            // front of the panel.
            Kitbash.Fit(torch, new Vector3(PostX, 2.05f, PanelDepth + torchScale / 2f), new Vector3(torchScale, torchScale * 2.1f, torchScale * 0.69f), -90f);

            // Every copied part on the prefab's layer.
            foreach (Transform part in model.GetComponentsInChildren<Transform>(true))
            {
                // Copied parts keep their source layers otherwise.
                part.gameObject.layer = layer;
            }

            GameObject collider = new GameObject("collider");
            collider.transform.SetParent(prefab.transform, false);
            collider.layer = layer;
            BoxCollider box = collider.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, PostHeight / 2f, 0f);
            // 2.7 wide and 3.5 tall around a center of 1.35, so it spans -0.4 to 3.1; its depth is
            // 0.12 + 0.27 = 0.39.
            box.size = new Vector3(PostHeight, PostHeight + 0.8f, PanelDepth + torchScale);

            WearNTear wear = prefab.GetComponent<WearNTear>();
            if (wear != null)
            {
                // Every wear state shows the one model, and there is no wet state or fragments.
                wear.m_new = model; wear.m_worn = model; wear.m_broken = model; wear.m_wet = null;
                wear.m_fragmentRoots = new GameObject[0];
            }
            Plugin.Log.LogInfo(Kitbash.Report.ToString());
            return model;
        }

        /// <summary>The parchment sheets on the panel: x, y, width, height and tilt, used on
        /// both faces.</summary>
        private static readonly (float, float, float, float, float)[] Sheets =
        {
            (-0.62f, 1.78f, 0.42f, 0.52f, -4f), (-0.05f, 1.70f, 0.40f, 0.56f, 3f),
            (0.55f, 1.80f, 0.44f, 0.48f, -2f), (-0.35f, 1.20f, 0.46f, 0.40f, 5f), (0.30f, 1.18f, 0.40f, 0.42f, -6f)
        };

        private static readonly string[] TorchFlame = { "piece_groundtorch_wood" };
    }
}

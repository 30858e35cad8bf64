/*
 * Gives the contract-board prefab its look and returns the object that holds it. When the authored
 * "contract_board" model applies, only a torch flame is added. Otherwise the prefab loses its
 * children and colliders, and a new child is filled with posts, a panel, a beam, a two-plank roof,
 * notices on both faces and a wall torch. Each step is noted in Kitbash.Report, which is logged at
 * the end. The prefab's layer is read first and reapplied to everything built, and one box
 * collider replaces the removed ones.
 */
using System.Linq;
using UnityEngine;

namespace ValdeTra.Models
{
    /// <summary>The contract board as an open timber frame, the notices it pins and a torch to read by.</summary>
    internal static class BoardModel
    {
        /// <summary>
        /// Posts stand at x ±1.15, and the torch hangs on the +x post.
        /// </summary>
        private const float PostX = 1.15f;
        /// <summary>
        /// Besides the posts, this sets the beam's 2.7 length and the collider's width and height.
        /// </summary>
        private const float PostHeight = 2.7f;
        private const float PanelY = 1.55f;
        private const float PanelWidth = 2.1f;
        private const float PanelHeight = 1.25f;
        private const float PanelDepth = 0.12f;
        /// <summary>
        /// The beam is centred 0.16 below this height, and both roof planks pivot about it.
        /// </summary>
        private const float RoofY = 2.74f;
        /// <summary>
        /// Each entry gives one notice's local x, y, width, height and z tilt in degrees. The back
        /// face mirrors x.
        /// </summary>
        private static readonly (float X, float Y, float Width, float Height, float Tilt)[] Sheets =
        {
            (-0.62f, 1.78f, 0.42f, 0.52f, -4f),
            (-0.05f, 1.70f, 0.40f, 0.56f, 3f),
            (0.55f, 1.80f, 0.44f, 0.48f, -2f),
            (-0.35f, 1.2f, 0.46f, 0.4f, 5f),
            (0.3f, 1.18f, 0.4f, 0.42f, -6f),
        };

        private const float TorchFlameScale = 0.8f;

        private static readonly string[] TorchFlame = {"piece_groundtorch_wood"};
        internal static GameObject Build(GameObject prefab)
        {
            if (ModelLibrary.TryApply(prefab, "contract_board", out Transform authored))
            {
                ModelLibrary.AddFlame(authored, "Torch", TorchFlame, ModelLibrary.Anchor("contract_board", "Fire"), TorchFlameScale);
                return authored.gameObject;
            }
            // Clearing first makes the logged report hold only this build.
            Kitbash.Report.Clear();
            Kitbash.Report.AppendLine("Building the contract board model:");
            // The layer is read before anything is destroyed, so every new object can be given the
            // same one.
            int layer = prefab.layer;
            // DestroyImmediate removes children at once. The children are therefore copied into a
            // list instead of being enumerated while the transform changes.
            foreach (Transform child in prefab.transform.Cast<Transform>().ToList())
            {
                Object.DestroyImmediate(child.gameObject, true);
            }
            // The clone's own colliders go; a single box collider is added below.
            foreach (Collider leftover in prefab.GetComponents<Collider>())
            {
                Object.DestroyImmediate(leftover, true);
            }

            GameObject model = new GameObject("new");
            model.transform.SetParent(prefab.transform, false);
            model.layer = layer;

            // A free-standing frame of timber with the notices pinned to it — no walls to hide it.
            for (int side = -1; side <= 1; side += 2)
            {
                Kitbash.Fit(Kitbash.CopyVisual("wood_pole_log", model.transform, side < 0 ? "PostLeft" : "PostRight"), new Vector3(side * PostX, PostHeight / 2f, 0f), new Vector3(0.24f, PostHeight, 0.24f), 0f);
            }
            Kitbash.Fit(Kitbash.CopyVisual("wood_wall_half", model.transform, "Panel"), new Vector3(0f, PanelY, 0f), new Vector3(PanelWidth, PanelHeight, PanelDepth));
            Kitbash.Fit(Kitbash.CopyVisual("wood_beam", model.transform, "Beam"), new Vector3(0f, RoofY - 0.16f, 0f), new Vector3(PostHeight, 0.18f, 0.2f));
            // The roof is two planks that meet in a ridge.
            for (int side = -1; side <= 1; side += 2)
            {
                var roof = Kitbash.CopyVisual("wood_floor_1x1", model.transform, side < 0 ? "RoofBack" : "RoofFront");
                Kitbash.Fit(roof, new Vector3(0f, RoofY, side * 0.2f), new Vector3(2.9f, 0.05f, 0.48f));
                // Each plank turns ±28 degrees about the model's right axis through its own
                // centre, tipping the back and front planks opposite ways into a ridge. A missing
                // piece skips the turn.
                if (roof != null)
                {
                    roof.transform.RotateAround(model.transform.TransformPoint(new Vector3(0f, RoofY, side * 0.2f)), model.transform.right, side * 28f);
                }
            }

            // Parchment sheets on both faces of the panel, offset and turned a little so each sheet reads on its own.
            var panelMaterial = model.transform.Find("Panel")?.GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial;
            // Without the panel's material no notices are made, and the report records why.
            if (panelMaterial != null)
            {
                for (int face = 0; face < 2; face++)
                {
                    // Half the 0.12 panel depth plus 0.04 gives ±0.1, so each face's notices sit
                    // just off the panel surface.
                    float depth = (face == 0 ? 1f : -1f) * (PanelDepth / 2f + 0.04f);
                    for (int i = 0; i < Sheets.Length; i++)
                    {
                        var (x, y, width, height, tilt) = Sheets[i];
                        var sheet = Parchment.Create(model.transform, "Sheet" + face + i, panelMaterial, i + face, Parchment.Style.Notice);
                        // The front face turns 180 degrees about y and keeps x, while the back
                        // face keeps its rotation and negates x. A viewer on either side therefore
                        // sees the same arrangement.
                        sheet.transform.localRotation = Quaternion.Euler(0f, face == 0 ? 180f : 0f, tilt);
                        sheet.transform.localScale = new Vector3(width, height, 1f);
                        sheet.transform.localPosition = new Vector3(face == 0 ? x : -x, y, depth);
                    }
                }
            }
            else
            {
                Kitbash.Report.AppendLine("  sheets: panel material not found");
            }
            const float TorchDepth = 0.27f;
            // The torch sits on the +x post, 0.5 above the panel centre, with z = 0.12 + 0.135 =
            // 0.255 in front of the panel.
            Kitbash.Fit(Kitbash.CopyLit("piece_walltorch", model.transform, "Torch"), new Vector3(PostX, PanelY + 0.5f, PanelDepth + TorchDepth / 2f), new Vector3(0.27f, 0.57f, 0.186f), -90f);

            // This runs after every copy so each piece ends on the prefab's layer, whatever layer
            // it arrived with.
            foreach (Transform descendant in model.GetComponentsInChildren<Transform>(true))
            {
                descendant.gameObject.layer = layer;
            }
            var box = new GameObject("collider");
            box.transform.SetParent(prefab.transform, false);
            box.layer = layer;
            var collider = box.AddComponent<BoxCollider>();
            // A centre of 1.35 + 0.15 = 1.5 and a height of 3.0 make the box span y 0 to 3.0, 2.7
            // wide and 0.45 deep.
            collider.center = new Vector3(0f, PostHeight / 2f + 0.15f, 0f);
            collider.size = new Vector3(PostHeight, PostHeight + 0.3f, 0.45f);

            var wearNTear = prefab.GetComponent<WearNTear>();
            if (wearNTear != null)
            {
                // All three wear states point at the one model, so damage shows no change in look.
                // There is no wet model and no fragment roots.
                wearNTear.m_new = model;
                wearNTear.m_worn = model;
                wearNTear.m_broken = model;
                wearNTear.m_wet = null;
                wearNTear.m_fragmentRoots = new GameObject[0];
            }
            Plugin.Log.LogInfo(Kitbash.Report.ToString());
            // Both branches return the object holding the visuals: the authored transform's object
            // or the new root.
            return model;
        }
    }
}

using UnityEngine;

namespace ValdeTra.Models
{
    /// <summary>The extension furniture, each from its authored model where there is one, else assembled from game pieces.</summary>
    internal static class ExtensionModels
    {
        internal static void BuildScales(GameObject prefab)
        {
            // An authored scales model is used as it is, with nothing added.
            if (ModelLibrary.TryApply(prefab, "storage_scales", out _))
            {
                return;
            }
            GameObject model = Kitbash.PrepareRoot(prefab, "Counting scales");
            Transform parent = model.transform;
            Kitbash.Fit(Kitbash.CopyVisual("wood_floor_1x1", parent, "Base"), new Vector3(0f, 0.04f, 0f), new Vector3(0.5f, 0.08f, 0.5f), 0f);
            Kitbash.Fit(Kitbash.CopyVisual("wood_pole_log", parent, "Post"), new Vector3(0f, 0.58f, 0f), new Vector3(0.09f, 1f, 0.09f), 0f);
            Kitbash.Fit(Kitbash.CopyVisual("wood_beam", parent, "Beam"), new Vector3(0f, 1.06f, 0f), new Vector3(0.8f, 0.05f, 0.05f), 0f);
            // Two pans hung on cords either side of the beam.
            for (int side = -1; side <= 1; side += 2)
            {
                float x = side * 0.36f;
                // Each cord is centred 0.11 above 0.83 and 0.22 long, spanning 0.83 to 1.05, from
                // the pan up to the beam's underside at 1.035.
                Kitbash.Fit(Kitbash.CopyVisual("wood_pole", parent, side < 0 ? "CordL" : "CordR"), new Vector3(x, 0.83f + 0.11f, 0f), new Vector3(0.012f, 0.22f, 0.012f), 0f);
                Kitbash.Fit(Kitbash.CopyVisual("ShieldWood", parent, side < 0 ? "PanL" : "PanR"), new Vector3(x, 0.82f, 0f), new Vector3(0.28f, 0.03f, 0.28f), 0f);
            }
            // What it was set up to count.
            Kitbash.Fit(Kitbash.CopyVisual("Coins", parent, "PanCoins"), new Vector3(-0.36f, 0.86f, 0f), new Vector3(0.14f, 0.05f, 0.14f), 0f);
            // The coins and bar sit a few centimetres above the 0.82 pans so they rest on them
            // rather than sink in.
            Kitbash.Fit(Kitbash.CopyVisual("Bronze", parent, "PanBar"), new Vector3(0.36f, 0.87f, 0f), new Vector3(0.2f, 0.05f, 0.09f), 0f);
            // The box spans 0 to 1.2 in height and 0.9 wide, covering the beam's 0.8 width.
            Kitbash.Finish(prefab, model, new Vector3(0f, 0.6f, 0f), new Vector3(0.9f, 1.2f, 0.55f));
        }
        internal static void BuildVault(GameObject prefab)
        {
            if (ModelLibrary.TryApply(prefab, "storage_vault", out _))
            {
                return;
            }
            GameObject model = Kitbash.PrepareRoot(prefab, "Strongbox");
            Transform parent = model.transform;
            // The chest is 0.76 tall with its base at 0, so the lid is at 0.76 and the bars and
            // coins at 0.80 sit on it.
            Kitbash.Fit(Kitbash.CopyVisual("piece_chest", parent, "Chest"), new Vector3(0f, 0.38f, 0f), new Vector3(1.05f, 0.76f, 0.68f), 0f, true);
            // Two iron bars and a pile of coins on the lid.
            Kitbash.Fit(Kitbash.CopyVisual("Iron", parent, "BarA"), new Vector3(-0.22f, 0.80f, 0.04f), new Vector3(0.32f, 0.08f, 0.14f), 0f);
            // The second bar lies on the first, 0.07 higher, turned 18 degrees so the stack reads
            // as two bars.
            Kitbash.Fit(Kitbash.CopyVisual("Iron", parent, "BarB"), new Vector3(-0.20f, 0.87f, 0.02f), new Vector3(0.32f, 0.08f, 0.14f), 18f);
            Kitbash.Fit(Kitbash.CopyVisual("Coins", parent, "Coins"), new Vector3(0.25f, 0.80f, -0.05f), new Vector3(0.2f, 0.08f, 0.2f), 0f);
            // The box reaches 0.9, a little above the top bar, and slightly wider than the chest.
            Kitbash.Finish(prefab, model, new Vector3(0f, 0.45f, 0f), new Vector3(1.1f, 0.9f, 0.72f));
        }

        /// <summary>
        /// The stack of maps: two posts and three rough-cut shelves with a little of everything in them, and the
        /// top map rolled out and tacked up behind the stack instead of sitting flat in it.
        /// </summary>
        internal static void BuildShelf(GameObject prefab)
        {
            if (ModelLibrary.TryApply(prefab, "storage_shelf", out _))
            {
                return;
            }
            GameObject model = Kitbash.PrepareRoot(prefab, "Map shelf");
            Transform parent = model.transform;
            for (int side = -1; side <= 1; side += 2)
            {
                Kitbash.Fit(Kitbash.CopyVisual("wood_pole_log", parent, side < 0 ? "PostL" : "PostR"), new Vector3(side * 0.72f, 0.9f, 0f), new Vector3(0.11f, 1.8f, 0.11f), 0f);
            }
            // Shelves are 0.6 apart; items go a few centimetres above each shelf height, and the
            // map's position is reckoned from the top shelf.
            float[] shelfHeights = {0.32f, 0.92f, 1.52f};
            for (int i = 0; i < shelfHeights.Length; i++)
            {
                Kitbash.Fit(Kitbash.CopyVisual("wood_floor_1x1", parent, "Shelf" + i), new Vector3(0f, shelfHeights[i], 0f), new Vector3(1.55f, 0.05f, 0.46f), 0f);
            }
            // Bars, coins and gems on the shelves.
            Kitbash.Fit(Kitbash.CopyVisual("Silver", parent, "Silver1"), new Vector3(-0.45f, shelfHeights[0] + 0.06f, 0f), new Vector3(0.3f, 0.07f, 0.13f), 0f);
            // This bar lies on Silver1, 0.07 higher, turned 15 degrees.
            Kitbash.Fit(Kitbash.CopyVisual("Silver", parent, "Silver2"), new Vector3(-0.42f, shelfHeights[0] + 0.13f, 0f), new Vector3(0.3f, 0.07f, 0.13f), 15f);
            Kitbash.Fit(Kitbash.CopyVisual("Bronze", parent, "Bronze1"), new Vector3(0.35f, shelfHeights[0] + 0.06f, 0.04f), new Vector3(0.3f, 0.07f, 0.13f), 0f);
            Kitbash.Fit(Kitbash.CopyVisual("Coins", parent, "Coins"), new Vector3(-0.3f, shelfHeights[1] + 0.06f, 0f), new Vector3(0.22f, 0.09f, 0.22f), 0f);
            Kitbash.Fit(Kitbash.CopyVisual("Amber", parent, "Amber"), new Vector3(0.3f, shelfHeights[1] + 0.06f, 0f), new Vector3(0.12f, 0.1f, 0.12f), 0f);
            Kitbash.Fit(Kitbash.CopyVisual("Ruby", parent, "Ruby"), new Vector3(-0.35f, shelfHeights[2] + 0.06f, 0f), new Vector3(0.1f, 0.1f, 0.1f), 0f);
            Kitbash.Fit(Kitbash.CopyVisual("Silver", parent, "Silver3"), new Vector3(0.3f, shelfHeights[2] + 0.05f, 0f), new Vector3(0.3f, 0.07f, 0.13f), 0f);
            // The latest map, rolled out behind the stack: tacked up at the top, the sheet hanging down.
            var hanging = Parchment.Create(parent, "Map", null, 0, Parchment.Style.Map);
            // The map's centre is 0.33 above the top shelf, at 1.85, and 0.18 behind the shelf
            // centre.
            hanging.transform.localPosition = new Vector3(0f, shelfHeights[2] + 0.24f + 0.09f, -0.18f);
            // Turned 180 degrees to face the front, tipped 8 degrees so it leans as if tacked at
            // the top.
            hanging.transform.localRotation = Quaternion.Euler(-8f, 180f, 0f);
            hanging.transform.localScale = new Vector3(0.9f, 0.6f, 1f);
            // The box spans 0 to 2.0 tall, over the 1.8 posts and the map, and 1.64 wide, over the
            // posts at 0.72 plus their half width.
            Kitbash.Finish(prefab, model, new Vector3(0f, 1.0f, 0f), new Vector3(1.64f, 2f, 0.52f));
        }
    }
}

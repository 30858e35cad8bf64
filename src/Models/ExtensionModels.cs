using UnityEngine;

namespace ValdeTra.Models
{
    /// <summary>
    /// The extension pieces' models. A bundled model is used when there is one; otherwise each
    /// is built from vanilla parts: a counting scale on a post, a strongbox, a map shelf with
    /// bars and gems on it, and the sorting chest with a hopper cauldron over it and three chutes.
    /// </summary>
    internal static class ExtensionModels
    {
        /// <summary>The scales: a base with a post and a beam, two wooden shields hanging from
        /// it as pans, coins in one pan and a bronze bar in the other.</summary>
        internal static void BuildScales(GameObject prefab)
        {
            // A bundled model replaces the whole build.
            if (ModelLibrary.TryApply(prefab, "storage_scales", out _)) { return; }
            GameObject root = Kitbash.PrepareRoot(prefab, "Counting scales");
            Transform r = root.transform;
            // The base's top is at 0.08.
            Kitbash.Fit(Kitbash.CopyVisual("wood_floor_1x1", r, "Base"), new Vector3(0f, 0.04f, 0f), new Vector3(0.5f, 0.08f, 0.5f));
            // The post spans 0.08 to 1.08, and the beam sits at its top at 1.06.
            Kitbash.Fit(Kitbash.CopyVisual("wood_pole_log", r, "Post"), new Vector3(0f, 0.58f, 0f), new Vector3(0.09f, 1f, 0.09f));
            Kitbash.Fit(Kitbash.CopyVisual("wood_beam", r, "Beam"), new Vector3(0f, 1.06f, 0f), new Vector3(0.8f, 0.05f, 0.05f));
            for (int side = -1; side <= 1; side += 2)
            {
                // The cords and pans hang at x ±0.36; the coins below go in the left pan and the
                // bar in the right one.
                float x = side * 0.36f;
                // Each cord spans 0.83 to 1.05, from its pan up to the beam.
                Kitbash.Fit(Kitbash.CopyVisual("wood_pole", r, side < 0 ? "CordL" : "CordR"), new Vector3(x, 0.94f, 0f), new Vector3(0.012f, 0.22f, 0.012f));
                Kitbash.Fit(Kitbash.CopyVisual("ShieldWood", r, side < 0 ? "PanL" : "PanR"), new Vector3(x, 0.82f, 0f), new Vector3(0.28f, 0.03f, 0.28f));
            }
            Kitbash.Fit(Kitbash.CopyVisual("Coins", r, "PanCoins"), new Vector3(-0.36f, 0.86f, 0f), new Vector3(0.14f, 0.05f, 0.14f));
            Kitbash.Fit(Kitbash.CopyVisual("Bronze", r, "PanBar"), new Vector3(0.36f, 0.87f, 0f), new Vector3(0.2f, 0.05f, 0.09f));
            Kitbash.Finish(prefab, root, new Vector3(0f, 0.60f, 0f), new Vector3(0.9f, 1.20f, 0.55f));
        }

        /// <summary>The strongbox: vanilla's chest with two iron bars and coins on its lid.</summary>
        internal static void BuildVault(GameObject prefab)
        {
            // A bundled model replaces the whole build.
            if (ModelLibrary.TryApply(prefab, "storage_vault", out _)) { return; }
            GameObject root = Kitbash.PrepareRoot(prefab, "Strongbox");
            Transform r = root.transform;
            GameObject chest = Kitbash.CopyVisual("piece_chest", r, "Chest");
            Kitbash.Fit(chest, new Vector3(0f, 0.38f, 0f), new Vector3(1.05f, 0.76f, 0.68f), 0f, true);
            Kitbash.Fit(Kitbash.CopyVisual("Iron", r, "BarA"), new Vector3(-0.22f, 0.80f, 0.04f), new Vector3(0.32f, 0.08f, 0.14f));
            // Stacked on BarA and turned 18 degrees.
            Kitbash.Fit(Kitbash.CopyVisual("Iron", r, "BarB"), new Vector3(-0.20f, 0.87f, 0.02f), new Vector3(0.32f, 0.08f, 0.14f), 18f);
            Kitbash.Fit(Kitbash.CopyVisual("Coins", r, "Coins"), new Vector3(0.25f, 0.80f, -0.05f), new Vector3(0.2f, 0.08f, 0.2f));
            Kitbash.Finish(prefab, root, new Vector3(0f, 0.45f, 0f), new Vector3(1.1f, 0.90f, 0.72f));
        }

        /// <summary>The map shelf: a wood frame of two posts and three shelves, with silver
        /// and bronze bars, coins and gems on the shelves and a map above them.</summary>
        internal static void BuildShelf(GameObject prefab)
        {
            // A bundled model replaces the whole build.
            if (ModelLibrary.TryApply(prefab, "storage_shelf", out _)) { return; }
            GameObject root = Kitbash.PrepareRoot(prefab, "Map shelf");
            Transform r = root.transform;
            for (int side = -1; side <= 1; side += 2)
            {
                // The posts are 1.8 tall, centered at 0.9 so they stand on the ground, at x ±0.72.
                Kitbash.Fit(Kitbash.CopyVisual("wood_pole_log", r, side < 0 ? "PostL" : "PostR"), new Vector3(side * 0.72f, 0.90f, 0f), new Vector3(0.11f, 1.8f, 0.11f));
            }
            // The items below are placed from these heights, so moving a shelf moves its items
            // with it.
            float[] heights = { 0.32f, 0.92f, 1.52f };
            for (int index = 0; index < heights.Length; index++)
            {
                float h = heights[index];
                Kitbash.Fit(Kitbash.CopyVisual("wood_floor_1x1", r, "Shelf" + index), new Vector3(0f, h, 0f), new Vector3(1.55f, 0.05f, 0.46f));
            }
            // The bars, coins and gems on the shelves:
            Kitbash.Fit(Kitbash.CopyVisual("Silver", r, "Silver1"), new Vector3(-0.45f, heights[0] + 0.06f, 0f), new Vector3(0.3f, 0.07f, 0.13f));
            // Stacked on Silver1 and turned 15 degrees.
            Kitbash.Fit(Kitbash.CopyVisual("Silver", r, "Silver2"), new Vector3(-0.42f, heights[0] + 0.13f, 0f), new Vector3(0.3f, 0.07f, 0.13f), 15f);
            Kitbash.Fit(Kitbash.CopyVisual("Bronze", r, "Bronze1"), new Vector3(0.35f, heights[0] + 0.06f, 0.04f), new Vector3(0.3f, 0.07f, 0.13f));
            Kitbash.Fit(Kitbash.CopyVisual("Coins", r, "Coins"), new Vector3(-0.3f, heights[1] + 0.06f, 0f), new Vector3(0.22f, 0.09f, 0.22f));
            Kitbash.Fit(Kitbash.CopyVisual("Amber", r, "Amber"), new Vector3(0.3f, heights[1] + 0.06f, 0f), new Vector3(0.12f, 0.10f, 0.12f));
            Kitbash.Fit(Kitbash.CopyVisual("Ruby", r, "Ruby"), new Vector3(-0.35f, heights[2] + 0.06f, 0f), new Vector3(0.10f, 0.10f, 0.10f));
            Kitbash.Fit(Kitbash.CopyVisual("Silver", r, "Silver3"), new Vector3(0.3f, heights[2] + 0.05f, 0f), new Vector3(0.3f, 0.07f, 0.13f));

            // A map pinned above the top shelf:
            GameObject map = Parchment.Create(r, "Map", null, 0, Parchment.Style.Map);
            // 0.33 above the top shelf and 0.18 behind the posts' line, turned to face the other
            // way and tilted 8 degrees.
            map.transform.localPosition = new Vector3(0f, heights[2] + 0.33f, -0.18f);
            map.transform.localRotation = Quaternion.Euler(-8f, 180f, 0f);
            map.transform.localScale = new Vector3(0.9f, 0.6f, 1f);
            Kitbash.Finish(prefab, root, new Vector3(0f, 1.0f, 0f), new Vector3(1.64f, 2f, 0.52f));
        }

        /// <summary>The sorting chest: vanilla's chest with a cauldron on top as its hopper,
        /// three beams as chutes on its sides and back, and two black metal bars.</summary>
        internal static void BuildSorter(GameObject prefab)
        {
            // A bundled model replaces the whole build.
            if (ModelLibrary.TryApply(prefab, "storage_sorter", out _)) { return; }
            GameObject root = Kitbash.PrepareRoot(prefab, "Sorting chest");
            Transform r = root.transform;
            // The chest's lid is at 0.8.
            Kitbash.Fit(Kitbash.CopyVisual("piece_chest", r, "Chest"), new Vector3(0f, 0.4f, 0f), new Vector3(1.5f, 0.8f, 0.9f), 0f, true);
            GameObject hopper = Kitbash.CopyVisual("piece_cauldron", r, "Hopper");
            // Centered at 1.02 and 0.44 tall, the hopper's bottom is at 0.80, on the lid.
            Kitbash.Fit(hopper, new Vector3(0f, 1.02f, 0f), new Vector3(0.8f, 0.44f, 0.8f), 0f, false);
            // The chutes at x ±0.85 stand just past the chest's half width of 0.75.
            Kitbash.Fit(Kitbash.CopyVisual("wood_beam", r, "ChuteL"), new Vector3(-0.85f, 0.5f, 0f), new Vector3(0.3f, 0.08f, 0.16f));
            Kitbash.Fit(Kitbash.CopyVisual("wood_beam", r, "ChuteR"), new Vector3(0.85f, 0.5f, 0f), new Vector3(0.3f, 0.08f, 0.16f));
            // Turned 90 degrees at z -0.55, just past the chest's half depth of 0.45.
            Kitbash.Fit(Kitbash.CopyVisual("wood_beam", r, "ChuteB"), new Vector3(0f, 0.5f, -0.55f), new Vector3(0.16f, 0.08f, 0.3f), 90f);
            // The bars lie on the lid at 0.84, the second turned 20 degrees.
            Kitbash.Fit(Kitbash.CopyVisual("BlackMetal", r, "BarA"), new Vector3(-0.55f, 0.84f, 0.25f), new Vector3(0.3f, 0.08f, 0.13f));
            Kitbash.Fit(Kitbash.CopyVisual("BlackMetal", r, "BarB"), new Vector3(0.55f, 0.84f, 0.25f), new Vector3(0.3f, 0.08f, 0.13f), 20f);
            Kitbash.Finish(prefab, root, new Vector3(0f, 0.6f, 0f), new Vector3(1.6f, 1.2f, 1.0f));
        }
    }
}

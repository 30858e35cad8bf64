/*
 * Gives the altar prefab its look. When ModelLibrary can apply the authored "gods_altar" model,
 * the only additions are two brazier flames at that model's Fire_Left and Fire_Right anchors.
 * Otherwise Kitbash prepares a fresh root, copies game pieces into it, sizes and places them on
 * the two slab heights below, and Finish closes the model with a centre and size.
 */
using UnityEngine;

namespace ValdeTra.Models
{
    /// <summary>
    /// The altar as a low stone dais holding three idols, two braziers and an offering.
    /// </summary>
    internal static class AltarModel
    {
        /// <summary>
        /// Top face of the low slab: its 0.45 height is centred at 0.225, so it runs from 0 to
        /// 0.45. The idols and braziers stand here.
        /// </summary>
        private const float LowTop = 0.45f;
        /// <summary>
        /// Top face of the high slab: centre 0.625 plus half its 0.35 height gives 0.8. The
        /// offerings rest here.
        /// </summary>
        private const float HighTop = 0.8f;
        private const float BrazierFlameScale = 0.8f;
        private static readonly string[] BrazierFlame = {"piece_brazierfloor01"};
        internal static void Build(GameObject prefab)
        {
            // With an authored model, the early return skips the whole kitbashed build.
            if (ModelLibrary.TryApply(prefab, "gods_altar", out Transform authored))
            {
                ModelLibrary.AddFlame(authored, "BrazierA", BrazierFlame, ModelLibrary.Anchor("gods_altar", "Fire_Left"), BrazierFlameScale);
                ModelLibrary.AddFlame(authored, "BrazierB", BrazierFlame, ModelLibrary.Anchor("gods_altar", "Fire_Right"), BrazierFlameScale);
                return;
            }
            GameObject model = Kitbash.PrepareRoot(prefab, "gods' altar");
            Transform parent = model.transform;

            Kitbash.Fit(Kitbash.CopyVisual("stone_floor_2x2", parent, "SlabLow"), new Vector3(0f, 0.225f, 0f), new Vector3(3f, LowTop, 1.8f), 0f, false);
            Kitbash.Fit(Kitbash.CopyVisual("stone_floor_2x2", parent, "SlabHigh"), new Vector3(0f, 0.625f, -0.1f), new Vector3(2f, 0.35f, 1f), 0f, false);
            // The three idols; the middle one stands tallest.
            for (int i = -1; i <= 1; i++)
            {
                float height = i == 0 ? 2.4f : 1.9f;
                // Each idol is centred half its height above the low slab. The middle one (i = 0)
                // is 2.4 tall at x 0, centred at 0.45 + 1.2 = 1.65. The outer two are 1.9 tall at
                // x ±0.85, centred at 1.4.
                Kitbash.Fit(Kitbash.CopyVisual("stone_pillar", parent, "Idol" + (i + 1)), new Vector3(i * 0.85f, LowTop + height / 2f, -0.7f), new Vector3(0.36f, height, 0.36f), 0f, true);
            }
            for (int side = -1; side <= 1; side += 2)
            {
                // Side takes only -1 and 1, giving one brazier at x -1.25 and one at x +1.25, both
                // on the low slab.
                Kitbash.Upright(Kitbash.CopyLit("piece_brazierfloor01", parent, side < 0 ? "BrazierL" : "BrazierR"), new Vector3(side * 1.25f, LowTop, 0.55f), 1.0f);
            }
            // The offering on the altar itself: two trophies, coins and gems.
            Kitbash.Upright(Kitbash.CopyVisual("TrophyDeer", parent, "OfferDeer"), new Vector3(-0.55f, HighTop, -0.05f), 0.35f, 25f);
            Kitbash.Upright(Kitbash.CopyVisual("TrophyBoar", parent, "OfferBoar"), new Vector3(0.55f, HighTop, -0.05f), 0.3f, -20f);
            Kitbash.Fit(Kitbash.CopyVisual("Coins", parent, "OfferCoins"), new Vector3(-0.1f, HighTop + 0.04f, 0.2f), new Vector3(0.22f, 0.08f, 0.22f), 0f, false);
            Kitbash.Fit(Kitbash.CopyVisual("Amber", parent, "OfferAmber"), new Vector3(0.15f, HighTop + 0.05f, 0.18f), new Vector3(0.12f, 0.1f, 0.12f), 0f, false);
            Kitbash.Fit(Kitbash.CopyVisual("Ruby", parent, "OfferRuby"), new Vector3(0.05f, HighTop + 0.05f, 0.32f), new Vector3(0.1f, 0.1f, 0.1f), 0f, false);

            // The 3 by 1.8 footprint passed here matches the low slab's width and depth.
            Kitbash.Finish(prefab, model, new Vector3(0f, 1.1f, -0.1f), new Vector3(3f, 2.2f, 1.8f));
        }
    }
}

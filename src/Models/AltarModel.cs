using UnityEngine;

namespace ValdeTra.Models
{
    /// <summary>
    /// The gods' altar: a low stone slab with a raised one on top of it, behind them three
    /// idols (stone pillars), beside them two braziers, and offerings spread over the slab.
    /// A bundled model is used when there is one; otherwise it is built from vanilla pieces.
    /// </summary>
    internal static class AltarModel
    {
        /// <summary>
        /// Top heights of the two slabs; the idols, braziers and offerings are placed on them.
        /// </summary>
        private const float LowTop = 0.45f;
        private const float HighTop = 0.80f;
        private const float BrazierFlameScale = 0.8f;

        /// <summary>The flame taken from the floor brazier.</summary>
        private static readonly string[] BrazierFlame = { "piece_brazierfloor01" };

        internal static void Build(GameObject prefab)
        {
            // With a bundled model only the two flames are added, and nothing below runs.
            if (ModelLibrary.TryApply(prefab, "gods_altar", out Transform bundled))
            {
                // The braziers' flames, at the bundle's own fire points:
                ModelLibrary.AddFlame(bundled, "BrazierA", BrazierFlame, ModelLibrary.Anchor("gods_altar", "Fire_Left"), BrazierFlameScale);
                ModelLibrary.AddFlame(bundled, "BrazierB", BrazierFlame, ModelLibrary.Anchor("gods_altar", "Fire_Right"), BrazierFlameScale);
                return;
            }
            GameObject altar = Kitbash.PrepareRoot(prefab, "gods' altar");
            Transform root = altar.transform;

            Transform low = Kitbash.CopyVisual("stone_floor_2x2", root, "SlabLow");
            Kitbash.Fit(low, new Vector3(0f, LowTop / 2f, 0f), new Vector3(3f, LowTop, 1.8f), 0f, false);
            Transform high = Kitbash.CopyVisual("stone_floor_2x2", root, "SlabHigh");
            // The high slab sits on the low one: centered at 0.45 + 0.35 / 2 = 0.625 and 0.35
            // tall, so its top is 0.80.
            Kitbash.Fit(high, new Vector3(0f, LowTop + (HighTop - LowTop) / 2f, -0.1f), new Vector3(2f, HighTop - LowTop, 1f), 0f, false);

            for (int side = -1; side <= 1; side++)
            {
                // Side -1, 0 and 1 make Idol0 to Idol2; the middle one is 2.4 tall and the outer
                // ones 1.9.
                float height = side == 0 ? 2.4f : 1.9f;
                Transform idol = Kitbash.CopyVisual("stone_pillar", root, $"Idol{side + 1}");
                // Each idol stands on the low slab: the middle one is centered at 0.45 + 1.2 =
                // 1.65.
                Kitbash.Fit(idol, new Vector3(side * 0.85f, LowTop + height / 2f, -0.7f), new Vector3(0.36f, height, 0.36f), 0f, true);
            }
            // Steps by 2, so only sides -1 and 1.
            for (int side = -1; side <= 1; side += 2)
            {
                Transform brazier = Kitbash.CopyLit("piece_brazierfloor01", root, side < 0 ? "BrazierL" : "BrazierR");
                Kitbash.Upright(brazier, new Vector3(side * 1.25f, LowTop, 0.55f), 1f, 0f);
            }

            // The offering on the high slab: two trophies, coins and two gems.
            Transform deer = Kitbash.CopyVisual("TrophyDeer", root, "OfferDeer");
            Kitbash.Upright(deer, new Vector3(-0.55f, HighTop, -0.05f), 0.35f, 25f);
            Transform boar = Kitbash.CopyVisual("TrophyBoar", root, "OfferBoar");
            Kitbash.Upright(boar, new Vector3(0.55f, HighTop, -0.05f), 0.3f, -20f);
            Transform coins = Kitbash.CopyVisual("Coins", root, "OfferCoins");
            Kitbash.Fit(coins, new Vector3(-0.1f, HighTop + 0.04f, 0.2f), new Vector3(0.22f, 0.08f, 0.22f), 0f, false);
            Transform amber = Kitbash.CopyVisual("Amber", root, "OfferAmber");
            Kitbash.Fit(amber, new Vector3(0.15f, HighTop + 0.05f, 0.18f), new Vector3(0.12f, 0.1f, 0.12f), 0f, false);
            Transform ruby = Kitbash.CopyVisual("Ruby", root, "OfferRuby");
            Kitbash.Fit(ruby, new Vector3(0.05f, HighTop + 0.05f, 0.32f), new Vector3(0.1f, 0.1f, 0.1f), 0f, false);

            // The hitbox covers the platform, not the idols.
            Kitbash.Finish(prefab, altar, new Vector3(0f, 1.1f, -0.1f), new Vector3(3f, 2.2f, 1.8f));
        }
    }
}

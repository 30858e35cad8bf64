/*
 * Builds a ward prefab's visuals for a given tier. It uses the authored "ward" + level model with
 * an anchored flame when ModelLibrary has one. Otherwise it builds a footing, pole, brazier and
 * trophy whose sizes grow with the level.
 */
using UnityEngine;
using ValdeTra.Ward;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace ValdeTra.Models
{
    internal static class WardModel
    {
        private static readonly float[] BowlWidth = { 0.5f, 0.65f, 0.8f, 1f };
        private static readonly string[] GrandFlames = { "piece_groundtorch_blue", "piece_groundtorch_wood" };
        private static readonly Color GrandFire = new Color(0.72f, 0.38f, 1f);

        internal static void Build(GameObject prefab, Ward.Ward.Tier tier)
        {
            // Clamps the level to 1–4 before indexing BowlWidth, so level 0 uses 0.5 and level 7
            // uses 1.
            int i = Mathf.Clamp(tier.Level, 1, BowlWidth.Length) - 1;

            if (ModelLibrary.TryApply(prefab, "ward" + tier.Level, out Transform authored))
            {
                bool grand = tier.Level >= 4;
                // Level 4 and above use the grand flame list and purple tint. The flame scale is
                // the bowl width over the torch flame width (0.25), so 0.5 gives 2 and 1 gives 4.
                ModelLibrary.AddFlame(authored, "Flame", grand ? GrandFlames : tier.Flames,
                    ModelLibrary.Anchor("ward" + tier.Level, "Fire"), BowlWidth[i] / ModelLibrary.TorchFlameWidth,
                    grand ? GrandFire : (Color?)null);
                return;
            }

            GameObject go = Kitbash.PrepareRoot(prefab, tier.NameEn);
            Transform root = go.transform;

            float pole = tier.PoleHeight;
            // The footing is 0.25 high and 1.0 wide at level 1, and 0.4 high and 1.3 wide at level
            // 4.
            float footing = 0.2f + 0.05f * tier.Level;
            float footingWidth = 0.9f + 0.1f * tier.Level;

            Kitbash.Fit(Kitbash.CopyVisual("stone_floor_2x2", root, "Footing"), new Vector3(0f, footing / 2f, 0f),
                new Vector3(footingWidth, footing, footingWidth), 0f, false);
            Kitbash.Fit(Kitbash.CopyVisual("wood_pole_log", root, "Pole"), new Vector3(0f, footing + pole / 2f, 0f),
                new Vector3(0.24f + 0.02f * tier.Level, pole, 0.24f + 0.02f * tier.Level), 0f, false);

            GameObject brazier = null;
            // The first flame prefab that copies is used.
            foreach (string prefabName in tier.Flames)
            {
                brazier = Kitbash.CopyLit(prefabName, root, "Flame");
                if (brazier != null) break;
            }
            // The brazier's base sits 0.9 below the pole top.
            Kitbash.Upright(brazier, new Vector3(0f, footing + pole - 0.9f, 0f), 1.4f, 0f);
            Kitbash.Upright(Kitbash.CopyVisual(tier.Trophy, root, "Trophy"),
                new Vector3(0f, footing + pole * 0.55f, 0.22f), 0.5f + 0.05f * tier.Level, 0f);

            // The finished box reaches 0.5 above the pole top and is 0.7 wide.
            float height = footing + pole + 0.5f;
            Kitbash.Finish(prefab, go, new Vector3(0f, height / 2f, 0f), new Vector3(0.7f, height, 0.7f));
        }
    }
}

/*
 * Builds in-memory textures and one shared mesh for flat parchment props. Create is the entry
 * point. It calls EnsureAssets, which builds the two-sided quad and paints every texture on first
 * use. It then picks a texture by style and variant and wraps it in a fresh material from
 * MaterialFor. Painting is seeded with System.Random and Perlin noise, so a given seed gives the
 * same image. Blank lays down the aged background that the ledger, leather and map start from.
 * Paint draws notice pages on its own copy of that background. Ink comes from DrawLine, and notice
 * pages can also get a wax seal from DrawSeal.
 */
using System;
using UnityEngine;

namespace ValdeTra.Models
{
    /// <summary>
    /// Parchment surfaces painted in code: notice pages, ledger pages, a leather pad and a map.
    /// Each one is a double-sided quad with a generated texture; the mesh and the textures
    /// are created once and shared.
    /// </summary>
    internal static class Parchment
    {
        internal enum Style
        {
            Notice,
            Ledger,
            Leather,
            Map,
        }

        /// <summary>
        /// These are the texture sizes in pixels. Every pixel array is row-major with index y *
        /// Width + x. Unity's GetPixels and SetPixels start at the bottom-left row, so a larger y
        /// is higher on the page.
        /// </summary>
        private const int Width = 96;
        private const int Height = 128;

        /// <summary>
        /// These are cached assets. EnsureAssets builds them and every Create call reuses them, and
        /// none is rebuilt once set.
        /// </summary>
        private static Mesh _quad;
        private static Texture2D[] _textures;
        private static Texture2D[] _ledgers;
        private static Texture2D _leather;
        private static Texture2D _map;

        /// <summary>
        /// Returns a new child object that shows one parchment surface. The mesh and texture are
        /// shared, but each call builds its own material. For Notice and Ledger, variant picks a
        /// texture by remainder: variant 5 picks notice 1 of 4, or ledger 1 of 2. Leather and Map
        /// ignore it. In C# the remainder of a negative variant is negative, so variant must be
        /// zero or more.
        /// </summary>
        internal static GameObject Create(Transform parent, string name, Material shaderSource, int variant, Style style = Style.Notice)
        {
            EnsureAssets();
            GameObject go = new GameObject(name);
            // Passing false for worldPositionStays leaves the object at the parent's origin with
            // an identity local transform, so callers only need to set local values.
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = _quad;

            Texture2D texture =
                style == Style.Map     ? _map :
                style == Style.Leather ? _leather :
                style == Style.Ledger  ? _ledgers[variant % _ledgers.Length] :
                                         _textures[variant % _textures.Length];

            go.AddComponent<MeshRenderer>().sharedMaterial = MaterialFor(texture, shaderSource);
            return go;
        }

        /// <summary>
        /// The shader by name: Standard, else Legacy Shaders/Diffuse, else the shader of the
        /// given material.
        /// </summary>
        private static Material MaterialFor(Texture2D texture, Material fallback)
        {
            Shader shader = Shader.Find("Standard")
                ?? Shader.Find("Legacy Shaders/Diffuse")
                ?? fallback?.shader;
            Material m = new Material(shader) { name = "LC_" + texture.name };
            m.mainTexture = texture;
            // The HasProperty checks let the same code serve both Standard and Legacy Diffuse,
            // which do not share every property. White keeps the texture untinted, and low gloss
            // with zero metal gives a matte look.
            if (m.HasProperty("_Color")) m.color = Color.white;
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.05f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", null);
            // Records which shader each texture got in the shared report, so a fallback shows up
            // when the report is logged.
            Kitbash.Report.AppendLine("  " + texture.name + ": shader " + m.shader.name);
            return m;
        }

        private static void EnsureAssets()
        {
            if (_quad == null)
            {
                _quad = new Mesh { name = "LC_ParchmentQuad" };
                // two copies of the vertices: one for the front face, one for the back face
                _quad.vertices = new[]
                {
                    new Vector3(-0.5f, -0.5f, 0),
                    new Vector3(0.5f, -0.5f, 0),
                    new Vector3(-0.5f, 0.5f, 0),
                    new Vector3(0.5f, 0.5f, 0),
                    new Vector3(-0.5f, -0.5f, 0),
                    new Vector3(0.5f, -0.5f, 0),
                    new Vector3(-0.5f, 0.5f, 0),
                    new Vector3(0.5f, 0.5f, 0),
                };
                // The back-face UVs swap u between 0 and 1, so the page reads the right way round
                // from behind instead of mirrored.
                _quad.uv = new[]
                {
                    new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1),
                    new Vector2(1, 0), new Vector2(0, 0), new Vector2(1, 1), new Vector2(0, 1),
                };
                // Front vertices face -Z and back vertices face +Z. Separate normals let each side
                // be lit as its own face.
                _quad.normals = new[]
                {
                    Vector3.back, Vector3.back, Vector3.back, Vector3.back,
                    Vector3.forward, Vector3.forward, Vector3.forward, Vector3.forward,
                };
                // White vertex colours mean a shader that multiplies by vertex colour leaves the
                // texture unchanged.
                Color[] colors = new Color[8];
                for (int i = 0; i < colors.Length; i++) colors[i] = Color.white;
                _quad.colors = colors;
                // Each side has two triangles. The front uses 0,2,1 and 2,3,1, and the back uses
                // 4,5,6 and 6,5,7, wound the opposite way. This keeps both sides visible under
                // back-face culling.
                _quad.triangles = new[] { 0, 2, 1, 2, 3, 1, 4, 5, 6, 6, 5, 7 };
                _quad.RecalculateBounds();
                // Tangents are derived from normals and UVs, so this call must come after both are
                // assigned.
                _quad.RecalculateTangents();
            }

            // One null check guards all four texture fields, because they are always filled
            // together.
            if (_textures == null)
            {
                _textures = new Texture2D[4];
                for (int i = 0; i < _textures.Length; i++)
                {
                    // The seeds are 1000, 1037, 1074 and 1111. Indices 0 and 2 get a wax seal, so
                    // Create variants 0 and 2 give sealed pages.
                    _textures[i] = Paint(seed: 1000 + i * 37, sealed_: i % 2 == 0);
                }

                _ledgers = new[] { PaintLedger(seed: 2001), PaintLedger(seed: 2002) };
                _leather = PaintLeather(seed: 3001);
                _map = PaintMap(seed: 4001);
            }
        }

        /// <summary>
        /// A map on parchment: blue water and green patches from noise, dark shore lines and
        /// a few red crosses.
        /// </summary>
        private static Texture2D PaintMap(int seed)
        {
            System.Random rng = new System.Random(seed);
            Texture2D t = Blank(seed, baseColor: new Color(0.86f, 0.78f, 0.6f), edgeDarkening: 0.6f, grainScale: 0.12f);
            Color[] px = t.GetPixels();

            // the water: low-frequency noise (coordinates shift per seed)
            float ox = (float)rng.NextDouble() * 80f;
            float oy = (float)rng.NextDouble() * 80f;
            // A 6-pixel border is skipped, so water and land stop short of the darkened edge.
            for (int y = 6; y < Height - 6; y++)
            {
                for (int x = 6; x < Width - 6; x++)
                {
                    // A step of 0.05 is coarser than Blank's grain steps of 0.08 and 0.4, so this
                    // noise gives large shapes. Below 0.38 is water, above 0.62 is a green patch,
                    // and the middle band stays plain parchment.
                    float n = Mathf.PerlinNoise(ox + x * 0.05f, oy + y * 0.05f);
                    int i = y * Width + x;
                    // Order matters here. The shore test is only reached for n of 0.38 or more, so
                    // the dark line covers 0.38 ≤ n < 0.392, just on the land side of the water.
                    if (n < 0.38f)
                    {
                        px[i] = Color.Lerp(px[i], new Color(0.35f, 0.5f, 0.6f), 0.55f);
                    }
                    else if (n > 0.62f)
                    {
                        // darker green patches
                        px[i] = Color.Lerp(px[i], new Color(0.38f, 0.48f, 0.28f), 0.45f);
                    }
                    else if (Mathf.Abs(n - 0.38f) < 0.012f)
                    {
                        // the water's edge, a dark line
                        px[i] = new Color(0.25f, 0.18f, 0.1f);
                    }
                }
            }

            // marks: four red crosses at random places
            for (int s = 0; s < 4; s++)
            {
                // Next's upper bound is exclusive, so centres fall in x 18..77 and y 18..109. This
                // keeps each 9-pixel cross inside the page, and the bounds check still guards
                // every pixel.
                int cx = rng.Next(18, Width - 18);
                int cy = rng.Next(18, Height - 18);
                for (int dy = -4; dy <= 4; dy++)
                {
                    // Each dy step sets one pixel on each diagonal. At dy = 0 both points are the
                    // centre.
                    foreach ((int x, int y) in new[] { (cx + dy, cy + dy), (cx + dy, cy - dy) })
                    {
                        if (x >= 0 && y >= 0 && x < Width && y < Height)
                        {
                            px[y * Width + x] = new Color(0.6f, 0.1f, 0.08f);
                        }
                    }
                }
            }

            t.SetPixels(px);
            // Apply(true) uploads the edited pixels and regenerates the mipmaps the texture was
            // created with.
            t.Apply(true);
            return t;
        }

        /// <summary>
        /// A ledger page: a heading line, a left column of entries of varying length, short
        /// marks in a right column and a red margin line.
        /// </summary>
        private static Texture2D PaintLedger(int seed)
        {
            System.Random rng = new System.Random(seed);
            Texture2D t = Blank(seed, baseColor: new Color(0.88f, 0.8f, 0.62f), edgeDarkening: 0.75f, grainScale: 0.12f);
            Color[] px = t.GetPixels();
            Color ink = new Color(0.2f, 0.14f, 0.09f);

            // a heading line, then the entry lines
            DrawLine(px, rng, 12, 66, 112, 2, ink);
            for (int line = 0; line < 11; line++)
            {
                // Rows fall at y = 98, 89, and so on down to 17. The eleventh pass gives y = 8 and
                // breaks, so ten rows are drawn.
                int y = 98 - line * 9;
                if (y < 10)
                {
                    break;
                }

                // Next(26, 48) returns 26..47, so left entries end at x 36 to 57. That keeps them
                // left of the margin at x 66 and the right marks at x 70..84.
                DrawLine(px, rng, 10, 10 + rng.Next(26, 48), y, 1, ink);      // left column entry
                DrawLine(px, rng, 70, 84, y, 1, ink);                          // right column mark
            }

            // a red vertical margin line
            for (int y = 10; y < 104; y++)
            {
                // Width - 30 is x 66. Blending at 0.6 lets the grain show through the red line.
                px[y * Width + (Width - 30)] = Color.Lerp(px[y * Width + (Width - 30)], new Color(0.55f, 0.15f, 0.1f), 0.6f);
            }

            t.SetPixels(px);
            t.Apply(true);
            return t;
        }

        /// <summary>
        /// A leather: brown tones, the same mottling and darkened edges, no writing.
        /// </summary>
        private static Texture2D PaintLeather(int seed)
        {
            Texture2D t = Blank(seed, baseColor: new Color(0.36f, 0.2f, 0.11f), edgeDarkening: 0.6f, grainScale: 0.25f);
            // Nothing is painted over Blank here, so the pixels only need uploading.
            t.Apply(true);
            return t;
        }

        /// <summary>
        /// The aged skin: mottled tone and darkened edges, the common ground of the ledger,
        /// leather and map textures.
        /// </summary>
        private static Texture2D Blank(int seed, Color baseColor, float edgeDarkening, float grainScale = 0.12f)
        {
            // This generator uses the same seed as the caller's own, and here it only picks the
            // noise offsets gx and gy.
            System.Random rng = new System.Random(seed);
            Texture2D t = new Texture2D(Width, Height, TextureFormat.RGBA32, true) { name = "LC_Tex_" + seed };
            t.wrapMode = TextureWrapMode.Clamp;
            Color[] pixels = new Color[Width * Height];
            float gx = (float)rng.NextDouble() * 50f;
            float gy = (float)rng.NextDouble() * 50f;
            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    // The noise has two octaves: broad blotches scaled by grainScale plus fine
                    // grain at a fixed 0.05. Perlin returns roughly 0 to 1, so the brightness
                    // factor 0.85 + n runs from about 0.85 to 0.85 + grainScale + 0.05. With
                    // grainScale 0.12 that is about 0.85 to 1.02.
                    float n = (Mathf.PerlinNoise(gx + x * 0.08f, gy + y * 0.08f) * grainScale) + (Mathf.PerlinNoise(gx + x * 0.4f, gy + y * 0.4f) * 0.05f);
                    // nx and ny are the distances to the nearest side and end, as fractions of the
                    // size. Multiplied by 9 and clamped, inside reaches 1 about 11 pixels from the
                    // sides and 15 from the top and bottom. For example, x = 5 at mid-height gives
                    // inside ≈ 0.47, which with edgeDarkening 0.6 gives a factor of about 0.79.
                    float nx = Mathf.Min(x, (Width - 1) - x) / (float)Width;
                    float ny = Mathf.Min(y, (Height - 1) - y) / (float)Height;
                    float inside = Mathf.Clamp01(Mathf.Min(nx, ny) * 9f);
                    Color c = baseColor * (0.85f + n);
                    c *= Mathf.Lerp(edgeDarkening, 1f, inside);
                    // Multiplying a Color also scales its alpha, so alpha is reset to keep the
                    // page opaque.
                    c.a = 1f;
                    pixels[y * Width + x] = c;
                }
            }

            t.SetPixels(pixels);
            // Apply is left to the caller, so painters can draw on these pixels before a single
            // upload.
            return t;
        }

        /// <summary>
        /// Paints a notice page. It uses the same edge-darkened mottling as Blank, but with a fixed
        /// colour, a darker base of 0.82 and stronger edge darkening of 0.55. On top it draws a
        /// heading, nine text lines and, when sealed_ is set, a wax seal low on the right.
        /// </summary>
        private static Texture2D Paint(int seed, bool sealed_)
        {
            System.Random rng = new System.Random(seed);
            Texture2D t = new Texture2D(Width, Height, TextureFormat.RGBA32, true) { name = "LC_Parchment_" + seed };
            t.wrapMode = TextureWrapMode.Clamp;

            // mottled skin with darkened edges
            Color parchment = new Color(0.86f, 0.77f, 0.58f);
            Color ink = new Color(0.22f, 0.16f, 0.1f);
            Color[] pixels = new Color[Width * Height];

            // The same rng later feeds DrawLine, so both the noise offsets and the ink strokes
            // follow from the seed.
            float gx = (float)rng.NextDouble() * 50f;
            float gy = (float)rng.NextDouble() * 50f;
            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    float n = (Mathf.PerlinNoise(gx + x * 0.08f, gy + y * 0.08f) * 0.12f)
                        + (Mathf.PerlinNoise(gx + x * 0.4f, gy + y * 0.4f) * 0.05f);
                    float nx = Mathf.Min(x, (Width - 1) - x) / (float)Width;
                    float ny = Mathf.Min(y, (Height - 1) - y) / (float)Height;
                    float inside = Mathf.Clamp01(Mathf.Min(nx, ny) * 9f);
                    Color c = parchment * (0.82f + n);
                    c *= Mathf.Lerp(0.55f, 1f, inside);
                    c.a = 1f;
                    pixels[y * Width + x] = c;
                }
            }

            // a heading line, then text lines of varying length
            int top = 110;
            DrawLine(pixels, rng, 14, 82, top, 3, ink);
            for (int i = 0; i < 9; i++)
            {
                // Lines fall at y = 96, 87, and so on down to 24. All nine stay above 14, so all
                // nine are drawn.
                int y = top - 14 - (i * 9);
                if (y < 14)
                {
                    break;
                }

                // Each line ends somewhere between x 55 and 84, which gives a ragged right edge.
                int x1 = 84 - rng.Next(0, 30);
                DrawLine(pixels, rng, 12, x1, y, 1, ink * 0.9f);
            }

            if (sealed_)
            {
                // The seal is painted after the text. Its disc spans rows 12 to 28, so it covers
                // the overlapping part of the lowest line at y = 24.
                DrawSeal(pixels, cx: 74, cy: 20, r: 8, wax: new Color(0.55f, 0.08f, 0.06f));
            }

            t.SetPixels(pixels);
            t.Apply(true);
            return t;
        }

        /// <summary>
        /// Draws a broken stroke from x0 toward x1, with dashes of 4 to 13 pixels and gaps of 3 to
        /// 5. The inner loop also advances x, so each gap starts where a dash ended. Each pixel can
        /// be nudged up one row with one chance in five, which makes the line wobble, and blending
        /// at 0.85 lets some grain through. Only y is bounds-checked, so x0 and x1 must lie within
        /// 0..Width.
        /// </summary>
        private static void DrawLine(Color[] pixels, System.Random rng, int x0, int x1, int y, int thickness, Color ink)
        {
            for (int x = x0; x < x1; x += rng.Next(3, 6))
            {
                int len = rng.Next(4, 14);
                for (int s = 0; s < len && x < x1; s++, x++)
                {
                    for (int dy = 0; dy < thickness; dy++)
                    {
                        int y2 = y + dy + (rng.Next(0, 5) == 0 ? 1 : 0);
                        if (y2 >= 0 && y2 < Height)
                        {
                            pixels[(y2 * Width) + x] = Color.Lerp(pixels[(y2 * Width) + x], ink, 0.85f);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills a disc of radius r centred on (cx, cy), and pixels with d above r - 2 form a rim
        /// darkened to 0.75. That multiply also scales alpha, so 1 is added to alpha, and values
        /// over 1 are clamped when stored in the RGBA32 texture. The scan box reaches one pixel
        /// past r, and pixels off the page are skipped.
        /// </summary>
        private static void DrawSeal(Color[] pixels, int cx, int cy, int r, Color wax)
        {
            for (int y = cy - r - 1; y <= cy + r + 1; y++)
            {
                for (int x = cx - r - 1; x <= cx + r + 1; x++)
                {
                    if (x < 0 || y < 0 || x >= Width || y >= Height)
                    {
                        continue;
                    }

                    float d = Mathf.Sqrt(((x - cx) * (x - cx)) + ((y - cy) * (y - cy)));
                    if (d <= r)
                    {
                        Color c = wax * (d > r - 2 ? 0.75f : 1f);
                        pixels[(y * Width) + x] = c + new Color(0, 0, 0, 1);
                    }
                }
            }
        }
    }
}

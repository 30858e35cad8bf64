// Stand-in for the engine's rendering, physics, animation and effects types: plain data holders and no-ops.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Renderers, materials, textures, meshes, colliders and layer lookups keep only the values set
    /// on them, and most query methods return fixed answers instead of consulting a scene, shader
    /// or physics world.
    /// </summary>
    public class Renderer : Component
    {
        private bool m_engineEnabled = true;

        public Material[] sharedMaterials = new Material[0];
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;

        public bool enabled
        {
            get => m_engineEnabled;
            set => m_engineEnabled = value;
        }

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        // Nothing is ever drawn, so nothing is ever seen by a camera.
        public bool isVisible => false;

        // World bounds of the mesh this renderer draws, or an empty box at its position.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = this is SkinnedMeshRenderer skinned ? skinned.sharedMesh : GetComponent<MeshFilter>()?.sharedMesh;
                return mesh == null ? new Bounds(transform.position, Vector3.zero) : EngineBounds.World(transform, mesh.bounds);
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    public enum LineAlignment
    {
        View,
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_enginePositions = new Vector3[2];

        public bool useWorldSpace = true;
        public float startWidth = 1f;
        public float endWidth = 1f;
        public float widthMultiplier = 1f;
        public Color startColor = Color.white;
        public Color endColor = Color.white;
        public int numCapVertices;
        public LineAlignment alignment;

        public int positionCount
        {
            get => m_enginePositions.Length;
            set => Array.Resize(ref m_enginePositions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => m_enginePositions[index] = position;
    }

    internal static class EngineBounds
    {
        // Axis-aligned world box around a local box carried through the transform.
        internal static Bounds World(Transform transform, Bounds local)
        {
            Matrix4x4 toWorld = transform.localToWorldMatrix;
            Bounds result = default(Bounds);
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 sign = new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f);
                Vector3 point = toWorld.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, sign));
                if (corner == 0)
                {
                    result = new Bounds(point, Vector3.zero);
                }
                else
                {
                    result.Encapsulate(point);
                }
            }
            return result;
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> s_engineIds = new Dictionary<string, int>();

        // No shader sources exist: every lookup gives a blank shader of that name.
        public static Shader Find(string name) => new Shader { name = name };

        public static int PropertyToID(string name)
        {
            lock (s_engineIds)
            {
                if (!s_engineIds.TryGetValue(name, out int id))
                {
                    id = s_engineIds.Count + 1;
                    s_engineIds[name] = id;
                }
                return id;
            }
        }

        public static void SetGlobalColor(int nameID, Color value)
        {
        }

        /// <summary>
        /// This is always 0 here, so loops over a shader's properties run no times; Unity returns
        /// the number of properties the shader declares.
        /// </summary>
        public int GetPropertyCount() => 0;

        public ShaderPropertyType GetPropertyType(int propertyIndex) => ShaderPropertyType.Float;

        public int GetPropertyNameId(int propertyIndex) => 0;

        public string GetPropertyName(int propertyIndex) => "";
    }

    public class Material : Object
    {
        private readonly Dictionary<int, Color> m_engineColors = new Dictionary<int, Color>();
        private readonly Dictionary<int, float> m_engineFloats = new Dictionary<int, float>();
        private readonly Dictionary<int, Texture> m_engineTextures = new Dictionary<int, Texture>();
        private readonly List<string> m_engineTextureNames = new List<string>();

        public Shader shader;
        public int renderQueue = 2000;
        public Vector2 mainTextureScale = Vector2.one;
        public Vector2 mainTextureOffset = Vector2.zero;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            renderQueue = source.renderQueue;
            mainTextureScale = source.mainTextureScale;
            mainTextureOffset = source.mainTextureOffset;
            m_engineColors = new Dictionary<int, Color>(source.m_engineColors);
            m_engineFloats = new Dictionary<int, float>(source.m_engineFloats);
            m_engineTextures = new Dictionary<int, Texture>(source.m_engineTextures);
            m_engineTextureNames = new List<string>(source.m_engineTextureNames);
            name = source.name;
        }

        public Color color
        {
            get => GetColor(Shader.PropertyToID("_Color"));
            set => SetColor(Shader.PropertyToID("_Color"), value);
        }

        public Texture mainTexture
        {
            get => m_engineTextures.TryGetValue(Shader.PropertyToID("_MainTex"), out Texture t) ? t : null;
            set => SetTexture("_MainTex", value);
        }

        /// <summary>
        /// This is always true in this stub, whereas Unity returns false for a name the material's
        /// shader does not have.
        /// </summary>
        public bool HasProperty(string name) => true;

        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

        public Color GetColor(int nameID) => m_engineColors.TryGetValue(nameID, out Color c) ? c : Color.white;

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);

        public void SetColor(int nameID, Color value) => m_engineColors[nameID] = value;

        public void SetFloat(string name, float value) => m_engineFloats[Shader.PropertyToID(name)] = value;

        public void SetTexture(string name, Texture value)
        {
            m_engineTextures[Shader.PropertyToID(name)] = value;
            if (!m_engineTextureNames.Contains(name))
            {
                m_engineTextureNames.Add(name);
            }
        }

        public string[] GetTexturePropertyNames() => m_engineTextureNames.ToArray();

        /// <summary>
        /// This does nothing here; in Unity it turns the shader keyword on for the material.
        /// </summary>
        public void EnableKeyword(string keyword)
        {
        }

        public void SetOverrideTag(string tag, string val)
        {
        }
    }

    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp,
    }

    public class Texture : Object
    {
        internal int m_engineWidth;

        public int width => m_engineWidth;

        public TextureWrapMode wrapMode;
    }

    // Keeps its pixels, so generated textures can be read back.
    public class Texture2D : Texture
    {
        private readonly Color[] m_enginePixels;
        private readonly int m_engineHeight;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_engineWidth = width;
            m_engineHeight = height;
            m_enginePixels = new Color[width * height];
        }

        /// <summary>
        /// Each read builds a fresh 4x4 texture here, whereas Unity hands back one shared built-in
        /// texture.
        /// </summary>
        public static Texture2D whiteTexture => Filled(Color.white);
        public static Texture2D blackTexture => Filled(Color.black);
        public static Texture2D normalTexture => Filled(new Color(0.5f, 0.5f, 1f, 1f));

        private static Texture2D Filled(Color c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            for (int i = 0; i < t.m_enginePixels.Length; i++)
            {
                t.m_enginePixels[i] = c;
            }
            return t;
        }

        public void SetPixel(int x, int y, Color color)
        {
            // Writes outside the texture are dropped here; Unity instead clamps or repeats the
            // coordinates according to wrapMode.
            if (x >= 0 && y >= 0 && x < m_engineWidth && y < m_engineHeight)
            {
                m_enginePixels[y * m_engineWidth + x] = color;
            }
        }

        public Color[] GetPixels() => (Color[])m_enginePixels.Clone();

        public void SetPixels(Color[] colors) => Array.Copy(colors, m_enginePixels, Math.Min(colors.Length, m_enginePixels.Length));

        /// <summary>
        /// This does nothing here, while Unity uploads the pixel changes to the GPU on this call;
        /// pixels set in this stub are readable through GetPixels without it.
        /// </summary>
        public void Apply(bool updateMipmaps = true)
        {
        }
    }

    public class Sprite : Object
    {
        /// <summary>
        /// The texture, rect and pivot are ignored, so the sprite returned holds none of them,
        /// unlike Unity's.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite();
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public Color[] colors = new Color[0];
        public int[] triangles = new int[0];
        public Bounds bounds;

        public int vertexCount => vertices.Length;

        /// <summary>
        /// This is fixed at true, whereas in Unity it is false for meshes imported without
        /// read/write access.
        /// </summary>
        public bool isReadable => true;

        public void RecalculateBounds()
        {
            if (vertices.Length == 0)
            {
                bounds = default(Bounds);
                return;
            }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices)
            {
                b.Encapsulate(v);
            }
            bounds = b;
        }

        /// <summary>
        /// The body is empty, so tangents are never computed, unlike Unity, which derives them from
        /// the mesh's normals and UVs.
        /// </summary>
        public void RecalculateTangents()
        {
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public enum LightType
    {
        Point = 2,
    }

    public enum LightShadows
    {
        None,
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
        public LightShadows shadows;
    }

    public static class RenderSettings
    {
        public static Color ambientLight = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static Color fogColor = Color.grey;
        public static Material skybox;
    }

    public class Camera : Behaviour
    {
        // No projection is simulated: every point lands behind the camera (negative z).
        public Vector3 WorldToScreenPoint(Vector3 position) => new Vector3(0f, 0f, -1f);
    }

    public struct AnimatorStateInfo
    {
        /// <summary>
        /// This is always false in this stub, so no state name ever matches; Unity compares the
        /// name against the current state.
        /// </summary>
        public bool IsName(string name) => false;
    }

    public class RuntimeAnimatorController : Object
    {
    }

    public class Avatar : Object
    {
    }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        public Avatar avatar;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => default(AnimatorStateInfo);

        public bool IsInTransition(int layerIndex) => false;

        /// <summary>
        /// Animator parameters are discarded here, unlike Unity, which stores them and drives
        /// transitions from them.
        /// </summary>
        public void SetBool(string name, bool value)
        {
        }

        public void SetTrigger(string name)
        {
        }

        public void ResetTrigger(string name)
        {
        }
    }

    public class ParticleSystem : Component
    {
        public struct MinMaxGradient
        {
            public Color color;

            public MinMaxGradient(Color color)
            {
                this.color = color;
            }
        }

        public struct MainModule
        {
            internal ParticleSystem m_engineSystem;

            public MinMaxGradient startColor
            {
                get => m_engineSystem.m_engineStartColor;
                set => m_engineSystem.m_engineStartColor = value;
            }
        }

        internal MinMaxGradient m_engineStartColor = new MinMaxGradient(Color.white);

        public MainModule main => new MainModule { m_engineSystem = this };
    }

    public class Collider : Component
    {
        private bool m_engineEnabled = true;

        public bool isTrigger;

        public bool enabled
        {
            get => m_engineEnabled;
            set => m_engineEnabled = value;
        }

        public Bounds bounds
        {
            get
            {
                switch (this)
                {
                    case BoxCollider box:
                        return EngineBounds.World(transform, new Bounds(box.center, box.size));
                    case SphereCollider sphere:
                        return EngineBounds.World(transform, new Bounds(sphere.center, Vector3.one * (sphere.radius * 2f)));
                    default:
                        return new Bounds(transform.position, Vector3.zero);
                }
            }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
    }

    public class MeshCollider : Collider
    {
        public bool convex;
    }

    public class Joint : Component
    {
    }

    public struct Ray
    {
        private Vector3 m_engineOrigin;
        private Vector3 m_engineDirection;

        public Ray(Vector3 origin, Vector3 direction)
        {
            m_engineOrigin = origin;
            m_engineDirection = direction.normalized;
        }

        public Vector3 origin => m_engineOrigin;

        public Vector3 direction => m_engineDirection;
    }

    public struct RaycastHit
    {
        public Vector3 point;
    }

    // No physics world exists: rays hit nothing and overlaps find nothing.
    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default(RaycastHit);
            return false;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) => new Collider[0];
    }

    // Layer names: the engine's built-in ones, then the game's assigned on first use.
    public static class LayerMask
    {
        private static readonly List<string> s_engineNames = new List<string>
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
        };

        /// <summary>
        /// A name not yet listed is appended as a new layer, up to 32 entries, instead of giving -1
        /// as Unity does for any layer not defined in the project settings.
        /// </summary>
        public static int NameToLayer(string layerName)
        {
            lock (s_engineNames)
            {
                int index = s_engineNames.IndexOf(layerName);
                if (index >= 0 && layerName.Length > 0)
                {
                    return index;
                }
                if (string.IsNullOrEmpty(layerName) || s_engineNames.Count >= 32)
                {
                    return -1;
                }
                s_engineNames.Add(layerName);
                return s_engineNames.Count - 1;
            }
        }

        public static string LayerToName(int layer)
        {
            lock (s_engineNames)
            {
                return layer >= 0 && layer < s_engineNames.Count ? s_engineNames[layer] : "";
            }
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }

    public static class SystemInfo
    {
        // The graphics device the host runs with; GraphicsDeviceType.Null means a headless run.
        public static GraphicsDeviceType graphicsDeviceType = GraphicsDeviceType.Direct3D11;
    }

    public static class ColorUtility
    {
        // "#RGB", "#RRGGBB", "#RGBA", "#RRGGBBAA" or one of the engine's colour names.
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0f, 0f, 0f, 1f);
            if (string.IsNullOrEmpty(htmlString))
            {
                return false;
            }
            if (htmlString[0] != '#')
            {
                switch (htmlString.ToLowerInvariant())
                {
                    case "red": htmlString = "#FF0000"; break;
                    case "cyan": htmlString = "#00FFFF"; break;
                    case "blue": htmlString = "#0000FF"; break;
                    case "darkblue": htmlString = "#0000A0"; break;
                    case "lightblue": htmlString = "#ADD8E6"; break;
                    case "purple": htmlString = "#800080"; break;
                    case "yellow": htmlString = "#FFFF00"; break;
                    case "lime": htmlString = "#00FF00"; break;
                    case "fuchsia": htmlString = "#FF00FF"; break;
                    case "magenta": htmlString = "#FF00FF"; break;
                    case "white": htmlString = "#FFFFFF"; break;
                    case "silver": htmlString = "#C0C0C0"; break;
                    case "grey": htmlString = "#808080"; break;
                    case "gray": htmlString = "#808080"; break;
                    case "black": htmlString = "#000000"; break;
                    case "orange": htmlString = "#FFA500"; break;
                    case "brown": htmlString = "#A52A2A"; break;
                    case "maroon": htmlString = "#800000"; break;
                    case "green": htmlString = "#008000"; break;
                    case "olive": htmlString = "#808000"; break;
                    case "navy": htmlString = "#000080"; break;
                    case "teal": htmlString = "#008080"; break;
                    case "aqua": htmlString = "#00FFFF"; break;
                    default: return false;
                }
            }
            string hex = htmlString.Substring(1);
            if (hex.Length == 3 || hex.Length == 4)
            {
                var expanded = new System.Text.StringBuilder();
                foreach (char c in hex)
                {
                    expanded.Append(c).Append(c);
                }
                hex = expanded.ToString();
            }
            if (hex.Length != 6 && hex.Length != 8)
            {
                return false;
            }
            if (!uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out uint value))
            {
                return false;
            }
            if (hex.Length == 6)
            {
                value = (value << 8) | 0xFF;
            }
            color = new Color32((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
            return true;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Direct3D11 = 2,
        Null = 4,
    }

    public enum ShadowCastingMode
    {
        Off,
        On,
    }

    public enum LightProbeUsage
    {
        Off = 0,
        BlendProbes = 1,
    }

    public enum ReflectionProbeUsage
    {
        Off,
        BlendProbes,
    }

    public enum ShaderPropertyType
    {
        Color = 0,
        Float = 2,
    }
}

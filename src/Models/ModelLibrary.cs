/*
 * Replaces a build piece's children and colliders with a model from an embedded asset bundle, and
 * leaves the piece untouched when anything fails. TryApply drives the work: Load fetches and
 * caches the bundle prefab, then PrepareMaterials converts every material through PieceMaterial,
 * and only after both succeed is the piece stripped and the bundle's "Model" and "Collider" parts
 * cloned under it. Each displayed material is a copy of a vanilla wooden piece's material chosen
 * by BaseMaterial, which also records the render and collider layers that the clones take, so it
 * must run before Instantiate. Anchor, AddFlame and AddLight later read named children of the
 * cached bundle prefab to place flames and lights beside the model. The bundle, prefabs, materials
 * and base material are static caches, and failures are cached as null too.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
namespace ValdeTra.Models
{
    internal static class ModelLibrary
    {
        /// <summary>
        /// Manifest resource name that Bundle reads, at most once per process.
        /// </summary>
        private const string BundleResource = "ValdeTra.skaldsboard.bundle";
        private static AssetBundle _bundle;
        /// <summary>
        /// Set on the first Bundle call, so a missing or unloadable bundle stays null instead of
        /// being read again.
        /// </summary>
        private static bool _bundleSearched;
        // Vanilla wooden pieces whose material provides the piece shader for the models.
        private static readonly string[] MaterialSources = { "piece_chest_wood", "piece_table", "woodwall" };
        // Texture maps of the borrowed shader that get a neutral image.
        private static readonly string[] ForeignMaps = { "_BumpMap", "_MetallicGlossMap", "_MetallicTex", "_EmissionMap",
            "_OcclusionMap", "_SpecGlossMap", "_ParallaxMap", "_DetailAlbedoMap", "_DetailNormalMap", "_DetailMask" };
        /// <summary>
        /// Keyed by model name, where a null value means the model was tried and is absent or
        /// failed. Later TryApply calls then return false at once, and Anchor returns null without
        /// a warning.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        /// <summary>
        /// Keyed by the bundle's own material, so each one is converted once and the copy is shared
        /// by every renderer and piece that uses it.
        /// </summary>
        private static readonly Dictionary<Material, Material> Materials = new Dictionary<Material, Material>();
        private static Material _baseMaterial;
        private static bool _baseMaterialSearched;
        /// <summary>
        /// Both stay -1 until BaseMaterial finds a piece-shader material. TryApply then falls back
        /// to the Default layer and the prefab's own layer.
        /// </summary>
        private static int _visualLayer = -1;
        private static int _solidLayer = -1;
        /// <summary>
        /// Flame width at scale 1. An anchor scaled 0.5 on x gives AddFlame a scale of 0.5 / 0.25 =
        /// 2.
        /// </summary>
        internal const float TorchFlameWidth = 0.25f;
        /// <summary>
        /// Lowercase substrings that IsFlamePart looks for in renderer names and shader names.
        /// </summary>
        private static readonly string[] FlameWords = { "flame", "fire", "glow", "flare", "spark", "ember", "smoke" };
        private static readonly string[] FlameShaders = { "particle", "unlit", "additive", "sprite", "flame", "fire", "lux" };
        // A dedicated server has no graphics device: no material is read from the prefabs.
        private static bool Headless => SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;

        internal static bool TryApply(GameObject prefab, string name, out Transform visual)
        {
            visual = null;
            GameObject source;
            try
            {
                source = Load(name);
                // Materials are converted before any change, so a bad material throws here and the
                // catch leaves the piece as it was.
                if (source != null && !Headless) PrepareMaterials(name, source);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"Model {name} not loaded, the kitbashed look is used: {ex.Message}");
                // Caching null stops later pieces from retrying this model.
                Prefabs[name] = null;
                return false;
            }
            if (source == null) return false;
            // Called for its side effect of setting the layers used by the two clones below. This
            // also happens on a headless server, where no material is built.
            BaseMaterial();
            // The children are copied to a list because destroying them while enumerating the
            // transform would skip some. The true flag lets DestroyImmediate act on prefab objects
            // that are assets.
            foreach (var child in prefab.transform.Cast<Transform>().ToList())
                Object.DestroyImmediate(child.gameObject, true);
            // Root colliders are removed, so collision comes only from the LC_Collider clone.
            foreach (var collider in prefab.GetComponents<Collider>()) Object.DestroyImmediate(collider, true);
            // Load has already checked that "Model" exists, so displayed is never null here.
            var displayed = Instantiate(source, "Model", "LC_Model", prefab.transform,
                _visualLayer >= 0 ? _visualLayer : LayerMask.NameToLayer("Default"));
            if (!Headless)
                foreach (var renderer in displayed.GetComponentsInChildren<Renderer>(true))
                    renderer.sharedMaterials = renderer.sharedMaterials.Select(own => PieceMaterial(name, own)).ToArray();
            // The collider part is optional. Without it Instantiate returns null and the piece
            // keeps no collider at all.
            Instantiate(source, "Collider", "LC_Collider", prefab.transform, _solidLayer >= 0 ? _solidLayer : prefab.layer);
            var wear = prefab.GetComponent<WearNTear>();
            if (wear != null)
            {
                // All three states point at the same object, so a state switch always shows the
                // model. The wet look and fragment roots are cleared because they would refer to
                // the destroyed children.
                wear.m_new = displayed;
                // The model stands for every wear state.
                wear.m_worn = displayed;
                wear.m_broken = displayed;
                wear.m_wet = null;
                wear.m_fragmentRoots = new GameObject[0];
            }
            visual = displayed.transform;
            return true;
        }

        /// <summary>
        /// Clones the bundle prefab's direct child named part under parent, keeping its local pose.
        /// It puts every descendant on layer and makes every MeshCollider convex, and returns null
        /// when the part is absent.
        /// </summary>
        private static GameObject Instantiate(GameObject source, string part, string name, Transform parent, int layer)
        {
            var original = source.transform.Find(part);
            if (original == null) return null;
            var instance = Object.Instantiate(original.gameObject, parent, false);
            instance.name = name;
            RemoveMarkers(instance.transform);
            foreach (var child in instance.GetComponentsInChildren<Transform>(true))
                child.gameObject.layer = layer;
            foreach (var collider in instance.GetComponentsInChildren<MeshCollider>(true))
                collider.convex = true;
            return instance;
        }

        // Marker objects in the prefabs would remain visible in the game.
        private static void RemoveMarkers(Transform root)
        {
            // The list is a snapshot. Destroying a marker also destroys nested markers, and those
            // later entries then compare equal to null and are skipped.
            foreach (var marker in root.GetComponentsInChildren<Transform>(true).Where(t => t.name == "Marker").ToList())
                if (marker != null) Object.DestroyImmediate(marker.gameObject, true);
        }

        /// <summary>
        /// Returns a direct child of the bundle prefab, not of the placed piece. Its local
        /// position, rotation and scale are read as if relative to the visual's parent. A warning
        /// is logged only when the model loaded but lacks the anchor.
        /// </summary>
        internal static Transform Anchor(string name, string anchor)
        {
            Prefabs.TryGetValue(name, out var source);
            var transform = source != null ? source.transform.Find(anchor) : null;
            if (source != null && transform == null) Plugin.Log.LogWarning($"Model {name}: no anchor {anchor}");
            return transform;
        }

        /// <summary>
        /// Tries the sources in order and keeps the first that Kitbash.CopyLit copies, placing it
        /// beside the visual. It then strips the non-flame meshes and sets the flame's base onto
        /// the anchor.
        /// </summary>
        internal static GameObject AddFlame(Transform visual, string name, string[] sources, Transform anchor, float scale,
            Color? tint = null)
        {
            if (anchor == null) return null;
            var folder = visual.parent;
            GameObject flame = null;
            foreach (var source in sources)
            {
                flame = Kitbash.CopyLit(source, folder, name);
                if (flame != null) break;
            }

            if (flame == null)
            {
                Plugin.Log.LogWarning($"{folder?.name}: no flame for {name} ({string.Join(", ", sources)})");
                return null;
            }

            // The mesh parts that are not flame are removed; only the flame itself remains.
            var body = flame.GetComponentsInChildren<MeshRenderer>(true).Where(r => !IsFlamePart(r)).ToList();
            // The bounds are measured before the body renderers are destroyed.
            var box = BodyBounds(flame, body);
            // The anchor is at the ground: the flame sits by its base, not centered.
            var foot = FlameFoot(flame, out var emissive);
            // With particles, the base is the lowest particle system. Without them, it is the top
            // of the body, so for a body whose box has max.y 1.2 the origin sits at y 1.2.
            var floorY = emissive ? foot : box.max.y;
            var origin = new Vector3(box.center.x, floorY, box.center.z);
            foreach (var renderer in body)
            {
                var meshFilter = renderer.GetComponent<MeshFilter>();
                Object.DestroyImmediate(renderer, true);
                if (meshFilter != null) Object.DestroyImmediate(meshFilter, true);
            }

            // An anchor with a non-unit x scale sets the scale from TorchFlameWidth instead of
            // using the caller's value.
            if (Mathf.Abs(anchor.localScale.x - 1f) > 0.001f) scale = anchor.localScale.x / TorchFlameWidth;
            flame.transform.localScale = Vector3.one * scale;
            flame.transform.localRotation = anchor.localRotation;
            // The origin lands on the anchor. With origin (0,1.2,0), scale 2, no rotation and
            // anchor (0,0.5,0), the position is (0,-1.9,0), and -1.9 + 2.4 = 0.5.
            flame.transform.localPosition = anchor.localPosition - anchor.localRotation * (origin * scale);
            foreach (var lightSource in flame.GetComponentsInChildren<Light>(true))
            {
                // Light reach grows with the flame's size.
                lightSource.range *= scale;
                if (tint.HasValue) lightSource.color = tint.Value;
            }
            if (tint.HasValue)
                foreach (var system in flame.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // The main module writes through to its particle system, so setting startColor
                    // on this copy takes effect.
                    var main = system.main;
                    main.startColor = new ParticleSystem.MinMaxGradient(tint.Value);
                }
            foreach (var child in flame.GetComponentsInChildren<Transform>(true))
                child.gameObject.layer = visual.gameObject.layer;
            return flame;
        }

        // A flame part is recognised by its name or by its shader.
        private static bool IsFlamePart(Renderer renderer)
        {
            // A match can fall anywhere in the name, so "Torch_Flame01" counts as flame.
            var name = renderer.name.ToLowerInvariant();
            if (FlameWords.Any(name.Contains)) return true;
            // A renderer without a material or shader counts as flame only through its name.
            var shader = renderer.sharedMaterial != null && renderer.sharedMaterial.shader != null
                ? renderer.sharedMaterial.shader.name.ToLowerInvariant() : "";
            return FlameShaders.Any(shader.Contains);
        }

        // The foot of the flame: the lowest particle system, if there is one.
        private static float FlameFoot(GameObject root, out bool found)
        {
            // Heights are measured in the root's local space, the same space as BodyBounds. With
            // no particle system found stays false and the result is 0.
            var low = float.MaxValue;
            found = false;
            foreach (var system in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                var y = root.transform.InverseTransformPoint(system.transform.position).y;
                if (y < low) low = y;
                found = true;
            }
            return found ? low : 0f;
        }

        // The bounds of the body: the mesh parts without flame, or the whole object without mesh (lights and particles only).
        private static Bounds BodyBounds(GameObject root, List<MeshRenderer> body)
        {
            // A copy made only of lights and particles is measured as a whole.
            if (body.Count == 0) return Kitbash.LocalBounds(root);
            var toRoot = root.transform.worldToLocalMatrix;
            var first = true;
            var bounds = default(Bounds);
            foreach (var renderer in body)
            {
                var meshFilter = renderer.GetComponent<MeshFilter>();
                if (meshFilter == null || meshFilter.sharedMesh == null) continue;
                var meshBounds = meshFilter.sharedMesh.bounds;
                // Maps points from the renderer's mesh space into the root's local space.
                var toLocal = toRoot * renderer.transform.localToWorldMatrix;
                // The three low bits pick each corner's sign for x, y and z. For example, corner 5
                // (binary 101) is +x, -y, +z.
                for (var corner = 0; corner < 8; corner++)
                {
                    var point = new Vector3(
                        meshBounds.center.x + (((corner & 1) == 0 ? -1 : 1) * meshBounds.extents.x),
                        meshBounds.center.y + (((corner & 2) == 0 ? -1 : 1) * meshBounds.extents.y),
                        meshBounds.center.z + (((corner & 4) == 0 ? -1 : 1) * meshBounds.extents.z));
                    var inRoot = toLocal.MultiplyPoint3x4(point);
                    if (first)
                    {
                        // The first corner seeds the box with zero size, so the default box at the
                        // origin is never included.
                        bounds = new Bounds(inRoot, Vector3.zero);
                        first = false;
                    }
                    else bounds.Encapsulate(inRoot);
                }
            }
            // Falls back to the whole object when no body renderer had a mesh.
            return first ? Kitbash.LocalBounds(root) : bounds;
        }

        /// <summary>
        /// Adds an unshadowed point light on the visual's layer at the anchor's position under the
        /// visual's parent. The anchor's rotation and scale are ignored, and there is no light when
        /// the anchor is null.
        /// </summary>
        internal static Light AddLight(Transform visual, string name, Transform anchor, Color color, float range, float intensity)
        {
            if (anchor == null) return null;
            var lightObject = new GameObject(name);
            lightObject.layer = visual.gameObject.layer;
            lightObject.transform.SetParent(visual.parent, false);
            lightObject.transform.localPosition = anchor.localPosition;
            var light = lightObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.range = range;
            light.intensity = intensity;
            light.shadows = LightShadows.None;
            lightObject.AddComponent<LightLod>();
            return light;
        }

        // An image that must not affect the rendering where a copied shader reads it:
        // flat normal, white occlusion, black for every other map.
        private static Texture NeutralFor(string map) =>
            map.IndexOf("Bump", System.StringComparison.OrdinalIgnoreCase) >= 0 || map.IndexOf("Normal", System.StringComparison.OrdinalIgnoreCase) >= 0
                ? Texture2D.normalTexture
                : map.IndexOf("Occlusion", System.StringComparison.OrdinalIgnoreCase) >= 0
                    ? Texture2D.whiteTexture
                    : Texture2D.blackTexture;

        /// <summary>
        /// Returns the cached entry, which may be null, or loads the prefab once. A missing prefab
        /// or a missing Model child throws, and TryApply catches it.
        /// </summary>
        private static GameObject Load(string name)
        {
            if (Prefabs.TryGetValue(name, out var cached)) return cached;
            // Null is stored before loading, so a missing bundle or a throw below leaves the name
            // cached as absent.
            Prefabs[name] = null;
            var bundle = Bundle();
            if (bundle == null) return null;
            var source = bundle.LoadAsset<GameObject>(name);
            if (source == null) throw new InvalidDataException($"no prefab {name} in the bundle");
            if (source.transform.Find("Model") == null) throw new InvalidDataException($"bundle prefab {name} has no Model");
            Prefabs[name] = source;
            var meshes = source.transform.Find("Model").GetComponentsInChildren<MeshFilter>(true).Select(f => f.sharedMesh)
                .Concat(source.transform.Find("Model").GetComponentsInChildren<SkinnedMeshRenderer>(true).Select(r => r.sharedMesh));
            // Every direct child other than Model and Collider is listed as an anchor.
            Plugin.Log.LogInfo($"Model {name}: {meshes.Sum(m => m != null ? m.vertexCount : 0)} vertices, " +
                $"anchors [{string.Join(", ", source.transform.Cast<Transform>().Where(t => t.name != "Model" && t.name != "Collider").Select(t => $"{t.name} {t.localPosition}"))}]");
            return source;
        }

        // The bundle is embedded in the assembly.
        private static AssetBundle Bundle()
        {
            if (_bundleSearched) return _bundle;
            _bundleSearched = true;
            // The resource stream is copied into a byte array because LoadFromMemory takes bytes.
            using (var stream = typeof(ModelLibrary).Assembly.GetManifestResourceStream(BundleResource))
            {
                if (stream == null)
                {
                    Plugin.Log.LogWarning($"No embedded {BundleResource}: the kitbashed looks are used");
                    return null;
                }
                using (var memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    _bundle = AssetBundle.LoadFromMemory(memory.ToArray());
                }
            }
            if (_bundle == null)
                Plugin.Log.LogWarning($"{BundleResource} does not load: the kitbashed looks are used");
            else
                Plugin.Log.LogInfo($"Models bundle loaded: {_bundle.GetAllAssetNames().Length} assets");
            return _bundle;
        }

        // Every material of the model is converted up front, so that a faulty one rejects the model
        // before the piece is changed.
        private static void PrepareMaterials(string name, GameObject source)
        {
            // Load guarantees that this Model child exists.
            var renderers = source.transform.Find("Model").GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0) throw new InvalidDataException($"bundle prefab {name} has no renderer");
            foreach (var renderer in renderers)
                foreach (var material in renderer.sharedMaterials)
                    PieceMaterial(name, material);
        }

        // The displayed material is a copy of the vanilla piece material carrying the model's own texture,
        // with neutral images for the maps of the copied shader.
        private static Material PieceMaterial(string name, Material own)
        {
            // A null material is never cached. It falls through to the untextured-material error
            // below.
            if (own != null && Materials.TryGetValue(own, out var cached)) return cached;
            var copied = BaseMaterial();
            // A missing base material rejects every model, because the copy needs its shader.
            if (copied == null) throw new System.InvalidOperationException("no vanilla piece material to borrow");
            if (own == null || own.mainTexture == null) throw new InvalidDataException($"bundle prefab {name} has an untextured material {own?.name}");
            var material = new Material(copied) { name = "LC_" + own.name };
            material.mainTexture = own.mainTexture;
            // The model's texture is shown untiled and unshifted, whatever the vanilla material
            // set.
            material.mainTextureScale = Vector2.one;
            material.mainTextureOffset = Vector2.zero;
            // For example, _DetailNormalMap gets the flat normal, _OcclusionMap gets white, and
            // _EmissionMap gets black.
            foreach (var map in ForeignMaps)
                if (material.HasProperty(map)) material.SetTexture(map, NeutralFor(map));
            // A white tint and black emission keep the model's texture colours as they are.
            if (material.HasProperty("_Color")) material.color = Color.white;
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
            Materials[own] = material;
            Plugin.Log.LogInfo($"Model {name}: {material.shader.name} with {own.mainTexture.width}px {own.mainTexture.name}");
            return material;
        }

        // The first material of a vanilla wooden piece that uses a piece shader, along with the layers of that piece;
        // otherwise the first material found.
        private static Material BaseMaterial()
        {
            // The search runs only once. A later call returns the same material, or null when
            // nothing was found.
            if (_baseMaterialSearched) return _baseMaterial;
            _baseMaterialSearched = true;
            Material fallback = null;
            foreach (var source in MaterialSources)
            {
                var prefab = PrefabManager.Instance.GetPrefab(source);
                if (prefab == null) continue;
                var wear = prefab.GetComponent<WearNTear>();
                // The search looks only under the new-state object when the piece has one, and
                // otherwise under the whole prefab.
                foreach (var renderer in (wear != null && wear.m_new != null ? wear.m_new : prefab).GetComponentsInChildren<MeshRenderer>(true))
                {
                    var material = renderer.sharedMaterial;
                    if (material == null || material.shader == null) continue;
                    if (fallback == null) fallback = material;
                    // The piece shader is recognised by "piece" anywhere in its name, in any case.
                    if (material.shader.name.IndexOf("piece", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        _baseMaterial = material;
                        _visualLayer = renderer.gameObject.layer;
                        // The first non-trigger collider anywhere in the prefab gives the solid
                        // layer, and the prefab's own layer is used when there is none.
                        var solid = prefab.GetComponentsInChildren<Collider>(true).FirstOrDefault(c => !c.isTrigger);
                        _solidLayer = solid != null ? solid.gameObject.layer : prefab.layer;
                        Plugin.Log.LogInfo($"Models use the layers of {source}: renderer {renderer.name} on {LayerMask.LayerToName(_visualLayer)} ({_visualLayer}), " +
                            $"collider {solid?.name} on {LayerMask.LayerToName(_solidLayer)} ({_solidLayer}), root on {LayerMask.LayerToName(prefab.layer)}");
                        Plugin.Log.LogInfo($"Models use the material of {source}/{renderer.name}: {material.name}, shader {material.shader.name}, textures {string.Join(",", material.GetTexturePropertyNames())}");
                        return _baseMaterial;
                    }
                }
            }
            // The fallback leaves both layers at -1, so TryApply uses its default layers.
            _baseMaterial = fallback;
            if (fallback != null) Plugin.Log.LogWarning($"No piece-shader material found; models use {fallback.name} ({fallback.shader.name})");
            return _baseMaterial;
        }
    }
}

// Stand-in for UnityEngine's rendering types (CoreModule: Bounds, Renderer, Mesh, Material, Shader, Texture,
// RenderTexture, Graphics, LODGroup, LOD, Camera, Rendering.ShadowCastingMode) used by the rendering optimizations,
// the rain patch and the Hx render-texture cleanup. Renderer bounds are axis-aligned (rotation ignored).
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents => size * .5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public void Encapsulate(Bounds other)
        {
            Vector3 a = min, b = max, c = other.min, d = other.max;
            Vector3 lo = new(Math.Min(a.x, c.x), Math.Min(a.y, c.y), Math.Min(a.z, c.z)), hi = new(Math.Max(b.x, d.x), Math.Max(b.y, d.y), Math.Max(b.z, d.z));
            center = (lo + hi) * .5f; size = hi - lo;
        }
    }

    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public partial class Mesh : Object
    {
        private readonly List<(int[] Indices, MeshTopology Topology)> subMeshes = [([], MeshTopology.Triangles)];
        private readonly List<string> blendShapes = [];
        public Mesh() { }
        public Mesh(IntPtr pointer) : base(pointer) { }
        public Bounds bounds { get; set; }
        public int subMeshCount
        {
            get => subMeshes.Count;
            set { while (subMeshes.Count < value) subMeshes.Add(([], MeshTopology.Triangles)); if (value < subMeshes.Count) subMeshes.RemoveRange(value, subMeshes.Count - value); }
        }
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) { if (submesh >= subMeshCount) subMeshCount = submesh + 1; subMeshes[submesh] = (indices.ToArray(), topology); }
        public MeshTopology GetTopology(int submesh) => subMeshes[submesh].Topology;
        public uint GetIndexCount(int submesh) => (uint)subMeshes[submesh].Indices.Length;
        public int blendShapeCount => blendShapes.Count;
        public string GetBlendShapeName(int shapeIndex) => blendShapes[shapeIndex];
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents) => blendShapes.Add(shapeName);
    }

    public partial class Shader : Object
    {
        private static readonly Dictionary<string, Shader> loaded = [];
        public Shader() { }
        public Shader(IntPtr pointer) : base(pointer) { }
        public static Shader Find(string name) { if (!loaded.TryGetValue(name, out var shader) || shader == null) loaded[name] = shader = new Shader { name = name }; return shader; }
    }

    public partial class Material : Object
    {
        private readonly HashSet<string> keywords = [];
        private readonly Dictionary<string, float> floats = [];
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; name = source.name; keywords.UnionWith(source.keywords); foreach (var p in source.floats) floats[p.Key] = p.Value; }
        public Material(IntPtr pointer) : base(pointer) { }
        public Shader shader { get; set; }
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool HasProperty(string name) => floats.ContainsKey(name);
        public float GetFloat(string name) => floats.TryGetValue(name, out var value) ? value : 0f;
        public void SetFloat(string name, float value) => floats[name] = value;
    }

    public partial class Texture : Object
    {
        public Texture() { }
        public Texture(IntPtr pointer) : base(pointer) { }
    }

    // A wrapper made from a native pointer stands for the texture that owns that block: destroying it destroys that texture.
    public partial class RenderTexture : Texture
    {
        [ThreadStatic] private static Il2CppObjectBase wrapping;
        private readonly RenderTexture owner;
        public RenderTexture(int width, int height, int depth) { }
        public RenderTexture(IntPtr pointer) : base(Wrap(pointer)) { owner = wrapping as RenderTexture; wrapping = null; }
        private static IntPtr Wrap(IntPtr pointer) { wrapping = Il2CppObjectBase.FromPointer(pointer); return pointer; }
        internal override void DestroyNow()
        {
            base.DestroyNow();
            if (owner is { destroyed: false }) owner.DestroyNow();
        }
    }

    public static partial class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
    }

    public partial class Renderer : Component
    {
        public Renderer() { }
        public Renderer(IntPtr pointer) : base(pointer) { }
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public Il2CppReferenceArray<Material> sharedMaterials { get; set; } = new Il2CppReferenceArray<Material>(0);
        protected virtual Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;
        // World bounds of the drawn mesh at this transform (scale and position; rotation ignored).
        public Bounds bounds
        {
            get
            {
                var mesh = BoundsMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Vector3 scale = transform.lossyScale, abs = new(Math.Abs(scale.x), Math.Abs(scale.y), Math.Abs(scale.z));
                return new Bounds(transform.position + Vector3.Scale(scale, mesh.bounds.center), Vector3.Scale(abs, mesh.bounds.size));
            }
        }
    }

    public partial class MeshRenderer : Renderer
    {
        public MeshRenderer() { }
        public MeshRenderer(IntPtr pointer) : base(pointer) { }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        private readonly Dictionary<int, float> weights = [];
        public SkinnedMeshRenderer() { }
        public SkinnedMeshRenderer(IntPtr pointer) : base(pointer) { }
        public Mesh sharedMesh { get; set; }
        public Il2CppReferenceArray<Transform> bones { get; set; } = new Il2CppReferenceArray<Transform>(0);
        protected override Mesh BoundsMesh => sharedMesh;
        public float GetBlendShapeWeight(int index) => weights.TryGetValue(index, out var weight) ? weight : 0f;
        public void SetBlendShapeWeight(int index, float value) => weights[index] = value;
    }

    public partial class MeshFilter : Component
    {
        public MeshFilter() { }
        public MeshFilter(IntPtr pointer) : base(pointer) { }
        public Mesh sharedMesh { get; set; }
    }

    public partial class LOD : Il2CppSystem.Object
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Il2CppReferenceArray<Renderer> renderers;
        public LOD(float screenRelativeTransitionHeight, Il2CppReferenceArray<Renderer> renderers)
        { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; }
    }

    public partial class LODGroup : Component
    {
        private LOD[] lods = [];
        public LODGroup() { }
        public LODGroup(IntPtr pointer) : base(pointer) { }
        public float size { get; set; } = 1f;
        public Vector3 localReferencePoint { get; set; }
        public Il2CppReferenceArray<LOD> GetLODs() => lods.Select(l => new LOD(l.screenRelativeTransitionHeight, l.renderers.ToArray()) { fadeTransitionWidth = l.fadeTransitionWidth }).ToArray();
        public void SetLODs(Il2CppReferenceArray<LOD> value) => lods = value.Select(l => new LOD(l.screenRelativeTransitionHeight, l.renderers.ToArray()) { fadeTransitionWidth = l.fadeTransitionWidth }).ToArray();
        // Size and reference point from the renderers' combined bounds.
        public void RecalculateBounds()
        {
            var all = lods.SelectMany(l => l.renderers).Where(r => r != null).ToArray();
            if (all.Length == 0) return;
            var total = all[0].bounds;
            foreach (var r in all.Skip(1)) total.Encapsulate(r.bounds);
            size = Math.Max(total.size.x, Math.Max(total.size.y, total.size.z));
            localReferencePoint = transform.InverseTransformPoint(total.center);
        }
    }

    public partial class Camera : Behaviour
    {
        public Camera() { }
        public Camera(IntPtr pointer) : base(pointer) { }
        // The first enabled camera tagged MainCamera.
        public static Camera main => allCameras.FirstOrDefault(c => c.CompareTag("MainCamera"));
        public static Camera[] allCameras => FindObjectsOfType<Camera>().Where(c => c.isActiveAndEnabled).ToArray();
        public RenderTexture targetTexture { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

// Stand-in for the engine's drawing: cameras, renderers, meshes, materials, shaders and bundles.
// Nothing is rendered: what each camera was asked to draw is kept in Camera.Drawn, with its points
// in the world, so that a caller can read it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.Rendering;

namespace UnityEngine
{
    // One thing a camera was asked to draw: a renderer of the scene (Original), a mesh given to
    // Graphics.DrawMesh, or one drawn by a command buffer.
    public sealed class Drawn
    {
        public Renderer Original;
        public Mesh Mesh;
        public Material Material;
        public ShadowCastingMode Shadows;
        public bool Receive;
        public Vector3[] Points;
    }

    [Flags] public enum DepthTextureMode { None = 0, Depth = 1 }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull, onPostRender;

        readonly Dictionary<CameraEvent, List<CommandBuffer>> buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();
        Matrix4x4? worldToCamera;

        public float depth, fieldOfView = 60, nearClipPlane = 0.3f, farClipPlane = 1000;
        public int cullingMask = -1;
        public DepthTextureMode depthTextureMode;
        public RenderTexture targetTexture;
        public readonly List<Drawn> Drawn = new List<Drawn>();
        // The world matrix in force while the camera last drew.
        public Matrix4x4 DrawnWith;

        public int pixelWidth => targetTexture is null ? 1920 : targetTexture.width;
        public int pixelHeight => targetTexture is null ? 1080 : targetTexture.height;

        // The view: the inverse of the camera's place, with z turned to point behind it.
        public Matrix4x4 worldToCameraMatrix
        {
            get => worldToCamera ?? Matrix4x4.Scale(new Vector3(1, 1, -1)) * transform.worldToLocalMatrix;
            set => worldToCamera = value;
        }

        public void ResetWorldToCameraMatrix() { worldToCamera = null; }

        public void AddCommandBuffer(CameraEvent at, CommandBuffer buffer) => GetBuffers(at).Add(buffer);
        public void RemoveCommandBuffer(CameraEvent at, CommandBuffer buffer) => GetBuffers(at).Remove(buffer);
        public CommandBuffer[] GetCommandBuffers(CameraEvent at) => GetBuffers(at).ToArray();

        List<CommandBuffer> GetBuffers(CameraEvent at)
        {
            if (!buffers.TryGetValue(at, out var list)) buffers[at] = list = new List<CommandBuffer>();
            return list;
        }

        // How deep the points reach along the camera's view.
        public float DepthOf(IEnumerable<Vector3> points)
        {
            var along = points.Select(p => Vector3.Dot(transform.forward, p)).ToList();
            return along.Count == 0 ? 0 : along.Max() - along.Min();
        }

        // Whether the renderer is on a layer this camera draws, with a point between its near and
        // far planes.
        public bool Sees(Renderer r) => Sees(r, r.WorldPoints());

        bool Sees(Renderer r, Vector3[] points) =>
            (cullingMask & (1 << r.gameObject.layer)) != 0
            && points.Any(p => Vector3.Dot(transform.forward, p - transform.position) is float z && z >= nearClipPlane && z <= farClipPlane);

        // One drawing: the pre-cull callbacks, the scene's renderers this camera sees, the meshes
        // given to it, its command buffers, then the post-render callbacks.
        internal void Render()
        {
            Drawn.Clear();
            onPreCull?.Invoke(this);
            DrawnWith = worldToCameraMatrix;
            foreach (var r in Engine.Live<Renderer>())
                if (r.enabled && !r.forceRenderingOff && r.gameObject.activeInHierarchy && r.WorldPoints() is var points && Sees(r, points))
                    Drawn.Add(new Drawn { Original = r, Material = r.sharedMaterial, Shadows = r.shadowCastingMode, Receive = r.receiveShadows, Points = points });
            Drawn.AddRange(Graphics.queued.Where(q => q.Item1 == this).Select(q => q.Item2));
            Graphics.queued.RemoveAll(q => q.Item1 == this);
            foreach (var list in buffers.Values) foreach (var b in list) Drawn.AddRange(b.draws);
            onPostRender?.Invoke(this);
        }
    }

    public enum ParticleSystemRenderMode { Billboard, Mesh, None }
    public enum ParticleSystemSimulationSpace { Local, World }

    public abstract class Renderer : Component
    {
        public bool enabled = true, forceRenderingOff, receiveShadows = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
        public Material[] sharedMaterials = new Material[0];

        public Material sharedMaterial => sharedMaterials.FirstOrDefault();
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        public Matrix4x4 worldToLocalMatrix => transform.worldToLocalMatrix;

        public void GetSharedMaterials(List<Material> into) { into.Clear(); into.AddRange(sharedMaterials); }
        // No renderer here is given a property block of its own.
        public bool HasPropertyBlock() => false;
        public void GetPropertyBlock(MaterialPropertyBlock block) { }

        // Where the renderer's points are in the world as it would be drawn now.
        public abstract Vector3[] WorldPoints();

        internal static Vector3[] Place(Mesh mesh, Matrix4x4 m) =>
            mesh is null ? new Vector3[0] : Array.ConvertAll(mesh.points, m.MultiplyPoint3x4);
    }

    public sealed class MeshRenderer : Renderer
    {
        public override Vector3[] WorldPoints() => Place(GetComponent<MeshFilter>()?.sharedMesh, localToWorldMatrix);
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;

        public override Vector3[] WorldPoints() => Place(sharedMesh, localToWorldMatrix);

        // The mesh as posed now, about the renderer: scaled by it, not moved or turned. No bones
        // bend it here, so the pose is the mesh itself.
        public void BakeMesh(Mesh into)
        {
            var scale = transform.lossyScale;
            into.points = Array.ConvertAll(sharedMesh.points, p => Vector3.Scale(p, scale));
            into.subMeshCount = sharedMesh.subMeshCount;
            into.RecalculateBounds();
        }
    }

    public sealed class ParticleSystem : Component
    {
        internal ParticleSystemSimulationSpace space;
        // Where the live particles are: in the world, or about the system's own transform.
        public readonly List<Vector3> Particles = new List<Vector3>();

        public int particleCount => Particles.Count;
        public MainModule main => new MainModule(this);

        public struct MainModule
        {
            readonly ParticleSystem system;

            internal MainModule(ParticleSystem system) { this.system = system; }

            public ParticleSystemSimulationSpace simulationSpace { get => system.space; set => system.space = value; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public float maxParticleSize = 0.5f;

        ParticleSystem System => GetComponent<ParticleSystem>();

        public override Vector3[] WorldPoints() =>
            maxParticleSize <= 0 || renderMode == ParticleSystemRenderMode.None ? new Vector3[0]
            : System.space == ParticleSystemSimulationSpace.World ? System.Particles.ToArray()
            : System.Particles.Select(transform.TransformPoint).ToArray();

        // One point a particle. With useTransform, local particles are turned and scaled about
        // the renderer; without it they are taken as they are.
        public void BakeMesh(Mesh into, Camera camera, bool useTransform)
        {
            var about = Matrix4x4.TRS(Vector3.zero, transform.rotation, transform.lossyScale);
            into.points = System.Particles.Select(p => useTransform ? about.MultiplyPoint3x4(p) : p).ToArray();
            into.subMeshCount = 1;
            into.RecalculateBounds();
        }
    }

    public sealed class Mesh : Object
    {
        internal Vector3[] points = new Vector3[0];

        public Bounds bounds;
        public int subMeshCount;
        public bool isReadable { get; private set; } = true;

        public int vertexCount => points.Length;

        // An unreadable mesh gives nothing back, as in the engine.
        public Vector3[] vertices
        {
            get => isReadable ? (Vector3[])points.Clone() : new Vector3[0];
            set { points = (Vector3[])value.Clone(); RecalculateBounds(); }
        }

        // Nothing is rendered, so only the one submesh they make is kept.
        public int[] triangles { set => subMeshCount = 1; }

        public void SetVertices(Vector3[] from, int start, int length) { vertices = from.Skip(start).Take(length).ToArray(); }
        public void SetVertices(List<Vector3> from) { vertices = from.ToArray(); }
        public void GetVertices(List<Vector3> into) { into.Clear(); into.AddRange(points); }
        public void MarkDynamic() { }

        // With markNoLongerReadable, the vertices stay for drawing but can no longer be read.
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }

        public void RecalculateBounds()
        {
            if (points.Length == 0) { bounds = new Bounds(); return; }
            var low = new Vector3(points.Min(p => p.x), points.Min(p => p.y), points.Min(p => p.z));
            var high = new Vector3(points.Max(p => p.x), points.Max(p => p.y), points.Max(p => p.z));
            bounds = new Bounds((low + high) * 0.5f, high - low);
        }

        internal override void Cloned() { points = (Vector3[])points.Clone(); }
    }

    public sealed class MaterialPropertyBlock { }

    public sealed class Material : Object
    {
        readonly Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();
        public int renderQueue = 2000;

        public Material(Shader shader) { this.shader = shader; }

        public Shader shader { get; }

        public void SetVector(int id, Vector4 value) => vectors[id] = value;
        public Vector4 GetVector(int id) => vectors.TryGetValue(id, out var v) ? v : default;
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        Shader(string name) { this.name = name; }

        public bool isSupported => true;

        public static Shader Find(string name) => new Shader(name);

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }

        // Nothing is rendered, so no shader reads it.
        public static void SetGlobalTexture(int id, Texture texture) { }
    }

    // An asset bundle is made by the engine's editor, which is not here. The stand-in reads a
    // shader's source as its bundle: each `Shader "name"` that the file declares is one shader.
    public sealed class AssetBundle : Object
    {
        Shader[] shaders;

        // A file that is missing or declares no shader is no bundle, and reads as null.
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var names = Regex.Matches(File.ReadAllText(path), "^\\s*Shader\\s+\"([^\"]+)\"", RegexOptions.Multiline);
            return names.Count == 0 ? null
                : new AssetBundle { shaders = names.Cast<Match>().Select(m => Shader.Find(m.Groups[1].Value)).ToArray() };
        }

        public T[] LoadAllAssets<T>() where T : Object => shaders.OfType<T>().ToArray();

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (var s in shaders) Destroy(s);
            Destroy(this);
        }
    }

    public class Texture : Object { }

    public enum FilterMode { Point }
    public enum RenderTextureFormat { ARGB32, DefaultHDR, RFloat }
    public enum RenderTextureReadWrite { Default, Linear }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; }
        public int height { get; }
        public FilterMode filterMode;

        public bool Create() => true;
        public void Release() { }
    }

    public static class Graphics
    {
        internal static readonly List<Tuple<Camera, Drawn>> queued = new List<Tuple<Camera, Drawn>>();

        // Queued for the camera's next drawing in this frame, with the mesh's points as they are now.
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
            MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, Transform probeAnchor,
            LightProbeUsage lightProbeUsage) =>
            queued.Add(Tuple.Create(camera, new Drawn
            {
                Mesh = mesh, Material = material, Shadows = castShadows, Receive = receiveShadows,
                Points = Renderer.Place(mesh, matrix)
            }));
    }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Direct3D11;
        public static bool usesReversedZBuffer => graphicsDeviceType != GraphicsDeviceType.OpenGLCore;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum GraphicsDeviceType { Direct3D11, OpenGLCore }
    public enum CameraEvent { AfterForwardOpaque }
    public enum BuiltinRenderTextureType { CameraTarget, Depth }

    public struct RenderTargetIdentifier
    {
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => default;
        public static implicit operator RenderTargetIdentifier(int nameID) => default;
        public static implicit operator RenderTargetIdentifier(Texture texture) => default;
    }

    // Copies and targets are nothing here, as nothing is rendered; the meshes it draws are kept.
    public sealed class CommandBuffer
    {
        internal readonly List<Drawn> draws = new List<Drawn>();

        public string name { get; set; }

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass) =>
            draws.Add(new Drawn { Mesh = mesh, Material = material, Points = Renderer.Place(mesh, matrix) });

        public void Clear() => draws.Clear();
        public void Release() => draws.Clear();
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) { }
        public void SetRenderTarget(RenderTargetIdentifier target) { }
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format) { }
        public void ReleaseTemporaryRT(int nameID) { }
    }
}

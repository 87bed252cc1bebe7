// Stands in for Unity's rendering: cameras, lights, renderers, meshes, materials, textures, terrain (plain holders).
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        /// <summary>The first enabled camera in an active object.</summary>
        public static Camera main
        {
            // Unlike Unity, which returns the first enabled camera tagged MainCamera, this stub
            // ignores tags, so any enabled camera in an active object can be returned.
            get
            {
                foreach (var c in World.Find(typeof(Camera), false))
                    if (((Camera)c).enabled) return (Camera)c;
                return null;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public bool allowHDR { get; set; } = true;
        public RenderTexture targetTexture { get; set; }
        public float aspect => targetTexture != null ? (float)targetTexture.width / targetTexture.height : (float)Screen.width / Screen.height;

        /// <summary>x and y 0 to 1 across the view, z metres in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float tanV = Mathf.Tan(0.5f * fieldOfView * Mathf.Deg2Rad);
            return new Vector3(0.5f + 0.5f * p.x / (p.z * tanV * aspect), 0.5f + 0.5f * p.y / (p.z * tanV), p.z);
        }
    }

    public sealed class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
    }

    public class Renderer : Component
    {
        MaterialPropertyBlock _block;

        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        /// <summary>
        /// A block here holds only colours, so no other property type that a Unity block can carry
        /// is copied.
        /// </summary>
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.colors.Clear();
            if (_block != null) foreach (var kv in _block.colors) properties.colors[kv.Key] = kv.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            _block = new MaterialPropertyBlock();
            foreach (var kv in properties.colors) _block.colors[kv.Key] = kv.Value;
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; }

        /// <summary>
        /// These bodies are empty, so the mesh keeps no vertices, colours, UVs or triangles, and
        /// bounds change only when set directly. Unity stores the data, and its RecalculateBounds
        /// fits bounds to the vertices.
        /// </summary>
        public void Clear() { }
        public void MarkDynamic() { }
        public void SetVertices(List<Vector3> inVertices) { }
        public void SetColors(List<Color> inColors) { }
        public void SetUVs(int channel, List<Vector2> uvs) { }
        public void SetTriangles(List<int> triangles, int submesh) { }
        public void RecalculateNormals() { }
        public void RecalculateBounds() { }
    }

    public class Material : Object { }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public void SetColor(string name, Color value) => colors[name] = value;
        public void SetColor(int nameID, Color value) => colors[Shader.names[nameID]] = value;
    }

    public static class Shader
    {
        internal static readonly List<string> names = new List<string>();
        internal static readonly Dictionary<string, Color> globals = new Dictionary<string, Color>();

        public static int PropertyToID(string name)
        {
            int id = names.IndexOf(name);
            if (id >= 0) return id;
            names.Add(name);
            return names.Count - 1;
        }

        public static void SetGlobalColor(int nameID, Color value) => globals[names[nameID]] = value;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }

    public sealed class Texture2D : Texture
    {
        Texture2D() { }

        /// <summary>
        /// The format and mipChain arguments are ignored here. Unity uses them to choose the pixel
        /// layout and whether mipmaps are made.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// Pixels are discarded here, unlike Unity, which stores them and uploads them on Apply.
        /// </summary>
        public void SetPixels32(Color32[] colors) { }
        public void Apply() { }
    }

    public enum RenderTextureFormat { ARGB32 = 0 }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }

        /// <summary>
        /// Create allocates nothing and always returns true, and the depth and format given to the
        /// constructor are ignored. Unity allocates the texture on the GPU and can return false.
        /// </summary>
        public bool Create() => true;
        public void Release() { }
    }

    public sealed class Font : Object { }

    public struct GradientColorKey
    {
        internal Color color;
        internal float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        internal float alpha;
        internal float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public sealed class Gradient
    {
        GradientColorKey[] _colorKeys = new GradientColorKey[0];
        GradientAlphaKey[] _alphaKeys = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            _colorKeys = colorKeys;
            _alphaKeys = alphaKeys;
        }
    }

    public struct Keyframe
    {
        internal float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
        }
    }

    public sealed class AnimationCurve
    {
        readonly Keyframe[] _keys;
        public AnimationCurve(params Keyframe[] keys) { _keys = keys; }
    }

    public sealed class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }

        /// <summary>Height above the terrain's origin; no heightmap is held, so it reads 0.</summary>
        public float SampleHeight(Vector3 worldPosition) => 0f;
    }

    public sealed class TerrainData : Object
    {
        public Vector3 size { get; set; }
        public TerrainLayer[] terrainLayers { get; set; } = new TerrainLayer[0];
        public int alphamapResolution { get; set; } = 16;

        /// <summary>
        /// Every weight returned is zero, unlike Unity, which returns the stored weight of each
        /// layer for the area asked for.
        /// </summary>
        public float[,,] GetAlphamaps(int x, int y, int width, int height) => new float[height, width, terrainLayers.Length];
    }

    public sealed class TerrainLayer : Object { }

    public enum FontStyle { Normal = 0, Bold = 1 }
    public enum TextAnchor { UpperLeft = 0, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4 }
    public enum ScaleMode { ScaleToFit = 2 }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

// Stand-in for Unity's rendering types: meshes, materials, textures, sprites, renderers and lights hold their values; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }
    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Mesh : Object
    {
        /// <summary>
        /// The mesh arrays are plain public fields, so reading one gives the stored array itself
        /// and changing its elements changes the mesh. Unity's Mesh properties return a copy
        /// instead.
        /// </summary>
        public Vector3[] vertices = Array.Empty<Vector3>();
        public int[] triangles = Array.Empty<int>();
        public Vector2[] uv = Array.Empty<Vector2>();
        public BoneWeight[] boneWeights = Array.Empty<BoneWeight>();
        public Matrix4x4[] bindposes = Array.Empty<Matrix4x4>();
        public bool isReadable => true;
        public void MarkDynamic() { }
        /// <summary>
        /// RecalculateNormals and RecalculateBounds do nothing in this stub. Unity rebuilds the
        /// normals and bounds from the vertices.
        /// </summary>
        public void RecalculateNormals() { }
        public void RecalculateBounds() { }
        /// <summary>
        /// This gives the same four-vertex, two-triangle quad for every primitive type, named after
        /// the type. Unity's primitives each have their own mesh.
        /// </summary>
        internal static Mesh Primitive(PrimitiveType type) => new Mesh
        {
            name = type.ToString(),
            vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(.5f, .5f, 0), new Vector3(-.5f, .5f, 0) },
            triangles = new[] { 0, 2, 1, 0, 3, 2 }
        };
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new();
        /// <summary>
        /// Find always gives null in this stub. Unity returns the loaded shader of that name.
        /// </summary>
        public static Shader Find(string name) => null;
        public static int PropertyToID(string name) => ids.TryGetValue(name, out int id) ? id : ids[name] = ids.Count + 1;
    }

    public class Texture : Object
    {
        public int width, height;
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        public Texture2D(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite();
    }

    public class Material : Object
    {
        readonly HashSet<string> keywords = new();
        readonly Dictionary<string, float> floats = new();
        public Shader shader;
        public Color color = Color.white;
        public Texture mainTexture;
        public Vector2 mainTextureScale = new Vector2(1, 1), mainTextureOffset;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            name = source.name; shader = source.shader; color = source.color; mainTexture = source.mainTexture;
            mainTextureScale = source.mainTextureScale; mainTextureOffset = source.mainTextureOffset;
            keywords = new(source.keywords); floats = new(source.floats);
        }
        public void EnableKeyword(string k) => keywords.Add(k);
        public void SetFloat(string n, float v) => floats[n] = v;
    }

    public class MaterialPropertyBlock
    {
        readonly Dictionary<int, Color> colors = new();
        public void SetColor(int id, Color c) => colors[id] = c;
    }

    /// <summary>
    /// mesh returns the shared mesh itself here. Unity's MeshFilter.mesh makes a copy on first
    /// access and assigns it.
    /// </summary>
    public class MeshFilter : Component { public Mesh sharedMesh; public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } }

    public class Renderer : Component
    {
        public Material[] sharedMaterials = Array.Empty<Material>();
        public bool enabled = true;
        public MaterialPropertyBlock propertyBlock;
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        public Material material
        {
            get { if (sharedMaterial && !owned) { sharedMaterial = new Material(sharedMaterial); owned = true; } return sharedMaterial; }
            set { sharedMaterial = value; owned = true; }
        }
        bool owned;
        public void SetPropertyBlock(MaterialPropertyBlock block) => propertyBlock = block;
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = Array.Empty<Transform>();
        public Transform rootBone;
        public Bounds localBounds;
        public SkinQuality quality;
        public bool updateWhenOffscreen;
    }

    public class Light : Behaviour
    {
        public LightType type;
        public Color color = Color.white;
        public float intensity = 1, range = 10, spotAngle = 30;
        public LightShadows shadows;
    }

    public class LODGroup : Component { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

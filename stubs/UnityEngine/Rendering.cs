// Stand-in for Unity's rendering, animation and IMGUI types (UnityEngine.Mesh, Material, Texture2D,
// RenderTexture, Camera, Light, Renderer, Animator, GUI, Canvas, RectTransform ...): plain holders,
// nothing is drawn. They store what the mod writes and compute what it reads back (mesh bounds and
// normals, decoded image sizes).
using System;
using System.Collections.Generic;
using StbImageSharp;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, DXT1 = 10, DXT5 = 12 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }

    [Flags]
    public enum CopyTextureSupport { None = 0, Basic = 1, Copy3D = 2, DifferentTypes = 4, TextureToRT = 8, RTToTexture = 16 }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public struct BoneWeight
    {
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
    }

    public class Mesh : Object
    {
        private sealed class BlendShape
        {
            public string name;
            public float weight;
            public Vector3[] deltaVertices, deltaNormals, deltaTangents;
        }

        private Vector3[] verts = new Vector3[0];
        private Vector3[] norms = new Vector3[0];
        private Vector2[] uvs = new Vector2[0];
        private Color32[] cols = new Color32[0];
        private Matrix4x4[] binds = new Matrix4x4[0];
        private BoneWeight[] weights = new BoneWeight[0];
        private List<int[]> subMeshes = new List<int[]> { new int[0] };
        private readonly List<BlendShape> shapes = new List<BlendShape>();

        public Mesh()
        {
        }

        // Like Unity, arrays are copied both ways.
        private static T[] Copy<T>(T[] a)
        {
            return a == null ? new T[0] : (T[])a.Clone();
        }

        public Vector3[] vertices { get { return Copy(verts); } set { verts = Copy(value); } }
        public Vector2[] uv { get { return Copy(uvs); } set { uvs = Copy(value); } }
        public Color32[] colors32 { get { return Copy(cols); } set { cols = Copy(value); } }
        public Matrix4x4[] bindposes { get { return Copy(binds); } set { binds = Copy(value); } }
        public BoneWeight[] boneWeights { get { return Copy(weights); } set { weights = Copy(value); } }
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        public int vertexCount { get { return verts.Length; } }
        /// <summary>
        /// Always true in this stub, while in Unity a mesh that was uploaded as no longer readable
        /// reports false.
        /// </summary>
        public bool isReadable { get { return true; } }
        public int blendShapeCount { get { return shapes.Count; } }

        // All submeshes' triangles, one after the other; setting makes a single submesh.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var s in subMeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                subMeshes = new List<int[]> { Copy(value) };
            }
        }

        public int subMeshCount
        {
            get { return subMeshes.Count; }
            set
            {
                while (subMeshes.Count < value) subMeshes.Add(new int[0]);
                if (subMeshes.Count > value) subMeshes.RemoveRange(value, subMeshes.Count - value);
            }
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            verts = inVertices.ToArray();
        }

        public void SetNormals(List<Vector3> inNormals)
        {
            norms = inNormals.ToArray();
        }

        // Only channel 0 (uv) is kept.
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel == 0) this.uvs = uvs.ToArray();
        }

        /// <summary>
        /// A submesh index past the end grows the submesh list here, unlike Unity, which rejects an
        /// out-of-range index with an error and sets nothing.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh)
        {
            if (submesh >= subMeshes.Count) subMeshCount = submesh + 1;
            subMeshes[submesh] = triangles.ToArray();
        }

        public void MarkDynamic()
        {
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Vector3 min = verts[0], max = verts[0];
            foreach (var v in verts)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Each vertex gets the average of the unit normals of the faces that use it.
        public void RecalculateNormals()
        {
            var sum = new Vector3[verts.Length];
            foreach (var s in subMeshes)
            {
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 a = verts[s[i]], b = verts[s[i + 1]], c = verts[s[i + 2]];
                    Vector3 n = Vector3.Cross(b - a, c - a).normalized;
                    sum[s[i]] = sum[s[i]] + n;
                    sum[s[i + 1]] = sum[s[i + 1]] + n;
                    sum[s[i + 2]] = sum[s[i + 2]] + n;
                }
            }
            for (int i = 0; i < sum.Length; i++) sum[i] = sum[i].normalized;
            norms = sum;
        }

        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            shapes.Add(new BlendShape
            {
                name = shapeName,
                weight = frameWeight,
                deltaVertices = Copy(deltaVertices),
                deltaNormals = Copy(deltaNormals),
                deltaTangents = Copy(deltaTangents),
            });
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

        private Shader()
        {
        }

        // Every name is "found"; the same name gives the same shader.
        public static Shader Find(string name)
        {
            Shader s;
            if (!found.TryGetValue(name, out s))
            {
                s = new Shader { name = name };
                found[name] = s;
            }
            return s;
        }
    }

    public class Material : Object
    {
        // Properties a lit shader is taken to have, whether or not they have been set.
        private static readonly HashSet<string> known = new HashSet<string>
        {
            "_Color", "_BaseColor", "_MainTex", "_BaseColorMap", "_EmissiveColor", "_EmissionColor",
        };

        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, Vector2> offsets = new Dictionary<string, Vector2>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            colors = new Dictionary<string, Color>(source.colors);
            floats = new Dictionary<string, float>(source.floats);
            textures = new Dictionary<string, Texture>(source.textures);
            offsets = new Dictionary<string, Vector2>(source.offsets);
            keywords = new HashSet<string>(source.keywords);
        }

        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }

        /// <summary>
        /// The answer comes from the fixed list and from values set so far, not from the shader as
        /// in Unity, so any material, whatever its shader, seems to have those six properties.
        /// </summary>
        public bool HasProperty(string name)
        {
            return known.Contains(name) || colors.ContainsKey(name) || floats.ContainsKey(name)
                || textures.ContainsKey(name) || offsets.ContainsKey(name);
        }

        public void SetColor(string name, Color value)
        {
            colors[name] = value;
        }

        // Unset colours: white for the base colours (the shaders' default), else black.
        public Color GetColor(string name)
        {
            Color c;
            if (colors.TryGetValue(name, out c)) return c;
            return name == "_Color" || name == "_BaseColor" ? Color.white : new Color(0f, 0f, 0f, 0f);
        }

        public void SetFloat(string name, float value)
        {
            floats[name] = value;
        }

        public void SetTexture(string name, Texture value)
        {
            textures[name] = value;
        }

        public Texture GetTexture(string name)
        {
            Texture t;
            return textures.TryGetValue(name, out t) ? t : null;
        }

        public void SetTextureOffset(string name, Vector2 value)
        {
            offsets[name] = value;
        }

        public void EnableKeyword(string keyword)
        {
            keywords.Add(keyword);
        }
    }

    public class MaterialPropertyBlock
    {
        internal Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public void SetColor(string name, Color value)
        {
            colors[name] = value;
        }

        public Color GetColor(string name)
        {
            Color c;
            return colors.TryGetValue(name, out c) ? c : new Color(0f, 0f, 0f, 0f);
        }
    }

    public class Texture : Object
    {
        public int width { get; protected internal set; }
        public int height { get; protected internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public class Texture2D : Texture
    {
        internal Color32[] pixels;

        public TextureFormat format { get; internal set; }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            pixels = new Color32[width * height];
        }

        private static byte ToByte(float f)
        {
            return (byte)Math.Round(Math.Clamp(f, 0f, 1f) * 255f);
        }

        // Rows from the bottom up, like Unity.
        public void SetPixels(Color[] colors)
        {
            for (int i = 0; i < pixels.Length && i < colors.Length; i++)
            {
                Color c = colors[i];
                pixels[i] = new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        }

        // Uploading to the GPU: nothing to do here.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }

        /// <summary>
        /// Only the reported format changes here; the stored pixels stay as they were, while Unity
        /// re-encodes the texture data.
        /// </summary>
        public void Compress(bool highQuality)
        {
            format = format == TextureFormat.RGB24 ? TextureFormat.DXT1 : TextureFormat.DXT5;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            return LoadImage(tex, data, false);
        }

        // PNG or JPEG through StbImageSharp; the texture takes the image's size. Bytes that are no
        // image give false and leave the texture as it was.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length == 0) return false;
            ImageResult img;
            try
            {
                img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            if (img == null || img.Width <= 0 || img.Height <= 0) return false;

            int w = img.Width, h = img.Height;
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                // Stb gives the top row first; Unity keeps the bottom row first.
                int src = (h - 1 - y) * w * 4;
                for (int x = 0; x < w; x++, src += 4)
                    px[y * w + x] = new Color32(img.Data[src], img.Data[src + 1], img.Data[src + 2], img.Data[src + 3]);
            }
            tex.width = w;
            tex.height = h;
            tex.pixels = px;
            return true;
        }
    }

    public struct RenderTextureDescriptor
    {
        public int width { get; set; }
        public int height { get; set; }
        public GraphicsFormat graphicsFormat { get; set; }
        public int depthBufferBits { get; set; }
        public int msaaSamples { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }

        /// <summary>
        /// colorFormat is ignored here and every descriptor gets R8G8B8A8_SRGB, unlike Unity, which
        /// derives the graphics format from colorFormat.
        /// </summary>
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits)
        {
            this.width = width;
            this.height = height;
            graphicsFormat = GraphicsFormat.R8G8B8A8_SRGB;
            this.depthBufferBits = depthBufferBits;
            msaaSamples = 1;
            useMipMap = false;
            autoGenerateMips = true;
        }
    }

    public class RenderTexture : Texture
    {
        private RenderTextureDescriptor desc;
        private bool created;

        public static RenderTexture active { get; set; }

        public RenderTexture(RenderTextureDescriptor desc)
        {
            this.desc = desc;
            width = desc.width;
            height = desc.height;
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
            : this(new RenderTextureDescriptor(width, height, format, depth))
        {
        }

        public RenderTextureDescriptor descriptor { get { return desc; } }
        public int antiAliasing { get { return desc.msaaSamples; } }
        public GraphicsFormat graphicsFormat { get { return desc.graphicsFormat; } }

        public bool Create()
        {
            created = true;
            return true;
        }

        public void Release()
        {
            created = false;
        }

        public void GenerateMips()
        {
        }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// A fixed answer in this stub; Unity reports what the running device supports.
        /// </summary>
        public static CopyTextureSupport copyTextureSupport { get { return CopyTextureSupport.Basic; } }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 here, whatever the display, unlike Unity's real screen size;
        /// Camera.aspect falls back to this 16:9 ratio, about 1.78, until an aspect is set.
        /// </summary>
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    // GPU copies and clears: callable, nothing to do.
    public static class Graphics
    {
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
        {
        }

        public static void Blit(Texture source, RenderTexture dest)
        {
        }
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f)
        {
        }
    }

    public class Camera : Behaviour
    {
        private float aspectSet;

        public int cullingMask { get; set; } = -1;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public bool useOcclusionCulling { get; set; } = true;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public RenderTexture targetTexture { get; set; }
        public float fieldOfView { get; set; } = 60f;

        // The screen's aspect until one is set.
        public float aspect
        {
            get { return aspectSet > 0f ? aspectSet : (float)Screen.width / Screen.height; }
            set { aspectSet = value; }
        }

        // Like Unity: the settings, and the other camera's place and layer.
        public void CopyFrom(Camera other)
        {
            cullingMask = other.cullingMask;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            depth = other.depth;
            clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor;
            useOcclusionCulling = other.useOcclusionCulling;
            rect = other.rect;
            targetTexture = other.targetTexture;
            fieldOfView = other.fieldOfView;
            aspectSet = other.aspectSet;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            gameObject.layer = other.gameObject.layer;
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        private MaterialPropertyBlock[] blocks = new MaterialPropertyBlock[0];

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get { return materials.Length > 0 ? materials[0] : null; }
            set
            {
                if (materials.Length == 0) materials = new Material[1];
                materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])materials.Clone(); }
            set { materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        }

        // The block's values are copied, as Unity does.
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (materialIndex >= blocks.Length) Array.Resize(ref blocks, materialIndex + 1);
            var copy = new MaterialPropertyBlock();
            if (properties != null) copy.colors = new Dictionary<string, Color>(properties.colors);
            blocks[materialIndex] = copy;
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            properties.colors.Clear();
            if (materialIndex < blocks.Length && blocks[materialIndex] != null)
                foreach (var kv in blocks[materialIndex].colors) properties.colors[kv.Key] = kv.Value;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private Transform[] boneList = new Transform[0];
        private float[] shapeWeights = new float[0];

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; } = SkinQuality.Auto;
        public Bounds localBounds { get; set; }

        public Transform[] bones
        {
            get { return (Transform[])boneList.Clone(); }
            set { boneList = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        }

        public float GetBlendShapeWeight(int index)
        {
            return index < shapeWeights.Length ? shapeWeights[index] : 0f;
        }

        public void SetBlendShapeWeight(int index, float value)
        {
            if (index >= shapeWeights.Length) Array.Resize(ref shapeWeights, index + 1);
            shapeWeights[index] = value;
        }
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();

        public void SetBool(string name, bool value)
        {
            bools[name] = value;
        }

        // A trigger is a bool that stays set (no state machine consumes it here).
        public void SetTrigger(string name)
        {
            bools[name] = true;
        }
    }

    public class GUIStyle
    {
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public int fontSize { get; set; }

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontStyle = other.fontStyle;
            fontSize = other.fontSize;
        }
    }

    public class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin { get; set; } = new GUISkin();
        public static int depth { get; set; }
        public static Color color { get; set; } = Color.white;

        // Drawing: nothing to do here.
        public static void Label(Rect position, string text, GUIStyle style)
        {
        }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.WorldSpace;
        public int sortingOrder { get; set; }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }
    }
}

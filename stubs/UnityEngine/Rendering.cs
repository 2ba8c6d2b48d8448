// Stand-in for UnityEngine's rendering types (Texture2D, RenderTexture, Sprite, Material, Shader, Mesh,
// Renderer, Camera, Light, Canvas, Font, GL, Graphics ...): they hold their values and render nothing.
// Camera projections (ScreenPointToRay, WorldToScreenPoint) are computed for real.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, YUY2 = 21, BC4 = 26, BC5 = 27, BC6H = 24, BC7 = 25, DXT1Crunched = 28, DXT5Crunched = 29, PVRTC_RGB2 = 30, PVRTC_RGBA2 = 31, PVRTC_RGB4 = 32, PVRTC_RGBA4 = 33, ETC_RGB4 = 34, EAC_R = 41, ETC2_RGB = 45, ETC2_RGBA8 = 47, ASTC_4x4 = 48, ASTC_6x6 = 50, ASTC_8x8 = 51, RG16 = 62, R8 = 63 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7, ARGB2101010 = 8, DefaultHDR = 9, ARGB64 = 10, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16, ARGBInt = 17, RGInt = 18, RInt = 19, BGRA32 = 20, RGB111110Float = 22, RG32 = 23, RGBAUShort = 24, RG16 = 25 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum RenderTextureMemoryless { None = 0, Color = 1, Depth = 2, MSAA = 4 }
    public enum VRTextureUsage { None, OneEye, TwoEyes, DeviceSpecific }
    public enum SpriteMeshType { FullRect, Tight }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit, Forward, DeferredLighting, DeferredShading }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc }
    public enum LightShadows { None, Hard, Soft }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center, Right }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }
    public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public enum LineAlignment { View, TransformZ, Local = 1 }
    public enum ShadowQuality { Disable, HardOnly, All }
    public enum AnisotropicFiltering { Disable, Enable, ForceEnable }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int mipmapCount { get; protected set; } = 1;
        public bool isReadable { get; set; } = true;
        public Rendering.TextureDimension dimension { get; set; } = Rendering.TextureDimension.Tex2D;
        public IntPtr GetNativeTexturePtr() => IntPtr.Zero;
        public uint updateCount { get; protected set; }
        public void IncrementUpdateCount() { updateCount++; }
    }

    public class Texture2D : Texture
    {
        Color32[] pixels;
        public TextureFormat format { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Init(width, height, textureFormat); }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) { Init(width, height, textureFormat); }
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear) { Init(width, height, textureFormat); }
        void Init(int w, int h, TextureFormat f) { base.width = w; base.height = h; format = f; pixels = new Color32[Math.Max(0, w * h)]; }
        public static Texture2D whiteTexture => Filled(Color.white);
        public static Texture2D normalTexture => Filled(new Color(0.5f, 0.5f, 1f));
        static Texture2D Filled(Color c) { var t = new Texture2D(4, 4); t.SetPixels(Enumerable.Repeat(c, 16).ToArray()); return t; }
        public bool Reinitialize(int width, int height) { Init(width, height, format); return true; }
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap) { Init(width, height, format); return true; }
        public bool Resize(int width, int height) => Reinitialize(width, height);
        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap) => Reinitialize(width, height, format, hasMipMap);
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public Color GetPixelBilinear(float u, float v) => GetPixel((int)(u * (width - 1)), (int)(v * (height - 1)));
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
        public Color[] GetPixels() => pixels.Select(p => (Color)p).ToArray();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight) { var r = new Color[blockWidth * blockHeight]; for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = GetPixel(x + i, y + j); return r; }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels(Color[] colors) { for (int i = 0; i < Math.Min(colors.Length, pixels.Length); i++) pixels[i] = colors[i]; }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors) { for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]); }
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < Math.Min(colors.Length, pixels.Length); i++) pixels[i] = colors[i]; }
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors) { for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]); }
        public byte[] GetRawTextureData() { var b = new byte[pixels.Length * 4]; for (int i = 0; i < pixels.Length; i++) { b[i * 4] = pixels[i].r; b[i * 4 + 1] = pixels[i].g; b[i * 4 + 2] = pixels[i].b; b[i * 4 + 3] = pixels[i].a; } return b; }
        public Unity.Collections.NativeArray<T> GetRawTextureData<T>() where T : struct => new Unity.Collections.NativeArray<T>(pixels.Length * 4 / System.Runtime.InteropServices.Marshal.SizeOf(typeof(T)), Unity.Collections.Allocator.None);
        public void LoadRawTextureData(byte[] data) { int bpp = format == TextureFormat.RGB24 ? 3 : format == TextureFormat.Alpha8 || format == TextureFormat.R8 ? 1 : 4; for (int i = 0; i < pixels.Length && (i + 1) * bpp <= data.Length; i++) pixels[i] = bpp == 1 ? new Color32(data[i], data[i], data[i], 255) : new Color32(data[i * bpp], data[i * bpp + 1], data[i * bpp + 2], bpp == 4 ? data[i * bpp + 3] : (byte)255); }
        public void SetPixelData(byte[] data, int mipLevel) { if (mipLevel == 0) LoadRawTextureData(data); }
        public void LoadRawTextureData(IntPtr data, int size) { var b = new byte[size]; System.Runtime.InteropServices.Marshal.Copy(data, b, 0, size); LoadRawTextureData(b); }
        public void LoadRawTextureData<T>(Unity.Collections.NativeArray<T> data) where T : struct { }
        public void Apply() { IncrementUpdateCount(); }
        public void Apply(bool updateMipmaps) => Apply();
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) => Apply();
        public void ReadPixels(Rect source, int destX, int destY) { }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) { }
        public void Compress(bool highQuality) { }
        public static Texture2D CreateExternalTexture(int width, int height, TextureFormat format, bool mipChain, bool linear, IntPtr nativeTex) => new Texture2D(width, height, format, mipChain);
        public Rect[] PackTextures(Texture2D[] textures, int padding, int maximumAtlasSize) => textures.Select(t => new Rect(0, 0, 1, 1)).ToArray();
        public Rect[] PackTextures(Texture2D[] textures, int padding) => PackTextures(textures, padding, 2048);
    }

    public class Cubemap : Texture { }
    public class Texture3D : Texture { }
    public class Texture2DArray : Texture { }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { base.width = width; base.height = height; this.depth = depth; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { this.format = format; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : this(width, height, depth, format) { }
        public RenderTexture(RenderTexture textureToCopy) : this(textureToCopy.width, textureToCopy.height, textureToCopy.depth, textureToCopy.format) { }
        public RenderTexture(RenderTextureDescriptor desc) : this(desc.width, desc.height, desc.depthBufferBits, desc.colorFormat) { }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public bool enableRandomWrite { get; set; }
        public bool sRGB => true;
        public RenderTextureMemoryless memorylessMode { get; set; }
        public VRTextureUsage vrUsage { get; set; }
        public RenderTextureDescriptor descriptor => new RenderTextureDescriptor(width, height, format, depth);
        public RenderBuffer colorBuffer => default;
        public RenderBuffer depthBuffer => default;
        public static RenderTexture active { get; set; }
        public bool Create() => true;
        public void Release() { }
        public bool IsCreated() => true;
        public void DiscardContents() { }
        public static RenderTexture GetTemporary(int width, int height) => new RenderTexture(width, height, 0);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => new RenderTexture(width, height, depthBuffer);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer, format);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture(width, height, depthBuffer, format);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing) => new RenderTexture(width, height, depthBuffer, format) { antiAliasing = antiAliasing };
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing,
            RenderTextureMemoryless memorylessMode, VRTextureUsage vrUsage) => new RenderTexture(width, height, depthBuffer, format) { antiAliasing = antiAliasing, memorylessMode = memorylessMode, vrUsage = vrUsage };
        public static RenderTexture GetTemporary(RenderTextureDescriptor desc) => new RenderTexture(desc);
        public static void ReleaseTemporary(RenderTexture temp) { }
    }
    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height) : this(width, height, RenderTextureFormat.Default, 0) { }
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat) : this(width, height, colorFormat, 0) { }
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits) { this.width = width; this.height = height; this.colorFormat = colorFormat; this.depthBufferBits = depthBufferBits; msaaSamples = 1; volumeDepth = 1; sRGB = true; useMipMap = false; autoGenerateMips = true; enableRandomWrite = false; dimension = Rendering.TextureDimension.Tex2D; }
        public int width { get; set; }
        public int height { get; set; }
        public int msaaSamples { get; set; }
        public int volumeDepth { get; set; }
        public RenderTextureFormat colorFormat { get; set; }
        public int depthBufferBits { get; set; }
        public bool sRGB { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public bool enableRandomWrite { get; set; }
        public Rendering.TextureDimension dimension { get; set; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0));
        public Vector2[] vertices => new[] { new Vector2(0, 0), new Vector2(0, rect.height), new Vector2(rect.width, rect.height), new Vector2(rect.width, 0) };
        public ushort[] triangles => new ushort[] { 0, 1, 2, 2, 3, 0 };
        public Vector2[] uv => new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
        public bool packed => false;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) => new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, border = border, name = texture?.name };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border, bool generateFallbackPhysicsShape) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, border);
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        public static Shader Find(string name) => new Shader { name = name };
        public static int PropertyToID(string name) { lock (ids) { if (!ids.TryGetValue(name, out var id)) ids[name] = id = ids.Count + 1; return id; } }
        public bool isSupported => true;
        public int renderQueue => 2000;
        public static void EnableKeyword(string keyword) { }
        public static void DisableKeyword(string keyword) { }
        public static bool IsKeywordEnabled(string keyword) => false;
        public static void SetGlobalFloat(string name, float value) { globals[PropertyToID(name)] = value; }
        public static void SetGlobalFloat(int id, float value) { globals[id] = value; }
        public static void SetGlobalInt(string name, int value) { globals[PropertyToID(name)] = value; }
        public static void SetGlobalInt(int id, int value) { globals[id] = value; }
        public static void SetGlobalColor(string name, Color value) { globals[PropertyToID(name)] = value; }
        public static void SetGlobalColor(int id, Color value) { globals[id] = value; }
        public static void SetGlobalVector(string name, Vector4 value) { globals[PropertyToID(name)] = value; }
        public static void SetGlobalVector(int id, Vector4 value) { globals[id] = value; }
        public static void SetGlobalMatrix(string name, Matrix4x4 value) { globals[PropertyToID(name)] = value; }
        public static void SetGlobalMatrix(int id, Matrix4x4 value) { globals[id] = value; }
        public static void SetGlobalTexture(string name, Texture value) { globals[PropertyToID(name)] = value; }
        public static void SetGlobalTexture(int id, Texture value) { globals[id] = value; }
        static readonly Dictionary<int, object> globals = new Dictionary<int, object>();
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> props = new Dictionary<int, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; name = shader?.name; }
        public Material(Material source) { shader = source.shader; foreach (var kv in source.props) props[kv.Key] = kv.Value; foreach (var k in source.keywords) keywords.Add(k); renderQueue = source.renderQueue; name = source.name; }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        T Get<T>(int id, T def) => props.TryGetValue(id, out var v) && v is T t ? t : def;
        public bool HasProperty(string name) => props.ContainsKey(Shader.PropertyToID(name));
        public bool HasProperty(int id) => props.ContainsKey(id);
        public void SetColor(string name, Color value) => props[Shader.PropertyToID(name)] = value;
        public void SetColor(int id, Color value) => props[id] = value;
        public Color GetColor(string name) => Get(Shader.PropertyToID(name), Color.white);
        public Color GetColor(int id) => Get(id, Color.white);
        public void SetFloat(string name, float value) => props[Shader.PropertyToID(name)] = value;
        public void SetFloat(int id, float value) => props[id] = value;
        public float GetFloat(string name) => Get(Shader.PropertyToID(name), 0f);
        public float GetFloat(int id) => Get(id, 0f);
        public void SetInt(string name, int value) => props[Shader.PropertyToID(name)] = (float)value;
        public void SetInt(int id, int value) => props[id] = (float)value;
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int id) => (int)GetFloat(id);
        public void SetInteger(string name, int value) => SetInt(name, value);
        public void SetInteger(int id, int value) => SetInt(id, value);
        public void SetVector(string name, Vector4 value) => props[Shader.PropertyToID(name)] = value;
        public void SetVector(int id, Vector4 value) => props[id] = value;
        public Vector4 GetVector(string name) => Get(Shader.PropertyToID(name), Vector4.zero);
        public Vector4 GetVector(int id) => Get(id, Vector4.zero);
        public void SetMatrix(string name, Matrix4x4 value) => props[Shader.PropertyToID(name)] = value;
        public void SetMatrix(int id, Matrix4x4 value) => props[id] = value;
        public Matrix4x4 GetMatrix(string name) => Get(Shader.PropertyToID(name), Matrix4x4.identity);
        public void SetTexture(string name, Texture value) => props[Shader.PropertyToID(name)] = value;
        public void SetTexture(int id, Texture value) => props[id] = value;
        public Texture GetTexture(string name) => Get<Texture>(Shader.PropertyToID(name), null);
        public Texture GetTexture(int id) => Get<Texture>(id, null);
        public void SetTextureOffset(string name, Vector2 value) => props[Shader.PropertyToID(name + "_ST_offset")] = value;
        public Vector2 GetTextureOffset(string name) => Get(Shader.PropertyToID(name + "_ST_offset"), Vector2.zero);
        public void SetTextureScale(string name, Vector2 value) => props[Shader.PropertyToID(name + "_ST_scale")] = value;
        public Vector2 GetTextureScale(string name) => Get(Shader.PropertyToID(name + "_ST_scale"), Vector2.one);
        public void SetFloatArray(string name, float[] values) => props[Shader.PropertyToID(name)] = values;
        public void SetFloatArray(int id, float[] values) => props[id] = values;
        public void SetVectorArray(string name, Vector4[] values) => props[Shader.PropertyToID(name)] = values;
        public void SetVectorArray(int id, Vector4[] values) => props[id] = values;
        public void SetBuffer(string name, ComputeBuffer value) => props[Shader.PropertyToID(name)] = value;
        public void SetBuffer(int id, ComputeBuffer value) => props[id] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public bool SetPass(int pass) => true;
    }
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> props = new Dictionary<int, object>();
        public bool isEmpty => props.Count == 0;
        public void Clear() => props.Clear();
        public void SetColor(string name, Color value) => props[Shader.PropertyToID(name)] = value;
        public void SetColor(int id, Color value) => props[id] = value;
        public Color GetColor(string name) => props.TryGetValue(Shader.PropertyToID(name), out var v) && v is Color c ? c : Color.clear;
        public Color GetColor(int id) => props.TryGetValue(id, out var v) && v is Color c ? c : Color.clear;
        public void SetFloat(string name, float value) => props[Shader.PropertyToID(name)] = value;
        public void SetFloat(int id, float value) => props[id] = value;
        public float GetFloat(string name) => props.TryGetValue(Shader.PropertyToID(name), out var v) && v is float f ? f : 0f;
        public float GetFloat(int id) => props.TryGetValue(id, out var v) && v is float f ? f : 0f;
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int id, int value) => SetFloat(id, value);
        public void SetVector(string name, Vector4 value) => props[Shader.PropertyToID(name)] = value;
        public void SetVector(int id, Vector4 value) => props[id] = value;
        public Vector4 GetVector(string name) => props.TryGetValue(Shader.PropertyToID(name), out var v) && v is Vector4 c ? c : Vector4.zero;
        public void SetMatrix(string name, Matrix4x4 value) => props[Shader.PropertyToID(name)] = value;
        public void SetMatrix(int id, Matrix4x4 value) => props[id] = value;
        public void SetTexture(string name, Texture value) => props[Shader.PropertyToID(name)] = value;
        public void SetTexture(int id, Texture value) => props[id] = value;
        public Texture GetTexture(string name) => props.TryGetValue(Shader.PropertyToID(name), out var v) ? v as Texture : null;
        public void SetFloatArray(string name, float[] values) => props[Shader.PropertyToID(name)] = values;
        public void SetFloatArray(int id, float[] values) => props[id] = values;
        public void SetVectorArray(string name, Vector4[] values) => props[Shader.PropertyToID(name)] = values;
        public void SetVectorArray(int id, Vector4[] values) => props[id] = values;
        public void SetBuffer(string name, ComputeBuffer value) => props[Shader.PropertyToID(name)] = value;
        public void SetBuffer(int id, ComputeBuffer value) => props[id] = value;
    }

    public enum ComputeBufferType { Default = 0, Raw = 1, Append = 2, Counter = 4, Constant = 8, Structured = 16, IndirectArguments = 256 }
    public sealed class ComputeBuffer : IDisposable
    {
        Array data;
        public ComputeBuffer(int count, int stride) { this.count = count; this.stride = stride; }
        public ComputeBuffer(int count, int stride, ComputeBufferType type) : this(count, stride) { }
        public int count { get; }
        public int stride { get; }
        public bool IsValid() => true;
        public void SetData(Array data) { this.data = (Array)data.Clone(); }
        public void SetData<T>(List<T> data) where T : struct { this.data = data.ToArray(); }
        public void SetData(Array data, int managedBufferStartIndex, int computeBufferStartIndex, int count) { this.data = (Array)data.Clone(); }
        public void SetData<T>(Unity.Collections.NativeArray<T> data) where T : struct { }
        public void GetData(Array dest) { if (data != null) Array.Copy(data, dest, Math.Min(data.Length, dest.Length)); }
        public void Release() { data = null; }
        public void Dispose() => Release();
    }

    public class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0]; int[][] m_Tris = { new int[0] };
        public Mesh() { }
        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set { m_Vertices = (Vector3[])value.Clone(); } }
        public int vertexCount => m_Vertices.Length;
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector4[] tangents { get; set; } = new Vector4[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Vector2[] uv2 { get; set; } = new Vector2[0];
        public Vector2[] uv3 { get; set; } = new Vector2[0];
        public Vector2[] uv4 { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public Color32[] colors32 { get; set; } = new Color32[0];
        public int[] triangles { get => m_Tris.SelectMany(t => t).ToArray(); set { m_Tris = new[] { (int[])value.Clone() }; } }
        public int subMeshCount { get => m_Tris.Length; set { var n = new int[Math.Max(value, 0)][]; for (int i = 0; i < n.Length; i++) n[i] = i < m_Tris.Length ? m_Tris[i] : new int[0]; m_Tris = n; } }
        public Bounds bounds { get; set; }
        public bool isReadable => true;
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetVertices(Vector3[] inVertices, int start, int length) => vertices = inVertices.Skip(start).Take(length).ToArray();
        public void SetVertices<T>(Unity.Collections.NativeArray<T> inVertices) where T : struct { }
        public void GetVertices(List<Vector3> vertices) { vertices.Clear(); vertices.AddRange(m_Vertices); }
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        public void GetNormals(List<Vector3> n) { n.Clear(); n.AddRange(normals); }
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
        public void SetColors(List<Color32> inColors) => colors32 = inColors.ToArray();
        public void SetColors(Color[] inColors) => colors = inColors;
        public void SetColors(Color32[] inColors) => colors32 = inColors;
        public void SetColors(Color32[] inColors, int start, int length) => colors32 = inColors.Skip(start).Take(length).ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) { var a = uvs.ToArray(); if (channel == 0) uv = a; else if (channel == 1) uv2 = a; else if (channel == 2) uv3 = a; else uv4 = a; }
        public void SetUVs(int channel, Vector2[] uvs) { if (channel == 0) uv = uvs; else if (channel == 1) uv2 = uvs; else if (channel == 2) uv3 = uvs; else uv4 = uvs; }
        public void SetUVs(int channel, List<Vector3> uvs) { }
        public void SetUVs(int channel, List<Vector4> uvs) { }
        public void GetUVs(int channel, List<Vector2> uvs) { uvs.Clear(); uvs.AddRange(channel == 0 ? uv : channel == 1 ? uv2 : channel == 2 ? uv3 : uv4); }
        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds) { if (submesh >= m_Tris.Length) subMeshCount = submesh + 1; m_Tris[submesh] = (int[])triangles.Clone(); }
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetTriangles(triangles.ToArray(), submesh);
        public Rendering.IndexFormat indexFormat { get; set; }
        public void SetIndexBufferParams(int indexCount, Rendering.IndexFormat format) => indexFormat = format;
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetTriangles(indices, submesh);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds) => SetTriangles(indices, submesh);
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh) => SetTriangles(indices.ToArray(), submesh);
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds) => SetTriangles(indices.ToArray(), submesh);
        public void SetIndices(int[] indices, int indicesStart, int indicesLength, MeshTopology topology, int submesh, bool calculateBounds) => SetTriangles(indices.Skip(indicesStart).Take(indicesLength).ToArray(), submesh);
        public int[] GetTriangles(int submesh) => (int[])m_Tris[submesh].Clone();
        public void GetTriangles(List<int> triangles, int submesh) { triangles.Clear(); triangles.AddRange(m_Tris[submesh]); }
        public int[] GetIndices(int submesh) => GetTriangles(submesh);
        public MeshTopology GetTopology(int submesh) => MeshTopology.Triangles;
        public void Clear() { m_Vertices = new Vector3[0]; m_Tris = new[] { new int[0] }; normals = new Vector3[0]; uv = new Vector2[0]; colors = new Color[0]; colors32 = new Color32[0]; }
        public void Clear(bool keepVertexLayout) => Clear();
        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero); foreach (var v in m_Vertices) b.Encapsulate(v); bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length]; var t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3) { var f = Vector3.Cross(m_Vertices[t[i + 1]] - m_Vertices[t[i]], m_Vertices[t[i + 2]] - m_Vertices[t[i]]); n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f; }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized; normals = n;
        }
        public void UploadMeshData(bool markNoLongerReadable) { }
        public void CombineMeshes(CombineInstance[] combine) => CombineMeshes(combine, true, true);
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var verts = new List<Vector3>(); var tris = new List<int>();
            foreach (var ci in combine) { if (ci.mesh == null) continue; int off = verts.Count; verts.AddRange(ci.mesh.m_Vertices.Select(v => useMatrices ? ci.transform.MultiplyPoint3x4(v) : v)); tris.AddRange(ci.mesh.triangles.Select(i => i + off)); }
            vertices = verts.ToArray(); triangles = tris.ToArray(); RecalculateBounds();
        }
    }
    public struct CombineInstance { public Mesh mesh { get; set; } public int subMeshIndex { get; set; } public Matrix4x4 transform { get; set; } }

    public class Renderer : Component
    {
        Material[] m_Materials = new Material[0];
        public bool enabled { get; set; } = true;
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        // a renderer given no material hands out an instance of the engine's default material
        public Material material { get { if (m_Materials.Length == 0) m_Materials = new[] { new Material(Shader.Find("Default-Material")) }; return m_Materials[0]; } set => m_Materials = new[] { value }; }
        public Material sharedMaterial { get => m_Materials.Length > 0 ? m_Materials[0] : null; set => material = value; }
        public Material[] materials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])value.Clone(); }
        public Bounds bounds { get { var mf = GetComponent<MeshFilter>(); if (mf?.sharedMesh == null) return new Bounds(transform.position, Vector3.zero); var lb = mf.sharedMesh.bounds; var m = transform.localToWorldMatrix; var b = new Bounds(m.MultiplyPoint3x4(lb.center), Vector3.zero); var e = lb.extents; for (int i = 0; i < 8; i++) b.Encapsulate(m.MultiplyPoint3x4(lb.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z))); return b; } }
        public Bounds localBounds { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; }
        public bool forceRenderingOff { get; set; }
        MaterialPropertyBlock block;
        public void SetPropertyBlock(MaterialPropertyBlock properties) { block = properties; }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) { block = properties; }
        public void GetPropertyBlock(MaterialPropertyBlock dest) { }
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) { }
        public void GetMaterials(List<Material> m) { m.Clear(); m.AddRange(m_Materials); }
    }
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }
    public class MeshRenderer : Renderer { public Mesh additionalVertexStreams { get; set; } }
    public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh { get; set; } public void BakeMesh(Mesh mesh) { } }
    public sealed class SpriteRenderer : Renderer { public Sprite sprite { get; set; } public Color color { get; set; } = Color.white; public bool flipX { get; set; } public bool flipY { get; set; } public Vector2 size { get; set; } }
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get { if (sharedMesh == null) sharedMesh = new Mesh(); return sharedMesh; } set => sharedMesh = value; }
    }
    public sealed class LineRenderer : Renderer
    {
        Vector3[] pts = new Vector3[0];
        public int positionCount { get => pts.Length; set => Array.Resize(ref pts, value); }
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1;
        public float endWidth { get; set; } = 1;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public LineAlignment alignment { get; set; }
        public void SetPosition(int index, Vector3 position) => pts[index] = position;
        public Vector3 GetPosition(int index) => pts[index];
        public void SetWidth(float start, float end) { startWidth = start; endWidth = end; }
        public void SetColors(Color start, Color end) { startColor = start; endColor = end; }
    }
    public sealed class TrailRenderer : Renderer { public float time { get; set; } public void Clear() { } }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys { get; set; } = new GradientAlphaKey[0];
        public GradientMode mode { get; set; }
        public Color Evaluate(float time)
        {
            Color c = Color.white;
            if (colorKeys.Length > 0) { var ks = colorKeys.OrderBy(k => k.time).ToArray(); c = ks[0].color; for (int i = 0; i < ks.Length - 1; i++) if (time >= ks[i].time && time <= ks[i + 1].time) { c = Color.Lerp(ks[i].color, ks[i + 1].color, (time - ks[i].time) / Math.Max(1e-6f, ks[i + 1].time - ks[i].time)); break; } if (time > ks[ks.Length - 1].time) c = ks[ks.Length - 1].color; }
            float a = 1; if (alphaKeys.Length > 0) { var ks = alphaKeys.OrderBy(k => k.time).ToArray(); a = ks[0].alpha; for (int i = 0; i < ks.Length - 1; i++) if (time >= ks[i].time && time <= ks[i + 1].time) { a = Mathf.Lerp(ks[i].alpha, ks[i + 1].alpha, (time - ks[i].time) / Math.Max(1e-6f, ks[i + 1].time - ks[i].time)); break; } if (time > ks[ks.Length - 1].time) a = ks[ks.Length - 1].alpha; }
            c.a = a; return c;
        }
    }
    public enum GradientMode { Blend, Fixed }
    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    public struct GradientAlphaKey { public float alpha; public float time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }

    public struct Keyframe
    {
        public float time { get; set; } public float value { get; set; } public float inTangent { get; set; } public float outTangent { get; set; }
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = 0; outTangent = 0; }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }
    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8, Clamp = 1 }
    [Serializable] public class AnimationCurve
    {
        public Keyframe[] keys { get; set; }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; }
        public AnimationCurve() : this(new Keyframe[0]) { }
        public int length => keys.Length;
        public Keyframe this[int index] => keys[index];
        public int AddKey(float time, float value) { var l = keys.ToList(); l.Add(new Keyframe(time, value)); keys = l.OrderBy(k => k.time).ToArray(); return Array.FindIndex(keys, k => k.time == time); }
        public int AddKey(Keyframe key) { var l = keys.ToList(); l.Add(key); keys = l.OrderBy(k => k.time).ToArray(); return Array.FindIndex(keys, k => k.time == key.time); }
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0; if (time <= keys[0].time) return keys[0].value; if (time >= keys[keys.Length - 1].time) return keys[keys.Length - 1].value;
            for (int i = 0; i < keys.Length - 1; i++)
            {
                var a = keys[i]; var b = keys[i + 1]; if (time < a.time || time > b.time) continue;
                float dt = b.time - a.time, t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
                return (2 * t3 - 3 * t2 + 1) * a.value + (t3 - 2 * t2 + t) * dt * a.outTangent + (-2 * t3 + 3 * t2) * b.value + (t3 - t2) * dt * b.inTangent;
            }
            return keys[keys.Length - 1].value;
        }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) { var s = (valueEnd - valueStart) / (timeEnd - timeStart); return new AnimationCurve(new Keyframe(timeStart, valueStart, 0, s), new Keyframe(timeEnd, valueEnd, s, 0)); }
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => new AnimationCurve(new Keyframe(timeStart, value), new Keyframe(timeEnd, value));
    }

    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }
    public sealed class Camera : Behaviour
    {
        public static Camera main => allCameras.FirstOrDefault(c => c.CompareTag("MainCamera")) ?? allCameras.FirstOrDefault();
        public static Camera current => main;
        public static Camera[] allCameras => FindObjectsOfType<Camera>();
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public int eventMask { get; set; } = -1;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        public void SetTargetBuffers(RenderBuffer colorBuffer, RenderBuffer depthBuffer) { }
        public int targetDisplay { get; set; }
        public CameraType cameraType { get; set; } = CameraType.Game;
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public Rect pixelRect { get => new Rect(rect.x * Screen.width, rect.y * Screen.height, rect.width * Screen.width, rect.height * Screen.height); set => rect = new Rect(value.x / Screen.width, value.y / Screen.height, value.width / Screen.width, value.height / Screen.height); }
        public int pixelWidth => (int)pixelRect.width;
        public int pixelHeight => (int)pixelRect.height;
        float? m_Aspect;
        public float aspect { get => m_Aspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f); set => m_Aspect = value; }
        public void ResetAspect() { m_Aspect = null; }
        Matrix4x4? m_Proj;
        public Matrix4x4 projectionMatrix
        {
            get => m_Proj ?? (orthographic ? Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane) : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane));
            set => m_Proj = value;
        }
        public Matrix4x4 worldToCameraMatrix { get => Matrix4x4.Scale(new Vector3(1, 1, -1)) * transform.worldToLocalMatrix; set { } }
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var v = worldToCameraMatrix.MultiplyPoint3x4(position); var clip = projectionMatrix * new Vector4(v.x, v.y, v.z, 1f);
            var w = clip.w == 0 ? 1 : clip.w; return new Vector3((clip.x / w + 1f) * 0.5f, (clip.y / w + 1f) * 0.5f, -v.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position) { var vp = WorldToViewportPoint(position); var pr = pixelRect; return new Vector3(pr.x + vp.x * pr.width, pr.y + vp.y * pr.height, vp.z); }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            var ndc = new Vector4(position.x * 2f - 1f, position.y * 2f - 1f, 0, 1);
            var inv = (projectionMatrix * worldToCameraMatrix).inverse;
            var near = inv * new Vector4(ndc.x, ndc.y, -1, 1); near /= near.w; var far = inv * new Vector4(ndc.x, ndc.y, 1, 1); far /= far.w;
            var n = (Vector3)near; var dir = ((Vector3)far - n).normalized;
            if (orthographic) return n + dir * (position.z - nearClipPlane);
            var fwd = transform.forward; var cos = Vector3.Dot(dir, fwd); return transform.position + dir * (position.z / (cos == 0 ? 1 : cos));
        }
        public Vector3 ScreenToViewportPoint(Vector3 position) { var pr = pixelRect; return new Vector3((position.x - pr.x) / pr.width, (position.y - pr.y) / pr.height, position.z); }
        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));
        public Ray ViewportPointToRay(Vector3 position)
        {
            var a = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane)); var b = ViewportToWorldPoint(new Vector3(position.x, position.y, farClipPlane));
            return new Ray(a, b - a);
        }
        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));
        public Ray ScreenPointToRay(Vector2 position) => ScreenPointToRay((Vector3)position);
        public void Render() { }
        public void SetReplacementShader(Shader shader, string replacementTag) { }
        public void CopyFrom(Camera other) { fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane; orthographic = other.orthographic; orthographicSize = other.orthographicSize; cullingMask = other.cullingMask; backgroundColor = other.backgroundColor; clearFlags = other.clearFlags; rect = other.rect; transform.position = other.transform.position; transform.rotation = other.transform.rotation; }
        public void CalculateFrustumCorners(Rect viewport, float z, MonoOrStereoscopicEye eye, Vector3[] outCorners)
        {
            var inv = projectionMatrix.inverse; var xy = new[] { new Vector2(viewport.xMin, viewport.yMin), new Vector2(viewport.xMin, viewport.yMax), new Vector2(viewport.xMax, viewport.yMax), new Vector2(viewport.xMax, viewport.yMin) };
            for (int i = 0; i < 4; i++) { var p = inv * new Vector4(xy[i].x * 2 - 1, xy[i].y * 2 - 1, 1, 1); var v = (Vector3)(p / p.w); outCorners[i] = v / Math.Abs(v.z) * z; }
        }
        public enum MonoOrStereoscopicEye { Left, Right, Mono }
    }
    public static class GeometryUtility
    {
        public static Plane[] CalculateFrustumPlanes(Camera camera) => CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix);
        public static Plane[] CalculateFrustumPlanes(Matrix4x4 m)
        {
            var r0 = m.GetRow(0); var r1 = m.GetRow(1); var r2 = m.GetRow(2); var r3 = m.GetRow(3);
            Plane P(Vector4 v) { var n = new Vector3(v.x, v.y, v.z); var l = n.magnitude; return new Plane(n / l, v.w / l); }
            return new[] { P(r3 + r0), P(r3 - r0), P(r3 + r1), P(r3 - r1), P(r3 + r2), P(r3 - r2) };
        }
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes) { var p = CalculateFrustumPlanes(camera); Array.Copy(p, planes, 6); }
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            foreach (var p in planes) { var n = p.normal; var e = bounds.extents; var r = e.x * Math.Abs(n.x) + e.y * Math.Abs(n.y) + e.z * Math.Abs(n.z); if (p.GetDistanceToPoint(bounds.center) < -r) return false; }
            return true;
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }
    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = Color.gray;
        public static float ambientIntensity { get; set; } = 1f;
        public static Rendering.AmbientMode ambientMode { get; set; }
        public static Material skybox { get; set; }
        public static bool fog { get; set; }
        public static Color fogColor { get; set; }
        public static Light sun { get; set; }
    }
    public enum QualityLevel { Fastest, Fast, Simple, Good, Beautiful, Fantastic }
    public static class QualitySettings
    {
        public static int antiAliasing { get; set; }
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static float shadowDistance { get; set; } = 150f;
        public static string[] names => new[] { "Low", "Medium", "High" };
        static int level = 2;
        public static int GetQualityLevel() => level;
        public static void SetQualityLevel(int index) { level = index; }
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) { level = index; }
    }

    [RequireComponent(typeof(RectTransform))] public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;
        public bool overrideSorting { get; set; }
        public bool pixelPerfect { get; set; }
        public bool overridePixelPerfect { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; }
        public int renderOrder => sortingOrder;
        public int targetDisplay { get; set; }
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;
        public Canvas rootCanvas { get { var c = this; for (var t = transform.parent; t != null; t = t.parent) { var p = t.GetComponent<Canvas>(); if (p != null) c = p; } return c; } }
        public Rect pixelRect => new Rect(0, 0, Screen.width, Screen.height);
        public static void ForceUpdateCanvases() { willRenderCanvases?.Invoke(); }
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;
        public static Material GetDefaultCanvasMaterial() => new Material(Shader.Find("UI/Default"));
    }
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) => blocksRaycasts;
    }
    public sealed class CanvasRenderer : Component
    {
        Color m_Color = Color.white; float m_Alpha = 1f;
        public bool cull { get; set; }
        public void SetColor(Color color) => m_Color = color;
        public Color GetColor() => m_Color;
        public void SetAlpha(float alpha) => m_Alpha = alpha;
        public float GetAlpha() => m_Alpha;
        public void SetMaterial(Material material, int index) { }
        public void SetMaterial(Material material, Texture texture) { }
        public void SetTexture(Texture texture) { }
        public void Clear() { }
    }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public int fontSize { get; set; } = 14;
        public int lineHeight => fontSize + 2;
        public bool dynamic => true;
        public Material material { get; set; }
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname) { fontSize = size };
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font(fontnames.FirstOrDefault()) { fontSize = size };
        public bool HasCharacter(char c) => true;
        public void RequestCharactersInTexture(string characters) { }
        public void RequestCharactersInTexture(string characters, int size) { }
        public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }
        public bool GetCharacterInfo(char ch, out CharacterInfo info) => GetCharacterInfo(ch, out info, fontSize, FontStyle.Normal);
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size) => GetCharacterInfo(ch, out info, size, FontStyle.Normal);
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size, FontStyle style) { info = new CharacterInfo { index = ch, advance = (int)Math.Ceiling((size == 0 ? fontSize : size) * 0.55f), size = size }; return true; }
    }
    public struct CharacterInfo { public int index; public int size; public FontStyle style; public int advance { get; set; } public int glyphWidth { get; set; } public int glyphHeight { get; set; } public int minX { get; set; } public int maxX { get; set; } public int minY { get; set; } public int maxY { get; set; } }
    [RequireComponent(typeof(MeshRenderer))] public sealed class TextMesh : Component
    {
        public string text { get; set; } public Font font { get; set; } public int fontSize { get; set; } public float characterSize { get; set; } = 1; public FontStyle fontStyle { get; set; }
        public TextAnchor anchor { get; set; } public TextAlignment alignment { get; set; } public Color color { get; set; } = Color.white; public float lineSpacing { get; set; } = 1; public float offsetZ { get; set; } public bool richText { get; set; } = true; public float tabSize { get; set; } = 4;
    }
    public sealed class TextAsset : Object
    {
        readonly byte[] data;
        public TextAsset() : this("") { }
        public TextAsset(string text) { data = System.Text.Encoding.UTF8.GetBytes(text); }
        public TextAsset(byte[] bytes) { data = bytes; }
        public string text => System.Text.Encoding.UTF8.GetString(data);
        public byte[] bytes => data;
        public override string ToString() => text;
    }

    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public static class GL
    {
        public const int TRIANGLES = 4, TRIANGLE_STRIP = 5, QUADS = 7, LINES = 1, LINE_STRIP = 2;
        public static bool wireframe { get; set; }
        public static bool invertCulling { get; set; }
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadOrtho() { }
        public static void LoadPixelMatrix() { }
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
        public static void LoadIdentity() { }
        public static void LoadProjectionMatrix(Matrix4x4 mat) { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Vertex(Vector3 v) { }
        public static void Vertex3(float x, float y, float z) { }
        public static void Color(Color c) { }
        public static void TexCoord2(float x, float y) { }
        public static void MultiTexCoord2(int unit, float x, float y) { }
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth) { }
        public static void Viewport(Rect pixelRect) { }
        public static void Flush() { }
        public static void IssuePluginEvent(IntPtr callback, int eventID) { }
    }
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) { }
        public static void Blit(Texture source, Material mat) { }
        public static void Blit(Texture source, Material mat, int pass) { }
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) { }
        public static void CopyTexture(Texture src, Texture dst) { if (src is Texture2D s && dst is Texture2D d) d.SetPixels32(s.GetPixels32()); }
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip) => CopyTexture(src, dst);
        public static void CopyTexture(Texture src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight, Texture dst, int dstElement, int dstMip, int dstX, int dstY) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { }
        /// <summary>The meshes drawn for a camera in the last frame's render, with where they were drawn (for the host).</summary>
        public static readonly List<(Mesh mesh, Matrix4x4 matrix, Camera camera)> Drawn = new List<(Mesh, Matrix4x4, Camera)>();
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera) { Drawn.Add((mesh, matrix, camera)); }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, bool castShadows, bool receiveShadows) { }
        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer) { }
        public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix) { }
        public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix, int materialIndex) { }
        public static void DrawMeshNow(Mesh mesh, Vector3 position, Quaternion rotation) { }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices) { }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count) { }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count, MaterialPropertyBlock properties) { }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, List<Matrix4x4> matrices) { }
        public static void DrawTexture(Rect screenRect, Texture texture) { }
        public static void DrawTexture(Rect screenRect, Texture texture, Material mat) { }
        public static void DrawTexture(Rect screenRect, Texture texture, Rect sourceRect, int leftBorder, int rightBorder, int topBorder, int bottomBorder) { }
        public static void SetRenderTarget(RenderTexture rt) { RenderTexture.active = rt; }
    }
    public struct RenderBuffer { }
    public class ComputeShader : Object
    {
        public void SetBuffer(int kernelIndex, string name, ComputeBuffer buffer) { }
        public void SetTexture(int kernelIndex, string name, Texture texture) { }
        public void SetInt(string name, int val) { }
        public void SetFloat(string name, float val) { }
        public void SetVector(string name, Vector4 val) { }
        public void SetMatrix(string name, Matrix4x4 val) { }
        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum TextureDimension { Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4, Tex2DArray = 5, CubeArray = 6 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum IndexFormat { UInt16, UInt32 }
    public enum CameraEvent { BeforeDepthTexture, AfterDepthTexture, BeforeDepthNormalsTexture, AfterDepthNormalsTexture, BeforeGBuffer, AfterGBuffer, BeforeLighting, AfterLighting, BeforeFinalPass, AfterFinalPass, BeforeForwardOpaque, AfterForwardOpaque, BeforeImageEffectsOpaque, AfterImageEffectsOpaque, BeforeSkybox, AfterSkybox, BeforeForwardAlpha, AfterForwardAlpha, BeforeImageEffects, AfterImageEffects, AfterEverything }
    public enum CullMode { Off, Front, Back }
    public enum AmbientMode { Skybox, Trilight, Flat = 3, Custom }
    public enum GraphicsDeviceType { OpenGL2 = 0, Direct3D11 = 2, Null = 4, OpenGLES2 = 8, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
    public enum LightShadowResolution { FromQualitySettings = -1, Low, Medium, High, VeryHigh }
    public enum BuiltinRenderTextureType { CameraTarget = 2, CurrentActive = 1, None = 0 }
    public struct RenderTargetIdentifier
    {
        public RenderTargetIdentifier(BuiltinRenderTextureType type) { }
        public RenderTargetIdentifier(Texture tex) { }
        public RenderTargetIdentifier(int nameID) { }
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);
        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(nameID);
    }
    public class CommandBuffer : IDisposable
    {
        public string name { get; set; }
        public void Clear() { }
        public void Release() { }
        public void Dispose() { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat) { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass) { }
        public void Blit(Texture source, RenderTargetIdentifier dest) { }
        public void Blit(Texture source, RenderTargetIdentifier dest, Material mat) { }
        public void SetRenderTarget(RenderTargetIdentifier rt) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties) { }
        public void DrawRenderer(Renderer renderer, Material material) { }
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex) { }
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass) { }
        public void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, int shaderPass, Matrix4x4[] matrices) { }
        public void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, int shaderPass, Matrix4x4[] matrices, int count) { }
        public void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, int shaderPass, Matrix4x4[] matrices, int count, MaterialPropertyBlock properties) { }
        public void GetTemporaryRT(int nameID, int width, int height) { }
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter) { }
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format) { }
        public void SetGlobalTexture(string name, RenderTargetIdentifier value) { }
        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) { }
        public void SetGlobalFloat(string name, float value) { }
        public void SetGlobalVector(string name, Vector4 value) { }
        public void SetGlobalMatrix(string name, Matrix4x4 value) { }
        public void SetGlobalColor(string name, Color value) { }
        public void IssuePluginEvent(IntPtr callback, int eventID) { }
    }
    public abstract class RenderPipelineAsset : ScriptableObject { }
    public static class GraphicsSettings
    {
        public static RenderPipelineAsset renderPipelineAsset { get; set; }
    }
    public class Volume : MonoBehaviour { public float weight { get; set; } = 1; public bool isGlobal { get; set; } = true; public float priority { get; set; } public VolumeProfile profile { get; set; } public VolumeProfile sharedProfile { get; set; } }
    public class VolumeProfile : ScriptableObject { public bool TryGet<T>(out T component) where T : VolumeComponent { component = null; return false; } public T Add<T>(bool overrides = false) where T : VolumeComponent => (T)Activator.CreateInstance(typeof(T)); }
    public class VolumeComponent : ScriptableObject { public bool active { get; set; } = true; }
}

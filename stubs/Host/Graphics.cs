// Stand-in for Unity's graphics (UnityEngine): shaders, textures, materials, compute, asset
// bundles and command buffers. The renderer stand-in draws nothing: every command is appended
// to Engine.FrameLog with the camera, the effect, the shader, the pass, the target and a
// snapshot of the properties set.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly List<string> names = new();

        /// <summary>
        /// Always true here; in Unity it is false when the shader cannot run on the current
        /// hardware.
        /// </summary>
        public bool isSupported => true;

        /// <summary>
        /// IDs here are indices handed out from 0 in order of first request, so the numbers depend
        /// on call order; Unity's IDs follow no such order.
        /// </summary>
        public static int PropertyToID(string name)
        {
            int id = names.IndexOf(name);
            if (id < 0) names.Add(name);
            return id < 0 ? names.Count - 1 : id;
        }

        internal static string NameOf(int id) => names[id];
    }

    public class Texture : Object
    {
        protected internal Texture() { }

        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
        }

        public static Texture2D blackTexture { get; } = new Texture2D(4, 4, TextureFormat.RGBA32, false, false) { name = "Black" };

        /// <summary>
        /// Keeps no pixel data, unlike Unity, which copies the bytes into the texture.
        /// </summary>
        public void LoadRawTextureData(byte[] data) { }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> free = new();

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
        }

        public RenderTexture(int width, int height, GraphicsFormat colorFormat, GraphicsFormat depthStencilFormat)
            : this(width, height, 0, RenderTextureFormat.ARGB32) { }

        public static RenderTexture active { get; set; }
        public int depth { get; }
        public RenderTextureFormat format { get; }
        public bool enableRandomWrite { get; set; }
        public bool autoGenerateMips { get; set; }
        public bool useMipMap { get; set; }

        /// <summary>
        /// Always true and allocates nothing; Unity's Create can fail and return false.
        /// </summary>
        public bool Create() => true;
        public void Release() { }
        public void DiscardContents() { }

        /// <summary>
        /// Reuse matches only width, height and format, ignoring depthBuffer and readWrite, unlike
        /// Unity's pool, which also matches depth.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            var rt = free.Find(t => t.width == width && t.height == height && t.format == format);
            free.Remove(rt);
            return rt ?? new RenderTexture(width, height, depthBuffer, format) { name = "Temporary" };
        }

        public static void ReleaseTemporary(RenderTexture temp) => free.Add(temp);

        public override string ToString() => (name.Length > 0 ? name : "RenderTexture") + " " + width + "x" + height;
    }

    public enum RenderTextureFormat { ARGB32, R16, RG32, RGHalf, ARGBHalf }
    public enum RenderTextureReadWrite { Default, Linear }
    public enum TextureFormat { RGBA32, R8 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Bilinear }
    public enum MeshTopology { Triangles }
    public enum ComputeBufferType { Default, Structured }

    public sealed class Material : Object
    {
        internal readonly Dictionary<int, object> props = new();

        /// Like the engine, a material can't be made without a shader.
        public Material(Shader shader) => name = shader ? shader.name : throw new ArgumentNullException(nameof(shader));

        public void SetTexture(int nameID, Texture value) => props[nameID] = value;
        public void SetFloat(int nameID, float value) => props[nameID] = value;
        public void SetInt(int nameID, int value) => props[nameID] = value;
        public void SetVector(int nameID, Vector4 value) => props[nameID] = value;
        public void SetColor(int nameID, Color value) => props[nameID] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> props = new();

        public void Clear() => props.Clear();
        public void SetTexture(int nameID, Texture value) => props[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => props[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => props[nameID] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetBuffer(string name, ComputeBuffer value) => props[Shader.PropertyToID(name)] = value;
    }

    public sealed class ComputeBuffer
    {
        readonly int count, stride;

        public ComputeBuffer(int count, int stride, ComputeBufferType type = ComputeBufferType.Default)
        {
            this.count = count;
            this.stride = stride;
        }

        /// <summary>
        /// Ignores the data, which Unity uploads to the GPU buffer.
        /// </summary>
        public void SetData(Array data) { }
        public void SetData(Array data, int managedBufferStartIndex, int computeBufferStartIndex, int count) { }
        public void Release() { }

        public override string ToString() => "ComputeBuffer " + count + "x" + stride + "B";
    }

    public sealed class ComputeShader : Object
    {
        readonly List<string> kernels = new();
        readonly Dictionary<int, object> props = new();

        /// <summary>
        /// Any name gets a new index; Unity's FindKernel throws when the shader has no such kernel.
        /// </summary>
        public int FindKernel(string name)
        {
            if (!kernels.Contains(name)) kernels.Add(name);
            return kernels.IndexOf(name);
        }

        /// <summary>
        /// Fixed 8x8x1 for every kernel, whereas Unity reports the kernel's numthreads.
        /// </summary>
        public void GetKernelThreadGroupSizes(int kernelIndex, out uint x, out uint y, out uint z)
        {
            x = y = 8;
            z = 1;
        }

        /// <summary>
        /// The kernel index is ignored, so one property set serves all kernels, while Unity binds
        /// per kernel.
        /// </summary>
        public void SetTexture(int kernelIndex, string name, Texture texture) => props[Shader.PropertyToID(name)] = texture;
        public void SetBuffer(int kernelIndex, string name, ComputeBuffer buffer) => props[Shader.PropertyToID(name)] = buffer;
        public void SetInt(string name, int val) => props[Shader.PropertyToID(name)] = val;
        public void SetFloat(int nameID, float val) => props[nameID] = val;
        public void SetFloats(int nameID, params float[] values) => props[nameID] = values;

        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) =>
            FrameDraw.Log("Dispatch " + threadGroupsX + "x" + threadGroupsY + "x" + threadGroupsZ, this, kernelIndex, kernels[kernelIndex], props);

        internal override Object Clone() => new ComputeShader { name = name + "(Clone)" };
    }

    public static class GL
    {
        /// Clears RenderTexture.active at once.
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) =>
            FrameDraw.Log("GL.Clear", null, 0, RenderTexture.active);
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Always true; Unity answers by what the hardware supports.
        /// </summary>
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
    }

    /// A placeholder bundle is a text file listing its asset paths, one a line ('#' starts a
    /// comment); each listed asset loads as a blank asset named after its file.
    public sealed class AssetBundle : Object
    {
        readonly HashSet<string> listed = new();
        readonly Dictionary<string, Object> loaded = new();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
                if (line.Length > 0 && !line.StartsWith("#")) bundle.listed.Add(line);
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (!listed.Contains(name)) return null;
            if (!loaded.TryGetValue(name, out var asset))
                loaded[name] = asset = (Object)Activator.CreateInstance(typeof(T), true);
            asset.name = Path.GetFileNameWithoutExtension(name);
            return asset as T;
        }
    }

    /// Stand-in only: one command of the frame log.
    public sealed class FrameDraw
    {
        public Camera Camera;
        public string Effect, Command, Shader;
        public int Pass;
        public object Target;
        public readonly Dictionary<string, object> Props = new();

        internal static FrameDraw Log(string command, Object shader, int pass, object target, params Dictionary<int, object>[] props)
        {
            var draw = new FrameDraw { Camera = Engine.camera, Effect = Engine.effect, Command = command, Shader = shader?.name, Pass = pass, Target = target };
            foreach (var kv in props.Where(p => p != null).SelectMany(p => p))
                draw.Props[UnityEngine.Shader.NameOf(kv.Key)] = kv.Value;
            Engine.FrameLog.Add(draw);
            return draw;
        }

        /// Lists the values sent; textures and buffers only by name for the source.
        public override string ToString() =>
            $"{Effect ?? "-"}: {Command} {Shader ?? "-"} pass {Pass} -> {Target}"
            + (Props.TryGetValue("_MainTex", out var source) ? " from " + Format(source) : "")
            + string.Concat(Props.Where(kv => !(kv.Value is Texture || kv.Value is ComputeBuffer)).Select(kv => $" {kv.Key}={Format(kv.Value)}"));

        static string Format(object v) => v switch
        {
            float f => f.ToString("0.###", CultureInfo.InvariantCulture),
            float[] a => "(" + string.Join(", ", a.Select(x => Format(x))) + ")",
            Object o when !o => "null",
            null => "null",
            _ => v.ToString(),
        };
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None, R8G8B8A8_UNorm }
}

namespace UnityEngine.Rendering
{
    public readonly struct RenderTargetIdentifier
    {
        readonly Texture texture;

        RenderTargetIdentifier(Texture texture) => this.texture = texture;

        public static implicit operator RenderTargetIdentifier(Texture texture) => new(texture);

        public override string ToString() => texture?.ToString();
    }

    /// <summary>
    /// Commands are logged at call time, not recorded for a later run as in Unity, so the log order
    /// is the call order.
    /// </summary>
    public class CommandBuffer
    {
        object target;

        public void Blit(Texture source, RenderTexture dest) => Blit(source, dest, null, -1);

        public void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1) =>
            FrameDraw.Log("Blit", mat, pass, dest, mat?.props).Props["_MainTex"] = source;

        public void SetRenderTarget(RenderTexture rt) => target = rt;

        /// Several colour targets log as one, their names joined with " + ".
        public void SetRenderTarget(RenderTargetIdentifier[] colors, RenderTargetIdentifier depth) => target = string.Join(" + ", colors);

        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) => FrameDraw.Log("ClearRenderTarget", null, 0, target);

        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount, int instanceCount, MaterialPropertyBlock properties) =>
            FrameDraw.Log("DrawProcedural " + instanceCount, material, shaderPass, target, material.props, properties?.props);
    }
}

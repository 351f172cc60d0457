// Stand-in for the Unity engine (UnityEngine): command buffers (recorded, then run when their camera
// renders), render target identifiers, the rendering enums, GL and Graphics.Blit.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Records each rendering call as a named Command, and Execute replays only copies, clears,
    /// render targets, temporaries and plugin events as CPU pixel work, with Resolve mapping
    /// identifiers to render textures; GL and Graphics act at once. Unlike Unity, this enum lacks
    /// some built-in types such as BufferPtr and Reflections.
    /// </summary>
    public enum BuiltinRenderTextureType
    {
        PropertyName = -4,
        RenderTexture = -2,
        BindableTexture = -1,
        None = 0,
        CurrentActive = 1,
        CameraTarget = 2,
        Depth = 3,
        DepthNormals = 4,
        ResolvedDepth = 5,
        GBuffer0 = 10,
        GBuffer1 = 11,
        GBuffer2 = 12,
        GBuffer3 = 13,
        MotionVectors = 15,
    }

    public enum RenderTextureSubElement
    {
        Color = 0,
        Depth = 1,
        Stencil = 2,
        Default = 3,
    }

    public enum BlendMode
    {
        Zero = 0,
        One = 1,
        DstColor = 2,
        SrcColor = 3,
        OneMinusDstColor = 4,
        SrcAlpha = 5,
        OneMinusSrcColor = 6,
        DstAlpha = 7,
        OneMinusDstAlpha = 8,
        SrcAlphaSaturate = 9,
        OneMinusSrcAlpha = 10,
    }

    public enum CullMode
    {
        Off = 0,
        Front = 1,
        Back = 2,
    }

    public enum CompareFunction
    {
        Disabled = 0,
        Never = 1,
        Less = 2,
        Equal = 3,
        LessEqual = 4,
        Greater = 5,
        NotEqual = 6,
        GreaterEqual = 7,
        Always = 8,
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3,
    }

    /// <summary>
    /// Names a texture for a command: a built-in target, a texture, or a shader property id (a
    /// temporary render texture of the buffer).
    /// </summary>
    public struct RenderTargetIdentifier : IEquatable<RenderTargetIdentifier>
    {
        internal readonly BuiltinRenderTextureType Type;
        internal readonly int NameID;
        internal readonly Texture Texture;

        public RenderTargetIdentifier(BuiltinRenderTextureType type)
        {
            Type = type;
            NameID = -1;
            Texture = null;
        }

        public RenderTargetIdentifier(Texture tex)
        {
            Type = tex is RenderTexture ? BuiltinRenderTextureType.RenderTexture : BuiltinRenderTextureType.BindableTexture;
            NameID = -1;
            Texture = tex;
        }

        public RenderTargetIdentifier(int nameID)
        {
            Type = BuiltinRenderTextureType.PropertyName;
            NameID = nameID;
            Texture = null;
        }

        public RenderTargetIdentifier(string name)
            : this(Shader.PropertyToID(name))
        {
        }

        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type)
        {
            return new RenderTargetIdentifier(type);
        }

        public static implicit operator RenderTargetIdentifier(Texture tex)
        {
            return new RenderTargetIdentifier(tex);
        }

        public static implicit operator RenderTargetIdentifier(RenderTexture tex)
        {
            return new RenderTargetIdentifier(tex);
        }

        public static implicit operator RenderTargetIdentifier(int nameID)
        {
            return new RenderTargetIdentifier(nameID);
        }

        public bool Equals(RenderTargetIdentifier other)
        {
            return Type == other.Type && NameID == other.NameID && ReferenceEquals(Texture, other.Texture);
        }

        public override bool Equals(object obj)
        {
            return obj is RenderTargetIdentifier && Equals((RenderTargetIdentifier)obj);
        }

        public override int GetHashCode()
        {
            return ((int)Type * 397) ^ NameID ^ (Texture != null ? Texture.GetHashCode() : 0);
        }

        public static bool operator ==(RenderTargetIdentifier a, RenderTargetIdentifier b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(RenderTargetIdentifier a, RenderTargetIdentifier b)
        {
            return !a.Equals(b);
        }

        public override string ToString()
        {
            if (Texture != null) return "'" + Texture.name + "'";
            return Type == BuiltinRenderTextureType.PropertyName ? "id " + NameID : Type.ToString();
        }
    }

    /// <summary>
    /// A list of rendering commands. Each call records a Command (its method name and arguments);
    /// a camera runs its buffers when it renders, see Execute.
    /// </summary>
    public class CommandBuffer
    {
        /// <summary>
        /// One recorded call (stand-in only, for inspection): the method name and its arguments.
        /// </summary>
        public sealed class Command
        {
            public string Name;
            public object[] Args;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void PluginEvent(int eventId, IntPtr data);

        private static readonly Dictionary<IntPtr, PluginEvent> PluginEvents = new Dictionary<IntPtr, PluginEvent>();

        private readonly List<Command> _commands = new List<Command>();

        public string name { get; set; } = "";
        /// <summary>
        /// Add grows this by a fixed 16 plus 8 per argument, unlike Unity, which reports the size
        /// of the native buffer.
        /// </summary>
        public int sizeInBytes { get; private set; }
        public IReadOnlyList<Command> Commands { get { return _commands; } }
        internal bool IsReleased { get; private set; }

        public void Clear()
        {
            _commands.Clear();
            sizeInBytes = 0;
        }

        /// <summary>
        /// Only sets a flag that makes Execute skip the buffer, and the commands stay recorded,
        /// unlike Unity, where Release frees the native buffer.
        /// </summary>
        public void Release()
        {
            IsReleased = true;
        }

        private void Add(string method, params object[] args)
        {
            _commands.Add(new Command { Name = method, Args = args });
            sizeInBytes += 16 + 8 * args.Length;
        }

        public void Blit(Texture source, RenderTargetIdentifier dest) { Add("Blit", source, dest); }
        /// <summary>
        /// Execute copies pixels one to one and never applies the recorded scale and offset, unlike
        /// Unity.
        /// </summary>
        public void Blit(Texture source, RenderTargetIdentifier dest, Vector2 scale, Vector2 offset) { Add("Blit", source, dest, scale, offset); }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) { Add("Blit", source, dest); }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Vector2 scale, Vector2 offset) { Add("Blit", source, dest, scale, offset); }
        /// <summary>
        /// Execute ignores the material and copies the source unchanged, unlike Unity, which
        /// renders it through the material's shader.
        /// </summary>
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat) { Add("Blit", source, dest, mat); }
        public void SetRenderTarget(RenderTargetIdentifier rt) { Add("SetRenderTarget", rt); }
        /// <summary>
        /// Execute ignores clearDepth and depth and fills only the colour, unlike Unity, which also
        /// clears the depth buffer.
        /// </summary>
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f) { Add("ClearRenderTarget", clearDepth, clearColor, backgroundColor, depth); }
        /// <summary>
        /// Drawing and compute commands are recorded, but Execute never runs them, unlike Unity,
        /// which draws and dispatches them.
        /// </summary>
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1) { Add("DrawMesh", mesh, matrix, material, submeshIndex, shaderPass); }
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex = 0, int shaderPass = -1) { Add("DrawRenderer", renderer, material, submeshIndex, shaderPass); }
        public void SetComputeTextureParam(ComputeShader computeShader, int kernelIndex, int nameID, RenderTargetIdentifier rt) { Add("SetComputeTextureParam", computeShader, kernelIndex, nameID, rt); }
        public void SetComputeTextureParam(ComputeShader computeShader, int kernelIndex, string name, RenderTargetIdentifier rt) { Add("SetComputeTextureParam", computeShader, kernelIndex, Shader.PropertyToID(name), rt); }
        public void SetComputeTextureParam(ComputeShader computeShader, int kernelIndex, int nameID, RenderTargetIdentifier rt, int mipLevel, RenderTextureSubElement element) { Add("SetComputeTextureParam", computeShader, kernelIndex, nameID, rt, mipLevel, element); }
        public void SetComputeVectorParam(ComputeShader computeShader, int nameID, Vector4 val) { Add("SetComputeVectorParam", computeShader, nameID, val); }
        public void SetComputeVectorParam(ComputeShader computeShader, string name, Vector4 val) { Add("SetComputeVectorParam", computeShader, Shader.PropertyToID(name), val); }
        public void SetComputeFloatParam(ComputeShader computeShader, int nameID, float val) { Add("SetComputeFloatParam", computeShader, nameID, val); }
        public void SetComputeFloatParam(ComputeShader computeShader, string name, float val) { Add("SetComputeFloatParam", computeShader, Shader.PropertyToID(name), val); }
        public void SetComputeIntParam(ComputeShader computeShader, int nameID, int val) { Add("SetComputeIntParam", computeShader, nameID, val); }
        public void SetComputeIntParam(ComputeShader computeShader, string name, int val) { Add("SetComputeIntParam", computeShader, Shader.PropertyToID(name), val); }
        public void SetComputeIntParams(ComputeShader computeShader, int nameID, params int[] values) { Add("SetComputeIntParams", computeShader, nameID, values); }
        public void SetComputeIntParams(ComputeShader computeShader, string name, params int[] values) { Add("SetComputeIntParams", computeShader, Shader.PropertyToID(name), values); }
        public void SetComputeFloatParams(ComputeShader computeShader, int nameID, params float[] values) { Add("SetComputeFloatParams", computeShader, nameID, values); }
        public void SetComputeFloatParams(ComputeShader computeShader, string name, params float[] values) { Add("SetComputeFloatParams", computeShader, Shader.PropertyToID(name), values); }
        public void DispatchCompute(ComputeShader computeShader, int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) { Add("DispatchCompute", computeShader, kernelIndex, threadGroupsX, threadGroupsY, threadGroupsZ); }
        /// <summary>
        /// Execute reads no GraphicsFormat, so this overload's texture gets
        /// RenderTextureFormat.Default, and antiAliasing and enableRandomWrite are dropped, unlike
        /// Unity.
        /// </summary>
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, Experimental.Rendering.GraphicsFormat format, int antiAliasing, bool enableRandomWrite) { Add("GetTemporaryRT", nameID, width, height, depthBuffer, filter, format, antiAliasing, enableRandomWrite); }
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer = 0, FilterMode filter = FilterMode.Point, RenderTextureFormat format = RenderTextureFormat.Default) { Add("GetTemporaryRT", nameID, width, height, depthBuffer, filter, format); }
        public void ReleaseTemporaryRT(int nameID) { Add("ReleaseTemporaryRT", nameID); }
        /// <summary>
        /// Execute calls the function at once on its own thread, unlike Unity, which calls it on
        /// the render thread.
        /// </summary>
        public void IssuePluginEventAndData(IntPtr callback, int eventID, IntPtr data) { Add("IssuePluginEventAndData", callback, eventID, data); }
        public void SetGlobalTexture(string name, RenderTargetIdentifier value) { Add("SetGlobalTexture", Shader.PropertyToID(name), value); }
        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) { Add("SetGlobalTexture", nameID, value); }
        public void SetGlobalVector(string name, Vector4 value) { Add("SetGlobalVector", Shader.PropertyToID(name), value); }
        public void SetGlobalVector(int nameID, Vector4 value) { Add("SetGlobalVector", nameID, value); }
        public void SetGlobalFloat(string name, float value) { Add("SetGlobalFloat", Shader.PropertyToID(name), value); }
        public void SetGlobalFloat(int nameID, float value) { Add("SetGlobalFloat", nameID, value); }
        public void CopyTexture(RenderTargetIdentifier src, RenderTargetIdentifier dst) { Add("CopyTexture", src, dst); }

        /// <summary>
        /// Runs the recorded commands for a rendering camera: Blit and CopyTexture copy the pixels
        /// of a same-size render texture, ClearRenderTarget clears the bound render texture, a
        /// plugin event calls the native function; the other commands draw nothing.
        /// </summary>
        internal void Execute(Camera camera)
        {
            if (IsReleased) return;
            var temporaries = new Dictionary<int, RenderTexture>();
            RenderTexture target = camera != null ? camera.targetTexture : null;
            foreach (Command c in _commands.ToArray())
            {
                switch (c.Name)
                {
                    case "Blit":
                    case "CopyTexture":
                        RenderTexture dest = Resolve(c.Args[1], camera, target, temporaries);
                        RenderTexture.CopyPixels(Resolve(c.Args[0], camera, target, temporaries), dest);
                        if (c.Name == "Blit") target = dest;
                        break;
                    case "SetRenderTarget":
                        target = Resolve(c.Args[0], camera, target, temporaries);
                        break;
                    case "ClearRenderTarget":
                        if ((bool)c.Args[1] && target != null) target.Fill((Color)c.Args[2]);
                        break;
                    case "GetTemporaryRT":
                        RenderTextureFormat format = c.Args[5] is RenderTextureFormat ? (RenderTextureFormat)c.Args[5] : RenderTextureFormat.Default;
                        ReleaseTemporary((int)c.Args[0], temporaries);
                        temporaries[(int)c.Args[0]] = new RenderTexture((int)c.Args[1], (int)c.Args[2], (int)c.Args[3], format);
                        break;
                    case "ReleaseTemporaryRT":
                        ReleaseTemporary((int)c.Args[0], temporaries);
                        break;
                    case "IssuePluginEventAndData":
                        CallPlugin((IntPtr)c.Args[0], (int)c.Args[1], (IntPtr)c.Args[2]);
                        break;
                }
            }
            // Temporaries live until the buffer has run.
            foreach (RenderTexture rt in temporaries.Values) Object.DestroyImmediate(rt);
        }

        private static void ReleaseTemporary(int nameID, Dictionary<int, RenderTexture> temporaries)
        {
            RenderTexture rt;
            if (!temporaries.TryGetValue(nameID, out rt)) return;
            temporaries.Remove(nameID);
            Object.DestroyImmediate(rt);
        }

        /// <summary>
        /// The render texture that a recorded texture or identifier stands for, or null (the
        /// screen, a built-in buffer, an unknown id or a texture that is no render texture).
        /// </summary>
        private static RenderTexture Resolve(object arg, Camera camera, RenderTexture target, Dictionary<int, RenderTexture> temporaries)
        {
            if (arg == null || arg is Texture) return arg as RenderTexture;
            var id = (RenderTargetIdentifier)arg;
            if (id.Texture != null) return id.Texture as RenderTexture;
            switch (id.Type)
            {
                case BuiltinRenderTextureType.CameraTarget:
                    return camera != null ? camera.targetTexture : null;
                case BuiltinRenderTextureType.CurrentActive:
                    return target;
                case BuiltinRenderTextureType.PropertyName:
                    RenderTexture rt;
                    return temporaries.TryGetValue(id.NameID, out rt) ? rt : null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Calls a native render event function, a Cdecl void(int eventId, void* data).
        /// </summary>
        internal static void CallPlugin(IntPtr function, int eventId, IntPtr data)
        {
            if (function == IntPtr.Zero) return;
            PluginEvent callback;
            if (!PluginEvents.TryGetValue(function, out callback))
            {
                callback = (PluginEvent)Marshal.GetDelegateForFunctionPointer(function, typeof(PluginEvent));
                PluginEvents[function] = callback;
            }
            callback(eventId, data);
        }
    }
}

namespace UnityEngine
{
    /// <summary>
    /// Immediate-mode calls: a plugin event runs at once, Clear clears RenderTexture.active.
    /// </summary>
    public static class GL
    {
        /// <summary>
        /// Runs the function at once on this thread, unlike Unity, which issues it on the render
        /// thread.
        /// </summary>
        public static void IssuePluginEvent(IntPtr callback, int eventID)
        {
            CommandBuffer.CallPlugin(callback, eventID, IntPtr.Zero);
        }

        /// <summary>
        /// Ignores clearDepth and depth and fills only the colour of RenderTexture.active, unlike
        /// Unity, which also clears depth.
        /// </summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f)
        {
            if (clearColor && RenderTexture.active != null) RenderTexture.active.Fill(backgroundColor);
        }
    }

    /// <summary>
    /// Blit copies the pixels of a same-size render texture; a null destination is the screen.
    /// </summary>
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            RenderTexture.CopyPixels(source as RenderTexture, dest);
        }

        /// <summary>
        /// Ignores the material and copies pixels unchanged, unlike Unity, which draws the source
        /// through the material's shader.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat)
        {
            RenderTexture.CopyPixels(source as RenderTexture, dest);
        }
    }
}

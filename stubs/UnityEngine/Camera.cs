// Stand-in for the Unity engine (UnityEngine): the Camera component, its settings, its command
// buffers and the rendering step of the frame (the camera messages and the buffers run in order).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        Color = 2,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4,
    }

    public enum RenderingPath
    {
        UsePlayerSettings = -1,
        VertexLit = 0,
        Forward = 1,
        DeferredLighting = 2,
        DeferredShading = 3,
    }

    [Flags]
    public enum DepthTextureMode
    {
        None = 0,
        Depth = 1,
        DepthNormals = 2,
        MotionVectors = 4,
    }

    /// <summary>
    /// A camera. Nothing is drawn: rendering runs the messages of the camera object's behaviours
    /// and the recorded command buffers, in Unity's order.
    /// </summary>
    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        /// <summary>
        /// Raised for every camera after OnPreCull, before OnPreRender.
        /// </summary>
        public static CameraCallback onPreRender;

        private readonly Dictionary<CameraEvent, List<CommandBuffer>> _buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();
        private Matrix4x4 _projection, _nonJittered;
        private bool _projectionSet, _nonJitteredSet;
        private float _aspect;
        private bool _aspectSet;

        public RenderTexture targetTexture { get; set; }
        public DepthTextureMode depthTextureMode { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool allowDynamicResolution { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public bool useOcclusionCulling { get; set; } = true;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool useJitteredProjectionMatrixForTransparentRendering { get; set; } = true;

        /// <summary>
        /// The player settings' path is forward rendering.
        /// </summary>
        public RenderingPath actualRenderingPath
        {
            get { return renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.Forward : renderingPath; }
        }

        /// <summary>
        /// The viewport in pixels of the target texture, or of the screen when there is none.
        /// </summary>
        public Rect pixelRect
        {
            get
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width;
                float h = targetTexture != null ? targetTexture.height : Screen.height;
                Rect r = rect;
                return new Rect(r.x * w, r.y * h, r.width * w, r.height * h);
            }
        }

        public int pixelWidth { get { return (int)pixelRect.width; } }
        public int pixelHeight { get { return (int)pixelRect.height; } }

        public float aspect
        {
            get { return _aspectSet ? _aspect : (float)pixelWidth / Math.Max(1, pixelHeight); }
            set { _aspect = value; _aspectSet = true; }
        }

        /// <summary>
        /// The matrix set last, or the perspective made from the field of view, aspect and planes.
        /// </summary>
        public Matrix4x4 projectionMatrix
        {
            get { return _projectionSet ? _projection : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane); }
            set { _projection = value; _projectionSet = true; }
        }

        public Matrix4x4 nonJitteredProjectionMatrix
        {
            get { return _nonJitteredSet ? _nonJittered : projectionMatrix; }
            set { _nonJittered = value; _nonJitteredSet = true; }
        }

        public void ResetProjectionMatrix()
        {
            _projectionSet = false;
            _nonJitteredSet = false;
        }

        /// <summary>
        /// The first enabled camera tagged "MainCamera" on an active object.
        /// </summary>
        public static Camera main
        {
            get { return Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.tag == "MainCamera"); }
        }

        /// <summary>
        /// The enabled cameras on active objects, by depth (creation order among equal depths).
        /// </summary>
        public static Camera[] allCameras
        {
            get { return Object.FindObjectsOfType<Camera>().Where(c => c.enabled).OrderBy(c => c.depth).ToArray(); }
        }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            List<CommandBuffer> list;
            if (!_buffers.TryGetValue(evt, out list)) _buffers[evt] = list = new List<CommandBuffer>();
            list.Add(buffer);
        }

        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            List<CommandBuffer> list;
            if (_buffers.TryGetValue(evt, out list)) list.Remove(buffer);
        }

        public CommandBuffer[] GetCommandBuffers(CameraEvent evt)
        {
            List<CommandBuffer> list;
            return _buffers.TryGetValue(evt, out list) ? list.ToArray() : new CommandBuffer[0];
        }

        /// <summary>
        /// The camera step of the frame: for each camera by depth, OnPreCull, Camera.onPreRender,
        /// OnPreRender, the command buffers in CameraEvent order, OnRenderImage and OnPostRender.
        /// </summary>
        internal static void RenderAll()
        {
            foreach (Camera cam in allCameras)
            {
                // A camera of the list may be destroyed or switched off by an earlier one.
                if (cam == null || !cam.isActiveAndEnabled) continue;
                cam.Render();
            }
        }

        private void Render()
        {
            SendToObject("OnPreCull");
            if (onPreRender != null)
            {
                foreach (CameraCallback callback in onPreRender.GetInvocationList())
                {
                    try
                    {
                        callback(this);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine(e);
                    }
                }
            }
            SendToObject("OnPreRender");
            foreach (CameraEvent evt in Enum.GetValues(typeof(CameraEvent)))
            {
                foreach (CommandBuffer buffer in GetCommandBuffers(evt))
                    buffer.Execute(this);
            }
            RenderTexture target = targetTexture;
            SendToObject("OnRenderImage", target, target);
            SendToObject("OnPostRender");
        }

        private void SendToObject(string message, params object[] args)
        {
            foreach (MonoBehaviour behaviour in gameObject.GetComponents<MonoBehaviour>())
                EngineHost.Send(behaviour, message, args);
        }
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Where a command buffer runs within a camera's rendering; buffers run in this order.
    /// </summary>
    public enum CameraEvent
    {
        BeforeDepthTexture,
        AfterDepthTexture,
        BeforeDepthNormalsTexture,
        AfterDepthNormalsTexture,
        BeforeGBuffer,
        AfterGBuffer,
        BeforeLighting,
        AfterLighting,
        BeforeFinalPass,
        AfterFinalPass,
        BeforeForwardOpaque,
        AfterForwardOpaque,
        BeforeImageEffectsOpaque,
        AfterImageEffectsOpaque,
        BeforeSkybox,
        AfterSkybox,
        BeforeForwardAlpha,
        AfterForwardAlpha,
        BeforeImageEffects,
        AfterImageEffects,
        AfterEverything,
    }
}

// Stand-in for Unity's post-processing stack v2 (Unity.Postprocessing.Runtime): the camera's layer,
// the volumes and profiles that drive it, the manager that blends them and the bloom renderer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine.Rendering.PostProcessing
{
    /// <summary>
    /// Shaders and textures of the stack; a plain holder here.
    /// </summary>
    public sealed class PostProcessResources : ScriptableObject
    {
        public Shader[] shaders = new Shader[0];
    }

    /// <summary>
    /// What an effect renderer records into, for one camera and one frame.
    /// </summary>
    public sealed class PostProcessRenderContext
    {
        public Camera camera;
        public CommandBuffer command;
        public int width;
        public int height;
        public int bloomBufferNameID = -1;
        public RenderTargetIdentifier source;
        public RenderTargetIdentifier destination;
    }

    /// <summary>
    /// Post-processing of one camera: each frame it takes its settings from the volumes, then
    /// records bloom and the final ("uber") pass into its command buffer, run before the image
    /// effects.
    /// </summary>
    public sealed class PostProcessLayer : MonoBehaviour
    {
        public enum Antialiasing
        {
            None,
            FastApproximateAntialiasing,
            SubpixelMorphologicalAntialiasing,
            TemporalAntialiasing
        }

        public Transform volumeTrigger;
        public LayerMask volumeLayer;
        public Antialiasing antialiasingMode;
        public bool stopNaNPropagation = true;

        [SerializeField]
        private PostProcessResources m_Resources;

        private readonly Dictionary<Type, PostProcessEffectSettings> m_Settings =
            new Dictionary<Type, PostProcessEffectSettings>();
        private readonly BloomRenderer m_Bloom = new BloomRenderer();
        private CommandBuffer m_Command;
        private Camera m_Camera;

        public void Init(PostProcessResources resources)
        {
            m_Resources = resources;
        }

        /// <summary>
        /// The layer's own settings of this effect, blended from the volumes each frame.
        /// </summary>
        public T GetSettings<T>() where T : PostProcessEffectSettings
        {
            return (T)GetSettings(typeof(T));
        }

        internal PostProcessEffectSettings GetSettings(Type type)
        {
            PostProcessEffectSettings settings;
            if (!m_Settings.TryGetValue(type, out settings))
            {
                settings = (PostProcessEffectSettings)ScriptableObject.CreateInstance(type);
                m_Settings[type] = settings;
            }
            return settings;
        }

        internal IEnumerable<PostProcessEffectSettings> AllSettings()
        {
            return m_Settings.Values;
        }

        private void OnEnable()
        {
            m_Camera = GetComponent<Camera>();
            if (m_Command == null) m_Command = new CommandBuffer { name = "Post-processing" };
            m_Camera.AddCommandBuffer(CameraEvent.BeforeImageEffects, m_Command);
        }

        private void OnDisable()
        {
            if (m_Camera != null) m_Camera.RemoveCommandBuffer(CameraEvent.BeforeImageEffects, m_Command);
        }

        private void OnPreRender()
        {
            m_Command.Clear();
            PostProcessManager.instance.UpdateSettings(this, m_Camera);

            var context = new PostProcessRenderContext
            {
                camera = m_Camera,
                command = m_Command,
                width = m_Camera.pixelWidth,
                height = m_Camera.pixelHeight,
                source = new RenderTargetIdentifier(BuiltinRenderTextureType.CameraTarget),
                destination = new RenderTargetIdentifier(BuiltinRenderTextureType.CameraTarget)
            };
            bool bloom = GetSettings<Bloom>().enabled.value;
            if (bloom) m_Bloom.Render(context);
            // Final pass: applies the effects (and the bloom, from _BloomTex) to the camera target.
            m_Command.Blit(context.source, context.destination);
            if (bloom) m_Bloom.Release(m_Command);
        }
    }

    /// <summary>
    /// Records the bloom pyramid: down-samples from half the camera's size, then up-samples back
    /// to the largest level, which is bound as _BloomTex for the final pass.
    /// </summary>
    internal sealed class BloomRenderer
    {
        private const int Levels = 4;

        private static readonly int[] IdDown = MakeIds("_BloomMipDown");
        private static readonly int[] IdUp = MakeIds("_BloomMipUp");

        private static int[] MakeIds(string prefix)
        {
            var ids = new int[Levels];
            for (int i = 0; i < Levels; i++) ids[i] = Shader.PropertyToID(prefix + i);
            return ids;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Render(PostProcessRenderContext context)
        {
            CommandBuffer cmd = context.command;
            int w = context.width / 2, h = context.height / 2;
            RenderTargetIdentifier last = context.source;
            for (int i = 0; i < Levels; i++)
            {
                cmd.GetTemporaryRT(IdDown[i], Mathf.Max(1, w), Mathf.Max(1, h), 0, FilterMode.Bilinear, RenderTextureFormat.DefaultHDR);
                // The smallest level needs no up-sampled copy: the way up starts from it.
                if (i < Levels - 1)
                    cmd.GetTemporaryRT(IdUp[i], Mathf.Max(1, w), Mathf.Max(1, h), 0, FilterMode.Bilinear, RenderTextureFormat.DefaultHDR);
                cmd.Blit(last, IdDown[i]);
                last = IdDown[i];
                w /= 2;
                h /= 2;
            }
            for (int i = Levels - 2; i >= 0; i--)
            {
                cmd.Blit(last, IdUp[i]);
                last = IdUp[i];
            }
            context.bloomBufferNameID = IdUp[0];
            cmd.SetGlobalTexture("_BloomTex", IdUp[0]);
        }

        internal void Release(CommandBuffer cmd)
        {
            for (int i = 0; i < Levels; i++)
            {
                cmd.ReleaseTemporaryRT(IdDown[i]);
                if (i < Levels - 1) cmd.ReleaseTemporaryRT(IdUp[i]);
            }
        }
    }

    /// <summary>
    /// Blends the volumes of the scene into each layer's settings.
    /// </summary>
    public sealed class PostProcessManager
    {
        private static PostProcessManager s_Instance;

        // One settings object with the default values for each effect type.
        private readonly Dictionary<Type, PostProcessEffectSettings> m_Defaults =
            new Dictionary<Type, PostProcessEffectSettings>();

        public static PostProcessManager instance
        {
            get
            {
                if (s_Instance == null) s_Instance = new PostProcessManager();
                return s_Instance;
            }
        }

        /// <summary>
        /// Resets the layer's settings to their defaults, then copies into them the overridden
        /// values of the active volumes in its layer mask, lowest priority first.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void UpdateSettings(PostProcessLayer postProcessLayer, Camera camera)
        {
            foreach (PostProcessEffectSettings s in postProcessLayer.AllSettings())
            {
                PostProcessEffectSettings defaults;
                if (!m_Defaults.TryGetValue(s.GetType(), out defaults))
                {
                    defaults = (PostProcessEffectSettings)ScriptableObject.CreateInstance(s.GetType());
                    m_Defaults[s.GetType()] = defaults;
                }
                s.CopyFrom(defaults, false);
            }

            int mask = postProcessLayer.volumeLayer.value;
            IEnumerable<PostProcessVolume> volumes = Object.FindObjectsOfType<PostProcessVolume>()
                .Where(v => v.isActiveAndEnabled && (mask & (1 << v.gameObject.layer)) != 0)
                .OrderBy(v => v.priority);
            foreach (PostProcessVolume volume in volumes)
            {
                PostProcessProfile profile = volume.HasInstantiatedProfile() ? volume.profile : volume.sharedProfile;
                if (profile == null) continue;
                foreach (PostProcessEffectSettings s in profile.settings)
                {
                    if (s != null && s.active) postProcessLayer.GetSettings(s.GetType()).CopyFrom(s, true);
                }
            }
        }
    }

    /// <summary>
    /// A list of effect settings, shared by volumes.
    /// </summary>
    public sealed class PostProcessProfile : ScriptableObject
    {
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();

        /// <summary>
        /// Adds the effect, switched on.
        /// </summary>
        public T AddSettings<T>() where T : PostProcessEffectSettings
        {
            var s = ScriptableObject.CreateInstance<T>();
            s.enabled.Override(true);
            settings.Add(s);
            return s;
        }
    }

    /// <summary>
    /// Applies a profile to the layers whose mask holds this object's layer.
    /// </summary>
    public sealed class PostProcessVolume : MonoBehaviour
    {
        public bool isGlobal;
        public float weight = 1f;
        public float priority;
        public PostProcessProfile sharedProfile;

        private PostProcessProfile m_InternalProfile;

        /// <summary>
        /// This volume's own copy of the shared profile, made the first time it is read.
        /// </summary>
        public PostProcessProfile profile
        {
            get
            {
                if (m_InternalProfile == null)
                {
                    m_InternalProfile = ScriptableObject.CreateInstance<PostProcessProfile>();
                    if (sharedProfile != null)
                    {
                        foreach (PostProcessEffectSettings s in sharedProfile.settings)
                        {
                            var copy = (PostProcessEffectSettings)ScriptableObject.CreateInstance(s.GetType());
                            copy.active = s.active;
                            copy.CopyFrom(s, false);
                            m_InternalProfile.settings.Add(copy);
                        }
                    }
                }
                return m_InternalProfile;
            }
        }

        public bool HasInstantiatedProfile()
        {
            return m_InternalProfile != null;
        }
    }
}

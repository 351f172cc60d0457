/*
 * Renders the game camera into a reduced-size texture each frame and turns it into a full-screen
 * image. It uses a temporal upscaler (a managed FSR 3.1 context or a native FSR 4 plugin fed by a
 * compute prepare pass) or, failing those, a plain stretch. LateUpdate sizes the textures and
 * points the camera at _lowRes. OnPreCull jitters the projection and refills the command buffer
 * that runs after the camera's image effects, and a child presenter camera blits Output to the
 * screen. An end-of-frame coroutine undoes the target and projection changes, so each LateUpdate
 * starts from an unjittered camera. Settings are captured once in Awake, and NeedsRebuild reports
 * when the live configuration no longer matches them.
 */
using System.Collections;
using System.IO;
using FidelityFX;
using FidelityFX.FSR3;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

namespace OutwardFSR
{
    /// <summary>
    /// Attaccato alla camera del gioco: la fa rendere a risoluzione ridotta (_lowRes), esegue l'upscaling
    /// (FSR 3.1, FSR 4 o stiramento bilineare) e presenta il risultato a piena risoluzione tramite una camera presenter
    /// oppure, in modalita' FineFrame, a fine frame.
    /// </summary>
    internal class LowResRenderer : MonoBehaviour
    {
        private Camera _cam;
        /// <summary>
        /// Reduced-size colour target with a 24-bit depth buffer that the game camera renders into;
        /// its size is always the current render size, and recreating it sets _resetHistory.
        /// </summary>
        private RenderTexture _lowRes;
        /// <summary>
        /// Starts true so the first dispatch tells the upscaler to discard history; set again
        /// whenever textures or the context are rebuilt and cleared right after each dispatch is
        /// recorded.
        /// </summary>
        private bool _resetHistory = true;

        // Presenter
        private Camera _presenter;
        /// <summary>
        /// Recorded once per Output change and attached at BeforeForwardOpaque on the presenter,
        /// whose culling mask is 0, so this blit is essentially all the presenter draws.
        /// </summary>
        private CommandBuffer _presentCb;
        /// <summary>
        /// Binds a depth texture as _CameraDepthTexture before the presenter's image effects;
        /// created only when final effects were actually moved to the presenter.
        /// </summary>
        private CommandBuffer _presenterDepthCb;

        // FSR
        private bool _useFsr;
        /// <summary>
        /// Non-null only on the FSR 3.1 path after EnsureFsr has run; the FSR 4 path keeps it null
        /// and uses _upscaled for readiness instead.
        /// </summary>
        private Fsr3UpscalerContext _context;
        /// <summary>
        /// Display-size random-write target filled by either temporal upscaler; while it is null,
        /// Output falls back to _lowRes.
        /// </summary>
        private RenderTexture _upscaled;
        private CommandBuffer _fsrCb;
        /// <summary>
        /// Sizes the current context and textures were built for; EnsureFsr compares the new sizes
        /// against these to decide whether to rebuild.
        /// </summary>
        private Vector2Int _displaySize, _renderSize;
        /// <summary>
        /// Reused every frame; its JitterOffset is set by ApplyJitter and also read by the FSR 4
        /// parameters and the depth preparation pass.
        /// </summary>
        private readonly Fsr3Upscaler.DispatchDescription _desc = new Fsr3Upscaler.DispatchDescription();
        private readonly Fsr3Upscaler.GenerateReactiveDescription _genDesc = new Fsr3Upscaler.GenerateReactiveDescription();

        // Post-processing
        private PostProcessLayer _ppl;
        /// <summary>
        /// Restored in OnDestroy; EnforceCameraRequirements overwrites it if the antialiasing mode
        /// is switched back on later.
        /// </summary>
        private PostProcessLayer.Antialiasing _originalAA;

        // Modalita' di profondita' originale della camera, ripristinata alla fine.
        private DepthTextureMode _originalDepthMode;

        // Impostazioni con cui e' stato costruito il sistema
        private PresentMode _mode;
        /// <summary>
        /// Snapshot of the settings the system was built with; NeedsRebuild compares these against
        /// the live plugin values.
        /// </summary>
        private UpscalerType _upscalerSetting;
        private Fsr3Upscaler.QualityMode _quality;
        private DepthSource _depthSource;
        private bool _splitPostFxSetting;

        // Effetti finali a piena risoluzione, sulla camera presenter.
        private PostFxSplit _postFx;

        // Maschera reattiva
        private bool _useReactive;
        /// <summary>
        /// Copies the camera target into _colorOpaque at BeforeForwardAlpha, giving an opaque-only
        /// image for reactive-mask generation.
        /// </summary>
        private CommandBuffer _opaqueCb;
        private RenderTexture _colorOpaque;

        private MipBiasMode _mipMode;

        // FSR 4: pipeline nativa AMD
        private bool _useFsr4;
        /// <summary>
        /// Despite its name, it is also used on the FSR 3.1 path to copy depth and motion when
        /// final effects were moved to the presenter.
        /// </summary>
        private ComputeShader _fsr4Prepare;
        /// <summary>
        /// Render-size copies of depth and motion vectors written by the prepare dispatch; created
        /// on the FSR 3.1 path too when effects were moved.
        /// </summary>
        private RenderTexture _fsr4Depth, _fsr4Motion;
        // depth stabilizzato nel tempo, alla risoluzione piena: lo vede anche il blend delle modifiche
        private RenderTexture _sceneDepthFull, _sceneDepthHist;
        /// <summary>
        /// _lastStab remembers whether stabilisation ran last frame, so switching it on or off
        /// forces a history reset through _depthStabReset.
        /// </summary>
        private ComputeShader _depthStab; private bool _lastStab, _depthStabReset = true;
        /// <summary>
        /// Depth image cleared to zero, handed to FSR 4 in place of real depth when the depth
        /// option is off.
        /// </summary>
        private RenderTexture _fsr4NoDepth;
        private bool _fsr4UseDepth;
        /// <summary>
        /// Built once in EnsureFsr4 with native texture pointers and sizes; each frame works on a
        /// copy, so these fixed fields are never overwritten.
        /// </summary>
        private Fsr4Native.FrameParams _fsr4Params;

        // Diagnostica
        internal int PreCullCount, PresenterPreCullCount, PresenterBlitCount, EndOfFrameBlitCount, SkippedCount, FsrDispatchCount;
        /// <summary>
        /// Make each warning in EnforceCameraRequirements appear only once per component, however
        /// often the camera is changed back.
        /// </summary>
        private bool _warnedDepthMode, _warnedAA;

        /// <summary>
        /// Shader property IDs are looked up once and shared by the prepare and depth-stabilisation
        /// dispatches.
        /// </summary>
        private static readonly int IdHistory = Shader.PropertyToID("_History");
        private static readonly int IdOut = Shader.PropertyToID("_Out");
        private static readonly int IdParams = Shader.PropertyToID("_Params");
        private static readonly int IdSizes = Shader.PropertyToID("_Sizes");
        private static readonly int IdInDepth = Shader.PropertyToID("_InDepth");
        private static readonly int IdInMotion = Shader.PropertyToID("_InMotion");
        private static readonly int IdOutDepth = Shader.PropertyToID("_OutDepth");
        private static readonly int IdOutMotion = Shader.PropertyToID("_OutMotion");
        private static readonly int IdSize = Shader.PropertyToID("_Size");

        // ---- accesso per la diagnostica
        internal RenderTexture DebugSceneDepth { get { return _sceneDepthFull; } }
        internal RenderTexture DebugLowDepth { get { return _fsr4Depth; } }
        internal Vector2 DebugJitter { get { return _desc.JitterOffset; } }

        /// <summary>
        /// Either temporal upscaler needs jitter, depth and motion vectors; the bilinear path needs
        /// none of them.
        /// </summary>
        private bool Temporal { get { return _useFsr || _useFsr4; } }
        /// <summary>
        /// FSR 4 has no managed context, so it counts as ready once its output texture exists; FSR
        /// 3.1 needs its context.
        /// </summary>
        private bool TemporalReady { get { return _useFsr4 ? _upscaled != null : _context != null; } }

        /// <summary>
        /// Used in the command-buffer name and log lines, so it reflects the upscaler actually in
        /// use, not the one requested.
        /// </summary>
        internal string UpscalerName
        {
            get
            {
                if (_useFsr4) return "FSR 4";
                if (_useFsr) return "FSR 3.1";
                return "bilineare";
            }
        }

        /// <summary>
        /// When FSR 3.1 is active but FSR 4 was requested, the text reports the fallback.
        /// </summary>
        internal string StatusText
        {
            get
            {
                string name;
                if (_useFsr4)
                {
                    string v = Fsr4Native.VersionName;
                    // A version string ending in '*' gets the driver label with the '*' and
                    // trailing spaces stripped; an empty or unknown version shows the starting
                    // text.
                    if (string.IsNullOrEmpty(v) || v == "sconosciuta") name = Plugin.L("FSR 4 (starting...)", "FSR 4 (avvio...)");
                    else name = v.EndsWith("*") ? "FSR " + v.TrimEnd('*', ' ') + Plugin.L(" (AMD driver)", " (driver AMD)") : "FSR " + v;
                }
                else if (_useFsr)
                    name = _upscalerSetting == UpscalerType.FSR4 ? Plugin.L("FSR 3.1 (FSR 4 not available)", "FSR 3.1 (FSR 4 non disponibile)") : Plugin.L("FSR 3.1 (built-in)", "FSR 3.1 (integrato)");
                else name = Plugin.L("Bilinear", "Bilineare");

                string q = Temporal ? " · " + _quality : "";
                // For example, a 1280x720 _lowRes on a 1920x1080 screen appends " · 1280×720 →
                // 1920×1080"; nothing is appended before the texture exists.
                string res = _lowRes != null ? string.Format(" · {0}×{1} → {2}×{3}", _lowRes.width, _lowRes.height, Screen.width, Screen.height) : "";
                return name + q + res;
            }
        }

        /// <summary>
        /// The upscaled image is only preferred when a temporal path is active and its texture
        /// exists; otherwise the low-resolution image is presented and stretched by the blit.
        /// </summary>
        internal RenderTexture Output
        {
            get
            {
                if (Temporal && _upscaled != null) return _upscaled;
                return _lowRes;
            }
        }

        // Se qualche impostazione è cambiata rispetto a quando è stato costruito il sistema, va rifatto.
        internal bool NeedsRebuild()
        {
            // The reactive comparison uses the current _useFsr, so toggling the reactive option
            // triggers a rebuild only on the FSR 3.1 path.
            if (_upscalerSetting != Plugin.Upscaler.Value || _quality != (Fsr3Upscaler.QualityMode)Plugin.FsrQuality.Value
                || _depthSource != Plugin.FsrDepthSource.Value || _fsr4UseDepth != Plugin.Fsr4UseDepth.Value
                || _splitPostFxSetting != Plugin.FullResPostFx.Value
                || _useReactive != (_useFsr && Plugin.FsrReactive.Value) || _mipMode != Plugin.MipBiasSetting.Value)
                return true;
            // FSR 4 richiesto: se ancora non e' attivo, ritenta
            return _useFsr4 && Fsr4Native.Failed;
        }

        /// <summary>
        /// Resolves the fallback chain FSR 4, then FSR 3.1, then bilinear, builds the presenter,
        /// and hooks the command buffers into the game camera.
        /// </summary>
        private void Awake()
        {
            _cam = GetComponent<Camera>();
            _mode = PresentMode.Presenter;
            _upscalerSetting = Plugin.Upscaler.Value;
            _quality = (Fsr3Upscaler.QualityMode)Plugin.FsrQuality.Value;
            _depthSource = Plugin.FsrDepthSource.Value;
            _fsr4UseDepth = Plugin.Fsr4UseDepth.Value;
            _splitPostFxSetting = Plugin.FullResPostFx.Value;
            _mipMode = Plugin.MipBiasSetting.Value;

            // FSR 4 needs its prepare shader, no earlier native failure and a reported available
            // plugin; any missing piece falls back to FSR 3.1.
            if (_upscalerSetting == UpscalerType.FSR4)
            {
                _fsr4Prepare = FsrShaders.GetFsr4Prepare();
                _useFsr4 = _fsr4Prepare != null && !Fsr4Native.Failed && Fsr4Native.IsAvailable();
                if (!_useFsr4) Plugin.Log.LogWarning("FSR 4 non disponibile: uso FSR 3.1.");
            }

            bool wantFsr3 = _upscalerSetting == UpscalerType.FSR3
                || (_upscalerSetting == UpscalerType.FSR4 && !_useFsr4);
            // Even FSR 3.1 needs its shaders; without them both temporal flags stay false and the
            // bilinear stretch is used.
            _useFsr = wantFsr3 && FsrShaders.Get() != null;
            if (wantFsr3 && !_useFsr) Plugin.Log.LogWarning("FSR non disponibile: uso lo stiramento bilineare.");

            // ---- Presenter ---------------------------------------------------------------
            if (_mode == PresentMode.Presenter)
            {
                // Kept inactive while being configured, so the Camera and LowResPresenter only
                // start once Owner and the command buffers are in place at SetActive(true).
                var pgo = new GameObject("OutwardFSR_Presenter");
                pgo.hideFlags = HideFlags.DontSave;
                pgo.SetActive(false);
                // Parented with worldPositionStays false, so it sits at the game camera's position
                // and follows its transform.
                pgo.transform.SetParent(_cam.transform, false);
                _presenter = pgo.AddComponent<Camera>();
                _presenter.cullingMask = 0;
                _presenter.clearFlags = CameraClearFlags.Nothing;
                // A higher camera depth makes it render after the game camera in the same frame,
                // once the upscaled image is ready.
                _presenter.depth = _cam.depth + 0.01f;          // sempre un po' piu' alta della camera del gioco
                _presenter.useOcclusionCulling = false;
                _presenter.allowMSAA = false;
                _presenter.renderingPath = RenderingPath.Forward;
                // Projection settings are copied now and kept in step every LateUpdate.
                _presenter.fieldOfView = _cam.fieldOfView;
                _presenter.nearClipPlane = _cam.nearClipPlane;
                _presenter.farClipPlane = _cam.farClipPlane;
                pgo.AddComponent<LowResPresenter>().Owner = this;

                // TryCreate may return null; post-processing then stays at low resolution and the
                // presenter does not use HDR.
                if (_splitPostFxSetting) _postFx = PostFxSplit.TryCreate(_cam, _presenter);
                _presenter.allowHDR = _postFx != null;    // una texture HDR per tenere bloom/grading fino alla presentazione

                // Moved final effects need a prepared depth texture, so they are only moved on a
                // temporal path with the prepare shader loaded.
                if (_postFx != null && Temporal)
                {
                    if (_fsr4Prepare == null) _fsr4Prepare = FsrShaders.GetFsr4Prepare();
                    if (_fsr4Prepare != null)
                    {
                        _postFx.MoveFinalEffects(_cam, _presenter);
                        if (_postFx.HasMovedEffects)
                        {
                            // la profondita' per gli effetti finali spostati sul presenter
                            _presenterDepthCb = new CommandBuffer { name = "OutwardFSR: profondita' per effetti finali" };
                            _presenter.AddCommandBuffer(CameraEvent.BeforeImageEffects, _presenterDepthCb);
                        }
                    }
                }

                _presentCb = new CommandBuffer { name = "OutwardFSR: present" };
                _presenter.AddCommandBuffer(CameraEvent.BeforeForwardOpaque, _presentCb);
                pgo.SetActive(true);
            }

            // ---- FSR dentro la catena ---------------------------------------------------
            if (Temporal)
            {
                // The original depth mode is saved so OnDestroy can restore it after depth and
                // motion vectors were forced on.
                _originalDepthMode = _cam.depthTextureMode;
                _cam.depthTextureMode |= DepthTextureMode.Depth | DepthTextureMode.MotionVectors;
                _ppl = GetComponent<PostProcessLayer>();
                // The game's own antialiasing is turned off because the upscaler already resolves
                // the jittered frames.
                if (_ppl != null) { _originalAA = _ppl.antialiasingMode; _ppl.antialiasingMode = PostProcessLayer.Antialiasing.None; }

                _fsrCb = new CommandBuffer { name = "OutwardFSR: " + UpscalerName };
                // AfterImageEffects places the upscale after the camera's image effects, so the
                // upscaler reads the post-processed low-resolution colour.
                _cam.AddCommandBuffer(CameraEvent.AfterImageEffects, _fsrCb);

                // The reactive mask is generated only through the FSR 3.1 context, so the FSR 4
                // path never enables it.
                _useReactive = _useFsr && Plugin.FsrReactive.Value;
                if (_useReactive)
                {
                    _opaqueCb = new CommandBuffer { name = "OutwardFSR: opaque copy" };
                    _cam.AddCommandBuffer(CameraEvent.BeforeForwardAlpha, _opaqueCb);
                }
            }

            Plugin.Log.LogInfo("Upscaling attivo su '" + _cam.name + "': "
                + (Temporal ? UpscalerName + " " + _quality : "bilineare")
                + ", post-processing " + (_postFx != null ? "a piena risoluzione" : "a bassa risoluzione"));

            StartCoroutine(EndOfFrameLoop());
        }

        // Altre mod possono aver rimosso profondita'/vettori di movimento o riattivato l'antialiasing.
        private void EnforceCameraRequirements()
        {
            // Called every LateUpdate, so changes made by other code are undone before the next
            // frame renders.
            if (!Temporal) return;
            if ((_cam.depthTextureMode & (DepthTextureMode.Depth | DepthTextureMode.MotionVectors)) != (DepthTextureMode.Depth | DepthTextureMode.MotionVectors))
            {
                if (!_warnedDepthMode) { _warnedDepthMode = true; Plugin.Log.LogWarning("Un'altra mod ha tolto profondita'/vettori di movimento alla telecamera: li ripristino (servono a FSR)."); }
                _cam.depthTextureMode |= DepthTextureMode.Depth | DepthTextureMode.MotionVectors;
            }
            if (_ppl != null && _ppl.antialiasingMode != PostProcessLayer.Antialiasing.None)
            {
                if (!_warnedAA) { _warnedAA = true; Plugin.Log.LogWarning("Un'altra mod ha riattivato l'antialiasing del gioco (" + _ppl.antialiasingMode + "): lo disattivo, FSR fa gia' da antialiasing."); }
                // The re-enabled mode replaces the saved one, so OnDestroy restores whatever mode
                // was last set.
                _originalAA = _ppl.antialiasingMode;
                _ppl.antialiasingMode = PostProcessLayer.Antialiasing.None;
            }
        }

        /// <summary>
        /// Temporal paths take the size from the quality mode; the bilinear path scales by
        /// RenderScale clamped to 0.33–1. For example, 1920x1080 at 0.5 gives 960x540, and 0.2
        /// clamps to 0.33, giving 634x356.
        /// </summary>
        private Vector2Int ComputeRenderSize()
        {
            if (Temporal)
            {
                Fsr3Upscaler.GetRenderResolutionFromQualityMode(out int rw, out int rh, Screen.width, Screen.height, _quality);
                return new Vector2Int(Mathf.Max(1, rw), Mathf.Max(1, rh));
            }
            float s = Mathf.Clamp(Plugin.RenderScale.Value, 0.33f, 1f);
            return new Vector2Int(Mathf.Max(1, Mathf.RoundToInt(Screen.width * s)), Mathf.Max(1, Mathf.RoundToInt(Screen.height * s)));
        }

        private void LateUpdate()
        {
            // If other code has assigned a different target texture, this camera is left alone;
            // OnPreCull then counts the frame as skipped.
            if (_cam.targetTexture != null && _cam.targetTexture != _lowRes) return;
            EnforceCameraRequirements();
            if (_presenter != null)
            {
                _presenter.fieldOfView = _cam.fieldOfView;
                _presenter.nearClipPlane = _cam.nearClipPlane;
                _presenter.farClipPlane = _cam.farClipPlane;
            }

            if (_postFx != null)
            {
                // Preferisci la profondità stabilizzata (piena risoluzione): la vedono anche gli effetti rimasti
                _postFx.DepthOverride = _sceneDepthFull != null ? _sceneDepthFull : _fsr4Depth;
                _postFx.SyncMovedEffects();
            }

            // The low-resolution texture is ensured first because EnsureFsr takes its native
            // pointer and its format for the opaque copy.
            Vector2Int render = ComputeRenderSize();
            EnsureTexture(render.x, render.y);
            if (Temporal)
                EnsureFsr(new Vector2Int(Screen.width, Screen.height), render);
            // Cleared again by RestoreTarget at end of frame, so the target is reassigned here
            // every frame.
            _cam.targetTexture = _lowRes;
        }

        /// <summary>
        /// Runs just before the camera culls, so the jittered projection and the freshly recorded
        /// commands apply to this frame's render.
        /// </summary>
        private void OnPreCull()
        {
            if (_cam.targetTexture != _lowRes) { SkippedCount++; return; }

            PreCullCount++;

            if (Temporal && TemporalReady)
            {
                ApplyJitter();
                if (_useFsr4) BuildFsr4Commands(); else BuildFsrCommands();
            }
        }

        /// <summary>
        /// Jitter is given in render pixels; clip space spans 2 units across the width, so the
        /// shift is 2*jx/width. For example, jx = 0.25 at 1280 wide gives about 0.00039.
        /// </summary>
        private void ApplyJitter()
        {
            int phases = Fsr3Upscaler.GetJitterPhaseCount(_renderSize.x, _displaySize.x);
            Fsr3Upscaler.GetJitterOffset(out float jx, out float jy, UnityEngine.Time.frameCount, phases);
            _desc.JitterOffset = new Vector2(jx, jy);

            Matrix4x4 jitter = Matrix4x4.Translate(new Vector3(2f * jx / _renderSize.x, 2f * jy / _renderSize.y, 0f));
            // The unjittered matrix is stored first so motion vectors ignore the jitter;
            // RestoreTarget resets the projection each frame, so offsets never accumulate.
            _cam.nonJitteredProjectionMatrix = _cam.projectionMatrix;
            _cam.projectionMatrix = jitter * _cam.nonJitteredProjectionMatrix;
            _cam.useJitteredProjectionMatrixForTransparentRendering = true;
        }

        /// <summary>
        /// Rebuilt every frame because jitter, timing, sharpening and debug settings can change
        /// between frames.
        /// </summary>
        private void BuildFsrCommands()
        {
            _fsrCb.Clear();
            // The prepare pass runs here only when moved final effects need full-resolution depth
            // and the render-size copies exist.
            if (_postFx != null && _postFx.HasMovedEffects && _fsr4Depth != null)
                AddPrepareDispatch(_fsrCb);

            _desc.Color = new ResourceView(new RenderTargetIdentifier(_lowRes), RenderTextureSubElement.Default);
            // Profondità: in risoluzione di render
            if (_depthSource != DepthSource.CameraDepthTexture)
            {
                // Depth comes either from the camera target's own depth buffer or from the
                // built-in depth texture, depending on the setting.
                _desc.Depth = new ResourceView(new RenderTargetIdentifier(BuiltinRenderTextureType.CameraTarget), RenderTextureSubElement.Depth);
            }
            else
            {
                _desc.Depth = new ResourceView(new RenderTargetIdentifier(BuiltinRenderTextureType.Depth), RenderTextureSubElement.Depth);
            }

            _desc.MotionVectors = new ResourceView(new RenderTargetIdentifier(BuiltinRenderTextureType.MotionVectors), RenderTextureSubElement.Default);
            // Niente esposizione/reattività né trasparenza nel percorso semplice
            _desc.Exposure = ResourceView.Unassigned;
            _desc.Reactive = ResourceView.Unassigned;
            _desc.TransparencyAndComposition = ResourceView.Unassigned;

            // Output upscaled
            _desc.Output = new ResourceView(new RenderTargetIdentifier(_upscaled), RenderTextureSubElement.Default);

            _desc.PreExposure = 1f;
            _desc.EnableSharpening = Plugin.FsrSharpen.Value;
            _desc.Sharpness = Mathf.Clamp01(Plugin.FsrSharpness.Value);
            // Scales Unity's UV-space motion vectors to render pixels and flips their direction; a
            // 0.01 UV motion at 1280 wide becomes -12.8 pixels.
            _desc.MotionVectorScale = new Vector2(-_renderSize.x, -_renderSize.y);
            _desc.RenderSize = _renderSize;
            _desc.UpscaleSize = _displaySize;
            _desc.FrameTimeDelta = UnityEngine.Time.unscaledDeltaTime;
            _desc.CameraNear = _cam.nearClipPlane;
            _desc.CameraFar = _cam.farClipPlane;
            // The upscaler expects the vertical field of view in radians, while Unity stores it in
            // degrees.
            _desc.CameraFovAngleVertical = _cam.fieldOfView * Mathf.Deg2Rad;
            _desc.ViewSpaceToMetersFactor = 1f;
            _desc.VelocityFactor = 1f;
            _desc.Reset = _resetHistory;
            _desc.Flags = Plugin.FsrDebugView.Value ? Fsr3Upscaler.DispatchFlags.DrawDebugView : 0;

            // Auto reactive needs the opaque-only copy; without it the flag stays off even if the
            // setting is on.
            _desc.EnableAutoReactive = Plugin.FsrAutoTcr.Value && _colorOpaque != null;
            if (_desc.EnableAutoReactive)
            {
                _desc.ColorOpaqueOnly = new ResourceView(new RenderTargetIdentifier(_colorOpaque), RenderTextureSubElement.Default);
                _desc.AutoTcThreshold = 0.05f;
                _desc.AutoTcScale = 1f;
                _desc.AutoReactiveScale = 5f;
                _desc.AutoReactiveMax = 0.9f;
            }

            // History reset is consumed by this dispatch; later frames keep history until
            // something sets the flag again.
            _resetHistory = false;

            // On reversed-Z platforms near and far are swapped to match the EnableDepthInverted
            // flag used when the context was created.
            if (UnityEngine.SystemInfo.usesReversedZBuffer)
            {
                float near = _desc.CameraNear;
                _desc.CameraNear = _desc.CameraFar;
                _desc.CameraFar = near;
            }

            if (_useReactive && _colorOpaque != null)
            {
                // The temporary mask must be allocated before GenerateReactiveMask writes it and
                // released only after Dispatch has been recorded, because Dispatch reads it.
                _fsrCb.GetTemporaryRT(Fsr3ShaderIDs.UavAutoReactive, _renderSize.x, _renderSize.y, 0, FilterMode.Point,
                    GraphicsFormat.R8_UNorm, 1, true);
                _genDesc.ColorOpaqueOnly = new ResourceView(new RenderTargetIdentifier(_colorOpaque), RenderTextureSubElement.Default);
                _genDesc.ColorPreUpscale = new ResourceView(new RenderTargetIdentifier(_lowRes), RenderTextureSubElement.Default);
                _genDesc.OutReactive = new ResourceView(new RenderTargetIdentifier(Fsr3ShaderIDs.UavAutoReactive), RenderTextureSubElement.Default);
                _genDesc.RenderSize = _renderSize;
                _genDesc.Scale = 0.5f;
                _genDesc.CutoffThreshold = 0.2f;
                _genDesc.BinaryValue = 0.9f;
                _genDesc.Flags = Fsr3Upscaler.GenerateReactiveFlags.ApplyTonemap
                    | Fsr3Upscaler.GenerateReactiveFlags.ApplyThreshold
                    | Fsr3Upscaler.GenerateReactiveFlags.UseComponentsMax;
                _context.GenerateReactiveMask(_genDesc, _fsrCb);

                _desc.Reactive = new ResourceView(new RenderTargetIdentifier(Fsr3ShaderIDs.UavAutoReactive), RenderTextureSubElement.Default);
            }
            _context.Dispatch(_desc, _fsrCb);
            if (_useReactive && _colorOpaque != null)
                _fsrCb.ReleaseTemporaryRT(Fsr3ShaderIDs.UavAutoReactive);
            // Leaves the camera target bound for anything the pipeline records after this buffer.
            _fsrCb.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            FsrDispatchCount++;
        }

        // Copia profondita' e vettori di movimento alla risoluzione di render; con effetti finali spostati
        // prepara anche la profondita' a piena risoluzione (stabilizzata se richiesto).
        private void AddPrepareDispatch(CommandBuffer cb)
        {
            // Depth is read at render size from the resolved depth texture or the camera target,
            // matching the FSR 3.1 depth source setting.
            int w = _renderSize.x, h = _renderSize.y;
            var depthId = _depthSource == DepthSource.CameraDepthTexture
                ? new RenderTargetIdentifier(BuiltinRenderTextureType.ResolvedDepth)
                : new RenderTargetIdentifier(BuiltinRenderTextureType.CameraTarget);

            cb.SetComputeTextureParam(_fsr4Prepare, 0, IdInDepth, depthId, 0, RenderTextureSubElement.Depth);
            cb.SetComputeTextureParam(_fsr4Prepare, 0, IdInMotion, new RenderTargetIdentifier(BuiltinRenderTextureType.MotionVectors));
            cb.SetComputeTextureParam(_fsr4Prepare, 0, IdOutDepth, _fsr4Depth);
            cb.SetComputeTextureParam(_fsr4Prepare, 0, IdOutMotion, _fsr4Motion);
            cb.SetComputeIntParams(_fsr4Prepare, IdSize, w, h);
            // One thread group covers 8x8 pixels, rounded up: 1280x720 gives 160x90 groups, and
            // 1281 wide gives 161.
            cb.DispatchCompute(_fsr4Prepare, 0, (w + 7) / 8, (h + 7) / 8, 1);

            if (_postFx != null && _postFx.HasMovedEffects)
            {
                // The stabilisation shader is loaded lazily, the first time the option is on.
                if (_depthStab == null && Plugin.AtmosphereStab.Value)
                    _depthStab = FsrShaders.GetDepthStab();
                bool stab = Plugin.AtmosphereStab.Value && _depthStab != null;
                if (stab != _lastStab) { _depthStabReset = true; _lastStab = stab; }
                // The full-resolution depth is recreated when the display size changes or
                // stabilisation needs a history that does not exist yet.
                if (_sceneDepthFull == null || _sceneDepthFull.width != _displaySize.x || _sceneDepthFull.height != _displaySize.y || (stab && _sceneDepthHist == null))
                {
                    ReleaseRT(ref _sceneDepthFull); ReleaseRT(ref _sceneDepthHist);
                    // Random write is enabled only for stabilisation, which writes via compute;
                    // otherwise a Blit fills the texture.
                    _sceneDepthFull = NewRT("OutwardFSR_SceneDepthFull", _displaySize.x, _displaySize.y, RenderTextureFormat.RFloat, stab);
                    _sceneDepthFull.filterMode = FilterMode.Bilinear;
                    if (stab)
                    {
                        _sceneDepthHist = NewRT("OutwardFSR_SceneDepthHist", _displaySize.x, _displaySize.y, RenderTextureFormat.RFloat, true);
                        _sceneDepthHist.filterMode = FilterMode.Bilinear;
                    }
                    _depthStabReset = true;
                }

                if (stab)
                {
                    // Ping-pong swap: last frame's output becomes the history read by this
                    // dispatch, and the other texture is overwritten.
                    var tmp = _sceneDepthFull; _sceneDepthFull = _sceneDepthHist; _sceneDepthHist = tmp;
                    // x and y carry the jitter in UV units with y negated; w is 1 when history
                    // must be discarded because of a toggle, a new texture or an upscaler reset.
                    var p = new Vector4(_desc.JitterOffset.x / w, -_desc.JitterOffset.y / h,
                        0.9f, (_depthStabReset || _resetHistory) ? 1f : 0f);
                    _depthStabReset = false;
                    cb.SetComputeTextureParam(_depthStab, 0, IdInDepth, _fsr4Depth);
                    cb.SetComputeTextureParam(_depthStab, 0, IdInMotion, _fsr4Motion);
                    cb.SetComputeTextureParam(_depthStab, 0, IdHistory, _sceneDepthHist);
                    cb.SetComputeTextureParam(_depthStab, 0, IdOut, _sceneDepthFull);
                    cb.SetComputeVectorParam(_depthStab, IdParams, p);
                    cb.SetComputeIntParams(_depthStab, IdSizes,
                        _displaySize.x, _displaySize.y, w, h);
                    cb.DispatchCompute(_depthStab, 0, (_displaySize.x + 7) / 8, (_displaySize.y + 7) / 8, 1);
                }
                else
                {
                    // Without stabilisation the render-size depth is stretched to display size,
                    // with sampling shifted by the jitter in UV units.
                    var off = new Vector2(_desc.JitterOffset.x / w, _desc.JitterOffset.y / h);
                    cb.Blit(_fsr4Depth, _sceneDepthFull, Vector2.one, off);
                }

                _postFx.DepthOverride = _sceneDepthFull;
                _postFx.ApplyDepthOverride();
                // The presenter's depth binding now points at the full-resolution texture instead
                // of the render-size one set in EnsureFsr.
                if (_presenterDepthCb != null) { _presenterDepthCb.Clear(); _presenterDepthCb.SetGlobalTexture("_CameraDepthTexture", _sceneDepthFull); }
            }
        }

        /// <summary>
        /// The native plugin reads render-size depth and motion, so the prepare pass always runs
        /// before the event.
        /// </summary>
        private void BuildFsr4Commands()
        {
            _fsrCb.Clear();
            AddPrepareDispatch(_fsrCb);

            // Per-frame values go into a copy of the struct; Push turns it into data passed with
            // the plugin event, which runs at this point in the buffer.
            var p = _fsr4Params;
            p.JitterX = _desc.JitterOffset.x;
            p.JitterY = _desc.JitterOffset.y;
            // Frame time is passed in milliseconds, unlike the FSR 3.1 description, which takes
            // seconds.
            p.FrameTimeMs = UnityEngine.Time.unscaledDeltaTime * 1000f;
            p.Sharpness = Mathf.Clamp01(Plugin.FsrSharpness.Value);
            p.EnableSharpening = Plugin.FsrSharpen.Value ? 1 : 0;
            p.CameraNear = _cam.nearClipPlane;
            p.CameraFar = _cam.farClipPlane;
            p.FovY = _cam.fieldOfView * Mathf.Deg2Rad;
            p.Reset = _resetHistory ? 1 : 0;
            _resetHistory = false;
            _fsrCb.IssuePluginEventAndData(Fsr4Native.EventFunc, Fsr4Native.EventFrame, Fsr4Native.Push(ref p));
            _fsrCb.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            FsrDispatchCount++;
        }

        /// <summary>
        /// Textures have no depth buffer and are created immediately, so GetNativeTexturePtr
        /// returns a valid pointer right away.
        /// </summary>
        private static RenderTexture NewRT(string name, int w, int h, RenderTextureFormat format, bool uav)
        {
            var rt = new RenderTexture(w, h, 0, format, RenderTextureReadWrite.Linear);
            rt.name = name;
            rt.enableRandomWrite = uav;
            rt.filterMode = FilterMode.Bilinear;
            rt.hideFlags = HideFlags.DontSave;
            rt.Create();
            return rt;
        }

        /// <summary>
        /// Called only from EnsureFsr after _upscaled exists; it also needs _lowRes, because their
        /// native pointers are stored once here.
        /// </summary>
        private void EnsureFsr4(Vector2Int display, Vector2Int render)
        {
            _fsr4Depth = NewRT("OutwardFSR4_Depth", render.x, render.y, RenderTextureFormat.RFloat, true);
            _fsr4Depth.filterMode = FilterMode.Bilinear;
            if (!_fsr4UseDepth)
            {
                _fsr4NoDepth = NewRT("OutwardFSR4_NoDepth", render.x, render.y, RenderTextureFormat.RFloat, true);
                // Clears through the active render target and restores the previous one, leaving
                // other rendering unaffected.
                var prev = RenderTexture.active; RenderTexture.active = _fsr4NoDepth; GL.Clear(false, true, Color.clear); RenderTexture.active = prev;
            }
            _fsr4Motion = NewRT("OutwardFSR4_Motion", render.x, render.y, RenderTextureFormat.RGHalf, true);
            int flags = UnityEngine.SystemInfo.usesReversedZBuffer ? Fsr4Native.FlagDepthInverted : 0;
            // HDR and auto exposure are requested only when post-processing runs at full
            // resolution, where the input stays HDR.
            if (_postFx != null) flags |= Fsr4Native.FlagAutoExposure | Fsr4Native.FlagHdr;
            // _lowRes always changes size with the render size, so a recreated _lowRes always goes
            // through EnsureFsr and refreshes these pointers.
            _fsr4Params = new Fsr4Native.FrameParams
            {
                Color = _lowRes.GetNativeTexturePtr(),
                Depth = (_fsr4UseDepth ? _fsr4Depth : _fsr4NoDepth).GetNativeTexturePtr(),
                Motion = _fsr4Motion.GetNativeTexturePtr(),
                Output = _upscaled.GetNativeTexturePtr(),
                RenderW = render.x, RenderH = render.y, DisplayW = display.x, DisplayH = display.y,
                MvScaleX = -render.x, MvScaleY = -render.y, CreateFlags = flags,
            };
        }

        /// <summary>
        /// Rebuilds everything whenever the display or render size changes or the temporal path is
        /// not ready yet.
        /// </summary>
        private void EnsureFsr(Vector2Int display, Vector2Int render)
        {
            if (TemporalReady && display == _displaySize && render == _renderSize)
                return;

            // The old context and textures are destroyed first, so nothing keeps references to
            // sizes that no longer match.
            DestroyFsr();
            _displaySize = display; _renderSize = render;

            _upscaled = new RenderTexture(display.x, display.y, 0, RenderTextureFormat.ARGBHalf);
            _upscaled.name = "OutwardFSR_Upscaled";
            _upscaled.enableRandomWrite = true;
            _upscaled.filterMode = FilterMode.Bilinear;
            _upscaled.hideFlags = HideFlags.DontSave;
            _upscaled.Create();

            if (_useFsr4)
            {
                EnsureFsr4(display, render);
            }
            else
            {
                // Same HDR and auto-exposure rule as FSR 4: enabled only with full-resolution
                // post-processing.
                var flags = _postFx != null ? (Fsr3Upscaler.InitializationFlags.EnableHighDynamicRange | Fsr3Upscaler.InitializationFlags.EnableAutoExposure) : (Fsr3Upscaler.InitializationFlags)0;
                // Reversed-Z platforms dispatch with near and far swapped, so the context reads
                // depth as inverted.
                if (UnityEngine.SystemInfo.usesReversedZBuffer) flags |= Fsr3Upscaler.InitializationFlags.EnableDepthInverted;
                _context = Fsr3Upscaler.CreateContext(display, render, FsrShaders.Get(), flags);
                // FSR 3.1 reads depth and motion directly, so render-size copies are only needed
                // for moved final effects.
                if (_postFx != null && _postFx.HasMovedEffects)
                {
                    _fsr4Depth = NewRT("OutwardFSR_Depth", render.x, render.y, RenderTextureFormat.RFloat, true);
                    _fsr4Depth.filterMode = FilterMode.Bilinear;
                    _fsr4Motion = NewRT("OutwardFSR_Motion", render.x, render.y, RenderTextureFormat.RGHalf, true);
                }
            }

            // Starts the presenter on render-size depth until the first prepare pass switches it
            // to full resolution.
            if (_presenterDepthCb != null)
            {
                _presenterDepthCb.Clear();
                if (_fsr4Depth != null) _presenterDepthCb.SetGlobalTexture("_CameraDepthTexture", _fsr4Depth);
            }

            if (_useReactive)
            {
                _colorOpaque = new RenderTexture(render.x, render.y, 0, _lowRes != null ? _lowRes.format : RenderTextureFormat.DefaultHDR);
                _colorOpaque.name = "OutwardFSR_OpaqueOnly";
                _colorOpaque.hideFlags = HideFlags.DontSave;
                _colorOpaque.Create();
                _opaqueCb.Clear();
                // Recorded once, because source and destination stay fixed until the next rebuild.
                _opaqueCb.Blit(new RenderTargetIdentifier(BuiltinRenderTextureType.CameraTarget), _colorOpaque);
            }

            // The texture mip bias is derived from the ratio of render to display width.
            MipBias.Apply(MipBias.Compute(_mipMode, render.x, display.x));
            _resetHistory = true;
            // Output now refers to the new _upscaled, so the present blit must be re-recorded.
            RebuildPresentBuffer();
            Plugin.Log.LogInfo(string.Format("{0} pronto: {1}x{2} -> {3}x{4} ({5}), maschera reattiva {6}, mipmap bias {7:F2}",
                UpscalerName, render.x, render.y, display.x, display.y, _quality, _useReactive ? "attiva" : "spenta", MipBias.CurrentBias));
        }

        private void DestroyFsr()
        {
            if (_context != null) { _context.Destroy(); _context = null; }
            if (_upscaled != null) { _upscaled.Release(); Destroy(_upscaled); _upscaled = null; }
            if (_colorOpaque != null) { _colorOpaque.Release(); Destroy(_colorOpaque); _colorOpaque = null; }
            ReleaseRT(ref _fsr4Depth); ReleaseRT(ref _fsr4Motion); ReleaseRT(ref _fsr4NoDepth);
            ReleaseRT(ref _sceneDepthFull); ReleaseRT(ref _sceneDepthHist);
        }

        /// <summary>
        /// Takes the field by reference so the caller's field ends up null and null-checks
        /// elsewhere stay valid.
        /// </summary>
        private static void ReleaseRT(ref RenderTexture rt)
        {
            if (rt == null) return;
            rt.Release(); Destroy(rt); rt = null;
        }

        // Il presenter copia l'uscita corrente sul backbuffer.
        private void RebuildPresentBuffer()
        {
            if (_presentCb == null) return;
            _presentCb.Clear();
            var src = Output;
            // The blit records the texture at recording time, so this must be redone whenever
            // Output changes.
            if (src != null) _presentCb.Blit(src, BuiltinRenderTextureType.CameraTarget);
        }

        /// <summary>
        /// Detaches the low-resolution target and clears the jittered projection; it runs at end of
        /// frame and on destroy.
        /// </summary>
        internal void RestoreTarget()
        {
            if (_cam == null) return;
            if (_lowRes != null && _cam.targetTexture == _lowRes) _cam.targetTexture = null;
            if (Temporal) _cam.ResetProjectionMatrix();
        }

        /// <summary>
        /// Runs after all cameras have rendered each frame, restoring the camera before the next
        /// LateUpdate.
        /// </summary>
        private IEnumerator EndOfFrameLoop()
        {
            var wait = new WaitForEndOfFrame();
            while (true)
            {
                yield return wait;
                RestoreTarget();
                if (_mode == PresentMode.FineFrame)
                {
                    if (Output != null) { Graphics.Blit(Output, (RenderTexture)null); EndOfFrameBlitCount++; }
                }
            }
        }

        /// <summary>
        /// Counters are zeroed after logging, so each line covers only the period since the
        /// previous call.
        /// </summary>
        internal void LogStats()
        {
            Plugin.Log.LogInfo(string.Format("[stat 2s] frame ridotti={0} saltati={1} FSR={2} presenter={3}/{4} fineFrame={5} | ",
                PreCullCount, SkippedCount, FsrDispatchCount, PresenterPreCullCount, PresenterBlitCount, EndOfFrameBlitCount)
                + "render=" + (_lowRes ? string.Format("{0}x{1}", _lowRes.width, _lowRes.height) : "-")
                + " output=" + (Output ? string.Format("{0}x{1}", Output.width, Output.height) : "-"));
            PreCullCount = SkippedCount = PresenterPreCullCount = PresenterBlitCount = EndOfFrameBlitCount = FsrDispatchCount = 0;
        }

        /// <summary>
        /// The upscaled image is saved only on temporal paths, where it differs from the
        /// low-resolution one.
        /// </summary>
        internal void SaveSnapshot()
        {
            Save(_lowRes, "OutwardFSR_lowres.png");
            if (Temporal) Save(_upscaled, "OutwardFSR_fsr.png");
        }

        private static void Save(RenderTexture src, string fileName)
        {
            if (src == null) { Plugin.Log.LogWarning("Nessuna immagine da salvare per " + fileName + "."); return; }
            // Converted through an 8-bit sRGB temporary so ReadPixels and PNG encoding work; HDR
            // values above 1 are clamped.
            var tmp = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(src, tmp);
            var prev = RenderTexture.active; RenderTexture.active = tmp;
            var tex = new Texture2D(tmp.width, tmp.height, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, tmp.width, tmp.height), 0, 0); tex.Apply();
            RenderTexture.active = prev; RenderTexture.ReleaseTemporary(tmp);
            string path = Path.Combine(BepInEx.Paths.BepInExRootPath, fileName);
            // The readback texture is destroyed even if writing the file throws.
            try { File.WriteAllBytes(path, tex.EncodeToPNG()); }
            finally { Destroy(tex); }
            Plugin.Log.LogInfo("Immagine salvata in " + path);
        }

        /// <summary>
        /// Recreated only on a size change; the 24-bit depth buffer is needed because the camera
        /// renders into it directly, and HDR follows the camera's setting.
        /// </summary>
        private void EnsureTexture(int w, int h)
        {
            if (_lowRes != null && _lowRes.width == w && _lowRes.height == h) return;
            ReleaseTexture();
            var fmt = _cam.allowHDR ? RenderTextureFormat.DefaultHDR : RenderTextureFormat.Default;
            _lowRes = new RenderTexture(w, h, 24, fmt);
            _lowRes.name = "OutwardFSR_LowRes";
            _lowRes.filterMode = FilterMode.Bilinear;
            _lowRes.hideFlags = HideFlags.DontSave;
            _lowRes.Create();
            _resetHistory = true;
            RebuildPresentBuffer();
            Plugin.Log.LogInfo(string.Format("Render a {0}x{1} (schermo {2}x{3})", w, h, Screen.width, Screen.height));
        }

        private void ReleaseTexture()
        {
            if (_lowRes == null) return;
            // The camera is detached before the texture is released, so it never renders into a
            // destroyed target.
            if (_cam != null && _cam.targetTexture == _lowRes) _cam.targetTexture = null;
            _lowRes.Release(); Destroy(_lowRes); _lowRes = null;
        }

        /// <summary>
        /// Undoes every camera change before releasing resources; the native release event is
        /// issued before DestroyFsr frees the textures FSR 4 was given.
        /// </summary>
        private void OnDestroy()
        {
            if (_cam != null)
            {
                RestoreTarget();
                if (_fsrCb != null) _cam.RemoveCommandBuffer(CameraEvent.AfterImageEffects, _fsrCb);
                if (_opaqueCb != null) _cam.RemoveCommandBuffer(CameraEvent.BeforeForwardAlpha, _opaqueCb);
                if (Temporal) _cam.depthTextureMode = _originalDepthMode;
            }
            if (_ppl != null) _ppl.antialiasingMode = _originalAA;
            _postFx?.Dispose(); _postFx = null;
            _fsrCb?.Release(); _fsrCb = null;
            _opaqueCb?.Release(); _opaqueCb = null;
            MipBias.Remove();
            if (_useFsr4) GL.IssuePluginEvent(Fsr4Native.EventFunc, Fsr4Native.EventRelease);
            DestroyFsr();
            ReleaseTexture();
            if (_presenter != null) Destroy(_presenter.gameObject);
            _presentCb?.Release(); _presentCb = null;
            _presenterDepthCb?.Release(); _presenterDepthCb = null;
        }
    }
}

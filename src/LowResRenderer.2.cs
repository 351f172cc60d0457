using System.Collections;
using System.IO;
using BepInEx;
using FidelityFX;
using FidelityFX.FSR3;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

namespace OutwardFSR
{
    internal class LowResRenderer : MonoBehaviour
    {
        private Camera _cam;
        private RenderTexture _lowRes;
        private Camera _presenter;
        private CommandBuffer _presentCb;

        // FSR 3.1 upscaling
        private bool _useFsr;
        private Fsr3UpscalerContext _context;
        private RenderTexture _upscaled;
        private CommandBuffer _fsrCb;
        private Vector2Int _displaySize;
        private Vector2Int _renderSize;
        private bool _resetHistory = true;
        private PostProcessLayer _ppl;
        private PostProcessLayer.Antialiasing _originalAA;

        private DepthTextureMode _originalDepthMode;
        private PresentMode _mode;
        private UpscalerType _upscalerSetting;
        private Fsr3Upscaler.QualityMode _quality;
        private DepthSource _depthSource;
        private bool _splitPostFxSetting;
        private PostFxSplit _postFx;
        private bool _useReactive;
        private CommandBuffer _opaqueCb;
        private RenderTexture _colorOpaque;
        /// <summary>
        /// Reused every frame. ApplyJitter writes JitterOffset here, and the FSR 4 path reads it
        /// from here as well.
        /// </summary>
        private readonly Fsr3Upscaler.DispatchDescription _desc = new Fsr3Upscaler.DispatchDescription();
        private readonly Fsr3Upscaler.GenerateReactiveDescription _genDesc =
            new Fsr3Upscaler.GenerateReactiveDescription();

        // FSR 4
        private MipBiasMode _mipMode;
        private bool _useFsr4;
        private ComputeShader _fsr4Prepare;
        private RenderTexture _fsr4Depth;
        private RenderTexture _fsr4Motion;
        private Fsr4Native.FrameParams _fsr4Params;

        internal int PreCullCount, PresenterPreCullCount, PresenterBlitCount,
                     EndOfFrameBlitCount, SkippedCount, FsrDispatchCount;

        private static readonly int IdInDepth = Shader.PropertyToID("_InDepth");
        private static readonly int IdInMotion = Shader.PropertyToID("_InMotion");
        private static readonly int IdOutDepth = Shader.PropertyToID("_OutDepth");
        private static readonly int IdOutMotion = Shader.PropertyToID("_OutMotion");
        private static readonly int IdSize = Shader.PropertyToID("_Size");

        /// <summary>Qualunque upscaler temporale (FSR 3.1 o FSR 4).</summary>
        private bool Temporal => _useFsr || _useFsr4;

        /// <summary>Pronto a ricevere fotogrammi (contesto o risorse allocate).</summary>
        private bool TemporalReady => _useFsr4 ? _upscaled != null : _context != null;

        internal string UpscalerName =>
            !Temporal ? "bilineare" : _useFsr4 ? "FSR 4" : "FSR 3.1";

        /// <summary>Testo da mostrare nell'overlay.</summary>
        internal string StatusText
        {
            get
            {
                string name;
                if (_useFsr4)
                {
                    string v = Fsr4Native.VersionName;
                    // An empty or "sconosciuta" version means the native side has not reported one
                    // yet. A trailing '*' is shown as the driver-provided version.
                    name = string.IsNullOrEmpty(v) || v == "sconosciuta"
                        ? Plugin.L("FSR 4 (starting...)", "FSR 4 (avvio...)")
                        : (v.EndsWith("*") ? "FSR " +
                           v.TrimEnd('*', ' ') + Plugin.L(" (AMD driver)", " (driver AMD)")
                                           : "FSR " + v);
                }
                else if (_useFsr)
                {
                    name = _upscalerSetting == UpscalerType.FSR4
                        ? Plugin.L("FSR 3.1 (FSR 4 not available)",
                                   "FSR 3.1 (FSR 4 non disponibile)")
                        : Plugin.L("FSR 3.1 (built-in)", "FSR 3.1 (integrato)");
                }
                else name = Plugin.L("Bilinear", "Bilineare");
                string q = Temporal ? " · " + _quality : "";
                string res = _lowRes != null
                    ? " · " + _lowRes.width + "×" + _lowRes.height + " → " +
                      Screen.width + "×" + Screen.height
                    : "";
                return name + q + res;
            }
        }

        /// <summary>Immagine da presentare: quella upscalata se presente,
        /// altrimenti il render ridotto.</summary>
        internal RenderTexture Output => Temporal && _upscaled != null ? _upscaled : _lowRes;

        /// <summary>Risoluzione di render prevista.</summary>
        private Vector2Int ComputeRenderSize()
        {
            if (Temporal)
            {
                Fsr3Upscaler.GetRenderResolutionFromQualityMode(out int w, out int h,
                    Screen.width, Screen.height, _quality);
                // Clamped to at least one pixel so texture creation never gets a zero size.
                return new Vector2Int(Mathf.Max(1, w), Mathf.Max(1, h));
            }
            // Example: a scale of 0.5 on 1920×1080 renders at 960×540. The scale is never below
            // 0.33.
            float s = Mathf.Clamp(Plugin.RenderScale.Value, 0.33f, 1f);
            return new Vector2Int(Mathf.Max(1, Mathf.RoundToInt(Screen.width * s)),
                                  Mathf.Max(1, Mathf.RoundToInt(Screen.height * s)));
        }

        private void Awake()
        {
            _cam = GetComponent<Camera>();
            _mode = PresentMode.Presenter;
            _upscalerSetting = Plugin.Upscaler.Value;
            _quality = (Fsr3Upscaler.QualityMode)Plugin.FsrQuality.Value;
            _depthSource = Plugin.FsrDepthSource.Value;
            _splitPostFxSetting = Plugin.FullResPostFx.Value;
            _mipMode = Plugin.MipBiasSetting.Value;

            if (_upscalerSetting == UpscalerType.FSR4)
            {
                _fsr4Prepare = FsrShaders.GetFsr4Prepare();
                _useFsr4 = _fsr4Prepare != null && !Fsr4Native.Failed &&
                           Fsr4Native.IsAvailable();
                if (!_useFsr4)
                    Plugin.Log.LogWarning(
                        "FSR 4 non disponibile: uso FSR 3.1.");
            }

            // FSR 3.1: scelto o ripiego quando FSR 4 non è disponibile.
            bool wantFsr = _upscalerSetting == UpscalerType.FSR3 ||
                           (_upscalerSetting == UpscalerType.FSR4 && !_useFsr4);
            _useFsr = wantFsr && FsrShaders.Get() != null;
            if (wantFsr && !_useFsr)
                Plugin.Log.LogWarning(
                    "FSR non disponibile: uso lo stiramento bilineare.");

            if (_mode == PresentMode.Presenter)
            {
                var go = new GameObject("OutwardFSR_Presenter");
                go.hideFlags = HideFlags.DontSave;
                // Kept inactive while it is configured, and activated only once its present buffer
                // is attached.
                go.SetActive(false);
                _presenter = go.AddComponent<Camera>();
                _presenter.cullingMask = 0;              // solo comandi e blit
                _presenter.clearFlags = CameraClearFlags.Nothing;
                // The higher depth makes the presenter render right after the main camera, once
                // the frame is complete.
                _presenter.depth = _cam.depth + 0.01f;   // appena dopo la camera principale
                _presenter.useOcclusionCulling = false;
                _presenter.allowMSAA = false;
                _presenter.renderingPath = RenderingPath.Forward; // più leggero
                _presenter.fieldOfView = _cam.fieldOfView;
                _presenter.nearClipPlane = _cam.nearClipPlane;
                _presenter.farClipPlane = _cam.farClipPlane;

                var lp = go.AddComponent<LowResPresenter>();
                lp.Owner = this;

                if (_splitPostFxSetting)
                    _postFx = PostFxSplit.TryCreate(_cam, _presenter);

                // HDR sul presenter solo se la pipeline di post dà HDR.
                _presenter.allowHDR = _postFx != null;

                _presentCb = new CommandBuffer { name = "OutwardFSR: present" };
                // The presenter draws nothing itself and does not clear, so this blit is its whole
                // output.
                _presenter.AddCommandBuffer(CameraEvent.BeforeForwardOpaque, _presentCb);
                go.SetActive(true);
            }

            if (Temporal)
            {
                // Profondità e motion vectors, AA nostro spento.
                _originalDepthMode = _cam.depthTextureMode;
                // The flags are OR-ed to keep whatever the game already requested. The original
                // mode is restored in OnDestroy.
                _cam.depthTextureMode |= DepthTextureMode.Depth | DepthTextureMode.MotionVectors;

                _ppl = GetComponent<PostProcessLayer>();
                if (_ppl != null)
                {
                    _originalAA = _ppl.antialiasingMode;
                    // The temporal upscaler replaces the post-process AA. The original mode is
                    // restored in OnDestroy.
                    _ppl.antialiasingMode = PostProcessLayer.Antialiasing.None;
                }

                _fsrCb = new CommandBuffer { name = "OutwardFSR: " + UpscalerName };
                _cam.AddCommandBuffer(CameraEvent.AfterImageEffects, _fsrCb);

                // Reactive mask: evita la scia della vegetazione semovente.
                _useReactive = _useFsr && Plugin.FsrReactive.Value;
                if (_useReactive)
                {
                    _opaqueCb = new CommandBuffer { name = "OutwardFSR: opaque copy" };
                    _cam.AddCommandBuffer(CameraEvent.BeforeForwardAlpha, _opaqueCb);
                }
            }

            Plugin.Log.LogInfo("Upscaling attivo su '" + _cam.name + "': " +
                (Temporal ? UpscalerName + " " + _quality
                          : "bilineare") +
                ", post-processing " + (_postFx != null ? "a piena risoluzione" : "a bassa risoluzione"));

            StartCoroutine(EndOfFrameLoop());
        }

        /// <summary>True se la configurazione è cambiata e serve ricostruire.</summary>
        internal bool NeedsRebuild()
        {
            // The reactive check repeats the expression used in Awake, so a fallback to bilinear
            // does not cause endless rebuilds. A native FSR 4 failure forces a rebuild even when
            // no setting changed.
            return _upscalerSetting != Plugin.Upscaler.Value
                || _quality != (Fsr3Upscaler.QualityMode)Plugin.FsrQuality.Value
                || _depthSource != Plugin.FsrDepthSource.Value
                || _splitPostFxSetting != Plugin.FullResPostFx.Value
                || _useReactive != (_useFsr && Plugin.FsrReactive.Value)
                || _mipMode != Plugin.MipBiasSetting.Value
                || (_useFsr4 && Fsr4Native.Failed);
        }

        // Prima del culling: nuova risoluzione e nuovo target.
        private void LateUpdate()
        {
            // Se un altro plugin ha già assegnato un target di terze parti, non
            // interferire.
            if (_cam.targetTexture != null && _cam.targetTexture != _lowRes) return;

            Vector2Int rs = ComputeRenderSize();
            // EnsureTexture must run before EnsureFsr. EnsureFsr4 stores
            // _lowRes.GetNativeTexturePtr() only when sizes change, and a new _lowRes only appears
            // with a new size, so the stored pointer stays current.
            EnsureTexture(rs.x, rs.y);
            if (Temporal) EnsureFsr(new Vector2Int(Screen.width, Screen.height), rs);
            _cam.targetTexture = _lowRes;
        }

        // Prima del render della camera: jitter e comandi dell'upscaler.
        private void OnPreCull()
        {
            // The camera was retargeted elsewhere, so no jitter or upscaler commands are recorded
            // for this frame.
            if (_cam.targetTexture != _lowRes) { SkippedCount++; return; }
            PreCullCount++;
            if (Temporal && TemporalReady)
            {
                ApplyJitter();
                // FSR 4 builds its own commands. The FSR 3.1 context is null on this path.
                if (_useFsr4) { BuildFsr4Commands(); return; }
                BuildFsrCommands();
            }
        }

        // Jitter della proiezione, applicato per fotogramma al culling.
        private void ApplyJitter()
        {
            // The phase count depends on the render-to-display width ratio, so it is recomputed
            // every frame from the current sizes.
            int phases = Fsr3Upscaler.GetJitterPhaseCount(_renderSize.x, _displaySize.x);
            Fsr3Upscaler.GetJitterOffset(out float jx, out float jy, Time.frameCount, phases);
            _desc.JitterOffset = new Vector2(jx, jy);

            // Converts the jitter from render pixels to NDC, since NDC spans 2 units across the
            // width. For example, jx = 0.5 px at 1280 wide gives 2·0.5/1280 ≈ 0.00078.
            // Left-multiplying adds this offset in clip space, so the whole image shifts by a
            // sub-pixel after the divide.
            Matrix4x4 T = Matrix4x4.Translate(new Vector3(2f * jx / _renderSize.x,
                                                          2f * jy / _renderSize.y, 0f));
            // nonJitteredProjectionMatrix is taken from the current projection before the jitter
            // is added. This only holds because RestoreTarget calls ResetProjectionMatrix at the
            // end of every frame. Without that reset, each frame would jitter an already jittered
            // matrix and the offsets would pile up.
            _cam.nonJitteredProjectionMatrix = _cam.projectionMatrix;
            _cam.projectionMatrix = T * _cam.nonJitteredProjectionMatrix;
            _cam.useJitteredProjectionMatrixForTransparentRendering = true;
        }

        private void BuildFsrCommands()
        {
            _fsrCb.Clear();

            _desc.Color = new ResourceView(_lowRes);
            // Depth: dalla depth texture o dal depth buffer del target della camera.
            _desc.Depth = _depthSource == DepthSource.Depth
                ? new ResourceView(BuiltinRenderTextureType.Depth, RenderTextureSubElement.Depth)
                : new ResourceView(BuiltinRenderTextureType.CameraTarget, RenderTextureSubElement.Depth);
            _desc.MotionVectors = new ResourceView(BuiltinRenderTextureType.MotionVectors);
            _desc.Exposure = ResourceView.Unassigned;
            _desc.Reactive = ResourceView.Unassigned;
            _desc.TransparencyAndComposition = ResourceView.Unassigned;
            _desc.Output = new ResourceView(_upscaled);
            _desc.PreExposure = 1f;
            _desc.EnableSharpening = Plugin.FsrSharpen.Value;
            _desc.Sharpness = Mathf.Clamp01(Plugin.FsrSharpness.Value);
            // Motion vectors are scaled by the render size with the sign flipped. EnsureFsr4 sets
            // MvScaleX/Y to the same values, so keep the two in step.
            _desc.MotionVectorScale = new Vector2(-_renderSize.x, -_renderSize.y);
            _desc.RenderSize = _renderSize;
            _desc.UpscaleSize = _displaySize;
            _desc.FrameTimeDelta = Time.unscaledDeltaTime;
            _desc.CameraNear = _cam.nearClipPlane;
            _desc.CameraFar = _cam.farClipPlane;
            _desc.CameraFovAngleVertical = _cam.fieldOfView * Mathf.Deg2Rad;
            _desc.ViewSpaceToMetersFactor = 1f;
            _desc.VelocityFactor = 1f;
            _desc.Reset = _resetHistory;
            _desc.Flags = Plugin.FsrDebugView.Value
                ? Fsr3Upscaler.DispatchFlags.DrawDebugView
                : 0;

            // Reactive automatico (AutoTCR) e debug.
            _desc.EnableAutoReactive = Plugin.FsrAutoTcr.Value && _colorOpaque != null;
            if (_desc.EnableAutoReactive)
            {
                _desc.ColorOpaqueOnly = new ResourceView(_colorOpaque);
                _desc.AutoTcThreshold = 0.05f;
                _desc.AutoTcScale = 1f;
                _desc.AutoReactiveScale = 5f;
                _desc.AutoReactiveMax = 0.9f;
            }

            // Reset is consumed by a single dispatch. It is set back to true only when the low-res
            // texture or the upscaler resources are recreated.
            _resetHistory = false;

            // Depth reversed-Z: near e far scambiati.
            if (SystemInfo.usesReversedZBuffer)
            {
                // CameraFar was already assigned above, so the new far value comes from
                // _cam.nearClipPlane and not from _desc.CameraNear, which has just been
                // overwritten.
                _desc.CameraNear = _desc.CameraFar;
                _desc.CameraFar = _cam.nearClipPlane;
            }

            // Reactive "fatta in casa".
            if (_useReactive && _colorOpaque != null)
            {
                // This temporary target is allocated and released inside the same command buffer.
                // Both steps are guarded by the same condition, so they always pair.
                _fsrCb.GetTemporaryRT(Fsr3ShaderIDs.UavAutoReactive, _renderSize.x, _renderSize.y,
                                      0, FilterMode.Point, GraphicsFormat.R8_UNorm, 1, true);
                _genDesc.ColorOpaqueOnly = new ResourceView(_colorOpaque);
                _genDesc.ColorPreUpscale = new ResourceView(_lowRes);
                _genDesc.OutReactive = new ResourceView(Fsr3ShaderIDs.UavAutoReactive);
                _genDesc.RenderSize = _renderSize;
                _genDesc.Scale = 0.5f;
                _genDesc.CutoffThreshold = 0.2f;
                _genDesc.BinaryValue = 0.9f;
                _genDesc.Flags = Fsr3Upscaler.GenerateReactiveFlags.ApplyTonemap |
                                 Fsr3Upscaler.GenerateReactiveFlags.ApplyThreshold |
                                 Fsr3Upscaler.GenerateReactiveFlags.UseComponentsMax;
                _context.GenerateReactiveMask(_genDesc, _fsrCb);
                _desc.Reactive = new ResourceView(Fsr3ShaderIDs.UavAutoReactive);
            }

            _context.Dispatch(_desc, _fsrCb);

            if (_useReactive && _colorOpaque != null)
                _fsrCb.ReleaseTemporaryRT(Fsr3ShaderIDs.UavAutoReactive);

            // Rebinds the camera target after the upscaler's compute work.
            _fsrCb.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            FsrDispatchCount++;
        }

        private void BuildFsr4Commands()
        {
            _fsrCb.Clear();

            int rw = _renderSize.x, rh = _renderSize.y;

            // Profondità e motion vector preparati nei formati attesi da FSR 4.
            RenderTargetIdentifier depthSrc = _depthSource == DepthSource.Depth
                ? new RenderTargetIdentifier(BuiltinRenderTextureType.Depth)
                : new RenderTargetIdentifier(BuiltinRenderTextureType.CameraTarget);
            _fsrCb.SetComputeTextureParam(_fsr4Prepare, 0, IdInDepth, depthSrc, 0, RenderTextureSubElement.Depth);
            _fsrCb.SetComputeTextureParam(_fsr4Prepare, 0, IdInMotion, BuiltinRenderTextureType.MotionVectors);
            _fsrCb.SetComputeTextureParam(_fsr4Prepare, 0, IdOutDepth, _fsr4Depth);
            _fsrCb.SetComputeTextureParam(_fsr4Prepare, 0, IdOutMotion, _fsr4Motion);
            _fsrCb.SetComputeIntParams(_fsr4Prepare, IdSize, rw, rh);
            // One group per 8×8 tile, rounded up. For example, 1277×719 gives 160×90 groups, and
            // the extra threads fall outside _Size.
            _fsrCb.DispatchCompute(_fsr4Prepare, 0, (rw + 7) / 8, (rh + 7) / 8, 1);

            var p = _fsr4Params;
            p.JitterX = _desc.JitterOffset.x;
            p.JitterY = _desc.JitterOffset.y;
            p.FrameTimeMs = Time.unscaledDeltaTime * 1000f;
            p.Sharpness = Mathf.Clamp01(Plugin.FsrSharpness.Value);
            p.EnableSharpening = Plugin.FsrSharpen.Value ? 1 : 0;
            p.CameraNear = _cam.nearClipPlane;
            p.CameraFar = _cam.farClipPlane;
            p.FovY = _cam.fieldOfView * Mathf.Deg2Rad;
            p.Reset = _resetHistory ? 1 : 0;
            _resetHistory = false;

            // Event 1 is issued once per frame with the pushed parameters. Event 2 is issued only
            // in OnDestroy.
            _fsrCb.IssuePluginEventAndData(Fsr4Native.EventFunc, 1,
                Fsr4Native.Push(ref p));
            _fsrCb.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            FsrDispatchCount++;
        }

        private static RenderTexture NewRT(string name, int w, int h, RenderTextureFormat format, bool uav)
        {
            var rt = new RenderTexture(w, h, 0, format, RenderTextureReadWrite.Linear);
            rt.name = name; rt.enableRandomWrite = uav; rt.filterMode = FilterMode.Bilinear;
            rt.hideFlags = HideFlags.DontSave; rt.Create();
            return rt;
        }

        private void EnsureFsr4(Vector2Int display, Vector2Int render)
        {
            _fsr4Depth = NewRT("OutwardFSR4_Depth", render.x, render.y, RenderTextureFormat.RFloat, true);
            _fsr4Motion = NewRT("OutwardFSR4_Motion", render.x, render.y, RenderTextureFormat.RGHalf, true);

            int flags = (SystemInfo.usesReversedZBuffer ? 8 : 0) |
                        (_postFx != null ? 0x21 : 0);

            // Native pointers and sizes are captured once per rebuild. Only the per-frame fields
            // are overwritten in BuildFsr4Commands.
            _fsr4Params = new Fsr4Native.FrameParams
            {
                Color = _lowRes.GetNativeTexturePtr(),
                Depth = _fsr4Depth.GetNativeTexturePtr(),
                Motion = _fsr4Motion.GetNativeTexturePtr(),
                Output = _upscaled.GetNativeTexturePtr(),
                RenderW = render.x, RenderH = render.y,
                DisplayW = display.x, DisplayH = display.y,
                MvScaleX = -render.x, MvScaleY = -render.y,
                CreateFlags = flags
            };
        }

        private void EnsureFsr(Vector2Int display, Vector2Int render)
        {
            // Only a change of display or render size, or missing resources, rebuilds everything.
            if (TemporalReady && display == _displaySize && render == _renderSize) return;
            DestroyFsr();
            _displaySize = display;
            _renderSize = render;

            _upscaled = new RenderTexture(display.x, display.y, 0, RenderTextureFormat.ARGBHalf)
            {
                name = "OutwardFSR_Upscaled",
                enableRandomWrite = true,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.DontSave
            };
            _upscaled.Create();

            if (_useFsr4) EnsureFsr4(display, render);
            else
            {
                // HDR and auto-exposure are enabled only when post-processing runs later at full
                // resolution. The presenter's allowHDR uses the same condition.
                var init = _postFx != null
                    ? Fsr3Upscaler.InitializationFlags.EnableHighDynamicRange
                      | Fsr3Upscaler.InitializationFlags.EnableAutoExposure
                    : 0;
                _context = Fsr3Upscaler.CreateContext(display, render, FsrShaders.Get(), init);
            }

            // Copia della scena opaca per la maschera reattiva.
            if (_useReactive)
            {
                // The opaque copy uses the low-res format so the blit keeps its range. The
                // fallback applies only if no low-res texture exists yet.
                _colorOpaque = new RenderTexture(render.x, render.y, 0,
                    _lowRes != null ? _lowRes.format : RenderTextureFormat.DefaultHDR)
                {
                    name = "OutwardFSR_OpaqueOnly",
                    hideFlags = HideFlags.DontSave
                };
                _colorOpaque.Create();
                _opaqueCb.Clear();
                // Recorded once per rebuild, because both source and destination stay fixed until
                // the next rebuild. It runs before transparents, so the copy holds opaques only.
                _opaqueCb.Blit(BuiltinRenderTextureType.CameraTarget, _colorOpaque);
            }

            // Mipmap bias per la risoluzione di render.
            MipBias.Apply(MipBias.Compute(_mipMode, render.x, display.x));

            _resetHistory = true;
            // Output now points to the new upscaled texture, so the present blit must be
            // re-recorded.
            RebuildPresentBuffer();
            Plugin.Log.LogInfo(string.Format("{0} pronto: {1}x{2} -> {3}x{4} ({5}), maschera reattiva {6}, mipmap bias {7:F2}",
                UpscalerName, render.x, render.y, display.x, display.y, _quality,
                _useReactive ? "attiva" : "spenta", MipBias.CurrentBias));
        }

        private void DestroyFsr()
        {
            if (_context != null) { _context.Destroy(); _context = null; }
            if (_upscaled != null) { _upscaled.Release(); Destroy(_upscaled); _upscaled = null; }
            if (_colorOpaque != null) { _colorOpaque.Release(); Destroy(_colorOpaque); _colorOpaque = null; }
            ReleaseRT(ref _fsr4Depth);
            ReleaseRT(ref _fsr4Motion);
        }

        private static void ReleaseRT(ref RenderTexture rt)
        {
            if (rt == null) return;
            rt.Release(); Destroy(rt); rt = null;
        }

        /// <summary>Ricostruisce i command buffer perché puntino all'immagine
        /// da mostrare.</summary>
        private void RebuildPresentBuffer()
        {
            if (_presentCb == null) return;
            _presentCb.Clear();
            var output = Output;
            if (output != null)
                _presentCb.Blit(output, BuiltinRenderTextureType.CameraTarget);
        }

        /// <summary>Restituisce il target originale alla camera (senza toccare il
        /// renderTexture, che può essere ancora in uso da un renderer esterno).</summary>
        internal void RestoreTarget()
        {
            if (_cam == null) return;
            // The target is cleared only if it is still ours, so a third-party target is left
            // alone.
            if (_lowRes != null && _cam.targetTexture == _lowRes) _cam.targetTexture = null;
            if (Temporal)
                _cam.ResetProjectionMatrix();
        }

        private IEnumerator EndOfFrameLoop()
        {
            var wait = new WaitForEndOfFrame();
            while (true)
            {
                yield return wait;
                RestoreTarget();
                if (_mode == PresentMode.FineFrame && Output != null)
                {
                    Graphics.Blit(Output, null);
                    EndOfFrameBlitCount++;
                }
            }
        }

        internal void LogStats()
        {
            Plugin.Log.LogInfo("[stat 2s] frame ridotti=" + PreCullCount +
                " saltati=" + SkippedCount + " FSR=" + FsrDispatchCount +
                " presenter=" + PresenterPreCullCount + "/" + PresenterBlitCount +
                " fineFrame=" + EndOfFrameBlitCount +
                " | render=" + (_lowRes ? _lowRes.width + "x" + _lowRes.height : "-") +
                " output=" + (Output ? Output.width + "x" + Output.height : "-"));
            // Counters cover only the interval since the last call.
            PreCullCount = SkippedCount = PresenterPreCullCount = PresenterBlitCount = EndOfFrameBlitCount = FsrDispatchCount = 0;
        }

        internal void SaveSnapshot()
        {
            Save(_lowRes, "OutwardFSR_lowres.png");
            if (Temporal) Save(_upscaled, "OutwardFSR_fsr.png");
        }

        private static void Save(RenderTexture src, string fileName)
        {
            if (src == null) { Plugin.Log.LogWarning("Nessuna immagine da salvare per " + fileName + "."); return; }
            // Converts HDR content to 8-bit sRGB before ReadPixels and PNG encoding.
            var tmp = RenderTexture.GetTemporary(src.width, src.height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(src, tmp);
            // The previous active target is restored so other rendering is not affected.
            var prev = RenderTexture.active;
            RenderTexture.active = tmp;
            var tex = new Texture2D(tmp.width, tmp.height, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, tmp.width, tmp.height), 0, 0);
            tex.Apply();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(tmp);
            string path = Path.Combine(Paths.BepInExRootPath, fileName);
            File.WriteAllBytes(path, tex.EncodeToPNG());
            Destroy(tex);
            Plugin.Log.LogInfo("Immagine salvata in " + path);
        }

        private void EnsureTexture(int w, int h)
        {
            // An unchanged size keeps the texture and its temporal history.
            if (_lowRes && _lowRes.width == w && _lowRes.height == h) return;
            ReleaseTexture();
            // The format follows the camera's HDR setting. The 24-bit depth buffer gives the
            // camera its own depth, which the CameraTarget depth source reads.
            var format = _cam.allowHDR ? RenderTextureFormat.DefaultHDR : RenderTextureFormat.Default;
            _lowRes = new RenderTexture(w, h, 24, format)
            {
                name = "OutwardFSR_LowRes",
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.DontSave
            };
            _lowRes.Create();
            // A new render target invalidates the temporal history.
            _resetHistory = true;
            RebuildPresentBuffer();
            Plugin.Log.LogInfo(string.Format("Render a {0}x{1} (schermo {2}x{3})",
                w, h, Screen.width, Screen.height));
        }

        private void ReleaseTexture()
        {
            if (_lowRes == null) return;
            // Detached from the camera before release so the camera never points to a destroyed
            // texture.
            if (_cam != null && _cam.targetTexture == _lowRes) _cam.targetTexture = null;
            _lowRes.Release();
            Destroy(_lowRes);
            _lowRes = null;
        }

        private void OnDestroy()
        {
            if (_cam != null)
            {
                RestoreTarget();
                if (_fsrCb != null)
                    _cam.RemoveCommandBuffer(CameraEvent.AfterImageEffects, _fsrCb);
                if (_opaqueCb != null)
                    _cam.RemoveCommandBuffer(CameraEvent.BeforeForwardAlpha, _opaqueCb);
                // Restored only when this component changed the mode.
                if (Temporal) _cam.depthTextureMode = _originalDepthMode;
            }
            if (_ppl != null) _ppl.antialiasingMode = _originalAA;
            _postFx?.Dispose(); _postFx = null;
            _fsrCb?.Release(); _fsrCb = null;
            _opaqueCb?.Release(); _opaqueCb = null;
            MipBias.Remove();
            // The native side is notified before DestroyFsr releases the textures whose pointers
            // it was given.
            if (_useFsr4)
                GL.IssuePluginEvent(Fsr4Native.EventFunc, 2);
            DestroyFsr();
            ReleaseTexture();
            // The presenter object is created here, so it is destroyed together with this
            // component.
            if (_presenter != null) Destroy(_presenter.gameObject);
            _presentCb?.Release(); _presentCb = null;
        }
    }
}

// Stand-in for the FidelityFX FSR 3.1 library for Unity (FidelityFX.dll): the upscaler context, which
// owns its intermediate and history textures and records its compute passes into a CommandBuffer.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace FidelityFX.FSR3
{
    /// <summary>
    /// Shader property ids of the textures and constants that the passes bind.
    /// </summary>
    public static class Fsr3ShaderIDs
    {
        public static readonly int InputColor = Shader.PropertyToID("_Fsr3InputColor");
        public static readonly int InputDepth = Shader.PropertyToID("_Fsr3InputDepth");
        public static readonly int InputMotionVectors = Shader.PropertyToID("_Fsr3InputMotionVectors");
        public static readonly int InputExposure = Shader.PropertyToID("_Fsr3InputExposure");
        public static readonly int ReactiveMask = Shader.PropertyToID("_Fsr3ReactiveMask");
        public static readonly int TransparencyAndComposition = Shader.PropertyToID("_Fsr3TransparencyAndComposition");
        public static readonly int OpaqueOnly = Shader.PropertyToID("_Fsr3OpaqueOnly");
        public static readonly int Dilated = Shader.PropertyToID("_Fsr3Dilated");
        public static readonly int Luma = Shader.PropertyToID("_Fsr3Luma");
        public static readonly int AutoExposure = Shader.PropertyToID("_Fsr3AutoExposure");
        public static readonly int ShadingPyramid = Shader.PropertyToID("_Fsr3ShadingPyramid");
        public static readonly int ShadingChange = Shader.PropertyToID("_Fsr3ShadingChange");
        public static readonly int Reactivity = Shader.PropertyToID("_Fsr3Reactivity");
        public static readonly int LumaInstability = Shader.PropertyToID("_Fsr3LumaInstability");
        public static readonly int SrvLumaHistory = Shader.PropertyToID("_Fsr3LumaHistory");
        public static readonly int SrvUpscaledHistory = Shader.PropertyToID("_Fsr3UpscaledHistory");
        public static readonly int UavLumaHistory = Shader.PropertyToID("_Fsr3LumaHistoryOut");
        public static readonly int UavUpscaledHistory = Shader.PropertyToID("_Fsr3UpscaledHistoryOut");
        public static readonly int UavUpscaledOutput = Shader.PropertyToID("_Fsr3UpscaledOutput");
        public static readonly int UavAutoReactive = Shader.PropertyToID("_Fsr3AutoReactive");
        public static readonly int UavAutoComposition = Shader.PropertyToID("_Fsr3AutoComposition");
        public static readonly int CbSizes = Shader.PropertyToID("_Fsr3Sizes");
        public static readonly int CbParams = Shader.PropertyToID("_Fsr3Params");
        public static readonly int CbSharpness = Shader.PropertyToID("_Fsr3Sharpness");
        public static readonly int CbReactive = Shader.PropertyToID("_Fsr3ReactiveParams");
    }

    /// <summary>
    /// One upscaler for one display size: Dispatch records its passes, Destroy frees its textures.
    /// </summary>
    public class Fsr3UpscalerContext
    {
        private readonly Fsr3UpscalerShaders _shaders;
        private readonly Fsr3Upscaler.InitializationFlags _flags;
        private readonly List<RenderTexture> _owned = new List<RenderTexture>();

        // Intermediates at the largest render size.
        private readonly RenderTexture _dilated, _luma, _shadingPyramid, _shadingChange, _reactivity, _lumaInstability;
        private readonly RenderTexture _autoReactive, _autoComposition;
        // 1x1 exposure written by the luma pyramid, only with EnableAutoExposure.
        private readonly RenderTexture _autoExposure;
        // Histories at display size, ping-ponged: [_current] is written, the other one is read.
        private readonly RenderTexture[] _lumaHistory = new RenderTexture[2];
        private readonly RenderTexture[] _upscaledHistory = new RenderTexture[2];
        private int _current;
        private int _frameIndex;

        // Constants of the dispatch being recorded, set on every pass.
        private int[] _sizes;
        private float[] _params;

        internal Fsr3UpscalerContext(Vector2Int displaySize, Vector2Int maxRenderSize,
            Fsr3UpscalerShaders shaders, Fsr3Upscaler.InitializationFlags flags)
        {
            _shaders = shaders;
            _flags = flags;
            int rw = maxRenderSize.x, rh = maxRenderSize.y;
            _dilated = NewTexture("FSR3_Dilated", rw, rh, RenderTextureFormat.ARGBHalf);
            _luma = NewTexture("FSR3_Luma", rw, rh, RenderTextureFormat.RFloat);
            _shadingPyramid = NewTexture("FSR3_ShadingPyramid", rw, rh, RenderTextureFormat.RFloat);
            _shadingChange = NewTexture("FSR3_ShadingChange", rw, rh, RenderTextureFormat.RFloat);
            _reactivity = NewTexture("FSR3_Reactivity", rw, rh, RenderTextureFormat.RGHalf);
            _lumaInstability = NewTexture("FSR3_LumaInstability", rw, rh, RenderTextureFormat.RFloat);
            _autoReactive = NewTexture("FSR3_AutoReactive", rw, rh, RenderTextureFormat.RFloat);
            _autoComposition = NewTexture("FSR3_AutoComposition", rw, rh, RenderTextureFormat.RFloat);
            if ((flags & Fsr3Upscaler.InitializationFlags.EnableAutoExposure) != 0)
                _autoExposure = NewTexture("FSR3_AutoExposure", 1, 1, RenderTextureFormat.RGHalf);
            for (int i = 0; i < 2; i++)
            {
                _lumaHistory[i] = NewTexture("FSR3_LumaHistory" + i, displaySize.x, displaySize.y, RenderTextureFormat.ARGBHalf);
                _upscaledHistory[i] = NewTexture("FSR3_UpscaledHistory" + i, displaySize.x, displaySize.y, RenderTextureFormat.ARGBHalf);
            }
        }

        private RenderTexture NewTexture(string name, int width, int height, RenderTextureFormat format)
        {
            var rt = new RenderTexture(width, height, 0, format, RenderTextureReadWrite.Linear);
            rt.name = name;
            rt.enableRandomWrite = true;
            rt.Create();
            _owned.Add(rt);
            return rt;
        }

        public void Dispatch(Fsr3Upscaler.DispatchDescription desc, CommandBuffer cb)
        {
            // The history written last frame becomes the one read this frame.
            _current = 1 - _current;
            int previous = 1 - _current;
            if (desc.Reset)
            {
                foreach (RenderTexture rt in new[] { _lumaHistory[0], _lumaHistory[1], _upscaledHistory[0], _upscaledHistory[1] })
                {
                    cb.SetRenderTarget(rt);
                    cb.ClearRenderTarget(false, true, Color.clear);
                }
            }

            _sizes = new[]
            {
                desc.RenderSize.x, desc.RenderSize.y, desc.UpscaleSize.x, desc.UpscaleSize.y,
                _frameIndex++, desc.Reset ? 1 : 0, (int)_flags,
            };
            _params = new[]
            {
                desc.JitterOffset.x, desc.JitterOffset.y, desc.MotionVectorScale.x, desc.MotionVectorScale.y,
                desc.PreExposure, desc.FrameTimeDelta, desc.CameraNear, desc.CameraFar,
                desc.CameraFovAngleVertical, desc.ViewSpaceToMetersFactor, desc.VelocityFactor,
            };

            ResourceView exposure = _autoExposure != null ? View(_autoExposure) : desc.Exposure;
            ResourceView reactive = desc.Reactive;
            ResourceView composition = desc.TransparencyAndComposition;

            // The transparency and composition masks made from the opaque-only colour replace the
            // given ones.
            if (desc.EnableAutoReactive && _shaders.tcrAutoGenPass != null)
            {
                cb.SetComputeFloatParams(_shaders.tcrAutoGenPass, Fsr3ShaderIDs.CbReactive,
                    desc.AutoTcThreshold, desc.AutoTcScale, desc.AutoReactiveScale, desc.AutoReactiveMax);
                Pass(cb, _shaders.tcrAutoGenPass, desc.RenderSize,
                    (Fsr3ShaderIDs.OpaqueOnly, desc.ColorOpaqueOnly),
                    (Fsr3ShaderIDs.InputColor, desc.Color),
                    (Fsr3ShaderIDs.InputMotionVectors, desc.MotionVectors),
                    (Fsr3ShaderIDs.ReactiveMask, reactive),
                    (Fsr3ShaderIDs.TransparencyAndComposition, composition),
                    (Fsr3ShaderIDs.UavAutoReactive, View(_autoReactive)),
                    (Fsr3ShaderIDs.UavAutoComposition, View(_autoComposition)));
                reactive = View(_autoReactive);
                composition = View(_autoComposition);
            }

            Pass(cb, _shaders.prepareInputsPass, desc.RenderSize,
                (Fsr3ShaderIDs.InputColor, desc.Color),
                (Fsr3ShaderIDs.InputDepth, desc.Depth),
                (Fsr3ShaderIDs.InputMotionVectors, desc.MotionVectors),
                (Fsr3ShaderIDs.InputExposure, desc.Exposure),
                (Fsr3ShaderIDs.Dilated, View(_dilated)));
            // With auto exposure the luma pyramid also writes the exposure that later passes read.
            Pass(cb, _shaders.lumaPyramidPass, desc.RenderSize,
                (Fsr3ShaderIDs.Dilated, View(_dilated)),
                (Fsr3ShaderIDs.Luma, View(_luma)),
                (Fsr3ShaderIDs.AutoExposure, _autoExposure != null ? View(_autoExposure) : ResourceView.Unassigned));
            Pass(cb, _shaders.shadingChangePyramidPass, desc.RenderSize,
                (Fsr3ShaderIDs.Luma, View(_luma)),
                (Fsr3ShaderIDs.InputExposure, exposure),
                (Fsr3ShaderIDs.ShadingPyramid, View(_shadingPyramid)));
            Pass(cb, _shaders.shadingChangePass, desc.RenderSize,
                (Fsr3ShaderIDs.ShadingPyramid, View(_shadingPyramid)),
                (Fsr3ShaderIDs.ShadingChange, View(_shadingChange)));
            Pass(cb, _shaders.prepareReactivityPass, desc.RenderSize,
                (Fsr3ShaderIDs.Dilated, View(_dilated)),
                (Fsr3ShaderIDs.ShadingChange, View(_shadingChange)),
                (Fsr3ShaderIDs.ReactiveMask, reactive),
                (Fsr3ShaderIDs.TransparencyAndComposition, composition),
                (Fsr3ShaderIDs.Reactivity, View(_reactivity)));
            Pass(cb, _shaders.lumaInstabilityPass, desc.RenderSize,
                (Fsr3ShaderIDs.Luma, View(_luma)),
                (Fsr3ShaderIDs.Dilated, View(_dilated)),
                (Fsr3ShaderIDs.Reactivity, View(_reactivity)),
                (Fsr3ShaderIDs.LumaInstability, View(_lumaInstability)));

            // Without sharpening the accumulate pass writes the output itself, otherwise RCAS does.
            bool sharpen = desc.EnableSharpening && _shaders.sharpenPass != null;
            Pass(cb, _shaders.accumulatePass, desc.UpscaleSize,
                (Fsr3ShaderIDs.InputColor, desc.Color),
                (Fsr3ShaderIDs.InputExposure, exposure),
                (Fsr3ShaderIDs.Dilated, View(_dilated)),
                (Fsr3ShaderIDs.Reactivity, View(_reactivity)),
                (Fsr3ShaderIDs.LumaInstability, View(_lumaInstability)),
                (Fsr3ShaderIDs.SrvLumaHistory, View(_lumaHistory[previous])),
                (Fsr3ShaderIDs.SrvUpscaledHistory, View(_upscaledHistory[previous])),
                (Fsr3ShaderIDs.UavLumaHistory, View(_lumaHistory[_current])),
                (Fsr3ShaderIDs.UavUpscaledHistory, View(_upscaledHistory[_current])),
                (Fsr3ShaderIDs.UavUpscaledOutput, sharpen ? ResourceView.Unassigned : desc.Output));
            if (sharpen)
            {
                cb.SetComputeFloatParam(_shaders.sharpenPass, Fsr3ShaderIDs.CbSharpness, desc.Sharpness);
                Pass(cb, _shaders.sharpenPass, desc.UpscaleSize,
                    (Fsr3ShaderIDs.InputExposure, exposure),
                    (Fsr3ShaderIDs.SrvUpscaledHistory, View(_upscaledHistory[_current])),
                    (Fsr3ShaderIDs.UavUpscaledOutput, desc.Output));
            }
            if ((desc.Flags & Fsr3Upscaler.DispatchFlags.DrawDebugView) != 0)
            {
                Pass(cb, _shaders.debugViewPass, desc.UpscaleSize,
                    (Fsr3ShaderIDs.Dilated, View(_dilated)),
                    (Fsr3ShaderIDs.Reactivity, View(_reactivity)),
                    (Fsr3ShaderIDs.SrvUpscaledHistory, View(_upscaledHistory[_current])),
                    (Fsr3ShaderIDs.UavUpscaledOutput, desc.Output));
            }
        }

        /// <summary>
        /// Records the pass that makes a reactive mask from the opaque-only and the final colour.
        /// </summary>
        public void GenerateReactiveMask(Fsr3Upscaler.GenerateReactiveDescription desc, CommandBuffer cb)
        {
            ComputeShader cs = _shaders.autoGenReactivePass;
            if (cs == null) return;
            _sizes = new[] { desc.RenderSize.x, desc.RenderSize.y, (int)desc.Flags };
            _params = new[] { desc.Scale, desc.CutoffThreshold, desc.BinaryValue };
            Pass(cb, cs, desc.RenderSize,
                (Fsr3ShaderIDs.OpaqueOnly, desc.ColorOpaqueOnly),
                (Fsr3ShaderIDs.InputColor, desc.ColorPreUpscale),
                (Fsr3ShaderIDs.UavAutoReactive, desc.OutReactive));
        }

        public void Destroy()
        {
            foreach (RenderTexture rt in _owned)
            {
                rt.Release();
                Object.Destroy(rt);
            }
            _owned.Clear();
        }

        private static ResourceView View(RenderTexture rt) => new ResourceView(rt);

        /// <summary>
        /// Binds the assigned textures and the constants, then dispatches 8x8 tiles over the size;
        /// a missing optional shader skips the pass.
        /// </summary>
        private void Pass(CommandBuffer cb, ComputeShader cs, Vector2Int size, params (int id, ResourceView view)[] textures)
        {
            if (cs == null) return;
            foreach (var t in textures)
            {
                if (t.view.IsValid)
                    cb.SetComputeTextureParam(cs, 0, t.id, t.view.RenderTarget, t.view.MipLevel, t.view.SubElement);
            }
            // Constants go in as two plain int and float arrays under fixed names. The library
            // uploads constant buffers to the shaders instead.
            cb.SetComputeIntParams(cs, Fsr3ShaderIDs.CbSizes, _sizes);
            cb.SetComputeFloatParams(cs, Fsr3ShaderIDs.CbParams, _params);
            // Every pass gets one 8x8 group per tile of its size, so 1920x1080 gives 240x135
            // groups. That includes the luma and shading pyramids, whose textures here have a
            // single mip. In the library those pyramid passes build mip chains in a single
            // downsampling dispatch over larger tiles.
            cb.DispatchCompute(cs, 0, (size.x + 7) / 8, (size.y + 7) / 8, 1);
        }
    }
}

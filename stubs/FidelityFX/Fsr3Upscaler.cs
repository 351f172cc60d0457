// Stand-in for the FidelityFX FSR 3.1 library for Unity (FidelityFX.dll): the upscaler's entry points
// (quality modes, render sizes, jitter sequence, context creation), its descriptions and its shaders.
using System;
using UnityEngine;

namespace FidelityFX.FSR3
{
    public static class Fsr3Upscaler
    {
        /// <summary>
        /// Same order as the plugin's QualityPreset, which is cast to this enum.
        /// </summary>
        public enum QualityMode
        {
            NativeAA,
            UltraQuality,
            Quality,
            Balanced,
            Performance,
            UltraPerformance,
        }

        [Flags]
        public enum InitializationFlags
        {
            EnableHighDynamicRange = 1 << 0,
            EnableDisplayResolutionMotionVectors = 1 << 1,
            EnableMotionVectorsJitterCancellation = 1 << 2,
            EnableDepthInverted = 1 << 3,
            EnableDepthInfinite = 1 << 4,
            EnableAutoExposure = 1 << 5,
            EnableDynamicResolution = 1 << 6,
            EnableDebugChecking = 1 << 7,
        }

        [Flags]
        public enum DispatchFlags
        {
            DrawDebugView = 1 << 0,
        }

        [Flags]
        public enum GenerateReactiveFlags
        {
            ApplyTonemap = 1 << 0,
            ApplyInverseTonemap = 1 << 1,
            ApplyThreshold = 1 << 2,
            UseComponentsMax = 1 << 3,
        }

        private static readonly float[] Ratios = { 1.0f, 1.3f, 1.5f, 1.7f, 2.0f, 3.0f };

        public static float GetUpscaleRatioFromQualityMode(QualityMode qualityMode) => Ratios[(int)qualityMode];

        /// <summary>
        /// The display size divided by the mode's ratio, truncated: 1920x1080 at Quality gives 1280x720.
        /// </summary>
        public static void GetRenderResolutionFromQualityMode(out int renderWidth, out int renderHeight,
            int displayWidth, int displayHeight, QualityMode qualityMode)
        {
            float ratio = GetUpscaleRatioFromQualityMode(qualityMode);
            renderWidth = (int)(displayWidth / ratio);
            renderHeight = (int)(displayHeight / ratio);
        }

        /// <summary>
        /// 8 phases at a ratio of 1, growing with the square of the ratio: 1280 -> 1920 gives 18.
        /// </summary>
        public static int GetJitterPhaseCount(int renderWidth, int displayWidth)
        {
            float ratio = (float)displayWidth / renderWidth;
            return (int)(8f * ratio * ratio);
        }

        /// <summary>
        /// Halton sequence of bases 2 and 3 at (index % phaseCount) + 1, centred on zero, in render pixels.
        /// </summary>
        public static void GetJitterOffset(out float outX, out float outY, int index, int phaseCount)
        {
            int i = (index % phaseCount) + 1;
            outX = Halton(i, 2) - 0.5f;
            outY = Halton(i, 3) - 0.5f;
        }

        private static float Halton(int index, int radix)
        {
            float fraction = 1f;
            float result = 0f;
            for (int i = index; i > 0; i /= radix)
            {
                fraction /= radix;
                result += fraction * (i % radix);
            }
            return result;
        }

        public static Fsr3UpscalerContext CreateContext(Vector2Int displaySize, Vector2Int maxRenderSize,
            Fsr3UpscalerShaders shaders, InitializationFlags flags = 0) =>
            new Fsr3UpscalerContext(displaySize, maxRenderSize, shaders, flags);

        /// <summary>
        /// What one upscaling dispatch reads, writes and uses; the caller keeps one and fills it each frame.
        /// </summary>
        public class DispatchDescription
        {
            public ResourceView Color;
            public ResourceView Depth;
            public ResourceView MotionVectors;
            public ResourceView Exposure;
            public ResourceView Reactive;
            public ResourceView TransparencyAndComposition;
            public ResourceView Output;
            public ResourceView ColorOpaqueOnly;
            public Vector2 JitterOffset;
            public Vector2 MotionVectorScale;
            public Vector2Int RenderSize;
            public Vector2Int UpscaleSize;
            public bool EnableSharpening;
            public float Sharpness;
            public float FrameTimeDelta;
            public float PreExposure;
            public bool Reset;
            public float CameraNear;
            public float CameraFar;
            public float CameraFovAngleVertical;
            public float ViewSpaceToMetersFactor;
            public float VelocityFactor;
            public DispatchFlags Flags;
            public bool EnableAutoReactive;
            public float AutoTcThreshold;
            public float AutoTcScale;
            public float AutoReactiveScale;
            public float AutoReactiveMax;
        }

        /// <summary>
        /// What the reactive mask pass compares (opaque-only and final colour) and where it writes.
        /// </summary>
        public class GenerateReactiveDescription
        {
            public ResourceView ColorOpaqueOnly;
            public ResourceView ColorPreUpscale;
            public ResourceView OutReactive;
            public Vector2Int RenderSize;
            public float Scale;
            public float CutoffThreshold;
            public float BinaryValue;
            public GenerateReactiveFlags Flags;
        }
    }

    /// <summary>
    /// The compute shaders of the upscaler's passes; a null optional pass is skipped.
    /// </summary>
    public class Fsr3UpscalerShaders
    {
        public ComputeShader prepareInputsPass;
        public ComputeShader lumaPyramidPass;
        public ComputeShader shadingChangePyramidPass;
        public ComputeShader shadingChangePass;
        public ComputeShader prepareReactivityPass;
        public ComputeShader lumaInstabilityPass;
        public ComputeShader accumulatePass;
        public ComputeShader sharpenPass;
        public ComputeShader autoGenReactivePass;
        public ComputeShader tcrAutoGenPass;
        public ComputeShader debugViewPass;
    }
}

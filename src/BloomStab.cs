using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Rendering = UnityEngine.Rendering.PostProcessing;

namespace OutwardFSR
{
    // Bloom stabile: il jitter dell'upscaling fa lampeggiare l'alone dei riflessi piccoli.
    // Un postfix sul renderer del bloom di PPv2 media nel tempo il risultato del bloom.
    internal static class BloomStab
    {
        /// <summary>
        /// _patchFailed stops InstallPatch from retrying a patch that has already failed.
        /// </summary>
        private static bool _patched;
        private static bool _patchFailed;

        /// <summary>
        /// The blended bloom of the previous frames, at the size of the bloom result; the
        /// blend reads and writes it in place.
        /// </summary>
        private static RenderTexture _history;
        /// <summary>
        /// Set whenever a frame is not blended, so the next blend starts from this frame's bloom.
        /// </summary>
        private static bool _reset = true;

        private static readonly int IdBloom = Shader.PropertyToID("_Bloom");
        private static readonly int IdHistory = Shader.PropertyToID("_History");
        private static readonly int IdMask = Shader.PropertyToID("_Mask");
        private static readonly int IdParams = Shader.PropertyToID("_Params");
        private static readonly int IdSize = Shader.PropertyToID("_Size");
        private static readonly int IdBloomTex = Shader.PropertyToID("_BloomTex");

        /// <summary>
        /// Installa il postfix su BloomRenderer.Render, una sola volta.
        /// </summary>
        public static void InstallPatch(Harmony harmony)
        {
            if (_patched || _patchFailed) return;
            try
            {
                // The bloom renderer is internal to PPv2, so it is found by name.
                Type renderer = AccessTools.TypeByName("UnityEngine.Rendering.PostProcessing.BloomRenderer");
                MethodInfo target = renderer != null
                    ? AccessTools.Method(renderer, "Render", new[] { typeof(Rendering.PostProcessRenderContext) })
                    : null;
                if (target == null) throw new MissingMethodException("BloomRenderer.Render");
                harmony.Patch(target, postfix: new HarmonyMethod(typeof(BloomStab), nameof(RenderPostfix)));
                _patched = true;
            }
            catch (Exception ex)
            {
                _patchFailed = true;
                Plugin.Log.LogWarning("Bloom stabile non disponibile (il bloom resta quello del gioco): " + ex.Message);
            }
        }

        /// <summary>
        /// Runs after the bloom pyramid is recorded into context.command, before the final pass
        /// reads _BloomTex: blends this frame's bloom into the history and binds the history as
        /// _BloomTex.
        /// </summary>
        private static void RenderPostfix(Rendering.PostProcessRenderContext context)
        {
            if (LowResController.Active == null)
            {
                // Senza upscaling il bloom non tremola: lo storico non serve piu'.
                Release();
                return;
            }
            ComputeShader cs = Plugin.BloomStab.Value ? FsrShaders.GetBloomStab() : null;
            if (cs == null) { _reset = true; return; }

            // The bloom result is the first level of the pyramid, half the camera's size.
            int w = Mathf.Max(1, context.width / 2), h = Mathf.Max(1, context.height / 2);
            if (_history == null || _history.width != w || _history.height != h)
            {
                Release();
                _history = new RenderTexture(w, h, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
                _history.name = "OutwardFSR_BloomHistory";
                _history.enableRandomWrite = true;
                _history.filterMode = FilterMode.Bilinear;
                _history.hideFlags = HideFlags.DontSave;
                _history.Create();
                Plugin.Log.LogInfo(string.Format("Bloom stabile attivo: storico {0}x{1}", w, h));
            }

            // With "no trails on effects", pixels lit in the particle mask take this frame's
            // bloom as it is. Without a mask the bloom itself is bound in its place and unused.
            RenderTexture mask = Plugin.BloomParticles.Value ? ParticleMask.Texture : null;
            var bloom = new RenderTargetIdentifier(context.bloomBufferNameID);
            CommandBuffer cb = context.command;
            cb.SetComputeTextureParam(cs, 0, IdBloom, bloom);
            cb.SetComputeTextureParam(cs, 0, IdHistory, _history);
            cb.SetComputeTextureParam(cs, 0, IdMask, mask != null ? new RenderTargetIdentifier(mask) : bloom);
            // x: weight of the history, y: 1 restarts from this frame, z: 1 uses the mask.
            cb.SetComputeVectorParam(cs, IdParams, new Vector4(0.9f, _reset ? 1f : 0f, mask != null ? 1f : 0f, 0f));
            cb.SetComputeIntParams(cs, IdSize, w, h);
            cb.DispatchCompute(cs, 0, (w + 7) / 8, (h + 7) / 8, 1);
            cb.SetGlobalTexture(IdBloomTex, _history);
            _reset = false;
        }

        private static void Release()
        {
            _reset = true;
            if (_history == null) return;
            _history.Release();
            UnityEngine.Object.Destroy(_history);
            _history = null;
        }
    }
}

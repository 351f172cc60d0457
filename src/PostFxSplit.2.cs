using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

namespace OutwardFSR
{
    // Il gioco applica post-processing sulla telecamera principale. La mod lo sostituisce
    // con un post-processing a piena risoluzione eseguito sull'immagine gia' upscalata:
    // cosi' bloom, grading e vignettatura sono nitidi anziche' sfocati dall'upscaling.
    //
    // Il patch si installa all'Awake del plugin, prima che il gioco aggiunga PPv2
    // alla telecamera.
    internal sealed class PostFxSplit
    {
        /// <summary>
        /// Private PPv2 field read by reflection. It is null if the field is absent, and then
        /// TryCreate gives up.
        /// </summary>
        private static readonly FieldInfo ResourcesField =
            typeof(PostProcessLayer).GetField("m_Resources", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// _patchFailed stops any retry after a failed patch. Both flags stay set for the session.
        /// </summary>
        private static bool _patched;
        private static bool _patchFailed;
        /// <summary>
        /// Static because the Harmony postfix is static. Only the most recently created split is
        /// recognised.
        /// </summary>
        private static PostProcessLayer _main;
        private static PostProcessLayer _presenter;

        // Layer del presenter, in piena risoluzione.
        public PostProcessLayer PresenterLayer { get; private set; }

        // Installa il patch subito: chiamare all'Awake, prima che il gioco aggiunga PPv2.
        public static void InstallPatch(Harmony harmony)
        {
            if (_patched || _patchFailed)
            {
                return;
            }
            try
            {
                MethodInfo target = AccessTools.Method(typeof(PostProcessManager), "UpdateSettings");
                if (target == null)
                {
                    throw new MissingMethodException("PostProcessManager.UpdateSettings");
                }
                harmony.Patch(target, postfix: new HarmonyMethod(
                    typeof(PostFxSplit), nameof(UpdateSettingsPostfix)));
                _patched = true;
            }
            catch (Exception ex)
            {
                _patchFailed = true;
                Plugin.Log.LogWarning("Post-processing a piena risoluzione non disponibile: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns null when the patch or an enabled main PPv2 layer is missing, leaving
        /// post-processing on the main camera.
        /// </summary>
        public static PostFxSplit TryCreate(Camera mainCam, Camera presenter)
        {
            if (!_patched)
            {
                Plugin.Log.LogWarning("Post-processing a piena risoluzione: patch non installata, opzione ignorata.");
                return null;
            }
            PostProcessLayer main = mainCam.GetComponent<PostProcessLayer>();
            if (main == null || !main.enabled)
            {
                Plugin.Log.LogWarning("Post-processing a piena risoluzione: il gioco non usa PPv2 su questa telecamera, opzione ignorata.");
                return null;
            }
            PostProcessResources resources = ResourcesField?.GetValue(main) as PostProcessResources;
            if (resources == null)
            {
                Plugin.Log.LogWarning("Post-processing a piena risoluzione: risorse PPv2 non trovate, opzione ignorata.");
                return null;
            }

            PostProcessLayer layer = presenter.gameObject.AddComponent<PostProcessLayer>();
            layer.Init(resources);
            // Volumes blend at the main camera's trigger, so both layers use the same profiles.
            layer.volumeTrigger = main.volumeTrigger != null ? main.volumeTrigger : mainCam.transform;
            layer.volumeLayer = main.volumeLayer;
            // niente anti-aliasing nel post-processing: FSR ha gia' fatto l'antialiasing
            layer.antialiasingMode = PostProcessLayer.Antialiasing.None;
            layer.stopNaNPropagation = true;

            _main = main;
            _presenter = layer;
            Plugin.Log.LogInfo("Post-processing finale spostato a piena risoluzione (dopo l'upscaling).");
            return new PostFxSplit { PresenterLayer = layer };
        }

        public void Dispose()
        {
            // Clears only while this instance is still the current one, so disposing an older
            // split cannot unhook a newer one.
            if (_presenter == PresenterLayer)
            {
                _main = null;
                _presenter = null;
            }
        }

        // UpdateSettings riapplica le impostazioni dai profili e riabiliterebbe gli effetti
        // disabilitati dalla mod; li si disattiva di nuovo dopo ogni chiamata.
        private static void UpdateSettingsPostfix(object[] __args)
        {
            // Harmony passes the patched method's arguments here. The first is the layer being
            // updated.
            if (_main == null || __args == null || __args.Length == 0)
            {
                return;
            }
            PostProcessLayer layer = __args[0] as PostProcessLayer;
            if (layer == null)
            {
                return;
            }
            // Each effect is turned off on one of the two layers, so it runs only once. Colour and
            // lens effects run on the presenter, and the rest stay on the main camera.
            if (layer == _main)
            {
                Off<Bloom>(layer);
                Off<ColorGrading>(layer);
                Off<Vignette>(layer);
                Off<ChromaticAberration>(layer);
                Off<Grain>(layer);
                Off<LensDistortion>(layer);
                Off<AutoExposure>(layer);
            }
            else if (layer == _presenter)
            {
                Off<AmbientOcclusion>(layer);
                Off<ScreenSpaceReflections>(layer);
                Off<MotionBlur>(layer);
                Off<DepthOfField>(layer);
            }
        }

        /// <summary>
        /// Errors are swallowed so one failing effect does not stop the others.
        /// </summary>
        private static void Off<T>(PostProcessLayer layer) where T : PostProcessEffectSettings
        {
            try
            {
                T s = layer.GetSettings<T>();
                if (s != null)
                {
                    s.enabled.value = false;
                }
            }
            catch
            {
            }
        }
    }
}

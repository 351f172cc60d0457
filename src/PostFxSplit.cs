using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Rendering = UnityEngine.Rendering.PostProcessing;
using UnityEngine;

namespace OutwardFSR
{
    // Sposta il post-processing finale (bloom, color grading, vignette, grain, ...) dalla
    // telecamera principale al presenter, a piena risoluzione, dopo l'upscaling. Sulla
    // telecamera principale questi effetti vengono spenti, sul presenter si spengono quelli
    // che dipendono dalla scena (AO, SSR, motion blur, depth of field).
    internal sealed class PostFxSplit
    {
        /// <summary>
        /// m_Resources is a private field of PostProcessLayer; if the name is not found this is
        /// null and TryCreate gives up.
        /// </summary>
        private static readonly FieldInfo ResourcesField =
            typeof(Rendering.PostProcessLayer).GetField("m_Resources",
                BindingFlags.NonPublic | BindingFlags.Instance);

        // Effetti immagine della telecamera principale da spostare sul presenter.
        // TOD_Scattering continua a ricevere OnPreCull/OnPostRender della telecamera
        // principale tramite MainCameraHook.
        private static readonly string[] MovableEffects =
            { "TOD_Scattering", "TOD_Rays" };

        private sealed class MovedEffect
        {
            public MonoBehaviour Original;
            public MonoBehaviour Copy;
            public FieldInfo[] Fields;
            public bool WasEnabled;
            public MethodInfo PreCull;
            public MethodInfo PostRender;
        }

        // Inoltra OnPreCull/OnPostRender della telecamera principale agli effetti originali.
        private sealed class MainCameraHook : MonoBehaviour
        {
            public PostFxSplit Owner;

            private void OnPreCull()
            {
                Owner?.InvokeOnOriginals("OnPreCull");
            }

            private void OnPostRender()
            {
                Owner?.InvokeOnOriginals("OnPostRender");
            }
        }

        /// <summary>
        /// One entry per component moved by MoveFinalEffects; emptied again by RestoreMovedEffects.
        /// </summary>
        private readonly List<MovedEffect> _moved = new List<MovedEffect>();

        private MainCameraHook _hook;

        /// <summary>
        /// _patchFailed stops InstallPatch from retrying a patch that has already failed.
        /// </summary>
        private static bool _patched;
        private static bool _patchFailed;

        // Layer della telecamera principale e del presenter, letti dal postfix di UpdateSettings.
        private static Rendering.PostProcessLayer _main;
        private static Rendering.PostProcessLayer _presenter;

        public Rendering.PostProcessLayer PresenterLayer { get; private set; }

        /// <summary>
        /// Installa il postfix su PostProcessManager.UpdateSettings, una sola volta.
        /// </summary>
        public static void InstallPatch(Harmony harmony)
        {
            // The postfix must be attached once, or each effect would be switched off more than
            // once per call.
            if (_patched || _patchFailed) return;
            try
            {
                var target = AccessTools.Method(typeof(Rendering.PostProcessManager), "UpdateSettings");
                // AccessTools returns null instead of throwing, so throw here to reach the failure
                // path.
                if (target == null) throw new MissingMethodException("PostProcessManager.UpdateSettings");
                harmony.Patch(target,
                    postfix: new HarmonyMethod(typeof(PostFxSplit), nameof(UpdateSettingsPostfix)));
                _patched = true;
            }
            catch (Exception ex)
            {
                _patchFailed = true;
                Plugin.Log.LogWarning("Post-processing a piena risoluzione non disponibile: " + ex.Message);
            }
        }

        /// <summary>
        /// Crea un PostProcessLayer sul presenter e sposta su di esso il post-processing
        /// finale della telecamera principale. Restituisce null se la patch non e' installata,
        /// il gioco non usa PPv2 su questa telecamera o le risorse PPv2 non si trovano.
        /// </summary>
        public static PostFxSplit TryCreate(Camera mainCam, Camera presenter)
        {
            // Without the postfix the main camera would keep bloom, grading and the rest, and they
            // would be applied twice.
            if (!_patched)
            {
                Plugin.Log.LogWarning("Post-processing a piena risoluzione: patch non installata, opzione ignorata.");
                return null;
            }

            var mainLayer = mainCam.GetComponent<Rendering.PostProcessLayer>();
            if (mainLayer == null || !mainLayer.enabled)
            {
                Plugin.Log.LogWarning("Post-processing a piena risoluzione: il gioco non usa PPv2 su questa telecamera, opzione ignorata.");
                return null;
            }

            var resources = ResourcesField?.GetValue(mainLayer) as Rendering.PostProcessResources;
            if (resources == null)
            {
                Plugin.Log.LogWarning("Post-processing a piena risoluzione: risorse PPv2 non trovate, opzione ignorata.");
                return null;
            }

            // Layer sul presenter, a piena risoluzione: nessun anti-aliasing, propagazione
            // di NaN/infinito bloccata.
            var presenterLayer = presenter.gameObject.AddComponent<Rendering.PostProcessLayer>();
            presenterLayer.Init(resources);
            // Falls back to the main camera transform so both layers blend the volumes from the
            // same position.
            presenterLayer.volumeTrigger = mainLayer.volumeTrigger != null ? mainLayer.volumeTrigger : mainCam.transform;
            // Same layer mask, so the presenter sees the same volumes as the main camera.
            presenterLayer.volumeLayer = mainLayer.volumeLayer;
            presenterLayer.antialiasingMode = Rendering.PostProcessLayer.Antialiasing.None;
            presenterLayer.stopNaNPropagation = true;

            // The postfix filters nothing until these are set.
            _main = mainLayer;
            _presenter = presenterLayer;

            Plugin.Log.LogInfo("Post-processing finale spostato a piena risoluzione (dopo l'upscaling).");
            return new PostFxSplit { PresenterLayer = presenterLayer };
        }

        public bool HasMovedEffects => _moved.Count > 0;

        /// <summary>
        /// Matched by type name, so a different class with the same name also counts.
        /// </summary>
        private static bool IsScattering(MovedEffect e) =>
            e.Original != null && e.Original.GetType().Name == "TOD_Scattering";

        /// <summary>
        /// Texture impostata come _CameraDepthTexture sui materiali degli effetti spostati.
        /// Null per non toccarli.
        /// </summary>
        public Texture DepthOverride { get; set; }

        private static readonly Dictionary<Type, FieldInfo[]> MaterialFieldCache =
            new Dictionary<Type, FieldInfo[]>();

        // Campi Material di un tipo, in cache: viene chiamato per ogni effetto spostato
        // a ogni frame.
        private static FieldInfo[] MaterialFields(Type type)
        {
            // The cache is keyed by type and never cleared.
            if (MaterialFieldCache.TryGetValue(type, out var cached)) return cached;
            var found = new List<FieldInfo>();
            // Walks the base classes with DeclaredOnly so private fields of base types are
            // included. Stops at MonoBehaviour so Unity's own fields are skipped.
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic |
                                              BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    if (f.IsStatic || !typeof(Material).IsAssignableFrom(f.FieldType)) continue;
                    found.Add(f);
                }
            return MaterialFieldCache[type] = found.ToArray();
        }

        private void InvokeOnOriginals(string method)
        {
            foreach (var e in _moved)
            {
                // The originals are disabled, so Unity no longer calls their callbacks. They are
                // forwarded only while the matching copy is active.
                if (e.Original == null || e.Copy == null || !e.Copy.enabled) continue;
                // Any name other than OnPreCull selects OnPostRender.
                var m = method == "OnPreCull" ? e.PreCull : e.PostRender;
                if (m == null) continue;
                try
                {
                    // Runs on the original, not the copy, so the state driven by the main camera
                    // stays on the original.
                    m.Invoke(e.Original, null);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning(e.Original.GetType().Name + "." + method + ": " +
                                          (ex.InnerException?.Message ?? ex.Message));
                    // A method that throws is dropped for this effect, so the warning is logged
                    // only once and not on every frame.
                    if (method == "OnPreCull") e.PreCull = null;
                    else e.PostRender = null;
                }
            }
        }

        private static MethodInfo FindMethod(Type type, string name)
        {
            // Only parameterless overloads are matched. The most derived declaration wins.
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public |
                                          BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                                    null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }

        /// <summary>
        /// Effetto immagine attivo della telecamera principale da spostare: e' tra
        /// MovableEffects, ha un OnRenderImage e non e' marcato ImageEffectOpaque.
        /// </summary>
        private static bool IsFinalImageEffect(MonoBehaviour b)
        {
            if (b == null || !b.enabled) return false;
            if (b is Rendering.PostProcessLayer || b is LowResRenderer) return false;
            // Only the types named in MovableEffects are moved.
            if (Array.IndexOf(MovableEffects, b.GetType().Name) < 0) return false;
            var m = b.GetType().GetMethod("OnRenderImage", BindingFlags.Instance | BindingFlags.Public |
                                                            BindingFlags.NonPublic);
            // Effects marked ImageEffectOpaque run before transparent geometry and stay on the
            // main camera.
            return m != null && m.GetCustomAttributes(typeof(ImageEffectOpaque), true).Length == 0;
        }

        // Campi serializzati (pubblici o con SerializeField), non statici e non readonly, di
        // tipo valore, stringa, Shader, Texture, AnimationCurve o Gradient.
        private static bool IsCopyableField(FieldInfo f)
        {
            // IsNotSerialized excludes [NonSerialized] fields.
            if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) return false;
            if (!f.IsPublic && f.GetCustomAttributes(typeof(SerializeField), true).Length == 0) return false;
            var t = f.FieldType;
            // This accepts any struct, such as Vector3 or Color. Material fields are never copied,
            // so each copy keeps its own materials.
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsValueType && !t.IsPointer) return true;
            return typeof(Shader).IsAssignableFrom(t) || typeof(Texture).IsAssignableFrom(t) ||
                   t == typeof(AnimationCurve) || t == typeof(Gradient);
        }

        private static FieldInfo[] CopyableFields(Type type)
        {
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                              BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (IsCopyableField(f)) list.Add(f);
            return list.ToArray();
        }

        private static void CopyFields(MovedEffect e)
        {
            foreach (var f in e.Fields)
            {
                // A field that cannot be set keeps the copy's default value.
                try { f.SetValue(e.Copy, f.GetValue(e.Original)); }
                catch { /* campo non copiabile: resta il valore di serie */ }
            }
        }

        /// <summary>
        /// Aggiunge al presenter una copia di ogni effetto immagine finale della telecamera
        /// principale, ne copia i valori e disattiva l'originale.
        /// </summary>
        public void MoveFinalEffects(Camera mainCam, Camera presenter)
        {
            foreach (var comp in mainCam.GetComponents<MonoBehaviour>())
            {
                if (!IsFinalImageEffect(comp)) continue;
                try
                {
                    var copy = (MonoBehaviour)presenter.gameObject.AddComponent(comp.GetType());
                    var e = new MovedEffect { Original = comp, Copy = copy,
                                              Fields = CopyableFields(comp.GetType()),
                                              WasEnabled = comp.enabled,
                                              PreCull = FindMethod(comp.GetType(), "OnPreCull"),
                                              PostRender = FindMethod(comp.GetType(), "OnPostRender") };
                    // Values are read while the original is still in place, before it is disabled
                    // below.
                    CopyFields(e);
                    _moved.Add(e);
                    // Disabled so the effect does not also run on the low-resolution main camera.
                    comp.enabled = false;

                    // Only TOD_Scattering needs the main camera callbacks. A single hook serves
                    // all moved effects.
                    if (IsScattering(e) && (e.PreCull != null || e.PostRender != null) && _hook == null)
                    {
                        _hook = mainCam.gameObject.AddComponent<MainCameraHook>();
                        _hook.Owner = this;
                    }
                    Plugin.Log.LogInfo("Effetto '" + comp.GetType().Name +
                                       "' spostato dopo il post-processing finale (come nel gioco originale).");
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Impossibile spostare l'effetto '" + comp.GetType().Name + "': " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Imposta DepthOverride come _CameraDepthTexture sui materiali delle copie attive.
        /// </summary>
        public void ApplyDepthOverride()
        {
            // With no override the materials are left as they are.
            if (DepthOverride == null) return;
            foreach (var ef in _moved)
            {
                if (ef.Copy == null || !ef.Copy.enabled) continue;
                foreach (var f in MaterialFields(ef.Copy.GetType()))
                    if (f.GetValue(ef.Copy) is Material m && m != null)
                        m.SetTexture(IdCameraDepth, DepthOverride);
            }
        }

        private static readonly int IdCameraDepth = Shader.PropertyToID("_CameraDepthTexture");

        /// <summary>
        /// Se un originale e' stato riattivato, riattiva la copia e lo rispegne; poi
        /// ricopia i valori dall'originale e applica DepthOverride alle copie attive.
        /// </summary>
        public void SyncMovedEffects()
        {
            foreach (var ef in _moved)
            {
                if (ef.Original == null || ef.Copy == null) continue;
                // If the game switches an original back on, it is turned off again and its copy
                // takes over.
                if (ef.Original.enabled)
                {
                    ef.Copy.enabled = true;
                    ef.Original.enabled = false;
                }
                // Runs on every call, so values written straight onto a copy are overwritten by
                // the original's.
                CopyFields(ef);
                if (DepthOverride != null && ef.Copy.enabled)
                    foreach (var f in MaterialFields(ef.Copy.GetType()))
                        if (f.GetValue(ef.Copy) is Material m && m != null)
                            m.SetTexture(IdCameraDepth, DepthOverride);
            }
        }

        private void RestoreMovedEffects()
        {
            if (_hook != null)
            {
                // InvokeOnOriginals skips entries without a live, enabled copy, so it has to run
                // before the copies are destroyed below.
                InvokeOnOriginals("OnPostRender");
                UnityEngine.Object.Destroy(_hook);
                _hook = null;
            }
            foreach (var ef in _moved)
            {
                if (ef.Copy != null) UnityEngine.Object.Destroy(ef.Copy);
                if (ef.Original != null) ef.Original.enabled = ef.WasEnabled;
            }
            _moved.Clear();
        }

        /// <summary>
        /// Ripristina gli effetti spostati e smette di filtrare i settaggi dei due layer.
        /// </summary>
        public void Dispose()
        {
            RestoreMovedEffects();
            // The statics are cleared only if they still belong to this instance, so a newer split
            // keeps its filtering.
            if (_presenter == PresenterLayer) { _main = null; _presenter = null; }
        }

        /// <summary>
        /// Postfix di UpdateSettings: sulla telecamera principale spegne gli effetti finali,
        /// sul presenter quelli che dipendono dalla scena.
        /// </summary>
        private static void UpdateSettingsPostfix(object[] __args)
        {
            // __args holds the patched method's arguments; the first one is the layer being
            // updated.
            if (__args == null || __args.Length == 0) return;
            var layer = __args[0] as Rendering.PostProcessLayer;
            if (layer == null) return;
            if (_main == null) return;
            if (layer == _main)
            {
                // The main camera keeps the scene-dependent effects and the presenter keeps the
                // final ones, so each effect is applied only once.
                Off<Rendering.Bloom>(layer);
                Off<Rendering.ColorGrading>(layer);
                Off<Rendering.Vignette>(layer);
                Off<Rendering.ChromaticAberration>(layer);
                Off<Rendering.Grain>(layer);
                Off<Rendering.LensDistortion>(layer);
                Off<Rendering.AutoExposure>(layer);
                return;
            }
            if (layer == _presenter)
            {
                Off<Rendering.AmbientOcclusion>(layer);
                Off<Rendering.ScreenSpaceReflections>(layer);
                Off<Rendering.MotionBlur>(layer);
                Off<Rendering.DepthOfField>(layer);
            }
        }

        private static void Off<T>(Rendering.PostProcessLayer layer)
            where T : Rendering.PostProcessEffectSettings
        {
            try
            {
                var s = layer.GetSettings<T>();
                // This runs after UpdateSettings has blended the volumes, so it overrides the
                // volume value each time the settings are updated.
                if (s != null) s.enabled.value = false;
            }
            catch { /* effetto assente: nessun effetto collaterale */ }
        }
    }
}

/*
 * Loads the compiled shader asset bundle from beside the mod assembly and turns its compute
 * shaders into the FSR 3.1 upscaler shader set. Get loads the bundle at most once and caches
 * either the set or null. The FSR 4 prepare shader and the depth and bloom stabilisation shaders
 * are fetched lazily from that same bundle. Every getter makes one attempt and caches a missing
 * asset as null, so the warning appears only once and later calls cost nothing.
 */
using System.IO;
using FidelityFX.FSR3;
using UnityEngine;

namespace OutwardFSR
{
    // Carica il bundle di shader compilato (outwardfsr_shaders) accanto alla DLL.
    internal static class FsrShaders
    {
        private static bool _attempted;
        private static Fsr3UpscalerShaders _shaders;
        private static AssetBundle _bundle;

        private static bool _prepareAttempted;
        private static ComputeShader _fsr4Prepare;

        public static ComputeShader GetFsr4Prepare()
        {
            // Get() runs first so that _bundle exists. The flag is set afterwards, so a failed
            // bundle load also caches null here and is never retried.
            if (_prepareAttempted) return _fsr4Prepare;
            // Il caricamento del bundle avviene nella Get() normale; qui solo l'asset aggiuntivo.
            Get();
            _prepareAttempted = true;
            if (_bundle == null) return null;
            _fsr4Prepare = _bundle.LoadAsset<ComputeShader>("outwardfsr4_prepare");
            if (_fsr4Prepare == null)
                Plugin.Log.LogWarning("FSR 4: shader 'outwardfsr4_prepare' non presente nel bundle (ricompila il bundle shader).");
            return _fsr4Prepare;
        }

        private static bool _depthStabAttempted, _bloomStabAttempted;
        private static ComputeShader _depthStab, _bloomStab;

        /// <summary>Depth stabilisation of the full-resolution depth ("Stable sky edges").</summary>
        public static ComputeShader GetDepthStab()
        {
            return LoadOnce("outwardfsr_depth_stab", ref _depthStabAttempted, ref _depthStab);
        }

        /// <summary>Temporal blend of the bloom result ("Stable bloom").</summary>
        public static ComputeShader GetBloomStab()
        {
            return LoadOnce("outwardfsr_bloom_stab", ref _bloomStabAttempted, ref _bloomStab);
        }

        // Come GetFsr4Prepare: un solo tentativo per shader, dal bundle caricato da Get().
        private static ComputeShader LoadOnce(string name, ref bool attempted, ref ComputeShader shader)
        {
            // The flag and the field are passed by ref, so this one helper caches each shader in
            // its own static pair. A missing asset is stored as null after a single warning.
            if (attempted) return shader;
            Get();
            attempted = true;
            if (_bundle == null) return null;
            shader = _bundle.LoadAsset<ComputeShader>(name);
            if (shader == null)
                Plugin.Log.LogWarning("Shader '" + name + "' non presente nel bundle (ricompila il bundle shader).");
            return shader;
        }

        public static Fsr3UpscalerShaders Get()
        {
            // _attempted is set before any check, so every early return below makes all later
            // calls return null without touching the disk again.
            if (_attempted) return _shaders;
            _attempted = true;

            if (!SystemInfo.supportsComputeShaders)
            {
                Plugin.Log.LogError("FSR: la scheda video non supporta i compute shader.");
                return null;
            }

            // GetDirectoryName can return null, for example for an empty location, and the BepInEx
            // plugin folder is used in that case.
            string dir = Path.GetDirectoryName(typeof(FsrShaders).Assembly.Location) ?? BepInEx.Paths.PluginPath;
            string path = Path.Combine(dir, "outwardfsr_shaders");
            if (!File.Exists(path))
            {
                Plugin.Log.LogError("FSR: bundle shader non trovato in " + path
                    + ". Esegui tools\\CompilaShader.bat e ricompila la mod.");
                return null;
            }

            var bundle = AssetBundle.LoadFromFile(path);
            if (bundle == null)
            {
                Plugin.Log.LogError("FSR: impossibile caricare il bundle shader (versione di Unity diversa?).");
                return null;
            }

            // _bundle is stored before the essential-pass check, so GetFsr4Prepare, GetDepthStab
            // and GetBloomStab can still load their shaders even when Get returns null for missing
            // essential passes.
            _bundle = bundle;
            // Any optional pass that is absent stays null in the set, and Load logs a warning for
            // it instead of failing.
            Fsr3UpscalerShaders shaders = new Fsr3UpscalerShaders
            {
                prepareInputsPass = Load(bundle, "ffx_fsr3upscaler_prepare_inputs_pass"),
                lumaPyramidPass = Load(bundle, "ffx_fsr3upscaler_luma_pyramid_pass"),
                shadingChangePyramidPass = Load(bundle, "ffx_fsr3upscaler_shading_change_pyramid_pass"),
                shadingChangePass = Load(bundle, "ffx_fsr3upscaler_shading_change_pass"),
                prepareReactivityPass = Load(bundle, "ffx_fsr3upscaler_prepare_reactivity_pass"),
                lumaInstabilityPass = Load(bundle, "ffx_fsr3upscaler_luma_instability_pass"),
                accumulatePass = Load(bundle, "ffx_fsr3upscaler_accumulate_pass"),
                sharpenPass = Load(bundle, "ffx_fsr3upscaler_rcas_pass"),
                autoGenReactivePass = Load(bundle, "ffx_fsr3upscaler_autogen_reactive_pass"),
                tcrAutoGenPass = Load(bundle, "ffx_fsr3upscaler_tcr_autogen_pass"),
                debugViewPass = Load(bundle, "ffx_fsr3upscaler_debug_view_pass"),
            };

            // Solo questi tre pass sono essenziali; gli altri possono mancare.
            if (shaders.prepareInputsPass == null || shaders.accumulatePass == null || shaders.sharpenPass == null)
            {
                Plugin.Log.LogError("FSR: mancano shader essenziali nel bundle.");
                return null;
            }

            _shaders = shaders;
            Plugin.Log.LogInfo("FSR: shader FSR 3.1 caricati correttamente.");
            return _shaders;
        }

        /// <summary>
        /// Never throws for a missing asset: it logs a warning and returns null, leaving the caller
        /// to decide whether that shader is required.
        /// </summary>
        private static ComputeShader Load(AssetBundle bundle, string name)
        {
            var shader = bundle.LoadAsset<ComputeShader>(name);
            if (shader == null) Plugin.Log.LogWarning("FSR: shader '" + name + "' non trovato nel bundle.");
            return shader;
        }
    }
}

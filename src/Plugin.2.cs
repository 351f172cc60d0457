using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace OutwardFSR
{
    /// <summary>
    /// Guid names the plugin to BepInEx and the Harmony instance in Awake, and BepInEx names the
    /// config file after it, so changing it loses saved settings.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.outwardfsr.mod";
        public const string Name = "Outward FSR";
        public const string Version = "1.0.1";

        /// <summary>
        /// Set first in Awake. Other classes log through it, so nothing may log before Awake runs.
        /// </summary>
        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> ScalingEnabled;
        internal static ConfigEntry<KeyboardShortcut> ToggleKey;
        internal static ConfigEntry<UpscalerType> Upscaler;
        internal static ConfigEntry<QualityPreset> FsrQuality;
        internal static ConfigEntry<float> FsrSharpness;
        // valore di sola lettura che mostra quale upscaler e' in uso e la relativa versione
        internal static ConfigEntry<string> ActiveInfo;
        // avviso a schermo quando si preme il tasto attiva/disattiva
        internal static ConfigEntry<bool> ShowToast;
        // post-processing finale a piena risoluzione, dopo l'upscaling
        internal static ConfigEntry<bool> FullResPostFx;
        internal static ConfigEntry<bool> FsrSharpen;
        internal static ConfigEntry<float> RenderScale;
        // sorgente di profondita' passata a FSR
        internal static ConfigEntry<DepthSource> FsrDepthSource;
        // maschera reattiva automatica (FSR 3.1): riduce le scie dietro oggetti in movimento
        internal static ConfigEntry<bool> FsrReactive;
        // riduzione automatica dello sfarfallio dei riflessi (mappa di trasparenza e composizione)
        internal static ConfigEntry<bool> FsrAutoTcr;
        internal static ConfigEntry<MipBiasMode> MipBiasSetting;
        internal static ConfigEntry<bool> FrameStatsEnabled;
        internal static ConfigEntry<bool> FsrDebugView;
        internal static ConfigEntry<bool> VerboseStats;
        internal static ConfigEntry<KeyboardShortcut> DumpKey;
        internal static ConfigEntry<KeyboardShortcut> SnapshotKey;
        // lingua del menu e dell'avviso a schermo
        internal static ConfigEntry<MenuLanguage> Language;

        // sezioni del menu; i numeri ordinano sempre Generale, Avanzate, Diagnostica
        private const string General = "1. General";
        private const string Advanced = "2. Advanced";
        private const string Diagnostics = "3. Diagnostics";

        /// <summary>
        /// One entry per bound setting. ApplyLanguage rewrites these attribute objects in place,
        /// because the settings menu reads these same instances.
        /// </summary>
        private static readonly List<LocalizedEntry> Localized = new List<LocalizedEntry>();

        private sealed class LocalizedEntry
        {
            public ConfigurationManagerAttributes Attrs;
            public string NameEn;
            public string NameIt;
            public string DescEn;
            public string DescIt;
            public string CatEn;
            public string CatIt;
        }

        // lingua effettiva del menu
        internal static bool It
        {
            get
            {
                // Falls back to Auto while Language is not yet bound.
                MenuLanguage lang = Language != null ? Language.Value : MenuLanguage.Auto;
                if (lang == MenuLanguage.Auto)
                {
                    // Auto gives Italian only for an Italian UI culture. Every other language gets
                    // English.
                    return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "it";
                }
                return lang == MenuLanguage.Italiano;
            }
        }

        /// <summary>
        /// Reads the effective language on each call, so a language change affects the next string
        /// built.
        /// </summary>
        internal static string L(string en, string it)
        {
            return It ? it : en;
        }

        /// <summary>
        /// Any section other than General and Advanced maps to the Diagnostics name.
        /// </summary>
        private static string CategoryIt(string section)
        {
            return section == General ? "1. Generale" : (section == Advanced ? "2. Avanzate" : "3. Diagnostica");
        }

        /// <summary>
        /// The key is both the config-file key and the English display name, so renaming it orphans
        /// the saved value. The config file always gets the English description, and Italian
        /// appears only in the menu.
        /// </summary>
        private ConfigEntry<T> Bind<T>(string section, string key, string nameIt, T def, string descEn,
            string descIt, int order, AcceptableValueBase range = null, bool advanced = false,
            Action<ConfigEntryBase> drawer = null)
        {
            // The configuration manager lists higher Order values first within a category.
            var attrs = new ConfigurationManagerAttributes { Order = order, IsAdvanced = advanced };
            if (drawer != null)
            {
                attrs.CustomDrawer = drawer;
                attrs.HideDefaultButton = true;
            }
            Localized.Add(new LocalizedEntry
            {
                Attrs = attrs,
                NameEn = key,
                NameIt = nameIt,
                DescEn = descEn,
                DescIt = descIt,
                CatEn = section,
                CatIt = CategoryIt(section),
            });
            return Config.Bind(section, key, def, new ConfigDescription(descEn, range, attrs));
        }

        private static void ApplyLanguage()
        {
            // All three texts of every entry switch together. Only entries already added by Bind
            // are covered.
            bool it = It;
            foreach (var e in Localized)
            {
                e.Attrs.DispName = it ? e.NameIt : e.NameEn;
                e.Attrs.Description = it ? e.DescIt : e.DescEn;
                e.Attrs.Category = it ? e.CatIt : e.CatEn;
            }
        }

        // ricostruisce il menu F5 cosi' mostra subito nomi e descrizioni della lingua scelta
        private static void RefreshConfigManager()
        {
            try
            {
                // The configuration manager is found by type name and driven through reflection,
                // so a missing member only skips the refresh.
                foreach (var p in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
                {
                    BaseUnityPlugin inst = p.Instance;
                    if (inst == null || inst.GetType().FullName != "ConfigurationManager.ConfigurationManager")
                    {
                        continue;
                    }
                    BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                    MethodInfo build = inst.GetType().GetMethod("BuildSettingList", flags);
                    // Preferred path: rebuild the setting list directly.
                    if (build != null && build.GetParameters().Length == 0)
                    {
                        build.Invoke(inst, null);
                        return;
                    }
                    PropertyInfo display = inst.GetType().GetProperty("DisplayingWindow", flags);
                    // Fallback only while the window is shown: hiding it and showing it again
                    // re-reads the texts.
                    if (display != null && display.CanWrite && (bool)display.GetValue(inst, null))
                    {
                        display.SetValue(inst, false, null);
                        display.SetValue(inst, true, null);
                    }
                    // Only the first matching plugin is handled.
                    return;
                }
            }
            catch (Exception ex)
            {
                // A failure here only skips the immediate refresh. The menu description tells the
                // user to reopen it or restart.
                Log.LogWarning("Impossibile aggiornare il menu F5 dopo il cambio di lingua: " + ex.Message);
            }
        }

        private void Awake()
        {
            // Assigned before any Bind so later code can log through Plugin.Log.
            Log = Logger;

            // Language is bound first. The trailing number on each Bind is the menu Order within
            // its section.
            Language = Bind(General, "Menu language", "Lingua del menu", MenuLanguage.Auto,
                "Language of this menu and of the on-screen notice. Auto = Windows language. " +
                "If the menu does not update, reopen it (F5) or restart the game.",
                "Lingua di questo menu e dell'avviso a schermo. Auto = lingua di Windows. " +
                "Se il menu non si aggiorna, riaprilo (F5) o riavvia il gioco.", 120);

            // The stored string is never shown. DrawActiveInfo draws the live status instead.
            ActiveInfo = Bind(General, "Active upscaler", "Upscaler attivo", "",
                "Information only: the upscaler in use, its version and the resolutions. " +
                "For FSR 4 the version is the one chosen by the AMD DLL (or driver).",
                "Solo informativo: l'upscaler in uso, la sua versione e le risoluzioni. " +
                "Per FSR 4 la versione e' quella scelta dalla DLL AMD (o dal driver).", 110,
                drawer: DrawActiveInfo);

            ScalingEnabled = Bind(General, "Enabled", "Attivo", true,
                "Turns upscaling on or off. It can also be toggled in game with the key below.",
                "Attiva o disattiva l'upscaling. Si puo' cambiare anche in gioco con il tasto qui sotto.", 100);
            ToggleKey = Bind(General, "Toggle key", "Tasto attiva/disattiva",
                new KeyboardShortcut(KeyCode.F9),
                "Key to turn upscaling on and off while playing (useful to compare with native rendering).",
                "Tasto per accendere e spegnere l'upscaling al volo (utile per confrontare con il nativo).", 90);
            ShowToast = Bind(General, "On-screen notice with F9", "Avviso a schermo con F9", true,
                "When you press the toggle key, shows the active upscaler (or native) in the top-right corner for a few seconds.",
                "Quando premi il tasto attiva/disattiva, mostra per qualche secondo in alto a destra l'upscaler attivo (o \"nativo\" se spento).", 85);
            Upscaler = Bind(General, "Upscaler", "Upscaler", UpscalerType.FSR4,
                "FSR 4 = AMD FSR 4 with AMD's official DLLs (machine learning on Radeon RX 9000; on other GPUs the DLL uses FSR 3.1). " +
                "FSR 3.1 = FidelityFX Super Resolution 3.1 built into the mod (any GPU). " +
                "Bilinear = simple stretch, for comparison only. If FSR 4 cannot start, the mod switches to FSR 3.1.",
                "FSR 4 = AMD FSR 4 con le DLL ufficiali AMD (machine learning su Radeon RX 9000; sulle altre schede la DLL usa FSR 3.1). " +
                "FSR 3.1 = FidelityFX Super Resolution 3.1 integrato nella mod (qualsiasi scheda video). " +
                "Bilinear = semplice ridimensionamento, solo per confronto. Se FSR 4 non parte, la mod passa a FSR 3.1.", 80);
            FsrQuality = Bind(General, "Quality", "Qualita'", QualityPreset.Quality,
                "Internal resolution compared to the screen: NativeAA 100% (anti-aliasing only), UltraQuality 77%, Quality 67%, Balanced 59%, Performance 50%, UltraPerformance 33%.",
                "Risoluzione interna rispetto allo schermo: NativeAA 100% (solo antialiasing), UltraQuality 77%, Quality 67%, Balanced 59%, Performance 50%, UltraPerformance 33%.", 70);
            // The range limits it to 0..1. It has no effect when FsrSharpen is off.
            FsrSharpness = Bind(General, "Sharpness", "Nitidezza", 0.6f,
                "Strength of the RCAS sharpening filter applied after upscaling (0 = none).",
                "Intensita' del filtro di nitidezza RCAS applicato dopo l'upscaling (0 = nessuno).", 60,
                new AcceptableValueRange<float>(0f, 1f));
            MipBiasSetting = Bind(General, "Texture sharpness (mipmap bias)", "Nitidezza texture (mipmap bias)",
                MipBiasMode.Moderate,
                "Keeps textures sharp despite the lower internal resolution. Moderate = balanced (recommended); AMD = AMD reference value, sharper but with more shimmering on fine surfaces.",
                "Mantiene le texture nitide nonostante la risoluzione ridotta. Moderate = equilibrato (consigliato); AMD = valore di riferimento AMD, piu' nitido ma con piu' sfarfallio sulle superfici fini.", 55);

            FullResPostFx = Bind(Advanced, "Full-resolution post-processing", "Post-processing a piena risoluzione", true,
                "Recommended. Runs bloom, color grading and vignette AFTER upscaling, at full resolution, " +
                "and gives FSR the HDR image as AMD recommends. Turn it off only if other graphics mods conflict.",
                "Consigliato. Esegue bloom, color grading e vignettatura DOPO l'upscaling, a risoluzione piena, " +
                "e fornisce a FSR l'immagine HDR come raccomanda AMD. Disattivalo solo in caso di problemi con altre mod grafiche.", 100, advanced: true);
            FsrReactive = Bind(Advanced, "Automatic reactive mask (FSR 3.1 only)", "Maschera reattiva automatica (solo FSR 3.1)", false,
                "Reduces trails behind fire, particles and transparent objects, but can increase shimmering on glass and reflections. FSR 4 handles these cases on its own.",
                "Riduce le scie dietro fuoco, particelle e oggetti trasparenti, ma puo' aumentare lo sfarfallio su vetri e riflessi. FSR 4 gestisce questi casi da solo.", 95, advanced: true);
            FsrAutoTcr = Bind(Advanced, "Reflection flicker reduction (FSR 3.1 only)", "Riduzione sfarfallio riflessi (solo FSR 3.1)", false,
                "Experimental. Not needed with FSR 4. Detects problematic reflections and transparencies automatically. Requires the reactive mask.",
                "Sperimentale. Non serve con FSR 4. Individua da sola riflessi e trasparenze problematiche. Richiede la maschera reattiva.", 94, advanced: true);
            FsrSharpen = Bind(Advanced, "Sharpening filter", "Filtro nitidezza attivo", true,
                "Enables the RCAS filter. When off, the Sharpness slider has no effect.",
                "Abilita il filtro RCAS. Se disattivato, il cursore Nitidezza non ha effetto.", 90, advanced: true);
            // Positional arguments: range 0.33..1, default 0.67, advanced.
            RenderScale = Bind(Advanced, "Bilinear upscaler scale", "Scala upscaler bilineare", 0.67f,
                "Internal resolution used only by the Bilinear upscaler.",
                "Risoluzione interna usata solo dall'upscaler Bilinear.", 80, new AcceptableValueRange<float>(0.33f, 1f), true);
            FsrDepthSource = Bind(Advanced, "Depth source", "Sorgente profondita'", DepthSource.CameraDepthTexture,
                "Depth buffer passed to FSR. Change it only if you see trails or strange artifacts.",
                "Buffer di profondita' passato a FSR. Cambialo solo se compaiono scie o artefatti strani.", 70, advanced: true);

            FsrDebugView = Bind(Diagnostics, "Debug view (FSR 3.1 only)", "Vista di debug (solo FSR 3.1)", false,
                "Shows the FSR debug view (motion vectors, depth, reactivity).",
                "Mostra la vista di debug di FSR (vettori di movimento, profondita', reattivita').", 100, advanced: true);
            FrameStatsEnabled = Bind(Diagnostics, "Measure frame time", "Misura frame time", false,
                "Every 10 seconds writes average FPS, 1% low and stutters to the log, noting whether upscaling was on. Useful to compare smoothness with and without the mod (F9).",
                "Ogni 10 secondi scrive nel log FPS medi, 1% low e scatti, indicando se l'upscaling era attivo. Utile per confrontare la fluidita' con e senza la mod (F9).", 95, advanced: true);
            VerboseStats = Bind(Diagnostics, "Statistics in log", "Statistiche nel log", false,
                "Writes the mod's internal counters to the BepInEx log every 2 seconds.",
                "Scrive nel log di BepInEx ogni 2 secondi i contatori interni della mod.", 90, advanced: true);
            DumpKey = Bind(Diagnostics, "Camera report key", "Tasto report telecamere", new KeyboardShortcut(KeyCode.None),
                "Writes a report of cameras, post-processing and UI canvases to the log. No key by default.",
                "Scrive nel log un report di telecamere, post-processing e interfacce. Nessun tasto di default.", 80, advanced: true);
            SnapshotKey = Bind(Diagnostics, "Save images key", "Tasto salva immagini", new KeyboardShortcut(KeyCode.None),
                "Saves the low-resolution and the upscaled image to the BepInEx folder. No key by default.",
                "Salva nella cartella BepInEx l'immagine a bassa risoluzione e quella upscalata. Nessun tasto di default.", 70, advanced: true);

            // Runs after every Bind, so all entries start in the chosen language.
            ApplyLanguage();
            // The menu rebuild is deferred to Update through _refreshMenu.
            Language.SettingChanged += delegate
            {
                ApplyLanguage();
                // il menu F5 si ricostruisce al prossimo Update.
                _refreshMenu = true;
            };

            // il patch del post-processing va installato prima che il gioco aggiunga PPv2 alla telecamera
            PostFxSplit.InstallPatch(new HarmonyLib.Harmony(Guid));

            Log.LogInfo(Name + " " + Version + " caricato. Upscaling " + (ScalingEnabled.Value ? "attivo" : "disattivato")
                        + ", " + ToggleKey.Value + " per cambiare.");
        }

        /// <summary>
        /// Set by the language handler and cleared by the first Update that sees it.
        /// </summary>
        private static bool _refreshMenu;

        // termine, in Time.unscaledTime, della visualizzazione dello stato
        private static float _toastUntil;

        // descrizione dell'upscaler attivo e della sua versione, mostrata nel menu e nell'avviso
        internal static string CurrentStatus()
        {
            if (!ScalingEnabled.Value)
            {
                return L("Off: native rendering", "Spento: rendering nativo");
            }
            LowResRenderer r = LowResController.Active;
            return r != null ? r.StatusText : L("Waiting for the game camera", "In attesa della telecamera di gioco");
        }

        private static void DrawActiveInfo(ConfigEntryBase entry)
        {
            GUILayout.Label(CurrentStatus(), GUILayout.ExpandWidth(true));
        }

        private static GUIStyle _toastStyle;

        // mostra in alto a destra lo stato dell'upscaling dopo la pressione del tasto
        private void OnGUI()
        {
            // The notice lasts 3 s after the key press. Unscaled time keeps pause or slow motion
            // from stretching it.
            if (!ShowToast.Value || Time.unscaledTime > _toastUntil)
            {
                return;
            }

            // Created lazily here because GUI.skin may only be read inside OnGUI.
            if (_toastStyle == null)
            {
                _toastStyle = new GUIStyle(GUI.skin.box)
                {
                    wordWrap = false
                };
                _toastStyle.normal.textColor = Color.white;
            }
            // Scales with screen height: 1080 px gives 21, and 2160 px gives 43, clamped to 40.
            // Padding is half of that, for example 10 horizontal and 5 vertical at size 21.
            _toastStyle.fontSize = Mathf.Clamp(Screen.height / 50, 12, 40);
            int pad = _toastStyle.fontSize / 2;
            _toastStyle.padding = new RectOffset(pad, pad, pad / 2, pad / 2);

            GUIContent content = new GUIContent(Name + ": " + CurrentStatus());
            Vector2 size = _toastStyle.CalcSize(content);
            // Same top and right margin, 27 px at 1080 px height.
            float margin = Screen.height / 40f;
            GUI.Box(new Rect(Screen.width - size.x - margin, margin, size.x, size.y), content, _toastStyle);
        }

        private void Update()
        {
            if (_refreshMenu)
            {
                _refreshMenu = false;
                RefreshConfigManager();
            }

            if (ToggleKey.Value.IsDown())
            {
                // The notice time is set before toggling, so OnGUI shows the new state.
                _toastUntil = Time.unscaledTime + 3f;
                ScalingEnabled.Value = !ScalingEnabled.Value;
                Log.LogInfo("Upscaling " + (ScalingEnabled.Value ? "ATTIVO" : "disattivato")
                            + " (" + Upscaler.Value + ", " + FsrQuality.Value + ")");
            }
            // Diagnostic keys default to None, which leaves them disabled.
            if (DumpKey.Value.MainKey != KeyCode.None && DumpKey.Value.IsDown())
            {
                CameraDiagnostics.Dump();
            }

            Fsr4Native.Pump();
            LowResController.Tick();
            // The 10 s window matches the setting description. The last argument records whether a
            // renderer was active this frame.
            FrameStats.Tick(FrameStatsEnabled.Value, 10f, LowResController.Active != null);

            if (SnapshotKey.Value.MainKey != KeyCode.None && SnapshotKey.Value.IsDown())
            {
                // Snapshots need an active renderer.
                if (LowResController.Active != null)
                {
                    LowResController.Active.SaveSnapshot();
                }
                else
                {
                    Log.LogWarning("Attiva prima l'upscaling.");
                }
            }
        }

        private void OnDestroy()
        {
            // Detaches the upscaling when the plugin object is destroyed.
            LowResController.Detach();
        }
    }
}

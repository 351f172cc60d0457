/*
 * Loads as the BepInEx plugin that registers every mod setting, keeps the F5 Configuration Manager
 * menu in English or Italian, and drives the other subsystems each frame. Awake binds each option
 * through Bind, which also records the entry's English and Italian texts, then runs a one-time
 * settings migration, applies the menu language and installs three Harmony patch sets. Update
 * first rebuilds the menu if _refreshMenu was set by a language change or a reset, then handles
 * the toggle and diagnostic keys and ticks ParticleMask, Fsr4Native, LowResController and
 * FrameStats in that order. OnGUI draws a timed notice in the top-right corner whose deadline is
 * shared with ShowNotice and the toggle key.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace OutwardFSR
{
    /// <summary>
    /// The attribute takes the three constants below, so changing Guid also changes the plugin
    /// identity BepInEx uses for the config file name and for dependency lookups.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Besides identifying the plugin, Guid is the Harmony id of the post-processing patch, and
        /// the base of the ".bloom" and ".mask" ids, so each patch set gets its own Harmony
        /// instance.
        /// </summary>
        public const string Guid = "com.outwardfsr.mod";
        public const string Name = "Outward FSR";
        public const string Version = "1.0.6";

        /// <summary>
        /// Assigned at the start of Awake; static helpers such as RefreshConfigManager and
        /// ResetToRecommended log through it and so rely on Awake having run.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// All config entries are static and stay null until Awake binds them, so other classes of
        /// the assembly must not read them earlier.
        /// </summary>
        internal static ConfigEntry<bool> ScalingEnabled;
        internal static ConfigEntry<KeyboardShortcut> ToggleKey;
        internal static ConfigEntry<UpscalerType> Upscaler;
        internal static ConfigEntry<QualityPreset> FsrQuality;
        internal static ConfigEntry<float> FsrSharpness;
        /// <summary>
        /// The stored string of this entry is never read; its custom drawer shows CurrentStatus
        /// instead, and ResetToRecommended skips it.
        /// </summary>
        internal static ConfigEntry<string> ActiveInfo;
        internal static ConfigEntry<bool> ShowToast;
        internal static ConfigEntry<bool> FullResPostFx;
        internal static ConfigEntry<bool> FsrSharpen;
        /// <summary>
        /// Limited to 0.33..1 by the range given in Awake.
        /// </summary>
        internal static ConfigEntry<float> RenderScale;
        internal static ConfigEntry<DepthSource> FsrDepthSource;
        internal static ConfigEntry<bool> Fsr4UseDepth;
        internal static ConfigEntry<bool> AtmosphereStab;
        internal static ConfigEntry<bool> BloomStab;
        internal static ConfigEntry<bool> BloomParticles;
        internal static ConfigEntry<bool> FsrReactive;
        internal static ConfigEntry<bool> FsrAutoTcr;
        internal static ConfigEntry<MipBiasMode> MipBiasSetting;
        internal static ConfigEntry<bool> FrameStatsEnabled;
        internal static ConfigEntry<bool> FsrDebugView;
        internal static ConfigEntry<bool> VerboseStats;
        internal static ConfigEntry<KeyboardShortcut> DumpKey;
        internal static ConfigEntry<KeyboardShortcut> SnapshotKey;
        internal static ConfigEntry<KeyboardShortcut> CaptureKey;
        internal static ConfigEntry<MenuLanguage> Language;

        /// <summary>
        /// Section names are also the section keys in the config file: renaming one makes saved
        /// values under the old name stop binding, and CategoryIt compares against these exact
        /// strings.
        /// </summary>
        private const string General = "1. General";
        private const string Advanced = "2. Advanced";
        private const string Diagnostics = "3. Diagnostics";

        /// <summary>
        /// Holds both languages of one menu entry together with the same attributes object that was
        /// passed into its ConfigDescription, so rewriting Attrs later changes what the menu shows
        /// without binding again.
        /// </summary>
        private sealed class LocalizedEntry
        {
            public ConfigurationManagerAttributes Attrs;
            public string NameEn, NameIt, DescEn, DescIt, CatEn, CatIt;
        }

        /// <summary>
        /// Filled by Bind in binding order; entries bound directly through Config.Bind, like the
        /// internal revision, are not in it and are never translated.
        /// </summary>
        private static readonly List<LocalizedEntry> Localized = new List<LocalizedEntry>();

        // In automatico vale la lingua di Windows: Windows italiano -> Italiano.
        internal static bool It
        {
            get
            {
                // Before Awake binds Language the property treats the choice as Auto.
                MenuLanguage l = Language != null ? Language.Value : MenuLanguage.Auto;
                if (l == MenuLanguage.Auto)
                {
                    // Only the two-letter code is compared, so any Italian culture such as it-IT
                    // or it-CH selects Italian and every other culture selects English.
                    return System.Globalization.CultureInfo.CurrentUICulture
                        .TwoLetterISOLanguageName == "it";
                }
                return l == MenuLanguage.Italiano;
            }
        }

        /// <summary>
        /// Reads It on every call, so text built with L follows a language change from the next
        /// time it is built.
        /// </summary>
        internal static string L(string en, string it) { return It ? it : en; }

        // Il gruppo del menu F5 viene disegnato nella lingua in uso.
        private static string CategoryIt(string section)
        {
            // Anything that is neither General nor Advanced is labelled as Diagnostics.
            if (section == General) return "1. Generale";
            if (section == Advanced) return "2. Avanzate";
            return "3. Diagnostica";
        }

        /// <summary>
        /// The English display name is the config key itself, so the English name cannot be changed
        /// without also changing the key saved in the file. A custom drawer replaces the default
        /// editor and hides the reset-to-default button.
        /// </summary>
        private ConfigEntry<T> Bind<T>(string section, string key, string nameIt, T def,
            string descEn, string descIt, int order,
            AcceptableValueBase range = null, bool advanced = false,
            Action<ConfigEntryBase> drawer = null)
        {
            var attrs = new ConfigurationManagerAttributes { Order = order, IsAdvanced = advanced };
            if (drawer != null)
            {
                attrs.CustomDrawer = drawer;
                attrs.HideDefaultButton = true;
            }
            // Recorded before binding so ApplyLanguage can fill in the display name, description
            // and category later; until then the attributes carry only Order, IsAdvanced and any
            // drawer.
            Localized.Add(new LocalizedEntry
            {
                Attrs = attrs, NameEn = key, NameIt = nameIt,
                DescEn = descEn, DescIt = descIt,
                CatEn = section, CatIt = CategoryIt(section),
            });
            // The config file keeps the English description; only the menu attributes switch
            // language.
            return Config.Bind(section, key, def, new ConfigDescription(descEn, range, attrs));
        }

        /// <summary>
        /// Reads It once so every entry in a pass gets the same language; called once after all
        /// Bind calls in Awake and again whenever Language changes.
        /// </summary>
        private static void ApplyLanguage()
        {
            bool it = It;
            foreach (LocalizedEntry e in Localized)
            {
                e.Attrs.DispName = it ? e.NameIt : e.NameEn;
                e.Attrs.Description = it ? e.DescIt : e.DescEn;
                e.Attrs.Category = it ? e.CatIt : e.CatEn;
            }
        }

        /// <summary>
        /// Set by the language handler and by ResetToRecommended, and consumed by Update on the
        /// next frame, so the menu rebuild runs from Update rather than from inside the menu's own
        /// drawing, where the reset button calls it.
        /// </summary>
        private static bool _refreshMenu;

        // Il menu del Configuration Manager non vede cambi alle chiavi esistenti:
        // ricostruisce la lista delle impostazioni.
        private static void RefreshConfigManager()
        {
            // Finds the Configuration Manager plugin by its full type name through reflection. It
            // prefers a parameterless BuildSettingList; otherwise, if the window is open, it sets
            // DisplayingWindow false then true. It stops after the first matching plugin either
            // way.
            try
            {
                foreach (KeyValuePair<string, PluginInfo> kv in Chainloader.PluginInfos)
                {
                    BaseUnityPlugin b = kv.Value.Instance;
                    if (b == null || b.GetType().FullName !=
                        "ConfigurationManager.ConfigurationManager") continue;
                    // NonPublic is included so a private or internal member is also found.
                    const BindingFlags F = BindingFlags.Instance | BindingFlags.Public |
                                           BindingFlags.NonPublic;
                    MethodInfo build = b.GetType().GetMethod("BuildSettingList", F);
                    // The parameter count is checked because the method is invoked with no
                    // arguments.
                    if (build != null && build.GetParameters().Length == 0)
                    {
                        build.Invoke(b, null);
                        break;
                    }
                    PropertyInfo disp = b.GetType().GetProperty("DisplayingWindow", F);
                    // Reopening is done only while the window is showing; a closed window is left
                    // closed.
                    if (disp != null && disp.CanWrite && (bool)disp.GetValue(b, null))
                    {
                        disp.SetValue(b, false, null);
                        disp.SetValue(b, true, null);
                    }
                    // The loop also ends here when neither member exists, so at most one plugin is
                    // touched.
                    break;
                }
            }
            catch (Exception ex)
            {
                // Any reflection failure is logged as a warning and the menu keeps its old texts
                // until it is reopened.
                Log.LogWarning("Impossibile aggiornare il menu F5 dopo il cambio di lingua: " +
                               ex.Message);
            }
        }

        /// <summary>
        /// Set in Awake; ResetToRecommended needs the instance's Config from a static context.
        /// </summary>
        private static Plugin _self;
        /// <summary>
        /// Compared with Time.unscaledTime, so the notice still expires while the game's time scale
        /// is zero.
        /// </summary>
        private static float _toastUntil;
        private static GUIStyle _toastStyle;

        /// <summary>
        /// Deadline for the second click of the recommended-settings button; zero means not armed.
        /// </summary>
        private static float _confirmUntil;

        // Bottone "Impostazioni consigliate": le riporta ai valori di default.
        private static void DrawRecommended(ConfigEntryBase entry)
        {
            // The first click arms the button for 4 seconds. Example: a click at t=10 sets the
            // deadline to 14; a second click at t=12 resets; a second click at t=15 only arms it
            // again.
            bool armed = Time.unscaledTime < _confirmUntil;
            if (GUILayout.Button(armed ? L("Click again to confirm",
                                     "Clicca di nuovo per confermare")
            : L("Set all to recommended", "Ripristina impostazioni consigliate"),
                    GUILayout.ExpandWidth(true)))
            {
                if (armed)
                {
                    // Cleared first so the button returns to its first label right after the
                    // reset.
                    _confirmUntil = 0f;
                    ResetToRecommended();
                }
                else
                {
                    _confirmUntil = Time.unscaledTime + 4f;
                }
            }
        }

        // I valori consigliati sono quelli di default: tocca solo le impostazioni
        // di gioco. Lingua e tasti restano come li ha scelti l'utente.
        private static void ResetToRecommended()
        {
            // Returns without doing anything before Awake has run.
            if (_self == null) return;
            int changed = 0;
            // Walks every entry in this plugin's config file. Shortcuts, Language, the Internal
            // section and all string entries, which include the button and ActiveInfo entries,
            // keep their values.
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> kv in _self.Config)
            {
                ConfigEntryBase e = kv.Value;
                if (e == null || e.SettingType == typeof(KeyboardShortcut)) continue;
                if (ReferenceEquals(e, Language) || ReferenceEquals(e, ActiveInfo)) continue;
                if (kv.Key.Section == "Internal") continue;
                if (e.SettingType == typeof(string)) continue;
                // Equals compares the boxed values, so bool, float and enum entries already at
                // their default are not counted.
                if (!Equals(e.BoxedValue, e.DefaultValue))
                {
                    e.BoxedValue = e.DefaultValue;
                    changed++;
                }
            }
            Log.LogInfo("Impostazioni consigliate ripristinate (" + changed + " opzioni cambiate).");
            // ShowNotice sets a custom text, so this notice appears even when the F9 notice is
            // turned off.
            ShowNotice(L("recommended settings restored (" + changed + " changed)",
                "impostazioni consigliate ripristinate (" + changed + " cambiate)"), 4f);
            _refreshMenu = true;
        }

        // Informazioni: questo upscaler e' in uso, in questa versione.
        internal static string CurrentStatus()
        {
            // Gives one of three states: scaling off, scaling on with no active renderer yet, or
            // the active renderer's own status text.
            if (!ScalingEnabled.Value) return L("Off: native rendering",
                "Spento: rendering nativo");
            LowResRenderer r = LowResController.Active;
            if (r == null) return L("Waiting for the game camera",
                "In attesa della telecamera di gioco");
            return r.StatusText;
        }

        /// <summary>
        /// The entry argument is ignored; the label is rebuilt on every GUI pass, so it follows
        /// toggles and fallbacks live.
        /// </summary>
        private static void DrawActiveInfo(ConfigEntryBase entry)
        {
            GUILayout.Label(CurrentStatus(), GUILayout.ExpandWidth(true));
        }

        // Testo dell'avviso al posto di quello standard (F9), se impostato.
        internal static string NoticeText;
        /// <summary>
        /// When true, OnGUI draws no notice at all, whatever the deadline.
        /// </summary>
        internal static bool HideNotice;

        /// <summary>
        /// Replaces any notice already showing and restarts its timer.
        /// </summary>
        internal static void ShowNotice(string text, float seconds)
        {
            NoticeText = text;
            _toastUntil = Time.unscaledTime + seconds;
        }

        // L'avviso compare in alto a destra finche' non scade.
        private void OnGUI()
        {
            // A custom notice is drawn even when ShowToast is off, while the plain status notice
            // from the toggle key respects that setting.
            if (HideNotice || Time.unscaledTime > _toastUntil) return;
            if (!ShowToast.Value && NoticeText == null) return;
            if (_toastStyle == null)
            {
                // The style is created lazily here because GUI.skin can only be used inside OnGUI.
                _toastStyle = new GUIStyle(GUI.skin.box) { wordWrap = false };
                _toastStyle.normal.textColor = Color.white;
            }
            // Sizes follow screen height: at 1080 pixels the font is 21, padding 10 by 5 and the
            // margin 27; the clamp keeps the font between 12 and 40.
            _toastStyle.fontSize = Mathf.Clamp(Screen.height / 50, 12, 40);
            int pad = _toastStyle.fontSize / 2;
            _toastStyle.padding = new RectOffset(pad, pad, pad / 2, pad / 2);
            GUIContent content = new GUIContent("Outward FSR: " + (NoticeText ?? CurrentStatus()));
            Vector2 size = _toastStyle.CalcSize(content);
            float margin = Screen.height / 40f;
            // The box is right-aligned by subtracting its measured width and the margin from the
            // screen width, and sits one margin below the top.
            GUI.Box(new Rect(Screen.width - size.x - margin, margin, size.x, size.y),
                content, _toastStyle);
        }

        /// <summary>
        /// Log must be set first because later steps log; ApplyLanguage runs only after every Bind
        /// has filled the Localized list.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            _self = this;

            Language = Bind(General, "Menu language", "Lingua del menu", MenuLanguage.Auto,
                "Language of this menu and of the on-screen notice. Auto = Windows language. If the menu does not update, reopen it (F5) or restart the game.",
                "Lingua di questo menu e dell'avviso a schermo. Auto = lingua di Windows. Se il menu non si aggiorna, riaprilo (F5) o riavvia il gioco.", 120);

            // Bottone con conferma (il valore della voce non viene usato).
            Bind(General, "Recommended settings", "Impostazioni consigliate", "",
                "Sets every graphics option back to the recommended value (the defaults). Menu language and keys are kept. Click twice to confirm.",
                "Riporta tutte le opzioni grafiche al valore consigliato (quello predefinito). Lingua del menu e tasti restano invariati. Clicca due volte per confermare.", 115,
                drawer: DrawRecommended);

            // Campo informativo: mostra qual e' l'upscaler in uso e la sua
            // versione, secondo le impostazioni. Non si puo' scrivere.
            ActiveInfo = Bind(General, "Active upscaler", "Upscaler attivo", "",
                "Information only: the upscaler in use, its version and the resolutions. For FSR 4 the version is the one chosen by the AMD DLL (or driver).",
                "Solo informativo: l'upscaler in uso, la sua versione e le risoluzioni. Per FSR 4 la versione e' quella scelta dalla DLL AMD (o dal driver).", 110,
                drawer: DrawActiveInfo);

            // Categoria 1: quello che l'utente normale tocca davvero.
            ScalingEnabled = Bind(General, "Enabled", "Attivo", true,
                "Turns upscaling on or off. It can also be toggled in game with the key below.",
                "Attiva o disattiva l'upscaling. Si puo' cambiare anche in gioco con il tasto qui sotto.", 100);
            // Read in Update through IsDown, so holding the key toggles only once.
            ToggleKey = Bind(General, "Toggle key", "Tasto attiva/disattiva", new KeyboardShortcut(KeyCode.F9),
                "Key to turn upscaling on and off while playing (useful to compare with native rendering).",
                "Tasto per accendere e spegnere l'upscaling al volo (utile per confrontare con il nativo).", 90);
            ShowToast = Bind(General, "On-screen notice with F9", "Avviso a schermo con F9", true,
                "When you press the toggle key, shows the active upscaler (or native) in the top-right corner for a few seconds.",
                "Quando premi il tasto attiva/disattiva, mostra per qualche secondo in alto a destra l'upscaler attivo (o \"nativo\" se spento).", 85);
            // FSR 4 is the default; the description states that the mod falls back to FSR 3.1 when
            // it cannot start.
            Upscaler = Bind(General, "Upscaler", "Upscaler", UpscalerType.FSR4,
                "FSR 4 = AMD FSR 4 with AMD's official DLLs (machine learning on Radeon RX 9000; on other GPUs the DLL uses FSR 3.1). "
                + "FSR 3.1 = FidelityFX Super Resolution 3.1 built into the mod (any GPU). "
                + "Bilinear = simple stretch, for comparison only. "
                + "If FSR 4 cannot start, the mod switches to FSR 3.1.",
                "FSR 4 = AMD FSR 4 con le DLL ufficiali AMD (machine learning su Radeon RX 9000; sulle altre schede la DLL usa FSR 3.1). "
                + "FSR 3.1 = FidelityFX Super Resolution 3.1 integrato nella mod (qualsiasi scheda video). "
                + "Bilinear = semplice ridimensionamento, solo per confronto. "
                + "Se FSR 4 non parte, la mod passa a FSR 3.1.", 80);
            FsrQuality = Bind(General, "Quality", "Qualita'", QualityPreset.Quality,
                "Internal resolution compared to the screen: NativeAA 100% (anti-aliasing only), UltraQuality 77%, Quality 67%, Balanced 59%, Performance 50%, UltraPerformance 33%.",
                "Risoluzione interna rispetto allo schermo: NativeAA 100% (solo antialiasing), UltraQuality 77%, Quality 67%, Balanced 59%, Performance 50%, UltraPerformance 33%.", 70);
            // The range clamps stored and entered values to 0..1.
            FsrSharpness = Bind(General, "Sharpness", "Nitidezza", 0.6f,
                "Strength of the RCAS sharpening filter applied after upscaling (0 = none).",
                "Intensita' del filtro di nitidezza RCAS applicato dopo l'upscaling (0 = nessuno).", 60, new AcceptableValueRange<float>(0f, 1f));
            MipBiasSetting = Bind(General, "Texture sharpness (mipmap bias)", "Nitidezza texture (mipmap bias)", MipBiasMode.Moderate,
                "Keeps textures sharp despite the lower internal resolution. Moderate = balanced (recommended); AMD = AMD reference value, sharper but with more shimmering on fine surfaces.",
                "Mantiene le texture nitide nonostante la risoluzione ridotta. Moderate = equilibrato (consigliato); AMD = valore di riferimento AMD, piu' nitido ma con piu' sfarfallio sulle superfici fini.", 55);

            // Categoria 2: opzioni avanzate.
            FullResPostFx = Bind(Advanced, "Full-resolution post-processing",
                "Post-processing a piena risoluzione", false,
                "Off (recommended): the whole image, post-processing, atmosphere and sun included, is rendered in the original game's order and then upscaled; this is the most stable and faithful result. On: bloom, color grading, atmosphere and sun rays run AFTER upscaling at full resolution; slightly sharper effects, but edges against the sky shimmer more.",
                "Spento (consigliato): l'intera immagine, post-processing, atmosfera e sole compresi, viene calcolata nell'ordine del gioco originale e poi ingrandita; e' il risultato piu' stabile e fedele. Acceso: bloom, color grading, atmosfera e raggi del sole vengono applicati DOPO l'upscaling a risoluzione piena; effetti un po' piu' definiti, ma i bordi contro il cielo tremolano di piu'.", 100, advanced: true);
            FsrReactive = Bind(Advanced, "Automatic reactive mask (FSR 3.1 only)",
                "Maschera reattiva automatica (solo FSR 3.1)", false,
                "Reduces trails behind fire, particles and transparent objects, but can increase shimmering on glass and reflections. FSR 4 handles these cases on its own.",
                "Riduce le scie dietro fuoco, particelle e oggetti trasparenti, ma puo' aumentare lo sfarfallio su vetri e riflessi. FSR 4 gestisce questi casi da solo.", 95, advanced: true);
            FsrAutoTcr = Bind(Advanced, "Reflection flicker reduction (FSR 3.1 only)",
                "Riduzione sfarfallio riflessi (solo FSR 3.1)", false,
                "Experimental. Not needed with FSR 4. Detects problematic reflections and transparencies automatically. Requires the reactive mask.",
                "Sperimentale. Non serve con FSR 4. Individua da sola riflessi e trasparenze problematiche. Richiede la maschera reattiva.", 94, advanced: true);
            FsrSharpen = Bind(Advanced, "Sharpening filter", "Filtro nitidezza attivo", true,
                "Enables the RCAS filter. When off, the Sharpness slider has no effect.",
                "Abilita il filtro RCAS. Se disattivato, il cursore Nitidezza non ha effetto.", 90, advanced: true);
            // Clamped to 0.33..1.
            RenderScale = Bind(Advanced, "Bilinear upscaler scale", "Scala upscaler bilineare", 0.67f,
                "Internal resolution used only by the Bilinear upscaler.",
                "Risoluzione interna usata solo dall'upscaler Bilinear.", 80, new AcceptableValueRange<float>(0.33f, 1f), advanced: true);
            FsrDepthSource = Bind(Advanced, "Depth source", "Sorgente profondita'", DepthSource.CameraDepthTexture,
                "Depth buffer passed to FSR. Change it only if you see trails or strange artifacts.",
                "Buffer di profondita' passato a FSR. Cambialo solo se compaiono scie o artefatti strani.", 70, advanced: true);
            Fsr4UseDepth = Bind(Advanced, "Scene depth for FSR 4", "Profondita' scena per FSR 4", false,
                "Experimental. Also gives the scene depth to FSR 4. It can reduce trails around moving objects, but thin foliage looks less sharp. The atmosphere and sun glow always receive the depth.",
                "Sperimentale. Passa la profondita' della scena anche a FSR 4. Puo' ridurre le scie attorno agli oggetti in movimento, ma il fogliame sottile risulta meno nitido. Atmosfera e alone del sole la ricevono sempre.", 69, advanced: true);
            AtmosphereStab = Bind(Advanced, "Stable sky edges", "Bordi contro il cielo stabili", true,
                "With full-resolution post-processing: stabilises over time the edge between objects and sky drawn by the atmosphere, so thin details against the sky do not shimmer.",
                "Con il post-processing a piena risoluzione: stabilizza nel tempo il confine tra oggetti e cielo disegnato dall'atmosfera, cosi' i dettagli sottili contro il cielo non tremolano.", 69, advanced: true);
            BloomStab = Bind(Advanced, "Stable bloom", "Bloom stabile", true,
                "Averages the game's bloom over time, so the glow around small reflections (glass, metal, domes) does not flicker with upscaling. Same look as the original.",
                "Media nel tempo il bloom del gioco, cosi' l'alone attorno ai riflessi piccoli (vetri, metalli, cupole) non lampeggia con l'upscaling. Stesso aspetto dell'originale.", 69, advanced: true);
            BloomParticles = Bind(Advanced, "Stable bloom: no trails on effects",
                "Bloom stabile: niente scie sugli effetti", true,
                "Excludes moving effects near characters (particles of enchanted weapons, potions and buffs, weapon swing trails, glowing parts of held weapons) from the stable bloom, so their glow does not leave a trail.",
                "Esclude dal bloom stabile gli effetti in movimento vicino ai personaggi (particelle di armi incantate, pozioni e buff, scie dei colpi, parti luminose delle armi impugnate), cosi' il loro alone non lascia una scia.", 68, advanced: true);

            // Categoria 3: diagnostica.
            FsrDebugView = Bind(Diagnostics, "Debug view (FSR 3.1 only)", "Vista di debug (solo FSR 3.1)", false,
                "Shows the FSR debug view (motion vectors, depth, reactivity).",
                "Mostra la vista di debug di FSR (vettori di movimento, profondita', reattivita').", 100, advanced: true);
            FrameStatsEnabled = Bind(Diagnostics, "Measure frame time", "Misura frame time", false,
                "Every 10 seconds writes average FPS, 1% low and stutters to the log, noting whether upscaling was on. Useful to compare smoothness with and without the mod (F9).",
                "Ogni 10 secondi scrive nel log FPS medi, 1% low e scatti, indicando se l'upscaling era attivo. Utile per confrontare la fluidita' con e senza la mod (F9).", 95, advanced: true);
            VerboseStats = Bind(Diagnostics, "Statistics in log", "Statistiche nel log", false,
                "Writes the mod's internal counters to the BepInEx log every 2 seconds.",
                "Scrive nel log di BepInEx ogni 2 secondi i contatori interni della mod.", 90, advanced: true);
            // Defaults to no key; Update checks MainKey against None before IsDown, so an unset
            // key never triggers the dump.
            DumpKey = Bind(Diagnostics, "Camera report key", "Tasto report telecamere", new KeyboardShortcut(KeyCode.None),
                "Writes a report of cameras, post-processing and UI canvases to the log, of nearby effects to BepInEx/OutwardFSR_effects.txt and the effect mask to BepInEx/OutwardFSR_mask.png. No key by default.",
                "Scrive nel log un report di telecamere, post-processing e interfacce, degli effetti vicini in BepInEx/OutwardFSR_effects.txt e la maschera degli effetti in BepInEx/OutwardFSR_mask.png. Nessun tasto di default.", 80, advanced: true);
            SnapshotKey = Bind(Diagnostics, "Save images key", "Tasto salva immagini", new KeyboardShortcut(KeyCode.None),
                "Saves the low-resolution and the upscaled image to the BepInEx folder. No key by default.",
                "Salva nella cartella BepInEx l'immagine a bassa risoluzione e quella upscalata. Nessun tasto di default.", 70, advanced: true);
            CaptureKey = Bind(Diagnostics, "Frame sequence key", "Tasto sequenza fotogrammi", new KeyboardShortcut(KeyCode.None),
                "Saves 30 consecutive uncompressed frames to BepInEx/OutwardFSR_captures, to analyse shimmering. Keep the camera still.",
                "Salva 30 fotogrammi consecutivi non compressi in BepInEx/OutwardFSR_captures, per analizzare il tremolio. Tieni ferma la telecamera.", 60, advanced: true);

            // Configurazione interna (non mostrata nel menu): serve a una sola
            // migrazione per utente, che spegne il post-processing a piena risoluzione.
            ConfigEntry<int> rev = Config.Bind("Internal", "Settings revision", 0,
                new ConfigDescription("", null,
                    new ConfigurationManagerAttributes { Browsable = false }));
            // The revision is 0 both in new files and in existing files without this key, so a
            // saved true value is forced off once; after the revision becomes 1 the user's later
            // choice is kept.
            if (rev.Value < 1)
            {
                FullResPostFx.Value = false;
                rev.Value = 1;
            }

            ApplyLanguage();
            // The handler ignores its arguments, rewrites the texts at once and leaves the menu
            // rebuild to the next Update.
            Language.SettingChanged += (_, __) =>
            {
                ApplyLanguage();
                _refreshMenu = true;
            };

            // Each patch set gets a distinct Harmony id built from Guid.
            PostFxSplit.InstallPatch(new Harmony(Guid));
            OutwardFSR.BloomStab.InstallPatch(new Harmony(Guid + ".bloom"));
            ParticleMask.Install(new Harmony(Guid + ".mask"));

            Log.LogInfo($"{Name} {Version} caricato. Upscaling {(ScalingEnabled.Value ? "attivo" : "disattivato")}, {ToggleKey.Value} per cambiare.");
        }

        /// <summary>
        /// The order matters: the menu refresh and key handling come first, and FrameStats runs
        /// after LowResController.Tick, so its active flag reflects this frame.
        /// </summary>
        private void Update()
        {
            if (_refreshMenu)
            {
                // Cleared before the call so one request leads to exactly one rebuild, even if the
                // rebuild fails and only logs a warning.
                _refreshMenu = false;
                RefreshConfigManager();
            }

            if (ToggleKey.Value.IsDown())
            {
                // Clearing the custom text makes the notice show the status, read when drawn, so
                // it already shows the new state for 3 seconds.
                NoticeText = null;
                _toastUntil = Time.unscaledTime + 3f;
                ScalingEnabled.Value = !ScalingEnabled.Value;
                Log.LogInfo($"Upscaling {(ScalingEnabled.Value ? "ATTIVO" : "disattivato")} ({Upscaler.Value}, {FsrQuality.Value})");
            }

            // One key writes the camera report, the renderer report and queues the effect mask
            // save.
            if (DumpKey.Value.MainKey != KeyCode.None && DumpKey.Value.IsDown())
            {
                CameraDiagnostics.Dump();
                RendererDiagnostics.Dump();
                ParticleMask.RequestSave();
            }

            ParticleMask.Tick();

            Fsr4Native.Pump();

            LowResController.Tick();

            // Statistiche di frame: ogni 10 secondi riepilogo nel log.
            FrameStats.Tick(FrameStatsEnabled.Value, 10f, LowResController.Active != null);

            // Starts a 30-frame capture and passes this plugin instance to FrameCapture.
            if (CaptureKey.Value.MainKey != KeyCode.None && CaptureKey.Value.IsDown())
                FrameCapture.Begin(this);

            if (SnapshotKey.Value.MainKey != KeyCode.None && SnapshotKey.Value.IsDown())
            {
                // Snapshots need an active renderer; otherwise only a warning is logged.
                if (LowResController.Active != null) LowResController.Active.SaveSnapshot();
                else Log.LogWarning("Attiva prima l'upscaling.");
            }
        }

        /// <summary>
        /// ParticleMask is detached before LowResController.
        /// </summary>
        private void OnDestroy()
        {
            ParticleMask.Detach();
            LowResController.Detach();
        }
    }
}

using System.ComponentModel;

namespace OutwardFSR
{
    // Qualita' predefinite: piu' bassa = rendering interno a risoluzione minore, gioco piu' fluido.
    // Rapporti di scala proposti da AMD.
    internal enum QualityPreset
    {
        /// <summary>
        /// Member names are written to the config file, so renaming or reordering names resets
        /// saved choices.
        /// </summary>
        [Description("Native AA (100%)")]
        NativeAA,
        [Description("Ultra Quality (77%)")]
        UltraQuality,
        [Description("Quality (67%)")]
        Quality,
        [Description("Balanced (59%)")]
        Balanced,
        /// <summary>
        /// For example, 50% of a 2560 px wide screen is rendered at 1280 px.
        /// </summary>
        [Description("Performance (50%)")]
        Performance,
        [Description("Ultra Performance (33%)")]
        UltraPerformance
    }

    // Modalita' di presentazione dell'immagine upscalata.
    internal enum PresentMode
    {
        Presenter,
        FineFrame
    }

    // Upscaler da usare.
    internal enum UpscalerType
    {
        // upscaler bilineare: solo per confronto
        [Description("Bilinear")]
        Bilinear,
        // antialiasing + upscaling FSR 3.1 integrato nella mod
        [Description("FSR 3.1")]
        FSR3,
        // antialiasing + upscaling con pipeline e DLL AMD ufficiali
        [Description("FSR 4")]
        FSR4
    }

    // Sorgente di profondita' passata a FSR.
    internal enum DepthSource
    {
        // depth texture della telecamera
        CameraDepthTexture,
        // depth del target della telecamera
        CameraTarget
    }

    // Lingua di menu, tooltip e avviso a schermo.
    internal enum MenuLanguage
    {
        // segue la lingua di Windows
        Auto,
        /// <summary>
        /// An explicit choice overrides the Windows language.
        /// </summary>
        English,
        Italiano
    }
}

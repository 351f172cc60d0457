/*
 * Declares the enums that name the mod's options: present mode, quality preset, upscaler, depth
 * source, menu language and mip-bias mode. Members of the quality, upscaler and mip-bias enums
 * carry a Description attribute holding a display label, while the other three enums have none.
 */
using System.ComponentModel;

namespace OutwardFSR
{
    internal enum PresentMode
    {
        Presenter,
        FineFrame,
    }

    internal enum QualityPreset
    {
        /// <summary>
        /// Members keep default ordinals, so NativeAA is 0 and UltraPerformance is 5; each
        /// percentage exists only inside its label string.
        /// </summary>
        [Description("Native AA (100%)")] NativeAA,
        [Description("Ultra Quality (77%)")] UltraQuality,
        [Description("Quality (67%)")] Quality,
        [Description("Balanced (59%)")] Balanced,
        [Description("Performance (50%)")] Performance,
        [Description("Ultra Performance (33%)")] UltraPerformance,
    }

    internal enum UpscalerType
    {
        [Description("Bilinear")] Bilinear,
        [Description("FSR 3.1")] FSR3,
        [Description("FSR 4")] FSR4,
    }

    /// <summary>
    /// Sorgente della depth usata dall'upscaling.
    /// </summary>
    internal enum DepthSource
    {
        CameraDepthTexture,
        CameraTarget,
    }

    /// <summary>
    /// Lingua del menu di configurazione.
    /// </summary>
    internal enum MenuLanguage
    {
        Auto,
        English,
        Italiano,
    }

    /// <summary>
    /// Modalità del bias delle mipmap.
    /// </summary>
    internal enum MipBiasMode
    {
        [Description("Off")] Off,
        [Description("Moderate")] Moderate,
        [Description("AMD")] AMD,
    }
}

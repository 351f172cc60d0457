namespace FidelityFX.FSR3
{
    /// <summary>
    /// Callback dell'upscaler FSR3 per il bias delle mipmap.
    /// </summary>
    public interface IFsr3UpscalerCallbacks
    {
        /// <summary>
        /// The upscaler passes only the offset; which textures receive it is up to the implementer.
        /// </summary>
        void ApplyMipmapBias(float biasOffset);

        void UndoMipmapBias();
    }
}

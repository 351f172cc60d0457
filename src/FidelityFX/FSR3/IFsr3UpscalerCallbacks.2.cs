namespace FidelityFX.FSR3
{
    /// <summary>
    /// Lets the FSR 3 upscaler ask the host to apply a texture mipmap bias offset and later undo
    /// it.
    /// </summary>
    public interface IFsr3UpscalerCallbacks
    {
        void ApplyMipmapBias(float biasOffset);

        void UndoMipmapBias();
    }
}

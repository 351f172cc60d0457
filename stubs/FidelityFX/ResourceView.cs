// Stand-in for the FidelityFX FSR 3.1 library for Unity (FidelityFX.dll): the view of a texture that
// the dispatch descriptions carry.
using UnityEngine.Rendering;

namespace FidelityFX
{
    /// <summary>
    /// A render target with the sub-element and mip level to bind; default or Unassigned is no texture.
    /// </summary>
    public struct ResourceView
    {
        public static readonly ResourceView Unassigned = default(ResourceView);

        public readonly RenderTargetIdentifier RenderTarget;
        public readonly RenderTextureSubElement SubElement;
        public readonly int MipLevel;
        private readonly bool _assigned;

        public ResourceView(RenderTargetIdentifier renderTarget, RenderTextureSubElement subElement = RenderTextureSubElement.Default, int mipLevel = 0)
        {
            RenderTarget = renderTarget;
            SubElement = subElement;
            MipLevel = mipLevel;
            _assigned = true;
        }

        public bool IsValid => _assigned;
    }
}

using UnityEngine;

namespace OutwardFSR
{
    // Componente sulla telecamera presenter: ripristina il target prima del culling
    // e conta i passaggi di rendering.
    internal class LowResPresenter : MonoBehaviour
    {
        internal LowResRenderer Owner;

        /// <summary>
        /// Restores the render target before the presenter culls. Both counters only count passes,
        /// for diagnostics.
        /// </summary>
        private void OnPreCull()
        {
            if (Owner == null)
            {
                return;
            }
            Owner.PresenterPreCullCount++;
            Owner.RestoreTarget();
        }

        private void OnPostRender()
        {
            if (Owner != null)
            {
                Owner.PresenterBlitCount++;
            }
        }
    }
}

using UnityEngine;

namespace OutwardFSR
{
    /// <summary>
    /// Sits on the presenting camera. On OnPreCull it restores the owner's render
    /// target, and on OnPostRender it counts the presentation.
    /// </summary>
    internal class LowResPresenter : MonoBehaviour
    {
        internal LowResRenderer Owner;

        /// <summary>
        /// Runs before this camera culls and renders, so the owner's target is back in place for
        /// this frame.
        /// </summary>
        private void OnPreCull()
        {
            if (Owner == null) return;
            Owner.PresenterPreCullCount++;
            Owner.RestoreTarget();
        }

        private void OnPostRender()
        {
            if (Owner != null) Owner.PresenterBlitCount++;
        }
    }
}

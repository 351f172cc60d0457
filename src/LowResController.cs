using UnityEngine;

namespace OutwardFSR
{
    // Tiene traccia della camera principale corrente e gestisce il pass di upscaling.
    // La camera principale cambia tra i vari stati di gioco (menu di creazione personaggio,
    // scena di gioco, ecc.): per questo interroga Camera.main a ogni frame invece di salvare
    // un riferimento diretto.
    internal static class LowResController
    {
        private static Camera _target;
        private static LowResRenderer _renderer;
        private static float _nextStatsLog;

        public static LowResRenderer Active { get { return _renderer; } }

        public static void Tick()
        {
            Camera main = Camera.main;
            // Disabled scaling or no camera removes the renderer; Detach is harmless when nothing
            // is attached.
            if (!Plugin.ScalingEnabled.Value || main == null)
            {
                Detach();
                return;
            }

            // A new component is created when the camera changes or the renderer asks for a
            // rebuild.
            if (main != _target || _renderer == null || _renderer.NeedsRebuild())
            {
                Detach();
                _target = main;
                _renderer = main.gameObject.AddComponent<LowResRenderer>();
                // The first stats line comes 2 seconds after attaching, then every 2 seconds.
                _nextStatsLog = Time.unscaledTime + 2f;
            }

            if (Plugin.VerboseStats.Value && Time.unscaledTime >= _nextStatsLog)
            {
                _nextStatsLog = Time.unscaledTime + 2f;
                _renderer.LogStats();
            }
        }

        public static void Detach()
        {
            // Destroyed immediately so the old component is gone before a new one is added in the
            // same frame.
            if (_renderer != null) Object.DestroyImmediate(_renderer);
            _renderer = null;
            _target = null;
        }
    }
}

using System;
using UnityEngine;

namespace OutwardFSR
{
    /// <summary>
    /// Diagnostica continua dei tempi di frame, opt-in.
    ///
    /// A ogni cambio di stato (upscaling attivo o meno) attende tre secondi di
    /// assestamento, poi accumula i tempi di frame e, allo scadere della finestra, riporta
    /// nel log FPS medi, 1% low, frame peggiore e numero di scatti per lo stato corrente.
    /// Numeri utili come stime di costo, non come benchmark assoluti.
    /// </summary>
    internal static class FrameStats
    {
        private const int Capacity = 4096;
        private const float WarmupSeconds = 3f;
        private static readonly float[] Samples = new float[Capacity];
        private static readonly float[] Sorted = new float[Capacity];
        private static int _count;
        private static float _windowStart = -1f;
        private static bool _lastState;
        private static int _spikes;

        public static void Tick(bool enabled, float windowSeconds, bool upscalingActive)
        {
            // Disabling drops the window; re-enabling restarts it with the warm-up.
            if (!enabled) { _windowStart = -1f; return; }
            float now = Time.unscaledTime;
            // A state change discards samples, so ON and OFF frames never mix in one report.
            if (_windowStart < 0f || upscalingActive != _lastState)
            {
                // The window start is set in the future; ticks before it are skipped as warm-up.
                _windowStart = now + WarmupSeconds;
                _count = 0;
                _spikes = 0;
                _lastState = upscalingActive;
                return;
            }
            if (now < _windowStart) return;
            float dt = Time.unscaledDeltaTime;
            // Picco: oltre il doppio della media mobile degli ultimi 60 fotogrammi.
            if (_count > 8)
            {
                float baseline = 0f;
                // Mean of the last 60 samples at most, e.g. with 20 samples the mean of all 20; dt
                // is tested before it is added.
                for (int i = Math.Max(0, _count - 60); i < _count; i++) baseline += Samples[i];
                baseline /= Math.Min(60, _count);
                if (dt > baseline * 2f) _spikes++;
            }
            // Past 4096 samples new ones are dropped, but the window still reports.
            if (_count < Capacity) Samples[_count++] = dt;
            if (now - _windowStart >= windowSeconds && _count > 30)
            {
                Report();
                _windowStart = now;
                _count = 0;
                _spikes = 0;
            }
        }

        private static void Report()
        {
            Array.Copy(Samples, Sorted, _count);
            Array.Sort(Sorted, 0, _count);
            double sum = 0;
            for (int i = 0; i < _count; i++) sum += Sorted[i];
            double avg = sum / _count;
            // 1% of samples, at least one: with 600 samples the 6 slowest frames are averaged.
            int low = Math.Max(1, _count / 100);
            double lowSum = 0;
            for (int i = _count - low; i < _count; i++) lowSum += Sorted[i];
            double lowAvg = lowSum / low;
            float worst = Sorted[_count - 1];
            // FPS is the inverse of the average frame time, e.g. 0.0125 s gives 80 FPS.
            Plugin.Log.LogInfo($"[frame time] upscaling {(_lastState ? "ON " : "OFF")} | FPS medi {1.0 / avg:F0} | 1% low {1.0 / lowAvg:F0} FPS "
                             + $"| frame peggiore {worst * 1000f:F1} ms | scatti (>2x media) {_spikes} | campioni {_count}");
        }
    }
}

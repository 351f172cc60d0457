using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace OutwardFSR
{
    // Opzioni di mipmap bias (scritte nel CFG).
    internal enum MipBiasMode
    {
        /// <summary>
        /// Member names are written to the config file, so renaming one resets the saved choice.
        /// </summary>
        [System.ComponentModel.Description("Off")]
        Off,
        [System.ComponentModel.Description("Moderate")]
        Moderate,
        [System.ComponentModel.Description("AMD")]
        AMD
    }

    // AMD raccomanda un bias di mipmap negativo proporzionale al downscale, cosi' al livello
    // piu' dettagliato delle texture corrisponde la risoluzione richiesta:
    //   bias = log2(larghezzaRender / larghezzaDisplay) - 1   (es: Quality = -1.58, AMD)
    // Il valore "AMD" lo segue. "Moderate" e' piu' conservativo (senza il -1).
    // Le RenderTexture sono escluse.
    internal static class MipBias
    {
        /// <summary>
        /// Each texture's bias before the mod touched it. The applied bias is always original plus
        /// _bias, so repeated scans never accumulate.
        /// </summary>
        private static readonly Dictionary<Texture, float> Original = new Dictionary<Texture, float>();
        private static float _bias;
        private static bool _hooked;

        public static float CurrentBias
        {
            get { return _bias; }
        }

        // Il bias effettivo dipende dalla modalita'.
        public static float Compute(MipBiasMode mode, int renderWidth, int displayWidth)
        {
            // No bias at or above native width, which includes NativeAA.
            if (mode == MipBiasMode.Off || renderWidth >= displayWidth)
            {
                return 0f;
            }
            // Example: Quality at 67% gives log2(0.67) ≈ -0.58, or -1.58 with AMD. At 33%, the
            // values are -1.58 and -2.58, both inside the -3 clamp.
            float moderate = Mathf.Log((float)renderWidth / displayWidth, 2f);
            if (mode == MipBiasMode.AMD)
            {
                // valore di riferimento AMD: un livello in piu' di nitidezza.
                moderate -= 1f;
            }
            // limitiamo il bias: troppo negativo genera sfarfallio.
            return Mathf.Clamp(moderate, -3f, 0f);
        }

        public static void Apply(float bias)
        {
            // Skips only when the bias is unchanged and textures are already recorded. An empty
            // map forces a scan.
            if (Mathf.Approximately(bias, _bias) && Original.Count > 0)
            {
                return;
            }
            _bias = bias;
            if (!_hooked)
            {
                // le scene caricano texture nuove: dopo un caricamento le rimarchiamo.
                SceneManager.sceneLoaded += OnSceneLoaded;
                _hooked = true;
            }
            Scan();
        }

        public static void Remove()
        {
            // Restores originals, skipping destroyed textures, then resets the bias and unhooks
            // scene loads.
            int restored = 0;
            foreach (KeyValuePair<Texture, float> kv in Original)
            {
                if (kv.Key == null)
                {
                    continue;
                }
                kv.Key.mipMapBias = kv.Value;
                restored++;
            }
            Original.Clear();
            _bias = 0f;
            if (_hooked)
            {
                SceneManager.sceneLoaded -= OnSceneLoaded;
                _hooked = false;
            }
            if (restored > 0)
            {
                Plugin.Log.LogInfo("Mipmap bias rimosso da " + restored + " texture.");
            }
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            Scan();
        }

        private static void Scan()
        {
            // se il bias e' ~0, ripristiniamo e ci fermiamo.
            if (Mathf.Approximately(_bias, 0f))
            {
                foreach (KeyValuePair<Texture, float> kv in Original)
                {
                    if (kv.Key != null)
                    {
                        kv.Key.mipMapBias = kv.Value;
                    }
                }
                Original.Clear();
                return;
            }

            int applied = 0;
            // FindObjectsOfTypeAll trova anche le texture non attive in scena.
            Texture[] all = Resources.FindObjectsOfTypeAll<Texture>();
            for (int i = 0; i < all.Length; i++)
            {
                Texture t = all[i];
                if (t == null)
                {
                    continue;
                }
                // le RenderTexture vanno escluse.
                if (t is RenderTexture)
                {
                    continue;
                }
                // Only 2D textures and texture arrays. Other texture types keep their bias.
                if (!(t is Texture2D) && !(t is Texture2DArray))
                {
                    continue;
                }
                // senza mipmap il bias non ha effetto.
                if (t.mipmapCount <= 1)
                {
                    continue;
                }

                float baseBias;
                if (!Original.TryGetValue(t, out baseBias))
                {
                    baseBias = t.mipMapBias;
                    Original[t] = baseBias;
                }
                t.mipMapBias = baseBias + _bias;
                applied++;
            }

            // le texture distrutte dalla scena restano come chiavi: le togliamo.
            var dead = new List<Texture>();
            foreach (KeyValuePair<Texture, float> kv in Original)
            {
                // Destroyed Unity objects compare equal to null while still held as keys.
                if (kv.Key == null)
                {
                    dead.Add(kv.Key);
                }
            }
            foreach (Texture d in dead)
            {
                Original.Remove(d);
            }
            Plugin.Log.LogInfo("Mipmap bias " + _bias.ToString("F2") + " applicato a " + applied + " texture.");
        }
    }
}

using System.Collections.Generic;
using UnityEngine;

namespace OutwardFSR
{
    /// <summary>
    /// Counters the blur that the low internal resolution adds to textures through
    /// mipmaps: the GPU picks mips as if the display were that resolution. A
    /// negative mip bias keeps the larger mip for longer. It covers Texture2D and
    /// Texture2DArray textures that have more than one mip.
    /// </summary>
    internal static class MipBias
    {
        private static readonly Dictionary<Texture, float> Original =
            new Dictionary<Texture, float>();

        private static float _bias;
        private static bool _hooked;

        /// <summary>The bias currently applied to the textures (0 = off).</summary>
        public static float CurrentBias { get { return _bias; } }

        /// <summary>
        /// log2 of the render to display width ratio; the AMD mode goes one step
        /// further. Clamped to [-3, 0].
        /// </summary>
        public static float Compute(MipBiasMode mode, int renderWidth, int displayWidth)
        {
            // At or above display width no bias is needed, and this also keeps a ratio of 1 or
            // more from giving a positive log.
            if (mode == MipBiasMode.Off || renderWidth >= displayWidth) return 0f;

            // Example: 1280 over 1920 gives log2(0.667) ≈ -0.58, and the AMD mode makes it -1.58;
            // 960 over 1920 gives -1, and AMD gives -2.
            float bias = Mathf.Log((float)renderWidth / displayWidth, 2f);
            if (mode == MipBiasMode.AMD) bias -= 1f;
            return Mathf.Clamp(bias, -3f, 0f);
        }

        /// <summary>
        /// Applies the bias to the textures alive now, and rescans on every scene
        /// load. A bias of 0 restores the original values.
        /// </summary>
        public static void Apply(float bias)
        {
            // A repeat of the same bias does nothing once textures are recorded; with none
            // recorded it rescans, since textures may have loaded since.
            if (Mathf.Approximately(bias, _bias) && Original.Count > 0) return;
            _bias = bias;

            // Hooked only once, so textures from later scenes get the bias when they load.
            if (!_hooked)
            {
                UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
                _hooked = true;
            }
            Scan();
        }

        /// <summary>Restore, stop scanning and let go of the references (game quit).</summary>
        public static void Remove()
        {
            int restored = 0;
            foreach (KeyValuePair<Texture, float> entry in Original)
            {
                if (entry.Key == null) continue;
                entry.Key.mipMapBias = entry.Value;
                restored++;
            }
            Original.Clear();
            _bias = 0f;

            if (_hooked)
            {
                UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
                _hooked = false;
            }
            if (restored > 0)
                Plugin.Log.LogInfo($"Mipmap bias rimosso da {restored} texture.");
        }

        private static void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            Scan();
        }

        private static void Scan()
        {
            // A zero bias puts every recorded texture back and forgets it, so a later nonzero bias
            // records fresh originals.
            if (Mathf.Approximately(_bias, 0f))
            {
                foreach (KeyValuePair<Texture, float> entry in Original)
                    if (entry.Key != null) entry.Key.mipMapBias = entry.Value;
                Original.Clear();
                return;
            }

            int biased = 0;
            Texture[] all = Resources.FindObjectsOfTypeAll<Texture>();
            foreach (Texture tex in all)
            {
                if (tex == null || tex is RenderTexture) continue;
                if (!(tex is Texture2D) && !(tex is Texture2DArray)) continue;
                if (tex.mipmapCount <= 1) continue;

                // The original is recorded only the first time, so a rescan sets base + bias
                // instead of stacking. Example: base 0, bias -1, then bias -0.5 gives -0.5, not
                // -1.5.
                if (!Original.TryGetValue(tex, out float baseBias))
                {
                    baseBias = tex.mipMapBias;
                    Original[tex] = baseBias;
                }
                tex.mipMapBias = baseBias + _bias;
                biased++;
            }

            // Destroyed textures compare equal to null but stay as keys; dropping them stops the
            // dictionary growing across scenes.
            var dead = new List<Texture>();
            foreach (KeyValuePair<Texture, float> entry in Original)
                if (entry.Key == null) dead.Add(entry.Key);
            foreach (Texture tex in dead) Original.Remove(tex);

            Plugin.Log.LogInfo($"Mipmap bias {_bias:F2} applicato a {biased} texture.");
        }
    }
}

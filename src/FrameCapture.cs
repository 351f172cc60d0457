/*
 * Records a burst of screen frames, plus depth and jitter from the active upscaler, into a
 * timestamped folder. Begin attaches one shared component to the host and starts the Run coroutine
 * unless a run is already busy. Run grabs the screen at each frame's end, copies it into a render
 * texture and reads it back asynchronously, while it queues depth readbacks for the first 16
 * frames. It then waits for the readbacks, writes metadata and raw files on a background thread,
 * and polls that thread before it clears _busy and reports success or failure through _error.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx;

namespace OutwardFSR
{
    /// <summary>
    /// Registrazione diagnostica: cattura una sequenza di fotogrammi dello schermo e, per i
    /// primi 16, la profondità a piena e a bassa risoluzione e il jitter di sottopixel
    /// applicato dall'upscaler, in un formato grezzo ricostruibile offline, insieme a
    /// informazioni sullo stato del mod e sui tempi di frame.
    /// </summary>
    internal sealed class FrameCapture : MonoBehaviour
    {
        private static FrameCapture _instance;

        // 30 fotogrammi a 4K ≈ 1 GB grezzi.
        public const int FrameCount = 30;

        public static void Begin(MonoBehaviour host)
        {
            // The first call adds the component to the host's GameObject, and later calls reuse
            // that instance even if they pass a different host.
            if (_instance == null)
                _instance = host.gameObject.AddComponent<FrameCapture>();
            // StartCoroutine runs Run synchronously up to its first yield, so _busy is already
            // true by the time Begin returns, and a second call is refused until the save ends.
            if (_instance._busy)
            {
                Plugin.Log.LogWarning("Registrazione fotogrammi gia' in corso.");
                Plugin.ShowNotice(Plugin.It ? "registrazione ancora in salvataggio, attendi" : "capture still saving, please wait", 3f);
                return;
            }
            _instance.StartCoroutine(_instance.Run());
        }

        private bool _busy;

        private IEnumerator Run()
        {
            _busy = true;

            int w = Screen.width, h = Screen.height;
            string status = Plugin.CurrentStatus();
            // Each invalid file-name character splits the status, and the pieces are joined with
            // "_", so "a/b" becomes "a_b". The tag is then cut to 60 characters.
            string tag = string.Join("_", status.Split(Path.GetInvalidFileNameChars()));
            if (tag.Length > 60) tag = tag.Substring(0, 60);
            // Cartella sotto il root di BepInEx, dentro la cartella del gioco.
            string dir = Path.Combine(Paths.BepInExRootPath, "OutwardFSR_captures", DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + tag.Replace(' ', '_').Replace(':', '_'));
            Directory.CreateDirectory(dir);

            // RenderTexture di passo: ogni screenshot viene copiato qui e poi riletto in modo asincrono.
            RenderTexture capRt = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32);
            capRt.name = "OutwardFSR_Capture";
            capRt.Create();

            // A slot left null, from a failed or late readback, is skipped when saving.
            byte[][] frames = new byte[FrameCount][];
            int received = 0, failed = 0;

            // Profondità dei primi 16 fotogrammi, a piena e a bassa risoluzione.
            byte[][] depthFull = new byte[16][], depthLow = new byte[16][];
            var jitterLog = new List<string>();
            // dfw, dfh, dlw and dlh are overwritten on every depth request, so the metadata
            // records the last size seen.
            int depthPending = 0, dfw = 0, dfh = 0, dlw = 0, dlh = 0;

            var frameWait = new WaitForEndOfFrame();
            var frameTimes = new List<float>(FrameCount);

            Plugin.Log.LogInfo($"Registrazione di {FrameCount} fotogrammi ({w}x{h}) in corso: {status}");
            // Nasconde l'avviso a schermo durante le catture, altrimenti finirebbe nei fotogrammi.
            Plugin.HideNotice = true;

            for (int i = 0; i < FrameCount; i++)
            {
                // CaptureScreenshotIntoRenderTexture has to run at the end of the frame, after
                // rendering has finished.
                yield return frameWait;

                // Unscaled time in milliseconds, so game slow-motion or pause does not distort the
                // frame times.
                frameTimes.Add(Time.unscaledDeltaTime * 1000f);

                // Istantanea dello schermo -> copia di passo, poi rilettura asincrona.
                ScreenCapture.CaptureScreenshotIntoRenderTexture(capRt);

                // A C# for-loop variable is shared by all closures, so each callback captures its
                // own copy of the index.
                int index = i;
                AsyncGPUReadback.Request(capRt, 0, TextureFormat.RGBA32, req =>
                {
                    // received also counts errors, so the wait loop below can end once every
                    // request has answered.
                    if (req.hasError) failed++;
                    else frames[index] = req.GetData<byte>(0).ToArray();
                    received++;
                });

                // Jitter e profondità (piena e bassa) dell'upscaler attivo.
                LowResRenderer lr = LowResController.Active;
                // Jitter is logged only for frames where an upscaler is active, so the list can
                // hold fewer than 16 entries.
                if (lr != null && index < 16)
                {
                    Vector2 j = lr.DebugJitter;
                    // Invariant culture keeps "." as the decimal mark; each entry is "x;y", and
                    // the entries are later joined with commas.
                    jitterLog.Add(j.x.ToString("F4", CultureInfo.InvariantCulture) + ";" + j.y.ToString("F4", CultureInfo.InvariantCulture));
                    RenderTexture sd = lr.DebugSceneDepth, ld = lr.DebugLowDepth;
                    if (sd != null)
                    {
                        dfw = sd.width; dfh = sd.height;
                        // The counter goes up before the request and down in its callback, so the
                        // wait loop sees every depth readback still in flight.
                        depthPending++;
                        AsyncGPUReadback.Request(sd, 0, TextureFormat.RFloat, req =>
                        {
                            // RFloat gives four bytes per pixel of the depth texture.
                            if (!req.hasError) depthFull[index] = req.GetData<byte>(0).ToArray();
                            depthPending--;
                        });
                    }
                    if (ld != null)
                    {
                        dlw = ld.width; dlh = ld.height;
                        depthPending++;
                        AsyncGPUReadback.Request(ld, 0, TextureFormat.RFloat, req =>
                        {
                            if (!req.hasError) depthLow[index] = req.GetData<byte>(0).ToArray();
                            depthPending--;
                        });
                    }
                }
            }

            // Attende le letture in volo (al massimo 10 secondi), poi rilascia il buffer.
            float deadline = Time.realtimeSinceStartup + 10f;
            // The loop yields one frame at a time until every screen readback has answered and no
            // depth readback is pending, or until 10 seconds have passed.
            while ((received < FrameCount || depthPending > 0) && Time.realtimeSinceStartup < deadline)
                yield return null;

            capRt.Release();
            Destroy(capRt);

            // The notice is restored only after all captures are taken, and the 60-second saving
            // notice is replaced by the final one once the thread ends.
            Plugin.HideNotice = false;
            Plugin.ShowNotice(Plugin.It ? "salvataggio registrazione in corso..." : "saving capture...", 60f);

            // Metadati di ricostruzione
            string info =
                $"width={w}\nheight={h}\nformat=RGBA8\nframes={FrameCount}\nfailed={failed}\n" +
                $"status={status}\nversion={Plugin.Version}\n" +
                $"upscaler={Plugin.Upscaler.Value}\nquality={Plugin.FsrQuality.Value}\n" +
                $"fullres_post={Plugin.FullResPostFx.Value}\nstable_bloom={Plugin.BloomStab.Value}\nbloom_particles={Plugin.BloomParticles.Value}\nmip_bias={Plugin.MipBiasSetting.Value}\n" +
                $"reactive={Plugin.FsrReactive.Value}\nfsr4_depth={Plugin.Fsr4UseDepth.Value}\nstable_sky_edges={Plugin.AtmosphereStab.Value}\nsharpen={Plugin.FsrSharpen.Value}\nsharpness={Plugin.FsrSharpness.Value}\n" +
                $"depth_full={dfw}x{dfh}\ndepth_low={dlw}x{dlh}\njitter={string.Join(",", jitterLog.ToArray())}\n" +
                "frame_ms=" + string.Join(",", frameTimes.ConvertAll(t => t.ToString("F2", CultureInfo.InvariantCulture)).ToArray()) + "\n";

            // Il salvataggio su disco (centinaia di MB) avviene su un thread separato per
            // non bloccare il gioco.
            Thread saver = new Thread(() =>
            {
                // Any exception during writing is logged and sets _error instead of escaping the
                // thread.
                try
                {
                    File.WriteAllText(Path.Combine(dir, "info.txt"), info);
                    for (int i = 0; i < frames.Length; i++)
                    {
                        if (frames[i] != null)
                        {
                            File.WriteAllBytes(Path.Combine(dir, $"frame_{i:D3}.raw"), frames[i]);
                            // Each slot is cleared once written, so the large buffers can be freed
                            // while the save is still running.
                            frames[i] = null;
                        }
                    }
                    // Depth files carry the index of their frame, and indices without data are
                    // skipped.
                    for (int a = 0; a < 16; a++)
                    {
                        if (depthFull[a] != null) File.WriteAllBytes(Path.Combine(dir, $"depthfull_{a:D3}.raw"), depthFull[a]);
                        if (depthLow[a] != null) File.WriteAllBytes(Path.Combine(dir, $"depthlow_{a:D3}.raw"), depthLow[a]);
                        depthFull[a] = depthLow[a] = null;
                    }
                    Plugin.Log.LogInfo("Registrazione salvata: " + dir);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"Salvataggio della registrazione fallito: {e}");
                    _error = true;
                }
            });
            // A background thread does not keep the process alive if the game exits during the
            // save.
            saver.IsBackground = true;
            saver.Name = "OutwardFSR capture";
            saver.Start();
            while (saver.IsAlive) yield return null;
            // _busy is cleared only after the saver thread has ended, and Begin checks this flag.
            _busy = false;
            Plugin.ShowNotice(_error
                ? (Plugin.It ? "registrazione: errore, vedi log" : "capture: error, see log")
                : (Plugin.It ? "registrazione salvata" : "capture saved"), 4f);
            // Reset so the next run starts without a stale error.
            _error = false;
        }

        /// <summary>
        /// volatile because the saver thread writes this flag and the coroutine reads it on the
        /// main thread.
        /// </summary>
        private volatile bool _error;
    }
}

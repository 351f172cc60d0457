/*
 * Builds one multi-line text report of the current rendering setup and writes it to the plugin log
 * in a single call. Dump first gathers device, screen and quality information. It then walks the
 * enabled cameras in depth order and lists each camera's settings, extra components,
 * PostProcessLayer effect values and command buffers per camera event. After that it covers the
 * scene's post-processing volumes, the root canvases and every scene camera, including disabled
 * ones. DescribeTarget and GetPath are formatting helpers shared by these sections, and no state
 * is kept between calls.
 */
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

namespace OutwardFSR
{
    /// <summary>
    /// Strumento di analisi: riporta nel log tutto il setup delle telecamere — path di
    /// rendering, HDR, MSAA, target, componenti ed effetti di Post Processing su ciascuna
    /// camera, command buffer già registrati, volumi di Post Processing della scena,
    /// modalità dei Canvas radice e l'elenco di tutte le telecamere, anche disattivate.
    /// </summary>
    internal static class CameraDiagnostics
    {
        public static void Dump()
        {
            // Everything goes into one StringBuilder, so the report reaches the log as one entry
            // rather than as lines that other messages could interleave.
            var sb = new StringBuilder();
            // The leading blank line keeps the header off the line that carries the log entry's
            // prefix.
            sb.AppendLine();
            sb.AppendLine("===== OutwardFSR: report telecamere =====");
            sb.AppendLine($"GPU: {SystemInfo.graphicsDeviceName} | API: {SystemInfo.graphicsDeviceType} | {SystemInfo.graphicsDeviceVersion}");
            // Support for ARGBHalf render textures is the probe used for HDR render targets.
            sb.AppendLine($"Compute shader: {SystemInfo.supportsComputeShaders} | Motion vectors: {SystemInfo.supportsMotionVectors} | Formati RT HDR: {SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBHalf)}");
            // The quality name is found by indexing QualitySettings.names with the current quality
            // level.
            sb.AppendLine($"Schermo: {Screen.width}x{Screen.height} modo={Screen.fullScreenMode} | Qualita: {QualitySettings.names[QualitySettings.GetQualityLevel()]} MSAA={QualitySettings.antiAliasing} vSync={QualitySettings.vSyncCount}");

            // Camera.allCameras returns only enabled cameras, and sorting by depth lists them in
            // the order Unity renders them.
            var cams = Camera.allCameras.OrderBy(c => c.depth).ToArray();
            sb.AppendLine($"Telecamere attive: {cams.Length} | Camera.main = {(Camera.main != null ? Camera.main.name : "nessuna")}");

            foreach (Camera cam in cams)
            {
                sb.AppendLine($"--- '{cam.name}'  [{GetPath(cam.transform)}]");
                // The culling mask is printed as eight hex digits, so a camera that sees every
                // layer shows 0xFFFFFFFF.
                sb.AppendLine($"    depth={cam.depth} tag={cam.tag} clear={cam.clearFlags} cullingMask=0x{cam.cullingMask:X8}");
                // actualRenderingPath is the path in use after any fallback, so it can differ from
                // the requested renderingPath.
                sb.AppendLine($"    renderingPath={cam.renderingPath} (effettivo {cam.actualRenderingPath}) HDR={cam.allowHDR} MSAA={cam.allowMSAA} dynRes={cam.allowDynamicResolution}");
                sb.AppendLine($"    rect={cam.rect} pixelRect={cam.pixelRect} target={DescribeTarget(cam.targetTexture)}");
                sb.AppendLine($"    depthTextureMode={cam.depthTextureMode} fov={cam.fieldOfView:F1} near={cam.nearClipPlane} far={cam.farClipPlane}");

                // Componenti della telecamera (esclusi Transform e Camera).
                foreach (Component comp in cam.GetComponents<Component>())
                {
                    // Null entries are skipped before any type test, and Transform and Camera are
                    // left out because every camera has them.
                    if (comp == null || comp is Transform || comp is Camera) continue;
                    var beh = comp as Behaviour;
                    // Only Behaviour-derived components have an enabled flag, so other components
                    // are never marked as disabled.
                    sb.AppendLine($"    componente: {comp.GetType().FullName}" + (beh != null && !beh.enabled ? " (disattivato)" : ""));
                }

                var ppl = cam.GetComponent<PostProcessLayer>();
                if (ppl != null)
                {
                    sb.AppendLine($"    PostProcessLayer: AA={ppl.antialiasingMode} volumeLayer=0x{ppl.volumeLayer.value:X8} trigger={(ppl.volumeTrigger ? ppl.volumeTrigger.name : "null")} stopNaN={ppl.stopNaNPropagation}");
                    // An exception while reading effect settings is written into the report
                    // instead of ending the whole dump.
                    try
                    {
                        var bloom = ppl.GetSettings<Bloom>();
                        // Each effect line is written only when the layer returns settings for
                        // that effect type.
                        if (bloom != null)
                        {
                            sb.AppendLine($"      Bloom: attivo={bloom.enabled.value} intensita={bloom.intensity.value:F2} soglia={bloom.threshold.value:F2} " +
                                          $"softKnee={bloom.softKnee.value:F2} diffusione={bloom.diffusion.value:F2} fast={bloom.fastMode.value}");
                        }
                        var ae = ppl.GetSettings<AutoExposure>();
                        if (ae != null)
                        {
                            sb.AppendLine($"      AutoExposure: attivo={ae.enabled.value} min={ae.minLuminance.value:F2} max={ae.maxLuminance.value:F2} " +
                                          $"key={ae.keyValue.value:F2} tipo={ae.eyeAdaptation.value}");
                        }
                        var cg = ppl.GetSettings<ColorGrading>();
                        if (cg != null)
                        {
                            sb.AppendLine($"      ColorGrading: attivo={cg.enabled.value} modo={cg.gradingMode.value} tonemapper={cg.tonemapper.value} " +
                                          $"postExposure={cg.postExposure.value:F2} saturazione={cg.saturation.value:F1} contrasto={cg.contrast.value:F1} temperatura={cg.temperature.value:F1}");
                        }
                    }
                    catch (System.Exception e)
                    {
                        sb.AppendLine($"      (impossibile leggere gli effetti: {e.Message})");
                    }
                }

                // Command buffer registrati su ciascun evento della telecamera.
                foreach (CameraEvent ev in System.Enum.GetValues(typeof(CameraEvent)))
                {
                    // Every CameraEvent value is queried, so the buffers appear grouped by the
                    // event they are attached to.
                    foreach (CommandBuffer cb in cam.GetCommandBuffers(ev))
                    {
                        sb.AppendLine($"    CommandBuffer @{ev}: '{cb.name}' ({cb.sizeInBytes} byte)");
                    }
                }
            }

            // Volumi di Post Processing della scena (chi li pilota e con quale priorità).
            var volumes = Object.FindObjectsOfType<PostProcessVolume>();
            sb.AppendLine($"PostProcessVolume nella scena: {volumes.Length}");
            foreach (PostProcessVolume vol in volumes)
            {
                // The effect names are appended to this same line, and the AppendLine below ends
                // it.
                sb.Append($"    '{vol.name}' globale={vol.isGlobal} peso={vol.weight:F2} priorita={vol.priority} layer={LayerMask.LayerToName(vol.gameObject.layer)} effetti:");
                // An instantiated profile holds the runtime values when it exists; otherwise the
                // shared asset is read, which avoids touching vol.profile and creating a profile
                // copy just for the report.
                PostProcessProfile prof = vol.HasInstantiatedProfile() ? vol.profile : vol.sharedProfile;
                if (prof != null)
                {
                    foreach (PostProcessEffectSettings s in prof.settings)
                    {
                        // An effect is listed only when it is active in the profile and its
                        // enabled parameter is also true.
                        if (s != null && s.active && s.enabled.value)
                            sb.Append(' ').Append(s.GetType().Name);
                    }
                }
                // Ends the volume's line even when the profile is null and no effect names were
                // added.
                sb.AppendLine();
            }

            // Canvas radice: modalità di rendering, telecamera associata e ordinamento.
            Canvas[] canvases = Object.FindObjectsOfType<Canvas>().Where(c => c.isRootCanvas).ToArray();
            sb.AppendLine($"Interfacce (Canvas radice) attive: {canvases.Length}");
            foreach (Canvas cv in canvases)
            {
                // A canvas with no world camera prints "-" in place of a camera name.
                sb.AppendLine($"    '{GetPath(cv.transform)}' modo={cv.renderMode} camera={(cv.worldCamera ? cv.worldCamera.name : "-")} " +
                              $"layer={LayerMask.LayerToName(cv.gameObject.layer)} sortingOrder={cv.sortingOrder} planeDistance={cv.planeDistance}");
            }

            sb.AppendLine("Tutte le telecamere (anche disattivate):");
            // Resources.FindObjectsOfTypeAll also returns inactive objects and assets such as
            // prefabs, and the valid-scene test keeps only cameras that belong to a loaded scene.
            foreach (Camera cam in Resources.FindObjectsOfTypeAll<Camera>().Where(c => c.gameObject.scene.IsValid()))
            {
                sb.AppendLine($"    '{GetPath(cam.transform)}' attiva={cam.isActiveAndEnabled} depth={cam.depth} cullingMask=0x{cam.cullingMask:X8} target={DescribeTarget(cam.targetTexture)}");
            }
            sb.AppendLine("===== fine report =====");
            Plugin.Log.LogInfo(sb.ToString());
        }

        private static string DescribeTarget(RenderTexture rt)
        {
            // A null target texture means the camera renders straight to the screen, reported as
            // "schermo".
            if (rt == null) return "schermo";
            return $"'{rt.name}' {rt.width}x{rt.height} {rt.format} depth={rt.depth}";
        }

        private static string GetPath(Transform t)
        {
            string path = t.name;
            // Climbs to the root and prefixes each parent's name, so a camera "Cam" under "Player"
            // under "Root" gives "Root/Player/Cam".
            while (t.parent != null) { t = t.parent; path = t.name + "/" + path; }
            return path;
        }
    }
}

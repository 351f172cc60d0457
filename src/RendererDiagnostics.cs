/*
 * Writes a text report of visible renderers near Camera.main to OutwardFSR_effects.txt in the
 * BepInEx root, falling back to the log if the write fails. Dump filters and sorts the renderers
 * by distance, then describes each one with its hierarchy path, layer, components and, for each
 * shared material, its shader, queue, blend factors, depth write and keywords.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace OutwardFSR
{
    // Scrive BepInEx/OutwardFSR_effects.txt con i renderer attorno alla telecamera:
    // path, shader effettivo, queue, blend, tag, componenti sul GameObject.
    internal static class RendererDiagnostics
    {
        /// <summary>
        /// Distance is measured from the camera to the centre of the renderer's bounds, not to its
        /// nearest surface, so large objects can be cut even when partly close.
        /// </summary>
        private const float MaxDistance = 15f;
        /// <summary>
        /// Applied after sorting, so only the nearest 400 renderers remain.
        /// </summary>
        private const int MaxEntries = 400;

        public static void Dump()
        {
            var cam = Camera.main;
            if (cam == null)
            {
                Plugin.Log.LogWarning("Report effetti: nessuna Camera.main.");
                return;
            }

            var camPos = cam.transform.position;
            // Static objects and statically batched renderers are skipped, and isVisible only
            // means visible to some camera. Each distance is computed once and carried through the
            // filter and sort.
            var hits = UnityEngine.Object.FindObjectsOfType<Renderer>()
                .Where(r => r != null && r.enabled && r.isVisible &&
                            !r.isPartOfStaticBatch && !r.gameObject.isStatic)
                .Select(r => new { r, d = Vector3.Distance(camPos, r.bounds.center) })
                .Where(x => x.d <= MaxDistance)
                .OrderBy(x => x.d)
                .Take(MaxEntries)
                .ToArray();

            var sb = new StringBuilder();
            sb.AppendLine("===== OutwardFSR: report effetti vicini =====");
            sb.AppendLine($"Ora: {DateTime.Now:yyyy-MM-dd HH:mm:ss} | frame {Time.frameCount} | camera '{cam.name}' depthTextureMode={cam.depthTextureMode}");
            sb.AppendLine($"Renderer visibili non statici entro {MaxDistance} m: {hits.Length}");
            sb.AppendLine();

            foreach (var x in hits)
            {
                var r = x.r;
                sb.AppendLine($"[{x.d:F1} m] {r.GetType().Name}  '{r.name}'  layer={LayerMask.LayerToName(r.gameObject.layer)}({r.gameObject.layer})");
                sb.AppendLine($"    path: {GetPath(r.transform)}");
                sb.AppendLine($"    motionVectors={r.motionVectorGenerationMode} shadowCast={r.shadowCastingMode} bounds={r.bounds.size}");
                sb.AppendLine($"    componenti: {string.Join(", ", r.GetComponents<Component>().Where(c => c != null && !(c is Transform)).Select(c => c.GetType().Name))}");
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    var m = mats[i];
                    if (m == null) { sb.AppendLine($"    mat[{i}]: null"); continue; }
                    string blend = "", zw = "";
                    // Both blend properties must exist; their float values are cast to BlendMode
                    // for readable names, otherwise the blend text stays empty.
                    if (m.HasProperty("_SrcBlend") && m.HasProperty("_DstBlend"))
                        blend = $" blend={(UnityEngine.Rendering.BlendMode)(int)m.GetFloat("_SrcBlend")}/{(UnityEngine.Rendering.BlendMode)(int)m.GetFloat("_DstBlend")}";
                    if (m.HasProperty("_ZWrite")) zw = $" zwrite={m.GetFloat("_ZWrite")}";
                    // GetTag does not search fallback shaders and yields "-" when the RenderType
                    // tag is absent.
                    sb.AppendLine($"    mat[{i}]: '{m.name}' shader='{(m.shader ? m.shader.name : "null")}' queue={m.renderQueue} tag={m.GetTag("RenderType", false, "-")}{blend}{zw}");
                    if (m.shaderKeywords.Length > 0)
                        sb.AppendLine("        keywords: " + string.Join(" ", m.shaderKeywords));
                }
            }

            var outPath = Path.Combine(BepInEx.Paths.BepInExRootPath, "OutwardFSR_effects.txt");
            try
            {
                File.WriteAllText(outPath, sb.ToString());
                Plugin.Log.LogInfo($"Report effetti salvato: {hits.Length} renderer in OutwardFSR_effects.txt");
            }
            catch (Exception ex)
            {
                // The same report text goes into the log so it is not lost.
                Plugin.Log.LogWarning("Report effetti: impossibile salvare il file (" + ex.Message + "), lo scrivo nel log.");
                Plugin.Log.LogInfo(sb.ToString());
            }
        }

        private static string GetPath(Transform t)
        {
            var parts = new System.Collections.Generic.List<string>();
            // Collects at most 12 names, the renderer's own included, so a 15-level-deep object
            // loses its 3 top-most ancestors.
            for (int n = 0; t != null && n < 12; n++, t = t.parent) parts.Add(t.name);
            // Names were gathered leaf first, so reversing gives root-to-leaf order for the join.
            parts.Reverse();
            return string.Join("/", parts);
        }
    }
}

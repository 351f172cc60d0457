/*
 * Builds a command buffer each frame on the active low-resolution camera that draws particles,
 * weapon trails and opaque emissive meshes belonging to tracked characters into a
 * quarter-resolution half-float target with an additive, depth-ignoring material, then blits it
 * through three smaller targets, the last of which is exposed as Texture. Characters come from a
 * Harmony postfix on Character.Awake installed by Install, with a throttled FindObjectsOfType
 * fallback. Refresh gathers characters within 8 m every frame and those between 8 m and 40 m only
 * every 0.15 s. Baked particle meshes are cached per renderer and slot and pruned on each full
 * refresh. Tick writes the mask to a PNG after RequestSave, and Detach removes the buffer, which
 * OnPreRender also calls when the camera stops qualifying or an exception occurs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace OutwardFSR
{
    /// <summary>
    /// Renders the transparent particles, weapon trails and emissive meshes near
    /// the characters into their own quarter-resolution target, cleared to black,
    /// and blurs it with three halving downsamples: the result is a mask for the
    /// bloom pass. The buffer runs at CameraEvent.AfterForwardAlpha on the
    /// low-resolution camera.
    /// </summary>
    internal static class ParticleMask
    {
        /// <summary>
        /// Keeps the renderer next to its cached mesh so Prune can see, through Unity's null check
        /// on Owner, when the renderer has been destroyed.
        /// </summary>
        private sealed class BakedMesh
        {
            public ParticleSystemRenderer Owner;
            public Mesh Mesh;                   // baked next to its renderer, reused every frame
        }

        // Particle renderers drawn this frame
        private static readonly List<ParticleSystemRenderer> _particles = new List<ParticleSystemRenderer>();

        // Renderers whose bounds centre is further than this from the camera are skipped
        private const float MaxDistance = 40f;

        // Far characters are re-collected each refresh, not every frame
        private const float RefreshSeconds = 0.15f;
        /// <summary>
        /// Unscaled time at which the next full refresh is due; unscaled time keeps the schedule
        /// running when Time.timeScale is 0.
        /// </summary>
        private static float _nextRefresh;

        // Characters are tracked through a Character.Awake postfix, with a full
        // search as the fallback when the hook has caught none
        private static readonly Type TrailType = AccessTools.TypeByName("WeaponTrail");
        /// <summary>
        /// These three lists are rebuilt by Refresh every frame and are the ones Build actually
        /// draws from.
        /// </summary>
        private static readonly List<MeshFilter> _trails = new List<MeshFilter>();
        private static readonly List<Renderer> _emissive = new List<Renderer>();
        /// <summary>
        /// Null when the type cannot be found; then no patch is installed, the fallback search is
        /// skipped, and the mask stays black.
        /// </summary>
        private static readonly Type CharacterType = AccessTools.TypeByName("Character");
        /// <summary>
        /// A set, so repeated Awake calls or fallback scans never add a character twice; destroyed
        /// entries linger until the next full refresh removes them.
        /// </summary>
        private static readonly HashSet<Component> Characters = new HashSet<Component>();

        // Characters within this distance are collected every frame, the others
        // (up to 40 m) at the refresh rate
        private const float NearDistance = 8f;
        /// <summary>
        /// Far results are cached here between full refreshes and copied into the per-frame lists
        /// every frame.
        /// </summary>
        private static readonly List<ParticleSystemRenderer> FarParts = new List<ParticleSystemRenderer>();
        /// <summary>
        /// Scratch lists reused for GetComponentsInChildren and GetSharedMaterials so each call
        /// does not allocate a new list.
        /// </summary>
        private static readonly List<ParticleSystemRenderer> TmpParts = new List<ParticleSystemRenderer>();
        private static readonly List<MeshFilter> FarTrails = new List<MeshFilter>();
        private static readonly List<Renderer> FarEmissive = new List<Renderer>();
        private static readonly List<Renderer> TmpRenderers = new List<Renderer>();

        private static readonly List<Material> TmpMats = new List<Material>();
        /// <summary>
        /// Unscaled time before which the fallback search is not repeated, so it runs at most once
        /// every 10 seconds.
        /// </summary>
        private static float _nextCharacterScan;

        /// <summary>
        /// Keyed by renderer instance ID times two plus slot, so one renderer's particle mesh and
        /// trail mesh never share an entry.
        /// </summary>
        private static readonly Dictionary<int, BakedMesh> Meshes =
            new Dictionary<int, BakedMesh>();

        /// <summary>
        /// Null while detached; Build records into it every frame.
        /// </summary>
        private static CommandBuffer _cb;
        private static Camera _attached;
        private static RenderTexture _rt;
        private static readonly RenderTexture[] _down = new RenderTexture[3];
        private static Material _mat;
        /// <summary>
        /// Remembers a failed shader lookup so Shader.Find is not retried every frame.
        /// </summary>
        private static bool _matMissing;

        /// <summary>
        /// Blurred mask for the bloom pass, the smallest of the three downsamples
        /// of the quarter-resolution mask; null while no camera is attached.
        /// </summary>
        public static RenderTexture Texture
        {
            // Three halvings of a quarter-size mask give about a thirty-second of the camera size:
            // a 1920x1080 camera gives 480x270, then 240x135, 120x67 and finally 60x33.
            get { return _cb != null && _attached != null ? _down[2] : null; }
        }

        /// <summary>
        /// Must run once before anything is drawn: it hooks character creation and subscribes
        /// OnPreRender.
        /// </summary>
        public static void Install(Harmony harmony)
        {
            try
            {
                MethodInfo awake = CharacterType != null
                    ? AccessTools.Method(CharacterType, "Awake")
                    : null;
                if (awake != null)
                {
                    harmony.Patch(awake, postfix: new HarmonyMethod(typeof(ParticleMask),
                        nameof(CharacterAwakePostfix)));
                }
                else Plugin.Log.LogWarning("Maschera particelle: Character.Awake non trovato, uso una ricerca lenta dei personaggi.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Maschera particelle: patch personaggi non installata (" + e.Message + ")"); }
            // Outside the try so the mask still works through the fallback search when patching
            // fails.
            Camera.onPreRender += OnPreRender;
        }

        /// <summary>
        /// __instance is typed as object because Character is only known through reflection;
        /// anything that is not a Component is ignored.
        /// </summary>
        private static void CharacterAwakePostfix(object __instance)
        {
            var c = __instance as Component;
            if (c != null) Characters.Add(c);
        }

        /// <summary>
        /// With full set, it rebuilds the far lists and prunes the mesh cache; otherwise it reuses
        /// the cached far lists. Near characters are always gathered again. Example: a character 5
        /// m away is gathered every frame, one at 20 m only on full refreshes, one at 50 m never.
        /// </summary>
        private static void Refresh(Vector3 camPos, bool full)
        {
            // Far lists: re-collected at the refresh rate; near characters every frame
            if (full)
            {
                if (CharacterType != null && Characters.Count == 0
                    && Time.unscaledTime >= _nextCharacterScan)
                {
                    // The next allowed time is set before searching, so an empty result still
                    // waits 10 seconds.
                    _nextCharacterScan = Time.unscaledTime + 10f;
                    // fallback search while the Awake hook has caught nothing
                    foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(CharacterType))
                    {
                        var c = o as Component;
                        if (c != null) Characters.Add(c);
                    }
                }
                // Unity's overloaded null comparison drops characters whose objects were
                // destroyed.
                Characters.RemoveWhere(c => c == null);
                FarParts.Clear();
                FarTrails.Clear();
                FarEmissive.Clear();
                foreach (Component c in Characters)
                {
                    if (!c.gameObject.activeInHierarchy) continue;
                    float dist = (c.transform.position - camPos).sqrMagnitude;
                    // Squared distances avoid a square root: near means at most 64, far means
                    // above 64 and up to 1600.
                    if (dist <= NearDistance * NearDistance || dist > MaxDistance * MaxDistance) continue;
                    Collect(c, FarParts, FarTrails, FarEmissive);
                }
                Prune();
            }

            _particles.Clear();
            _trails.Clear();
            _emissive.Clear();
            _particles.AddRange(FarParts);
            _trails.AddRange(FarTrails);
            _emissive.AddRange(FarEmissive);
            foreach (Component c in Characters)
            {
                // The null check is needed here because destroyed characters stay in the set until
                // the next full refresh.
                if (c == null || !c.gameObject.activeInHierarchy) continue;
                if ((c.transform.position - camPos).sqrMagnitude > NearDistance * NearDistance) continue;
                Collect(c, _particles, _trails, _emissive);
            }
        }

        /// <summary>
        /// Appends to the given lists without clearing them; the caller clears them first.
        /// </summary>
        private static void Collect(Component c, List<ParticleSystemRenderer> parts, List<MeshFilter> trails, List<Renderer> emissive)
        {
            c.GetComponentsInChildren(TmpParts);
            parts.AddRange(TmpParts);
            // Weapon trails: their mesh filters
            if (TrailType != null)
            {
                // The non-generic overload is needed because WeaponTrail is only known through
                // reflection.
                foreach (Component t in c.GetComponentsInChildren(TrailType))
                {
                    MeshFilter f = t.GetComponent<MeshFilter>();
                    if (f != null) trails.Add(f);
                }
            }
            // Emissive meshes: non-particle, non-static renderers with an opaque
            // material that has _EMISSION enabled
            c.GetComponentsInChildren(TmpRenderers);
            foreach (Renderer er in TmpRenderers)
            {
                // Static-batched renderers are skipped.
                if (er is ParticleSystemRenderer || er.isPartOfStaticBatch) continue;
                er.GetSharedMaterials(TmpMats);
                foreach (Material m in TmpMats)
                {
                    // Queues below 2500 are the opaque range; one matching material is enough, and
                    // the break keeps the renderer from being added twice.
                    if (m != null && m.renderQueue < 2500 && m.IsKeywordEnabled("_EMISSION"))
                    {
                        emissive.Add(er);
                        break;
                    }
                }
            }
        }

        // Debug: on request, dumps the mask texture to
        // BepInEx/OutwardFSR_mask.png and logs how bright it is
        private static bool _saveRequested;

        /// <summary>
        /// Only sets a flag; the read-back happens in the next Tick.
        /// </summary>
        public static void RequestSave() { _saveRequested = true; }

        /// <summary>
        /// Runs for every camera, so it must filter and, when the low-resolution camera stops
        /// qualifying, detach from it.
        /// </summary>
        private static void OnPreRender(Camera cam)
        {
            try
            {
                LowResRenderer active = LowResController.Active;
                // only the low-resolution camera gets the buffer
                if (active == null || active.gameObject != cam.gameObject
                    || !Plugin.BloomStab.Value || !Plugin.BloomParticles.Value)
                {
                    // Only the camera that currently holds the buffer is detached, so other
                    // cameras passing through here leave it in place.
                    if (cam == _attached) Detach();
                    return;
                }

                // one buffer, moved when the camera changes
                if (_attached != cam)
                {
                    Detach();
                    _cb = new CommandBuffer { name = "OutwardFSR: maschera particelle" };
                    cam.AddCommandBuffer(CameraEvent.AfterForwardAlpha, _cb);
                    _attached = cam;
                }

                // mask at a quarter of the camera's resolution
                int w = Mathf.Max(1, cam.pixelWidth / 4);
                int h = Mathf.Max(1, cam.pixelHeight / 4);
                // All four targets are recreated together, so the downsample sizes always follow
                // the current mask size.
                if (_rt == null || _rt.width != w || _rt.height != h)
                {
                    if (_rt != null) { _rt.Release(); UnityEngine.Object.Destroy(_rt); }
                    _rt = new RenderTexture(w, h, 16, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
                    _rt.name = "OutwardFSR_ParticleMask";
                    _rt.filterMode = FilterMode.Bilinear;
                    _rt.wrapMode = TextureWrapMode.Clamp;
                    _rt.hideFlags = HideFlags.DontSave;  // survives scene unloads
                    _rt.Create();
                    for (int i = 0; i < _down.Length; i++)
                    {
                        if (_down[i] != null) { _down[i].Release(); UnityEngine.Object.Destroy(_down[i]); }
                        // Sizes are w and h shifted right by one, two and three: 320x180 gives
                        // 160x90, 80x45 and 40x22, never below 1.
                        _down[i] = new RenderTexture(
                            Mathf.Max(1, w >> (i + 1)), Mathf.Max(1, h >> (i + 1)),
                            0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
                        _down[i].name = "OutwardFSR_ParticleMaskSmall" + i;
                        _down[i].filterMode = FilterMode.Bilinear;
                        _down[i].wrapMode = TextureWrapMode.Clamp;
                        _down[i].hideFlags = HideFlags.DontSave;
                        _down[i].Create();
                    }
                }

                // The buffer stays attached and runs on every render, so its contents are recorded
                // again every frame.
                Build(cam);
            }
            catch (Exception e)
            {
                // best-effort pass: never let it take a camera down with it, turn it off
                Plugin.Log.LogWarning("Maschera particelle disattivata per un errore: " + e.Message);
                // Turning the option off sends every later call down the early-return path instead
                // of failing again each frame.
                Plugin.BloomParticles.Value = false;
                Detach();
            }
        }

        private static void Build(Camera cam)
        {
            // Clearing first drops last frame's commands.
            _cb.Clear();
            _cb.SetRenderTarget(_rt);
            // The mask starts transparent black every frame, so only what is drawn below lights
            // it.
            _cb.ClearRenderTarget(true, true, Color.clear);

            Material m = GetMaterial();
            bool refresh = Time.unscaledTime >= _nextRefresh;
            if (refresh) _nextRefresh = Time.unscaledTime + RefreshSeconds;
            Refresh(cam.transform.position, refresh);
            Vector3 camPos = cam.transform.position;
            // Without the material, nothing is drawn but the blits still run, leaving a black
            // mask.
            if (m != null)
            {
                foreach (ParticleSystemRenderer r in _particles)
                {
                    if (r == null || !r.enabled || !r.isVisible || !r.gameObject.activeInHierarchy) continue;
                    // Checked again here because far lists can be up to 0.15 s stale and particles
                    // move.
                    if ((r.bounds.center - camPos).sqrMagnitude > MaxDistance * MaxDistance) continue;
                    Material[] mats = r.sharedMaterials;
                    // Slot 0 is the particle material and slot 1 the trail material, the two a
                    // ParticleSystemRenderer uses.
                    for (int s = 0; s < mats.Length && s < 2; s++)
                    {
                        Material src = mats[s];
                        // Only transparent-queue materials (2500 and above) are drawn; a shader
                        // named Nothing is skipped.
                        if (src == null || src.renderQueue < 2500 || src.shader == null || src.shader.name == "Nothing") continue;
                        Mesh mesh = GetMesh(r, s);
                        mesh.Clear();
                        // Baking with useTransform false leaves vertices in the system's
                        // simulation space, which BakeSpace turns back into world space.
                        if (s == 0) r.BakeMesh(mesh, cam, false);
                        else r.BakeTrailsMesh(mesh, cam, false);
                        if (mesh.vertexCount == 0) continue;
                        Matrix4x4 space = BakeSpace(r);
                        _cb.DrawMesh(mesh, space, m, 0, 0);
                    }
                }
                foreach (MeshFilter f in _trails)
                {
                    if (f == null) continue;
                    MeshRenderer mr = f.GetComponent<MeshRenderer>();
                    Mesh mesh = f.sharedMesh;
                    if (mr == null || !mr.enabled || !mr.isVisible || mesh == null || mesh.vertexCount == 0) continue;
                    if ((mr.bounds.center - camPos).sqrMagnitude > MaxDistance * MaxDistance) continue;
                    // the trail mesh is drawn with its object's transform
                    _cb.DrawMesh(mesh, f.transform.localToWorldMatrix, m, 0, 0);
                }
                // Materials are checked again per submesh because a renderer collected earlier may
                // have changed materials since.
                foreach (Renderer r in _emissive)
                {
                    if (r == null || !r.enabled || !r.isVisible || !r.gameObject.activeInHierarchy) continue;
                    Material[] mats = r.sharedMaterials;
                    for (int s = 0; s < mats.Length; s++)
                    {
                        Material src = mats[s];
                        if (src == null || src.renderQueue >= 2500 || !src.IsKeywordEnabled("_EMISSION")) continue;
                        // Draws only the submesh that uses the emissive material, with the mask
                        // material's first pass.
                        _cb.DrawRenderer(r, m, s, 0);
                    }
                }
            }

            // three halving downsamples blur the mask
            _cb.Blit(_rt, _down[0]);
            _cb.Blit(_down[0], _down[1]);
            _cb.Blit(_down[1], _down[2]);
            // Puts the camera's own target back so the rest of the camera's rendering after this
            // event does not land in the mask.
            _cb.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
        }

        /// <summary>
        /// Meant to be called repeatedly; it does nothing until RequestSave sets the flag, then
        /// does one synchronous read-back.
        /// </summary>
        public static void Tick()
        {
            if (!_saveRequested) return;
            _saveRequested = false;
            if (_rt == null || !_rt.IsCreated())
            {
                Plugin.Log.LogWarning("Maschera particelle: nessuna maschera da salvare (opzione spenta o upscaling disattivato).");
                return;
            }

            RenderTexture prev = RenderTexture.active;
            // RGBAFloat in linear space keeps values above 1, which the mask material writes.
            var tex = new Texture2D(_rt.width, _rt.height, TextureFormat.RGBAFloat, false, true);
            Texture2D visTex = null;
            try
            {
                RenderTexture.active = _rt;
                tex.ReadPixels(new Rect(0, 0, _rt.width, _rt.height), 0, 0);
                tex.Apply();

                Color[] px = tex.GetPixels();
                float peak = 0f;
                int lit = 0;
                for (int i = 0; i < px.Length; i++)
                {
                    // Brightness is the largest colour channel; pixels above 0.01 count as lit.
                    float v = Mathf.Max(px[i].r, Mathf.Max(px[i].g, px[i].b));
                    if (v > 0.01f) lit++;
                    if (v > peak) peak = v;
                    // lit pixels brightened for viewing
                    float vis = v > 0f ? Mathf.Clamp01(0.25f + v) : 0f;
                    // Example: v 0.1 becomes 0.35 red and 0.175 green, and any v of 0.75 or more
                    // saturates to full red.
                    px[i] = new Color(vis, vis * 0.5f, 0f, 1f);
                }
                visTex = new Texture2D(_rt.width, _rt.height, TextureFormat.RGBA32, false);
                visTex.SetPixels(px);
                visTex.Apply();
                System.IO.File.WriteAllBytes(
                    System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "OutwardFSR_mask.png"),
                    visTex.EncodeToPNG());
                Plugin.Log.LogInfo(string.Format(
                    "Maschera particelle salvata in OutwardFSR_mask.png: {0} pixel accesi su {1}, valore massimo {2:F2}",
                    lit, px.Length, peak));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Maschera particelle: salvataggio non riuscito (" + e.Message + ")");
            }
            finally
            {
                // Runs on success and failure alike, restoring the previous active target and
                // destroying both temporary textures.
                RenderTexture.active = prev;
                UnityEngine.Object.Destroy(tex);
                if (visTex != null) UnityEngine.Object.Destroy(visTex);
            }
        }

        /// <summary>
        /// Works with nothing attached. The render targets and material are kept for a later
        /// re-attach.
        /// </summary>
        public static void Detach()
        {
            if (_attached != null && _cb != null)
                _attached.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, _cb);
            if (_cb != null) _cb.Release();
            _cb = null;
            _attached = null;
        }

        // World simulation space bakes in world space and takes the identity;
        // custom space uses its transform, local space the renderer's
        private static Matrix4x4 BakeSpace(ParticleSystemRenderer r)
        {
            // Without a ParticleSystem, or in local space, the renderer's own transform is used.
            var ps = r.GetComponent<ParticleSystem>();
            if (ps != null)
            {
                ParticleSystem.MainModule main = ps.main;
                if (main.simulationSpace == ParticleSystemSimulationSpace.World)
                    return Matrix4x4.identity;
                if (main.simulationSpace == ParticleSystemSimulationSpace.Custom
                    && main.customSimulationSpace != null)
                    return main.customSimulationSpace.localToWorldMatrix;
            }
            return r.transform.localToWorldMatrix;
        }

        /// <summary>
        /// Created once and then returned from the cache. _Color is 16 per channel and blending is
        /// One One, so overlapping draws add up in the half-float target.
        /// </summary>
        private static Material GetMaterial()
        {
            if (_mat != null || _matMissing) return _mat;
            Shader shader = Shader.Find("Hidden/Internal-Colored");
            if (shader == null)
            {
                _matMissing = true;
                Plugin.Log.LogWarning("Maschera particelle: shader interno non trovato, correzione scie non disponibile.");
                return null;
            }
            _mat = new Material(shader);
            _mat.hideFlags = HideFlags.DontSave;
            _mat.name = "OutwardFSR_ParticleMask";
            _mat.SetColor("_Color", new Color(16f, 16f, 16f, 1f));
            _mat.SetInt("_SrcBlend", (int)BlendMode.One);
            _mat.SetInt("_DstBlend", (int)BlendMode.One);
            _mat.SetInt("_Cull", (int)CullMode.Off);
            _mat.SetInt("_ZWrite", 0);
            _mat.SetInt("_ZTest", (int)CompareFunction.Always);  // always drawn, no depth test
            return _mat;
        }

        // one mesh per renderer slot (0 particles, 1 trails), cached by renderer;
        // entries are pruned when their renderer or mesh is gone
        private static Mesh GetMesh(ParticleSystemRenderer r, int slot)
        {
            // Example: instance ID 1234 with slot 1 gives key 2469.
            int key = r.GetInstanceID() * 2 + slot;
            if (!Meshes.TryGetValue(key, out BakedMesh b) || b == null || b.Mesh == null)
            {
                // A new mesh is made when the entry is missing or its mesh was destroyed.
                b = new BakedMesh { Owner = r, Mesh = new Mesh { name = "OutwardFSR_ParticleBake", hideFlags = HideFlags.DontSave } };
                // Marks the mesh as updated often, since it is baked again every frame.
                b.Mesh.MarkDynamic();
                Meshes[key] = b;
            }
            return b.Mesh;
        }

        /// <summary>
        /// Dead keys are gathered first because removing from a Dictionary while enumerating it
        /// throws.
        /// </summary>
        private static void Prune()
        {
            List<int> dead = null;
            foreach (KeyValuePair<int, BakedMesh> kv in Meshes)
                if (kv.Value.Owner == null || kv.Value.Mesh == null) (dead ?? (dead = new List<int>())).Add(kv.Key);
            if (dead == null) return;
            foreach (int k in dead)
            {
                // DontSave meshes are not freed by unused-asset unloading, so dropping the entry
                // alone would leave the mesh alive.
                if (Meshes[k].Mesh != null) UnityEngine.Object.Destroy(Meshes[k].Mesh);  // leak guard
                Meshes.Remove(k);
            }
        }
    }
}

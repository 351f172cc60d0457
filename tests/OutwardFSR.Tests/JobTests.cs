/*
 * Drives each plugin feature end to end through the Game harness: every test starts from
 * Game.Fresh, changes Plugin's config entries, advances the engine with Game.Frames or Game.Press,
 * then checks the render sizes, status text, camera command buffers, GUI text, log or written
 * files. Log checks take Game.Mark first and search only Game.LogSince(mark), so lines from
 * loading or earlier steps cannot satisfy them. Most setting changes are followed by one or two
 * frames before the result is checked. The expected strings mix Italian log lines and English GUI
 * text, and must match the plugin's wording exactly.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using FidelityFX.FSR3;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using Xunit;

namespace OutwardFSR.Tests
{
    /// <summary>
    /// One test for each job the plugin offers, through the plugin as BepInEx loads it into the
    /// example's scene.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void Load_WritesEverySettingMigratesAndPatches()
        {
            Game.Fresh();
            string cfg = File.ReadAllText(Game.ConfigFile);
            // The leading newline means each key only matches at the start of a line, so a key
            // that ends another key's name cannot pass on that key's line.
            foreach (ConfigDefinition d in Game.Config.Select(kv => kv.Key))
                Assert.Contains("\n" + d.Key + " = ", cfg);
            Assert.Contains("Settings revision = 1", cfg);
            Assert.False(Game.FullResAtStart);
            Assert.Contains("Outward FSR 1.0.6 caricato. Upscaling attivo, F9 per cambiare.", Game.LogSince(0));
            // Three patch owners are checked: the plain Guid, plus Guid ".bloom" and Guid ".mask".
            // Each group of patches is therefore registered under its own Harmony id.
            Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(PostProcessManager), "UpdateSettings")).Owners);
            Assert.Contains(Plugin.Guid + ".bloom", Harmony.GetPatchInfo(AccessTools.Method(
                AccessTools.TypeByName("UnityEngine.Rendering.PostProcessing.BloomRenderer"), "Render")).Owners);
            Assert.Contains(Plugin.Guid + ".mask", Harmony.GetPatchInfo(AccessTools.Method(typeof(Character), "Awake")).Owners);
        }

        [Fact]
        public void Upscale_MainCameraRendersLowAndPresenterShowsTheOutput()
        {
            Game.Fresh();
            LowResRenderer r = Game.Renderer;
            Assert.Same(Game.Camera.gameObject, r.gameObject);
            Camera presenter = Camera.allCameras.Single(c => c.name == "OutwardFSR_Presenter");
            // The presenter's depth is 0.01 above the main camera's, so Unity draws it right after
            // the main camera.
            Assert.Equal(Game.Camera.depth + 0.01f, presenter.depth);
            Assert.Equal(1920, r.Output.width);
            Assert.Contains(Game.Commands(presenter, CameraEvent.BeforeForwardOpaque), c => c.Name == "Blit");
            Assert.True(r.PreCullCount > 0 && r.PresenterBlitCount > 0);
            // Quality renders at 1/1.5 of the screen in each axis: 1920 / 1.5 = 1280 and 1080 /
            // 1.5 = 720.
            Assert.Equal("FSR 4.0.2 · Quality · 1280×720 → 1920×1080", Plugin.CurrentStatus());
        }

        [Fact]
        public void Upscaler_FallsBackFromFsr4ToFsr3ToBilinear()
        {
            Game.Fresh();
            int mark = Game.Mark();
            using (Game.Without("OutwardFSR4Native.dll"))
            {
                // Each Game.Without scope makes one file unavailable until it is disposed, so the
                // nested scope tests the second step of the fallback: FSR 4, then FSR 3.1, then
                // bilinear.
                Assert.Equal("FSR 3.1 (FSR 4 not available) · Quality · 1280×720 → 1920×1080", Game.Restart());
                using (Game.Without("outwardfsr_shaders"))
                    Assert.Equal("Bilinear · 1286×724 → 1920×1080", Game.Restart());
            }
            string log = Game.LogSince(mark);
            Assert.Contains("FSR 4: OutwardFSR4Native.dll non trovata", log);
            Assert.Contains("FSR 4 non disponibile: uso FSR 3.1.", log);
            Assert.Contains("FSR non disponibile: uso lo stiramento bilineare.", log);
            // Both files are back by now, so a restart must pick FSR 4 again; a fallback does not
            // carry over to the next restart.
            Assert.StartsWith("FSR 4.0.2 ·", Game.Restart());
        }

        [Fact]
        public void QualityAndBilinearScale_SetTheRenderSizeAndRebuild()
        {
            Game.Fresh();
            LowResRenderer first = Game.Renderer;
            Plugin.FsrQuality.Value = QualityPreset.Performance;
            Game.Frames(2);
            // Changing the preset builds a new renderer rather than resizing the old one.
            // Performance halves each side: 1920×1080 becomes 960×540.
            Assert.NotSame(first, Game.Renderer);
            Assert.EndsWith("Performance · 960×540 → 1920×1080", Plugin.CurrentStatus());
            Plugin.Upscaler.Value = UpscalerType.Bilinear;
            Plugin.RenderScale.Value = 0.5f;
            Game.Frames(2);
            // In bilinear mode RenderScale sets the size directly: 0.5 × 1920×1080 = 960×540.
            Assert.Equal("Bilinear · 960×540 → 1920×1080", Plugin.CurrentStatus());
        }

        [Fact]
        public void ToggleKey_SwitchesUpscalingWithANotice()
        {
            Game.Fresh();
            int mark = Game.Mark();
            Game.Press(KeyCode.F9);
            Assert.False(Plugin.ScalingEnabled.Value);
            // After the first press the renderer is gone at once, with no frame run in between.
            Assert.Null(Game.Renderer);
            Assert.Contains("Outward FSR: Off: native rendering", EngineHost.GuiText);
            Assert.Contains("Upscaling disattivato (FSR4, Quality)", Game.LogSince(mark));
            Game.Press(KeyCode.F9);
            // The frame lets the renderer come back before the toast shows the FSR status.
            Game.Frames(1);
            Assert.Contains("Outward FSR: FSR 4.0.2 · Quality · 1280×720 → 1920×1080", EngineHost.GuiText);
            Plugin.ShowToast.Value = false;
            Game.Press(KeyCode.F9);
            // With ShowToast off the key still toggles, but nothing with the plugin's name is
            // drawn.
            Assert.DoesNotContain("Outward FSR", EngineHost.GuiText);
        }

        [Fact]
        public void MipBias_FollowsTheModeAndIsRestored()
        {
            Game.Fresh();
            Texture2D ground = Game.Textures().First();
            // The default bias is log2(render width / screen width) = log2(1280 / 1920) ≈ -0.585.
            Assert.Equal(-0.585f, ground.mipMapBias, 3);
            Plugin.MipBiasSetting.Value = MipBiasMode.AMD;
            Game.Frames(2);
            // AMD mode subtracts one more level: -0.585 - 1 = -1.585.
            Assert.Equal(-1.585f, ground.mipMapBias, 3);
            var loaded = new Texture2D(256, 256, TextureFormat.RGBA32, true);
            EngineHost.LoadScene("Town");
            // A texture created before a scene load still gets the current bias once the scene is
            // loaded.
            Assert.Equal(-1.585f, loaded.mipMapBias, 3);
            Plugin.ScalingEnabled.Value = false;
            Game.Frames(1);
            // Turning scaling off sets the bias back to 0, on scene textures and on the later one
            // alike.
            Assert.All(Game.Textures().Append(loaded), t => Assert.Equal(0f, t.mipMapBias));
            UnityEngine.Object.Destroy(loaded);
        }

        [Fact]
        public void FullResPostProcessing_MovesFinalEffectsToThePresenter()
        {
            Game.Fresh();
            Plugin.FullResPostFx.Value = true;
            Game.Frames(3);
            Camera presenter = Camera.allCameras.Single(c => c.name == "OutwardFSR_Presenter");
            var mainLayer = Game.Camera.GetComponent<PostProcessLayer>();
            var presenterLayer = presenter.GetComponent<PostProcessLayer>();
            // Bloom is switched off on the main camera and on for the presenter, while ambient
            // occlusion stays on the main camera only.
            Assert.False(mainLayer.GetSettings<Bloom>().enabled.value);
            Assert.True(mainLayer.GetSettings<AmbientOcclusion>().enabled.value);
            Assert.True(presenterLayer.GetSettings<Bloom>().enabled.value);
            Assert.False(presenterLayer.GetSettings<AmbientOcclusion>().enabled.value);

            var original = Game.Camera.GetComponent<TOD_Scattering>();
            var copy = presenter.GetComponent<TOD_Scattering>();
            // The original sky scattering is disabled and a copy runs on the presenter, along with
            // TOD_Rays.
            Assert.False(original.enabled);
            Assert.True(copy.enabled && presenter.GetComponent<TOD_Rays>().enabled);
            int calls = original.PreCullCount;
            Game.Frames(1);
            // Though disabled, the original still gets exactly one pre-cull per frame.
            Assert.Equal(calls + 1, original.PreCullCount);
            // The copy must read the renderer's scene depth, not the presenter's own depth
            // texture.
            Assert.Same(Game.Renderer.DebugSceneDepth, copy.Material.GetTexture("_CameraDepthTexture"));
            Assert.Contains("outwardfsr_depth_stab", Game.Dispatches(Game.Commands(Game.Camera, CameraEvent.AfterImageEffects)));

            Plugin.FullResPostFx.Value = false;
            Game.Frames(2);
            Assert.True(original.enabled);
            // This uses == rather than Assert.Null because a destroyed Unity object equals null
            // only through Unity's overloaded operator.
            Assert.True(presenter == null);
        }

        [Fact]
        public void Fsr3Options_ChooseThePassesAndFlags()
        {
            Game.Fresh();
            Plugin.Upscaler.Value = UpscalerType.FSR3;
            Game.Frames(2);
            Assert.Contains("ffx_fsr3upscaler_rcas_pass", Game.FsrPasses());
            Plugin.FsrSharpen.Value = false;
            Plugin.FsrDebugView.Value = true;
            Game.Frames(1);
            // RCAS is the sharpening pass, so it goes away with FsrSharpen off, and the debug view
            // adds its own pass.
            Assert.DoesNotContain("ffx_fsr3upscaler_rcas_pass", Game.FsrPasses());
            Assert.Contains("ffx_fsr3upscaler_debug_view_pass", Game.FsrPasses());

            Plugin.FsrReactive.Value = true;
            Plugin.FsrAutoTcr.Value = true;
            Game.Frames(2);
            Assert.Contains("ffx_fsr3upscaler_autogen_reactive_pass", Game.FsrPasses());
            Assert.Contains("ffx_fsr3upscaler_tcr_autogen_pass", Game.FsrPasses());
            // With reactive masks on, a Blit is also queued on the main camera before the
            // transparent pass.
            Assert.Contains(Game.Commands(Game.Camera, CameraEvent.BeforeForwardAlpha), c => c.Name == "Blit");

            // Direct3D 11 has a reversed depth buffer.
            Assert.Equal(Fsr3Upscaler.InitializationFlags.EnableDepthInverted, Game.FsrFlags());
            Plugin.FullResPostFx.Value = true;
            Game.Frames(2);
            // Full-resolution post-processing adds the HDR and auto-exposure flags, and the
            // inverted-depth flag stays.
            Assert.Equal(Fsr3Upscaler.InitializationFlags.EnableHighDynamicRange | Fsr3Upscaler.InitializationFlags.EnableAutoExposure |
                Fsr3Upscaler.InitializationFlags.EnableDepthInverted, Game.FsrFlags());
        }

        [Fact]
        public void StableBloom_BlendsBloomAndMasksCharacterEffects()
        {
            Game.Fresh();
            var bloom = Game.Commands(Game.Camera, CameraEvent.BeforeImageEffects);
            Assert.Contains("outwardfsr_bloom_stab", Game.Dispatches(bloom));
            // The second argument of SetGlobalTexture is the texture, which must be the bloom
            // history target.
            Assert.Contains(bloom, c => c.Name == "SetGlobalTexture" && c.Args[1].Equals(new RenderTargetIdentifier(Game.BloomHistory)));
            // The z component of the bloom parameters is 1 while particle masking is on and drops
            // to 0 when BloomParticles is off.
            Assert.Equal(1f, Game.BloomParams(bloom).z);

            var mask = Game.Commands(Game.Camera, CameraEvent.AfterForwardAlpha);
            // The mask buffer must hold four DrawMesh and two DrawRenderer calls for the example
            // scene's character effects.
            Assert.Equal(4, mask.Count(c => c.Name == "DrawMesh"));
            Assert.Equal(2, mask.Count(c => c.Name == "DrawRenderer"));
            Assert.NotNull(ParticleMask.Texture);

            Plugin.BloomParticles.Value = false;
            Game.Frames(1);
            // With BloomParticles off the mask buffer is left empty, but the bloom pass still
            // runs.
            Assert.Empty(Game.Commands(Game.Camera, CameraEvent.AfterForwardAlpha));
            Assert.Equal(0f, Game.BloomParams(Game.Commands(Game.Camera, CameraEvent.BeforeImageEffects)).z);
            Plugin.BloomStab.Value = false;
            Game.Frames(1);
            // Only turning BloomStab off removes the bloom stabilising dispatch.
            Assert.DoesNotContain("outwardfsr_bloom_stab", Game.Dispatches(Game.Commands(Game.Camera, CameraEvent.BeforeImageEffects)));
        }

        [Fact]
        public void MenuLanguage_RebuildsTheWindowInTheChosenLanguage()
        {
            Game.Fresh();
            Game.OpenWindow();
            Assert.Contains("Menu language", EngineHost.GuiText);
            Plugin.Language.Value = MenuLanguage.Italiano;
            // The window is rebuilt in Italian only after a frame has run.
            Game.Frames(1);
            Assert.Contains("1. Generale", EngineHost.GuiText);
            Assert.Contains("Lingua del menu", EngineHost.GuiText);
            Assert.Contains("Ripristina impostazioni consigliate", EngineHost.GuiText);
            Game.CloseWindow();
        }

        [Fact]
        public void Recommended_TwoClicksResetTheGraphicsSettings()
        {
            Game.Fresh();
            Plugin.FsrSharpness.Value = 0.2f;
            Plugin.Upscaler.Value = UpscalerType.Bilinear;
            Game.Frames(1);
            Game.OpenWindow();
            int mark = Game.Mark();
            Game.Click("Set all to recommended");
            // The first click only asks for confirmation and changes nothing.
            Assert.Equal(0.2f, Plugin.FsrSharpness.Value);
            Game.Click("Click again to confirm");
            Assert.Equal(0.6f, Plugin.FsrSharpness.Value);
            Assert.Equal(UpscalerType.FSR4, Plugin.Upscaler.Value);
            // "2 opzioni cambiate": of the graphics settings, only the sharpness and the upscaler
            // differed from the recommended values.
            Assert.Contains("Impostazioni consigliate ripristinate (2 opzioni cambiate).", Game.LogSince(mark));
            Game.Frames(1);
            Assert.Contains("Outward FSR: recommended settings restored (2 changed)", EngineHost.GuiText);
            Game.CloseWindow();
        }

        [Fact]
        public void ActiveUpscaler_IsShownInTheWindow()
        {
            Game.Fresh();
            Game.OpenWindow();
            string[] lines = EngineHost.GuiText.Split('\n');
            int at = System.Array.IndexOf(lines, "Active upscaler");
            Assert.Equal("FSR 4.0.2 · Quality · 1280×720 → 1920×1080", lines[at + 1]);
            Game.CloseWindow();
        }

        [Fact]
        public void FrameTime_IsReportedEveryTenSecondsAfterWarmUp()
        {
            Game.Fresh();
            Plugin.FrameStatsEnabled.Value = true;
            int mark = Game.Mark();
            // At 60 frames per second, 720 frames are 12 seconds with no report yet.
            Game.Frames(60 * 12);
            Assert.DoesNotContain("[frame time]", Game.LogSince(mark));
            Game.Frames(60 * 2);
            // By 14 seconds a report has come, and the average it shows matches the 60 frames per
            // second of simulated time.
            Assert.Contains("[frame time] upscaling ON  | FPS medi 60 |", Game.LogSince(mark));
        }

        [Fact]
        public void Statistics_AreLoggedEveryTwoSeconds()
        {
            Game.Fresh();
            Plugin.VerboseStats.Value = true;
            int mark = Game.Mark();
            // 125 frames is just over the 120 frames of one two-second period at 60 frames per
            // second.
            Game.Frames(125);
            Assert.Contains("[stat 2s] frame ridotti=", Game.LogSince(mark));
            Assert.Contains("render=1280x720 output=1920x1080", Game.LogSince(mark));
        }

        [Fact]
        public void CameraReportKey_WritesTheReportsAndTheMask()
        {
            Game.Fresh();
            Plugin.DumpKey.Value = new KeyboardShortcut(KeyCode.F6);
            int mark = Game.Mark();
            Game.Press(KeyCode.F6);
            Game.Frames(1);
            string log = Game.LogSince(mark);
            Assert.Contains("===== OutwardFSR: report telecamere =====", log);
            Assert.Contains("Report effetti salvato:", log);
            Assert.Contains("Maschera particelle salvata in OutwardFSR_mask.png", log);
            Assert.Contains("Player enchantment", Game.ReadBepInEx("OutwardFSR_effects.txt"));
            // A quarter of the low-resolution camera's size.
            Assert.Equal(new[] { 320, 180 }, Game.PngSize("OutwardFSR_mask.png"));
        }

        [Fact]
        public void SaveImagesKey_SavesBothImagesOrWarns()
        {
            Game.Fresh();
            Plugin.SnapshotKey.Value = new KeyboardShortcut(KeyCode.F7);
            Game.Press(KeyCode.F7);
            // The low-resolution image is 1280×720 and the upscaled one 1920×1080, the Quality
            // sizes for this screen.
            Assert.Equal(new[] { 1280, 720 }, Game.PngSize("OutwardFSR_lowres.png"));
            Assert.Equal(new[] { 1920, 1080 }, Game.PngSize("OutwardFSR_fsr.png"));
            Plugin.ScalingEnabled.Value = false;
            Game.Frames(1);
            int mark = Game.Mark();
            Game.Press(KeyCode.F7);
            // With scaling off the key writes no images and only logs a warning.
            Assert.Contains("Attiva prima l'upscaling.", Game.LogSince(mark));
        }

        [Fact]
        public void FrameSequenceKey_SavesThirtyRawFrames()
        {
            Game.Fresh();
            // At 960×540 the Quality render size is 640×360, which sets the expected file sizes
            // below.
            EngineHost.SetScreen(960, 540);
            Game.Frames(2);
            Plugin.CaptureKey.Value = new KeyboardShortcut(KeyCode.F8);
            int mark = Game.Mark();
            Game.Press(KeyCode.F8);
            // A second press while recording is refused with a log line; the check below counts 30
            // frames, so it does not start another capture.
            Game.Press(KeyCode.F8);
            Assert.Contains("Registrazione fotogrammi gia' in corso.", Game.LogSince(mark));
            // The files are written on a thread of their own while the frames go on.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!Game.LogSince(mark).Contains("Registrazione salvata") && clock.Elapsed.TotalSeconds < 30)
            {
                Game.Frames(1);
                System.Threading.Thread.Sleep(5);
            }
            string dir = Directory.GetDirectories(Path.Combine(Game.Root, "BepInEx", "OutwardFSR_captures")).Single();
            Assert.Contains("frames=30\n", File.ReadAllText(Path.Combine(dir, "info.txt")));
            Assert.Equal(30, Directory.GetFiles(dir, "frame_*.raw").Length);
            // Raw frames hold 4 bytes per pixel: 960 × 540 × 4 = 2,073,600 bytes, and the
            // low-resolution depth is 640 × 360 × 4.
            Assert.Equal(960 * 540 * 4, new FileInfo(Path.Combine(dir, "frame_000.raw")).Length);
            Assert.Equal(640 * 360 * 4, new FileInfo(Path.Combine(dir, "depthlow_015.raw")).Length);
            // Deleting the capture folder lets Single() find exactly one folder the next time this
            // test runs.
            Directory.Delete(dir, true);
        }

        [Fact]
        public void Detach_RestoresTheCamera()
        {
            Game.Fresh();
            Plugin.Upscaler.Value = UpscalerType.FSR3;
            Game.Frames(2);
            // With FSR 3 active, the plugin sets the camera's own antialiasing to None.
            Assert.Equal(PostProcessLayer.Antialiasing.None, Game.Camera.GetComponent<PostProcessLayer>().antialiasingMode);
            Game.RemovePlugin();
            try
            {
                Assert.Null(Game.Renderer);
                Assert.Null(Game.Camera.targetTexture);
                // Removing the plugin must bring back the camera's SMAA, clear its target texture
                // and depth mode, empty its command buffer and reset every mip bias to 0.
                Assert.Equal(PostProcessLayer.Antialiasing.SubpixelMorphologicalAntialiasing, Game.Camera.GetComponent<PostProcessLayer>().antialiasingMode);
                Assert.Equal(DepthTextureMode.None, Game.Camera.depthTextureMode);
                Assert.Empty(Game.Commands(Game.Camera, CameraEvent.AfterImageEffects));
                Assert.All(Game.Textures(), t => Assert.Equal(0f, t.mipMapBias));
                Game.Frames(1);
                Assert.DoesNotContain(Camera.allCameras, c => c.name == "OutwardFSR_Presenter");
            }
            finally
            {
                // The plugin is added back even when a check fails, so later tests start with it
                // loaded.
                Game.AddPlugin();
            }
        }
    }
}

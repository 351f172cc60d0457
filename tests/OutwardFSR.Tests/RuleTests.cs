/*
 * Tests drive the plugin through a simulated game (Game, EngineHost) and check its status line,
 * log text, config entries, textures and camera command buffers. Most tests start from
 * Game.Fresh(), change config entries, and then advance frames with Game.Frames so the plugin acts
 * on the change before the assertion runs. Game.Mark and Game.LogSince limit log checks to the
 * output written after the mark. Several tests change shared static state, such as the device
 * type, time step, UI culture, toggle key or a layer's enabled flag, and put it back before
 * returning. One test starts the example host as a separate dotnet process, so it can check config
 * migration across two launches.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx.Configuration;
using OutwardFSR.Example;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using Xunit;

namespace OutwardFSR.Tests
{
    /// <summary>
    /// The rules, branches and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void RenderSize_FollowsEachPresetAndTheClampedBilinearScale()
        {
            Game.Fresh();
            Plugin.Upscaler.Value = UpscalerType.FSR3;
            // The array is indexed by each preset's integer value, so its order must follow the
            // enum's declaration order. For example, index 4 is 960×540, which is half of
            // 1920×1080 on each axis.
            var expected = new[] { "1920×1080", "1476×830", "1280×720", "1129×635", "960×540", "640×360" };
            foreach (QualityPreset preset in Enum.GetValues(typeof(QualityPreset)))
            {
                Plugin.FsrQuality.Value = preset;
                Game.Frames(2);
                Assert.EndsWith(preset + " · " + expected[(int)preset] + " → 1920×1080", Plugin.CurrentStatus());
            }
            Plugin.Upscaler.Value = UpscalerType.Bilinear;
            // 0.1 is below the allowed range. After two frames the entry itself reads 0.33, and
            // the render size is rounded to the nearest pixel: 1920×0.33 = 633.6 becomes 634, and
            // 1080×0.33 = 356.4 becomes 356.
            Plugin.RenderScale.Value = 0.1f;
            Game.Frames(2);
            Assert.Equal(0.33f, Plugin.RenderScale.Value);
            Assert.Equal("Bilinear · 634×356 → 1920×1080", Plugin.CurrentStatus());
        }

        [Fact]
        public void NeedsRebuild_OnlyForTheSettingsTheRendererWasBuiltWith()
        {
            Game.Fresh();
            // Each change sets a value different from the current one, and each must produce a new
            // LowResRenderer after one frame. The order matters: Upscaler is switched to FSR3
            // before FsrReactive changes, because the reactive toggle only triggers a rebuild on
            // FSR 3.1.
            Action[] rebuilding =
            {
                () => Plugin.FsrQuality.Value = QualityPreset.Balanced,
                () => Plugin.FsrDepthSource.Value = DepthSource.CameraTarget,
                () => Plugin.Fsr4UseDepth.Value = true,
                () => Plugin.FullResPostFx.Value = true,
                () => Plugin.MipBiasSetting.Value = MipBiasMode.Off,
                () => Plugin.Upscaler.Value = UpscalerType.FSR3,
                () => Plugin.FsrReactive.Value = true,
            };
            foreach (Action change in rebuilding)
            {
                LowResRenderer before = Game.Renderer;
                change();
                Game.Frames(1);
                Assert.NotSame(before, Game.Renderer);
            }
            LowResRenderer built = Game.Renderer;
            // Sharpness and atmosphere stabilisation are read without rebuilding, so the same
            // renderer instance must survive the frame.
            Plugin.FsrSharpness.Value = 0.1f;
            Plugin.AtmosphereStab.Value = false;
            Game.Frames(1);
            Assert.Same(built, Game.Renderer);
            // The reactive mask is an FSR 3.1 option: with FSR 4 running, it changes nothing.
            Plugin.Upscaler.Value = UpscalerType.FSR4;
            // This frame absorbs the rebuild caused by switching to FSR4, so the renderer captured
            // next is the one the reactive toggle is tested against.
            Plugin.FsrReactive.Value = false;
            Game.Frames(1);
            built = Game.Renderer;
            Plugin.FsrReactive.Value = true;
            Game.Frames(1);
            Assert.Same(built, Game.Renderer);
        }

        [Fact]
        public void Fsr4_FallsBackToFsr3ForEachCause()
        {
            Game.Fresh();
            int mark = Game.Mark();
            // The status returned by Game.Restart reports the fallback. With OpenGLCore the
            // DirectX 11 check fails before any file is looked at.
            EngineHost.GraphicsDeviceType = GraphicsDeviceType.OpenGLCore;
            Assert.StartsWith("FSR 3.1 (FSR 4 not available)", Game.Restart());
            EngineHost.GraphicsDeviceType = GraphicsDeviceType.Direct3D11;
            // Game.Without hides the file only inside the using block, and disposing it restores
            // the file.
            using (Game.Without("amd_fidelityfx_upscaler_dx12.dll"))
                Assert.StartsWith("FSR 3.1 (FSR 4 not available)", Game.Restart());
            string log = Game.LogSince(mark);
            Assert.Contains("FSR 4: richiede DirectX 11 (il gioco usa OpenGLCore).", log);
            Assert.Contains("FSR 4: amd_fidelityfx_upscaler_dx12.dll non trovata", log);

            // A frame that the native side rejects latches the failure and rebuilds on FSR 3.1.
            Assert.StartsWith("FSR 4.0.2", Game.Restart());
            mark = Game.Mark();
            // Calls the plugin's native render-event function directly with the frame event id and
            // a null data pointer. The test then expects the log to report code -1 and the
            // renderer to move to FSR 3.1 within two frames.
            Marshal.GetDelegateForFunctionPointer<RenderEvent>(Fsr4Native.EventFunc)(Fsr4Native.EventFrame, IntPtr.Zero);
            Game.Frames(2);
            Assert.Contains("FSR 4 non disponibile (codice -1): torno a FSR 3.1.", Game.LogSince(mark));
            Assert.StartsWith("FSR 3.1 (FSR 4 not available)", Plugin.CurrentStatus());
            // The latched failure does not survive a restart: FSR 4 is tried again and comes up.
            Assert.StartsWith("FSR 4.0.2", Game.Restart());
        }

        /// <summary>
        /// Matches the Cdecl (int, IntPtr) signature that the native event function pointer is
        /// invoked with.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void RenderEvent(int eventId, IntPtr data);

        [Fact]
        public void ShaderBundle_MissingShadersTurnUpscalersOff()
        {
            Game.Fresh();
            // The bundle is read as plain lines, one shader name per line, which is what lets the
            // test drop single names.
            string bundle = Path.Combine(Game.PluginDir, "outwardfsr_shaders");
            string[] names = File.ReadAllLines(bundle);
            int mark = Game.Mark();
            // Restoring on dispose is what allows the bundle to be rewritten and then deleted
            // inside the block.
            using (Game.Without("outwardfsr_shaders"))
            {
                // Each rewrite starts from the full name list, so only one shader is missing at a
                // time. Without FSR 4's prepare shader only FSR 4 falls back. Without an FSR 3
                // pass, even a requested FSR3 ends on Bilinear.
                File.WriteAllLines(bundle, names.Where(n => n != "outwardfsr4_prepare"));
                Assert.StartsWith("FSR 3.1 (FSR 4 not available)", Game.Restart());
                File.WriteAllLines(bundle, names.Where(n => n != "ffx_fsr3upscaler_accumulate_pass"));
                Plugin.Upscaler.Value = UpscalerType.FSR3;
                Assert.StartsWith("Bilinear", Game.Restart());
                File.Delete(bundle);
            }
            string log = Game.LogSince(mark);
            Assert.Contains("FSR 4: shader 'outwardfsr4_prepare' non presente nel bundle", log);
            Assert.Contains("FSR: mancano shader essenziali nel bundle.", log);
            // Restarts on the restored bundle so the plugin is not left with upscalers off.
            Game.Restart();
        }

        [Fact]
        public void PostFxSplit_FiltersEachLayerOnlyWhileSplit()
        {
            Game.Fresh();
            var mainLayer = Game.Camera.GetComponent<PostProcessLayer>();
            Assert.True(mainLayer.GetSettings<Bloom>().enabled.value);
            // While post-processing runs at full resolution, Bloom is switched off on the game
            // camera's own layer, and it comes back once the option is cleared.
            Plugin.FullResPostFx.Value = true;
            Game.Frames(2);
            Assert.False(mainLayer.GetSettings<Bloom>().enabled.value);
            Plugin.FullResPostFx.Value = false;
            Game.Frames(2);
            Assert.True(mainLayer.GetSettings<Bloom>().enabled.value);

            // Without an enabled layer on the game camera the option is ignored.
            mainLayer.enabled = false;
            int mark = Game.Mark();
            Plugin.FullResPostFx.Value = true;
            Game.Frames(2);
            Assert.Contains("il gioco non usa PPv2 su questa telecamera, opzione ignorata.", Game.LogSince(mark));
            Assert.Null(Camera.allCameras.Single(c => c.name == "OutwardFSR_Presenter").GetComponent<PostProcessLayer>());
            mainLayer.enabled = true;
        }

        [Fact]
        public void MipBias_ComputesPerModeAndNeverStacks()
        {
            // Moderate gives log2(1280/1920) ≈ -0.585. AMD gives that minus one, -1.585, but gives
            // 0 at equal widths. At 240 it gives -3 where log2 minus one would be -4, so -3 is the
            // lowest value checked.
            Assert.Equal(0f, MipBias.Compute(MipBiasMode.Off, 1280, 1920));
            Assert.Equal(0f, MipBias.Compute(MipBiasMode.AMD, 1920, 1920));
            Assert.Equal(-0.585f, MipBias.Compute(MipBiasMode.Moderate, 1280, 1920), 3);
            Assert.Equal(-1.585f, MipBias.Compute(MipBiasMode.AMD, 1280, 1920), 3);
            Assert.Equal(-3f, MipBias.Compute(MipBiasMode.AMD, 240, 1920));

            Game.Fresh();
            Texture2D ground = Game.Textures().First();
            Plugin.FsrQuality.Value = QualityPreset.Performance;
            Game.Frames(2);
            // -1 equals log2(960/1920), the width ratio of Performance. Going back to NativeAA
            // must give exactly 0, which shows the bias is set from scratch and never added to the
            // previous one.
            Assert.Equal(-1f, ground.mipMapBias, 3);
            Plugin.FsrQuality.Value = QualityPreset.NativeAA;
            Game.Frames(2);
            Assert.Equal(0f, ground.mipMapBias);
        }

        [Fact]
        public void Recommended_KeepsKeysLanguageAndInternalAndNeedsTheSecondClickInTime()
        {
            Game.Fresh();
            // Italian is chosen so the button labels match the clicked text. F10 and sharpness 0.2
            // are the values the reset must keep and replace.
            Plugin.Language.Value = MenuLanguage.Italiano;
            Plugin.ToggleKey.Value = new KeyboardShortcut(KeyCode.F10);
            Plugin.FsrSharpness.Value = 0.2f;
            Game.OpenWindow();
            Game.Click("Ripristina impostazioni consigliate");
            // Five seconds at 60 frames each lets the first click's confirmation lapse, so the
            // next click only asks again and sharpness stays 0.2.
            Game.Frames(60 * 5);
            Game.Click("Ripristina impostazioni consigliate");
            Assert.Equal(0.2f, Plugin.FsrSharpness.Value);
            // The confirming click applies the recommended sharpness of 0.6, keeps the language
            // and toggle key, and writes the settings revision to the config file.
            Game.Click("Clicca di nuovo per confermare");
            Assert.Equal(0.6f, Plugin.FsrSharpness.Value);
            Assert.Equal(MenuLanguage.Italiano, Plugin.Language.Value);
            Assert.Equal(KeyCode.F10, Plugin.ToggleKey.Value.MainKey);
            Assert.Contains("Settings revision = 1", File.ReadAllText(Game.ConfigFile));
            Game.CloseWindow();
            // Puts the default F9 back, which the frame-stats test presses.
            Plugin.ToggleKey.Value = new KeyboardShortcut(KeyCode.F9);
        }

        [Fact]
        public void Migration_RunsOnceFromTheStartCommand()
        {
            string game = Path.Combine(Game.Root, "second-game");
            string cfg = Path.Combine(game, "BepInEx", "config", Plugin.Guid + ".cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(cfg));
            // A config with no settings revision and full-resolution post-processing on. The first
            // launch must turn the option off and write revision 1.
            File.WriteAllText(cfg, "[2. Advanced]\nFull-resolution post-processing = true\n");
            string output = RunExample(game, "frames 2\n");
            Assert.Contains("Outward FSR 1.0.6 caricato", output);
            Assert.Contains("Full-resolution post-processing = false", File.ReadAllText(cfg));
            // Turning the option back on by hand must survive the second launch, because the
            // revision already written stops the migration from running again.
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("Full-resolution post-processing = false", "Full-resolution post-processing = true"));
            RunExample(game, "frames 2\n");
            Assert.Contains("Full-resolution post-processing = true", File.ReadAllText(cfg));
            Assert.Contains("Settings revision = 1", File.ReadAllText(cfg));
        }

        private static string RunExample(string game, string input)
        {
            var start = new ProcessStartInfo("dotnet", "\"" + typeof(Host).Assembly.Location + "\" \"" + game + "\"")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
            };
            using (Process p = Process.Start(start))
            {
                p.StandardInput.Write(input);
                // Closing standard input ends the command stream. Output is read to the end before
                // waiting, so the child cannot block on a full pipe. The run gets up to 60
                // seconds.
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000));
                Assert.Equal(0, p.ExitCode);
                return output;
            }
        }

        [Fact]
        public void Language_AutoFollowsTheSystemLanguage()
        {
            Game.Fresh();
            CultureInfo before = CultureInfo.CurrentUICulture;
            try
            {
                // it-CH counts as Italian through its language, and fr-FR falls back to English.
                // English forced by the setting wins over an Italian culture.
                CultureInfo.CurrentUICulture = new CultureInfo("it-CH");
                Plugin.Language.Value = MenuLanguage.Auto;
                Assert.Equal("it", Plugin.L("en", "it"));
                Plugin.Language.Value = MenuLanguage.English;
                Assert.Equal("en", Plugin.L("en", "it"));
                CultureInfo.CurrentUICulture = new CultureInfo("fr-FR");
                Plugin.Language.Value = MenuLanguage.Auto;
                Assert.Equal("en", Plugin.L("en", "it"));
            }
            finally
            {
                CultureInfo.CurrentUICulture = before;
            }
        }

        [Fact]
        public void FrameStats_StartsOverWithWarmUpWhenTheStateChangesAndCountsSpikes()
        {
            Game.Fresh();
            Plugin.FrameStatsEnabled.Value = true;
            int mark = Game.Mark();
            // Eight seconds with upscaling on, then F9 and twelve seconds with it off, must
            // produce no report. The single 0.1 s frame is more than twice the 1/60 s average, so
            // it counts as one spike. The report that follows is for upscaling OFF only.
            Game.Frames(60 * 8);
            Game.Press(KeyCode.F9);
            Game.Frames(60 * 12);
            Assert.DoesNotContain("[frame time]", Game.LogSince(mark));
            EngineHost.TimeStep = 0.1f;
            Game.Frames(1);
            EngineHost.TimeStep = 1f / 60f;
            Game.Frames(60 * 2);
            string log = Game.LogSince(mark);
            Assert.Contains("[frame time] upscaling OFF", log);
            Assert.Contains("scatti (>2x media) 1 |", log);
            Assert.DoesNotContain("upscaling ON", log);
        }

        [Fact]
        public void ParticleMask_DrawsNearCharactersEachFrameAndFarOnesAtRefresh()
        {
            Game.Fresh();
            // A fresh scene draws 4 meshes. A character placed 3 units away adds 2 more from the
            // next frame on.
            Assert.Equal(4, DrawnMeshes());
            GameObject guard = Host.AddCharacter("Guard", new Vector3(0f, 0f, 3f));
            Game.Frames(1);
            Assert.Equal(6, DrawnMeshes());
            Transform bandit = UnityEngine.Object.FindObjectsOfType<Character>().Single(c => c.name == "Bandit").transform;
            bandit.position = new Vector3(0f, 0f, 60f);
            // The first frame applies the move. The ten after it let the far Bandit drop out at
            // the refresh, so the count is back to 4 while Guard is still present.
            Game.Frames(1);
            Game.Frames(10);
            Assert.Equal(4, DrawnMeshes());
            // With Guard destroyed and Bandit back at 20 units, the count after ten frames is
            // again 4.
            UnityEngine.Object.Destroy(guard);
            bandit.position = new Vector3(0f, 0f, 20f);
            Game.Frames(10);
            Assert.Equal(4, DrawnMeshes());
        }

        private static int DrawnMeshes()
        {
            // Counts the DrawMesh commands in the game camera's AfterForwardAlpha buffers.
            return Game.Commands(Game.Camera, CameraEvent.AfterForwardAlpha).Count(c => c.Name == "DrawMesh");
        }

        [Fact]
        public void StableBloom_HistoryStartsOverAfterAChangeAndGoesWithUpscaling()
        {
            Game.Fresh();
            // The flag is 0 in steady state. A screen size change sets it to 1 for one frame.
            // Turning stabilisation off and on also restarts the history. Turning scaling off
            // releases the history within two frames.
            Assert.Equal(0f, Restarted());
            EngineHost.SetScreen(1280, 720);
            Game.Frames(1);
            Assert.Equal(1f, Restarted());
            Game.Frames(1);
            Assert.Equal(0f, Restarted());
            Plugin.BloomStab.Value = false;
            Game.Frames(1);
            Plugin.BloomStab.Value = true;
            Game.Frames(1);
            Assert.Equal(1f, Restarted());
            Plugin.ScalingEnabled.Value = false;
            Game.Frames(2);
            Assert.Null(Game.BloomHistory);
        }

        /// <summary>The stable bloom's restart flag in this frame's dispatch.</summary>
        private static float Restarted()
        {
            return Game.BloomParams(Game.Commands(Game.Camera, CameraEvent.BeforeImageEffects)).y;
        }
    }
}

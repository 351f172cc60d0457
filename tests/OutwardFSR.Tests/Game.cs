using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using OutwardFSR.Example;
using UnityEngine;
using UnityEngine.Rendering;
using FidelityFX.FSR3;
using Xunit;

// The plugin and the engine keep static state: every test plays the same game, one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OutwardFSR.Tests
{
    /// <summary>
    /// The game as the example host starts it, once for all tests, in a fresh folder whose config
    /// file holds a revision-0 setting; plus the log lines and a few ways in.
    /// </summary>
    internal static class Game
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "OutwardFSR.Tests." + Environment.ProcessId);
        public static readonly List<string> Log = new List<string>();
        public static Camera Camera;
        public static bool FullResAtStart;
        private static bool _started;

        private sealed class Listener : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs e) { lock (Log) Log.Add(e.ToString()); }
            public void Dispose() { }
        }

        /// <summary>
        /// Installs the game before any test runs, and binds the tests' references to the plugin
        /// to the copy that BepInEx loads from the game folder.
        /// </summary>
        [ModuleInitializer]
        internal static void Install()
        {
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            // A config file from before the settings revision, with full-resolution
            // post-processing on: the migration turns it off.
            File.WriteAllText(ConfigFile, "[2. Advanced]\nFull-resolution post-processing = true\n");
            Host.Install(Root);
            AssemblyLoadContext.Default.Resolving += (context, name) =>
                name.Name == "OutwardFSR" ? context.LoadFromAssemblyPath(Path.Combine(PluginDir, "OutwardFSR.dll")) : null;
        }

        public static string PluginDir => Host.PluginDir(Root);
        public static string ConfigFile => Path.Combine(Root, "BepInEx", "config", Plugin.Guid + ".cfg");

        /// <summary>
        /// Starts the game on first use, then puts every setting back to its default with
        /// upscaling on and the screen at 1920x1080, and runs a few frames.
        /// </summary>
        public static void Fresh()
        {
            if (!_started)
            {
                _started = true;
                BepInEx.Logging.Logger.Listeners.Add(new Listener());
                Camera = Host.Start(Root);
                FullResAtStart = Plugin.FullResPostFx.Value;
            }
            EngineHost.SetScreen(1920, 1080);
            EngineHost.GraphicsDeviceType = GraphicsDeviceType.Direct3D11;
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> kv in Config)
                if (kv.Key.Section != "Internal" && kv.Value.SettingType != typeof(KeyboardShortcut))
                    kv.Value.BoxedValue = kv.Value.DefaultValue;
            Plugin.Language.Value = MenuLanguage.English;
            Frames(3);
        }

        public static ConfigFile Config => PluginInstance.Config;

        public static Plugin PluginInstance => (Plugin)BepInEx.Bootstrap.Chainloader.PluginInfos[Plugin.Guid].Instance;

        public static void Frames(int n) { EngineHost.RunFrames(n); }

        public static void Press(KeyCode key) { EngineHost.PressKey(key); Frames(1); }

        public static void Click(string label) { EngineHost.Click(label); Frames(1); }

        public static int Mark() { lock (Log) return Log.Count; }

        /// <summary>The log lines since the mark, one string.</summary>
        public static string LogSince(int mark) { lock (Log) return string.Join("\n", Log.Skip(mark)); }

        public static LowResRenderer Renderer => LowResController.Active;

        public static T Field<T>(object target, string name)
        {
            Type type = target as Type ?? target.GetType();
            FieldInfo f = type.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            return (T)f.GetValue(target is Type ? null : target);
        }

        public static void SetField(Type type, string name, object value)
        {
            FieldInfo f = type.GetField(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            if (f != null) { f.SetValue(null, value); return; }
            type.GetProperty(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).SetValue(null, value);
        }

        /// <summary>
        /// Forgets what the plugin found out once per session about FSR 4 and the shader bundle,
        /// as after a restart of the game, so a test can change what is installed.
        /// </summary>
        public static void ForgetUpscalers()
        {
            SetField(typeof(Fsr4Native), "_attempted", false);
            SetField(typeof(Fsr4Native), "Failed", false);
            foreach (string f in new[] { "_attempted", "_prepareAttempted", "_depthStabAttempted", "_bloomStabAttempted" })
                SetField(typeof(FsrShaders), f, false);
            SetField(typeof(FsrShaders), "_shaders", null);
            SetField(typeof(FsrShaders), "_bundle", null);
        }

        /// <summary>The names of the commands recorded into a camera's buffers at that event.</summary>
        public static List<CommandBuffer.Command> Commands(Camera cam, CameraEvent ev)
        {
            return cam.GetCommandBuffers(ev).SelectMany(b => b.Commands).ToList();
        }

        /// <summary>The compute shaders dispatched by a list of commands, by name, in order.</summary>
        public static List<string> Dispatches(IEnumerable<CommandBuffer.Command> commands)
        {
            return commands.Where(c => c.Name == "DispatchCompute").Select(c => ((ComputeShader)c.Args[0]).name).ToList();
        }
        /// <summary>Moves a file of the installed plugin away until disposed.</summary>
        public static IDisposable Without(string file)
        {
            string path = Path.Combine(PluginDir, file);
            File.Move(path, path + ".off");
            return new Undo(() => File.Move(path + ".off", path, true));
        }

        private sealed class Undo : IDisposable
        {
            private readonly Action _undo;
            public Undo(Action undo) { _undo = undo; }
            public void Dispose() { _undo(); }
        }

        /// <summary>Starts the upscaling anew, as in a new session, and returns its status.</summary>
        public static string Restart()
        {
            ForgetUpscalers();
            LowResController.Detach();
            Frames(2);
            return Plugin.CurrentStatus();
        }

        /// <summary>The example scene's textures with mipmaps.</summary>
        public static IEnumerable<Texture2D> Textures()
        {
            return Resources.FindObjectsOfTypeAll<Texture2D>().Where(t => t.name.StartsWith("Ground "));
        }

        /// <summary>The compute passes in the upscaler's buffer on the game camera.</summary>
        public static List<string> FsrPasses() { return Dispatches(Commands(Camera, CameraEvent.AfterImageEffects)); }

        public static Fsr3Upscaler.InitializationFlags FsrFlags()
        {
            return Field<Fsr3Upscaler.InitializationFlags>(Field<Fsr3UpscalerContext>(Renderer, "_context"), "_flags");
        }

        public static RenderTexture BloomHistory => Field<RenderTexture>(typeof(BloomStab), "_history");

        /// <summary>The _Params vector of the stable bloom's dispatch.</summary>
        public static Vector4 BloomParams(List<CommandBuffer.Command> commands)
        {
            return (Vector4)commands.Last(c => c.Name == "SetComputeVectorParam"
                && ((ComputeShader)c.Args[0]).name == "outwardfsr_bloom_stab").Args[2];
        }

        public static void OpenWindow()
        {
            if (!WindowShown) Press(KeyCode.F5);
            Frames(1);
        }

        public static void CloseWindow()
        {
            if (WindowShown) Press(KeyCode.F5);
        }

        /// <summary>The settings window plugin's DisplayingWindow.</summary>
        private static bool WindowShown
        {
            get
            {
                BaseUnityPlugin window = BepInEx.Bootstrap.Chainloader.PluginInfos.Values
                    .Single(p => p.Instance.GetType().FullName == "ConfigurationManager.ConfigurationManager").Instance;
                return (bool)window.GetType().GetProperty("DisplayingWindow").GetValue(window);
            }
        }

        public static string ReadBepInEx(string file) { return File.ReadAllText(Path.Combine(Root, "BepInEx", file)); }

        /// <summary>Width and height from a PNG file's header.</summary>
        public static int[] PngSize(string file)
        {
            byte[] png = File.ReadAllBytes(Path.Combine(Root, "BepInEx", file));
            Assert.Equal(0x89, png[0]);
            return new[] { BigEndian(png, 16), BigEndian(png, 20) };
        }

        private static int BigEndian(byte[] b, int at) { return b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3]; }

        /// <summary>Destroys the plugin's component, as when the game quits.</summary>
        public static void RemovePlugin() { UnityEngine.Object.DestroyImmediate(PluginInstance); }

        /// <summary>Loads the plugin again onto the manager object.</summary>
        public static void AddPlugin()
        {
            Plugin plugin = BepInEx.Bootstrap.Chainloader.ManagerObject.AddComponent<Plugin>();
            typeof(BepInEx.PluginInfo).GetProperty("Instance").SetValue(BepInEx.Bootstrap.Chainloader.PluginInfos[Plugin.Guid], plugin);
            Frames(2);
        }
    }
}

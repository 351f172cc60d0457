// The example host: it does the part of the game and of BepInEx that the plugin needs, on the
// stand-ins in stubs/. It installs the built plugin into a game folder, loads it through the
// chainloader, builds a small scene and plays frames from commands read on standard input.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using Object = UnityEngine.Object;

namespace OutwardFSR.Example
{
    public static class Host
    {
        private static readonly string[] AmdDlls = { "amd_fidelityfx_loader_dx12.dll", "amd_fidelityfx_upscaler_dx12.dll" };

        public static string PluginDir(string game)
        {
            return Path.Combine(game, "BepInEx", "plugins", "OutwardFSR");
        }

        /// <summary>
        /// Copies what the build put beside this program into the game folder: the plugin with
        /// its shader bundle and the FSR 4 native stand-in, empty files named like AMD's DLLs, and
        /// the settings window plugin. The config folder is left as it is.
        /// </summary>
        public static void Install(string game)
        {
            string payload = Path.Combine(AppContext.BaseDirectory, "install");
            string dir = PluginDir(game);
            Directory.CreateDirectory(dir);
            foreach (string file in Directory.GetFiles(Path.Combine(payload, "OutwardFSR")))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)), true);
            foreach (string dll in AmdDlls)
                File.WriteAllBytes(Path.Combine(dir, dll), new byte[0]);
            File.Copy(Path.Combine(payload, "ConfigurationManager.dll"),
                Path.Combine(game, "BepInEx", "plugins", "ConfigurationManager.dll"), true);
        }

        /// <summary>
        /// The operating system's loader part: the plugin's kernel32 and OutwardFSR4Native imports
        /// go to the native stand-in beside the plugin.
        /// </summary>
        private static void MapNativeImports(Assembly assembly)
        {
            if (assembly.GetName().Name != "OutwardFSR") return;
            NativeLibrary.SetDllImportResolver(assembly, (name, asm, searchPath) =>
            {
                if (name != "kernel32" && name != "OutwardFSR4Native") return IntPtr.Zero;
                string native = Path.Combine(Path.GetDirectoryName(asm.Location), "OutwardFSR4Native.dll");
                return File.Exists(native) ? NativeLibrary.Load(native) : IntPtr.Zero;
            });
        }

        /// <summary>
        /// Starts the installed game: loads the game's classes, runs the chainloader,
        /// builds the scene and raises the scene load. Returns the main camera.
        /// </summary>
        public static Camera Start(string game)
        {
            AppDomain.CurrentDomain.AssemblyLoad += (s, e) => MapNativeImports(e.LoadedAssembly);
            foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies()) MapNativeImports(loaded);
            RuntimeHelpers.RunClassConstructor(typeof(Character).TypeHandle);
            Chainloader.Initialize(game);
            Chainloader.Start();
            Camera cam = BuildScene();
            EngineHost.LoadScene("Example");
            return cam;
        }

        /// <summary>
        /// A main camera with the post-processing layer and the sky effects, a global volume,
        /// textures with mipmaps, a character near the camera with its effects, one far away,
        /// and the interface canvas.
        /// </summary>
        public static Camera BuildScene()
        {
            var camGo = new GameObject("Main Camera") { tag = "MainCamera" };
            Camera cam = camGo.AddComponent<Camera>();
            cam.allowHDR = true;
            var layer = camGo.AddComponent<PostProcessLayer>();
            layer.Init(ScriptableObject.CreateInstance<PostProcessResources>());
            layer.volumeLayer = 1;
            layer.antialiasingMode = PostProcessLayer.Antialiasing.SubpixelMorphologicalAntialiasing;
            camGo.AddComponent<TOD_Scattering>();
            camGo.AddComponent<TOD_Rays>();

            var volume = new GameObject("Global Volume").AddComponent<PostProcessVolume>();
            volume.isGlobal = true;
            volume.sharedProfile = ScriptableObject.CreateInstance<PostProcessProfile>();
            Bloom bloom = volume.sharedProfile.AddSettings<Bloom>();
            bloom.enabled.Override(true);
            bloom.intensity.Override(2f);
            volume.sharedProfile.AddSettings<ColorGrading>().enabled.Override(true);
            volume.sharedProfile.AddSettings<Vignette>().enabled.Override(true);
            volume.sharedProfile.AddSettings<AutoExposure>().enabled.Override(true);
            volume.sharedProfile.AddSettings<AmbientOcclusion>().enabled.Override(true);

            for (int i = 0; i < 3; i++)
                new Texture2D(512, 512, TextureFormat.RGBA32, true) { name = "Ground " + i };

            AddCharacter("Player", new Vector3(0f, 0f, 5f));
            AddCharacter("Bandit", new Vector3(0f, 0f, 20f));

            var hud = new GameObject("HUD") { layer = 5 };
            hud.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            return cam;
        }

        public static GameObject AddCharacter(string name, Vector3 position)
        {
            var body = new GameObject(name);
            body.transform.position = position;
            body.AddComponent<Character>();
            var transparent = new Material(Shader.Find("Particles/Additive")) { renderQueue = 3000 };

            GameObject fx = Child(body, name + " enchantment");
            ParticleSystem particles = fx.AddComponent<ParticleSystem>();
            (fx.GetComponent<ParticleSystemRenderer>() ?? fx.AddComponent<ParticleSystemRenderer>()).sharedMaterial = transparent;
            particles.Emit(12);

            GameObject trail = Child(body, name + " weapon trail");
            trail.AddComponent<WeaponTrail>();
            trail.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new Vector3[8] };
            trail.AddComponent<MeshRenderer>().sharedMaterial = transparent;

            var glow = new Material(Shader.Find("Standard"));
            glow.EnableKeyword("_EMISSION");
            GameObject blade = Child(body, name + " glowing blade");
            blade.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new Vector3[24] };
            blade.AddComponent<MeshRenderer>().sharedMaterial = glow;
            return body;
        }

        private static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        /// <summary>
        /// Installs when the game folder has no plugin or another build of it, starts, reads
        /// commands until "quit" or the end of input, then destroys the plugin's object.
        /// </summary>
        public static void Main(string[] args)
        {
            string game = Path.GetFullPath(args.Length > 0 ? args[0] : "game");
            string installed = Path.Combine(PluginDir(game), "OutwardFSR.dll");
            string built = Path.Combine(AppContext.BaseDirectory, "install", "OutwardFSR", "OutwardFSR.dll");
            if (!File.Exists(installed) || !File.ReadAllBytes(installed).SequenceEqual(File.ReadAllBytes(built)))
                Install(game);
            Start(game);
            string shown = "";
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string[] words = line.Trim().Split(new[] { ' ' }, 2);
                string arg = words.Length > 1 ? words[1].Trim() : "";
                switch (words[0])
                {
                    case "frames":
                        if (!int.TryParse(arg, out int count)) goto default;
                        // At the game's pace, so that its own threads (the capture's saver) keep up.
                        var clock = System.Diagnostics.Stopwatch.StartNew();
                        for (int i = 1; i <= count; i++)
                        {
                            EngineHost.RunFrame();
                            int ahead = (int)(i * EngineHost.TimeStep * 1000f - clock.ElapsedMilliseconds);
                            if (ahead > 0) System.Threading.Thread.Sleep(ahead);
                            if (EngineHost.GuiText == shown) continue;
                            shown = EngineHost.GuiText;
                            Console.WriteLine("[screen, frame " + Time.frameCount + "]"
                                + string.Concat(shown.Split('\n').Select(l => "\n  | " + l)));
                        }
                        break;
                    case "key":
                        if (!Enum.TryParse(arg, true, out KeyCode key)) goto default;
                        EngineHost.PressKey(key);
                        break;
                    case "click":
                        EngineHost.Click(arg);
                        break;
                    case "screen":
                        string[] size = arg.Split('x');
                        if (size.Length != 2 || !int.TryParse(size[0], out int width) || !int.TryParse(size[1], out int height))
                            goto default;
                        EngineHost.SetScreen(width, height);
                        break;
                    case "set":
                        // The settings window's edit: the entry takes the text, saves and raises SettingChanged.
                        string[] pair = arg.Split(new[] { '=' }, 2);
                        if (pair.Length != 2) goto default;
                        ConfigEntryBase entry = Chainloader.PluginInfos.Values.Where(p => p.Instance != null)
                            .SelectMany(p => p.Instance.Config).Select(kv => kv.Value)
                            .FirstOrDefault(e => e.Definition.Key == pair[0].Trim());
                        if (entry == null) Console.WriteLine("No loaded plugin has a setting named '" + pair[0].Trim() + "'");
                        else entry.SetSerializedValue(pair[1].Trim());
                        break;
                    case "scene":
                        // A single-mode load: the scene's objects go, the scene is built anew, then sceneLoaded.
                        EngineHost.UnloadScene();
                        BuildScene();
                        EngineHost.LoadScene(arg);
                        break;
                    case "":
                        break;
                    default:
                        Console.WriteLine("Not understood: " + line + " (frames N, key NAME, click TEXT, screen WxH, "
                            + "set KEY = VALUE, scene NAME, quit)");
                        break;
                }
            }
            Object.DestroyImmediate(Chainloader.ManagerObject);
        }
    }
}

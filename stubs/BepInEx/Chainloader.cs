// Stand-in for BepInEx 5 (BepInEx.Bootstrap.Chainloader): sets up the folders and default log
// listeners, then loads every plugin dll under BepInEx/plugins onto one manager object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;
using Object = UnityEngine.Object;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static ManualLogSource _log;

        /// <summary>
        /// Loaded plugins by GUID.
        /// </summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Stand-in only (BepInEx does this at game start): sets the game folder, makes the
        /// BepInEx folders, empties LogOutput.log and installs the console and disk listeners.
        /// </summary>
        public static void Initialize(string gameRoot)
        {
            Paths.SetGameRoot(gameRoot);
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            string logPath = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
            File.WriteAllText(logPath, "");
            Logger.Listeners.Add(new ConsoleLogListener());
            Logger.Listeners.Add(new DiskLogListener(logPath));
            _log = Logger.CreateLogSource("BepInEx");
        }

        /// <summary>
        /// Loads every managed dll under the plugin folder and adds each plugin class found as a
        /// component of the manager object (its Awake runs there).
        /// </summary>
        public static void Start()
        {
            ManagerObject = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(ManagerObject);
            string[] files = Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories);
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                Assembly assembly;
                try
                {
                    assembly = Load(file);
                }
                catch (BadImageFormatException)
                {
                    // Native dlls (the FSR 4 bridge, AMD's) are not plugins.
                    continue;
                }
                foreach (Type type in assembly.GetTypes())
                {
                    var metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                    if (type.IsAbstract || metadata == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    _log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
                    try
                    {
                        var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                        plugin.Info.Location = file;
                        PluginInfos[metadata.GUID] = plugin.Info;
                    }
                    catch (Exception ex)
                    {
                        _log.LogError($"Error loading [{metadata.Name} {metadata.Version}]: {ex}");
                    }
                }
            }
        }

        // An assembly already loaded under the same simple name is used instead of a second copy.
        private static Assembly Load(string file)
        {
            string name = AssemblyName.GetAssemblyName(file).Name;
            Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
            return loaded ?? Assembly.LoadFrom(file);
        }
    }
}

// Stand-in for the Unity engine (UnityEngine): the frame loop with its messages and coroutines, and
// the engine's globals (Time, Input, Screen, SystemInfo, QualitySettings, Application, Debug).
// The EngineHost class exists only in the stand-in: it is the host's handle on the engine, which
// in the real game runs the loop itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineHost
    {
        /// <summary>
        /// Fixed time step: every frame advances the time by this much.
        /// </summary>
        public static float TimeStep { get; set; } = 1f / 60f;

        public static GraphicsDeviceType GraphicsDeviceType { get; set; } = GraphicsDeviceType.Direct3D11;

        public static bool SupportsComputeShaders { get; set; } = true;

        /// <summary>
        /// The text drawn by OnGUI in the last frame, one item a line, in draw order.
        /// </summary>
        public static string GuiText { get; private set; } = "";

        internal static int ScreenWidth = 1920;
        internal static int ScreenHeight = 1080;
        internal static int FrameCount;
        internal static float Now;
        internal static readonly List<Object> PendingDestroy = new List<Object>();

        private static readonly HashSet<KeyCode> s_PendingKeys = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_Keys = new HashSet<KeyCode>();
        private static readonly List<string> s_PendingClicks = new List<string>();
        private static readonly List<string> s_Clicks = new List<string>();
        private static readonly List<string> s_GuiLines = new List<string>();
        private static bool s_InGui;
        private static readonly List<Routine> s_Routines = new List<Routine>();
        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> s_Messages =
            new Dictionary<Type, Dictionary<string, MethodInfo>>();

        /// <summary>
        /// A running coroutine and what it waits on.
        /// </summary>
        private sealed class Routine
        {
            public MonoBehaviour Owner;
            public IEnumerator Body;
            public object Wait;
            /// <summary>Frame of the last yield.</summary>
            public int Frame;
            public Coroutine Handle;
        }

        public static void SetScreen(int width, int height)
        {
            ScreenWidth = width;
            ScreenHeight = height;
        }

        /// <summary>
        /// The key is down in the next frame only.
        /// </summary>
        public static void PressKey(KeyCode key)
        {
            s_PendingKeys.Add(key);
        }

        /// <summary>
        /// In the next frame, a GUI button with exactly this text returns true (once).
        /// </summary>
        public static void Click(string label)
        {
            s_PendingClicks.Add(label);
        }

        /// <summary>
        /// The first half of a single-mode scene load: every root game object not kept with
        /// DontDestroyOnLoad is destroyed, with its children.
        /// </summary>
        public static void UnloadScene()
        {
            foreach (Object o in Object.Live.ToArray())
            {
                var go = o as GameObject;
                if (go != null && !go.IsDestroyed && go.transform.parent == null && !go.KeptOnLoad)
                    Object.DestroyImmediate(go);
            }
        }

        public static void LoadScene(string name)
        {
            SceneManager.Load(name);
        }

        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++) RunFrame();
        }

        /// <summary>
        /// One frame: input, Start and Update, coroutines, LateUpdate, cameras, OnGUI, end of frame
        /// (coroutines and readbacks), destroyed objects removed, time advanced.
        /// </summary>
        public static void RunFrame()
        {
            FrameCount++;
            s_Keys.Clear();
            s_Keys.UnionWith(s_PendingKeys);
            s_PendingKeys.Clear();
            s_Clicks.Clear();
            s_Clicks.AddRange(s_PendingClicks);
            s_PendingClicks.Clear();

            // Behaviours made during this frame wait for the next one.
            List<MonoBehaviour> behaviours = LiveBehaviours();
            foreach (MonoBehaviour b in behaviours)
            {
                if (b.Started || b.IsDestroyed || !b.isActiveAndEnabled) continue;
                b.Started = true;
                object result = Invoke(b, "Start");
                var routine = result as IEnumerator;
                if (routine != null) StartCoroutine(b, routine);
            }
            foreach (MonoBehaviour b in behaviours)
            {
                if (b.Started) Send(b, "Update");
            }
            ResumeCoroutines(false);
            foreach (MonoBehaviour b in behaviours)
            {
                if (b.Started) Send(b, "LateUpdate");
            }

            Camera.RenderAll();

            s_GuiLines.Clear();
            s_InGui = true;
            try
            {
                foreach (MonoBehaviour b in behaviours) Send(b, "OnGUI");
            }
            finally
            {
                s_InGui = false;
            }
            GuiText = string.Join("\n", s_GuiLines);

            ResumeCoroutines(true);
            AsyncGPUReadback.CompleteAll();

            for (int i = 0; i < PendingDestroy.Count; i++) Object.DestroyImmediate(PendingDestroy[i]);
            PendingDestroy.Clear();
            s_Keys.Clear();
            s_Clicks.Clear();
            Now += TimeStep;
        }

        private static List<MonoBehaviour> LiveBehaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (Object o in Object.Live)
            {
                var b = o as MonoBehaviour;
                if (b != null) list.Add(b);
            }
            return list;
        }

        internal static bool KeyDown(KeyCode key)
        {
            return s_Keys.Contains(key);
        }

        /// <summary>
        /// Adds a drawn text to the frame's GUI text, while OnGUI runs.
        /// </summary>
        internal static void GuiItem(string text)
        {
            if (s_InGui) s_GuiLines.Add(text ?? "");
        }

        /// <summary>
        /// Draws a button; true when the host clicked this label for this frame.
        /// </summary>
        internal static bool GuiButton(string text)
        {
            GuiItem(text);
            return s_InGui && s_Clicks.Remove(text ?? "");
        }

        /// <summary>
        /// Calls the message on a behaviour that is enabled and on an active object.
        /// </summary>
        internal static void Send(Component target, string message, params object[] args)
        {
            var b = target as Behaviour;
            if (b == null || !b.isActiveAndEnabled) return;
            Invoke(b, message, args);
        }

        /// <summary>
        /// Calls the message (a private or public method of that name and argument count, on the
        /// type or a base type) through reflection, so a method patched by Harmony runs its
        /// patch. An exception is written to Console.Error and swallowed, as Unity logs it.
        /// Returns what the method returned, or null.
        /// </summary>
        internal static object Invoke(object target, string message, params object[] args)
        {
            MethodInfo m = FindMessage(target.GetType(), message, args.Length);
            if (m == null) return null;
            try
            {
                return m.Invoke(target, args.Length == 0 ? null : args);
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine(e.InnerException ?? e);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
            }
            return null;
        }

        private static MethodInfo FindMessage(Type type, string message, int argCount)
        {
            Dictionary<string, MethodInfo> byName;
            if (!s_Messages.TryGetValue(type, out byName))
            {
                byName = new Dictionary<string, MethodInfo>();
                s_Messages[type] = byName;
            }
            MethodInfo found;
            if (byName.TryGetValue(message, out found)) return found;
            const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                       BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && found == null; t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(Flags))
                {
                    if (m.Name == message && m.GetParameters().Length == argCount)
                    {
                        found = m;
                        break;
                    }
                }
            }
            byName[message] = found;
            return found;
        }

        /// <summary>
        /// The behaviour's object became active, or the behaviour enabled: Awake the first time,
        /// then OnEnable if it is enabled.
        /// </summary>
        internal static void Activate(Behaviour b)
        {
            if (!b.Awoken)
            {
                b.Awoken = true;
                Invoke(b, "Awake");
            }
            if (!b.IsDestroyed && b.isActiveAndEnabled) Invoke(b, "OnEnable");
        }

        /// <summary>
        /// The object and its children with their own flag set became active or inactive.
        /// Deactivation calls OnDisable and stops the coroutines.
        /// </summary>
        internal static void ActivationChanged(GameObject go, bool active)
        {
            foreach (Component c in go.m_Components.ToArray())
            {
                var b = c as Behaviour;
                if (b == null || b.IsDestroyed) continue;
                if (active)
                {
                    Activate(b);
                }
                else
                {
                    if (b.enabled && b.Awoken) Invoke(b, "OnDisable");
                    var mb = b as MonoBehaviour;
                    if (mb != null) StopCoroutines(mb);
                }
            }
            foreach (Transform child in go.transform.m_Children.ToArray())
            {
                if (child.gameObject.activeSelf) ActivationChanged(child.gameObject, active);
            }
        }

        /// <summary>
        /// A behaviour is being destroyed: OnDisable if it was running, OnDestroy if it woke up.
        /// </summary>
        internal static void Teardown(Behaviour b)
        {
            if (b.Awoken && b.isActiveAndEnabled) Invoke(b, "OnDisable");
            if (b.Awoken) Invoke(b, "OnDestroy");
            var mb = b as MonoBehaviour;
            if (mb != null) StopCoroutines(mb);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator body)
        {
            var r = new Routine { Owner = owner, Body = body, Handle = new Coroutine() };
            if (Step(r) && !r.Handle.Done) s_Routines.Add(r);
            return r.Handle;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Routine r in s_Routines)
            {
                if (ReferenceEquals(r.Owner, owner)) r.Handle.Done = true;
            }
        }

        /// <summary>
        /// Runs the routine to its next yield; false when it ended or threw.
        /// </summary>
        private static bool Step(Routine r)
        {
            try
            {
                if (!r.Body.MoveNext())
                {
                    r.Handle.Done = true;
                    return false;
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                r.Handle.Done = true;
                return false;
            }
            r.Wait = r.Body.Current;
            r.Frame = FrameCount;
            return true;
        }

        /// <summary>
        /// After Update: routines that yielded null (or another wait) in an earlier frame. At the
        /// end of the frame: routines waiting on WaitForEndOfFrame.
        /// </summary>
        private static void ResumeCoroutines(bool endOfFrame)
        {
            foreach (Routine r in s_Routines.ToArray())
            {
                if (r.Handle.Done) continue;
                if (r.Owner == null)
                {
                    r.Handle.Done = true;
                    continue;
                }
                if ((r.Wait is WaitForEndOfFrame) != endOfFrame) continue;
                if (!endOfFrame && r.Frame >= FrameCount) continue;
                var inner = r.Wait as Coroutine;
                if (inner != null && !inner.Done) continue;
                Step(r);
            }
            s_Routines.RemoveAll(r => r.Handle.Done);
        }
    }

    public class YieldInstruction
    {
    }

    /// <summary>
    /// Handle of a running coroutine; another coroutine can yield it to wait for its end.
    /// </summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal bool Done;

        internal Coroutine()
        {
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    /// <summary>
    /// The frame loop's clock: it starts at 0 and advances by EngineHost.TimeStep each frame.
    /// </summary>
    public static class Time
    {
        public static float time { get { return EngineHost.Now; } }
        public static float unscaledTime { get { return EngineHost.Now; } }
        public static float deltaTime { get { return EngineHost.TimeStep; } }
        public static float unscaledDeltaTime { get { return EngineHost.TimeStep; } }
        public static float realtimeSinceStartup { get { return EngineHost.Now; } }

        /// <summary>
        /// Frames started so far: 1 in the first frame.
        /// </summary>
        public static int frameCount { get { return EngineHost.FrameCount; } }
    }

    public static class Input
    {
        /// <summary>
        /// True in the frame after EngineHost.PressKey.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) { return EngineHost.KeyDown(key); }

        /// <summary>
        /// A pressed key is held for that one frame.
        /// </summary>
        public static bool GetKey(KeyCode key) { return EngineHost.KeyDown(key); }
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Pause = 19,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public enum FullScreenMode
    {
        ExclusiveFullScreen = 0,
        FullScreenWindow = 1,
        MaximizedWindow = 2,
        Windowed = 3
    }

    /// <summary>
    /// The screen's size is set by EngineHost.SetScreen (1920x1080 by default).
    /// </summary>
    public static class Screen
    {
        public static int width { get { return EngineHost.ScreenWidth; } }
        public static int height { get { return EngineHost.ScreenHeight; } }
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
    }

    /// <summary>
    /// The graphics device, as set through EngineHost.
    /// </summary>
    public static class SystemInfo
    {
        public static string graphicsDeviceName { get { return "Stand-in GPU"; } }
        public static GraphicsDeviceType graphicsDeviceType { get { return EngineHost.GraphicsDeviceType; } }
        public static string graphicsDeviceVersion { get { return EngineHost.GraphicsDeviceType + " (stand-in)"; } }
        public static bool supportsComputeShaders { get { return EngineHost.SupportsComputeShaders; } }
        public static bool supportsMotionVectors { get { return true; } }

        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) { return true; }

        /// <summary>
        /// Reversed depth on Direct3D, Vulkan and Metal; not on OpenGL.
        /// </summary>
        public static bool usesReversedZBuffer
        {
            get
            {
                GraphicsDeviceType t = EngineHost.GraphicsDeviceType;
                return t == GraphicsDeviceType.Direct3D11 || t == GraphicsDeviceType.Direct3D12 ||
                       t == GraphicsDeviceType.Vulkan || t == GraphicsDeviceType.Metal;
            }
        }
    }

    public static class QualitySettings
    {
        public static string[] names { get { return new[] { "Low", "Medium", "High" }; } }
        public static int antiAliasing { get; set; }
        public static int vSyncCount { get; set; } = 1;

        public static int GetQualityLevel() { return 2; }
    }

    public static class Application
    {
        /// <summary>
        /// The game's data folder, beside the working folder.
        /// </summary>
        public static string dataPath { get { return Path.Combine(Directory.GetCurrentDirectory(), "Game_Data"); } }
        public static bool isPlaying { get { return true; } }
    }

    /// <summary>
    /// The engine's log, written to the console.
    /// </summary>
    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
        public static void LogError(object message) { Console.Error.WriteLine("Error: " + message); }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Direct3D11 = 2,
        Null = 4,
        OpenGLES3 = 11,
        Metal = 16,
        OpenGLCore = 17,
        Direct3D12 = 18,
        Vulkan = 21
    }
}

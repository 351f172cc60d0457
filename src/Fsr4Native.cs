/*
 * Loads the native FSR 4 plugin once, after checking the graphics API and that its DLL and the two
 * FidelityFX DX12 DLLs sit beside this assembly. IsAvailable must succeed before any other member
 * is used: it allocates the unmanaged ring and fetches the render event function. Each frame, Push
 * copies a FrameParams into the next ring slot and returns that pointer for the render thread.
 * Pump forwards queued native log lines and sets Failed for good when the native status turns
 * negative.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace OutwardFSR
{
    // Ponte verso il motore FSR 4 nativo (plugin OutwardFSR4Native.dll).
    // I parametri di ogni frame vengono copiati in memoria non gestita e passati al
    // thread di rendering tramite la funzione di evento esportata dal plugin.
    internal static class Fsr4Native
    {
        /// <summary>
        /// Module name shared by every DllImport below; IsAvailable first loads the file of the
        /// same name by full path, so these imports bind to that already loaded copy.
        /// </summary>
        private const string Dll = "OutwardFSR4Native";

        public const int EventFrame = 1;
        public const int EventRelease = 2;

        /// <summary>
        /// The values 1, 8 and 32 are distinct bits, so they can be combined with a bitwise OR into
        /// one int such as CreateFlags.
        /// </summary>
        public const int FlagHdr = 1;
        public const int FlagDepthInverted = 1 << 3;
        public const int FlagAutoExposure = 1 << 5;

        /// <summary>
        /// The field order and packing must match the native struct byte for byte, because
        /// IsAvailable compares the sizes. In a 64-bit process the four pointers take 32 bytes, the
        /// four sizes 16, the nine floats 36 and the last three ints 12, for 96 bytes. Adding,
        /// removing or retyping a field changes that total, and the plugin is then rejected.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct FrameParams
        {
            public IntPtr Color;
            public IntPtr Depth;
            public IntPtr Motion;
            public IntPtr Output;
            public int RenderW;
            public int RenderH;
            public int DisplayW;
            public int DisplayH;
            public float JitterX;
            public float JitterY;
            public float MvScaleX;
            public float MvScaleY;
            public float FrameTimeMs;
            public float Sharpness;
            public float CameraNear;
            public float CameraFar;
            public float FovY;
            public int Reset;
            public int EnableSharpening;
            public int CreateFlags;
        }

        /// <summary>
        /// _attempted makes IsAvailable run its checks only once; _loaded becomes true only when
        /// every step succeeds and the plugin returns a non-zero event function.
        /// </summary>
        private static bool _attempted;
        private static bool _loaded;
        private static IntPtr _eventFunc;

        // Quattro slot: il thread di rendering puo' restare indietro di un frame rispetto al
        // principale; ognuno legge il suo slot, cosi' gli eventi di frame diversi arrivano intatti.
        private const int RingSize = 4;
        private static IntPtr[] _ring;
        private static int _ringIndex;

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryW(string path);

        [DllImport(Dll)] private static extern IntPtr OFSR4_GetRenderEventFunc();
        [DllImport(Dll)] private static extern int OFSR4_GetStatus();
        [DllImport(Dll)] private static extern int OFSR4_GetVersionName(StringBuilder buffer, int size);
        [DllImport(Dll)] private static extern int OFSR4_PopLog(StringBuilder buffer, int size);
        [DllImport(Dll)] private static extern int OFSR4_GetParamsSize();

        public static bool Failed { get; private set; }
        public static IntPtr EventFunc { get { return _eventFunc; } }

        /// <summary>
        /// After the first call this returns the cached result, and Pump can turn it false by
        /// setting Failed. _attempted is set before any check, so a failed load is never retried
        /// during the session.
        /// </summary>
        public static bool IsAvailable()
        {
            if (_attempted) return _loaded && !Failed;
            _attempted = true;

            // Il motore FSR 4 richiede Direct3D 11: con un'altra API grafica non ha senso caricarlo.
            if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Direct3D11)
            {
                Plugin.Log.LogWarning("FSR 4: richiede DirectX 11 (il gioco usa " + SystemInfo.graphicsDeviceType + ").");
                return false;
            }

            string dir = Path.GetDirectoryName(typeof(Fsr4Native).Assembly.Location) ?? "";

            string native = Path.Combine(dir, "OutwardFSR4Native.dll");
            if (!File.Exists(native))
            {
                Plugin.Log.LogWarning("FSR 4: OutwardFSR4Native.dll non trovata in " + dir + ".");
                return false;
            }

            foreach (string dll in new[] { "amd_fidelityfx_loader_dx12.dll", "amd_fidelityfx_upscaler_dx12.dll" })
            {
                if (!File.Exists(Path.Combine(dir, dll)))
                {
                    Plugin.Log.LogWarning("FSR 4: " + dll + " non trovata in " + dir + ".");
                    return false;
                }
            }

            IntPtr handle = LoadLibraryW(native);
            if (handle == IntPtr.Zero)
            {
                Plugin.Log.LogWarning("FSR 4: impossibile caricare " + native + " (errore "
                    + Marshal.GetLastWin32Error() + ").");
                return false;
            }

            try
            {
                // With the 64-bit layout both values should be 96; if they differ, the two sides
                // would read fields at different offsets, so loading stops here.
                int nativeSize = Marshal.SizeOf(typeof(FrameParams));
                int nativeReportedSize = OFSR4_GetParamsSize();
                if (nativeReportedSize != nativeSize)
                {
                    Plugin.Log.LogError("FSR 4: versione del plugin nativo non compatibile ("
                        + nativeReportedSize + " != " + nativeSize + ").");
                    return false;
                }

                _eventFunc = OFSR4_GetRenderEventFunc();
            }
            catch (Exception ex)
            {
                // Reached when a native call throws, for example an EntryPointNotFoundException
                // when the plugin lacks one of these exports.
                Plugin.Log.LogError("FSR 4: plugin nativo non utilizzabile: " + ex.Message);
                return false;
            }

            // Each slot is sized from the same FrameParams layout that passed the size check, so
            // StructureToPtr in Push stays within it.
            _ring = new IntPtr[RingSize];
            for (int i = 0; i < RingSize; i++)
                _ring[i] = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FrameParams)));
            _loaded = _eventFunc != IntPtr.Zero;
            return _loaded;
        }

        // Copia i parametri in uno slot che resta valido a lungo abbastanza da arrivare incolume
        // al thread di rendering, anche se le copie dei frame successivi nel frattempo avvengono.
        public static IntPtr Push(ref FrameParams p)
        {
            // The index advances before the write, so the first push fills slot 1. With index 3,
            // (3 + 1) % 4 gives 0, and a returned pointer is overwritten only after four more
            // pushes. This relies on _ring having been allocated by a successful IsAvailable.
            _ringIndex = (_ringIndex + 1) % RingSize;
            Marshal.StructureToPtr(p, _ring[_ringIndex], false);
            return _ring[_ringIndex];
        }

        /// <summary>
        /// Returns 0 without calling the plugin when it is not loaded; Pump treats any negative
        /// value as a lasting failure.
        /// </summary>
        public static int Status { get { return _loaded ? OFSR4_GetStatus() : 0; } }

        public static string VersionName
        {
            get
            {
                if (!_loaded) return "";
                // Clearing the shared 1024-character buffer and passing its Capacity as the size
                // limit keeps the native write inside it.
                _buffer.Length = 0;
                OFSR4_GetVersionName(_buffer, _buffer.Capacity);
                return _buffer.ToString();
            }
        }

        public static void Pump()
        {
            if (!_loaded) return;
            // Drains every queued native log line and stops when PopLog returns zero or a negative
            // value.
            while (true)
            {
                _buffer.Length = 0;
                if (OFSR4_PopLog(_buffer, _buffer.Capacity) <= 0) break;
                Plugin.Log.LogInfo("[FSR 4] " + _buffer);
            }
            // Failed is set at most once and never cleared, so the error is logged a single time
            // and IsAvailable returns false from then on.
            if (!Failed && OFSR4_GetStatus() < 0)
            {
                Failed = true;
                Plugin.Log.LogError("FSR 4 non disponibile (codice " + OFSR4_GetStatus()
                    + "): torno a FSR 3.1.");
            }
        }

        private static readonly StringBuilder _buffer = new StringBuilder(1024);
    }
}

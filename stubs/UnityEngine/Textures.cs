// Stand-in for the Unity engine (UnityEngine): textures (render textures hold their pixels, nothing
// renders into them), PNG encoding, asynchronous readback, NativeArray and screen capture.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace UnityEngine
{
    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        Shadowmap = 3,
        RGB565 = 4,
        ARGB4444 = 5,
        ARGB1555 = 6,
        Default = 7,
        ARGB2101010 = 8,
        DefaultHDR = 9,
        ARGB64 = 10,
        ARGBFloat = 11,
        RGFloat = 12,
        RGHalf = 13,
        RFloat = 14,
        RHalf = 15,
        R8 = 16,
    }

    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        RHalf = 15,
        RGHalf = 16,
        RGBAHalf = 17,
        RFloat = 18,
        RGBAFloat = 20,
        R8 = 63,
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2,
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3,
    }

    public class Texture : Object
    {
        private static long _nextNativePtr = 0x10000;
        private IntPtr _nativePtr;

        public int width { get; set; }
        public int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public float mipMapBias { get; set; }
        public virtual int mipmapCount { get { return 1; } }

        /// <summary>
        /// A made-up handle, non-zero and different for each texture.
        /// </summary>
        public IntPtr GetNativeTexturePtr()
        {
            if (_nativePtr == IntPtr.Zero)
            {
                _nativePtr = new IntPtr(_nextNativePtr);
                _nextNativePtr += 0x100;
            }
            return _nativePtr;
        }

        /// <summary>
        /// Bytes per pixel of a readback format.
        /// </summary>
        internal static int BytesPerPixel(TextureFormat format)
        {
            switch (format)
            {
                case TextureFormat.Alpha8:
                case TextureFormat.R8:
                    return 1;
                case TextureFormat.RHalf:
                    return 2;
                case TextureFormat.RGB24:
                    return 3;
                case TextureFormat.RGBAHalf:
                    return 8;
                case TextureFormat.RGBAFloat:
                    return 16;
                default:
                    return 4;
            }
        }
    }

    /// <summary>
    /// A render texture with its pixels (black at first), written only by GL.Clear, Blit and
    /// CopyTexture.
    /// </summary>
    public class RenderTexture : Texture
    {
        private Color[] _pixels;
        private bool _created;

        public RenderTexture(int width, int height, int depth)
            : this(width, height, depth, RenderTextureFormat.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
            : this(width, height, depth, format, RenderTextureReadWrite.Default)
        {
        }

        /// <summary>
        /// The readWrite argument is ignored here; in Unity it picks whether the texture converts
        /// between linear and sRGB.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
        }

        public static RenderTexture active { get; set; }

        public RenderTextureFormat format { get; set; }
        public int depth { get; set; }
        public bool enableRandomWrite { get; set; }

        public bool Create()
        {
            _created = true;
            return true;
        }

        public void Release()
        {
            _created = false;
        }

        public bool IsCreated()
        {
            return _created;
        }

        /// <summary>
        /// A new texture is built on every call here, while Unity's GetTemporary may hand back a
        /// pooled texture of the same size and format.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            var rt = new RenderTexture(width, height, depthBuffer, format, readWrite);
            rt.Create();
            return rt;
        }

        /// <summary>
        /// The texture is destroyed at once here, while Unity returns it to the pool for later
        /// GetTemporary calls.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null) DestroyImmediate(temp);
        }

        /// <summary>
        /// The pixels, row by row from the bottom; made black when first needed.
        /// </summary>
        internal Color[] Pixels
        {
            get
            {
                if (_pixels == null || _pixels.Length != width * height)
                {
                    _pixels = new Color[width * height];
                    for (int i = 0; i < _pixels.Length; i++) _pixels[i] = Color.black;
                }
                return _pixels;
            }
        }

        internal void Fill(Color color)
        {
            Color[] px = Pixels;
            for (int i = 0; i < px.Length; i++) px[i] = color;
        }

        /// <summary>
        /// Copies the pixels of a render texture into another of the same size; anything else
        /// (the screen, a built-in buffer, another size) copies nothing.
        /// </summary>
        internal static void CopyPixels(RenderTexture source, RenderTexture dest)
        {
            if (source == null || dest == null || source == dest) return;
            if (source.width != dest.width || source.height != dest.height) return;
            Array.Copy(source.Pixels, dest.Pixels, dest.Pixels.Length);
        }
    }

    public class Texture2D : Texture
    {
        private readonly int _mipmapCount;
        private Color[] _pixels;

        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false)
        {
        }

        /// <summary>
        /// With a mip chain, 1 + floor(log2(largest side)) levels: 512x512 has 10.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            // The linear argument is ignored here; in Unity it marks the texture's data as linear
            // rather than sRGB.
            this.width = width;
            this.height = height;
            format = textureFormat;
            _mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(width, height)), 2)) : 1;
        }

        public TextureFormat format { get; private set; }
        public override int mipmapCount { get { return _mipmapCount; } }

        /// <summary>
        /// The pixels, row by row from the bottom; clear (all zero) when first needed.
        /// </summary>
        private Color[] Pixels
        {
            get { return _pixels ?? (_pixels = new Color[width * height]); }
        }

        /// <summary>
        /// Copies a rectangle of RenderTexture.active (the screen when null: black) to (destX, destY).
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture rt = RenderTexture.active;
            Color[] dst = Pixels;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (dx < 0 || dy < 0 || dx >= width || dy >= height) continue;
                    bool inside = rt != null && sx >= 0 && sy >= 0 && sx < rt.width && sy < rt.height;
                    dst[dy * width + dx] = inside ? rt.Pixels[sy * rt.width + sx] : Color.black;
                }
            }
        }

        /// <summary>
        /// The body is empty, because ReadPixels and SetPixels already write what GetPixels
        /// returns; Unity's Apply uploads those changes to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }

        public Color[] GetPixels()
        {
            return (Color[])Pixels.Clone();
        }

        public void SetPixels(Color[] colors)
        {
            Array.Copy(colors, Pixels, Math.Min(colors.Length, Pixels.Length));
        }
    }

    public class Texture2DArray : Texture
    {
        private readonly int _mipmapCount;

        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            format = textureFormat;
            _mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(width, height)), 2)) : 1;
        }

        public int depth { get; private set; }
        public TextureFormat format { get; private set; }
        public override int mipmapCount { get { return _mipmapCount; } }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// An 8-bit RGBA PNG of the texture's pixels (values clamped to 0..1), top row first.
        /// </summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            Color[] px = tex.GetPixels();
            // Each row starts with filter type 0 (none).
            var raw = new byte[h * (1 + w * 4)];
            int i = 0;
            for (int y = h - 1; y >= 0; y--)
            {
                raw[i++] = 0;
                for (int x = 0; x < w; x++)
                {
                    Color c = px[y * w + x];
                    raw[i++] = ToByte(c.r);
                    raw[i++] = ToByte(c.g);
                    raw[i++] = ToByte(c.b);
                    raw[i++] = ToByte(c.a);
                }
            }

            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var header = new byte[13];
            PutInt(header, 0, w);
            PutInt(header, 4, h);
            header[8] = 8;   // bit depth
            header[9] = 6;   // RGBA
            WriteChunk(png, "IHDR", header);
            WriteChunk(png, "IDAT", Zlib(raw));
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static byte ToByte(float v)
        {
            return (byte)Math.Round(Math.Max(0f, Math.Min(1f, v)) * 255f);
        }

        private static void PutInt(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        /// <summary>
        /// A zlib stream: header, deflate data, Adler-32 of the data.
        /// </summary>
        private static byte[] Zlib(byte[] data)
        {
            var output = new MemoryStream();
            output.WriteByte(0x78);
            output.WriteByte(0x9C);
            using (var deflate = new DeflateStream(output, CompressionMode.Compress, true))
                deflate.Write(data, 0, data.Length);
            uint a = 1, b = 0;
            foreach (byte d in data)
            {
                a = (a + d) % 65521;
                b = (b + a) % 65521;
            }
            var adler = new byte[4];
            PutInt(adler, 0, (int)((b << 16) | a));
            output.Write(adler, 0, 4);
            return output.ToArray();
        }

        private static void WriteChunk(Stream png, string type, byte[] data)
        {
            var length = new byte[4];
            PutInt(length, 0, data.Length);
            png.Write(length, 0, 4);
            byte[] body = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) body[i] = (byte)type[i];
            Array.Copy(data, 0, body, 4, data.Length);
            png.Write(body, 0, body.Length);
            var crc = new byte[4];
            PutInt(crc, 0, (int)Crc32(body));
            png.Write(crc, 0, 4);
        }

        private static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte d in data)
            {
                crc ^= d;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return ~crc;
        }
    }

    public static class ScreenCapture
    {
        /// <summary>
        /// The screen holds no pixels: the target is filled with black.
        /// </summary>
        public static void CaptureScreenshotIntoRenderTexture(RenderTexture renderTexture)
        {
            renderTexture.Fill(Color.black);
        }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0,
        R8_UNorm = 5,
        R8G8B8A8_UNorm = 8,
        R16G16_SFloat = 46,
        R16G16B16A16_SFloat = 48,
        R32_SFloat = 49,
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Reads a texture back to the CPU; the answer comes at the end of the frame.
    /// </summary>
    public static class AsyncGPUReadback
    {
        private static readonly List<KeyValuePair<AsyncGPUReadbackRequest, Action<AsyncGPUReadbackRequest>>> Pending =
            new List<KeyValuePair<AsyncGPUReadbackRequest, Action<AsyncGPUReadbackRequest>>>();

        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback)
        {
            var request = new AsyncGPUReadbackRequest(new AsyncGPUReadbackRequest.State
            {
                Source = src,
                Width = Math.Max(1, src.width >> mipIndex),
                Height = Math.Max(1, src.height >> mipIndex),
                Format = dstFormat,
            });
            Pending.Add(new KeyValuePair<AsyncGPUReadbackRequest, Action<AsyncGPUReadbackRequest>>(request, callback));
            return request;
        }

        /// <summary>
        /// The end-of-frame step: answers every pending request (an error when its texture was
        /// destroyed) and calls its callback.
        /// </summary>
        internal static void CompleteAll()
        {
            var due = Pending.ToArray();
            Pending.Clear();
            foreach (var entry in due)
            {
                AsyncGPUReadbackRequest.State state = entry.Key.Data;
                state.Done = true;
                state.HasError = state.Source == null;
                // The buffer has the right size but is left all zero, while Unity's readback holds
                // the texture's pixels.
                if (!state.HasError) state.Bytes = new byte[state.Width * state.Height * Texture.BytesPerPixel(state.Format)];
                if (entry.Value == null) continue;
                try
                {
                    entry.Value(entry.Key);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                }
            }
        }
    }

    public struct AsyncGPUReadbackRequest
    {
        internal sealed class State
        {
            public Texture Source;
            public int Width, Height;
            public TextureFormat Format;
            public bool Done, HasError;
            public byte[] Bytes;
        }

        internal readonly State Data;

        internal AsyncGPUReadbackRequest(State data)
        {
            Data = data;
        }

        public bool done { get { return Data.Done; } }
        public bool hasError { get { return Data.HasError; } }
        public int width { get { return Data.Width; } }
        public int height { get { return Data.Height; } }

        /// <summary>
        /// The bytes read (width * height * bytes per pixel of the format) seen as T.
        /// </summary>
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (!Data.Done || Data.HasError) throw new InvalidOperationException("The readback has no data.");
            var items = new T[Data.Bytes.Length / Marshal.SizeOf(typeof(T))];
            GCHandle handle = GCHandle.Alloc(items, GCHandleType.Pinned);
            try
            {
                Marshal.Copy(Data.Bytes, 0, handle.AddrOfPinnedObject(), items.Length * Marshal.SizeOf(typeof(T)));
            }
            finally
            {
                handle.Free();
            }
            return new NativeArray<T>(items);
        }
    }
}

namespace Unity.Collections
{
    /// <summary>
    /// A plain array behind Unity's native array type.
    /// </summary>
    public struct NativeArray<T> : IDisposable where T : struct
    {
        private T[] _items;

        internal NativeArray(T[] items)
        {
            _items = items;
        }

        public int Length { get { return _items != null ? _items.Length : 0; } }
        public bool IsCreated { get { return _items != null; } }

        public T this[int index]
        {
            get { return _items[index]; }
            set { _items[index] = value; }
        }

        public T[] ToArray()
        {
            return (T[])_items.Clone();
        }

        public void Dispose()
        {
            _items = null;
        }
    }
}

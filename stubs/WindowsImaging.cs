// Stand-in, compiled in only off Windows, for the parts of the Windows imaging API
// (Windows.Graphics.Imaging, Windows.Storage.Streams, AsBuffer) that ArtworkLookup.FingerprintAsync
// calls. SkiaSharp does the decoding and the scaling.
using SkiaSharp;

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static global::Windows.Storage.Streams.Buffer AsBuffer(this byte[] source) => new(source);
    }
}

namespace Windows.Storage.Streams
{
    public sealed class Buffer(byte[] bytes)
    {
        internal byte[] Bytes { get; } = bytes;
    }

    public sealed class InMemoryRandomAccessStream : IDisposable
    {
        internal MemoryStream Data { get; } = new();

        public async Task<uint> WriteAsync(Buffer buffer)
        {
            await Data.WriteAsync(buffer.Bytes);
            return (uint)buffer.Bytes.Length;
        }

        public void Seek(ulong position) => Data.Position = (long)position;

        public void Dispose() => Data.Dispose();
    }
}

namespace Windows.Graphics.Imaging
{
    using Windows.Storage.Streams;

    public enum BitmapPixelFormat { Rgba8 }
    public enum BitmapAlphaMode { Ignore }
    public enum BitmapInterpolationMode { Fant }
    public enum ExifOrientationMode { IgnoreExifOrientation }
    public enum ColorManagementMode { DoNotColorManage }

    public sealed class BitmapTransform
    {
        public uint ScaledWidth { get; set; }
        public uint ScaledHeight { get; set; }
        public BitmapInterpolationMode InterpolationMode { get; set; }
    }

    public sealed class BitmapDecoder
    {
        private readonly SKBitmap _bitmap;

        private BitmapDecoder(SKBitmap bitmap) => _bitmap = bitmap;

        // Bytes that are no image throw, as the real decoder does.
        public static Task<BitmapDecoder> CreateAsync(InMemoryRandomAccessStream stream) =>
            Task.FromResult(new BitmapDecoder(
                SKBitmap.Decode(stream.Data) ?? throw new InvalidDataException("not an image")));

        // Only the values named above exist: RGBA, 4 bytes a pixel, no orientation or colour management.
        public Task<PixelDataProvider> GetPixelDataAsync(BitmapPixelFormat pixelFormat,
            BitmapAlphaMode alphaMode, BitmapTransform transform,
            ExifOrientationMode exifOrientationMode, ColorManagementMode colorManagementMode)
        {
            var info = new SKImageInfo((int)transform.ScaledWidth, (int)transform.ScaledHeight,
                                       SKColorType.Rgba8888, SKAlphaType.Unpremul);
            // The transform's InterpolationMode is ignored here, and scaling is always linear with
            // linear mipmaps. Windows applies the requested mode, such as Fant.
            using var scaled = _bitmap.Resize(info, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
            return Task.FromResult(new PixelDataProvider(scaled.Bytes));
        }
    }

    public sealed class PixelDataProvider(byte[] pixels)
    {
        public byte[] DetachPixelData() => pixels;
    }
}

// Stand-in for the WinRT stream and imaging types (Windows.Storage.Streams, Windows.Graphics.Imaging)
// that Nortadex.Core.PDF.WindowsOcrEngine uses to hand a bitmap to the Windows OCR engine.
// Only the members it calls are here: the stream keeps its bytes in memory and the decoder reads
// them with SkiaSharp.

namespace Windows.Storage.Streams
{
    public sealed class InMemoryRandomAccessStream : IDisposable
    {
        internal MemoryStream Buffer { get; } = new();

        public void Seek(ulong position) => Buffer.Position = (long)position;

        public void Dispose() => Buffer.Dispose();
    }

    public sealed class DataWriter : IDisposable
    {
        private InMemoryRandomAccessStream? _stream;
        private readonly MemoryStream _pending = new();

        public DataWriter(InMemoryRandomAccessStream stream) => _stream = stream;

        public void WriteBytes(byte[] value) => _pending.Write(value, 0, value.Length);

        /// <summary>Moves the written bytes into the stream.</summary>
        public Task<uint> StoreAsync()
        {
            var stream = _stream ?? throw new ObjectDisposedException(nameof(DataWriter));
            var count = (uint)_pending.Length;
            _pending.Position = 0;
            _pending.CopyTo(stream.Buffer);
            _pending.SetLength(0);
            return Task.FromResult(count);
        }

        public Task<bool> FlushAsync() => Task.FromResult(true);

        public InMemoryRandomAccessStream? DetachStream()
        {
            var stream = _stream;
            _stream = null;
            return stream;
        }

        /// <summary>Closes the stream unless it was detached.</summary>
        public void Dispose()
        {
            _stream?.Dispose();
            _pending.Dispose();
        }
    }
}

namespace Windows.Graphics.Imaging
{
    using SkiaSharp;
    using Windows.Storage.Streams;

    public enum BitmapPixelFormat { Bgra8 = 87 }

    public enum BitmapAlphaMode { Premultiplied = 0 }

    public sealed class SoftwareBitmap : IDisposable
    {
        internal SoftwareBitmap(SKBitmap pixels) => Pixels = pixels;

        internal SKBitmap Pixels { get; }

        public void Dispose() => Pixels.Dispose();
    }

    public sealed class BitmapDecoder
    {
        private readonly byte[] _data;

        private BitmapDecoder(byte[] data) => _data = data;

        /// <summary>Reads the encoded image from the stream's current position.</summary>
        public static Task<BitmapDecoder> CreateAsync(InMemoryRandomAccessStream stream)
        {
            using var rest = new MemoryStream();
            stream.Buffer.CopyTo(rest);
            return Task.FromResult(new BitmapDecoder(rest.ToArray()));
        }

        public Task<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat format, BitmapAlphaMode alpha)
        {
            using var decoded = SKBitmap.Decode(_data)
                ?? throw new InvalidDataException("image illisible");
            var pixels = decoded.Copy(SKColorType.Bgra8888)
                ?? throw new InvalidDataException("conversion BGRA impossible");
            return Task.FromResult(new SoftwareBitmap(pixels));
        }
    }
}

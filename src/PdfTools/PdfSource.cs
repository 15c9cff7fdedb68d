using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Windows.Data.Pdf;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using PdfSharpDoc = PdfSharp.Pdf.PdfDocument;
using PdfSharpIO = PdfSharp.Pdf.IO.PdfReader;
using WinImaging = Windows.Graphics.Imaging;

namespace Zenmetix.App.Modules.PdfTools
{
    /// <summary>
    /// A PDF held as bytes, rendered on demand by the WinRT engine. Each render returns a frozen
    /// WPF bitmap so it crosses the dispatcher cleanly.
    /// </summary>
    public sealed class PdfSource : IDisposable
    {
        private readonly PdfDocument _render;
        private readonly IRandomAccessStream _stream;
        private readonly SemaphoreSlim _gate = new(1, 1);

        private PdfSource(string path, byte[] bytes, string? password, PdfDocument render, IRandomAccessStream stream)
        {
            Path = path;
            Bytes = bytes;
            Password = password;
            _render = render;
            _stream = stream;
            PageCount = (int)render.PageCount;
        }

        public string Path { get; }
        public string Name => System.IO.Path.GetFileName(Path);
        public byte[] Bytes { get; }
        public string? Password { get; }
        public int PageCount { get; }

        // --- Loading ---------------------------------------------------------------------------

        public static async Task<PdfSource> OpenAsync(string path, byte[] bytes, string? password)
        {
            // Password-protected PDFs would fail to render, so they're decrypted once up front
            // with PDFsharp and rendered from the result.
            byte[] data = Decrypted(bytes, password) ?? bytes;

            // The whole file is copied into an in-memory WinRT stream because the renderer reads
            // from a random-access stream, and that stream must outlive the load since pages are
            // read from it later.
            var stream = new InMemoryRandomAccessStream();
            var writer = new DataWriter(stream);
            writer.WriteBytes(data);
            await writer.StoreAsync();
            await writer.FlushAsync();
            // Detaching keeps the stream open when the writer is collected; without it the writer
            // would close the stream the document still reads from.
            writer.DetachStream();
            // The write leaves the position at the end, so it is rewound before loading.
            stream.Seek(0);

            try
            {
                var render = await PdfDocument.LoadFromStreamAsync(stream);
                return new PdfSource(path, data, password, render, stream);
            }
            catch
            {
                // On a failed load the stream is not owned by any source yet, so it is disposed
                // here before rethrowing.
                stream.Dispose();
                throw;
            }
        }

        private static byte[]? Decrypted(byte[] bytes, string? password)
        {
            PdfSharpDoc doc;
            try
            {
                // An empty string stands in for no password so unencrypted files still open.
                doc = PdfSharpIO.Open(new MemoryStream(bytes), password ?? "",
                    PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify, null);
            }
            catch (Exception ex) when (ex.Message.Contains("password", StringComparison.OrdinalIgnoreCase))
            {
                // Only failures whose message mentions a password become the password exception;
                // Missing tells the caller whether to prompt or report a wrong password.
                throw new PdfPasswordException(missing: password is null);
            }
            catch (Exception)
            {
                // Any other PDFsharp failure yields null so the caller renders the original bytes
                // and lets the WinRT engine decide.
                return null;
            }
            using (doc)
            {
                doc.SecurityHandler.SetEncryptionToNoneAndResetPasswords();
                using var ms = new MemoryStream();
                // closeStream false keeps the memory stream readable for ToArray.
                doc.Save(ms, closeStream: false);
                return ms.ToArray();
            }
        }

        // --- Rendering -------------------------------------------------------------------------

        /// <summary>Size of a page in PDF points (72 per inch), for knowing the rendered scale.</summary>
        public Size PageSize(int index)
        {
            using var page = _render.GetPage((uint)index);
            // The engine reports page size in 96-per-inch units; scaling by 72/96 gives points, so
            // 816 by 1056 becomes 612 by 792.
            return new Size(page.Size.Width * 72d / 96d, page.Size.Height * 72d / 96d);
        }

        /// <summary>
        /// Renders a page to the given pixel width, preserving aspect. Returns a frozen bitmap so
        /// it can be handed across dispatchers and cached.
        /// </summary>
        public async Task<BitmapSource> RenderAsync(int index, int width)
        {
            // Both render paths share one gate so only one page is rendered from the document at a
            // time.
            await _gate.WaitAsync();
            try
            {
                using var page = _render.GetPage((uint)index);
                using var ms = new InMemoryRandomAccessStream();
                // Widths below 16 pixels are raised to 16, so zero or negative requests still
                // render.
                await page.RenderToStreamAsync(ms, new PdfPageRenderOptions { DestinationWidth = (uint)Math.Max(16, width) });
                ms.Seek(0);

                using var net = ms.AsStreamForRead();
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole image before the stream is disposed at the end of this
                // block; without it the bitmap would read from a closed stream.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = net;
                image.EndInit();
                // Freezing makes the bitmap usable from threads other than the one that made it.
                image.Freeze();
                return image;
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>Renders a page on a white background into a bitmap the recognizer can read.</summary>
        internal async Task<WinImaging.SoftwareBitmap> RenderForOcrAsync(int index, int width)
        {
            await _gate.WaitAsync();
            try
            {
                using var page = _render.GetPage((uint)index);
                using var ms = new InMemoryRandomAccessStream();
                await page.RenderToStreamAsync(ms, new PdfPageRenderOptions
                {
                    DestinationWidth = (uint)Math.Min(width, (int)OcrEngine.MaxImageDimension),
                    BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255)
                });
                ms.Seek(0);

                var decoder = await WinImaging.BitmapDecoder.CreateAsync(ms);
                // Bgra8 with premultiplied alpha is requested so the recognizer receives one fixed
                // pixel format.
                return await decoder.GetSoftwareBitmapAsync(WinImaging.BitmapPixelFormat.Bgra8, WinImaging.BitmapAlphaMode.Premultiplied);
            }
            finally
            {
                _gate.Release();
            }
        }

        public void Dispose()
        {
            // The document is not disposed here; only the backing stream and gate are.
            _stream.Dispose();
            _gate.Dispose();
        }
    }

    /// <summary>Thrown when a PDF is encrypted — either no password given, or the given one didn't open it.</summary>
    public sealed class PdfPasswordException(bool missing) : Exception
    {
        /// <summary>True when no password was supplied at all; false when the supplied one was wrong.</summary>
        public bool Missing { get; } = missing;
    }
}

/*
 * Encodes Pbgra32 frames into an H.264 MP4 file through the Media Foundation sink writer, reached
 * over P/Invoke and hand-declared COM interfaces. The constructor starts Media Foundation, opens
 * the writer on the path, adds an H.264 output stream, gives it an RGB32 input type of the same
 * size and rate, and begins writing, so Write can be called at once. Each Write turns the caller's
 * buffer into one or more timed samples on a shared clock. Finish finalizes the file; Dispose only
 * releases the writer and shuts Media Foundation down.
 */
using System.Runtime.InteropServices;

namespace Zenmetix.App.Modules.Presentation;

/// <summary>
/// H.264 MP4 yazıcı: Windows Media Foundation kaynak yazıcısı (sink writer) P/Invoke ile.
/// Kareler Pbgra32, satır adımı genişlik×4, üstten alta gelir; yalnız Windows'ta çalışır.
/// </summary>
public sealed class Mp4Writer : IDisposable
{
    private readonly IMFSinkWriter _writer;
    private readonly int _width, _height;
    /// <summary>
    /// Length of one frame in the 100-nanosecond units Media Foundation uses for sample times.
    /// </summary>
    private readonly long _frameTicks;
    private readonly int _stream;
    private long _time;
    private bool _finished, _disposed;

    public Mp4Writer(string path, int width, int height, int fps, int bitrate)
    {
        _width = width;
        _height = height;
        // Integer division truncates: at 30 fps a frame lasts 333,333 ticks, so 30 frames end at
        // 9,999,990 rather than a full second; an fps of zero throws DivideByZeroException.
        _frameTicks = 10_000_000L / fps;
        // Media Foundation is started before any other MF call here, and Dispose pairs this with
        // MFShutdown.
        Check(MFStartup(MfVersion, 0));
        Check(MFCreateSinkWriterFromURL(path, IntPtr.Zero, IntPtr.Zero, out _writer));

        Check(MFCreateMediaType(out var output));
        Check(output.SetGUID(MajorType, MediaTypeVideo));
        Check(output.SetGUID(SubType, FormatH264));
        Check(output.SetUINT32(AvgBitrate, bitrate));
        Check(output.SetUINT32(InterlaceMode, 2)); // progressive
        Check(output.SetUINT64(FrameSize, Pack(width, height)));
        Check(output.SetUINT64(FrameRate, Pack(fps, 1)));
        Check(output.SetUINT64(PixelAspect, Pack(1, 1)));
        // AddStream returns the stream index that every later call on this stream uses.
        Check(_writer.AddStream(output, out _stream));
        Marshal.ReleaseComObject(output);

        Check(MFCreateMediaType(out var input));
        Check(input.SetGUID(MajorType, MediaTypeVideo));
        Check(input.SetGUID(SubType, FormatRgb32));
        Check(input.SetUINT32(InterlaceMode, 2));
        Check(input.SetUINT64(FrameSize, Pack(width, height)));
        Check(input.SetUINT64(FrameRate, Pack(fps, 1)));
        Check(input.SetUINT64(PixelAspect, Pack(1, 1)));
        // The input type states that frames arrive as uncompressed RGB32 at the output's size and
        // rate, leaving the encoding to H.264 to the writer.
        Check(_writer.SetInputMediaType(_stream, input, IntPtr.Zero));
        Marshal.ReleaseComObject(input);
        // Writing can begin only after the stream and its input type are set.
        Check(_writer.BeginWriting());
    }

    /// <summary>Bir kareyi <paramref name="repeat"/> kare süresince yazar. Tampon çağıran tarafından yeniden kullanılır.</summary>
    public void Write(byte[] pbgra32Frame, int repeat = 1)
    {
        // Frames must be tightly packed rows of width × 4 bytes: a 1920 × 1080 frame has 7,680
        // bytes per row and 8,294,400 in all, and a shorter array makes Marshal.Copy throw.
        int stride = _width * 4, length = stride * _height;
        // A repeat of zero or less still writes one frame; a repeat of 3 writes three samples with
        // the same pixels at consecutive times, holding the picture for three frame durations.
        for (int n = 0; n < Math.Max(1, repeat); n++)
        {
            // Every repetition gets its own buffer and sample, so the caller's array is only read
            // during this call and can be refilled afterwards.
            Check(MFCreateMemoryBuffer(length, out var buffer));
            Check(buffer.Lock(out var data, out _, out _));
            // RGB32 in Media Foundation is bottom-up: rows go in reverse order.
            for (int y = 0; y < _height; y++)
                Marshal.Copy(pbgra32Frame, y * stride, data + (_height - 1 - y) * stride, stride);
            Check(buffer.Unlock());
            Check(buffer.SetCurrentLength(length));
            Check(MFCreateSample(out var sample));
            Check(sample.AddBuffer(buffer));
            Check(sample.SetSampleTime(_time));
            Check(sample.SetSampleDuration(_frameTicks));
            Check(_writer.WriteSample(_stream, sample));
            Marshal.ReleaseComObject(sample);
            Marshal.ReleaseComObject(buffer);
            _time += _frameTicks;
        }
    }

    /// <summary>Dosyayı tamamlar (moov kutusu yazılır).</summary>
    public void Finish()
    {
        // The flag is set before the call, so a second Finish, or a retry after a failed one, does
        // nothing.
        if (_finished) return;
        _finished = true;
        Check(_writer.Finalize_());
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Dispose never calls Finish, so a file meant to be complete needs Finish first.
        Marshal.ReleaseComObject(_writer);
        MFShutdown();
    }

    /// <summary>
    /// The cast to uint keeps a negative low value from sign-extending over the high half;
    /// Pack(1920, 1080) is 1920 × 2^32 + 1080.
    /// </summary>
    private static long Pack(int high, int low) => (long)high << 32 | (uint)low;

    private static void Check(int hr)
    {
        // Negative HRESULTs are failures and become the matching .NET exception; success codes
        // pass silently.
        if (hr < 0) Marshal.ThrowExceptionForHR(hr);
    }

    private const int MfVersion = 0x00020070;
    private static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    private static readonly Guid SubType = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    private static readonly Guid AvgBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    private static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    private static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    private static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    private static readonly Guid PixelAspect = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    private static readonly Guid MediaTypeVideo = new("73646976-0000-0010-8000-00AA00389B71");
    private static readonly Guid FormatH264 = new("34363248-0000-0010-8000-00AA00389B71");
    private static readonly Guid FormatRgb32 = new("00000016-0000-0010-8000-00AA00389B71");

    [DllImport("mfplat.dll")] private static extern int MFStartup(int version, int flags);
    [DllImport("mfplat.dll")] private static extern int MFShutdown();
    [DllImport("mfplat.dll")] private static extern int MFCreateMediaType(out IMFMediaType type);
    [DllImport("mfplat.dll")] private static extern int MFCreateSample(out IMFSample sample);
    [DllImport("mfplat.dll")] private static extern int MFCreateMemoryBuffer(int maxLength, out IMFMediaBuffer buffer);
    [DllImport("mfreadwrite.dll", CharSet = CharSet.Unicode)]
    private static extern int MFCreateSinkWriterFromURL(string url, IntPtr byteStream, IntPtr attributes, out IMFSinkWriter writer);

    // The IMFAttributes slots before the setters are never called; they only keep the vtable order.
    [ComImport, Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFMediaType
    {
        void GetItem(); void GetItemType(); void CompareItem(); void Compare(); void GetUINT32(); void GetUINT64();
        void GetDouble(); void GetGUID(); void GetStringLength(); void GetString(); void GetAllocatedString();
        void GetBlobSize(); void GetBlob(); void GetAllocatedBlob(); void GetUnknown(); void SetItem(); void DeleteItem();
        void DeleteAllItems();
        /// <summary>
        /// PreserveSig hands the HRESULT back as an int for Check instead of throwing, and LPStruct
        /// passes the Guid by pointer as a native REFGUID.
        /// </summary>
        [PreserveSig] int SetUINT32([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, int value);
        [PreserveSig] int SetUINT64([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, long value);
        void SetDouble();
        [PreserveSig] int SetGUID([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, [In, MarshalAs(UnmanagedType.LPStruct)] Guid value);
    }

    /// <summary>
    /// As with IMFMediaType, the empty members only hold vtable slots before the few methods that
    /// are called.
    /// </summary>
    [ComImport, Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFSample
    {
        void GetItem(); void GetItemType(); void CompareItem(); void Compare(); void GetUINT32(); void GetUINT64();
        void GetDouble(); void GetGUID(); void GetStringLength(); void GetString(); void GetAllocatedString();
        void GetBlobSize(); void GetBlob(); void GetAllocatedBlob(); void GetUnknown(); void SetItem(); void DeleteItem();
        void DeleteAllItems(); void SetUINT32(); void SetUINT64(); void SetDouble(); void SetGUID(); void SetString();
        void SetBlob(); void SetUnknown(); void LockStore(); void UnlockStore(); void GetCount(); void GetItemByIndex();
        void CopyAllItems();
        void GetSampleFlags(); void SetSampleFlags(); void GetSampleTime();
        [PreserveSig] int SetSampleTime(long time);
        void GetSampleDuration();
        [PreserveSig] int SetSampleDuration(long duration);
        void GetBufferCount(); void GetBufferByIndex(); void ConvertToContiguousBuffer();
        [PreserveSig] int AddBuffer(IMFMediaBuffer buffer);
    }

    [ComImport, Guid("045FA593-8799-42b8-BC8D-8968C6453507"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFMediaBuffer
    {
        [PreserveSig] int Lock(out IntPtr buffer, out int maxLength, out int currentLength);
        [PreserveSig] int Unlock();
        void GetCurrentLength();
        [PreserveSig] int SetCurrentLength(int length);
    }

    [ComImport, Guid("3137f1cd-fe5e-4805-a5d8-fb477448cb3d"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFSinkWriter
    {
        [PreserveSig] int AddStream(IMFMediaType type, out int streamIndex);
        [PreserveSig] int SetInputMediaType(int streamIndex, IMFMediaType type, IntPtr encodingParameters);
        [PreserveSig] int BeginWriting();
        [PreserveSig] int WriteSample(int streamIndex, IMFSample sample);
        void SendStreamTick(); void PlaceMarker(); void NotifyEndOfSegment(); void Flush();
        [PreserveSig] int Finalize_();
    }
}

/*
 * Wraps the Media Foundation H.264 decoder transform so a viewer can turn each received access
 * unit into an NV12 picture. The constructor starts Media Foundation, creates the transform
 * through COM, sets its input to H.264 at the given size and its output to NV12; any failure there
 * leaves IsAvailable false and releases what was set up. Decode prepends the stored sequence
 * header to the first unit only and passes the unit in as a sample. TakeOutput then asks for one
 * picture, renegotiating the output type once if the stream changes, and CopyPicture packs it into
 * the caller's array.
 */
using System;
using System.Runtime.InteropServices;

namespace ElraVel.Engine.Video;

/// <summary>
/// The platform's H.264 decoder: on Windows, the Media Foundation decoder transform, fed Annex B access
/// units and read back as NV12. Where the platform has none (no Media Foundation, or no decoder
/// installed) <see cref="IsAvailable"/> is false and the viewer stays with tiles.
/// </summary>
public sealed class H264Decoder : IDisposable
{
    /// <summary>
    /// HRESULTs that ProcessOutput returns as outcomes rather than errors: no picture is ready yet,
    /// or the output format changed and must be set again before output can continue.
    /// </summary>
    private const int NeedMoreInput = unchecked((int)0xC00D6D72); // MF_E_TRANSFORM_NEED_MORE_INPUT
    private const int StreamChange = unchecked((int)0xC00D6D61);  // MF_E_TRANSFORM_STREAM_CHANGE

    private static readonly Guid DecoderClsid = new("62CE7E72-4C71-4D20-B15D-452831A87D9D"); // CLSID_CMSH264DecoderMFT
    private static readonly Guid MajorType = new("48EBA18E-F8C9-4687-BF11-0A74C9F96A8F");    // MF_MT_MAJOR_TYPE
    private static readonly Guid Subtype = new("F7E34C9A-42E8-4714-B74B-CB29D72C35E5");      // MF_MT_SUBTYPE
    private static readonly Guid FrameSize = new("1652C33D-D6B2-4012-B834-72030849A37D");    // MF_MT_FRAME_SIZE
    private static readonly Guid DefaultStride = new("644B4E48-1E02-4516-B0EB-C01CA9D49AC6"); // MF_MT_DEFAULT_STRIDE
    private static readonly Guid Video = new("73646976-0000-0010-8000-00AA00389B71");        // MFMediaType_Video
    private static readonly Guid H264 = new("34363248-0000-0010-8000-00AA00389B71");         // MFVideoFormat_H264
    private static readonly Guid Nv12 = new("3231564E-0000-0010-8000-00AA00389B71");         // MFVideoFormat_NV12

    private IMFTransform? _transform;
    private bool _started;
    /// <summary>
    /// Prepended to the next unit Decode receives, then emptied, so it reaches the decoder once.
    /// </summary>
    private byte[] _sequenceHeader;
    /// <summary>
    /// Bytes per row of the decoder's NV12 output, set by SetNv12Output; CopyPicture uses it for
    /// both planes.
    /// </summary>
    private int _stride;

    public H264Decoder(int width, int height, byte[] sequenceHeader)
    {
        Width = width;
        Height = height;
        _sequenceHeader = sequenceHeader ?? Array.Empty<byte>();
        try
        {
            // _started is set only after this succeeds, so Dispose calls MFShutdown only to match
            // a successful startup.
            MFStartup(0x00020070, 0); // MF_VERSION, MFSTARTUP_FULL
            _started = true;
            _transform = (IMFTransform)Activator.CreateInstance(Type.GetTypeFromCLSID(DecoderClsid, throwOnError: true)!);
            MFCreateMediaType(out var input);
            input.SetGUID(MajorType, Video);
            input.SetGUID(Subtype, H264);
            // MF_MT_FRAME_SIZE packs width in the high 32 bits and height in the low: 1920x1080
            // gives (1920 << 32) | 1080. The uint cast keeps the height from sign-extending over
            // the width bits.
            input.SetUINT64(FrameSize, ((long)width << 32) | (uint)height);
            _transform.SetInputType(0, input, 0);
            SetNv12Output();
            IsAvailable = true;
        }
        catch (Exception) // no Media Foundation here, or no H.264 decoder in it
        {
            // Any failure lands here, including SetNv12Output finding no NV12 type; Dispose leaves
            // IsAvailable false, so Decode then returns false for every unit.
            Dispose();
        }
    }

    public int Width { get; }

    public int Height { get; }

    public bool IsAvailable { get; private set; }

    /// <summary>
    /// Decodes one access unit into <paramref name="nv12"/>: luma, then chroma right after Height rows of
    /// <paramref name="stride"/>. False when the decoder has no picture for it yet or cannot read it.
    /// </summary>
    public bool Decode(byte[] bytes, byte[] nv12, out int stride)
    {
        stride = 0;
        if (!IsAvailable)
            return false;
        try
        {
            // The first frame a decoder gets is a keyframe; its sequence header goes in front of it.
            var unit = _sequenceHeader.Length > 0 ? [.. _sequenceHeader, .. bytes] : bytes;
            _sequenceHeader = Array.Empty<byte>();
            MFCreateSample(out var input);
            input.AddBuffer(NewBuffer(unit));
            // A COMException from ProcessInput or from TakeOutput is caught below, so an
            // unreadable unit gives one false result instead of an exception to the caller.
            _transform!.ProcessInput(0, input, 0);
            return TakeOutput(nv12, out stride);
        }
        catch (COMException)
        {
            return false;
        }
    }

    private bool TakeOutput(byte[] nv12, out int stride)
    {
        stride = _stride;
        // At most two passes: a stream change on the first renegotiates the output and retries
        // once; a second stream change ends with false.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            _transform!.GetOutputStreamInfo(0, out var info);
            MFCreateMemoryBuffer(info.Size, out var buffer);
            MFCreateSample(out var sample);
            sample.AddBuffer(buffer);
            // ProcessOutput takes a raw interface pointer; GetComInterfaceForObject adds a
            // reference, released in the finally together with any events collection the transform
            // returned.
            var data = new OutputDataBuffer { Sample = Marshal.GetComInterfaceForObject(sample, typeof(IMFSample)) };
            int result;
            try
            {
                result = _transform.ProcessOutput(0, 1, ref data, out _);
            }
            finally
            {
                Marshal.Release(data.Sample);
                if (data.Events != IntPtr.Zero)
                    Marshal.Release(data.Events);
            }
            // The decoder holds this unit until more input arrives; there is no picture for it
            // yet.
            if (result == NeedMoreInput)
                return false;
            if (result == StreamChange)
            {
                SetNv12Output();
                stride = _stride;
                continue;
            }
            // Throws only on a failure HRESULT, which Decode turns into false; success codes fall
            // through to the copy.
            Marshal.ThrowExceptionForHR(result);
            return CopyPicture(buffer, nv12);
        }
        return false;
    }

    /// <summary>Copies the picture out of the decoder's buffer, whose chroma follows a luma plane padded to its own height.</summary>
    private bool CopyPicture(IMFMediaBuffer buffer, byte[] nv12)
    {
        // Sizes in the caller's array: luma is Height rows and chroma half as many, rounded up,
        // both at the decoder's stride. For stride 1920 and height 1080 that is 2,073,600 +
        // 1,036,800 = 3,110,400 bytes, more than VideoFormat.FrameBytes gives whenever the stride
        // exceeds the width.
        var lumaBytes = _stride * Height;
        var chromaBytes = _stride * ((Height + 1) / 2);
        if (lumaBytes + chromaBytes > nv12.Length)
            return false;
        buffer.Lock(out var start, out _, out var length);
        try
        {
            // An NV12 buffer holds 1.5 luma planes, so two thirds of its current length over the
            // stride gives the luma rows it was padded to. A 1080-row picture padded to 1088 rows
            // at stride 1920 has length 3,133,440, which gives 1088, so chroma is read from offset
            // 1920 x 1088; Max keeps the row count at least Height.
            var paddedRows = Math.Max(Height, length * 2 / 3 / _stride);
            if (_stride * paddedRows + chromaBytes > length)
                return false;
            Marshal.Copy(start, nv12, 0, lumaBytes);
            // Chroma is written right after the Height luma rows, the layout
            // VideoFormat.Nv12ToBgra reads.
            Marshal.Copy(start + _stride * paddedRows, nv12, lumaBytes, chromaBytes);
            return true;
        }
        finally
        {
            buffer.Unlock();
        }
    }

    private void SetNv12Output()
    {
        // Walks the offered output types by index until the call returns a nonzero HRESULT, which
        // ends the list, and takes the first NV12 one.
        for (var index = 0; _transform!.GetOutputAvailableType(0, index, out var type) == 0; index++)
        {
            type.GetGUID(Subtype, out var subtype);
            if (subtype != Nv12)
                continue;
            _transform.SetOutputType(0, type, 0);
            // MF_MT_DEFAULT_STRIDE when present and positive; a missing, zero or negative value
            // falls back to Width.
            _stride = type.GetUINT32(DefaultStride, out var stride) == 0 && stride > 0 ? stride : Width;
            return;
        }
        throw new COMException("The H.264 decoder offers no NV12 output.");
    }

    private static IMFMediaBuffer NewBuffer(byte[] bytes)
    {
        MFCreateMemoryBuffer(bytes.Length, out var buffer);
        buffer.Lock(out var start, out _, out _);
        Marshal.Copy(bytes, 0, start, bytes.Length);
        buffer.Unlock();
        // Marks all the copied bytes as valid data, since Lock and Copy leave the buffer's current
        // length unchanged.
        buffer.SetCurrentLength(bytes.Length);
        return buffer;
    }

    /// <summary>
    /// Releases the transform and shuts Media Foundation down only if it was started; the fields
    /// are reset, so a second call does nothing more.
    /// </summary>
    public void Dispose()
    {
        IsAvailable = false;
        if (_transform is not null)
            Marshal.ReleaseComObject(_transform);
        _transform = null;
        if (_started)
            MFShutdown();
        _started = false;
    }

    /// <summary>
    /// With PreserveSig false, a failure HRESULT from these functions is thrown as an exception
    /// instead of returned.
    /// </summary>
    [DllImport("mfplat.dll", PreserveSig = false)]
    private static extern void MFStartup(int version, int flags);

    [DllImport("mfplat.dll", PreserveSig = false)]
    private static extern void MFShutdown();

    [DllImport("mfplat.dll", PreserveSig = false)]
    private static extern void MFCreateMediaType(out IMFMediaType type);

    [DllImport("mfplat.dll", PreserveSig = false)]
    private static extern void MFCreateSample(out IMFSample sample);

    [DllImport("mfplat.dll", PreserveSig = false)]
    private static extern void MFCreateMemoryBuffer(int maxLength, out IMFMediaBuffer buffer);

    [StructLayout(LayoutKind.Sequential)]
    private struct OutputStreamInfo
    {
        public int Flags;
        public int Size;
        public int Alignment;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct OutputDataBuffer
    {
        public int StreamId;
        public IntPtr Sample;
        public int Status;
        public IntPtr Events;
    }

    // The COM interfaces, declared only up to the last method used; _n stands for a method not called
    // here, so each used one keeps its place in the vtable.
    [ComImport, Guid("BF94C121-5B05-4E6F-8000-BA598961414D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFTransform
    {
        void _1(); void _2(); void _3(); void _4();
        void GetOutputStreamInfo(int streamId, out OutputStreamInfo info);
        void _6(); void _7(); void _8(); void _9(); void _10(); void _11();
        /// <summary>
        /// PreserveSig here and on ProcessOutput returns the HRESULT, because end of list, need
        /// more input and stream change are expected results that should not throw.
        /// </summary>
        [PreserveSig] int GetOutputAvailableType(int streamId, int index, out IMFMediaType type);
        void SetInputType(int streamId, IMFMediaType type, int flags);
        void SetOutputType(int streamId, IMFMediaType type, int flags);
        void _15(); void _16(); void _17(); void _18(); void _19(); void _20(); void _21();
        void ProcessInput(int streamId, IMFSample sample, int flags);
        [PreserveSig] int ProcessOutput(int flags, int count, ref OutputDataBuffer buffers, out int status);
    }

    [ComImport, Guid("44AE0FA8-EA31-4109-8D2E-4CAE4997C555"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFMediaType
    {
        void _1(); void _2(); void _3(); void _4();
        [PreserveSig] int GetUINT32(in Guid key, out int value);
        void _6(); void _7();
        void GetGUID(in Guid key, out Guid value);
        void _9(); void _10(); void _11(); void _12(); void _13(); void _14(); void _15(); void _16(); void _17(); void _18(); void _19();
        void SetUINT64(in Guid key, long value);
        void _21();
        void SetGUID(in Guid key, in Guid value);
    }

    [ComImport, Guid("C40A00F2-B93A-4D80-AE8C-5A1C634F58E4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFSample
    {
        void _1(); void _2(); void _3(); void _4(); void _5(); void _6(); void _7(); void _8(); void _9(); void _10();
        void _11(); void _12(); void _13(); void _14(); void _15(); void _16(); void _17(); void _18(); void _19(); void _20();
        void _21(); void _22(); void _23(); void _24(); void _25(); void _26(); void _27(); void _28(); void _29(); void _30();
        void _31(); void _32(); void _33(); void _34(); void _35(); void _36(); void _37(); void _38(); void _39();
        void AddBuffer(IMFMediaBuffer buffer);
    }

    [ComImport, Guid("045FA593-8799-42B8-BC8D-8968C6453507"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFMediaBuffer
    {
        void Lock(out IntPtr buffer, out int maxLength, out int currentLength);
        void Unlock();
        void _3();
        void SetCurrentLength(int length);
    }
}

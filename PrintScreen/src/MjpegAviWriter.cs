/*
 * Writes a single-stream Motion-JPEG AVI file incrementally. The constructor writes every header
 * with zero placeholders and records their positions. AddFrame encodes images to JPEG, and
 * AddJpegFrame appends each one as a chunk inside the movi list while remembering its offset and
 * size. Complete appends the idx1 index and patches the RIFF, movi and frame-count placeholders.
 * Call Complete before Dispose, because Dispose only releases resources and leaves those sizes at
 * zero.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;

namespace PrintScreen;

internal sealed class MjpegAviWriter : IDisposable
{
    private readonly FileStream _stream;
    private readonly BinaryWriter _writer;
    private ImageCodecInfo? _jpegCodec;
    private EncoderParameters? _jpegParameters;
    /// <summary>
    /// These positions point at zero placeholders that Complete overwrites once the frame count and
    /// total size are known.
    /// </summary>
    private readonly long _riffSizePosition;
    private readonly long _totalFramesPosition;
    private readonly long _streamLengthPosition;
    private readonly long _moviSizePosition;
    private readonly long _moviDataStart;
    /// <summary>
    /// Each entry holds one frame's offset, measured from the movi tag, and its unpadded size, for
    /// the idx1 index.
    /// </summary>
    private readonly List<(uint Offset, uint Size)> _index = new();
    private bool _completed;

    public MjpegAviWriter(string path, int width, int height, int fps)
    {
        // CreateNew throws if the file already exists. ReadWrite access is needed because the
        // headers are patched after writing.
        _stream = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read);
        _writer = new BinaryWriter(_stream, Encoding.ASCII, leaveOpen: true);

        FourCc("RIFF");
        _riffSizePosition = Position;
        UInt32(0);
        FourCc("AVI ");
        FourCc("LIST");
        var headerListSizePosition = Position;
        UInt32(0);
        FourCc("hdrl");

        FourCc("avih");
        UInt32(56);
        // Microseconds per frame: 30 fps gives 33333. An fps of zero throws DivideByZeroException.
        UInt32((uint)(1_000_000 / fps));
        UInt32(0);
        UInt32(0);
        UInt32(0x10);
        _totalFramesPosition = Position;
        UInt32(0);
        UInt32(0);
        UInt32(1);
        UInt32(0);
        UInt32((uint)width);
        UInt32((uint)height);
        for (var i = 0; i < 4; i++)
            UInt32(0);

        FourCc("LIST");
        var streamListSizePosition = Position;
        UInt32(0);
        FourCc("strl");

        FourCc("strh");
        UInt32(56);
        FourCc("vids");
        FourCc("MJPG");
        UInt32(0);
        UInt16(0);
        UInt16(0);
        UInt32(0);
        UInt32(1);
        UInt32((uint)fps);
        UInt32(0);
        _streamLengthPosition = Position;
        UInt32(0);
        UInt32(0);
        UInt32(uint.MaxValue);
        UInt32(0);
        UInt16(0);
        UInt16(0);
        UInt16((ushort)width);
        UInt16((ushort)height);

        FourCc("strf");
        UInt32(40);
        UInt32(40);
        Int32(width);
        Int32(height);
        UInt16(1);
        UInt16(24);
        FourCc("MJPG");
        // Size of an uncompressed 24-bit frame: 1920x1080 gives 6,220,800.
        UInt32((uint)(width * height * 3));
        Int32(0);
        Int32(0);
        UInt32(0);
        UInt32(0);

        // The inner strl list is patched before the outer hdrl list, so both lengths cover
        // everything written so far.
        PatchSize(streamListSizePosition);
        PatchSize(headerListSizePosition);

        FourCc("LIST");
        _moviSizePosition = Position;
        UInt32(0);
        FourCc("movi");
        _moviDataStart = Position;
    }

    private long Position => _stream.Position;

    public void AddFrame(Image image)
    {
        if (_completed)
            throw new InvalidOperationException("AVI đã hoàn tất.");

        // The JPEG encoder and the quality-78 parameter are created once and reused for every
        // later frame. First throws if no JPEG encoder is installed.
        _jpegCodec ??= ImageCodecInfo.GetImageEncoders().First(codec => codec.FormatID == ImageFormat.Jpeg.Guid);
        if (_jpegParameters is null)
        {
            _jpegParameters = new EncoderParameters(1);
            _jpegParameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 78L);
        }

        using var buffer = new MemoryStream();
        image.Save(buffer, _jpegCodec, _jpegParameters);
        // GetBuffer can be longer than the encoded data, so the span is cut to the stream length.
        AddJpegFrame(buffer.GetBuffer().AsSpan(0, checked((int)buffer.Length)));
    }

    internal void AddJpegFrame(ReadOnlySpan<byte> data)
    {
        if (_completed)
            throw new InvalidOperationException("AVI đã hoàn tất.");

        var size = checked((uint)data.Length);
        var chunkPosition = Position;
        FourCc("00dc");
        UInt32(size);
        _writer.Write(data.ToArray());
        // RIFF chunks must have even length, so a 5-byte frame gets one padding byte. The recorded
        // size stays 5.
        if ((size & 1u) == 1u)
            _writer.Write((byte)0);
        // The first chunk starts at _moviDataStart, so it gets offset 4, measured from the movi
        // tag four bytes earlier.
        _index.Add((checked((uint)(chunkPosition - _moviDataStart + 4)), size));
    }

    public void Complete()
    {
        // Repeated calls do nothing, so the index is written only once.
        if (_completed)
            return;
        _completed = true;

        var end = Position;
        // The movi size is fixed before idx1 is written, keeping the index outside the movi list.
        Patch(_moviSizePosition, checked((uint)(end - _moviSizePosition - 4)));
        FourCc("idx1");
        // Each index entry is 16 bytes: tag, flags, offset and size.
        UInt32(checked((uint)(_index.Count * 16)));
        foreach (var item in _index)
        {
            FourCc("00dc");
            UInt32(0x10);
            UInt32(item.Offset);
            UInt32(item.Size);
        }

        Patch(_totalFramesPosition, (uint)_index.Count);
        Patch(_streamLengthPosition, (uint)_index.Count);
        // The RIFF size excludes only its own tag and size field.
        Patch(_riffSizePosition, checked((uint)(Position - 8)));
        _writer.Flush();
        _stream.Flush(flushToDisk: true);
    }

    private void PatchSize(long sizePosition)
    {
        Patch(sizePosition, checked((uint)(Position - sizePosition - 4)));
    }

    private void Patch(long position, uint value)
    {
        // Restoring the position lets later writes keep appending at the end of the file.
        var current = Position;
        _stream.Position = position;
        UInt32(value);
        _stream.Position = current;
    }

    private void FourCc(string value) => _writer.Write(Encoding.ASCII.GetBytes(value));
    private void UInt16(ushort value) => _writer.Write(value);
    private void UInt32(uint value) => _writer.Write(value);
    private void Int32(int value) => _writer.Write(value);

    public void Dispose()
    {
        _jpegParameters?.Dispose();
        _writer.Dispose();
        _stream.Dispose();
    }
}

/*
 * Frames open with the ASCII bytes 'I' 'P' and close with 'E' 'D'. The fixed field lengths and
 * per-chunk limits are in bytes. The 320x240 screen matches a 9600-byte MonochromeBitmap buffer.
 */
using System.Buffers.Binary;

namespace CalraNo.solmelor.Protocol;

public static class ProtocolConstants
{
    public const byte FrameHeader0 = (byte)'I';
    public const byte FrameHeader1 = (byte)'P';
    public const byte FrameTail0 = (byte)'E';
    public const byte FrameTail1 = (byte)'D';

    public const byte ProtocolVersion = 0x01;
    /// <summary>
    /// The fixed overhead adds up to 12 bytes, and FixedHeaderBytes adds up to 6.
    /// </summary>
    public const int FrameOverheadBytes = 2 + 2 + 2 + 1 + 1 + 2 + 2;
    public const int FixedHeaderBytes = 1 + 1 + 2 + 2;

    public const int DefaultBaudRate = 250_000;

    public const int PresetNameLength = 32;
    public const int ExecutionInfoLength = 128;
    public const int TestFileNameLength = 64;
    public const int ResultNameLength = 64;
    public const int ErrorDescriptionLength = 32;
    public const int FirmwarePreviewLength = 16;

    public const ushort MaxScreenshotChunkBytes = 1024;
    public const ushort MaxResultSampleChunk = 1024;
    public const ushort DefaultFirmwareChunkSize = 1024;

    public const int ScreenWidth = 320;
    public const int ScreenHeight = 240;
}

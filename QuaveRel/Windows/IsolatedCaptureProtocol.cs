/*
 * Encodes the 16-byte little-endian request sent to a separate capture helper and checks its
 * 32-byte response header before any pixel payload is trusted. Each request carries a nonzero
 * sequence number that the response must echo, along with the helper's process id, so a stale or
 * foreign reply is rejected.
 */
using System.Buffers.Binary;

namespace QuaveRel.Windows;

/// <summary>
/// The worker's answer to one request. Every value but Ok is a failure whose name is one of
/// LyricAnalysisDiagnostics' reasons; TryHeader refuses any value above InternalError.
/// </summary>
internal enum IsolatedCaptureStatus : ushort {
    Ok, InvalidRequest, InvalidWindow, ProcessMismatch, Minimized, HiddenWindow, ProtectedWindow,
    AffinityUnavailable, InvalidBounds, InvalidDimensions, GdiUnavailable, PrintFailed, BlankFrame,
    InternalError
}

internal readonly record struct IsolatedCaptureHeader(IsolatedCaptureStatus Status, int Width, int Height, int Payload);

internal static class IsolatedCaptureProtocol {
    internal const int RequestBytes = 16;
    internal const int ResponseBytes = 32;
    internal const int MaxAxis = 8192;
    internal const int MaxPixels = 4_194_304;
    internal const uint RequestMagic = 0x5143_444C;
    internal const uint ResponseMagic = 0x5043_444C;
    /// <summary>
    /// Bytes 12 to 15 stay zero from the array allocation. Zero is refused as a sequence because
    /// TryHeader treats a zero sequence as invalid.
    /// </summary>
    internal static byte[] Request(uint sequence) {
        if (sequence == 0) throw new ArgumentOutOfRangeException(nameof(sequence));
        var data = new byte[RequestBytes];
        BinaryPrimitives.WriteUInt32LittleEndian(data, RequestMagic);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(4), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(6), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(8), sequence);
        return data;
    }
    internal static bool TryHeader(ReadOnlySpan<byte> bytes, uint sequence,
        int expectedPid, out IsolatedCaptureHeader header) {
        header = default;
        if (bytes.Length != ResponseBytes || sequence == 0 || expectedPid <= 0 ||
            BinaryPrimitives.ReadUInt32LittleEndian(bytes) != ResponseMagic ||
            BinaryPrimitives.ReadUInt16LittleEndian(bytes[4..]) != 1 ||
            BinaryPrimitives.ReadUInt32LittleEndian(bytes[8..]) != sequence ||
            (int)BinaryPrimitives.ReadUInt32LittleEndian(bytes[24..]) != expectedPid ||
            BinaryPrimitives.ReadUInt32LittleEndian(bytes[28..]) != 0) return false;
        var status = (IsolatedCaptureStatus)BinaryPrimitives.ReadUInt16LittleEndian(bytes[6..]);
        if (status > IsolatedCaptureStatus.InternalError) return false;
        uint width = BinaryPrimitives.ReadUInt32LittleEndian(bytes[12..]);
        uint height = BinaryPrimitives.ReadUInt32LittleEndian(bytes[16..]);
        uint payload = BinaryPrimitives.ReadUInt32LittleEndian(bytes[20..]);
        // A failure status must carry no image. Success needs each side in 1..8192, at most
        // 4,194,304 pixels and a payload of exactly width×height×4, so 100×20 requires 8000 bytes.
        if (status != IsolatedCaptureStatus.Ok) {
            if (width != 0 || height != 0 || payload != 0) return false;
        } else if (width is 0 or > MaxAxis || height is 0 or > MaxAxis ||
            (ulong)width * height > MaxPixels || payload != (ulong)width * height * 4) return false;
        header = new(status, (int)width, (int)height, (int)payload);
        return true;
    }
}

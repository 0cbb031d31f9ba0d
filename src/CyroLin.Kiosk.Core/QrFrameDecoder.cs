/*
 * Decodes attendee QR codes from raw camera frames with one ZXing reader configured once and
 * reused for every call. Decode checks that the buffer covers the stated size, hands the pixels to
 * ZXing as a BGRA luminance source, trims the result and rejects empty or over-long text, so
 * callers see only null or a short payload.
 */
using ZXing;
using ZXing.Common;

namespace CyroLin.Kiosk.Core;

/// Decodes QR codes from camera frames with the ZXing decoder:
/// QR_CODE only, TRY_HARDER, inverted codes and auto-rotation included.
public sealed class QrFrameDecoder
{
    private readonly BarcodeReaderGeneric _reader = new()
    {
        AutoRotate = true,
        Options = new DecodingOptions
        {
            PossibleFormats = new[] { BarcodeFormat.QR_CODE },
            TryHarder = true,
            TryInverted = true,
        },
    };

    /// `bgra`: top-down 8-bit BGRA pixel data (width × height × 4 bytes),
    /// e.g. a WPF RenderTargetBitmap. Returns the raw payload string, or
    /// null when no valid code is in frame.
    public string? Decode(byte[] bgra, int width, int height)
    {
        // Example: a 640 × 480 frame needs at least 1,228,800 bytes; longer buffers are accepted.
        if (bgra == null || width <= 0 || height <= 0 || bgra.Length < width * height * 4)
            return null;
        var text = _reader.Decode(new RGBLuminanceSource(bgra, width, height,
            RGBLuminanceSource.BitmapFormat.BGRA32))?.Text?.Trim();
        // The length limit applies after trimming.
        if (string.IsNullOrEmpty(text) || text.Length > 512)
            return null;   // registration payloads are short; anything longer is junk frame noise
        return text;
    }
}

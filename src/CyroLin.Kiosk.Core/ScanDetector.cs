/*
 * Tells scanner bursts apart from typing by timing each keystroke against the previous one. Char
 * and Enter share the buffer and the last-keystroke time, and the caller supplies the clock to
 * both.
 */
using System.Text;

namespace CyroLin.Kiosk.Core;

/// <summary>
/// Recognises a USB HID barcode scanner: a wedge keyboard that types a whole code and ends with Enter,
/// typically inside 25ms (`spec/08` §8.5.3.3). A person cannot produce that, so a fast burst followed by
/// Enter is a scan, and normal keyboard typing on the same input is ignored safely. Pure.
/// </summary>
public sealed class ScanDetector
{
    /// <summary>Keystrokes further apart than this break the burst.</summary>
    public TimeSpan MaxGap { get; set; } = TimeSpan.FromMilliseconds(60);
    /// <summary>Shorter bursts are ignored — a few accidental keys should not look up a person.</summary>
    public int MinLength { get; set; } = 3;

    readonly StringBuilder _buf = new();
    DateTime _last;

    public int Length => _buf.Length;

    /// <summary>A printable character arrived. Returns <c>true</c> when it starts a fresh burst.</summary>
    public bool Char(string text, DateTime now)
    {
        // With MaxGap at 60 ms, characters at 0, 10 and 20 ms join one burst. A character at 100
        // ms is 80 ms after the previous one, so it discards them and starts a new burst.
        bool fresh = _buf.Length == 0 || now - _last > MaxGap;
        if (fresh) _buf.Clear();
        _buf.Append(text);
        _last = now;
        return fresh;
    }

    /// <summary>Enter arrived. Returns the scanned code, or <c>null</c> when it was not one — the burst is
    /// too short, or too many milliseconds have passed for a scanner to have produced it.</summary>
    public string? Enter(DateTime now)
    {
        // Enter must also arrive within MaxGap of the last character. Trimming means a burst of
        // only spaces yields null.
        string? code = _buf.Length >= MinLength && now - _last <= MaxGap ? _buf.ToString().Trim() : null;
        // The buffer is cleared whether or not a code was accepted, so the next burst starts
        // empty.
        _buf.Clear();
        return string.IsNullOrEmpty(code) ? null : code;
    }
}

/*
 * Opens a shared, read-only capture of a colour camera through Windows Media Capture, copies
 * each frame as BGRA bytes into a WPF WriteableBitmap for preview, and runs _decoder on the frames
 * until the first result is raised through Decoded. StartAsync picks the device and format and
 * starts a frame reader. The reader's FrameArrived handler, OnFrame, runs off the UI thread and
 * hands every result to the UI through the Dispatcher passed in. Three Interlocked flags
 * coordinate the two threads: one preview post at a time, one decode at a time, and a stop flag
 * set by the first decode or by DisposeAsync, after which frames are dropped.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Windows.Devices.Enumeration;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using CyroLin.Kiosk.Core;

namespace CyroLin.Kiosk.Services;

public sealed class CameraQrScanner : IAsyncDisposable
{
    private readonly Dispatcher _ui;
    private readonly bool _mirror;
    private readonly QrFrameDecoder _decoder = new();

    /// <summary>
    /// Raised on the UI thread, at most once per instance, because the decode that raises it also
    /// sets _stopped.
    /// </summary>
    public event Action<string>? Decoded;
    /// <summary>
    /// Raised on the UI thread whenever a new bitmap is created, on the first preview and again if
    /// the frame size changes, so subscribers must rebind to the new source.
    /// </summary>
    public event Action<ImageSource>? PreviewReady;

    private MediaCapture? _capture;
    private MediaFrameReader? _reader;
    private DateTime _lastDecode = DateTime.MinValue;
    private WriteableBitmap? _preview;
    private int _decoding;       // Interlocked
    private int _previewPending; // Interlocked — preview marshal off the frame thread
    private int _stopped;        // Interlocked — set before teardown

    public CameraQrScanner(Dispatcher ui, bool mirror)
    {
        _ui = ui;
        _mirror = mirror;
    }

    /// <summary>
    /// Reports failure through the returned result instead of throwing. Any failure after the
    /// MediaCapture is created runs DisposeAsync first.
    /// </summary>
    public async Task<CameraStartResult> StartAsync(string? preferredName)
    {
        var groups = await MediaFrameSourceGroup.FindAllAsync();
        // Colour preview/record sources only. A device whose name matches the
        // preference ranks first, then a front-panel camera.
        var (group, info) = groups
            .Select(g => (Group: g, Source: g.SourceInfos.FirstOrDefault(s =>
                s.SourceKind == MediaFrameSourceKind.Color && s.MediaStreamType is MediaStreamType.VideoPreview or MediaStreamType.VideoRecord)))
            .Where(x => x.Source != null)
            .OrderByDescending(x => !string.IsNullOrWhiteSpace(preferredName)
                && x.Group.DisplayName.Contains(preferredName!, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(x => x.Source!.DeviceInformation?.EnclosureLocation?.Panel == Panel.Front)
            .FirstOrDefault();
        // Reached when no group has a colour preview or record source, including when no
        // devices are found at all.
        if (group == null || info == null)
            return new CameraStartResult(CameraStartStatus.NoCamera);

        try
        {
            _capture = new MediaCapture();
            await _capture.InitializeAsync(new MediaCaptureInitializationSettings
            {
                SourceGroup = group,
                SharingMode = MediaCaptureSharingMode.SharedReadOnly,
                MemoryPreference = MediaCaptureMemoryPreference.Cpu,
                StreamingCaptureMode = StreamingCaptureMode.Video,
            });
            if (_capture.FrameSources[info.Id] is not { } src)
                throw new InvalidOperationException("No frame source.");

            // Small frames decode faster; among those the widest, then the highest frame rate.
            var fmt = src.SupportedFormats
                .Where(f => f.VideoFormat.Width <= 1280 && f.VideoFormat.Width >= 640)
                .OrderByDescending(f => f.VideoFormat.Width)
                .ThenByDescending(f => (double)f.FrameRate.Numerator / Math.Max(1u, f.FrameRate.Denominator))
                .FirstOrDefault();
            // With no format between 640 and 1280 wide, the source keeps whatever format it
            // already has.
            if (fmt != null)
                await src.SetFormatAsync(fmt);

            _reader = await _capture.CreateFrameReaderAsync(src);
            // Realtime mode lets frames be dropped while the handler is busy, so
            // TryAcquireLatestFrame sees the newest frame rather than a backlog.
            _reader.AcquisitionMode = MediaFrameReaderAcquisitionMode.Realtime;
            // Subscribed before StartAsync so no early frames are missed.
            _reader.FrameArrived += OnFrame;
            var status = await _reader.StartAsync();
            if (status != MediaFrameReaderStartStatus.Success)
            {
                await DisposeAsync();
                return new CameraStartResult(CameraStartStatus.Failed, Detail: "Reader failed to start: " + status);
            }

            return new CameraStartResult(CameraStartStatus.Started, group.DisplayName);
        }
        catch (Exception ex)
        {
            await DisposeAsync();
            // 0xC00D3704: the camera hardware could not start streaming, as when another app holds it.
            var status = ex switch
            {
                UnauthorizedAccessException => CameraStartStatus.AccessDenied,
                COMException { HResult: unchecked((int)0xC00D3704) } => CameraStartStatus.InUse,
                _ => CameraStartStatus.Failed,
            };
            return new CameraStartResult(status, Detail: ex.Message);
        }
    }

    private void OnFrame(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        if (Volatile.Read(ref _stopped) == 1) return;
        using var frame = sender.TryAcquireLatestFrame();
        var bmp = frame?.VideoMediaFrame?.SoftwareBitmap;
        if (bmp == null) return;         // d3d surface — CPU mode already converts, but guard

        SoftwareBitmap? converted = null;  // outlives the try: the preview post captures it
        try
        {
            if (bmp.BitmapPixelFormat != BitmapPixelFormat.Bgra8 || bmp.BitmapAlphaMode != Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied)
                bmp = converted = SoftwareBitmap.Convert(bmp, BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);

            int w = bmp.PixelWidth, h = bmp.PixelHeight;
            // Four bytes per BGRA pixel, for example 1280×720×4 = 3,686,400 bytes. A fresh array
            // is used for each frame.
            var pixels = new byte[w * h * 4];
            bmp.CopyToBuffer(pixels.AsBuffer());

            // Preview goes out at capture rate but one post at a time. Frames are
            // immutable from here on (the next CopyToBuffer targets a new array),
            // so the closure can hold this one without racing the reader.
            if (Interlocked.CompareExchange(ref _previewPending, 1, 0) == 0)
                _ui.BeginInvoke(() =>
                {
                    try { ShowPreview(pixels, w, h); }
                    finally { Volatile.Write(ref _previewPending, 0); }
                }, DispatcherPriority.Render);

            // One decode in flight, and a small rate floor so slow frame rates
            // don't queue back-to-back.
            if ((DateTime.UtcNow - _lastDecode).TotalMilliseconds < 120) return;
            if (Interlocked.CompareExchange(ref _decoding, 1, 0) != 0) return;
            // The floor is measured from the start of the last decode. At 30 fps, frames arrive
            // about 33 ms apart, so roughly every fourth frame is eligible.
            _lastDecode = DateTime.UtcNow;
            try
            {
                var text = _decoder.Decode(pixels, w, h);      // background thread
                // Exchange makes only the first successful decode raise Decoded. Once it sets
                // _stopped, OnFrame drops all later frames, and the preview freezes too.
                if (text != null && Interlocked.Exchange(ref _stopped, 1) == 0)
                    _ui.BeginInvoke(() => Decoded?.Invoke(text));
            }
            finally { Volatile.Write(ref _decoding, 0); }
        }
        catch (Exception ex)
        {
            // This runs on a thread-pool thread off the frame callback — anything
            // escaping here is fatal to the process, so log and carry on.
            App.Log("Camera frame: " + ex.Message);
        }
        finally { converted?.Dispose(); }
    }

    private void ShowPreview(byte[] pixels, int w, int h)
    {
        if (Volatile.Read(ref _stopped) == 1 && _preview == null) return;  // teardown raced the post
        // Reallocated only when the frame size changes. Otherwise the same bitmap is overwritten
        // in place, so the bound ImageSource stays valid.
        if (_preview == null || _preview.PixelWidth != w || _preview.PixelHeight != h)
        {
            _preview = new WriteableBitmap(w, h, 96, 96, PixelFormats.Pbgra32, null);
            PreviewReady?.Invoke(_preview);
        }
        // Stride is width×4, for example 2560 bytes for a 640-pixel-wide frame.
        _preview.WritePixels(new Int32Rect(0, 0, w, h), pixels, w * 4, 0);
    }

    /// <summary>
    /// Only exposed to callers; the scanner itself never flips pixels.
    /// </summary>
    public bool Mirror => _mirror;

    /// <summary>
    /// Swapping each field with null before using it means a second call finds nothing to stop or
    /// dispose.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Interlocked.Exchange(ref _stopped, 1);   // before StopAsync — in-flight frames must not decode
        var reader = Interlocked.Exchange(ref _reader, null);
        if (reader != null)
        {
            // Unsubscribed before StopAsync so no new frames reach OnFrame during shutdown.
            reader.FrameArrived -= OnFrame;
            try { await reader.StopAsync(); } catch (Exception ex) { App.Log("Camera stop: " + ex.Message); }
            reader.Dispose();
        }
        var cap = Interlocked.Exchange(ref _capture, null);
        try { cap?.Dispose(); } catch (COMException ex) { App.Log("Camera dispose: " + ex.Message); }
    }
}

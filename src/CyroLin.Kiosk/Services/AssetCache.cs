/*
 * Fetches images by numeric id through the API client, decodes them once, and memoizes every
 * result, storing failures as null. LoadAsync and PreloadAsync fill the cache, while Get only
 * reads it, so Get returns null both for ids never loaded and for ones that failed.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CyroLin.Kiosk.Core;

namespace CyroLin.Kiosk.Services;

/// Downloads event branding assets once and keeps them decoded in memory.
/// Data that doesn't start like a bitmap is tried as SVG first.
public sealed class AssetCache
{
    private readonly KioskApiClient _api;
    private readonly ConcurrentDictionary<int, ImageSource?> _cache = new();
    public AssetCache(KioskApiClient api) => _api = api;

    public ImageSource? Get(int? id) => id.HasValue && _cache.TryGetValue(id.Value, out var i) ? i : null;

    public async Task<ImageSource?> LoadAsync(int? id, CancellationToken ct = default)
    {
        if (id is null) return null;
        if (_cache.TryGetValue(id.Value, out var hit)) return hit;
        var bytes = await _api.MediaAsync(id.Value, ct);
        var img = bytes is null ? null : Decode(bytes);
        _cache[id.Value] = img; // negative cache too, so a dead id isn't refetched
        return img;
    }

    public async Task PreloadAsync(IEnumerable<int?> ids, CancellationToken ct = default)
    {
        // Null and repeated ids are skipped, and loads run one after another rather than in
        // parallel.
        foreach (int id in ids.Where(i => i.HasValue).Distinct())
            await LoadAsync(id, ct);
    }

    public void Clear() => _cache.Clear();

    public static ImageSource? Decode(byte[] bytes)
    {
        // Data counts as SVG only when it is longer than four bytes and its first byte is none of
        // the listed values; if SvgRenderer returns null, the data still falls through to the
        // bitmap decoder.
        bool looksSvg = bytes.Length > 4 && bytes[0] != 0x89 && bytes[0] != 0xFF
                        && bytes[0] != 'G' && bytes[0] != 'R' && bytes[0] != 'B';
        if (looksSvg)
        {
            var drawn = SvgRenderer.TryRender(bytes);
            if (drawn is not null) return drawn;
        }
        try
        {
            var bi = new BitmapImage();
            using var ms = new MemoryStream(bytes);
            bi.BeginInit();
            // OnLoad reads the whole stream during EndInit, so disposing the MemoryStream
            // afterwards is fine, and Freeze lets the image be used from other threads.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.StreamSource = ms;
            bi.EndInit();
            bi.Freeze();
            return bi;
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or InvalidOperationException or ArgumentException)
        {
            return null;
        }
    }
}

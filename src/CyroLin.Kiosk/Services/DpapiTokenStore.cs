/*
 * Keeps a single token string in a file under local application data, encrypted with DPAPI for the
 * current Windows user and a fixed entropy value, and mirrors it in an in-memory cache once it is
 * read or written. Load, Save and Clear keep the file and the cache in step.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using CyroLin.Kiosk.Core;
namespace CyroLin.Kiosk.Services;

public sealed class DpapiTokenStore : ITokenStore
{
    /// <summary>
    /// Must be the same for Protect and Unprotect. A change makes existing files fail to decrypt,
    /// and Load then deletes them.
    /// </summary>
    private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("CyroLin.Kiosk.v1");
    private readonly string _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyroLin", "kiosk.dat");
    private string? _cache;

    public string? Load()
    {
        if (_cache != null) return _cache;
        try
        {
            if (!File.Exists(_path)) return null;
            // A file that this user cannot decrypt, or that is corrupt, throws
            // CryptographicException and is deleted through Clear. An IOException returns null and
            // leaves the file in place.
            var raw = ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser);
            _cache = System.Text.Encoding.UTF8.GetString(raw);
            return _cache;
        }
        catch (CryptographicException) { Clear(); return null; }
        catch (IOException) { return null; }
    }

    public void Save(string token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Any write failure propagates, and the cache is set only after the file is written.
        File.WriteAllBytes(_path, ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(token), Entropy, DataProtectionScope.CurrentUser));
        _cache = token;
    }

    public void Clear()
    {
        _cache = null;
        try { if (File.Exists(_path)) File.Delete(_path); } catch (IOException) { }
    }
}

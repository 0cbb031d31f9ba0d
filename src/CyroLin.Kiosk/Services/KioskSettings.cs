/*
 * Holds the kiosk configuration, read once from appsettings.json next to the executable, with
 * every property defaulting to its initializer value. It also checks a staff PIN against the
 * stored hash.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyroLin.Kiosk.Services;

public sealed class KioskSettings
{
    public string ServerUrl { get; set; } = "https://localhost:7201/";
    public string AppVersion { get; set; } = "1.0.0";
    // SHA-256 of the staff exit PIN.
    public string StaffPinSha256 { get; set; } = "";
    // Heartbeat cadence.
    public int HeartbeatSeconds { get; set; } = 20;
    public bool KioskMode { get; set; } = true;
    public bool AllowUntrustedDevCertificate { get; set; }
    public bool CameraScan { get; set; } = true;
    // Preferred camera device; empty = automatic pick.
    public string CameraName { get; set; } = "";
    public bool CameraMirror { get; set; } = true;
    public int CameraTimeoutSeconds { get; set; } = 45;

    public static KioskSettings Load()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        try
        {
            if (File.Exists(path))
            {
                string json = File.ReadAllText(path);
                // Web defaults match camelCase names case-insensitively. Comments and trailing
                // commas are accepted so the file can be hand-edited.
                var opts = new JsonSerializerOptions(JsonSerializerDefaults.Web)
                {
                    ReadCommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true,
                };
                // Properties absent from the JSON keep their defaults. A JSON null literal falls
                // back to all defaults.
                return JsonSerializer.Deserialize<KioskSettings>(json, opts) ?? new();
            }
        }
        catch (JsonException) { }
        return new KioskSettings();
    }

    // SHA-256 of the PIN compared against the configured hash in constant time;
    // an empty hash always fails.
    public bool CheckPin(string pin)
    {
        if (string.IsNullOrEmpty(StaffPinSha256) || string.IsNullOrEmpty(pin)) return false;
        // Produces 64 lowercase hex characters. The stored value is lowercased too, so uppercase
        // hex in the file still matches. FixedTimeEquals returns false when the lengths differ, so
        // a stored value that is not 64 characters long never matches.
        string hex = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(pin))).ToLowerInvariant();
        return CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.ASCII.GetBytes(hex),
            System.Text.Encoding.ASCII.GetBytes(StaffPinSha256.ToLowerInvariant()));
    }
}

/*
 * Defines the data shapes the kiosk exchanges with its API, bound by name through
 * System.Text.Json. Every call yields an ApiResult that carries either a payload or an error code,
 * and KioskErrorCodes turns those codes into checks such as IsNetwork and IsBlocking. Payloads
 * include activation, the bootstrap bundle (kiosk, event, searchable objects with their template
 * and printer, sponsor banners), search results, participant detail, print jobs and heartbeats.
 * They are meant to be read with KioskJson.Options, and EventInfo turns its ISO date strings into
 * a display label.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using CyroLin.Domain;
using CyroLin.Domain.Badges;

namespace CyroLin.Kiosk.Core;

/// <summary>
/// A call's outcome: <see cref="Ok"/> with the payload <see cref="Data"/>, or !Ok with the
/// API's error <see cref="Code"/> and the raw <see cref="ErrorData"/> (lockout countdowns,
/// 429 waits). A transport failure is the synthetic "network" code — check <see cref="IsNetwork"/>.
/// </summary>
public sealed record ApiResult<T>(bool Ok, T? Data, string Code, string Message, int Status, JsonElement? ErrorData = null)
{
    /// <summary>
    /// Uses ordinal string equality against the constant, so only the exact lowercase value
    /// "network" counts as a transport failure.
    /// </summary>
    public bool IsNetwork => Code == KioskErrorCodes.Network;
}

/// <summary>
/// The stable API error codes plus the one client-only code ("network").
/// </summary>
public static class KioskErrorCodes
{
    /// <summary>
    /// These values are matched exactly against the Code that comes back in results. Changing a
    /// constant's text stops it matching, and IsBlocking and IsNetwork would then misclassify the
    /// response.
    /// </summary>
    public const string Network = "network";
    public const string Unknown = "kiosk-unknown";
    public const string Inactive = "kiosk-inactive";
    public const string Pending = "kiosk-pending";
    public const string EventDisabled = "event-disabled";
    public const string EventDraft = "event-draft";
    public const string EventCompleted = "event-completed";
    public const string ConfigMissing = "config-missing";
    public const string InvalidCode = "invalid-code";
    public const string Locked = "locked";
    public const string RateLimited = "rate-limited";
    public const string InvalidSearch = "invalid-search";
    public const string NotFound = "not-found";
    public const string Already = "already";
    public const string InFlight = "in-flight";
    public const string Blocked = "blocked";
    public const string PrintDisabled = "print-disabled";
    public const string Server = "server";

    /// <summary>Kiosk-level states whose ONLY remaining action is Reboot — the exhaustive set
    /// EXCEPT "print-disabled" (that one leaves searching available, so it is per-result).</summary>
    public static bool IsBlocking(string? c) => c is Unknown or Pending or Inactive or EventDisabled
        or ConfigMissing or EventDraft or EventCompleted;
}

// --- response data ---

public sealed class ActivateData
{
    /// <summary>
    /// The non-null initializers mean a property missing from the JSON leaves an empty string or an
    /// empty object, not null. Only an explicit JSON null overrides them.
    /// </summary>
    public string Token { get; set; } = "";
    public int ExpiresInDays { get; set; }
    public KioskInfo Kiosk { get; set; } = new();
}

public sealed class KioskInfo
{
    public int Id { get; set; }
    public string KioskCode { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Location { get; set; }
}

public sealed class EventInfo
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Ref { get; set; } = "";
    public string StartDate { get; set; } = "";   // ISO yyyy-MM-dd
    public string EndDate { get; set; } = "";
    public string StartTime { get; set; } = "";
    public string EndTime { get; set; } = "";
    public string Venue { get; set; } = "";
    public string City { get; set; } = "";
    public string Country { get; set; } = "";
    public string TimeZone { get; set; } = "";
    public int? LogoAssetId { get; set; }
    public int? BannerAssetId { get; set; }

    /// <summary>The welcome-screen date range: same day → "15 May 2026"; same month
    /// and year → "14 – 16 May 2026" (en-dash); otherwise the two formatted dates. The raw ISO
    /// strings stay available for anything that needs them.</summary>
    public string DateRange
    {
        get
        {
            // TryParse with the invariant culture accepts the ISO yyyy-MM-dd form. If the start
            // cannot be parsed, the raw StartDate text is shown unchanged, and that can be an
            // empty string.
            if (!System.DateOnly.TryParse(StartDate, System.Globalization.CultureInfo.InvariantCulture, out var s))
                return StartDate;
            // If the end cannot be parsed, the label falls back to the start date alone. For
            // example, "2026-05-15" through "2026-05-15" gives "15 May 2026".
            if (!System.DateOnly.TryParse(EndDate, System.Globalization.CultureInfo.InvariantCulture, out var e) || s == e)
                return s.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
            // A range within one month and year names the month only once. For example, 2026-05-14
            // to 2026-05-16 gives "14 – 16 May 2026". The same month in different years fails this
            // check and drops through to the full form.
            if (s.Month == e.Month && s.Year == e.Year)
                return s.Day + " – " + e.Day + " " + e.ToString("MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
            // Any other pair shows two full dates. For example, 2026-05-30 to 2026-06-02 gives "30
            // May 2026 – 2 Jun 2026". An end before the start is not reordered.
            return s.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture) + " – "
                 + e.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}

public sealed class SearchField
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    /// <summary>
    /// Defaults to partial matching when the server omits the field.
    /// </summary>
    public string Match { get; set; } = "partial"; // "partial" | "exact" (server-normalized)
}

public sealed class TemplateInfo
{
    public int Id { get; set; }
    public int Version { get; set; }
    public string Name { get; set; } = "";
    public decimal WidthMm { get; set; }
    public decimal HeightMm { get; set; }
    public string Orientation { get; set; } = "Portrait";
    public BadgeDesign Design { get; set; } = new();
}

public sealed class PrinterInfo
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Brand { get; set; } = "";
    public string Model { get; set; } = "";
    public string Status { get; set; } = "";
    public string? WindowsName { get; set; }
    public bool IsActive { get; set; }
    public PrinterSettings Settings { get; set; } = new();
}

public sealed class ObjectInfo
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Code { get; set; } = "";
    public string Color { get; set; } = "#1E4FD8";
    public List<SearchField> SearchFields { get; set; } = new();
    /// <summary>
    /// Template and Printer start as empty objects. They become null only when the JSON sends an
    /// explicit null, so an empty instance can also mean the property was absent.
    /// </summary>
    public TemplateInfo? Template { get; set; } = new();
    public PrinterInfo? Printer { get; set; } = new();
}

public sealed class BannerInfo
{
    public int Id { get; set; }
    public int AssetId { get; set; }
    public string Sponsor { get; set; } = "";
    public int Order { get; set; }
}

public sealed class SponsorBannersInfo
{
    public bool Enabled { get; set; }
    /// <summary>
    /// Banners rotate every 5 seconds unless the payload gives another interval. Header and Footer,
    /// by contrast, stay null when absent.
    /// </summary>
    public int IntervalSec { get; set; } = 5;
    public List<BannerInfo>? Header { get; set; }
    public List<BannerInfo>? Footer { get; set; }
}

public sealed class BootstrapData
{
    public string ConfigVersion { get; set; } = "";
    public KioskInfo Kiosk { get; set; } = new();
    public EventInfo Event { get; set; } = new();
    public List<ObjectInfo> Objects { get; set; } = new();
    public SponsorBannersInfo SponsorBanners { get; set; } = new();
    public KioskConfig Config { get; set; } = new();
    public bool MaskEmail { get; set; }
    /// <summary>
    /// When the payload omits a contact, this default phrase is what gets shown.
    /// </summary>
    public string SupportContact { get; set; } = "the registration desk";
}

public sealed class BlockedInfo
{
    public string? EventName { get; set; }
    public string? SupportContact { get; set; }
}

public sealed class FieldValue
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    public string Value { get; set; } = "";
}

/// <summary>A search result card: display verbatim, never compose default display text.</summary>
public sealed class ResultCard
{
    public int Id { get; set; }
    public int ObjectId { get; set; }
    public string DisplayName { get; set; } = "";
    public List<FieldValue> Fields { get; set; } = new();
    /// <summary>
    /// Marks a result the kiosk still lists but does not treat like an ordinary selectable card.
    /// </summary>
    public bool Disabled { get; set; }
    public string? Category { get; set; }
    public int? PhotoAssetId { get; set; }
}

/// <summary>The service's JSON vocabulary: camelCase, null omitted.</summary>
public static class KioskJson
{
    /// <summary>
    /// The Web defaults give camelCase names, case-insensitive property matching on read, and
    /// numbers accepted from JSON strings. WhenWritingNull drops null properties only when
    /// serializing.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}

public sealed class SearchData
{
    public List<ResultCard> Results { get; set; } = new();
    /// <summary>
    /// Set when the search matched more records than the server returned in Results.
    /// </summary>
    public bool TooMany { get; set; }
    public bool AutoPrint { get; set; }
}

public sealed class RateLimitData
{
    /// <summary>
    /// The number of seconds to wait, read from a rate-limited response's error data.
    /// </summary>
    public int WaitSec { get; set; }
}

// --- /api/kiosk/v1 sub-payloads ---

/// <summary>A full participant record: the printer dialog's source of badge values.</summary>
public sealed class ParticipantDetail
{
    public int Id { get; set; }
    public int ObjectId { get; set; }
    public string DisplayName { get; set; } = "";
    public List<FieldValue> Fields { get; set; } = new();
    public bool Disabled { get; set; }
    /// <summary>"in_progress" | "blocked" — blocked details omit category/values.</summary>
    public string Action { get; set; } = "blocked";
    /// <summary>
    /// These nullable fields stay null for a blocked participant, because the server omits them in
    /// that case.
    /// </summary>
    public string? Category { get; set; }
    public string? CategoryColor { get; set; }
    public string? UniqueValue { get; set; }
    public int? PhotoAssetId { get; set; }
    public int TemplateId { get; set; }
    public int TemplateVersion { get; set; }
    /// <summary>
    /// Explains why a participant was blocked. It is null when Action is "in_progress".
    /// </summary>
    public string? Reason { get; set; }
    /// <summary>Source-key → value: publicFieldKeys ∪ photo ∪ email — the badge-render contract.
    /// The deserializer fills this dictionary rather than replacing it, so keys stay case-insensitive.</summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, string> BadgeValues { get; set; } = new(System.StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Holds only the printer fields a job needs: its id, display name and optional Windows queue name.
/// </summary>
public sealed class JobPrinter
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? WindowsName { get; set; }
}

public sealed class JobInfo
{
    /// <summary>
    /// A long rather than an int, so job ids can exceed the Int32 range.
    /// </summary>
    public long JobId { get; set; }
    public string JobType { get; set; } = "";            // "badge" | "test"
    public string Status { get; set; } = "";             // "queued" | "claimed"
    public JobPrinter Printer { get; set; } = new();
    public int TemplateId { get; set; }
    public int TemplateVersion { get; set; }
}

public sealed class HeartbeatData
{
    public string ConfigVersion { get; set; } = "";
    public string KioskStatus { get; set; } = "";
    public string EventStatus { get; set; } = "";
    public string? BlockedCode { get; set; }
    /// <summary>
    /// Deserialized from the JSON date-time string into DateTime. Its Kind follows whatever offset
    /// or "Z" suffix the server sends.
    /// </summary>
    public System.DateTime ServerTime { get; set; }
}

/// <summary>The per-printer status reported with press-time inventory.</summary>
public sealed record HeartbeatPrinter(string Name, string Driver, string Port, bool IsDefault, string Status);

/// <summary>One badge to print: template, source-key values, event, target printer, job name and copies.</summary>
public sealed record BadgePrintRequest(TemplateInfo Template, IReadOnlyDictionary<string, string> Values, EventInfo Event,
    PrinterInfo Printer, string JobName, int Copies);

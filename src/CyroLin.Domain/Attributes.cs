/*
 * Defines the JSON-backed settings for printers, per-object print options and kiosks, plus fixed
 * string catalogues for statuses, attribute types, time zones and event permissions. The three
 * settings classes follow one pattern: Parse turns stored text into an instance, and ToJson writes
 * it back with the shared options in SettingsJson, so names stay the same both ways. JSON
 * properties that are missing keep their initializer defaults. Each catalogue class exposes
 * constants plus an All array, which lookups such as IsValid, IsKnown and LabelOf search.
 */
using System.Text.Json;

namespace CyroLin.Domain;

/// <summary>
/// Web defaults mean camelCase property names on write, case-insensitive name matching on read, and
/// numbers accepted from quoted strings; dictionary keys are not renamed. Every Parse and ToJson in
/// this file uses this one instance, so changing it changes the stored format of all three settings
/// classes.
/// </summary>
internal static class SettingsJson { public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web); }

/// <summary>
/// Print tuning persisted as JSON on <see cref="Objects.PrinterDevice.SettingsJson"/>.
/// Covers the settings listed for every library printer; driver-specific knobs below
/// are only applied where the driver exposes them.
/// </summary>
public sealed class PrinterSettings
{
    /// <summary>
    /// Four edge distances used for PrinterSettings.Margins, each zero by default.
    /// </summary>
    public sealed class Insets
    {
        public decimal Top    { get; set; }
        public decimal Right  { get; set; }
        public decimal Bottom { get; set; }
        public decimal Left   { get; set; }
    }

    /// <summary>How the badge is placed on the sheet/label when smaller than the page.</summary>
    public sealed class PageLayout
    {
        /// <summary>single | grid</summary>
        public string Mode { get; set; } = "single";
        /// <summary>
        /// Grid dimensions; both default to 1, so a freshly parsed layout holds a single badge even
        /// in grid mode.
        /// </summary>
        public int Rows { get; set; } = 1;
        public int Cols { get; set; } = 1;
        /// <summary>
        /// Spacing between grid cells; zero by default, so neighbouring cells touch.
        /// </summary>
        public decimal HGap { get; set; }
        public decimal VGap { get; set; }
        /// <summary>Center the badge within the printable area when it is smaller.</summary>
        public bool AutoCenter { get; set; } = true;
    }

    /// <summary>
    /// Cut and Color default to true and Mirror and Rotate180 to false, so an empty JSON object
    /// yields a colour print with cutting and no flipping.
    /// </summary>
    public sealed class PrintPreferences
    {
        /// <summary>Mirror the output horizontally (DataMax-style driver setting / ZPL ^PM).</summary>
        public bool Mirror { get; set; }

        /// <summary>Cut the media after each badge (TSC / Zebra CZ driver). Zebra kiosk printers differ.</summary>
        public bool Cut { get; set; } = true;

        /// <summary>0–30 darkness.</summary>
        public int Darkness { get; set; }

        /// <summary>Print in colour.</summary>
        public bool Color { get; set; } = true;

        /// <summary>Rotate the image 180° for upside-down driver media.</summary>
        public bool Rotate180 { get; set; }

        /// <summary>requested | driver | printed-the-output — governs the success message.</summary>
        public string PrintConfirm { get; set; } = "driver";

        /// <summary>Cancel and report failure if the job hasn't printed in this many seconds.</summary>
        public int TimeoutSec { get; set; } = 30;

        /// <summary>
        /// Zero by default, so no retry attempts are configured unless the stored JSON sets one.
        /// </summary>
        public int Retries { get; set; }
    }

    /// <summary>Printer-specific calibration. The offset applies to every print of that printer.</summary>
    public sealed class CalibrationOffsets
    {
        public decimal OffsetX { get; set; }
        public decimal OffsetY { get; set; }
    }

    public string PageSize    { get; set; } = "badge";   // badge size, sheet, A4, or Custom
    /// <summary>
    /// PageW and PageH are nullable and stay null for the named page sizes; only Custom gives them
    /// a value.
    /// </summary>
    public decimal? PageW     { get; set; }              // Custom page width (mm)
    public decimal? PageH     { get; set; }              // Custom page height (mm)
    public string Orientation { get; set; } = "Portrait";
    /// <summary>
    /// The nested objects are created by their initializers, so a default instance never has a null
    /// Margins, Layout, Preferences or Calibration. An explicit JSON null for one of them does set
    /// that property to null, because the deserializer assigns whatever it reads.
    /// </summary>
    public Insets Margins     { get; set; } = new();
    public PageLayout Layout      { get; set; } = new();
    /// <summary>Auto | High | Normal | Draft.</summary>
    public string Quality         { get; set; } = "High";
    public int Dpi                { get; set; } = 300;
    public PrintPreferences Preferences { get; set; } = new();
    public CalibrationOffsets Calibration { get; set; } = new();
    /// <summary>Copies printed per request (1–3).</summary>
    public int Copies                     { get; set; } = 1;

    /// <summary>
    /// Returns a usable instance for any stored text. Blank or whitespace input gives defaults, the
    /// JSON literal null deserializes to null and is replaced by defaults, and a JsonException from
    /// malformed input is caught and handled the same way. For example {"dpi":203} yields Dpi 203,
    /// while Copies stays 1 and Quality stays High.
    /// </summary>
    public static PrinterSettings Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new();
        try { return JsonSerializer.Deserialize<PrinterSettings>(json, SettingsJson.Options) ?? new(); }
        catch (JsonException) { return new(); }
    }

    /// <summary>
    /// Writes every property, defaults and null PageW/PageH included, under the camelCase names
    /// that Parse reads back.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, SettingsJson.Options);
}

/// <summary>
/// Print options a member of a participant object can make, serialized on
/// <c>ParticipantObject.DisplayConfigJson</c> — identity-adjacent UX config, not
/// entitlement (the status-specific print count stays the quota).
/// </summary>
public sealed class ObjectPrintConfig
{
    /// <summary>
    /// The defaults match those of PrinterSettings: badge size, Portrait and one copy.
    /// </summary>
    public string PageSize    { get; set; } = "badge";  // badge|sheet|a4
    public string Orientation { get; set; } = "Portrait";
    /// <summary>Copies per request (1–3, and never above the status's remaining quota).</summary>
    public int Copies         { get; set; } = 1;

    /// <summary>
    /// Same fallback rules as PrinterSettings.Parse: blank input, the null literal and malformed
    /// JSON all give a default instance.
    /// </summary>
    public static ObjectPrintConfig Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new();
        try { return JsonSerializer.Deserialize<ObjectPrintConfig>(json, SettingsJson.Options) ?? new(); }
        catch (JsonException) { return new(); }
    }
    public string ToJson() => JsonSerializer.Serialize(this, SettingsJson.Options);
}

/// <summary>
/// Kiosk walk-up presentation + behaviour, serialized on
/// <c>ParticipantObject.KioskConfigJson</c> (the Kiosk Configuration View knobs).
/// Asset ids are <c>MediaAsset</c> ids; search/result attribute names must be in
/// the object's member attribute set.
/// </summary>
public sealed class KioskConfig
{
    // Branding
    public int?  HeaderAssetId { get; set; }
    /// <summary>
    /// As with HeaderAssetId, null means no asset is chosen.
    /// </summary>
    public int?  LogoAssetId   { get; set; }
    public bool UseEventBranding { get; set; } = true;

    // Screens
    public string WelcomeTitle    { get; set; } = "Welcome";
    public string WelcomeMessage  { get; set; } = "Please enter your name or registration ID to find your badge.";
    public bool ShowEventInfo     { get; set; } = true;
    public bool ShowDates         { get; set; } = true;
    public bool ShowVenue         { get; set; } = true;
    public bool ShowCategoryScreen { get; set; } = true;     // pick Person / Category first?
    public int? DefaultObjectId   { get; set; }              // member object used when category screen is off
    /// <summary>
    /// Keyed by object id written as a string, because JSON object keys are strings. The Web
    /// options leave these keys unchanged rather than camel-casing them. An object with no entry
    /// has no configured search attributes.
    /// </summary>
    public Dictionary<string, List<string>> SearchAttrs   { get; set; } = new();   // object id → searchable attr names (OR across attrs)
    /// <summary>
    /// Keyed the same way as SearchAttrs. The values are free strings, so text other than the three
    /// listed modes is stored as it is.
    /// </summary>
    public Dictionary<string, string>       MatchMode     { get; set; } = new();   // "contains" | "starts" | "exact"
    /// <summary>
    /// By default a search waits for 2 characters and lists at most 8 results.
    /// </summary>
    public int MinChars   { get; set; } = 2;
    public int MaxResults { get; set; } = 8;

    /// <summary>
    /// Also keyed by object id as a string, holding the attribute names shown per object.
    /// </summary>
    public Dictionary<string, List<string>> ResultFields  { get; set; } = new();   // attrs shown on the result card
    public bool ShowPhoto        { get; set; } = true;
    public bool MaskEmail        { get; set; } = true;

    // Success
    public bool ShowSponsorBanners { get; set; } = true;      // the sponsorship carousel card
    /// <summary>
    /// Both delays are in seconds; the 90-second session wipe default is longer than the 10-second
    /// success return.
    /// </summary>
    public int  SuccessReturnSec   { get; set; } = 10;        // auto-return delay
    public int  SessionResetSec    { get; set; } = 90;        // hard wipe of name+result data

    // Security
    public int RateLimitPerMin { get; set; } = 20;

    // Actions
    public bool AllowPrint     { get; set; } = true;
    public bool AllowReprint   { get; set; } = true;
    public bool AllowQrScan    { get; set; } = true;
    public bool QrAutoPrint    { get; set; } = true;

    // Idle
    public bool   IdleEnabled  { get; set; } = true;
    /// <summary>
    /// Seconds of inactivity before the idle screen; this applies when IdleEnabled is true.
    /// </summary>
    public int    IdleSeconds  { get; set; } = 60;
    public string IdleMessage  { get; set; } = "Touch anywhere to begin";

    // Language
    public string Language { get; set; } = "English";

    /// <summary>
    /// Same fallback rules as the other Parse methods. In a default instance the dictionaries are
    /// empty, not null.
    /// </summary>
    public static KioskConfig Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new();
        try { return JsonSerializer.Deserialize<KioskConfig>(json, SettingsJson.Options) ?? new(); }
        catch (JsonException) { return new(); }
    }
    public string ToJson() => JsonSerializer.Serialize(this, SettingsJson.Options);
}

/// <summary>Lifecycle status of an event.</summary>
public static class EventStatus
{
    public const string Draft     = "Draft";
    public const string Active    = "Active";
    public const string Disabled  = "Disabled";
    public const string Completed = "Completed";
    /// <summary>
    /// All keeps declaration order, with Draft first.
    /// </summary>
    public static readonly string[] All = { Draft, Active, Disabled, Completed };
}

/// <summary>Printer status values.</summary>
public static class PrinterStatus
{
    public const string Online   = "Online";
    public const string Offline  = "Offline";
    /// <summary>
    /// The stored value contains a space, so any match must use the full text "Paper out".
    /// </summary>
    public const string PaperOut = "Paper out";
    public const string Error    = "Error";
    public static readonly string[] All = { Online, Offline, PaperOut, Error };
}

/// <summary>Print job status values.</summary>
public static class PrintStatus
{
    /// <summary>
    /// The values contain spaces and mixed case, for example "Reprint Authorized", so they must
    /// match exactly as written.
    /// </summary>
    public const string NotPrinted   = "Not Printed";
    public const string Printed      = "Printed";
    public const string ReprintAuthorized = "Reprint Authorized";
    public const string ReprintUsed  = "Reprint Used";
    public const string PrintFailed  = "Print Failed";
    public const string Disabled     = "Disabled";
    public static readonly string[] All = { NotPrinted, Printed, ReprintAuthorized, ReprintUsed, PrintFailed, Disabled };
}

/// <summary>The attribute data types users may pick, with the guidance the UI shows for each.</summary>
public static class AttributeTypes
{
    /// <summary>
    /// One row of the type table: the stored id, the UI description, a sample value and the default
    /// maximum length for that type.
    /// </summary>
    public sealed record TypeInfo(string Id, string Description, string Example, int DefaultMaxLength);

    /// <summary>
    /// Ids are the visible names, so DateOfBirth stores "Date of Birth" and Url stores "URL", which
    /// differ from the constant names.
    /// </summary>
    public const string String = "String", Text = "Text", Character = "Character", Integer = "Integer",
        Decimal = "Decimal", Date = "Date", DateOfBirth = "Date of Birth", Email = "Email", Phone = "Phone",
        Boolean = "Boolean", Url = "URL", Image = "Image";

    public static readonly TypeInfo[] All =
    {
        new(String,      "General text values",            "Acme Corp",              150),
        new(Text,        "Long text values",               "Session abstract…",      4000),
        new(Character,   "Single character",               "A",                      1),
        new(Integer,     "Whole numbers",                  "3",                      10),
        new(Decimal,     "Decimal numbers",                "149.50",                 18),
        new(Date,        "Standard date",                  "2026-11-09",             10),
        new(DateOfBirth, "Birth date (must be in the past)","1988-04-21",           10),
        new(Email,       "Email address",                  "name@company.com",       254),
        new(Phone,       "Contact number",                 "+971 50 123 4567",       20),
        new(Boolean,     "Yes/No",                         "Yes",                    5),
        new(Url,         "Website or link",                "https://example.com",    2048),
        new(Image,       "Participant or company image",   "photo.jpg",              2048),
    };

    /// <summary>
    /// Compares exactly and case-sensitively against the Id column. "Integer" passes, while
    /// "integer" or an unknown name returns false.
    /// </summary>
    public static bool IsValid(string t) => All.Any(x => x.Id == t);
}

/// <summary>Time zones shown in the event time-zone selector (spec §6.2).</summary>
public static class EventTimeZones
{
    /// <summary>
    /// Each entry pairs an IANA zone id with an offset label. The offset is fixed text, not
    /// computed, so it does not change with daylight saving.
    /// </summary>
    public static readonly string[] All =
    {
        "Asia/Dubai (UTC+04:00)", "Asia/Riyadh (UTC+03:00)", "Asia/Qatar (UTC+03:00)",
        "Asia/Kolkata (UTC+05:30)", "Asia/Singapore (UTC+08:00)", "Europe/London (UTC+00:00)",
        "Europe/Paris (UTC+01:00)", "Europe/Berlin (UTC+01:00)", "America/New_York (UTC-05:00)",
        "America/Los_Angeles (UTC-08:00)", "Africa/Cairo (UTC+02:00)", "Australia/Sydney (UTC+11:00)",
    };
}

/// <summary>
/// Event-level permission keys and the fixed role presets built on top of them.
/// Permissions are event-scoped: a user may operate in many events with different rights.
/// </summary>
public static class Permissions
{
    /// <summary>
    /// Keys use a module.action form. IsWrite decides writes only from the suffix: ".manage",
    /// ".run", ".authorize", ".test" and ".station" count, and so does the exact key
    /// templates.export. For example "print.station" is a write, but "participants.export" is not.
    /// </summary>
    public const string DashboardView      = "dashboard.view";
    public const string ObjectsView        = "objects.view";
    public const string ObjectsManage      = "objects.manage";
    public const string AttributesView     = "attributes.view";
    public const string AttributesManage   = "attributes.manage";
    public const string ImportsView        = "imports.view";
    public const string ImportsRun         = "imports.run";
    public const string ParticipantsView   = "participants.view";
    public const string ParticipantsManage = "participants.manage";
    public const string ParticipantsExport = "participants.export";
    public const string TemplatesView      = "templates.view";
    public const string TemplatesManage    = "templates.manage";
    public const string TemplatesExport    = "templates.export";
    public const string PrintersView       = "printers.view";
    public const string PrintersManage     = "printers.manage";
    public const string PrintersTest       = "printers.test";
    public const string KiosksView         = "kiosks.view";
    public const string KiosksManage       = "kiosks.manage";
    public const string PrintView          = "print.view";
    public const string PrintStation       = "print.station";
    public const string PrintAuthorize     = "print.authorize";
    public const string PrintReports       = "print.reports";
    public const string SettingsManage     = "settings.manage";
    public const string AuditView          = "audit.view";
    public const string UsersView          = "users.view";

    /// <summary>
    /// Item pairs a key with its UI label; Module groups items under a heading.
    /// </summary>
    public sealed record Item(string Key, string Label);
    public sealed record Module(string Name, Item[] Items);

    /// <summary>
    /// Catalog is the only source for All and LabelOf, so a key constant left out of it is neither
    /// known nor labelled.
    /// </summary>
    public static readonly Module[] Catalog =
    {
        new("Dashboard", new[]
        {
            new Item(DashboardView, "View event dashboard"),
        }),
        new("Participant objects", new[]
        {
            new Item(ObjectsView,   "View participant objects"),
            new Item(ObjectsManage, "Create and edit participant objects"),
        }),
        new("Attributes", new[]
        {
            new Item(AttributesView,   "View attributes"),
            new Item(AttributesManage, "Create, edit and delete attributes"),
        }),
        new("Imports", new[]
        {
            new Item(ImportsView, "View import history and reports"),
            new Item(ImportsRun,  "Run Excel/CSV imports"),
        }),
        new("Participants", new[]
        {
            new Item(ParticipantsView,   "Search and view participants"),
            new Item(ParticipantsManage, "Add, edit and deactivate participants"),
            new Item(ParticipantsExport, "Export participant data"),
        }),
        new("Badge templates & designer", new[]
        {
            new Item(TemplatesView,   "View templates and previews"),
            new Item(TemplatesManage, "Create, import and edit templates in the designer"),
            new Item(TemplatesExport, "Export template packages"),
        }),
        new("Printers", new[]
        {
            new Item(PrintersView,   "View printers and status"),
            new Item(PrintersManage, "Configure printers and page layout"),
            new Item(PrintersTest,   "Run test prints"),
        }),
        new("Kiosk stations", new[]
        {
            new Item(KiosksView,   "View kiosk stations and status"),
            new Item(KiosksManage, "Register and configure kiosk stations"),
        }),
        new("Printing", new[]
        {
            new Item(PrintView,      "View print history"),
            new Item(PrintStation,   "Operate permitted printing stations"),
            new Item(PrintAuthorize, "Authorize and revoke reprints"),
            new Item(PrintReports,   "View print reports"),
        }),
        new("System", new[]
        {
            new Item(SettingsManage, "Change event settings"),
            new Item(AuditView,      "View audit logs and user activity"),
            new Item(UsersView,      "View event users and permissions"),
        }),
    };

    /// <summary>
    /// Flattens Catalog in module order. This field must stay declared after Catalog, because
    /// static initializers run in textual order and Catalog would otherwise still be null here.
    /// </summary>
    public static readonly string[] All =
        Catalog.SelectMany(m => m.Items).Select(i => i.Key).ToArray();

    /// <summary>The Organizer preset suggested by spec.md §6.7 plus station basics.</summary>
    public static readonly string[] OperatorDefaults =
    {
        DashboardView, ParticipantsView, PrintView, PrintStation, KiosksView, PrintersView, TemplatesView,
    };

    /// <summary>
    /// Linear, case-sensitive search of All, so "Dashboard.View" is unknown.
    /// </summary>
    public static bool IsKnown(string p) => All.Contains(p);

    /// <summary>
    /// Falls back to the key itself, so an unknown "foo.bar" is shown as "foo.bar" instead of
    /// throwing or returning null.
    /// </summary>
    public static string LabelOf(string p) =>
        Catalog.SelectMany(m => m.Items).FirstOrDefault(i => i.Key == p)?.Label ?? p;

    /// <summary>True when the permission allows writes (used to decide the Viewer preset).</summary>
    public static bool IsWrite(string p) =>
        p.EndsWith(".manage") || p.EndsWith(".run") || p.EndsWith(".authorize") || p.EndsWith(".test")
        || p.EndsWith(".station") || p == TemplatesExport;
}

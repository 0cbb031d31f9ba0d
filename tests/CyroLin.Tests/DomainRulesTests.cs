/*
 * The domain rules the kiosk's jobs rest on: print and reprint state, the event lifecycle,
 * attribute validation, plurals, the settings' Parse fallbacks and write permissions.
 */
using CyroLin.Domain;
using CyroLin.Domain.Entities;
using CyroLin.Domain.Rules;
using static CyroLin.Domain.Rules.PrintRules;

namespace CyroLin.Tests;

public sealed class PrintRulesTests
{
    /// <summary>
    /// A fixed UTC instant makes every age and expiry exact.
    /// </summary>
    private static readonly DateTime Now = new(2026, 12, 15, 12, 0, 0, DateTimeKind.Utc);
    private static readonly Event Open = new() { Status = "Active" };
    private static readonly Participant Active = new() { Status = "Active" };

    /// <summary>
    /// Job sets CreatedAt minutesAgo before Now, so a smaller number means a newer job.
    /// </summary>
    private static PrintJob Job(string type, string status, int minutesAgo, long id = 1) =>
        new() { Id = id, JobType = type, Status = status, CreatedAt = Now.AddMinutes(-minutesAgo) };

    /// <summary>
    /// Auth defaults to an active authorization with 0 of 1 reprints used, no expiry, and creation
    /// one hour before Now.
    /// </summary>
    private static ReprintAuthorization Auth(int used = 0, int allowed = 1, string status = "Active", DateTime? expires = null) =>
        new() { Status = status, Used = used, Allowed = allowed, ExpiresAt = expires, CreatedAt = Now.AddHours(-1) };

    [Fact]
    public void DeriveStatus_ReadsTheJobsAndAuthorizations()
    {
        // An Inactive participant is Disabled even after a completed print.
        Assert.Equal("Disabled", DeriveStatus("Inactive", [Job("Initial", "Completed", 5)], [], Now));
        // Test jobs are ignored, so the participant is still Not Printed.
        Assert.Equal("Not Printed", DeriveStatus("Active", [Job("Test", "Completed", 5)], [], Now));
        // The newest Initial job decides. A failure newer than a submission gives Print Failed,
        // and the reverse order gives Not Printed.
        Assert.Equal("Print Failed", DeriveStatus("Active", [Job("Initial", "Submitted", 10, 1), Job("Initial", "Failed", 5, 2)], [], Now));
        Assert.Equal("Not Printed", DeriveStatus("Active", [Job("Initial", "Failed", 10, 1), Job("Initial", "Submitted", 5, 2)], [], Now));
        // A completed Initial job stays Printed when a later Reprint fails.
        Assert.Equal("Printed", DeriveStatus("Active", [Job("Initial", "Completed", 10), Job("Reprint", "Failed", 5, 2)], [], Now));
        // After a completed reprint, an unused active authorization gives Reprint Authorized. One
        // that is fully used gives Reprint Used.
        Assert.Equal("Reprint Authorized", DeriveStatus("Active", [Job("Initial", "Completed", 10), Job("Reprint", "Completed", 5, 2)], [Auth()], Now));
        Assert.Equal("Reprint Used", DeriveStatus("Active", [Job("Initial", "Completed", 10), Job("Reprint", "Completed", 5, 2)], [Auth(used: 1)], Now));
    }

    [Fact]
    public void DecideKioskAction_BlocksThenPrintsReprintsOrRefuses()
    {
        PrintJob[] printed = [Job("Initial", "Completed", 10)];
        // The checks come in order: event first, then participant, then any submitted non-Test
        // job. A submitted Test job does not block printing.
        Assert.Equal((KioskActionKind.Blocked, "event"), Kind(DecideKioskAction(new Event { Status = "Completed" }, Active, [], [], Now)));
        Assert.Equal((KioskActionKind.Blocked, "participant"), Kind(DecideKioskAction(Open, new Participant { Status = "Inactive" }, [], [], Now)));
        Assert.Equal((KioskActionKind.Blocked, "in-flight"), Kind(DecideKioskAction(Open, Active, [Job("Reprint", "Submitted", 1)], [], Now)));
        Assert.Equal((KioskActionKind.Print, null), Kind(DecideKioskAction(Open, Active, [Job("Test", "Submitted", 1)], [], Now)));
        var auth = Auth();
        // A printed participant with an active authorization gets Reprint, carrying that same
        // authorization object.
        var reprint = DecideKioskAction(Open, Active, printed, [auth], Now);
        Assert.Equal((KioskActionKind.Reprint, auth), (reprint.Kind, reprint.Authorization));
        // When the kiosk does not allow reprints, the result is AlreadyPrinted, with the derived
        // status as the reason.
        Assert.Equal((KioskActionKind.AlreadyPrinted, "Reprint Authorized"), Kind(DecideKioskAction(Open, Active, printed, [auth], Now, kioskAllowsReprint: false)));
        Assert.Equal((KioskActionKind.AlreadyPrinted, "Printed"), Kind(DecideKioskAction(Open, Active, printed, [], Now)));

        static (KioskActionKind, string?) Kind(KioskAction a) => (a.Kind, a.Reason);
    }

    [Fact]
    public void AuthorizationState_RevokedThenUsedThenStrictExpiry()
    {
        // Revoked is checked before Used, so a used and revoked authorization reads Revoked.
        Assert.Equal("Revoked", AuthorizationState(Auth(used: 1, status: "Revoked"), Now));
        Assert.Equal("Used", AuthorizationState(Auth(used: 1), Now));
        // Used also covers 0 of 0 allowed, and a status already set to Used.
        Assert.Equal("Used", AuthorizationState(Auth(allowed: 0), Now));
        Assert.Equal("Used", AuthorizationState(Auth(status: "Used"), Now));
        // Expiry is strict. Expiring exactly at Now is still Active, and one tick earlier is
        // Expired.
        Assert.Equal("Active", AuthorizationState(Auth(expires: Now), Now));
        Assert.Equal("Expired", AuthorizationState(Auth(expires: Now.AddTicks(-1)), Now));
        // ActiveAuthorization picks the newest active entry: the one created at Now wins over an
        // hour-old one, and the used one is skipped.
        var newest = Auth(allowed: 2);
        newest.CreatedAt = Now;
        Assert.Same(newest, ActiveAuthorization([Auth(), newest, Auth(used: 1)], Now));
    }

    [Fact]
    public void CanAuthorizeReprint_ExplainsEachRefusal()
    {
        PrintJob[] printed = [Job("Initial", "Completed", 10)];
        // Each refusal returns a reason string. A null result means a reprint may be authorized; a
        // used authorization does not count as open.
        Assert.Contains("deactivated", CanAuthorizeReprint(new Participant { Status = "Inactive" }, printed, [], Now));
        Assert.Contains("has not printed", CanAuthorizeReprint(Active, [Job("Initial", "Failed", 10)], [], Now));
        Assert.Contains("already has an open", CanAuthorizeReprint(Active, printed, [Auth()], Now));
        Assert.Null(CanAuthorizeReprint(Active, printed, [Auth(used: 1)], Now));
    }
}

public sealed class EventRulesTests
{
    [Fact]
    public void Lifecycle_TransitionsReasonsAndAccess()
    {
        // Moving forward from Draft to Active is allowed. A backward move, a same-state move and
        // an unknown state are all refused.
        Assert.True(EventRules.CanTransition("Draft", "Active"));
        Assert.False(EventRules.CanTransition("Active", "Draft"));
        Assert.False(EventRules.CanTransition("Active", "Active"));
        Assert.False(EventRules.CanTransition("Unknown", "Active"));
        Assert.True(EventRules.ReasonRequired("Completed"));
        Assert.False(EventRules.ReasonRequired("Active"));
        // Lower-case "active" maps to Blocked.
        Assert.Equal(EventRules.AdminAccess.SetupOnly, EventRules.AccessFor("Draft"));
        Assert.Equal(EventRules.AdminAccess.ReadOnly, EventRules.AccessFor("Completed"));
        Assert.Equal(EventRules.AdminAccess.Blocked, EventRules.AccessFor("active"));
        Assert.True(EventRules.KioskMayPrint("Active"));
        Assert.False(EventRules.KioskMayPrint("Completed"));
        Assert.Equal("Archived", EventRules.Describe("Archived"));
    }
}

public sealed class AttributeValidatorTests
{
    private static readonly DateOnly Today = new(2026, 12, 15);

    /// <summary>
    /// Check validates against a definition labelled "Field", with a default maximum length of 150.
    /// </summary>
    private static AttributeValidator.Result Check(string type, string? raw, string? rules = null, bool required = false, int max = 150) =>
        AttributeValidator.Validate(new AttributeDef { Label = "Field", DataType = type, ValidationJson = rules, IsRequired = required, MaxLength = max }, raw, Today);

    /// <summary>
    /// Value fails the test, showing the error text, unless validation succeeds, and returns the
    /// normalised value.
    /// </summary>
    private static string? Value(string type, string raw, string? rules = null)
    {
        var r = Check(type, raw, rules);
        Assert.True(r.Ok, r.Error);
        return r.Value;
    }

    /// <summary>
    /// Error returns the ErrorType only on failure, and null otherwise.
    /// </summary>
    private static string? Error(string type, string raw, string? rules = null, int max = 150) => Check(type, raw, rules, max: max) is { Ok: false } r ? r.ErrorType : null;

    [Fact]
    public void EmptinessLengthAndControlCharacters()
    {
        // Whitespace in a required field is Missing value. A null in an optional field passes with
        // a null value.
        Assert.Equal(("Missing value", null), (Check("String", "  ", required: true).ErrorType, Check("String", null).Value));
        Assert.True(Check("String", null).Ok);
        Assert.Equal("Too long", Error("String", "abcd", max: 3));
        // An Image value must look like "asset:12345"; "photo.jpg" is an Invalid image.
        Assert.Equal("asset:12345", Value("Image", "asset:12345"));
        Assert.Equal("Anna", Value("String", "Ann\u0001a"));
        Assert.Equal("a\nb", Value("Text", "\u0002a\n\tb"));
    }

    [Fact]
    public void EachDataType_ChecksAndNormalises()
    {
        // Email values are lower-cased. A domain without a dot is refused, and a domains rule
        // narrows which domains are accepted.
        Assert.Equal("ann@acme.com", Value("Email", "Ann@ACME.com"));
        Assert.Equal("Invalid format", Error("Email", "ann@acme"));
        Assert.Equal("Invalid format", Error("Email", "ann@other.com", """{"domains":["@acme.com"]}"""));
        // A Phone value keeps its plus and spaces, but letters are refused.
        Assert.Equal("+971 50 123", Value("Phone", "+971 50 123"));
        Assert.Equal("Invalid format", Error("Phone", "12-ab-34"));
        Assert.Equal("https://x.io", Value("URL", "https://x.io"));
        // An ftp URL is refused.
        Assert.Equal("Invalid format", Error("URL", "ftp://x.io"));
        Assert.Equal("Invalid format", Error("Character", "ab"));
        // "+007" normalises to "7", "1.5" is not an integer, and min and max are inclusive, so 10
        // passes and 11 fails.
        Assert.Equal("7", Value("Integer", "+007"));
        Assert.Equal("Invalid format", Error("Integer", "1.5"));
        Assert.Equal("10", Value("Integer", "10", """{"min":1,"max":10}"""));
        Assert.Equal("Out of range", Error("Integer", "11", """{"min":1,"max":10}"""));
        // The thousands separator is dropped and two decimals are kept.
        Assert.Equal("1234.50", Value("Decimal", "1,234.50"));
        Assert.Equal("Out of range", Error("Decimal", "0.5", """{"min":1}"""));
        // Slashed dates are read day first. 31 February is invalid, and minDate is enforced.
        Assert.Equal("2026-03-09", Value("Date", "09/03/2026"));
        Assert.Equal("Invalid date", Error("Date", "31/02/2026"));
        Assert.Equal("Out of range", Error("Date", "2026-01-01", """{"minDate":"2026-06-01"}"""));
        // A Date of Birth on Today is invalid. With minAge 18, 2008-12-15 turns 18 on Today and
        // passes, while a day later is out of range.
        Assert.Equal("Invalid date", Error("Date of Birth", "2026-12-15"));
        Assert.Equal("2008-12-15", Value("Date of Birth", "2008-12-15", """{"minAge":18}"""));
        Assert.Equal("Out of range", Error("Date of Birth", "2008-12-16", """{"minAge":18}"""));
        // trueLabel matches regardless of case, so "Arrived" becomes "Yes". "N" becomes "No".
        Assert.Equal("Yes", Value("Boolean", "Arrived", """{"trueLabel":"arrived"}"""));
        Assert.Equal("No", Value("Boolean", "N"));
        Assert.Equal("Invalid format", Error("Boolean", "maybe"));
        Assert.Equal("Invalid image", Error("Image", "photo.jpg"));
    }

    [Fact]
    public void OptionsThenPattern()
    {
        // Options match regardless of case and return the option's own casing. A Boolean's "y" is
        // normalised to "Yes" before it is compared with the options.
        Assert.Equal("VIP", Value("String", "vip", """{"options":["VIP","Press"]}"""));
        Assert.Equal("Not allowed", Error("String", "guest", """{"options":["VIP","Press"]}"""));
        Assert.Equal("Yes", Value("Boolean", "y", """{"options":["Yes"]}"""));
        // A pattern failure reads "Label: hint". An unanchored pattern only needs to match part of
        // the value.
        Assert.Equal("Field: numbers only", Check("String", "12a", """{"pattern":"^[0-9]+$","patternHint":"numbers only"}""").Error);
        Assert.Equal("12a", Value("String", "12a", """{"pattern":"[0-9]"}"""));
        // An unparsable pattern such as "(" is ignored. An Email value passes a pattern it does
        // not match.
        Assert.Equal("12a", Value("String", "12a", """{"pattern":"("}"""));
        Assert.Equal("abc@x.io", Value("Email", "abc@x.io", """{"pattern":"^[0-9]+$"}"""));
    }

    [Fact]
    public void TryParseDate_FormatsSerialsAndDateTimes()
    {
        Assert.True(AttributeValidator.TryParseDate("9 Mar 2026", out var d) && d == new DateOnly(2026, 3, 9));
        // A bare number such as 46090 is accepted and gives 2026-03-09.
        Assert.True(AttributeValidator.TryParseDate("46090", out d) && d == new DateOnly(2026, 3, 9));
        // 02:00 at +05:00 is 21:00 UTC on 9 March, so the UTC date is taken.
        Assert.True(AttributeValidator.TryParseDate("2026-03-10T02:00:00+05:00", out d) && d == new DateOnly(2026, 3, 9));
        // A two-digit year 26 becomes 2026, read day first.
        Assert.True(AttributeValidator.TryParseDate("05/03/26", out d) && d == new DateOnly(2026, 3, 5));
        Assert.False(AttributeValidator.TryParseDate("soon", out _));
    }

    [Fact]
    public void Keys_AreSnakeCase()
    {
        // Keys are lower snake case. A leading digit, or a name with no letters, gets "a_" in
        // front, and keys are cut to 60 characters.
        Assert.Equal("a_2nd_email", AttributeValidator.KeyFromName("2nd Email!"));
        Assert.Equal("a_", AttributeValidator.KeyFromName("!!"));
        Assert.Equal(60, AttributeValidator.KeyFromName(new string('x', 70)).Length);
        // A valid key is lower-case and does not start with a digit.
        Assert.True(AttributeValidator.IsValidKey("first_name"));
        Assert.False(AttributeValidator.IsValidKey("First_name"));
        Assert.False(AttributeValidator.IsValidKey("1st"));
    }
}

public sealed class SettingsAndNamesTests
{
    [Fact]
    public void Plural_AdjustsOnlyTheLastWord()
    {
        // Plural trims the name and changes only the last word. It keeps upper case, turns "y"
        // after a consonant into "ies", and leaves already-plural words, numbers and "Staff"
        // unchanged. Null gives "".
        Assert.Equal("Staff Badges", Names.Plural(" Staff Badge "));
        Assert.Equal("Event Staff", Names.Plural("Event Staff"));
        Assert.Equal("Access Classes", Names.Plural("Access Class"));
        Assert.Equal("BOXES", Names.Plural("BOX"));
        Assert.Equal("Categories", Names.Plural("Category"));
        Assert.Equal("Keys", Names.Plural("Key"));
        Assert.Equal("Sponsors", Names.Plural("Sponsors"));
        Assert.Equal("Zone 2", Names.Plural("Zone 2"));
        Assert.Equal("", Names.Plural(null));
    }

    [Fact]
    public void Parse_FallsBackToDefaults()
    {
        // A partial JSON object keeps the given dpi and fills the rest with defaults: copies 1 and
        // quality "High".
        var printer = PrinterSettings.Parse("""{"dpi":203}""");
        Assert.Equal((203, 1, "High"), (printer.Dpi, printer.Copies, printer.Quality));
        // Null, blank, a literal null and malformed JSON each give the defaults.
        foreach (var bad in new[] { null, " ", "null", "{oops" })
        {
            Assert.Equal(300, PrinterSettings.Parse(bad).Dpi);
            Assert.Equal(1, ObjectPrintConfig.Parse(bad).Copies);
            Assert.Equal(2, KioskConfig.Parse(bad).MinChars);
            Assert.Null(AttributeValidation.Parse(bad).Options);
        }
        // A capitalised "MinChars" is read, and searchAttrs keyed by string ids survive a round
        // trip through ToJson.
        var kiosk = KioskConfig.Parse(KioskConfig.Parse("""{"MinChars":3,"searchAttrs":{"7":["email"]}}""").ToJson());
        Assert.Equal((3, "email"), (kiosk.MinChars, kiosk.SearchAttrs["7"][0]));
    }

    [Fact]
    public void IsWrite_BySuffix()
    {
        // TemplatesExport counts as a write while ParticipantsExport does not, so the same ending
        // does not decide this alone.
        Assert.True(Permissions.IsWrite(Permissions.PrintStation));
        Assert.True(Permissions.IsWrite(Permissions.TemplatesExport));
        Assert.True(Permissions.IsWrite(Permissions.PrintersTest));
        Assert.False(Permissions.IsWrite(Permissions.ParticipantsExport));
        Assert.False(Permissions.IsWrite(Permissions.DashboardView));
    }
}

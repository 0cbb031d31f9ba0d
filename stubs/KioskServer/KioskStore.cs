/*
 * Stand-in for the CyroLin server's kiosk API: the data and decisions behind Program.cs's
 * endpoints. The seed file (kiosk logins, the event, the kiosk config, banners, participant
 * objects, participants with their earlier print jobs and reprint authorizations) is read again
 * whenever its content changes, and ConfigVersion is derived from that content. Tokens, sign-in
 * lockouts, search rate limits, heartbeats, new print jobs and authorization uses live in memory.
 * Decisions use the Domain's PrintRules and the Core's SearchValidator and SearchRateLimiter.
 * One lock serialises every call.
 */
using System.Security.Cryptography;
using System.Text.Json;
using CyroLin.Domain;
using CyroLin.Domain.Entities;
using CyroLin.Domain.Rules;
using CyroLin.Kiosk.Core;
using static CyroLin.Kiosk.Core.KioskErrorCodes;

namespace CyroLin.Stubs.KioskServer;

public sealed record ActivateBody(string? KioskCode, string? ActivationCode);
public sealed record HeartbeatBody(List<HeartbeatPrinter>? Printers, string? PrinterStatus, string? LastError, string? AppVersion);
public sealed record SubmitBody(int ParticipantId, string? IdempotencyKey);
public sealed record FailBody(string? Error, string? Detail);

/// <summary>The seed file's shape.</summary>
public sealed class SeedData
{
    public List<SeedKiosk> Kiosks { get; set; } = new();
    /// <summary>The EventInfo fields plus the event's Status, read as both.</summary>
    public JsonElement Event { get; set; }
    public KioskConfig Config { get; set; } = new();
    public SponsorBannersInfo SponsorBanners { get; set; } = new();
    public string SupportContact { get; set; } = "the registration desk";
    /// <summary>Attribute key → label, for the fields shown on result cards.</summary>
    public Dictionary<string, string> AttributeLabels { get; set; } = new();
    public List<ObjectInfo> Objects { get; set; } = new();
    public List<SeedParticipant> Participants { get; set; } = new();
}

/// <summary>A kiosk login; Status is a <see cref="KioskStatus"/>.</summary>
public sealed class SeedKiosk
{
    public int Id { get; set; }
    public string KioskCode { get; set; } = "";
    public string Password { get; set; } = "";
    public string Status { get; set; } = KioskStatus.Active;
    public string Name { get; set; } = "";
    public string? Location { get; set; }
}

/// <summary>A participant with their attribute values and print history.</summary>
public sealed class SeedParticipant
{
    public int Id { get; set; }
    public int ObjectId { get; set; }
    public string Status { get; set; } = RecordStatus.Active;
    public string? Category { get; set; }
    public string? CategoryColor { get; set; }
    public int? PhotoAssetId { get; set; }
    public Dictionary<string, string> Values { get; set; } = new();
    public List<PrintJob> Jobs { get; set; } = new();
    public List<ReprintAuthorization> Authorizations { get; set; } = new();
}

public sealed class KioskStore
{
    private sealed class Session(string kioskCode) { public string KioskCode = kioskCode; public bool Replaced; }
    /// <summary>A new print job; Authorization is the index of the authorization a reprint uses.</summary>
    private sealed record Job(int ParticipantId, ObjectInfo Object, PrintJob Print) { public FailBody? Failure; public int? Authorization; }

    private readonly string _path;
    private readonly string _media;
    private readonly object _gate = new();
    private byte[] _bytes = [];
    private SeedData _data = new();
    private EventInfo _eventInfo = new();
    private Event _event = new();
    private string _configVersion = "";

    private readonly Dictionary<string, Session> _tokens = new();
    private readonly Dictionary<string, (int Fails, DateTime LockedUntil)> _logins = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, SearchRateLimiter> _limiters = new();
    private readonly Dictionary<string, HeartbeatBody> _heartbeats = new();
    private readonly List<Job> _jobs = new();
    private readonly Dictionary<string, Job> _byIdempotencyKey = new();
    private readonly Dictionary<(int Participant, int Index), int> _authUses = new();
    private long _nextJobId = 1001;

    public KioskStore(string dataFile, string mediaFolder) => (_path, _media) = (dataFile, mediaFolder);

    /// <summary>The seed data, read again when the file's content has changed.</summary>
    private SeedData Data()
    {
        var bytes = File.ReadAllBytes(_path);
        if (bytes.AsSpan().SequenceEqual(_bytes)) return _data;
        _data = JsonSerializer.Deserialize<SeedData>(bytes, KioskJson.Options) ?? new();
        _eventInfo = _data.Event.Deserialize<EventInfo>(KioskJson.Options) ?? new();
        _event = _data.Event.Deserialize<Event>(KioskJson.Options) ?? new();
        _configVersion = Convert.ToHexString(SHA256.HashData(bytes))[..16].ToLowerInvariant();
        _bytes = bytes;
        return _data;
    }

    private static IResult Ok(object? data = null) => Results.Json(new { ok = true, data }, KioskJson.Options);

    private static IResult Fail(string code, string message, int status = 400, object? data = null) =>
        Results.Json(new { ok = false, code, message, data }, KioskJson.Options, statusCode: status);

    private static KioskInfo Info(SeedKiosk k) => new() { Id = k.Id, KioskCode = k.KioskCode, Name = k.Name, Location = k.Location };

    /// <summary>Checks the login; five wrong tries lock it for 15 minutes. A new sign-in replaces the login's earlier token.</summary>
    public IResult Activate(string? kioskCode, string? password)
    {
        lock (_gate)
        {
            var code = kioskCode?.Trim() ?? "";
            var now = DateTime.UtcNow;
            _logins.TryGetValue(code, out var login);
            if (login.LockedUntil > now) return Fail(Locked, "Too many attempts. Sign-in is paused for 15 minutes.", 423);
            var k = Data().Kiosks.FirstOrDefault(x => string.Equals(x.KioskCode, code, StringComparison.OrdinalIgnoreCase));
            if (k is null || k.Password != password)
            {
                _logins[code] = login.Fails + 1 >= 5 ? (0, now.AddMinutes(15)) : (login.Fails + 1, default);
                return Fail(InvalidCode, "The kiosk login ID or password is not correct.");
            }
            _logins.Remove(code);
            if (k.Status == KioskStatus.Pending) return Fail(Pending, "This kiosk is registered but not activated yet.", 403);
            if (k.Status == KioskStatus.Inactive) return Fail(Inactive, "This kiosk is deactivated.", 403);

            foreach (var s in _tokens.Values.Where(s => s.KioskCode == k.KioskCode)) s.Replaced = true;
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            _tokens[token] = new Session(k.KioskCode);
            return Ok(new ActivateData { Token = token, ExpiresInDays = 30, Kiosk = Info(k) });
        }
    }

    /// <summary>Runs a call for the kiosk whose Bearer token the request carries.</summary>
    public IResult Call(HttpRequest request, Func<SeedKiosk, string, IResult> call)
    {
        var header = request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : "";
        lock (_gate)
        {
            if (!_tokens.TryGetValue(token, out var session))
                return Fail(Unknown, "This kiosk is not recognised. Sign in again.", 401);
            if (session.Replaced)
                return Fail(Unknown, "This kiosk was signed out because its login signed in on another PC.", 401);
            var k = Data().Kiosks.FirstOrDefault(x => x.KioskCode == session.KioskCode);
            return k is null ? Fail(Unknown, "This kiosk login no longer exists.", 401) : call(k, token);
        }
    }

    /// <summary>Runs a call that serves visitors: a blocked kiosk gets bootstrap's refusal instead.</summary>
    public IResult Serve(HttpRequest request, Func<SeedKiosk, IResult> call) =>
        Call(request, (k, _) => BlockedFor(k) is { } b
            ? Fail(b.Code, b.Message, 403, new BlockedInfo { EventName = _eventInfo.Name, SupportContact = _data.SupportContact })
            : call(k));

    /// <summary>Why Serve would refuse this kiosk, or null when it may serve.</summary>
    private (string Code, string Message)? BlockedFor(SeedKiosk k) =>
        k.Status == KioskStatus.Pending ? (Pending, $"Station {k.KioskCode} is registered but pending.")
        : k.Status == KioskStatus.Inactive ? (Inactive, $"Station {k.KioskCode} is deactivated.")
        : _event.Status switch
        {
            EventStatus.Draft => (EventDraft, "The event is in Draft."),
            EventStatus.Disabled => (EventDisabled, "The event is disabled."),
            EventStatus.Completed => (EventCompleted, "The event is completed."),
            _ => _data.Objects.Count == 0 ? (ConfigMissing, "No participant object is set up for kiosks.") : null,
        };

    public IResult Bootstrap(SeedKiosk k)
    {
        var d = Data();
        return Ok(new BootstrapData
        {
            ConfigVersion = _configVersion, Kiosk = Info(k), Event = _eventInfo, Objects = d.Objects,
            SponsorBanners = d.SponsorBanners, Config = d.Config, MaskEmail = d.Config.MaskEmail, SupportContact = d.SupportContact,
        });
    }

    public IResult Heartbeat(SeedKiosk k, HeartbeatBody body)
    {
        Data();
        _heartbeats[k.KioskCode] = body;
        return Ok(new HeartbeatData
        {
            ConfigVersion = _configVersion, KioskStatus = k.Status, EventStatus = _event.Status,
            BlockedCode = BlockedFor(k)?.Code, ServerTime = DateTime.UtcNow,
        });
    }

    /// <summary>
    /// Exact fields must equal the whole query; otherwise every word of the query must be found
    /// in one of the partial fields, so "Sara Ahmed" matches first and last name.
    /// </summary>
    public IResult Search(SeedKiosk k, string? q, int? objectId)
    {
        var d = Data();
        if (SearchValidator.Validate(q, d.Config.MinChars) is { } invalid) return Fail(InvalidSearch, invalid);
        if (!_limiters.TryGetValue(k.KioskCode, out var limiter)) _limiters[k.KioskCode] = limiter = new SearchRateLimiter();
        limiter.PerMinute = d.Config.RateLimitPerMin;
        if (!limiter.TryAcquire(DateTime.UtcNow, out int wait))
            return Fail(RateLimited, $"Please wait {wait} s before searching again.", 429, new RateLimitData { WaitSec = wait });

        var query = SearchText.Clean(q);
        var words = query.Split(' ');
        var matches = d.Participants.Where(p => (objectId is null || p.ObjectId == objectId) && ObjectOf(p) is { } o
            && (o.SearchFields.Any(f => f.Match == "exact" && string.Equals(ValueOf(p, f.Key), query, StringComparison.OrdinalIgnoreCase))
                || words.All(w => o.SearchFields.Any(f => f.Match != "exact" && ValueOf(p, f.Key).Contains(w, StringComparison.OrdinalIgnoreCase)))))
            .ToList();
        return Ok(new SearchData { Results = matches.Take(d.Config.MaxResults).Select(Card).ToList(), TooMany = matches.Count > d.Config.MaxResults });
    }

    /// <summary>Finds the registration a QR code encodes: the attribute of the object's QR element, its prefix removed.</summary>
    public IResult Scan(string? code)
    {
        var d = Data();
        code = code?.Trim() ?? "";
        var matches = d.Participants.Where(p =>
        {
            var qr = ObjectOf(p)?.Template?.Design.Elements.FirstOrDefault(e => e.Type == "qr");
            var value = ValueOf(p, qr?.Attr ?? "registration_id");
            return value.Length > 0 && (code == value || code == qr?.Prefix + value);
        }).ToList();
        return Ok(new SearchData { Results = matches.Select(Card).ToList(), AutoPrint = d.Config.QrAutoPrint && d.Config.AllowPrint });
    }

    public IResult Participant(int id)
    {
        var d = Data();
        if (d.Participants.FirstOrDefault(x => x.Id == id) is not { } p || ObjectOf(p) is not { } o)
            return Fail(NotFound, "This registration was not found.", 404);
        var decision = Decide(p, out _);
        var (action, reason) = decision.Kind switch
        {
            PrintRules.KioskActionKind.Print => ("print", null),
            PrintRules.KioskActionKind.Reprint => ("reprint", null),
            // An open authorization reads AlreadyPrinted only where the kiosk allows no reprints.
            PrintRules.KioskActionKind.AlreadyPrinted when decision.Reason == "Reprint Authorized" => ("blocked", "reprint-disabled"),
            PrintRules.KioskActionKind.AlreadyPrinted => ("already", null),
            _ => ("blocked", decision.Reason switch { "participant" => null, "in-flight" => "in-flight", _ => "event-closed" }),
        };
        if (action is "print" or "reprint" && !d.Config.AllowPrint) (action, reason) = ("blocked", "print-disabled");

        var detail = new ParticipantDetail
        {
            Id = p.Id, ObjectId = p.ObjectId, DisplayName = NameOf(p), Fields = FieldsOf(p), Disabled = p.Status != RecordStatus.Active,
            Action = action, Reason = reason, TemplateId = o.Template?.Id ?? 0, TemplateVersion = o.Template?.Version ?? 0,
        };
        // Blocked details omit the category and values.
        if (action != "blocked")
        {
            detail.Category = p.Category;
            detail.CategoryColor = p.CategoryColor;
            detail.UniqueValue = ValueOf(p, "registration_id");
            detail.PhotoAssetId = p.PhotoAssetId;
            foreach (var (key, value) in p.Values) detail.BadgeValues[key] = value;
            if (p.PhotoAssetId is int photo) detail.BadgeValues["photo"] = $"asset:{photo}";
        }
        return Ok(detail);
    }

    /// <summary>Records a Submitted job when the participant may print now; a reprint notes the open authorization it uses.</summary>
    public IResult Submit(SeedKiosk k, SubmitBody body)
    {
        var d = Data();
        if (body.IdempotencyKey is { } key && _byIdempotencyKey.TryGetValue(key, out var earlier)) return Ok(JobInfoOf(earlier));
        if (d.Participants.FirstOrDefault(x => x.Id == body.ParticipantId) is not { } p || ObjectOf(p) is not { } o)
            return Fail(NotFound, "This registration was not found.", 404);

        var decision = Decide(p, out var auths);
        var refusal = decision.Kind switch
        {
            PrintRules.KioskActionKind.AlreadyPrinted => (Already, "This badge has already been printed."),
            PrintRules.KioskActionKind.Blocked when decision.Reason == "in-flight" => (InFlight, "This badge is already printing."),
            PrintRules.KioskActionKind.Blocked => (Blocked, "This badge can't be printed at this kiosk."),
            _ when !d.Config.AllowPrint => (PrintDisabled, "Badge printing is turned off at this kiosk."),
            _ => ((string, string)?)null,
        };
        if (refusal is { } r) return Fail(r.Item1, r.Item2, 409);

        var job = new Job(p.Id, o, new PrintJob
        {
            Id = _nextJobId++, CreatedAt = DateTime.UtcNow, Status = PrintJobStatus.Submitted,
            JobType = decision.Kind == PrintRules.KioskActionKind.Reprint ? PrintJobType.Reprint : PrintJobType.Initial,
        }) { Authorization = decision.Authorization is { } a ? auths.IndexOf(a) : null };
        _jobs.Add(job);
        if (body.IdempotencyKey is { } newKey) _byIdempotencyKey[newKey] = job;
        return Ok(JobInfoOf(job));
    }

    /// <summary>
    /// Marks a job Completed, or Failed with the kiosk's reason when one is given; a completed
    /// reprint takes one use of its authorization, so a failed one leaves it open.
    /// </summary>
    public IResult Finish(long jobId, FailBody? failure)
    {
        if (_jobs.FirstOrDefault(j => j.Print.Id == jobId) is not { } job) return Fail(NotFound, "This print job was not found.", 404);
        if (failure is null && job.Authorization is int auth)
            _authUses[(job.ParticipantId, auth)] = _authUses.GetValueOrDefault((job.ParticipantId, auth)) + 1;
        job.Print.Status = failure is null ? PrintJobStatus.Completed : PrintJobStatus.Failed;
        job.Failure = failure;
        return Ok();
    }

    public IResult SignOut(string token)
    {
        _tokens.Remove(token);
        return Ok();
    }

    /// <summary>The image {id}.svg in the media folder.</summary>
    public IResult Media(int id)
    {
        var file = Path.Combine(_media, $"{id}.svg");
        return File.Exists(file) ? Results.File(File.ReadAllBytes(file), "image/svg+xml") : Results.NotFound();
    }

    /// <summary>The kiosk action for a participant, from their seeded and new jobs and authorizations.</summary>
    private PrintRules.KioskAction Decide(SeedParticipant p, out List<ReprintAuthorization> auths)
    {
        auths = p.Authorizations.Select((a, i) => new ReprintAuthorization
        {
            Status = a.Status, Allowed = a.Allowed, ExpiresAt = a.ExpiresAt, CreatedAt = a.CreatedAt,
            Used = a.Used + _authUses.GetValueOrDefault((p.Id, i)),
        }).ToList();
        var jobs = p.Jobs.Concat(_jobs.Where(j => j.ParticipantId == p.Id).Select(j => j.Print)).ToList();
        return PrintRules.DecideKioskAction(_event, new Participant { Status = p.Status }, jobs, auths, DateTime.UtcNow, _data.Config.AllowReprint);
    }

    private ObjectInfo? ObjectOf(SeedParticipant p) => _data.Objects.FirstOrDefault(o => o.Id == p.ObjectId);

    private static string ValueOf(SeedParticipant p, string key) => p.Values.GetValueOrDefault(key) ?? "";

    private static string NameOf(SeedParticipant p) => $"{ValueOf(p, "first_name")} {ValueOf(p, "last_name")}".Trim();

    /// <summary>The object's result fields; an email shows only its first letter and domain when MaskEmail is on.</summary>
    private List<FieldValue> FieldsOf(SeedParticipant p) =>
        (_data.Config.ResultFields.GetValueOrDefault(p.ObjectId.ToString()) ?? new()).Select(key =>
        {
            var value = ValueOf(p, key);
            if (_data.Config.MaskEmail && key.Contains("email", StringComparison.OrdinalIgnoreCase) && value.IndexOf('@') is > 0 and var at)
                value = value[0] + "***" + value[at..];
            return new FieldValue { Key = key, Label = _data.AttributeLabels.GetValueOrDefault(key) ?? key, Value = value };
        }).ToList();

    private ResultCard Card(SeedParticipant p) => new()
    {
        Id = p.Id, ObjectId = p.ObjectId, DisplayName = NameOf(p), Fields = FieldsOf(p), Category = p.Category,
        Disabled = p.Status != RecordStatus.Active, PhotoAssetId = _data.Config.ShowPhoto ? p.PhotoAssetId : null,
    };

    private static JobInfo JobInfoOf(Job j) => new()
    {
        JobId = j.Print.Id, JobType = "badge", Status = "queued",
        Printer = new JobPrinter { Id = j.Object.Printer?.Id ?? 0, Name = j.Object.Printer?.Name ?? "", WindowsName = j.Object.Printer?.WindowsName },
        TemplateId = j.Object.Template?.Id ?? 0, TemplateVersion = j.Object.Template?.Version ?? 0,
    };
}

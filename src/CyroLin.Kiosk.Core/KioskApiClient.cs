/*
 * Wraps the kiosk's server endpoints in typed calls that report failure as an ApiResult rather
 * than an exception. Every JSON call goes through Send, which attaches the stored bearer token and
 * applies a timeout. Send then reads the reply envelope's ok, code, message and data fields and
 * turns them into one result shape. The token store is shared state: ActivateAsync fills it,
 * SignOutAsync empties it, and every other call only reads it. MediaAsync skips the envelope and
 * returns raw bytes or null.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace CyroLin.Kiosk.Core;

/// <summary>In-memory kiosk session token store (tests and headless use).</summary>
public sealed class MemoryTokenStore : ITokenStore
{
    /// <summary>
    /// A single slot: Save overwrites any earlier token, and Clear sets it to null so HasToken
    /// reads false.
    /// </summary>
    private string? _token;
    public string? Load() => _token;
    public void Save(string token) => _token = token;
    public void Clear() => _token = null;
}

/// <summary>Strongly-typed kiosk API client. Never throws on HTTP/transport failure — returns an <see cref="ApiResult{T}"/>.</summary>
public sealed class KioskApiClient
{
    private readonly HttpClient _http;
    private readonly ITokenStore _tokens;

    /// <summary>Client metadata sent on activate / heartbeat, so the console can identify the device and its version.</summary>
    public string AppVersion { get; set; } = "1.0.0";
    public string DeviceName { get; set; } = Environment.MachineName;

    /// <summary>
    /// The given HttpClient is used as is, and the relative paths below resolve against its
    /// BaseAddress.
    /// </summary>
    public KioskApiClient(HttpClient http, ITokenStore tokens)
    {
        _http = http;
        _tokens = tokens;
    }

    /// <summary>True when a bearer token is on the device (not necessarily still valid — sign-out can revoke it).</summary>
    public bool HasToken => !string.IsNullOrEmpty(_tokens.Load());

    /// <summary>
    /// Every result is built here, so the same rules apply to all calls: success needs a 2xx status
    /// and "ok": true, and every other outcome gets a code, a message and the HTTP status, or 0
    /// when no response arrived.
    /// </summary>
    private async Task<ApiResult<T>> Send<T>(HttpMethod method, string path, object? body, CancellationToken ct, TimeSpan? timeout = null)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source ends the request on either the caller's token or the timeout,
        // whichever comes first: 15 seconds by default, or 30 for bootstrap.
        cts.CancelAfter(timeout ?? TimeSpan.FromSeconds(15));
        var status = 0;
        try
        {
            // The path is sent relative with no leading slash, so it is appended to the base
            // address's path rather than replacing it.
            using var req = new HttpRequestMessage(method, path.TrimStart('/'));
            var token = _tokens.Load();
            if (!string.IsNullOrEmpty(token))
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            if (body != null)
                req.Content = JsonContent.Create(body, options: KioskJson.Options);

            using var res = await _http.SendAsync(req, cts.Token).ConfigureAwait(false);
            status = (int)res.StatusCode;
            // The body is read whatever the status, so an error reply's code and message can still
            // be picked up.
            var raw = await res.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);

            JsonElement root = default;
            bool parsed = false;
            if (!string.IsNullOrWhiteSpace(raw))
            {
                // Only a JSON object counts as an envelope; an array, a bare value or unparseable
                // text leaves parsed false and falls through to the status-based failure. The root is
                // cloned so the pooled document can be disposed at once.
                try { using (var doc = JsonDocument.Parse(raw)) root = doc.RootElement.Clone(); parsed = root.ValueKind == JsonValueKind.Object; }
                catch (JsonException) { parsed = false; }
            }

            // code and message are used only when they are strings; any other type counts as
            // absent and gets the fallbacks below.
            string? code = parsed && root.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
            string? message = parsed && root.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
            // root is already a clone that no longer depends on the parsed document, so data taken
            // from it stays usable after Send returns.
            JsonElement? data = parsed && root.TryGetProperty("data", out var d) && d.ValueKind != JsonValueKind.Null ? d : null;

            // Both checks must pass: a 200 with "ok": false, or a 200 HTML page, is reported as a
            // failure.
            if (res.IsSuccessStatusCode && parsed && root.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True)
            {
                // When T is object or data is absent, Data is left default (null), so complete,
                // fail and sign-out callers get only Ok.
                T? typed = data is { } dd && typeof(T) != typeof(object)
                    ? JsonSerializer.Deserialize<T>(dd, KioskJson.Options) : default;
                return new ApiResult<T>(true, typed, null, message, (int)res.StatusCode);
            }

            // Failure: synthesise a code from the status when the body didn't follow the contract (e.g. a proxy 502 HTML page).
            code ??= res.StatusCode switch
            {
                System.Net.HttpStatusCode.Unauthorized => "kiosk-unknown",
                System.Net.HttpStatusCode.TooManyRequests => "rate-limited",
                System.Net.HttpStatusCode.NotFound => "not-found",
                _ => "server",
            };
            // data is kept on failure so callers can read extra detail the server attached. For
            // example, a proxy 502 HTML page gives code "server", the default message, status 502
            // and null data.
            return new ApiResult<T>(false, default, code, message ?? "The request could not be completed.", (int)res.StatusCode, data);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException or System.IO.IOException)
        {
            // A timeout, unlike a caller cancellation, ends up here as an ordinary "network"
            // result with status 0.
            if (ct.IsCancellationRequested) throw; // propagate caller cancellation as-is
            return new ApiResult<T>(false, default, "network", "The kiosk can’t reach the CyroLin server.", 0);
        }
        catch (JsonException)
        {
            // Parse errors are caught earlier, so this catches a well-formed success whose data
            // does not deserialize into T; the status of that response is kept.
            return new ApiResult<T>(false, default, "server", "The server sent an unexpected response.", status);
        }
    }

    /// <summary>Redeem an activation code. On success the returned kiosk token is stored automatically.</summary>
    public async Task<ApiResult<ActivateData>> ActivateAsync(string kioskCode, string activationCode, CancellationToken ct = default)
    {
        // The device name and app version go with the codes so the console can label the device.
        var r = await Send<ActivateData>(HttpMethod.Post, "api/kiosk/activate", new { kioskCode, activationCode, deviceName = DeviceName, appVersion = AppVersion }, ct);
        // Only a non-empty token is saved; a success without one leaves any earlier token in
        // place.
        if (r.Ok && r.Data is { Token.Length: > 0 } d) _tokens.Save(d.Token);
        return r;
    }

    /// <summary>Fetch the kiosk's config snapshot.</summary>
    public Task<ApiResult<BootstrapData>> BootstrapAsync(CancellationToken ct = default) =>
        Send<BootstrapData>(HttpMethod.Get, "api/kiosk/bootstrap", null, ct, TimeSpan.FromSeconds(30));

    /// <summary>Send presence + an observed-printer snapshot (derived by the caller; state, not intent).</summary>
    public Task<ApiResult<HeartbeatData>> HeartbeatAsync(IEnumerable<HeartbeatPrinter> printers, string printerStatus, string? lastError, CancellationToken ct = default) =>
        Send<HeartbeatData>(HttpMethod.Post, "api/kiosk/heartbeat", new { printers, printerStatus, lastError, appVersion = AppVersion }, ct);

    /// <summary>Attendee search, optionally limited to one object.</summary>
    public Task<ApiResult<SearchData>> SearchAsync(int? objectId, string query, CancellationToken ct = default) =>
        Send<SearchData>(HttpMethod.Get, $"api/kiosk/search?q={Uri.EscapeDataString(query)}" + (objectId is int o ? $"&objectId={o}" : ""), null, ct);

    /// <summary>Resolve a scanned code to participant matches.</summary>
    public Task<ApiResult<SearchData>> ScanAsync(string code, CancellationToken ct = default) =>
        Send<SearchData>(HttpMethod.Get, $"api/kiosk/scan?code={Uri.EscapeDataString(code)}", null, ct);

    /// <summary>Participant detail for the confirm screen.</summary>
    public Task<ApiResult<ParticipantDetail>> ParticipantAsync(int id, CancellationToken ct = default) =>
        Send<ParticipantDetail>(HttpMethod.Get, $"api/kiosk/participants/{id}", null, ct);

    /// <summary>Claim a new print job. Reuse <paramref name="idempotencyKey"/> on an unknown-outcome retry.</summary>
    public Task<ApiResult<JobInfo>> SubmitPrintAsync(int participantId, string idempotencyKey, CancellationToken ct = default) =>
        Send<JobInfo>(HttpMethod.Post, "api/kiosk/print/submit", new { participantId, idempotencyKey }, ct);

    /// <summary>
    /// Posts an empty JSON object to mark the job finished.
    /// </summary>
    public Task<ApiResult<object>> CompletePrintAsync(long jobId, CancellationToken ct = default) =>
        Send<object>(HttpMethod.Post, $"api/kiosk/print/{jobId}/complete", new { }, ct);

    /// <summary>
    /// Posts the error text and an optional detail string for the job.
    /// </summary>
    public Task<ApiResult<object>> FailPrintAsync(long jobId, string error, string? detail, CancellationToken ct = default) =>
        Send<object>(HttpMethod.Post, $"api/kiosk/print/{jobId}/fail", new { error, detail }, ct);

    /// <summary>Sign out: revoke the kiosk token server-side (best-effort) and clear the on-device token store.</summary>
    public async Task SignOutAsync(CancellationToken ct = default)
    {
        // The token is always cleared, even when the revocation round trip fails: an unreachable
        // sign-out must not strand the device with a half-working session.
        try { await Send<object>(HttpMethod.Post, "api/kiosk/signout", new { }, ct); }
        finally { _tokens.Clear(); }
    }

    /// <summary>
    /// Fetch a branding image. Best-effort: returns the bytes on a good response (under 10 MB),
    /// otherwise null.
    /// </summary>
    public async Task<byte[]?> MediaAsync(int assetId, CancellationToken ct = default)
    {
        // Sends no Accept header and adds no timeout of its own; any non-2xx status, transport
        // failure or rejected size gives null.
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, $"api/kiosk/media/{assetId}");
            var token = _tokens.Load();
            if (!string.IsNullOrEmpty(token)) req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode) return null;
            var bytes = await res.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            // The limit is 10 × 1024 × 1024 = 10,485,760 bytes, so exactly 10 MB is accepted,
            // while one more byte or an empty body gives null.
            return bytes.Length is > 0 and <= 10 * 1024 * 1024 ? bytes : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.IO.IOException) { return null; }
    }
}

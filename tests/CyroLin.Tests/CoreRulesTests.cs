/*
 * The kiosk core's rules the jobs rest on: search validation and prompts, the scan detector, the
 * inactivity timer, the search rate limiter, the banner rotator, the API client's reading of the
 * server's envelope and statuses, and the mapping of server codes to blocked screens.
 */
using System.Net;
using System.Text;
using CyroLin.Domain.Rules;
using CyroLin.Kiosk.Core;

namespace CyroLin.Tests;

public sealed class SearchRulesTests
{
    [Fact]
    public void Validate_CleansThenChecksEmptyLongShort()
    {
        Assert.Equal("Ann Lee", SearchText.Clean("  Ann \t\n Lee\u0001 "));
        Assert.Equal("", SearchText.Clean(null));
        Assert.Equal("Type your name first.", SearchValidator.Validate(" \u0007 ", 2, "your name"));
        // Sixty-one characters already get the too-long message, even with a minimum of only 2.
        Assert.Equal("Please type a shorter search.", SearchValidator.Validate(new string('a', 61), 2));
        // " a  b " cleans to "a b", which is 3 characters, so a minimum of 4 fails and the message
        // names 4. The next case shows the same 3 characters meet a minimum of 3, so the inner
        // space counts toward the length.
        Assert.Equal("Type at least 4 characters.", SearchValidator.Validate(" a  b ", 4));
        Assert.Null(SearchValidator.Validate("a b", 3));
        // A minimum of 0 accepts a single character.
        Assert.Null(SearchValidator.Validate("a", 0));
    }

    [Fact]
    public void PromptFor_ReadsTheLabelsOut()
    {
        static SearchField F(string label) => new() { Label = label };
        // With no search fields, the prompt falls back to "your name or registration ID".
        Assert.Equal("your name or registration ID", SearchValidator.PromptFor([]));
        // A single label is lower-cased and put after "your".
        Assert.Equal("your speaker", SearchValidator.PromptFor([F("SPEAKER")]));
        // "Name" and "name" collapse to one entry, and the two remaining labels are joined with "
        // or ".
        Assert.Equal("your name or id", SearchValidator.PromptFor([F("Name"), F("ID"), F("name")]));
        // Three labels get a comma between the first two and " or " before the last. The casing
        // pinned here keeps "ID" upper-case inside a longer label, while a lone "ID" became "id".
        Assert.Equal("your speaker code, name or registration ID", SearchValidator.PromptFor([F("Speaker Code"), F("Name"), F("Registration ID")]));
    }
}

public sealed class KioskTimingTests
{
    private static readonly DateTime T0 = new(2026, 12, 15, 9, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void ScanDetector_TellsAScannerBurstFromTyping()
    {
        var scan = new ScanDetector();
        // Feed sends each character gapMs after the previous one. The loop leaves t one gap past
        // the last character, so Enter lands enterMs after that character by using enterMs -
        // gapMs.
        string? Feed(string code, int gapMs, int enterMs)
        {
            var t = T0;
            foreach (var c in code) { scan.Char(c.ToString(), t); t = t.AddMilliseconds(gapMs); }
            return scan.Enter(t.AddMilliseconds(enterMs - gapMs));
        }
        // Keys 10 ms apart with Enter 10 ms later count as a scan and return the code.
        Assert.Equal("R-1001", Feed("R-1001", 10, 10));
        // Keys 150 ms apart are refused, as are two characters, an Enter 100 ms late, and
        // whitespace only.
        Assert.Null(Feed("R-1001", 150, 10));
        Assert.Null(Feed("R1", 10, 10));
        Assert.Null(Feed("R-1001", 10, 100));
        Assert.Null(Feed("   ", 10, 10));
        // The result of Char depends on the gap since the previous character. It is true for the
        // first key, false after 60 ms, and true again after a further 140 ms.
        Assert.True(scan.Char("x", T0));
        Assert.False(scan.Char("y", T0.AddMilliseconds(60)));
        Assert.True(scan.Char("z", T0.AddMilliseconds(200)));
    }

    [Fact]
    public void InactivityTimer_RestsHome_PromptsThenResetsDataScreens()
    {
        var timer = new InactivityTimer(T0);
        // At passes true as the third argument, with idle 5 and reset 15 unless they are
        // overridden.
        InactivityAction At(int s, ScreenKind k, int idle = 5, int reset = 15) => timer.Check(T0.AddSeconds(s), k, true, idle, reset);

        // On Home with these settings, the idle screen appears at 10 s but not at 9 s.
        Assert.Equal(InactivityAction.None, At(9, ScreenKind.Home));
        Assert.Equal(InactivityAction.ShowIdle, At(10, ScreenKind.Home));
        // With the third argument false, nothing happens even at 999 s.
        Assert.Equal(InactivityAction.None, timer.Check(T0.AddSeconds(999), ScreenKind.Home, false, 5, 15));
        Assert.Equal(InactivityAction.None, At(999, ScreenKind.Success));
        // On a data screen the still-there prompt comes at 20 s, not 19 s, and its time is
        // recorded.
        Assert.Equal(InactivityAction.None, At(19, ScreenKind.Search));
        Assert.Equal(InactivityAction.AskStillThere, At(20, ScreenKind.Search));
        // The session resets at 30 s, 10 s after the prompt. At 23.7 s, 6.3 s remain, rounded up
        // to 7.
        Assert.Equal(7, timer.PromptSecondsLeft(T0.AddSeconds(23.7)));
        Assert.Equal(InactivityAction.None, At(29, ScreenKind.Search));
        // The reset fires on Confirm, so a prompt shown on one data screen carries over to
        // another.
        Assert.Equal(InactivityAction.ResetSession, At(30, ScreenKind.Confirm));

        // Touch clears the prompt and restarts the clock from 30 s.
        timer.Touch(T0.AddSeconds(30));
        Assert.Null(timer.PromptShownAt);
        // With reset 120, Results asks at exactly 120 s after the touch and not at 119 s.
        Assert.Equal(InactivityAction.None, At(30 + 119, ScreenKind.Results, reset: 120));
        Assert.Equal(InactivityAction.AskStillThere, At(30 + 120, ScreenKind.Results, reset: 120));
    }

    [Fact]
    public void SearchRateLimiter_SlidesAOneMinuteWindow()
    {
        var limiter = new SearchRateLimiter { PerMinute = 2 };
        Assert.True(limiter.TryAcquire(T0, out _));
        Assert.True(limiter.TryAcquire(T0.AddSeconds(10), out _));
        // With 2 allowed per minute, searches at 0 s and 10 s fill the window. At 42.3 s the
        // oldest search leaves in 17.7 s, rounded up to a wait of 18.
        Assert.False(limiter.TryAcquire(T0.AddSeconds(42.3), out int wait));
        Assert.Equal(18, wait);
        // At 60 s the first search has aged out, so the call succeeds with a wait of 0.
        Assert.True(limiter.TryAcquire(T0.AddSeconds(60), out wait));
        Assert.Equal(0, wait);
        // A limit of 0 still allows one search, then refuses.
        var one = new SearchRateLimiter { PerMinute = 0 };
        Assert.True(one.TryAcquire(T0, out _));
        Assert.False(one.TryAcquire(T0, out _));
    }

    [Fact]
    public void BannerRotator_SortsClampsAndKeepsItsPlaceOnReload()
    {
        var rotator = new BannerRotator();
        BannerInfo B(int id, int order) => new() { Id = id, Order = order };
        // Load sorts by Order and then by Id, so ids 3, 1 and 2 become 1, 2, 3. The interval of 1
        // is raised to 3.
        rotator.Load([B(3, 2), B(1, 1), B(2, 1)], 1, T0);
        Assert.Equal([1, 2, 3], rotator.Items.Select(b => b.Id));
        Assert.Equal(3, rotator.IntervalSeconds);
        // Tick reports a change only when the full interval has passed, at 3 s, and moves on to id
        // 2.
        Assert.False(rotator.Tick(T0.AddSeconds(2)));
        Assert.True(rotator.Tick(T0.AddSeconds(3)));
        Assert.Equal(2, rotator.Current!.Id);

        // After a reload, the current banner stays id 2 because it is still in the list. Here an
        // interval of 0 gives 5.
        rotator.Load([B(1, 1), B(2, 1), B(3, 2)], 0, T0.AddSeconds(4));
        Assert.Equal((2, 5), (rotator.Current!.Id, rotator.IntervalSeconds));
        // When the current id is gone, the first banner is shown. An interval of 20 is capped at
        // 15.
        rotator.Load([B(9, 1)], 20, T0.AddSeconds(5));
        Assert.Equal((9, 15), (rotator.Current!.Id, rotator.IntervalSeconds));
        // With a single banner, Tick never reports a change. Loading null clears Current.
        Assert.False(rotator.Tick(T0.AddHours(1)));
        rotator.Load(null!, 5, T0);
        Assert.Null(rotator.Current);
    }
}

public sealed class KioskApiClientTests
{
    /// <summary>
    /// Canned returns the reply function's message for every request. It throws first if the token
    /// is already cancelled.
    /// </summary>
    private sealed class Canned(Func<HttpRequestMessage, HttpResponseMessage> reply) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            return Task.FromResult(reply(request));
        }
    }

    private static KioskApiClient Client(HttpStatusCode status, string body, ITokenStore? tokens = null) =>
        new(new HttpClient(new Canned(_ => new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8) }))
            { BaseAddress = new Uri("http://kiosk.test/") }, tokens ?? new MemoryTokenStore());

    [Fact]
    public async Task Send_ReadsTheEnvelope()
    {
        var tokens = new MemoryTokenStore();
        var ok = await Client(HttpStatusCode.OK, """{"ok":true,"data":{"token":"t1","kiosk":{"kioskCode":"K1"}}}""", tokens).ActivateAsync("K1", "pw");
        Assert.Equal((true, "K1", "t1"), (ok.Ok, ok.Data!.Kiosk.KioskCode, tokens.Load()));
        // An activation reply with an empty token leaves the stored "t1" in place.
        await Client(HttpStatusCode.OK, """{"ok":true,"data":{"token":""}}""", tokens).ActivateAsync("K1", "pw");
        Assert.Equal("t1", tokens.Load());

        // ok:false inside an HTTP 200 keeps the server's code and message and a Status of 200, and
        // its data stays readable through ErrorData.
        var refused = await Client(HttpStatusCode.OK, """{"ok":false,"code":"rate-limited","message":"Wait","data":{"waitSec":12}}""").SearchAsync(1, "sa");
        Assert.Equal((false, "rate-limited", "Wait", 200), (refused.Ok, refused.Code, refused.Message, refused.Status));
        Assert.Equal(12, refused.ErrorData!.Value.GetProperty("waitSec").GetInt32());

        // ok:true with data of the wrong shape becomes code "server" with a generic message.
        var odd = await Client(HttpStatusCode.OK, """{"ok":true,"data":{"results":"not a list"}}""").SearchAsync(null, "sa");
        Assert.Equal(("server", "The server sent an unexpected response."), (odd.Code, odd.Message));
        // ok:true with no data at all still counts as success for completion.
        var done = await Client(HttpStatusCode.OK, """{"ok":true}""").CompletePrintAsync(5);
        Assert.True(done.Ok);
    }

    /// <summary>
    /// When the body carries no code, the HTTP status picks one. A non-JSON body, even with a 200
    /// status, gives "server", and a code in the body wins over the status. The Message is never
    /// null.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, "", "kiosk-unknown")]
    [InlineData(HttpStatusCode.TooManyRequests, "[]", "rate-limited")]
    [InlineData(HttpStatusCode.NotFound, "{}", "not-found")]
    [InlineData(HttpStatusCode.BadGateway, "<html>bad gateway</html>", "server")]
    [InlineData(HttpStatusCode.OK, "<html>portal</html>", "server")]
    [InlineData(HttpStatusCode.Forbidden, """{"ok":false,"code":"event-draft"}""", "event-draft")]
    public async Task Send_MapsAStatusWithoutACodeToOne(HttpStatusCode status, string body, string code)
    {
        var r = await Client(status, body).BootstrapAsync();
        Assert.Equal((false, code, (int)status), (r.Ok, r.Code, r.Status));
        Assert.NotNull(r.Message);
    }

    [Fact]
    public async Task Send_TurnsTransportFailureIntoNetwork_ButRethrowsCancellation()
    {
        // A thrown HttpRequestException becomes IsNetwork with Status 0, and MediaAsync returns
        // null.
        var down = new KioskApiClient(new HttpClient(new Canned(_ => throw new HttpRequestException("down"))) { BaseAddress = new Uri("http://kiosk.test/") }, new MemoryTokenStore());
        var r = await down.HeartbeatAsync([], "online", null);
        Assert.Equal((false, true, 0), (r.Ok, r.IsNetwork, r.Status));
        Assert.Null(await down.MediaAsync(1));

        var tokens = new MemoryTokenStore();
        tokens.Save("t1");
        // Sign-out clears the stored token even when the request fails.
        await new KioskApiClient(new HttpClient(new Canned(_ => throw new HttpRequestException("down"))) { BaseAddress = new Uri("http://kiosk.test/") }, tokens).SignOutAsync();
        Assert.Null(tokens.Load());

        // A token that is already cancelled makes the call throw, rather than returning a network
        // result.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Client(HttpStatusCode.OK, "{}").BootstrapAsync(new CancellationToken(true)));
    }

    [Fact]
    public void FromCode_MapsServerCodesToBlockedScreens()
    {
        Assert.Equal(BlockedReason.EventEnded, ScreenRules.FromCode("event-completed"));
        Assert.Equal(BlockedReason.KioskPending, ScreenRules.FromCode("kiosk-pending"));
        Assert.Equal(BlockedReason.ConfigMissing, ScreenRules.FromCode("config-missing"));
        // Codes with no blocked screen, and null, map to null.
        Assert.Null(ScreenRules.FromCode("print-disabled"));
        Assert.Null(ScreenRules.FromCode(null));
        // Describe puts the given printer name and "(offline)" in the Staff text.
        Assert.Contains("Printer B is not available (offline)", ScreenRules.Describe(BlockedReason.PrinterUnavailable, null, null, "Printer B", null).Staff);
    }
}

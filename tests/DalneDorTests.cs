/*
 * Exercises the catcher against fakes: settings precedence, activation, reading toasts, delivering
 * the pending queue and downloading updates. Each test gets its own temp folder, holding the
 * config, with the queue file and toast folder beside it. FakeServer replaces the network by
 * flattening each request into one string and letting the test's function choose the answer, so a
 * test can record what was sent or simulate failures. Environment variables feed settings and the
 * notification stub, so each one is set just before the call that reads it and cleared right
 * after.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Xunit;

namespace DalneDor.Tests;

// One class: the tests that set environment variables must not run in parallel.
public sealed class DalneDorTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder and no config or
    /// queue file is shared.
    /// </summary>
    private readonly string _config = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName, "DalneDor.json");

    /// <summary>
    /// _config names a file, so the ".." climbs to its folder and the queue sits beside
    /// DalneDor.json.
    /// </summary>
    private string QueuePath => Path.Combine(_config, "../pending-donations.json");

    [Fact]
    public void SettingsFollowTheirPrecedence()
    {
        File.WriteAllText(_config, """{"serverUrl": "http://file", "streamKey": "file", "activationCode": "FILE", "intervalSeconds": 0.2}""");
        Environment.SetEnvironmentVariable("KASPISTREAM_STREAM_KEY", "env");
        // The expected result needs the URL from the file, the environment key over the file's key
        // and the flag's code over the file's code; the interval is 0.5 seconds, neither the
        // file's 0.2 nor the unparsable flag.
        var options = Options.Parse(["--config", _config, "--activation-code", "FLAG", "--interval", "abc"]);
        Environment.SetEnvironmentVariable("KASPISTREAM_STREAM_KEY", null);
        Assert.Equal(new Options("http://file", "env", "FLAG", TimeSpan.FromSeconds(0.5), _config), options);
        // An empty flag must throw instead of falling back to the file's URL.
        Assert.Throws<InvalidOperationException>(() => Options.Parse(["--config", _config, "--server-url", ""]));
    }

    [Fact]
    public async Task ActivationSavesTheStreamKey()
    {
        // A key comes back only if the request body holds the code "CODE", and Options.Parse must
        // then read it from the config file.
        await Catcher(null, sent => sent.Contains("\"CODE\"") ? """{"ok": true, "streamKey": "new"}""" : "{}").ActivateAsync();
        Assert.Equal("new", Options.Parse(["--config", _config]).StreamKey);
    }

    [Fact]
    public async Task KaspiToastsAreQueuedOnce()
    {
        var toasts = Directory.CreateDirectory(Path.Combine(_config, "../toasts")).FullName;
        // Toast 1 writes the amount with a plain space, toast 2 with a no-break space and ",50";
        // toast 3 is not a transfer and must yield nothing.
        File.WriteAllText(Path.Combine(toasts, "1.txt"), "Kaspi.kz\nПеревод 1 500 ₸ от Айгерим С.\nСпасибо! https://youtu.be/dQw4w9WgXcQ");
        File.WriteAllText(Path.Combine(toasts, "2.txt"), "Перевод 2\u00a0000,50 ₸ от Bob\nwww.youtube.com/shorts/abcdefghijk");
        File.WriteAllText(Path.Combine(toasts, "3.txt"), "Telegram\nПривет");
        Environment.SetEnvironmentVariable("STUB_NOTIFICATIONS_DIR", toasts);
        // Two captures must still leave two entries, so a key already queued is not added again;
        // the null answer fails any HTTP call.
        await Catcher(null, _ => null).CaptureAsync();
        await Catcher(null, _ => null).CaptureAsync();
        Environment.SetEnvironmentVariable("STUB_NOTIFICATIONS_DIR", null);
        // Keys are lowercase "sender|amount|comment", "2 000,50" gives 2000, and the video id is
        // taken from both youtu.be and shorts links.
        Assert.Equal(
            ["айгерим с.|1500|спасибо! Айгерим С. 1500 Спасибо! dQw4w9WgXcQ", "bob|2000| Bob 2000  abcdefghijk"],
            Queue().Select(item => $"{item.Key} {item.Sender} {item.Amount} {item.Comment} {item.YoutubeId}"));
    }

    [Fact]
    public async Task QueuedDonationIsPostedAndSynced()
    {
        var sent = "";
        Enqueue();
        // The answer both records the flattened request and echoes it back as the response body.
        await Catcher("key", request => sent = request).DeliverAsync();
        Assert.Matches("""^POST /api/catcher/donations Bearer key {\s*"sender": "Bob",\s*"amount": 150,\s*"comment": "Hi",\s*"youtubeId": "abcdefghijk"\s*}$""", sent);
        // Success must mark the queue entry Synced in the file.
        Assert.True(Queue()[0].Synced);
    }

    [Fact]
    public async Task PostWithLostAnswerIsFoundOnTheServerAfterActivation()
    {
        Enqueue();
        // A null answer throws HttpRequestException, as with no connection, so the entry stays
        // unsynced.
        await Catcher("old", _ => null).DeliverAsync();
        Assert.False(Queue()[0].Synced);
        // "old" gets 401 and activation yields "new"; the POST with "new" still fails, so Synced
        // can only come from the listing, whose "BOB", 150.99 and " hi " must match key
        // bob|150|hi.
        await Catcher("old", sent => sent.Contains("/activate") ? """{"ok": true, "streamKey": "new"}""" : !sent.Contains("Bearer new") ? "401"
            : sent.StartsWith("GET") ? """[{"sender": "BOB", "amount": 150.99, "comment": " hi "}]""" : null).DeliverAsync();
        Assert.True(Queue()[0].Synced);
    }

    [Fact]
    public async Task UpdateIsSavedOnlyWhenItsHashMatches()
    {
        var name = Guid.NewGuid().ToString();
        // The SHA-256 of "abc", the downloaded file.
        foreach (var sha256 in new[] { "00", "BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD" })
        {
            // "/update " with its trailing space matches only the metadata request; the download
            // at "/file" gets "abc".
            await Catcher(null, sent => sent.Contains("/update ") ? $$"""{"ok": true, "name": "{{name}}", "sha256": "{{sha256}}", "downloadUrl": "/file"}""" : "abc")
                .CheckUpdateAsync();
            // With "00" no file may appear; with the true hash it lands in updates under the test
            // binaries.
            Assert.Equal(sha256 != "00", File.Exists(Path.Combine(AppContext.BaseDirectory, "updates", name)));
        }
    }

    /// <summary>
    /// Every catcher in a test shares the same _config, so queue and key persist between them.
    /// </summary>
    private DonationCatcher Catcher(string streamKey, Func<string, string> answer) =>
        new(new Options("http://server", streamKey, "CODE", TimeSpan.FromSeconds(1), _config), new HttpClient(new FakeServer(answer)));

    private void Enqueue() =>
        File.WriteAllText(QueuePath, """[{"key": "bob|150|hi", "sender": "Bob", "amount": 150, "comment": "Hi", "youtubeId": "abcdefghijk"}]""");

    private List<PendingDonation> Queue() => JsonSerializer.Deserialize<List<PendingDonation>>(File.ReadAllText(QueuePath), DonationCatcher.JsonOptions);

    // Sees "METHOD path authorization body"; answers a body, "401" or null (no connection).
    private sealed class FakeServer(Func<string, string> answer) : HttpMessageHandler
    {
        /// <summary>
        /// A null Authorization or absent content leaves that part of the string empty; any other
        /// body comes back with the default 200 status.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            answer($"{request.Method} {request.RequestUri.AbsolutePath} {request.Headers.Authorization} {(request.Content is null ? "" : await request.Content.ReadAsStringAsync())}") switch
            {
                null => throw new HttpRequestException(),
                "401" => new HttpResponseMessage(HttpStatusCode.Unauthorized),
                var body => new HttpResponseMessage { Content = new StringContent(body) }
            };
    }
}

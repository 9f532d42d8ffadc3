/*
 * Watches Windows toast notifications for tenge transfers and keeps each parsed donation in a JSON
 * queue file next to the config. It then posts them to the server's /api/catcher/donations
 * endpoint, using the stream key as a bearer token. RunAsync activates first when no stream key is
 * set, checks for an update, asks for notification access, and then loops capture and delivery
 * once per interval. The in-memory queue is shared: CaptureAsync appends to it, DeliverAsync marks
 * items synced, and every change is written to disk at once so a restart resumes where it stopped.
 * A 401 answer triggers reactivation and a retry of the same request.
 */
using System.Text.Json;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Windows.UI.Notifications;
using Windows.UI.Notifications.Management;

namespace DalneDor;

/// <summary>
/// Holds the comment text with the link cut out, plus the 11-character video id taken from that
/// link.
/// </summary>
internal sealed record ExtractedYoutubeComment(string Comment, string YoutubeId);

/// <summary>
/// Hash stops the same toast from being queued twice. Key is compared against the donations the
/// server reports. LastAttemptAtUnixMs marks an item whose post may already have reached the
/// server.
/// </summary>
internal sealed class PendingDonation
{
    public string Key { get; set; } = string.Empty;
    public string Hash { get; set; } = string.Empty;
    public int Amount { get; set; }
    public string RawText { get; set; } = string.Empty;
    public string Sender { get; set; } = string.Empty;
    public string? Comment { get; set; }
    public string? YoutubeId { get; set; }
    public long CreatedAtUnixMs { get; set; }
    public long? LastAttemptAtUnixMs { get; set; }
    public bool Synced { get; set; }
}

/// <summary>
/// Both methods build the same sender|whole amount|comment shape, so a queued item can be matched
/// against the server's list; for example sender " Ab C ", amount 1500.75 and comment "Hi\r\nthere"
/// give "ab c|1500|hi there".
/// </summary>
internal static class DonationFingerprint
{
    public static string ComputePendingKey(ParsedKaspiDonation donation)
    {
        return $"{NormalizePart(donation.Sender)}|{donation.Amount}|{NormalizePart(donation.Comment)}";
    }

    public static string ComputeServerFingerprint(DonationPayload donation)
    {
        return $"{NormalizePart(donation.Sender)}|{decimal.ToInt32(decimal.Truncate(donation.Amount))}|{NormalizePart(donation.Comment)}";
    }

    private static string NormalizePart(string? value)
    {
        // "\r" is dropped before "\n" becomes a space, so CRLF turns into one space; null and
        // blank both give an empty part, so a missing comment matches an empty one.
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value.Trim().Replace("\r", "").Replace("\n", " ").ToLowerInvariant();
    }
}

internal sealed class DonationCatcher
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; the same options write the
    /// queue and the config file.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// Group 1 takes digits with Unicode spaces as thousands separators, and any fractional part is
    /// skipped. Group 2 takes the rest of that line after "от" as the sender, since "." stops at
    /// "\n". For example "12 500,50 ₸ от X" gives 12500.
    /// </summary>
    private static readonly Regex TransferLine = new(@"(\d[\d\p{Zs}]*)(?:[.,]\d+)?\p{Zs}*₸\p{Zs}+от\p{Zs}+(.+)");
    /// <summary>
    /// The scheme and www are optional; youtu.be, watch?v= and shorts links each yield the
    /// 11-character id in group 1.
    /// </summary>
    private static readonly Regex YoutubeLink = new(@"(?:https?://)?(?:www\.)?(?:youtu\.be/|youtube\.com/(?:watch\?v=|shorts/))([A-Za-z0-9_-]{11})");

    private readonly HttpClient _http;
    private readonly string _queuePath;
    private readonly List<PendingDonation> _queue;
    private Options _options;

    public DonationCatcher(Options options, HttpClient http)
    {
        _options = options;
        _http = http;
        // The queue file lives in the config file's directory, so ConfigPath must be set before
        // construction.
        _queuePath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(options.ConfigPath!))!, "pending-donations.json");
        // A missing file starts an empty queue; the file is read only here.
        _queue = File.Exists(_queuePath) ? JsonSerializer.Deserialize<List<PendingDonation>>(File.ReadAllText(_queuePath), JsonOptions)! : new();
    }

    public async Task<int> RunAsync()
    {
        if (string.IsNullOrWhiteSpace(_options.StreamKey))
        {
            await ActivateAsync();
        }

        await CheckUpdateAsync();
        // Without Allowed access the method returns 1 and the loop never starts.
        if (await UserNotificationListener.Current.RequestAccessAsync() != UserNotificationListenerAccessStatus.Allowed)
        {
            Console.WriteLine("Access to notifications was denied.");
            return 1;
        }

        while (true)
        {
            await CaptureAsync();
            await DeliverAsync();
            await Task.Delay(_options.Interval);
        }
    }

    public async Task ActivateAsync()
    {
        var code = _options.ActivationCode;
        // The configured code is tried first. When it is empty or the server refuses it, the
        // dialog asks for another, and the loop repeats until activation succeeds; cancelling
        // throws, which Main reports with exit code 1.
        while (true)
        {
            if (code is { Length: > 0 })
            {
                using var response = await _http.PostAsync(Url("activate"), Json(new { activationCode = code }));
                var answer = JsonSerializer.Deserialize<ActivationResponse>(await response.Content.ReadAsStringAsync(), JsonOptions);
                if (answer is { Ok: true, StreamKey: { Length: > 0 } streamKey })
                {
                    // The new key replaces the in-memory options and is saved with the code and
                    // interval, so the next start skips activation.
                    _options = _options with { StreamKey = streamKey };
                    File.WriteAllText(_options.ConfigPath!, JsonSerializer.Serialize(
                        new ClientConfig(_options.ServerUrl, streamKey, code, _options.Interval.TotalSeconds), JsonOptions));
                    Console.WriteLine($"Activated as {answer.Username}.");
                    return;
                }
            }

            code = ActivationCodeDialog.ShowDialog(_options.ServerUrl, code ?? "")
                ?? throw new InvalidOperationException("Activation was cancelled.");
        }
    }

    public async Task CheckUpdateAsync()
    {
        try
        {
            var manifest = JsonSerializer.Deserialize<CatcherUpdateManifest>(await _http.GetStringAsync(Url("update")), JsonOptions);
            // Nothing happens when the manifest is incomplete or not ok, or when the running
            // assembly already has the published hash; both sides are compared in lowercase.
            if (manifest is not { Ok: true, Name: { } name, Sha256: { } sha256, DownloadUrl: { } downloadUrl }
                || Sha256Hex(File.ReadAllBytes(typeof(Program).Assembly.Location)) == sha256.ToLowerInvariant())
            {
                return;
            }

            // The download URL is resolved against the server URL, so a relative path works.
            var bytes = await _http.GetByteArrayAsync(new Uri(new Uri(_options.ServerUrl), downloadUrl));
            if (Sha256Hex(bytes) != sha256.ToLowerInvariant())
            {
                Console.WriteLine($"The update {name} was refused: wrong SHA-256.");
                return;
            }

            var path = Path.Combine(Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "updates")).FullName, name);
            File.WriteAllBytes(path, bytes);
            Console.WriteLine($"Update {name} of {manifest.PublishedAt} saved to {path}.");
        }
        catch (HttpRequestException exception)
        {
            Console.WriteLine($"The update check failed: {exception.Message}");
        }
    }

    public async Task CaptureAsync()
    {
        // All current toasts are read on each pass; a toast seen before gives the same hash and is
        // skipped. A toast without a ToastGeneric binding yields empty text and fails to parse.
        foreach (var toast in await UserNotificationListener.Current.GetNotificationsAsync(NotificationKinds.Toast))
        {
            var rawText = string.Join("\n",
                toast.Notification.Visual.GetBinding(KnownNotificationBindings.ToastGeneric)?.GetTextElements().Select(text => text.Text) ?? []);
            // The toast id is hashed in, so two identical transfers in separate toasts are both
            // queued.
            var hash = Sha256Hex(Encoding.UTF8.GetBytes($"{toast.Id}\n{rawText}"));
            if (_queue.Any(item => item.Hash == hash) || ParseKaspiToast(rawText) is not { } donation)
            {
                continue;
            }

            _queue.Add(new PendingDonation
            {
                Key = DonationFingerprint.ComputePendingKey(donation),
                Hash = hash,
                Amount = donation.Amount,
                RawText = rawText,
                Sender = donation.Sender,
                Comment = donation.Comment,
                YoutubeId = donation.YoutubeId,
                CreatedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            });
            SaveQueue();
            Console.WriteLine($"Queued from {donation.Sender}: {donation.Amount} tenge.");
        }
    }

    /// <summary>
    /// Synced items stay in the queue so their hashes keep blocking recapture. The server list is
    /// fetched at most once per pass, and only for items posted before. Any HTTP failure ends the
    /// pass, and the rest wait for the next interval.
    /// </summary>
    public async Task DeliverAsync()
    {
        List<DonationPayload>? serverDonations = null;
        try
        {
            foreach (var item in _queue.Where(item => !item.Synced).ToList())
            {
                // An earlier post may have reached the server although its answer was lost.
                if (item.LastAttemptAtUnixMs is not null)
                {
                    serverDonations ??= JsonSerializer.Deserialize<List<DonationPayload>>(await SendAsync(HttpMethod.Get, null), JsonOptions);
                    item.Synced = serverDonations!.Any(donation => DonationFingerprint.ComputeServerFingerprint(donation) == item.Key);
                }

                if (!item.Synced)
                {
                    // The attempt time is saved before posting, so if the process dies mid-post,
                    // the next pass checks the server instead of posting again.
                    item.LastAttemptAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    SaveQueue();
                    await SendAsync(HttpMethod.Post, new DonationPayload(item.Sender, item.Amount, item.Comment, item.YoutubeId));
                    item.Synced = true;
                }

                SaveQueue();
                Console.WriteLine($"Delivered from {item.Sender}: {item.Amount} tenge.");
            }
        }
        catch (HttpRequestException exception)
        {
            Console.WriteLine($"The server cannot be reached: {exception.Message}");
        }
    }

    /// <summary>
    /// A fresh request is built on each loop because a sent HttpRequestMessage cannot be resent.
    /// After a 401, ActivateAsync replaces the stream key used on the retry; any other failure
    /// status throws through EnsureSuccessStatusCode.
    /// </summary>
    private async Task<string> SendAsync(HttpMethod method, DonationPayload? payload)
    {
        while (true)
        {
            using var request = new HttpRequestMessage(method, Url("donations")) { Content = payload is null ? null : Json(payload) };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _options.StreamKey);
            using var response = await _http.SendAsync(request);
            if (response.StatusCode != HttpStatusCode.Unauthorized)
            {
                return await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
            }

            await ActivateAsync();
        }
    }

    /// <summary>
    /// The comment is everything after the matched line; for example "1 000 ₸ от X\nhi
    /// youtu.be/abcdefghijk" gives sender "X", amount 1000, comment "hi" and id "abcdefghijk".
    /// </summary>
    private static ParsedKaspiDonation? ParseKaspiToast(string rawText)
    {
        var match = TransferLine.Match(rawText);
        if (!match.Success)
        {
            return null;
        }

        var comment = rawText.Substring(match.Index + match.Length).Trim();
        var link = YoutubeLink.Match(comment);
        var youtube = link.Success ? new ExtractedYoutubeComment(comment.Remove(link.Index, link.Length).Trim(), link.Groups[1].Value) : null;
        comment = youtube?.Comment ?? comment;
        return new ParsedKaspiDonation(
            match.Groups[2].Value.Trim(),
            int.Parse(Regex.Replace(match.Groups[1].Value, @"\D", "")),
            comment == "" ? null : comment,
            youtube?.YoutubeId);
    }

    private string Url(string path) => $"{_options.ServerUrl}/api/catcher/{path}";

    private static StringContent Json(object value) =>
        new(JsonSerializer.Serialize(value, JsonOptions), Encoding.UTF8, "application/json");

    /// <summary>
    /// Gives 64 lowercase hex characters, which the update check relies on when comparing.
    /// </summary>
    private static string Sha256Hex(byte[] bytes) =>
        string.Concat(SHA256.Create().ComputeHash(bytes).Select(value => value.ToString("x2")));

    /// <summary>
    /// The whole queue is rewritten on each call.
    /// </summary>
    private void SaveQueue() => File.WriteAllText(_queuePath, JsonSerializer.Serialize(_queue, JsonOptions));
}

internal static class Program
{
    /// <summary>
    /// The activation dialog is a Windows Forms window and needs a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            var options = Options.Parse(args);
            // Else the dialog installs a context that the blocked main thread never runs.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            // The main thread blocks on RunAsync until it returns an exit code or throws.
            return new DonationCatcher(options, new HttpClient()).RunAsync().GetAwaiter().GetResult();
        }
        catch (Exception exception) when (exception is InvalidOperationException or JsonException or HttpRequestException)
        {
            Console.WriteLine(exception.Message);
            return 1;
        }
    }
}

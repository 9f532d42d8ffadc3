/*
 * Builds the client's settings from command-line flags, environment variables and an optional JSON
 * file, and declares the records used for the config and for server messages. Parse first calls
 * LoadDefaults to read the file layer, then scans the flags, then fills each missing field from
 * the environment and then from the file. FindConfigPath runs in both places: the file is read
 * from the first --config value, while the loop stores the last --config value in ConfigPath. The
 * interval never comes from the environment; it is the file value or 2 seconds, and a flag
 * overrides it.
 */
using System.Globalization;
using System.Text.Json;

namespace DalneDor;

internal sealed record Options(
    string ServerUrl,
    string? StreamKey,
    string? ActivationCode,
    TimeSpan Interval,
    string? ConfigPath)
{
    public static Options Parse(string[] args)
    {
        // The defaults must be loaded before the loop because interval starts from the file value
        // and a flag may replace it.
        var defaults = LoadDefaults(args);
        string? serverUrl = null;
        string? streamKey = null;
        string? activationCode = null;
        var interval = defaults.Interval;
        var configPath = FindConfigPath(args);

        for (var index = 0; index < args.Length; index++)
        {
            var arg = args[index];
            switch (arg)
            {
                case "--server-url":
                    // When a flag is the last argument and has no value, it is ignored and the
                    // scan moves on.
                    if (index + 1 >= args.Length) continue;
                    serverUrl = args[++index];
                    break;
                case "--stream-key":
                    if (index + 1 >= args.Length) continue;
                    streamKey = args[++index];
                    break;
                case "--activation-code":
                    if (index + 1 >= args.Length) continue;
                    activationCode = args[++index];
                    break;
                case "--interval":
                    if (index + 1 >= args.Length) continue;
                    // The dot is swapped for the culture's decimal separator, so "1.5" still
                    // parses where that separator is a comma. Unparseable values leave interval
                    // unchanged, and 0.2 is raised to 0.5 seconds.
                    if (double.TryParse(args[++index].Replace(".", NumberFormatInfo.CurrentInfo.NumberDecimalSeparator), out var seconds))
                    {
                        interval = TimeSpan.FromSeconds(Math.Max(0.5, seconds));
                    }
                    break;
                case "--config":
                    if (index + 1 < args.Length)
                    {
                        configPath = args[++index];
                    }
                    break;
            }
        }

        // The precedence is flag, then environment, then file, then the built-in default, so
        // serverUrl is non-null here. An empty environment value stops the fallback and then fails
        // the check below.
        serverUrl ??= Environment.GetEnvironmentVariable("KASPISTREAM_SERVER_URL") ?? defaults.ServerUrl ?? "https://stream.donations.example";
        // The stream key and the activation code may remain null.
        streamKey ??= Environment.GetEnvironmentVariable("KASPISTREAM_STREAM_KEY") ?? defaults.StreamKey;
        activationCode ??= Environment.GetEnvironmentVariable("KASPISTREAM_ACTIVATION_CODE") ?? defaults.ActivationCode;

        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            throw new InvalidOperationException("serverUrl is missing.");
        }

        return new Options(serverUrl, streamKey, activationCode, interval, configPath);
    }

    private static (string? ServerUrl, string? StreamKey, string? ActivationCode, TimeSpan Interval) LoadDefaults(string[] args)
    {
        var path = FindConfigPath(args);
        if (path is null || !File.Exists(path))
        {
            // When there is no config file, every field is null and the interval is 2 seconds.
            return (null, null, null, TimeSpan.FromSeconds(2));
        }

        var text = File.ReadAllText(path);
        // Matching ignores case, so "serverUrl" and "ServerUrl" both bind. Malformed JSON throws,
        // and a literal null yields a null config, which the null-conditional reads below handle.
        var config = JsonSerializer.Deserialize<ClientConfig>(text, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        });

        // A missing, zero or negative IntervalSeconds gives 2 seconds; a positive value below 0.5,
        // such as 0.3, becomes 0.5 seconds.
        var interval = TimeSpan.FromSeconds(Math.Max(0.5, config?.IntervalSeconds is > 0 ? config.IntervalSeconds.Value : 2));
        return (config?.ServerUrl, config?.StreamKey, config?.ActivationCode, interval);
    }

    /// <summary>
    /// The first "--config" value wins; otherwise DalneDor.json beside the executable, then
    /// KaspiDonate.json, and the DalneDor.json path is returned even when neither exists.
    /// </summary>
    private static string? FindConfigPath(string[] args)
    {
        for (var index = 0; index < args.Length; index++)
        {
            if (args[index] == "--config" && index + 1 < args.Length)
            {
                return args[index + 1];
            }
        }

        // When BaseDirectory is blank, both candidate paths are built under the current directory
        // instead.
        var baseDirectory = AppContext.BaseDirectory;
        var preferredPath = Path.Combine(
            string.IsNullOrWhiteSpace(baseDirectory) ? Environment.CurrentDirectory : baseDirectory,
            "DalneDor.json");
        if (File.Exists(preferredPath))
        {
            return preferredPath;
        }

        var compatibilityPath = Path.Combine(
            string.IsNullOrWhiteSpace(baseDirectory) ? Environment.CurrentDirectory : baseDirectory,
            "KaspiDonate.json");
        // If neither file exists, LoadDefaults finds the returned path missing and falls back to
        // its built-in defaults.
        return File.Exists(compatibilityPath) ? compatibilityPath : preferredPath;
    }
}

internal sealed record ClientConfig(string? ServerUrl, string? StreamKey, string? ActivationCode, double? IntervalSeconds);

internal sealed record ActivationResponse(bool Ok, string? StreamKey, string? Username);

internal sealed record CatcherUpdateManifest(bool Ok, string? Name, string? Sha256, string? PublishedAt, string? DownloadUrl);

/// <summary>
/// Amount is an int here, while DonationPayload carries a decimal.
/// </summary>
internal sealed record ParsedKaspiDonation(string Sender, int Amount, string? Comment, string? YoutubeId);

internal sealed record DonationPayload(string Sender, decimal Amount, string? Comment, string? YoutubeId);

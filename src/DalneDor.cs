using System.Text.Json;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using Windows.Storage;
using Windows.UI.Notifications;
using Windows.UI.Notifications.Management;

namespace DalneDor;

internal sealed record ExtractedYoutubeComment(string Comment, string YoutubeId);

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

internal static class DonationFingerprint
{
    public static string ComputePendingKey(ParsedKaspiDonation donation)
    {
        // Parts are joined with "|", which normalization does not escape.
        return $"{NormalizePart(donation.Sender)}|{donation.Amount}|{NormalizePart(donation.Comment)}";
    }

    public static string ComputeServerFingerprint(DonationPayload donation)
    {
        // Amount is truncated, not rounded, so 150.99 gives 150; this keeps the server fingerprint
        // in the same whole-amount form as the pending key.
        return $"{NormalizePart(donation.Sender)}|{decimal.ToInt32(decimal.Truncate(donation.Amount))}|{NormalizePart(donation.Comment)}";
    }

    /// <summary>
    /// Null and whitespace-only both map to empty, so a missing comment matches a blank one. CR is
    /// dropped and LF becomes a space, so "Hi\r\nthere" and "Hi there" match.
    /// </summary>
    private static string NormalizePart(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value.Trim().Replace("\r", "", StringComparison.Ordinal).Replace("\n", " ", StringComparison.Ordinal).ToLowerInvariant();
    }
}

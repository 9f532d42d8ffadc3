// Stand-in for the donation server: keeps donations in memory per stream key, serves --update-file.
using System.Collections.Concurrent;
using System.Security.Cryptography;

var app = WebApplication.Create(args);
var updateFile = app.Configuration["update-file"];
var donations = new ConcurrentDictionary<string, ConcurrentQueue<Donation>>();

ConcurrentQueue<Donation>? DonationsOf(HttpRequest request) =>
    donations.GetValueOrDefault(request.Headers.Authorization.ToString().Replace("Bearer ", ""));

app.MapPost("/api/catcher/activate", (Activation activation) =>
{
    if (activation.ActivationCode != app.Configuration["code"])
    {
        return Results.Ok(new { ok = false });
    }

    var streamKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    donations[streamKey] = new();
    return Results.Ok(new { ok = true, streamKey, username = app.Configuration["username"] });
});
app.MapGet("/api/catcher/donations", (HttpRequest request) => DonationsOf(request) is { } stored ? Results.Ok(stored) : Results.Unauthorized());
app.MapPost("/api/catcher/donations", (HttpRequest request, Donation donation) =>
{
    if (DonationsOf(request) is not { } stored)
    {
        return Results.Unauthorized();
    }

    stored.Enqueue(donation);
    app.Logger.LogInformation("Stored {Donation}", donation);
    return Results.Ok();
});
app.MapGet("/api/catcher/update", () => updateFile is null ? new { ok = false } : (object)new
{
    ok = true,
    name = Path.GetFileName(updateFile),
    sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(updateFile))),
    publishedAt = File.GetLastWriteTimeUtc(updateFile),
    downloadUrl = "/api/catcher/update/file"
});
app.MapGet("/api/catcher/update/file", () => Results.Bytes(File.ReadAllBytes(updateFile!)));
app.Run();

internal sealed record Activation(string? ActivationCode);

internal sealed record Donation(string Sender, decimal Amount, string? Comment, string? YoutubeId);

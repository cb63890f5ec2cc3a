// A stand-in for the provider's API server, which can't be had here. That server decides
// activation keys, promo codes, STO trials, access grants and expiry: it is a licence server, so
// this stand-in refuses every one of them, always, and never issues a device token. It keeps
// access requests, which are never approved, and serves the update package given at start:
//   --urls http://127.0.0.1:5080 [--package <installer file> --version <version>]
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Mvc;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var packagePath = app.Configuration["package"];
var packageVersion = app.Configuration["version"];
var accessRequestLifetime = TimeSpan.FromHours(24);
var accessRequests = new ConcurrentDictionary<Guid, AccessRequest>();

AccessRequest? FindAccessRequest(Guid id, string? secret) =>
    accessRequests.TryGetValue(id, out var request) && request.Secret == secret ? request : null;

app.MapPost("api/client/activate", () => Results.Unauthorized());
app.MapPost("api/client/promo/redeem", () => Results.Unauthorized());
app.MapPost("api/client/sto-entitlements/redeem", (StoRedeemRequest request) =>
    request.IdentifierType is "phone" or "plate" or "vin" && !string.IsNullOrWhiteSpace(request.Identifier)
        ? Results.Conflict(new { type = "trial_unavailable" })
        : Results.BadRequest());

app.MapPost("api/client/access-requests", (CreateAccessRequest body) =>
{
    var request = new AccessRequest(
        Guid.NewGuid(),
        Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),
        body.Platform ?? "windows",
        DateTime.UtcNow + accessRequestLifetime);
    accessRequests[request.Id] = request;
    return Results.Ok(new { requestId = request.Id, requestSecret = request.Secret, status = request.Status, expiresAtUtc = request.ExpiresAtUtc });
});
app.MapGet("api/client/access-requests/{id:guid}", (Guid id, [FromHeader(Name = "X-Access-Request-Secret")] string? secret) =>
    FindAccessRequest(id, secret) is { } request
        ? Results.Ok(new { requestId = id, status = request.Status, platform = request.Platform, expiresAtUtc = request.ExpiresAtUtc })
        : Results.Unauthorized());
app.MapPost("api/client/access-requests/{id:guid}/claim", (Guid id, [FromHeader(Name = "X-Access-Request-Secret")] string? secret) =>
    FindAccessRequest(id, secret) is { } request
        ? Results.StatusCode(request.Status == "expired" ? StatusCodes.Status403Forbidden : StatusCodes.Status202Accepted)
        : Results.Unauthorized());

app.MapGet("api/client/status", () => Results.Unauthorized());
app.MapGet("api/client/config", () => Results.Unauthorized());
app.MapPost("api/client/diagnostics/events", () => Results.Unauthorized());

app.MapGet("api/client/update/manifest", async (HttpRequest http) =>
{
    if (packagePath is null || packageVersion is null)
    {
        return Results.NotFound();
    }

    await using var package = File.OpenRead(packagePath);
    return Results.Ok(new
    {
        version = packageVersion,
        installerFileName = Path.GetFileName(packagePath),
        installerUrl = $"{http.Scheme}://{http.Host}/api/client/update/package",
        sha256 = Convert.ToHexString(await SHA256.HashDataAsync(package)),
        sizeBytes = package.Length
    });
});
app.MapGet("api/client/update/package", () =>
    packagePath is null ? Results.NotFound() : Results.File(Path.GetFullPath(packagePath), "application/octet-stream", Path.GetFileName(packagePath)));

app.Run();

internal sealed record StoRedeemRequest(string? IdentifierType, string? Identifier);

internal sealed record CreateAccessRequest(string? Platform);

internal sealed record AccessRequest(Guid Id, string Secret, string Platform, DateTime ExpiresAtUtc)
{
    public string Status => DateTime.UtcNow >= ExpiresAtUtc ? "expired" : "pending";
}

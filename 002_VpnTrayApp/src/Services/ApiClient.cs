/*
 * Wraps the server's client HTTP API: activation, promo and entitlement redemption, the
 * access-request flow, status and config fetches, update download and diagnostic upload. Each call
 * maps specific HTTP status codes to result objects such as Forbidden, Unauthorized or Pending,
 * and throws HttpRequestException for any status it does not expect. Requests tied to a device
 * send its token in the X-Device-Token header. Status and config can retry on a second client, but
 * only when the caller opts in and the primary call yields null. Disposing the instance disposes
 * both clients it holds.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Linq;
using VpnTrayApp.Models;

namespace VpnTrayApp.Services;

public sealed class ApiClient : IApiClient, IClientDiagnosticsSender, IDisposable
{
    /// <summary>
    /// Web defaults make JSON properties camelCase on the wire and case-insensitive when read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Null when built with the single-client constructor; in that case no fallback ever happens.
    /// </summary>
    private readonly HttpClient? _privateHttpClient;

    /// <summary>
    /// The second client targets the private address from the settings and serves only as the
    /// status/config fallback.
    /// </summary>
    public ApiClient(AppClientOptions options)
        : this(
            new HttpClient { BaseAddress = options.GetApiBaseUri() },
            new HttpClient { BaseAddress = options.GetPrivateApiBaseUri() })
    {
    }

    /// <summary>
    /// Builds an instance with no private client, so the fallback overloads behave like the plain
    /// ones.
    /// </summary>
    internal ApiClient(HttpClient httpClient)
        : this(httpClient, null)
    {
    }

    internal ApiClient(HttpClient httpClient, HttpClient? privateHttpClient)
    {
        _httpClient = httpClient;
        _privateHttpClient = privateHttpClient;
    }

    public async Task<ActivationResult> ActivateAsync(string activationKey, string deviceId, string deviceName, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            "api/client/activate",
            new { activationKey, deviceId, deviceName },
            JsonOptions,
            cancellationToken);

        if (response.IsSuccessStatusCode)
        {
            var payload = await response.Content.ReadFromJsonAsync<ActivateResponse>(JsonOptions, cancellationToken);
            // A success status whose body deserializes to null is reported as Unauthorized, not as
            // success.
            return payload is null ? ActivationResult.Unauthorized() : ActivationResult.Success(payload);
        }

        if (response.StatusCode == HttpStatusCode.Forbidden)
        {
            return ActivationResult.Forbidden();
        }

        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            return ActivationResult.Unauthorized();
        }

        // Any other status, such as 404 or 500, throws instead of producing a result.
        throw new HttpRequestException($"Activation request failed with status {(int)response.StatusCode}.");
    }

    /// <summary>
    /// Never uses the private client.
    /// </summary>
    public Task<StatusResponse?> GetStatusAsync(string deviceToken, CancellationToken cancellationToken)
        => GetStatusAsync(deviceToken, false, cancellationToken);

    public async Task<StatusResponse?> GetStatusAsync(string deviceToken, bool allowPrivateFallback, CancellationToken cancellationToken)
    {
        // Exceptions from the primary call are not caught, so only a null result leads to the
        // fallback: a 401 or a null body. For example, primary 401 gives null; with the flag set
        // and a private client present, a second request goes out. If that one throws, the caller
        // gets null.
        var response = await GetStatusFromAsync(_httpClient, deviceToken, cancellationToken);
        if (response is not null || !allowPrivateFallback || _privateHttpClient is null)
        {
            return response;
        }

        try
        {
            return await GetStatusFromAsync(_privateHttpClient, deviceToken, cancellationToken);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static async Task<StatusResponse?> GetStatusFromAsync(HttpClient client, string deviceToken, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/client/status");
        request.Headers.Add("X-Device-Token", deviceToken);

        using var response = await client.SendAsync(request, cancellationToken);
        // A rejected token yields null, which keeps it apart from other failure statuses; those
        // throw below.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<StatusResponse>(JsonOptions, cancellationToken);
    }

    public async Task<ActivationResult> RedeemPromoCodeAsync(string promoCode, string deviceId, string deviceName, string? contactName, CancellationToken cancellationToken)
    {
        // The app version comes from the assembly version and is null when the assembly has none.
        using var response = await _httpClient.PostAsJsonAsync(
            "api/client/promo/redeem",
            new
            {
                promoCode,
                deviceId,
                deviceName,
                platform = "windows",
                appVersion = typeof(ApiClient).Assembly.GetName().Version?.ToString(),
                contactName
            },
            JsonOptions,
            cancellationToken);

        if (response.IsSuccessStatusCode)
        {
            var payload = await response.Content.ReadFromJsonAsync<ActivateResponse>(JsonOptions, cancellationToken);
            return payload is null ? ActivationResult.Unauthorized() : ActivationResult.Success(payload);
        }

        // BadRequest is folded into Unauthorized, so a malformed code and a rejected code look the
        // same to callers.
        return response.StatusCode switch
        {
            HttpStatusCode.Forbidden => ActivationResult.Forbidden(),
            HttpStatusCode.Unauthorized => ActivationResult.Unauthorized(),
            HttpStatusCode.BadRequest => ActivationResult.Unauthorized(),
            _ => throw new HttpRequestException($"Promo code activation failed with status {(int)response.StatusCode}.")
        };
    }

    public async Task<StoEntitlementResult> RedeemStoEntitlementAsync(
        string identifierType,
        string identifier,
        string deviceId,
        string deviceName,
        string? contactName,
        string? currentDeviceToken,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/client/sto-entitlements/redeem");
        // The current token header is added only when the token is not blank, which lets the
        // server see which device is already registered.
        if (!string.IsNullOrWhiteSpace(currentDeviceToken))
        {
            request.Headers.Add("X-Device-Token", currentDeviceToken);
        }

        request.Content = JsonContent.Create(new
        {
            identifierType,
            identifier,
            deviceId,
            deviceName,
            platform = "windows",
            appVersion = typeof(ApiClient).Assembly.GetName().Version?.ToString(),
            contactName,
            osVersion = Environment.OSVersion.VersionString
        }, options: JsonOptions);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        if (response.IsSuccessStatusCode)
        {
            var payload = await response.Content.ReadFromJsonAsync<StoEntitlementResponse>(JsonOptions, cancellationToken);
            // A success whose body deserializes to null is reported as Unavailable.
            return payload is null
                ? StoEntitlementResult.Unavailable()
                : StoEntitlementResult.Success(payload);
        }

        if (response.StatusCode == HttpStatusCode.BadRequest)
        {
            return StoEntitlementResult.InvalidRequest();
        }

        // Rate limiting (429) and service unavailable (503) both map to Unavailable.
        if (response.StatusCode is HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable)
        {
            return StoEntitlementResult.Unavailable();
        }

        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            // The Conflict body is read for its problem "type". For example,
            // {"type":"trial_unavailable"} gives TrialUnavailable, while a missing type or
            // unparseable JSON gives the generic Conflict.
            var problemType = await ReadProblemTypeAsync(response, cancellationToken);
            return problemType switch
            {
                "verification_ambiguous" => StoEntitlementResult.Ambiguous(),
                "trial_unavailable" => StoEntitlementResult.TrialUnavailable(),
                _ => StoEntitlementResult.Conflict()
            };
        }

        throw new HttpRequestException($"STO entitlement request failed with status {(int)response.StatusCode}.");
    }

    public async Task<CreateAccessRequestResponse> CreateAccessRequestAsync(string deviceId, string deviceName, string? contactName, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            "api/client/access-requests",
            new
            {
                deviceId,
                deviceName,
                platform = "windows",
                appVersion = typeof(ApiClient).Assembly.GetName().Version?.ToString(),
                contactName
            },
            JsonOptions,
            cancellationToken);

        // Any non-success status throws, and an empty body throws too, so a returned value is
        // never null.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<CreateAccessRequestResponse>(JsonOptions, cancellationToken)
               ?? throw new HttpRequestException("Access request response was empty.");
    }

    public async Task<AccessRequestStatusResponse?> GetAccessRequestStatusAsync(Guid requestId, string requestSecret, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"api/client/access-requests/{requestId}");
        request.Headers.Add("X-Access-Request-Secret", requestSecret);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // 401 here means the request id and secret pair was not accepted, and is returned as null
        // rather than thrown.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<AccessRequestStatusResponse>(JsonOptions, cancellationToken);
    }

    public async Task<ActivationResult> ClaimAccessRequestAsync(Guid requestId, string requestSecret, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"api/client/access-requests/{requestId}/claim");
        request.Headers.Add("X-Access-Request-Secret", requestSecret);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // 202 is a success status too, but it means the request is still pending.
        if (response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.Accepted)
        {
            var payload = await response.Content.ReadFromJsonAsync<ActivateResponse>(JsonOptions, cancellationToken);
            // A success body that deserializes to null is treated as Unauthorized, the same as in
            // activation.
            return payload is null ? ActivationResult.Unauthorized() : ActivationResult.Success(payload);
        }

        return response.StatusCode switch
        {
            HttpStatusCode.Accepted => ActivationResult.Pending(),
            HttpStatusCode.Forbidden => ActivationResult.Forbidden(),
            HttpStatusCode.Conflict => ActivationResult.Conflict(),
            HttpStatusCode.Unauthorized => ActivationResult.Unauthorized(),
            _ => throw new HttpRequestException($"Access request claim failed with status {(int)response.StatusCode}.")
        };
    }

    public Task<string?> GetConfigAsync(string deviceToken, CancellationToken cancellationToken)
        => GetConfigAsync(deviceToken, false, cancellationToken);

    public async Task<string?> GetConfigAsync(string deviceToken, bool allowPrivateFallback, CancellationToken cancellationToken)
    {
        var config = await GetConfigFromAsync(_httpClient, deviceToken, cancellationToken);
        if (config is not null || !allowPrivateFallback || _privateHttpClient is null)
        {
            return config;
        }

        try
        {
            return await GetConfigFromAsync(_privateHttpClient, deviceToken, cancellationToken);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static async Task<string?> GetConfigFromAsync(HttpClient client, string deviceToken, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/client/config");
        request.Headers.Add("X-Device-Token", deviceToken);

        using var response = await client.SendAsync(request, cancellationToken);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        // The config is returned as raw response text without parsing, exactly as the server sent
        // it.
        return await response.Content.ReadAsStringAsync(cancellationToken);
    }

    public async Task<ClientUpdateManifest?> GetUpdateManifestAsync(CancellationToken cancellationToken)
    {
        using var response = await _httpClient.GetAsync("api/client/update/manifest", cancellationToken);
        // 404 means no manifest is available and yields null; every other failure throws.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<ClientUpdateManifest>(JsonOptions, cancellationToken);
    }

    public async Task<Stream> DownloadUpdatePackageAsync(CancellationToken cancellationToken)
    {
        // ResponseHeadersRead lets the package body stream instead of being buffered in memory.
        // A failed response is disposed here. Otherwise it is owned by the returned stream, and the
        // caller must dispose that stream to release the connection.
        var response = await _httpClient.GetAsync("api/client/update/package", HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        try
        {
            response.EnsureSuccessStatusCode();
        }
        catch
        {
            response.Dispose();
            throw;
        }

        // The wrapper ties the response's lifetime to the returned body stream.
        var innerStream = await response.Content.ReadAsStreamAsync(cancellationToken);
        return new ResponseStream(innerStream, response);
    }

    public async Task<bool> UploadDiagnosticEventsAsync(
        string deviceToken,
        string appVersion,
        IReadOnlyList<ClientDiagnosticEvent> events,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/client/diagnostics/events");
        request.Headers.Add("X-Device-Token", deviceToken);
        // Each event is projected into the wire shape, where OccurredAtUtc is sent as
        // recordedAtUtc and the other fields keep their names. The Select is enumerated when the
        // content is serialized.
        request.Content = JsonContent.Create(new
        {
            platform = "windows",
            appVersion,
            events = events.Select(item => new
            {
                recordedAtUtc = item.OccurredAtUtc,
                component = item.Component,
                severity = item.Severity,
                eventCode = item.EventCode,
                message = item.Message,
                details = item.Details
            })
        }, options: JsonOptions);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // false means the token was rejected; other failure statuses throw, and true means the
        // server accepted the batch.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            return false;
        }

        response.EnsureSuccessStatusCode();
        return true;
    }

    /// <summary>
    /// Nothing is sent without a device token.
    /// </summary>
    Task<bool> IClientDiagnosticsSender.SendAsync(
        string? deviceToken,
        string appVersion,
        IReadOnlyList<ClientDiagnosticEvent> events,
        CancellationToken cancellationToken)
    {
        // A whitespace-only token counts as missing and returns false without making a request.
        return string.IsNullOrWhiteSpace(deviceToken)
            ? Task.FromResult(false)
            : UploadDiagnosticEventsAsync(deviceToken, appVersion, events, cancellationToken);
    }

    public void Dispose()
    {
        // Also disposes clients passed to the internal constructors, so this instance owns
        // whatever it is given.
        _httpClient.Dispose();
        _privateHttpClient?.Dispose();
    }

    private static async Task<string?> ReadProblemTypeAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // Only JSON parse errors become null; any other exception propagates to the redemption
        // call.
        try
        {
            var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
            return document.RootElement.TryGetProperty("type", out var typeElement)
                ? typeElement.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Forwards every stream member to the inner body stream; only disposal differs, because it
    /// also releases the HTTP response.
    /// </summary>
    private sealed class ResponseStream : Stream
    {
        private readonly Stream _innerStream;
        private readonly HttpResponseMessage _response;

        public ResponseStream(Stream innerStream, HttpResponseMessage response)
        {
            _innerStream = innerStream;
            _response = response;
        }

        public override bool CanRead => _innerStream.CanRead;
        public override bool CanSeek => _innerStream.CanSeek;
        public override bool CanWrite => _innerStream.CanWrite;
        public override long Length => _innerStream.Length;
        public override long Position
        {
            get => _innerStream.Position;
            set => _innerStream.Position = value;
        }

        public override void Flush() => _innerStream.Flush();
        public override int Read(byte[] buffer, int offset, int count) => _innerStream.Read(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin) => _innerStream.Seek(offset, origin);
        public override void SetLength(long value) => _innerStream.SetLength(value);
        public override void Write(byte[] buffer, int offset, int count) => _innerStream.Write(buffer, offset, count);

        public override ValueTask DisposeAsync()
        {
            // The async path disposes the response first and then awaits the inner stream's
            // disposal.
            _response.Dispose();
            return _innerStream.DisposeAsync();
        }

        protected override void Dispose(bool disposing)
        {
            // The synchronous path releases the inner stream and then the response, but only when
            // called from Dispose and not from a finalizer.
            if (disposing)
            {
                _innerStream.Dispose();
                _response.Dispose();
            }

            base.Dispose(disposing);
        }

        public override int Read(Span<byte> buffer) => _innerStream.Read(buffer);
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) => _innerStream.ReadAsync(buffer, cancellationToken);
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => _innerStream.ReadAsync(buffer, offset, count, cancellationToken);
        public override Task FlushAsync(CancellationToken cancellationToken) => _innerStream.FlushAsync(cancellationToken);
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => _innerStream.WriteAsync(buffer, offset, count, cancellationToken);
        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default) => _innerStream.WriteAsync(buffer, cancellationToken);
    }
}

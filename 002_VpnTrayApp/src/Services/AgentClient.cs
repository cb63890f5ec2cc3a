/*
 * Talks to a local agent over a named pipe with one connection per request. Each call opens the
 * pipe named in the options, writes one line, reads one line back and deserializes it into a
 * status or diagnostic snapshot. The status query turns any failure into a not-running status that
 * carries the exception message. Connect, disconnect and diagnostics let errors propagate. Connect
 * first checks that the bundled sing-box executable exists, then sends its path along with the
 * config payload.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using VpnTrayApp.Models;

namespace VpnTrayApp.Services;

public sealed class AgentClient : IAgentClient
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching, so reply keys such as
    /// "isRunning" map onto the record properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly AppClientOptions _options;

    public AgentClient(AppClientOptions options)
    {
        _options = options;
    }

    public async Task<AgentRuntimeStatus> GetStatusAsync(CancellationToken cancellationToken)
    {
        // Every failure here, including a pipe connect timeout, bad JSON or cancellation, becomes
        // a not-running status instead of an exception, so status polling never throws.
        try
        {
            // The status request is the bare word "status", not a JSON object; the diagnostics
            // request below is sent the same way.
            var response = await SendAsync("status", cancellationToken);
            return JsonSerializer.Deserialize<AgentRuntimeStatus>(response, JsonOptions)
                   ?? new AgentRuntimeStatus(false, null, null, "Agent response was empty.", null, null, null);
        }
        catch (Exception exception)
        {
            return new AgentRuntimeStatus(false, null, null, exception.Message, null, null, null);
        }
    }

    public async Task<AgentRuntimeStatus> ConnectAsync(string configPayload, CancellationToken cancellationToken)
    {
        var singBoxPath = _options.ResolveBundledSingBoxPath();
        // This check runs before anything is sent, so a missing executable throws
        // FileNotFoundException and the agent is never contacted.
        if (!File.Exists(singBoxPath))
        {
            throw new FileNotFoundException("Bundled sing-box executable was not found.", singBoxPath);
        }

        var request = JsonSerializer.Serialize(new
        {
            action = "connect",
            config = configPayload,
            singBox = singBoxPath
        }, JsonOptions);

        var response = await SendAsync(request, cancellationToken);
        return JsonSerializer.Deserialize<AgentRuntimeStatus>(response, JsonOptions)
               ?? new AgentRuntimeStatus(false, null, null, "Agent response was empty.", null, null, null);
    }

    public async Task<AgentRuntimeStatus> DisconnectAsync(CancellationToken cancellationToken)
    {
        var response = await SendAsync(JsonSerializer.Serialize(new { action = "disconnect" }, JsonOptions), cancellationToken);
        return JsonSerializer.Deserialize<AgentRuntimeStatus>(response, JsonOptions)
               ?? new AgentRuntimeStatus(false, null, null, "Agent response was empty.", null, null, null);
    }

    public async Task<AgentFailureDiagnosticSnapshot?> GetFailureDiagnosticsAsync(CancellationToken cancellationToken)
    {
        var response = await SendAsync("diagnostics", cancellationToken);
        return JsonSerializer.Deserialize<AgentFailureDiagnosticSnapshot>(response, JsonOptions);
    }

    private async Task<string> SendAsync(string payload, CancellationToken cancellationToken)
    {
        // "." is the local machine. The pipe is disposed on return, so each request and reply uses
        // its own connection.
        await using var client = new NamedPipeClientStream(".", _options.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Waits at most 1500 ms for the server end; if no agent is listening, a TimeoutException
        // propagates to the caller.
        await client.ConnectAsync(1500, cancellationToken);

        // UTF-8 without a byte-order mark keeps the first line free of a leading BOM. AutoFlush
        // sends the line as soon as WriteLineAsync finishes. leaveOpen is set because the pipe has
        // its own using.
        using var writer = new StreamWriter(client, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
        using var reader = new StreamReader(client, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, leaveOpen: true);

        await writer.WriteLineAsync(payload);
        // Only one line is read, so the reply must be single-line JSON ending in a newline.
        var response = await reader.ReadLineAsync(cancellationToken);
        // Null means the pipe closed before any line arrived; this fallback JSON deserializes into
        // a not-running status with lastError "empty_response".
        return response ?? "{\"isRunning\":false,\"lastError\":\"empty_response\"}";
    }
}

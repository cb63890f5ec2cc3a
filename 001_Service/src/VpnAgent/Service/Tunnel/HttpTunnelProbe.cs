using System.Diagnostics;

namespace VpnAgent.Service.Tunnel;

public interface IHttpTunnelProbe
{
    Task<bool> ProbeAsync(Uri probeUrl, CancellationToken cancellationToken);
}

/// <summary>
/// True when the probe URL answers with a success status.
/// </summary>
public sealed class HttpTunnelProbe : IHttpTunnelProbe
{
    private readonly HttpClient _httpClient;

    public HttpTunnelProbe(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<bool> ProbeAsync(Uri probeUrl, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _httpClient.GetAsync(probeUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }
}

/// <summary>
/// Fetches the probe URL with the curl.exe that Windows ships, which takes the system's own
/// network path.
/// </summary>
public sealed class WindowsCurlTunnelProbe : IHttpTunnelProbe
{
    private static readonly string CurlPath = Path.Combine(Environment.SystemDirectory, "curl.exe");

    public static bool IsAvailable => OperatingSystem.IsWindows() && File.Exists(CurlPath);

    public async Task<bool> ProbeAsync(Uri probeUrl, CancellationToken cancellationToken)
    {
        using var process = Process.Start(new ProcessStartInfo(CurlPath)
        {
            ArgumentList = { "--silent", "--fail", "--output", "NUL", probeUrl.AbsoluteUri },
            UseShellExecute = false,
            CreateNoWindow = true
        })!;

        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            process.Kill();
            throw;
        }

        return process.ExitCode == 0;
    }
}

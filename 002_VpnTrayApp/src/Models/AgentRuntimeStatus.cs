/*
 * Agent running state; the tunnel, diagnostic and log fields default to null.
 */
namespace VpnTrayApp.Models;

public sealed record AgentRuntimeStatus(
    bool IsRunning,
    string? ConfigPath,
    int? ProcessId,
    string? LastError,
    string? TunnelState = null,
    string? DiagnosticCode = null,
    string? LogDirectory = null)
{
    /// <summary>
    /// The match ignores case, so a null TunnelState makes both checks false.
    /// </summary>
    public bool IsTunnelConnected =>
        string.Equals(TunnelState, "connected", StringComparison.OrdinalIgnoreCase);

    public bool IsTunnelFailed =>
        string.Equals(TunnelState, "failed", StringComparison.OrdinalIgnoreCase);
}

namespace VpnAgent.Service.Diagnostics;

public interface IFailureLogTailSource
{
    IReadOnlyList<string> ReadSince(DateTimeOffset attemptStartedAtUtc);
}

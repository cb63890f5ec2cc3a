using System.Globalization;

namespace VpnAgent.Service.Diagnostics;

/// <summary>
/// Writes "timestamp TAB message" lines to vpn-agent.log. A write that would take the file past
/// maxBytes first moves it to vpn-agent.1.log, shifting older files up; maxFiles files are kept in
/// all, counting the current one.
/// </summary>
public sealed class RotatingFileLog : IDiagnosticLog
{
    private readonly object _gate = new();
    private readonly long _maxBytes;
    private readonly int _maxFiles;

    public RotatingFileLog(string logsRoot, long maxBytes, int maxFiles)
    {
        DirectoryPath = logsRoot;
        _maxBytes = maxBytes;
        _maxFiles = maxFiles;
    }

    public string DirectoryPath { get; }

    private string CurrentPath => Path.Combine(DirectoryPath, "vpn-agent.log");

    public void Write(string message)
    {
        var line = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture) + "\t" + message + Environment.NewLine;
        lock (_gate)
        {
            Directory.CreateDirectory(DirectoryPath);
            var current = new FileInfo(CurrentPath);
            if (current.Exists && current.Length + line.Length > _maxBytes)
            {
                Rotate();
            }

            File.AppendAllText(CurrentPath, line);
        }
    }

    private void Rotate()
    {
        File.Delete(GetRotatedPath(_maxFiles - 1));
        for (var index = _maxFiles - 2; index >= 1; index--)
        {
            if (File.Exists(GetRotatedPath(index)))
            {
                File.Move(GetRotatedPath(index), GetRotatedPath(index + 1), overwrite: true);
            }
        }

        File.Move(CurrentPath, GetRotatedPath(1), overwrite: true);
    }

    private string GetRotatedPath(int index) => Path.Combine(DirectoryPath, $"vpn-agent.{index}.log");
}

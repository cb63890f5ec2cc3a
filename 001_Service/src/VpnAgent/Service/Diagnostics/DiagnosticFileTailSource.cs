/*
 * Collects log lines stamped at or after an attempt's start from the diagnostic log directory and
 * keeps only the last 100 in reading order. ReadSince reads each matching file in descending
 * rotation index, filters each line by the timestamp before its first tab, and trims a queue as it
 * goes, so memory stays bounded however large the files are.
 */
using System.Globalization;

namespace VpnAgent.Service.Diagnostics;

public sealed class DiagnosticFileTailSource : IFailureLogTailSource
{
    private readonly IDiagnosticLog diagnosticLog;
    private const int MaximumCandidateLines = 100;

    public DiagnosticFileTailSource(IDiagnosticLog diagnosticLog)
    {
        this.diagnosticLog = diagnosticLog;
    }

    public IReadOnlyList<string> ReadSince(DateTimeOffset attemptStartedAtUtc)
    {
        if (string.IsNullOrWhiteSpace(diagnosticLog.DirectoryPath) || !Directory.Exists(diagnosticLog.DirectoryPath))
        {
            return [];
        }

        var lines = new Queue<string>();
        // "vpn-agent.3.log" gives index 3 and "vpn-agent.log" gives -1, so numbered files are read
        // from highest to lowest and the unnumbered one last.
        foreach (var path in Directory.GetFiles(diagnosticLog.DirectoryPath, "vpn-agent*.log").OrderByDescending(GetRotationIndex))
        {
            foreach (var line in File.ReadLines(path))
            {
                if (!IsFromAttempt(line, attemptStartedAtUtc))
                {
                    continue;
                }

                lines.Enqueue(line);
                while (lines.Count > MaximumCandidateLines)
                {
                    lines.Dequeue();
                }
            }
        }

        return lines.ToArray();
    }

    private static int GetRotationIndex(string path)
    {
        var filename = Path.GetFileNameWithoutExtension(path);
        var separator = filename.LastIndexOf('.');
        return separator >= 0 && int.TryParse(filename[(separator + 1)..], out var index) ? index : -1;
    }

    private static bool IsFromAttempt(string line, DateTimeOffset attemptStartedAtUtc)
    {
        var separator = line.IndexOf('\t');
        // No tab, a tab at position 0, or a prefix that doesn't parse as a date rejects the line.
        return separator > 0 &&
            DateTimeOffset.TryParse(line[..separator], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var timestamp) &&
            timestamp >= attemptStartedAtUtc;
    }
}

/*
 * Checks agent-side rules without starting any process. It covers how ConfigStore rewrites a saved
 * tunnel config, how ConfigDiagnosticsAnalyzer fingerprints and redacts one, and how
 * FailureLogSanitizer masks a log line. It also covers how RotatingFileLog rotates and is read
 * back through DiagnosticFileTailSource, and how HttpTunnelVerifier turns to a second probe after
 * a timeout. Each test builds its own objects over a fresh temp folder from TestPaths, so no state
 * is shared between tests.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using VpnAgent.Service;
using VpnAgent.Service.Diagnostics;
using VpnAgent.Service.Tunnel;

namespace VpnClient.Tests;

public sealed class AgentRulesTests
{
    /// <summary>
    /// Probe double that gives the same answer on every call and counts its calls, so a test can
    /// tell whether the verifier reached it and how often.
    /// </summary>
    private sealed class Probe(bool answers) : IHttpTunnelProbe
    {
        public int Calls { get; private set; }

        public Task<bool> ProbeAsync(Uri probeUrl, CancellationToken cancellationToken)
        {
            Calls++;
            return Task.FromResult(answers);
        }
    }

    [Fact]
    public async Task ConfigStore_MovesLocalRuleSets_UsesPlainRemoteDns_AndKeepsWhatIsNotJson()
    {
        var root = TestPaths.NewTempFolder();
        // The second argument is the folder that the asserted rule-set path is rooted in, so
        // bundled rule sets resolve under root/runtime/sing-box/rules.
        var store = new ConfigStore(Path.Combine(root, "state"), root);

        // SaveConfigAsync returns the path of the file it wrote; reading that file back checks the
        // rewritten JSON rather than the input.
        var saved = JsonNode.Parse(File.ReadAllText(await store.SaveConfigAsync("""
            {"route":{"rule_set":[{"type":"local","tag":"ads","path":"/old/ads.srs"},{"type":"remote","path":"/keep.srs"}]},
             "dns":{"servers":[{"tag":"remote-dns","type":"https","server":"1.1.1.1","detour":"wg-ep","path":"/dns-query"}]}}
            """, default)))!;
        // Input that does not parse as JSON is written out unchanged, as the assertion on invalid
        // shows.
        var invalid = File.ReadAllText(await store.SaveConfigAsync("not json", default));

        // The input had no auto_detect_interface, so this true value is added by the store.
        Assert.True(saved["route"]!["auto_detect_interface"]!.GetValue<bool>());
        // Only the local rule set moves, to a file named after its tag (tag ads becomes ads.srs)
        // under the bundled rules folder; the remote entry keeps its path.
        Assert.Equal(Path.Combine(root, "runtime", "sing-box", "rules", "ads.srs"), saved["route"]!["rule_set"]![0]!["path"]!.GetValue<string>());
        Assert.Equal("/keep.srs", saved["route"]!["rule_set"]![1]!["path"]!.GetValue<string>());
        var dns = saved["dns"]!["servers"]![0]!;
        // The HTTPS resolver is turned into plain UDP on port 53, its path property reads back as
        // null, and a cache_capacity of 4096 appears though the input had none.
        Assert.Equal(("udp", 53, null), (dns["type"]!.GetValue<string>(), dns["server_port"]!.GetValue<int>(), dns["path"]));
        Assert.Equal(4096, saved["dns"]!["cache_capacity"]!.GetValue<int>());
        Assert.Equal("not json", invalid);
    }

    [Fact]
    public async Task ConfigStore_KeepsRussianAddressesOutOfTheTun_OnlyWhenTheBundledRuleSetExists()
    {
        var root = TestPaths.NewTempFolder();
        var store = new ConfigStore(Path.Combine(root, "state"), root);
        const string config = """
            {"inbounds":[{"type":"tun","tag":"tun-in","auto_route":true}],
             "route":{"auto_detect_interface":true,"rule_set":[{"tag":"geoip-ru","type":"local","path":"geoip-ru.srs"}],
                      "rules":[{"rule_set":["geoip-ru"],"action":"route","outbound":"direct"}]}}
            """;

        // The first save runs before the rule file exists, so the tun inbound must get no
        // exclusion.
        var withoutRuleSet = JsonNode.Parse(File.ReadAllText(await store.SaveConfigAsync(config, default)))!;
        Directory.CreateDirectory(Path.Combine(root, "runtime", "sing-box", "rules"));
        // An empty file is enough: only the presence of geoip-ru.srs in the bundled rules folder
        // changes the result.
        File.WriteAllText(Path.Combine(root, "runtime", "sing-box", "rules", "geoip-ru.srs"), string.Empty);
        var withRuleSet = JsonNode.Parse(File.ReadAllText(await store.SaveConfigAsync(config, default)))!;

        Assert.Null(withoutRuleSet["inbounds"]![0]!["route_exclude_address_set"]);
        // With the file present, the tun inbound gains route_exclude_address_set naming the
        // geoip-ru tag.
        Assert.Equal("geoip-ru", withRuleSet["inbounds"]![0]!["route_exclude_address_set"]![0]!.GetValue<string>());
    }

    [Fact]
    public void ConfigAnalyzer_FingerprintIgnoresOrderAndSecrets_AndReadsTheEndpoint()
    {
        var analyzer = new ConfigDiagnosticsAnalyzer();

        // Both inputs hold the same settings with keys in a different order and different
        // private_key values; equal fingerprints show the hash is taken over canonical, redacted
        // JSON.
        var first = analyzer.Analyze("""{"outbounds":[{"type":"WireGuard","private_key":"k1","peers":[{"address":"203.0.113.5"}]}],"route":{"default_interface":"eth0","auto_detect_interface":false}}""");
        var second = analyzer.Analyze("""{"route":{"auto_detect_interface":false,"default_interface":"eth0"},"outbounds":[{"peers":[{"address":"203.0.113.5"}],"private_key":"k2","type":"WireGuard"}]}""");
        // A truncated document gives a failed result with reason invalid_json and an empty
        // fingerprint instead of throwing.
        var invalid = analyzer.Analyze("{");

        Assert.Equal(first.FingerprintSha256, second.FingerprintSha256);
        Assert.DoesNotContain("k1", first.CanonicalRedactedJson);
        // The endpoint comes from the first peer of the outbound whose type is spelled WireGuard
        // here, and the interface settings are read from route.
        Assert.Equal(("eth0", false, "203.0.113.5"), (first.DefaultInterface, first.AutoDetectInterface, first.EndpointAddressForLocalRouteLookup));
        Assert.Equal((false, "invalid_json", string.Empty), (invalid.Success, invalid.FailureReason, invalid.FingerprintSha256));
    }

    [Fact]
    public void LogSanitizer_HidesHostsAddressesMacsAndSecrets_AndCapsTheLine()
    {
        var sanitizer = new FailureLogSanitizer();

        // The leading timestamp and tab must survive, while the URL, IPv4 address, MAC, IPv6
        // address, password value and a 44-character key-like run each get their own placeholder.
        var line = sanitizer.Sanitize($"2026-12-15T01:35:17.891+00:00\tdial https://vpn.example.com:443/x from 10.1.2.3 via 00:1A:2B:3C:4D:5E to fe80::1 password=hunter2 key {new string('A', 44)}");

        Assert.Equal("2026-12-15T01:35:17.891+00:00\tdial <host> from <ip> via <mac> to <ip> password=[redacted] key <redacted>", line);
        // 200 repeats of a four-character chunk give 800 characters, which come back capped at
        // 500.
        Assert.Equal(500, sanitizer.Sanitize(string.Concat(Enumerable.Repeat("no. ", 200))).Length);
        // Whitespace-only input comes back as an empty string.
        Assert.Equal(string.Empty, sanitizer.Sanitize(" "));
    }

    [Fact]
    public void Log_RotatesBySize_KeepsItsFileCount_AndTheTailReadsInOrderSinceTheAttempt()
    {
        var folder = TestPaths.NewTempFolder();
        // With a 200-byte cap and three files, twenty short lines force several rotations.
        var log = new RotatingFileLog(folder, maxBytes: 200, maxFiles: 3);

        for (var index = 0; index < 20; index++)
        {
            log.Write($"line {index}");
        }

        // Rotation keeps the live file plus backups .1 and .2, so the oldest lines have been
        // dropped by now.
        Assert.Equal(["vpn-agent.1.log", "vpn-agent.2.log", "vpn-agent.log"], Directory.GetFiles(folder).Select(Path.GetFileName).Order());
        Assert.All(Directory.GetFiles(folder), file => Assert.True(new FileInfo(file).Length <= 200));
        var tail = new DiagnosticFileTailSource(log).ReadSince(DateTimeOffset.MinValue);
        // Each tail line is timestamp, tab, message; the number after "line " is parsed back out
        // of the message.
        var numbers = tail.Select(line => int.Parse(line.Split('\t')[1]["line ".Length..], CultureInfo.InvariantCulture)).ToArray();
        // The surviving lines must be the last ones in write order; for example, if 9 lines remain
        // they are 11 through 19.
        Assert.Equal(Enumerable.Range(20 - numbers.Length, numbers.Length), numbers);
        Assert.True(DateTimeOffset.TryParseExact(tail[0].Split('\t')[0], "O", CultureInfo.InvariantCulture, DateTimeStyles.None, out _));
        // A cutoff one minute in the future excludes every line, so ReadSince filters by each
        // line's timestamp.
        Assert.Empty(new DiagnosticFileTailSource(log).ReadSince(DateTimeOffset.UtcNow.AddMinutes(1)));
    }

    [Fact]
    public async Task Verifier_TriesCurlAfterTheTimeout_AndTellsAnExitedProcessApart()
    {
        var url = new Uri("http://probe.test/");
        var unanswered = new Probe(false);
        var curl = new Probe(true);

        // The primary probe never answers, so after the timeout of 1 the curl probe is tried, and
        // its success gives null, meaning no failure code.
        Assert.Null(await new HttpTunnelVerifier(unanswered, 1, curl).VerifyAsync(url, () => false, default));
        Assert.True(unanswered.Calls > 0);
        // Without a fallback probe, the same unanswered probe ends as probe_timeout.
        Assert.Equal("probe_timeout", await new HttpTunnelVerifier(unanswered, 1).VerifyAsync(url, () => false, default));
        // When the exit callback reports true, the result is process_exited; curl.Calls staying at
        // 1 afterwards shows the fallback was not tried in that case.
        Assert.Equal("process_exited", await new HttpTunnelVerifier(unanswered, 1, curl).VerifyAsync(url, () => true, default));
        Assert.Equal(1, curl.Calls);
    }
}

/*
 * Saves a client JSON profile to client-config.json under the root path, first rewriting a few
 * known parts of it. SaveConfigAsync passes the text through NormalizePayload, which parses it and
 * runs route and DNS rewrites that each report whether they changed anything. The profile is
 * re-serialized with indentation only if some rewrite reports a change; otherwise the original
 * text is written. Local rule-set paths are resolved against a rules folder under the install
 * root. Each rewrite leaves the profile alone when an expected shape is missing.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace VpnAgent.Service;

public sealed class ConfigStore
{
    private const string RussianIpRuleSet = "geoip-ru";

    public ConfigStore(string rootPath, string installRootPath)
    {
        RootPath = rootPath;
        InstallRootPath = installRootPath;
    }

    public string RootPath { get; }
    public string InstallRootPath { get; }
    public string ConfigPath => Path.Combine(RootPath, "client-config.json");
    private string RulesRootPath => Path.Combine(InstallRootPath, "runtime", "sing-box", "rules");

    public async Task<string> SaveConfigAsync(string payload, CancellationToken cancellationToken)
    {
        // Creating the folder first keeps the write from failing on a first save; it does nothing
        // if the folder already exists.
        Directory.CreateDirectory(RootPath);
        var normalized = NormalizePayload(payload);
        await File.WriteAllTextAsync(ConfigPath, normalized, cancellationToken);
        return ConfigPath;
    }

    private string NormalizePayload(string payload)
    {
        JsonNode? root;
        try
        {
            root = JsonNode.Parse(payload);
        }
        catch
        {
            // A payload that cannot be parsed is stored verbatim, so normalization never blocks
            // saving.
            return payload;
        }

        if (root is not JsonObject profile)
        {
            return payload;
        }

        var changed = false;
        if (profile["route"] is JsonObject route)
        {
            changed |= NormalizeRoute(route);
            // Order matters: NormalizeRoute runs first, so a local geoip-ru rule set pointing
            // elsewhere already carries the bundled path when the exclusion check compares paths.
            changed |= AddRussianIpTunExclusion(profile, route);
        }

        if (profile["dns"] is JsonObject dns)
        {
            changed |= NormalizeKnownRemoteDns(dns);
        }

        // Returning the untouched string when nothing changed keeps the caller's formatting
        // exactly.
        return changed
            ? profile.ToJsonString(new JsonSerializerOptions { WriteIndented = true })
            : payload;
    }

    private bool NormalizeRoute(JsonObject route)
    {
        var changed = false;

        // The flag is added only when neither interface option is present, so an explicit
        // default_interface is never overridden.
        if (!route.ContainsKey("auto_detect_interface") && !route.ContainsKey("default_interface"))
        {
            route["auto_detect_interface"] = true;
            changed = true;
        }

        if (route["rule_set"] is not JsonArray ruleSets)
        {
            return changed;
        }

        foreach (var ruleSetNode in ruleSets)
        {
            if (ruleSetNode is not JsonObject ruleSet)
            {
                continue;
            }

            if (!string.Equals(ruleSet["type"]?.GetValue<string>(), "local", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var path = ruleSet["path"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }

            // Only the file name survives, e.g. a path ending in old\geoip-ru.srs becomes
            // RulesRootPath\geoip-ru.srs; a path already equal to that is skipped so changed stays
            // false.
            var fileName = Path.GetFileName(path);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                continue;
            }

            var normalizedPath = Path.Combine(RulesRootPath, fileName);
            if (string.Equals(path, normalizedPath, StringComparison.Ordinal))
            {
                continue;
            }

            ruleSet["path"] = normalizedPath;
            changed = true;
        }

        return changed;
    }

    private bool AddRussianIpTunExclusion(JsonObject profile, JsonObject route)
    {
        var bundledRulePath = Path.Combine(RulesRootPath, $"{RussianIpRuleSet}.srs");
        // The exclusion is added only if the profile has inbounds, rule sets and rules, a local
        // geoip-ru rule set at the bundled path, a plain direct rule for it, and the .srs file
        // actually exists on disk.
        if (profile["inbounds"] is not JsonArray inbounds ||
            route["rule_set"] is not JsonArray ruleSets ||
            route["rules"] is not JsonArray routeRules ||
            !ruleSets.OfType<JsonObject>().Any(ruleSet =>
                HasStringValue(ruleSet, "tag", RussianIpRuleSet) &&
                HasStringValue(ruleSet, "type", "local") &&
                HasStringValue(ruleSet, "path", bundledRulePath)) ||
            !routeRules.OfType<JsonObject>().Any(IsRussianIpDirectRule) ||
            !File.Exists(bundledRulePath))
        {
            return false;
        }

        var tun = inbounds.OfType<JsonObject>().FirstOrDefault(inbound =>
            HasStringValue(inbound, "type", "tun") && HasStringValue(inbound, "tag", "tun-in"));
        // auto_route must be a real boolean true, and a tun that already has any of the three
        // route address keys keeps its own settings.
        if (tun is null ||
            tun["auto_route"] is not JsonValue { } autoRoute ||
            !autoRoute.TryGetValue<bool>(out var autoRouteValue) ||
            !autoRouteValue ||
            tun.ContainsKey("route_address") ||
            tun.ContainsKey("route_address_set") ||
            tun.ContainsKey("route_exclude_address_set"))
        {
            return false;
        }

        tun["route_exclude_address_set"] = new JsonArray(JsonValue.Create(RussianIpRuleSet));
        return true;
    }

    private static bool IsRussianIpDirectRule(JsonObject rule)
    {
        // Requiring exactly three properties means only action, outbound and rule_set are present,
        // so a rule with extra match conditions does not count.
        if (rule.Count != 3 ||
            !HasStringValue(rule, "action", "route") ||
            !HasStringValue(rule, "outbound", "direct"))
        {
            return false;
        }

        return rule["rule_set"] is JsonArray refs &&
               refs.OfType<JsonValue>().Any(tag => tag.TryGetValue<string>(out var value) && value == RussianIpRuleSet);
    }

    private static bool NormalizeKnownRemoteDns(JsonObject dns)
    {
        if (dns["servers"] is not JsonArray servers)
        {
            return false;
        }

        foreach (var serverNode in servers)
        {
            if (serverNode is not JsonObject server)
            {
                continue;
            }

            if (!HasStringValue(server, "tag", "remote-dns") ||
                !HasStringValue(server, "type", "https") ||
                !HasStringValue(server, "server", "1.1.1.1") ||
                !HasStringValue(server, "detour", "wg-ep"))
            {
                continue;
            }

            // Only the first matching server is converted before returning; path, headers and tls
            // are dropped because they have no use once the type is udp.
            server["type"] = "udp";
            server["server_port"] = 53;
            server.Remove("path");
            server.Remove("headers");
            server.Remove("tls");
            dns["cache_capacity"] = 4096;
            return true;
        }

        return false;
    }

    private static bool HasStringValue(JsonObject value, string propertyName, string expected)
    {
        // A missing or non-string property yields false instead of throwing, and the comparison
        // ignores case.
        return value[propertyName] is JsonValue jsonValue &&
               jsonValue.TryGetValue<string>(out var stringValue) &&
               string.Equals(stringValue, expected, StringComparison.OrdinalIgnoreCase);
    }
}

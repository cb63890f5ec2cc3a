// A stand-in for sing-box, the VPN core that the agent starts; the real one cannot be had here.
// It reads "run -c <file>": a file that is not a JSON object ends it with an error line and exit
// code 1; otherwise it writes a few log lines and runs, carrying no traffic, until it is ended.
using System.Text.Json.Nodes;

var configIndex = Array.IndexOf(args, "-c") + 1;
if (args.FirstOrDefault() != "run" || configIndex == 0 || configIndex >= args.Length)
{
    Console.Error.WriteLine("FATAL usage: sing-box run -c <config> [-D <directory>]");
    return 2;
}

JsonObject config;
try
{
    config = JsonNode.Parse(File.ReadAllText(args[configIndex])) as JsonObject
        ?? throw new FormatException("the configuration is not a JSON object");
}
catch (Exception exception)
{
    Console.Error.WriteLine($"FATAL decode config at {args[configIndex]}: {exception.Message}");
    return 1;
}

Console.WriteLine($"INFO sing-box stand-in started with {(config["inbounds"] as JsonArray)?.Count ?? 0} inbounds and {(config["outbounds"] as JsonArray)?.Count ?? 0} outbounds");
Console.WriteLine("INFO network: stand-in carries no traffic");
Thread.Sleep(Timeout.Infinite);
return 0;

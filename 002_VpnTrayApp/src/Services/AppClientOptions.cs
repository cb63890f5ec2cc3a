using System.Text.Json;

namespace VpnTrayApp.Services;

/// <summary>
/// The client's settings, read from appsettings.json beside the program. The private fallback
/// address is used for status and config while the tunnel is up.
/// </summary>
public sealed record AppClientOptions(
    string ApiBaseUrl,
    string PipeName = "VpnAgent",
    string BundledSingBoxPath = "runtime/sing-box/sing-box.exe",
    string PrivateApiBaseUrl = "http://10.66.66.1:51822/")
{
    public static AppClientOptions Load(string path)
    {
        return JsonSerializer.Deserialize<AppClientOptions>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))
               ?? throw new InvalidDataException($"Settings file {path} is empty.");
    }

    public Uri GetApiBaseUri() => new(ApiBaseUrl, UriKind.Absolute);

    public Uri GetPrivateApiBaseUri() => new(PrivateApiBaseUrl, UriKind.Absolute);

    /// <summary>
    /// A relative path is taken from the program's folder.
    /// </summary>
    public string ResolveBundledSingBoxPath() => System.IO.Path.Combine(AppContext.BaseDirectory, BundledSingBoxPath);
}

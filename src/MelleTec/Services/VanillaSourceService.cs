/*
 * Builds ordered lists of candidate addresses for Minecraft version metadata and game files from
 * Mojang's servers or the BMCLAPI mirror, with the chosen source first. It fetches text by trying
 * each address in turn until one succeeds. GetManifestUrls or GetVersionJsonUrls produce lists for
 * GetStringWithFallbackAsync, and FindVersionUrl then reads a version's metadata address out of
 * the fetched manifest. DownloadableVersion holds one listed version plus display text derived
 * from it.
 */
using System.Net.Http;
using System.Text.Json;

namespace MelleTec.Services;

public static class VanillaSourceService
{
    public const string MojangMetaBase = "https://piston-meta.mojang.com";
    public const string BmclapiMetaBase = "https://bmclapi2.bangbang93.com";
    public const string ManifestPath = "/mc/game/version_manifest_v2.json";
    public const string SourceMojang = "mojang";
    public const string SourceBmclapi = "bmclapi";

    public static List<string> GetManifestUrls(string source)
    {
        // Any source other than "bmclapi", including unknown or null, puts Mojang first, and both
        // lists always hold two entries.
        return source == SourceBmclapi
            ? new List<string> { BmclapiMetaBase + ManifestPath, MojangMetaBase + ManifestPath }
            : new List<string> { MojangMetaBase + ManifestPath, BmclapiMetaBase + ManifestPath };
    }

    public static List<string> GetVersionJsonUrls(string source, string officialUrl)
    {
        // Only the meta host is rewritten, so a URL on any other host comes out unchanged and the
        // equality check below leaves a single entry.
        var primaryUrl = source == SourceBmclapi ? officialUrl.Replace(MojangMetaBase, BmclapiMetaBase) : officialUrl;
        var otherUrl = source == SourceBmclapi ? officialUrl : officialUrl.Replace(MojangMetaBase, BmclapiMetaBase);
        var urls = new List<string> { primaryUrl };
        if (otherUrl != primaryUrl) urls.Add(otherUrl);
        return urls;
    }

    /// <summary>
    /// Addresses for one game file (client jar, library, asset), the chosen source first: BMCLAPI
    /// serves Mojang's meta and data under its root, libraries under /maven and assets under /assets.
    /// </summary>
    public static List<string> GetDownloadUrls(string source, string officialUrl)
    {
        var mirrored = officialUrl
            .Replace(MojangMetaBase, BmclapiMetaBase)
            .Replace("https://piston-data.mojang.com", BmclapiMetaBase)
            .Replace("https://libraries.minecraft.net", BmclapiMetaBase + "/maven")
            .Replace("https://resources.download.minecraft.net", BmclapiMetaBase + "/assets");
        var urls = source == SourceBmclapi ? new List<string> { mirrored, officialUrl } : new List<string> { officialUrl, mirrored };
        // Distinct drops the duplicate when no host matched and keeps first occurrences, so the
        // chosen source stays first.
        return urls.Distinct().ToList();
    }

    public static async Task<string> GetStringWithFallbackAsync(IEnumerable<string> urls)
    {
        Exception? last = null;
        foreach (var url in urls)
        {
            try
            {
                // Each attempt gets a new client with a ten-second timeout, so one unresponsive
                // source delays the next by about ten seconds.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                return await client.GetStringAsync(url);
            }
            catch (Exception ex)
            {
                // Every exception type is caught, and only the latest failure is kept for the
                // final message.
                last = ex;
                LogService.Instance.Log("下载源不可用，正在切换：" + url + "（" + ex.Message + "）");
            }
        }

        // This is reached when every address failed. If the list was empty, last is null and only
        // the fixed text appears.
        throw new InvalidOperationException("所有下载源均不可用，请检查网络或稍后重试。" + last?.Message);
    }

    public static string? FindVersionUrl(string manifestJson, string versionId)
    {
        // Malformed JSON or a missing versions, id or url property throws. The first entry whose
        // id matches exactly, case-sensitively, wins, and null means no match.
        using var document = JsonDocument.Parse(manifestJson);
        foreach (var element in document.RootElement.GetProperty("versions").EnumerateArray())
        {
            if (element.GetProperty("id").GetString() == versionId)
                return element.GetProperty("url").GetString();
        }

        return null;
    }
}

public class DownloadableVersion
{
    public string Id { get; init; } = "";
    public string Build { get; init; } = "";
    public string Title { get; init; } = "";
    public string DownloadUrl { get; init; } = "";
    public string Note { get; init; } = "";
    public string VersionType { get; init; } = "";

    [System.Text.Json.Serialization.JsonIgnore]
    public string Category => VersionType switch
    {
        "snapshot" => "快照",
        "old_beta" or "old_alpha" => "旧版",
        _ => "正式版"
    };

    public bool CanDownload => !string.IsNullOrWhiteSpace(DownloadUrl);

    [System.Text.Json.Serialization.JsonIgnore]
    public bool Installed { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public Microsoft.UI.Xaml.Visibility InstalledVisibility => Installed ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

    [System.Text.Json.Serialization.JsonIgnore]
    public string BuildText => string.IsNullOrEmpty(Build) ? "" : "v" + Build;

    /// <summary>
    /// Title wins when set; otherwise Build follows Id after two spaces, e.g. "1.20.1  3". Display
    /// adds the installed marker in the same way.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string MainText => string.IsNullOrEmpty(Title) ? Id + (string.IsNullOrEmpty(Build) ? "" : "  " + Build) : Title;

    [System.Text.Json.Serialization.JsonIgnore]
    public string Display => string.IsNullOrEmpty(Title)
        ? Id + (string.IsNullOrEmpty(Build) ? "" : "  " + Build) + (Installed ? "（已安装）" : "")
        : Title + (Installed ? "（已安装）" : "");
}

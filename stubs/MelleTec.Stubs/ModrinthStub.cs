// Stand-in for Modrinth: its API (api.modrinth.com: /v2/search and /v2/project/<id>/version) and its CDN
// (cdn.modrinth.com, serving the version files). Built at start from Data/modrinth/catalogue.json; each
// file's bytes are made from its path and its SHA-1 is computed from them.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace MelleTec.Stubs;

public static class ModrinthStub
{
    public const string ApiHost = "api.modrinth.com";
    public const string CdnHost = "cdn.modrinth.com";

    private sealed record FileEntry(string Filename, bool Primary);
    private sealed record DependencyEntry(string ProjectId, string DependencyType);
    private sealed record VersionEntry(string Id, string VersionNumber, string Date, string[] GameVersions,
        string[] Loaders, FileEntry[] Files, DependencyEntry[] Dependencies);
    private sealed record ProjectEntry(string Id, string Slug, string ProjectType, string Author, long Downloads,
        string Title, string Description, string[] Categories, VersionEntry[] Versions)
    {
        // As in Modrinth's search index: a hit's categories include its loaders, its versions every game version.
        public string[] HitCategories => Categories.Concat(Versions.SelectMany(v => v.Loaders)).Distinct().ToArray();
        public string[] HitVersions => Versions.OrderBy(v => v.Date).SelectMany(v => v.GameVersions).Distinct().ToArray();
    }
    private sealed record Catalogue(ProjectEntry[] Projects);

    private static readonly JsonSerializerOptions Read = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public static void Register(StubWeb web)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Data", "modrinth", "catalogue.json");
        var projects = JsonSerializer.Deserialize<Catalogue>(File.ReadAllText(path), Read)!.Projects;
        var files = new Dictionary<string, byte[]>();
        foreach (var p in projects)
            foreach (var v in p.Versions)
                foreach (var f in v.Files)
                    files[FilePath(p, v, f)] = Encoding.UTF8.GetBytes($"stand-in file {FilePath(p, v, f)}\n");

        web.Map(ApiHost, ctx => Api(ctx, projects, files));
        web.Map(CdnHost, async ctx =>
        {
            if (!files.TryGetValue(ctx.Request.Path.Value ?? "", out var bytes))
            {
                ctx.Response.StatusCode = 404;
                return;
            }
            ctx.Response.ContentType = "application/java-archive";
            await ctx.Response.Body.WriteAsync(bytes);
        });
    }

    private static string FilePath(ProjectEntry p, VersionEntry v, FileEntry f) => $"/data/{p.Id}/versions/{v.Id}/{f.Filename}";

    private static Task Api(HttpContext ctx, ProjectEntry[] projects, Dictionary<string, byte[]> files)
    {
        var segments = (ctx.Request.Path.Value ?? "").Trim('/').Split('/');
        var query = ctx.Request.Query;
        try
        {
            if (segments is ["v2", "search"])
                return Json(ctx, 200, Search(projects, query));
            if (segments is ["v2", "project", var id, "version"])
            {
                var project = projects.FirstOrDefault(p => p.Id == id || p.Slug.Equals(id, StringComparison.OrdinalIgnoreCase));
                return project == null
                    ? Json(ctx, 404, new { error = "not_found", description = "the requested project was not found" })
                    : Json(ctx, 200, Versions(project, query, files));
            }
            return Json(ctx, 404, new { error = "not_found", description = "the requested route does not exist" });
        }
        catch (Exception ex) when (ex is JsonException or FormatException or ArgumentException)
        {
            return Json(ctx, 400, new { error = "invalid_input", description = ex.Message });
        }
    }

    private static object Search(ProjectEntry[] projects, IQueryCollection q)
    {
        var words = q["query"].ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var facets = q.ContainsKey("facets") ? JsonSerializer.Deserialize<string[][]>(q["facets"].ToString())! : [];
        var offset = q.ContainsKey("offset") ? int.Parse(q["offset"]!) : 0;
        var limit = Math.Min(q.ContainsKey("limit") ? int.Parse(q["limit"]!) : 10, 100);
        if (offset < 0 || limit < 0) throw new ArgumentException("offset and limit must not be negative");
        // Only relevance and downloads are accepted here, and both sort alike: first by title
        // matches, then by downloads. The real API also takes newest, updated and follows, which
        // this stub answers with 400.
        if (q["index"] is { Count: > 0 } index && index != "relevance" && index != "downloads")
            throw new ArgumentException($"unknown index {index}");

        bool Has(string text, string word) => text.Contains(word, StringComparison.OrdinalIgnoreCase);
        // Facets are an AND of OR-lists of "key:value".
        bool FacetMatches(ProjectEntry p, string facet)
        {
            var colon = facet.IndexOf(':');
            if (colon < 0) throw new ArgumentException($"invalid facet {facet}");
            var value = facet[(colon + 1)..];
            // Only three facet types are understood here. The real API also accepts others, such
            // as project_id or license, which give 400 in this stub.
            return facet[..colon] switch
            {
                "project_type" => p.ProjectType == value,
                "versions" => p.HitVersions.Contains(value),
                "categories" => p.HitCategories.Contains(value),
                var key => throw new ArgumentException($"unknown facet type {key}")
            };
        }
        var matches = projects
            .Where(p => words.All(w => Has(p.Title, w) || Has(p.Description, w) || Has(p.Slug, w) || Has(p.Author, w)))
            .Where(p => facets.All(any => any.Any(f => FacetMatches(p, f))))
            // Relevance: title matches first, then by downloads.
            .OrderByDescending(p => words.Count(w => Has(p.Title, w)))
            .ThenByDescending(p => p.Downloads)
            .ToList();
        // icon_url is always null here. The real API gives the icon's address for projects that
        // have one.
        var hits = matches.Skip(offset).Take(limit).Select(p => new
        {
            project_id = p.Id, slug = p.Slug, title = p.Title, description = p.Description, downloads = p.Downloads,
            icon_url = (string?)null, project_type = p.ProjectType, categories = p.HitCategories,
            versions = p.HitVersions, author = p.Author
        });
        return new { hits, offset, limit, total_hits = matches.Count };
    }

    private static object Versions(ProjectEntry p, IQueryCollection q, Dictionary<string, byte[]> files)
    {
        string[]? Filter(string name) => q.ContainsKey(name) ? JsonSerializer.Deserialize<string[]>(q[name].ToString()) : null;
        var gameVersions = Filter("game_versions");
        var loaders = Filter("loaders");
        // version_type is always release in this stub. The real API also reports beta and alpha
        // versions.
        return p.Versions
            .Where(v => gameVersions == null || v.GameVersions.Intersect(gameVersions).Any())
            .Where(v => loaders == null || v.Loaders.Intersect(loaders).Any())
            .OrderByDescending(v => v.Date)
            .Select(v => new
            {
                id = v.Id, project_id = p.Id, name = $"{p.Title} {v.VersionNumber}", version_number = v.VersionNumber,
                game_versions = v.GameVersions, loaders = v.Loaders, version_type = "release", date_published = v.Date,
                files = v.Files.Select(f =>
                {
                    var bytes = files[FilePath(p, v, f)];
                    return new
                    {
                        url = $"https://{CdnHost}/data/{p.Id}/versions/{v.Id}/{Uri.EscapeDataString(f.Filename)}",
                        filename = f.Filename, primary = f.Primary, size = bytes.Length,
                        hashes = new { sha1 = Convert.ToHexStringLower(SHA1.HashData(bytes)) }
                    };
                }),
                dependencies = v.Dependencies.Select(d => new { version_id = (string?)null, project_id = d.ProjectId, dependency_type = d.DependencyType })
            });
    }

    private static Task Json(HttpContext ctx, int status, object body)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        return ctx.Response.WriteAsync(JsonSerializer.Serialize(body));
    }
}

// Stand-in for the mod loaders' servers: Fabric meta (meta.fabricmc.net, /v2) and Quilt meta (meta.quiltmc.org, /v3)
// with their loader lists and launcher profiles, the Fabric and Quilt mavens serving the libraries those profiles
// name, and the Forge and NeoForge mavens (maven-metadata.xml, installer jars, the library their profile names).
// The lists are filtered per game version from the small tables below; every jar is built at start and every
// SHA-1 computed from the bytes served. An installer jar carries the version.json a real one installs; the
// "java" that runs it is InstallerJavaScript(), a plain stand-in that writes that profile into the game folder.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace MelleTec.Stubs;

public static class LoaderStub
{
    private const string FabricMaven = "https://maven.fabricmc.net/", QuiltMaven = "https://maven.quiltmc.org/repository/release/",
        ForgeMaven = "https://maven.minecraftforge.net/", NeoForgeMaven = "https://maven.neoforged.net/releases/";

    // Loader builds, newest first, and the game versions (of those the Mojang stand-in serves) each supports.
    private static readonly string[] FabricLoaders = ["0.19.5", "0.16.14", "0.16.9", "0.15.11"];
    private static readonly string[] FabricGames = ["26.2", "23w31a", "1.20.1"];
    private static readonly string[] QuiltLoaders = ["0.29.2", "0.26.4"];
    private static readonly string[] QuiltGames = ["1.20.1"];
    // As the real metadata lists them: oldest first.
    private static readonly string[] ForgeVersions = ["1.12.2-14.23.5.2860", "1.20.1-47.2.3", "1.20.1-47.2.20", "1.20.1-47.3.0", "1.20.4-49.0.30"];
    private static readonly (string Build, string Game)[] NeoForgeVersions =
        { ("20.4.190", "1.20.4"), ("20.4.237", "1.20.4"), ("21.0.167", "1.21"), ("21.1.77", "1.21.1"), ("26.2.0.3-beta", "26.2") };

    private static readonly DateTimeOffset ZipTime = new(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);
    private static readonly Dictionary<string, byte[]> Files = new(StringComparer.Ordinal);

    public static void Register(StubWeb web)
    {
        lock (Files) if (Files.Count == 0) Build();
        web.Map("meta.fabricmc.net", ctx => ServeMeta(ctx, "fabric"));
        web.Map("meta.quiltmc.org", ctx => ServeMeta(ctx, "quilt"));
        foreach (var maven in new[] { FabricMaven, QuiltMaven, ForgeMaven, NeoForgeMaven })
            web.Map(new Uri(maven).Host, ServeFile);
    }

    /// <summary>
    /// A #!/bin/sh "java" for running an installer headless: for `-jar INSTALLER --installClient DIR` it writes the
    /// installer's version.json to DIR/versions/ID/ID.json, and like the real installers fails without DIR/launcher_profiles.json.
    /// </summary>
    public static string InstallerJavaScript() => """
        #!/bin/sh
        [ "$1" = "-jar" ] && [ "$3" = "--installClient" ] || { echo "unexpected arguments: $*" >&2; exit 2; }
        [ -f "$4/launcher_profiles.json" ] || { echo "There is no minecraft launcher profile in $4" >&2; exit 1; }
        exec python3 - "$2" "$4" <<'EOF'
        import json, os, sys, zipfile
        data = zipfile.ZipFile(sys.argv[1]).read("version.json")
        vid = json.loads(data)["id"]
        folder = os.path.join(sys.argv[2], "versions", vid)
        os.makedirs(folder, exist_ok=True)
        with open(os.path.join(folder, vid + ".json"), "wb") as f:
            f.write(data)
        print("Successfully installed client profile " + vid)
        EOF

        """;

    /// <summary>The launcher profile the meta service gives for a loader build on a game version.</summary>
    internal static JsonObject Profile(string kind, string game, string loader)
    {
        var fabric = kind == "fabric";
        return new JsonObject
        {
            ["id"] = $"{kind}-loader-{loader}-{game}", ["inheritsFrom"] = game, ["type"] = "release",
            ["releaseTime"] = "2024-01-01T00:00:00+00:00", ["time"] = "2024-01-01T00:00:00+00:00",
            ["mainClass"] = fabric ? "net.fabricmc.loader.impl.launch.knot.KnotClient" : "org.quiltmc.loader.impl.launch.knot.KnotClient",
            ["arguments"] = new JsonObject { ["game"] = new JsonArray(), ["jvm"] = new JsonArray("-DFabricMcEmu= net.minecraft.client.main.Main ") },
            ["libraries"] = new JsonArray(
                new JsonObject { ["name"] = $"net.fabricmc:intermediary:{game}", ["url"] = FabricMaven },
                fabric ? new JsonObject { ["name"] = $"net.fabricmc:fabric-loader:{loader}", ["url"] = FabricMaven }
                    : new JsonObject { ["name"] = $"org.quiltmc:quilt-loader:{loader}", ["url"] = QuiltMaven })
        };
    }

    private static async Task ServeMeta(HttpContext ctx, string kind)
    {
        var (prefix, loaders, games) = kind == "fabric" ? ("/v2/versions/loader/", FabricLoaders, FabricGames) : ("/v3/versions/loader/", QuiltLoaders, QuiltGames);
        var path = ctx.Request.Path.Value ?? "";
        var parts = path.StartsWith(prefix) ? path[prefix.Length..].Split('/') : [];
        if (parts.Length == 1 && parts[0] != "")
        {
            // An unknown game version gets an empty list, as from the real service.
            var list = new JsonArray();
            if (games.Contains(parts[0]))
                foreach (var (loader, i) in loaders.Select((l, i) => (l, i)))
                    list.Add(new JsonObject
                    {
                        ["loader"] = new JsonObject
                        {
                            ["separator"] = kind == "fabric" ? "." : "-", ["build"] = loaders.Length - i,
                            ["maven"] = $"{(kind == "fabric" ? "net.fabricmc:fabric-loader" : "org.quiltmc:quilt-loader")}:{loader}", ["version"] = loader
                        },
                        ["intermediary"] = new JsonObject { ["maven"] = $"net.fabricmc:intermediary:{parts[0]}", ["version"] = parts[0] }
                    });
            await Write(ctx, Encoding.UTF8.GetBytes(list.ToJsonString()), "application/json");
        }
        else if (parts is [var game, var loader, "profile", "json"] && games.Contains(game) && loaders.Contains(loader))
            await Write(ctx, Encoding.UTF8.GetBytes(Profile(kind, game, loader).ToJsonString()), "application/json");
        else
            ctx.Response.StatusCode = StatusCodes.Status404NotFound;
    }

    private static Task ServeFile(HttpContext ctx)
    {
        if (Files.TryGetValue("https://" + ctx.Request.Host.Host.ToLowerInvariant() + ctx.Request.Path, out var bytes))
            return Write(ctx, bytes, ctx.Request.Path.Value!.EndsWith(".xml") ? "application/xml" : "application/java-archive");
        ctx.Response.StatusCode = StatusCodes.Status404NotFound;
        return Task.CompletedTask;
    }

    private static async Task Write(HttpContext ctx, byte[] bytes, string type)
    {
        ctx.Response.ContentType = type;
        ctx.Response.ContentLength = bytes.Length;
        await ctx.Response.Body.WriteAsync(bytes);
    }

    private static void Build()
    {
        foreach (var loader in FabricLoaders) AddLibrary(FabricMaven, $"net.fabricmc:fabric-loader:{loader}");
        foreach (var game in FabricGames.Union(QuiltGames)) AddLibrary(FabricMaven, $"net.fabricmc:intermediary:{game}");
        foreach (var loader in QuiltLoaders) AddLibrary(QuiltMaven, $"org.quiltmc:quilt-loader:{loader}");

        AddMetadata(ForgeMaven + "net/minecraftforge/forge/", "net.minecraftforge", "forge", ForgeVersions);
        foreach (var full in ForgeVersions)
        {
            var game = full[..full.IndexOf('-')];
            AddInstaller(ForgeMaven + $"net/minecraftforge/forge/{full}/forge-{full}-installer.jar", $"{game}-forge-{full[(game.Length + 1)..]}",
                game, ForgeMaven, $"net.minecraftforge:fmlloader:{full}", ["--fml.forgeVersion", full[(game.Length + 1)..], "--fml.mcVersion", game]);
        }
        AddMetadata(NeoForgeMaven + "net/neoforged/neoforge/", "net.neoforged", "neoforge", NeoForgeVersions.Select(v => v.Build).ToArray());
        foreach (var (version, game) in NeoForgeVersions)
        {
            AddInstaller(NeoForgeMaven + $"net/neoforged/neoforge/{version}/neoforge-{version}-installer.jar", $"neoforge-{version}",
                game, NeoForgeMaven, $"net.neoforged.fancymodloader:loader:{version}", ["--fml.neoForgeVersion", version, "--fml.mcVersion", game]);
        }
    }

    private static void AddMetadata(string baseUrl, string group, string artifact, string[] versions) =>
        Files[baseUrl + "maven-metadata.xml"] = Encoding.UTF8.GetBytes(
            $"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<metadata><groupId>{group}</groupId><artifactId>{artifact}</artifactId><versioning>" +
            $"<latest>{versions[^1]}</latest><release>{versions[^1]}</release><versions>" +
            string.Concat(versions.Select(v => $"<version>{v}</version>")) + "</versions></versioning></metadata>");

    // The installer's version.json: the loader profile inheriting the game, with one library served by its maven.
    private static void AddInstaller(string url, string id, string game, string maven, string library, string[] gameArgs)
    {
        var (path, bytes) = AddLibrary(maven, library);
        var profile = new JsonObject
        {
            ["id"] = id, ["inheritsFrom"] = game, ["type"] = "release", ["mainClass"] = "cpw.mods.bootstraplauncher.BootstrapLauncher",
            ["arguments"] = new JsonObject { ["game"] = new JsonArray(["--launchTarget", "forgeclient", .. gameArgs.Select(a => (JsonNode)a)]), ["jvm"] = new JsonArray() },
            ["libraries"] = new JsonArray(new JsonObject
            {
                ["name"] = library,
                ["downloads"] = new JsonObject { ["artifact"] = new JsonObject { ["path"] = path, ["url"] = maven + path, ["sha1"] = Sha1(bytes), ["size"] = bytes.Length } }
            })
        };
        Files[url] = Jar(("version.json", profile.ToJsonString()),
            ("install_profile.json", new JsonObject { ["profile"] = id, ["version"] = id, ["minecraft"] = game, ["json"] = "/version.json" }.ToJsonString()));
    }

    /// <summary>Serves a small jar for the Maven coordinates under the maven; returns its path and bytes.</summary>
    private static (string Path, byte[] Bytes) AddLibrary(string maven, string coordinates)
    {
        var p = coordinates.Split(':');
        var path = $"{p[0].Replace('.', '/')}/{p[1]}/{p[2]}/{p[1]}-{p[2]}.jar";
        var bytes = LibraryJar(coordinates);
        Files[maven + path] = bytes;
        return (path, bytes);
    }

    /// <summary>The jar a maven here serves for "group:artifact:version".</summary>
    internal static byte[] LibraryJar(string coordinates) => Jar((coordinates.Split(':')[1] + ".txt", coordinates));

    /// <summary>A jar: a manifest and the given text entries; the same entries give the same bytes.</summary>
    internal static byte[] Jar(params (string Name, string Text)[] entries) =>
        Zip(ZipTime, entries.Prepend(("META-INF/MANIFEST.MF", "Manifest-Version: 1.0\r\n\r\n"))
            .Select(e => (e.Item1, Encoding.UTF8.GetBytes(e.Item2))).ToArray());

    /// <summary>A zip of the given entries, each dated <paramref name="time"/>.</summary>
    internal static byte[] Zip(DateTimeOffset time, params (string Name, byte[] Bytes)[] entries)
    {
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            foreach (var (name, bytes) in entries)
            {
                var entry = zip.CreateEntry(name);
                entry.LastWriteTime = time;
                using var output = entry.Open();
                output.Write(bytes);
            }
        return stream.ToArray();
    }

    private static string Sha1(byte[] bytes) => Convert.ToHexStringLower(SHA1.HashData(bytes));
}

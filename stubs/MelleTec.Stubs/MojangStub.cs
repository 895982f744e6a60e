// Stand-in for Mojang's download servers (piston-meta.mojang.com, piston-data.mojang.com,
// libraries.minecraft.net, resources.download.minecraft.net) and the BMCLAPI mirror
// (bmclapi2.bangbang93.com: the same bytes, meta and data under its root, libraries under /maven,
// assets under /assets).
// At start it builds, from the few small versions listed in Data/mojang/versions.json: client, library and
// natives jars (small zips), asset objects and indexes, the version JSONs and version_manifest_v2.json in
// Mojang's format, and the Java runtime listing (all.json and per-runtime manifests) whose java is the game
// stand-in. Every SHA-1 and size is computed from the bytes served; any other path answers 404.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace MelleTec.Stubs;

public static class MojangStub
{
    private const string Meta = "https://piston-meta.mojang.com", Data = "https://piston-data.mojang.com",
        Libraries = "https://libraries.minecraft.net", Resources = "https://resources.download.minecraft.net",
        Bmclapi = "https://bmclapi2.bangbang93.com";
    private const string JavaRuntimeList = "/v1/products/java-runtime/2ec0cc96c44e5a76b9c8b7c39df7210883d12871/all.json";
    private const string JarManifest = "Manifest-Version: 1.0\r\n\r\n";
    private static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly DateTimeOffset ZipTime = new(2023, 1, 1, 0, 0, 0, TimeSpan.Zero);

    // "https://host/path" → bytes, under Mojang's address and BMCLAPI's alike.
    private static readonly Dictionary<string, byte[]> Files = new(StringComparer.Ordinal);

    public static void Register(StubWeb web)
    {
        lock (Files) if (Files.Count == 0) Build();
        foreach (var baseUrl in new[] { Meta, Data, Libraries, Resources, Bmclapi })
            web.Map(new Uri(baseUrl).Host, Serve);
    }

    /// <summary>The stand-in's bin/java: a shell script that runs the game stand-in reporting <paramref name="javaVersion"/>.</summary>
    public static string GameStandInScript(string javaVersion) =>
        $"#!/bin/sh\nMELLETEC_STANDIN_JAVA_VERSION={javaVersion} exec \"{DotnetHost}\" \"{typeof(MojangStub).Assembly.Location}\" \"$@\"\n";

    // The dotnet host of the running runtime (<root>/shared/Microsoft.NETCore.App/<version>/), so the script needs no PATH.
    private static readonly string DotnetHost = Path.GetFullPath(Path.Combine(
        System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory(), "..", "..", "..", "dotnet"));

    private static async Task Serve(HttpContext context)
    {
        if (!Files.TryGetValue("https://" + context.Request.Host.Host.ToLowerInvariant() + context.Request.Path, out var bytes))
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }
        context.Response.ContentType = context.Request.Path.Value!.EndsWith(".json") ? "application/json" : "application/octet-stream";
        context.Response.ContentLength = bytes.Length;
        await context.Response.Body.WriteAsync(bytes);
    }

    private static void Build()
    {
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(
            Path.GetDirectoryName(typeof(MojangStub).Assembly.Location)!, "Data", "mojang", "versions.json")))!;
        var listed = new JsonArray();
        var latest = new JsonObject { ["release"] = null, ["snapshot"] = null };
        foreach (var version in data["versions"]!.AsArray().Select(v => v!.AsObject()))
        {
            var id = (string)version["id"]!;
            var type = (string)version["type"]!;
            if (type is "release" or "snapshot") latest[type] ??= id;
            foreach (var library in version["libraries"]!.AsArray().Select(l => l!.AsObject()))
                library["downloads"] = LibraryDownloads(library);
            var assets = (string)version["assets"]!;
            version["assetIndex"] = AssetIndex(assets, data["assetIndexes"]![assets]!.AsObject());
            // Only a client download is listed. Real version JSONs also list a server jar, and
            // newer versions list mapping files as well.
            version["downloads"] = new JsonObject
            {
                ["client"] = Publish(Zip(("META-INF/MANIFEST.MF", JarManifest), ("version.json", $"{{\"id\":\"{id}\",\"name\":\"{id}\"}}")),
                    sha1 => $"{Data}/v1/objects/{sha1}/client.jar")
            };
            version["time"] = version["releaseTime"]!.DeepClone();
            var entry = Publish(Encode(version), sha1 => $"{Meta}/v1/packages/{sha1}/{id}.json");
            // complianceLevel is fixed at 1 here. The real manifest gives 0 for older versions.
            listed.Add(new JsonObject
            {
                ["id"] = id, ["type"] = type, ["url"] = entry["url"]!.DeepClone(), ["time"] = version["time"]!.DeepClone(),
                ["releaseTime"] = version["releaseTime"]!.DeepClone(), ["sha1"] = entry["sha1"]!.DeepClone(), ["complianceLevel"] = 1
            });
        }
        Add(Meta + "/mc/game/version_manifest_v2.json", Encode(new JsonObject { ["latest"] = latest, ["versions"] = listed }));

        var platforms = new JsonObject();
        // Only three platform keys are built. The real all.json also has others, such as
        // linux-i386, mac-os-arm64 and windows-x86, so a launcher asking for those finds nothing.
        foreach (var platform in new[] { "linux", "windows-x64", "mac-os" })
        {
            var components = new JsonObject();
            foreach (var (component, info) in data["javaRuntimes"]!.AsObject())
            {
                var name = (string)info!["name"]!;
                // Each runtime manifest holds only bin, the java executables and release. A real
                // runtime manifest lists the whole JDK tree.
                var files = new JsonObject { ["bin"] = new JsonObject { ["type"] = "directory" } };
                // Windows gets the same script as java.exe/javaw.exe: the stand-in runtime only runs where sh does.
                foreach (var java in platform == "windows-x64" ? new[] { "bin/java.exe", "bin/javaw.exe" } : new[] { "bin/java" })
                    files[java] = RuntimeFile(java, GameStandInScript(name), true);
                files["release"] = RuntimeFile("release", $"JAVA_VERSION=\"{name}\"\n", false);
                components[component] = new JsonArray(new JsonObject
                {
                    ["availability"] = new JsonObject { ["group"] = 1, ["progress"] = 100 },
                    ["manifest"] = Publish(Encode(new JsonObject { ["files"] = files }), sha1 => $"{Meta}/v1/packages/{sha1}/manifest.json"),
                    ["version"] = info.DeepClone()
                });
            }
            platforms[platform] = components;
        }
        Add(Meta + JavaRuntimeList, Encode(platforms));
    }

    // Old-style natives ("natives": os → classifier, ${arch} as 32 and 64) get downloads.classifiers, the rest downloads.artifact.
    private static JsonObject LibraryDownloads(JsonObject library)
    {
        var name = (string)library["name"]!;
        if (library["natives"] is not JsonObject natives)
            return new JsonObject { ["artifact"] = LibraryArtifact(name) };
        var classifiers = new JsonObject();
        foreach (var classifier in natives.Select(n => (string)n.Value!)
                     .SelectMany(c => c.Contains("${arch}") ? [c.Replace("${arch}", "32"), c.Replace("${arch}", "64")] : new[] { c }))
            classifiers[classifier] = LibraryArtifact(name + ":" + classifier);
        return new JsonObject { ["classifiers"] = classifiers };
    }

    // A natives jar holds one library file per OS; any other jar a text file naming the library.
    private static JsonObject LibraryArtifact(string coordinates)
    {
        var parts = coordinates.Split(':');
        var path = $"{parts[0].Replace('.', '/')}/{parts[1]}/{parts[2]}/{parts[1]}-{parts[2]}{(parts.Length > 3 ? "-" + parts[3] : "")}.jar";
        var stem = parts[1].Replace("-platform", "");
        var bytes = parts.Length > 3 && parts[3].StartsWith("natives-")
            ? Zip(("META-INF/MANIFEST.MF", JarManifest), ($"lib{stem}.so", coordinates + " (linux)"),
                ($"{stem}.dll", coordinates + " (windows)"), ($"lib{stem}.dylib", coordinates + " (osx)"))
            : Zip(("META-INF/MANIFEST.MF", JarManifest), (parts[1] + ".txt", coordinates));
        var artifact = Publish(bytes, _ => $"{Libraries}/{path}");
        artifact.Insert(0, "path", path);
        return artifact;
    }

    private static JsonObject AssetIndex(string id, JsonObject texts)
    {
        var objects = new JsonObject();
        long total = 0;
        foreach (var (name, text) in texts)
        {
            var bytes = Encoding.UTF8.GetBytes((string)text!);
            var hash = Sha1(bytes);
            Add($"{Resources}/{hash[..2]}/{hash}", bytes);
            objects[name] = new JsonObject { ["hash"] = hash, ["size"] = bytes.Length };
            total += bytes.Length;
        }
        var index = Publish(Encode(new JsonObject { ["objects"] = objects }), sha1 => $"{Meta}/v1/packages/{sha1}/{id}.json");
        index.Insert(0, "id", id);
        index.Insert(3, "totalSize", total);
        return index;
    }

    /// <summary>
    /// Each runtime file has only a raw download. Real runtime manifests also offer an lzma
    /// download for many files.
    /// </summary>
    private static JsonObject RuntimeFile(string path, string text, bool executable) => new()
    {
        ["downloads"] = new JsonObject
        {
            ["raw"] = Publish(Encoding.UTF8.GetBytes(text), sha1 => $"{Data}/v1/objects/{sha1}/{path.Split('/')[^1]}")
        },
        ["executable"] = executable,
        ["type"] = "file"
    };

    /// <summary>Serves the bytes at the address made from their SHA-1; returns {sha1, size, url}.</summary>
    private static JsonObject Publish(byte[] bytes, Func<string, string> urlOf)
    {
        var sha1 = Sha1(bytes);
        var url = urlOf(sha1);
        Add(url, bytes);
        return new JsonObject { ["sha1"] = sha1, ["size"] = bytes.Length, ["url"] = url };
    }

    private static void Add(string url, byte[] bytes)
    {
        Files[url] = bytes;
        Files[url.Replace(Meta, Bmclapi).Replace(Data, Bmclapi)
            .Replace(Libraries, Bmclapi + "/maven").Replace(Resources, Bmclapi + "/assets")] = bytes;
    }

    private static byte[] Zip(params (string Name, string Text)[] entries)
    {
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            foreach (var (name, text) in entries)
            {
                var entry = zip.CreateEntry(name);
                entry.LastWriteTime = ZipTime; // same bytes, same SHA-1 on every run
                using var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false));
                writer.Write(text);
            }
        }
        return stream.ToArray();
    }

    private static byte[] Encode(JsonNode node) => Encoding.UTF8.GetBytes(node.ToJsonString(JsonOptions));

    private static string Sha1(byte[] bytes) => Convert.ToHexStringLower(SHA1.HashData(bytes));
}

// Stand-in for downloads.example's pack downloads (paths under /releases/): the built-in pack archive, a Fabric
// pack whose version inherits 26.2 (a game version the Mojang stand-in serves), with a mod, a config
// file and its loader library; and plain.zip, a client archive with just a version folder, to be merged into
// .minecraft. Both zips are built at start.
using System.Text;
using Microsoft.AspNetCore.Http;

namespace MelleTec.Stubs;

public static class PackStub
{
    public const string PackPath = "/releases/0.0.0.0.0.0.0.1/26.2_By_PackAuthor.zip", PlainPath = "/releases/plain.zip";

    private static readonly Dictionary<string, byte[]> Archives = new()
    {
        [PackPath] = LoaderStub.Zip(new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero),
            (".minecraft/versions/26.2-fabric-0.19.5/26.2-fabric-0.19.5.json", PackProfile()),
            (".minecraft/libraries/net/fabricmc/fabric-loader/0.19.5/fabric-loader-0.19.5.jar", LoaderStub.LibraryJar("net.fabricmc:fabric-loader:0.19.5")),
            (".minecraft/mods/examplemod.jar", LoaderStub.Jar(("fabric.mod.json", """{"schemaVersion":1,"id":"examplemod","version":"1.0.0"}"""))),
            (".minecraft/config/x.txt", Encoding.UTF8.GetBytes("example=true\n"))),
        // Old entry times, as in any real archive: the files keep them when extracted.
        [PlainPath] = LoaderStub.Zip(new DateTimeOffset(2020, 1, 1, 0, 0, 0, TimeSpan.Zero),
            ("versions/plain-1.20.1/plain-1.20.1.json", Encoding.UTF8.GetBytes(
                """{"id":"plain-1.20.1","inheritsFrom":"1.20.1","type":"release","mainClass":"net.minecraft.client.main.Main"}""")))
    };

    public static async Task HandleAsync(HttpContext ctx)
    {
        if (!Archives.TryGetValue(ctx.Request.Path.Value ?? "", out var bytes))
        {
            ctx.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }
        ctx.Response.ContentType = "application/zip";
        ctx.Response.ContentLength = bytes.Length;
        await ctx.Response.Body.WriteAsync(bytes);
    }

    private static byte[] PackProfile()
    {
        var profile = LoaderStub.Profile("fabric", "26.2", "0.19.5");
        profile["id"] = "26.2-fabric-0.19.5";
        return Encoding.UTF8.GetBytes(profile.ToJsonString());
    }
}

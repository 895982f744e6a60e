// Stand-in for github.com and the gh-proxy.org mirror: the repository archive that the network page's
// latency test downloads, built at start as a real zip. The mirror takes the full GitHub address as its
// path (https://gh-proxy.org/https://github.com/...) and serves the same bytes; a test takes it down
// with web.Unmap(GitHubStub.MirrorHost) and brings it back with Register.
using System.IO.Compression;
using System.Text;
using Microsoft.AspNetCore.Http;

namespace MelleTec.Stubs;

public static class GitHubStub
{
    public const string MirrorHost = "gh-proxy.org";

    private static readonly Dictionary<string, byte[]> Files = new()
    {
        ["/github/gitignore/archive/refs/heads/main.zip"] = BuildArchive(),
    };

    public static void Register(StubWeb web)
    {
        web.Map("github.com", ctx => ServeAsync(ctx, ctx.Request.Path.Value ?? ""));
        web.Map(MirrorHost, ctx =>
        {
            var target = (ctx.Request.Path.Value ?? "").TrimStart('/');
            return ServeAsync(ctx, target.StartsWith("https://github.com/", StringComparison.OrdinalIgnoreCase)
                ? target["https://github.com".Length..]
                : "");
        });
    }

    private static Task ServeAsync(HttpContext ctx, string path)
    {
        if (!Files.TryGetValue(path, out var bytes))
        {
            ctx.Response.StatusCode = StatusCodes.Status404NotFound;
            return Task.CompletedTask;
        }
        ctx.Response.ContentType = "application/zip";
        ctx.Response.ContentLength = bytes.Length;
        return ctx.Response.Body.WriteAsync(bytes).AsTask();
    }

    private static byte[] BuildArchive()
    {
        var output = new MemoryStream();
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, text) in new[]
                     {
                         ("gitignore-main/README.md", "# gitignore\n\nA collection of .gitignore templates.\n"),
                         ("gitignore-main/Java.gitignore", "*.class\n*.log\n*.jar\n*.war\nhs_err_pid*\n"),
                         ("gitignore-main/VisualStudio.gitignore", "bin/\nobj/\n.vs/\n*.user\n*.suo\n"),
                     })
            {
                using var entry = zip.CreateEntry(name).Open();
                entry.Write(Encoding.UTF8.GetBytes(text));
            }
        }
        return output.ToArray();
    }
}

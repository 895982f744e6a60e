// Stand-in for downloads.example's launcher update feed and installer (paths under /update/).
// The feed offers LatestVersion with the SHA-1 computed from the installer it serves; ServeWrongHash
// makes it announce the hash of other bytes. The installer is a script that creates the file named by
// MELLETEC_INSTALLER_MARK, when set, and exits 0 (a .cmd on Windows, a #!/bin/sh script elsewhere).
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;

namespace MelleTec.Stubs;

public static class UpdateStub
{
    /// <summary>The version the feed offers.</summary>
    public static string LatestVersion { get; set; } = "1.1.0";

    /// <summary>When set, the feed's hash does not match the installer's bytes.</summary>
    public static bool ServeWrongHash { get; set; }

    private static readonly (string Extension, byte[] Bytes) Installer = OperatingSystem.IsWindows()
        ? (".cmd", "@if defined MELLETEC_INSTALLER_MARK type nul > \"%MELLETEC_INSTALLER_MARK%\"\r\n@exit /b 0\r\n"u8.ToArray())
        : (".sh", "#!/bin/sh\n[ -z \"$MELLETEC_INSTALLER_MARK\" ] || : > \"$MELLETEC_INSTALLER_MARK\"\nexit 0\n"u8.ToArray());

    private static string InstallerName => $"MelleTec-Setup-{LatestVersion}{Installer.Extension}";

    public static Task HandleAsync(HttpContext ctx)
    {
        var path = ctx.Request.Path.Value;
        if (path == "/update/latest.json")
        {
            var hashed = ServeWrongHash ? [.. Installer.Bytes, (byte)'\n'] : Installer.Bytes;
            return ctx.Response.WriteAsJsonAsync(new
            {
                version = LatestVersion,
                notes = $"版本 {LatestVersion}：修复若干问题。",
                url = $"https://downloads.example/update/{InstallerName}",
                sha1 = Convert.ToHexString(SHA1.HashData(hashed)).ToLowerInvariant(),
            });
        }
        if (path == "/update/" + InstallerName)
        {
            ctx.Response.ContentType = "application/octet-stream";
            ctx.Response.ContentLength = Installer.Bytes.Length;
            return ctx.Response.Body.WriteAsync(Installer.Bytes).AsTask();
        }
        ctx.Response.StatusCode = StatusCodes.Status404NotFound;
        return Task.CompletedTask;
    }
}

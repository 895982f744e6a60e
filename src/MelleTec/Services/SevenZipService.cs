using System.Diagnostics;
using System.IO;
using System.IO.Compression;

namespace MelleTec.Services;

/// <summary>解压压缩包：本机装有 7-Zip 时使用它，否则使用内置的 zip 解压。</summary>
public class SevenZipService
{
    public static SevenZipService Instance { get; } = new();

    /// <summary>把压缩包解压到 targetDir，返回所用的方式（“7-Zip”或“内置解压”）。</summary>
    public async Task<string> ExtractAsync(string archive, string targetDir)
    {
        Directory.CreateDirectory(targetDir);
        // 7-Zip is preferred when present because it reads formats beyond zip, which the built-in
        // path cannot.
        var sevenZip = FindSevenZip();
        if (sevenZip != null)
        {
            LogService.Instance.Log($"使用 7-Zip 解压：{Path.GetFileName(archive)}（{sevenZip}）");
            // 7-Zip itself drops ".." and root parts of entry paths, so nothing lands outside targetDir.
            var psi = new ProcessStartInfo(sevenZip)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            // ArgumentList quotes each argument, so paths with spaces pass intact; -y answers
            // every overwrite prompt, matching overwriteFiles below.
            foreach (var arg in new[] { "x", archive, "-o" + targetDir, "-y" }) psi.ArgumentList.Add(arg);
            using var process = Process.Start(psi)!;
            // Output is drained while error is read; reading one to the end first can block once
            // the other pipe's buffer fills.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = await process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            if (process.ExitCode != 0)
                throw new IOException($"7-Zip 解压失败（退出码 {process.ExitCode}）：{error.Trim()}{(await output).Trim()}");
            return "7-Zip";
        }

        LogService.Instance.Log($"使用内置解压：{Path.GetFileName(archive)}");
        // ExtractToDirectory refuses (IOException) any entry whose path would leave targetDir.
        await Task.Run(() => ZipFile.ExtractToDirectory(archive, targetDir, overwriteFiles: true));
        return "内置解压";
    }

    /// <summary>Windows 上查找 7z.exe：Program Files 下的 7-Zip，再找 PATH；找不到为 null。</summary>
    private static string? FindSevenZip()
    {
        // Outside Windows the built-in zip extraction is always used.
        if (!OperatingSystem.IsWindows()) return null;
        var candidates = new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
            .Select(f => Path.Combine(Environment.GetFolderPath(f), "7-Zip", "7z.exe"))
            .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => Path.Combine(p.Trim('"'), "7z.exe")));
        // The Program Files locations win over PATH entries.
        return candidates.FirstOrDefault(File.Exists);
    }
}

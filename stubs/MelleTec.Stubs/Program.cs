// Stand-in for the game (java/javaw running Minecraft).
// "-version" prints a Java runtime's banner to stderr (version from MELLETEC_STANDIN_JAVA_VERSION, default 17.0.8).
// Otherwise it writes its command line, one argument a line, to MELLETEC_GAME_RECORD (default
// standin-command-line.txt in the current directory), prints two lines like a starting game and keeps running
// until killed, until the file named by MELLETEC_GAME_EXIT exists, or for at most 120 s.
using System.Diagnostics;
using System.Text;

namespace MelleTec.Stubs;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "-version")
        {
            var version = Environment.GetEnvironmentVariable("MELLETEC_STANDIN_JAVA_VERSION") ?? "17.0.8";
            Console.Error.WriteLine($"openjdk version \"{version}\" 2023-01-17");
            Console.Error.WriteLine($"OpenJDK Runtime Environment (build {version}+7)");
            Console.Error.WriteLine($"OpenJDK 64-Bit Server VM (build {version}+7, mixed mode, sharing)");
            return 0;
        }

        var record = Environment.GetEnvironmentVariable("MELLETEC_GAME_RECORD") is { Length: > 0 } path
            ? path : Path.Combine(Environment.CurrentDirectory, "standin-command-line.txt");
        File.WriteAllLines(record, args, new UTF8Encoding(false));

        Console.OutputEncoding = new UTF8Encoding(false);
        Console.WriteLine("[stand-in] 游戏已启动");
        Console.WriteLine("Setting user: " + PlayerName(args));
        Console.Out.Flush();

        var exitFile = Environment.GetEnvironmentVariable("MELLETEC_GAME_EXIT");
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed < TimeSpan.FromSeconds(120) && !(!string.IsNullOrEmpty(exitFile) && File.Exists(exitFile)))
            Thread.Sleep(100);
        return 0;
    }

    // The value after --username, else the first game argument (old versions pass the name first).
    private static string PlayerName(string[] args)
    {
        var user = Array.IndexOf(args, "--username");
        if (user >= 0 && user + 1 < args.Length) return args[user + 1];
        var classpath = Array.FindIndex(args, a => a is "-cp" or "-classpath");
        var mainClass = classpath < 0 ? -1 : Array.FindIndex(args, Math.Min(classpath + 2, args.Length), a => !a.StartsWith('-'));
        return mainClass >= 0 && mainClass + 1 < args.Length ? args[mainClass + 1] : "";
    }
}

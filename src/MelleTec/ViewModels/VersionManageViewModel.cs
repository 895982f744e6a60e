using System.IO;
using Microsoft.UI.Xaml;
using MelleTec.Models;
using MelleTec.Services;

namespace MelleTec.ViewModels;

/// <summary>
/// Groups Modrinth version files under one game version and tag. ToString returns Display, so a
/// list shows, for example, GameVersion "1.20.1" with the default tag as "Minecraft 1.20.1（正式版）".
/// </summary>
public class VersionGroup
{
    public string GameVersion { get; init; } = "";
    public string Tag { get; init; } = "正式版";
    public List<ModrinthVersionItem> Files { get; } = new();
    public string Display => $"Minecraft {GameVersion}（{Tag}）";
    public override string ToString() => Display;
}

/// <summary>
/// LoadAsync stores VersionName and fills the display text. SetCurrentAsync and DeleteAsync then
/// act on that stored name, so LoadAsync must run first for VersionDir to name a version folder.
/// </summary>
public class VersionManageViewModel : ViewModelBase
{
    private readonly ConfigService _configService = ConfigService.Instance;
    public string VersionName { get; private set; } = "";

    private string _loaderLabel = "原版";
    public string LoaderLabel { get => _loaderLabel; private set => SetProperty(ref _loaderLabel, value); }
    private string _pathText = "";
    public string PathText { get => _pathText; private set => SetProperty(ref _pathText, value); }
    private string _sizeText = "";
    public string SizeText { get => _sizeText; private set => SetProperty(ref _sizeText, value); }
    private string _filesText = "";
    public string FilesText { get => _filesText; private set => SetProperty(ref _filesText, value); }
    private string _modsText = "0 个";
    public string ModsText { get => _modsText; private set => SetProperty(ref _modsText, value); }
    private string _savesText = "0 个";
    public string SavesText { get => _savesText; private set => SetProperty(ref _savesText, value); }
    private string _javaText = "未知";
    public string JavaText { get => _javaText; private set => SetProperty(ref _javaText, value); }
    private bool _isCurrent;
    public bool IsCurrent
    {
        get => _isCurrent;
        // The three derived properties are re-announced only when SetProperty reports a real
        // change. This keeps the badge, button text and enabled state in step with IsCurrent.
        private set { if (SetProperty(ref _isCurrent, value)) { OnPropertyChanged(nameof(CurrentBadgeVisibility)); OnPropertyChanged(nameof(SetCurrentButtonText));
        OnPropertyChanged(nameof(SetCurrentEnabled)); } }
    }
    public bool SetCurrentEnabled => !IsCurrent;
    public Visibility CurrentBadgeVisibility => IsCurrent ? Visibility.Visible : Visibility.Collapsed;
    public string SetCurrentButtonText => IsCurrent ? "已是当前版本" : "设为当前版本";
    private string _status = "";
    public string Status { get => _status; private set => SetProperty(ref _status, value); }
    public string VersionDir => Path.Combine(_configService.VersionsDirectory, VersionName);
    public string ModsDir => Path.Combine(VersionDir, "mods");
    /// <summary>
    /// VersionDir and ModsDir are per version, but SavesDir sits under the shared Minecraft
    /// directory, so the saves count is the same for every version.
    /// </summary>
    public string SavesDir => Path.Combine(_configService.MinecraftDirectory, "saves");

    public async Task LoadAsync(string versionName)
    {
        VersionName = versionName;
        // VersionName's setter does not go through SetProperty, so its change notice is raised by
        // hand.
        OnPropertyChanged(nameof(VersionName));
        LoaderLabel = _configService.GetVersionLoaderLabel(versionName);
        PathText = VersionDir;

        // 是否为当前版本
        try { var cfg = await _configService.LoadAsync(); IsCurrent = string.Equals(cfg.GameVersion, versionName, StringComparison.OrdinalIgnoreCase); }
        catch { IsCurrent = false; }

        // 后台统计体量（不阻塞 UI）；结果回到调用线程后再赋给绑定属性
        string sizeText = "", filesText = "", modsText = "", savesText = "";
        // The counts are written to locals on a thread-pool thread. The bound properties are
        // assigned only after the await returns to the calling context.
        await Task.Run(() =>
        {
            try
            {
                var info = new DirectoryInfo(VersionDir);
                // A missing version folder gives an empty list, so the page shows "0 MB" and "0
                // 个文件" rather than "--". Any exception during enumeration sets both to "--".
                var files = info.Exists ? info.EnumerateFiles("*", SearchOption.AllDirectories).ToList() : new List<FileInfo>();
                var total = files.Sum(f => f.Length);
                // Bytes become whole megabytes, for example 3,000,000 bytes is about 2.86 MB and
                // shows as "3 MB".
                sizeText = $"{total / 1024.0 / 1024.0:F0} MB";
                filesText = $"{files.Count} 个文件";
            }
            catch { sizeText = "--"; filesText = "--"; }
            try
            {
                // Only .jar files directly in mods are counted; subfolders and other file types
                // are ignored.
                modsText = Directory.Exists(ModsDir) ? $"{Directory.EnumerateFiles(ModsDir, "*.jar").Count()} 个" : "无 mods 目录";
            }
            catch { modsText = "--"; }
            try
            {
                // Each subdirectory of saves counts as one save.
                savesText = Directory.Exists(SavesDir) ? $"{Directory.GetDirectories(SavesDir).Length} 个存档" : "无存档";
            }
            catch { savesText = "--"; }
        });
        // Each statistic has its own try block, so one unreadable folder does not blank the
        // others.
        SizeText = sizeText; FilesText = filesText; ModsText = modsText; SavesText = savesText;

        // Java 要求（读取版本 JSON，解析失败也不影响诊断）
        try
        {
            // ParseAsync is called only when <name>.json exists inside the version folder.
            if (File.Exists(Path.Combine(VersionDir, versionName + ".json")))
            {
                var parsed = await VersionParserService.Instance.ParseAsync(versionName);
                // A missing JavaVersion, or a major version of 0 or less, is shown as "未声明".
                var need = parsed.JavaVersion?.MajorVersion ?? 0;
                JavaText = need > 0 ? $"Java {need}+" : "未声明";
            }
            else JavaText = "无版本文件";
        }
        catch { JavaText = "读取失败"; }
    }

    /// <summary>
    /// IsCurrent is set only after SaveAsync succeeds. A failure leaves the badge unchanged, puts
    /// the message in Status and returns false.
    /// </summary>
    public async Task<bool> SetCurrentAsync()
    {
        try
        {
            var cfg = await _configService.LoadAsync();
            cfg.GameVersion = VersionName;
            await _configService.SaveAsync(cfg);
            IsCurrent = true;
            Status = "已设为当前版本：" + VersionName;
            LogService.Instance.Log("版本管理：已切换当前版本为 " + VersionName);
            return true;
        }
        catch (Exception ex) { Status = "设置失败：" + ex.Message; return false; }
    }

    public async Task<bool> DeleteAsync()
    {
        try
        {
            if (!Directory.Exists(VersionDir)) { Status = "版本目录不存在"; return false; }
            Status = "正在删除...";
            // The recursive delete runs off the calling thread. The config is then read again to
            // check whether it named this version.
            await Task.Run(() => Directory.Delete(VersionDir, recursive: true));
            LogService.Instance.Log("已删除版本：" + VersionName);

            // 若删的是当前版本，改用剩余版本中的一个（无剩余则清空）
            var cfg = await _configService.LoadAsync();
            if (string.Equals(cfg.GameVersion, VersionName, StringComparison.OrdinalIgnoreCase))
            {
                var remaining = _configService.GetInstalledVersions();
                // The replacement is the name that sorts last as a case-insensitive string, not by
                // version number. With "1.9" and "1.20.1" left, "1.9" wins because '9' sorts after
                // '2'.
                cfg.GameVersion = remaining.Count > 0 ? remaining.OrderByDescending(v => v, StringComparer.OrdinalIgnoreCase).First() : "";
                await _configService.SaveAsync(cfg);
            }
            return true;
        }
        catch (Exception ex)
        {
            Status = "删除失败：" + ex.Message;
            // Status gets only the message, while the log gets the whole exception, including its
            // stack trace.
            LogService.Instance.Log($"删除版本失败：{ex}");
            return false;
        }
    }
}

/// <summary>异步命令 —— 允许 ICommand 执行返回 Task 的操作。</summary>
public class AsyncRelayCommand : System.Windows.Input.ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;
    /// <summary>
    /// While this flag is set, CanExecute returns false, so repeated invokes cannot start
    /// overlapping runs.
    /// </summary>
    private bool _isRunning;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// With no predicate, the command can run whenever it is idle.
    /// </summary>
    public bool CanExecute(object? parameter) => !_isRunning && (_canExecute?.Invoke() ?? true);

    /// <summary>
    /// ICommand.Execute returns void, hence async void. The finally block clears the flag and
    /// notifies listeners even if the task throws. That exception then surfaces through the async
    /// void method, not to the caller.
    /// </summary>
    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter)) return;
        _isRunning = true;
        // Listeners are notified before the await, so bound controls see the command as disabled
        // for the whole run.
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        try { await _execute(); }
        finally { _isRunning = false; CanExecuteChanged?.Invoke(this, EventArgs.Empty); }
    }

    /// <summary>
    /// Lets owners whose predicate depends on outside state make bound controls query CanExecute
    /// again.
    /// </summary>
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

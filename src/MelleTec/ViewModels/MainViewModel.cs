/*
 * Backs the launcher's home page with bindable text, visibility and command properties.
 * InitializeAsync loads the config, then starts the server status, version tag and Java summary
 * refreshes without awaiting them, and each fills its own properties. The constructor subscribes
 * to launch, account and log events on shared service singletons, and every handler applies its
 * update through the DispatcherQueue captured at construction. LaunchAsync runs a chain of checks
 * and stops with a status message at the first failure. IsLaunching brackets the whole run, so the
 * launch command stays disabled until the finally block clears it. Page changes only raise
 * NavigateRequested with a page name.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelleTec.Models;
using MelleTec.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace MelleTec.ViewModels;

/// <summary>主页面的视图模型。</summary>
public class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Captured once in the constructor, so the view model must be created on a thread that has a
    /// DispatcherQueue; GetForCurrentThread returns null on any other thread.
    /// </summary>
    private readonly DispatcherQueue _dispatcher;
    private readonly ConfigService _configService = ConfigService.Instance;
    private readonly AuthService _authService = AuthService.Instance;
    private readonly SettingsService _settingsService = SettingsService.Instance;
    private readonly GameLaunchService _launchService = GameLaunchService.Instance;

    private bool _isLaunching;
    private bool _hasAnyVersion;
    private string _gameVersion = "未知";
    private string _minecraftDirectory = "";
    private string _status = "就绪";
    private double _launchProgress;
    private bool _isProgressIndeterminate = true;
    /// <summary>
    /// Exists only while LaunchAsync runs; it is created before the first check and disposed and
    /// nulled in its finally block.
    /// </summary>
    private CancellationTokenSource? _launchCts;
    private bool _isGameRunning;
    private bool _serverOnline;
    private string _serverStatusText = "正在检测...";
    private string _serverPlayersText = "-- / --";
    private string _serverMotdText = "";
    private string _serverVersionName = "";
    private string _loaderTagText = "";
    private string _javaTagText = "";
    private string _modTagText = "";
    private string _javaSummaryText = "正在检测本机 Java...";

    /// <summary>快捷入口页面名称（由 MainWindow 连接到导航）。</summary>
    public event Action<string>? NavigateRequested;

    /// <summary>启动日志首页预览（固定五行，自动跟随最新输出）。</summary>
    public ObservableCollection<string> LogPreviewLines { get; } = new();

    /// <summary>当前版本。</summary>
    public string GameVersion
    {
        get => _gameVersion;
        private set => SetProperty(ref _gameVersion, value);
    }

    /// <summary>Minecraft 目录。</summary>
    public string MinecraftDirectory
    {
        get => _minecraftDirectory;
        private set => SetProperty(ref _minecraftDirectory, value);
    }

    /// <summary>状态栏文字。</summary>
    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    /// <summary>是否正在启动（启动过程中禁止再次启动，等待游戏结束）。</summary>
    public bool IsLaunching
    {
        get => _isLaunching;
        private set
        {
            // SetProperty reports whether the value changed, so the command and visibility
            // notifications fire only on a real transition.
            if (SetProperty(ref _isLaunching, value))
            {
                (LaunchCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(ProgressVisibility));
                OnPropertyChanged(nameof(CancelButtonVisibility));
                // Starting a launch clears the last run's bar: the progress goes back to 0 and the
                // bar is indeterminate until the service reports a fraction.
                if (value)
                {
                    LaunchProgress = 0;
                    IsProgressIndeterminate = true;
                }
            }
        }
    }

    /// <summary>启动进度（0–100）。</summary>
    public double LaunchProgress
    {
        get => _launchProgress;
        private set => SetProperty(ref _launchProgress, value);
    }

    /// <summary>进度是否为不确定模式。</summary>
    public bool IsProgressIndeterminate
    {
        get => _isProgressIndeterminate;
        private set => SetProperty(ref _isProgressIndeterminate, value);
    }

    /// <summary>进度条可见性（仅启动中显示）。</summary>
    public Visibility ProgressVisibility => IsLaunching ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>取消按钮可见性（仅启动中可用）。</summary>
    public Visibility CancelButtonVisibility => IsLaunching ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>游戏是否正在运行。</summary>
    public bool IsGameRunning
    {
        get => _isGameRunning;
        private set { if (SetProperty(ref _isGameRunning, value)) OnPropertyChanged(nameof(KillButtonVisibility)); }
    }

    /// <summary>强行停止按钮可见性（仅游戏运行时可用）。</summary>
    public Visibility KillButtonVisibility => IsGameRunning ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>服务器是否在线。</summary>
    public bool ServerOnline
    {
        get => _serverOnline;
        // Both dot visibilities derive from this one flag, so exactly one of them is visible at
        // any time.
        private set { if (SetProperty(ref _serverOnline, value)) { OnPropertyChanged(nameof(ServerOnlineDotVisibility)); OnPropertyChanged(nameof(ServerOfflineDotVisibility)); } }
    }

    /// <summary>服务器状态文字。</summary>
    public string ServerStatusText { get => _serverStatusText; private set => SetProperty(ref _serverStatusText, value); }
    /// <summary>在线人数文字。</summary>
    public string ServerPlayersText { get => _serverPlayersText; private set => SetProperty(ref _serverPlayersText, value); }
    /// <summary>服务器 MOTD。</summary>
    public string ServerMotdText { get => _serverMotdText; private set => SetProperty(ref _serverMotdText, value); }
    /// <summary>服务器版本名。</summary>
    public string ServerVersionName { get => _serverVersionName; private set => SetProperty(ref _serverVersionName, value); }
    /// <summary>在线标记可见性。</summary>
    public Visibility ServerOnlineDotVisibility => ServerOnline ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>离线标记可见性。</summary>
    public Visibility ServerOfflineDotVisibility => ServerOnline ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>版本标签（Loader）。</summary>
    public string LoaderTagText
    {
        get => _loaderTagText;
        // The tag is hidden while the text is empty; RefreshVersionTagsAsync clears all three tags
        // first, so a version without a loader, mods or Java need shows none.
        private set { if (SetProperty(ref _loaderTagText, value)) OnPropertyChanged(nameof(LoaderTagVisibility)); }
    }

    /// <summary>Loader 标签可见性。</summary>
    public Visibility LoaderTagVisibility => !string.IsNullOrEmpty(LoaderTagText) ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>版本标签（Java）。</summary>
    public string JavaTagText
    {
        get => _javaTagText;
        private set { if (SetProperty(ref _javaTagText, value)) OnPropertyChanged(nameof(JavaTagVisibility)); }
    }

    /// <summary>Java 标签可见性。</summary>
    public Visibility JavaTagVisibility => !string.IsNullOrEmpty(JavaTagText) ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>版本标签（Mod）。</summary>
    public string ModTagText
    {
        get => _modTagText;
        private set { if (SetProperty(ref _modTagText, value)) OnPropertyChanged(nameof(ModTagVisibility)); }
    }

    /// <summary>Mod 标签可见性。</summary>
    public Visibility ModTagVisibility => !string.IsNullOrEmpty(ModTagText) ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Java 概览文字。</summary>
    public string JavaSummaryText { get => _javaSummaryText; private set => SetProperty(ref _javaSummaryText, value); }

    /// <summary>当前玩家名称。</summary>
    public string CurrentPlayer => _authService.CurrentAccount?.PlayerName ?? "未登录";

    /// <summary>当前账户类型。</summary>
    public string CurrentAccountType => _authService.CurrentAccount?.TypeDisplay ?? "请先在“账户”页登录";

    /// <summary>是否已安装至少一个游戏版本（决定底部按钮为“选择版本”或“去下载”）。</summary>
    public bool HasAnyVersion
    {
        get => _hasAnyVersion;
        private set
        {
            if (SetProperty(ref _hasAnyVersion, value)) OnPropertyChanged(nameof(VersionButtonText));
        }
    }

    /// <summary>欢迎语。</summary>
    public string WelcomeText => "欢迎回来，" + CurrentPlayer;

    /// <summary>底部版本按钮文字（切换版本 / 去下载）。</summary>
    public string VersionButtonText => HasAnyVersion ? "选择版本" : "去下载";

    /// <summary>开始游戏命令。</summary>
    public System.Windows.Input.ICommand LaunchCommand { get; }
    /// <summary>取消启动命令。</summary>
    public System.Windows.Input.ICommand CancelLaunchCommand { get; }
    /// <summary>强行停止游戏命令。</summary>
    public System.Windows.Input.ICommand KillCommand { get; }
    /// <summary>版本切换 / 下载命令。</summary>
    public System.Windows.Input.ICommand VersionButtonCommand { get; }
    /// <summary>刷新服务器状态命令。</summary>
    public System.Windows.Input.ICommand RefreshServerStatusCommand { get; }
    /// <summary>查看 Java 详情命令。</summary>
    public System.Windows.Input.ICommand JavaDetailCommand { get; }
    /// <summary>打开日志命令。</summary>
    public System.Windows.Input.ICommand OpenLogCommand { get; }
    /// <summary>打开账户命令。</summary>
    public System.Windows.Input.ICommand OpenAccountCommand { get; }

    public MainViewModel()
    {
        // Every service event handler below posts its work through this queue, so the bound
        // properties and the log collection change only on the constructing thread.
        _dispatcher = DispatcherQueue.GetForCurrentThread();
        // The guard reads IsLaunching, and the IsLaunching setter raises RaiseCanExecuteChanged,
        // which re-evaluates the guard whenever a launch starts or ends.
        LaunchCommand = new AsyncRelayCommand(LaunchAsync, () => !IsLaunching);
        CancelLaunchCommand = new RelayCommand(() => _launchService.CancelLaunch());
        KillCommand = new RelayCommand(() => _launchService.KillGame());
        // The page name is chosen when the command runs, from the HasAnyVersion value set by
        // InitializeAsync.
        VersionButtonCommand = new RelayCommand(() => NavigateRequested?.Invoke(HasAnyVersion ? "Select" : "Download"));
        RefreshServerStatusCommand = new RelayCommand(() => _ = RefreshServerStatusAsync());
        JavaDetailCommand = new RelayCommand(() => NavigateRequested?.Invoke("Settings"));
        OpenLogCommand = new RelayCommand(() => NavigateRequested?.Invoke("Log"));
        OpenAccountCommand = new RelayCommand(() => NavigateRequested?.Invoke("Account"));

        _launchService.StatusChanged += status => _dispatcher.TryEnqueue(() => Status = status);
        // A null progress puts the bar into indeterminate mode. A fraction is scaled to percent
        // and rounded to one decimal; for example 0.4567 becomes Math.Round(45.67, 1) = 45.7.
        _launchService.LaunchProgressChanged += progress => _dispatcher.TryEnqueue(() =>
        {
            if (progress == null) IsProgressIndeterminate = true;
            else { IsProgressIndeterminate = false; LaunchProgress = Math.Round(progress.Value * 100, 1); }
        });
        _launchService.GameRunningChanged += running => _dispatcher.TryEnqueue(() => IsGameRunning = running);
        // CurrentPlayer, CurrentAccountType and WelcomeText are computed properties with no
        // setter, so they are re-announced by name when the account list changes.
        _authService.AccountsChanged += () => _dispatcher.TryEnqueue(() =>
        {
            OnPropertyChanged(nameof(CurrentPlayer));
            OnPropertyChanged(nameof(CurrentAccountType));
            OnPropertyChanged(nameof(WelcomeText));
        });
        // The preview keeps a window of five lines: adding a sixth line removes index 0, so the
        // newest five remain in order.
        Services.LogService.Instance.LineAdded += line => _dispatcher.TryEnqueue(() =>
        {
            LogPreviewLines.Add(line);
            while (LogPreviewLines.Count > 5) LogPreviewLines.RemoveAt(0);
        });
    }

    /// <summary>加载配置并填充界面。</summary>
    public async Task InitializeAsync()
    {
        // Read before the config load, so the directory is shown even when LoadAsync throws.
        MinecraftDirectory = _configService.MinecraftDirectory;
        try
        {
            var config = await _configService.LoadAsync();
            GameVersion = config.GameVersion ?? "未知";
            Status = "就绪";
        }
        catch (Exception ex)
        {
            GameVersion = "未知";
            Status = "配置错误：" + ex.Message;
            Services.LogService.Instance.Log("配置加载失败：" + ex.Message);
        }
        // Checked whatever the config load did; it picks the version button's text and target
        // page.
        HasAnyVersion = _configService.GetInstalledVersions().Count > 0;
        // These three refreshes are fire-and-forget. Each catches its own errors or reports them
        // through the dispatcher, and InitializeAsync returns without waiting for them.
        _ = RefreshServerStatusAsync();
        _ = RefreshVersionTagsAsync();
        _ = RefreshJavaSummaryAsync();
        // Replaces the preview with the last five lines logged so far, queued after the LineAdded
        // handler's pending additions, so neither those nor an earlier initialize repeat a line.
        var recent = Services.LogService.Instance.Lines.TakeLast(5).ToList();
        _dispatcher.TryEnqueue(() =>
        {
            LogPreviewLines.Clear();
            foreach (var line in recent) LogPreviewLines.Add(line);
        });
    }

    /// <summary>查询服务器状态。</summary>
    public async Task RefreshServerStatusAsync()
    {
        // These placeholders are set before the query awaits; the final values come through the
        // dispatcher once QueryAsync returns.
        ServerStatusText = "正在检测...";
        ServerPlayersText = "-- / --";
        var settings = _settingsService.Load();
        var status = await ServerStatusService.Instance.QueryAsync(settings.ServerHost, settings.ServerPort);
        _dispatcher.TryEnqueue(() =>
        {
            ServerOnline = status.Online;
            ServerStatusText = status.Online ? $"在线 · {status.LatencyMs}ms" : "离线或无法连接";
            // The count is shown only when the server is online and reports a non-negative player
            // count; for example 3 of 20 becomes "3 / 20", and any other case shows "-- / --".
            ServerPlayersText = status.Online && status.PlayersOnline >= 0
                ? $"{status.PlayersOnline} / {status.PlayersMax}" : "-- / --";
            ServerMotdText = status.Motd;
            ServerVersionName = status.VersionName;
        });
    }

    /// <summary>刷新版本标签（Loader / Java / Mod）——优先复用已落盘信息，失败就地容错。</summary>
    private async Task RefreshVersionTagsAsync()
    {
        LoaderTagText = ModTagText = JavaTagText = "";
        var version = GameVersion;
        // The placeholder "未知" set on config failure counts as no version, so no tags are
        // computed.
        if (string.IsNullOrEmpty(version) || version == "未知") return;
        var versionDir = Path.Combine(_configService.MinecraftDirectory, "versions", version);

        // Loader：从版本 ID 中解析
        var fabricIdx = version.IndexOf("fabric-", StringComparison.OrdinalIgnoreCase);
        // The text after the first "fabric-", matched case-insensitively, becomes the loader tag;
        // for example "1.20.1-fabric-0.15.0" gives "Fabric 0.15.0".
        if (fabricIdx >= 0) LoaderTagText = "Fabric " + version[(fabricIdx + "fabric-".Length)..];

        // Mod：仅统计文件数，不解析
        var modsDir = Path.Combine(versionDir, "mods");
        if (Directory.Exists(modsDir))
        {
            // Only top-level .jar files in the version's own mods folder are counted; with no jars
            // the Mod tag stays empty and hidden.
            var modCount = Directory.EnumerateFiles(modsDir, "*.jar").Count();
            if (modCount > 0) ModTagText = $"{modCount} 个 Mod";
        }

        // Java：对比本机最大 Java 主版本号
        try
        {
            var versionJson = await VersionParserService.Instance.ParseAsync(version);
            // A version JSON without a Java requirement yields 0, and the early return leaves the
            // Java tag empty.
            var required = versionJson.JavaVersion?.MajorVersion ?? 0;
            if (required <= 0) return;
            // Stays 0 if detection throws or no version string starts with digits, so then only
            // the runtime folder check can mark Java as ready.
            int localMax = 0;
            try
            {
                foreach (var java in await JavaService.Instance.DetectAsync())
                {
                    // The major number is the leading digit run of the version string; for example
                    // "17.0.8" gives 17, and the largest such number wins.
                    if (int.TryParse(new string(java.Version.TakeWhile(char.IsDigit).ToArray()), out var major) && major > localMax)
                        localMax = major;
                }
            }
            catch { /* 容错 */ }
            // A runtime folder named after the required component, under the Minecraft directory,
            // also counts as having the required Java.
            var hasRuntimeFolder = !string.IsNullOrEmpty(versionJson.JavaVersion?.Component)
                && Directory.Exists(Path.Combine(_configService.MinecraftDirectory, "runtime", versionJson.JavaVersion!.Component!));
            // For example, required 17 with a local maximum of 21 gives "Java 17 已就绪"; required 21
            // with a maximum of 17 and no runtime folder gives "需要 Java 21".
            var javaTag = localMax >= required || hasRuntimeFolder ? $"Java {required} 已就绪" : $"需要 Java {required}";
            _dispatcher.TryEnqueue(() => JavaTagText = javaTag);
        }
        catch (Exception ex) { LogService.Instance.Log("读取版本 Java 需求失败：" + ex.Message); }
    }

    /// <summary>刷新 Java 概览（后台静默更新，失败不阻塞界面）。</summary>
    private async Task RefreshJavaSummaryAsync()
    {
        try
        {
            var list = await JavaService.Instance.DetectAsync();
            // Versions are reduced to their leading digits, deduplicated as strings and sorted
            // numerically from high to low; for example 21, 17 and 17 show as "21、17".
            var majors = list.Select(j => new string(j.Version.TakeWhile(char.IsDigit).ToArray()))
                             .Where(s => int.TryParse(s, out _)).Distinct().OrderByDescending(int.Parse).ToList();
            _dispatcher.TryEnqueue(() => JavaSummaryText = majors.Count > 0
                ? "已找到 Java " + string.Join("、", majors)
                : "未检测到本机 Java，启动时将自动下载所需运行时");
        }
        catch (Exception ex) { _dispatcher.TryEnqueue(() => JavaSummaryText = "Java 检测失败：" + ex.Message); }
    }

    private async Task LaunchAsync()
    {
        // Saved before the launch steps overwrite Status, so that a successful launch can restore
        // the earlier text.
        var previousStatus = Status;
        IsLaunching = true;
        _launchCts = new CancellationTokenSource();
        try
        {
            Config config;
            // The config is reloaded on each launch, so a version chosen since InitializeAsync is
            // used and shown.
            try { config = await _configService.LoadAsync(); GameVersion = config.GameVersion ?? "未知"; }
            catch (Exception ex) { Status = "配置错误：" + ex.Message; return; }

            // The checks run in a fixed order: config, directory, account, token, Java path. The
            // first failure sets Status and returns, and the finally block still clears
            // IsLaunching.
            if (!_configService.IsMinecraftDirectoryValid())
            {
                Status = "未找到 .minecraft 目录：" + _configService.MinecraftDirectory;
                return;
            }

            var account = _authService.CurrentAccount;
            if (account == null)
            {
                Status = "尚未登录账户，请前往“账户”页添加或切换账户";
                return;
            }

            // 微软正版账户：启动前校验/刷新令牌（本地账户无需刷新）
            if (account.Type == AccountType.Microsoft)
            {
                Status = "正在检查账户令牌...";
                // Only Microsoft accounts go through EnsureValidAsync; when it throws, the launch
                // stops and the exception message is shown.
                try { await _authService.EnsureValidAsync(account); }
                catch (Exception ex) { Status = "账户令牌刷新失败：" + ex.Message; return; }
            }

            var settings = _settingsService.Load();
            // An empty effective Java path stops the launch here, before any LaunchOptions is
            // built.
            var javaPath = settings.EffectiveJavaPath;
            if (string.IsNullOrEmpty(javaPath))
            {
                Status = "未配置 Java 路径，请前往“设置”页配置";
                return;
            }

            // Version comes from the config loaded above. Memory, priority and resource-check
            // values come from the settings loaded just before this. Extra JVM and game arguments
            // are always passed empty.
            var options = new LaunchOptions
            {
                Version = config.GameVersion!,
                Account = account,
                JavaPath = javaPath,
                MinMemoryMB = settings.EffectiveMinMemoryMB,
                MaxMemoryMB = settings.EffectiveMaxMemoryMB,
                ExtraJvmArgs = "",
                ExtraGameArgs = "",
                GamePriority = settings.GamePriority,
                CheckResources = settings.CheckResources
            };

            // The token comes from the source created for this run. Status, progress and game
            // running state arrive meanwhile through the event handlers set up in the constructor.
            var launched = await _launchService.LaunchAsync(options, _launchCts.Token);
            // When the launch returns false, Status keeps the last text the launch service
            // reported.
            if (launched) Status = previousStatus;     // 启动成功，状态栏回到"就绪"等默认值
        }
        catch (Exception ex)
        {
            Status = "启动失败：" + ex.Message;
            Services.LogService.Instance.Log($"启动失败：{ex}");
        }
        finally
        {
            // The source is disposed and nulled before IsLaunching is cleared, so a new launch
            // enabled by that change gets a fresh source.
            _launchCts?.Dispose();
            _launchCts = null;
            IsLaunching = false;
        }
    }
}

/*
 * Backs a settings page for choosing a Java runtime, memory limits, theme and game process
 * priority, and stores them through the settings service. Each property setter calls
 * ScheduleAutoSave, which waits 400 ms and then writes a freshly loaded settings object overlaid
 * with the current values, applies the theme and briefly shows a save hint. Load and the Java
 * detection paths assign properties while _suppressAutoSave is true, so restoring or auto-picking
 * values does not save. Detection results come back through the dispatcher queue captured at
 * construction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using System.Windows.Input;
using MelleTec.Models;
using MelleTec.Services;

namespace MelleTec.ViewModels;

public class SettingsViewModel : ViewModelBase
{
    private readonly SettingsService _settingsService = SettingsService.Instance;
    private readonly JavaService _javaService = JavaService.Instance;
    /// <summary>
    /// Background continuations use this queue to touch bound properties and DetectedJavaList on
    /// the UI thread.
    /// </summary>
    private readonly DispatcherQueue _dispatcher;
    /// <summary>
    /// Replaced on each scheduled save; cancelling the previous source drops a save still in its
    /// 400 ms wait.
    /// </summary>
    private System.Threading.CancellationTokenSource? _autoSaveCts;
    /// <summary>
    /// Cancelled when a newer hint is shown, so an older timer cannot clear it early.
    /// </summary>
    private System.Threading.CancellationTokenSource? _hintCts;
    /// <summary>
    /// While true, setters still change values and raise notifications, but ScheduleAutoSave
    /// returns at once.
    /// </summary>
    private bool _suppressAutoSave;

    public ObservableCollection<JavaInfo> DetectedJavaList { get; } = new();

    private JavaInfo? _selectedJava;
    /// <summary>
    /// A real change refreshes JavaPathDisplay and schedules a save, which stores the selected Path
    /// as JavaPath.
    /// </summary>
    public JavaInfo? SelectedJava
    {
        get => _selectedJava;
        set
        {
            if (SetProperty(ref _selectedJava, value))
            {
                OnPropertyChanged(nameof(JavaPathDisplay));
                ScheduleAutoSave();
            }
        }
    }

    public string JavaPathDisplay => SelectedJava?.Path ?? "未配置";

    private double _minMemoryMB = 1024;
    public double MinMemoryMB
    {
        get => _minMemoryMB;
        set { if (SetProperty(ref _minMemoryMB, value)) ScheduleAutoSave(); }
    }

    private double _maxMemoryMB = 4096;
    public double MaxMemoryMB
    {
        get => _maxMemoryMB;
        set { if (SetProperty(ref _maxMemoryMB, value)) ScheduleAutoSave(); }
    }

    private bool _autoMemory;
    /// <summary>开启后，最大内存自动取系统物理内存的一半（上限 16 GB）。</summary>
    public bool AutoMemory
    {
        get => _autoMemory;
        set
        {
            if (SetProperty(ref _autoMemory, value))
            {
                OnPropertyChanged(nameof(ManualMemoryEnabled));
                OnPropertyChanged(nameof(ManualMemoryOpacity));
                OnPropertyChanged(nameof(AutoMemoryHint));
                ScheduleAutoSave();
            }
        }
    }

    /// <summary>自定义内存开关：自动模式下禁用手动输入框。</summary>
    public bool ManualMemoryEnabled => !AutoMemory;
    /// <summary>
    /// Dims the manual inputs to 45% opacity while AutoMemory is on.
    /// </summary>
    public double ManualMemoryOpacity => AutoMemory ? 0.45 : 1;

    /// <summary>
    /// Recomputed on each read: a fresh settings copy is loaded, AutoMemory is forced on that copy
    /// only and its AutoMaxMemoryMB is shown. The copy is never saved, so the hint shows the
    /// automatic value even in manual mode.
    /// </summary>
    public string AutoMemoryHint
    {
        get
        {
            var snap = SettingsService.Instance.Load();
            snap.AutoMemory = true;
            return $"自动模式：将分配 {snap.AutoMaxMemoryMB:0} MB（物理内存的一半，上限 16 GB）";
        }
    }

    public IReadOnlyList<string> Themes { get; } = new[] { "跟随系统", "亮色", "暗色" };

    private string _theme = "跟随系统";
    public string Theme
    {
        get => _theme;
        set { if (SetProperty(ref _theme, value)) ScheduleAutoSave(); }
    }

    public IReadOnlyList<string> Priorities { get; } = GameProcessPriority.Options;

    private string _gamePriority = "普通";
    public string GamePriority
    {
        get => _gamePriority;
        set { if (SetProperty(ref _gamePriority, value)) ScheduleAutoSave(); }
    }

    private bool _isDetecting;
    /// <summary>
    /// DetectJavaCommand's can-execute check returns false while this is true.
    /// </summary>
    public bool IsDetecting
    {
        get => _isDetecting;
        private set => SetProperty(ref _isDetecting, value);
    }

    private string _saveHint = "";
    /// <summary>保存提示文字（空文字表示隐藏）。</summary>
    public string SaveHint
    {
        get => _saveHint;
        private set => SetProperty(ref _saveHint, value);
    }

    public ICommand DetectJavaCommand { get; }

    public SettingsViewModel()
    {
        // A thread without a dispatcher queue gets none here, so the view model must be built on
        // the UI thread that owns the view.
        _dispatcher = DispatcherQueue.GetForCurrentThread();
        DetectJavaCommand = new AsyncRelayCommand(DetectJavaAsync, () => !IsDetecting);
    }

    /// <summary>从配置加载各项设置（加载过程不触发自动保存）。</summary>
    public void Load()
    {
        // Suppression is cleared in finally, so a failed load still leaves auto-save working.
        // SelectedJava is not restored here; the detection methods choose it.
        _suppressAutoSave = true;
        try
        {
            var settings = _settingsService.Load();
            MinMemoryMB = settings.MinMemoryMB;
            MaxMemoryMB = settings.MaxMemoryMB;
            AutoMemory = settings.AutoMemory;
            Theme = settings.Theme;
            GamePriority = settings.GamePriority;
        }
        finally
        {
            _suppressAutoSave = false;
        }
    }

    private void ScheduleAutoSave()
    {
        if (_suppressAutoSave) return;
        // Changing MinMemoryMB and then MaxMemoryMB within 400 ms cancels the first wait, so one
        // save runs and carries both values.
        _autoSaveCts?.Cancel();
        _autoSaveCts = new System.Threading.CancellationTokenSource();
        _ = AutoSaveLoopAsync(_autoSaveCts.Token);
    }

    private async Task AutoSaveLoopAsync(System.Threading.CancellationToken token)
    {
        try { await Task.Delay(400, token); } catch (OperationCanceledException) { return; }
        // Catches a cancel that arrives after the delay has already completed.
        if (token.IsCancellationRequested) return;
        await DoSaveAsync();
    }

    private async Task DoSaveAsync()
    {
        try
        {
            // Starting from a freshly loaded object keeps stored fields this view model does not
            // edit.
            var settings = _settingsService.Load();
            // With nothing selected, the stored path is kept rather than cleared.
            settings.JavaPath = SelectedJava?.Path ?? settings.JavaPath;
            settings.MinMemoryMB = MinMemoryMB;
            settings.MaxMemoryMB = MaxMemoryMB;
            settings.AutoMemory = AutoMemory;
            settings.Theme = Theme;
            settings.GamePriority = GamePriority;
            await _settingsService.SaveAsync(settings);
            // The theme is applied only after a successful save; a failure skips this and the hint
            // and is only logged.
            App.ApplyTheme(Theme);
            ShowSavedHint();
        }
        catch (Exception ex)
        {
            LogService.Instance.Log("自动保存设置失败：" + ex.Message);
        }
    }

    private void ShowSavedHint()
    {
        SaveHint = "✓ 已自动保存";
        // Each save restarts the two-second countdown; the cancelled timer returns without
        // clearing.
        _hintCts?.Cancel();
        _hintCts = new System.Threading.CancellationTokenSource();
        var token = _hintCts.Token;
        // The delay runs on the thread pool, so the clear is posted back through the dispatcher.
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(2000, token); } catch (OperationCanceledException) { return; }
            _dispatcher.TryEnqueue(() => SaveHint = "");
        });
    }

    public async Task DetectJavaAsync()
    {
        IsDetecting = true;
        try
        {
            var list = await _javaService.DetectAsync();
            // DetectedJavaList is rebuilt inside this callback, which may run after the finally
            // block has already reset IsDetecting.
            _dispatcher.TryEnqueue(() =>
            {
                PopulateAndSelect(list);
                if (DetectedJavaList.Count == 0)
                    LogService.Instance.Log("未检测到任何 Java 安装，请手动指定 javaw.exe / java.exe 路径。");
                else
                    LogService.Instance.Log($"检测到 {DetectedJavaList.Count} 个 Java 安装。");
            });
        }
        catch (Exception ex)
        {
            _dispatcher.TryEnqueue(() => LogService.Instance.Log("Java 检测失败：" + ex.Message));
        }
        finally
        {
            IsDetecting = false;
        }
    }

    /// <summary>
    /// Unlike DetectJavaAsync, this does not touch IsDetecting and weighs the stored path against
    /// the detected runtimes itself.
    /// </summary>
    public async Task DetectJavaOnStartupAsync()
    {
        try
        {
            var list = await _javaService.DetectAsync();
            _dispatcher.TryEnqueue(() =>
            {
                try
                {
                    DetectedJavaList.Clear();
                    foreach (var j in list) DetectedJavaList.Add(j);

                    var settings = _settingsService.Load();
                    bool savedJavaInvalid = string.IsNullOrWhiteSpace(settings.JavaPath) ||
                                            !System.IO.File.Exists(settings.JavaPath);

                    // Paths compare case-insensitively, so C:\Java\bin\javaw.exe matches
                    // c:\java\bin\JAVAW.EXE.
                    var match = DetectedJavaList.FirstOrDefault(
                        j => string.Equals(j.Path, settings.JavaPath, System.StringComparison.OrdinalIgnoreCase));

                    // Each branch below selects with suppression on, so the choice never starts
                    // the debounced auto-save.
                    _suppressAutoSave = true;
                    if (match != null)
                    {
                        SelectedJava = match;            // ✅ 使用已保存且有效的路径
                        _suppressAutoSave = false;
                    }
                    else
                    {
                        if (!savedJavaInvalid)
                        {
                            // 保存路径存在但检测列表里没有对应版本 → 仍优先保留用户配置
                            // The saved path still exists on disk but is not among the detected
                            // runtimes, so it is added as the manual entry and selected; auto-save
                            // is suppressed, so settings are left as they were.
                            SetManualJavaPath(settings.JavaPath);
                            _suppressAutoSave = false;
                        }
                        else
                        {
                            // 首次运行：随便选第一个并写入
                            var first = DetectedJavaList.FirstOrDefault();
                            // Covers a blank or missing stored path: the first detected runtime is
                            // chosen, or null when the list is empty.
                            SelectedJava = first;
                            _suppressAutoSave = false;
                            if (first != null)
                            {
                                settings.JavaPath = first.Path;
                                // Only this branch writes, via a fire-and-forget SaveAsync that
                                // changes just JavaPath on the loaded settings.
                                _ = _settingsService.SaveAsync(settings);
                                LogService.Instance.Log($"启动时自动检测到 Java，已选择：{first.Version} ({first.Path})");
                            }
                        }
                    }

                    if (DetectedJavaList.Count > 0)
                        LogService.Instance.Log($"启动检测到 {DetectedJavaList.Count} 个 Java 安装。");
                }
                catch (Exception ex)
                {
                    LogService.Instance.Log("启动 Java 检测处理失败：" + ex.Message);
                }
            });
        }
        catch (Exception ex)
        {
            LogService.Instance.Log("启动 Java 检测失败：" + ex.Message);
        }
    }

    private void PopulateAndSelect(List<JavaInfo> list)
    {
        DetectedJavaList.Clear();
        foreach (var item in list) DetectedJavaList.Add(item);

        // 如果之前未手动选，优先选记忆中的路径
        var saved = _settingsService.Load().JavaPath;
        // A null or blank saved path fails File.Exists, so the else branch picks a
        // case-insensitive match or the first entry.
        _suppressAutoSave = true;
        // A stored path that exists is selected, added as the manual entry when detection did not
        // list it; else the first entry, else null when nothing was found. Suppression keeps this
        // automatic choice from saving.
        if (System.IO.File.Exists(saved)) SetManualJavaPath(saved);
        else SelectedJava = DetectedJavaList.FirstOrDefault(j =>
                           string.Equals(j.Path, saved, System.StringComparison.OrdinalIgnoreCase))
                       ?? DetectedJavaList.FirstOrDefault();
        _suppressAutoSave = false;
    }

    /// <summary>
    /// Outside suppression, the resulting selection schedules a save that stores this path.
    /// </summary>
    public void SetManualJavaPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        var item = new JavaInfo { Path = path, Version = "手动配置" };
        // A path already listed is reselected instead of added twice, keeping its detected
        // Version.
        var existing = DetectedJavaList.FirstOrDefault(j =>
            string.Equals(j.Path, path, System.StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            SelectedJava = existing;
        }
        else
        {
            // Otherwise the path joins the list as a manual entry and becomes the selection.
            DetectedJavaList.Add(item);
            SelectedJava = item;
        }
    }
}

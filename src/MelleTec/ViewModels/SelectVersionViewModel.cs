using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using MelleTec.Services;
using Microsoft.UI.Xaml;

namespace MelleTec.ViewModels;

/// <summary>“选择版本”页中的一个已安装版本卡片。</summary>
public class InstalledVersionItem : ViewModelBase
{
    public string Id { get; init; } = "";
    public string SizeText { get; init; } = "";
    public string LoaderLabel { get; init; } = "";
    public string MinecraftVersion { get; init; } = "";
    public int ModCount { get; init; }
    public string ModsText => $"{ModCount} 个 Mod";
    /// <summary>
    /// Hidden for zero mods, including when the mods folder is missing or unreadable.
    /// </summary>
    public Visibility ModsVisibility => ModCount > 0 ? Visibility.Visible : Visibility.Collapsed;

    private bool _isCurrent;
    /// <summary>是否为当前版本（config.json 的 GameVersion）。</summary>
    public bool IsCurrent
    {
        get => _isCurrent;
        // CurrentVisibility is derived from IsCurrent, so it is notified with it.
        set { if (SetProperty(ref _isCurrent, value)) OnPropertyChanged(nameof(CurrentVisibility)); }
    }

    public Visibility CurrentVisibility => IsCurrent ? Visibility.Visible : Visibility.Collapsed;

    private bool _isSelected;
    /// <summary>是否为页面上选中的卡片。</summary>
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
}

/// <summary>“选择版本”页的视图模型：列出已安装版本，设为当前版本或删除选中的版本。</summary>
public class SelectVersionViewModel : ViewModelBase
{
    private readonly ConfigService _configService = ConfigService.Instance;

    public ObservableCollection<InstalledVersionItem> Versions { get; } = new();

    private InstalledVersionItem? _selectedVersion;
    public InstalledVersionItem? SelectedVersion { get => _selectedVersion; private set => SetProperty(ref _selectedVersion, value); }

    private string _status = "";
    public string Status { get => _status; private set => SetProperty(ref _status, value); }

    /// <summary>设为当前版本命令。</summary>
    public ICommand SelectCommand { get; }

    public SelectVersionViewModel()
    {
        SelectCommand = new AsyncRelayCommand(SelectAsync);
    }

    /// <summary>重新读取 versions 目录，当前版本带“当前”标记。</summary>
    public async Task LoadAsync()
    {
        try
        {
            // A failure anywhere in the config read or the folder walk leaves the old list and
            // only updates Status.
            var current = (await _configService.LoadAsync()).GameVersion;
            // Sizes and mod counts walk the version folders, so they are read off the UI thread.
            var items = await Task.Run(() => _configService.GetInstalledVersions().Select(id => new InstalledVersionItem
            {
                Id = id,
                SizeText = GetSizeText(Path.Combine(_configService.VersionsDirectory, id)),
                LoaderLabel = _configService.GetVersionLoaderLabel(id),
                MinecraftVersion = _configService.GetVersionMinecraftVersion(id),
                ModCount = CountMods(Path.Combine(_configService.VersionsDirectory, id, "mods")),
                IsCurrent = string.Equals(id, current, StringComparison.OrdinalIgnoreCase),
            }).ToList());
            // The collection changes only after the await, back on the caller's context.
            Versions.Clear();
            foreach (var item in items) Versions.Add(item);
            // The cards are new objects, so an old selection no longer points into the list.
            SelectedVersion = null;
            Status = items.Count == 0 ? "尚未安装任何版本，请前往“下载”页安装" : $"共 {items.Count} 个版本，右键版本可进入版本管理";
        }
        catch (Exception ex)
        {
            Status = "读取版本列表失败：" + ex.Message;
            LogService.Instance.Log($"读取版本列表失败：{ex}");
        }
    }

    /// <summary>选中一张版本卡片（只改变选中状态，不改当前版本）。</summary>
    public void SelectCard(InstalledVersionItem item)
    {
        foreach (var v in Versions) v.IsSelected = v == item;
        SelectedVersion = item;
    }

    /// <summary>删除选中的版本；删的是当前版本时改用剩余版本中的一个，然后刷新列表。</summary>
    public async Task DeleteAsync()
    {
        if (SelectedVersion is not { } item) return;
        // The version page's view model holds the delete and current-version rules; it is reused
        // so both pages behave the same.
        var manager = new VersionManageViewModel();
        await manager.LoadAsync(item.Id);
        // On failure the manager's Status says why and the list stays as it was.
        if (!await manager.DeleteAsync()) { Status = manager.Status; return; }
        // Reloading shows any current version the manager chose; Status is set afterwards because
        // LoadAsync overwrites it.
        await LoadAsync();
        Status = $"已删除版本：{item.Id}";
    }

    private async Task SelectAsync()
    {
        if (SelectedVersion is not { } item) { Status = "请先选择一个版本"; return; }
        var manager = new VersionManageViewModel();
        await manager.LoadAsync(item.Id);
        // Only the flags change; the list is not reloaded.
        if (await manager.SetCurrentAsync())
            foreach (var v in Versions) v.IsCurrent = v == item;
        Status = manager.Status;
    }

    private static string GetSizeText(string dir)
    {
        try
        {
            // A missing folder or an unreadable file shows "--" rather than a partial size.
            var total = new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            // Rounded to whole megabytes: 157286400 bytes shows as 150 MB.
            return $"{total / 1024.0 / 1024.0:F0} MB";
        }
        catch { return "--"; }
    }

    private static int CountMods(string modsDir)
    {
        // Only top-level .jar files count; a missing or unreadable folder counts as 0.
        try { return Directory.Exists(modsDir) ? Directory.EnumerateFiles(modsDir, "*.jar").Count() : 0; }
        catch { return 0; }
    }
}

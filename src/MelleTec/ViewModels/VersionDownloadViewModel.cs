/*
 * Drives a download page whose sidebar switches between game versions, official packs and Modrinth
 * search for mods, resource packs, shaders and modpacks. SelectedSection and PackSource decide
 * which panels are visible and which Modrinth project type is queried, and changing either one
 * closes an open detail view. A search runs through SearchModrinthAsync or the page buttons into
 * FetchPageAsync, which reads the three filter selections and fills SearchResults.
 * OpenDetailsAsync then groups one project's versions by game version so a file can be picked and
 * saved. IsSearching keeps search, paging, details and one-click install from starting while
 * another of them runs, and Status is the one text line that every operation reports to. LoadAsync
 * fills the vanilla list that RebuildFilterOptions reads for its game-version choices.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using MelleTec.Models;
using MelleTec.Services;
using System.IO;

namespace MelleTec.ViewModels
{
    /// <summary>版本下载页的 ViewModel。</summary>
    public class VersionDownloadViewModel : ViewModelBase
    {
        private readonly DispatcherQueue _dispatcher;
        private readonly VersionDownloadService _downloadService = VersionDownloadService.Instance;
        /// <summary>
        /// Read by RepoInfo on every get to name the configured vanilla download source.
        /// </summary>
        private readonly SettingsService _settingsService = SettingsService.Instance;

        /// <summary>当前侧边栏分类：Game / Mod / Resourcepack / Shader / Pack。</summary>
        private string _selectedSection = "Game";

        /// <summary>当前所在分类。</summary>
        public string SelectedSection
        {
            get => _selectedSection;
            private set
            {
                // SetProperty returns true only when the value really changes, so setting the same
                // section again raises none of the dependent properties.
                if (SetProperty(ref _selectedSection, value))
                {
                    OnPropertyChanged(nameof(GameVisible));
                    OnPropertyChanged(nameof(PackVisible));
                    OnPropertyChanged(nameof(ContentVisible));
                    OnPropertyChanged(nameof(PackSearchVisible));
                    OnPropertyChanged(nameof(PackSourceBarVisible));
                    OnPropertyChanged(nameof(ContentHeaderText));
                    OnPropertyChanged(nameof(IsModSection));
                    OnPropertyChanged(nameof(IsPackSection));
                    OnPropertyChanged(nameof(VersionFilterVisible));
                }
            }
        }

        /// <summary>游戏版本视图可见性（仅游戏分类显示）。</summary>
        public Visibility GameVisible => SelectedSection == "Game" ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>官方版本视图（整合包页选“官方版本”时）。</summary>
        public Visibility PackVisible => (SelectedSection == "Pack" && PackSource == "official") ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>搜索功能区域（整合包页选“来自 Modrinth”时）。</summary>
        public Visibility PackSearchVisible => (SelectedSection == "Pack" && PackSource == "modrinth") ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>整合包来源切换栏（仅整合包页显示）。</summary>
        public Visibility PackSourceBarVisible => SelectedSection == "Pack" ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>搜索结果区域（模组/资源包/光影，或整合包页选来自 Modrinth 时显示）。</summary>
        public Visibility ContentVisible => (SelectedSection is "Mod" or "Resourcepack" or "Shader" || PackSearchVisible == Visibility.Visible) ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>搜索结果头部标题，随分类变化。</summary>
        public string ContentHeaderText => SelectedSection switch
        {
            "Resourcepack" => "资源包",
            "Shader" => "光影",
            "Pack" => "整合包",
            _ => "模组"
        };

        /// <summary>是否为模组分类。</summary>
        public bool IsModSection => SelectedSection == "Mod";
        /// <summary>是否为整合包分类。</summary>
        public bool IsPackSection => SelectedSection == "Pack";

        /// <summary>版本筛选下拉框可见性（仅整合包时隐藏）。</summary>
        public Visibility VersionFilterVisible => IsPackSection ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>从侧边栏切换分类（同步更新筛选下拉框，不触发搜索）。</summary>
        public void SetSection(string section)
        {
            // Null or empty is ignored. Any other unknown string is accepted and falls to the
            // defaults: no panel visible, header "模组", project type "mod".
            if (string.IsNullOrEmpty(section)) return;
            SelectedSection = section;
            // Closed first so a project opened under the previous section does not stay on screen
            // under the new one.
            CloseDetails();
            // Resets all three filter selections to their defaults, so filter choices made in one
            // section are not carried into the next.
            RebuildFilterOptions();
        }

        /// <summary>切换到指定侧边栏项，并在模组/资源包/光影/整合包搜索时加载搜索结果。</summary>
        public async Task EnterSectionAsync(string section)
        {
            SetSection(section);
            // Tests the argument rather than the property. The official pack view is filled by
            // LoadAsync, so that case does no search.
            if (section is "Mod" or "Resourcepack" or "Shader" || (section == "Pack" && PackSource == "modrinth"))
            {
                // If a search is already running this call returns at once. The project-type check
                // in FetchPageAsync then fetches the new section's first page instead.
                await SearchModrinthAsync();
            }
        }

        private string _packSource = "official";
        /// <summary>整合包来源：official / modrinth。</summary>
        public string PackSource
        {
            get => _packSource;
            private set
            {
                if (SetProperty(ref _packSource, value))
                {
                    OnPropertyChanged(nameof(PackVisible));
                    OnPropertyChanged(nameof(PackSearchVisible));
                    OnPropertyChanged(nameof(ContentVisible));
                    OnPropertyChanged(nameof(SelectionsAreModrinth));
                    CloseDetails();
                }
            }
        }

        /// <summary>当前选择是否为 Modrinth 来源（区分“浏览”按钮的含义）。</summary>
        public bool SelectionsAreModrinth => PackSource == "modrinth";

        /// <summary>从整合包页面的来源标签切换（不触发侧边栏分类切换）。</summary>
        public void SetPackSource(string source)
        {
            // Anything other than "modrinth", null included, becomes "official".
            PackSource = source == "modrinth" ? "modrinth" : "official";
            // Not awaited. FetchPageAsync catches its own errors and shows them in Status, so
            // nothing escapes this call. The search also runs when the source was already
            // "modrinth".
            if (PackSource == "modrinth") _ = SearchModrinthAsync();
            // 切回官方版本时保留已加载的原版版本列表，不重新加载
        }

        /// <summary>
        /// Label is what the drop-down shows and Value is what the search sends; an empty Value
        /// means no filter. ToString returns Label so a drop-down with no item template shows the
        /// label.
        /// </summary>
        public sealed record FilterOption(string Label, string Value)
        {
            public override string ToString() => Label;
        }

        public ObservableCollection<FilterOption> FilterCategories { get; } = new();
        public ObservableCollection<FilterOption> FilterVersions { get; } = new();
        public ObservableCollection<FilterOption> FilterLoaders { get; } = new();

        private FilterOption _filterCategory;
        public FilterOption FilterCategory { get => _filterCategory; set => SetProperty(ref _filterCategory, value); }

        private FilterOption _filterVersion;
        public FilterOption FilterVersion { get => _filterVersion; set => SetProperty(ref _filterVersion, value); }

        private FilterOption _filterLoader;
        public FilterOption FilterLoader { get => _filterLoader; set => SetProperty(ref _filterLoader, value); }

        /// <summary>根据当前分类和选择的游戏版本，重建筛选下拉选项。</summary>
        private void RebuildFilterOptions()
        {
            // Each list is cleared and refilled, and its selection is then reset to a fixed entry,
            // so the previous choice is lost.
            FilterCategories.Clear();
            FilterCategories.Add(new("全部类别", ""));
            // The category values differ per project type; an unknown section gets the mod list.
            var cats = CurrentProjectType switch
            {
                "resourcepack" => new[] { ("16x","16x"), ("32x","32x"), ("64x","64x"), ("128x","128x"), ("256x","256x"), ("真实","realistic"), ("简洁","simplistic"), ("主题","themed"), ("字体","fonts"), ("界面","gui") },
                "shader" => new[] { ("幻想","fantasy"), ("真实","realistic"), ("半写实","semi-realistic"), ("卡通","cartoon"), ("低配","low"), ("中配","medium"), ("高配","high"), ("原版风","vanilla-like") },
                "modpack" => new[] { ("冒险","adventure"), ("挑战","challenge"), ("战斗","combat"), ("科技","technology"), ("魔法","magic"), ("任务","quests"), ("轻量","lightweight"), ("多人","multiplayer"), ("优化","optimization") },
                _ => new[] { ("优化","optimization"), ("辅助","utility"), ("科技","technology"), ("魔法","magic"), ("冒险","adventure"), ("世界生成","worldgen"), ("装饰","decoration"), ("库","library") }
            };
            foreach (var (label, value) in cats)
                FilterCategories.Add(new(label, value));
            // Index 0 is always "全部类别" with an empty value, meaning no category filter.
            FilterCategory = FilterCategories[0];

            FilterVersions.Clear();
            FilterVersions.Add(new("全部版本", ""));
            // The current game version goes in second, so it can be preselected below. The current
            // version is also skipped from the release list so it does not appear twice.
            if (!string.IsNullOrEmpty(CurrentGameVersion))
                FilterVersions.Add(new($"当前版本（{CurrentGameVersion}）", CurrentGameVersion));
            // Only releases are listed, and Take(30) runs before the skip of the current version.
            // For example, with current "1.20.1" among the 30 newest releases, the list holds the
            // all-versions entry, the current entry and 29 releases, 31 entries in all.
            foreach (var v in _allVanilla.Where(v => v.Category == "正式版").Take(30))
            {
                if (v.Id == CurrentGameVersion) continue;
                FilterVersions.Add(new(v.Id, v.Id));
            }
            // When a current version exists it sits at index 1, so the search starts filtered to
            // it; otherwise index 0 (all versions) is chosen.
            FilterVersion = (FilterVersions.Count > 1 && !string.IsNullOrEmpty(CurrentGameVersion))
                ? FilterVersions[1]
                : FilterVersions[0];

            // The loader list is the same for every section, but FetchPageAsync sends the loader
            // only for mods.
            FilterLoaders.Clear();
            FilterLoaders.Add(new("全部加载器", ""));
            FilterLoaders.Add(new("Fabric", "fabric"));
            FilterLoaders.Add(new("Forge", "forge"));
            FilterLoaders.Add(new("NeoForge", "neoforge"));
            FilterLoaders.Add(new("Quilt", "quilt"));
            FilterLoader = FilterLoaders[0];
        }

        /// <summary>当前侧边栏分类对应的 Modrinth 项目类型。</summary>
        private string CurrentProjectType => SelectedSection switch
        {
            "Resourcepack" => "resourcepack",
            "Shader" => "shader",
            "Pack" => "modpack",
            _ => "mod"
        };

        /// <summary>分页状态。</summary>
        private const int PageSize = 20;
        /// <summary>
        /// Zero-based page number; the request offset is _pageIndex * PageSize.
        /// </summary>
        private int _pageIndex;
        /// <summary>
        /// Total matches reported by the last successful page; it is zero before any search.
        /// </summary>
        private int _totalHits;

        /// <summary>分页文本。</summary>
        public string PageText => _totalHits > 0 ? $"{_pageIndex + 1} / {Math.Max(1, (int)Math.Ceiling(_totalHits / (double)PageSize))}" : "";

        /// <summary>
        /// Worked example with 45 hits: page count is ceil(45 / 20) = 3, and PageText on the first
        /// page reads "1 / 3".
        /// </summary>
        public bool CanPrevPage => _pageIndex > 0;
        /// <summary>
        /// True while the next page's first item is still below the total. With 45 hits, index 1
        /// gives 40 &lt; 45, so a next page exists; index 2 gives 60, so it does not.
        /// </summary>
        public bool CanNextPage => (_pageIndex + 1) * PageSize < _totalHits;

        /// <summary>下一页。</summary>
        public async Task NextPageAsync()
        {
            // The index is moved before the fetch because FetchPageAsync builds its offset from
            // it.
            if (!CanNextPage || IsSearching) return;
            _pageIndex++;
            await FetchPageAsync();
        }

        /// <summary>上一页。</summary>
        public async Task PrevPageAsync()
        {
            // Same guard as NextPageAsync, so the index never goes below zero.
            if (!CanPrevPage || IsSearching) return;
            _pageIndex--;
            await FetchPageAsync();
        }

        private string _searchQuery = "";
        /// <summary>Modrinth 搜索关键词。</summary>
        public string SearchQuery { get => _searchQuery; set => SetProperty(ref _searchQuery, value); }

        /// <summary>
        /// Cleared and refilled by each fetched page; OpenDetailsAsync and the translation code
        /// read the items held here.
        /// </summary>
        public ObservableCollection<ModrinthProjectItem> SearchResults { get; } = new();

        private ModrinthProjectItem? _selectedProject;
        /// <summary>在搜索结果中选中的项目。</summary>
        public ModrinthProjectItem? SelectedProject { get => _selectedProject; set => SetProperty(ref _selectedProject, value); }

        private bool _isSearching;
        /// <summary>是否正在搜索或安装。</summary>
        public bool IsSearching { get => _isSearching; private set { if (SetProperty(ref _isSearching, value)) { OnPropertyChanged(nameof(CanPrevPage)); OnPropertyChanged(nameof(CanNextPage)); } } }

        /// <summary>当前选中的版本文件夹名。</summary>
        public string CurrentVersionFolder { get; private set; } = "";

        /// <summary>当前选中版本对应的 Minecraft 版本号。</summary>
        public string CurrentGameVersion { get; private set; } = "";

        /// <summary>当前选中版本是否带模组加载器。</summary>
        public bool CurrentVersionHasLoader => CurrentLoader != null;

        /// <summary>当前选中版本使用的模组加载器（如 fabric/forge）。</summary>
        public string? CurrentLoader
        {
            get
            {
                // The loader is inferred only from the version folder name, in lower case. For
                // example, "1.20.1-NeoForge" yields "neoforge" and "1.20.1" yields null.
                var folder = CurrentVersionFolder.ToLowerInvariant();
                // neoforge 包含 forge 子串，必须先判断
                if (folder.Contains("neoforge")) return "neoforge";
                if (folder.Contains("fabric")) return "fabric";
                if (folder.Contains("quilt")) return "quilt";
                if (folder.Contains("forge")) return "forge";
                return null;
            }
        }

        /// <summary>读取当前选择的版本及其 Minecraft 版本号。</summary>
        public async Task RefreshCurrentVersionAsync()
        {
            try
            {
                // Any failure while loading the config is swallowed and treated as no selected
                // version.
                var config = await ConfigService.Instance.LoadAsync();
                CurrentVersionFolder = config.GameVersion ?? "";
            }
            catch { CurrentVersionFolder = ""; }
            // The folder and game-version properties are plain auto-properties that raise nothing,
            // so the changes are announced by hand below, together with the values derived from
            // the folder.
            CurrentGameVersion = string.IsNullOrEmpty(CurrentVersionFolder) ? "" : ConfigService.Instance.GetVersionMinecraftVersion(CurrentVersionFolder);
            OnPropertyChanged(nameof(CurrentVersionFolder));
            OnPropertyChanged(nameof(CurrentGameVersion));
            OnPropertyChanged(nameof(CurrentLoader));
            OnPropertyChanged(nameof(CurrentVersionHasLoader));
        }

        /// <summary>从 Modrinth 搜索项目。</summary>
        public async Task SearchModrinthAsync()
        {
            // A call made while a search or install is running is dropped, not queued.
            if (IsSearching) return;
            // A new search always starts from the first page, whatever page was shown before.
            _pageIndex = 0;
            await FetchPageAsync();
        }

        /// <summary>拉取当前页数据。</summary>
        private async Task FetchPageAsync()
        {
            // Set before the request so paging, details and new searches are refused until the
            // finally block.
            IsSearching = true;
            Status = "正在搜索...";
            try
            {
                var projectType = CurrentProjectType;
                // The version filter is hidden for modpacks, so they are searched across all versions.
                var gameVersion = projectType == "modpack" ? "" : FilterVersion?.Value ?? "";
                // Loader is null for every project type except mods, which leaves the loader
                // unfiltered.
                var loader = projectType == "mod" ? FilterLoader?.Value : null;
                var category = FilterCategory?.Value ?? "";
                // The offset is the page number times the page size. For example, page index 2
                // asks for items 40 to 59.
                var (results, totalHits) = await ModrinthService.Instance.SearchPagedAsync(
                    SearchQuery.Trim(), projectType, gameVersion, loader, _pageIndex * PageSize, PageSize, category);
                // The section changed while this page was fetched, and its own search was skipped:
                // its first page is fetched in place of these results.
                if (projectType != CurrentProjectType) { _pageIndex = 0; await FetchPageAsync(); return; }
                // Results are replaced, not appended. IsTranslated is reset because the new items
                // are untranslated.
                SearchResults.Clear();
                foreach (var r in results) SearchResults.Add(r);
                IsTranslated = false;
                _totalHits = totalHits;
                OnPropertyChanged(nameof(PageText));
                OnPropertyChanged(nameof(CanPrevPage));
                OnPropertyChanged(nameof(CanNextPage));
                var versionName = string.IsNullOrEmpty(gameVersion) ? "全部版本" : gameVersion;
                // With no version filter the message names "全部版本" instead of an empty string.
                Status = totalHits == 0 ? $"没有找到符合条件（{versionName}）的项目" : $"共 {totalHits} 个项目";
            }
            catch (Exception ex)
            {
                // On failure the previous results, total and page text stay as they were.
                Status = $"搜索失败：{ex.Message}";
                LogService.Instance.Log($"Modrinth 搜索失败：{ex}");
            }
            finally
            {
                IsSearching = false;
            }
        }

        /// <summary>详情页的版本地区（游戏版本分组）列表。</summary>
        public ObservableCollection<VersionGroup> ProjectVersionGroups { get; } = new();
        /// <summary>当前选中分组下的文件列表。</summary>
        public ObservableCollection<ModrinthVersionItem> GroupFiles { get; } = new();

        /// <summary>
        /// Setting this refills GroupFiles from the group and selects that group's first file; null
        /// empties the files and leaves no file chosen.
        /// </summary>
        private VersionGroup? _selectedVersionGroup;
        /// <summary>选中的版本地区。</summary>
        public VersionGroup? SelectedVersionGroup
        {
            get => _selectedVersionGroup;
            set
            {
                if (!SetProperty(ref _selectedVersionGroup, value)) return;
                GroupFiles.Clear();
                if (value != null) foreach (var f in value.Files) GroupFiles.Add(f);
                SelectedProjectVersion = GroupFiles.FirstOrDefault();
            }
        }

        private ModrinthVersionItem? _selectedProjectVersion;
        /// <summary>选中的要下载的文件。</summary>
        public ModrinthVersionItem? SelectedProjectVersion { get => _selectedProjectVersion; set => SetProperty(ref _selectedProjectVersion, value); }

        private bool _isDetailOpen;
        /// <summary>当前是否处于详情状态（替换列表区）。</summary>
        public bool IsDetailOpen
        {
            get => _isDetailOpen;
            // The title and description are raised here as well, because they read
            // SelectedProject, which is set just before the detail view opens.
            private set { if (SetProperty(ref _isDetailOpen, value)) { OnPropertyChanged(nameof(ListVisible)); OnPropertyChanged(nameof(DetailVisible)); OnPropertyChanged(nameof(DetailTitleText)); OnPropertyChanged(nameof(DetailDescriptionText)); } }
        }

        /// <summary>搜索结果列表可见性（详情打开时收起）。</summary>
        public Visibility ListVisible => IsDetailOpen ? Visibility.Collapsed : Visibility.Visible;
        /// <summary>详情区可见性（详情打开时显示）。</summary>
        public Visibility DetailVisible => IsDetailOpen ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>详情标题。</summary>
        public string DetailTitleText => SelectedProject?.DisplayTitle ?? "";
        /// <summary>详情描述。</summary>
        public string DetailDescriptionText => SelectedProject?.DisplayDescription ?? "";

        /// <summary>
        /// Each OpenDetailsAsync call takes a new number from this counter, so a reply that arrives
        /// late can tell it is no longer the newest request.
        /// </summary>
        private int _detailsRequest;

        /// <summary>打开详情并异步加载项目的全部版本地区（网络状况可能导致较慢，不阻塞界面）。</summary>
        public async Task OpenDetailsAsync(ModrinthProjectItem project)
        {
            // Refused while a search or install is running. This call does not set IsSearching
            // itself, so searching stays possible while versions load.
            if (project == null || IsSearching) return;
            SelectedProject = project;
            IsDetailOpen = true;
            // Old groups are cleared before the await so the previous project's versions never
            // show under the new title.
            ProjectVersionGroups.Clear();
            GroupFiles.Clear();
            SelectedVersionGroup = null;
            Status = "正在获取版本列表...";
            // The counter is bumped before the network call; the check after it compares against
            // the value taken here.
            var request = ++_detailsRequest;
            try
            {
                var versions = await ModrinthService.Instance.GetVersionsAsync(project.ProjectId);
                // A later opening, or closing, of the details leaves this answer unused.
                if (request != _detailsRequest || !IsDetailOpen) return;
                // 按游戏版本分组，使列表能根据“选择地区”显示对应版本的文件
                var groups = new Dictionary<string, VersionGroup>(StringComparer.OrdinalIgnoreCase);
                // One version file can support several game versions, so it is added to every
                // matching group. Keys ignore case, so game versions that differ only in case
                // share one group.
                foreach (var v in versions)
                    foreach (var gv in v.GameVersions)
                    {
                        if (!groups.TryGetValue(gv, out var group))
                        {
                            group = new VersionGroup { GameVersion = gv, Tag = IsSnapshotVersion(gv) ? "快照" : "正式版" };
                            groups[gv] = group;
                        }
                        group.Files.Add(v);
                    }
                // Sorted descending, so the newest game version comes first and is preselected
                // below.
                foreach (var g in groups.Values.OrderByDescending(g => g, Comparer<VersionGroup>.Create(CompareGameVersions)))
                    ProjectVersionGroups.Add(g);
                // Selecting the first group also selects its first file through the
                // SelectedVersionGroup setter.
                SelectedVersionGroup = ProjectVersionGroups.FirstOrDefault();
                Status = ProjectVersionGroups.Count == 0 ? "该项目没有可用版本" : $"共 {ProjectVersionGroups.Count} 个游戏版本，选择版本与文件后点“浏览”保存位置";
            }
            catch (Exception ex)
            {
                // The detail view stays open with empty lists; only the status shows the error.
                Status = $"获取版本列表失败：{ex.Message}";
                LogService.Instance.Log($"获取版本列表失败：{ex}");
            }
        }

        /// <summary>根据游戏版本号判断是否为快照/预览版。</summary>
        private static bool IsSnapshotVersion(string version)
        {
            var v = version.ToLowerInvariant();
            // Matches weekly-style ids such as "23w13a" through the pattern, and pre-releases such
            // as "1.20-pre1" through "-pre". "1.20.1" matches none of the tests.
            return v.Contains("snapshot") || v.Contains("-pre") || v.Contains("-rc") || Regex.IsMatch(v, @"^\d+w\d+[a-z]");
        }

        /// <summary>版本比较器（新版本排前面）：先按版本号段从高到低，再把正式版排在快照前。</summary>
        private static int CompareGameVersions(VersionGroup a, VersionGroup b)
        {
            // Every run of digits becomes one number, and a run too large for int counts as 0. For
            // example, "1.20.1" gives [1, 20, 1].
            static int[] Parts(string v) => Regex.Matches(v, @"\d+").Select(m => int.TryParse(m.Value, out var n) ? n : 0).ToArray();
            var pa = Parts(a.GameVersion);
            var pb = Parts(b.GameVersion);
            // The shorter list is padded with zeros. So "1.20" against "1.20.1" compares 0 with 1
            // at the third place, and "1.20.1" counts as newer.
            for (var i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                var x = i < pa.Length ? pa[i] : 0;
                var y = i < pb.Length ? pb[i] : 0;
                if (x != y) return x.CompareTo(y);
            }
            // Reached only when all numbers are equal. For example, "1.20-pre1" and "1.20.1" both
            // give [1, 20, 1]; the release scores 1 and the snapshot 0, so the release sorts first
            // in the descending order.
            var ta = a.Tag == "快照" ? 0 : 1;
            var tb = b.Tag == "快照" ? 0 : 1;
            return ta.CompareTo(tb);
        }

        /// <summary>关闭详情。</summary>
        public void CloseDetails()
        {
            // The early return makes the call cheap from the section and source setters, which
            // call it on every change.
            if (!IsDetailOpen) return;
            IsDetailOpen = false;
            ProjectVersionGroups.Clear();
            GroupFiles.Clear();
            // Setting the group to null already empties GroupFiles. The explicit file reset below
            // also covers the case where the group was already null.
            SelectedVersionGroup = null;
            SelectedProjectVersion = null;
        }

        /// <summary>把选中的版本文件下载到指定目录。</summary>
        public async Task InstallSelectedVersionToFolderAsync(string targetFolder)
        {
            // Nothing happens without a chosen file or a folder; no status is shown in that case.
            if (SelectedProjectVersion == null || string.IsNullOrEmpty(targetFolder)) return;
            Status = "正在下载...";
            try
            {
                // Progress<T> posts each report to the context it was created on, so Status is
                // updated from the UI thread when this runs there.
                var progress = new Progress<string>(s => Status = s);
                await ModrinthService.Instance.DownloadVersionFileAsync(SelectedProjectVersion, targetFolder, progress);
                Status = $"已保存到：{targetFolder}";
                LogService.Instance.Log($"已下载 {SelectedProjectVersion.FileName} 到 {targetFolder}");
            }
            catch (Exception ex)
            {
                Status = $"下载失败：{ex.Message}";
                LogService.Instance.Log($"下载版本文件失败：{ex}");
            }
        }

        /// <summary>默认下载目录（模组用当前版本的 mods 文件夹，其余用对应默认子目录）。</summary>
        public string GetDefaultTargetFolder()
        {
            // Mods go to the version's own mods folder only when the folder name shows a loader
            // and that folder already exists. For example, with "1.20.1-fabric" the result is
            // versions/1.20.1-fabric/mods under the game directory.
            var mc = ConfigService.Instance.MinecraftDirectory;
            if (CurrentProjectType == "mod" && CurrentVersionHasLoader && !string.IsNullOrEmpty(CurrentVersionFolder))
            {
                var mods = Path.Combine(mc, "versions", CurrentVersionFolder, "mods");
                if (Directory.Exists(mods)) return mods;
            }
            var sub = CurrentProjectType switch
            {
                "resourcepack" => "resourcepacks",
                "shader" => "shaderpacks",
                "modpack" => "",
                _ => "mods"
            };
            // A modpack maps to the empty subfolder, so the game root itself is returned. The
            // directory is created if missing, which changes nothing when it already exists.
            var path = sub.Length == 0 ? mc : Path.Combine(mc, sub);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>安装当前选中的 Modrinth 项目到对应的 Minecraft 目录。</summary>
        public async Task InstallSelectedProjectAsync()
        {
            if (SelectedProject == null || IsSearching) return;

            // A modpack is saved to the game root, as GetDefaultTargetFolder does.
            var projectType = SelectedSection switch
            {
                "Resourcepack" => "resourcepack",
                "Shader" => "shader",
                "Pack" => "modpack",
                _ => "mod"
            };
            // The empty name for modpacks makes Path.Combine below return the game root unchanged.
            var targetDirName = projectType switch
            {
                "resourcepack" => "resourcepacks",
                "shader" => "shaderpacks",
                "modpack" => "",
                _ => "mods"
            };
            var targetDir = System.IO.Path.Combine(ConfigService.Instance.MinecraftDirectory, targetDirName);

            // Taken like a search, so paging, new searches and details are refused until the
            // install ends.
            IsSearching = true;
            Status = "正在安装...";
            try
            {
                var progress = new Progress<string>(s => Status = s);
                // The current game version and loader are passed so the service can choose a file
                // for them. The returned count is shown in the status.
                var count = await ModrinthService.Instance.InstallLatestAsync(
                    SelectedProject, projectType, targetDir,
                    CurrentGameVersion, CurrentLoader, progress);
                Status = $"已安装到 {targetDirName}（{count} 个文件）";
                LogService.Instance.Log($"已安装 {SelectedProject.Title} 到 {targetDirName}（{count} 个文件）");
            }
            catch (Exception ex)
            {
                Status = $"安装失败：{ex.Message}";
                LogService.Instance.Log($"安装 {SelectedProject.Title} 失败：{ex}");
            }
            finally
            {
                IsSearching = false;
            }
        }

        private bool _isTranslating;
        /// <summary>是否正在翻译。</summary>
        public bool IsTranslating { get => _isTranslating; private set => SetProperty(ref _isTranslating, value); }

        private bool _isTranslated;
        /// <summary>当前是否显示翻译结果（否则显示原文）。</summary>
        public bool IsTranslated
        {
            get => _isTranslated;
            private set { if (SetProperty(ref _isTranslated, value)) OnPropertyChanged(nameof(TranslateButtonText)); }
        }

        /// <summary>翻译按钮文字，随状态切换。</summary>
        public string TranslateButtonText => IsTranslated ? "显示原文" : "翻译";

        /// <summary>翻译（或切回原文）当前搜索结果的描述。</summary>
        public async Task TranslateSearchResultsAsync()
        {
            // Ignored while a translation runs or when there is nothing to translate.
            if (IsTranslating || SearchResults.Count == 0) return;

            // The second press undoes the first: ApplyTranslation is given nulls on every item and
            // the results are marked untranslated.
            if (IsTranslated)
            {
                foreach (var item in SearchResults)
                    item.ApplyTranslation(null, null);
                IsTranslated = false;
                Status = "已显示原文";
                return;
            }

            IsTranslating = true;
            Status = "正在翻译...";
            try
            {
                // 只翻译描述；项目名保持原文
                var items = SearchResults.ToList();
                var descriptions = items.Select(i => i.Description).ToList();
                var translations = await TranslationService.Instance.TranslateBatchToChineseAsync(descriptions);

                // Translations are paired with items by index, bounded by the shorter list. A null
                // or empty translation leaves that item's description as it was.
                for (int i = 0; i < items.Count && i < translations.Count; i++)
                {
                    var d = translations[i];
                    if (d is { Length: > 0 }) items[i].ApplyTranslation(null, d);
                }
                // Set even when some descriptions came back empty, so the button switches to
                // "显示原文".
                IsTranslated = true;
                Status = "翻译完成，点击“显示原文”可切换回原文";
            }
            catch (Exception ex)
            {
                Status = $"翻译失败：{ex.Message}";
                LogService.Instance.Log($"翻译失败：{ex}");
            }
            finally
            {
                IsTranslating = false;
            }
        }

        public ObservableCollection<DownloadableVersion> Packs { get; } = new ObservableCollection<DownloadableVersion>();

        /// <summary>版本大类，决定版本列表右侧显示哪些版本。</summary>
        private string _vanillaCategory = "正式版";
        /// <summary>当前选中的版本大类。</summary>
        public string VanillaCategory { get => _vanillaCategory; private set => SetProperty(ref _vanillaCategory, value); }

        /// <summary>切换版本大类并刷新右侧可下载版本。</summary>
        public void SetVanillaCategory(string category)
        {
            // Empty input or the category already shown does nothing, so the current selection
            // survives.
            if (string.IsNullOrEmpty(category) || category == VanillaCategory) return;
            VanillaCategory = category;
            ApplyVanillaFilter();
        }

        /// <summary>原始的全部原版版本（作为筛选源）。</summary>
        private readonly List<DownloadableVersion> _allVanilla = new List<DownloadableVersion>();
        /// <summary>按当前版本大类筛选后显示的可下载版本。</summary>
        public ObservableCollection<DownloadableVersion> VanillaVersions { get; } = new ObservableCollection<DownloadableVersion>();

        /// <summary>
        /// Rebuilds the visible list from _allVanilla and clears the selection, since the old
        /// choice may not belong to the new category.
        /// </summary>
        private void ApplyVanillaFilter()
        {
            VanillaVersions.Clear();
            foreach (var v in _allVanilla.Where(v => v.Category == VanillaCategory))
                VanillaVersions.Add(v);
            SelectedVanillaVersion = null;
            OnPropertyChanged(nameof(VanillaVersions));
        }

        private DownloadableVersion? _selectedPack;
        /// <summary>当前右侧选中的整合包版本。</summary>
        public DownloadableVersion? SelectedPack { get => _selectedPack; set { if (SetProperty(ref _selectedPack, value)) OnPropertyChanged(nameof(CanDownloadPack)); } }
        /// <summary>选中的整合包是否可以下载。</summary>
        public bool CanDownloadPack => SelectedPack?.CanDownload ?? false;

        private DownloadableVersion? _selectedVanillaVersion;
        /// <summary>当前右侧选中的原版版本。</summary>
        public DownloadableVersion? SelectedVanillaVersion
        {
            get => _selectedVanillaVersion;
            set { if (SetProperty(ref _selectedVanillaVersion, value)) OnPropertyChanged(nameof(CanDownloadVanilla)); }
        }
        /// <summary>选中的原版版本是否可以下载。</summary>
        public bool CanDownloadVanilla => SelectedVanillaVersion?.CanDownload ?? false;

        private bool _isDownloading;
        /// <summary>当前是否正在下载。</summary>
        public bool IsDownloading { get => _isDownloading; private set => SetProperty(ref _isDownloading, value); }

        private string _status = "就绪";
        /// <summary>状态文本。</summary>
        public string Status { get => _status; private set { if (SetProperty(ref _status, value)) OnPropertyChanged(nameof(StatusVisibility)); } }
        public Visibility StatusVisibility => string.IsNullOrEmpty(Status) ? Visibility.Collapsed : Visibility.Visible;

        public string RepoInfo
        {
            get
            {
                // Read from settings on every get; "mojang" names the official source and any
                // other value the mirror. LoadAsync raises this before each reload.
                var src = _settingsService.Load().VanillaDownloadSource == "mojang" ? "Mojang 官方" : "BMCLAPI 镜像";
                return $"官方版本下载源：{src}（可在“网络设置”中切换）。";
            }
        }

        public ICommand RefreshCommand { get; }

        public VersionDownloadViewModel()
        {
            // Captures the dispatcher of the constructing thread, so the view model is expected to
            // be built on the UI thread.
            _dispatcher = DispatcherQueue.GetForCurrentThread();
            // The refresh command simply reruns LoadAsync.
            RefreshCommand = new AsyncRelayCommand(LoadAsync);
        }

        /// <summary>加载可下载的版本列表。</summary>
        public async Task LoadAsync()
        {
            // All lists are emptied before the request, so after a failure they stay empty instead
            // of showing old data.
            Packs.Clear();
            _allVanilla.Clear();
            VanillaVersions.Clear();

            try
            {
                OnPropertyChanged(nameof(RepoInfo));
                Status = "正在获取版本列表...";
                // 记录当前选择的版本，用于识别已下载的版本
                try
                {
                    // Same reading as RefreshCurrentVersionAsync, but no change events are raised.
                    // The value is needed only by RebuildFilterOptions below.
                    var cfg = await ConfigService.Instance.LoadAsync();
                    CurrentVersionFolder = cfg.GameVersion ?? "";
                }
                catch { CurrentVersionFolder = ""; }
                CurrentGameVersion = string.IsNullOrEmpty(CurrentVersionFolder) ? "" : ConfigService.Instance.GetVersionMinecraftVersion(CurrentVersionFolder);

                var list = await _downloadService.GetVersionListAsync();
                foreach (var v in list)
                {
                    if (v.DownloadUrl.StartsWith("vanilla://", StringComparison.OrdinalIgnoreCase))
                        _allVanilla.Add(v);
                    else
                        Packs.Add(v);
                }

                ApplyVanillaFilter();
                // Must follow the vanilla list fill, because the game-version filter is built from
                // _allVanilla.
                RebuildFilterOptions();
                // Success leaves an empty status, which hides the status area.
                Status = "";
            }
            catch (Exception ex)
            {
                Status = $"获取版本列表失败：{ex.Message}";
                LogService.Instance.Log($"获取版本列表失败：{ex}");
            }
        }

        /// <summary>
        /// Lets the view show its own messages through the same status line.
        /// </summary>
        public void SetStatus(string text) => Status = text;

        /// <summary>开始下载所选版本。</summary>
        public async Task<bool> DownloadAsync(DownloadableVersion version, IProgress<DownloadProgress>? progress = null, CancellationToken? cancellationToken = null, Action<string>? onStatus = null)
        {
            // Null or a version that cannot be downloaded returns false without touching
            // IsDownloading.
            if (version == null || !version.CanDownload)
            {
                Status = "请先选择一个可下载的版本。";
                return false;
            }

            IsDownloading = true;
            try
            {
                Status = $"正在下载版本 {version.Id}...";
                // The progress, cancellation token and status callback are handed on to the
                // download service.
                await _downloadService.DownloadVersionAsync(version, progress, cancellationToken, onStatus);

                // The lists are reloaded after a download so the new version's state is shown. The
                // current version is then re-read because the download sets it as current. The
                // reload clears the status, so the completion message follows it.
                await LoadAsync();
                // Raises the current-version properties that LoadAsync sets without notifying.
                await RefreshCurrentVersionAsync();
                Status = $"版本 {version.Id} 下载完成，已设为当前版本";
                return true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is reported on its own and does not count as a failure message.
                Status = "下载已取消";
                LogService.Instance.Log("下载已取消。");
                return false;
            }
            catch (Exception ex)
            {
                Status = $"下载失败：{ex.Message}";
                LogService.Instance.Log($"下载版本失败：{ex}");
                return false;
            }
            finally
            {
                // Cleared whatever the outcome, including cancellation.
                IsDownloading = false;
            }
        }
    }
}

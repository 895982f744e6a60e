/*
 * Hosts the launcher's main window, in which the item selected in a navigation view decides which
 * page the content frame shows. Each page receives one of the view models that are created once
 * with the window. The constructor loads the XAML, applies the saved theme, resizes the window and
 * selects the first menu item. It then subscribes to the main view model's navigation requests and
 * starts Java detection and a delayed update check without awaiting either. Selection changes,
 * view-model requests and NavigateTo all lead by tag to NavigateFrame, while NavView_Loaded shows
 * the main page directly. Connect fills NavView and ContentFrame while the XAML loads, so both are
 * set once InitializeComponent returns.
 */
using global::System;
using global::System.CodeDom.Compiler;
using global::System.Runtime.InteropServices;
using global::WinRT;
using global::System.Collections.Generic;
using global::System.Linq;
using global::Microsoft.UI;
using global::Microsoft.UI.Windowing;
using global::Microsoft.UI.Xaml;
using global::Microsoft.UI.Xaml.Controls;
using global::Microsoft.UI.Xaml.Markup;
using global::Microsoft.UI.Xaml.Media;
using global::System.Runtime.InteropServices.WindowsRuntime;
using global::WinRT.MelleTecVtableClasses;
using MelleTec.Services;
using MelleTec.ViewModels;
using MelleTec.Views;

namespace MelleTec
{
    /// <summary>
    /// 尖塔启动器主窗口（侧边导航）。
    /// </summary>
    [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.Markup.IComponentConnector")]
    [global::WinRT.WinRTExposedType(typeof(global::WinRT.MelleTecVtableClasses.MelleTec_Views_NetworkPage_NetworkPage_obj1_BindingsWinRTTypeDetails))]
    public sealed class MainWindow : global::Microsoft.UI.Xaml.Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        /// <summary>
        /// Each view model lives as long as the window and is passed again on every navigation, so
        /// a page that is visited again gets the same instance and any state it held.
        /// </summary>
        private readonly global::MelleTec.ViewModels.MainViewModel _mainViewModel = new global::MelleTec.ViewModels.MainViewModel();
        private readonly global::MelleTec.ViewModels.AccountViewModel _accountViewModel = new global::MelleTec.ViewModels.AccountViewModel();
        private readonly global::MelleTec.ViewModels.SelectVersionViewModel _selectVersionViewModel = new global::MelleTec.ViewModels.SelectVersionViewModel();
        private readonly global::MelleTec.ViewModels.VersionDownloadViewModel _versionDownloadViewModel = new global::MelleTec.ViewModels.VersionDownloadViewModel();
        private readonly global::MelleTec.ViewModels.NetworkViewModel _networkViewModel = new global::MelleTec.ViewModels.NetworkViewModel();
        private readonly global::MelleTec.ViewModels.SettingsViewModel _settingsViewModel = new global::MelleTec.ViewModels.SettingsViewModel();
        private readonly global::MelleTec.ViewModels.LogViewModel _logViewModel = new global::MelleTec.ViewModels.LogViewModel();

        /// <summary>
        /// Assigned in Connect while InitializeComponent loads the XAML, and null before then.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2604")]
        private global::Microsoft.UI.Xaml.Controls.NavigationView NavView;
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2604")]
        private global::Microsoft.UI.Xaml.Controls.Frame ContentFrame;

        /// <summary>
        /// Once set, InitializeComponent returns at once, so the XAML is loaded at most once per
        /// window.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2604")]
        private bool _contentLoaded;

        /// <summary>
        /// InitializeComponent must run first, because the theme, resize and NavView lines below
        /// use objects created by the XAML.
        /// </summary>
        public MainWindow()
        {
            this.InitializeComponent();

            // 按设置应用亮/暗主题
            var theme = global::MelleTec.Services.SettingsService.Instance.Load().Theme;
            // If the window content is not a FrameworkElement, no theme is applied. Any theme
            // string other than the two listed, null included, gives ElementTheme.Default.
            // App.ApplyTheme uses the same mapping.
            if (this.Content is global::Microsoft.UI.Xaml.FrameworkElement root)
                root.RequestedTheme = theme switch
                {
                    "亮色" => global::Microsoft.UI.Xaml.ElementTheme.Light,
                    "暗色" => global::Microsoft.UI.Xaml.ElementTheme.Dark,
                    _ => global::Microsoft.UI.Xaml.ElementTheme.Default,
                };

            // 设置窗口初始大小
            var appWindow = global::Microsoft.UI.Windowing.AppWindow.GetFromWindowId(
                global::Microsoft.UI.Win32Interop.GetWindowIdFromWindow(global::WinRT.Interop.WindowNative.GetWindowHandle(this)));
            // The AppWindow is found through the native window handle and its window id. If none
            // is found, the null-conditional skips the resize to 1000 wide by 720 high.
            appWindow?.Resize(new global::Windows.Graphics.SizeInt32(1000, 720));

            // 默认选中首页
            NavView.SelectedItem = NavView.MenuItems[0];

            // 响应二级页面的导航请求
            _mainViewModel.NavigateRequested += (tag) =>
            {
                // Only NavigationViewItem entries in MenuItems are searched, and Tag is compared
                // ignoring case, so a request for "settings" selects the item tagged "Settings".
                // An unknown tag, or an item whose Tag is not a string, leaves the selection
                // unchanged.
                var item = NavView.MenuItems.OfType<global::Microsoft.UI.Xaml.Controls.NavigationViewItem>()
                    .FirstOrDefault(i => string.Equals(i.Tag as string, tag, StringComparison.OrdinalIgnoreCase));
                if (item != null) NavView.SelectedItem = item; // 选中后自动触发 SelectionChanged -> NavigateFrame
            };

            // 启动时检测本机 Java 环境
            _settingsViewModel.DetectJavaOnStartupAsync();

            // 启动后自动检查更新（失败仅记录日志）
            _ = CheckUpdatesOnStartupAsync();
        }

        /// <summary>
        /// Started from the constructor and its task discarded. It waits 4000 ms and then asks
        /// UpdateService for update info, where null means there is nothing to show. Any exception,
        /// including one from the prompt, is logged and swallowed, so the discarded task never ends
        /// faulted.
        /// </summary>
        private async System.Threading.Tasks.Task CheckUpdatesOnStartupAsync()
        {
            try
            {
                await System.Threading.Tasks.Task.Delay(4000);
                var info = await global::MelleTec.Services.UpdateService.Instance.CheckAsync();
                if (info is null) return;
                // The prompt needs a XamlRoot. If the content is not a FrameworkElement or is not
                // yet attached to one, the prompt is skipped without a message.
                if (this.Content is not global::Microsoft.UI.Xaml.FrameworkElement root || root.XamlRoot is null) return;
                await global::MelleTec.Views.UpdatePrompt.ShowAsync(root.XamlRoot, info);
            }
            catch (global::System.Exception ex)
            {
                global::MelleTec.Services.LogService.Instance.Log($"启动检查更新失败：{ex.Message}");
            }
        }

        #region 程序集生成的帮助程序

        /// <summary>
        /// Shows MainPage with the shared main view model as soon as the navigation view loads,
        /// without going through the selection.
        /// </summary>
        private void NavView_Loaded(global::System.Object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            ContentFrame.Navigate(typeof(MelleTec.Views.MainPage), _mainViewModel);
        }

        /// <summary>公开导航方法供其他元素请求切换到指定页面。</summary>
        public void NavigateTo(string tag)
        {
            // Uses the same case-insensitive tag lookup as the NavigateRequested handler, and an
            // unknown tag does nothing.
            var item = NavView.MenuItems.OfType<global::Microsoft.UI.Xaml.Controls.NavigationViewItem>()
                .FirstOrDefault(i => string.Equals(i.Tag as string, tag, StringComparison.OrdinalIgnoreCase));
            if (item == null) return;
            // Assigning the item that is already selected is not a selection change, so that case
            // calls NavigateFrame itself and reloads the page.
            if (NavView.SelectedItem == item)
                NavigateFrame((string)item.Tag);
            else
                NavView.SelectedItem = item; // 触发 SelectionChanged -> NavigateFrame
        }

        /// <summary>
        /// Turns a tag into a page type and passes the matching view model as the navigation
        /// parameter. About gets no parameter. The cases are case-sensitive, so a menu item's Tag
        /// must match them exactly; an unmatched tag leaves the frame as it is.
        /// </summary>
        private void NavigateFrame(string tag)
        {
            switch (tag)
            {
                case "Main": ContentFrame.Navigate(typeof(MelleTec.Views.MainPage), _mainViewModel); break;
                case "Account": ContentFrame.Navigate(typeof(MelleTec.Views.AccountPage), _accountViewModel); break;
                case "Select": ContentFrame.Navigate(typeof(MelleTec.Views.SelectVersionPage), _selectVersionViewModel); break;
                case "Download": ContentFrame.Navigate(typeof(MelleTec.Views.VersionDownloadPage), _versionDownloadViewModel); break;
                case "Network": ContentFrame.Navigate(typeof(MelleTec.Views.NetworkPage), _networkViewModel); break;
                case "Settings": ContentFrame.Navigate(typeof(MelleTec.Views.SettingsPage), _settingsViewModel); break;
                case "Log": ContentFrame.Navigate(typeof(MelleTec.Views.LogPage), _logViewModel); break;
                case "About": ContentFrame.Navigate(typeof(MelleTec.Views.AboutPage)); break;
            }
        }

        private void NavView_SelectionChanged(global::Microsoft.UI.Xaml.Controls.NavigationView sender, global::Microsoft.UI.Xaml.Controls.NavigationViewSelectionChangedEventArgs args)
        {
            // A selection that is not a NavigationViewItem, such as null, or an item whose Tag is
            // not a string, causes no navigation.
            if (args.SelectedItem is NavigationViewItem item && item.Tag is string tag)
                NavigateFrame(tag);
        }

        /// <summary>
        /// InitializeComponent 使用 XAML 加载器来加载此应用程序的 XAML 和分析器数据一起构造组件和
        /// 连接到代码时避免运行时开销。
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2604")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;

            _contentLoaded = true;

            // 先从组件 XAML 加载资源
            global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///MainWindow.xaml");
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator, global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
        }

        /// <summary>
        /// 连接给定事件的事件处理程序。
        /// </summary>
        /// <param name="connectionId">元素的唯一标识符。</param>
        /// <param name="target">要附加事件处理程序的对象。</param>
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2604")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        public void Connect(int connectionId, object target)
        {
            // Id 2 is the navigation view, which also gets its selection and loaded handlers, and
            // id 3 is the content frame. Other ids are ignored.
            switch(connectionId)
            {
            case 2:
                this.NavView = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.NavigationView>(target);
                ((global::Microsoft.UI.Xaml.Controls.NavigationView)this.NavView).SelectionChanged += this.NavView_SelectionChanged;
                ((global::Microsoft.UI.Xaml.FrameworkElement)this.NavView).Loaded += this.NavView_Loaded;
                break;
            case 3:
                this.ContentFrame = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Frame>(target);
                break;
            default:
                break;
            }
            // Set after every connection, so a later InitializeComponent call does nothing.
            this._contentLoaded = true;
        }

        /// <summary>
        /// 获取给定 connectionId 的绑定连接器。
        /// </summary>
        /// <param name="connectionId">要检索其绑定连接器的元素的唯一标识符。</param>
        /// <param name="target">为绑定连接器返回的元素。</param>
        /// <returns>绑定连接器，用于 connectionId（如果有）。</returns>
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2604")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
        {
            // Always returns null, so no element of this window gets a binding connector.
            global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null;
            return returnValue;
        }

        #endregion

    }
}

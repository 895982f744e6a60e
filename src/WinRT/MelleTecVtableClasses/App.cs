/*
 * Holds the entry point, the App class and the interface table used to expose App to WinRT. Main
 * tries the Windows App SDK bootstrap, ignoring a failure after writing its message to a file, and
 * then sets up ComWrappers. It then starts XAML on a thread that has a dispatcher-queue
 * synchronization context and creates App there. OnLaunched loads saved accounts, then creates and
 * activates the main window and keeps it in a static property that ApplyTheme and other code read.
 * XAML type metadata queries are passed on to a XamlMetaDataProvider created on first use.
 */
using global::System;
using global::Microsoft.UI.Xaml.Markup;
using global::System.CodeDom.Compiler;
using global::Windows.ApplicationModel.Activation;
using global::Microsoft.UI.Xaml;
using global::ABI.Microsoft.UI.Xaml.Markup;
using global::Microsoft.UI.Xaml.Media;
using global::System.Runtime.InteropServices;
using global::WinRT;
using global::MelleTec.MelleTec_XamlTypeInfo;

namespace WinRT.MelleTecVtableClasses
{
    /// <summary>
    /// Named by App's WinRTExposedType attribute. It exposes App to WinRT through two interfaces:
    /// the application overrides, through which launch callbacks such as OnLaunched arrive, and the
    /// XAML metadata provider.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("WinRT.Interop.Generator", "3.0.8.0")]
    internal sealed class MelleTec_AppWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            // A new two-entry array is built on every call.
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.AbiToProjectionVftablePtr
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr
                }
            };
        }
    }
}
namespace MelleTec {
    /// <summary>
    /// 尖塔启动器应用程序类。
    /// </summary>
    [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.IApplicationOverrides")]
    [global::WinRT.WinRTExposedType(typeof(global::WinRT.MelleTecVtableClasses.MelleTec_AppWinRTTypeDetails))]
    public class App : global::Microsoft.UI.Xaml.Application, global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
    {
        /// <summary>
        /// Once set, InitializeComponent returns at once, so App.xaml is loaded at most once.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2604")]
        private bool _contentLoaded;

        /// <summary>
        /// Stays null until the first metadata query, when _AppProvider creates it.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2604")]
        private global::MelleTec.MelleTec_XamlTypeInfo.XamlMetaDataProvider __appProvider;

        /// <summary>
        /// 获取应用程序的主窗口，账户页等需要弹出对话框时要用到。
        /// </summary>
        public static global::Microsoft.UI.Xaml.Window MainWindow { get; private set; }

        /// <summary>
        /// 程序入口点。
        /// </summary>
        [global::System.STAThread]
        static void Main(string[] args)
        {
            // 初始化 Windows App SDK 动态依赖
            try
            {
                // Any exception is caught and startup goes on. The message is written to
                // bootstrap-info.txt in the app's base directory, and a failure of that write is
                // swallowed by the empty catch.
                global::Microsoft.Windows.ApplicationModel.DynamicDependency.Bootstrap.Initialize(
                    0x00020000); // Major 2, Minor 0
            }
            catch (global::System.Exception bsEx)
            {
                // 自包含部署时 Bootstrap 无需外部初始化，失败属正常现象
                try { global::System.IO.File.WriteAllText(global::System.IO.Path.Combine(global::System.AppContext.BaseDirectory, "bootstrap-info.txt"), "Bootstrap 未初始化（自包含模式正常现象）：\n" + bsEx.Message); } catch { }
            }

            // Must come before Application.Start, which creates the WinRT objects that rely on
            // these wrappers.
            global::WinRT.ComWrappersSupport.InitializeComWrappers();
            // The callback runs on the UI thread. Installing a
            // DispatcherQueueSynchronizationContext before App is created makes later awaits, such
            // as those in OnLaunched and MainWindow, resume on that thread.
            global::Microsoft.UI.Xaml.Application.Start((p) => {
                var context = new global::Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(global::Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());
                global::System.Threading.SynchronizationContext.SetSynchronizationContext(context);
                new global::MelleTec.App();
            });
        }

        /// <summary>
        /// 初始化 App 实例。
        /// </summary>
        public App()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// 应用启动后被调用时创建主窗口。
        /// </summary>
        /// <param name="args">启动激活的详细信息和流程。</param>
        protected async override void OnLaunched(global::Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            // A failed account load is only logged. The window is created only after the load has
            // finished or failed, so pages opened at startup see whatever accounts were loaded.
            try { await global::MelleTec.Services.AuthService.Instance.LoadAsync(); }
            catch (global::System.Exception ex) { global::MelleTec.Services.LogService.Instance.Log($"加载账户失败：{ex.Message}"); }
            // Stored before Activate so that ApplyTheme and other code using App.MainWindow find
            // it.
            MainWindow = new global::MelleTec.MainWindow();
            MainWindow.Activate();
        }

        /// <summary>
        /// 按用户选择应用主题（跟随系统 / 亮色 / 暗色）。
        /// </summary>
        public static void ApplyTheme(string theme)
        {
            // Does nothing before OnLaunched has set MainWindow, or when its content is not a
            // FrameworkElement. Otherwise it uses the same string-to-theme mapping as the
            // MainWindow constructor, with unknown strings giving Default.
            if (MainWindow?.Content is not global::Microsoft.UI.Xaml.FrameworkElement root) return;
            root.RequestedTheme = theme switch
            {
                "亮色" => global::Microsoft.UI.Xaml.ElementTheme.Light,
                "暗色" => global::Microsoft.UI.Xaml.ElementTheme.Dark,
                _ => global::Microsoft.UI.Xaml.ElementTheme.Default,
            };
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
            global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///App.xaml");
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator);
        }

        /// <summary>
        /// 获取给定类型的 <see cref="global::Microsoft.UI.Xaml.Markup.IXamlType"/>，管理从类型/属性
        /// 到元数据的映射。
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2604")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        private global::MelleTec.MelleTec_XamlTypeInfo.XamlMetaDataProvider _AppProvider
        {
            get
            {
                // Created on the first query and reused for all later ones.
                if (__appProvider is null)
                {
                    __appProvider = new global::MelleTec.MelleTec_XamlTypeInfo.XamlMetaDataProvider();
                }
                return __appProvider;
            }
        }

        /// <summary>
        /// 获取给定类型的类型信息提供程序，管理从类型/属性中映射
        /// 到元数据的信息。
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2604")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(global::System.Type type)
        {
            // Both GetXamlType overloads and GetXmlnsDefinitions pass the call straight to the
            // shared provider.
            return _AppProvider.GetXamlType(type);
        }
        /// <summary>
        /// 获取给定名称的类型信息提供程序，管理从类型/属性中映射
        /// 到元数据的信息。
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2604")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(string fullName)
        {
            return _AppProvider.GetXamlType(fullName);
        }

        /// <summary>
        /// 获取用于转换 XML 命名空间的 XML 命名空间转换列表。
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2604")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        public global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions()
        {
            return _AppProvider.GetXmlnsDefinitions();
        }
    }
}

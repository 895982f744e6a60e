/*
 * Shows the program version, which is read once from UpdateService when the page is created.
 */
using MelleTec.Services;
using Microsoft.UI.Xaml.Controls;

namespace MelleTec.Views;

/// <summary>关于页：程序名称与版本。</summary>
public sealed partial class AboutPage : Page
{
    public string VersionText { get; } = "版本 " + UpdateService.Instance.CurrentVersion;

    public AboutPage() => InitializeComponent();
}

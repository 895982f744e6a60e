/*
 * Styles and handles version cards: static helpers map a selection flag to border or background
 * brushes, and card events match the sender's string Tag to a view-model version Id. Left clicks
 * select that version, and right taps open its management page.
 */
using System.Linq;
using MelleTec.Services;
using MelleTec.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using FontIcon = Microsoft.UI.Xaml.Controls.FontIcon;
using Windows.UI;
 
namespace MelleTec.Views;

public sealed partial class SelectVersionPage
{
    /// <summary>
    /// Selected brushes share one opaque color, faintly tinted for the background; normal ones are
    /// translucent black.
    /// </summary>
    private static readonly SolidColorBrush SelectedBorderBrush = new(Color.FromArgb(0xFF, 0xE8, 0x79, 0x1E));
    private static readonly SolidColorBrush NormalBorderBrush = new(Color.FromArgb(0x22, 0x00, 0x00, 0x00));
    private static readonly SolidColorBrush SelectedBackgroundBrush = new(Color.FromArgb(0x14, 0xE8, 0x79, 0x1E));
    private static readonly SolidColorBrush NormalBackgroundBrush = new(Color.FromArgb(0x0C, 0x00, 0x00, 0x00));

    public static Brush GetCardBorder(bool isSelected) => isSelected ? SelectedBorderBrush : NormalBorderBrush;
    public static Brush GetCardBackground(bool isSelected) => isSelected ? SelectedBackgroundBrush : NormalBackgroundBrush;

    private InstalledVersionItem? FindItem(object sender)
    {
        // Returns null when the sender lacks a string Tag, no view model exists, or no Id matches.
        if (sender is not FrameworkElement { Tag: string id }) return null;
        return ViewModel?.Versions.FirstOrDefault(v => v.Id == id);
    }

    private void VersionCard_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null) return;
        var item = FindItem(sender);
        if (item is not null) ViewModel.SelectCard(item);
    }

    private void VersionCard_RightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        var item = FindItem(sender);
        if (item is null) return;
        // Marked handled only after a match, so right taps on unmatched elements still propagate.
        e.Handled = true;
        Frame.Navigate(typeof(VersionManagePage), item.Id);
    }
}

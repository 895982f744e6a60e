using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using MelleTec.Models;
using MelleTec.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace MelleTec.ViewModels;

/// <summary>账户页面的视图模型：账户卡片、选择、切换、删除与添加账户。</summary>
public class AccountViewModel : ViewModelBase
{
    private readonly AuthService _authService = AuthService.Instance;
    private readonly DispatcherQueue? _dispatcher;
    private Account? _selectedAccount;

    /// <summary>账户卡片。</summary>
    public ObservableCollection<Account> Accounts { get; } = new();

    /// <summary>页面上选中的账户。</summary>
    public Account? SelectedAccount
    {
        get => _selectedAccount;
        private set
        {
            // No change means no card updates and no CanSwitch or CanDelete notifications.
            if (!SetProperty(ref _selectedAccount, value)) return;
            // At most one card has IsSelected set, none when value is null.
            foreach (var account in Accounts) account.IsSelected = account == value;
            OnPropertyChanged(nameof(CanSwitch));
            OnPropertyChanged(nameof(CanDelete));
        }
    }

    /// <summary>选中的账户不是当前账户时可切换。</summary>
    public bool CanSwitch => SelectedAccount != null && SelectedAccount != _authService.CurrentAccount;

    /// <summary>选中账户后可删除。</summary>
    public bool CanDelete => SelectedAccount != null;

    public AccountViewModel()
    {
        // Without WinRT (the tests on Linux) there is no dispatcher and updates run inline.
        try { _dispatcher = DispatcherQueue.GetForCurrentThread(); } catch { }
        // AccountsChanged may be raised off the UI thread, e.g. after an awaited sign-in or refresh.
        _authService.AccountsChanged += () => RunOnUi(RefreshCards);
    }

    /// <summary>按已载入的账户生成卡片（账户在程序启动时已由 AuthService 载入）。</summary>
    public Task InitializeAsync()
    {
        // Runs synchronously; the Task only suits callers that await a load.
        RefreshCards();
        return Task.CompletedTask;
    }

    /// <summary>选中一张账户卡片。</summary>
    public void SelectCard(Account account) => SelectedAccount = account;

    /// <summary>把选中的账户设为当前账户。</summary>
    public void SwitchSelected()
    {
        // Card flags and CanSwitch are refreshed only by RefreshCards, that is, when
        // AccountsChanged is raised.
        if (SelectedAccount != null) _authService.SetCurrent(SelectedAccount);
    }

    /// <summary>删除选中的账户（页面已先询问）。</summary>
    public void DeleteSelected()
    {
        if (SelectedAccount != null) _authService.Delete(SelectedAccount);
    }

    /// <summary>弹窗输入玩家名并添加离线账户。</summary>
    public async Task AddOfflineAccountAsync(XamlRoot xamlRoot)
    {
        var nameBox = new TextBox { Header = "玩家名", PlaceholderText = "1–16 个字符" };
        var dialog = new ContentDialog
        {
            Title = "添加离线账户",
            Content = nameBox,
            PrimaryButtonText = "添加",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = xamlRoot,
        };
        // Closing or cancelling the dialog adds nothing.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // Only an ArgumentException from the name check is shown to the user; other exceptions
        // propagate.
        try { _authService.CreateOfflineAccount(nameBox.Text); }
        catch (ArgumentException ex) { await ShowMessageAsync(xamlRoot, "无法添加离线账户", ex.Message); }
    }

    /// <summary>以设备码流程登录 Microsoft 账户：弹窗显示代码，取消按钮中止登录。</summary>
    public async Task AddMicrosoftAccountAsync(XamlRoot xamlRoot)
    {
        var cts = new CancellationTokenSource();
        var message = new TextBlock { Text = "正在获取登录代码...", TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
        var dialog = new ContentDialog { Title = "添加微软账户", Content = message, CloseButtonText = "取消", XamlRoot = xamlRoot };
        // Closing the dialog by any means (button, Esc, or Hide below) cancels the sign-in; after it
        // has ended the cancel has no effect.
        dialog.Closed += (_, _) => cts.Cancel();
        // Not awaited, so the sign-in runs while the dialog is open; showing completes once it
        // closes.
        var showing = dialog.ShowAsync();
        try
        {
            // The code callback may arrive off the UI thread, so the text is set through RunOnUi.
            await _authService.LoginMicrosoftAsync(code => RunOnUi(() => message.Text =
                $"请在浏览器中打开 https://www.microsoft.com/link ，输入代码：\n\n{code}\n\n授权完成后将自动添加账户。"), cts.Token);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // Cancelling came from closing the dialog, so no message follows.
            LogService.Instance.Log("已取消微软账户登录。");
            return;
        }
        catch (Exception ex)
        {
            LogService.Instance.Log($"微软账户登录失败：{ex}");
            dialog.Hide();
            // Only one ContentDialog may be open at a time, so the error waits for this one to close.
            await showing;
            await ShowMessageAsync(xamlRoot, "微软账户登录失败", ex.Message);
            return;
        }
        // Success closes the code dialog; its pending ShowAsync is not awaited.
        dialog.Hide();
    }

    private void RefreshCards()
    {
        // Rebuilding keeps the cards in the order of AuthService.Accounts and drops deleted
        // accounts.
        Accounts.Clear();
        foreach (var account in _authService.Accounts)
        {
            account.IsCurrent = account == _authService.CurrentAccount;
            account.IsSelected = account == SelectedAccount;
            Accounts.Add(account);
        }
        // A deleted (or reloaded) account can no longer be selected.
        if (SelectedAccount != null && !Accounts.Contains(SelectedAccount)) SelectedAccount = null;
        // The current account may change without the selection changing; CanDelete depends only on
        // the selection, which the setter already notifies.
        OnPropertyChanged(nameof(CanSwitch));
    }

    private void RunOnUi(Action action)
    {
        // Runs inline on the UI thread or when there is no dispatcher; if queuing fails the action
        // is dropped.
        if (_dispatcher == null || _dispatcher.HasThreadAccess) action();
        else _dispatcher.TryEnqueue(() => action());
    }

    /// <summary>
    /// Callers must let any open dialog close first.
    /// </summary>
    private static async Task ShowMessageAsync(XamlRoot xamlRoot, string title, string message) =>
        await new ContentDialog { Title = title, Content = message, CloseButtonText = "确定", XamlRoot = xamlRoot }.ShowAsync();
}

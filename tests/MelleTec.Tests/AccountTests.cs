/*
 * Tests the shared AuthService and AccountViewModel together: offline accounts are created,
 * selected, switched, deleted, saved and loaded again; a damaged accounts file is handled;
 * Microsoft sign-in runs against the sign-in host in TestEnv.Web; tokens are refreshed only when
 * close to expiry; and a declined or cancelled sign-in adds nothing. Every test starts with
 * TestEnv.Reset, because AuthService.Instance is shared by all tests. The assertions rely on the
 * reset leaving no accounts and no current account.
 */
using MelleTec.Models;
using MelleTec.Services;
using MelleTec.Stubs;
using MelleTec.ViewModels;
using Xunit;

namespace MelleTec.Tests;

public class AccountTests
{
    /// <summary>
    /// All tests use this one instance, so anything a test leaves behind is cleared only by the
    /// next TestEnv.Reset.
    /// </summary>
    private static AuthService Auth => AuthService.Instance;

    [Fact]
    public async Task OfflineAccountsAreAddedSwitchedDeletedOnTheCardsAndLoadAgain()
    {
        TestEnv.Reset();
        // The view model is initialized before any account exists. The equality check below
        // therefore shows that accounts created later on the service reach vm.Accounts without
        // reloading.
        var vm = new AccountViewModel();
        await vm.InitializeAsync();
        var alex = Auth.CreateOfflineAccount("Alex");
        // The padding is trimmed, so this stores "Notch". The account created last becomes
        // current, so notch is current and alex is not.
        var notch = Auth.CreateOfflineAccount(" Notch ");
        Assert.Equal(new[] { alex, notch }, vm.Accounts);
        // The offline UUID depends only on the player name, so this exact value must come out on
        // every run.
        Assert.Equal(("Notch", "b50ad385-829d-3141-a216-7e7d7539ba7f"), (notch.PlayerName, notch.Uuid));
        Assert.True(notch.IsCurrent && !alex.IsCurrent);

        // Selecting a card is separate from being current. CanSwitch is true only while the
        // selected card is not the current account, which is why it turns false after the switch.
        vm.SelectCard(alex);
        Assert.True(alex.IsSelected && !notch.IsSelected && vm.CanSwitch && vm.CanDelete);
        vm.SwitchSelected();
        Assert.Same(alex, Auth.CurrentAccount);
        Assert.True(alex.IsCurrent && !notch.IsCurrent && alex.IsSelected && !vm.CanSwitch);

        vm.SelectCard(notch);
        Assert.True(notch.IsSelected && !alex.IsSelected && vm.CanSwitch);
        // Deleting the selected account clears the selection, and with nothing selected both
        // actions turn off.
        vm.DeleteSelected();
        Assert.Equal(new[] { alex }, vm.Accounts);
        Assert.Null(vm.SelectedAccount);
        Assert.False(vm.CanDelete || vm.CanSwitch);

        // The view model's actions save without awaiting; this save waits its turn behind theirs.
        await Auth.SaveAsync();
        var json = await File.ReadAllTextAsync(Auth.AccountsPath);
        // The current account is not stored as a flag on each account, yet after loading, the
        // single remaining account is current again.
        Assert.DoesNotContain("isCurrent", json, StringComparison.OrdinalIgnoreCase);
        await Auth.LoadAsync();
        var loaded = Assert.Single(Auth.Accounts);
        Assert.Same(loaded, Auth.CurrentAccount);
        Assert.Equal((alex.Id, "Alex", alex.Uuid, AccountType.Offline), (loaded.Id, loaded.PlayerName, loaded.Uuid, loaded.Type));

        // A file that cannot be read loads no account and is kept as accounts.json.bak before a save replaces it.
        await File.WriteAllTextAsync(Auth.AccountsPath, "{ damaged");
        // LoadAsync does not throw on unreadable JSON. It leaves the list empty, and the damaged
        // text is copied aside on the next save.
        await Auth.LoadAsync();
        Assert.Empty(Auth.Accounts);
        Auth.CreateOfflineAccount("Steve");
        await Auth.SaveAsync();
        Assert.Equal("{ damaged", await File.ReadAllTextAsync(Auth.AccountsPath + ".bak"));
        File.Delete(Auth.AccountsPath + ".bak");
    }

    [Fact]
    public void OfflineNamesOutsideOneToSixteenAreRefusedAndDeletingTheCurrentMovesToTheFirst()
    {
        TestEnv.Reset();
        Assert.Equal("玩家名不能为空。", Assert.Throws<ArgumentException>(() => Auth.CreateOfflineAccount("   ")).Message);
        Assert.Equal("玩家名不能超过 16 个字符。", Assert.Throws<ArgumentException>(() => Auth.CreateOfflineAccount(new string('a', 17))).Message);
        Assert.Empty(Auth.Accounts);
        Assert.Null(Auth.CurrentAccount);

        // Sixteen characters with padding are accepted, so the 1 to 16 limit applies after
        // trimming.
        var first = Auth.CreateOfflineAccount("  " + new string('b', 16) + "  ");
        var second = Auth.CreateOfflineAccount("c");
        // second was created last and so was current. Deleting it moves current to the first
        // remaining account, and deleting the last account leaves none.
        Auth.Delete(second);
        Assert.Same(first, Auth.CurrentAccount);
        Auth.Delete(first);
        Assert.Null(Auth.CurrentAccount);
    }

    [Fact]
    public async Task MicrosoftSignInAddsTheCurrentProfileAndRefreshesOnlyATokenNearItsEnd()
    {
        TestEnv.Reset();
        var vm = new AccountViewModel();
        await vm.InitializeAsync();
        string? shownCode = null;
        // The callback receives the code that a user would enter. The test only checks that some
        // code was shown.
        var account = await Auth.LoginMicrosoftAsync(code => shownCode = code, CancellationToken.None);
        Assert.False(string.IsNullOrEmpty(shownCode));
        Assert.Equal((AccountType.Microsoft, SignInStub.PlayerName, SignInStub.PlayerUuid, SignInStub.Xuid),
            (account.Type, account.PlayerName, account.Uuid, account.Xuid));
        Assert.Same(account, Auth.CurrentAccount);
        Assert.True(Assert.Single(vm.Accounts).IsCurrent);
        await Auth.LoadAsync();
        var saved = Assert.Single(Auth.Accounts);
        Assert.Equal((account.Id, account.AccessToken, account.RefreshToken), (saved.Id, saved.AccessToken, saved.RefreshToken));
        Assert.Same(saved, Auth.CurrentAccount);

        // Fresh for more than five minutes: nothing is asked of the server.
        var requests = TestEnv.Web.RequestLog.Count;
        var (token, refresh) = (saved.AccessToken, saved.RefreshToken);
        await Auth.EnsureValidAsync(saved);
        Assert.Equal(requests, TestEnv.Web.RequestLog.Count);
        Assert.Equal(token, saved.AccessToken);

        // Four minutes is inside the five-minute window, so this call refreshes. Both tokens
        // change, the new expiry is more than thirty minutes away, and the new pair is saved to
        // the file.
        saved.ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(4);
        await Auth.EnsureValidAsync(saved);
        Assert.NotEqual(token, saved.AccessToken);
        Assert.NotEqual(refresh, saved.RefreshToken);
        Assert.True(saved.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(30));
        await Auth.LoadAsync();
        Assert.Equal(saved.RefreshToken, Auth.CurrentAccount!.RefreshToken);

        // The old refresh token was replaced, so it no longer works.
        var stale = new Account { Type = AccountType.Microsoft, AccessToken = "x", RefreshToken = refresh };
        await Assert.ThrowsAsync<InvalidOperationException>(() => Auth.EnsureValidAsync(stale));
    }

    [Fact]
    public async Task DeclinedOrCancelledSignInAddsNoAccount()
    {
        // Reset takes a change to the fresh settings. With the declining client id, the sign-in
        // host refuses, and the message it produces is asserted exactly.
        TestEnv.Reset(s => s.MicrosoftClientId = SignInStub.DecliningClientId);
        var declined = await Assert.ThrowsAsync<InvalidOperationException>(
            () => Auth.LoginMicrosoftAsync(_ => { }, CancellationToken.None));
        Assert.Equal("用户拒绝了授权。", declined.Message);

        using var cts = new CancellationTokenSource();
        // The callback cancels as soon as a code is shown, so cancellation arrives while sign-in
        // is waiting on the server. ThrowsAnyAsync also accepts TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Auth.LoginMicrosoftAsync(_ => cts.Cancel(), cts.Token));
        Assert.Empty(Auth.Accounts);
        Assert.Null(Auth.CurrentAccount);
    }
}

/*
 * Keeps the launcher's Minecraft accounts: loads and saves them as JSON beside the program, signs
 * in Microsoft accounts with the device code flow, renews their tokens, and creates offline
 * accounts. A Microsoft sign-in asks for a device code, polls the token endpoint until the user
 * approves, then passes the Microsoft token through ExchangeToMinecraftTokenAsync (Xbox Live, then
 * XSTS, then Minecraft) and FetchProfileAsync before the account is stored. Accounts and
 * CurrentAccount are shared state on the single Instance, and Accounts stays empty until LoadAsync
 * runs. Each method apart from LoadAsync that changes the list or the current account saves it and
 * then raises AccountsChanged, and _saveLock makes file writes take turns.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MelleTec.Helpers;
using MelleTec.Models;

namespace MelleTec.Services;

/// <summary>
/// Holds no per-call state beyond Accounts and CurrentAccount, so callers use Instance rather than
/// creating their own.
/// </summary>
public class AuthService
{
    // 默认 Client ID；可在「设置」中改填自己注册的 Client ID。
    const string DefaultClientId = "00000000-0000-0000-0000-000000000000";

    /// <summary>
    /// Read fresh from the settings on each sign-in or refresh, so a changed Client ID takes effect
    /// on the next call. Surrounding whitespace is trimmed, and a blank value falls back to the
    /// default.
    /// </summary>
    private static string EffectiveClientId
    {
        get
        {
            string custom = SettingsService.Instance.Load().MicrosoftClientId;
            return string.IsNullOrWhiteSpace(custom) ? DefaultClientId : custom.Trim();
        }
    }

    /// <summary>
    /// Shared by every request in this class. The 30-second limit applies to each single request,
    /// not to the whole device-code wait.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static AuthService Instance { get; } = new();

    /// <summary>
    /// Resolved against the program's own folder, not the user profile, so each install has its own
    /// account list.
    /// </summary>
    public string AccountsPath => Path.Combine(AppContext.BaseDirectory, "accounts.json");
    public List<Account> Accounts { get; private set; } = new();
    public Account? CurrentAccount { get; private set; }
    public event Action? AccountsChanged;
    /// <summary>
    /// Allows one writer at a time, so two background saves never write the same file at once.
    /// </summary>
    private readonly SemaphoreSlim _saveLock = new(1, 1);

    public async Task LoadAsync()
    {
        // A missing file and a file that cannot be read both leave an empty list with no current
        // account; a file that cannot be read is first copied to accounts.json.bak, since the next
        // save replaces it.
        if (!File.Exists(AccountsPath)) { Accounts = new(); CurrentAccount = null; return; }
        try
        {
            var stored = await JsonHelper.DeserializeFromFileAsync<StoredAccounts>(AccountsPath);
            // A file that parses to null yields an empty list rather than an exception.
            Accounts = stored?.Accounts ?? new();
            var currentId = stored?.CurrentAccountId;
            // If the stored ID is null or matches no loaded account, CurrentAccount ends up null.
            CurrentAccount = Accounts.FirstOrDefault(a => a.Id == currentId);
        }
        catch (Exception ex)
        {
            Accounts = new(); CurrentAccount = null;
            LogService.Instance.Log("读取账户文件失败：" + ex.Message);
            File.Copy(AccountsPath, AccountsPath + ".bak", overwrite: true);
        }
    }

    public async Task SaveAsync()
    {
        // Only the current account's ID is stored, and LoadAsync matches it back to the loaded
        // list by Id.
        // The list is copied at the call, and writes take turns, so a later change is never
        // overwritten by an earlier save that finishes after it.
        var stored = new StoredAccounts(Accounts.ToList(), CurrentAccount?.Id);
        // The snapshot is taken before waiting on the lock, so what gets written is the state at
        // the moment SaveAsync was called.
        await _saveLock.WaitAsync();
        try { await JsonHelper.SerializeToFileAsync(AccountsPath, stored); }
        finally { _saveLock.Release(); }
    }

    /// <summary>不等待的保存：失败写入日志。</summary>
    private async Task SaveInBackgroundAsync()
    {
        // Used where callers do not await the save, so a failure is logged instead of becoming an
        // unobserved task exception.
        try { await SaveAsync(); }
        catch (Exception ex) { LogService.Instance.Log("保存账户失败：" + ex.Message); }
    }

    // ========== Microsoft 登录（设备码流程 / Device Code Flow）==========
    // 该流程无需回调服务器与本地端口监听
    public async Task<Account> LoginMicrosoftAsync(Action<string> onDeviceCode, CancellationToken ct)
    {
        // Read once, so the device-code request and every poll use the same Client ID even if the
        // settings change mid-login.
        string clientId = EffectiveClientId;

        // 1) 向 Microsoft 申请设备码。
        //    offline_access 用于获取刷新令牌，以便后续静默续期。
        var deviceBody = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            { "client_id", clientId },
            { "scope", "XboxLive.signin offline_access" },
        });
        using var deviceResp = await Http.PostAsync(
            "https://login.microsoftonline.com/consumers/oauth2/v2.0/devicecode", deviceBody, ct);
        deviceResp.EnsureSuccessStatusCode();
        var deviceJson = await deviceResp.Content.ReadAsStringAsync(ct);
        var deviceDoc = JsonDocument.Parse(deviceJson).RootElement;

        string userCode = deviceDoc.GetProperty("user_code").GetString() ?? "";
        string deviceCode = deviceDoc.GetProperty("device_code").GetString() ?? "";
        // Polls no faster than every 5 seconds. For example, a reply with interval 1 still waits 5
        // seconds between polls.
        int interval = Math.Max(deviceDoc.GetProperty("interval").GetInt32(), 5);

        // 把用户码交给界面显示，用户需在浏览器中输入
        onDeviceCode(userCode);

        // 2) 轮询令牌端点，等待用户在浏览器中完成授权
        string? msaAccessToken = null;
        string msaRefreshToken = "";
        // Only a default; a successful poll always replaces it with the response's expires_in.
        int expiresIn = 3600;

        while (true)
        {
            ct.ThrowIfCancellationRequested();

            // The delay comes before the first poll, giving the user time to enter the code, and
            // it also honours cancellation.
            await Task.Delay(interval * 1000, ct);

            var tokenBody = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "grant_type", "urn:ietf:params:oauth:grant-type:device_code" },
                { "client_id", clientId },
                { "device_code", deviceCode },
            });

            using var pollResp = await Http.PostAsync(
                "https://login.microsoftonline.com/consumers/oauth2/v2.0/token", tokenBody, ct);
            var pollJson = await pollResp.Content.ReadAsStringAsync(ct);
            var pollDoc = JsonDocument.Parse(pollJson).RootElement;

            // A success reply carries the tokens; any other reply is read as an OAuth error object
            // with an "error" field.
            if (pollResp.IsSuccessStatusCode)
            {
                msaAccessToken = pollDoc.GetProperty("access_token").GetString() ?? "";
                msaRefreshToken = pollDoc.GetProperty("refresh_token").GetString() ?? "";
                expiresIn = pollDoc.GetProperty("expires_in").GetInt32();
                break;
            }

            string err = pollDoc.GetProperty("error").GetString() ?? "";
            switch (err)
            {
                case "authorization_pending":
                    // Only "authorization_pending" and "slow_down" keep the loop going; every other
                    // error code ends the login with an exception, so nothing is added to the
                    // account list.
                    continue;                           // 用户尚未授权，继续轮询
                case "slow_down":
                    // The increase lasts for the rest of this login. For example, 5 becomes 10,
                    // and a second slow_down makes it 15.
                    interval += 5;                      // 服务器要求放慢轮询
                    continue;
                case "authorization_declined":
                    throw new InvalidOperationException("用户拒绝了授权。");
                case "expired_token":
                    throw new InvalidOperationException("设备码已过期，请重新发起登录。");
                case "bad_verification_code":
                    throw new InvalidOperationException("设备码校验失败，请重试。");
                default:
                    throw new InvalidOperationException("Microsoft 登录失败：" + err);
            }
        }

        // 3) 使用 MSA 令牌换取 XBL 令牌 -> XSTS 令牌 -> Minecraft 令牌
        var (mcToken, _, xuid) = await ExchangeToMinecraftTokenAsync(msaAccessToken!, ct);

        // 4) 获取 Minecraft 玩家资料
        var (uuid, playerName) = await FetchProfileAsync(mcToken, ct);

        // ExpiresAt comes from the Microsoft token's expires_in, not from the Minecraft response.
        // The stored refresh token is the Microsoft one, which RefreshAsync later trades again.
        var account = new Account
        {
            Type = AccountType.Microsoft,
            PlayerName = playerName,
            Uuid = uuid,
            AccessToken = mcToken,
            RefreshToken = msaRefreshToken,
            ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(expiresIn),
            Xuid = xuid,
        };
        // The account is added only after every exchange step has succeeded, so a failed login
        // leaves the list unchanged. Saving is awaited here, so listeners see a state that is
        // already on disk.
        Accounts.Add(account);
        CurrentAccount = account;
        await SaveAsync();
        AccountsChanged?.Invoke();
        return account;
    }

    // 使用刷新令牌静默刷新，不弹出浏览器、无需用户操作
    public async Task<Account> RefreshAsync(Account account)
    {
        // Offline accounts and accounts without a refresh token cannot be renewed this way.
        if (account.Type != AccountType.Microsoft || string.IsNullOrWhiteSpace(account.RefreshToken))
            throw new InvalidOperationException("该账户不是可刷新的 Microsoft 账户。");

        var body = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            { "grant_type", "refresh_token" },
            { "client_id", EffectiveClientId },
            { "refresh_token", account.RefreshToken },
            { "scope", "XboxLive.signin offline_access" },
        });
        // Any non-success status is reported as an expired refresh token, whatever the actual
        // cause.
        using var resp = await Http.PostAsync("https://login.microsoftonline.com/consumers/oauth2/v2.0/token", body);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException("Refresh Token 已失效，请重新登录该账户。");

        var json = await resp.Content.ReadAsStringAsync();
        var doc = JsonDocument.Parse(json).RootElement;
        string newAccess = doc.GetProperty("access_token").GetString() ?? "";
        string newRefresh = doc.GetProperty("refresh_token").GetString() ?? "";
        int expiresIn = doc.GetProperty("expires_in").GetInt32();

        // Repeats the whole Xbox and Minecraft exchange, because only the Microsoft token is
        // refreshed by the call above.
        var (mcToken, _, xuid) = await ExchangeToMinecraftTokenAsync(newAccess, CancellationToken.None);
        var (uuid, playerName) = await FetchProfileAsync(mcToken, CancellationToken.None);

        // The account object is updated in place, so every holder of this reference, including
        // Accounts and CurrentAccount, sees the new tokens before the save.
        account.AccessToken = mcToken;
        account.RefreshToken = newRefresh;
        account.ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(expiresIn);
        account.Uuid = uuid;
        account.PlayerName = playerName;
        account.Xuid = xuid;
        await SaveAsync();
        AccountsChanged?.Invoke();
        return account;
    }

    // 确保令牌仍有效，如有需要则刷新
    public async Task EnsureValidAsync(Account account)
    {
        if (account.Type != AccountType.Microsoft) return;
        if (string.IsNullOrWhiteSpace(account.AccessToken)) return;
        // Refreshes when expiry is five minutes away or less. For example, a token expiring 4
        // minutes from now is refreshed, while one expiring in 6 minutes is left alone.
        if (account.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(5)) return;
        await RefreshAsync(account);
    }

    // ========== 离线账户 ==========
    public Account CreateOfflineAccount(string playerName)
    {
        // Whitespace is trimmed before the checks, so "  Steve  " becomes "Steve", five
        // characters.
        playerName = playerName.Trim();
        if (playerName.Length == 0) throw new ArgumentException("玩家名不能为空。");
        if (playerName.Length > 16) throw new ArgumentException("玩家名不能超过 16 个字符。");

        var account = new Account
        {
            Type = AccountType.Offline,
            PlayerName = playerName,
            Uuid = GetOfflineUuid(playerName),
            AccessToken = "",
            RefreshToken = ""
        };
        Accounts.Add(account);
        CurrentAccount = account;
        // The save runs without being awaited, so the event fires before the file is written; a
        // write error is logged.
        _ = SaveInBackgroundAsync();
        AccountsChanged?.Invoke();
        return account;
    }

    public void SetCurrent(Account account)
    {
        CurrentAccount = account;
        _ = SaveInBackgroundAsync();
        AccountsChanged?.Invoke();
    }

    public void Delete(Account account)
    {
        Accounts.Remove(account);
        // Removing the current account moves the selection to the first remaining one, or to null
        // when the list becomes empty.
        if (CurrentAccount == account) CurrentAccount = Accounts.FirstOrDefault();
        _ = SaveInBackgroundAsync();
        AccountsChanged?.Invoke();
    }

    // 离线模式 UUID
    public static string GetOfflineUuid(string playerName)
    {
        // The same name always gives the same UUID, so an offline player keeps one identity across
        // sessions.
        byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes("OfflinePlayer:" + playerName));
        // Sets the UUID version nibble to 3, the name-based MD5 version. For example, 0xAB becomes
        // 0x3B.
        hash[6] = (byte)((hash[6] & 0x0f) | 0x30);
        // Sets the RFC 4122 variant bits. For example, 0xFF becomes 0xBF.
        hash[8] = (byte)((hash[8] & 0x3f) | 0x80);
        // The bytes are read big-endian, so the text keeps the hash order, as servers print it.
        return new Guid(hash, bigEndian: true).ToString("D");
    }

    // ---------- 内部实现：以 MSA 访问令牌换取 Minecraft 访问令牌 ----------
    //
    // 完整认证链路：
    //   Microsoft OAuth 令牌 (d=access_token)
    //     -> Xbox Live 令牌      (user.auth.xboxlive.com)
    //     -> XSTS 令牌 + uhs     (xsts.auth.xboxlive.com)
    //     -> Minecraft 令牌       (api.minecraftservices.com/authentication/login_with_xbox)
    //
    private static async Task<(string mcToken, string uhs, string xuid)> ExchangeToMinecraftTokenAsync(
        string msaToken, CancellationToken ct)
    {
        // 1) Xbox Live 认证
        var xblBody = JsonSerializer.Serialize(new
        {
            Properties = new
            {
                AuthMethod = "RPS",
                SiteName = "user.auth.xboxlive.com",
                RpsTicket = "d=" + msaToken
            },
            RelyingParty = "http://auth.xboxlive.com",
            TokenType = "JWT"
        });
        using var xblReq = new HttpRequestMessage(HttpMethod.Post, "https://user.auth.xboxlive.com/user/authenticate");
        // Every Xbox request sends contract version 1 in this header.
        xblReq.Headers.TryAddWithoutValidation("x-xbl-contract-version", "1");
        xblReq.Content = new StringContent(xblBody, Encoding.UTF8, "application/json");
        using var xblResp = await Http.SendAsync(xblReq, ct);
        if (!xblResp.IsSuccessStatusCode)
            throw new InvalidOperationException($"Xbox Live 认证失败（HTTP {(int)xblResp.StatusCode}），请确认该 Microsoft 账户可正常登录。");
        var xblJson = await xblResp.Content.ReadAsStringAsync(ct);
        var xblDoc = JsonDocument.Parse(xblJson).RootElement;
        // This Xbox Live token is the only input the XSTS request below needs from this step.
        string xblToken = xblDoc.GetProperty("Token").GetString() ?? "";

        // 2) XSTS 授权（注意：此处为 POST，非 GET）
        var xstsBody = JsonSerializer.Serialize(new
        {
            Properties = new
            {
                SandboxId = "RETAIL",
                UserTokens = new[] { xblToken }
            },
            RelyingParty = "rp://api.minecraftservices.com/",
            TokenType = "JWT"
        });
        using var xstsReq = new HttpRequestMessage(HttpMethod.Post, "https://xsts.auth.xboxlive.com/xsts/authorize");
        xstsReq.Headers.TryAddWithoutValidation("x-xbl-contract-version", "1");
        xstsReq.Content = new StringContent(xstsBody, Encoding.UTF8, "application/json");
        using var xstsResp = await Http.SendAsync(xstsReq, ct);
        if (!xstsResp.IsSuccessStatusCode)
        {
            // 将常见的 XSTS 错误码映射为可读提示
            var errBody = await xstsResp.Content.ReadAsStringAsync(ct);
            // Stays 0 when the error body is empty, is not JSON, or has no XErr field; the hint
            // then shows only the HTTP status.
            long xerr = 0;
            try
            {
                var errDoc = JsonDocument.Parse(errBody).RootElement;
                if (errDoc.TryGetProperty("XErr", out var xerrEl)) xerr = xerrEl.GetInt64();
            }
            catch { }

            // The three listed XErr values get their own messages, and any other value falls
            // through to the generic text with the status and code.
            string hint = xerr switch
            {
                2148916233L => "该账户无法使用 Xbox Live（未成年人账户需在 Xbox 官网接受服务条款）。",
                2148916235L => "该账户没有 Xbox 主机在线服务（Xbox Live），无法用于 Minecraft。",
                2148916238L => "该账户尚未成年，需由家长在 Xbox 账户设置中授权。",
                _ => $"Xbox Live 授权失败（HTTP {(int)xstsResp.StatusCode}{(xerr != 0 ? $"，错误码 {xerr}" : "")}）。"
            };
            throw new InvalidOperationException(hint);
        }

        var xstsJson = await xstsResp.Content.ReadAsStringAsync(ct);
        var xstsDoc = JsonDocument.Parse(xstsJson).RootElement;
        string xstsToken = xstsDoc.GetProperty("Token").GetString() ?? "";
        // Only the first xui claim is read; its uhs is needed for the Minecraft identity token,
        // and xid is optional, defaulting to empty.
        var uhsEl = xstsDoc.GetProperty("DisplayClaims").GetProperty("xui")[0];
        string uhs = uhsEl.GetProperty("uhs").GetString() ?? "";
        string xuid = uhsEl.TryGetProperty("xid", out var xidEl) ? xidEl.GetString() ?? "" : "";

        // 3) Minecraft 认证
        var mcBody = JsonSerializer.Serialize(new { identityToken = $"XBL3.0 x={uhs};{xstsToken}" });
        // Minecraft expects the identity token in the form "XBL3.0 x=<uhs>;<XSTS token>".
        using var mcResp = await Http.PostAsync(
            "https://api.minecraftservices.com/authentication/login_with_xbox",
            new StringContent(mcBody, Encoding.UTF8, "application/json"), ct);
        if (!mcResp.IsSuccessStatusCode)
            throw new InvalidOperationException("Minecraft 服务认证失败，请确认该账户已购买 Minecraft Java 版。");

        var mcJson = await mcResp.Content.ReadAsStringAsync(ct);
        var mcDoc = JsonDocument.Parse(mcJson).RootElement;
        string mcToken = mcDoc.GetProperty("access_token").GetString() ?? "";

        return (mcToken, uhs, xuid);
    }

    private static async Task<(string uuid, string playerName)> FetchProfileAsync(string mcToken, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "https://api.minecraftservices.com/minecraft/profile");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", mcToken);

        using var resp = await Http.SendAsync(req, ct);

        // A 404 here means the account has no Java profile, which is told apart from other
        // failures.
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
            throw new InvalidOperationException("该 Microsoft 账户未购买《我的世界》Java 版，无法登录。");
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException("获取玩家资料失败，请稍后重试。");

        var json = await resp.Content.ReadAsStringAsync(ct);
        var doc = JsonDocument.Parse(json).RootElement;
        // The id is returned exactly as the profile service sends it; it is not converted to the
        // hyphenated form GetOfflineUuid produces.
        string uuid = doc.GetProperty("id").GetString() ?? "";
        string name = doc.GetProperty("name").GetString() ?? "";
        return (uuid, name);
    }

    /// <summary>
    /// This is the file's JSON shape. The current account is stored by Id, not as a second copy of
    /// the account.
    /// </summary>
    private record StoredAccounts(List<Account> Accounts, string? CurrentAccountId);
}

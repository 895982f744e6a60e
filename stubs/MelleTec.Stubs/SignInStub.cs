// Stand-in for Microsoft sign-in (plain stand-in): the Microsoft identity platform's device-code and token
// endpoints, Xbox Live user authentication, XSTS authorization, and Minecraft services' login_with_xbox
// and profile. One player owns every sign-in. Each step accepts only a token the step before it issued.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace MelleTec.Stubs;

public static class SignInStub
{
    /// <summary>The player whose Java Edition profile every sign-in reaches.</summary>
    public const string PlayerName = "MelleSteve";
    public const string PlayerUuid = "5f0e3c1a9b2d4e7f8a6b1c2d3e4f5a6b";
    public const string Xuid = "2535400000000001";
    /// <summary>A client ID whose user declines the device code on the first poll.</summary>
    public const string DecliningClientId = "declining-user";

    private const string Uhs = "1122334455667788";

    // Issued token -> what it is ("msa", "refresh", "xbl", "xsts", "mc").
    private static readonly ConcurrentDictionary<string, string> Tokens = new();
    // Pending device code -> (client ID, polls so far).
    private static readonly ConcurrentDictionary<string, (string ClientId, int Polls)> DeviceCodes = new();

    public static void Register(StubWeb web)
    {
        web.Map("login.microsoftonline.com", Login);
        web.Map("user.auth.xboxlive.com", XboxUser);
        web.Map("xsts.auth.xboxlive.com", Xsts);
        web.Map("api.minecraftservices.com", Minecraft);
    }

    private static async Task Login(HttpContext ctx)
    {
        var path = ctx.Request.Path.Value;
        // The device-code request takes a client ID but no scope, and this stub never checks one.
        if (ctx.Request.Method != "POST" || !ctx.Request.HasFormContentType) { ctx.Response.StatusCode = 404; return; }
        var form = await ctx.Request.ReadFormAsync();
        string clientId = form["client_id"].ToString();
        if (path == "/consumers/oauth2/v2.0/devicecode")
        {
            var deviceCode = Issue("device");
            DeviceCodes[deviceCode] = (clientId, 0);
            var userCode = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
            await Json(ctx, 200, new
            {
                user_code = userCode,
                device_code = deviceCode,
                verification_uri = "https://www.microsoft.com/link",
                expires_in = 900,
                interval = 5,
                message = $"To sign in, use a web browser to open the page https://www.microsoft.com/link and enter the code {userCode} to authenticate.",
            });
            return;
        }
        if (path != "/consumers/oauth2/v2.0/token") { ctx.Response.StatusCode = 404; return; }

        switch (form["grant_type"].ToString())
        {
            case "urn:ietf:params:oauth:grant-type:device_code":
                var code = form["device_code"].ToString();
                if (!DeviceCodes.TryGetValue(code, out var pending) || pending.ClientId != clientId)
                    await Json(ctx, 400, new { error = "bad_verification_code" });
                else if (clientId == DecliningClientId)
                {
                    DeviceCodes.TryRemove(code, out _);
                    await Json(ctx, 400, new { error = "authorization_declined" });
                }
                else if (pending.Polls == 0)
                {
                    // The second poll is approved with no user step, and the 900-second expiry is
                    // never enforced. The real endpoint stays pending until the user enters the
                    // code and answers expired_token once the code lapses.
                    DeviceCodes[code] = pending with { Polls = 1 };
                    await Json(ctx, 400, new { error = "authorization_pending" });
                }
                else
                {
                    DeviceCodes.TryRemove(code, out _);
                    await MsaTokens(ctx);
                }
                return;
            case "refresh_token":
                // A refresh token is used once: the new one replaces it.
                if (Tokens.TryRemove(form["refresh_token"].ToString(), out var kind) && kind == "refresh")
                    await MsaTokens(ctx);
                else
                    await Json(ctx, 400, new { error = "invalid_grant" });
                return;
            default:
                await Json(ctx, 400, new { error = "unsupported_grant_type" });
                return;
        }
    }

    private static Task MsaTokens(HttpContext ctx) => Json(ctx, 200, new
    {
        token_type = "Bearer",
        scope = "XboxLive.signin offline_access",
        expires_in = 3600,
        access_token = Issue("msa"),
        refresh_token = Issue("refresh"),
    });

    private static async Task XboxUser(HttpContext ctx)
    {
        if (ctx.Request.Path != "/user/authenticate") { ctx.Response.StatusCode = 404; return; }
        using var body = await JsonDocument.ParseAsync(ctx.Request.Body);
        var ticket = body.RootElement.GetProperty("Properties").GetProperty("RpsTicket").GetString() ?? "";
        if (!ticket.StartsWith("d=") || !Is(ticket[2..], "msa")) { ctx.Response.StatusCode = 401; return; }
        await XboxToken(ctx, Issue("xbl"), new { uhs = Uhs });
    }

    private static async Task Xsts(HttpContext ctx)
    {
        if (ctx.Request.Path != "/xsts/authorize") { ctx.Response.StatusCode = 404; return; }
        using var body = await JsonDocument.ParseAsync(ctx.Request.Body);
        var userTokens = body.RootElement.GetProperty("Properties").GetProperty("UserTokens");
        if (userTokens.GetArrayLength() != 1 || !Is(userTokens[0].GetString(), "xbl")) { ctx.Response.StatusCode = 401; return; }
        await XboxToken(ctx, Issue("xsts"), new { gtg = PlayerName, xid = Xuid, uhs = Uhs });
    }

    private static Task XboxToken(HttpContext ctx, string token, object claim) => Json(ctx, 200, new
    {
        IssueInstant = DateTime.UtcNow,
        NotAfter = DateTime.UtcNow.AddHours(16),
        Token = token,
        DisplayClaims = new { xui = new[] { claim } },
    });

    private static async Task Minecraft(HttpContext ctx)
    {
        if (ctx.Request.Path == "/authentication/login_with_xbox" && ctx.Request.Method == "POST")
        {
            using var body = await JsonDocument.ParseAsync(ctx.Request.Body);
            var identity = body.RootElement.GetProperty("identityToken").GetString() ?? "";
            const string prefix = "XBL3.0 x=" + Uhs + ";";
            if (!identity.StartsWith(prefix) || !Is(identity[prefix.Length..], "xsts")) { ctx.Response.StatusCode = 401; return; }
            await Json(ctx, 200, new { username = Guid.NewGuid().ToString(), roles = Array.Empty<string>(), access_token = Issue("mc"), token_type = "Bearer", expires_in = 86400 });
        }
        else if (ctx.Request.Path == "/minecraft/profile" && ctx.Request.Method == "GET")
        {
            var auth = ctx.Request.Headers.Authorization.ToString();
            if (!auth.StartsWith("Bearer ") || !Is(auth[7..], "mc")) { ctx.Response.StatusCode = 401; return; }
            await Json(ctx, 200, new { id = PlayerUuid, name = PlayerName, skins = Array.Empty<object>(), capes = Array.Empty<object>() });
        }
        else ctx.Response.StatusCode = 404;
    }

    private static string Issue(string kind)
    {
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).Replace('+', '-').Replace('/', '_');
        Tokens[token] = kind;
        return token;
    }

    private static bool Is(string? token, string kind) => token != null && Tokens.TryGetValue(token, out var k) && k == kind;

    // Written with the serializer's defaults, so each property keeps the exact name it is given here.
    private static async Task Json(HttpContext ctx, int status, object value)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        await ctx.Response.WriteAsync(JsonSerializer.Serialize(value));
    }
}

namespace MelleTec.Stubs;

/// <summary>Starts every stand-in on one <see cref="StubWeb"/> and stops them again.</summary>
public static class StandIns
{
    private static StubWeb? _web;

    public static StubWeb Start()
    {
        if (_web != null) return _web;
        var web = StubWeb.Start();
        MojangStub.Register(web);
        GitHubStub.Register(web);
        SignInStub.Register(web);
        ModrinthStub.Register(web);
        TranslateStub.Register(web);
        LoaderStub.Register(web);
        // downloads.example serves both the packs and the update feed; each stand-in takes its own paths.
        web.Map("downloads.example", ctx =>
            ctx.Request.Path.StartsWithSegments("/update") ? UpdateStub.HandleAsync(ctx) : PackStub.HandleAsync(ctx));
        _web = web;
        return web;
    }

    public static void Stop()
    {
        _web?.Dispose();
        _web = null;
    }
}

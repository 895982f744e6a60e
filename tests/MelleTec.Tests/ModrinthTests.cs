/*
 * Checks ModrinthService search, version listing, file download and dependency install, plus
 * TranslationService batch translation, against the web responses registered in TestEnv.Web. Ids
 * and Find both ask SearchPagedAsync for a page of up to 20 items at offset 0. Ids sorts the
 * project ids, so the assertions do not depend on result order. The download and install tests
 * call TestEnv.Reset first because they write under the shared game folder. The translation test
 * unmaps the translation host and registers it again in a finally block, so later tests still
 * reach it.
 */
using System.Security.Cryptography;
using MelleTec.Services;
using MelleTec.Stubs;
using Xunit;

namespace MelleTec.Tests;

public class ModrinthTests
{
    /// <summary>
    /// Every test goes through this one process-wide instance rather than building its own.
    /// </summary>
    private static readonly ModrinthService Modrinth = ModrinthService.Instance;

    /// <summary>
    /// Returns the first page's project ids, sorted so the expected arrays can be written
    /// alphabetically. An empty version and a null loader or category apply no filter, which is why
    /// the first assertion below sees all five mods.
    /// </summary>
    private static async Task<string[]> Ids(string query, string type, string version = "", string? loader = null, string? category = null) =>
        (await Modrinth.SearchPagedAsync(query, type, version, loader, 0, 20, category)).Items.Select(i => i.ProjectId).Order().ToArray();

    /// <summary>
    /// Single throws unless the query matches exactly one project. A query that starts matching
    /// more items fails the test here rather than quietly picking one.
    /// </summary>
    private static async Task<ModrinthProjectItem> Find(string query, string type) =>
        (await Modrinth.SearchPagedAsync(query, type, "", null, 0, 20)).Items.Single();

    /// <summary>
    /// Convert.ToHexString writes uppercase hex, so callers compare against version hashes with
    /// ignoreCase.
    /// </summary>
    private static string Sha1Of(string path) => Convert.ToHexString(SHA1.HashData(File.ReadAllBytes(path)));

    [Fact]
    public async Task SearchNarrowsByQueryAndEachFacetAndPagesByOffset()
    {
        // With an empty query and no facets all five mods come back. Each later line adds filters
        // and expects a subset of this list.
        Assert.Equal(["CfgBridg", "CoreLibX", "QuikLite", "ShinyCfg", "TechWorx"], await Ids("", "mod"));
        Assert.Equal(["SoftGlow", "ToonShd1"], await Ids("", "shader"));
        Assert.Equal(["CfgBridg", "ShinyCfg"], await Ids("config", "mod"));
        Assert.Equal(["CfgBridg", "CoreLibX", "QuikLite", "ShinyCfg"], await Ids("", "mod", "1.20.4"));
        Assert.Equal(["CoreLibX", "QuikLite", "ShinyCfg", "TechWorx"], await Ids("", "mod", "", "forge"));
        Assert.Equal(["CfgBridg", "CoreLibX"], await Ids("", "mod", "", null, "library"));
        // Facets combine: version, loader and category together leave only CoreLibX, though
        // CfgBridg also matches the library category alone.
        Assert.Equal(["CoreLibX"], await Ids("", "mod", "1.20.1", "forge", "library"));
        // The loader narrows mods only: resource packs have none and still come back.
        Assert.Equal(["PixlPk16", "RealTx64"], await Ids("", "resourcepack", "", "fabric"));
        Assert.Equal(["GearTown"], await Ids("", "modpack", "1.20.1", null, "technology"));

        var seen = new List<string>();
        // Offsets 0, 2 and 4 with a page size of 2 expect counts of 2, 2 and Math.Min(2, 5 - 4) =
        // 1. Total stays 5 on every page.
        for (var offset = 0; offset < 6; offset += 2)
        {
            var (items, total) = await Modrinth.SearchPagedAsync("", "mod", "", null, offset, 2);
            Assert.Equal(5, total);
            Assert.Equal(Math.Min(2, 5 - offset), items.Count);
            seen.AddRange(items.Select(i => i.ProjectId));
        }
        // The pages together must equal the unpaged set, so no item is skipped or repeated across
        // offsets.
        Assert.Equal(await Ids("", "mod"), seen.Order().ToArray());

        var shiny = await Find("shiny", "mod");
        Assert.Equal(("Shiny Config Screens", "A tidy menu for mod options."), (shiny.Title, shiny.Description));
        // With no translation applied, the display properties fall back to the raw title and
        // description.
        Assert.Equal((shiny.Title, shiny.Description), (shiny.DisplayTitle, shiny.DisplayDescription));
    }

    [Fact]
    public async Task VersionsKeepThePrimaryElseTheFirstFileAndSkipVersionsWithoutFiles()
    {
        var versions = await Modrinth.GetVersionsAsync("ShinyCfg");
        // Order is asserted as well as membership: scFab300 comes before scFrg200, and each
        // version carries a single FileName.
        Assert.Equal(["scFab300", "scFrg200"], versions.Select(v => v.Id));
        Assert.Equal(["shinycfg-3.0.0.jar", "shinycfg-2.0.0-forge.jar"], versions.Select(v => v.FileName));
        Assert.Equal(["1.20.4"], versions[0].GameVersions);
        // Each Sha1 must be 40 lowercase hex characters, which is 20 bytes written as hex.
        Assert.All(versions, v => Assert.Matches("^[0-9a-f]{40}$", v.Sha1));
    }

    [Fact]
    public async Task ChosenFileIsSavedAndCheckedAndMayNotLeaveTheFolder()
    {
        TestEnv.Reset();
        var folder = Path.Combine(TestEnv.McDir, "resourcepacks");
        var version = (await Modrinth.GetVersionsAsync("PixlPk16"))[0];
        // The file is saved under the version's own FileName in the target folder, and its bytes
        // must hash to the version's Sha1.
        await Modrinth.DownloadVersionFileAsync(version, folder);
        var saved = Path.Combine(folder, "PixelPerfect-2.1.zip");
        Assert.Equal(version.Sha1, Sha1Of(saved), ignoreCase: true);

        var other = Path.Combine(TestEnv.McDir, "other");
        // A Sha1 that does not match the bytes makes the call fail with IOException.
        // Directory.GetFiles would throw on a missing folder, so the failed call must still have
        // created it, and it must leave no file behind.
        await Assert.ThrowsAsync<IOException>(() => Modrinth.DownloadVersionFileAsync(version with { Sha1 = new string('0', 40) }, other));
        Assert.Empty(Directory.GetFiles(other));
        // A FileName that climbs out with .. is refused with IOException, and nothing is written
        // beside the target folder.
        await Assert.ThrowsAsync<IOException>(() => Modrinth.DownloadVersionFileAsync(version with { FileName = "../escape.zip" }, folder));
        Assert.False(File.Exists(Path.Combine(TestEnv.McDir, "escape.zip")));
    }

    [Fact]
    public async Task InstallLatestTakesNewestMatchingVersionWithRequiredDependenciesOnceEach()
    {
        TestEnv.Reset();
        var mods = Path.Combine(TestEnv.McDir, "mods");
        var quick = await Find("quicklite", "mod");
        // QuickLite needs CoreLib, which needs Config Bridge, which needs CoreLib again; the optional one is left out.
        Assert.Equal(3, await Modrinth.InstallLatestAsync(quick, "mod", mods, "1.20.1", "fabric"));
        Assert.Equal(["configbridge-2.0.0.jar", "corelib-1.0.0.jar", "quicklite-0.4.0.jar"],
            Directory.GetFiles(mods).Select(Path.GetFileName).Order());
        // After a successful install, no file name containing .part is left in the folder.
        Assert.All(Directory.GetFiles(mods), f => Assert.DoesNotContain(".part", f));

        // The loader picks the newer Forge build, which has no dependencies.
        var forgeMods = Path.Combine(TestEnv.McDir, "forge");
        Assert.Equal(1, await Modrinth.InstallLatestAsync(quick, "mod", forgeMods, "1.20.1", "forge"));
        Assert.Equal(["quicklite-0.4.0-forge.jar"], Directory.GetFiles(forgeMods).Select(Path.GetFileName));

        // A required dependency with no matching version is skipped, not fatal.
        Assert.Equal(2, await Modrinth.InstallLatestAsync(await Find("techworx", "mod"), "mod", forgeMods, "1.20.1", "forge"));
        // The folder already holds the jar from the call above, so the asserted 2 is this call's
        // count alone. The dependency that was skipped leaves no jar.
        Assert.False(File.Exists(Path.Combine(forgeMods, "configbridge-2.0.0.jar")));

        // Not a mod: the loader is not asked for, the game version still is.
        var packs = Path.Combine(TestEnv.McDir, "resourcepacks");
        Assert.Equal(1, await Modrinth.InstallLatestAsync(await Find("pixel", "resourcepack"), "resourcepack", packs, "1.20.1", "fabric"));
        // The 2.0 pack is picked here, not the 2.1 file from the download test, because the game
        // version 1.20.1 still filters resource packs.
        Assert.Equal(["PixelPerfect-2.0.zip"], Directory.GetFiles(packs).Select(Path.GetFileName));

        // When nothing matches the game version, the call throws InvalidOperationException instead
        // of returning 0.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Modrinth.InstallLatestAsync(quick, "mod", mods, "1.8.9", "fabric"));
    }

    [Fact]
    public async Task DescriptionsAreTranslatedInOrderAndBlankOrFailedOnesStayNull()
    {
        var items = (await Modrinth.SearchPagedAsync("", "shader", "", null, 0, 20)).Items;
        // Adds a whitespace-only text and a two-sentence text after the shader descriptions.
        var texts = items.Select(i => i.Description).Append("  ").Append("Fast. Small!").ToList();
        var before = TestEnv.Web.RequestLog.Count(r => r.StartsWith(TranslateStub.Host));
        var translated = await TranslationService.Instance.TranslateBatchToChineseAsync(texts);
        // The blank entry comes back null. In the last text each sentence gets its own marker, so
        // sentences are translated separately while results stay in input order.
        Assert.Equal(items.Select(i => "【译】" + i.Description).Append(null).Append("【译】Fast. 【译】Small!"), translated);
        // Requests grow by one per shader description plus one for the last text. For two shaders
        // that is 3: the blank entry sends nothing, and both sentences of the last text share one
        // request.
        Assert.Equal(before + items.Count + 1, TestEnv.Web.RequestLog.Count(r => r.StartsWith(TranslateStub.Host)));

        var item = items[0];
        var changed = new List<string?>();
        item.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        // A null title keeps Title on display while the translated description replaces
        // DisplayDescription and raises PropertyChanged for it.
        item.ApplyTranslation(null, translated[0]);
        Assert.Equal((item.Title, translated[0]), (item.DisplayTitle, item.DisplayDescription));
        Assert.Contains(nameof(item.DisplayDescription), changed);
        // Passing null for both values restores the untranslated description.
        item.ApplyTranslation(null, null);
        Assert.Equal(item.Description, item.DisplayDescription);

        // With the host unmapped every request fails, and each text, blank or not, comes back null
        // instead of throwing.
        TestEnv.Web.Unmap(TranslateStub.Host);
        try
        {
            Assert.Equal([null, null], await TranslationService.Instance.TranslateBatchToChineseAsync(["One.", ""]));
        }
        finally
        {
            TranslateStub.Register(TestEnv.Web);
        }
    }
}

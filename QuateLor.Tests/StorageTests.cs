/*
 * Runs each SQLite repository against a fresh database file per test instance. The tests check
 * profile isolation, ordering, overwrite and delete rules. Every test seeds a second profile or
 * key where isolation matters, so a query that ignores the profile column fails.
 */
using Microsoft.Data.Sqlite;
using QuateLor.Core;
using QuateLor.Infrastructure;

namespace QuateLor.Tests;

public sealed class StorageTests : IDisposable
{
    /// <summary>
    /// A new GUID per instance keeps tests from sharing a database file.
    /// </summary>
    private readonly string file = Path.Combine(Path.GetTempPath(), "quatelor-test-" + Guid.NewGuid().ToString("N") + ".db");
    private readonly BrowserDatabase db;
    private readonly Guid profile = Guid.NewGuid();
    private readonly Guid otherProfile = Guid.NewGuid();
    /// <summary>
    /// A fixed base time makes ordering depend only on the added offsets.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2026, 12, 1, 8, 0, 0, TimeSpan.Zero);

    public StorageTests()
    {
        // With pooling off, disposing a connection closes the file, so Dispose can delete it.
        db = new BrowserDatabase(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString());
        db.Initialize();
    }

    public void Dispose() => File.Delete(file);

    [Fact]
    public async Task InitializeCreatesTheSchemaAndKeepsDataWhenRunAgain()
    {
        var settings = new SqliteSettingsRepository(db);
        await settings.SetAsync(profile, "theme_mode", "dark");
        // A second Initialize must keep existing rows, checked here through the setting written
        // before it.
        db.Initialize();
        Assert.Equal("dark", await settings.GetAsync(profile, "theme_mode"));
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT count(*) FROM sqlite_master WHERE type='table'";
        // SQLite returns count(*) as a long, so the expected value must be 10L and not an int.
        Assert.Equal(10L, await cmd.ExecuteScalarAsync());
    }

    [Fact]
    public async Task BookmarksListPerProfileNewestFirstAndDeleteById()
    {
        var bookmarks = new SqliteBookmarkRepository(db);
        var old = new Bookmark(Guid.NewGuid(), profile, "https://a.example/", "A", null, T0);
        var newer = new Bookmark(Guid.NewGuid(), profile, "https://b.example/", "B", Guid.NewGuid(), T0.AddDays(1));
        await bookmarks.AddAsync(old);
        await bookmarks.AddAsync(newer);
        // The same bookmark copied to another profile must not appear in this profile's list.
        await bookmarks.AddAsync(old with { Id = Guid.NewGuid(), ProfileId = otherProfile });
        Assert.Equal([newer, old], await bookmarks.ListAsync(profile));
        await bookmarks.DeleteAsync(newer.Id);
        Assert.Equal([old], await bookmarks.ListAsync(profile));
    }

    [Fact]
    public async Task HistoryListsNewestFirstUpToTheLimitAndDeletesOnlyStrictlyOlderEntries()
    {
        var history = new SqliteHistoryRepository(db);
        var entries = Enumerable.Range(0, 3).Select(i => new HistoryEntry(Guid.NewGuid(), profile, "https://e.example/" + i, "E" + i, T0.AddMinutes(i))).ToList();
        foreach (var e in entries) await history.AddAsync(e);
        await history.AddAsync(entries[0] with { Id = Guid.NewGuid(), ProfileId = otherProfile });
        Assert.Equal([entries[2], entries[1]], await history.ListAsync(profile, 2));
        // Only entries[0] is older than the cutoff. entries[1], visited exactly at it, stays. The
        // other profile's copy of entries[0] stays, as the next asserts show.
        await history.DeleteBeforeAsync(profile, entries[1].VisitedAt);
        Assert.Equal([entries[2], entries[1]], await history.ListAsync(profile, 10));
        Assert.Single(await history.ListAsync(otherProfile, 10));
    }

    [Fact]
    public async Task SettingsReadNullUntilSetAndASecondSetOverwrites()
    {
        var settings = new SqliteSettingsRepository(db);
        Assert.Null(await settings.GetAsync(profile, "home_url"));
        await settings.SetAsync(profile, "home_url", "https://a.example/");
        await settings.SetAsync(profile, "home_url", "https://b.example/");
        Assert.Equal("https://b.example/", await settings.GetAsync(profile, "home_url"));
        Assert.Null(await settings.GetAsync(otherProfile, "home_url"));
    }

    [Fact]
    public async Task PermissionsReadAskUntilSetOverwriteAndDelete()
    {
        var permissions = new SqlitePermissionRepository(db);
        const string origin = "https://portal.example";
        Assert.Equal(PermissionDecision.Ask, await permissions.GetAsync(profile, origin, PermissionKind.Camera));
        await permissions.SetAsync(new(profile, origin, PermissionKind.Camera, PermissionDecision.Block, T0));
        // The second set replaces the Block decision rather than adding a row.
        await permissions.SetAsync(new(profile, origin, PermissionKind.Camera, PermissionDecision.AllowRemembered, T0.AddHours(1)));
        Assert.Equal(PermissionDecision.AllowRemembered, await permissions.GetAsync(profile, origin, PermissionKind.Camera));
        Assert.Equal(PermissionDecision.Ask, await permissions.GetAsync(profile, origin, PermissionKind.Microphone));
        await permissions.DeleteAsync(profile, origin, PermissionKind.Camera);
        Assert.Equal(PermissionDecision.Ask, await permissions.GetAsync(profile, origin, PermissionKind.Camera));
    }

    [Fact]
    public async Task ASecondSessionSaveReplacesTheFirstAndRestoresInPositionOrder()
    {
        var sessions = new SqliteSessionStore(db);
        Assert.Empty(await sessions.RestoreAsync(profile));
        await sessions.SaveAsync(profile, [new("https://old.example/", 0, true), new("https://old2.example/", 1, false)]);
        // The positions are given in reverse, so restore must sort by position rather than keep
        // insert order. The two old tabs must be gone after this save.
        SessionTab[] tabs = [new("https://b.example/", 1, true), new("https://a.example/", 0, false)];
        await sessions.SaveAsync(profile, tabs);
        Assert.Equal([tabs[1], tabs[0]], await sessions.RestoreAsync(profile));
    }

    [Fact]
    public async Task ClosedTabsPopTheLatestOfTheProfileThenNull()
    {
        var closed = new SqliteClosedTabRepository(db);
        Assert.Null(await closed.PopLatestAsync(profile));
        var older = new ClosedTab(Guid.NewGuid(), profile, "https://a.example/", "A", T0);
        var latest = new ClosedTab(Guid.NewGuid(), profile, "https://b.example/", "B", T0.AddMinutes(5));
        // The later tab is added first, so popping must go by ClosedAt, not by insertion.
        await closed.AddAsync(latest);
        await closed.AddAsync(older);
        await closed.AddAsync(older with { Id = Guid.NewGuid(), ProfileId = otherProfile });
        Assert.Equal(latest, await closed.PopLatestAsync(profile));
        Assert.Equal(older, await closed.PopLatestAsync(profile));
        Assert.Null(await closed.PopLatestAsync(profile));
    }

    [Fact]
    public void ProfileFoldersAreStableUnderTheRootAndThePrivateOneIsFresh()
    {
        var root = Path.Combine(Path.GetTempPath(), "root");
        Assert.Equal(Path.Combine(root, "Personal"), ProfileStoragePaths.Get(root, BrowserProfileKind.Personal));
        Assert.Equal(ProfileStoragePaths.Get(root, BrowserProfileKind.Work), ProfileStoragePaths.Get(root, BrowserProfileKind.Work));
        // Each Incognito call gives a new path, and that path lies outside the root.
        Assert.NotEqual(ProfileStoragePaths.Get(root, BrowserProfileKind.Incognito), ProfileStoragePaths.Get(root, BrowserProfileKind.Incognito));
        Assert.DoesNotContain(root, ProfileStoragePaths.Get(root, BrowserProfileKind.Incognito));
    }
}

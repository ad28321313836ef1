/*
 * Stores per-profile browser data in SQLite: folder paths for each profile kind, a database
 * wrapper that opens connections and creates the schema, and repositories for bookmarks, history,
 * settings, site permissions and saved tab sessions. Each repository method opens its own
 * connection through BrowserDatabase.Open, runs parameterized SQL and disposes the connection
 * before returning. Only the session save groups several commands into one transaction. Initialize
 * has to run before any repository call, because the repositories assume the tables already exist.
 */
using Microsoft.Data.Sqlite;
using QuateLor.Core;

namespace QuateLor.Infrastructure;

/// <summary>
/// The private profile's folder is not recorded anywhere. A caller that needs that folder again
/// must keep the returned path, since a second call gives a different directory.
/// </summary>
public static class ProfileStoragePaths
{
    /// <summary>
    /// Personal and Work live under the given root and are stable across calls; the private
    /// (Ephemeral, Incognito) profile gets a fresh temporary folder on each call.
    /// </summary>
    public static string Get(string root, BrowserProfileKind kind) => kind switch
    {
        BrowserProfileKind.Personal => Path.Combine(root, "Personal"),
        BrowserProfileKind.Work => Path.Combine(root, "Work"),
        BrowserProfileKind.Ephemeral => Path.Combine(Path.GetTempPath(), "QuateLor", Guid.NewGuid().ToString("N")),
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };
}

/// <summary>
/// Only the connection string is held. No connection is cached, so every Open call creates a new
/// connection.
/// </summary>
public sealed class BrowserDatabase(string connectionString)
{
    /// <summary>
    /// Because every statement uses IF NOT EXISTS, Initialize can run against an existing file
    /// without losing data, but it will not change a table that already exists with other columns.
    /// The composite primary keys on settings and permissions, and the UNIQUE profile_id on
    /// sessions, are the conflict targets for the repositories' upserts.
    /// </summary>
    private const string Schema = """
        PRAGMA foreign_keys=ON;
        CREATE TABLE IF NOT EXISTS browser_profiles(id TEXT PRIMARY KEY,name TEXT NOT NULL,kind INTEGER NOT NULL,user_data_key TEXT NOT NULL UNIQUE,created_at TEXT NOT NULL,updated_at TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS browser_settings(profile_id TEXT NOT NULL,key TEXT NOT NULL,value TEXT NOT NULL,updated_at TEXT NOT NULL,PRIMARY KEY(profile_id,key));
        CREATE TABLE IF NOT EXISTS browser_history(id TEXT PRIMARY KEY,profile_id TEXT NOT NULL,url TEXT NOT NULL,title TEXT NOT NULL,visited_at TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS ix_history_profile_visited ON browser_history(profile_id,visited_at DESC);
        CREATE TABLE IF NOT EXISTS browser_bookmark_folders(id TEXT PRIMARY KEY,profile_id TEXT NOT NULL,name TEXT NOT NULL,parent_id TEXT NULL,created_at TEXT NOT NULL,updated_at TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS browser_bookmarks(id TEXT PRIMARY KEY,profile_id TEXT NOT NULL,url TEXT NOT NULL,title TEXT NOT NULL,folder_id TEXT NULL,created_at TEXT NOT NULL,updated_at TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS ix_bookmarks_profile_url ON browser_bookmarks(profile_id,url);
        CREATE TABLE IF NOT EXISTS browser_sessions(id TEXT PRIMARY KEY,profile_id TEXT NOT NULL UNIQUE,created_at TEXT NOT NULL,updated_at TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS browser_session_tabs(id TEXT PRIMARY KEY,session_id TEXT NOT NULL,url TEXT NOT NULL,position INTEGER NOT NULL,is_selected INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS browser_downloads(id TEXT PRIMARY KEY,profile_id TEXT NOT NULL,source_url TEXT NOT NULL,destination TEXT NOT NULL,total_bytes INTEGER NULL,received_bytes INTEGER NOT NULL,status INTEGER NOT NULL,created_at TEXT NOT NULL,updated_at TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS browser_permissions(profile_id TEXT NOT NULL,origin TEXT NOT NULL,kind INTEGER NOT NULL,decision INTEGER NOT NULL,created_at TEXT NOT NULL,updated_at TEXT NOT NULL,PRIMARY KEY(profile_id,origin,kind));
        CREATE TABLE IF NOT EXISTS browser_closed_tabs(id TEXT PRIMARY KEY,profile_id TEXT NOT NULL,url TEXT NOT NULL,title TEXT NOT NULL,closed_at TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS ix_closed_profile_time ON browser_closed_tabs(profile_id,closed_at DESC);
        """;

    /// <summary>
    /// The connection comes back already open and belongs to the caller, who must dispose it. Every
    /// method in this file does that with a using declaration.
    /// </summary>
    public SqliteConnection Open()
    {
        var c = new SqliteConnection(connectionString);
        c.Open();
        return c;
    }

    public void Initialize()
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // The whole multi-statement Schema text goes out as one command, and the provider runs
        // each statement in order.
        cmd.CommandText = Schema;
        cmd.ExecuteNonQuery();
    }
}

/// <summary>
/// Bookmarks are stored and read per profile. No update method exists here, so the updated_at
/// column only ever holds the value written at insert.
/// </summary>
public sealed class SqliteBookmarkRepository(BrowserDatabase db) : IBookmarkRepository
{
    public async Task AddAsync(Bookmark value, CancellationToken ct = default)
    {
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        // The positional VALUES list must follow the table's column order: id, profile_id, url,
        // title, folder_id, created_at, updated_at. $now fills both timestamps with the bookmark's
        // CreatedAt.
        cmd.CommandText = "INSERT INTO browser_bookmarks VALUES($id,$p,$u,$t,$f,$now,$now)";
        cmd.Parameters.AddWithValue("$id", value.Id);
        cmd.Parameters.AddWithValue("$p", value.ProfileId);
        cmd.Parameters.AddWithValue("$u", value.Url);
        cmd.Parameters.AddWithValue("$t", value.Title);
        // The cast to object lets ?? fall back to DBNull.Value, so a bookmark with no folder is
        // stored as SQL NULL.
        cmd.Parameters.AddWithValue("$f", (object?)value.FolderId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$now", value.CreatedAt);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<IReadOnlyList<Bookmark>> ListAsync(Guid profileId, CancellationToken ct = default)
    {
        var result = new List<Bookmark>();
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        // Results run newest first. The index on (profile_id,url) is not used by this query.
        cmd.CommandText = "SELECT id,profile_id,url,title,folder_id,created_at FROM browser_bookmarks WHERE profile_id=$p ORDER BY created_at DESC";
        cmd.Parameters.AddWithValue("$p", profileId);
        using var r = await cmd.ExecuteReaderAsync(ct);
        // Each row is mapped back by column position. A NULL folder_id becomes a null FolderId,
        // matching how AddAsync wrote it.
        while (await r.ReadAsync(ct))
            result.Add(new(Guid.Parse(r.GetString(0)), Guid.Parse(r.GetString(1)), r.GetString(2), r.GetString(3),
                r.IsDBNull(4) ? null : Guid.Parse(r.GetString(4)), r.GetDateTimeOffset(5)));
        return result;
    }

    /// <summary>
    /// An id with no matching row deletes nothing and raises no error.
    /// </summary>
    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM browser_bookmarks WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        await cmd.ExecuteNonQueryAsync(ct);
    }
}

public sealed class SqliteHistoryRepository(BrowserDatabase db) : IHistoryRepository
{
    public async Task AddAsync(HistoryEntry value, CancellationToken ct = default)
    {
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        // Column order is id, profile_id, url, title, visited_at. A repeated Id violates the
        // primary key and the insert throws.
        cmd.CommandText = "INSERT INTO browser_history VALUES($id,$p,$u,$t,$v)";
        cmd.Parameters.AddWithValue("$id", value.Id);
        cmd.Parameters.AddWithValue("$p", value.ProfileId);
        cmd.Parameters.AddWithValue("$u", value.Url);
        cmd.Parameters.AddWithValue("$t", value.Title);
        cmd.Parameters.AddWithValue("$v", value.VisitedAt);
        await cmd.ExecuteNonQueryAsync(ct);
    }
    public async Task<IReadOnlyList<HistoryEntry>> ListAsync(Guid profileId, int limit, CancellationToken ct = default)
    {
        var result = new List<HistoryEntry>();
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        // The ix_history_profile_visited index matches both the filter and the descending order.
        // For example, limit 50 returns the 50 most recent visits for the profile, and limit 0
        // returns an empty list.
        cmd.CommandText = "SELECT id,profile_id,url,title,visited_at FROM browser_history WHERE profile_id=$p ORDER BY visited_at DESC LIMIT $l";
        cmd.Parameters.AddWithValue("$p", profileId);
        cmd.Parameters.AddWithValue("$l", limit);
        using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) result.Add(new(Guid.Parse(r.GetString(0)), Guid.Parse(r.GetString(1)), r.GetString(2), r.GetString(3), r.GetDateTimeOffset(4)));
        return result;
    }
    public async Task DeleteBeforeAsync(Guid profileId, DateTimeOffset cutoff, CancellationToken ct = default)
    {
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        // The comparison is strict, so an entry whose visited_at equals the cutoff is kept. Other
        // profiles' history is never touched.
        cmd.CommandText = "DELETE FROM browser_history WHERE profile_id=$p AND visited_at<$c";
        cmd.Parameters.AddWithValue("$p", profileId);
        cmd.Parameters.AddWithValue("$c", cutoff);
        await cmd.ExecuteNonQueryAsync(ct);
    }
}

public sealed class SqliteSettingsRepository(BrowserDatabase db) : ISettingsRepository
{
    public async Task<string?> GetAsync(Guid profileId, string key, CancellationToken ct = default)
    {
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT value FROM browser_settings WHERE profile_id=$p AND key=$k";
        cmd.Parameters.AddWithValue("$p", profileId);
        cmd.Parameters.AddWithValue("$k", key);
        // ExecuteScalarAsync yields null when no row matches, so an unset key comes back as null
        // rather than throwing.
        return (string?)await cmd.ExecuteScalarAsync(ct);
    }

    public async Task SetAsync(Guid profileId, string key, string value, CancellationToken ct = default)
    {
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        // The first write for a profile and key inserts a row. Later writes for the same pair
        // replace only value and updated_at on that row.
        cmd.CommandText = "INSERT INTO browser_settings VALUES($p,$k,$v,$now) ON CONFLICT(profile_id,key) DO UPDATE SET value=$v,updated_at=$now";
        cmd.Parameters.AddWithValue("$p", profileId);
        cmd.Parameters.AddWithValue("$k", key);
        cmd.Parameters.AddWithValue("$v", value);
        // The timestamp comes from the clock here, not from the caller.
        cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow);
        await cmd.ExecuteNonQueryAsync(ct);
    }
}

public sealed class SqlitePermissionRepository(BrowserDatabase db) : IPermissionRepository
{
    public async Task<PermissionDecision> GetAsync(Guid profileId, string origin, PermissionKind kind, CancellationToken ct = default)
    {
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT decision FROM browser_permissions WHERE profile_id=$p AND origin=$o AND kind=$k";
        cmd.Parameters.AddWithValue("$p", profileId);
        cmd.Parameters.AddWithValue("$o", origin);
        cmd.Parameters.AddWithValue("$k", (int)kind);
        var value = await cmd.ExecuteScalarAsync(ct);
        // With no stored row the result is the enum's zero value. SQLite integers come back as
        // 64-bit, which is why Convert.ToInt32 is used instead of a direct unboxing cast.
        return value is null ? default : (PermissionDecision)Convert.ToInt32(value);
    }

    public async Task SetAsync(PermissionRecord value, CancellationToken ct = default)
    {
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        // On conflict only decision and updated_at change, so created_at keeps the time of the
        // first insert. A fresh insert writes value.UpdatedAt into both timestamps.
        cmd.CommandText = "INSERT INTO browser_permissions VALUES($p,$o,$k,$d,$now,$now) ON CONFLICT(profile_id,origin,kind) DO UPDATE SET decision=$d,updated_at=$now";
        cmd.Parameters.AddWithValue("$p", value.ProfileId);
        cmd.Parameters.AddWithValue("$o", value.Origin);
        cmd.Parameters.AddWithValue("$k", (int)value.Kind);
        cmd.Parameters.AddWithValue("$d", (int)value.Decision);
        cmd.Parameters.AddWithValue("$now", value.UpdatedAt);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task DeleteAsync(Guid profileId, string origin, PermissionKind kind, CancellationToken ct = default)
    {
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM browser_permissions WHERE profile_id=$p AND origin=$o AND kind=$k";
        cmd.Parameters.AddWithValue("$p", profileId);
        cmd.Parameters.AddWithValue("$o", origin);
        cmd.Parameters.AddWithValue("$k", (int)kind);
        // After this delete, GetAsync for the same profile, origin and kind falls back to the
        // default decision.
        await cmd.ExecuteNonQueryAsync(ct);
    }
}

public sealed class SqliteSessionStore(BrowserDatabase db) : ISessionStore
{
    /// <summary>
    /// The profile's saved tabs are replaced as a whole, inside one transaction that every command
    /// joins through its Transaction property.
    /// </summary>
    public async Task SaveAsync(Guid profileId, IReadOnlyList<SessionTab> tabs, CancellationToken ct = default)
    {
        using var c = db.Open();
        using var tx = c.BeginTransaction();
        using var find = c.CreateCommand(); find.Transaction = tx; find.CommandText = "SELECT id FROM browser_sessions WHERE profile_id=$p";
        find.Parameters.AddWithValue("$p", profileId);
        // An existing session id is reused so that old tabs can be found and removed. A new id is
        // created only when the profile has no session yet.
        var id = (string?)await find.ExecuteScalarAsync(ct) ?? Guid.NewGuid().ToString();
        using var up = c.CreateCommand(); up.Transaction = tx;
        // Because the id was looked up first, $id matches the existing row when there is a
        // conflict. The upsert then only refreshes updated_at.
        up.CommandText = "INSERT INTO browser_sessions VALUES($id,$p,$n,$n) ON CONFLICT(profile_id) DO UPDATE SET updated_at=$n";
        up.Parameters.AddWithValue("$id", id); up.Parameters.AddWithValue("$p", profileId); up.Parameters.AddWithValue("$n", DateTimeOffset.UtcNow);
        await up.ExecuteNonQueryAsync(ct);
        // Clearing the old tabs before inserting makes this a replace, not an append. An empty
        // tabs list leaves the session row with no tabs.
        using var del = c.CreateCommand(); del.Transaction = tx; del.CommandText = "DELETE FROM browser_session_tabs WHERE session_id=$id"; del.Parameters.AddWithValue("$id", id);
        await del.ExecuteNonQueryAsync(ct);
        foreach (var t in tabs)
        {
            // Each tab row gets a new id. Position and IsSelected are stored as given, with no
            // check for unique positions or for a single selected tab.
            using var add = c.CreateCommand(); add.Transaction = tx;
            add.CommandText = "INSERT INTO browser_session_tabs VALUES($i,$s,$u,$p,$x)";
            add.Parameters.AddWithValue("$i", Guid.NewGuid()); add.Parameters.AddWithValue("$s", id); add.Parameters.AddWithValue("$u", t.Url);
            add.Parameters.AddWithValue("$p", t.Position); add.Parameters.AddWithValue("$x", t.IsSelected);
            await add.ExecuteNonQueryAsync(ct);
        }
        // Nothing is committed until every tab is inserted. If an exception or a cancellation
        // happens earlier, the transaction is disposed without commit and rolls back, so the
        // previously saved session stays intact.
        tx.Commit();
    }
    public async Task<IReadOnlyList<SessionTab>> RestoreAsync(Guid profileId, CancellationToken ct = default)
    {
        var result = new List<SessionTab>();
        using var c = db.Open(); using var cmd = c.CreateCommand();
        // Tabs are found through the profile's session row and sorted by position. A profile that
        // has never saved a session gets an empty list.
        cmd.CommandText = "SELECT t.url,t.position,t.is_selected FROM browser_session_tabs t JOIN browser_sessions s ON s.id=t.session_id WHERE s.profile_id=$p ORDER BY t.position";
        cmd.Parameters.AddWithValue("$p", profileId);
        using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) result.Add(new(r.GetString(0), r.GetInt32(1), r.GetBoolean(2)));
        return result;
    }
}

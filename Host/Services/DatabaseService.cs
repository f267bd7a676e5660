using System.IO;
using Microsoft.Data.Sqlite;

namespace MediaCenter.Host.Services;

public class DatabaseService
{
    public void EnsureInitialized(string databasePath)
    {
        string? directory = Path.GetDirectoryName(databasePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        using SqliteConnection connection = OpenConnection(databasePath);
        // The path is the primary key, so each table holds at most one row per file path.
        Execute(connection, "CREATE TABLE IF NOT EXISTS movies (path TEXT PRIMARY KEY, title TEXT DEFAULT '', thumb TEXT DEFAULT '')");
        Execute(connection, "CREATE TABLE IF NOT EXISTS tv (path TEXT PRIMARY KEY, title TEXT DEFAULT '', thumb TEXT DEFAULT '')");
        Execute(connection, "CREATE TABLE IF NOT EXISTS music (path TEXT PRIMARY KEY, title TEXT DEFAULT '', thumb TEXT DEFAULT '')");
        Execute(connection, "CREATE TABLE IF NOT EXISTS audiobooks (path TEXT PRIMARY KEY, title TEXT DEFAULT '', thumb TEXT DEFAULT '')");
        Execute(connection, "CREATE TABLE IF NOT EXISTS photos (path TEXT PRIMARY KEY, title TEXT DEFAULT '', thumb TEXT DEFAULT '')");
        // The composite key allows one metadata row per section, entity kind and entity key.
        Execute(connection,
            "CREATE TABLE IF NOT EXISTS media_metadata (" +
            "section TEXT NOT NULL, entity_kind TEXT NOT NULL, entity_key TEXT NOT NULL, " +
            "canonical_title TEXT DEFAULT '', summary TEXT DEFAULT '', year TEXT DEFAULT '', " +
            "genres_json TEXT DEFAULT '', source TEXT DEFAULT '', source_id TEXT DEFAULT '', " +
            "art_path TEXT DEFAULT '', raw_json TEXT DEFAULT '', last_error TEXT DEFAULT '', " +
            "PRIMARY KEY(section, entity_kind, entity_key))");
        // parent_key defaults to an empty string because SQLite treats NULLs in a primary key
        // column as distinct, which would let otherwise equal rows repeat.
        Execute(connection,
            "CREATE TABLE IF NOT EXISTS media_collections (" +
            "section TEXT NOT NULL, level TEXT NOT NULL, parent_key TEXT DEFAULT '', collection_key TEXT NOT NULL, " +
            "title TEXT DEFAULT '', subtitle TEXT DEFAULT '', thumb TEXT DEFAULT '', sort_title TEXT DEFAULT '', " +
            "PRIMARY KEY(section, level, parent_key, collection_key))");
    }

    public SqliteConnection OpenConnection(string databasePath)
    {
        string? directory = Path.GetDirectoryName(databasePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var connection = new SqliteConnection("Data Source=" + databasePath);
        connection.Open();
        using SqliteCommand command = connection.CreateCommand();
        // WAL lets readers proceed while a writer is active. Synchronous NORMAL reduces fsyncs
        // under WAL. busy_timeout makes lock waits last up to 5000 ms before failing. These run on
        // every open because synchronous and busy_timeout apply per connection.
        command.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000;";
        command.ExecuteNonQuery();
        return connection;
    }

    /// <summary>
    /// Runs a statement that returns no rows, disposing the command straight away.
    /// </summary>
    private static void Execute(SqliteConnection connection, string sql)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}

/*
 * Gives each test instance a migrated SQLite database in its own temporary file. NewContext opens
 * a new context over that file on every call, so data saved in one context can be read from
 * another.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using ServiceCredentials.Database;

namespace ServiceCredentials.Tests;

/// <summary>
/// A migrated SQLite database in a temporary file, deleted on dispose.
/// </summary>
public sealed class TestDatabase : IDisposable
{
    /// <summary>
    /// The Guid in "N" format is 32 hex digits without hyphens, which keeps the file name unique
    /// per instance.
    /// </summary>
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"servicecreds-{Guid.NewGuid():N}.db");

    public TestDatabase(bool migrate = true)
    {
        if (migrate)
        {
            using var db = NewContext();
            db.Database.Migrate();
        }
    }

    public SQLiteDbContext NewContext()
    {
        var options = new DbContextOptionsBuilder<SQLiteDbContext>().UseSqlite($"Data Source={Path}").Options;
        return new SQLiteDbContext(options);
    }

    public static ILogger<T> Log<T>() => NullLogger<T>.Instance;

    public void Dispose()
    {
        // Pooled connections keep the file open, so the pools are cleared first to let the delete
        // go through.
        SqliteConnection.ClearAllPools();
        File.Delete(Path);
    }
}

using System.IO;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Owns where the operational SQLite file lives: it creates the folder once and hands out the
/// connection strings for that one file. Disposing it releases the pooled handles to the file.
/// </summary>
internal sealed class LocalNodeProtectedSqliteStorage : IDisposable
{
    private static int _providerInitialized;
    private bool _disposed;

    internal LocalNodeProtectedSqliteStorage(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        DatabasePath = Path.GetFullPath(databasePath);
        var directory = Path.GetDirectoryName(DatabasePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }

    internal string DatabasePath { get; }

    /// <summary>
    /// Loads the native SQLite provider once per process before the first connection opens.
    /// </summary>
    internal static void EnsureProviderInitialized()
    {
        if (Interlocked.Exchange(ref _providerInitialized, 1) == 0)
        {
            SQLitePCL.Batteries_V2.Init();
        }
    }

    /// <summary>
    /// Pooled, private-cache connection string for the database file. Without createIfMissing a
    /// missing file fails the open instead of creating an empty database.
    /// </summary>
    internal string CreateConnectionString(bool createIfMissing)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return BuildConnectionString(createIfMissing);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Each open mode has its own pool.
        foreach (var createIfMissing in new[] { false, true })
        {
            using var connection = new SqliteConnection(BuildConnectionString(createIfMissing));
            SqliteConnection.ClearPool(connection);
        }
    }

    private string BuildConnectionString(bool createIfMissing) => new SqliteConnectionStringBuilder
    {
        DataSource = DatabasePath,
        Mode = createIfMissing ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadWrite,
        Cache = SqliteCacheMode.Private,
        Pooling = true,
        DefaultTimeout = 30
    }.ToString();
}

using Gemstone.IONProtocol;
using Microsoft.Data.Sqlite;

namespace IONDownloader;

/// <summary>
/// A transaction that can be used to save a checkpoint.
/// </summary>
public sealed class IONLogCacheTransaction : IDisposable
{
    private SqliteConnection Connection { get; }
    private SqliteTransaction DbTransaction { get; }
    private bool IsDisposed { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="IONLogCacheTransaction"/> class.
    /// </summary>
    /// <param name="cacheFilePath">The path to the cache file.</param>
    public IONLogCacheTransaction(string cacheFilePath)
    {
        Connection = OpenConnection(cacheFilePath);
        DbTransaction = Connection.BeginTransaction();
    }

    /// <summary>
    /// Saves a checkpoint.
    /// </summary>
    /// <param name="cache">The cache to save the checkpoint for.</param>
    /// <param name="checkpointPosition">The position in the IONLog stream to store for the given cache.</param>
    public void SaveCheckpoint(IONLogCache cache, IONUInt checkpointPosition)
    {
        SaveCheckpoint(cache.CacheLabel, checkpointPosition);
    }

    /// <summary>
    /// Saves a checkpoint.
    /// </summary>
    /// <param name="cacheLabel">The label associated with the cache.</param>
    /// <param name="checkpointPosition">The position in the IONLog stream to store for the given cache.</param>
    public void SaveCheckpoint(string cacheLabel, IONUInt checkpointPosition)
    {
        using SqliteCommand command = Connection.CreateCommand();
        command.Transaction = DbTransaction;
        IONLogCache.SaveCheckpoint(command, cacheLabel, checkpointPosition);
    }

    /// <summary>
    /// Commits the changes.
    /// </summary>
    public void Commit()
    {
        DbTransaction.Commit();
    }

    /// <summary>
    /// Rolls back the changes.
    /// </summary>
    public void Rollback()
    {
        DbTransaction.Rollback();
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (IsDisposed)
            return;

        try
        {
            DbTransaction.Dispose();
            Connection.Dispose();
        }
        finally
        {
            IsDisposed = true;
        }
    }

    private static SqliteConnection OpenConnection(string cacheFilePath)
    {
        SqliteConnection? connection = null;

        try
        {
            connection = IONLogCache.OpenConnection(cacheFilePath);
            IONLogCache.EnsureCheckpointTable(connection);
            return connection;
        }
        catch
        {
            // To make sure that the connection is disposed if the table can't be created
            connection?.Dispose();
            throw;
        }
    }
}

/*
 * Hands back a SqliteConnection asynchronously, and the token can cancel the open.
 */
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services
{
    internal interface ILocalNodeDatabaseConnectionFactory
    {
        Task<SqliteConnection> OpenConnectionAsync(CancellationToken cancellationToken);
    }
}

using System.Data;
using Microsoft.Data.SqlClient;

namespace BackupApp.Services;

/// <summary>
/// SQL Server (T-SQL) backup operations.
///
/// --- T-SQL backup over the network ---
/// The SqlConnection's server instance creates the .bak file on its own disk.
/// The .bak must land somewhere the agent can read (via a share or local path).
/// Common patterns: backup to a network share path (\\server\BackupShare\x.bak)
/// where both the SQL service account and the agent have permissions. If the
/// instance can't reach the destination, BACKUP fails with "File not found/
/// access denied".
///
/// --- Credentials ---
/// Prefer Windows Authentication on the host. SQL Server SA/login credentials
/// should come from a secrets manager.
/// </summary>
public class SqlServerBackupService
{
    public async Task<bool> TestConnectionAsync(string connectionString)
    {
        using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync();
        // A connection failure throws instead of returning false, so callers must catch it.
        return true;
    }

    /// <summary>
    /// List user databases on the instance (excludes system DBs unless
    /// includeSystemDatabases is true).
    /// </summary>
    public async Task<List<string>> GetDatabaseNamesAsync(string connectionString, bool includeSystemDatabases)
    {
        var result = new List<string>();
        using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync();
        // state 0 is ONLINE, so offline or restoring databases are never listed; database_id 1 to
        // 4 are the system databases.
        var sql = includeSystemDatabases
            ? "SELECT name FROM sys.databases WHERE state = 0 ORDER BY name"
            : "SELECT name FROM sys.databases WHERE state = 0 AND database_id > 4 ORDER BY name";
        using var cmd = new SqlCommand(sql, conn);
        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            result.Add(reader.GetString(0));
        return result;
    }

    /// <summary>
    /// Perform a full database backup to the specified .bak path.
    /// COMPRESSION requires Enterprise/Standard edition ≥ 2008 R2 — if unavailable,
    /// the COMPRESSION clause is dropped via the fallback retry.
    /// </summary>
    public async Task BackupDatabaseAsync(string connectionString, string databaseName, string backupFilePath)
    {
        using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync();

        // Build BACKUP DATABASE statement. NOTE: database names with special
        // characters should be bracketed with the escape function below.
        var sql = $"BACKUP DATABASE [{EscapeIdentifier(databaseName)}] TO DISK = @path WITH INIT, COMPRESSION, STATS = 10";

        // Only a SqlException whose message mentions COMPRESSION triggers one retry without it on
        // the same open connection; any other error propagates. INIT overwrites existing backup
        // sets in the file.
        try
        {
            // CommandTimeout 0 means no client timeout, so a long backup is not cut off at the
            // default 30 seconds. The path is resolved on the server instance's disk.
            using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 0 };
            cmd.Parameters.AddWithValue("@path", backupFilePath);
            await cmd.ExecuteNonQueryAsync();
        }
        catch (SqlException ex) when (ex.Message.Contains("COMPRESSION", StringComparison.OrdinalIgnoreCase))
        {
            // Retry without compression on unsupported editions
            var plainSql = $"BACKUP DATABASE [{EscapeIdentifier(databaseName)}] TO DISK = @path WITH INIT, STATS = 10";
            using var cmd = new SqlCommand(plainSql, conn) { CommandTimeout = 0 };
            cmd.Parameters.AddWithValue("@path", backupFilePath);
            await cmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Optional: fetch the instance's default backup directory (master.dbo.xp_instance_regread).
    /// </summary>
    public async Task<string?> GetDefaultBackupDirectoryAsync(string connectionString)
    {
        using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand(@"EXEC master.dbo.xp_instance_regread
            N'HKEY_LOCAL_MACHINE', N'Software\Microsoft\MSSQLServer\MSSQLServer', N'BackupDirectory'", conn);
        using var reader = await cmd.ExecuteReaderAsync();
        if (await reader.ReadAsync())
        {
            // The registry value is taken from the last column of the first row; a missing value
            // comes back as DBNull and maps to null.
            var val = reader.GetValue(reader.FieldCount - 1);
            return val == DBNull.Value ? null : val.ToString();
        }
        // No row from the procedure also yields null.
        return null;
    }

    /// <summary>
    /// Minimal bracket-escaping for T-SQL identifiers.
    /// </summary>
    private static string EscapeIdentifier(string name) => name.Replace("]", "]]");
}

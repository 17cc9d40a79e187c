/*
 * Opens SQLite database files with fixed connection settings, checks that an open file carries the
 * expected application id and schema version and passes a quick integrity check, and copies one
 * database into another through SQLite's backup API. It also builds unique names for backup files
 * and deletes the older ones. CopyDatabase goes through Open, while Validate expects a connection
 * that is already open.
 */
using System;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace Seldarel.Core;

internal static class SqliteFiles
{
    internal const int ProfilesApplicationId = 1_312_240_464;
    internal const int LogbookApplicationId = 1_312_240_460;
    internal const int SchemaVersion = 1;

    /// <summary>
    /// writable creates the file as create does. strictTrustedSchema turns SQLite's trusted_schema
    /// off, for a file that has not been validated yet.
    /// </summary>
    internal static SqliteConnection Open(string path, bool create = false, bool readOnly = false, bool writable = false, bool strictTrustedSchema = false)
    {
        // readOnly takes precedence, so readOnly with create still opens ReadOnly. Pooling is off
        // so that disposing the connection releases the file. DefaultTimeout sets the default
        // command timeout in seconds.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = readOnly ? SqliteOpenMode.ReadOnly : create || writable ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadWrite,
            Pooling = false,
            DefaultTimeout = 10
        };
        var connection = new SqliteConnection(builder.ToString());
        try
        {
            connection.Open();
            // Runs right after opening, before any other statement on this connection.
            if (strictTrustedSchema) Execute(connection, "PRAGMA trusted_schema=OFF;");
            // Read-only connections skip these settings. foreign_keys is a per-connection setting
            // in SQLite, so every writable open has to set it again.
            if (!readOnly)
            {
                using var command = connection.CreateCommand();
                command.CommandText = "PRAGMA journal_mode=DELETE; PRAGMA synchronous=FULL; PRAGMA foreign_keys=ON;";
                command.ExecuteNonQuery();
            }
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    internal static void Execute(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    internal static long ScalarLong(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        // Convert.ToInt64 turns a null scalar into 0, so a query that returns no row yields 0.
        return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    internal static void Validate(SqliteConnection connection, int applicationId)
    {
        // Checks run in order: application id, then schema version, then quick_check, and the
        // first failure throws IOException. quick_check returns the single row "ok" when no
        // problem is found; an error row or no row fails the check.
        if (ScalarLong(connection, "PRAGMA application_id;") != applicationId)
        {
            throw new System.IO.IOException("This file is not a compatible Evnodor 73 database. The existing file has not been replaced.");
        }
        var version = ScalarLong(connection, "PRAGMA user_version;");
        if (version != SchemaVersion)
        {
            throw new System.IO.IOException($"Database format {version} is not supported by this prototype (expected {SchemaVersion}). Keep the file and use a compatible version of Evnodor 73.");
        }
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA quick_check;";
        if (!string.Equals(command.ExecuteScalar()?.ToString(), "ok", StringComparison.OrdinalIgnoreCase))
        {
            throw new System.IO.IOException("The database did not pass its integrity check. Restore a known-good backup; the original file has not been replaced.");
        }
    }

    internal static void CopyDatabase(string source, string destination)
    {
        // The source is opened read-only and the destination is created if it is missing.
        // BackupDatabase replaces the destination's contents with the source's.
        using var input = Open(source, readOnly: true);
        using var output = Open(destination, create: true);
        input.BackupDatabase(output);
    }

    internal static string UniqueBackupPath(string directory, string prefix)
    {
        // A fixed-width UTC timestamp down to milliseconds, followed by a 32-hex-digit GUID, gives
        // names that sort by time and do not collide within the same millisecond.
        return System.IO.Path.Combine(directory, $"{prefix}-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}.db");
    }

    internal static void PruneBackups(string directory, string prefix, int keep)
    {
        try
        {
            // Because the timestamp is fixed-width, a descending ordinal sort by name puts the
            // newest files first, and Skip(keep) leaves the newest keep files. With keep 3 and
            // five matches, the two oldest are deleted; keep 0 or less deletes every match.
            foreach (var file in System.IO.Directory.EnumerateFiles(directory, prefix + "-*.db").OrderByDescending(path => System.IO.Path.GetFileName(path), StringComparer.Ordinal).Skip(keep))
            {
                // A file that cannot be deleted is skipped, so the rest are still pruned. The
                // outer catches cover enumeration failures, such as a missing directory.
                try
                {
                    System.IO.File.Delete(file);
                }
                catch (System.IO.IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
        catch (System.IO.IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}

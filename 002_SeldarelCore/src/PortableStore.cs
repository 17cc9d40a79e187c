/*
 * Keeps a profile index in a SQLite file under a Data folder beside the given directory, and holds
 * a lock file open exclusively so only one process uses that folder at a time. Initialize must run
 * first: it takes the lock, creates the index only when no user data or backups exist, validates
 * it, and creates the Users and Backups folders. Every public operation then checks that state
 * under the same gate. Profile edits are never written to the live index directly:
 * CommitProfileChange copies it, changes and validates the copy, saves a backup of the result and
 * then swaps the copy in. Profile data itself is reached through ProfileLogbook, and only for ids
 * found in the index.
 */
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Seldarel.Core;

/// <summary>Portable profile index rooted beside the executable.</summary>
public sealed class PortableStore : IDisposable
{
    /// <summary>
    /// _gate serializes every public member, including Dispose, so initialization, index rewrites
    /// and disposal never interleave within one instance.
    /// </summary>
    private readonly object _gate = new();
    public string DataPath { get; }
    public string ProfilesDatabasePath => Path.Combine(DataPath, "Profiles.db");
    /// <summary>
    /// Held open with FileShare.None from a successful Initialize until Dispose; the open handle is
    /// the cross-process lock. It is null before initialization, after a failed one and after
    /// disposal.
    /// </summary>
    private FileStream? _instanceLock;
    private bool _initialized;
    private bool _disposed;

    public PortableStore(string executableDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executableDirectory);
        // A relative path resolves against the current directory, so "app" becomes <current
        // directory>/app/Data; nothing is created on disk until Initialize.
        DataPath = Path.Combine(Path.GetFullPath(executableDirectory), "Data");
    }

    public void Initialize()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // A repeated call returns here, so the lock file is opened only once per instance.
            if (_initialized) return;
            Directory.CreateDirectory(DataPath);
            try
            {
                // With FileShare.None, a second open of the same lock file fails with IOException,
                // which is rethrown with the message below and the original error kept as the
                // inner exception.
                _instanceLock = new FileStream(Path.Combine(DataPath, ".instance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException ex)
            {
                throw new IOException("This data folder is already open in another Evnodor 73 instance, or its lock file cannot be opened. Close the other instance and try again.", ex);
            }

            try
            {
                var usersDirectory = Path.Combine(DataPath, "Users");
                if (!File.Exists(ProfilesDatabasePath))
                {
                    // A missing index is created only when Users and Backups are both absent or
                    // empty. If either holds anything, a fresh empty index would hide the existing
                    // profiles, so startup stops instead.
                    if ((Directory.Exists(usersDirectory) && Directory.EnumerateFileSystemEntries(usersDirectory).Any()) ||
                        (Directory.Exists(Path.Combine(DataPath, "Backups")) && Directory.EnumerateFileSystemEntries(Path.Combine(DataPath, "Backups")).Any()))
                        throw new IOException("Profiles.db is missing but existing profile data or backups were found. Restore the profile index from Data/Backups before starting. No new index was created.");
                    CreateProfileDatabase();
                }
                // Even a freshly created index is reopened and checked against the expected
                // application id, and ReadProfiles runs for its row checks, so a bad identifier in
                // any row fails startup here.
                using (var connection = SqliteFiles.Open(ProfilesDatabasePath, strictTrustedSchema: false))
                {
                    SqliteFiles.Validate(connection, 1312240464);
                    _ = ReadProfiles(connection);
                }
                // The folders are created only after the index passes, and _initialized is set
                // last, so any exception above leaves the object uninitialized.
                Directory.CreateDirectory(usersDirectory);
                Directory.CreateDirectory(Path.Combine(DataPath, "Backups"));
                _initialized = true;
            }
            catch
            {
                // Release the instance lock without leaving a half-initialized object
                // that could later appear valid.
                _instanceLock!.Dispose();
                _instanceLock = null;
                throw;
            }
        }
    }

    private void CreateProfileDatabase()
    {
        // The schema is built under a unique temporary name and renamed only after the commit
        // succeeds, so an interrupted creation never leaves a Profiles.db that Initialize would
        // accept.
        var temp = Path.Combine(DataPath, $"Profiles-new-{Guid.NewGuid():N}.tmp");
        using (var connection = SqliteFiles.Open(temp, writable: true, strictTrustedSchema: false))
            SqliteFiles.Execute(connection, @"BEGIN IMMEDIATE;
PRAGMA application_id=1312240464;
PRAGMA user_version=1;
CREATE TABLE Profiles (
    Id TEXT PRIMARY KEY NOT NULL,
    DisplayName TEXT NOT NULL,
    CallSign TEXT NOT NULL,
    TimeZoneId TEXT NOT NULL,
    CreatedUtc TEXT NOT NULL
);
COMMIT;");
        // File.Move throws if Profiles.db already exists, so an existing index is not overwritten.
        File.Move(temp, ProfilesDatabasePath);
    }

    public List<UserProfile> GetProfiles()
    {
        lock (_gate)
        {
            EnsureInitialized();
            using var connection = SqliteFiles.Open(ProfilesDatabasePath, strictTrustedSchema: false);
            return ReadProfiles(connection);
        }
    }

    /// <summary>
    /// Profiles are sorted case-insensitively by display name, with Id breaking ties. Any row whose
    /// Id is not a parseable, non-empty GUID aborts the whole read rather than being skipped, which
    /// also makes this method a validation pass.
    /// </summary>
    private static List<UserProfile> ReadProfiles(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Id,DisplayName,CallSign,TimeZoneId FROM Profiles ORDER BY DisplayName COLLATE NOCASE,Id;";
        using var reader = command.ExecuteReader();
        var profiles = new List<UserProfile>();
        while (reader.Read())
        {
            if (!Guid.TryParse(reader.GetString(0), out var id) || id == Guid.Empty)
                throw new IOException("The profile index contains an invalid identifier. Restore its backup.");
            profiles.Add(new UserProfile { Id = id, DisplayName = reader.GetString(1), CallSign = reader.GetString(2), TimeZoneId = reader.GetString(3) });
        }
        return profiles;
    }

    public UserProfile CreateProfile(string displayName, string callSign, string timeZoneId)
    {
        lock (_gate)
        {
            EnsureInitialized();
            // A null name becomes empty after trimming, so ValidateProfile reports it as missing
            // rather than throwing on null.
            var profile = new UserProfile { DisplayName = (displayName ?? "").Trim(), CallSign = ContactRules.NormalizeCallSign(callSign), TimeZoneId = timeZoneId };
            ValidateProfile(profile);
            // Create the profile's data folder before registering it in the index, so a
            // failed index update leaves no selectable profile without data.
            using (new ProfileLogbook(ProfileDirectory(profile.Id), profile.Id, createMissing: true)) { }
            // CreatedUtc is written as a round-trip ("O") UTC string only on insert; UpdateProfile
            // leaves it unchanged.
            CommitProfileChange(connection =>
            {
                using var cmd = connection.CreateCommand();
                cmd.CommandText = "INSERT INTO Profiles(Id,DisplayName,CallSign,TimeZoneId,CreatedUtc) VALUES($id,$name,$call,$zone,$created);";
                AddProfileParameters(cmd, profile);
                cmd.Parameters.AddWithValue("$created", DateTimeOffset.UtcNow.ToString("O"));
                cmd.ExecuteNonQuery();
            });
            return profile;
        }
    }

    public void UpdateProfile(UserProfile profile)
    {
        lock (_gate)
        {
            EnsureInitialized();
            // Validation runs before any file is copied, so a bad name or time zone throws without
            // touching the index.
            ValidateProfile(profile);
            CommitProfileChange(connection =>
            {
                using var cmd = connection.CreateCommand();
                cmd.CommandText = "UPDATE Profiles SET DisplayName=$name,CallSign=$call,TimeZoneId=$zone WHERE Id=$id;";
                AddProfileParameters(cmd, profile);
                // Zero affected rows means the Id is not in the index. Throwing inside the change
                // makes CommitProfileChange delete the copy, so the live index stays as it was.
                if (cmd.ExecuteNonQuery() != 1) throw new IOException("This profile no longer exists in the profile index.");
            });
        }
    }

    public ProfileLogbook OpenProfile(UserProfile profile, bool createMissing = false)
    {
        lock (_gate)
        {
            EnsureInitialized();
            ArgumentNullException.ThrowIfNull(profile);
            // Open only an individually registered profile. Do not scan Data/Users.
            if (!GetProfiles().Any(p => p.Id == profile.Id)) throw new IOException("This profile is not present in the profile index.");
            // createMissing defaults to false, so a registered profile whose folder or Logbook.db
            // is gone raises an error instead of silently getting an empty logbook.
            return new ProfileLogbook(ProfileDirectory(profile.Id), profile.Id, createMissing);
        }
    }

    public void RestoreProfileBackup(UserProfile profile, string backupPath)
    {
        lock (_gate)
        {
            EnsureInitialized();
            ArgumentNullException.ThrowIfNull(profile);
            if (!GetProfiles().Any(p => p.Id == profile.Id))
                throw new IOException("This profile is not present in the profile index.");
            // The restore uses the static RestoreProfileData, so no open ProfileLogbook is needed;
            // the backup must name this profile as owner in its metadata.
            ProfileLogbook.RestoreProfileData(ProfileDirectory(profile.Id), profile.Id, backupPath);
        }
    }

    /// <summary>
    /// Folder names use the 32-digit "N" format, the same form in which Ids are stored in both
    /// databases.
    /// </summary>
    private string ProfileDirectory(Guid id) => Path.Combine(DataPath, "Users", id.ToString("N"));

    private static void ValidateProfile(UserProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (profile.Id == Guid.Empty) throw new ArgumentException("A profile must have a valid identifier.");
        if (string.IsNullOrWhiteSpace(profile.DisplayName)) throw new ArgumentException("Enter a profile display name.");
        if (profile.DisplayName.Length > 200) throw new ArgumentException("Profile names must not exceed 200 characters.");
        // The returned zone is discarded; the call is kept only for any exception it raises on an
        // unusable zone id.
        TimeService.GetZone(profile.TimeZoneId);
    }

    private static void AddProfileParameters(SqliteCommand command, UserProfile profile)
    {
        command.Parameters.AddWithValue("$id", profile.Id.ToString("N"));
        command.Parameters.AddWithValue("$name", profile.DisplayName.Trim());
        command.Parameters.AddWithValue("$call", ContactRules.NormalizeCallSign(profile.CallSign));
        command.Parameters.AddWithValue("$zone", profile.TimeZoneId);
    }

    /// <summary>
    /// Order of steps: copy the live index to a temp file, apply and validate the change on the
    /// copy, write and rename a backup of the validated copy, then replace the live index. If the
    /// final replace fails, that backup is deleted, and pruning to 20 runs only after success.
    /// </summary>
    private void CommitProfileChange(Action<SqliteConnection> change)
    {
        var backups = Path.Combine(DataPath, "Backups");
        Directory.CreateDirectory(backups);
        var temp = Path.Combine(DataPath, $"Profiles-update-{Guid.NewGuid():N}.tmp");
        var backup = SqliteFiles.UniqueBackupPath(backups, "Profiles");
        // The backup is written under a .tmp name and renamed afterwards, so a partial copy never
        // carries the final backup name.
        var backupTemp = backup + ".tmp";
        try
        {
            SqliteFiles.CopyDatabase(ProfilesDatabasePath, temp);
            using (var connection = SqliteFiles.Open(temp, strictTrustedSchema: false))
            {
                change(connection);
                SqliteFiles.Validate(connection, 1312240464);
                _ = ReadProfiles(connection);
            }
            SqliteFiles.CopyDatabase(temp, backupTemp);
            File.Move(backupTemp, backup);
        }
        catch
        {
            // A refused change or a failed copy deletes both .tmp files, so none piles up in Data.
            foreach (var leftover in new[] { temp, backupTemp })
                try { File.Delete(leftover); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
        // No separate copy of the old index is kept, because the backup saved above already holds
        // the new state.
        try { File.Replace(temp, ProfilesDatabasePath, null, ignoreMetadataErrors: true); }
        catch { try { File.Delete(backup); } catch (IOException) { } catch (UnauthorizedAccessException) { } throw; }
        SqliteFiles.PruneBackups(backups, "Profiles", 20);
    }

    /// <summary>
    /// Disposal is checked first, so a disposed store reports ObjectDisposedException even if
    /// Initialize never ran.
    /// </summary>
    private void EnsureInitialized() { ObjectDisposedException.ThrowIf(_disposed, this); if (!_initialized) throw new InvalidOperationException("Initialize the portable store before using it."); }
    /// <summary>
    /// Disposing releases the lock file so another instance can open the folder; ProfileLogbook
    /// objects returned earlier are separate and are not disposed here.
    /// </summary>
    public void Dispose() { lock (_gate) { if (_disposed) return; _disposed = true; _instanceLock?.Dispose(); _instanceLock = null; } }
}

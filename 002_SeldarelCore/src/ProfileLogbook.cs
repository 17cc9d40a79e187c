/*
 * Manages one profile's contact log as a SQLite file in that profile's folder, stamped with an
 * application id and a Metadata row that names the owning profile. The constructor creates the
 * database only when asked, then validates ownership and every contact before the object can be
 * used, and may take the day's automatic backup. Each write opens a fresh connection under _gate
 * and first runs MaybeAutomaticBackup, so the day's automatic backup is taken before that day's
 * first change. Backups and restores both go through temporary files that are validated before
 * they get their final names, and a restore keeps the replaced database and its sidecar files in
 * Backups.
 */
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Seldarel.Core;

/// <summary>One profile-owned logical logbook.</summary>
public sealed class ProfileLogbook : IDisposable
{
    private readonly object _gate = new();
    private readonly Guid _profileId;
    private readonly string _profileDirectory;
    private bool _disposed;
    /// <summary>
    /// Records the UTC day already covered by an automatic backup in this instance, so later writes
    /// that day skip the folder scan; RestoreBackup clears it.
    /// </summary>
    private DateOnly? _lastAutomaticBackupDay;
    public string DatabasePath { get; }
    public string BackupsPath => Path.Combine(_profileDirectory, "Backups");

    internal ProfileLogbook(string profileDirectory, Guid profileId, bool createMissing)
    {
        _profileDirectory = Path.GetFullPath(profileDirectory);
        _profileId = profileId;
        DatabasePath = Path.Combine(_profileDirectory, "Logbook.db");
        // A missing folder or a missing Logbook.db both count as absent. Without createMissing, a
        // missing folder raises DirectoryNotFoundException and a missing file in an existing
        // folder raises FileNotFoundException.
        if (!Directory.Exists(_profileDirectory) || !File.Exists(DatabasePath))
        {
            if (!createMissing)
            {
                if (!Directory.Exists(_profileDirectory))
                    throw new DirectoryNotFoundException("This profile's data folder or Logbook.db could not be found. Locate the original data or restore a backup. Create new data only if you intend to start an empty logbook.");
                throw new FileNotFoundException("This profile's data folder or Logbook.db could not be found. Locate the original data or restore a backup. Create new data only if you intend to start an empty logbook.", DatabasePath);
            }
            Directory.CreateDirectory(_profileDirectory);
            CreateDatabase();
        }
        // Check the application id, the ownership metadata and every contact record
        // before the logbook is used.
        using (var connection = SqliteFiles.Open(DatabasePath, strictTrustedSchema: false))
            ValidateDatabase(connection);
        // Backups and Attachments are created only after validation, so a database that fails the
        // checks gets neither folder.
        Directory.CreateDirectory(BackupsPath);
        Directory.CreateDirectory(Path.Combine(_profileDirectory, "Attachments"));
        // This runs on every open, so opening a profile on a new UTC day can create a backup even
        // if nothing is written afterwards.
        MaybeAutomaticBackup();
    }

    private void CreateDatabase()
    {
        // The schema and the ProfileId row go into a temporary file that becomes Logbook.db only
        // afterwards, so an interrupted creation never leaves a Logbook.db without ownership
        // metadata.
        var temp = Path.Combine(_profileDirectory, $"Logbook-new-{Guid.NewGuid():N}.tmp");
        using (var connection = SqliteFiles.Open(temp, writable: true, strictTrustedSchema: false))
        {
            SqliteFiles.Execute(connection, @"BEGIN IMMEDIATE;
PRAGMA application_id=1312240460;
PRAGMA user_version=1;
CREATE TABLE Metadata(Key TEXT PRIMARY KEY NOT NULL,Value TEXT NOT NULL);
CREATE TABLE Contacts(
    Id TEXT PRIMARY KEY NOT NULL,
    CallSign TEXT NOT NULL,
    ContactTimeUtc TEXT NOT NULL,
    IsDeleted INTEGER NOT NULL CHECK(IsDeleted IN (0,1)),
    ModifiedUtc TEXT NOT NULL,
    Payload TEXT NOT NULL
);
CREATE INDEX IX_Contacts_CallSign ON Contacts(CallSign);
CREATE INDEX IX_Contacts_Time ON Contacts(ContactTimeUtc);
COMMIT;");
            // The ownership row is inserted after COMMIT, in its own implicit transaction. The
            // using block closes the connection before the rename below.
            using var command = connection.CreateCommand();
            command.CommandText = "INSERT INTO Metadata(Key,Value) VALUES('ProfileId',$id);";
            command.Parameters.AddWithValue("$id", _profileId.ToString("N"));
            command.ExecuteNonQuery();
        }
        File.Move(temp, DatabasePath);
    }

    private void ValidateDatabase(SqliteConnection connection) => ValidateDatabase(connection, _profileId);

    private static void ValidateDatabase(SqliteConnection connection, Guid profileId)
    {
        SqliteFiles.Validate(connection, 1312240460);
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Value FROM Metadata WHERE Key='ProfileId';";
        // A missing row yields a null scalar, which fails TryParse just as a malformed value does,
        // so a missing row, a malformed value and another profile's id all stop the open.
        if (!Guid.TryParse(command.ExecuteScalar()?.ToString(), out var owner) || owner != profileId)
            throw new IOException("This logbook belongs to a different profile or has invalid ownership metadata. Select a backup for this profile; nothing has been replaced.");
        // Read every contact, including deleted ones, so each record is checked.
        _ = ReadContacts(connection, includeDeleted: true);
    }

    public List<Contact> GetContacts(bool includeDeleted = false)
    {
        lock (_gate)
        {
            EnsureNotDisposed();
            using var connection = SqliteFiles.Open(DatabasePath, strictTrustedSchema: false);
            return ReadContacts(connection, includeDeleted);
        }
    }

    /// <summary>
    /// The JSON payload is the source of each returned Contact, and the indexed columns must agree
    /// with it. Any mismatch, missing required field or non-positive frequency fails the whole
    /// read, not just that row. Times are stored as UTC "O" strings, so sorting by the text puts
    /// the newest first, with Id breaking ties.
    /// </summary>
    private static List<Contact> ReadContacts(SqliteConnection connection, bool includeDeleted)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Id,CallSign,ContactTimeUtc,IsDeleted,ModifiedUtc,Payload FROM Contacts" +
            (includeDeleted ? "" : " WHERE IsDeleted=0") +
            " ORDER BY ContactTimeUtc DESC,Id;";
        using var reader = command.ExecuteReader();
        var contacts = new List<Contact>();
        while (reader.Read())
        {
            try
            {
                var contact = JsonSerializer.Deserialize<Contact>(reader.GetString(5)) ?? throw new IOException("The logbook contains an empty contact record. Restore a known-good backup.");
                // The call sign comparison is ordinal, so a column that differs from the payload
                // only in letter case is rejected. DateTimeOffset != compares instants, so the
                // same moment written with another offset still matches.
                if (!Guid.TryParse(reader.GetString(0), out var id) || id == Guid.Empty
                    || contact.Id != id
                    || !DateTimeOffset.TryParse(reader.GetString(2), CultureInfo.InvariantCulture, DateTimeStyles.None, out var rowTimeUtc)
                    || rowTimeUtc != contact.ContactTimeUtc
                    || reader.GetBoolean(3) != contact.IsDeleted
                    || reader.GetString(1) != contact.CallSign
                    || string.IsNullOrWhiteSpace(contact.CallSign)
                    || string.IsNullOrWhiteSpace(contact.Mode)
                    || contact.FrequencyMHz <= 0
                    || string.IsNullOrWhiteSpace(contact.EntryTimeZoneId))
                    throw new IOException("The logbook contains an inconsistent contact record. Restore a known-good backup; the existing file has not been replaced.");
                contacts.Add(contact);
            }
            catch (JsonException ex) { throw new IOException("A contact record could not be read. Restore a known-good backup.", ex); }
        }
        return contacts;
    }

    public void SaveContact(Contact contact)
    {
        lock (_gate)
        {
            EnsureNotDisposed();
            // Rules are checked against the current UTC time before anything is written, and all
            // problems go into one exception message, one per line.
            var problems = ContactRules.Validate(contact, DateTimeOffset.UtcNow);
            if (problems.Count > 0) throw new ArgumentException(string.Join(Environment.NewLine, problems), nameof(contact));
            // Normalization works on a clone, so the caller's object changes only after the row is
            // written; if the write throws, the caller's contact keeps its original values.
            var copy = contact.Clone();
            copy.CallSign = ContactRules.NormalizeCallSign(copy.CallSign);
            copy.ContactTimeUtc = copy.ContactTimeUtc.ToUniversalTime();
            copy.ModifiedUtc = DateTimeOffset.UtcNow;
            // Band is derived from the frequency only when it is blank, so a band the caller chose
            // is kept.
            if (string.IsNullOrWhiteSpace(copy.Band)) copy.Band = ContactRules.SuggestBand(copy.FrequencyMHz);
            // When a backup is due, it is taken here, so it holds the state from before this save.
            MaybeAutomaticBackup();
            using var connection = SqliteFiles.Open(DatabasePath, strictTrustedSchema: false);
            using var command = connection.CreateCommand();
            // The upsert overwrites every column of an existing Id, including IsDeleted, so saving
            // a contact also stores its deleted flag as given.
            command.CommandText = @"INSERT INTO Contacts(Id,CallSign,ContactTimeUtc,IsDeleted,ModifiedUtc,Payload)
VALUES($id,$call,$time,$deleted,$modified,$payload)
ON CONFLICT(Id) DO UPDATE SET CallSign=excluded.CallSign,ContactTimeUtc=excluded.ContactTimeUtc,
    IsDeleted=excluded.IsDeleted,ModifiedUtc=excluded.ModifiedUtc,Payload=excluded.Payload;";
            BindContact(command, copy);
            command.ExecuteNonQuery();
            // Keep the caller's reference synchronized with persisted normalized/UTC state.
            contact.CallSign = copy.CallSign;
            contact.ContactTimeUtc = copy.ContactTimeUtc;
            contact.ModifiedUtc = copy.ModifiedUtc;
            contact.Band = copy.Band;
        }
    }

    private static void BindContact(SqliteCommand command, Contact contact)
    {
        command.Parameters.AddWithValue("$id", contact.Id.ToString("N"));
        command.Parameters.AddWithValue("$call", contact.CallSign);
        // ToUniversalTime is applied again so the stored text is UTC "O" even when a contact's
        // time was not normalized first.
        command.Parameters.AddWithValue("$time", contact.ContactTimeUtc.ToUniversalTime().ToString("O"));
        command.Parameters.AddWithValue("$deleted", contact.IsDeleted ? 1 : 0);
        command.Parameters.AddWithValue("$modified", contact.ModifiedUtc.ToUniversalTime().ToString("O"));
        // The payload is serialized from the same normalized object as the columns, so the JSON
        // matches what ReadContacts compares.
        command.Parameters.AddWithValue("$payload", JsonSerializer.Serialize(contact));
    }

    public void SoftDeleteContact(Guid id) => ChangeDeleted(id, true);
    public void RestoreContact(Guid id) => ChangeDeleted(id, false);

    private void ChangeDeleted(Guid id, bool deleted)
    {
        lock (_gate)
        {
            EnsureNotDisposed();
            // Deleted contacts are included so that a deleted one can be restored, and the full
            // ReadContacts validation runs first. The lock is re-entered inside GetContacts, which
            // the same thread is allowed to do.
            var contact = GetContacts(true).FirstOrDefault(c => c.Id == id) ?? throw new ArgumentException("This contact no longer exists.", nameof(id));
            contact.IsDeleted = deleted; contact.ModifiedUtc = DateTimeOffset.UtcNow;
            MaybeAutomaticBackup();
            using var connection = SqliteFiles.Open(DatabasePath, strictTrustedSchema: false);
            using var command = connection.CreateCommand();
            command.CommandText = "UPDATE Contacts SET IsDeleted=$deleted,ModifiedUtc=$modified,Payload=$payload WHERE Id=$id;";
            command.Parameters.AddWithValue("$deleted", deleted ? 1 : 0);
            // ModifiedUtc comes from DateTimeOffset.UtcNow, so its "O" text has the same UTC form
            // that BindContact writes.
            command.Parameters.AddWithValue("$modified", contact.ModifiedUtc.ToString("O"));
            command.Parameters.AddWithValue("$payload", JsonSerializer.Serialize(contact));
            command.Parameters.AddWithValue("$id", id.ToString("N"));
            // Any count other than one raises an error; an automatic backup taken above is kept.
            if (command.ExecuteNonQuery() != 1) throw new IOException("The contact could not be updated.");
        }
    }

    public string Backup()
    {
        lock (_gate)
        {
            EnsureNotDisposed();
            return BackupInternal("Logbook", prune: true);
        }
    }

    private string BackupInternal(string prefix, bool prune)
    {
        Directory.CreateDirectory(BackupsPath);
        // Manual and automatic backups use the same prefix, so both are covered by the same
        // pruning call with its limit of 20.
        var final = SqliteFiles.UniqueBackupPath(BackupsPath, prefix);
        var part = final + ".tmp";
        // The copy is validated with strict schema checks before it is given a final name, so an
        // invalid copy never looks like a usable backup. A failed copy or check deletes the .tmp
        // file, so failed attempts do not pile up in the backups folder.
        try
        {
            SqliteFiles.CopyDatabase(DatabasePath, part);
            using (var connection = SqliteFiles.Open(part, strictTrustedSchema: true))
                ValidateDatabase(connection);
            File.Move(part, final);
        }
        catch { try { File.Delete(part); } catch (IOException) { } catch (UnauthorizedAccessException) { } throw; }
        // Pruning runs only after the new backup has its final name, so a failed backup never
        // removes older ones.
        if (prune) SqliteFiles.PruneBackups(BackupsPath, "Logbook", 20);
        return final;
    }

    private void MaybeAutomaticBackup()
    {
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        if (_lastAutomaticBackupDay == today) return;
        // Do not create another automatic backup merely because the application
        // restarted on the same UTC day.
        var prefix = $"Logbook-{DateTime.UtcNow:yyyyMMdd}-";
        // A file counts only if its name has today's UTC date as yyyyMMdd right after "Logbook-"
        // and ends in .db.
        var existing = Directory.EnumerateFiles(BackupsPath, prefix + "*.db").Any();
        if (!existing) BackupInternal("Logbook", prune: true);
        // If the backup throws, the day is not recorded and the calling write fails before the
        // database is touched. Otherwise the day is recorded, even when an existing file made a
        // new backup unnecessary.
        _lastAutomaticBackupDay = today;
    }

    public void RestoreBackup(string path)
    {
        lock (_gate)
        {
            EnsureNotDisposed();
            RestoreProfileData(_profileDirectory, _profileId, path);
            // Clearing the day makes the next write look in the folder again for today's backup.
            _lastAutomaticBackupDay = null;
        }
    }

    internal static void RestoreProfileData(string profileDirectory, Guid profileId, string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Full paths are compared ignoring case, so choosing the active Logbook.db under different
        // casing is still rejected.
        var backupPath = Path.GetFullPath(path);
        var activePath = Path.Combine(profileDirectory, "Logbook.db");
        if (!File.Exists(backupPath)) throw new FileNotFoundException("The selected backup does not exist.", backupPath);
        if (string.Equals(backupPath, activePath, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Select a backup, not the active logbook database.", nameof(path));
        // The chosen backup is opened with strict schema checks and must name this profile as
        // owner before anything is copied.
        using (var source = SqliteFiles.Open(backupPath, strictTrustedSchema: true)) ValidateDatabase(source, profileId);
        Directory.CreateDirectory(profileDirectory);
        var backupDirectory = Path.Combine(profileDirectory, "Backups");
        Directory.CreateDirectory(backupDirectory);
        // A temporary copy plus platform-safe atomic replacement prevents a failed OS copy
        // from leaving the original logbook partially overwritten.
        var candidate = Path.Combine(profileDirectory, $"Logbook-restore-{Guid.NewGuid():N}.tmp");
        try
        {
            SqliteFiles.CopyDatabase(backupPath, candidate);
            // The copy is validated again because the copy, not the source, becomes the live file.
            using (var copied = SqliteFiles.Open(candidate, strictTrustedSchema: true)) ValidateDatabase(copied, profileId);
        }
        // A failed copy or check deletes the .tmp candidate, so none is left in the profile folder.
        catch { try { File.Delete(candidate); } catch (IOException) { } catch (UnauthorizedAccessException) { } throw; }
        // A time stamp plus a GUID keeps the name unique, so several restores within one second do
        // not collide.
        var originalCopy = Path.Combine(backupDirectory, $"OriginalBeforeRestore-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.db");
        var movedOriginalSidecars = new List<(string Original, string Saved)>();
        try
        {
            // The restored page cache/state replaces the whole database. If the
            // original had WAL or rollback-journal sidecars, preserve and
            // remove them too; otherwise SQLite can refuse to open or recover
            // stale state from the restored backup.
            foreach (var suffix in new[] { "-journal", "-wal", "-shm" })
            {
                var original = activePath + suffix;
                // Only sidecars that exist are moved. Each gets originalCopy's name plus the same
                // suffix, so it stays paired with the saved database.
                if (!File.Exists(original)) continue;
                var saved = originalCopy + suffix;
                File.Move(original, saved);
                movedOriginalSidecars.Add((original, saved));
            }

            // When a live file exists, File.Replace swaps in the candidate and keeps the old
            // database as originalCopy. Otherwise the candidate is renamed into place and
            // originalCopy is never created.
            if (File.Exists(activePath))
                File.Replace(candidate, activePath, originalCopy, ignoreMetadataErrors: true);
            else
                File.Move(candidate, activePath);
        }
        catch
        {
            // Put the moved sidecar files back before rethrowing.
            foreach (var (original, saved) in Enumerable.Reverse(movedOriginalSidecars))
            {
                // Sidecars are moved back in reverse order, and failures are ignored so that the
                // original exception is the one rethrown.
                try { File.Move(saved, original); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            throw;
        }
    }

    private void EnsureNotDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);
    /// <summary>
    /// Dispose only sets the flag; no connection is held between calls, so nothing else needs
    /// releasing.
    /// </summary>
    public void Dispose() { lock (_gate) _disposed = true; }
}

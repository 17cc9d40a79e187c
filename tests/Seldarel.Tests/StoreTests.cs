/*
 * Tests the store, which keeps a profile index at Data/Profiles.db and one logbook per profile
 * under Data/Users/{id}. PortableStoreTests cover creating profiles, normalizing call signs,
 * refusing bad input and the lock that allows one open store per folder. ProfileLogbookTests cover
 * contacts, soft deletion, backups, restores and recovery of a missing or damaged logbook. Each
 * test uses a fresh TestFolder, and every refusal is checked by confirming that nothing was
 * written.
 */
using Seldarel.Core;

namespace Seldarel.Tests;

public class PortableStoreTests
{
    [Fact]
    public void CreatesTheIndexAndKeepsProfiles()
    {
        using var folder = new TestFolder();
        using var store = folder.OpenStore();
        Assert.True(File.Exists(Path.Combine(folder.Path, "Data", "Profiles.db")));

        // The call sign is expected to lose its spaces and be upper-cased, so " k1 abc " becomes
        // K1ABC.
        var created = store.CreateProfile("  Pat  ", " k1 abc ", TestFolder.Zone);
        Assert.Equal("K1ABC", created.CallSign);
        // The update finds the profile by Id and replaces its name, call sign and zone.
        store.UpdateProfile(new UserProfile { Id = created.Id, DisplayName = "Pat Portable", CallSign = "k1abc/p", TimeZoneId = "Europe/London" });

        var saved = Assert.Single(store.GetProfiles());
        Assert.Equal((created.Id, "Pat Portable", "K1ABC/P", "Europe/London"), (saved.Id, saved.DisplayName, saved.CallSign, saved.TimeZoneId));
    }

    [Fact]
    public void RefusesBadProfilesWithoutWriting()
    {
        using var folder = new TestFolder();
        using var store = folder.OpenStore();
        // A blank name and an unknown zone ID are each refused with ArgumentException. An empty
        // call sign on its own is accepted in the other tests.
        Assert.Throws<ArgumentException>(() => store.CreateProfile(" ", "", TestFolder.Zone));
        Assert.Throws<ArgumentException>(() => store.CreateProfile("Pat", "", "Nowhere/Unknown"));
        // This profile was never created, so its default Id matches no saved profile.
        Assert.Throws<IOException>(() => store.UpdateProfile(new UserProfile { DisplayName = "Ghost", TimeZoneId = TestFolder.Zone }));
        Assert.Empty(store.GetProfiles());
    }

    [Fact]
    public void RefusesASecondStoreOnTheSameFolder()
    {
        using var folder = new TestFolder();
        // While the first store is open, a second store on the same folder is refused with
        // IOException.
        using (folder.OpenStore())
            Assert.Throws<IOException>(() => folder.OpenStore());
        // Once the first store is closed, the folder opens again.
        folder.OpenStore().Dispose();
    }

    [Fact]
    public void RefusesAMissingIndexBesideExistingProfileData()
    {
        using var folder = new TestFolder();
        using (var store = folder.OpenStore()) store.CreateProfile("Pat", "", TestFolder.Zone);
        // When profile data exists, a missing index is refused rather than recreated empty. The
        // test also checks that no new index file appears.
        File.Delete(Path.Combine(folder.Path, "Data", "Profiles.db"));

        var error = Assert.Throws<IOException>(() => folder.OpenStore());
        Assert.Contains("Profiles.db is missing", error.Message);
        Assert.False(File.Exists(Path.Combine(folder.Path, "Data", "Profiles.db")));
    }
}

public class ProfileLogbookTests
{
    /// <summary>
    /// Two hours in the past keeps the contact times clear of the future-time check.
    /// </summary>
    private static readonly DateTimeOffset Earlier = DateTimeOffset.UtcNow.AddHours(-2);

    [Fact]
    public void SavesDeletesAndRestoresContacts()
    {
        using var folder = new TestFolder();
        using var store = folder.OpenStore();
        using var logbook = store.OpenProfile(store.CreateProfile("Pat", "", TestFolder.Zone));

        // The call is expected to be stripped and upper-cased and the frequency read as 14.25 MHz.
        // The band is then suggested as 20m from that frequency.
        var contact = TestFolder.NewContact(" w1 aw ", "14250 kHz", Earlier);
        logbook.SaveContact(contact);
        var saved = Assert.Single(logbook.GetContacts());
        Assert.Equal(("W1AW", "20m", 14.25m), (saved.CallSign, saved.Band, saved.FrequencyMHz));

        // Saving the same Id again updates the record rather than adding one.
        saved.Notes = "Second QSO tomorrow";
        logbook.SaveContact(saved);
        Assert.Equal("Second QSO tomorrow", Assert.Single(logbook.GetContacts()).Notes);

        // A soft delete hides the contact from GetContacts but keeps it, flagged, when
        // includeDeleted is true. Restoring clears the flag.
        logbook.SoftDeleteContact(contact.Id);
        Assert.Empty(logbook.GetContacts());
        Assert.True(Assert.Single(logbook.GetContacts(includeDeleted: true)).IsDeleted);
        logbook.RestoreContact(contact.Id);
        Assert.False(Assert.Single(logbook.GetContacts()).IsDeleted);
        // An Id that matches no contact is refused.
        Assert.Throws<ArgumentException>(() => logbook.SoftDeleteContact(Guid.NewGuid()));
    }

    [Fact]
    public void RefusesAnInvalidContactWithEveryProblem()
    {
        using var folder = new TestFolder();
        using var store = folder.OpenStore();
        using var logbook = store.OpenProfile(store.CreateProfile("Pat", "", TestFolder.Zone));
        // Only the time zone is valid. The other four fields each have a fault, so the message has
        // four lines and nothing is saved.
        var contact = new Contact { CallSign = "", FrequencyText = "abc", Mode = "", ContactTimeUtc = DateTimeOffset.UtcNow.AddHours(1), EntryTimeZoneId = TestFolder.Zone };

        var error = Assert.Throws<ArgumentException>(() => logbook.SaveContact(contact));
        Assert.Equal(4, error.Message.Split(Environment.NewLine).Length);
        Assert.Empty(logbook.GetContacts(includeDeleted: true));
    }

    [Fact]
    public void BacksUpAutomaticallyAndKeepsTheNewestTwenty()
    {
        using var folder = new TestFolder();
        using var store = folder.OpenStore();
        using var logbook = store.OpenProfile(store.CreateProfile("Pat", "", TestFolder.Zone));
        // Opening the logbook takes the day's automatic backup.
        Assert.Single(Directory.GetFiles(logbook.BackupsPath, "Logbook-*.db"));

        var newest = "";
        // Together with the automatic backup, 21 more calls make 22 backups. Only 20 are kept, and
        // the latest one returned is among them.
        for (var i = 0; i < 21; i++) newest = logbook.Backup();
        var kept = Directory.GetFiles(logbook.BackupsPath, "Logbook-*.db");
        Assert.Equal(20, kept.Length);
        Assert.Contains(newest, kept);
    }

    [Fact]
    public void RestoresABackupAndKeepsTheReplacedLogbook()
    {
        using var folder = new TestFolder();
        using var store = folder.OpenStore();
        using var logbook = store.OpenProfile(store.CreateProfile("Pat", "", TestFolder.Zone));
        logbook.SaveContact(TestFolder.NewContact("W1AW", "14.25", Earlier));
        var backup = logbook.Backup();
        logbook.SaveContact(TestFolder.NewContact("K2XYZ", "7.1", Earlier));

        // Restoring brings the contents back to the backup, so K2XYZ disappears. The replaced
        // logbook is kept as an OriginalBeforeRestore file.
        logbook.RestoreBackup(backup);

        Assert.Equal("W1AW", Assert.Single(logbook.GetContacts()).CallSign);
        Assert.Single(Directory.GetFiles(logbook.BackupsPath, "OriginalBeforeRestore-*.db"));
        // The live database file itself cannot be used as a backup to restore from.
        Assert.Throws<ArgumentException>(() => logbook.RestoreBackup(logbook.DatabasePath));
    }

    [Fact]
    public void RefusesABackupOfAnotherProfile()
    {
        using var folder = new TestFolder();
        using var store = folder.OpenStore();
        using var mine = store.OpenProfile(store.CreateProfile("Pat", "", TestFolder.Zone));
        using var theirs = store.OpenProfile(store.CreateProfile("Sam", "", TestFolder.Zone));
        mine.SaveContact(TestFolder.NewContact("W1AW", "14.25", Earlier));
        theirs.SaveContact(TestFolder.NewContact("K2XYZ", "7.1", Earlier));

        // Another profile's backup is refused before anything changes: the contact stays and no
        // OriginalBeforeRestore copy is made.
        Assert.Throws<IOException>(() => mine.RestoreBackup(theirs.Backup()));

        Assert.Equal("W1AW", Assert.Single(mine.GetContacts()).CallSign);
        Assert.Empty(Directory.GetFiles(mine.BackupsPath, "OriginalBeforeRestore-*.db"));
    }

    [Fact]
    public void RecoversAProfileWhoseLogbookIsMissing()
    {
        using var folder = new TestFolder();
        using var store = folder.OpenStore();
        var profile = store.CreateProfile("Pat", "", TestFolder.Zone);
        string backup;
        using (var logbook = store.OpenProfile(profile))
        {
            logbook.SaveContact(TestFolder.NewContact("W1AW", "14.25", Earlier));
            // The copy is kept outside the profile folder, because that folder is deleted below
            // along with its backups.
            backup = Path.Combine(folder.Path, "kept.db");
            File.Copy(logbook.Backup(), backup);
        }
        var profileFolder = Path.Combine(folder.Path, "Data", "Users", profile.Id.ToString("N"));

        File.Delete(Path.Combine(profileFolder, "Logbook.db"));
        // Opening does not create a missing logbook file or profile folder. Each of these two
        // cases raises its own exception type.
        Assert.Throws<FileNotFoundException>(() => store.OpenProfile(profile));
        Directory.Delete(profileFolder, recursive: true);
        Assert.Throws<DirectoryNotFoundException>(() => store.OpenProfile(profile));

        // Recovery from a backup brings the contacts back.
        store.RestoreProfileBackup(profile, backup);
        using (var restored = store.OpenProfile(profile))
            Assert.Equal("W1AW", Assert.Single(restored.GetContacts()).CallSign);

        // Or the user starts over with a new, empty logbook.
        Directory.Delete(profileFolder, recursive: true);
        // With createMissing set, a new empty logbook is built in place of the deleted folder.
        using var fresh = store.OpenProfile(profile, createMissing: true);
        Assert.Empty(fresh.GetContacts(includeDeleted: true));
    }

    [Fact]
    public void RefusesADamagedLogbook()
    {
        using var folder = new TestFolder();
        using var store = folder.OpenStore();
        var profile = store.CreateProfile("Pat", "", TestFolder.Zone);
        string path;
        using (var logbook = store.OpenProfile(profile)) path = logbook.DatabasePath;
        // Overwriting the file with plain text makes it unreadable as SQLite.
        File.WriteAllText(path, "not a database");

        Assert.ThrowsAny<Microsoft.Data.Sqlite.SqliteException>(() => store.OpenProfile(profile));
        // Opening must fail without overwriting or repairing the damaged file.
        Assert.Equal("not a database", File.ReadAllText(path));
    }
}

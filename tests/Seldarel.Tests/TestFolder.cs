/*
 * Gives each test a uniquely named temporary folder and a store opened and initialized on it. It
 * also builds contacts in New York time whose parsed frequency matches their text.
 */
using Seldarel.Core;

namespace Seldarel.Tests;

/// <summary>A temporary folder that stands in for the executable's folder, removed afterwards.</summary>
internal sealed class TestFolder : IDisposable
{
    public const string Zone = "America/New_York";
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "seldarel-" + Guid.NewGuid().ToString("N"));

    public TestFolder() => Directory.CreateDirectory(Path);

    public PortableStore OpenStore()
    {
        var store = new PortableStore(Path);
        // Initialize runs before the store is returned. The store tests expect Data/Profiles.db to
        // exist right after this.
        store.Initialize();
        return store;
    }

    public static Contact NewContact(string call, string frequency, DateTimeOffset utc) => new()
    {
        CallSign = call,
        FrequencyText = frequency,
        FrequencyMHz = ContactRules.ParseFrequencyMHz(frequency),
        ContactTimeUtc = utc,
        EntryTimeZoneId = Zone
    };

    public void Dispose()
    {
        // An IOException while deleting is ignored, so cleanup does not fail a test that has
        // already finished.
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}

/*
 * Holds the plain data records for the operator profile and each logged contact, plus the fixed
 * lists of choices offered for contact fields. The records carry defaults so a newly constructed
 * contact already has an identifier, a timestamp and common report values.
 */
namespace Seldarel.Core;

public sealed class UserProfile
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string DisplayName { get; set; } = "";
    public string CallSign { get; set; } = "";
    public string TimeZoneId { get; set; } = TimeZoneInfo.Local.Id;
    /// <summary>
    /// Shows only the display name when no call sign is set, otherwise "name — call sign".
    /// </summary>
    public override string ToString() =>
        string.IsNullOrWhiteSpace(CallSign) ? DisplayName : $"{DisplayName} — {CallSign}";
}

public sealed class Contact
{
    /// <summary>
    /// A fresh Guid per instance means a new contact passes the empty-identifier check in Validate
    /// unless Id is overwritten.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string CallSign { get; set; } = "";
    public DateTimeOffset ContactTimeUtc { get; set; } = DateTimeOffset.UtcNow;
    public string EntryTimeZoneId { get; set; } = TimeZoneInfo.Local.Id;
    public string FrequencyText { get; set; } = "";
    /// <summary>
    /// Kept alongside FrequencyText; Validate requires this to equal the value ParseFrequencyMHz
    /// produces from that text.
    /// </summary>
    public decimal FrequencyMHz { get; set; }
    public string Band { get; set; } = "";
    /// <summary>
    /// These defaults, and those of LicenseClass and QslStatus, are each the first entry of the
    /// matching list in Choices.
    /// </summary>
    public string Mode { get; set; } = "SSB";
    public string ReportSent { get; set; } = "59";
    public string ReportReceived { get; set; } = "59";
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    public string City { get; set; } = "";
    public string State { get; set; } = "";
    public string PostalCode { get; set; } = "";
    public string Country { get; set; } = "";
    public string GridSquare { get; set; } = "";
    public string LicenseClass { get; set; } = "Unknown";
    public string QslStatus { get; set; } = "Not sent";
    public string Notes { get; set; } = "";
    public DateTimeOffset ModifiedUtc { get; set; } = DateTimeOffset.UtcNow;
    // Tombstone: a deleted contact is kept as a record marked deleted.
    public bool IsDeleted { get; set; }

    /// <summary>
    /// A shallow copy; every property is a string or value type, so editing the clone's properties
    /// leaves the original unchanged.
    /// </summary>
    public Contact Clone() => (Contact)MemberwiseClone();
}

public static class Choices
{
    public static readonly string[] Modes =
        ["SSB", "CW", "FM", "AM", "FT8", "FT4", "RTTY", "PSK31", "JS8", "Digital", "Other"];

    /// <summary>
    /// Holds each label SuggestBand can return, in the same order as its ranges.
    /// </summary>
    public static readonly string[] Bands =
        ["", "2190m", "630m", "160m", "80m", "60m", "40m", "30m", "20m", "17m", "15m", "12m",
         "10m", "6m", "4m", "2m", "1.25m", "70cm", "33cm", "23cm", "13cm", "Other"];

    public static readonly string[] LicenseClasses =
        ["Unknown", "Technician", "General", "Amateur Extra", "Advanced", "Novice", "Other"];

    public static readonly string[] QslStatuses = ["Not sent", "Requested", "Sent", "Received", "Confirmed"];
    public static readonly string[] SignalReports = ["59", "57", "55", "599", "579", "559", "-05", "-10", "-15", "+00", "+05"];
}

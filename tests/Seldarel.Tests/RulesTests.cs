/*
 * Checks frequency parsing, band suggestion, contact validation and local-to-UTC conversion,
 * mostly with tables of inputs. The time tests use New York around the 2024 daylight-saving
 * changes. One local time occurs twice in November, and one never occurs in March.
 */
using Seldarel.Core;

namespace Seldarel.Tests;

public class ContactRulesTests
{
    [Theory]
    [InlineData("14.250", "14.250")]
    [InlineData("14250 kHz", "14.25")]
    [InlineData("7074000hz", "7.074")]
    [InlineData("2.4 GHz", "2400")]
    [InlineData(".5", "0.5")]
    public void ReadsFrequenciesAsMHz(string input, string expected) =>
        Assert.Equal(decimal.Parse(expected, System.Globalization.CultureInfo.InvariantCulture), ContactRules.ParseFrequencyMHz(input));

    [Theory]
    [InlineData("")]
    [InlineData("0")]
    [InlineData("14,250")]
    [InlineData("-7.1")]
    [InlineData("14 MHz FM")]
    [InlineData("0.00000000000000000000001 Hz")]
    [InlineData("1000000000000000000000000000 GHz")]
    public void RefusesBadFrequencies(string input) =>
        Assert.Throws<FormatException>(() => ContactRules.ParseFrequencyMHz(input));

    [Theory]
    [InlineData("14.0", "20m")]
    [InlineData("14.35", "20m")]
    [InlineData("14.351", "Other")]
    [InlineData("1.8", "160m")]
    [InlineData("146.52", "2m")]
    [InlineData("2450", "13cm")]
    [InlineData("100", "Other")]
    public void SuggestsBandsWithBothEdgesIncluded(string mhz, string band) =>
        Assert.Equal(band, ContactRules.SuggestBand(decimal.Parse(mhz, System.Globalization.CultureInfo.InvariantCulture)));

    [Fact]
    public void ValidateListsEveryProblem()
    {
        // Validate takes the current time as an argument, so a contact one second later is
        // reliably in the future.
        var now = DateTimeOffset.UtcNow;
        // A lower-case call with a portable slash passes validation.
        var good = TestFolder.NewContact("k1abc/p", "14.250", now);
        Assert.Empty(ContactRules.Validate(good, now));

        // Each field has exactly one fault, and the messages are expected in this order. The
        // time-zone message keeps the ArgumentException's "(Parameter 'zoneId')" suffix.
        var bad = new Contact { CallSign = "K1-ABC", Mode = " ", FrequencyText = "14.25", FrequencyMHz = 14.2m, ContactTimeUtc = now.AddSeconds(1), EntryTimeZoneId = "" };
        Assert.Equal(new[]
        {
            "Call signs can contain letters, numbers, and portable-call slashes only.",
            "Choose or enter a mode.",
            "The frequency value does not match the frequency text. Re-enter the frequency.",
            "Contact time cannot be in the future.",
            "Select a time zone. (Parameter 'zoneId')"
        }, ContactRules.Validate(bad, now));
    }
}

public class TimeServiceTests
{
    [Fact]
    public void ATimeThatOccursTwiceNeedsOneOfItsOffsets()
    {
        // On 3 November 2024, 01:30 in New York occurs at both UTC-4 and UTC-5, so an offset is
        // required. An offset of -6 matches neither.
        var local = new DateTime(2024, 11, 3, 1, 30, 0);
        Assert.Throws<ArgumentException>(() => TimeService.ToUtc(local, TestFolder.Zone));
        Assert.Throws<ArgumentException>(() => TimeService.ToUtc(local, TestFolder.Zone, TimeSpan.FromHours(-6)));
        Assert.Equal(new DateTimeOffset(2024, 11, 3, 5, 30, 0, TimeSpan.Zero), TimeService.ToUtc(local, TestFolder.Zone, TimeSpan.FromHours(-4)));
        Assert.Equal(new DateTimeOffset(2024, 11, 3, 6, 30, 0, TimeSpan.Zero), TimeService.ToUtc(local, TestFolder.Zone, TimeSpan.FromHours(-5)));
    }

    [Fact]
    public void RefusesATimeThatDoesNotExistAndAWrongOffset()
    {
        // On 10 March 2024, 02:30 is skipped when the clocks go forward. In July New York is at
        // UTC-4, so -5 is refused.
        Assert.Throws<ArgumentException>(() => TimeService.ToUtc(new DateTime(2024, 3, 10, 2, 30, 0), TestFolder.Zone));
        Assert.Throws<ArgumentException>(() => TimeService.ToUtc(new DateTime(2024, 7, 1, 12, 0, 0), TestFolder.Zone, TimeSpan.FromHours(-5)));
        Assert.Equal(new DateTimeOffset(2024, 7, 1, 16, 0, 0, TimeSpan.Zero), TimeService.ToUtc(new DateTime(2024, 7, 1, 12, 0, 0), TestFolder.Zone));
    }
}

/*
 * Validates and normalizes the fields of a logged contact: call signs are stripped of whitespace
 * and upper-cased, frequency text is parsed into a decimal MHz value, and a frequency can be
 * mapped to a band label. Validate ties these together, re-parsing the frequency text and checking
 * call sign, mode, time and time zone. It returns every problem as a user-facing message rather
 * than throwing, except on a null contact.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Seldarel.Core;

public static partial class ContactRules
{
    /// <summary>
    /// Null becomes empty, and every whitespace character, including interior ones, is removed
    /// before invariant upper-casing, so " w1 aw " becomes "W1AW".
    /// </summary>
    public static string NormalizeCallSign(string? callSign) =>
        new string((callSign ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();

    /// <summary>
    /// Accepts an unsigned number such as 14, 14. or .5, optional spaces, then an optional unit in
    /// any letter case; with no sign allowed, zero is the only non-positive value that can reach
    /// the check below.
    /// </summary>
    [GeneratedRegex(@"^(?<number>(?:[0-9]+(?:\.[0-9]*)?|\.[0-9]+))\s*(?<unit>GHz|MHz|kHz|Hz)?$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex FrequencyPattern();

    public static decimal ParseFrequencyMHz(string? input)
    {
        var match = FrequencyPattern().Match((input ?? "").Trim());
        if (!match.Success ||
            !decimal.TryParse(match.Groups["number"].Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value) ||
            value <= 0)
            throw new FormatException(
                "Enter a positive frequency, for example 14.250 MHz or 14250 kHz. Bare numbers use MHz; use a dot for decimals.");

        // Scaling a very large GHz value can overflow decimal; the catch turns that into a
        // FormatException, the only exception type Validate catches from this method.
        try
        {
            // An empty unit group means MHz; for example "14250 kHz" gives 14250 / 1000 = 14.25.
            decimal mhz = match.Groups["unit"].Value.ToUpperInvariant() switch
            {
                "GHZ" => value * 1_000m,
                "KHZ" => value / 1_000m,
                "HZ" => value / 1_000_000m,
                _ => value
            };
            // Dividing by a million can round a tiny positive input down to zero in decimal, which
            // is rejected here.
            if (mhz <= 0)
                throw new FormatException("The frequency is too small to store accurately.");
            return mhz;
        }
        catch (OverflowException ex)
        {
            throw new FormatException("The frequency is too large to store.", ex);
        }
    }

    /// <summary>
    /// Arms are inclusive MHz ranges tried top to bottom; 14.25 falls in 14.0–14.35 and yields
    /// "20m", while a value in a gap such as 15 yields "Other".
    /// </summary>
    public static string SuggestBand(decimal frequencyMHz)
    {
        return frequencyMHz switch
        {
            >= 0.1357m and <= 0.1378m => "2190m",
            >= 0.472m and <= 0.479m => "630m",
            >= 1.8m and <= 2.0m => "160m",
            >= 3.5m and <= 4.0m => "80m",
            >= 5.25m and <= 5.45m => "60m",
            >= 7.0m and <= 7.3m => "40m",
            >= 10.1m and <= 10.15m => "30m",
            >= 14.0m and <= 14.35m => "20m",
            >= 18.068m and <= 18.168m => "17m",
            >= 21.0m and <= 21.45m => "15m",
            >= 24.89m and <= 24.99m => "12m",
            >= 28.0m and <= 29.7m => "10m",
            >= 50.0m and <= 54.0m => "6m",
            >= 69.9m and <= 71.0m => "4m",
            >= 144.0m and <= 148.0m => "2m",
            >= 219.0m and <= 225.0m => "1.25m",
            >= 420.0m and <= 450.0m => "70cm",
            >= 902.0m and <= 928.0m => "33cm",
            >= 1240.0m and <= 1300.0m => "23cm",
            >= 2300.0m and <= 2450.0m => "13cm",
            _ => "Other"
        };
    }

    /// <summary>
    /// Collects every problem instead of stopping at the first; an empty list means the contact
    /// passed.
    /// </summary>
    public static List<string> Validate(Contact contact, DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(contact);
        var errors = new List<string>();
        if (contact.Id == Guid.Empty) errors.Add("The contact must have a valid record identifier.");

        // Length and character checks apply to the normalized form, so spaces and lower case in
        // the stored value are not errors.
        var call = NormalizeCallSign(contact.CallSign);
        if (call.Length == 0) errors.Add("Enter the contact's call sign.");
        else if (call.Length > 64 || call.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '/'))
            errors.Add("Call signs can contain letters, numbers, and portable-call slashes only.");

        if (string.IsNullOrWhiteSpace(contact.Mode)) errors.Add("Choose or enter a mode.");

        // The stored MHz value must be reproducible from the stored text.
        try
        {
            var canonical = ParseFrequencyMHz(contact.FrequencyText);
            // Decimal equality compares values, so text "14.250 MHz" matches a stored 14.25; a
            // mismatch means FrequencyMHz was set without re-parsing the text.
            if (contact.FrequencyMHz != canonical)
                errors.Add("The frequency value does not match the frequency text. Re-enter the frequency.");
        }
        catch (FormatException ex) { errors.Add(ex.Message); }

        // DateTimeOffset comparison uses the UTC instant, so differing offsets on the two values
        // do not affect the result.
        if (contact.ContactTimeUtc > nowUtc)
            errors.Add("Contact time cannot be in the future.");

        // The entry zone must resolve to a known time zone.
        try { TimeService.GetZone(contact.EntryTimeZoneId); }
        catch (ArgumentException ex) { errors.Add(ex.Message); }

        return errors;
    }
}

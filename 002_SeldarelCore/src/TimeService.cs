/*
 * Converts between UTC instants and wall-clock times in named time zones, and formats them for
 * display. Every zone lookup goes through GetZone, which turns lookup failures into
 * ArgumentException with a message for the user. ToUtc rejects local times that do not exist and
 * requires an explicit offset for times that occur twice. Format and FormatOffset build the
 * display strings.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Seldarel.Core;

/// <summary>
/// Explicit conversion between UTC, selected time zones, and user-facing local times.
/// System.TimeZoneInfo supplies IANA or Windows zone rules on each operating system.
/// </summary>
public static class TimeService
{
    public static TimeZoneInfo GetZone(string zoneId)
    {
        if (string.IsNullOrWhiteSpace(zoneId))
        {
            throw new ArgumentException("Select a time zone.", nameof(zoneId));
        }
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(zoneId);
        }
        catch (TimeZoneNotFoundException exception)
        {
            throw new ArgumentException("The time zone '" + zoneId + "' is not available on this computer. Select another time zone.", nameof(zoneId), exception);
        }
        catch (InvalidTimeZoneException exception)
        {
            throw new ArgumentException("The time zone '" + zoneId + "' is invalid on this computer. Select another time zone.", nameof(zoneId), exception);
        }
    }

    public static DateTimeOffset ToLocal(DateTimeOffset utc, string zoneId)
    {
        return TimeZoneInfo.ConvertTime(utc, GetZone(zoneId));
    }

    public static DateTimeOffset ToUtc(DateTime local, string zoneId, TimeSpan? chosenOffset = null)
    {
        var zone = GetZone(zoneId);
        // Unspecified kind makes the zone checks treat the value as wall-clock time in the
        // selected zone, not as machine-local or UTC time.
        var unspecified = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        if (zone.IsInvalidTime(unspecified))
        {
            throw new ArgumentException("This local time does not exist because the clocks move forward for daylight saving. Choose another time.", nameof(local));
        }
        TimeSpan offset;
        // A repeated hour after clocks move back has two offsets, and chosenOffset must exactly
        // match one of them.
        if (zone.IsAmbiguousTime(unspecified))
        {
            var offsets = zone.GetAmbiguousTimeOffsets(unspecified);
            if (chosenOffset is null || !offsets.Contains(chosenOffset.Value))
            {
                throw new ArgumentException("This local time occurs twice when daylight saving ends. Choose its UTC offset (" + string.Join(" or ", offsets.Select(FormatOffset)) + ").", nameof(chosenOffset));
            }
            offset = chosenOffset.Value;
        }
        else
        {
            // For an ordinary time, chosenOffset is optional, but if it is given it must equal the
            // zone's offset.
            offset = zone.GetUtcOffset(unspecified);
            if (chosenOffset is not null && chosenOffset.Value != offset)
            {
                throw new ArgumentException("The selected offset is not valid at this time. This time uses " + FormatOffset(offset) + ".", nameof(chosenOffset));
            }
        }
        // For example, local 12:00 with offset -05:00 becomes 17:00 UTC.
        return new DateTimeOffset(unspecified, offset).ToUniversalTime();
    }

    public static string Format(DateTimeOffset utc, string zoneId)
    {
        var zone = GetZone(zoneId);
        var local = TimeZoneInfo.ConvertTime(utc, zone);
        // Only the listed Eastern zone ids get an EST or EDT label; every other zone gets only the
        // numeric offset.
        var abbreviation = zone.Id is "Eastern Standard Time" or "America/New_York" or "America/Toronto" or "US/Eastern"
            ? (zone.IsDaylightSavingTime(local) ? "EDT " : "EST ")
            : string.Empty;
        return local.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + abbreviation + FormatOffset(local.Offset);
    }

    public static string FormatOffset(TimeSpan offset)
    {
        var sign = offset < TimeSpan.Zero ? "-" : "+";
        // Duration drops the sign, which is added separately, so -05:30 gives "UTC-05:30" and zero
        // gives "UTC+00:00".
        return "UTC" + sign + offset.Duration().ToString(@"hh\:mm", CultureInfo.InvariantCulture);
    }
}

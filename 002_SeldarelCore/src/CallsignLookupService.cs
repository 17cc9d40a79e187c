using System.Net.Http;
using System.Text.Json;
using Seldarel.Core;

namespace Seldarel.Integrations;

/// <summary>What a call-sign lookup returned; a field that the answer lacks stays null.</summary>
public sealed record CallsignRecord(string? Name, string? Address, string? City, string? State, string? PostalCode,
    string? Country, string? GridSquare, string? LicenseClass);

/// <summary>
/// US call-sign lookups through Callook, and the QRZ page of a call sign. Nothing is cached.
/// </summary>
public static class CallsignLookupService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public static Uri QrzUri(string callSign) =>
        new("https://www.qrz.com/db/" + Uri.EscapeDataString(ContactRules.NormalizeCallSign(callSign)));

    /// <summary>
    /// Returns null when Callook holds no record of the call sign. SELDAREL_CALLOOK_URL, when set,
    /// points the lookup at another Callook-compatible address.
    /// </summary>
    public static async Task<CallsignRecord?> LookupAsync(string callSign, CancellationToken cancellationToken = default)
    {
        var baseAddress = Environment.GetEnvironmentVariable("SELDAREL_CALLOOK_URL") is { Length: > 0 } configured ? configured : "https://callook.info/";
        var address = new Uri(new Uri(baseAddress.TrimEnd('/') + "/"), Uri.EscapeDataString(ContactRules.NormalizeCallSign(callSign)) + "/json");
        JsonElement answer;
        try
        {
            using var response = await Http.GetAsync(address, cancellationToken);
            if (!response.IsSuccessStatusCode)
                throw new IOException($"The call-sign lookup service answered {(int)response.StatusCode} {response.ReasonPhrase}. Try again later, or complete the contact manually.");
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            answer = document.RootElement.Clone();
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            throw new IOException("The call-sign lookup service could not be reached or sent an unreadable answer. Check the internet connection and try again, or complete the contact manually.", ex);
        }
        if (Text(answer, "status") != "VALID") return null;

        // line2 reads "NEWINGTON, CT 06111": the city before the last comma, then state and ZIP.
        var line2 = Text(answer, "address", "line2") ?? "";
        var comma = line2.LastIndexOf(',');
        var stateAndZip = comma < 0 ? [] : line2[(comma + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return new CallsignRecord(
            Name: Text(answer, "name"),
            Address: Text(answer, "address", "line1"),
            City: Blank(comma < 0 ? line2 : line2[..comma]),
            State: stateAndZip.ElementAtOrDefault(0),
            PostalCode: stateAndZip.ElementAtOrDefault(1),
            Country: "United States",
            GridSquare: Text(answer, "location", "gridsquare"),
            LicenseClass: Text(answer, "current", "operClass")?.ToUpperInvariant() switch
            {
                null => null,
                "EXTRA" => "Amateur Extra",
                "GENERAL" => "General",
                "TECHNICIAN" => "Technician",
                "ADVANCED" => "Advanced",
                "NOVICE" => "Novice",
                _ => "Other"
            });
    }

    /// <summary>The trimmed string at the path, or null when it is missing, not a string or blank.</summary>
    private static string? Text(JsonElement element, params string[] path)
    {
        foreach (var name in path)
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out element)) return null;
        return element.ValueKind == JsonValueKind.String ? Blank(element.GetString()) : null;
    }

    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

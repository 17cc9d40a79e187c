/*
 * Exports two contacts to Excel, CSV, ADIF text and ADIF XML, then reads each file back to check
 * headers, times, numbers and escaping. The first contact falls on an ambiguous New York local
 * time and has notes with a comma, quotes and a newline. The second uses a kHz frequency, the band
 * "Other", a digital mode and an empty received report. The ADIF tests expect that band and that
 * empty report to be left out.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ClosedXML.Excel;
using Seldarel.Core;
using Seldarel.Integrations;

namespace Seldarel.Tests;

public class ExportServiceTests : IDisposable
{
    /// <summary>
    /// The comma, the quotes and the newline test CSV quoting and the character counts in ADIF
    /// field tags.
    /// </summary>
    private const string Notes = "Portable, \"QRP\"\nantenna";
    private readonly TestFolder _folder = new();
    /// <summary>
    /// The profile's zone sets the local-time column. Its call sign is expected in ADIF as
    /// STATION_CALLSIGN.
    /// </summary>
    private readonly UserProfile _profile = new() { DisplayName = "Pat", CallSign = "K1ABC", TimeZoneId = TestFolder.Zone };
    private readonly List<Contact> _contacts =
    [
        // 2024-11-03 05:30 UTC is 01:30 EDT, the first of the two 01:30s in New York.
        TestFolder.NewContact("W1AW", "14.250", new DateTimeOffset(2024, 11, 3, 5, 30, 0, TimeSpan.Zero)),
        TestFolder.NewContact("JA1XYZ", "7074 kHz", new DateTimeOffset(2024, 7, 1, 16, 0, 5, TimeSpan.Zero))
    ];

    public ExportServiceTests()
    {
        // Fields not set here are expected to export as SSB, 59, 59, Unknown and Not sent, as the
        // CSV row shows.
        _contacts[0].Band = "20m"; _contacts[0].Notes = Notes; _contacts[0].Name = "Hiram";
        _contacts[1].Band = "Other"; _contacts[1].Mode = "FT4"; _contacts[1].ReportSent = "-10"; _contacts[1].ReportReceived = "";
    }

    public void Dispose() => _folder.Dispose();

    private string Export(string extension, Action<string, List<Contact>, UserProfile> export)
    {
        var path = Path.Combine(_folder.Path, "export." + extension);
        export(path, _contacts, _profile);
        return path;
    }

    [Fact]
    public void WritesAWorkbookWithOneRowPerContact()
    {
        using var workbook = new XLWorkbook(Export("xlsx", ExportService.ExportExcel));
        var sheet = Assert.Single(workbook.Worksheets);
        Assert.Equal(new[] { "Local time", "UTC", "Call sign", "Frequency (MHz)" }, Enumerable.Range(1, 4).Select(c => sheet.Cell(1, c).GetString()));
        Assert.Equal("Notes", sheet.Cell(1, 18).GetString());
        Assert.True(sheet.Cell(1, 1).Style.Font.Bold);
        Assert.Equal(1, sheet.SheetView.SplitRow);
        // The local time includes the zone abbreviation and offset. That way 01:30 EDT UTC-04:00
        // is distinct from the later 01:30 at UTC-05:00.
        Assert.Equal("2024-11-03 01:30:00 EDT UTC-04:00", sheet.Cell(2, 1).GetString());
        Assert.Equal("2024-11-03 05:30:00", sheet.Cell(2, 2).GetString());
        // The frequency is stored as a number, so GetDouble reads 14.25 from the text "14.250".
        Assert.Equal(14.25, sheet.Cell(2, 4).GetDouble());
        Assert.Equal(Notes, sheet.Cell(2, 18).GetString());
        Assert.Equal("JA1XYZ", sheet.Cell(3, 3).GetString());
        // One header row plus two contacts makes row 3 the last row used.
        Assert.Equal(3, sheet.LastRowUsed()!.RowNumber());
    }

    [Fact]
    public void WritesCsvWithQuotedFields()
    {
        // Splitting on CRLF keeps the note's bare newline inside its quoted field. So lines[1]
        // holds the whole first record, and lines[3] is the empty text after the final CRLF.
        var lines = File.ReadAllText(Export("csv", ExportService.ExportCsv)).Split("\r\n");
        // The CSV file is expected to begin with a UTF-8 byte order mark.
        Assert.StartsWith("\uFEFFLocal time,UTC,Call sign,Frequency (MHz),Band,Mode,Sent,Received,Name,Address,City,State / province,Postal code,Country,Grid square,License class,QSL status,Notes", lines[0]);
        Assert.Equal("2024-11-03 01:30:00 EDT UTC-04:00,2024-11-03 05:30:00,W1AW,14.25,20m,SSB,59,59,Hiram,,,,,,,Unknown,Not sent,\"Portable, \"\"QRP\"\"\nantenna\"", lines[1]);
        // 16:00:05 UTC is 12:00:05 EDT, and "7074 kHz" is written as 7.074.
        Assert.StartsWith("2024-07-01 12:00:05 EDT UTC-04:00,2024-07-01 16:00:05,JA1XYZ,7.074,Other,FT4,-10,,", lines[2]);
        Assert.Equal("", lines[3]);
    }

    [Fact]
    public void WritesAdifTextInUtc()
    {
        var text = File.ReadAllText(Export("adi", ExportService.ExportAdif));
        var header = text[..text.IndexOf("<EOH>", StringComparison.Ordinal)];
        Assert.Contains("<ADIF_VER:5>3.1.4", header);
        Assert.Contains("<PROGRAMID:", header);
        // Adding 5 to header.Length skips the five characters of "<EOH>".
        var records = text[(header.Length + 5)..].Split("<EOR>").Where(r => r.Trim().Length > 0).ToArray();
        Assert.Equal(2, records.Length);

        // Every length must match the value that follows it.
        var fields = records.Select(r => Regex.Matches(r, @"<(\w+):(\d+)>").ToDictionary(m => m.Groups[1].Value, m => r.Substring(m.Index + m.Length, int.Parse(m.Groups[2].Value)))).ToArray();
        Assert.Equal("W1AW", fields[0]["CALL"]);
        // TIME_ON is written in UTC as 053000, even though the local time was 01:30.
        Assert.Equal(("20241103", "053000", "14.25", "20m", "SSB"), (fields[0]["QSO_DATE"], fields[0]["TIME_ON"], fields[0]["FREQ"], fields[0]["BAND"], fields[0]["MODE"]));
        Assert.Equal(Notes, fields[0]["NOTES"]);
        Assert.Equal("K1ABC", fields[0]["STATION_CALLSIGN"]);
        // FT4 is expected as MODE MFSK with SUBMODE FT4. The band "Other" and the empty received
        // report produce no BAND or RST_RCVD field.
        Assert.Equal(("MFSK", "FT4", "160005"), (fields[1]["MODE"], fields[1]["SUBMODE"], fields[1]["TIME_ON"]));
        Assert.False(fields[1].ContainsKey("BAND"));
        Assert.False(fields[1].ContainsKey("RST_RCVD"));
    }

    [Fact]
    public void WritesAdifXmlWithOneRecordPerContact()
    {
        // The mode is changed only in this test, to check that the XML form maps PSK31 to MODE PSK
        // with SUBMODE PSK31.
        _contacts[1].Mode = "PSK31";
        // The same ExportAdif call is expected to write XML because the path ends in .adx.
        var document = XDocument.Load(Export("adx", ExportService.ExportAdif));
        Assert.Equal("3.1.4", document.Root!.Element("HEADER")!.Element("ADIF_VER")!.Value);
        var records = document.Root.Element("RECORDS")!.Elements("RECORD").ToArray();
        Assert.Equal(2, records.Length);
        Assert.Equal(("W1AW", "20241103", "053000"), (records[0].Element("CALL")!.Value, records[0].Element("QSO_DATE")!.Value, records[0].Element("TIME_ON")!.Value));
        Assert.Equal(Notes, records[0].Element("NOTES")!.Value);
        Assert.Equal(("PSK", "PSK31"), (records[1].Element("MODE")!.Value, records[1].Element("SUBMODE")!.Value));
    }
}

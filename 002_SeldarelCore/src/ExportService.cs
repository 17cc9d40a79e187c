using System.Globalization;
using System.Text;
using System.Xml.Linq;
using ClosedXML.Excel;
using Seldarel.Core;

namespace Seldarel.Integrations;

/// <summary>
/// Writes the contacts it is given, in the order given, to one report or interchange file. The
/// caller picks the path and moves the finished file into Reports.
/// </summary>
public static class ExportService
{
    private static readonly string[] Headers =
        ["Local time", "UTC", "Call sign", "Frequency (MHz)", "Band", "Mode", "Sent", "Received", "Name", "Address", "City",
         "State / province", "Postal code", "Country", "Grid square", "License class", "QSL status", "Notes"];

    /// <summary>The frequency column of Headers, written to Excel as a number.</summary>
    private const int FrequencyColumn = 3;

    public static void ExportExcel(string path, List<Contact> contacts, UserProfile profile)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("Contacts");
        for (var column = 0; column < Headers.Length; column++) sheet.Cell(1, column + 1).Value = Headers[column];
        for (var row = 0; row < contacts.Count; row++)
        {
            var values = Row(contacts[row], profile);
            for (var column = 0; column < values.Length; column++)
                sheet.Cell(row + 2, column + 1).Value = column == FrequencyColumn ? contacts[row].FrequencyMHz : values[column];
        }
        sheet.Row(1).Style.Font.Bold = true;
        sheet.SheetView.FreezeRows(1);
        sheet.Columns().AdjustToContents();
        workbook.SaveAs(path);
    }

    public static void ExportCsv(string path, List<Contact> contacts, UserProfile profile)
    {
        var text = new StringBuilder();
        foreach (var values in contacts.Select(c => Row(c, profile)).Prepend(Headers))
            text.Append(string.Join(",", values.Select(CsvField))).Append("\r\n");
        // The byte order mark lets spreadsheet programs read the file as UTF-8.
        File.WriteAllText(path, text.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
    }

    /// <summary>Writes ADIF XML for a .adx path and ADIF text for any other.</summary>
    public static void ExportAdif(string path, List<Contact> contacts, UserProfile profile)
    {
        var header = new[] { ("ADIF_VER", AdifVersion), ("PROGRAMID", ProgramId) };
        if (string.Equals(Path.GetExtension(path), ".adx", StringComparison.OrdinalIgnoreCase))
        {
            new XDocument(new XElement("ADX",
                new XElement("HEADER", header.Select(f => new XElement(f.Item1, f.Item2))),
                new XElement("RECORDS", contacts.Select(c => new XElement("RECORD", AdifFields(c, profile).Select(f => new XElement(f.Name, f.Value)))))))
                .Save(path);
            return;
        }
        var text = new StringBuilder("ADIF export of the visible contacts\r\n");
        foreach (var (name, value) in header) text.Append(AdifField(name, value));
        text.Append("<EOH>\r\n");
        foreach (var contact in contacts)
        {
            foreach (var (name, value) in AdifFields(contact, profile)) text.Append(AdifField(name, value));
            text.Append("<EOR>\r\n");
        }
        File.WriteAllText(path, text.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }

    private const string AdifVersion = "3.1.4";
    private const string ProgramId = "Seldarel";

    private static string[] Row(Contact contact, UserProfile profile) =>
    [
        TimeService.Format(contact.ContactTimeUtc, profile.TimeZoneId),
        contact.ContactTimeUtc.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        contact.CallSign, Frequency(contact), contact.Band, contact.Mode, contact.ReportSent, contact.ReportReceived,
        contact.Name, contact.Address, contact.City, contact.State, contact.PostalCode, contact.Country,
        contact.GridSquare, contact.LicenseClass, contact.QslStatus, contact.Notes
    ];

    private static string Frequency(Contact contact) =>
        contact.FrequencyMHz.ToString("0.############################", CultureInfo.InvariantCulture);

    private static string CsvField(string value) =>
        value.IndexOfAny([',', '"', '\r', '\n']) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";

    /// <summary>ADIF counts a value's length in bytes of the UTF-8 text.</summary>
    private static string AdifField(string name, string value) => $"<{name}:{Encoding.UTF8.GetByteCount(value)}>{value} ";

    /// <summary>Contact times are UTC; empty values are left out.</summary>
    private static IEnumerable<(string Name, string Value)> AdifFields(Contact contact, UserProfile profile)
    {
        var utc = contact.ContactTimeUtc.UtcDateTime;
        var mode = contact.Mode.Trim().ToUpperInvariant();
        // ADIF lists these modes as submodes of a wider mode.
        var (adifMode, submode) = mode switch
        {
            "FT4" or "JS8" => ("MFSK", mode),
            "PSK31" => ("PSK", mode),
            _ => (mode, "")
        };
        var band = contact.Band.Equals("Other", StringComparison.OrdinalIgnoreCase) ? "" : contact.Band.ToLowerInvariant();
        (string, string)[] fields =
        [
            ("CALL", contact.CallSign),
            ("QSO_DATE", utc.ToString("yyyyMMdd", CultureInfo.InvariantCulture)),
            ("TIME_ON", utc.ToString("HHmmss", CultureInfo.InvariantCulture)),
            ("FREQ", Frequency(contact)),
            ("BAND", band),
            ("MODE", adifMode),
            ("SUBMODE", submode),
            ("RST_SENT", contact.ReportSent),
            ("RST_RCVD", contact.ReportReceived),
            ("NAME", contact.Name),
            ("ADDRESS", contact.Address),
            ("QTH", contact.City),
            ("STATE", contact.State),
            ("COUNTRY", contact.Country),
            ("GRIDSQUARE", contact.GridSquare),
            ("NOTES", contact.Notes),
            ("STATION_CALLSIGN", profile.CallSign)
        ];
        return fields.Where(f => !string.IsNullOrWhiteSpace(f.Item2)).Select(f => (f.Item1, f.Item2.Trim()));
    }
}

// Stand-in for the Callook call-sign lookup service, which these machines cannot reach. It answers
// GET /{CALL}/json on 127.0.0.1 from the made-up US records in records.tsv beside it (call sign,
// name, street, "CITY, ST ZIP" line, license class, grid square, tab-separated), in the shape that
// CallsignLookupService reads. Start it with the port to listen on, then point
// SELDAREL_CALLOOK_URL at http://127.0.0.1:{port}/.
using System.Net;
using System.Text;
using System.Text.Json;

if (args.Length != 1 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("Usage: dotnet run --project stubs/Callook -- <port>");
    return 2;
}
var records = File.ReadLines(Path.Combine(AppContext.BaseDirectory, "records.tsv"))
    .Select(line => line.Split('\t'))
    .Where(fields => fields.Length == 6)
    .ToDictionary(fields => fields[0].ToUpperInvariant());

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Callook stand-in listening on http://127.0.0.1:{port}/ with {records.Count} records.");
while (true)
{
    var context = await listener.GetContextAsync();
    var parts = context.Request.Url!.AbsolutePath.Trim('/').Split('/');
    object answer;
    if (context.Request.HttpMethod != "GET" || parts.Length != 2 || parts[1] != "json")
    {
        context.Response.StatusCode = 404;
        answer = new { status = "INVALID" };
    }
    else if (records.TryGetValue(Uri.UnescapeDataString(parts[0]).ToUpperInvariant(), out var record))
        answer = new
        {
            status = "VALID",
            type = "PERSON",
            current = new { callsign = record[0], operClass = record[4] },
            name = record[1],
            address = new { line1 = record[2], line2 = record[3], attn = "" },
            location = new { gridsquare = record[5] }
        };
    else
        answer = new { status = "INVALID" };
    var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer));
    context.Response.ContentType = "application/json";
    await context.Response.OutputStream.WriteAsync(body);
    context.Response.Close();
}

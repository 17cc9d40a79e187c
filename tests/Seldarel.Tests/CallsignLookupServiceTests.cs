/*
 * Runs the call-sign lookup over HTTP on the loopback address. Each test gives the local listener
 * one JSON body and a status to answer with. It then checks the record the lookup returns and the
 * path the lookup asked for. xUnit makes a new instance for each test, so each test gets its own
 * listener and port, which the constructor opens and Dispose closes.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Seldarel.Integrations;

namespace Seldarel.Tests;

/// <summary>
/// Runs the lookup against a listener on this machine that answers in Callook's shape; the
/// lookup finds it through SELDAREL_CALLOOK_URL.
/// </summary>
public sealed class CallsignLookupServiceTests : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _baseAddress;

    public CallsignLookupServiceTests()
    {
        // A port that was free a moment ago, found by letting the system choose one.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        // Stopping the probe frees the port so the HttpListener below can bind to it.
        probe.Stop();
        _baseAddress = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(_baseAddress);
        _listener.Start();
    }

    public void Dispose() => _listener.Close();

    /// <summary>Answers one request with the body and status, and returns the path asked for.</summary>
    private async Task<string> AnswerOnce(string json, int status = 200)
    {
        var context = await _listener.GetContextAsync();
        context.Response.StatusCode = status;
        var body = Encoding.UTF8.GetBytes(json);
        await context.Response.OutputStream.WriteAsync(body);
        context.Response.Close();
        return context.Request.Url!.AbsolutePath;
    }

    private async Task<(CallsignRecord? Record, string Path)> Lookup(string call, string json, int status = 200)
    {
        // Environment variables are shared by the whole process, so the variable is set before
        // every lookup to point the service at this instance's port.
        Environment.SetEnvironmentVariable("SELDAREL_CALLOOK_URL", _baseAddress);
        // The answering task starts before the lookup and is awaited after it. Awaiting it first
        // would wait for a request that has not been sent yet.
        var server = AnswerOnce(json, status);
        var record = await CallsignLookupService.LookupAsync(call);
        return (record, await server);
    }

    [Fact]
    public async Task MapsAValidRecord()
    {
        const string json = """
            {"status":"VALID","type":"PERSON","current":{"callsign":"W1AW","operClass":"EXTRA"},
             "name":"HIRAM P MAXIM","address":{"line1":"225 MAIN ST","line2":"NEWINGTON, CT 06111","attn":""},
             "location":{"latitude":"41.7","longitude":"-72.7","gridsquare":"FN31pr"}}
            """;
        // The call is expected to be trimmed and upper-cased before it goes into the request path.
        var (record, path) = await Lookup(" w1aw ", json);
        Assert.Equal("/W1AW/json", path);
        // The test expects line2 "NEWINGTON, CT 06111" to be split into city, state and ZIP. It
        // also expects the country to be filled in as United States and EXTRA to become "Amateur
        // Extra". Latitude and longitude are not part of the record.
        Assert.Equal(new CallsignRecord("HIRAM P MAXIM", "225 MAIN ST", "NEWINGTON", "CT", "06111", "United States", "FN31pr", "Amateur Extra"), record);
    }

    [Fact]
    public async Task LeavesMissingFieldsNull()
    {
        // An empty name and absent fields are expected to become null. A line2 with no comma is
        // taken whole as the city.
        var (record, _) = await Lookup("W1AW", """{"status":"VALID","current":{"operClass":"TECHNICIAN"},"name":"","address":{"line2":"HARTFORD"}}""");
        Assert.Equal(new CallsignRecord(null, null, "HARTFORD", null, null, "United States", null, "Technician"), record);
    }

    [Fact]
    public async Task AnInvalidCallGivesNoRecord() =>
        Assert.Null((await Lookup("ZZ9ZZZ", """{"status":"INVALID"}""")).Record);

    [Fact]
    public async Task AServerErrorThrows()
    {
        // A 500 status must come back as an IOException whose message names the status, not as a
        // null record.
        var error = await Assert.ThrowsAsync<IOException>(() => Lookup("W1AW", "{}", 500));
        Assert.Contains("500", error.Message);
    }

    /// <summary>
    /// The slash in a portable call is escaped as %2F, so it stays inside the single path segment.
    /// </summary>
    [Fact]
    public void QrzUriNormalizesAndEscapesTheCallSign() =>
        Assert.Equal("https://www.qrz.com/db/K1ABC%2FP", CallsignLookupService.QrzUri(" k1abc/p ").AbsoluteUri);
}

/*
 * Tests the server client against a local HttpListener that replays canned answers and records
 * each request. The tests cover sending the outbox, activation refusal and offline, version
 * comparison, download with a hash check, and applying an update zip. Closed is an address with no
 * server, so calls to it take the offline path. Temp makes a fresh temporary folder for each
 * store, download and zip.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using GarmeLin.Core;
using Xunit;

namespace GarmeLin.Tests;

public class ServerTests
{
    /// <summary>A listener on 127.0.0.1 that answers requests in turn with the given status and body
    /// and keeps what the client sent.</summary>
    sealed class Listener : IDisposable
    {
        readonly HttpListener _l = new();
        public readonly List<(string Path, string Body)> Got = [];
        public string Url { get; }

        public Listener(params (int Status, string Body)[] answers)
        {
            // Binding to port 0 lets the system pick a free port; the TcpListener is stopped so
            // HttpListener can take the same port.
            var t = new TcpListener(IPAddress.Loopback, 0);
            t.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)t.LocalEndpoint).Port}";
            t.Stop();
            _l.Prefixes.Add(Url + "/");
            _l.Start();
            // Runs in the background and answers exactly as many requests as answers were given,
            // in order.
            _ = Task.Run(async () =>
            {
                foreach (var (status, body) in answers)
                {
                    var c = await _l.GetContextAsync();
                    // The request is recorded before the reply is closed, so the entry is in Got
                    // by the time the client has its answer.
                    Got.Add((c.Request.Url!.AbsolutePath, new StreamReader(c.Request.InputStream).ReadToEnd()));
                    c.Response.StatusCode = status;
                    c.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
                    c.Response.Close();
                }
            });
        }

        public void Dispose() => _l.Close();
    }

    const string Closed = "http://127.0.0.1:1";

    static string Temp() => Directory.CreateTempSubdirectory("garmelin_server_").FullName;

    [Fact]
    public async Task Outbox_AcceptedItemsAreRemoved_RefusedAndUnsentStay()
    {
        // Two items are queued, check first and then error; the server accepts the first with 200
        // and refuses the second with 403.
        var box = Outbox.Default(Temp());
        box.Enqueue("check", "1.0.0", "ru", new JsonObject { ["n"] = 1 });
        box.Enqueue("error", "1.0.0", "ru", Outbox.ErrorPayload(new IOException("boom")));
        using var srv = new Listener((200, "{}"), (403, "{\"error\":\"license\"}"));
        await new ServerClient(srv.Url, null).SendOutboxAsync(box, "LIC", default);

        // The accepted item is removed and the refused one stays; its file name carries its kind.
        var left = Assert.Single(box.Files());
        Assert.Contains("_error_", left);
        Assert.Equal("/api/v1/outbox", srv.Got[0].Path);
        var sent = JsonNode.Parse(srv.Got[0].Body)!;
        Assert.Equal("check", (string?)sent["kind"]);
        Assert.Equal("LIC", (string?)sent["license"]);
        Assert.Equal(1, (int?)sent["payload"]!["n"]);
        // No server: the item waits for the next time.
        await new ServerClient(Closed, null).SendOutboxAsync(box, null, default);
        Assert.Single(box.Files());
    }

    [Fact]
    public void ForUpload_HidesSerials_OnACopy()
    {
        var s = new RawSnapshot();
        s.Wmi[RawSnapshot.Key(Collector.Cimv2, "Win32_BIOS")] = new WmiResult { Rows = [new() { ["SerialNumber"] = "SN12345" }] };
        // ForUpload serialises a masked copy, and the original snapshot still holds the serial.
        Assert.DoesNotContain("SN12345", Outbox.ForUpload(s).ToJsonString());
        Assert.Equal("SN12345", s.Get(Collector.Cimv2, "Win32_BIOS")!.Rows[0]["SerialNumber"]);
    }

    [Fact]
    public async Task Activate_RefusedByServer_ComesBackAsRefusal()
    {
        using var srv = new Listener((403, "{\"error\":\"badCode\"}"));
        // A 403 with error badCode maps to LicenseReply.BadCode with an empty license JSON; the
        // request body carries the code as sent.
        var r = await new ServerClient(srv.Url, null).ActivateAsync("ANPD-AAAA-BBBB-CCCC", "dev", "1.0.0", "ABCDEFGHJKLMNPQR", true);
        Assert.Equal(ServerClient.LicenseReply.BadCode, r.Reply);
        Assert.Equal("", r.LicenseJson);
        Assert.Equal("ANPD-AAAA-BBBB-CCCC", (string?)JsonNode.Parse(srv.Got[0].Body)!["code"]);
        // With null for the last two arguments and no server, the call gives Offline rather than
        // throwing.
        var none = await new ServerClient(Closed, null).ActivateAsync("ANPD-AAAA-BBBB-CCCC", "dev", "1.0.0", null, null);
        Assert.Equal(ServerClient.LicenseReply.Offline, none.Reply);
    }

    [Fact]
    public void IsNewer_ComparesNumbers()
    {
        // Parts compare as numbers, so 9 is below 10 in the third place; equal versions and a
        // non-numeric one are not newer.
        Assert.True(Updates.IsNewer("1.2.9", "1.2.10"));
        Assert.False(Updates.IsNewer("1.10.0", "1.9.9"));
        Assert.False(Updates.IsNewer("1.2.3", "1.2.3"));
        Assert.False(Updates.IsNewer("1.2.3", "latest"));
    }

    [Fact]
    public async Task Download_HashMismatch_IsRefused()
    {
        var dir = Temp();
        // The five-byte body matches Size, so only the hash check can refuse it; nothing is then
        // left under Updates.FileName.
        var m = new UpdateManifest { Version = "9.9.9", File = "GarmeLin.zip", Size = 5, Sha256 = new string('0', 64), Signature = "AAAA" };
        using var srv = new Listener((200, "hello"));
        Assert.Null(await new ServerClient(srv.Url, null).DownloadAsync(m, dir, default));
        // The download path is built from the manifest's File name.
        Assert.Equal("/api/v1/update/file/GarmeLin.zip", srv.Got[0].Path);
        Assert.False(File.Exists(Path.Combine(dir, Updates.FileName)));
    }

    [Fact]
    public void Apply_ReplacesProgramAndData_OrLeavesThemAsTheyWere()
    {
        var app = Temp();
        var exe = Path.Combine(app, "Prog.exe");
        File.WriteAllText(exe, "old");
        Directory.CreateDirectory(Path.Combine(app, "data"));
        File.WriteAllText(Path.Combine(app, "data", "cpu.json"), "old");
        // Builds a zip whose entries are the given relative paths, each one holding the text new.
        string Zip(params string[] names)
        {
            var src = Temp();
            foreach (var n in names)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(src, n))!);
                File.WriteAllText(Path.Combine(src, n), "new");
            }
            var zip = Path.Combine(Temp(), "u.zip");
            ZipFile.CreateFromDirectory(src, zip);
            return zip;
        }

        // A data file that cannot be put in place (a folder stands there) undoes the whole update.
        Directory.CreateDirectory(Path.Combine(app, "data", "lang.json"));
        // The zip names the program GarmeLin.exe while the installed one is Prog.exe; Apply puts
        // it in place of the path given as its third argument.
        Assert.ThrowsAny<IOException>(() => Updates.Apply(Zip("GarmeLin.exe", "data/lang.json"), app, exe));
        // The program is still old after the failure, so its replacement was undone.
        Assert.Equal("old", File.ReadAllText(exe));
        Directory.Delete(Path.Combine(app, "data", "lang.json"));

        var ok = Zip("GarmeLin.exe", "data/cpu.json");
        Updates.Apply(ok, app, exe);
        Assert.Equal("new", File.ReadAllText(exe));
        Assert.Equal("new", File.ReadAllText(Path.Combine(app, "data", "cpu.json")));
        // After a successful update the zip is deleted and no .old backup file remains anywhere
        // under the app folder.
        Assert.False(File.Exists(ok));
        Assert.Empty(Directory.GetFiles(app, "*.old", SearchOption.AllDirectories));
    }
}

// One test for each job of the launcher, then the rules those jobs rest on.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

public class LauncherTests
{
    const string Offline = "server = offline\n";
    const string Patched = "http://127.000000000.0.1:5144";

    static string Where(string json) { return "?where=" + Uri.EscapeDataString(json); }

    static string Dead() { return "http://127.0.0.1:" + Rig.FreePort(); }

    // ------------------------------------------------------------------ launch

    [Fact]
    public void LaunchStartsTheGameWithItsArgumentsAndExitsAfterIt()
    {
        using (var rig = new Rig())
        {
            string server = rig.StartServer();
            var launcher = rig.Start("server = " + server + "\n", "-x");
            launcher.StandardInput.Write("GET /classes/Version\nPOST /classes/Score {\"SongID\":\"abcdefghij\"}\n");
            launcher.StandardInput.Close();
            Assert.True(launcher.WaitForExit(30000));
            Assert.Contains("Game args: -x", rig.Output);
            Assert.Contains("200 {\"results\":[]}", rig.Output);
            Assert.Contains("201 {\"objectId\":", rig.Output);
            Assert.Contains("GET /classes/Version (0 bytes) -> remote 200", rig.Log);
            Assert.Contains("POST /classes/Score (23 bytes) -> remote 201", rig.Log);
            Assert.Contains("Game exited", rig.Log);
            Assert.False(Rig.Listening(5144));
        }
    }

    [Fact]
    public void LaunchWithoutGameBesideARunningLauncherUsesThatOne()
    {
        using (var first = new Rig())
        {
            first.Start(Offline);
            using (var second = new Rig(waitForPort: false))
            {
                File.Delete(Path.Combine(second.Dir, "Game_Original.exe"));
                Assert.True(second.Start(Offline, "").WaitForExit(30000));
                Assert.Contains("Port 5144 already in use, using the existing server", second.Log);
                Assert.Contains("Game_Original.exe not found", second.Log);
            }
            Assert.Equal(200, Rig.Call("GET", "/classes/Version").Status);
        }
    }

    [Fact]
    public void ServerOnlyServesAndStartsNoGame()
    {
        using (var rig = new Rig())
        {
            var launcher = rig.Start(Offline);
            Assert.Contains("\"Ver\":100", Rig.Call("GET", "/classes/Version").Body);
            Thread.Sleep(1000);
            Assert.False(launcher.HasExited);
            Assert.DoesNotContain("Started", rig.Log.Replace("Server started", ""));
            Assert.DoesNotContain("Game args", rig.Output);
        }
    }

    // --------------------------------------------------------------------- log

    [Fact]
    public void LogIsEmptiedAtStartAndNamesServersExchangesAndErrors()
    {
        using (var rig = new Rig())
        {
            File.WriteAllText(Path.Combine(rig.Dir, "riffapi.log"), "line of an earlier run\n");
            string dead = Dead();
            rig.Start("server = " + dead + "\n");
            Rig.Call("POST", "/classes/Foo", "{\"a\":1}");
            string log = rig.Log;
            Assert.DoesNotContain("earlier run", log);
            Assert.Contains("Servers: " + dead, log);
            Assert.Contains("Community server unreachable, starting in offline mode", log);
            Assert.Contains("POST /classes/Foo (7 bytes) -> local 201 {\"objectId\":", log);
            Assert.Contains("    body: {\"a\":1}", log);
        }
    }

    // --------------------------------------------------------------- DLL patch

    [Fact]
    public void DllPatchOverwritesTheAddressInPlace()
    {
        using (var rig = new Rig())
        {
            string dll = Path.Combine(rig.Dir, "ParseOctane.dll");
            File.WriteAllText(dll, "MZ\0head http://riffapi.server.example/1/\0tail");
            rig.Start(Offline);
            Assert.Equal("MZ\0head " + Patched + "/1/\0tail", File.ReadAllText(dll));
            Assert.Contains("Patched ParseOctane.dll to " + Patched, rig.Log);
        }
    }

    [Fact]
    public void DllPatchTakesTheHttpsFormAndLeavesAPatchedFileAlone()
    {
        using (var rig = new Rig())
        {
            string dll = Path.Combine(rig.Dir, "ParseOctane.dll");
            File.WriteAllText(dll, "<https://parseapi.back4app.com>");
            rig.Stop(rig.Start(Offline));
            Assert.Equal("<" + Patched + ">", File.ReadAllText(dll));
            var written = File.GetLastWriteTimeUtc(dll);
            Thread.Sleep(1100);
            rig.Start(Offline);
            Assert.DoesNotContain("Patched", rig.Log);
            Assert.Equal(written, File.GetLastWriteTimeUtc(dll));
        }
    }

    // ------------------------------------------------------------------ config

    [Fact]
    public void ConfigReadsServerListsCommentsOfflineAndRecord()
    {
        using (var rig = new Rig())
        {
            string a = Dead(), b = Dead();
            rig.Stop(rig.Start("# server = offline\n= no key\nserver = " + a + "/, " + a + ";" + b + "/ " + a + "\nrecord = 1\n"));
            Assert.Contains("Servers: " + a + ", " + b + "\r\n", rig.Log);
            Assert.Single(Directory.GetDirectories(Path.Combine(rig.Dir, "sessions")));
            Directory.Delete(Path.Combine(rig.Dir, "sessions"), true);

            rig.Start("server = " + a + " offline " + b + "\n");
            Assert.Contains("Servers: offline", rig.Log);
            Assert.False(Directory.Exists(Path.Combine(rig.Dir, "sessions")));
        }
    }

    // ------------------------------------------------------------ server probe

    [Fact]
    public void ProbeUsesTheServerThatAnswersElseGoesOffline()
    {
        using (var rig = new Rig())
        {
            string dead = Dead(), live = rig.StartServer();
            rig.Stop(rig.Start("server = " + dead + ", " + live + "\n"));
            Assert.Contains("Using server " + live, rig.Log);

            rig.Start("server = " + dead + "\n");
            Assert.Contains("starting in offline mode", rig.Log);
            Assert.Contains("\"Ver\":100", Rig.Call("GET", "/classes/Version").Body);
        }
    }

    // ---------------------------------------------------------------- listener

    [Fact]
    public void ListenerAnswersWithStatusLineAndContentLength()
    {
        using (var rig = new Rig())
        {
            rig.Start(Offline);
            using (var tcp = new TcpClient("127.0.0.1", 5144))
            {
                var stream = tcp.GetStream();
                Rig.Write(stream, "POST /classes/Foo HTTP/1.1\r\nContent-Length: 7\r\nConnection: close\r\n\r\n{\"a\":1}");
                string reply = Rig.ReadResponse(stream);
                Assert.StartsWith("HTTP/1.1 201 Created\r\n", reply);
                Assert.Contains("Content-Length: " + Encoding.UTF8.GetByteCount(Rig.Parse(reply).Body) + "\r\n", reply);
                Assert.Contains("    body: {\"a\":1}", rig.Log);
            }
        }
    }

    [Fact]
    public void ListenerHandlesChunkedContinueKeepAliveCloseAndOverride()
    {
        using (var rig = new Rig())
        {
            rig.Start(Offline);
            using (var tcp = new TcpClient("127.0.0.1", 5144))
            {
                var stream = tcp.GetStream();
                Rig.Write(stream, "POST /classes/Chunky HTTP/1.1\r\nTransfer-Encoding: chunked\r\n\r\n"
                                  + "5;note=x\r\n{\"b\":\r\n2\r\n2}\r\n0\r\n\r\n");
                Assert.StartsWith("HTTP/1.1 201", Rig.ReadResponse(stream));
                Rig.Write(stream, "POST /classes/Later HTTP/1.1\r\nExpect: 100-continue\r\nContent-Length: 7\r\n\r\n");
                Assert.Equal("HTTP/1.1 100 Continue\r\n\r\n", Encoding.ASCII.GetString(ReadBytes(stream, 25)));
                Rig.Write(stream, "{\"c\":3}");
                Assert.StartsWith("HTTP/1.1 201", Rig.ReadResponse(stream));
                Rig.Write(stream, "POST /classes/Foo HTTP/1.1\r\nX-HTTP-Method-Override: GET\r\nContent-Length: 0\r\n\r\n");
                Assert.EndsWith("{\"results\":[],\"count\":0}", Rig.ReadResponse(stream));
                Rig.Write(stream, "GET /classes/Bar HTTP/1.1\r\nConnection: close\r\n\r\n");
                Assert.Contains("Connection: close", Rig.ReadResponse(stream));
                Assert.Equal(0, stream.Read(new byte[1], 0, 1));
            }
            using (var tcp = new TcpClient("127.0.0.1", 5144))
            {
                var stream = tcp.GetStream();
                Rig.Write(stream, "GET /classes/Baz HTTP/1.0\r\n\r\n");
                Assert.StartsWith("HTTP/1.1 200", Rig.ReadResponse(stream));
                Assert.Equal(0, stream.Read(new byte[1], 0, 1));
            }
            string log = rig.Log;
            Assert.Contains("    body: {\"b\":2}", log);
            Assert.Contains("    body: {\"c\":3}", log);
            Assert.Contains("GET /classes/Foo (0 bytes) -> local 200", log);
        }
    }

    static byte[] ReadBytes(Stream stream, int count)
    {
        var data = new byte[count];
        for (int read = 0; read < count; ) read += stream.Read(data, read, count - read);
        return data;
    }

    // -------------------------------------------------------------- forwarding

    [Fact]
    public void ForwardingReachesTheServerAndRewritesItsFileUrls()
    {
        using (var rig = new Rig())
        {
            string server = rig.StartServer();
            rig.Start("server = " + server + "\n");
            Assert.Equal(201, Rig.Call("POST", "/classes/Score", "{\"SongID\":\"abcdefghij\"}", "Content-Type: application/json\r\n").Status);
            Assert.Contains("\"SongID\":\"abcdefghij\"", Rig.Call("GET", "/classes/Score").Body);
            var upload = Rig.Call("POST", "/files/t.bin", "track bytes");
            Assert.Contains("\"url\":\"http://127.0.0.1:5144/files/t.bin\"", upload.Body);
            Assert.Equal("track bytes", Rig.Call("GET", "/files/t.bin").Body);
            Assert.Contains("POST /files/t.bin (11 bytes) -> remote 201", rig.Log);
        }
    }

    [Fact]
    public void ForwardingSendsParseHeadersPassesErrorsAndTakes502AsFailure()
    {
        using (var rig = new Rig())
        using (var fake = new FakeServer())
        {
            rig.Start("server = " + fake.Url + "\n");
            fake.Status = 404;
            var reply = Rig.Call("GET", "/classes/Foo", "", "X-Parse-Session-Token: r:token\r\n"
                                 + "X-Parse-REST-API-Key: secret\r\nX-Parse-Application-Id: game\r\n");
            Assert.Equal((404, "{\"code\":404,\"error\":\"fake\"}"), reply);
            Assert.Equal("r:token", fake.Headers["X-Parse-Session-Token"]);
            Assert.Equal("YOUR_APP_ID", fake.Headers["X-Parse-Application-Id"]);
            Assert.Null(fake.Headers["X-Parse-REST-API-Key"]);

            fake.Status = 502;
            Assert.Equal((200, "{\"results\":[],\"count\":0}"), Rig.Call("GET", "/classes/Foo"));
            Assert.Contains("Community server unreachable (server returned 502), offline mode for 60s", rig.Log);
        }
    }

    [Fact]
    public void ForwardingFailsOverToTheNextServerAndAnswersLocallyWhenAllFail()
    {
        using (var rig = new Rig())
        {
            int secondPort = Rig.FreePort();
            string first = rig.StartServer(), second = "http://127.0.0.1:" + secondPort;
            rig.Start("server = " + first + ", " + second + "\n");
            Assert.Contains("Using server " + first, rig.Log);
            rig.Stop(rig.Servers[first]);
            rig.StartServer(secondPort);
            Assert.Equal(201, Rig.Call("POST", "/classes/Score", "{\"SongID\":\"abcdefghij\"}").Status);
            Assert.Contains("Server " + first + " failed (", rig.Log);
            Assert.Contains("switching to " + second, rig.Log);
            Assert.Contains("\"SongID\":\"abcdefghij\"", Rig.Call("GET", "/classes/Score").Body);

            rig.Stop(rig.Servers[second]);
            Assert.Equal((200, "{\"results\":[],\"count\":0}"), Rig.Call("GET", "/classes/Score"));
            Assert.Contains("offline mode for 60s", rig.Log);
        }
    }

    // ----------------------------------------------------------- local answers

    [Fact]
    public void LocalAnswersCoverTheGamesRequestsWhenOffline()
    {
        using (var rig = new Rig())
        {
            rig.Start(Offline);
            var cases = new[]
            {
                ("POST", "/events/AppOpened", 200, "{}"),
                ("POST", "/files/x.bin", 201, "\"url\":\"http://127.0.0.1/file.bin\""),
                ("POST", "/functions/hello", 200, "{\"result\":{}}"),
                ("POST", "/login", 201, "\"sessionToken\":\"r:localsession\""),
                ("GET", "/classes/Configuration", 200, "\"OnTrackCoinValue\":10"),
                ("GET", "/classes/News", 200, "\"en\":\"RiffApi Local\""),
                ("GET", "/classes/Profile_Steam", 200, "\"Username\":\"Local\""),
                ("GET", "/classes/Version", 200, "\"Ver\":100"),
                ("POST", "/classes/_Installation", 201, "\"objectId\":\"LocalInstall\""),
                ("GET", "/classes/Track?where=x", 200, "{\"results\":[],\"count\":0}"),
                ("POST", "/classes/Track", 201, "\"createdAt\":\"2000-01-01T00:00:00.000Z\""),
                ("DELETE", "/classes/Track/abc", 200, "{}"),
            };
            foreach (var (method, path, status, expected) in cases)
            {
                var reply = Rig.Call(method, path);
                Assert.True(status == reply.Status && reply.Body.Contains(expected), method + " " + path + ": " + reply);
            }
        }
    }

    [Fact]
    public void LocalBatchAnswersOneSuccessPerRequest()
    {
        using (var rig = new Rig())
        {
            rig.Start(Offline);
            var reply = Rig.Call("POST", "/batch", "{\"requests\":[{\"method\":\"POST\"},{\"method\":\"PUT\"},{\"method\":\"DELETE\"}]}");
            Assert.Equal(3, reply.Body.Split("{\"success\":{\"objectId\":").Length - 1);
            Assert.Equal("[]", Rig.Call("POST", "/batch", "not json").Body);
        }
    }
}

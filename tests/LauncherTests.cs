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
    /// <summary>
    /// Config text that puts the launcher in offline mode, so no server is probed and every request
    /// gets a local answer.
    /// </summary>
    const string Offline = "server = offline\n";
    /// <summary>
    /// The address the launcher writes into ParseOctane.dll. The run of zeros makes it 29
    /// characters, the same length as both addresses the patch tests replace. The file can then be
    /// overwritten in place without shifting the bytes after the address.
    /// </summary>
    const string Patched = "http://127.000000000.0.1:5144";

    /// <summary>
    /// Builds a Parse-style query from raw JSON. For example, Where("{\"Track\":\"t\"}") gives
    /// "?where=%7B%22Track%22%3A%22t%22%7D". The recorder test expects the launcher to log it back
    /// unescaped.
    /// </summary>
    static string Where(string json) { return "?where=" + Uri.EscapeDataString(json); }

    /// <summary>
    /// A loopback address on a port taken from Rig.FreePort. It is used wherever a test needs a
    /// configured server that does not answer.
    /// </summary>
    static string Dead() { return "http://127.0.0.1:" + Rig.FreePort(); }

    // ------------------------------------------------------------------ launch

    [Fact]
    public void LaunchStartsTheGameWithItsArgumentsAndExitsAfterIt()
    {
        using (var rig = new Rig())
        {
            string server = rig.StartServer();
            var launcher = rig.Start("server = " + server + "\n", "-x");
            // The game stub sends each stdin line as "METHOD PATH [BODY]" to the address it reads
            // from the patched DLL, so both requests pass through the launcher.
            launcher.StandardInput.Write("GET /classes/Version\nPOST /classes/Score {\"SongID\":\"abcdefghij\"}\n");
            // Closing stdin ends the game stub's read loop. The game then exits, and the launcher
            // is expected to exit after it.
            launcher.StandardInput.Close();
            Assert.True(Rig.Exited(launcher));
            Assert.Contains("Game args: -x", rig.Output);
            Assert.Contains("200 {\"results\":[]}", rig.Output);
            Assert.Contains("201 {\"objectId\":", rig.Output);
            Assert.Contains("GET /classes/Version (0 bytes) -> remote 200", rig.Log);
            // {"SongID":"abcdefghij"} is 23 bytes: 8 for the quoted key, 12 for the quoted value,
            // plus the colon and both braces.
            Assert.Contains("POST /classes/Score (23 bytes) -> remote 201", rig.Log);
            Assert.Contains("Game exited", rig.Log);
        }
    }

    [Fact]
    public void LaunchWithoutGameBesideARunningLauncherUsesThatOne()
    {
        using (var first = new Rig())
        {
            // The first launcher runs server-only and holds port 5144. The second Rig therefore
            // must not wait for that port to open.
            first.Start(Offline);
            using (var second = new Rig(waitForPort: false))
            {
                // With Game_Original.exe renamed, the launcher is expected to start Game_Real.exe
                // instead; the log assertion below checks which file was started.
                File.Move(Path.Combine(second.Dir, "Game_Original.exe"), Path.Combine(second.Dir, "Game_Real.exe"));
                var launcher = second.Start(Offline, "-y");
                launcher.StandardInput.Close();
                Assert.True(Rig.Exited(launcher));
                Assert.Contains("Port 5144 already in use, using the existing server", second.Log);
                Assert.Contains("Started " + Path.Combine(second.Dir, "Game_Real.exe"), second.Log);
                Assert.Contains("Game args: -y", second.Output);

                File.Delete(Path.Combine(second.Dir, "Game_Real.exe"));
                // Passing an argument, even an empty string, asks for a game launch. With neither
                // executable left, the launcher logs the missing file and exits.
                Assert.True(Rig.Exited(second.Start(Offline, "")));
                Assert.Contains("Game_Original.exe not found", second.Log);
            }
            // The first launcher still answers after the second one exits, so the second neither
            // took over nor stopped it.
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
            // Start(Offline) with no game arguments means server-only mode. After a second the
            // launcher must still be running.
            Thread.Sleep(1000);
            Assert.False(launcher.HasExited);
            // "Server started" is removed first so that "Started" matches only a game start line.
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
            // Text from an earlier run. The launcher must empty the log when it starts, so this
            // text must be gone.
            File.WriteAllText(Path.Combine(rig.Dir, "riffapi.log"), "line of an earlier run\n");
            string dead = Dead();
            rig.Start("server = " + dead + "\n");
            Rig.Call("POST", "/classes/Foo", "{\"a\":1}");
            string log = rig.Log;
            Assert.DoesNotContain("earlier run", log);
            Assert.Contains("Servers: " + dead, log);
            Assert.Contains("Community server unreachable, starting in offline mode", log);
            // The dead server sends the launcher offline, so the 7-byte body {"a":1} is answered
            // locally, and the log line records that.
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
            // NUL bytes and text on both sides of the address check that only the address itself
            // is replaced. The "/1/" path after the host must survive.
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
            // The first launcher is stopped once it has patched the file, so the second start sees
            // an already patched DLL.
            rig.Stop(rig.Start(Offline));
            Assert.Equal("<" + Patched + ">", File.ReadAllText(dll));
            var written = File.GetLastWriteTimeUtc(dll);
            // More than a second passes, so a second write would leave a later last-write time
            // than the one saved.
            Thread.Sleep(1100);
            rig.Start(Offline);
            // The log is emptied at each start, so a missing "Patched" line belongs to the second
            // run.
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
            // The config mixes a commented server line, a line with no key, trailing slashes, and
            // comma, semicolon and space separators, and repeats a three times. The expected list
            // "a, b" keeps first-seen order without duplicates or slashes, and "record = 1" turns
            // recording on.
            rig.Stop(rig.Start("# server = offline\n= no key\nserver = " + a + "/, " + a + ";" + b + "/ " + a + "\nrecord = 1\n"));
            Assert.Contains("Servers: " + a + ", " + b + "\r\n", rig.Log);
            Assert.Single(Directory.GetDirectories(Path.Combine(rig.Dir, "sessions")));
            Directory.Delete(Path.Combine(rig.Dir, "sessions"), true);

            // The word offline anywhere in the server list makes the whole list offline. This
            // config has no record line, so no sessions folder appears.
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
            // The dead server is listed first, so the probe must pass over it and settle on the
            // live one.
            rig.Stop(rig.Start("server = " + dead + ", " + live + "\n"));
            Assert.Contains("Using server " + live, rig.Log);

            rig.Start("server = " + dead + "\n");
            Assert.Contains("starting in offline mode", rig.Log);
            // Once no server answers, the launcher serves its own Version object.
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
            // A raw TCP socket checks the launcher's HTTP framing, which an HTTP client library
            // would hide.
            using (var tcp = new TcpClient("127.0.0.1", 5144))
            {
                var stream = tcp.GetStream();
                Rig.Write(stream, "POST /classes/Foo HTTP/1.1\r\nContent-Length: 7\r\nConnection: close\r\n\r\n{\"a\":1}");
                string reply = Rig.ReadResponse(stream);
                Assert.StartsWith("HTTP/1.1 201 Created\r\n", reply);
                // Content-Length must count the UTF-8 bytes of the body actually sent back.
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
                // Two chunks of 5 and 2 bytes, "{\"b\":" and "2}", join to {"b":2}. The ";note=x"
                // chunk extension must be ignored, and the zero-size chunk ends the body.
                Rig.Write(stream, "POST /classes/Chunky HTTP/1.1\r\nTransfer-Encoding: chunked\r\n\r\n"
                                  + "5;note=x\r\n{\"b\":\r\n2\r\n2}\r\n0\r\n\r\n");
                Assert.StartsWith("HTTP/1.1 201", Rig.ReadResponse(stream));
                // Only the headers are sent at first. The launcher must reply with the 25-byte
                // interim "HTTP/1.1 100 Continue" block before the body arrives.
                Rig.Write(stream, "POST /classes/Later HTTP/1.1\r\nExpect: 100-continue\r\nContent-Length: 7\r\n\r\n");
                Assert.Equal("HTTP/1.1 100 Continue\r\n\r\n", Encoding.ASCII.GetString(Rig.ReadBytes(stream, 25)));
                Rig.Write(stream, "{\"c\":3}");
                Assert.StartsWith("HTTP/1.1 201", Rig.ReadResponse(stream));
                // The override header turns this POST into a GET of /classes/Foo, which is how it
                // appears in the log below.
                Rig.Write(stream, "POST /classes/Foo HTTP/1.1\r\nX-HTTP-Method-Override: GET\r\nContent-Length: 0\r\n\r\n");
                Assert.EndsWith("{\"results\":[],\"count\":0}", Rig.ReadResponse(stream));
                Rig.Write(stream, "GET /classes/Bar HTTP/1.1\r\nConnection: close\r\n\r\n");
                Assert.Contains("Connection: close", Rig.ReadResponse(stream));
                // After a reply to "Connection: close", the socket must be closed, so a read
                // returns 0 bytes.
                Assert.Equal(0, stream.Read(new byte[1], 0, 1));
            }
            using (var tcp = new TcpClient("127.0.0.1", 5144))
            {
                var stream = tcp.GetStream();
                // An HTTP/1.0 request with no keep-alive header closes the connection after its
                // reply. The reply still starts with an HTTP/1.1 status line.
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
            // A 404 from the server is not a failure: its status and body reach the game
            // unchanged.
            Assert.Equal((404, "{\"code\":404,\"error\":\"fake\"}"), reply);
            // The session token passes through as sent. The application id is replaced with
            // YOUR_APP_ID, and the REST API key is not forwarded at all.
            Assert.Equal("r:token", fake.Headers["X-Parse-Session-Token"]);
            Assert.Equal("YOUR_APP_ID", fake.Headers["X-Parse-Application-Id"]);
            Assert.Null(fake.Headers["X-Parse-REST-API-Key"]);

            // A 502, unlike the 404, counts as the server being down. The same GET is answered
            // locally, and offline mode lasts 60 seconds.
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
            // The port is reserved now, but nothing listens on it until the first server is
            // stopped. That makes the probe choose the first server.
            int secondPort = Rig.FreePort();
            string first = rig.StartServer(), second = "http://127.0.0.1:" + secondPort;
            rig.Start("server = " + first + ", " + second + "\n");
            Assert.Contains("Using server " + first, rig.Log);
            rig.Stop(rig.Servers[first]);
            rig.StartServer(secondPort);
            // The POST fails on the stopped first server and is retried on the second. Reading it
            // back below shows that the second server stored it.
            Assert.Equal(201, Rig.Call("POST", "/classes/Score", "{\"SongID\":\"abcdefghij\"}").Status);
            Assert.Contains("Server " + first + " failed (", rig.Log);
            Assert.Contains("switching to " + second, rig.Log);
            Assert.Contains("\"SongID\":\"abcdefghij\"", Rig.Call("GET", "/classes/Score").Body);

            rig.Stop(rig.Servers[second]);
            // With both servers down, the request gets the local empty-results answer.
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
            // Each case gives a method, a path, the status expected offline and a substring the
            // local reply must contain.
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
                // The failure message names the request and the whole reply, so one loop can
                // report which case broke.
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
            // Splitting on the success prefix gives one more piece than there are matches, so 3
            // requests must produce 3 successes.
            Assert.Equal(3, reply.Body.Split("{\"success\":{\"objectId\":").Length - 1);
            // A body that is not JSON still gets an answer: an empty array.
            Assert.Equal("[]", Rig.Call("POST", "/batch", "not json").Body);
        }
    }

    // ---------------------------------------------------------------- recorder

    static string SessionDir(Rig rig)
    {
        // Single() throws unless exactly one session folder exists, so the tests also check that
        // one run makes one folder.
        return Directory.GetDirectories(Path.Combine(rig.Dir, "sessions")).Single();
    }

    static string Events(Rig rig)
    {
        return File.ReadAllText(Path.Combine(SessionDir(rig), "events.jsonl"));
    }

    [Fact]
    public void RecorderWritesTheSessionsEventsAndPayloads()
    {
        using (var rig = new Rig())
        {
            string server = rig.StartServer();
            rig.Start("server = " + server + "\nrecord = on\n");
            // Each call below should map to one event type. Score gives score, a ghost_v18 POST
            // gives ghost_meta, a ghost_v18 query gives race_load, and a Track POST or GET gives
            // track_new or track_lookup. File uploads are classed by extension, with .ghost giving
            // ghost and .bin giving track_analysis.
            Rig.Call("POST", "/classes/Score", "{\"Score\":5}");
            Rig.Call("POST", "/classes/ghost_v18", "{\"Lap\":1}");
            Rig.Call("GET", "/classes/ghost_v18" + Where("{\"Track\":\"t\"}"));
            Rig.Call("POST", "/classes/Track", "{\"Name\":\"t\"}");
            Rig.Call("GET", "/classes/Track");
            Rig.Call("POST", "/files/g.ghost", "ghost bytes");
            Rig.Call("POST", "/files/t.bin", "analysis");
            string events = Events(rig);
            foreach (string line in new[] { "\"type\":\"session_start\",\"launcher\":\"2.3\"", "\"type\":\"score\",\"body\":{\"Score\":5}",
                                            "\"type\":\"ghost_meta\",\"body\":{\"Lap\":1}", "\"type\":\"race_load\",\"query\":\"/classes/ghost_v18?where={\\\"Track\\\":\\\"t\\\"}\"",
                                            "\"type\":\"track_new\",\"body\":{\"Name\":\"t\"},\"response\":{\"objectId\":",
                                            "\"type\":\"track_lookup\",\"response\":{\"results\":[{\"Name\":\"t\"",
                                            "\"type\":\"ghost\",\"dir\":\"upload\",\"file\":\"up_g.ghost\",\"bytes\":11",
                                            "\"type\":\"track_analysis\",\"dir\":\"upload\",\"file\":\"up_t.bin\",\"bytes\":8" })
                Assert.Contains(line, events);
            // Uploaded payloads are saved with an "up_" prefix. Their byte counts of 11 and 8
            // match the event lines checked above.
            string dir = SessionDir(rig);
            Assert.Equal("ghost bytes", File.ReadAllText(Path.Combine(dir, "up_g.ghost")));
            Assert.Equal("analysis", File.ReadAllText(Path.Combine(dir, "up_t.bin")));
        }
    }

    [Fact]
    public void RecorderSavesDownloadsButNotFailedTransfers()
    {
        using (var rig = new Rig())
        {
            string server = rig.StartServer();
            // The file goes straight to the server, bypassing the launcher, so only the download
            // below is recorded.
            Rig.Http.PostAsync(server + "/files/t.bin", new StringContent("analysis")).Result.EnsureSuccessStatusCode();
            rig.Start("server = " + server + "\nrecord = on\n");
            Assert.Equal(200, Rig.Call("GET", "/files/t.bin").Status);
            Assert.Equal(404, Rig.Call("GET", "/files/missing.bin").Status);
            string dir = SessionDir(rig);
            Assert.Equal("analysis", File.ReadAllText(Path.Combine(dir, "down_t.bin")));
            Assert.False(File.Exists(Path.Combine(dir, "down_missing.bin")));
            Assert.Contains("\"type\":\"track_analysis\",\"dir\":\"download\",\"file\":\"down_t.bin\",\"bytes\":8", Events(rig));
            Assert.DoesNotContain("missing", Events(rig));
        }
    }

    // -------------------------------------------------------------------- keys

    [Fact]
    public void KeysMarkTheRecordingAndOpenTheTopPage()
    {
        using (var rig = new Rig())
        {
            rig.StartXvfb();
            string server = rig.StartServer();
            var launcher = rig.Start("server = " + server + "\nrecord = on\n");
            // The RecipientID in this query is the user id expected later in the TOP-100 page URL
            // opened on F8.
            Rig.Call("GET", "/classes/Notification" + Where("{\"RecipientID\":\"76561198\"}"));
            rig.Key("F9");
            rig.Key("F10");
            rig.Key("F8");
            // The test waits for the launcher's log line about failing to open a browser, not for
            // a browser to appear. The URL it tried is checked next.
            Rig.Until(() => rig.Log.Contains("can't open browser"), 10, "the browser");
            Assert.Contains("Music: opening " + server + "/top?user=76561198", rig.Log);
            Assert.Contains("\"type\":\"mark\",\"key\":\"F9\",\"meaning\":\"bad\"", Events(rig));
            Assert.Contains("\"type\":\"mark\",\"key\":\"F10\",\"meaning\":\"good\"", Events(rig));

            rig.Stop(launcher);
            // In offline mode there is no server page, so F8 is expected to log that instead.
            rig.Start(Offline);
            rig.Key("F8");
            Rig.Until(() => rig.Log.Contains("Music: offline, no TOP-100 page"), 10, "the offline answer");
        }
    }

    // -------------------------------------------------------------- share music

    static string Song(Rig rig, string name, long size)
    {
        // The file holds "song <name>", and SetLength then pads it with zeros or cuts it to the
        // exact size; size 0 gives an empty file. The "hst:" prefix is the path form written to
        // the song cache. For example, 40 * 1024 * 1024 + 1 is 41,943,041 bytes, one byte over 40
        // MiB.
        string path = Path.Combine(rig.Dir, "songs", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using (var file = File.Create(path))
        {
            if (size > 0) file.Write(Encoding.ASCII.GetBytes("song " + name));
            file.SetLength(size);
        }
        return "hst:" + path;
    }

    static int Head(string server, string id)
    {
        return (int)Rig.Http.SendAsync(new HttpRequestMessage(HttpMethod.Head, server + "/audio/" + id)).Result.StatusCode;
    }

    [Fact]
    public void ShareMusicUploadsACachedSongAfterItsScore()
    {
        using (var rig = new Rig())
        {
            string server = rig.StartServer();
            // The cached file is linked to SongID abcdefghij, so posting a score for that id
            // triggers the upload.
            rig.CacheSongs((Song(rig, "Tune.MP3", 100), "abcdefghij"));
            rig.Start("server = " + server + "\n");
            Rig.Call("POST", "/classes/Score", "{\"SongID\":\"abcdefghij\"}");
            Rig.Until(() => rig.Log.Contains("Music: shared abcdefghij (Tune.MP3)"), 10, "the upload");
            Assert.Equal(200, Head(server, "abcdefghij"));
            // The server stores the extension as sent. "abcdefghij.mp3" coming from Tune.MP3 shows
            // that the launcher lowercases it.
            Assert.Contains("abcdefghij.mp3", Rig.Http.GetStringAsync(server + "/top").Result);
        }
    }

    [Fact]
    public void ShareMusicAtStartSkipsBundledKnownAndUncachedSongsAndLogsRefusals()
    {
        using (var rig = new Rig())
        {
            string server = rig.StartServer();
            // This song is on the server before the launcher starts. It must not be uploaded
            // again, so the server keeps "server copy".
            var known = new ByteArrayContent(Encoding.ASCII.GetBytes("server copy"));
            known.Headers.Add("X-Audio-Ext", "ogg");
            Rig.Http.PostAsync(server + "/audio/knownsong1", known).Result.EnsureSuccessStatusCode();
            // The songs to skip are a bundled game track, a file one byte over the size limit, an
            // empty file that the server refuses with "empty song", and uncached01, which has a
            // score but no cached file. Only finesong01 should be uploaded.
            rig.CacheSongs(("C:\\Game\\audio\\music\\bundled\\b.ogg", "bundled001"),
                           (Song(rig, "known.ogg", 100), "knownsong1"),
                           (Song(rig, "huge.mp3", 40 * 1024 * 1024 + 1), "hugesong01"),
                           (Song(rig, "empty.mp3", 0), "emptysong1"),
                           (Song(rig, "fine.ogg", 100), "finesong01"));
            rig.Start("server = " + server + "\n");
            Rig.Call("POST", "/classes/Score", "{\"SongID\":\"uncached01\"}");
            // The uploads at start are given 40 seconds, longer than the 10 used for a single
            // upload.
            Rig.Until(() => rig.Log.Contains("Music: shared finesong01"), 40, "the uploads at start");
            Rig.Until(() => rig.Log.Contains("Music: server refused emptysong1: empty song"), 10, "the refusal");
            Assert.Contains("huge.mp3 is too big to share", rig.Log);
            Assert.DoesNotContain("shared knownsong1", rig.Log);
            Assert.Equal("server copy", Rig.Http.GetStringAsync(server + "/audio/knownsong1").Result);
            foreach (string id in new[] { "bundled001", "hugesong01", "emptysong1", "uncached01" })
                Assert.Equal(404, Head(server, id));

            rig.Stop(rig.Launcher);
            rig.CacheSongs((Song(rig, "other.ogg", 100), "othersong1"));
            rig.Start("server = " + server + "\nshare_music = off\n");
            Rig.Call("POST", "/classes/Score", "{\"SongID\":\"othersong1\"}");
            // With share_music off, the score must not trigger an upload even after four seconds.
            Thread.Sleep(4000);
            Assert.Equal(404, Head(server, "othersong1"));
        }
    }

    // -------------------------------------------------------------- fetch music

    static void ServerSong(string server, string id, string content)
    {
        var song = new StringContent(content);
        // Every server song is stored as mp3, which is why the downloaded file below is named
        // opponent01.mp3.
        song.Headers.Add("X-Audio-Ext", "mp3");
        Rig.Http.PostAsync(server + "/audio/" + id, song).Result.EnsureSuccessStatusCode();
    }

    [Fact]
    public void FetchMusicDownloadsTheOpponentsSongBeforeTheRace()
    {
        using (var rig = new Rig())
        {
            string server = rig.StartServer();
            ServerSong(server, "opponent01", "their tune");
            Directory.CreateDirectory(Path.Combine(rig.Dir, "remote"));
            // A file left in the remote folder must be deleted when the launcher starts.
            File.WriteAllText(Path.Combine(rig.Dir, "remote", "old.mp3"), "earlier run");
            var launcher = rig.Start("server = " + server + "\n", "");
            Assert.False(File.Exists(Path.Combine(rig.Dir, "remote", "old.mp3")));
            // The Score query names the opponent's song, and the ghost query for the same id
            // triggers the download.
            launcher.StandardInput.WriteLine("GET /classes/Score" + Where("{\"SongID\":\"opponent01\"}"));
            launcher.StandardInput.WriteLine("GET /classes/ghost_v18" + Where("{\"song\":\"opponent01\"}"));
            launcher.StandardInput.Flush();
            Rig.Until(() => rig.Log.Contains("GET /classes/ghost_v18"), 30, "the ghost request");
            // The file is checked as soon as the ghost request is logged, so the download must be
            // finished by then.
            Assert.Equal("their tune", File.ReadAllText(Path.Combine(rig.Dir, "remote", "opponent01.mp3")));
            Assert.Contains("Music: downloaded opponent01 for the race", rig.Log);
            launcher.StandardInput.Close();
            Assert.True(Rig.Exited(launcher));
            // The remote folder is removed once the game has exited.
            Assert.False(Directory.Exists(Path.Combine(rig.Dir, "remote")));
        }
    }

    [Fact]
    public void FetchMusicSkipsInvalidIdsLocalSongsAndWhenOff()
    {
        using (var rig = new Rig())
        {
            string server = rig.StartServer();
            ServerSong(server, "localsong1", "server copy");
            ServerSong(server, "opponent01", "their tune");
            rig.CacheSongs((Song(rig, "local.mp3", 100), "localsong1"));
            rig.Start("server = " + server + "\n");
            // "../../evil" is an id that must not be fetched, and localsong1 is already cached
            // locally. Neither may cause a download or a "no music" line.
            foreach (string id in new[] { "../../evil", "localsong1" })
            {
                Rig.Call("GET", "/classes/Score" + Where("{\"SongID\":\"" + id + "\"}"));
                Rig.Call("GET", "/classes/ghost_v18" + Where("{\"song\":\"" + id + "\"}"));
            }
            Thread.Sleep(500);
            Assert.DoesNotContain("Music: downloaded", rig.Log);
            Assert.DoesNotContain("Music: no music", rig.Log);

            rig.Stop(rig.Launcher);
            // With remote_music off, not even the remote folder is created.
            rig.Start("server = " + server + "\nremote_music = off\n");
            Rig.Call("GET", "/classes/Score" + Where("{\"SongID\":\"opponent01\"}"));
            Rig.Call("GET", "/classes/ghost_v18" + Where("{\"song\":\"opponent01\"}"));
            Thread.Sleep(500);
            Assert.False(Directory.Exists(Path.Combine(rig.Dir, "remote")));
        }
    }
}

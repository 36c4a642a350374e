using System.IO.Compression;
using System.IO.Pipes;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using KairoBox;
using LorvaRen;
using Xunit;
using static EngineTests;

/// <summary>
/// The test assembly itself is copied in as the extension DLL, so the loader finds this type there.
/// The loader builds its own instance, hence static fields record the calls.
/// </summary>
public class ProbeExtension : IPlayBoxExtension
{
    public static IPlayBoxHostContext Host;
    public static string Launched;
    public void OnLoad(IPlayBoxHostContext host) { Host = host; }
    public void OnGameLaunch(string title, string consoleTag) { Launched = title + "|" + consoleTag; }
}

/// <summary>
/// Empty host; only its identity is checked.
/// </summary>
class ProbeHost : IPlayBoxHostContext { }

/// <summary>
/// Shares the "Engines" collection so it never runs beside EngineTests, which changes Loc.Current.
/// </summary>
[Collection("Engines")]
public class EngineTests2 : IDisposable
{
    /// <summary>
    /// Bases is shared with EngineTests through the static import.
    /// </summary>
    public void Dispose() => DeleteBases();

    static string Sha256Hex(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    [Fact]
    public void ExtensionManifestsAndSha256Check()
    {
        string b = NewBase(); string ext = Path.Combine(b, "saves", "extensions");
        string dll = Path.Combine(ext, "Probe.dll");
        Directory.CreateDirectory(ext);
        // A real assembly, so the verified manifest can also be loaded and started.
        File.Copy(typeof(ProbeExtension).Assembly.Location, dll);
        string sha = Sha256Hex(dll);
        Put(Path.Combine(ext, "good.pbext"), "NAME=Probe\nENTRY_DLL=Probe.dll\nSHA256=" + sha + "\nENABLED=1\n");
        // Right form, wrong hash.
        Put(Path.Combine(ext, "wrong.pbext"), "ENTRY_DLL=Probe.dll\nSHA256=" + new string('0', 64) + "\n");
        Put(Path.Combine(b, "saves", "outside.dll"), "x");
        // The hash matches, but ENTRY_DLL leads out of the extensions folder, so it is not
        // verified.
        Put(Path.Combine(ext, "escape.pbext"), "ENTRY_DLL=../outside.dll\nSHA256=" + Sha256Hex(Path.Combine(b, "saves", "outside.dll")) + "\n");
        Put(Path.Combine(ext, "nodll.pbext"), "SHA256=" + sha.ToLowerInvariant() + "\nENABLED=true\n");
        var m = ExtensionsEngine.LoadInstalledExtensions(b).ToDictionary(x => x.Id);
        Assert.True(m["good"].SignatureVerified); Assert.Equal("Probe", m["good"].Name);
        Assert.False(m["wrong"].SignatureVerified);
        Assert.False(m["escape"].SignatureVerified);
        // With no ENTRY_DLL it still counts as verified, yet it is not enabled.
        Assert.True(m["nodll"].SignatureVerified); Assert.False(m["nodll"].Enabled);
        // A hash one character short never matches.
        Assert.False(ExtensionsEngine.VerifyFileSha256(dll, sha.Substring(1)));

        var host = new ProbeHost();
        // Only good.pbext yields an instance, and OnLoad receives the host passed here.
        var loaded = ExtensionsEngine.LoadAndStartVerifiedExtensions(b, host);
        var probe = Assert.Single(loaded);
        Assert.Same(host, ProbeExtension.Host);
        probe.OnGameLaunch("Zelda", "GBA");
        Assert.Equal("Zelda|GBA", ProbeExtension.Launched);

        // Rewrites the manifest's enabled flag; a missing manifest returns false.
        Assert.True(ExtensionsEngine.ToggleExtension(m["good"].FilePath, false));
        Assert.Empty(ExtensionsEngine.LoadAndStartVerifiedExtensions(b, host));
        Assert.False(ExtensionsEngine.ToggleExtension(Path.Combine(ext, "none.pbext"), true));
    }

    [Fact]
    public void NetplayHostAndJoinOverLoopback()
    {
        int port = FreePort();
        using var host = new NetplayEngine(); using var guest = new NetplayEngine();
        byte[] state = null; guest.OnStateReceived = d => state = d;
        // Different masks on each side, so each assert proves the other side's mask arrived.
        host.LocalButtonsMask = 0x0011; guest.LocalButtonsMask = 0x0102;
        host.StartHost(port);
        // Join only once the OS lists the listener, so the guest can't try before the host is up.
        Assert.True(WaitFor(() => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == port)));
        guest.JoinHost("127.0.0.1", port);
        Assert.True(WaitFor(() => host.RemoteButtonsMask == 0x0102 && guest.RemoteButtonsMask == 0x0011));
        Assert.True(host.IsPeerConnected && guest.IsPeerConnected);
        // Ping must have been measured: at least 1 ms and under a second.
        Assert.InRange(guest.PingMs, 1, 999);
        host.QueueStateSync(new byte[] { 1, 2, 3 });
        Assert.True(WaitFor(() => state != null));
        Assert.Equal(new byte[] { 1, 2, 3 }, state);
        // The host notices the guest leaving and says so in StatusText.
        guest.Stop();
        Assert.True(WaitFor(() => !host.IsPeerConnected && host.StatusText.StartsWith("P2 Disconnected")));

        var pad = new bool[16]; pad[0] = true; pad[15] = true;
        // Bit i is pad[i]: bits 0 and 15 give 0x0001 | 0x8000 = 0x8001; null is accepted as the
        // first argument.
        Assert.Equal(0x8001, NetplayEngine.PackButtons(null, pad));
        using var lone = new NetplayEngine();
        // A freshly freed port has no listener, so the join must fail.
        lone.JoinHost("127.0.0.1", FreePort());
        Assert.True(WaitFor(() => lone.StatusText.StartsWith("Connect failed")));
    }

    [Fact]
    public void StoreFeedFileUrlRulesAndConsoleTags()
    {
        string b = NewBase();
        HomebrewStoreClient.AddCustomFeed(b, "example.org/list.json");
        // Scheme and host ignore case, so this is the same feed and is not added again.
        HomebrewStoreClient.AddCustomFeed(b, "HTTPS://EXAMPLE.ORG/list.json");
        HomebrewStoreClient.AddCustomFeed(b, "   ");
        File.AppendAllText(Path.Combine(b, "saves", "store_feeds.txt"), "ftp://x.org/a\n# note\n");
        Assert.Equal(new[] { "https://example.org/list.json" }, HomebrewStoreClient.LoadCustomFeeds(b));
        // A host with a space is invalid and normalises to "".
        Assert.Equal("", HomebrewStoreClient.NormalizeInputUrl("http://bad host/"));
        // Input is trimmed; removing the last feed deletes the file.
        HomebrewStoreClient.RemoveCustomFeed(b, " https://example.org/list.json ");
        Assert.False(File.Exists(Path.Combine(b, "saves", "store_feeds.txt")));

        // The extension decides first, ignoring case.
        Assert.Equal("GBA", HomebrewStoreClient.InferConsoleTag("anything", ".GBA"));
        // Without a known extension the name is searched, here for "snes".
        Assert.Equal("SNES", HomebrewStoreClient.InferConsoleTag("roms/snes_mario", ".zip"));
        Assert.Equal("WIIU", HomebrewStoreClient.InferConsoleTag("Wii U Party", ".iso"));
        // Nothing recognised gives the generic "ROM".
        Assert.Equal("ROM", HomebrewStoreClient.InferConsoleTag("hello", ""));
    }

    [Fact]
    public void StoreCustomFeedJsonCatalogFromLoopback()
    {
        string json = "{\"name\":\"Test Feed\",\"games\":[{\"title\":\"Tiny_Quest\",\"url\":\"http://127.0.0.1/dl/tiny%20quest.gba\",\"size\":\"1 MB\"}," +
            "{\"title\":\"Web Page\",\"url\":\"https://example.org/page\",\"console\":\"nes\"},{\"title\":\"No Url\"}]}";
        // Plain HTTP, since no certificate is given.
        int port = ServeOnce(null, json);
        var items = new List<StoreGameItem>();
        HomebrewStoreClient.FetchUniversalCustomSource("http://127.0.0.1:" + port + "/feed.json", items, out string diag);
        // Two items: the entry without a URL is skipped.
        Assert.StartsWith("2 ", diag);
        // Underscores become spaces, the console comes from the .gba extension, and the file name
        // is the URL-decoded last segment.
        Assert.Equal("Tiny Quest", items[0].Title); Assert.Equal("GBA", items[0].ConsoleTag); Assert.Equal("tiny quest.gba", items[0].FileName);
        Assert.False(items[0].IsWebPageLink); Assert.Equal("Test Feed", items[0].SourceLabel);
        // A URL that isn't a file becomes a web-page link named after the title, with the console
        // taken from the "console" field in upper case.
        Assert.Equal("NES", items[1].ConsoleTag); Assert.True(items[1].IsWebPageLink); Assert.Equal("Web Page.url", items[1].FileName);
    }

    [Fact]
    public async Task EngineTableAndExeLookup()
    {
        string b = NewBase();
        var all = EngineManager.GetAllEngines();
        Assert.Equal(13, all.Select(e => e.Id).Distinct().Count());
        var cemu = all.First(e => e.Id == "cemu");
        // Nothing installed gives "", not null.
        Assert.Equal("", EngineManager.FindEngineExe(b, cemu));
        string nested = Put(Path.Combine(EngineManager.GetEngineDir(b, cemu), "Cemu 2.0", "Cemu.exe"), "");
        // An exe one folder down is found.
        Assert.Equal(nested, EngineManager.FindEngineExe(b, cemu));
        string rootExe = Put(Path.Combine(b, "engines", "cemu", "Cemu.exe"), "");
        // Once an exe sits right in the engine folder, it is preferred over the nested one.
        Assert.Equal(rootExe, EngineManager.FindEngineExe(b, cemu));
        // A versioned exe name still counts as installed.
        Put(Path.Combine(b, "engines", "chiaki", "chiaki-1.9.exe"), "");
        Assert.True(EngineManager.IsInstalled(b, all.First(e => e.Id == "chiaki")));

        // Engines without a release repository send the user to their web page.
        var done = new TaskCompletionSource<string>();
        // The callback is awaited with a timeout so a missing call fails instead of hanging.
        EngineManager.InstallFromGitHubAsync(b, all.First(e => e.Id == "dolphin"), null, (ok, msg) => done.SetResult(ok + ":" + msg));
        Assert.Equal("False:OPEN_URL", await done.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.True(WaitFor(() => !EngineManager.IsDownloading("dolphin")));
        string invalid = null;
        // A null spec is reported through the callback before the call returns, since invalid is
        // read straight after.
        EngineManager.InstallFromGitHubAsync(b, null, null, (ok, msg) => invalid = msg);
        Assert.Equal("Invalid engine spec.", invalid);
    }

    [Fact]
    public void ConsoleLanguageEditsEmulatorConfigs()
    {
        string b = NewBase(); string shad = Path.Combine(b, "engines", "shadps4", "user");
        // Formatting and other keys must survive; only the number is replaced.
        string cfg = Put(Path.Combine(shad, "config.json"), "{\n  \"console_language\": 1,\n  \"x\": 2\n}");
        string custom = Put(Path.Combine(shad, "custom_configs", "CUSA00001.json"), "{\"console_language\":-1}");
        string users = Put(Path.Combine(shad, "users.json"), "{\"np_language\": \"en\"}");
        string yml = Put(Path.Combine(b, "engines", "rpcs3", "config", "config.yml"), "System:\n  Language: English (US)\n  Other: 1\n");

        // Code 19 is written as "tr" to users.json and as "Turkish" to the RPCS3 file.
        ConsoleLanguageManager.SetAndApplyLanguage(b, 19, out string msg);
        Assert.Equal(19, ConsoleLanguageManager.GetOrbisLanguageCode(b));
        Assert.Contains("\"console_language\": 19,", File.ReadAllText(cfg));
        // A per-game config is rewritten in the compact form.
        Assert.Equal("{\"console_language\": 19}", File.ReadAllText(custom));
        Assert.Equal("{\"np_language\": \"tr\"}", File.ReadAllText(users));
        Assert.Equal("System:\n  Language: Turkish\n  Other: 1\n", File.ReadAllText(yml));
        Assert.EndsWith("(3 profil yeniləndi)", msg);

        // Turkish falls back to English (US) for an install whose Turkish pack is incomplete.
        string game = Put(Path.Combine(b, "roms", "CUSA00001", "eboot.bin"), "");
        // With an art/cache folder beside this game, 19 resolves to 1 for it; a game folder
        // without one keeps 19.
        Directory.CreateDirectory(Path.Combine(b, "roms", "CUSA00001", "art", "cache"));
        Assert.Equal(1, ConsoleLanguageManager.ResolveSafeOrbisLanguageForGame(b, game));
        Assert.Equal(19, ConsoleLanguageManager.ResolveSafeOrbisLanguageForGame(b, Path.Combine(b, "roms", "other", "eboot.bin")));

        // An out-of-range code falls back to 1, which RPCS3 gets as English (US).
        ConsoleLanguageManager.SetAndApplyLanguage(b, 99, out msg);
        Assert.Equal(1, ConsoleLanguageManager.GetOrbisLanguageCode(b));
        Assert.Contains("Language: English (US)", File.ReadAllText(yml));
        // A saved code that isn't supported also reads back as 1.
        File.WriteAllText(Path.Combine(b, "saves", "console_lang.cfg"), "45");
        Assert.Equal(1, ConsoleLanguageManager.GetOrbisLanguageCode(b));
    }

    [Fact]
    public void ControllerConfigWritersForDolphinCemuRpcs3()
    {
        string b = NewBase();
        // Dolphin's exe sits one folder down; its config is written under User/Config beside the
        // exe.
        string dolphin = Put(Path.Combine(b, "engines", "dolphin", "Dolphin-x64", "Dolphin.exe"), "");
        Put(Path.Combine(b, "engines", "cemu", "Cemu.exe"), "");
        Put(Path.Combine(b, "engines", "rpcs3", "bin", "rpcs3.exe"), "");
        var profiles = new Dictionary<string, ControllerProfileDef>(StringComparer.OrdinalIgnoreCase)
        {
            ["CON:GC"] = new ControllerProfileDef { ScopeKey = "CON:GC", SwapAB = true },
            ["CON:WIIU"] = new ControllerProfileDef { ScopeKey = "CON:WIIU", DevicePreset = "Keyboard / WASD" },
            ["CON:PS3"] = new ControllerProfileDef { ScopeKey = "CON:PS3", Rumble = false }
        };
        // This pad name makes Dolphin use XInput/0/Gamepad and RPCS3 the DualSense handler.
        ControllerBridge.SyncStandaloneControllerProfiles(b, profiles, "DualSense Wireless Controller", false);
        string cfgDir = Path.Combine(Path.GetDirectoryName(dolphin), "User", "Config");
        string gc = File.ReadAllText(Path.Combine(cfgDir, "GCPadNew.ini"));
        // SwapAB on CON:GC maps A to `Button B`, while the Wii file keeps A on `Button A`.
        Assert.Contains("Device = XInput/0/Gamepad", gc); Assert.Contains("Buttons/A = `Button B` |", gc);
        Assert.Contains("Buttons/A = `Button A` |", File.ReadAllText(Path.Combine(cfgDir, "WiimoteNew.ini")));
        // The keyboard preset on CON:WIIU selects Cemu's keyboard API.
        Assert.Contains("<api>Keyboard</api>", File.ReadAllText(Path.Combine(b, "engines", "cemu", "controllerProfiles", "controller0.xml")));
        string ps3 = File.ReadAllText(Path.Combine(b, "engines", "rpcs3", "bin", "config", "input_configs", "global", "Default.yml"));
        // Rumble = false on CON:PS3 turns vibration off.
        Assert.Contains("  Handler: DualSense\n  Device: DualSense Pad #1\n", ps3); Assert.Contains("Enable Vibration: false", ps3);

        // Without forceOverwrite the player's own file is kept.
        File.WriteAllText(Path.Combine(cfgDir, "GCPadNew.ini"), "custom");
        ControllerBridge.SyncStandaloneControllerProfiles(b, profiles, "", false);
        Assert.Equal("custom", File.ReadAllText(Path.Combine(cfgDir, "GCPadNew.ini")));
        // forceOverwrite replaces the file; with no pad name, Dolphin gets the keyboard-and-mouse
        // device.
        ControllerBridge.SyncStandaloneControllerProfiles(b, profiles, "", true);
        Assert.Contains("Device = DInput/0/Keyboard Mouse", File.ReadAllText(Path.Combine(cfgDir, "GCPadNew.ini")));
    }

    /// <summary>
    /// A frame is an 8-byte header, opcode then body length as Int32 in BitConverter's byte order,
    /// followed by the UTF-8 JSON body. Each read has a timeout so a missing frame fails the test
    /// rather than hanging it.
    /// </summary>
    static async Task<(int op, string json)> ReadFrame(Stream s)
    {
        byte[] hdr = new byte[8];
        await s.ReadExactlyAsync(hdr).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        byte[] body = new byte[BitConverter.ToInt32(hdr, 4)];
        await s.ReadExactlyAsync(body).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        return (BitConverter.ToInt32(hdr, 0), Encoding.UTF8.GetString(body));
    }

    static async Task WriteFrame(Stream s, int op, string json)
    {
        // One write per frame, as the client reads the 8-byte header in a single read.
        byte[] body = Encoding.UTF8.GetBytes(json);
        await s.WriteAsync(BitConverter.GetBytes(op).Concat(BitConverter.GetBytes(body.Length)).Concat(body).ToArray());
    }

    [Fact]
    public async Task DiscordRichPresenceFramesOverThePipe()
    {
        string b = NewBase();
        // Padding and the newline are trimmed from the id.
        Put(Path.Combine(b, "saves", "discord_appid.txt"), " 123456789012345678 \n");
        // Drops any id cached earlier in the process so this base's file is read.
        DiscordRpc.ResetCachedClientId();
        // Stands in for the Discord client.
        using var pipe = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var connected = pipe.WaitForConnectionAsync();
        DiscordRpc.UpdatePresenceAsync(b, "Playing \"Mario\"", "NES • KairoBox", 1700000000);
        await connected.WaitAsync(TimeSpan.FromSeconds(10));
        var hs = await ReadFrame(pipe);
        // The handshake is opcode 0 with protocol version 1 and the client id.
        Assert.Equal(0, hs.op); Assert.Equal("{\"v\":1,\"client_id\":\"123456789012345678\"}", hs.json);
        await WriteFrame(pipe, 1, "{\"evt\":\"READY\"}");
        var act = await ReadFrame(pipe);
        Assert.Equal(1, act.op);
        Assert.Contains("\"cmd\":\"SET_ACTIVITY\"", act.json);
        Assert.Contains("\"details\":\"Playing \\\"Mario\\\"\",\"state\":\"NES • KairoBox\",\"timestamps\":{\"start\":1700000000}", act.json);
        await WriteFrame(pipe, 1, "{}");
        // The clear goes over the same connection, with activity set to null.
        DiscordRpc.ClearPresenceAsync();
        var clear = await ReadFrame(pipe);
        Assert.Contains("\"activity\":null", clear.json);
        await WriteFrame(pipe, 1, "{}");
    }

    /// <summary>
    /// Builds a minimal param.sfo: a 20-byte header (magic, version, key and data table offsets,
    /// entry count), 16 bytes per entry, then the key table and the data table. Values are
    /// null-terminated and their lengths include the terminator.
    /// </summary>
    static byte[] Sfo(params (string k, string v)[] items)
    {
        var keys = new MemoryStream(); var data = new MemoryStream(); var o = new MemoryStream();
        var entries = new List<byte[]>();
        foreach (var (k, v) in items)
        {
            byte[] vb = Encoding.UTF8.GetBytes(v + "\0"); var e = new byte[16];
            BitConverter.GetBytes((ushort)keys.Length).CopyTo(e, 0); BitConverter.GetBytes((ushort)0x0204).CopyTo(e, 2);
            BitConverter.GetBytes(vb.Length).CopyTo(e, 4); BitConverter.GetBytes(vb.Length).CopyTo(e, 8); BitConverter.GetBytes((int)data.Length).CopyTo(e, 12);
            keys.Write(Encoding.ASCII.GetBytes(k + "\0")); data.Write(vb); entries.Add(e);
        }
        // The key table starts after header and entries: two items give 20 + 32 = 52.
        int keyStart = 20 + 16 * items.Length;
        o.Write(new byte[] { 0, (byte)'P', (byte)'S', (byte)'F', 1, 1, 0, 0 });
        // The data table follows the key table directly.
        o.Write(BitConverter.GetBytes(keyStart)); o.Write(BitConverter.GetBytes(keyStart + (int)keys.Length)); o.Write(BitConverter.GetBytes(items.Length));
        foreach (var e in entries) o.Write(e);
        keys.WriteTo(o); data.WriteTo(o);
        return o.ToArray();
    }

    /// <summary>
    /// Writes v big-endian at offset o.
    /// </summary>
    static void BE(byte[] b, int o, uint v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }

    // A PS4 PKG with one table entry (id 0x1000, param.sfo) at 0x80 and its data at 0xA0.
    static byte[] Pkg(string contentId, byte[] sfo, uint flags = 0)
    {
        var p = new byte[0xA0 + sfo.Length];
        p[0] = 0x7F; p[1] = (byte)'C'; p[2] = (byte)'N'; p[3] = (byte)'T';
        // Entry count 1 at 16 and the table offset 0x80 at 24.
        BE(p, 16, 1); BE(p, 24, 0x80);
        Encoding.ASCII.GetBytes(contentId).CopyTo(p, 0x40);
        // Entry id, flags, data offset 0xA0 and size; the flags let a test mark the entry
        // encrypted.
        BE(p, 0x80, 0x1000); BE(p, 0x88, flags); BE(p, 0x90, 0xA0); BE(p, 0x94, (uint)sfo.Length);
        sfo.CopyTo(p, 0xA0);
        return p;
    }

    /// <summary>
    /// Each entry holds "data of &lt;name&gt;", so a test can tell which entry an extracted file
    /// came from.
    /// </summary>
    static void Zip(string path, params string[] entries)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using var za = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (string e in entries) using (var w = new StreamWriter(za.CreateEntry(e).Open())) w.Write("data of " + e);
    }

    [Fact]
    public void LibraryScanAsTheWindowDoes()
    {
        string b = NewBase(); string roms = Path.Combine(b, "roms"); string extra = Path.Combine(b, "extra");
        foreach (string f in new[] { "Saga (Disc 1).cue", "Saga (Disc 2).cue", "Saga (Disc 1).bin", "song (Track 02).bin", "scph1001.bin", "mario.nes", "notes.txt",
            "CUSA00900-backup.pkg", "game-patch/x.nes", "bios/y.nes", "Bloodborne/eboot.bin" })
            Put(Path.Combine(roms, f), "x");
        Directory.CreateDirectory(Path.Combine(roms, "Bloodborne", "sce_sys"));
        File.WriteAllBytes(Path.Combine(roms, "Bloodborne", "sce_sys", "param.sfo"), Sfo(("TITLE", "Bloodborne"), ("TITLE_ID", "CUSA00900")));
        Zip(Path.Combine(roms, "mario.zip"), "mario.nes");
        Zip(Path.Combine(roms, "sf2.zip"), "sf2.rom");
        string zelda = Put(Path.Combine(extra, "zelda.gba"), "x");
        // Adding the same folder twice keeps one entry, and a folder that doesn't exist is not
        // added.
        LibraryHelper.AddScanFolder(b, extra); LibraryHelper.AddScanFolder(b, extra); LibraryHelper.AddScanFolder(b, Path.Combine(b, "none"));
        Assert.Single(LibraryHelper.LoadScanFolders(b));

        var candidates = new List<string>();
        // Depth 3 for roms and 4 for added folders, as the window scans.
        LibraryHelper.CollectGamesRecursive(roms, 3, candidates);
        foreach (string dir in LibraryHelper.LoadScanFolders(b)) LibraryHelper.CollectGamesRecursive(dir, 4, candidates);
        // Grouping runs before dedup, as in the window.
        candidates = LibraryHelper.GroupMultiDiscEntries(b, candidates, out var discCounts);
        candidates = LibraryHelper.DeduplicateCandidateFiles(b, candidates);

        string m3u = Path.Combine(b, "saves", "_m3u", "Saga.m3u");
        // Everything else put above is dropped by the scan, the grouping or the dedup; order is
        // not compared.
        var expected = new[] { m3u, Path.Combine(roms, "mario.nes"), Path.Combine(roms, "sf2.zip"), Path.Combine(roms, "Bloodborne", "eboot.bin"), zelda };
        Assert.Equal(expected.OrderBy(x => x), candidates.OrderBy(x => x));
        // Saga's two disc cues become one m3u entry with a disc count of 2.
        Assert.Equal(2, discCounts[m3u]);
        Assert.Equal(new[] { Path.Combine(roms, "Saga (Disc 1).cue"), Path.Combine(roms, "Saga (Disc 2).cue") }, File.ReadAllLines(m3u));
        // With a param.sfo beside it, the stat key is prefixed with its title id.
        Assert.Equal("CUSA00900_eboot.bin", LibraryHelper.GetGameStatKey(Path.Combine(roms, "Bloodborne", "eboot.bin")));
    }

    [Fact]
    public void LibraryImportRules()
    {
        string b = NewBase(); string dl = Path.Combine(b, "dl");
        Directory.CreateDirectory(Path.Combine(dl, "sub"));
        foreach (string f in new[] { "Tetris.gb", "x.gba.part", "PlayBox Setup.zip", "sub/pack.7z", "readme.txt" })
            File.WriteAllBytes(Path.Combine(dl, f), new byte[5000]);
        File.WriteAllBytes(Path.Combine(dl, "tiny.gb"), new byte[100]);
        // The day-old time puts pack.7z after Tetris.gb in the returned order.
        File.SetLastWriteTimeUtc(Path.Combine(dl, "sub", "pack.7z"), DateTime.UtcNow.AddDays(-1));
        var cands = LibraryHelper.ScanImportCandidates(dl);
        // Partial downloads, the setup zip, text files and tiny files are left out; files in
        // subfolders are found.
        Assert.Equal(new[] { "Tetris.gb", "pack.7z" }, cands.Select(c => c.FileName));
        Assert.True(cands[1].IsArchive);

        string tetris = Path.Combine(dl, "Tetris.gb");
        // With both flags false the file is copied and the source kept.
        Assert.True(LibraryHelper.ImportGameOrArchive(b, tetris, false, false, out string target, out _));
        Assert.Equal(Path.Combine(b, "roms", "Tetris.gb"), target);
        Assert.True(File.Exists(target) && File.Exists(tetris));
        LibraryHelper.ImportGameOrArchive(b, tetris, false, true, out target, out _);
        LibraryHelper.ImportGameOrArchive(b, tetris, false, true, out target, out _);
        // The last flag records the source path in external_games.txt, once however often it is
        // imported.
        Assert.Equal(new[] { tetris }, File.ReadAllLines(Path.Combine(b, "saves", "external_games.txt")));
        Assert.False(LibraryHelper.ImportGameOrArchive(b, Path.Combine(dl, "none.gb"), false, false, out _, out string err));
        Assert.Equal("Source file not found.", err);

        // A console archive is unpacked into roms/<name>/, one wrapping folder flattened.
        Zip(Path.Combine(dl, "Quest.zip"), "Quest/quest.gba", "Quest/manual.txt");
        // The error text becomes the assert message if the import fails.
        Assert.True(LibraryHelper.ImportGameOrArchive(b, Path.Combine(dl, "Quest.zip"), false, false, out target, out err), err);
        // The target is the game file inside the unpacked folder, not the folder.
        Assert.Equal(Path.Combine(b, "roms", "Quest", "quest.gba"), target);
        Assert.Equal("data of Quest/quest.gba", File.ReadAllText(target));
    }

    [Fact]
    public void SfoAndPkgReaders()
    {
        string b = NewBase();
        byte[] sfo = Sfo(("TITLE", "Bloodborne"), ("TITLE_ID", "CUSA00900"));
        string pkg = Path.Combine(b, "game.pkg");
        File.WriteAllBytes(pkg, Pkg("UP9000-CUSA00900_00-BLOODBORNE000001", sfo));
        // Title and id come from the param.sfo entry inside the PKG.
        Assert.True(LibraryHelper.TryReadPlayStationSfoTitle(pkg, out string title, out string id));
        Assert.Equal("Bloodborne", title); Assert.Equal("CUSA00900", id);
        Assert.Equal("CUSA00900", LibraryHelper.ExtractPlayStationTitleId(pkg));
        Assert.Equal("PS4", LibraryHelper.DetectEbootOrPkgPlatform(pkg));
        // An encrypted entry is not read.
        File.WriteAllBytes(pkg, Pkg("UP9000-CUSA00900_00-BLOODBORNE000001", sfo, 0x80000000));
        Assert.False(LibraryHelper.TryReadPlayStationSfoTitle(pkg, out _, out _));
        // A param.sfo without the PSF magic is not read.
        string eboot = Path.Combine(b, "ps4", "eboot.bin"); Directory.CreateDirectory(Path.Combine(b, "ps4", "sce_sys"));
        byte[] bad = (byte[])sfo.Clone(); bad[1] = (byte)'X';
        File.WriteAllBytes(Path.Combine(b, "ps4", "sce_sys", "param.sfo"), bad);
        Assert.False(LibraryHelper.TryReadPlayStationSfoTitle(eboot, out _, out _));

        string vita = Path.Combine(b, "vita", "eboot.bin"); Directory.CreateDirectory(Path.Combine(b, "vita", "sce_sys"));
        // Only the title id tells this one apart as PSVITA.
        File.WriteAllBytes(Path.Combine(b, "vita", "sce_sys", "param.sfo"), Sfo(("TITLE_ID", "PCSE00001")));
        Assert.Equal("PSVITA", LibraryHelper.DetectEbootOrPkgPlatform(vita));
        // A PS3 EBOOT.BIN under USRDIR, starting with "SCE\0".
        string ps3 = Put(Path.Combine(b, "ps3", "USRDIR", "EBOOT.BIN"), "SCE\0");
        Assert.Equal("PS3", LibraryHelper.DetectEbootOrPkgPlatform(ps3));
    }

    [Fact]
    public void LibraryStatsAndBackupZip()
    {
        string b = NewBase(); AppLang before = Loc.Current;
        LibraryHelper.SaveStats(b, new Dictionary<string, GameStatRecord> { ["mario.nes"] = new GameStatRecord { IsFavorite = true, PlaytimeSeconds = 3720, LastPlayedUtcTicks = 99 } });
        string statsFile = Path.Combine(b, "saves", "library_stats.cfg");
        // The two-field line is dropped; the malformed x.gba line still loads, with playtime 0.
        File.AppendAllText(statsFile, "bad\tline\nx.gba\t0\tNaN\t5\n");
        var stats = LibraryHelper.LoadStats(b);
        Assert.Equal(2, stats.Count);
        // Keys ignore case.
        Assert.True(stats["MARIO.NES"].IsFavorite); Assert.Equal(3720, stats["mario.nes"].PlaytimeSeconds); Assert.Equal(0, stats["x.gba"].PlaytimeSeconds);
        try
        {
            // 3720 s is 1 h 2 min.
            Loc.Current = AppLang.EN; Assert.Equal("1h 2m", LibraryHelper.FormatPlaytime(3720));
            Loc.Current = AppLang.TR; Assert.Equal("5 dk", LibraryHelper.FormatPlaytime(300));
            // Under a minute gives "".
            Assert.Equal("", LibraryHelper.FormatPlaytime(59));
        }
        finally { Loc.Current = before; }

        Put(Path.Combine(b, "saves", "cheats", "m.txt"), "1|Lives|AB");
        Put(Path.Combine(b, "saves", "_zipcache", "big.bin"), "cache");
        string zip = Path.Combine(b, "backup.zip");
        Assert.True(LibraryHelper.ExportPlayBoxBackup(b, zip, out int n, out _));
        // Two files, library_stats.cfg and cheats/m.txt; the _zipcache folder is left out.
        Assert.Equal(2, n);
        using (var za = ZipFile.OpenRead(zip)) Assert.DoesNotContain(za.Entries, e => e.FullName.Contains("_zipcache"));
        Assert.True(LibraryHelper.RestorePlayBoxBackup(NewBase(), zip, out n, out _));
        Assert.Equal(2, n);

        string b3 = NewBase(); string handMade = Path.Combine(b3, "hand.zip");
        // A bare "b.cfg" is placed under saves and the entry climbing two levels up is skipped, so
        // 2 files are restored.
        Zip(handMade, "saves/a.cfg", "b.cfg", "../../evil.cfg");
        Assert.True(LibraryHelper.RestorePlayBoxBackup(b3, handMade, out n, out _));
        Assert.Equal(2, n);
        Assert.True(File.Exists(Path.Combine(b3, "saves", "a.cfg")) && File.Exists(Path.Combine(b3, "saves", "b.cfg")));
        Assert.False(LibraryHelper.RestorePlayBoxBackup(b3, Path.Combine(b3, "none.zip"), out _, out string err));
        Assert.Equal("Backup file not found.", err);
    }

    [Fact]
    public void PerGameHdTweaks()
    {
        string b = NewBase(); string game = Path.Combine(b, "roms", "God of War.iso");
        var p = HdGameTweaksManager.Load(b, game);
        Assert.Equal((0, 60, 40, true), (p.RenderHeight, p.TargetHz, p.PadSpeakerVol, p.AutoGameBoost));
        HdGameTweaksManager.Save(b, game, new HdGameTweakProfile { RenderHeight = 1080, TargetHz = 120, PadSpeakerVol = 10, AutoGameBoost = false });
        p = HdGameTweaksManager.Load(b, game);
        Assert.Equal((1080, 120, 10, false), (p.RenderHeight, p.TargetHz, p.PadSpeakerVol, p.AutoGameBoost));
        // Spaces and the dot in the game file name become underscores.
        string file = Path.Combine(b, "saves", "hd_tweaks", "God_of_War_iso.cfg");
        // Four ';'-separated fields; an unparsable rate becomes 0, not the default 60, and an
        // unparsable boost flag stays true.
        File.WriteAllText(file, "720;x;5;junk");
        p = HdGameTweaksManager.Load(b, game);
        Assert.Equal((720, 0, 5, true), (p.RenderHeight, p.TargetHz, p.PadSpeakerVol, p.AutoGameBoost));
        // With fewer than four fields the whole file is ignored, so height is back to the default
        // 0.
        File.WriteAllText(file, "720;60");
        Assert.Equal(0, HdGameTweaksManager.Load(b, game).RenderHeight);
    }

    // Answers one HTTP request on an ephemeral 127.0.0.1 port, over TLS when a certificate is given
    // (the updater reads only https:// manifest URLs).
    static int ServeOnce(X509Certificate2 cert, string body)
    {
        // Started before the port is returned, so a client that connects before the accept runs is
        // still queued.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        // Runs in the background and stops the listener afterwards, so only one request is ever
        // answered.
        _ = Task.Run(async () =>
        {
            try
            {
                using var c = await l.AcceptTcpClientAsync();
                Stream s = c.GetStream();
                if (cert != null) { var ssl = new SslStream(s); await ssl.AuthenticateAsServerAsync(cert); s = ssl; }
                var req = new StringBuilder(); var buf = new byte[4096];
                // Reads up to the blank line that ends the headers; a request body is not read.
                while (!req.ToString().Contains("\r\n\r\n")) { int r = await s.ReadAsync(buf); if (r <= 0) break; req.Append(Encoding.ASCII.GetString(buf, 0, r)); }
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                // Content-Length and Connection: close let the client read exactly the body.
                await s.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: " + bytes.Length + "\r\nConnection: close\r\n\r\n"));
                await s.WriteAsync(bytes);
                s.Dispose();
            }
            finally { l.Stop(); }
        });
        return ((IPEndPoint)l.LocalEndpoint).Port;
    }

    static async Task<UpdateCheckResult> Check(string b)
    {
        var tcs = new TaskCompletionSource<UpdateCheckResult>();
        // The result arrives on a callback; it is turned into an awaitable with a timeout.
        AutoUpdater.CheckForUpdatesAsync(b, r => tcs.SetResult(r));
        return await tcs.Task.WaitAsync(TimeSpan.FromSeconds(20));
    }

    [Fact]
    public async Task UpdateCheckAgainstLoopbackManifest()
    {
        string b = NewBase(); string urlFile = Path.Combine(b, "saves", "update_url.txt");
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder(); san.AddIpAddress(IPAddress.Loopback); req.CertificateExtensions.Add(san.Build());
        using var made = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // Round-tripped through PFX so SslStream can use the private key on the server side.
        using var cert = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
        // Process-wide: accepts only this certificate, and is cleared in finally.
        ServicePointManager.ServerCertificateValidationCallback = (s, c, ch, e) => c != null && c.GetCertHashString() == cert.Thumbprint;
        try
        {
            Put(urlFile, "http://127.0.0.1/version.json");
            Assert.Equal("https://app-updates.example/version.json", AutoUpdater.GetManifestUrl(b));

            int port = ServeOnce(cert, "{\"version\":\"3.10.0\",\"downloadUrl\":\"https://127.0.0.1/PlayBox.exe\",\"sha256\":\"ABC\",\"notes\":\"Fixes \\\"pad\\\"\"}");
            // Surrounding spaces and the newline are trimmed.
            Put(urlFile, " https://127.0.0.1:" + port + "/version.json\n");
            var r = await Check(b);
            Assert.True(r.Success, r.Error); Assert.True(r.UpdateAvailable);
            Assert.Equal("3.10.0", r.LatestVersion); Assert.Equal("https://127.0.0.1/PlayBox.exe", r.DownloadUrl);
            // JSON escapes in notes are decoded.
            Assert.Equal("ABC", r.ExpectedSha256); Assert.Equal("Fixes \"pad\"", r.Notes);

            port = ServeOnce(cert, "{\"notes\":\"no version\"}");
            Put(urlFile, "https://127.0.0.1:" + port + "/version.json");
            r = await Check(b);
            // A manifest without a version is a successful check with no update, reporting the
            // current version.
            Assert.True(r.Success); Assert.False(r.UpdateAvailable); Assert.Equal(AutoUpdater.CurrentVersion, r.LatestVersion);

            // Nothing listens there, so the check fails with a non-empty error.
            Put(urlFile, "https://127.0.0.1:" + FreePort() + "/version.json");
            r = await Check(b);
            Assert.False(r.Success); Assert.NotEqual("", r.Error);
        }
        finally { ServicePointManager.ServerCertificateValidationCallback = null; }

        // No installer is fetched without a checksum to compare it against.
        var done = new TaskCompletionSource<bool>();
        AutoUpdater.DownloadAndLaunchUpdateAsync(new UpdateCheckResult { DownloadUrl = "https://127.0.0.1:1/x.exe" }, null, (ok, msg) => done.SetResult(ok));
        Assert.False(await done.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }
}

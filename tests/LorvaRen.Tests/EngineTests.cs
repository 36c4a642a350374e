using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using KairoBox;
using LorvaRen;
using Xunit;

// Loc.Current is process-wide, so the engine tests do not run beside other test classes.
[CollectionDefinition("Engines", DisableParallelization = true)]
public class EnginesCollection { }

/// <summary>
/// Both engine test classes join this collection, so none of their tests overlap while one of them
/// changes Loc.Current.
/// </summary>
[Collection("Engines")]
public class EngineTests : IDisposable
{
    /// <summary>
    /// Every directory made by NewBase in either test class; both classes delete them in Dispose.
    /// </summary>
    static readonly List<string> Bases = new List<string>();

    /// <summary>
    /// Returns a new, uniquely named directory under the temp folder and registers it for deletion,
    /// so no test sees another's files.
    /// </summary>
    internal static string NewBase()
    {
        string d = Path.Combine(Path.GetTempPath(), "lr_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        lock (Bases) Bases.Add(d);
        return d;
    }

    /// <summary>
    /// A directory that can't be deleted, for example because a file in it is still open, is
    /// skipped so the rest still go; the list is emptied either way.
    /// </summary>
    internal static void DeleteBases()
    {
        lock (Bases) { foreach (string d in Bases) try { Directory.Delete(d, true); } catch { } Bases.Clear(); }
    }

    /// <summary>
    /// xUnit makes one instance per test and disposes it afterwards, so the bases are cleared after
    /// every test.
    /// </summary>
    public void Dispose() => DeleteBases();

    internal static string Put(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Polls every 20 ms and returns false once more than ms have passed, leaving the assert to the
    /// caller. The condition is always checked at least once.
    /// </summary>
    internal static bool WaitFor(Func<bool> cond, int ms = 5000)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (!cond()) { if (sw.ElapsedMilliseconds > ms) return false; Thread.Sleep(20); }
        return true;
    }

    /// <summary>
    /// Lets the OS pick a loopback port and frees it again. The port is only known to be free at
    /// that instant; tests also use it as a port nothing listens on.
    /// </summary>
    internal static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        return port;
    }

    /// <summary>
    /// Lower-case hex, the form the engines report hashes in.
    /// </summary>
    static string Md5Hex(byte[] b) => Convert.ToHexString(MD5.HashData(b)).ToLowerInvariant();

    [Fact]
    public void CheatsSavedFromTheDialogAndChtFileLoadAtLaunch()
    {
        // The ROM file is never created; only its path is used.
        string b = NewBase(); string rom = Path.Combine(b, "roms", "Mario.nes");
        // The dialog list turns '|' in a name or code into a space, as the assert below shows.
        LibraryHelper.SaveCheats(b, "Mario.nes", new List<CheatItem> { new CheatItem { Enabled = true, Name = "Inf|Lives", Code = "AB|CD" } });
        // Written to saves/cheats/<ROM name without extension>.cht. In that file a double quote in
        // a name becomes a single quote, and one in a code is dropped.
        CheatEngine.SaveCheats(b, rom, new List<CheatEntry> {
            new CheatEntry { Name = "Say \"hi\"", Code = "12\"34", Enabled = true },
            new CheatEntry { Name = "Off", Code = "AAAA" } });
        Assert.True(File.Exists(Path.Combine(b, "saves", "cheats", "Mario.cht")));
        // As at launch: the dialog's per-ROM list, then the .cht file.
        var mine = Assert.Single(LibraryHelper.LoadCheats(b, "Mario.nes"));
        Assert.Equal(("Inf Lives", "AB CD", true), (mine.Name, mine.Code, mine.Enabled));
        var list = CheatEngine.LoadCheats(b, rom);
        Assert.Equal(2, list.Count);
        Assert.Equal("Say 'hi'", list[0].Name); Assert.Equal("1234", list[0].Code); Assert.True(list[0].Enabled);
        // An entry that never set Enabled loads disabled.
        Assert.False(list[1].Enabled);
    }

    [Fact]
    public void CheatsFileRules()
    {
        string b = NewBase();
        Assert.Empty(CheatEngine.LoadCheats(b, "/x/none.gba"));
        // The "#" line is skipped and the count header is not relied on: cheat1 has no code and
        // cheat3 an empty one, so both are dropped, leaving 2 of the 4.
        Put(CheatEngine.GetCheatFilePath(b, "/x/g.gba"), "cheats = 4\n# note\ncheat0_desc = \"Lives\"\ncheat0_code = \"AB\"\ncheat0_enable = 1\n" +
            "cheat1_desc = no code\ncheat2_code = CD\ncheat3_code =\n");
        var list = CheatEngine.LoadCheats(b, "/x/g.gba");
        Assert.Equal(2, list.Count);
        Assert.True(list[0].Enabled);
        // An entry without a description is named from its index plus one, so cheat2 becomes
        // "Cheat #3".
        Assert.Equal("Cheat #3", list[1].Name); Assert.Equal("CD", list[1].Code); Assert.False(list[1].Enabled);
    }

    [Fact]
    public void CloudSyncBothWaysAndSnapshots()
    {
        string b = NewBase(); string cloud = NewBase();
        CloudSync.SaveFolder(b, cloud);
        string root = CloudSync.LoadFolder(b);
        Assert.Equal(cloud, root);
        string cs = CloudSync.CloudSavesDir(cloud);
        string a = Put(Path.Combine(b, "saves", "a.srm"), "local");
        string bl = Put(Path.Combine(b, "saves", "b.state"), "old");
        // Backdated an hour so the cloud copy written below is the newer one and wins.
        File.SetLastWriteTimeUtc(bl, DateTime.UtcNow.AddHours(-1));
        Put(Path.Combine(cs, "b.state"), "new");
        Put(Path.Combine(cs, "c.srm"), "cloud");
        Put(Path.Combine(b, "saves", "x.cfg"), "not synced");
        // PCSX2 memory cards sync too, mirrored under adapters/engines/pcsx2/memcards in the
        // cloud.
        Put(Path.Combine(b, "engines", "pcsx2", "memcards", "Mcd001.ps2"), "mc1");
        Put(Path.Combine(cs, "adapters", "engines", "pcsx2", "memcards", "Mcd002.ps2"), "mc2");

        Assert.True(CloudSync.SyncNow(b, root, out int pushed, out int pulled));
        // Pushed 2: a.srm and Mcd001.ps2, which exist only locally. Pulled 3: b.state (cloud
        // newer), c.srm and Mcd002.ps2.
        Assert.Equal(2, pushed); Assert.Equal(3, pulled);
        Assert.Equal("local", File.ReadAllText(Path.Combine(cs, "a.srm")));
        Assert.Equal("new", File.ReadAllText(bl));
        Assert.True(File.Exists(Path.Combine(b, "saves", "c.srm")));
        Assert.False(File.Exists(Path.Combine(cs, "x.cfg")));
        Assert.True(File.Exists(Path.Combine(cs, "adapters", "engines", "pcsx2", "memcards", "Mcd001.ps2")));
        Assert.True(File.Exists(Path.Combine(b, "engines", "pcsx2", "memcards", "Mcd002.ps2")));

        // The snapshot taken before the sync holds the state from before it.
        var snaps = CloudSync.ListSnapshots(b);
        Assert.Single(snaps);
        // Changed after the sync so the restore has something to undo.
        File.WriteAllText(a, "changed");
        // The return value is the number of files written back.
        Assert.Equal(3, CloudSync.RestoreSnapshot(b, snaps[0].FilePath));
        Assert.Equal("local", File.ReadAllText(a));
        // b.state returns to its value from before the pull.
        Assert.Equal("old", File.ReadAllText(bl));
    }

    [Fact]
    public void CloudSyncErrorPaths()
    {
        string b = NewBase();
        // An empty cloud root is refused before anything else.
        Assert.False(CloudSync.SyncNow(b, "", out _, out _));
        // A base with no saves yet gives no snapshot, and "" instead of a path.
        Assert.Equal("", CloudSync.CreateVersionSnapshot(b));
        Assert.Equal(0, CloudSync.RestoreSnapshot(b, Path.Combine(b, "none.zip")));
        string zip = Path.Combine(b, "evil.zip");
        using (var za = System.IO.Compression.ZipFile.Open(zip, System.IO.Compression.ZipArchiveMode.Create))
        {
            using (var w = new StreamWriter(za.CreateEntry("../outside.srm").Open())) w.Write("x");
            using (var w = new StreamWriter(za.CreateEntry("saves/in.srm").Open())) w.Write("y");
        }
        // The entry whose name climbs out of the base is skipped, so only saves/in.srm counts.
        Assert.Equal(1, CloudSync.RestoreSnapshot(b, zip));
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(b), "outside.srm")));

        // A save that can't be read stops the sync before it pulls anything, and leaves no
        // partial snapshot behind.
        string cloud = NewBase();
        string locked = Put(Path.Combine(b, "saves", "a.srm"), "local");
        Put(Path.Combine(CloudSync.CloudSavesDir(cloud), "in.srm"), "cloud");
        // FileShare.None keeps the save unreadable to the sync for the whole call.
        using (new FileStream(locked, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.False(CloudSync.SyncNow(b, cloud, out _, out _));
        Assert.Empty(CloudSync.ListSnapshots(b));
        // Still the value from the zip above, not the cloud copy, so nothing was pulled.
        Assert.Equal("y", File.ReadAllText(Path.Combine(b, "saves", "in.srm")));
    }

    [Fact]
    public void BiosScanOfKnownUnknownAndMissingFiles()
    {
        string b = NewBase();
        byte[] gba = Encoding.ASCII.GetBytes("not a real bios");
        Directory.CreateDirectory(Path.Combine(b, "system"));
        File.WriteAllBytes(Path.Combine(b, "system", "gba_bios.bin"), gba);
        // One result per known spec, found or not.
        var all = BiosValidator.ScanAll(b);
        Assert.Equal(BiosValidator.GetAllSpecs().Count, all.Count);
        var g = all.First(r => r.Spec.ConsoleTag == "GBA");
        // A file under the expected name whose hash is not on the known list is found but reported
        // as UnknownHash.
        Assert.Equal(BiosStatus.UnknownHash, g.Status);
        Assert.Equal("gba_bios.bin", g.FoundFileName);
        Assert.Equal(Md5Hex(gba), g.ComputedMd5);
        Assert.Equal(BiosStatus.MissingOptional, all.First(r => r.Spec.ConsoleTag == "PS1").Status);
        Assert.Equal(BiosStatus.MissingRequired, all.First(r => r.Spec.ConsoleTag == "3DO").Status);

        var spec = BiosValidator.GetAllSpecs().First(s => s.ConsoleTag == "GBA");
        // Upper-case on purpose: the hash comparison ignores case.
        spec.KnownGoodMd5 = new[] { Md5Hex(gba).ToUpperInvariant() };
        Assert.Equal(BiosStatus.OK, BiosValidator.CheckSingle(b, spec).Status);
    }

    [Fact]
    public void BiosImportAndScanRules()
    {
        string b = NewBase();
        var nds = BiosValidator.GetAllSpecs().First(s => s.ConsoleTag == "NDS");
        string src = Put(Path.Combine(b, "dl", "mybios.bin"), "nds");
        // The source name does not matter; the import saves under the spec's file name.
        Assert.True(BiosValidator.ImportBiosFile(b, nds, src, out string saved, out _));
        Assert.Equal(Path.Combine(b, "system", "bios7.bin"), saved);
        Assert.Equal(BiosStatus.UnknownHash, BiosValidator.CheckSingle(b, nds).Status);
        // A missing source fails with a fixed message rather than an exception.
        Assert.False(BiosValidator.ImportBiosFile(b, nds, Path.Combine(b, "none.bin"), out _, out string err));
        Assert.Equal("File not found.", err);
        // A PS2 file under 256 KiB is a memory card, not a BIOS.
        Put(Path.Combine(b, "engines", "pcsx2", "bios", "small.bin"), "mc");
        var ps2 = BiosValidator.GetAllSpecs().First(s => s.ConsoleTag == "PS2");
        Assert.Equal(BiosStatus.MissingRequired, BiosValidator.CheckSingle(b, ps2).Status);
    }

    [Fact]
    public void LanguageTablesAndSavedLanguage()
    {
        // Loc.Current is process-wide, so it is put back in finally.
        string b = NewBase(); AppLang before = Loc.Current;
        try
        {
            // Indexed by (int)lang, so this order has to follow the AppLang declaration order.
            string[] tabAll = { "Hamısı", "Tümü", "All", "Все", "Todos" };
            foreach (AppLang lang in Enum.GetValues<AppLang>()) { Loc.Current = lang; Assert.Equal(tabAll[(int)lang], Loc.T("Tab_All")); }
            Loc.SaveLanguage(b, AppLang.TR);
            string cfg = Path.Combine(b, "saves", "language.cfg");
            // Stored as the enum name, with nothing else in the file.
            Assert.Equal("TR", File.ReadAllText(cfg));
            // With TR current, Loc.L returns its third argument, the Turkish one.
            Assert.Equal("tr", Loc.L("az", "en", "tr", "ru", "es"));
            Assert.Equal("tr", ScreenTranslator.GetTargetLangCode());
            Loc.Current = AppLang.EN;
            Loc.LoadSavedLanguage(b);
            Assert.Equal(AppLang.TR, Loc.Current);
            // Surrounding whitespace is trimmed and case ignored.
            File.WriteAllText(cfg, " ru \n"); Loc.LoadSavedLanguage(b); Assert.Equal(AppLang.RU, Loc.Current);
            // An unknown name falls back to AZ rather than keeping the current language.
            File.WriteAllText(cfg, "xx"); Loc.LoadSavedLanguage(b); Assert.Equal(AppLang.AZ, Loc.Current);
            // A missing key comes back as the key itself.
            Assert.Equal("No_Such_Key", Loc.T("No_Such_Key"));
        }
        finally { Loc.Current = before; }
    }

    [Fact]
    public void MuseumEntriesAndIdentityEvaluation()
    {
        string b = NewBase();
        var museum = new Dictionary<string, MuseumEntry>(StringComparer.OrdinalIgnoreCase);
        museum["mario.nes"] = new MuseumEntry { GameKey = "mario.nes", Title = "Mario | Bros", ConsoleTag = "NES", Status = MuseumStatus.Completed, Rating = 4, IsShowcase = true, Notes = "a|b\nc", UpdatedUtcTicks = 42 };
        // An entry with nothing set is not written, hence the single entry read back.
        museum["blank.gba"] = new MuseumEntry { GameKey = "blank.gba" };
        GamingIdentityEngine.SaveMuseum(b, museum);
        var back = GamingIdentityEngine.LoadMuseum(b);
        Assert.Single(back);
        var e = back["MARIO.NES"];
        Assert.Equal(MuseumStatus.Completed, e.Status); Assert.Equal(4, e.Rating); Assert.True(e.IsShowcase);
        // '|' in a title is stored as '/', while notes keep '|' and line breaks intact; loaded
        // keys ignore case.
        Assert.Equal("Mario / Bros", e.Title); Assert.Equal("a|b\nc", e.Notes); Assert.Equal(42, e.UpdatedUtcTicks);

        var id = GamingIdentityEngine.EvaluateIdentity(3600, 10, 3,
            new Dictionary<string, int> { ["NES"] = 5, ["GBA"] = 3, ["X360"] = 2 },
            new Dictionary<string, long> { ["NES"] = 3600 }, back);
        // 405 play XP plus 600 for the seven unlocked achievements.
        Assert.Equal(1005, id.Xp); Assert.Equal(7, id.Level); Assert.Equal(105, id.XpInLevel);
        Assert.Equal("Console Veteran", id.RankName);
        Assert.Equal(7, id.UnlockedCount); Assert.Equal(10, id.TotalAchievements);
        Assert.True(id.Achievements.First(a => a.Id == "museum_curator").Unlocked);
    }

    [Fact]
    public void MuseumFileRules()
    {
        string b = NewBase();
        // Lines with fewer than five fields are dropped, and a key that is not valid Base64 is
        // used as written.
        Put(Path.Combine(b, "saves", "KairoBox_museum.txt"), "# header\nshort|1|2|1\nplain.key|9|9|0|x\n" +
            Convert.ToBase64String(Encoding.UTF8.GetBytes("neg.gba")) + "|3|-2|1|oops|GBA|Neg|!!notb64\n");
        var m = GamingIdentityEngine.LoadMuseum(b);
        Assert.Equal(2, m.Count);
        // Out-of-range values are pulled in: status 9 gives None, rating 9 gives 5.
        Assert.Equal(MuseumStatus.None, m["plain.key"].Status); Assert.Equal(5, m["plain.key"].Rating);
        var n = m["neg.gba"];
        // Rating -2 becomes 0, unparsable ticks give 0 and notes that are not Base64 give "".
        Assert.Equal(MuseumStatus.Backlog, n.Status); Assert.Equal(0, n.Rating); Assert.Equal(0, n.UpdatedUtcTicks); Assert.Equal("", n.Notes);
    }

    [Fact]
    public void ThemeAndControllerProfileFiles()
    {
        string b = NewBase();
        // Keys ignore case and spaces around '=', lines without '=' and unknown keys are skipped,
        // and only the first '=' splits, so DESC keeps "a=b".
        Put(Path.Combine(b, "saves", "themes", "neon.pbtheme"), "NAME=Neon Night\naccent = #FF00FF\nno equals line\nFOO=bar\nDESC=a=b\n");
        // The file name, not NAME, becomes the id.
        var t = ThemeMarketplaceEngine.LoadCommunityThemes(b).Single();
        Assert.Equal("neon", t.Id); Assert.Equal("Neon Night", t.Name); Assert.Equal("#FF00FF", t.AccentHex);
        // ShellHex, not set in the file, defaults to "#000000".
        Assert.Equal("a=b", t.Description); Assert.Equal("#000000", t.ShellHex); Assert.True(t.IsCommunity);

        var profiles = new Dictionary<string, ControllerProfileDef>(StringComparer.OrdinalIgnoreCase)
        {
            ["GLOBAL"] = new ControllerProfileDef(),
            ["CON:GBA"] = new ControllerProfileDef { ScopeKey = "CON:GBA", SwapAB = true, DeadzonePercent = 50 },
            ["GAME:zelda.gba"] = new ControllerProfileDef { ScopeKey = "GAME:zelda.gba", DevicePreset = "Keyboard / WASD", Rumble = false }
        };
        ControllerStudioEngine.SaveProfiles(b, profiles);
        var back = ControllerStudioEngine.LoadProfiles(b);
        Assert.Equal(3, back.Count);
        // Stored deadzones are limited on load: 50 comes back as 35.
        Assert.Equal(35, back["CON:GBA"].DeadzonePercent);
        // Lookup order is GAME:<key>, then CON:<tag> with the tag matched ignoring case, then
        // GLOBAL.
        Assert.Equal("Keyboard / WASD", ControllerStudioEngine.ResolveProfile(back, "zelda.gba", "GBA").DevicePreset);
        Assert.True(ControllerStudioEngine.ResolveProfile(back, "other.gba", "gba").SwapAB);
        Assert.Equal("GLOBAL", ControllerStudioEngine.ResolveProfile(back, "x.nes", "NES").ScopeKey);

        // A two-field line is dropped; a scope without a GAME: or CON: prefix still loads.
        File.AppendAllText(Path.Combine(b, "saves", "controller_profiles.txt"), "bad|line\nplainscope|Pad|1|0|x\n");
        var p = ControllerStudioEngine.LoadProfiles(b)["plainscope"];
        // The unparsable deadzone falls back to 15.
        Assert.False(p.Rumble); Assert.Equal(15, p.DeadzonePercent);
    }

    [Fact]
    public void SpeedrunRecords()
    {
        string b = NewBase();
        var dict = SpeedrunEngine.LoadRecords(b);
        // A null category is stored as Any%, so the same time under Any% is no record: only a
        // strictly lower time replaces it.
        Assert.True(SpeedrunEngine.SubmitRun(b, dict, "mario.nes", "Mario", "NES", null, 90000));
        Assert.False(SpeedrunEngine.SubmitRun(b, dict, "mario.nes", "Mario", "NES", "Any%", 90000));
        Assert.True(SpeedrunEngine.SubmitRun(b, dict, "mario.nes", "Mario", "NES", "Any%", 83450));
        // A time of zero is rejected.
        Assert.False(SpeedrunEngine.SubmitRun(b, dict, "mario.nes", "Mario", "NES", "Any%", 0));
        var back = SpeedrunEngine.LoadRecords(b);
        // Records are keyed "<game key>::<category>".
        Assert.Equal(83450, back["mario.nes::Any%"].BestMs);
        // 83450 ms is 1 min 23.45 s, printed mm:ss.cc; from an hour up the hours are added in
        // front, as 3600000 shows.
        Assert.Equal("01:23.45", SpeedrunEngine.FormatTimeMs(back["mario.nes::Any%"].BestMs));
        Assert.Equal("01:00:00.00", SpeedrunEngine.FormatTimeMs(3600000));
        File.AppendAllText(Path.Combine(b, "saves", "KairoBox_speedruns.txt"), "bad|Any%|notms|0\n");
        // A line whose time isn't a number is dropped.
        Assert.Single(SpeedrunEngine.LoadRecords(b));
    }

    [Fact]
    public void PerformanceHistoryAndPresetAdvice()
    {
        string b = NewBase();
        var hist = PerformanceCenterEngine.LoadHistory(b);
        // As the play timer does: every sample is kept in memory, the file is written on every 120th tick.
        PerformanceCenterEngine.RecordSample(b, hist, "sotc.iso", "Colossus", 60, 1000.0 / 60, false);
        Assert.Empty(PerformanceCenterEngine.LoadHistory(b));
        // A zero-fps sample is not counted and nothing is written.
        PerformanceCenterEngine.RecordSample(b, hist, "sotc.iso", "Colossus", 0, 0, true);
        Assert.Empty(PerformanceCenterEngine.LoadHistory(b));
        PerformanceCenterEngine.RecordSample(b, hist, "sotc.iso", "Colossus", 30, 1000.0 / 30, true);
        var back = PerformanceCenterEngine.LoadHistory(b)["SOTC.ISO"];
        // Averages over the 60 and 30 fps samples: (60+30)/2 = 45 fps and (16.67+33.33)/2 = 25 ms;
        // the zero sample is not in the count of 2.
        Assert.Equal(45.0, back.AvgFps, 3); Assert.Equal(25.0, back.AvgFrameMs, 3); Assert.Equal(2, back.Samples);
        Assert.Equal("Colossus", back.Title);

        Assert.Equal(VisualPresetId.Performance, PerformanceCenterEngine.RecommendPreset(back.AvgFps, "PS2"));
        // Console tags are matched ignoring case.
        Assert.Equal(VisualPresetId.Quality, PerformanceCenterEngine.RecommendPreset(60, "ps2"));
        Assert.Equal(VisualPresetId.EnhancedRes, PerformanceCenterEngine.RecommendPreset(55, "GC"));
        Assert.Equal(VisualPresetId.PixelPerfect, PerformanceCenterEngine.RecommendPreset(0, null));
    }

    [Fact]
    public void MetadataCacheAndParsing()
    {
        string b = NewBase();
        var cache = new Dictionary<string, GameMetadataRecord>
        {
            ["a|b.nes"] = new GameMetadataRecord { GameKey = "a|b.nes", Genre = "RPG|Action", ReleaseYear = "1990", Summary = "line|one\nline two" }
        };
        MetadataScraper.SaveCache(b, cache);
        // A two-field line is dropped; a summary that doesn't decode loads as "".
        File.AppendAllText(Path.Combine(b, "saves", "playbox_metadata.txt"), "too|few\nraw.key|Puzzle|1989|%%bad\n");
        var back = MetadataScraper.LoadCache(b);
        Assert.Equal(2, back.Count);
        // '|' in a genre is stored as '/', while key and summary keep '|' and line breaks; loaded
        // keys ignore case.
        Assert.Equal("RPG/Action", back["A|B.NES"].Genre); Assert.Equal("line|one\nline two", back["a|b.nes"].Summary);
        Assert.Equal("", back["raw.key"].Summary);

        // Parenthesised and bracketed tags are stripped.
        Assert.Equal("Super Game", MetadataScraper.CleanGameTitleForSearch("Super Game (USA) [Disc 1]"));
        // Two years appear; the first one, 1996, is taken.
        string extract = "Super Game is a 1996 platform game released in 1998. " + new string('x', 300) + ". More text.";
        var rec = MetadataScraper.ParseMetadataFromExtract("sg.iso", "Super Game", "PS1", extract);
        Assert.Equal("1996", rec.ReleaseYear); Assert.Equal("Platformer", rec.Genre);
        // The summary is cut to 240 characters, "..." included.
        Assert.Equal(240, rec.Summary.Length); Assert.EndsWith("...", rec.Summary);
    }

    [Fact]
    public void RetroAchievementsConfigAndRomMd5()
    {
        string b = NewBase();
        // No config file means disabled.
        Assert.False(RetroAchievementsClient.LoadConfig(b).Enabled);
        RetroAchievementsClient.SaveConfig(b, new RaConfig { Enabled = true, Username = " player ", ApiKey = "key123" });
        var cfg = RetroAchievementsClient.LoadConfig(b);
        Assert.True(cfg.Enabled); Assert.Equal("player", cfg.Username); Assert.Equal("key123", cfg.ApiKey);
        // A plain "true" on the first line is not read as enabled.
        File.WriteAllText(Path.Combine(b, "saves", "ra.cfg"), "true\nplayer\nkey");
        Assert.False(RetroAchievementsClient.LoadConfig(b).Enabled);
        // Disabled: nothing is queued and no lookup is made.
        bool called = false;
        RetroAchievementsClient.QueryGameAsync(b, "x.nes", i => called = true);
        Assert.False(called);

        byte[] body = Encoding.ASCII.GetBytes("PRG-ROM-DATA");
        // A 16-byte header starting with the NES magic, followed by the body.
        byte[] nes = new byte[16 + body.Length]; nes[0] = (byte)'N'; nes[1] = (byte)'E'; nes[2] = (byte)'S'; nes[3] = 0x1A;
        body.CopyTo(nes, 16);
        string nesPath = Path.Combine(b, "g.nes"); File.WriteAllBytes(nesPath, nes);
        // For .nes the 16-byte header is skipped and only the body hashed.
        Assert.Equal(Md5Hex(body), RetroAchievementsClient.ComputeRomMd5(nesPath));
        string gbaPath = Path.Combine(b, "g.gba"); File.WriteAllBytes(gbaPath, nes);
        // The same bytes named .gba are hashed whole, so the header rule goes by extension.
        Assert.Equal(Md5Hex(nes), RetroAchievementsClient.ComputeRomMd5(gbaPath));
        // A missing file gives "" rather than an exception.
        Assert.Equal("", RetroAchievementsClient.ComputeRomMd5(Path.Combine(b, "none.nes")));
    }

    [Fact]
    public void FriendsFile()
    {
        string b = NewBase();
        SocialEngine.SaveFriends(b, new List<SocialFriendEntry> {
            new SocialFriendEntry { GamerTag = "Ace|1", FavoriteConsole = "PS2", StatusNote = "hi|there\nnow", Level = 12 },
            new SocialFriendEntry { GamerTag = " " } });
        // Hand-added lines: three fields are enough, an unparsable level falls back to 1, two
        // fields are too few.
        File.AppendAllText(Path.Combine(b, "saves", "KairoBox_friends.txt"), "Bob|GBA|idle\nCat|NES|x|zero\nbad|line\n");
        var list = SocialEngine.LoadFriends(b);
        Assert.Equal(3, list.Count);
        // '|' becomes '/' and line breaks are removed from the note.
        Assert.Equal("Ace/1", list[0].GamerTag); Assert.Equal("hi/therenow", list[0].StatusNote); Assert.Equal(12, list[0].Level);
        Assert.Equal(1, list[1].Level); Assert.Equal(1, list[2].Level);
    }

    [Fact]
    public void TranslatorHistoryAndPhrasePacks()
    {
        string b = NewBase();
        TranslatorStudioEngine.RecordTranslation(b, "az", "New Game", "Yeni Oyun");
        // Gives the two records distinct timestamps, so their order is fixed.
        Thread.Sleep(2);
        TranslatorStudioEngine.RecordTranslation(b, "tr", "Continue|?", "Devam");
        // A blank source text is not recorded.
        TranslatorStudioEngine.RecordTranslation(b, "tr", " ", "ignored");
        // Both hand-added lines are rejected.
        File.AppendAllText(Path.Combine(b, "saves", "translator_history.txt"), "1|az|!!|x\nshort|line\n");
        var hist = TranslatorStudioEngine.LoadHistory(b);
        Assert.Equal(2, hist.Count);
        // Newest first.
        Assert.Equal("Continue|?", hist[0].SourceText); Assert.Equal("New Game", hist[1].SourceText);

        // The pack language ignores case.
        TranslatorStudioEngine.AddLocalPackEntry(b, "TR", "HP = health", "Can=Sağlık");
        // An empty translation is not stored.
        TranslatorStudioEngine.AddLocalPackEntry(b, "tr", "Save", "");
        var pack = TranslatorStudioEngine.LoadLocalPack(b, "tr");
        Assert.Single(pack);
        // The key is lower-cased and '=' becomes a space, so "HP = health" gives "hp   health";
        // the value keeps its '='.
        Assert.Equal("Can=Sağlık", pack["hp   health"]);
        Assert.Empty(TranslatorStudioEngine.LoadLocalPack(b, "ru"));
    }
}

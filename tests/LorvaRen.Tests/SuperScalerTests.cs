/*
 * Exercises SuperScalerEngine's frame blending and its writers for emulator configuration files.
 * Each test instance works in its own temporary folder: the constructor creates it, Dispose
 * deletes it recursively, and P builds paths inside it, so no test sees another's files. The
 * config tests cover two cases. In a fresh folder the writers create files with their defaults.
 * With seeded files they must change only their own keys and keep every other line, comment,
 * element and line ending.
 */
using LorvaRen;
using Xunit;

public class SuperScalerTests : IDisposable
{
    /// <summary>
    /// A new GUID per test instance keeps parallel or repeated runs apart.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "superscaler-" + Guid.NewGuid().ToString("N"));
    private readonly SuperScalerEngine scaler = new SuperScalerEngine();

    public SuperScalerTests() { Directory.CreateDirectory(dir); }

    public void Dispose() { Directory.Delete(dir, true); }

    private string P(params string[] parts) => Path.Combine(new[] { dir }.Concat(parts).ToArray());

    [Fact]
    public void FrameGenerationAveragesTheLastTwoRealFramesPerChannel()
    {
        int[] first = { unchecked((int)0xFF000000), unchecked((int)0xFF102030) };
        // No reference yet: the frame itself comes back and becomes the reference.
        Assert.Same(first, scaler.GenerateIntermediateFrame(first, 2, 1));

        int[] second = { unchecked((int)0xFFFEFEFE), unchecked((int)0xFF30405A) };
        // Each channel is averaged: 0x00 and 0xFE give 0x7F, 0x30 and 0x5A give (48+90)/2 = 69 =
        // 0x45, and alpha 0xFF stays 0xFF.
        int[] mid = scaler.GenerateIntermediateFrame(second, 2, 1);
        Assert.Equal(new[] { unchecked((int)0xFF7F7F7F), unchecked((int)0xFF203045) }, mid);
        // The blend goes into a new array and leaves the input frame as it was.
        Assert.Equal(unchecked((int)0xFFFEFEFE), second[0]);

        // The real frame just blended is the next reference; a recorded frame replaces it.
        scaler.RecordReferenceFrame(new[] { 0x7E, 0, 99 }, 2, 1);
        // Only width times height values are used, so 99 is ignored; 0x7E and 2 average to
        // (126+2)/2 = 0x40, and the zero alpha of both stays 0.
        Assert.Equal(new[] { 0x40, 0 }, scaler.GenerateIntermediateFrame(new[] { 2, 0 }, 2, 1));
    }

    [Fact]
    public void ConfigWritersCreateEachEnginesFilesInAFreshFolder()
    {
        scaler.EnsureOptimalDolphinConfig(P("dolphin"));
        scaler.EnsureOptimalAzaharConfig(P("azahar"));
        // Cemu's writer takes the folder itself and puts settings.xml at its root.
        scaler.EnsureOptimalCemuConfig(dir);
        scaler.EnsureOptimalXeniaConfig(P("xenia"));
        scaler.EnsureOptimalPs2Config(P("pcsx2"), true);
        scaler.EnsureOptimalPlayPs2Config(P("play"), true);
        scaler.EnsureOptimalPs3Config(P("rpcs3"), true);
        scaler.EnsureOptimalPs4Config(P("shadps4"), true, null, P("base"), true, 0, "CUSA00001.pkg");

        Assert.True(File.Exists(P("dolphin", "portable.txt")));
        // Fresh INI files are written with CRLF line endings.
        Assert.Equal("[Settings]\r\nInternalResolution = 6\r\n", File.ReadAllText(P("dolphin", "User", "Config", "GFX.ini")));
        Assert.Equal("[Display]\r\nFullscreen = False\r\n\r\n[Interface]\r\nConfirmStop = False\r\n", File.ReadAllText(P("dolphin", "User", "Config", "Dolphin.ini")));
        Assert.Contains("[Renderer]\r\nresolution_factor\\default=false\r\nresolution_factor=4\r\n", File.ReadAllText(P("azahar", "user", "config", "qt-config.ini")));
        Assert.Contains("<fullscreen>false</fullscreen>", File.ReadAllText(P("settings.xml")));
        Assert.Contains("<api>1</api>", File.ReadAllText(P("settings.xml")));
        Assert.Contains("[GPU]\r\ngpu = \"d3d12\"\r\n", File.ReadAllText(P("xenia", "xenia-canary.config.toml")));
        Assert.True(File.Exists(P("xenia", "portable.txt")));
        Assert.StartsWith("[EmuCore/GS]\r\nRenderer = 14\r\nupscale_multiplier = 3\r\nCASMode = 1\r\n", File.ReadAllText(P("pcsx2", "inis", "PCSX2.ini")));
        Assert.Contains("Name=\"renderer.opengl.resfactor\" Type=\"integer\" Value=\"4\"", File.ReadAllText(P("play", "Play Data Files", "config.xml")));
        // The YAML file is written with LF endings; passing true selects FidelityFX scaling here,
        // while false gives Bilinear in the YAML test.
        Assert.StartsWith("Video:\n  Renderer: Vulkan\n  Output Scaling Mode: FidelityFX Super Resolution\n", File.ReadAllText(P("rpcs3", "config", "config.yml")));
        string json = File.ReadAllText(P("shadps4", "user", "config.json"));
        Assert.Matches("\"GPU\": \\{\\s*\"vblank_frequency\": 120,\\s*\"rcas_enabled\": true,\\s*\"fsr_enabled\": true\\s*\\}", json);
        // No console_lang.cfg exists under base in this test, and the language written is 1.
        Assert.Matches("\"console_language\": 1\\s*\\}", json);
    }

    [Fact]
    public void IniWriterUpdatesKeysInPlaceAndKeepsOtherLinesAndComments()
    {
        Directory.CreateDirectory(P("xenia"));
        File.WriteAllText(P("xenia", "xenia-canary.config.toml"),
            "[Display]\nfullscreen = true      # Start fullscreen.\nfullscreen_x = 1\n\n[GPU]\ngpu_allow_invalid = false\n\n[APU]\napu = \"any\"\n");
        // The existing value is replaced in place, keeping its spacing and trailing comment. Only
        // the exact key matches, so fullscreen_x is left alone. The missing gpu key is added at
        // the end of [GPU], before its blank line, and the file keeps its LF endings.
        scaler.EnsureOptimalXeniaConfig(P("xenia"));
        Assert.Equal("[Display]\nfullscreen = false      # Start fullscreen.\nfullscreen_x = 1\n\n[GPU]\ngpu_allow_invalid = false\ngpu = \"d3d12\"\n\n[APU]\napu = \"any\"\n",
            File.ReadAllText(P("xenia", "xenia-canary.config.toml")));
    }

    [Fact]
    public void YamlWriterKeepsNestedBlocksAndTouchesOnlySectionKeys()
    {
        Directory.CreateDirectory(P("config"));
        File.WriteAllText(P("config", "config.yml"),
            "Core:\n  Renderer: keep\nVideo:\n  Renderer: OpenGL\n  Vulkan:\n    Renderer: keep\nMiscellaneous:\n  Start games in fullscreen mode: true\n");
        // Passing dir puts the file at config/config.yml. Renderer is changed only as a two-space
        // key directly under Video, not under Core or inside the nested Vulkan block. The missing
        // Output Scaling Mode key is appended after the nested block, at the end of Video.
        scaler.EnsureOptimalPs3Config(dir, false);
        Assert.Equal("Core:\n  Renderer: keep\nVideo:\n  Renderer: Vulkan\n  Vulkan:\n    Renderer: keep\n  Output Scaling Mode: Bilinear\nMiscellaneous:\n  Start games in fullscreen mode: false\n",
            File.ReadAllText(P("config", "config.yml")));
    }

    [Fact]
    public void XmlWritersKeepOtherSettings()
    {
        File.WriteAllText(P("settings.xml"), "<?xml version=\"1.0\" encoding=\"UTF-8\"?><content><logflag>3</logflag><fullscreen>true</fullscreen><Graphic><api>0</api><VSync>2</VSync></Graphic></content>");
        scaler.EnsureOptimalCemuConfig(dir);
        string cemu = File.ReadAllText(P("settings.xml"));
        Assert.Contains("<logflag>3</logflag>", cemu);
        Assert.Contains("<VSync>2</VSync>", cemu);
        Assert.Contains("<fullscreen>false</fullscreen>", cemu);
        Assert.Contains("<api>1</api>", cemu);

        Directory.CreateDirectory(P("Play Data Files"));
        File.WriteAllText(P("Play Data Files", "config.xml"), "<Config><Preference Name=\"ps2.limitframerate\" Type=\"boolean\" Value=\"true\"/><Preference Name=\"renderer.opengl.resfactor\" Type=\"integer\" Value=\"4\"/></Config>");
        // With false the resolution factor drops from 4 to 1, while the unrelated framerate
        // preference stays.
        scaler.EnsureOptimalPlayPs2Config(dir, false);
        string play = File.ReadAllText(P("Play Data Files", "config.xml"));
        Assert.Contains("Name=\"ps2.limitframerate\" Type=\"boolean\" Value=\"true\"", play);
        Assert.Contains("Name=\"renderer.opengl.resfactor\" Type=\"integer\" Value=\"1\"", play);
    }

    [Fact]
    public void Ps4ConfigUpdatesGlobalAndExistingPerGameKeysWithTheStoredLanguageAndHdTweaks()
    {
        string game = Path.Combine("roms", "CUSA12345", "eboot.bin");
        // The saved tweak profile for this game sets height 720 and 30 Hz; the width 1280 expected
        // below matches 720 at 16:9.
        HdGameTweaksManager.Save(P("base"), game, new HdGameTweakProfile { RenderHeight = 720, TargetHz = 30 });
        Directory.CreateDirectory(P("user", "custom_configs"));
        Directory.CreateDirectory(P("base", "saves"));
        // The stored language 8 replaces the 1 in config.json.
        File.WriteAllText(P("base", "saves", "console_lang.cfg"), "8");
        File.WriteAllText(P("user", "config.json"), "{\n    \"General\": {\n        \"console_language\": 1,\n        \"log_type\": \"sync\"\n    },\n    \"GPU\": {\n        \"fsr_enabled\": true\n    }\n}\n");
        File.WriteAllText(P("user", "custom_configs", "CUSA12345.json"), "{ \"GPU\": { \"fsr_enabled\": true } }");
        // Missing GPU keys are inserted at the start of the GPU object with four-space
        // indentation, while the existing fsr_enabled keeps its own. The per-game file named after
        // the CUSA12345 folder only has its existing key changed, with no keys added.
        scaler.EnsureOptimalPs4Config(dir, false, null, P("base"), false, 2, game);

        Assert.Equal("{\n    \"General\": {\n        \"console_language\": 8,\n        \"log_type\": \"sync\"\n    },\n    \"GPU\": {\n    \"internal_screen_height\": 720,\n    \"internal_screen_width\": 1280,\n    \"vblank_frequency\": 30,\n    \"rcas_enabled\": false,\n        \"fsr_enabled\": false\n    }\n}\n",
            File.ReadAllText(P("user", "config.json")));
        Assert.Equal("{ \"GPU\": { \"fsr_enabled\": false } }", File.ReadAllText(P("user", "custom_configs", "CUSA12345.json")));
    }

    [Fact]
    public void Ps4InputConfigFollowsSavedKeysAndKeepsAnExistingFileUnlessForced()
    {
        Directory.CreateDirectory(P("base", "saves"));
        // Each line maps an index to a key name; the malformed last line must be skipped without
        // failing the sync.
        File.WriteAllText(P("base", "saves", "controls.cfg"), "8=Space\n0=LeftShift\n4=W\n19=Z\nbad line\n");
        string ini = P("user", "input_config", "default.ini");
        Directory.CreateDirectory(Path.GetDirectoryName(ini));
        File.WriteAllText(ini, "mine");

        // Without forcing, an existing default.ini is kept as it is.
        scaler.SyncPs4InputConfig(dir, P("base"), false);
        Assert.Equal("mine", File.ReadAllText(ini));

        // Forcing rewrites the file, and saved keys are lowered and renamed, so LeftShift becomes
        // lshift. W drives both the d-pad and the left stick, and entries not in controls.cfg,
        // such as options, r2 and the right stick, take fixed defaults.
        scaler.SyncPs4InputConfig(dir, P("base"), true);
        string[] lines = File.ReadAllLines(ini);
        Assert.Contains("cross = space", lines);
        Assert.Contains("circle = lshift", lines);
        Assert.Contains("pad_up = w", lines);
        Assert.Contains("axis_left_y_minus = w", lines);
        Assert.Contains("options = enter", lines);
        Assert.Contains("r2 = leftbutton", lines);
        Assert.Contains("axis_right_x = axis_right_x", lines);
    }
}

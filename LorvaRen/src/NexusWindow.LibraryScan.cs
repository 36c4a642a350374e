/*
 * Classifies game files into console tags and builds the in-memory game library from them.
 * DetectConsoleTag works in stages: serial patterns in the file name, then extensions on the given
 * path, then the same checks against the resolved or extracted inner ROM, and finally path
 * keywords, disc signatures and file size for ambiguous disc images. ScanGamesAndLoadRealCovers
 * collects candidate paths from several sources, filters them and orders them. For each supported
 * file it adds a GameEntry to allGames, filled from DetectConsoleTag, GetConsoleFullName,
 * GetBrandColor, gameStats, metadata and cover loading. The stylus and thumbnail helpers are
 * independent lookups that share the host and thumbsDir fields.
 */
using System;
using System.IO;
using System.Linq;
using System.Timers;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace LorvaRen {
public partial class NexusWindow : Window {
    /// <summary>
    /// Returns a console tag for a path and never returns null or empty, because the last resort is
    /// "GBA". Checks run in a fixed order and the first hit wins, so moving a line changes results.
    /// An example is a ".gcm" under a "Wii" folder, which is tagged WII before any later rule is
    /// tried.
    /// </summary>
    private string DetectConsoleTag(string filePath) {
        // The name is upper-cased and the extension lower-cased, so every comparison below uses
        // upper-case names or lower-case extension literals.
        string name = Path.GetFileName(filePath).ToUpperInvariant();
        string ext = Path.GetExtension(filePath).ToLowerInvariant();

        // The serial patterns are unanchored and match anywhere in the name. "GAME
        // [CUSA12345].pkg" becomes PS4 here, before the .pkg rule is reached.
        if (System.Text.RegularExpressions.Regex.IsMatch(name, @"(CUSA\d{4,5}|PPSA\d{4,5}|PCJS\d{4,5})", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return "PS4";
        if (System.Text.RegularExpressions.Regex.IsMatch(name, @"(BLUS\d{5}|BLES\d{5}|NPUB\d{5}|NPEB\d{5}|BCUS\d{5}|BCES\d{5})", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return "PS3";
        // An empty helper result defaults to PS3 at this stage. After archive resolution further
        // down, the same helper's empty result defaults to PS4 instead.
        if (name == "EBOOT.BIN" || ext == ".pkg") { string epkg = LibraryHelper.DetectEbootOrPkgPlatform(filePath); return string.IsNullOrEmpty(epkg) ? "PS3" : epkg; }
        if (filePath.IndexOf("PS3_GAME", StringComparison.OrdinalIgnoreCase) >= 0) return "PS3";

        // These extension checks run on the original path before any archive resolution, so no
        // extraction happens for them.
        if (ext == ".zso" || ext == ".gz") return "PS2";
        if (ext == ".xex" || ext == ".zar") return "X360";
        if (ext == ".wua" || ext == ".wux" || ext == ".wud" || ext == ".rpx") return "WIIU";
        if (ext == ".3ds" || ext == ".cci" || ext == ".cxi" || ext == ".cia") return "3DS";
        if (ext == ".wbfs" || ext == ".wad") return "WII";
        // "wii" anywhere in the full path wins, including in directory names and "wiiu". For
        // example, "D:\Wii\game.rvz" gives WII and "D:\Cube\game.rvz" gives GC.
        if (ext == ".gcm" || ext == ".rvz" || ext == ".gcz" || ext == ".dol") return filePath.IndexOf("wii", StringComparison.OrdinalIgnoreCase) >= 0 ? "WII" : "GC";

        if (ext == ".cdi" || ext == ".gdi") return "DC";
        if (ext == ".z64" || ext == ".n64" || ext == ".v64") return "N64";
        if (ext == ".dosz") return "DOS";
        if (ext == ".pce" || ext == ".sgx") return "PCE";
        if (ext == ".sms" || ext == ".gg") return "SMS";
        if (ext == ".a26" || ext == ".lnx") return "ATARI";
        if (ext == ".ngp" || ext == ".ngc") return "NGP";
        if (ext == ".ws" || ext == ".wsc") return "WS";
        if (ext == ".gb" || ext == ".gbc") return "GBC";
        if (ext == ".neo") return "ARC";

        // Classifies a playlist by its first line, resolved against the playlist's own folder and
        // checked recursively. If the first line is blank or the file can't be read, the result is
        // PS1.
        if (ext == ".m3u") { try { string[] lines = File.ReadAllLines(filePath); if (lines.Length > 0 && !string.IsNullOrWhiteSpace(lines[0])) return DetectConsoleTag(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(filePath)) ?? "", lines[0].Trim())); } catch { } return "PS1"; }
        // Arcade zips are recognised by LibraryHelper.IsArcadeZipArchive before any extraction is
        // attempted.
        if (ext == ".zip" && LibraryHelper.IsArcadeZipArchive(filePath)) return "ARC";
        if (ext == ".cso") return filePath.IndexOf("ps2", StringComparison.OrdinalIgnoreCase) >= 0 ? "PS2" : "PSP";

        // testPath becomes the file that later checks inspect: the original path, a peeked entry
        // path inside a zip, or whatever host.ResolveOrExtractRom returns.
        string testPath = filePath;
        // Zips over 32 MiB (33,554,432 bytes) are only peeked for their inner ROM name rather than
        // extracted. If the peek finds nothing, the zip path itself is kept. A failing size check
        // leaves bigZipMain false, which sends the zip to host.ResolveOrExtractRom.
        if (ext == ".zip") { bool bigZipMain = false; try { bigZipMain = File.Exists(filePath) && new FileInfo(filePath).Length > 32L * 1024 * 1024; } catch { } if (bigZipMain) { string innerQuick = LibraryHelper.PeekZipInnerRomPath(filePath); testPath = !string.IsNullOrEmpty(innerQuick) ? innerQuick : filePath; } else { testPath = host.ResolveOrExtractRom(filePath); } } else { testPath = host.ResolveOrExtractRom(filePath); }
        // The extension is recomputed from the resolved path. For example, "game.zip" containing
        // "game.sfc" yields ".sfc" and therefore SNES below.
        ext = Path.GetExtension(testPath).ToLowerInvariant();

        // The helper receives the resolved path only if it exists on disk, since a peeked inner
        // path may not; otherwise it gets the original file. An empty result defaults to PS4 here.
        if (Path.GetFileName(testPath).Equals("eboot.bin", StringComparison.OrdinalIgnoreCase) || ext == ".pkg") { string epkg = LibraryHelper.DetectEbootOrPkgPlatform(File.Exists(testPath) ? testPath : filePath); return string.IsNullOrEmpty(epkg) ? "PS4" : epkg; }
        if (ext == ".nes" || ext == ".fds") return "NES";
        if (ext == ".z64" || ext == ".n64" || ext == ".v64") return "N64";
        if (ext == ".cdi" || ext == ".gdi") return "DC";
        if (ext == ".nsp" || ext == ".xci") return "SWITCH";
        if (ext == ".vpk") return "PSVITA";
        if (ext == ".xiso") return "XBOX";
        if (ext == ".apk") return "ANDROID";
        if (ext == ".exe" || ext == ".lnk" || ext == ".url") return "PC";
        if (ext == ".32x") return "SEGA32X";
        if (ext == ".scummvm") return "SCUMM";
        if (ext == ".d64" || ext == ".t64" || ext == ".prg" || ext == ".crt") return "C64";
        if (ext == ".adf" || ext == ".lha" || ext == ".hdf" || ext == ".dms" || ext == ".ipf") return "AMIGA";
        if (ext == ".j64" || ext == ".jag") return "JAGUAR";
        if (ext == ".vb" || ext == ".vboy") return "VB";
        if (ext == ".mx1" || ext == ".mx2") return "MSX";
        if (ext == ".col") return "COLECO";
        if (ext == ".a52") return "A5200";
        if (ext == ".atr" || ext == ".xfd") return "A800";
        if (ext == ".int") return "INTV";
        if (ext == ".vec") return "VECTREX";
        if (ext == ".o2") return "ODYSSEY2";
        if (ext == ".min") return "POKEMINI";
        if (ext == ".sv") return "SUPERVISION";
        if (ext == ".sg") return "SG1000";
        if (ext == ".tzx" || ext == ".tap" || ext == ".z80") return "ZXSPEC";
        // A .sna file is CPC when "cpc" or "amstrad" appears anywhere in the resolved path, and
        // ZXSPEC otherwise.
        if (ext == ".sna") return (testPath.IndexOf("cpc", StringComparison.OrdinalIgnoreCase) >= 0 || testPath.IndexOf("amstrad", StringComparison.OrdinalIgnoreCase) >= 0) ? "CPC" : "ZXSPEC";
        if (ext == ".a78") return "A7800";
        if (ext == ".st" || ext == ".stx" || ext == ".msa") return "ATARIST";
        if (ext == ".dim" || ext == ".xdf" || ext == ".hdm") return "X68K";
        if (ext == ".fdi" || ext == ".hdi" || ext == ".nhd" || ext == ".d88") return "PC98";
        if (ext == ".tic") return "TIC80";
        if (ext == ".dsk" || ext == ".cdt") return "CPC";

        // These repeat the pre-resolution extension checks so that ROMs found inside archives are
        // classified the same way as loose files.
        if (ext == ".nds" || ext == ".dsi") return "NDS";
        if (ext == ".gb" || ext == ".gbc") return "GBC";
        if (ext == ".sms" || ext == ".gg") return "SMS";
        if (ext == ".pce" || ext == ".sgx") return "PCE";
        if (ext == ".dosz") return "DOS";
        if (ext == ".a26" || ext == ".lnx") return "ATARI";
        if (ext == ".ngp" || ext == ".ngc") return "NGP";
        if (ext == ".ws" || ext == ".wsc") return "WS";
        if (ext == ".sfc" || ext == ".smc") return "SNES";
        if (ext == ".md" || ext == ".gen" || ext == ".smd") return "SEGA";
        if (ext == ".zso" || ext == ".gz") return "PS2";
        if (ext == ".cso" || ext == ".prx") return "PSP";

        if (ext == ".elf") {
            // Generic ELF file can be a PSP or a PS2 binary
            if (testPath.IndexOf("ps2", StringComparison.OrdinalIgnoreCase) >= 0 || testPath.IndexOf("pcsx2", StringComparison.OrdinalIgnoreCase) >= 0) return "PS2";
            return "PSP";
        }

        // All three disc-image formats share the keyword, signature and size fallbacks below,
        // except .pbp, which is settled on the next line.
        if (ext == ".iso" || ext == ".chd" || ext == ".pbp") {
            // A .pbp file is PS1 only when "ps1" appears somewhere in the path; every other .pbp
            // is PSP.
            if (ext == ".pbp") return testPath.IndexOf("ps1", StringComparison.OrdinalIgnoreCase) >= 0 ? "PS1" : "PSP";

            // Check console context in path
            if (testPath.IndexOf("ps2", StringComparison.OrdinalIgnoreCase) >= 0 || testPath.IndexOf("pcsx2", StringComparison.OrdinalIgnoreCase) >= 0) return "PS2";
            // Keyword order matters. "ps2" is tested before "psp", and "wiiu" before "wii" because
            // "wii" is a substring of "wiiu". Any directory or title text counts, so
            // "C:\games\psp\x.iso" gives PSP.
            if (testPath.IndexOf("psp", StringComparison.OrdinalIgnoreCase) >= 0) return "PSP";
            if (testPath.IndexOf("dreamcast", StringComparison.OrdinalIgnoreCase) >= 0) return "DC";
            if (testPath.IndexOf("saturn", StringComparison.OrdinalIgnoreCase) >= 0) return "SAT";
            if (testPath.IndexOf("segacd", StringComparison.OrdinalIgnoreCase) >= 0 || testPath.IndexOf("sega_cd", StringComparison.OrdinalIgnoreCase) >= 0 || testPath.IndexOf("mega-cd", StringComparison.OrdinalIgnoreCase) >= 0) return "SEGACD";
            if (testPath.IndexOf("3do", StringComparison.OrdinalIgnoreCase) >= 0) return "3DO";
            if (testPath.IndexOf("neocd", StringComparison.OrdinalIgnoreCase) >= 0 || testPath.IndexOf("neogeocd", StringComparison.OrdinalIgnoreCase) >= 0) return "NEOCD";
            if (testPath.IndexOf("gamecube", StringComparison.OrdinalIgnoreCase) >= 0) return "GC";
            if (testPath.IndexOf("wiiu", StringComparison.OrdinalIgnoreCase) >= 0) return "WIIU";
            if (testPath.IndexOf("wii", StringComparison.OrdinalIgnoreCase) >= 0) return "WII";
            if (testPath.IndexOf("xbox360", StringComparison.OrdinalIgnoreCase) >= 0 || testPath.IndexOf("x360", StringComparison.OrdinalIgnoreCase) >= 0) return "X360";

            // The disc signature is used only when no path keyword matched. Any non-null signature
            // is returned as-is.
            string discSignature = DetectDiscSystemSignature(testPath);
            if (discSignature != null)
                return discSignature;

            // File size-based check: images larger than a typical CD are taken as PS2 DVDs
            try {
                var fInfo = new FileInfo(testPath);
                if (fInfo.Exists) {
                    // Both thresholds return PS2, so in effect any existing image over 760 MiB
                    // (796,917,760 bytes) is PS2.
                    if (fInfo.Length > 1850L * 1024 * 1024) return "PS2";
                    if (fInfo.Length > 760L * 1024 * 1024) return "PS2";
                }
            } catch { }
            // Smaller images, missing files and size read failures all end up as PS1.
            return "PS1";
        }

        // For .bin and .cue files, a path keyword wins first. After that only a PS2 disc signature
        // is honoured; any other signature, or none, gives PS1.
        if (ext == ".bin" || ext == ".cue") {
            if (testPath.IndexOf("segacd", StringComparison.OrdinalIgnoreCase) >= 0 || testPath.IndexOf("sega_cd", StringComparison.OrdinalIgnoreCase) >= 0 || testPath.IndexOf("mega-cd", StringComparison.OrdinalIgnoreCase) >= 0) return "SEGACD";
            if (testPath.IndexOf("3do", StringComparison.OrdinalIgnoreCase) >= 0) return "3DO";
            if (testPath.IndexOf("neocd", StringComparison.OrdinalIgnoreCase) >= 0 || testPath.IndexOf("neogeocd", StringComparison.OrdinalIgnoreCase) >= 0) return "NEOCD";
            string binSig = DetectDiscSystemSignature(testPath);
            if (binSig == "PS2") return "PS2";
            return "PS1";
        }

        // Any extension not matched above lands here, so unknown files are tagged GBA too.
        return "GBA";
    }

    /// <summary>
    /// Maps a tag to a card color. Several tags share one color, for example XBOX, X360 and N64.
    /// Tags not listed, including "GBA", get the final fallback color.
    /// </summary>
    private Color GetBrandColor(string tag) {
        if (tag == "SWITCH") return NintendoRed;
        if (tag == "PSVITA") return Color.FromArgb(255, 0x00, 0x4A, 0xAD);
        if (tag == "XBOX") return Color.FromArgb(255, 0x10, 0x7C, 0x10);
        if (tag == "ANDROID") return Color.FromArgb(255, 0x18, 0xAC, 0x5C);
        if (tag == "PC") return Color.FromArgb(255, 0x00, 0x94, 0xD4);
        if (tag == "PS4") return Color.FromArgb(255, 0x00, 0x43, 0x9C);
        if (tag == "PS3") return Color.FromArgb(255, 0x00, 0x37, 0x91);
        if (tag == "PS2") return Color.FromArgb(255, 0x00, 0x48, 0xBA);
        if (tag == "X360") return Color.FromArgb(255, 0x10, 0x7C, 0x10);
        if (tag == "WIIU") return Color.FromArgb(255, 0x00, 0x9A, 0xC7);
        if (tag == "GC") return Color.FromArgb(255, 0x62, 0x4C, 0xB2);
        if (tag == "WII") return Color.FromArgb(255, 0x00, 0x91, 0xC8);
        if (tag == "3DS") return Color.FromArgb(255, 0xCE, 0x18, 0x1E);
        if (tag == "DC") return Color.FromArgb(255, 0xE0, 0x66, 0x00);
        if (tag == "SAT") return Color.FromArgb(255, 0x22, 0x58, 0xAF);
        if (tag == "N64") return Color.FromArgb(255, 0x10, 0x7C, 0x10);
        if (tag == "ARC") return Color.FromArgb(255, 0xC6, 0x48, 0x00);
        if (tag == "DOS") return Color.FromArgb(255, 0x3A, 0x4C, 0x66);
        if (tag == "SEGACD" || tag == "SEGA32X") return Color.FromArgb(255, 0x12, 0x5C, 0xBA);
        if (tag == "3DO") return Color.FromArgb(255, 0xBC, 0x7C, 0x12);
        if (tag == "JAGUAR") return Color.FromArgb(255, 0xBC, 0x24, 0x24);
        if (tag == "VB") return Color.FromArgb(255, 0xC6, 0x16, 0x16);
        if (tag == "SCUMM") return Color.FromArgb(255, 0xCE, 0x86, 0x18);
        if (tag == "C64") return Color.FromArgb(255, 0x4C, 0x56, 0xA8);
        if (tag == "AMIGA") return Color.FromArgb(255, 0xB8, 0x34, 0x5C);
        if (tag == "NEOCD") return Color.FromArgb(255, 0xCE, 0x98, 0x18);
        if (tag == "MSX") return Color.FromArgb(255, 0x24, 0x76, 0xBA);
        if (tag == "ZXSPEC") return Color.FromArgb(255, 0xBA, 0x2C, 0x48);
        if (tag == "A7800" || tag == "ATARIST" || tag == "A5200" || tag == "A800") return Color.FromArgb(255, 0xC4, 0x42, 0x24);
        if (tag == "COLECO" || tag == "INTV" || tag == "ODYSSEY2") return Color.FromArgb(255, 0xA8, 0x5C, 0x2A);
        if (tag == "VECTREX" || tag == "SUPERVISION") return Color.FromArgb(255, 0x48, 0xA8, 0x80);
        if (tag == "POKEMINI") return Color.FromArgb(255, 0xE0, 0xB2, 0x1C);
        if (tag == "SG1000") return Color.FromArgb(255, 0x18, 0x5C, 0xBA);
        if (tag == "X68K" || tag == "PC98") return Color.FromArgb(255, 0x40, 0x62, 0x9A);
        if (tag == "TIC80") return Color.FromArgb(255, 0x2A, 0xA8, 0x80);
        if (tag == "CPC") return Color.FromArgb(255, 0x2E, 0x92, 0x56);
        if (tag == "PCE") return Color.FromArgb(255, 0xB4, 0x2A, 0x2A);
        if (tag == "ATARI") return Color.FromArgb(255, 0xBA, 0x38, 0x1E);
        if (tag == "NGP" || tag == "WS") return Color.FromArgb(255, 0x3E, 0x5C, 0xA8);
        if (tag == "GBC") return Color.FromArgb(255, 0x76, 0x42, 0xAC);
        if (tag == "SMS") return Color.FromArgb(255, 0x18, 0x48, 0xA0);
        // These reuse the shared SonyCobalt and NintendoRed fields rather than literal values.
        if (tag == "PSP" || tag == "PS1" || tag == "SEGA") return SonyCobalt;
        if (tag == "NES" || tag == "NDS") return NintendoRed;
        if (tag == "SNES") return Color.FromArgb(255, 0x00, 0x94, 0x5A);
        return Color.FromArgb(255, 0xD9, 0x5F, 0x00);
    }

    /// <summary>
    /// Maps a tag to the display name stored in GameEntry.ConsoleFullName. Unlisted tags, including
    /// "GBA", fall through to "Game Boy Advance".
    /// </summary>
    private string GetConsoleFullName(string tag) {
        if (tag == "SWITCH") return "Nintendo Switch (Ryujinx 4K Vulkan)";
        if (tag == "PSVITA") return "Sony PlayStation Vita (Vita3K HD)";
        if (tag == "XBOX") return "Microsoft Original Xbox (xemu HD)";
        if (tag == "ANDROID") return "Android OS (APK / WSA / scrcpy 120 FPS)";
        if (tag == "PC") return "Windows PC (Native / Steam / Epic)";
        if (tag == "PS4") return "Sony PlayStation 4 (shadPS4 Vulkan)";
        if (tag == "PS3") return "Sony PlayStation 3 (RPCS3 Vulkan)";
        if (tag == "PS2") return "Sony PlayStation 2 (Play! / PCSX2)";
        if (tag == "X360") return "Microsoft Xbox 360 (Xenia Canary)";
        if (tag == "WIIU") return "Nintendo Wii U (Cemu Vulkan)";
        if (tag == "GC") return "Nintendo GameCube (Dolphin 4K)";
        if (tag == "WII") return "Nintendo Wii (Dolphin 4K)";
        if (tag == "3DS") return "Nintendo 3DS (Azahar HD)";
        if (tag == "DC") return "Sega Dreamcast (Flycast OpenGL HD)";
        if (tag == "SAT") return "Sega Saturn (Yabause HLE)";
        if (tag == "N64") return "Nintendo 64 (Mupen64Plus-Next OpenGL HD)";
        if (tag == "ARC") return "Arcade / NeoGeo (FinalBurn Neo)";
        if (tag == "PSP") return "Sony PlayStation Portable (PPSSPP OpenGL HD)";
        if (tag == "PS1") return "Sony PlayStation";
        if (tag == "NDS") return "Nintendo DS";
        if (tag == "GBC") return "Game Boy / Game Boy Color";
        if (tag == "SNES") return "Super Nintendo";
        if (tag == "SEGA") return "Sega Mega Drive";
        if (tag == "SMS") return "Sega Master System / Game Gear";
        if (tag == "PCE") return "PC Engine / TurboGrafx-16";
        if (tag == "DOS") return "MS-DOS / Classic PC (DOSBox Pure)";
        if (tag == "SEGACD") return "Sega CD / Mega-CD (Genesis Plus GX)";
        if (tag == "SEGA32X") return "Sega 32X (PicoDrive)";
        if (tag == "3DO") return "3DO Interactive Multiplayer (Opera)";
        if (tag == "JAGUAR") return "Atari Jaguar (Virtual Jaguar)";
        if (tag == "VB") return "Nintendo Virtual Boy (Beetle VB)";
        if (tag == "SCUMM") return "ScummVM Classic Adventures";
        if (tag == "C64") return "Commodore 64 (VICE x64)";
        if (tag == "AMIGA") return "Commodore Amiga (PUAE)";
        if (tag == "NEOCD") return "SNK Neo Geo CD (NeoCD)";
        if (tag == "MSX") return "MSX / MSX2 / ColecoVision (blueMSX)";
        if (tag == "ZXSPEC") return "Sinclair ZX Spectrum (Fuse)";
        if (tag == "A7800") return "Atari 7800 (ProSystem)";
        if (tag == "A5200") return "Atari 5200 SuperSystem (Atari800)";
        if (tag == "A800") return "Atari 800 / XL / XE (Atari800)";
        if (tag == "COLECO") return "ColecoVision (blueMSX)";
        if (tag == "INTV") return "Mattel Intellivision (FreeIntv)";
        if (tag == "VECTREX") return "GCE Vectrex (vecx)";
        if (tag == "ODYSSEY2") return "Magnavox Odyssey 2 (O2EM)";
        if (tag == "POKEMINI") return "Nintendo Pokémon Mini (PokeMini)";
        if (tag == "SUPERVISION") return "Watara Supervision (Potator)";
        if (tag == "SG1000") return "Sega SG-1000 (Genesis Plus GX)";
        if (tag == "ATARIST") return "Atari ST (Hatari)";
        if (tag == "X68K") return "Sharp X68000 (PX68k)";
        if (tag == "PC98") return "NEC PC-98 (NP2kai)";
        if (tag == "TIC80") return "TIC-80 Fantasy Console";
        if (tag == "CPC") return "Amstrad CPC (Caprice32)";
        if (tag == "ATARI") return "Atari 2600 / Lynx";
        if (tag == "NGP") return "Neo Geo Pocket / Color";
        if (tag == "WS") return "Bandai WonderSwan / Color";
        if (tag == "NES") return "Nintendo Entertainment System";
        return "Game Boy Advance";
    }
            /// <summary>
            /// Rebuilds allGames from disk in the following order: collect, group multi-disc
            /// entries, drop hidden paths, deduplicate, order, then build entries. Hidden paths are
            /// removed after grouping, so entries in hidden_games.txt must match the grouped paths.
            /// </summary>
            private void ScanGamesAndLoadRealCovers() {
        // Clearing first makes a rescan replace the list instead of appending duplicates to it.
        allGames.Clear();

        string romsPath = Path.Combine(baseDir, "roms");
        // Creates the roms folder when it is absent, so the recursive collection always has an
        // existing root to start from.
        Directory.CreateDirectory(romsPath);
        List<string> candidates = new List<string>();
        // The roms folder is scanned with limit 3, and each folder from LoadScanFolders is scanned
        // with limit 4.
        LibraryHelper.CollectGamesRecursive(romsPath, 3, candidates);
        foreach (string extraDir in LibraryHelper.LoadScanFolders(baseDir))
            LibraryHelper.CollectGamesRecursive(extraDir, 4, candidates);
        string extraFile = Path.Combine(baseDir, "saves", "external_games.txt");
        if (File.Exists(extraFile))
        {
            try
            {
                foreach (string line in File.ReadAllLines(extraFile))
                {
                    string p = line.Trim();
                    // Reads one path per line, trimmed. A path is added only if the file exists
                    // and is not already a candidate, compared case-insensitively. A read failure
                    // adds nothing from this file.
                    if (!string.IsNullOrEmpty(p) && File.Exists(p) && !candidates.Exists(x => string.Equals(x, p, StringComparison.OrdinalIgnoreCase)))
                        candidates.Add(p);
                }
            }
            catch { }
        }
        Dictionary<string, int> discCounts;
        // Grouping replaces the candidate list and also returns discCounts, keyed by the surviving
        // file path, which the entry loop reads later.
        candidates = LibraryHelper.GroupMultiDiscEntries(baseDir, candidates, out discCounts);
        // Hidden paths are trimmed and compared case-insensitively, so only exact path matches,
        // apart from letter case, are removed.
        HashSet<string> hiddenSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string hiddenFile = Path.Combine(baseDir, "saves", "hidden_games.txt");
        if (File.Exists(hiddenFile)) {
            try { foreach (string hp in File.ReadAllLines(hiddenFile)) { if (!string.IsNullOrWhiteSpace(hp)) hiddenSet.Add(hp.Trim()); } } catch { }
        }
        if (hiddenSet.Count > 0)
            candidates.RemoveAll(f => hiddenSet.Contains(f));
        candidates = LibraryHelper.DeduplicateCandidateFiles(baseDir, candidates);

        // Matched as substrings of the full path; entries here lift matching files ahead of the
        // unplayed rest.
        string[] focusNames = new string[] { "Celeste.Classic", "dino-gba", "Celeste2", "nova", "nes-runner", "Gematrix", "trogba", "Crowfield", "diamond-hands" };
        List<string> focused = new List<string>();
        // Takes every candidate with a recorded last-played time, meaning a tick count greater
        // than 0, as the first group.
        foreach (string c in candidates) { GameStatRecord gr; if (gameStats.TryGetValue(LibraryHelper.GetGameStatKey(c), out gr) && gr.LastPlayedUtcTicks > 0 && !focused.Contains(c)) focused.Add(c); }
        // Sorts newest first. tb.CompareTo(ta) reverses the usual ascending order, so 600 ticks
        // comes before 500.
        focused.Sort(delegate(string a, string b) { long ta = 0; long tb = 0; GameStatRecord ga; if (gameStats.TryGetValue(LibraryHelper.GetGameStatKey(a), out ga)) ta = ga.LastPlayedUtcTicks; GameStatRecord gb; if (gameStats.TryGetValue(LibraryHelper.GetGameStatKey(b), out gb)) tb = gb.LastPlayedUtcTicks; return tb.CompareTo(ta); });
        // Next come files whose path contains a focus name, grouped in focusNames order and then
        // by candidate order within each name.
        foreach (string name in focusNames) { foreach (string c in candidates) { if (!focused.Contains(c) && c.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0) focused.Add(c); } }
        // All remaining candidates keep their existing order after the two groups above.
        foreach (string c in candidates) { if (!focused.Contains(c)) focused.Add(c); }

        foreach (string file in focused)
        {
            // Unsupported files are dropped only at this point, after ordering, so they never
            // reach allGames.
            if (!LibraryHelper.IsSupportedGameFile(file)) continue;

            FileInfo fi = new FileInfo(file);
            // Classification may call host.ResolveOrExtractRom for each file, so a scan can
            // extract archive contents.
            string realTag = DetectConsoleTag(file);

            GameEntry ge = new GameEntry();
            ge.FilePath = file;
            ge.ConsoleTag = realTag;
            ge.ConsoleFullName = GetConsoleFullName(realTag);
            ge.BrandColor = GetBrandColor(realTag);
            int discCount = 1;
            // DiscCount is set only for paths present in discCounts. Otherwise the entry keeps its
            // default, and the local variable's value is not used.
            if (discCounts.TryGetValue(file, out discCount)) ge.DiscCount = discCount;
            // Sizes of 1 MiB and above show one decimal, so 3,145,728 bytes gives "3.0 MB".
            // Smaller files show whole KB with a minimum of 1, so 500 bytes gives "1 KB" and
            // 1,048,575 bytes gives "1023 KB".
            ge.SizeText = fi.Length >= 1048576 ? string.Format("{0:0.0} MB", fi.Length / 1048576.0) : string.Format("{0} KB", Math.Max(1, fi.Length / 1024));
            GameStatRecord gr;
            // Stats are looked up by LibraryHelper.GetGameStatKey, the same key used for ordering.
            // Without a record, favorite, playtime and last-played keep their defaults.
            if (gameStats.TryGetValue(LibraryHelper.GetGameStatKey(file), out gr)) {
                ge.IsFavorite = gr.IsFavorite;
                ge.PlaytimeSeconds = gr.PlaytimeSeconds;
                ge.LastPlayedUtc = gr.LastPlayedUtcTicks;
            }
            string rawTitle = GetGameRawTitleForMetadata(file, realTag);
            PopulateCleanMetadata(ge, rawTitle);
            // The cover is loaded after PopulateCleanMetadata, so LoadOrGenerateRealCover receives
            // the entry with its metadata already filled.
            ge.CoverBitmap = LoadOrGenerateRealCover(ge);
            allGames.Add(ge);
        }
    }

    /// <summary>
    /// Converts a point on sharedGameImage into the host's pointer range of -32767 to 32767,
    /// clamping points outside the image to its edges. With a width of 256, x=128 gives 0, and
    /// x=192 gives 0.5 × 32767 = 16383.5, which Math.Round turns into 16384.
    /// </summary>
    private void UpdateNdsStylusPointer(Point pt, bool pressed) {
        if (host == null || sharedGameImage == null) return;
        double w = sharedGameImage.ActualWidth;
        double h = sharedGameImage.ActualHeight;
        // Returns early while the image has no usable size, leaving the previous pointer position
        // and pressed state on the host unchanged.
        if (w <= 1 || h <= 1) return;
        double nx = Math.Max(0, Math.Min(1, pt.X / w));
        double ny = Math.Max(0, Math.Min(1, pt.Y / h));
        host.PointerX = (short)Math.Round((nx * 2.0 - 1.0) * 32767.0);
        host.PointerY = (short)Math.Round((ny * 2.0 - 1.0) * 32767.0);
        host.PointerPressed = pressed;
    }

    /// <summary>
    /// Returns a thumbnail path, which may not exist on disk. A null entry or empty path gives
    /// "game.png" in thumbsDir. Otherwise the path is the stat key plus ".png".
    /// </summary>
    private string GetThumbPath(GameEntry g) {
        if (g == null || string.IsNullOrEmpty(g.FilePath)) return Path.Combine(thumbsDir, "game.png");
        string safeKey = LibraryHelper.GetGameStatKey(g.FilePath);
        string key = Path.Combine(thumbsDir, safeKey + ".png");
        if (!File.Exists(key))
        {
            string fname0 = Path.GetFileName(g.FilePath);
            // For eboot.bin files without a keyed thumbnail, this tries "<parent
            // folder>_eboot.bin.png". For example, ".../USRDIR/eboot.bin" tries
            // "USRDIR_eboot.bin.png", which is returned only if that file exists.
            if (string.Equals(fname0, "eboot.bin", StringComparison.OrdinalIgnoreCase))
            {
                string dirName = Path.GetFileName(Path.GetDirectoryName(g.FilePath) ?? "");
                if (!string.IsNullOrEmpty(dirName))
                {
                    string thumbPath = Path.Combine(thumbsDir, dirName + "_eboot.bin.png");
                    if (File.Exists(thumbPath)) return thumbPath;
                }
            }
        }
        // When no alternative was found, the keyed path is returned even if it doesn't exist on
        // disk.
        return key;
    }
}
}

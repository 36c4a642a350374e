/*
 * Finds, sorts and imports game files for a launcher that keeps all its own data under a base
 * folder's "saves" subfolder. Folder scans feed CollectGamesRecursive, GroupMultiDiscEntries and
 * DeduplicateCandidateFiles in turn, and the PlayStation helpers supply title IDs, SFO titles and
 * raw PKG entries used for keys, scores and cover art. Cover art is found locally first, then
 * fetched from thumbnail and encyclopedia web services. ImportGameOrArchive copies, moves, links
 * or extracts a chosen file into "roms", while stats, scan folders, key bindings, cheats and
 * backups are plain text or ZIP files under "saves". Most methods catch every exception and return
 * an empty, null or false result instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Input;

namespace LorvaRen
{
    /// <summary>
    /// Xarici istifadəçi klasörlərində olan oyun fayllarını və arxivləri aşkarlayan,
    /// sıxılmış dosyaları çıxaran və əlavə edən utilit statik class.
    /// </summary>
    public static partial class LibraryHelper
    {
        /// <summary>
        /// Holds the reflected package library once it is first loaded, so later PKG extractions in
        /// the same process reuse it even if called with a different base folder.
        /// </summary>
        private static Assembly cachedLibOrbisPkgAsm;

        /// <summary>
        /// Builds a stable key for a game file; eboot.bin files get a title- or folder-based key
        /// because every console dump uses the same file name.
        /// </summary>
        public static string GetGameStatKey(string filePath)
        {
            // Null or empty input gives an empty key rather than throwing.
            if (string.IsNullOrEmpty(filePath)) return "";
            string fileName = Path.GetFileName(filePath);
            // Only eboot.bin gets the special treatment; any other file keys on its bare file
            // name.
            if (string.Equals(fileName, "eboot.bin", StringComparison.OrdinalIgnoreCase))
            {
                // Any failure while probing SFO files or folders drops through to the plain
                // file-name key.
                try
                {
                    string psTitle, psId;
                    // A readable SFO title ID wins, e.g. an SFO with TITLE_ID "BLUS12345 " gives
                    // "BLUS12345_eboot.bin".
                    if (TryReadPlayStationSfoTitle(filePath, out psTitle, out psId) && !string.IsNullOrEmpty(psId))
                        return psId.Trim() + "_eboot.bin";
                    string gameFolder = Path.GetDirectoryName(filePath) ?? "";
                    string gameFolderName = Path.GetFileName(gameFolder) ?? "";
                    // Handles the disc layout <disc>\PS3_GAME\USRDIR\eboot.bin by walking two
                    // folders up.
                    if (string.Equals(gameFolderName, "USRDIR", StringComparison.OrdinalIgnoreCase))
                    {
                        string gameRoot = Path.GetDirectoryName(gameFolder) ?? "";
                        string gameRootName = Path.GetFileName(gameRoot) ?? "";
                        if (string.Equals(gameRootName, "PS3_GAME", StringComparison.OrdinalIgnoreCase))
                        {
                            // Example: C:\g\MyDisc\PS3_GAME\USRDIR\eboot.bin with no readable SFO
                            // ID gives "MyDisc_eboot.bin".
                            string discFolderName = Path.GetFileName(Path.GetDirectoryName(gameRoot) ?? "");
                            if (!string.IsNullOrEmpty(discFolderName))
                                return discFolderName + "_eboot.bin";
                        }
                        // USRDIR under some other folder name keys on that folder instead, e.g.
                        // X\USRDIR\eboot.bin gives "X_eboot.bin".
                        if (!string.IsNullOrEmpty(gameRootName))
                            return gameRootName + "_eboot.bin";
                    }
                    // Any other layout keys on the immediate parent folder, e.g.
                    // CUSA00001\eboot.bin gives "CUSA00001_eboot.bin".
                    if (!string.IsNullOrEmpty(gameFolderName))
                        return gameFolderName + "_eboot.bin";
                }
                catch { }
            }
            return fileName;
        }

        /// <summary>
        /// Gets a title ID for a PKG, first from its file name and then from the package header;
        /// returns null when neither yields one.
        /// </summary>
        public static string TryExtractPs4PkgTitleId(string pkgPath)
        {
            if (string.IsNullOrEmpty(pkgPath)) return null;
            try
            {
                // The file name check runs even when the file is missing, so "Game_cusa01234.pkg"
                // yields "CUSA01234" without any disk read.
                Match nm = Regex.Match(Path.GetFileName(pkgPath) ?? "", @"(CUSA\d{5}|PCJS\d{5}|CUSA\d{4,5})", RegexOptions.IgnoreCase);
                if (nm.Success) return nm.Groups[1].Value.ToUpperInvariant();
                // Reads only the first 112 bytes; FileShare.ReadWrite lets this work while another
                // process still has the file open for writing.
                if (File.Exists(pkgPath))
                {
                    using (FileStream fs = new FileStream(pkgPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        if (fs.Length >= 112)
                        {
                            byte[] hdr = new byte[112];
                            // The header must start with 0x7F followed by the letters C, N, T;
                            // other files fall through to null.
                            if (fs.Read(hdr, 0, hdr.Length) == hdr.Length && hdr[0] == 0x7f && hdr[1] == (byte)'C' && hdr[2] == (byte)'N' && hdr[3] == (byte)'T')
                            {
                                // Takes 36 ASCII bytes starting at offset 64 of the header and
                                // searches them for one of three ID patterns; the match is
                                // uppercased.
                                string ascii = Encoding.ASCII.GetString(hdr, 64, 36);
                                Match m = Regex.Match(ascii, @"(CUSA\d{5}|PPSA\d{5}|PCJS\d{5})", RegexOptions.IgnoreCase);
                                if (m.Success) return m.Groups[1].Value.ToUpperInvariant();
                            }
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        // ==================== OYUN TARİXÇƏSİ VƏ FAVORİTLƏRİ ====================
        public static Dictionary<string, GameStatRecord> LoadStats(string baseDir)
        {
            // Reads library_stats.cfg, one record per line as path, favorite flag, playtime
            // seconds and last-played UTC ticks separated by tabs; keys compare
            // case-insensitively.
            var dict = new Dictionary<string, GameStatRecord>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string path = Path.Combine(baseDir, "saves", "library_stats.cfg");
                // A missing file, like any read error, yields an empty dictionary, so callers
                // never get null.
                if (!File.Exists(path)) return dict;
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    string[] parts = line.Split('\t');
                    // Lines with fewer than four fields are skipped; extra fields are ignored.
                    if (parts.Length >= 4)
                    {
                        string filePath = parts[0];
                        // Only the exact text "1" marks a favorite; numbers that fail to parse
                        // become 0 instead of dropping the line.
                        var record = new GameStatRecord
                        {
                            IsFavorite = (parts[1] == "1"),
                            PlaytimeSeconds = long.TryParse(parts[2], out long pt) ? pt : 0,
                            LastPlayedUtcTicks = long.TryParse(parts[3], out long lt) ? lt : 0
                        };
                        // A later line with the same path (ignoring case) replaces the earlier
                        // record.
                        dict[filePath] = record;
                    }
                }
            }
            catch { }
            return dict;
        }

        /// <summary>
        /// Writes the whole dictionary back in the same tab-separated layout LoadStats reads,
        /// replacing the file; errors are swallowed.
        /// </summary>
        public static void SaveStats(string baseDir, Dictionary<string, GameStatRecord> dict)
        {
            try
            {
                string savesDir = Path.Combine(baseDir, "saves");
                Directory.CreateDirectory(savesDir);
                string path = Path.Combine(savesDir, "library_stats.cfg");
                var lines = new List<string>();
                foreach (var kv in dict)
                {
                    // Keys are written as-is, so a key containing a tab or newline would not
                    // round-trip through LoadStats.
                    lines.Add($"{kv.Key}\t{(kv.Value.IsFavorite ? "1" : "0")}\t{kv.Value.PlaytimeSeconds}\t{kv.Value.LastPlayedUtcTicks}");
                }
                File.WriteAllLines(path, lines.ToArray(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Turns seconds into a short localized string; anything under a minute returns an empty
        /// string so the caller shows nothing.
        /// </summary>
        public static string FormatPlaytime(long totalSec)
        {
            if (totalSec < 60) return "";
            // Example: 3725 seconds gives totalMin 62, hours 1, mins 2, so English shows "1h 2m";
            // 600 seconds gives "10m".
            long totalMin = totalSec / 60;
            long hours = totalMin / 60;
            long mins = totalMin % 60;

            // Language is read from Loc.Current on each call; any language other than the three
            // listed uses the English short form.
            if (Loc.Current == AppLang.AZ)
            {
                if (hours <= 0) return $"{totalMin} dəq";
                return $"{hours}s {mins}d";
            }
            else if (Loc.Current == AppLang.TR)
            {
                if (hours <= 0) return $"{totalMin} dk";
                return $"{hours}sa {mins}dk";
            }
            else if (Loc.Current == AppLang.RU)
            {
                if (hours <= 0) return $"{totalMin} мин";
                return $"{hours}ч {mins}м";
            }
            else
            {
                if (hours <= 0) return $"{totalMin}m";
                return $"{hours}h {mins}m";
            }
        }

        // ==================== AVTOMATİK TOPLUM TARAMA QOVLUQLARI ====================
        public static List<string> LoadScanFolders(string baseDir)
        {
            // Reads scan_folders.txt and returns the trimmed lines that name existing folders,
            // dropping blanks and exact duplicates.
            var list = new List<string>();
            try
            {
                string path = Path.Combine(baseDir, "saves", "scan_folders.txt");
                if (File.Exists(path))
                {
                    foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                    {
                        string trimmed = line.Trim();
                        // The duplicate test here is case-sensitive, unlike the case-insensitive
                        // test in AddScanFolder.
                        if (!string.IsNullOrEmpty(trimmed) && Directory.Exists(trimmed) && !list.Contains(trimmed))
                            list.Add(trimmed);
                    }
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Appends one existing folder to scan_folders.txt unless it is already listed, ignoring
        /// case.
        /// </summary>
        public static void AddScanFolder(string baseDir, string folder)
        {
            try
            {
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
                // Reloading through LoadScanFolders also drops entries whose folders no longer
                // exist, so writing the list back prunes them from the file.
                var list = LoadScanFolders(baseDir);
                bool exists = false;
                foreach (var f in list)
                {
                    if (string.Equals(f, folder, StringComparison.OrdinalIgnoreCase))
                    {
                        exists = true;
                        break;
                    }
                }
                if (!exists)
                {
                    list.Add(folder);
                    string savesDir = Path.Combine(baseDir, "saves");
                    Directory.CreateDirectory(savesDir);
                    // The file is rewritten only when a new folder was added.
                    File.WriteAllLines(Path.Combine(savesDir, "scan_folders.txt"), list.ToArray(), Encoding.UTF8);
                }
            }
            catch { }
        }

        /// <summary>
        /// Decides by extension (lowercased) or the exact name EBOOT.BIN whether a path counts as a
        /// launchable game; shortcuts, web links, APKs and plain ZIPs are included.
        /// </summary>
        public static bool IsSupportedGameFile(string f)
        {
            string ext = Path.GetExtension(f).ToLowerInvariant();
            string upperFileName = Path.GetFileName(f).ToUpperInvariant();
            return upperFileName == "EBOOT.BIN" ||
                   ext == ".gba" || ext == ".nes" || ext == ".sfc" || ext == ".smc" ||
                   ext == ".nds" || ext == ".dsi" || ext == ".bin" || ext == ".iso" ||
                   ext == ".cue" || ext == ".chd" || ext == ".zso" ||
                   ext == ".gz" || ext == ".elf" || ext == ".m3u" || ext == ".pbp" ||
                   ext == ".cso" || ext == ".pkg" || ext == ".neo" || ext == ".z64" || ext == ".n64" ||
                   ext == ".v64" || ext == ".cdi" || ext == ".gdi" || ext == ".gcm" || ext == ".rvz" ||
                   ext == ".gcz" || ext == ".wbfs" || ext == ".dol" || ext == ".wad" || ext == ".3ds" ||
                   ext == ".cci" || ext == ".cxi" || ext == ".cia" || ext == ".wua" || ext == ".wux" ||
                   ext == ".wud" || ext == ".rpx" || ext == ".xex" || ext == ".zar" || ext == ".sms" ||
                   ext == ".gg" || ext == ".pce" || ext == ".sgx" || ext == ".dosz" || ext == ".a26" ||
                   ext == ".lnx" || ext == ".ngp" || ext == ".ngc" || ext == ".ws" || ext == ".wsc" ||
                   ext == ".lnk" || ext == ".url" || ext == ".apk" ||
                   ext == ".nsp" || ext == ".xci" || ext == ".vpk" || ext == ".xiso" ||
                   ext == ".32x" || ext == ".scummvm" || ext == ".d64" || ext == ".t64" ||
                   ext == ".prg" || ext == ".crt" || ext == ".adf" || ext == ".lha" || ext == ".hdf" || ext == ".dms" ||
                   ext == ".ipf" || ext == ".j64" || ext == ".jag" || ext == ".vb" || ext == ".vboy" || ext == ".mx1" ||
                   ext == ".mx2" || ext == ".col" || ext == ".tzx" || ext == ".tap" || ext == ".z80" || ext == ".sna" ||
                   ext == ".a78" || ext == ".a52" || ext == ".atr" || ext == ".xfd" || ext == ".st" || ext == ".stx" ||
                   ext == ".msa" || ext == ".int" || ext == ".vec" || ext == ".o2" || ext == ".min" || ext == ".sv" ||
                   ext == ".sg" || ext == ".dim" || ext == ".xdf" || ext == ".hdm" || ext == ".fdi" || ext == ".hdi" ||
                   ext == ".nhd" || ext == ".d88" || ext == ".tic" || ext == ".dsk" || ext == ".cdt" ||
                   ext == ".md" || ext == ".gen" || ext == ".gb" || ext == ".gbc" || ext == ".zip";
        }

        /// <summary>
        /// Walks a folder tree up to maxDepth levels below rootFolder, appending game files to
        /// results without duplicates.
        /// </summary>
        public static void CollectGamesRecursive(string rootFolder, int maxDepth, List<string> results)
        {
            // maxDepth 0 scans just rootFolder; a negative depth or missing folder adds nothing.
            if (maxDepth < 0 || !Directory.Exists(rootFolder)) return;
            try
            {
                string folderName = Path.GetFileName(rootFolder) ?? "";
                // Folders ending in -patch, -update, -dlc or -addon are skipped with all their
                // contents.
                if (folderName.EndsWith("-patch", StringComparison.OrdinalIgnoreCase) ||
                    folderName.EndsWith("-update", StringComparison.OrdinalIgnoreCase) ||
                    folderName.EndsWith("-dlc", StringComparison.OrdinalIgnoreCase) ||
                    folderName.EndsWith("-addon", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                string[] files = Directory.GetFiles(rootFolder);
                foreach (string f in files)
                {
                    // An eboot.bin marks the folder as one extracted game: it alone is added and
                    // neither sibling files nor subfolders are scanned.
                    if (string.Equals(Path.GetFileName(f), "eboot.bin", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!results.Contains(f)) results.Add(f);
                        return;
                    }
                }
                
                // Base names of .cue and .m3u files, used below to hide the .bin tracks they
                // reference.
                var cueBaseNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string f in files)
                {
                    if (f.EndsWith(".cue", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".m3u", StringComparison.OrdinalIgnoreCase))
                    {
                        cueBaseNames.Add(Path.GetFileNameWithoutExtension(f));
                    }
                }

                foreach (string f in files)
                {
                    if (IsSupportedGameFile(f))
                    {
                        string fileName = Path.GetFileName(f);
                        string ext = Path.GetExtension(f).ToLowerInvariant();
                        // Example: with "Game.cue" present, "Game.bin" is skipped, and "Game
                        // (Track 2).bin" is skipped whether or not a sheet exists.
                        if (ext == ".bin" && fileName.IndexOf("(Track", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        if (ext == ".bin" && cueBaseNames.Contains(Path.GetFileNameWithoutExtension(f))) continue;
                        string lowerName = fileName.ToLowerInvariant();
                        // Files named scph*, bios7.bin, bios9.bin and firmware.bin are left out
                        // even though their extensions qualify.
                        if (!lowerName.StartsWith("scph") && lowerName != "bios7.bin" && lowerName != "bios9.bin" && lowerName != "firmware.bin")
                            if (!results.Contains(f)) results.Add(f);
                    }
                }
                if (maxDepth > 0)
                {
                    string[] dirs = Directory.GetDirectories(rootFolder);
                    foreach (string d in dirs)
                    {
                        string dName = Path.GetFileName(d).ToLowerInvariant();
                        // Cache, BIOS, save and system subfolders are not descended into, matched
                        // case-insensitively.
                        if (dName != "_zipcache" && dName != "bios" && dName != "saves" && dName != "ps3_update" && dName != "sce_sys" && dName != "sce_module" && dName != "sys_modules" && dName != "uroot")
                            CollectGamesRecursive(d, maxDepth - 1, results);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Çox-CD oyunlarını qruplaşdıraraq (Disk 1, Disk 2) hər qrup üçün .m3u faylı yaradır.
        /// </summary>
        public static List<string> GroupMultiDiscEntries(string baseDir, List<string> rawFiles, out Dictionary<string, int> discCounts)
        {
            // Collapses multi-disc sets into one entry each, writing an .m3u playlist per set
            // under saves\_m3u and reporting each playlist's disc count in discCounts.
            discCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var groups = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var orderedEntries = new List<string>();
            // Matches a "(Disc N...)" or "(CD N...)" tag plus leading spaces, e.g. " (Disc 2 of
            // 3)".
            var discRegex = new Regex(@"\s*\((Disc|CD)\s*\d+[^\)]*\)", RegexOptions.IgnoreCase);

            foreach (string f in rawFiles)
            {
                string dir = Path.GetDirectoryName(f) ?? "";
                string fileName = Path.GetFileNameWithoutExtension(f);
                string ext = Path.GetExtension(f).ToLowerInvariant();

                // Only .cue, .chd, .iso and .pbp files take part in grouping; every other file
                // keeps its place as a single entry.
                if (ext == ".cue" || ext == ".chd" || ext == ".iso" || ext == ".pbp")
                {
                    if (discRegex.IsMatch(fileName))
                    {
                        string baseName = discRegex.Replace(fileName, "").Trim();
                        // Discs group by folder plus base name with the tag removed, lowercased,
                        // so "Game (Disc 1).cue" and "Game (Disc 2).cue" in one folder share the
                        // key "dir|game".
                        string groupKey = (dir + "|" + baseName).ToLowerInvariant();
                        if (!groups.TryGetValue(groupKey, out var list))
                        {
                            list = new List<string>();
                            groups[groupKey] = list;
                            // The group occupies the position of its first disc in the output; the
                            // marker prefix is nine characters long, matching the Substring below.
                            orderedEntries.Add("__GROUP__" + groupKey);
                        }
                        list.Add(f);
                        continue;
                    }
                }
                orderedEntries.Add(f);
            }


            var result = new List<string>();
            string m3uFolder = Path.Combine(baseDir, "saves", "_m3u");
            foreach (string entry in orderedEntries)
            {
                if (!entry.StartsWith("__GROUP__"))
                {
                    result.Add(entry);
                    continue;
                }
                string groupKey = entry.Substring(9);
                var discs = groups[groupKey];
                // Discs are ordered by name, so "(Disc 1)" precedes "(Disc 2)" and the playlist
                // starts with disc one.
                discs.Sort(StringComparer.OrdinalIgnoreCase);
                // A tagged file whose set has only one disc is returned as itself and gets no
                // discCounts entry.
                if (discs.Count <= 1)
                {
                    result.Add(discs[0]);
                    continue;
                }
                try
                {
                    Directory.CreateDirectory(m3uFolder);
                    string firstBase = discRegex.Replace(Path.GetFileNameWithoutExtension(discs[0]), "").Trim();
                    // Playlist name comes from the first disc, e.g. "Game (Disc 1).cue" gives
                    // saves\_m3u\Game.m3u; same-named sets from different folders write the same
                    // playlist file.
                    string m3uPath = Path.Combine(m3uFolder, firstBase + ".m3u");
                    // The playlist holds the full paths of the discs, one per line.
                    File.WriteAllLines(m3uPath, discs.ToArray(), Encoding.UTF8);
                    discCounts[m3uPath] = discs.Count;
                    result.Add(m3uPath);
                }
                catch
                {
                    // If the playlist cannot be written, the first disc stands in for the set and
                    // still carries the disc count.
                    discCounts[discs[0]] = discs.Count;
                    result.Add(discs[0]);
                }
            }
            return result;
        }

        /// <summary>
        /// PlayStation oyun faylı üçün Title ID-ni (PARAM.SFO, PKG başlığı və ya fayl yolu üzrə) tapır.
        /// </summary>
        public static string ExtractPlayStationTitleId(string filePath)
        {
            // Resolves a PlayStation title ID by trying, in order, the eboot's SFO, the PKG name
            // or header, and finally any ID-shaped text anywhere in the path.
            if (string.IsNullOrEmpty(filePath)) return null;
            try
            {
                string fileName = Path.GetFileName(filePath) ?? "";
                string ext = Path.GetExtension(filePath).ToLowerInvariant();
                string sfoTitle, sfoId;
                // An SFO ID shorter than seven characters after trimming is ignored and the later
                // checks run.
                if (string.Equals(fileName, "eboot.bin", StringComparison.OrdinalIgnoreCase) &&
                    TryReadPlayStationSfoTitle(filePath, out sfoTitle, out sfoId) &&
                    !string.IsNullOrEmpty(sfoId) && sfoId.Trim().Length >= 7)
                {
                    return sfoId.Trim().ToUpperInvariant();
                }
                if (ext == ".pkg")
                {
                    string pkgId = TryExtractPs4PkgTitleId(filePath);
                    if (!string.IsNullOrEmpty(pkgId)) return pkgId.Trim().ToUpperInvariant();
                }
                // The path search covers whole folder names too, e.g.
                // D:\games\BLES01234\USRDIR\eboot.bin yields "BLES01234"; the first match in the
                // path wins.
                Match m = Regex.Match(filePath, @"(CUSA\d{4,5}|PPSA\d{4,5}|PCJS\d{4,5}|PLJS\d{4,5}|PLAS\d{4,5}|BLUS\d{5}|BLES\d{5}|NPUB\d{5}|NPEB\d{5}|BCUS\d{5}|BCES\d{5}|PCS[A-H]\d{5})", RegexOptions.IgnoreCase);
                if (m.Success) return m.Groups[1].Value.ToUpperInvariant();
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Scores files that share one title ID so the deduplicator can keep the best copy; a
        /// higher score wins.
        /// </summary>
        private static int ScorePlayStationCandidate(string f, string romsRoot)
        {
            string fileName = Path.GetFileName(f) ?? "";
            string ext = Path.GetExtension(f).ToLowerInvariant();
            // romsRoot arrives with a trailing separator, so this prefix test does not match a
            // sibling folder such as "roms2".
            bool inRoms = f.StartsWith(romsRoot, StringComparison.OrdinalIgnoreCase);

            if (string.Equals(fileName, "eboot.bin", StringComparison.OrdinalIgnoreCase))
            {
                // eboot.bin scores 300, plus 20 when an SFO sits beside it, plus 10 inside roms,
                // for a maximum of 330.
                int score = 300;
                try
                {
                    string gameFolder = Path.GetDirectoryName(f) ?? "";
                    if (File.Exists(Path.Combine(gameFolder, "sce_sys", "param.sfo")) ||
                        File.Exists(Path.Combine(gameFolder, "PARAM.SFO")))
                    {
                        score += 20;
                    }
                }
                catch { }
                if (inRoms) score += 10;
                return score;
            }
            if (ext == ".pkg")
            {
                // A PKG scores 200, plus 15 when its name mentions neither update nor patch, plus
                // 10 inside roms, e.g. roms\CUSA01234.pkg scores 225.
                int score = 200;
                if (fileName.IndexOf("update", StringComparison.OrdinalIgnoreCase) < 0 &&
                    fileName.IndexOf("patch", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    score += 15;
                }
                if (inRoms) score += 10;
                return score;
            }
            // Disc images and Vita packages score 150 and archives 100; any other file scores 120,
            // each plus 10 inside roms.
            if (ext == ".iso" || ext == ".zar" || ext == ".vpk")
            {
                return 150 + (inRoms ? 10 : 0);
            }
            if (ext == ".zip" || ext == ".7z" || ext == ".rar" || ext == ".tar")
            {
                return 100 + (inRoms ? 10 : 0);
            }
            return 120 + (inRoms ? 10 : 0);
        }

        /// <summary>
        /// Returns the candidates normalized to full paths with copies of the same game removed,
        /// and drops removed paths from the linked-games list.
        /// </summary>
        public static List<string> DeduplicateCandidateFiles(string baseDir, List<string> candidateFiles)
        {
            // Null or empty input is returned unchanged as the same instance.
            if (candidateFiles == null || candidateFiles.Count == 0) return candidateFiles;

            var normalized = new List<string>();
            var normalizedSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in candidateFiles)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                string trimmed = raw.Trim();
                try
                {
                    // Paths that cannot be made absolute keep their trimmed form rather than being
                    // dropped.
                    trimmed = Path.GetFullPath(trimmed);
                }
                catch { }
                if (trimmed.IndexOf("\\uroot\\", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;
                // Exact duplicates after normalization are removed, ignoring case, keeping the
                // first.
                if (!normalizedSeen.Add(trimmed)) continue;
                normalized.Add(trimmed);
            }

            string romsRoot = Path.Combine(baseDir, "roms");
            try { romsRoot = Path.GetFullPath(romsRoot); }
            catch { }
            // Ends the roms path with one separator, so prefix tests and the Substring below stay
            // exact.
            romsRoot = romsRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

            var suppressed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var psIdGroups = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // Groups files by PlayStation title ID; files without an ID are never suppressed in
            // this step.
            foreach (string f in normalized)
            {
                string psId = ExtractPlayStationTitleId(f);
                if (string.IsNullOrEmpty(psId)) continue;
                if (!psIdGroups.TryGetValue(psId, out var list))
                {
                    list = new List<string>();
                    psIdGroups[psId] = list;
                }
                list.Add(f);
            }

            foreach (var kv in psIdGroups)
            {
                var list = kv.Value;
                if (list.Count <= 1) continue;
                // Keeps the highest score, ties going to the larger file and then to the earlier
                // one. Example: an eboot.bin (300) beats a PKG of the same ID (215) even if the
                // PKG is larger.
                string winner = list[0];
                int winnerScore = ScorePlayStationCandidate(winner, romsRoot);
                long winnerSize = 0;
                // A missing or unreadable file counts as size 0 in the tie-break.
                try { if (File.Exists(winner)) winnerSize = new FileInfo(winner).Length; } catch { }

                for (int i = 1; i < list.Count; i++)
                {
                    string current = list[i];
                    int currentScore = ScorePlayStationCandidate(current, romsRoot);
                    long currentSize = 0;
                    try { if (File.Exists(current)) currentSize = new FileInfo(current).Length; } catch { }
                    if (currentScore > winnerScore || (currentScore == winnerScore && currentSize > winnerSize))
                    {
                        winner = current;
                        winnerScore = currentScore;
                        winnerSize = currentSize;
                    }
                }

                // Every other member of the group is suppressed, compared case-insensitively.
                foreach (string item in list)
                {
                    if (!string.Equals(item, winner, StringComparison.OrdinalIgnoreCase))
                        suppressed.Add(item);
                }
            }

            // Collects the first-level folder names under roms and base names of non-archive files
            // in roms that survived, to spot archives already extracted there.
            var fallbackTopics = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var fallbackNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string f in normalized)
            {
                if (suppressed.Contains(f)) continue;
                string ext = Path.GetExtension(f).ToLowerInvariant();
                if (ext == ".zip" || ext == ".7z" || ext == ".rar" || ext == ".tar") continue;
                if (!f.StartsWith(romsRoot, StringComparison.OrdinalIgnoreCase)) continue;
                string rel = f.Substring(romsRoot.Length);
                int sep = rel.IndexOf(Path.DirectorySeparatorChar);
                // Example: roms\Game\eboot.bin adds the topic "Game", so a Game.zip anywhere in
                // the list is suppressed below.
                if (sep > 0) fallbackTopics.Add(rel.Substring(0, sep));
                string keyName = Path.GetFileNameWithoutExtension(f);
                if (!string.IsNullOrEmpty(keyName)) fallbackNames.Add(keyName);
            }

            foreach (string f in normalized)
            {
                if (suppressed.Contains(f)) continue;
                string ext = Path.GetExtension(f).ToLowerInvariant();
                if (ext != ".zip" && ext != ".7z" && ext != ".rar" && ext != ".tar") continue;
                // ZIPs judged to be arcade sets stay even if a matching name exists, as the
                // existing comment notes.
                if (ext == ".zip" && IsArcadeZipArchive(f)) continue; // MAME Arcade ZIP rulardan toxunma!

                string keyName = Path.GetFileNameWithoutExtension(f) ?? "";
                if (string.IsNullOrEmpty(keyName)) continue;
                // An archive is suppressed when its base name matches a roms subfolder or a
                // non-archive file name there, e.g. "Tetris.7z" next to roms\Tetris.gb.
                if (fallbackTopics.Contains(keyName) || fallbackNames.Contains(keyName))
                    suppressed.Add(f);
            }

            if (suppressed.Count > 0)
            {
                try
                {
                    // external_games.txt is the linked-games list written by ImportGameOrArchive;
                    // suppressed entries are removed so they stop reappearing.
                    string ignoreCfg = Path.Combine(baseDir, "saves", "external_games.txt");
                    if (File.Exists(ignoreCfg))
                    {
                        string[] existing = File.ReadAllLines(ignoreCfg, Encoding.UTF8);
                        var kept = new List<string>();
                        bool changed = false;
                        foreach (string line in existing)
                        {
                            string trimmed = line.Trim();
                            if (string.IsNullOrEmpty(trimmed)) continue;
                            string full = trimmed;
                            try { full = Path.GetFullPath(trimmed); }
                            catch { }
                            // A line matches either as written or after normalizing, because the
                            // suppressed set holds full paths.
                            if (suppressed.Contains(trimmed) || suppressed.Contains(full))
                            {
                                changed = true;
                                continue;
                            }
                            kept.Add(trimmed);
                        }
                        // The file is rewritten only when a line was removed; blank lines are also
                        // dropped when that happens.
                        if (changed) File.WriteAllLines(ignoreCfg, kept.ToArray(), Encoding.UTF8);
                    }
                }
                catch { }
            }

            var output = new List<string>();
            // Output keeps the normalized order with suppressed paths left out.
            foreach (string f in normalized)
            {
                if (!suppressed.Contains(f)) output.Add(f);
            }
            return output;
        }

        /// <summary>
        /// Arcade ZIP faylının adında PS4/PS3/PS2/Switch/WiiU/Xbox sözləri, CUSA/BLUS ID və ya içində konsol oyun faylları varmı yoxlayır (False Positive qarşısının alınması).
        /// </summary>
        public static bool IsArcadeZipArchive(string zipPath)
        {
            // Returns true only for a readable ZIP with at least one entry whose name has no
            // console or title ID marker and which holds no console game file; other results are
            // false.
            try
            {
                string lowerName = (Path.GetFileName(zipPath) ?? "").ToLowerInvariant();
                // The input is lowercased before matching, so the case-insensitive flag is what
                // lets the uppercase ID patterns match.
                if (Regex.IsMatch(lowerName, @"(CUSA\d{4,5}|PPSA\d{4,5}|PCJS\d{4,5}|BLUS\d{5}|BLES\d{5}|NPUB\d{5}|NPEB\d{5})", RegexOptions.IgnoreCase) ||
                    lowerName.Contains("ps4") || lowerName.Contains("ps3") || lowerName.Contains("ps2") || lowerName.Contains("switch") || lowerName.Contains("wiiu") || lowerName.Contains("xbox"))
                {
                    return false;
                }

                using (ZipArchive archive = ZipFile.OpenRead(zipPath))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        string ext = Path.GetExtension(entry.Name).ToLowerInvariant();
                        string lowerEntryName = (entry.Name ?? "").ToLowerInvariant();
                        string lowerEntryPath = (entry.FullName ?? "").ToLowerInvariant();
                        // A single console-style entry, such as a .cue, .nes or eboot.bin anywhere
                        // inside, makes the whole archive non-arcade.
                        if (lowerEntryName == "eboot.bin" || lowerEntryName == "param.sfo" || lowerEntryPath.Contains("sce_sys/") || lowerEntryPath.Contains("ps3_game/") ||
                            ext == ".pkg" || ext == ".nsp" || ext == ".xci" || ext == ".vpk" || ext == ".xiso" || ext == ".apk" ||
                            ext == ".wux" || ext == ".wua" || ext == ".rpx" || ext == ".rvz" || ext == ".cia" || ext == ".3ds" || ext == ".gcm" || ext == ".wbfs" || ext == ".xex" ||
                            ext == ".self" || ext == ".sfo" || ext == ".elf" || ext == ".exe" || ext == ".pup" ||
                            ext == ".gba" || ext == ".nds" || ext == ".dsi" || ext == ".nes" || ext == ".fds" || ext == ".sfc" || ext == ".smc" || ext == ".md" || ext == ".gen" || ext == ".smd" || ext == ".32x" || ext == ".sms" || ext == ".gg" || ext == ".pce" || ext == ".sgx" ||
                            ext == ".z64" || ext == ".n64" || ext == ".v64" || ext == ".cdi" || ext == ".gdi" || ext == ".a26" || ext == ".lnx" || ext == ".j64" || ext == ".jag" || ext == ".vb" || ext == ".vboy" || ext == ".ngp" || ext == ".ngc" || ext == ".ws" || ext == ".wsc" || ext == ".d64" || ext == ".t64" || ext == ".prg" || ext == ".crt" || ext == ".adf" || ext == ".lha" || ext == ".hdf" || ext == ".dms" || ext == ".ipf" || ext == ".mx1" || ext == ".mx2" || ext == ".col" || ext == ".tzx" || ext == ".tap" || ext == ".z80" || ext == ".sna" || ext == ".a78" || ext == ".a52" || ext == ".atr" || ext == ".xfd" || ext == ".st" || ext == ".stx" || ext == ".msa" || ext == ".int" || ext == ".vec" || ext == ".o2" || ext == ".min" || ext == ".sv" || ext == ".sg" || ext == ".dim" || ext == ".xdf" || ext == ".hdm" || ext == ".fdi" || ext == ".hdi" || ext == ".nhd" || ext == ".d88" || ext == ".tic" || ext == ".dsk" || ext == ".cdt" ||
                            ext == ".cue" || ext == ".iso" || ext == ".chd" || ext == ".cso" || ext == ".zso" || ext == ".pbp" ||
                            ext == ".gb" || ext == ".gbc")
                        {
                            return false;
                        }
                    }
                    // An empty ZIP, or one that cannot be opened, is not treated as arcade.
                    return archive.Entries.Count > 0;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Arxaik arcade ZIP-dərin içindəki əsl oyun faylını (.gba, .pkg, .iso) oxuyub çıxarır.
        /// </summary>
        public static string PeekZipInnerRomPath(string zipPath)
        {
            // Returns the full in-archive path of the most useful game file inside a ZIP, or null
            // when none is found or the ZIP cannot be read.
            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(zipPath))
                {
                    string bestGenericInner = null;
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        string entryName = (entry.Name ?? "").Trim();
                        // Folder entries have an empty Name and are skipped.
                        if (string.IsNullOrEmpty(entryName)) continue;
                        string lowerEntry = entryName.ToLowerInvariant();
                        string ext = Path.GetExtension(lowerEntry);

                        // The first eboot.bin or .pkg returns at once, as does the first disc or
                        // console image in the next list.
                        if (lowerEntry == "eboot.bin" || ext == ".pkg")
                            return entry.FullName;
                        if (ext == ".cue" || ext == ".iso" || ext == ".nsp" || ext == ".xci" || ext == ".rvz" || ext == ".wux" || ext == ".wua" || ext == ".rpx" || ext == ".3ds" || ext == ".cia" || ext == ".gcm" || ext == ".wbfs" || ext == ".xiso" || ext == ".xex" || ext == ".vpk" || ext == ".chd" || ext == ".cso" || ext == ".zso" || ext == ".cdi" || ext == ".gdi")
                            return entry.FullName;

                        // Among plain cartridge files, only the first one met is kept, and it is
                        // returned only if no higher-priority entry appears later.
                        if (bestGenericInner == null)
                        {
                            if (ext == ".gba" || ext == ".nds" || ext == ".nes" || ext == ".sfc" || ext == ".smc" || ext == ".md" || ext == ".z64" || ext == ".n64" || ext == ".gb" || ext == ".gbc")
                            {
                                bestGenericInner = entry.FullName;
                            }
                        }
                    }
                    return bestGenericInner;
                }
            } catch { return null; }
        }

        /// <summary>
        /// Copies cover art that already exists with the game file, either inside a PKG or as an
        /// image in nearby folders; returns false when none qualifies.
        /// </summary>
        private static bool TryCopyLocalEmbeddedCover(string rawFilePath, string destPngPath)
        {
            try
            {
                if (string.IsNullOrEmpty(rawFilePath)) return false;

                // 1. PKG faylından birbaşa içindəki pic1.png / icon0.png xam məlumatlarını oxuyub saxlayırıq!
                if (rawFilePath.EndsWith(".pkg", StringComparison.OrdinalIgnoreCase))
                {
                    // Embedded PKG art is tried first; if that fails the folder search still runs.
                    if (TryExtractPkgEmbeddedCover(rawFilePath, destPngPath))
                        return true;
                }

                string dir = Path.GetDirectoryName(rawFilePath) ?? "";
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return false;

                string[] localCandidates = new[]
                {
                    Path.Combine(dir, "sce_sys", "icon0.png"),
                    Path.Combine(dir, "sce_sys", "pic1.png"),
                    Path.Combine(dir, "PS3_GAME", "ICON0.PNG"),
                    Path.Combine(dir, "cover.png"),
                    Path.Combine(dir, "boxart.png"),
                    Path.Combine(dir, "icon0.png")
                };

                // A title ID found in the file name or header prepends two paths inside a
                // <titleID>\sce_sys subfolder, matching the layout the PKG extractor creates.
                string titleIdRaw = TryExtractPs4PkgTitleId(rawFilePath);
                if (!string.IsNullOrEmpty(titleIdRaw))
                {
                    localCandidates = new[]
                    {
                        Path.Combine(dir, titleIdRaw, "sce_sys", "icon0.png"),
                        Path.Combine(dir, titleIdRaw, "sce_sys", "pic1.png"),
                        Path.Combine(dir, "sce_sys", "icon0.png"),
                        Path.Combine(dir, "sce_sys", "pic1.png"),
                        Path.Combine(dir, "PS3_GAME", "ICON0.PNG"),
                        Path.Combine(dir, "cover.png"),
                        Path.Combine(dir, "boxart.png"),
                        Path.Combine(dir, "icon0.png")
                    };
                }

                foreach (string candidate in localCandidates)
                {
                    if (File.Exists(candidate))
                    {
                        var fi = new FileInfo(candidate);
                        // Images of 512 bytes or less are skipped as placeholders; the first
                        // larger one overwrites the destination.
                        if (fi.Length > 512)
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(destPngPath));
                            File.Copy(candidate, destPngPath, true);
                            return true;
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Falls back to encyclopedia art for titles of three or more characters, trying two exact
        /// page lookups and then one search.
        /// </summary>
        private static bool TryDownloadWikipediaCover(string cleanTitle, string destPngPath)
        {
            if (string.IsNullOrEmpty(cleanTitle) || cleanTitle.Length < 3) return false;
            string[] wikiTitles = new[]
            {
                cleanTitle + " (video game)",
                cleanTitle
            };

            // Tries "<title> (video game)" first so the game's page is preferred over a same-named
            // article, then the bare title.
            foreach (string titleTry in wikiTitles)
            {
                try
                {
                    // Spaces become underscores before escaping, matching the page-title form the
                    // summary endpoint takes.
                    string summaryUrl = "https://en.wikipedia.org/api/rest_v1/page/summary/" + Uri.EscapeDataString(titleTry.Replace(' ', '_'));
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(summaryUrl);
                    req.UserAgent = "PlayBox/2.8 (https://launcher.example)";
                    req.Timeout = 4000;
                    req.ReadWriteTimeout = 4000;

                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    {
                        string json = sr.ReadToEnd();
                        // Pulls the thumbnail source URL out of the JSON by regex, falling back to
                        // the original image, and unescapes "\/" sequences.
                        Match m = Regex.Match(json, @"""thumbnail""\s*:\s*\{[^\}]*""source""\s*:\s*""([^""]+)""", RegexOptions.IgnoreCase);
                        if (!m.Success)
                        {
                            m = Regex.Match(json, @"""originalimage""\s*:\s*\{[^\}]*""source""\s*:\s*""([^""]+)""", RegexOptions.IgnoreCase);
                        }
                        if (m.Success)
                        {
                            string imgUrl = m.Groups[1].Value.Replace("\\/", "/");
                            // A failed image download throws into the catch and moves on to the
                            // next title.
                            if (TrySaveImageUrl(imgUrl, destPngPath))
                                return true;
                        }
                    }
                }
                catch { }
            }

            try
            {
                // The search asks for one result with a 500-pixel page thumbnail.
                string searchUrl = "https://en.wikipedia.org/w/api.php?action=query&generator=search&gsrsearch=" +
                                   Uri.EscapeDataString(cleanTitle + " video game") + "&gsrlimit=1&prop=pageimages&piprop=thumbnail&pithumbsize=500&format=json";
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(searchUrl);
                req.UserAgent = "PlayBox/2.8 (https://launcher.example)";
                req.Timeout = 4500;
                req.ReadWriteTimeout = 4500;

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string json = sr.ReadToEnd();
                    Match m = Regex.Match(json, @"""thumbnail""\s*:\s*\{[^\}]*""source""\s*:\s*""([^""]+)""", RegexOptions.IgnoreCase);
                    if (m.Success)
                    {
                        string imgUrl = m.Groups[1].Value.Replace("\\/", "/");
                        if (TrySaveImageUrl(imgUrl, destPngPath))
                            return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Downloads an image URL and writes it only when over 1024 bytes; exceptions are not
        /// caught here and reach the caller's catch.
        /// </summary>
        private static bool TrySaveImageUrl(string imgUrl, string destPngPath)
        {
            if (string.IsNullOrEmpty(imgUrl)) return false;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(imgUrl);
            req.UserAgent = "PlayBox/2.8 (https://launcher.example)";
            req.Timeout = 5000;
            req.ReadWriteTimeout = 5000;

            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            {
                if (s != null) s.CopyTo(ms);
                byte[] data = ms.ToArray();
                if (data.Length > 1024)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(destPngPath));
                    File.WriteAllBytes(destPngPath, data);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Platform tagına və oyun adına uyğun libretro-thumbnails vitrin şəkilini endirir.
        /// </summary>
        public static bool TryDownloadBoxart(string consoleTag, string gameTitle, string rawFilePath, string destPngPath)
        {
            // Tries to get cover art in stages: local or embedded art, then up to three thumbnail
            // folders over many name variants, then encyclopedia lookups; the first hit wins.
            if (TryCopyLocalEmbeddedCover(rawFilePath, destPngPath))
                return true;

            try
            {
                // Forces TLS 1.2 for the whole process before the HTTPS requests below; a failure
                // to set it is ignored.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }
            catch { }

            // Unknown tags give null and skip straight to the encyclopedia step.
            string repo = GetLibretroThumbnailRepo(consoleTag);
            string rawBase = Path.GetFileNameWithoutExtension(rawFilePath) ?? "";
            string rawSpaced = rawBase.Replace('_', ' ').Trim();

            var candidateNames = new List<string>();
            // The raw file name, with and without underscores turned into spaces, comes first in
            // the candidate list.
            AddCandidate(candidateNames, rawBase);
            AddCandidate(candidateNames, rawSpaced);

            // Removes every bracketed or parenthesised group and collapses spaces, e.g. "Game
            // (USA) [!]" becomes "Game".
            string cleanNoBrackets = Regex.Replace(rawSpaced, @"\s*[\(\[].*?[\)\]]", "").Trim();
            cleanNoBrackets = Regex.Replace(cleanNoBrackets, @"\s{2,}", " ").Trim();

            var cleanVariants = new List<string>();
            if (!string.IsNullOrEmpty(cleanNoBrackets)) cleanVariants.Add(cleanNoBrackets);
            if (!string.IsNullOrEmpty(gameTitle))
            {
                // The database title gives a second clean variant when it differs from the
                // file-based one.
                string dbClean = Regex.Replace(gameTitle, @"\s*[\(\[].*?[\)\]]", "").Trim();
                if (!string.IsNullOrEmpty(dbClean) && !cleanVariants.Contains(dbClean))
                    cleanVariants.Add(dbClean);
            }

            var allCleanVariants = new List<string>(cleanVariants);
            foreach (string v in cleanVariants)
            {
                // Lowercases small joining words except at the start, e.g. "Return Of The King"
                // gives "Return of the King".
                string titleCase = Regex.Replace(v, @"\b(Of|The|And|In|To|For|On|At|By)\b",
                    m => m.Index == 0 ? m.Value : m.Value.ToLowerInvariant());
                if (titleCase != v && !allCleanVariants.Contains(titleCase)) allCleanVariants.Add(titleCase);
                if (v.StartsWith("The ", StringComparison.OrdinalIgnoreCase) && v.Length > 5)
                {
                    // Adds the "Title, The" form, e.g. "The Legend" gives "Legend, The".
                    allCleanVariants.Add(v.Substring(4) + ", The");
                }
                if (v.Contains(" - ")) allCleanVariants.Add(v.Replace(" - ", "_ "));
                if (v.Contains(": "))
                {
                    // Colons become " - " or "_ ", and " - " becomes "_ ", producing the spellings
                    // the thumbnail names use for forbidden characters.
                    allCleanVariants.Add(v.Replace(": ", " - "));
                    allCleanVariants.Add(v.Replace(": ", "_ "));
                }
            }

            // Each clean variant is tried with common region tags and, last, bare; the empty
            // suffix gives the name with no tag.
            string[] suffixes = new[]
            {
                " (USA)",
                " (Europe)",
                " (World)",
                " (USA, Europe)",
                " (En,Fr,De,Es,It)",
                " (Japan)",
                ""
            };

            foreach (string clean in allCleanVariants)
            {
                foreach (string suf in suffixes) AddCandidate(candidateNames, clean + suf);
            }

            var variants = new List<string>();
            foreach (string cand in candidateNames)
            {
                // A double space left from underscores, e.g. "A__B" giving "A  B", yields "A - B",
                // "A_ B" and "A B".
                if (cand.Contains("  "))
                {
                    variants.Add(cand.Replace("  ", " - "));
                    variants.Add(cand.Replace("  ", "_ "));
                    variants.Add(cand.Replace("  ", " "));
                }
            }
            foreach (string v in variants) AddCandidate(candidateNames, v);

            if (!string.IsNullOrEmpty(repo))
            {
                string[] types = { "Named_Boxarts", "Named_Titles", "Named_Snaps" };
                // Box art tries up to 14 candidates while title and snapshot images try at most
                // six, keeping request counts bounded; candidates are taken in list order, so raw
                // file names go first.
                int boxartLimit = Math.Min(candidateNames.Count, 14);

                foreach (string type in types)
                {
                    int limit = type == "Named_Boxarts" ? boxartLimit : Math.Min(candidateNames.Count, 6);
                    for (int i = 0; i < limit; i++)
                    {
                        string nameSafe = SanitizeThumbnailName(candidateNames[i]);
                        // Builds a raw-file URL of the form <repo>/master/<type>/<name>.png from
                        // the thumbnail repository.
                        string url = "https://raw.githubusercontent.com/libretro-thumbnails/" + repo + "/master/" + type + "/" + Uri.EscapeDataString(nameSafe) + ".png";

                        try
                        {
                            var wreq = (HttpWebRequest)WebRequest.Create(url);
                            wreq.UserAgent = "PlayBox/2.8";
                            wreq.Timeout = 3500;
                            wreq.ReadWriteTimeout = 3500;

                            using (var wresp = (HttpWebResponse)wreq.GetResponse())
                            using (Stream rs = wresp.GetResponseStream())
                            using (MemoryStream ms = new MemoryStream())
                            {
                                if (rs != null) rs.CopyTo(ms);
                                byte[] data = ms.ToArray();
                                // Replies of 512 bytes or less are treated as misses; a failed
                                // request moves on to the next candidate.
                                if (data.Length > 512)
                                {
                                    Directory.CreateDirectory(Path.GetDirectoryName(destPngPath));
                                    File.WriteAllBytes(destPngPath, data);
                                    return true;
                                }
                            }
                        }
                        catch { continue; }
                    }
                }
            }

            // Only the clean variants, not the region-suffixed ones, go to the encyclopedia
            // lookup.
            foreach (string cleanTitle in cleanVariants)
            {
                if (TryDownloadWikipediaCover(cleanTitle, destPngPath))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Adds a trimmed, non-empty name once, comparing case-sensitively, so candidate order is
        /// preserved.
        /// </summary>
        private static void AddCandidate(List<string> list, string name)
        {
            string trimmed = (name ?? "").Trim();
            if (!string.IsNullOrEmpty(trimmed) && !list.Contains(trimmed)) list.Add(trimmed);
        }

        private static string SanitizeThumbnailName(string s)
        {
            return s.Replace('&', '_')
                    .Replace('*', '_')
                    .Replace('/', '_')
                    .Replace(':', '_')
                    .Replace('`', '_')
                    .Replace('<', '_')
                    .Replace('>', '_')
                    .Replace('?', '_')
                    .Replace('\\', '_')
                    .Replace('|', '_')
                    .Replace('"', '_');
        }

        /// <summary>
        /// Maps an internal platform tag to a thumbnail repository name; matching is case-sensitive
        /// and unknown tags return null.
        /// </summary>
        private static string GetLibretroThumbnailRepo(string tag)
        {
            switch (tag)
            {
                case "PS4": return "Sony_-_PlayStation_4";
                case "SWITCH": return "Nintendo_-_Nintendo_Switch";
                case "PSVITA": return "Sony_-_PlayStation_Vita";
                case "XBOX": return "Microsoft_-_Xbox";
                case "PS3": return "Sony_-_PlayStation_3";
                case "PS2": return "Sony_-_PlayStation_2";
                case "X360": return "Microsoft_-_Xbox_360";
                case "WIIU": return "Nintendo_-_Wii_U";
                case "WII": return "Nintendo_-_Wii";
                case "GC": return "Nintendo_-_GameCube";
                case "3DS": return "Nintendo_-_Nintendo_3DS";
                case "PSP": return "Sony_-_PlayStation_Portable";
                case "PS1": return "Sony_-_PlayStation";
                case "DC": return "Sega_-_Dreamcast";
                case "SAT": return "Sega_-_Saturn";
                case "N64": return "Nintendo_-_Nintendo_64";
                case "NDS": return "Nintendo_-_Nintendo_DS";
                case "GBA": return "Nintendo_-_Game_Boy_Advance";
                case "GBC": return "Nintendo_-_Game_Boy_Color";
                case "SNES": return "Nintendo_-_Super_Nintendo_Entertainment_System";
                case "SEGA": return "Sega_-_Mega_Drive_-_Genesis";
                case "SMS": return "Sega_-_Master_System_-_Mark_III";
                case "PCE": return "NEC_-_PC_Engine_-_TurboGrafx_16";
                case "NES": return "Nintendo_-_Nintendo_Entertainment_System";
                case "ATARI": return "Atari_-_2600";
                case "NGP": return "SNK_-_Neo_Geo_Pocket_Color";
                case "WS": return "Bandai_-_WonderSwan_Color";
                case "DOS": return "DOS";
                case "SEGACD": return "Sega_-_Mega-CD_-_Sega_CD";
                case "SEGA32X": return "Sega_-_32X";
                case "SCUMM": return "ScummVM";
                case "C64": return "Commodore_-_64";

                case "AMIGA": return "Commodore_-_Amiga";
                case "3DO": return "The_3DO_Company_-_3DO";
                case "JAGUAR": return "Atari_-_Jaguar";
                case "VB": return "Nintendo_-_Virtual_Boy";
                case "NEOCD": return "SNK_-_Neo_Geo_CD";
                case "MSX": return "Microsoft_-_MSX2";
                case "ZXSPEC": return "Sinclair_-_ZX_Spectrum";
                case "A7800": return "Atari_-_7800";
                case "A5200": return "Atari_-_5200";
                case "A800": return "Atari_-_8-bit";
                case "COLECO": return "Coleco_-_ColecoVision";
                case "INTV": return "Mattel_-_Intellivision";
                case "VECTREX": return "GCE_-_Vectrex";
                case "ODYSSEY2": return "Magnavox_-_Odyssey2";
                case "POKEMINI": return "Nintendo_-_Pokemon_Mini";
                case "SUPERVISION": return "Watara_-_Supervision";
                case "SG1000": return "Sega_-_SG-1000";
                case "ATARIST": return "Atari_-_ST";
                case "X68K": return "Sharp_-_X68000";
                case "PC98": return "NEC_-_PC-98";
                case "TIC80": return "TIC-80";
                case "CPC": return "Amstrad_-_CPC";
                case "ARC": return "FBNeo_-_Arcade_Games";
            }
            return null;
        }

        /// <summary>
        /// NES və SNES oyunları üçün standart modern klaviatura düymələri metodu.
        /// </summary>
        public static Key[] CreateDefaultP1Keys()
        {
            // Returns a new 24-slot key table per call, so callers may change it freely; the
            // comments name each slot's button and slots 20 to 23 stay unbound.
            return new Key[] {
                Key.X,          // KEY_B = 0
                Key.I,          // KEY_Y = 1
                Key.RightShift, // KEY_SELECT = 2
                Key.Return,     // KEY_START = 3
                Key.Up,         // KEY_UP = 4
                Key.Down,       // KEY_DOWN = 5
                Key.Left,       // KEY_LEFT = 6
                Key.Right,      // KEY_RIGHT = 7
                Key.Z,          // KEY_A = 8
                Key.U,          // KEY_X = 9
                Key.Q,          // KEY_L = 10
                Key.E,          // KEY_R = 11
                Key.RightShift, // KEY_LOWALT = 12
                Key.O,          // KEY_HIGHALT = 13
                Key.LeftCtrl,   // KEY_SPECIAL = 14
                Key.B,          // KEY_MEMU = 15
                Key.G,          // KEY_SAVE = 16
                Key.H,          // KEY_LOAD = 17
                Key.Z,          // KEY_HOTKEY_A = 18
                Key.X,          // KEY_HOTKEY_B = 19
                Key.None,       // 20
                Key.None,       // 21
                Key.None,       // 22
                Key.None        // 23
            };
        }

        /// <summary>
        /// PC oyunçusu üçün WASD əsaslı düymə yığımı:
        /// WASD (Hərəkət), Space (A), LeftShift (B), C (X), F (Y), Q/V (L/R), E (Select), R (Save).
        /// </summary>
        public static Key[] CreatePcGamerP1Keys()
        {
            // Starts from the default table and overwrites the movement, face, shoulder and hotkey
            // slots; slots 20 to 23 stay unbound.
            Key[] keys = CreateDefaultP1Keys();

            keys[4] = Key.W;             // KEY_UP
            keys[5] = Key.S;             // KEY_DOWN
            keys[6] = Key.A;             // KEY_LEFT
            keys[7] = Key.D;             // KEY_RIGHT

            keys[8] = Key.Space;         // KEY_A: Hopping / Jump
            keys[0] = Key.LeftShift;     // KEY_B: Dash / Squat / Shift key
            keys[9] = Key.C;             // KEY_X: Block / Shield
            keys[1] = Key.F;             // KEY_Y: Interact / Sub F Button

            keys[10] = Key.Q;            // KEY_L: Shoulder Left / Q Special
            keys[11] = Key.V;            // KEY_R: Shoulder Right / Action Potion V
            keys[3] = Key.Return;        // KEY_START: Pause/Menu
            keys[2] = Key.E;             // KEY_SELECT: Map Dial
            keys[12] = Key.RightShift;   // KEY_LOWALT

            keys[13] = Key.O;            // KEY_HIGHALT
            keys[14] = Key.U;            // KEY_SPECIAL
            keys[15] = Key.O;            // KEY_MEMU
            keys[16] = Key.R;            // KEY_SAVE: Quick Save/Restart Game R Key
            keys[17] = Key.G;            // KEY_LOAD
            keys[18] = Key.Z;            // KEY_HOTKEY_A
            keys[19] = Key.X;            // KEY_HOTKEY_B

            return keys;
        }

        /// <summary>
        /// Disk faylından tənzimlənmiş klaviatura düymələrini oxuyur.
        /// </summary>
        public static Key[] LoadKeyBindings(string baseDir)
        {
            // Reads controls.cfg lines of the form "index=KeyName" over the defaults, so any slot
            // missing from the file keeps its default key.
            Key[] keys = CreateDefaultP1Keys();
            try
            {
                string cfgPath = Path.Combine(baseDir, "saves", "controls.cfg");
                if (!File.Exists(cfgPath)) return keys;
                foreach (string line in File.ReadAllLines(cfgPath, Encoding.UTF8))
                {
                    string[] p = line.Split('=');
                    // Lines without exactly one "=" or with a non-number index are ignored.
                    if (p.Length == 2 && int.TryParse(p[0].Trim(), out int kIdx))
                    {
                        // Indices outside 0 to 23 and key names that do not parse are ignored; a
                        // bad line never resets other slots.
                        if (kIdx >= 0 && kIdx < keys.Length && Enum.TryParse<Key>(p[1].Trim(), out Key parsed)) keys[kIdx] = parsed;
                    }
                }
            }
            catch { }
            return keys;
        }

        /// <summary>
        /// Düymə tənzimləmələrini yerli disk yaddaşına yazır.
        /// </summary>
        public static void SaveKeyBindings(string baseDir, Key[] k)
        {
            // Writes "index=KeyName" lines for slots 0 to 19 only, skipping unbound slots; an
            // unbound slot is therefore restored to its default on the next load.
            try
            {
                Directory.CreateDirectory(Path.Combine(baseDir, "saves"));
                var list = new List<string>();
                int n = Math.Min(k != null ? k.Length : 0, 20);
                for (int i = 0; i < n; i++) if (k[i] != Key.None) list.Add(i + "=" + k[i].ToString());
                File.WriteAllLines(Path.Combine(baseDir, "saves", "controls.cfg"), list.ToArray(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Oyun Cheat koduxuna yazılan bütün xüsusi kodları oyun adıyla yükləyir.
        /// </summary>
        public static List<CheatItem> LoadCheats(string baseDir, string romName)
        {
            // Reads saves\cheats\<romName>.txt, each line being enabled flag, name and code
            // separated by "|"; only "1" enables a cheat.
            var list = new List<CheatItem>();
            try
            {
                string path = Path.Combine(baseDir, "saves", "cheats", romName + ".txt");
                if (!File.Exists(path)) return list;
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    string[] p = line.Split('|');
                    // Lines with fewer than three fields are skipped, and fields beyond the third
                    // are ignored.
                    if (p.Length >= 3) list.Add(new CheatItem { Enabled = p[0] == "1", Name = p[1], Code = p[2] });
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Custom işləyən Cheat-lərini oyun spesifik olaraq yerli diskdə saxlayır.
        /// </summary>
        public static void SaveCheats(string baseDir, string romName, List<CheatItem> list)
        {
            // Rewrites the rom's cheat file from the list; pipes inside names and codes become
            // spaces so each line splits back into three fields.
            try
            {
                string dir = Path.Combine(baseDir, "saves", "cheats");
                Directory.CreateDirectory(dir);
                var lines = new List<string>();
                foreach (var c in list) lines.Add((c.Enabled ? "1" : "0") + "|" + (c.Name ?? "").Replace("|", " ") + "|" + (c.Code ?? "").Replace("|", " "));
                File.WriteAllLines(Path.Combine(dir, romName + ".txt"), lines.ToArray(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Returns true when the core library exists, otherwise downloads its zipped build from the
        /// libretro nightly server and extracts it beside the requested path.
        /// </summary>
        public static bool EnsureCoreAvailable(string coreDllPath)
        {
            if (string.IsNullOrEmpty(coreDllPath)) return false;
            if (File.Exists(coreDllPath)) return true;

            // Core fayl tapılmadıqda Libretro-nun rəsmi serverindən avtomatik endirib çıxarırıq
            try
            {
                string dir = Path.GetDirectoryName(coreDllPath);
                string file = Path.GetFileName(coreDllPath);
                if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(file)) return false;

                Directory.CreateDirectory(dir);
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }

                // The download URL is the file name plus ".zip" in the 64-bit Windows latest
                // folder, so only cores published there can be fetched.
                string url = "https://buildbot.libretro.com/nightly/windows/x86_64/latest/" + file + ".zip";
                // The archive is saved as a temporary ZIP next to the target and deleted
                // afterwards, even when no entry matched.
                string zipPath = Path.Combine(dir, file + ".tmp.zip");

                using (var wc = new System.Net.WebClient())
                {
                    wc.Headers.Add("User-Agent", "PlayBox/2.1");
                    wc.DownloadFile(url, zipPath);
                }

                using (ZipArchive archive = ZipFile.OpenRead(zipPath))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // Only the first entry whose file name equals the requested one, ignoring
                        // case, is extracted, overwriting any existing file.
                        if (entry.Name.Equals(file, StringComparison.OrdinalIgnoreCase))
                        {
                            entry.ExtractToFile(coreDllPath, true);
                            break;
                        }
                    }
                }

                try { File.Delete(zipPath); } catch { }
                // Success is judged by the file existing afterwards, so an archive without a
                // matching entry returns false.
                return File.Exists(coreDllPath);
            }
            catch { return false; }
        }

        // ==================== Native WPF folder picker (IFileOpenDialog + FOS_PICKFOLDERS) ====================
        [ComImport]
        [Guid("42f85136-db7e-439c-85f1-e4075d135fc8")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileOpenDialog
        {
            /// <summary>
            /// Methods must stay in the native interface's order, because IUnknown-based COM
            /// interop calls them by vtable slot; PreserveSig makes Show return its HRESULT instead
            /// of throwing.
            /// </summary>
            [PreserveSig] int Show(IntPtr hwndOwner);
            void SetFileTypes(uint cFileTypes, IntPtr rgFilterSpec);
            void SetFileTypeIndex(uint iFileType);
            void GetFileTypeIndex(out uint piFileType);
            void Advise(IntPtr pfde, out uint pdwCookie);
            void Unadvise(uint dwCookie);
            void SetOptions(uint fos);
            void GetOptions(out uint pfos);
            void SetDefaultFolder(IShellItem psi);
            void SetFolder(IShellItem psi);
            void GetFolder(out IShellItem ppsi);
            void GetCurrentSelection(out IShellItem ppsi);
            void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string pszName);
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string pszTitle);
            void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string pszText);
            void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
            void GetResult(out IShellItem ppsi);
            void AddPlace(IShellItem psi, int alignment);
            void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string pszDefaultExtension);
            void Close(int hr);
            void SetClientGuid(ref Guid guid);
            void ClearClientData();
            void SetFilter(IntPtr pFilter);
        }

        [ComImport]
        [Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            /// <summary>
            /// Declared in the native interface's slot order; only GetDisplayName is called in this
            /// code.
            /// </summary>
            void BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, out IntPtr ppv);
            void GetParent(out IShellItem ppsi);
            void GetDisplayName(uint sigdnName, [MarshalAs(UnmanagedType.LPWStr)] out string ppszName);
            void GetAttributes(uint sfgaoMask, out uint psfgaoAttribs);
            void Compare(IShellItem psi, uint hint, out int piOrder);
        }

        /// <summary>
        /// Windows-un rəsmi IFileOpenDialog COM API-si (FOS_PICKFOLDERS flag-i ilə) üzərindən native folder picker açır.
        /// </summary>
        public static string ShowFolderPicker(IntPtr ownerHwnd, string title)
        {
            // Shows a folder picker and returns the chosen file-system path, or null on cancel or
            // any COM failure.
            try
            {
                var dlg = (IFileOpenDialog)(new FileOpenDialogRCW());
                uint opts;
                dlg.GetOptions(out opts);
                // Keeps the dialog's existing options and adds folder picking and file-system-only
                // results.
                dlg.SetOptions(opts | 0x00000020 /*FOS_PICKFOLDERS*/ | 0x00000040 /*FOS_FORCEFILESYSTEM*/);
                if (!string.IsNullOrEmpty(title))
                    dlg.SetTitle(title);

                // Show returns 0 only when the user confirms; cancelling gives a non-zero HRESULT
                // and the method returns null.
                if (dlg.Show(ownerHwnd) == 0)
                {
                    IShellItem item;
                    dlg.GetResult(out item);
                    if (item != null)
                    {
                        string path;
                        item.GetDisplayName(0x80058000 /*SIGDN_FILESYSPATH*/, out path);
                        return path;
                    }
                }
            }
            catch { }
            return null;
        }

        // ==================== PLAYSTATION PLATFORM DETECTION ====================

        /// <summary>
        /// Detects the PlayStation platform (PS4, PSVITA, PS3 or PSP) of a given eboot.bin or .pkg file
        /// from its folder layout and file header.
        /// </summary>
        public static string DetectEbootOrPkgPlatform(string filePath)
        {
            // Guesses the PlayStation platform of an eboot.bin or .pkg from neighbouring SFO
            // files, the file's first four bytes and finally its path; returns null when unsure.
            if (string.IsNullOrEmpty(filePath)) return null;
            try
            {
                string parentDir = Path.GetDirectoryName(filePath) ?? "";
                
                // 1. Check if the parent folder contains sce_sys/param.sfo (standard for PS4/PS5 extracted packages)
                if (!string.IsNullOrEmpty(parentDir))
                {
                    string sfoPath = Path.Combine(parentDir, "sce_sys", "param.sfo");
                    if (File.Exists(sfoPath))
                    {
                        string t, tid;
                        // An sce_sys\param.sfo whose title ID starts with "PCS" means Vita; any
                        // other, even an unreadable one, means PS4.
                        if (TryReadSfoFile(sfoPath, out t, out tid) && !string.IsNullOrEmpty(tid) && tid.StartsWith("PCS", StringComparison.OrdinalIgnoreCase))
                        {
                            return "PSVITA"; // PSVita standard game folder layout
                        }
                        return "PS4";
                    }
                    // A PARAM.SFO beside the file, or "PS3_GAME" anywhere in the folder path,
                    // means PS3.
                    string rootSfoPath = Path.Combine(parentDir, "PARAM.SFO");
                    if (File.Exists(rootSfoPath))
                    {
                        return "PS3";
                    }
                    if (parentDir.IndexOf("PS3_GAME", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return "PS3";
                    }
                }

                // 2. Read header of the file
                if (File.Exists(filePath))
                {
                    // Reads four bytes only; a shorter file skips the header checks.
                    byte[] head = new byte[4];
                    using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        int read = fs.Read(head, 0, 4);
                        if (read == 4)
                        {
                            // PS4 SELF magic header
                            if (head[0] == 0x4F && head[1] == 0x15 && head[2] == 0x3D && head[3] == 0x1D) return "PS4";

                            // PKG magic header (\x7fCNT)
                            if (head[0] == 0x7F && head[1] == (byte)'C' && head[2] == (byte)'N' && head[3] == (byte)'T') return "PS4";
                            
                            // ELF magic header (\x7f ELF)
                            if (head[0] == 0x7F && head[1] == (byte)'E' && head[2] == (byte)'L' && head[3] == (byte)'F')
                            {
                                // An ELF header alone does not decide; it counts as PS4 only when
                                // the path mentions CUSA or PS4.
                                if (filePath.IndexOf("CUSA", StringComparison.OrdinalIgnoreCase) >= 0 || filePath.IndexOf("PS4", StringComparison.OrdinalIgnoreCase) >= 0)
                                    return "PS4";
                            }
                            
                            // SELF magic header (SCE\0)
                            if (head[0] == (byte)'S' && head[1] == (byte)'C' && head[2] == (byte)'E' && head[3] == 0x00) return "PS3";
                            
                            // PS3 PKG (\x7fPKG)
                            if (head[0] == 0x7F && head[1] == (byte)'P' && head[2] == (byte)'K' && head[3] == (byte)'G') return "PS3";
                            
                            // PSP encrypted (~PSP)
                            if (head[0] == 0x7E && head[1] == (byte)'P' && head[2] == (byte)'S' && head[3] == (byte)'P') return "PSP";
                        }
                    }
                }
            }
            catch { }
            // Runs after header checks fail or an exception occurs, so a path mentioning CUSA or
            // PS4 still gives PS4.
            if (filePath.IndexOf("CUSA", StringComparison.OrdinalIgnoreCase) >= 0 || filePath.IndexOf("PS4", StringComparison.OrdinalIgnoreCase) >= 0)
                return "PS4";
            return null;
        }

        /// <summary>
        /// Reads four bytes as a big-endian unsigned value, e.g. 00 00 01 20 gives 288.
        /// </summary>
        private static uint ReadUInt32BE(byte[] b, int off)
        {
            return ((uint)b[off] << 24) | ((uint)b[off + 1] << 16) | ((uint)b[off + 2] << 8) | (uint)b[off + 3];
        }

        /// <summary>
        /// Reads a raw PKG entry blob by entry id (no 3rd-party DLL required).
        /// Standard PKG v2: magic at 0, file_count UInt32BE at 16, table_offset UInt32BE at 24; each entry is 32 bytes.
        /// </summary>
        public static byte[] TryReadPkgRawEntry(string pkgPath, uint targetEntryId)
        {
            // Finds the first table entry with the given ID in a PKG and returns its bytes, or
            // null on any layout check failing.
            if (string.IsNullOrEmpty(pkgPath) || !File.Exists(pkgPath)) return null;
            try
            {
                using (FileStream fs = new FileStream(pkgPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // The header needs 64 bytes and the magic 0x7F C N T before any field is
                    // trusted.
                    if (fs.Length < 0x40) return null;
                    byte[] header = new byte[0x40];
                    if (fs.Read(header, 0, 0x40) < 0x40) return null;
                    if (header[0] != 0x7F || header[1] != (byte)'C' || header[2] != (byte)'N' || header[3] != (byte)'T') return null;

                    uint fileCount = ReadUInt32BE(header, 16);
                    uint tableOffset = ReadUInt32BE(header, 24);
                    // Between 1 and 512 entries are accepted; the whole 32-byte-per-entry table
                    // must fit inside the file.
                    if (fileCount == 0 || fileCount > 512) return null;

                    long reqBytes = (long)fileCount * 32;
                    if ((long)tableOffset + reqBytes > fs.Length) return null;

                    fs.Seek(tableOffset, SeekOrigin.Begin);
                    byte[] table = new byte[reqBytes];
                    if (fs.Read(table, 0, table.Length) < table.Length) return null;

                    for (uint i = 0; i < fileCount; i++)
                    {
                        // Entry i starts at byte i*32 of the table; its ID is the big-endian word
                        // at offset 0.
                        int off = (int)(i * 32);
                        uint entryId = ReadUInt32BE(table, off);
                        if (entryId != targetEntryId) continue;

                        uint fileOffset = ReadUInt32BE(table, off + 8);
                        // A set top bit in the word at offset 8 makes the lookup give up.
                        if ((fileOffset & 0x8000_0000) != 0) return null;

                        uint fileSize = ReadUInt32BE(table, off + 16);
                        uint entrySize = ReadUInt32BE(table, off + 20);
                        // Entries of zero size or over 16 MiB are refused, bounding the allocation
                        // below.
                        if (entrySize == 0 || entrySize > 16 * 1024 * 1024) return null;
                        if ((long)fileSize + entrySize > fs.Length) return null;

                        fs.Seek(fileSize, SeekOrigin.Begin);
                        byte[] data = new byte[entrySize];
                        int totalRead = 0;
                        // Reads in a loop because one Read may return fewer bytes; a short file
                        // yields null rather than partial data.
                        while (totalRead < data.Length)
                        {
                            int n = fs.Read(data, totalRead, data.Length - totalRead);
                            if (n <= 0) break;
                            totalRead += n;
                        }
                        return totalRead == data.Length ? data : null;
                    }
                }
            }
            catch { }
            return null;
        }

        // ==================== Library art: offline PS SFO/cover ====================

        /// <summary>
        /// Extracts PS4 PKG cover art from the raw PKG entries (icon0, pic1, pic0) without any 3rd-party PKG DLL.
        /// </summary>
        public static bool TryExtractPkgEmbeddedCover(string pkgPath, string destPngPath)
        {
            // Writes the first embedded image entry larger than 512 bytes; the IDs are the icon0,
            // pic1 and pic0 entries, as mapped in TryExtractPs4Pkg.
            if (string.IsNullOrEmpty(pkgPath) || !pkgPath.EndsWith(".pkg", StringComparison.OrdinalIgnoreCase)) return false;

            try
            {
                uint[] entryIds = { 0x1200, 0x1006, 0x1220 };
                foreach (uint entryId in entryIds)
                {
                    byte[] blob = TryReadPkgRawEntry(pkgPath, entryId);
                    if (blob != null && blob.Length > 512)
                    {
                        string dir = Path.GetDirectoryName(destPngPath);
                        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                        File.WriteAllBytes(destPngPath, blob);
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Finds title and title ID for a game file, from a PKG's embedded param.sfo entry or from
        /// SFO files in or one level above its folder.
        /// </summary>
        public static bool TryReadPlayStationSfoTitle(string gameFilePath, out string title, out string titleId)
        {
            title = null;
            titleId = null;
            if (string.IsNullOrEmpty(gameFilePath)) return false;
            try
            {
                if (gameFilePath.EndsWith(".pkg", StringComparison.OrdinalIgnoreCase))
                {
                    // Entry 0x1000 is the one TryExtractPs4Pkg saves as param.sfo.
                    byte[] sfoBlob = TryReadPkgRawEntry(gameFilePath, 0x1000);
                    if (sfoBlob != null && TryReadSfoBytes(sfoBlob, out title, out titleId))
                        return true;
                }

                string dir = Path.GetDirectoryName(gameFilePath) ?? "";
                // Candidates cover extracted PS4 layout (sce_sys), PS3 USRDIR layout where
                // PARAM.SFO sits one folder up, and both forms beside the file; the first readable
                // one wins.
                string[] candidates = new[]
                {
                    Path.Combine(dir, "sce_sys", "param.sfo"),
                    Path.Combine(dir, "PARAM.SFO"),
                    Path.Combine(Path.GetDirectoryName(dir) ?? "", "PARAM.SFO"),
                    Path.Combine(Path.GetDirectoryName(dir) ?? "", "sce_sys", "param.sfo")
                };
                foreach (string sfoPath in candidates)
                {
                    if (string.IsNullOrEmpty(sfoPath) || !File.Exists(sfoPath)) continue;
                    if (TryReadSfoFile(sfoPath, out title, out titleId))
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Reads an SFO file of 20 bytes to 512 KiB and parses it; larger or smaller files return
        /// false without reading.
        /// </summary>
        public static bool TryReadSfoFile(string sfoPath, out string title, out string titleId)
        {
            title = null;
            titleId = null;
            try
            {
                FileInfo fi = new FileInfo(sfoPath);
                if (!fi.Exists || fi.Length < 20 || fi.Length > 512 * 1024) return false;
                byte[] buf = File.ReadAllBytes(sfoPath);
                return TryReadSfoBytes(buf, out title, out titleId);
            }
            catch { return false; }
        }

        /// <summary>
        /// Parses an SFO buffer for TITLE and TITLE_ID; returns true when at least one was found.
        /// </summary>
        public static bool TryReadSfoBytes(byte[] buf, out string title, out string titleId)
        {
            title = null;
            titleId = null;
            try
            {
                if (buf == null || buf.Length < 20) return false;
                // The magic is a zero byte followed by P, S, F; header fields after it are read
                // little-endian.
                if (buf[0] != 0x00 || buf[1] != (byte)'P' || buf[2] != (byte)'S' || buf[3] != (byte)'F') return false;

                // Key table offset at 8, data table offset at 12 and entry count at 16; 1 to 512
                // entries are accepted.
                uint keyTableStart = BitConverter.ToUInt32(buf, 8);
                uint dataTableStart = BitConverter.ToUInt32(buf, 12);
                uint entryCount = BitConverter.ToUInt32(buf, 16);
                if (entryCount > 512 || entryCount == 0) return false;

                for (uint i = 0; i < entryCount; i++)
                {
                    // Entries are 16 bytes starting at offset 20, e.g. entry 2 starts at byte 52;
                    // a table running past the buffer ends the loop.
                    int entryOff = 20 + (int)i * 16;
                    if (entryOff + 16 > buf.Length) break;
                    ushort keyOff = BitConverter.ToUInt16(buf, entryOff + 0);
                    ushort dataFmt = BitConverter.ToUInt16(buf, entryOff + 2);
                    uint dataLen = BitConverter.ToUInt32(buf, entryOff + 4);
                    uint dataOff = BitConverter.ToUInt32(buf, entryOff + 12);

                    // Key names are NUL-terminated ASCII strings at key table start plus the
                    // entry's 16-bit offset.
                    int keyStart = (int)keyTableStart + keyOff;
                    if (keyStart < 0 || keyStart >= buf.Length) continue;
                    int keyEnd = keyStart;
                    while (keyEnd < buf.Length && buf[keyEnd] != 0) keyEnd++;
                    string key = Encoding.ASCII.GetString(buf, keyStart, keyEnd - keyStart);

                    // SFO v1.1 form 0x0204=Utf8 string, 0x0004=Utf8 special
                    if (dataFmt != 0x0204 && dataFmt != 0x0004) continue;
                    if (dataLen == 0) continue;
                    int dataStart = (int)dataTableStart + (int)dataOff;
                    // Values must lie wholly inside the buffer; they end at the first NUL within
                    // their length, and CR or LF become spaces before trimming.
                    if (dataStart < 0 || dataStart + dataLen > buf.Length) continue;
                    int vEnd = dataStart;
                    int vMax = dataStart + (int)dataLen;
                    while (vEnd < vMax && buf[vEnd] != 0) vEnd++;
                    string value = Encoding.UTF8.GetString(buf, dataStart, vEnd - dataStart).Replace("\r", " ").Replace("\n", " ").Trim();

                    // A later entry with the same key replaces an earlier value.
                    if (key == "TITLE" && !string.IsNullOrEmpty(value)) title = value;
                    else if (key == "TITLE_ID" && !string.IsNullOrEmpty(value)) titleId = value;
                }
                return !string.IsNullOrEmpty(title) || !string.IsNullOrEmpty(titleId);
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the first existing cover image in an extracted PS4 or PS3 layout next to the
        /// game file, or null.
        /// </summary>
        public static string FindPlayStationCoverPng(string gameFilePath)
        {
            if (string.IsNullOrEmpty(gameFilePath)) return null;
            try
            {
                string dir = Path.GetDirectoryName(gameFilePath) ?? "";
                string parent = Path.GetDirectoryName(dir) ?? "";
                string[] candidates = new[]
                {
                    Path.Combine(dir, "sce_sys", "icon0.png"),
                    Path.Combine(dir, "sce_sys", "pic0.png"),
                    Path.Combine(dir, "sce_sys", "pic1.png"),
                    Path.Combine(dir, "ICON0.PNG"),
                    Path.Combine(parent, "ICON0.PNG"),
                    Path.Combine(dir, "PIC1.PNG"),
                    Path.Combine(parent, "PIC1.PNG")
                };
                foreach (string c in candidates)
                {
                    if (!string.IsNullOrEmpty(c) && File.Exists(c)) return c;
                }
            }
            catch { }
            return null;
        }
        // ==================== OFFLINE GAME IMPORTER POPUP (USER DOWNLOADS INTEGRATION) ====================

        /// <summary>
        /// Windows-un yerləşdiyi istifadəçi rəsmi "Downloads" (Yükləmələr) qovluğunu tapır.
        /// </summary>
        public static string GetDownloadsFolder()
        {
            // Returns the user's Downloads folder when it exists, otherwise the desktop folder.
            try
            {
                string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (!string.IsNullOrEmpty(userProfile))
                {
                    string downloads = Path.Combine(userProfile, "Downloads");
                    if (Directory.Exists(downloads)) return downloads;
                }
            }
            catch { }
            return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        }


        /// <summary>
        /// One importable file found by ScanImportCandidates; IsArchive is true for .7z, .zip and
        /// .tar.
        /// </summary>
        public class ImportCandidate
        {
            public string SourcePath = "";
            public string FileName = "";
            public long SizeBytes;
            public bool IsArchive;
            public DateTime ModifiedUtc = DateTime.MinValue;
        }

        /// <summary>
        /// Scans a folder and its direct subfolders for importable game files and archives, newest first.
        /// </summary>
        public static List<ImportCandidate> ScanImportCandidates(string folderPath)
        {
            // Lists importable files in a folder and its direct subfolders only, sorted newest
            // first by last write time.
            var results = new List<ImportCandidate>();
            if (string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath)) return results;
            try
            {
                var paths = new List<string>();
                foreach (string f in Directory.GetFiles(folderPath)) paths.Add(f);
                foreach (string sub in Directory.GetDirectories(folderPath))
                {
                    // An unreadable subfolder is skipped without stopping the scan.
                    try
                    {
                        foreach (string f in Directory.GetFiles(sub)) paths.Add(f);
                    }
                    catch { }
                }

                foreach (string f in paths)
                {
                    string ext = Path.GetExtension(f).ToLowerInvariant();
                    string fileName = Path.GetFileName(f) ?? "";
                    // Skips unfinished downloads and installers whose names start with two fixed
                    // setup prefixes.
                    if (fileName.EndsWith(".part", StringComparison.OrdinalIgnoreCase) ||
                        fileName.EndsWith(".crdownload", StringComparison.OrdinalIgnoreCase) ||
                        fileName.StartsWith("PlayBox Setup", StringComparison.OrdinalIgnoreCase) ||
                        fileName.StartsWith("KairoBox Setup", StringComparison.OrdinalIgnoreCase)) continue;
                    // RAR files are neither archives nor games here, so they never appear in this
                    // list.
                    bool isArchive = ext == ".7z" || ext == ".zip" || ext == ".tar";
                    bool isGame = IsSupportedGameFile(f);
                    if (!isArchive && !isGame) continue;

                    var fi = new FileInfo(f);
                    // Files under 4096 bytes are skipped, as are shortcuts, web links and
                    // executables.
                    if (!fi.Exists || fi.Length < 4096) continue;
                    if (ext == ".lnk" || ext == ".url" || ext == ".exe") continue; // desktop shortcuts / installers

                    results.Add(new ImportCandidate
                    {
                        SourcePath = f,
                        FileName = fileName,
                        SizeBytes = fi.Length,
                        IsArchive = isArchive,
                        ModifiedUtc = fi.LastWriteTimeUtc
                    });
                }
                results.Sort((a, b) => b.ModifiedUtc.CompareTo(a.ModifiedUtc));
            }
            catch { }
            return results;
        }

        /// <summary>
        /// Used as the success test after extraction: true when any file below the folder is
        /// non-empty.
        /// </summary>
        private static bool HasNonZeroFiles(string folderPath)
        {
            try
            {
                if (!Directory.Exists(folderPath)) return false;
                foreach (string f in Directory.GetFiles(folderPath, "*", SearchOption.AllDirectories))
                {
                    if (new FileInfo(f).Length > 0) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Deletes zero-length files left by a failed or killed extraction; folders are left in
        /// place.
        /// </summary>
        private static void CleanupZeroByteFiles(string folderPath)
        {
            try
            {
                if (!Directory.Exists(folderPath)) return;
                foreach (string f in Directory.GetFiles(folderPath, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        if (new FileInfo(f).Length == 0) File.Delete(f);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// If archive created Name/Name/game.bin, flatten one level.
        /// </summary>
        private static void FlattenSingleSubdir(string destFolder)
        {
            // Example: dest\Game\game.iso with nothing else in dest becomes dest\game.iso. Only
            // when dest holds no files and exactly one folder.
            try
            {
                if (!Directory.Exists(destFolder)) return;
                string[] rootFiles = Directory.GetFiles(destFolder);
                string[] dirs = Directory.GetDirectories(destFolder);
                if (rootFiles.Length == 0 && dirs.Length == 1)
                {
                    string inner = dirs[0];
                    foreach (string f in Directory.GetFiles(inner))
                    {
                        string target = Path.Combine(destFolder, Path.GetFileName(f));
                        // Items whose names already exist in the destination stay in the inner
                        // folder, which is then kept because it is not empty.
                        if (!File.Exists(target)) File.Move(f, target);
                    }
                    foreach (string d in Directory.GetDirectories(inner))
                    {
                        string target = Path.Combine(destFolder, Path.GetFileName(d));
                        if (!Directory.Exists(target)) Directory.Move(d, target);
                    }
                    if (Directory.GetFiles(inner).Length == 0 && Directory.GetDirectories(inner).Length == 0)
                        Directory.Delete(inner, false);
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs 7-Zip from either Program Files location to extract into destFolder, reporting
        /// percent progress; returns false with an error text on failure.
        /// </summary>
        private static bool TryExtractWith7Zip(string archivePath, string destFolder, string password,
            Action<int, string> onProgress, out string error)
        {
            error = "";
            try
            {
                string sevenZip = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "7-Zip", "7z.exe");
                if (!File.Exists(sevenZip))
                    sevenZip = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "7-Zip", "7z.exe");
                if (!File.Exists(sevenZip)) { error = "7z.exe not found"; return false; }

                // The password switch is always given, empty when none is supplied, so an
                // encrypted archive fails instead of waiting for input; -bsp1 sends progress
                // percentages to standard output.
                string args = "x \"" + archivePath + "\" -o\"" + destFolder + "\" -y -bsp1 -p\"" +
                              (password ?? "") + "\"";
                var psi = new ProcessStartInfo(sevenZip, args)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true
                };
                var outSb = new StringBuilder();
                var errSb = new StringBuilder();
                int lastPct = -1;
                using (Process proc = new Process { StartInfo = psi })
                {
                    // Output handlers run on worker threads, so onProgress can be called off the
                    // caller's thread; captured text is capped near 4096 characters.
                    proc.OutputDataReceived += (s, e) =>
                    {
                        if (string.IsNullOrEmpty(e.Data)) return;
                        lock (outSb) { if (outSb.Length < 4096) outSb.AppendLine(e.Data); }
                        if (onProgress != null)
                        {
                            var m = Regex.Match(e.Data, @"(\d{1,3})%");
                            // Reports each new percentage once, e.g. a line ending in " 42%" gives
                            // 42.
                            if (m.Success && int.TryParse(m.Groups[1].Value, out int pct) && pct >= 0 && pct <= 100)
                            {
                                if (pct != lastPct)
                                {
                                    lastPct = pct;
                                    try { onProgress(pct, null); } catch { }
                                }
                            }
                        }
                    };
                    proc.ErrorDataReceived += (s, e) =>
                    {
                        if (string.IsNullOrEmpty(e.Data)) return;
                        lock (errSb) { if (errSb.Length < 4096) errSb.AppendLine(e.Data); }
                    };
                    proc.Start();
                    proc.BeginOutputReadLine();
                    proc.BeginErrorReadLine();
                    // Waits up to 30 minutes, then kills the process and removes empty files.
                    if (!proc.WaitForExit(1800000))
                    {
                        try { proc.Kill(); } catch { }
                        CleanupZeroByteFiles(destFolder);
                        error = "Extraction timed out (30m).";
                        return false;
                    }
                    // The second, untimed wait lets the asynchronous output handlers finish before
                    // the exit code and buffers are read.
                    proc.WaitForExit();
                    // Exit code 0 alone is not trusted; at least one non-empty file must exist.
                    if (proc.ExitCode == 0 && HasNonZeroFiles(destFolder))
                    {
                        if (onProgress != null) try { onProgress(100, null); } catch { }
                        return true;
                    }
                    CleanupZeroByteFiles(destFolder);
                    lock (errSb) lock (outSb)
                    {
                        // Standard error is preferred for the message; standard output is used
                        // when error is empty.
                        error = errSb.Length > 0 ? errSb.ToString().Trim() : outSb.ToString().Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                CleanupZeroByteFiles(destFolder);
                error = ex.Message;
            }
            return false;
        }

        /// <summary>
        /// Moves a folder tree into another, overwriting same-named files, then deletes the source
        /// folder.
        /// </summary>
        private static void CopyMergeDirectory(string srcDir, string dstDir)
        {
            if (!Directory.Exists(srcDir)) return;
            Directory.CreateDirectory(dstDir);
            foreach (string f in Directory.GetFiles(srcDir))
            {
                string target = Path.Combine(dstDir, Path.GetFileName(f));
                try
                {
                    // When a move fails, the file is copied over instead and the source copy
                    // removed if possible.
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(f, target);
                }
                catch
                {
                    File.Copy(f, target, true);
                    try { File.Delete(f); } catch { }
                }
            }
            foreach (string d in Directory.GetDirectories(srcDir))
            {
                string target = Path.Combine(dstDir, Path.GetFileName(d));
                CopyMergeDirectory(d, target);
            }
            try { Directory.Delete(srcDir, true); } catch { }
        }

        /// <summary>
        /// Extracts a PS4 PKG into destFolder\&lt;titleID&gt; through the reflected package
        /// library, writing eboot.bin last so its presence marks a finished unpack; returns the
        /// eboot path.
        /// </summary>
        private static bool TryExtractPs4Pkg(string baseDir, string pkgPath, string destFolder,
            Action<int, string> onProgress, out string importedEboot, out string error)
        {
            importedEboot = "";
            error = "";
            try
            {
                string toolDir = Path.Combine(baseDir, "engines", "shadps4", "pkgtool");
                string libOrbisPkg = Path.Combine(toolDir, "LibOrbisPkg.dll");
                if (!File.Exists(libOrbisPkg))
                {
                    error = "LibOrbisPkg.dll not found in engines\\shadps4\\pkgtool.";
                    return false;
                }

                string titleId = TryExtractPs4PkgTitleId(pkgPath);
                // Without a title ID the PKG file name becomes the game folder name.
                if (string.IsNullOrEmpty(titleId)) titleId = Path.GetFileNameWithoutExtension(pkgPath);
                string gameDir = Path.Combine(destFolder, titleId);
                Directory.CreateDirectory(gameDir);

                // Captured before the merge below: a finished eboot.bin from an earlier run means
                // the unpack completed.
                bool resumeComplete = File.Exists(Path.Combine(gameDir, "eboot.bin"));
                string legacyUroot = Path.Combine(gameDir, "uroot");
                // Contents of an older "uroot" subfolder are merged into the game folder and the
                // subfolder removed, so they are reused instead of written again.
                if (Directory.Exists(legacyUroot))
                {
                    if (onProgress != null) try { onProgress(5, "Resuming previous PS4 unpack..."); } catch { }
                    CopyMergeDirectory(legacyUroot, gameDir);
                }

                string finalEboot = Path.Combine(gameDir, "eboot.bin");
                string partialEboot = Path.Combine(gameDir, "eboot.bin.partial");

                // An eboot.bin that is not from a finished run is moved aside to the partial name,
                // so eboot.bin never exists until every other file is written.
                if (!resumeComplete && File.Exists(finalEboot))
                {
                    try
                    {
                        if (File.Exists(partialEboot)) File.Delete(partialEboot);
                        File.Move(finalEboot, partialEboot);
                    }
                    catch { }
                }

                // sce_sys / trophy — PS4 PKG entry IDs are stable (no crypto required)
                string sceSysDir = Path.Combine(gameDir, "sce_sys");
                string trophyDir = Path.Combine(sceSysDir, "trophy");
                Directory.CreateDirectory(trophyDir);
                // Metadata entries are copied out raw before decryption, so icons and param.sfo
                // exist even if the main unpack fails later.
                var metaEntries = new Dictionary<uint, string>
                {
                    { 0x1000, Path.Combine(sceSysDir, "param.sfo") },
                    { 0x1006, Path.Combine(sceSysDir, "pic1.png") },
                    { 0x1200, Path.Combine(sceSysDir, "icon0.png") },
                    { 0x1220, Path.Combine(sceSysDir, "pic0.png") },
                    { 0x1240, Path.Combine(sceSysDir, "snd0.at9") },
                    { 0x1400, Path.Combine(trophyDir, "trophy00.trp") }
                };
                foreach (var kv in metaEntries)
                {
                    byte[] blob = TryReadPkgRawEntry(pkgPath, kv.Key);
                    if (blob != null && blob.Length > 0)
                    {
                        try { File.WriteAllBytes(kv.Value, blob); } catch { }
                    }
                }

                // The library loads at most once per process; later calls reuse the cached
                // assembly.
                if (cachedLibOrbisPkgAsm == null)
                    cachedLibOrbisPkgAsm = Assembly.LoadFrom(libOrbisPkg);
                Assembly asm = cachedLibOrbisPkgAsm;

                Type pkgReaderType = asm.GetType("LibOrbisPkg.PKG.PkgReader");
                Type cryptoType = asm.GetType("LibOrbisPkg.Util.Crypto");
                Type streamReaderType = asm.GetType("LibOrbisPkg.Util.StreamReader");
                Type imemReaderType = asm.GetType("LibOrbisPkg.Util.IMemoryReader");
                Type pfsReaderType = asm.GetType("LibOrbisPkg.PFS.PfsReader");
                Type pfscReaderType = asm.GetType("LibOrbisPkg.PFS.PFSCReader");
                Type pfsNodeType = asm.GetType("LibOrbisPkg.PFS.PfsReader+Node");
                Type pfsFileType = asm.GetType("LibOrbisPkg.PFS.PfsReader+File");

                // Only these four types are checked; the others are used later and would fail
                // through reflection.
                if (pkgReaderType == null || pfsReaderType == null || pfscReaderType == null || streamReaderType == null)
                {
                    error = "LibOrbisPkg.dll types could not be loaded.";
                    return false;
                }

                string destFull = Path.GetFullPath(gameDir);
                // Prefix with a trailing separator, used below to skip any entry that would land
                // outside the game folder.
                string destPrefix = destFull.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

                using (FileStream pkgFs = new FileStream(pkgPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1048576))
                {
                    object reader = Activator.CreateInstance(pkgReaderType, pkgFs);
                    object pkg = pkgReaderType.GetMethod("ReadPkg").Invoke(reader, null);
                    object hdr = pkg.GetType().GetField("Header").GetValue(pkg);
                    string contentId = (string)hdr.GetType().GetField("content_id").GetValue(hdr);
                    ulong pfsImageOffset = (ulong)hdr.GetType().GetField("pfs_image_offset").GetValue(hdr);
                    ulong pfsFlags = (ulong)hdr.GetType().GetField("pfs_flags").GetValue(hdr);

                    // The passcode check decides whether keys are derived from the content ID with
                    // that passcode or read from the package directly.
                    const string passcode = "00000000000000000000000000000000";
                    bool checkedOut = false;
                    try
                    {
                        var check = pkg.GetType().GetMethod("CheckPasscode");
                        if (check != null) checkedOut = (bool)check.Invoke(pkg, new object[] { passcode });
                    }
                    catch { }

                    byte[] ekpfs = null;
                    if (checkedOut)
                    {
                        var compute = cryptoType.GetMethod("ComputeKeys");
                        ekpfs = (byte[])compute.Invoke(null, new object[] { contentId, passcode, 1u });
                    }
                    else
                    {
                        var getEkpfs = pkg.GetType().GetMethod("GetEkpfs");
                        if (getEkpfs != null) ekpfs = (byte[])getEkpfs.Invoke(pkg, null);
                    }

                    // No key means the package cannot be opened without a different passcode;
                    // extraction stops with that message.
                    if (ekpfs == null || ekpfs.Length == 0)
                    {
                        error = "PS4 PKG requires a custom passcode (non-standard FPKG).";
                        return false;
                    }

                    // The outer file system starts at the header's image offset; its pfs_image.dat
                    // holds the compressed inner file system, which is opened with no key.
                    object pfsFileReader = Activator.CreateInstance(streamReaderType, pkgFs, (long)pfsImageOffset, true);
                    var ctor = pfsReaderType.GetConstructor(new Type[] { imemReaderType, typeof(ulong), typeof(byte[]), typeof(byte[]), typeof(byte[]) });
                    object outerPfs = ctor.Invoke(new object[] { pfsFileReader, pfsFlags, ekpfs, null, null });

                    object pfsImageFile = pfsReaderType.GetMethod("GetFile").Invoke(outerPfs, new object[] { "pfs_image.dat" });
                    if (pfsImageFile == null)
                    {
                        error = "pfs_image.dat not found inside PS4 PKG.";
                        return false;
                    }

                    object pfsImageView = pfsFileType.GetMethod("GetView").Invoke(pfsImageFile, null);
                    object pfscReader = Activator.CreateInstance(pfscReaderType, pfsImageView);
                    object innerPfs = ctor.Invoke(new object[] { pfscReader, 0UL, null, null, null });

                    var allFiles = (System.Collections.IEnumerable)pfsReaderType.GetMethod("GetAllFiles").Invoke(innerPfs, null);
                    var fileList = new List<object>();
                    var sizeField = pfsNodeType.GetField("size");
                    var fullNameProp = pfsNodeType.GetProperty("FullName");
                    var saveMethod = pfsFileType.GetMethod("Save", new Type[] { typeof(string), typeof(bool) });

                    long totalBytes = 0;
                    var normalFiles = new List<object>();
                    var ebootFiles = new List<object>();
                    // Sorts eboot.bin files after all others and sums sizes for progress; negative
                    // or zero sizes add nothing.
                    foreach (object item in allFiles)
                    {
                        string entryPath = ((string)fullNameProp.GetValue(item, null) ?? "").Replace('\\', '/');
                        if (entryPath.EndsWith("/eboot.bin", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(entryPath, "eboot.bin", StringComparison.OrdinalIgnoreCase))
                        {
                            ebootFiles.Add(item);
                        }
                        else
                        {
                            normalFiles.Add(item);
                        }
                        long fssI = (long)sizeField.GetValue(item);
                        if (fssI > 0) totalBytes += fssI;
                    }
                    fileList.AddRange(normalFiles);
                    fileList.AddRange(ebootFiles);

                    // A zero total becomes 1 so the percentage division below cannot divide by
                    // zero.
                    if (totalBytes <= 0) totalBytes = 1;
                    long done = 0;
                    int lastPct = -1;
                    double totalGB = totalBytes / (1024.0 * 1024.0 * 1024.0);
                    if (onProgress != null)
                        try { onProgress(5, $"Extracting PS4 PKG (0.0 / {totalGB:0.1} GB)..."); } catch { }

                    foreach (object item in fileList)
                    {
                        string entryPath = ((string)fullNameProp.GetValue(item, null) ?? "").Replace('\\', '/');
                        long fss = (long)sizeField.GetValue(item);

                        string normPath = entryPath.TrimStart('/');
                        // A leading "uroot/" is removed so files land directly in the game folder,
                        // e.g. "/uroot/sce_module/x.prx" becomes "sce_module\x.prx".
                        if (normPath.StartsWith("uroot/", StringComparison.OrdinalIgnoreCase))
                            normPath = normPath.Substring(6);
                        if (string.IsNullOrEmpty(normPath)) continue;

                        string destPath = Path.GetFullPath(Path.Combine(gameDir, normPath.Replace('/', Path.DirectorySeparatorChar)));
                        if (!destPath.StartsWith(destPrefix, StringComparison.OrdinalIgnoreCase)) continue;

                        bool isRootEboot = string.Equals(normPath, "eboot.bin", StringComparison.OrdinalIgnoreCase);
                        // The root eboot.bin is written to the partial name unless a finished
                        // eboot already exists.
                        string writeTarget = (!resumeComplete && isRootEboot) ? partialEboot : destPath;

                        bool alreadyOk = false;
                        // On a resumed run a file whose length already equals its entry size is
                        // kept rather than rewritten.
                        if (!resumeComplete && fss > 0 && File.Exists(writeTarget))
                        {
                            try
                            {
                                if (new FileInfo(writeTarget).Length == fss) alreadyOk = true;
                            }
                            catch { }
                        }

                        if (!alreadyOk)
                        {
                            string dirName = Path.GetDirectoryName(writeTarget);
                            if (!string.IsNullOrEmpty(dirName)) Directory.CreateDirectory(dirName);
                            if (File.Exists(writeTarget))
                            {
                                try { File.Delete(writeTarget); } catch { }
                            }
                            saveMethod.Invoke(item, new object[] { writeTarget, false });
                        }

                        if (fss > 0) done += fss;
                        if (onProgress != null)
                        {
                            // Maps progress into 5 to 99 so 100 is reported only at the end, e.g.
                            // 5 GB done of 10 GB gives 47 + 4 = 51.
                            int pct = (int)(done * 95 / totalBytes) + 4;
                            pct = Math.Max(5, Math.Min(99, pct));
                            if (pct != lastPct)
                            {
                                lastPct = pct;
                                try { onProgress(pct, $"Extracting PS4 PKG ({done / (1024.0 * 1024.0 * 1024.0):0.1} / {totalGB:0.1} GB)..."); } catch { }
                            }
                        }
                    }
                }

                // Renaming the partial eboot to eboot.bin is the last step, so a crash before it
                // leaves no finished marker.
                if (!resumeComplete && File.Exists(partialEboot))
                {
                    if (File.Exists(finalEboot))
                    {
                        try { File.Delete(finalEboot); } catch { }
                    }
                    File.Move(partialEboot, finalEboot);
                }

                if (File.Exists(finalEboot))
                {
                    if (onProgress != null) try { onProgress(100, null); } catch { }
                    importedEboot = finalEboot;
                    return true;
                }

                error = "eboot.bin not found after PS4 PKG extraction.";
                return false;
            }
            catch (TargetInvocationException tex)
            {
                // Reflection wraps library exceptions; the inner one decides the message, and
                // invalid data gets a text saying the package is incomplete or damaged.
                var inner = tex.InnerException ?? tex;
                if (inner is System.IO.InvalidDataException)
                {
                    error = "PS4 PKG faylı natamam və ya zədəlidir (endirmə tam bitməyib / sıfır bloklar var).";
                }
                else
                {
                    error = inner.Message;
                }
                return false;
            }
            catch (System.IO.InvalidDataException)
            {
                error = "PS4 PKG faylı natamam və ya zədəlidir (endirmə tam bitməyib / sıfır bloklar var).";
                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Import/Link. Archives extract into roms\\ArchiveName\\ with eboot / game file discovery.
        /// </summary>
        public static bool ImportGameOrArchive(string baseDir, string srcPath, bool moveInsteadOfCopy, bool linkInPlaceOnly,
            out string importedTarget, out string errorMsg)
        {
            // Same as the overload below with no progress callback.
            return ImportGameOrArchive(baseDir, srcPath, moveInsteadOfCopy, linkInPlaceOnly, null, out importedTarget, out errorMsg);
        }

        /// <summary>
        /// Import/Link with optional determinate progress (0-100) + label (bytes / extract stage).
        /// </summary>
        public static bool ImportGameOrArchive(string baseDir, string srcPath, bool moveInsteadOfCopy, bool linkInPlaceOnly,
            Action<int, string> onProgress,
            out string importedTarget, out string errorMsg)
        {
            // Imports one file: link mode records it in external_games.txt; PS4 PKGs and archives
            // are extracted under roms; other files are copied or moved into roms.
            importedTarget = "";
            errorMsg = "";
            try
            {
                if (string.IsNullOrEmpty(srcPath) || !File.Exists(srcPath))
                {
                    errorMsg = "Source file not found.";
                    return false;
                }

                if (linkInPlaceOnly)
                {
                    // Link mode leaves the file in place and adds its path once, ignoring case;
                    // DeduplicateCandidateFiles may later remove it again.
                    string ignoreCfg = Path.Combine(baseDir, "saves", "external_games.txt");
                    Directory.CreateDirectory(Path.Combine(baseDir, "saves"));
                    List<string> lines = File.Exists(ignoreCfg)
                        ? new List<string>(File.ReadAllLines(ignoreCfg, Encoding.UTF8))
                        : new List<string>();

                    bool exists = false;
                    foreach (string line in lines)
                    {
                        if (string.Equals(line.Trim(), srcPath, StringComparison.OrdinalIgnoreCase))
                        {
                            exists = true;
                            break;
                        }
                    }
                    if (!exists) lines.Add(srcPath);
                    File.WriteAllLines(ignoreCfg, lines.ToArray(), Encoding.UTF8);

                    importedTarget = srcPath;
                    return true;
                }

                string romsDir = Path.Combine(baseDir, "roms");
                Directory.CreateDirectory(romsDir);
                string ext = Path.GetExtension(srcPath).ToLowerInvariant();

                // Only PKGs whose name or header gives a title ID are extracted; other PKGs are
                // copied like plain files.
                if (ext == ".pkg" && !string.IsNullOrEmpty(TryExtractPs4PkgTitleId(srcPath)))
                {
                    // The PKG unpacks to roms\<pkg name>\<title ID>, and the source is deleted in
                    // move mode only after success.
                    string destFolder = Path.Combine(romsDir, Path.GetFileNameWithoutExtension(srcPath));
                    Directory.CreateDirectory(destFolder);
                    string eboot;
                    string pkgErr;
                    if (TryExtractPs4Pkg(baseDir, srcPath, destFolder, onProgress, out eboot, out pkgErr))
                    {
                        if (moveInsteadOfCopy)
                        {
                            try { File.Delete(srcPath); } catch { }
                        }
                        importedTarget = eboot;
                        return true;
                    }
                    errorMsg = string.IsNullOrWhiteSpace(pkgErr) ? "PS4 PKG extraction failed." : pkgErr;
                    return false;
                }

                // ZIPs that IsArcadeZipArchive accepts skip extraction and are copied whole, since
                // arcade sets run as ZIPs.
                if (ext == ".7z" || ext == ".tar" || ext == ".rar" || (ext == ".zip" && !IsArcadeZipArchive(srcPath)))
                {
                    string destFolder = Path.Combine(romsDir, Path.GetFileNameWithoutExtension(srcPath));
                    Directory.CreateDirectory(destFolder);

                    bool ok = false;
                    string lastErr = "";

                    // 1) 7-Zip, then with common archive passwords
                    if (!ok)
                        ok = TryExtractWith7Zip(srcPath, destFolder, null, onProgress, out lastErr);

                    // After a plain 7-Zip attempt fails, a fixed list of passwords is tried for
                    // .zip, .7z and .rar; the first success stops.
                    if (!ok && (ext == ".zip" || ext == ".7z" || ext == ".rar"))
                    {
                        string[] pwList = new[]
                        {
                            "romsfun.com", "www.romsfun.com",
                            "www.romspure.cc", "romspure",
                            "romsmania", "romsgames.net", "cdromance"
                        };
                        foreach (string pw in pwList)
                        {
                            if (TryExtractWith7Zip(srcPath, destFolder, pw, onProgress, out lastErr))
                            {
                                ok = true;
                                break;
                            }
                        }
                    }

                    // 2) Windows tar.exe (reads ZIP and many TAR variants)
                    if (!ok && (ext == ".zip" || ext == ".tar"))
                    {
                        // Windows tar is the second fallback for .zip and .tar only; the PATH copy
                        // is used if the system one is missing.
                        try
                        {
                            string tarExe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "tar.exe");
                            if (!File.Exists(tarExe)) tarExe = "tar.exe";
                            var tarPsi = new ProcessStartInfo(tarExe, "-xf \"" + srcPath + "\" -C \"" + destFolder + "\"")
                            {
                                UseShellExecute = false,
                                CreateNoWindow = true,
                                RedirectStandardError = true
                            };
                            using (Process tarProc = Process.Start(tarPsi))
                            {
                                // Standard error is read to the end before waiting, so a full pipe
                                // cannot block the process; the wait lasts up to five minutes.
                                string tarErr = tarProc.StandardError.ReadToEnd();
                                bool tarDone = tarProc.WaitForExit(300000);
                                if (!tarDone)
                                {
                                    try { tarProc.Kill(); } catch { }
                                    CleanupZeroByteFiles(destFolder);
                                    lastErr = "tar extraction timed out.";
                                }
                                else if (tarProc.ExitCode == 0 && HasNonZeroFiles(destFolder))
                                {
                                    ok = true;
                                }
                                else
                                {
                                    CleanupZeroByteFiles(destFolder);
                                    lastErr = string.IsNullOrWhiteSpace(tarErr)
                                        ? "tar exit " + tarProc.ExitCode
                                        : tarErr.Trim();
                                }
                            }
                        }
                        catch (Exception ex) { CleanupZeroByteFiles(destFolder); lastErr = ex.Message; }
                    }

                    // 3) Native managed .NET ZIP (with Zip-Slip protection)
                    if (!ok && ext == ".zip")
                    {
                        try
                        {
                            // The last fallback is the managed ZIP reader; entries resolving
                            // outside the destination are skipped.
                            string destPrefix = Path.GetFullPath(destFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                            using (ZipArchive archive = ZipFile.OpenRead(srcPath))
                            {
                                foreach (ZipArchiveEntry entry in archive.Entries)
                                {
                                    string entryDest = Path.GetFullPath(Path.Combine(destFolder, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                                    if (!entryDest.StartsWith(destPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                                    // Entries with an empty Name are folders and are only created.
                                    if (string.IsNullOrEmpty(entry.Name)) { Directory.CreateDirectory(entryDest); continue; }
                                    Directory.CreateDirectory(Path.GetDirectoryName(entryDest));
                                    using (Stream es = entry.Open())
                                    using (FileStream efs = new FileStream(entryDest, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                                    {
                                        byte[] buf = new byte[65536]; int br;
                                        while ((br = es.Read(buf, 0, buf.Length)) > 0) efs.Write(buf, 0, br);
                                    }
                                }
                            }
                            if (HasNonZeroFiles(destFolder)) ok = true;
                        }
                        catch (Exception ex) { CleanupZeroByteFiles(destFolder); lastErr = ex.Message; }
                    }

                    if (!ok)
                    {
                        errorMsg = string.IsNullOrWhiteSpace(lastErr)
                            ? "Archive extraction failed — no tool succeeded."
                            : lastErr;
                        return false;
                    }

                    // Runs before the eboot and PKG searches so a wrapper folder from the archive
                    // does not add a level.
                    FlattenSingleSubdir(destFolder);

                    // .pkg may be inside archive — after extract, import like direct PS4 pkg
                    if (moveInsteadOfCopy)
                    {
                        // In move mode the archive is deleted here, before any PKG found inside is
                        // unpacked.
                        try { File.Delete(srcPath); } catch { }
                    }

                    // When no eboot.bin was extracted, PS4 PKGs inside the archive are unpacked in
                    // name order; each one that succeeds is deleted and the last success is
                    // returned.
                    if (Directory.GetFiles(destFolder, "eboot.bin", SearchOption.AllDirectories).Length == 0)
                    {
                        string[] pkgFiles = Directory.GetFiles(destFolder, "*.pkg", SearchOption.AllDirectories);
                        var ps4Pkgs = new List<string>();
                        foreach (string pf in pkgFiles)
                        {
                            if (!string.IsNullOrEmpty(TryExtractPs4PkgTitleId(pf)))
                                ps4Pkgs.Add(pf);
                        }
                        if (ps4Pkgs.Count > 0)
                        {
                            ps4Pkgs.Sort(StringComparer.OrdinalIgnoreCase);
                            string best = "";
                            string lastPkgErr = "";
                            foreach (string pf in ps4Pkgs)
                            {
                                string eb; string pe;
                                if (TryExtractPs4Pkg(baseDir, pf, destFolder, onProgress, out eb, out pe))
                                {
                                    best = eb;
                                    try { File.Delete(pf); } catch { }
                                }
                                else if (!string.IsNullOrWhiteSpace(pe)) lastPkgErr = pe;
                            }
                            if (!string.IsNullOrEmpty(best) && File.Exists(best))
                            {
                                importedTarget = best;
                                return true;
                            }
                            errorMsg = string.IsNullOrWhiteSpace(lastPkgErr) ? "PS4 PKG extraction failed." : lastPkgErr;
                            return false;
                        }
                    }

                    var found = new List<string>();
                    // Otherwise the first game file found within three levels is returned, or the
                    // folder itself when none is found.
                    CollectGamesRecursive(destFolder, 3, found);
                    importedTarget = found.Count > 0 ? found[0] : destFolder;
                    return true;
                }

                string targetRom = Path.Combine(romsDir, Path.GetFileName(srcPath));
                // A source already at its target path is returned unchanged, so it is never
                // deleted or overwritten.
                if (string.Equals(Path.GetFullPath(srcPath), Path.GetFullPath(targetRom), StringComparison.OrdinalIgnoreCase))
                {
                    importedTarget = targetRom;
                    return true;
                }

                bool sameVolume = string.Equals(Path.GetPathRoot(srcPath), Path.GetPathRoot(targetRom), StringComparison.OrdinalIgnoreCase);
                // On the same drive, move mode renames the file, replacing any existing target,
                // with no copying.
                if (moveInsteadOfCopy && sameVolume)
                {
                    if (File.Exists(targetRom)) File.Delete(targetRom);
                    File.Move(srcPath, targetRom);
                    importedTarget = targetRom;
                    return true;
                }

                // Chunked copy with progress
                using (FileStream inFs = new FileStream(srcPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1048576))
                using (FileStream outFs = new FileStream(targetRom, FileMode.Create, FileAccess.Write, FileShare.None, 1048576))
                {
                    // A zero-length source counts as total 1 so the percentage never divides by
                    // zero.
                    long total = inFs.Length > 0 ? inFs.Length : 1;
                    long done = 0;
                    int lastPct = -1;
                    byte[] buf = new byte[1048576];
                    int br;
                    while ((br = inFs.Read(buf, 0, buf.Length)) > 0)
                    {
                        outFs.Write(buf, 0, br);
                        done += br;
                        if (onProgress != null)
                        {
                            // Example: 300 MB copied of 1200 MB gives 25; each percentage is
                            // reported once.
                            int pct = (int)(done * 100 / total);
                            if (pct != lastPct)
                            {
                                lastPct = pct;
                                try { onProgress(pct, null); } catch { }
                            }
                        }
                    }
                }
                if (moveInsteadOfCopy)
                {
                    try { File.Delete(srcPath); } catch { }
                }

                importedTarget = targetRom;
                return true;
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return false;
            }
        }

        // ==================== GAME-SPECIFIC PREVIEW AUDIO (THEME SONG) ====================
        /// <summary>
        /// Oyunun öz mahnısını (Ambient/Theme Audio) tapır:
        /// saves/bgm, oyun qovluğu və theme faylı üzrə .mp3/.wav/.m4a/.wma faylları ola bilər.
        /// </summary>
        public static string FindGamePreviewAudio(string baseDir, string gameFilePath)
        {
            // Looks for a game's theme audio, trying each extension in turn across three places,
            // so an .mp3 anywhere beats a .wav in the cache.
            if (string.IsNullOrEmpty(gameFilePath)) return null;
            try
            {
                string[] exts = { ".mp3", ".wav", ".m4a", ".wma" };
                string gameDir = Path.GetDirectoryName(gameFilePath) ?? "";
                string baseName = Path.GetFileNameWithoutExtension(gameFilePath) ?? "";
                // Uses the eboot-aware stat key without its extension, e.g. "BLUS12345_eboot.bin"
                // checks saves\bgm\BLUS12345_eboot.mp3.
                string statKey = Path.GetFileNameWithoutExtension(GetGameStatKey(gameFilePath));
                string bgmDir = Path.Combine(baseDir, "saves", "bgm");

                foreach (string ext in exts)
                {
                    // 1. Cache in saves/bgm (game stat key)
                    string bgmFile = Path.Combine(bgmDir, statKey + ext);
                    if (File.Exists(bgmFile)) return bgmFile;

                    // 2. Exact matching local in game folder (e.g. ENHANCED_eboot.mp3)
                    string localExact = Path.Combine(gameDir, baseName + ext);
                    if (File.Exists(localExact)) return localExact;

                    // 3. Standard full theme name (theme.mp3)
                    string localTheme = Path.Combine(gameDir, "theme" + ext);
                    if (File.Exists(localTheme)) return localTheme;
                }
            }
            catch { }
            return null;
        }

        // ==================== FULL PLAYBOX BACKUP EXPORT / IMPORT (ZIP ARCHIVE ENGINE) ====================
        
        /// <summary>
        /// Exports a complete backup containing all saves, settings, and metadata into a ZIP file.
        /// </summary>
        public static bool ExportPlayBoxBackup(string baseDir, string destBackupPath, out int fileCount, out string errorMsg)
        {
            // Zips every file under saves into a backup, skipping cache and playlist folders, and
            // reports how many were added.
            fileCount = 0;
            errorMsg = "";
            try
            {
                string savesDir = Path.Combine(baseDir, "saves");
                Directory.CreateDirectory(savesDir);
                // The archive is built in a temporary file and moved over the destination only
                // after it is complete, so a failure leaves any earlier backup intact.
                string tmpFile = destBackupPath + ".tmp";
                if (File.Exists(tmpFile)) File.Delete(tmpFile);

                string savesPrefix = Path.GetFullPath(savesDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                using (FileStream fs = new FileStream(tmpFile, FileMode.Create, FileAccess.Write))
                using (ZipArchive archive = new ZipArchive(fs, ZipArchiveMode.Create))
                {
                    // Add all settings, cheat files, and local file index metadata
                    string[] files = Directory.GetFiles(savesDir, "*", SearchOption.AllDirectories);
                    foreach (string f in files)
                    {
                        string fullF = Path.GetFullPath(f);
                        // Paths are made relative to saves and stored under "saves/" with forward
                        // slashes, the layout RestorePlayBoxBackup expects.
                        string rel = fullF.Substring(savesPrefix.Length);
                        // Skip bulky diagnostic/cache files
                        if (rel.StartsWith("_zipcache", StringComparison.OrdinalIgnoreCase) ||
                            rel.StartsWith("_m3u", StringComparison.OrdinalIgnoreCase)) continue;

                        string entryKey = ("saves\\" + rel).Replace(Path.DirectorySeparatorChar, '/');
                        archive.CreateEntryFromFile(f, entryKey, CompressionLevel.Optimal);
                        fileCount++;
                    }
                }

                if (File.Exists(destBackupPath)) File.Delete(destBackupPath);
                File.Move(tmpFile, destBackupPath);
                return true;
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Restores settings, saves, and cheat configurations from a previously exported ZIP file.
        /// </summary>
        public static bool RestorePlayBoxBackup(string baseDir, string srcBackupPath, out int fileCount, out string errorMsg)
        {
            // Extracts backup entries into saves, overwriting existing files, and counts the files
            // written.
            fileCount = 0;
            errorMsg = "";
            try
            {
                if (!File.Exists(srcBackupPath))
                {
                    errorMsg = "Backup file not found.";
                    return false;
                }

                string savesDir = Path.Combine(baseDir, "saves");
                Directory.CreateDirectory(savesDir);

                string savesPrefix = Path.GetFullPath(savesDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                using (ZipArchive archive = ZipFile.OpenRead(srcBackupPath))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // Folder entries have an empty Name and are skipped; folders are created
                        // as files need them.
                        if (string.IsNullOrEmpty(entry.Name)) continue;

                        string relPath = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                        // Entries stored without the "saves" prefix are placed under saves anyway.
                        if (!relPath.StartsWith("saves" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        {
                            relPath = Path.Combine("saves", relPath);
                        }

                        // Entries resolving outside saves, e.g. through "..", are skipped rather
                        // than written.
                        string destPath = Path.GetFullPath(Path.Combine(baseDir, relPath));
                        if (!destPath.StartsWith(savesPrefix, StringComparison.OrdinalIgnoreCase))
                            continue; // Zip-slip barricade

                        Directory.CreateDirectory(Path.GetDirectoryName(destPath));
                        entry.ExtractToFile(destPath, true);
                        fileCount++;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return false;
            }
        }
    }
}

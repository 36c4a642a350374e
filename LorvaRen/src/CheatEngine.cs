/*
 * Maps each ROM to its own .cht file and converts between that file's indexed key = value lines
 * and a list of CheatEntry objects. LoadCheats and SaveCheats both get the path from
 * GetCheatFilePath, so they always agree on the location. Both swallow every error, which leaves
 * an empty list or an unwritten file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace LorvaRen
{
    /// <summary>
    /// RetroArch / Libretro cheats.
    /// Stores cheats per-ROM as a standard Libretro .cht file (cheat0_desc / cheat0_code / cheat0_enable).
    /// </summary>
    public static class CheatEngine
    {
        /// <summary>Cheat file path for a ROM: &lt;baseDir&gt;\saves\cheats\&lt;romName&gt;.cht</summary>
        public static string GetCheatFilePath(string baseDir, string romPath)
        {
            string cheatDir = Path.Combine(baseDir, "saves", "cheats");
            // The folder is created on every call, including plain loads, so the returned path can
            // always be written to.
            Directory.CreateDirectory(cheatDir);

            string romName = Path.GetFileNameWithoutExtension(romPath ?? "game");
            // Each character the platform rejects in file names becomes '_'. A null romPath yields
            // game.cht.
            foreach (char c in Path.GetInvalidFileNameChars()) romName = romName.Replace(c, '_');

            return Path.Combine(cheatDir, romName + ".cht");
        }

        /// <summary>Load the cheats for this ROM from its .cht file (empty list if none).</summary>
        public static List<CheatEntry> LoadCheats(string baseDir, string romPath)
        {
            var list = new List<CheatEntry>();
            try
            {
                string path = GetCheatFilePath(baseDir, romPath);
                if (!File.Exists(path)) return list;

                string[] lines = File.ReadAllLines(path, Encoding.UTF8);

                // Parse cheat0_desc/cheat0_code/cheat0_enable = ... keyed by index.
                var desc = new Dictionary<int, string>();
                var code = new Dictionary<int, string>();
                var enabled = new Dictionary<int, bool>();
                int maxIdx = -1;

                foreach (string raw in lines)
                {
                    string line = raw.Trim();
                    // Blank lines and '#' comments are skipped. The "cheats = N" header also falls
                    // through because it fails the regex below.
                    if (line.Length == 0 || line.StartsWith("#")) continue;

                    var m = Regex.Match(line, @"^cheat(\d+)_(desc|code|enable)\s*=\s*(.+)$", RegexOptions.IgnoreCase);
                    if (!m.Success) continue;

                    // Indices can arrive in any order or with gaps, and maxIdx bounds the rebuild
                    // loop. A later line with the same index and key overwrites an earlier one.
                    int idx = int.Parse(m.Groups[1].Value);
                    if (idx > maxIdx) maxIdx = idx;

                    string key = m.Groups[2].Value.ToLowerInvariant();
                    string val = m.Groups[3].Value.Trim().Trim('"');

                    if (key == "desc") desc[idx] = val;
                    else if (key == "code") code[idx] = val;
                    else if (key == "enable") enabled[idx] = val.Equals("true", StringComparison.OrdinalIgnoreCase) || val == "1";
                }

                for (int i = 0; i <= maxIdx; i++)
                {
                    // An index with no code line produces no entry. A missing description falls
                    // back to a 1-based label, so index 2 becomes "Cheat #3". A missing enable
                    // line means disabled.
                    if (!code.ContainsKey(i)) continue;
                    list.Add(new CheatEntry
                    {
                        Name = desc.ContainsKey(i) ? desc[i] : "Cheat #" + (i + 1),
                        Code = code[i],
                        Enabled = enabled.ContainsKey(i) && enabled[i]
                    });
                }
            }
            catch { }

            return list;
        }

        /// <summary>Write the cheats for this ROM to its .cht file (Libretro format).</summary>
        public static void SaveCheats(string baseDir, string romPath, List<CheatEntry> cheats)
        {
            try
            {
                string path = GetCheatFilePath(baseDir, romPath);

                var sb = new StringBuilder();
                sb.AppendLine("cheats = " + cheats.Count);
                for (int i = 0; i < cheats.Count; i++)
                {
                    var c = cheats[i];
                    // Double quotes inside a name become apostrophes and are dropped from codes,
                    // so no value contains the quote character that LoadCheats trims from its
                    // ends.
                    sb.AppendLine("cheat" + i + "_desc = \"" + (c.Name ?? "").Replace("\"", "'") + "\"");
                    sb.AppendLine("cheat" + i + "_code = \"" + (c.Code ?? "").Replace("\"", "") + "\"");
                    sb.AppendLine("cheat" + i + "_enable = " + (c.Enabled ? "true" : "false"));
                }

                // Replaces the whole file, with entries renumbered from 0. A null list or a write
                // failure is swallowed and leaves the previous file in place.
                File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }
    }
}

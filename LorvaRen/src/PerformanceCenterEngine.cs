/*
 * Keeps per-game running averages of frame rate and frame time in a pipe-separated history file
 * under saves. LoadHistory builds a case-insensitive dictionary keyed by game key. RecordSample
 * updates that dictionary in memory and, unless told not to, calls SaveHistory to rewrite the
 * whole file. RecommendPreset maps an average frame rate and a console tag to a VisualPresetId.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace LorvaRen
{
    public static class PerformanceCenterEngine
    {
        private static string GetFile(string baseDir) { return Path.Combine(baseDir, "saves", "KairoBox_perf_history.txt"); }

        public static Dictionary<string, PerfHistoryEntry> LoadHistory(string baseDir)
        {
            var dict = new Dictionary<string, PerfHistoryEntry>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string f = GetFile(baseDir); if (!File.Exists(f)) return dict;
                foreach (string line in File.ReadAllLines(f, Encoding.UTF8))
                {
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;
                    string[] parts = line.Split('|');
                    if (parts.Length >= 4)
                    {
                        var e = new PerfHistoryEntry();
                        // Keys are stored as Base64 so a '|' in a key cannot shift the columns. A
                        // key that is not valid Base64 is used as raw text.
                        try { e.GameKey = Encoding.UTF8.GetString(Convert.FromBase64String(parts[0].Trim())); } catch { e.GameKey = parts[0].Trim(); }
                        // A value that fails to parse stays 0. A Samples value of 0 then drops the
                        // entry at the check below.
                        double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out e.AvgFps);
                        double.TryParse(parts[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out e.AvgFrameMs);
                        int.TryParse(parts[3].Trim(), out e.Samples);
                        if (parts.Length > 4) e.Title = parts[4].Trim();
                        // A later line with the same key, in any letter case, replaces the earlier
                        // one.
                        if (!string.IsNullOrWhiteSpace(e.GameKey) && e.Samples > 0) dict[e.GameKey] = e;
                    }
                }
            }
            catch { }
            return dict;
        }

        public static void SaveHistory(string baseDir, Dictionary<string, PerfHistoryEntry> dict)
        {
            try
            {
                Directory.CreateDirectory(Path.Combine(baseDir, "saves"));
                var list = new List<string> { "# KairoBox 3.0 Performance History" };
                foreach (KeyValuePair<string, PerfHistoryEntry> kv in dict)
                {
                    // Null entries and entries without samples are not written.
                    PerfHistoryEntry e = kv.Value; if (e == null || e.Samples <= 0) continue;
                    string keyB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(e.GameKey ?? ""));
                    // '|' becomes '/' and line breaks are removed, so each entry stays one
                    // five-column line.
                    string title = (e.Title ?? "").Replace("|", "/").Replace("\r", "").Replace("\n", "");
                    // Averages are written with one decimal, so each save rounds them. For
                    // example, 59.96 is saved as "60.0".
                    list.Add(string.Join("|", new[] { keyB64, e.AvgFps.ToString("0.0", CultureInfo.InvariantCulture), e.AvgFrameMs.ToString("0.0", CultureInfo.InvariantCulture), e.Samples.ToString(), title }));
                }
                File.WriteAllLines(GetFile(baseDir), list.ToArray(), Encoding.UTF8);
            } catch { }
        }

        public static void RecordSample(string baseDir, Dictionary<string, PerfHistoryEntry> dict, string gameKey, string title, double fps, double frameMs, bool flushToDisk = true)
        {
            // Samples with fps of 0 or below are ignored; frameMs is not checked.
            if (dict == null || string.IsNullOrWhiteSpace(gameKey) || fps <= 0) return;
            PerfHistoryEntry e;
            if (!dict.TryGetValue(gameKey, out e)) { e = new PerfHistoryEntry { GameKey = gameKey, Title = title ?? "", AvgFps = fps, AvgFrameMs = frameMs, Samples = 1 }; dict[gameKey] = e; }
            else
            {
                // The old average's weight is capped at 1000. For example, 3 samples averaging 60
                // plus a new 30 gives (180+30)/4 = 52.5. Past 1000 samples, each new value moves
                // the average by 1/1001 of the difference.
                int n = Math.Min(1000, e.Samples);
                e.AvgFps = ((e.AvgFps * n) + fps) / (n + 1);
                e.AvgFrameMs = ((e.AvgFrameMs * n) + frameMs) / (n + 1);
                e.Samples++;
                if (!string.IsNullOrEmpty(title)) e.Title = title;
            }
            // Passing false lets a caller record several samples and then call SaveHistory once.
            if (flushToDisk) SaveHistory(baseDir, dict);
        }

        // Suggests a visual preset from the average frame rate and the console
        public static VisualPresetId RecommendPreset(double avgFps, string consoleTag)
        {
            // An average of 0 means no data and skips this branch. Any rate from just above 0 to
            // below 52, such as 45, gives Performance whatever the console.
            if (avgFps > 0 && avgFps < 52) return VisualPresetId.Performance;
            string ct = (consoleTag ?? "").ToUpperInvariant();
            if (ct == "PS2" || ct == "PS3" || ct == "PS4" || ct == "WIIU" || ct == "GC" || ct == "WII" || ct == "PSP" || ct == "DC")
            {
                // For these tags, 58 fps or more gives Quality, and 52 up to just under 58 gives
                // EnhancedRes; every other tag gives PixelPerfect.
                if (avgFps >= 58) return VisualPresetId.Quality;
                return VisualPresetId.EnhancedRes;
            }
            return VisualPresetId.PixelPerfect;
        }
    }
}

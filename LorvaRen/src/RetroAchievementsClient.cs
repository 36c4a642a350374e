/*
 * Stores RetroAchievements settings in a three-line text file under the saves folder and looks a
 * ROM up on the RetroAchievements web service in the background. QueryGameAsync reads the config
 * first. On a pool thread it hashes the ROM with ComputeRomMd5 and resolves a game ID from that
 * hash; only when both username and API key are set does it also fetch the title, counts and
 * achievement list. Values are pulled from the JSON replies with regular expressions, and lookup
 * or network failures end silently with no callback.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace LorvaRen
{
    public static class RetroAchievementsClient
    {
        private static string CfgPath(string baseDir)
        {
            return Path.Combine(baseDir, "saves", "ra.cfg");
        }

        public static RaConfig LoadConfig(string baseDir)
        {
            var cfg = new RaConfig();
            try
            {
                string p = CfgPath(baseDir);
                if (!File.Exists(p)) return cfg;
                var lines = File.ReadAllLines(p, System.Text.Encoding.UTF8);
                if (lines.Length >= 1) cfg.Enabled = lines[0].Trim() == "1";
                if (lines.Length >= 2) cfg.Username = lines[1].Trim();
                if (lines.Length >= 3) cfg.ApiKey = lines[2].Trim();
            }
            catch { }
            return cfg;
        }

        /// <summary>
        /// Writes the same three-line layout LoadConfig reads, turning a null username or key into
        /// an empty line; write errors are swallowed, so a failed save gives no signal.
        /// </summary>
        public static void SaveConfig(string baseDir, RaConfig cfg)
        {
            try
            {
                Directory.CreateDirectory(Path.Combine(baseDir, "saves"));
                File.WriteAllLines(CfgPath(baseDir), new[] { cfg.Enabled ? "1" : "0",
                    (cfg.Username ?? "").Trim(), (cfg.ApiKey ?? "").Trim() }, System.Text.Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Returns 32 lowercase hex digits, or an empty string when the path is empty or missing,
        /// the file exceeds 64 MiB, or reading fails.
        /// </summary>
        public static string ComputeRomMd5(string filePath)
        {
            try
            {
                if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return "";
                string ext = Path.GetExtension(filePath).ToLowerInvariant();
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    if (fs.Length > 64L * 1024 * 1024) return "";
                    // A .nes file longer than 16 bytes that starts with "NES" and 0x1A has its
                    // 16-byte header skipped from the hash; otherwise the probe read is undone by
                    // rewinding to 0.
                    if (ext == ".nes" && fs.Length > 16)
                    {
                        byte[] hdr = new byte[4];
                        if (fs.Read(hdr, 0, 4) == 4 && hdr[0] == (byte)'N' && hdr[1] == (byte)'E' && hdr[2] == (byte)'S' && hdr[3] == 0x1A)
                            fs.Position = 16;
                        else
                            fs.Position = 0;
                    }
                    using (var md5 = System.Security.Cryptography.MD5.Create())
                    {
                        byte[] hash = md5.ComputeHash(fs);
                        var sb = new System.Text.StringBuilder(32);
                        for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2"));
                        return sb.ToString();
                    }
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Config is read on the caller's thread, so a disabled setup returns with no work queued
        /// and onDone is never called.
        /// </summary>
        public static void QueryGameAsync(string baseDir, string romPath, Action<RaSessionInfo> onDone)
        {
            var cfg = LoadConfig(baseDir);
            if (!cfg.Enabled) return;

            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    string md5 = ComputeRomMd5(romPath);
                    if (string.IsNullOrEmpty(md5)) return;

                    try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }

                    using (var wc = new WebClient())
                    {
                        wc.Encoding = System.Text.Encoding.UTF8;
                        wc.Headers.Add("User-Agent", "PlayBox/2.1");

                        // The first request maps the hash to a game ID; no "GameID" match or a
                        // value of 0 ends the query without a callback.
                        string gidRes = wc.DownloadString("https://retroachievements.org/dorequest.php?r=gameid&m=" + md5);
                        var mGid = System.Text.RegularExpressions.Regex.Match(gidRes, "\"GameID\"\\s*:\\s*(\\d+)");
                        if (!mGid.Success) return;
                        int gameId = int.Parse(mGid.Groups[1].Value);
                        if (gameId <= 0) return;

                        var info = new RaSessionInfo();
                        info.GameId = gameId;

                        if (!string.IsNullOrEmpty(cfg.Username) && !string.IsNullOrEmpty(cfg.ApiKey))
                        {
                            string apiUrl = "https://retroachievements.org/API/API_GetGameInfoAndUserProgress.php?z="
                                + Uri.EscapeDataString(cfg.Username) + "&y=" + Uri.EscapeDataString(cfg.ApiKey)
                                + "&u=" + Uri.EscapeDataString(cfg.Username) + "&g=" + gameId;
                            string json = wc.DownloadString(apiUrl);

                            var mTitle = System.Text.RegularExpressions.Regex.Match(json, "\"Title\"\\s*:\\s*\"([^\"]+)\"");
                            var mNum = System.Text.RegularExpressions.Regex.Match(json, "\"NumAchievements\"\\s*:\\s*(\\d+)");
                            var mEarned = System.Text.RegularExpressions.Regex.Match(json, "\"NumAwardedToUser\"\\s*:\\s*(\\d+)");
                            if (mTitle.Success) info.GameTitle = mTitle.Groups[1].Value;
                            if (mNum.Success) info.TotalCount = int.Parse(mNum.Groups[1].Value);
                            if (mEarned.Success) info.UnlockedCount = int.Parse(mEarned.Groups[1].Value);

                            // Matches one achievement object with ID, Title, Description and
                            // Points in that order; the gaps cannot cross a brace, so the fields
                            // come from one object, and group 5 holds the rest of it up to its
                            // closing brace.
                            var rxAch = new System.Text.RegularExpressions.Regex("\"ID\"\\s*:\\s*(\\d+)[^\\{\\}]*?\"Title\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"[^\\{\\}]*?\"Description\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"[^\\{\\}]*?\"Points\"\\s*:\\s*(\\d+)([^\\}]*)");
                            foreach (System.Text.RegularExpressions.Match m in rxAch.Matches(json))
                            {
                                try
                                {
                                    var ach = new RaAchievementItem();
                                    ach.Id = int.Parse(m.Groups[1].Value);
                                    ach.Title = System.Text.RegularExpressions.Regex.Unescape(m.Groups[2].Value);
                                    ach.Description = System.Text.RegularExpressions.Regex.Unescape(m.Groups[3].Value);
                                    ach.Points = int.Parse(m.Groups[4].Value);
                                    // Unlocked means the text after Points contains the
                                    // "DateEarned" key.
                                    ach.Unlocked = m.Groups[5].Value.IndexOf("\"DateEarned\"", StringComparison.OrdinalIgnoreCase) >= 0;
                                    info.Achievements.Add(ach);
                                    info.TotalPoints += ach.Points;
                                    if (ach.Unlocked) info.EarnedPoints += ach.Points;
                                }
                                catch { }
                            }
                            // For example, 5 of 20 unlocked with 35 earned points gives
                            // "RetroAchievements: 5 / 20 Trophies (35 pts)"; the counts come from
                            // the reply's totals, the points from the parsed list.
                            info.SummaryText = "RetroAchievements: " + info.UnlockedCount + " / " + info.TotalCount + " Trophies (" + info.EarnedPoints + " pts)";
                        }
                        else
                        {
                            info.SummaryText = "RetroAchievements ID #" + gameId + " connected";
                        }

                        // onDone runs on the pool thread, and anything it throws is swallowed by
                        // the outer catch.
                        if (onDone != null) onDone(info);
                    }
                }
                catch { }
            });
        }
    }
}

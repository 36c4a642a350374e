/*
 * Looks up a Wikipedia REST page summary for a title stripped of bracketed tags, then derives a
 * release year, a genre label and a shortened summary from the returned extract. Records are kept
 * in a pipe-delimited text file under the saves folder. LoadCache and SaveCache round-trip that
 * file: the key and summary are stored as Base64 of UTF-8, and genre and year are stored as plain
 * text. Every public entry point swallows failures, returning an empty dictionary, an empty string
 * or null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace LorvaRen
{
    /// <summary>
    /// Live PlayBox 3.0 metadata scraper and cache controller.
    /// Fetches Wikipedia metadata records (Genres, Release Year, short descriptions)
    /// matching cleaned game titles, compiling them into an offline-first local cache.
    /// </summary>
    public static class MetadataScraper
    {
        private static string GetCacheFile(string baseDir)
        {
            // The file lives in a saves subfolder of baseDir, and SaveCache creates that folder
            // before writing.
            return Path.Combine(baseDir, "saves", "playbox_metadata.txt");
        }

        /// <summary>
        /// Loads cached metadata records from disk into memory dictionary.
        /// </summary>
        public static Dictionary<string, GameMetadataRecord> LoadCache(string baseDir)
        {
            // Keys compare without regard to case, so keys differing only in case collide, and a
            // later line overwrites an earlier one.
            Dictionary<string, GameMetadataRecord> dict = new Dictionary<string, GameMetadataRecord>(StringComparer.OrdinalIgnoreCase);
            // Any I/O or read failure ends the load quietly and returns whatever records were
            // parsed before it.
            try
            {
                string path = GetCacheFile(baseDir);
                if (!File.Exists(path)) return dict;

                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                foreach (string rawLine in lines)
                {
                    // Blank lines and lines starting with # are skipped, which covers the header
                    // line that SaveCache writes.
                    if (string.IsNullOrWhiteSpace(rawLine) || rawLine.StartsWith("#")) continue;
                    string[] split = rawLine.Split('|');
                    // Lines with fewer than four fields are dropped, and any fields after the
                    // fourth are ignored.
                    if (split.Length >= 4)
                    {
                        GameMetadataRecord rec = new GameMetadataRecord();
                        // If the key is not valid Base64, the raw trimmed text is used instead, so
                        // plain-text keys still load.
                        try { rec.GameKey = Encoding.UTF8.GetString(Convert.FromBase64String(split[0].Trim())); }
                        catch { rec.GameKey = split[0].Trim(); }
                        rec.Genre = split[1].Trim();
                        rec.ReleaseYear = split[2].Trim();
                        // Unlike the key, an undecodable summary becomes empty rather than keeping
                        // the raw text.
                        try { rec.Summary = Encoding.UTF8.GetString(Convert.FromBase64String(split[3].Trim())); }
                        catch { rec.Summary = ""; }
                        // Records whose decoded key is blank are discarded.
                        if (!string.IsNullOrWhiteSpace(rec.GameKey)) dict[rec.GameKey] = rec;
                    }
                }
            }
            catch { }
            return dict;
        }

        /// <summary>
        /// Serializes metadata dictionary into the local offline cache.
        /// </summary>
        public static void SaveCache(string baseDir, Dictionary<string, GameMetadataRecord> dict)
        {
            try
            {
                // A null dictionary writes nothing and leaves any existing cache file untouched.
                if (dict == null) return;
                Directory.CreateDirectory(Path.Combine(baseDir, "saves"));
                List<string> lines = new List<string>();
                lines.Add("# PlayBox 3.0 Metadata Cache");
                foreach (var kvp in dict)
                {
                    var rec = kvp.Value;
                    if (rec == null) continue;
                    // Key and summary are Base64-encoded so that pipes inside them cannot add
                    // fields when LoadCache splits the line.
                    string b64Key = Convert.ToBase64String(Encoding.UTF8.GetBytes(rec.GameKey ?? ""));
                    string b64Sum = Convert.ToBase64String(Encoding.UTF8.GetBytes(rec.Summary ?? ""));
                    // Genre and year are written in plain text, with pipes turned into slashes or
                    // removed, so that each line splits back into exactly four fields.
                    lines.Add(string.Join("|", new string[] { b64Key, (rec.Genre ?? "").Replace("|", "/"), (rec.ReleaseYear ?? "").Replace("|", ""), b64Sum }));
                }
                // The whole file is rewritten from the dictionary each time, so entries missing
                // from dict are dropped.
                File.WriteAllLines(GetCacheFile(baseDir), lines.ToArray(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Strips parenthesized and bracketed tags (region codes, disc numbers, versions) off raw filenames
        /// to produce clean game titles for online search queries.
        /// </summary>
        public static string CleanGameTitleForSearch(string rawTitle)
        {
            if (string.IsNullOrWhiteSpace(rawTitle)) return "";
            // For example, "Some Title (USA) [!]" becomes "Some Title  [!]", then "Some Title ",
            // and the whitespace collapse and trim below give "Some Title".
            string t = System.Text.RegularExpressions.Regex.Replace(rawTitle, @"\s*\([^)]*\)", " ");
            t = System.Text.RegularExpressions.Regex.Replace(t, @"\s*\[[^\]]*\]", " ");
            t = System.Text.RegularExpressions.Regex.Replace(t, @"\s{2,}", " ").Trim();
            return t;
        }

        /// <summary>
        /// Queries Wikipedia live API endpoint, extracts release year, generic genre, and description summary.
        /// </summary>
        public static GameMetadataRecord FetchFromWikipedia(string gameKey, string rawTitle, string consoleTag)
        {
            string clean = CleanGameTitleForSearch(rawTitle);
            // A title that is empty after cleaning returns null without any network call.
            if (string.IsNullOrWhiteSpace(clean)) return null;

            try
            {
                // TLS 1.2 is OR-ed into the process-wide setting, so protocols already enabled
                // stay enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                // Spaces become underscores before percent-escaping, matching the page-title form,
                // e.g. "Some Title" becomes "Some_Title".
                string safe = Uri.EscapeDataString(clean.Replace(' ', '_'));
                string url = "https://en.wikipedia.org/api/rest_v1/page/summary/" + safe;

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                // 4.5-second limits on both the response wait and stream reads bound how long a
                // lookup can block the calling thread.
                req.Timeout = 4500;
                req.ReadWriteTimeout = 4500;
                req.UserAgent = "PlayBox/3.0 (https://launcher.example)";

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string json = reader.ReadToEnd();
                    string extract = ExtractJsonStringField(json, "extract");
                    // A response with no extract yields null, the same as a network failure, so
                    // callers cannot tell the two apart.
                    if (string.IsNullOrWhiteSpace(extract)) return null;

                    // The cleaned title is passed on, not the raw filename, so tag text like
                    // region codes does not affect genre keyword matching.
                    return ParseMetadataFromExtract(gameKey, clean, consoleTag, extract);
                }
            }
            catch
            {
                // Any failure, including an HTTP error status or a timeout, returns null.
                return null;
            }
        }

        public static GameMetadataRecord ParseMetadataFromExtract(string gameKey, string title, string consoleTag, string extract)
        {
            string year = "";
            // Takes the first whole-word four-digit year from 1970 to 2029, e.g. "released in
            // 1994, remastered 2011" gives "1994"; if no year matches, the field stays empty.
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(extract ?? "", @"\b(19[7-9]\d|20[0-2]\d)\b");
            if (m.Success) year = m.Groups[1].Value;

            string genre = InferGenreFromText(extract, title, consoleTag);

            string summary = extract ?? "";
            // Extracts of 240 characters or fewer are kept whole.
            if (summary.Length > 240)
            {
                // The search for a period starts at index 120, so a very short first sentence is
                // not used as the cut point.
                int firstPeriod = summary.IndexOf('.', 120);
                // For example, a 300-character extract with its first period from index 120 on at
                // 150 keeps 151 characters; with no period there (IndexOf gives -1) or one past
                // 259, it becomes 237 characters plus "..." for 240 in total.
                if (firstPeriod > 0 && firstPeriod < 260)
                    summary = summary.Substring(0, firstPeriod + 1);
                else
                    summary = summary.Substring(0, 237) + "...";
            }

            return new GameMetadataRecord
            {
                GameKey = gameKey,
                Genre = genre,
                ReleaseYear = year,
                Summary = summary.Trim()
            };
        }

        public static string InferGenreFromText(string extract, string title, string consoleTag)
        {
            // Keywords are matched as plain substrings of the extract and title together, and the
            // first rule that matches wins, so text mentioning both racing and role-playing is
            // labelled RPG / Adventure.
            string t = ((extract ?? "") + " " + (title ?? "")).ToLowerInvariant();
            if (t.Contains("role-playing") || t.Contains("rpg")) return "RPG / Adventure";
            if (t.Contains("platformer") || t.Contains("platform game")) return "Platformer";
            if (t.Contains("racing") || t.Contains("kart")) return "Racing";
            if (t.Contains("fighting game") || t.Contains("beat 'em up")) return "Fighting";
            if (t.Contains("first-person shooter") || t.Contains("shoot 'em up") || t.Contains("shooter")) return "Action";
            if (t.Contains("sports") || t.Contains("football") || t.Contains("soccer")) return "Sports";
            if (t.Contains("puzzle")) return "Puzzle";
            if (t.Contains("strategy") || t.Contains("simulation")) return "Strategy / Sim";
            // When no keyword matches, the result comes from GamingIdentityEngine.InferGenre,
            // using the title and console tag.
            return GamingIdentityEngine.InferGenre(title, consoleTag);
        }

        private static string ExtractJsonStringField(string json, string field)
        {
            if (string.IsNullOrEmpty(json)) return "";
            // Matches the first "field": "…" pair anywhere in the text, whatever its nesting,
            // allowing backslash-escaped characters inside the quotes.
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(
                json, "\"" + System.Text.RegularExpressions.Regex.Escape(field) + "\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"");
            if (!m.Success) return "";
            try { return System.Text.RegularExpressions.Regex.Unescape(m.Groups[1].Value); }
            catch { return m.Groups[1].Value; }
        }
    }
}

/*
 * Builds a game catalog for a store screen and downloads chosen entries. LoadCatalogAsync runs on
 * a thread-pool thread: it starts from a built-in list, appends Homebrew Hub search results for
 * two platforms, then passes each feed URL saved in saves/store_feeds.txt to
 * FetchUniversalCustomSource. That method picks a strategy from the URL's shape and the fetched
 * content: Internet Archive metadata, GitHub releases, a JSON catalog, direct file links in HTML,
 * WordPress REST posts, or same-host game pages. Every parser appends StoreGameItem entries to a
 * list the caller owns and guesses a console tag from the file extension or from keywords. Feed
 * edits, probing and downloads are separate entry points, and the async ones call back on a worker
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace LorvaRen
{
    /// <summary>
    /// Every member is static and no fields are shared. The only persisted state is the feed file
    /// under baseDir, which each feed method reads and then rewrites whole on every change.
    /// </summary>
    public static class HomebrewStoreClient
    {
        // ---------------- CUSTOM USER SOURCES ----------------
        private static string FeedsPath(string baseDir)
        {
            // The feed list is stored as <baseDir>/saves/store_feeds.txt with one URL per line.
            // The saves folder is created only by the methods that write the file.
            return Path.Combine(baseDir, "saves", "store_feeds.txt");
        }

        public static List<string> LoadCustomFeeds(string baseDir)
        {
            List<string> list = new List<string>();
            try
            {
                string path = FeedsPath(baseDir);
                if (File.Exists(path))
                {
                    string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                    foreach (string line in lines)
                    {
                        string t = line.Trim();
                        if (t.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                            t.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                        {
                            bool dup = false;
                            foreach (string existing in list)
                            {
                                if (string.Equals(existing, t, StringComparison.OrdinalIgnoreCase))
                                {
                                    dup = true;
                                    break;
                                }
                            }
                            if (!dup)
                            {
                                list.Add(t);
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            return list;
        }

        /// <summary>
        /// Normalizes the input first, so a bare 'host/list.json' is stored in its absolute https
        /// form. Invalid input, or a case-insensitive match with an existing entry, leaves the file
        /// untouched. All errors are swallowed, so the caller gets no signal of failure.
        /// </summary>
        public static void AddCustomFeed(string baseDir, string url)
        {
            try
            {
                string fixedUrl = NormalizeInputUrl(url);
                if (string.IsNullOrEmpty(fixedUrl))
                    return;

                // The list is reloaded from disk, so the write below holds the file's current
                // valid entries plus the new one. Lines that LoadCustomFeeds filters out, such as
                // non-http text or duplicates, are dropped from the file by this rewrite.
                List<string> feeds = LoadCustomFeeds(baseDir);
                foreach (string existing in feeds)
                {
                    if (string.Equals(existing, fixedUrl, StringComparison.OrdinalIgnoreCase))
                        return;
                }

                feeds.Add(fixedUrl);
                // This is needed on the first add, because WriteAllLines does not create missing
                // directories.
                Directory.CreateDirectory(Path.Combine(baseDir, "saves"));
                File.WriteAllLines(FeedsPath(baseDir), feeds.ToArray(), Encoding.UTF8);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Matches the trimmed input exactly, ignoring case, with no normalization. The caller must
        /// therefore pass the stored form, as returned by LoadCustomFeeds. Raw text such as a
        /// scheme-less host matches nothing and removes nothing. Errors are swallowed.
        /// </summary>
        public static void RemoveCustomFeed(string baseDir, string url)
        {
            try
            {
                string clean = (url ?? "").Trim();
                List<string> feeds = LoadCustomFeeds(baseDir);
                feeds.RemoveAll(delegate(string x) {
                    return string.Equals(x, clean, StringComparison.OrdinalIgnoreCase);
                });
                Directory.CreateDirectory(Path.Combine(baseDir, "saves"));
                // An emptied list deletes the file rather than leaving an empty one. Either way,
                // LoadCustomFeeds afterwards returns an empty list.
                if (feeds.Count == 0)
                {
                    string path = FeedsPath(baseDir);
                    if (File.Exists(path)) File.Delete(path);
                }
                else
                {
                    File.WriteAllLines(FeedsPath(baseDir), feeds.ToArray(), Encoding.UTF8);
                }
            }
            catch
            {
            }
        }

        // Normalize raw input from any user URL into a fully validated absolute URL
        public static string NormalizeInputUrl(string raw)
        {
            string input = (raw ?? "").Trim();
            if (string.IsNullOrEmpty(input)) return "";
            if (!input.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !input.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                input = "https://" + input;
            }
            Uri u;
            if (!Uri.TryCreate(input, UriKind.Absolute, out u)) return "";
            return u.AbsoluteUri;
        }

        /// <summary>
        /// Lets a URL be tested before it is saved. The fetch runs on a thread-pool thread into a
        /// throwaway list, and onDone receives a success flag, the item count and the diagnostic
        /// text. onDone runs on that worker thread, not on the caller's thread. Success means at
        /// least one item was parsed, not merely that the server responded.
        /// </summary>
        public static void ProbeCustomSourceAsync(string rawUrl, Action<bool, int, string> onDone)
        {
            ThreadPool.QueueUserWorkItem(delegate (object param0)
            {
                string fixedUrl = NormalizeInputUrl(rawUrl);
                if (string.IsNullOrEmpty(fixedUrl))
                {
                    if (onDone != null)
                        onDone(false, 0, Loc.L("Keçərli URL daxil edin (https://...).", "Enter a valid URL (https://...).", "Geçerli bir URL girin (https://...).", "Введите корректный URL (https://...).", "Introduce una URL válida (https://...)."));
                    return;
                }

                // A fresh list keeps the count passed to onDone limited to this one source,
                // because FetchUniversalCustomSource measures its additions from the list's
                // starting size.
                List<StoreGameItem> dest = new List<StoreGameItem>();
                string diagMsg;
                FetchUniversalCustomSource(fixedUrl, dest, out diagMsg);

                // When nothing was found, diagMsg still carries the reason: bot protection, an
                // HTTP status, no matching files, or an exception message.
                if (dest.Count > 0)
                {
                    if (onDone != null)
                        onDone(true, dest.Count, diagMsg);
                }
                else
                {
                    if (onDone != null)
                        onDone(false, 0, diagMsg);
                }
            });
        }

        /// <summary>
        /// Returns a new list on every call, so callers can add to it without affecting later
        /// calls. Unlike the parsers below, these entries do not set IsWebPageLink or
        /// IsCustomSource.
        /// </summary>
        public static List<StoreGameItem> GetCuratedOpenSourceGames()
        {
            // Built-in starter pack of open-source homebrew releases
            return new List<StoreGameItem>
            {
                new StoreGameItem
                {
                    // FileName becomes the saved file name in DownloadGameAsync, so each entry's
                    // FileName must stay a valid Windows file name.
                    Title = "Chroma Circuit",
                    ConsoleTag = "DC",
                    Description = "Open-source 3D neon arcade synth showcase for Sega Dreamcast (60 FPS HD).",
                    DownloadUrl = "https://github.com/sample-dev/dreamcast-homebrew/releases/download/continuous/chroma-circuit.cdi",
                    FileName = "Chroma Circuit (Dreamcast Homebrew).cdi",
                    SourceLabel = "Open Source",
                    SizeHint = "1.5 MB",
                    ScreenshotUrl = "https://catalog-art.example/assets/covers/chroma-circuit.jpg"
                },
                new StoreGameItem
                {
                    Title = "Gravity Wave",
                    ConsoleTag = "DC",
                    Description = "Open-source sci-fi arcade game for Sega Dreamcast.",
                    DownloadUrl = "https://github.com/sample-dev/dreamcast-homebrew/releases/download/continuous/gravity-wave.cdi",
                    FileName = "Gravity Wave (Dreamcast Homebrew).cdi",
                    SourceLabel = "Open Source",
                    SizeHint = "15.6 MB",
                    ScreenshotUrl = "https://catalog-art.example/assets/covers/gravity-wave.jpg"
                },
                new StoreGameItem
                {
                    Title = "Kaiju Lunch Break",
                    ConsoleTag = "DC",
                    Description = "Open-source monster action game built for Sega Dreamcast.",
                    DownloadUrl = "https://github.com/sample-dev/dreamcast-homebrew/releases/download/continuous/kaiju-lunch-break.cdi",
                    FileName = "Kaiju Lunch Break (Dreamcast Homebrew).cdi",
                    SourceLabel = "Open Source",
                    SizeHint = "69.1 MB",
                    ScreenshotUrl = "https://catalog-art.example/assets/covers/kaiju-lunch-break.jpg"
                },
                new StoreGameItem
                {
                    Title = "DreamKarts",
                    ConsoleTag = "DC",
                    Description = "Open-source 3D kart racer for Sega Dreamcast.",
                    DownloadUrl = "https://github.com/sample-dev/dreamcast-homebrew/releases/download/continuous/dreamkarts.cdi",
                    FileName = "DreamKarts (Dreamcast Homebrew).cdi",
                    SourceLabel = "Open Source",
                    SizeHint = "253 MB",
                    ScreenshotUrl = "https://catalog-art.example/assets/covers/dreamkarts.jpg"
                },
                new StoreGameItem
                {
                    Title = "N64 Controller Test",
                    ConsoleTag = "N64",
                    Description = "Open-source libdragon utility & input tester for Nintendo 64.",
                    DownloadUrl = "https://github.com/sample-tester/n64_controller_test/releases/download/build-202008190836/main.z64",
                    FileName = "N64 Controller Test.z64",
                    SourceLabel = "Open Source",
                    SizeHint = "2.0 MB",
                    ScreenshotUrl = "https://catalog-art.example/assets/covers/n64-controller-test.jpg"
                },
                new StoreGameItem
                {
                    Title = "PSP 3D Triangle Demo",
                    ConsoleTag = "PSP",
                    Description = "Official open-source PPSSPP OpenGL HD 3D GPU showcase.",
                    DownloadUrl = "https://raw.githubusercontent.com/sample-maintainer/pspautotests/master/tests/gpu/triangle/triangle.prx",
                    FileName = "PSP 3D Demo.prx",
                    SourceLabel = "Open Source",
                    SizeHint = "0.2 MB",
                    ScreenshotUrl = "https://catalog-art.example/assets/covers/psp-3d-triangle.jpg"
                }
            };
        }

        /// <summary>
        /// Assembles the full catalog on a thread-pool thread and hands it to onLoaded once, on
        /// that thread. The order is: built-in entries, then GBA, then GBC, then each saved feed in
        /// file order. Each source fails on its own, because the hub and custom fetches swallow
        /// their errors, so a dead feed adds nothing but the rest still load. No de-duplication is
        /// done across sources.
        /// </summary>
        public static void LoadCatalogAsync(string baseDir, Action<List<StoreGameItem>> onLoaded)
        {
            ThreadPool.QueueUserWorkItem(delegate (object param0)
            {
                List<StoreGameItem> result = new List<StoreGameItem>();

                // 1. Add curated open-source homebrew first
                result.AddRange(GetCuratedOpenSourceGames());

                try
                {
                    // This is a process-wide setting that restricts ServicePointManager
                    // connections made afterwards to TLS 1.2. It is wrapped in try because the
                    // assignment can throw on runtimes that do not support that protocol value.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }
                catch
                {
                }

                // 2. Homebrew Hub GBA database
                FetchHomebrewHubPlatform("GBA", "database-gba", "GBA", 24, result);

                // 3. Homebrew Hub GBC database
                FetchHomebrewHubPlatform("GBC", "database-gb", "GBC", 24, result);

                // 4. User Custom Catalog Links (feeds saved in the saves folder)
                List<string> customFeeds = LoadCustomFeeds(baseDir);
                // Feeds are fetched one after another, each with its own timeouts: 15 seconds for
                // the page, plus up to three 8-second WordPress probes. A long feed list therefore
                // delays onLoaded by the sum of these. The per-feed diagnostic message is
                // discarded here.
                foreach (string feedUrl in customFeeds)
                {
                    string diag;
                    FetchUniversalCustomSource(feedUrl, result, out diag);
                }

                if (onLoaded != null)
                    onLoaded(result);
            });
        }

        /// <summary>
        /// Queries the Homebrew Hub search endpoint for one platform and appends entries that have
        /// a slug, a title and a .gba, .gbc or .gb file name. apiPlat goes into the query, dbFolder
        /// builds the static file paths, and consoleTag labels the items. For example, ('GBC',
        /// 'database-gb', 'GBC') reads the GB folder but tags items GBC. Any error drops the rest
        /// of this platform but keeps items already added.
        /// </summary>
        private static void FetchHomebrewHubPlatform(string apiPlat, string dbFolder, string consoleTag, int count, List<StoreGameItem> dest)
        {
            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.Encoding = Encoding.UTF8;
                    wc.Headers.Add("User-Agent", "PlayBox/2.7");
                    string raw = wc.DownloadString("https://hh3.gbdev.io/api/search?platform=" + apiPlat + "&results=" + count);
                    // The response is not parsed as JSON. Instead it is cut just before each
                    // "slug" key. Part 0, the text before the first entry, is skipped, and each
                    // later part is searched for that entry's fields. This relies on an entry's
                    // other fields following its slug, because each part ends where the next slug
                    // begins.
                    string[] parts = Regex.Split(raw, "(?=\"slug\"\\s*:)");
                    for (int p = 1; p < parts.Length; p++)
                    {
                        string part = parts[p];
                        string slug = ExtractJsonStr(part, "slug");
                        string title = ExtractJsonStr(part, "title");
                        string desc = ExtractJsonStr(part, "description");
                        string dlFile = ExtractJsonStr(part, "filename");
                        // Entries without a slug, a title or a download file name are skipped
                        // rather than listed with nothing to download.
                        if (string.IsNullOrEmpty(slug) || string.IsNullOrEmpty(title) || string.IsNullOrEmpty(dlFile)) continue;
                        string ext = Path.GetExtension(dlFile).ToLowerInvariant();
                        if (ext != ".gba" && ext != ".gbc" && ext != ".gb") continue;

                        string imgUrl = "";
                        // Only the first screenshot name is used. The slug and the file name are
                        // escaped separately, so spaces or '#' in either stay inside their own
                        // path segment.
                        Match shotMatch = Regex.Match(part, "\"screenshots\"\\s*:\\s*\\[\\s*\"([^\"]+)\"");
                        if (shotMatch.Success && !string.IsNullOrEmpty(shotMatch.Groups[1].Value))
                        {
                            imgUrl = "https://hh3.gbdev.io/static/" + dbFolder + "/entries/" + Uri.EscapeDataString(slug) + "/" + Uri.EscapeDataString(shotMatch.Groups[1].Value);
                        }

                        // Runs of whitespace, including newlines in long descriptions, collapse to
                        // single spaces. An empty description gets a generic sentence naming the
                        // console tag.
                        string desc2 = string.IsNullOrEmpty(desc) ? "Free open-source " + consoleTag + " homebrew game." : Regex.Replace(desc, "\\s+", " ").Trim();
                        // FileName is the sanitized title plus the original extension. Two entries
                        // with the same title therefore map to the same local file.
                        dest.Add(new StoreGameItem()
                        {
                            Title = title,
                            ConsoleTag = consoleTag,
                            Description = desc2,
                            DownloadUrl = "https://hh3.gbdev.io/static/" + dbFolder + "/entries/" + Uri.EscapeDataString(slug) + "/" + Uri.EscapeDataString(dlFile),
                            FileName = SanitizeFileName(title) + ext,
                            SourceLabel = "Homebrew Hub",
                            SizeHint = "Free",
                            ScreenshotUrl = imgUrl
                        });
                    }
                }
            }
            catch
            {
            }
        }

        // ---------------- UNIVERSAL CUSTOM LINK FETCH & SMART SCRAPE ENGINE ----------------
        public static void FetchUniversalCustomSource(string rawUrl, List<StoreGameItem> dest, out string diagMsg)
        {
            // Sends one source URL to the first strategy that matches and appends results to dest.
            // diagMsg is assigned on every path, giving either the count added by this call or the
            // reason nothing was added. beforeCount lets each branch count only its own additions,
            // since dest may already hold items from other sources.
            diagMsg = "";
            int beforeCount = dest.Count;

            try
            {
                try
                {
                    // The protocol is set again here because the probe path calls this method
                    // directly, without going through LoadCatalogAsync.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }
                catch
                {
                }

                Uri startUri;
                // rawUrl is parsed as given, not normalized. Anything Uri cannot parse as absolute
                // stops here with a fixed message.
                if (!Uri.TryCreate(rawUrl, UriKind.Absolute, out startUri))
                {
                    diagMsg = "Invalid URL.";
                    return;
                }

                string hostName = startUri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? startUri.Host.Substring(4) : startUri.Host;

                // 1. Handle Archive.org Identifier or Link
                Match archiveMatch = Regex.Match(rawUrl, @"archive\.org/(?:details|download)/([^/?#]+)", RegexOptions.IgnoreCase);
                // The identifier is the path segment after /details/ or /download/. An item page
                // and a link to one file inside it therefore both load the whole item; for
                // example, '/download/some-item/file.zip' gives 'some-item'.
                if (archiveMatch.Success)
                {
                    string iaId = archiveMatch.Groups[1].Value;
                    FetchInternetArchiveItem(iaId, rawUrl, dest);
                    int added = dest.Count - beforeCount;
                    diagMsg = added > 0 ? added + " " + Loc.L("oyun əlavə olundu (Internet Archive).", "games loaded (Internet Archive).", "oyun eklendi (Internet Archive).", "игр добавлено (Internet Archive).", "juegos cargados (Internet Archive).") : Loc.L("Bu Archive.org linkində uyğun oyun faylı tapılmadı.", "No supported game files found in this Archive.org item.", "Bu Archive.org bağlantısında uygun oyun dosyası bulunamadı.", "Подходящие файлы игр не найдены.", "No se encontraron archivos compatibles.");
                    return;
                }

                // 2. Handle GitHub Repository or Release URLs
                Match ghMatch = Regex.Match(rawUrl, @"github\.com/([^/?#]+)/([^/?#]+)", RegexOptions.IgnoreCase);
                // Repository links go to the releases API. Direct release-asset links and .json
                // URLs fall through to the generic fetch below, so a single asset or a JSON
                // catalog hosted on GitHub is read as content. The first two segments after
                // github.com become owner and repo, so 'github.com/a/b/tree/main' uses a and b.
                if (ghMatch.Success && rawUrl.IndexOf("/releases/download/", StringComparison.OrdinalIgnoreCase) < 0 && !rawUrl.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                {
                    string owner = ghMatch.Groups[1].Value;
                    string repo = ghMatch.Groups[2].Value;
                    FetchGitHubRepoReleases(owner, repo, dest);
                    int added = dest.Count - beforeCount;
                    diagMsg = added > 0 ? added + " " + Loc.L("oyun GitHub Releases-dən əlavə olundu.", "games loaded from GitHub Releases.", "oyun GitHub Releases'den eklendi.", "игр загружено из GitHub Releases.", "juegos cargados de GitHub Releases.") : Loc.L("Bu GitHub repozitoriyasında uyğun oyun faylı tapılmadı.", "No game assets found in this GitHub repository.", "Bu GitHub deposunda oyun dosyası bulunamadı.", "Файлы игр в репозитории не найдены.", "No se encontraron archivos en este repositorio.");
                    return;
                }

                // 3. For Normal/Cloudflare Sites:
                string ct, content;
                int status;
                // This generic path makes one GET with a 15-second timeout and a 12 MB cap. status
                // stays 0 when no response arrived at all.
                content = HttpGetText(rawUrl, 15000, out ct, out status);

                // Block Cloudflare checks early
                if (status == 403 || status == 503 || (!string.IsNullOrEmpty(content) && (content.IndexOf("cf-turnstile", StringComparison.OrdinalIgnoreCase) >= 0 || content.IndexOf("Just a moment...", StringComparison.OrdinalIgnoreCase) >= 0 || content.IndexOf("Attention Required! | Cloudflare", StringComparison.OrdinalIgnoreCase) >= 0)))
                {
                    // A 403 or 503 status, or one of the listed challenge-page markers in the
                    // body, ends this attempt without adding anything. The message names the host
                    // and suggests a JSON catalog, an Internet Archive item or an open file
                    // directory instead.
                    diagMsg = Loc.L(
                        "Bu sayt (" + hostName + ") Cloudflare / anti-bot qoruması işlətdiyi üçün birbaşa avtomatik oxuma bloklanıb. Birbaşa işləməsi üçün açıq JSON kataloq (.json), Archive.org kolleksiyası və ya açıq HTTP fayl qovluğu linki əlavə edin.",
                        "This site (" + hostName + ") uses Cloudflare / anti-bot protection that blocks automated apps. Use a direct JSON catalog (.json), Archive.org collection, or open HTTP file directory URL.",
                        "Bu site (" + hostName + ") Cloudflare / bot koruması kullandığı için otomatik okuma engellendi. Doğrudan JSON kataloğu (.json), Archive.org veya açık HTTP dizini kullanın.",
                        "Этот сайт (" + hostName + ") защищён Cloudflare / антибот-системой. Используйте прямой JSON-каталог (.json), коллекцию Archive.org или открытую HTTP-папку.",
                        "Este sitio (" + hostName + ") usa protección Cloudflare / anti-bot. Usa un catálogo JSON (.json), Archive.org o directorio HTTP abierto.");
                    return;
                }

                // Empty content covers network errors, other non-success statuses and empty
                // bodies. The message shows the status, which is 0 when no response was received.
                if (string.IsNullOrEmpty(content))
                {
                    diagMsg = Loc.L("Mənbədən cavab alınmadı (HTTP " + status + ").", "Could not read source (HTTP " + status + ").", "Kaynaktan yanıt alınamadı (HTTP " + status + ").", "Не удалось прочитать источник (HTTP " + status + ").", "No se pudo leer la fuente (HTTP " + status + ").");
                    return;
                }

                string trimmed = content.TrimStart();
                // 3a. Detect JSON Catalog
                if (trimmed.StartsWith("{") || trimmed.StartsWith("[") || ct.IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // A body starting with '{' or '[' after leading whitespace, or a content type
                    // containing 'json', is parsed as a catalog even if that yields nothing. The
                    // HTML strategies below are then skipped.
                    ParseJsonCatalog(content, hostName, dest);
                    int added = dest.Count - beforeCount;
                    diagMsg = added > 0 ? added + " " + Loc.L("oyun JSON kataloqdan əlavə olundu.", "games loaded from JSON catalog.", "oyun JSON kataloğundan eklendi.", "игр загружено из JSON-каталога.", "juegos cargados del catálogo JSON.") : Loc.L("JSON faylında uyğun oyun linki tapılmadı.", "No compatible game links found in JSON.", "JSON dosyasında uygun oyun bağlantısı bulunamadı.", "Совместимые ссылки в JSON не найдены.", "No se encontraron enlaces compatibles en el JSON.");
                    return;
                }

                // 3b. Smart HTML Scraper (Extract direct .zip, .7z, .chd, .gba links & JS portal cards)
                ParseDirectHtmlRomLinks(content, startUri, hostName, dest);
                // Direct file links take priority: if any were found, the WordPress and page-card
                // fallbacks are not tried.
                if (dest.Count > beforeCount)
                {
                    int added = dest.Count - beforeCount;
                    diagMsg = added + " " + Loc.L("birbaşa endirilə bilən oyun tapıldı.", "direct-download games found.", "doğrudan indirilebilir oyun bulundu.", "игр с прямой загрузкой найдено.", "juegos de descarga directa encontrados.");
                    return;
                }

                // 3c. No direct .zip files found? Try to discover WordPress REST JSON API
                if (startUri.AbsolutePath == "/" || string.IsNullOrEmpty(startUri.AbsolutePath))
                {
                    string origin = startUri.Scheme + "://" + startUri.Authority;
                    TryFetchWordPressCatalog(origin, hostName, dest);
                }

                // 3d. No direct files? Parse read-more JS cards (e.g. /roms/game-slug/)
                if (dest.Count == beforeCount)
                {
                    // Page cards are scanned only when no earlier step, WordPress included, added
                    // anything. A site therefore never contributes both post links and page-card
                    // links.
                    ParseWebPortalCatalogCards(content, startUri, hostName, dest);
                }

                int finalCount = dest.Count - beforeCount;
                diagMsg = finalCount > 0 ? finalCount + " " + Loc.L("oyun kataloqa əlavə olundu (" + hostName + ").", "games added to catalog (" + hostName + ").", "oyun kataloğa eklendi (" + hostName + ").", "игр добавлено в каталог (" + hostName + ").", "juegos añadidos al catálogo (" + hostName + ").") : Loc.L("Bu səhifədə açıq oyun kataloqu və ya birbaşa ROM linki tapılmadı.", "No open game catalog or direct ROM links found on this page.", "Bu sayfada açık oyun kataloğu veya doğrudan ROM bağlantısı bulunamadı.", "Открытый каталог игр или прямые ссылки не найдены.", "No se encontró catálogo abierto ni enlaces directos.");
            }
            catch (Exception ex)
            {
                // Unexpected exceptions become the diagnostic text. Items added before the throw
                // stay in dest.
                diagMsg = ex.Message;
            }
        }

        // ---------------- HTTP FETCH HELPERS ----------------
        private static string HttpGetText(string url, int timeoutMs, out string contentType, out int statusCode)
        {
            // Returns the body decoded as UTF-8, whatever charset the server declares, or an empty
            // string on any failure. statusCode is set as follows: the response status on success;
            // the error response's status for HTTP errors such as 404; 0 when no response arrived,
            // as with DNS failures or timeouts.
            contentType = "";
            statusCode = 0;
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.UserAgent = "PlayBox-CatalogReader/2.7";
                req.Accept = "application/json, text/html, application/xhtml+xml, application/xml;q=0.9, */*;q=0.8";
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                // gzip and deflate response bodies are decompressed before they are read below.
                req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    statusCode = (int)resp.StatusCode;
                    contentType = resp.ContentType ?? "";
                    using (Stream s = resp.GetResponseStream())
                    {
                        using (MemoryStream ms = new MemoryStream())
                        {
                            byte[] buf = new byte[32768];
                            int n;
                            // Reading stops once at least 12 MB (12,582,912 bytes) are buffered.
                            // The last 32 KB chunk can push the total slightly over that, and the
                            // truncated text is still returned and parsed.
                            int maxBytes = 12 * 1024 * 1024; // 12MB safety limit
                            while (s != null && (n = s.Read(buf, 0, buf.Length)) > 0)
                            {
                                ms.Write(buf, 0, n);
                                if (ms.Length >= maxBytes) break;
                            }
                            // If the cap splits a multi-byte character, the decoded text ends in a
                            // replacement character.
                            return Encoding.UTF8.GetString(ms.ToArray());
                        }
                    }
                }
            }
            catch (WebException webEx)
            {
                // GetResponse throws WebException for 4xx and 5xx statuses. The response attached
                // to the exception supplies the code, which lets callers tell 403/503 apart from a
                // network failure.
                HttpWebResponse errResp = webEx.Response as HttpWebResponse;
                if (errResp != null)
                {
                    statusCode = (int)errResp.StatusCode;
                }
                return "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Reads an Internet Archive item's metadata JSON and appends one entry per file whose
        /// extension IsDirectStoreRomExtension accepts, up to 1500 entries. It returns without
        /// adding anything when the request fails or the metadata has no "files" key.
        /// </summary>
        private static void FetchInternetArchiveItem(string iaId, string sourceUrl, List<StoreGameItem> dest)
        {
            string ct; int st;
            string meta = HttpGetText("https://archive.org/metadata/" + Uri.EscapeDataString(iaId), 15000, out ct, out st);
            if (string.IsNullOrEmpty(meta)) return;

            string itemTitle = ExtractJsonStr(meta, "title");
            // The item-level console guess uses the identifier, the item title and the user's URL.
            // It is used below when a file's own name and extension give no console.
            string itemConsole = InferConsoleTag(iaId + " " + itemTitle + " " + sourceUrl, "");
            string iaImage = "https://archive.org/services/img/" + Uri.EscapeDataString(iaId);

            int filesIdx = meta.IndexOf("\"files\"", StringComparison.OrdinalIgnoreCase);
            if (filesIdx < 0) return;
            // Everything after the first "files" key is split at each '{', so each segment starts
            // at an object inside the files list. Segments without a "name" string are skipped.
            string filesJson = meta.Substring(filesIdx);
            string[] entries = Regex.Split(filesJson, "\\{");

            int matched = 0;
            for (int i = 1; i < entries.Length && matched < 1500; i++)
            {
                string seg = entries[i];
                string fName = ExtractJsonStr(seg, "name");
                // The archive's own _meta.xml and _files.xml listings are skipped before the
                // extension check.
                if (string.IsNullOrEmpty(fName) || fName.EndsWith("_meta.xml") || fName.EndsWith("_files.xml")) continue;
                string ext = Path.GetExtension(fName).ToLowerInvariant();
                if (!IsDirectStoreRomExtension(ext)) continue;
                // A missing or non-numeric size parses as 0, which FormatByteSize turns into an
                // empty size hint.
                long sz = 0; long.TryParse(ExtractJsonStr(seg, "size"), out sz);
                string sizeStr = FormatByteSize(sz);
                string titleBase = Path.GetFileNameWithoutExtension(fName);
                string resTitle = CleanDisplayTitle(titleBase);
                string resConsole = InferConsoleTag(fName + " " + iaId + " " + itemTitle, ext);
                // The console comes from the file's own tag, then the item-level tag, then GBA.
                // Files in an item with no console keywords are therefore shown as GBA.
                if (resConsole == "ROM") resConsole = itemConsole != "ROM" ? itemConsole : "GBA";

                // Each '/'-separated part of the file name is escaped on its own, so files in
                // subfolders keep their folder structure in the URL. For example, 'Disc
                // 1/game.iso' becomes 'Disc%201/game.iso'.
                string directLink = "https://archive.org/download/" + Uri.EscapeDataString(iaId) + "/" + EscapeUrlPathPreservingSlashes(fName);
                // The saved file name uses only the last path part. Files with the same name in
                // different subfolders of one item therefore map to the same local file.
                dest.Add(new StoreGameItem
                {
                    Title = resTitle, ConsoleTag = resConsole,
                    Description = string.IsNullOrEmpty(itemTitle) ? "Internet Archive Collection" : itemTitle,
                    DownloadUrl = directLink, FileName = SanitizeFileName(Path.GetFileName(fName)),
                    SourceLabel = "Archive.org", SizeHint = sizeStr, ScreenshotUrl = iaImage,
                    IsWebPageLink = false, IsCustomSource = true
                });
                matched++;
            }
        }

        /// <summary>
        /// Lists assets from the repository's ten most recent releases through the public GitHub
        /// API. It appends one entry per asset with a supported extension. No authentication header
        /// is sent, and a failed request returns without adding anything.
        /// </summary>
        private static void FetchGitHubRepoReleases(string owner, string repo, List<StoreGameItem> dest)
        {
            string ct; int st;
            string releases = HttpGetText("https://api.github.com/repos/" + owner + "/" + repo + "/releases?per_page=10", 12000, out ct, out st);
            if (string.IsNullOrEmpty(releases)) return;

            // Asset URLs come straight from every browser_download_url string in the response. The
            // same file name in several releases therefore produces several entries.
            MatchCollection matches = Regex.Matches(releases, "\"browser_download_url\"\\s*:\\s*\"([^\"]+)\"");
            foreach (Match m in matches)
            {
                string assetUrl = m.Groups[1].Value;
                string ext = Path.GetExtension(assetUrl).ToLowerInvariant();
                if (IsDirectStoreRomExtension(ext))
                {
                    // Path.GetFileName here takes the last segment of the URL text. It is then
                    // unescaped, so '%20' appears as a space in the title and the file name.
                    string fName = Uri.UnescapeDataString(Path.GetFileName(assetUrl) ?? "game" + ext);
                    string resConsole = InferConsoleTag(repo + " " + fName, ext);
                    // A tag of ROM (no extension or keyword match) becomes GBA. A .zip asset whose
                    // repo and file names carry no console keyword is therefore listed as GBA.
                    if (resConsole == "ROM") resConsole = "GBA";
                    dest.Add(new StoreGameItem
                    {
                        Title = CleanDisplayTitle(Path.GetFileNameWithoutExtension(fName)),
                        ConsoleTag = resConsole,
                        Description = owner + "/" + repo + " (GitHub Release)",
                        DownloadUrl = assetUrl,
                        FileName = SanitizeFileName(fName),
                        SourceLabel = "GitHub",
                        SizeHint = ext.TrimStart('.').ToUpperInvariant(),
                        IsWebPageLink = false, IsCustomSource = true
                    });
                }
            }
        }

        /// <summary>
        /// Reads a loosely structured JSON catalog without a JSON parser. The text is split at
        /// every '{', each segment is treated as a possible game object, and the first matching
        /// string is taken for each key. A segment needs a title (or name) and an http/https URL
        /// taken from url, downloadUrl or a uris array. At most 3000 entries are added.
        /// </summary>
        private static void ParseJsonCatalog(string json, string hostName, List<StoreGameItem> dest)
        {
            // The catalog name is the first 'name' string within the first 600 characters, falling
            // back to the host. It labels every entry's source and fills in as the description
            // when an entry has none. If the first game object's own name falls inside that
            // window, it becomes the catalog name.
            string catalogName = ExtractJsonStr(json.Substring(0, Math.Min(json.Length, 600)), "name");
            if (string.IsNullOrEmpty(catalogName)) catalogName = hostName;

            string[] parts = Regex.Split(json, "\\{");
            int count = 0;
            for (int i = 1; i < parts.Length && count < 3000; i++)
            {
                string seg = parts[i];
                string gTitle = ExtractJsonStr(seg, "title");
                if (string.IsNullOrEmpty(gTitle)) gTitle = ExtractJsonStr(seg, "name");
                if (string.IsNullOrEmpty(gTitle)) continue;

                string gUrl = ExtractJsonStr(seg, "url");
                if (string.IsNullOrEmpty(gUrl)) gUrl = ExtractJsonStr(seg, "downloadUrl");
                if (string.IsNullOrEmpty(gUrl))
                {
                    // For a uris array, the loop keeps the last URL unless it meets a direct-file
                    // URL earlier, which ends the scan. For example, [page, file.zip, mirror]
                    // picks file.zip, while [page, mirror] picks mirror.
                    Match touch = Regex.Match(seg, "\"uris\"\\s*:\\s*\\[([^\\]]+)\\]");
                    if (touch.Success)
                    {
                        MatchCollection uriMatches = Regex.Matches(touch.Groups[1].Value, "\"(https?://[^\"]+)\"");
                        foreach (Match um in uriMatches)
                        {
                            // Regex.Unescape undoes JSON escapes such as '\/' before the URL is
                            // used.
                            string u = Regex.Unescape(um.Groups[1].Value);
                            gUrl = u;
                            if (IsDirectRomUrl(u)) break;
                        }
                    }
                }

                if (string.IsNullOrEmpty(gUrl)) continue;
                if (!(gUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || gUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))) continue;

                // Entries whose URL path lacks a supported extension are kept as web-page links
                // rather than dropped.
                bool isDownloadable = IsDirectRomUrl(gUrl);
                string ext = "";
                try { ext = Path.GetExtension(new Uri(gUrl).AbsolutePath).ToLowerInvariant(); } catch { }
                string gConsole = ExtractJsonStr(seg, "console");
                if (string.IsNullOrEmpty(gConsole)) gConsole = InferConsoleTag(gTitle + " " + catalogName + " " + gUrl, ext);
                // In this catalog path an unrecognized console becomes PC, whereas the other
                // parsers fall back to GBA or GAME.
                if (gConsole == "ROM") gConsole = "PC";

                string gFile = ExtractJsonStr(seg, "filename");
                if (string.IsNullOrEmpty(gFile))
                {
                    if (isDownloadable)
                    {
                        try { gFile = Uri.UnescapeDataString(Path.GetFileName(new Uri(gUrl).AbsolutePath)); } catch { }
                    }
                    // The file name fallback is the sanitized title plus the URL's extension, or
                    // '.url' when the path has none. For example, a title 'My Game' with a page
                    // URL gives 'My Game.url'.
                    if (string.IsNullOrEmpty(gFile)) gFile = SanitizeFileName(gTitle) + (string.IsNullOrEmpty(ext) ? ".url" : ext);
                }

                string gDesc = ExtractJsonStr(seg, "desc");
                if (string.IsNullOrEmpty(gDesc)) gDesc = ExtractJsonStr(seg, "description");
                string resDesc = string.IsNullOrEmpty(gDesc) ? catalogName : Regex.Replace(gDesc, "\\s+", " ").Trim();

                string gSize = ExtractJsonStr(seg, "size");
                if (string.IsNullOrEmpty(gSize)) gSize = ExtractJsonStr(seg, "fileSize");

                string gImage = ExtractJsonStr(seg, "image");
                if (string.IsNullOrEmpty(gImage)) gImage = ExtractJsonStr(seg, "cover");
                if (string.IsNullOrEmpty(gImage)) gImage = ExtractJsonStr(seg, "thumbnail");

                // ConsoleTag is upper-cased, so an explicit 'gba' in the catalog becomes 'GBA',
                // the same form InferConsoleTag returns.
                dest.Add(new StoreGameItem
                {
                    Title = CleanDisplayTitle(gTitle),
                    ConsoleTag = gConsole.ToUpperInvariant(),
                    Description = resDesc,
                    DownloadUrl = gUrl,
                    FileName = SanitizeFileName(gFile),
                    SourceLabel = catalogName,
                    SizeHint = gSize,
                    ScreenshotUrl = gImage,
                    IsWebPageLink = !isDownloadable,
                    IsCustomSource = true
                });
                count++;
            }
        }

        /// <summary>
        /// Scans anchor tags for links to files with a supported extension, resolves each href
        /// against the page URL, and appends up to 2000 distinct absolute URLs. The href pattern
        /// cannot contain '#' or '?', so links carrying a query or fragment are not matched. Link
        /// text may include nested markup, which StripHtml removes.
        /// </summary>
        private static void ParseDirectHtmlRomLinks(string html, Uri baseUri, string hostName, List<StoreGameItem> dest)
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            MatchCollection anchors = Regex.Matches(html, "<a\\s+[^>]*href\\s*=\\s*[\"']([^\"'#?]+)[\"'][^>]*>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            int found = 0;
            foreach (Match a in anchors)
            {
                if (found >= 2000) break;
                string href = WebUtility.HtmlDecode(a.Groups[1].Value.Trim());
                // Parent and current-directory entries and folder links ending in '/' are skipped.
                // These are common in open file-directory listings.
                if (string.IsNullOrEmpty(href) || href == "../" || href == "./" || href.EndsWith("/")) continue;

                Uri fullUri;
                // Relative hrefs resolve against baseUri, so 'game.zip' on a page under /files/
                // gives /files/game.zip. Links such as mailto: then fail the scheme check.
                if (!Uri.TryCreate(baseUri, href, out fullUri)) continue;
                if (fullUri.Scheme != "http" && fullUri.Scheme != "https") continue;

                string path = fullUri.AbsolutePath;
                string ext = Path.GetExtension(path).ToLowerInvariant();
                if (!IsDirectStoreRomExtension(ext)) continue;
                // De-duplication uses the absolute URL, ignoring case, so relative and absolute
                // links to the same file count once.
                if (seen.Contains(fullUri.AbsoluteUri)) continue;
                seen.Add(fullUri.AbsoluteUri);

                string fileName = Uri.UnescapeDataString(Path.GetFileName(path) ?? "");
                if (string.IsNullOrEmpty(fileName)) continue;

                string linkText = StripHtml(a.Groups[2].Value);
                // Link text is used as the title unless it is at most two characters or just
                // "Download". A trailing copy of the file's extension, such as ".zip", is stripped
                // from text that repeats the file name.
                string gameTitle = !string.IsNullOrEmpty(linkText) && linkText.Length > 2 && !linkText.Equals("Download", StringComparison.OrdinalIgnoreCase)
                    ? (linkText.EndsWith(ext, StringComparison.OrdinalIgnoreCase) ? linkText.Substring(0, linkText.Length - ext.Length) : linkText)
                    : Path.GetFileNameWithoutExtension(fileName);
                // The console guess uses the URL path and the file name. An unmatched result
                // becomes GBA.
                string gameConsole = InferConsoleTag(path + " " + fileName, ext);
                if (gameConsole == "ROM") gameConsole = "GBA";

                // The description and the size hint show the extension upper-cased without its
                // dot, so '.chd' appears as 'CHD'.
                dest.Add(new StoreGameItem
                {
                    Title = CleanDisplayTitle(gameTitle),
                    ConsoleTag = gameConsole,
                    Description = hostName + " • Direct File (" + ext.TrimStart('.').ToUpperInvariant() + ")",
                    DownloadUrl = fullUri.AbsoluteUri,
                    FileName = SanitizeFileName(fileName),
                    SourceLabel = hostName,
                    SizeHint = ext.TrimStart('.').ToUpperInvariant(),
                    IsWebPageLink = false,
                    IsCustomSource = true
                });
                found++;
            }
        }

        /// <summary>
        /// Probes three WordPress REST routes in order: the 'roms' and 'games' post types, then
        /// ordinary posts. It stops after the first route that adds at least one entry. Each entry
        /// links to its post page, so it is marked as a web-page link with a '.web' file name. Each
        /// probe has an 8-second timeout.
        /// </summary>
        private static void TryFetchWordPressCatalog(string origin, string hostName, List<StoreGameItem> dest)
        {
            string[] endpoints = new string[] {
                origin + "/wp-json/wp/v2/roms?per_page=48&_embed",
                origin + "/wp-json/wp/v2/games?per_page=48&_embed",
                origin + "/wp-json/wp/v2/posts?per_page=40&_embed"
            };

            string ct; int st;
            foreach (string ep in endpoints)
            {
                string wpRaw = HttpGetText(ep, 8000, out ct, out st);
                // A route counts only with status 200 and a body starting with '['. Error objects
                // and HTML pages fall through to the next route.
                if (st == 200 && !string.IsNullOrEmpty(wpRaw) && wpRaw.TrimStart().StartsWith("["))
                {
                    // Each part begins at a '{' followed by an "id" key. Part 0, which holds the
                    // opening '[', is skipped.
                    string[] objects = Regex.Split(wpRaw, "(?=\\{\\s*\"id\"\\s*:)");
                    int addedBefore = dest.Count;
                    for (int i = 1; i < objects.Length; i++)
                    {
                        string obj = objects[i];
                        string link = ExtractJsonStr(obj, "link");
                        // The title is read from title.rendered, unescaped from JSON and then
                        // HTML-decoded, so a numeric entity such as '&#8217;' becomes the
                        // typographic apostrophe.
                        Match titleM = Regex.Match(obj, "\"title\"\\s*:\\s*\\{\\s*\"rendered\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
                        string postTitle = titleM.Success ? WebUtility.HtmlDecode(Regex.Unescape(titleM.Groups[1].Value)) : "";
                        if (!string.IsNullOrEmpty(link) && !string.IsNullOrEmpty(postTitle))
                        {
                            string imgUrl = "";
                            // The first source_url in the part becomes the cover image. With
                            // _embed, this is where embedded media URLs appear.
                            Match imgM = Regex.Match(obj, "\"source_url\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
                            if (imgM.Success) imgUrl = Regex.Unescape(imgM.Groups[1].Value);

                            string gc = InferConsoleTag(link + " " + postTitle, "");
                            // A post with no console keyword in its link or title is tagged GAME.
                            if (gc == "ROM") gc = "GAME";
                            dest.Add(new StoreGameItem
                            {
                                Title = CleanDisplayTitle(StripHtml(postTitle)),
                                ConsoleTag = gc,
                                Description = hostName + " (Web Catalog)",
                                DownloadUrl = link,
                                FileName = SanitizeFileName(CleanDisplayTitle(StripHtml(postTitle))) + ".web",
                                SourceLabel = hostName,
                                SizeHint = "WEB",
                                ScreenshotUrl = imgUrl,
                                IsWebPageLink = true,
                                IsCustomSource = true
                            });
                        }
                    }
                    if (dest.Count > addedBefore) break;
                }
            }
        }

        /// <summary>
        /// Fallback for sites without direct file links. It collects same-host links whose path
        /// looks like a single game page and lists up to 200 as web-page entries. The title comes
        /// from the link text or an image's alt text, and the cover from an image attribute inside
        /// the anchor.
        /// </summary>
        private static void ParseWebPortalCatalogCards(string html, Uri baseUri, string hostName, List<StoreGameItem> dest)
        {
            HashSet<string> seenLinks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            MatchCollection anchors = Regex.Matches(html, "<a\\s+[^>]*href\\s*=\\s*[\"']([^\"'#]+)[\"'][^>]*>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            int found = 0;
            foreach (Match a in anchors)
            {
                if (found >= 200) break;
                string href = WebUtility.HtmlDecode(a.Groups[1].Value.Trim());
                Uri fullUri;
                if (!Uri.TryCreate(baseUri, href, out fullUri)) continue;
                if (!string.Equals(fullUri.Host, baseUri.Host, StringComparison.OrdinalIgnoreCase)) continue;

                string pathLow = fullUri.AbsolutePath.ToLowerInvariant();
                // A game link needs a game-like folder (/roms/, /rom/, /games/, /game/, /isos/ or
                // /vault/) and at least two path segments. It must not be a listing, pagination,
                // taxonomy, author or account page. For example, /roms/gba/some-title/ passes,
                // while /roms/ and /roms/page/2/ do not.
                bool isGameLink = (pathLow.Contains("/roms/") || pathLow.Contains("/rom/") || pathLow.Contains("/games/") || pathLow.Contains("/game/") || pathLow.Contains("/isos/") || pathLow.Contains("/vault/")) &&
                                  !pathLow.EndsWith("/roms/") && !pathLow.EndsWith("/games/") && !pathLow.Contains("/page/") &&
                                  !pathLow.Contains("/category/") && !pathLow.Contains("/tag/") && !pathLow.Contains("/author/") &&
                                  !pathLow.Contains("/login") && !pathLow.Contains("/register") &&
                                  pathLow.Trim('/').Split('/').Length >= 2;

                // A URL is added to seenLinks only once it yields a title. A later anchor to the
                // same page can therefore still supply it, for example a text link after an
                // image-only card with no alt text.
                if (!isGameLink || seenLinks.Contains(fullUri.AbsoluteUri)) continue;

                string innerHtml = a.Groups[2].Value;
                string gameImg = "";
                // Uses whichever of data-src, data-lazy-src or src comes first in the anchor's
                // inner markup. Inline data: URIs are rejected.
                Match imgM = Regex.Match(innerHtml, "(?:data-src|data-lazy-src|src)\\s*=\\s*[\"']([^\"']+)[\"']", RegexOptions.IgnoreCase);
                if (imgM.Success)
                {
                    Uri imgUri;
                    if (Uri.TryCreate(baseUri, WebUtility.HtmlDecode(imgM.Groups[1].Value), out imgUri) && !imgUri.AbsoluteUri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                    {
                        gameImg = imgUri.AbsoluteUri;
                    }
                }

                string gameTitle = StripHtml(innerHtml);
                if (string.IsNullOrEmpty(gameTitle))
                {
                    Match altM = Regex.Match(innerHtml, "alt\\s*=\\s*[\"']([^\"']+)[\"']", RegexOptions.IgnoreCase);
                    if (altM.Success) gameTitle = WebUtility.HtmlDecode(altM.Groups[1].Value);
                }

                // Titles shorter than two characters are dropped, and such a link may still be
                // picked up from a later anchor.
                if (!string.IsNullOrEmpty(gameTitle) && gameTitle.Length >= 2)
                {
                    seenLinks.Add(fullUri.AbsoluteUri);
                    string gc = InferConsoleTag(fullUri.AbsolutePath + " " + gameTitle, "");
                    if (gc == "ROM") gc = "GAME";
                    dest.Add(new StoreGameItem
                    {
                        Title = CleanDisplayTitle(gameTitle),
                        ConsoleTag = gc,
                        Description = hostName + " (Web Page)",
                        DownloadUrl = fullUri.AbsoluteUri,
                        FileName = SanitizeFileName(CleanDisplayTitle(gameTitle)) + ".web",
                        SourceLabel = hostName,
                        SizeHint = "WEB",
                        ScreenshotUrl = gameImg,
                        IsWebPageLink = true,
                        IsCustomSource = true
                    });
                    found++;
                }
            }
        }

        /// <summary>
        /// A single allow-list of archive, disc-image and cartridge extensions, used by every
        /// parser that decides whether a link is a downloadable file. ext must include the leading
        /// dot, as Path.GetExtension returns it. The comparison ignores case, and null or empty
        /// gives false.
        /// </summary>
        public static bool IsDirectStoreRomExtension(string ext)
        {
            if (string.IsNullOrEmpty(ext)) return false;
            ext = ext.ToLowerInvariant();
            return ext == ".zip" || ext == ".7z" || ext == ".chd" || ext == ".iso" || ext == ".rvz" ||
                   ext == ".gba" || ext == ".gbc" || ext == ".gb" || ext == ".nes" || ext == ".sfc" || ext == ".smc" ||
                   ext == ".nds" || ext == ".dsi" || ext == ".3ds" || ext == ".cci" || ext == ".cxi" || ext == ".cia" ||
                   ext == ".nsp" || ext == ".xci" || ext == ".pbp" || ext == ".cso" || ext == ".zso" ||
                   ext == ".z64" || ext == ".n64" || ext == ".v64" || ext == ".cdi" || ext == ".gdi" || ext == ".gcm" || ext == ".wbfs" ||
                   ext == ".wua" || ext == ".wux" || ext == ".rpx" || ext == ".xex" || ext == ".zar" ||
                   ext == ".pkg" || ext == ".vpk" || ext == ".xiso" ||
                   ext == ".md" || ext == ".gen" || ext == ".32x" || ext == ".sms" || ext == ".gg" || ext == ".pce" ||
                   ext == ".a26" || ext == ".lnx" || ext == ".ngp" || ext == ".ngc" || ext == ".ws" || ext == ".wsc" ||
                   ext == ".cue" || ext == ".bin" || ext == ".prx" || ext == ".elf";
        }

        /// <summary>
        /// Checks only the extension of the URL's path, so a query string does not change the
        /// result; '/g.zip?dl=1' counts. Malformed or relative URLs give false.
        /// </summary>
        private static bool IsDirectRomUrl(string url)
        {
            try
            {
                Uri u = new Uri(url);
                string p = u.AbsolutePath;
                return IsDirectStoreRomExtension(Path.GetExtension(p));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Guesses a console tag from the extension first, then from keywords in context. 'ROM'
        /// means no match, and each caller maps it to its own default: GBA, PC or GAME. Extensions
        /// used by many systems, such as .zip, .iso, .bin and .chd, have no entry here, so they
        /// always go to the keyword search.
        /// </summary>
        public static string InferConsoleTag(string context, string ext)
        {
            string e = (ext ?? "").ToLowerInvariant();
            if (e == ".gba") return "GBA";
            if (e == ".gbc" || e == ".gb") return "GBC";
            if (e == ".nes") return "NES";
            if (e == ".sfc" || e == ".smc") return "SNES";
            if (e == ".nds" || e == ".dsi") return "NDS";
            if (e == ".3ds" || e == ".cci" || e == ".cxi" || e == ".cia") return "3DS";
            if (e == ".z64" || e == ".n64" || e == ".v64") return "N64";
            if (e == ".nsp" || e == ".xci") return "SWITCH";
            if (e == ".wua" || e == ".wux" || e == ".rpx") return "WIIU";
            if (e == ".wbfs") return "WII";
            if (e == ".gcm") return "GC";
            if (e == ".cdi" || e == ".gdi") return "DC";
            if (e == ".vpk") return "PSVITA";
            if (e == ".cso" || e == ".prx") return "PSP";
            if (e == ".xex") return "X360";
            if (e == ".xiso") return "XBOX";
            if (e == ".md" || e == ".gen" || e == ".32x") return "SEGA";
            if (e == ".sms" || e == ".gg") return "SMS";
            if (e == ".pce") return "PCE";

            // The context is padded with spaces and lowercased, and '-', '_' and '/' become
            // spaces, so short tokens such as ' ps2 ' match only as whole words. For example,
            // 'roms/ps2/game_name.iso' contains ' ps2 '.
            string c = (" " + (context ?? "") + " ").ToLowerInvariant().Replace('-', ' ').Replace('_', ' ').Replace('/', ' ');
            // Checks run top to bottom and the first match wins, so specific names come before the
            // shorter ones they contain. 'gameboy advance' hits GBA before the bare 'gameboy' test
            // for GBC, 'wii u' is tested before ' wii ', and 'xbox 360' before 'xbox'. Unpadded
            // tests such as 'switch' or 'arcade' also match inside longer words.
            if (c.Contains(" ps4 ") || c.Contains("playstation 4") || c.Contains("shadps4") || c.Contains("cusa")) return "PS4";
            if (c.Contains(" ps3 ") || c.Contains("playstation 3") || c.Contains("rpcs3")) return "PS3";
            if (c.Contains(" ps2 ") || c.Contains("playstation 2") || c.Contains("pcsx2")) return "PS2";
            if (c.Contains(" psp ") || c.Contains("playstation portable")) return "PSP";
            if (c.Contains(" vita ") || c.Contains("psvita") || c.Contains("ps vita")) return "PSVITA";
            if (c.Contains(" ps1 ") || c.Contains(" psx ") || c.Contains("playstation 1")) return "PS1";
            if (c.Contains("switch") || c.Contains("ryujinx")) return "SWITCH";
            if (c.Contains("wii u") || c.Contains("wiiu") || c.Contains("cemu")) return "WIIU";
            if (c.Contains("gamecube") || c.Contains(" ngc ")) return "GC";
            if (c.Contains(" wii ")) return "WII";
            if (c.Contains(" 3ds ") || c.Contains("nintendo 3ds")) return "3DS";
            if (c.Contains(" nds ") || c.Contains("nintendo ds")) return "NDS";
            if (c.Contains(" gba ") || c.Contains("game boy advance") || c.Contains("gameboy advance")) return "GBA";
            if (c.Contains(" gbc ") || c.Contains("game boy color") || c.Contains("gameboy")) return "GBC";
            if (c.Contains(" snes ") || c.Contains("super nintendo") || c.Contains("super famicom")) return "SNES";
            if (c.Contains(" nes ") || c.Contains("famicom")) return "NES";
            if (c.Contains(" n64 ") || c.Contains("nintendo 64")) return "N64";
            if (c.Contains("dreamcast")) return "DC";
            if (c.Contains("xbox 360") || c.Contains("x360")) return "X360";
            if (c.Contains("xbox")) return "XBOX";
            if (c.Contains("genesis") || c.Contains("mega drive") || c.Contains("megadrive")) return "SEGA";
            if (c.Contains("arcade") || c.Contains("mame") || c.Contains("fbneo") || c.Contains("neogeo")) return "ARC";
            return "ROM";
        }

        /// <summary>
        /// Escapes each '/'-separated segment with EscapeDataString and rejoins them with '/'.
        /// Separators survive, while spaces, '#', '?' and '%' inside names are escaped. Null gives
        /// an empty string.
        /// </summary>
        private static string EscapeUrlPathPreservingSlashes(string path)
        {
            string[] segs = (path ?? "").Split('/');
            for (int i = 0; i < segs.Length; i++)
            {
                segs[i] = Uri.EscapeDataString(segs[i]);
            }
            return string.Join("/", segs);
        }

        /// <summary>
        /// Uses binary units: one decimal for MB and GB, and whole KB below 1 MiB with a floor of 1
        /// KB. Zero or negative gives an empty string. For example, 500 bytes gives '1 KB' and
        /// 1,572,864 bytes gives '1.5 MB'. string.Format uses the current culture, so the decimal
        /// separator may be a comma.
        /// </summary>
        private static string FormatByteSize(long bytes)
        {
            if (bytes <= 0) return "";
            if (bytes >= 1024L * 1024L * 1024L) return string.Format("{0:0.0} GB", bytes / (1024.0 * 1024.0 * 1024.0));
            if (bytes >= 1024L * 1024L) return string.Format("{0:0.0} MB", bytes / (1024.0 * 1024.0));
            return string.Format("{0} KB", Math.Max(1, bytes / 1024));
        }

        /// <summary>
        /// Replaces tags with spaces before decoding entities, then collapses whitespace, so
        /// '&lt;b&gt;A&lt;/b&gt;B' becomes 'A B'. Because decoding happens after tag removal, an
        /// escaped '&amp;lt;b&amp;gt;' ends up as literal '&lt;b&gt;' text.
        /// </summary>
        private static string StripHtml(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            string outS = Regex.Replace(s, "<[^>]+>", " ");
            outS = WebUtility.HtmlDecode(outS);
            return Regex.Replace(outS, "\\s+", " ").Trim();
        }

        /// <summary>
        /// URL-unescapes the text, turns underscores into spaces and collapses repeated spaces.
        /// Empty input becomes 'Game'. For example, 'Super_Game%20(USA)' becomes 'Super Game
        /// (USA)'.
        /// </summary>
        private static string CleanDisplayTitle(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "Game";
            string outT = Uri.UnescapeDataString(raw).Replace('_', ' ').Trim();
            outT = Regex.Replace(outT, "\\s{2,}", " ");
            return outT;
        }

        /// <summary>
        /// Finds the first "key": "value" pair anywhere in src, at any nesting depth. It returns
        /// the value trimmed, with escapes undone by Regex.Unescape. The result is an empty string
        /// when the key is missing or its value is not a string, such as a number, null or an
        /// object. Escaped quotes stay inside the value. If unescaping throws, the raw text is
        /// returned trimmed.
        /// </summary>
        private static string ExtractJsonStr(string src, string key)
        {
            Match m = Regex.Match(src, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            if (!m.Success) return "";
            try { return Regex.Unescape(m.Groups[1].Value).Trim(); } catch { return m.Groups[1].Value.Trim(); }
        }

        /// <summary>
        /// Replaces every character that is invalid in a file name, including both path separators,
        /// with '_', then trims. The result is therefore a single path component. A null name
        /// throws.
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name.Trim();
        }

        /// <summary>
        /// Downloads item.DownloadUrl into romsDir on a thread-pool thread. Data goes to
        /// '&lt;FileName&gt;.part' first and replaces any existing file only after the stream ends,
        /// so a failed transfer leaves an existing finished file as it was. Callbacks run on the
        /// worker thread. onDone receives true and the final path, or false and the exception
        /// message.
        /// </summary>
        public static void DownloadGameAsync(StoreGameItem item, string romsDir, Action<int> onProgress, Action<bool, string> onDone)
        {
            ThreadPool.QueueUserWorkItem(delegate (object param0)
            {
                try
                {
                    Directory.CreateDirectory(romsDir);
                    // The target is romsDir combined with the item's file name. An existing file
                    // of that name is replaced below.
                    string dest = Path.Combine(romsDir, item.FileName);
                    string partPath = dest + ".part";

                    try
                    {
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    }
                    catch
                    {
                    }
                    // IsWebPageLink is not checked here, so whatever the URL returns, including an
                    // HTML page, is saved under FileName.
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(item.DownloadUrl);
                    req.UserAgent = "PlayBox/2.7";
                    req.Timeout = 30000;
                    req.ReadWriteTimeout = 30000;
                    
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    using (Stream respStream = resp.GetResponseStream())
                    using (FileStream fs = new FileStream(partPath, FileMode.Create, FileAccess.Write))
                    {
                        // ContentLength is -1 when the server sends no length. In that case no
                        // percentage is reported until the final 100.
                        long total = resp.ContentLength;
                        long downloaded = 0;
                        byte[] buf = new byte[65536];
                        int read;
                        int lastPct = -1;
                        while ((read = respStream.Read(buf, 0, buf.Length)) > 0)
                        {
                            fs.Write(buf, 0, read);
                            downloaded += read;
                            if (total > 0 && onProgress != null)
                            {
                                // Progress is scaled to 0–98, so 100 is sent only after the rename
                                // and any extraction; for example, 50 MB of 100 MB gives 49. A
                                // value equal to the last one reported is not sent again.
                                int pct = (int)Math.Min(98, downloaded * 98 / total);
                                if (pct != lastPct)
                                {
                                    lastPct = pct;
                                    onProgress(pct);
                                }
                            }
                        }
                    }
                    
                    // File.Move does not overwrite, so an existing file with the target name is
                    // deleted first.
                    if (File.Exists(dest))
                    {
                        File.Delete(dest);
                    }
                    File.Move(partPath, dest);

                    // Extract .7z packages with the system tar
                    if (dest.EndsWith(".7z", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            // The output folder is named after the archive, so 'Game.7z' unpacks
                            // into romsDir/Game.
                            string outDir = Path.Combine(romsDir, Path.GetFileNameWithoutExtension(dest));
                            Directory.CreateDirectory(outDir);
                            // Prefers tar.exe from the Windows system folder and otherwise uses
                            // the bare name, which the process search path resolves.
                            string tar = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "tar.exe");
                            if (!File.Exists(tar)) tar = "tar.exe";
                            using (Process p = Process.Start(new ProcessStartInfo(tar, "-xf \"" + dest + "\" -C \"" + outDir + "\"")
                            {
                                UseShellExecute = false,
                                CreateNoWindow = true
                            }))
                            {
                                // Waits up to three minutes. On exit code 0 the archive is deleted
                                // and dest becomes the first file under the output folder, in the
                                // order Directory.GetFiles returns. Any other outcome, including
                                // an exception in this block, leaves dest pointing at the .7z, and
                                // the download still counts as successful.
                                p.WaitForExit(180000);
                                if (p.ExitCode == 0)
                                {
                                    try { File.Delete(dest); } catch { }
                                    string[] files = Directory.GetFiles(outDir, "*.*", SearchOption.AllDirectories);
                                    if (files.Length > 0) dest = files[0];
                                }
                            }
                        }
                        catch { }
                    }
                    
                    // The final 100 is sent even when the size was never known.
                    if (onProgress != null) onProgress(100);
                    if (onDone != null) onDone(true, dest);
                }
                catch (Exception ex)
                {
                    // A .part file from a failed transfer stays in place. The next attempt
                    // overwrites it because FileMode.Create truncates.
                    if (onDone != null) onDone(false, ex.Message);
                }
            });
        }
    }
}

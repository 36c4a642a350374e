/*
 * Downloads, unpacks and locates the external engine programs listed in a fixed catalogue of
 * HdEngineSpec entries, each with its own folder under the engines directory. GetAllEngines
 * supplies the specs, GetEngineDir and FindEngineExe map a spec to its folder and executable, and
 * IsInstalled reduces that lookup to a bool. InstallFromGitHubAsync registers the engine id in a
 * shared lock-protected set, then works on a thread-pool thread. There it queries the GitHub
 * releases API, picks an asset URL through MatchReleaseAssetUrl, streams the archive to a temp
 * file, extracts it with tar.exe or ZipArchive and reports back through the two callbacks.
 * IsDownloading reads the same set, and the worker removes the id when it finishes, whatever the
 * outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace LorvaRen
{
    /// <summary>
    /// Stateless apart from ActiveDownloads. Every public method takes the install base directory
    /// explicitly, so nothing here needs to be initialised before use.
    /// </summary>
    public static class EngineManager
    {
        // Tracks ids that have a download in progress — guards against
        // InstallFromGitHubAsync being re-entered for the same engine while
        // the first is still running.
        private static readonly HashSet<string> ActiveDownloads =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Builds a fresh list on each call, so a caller that edits or reorders the result does not
        /// affect later callers. Two entries have an empty GitHubRepo and AssetRegex;
        /// InstallFromGitHubAsync answers those with "OPEN_URL" and never downloads.
        /// </summary>
        public static List<HdEngineSpec> GetAllEngines()
        {
            return new List<HdEngineSpec>
            {
                new HdEngineSpec { Id = "scrcpy", Name = "Android Engine (scrcpy + ADB)", Consoles = "Android Mirror / ADB (Phone or WSA — 120 FPS)", FolderName = "scrcpy", ExeName = "scrcpy.exe", GitHubRepo = "Genymobile/scrcpy", AssetRegex = @"scrcpy-win64.*\.zip$", OfficialUrl = "https://github.com/Genymobile/scrcpy/releases" },
                new HdEngineSpec { Id = "chiaki", Name = "Chiaki-ng (PS5 Remote Play)", Consoles = "PS5 / PS4 Remote Play (Requires Real Console)", FolderName = "chiaki", ExeName = "chiaki.exe", GitHubRepo = "streetpea/chiaki-ng", AssetRegex = @"win.*x64.*\.zip$", OfficialUrl = "https://github.com/streetpea/chiaki-ng/releases" },
                new HdEngineSpec { Id = "greenlight", Name = "Greenlight (Xbox Remote Play)", Consoles = "Xbox Series X|S / One Remote Play & xCloud (Real Console / Cloud)", FolderName = "greenlight", ExeName = "Greenlight.exe", GitHubRepo = "unknownskl/greenlight", AssetRegex = @"Greenlight-.*-win\.zip$", OfficialUrl = "https://github.com/unknownskl/greenlight/releases" },
                new HdEngineSpec { Id = "pcsx2", Name = "PCSX2 (x64)", Consoles = "PS2", FolderName = "pcsx2", ExeName = "pcsx2-qt.exe", GitHubRepo = "PCSX2/pcsx2", AssetRegex = @"(?!.*symbols)pcsx2-v.*-windows-x64-Qt\.(7z|zip)$", OfficialUrl = "https://pcsx2.net/downloads/" },
                new HdEngineSpec { Id = "rpcs3", Name = "RPCS3 (x64)", Consoles = "PS3", FolderName = "rpcs3", ExeName = "rpcs3.exe", GitHubRepo = "RPCS3/rpcs3-binaries-win", AssetRegex = @"rpcs3-v.*_win64.*\.(7z|zip)$", OfficialUrl = "https://rpcs3.net/download" },
                new HdEngineSpec { Id = "shadps4", Name = "shadPS4 (x64)", Consoles = "PS4 (Experimental — Supported Titles)", FolderName = "shadps4", ExeName = "shadPS4.exe", GitHubRepo = "shadps4-emu/shadPS4", AssetRegex = @"shadps4-win64-sdl-.*\.zip$", OfficialUrl = "https://shadps4.net/" },
                new HdEngineSpec { Id = "dolphin", Name = "Dolphin (x64)", Consoles = "GameCube / Wii", FolderName = "dolphin", ExeName = "Dolphin.exe", GitHubRepo = "", AssetRegex = "", OfficialUrl = "https://dolphin-emu.org/download/" },
                new HdEngineSpec { Id = "cemu", Name = "Cemu (x64)", Consoles = "Wii U", FolderName = "cemu", ExeName = "Cemu.exe", GitHubRepo = "cemu-project/Cemu", AssetRegex = @"windows-x64\.zip$", OfficialUrl = "https://cemu.info/" },
                new HdEngineSpec { Id = "ryujinx", Name = "Ryujinx (x64)", Consoles = "Nintendo Switch (.nsp / .xci)", FolderName = "ryujinx", ExeName = "Ryujinx.exe", GitHubRepo = "", AssetRegex = "", OfficialUrl = "https://ryujinx.app/" },
                new HdEngineSpec { Id = "vita3k", Name = "Vita3K (x64)", Consoles = "PlayStation Vita (.vpk)", FolderName = "vita3k", ExeName = "Vita3K.exe", GitHubRepo = "Vita3K/Vita3K", AssetRegex = @"windows-latest\.zip$", OfficialUrl = "https://vita3k.org/" },
                new HdEngineSpec { Id = "xenia", Name = "Xenia Canary (x64)", Consoles = "Xbox 360 (.xex / .zar / .iso)", FolderName = "xenia", ExeName = "xenia_canary.exe", GitHubRepo = "xenia-canary/xenia-canary-releases", AssetRegex = @"xenia_canary_windows.*\.zip$", OfficialUrl = "https://github.com/xenia-canary/xenia-canary-releases/releases" },
                new HdEngineSpec { Id = "xemu", Name = "xemu (x64)", Consoles = "Original Xbox (.xiso)", FolderName = "xemu", ExeName = "xemu.exe", GitHubRepo = "xemu-project/xemu", AssetRegex = @"(?<!dbg-)windows-x86_64\.zip$", OfficialUrl = "https://xemu.app/" },
                new HdEngineSpec { Id = "azahar", Name = "Azahar (x64)", Consoles = "Nintendo 3DS", FolderName = "azahar", ExeName = "azahar.exe", GitHubRepo = "azahar-emu/azahar", AssetRegex = @"azahar-windows-msvc-[0-9.]+\.zip$", OfficialUrl = "https://azahar-emu.org/" }
            };
        }

        public static string GetEngineDir(string baseDir, HdEngineSpec spec)
        {
            // The path is baseDir\engines\FolderName, so the folder name, not the id, decides
            // where files land.
            return Path.Combine(baseDir, "engines", spec.FolderName);
        }

        public static string FindEngineExe(string baseDir, HdEngineSpec spec)
        {
            // Returns "" rather than null when nothing is found, so IsInstalled and the tar
            // failure check can test with IsNullOrEmpty.
            string engineDir = GetEngineDir(baseDir, spec);
            if (!Directory.Exists(engineDir)) return "";

            // 1. Direct check in root
            string rootExe = Path.Combine(engineDir, spec.ExeName);
            if (File.Exists(rootExe)) return rootExe;

            // 2. Recursive check (catching Mac-generated ZIP folders or nested paths)
            try
            {
                // The executable name is used as the search pattern, so an archive that wraps
                // everything in a top-level folder is still found. When several copies exist, the
                // first entry GetFiles returns wins.
                string[] found = Directory.GetFiles(engineDir, spec.ExeName, SearchOption.AllDirectories);
                if (found.Length > 0) return found[0];

                // Special fallback for Chiaki: catch variations like chiaki-x.x.exe
                if (spec.Id == "chiaki")
                {
                    // Only the spec with id "chiaki" gets this looser wildcard; for every other
                    // engine, an executable whose name differs from ExeName counts as not
                    // installed.
                    string[] chiakiVariations = Directory.GetFiles(engineDir, "chiaki*.exe", SearchOption.AllDirectories);
                    if (chiakiVariations.Length > 0) return chiakiVariations[0];
                }
            }
            catch { }

            // Also reached when the recursive search throws (for example, on a folder it cannot
            // read), because the empty catch above swallows the exception.
            return "";
        }

        public static bool IsInstalled(string baseDir, HdEngineSpec spec)
        {
            // Does a full directory probe on each call, including a recursive search when the root
            // executable is missing, so it is not free to call in a tight loop.
            return !string.IsNullOrEmpty(FindEngineExe(baseDir, spec));
        }

        /// <summary>True if a download for this engine id is currently in progress.</summary>
        public static bool IsDownloading(string engineId)
        {
            // A null or empty id is reported as not downloading instead of reaching the set.
            if (string.IsNullOrEmpty(engineId)) return false;
            // The set is case-insensitive, so "Chiaki" and "chiaki" count as the same download.
            lock (ActiveDownloads) return ActiveDownloads.Contains(engineId);
        }

        // Finds the first downloadable asset URL that matches the engine's
        // asset regex (which also pins the expected archive extension).
        private static string MatchReleaseAssetUrl(string json, string assetRegex)
        {
            // An empty regex means the spec has no GitHub source, so no URL is returned even if
            // JSON is present.
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(assetRegex)) return "";

            // The JSON is not parsed. Every browser_download_url value is pulled out with a regex,
            // in the order it appears in the response text, which for a release list means newer
            // releases are scanned first.
            MatchCollection urlMatches = Regex.Matches(
                json,
                "\"browser_download_url\"\\s*:\\s*\"([^\"]+)\"");

            foreach (Match urlMatch in urlMatches)
            {
                string assetUrl = urlMatch.Groups[1].Value;
                // For example, the pattern windows-x64\.zip$ accepts
                // ".../cemu-2.0-windows-x64.zip" but rejects a ".7z" or a "-symbols.zip" asset.
                // Case is ignored, and the first URL that matches is returned.
                if (Regex.IsMatch(assetUrl, assetRegex, RegexOptions.IgnoreCase))
                    return assetUrl;
            }

            return "";
        }

        /// <summary>
        /// Returns at once. Both callbacks run on a thread-pool thread, except the "Invalid engine
        /// spec." and "BUSY" replies, which run on the caller's thread. onDone gets true plus the
        /// engine folder on success. On failure it gets false plus "BUSY", "OPEN_URL" or an
        /// exception message.
        /// </summary>
        public static void InstallFromGitHubAsync(string baseDir, HdEngineSpec spec, Action<int, string> onProgress, Action<bool, string> onDone)
        {
            if (spec == null)
            {
                if (onDone != null) onDone(false, "Invalid engine spec.");
                return;
            }

            // Re-entrancy guard: only one download per engine id at a time,
            // so concurrent downloads/extractions never race on the same
            // temp file.
            lock (ActiveDownloads)
            {
                // Check and add happen under one lock, so two callers racing for the same id
                // cannot both get past this point.
                if (ActiveDownloads.Contains(spec.Id))
                {
                    if (onDone != null) onDone(false, "BUSY");
                    return;
                }
                // From here on the id must be removed again; the finally block in the worker does
                // that on every exit path.
                ActiveDownloads.Add(spec.Id);
            }

            ThreadPool.QueueUserWorkItem(delegate
            {
                string tempFile = "";
                try
                {
                    // A spec with no repository is reported as "OPEN_URL" so the caller can fall
                    // back to the spec's official page. The finally block still releases the id.
                    if (string.IsNullOrEmpty(spec.GitHubRepo))
                    {
                        if (onDone != null) onDone(false, "OPEN_URL");
                        return;
                    }

                    // SecurityProtocol is process-wide, so this also forces TLS 1.2 for any other
                    // ServicePointManager-based request the process makes afterwards.
                    try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
                    if (onProgress != null) onProgress(5, Loc.L("Rəsmi GitHub buraxılışı axtarılır...", "Checking official GitHub release...", "Resmi GitHub sürümü aranıyor...", "Поиск официального релиза GitHub...", "Buscando lanzamiento oficial en GitHub..."));

                    string downloadUrl = "";
                    try
                    {
                        using (WebClient wc = new WebClient())
                        {
                            wc.Encoding = Encoding.UTF8;
                            // The GitHub API rejects requests that have no User-Agent header.
                            wc.Headers.Add("User-Agent", "KairoBox-EngineManager/2.8");
                            // Any failure here, such as a network error, a repo with no latest
                            // release or a rate-limit response, is swallowed and simply leaves
                            // downloadUrl empty, which triggers the list fallback below.
                            string response = wc.DownloadString("https://api.github.com/repos/" + spec.GitHubRepo + "/releases/latest");
                            downloadUrl = MatchReleaseAssetUrl(response, spec.AssetRegex);
                        }
                    }
                    catch { }

                    if (string.IsNullOrEmpty(downloadUrl))
                    {
                        // Unlike the first lookup, this request is not guarded. If it throws, the
                        // outer catch turns the exception message into onDone(false, ...).
                        string apiListUrl = "https://api.github.com/repos/" + spec.GitHubRepo + "/releases?per_page=5";
                        using (WebClient wc = new WebClient())
                        {
                            wc.Encoding = Encoding.UTF8;
                            wc.Headers.Add("User-Agent", "KairoBox-EngineManager/2.8");
                            string listResponse = wc.DownloadString(apiListUrl);
                            // Scan every download URL in the (first 5) releases for the
                            // first asset that matches the per-engine regex.
                            downloadUrl = MatchReleaseAssetUrl(listResponse, spec.AssetRegex);
                        }
                    }

                    if (string.IsNullOrEmpty(downloadUrl))
                    {
                        if (onDone != null) onDone(false, "OPEN_URL");
                        return;
                    }

                    // The archive format is taken from the URL suffix alone. Any non-.7z URL is
                    // handled as a zip.
                    bool is7z = downloadUrl.EndsWith(".7z", StringComparison.OrdinalIgnoreCase);
                    string engineDir = GetEngineDir(baseDir, spec);
                    Directory.CreateDirectory(engineDir);
                    // The temp name contains the engine id, so two different engines downloading
                    // at once do not share a file. The re-entrancy guard covers repeats of the
                    // same id.
                    tempFile = Path.Combine(Path.GetTempPath(), "KairoBox_eng_" + spec.Id + (is7z ? ".7z" : ".zip"));

                    if (onProgress != null) onProgress(10, Loc.L("Endirilir...", "Downloading...", "İndiriliyor...", "Загрузка...", "Descargando..."));
                    HttpWebRequest webReq = (HttpWebRequest)WebRequest.Create(downloadUrl);
                    webReq.UserAgent = "KairoBox-EngineManager/2.8";
                    // Explicit timeouts so a stalled server can't hang a
                    // download forever. The read/write timeout is per socket
                    // operation, so slow downloads keep going as long as
                    // bytes are flowing.
                    webReq.Timeout = 30000;
                    // Both values are in milliseconds: Timeout covers getting the response, and
                    // ReadWriteTimeout covers each Read on the stream.
                    webReq.ReadWriteTimeout = 30000;
                    using (HttpWebResponse webRes = (HttpWebResponse)webReq.GetResponse())
                    using (Stream streamIn = webRes.GetResponseStream())
                    using (FileStream fileOut = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        // ContentLength is -1 when the server sends no length. In that case no
                        // per-chunk progress is reported, and progress jumps from 10 to 88.
                        long totalBytes = webRes.ContentLength;
                        long downloaded = 0;
                        byte[] buf = new byte[65536];
                        int read;
                        int lastPct = 10;
                        string dlLabel = Loc.L("Endirilir...", "Downloading...", "İndiriliyor...", "Загрузка...", "Descargando...");
                        while ((read = streamIn.Read(buf, 0, buf.Length)) > 0)
                        {
                            fileOut.Write(buf, 0, read);
                            downloaded += read;
                            if (totalBytes > 0 && onProgress != null)
                            {
                                // Download progress is scaled into the 10–85 band. For example,
                                // with 200 MB total and 100 MB received, 10 + 100*75/200 = 47. The
                                // long multiplication avoids int overflow on large files.
                                int pct = 10 + (int)((downloaded * 75) / totalBytes);
                                // Only whole-percent changes are reported, so a large file raises
                                // at most 75 download callbacks rather than one per 64 KB chunk.
                                if (pct != lastPct)
                                {
                                    lastPct = pct;
                                    onProgress(pct, dlLabel + " " + pct + "%");
                                }
                            }
                        }
                    }

                    // Download and extraction run in that order, so the archive file is fully
                    // closed by the using block before anything reads it.
                    if (onProgress != null) onProgress(88, Loc.L("Arxiv çıxarılır...", "Extracting archive...", "Arşiv çıkarılıyor...", "Распаковка архива...", "Extrayendo archivo..."));
                    if (is7z)
                    {
                        // .7z archives are unpacked with tar.exe. System32 is
                        // probed first, then the plain name is used so tar.exe
                        // can be resolved through PATH.
                        string tarPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "tar.exe");
                        // This fallback path depends on the system resolving the bare name at
                        // Process.Start.
                        if (!File.Exists(tarPath)) tarPath = "tar.exe";
                        // stderr is captured so a failed extraction can report
                        // why; a 180s timeout frees the lock if tar hangs.
                        ProcessStartInfo psi = new ProcessStartInfo(
                            tarPath,
                            "-xf \"" + tempFile + "\" -C \"" + engineDir + "\"");
                        psi.UseShellExecute = false;
                        psi.CreateNoWindow = true;
                        psi.RedirectStandardError = true;
                        using (Process proc = Process.Start(psi))
                        {
                            string tarStderr = proc.StandardError.ReadToEnd();
                            // The wait is 180000 ms. On timeout the process is killed and an
                            // IOException goes to the outer catch, which deletes the temp file and
                            // reports the message.
                            if (!proc.WaitForExit(180000))
                            {
                                try { proc.Kill(); } catch { }
                                throw new IOException("7z extraction timed out.");
                            }
                            // A non-zero tar exit is tolerated as long as the expected executable
                            // now exists somewhere in the engine folder, so partial warnings do
                            // not fail an otherwise usable install.
                            if (proc.ExitCode != 0 && string.IsNullOrEmpty(FindEngineExe(baseDir, spec)))
                                throw new IOException("7z extraction failed: " + tarStderr);
                        }
                    }
                    else
                    {
                        // The trailing separator makes the prefix test exact. Without it, a path
                        // such as engines\cemu2\x would pass a prefix check against engines\cemu.
                        string extractRoot = Path.GetFullPath(engineDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                        using (ZipArchive archive = ZipFile.OpenRead(tempFile))
                        {
                            foreach (ZipArchiveEntry entry in archive.Entries)
                            {
                                string destPath = Path.GetFullPath(Path.Combine(engineDir, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                                // Entries whose resolved path falls outside the engine folder, for
                                // example through "..\" segments or an absolute name, are skipped
                                // without any error.
                                if (!destPath.StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase))
                                    continue;
                                // A zip entry with an empty Name is a directory entry, so only the
                                // folder is created.
                                if (string.IsNullOrEmpty(entry.Name))
                                    Directory.CreateDirectory(destPath);
                                else
                                {
                                    Directory.CreateDirectory(Path.GetDirectoryName(destPath));
                                    // Existing files are overwritten, so reinstalling over an
                                    // older copy replaces its files in place. Files that are
                                    // absent from the new archive are left behind.
                                    entry.ExtractToFile(destPath, true);
                                }
                            }
                        }
                    }

                    // Cleanup failure is ignored, because the install has already succeeded at
                    // this point.
                    try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }

                    if (onProgress != null) onProgress(100, Loc.L("Hazırdır", "Ready", "Hazır", "Готово", "Listo"));
                    if (onDone != null) onDone(true, engineDir);
                }
                catch (Exception ex)
                {
                    // Removes a partial or unextracted archive left by any failure after the temp
                    // path was set. tempFile stays "" if the failure came earlier.
                    try { if (!string.IsNullOrEmpty(tempFile) && File.Exists(tempFile)) File.Delete(tempFile); } catch { }
                    if (onDone != null) onDone(false, ex.Message);
                }
                finally
                {
                    // Runs after success, failure and the early "OPEN_URL" returns alike, so
                    // IsDownloading goes back to false and a later install of this id is accepted.
                    lock (ActiveDownloads) ActiveDownloads.Remove(spec.Id);
                }
            });
        }
    }
}

/*
 * Starts a library game in the external engine chosen by its console tag, and runs the shelf
 * scrubber, scroll styling and bumper buttons. LaunchModernDockedEngine builds an executable path,
 * an argument string and a display name for each tag. Some branches first write engine config
 * through superScaler. The method ends in StartDockedHardwareEngine after controller profiles are
 * synced. Two paths return early and call the same method again later from the UI thread: an
 * archived PS4 game that must be unpacked on a pool thread, and an engine that is missing and can
 * be downloaded. The scrubber helpers share smoothTargetOffset with the shelf scroller so that
 * dragging and smooth scrolling do not fight.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace LorvaRen
{
    public partial class NexusWindow : Window
    {
        // Launches a game in its standalone console engine.
        private void LaunchModernDockedEngine(GameEntry game) {
            // PS4 archives (.zip/.7z/.rar/.pkg) are passed through untouched; other ROMs are
            // resolved or extracted by the host first.
            string launchRom = (game.ConsoleTag == "PS4"
                && (game.FilePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                    || game.FilePath.EndsWith(".7z", StringComparison.OrdinalIgnoreCase)
                    || game.FilePath.EndsWith(".rar", StringComparison.OrdinalIgnoreCase)
                    || game.FilePath.EndsWith(".pkg", StringComparison.OrdinalIgnoreCase)))
                ? game.FilePath : host.ResolveOrExtractRom(game.FilePath);
            string tagUpper = game.ConsoleTag;
            // The branches below fill these in. If no branch matches the tag, exePath stays null
            // and the method falls through to the missing-engine handling.
            string? exePath = null;
            string launchArgs = "";
            string engineName = "";

            if (tagUpper == "GC" || tagUpper == "WII")
            {
                exePath = FindEngineExe("dolphin", "Dolphin.exe");
                // Config is written only when an executable was found; the engine directory is
                // taken from the executable's folder.
                if (!string.IsNullOrEmpty(exePath)) superScaler.EnsureOptimalDolphinConfig(Path.GetDirectoryName(exePath)!);
                launchArgs = "-b -e \"" + launchRom + "\"";
                engineName = (tagUpper == "WII") ? "Wii Dolphin 4K" : "GameCube 4K";
            }
            else if (tagUpper == "3DS")
            {
                exePath = FindEngineExe("azahar", "azahar.exe");
                if (!string.IsNullOrEmpty(exePath)) superScaler.EnsureOptimalAzaharConfig(Path.GetDirectoryName(exePath)!);
                launchArgs = "\"" + launchRom + "\"";
                engineName = "3DS Azahar HD";
            }
            else if (tagUpper == "WIIU")
            {
                exePath = FindEngineExe("cemu", "Cemu.exe");
                if (!string.IsNullOrEmpty(exePath)) superScaler.EnsureOptimalCemuConfig(Path.GetDirectoryName(exePath)!);
                launchArgs = "-g \"" + launchRom + "\"";
                engineName = "Wii U Vulkan";
            }
            else if (tagUpper == "X360")
            {
                exePath = FindEngineExe("xenia", "xenia_canary.exe");
                if (!string.IsNullOrEmpty(exePath)) superScaler.EnsureOptimalXeniaConfig(Path.GetDirectoryName(exePath)!);
                launchArgs = "\"" + launchRom + "\"";
                engineName = "Xbox 360 DX12";
            }
            else if (tagUpper == "PS4")
            {
                // Locate shadPS4.exe (prefer the issn-patched fork when this is Second Son)
                exePath = FindEngineExe("shadps4", "shadPS4.exe");
                // The extension checks use case-insensitive comparison, so the variable holds the
                // path unchanged.
                var rLower = launchRom;
                bool isArchive = rLower.EndsWith(".pkg", StringComparison.OrdinalIgnoreCase) || rLower.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || rLower.EndsWith(".7z", StringComparison.OrdinalIgnoreCase) || rLower.EndsWith(".rar", StringComparison.OrdinalIgnoreCase);
                // Resolve the already-unpacked install (.../games/<CUSAxxxxx>/eboot.bin) so shadPS4
                // boots the unpacked folder by path. Covers every unpack location: the archive's folder,
                // shadPS4's own games folder, and all roms subfolders (archives import into roms\<CUSA or Title>\).
                if (isArchive) {
                    var archiveRomDir = System.IO.Path.GetDirectoryName(launchRom) ?? "";
                    // The title id comes from the package first. Failing that, it comes from the
                    // file name, matched as a four-letter prefix plus 4–5 digits and upper-cased.
                    // For example, "game_cusa01234.zip" gives "CUSA01234". An id stays null or
                    // empty when neither source yields one.
                    var archiveTitleId = LibraryHelper.TryExtractPs4PkgTitleId(launchRom);
                    if (string.IsNullOrEmpty(archiveTitleId)) {
                        var m = System.Text.RegularExpressions.Regex.Match(System.IO.Path.GetFileName(launchRom) ?? "", @"(CUSA\d{4,5}|PPSA\d{4,5}|PCJS\d{4,5})", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        if (m.Success) archiveTitleId = m.Groups[1].Value.ToUpperInvariant();
                    }
                    string? unpackedEboot = null;
                    try {
                        // Search roots in order: the archive's own folder, the roms root, every
                        // direct subfolder of roms, then the engine's games folder. Contains
                        // removes exact duplicates, so a root is scanned once.
                        var romBases = new List<string>();
                        if (!string.IsNullOrEmpty(archiveRomDir) && System.IO.Directory.Exists(archiveRomDir)) romBases.Add(archiveRomDir);
                        var romsRoot = Path.Combine(baseDir, "roms");
                        if (System.IO.Directory.Exists(romsRoot)) {
                            if (!romBases.Contains(romsRoot)) romBases.Add(romsRoot);
                            foreach (var d in System.IO.Directory.GetDirectories(romsRoot))
                                if (!romBases.Contains(d)) romBases.Add(d);
                        }
                        if (!string.IsNullOrEmpty(exePath)) {
                            var engineGamesDir = Path.Combine(Path.GetDirectoryName(exePath) ?? "", "games");
                            if (System.IO.Directory.Exists(engineGamesDir) && !romBases.Contains(engineGamesDir)) romBases.Add(engineGamesDir);
                        }

                        // Only a confirmed match replaces the archive path, so a second eboot.bin copy
                        // can never steal the launch:
                        //   1) title-id match (folder name or SFO),
                        //   2) exactly one non-patch eboot.bin beside the archive when no title id is known.
                        // Otherwise keep the archive path.
                        // Patch/DLC folders (-patch/-dlc/-addon) are never candidates for the base game.
                        string? bestUnpacked = null;
                        var folderMatches = new List<string>();
                        // The first confirmed match ends both loops, so the earlier roots above
                        // take priority over later ones.
                        foreach (var romBase in romBases) {
                            foreach (var subDir in System.IO.Directory.GetDirectories(romBase)) {
                                var subLeaf = System.IO.Path.GetFileName(subDir) ?? "";
                                if (subLeaf.EndsWith("-patch", StringComparison.OrdinalIgnoreCase)
                                    || subLeaf.EndsWith("-dlc", StringComparison.OrdinalIgnoreCase)
                                    || subLeaf.EndsWith("-addon", StringComparison.OrdinalIgnoreCase)) continue;
                                var candEboot = System.IO.Path.Combine(subDir, "eboot.bin");
                                if (!System.IO.File.Exists(candEboot)) continue;
                                // Only eboot.bin files under the archive's own folder are gathered
                                // here; they feed the single-candidate fallback below.
                                if (string.Equals(romBase, archiveRomDir, StringComparison.OrdinalIgnoreCase))
                                    folderMatches.Add(candEboot);
                                // Without a title id nothing can be confirmed in this loop, so
                                // every candidate is merely collected.
                                if (string.IsNullOrEmpty(archiveTitleId)) continue;
                                // The folder name only has to contain the title id. For example,
                                // "Game [CUSA01234]" matches "CUSA01234".
                                if (subLeaf.IndexOf(archiveTitleId, StringComparison.OrdinalIgnoreCase) >= 0) { bestUnpacked = candEboot; break; }
                                string tj, tit;
                                if (LibraryHelper.TryReadPlayStationSfoTitle(candEboot, out tj, out tit)
                                    && !string.IsNullOrEmpty(tit)
                                    && string.Equals(tit, archiveTitleId, StringComparison.OrdinalIgnoreCase))
                                { bestUnpacked = candEboot; break; }
                            }
                            if (bestUnpacked != null) break;
                        }
                        // This fallback applies only when no title id is known. It then needs
                        // exactly one collected candidate; two or more keep the archive path.
                        if (bestUnpacked == null && string.IsNullOrEmpty(archiveTitleId) && folderMatches.Count == 1)
                            bestUnpacked = folderMatches[0];
                        unpackedEboot = bestUnpacked;
                    } catch { }

                    // From here on, launchRom points at the unpacked eboot.bin. The folder logic
                    // further down depends on that layout.
                    if (unpackedEboot != null) {
                        launchRom = unpackedEboot;
                    } else {
                        // With no engine installed, no unpack is attempted and only the hint toast
                        // below is shown.
                        if (!string.IsNullOrEmpty(exePath) && File.Exists(exePath)) {
                            // Guard: if an unpack is already in flight (slow archive import on another
                            // click/refresh), do NOT launch — shadPS4 hits "Executable not found".
                            if (ps4UnpackInProgress) {
                                ShowPs5Toast("PS4 (shadPS4)", Loc.L("PS4 oyunu artıq hazırlanır, gözləyin...", "PS4 game is already unpacking, please wait...", "PS4 oyunu hazırlanıyor, lütfen bekleyin...", "Идёт распаковка игры PS4, подождите...", "El juego de PS4 ya se está extrayendo, espera..."), isInfo: true);
                                return;
                            }
                            const string pkgToolRel = "pkgtool\\PkgTool.exe";
                            // The package tool is looked up under baseDir\engines\shadps4\pkgtool,
                            // not next to the engine executable found above.
                            var localPkgToolPath = System.IO.Path.Combine(baseDir, "engines", "shadps4", pkgToolRel);
                            if (System.IO.File.Exists(localPkgToolPath)) {
                                // Lock against duplicate unpack jobs for the same archive.
                                ps4UnpackInProgress = true;
                                // The game is copied into a local because the worker and its
                                // completion callback run after this method has returned.
                                var captured = game;
                                ShowPs5Toast("PS4 (shadPS4)", Loc.L("PS4 arxivi / PKG hazırlanır, bitəndə avtomatik açılacaq...", "Unpacking PS4 archive/PKG, will launch automatically...", "PS4 arşivi/PKG hazırlanıyor, bitince otomatik açılacak...", "Распаковка игры PS4, автозапуск по завершении...", "Extrayendo juego PS4, se iniciará automáticamente..."), isInfo: true);
                                // The import runs on a pool thread. Every UI change is sent
                                // through Dispatcher.BeginInvoke, because WPF controls may only be
                                // touched on their own thread.
                                System.Threading.ThreadPool.QueueUserWorkItem(_ => {
                                    // Progress is shown in the footer while the archive is unpacked.
                                    string? impTarget;
                                    string? impErr;
                                    // The progress callback fires on the worker. Messages that are
                                    // null or empty are skipped, so the footer only changes when
                                    // there is text to show, in the form "PS4: <msg> (<pct>%)".
                                    bool ok = LibraryHelper.ImportGameOrArchive(baseDir, captured.FilePath, false, false, (pct, msg) => {
                                        if (!string.IsNullOrEmpty(msg)) {
                                            try {
                                                Dispatcher.BeginInvoke(new Action(() => {
                                                    if (txtFooterFps != null)
                                                        txtFooterFps.Text = "PS4: " + msg + " (" + pct.ToString() + "%)";
                                                }));
                                            } catch { }
                                        }
                                    }, out impTarget, out impErr);
                                    // Completion is handled on the UI thread. The busy flag is
                                    // cleared before checking the result, so a failed import does
                                    // not block later attempts.
                                    this.Dispatcher.BeginInvoke(new Action(() => {
                                        ps4UnpackInProgress = false;
                                        // Success needs the import to report true and also to name
                                        // a target file that exists; otherwise the error toast is
                                        // shown.
                                        if (ok && !string.IsNullOrEmpty(impTarget) && System.IO.File.Exists(impTarget)) {
                                            // Hand stats + saved-list path over from the archive record to the folder eboot.bin
                                            try {
                                                // Stats move from the archive's key to the unpacked
                                                // file's key only when the keys differ and the
                                                // archive has a record. Values are merged rather
                                                // than overwritten: favourite is OR-ed, and playtime
                                                // and last-played take the maximum. For example,
                                                // 3600 s on the archive and 0 s on the new key gives
                                                // 3600 s.
                                                var oldStatKey = LibraryHelper.GetGameStatKey(captured.FilePath);
                                                var newStatKey = LibraryHelper.GetGameStatKey(impTarget);
                                                if (!string.Equals(oldStatKey, newStatKey, StringComparison.OrdinalIgnoreCase)
                                                    && gameStats.TryGetValue(oldStatKey, out var oldStat)) {
                                                    if (!gameStats.TryGetValue(newStatKey, out var newStat)) { newStat = new GameStatRecord(); gameStats[newStatKey] = newStat; }
                                                    newStat.IsFavorite = newStat.IsFavorite || oldStat.IsFavorite;
                                                    newStat.PlaytimeSeconds = Math.Max(newStat.PlaytimeSeconds, oldStat.PlaytimeSeconds);
                                                    newStat.LastPlayedUtcTicks = Math.Max(newStat.LastPlayedUtcTicks, oldStat.LastPlayedUtcTicks);
                                                    LibraryHelper.SaveStats(baseDir, gameStats);
                                                }
                                                // The archive path is removed from the external
                                                // games list. Lines are trimmed, blank lines are
                                                // dropped, and the file is rewritten only when a
                                                // line matched, compared without regard to case.
                                                var extPath = Path.Combine(baseDir, "saves", "external_games.txt");
                                                if (System.IO.File.Exists(extPath)) {
                                                    var remaining = new List<string>();
                                                    bool changed = false;
                                                    foreach (var p in System.IO.File.ReadAllLines(extPath)) {
                                                        var trimmedExt = p.Trim();
                                                        if (string.IsNullOrWhiteSpace(trimmedExt)) continue;
                                                        if (trimmedExt.Equals(captured.FilePath, StringComparison.OrdinalIgnoreCase)) { changed = true; continue; }
                                                        remaining.Add(trimmedExt);
                                                    }
                                                    if (changed) System.IO.File.WriteAllLines(extPath, remaining.ToArray());
                                                }
                                            } catch { }
                                            // Rescan the library, rebuild the shelf, then launch the unpacked game.
                                            ScanGamesAndLoadRealCovers();
                                            RebuildNavTabs();
                                            RebuildGameShelf();
                                            var fresh = allGames.Find(g => string.Equals(g.FilePath, impTarget, StringComparison.OrdinalIgnoreCase));
                                            // If the rescan did not list the new path, the
                                            // captured entry is repointed at it, so the relaunch
                                            // still targets the unpacked file.
                                            if (fresh == null) { captured.FilePath = impTarget; fresh = captured; }
                                            HighlightGameInMenu(fresh);
                                            // The relaunch passes an eboot.bin path, not an
                                            // archive. The PS4 branch then skips the archive
                                            // search and goes straight to config and launch.
                                            LaunchModernDockedEngine(fresh);
                                        } else {
                                            ShowPs5Toast("PS4 (shadPS4)", string.IsNullOrWhiteSpace(impErr) ? "PS4 PKG extraction failed." : impErr!, isInfo: false);
                                        }
                                    }));
                                });
                            } else {
                                // The hint names the known title id folder, or a generic
                                // placeholder when no id was found.
                                string titleCuhint = !string.IsNullOrEmpty(archiveTitleId) ? $" ({archiveTitleId}\\eboot.bin)" : " (CUSAxxxxx\\eboot.bin)";
                                ShowPs5Toast("PS4 (shadPS4)", Loc.L("shadPS4 v0.21+ çıxarılmış qovluğu işlədir" + titleCuhint, "shadPS4 v0.21+ boots unpacked folders" + titleCuhint, "shadPS4 v0.21+ çıkarılmış klasörleri çalıştırır" + titleCuhint, "shadPS4 v0.21+ запускает распакованные папки" + titleCuhint, "shadPS4 v0.21+ inicia carpetas descomprimidas" + titleCuhint),
                                    isInfo: false);
                            }
                        } else {
                            string titlePh = !string.IsNullOrEmpty(archiveTitleId) ? $" ({archiveTitleId}\\eboot.bin)" : " (CUSAxxxxx\\eboot.bin)";
                            ShowPs5Toast("PS4 (shadPS4)", Loc.L("shadPS4 v0.21+ çıxarılmış qovluğu işlədir" + titlePh, "shadPS4 v0.21+ boots unpacked folders" + titlePh, "shadPS4 v0.21+ çıkarılmış klasörleri çalıştırır" + titlePh, "shadPS4 v0.21+ запускает распакованные папки" + titlePh, "shadPS4 v0.21+ inicia carpetas descomprimidas" + titlePh),
                                isInfo: false);
                        }
                        // Every unresolved-archive case returns without starting the engine. A
                        // successful background unpack starts it later through the callback above.
                        return;
                    }
                }

                // folder that holds the game folder (and its -patch/-dlc siblings)
                string rDir = (!launchRom.EndsWith(".zar", StringComparison.OrdinalIgnoreCase))
                    ? Path.GetDirectoryName(Path.GetDirectoryName(launchRom) ?? "") ?? ""
                    : Path.GetDirectoryName(launchRom) ?? "";

                // Infamous: Second Son uses the shadps4-issn engine build. Detected by title id in the path, SFO, or title.
                try {
                    // The alternate engine build is chosen when either of the two hard-coded title
                    // ids appears in the path, or the title contains "Second Son". The file's SFO
                    // data is read only if neither matched.
                    bool isSecondSonPatch = launchRom.IndexOf("CUSA00223", StringComparison.OrdinalIgnoreCase) >= 0
                                            || launchRom.IndexOf("CUSA00004", StringComparison.OrdinalIgnoreCase) >= 0
                                            || (game.Title ?? "").IndexOf("Second Son", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!isSecondSonPatch && File.Exists(launchRom)) {
                        string sfoTid, sfoTitle;
                        if (LibraryHelper.TryReadPlayStationSfoTitle(launchRom, out sfoTitle, out sfoTid)
                            && (string.Equals(sfoTid, "CUSA00223", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(sfoTid, "CUSA00004", StringComparison.OrdinalIgnoreCase))) {
                            isSecondSonPatch = true;
                        }
                    }
                    if (isSecondSonPatch) {
                        // The switch happens only when the alternate build is installed; otherwise
                        // the regular engine found earlier is kept.
                        var issnExe = FindEngineExe("shadps4-issn", "shadPS4.exe");
                        if (!string.IsNullOrEmpty(issnExe) && File.Exists(issnExe))
                            exePath = issnExe;
                    }
                } catch { }

                // reset live session flags
                activePs4EngineDir = null;
                // These session fields are cleared before the executable check, so they are also
                // reset when no engine was found.
                activePs4HasDlss   = false;

                if (!string.IsNullOrEmpty(exePath)) {
                    var pbDir = Path.GetDirectoryName(exePath!);

                    // Write the engine config for this launch.
                    activePs4EngineDir = pbDir!;
                    activePs4HasDlss   = false;
                    hdDlssLiveState    = false;
                    // The CPU mode is 1 when pixel-sharp is on, otherwise 2 when smooth bilinear
                    // is on, otherwise 0; pixel-sharp wins if both are set.
                    int cpuMode = pixelSharpEnabled ? 1 : (smoothBilinear ? 2 : 0);
                    // The config receives the game folder root (rDir) and the original library
                    // path game.FilePath, not the resolved launchRom.
                    superScaler.EnsureOptimalPs4Config(pbDir!, fsrSuperResEnabled, rDir, baseDir, frameGen2xEnabled, cpuMode, game.FilePath);

                    // Proactive: sys_modules check (engine root only — never scans game folders)
                    try {
                        var sysModDir = System.IO.Path.Combine(pbDir!, "user", "sys_modules");
                        var sysModDirAlt = System.IO.Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "shadPS4", "sys_modules");
                        // Modules count as present if either the engine's user folder or the
                        // per-user application-data folder has at least one .sprx file.
                        bool hasMods = (System.IO.Directory.Exists(sysModDir) && System.IO.Directory.GetFiles(sysModDir, "*.sprx").Length > 0)
                                    || (System.IO.Directory.Exists(sysModDirAlt) && System.IO.Directory.GetFiles(sysModDirAlt, "*.sprx").Length > 0);
                        if (!hasMods) {
                            // This is only an info toast; the launch continues either way.
                            ShowPs5Toast("PS4 HLE Mode", Loc.L("sys_modules boşdur — bəzi oyunlar üçün .sprx faylları tələb oluna bilər", "sys_modules empty — some titles may need .sprx modules", "sys_modules boş", "sys_modules пуст", "sys_modules vacío"), isInfo: true);
                        }
                    } catch { /* non-fatal */ }

                    // register the game's patch/DLC folders with the engine
                    if (!string.IsNullOrEmpty(rDir) && Directory.Exists(rDir)) {
                        try {
                            foreach (var subDir in System.IO.Directory.GetDirectories(rDir)) {
                                var subLeaf = System.IO.Path.GetFileName(subDir) ?? "";
                                if (subLeaf.EndsWith("-patch", StringComparison.OrdinalIgnoreCase)
                                    || subLeaf.EndsWith("-dlc", StringComparison.OrdinalIgnoreCase)
                                    || subLeaf.EndsWith("-addon", StringComparison.OrdinalIgnoreCase)) {
                                    // The engine is started without a window, with the parent
                                    // folder rDir as the add-on folder, not the matching subfolder
                                    // itself.
                                    var patchRegProc = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo {
                                        FileName = exePath, Arguments = "--set-addon-folder \"" + rDir + "\"",
                                        WorkingDirectory = pbDir, UseShellExecute = false, CreateNoWindow = true
                                    });
                                    // Wait at most 1.5 s, then kill the process.
                                    try { patchRegProc?.WaitForExit(1500); if (patchRegProc != null && !patchRegProc.HasExited) { try { patchRegProc.Kill(); } catch { } } } finally { patchRegProc?.Dispose(); }
                                    break;
                                }
                            }
                        } catch { }
                    }
                }

                // Fullscreen is always requested for this tag; launchRom is either the archive
                // path or the unpacked eboot.bin by now.
                launchArgs = "-g \"" + launchRom + "\" --fullscreen true";
                // The name is a display label handed to StartDockedHardwareEngine and depends on
                // the session flag set above.
                engineName = activePs4HasDlss ? "PS4 Vulkan • NVIDIA DLSS" : "PS4 shadPS4";
            }
            else if (tagUpper == "SWITCH")
            {
                // This branch and the two below only locate the engine and build arguments; no
                // config is written for them.
                exePath = FindEngineExe("ryujinx", "Ryujinx.exe");
                launchArgs = "\"" + launchRom + "\"";
                engineName = "Switch Ryujinx 4K";
            }
            else if (tagUpper == "PSVITA")
            {
                exePath = FindEngineExe("vita3k", "Vita3K.exe");
                launchArgs = "\"" + launchRom + "\"";
                engineName = "PS Vita HD";
            }
            else if (tagUpper == "XBOX")
            {
                exePath = FindEngineExe("xemu", "xemu.exe");
                launchArgs = "-dvd_path \"" + launchRom + "\"";
                engineName = "Original Xbox xemu";
            }

            // A null path and a path to a file that no longer exists are handled the same way.
            if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath)) {
                // Engine missing: download it automatically, then launch the game.
                string engineId = (tagUpper == "PS4" ? "shadps4" :
                                   tagUpper == "SWITCH" ? "ryujinx" :
                                   tagUpper == "PSVITA" ? "vita3k" :
                                   tagUpper == "XBOX" ? "xemu" :
                                   tagUpper == "WIIU" ? "cemu" :
                                   tagUpper == "X360" ? "xenia" :
                                   tagUpper == "3DS" ? "azahar" : "dolphin");
                HdEngineSpec? autoSpec = null;
                // The first engine spec with this id and a non-empty repository is used. Without
                // one, the engine manager dialog opens instead of downloading.
                foreach (var s in EngineManager.GetAllEngines())
                    if (s.Id == engineId && !string.IsNullOrEmpty(s.GitHubRepo)) { autoSpec = s; break; }
                if (autoSpec != null) {
                    // A second click while the download runs only shows a toast, so no second
                    // install is queued.
                    if (EngineManager.IsDownloading(autoSpec.Id)) {
                        ShowPs5Toast(autoSpec.Name, Loc.L("Mühərrik artıq endirilir...", "Engine is already downloading...", "Motor zaten indiriliyor...", "Движок уже загружается...", "El motor ya se está descargando..."), isInfo: true);
                        return;
                    }
                    // The game and spec are kept in locals for the callbacks, which run after this
                    // method returns.
                    var pendingHdGame = game;
                    ShowPs5Toast(autoSpec.Name, Loc.L("Mühərrik avtomatik endirilir... Bitən kimi oyun açılacaq", "Auto-downloading engine... Game will launch automatically", "Motor otomatik indiriliyor... Bitince oyun açılacak", "Автозагрузка движка... Игра запустится автоматически", "Descargando motor... El juego iniciará automáticamente"), isInfo: true);
                    var autoSpecHd = autoSpec;
                    EngineManager.InstallFromGitHubAsync(baseDir, autoSpecHd,
                        (pct, msg) => {
                            // Progress may arrive off the UI thread, so the footer update is
                            // marshalled with BeginInvoke.
                            this.Dispatcher.BeginInvoke(new Action(() => {
                                if (txtFooterFps != null) txtFooterFps.Text = autoSpecHd.Name + ": " + pct.ToString() + "%";
                            }));
                        },
                        (ok, msg) => {
                            this.Dispatcher.BeginInvoke(new Action(() => {
                                if (txtFooterFps != null) txtFooterFps.Text = Loc.L("Hazır", "Ready", "Hazır", "Готово", "Listo");
                                // The game is relaunched only if the install reported success and
                                // the engine now counts as installed. A "BUSY" message suppresses
                                // the dialog; any other failure opens the engine manager.
                                if (ok && EngineManager.IsInstalled(baseDir, autoSpecHd)) {
                                    ShowPs5Toast(autoSpecHd.Name, Loc.L("Quraşdırıldı — oyun başladılır", "Installed — launching game", "Kuruldu — oyun başlatılıyor", "Установлено — запуск игры", "Instalado — iniciando juego"), isInfo: true);
                                    LaunchModernDockedEngine(pendingHdGame);
                                } else if (msg != "BUSY") {
                                    OpenEngineManagerDialog();
                                }
                            }));
                        });
                    return;
                }
                OpenEngineManagerDialog();
                return;
            }

            // Detect controller label dynamically for pre-launch handshake injection
            string connectedCtrlLabel = "";
            // Without a connected hardware pad the label stays empty.
            if (host != null && host.HardwareGamepadConnected)
                connectedCtrlLabel = host.ConnectedPadLabel ?? "";

            // Controller profiles are written for the standalone engines before launch, so the
            // engine reads them on start.
            ControllerBridge.SyncStandaloneControllerProfiles(baseDir, controllerProfiles, connectedCtrlLabel, false);

            string? engDir = Path.GetDirectoryName(exePath);
            // Both values are non-null here because the check above returned for a missing
            // executable.
            StartDockedHardwareEngine(game, exePath!, engDir!, launchArgs, engineName);
        }

        #region Custom Animated Button Shelf Transitions & Scrubber

        /// <summary>
        /// If no smooth scroll is running, the target starts from the current offset; otherwise
        /// deltas add up on the existing target. For example, two presses of 300 px give a target
        /// 600 px ahead.
        /// </summary>
        private void SmoothScrollShelfBy(double deltaPx) {
            if (shelfScroller == null) return;
            if (!isSmoothAnimating) smoothTargetOffset = shelfScroller.HorizontalOffset;
            // The target is clamped to the scrollable range. This method does not move the offset
            // itself; it only sets the target and the flag and calls SyncVSyncHook.
            smoothTargetOffset = Math.Max(0, Math.Min(shelfScroller.ScrollableWidth, smoothTargetOffset + deltaPx));

            isSmoothAnimating = true;
            this.SyncVSyncHook();
        }

        private void ScrubToPoint(double mouseX) {
            // Nothing happens when the shelf has no overflow or the controls are missing.
            if (shelfScroller == null || scrubberTrackCanvas == null || shelfScroller.ScrollableWidth <= 0) return;
            double trackW = scrubberTrackCanvas.ActualWidth;
            double thumbW = scrubberThumb.Width;
            // This also returns when the thumb fills the track, which avoids dividing by zero or a
            // negative width below.
            if (trackW <= thumbW) return;

            // The mouse is read as the thumb's centre and mapped onto the free travel, clamped to
            // 0..1. For example, a track of 400, a thumb of 100 and mouseX 250 give (250−50)/300 ≈
            // 0.667; with a scrollable width of 900 that is an offset of 600.
            double tRatio = Math.Max(0, Math.Min(1.0, (mouseX - thumbW * 0.5) / (trackW - thumbW)));
            double targetX = tRatio * shelfScroller.ScrollableWidth;
            shelfScroller.ScrollToHorizontalOffset(targetX);
            // The smooth-scroll target is synced so that a running animation does not pull the
            // shelf back from the dragged position.
            this.smoothTargetOffset = targetX;
        }

        private void UpdateScrubberAppearance() {
            if (scrubberRail == null || scrubberThumb == null) return;
            bool engaged = isHoveringScrubber || isDraggingScrubber;

            // Hovering or dragging thickens the rail and thumb from 4 to 5 px. The corner radius
            // is half the height, so both stay pill-shaped.
            double h = engaged ? 5.0 : 4.0;
            scrubberRail.Height = h; scrubberRail.CornerRadius = new CornerRadius(h / 2);
            scrubberThumb.Height = h; scrubberThumb.CornerRadius = new CornerRadius(h / 2);

            // Dragging shows the full accent glow, hovering shows it at alpha 210, and idle uses a
            // fixed grey that depends on the theme.
            if (isDraggingScrubber) scrubberThumb.Background = new SolidColorBrush(GetAccentGlowColor());
            else if (isHoveringScrubber) { var glow = GetAccentGlowColor(); scrubberThumb.Background = new SolidColorBrush(Color.FromArgb(210, glow.R, glow.G, glow.B)); }
            else scrubberThumb.Background = new SolidColorBrush(isDarkMode ? Color.FromArgb(255, 56, 67, 88) : Color.FromArgb(255, 168, 178, 196));
        }

        // Slim themed scrollbar style, applied per host element.
        private void ApplyModernScrollBarStyle(FrameworkElement? hostEl, bool forceDark = false) {
            // The style is built as XAML text because the three thumb colours depend on the theme
            // at call time.
            if (hostEl == null) return;
            try {
                bool dark = forceDark || isDarkMode;
                string thumb  = dark ? "#364156" : "#B6C0D0";
                string thumbH = dark ? "#526382" : "#8E9BB2";
                string thumbD = dark ? "#6C82AA" : "#6C7B96";
                string xaml = @"<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
        xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='ScrollBar'>
  <Setter Property='Width' Value='6'/>
  <Setter Property='MinWidth' Value='6'/>
  <Setter Property='Background' Value='Transparent'/>
  <Setter Property='Margin' Value='4,2,0,2'/>
  <Setter Property='Template'>
    <Setter.Value>
      <ControlTemplate TargetType='ScrollBar'>
        <Grid Background='Transparent'>
          <Track x:Name='PART_Track' IsDirectionReversed='True'>
            <Track.Thumb>
              <Thumb>
                <Thumb.Style>
                  <Style TargetType='Thumb'>
                    <Setter Property='Template'>
                      <Setter.Value>
                        <ControlTemplate TargetType='Thumb'>
                          <Border x:Name='tb' Background='" + thumb + @"' CornerRadius='3' Margin='0,2,0,2'/>
                          <ControlTemplate.Triggers>
                            <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='tb' Property='Background' Value='" + thumbH + @"'/></Trigger>
                            <Trigger Property='IsDragging' Value='True'><Setter TargetName='tb' Property='Background' Value='" + thumbD + @"'/></Trigger>
                          </ControlTemplate.Triggers>
                        </ControlTemplate>
                      </Setter.Value>
                    </Setter>
                  </Style>
                </Thumb.Style>
              </Thumb>
            </Track.Thumb>
          </Track>
        </Grid>
      </ControlTemplate>
    </Setter.Value>
  </Setter>
</Style>";
                // The style is stored in the element's Resources keyed by the ScrollBar type. It
                // therefore acts as an implicit style for scroll bars inside that element,
                // replacing one set earlier. A parse failure is swallowed and the previous style
                // is kept.
                hostEl.Resources![typeof(System.Windows.Controls.Primitives.ScrollBar)] =
                    (System.Windows.Style)System.Windows.Markup.XamlReader.Parse(xaml);
            } catch { }
        }

        private void UpdateConsoleScrubberThumb() {
            if (shelfScroller == null || scrubberTrackCanvas == null || scrubberThumb == null || scrubberRail == null) return;
            double trackW = scrubberTrackCanvas.ActualWidth;
            // Returns early before layout has given the track a width.
            if (trackW <= 0) return;

            double extentW = shelfScroller.ExtentWidth;
            double viewportW = shelfScroller.ViewportWidth;

            // The rail is hidden when the content overflows by at most 2 px, so tiny rounding
            // overflows show no scrubber.
            if (extentW <= viewportW + 2 || extentW <= 0) { scrubberRail.Visibility = Visibility.Hidden; return; }
            scrubberRail.Visibility = Visibility.Visible;

            // The thumb width follows the viewport-to-extent ratio, clamped between 48 px and 85 %
            // of the track. For example, a viewport of 800, an extent of 2000 and a track of 400
            // give 160 px.
            double thumbW = Math.Max(48.0, Math.Min(trackW * 0.85, (viewportW / extentW) * trackW));
            scrubberThumb.Width = thumbW;

            // The divisor is held at 1 or more, so a scrollable width of zero cannot divide by
            // zero. For example, an offset of 600 out of 1200 with a 400 track and 160 thumb puts
            // the thumb at 0.5 × 240 = 120.
            double scrollRatio = shelfScroller.HorizontalOffset / Math.Max(1.0, shelfScroller.ScrollableWidth);
            double thumbLeft = Math.Max(0, Math.Min(trackW - thumbW, scrollRatio * (trackW - thumbW)));
            Canvas.SetLeft(scrubberThumb, thumbLeft);
        }

        private Button CreateBumperBadgeBtn(string label) {
            // The button is not focusable, so clicking it does not take keyboard or gamepad focus
            // away from the shelf.
            var btn = new Button { Cursor = System.Windows.Input.Cursors.Hand, Focusable = false, Background = Brushes.Transparent, BorderThickness = new Thickness(0) };

            var template = new ControlTemplate(typeof(Button));
            // The border is named so that the hover trigger below can target it inside the
            // template.
            var border = new FrameworkElementFactory(typeof(Border)); border.Name = "bd";
            // The background is a dynamic resource reference, so it follows theme changes without
            // rebuilding the button.
            border.SetResourceReference(Border.BackgroundProperty, "ThemeTrack");
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6, 6, 10, 10));
            border.SetValue(Border.PaddingProperty, new Thickness(9, 4, 9, 4));

            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(presenter);
            template.VisualTree = border;

            var hoverTrigger = new Trigger { Property = Button.IsMouseOverProperty, Value = true };
            hoverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(ConsoleDark), "bd"));
            template.Triggers.Add(hoverTrigger);

            // The text sits in Content, outside the template, so the template trigger cannot
            // recolour it. The mouse enter and leave handlers below swap its colour instead.
            var txt = new TextBlock { FontFamily = FontDisplay, Text = label, Foreground = BrushInkPrimary, FontWeight = FontWeights.Bold, FontSize = 11 };
            btn.MouseEnter += (s, e) => txt.Foreground = Brushes.White;
            btn.MouseLeave += (s, e) => txt.Foreground = BrushInkPrimary;

            btn.Template = template;
            btn.Content = txt;
            return btn;
        }

        #endregion
    }
}

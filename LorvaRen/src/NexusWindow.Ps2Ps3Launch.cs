/*
 * Launches PS2 and PS3 games by locating an emulator executable under the engines folder,
 * preparing its settings through superScaler, and passing the executable, its folder and a command
 * line to StartDockedHardwareEngine. For PS2, the target from host.ResolveOrExtractRom is checked
 * for an .elf ending, which decides whether a BIOS is needed; the user may be asked to copy one in
 * before the engine choice is made. For PS3, a missing rpcs3 engine starts a download that calls
 * the launcher again when it finishes. A PS3 .iso is mounted by PowerShell on a thread-pool thread
 * and booted from its EBOOT.BIN; any other PS3 path goes straight to the engine. FindEngineExe is
 * the executable lookup both launchers share.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace LorvaRen
{
    public partial class NexusWindow : Window
    {
        /// <summary>
        /// Picks a PS2 engine in this order: pcsx2 when a BIOS is present or the target is an ELF,
        /// then play, then pcsx2 without a BIOS, and finally the engine manager dialog when neither
        /// executable exists.
        /// </summary>
        private void LaunchPs2GameSeamless(GameEntry game)
        {
            string resolvedTarget = host.ResolveOrExtractRom(game.FilePath);
            // An ELF target boots without a BIOS, so it skips the BIOS prompt and is accepted by
            // the pcsx2 check further down.
            bool isElf = resolvedTarget.EndsWith(".elf", StringComparison.OrdinalIgnoreCase);

            string pcsx2Exe = this.FindEngineExe("pcsx2", "pcsx2-qt.exe");
            string pcsx2Dir = !string.IsNullOrEmpty(pcsx2Exe) ? Path.GetDirectoryName(pcsx2Exe) : Path.Combine(this.baseDir, "engines", "pcsx2");

            // Asks for a BIOS only if pcsx2 is present, the target is a disc image rather than an
            // ELF, and HasPs2BiosInstalled finds no BIOS in the engine folder.
            if (!string.IsNullOrEmpty(pcsx2Exe) && File.Exists(pcsx2Exe) && !isElf && !this.HasPs2BiosInstalled(pcsx2Dir))
            {
                MessageBoxResult biosPrompt = MessageBox.Show(
                    Loc.L("Bu PS2 oyununu tam sürətlə (PCSX2 Vulkan) açmaq üçün 1 dəfəlik 4 MB-lıq PS2 BIOS (.bin) faylı lazımdır.\n\n" +
                          "İndi kompüterinizdən PS2 BIOS faylını seçmək istəyirsiniz?\n(Xeyr desəniz BIOS-suz Play! mühərriki sınanacaq.)",
                          "To run this PS2 game at full speed (PCSX2 Vulkan), a one-time 4 MB PS2 BIOS (.bin) file is required.\n\n" +
                          "Select a PS2 BIOS file from your PC now?\n(Choosing No will try the BIOS-free Play! engine.)",
                          "Bu PS2 oyununu tam hızda (PCSX2 Vulkan) açmak için tek seferlik 4 MB PS2 BIOS (.bin) dosyası gerekir.\n\nŞimdi bilgisayarınızdan PS2 BIOS seçmek ister misiniz?",
                          "Для запуска этой игры PS2 на полной скорости (PCSX2 Vulkan) один раз требуется файл PS2 BIOS (.bin).\n\nВыбрать файл PS2 BIOS сейчас?",
                          "Para ejecutar este juego de PS2 a máxima velocidad (PCSX2 Vulkan) se requiere un archivo PS2 BIOS (.bin).\n\n¿Deseas seleccionar el archivo BIOS ahora?"),
                    "KairoBox — PS2 BIOS", MessageBoxButton.YesNo, MessageBoxImage.Information);

                // Choosing No copies nothing, so the re-check below fails again and the launch
                // falls through to the play engine.
                if (biosPrompt == MessageBoxResult.Yes)
                {
                    OpenFileDialog biosDialog = new OpenFileDialog
                    {
                        Title = Loc.L("PS2 BIOS faylını seçin (.bin / .rom)", "Select PS2 BIOS file (.bin / .rom)", "PS2 BIOS dosyasını seçin (.bin / .rom)", "Выберите файл PS2 BIOS (.bin / .rom)", "Selecciona archivo PS2 BIOS (.bin / .rom)"),
                        Filter = "PS2 BIOS (*.bin;*.rom;*.nvm)|*.bin;*.rom;*.nvm|*.*|*.*"
                    };
                    if (biosDialog.ShowDialog(this) == true && File.Exists(biosDialog.FileName))
                    {
                        try
                        {
                            string biosDir = Path.Combine(pcsx2Dir, "bios");
                            Directory.CreateDirectory(biosDir);
                            // The BIOS keeps its original file name and replaces any file of that
                            // name. A copy failure is reported, and the launch still continues to
                            // the re-check below.
                            File.Copy(biosDialog.FileName, Path.Combine(biosDir, Path.GetFileName(biosDialog.FileName)), true);
                        }
                        catch (Exception biosEx)
                        {
                            MessageBox.Show(Loc.L("BIOS kopyalanmadı: ", "Failed to copy BIOS: ", "BIOS kopyalanamadı: ", "Ошибка копирования BIOS: ", "Error al copiar BIOS: ") + biosEx.Message, "KairoBox", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                }
            }

            // Repeats the BIOS test so that a BIOS copied a moment ago is detected and pcsx2 is
            // chosen for this launch.
            if (!string.IsNullOrEmpty(pcsx2Exe) && File.Exists(pcsx2Exe) && (isElf || this.HasPs2BiosInstalled(pcsx2Dir)))
            {
                superScaler.EnsureOptimalPs2Config(pcsx2Dir, fsrSuperResEnabled);
                // The quoted path comes after the "--" argument. The return keeps the fallback
                // engines below from starting as well.
                StartDockedHardwareEngine(game, pcsx2Exe, pcsx2Dir, $"-portable -batch -nogui -- \"{resolvedTarget}\"", "PS2 Vulkan");
                return;
            }

            string playExe = this.FindEngineExe("play", "Play.exe");
            string playDir = !string.IsNullOrEmpty(playExe) ? Path.GetDirectoryName(playExe) : Path.Combine(this.baseDir, "engines", "play");
            if (!string.IsNullOrEmpty(playExe) && File.Exists(playExe))
            {
                superScaler.EnsureOptimalPlayPs2Config(playDir, fsrSuperResEnabled);
                // The play engine is told whether the target is an ELF or a disc. For example,
                // C:\g\a.iso gives: --disc "C:\g\a.iso".
                string playPargs = isElf ? $"--elf \"" : $"--disc \"";
                StartDockedHardwareEngine(game, playExe, playDir, playPargs + resolvedTarget + "\"", "PS2 HLE GPU");
            }
            else if (!string.IsNullOrEmpty(pcsx2Exe) && File.Exists(pcsx2Exe))
            {
                // Reached only when play is missing and pcsx2 exists but found no BIOS for a
                // non-ELF target, so pcsx2 is started anyway.
                superScaler.EnsureOptimalPs2Config(pcsx2Dir, fsrSuperResEnabled);
                StartDockedHardwareEngine(game, pcsx2Exe, pcsx2Dir, $"-portable -batch -nogui -- \"{resolvedTarget}\"", "PS2 Vulkan");
            }
            else
            {
                OpenEngineManagerDialog();
            }
        }

        /// <summary>
        /// Boots a PS3 game in rpcs3, downloading the engine first when it is absent. A .pkg path
        /// is installed instead of booted.
        /// </summary>
        private void LaunchPs3GameSeamless(GameEntry game)
        {
            string rpcsExe = this.FindEngineExe("rpcs3", "rpcs3.exe");
            string rpcsDir = !string.IsNullOrEmpty(rpcsExe) ? Path.GetDirectoryName(rpcsExe) : Path.Combine(this.baseDir, "engines", "rpcs3");

            // The first branch handles a missing engine, and every path through it returns before
            // any launch is attempted.
            if (string.IsNullOrEmpty(rpcsExe) || !File.Exists(rpcsExe))
            {
                HdEngineSpec rpcsSpec = null;
                foreach (var x in EngineManager.GetAllEngines())
                    if (x.Id == "rpcs3") { rpcsSpec = x; break; }
                if (rpcsSpec != null)
                {
                    // Stops a second download of the same engine from starting when the user
                    // launches again during a download.
                    if (EngineManager.IsDownloading("rpcs3"))
                    {
                        ShowPs5Toast(rpcsSpec.Name, Loc.L("Mühərrik artıq endirilir...", "Engine is already downloading...", "Motor zaten indiriliyor...", "Движок уже загружается...", "El motor ya se está descargando..."), true);
                        return;
                    }
                    GameEntry pendingPs3 = game;
                    ShowPs5Toast(rpcsSpec.Name, 
                        Loc.L("Mühərrik avtomatik endirilir... Bitən kimi oyun açılacaq", 
                              "Auto-downloading engine... Game will launch automatically", 
                              "Motor otomatik indiriliyor... Bitince oyun açılacak", 
                              "Автозагрузка движка... Игра запустится автоматически", 
                              "Descargando motor... El juego iniciará automáticamente"), true);
                    // Both callbacks switch to the UI thread with Dispatcher.BeginInvoke before
                    // touching txtFooterFps. Progress is shown as name and percent, for example
                    // "RPCS3: 40%".
                    EngineManager.InstallFromGitHubAsync(baseDir, rpcsSpec,
                        (pct, msg) => this.Dispatcher.BeginInvoke((System.Action)(() =>
                        {
                            if (txtFooterFps != null) txtFooterFps.Text = rpcsSpec.Name + ": " + pct + "%";
                        })),
                        (ok, msg) => this.Dispatcher.BeginInvoke((System.Action)(() =>
                        {
                            if (txtFooterFps != null) txtFooterFps.Text = Loc.L("Hazır", "Ready", "Hazır", "Готово", "Listo");
                            // The game is relaunched only if the download reports success and
                            // IsInstalled also confirms the engine. A "BUSY" result leaves the UI
                            // alone; any other failure opens the engine manager.
                            if (ok && EngineManager.IsInstalled(baseDir, rpcsSpec))
                            {
                                // Re-entering the launcher lets FindEngineExe find the freshly
                                // installed executable and take the normal launch path.
                                LaunchPs3GameSeamless(pendingPs3);
                            }
                            else if (msg != "BUSY")
                            {
                                this.OpenEngineManagerDialog();
                            }
                        })));
                    return;
                }
                // No rpcs3 entry exists in the engine list, so nothing can be downloaded and the
                // user is sent to the engine manager.
                PlayBoxLog.Error("PS3 missing rpcs3.exe");
                this.OpenEngineManagerDialog();
                return;
            }

            // Any docked engine is closed before an ISO is mounted or a new engine starts.
            this.CloseDockedEngine();

            string rawTarget = game.FilePath;
            if (rawTarget.EndsWith(".iso", StringComparison.OrdinalIgnoreCase))
            {
                // The flag is set here on the UI thread and cleared in the worker's finally block,
                // so only one ISO is mounted at a time.
                if (ps3MountInProgress)
                {
                    ShowPs5Toast("PlayStation 3", Loc.L("PS3 diski artıq hazırlanır, zəhmət olmasa gözləyin...", "PS3 ISO is already mounting, please wait...", "PS3 ISO zaten hazırlanıyor, lütfen bekleyin...", "PS3 ISO уже монтируется, подождите...", "El ISO de PS3 ya se está montando, espera..."), true);
                    return;
                }
                ps3MountInProgress = true;
                ShowPs5Toast("PlayStation 3", Loc.L("PS3 ISO hazırlanır...", "Preparing PS3 ISO...", "PS3 ISO hazırlanıyor...", "Подготовка PS3 ISO...", "Preparando ISO de PS3..."), true);
                // Mounting and waiting for PowerShell can block for up to 10 seconds, so it runs
                // off the UI thread.
                ThreadPool.QueueUserWorkItem(param0 =>
                {
                    // The defaults mean a failed mount or a missing EBOOT.BIN still launches rpcs3
                    // with the raw .iso path, and no mount is recorded.
                    string bootTarget = rawTarget;
                    string pendingMount = "";
                    bool encryptedErr = false;
                    try
                    {
                        PlayBoxLog.Info("PS3_ISO mounting (async): " + rawTarget);
                        // The ISO path comes from the PS3_ISO_PATH environment variable, so it is
                        // never spliced into the command text. The script mounts the image, waits
                        // 350 ms, and prints the volume's drive letter.
                        ProcessStartInfo psi = new ProcessStartInfo("powershell.exe",
                            "-NoProfile -NonInteractive -Command \"$m = Mount-DiskImage -ImagePath $env:PS3_ISO_PATH" +
                            " -PassThru; Start-Sleep -Milliseconds 350; ($m | Get-Volume).DriveLetter\"")
                        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
                        psi.EnvironmentVariables["PS3_ISO_PATH"] = rawTarget;
                        string driveLetter = "";
                        Process p = Process.Start(psi);
                        try
                        {
                            StringBuilder mOut = new StringBuilder();
                            // The output handler runs on another thread, so the buffer is locked
                            // on every append and on the final read.
                            p.OutputDataReceived += (ms, me) => { if (!string.IsNullOrEmpty(me.Data)) lock (mOut) mOut.AppendLine(me.Data); };
                            p.BeginOutputReadLine();
                            // After 10 seconds PowerShell is killed and whatever output has
                            // arrived so far is used. The extra WaitForExit() after a successful
                            // timed wait lets the asynchronous output events finish first.
                            if (!p.WaitForExit(10000))
                            {
                                try { p.Kill(); } catch { }
                            }
                            else
                                p.WaitForExit();
                            lock (mOut) driveLetter = mOut.ToString().Trim();
                        }
                        finally
                        {
                            p?.Dispose();
                        }
                        PlayBoxLog.Info("PS3_ISO mounted drive='" + driveLetter + "'");
                        if (!string.IsNullOrEmpty(driveLetter))
                        {
                            // Only the first character of the trimmed output is used. For example,
                            // "E" gives E:\PS3_GAME\USRDIR\EBOOT.BIN.
                            char dl = driveLetter[0];
                            string ebootPath = dl + ":\\PS3_GAME\\USRDIR\\EBOOT.BIN";
                            if (File.Exists(ebootPath))
                            {
                                byte[] sig = new byte[4];
                                using (FileStream fs = File.OpenRead(ebootPath))
                                    fs.Read(sig, 0, 4);

                                // The first four bytes of EBOOT.BIN are compared with a fixed
                                // signature. A mismatch is treated as an encrypted image.
                                bool isSce = (sig[0] == 0x53 && sig[1] == 0x43 && sig[2] == 0x45 && sig[3] == 0x00);
                                if (!isSce)
                                {
                                    // The image is dismounted without waiting for PowerShell to
                                    // finish, and no launch follows for this ISO.
                                    ProcessStartInfo dismountPsi = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -Command \"Dismount-DiskImage -ImagePath $env:PS3_ISO_PATH | Out-Null\"") { UseShellExecute = false, CreateNoWindow = true };
                                    dismountPsi.EnvironmentVariables["PS3_ISO_PATH"] = rawTarget;
                                    Process.Start(dismountPsi);
                                    PlayBoxLog.Warn("PS3_ISO encrypted: " + rawTarget);
                                    encryptedErr = true;
                                }
                                else
                                {
                                    // The ISO path is recorded so the UI thread can store it in
                                    // mountedPs3IsoPath once the engine has started.
                                    pendingMount = rawTarget;
                                    bootTarget = ebootPath;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        PlayBoxLog.Error("PS3_ISO mount err: " + ex.Message);
                    }
                    finally
                    {
                        // Runs whether the mount succeeds, fails or throws, so a later launch is
                        // never blocked by the flag.
                        ps3MountInProgress = false;
                    }
                    // The result is shown and the engine started on the UI thread, because
                    // superScaler, StartDockedHardwareEngine and MessageBox are called from there.
                    this.Dispatcher.BeginInvoke((System.Action)(() =>
                    {
                        if (encryptedErr)
                        {
                            MessageBox.Show(
                                Loc.L("Bu PS3 .iso faylı şifrələnib (encrypted). RPCS3 yalnız deşifrə olunmuş (decrypted) PS3 ISO və ya qovluq formatını açır.",
                                      "This PS3 .iso file is encrypted. RPCS3 only boots decrypted PS3 ISO or folder format.",
                                      "Bu PS3 .iso dosyası şifreli (encrypted). RPCS3 yalnızca şifresi çözülmüş PS3 ISO veya klasör açar.",
                                      "Этот файл PS3 .iso зашифрован. RPCS3 запускает только расшифрованные PS3 ISO или папки.",
                                      "Este archivo PS3 .iso está cifrado. RPCS3 solo inicia ISO de PS3 descifradas o carpetas."),
                                "KairoBox — PS3",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                            return;
                        }

                        superScaler.EnsureOptimalPs3Config(rpcsDir, fsrSuperResEnabled);
                        string cmdActionArguments = "--high-res-timer enabled --no-gui \"" + bootTarget + "\"";
                        StartDockedHardwareEngine(game, rpcsExe, rpcsDir, cmdActionArguments, "PS3 Vulkan");
                        // mountedPs3IsoPath is set only when the EBOOT.BIN inside a mounted image
                        // was booted. Otherwise its value stays unchanged.
                        if (!string.IsNullOrEmpty(pendingMount)) mountedPs3IsoPath = pendingMount;
                    }));
                });
                return;
            }

            superScaler.EnsureOptimalPs3Config(rpcsDir, fsrSuperResEnabled);
            // A .pkg is installed with --installpkg. Anything else boots without the GUI, for
            // example: --high-res-timer enabled --no-gui "D:\g\x".
            string cmdArgs = rawTarget.EndsWith(".pkg", StringComparison.OrdinalIgnoreCase)
                ? $"--installpkg \"{rawTarget}\""
                : "--high-res-timer enabled --no-gui \"" + rawTarget + "\"";
            StartDockedHardwareEngine(game, rpcsExe, rpcsDir, cmdArgs, "PS3 Vulkan");
        }

        /// <summary>
        /// Returns engines\&lt;subFolder&gt;\&lt;exeName&gt; under baseDir if it exists there.
        /// Otherwise it searches every subfolder and returns whichever match Directory.GetFiles
        /// lists first. It returns null when the folder is absent, nothing matches, or the search
        /// throws.
        /// </summary>
        private string FindEngineExe(string subFolder, string exeName)
        {
            try
            {
                string root = Path.Combine(this.baseDir, "engines", subFolder);
                if (!Directory.Exists(root)) return null;
                string direct = Path.Combine(root, exeName);
                if (File.Exists(direct)) return direct;
                string[] files = Directory.GetFiles(root, exeName, SearchOption.AllDirectories);
                return files.Length > 0 ? files[0] : null;
            }
            catch { return null; }
        }
    }
}

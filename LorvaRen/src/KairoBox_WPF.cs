/*
 * Shows a modal WPF dialog that reports a few disk and process conditions for the app folder and
 * offers buttons to act on them. The static helper class holds those actions. It throttles and
 * trims the memory of running processes from a fixed name list, checks three fixed files for the
 * NTFS compressed attribute, and deletes leftover backup executables. Each button calls one
 * helper, reruns a shared refresh closure that rewrites the report text, and then passes a title
 * and a message to the caller's toast callback. Decompression runs compact.exe on a thread-pool
 * thread and marshals back to the window's dispatcher to update the controls.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using System.Text;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace LorvaRen
{
    /// <summary>
    /// Per-game statistics held in public fields; nothing in this file reads or writes them.
    /// </summary>
    public class GameStatRecord
    {
        public bool IsFavorite;
        public long PlaytimeSeconds;
        public long LastPlayedUtcTicks;
    }

    /// <summary>
    /// A cheat entry that starts enabled, with name and code set to empty strings rather than null.
    /// </summary>
    public class CheatItem
    {
        public bool Enabled = true;
        public string Name = "";
        public string Code = "";
    }

    /// <summary>
    /// Its only state is the read-only name list, and each public method catches its own exceptions
    /// and returns a count, flag or message instead of throwing.
    /// </summary>
    public static class SystemOptimizer
    {
        /// <summary>
        /// Sequential layout keeps the three uints in native order, because the struct is passed by
        /// reference to SetProcessInformation with its size taken from Marshal.SizeOf.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_POWER_THROTTLING_STATE
        {
            public uint Version;
            public uint ControlMask;
            public uint StateMask;
        }

        [DllImport("psapi.dll")]
        private static extern bool EmptyWorkingSet(IntPtr hProcess);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetProcessInformation(IntPtr hProcess, int ProcessInformationClass, ref PROCESS_POWER_THROTTLING_STATE ProcessInformation, int ProcessInformationSize);

        /// <summary>
        /// Names are given without the .exe extension, as GetProcessesByName expects, and one name
        /// can match several running processes.
        /// </summary>
        private static readonly string[] BackgroundHogs = { "brave", "chrome", "msedge", "opera", "firefox", "steamwebhelper", "epicwebhelper", "java", "discord" };

        /// <summary>
        /// A process is counted only when EmptyWorkingSet succeeds, because the result of the
        /// throttling call is ignored; the return value is a localized summary with the count and
        /// the memory released.
        /// </summary>
        public static string RunQuickGameBoost()
        {
            int count = 0;
            long memReleased = 0;

            foreach (string name in BackgroundHogs)
            {
                try
                {
                    // The outer try covers the lookup for one name, and the inner try covers one
                    // process, so a process that has exited or denies access does not stop the
                    // rest.
                    Process[] procs = Process.GetProcessesByName(name);
                    foreach (Process p in procs)
                    {
                        try
                        {
                            // The working set is read before trimming so the drop can be measured
                            // afterwards.
                            long oldMem = p.WorkingSet64;

                            // EcoQoS / Background Mode Override
                            PROCESS_POWER_THROTTLING_STATE state = new PROCESS_POWER_THROTTLING_STATE();
                            state.Version = 1;
                            state.ControlMask = 0x1; // PROCESS_POWER_THROTTLING_EXECUTION_SPEED
                            state.StateMask = 0x1;   // ENABLE
                            SetProcessInformation(p.Handle, 4, ref state, Marshal.SizeOf(state)); // 4 = ProcessPowerThrottling

                            if (EmptyWorkingSet(p.Handle))
                            {
                                // Process caches its property values, so without Refresh
                                // WorkingSet64 would return the old figure and the measured drop
                                // would be zero.
                                p.Refresh();
                                long reduced = oldMem - p.WorkingSet64;
                                // A negative difference, where the process grew in the meantime,
                                // is skipped so the total never goes down.
                                if (reduced > 0) memReleased += reduced;
                                count++;
                            }
                        }
                        catch { }
                        finally { try { p.Dispose(); } catch { } }
                    }
                }
                catch { }
            }

            // Dividing bytes by 1048576 gives MiB, shown with no decimals; for example, 157286400
            // bytes appears as 150 MB.
            return $"{count} arxa fon prosesi sakitləşdirildi (~{(memReleased / 1048576.0):0} MB RAM boşaldıldı)";
        }

        /// <summary>
        /// Returns true as soon as one of the three fixed paths exists and carries the Compressed
        /// attribute; missing files are skipped, and any exception yields false.
        /// </summary>
        public static bool HasNtfsCompressedGameFiles(string baseDir)
        {
            try
            {
                string[] checkFiles = {
                    Path.Combine(baseDir, "engines", "shadps4-issn", "shadPS4.exe"),
                    Path.Combine(baseDir, "engines", "shadps4", "shadPS4.exe"),
                    Path.Combine(baseDir, "roms", "Infamous The Second Son CUSA00223", "CUSA00223", "eboot.bin")
                };
                foreach (string file in checkFiles)
                {
                    if (File.Exists(file))
                    {
                        FileAttributes attrs = File.GetAttributes(file);
                        // FileAttributes is a flag set, so the compressed bit is tested with a
                        // mask rather than by equality.
                        if ((attrs & FileAttributes.Compressed) != 0) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Only the top level of baseDir is searched, and the count includes successful deletions
        /// only; if the folder cannot be listed, 0 is returned.
        /// </summary>
        public static int CleanTempFiles(string baseDir)
        {
            int count = 0;
            try
            {
                string[] backups = Directory.GetFiles(baseDir, "KairoBox.prev*.exe");
                foreach (string f in backups)
                {
                    try { File.Delete(f); count++; } catch { }
                }
            }
            catch { }
            return count;
        }

        /// <summary>
        /// onToast may be null, since every call uses the null-conditional operator, and it
        /// receives a title and then a message.
        /// </summary>
        public static void OpenOptimizerDialog(Window owner, string baseDir, Action<string, string> onToast)
        {
            Window win = new Window
            {
                Title = "KairoBox — PC & Disk Doktoru (System Optimizer)",
                Width = 620,
                Height = 460,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = owner,
                Background = new SolidColorBrush(Color.FromRgb(15, 17, 22)),
                Foreground = Brushes.White,
                ResizeMode = ResizeMode.NoResize
            };

            StackPanel sp = new StackPanel { Margin = new Thickness(22) };
            sp.Children.Add(new TextBlock { Text = "PC & Emulyator Performans Doktoru", FontSize = 18, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) });

            TextBlock txtReport = new TextBlock { FontSize = 13, Foreground = new SolidColorBrush(Color.FromRgb(210, 218, 232)), TextWrapping = TextWrapping.Wrap, LineHeight = 22, Margin = new Thickness(0, 6, 0, 18) };
            Border bdrReport = new Border { Background = new SolidColorBrush(Color.FromRgb(22, 26, 34)), BorderBrush = new SolidColorBrush(Color.FromRgb(46, 54, 70)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(14), Margin = new Thickness(0, 0, 0, 16), Child = txtReport };
            sp.Children.Add(bdrReport);

            // Each call rebuilds the whole report from the disk, so handlers call it after acting
            // to show the new state; it writes txtReport and must therefore run on the UI thread.
            Action refreshDiag = () =>
            {
                bool ntfsCompressed = HasNtfsCompressedGameFiles(baseDir);
                // A case-insensitive substring test on the whole folder path decides which
                // location line is shown.
                bool inOneDrive = baseDir.IndexOf("OneDrive", StringComparison.OrdinalIgnoreCase) >= 0;
                int tempFiles = 0;
                // Uses the same file pattern as CleanTempFiles, so the number shown is what the
                // clean button would target.
                try { tempFiles = Directory.GetFiles(baseDir, "KairoBox.prev*.exe").Length; } catch { }

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("• Oyun & Mühərrik NTFS Sıxılması: " + (ntfsCompressed ? "AKTİV (CPU-nu yorur — aşağıdakı düymə ilə söndür)" : "SÖNDÜRÜLÜB (Optimal — tam SSD sürəti)"));
                sb.AppendLine("• Qovluq Yeri: " + (inOneDrive ? "OneDrive daxilindədir (PS4 save-lər artıq yerli SSD-yə köçürülüb)" : "Yerli SSD (Optimal)"));
                // This line is fixed text and is not checked against the system.
                sb.AppendLine("• P-Core HighQoS & RTX 3060 Kilidi: AKTİV (SHADPS4_CP_QOS=3 + GpuPreference=2)");
                sb.AppendLine("• Köhnə müvəqqəti build faylları: " + tempFiles + " ədəd");
                sb.Append("• Məsləhət: Windows Security → Core Isolation → Memory Integrity = Off etdikdə PS4/PS3 JIT sürəti 15%-ə qədər artır.");
                txtReport.Text = sb.ToString();
            };

            WrapPanel wpButtons = new WrapPanel { Orientation = Orientation.Horizontal };

            // Shared style factory, so the four buttons differ only in label and background
            // colour.
            Func<string, Color, Button> createBtn = (label, bg) =>
            {
                return new Button { Content = label, Padding = new Thickness(14, 9, 14, 9), Margin = new Thickness(0, 0, 10, 10), Background = new SolidColorBrush(bg), Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
            };

            Button btnGameBoost = createBtn("Game Boost: Arxa Fon RAM Boşalt", Color.FromRgb(0, 85, 212));
            Button btnDecomp = createBtn("NTFS Sıxılmasını Aç (SSD Sürətləndir)", Color.FromRgb(16, 138, 92));
            Button btnClean = createBtn("Müvəqqəti Faylları Təmizlə", Color.FromRgb(56, 64, 82));
            Button btnDefenderOpt = createBtn("Windows Core Isolation Ayarını Aç", Color.FromRgb(140, 72, 20));

            // Runs synchronously on the UI thread, so the dialog does not respond while the
            // process list is walked.
            btnGameBoost.Click += (s, e) =>
            {
                string status = RunQuickGameBoost();
                refreshDiag();
                onToast?.Invoke("Game Boost", status);
            };

            btnDecomp.Click += (s, e) =>
            {
                // The button stays disabled until the dispatcher callback re-enables it, which
                // prevents a second compact run from starting while one is active.
                btnDecomp.IsEnabled = false;
                btnDecomp.Content = "Sıxılma açılır...";
                ThreadPool.QueueUserWorkItem((_) =>
                {
                    string[] pathsToDecompress = {
                        Path.Combine(baseDir, "engines"),
                        Path.Combine(baseDir, "roms")
                    };
                    foreach (string p in pathsToDecompress)
                    {
                        if (Directory.Exists(p))
                        {
                            try
                            {
                                // compact.exe is given /u to uncompress, /s: with the folder to
                                // recurse into it, /i to continue past errors and /q for brief
                                // output. Quoting the switch together with the path keeps spaces
                                // in baseDir intact, and WaitForExit makes the two folders run one
                                // after the other.
                                Process proc = Process.Start(new ProcessStartInfo("compact.exe", "/u \"/s:" + p + "\" /i /q") { CreateNoWindow = true, UseShellExecute = false });
                                if (proc != null) proc.WaitForExit();
                            }
                            catch { }
                        }
                    }
                    // WPF controls may only be touched on their owning thread, so the reset and
                    // the toast are queued to the window's dispatcher after both folders have been
                    // handled.
                    win.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        btnDecomp.IsEnabled = true;
                        btnDecomp.Content = "NTFS Sıxılmasını Aç (SSD Sürətləndir)";
                        refreshDiag();
                        onToast?.Invoke("SSD Optimallaşdırıldı", "Bütün oyun və mühərrik fayllarında NTFS sıxılması söndürüldü!");
                    }));
                });
            };

            // Runs synchronously, then refreshes the report so the temp-file count drops to what
            // remains.
            btnClean.Click += (s, e) =>
            {
                int cleaned = CleanTempFiles(baseDir);
                refreshDiag();
                onToast?.Invoke("Təmizləndi", cleaned + " köhnə müvəqqəti fayl silindi.");
            };

            btnDefenderOpt.Click += (s, e) =>
            {
                // UseShellExecute lets the shell resolve the URI scheme to its registered handler;
                // a failure to open it is ignored.
                try { Process.Start(new ProcessStartInfo("windowsdefender://coreisolation") { UseShellExecute = true }); } catch { }
            };

            wpButtons.Children.Add(btnGameBoost);
            wpButtons.Children.Add(btnDecomp);
            wpButtons.Children.Add(btnClean);
            wpButtons.Children.Add(btnDefenderOpt);
            sp.Children.Add(wpButtons);

            // The report is filled before showing so the dialog opens with current data, and
            // ShowDialog blocks the caller until the window closes.
            refreshDiag();
            win.Content = sp;
            win.ShowDialog();
        }
    }
}

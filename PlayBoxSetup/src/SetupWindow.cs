/*
 * Builds a borderless WPF installer window entirely in code and runs it from Main. Clicking the
 * install area calls StartInstall, which reads the folder and checkbox choices on the UI thread
 * and then works on a thread-pool thread. That thread stops running copies of the app, extracts a
 * zip embedded as a manifest resource, creates shortcuts through CreateShortcut, and writes a
 * per-user uninstall registry key. Progress, completion and errors reach the controls only through
 * Dispatcher.BeginInvoke, because WPF controls belong to the thread that created them. The
 * installing flag blocks a second start and the close button while work runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace PlayBoxSetup
{
    /// <summary>
    /// There is no XAML behind this window; the fields keep the controls that StartInstall reads or
    /// updates after the constructor has built them.
    /// </summary>
    public class SetupWindow : Window
    {
        private TextBox tbDir;
        private CheckBox cbDesktop, cbStartMenu, cbLaunch;
        private ProgressBar pb;
        private TextBlock lblStatus;
        private Border btnInstall;
        private TextBlock btnInstallText;
        /// <summary>
        /// Set true when an install starts, which makes StartInstall return early and the close
        /// button do nothing; only the failure path sets it back to false, since success closes the
        /// window.
        /// </summary>
        private bool installing = false;

        /// <summary>
        /// WPF needs its UI thread to be a single-threaded apartment; Run shows this window and
        /// pumps messages until it closes.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            var app = new Application();
            app.Run(new SetupWindow());
        }

        public SetupWindow()
        {
            Title = "RenlaFen Setup";
            Width = 540; Height = 380;
            // With no system title bar there is no built-in close box or drag area, so the custom
            // title bar below supplies both.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Brushes.Black;
            Foreground = Brushes.White;
            FontFamily = new FontFamily("Segoe UI");

            var outerBorder = new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromArgb(255, 24, 28, 36)),
                BorderThickness = new Thickness(1),
                Background = Brushes.Black,
                Padding = new Thickness(26, 20, 26, 22)
            };
            var mainStack = new StackPanel();

            var titleBar = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
            // DragMove throws if the left button is no longer pressed when it runs, so the
            // exception is swallowed instead of ending the app.
            titleBar.MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };
            var closeBtn = new Border
            {
                Width = 28, Height = 28, CornerRadius = new CornerRadius(7),
                Background = new SolidColorBrush(Color.FromArgb(30, 255, 255, 255)),
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = new TextBlock { Text = "✕", FontSize = 12, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
            // Clicks are ignored while installing is true, so the window stays open until the
            // worker finishes or fails.
            closeBtn.MouseLeftButtonDown += (s, e) => { if (!installing) Close(); };
            DockPanel.SetDock(closeBtn, Dock.Right);
            titleBar.Children.Add(closeBtn);
            var titleStack = new StackPanel();
            titleStack.Children.Add(new TextBlock { Text = "RenlaFen Setup", FontSize = 20, FontWeight = FontWeights.Bold, Foreground = Brushes.White });
            titleStack.Children.Add(new TextBlock { Text = "v3.0.0 • 60+ Consoles • RenlaFen Ecosystem", FontSize = 11.5, Foreground = new SolidColorBrush(Color.FromArgb(255, 136, 156, 186)) });
            titleBar.Children.Add(titleStack);
            mainStack.Children.Add(titleBar);

            mainStack.Children.Add(new TextBlock { Text = "Quraşdırılacaq qovluq (Install Folder):", FontSize = 12, Foreground = new SolidColorBrush(Color.FromArgb(255, 180, 196, 222)), Margin = new Thickness(0, 0, 0, 6) });
            var dirDock = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
            // Defaults to a folder under the current user's local application data, which that
            // user can normally write without elevation.
            string defaultDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenlaFen");
            tbDir = new TextBox { Text = defaultDir, Height = 32, Padding = new Thickness(8, 5, 8, 5), Background = new SolidColorBrush(Color.FromArgb(255, 20, 27, 42)), Foreground = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromArgb(255, 52, 70, 102)), BorderThickness = new Thickness(1), VerticalContentAlignment = VerticalAlignment.Center };
            dirDock.Children.Add(tbDir);
            mainStack.Children.Add(dirDock);

            cbDesktop = new CheckBox { Content = "İş masasında qısayol yarat (Desktop shortcut)", IsChecked = true, Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 7) };
            cbStartMenu = new CheckBox { Content = "Start Menyuya əlavə et (Start Menu)", IsChecked = true, Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 7) };
            cbLaunch = new CheckBox { Content = "Quraşdırıldıqdan sonra PlayBox-u başlat", IsChecked = true, Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 16) };
            mainStack.Children.Add(cbDesktop);
            mainStack.Children.Add(cbStartMenu);
            mainStack.Children.Add(cbLaunch);

            pb = new ProgressBar { Height = 8, Minimum = 0, Maximum = 100, Value = 0, Margin = new Thickness(0, 0, 0, 8), Foreground = new SolidColorBrush(Color.FromArgb(255, 0, 169, 224)), Background = new SolidColorBrush(Color.FromArgb(255, 24, 32, 48)), BorderThickness = new Thickness(0) };
            mainStack.Children.Add(pb);

            lblStatus = new TextBlock { Text = "Quraşdırmaya hazırdır (Admin hüququ tələb olunmur).", FontSize = 11.5, Foreground = new SolidColorBrush(Color.FromArgb(255, 144, 164, 194)), Margin = new Thickness(0, 0, 0, 14) };
            mainStack.Children.Add(lblStatus);

            btnInstallText = new TextBlock { Text = "Quraşdır (Install)", FontSize = 14, FontWeight = FontWeights.Bold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // A rounded Border with a TextBlock child acts as the button; btnInstallText is kept
            // so its label can change during and after an install.
            btnInstall = new Border { Height = 40, CornerRadius = new CornerRadius(20), Background = new SolidColorBrush(Color.FromArgb(255, 0, 85, 212)), Cursor = System.Windows.Input.Cursors.Hand, Child = btnInstallText };
            // Fires on mouse-up; repeated clicks are rejected inside StartInstall by the
            // installing flag.
            btnInstall.MouseLeftButtonUp += (s, e) => { StartInstall(); };
            mainStack.Children.Add(btnInstall);

            outerBorder.Child = mainStack;
            Content = outerBorder;
        }

        private void StartInstall()
        {
            if (installing) return;
            string targetDir = (tbDir.Text ?? "").Trim();
            // An empty or all-whitespace path returns before installing is set, so the button
            // stays usable and nothing changes.
            if (string.IsNullOrEmpty(targetDir)) return;
            installing = true;
            btnInstallText.Text = "Quraşdırılır...";
            // The checkboxes are read here, on the UI thread, because the worker may not touch
            // controls; IsChecked is nullable, so only an explicit true counts.
            bool addDesktop = cbDesktop.IsChecked == true;
            bool addStart = cbStartMenu.IsChecked == true;
            bool autoLaunch = cbLaunch.IsChecked == true;

            ThreadPool.QueueUserWorkItem((_) =>
            {
                try
                {
                    // Running copies are killed first so their files can be overwritten; each
                    // waits at most 500 ms, and failures such as a process that already exited are
                    // ignored.
                    foreach (var proc in Process.GetProcessesByName("RenlaFen"))
                    {
                        try { proc.Kill(); proc.WaitForExit(500); } catch { }
                    }
                    Directory.CreateDirectory(targetDir);
                    Directory.CreateDirectory(Path.Combine(targetDir, "roms"));
                    Directory.CreateDirectory(Path.Combine(targetDir, "saves"));
                    // A missing resource yields null, which is turned into an exception so the
                    // catch below shows it in the status line.
                    using (Stream zipStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PlayBoxPayload.zip"))
                    {
                        if (zipStream == null) throw new Exception("Installer payload tapılmadı.");
                        // Normalizes the target to a full path ending in exactly one separator,
                        // for example both C:\Games and C:\Games\ become C:\Games\.
                        string basePath = Path.GetFullPath(targetDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                        using (ZipArchive archive = new ZipArchive(zipStream, ZipArchiveMode.Read))
                        {
                            // Math.Max keeps the divisor at least 1, so an empty archive cannot
                            // cause a division by zero.
                            int total = Math.Max(1, archive.Entries.Count);
                            int done = 0;
                            foreach (ZipArchiveEntry entry in archive.Entries)
                            {
                                string destPath = Path.GetFullPath(Path.Combine(targetDir, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                                // basePath ends in a separator, so a sibling folder such as
                                // "RenlaFen2" fails this prefix test; entries whose names climb out
                                // of the target folder with ".." are skipped without error.
                                if (!destPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase)) continue;
                                // An entry with an empty Name is a directory entry whose full name
                                // ends in a slash, so only the folder is created.
                                if (string.IsNullOrEmpty(entry.Name))
                                {
                                    Directory.CreateDirectory(destPath);
                                }
                                else
                                {
                                    // Parent folders are created first because ExtractToFile does
                                    // not create them; true lets it overwrite files from an
                                    // earlier install.
                                    Directory.CreateDirectory(Path.GetDirectoryName(destPath));
                                    entry.ExtractToFile(destPath, true);
                                }
                                done++;
                                // Extraction fills 0 to 90 percent with integer division, for
                                // example 3 of 4 entries gives 3 * 90 / 4 = 67; the last step to
                                // 100 is set on completion. pct is a fresh local each pass, so
                                // each queued update shows its own value.
                                int pct = done * 90 / total;
                                Dispatcher.BeginInvoke(new Action(() => { pb.Value = pct; lblStatus.Text = "Fayllar çıxarılır... " + pct + "%"; }));
                            }
                        }
                    }

                    // Only the icon and uninstaller are checked for existence before use; the
                    // executable is checked only before the optional launch.
                    string exePath = Path.Combine(targetDir, "RenlaFen.exe");
                    string icoPath = Path.Combine(targetDir, "RenlaFen.ico");
                    string uninstallExe = Path.Combine(targetDir, "Uninstall.exe");

                    if (addDesktop)
                    {
                        string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "RenlaFen.lnk");
                        CreateShortcut(lnk, exePath, targetDir, icoPath);
                    }
                    if (addStart)
                    {
                        // The Programs special folder is the current user's Start Menu programs
                        // folder, so a subfolder there holds the shortcuts.
                        string startDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "RenlaFen");
                        Directory.CreateDirectory(startDir);
                        CreateShortcut(Path.Combine(startDir, "RenlaFen.lnk"), exePath, targetDir, icoPath);
                        if (File.Exists(uninstallExe))
                            CreateShortcut(Path.Combine(startDir, "Uninstall RenlaFen.lnk"), uninstallExe, targetDir, icoPath);
                    }
                    try
                    {
                        // A per-user key under the Uninstall path lists the app among this user's
                        // installed programs; any registry failure is swallowed so it does not
                        // fail an otherwise complete install.
                        using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\RenlaFen"))
                        {
                            if (k != null)
                            {
                                k.SetValue("DisplayName", "RenlaFen Multi-Console Emulator");
                                k.SetValue("DisplayVersion", "3.0.0");
                                k.SetValue("Publisher", "RenlaFen");
                                k.SetValue("InstallLocation", targetDir);
                                k.SetValue("DisplayIcon", exePath);
                                // The uninstaller path is wrapped in double quotes so a folder
                                // containing spaces is read as one command.
                                if (File.Exists(uninstallExe)) k.SetValue("UninstallString", "\"" + uninstallExe + "\"");
                            }
                        }
                    }
                    catch { }

                    // Runs on the UI thread after all file and registry work; closing the only
                    // window ends Application.Run and so the installer process.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        pb.Value = 100;
                        lblStatus.Text = "Quraşdırma tamamlandı!";
                        if (autoLaunch && File.Exists(exePath))
                            try { Process.Start(new ProcessStartInfo(exePath) { WorkingDirectory = targetDir }); } catch { }
                        Close();
                    }));
                }
                catch (Exception ex)
                {
                    // ex is captured by the lambda; resetting installing lets the user retry with
                    // the same or a different folder.
                    Dispatcher.BeginInvoke(new Action(() => { installing = false; btnInstallText.Text = "Yenidən cəhd et"; lblStatus.Text = "Xəta: " + ex.Message; }));
                }
            });
        }

        /// <summary>
        /// Writes a .lnk file by running a PowerShell script that uses the WScript.Shell COM
        /// object; every error is ignored, so a failed shortcut never stops the install.
        /// </summary>
        private static void CreateShortcut(string lnkPath, string targetPath, string workDir, string iconPath)
        {
            try
            {
                // Each path goes inside a PowerShell single-quoted string, where a literal quote
                // is written as two quotes, for example O'Neil becomes O''Neil; the icon line is
                // added only when the icon file exists.
                string script = "$s = (New-Object -ComObject WScript.Shell).CreateShortcut('" + lnkPath.Replace("'", "''") + "'); $s.TargetPath = '" + targetPath.Replace("'", "''") + "'; $s.WorkingDirectory = '" + workDir.Replace("'", "''") + "'; " + (File.Exists(iconPath) ? "$s.IconLocation = '" + iconPath.Replace("'", "''") + "'; " : "") + "$s.Save()";
                var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + script + "\"") { UseShellExecute = false, CreateNoWindow = true };
                // Waits at most 5 seconds for PowerShell so a hung script cannot stall the worker
                // indefinitely; p is null-checked in case no process object is returned.
                using (var p = Process.Start(psi)) { p?.WaitForExit(5000); }
            }
            catch { }
        }
    }
}

/*
 * Hosts an external emulator process inside this window and keeps it running: launching it,
 * docking its largest visible window into the viewport, sampling its CPU, RAM and GPU load for the
 * HUD, and tearing it down. StartDockedHardwareEngine starts the process, sets priority and audio
 * state, suspends the built-in host and starts a 120 ms dispatcher timer. OnDockWatchTick on that
 * timer docks or resizes the engine window and detects exit, then calls CloseDockedEngine.
 * CloseDockedEngine resets the shared fields (dockedEngineProc, dockedEngineHwnd, activeDockedTag)
 * before the process is shut down on a pool thread. SampleHdTelemetryTick runs off the UI thread
 * and reads those same fields, so it re-checks them after each hop to the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using Microsoft.Win32;
using System.IO.Compression;

namespace LorvaRen
{
    public partial class NexusWindow : Window
    {
        /// <summary>
        /// Builds the secondary HUD line by joining segments with bullets. Example: docked tag
        /// "PS3", scaler short name "FSR", super resolution on, 2x frame generation and pixel-sharp
        /// on give "PS3 • FSR ON • 120Hz • Crisp • F4: HUD".
        /// </summary>
        private String BuildHdHudSubLine()
        {
            // Only a null tag falls back to "HD". The empty string that CloseDockedEngine stores
            // is shown as an empty first segment.
            String engine = activeDockedTag ?? "HD";
            Boolean isPs4 = runningGame != null && runningGame.ConsoleTag == "PS4";

            var segments = new List<String>();
            segments.Add(isPs4 ? "PS4 Vulkan" : engine);

            // The upscaler label depends on the engine. A PS4-tagged game with DLSS reports DLSS
            // state. Any other PS4 game reports the fixed FSR+RCAS chain. All other engines use
            // the active scaler's own short name.
            if (isPs4 && activePs4HasDlss)
            {
                segments.Add(fsrSuperResEnabled ? "NVIDIA DLSS ON" : "DLSS OFF (Native)");
            }
            else
            {
                segments.Add((isPs4 ? "FSR+RCAS " : superScaler.UpscalerShortName + " ") + (fsrSuperResEnabled ? "ON" : "OFF"));
            }

            if (frameGen2xEnabled) segments.Add("120Hz");
            // Pixel-sharp and smooth are exclusive in the display, and sharp wins when both flags
            // are set, matching the scaler mode order in ApplyExternalHdGraphicsLive.
            if (pixelSharpEnabled) segments.Add("Crisp");
            else if (smoothBilinear) segments.Add("Smooth");
            if (crtEnabled) segments.Add("CRT");
            if (hdExplicitBezelEnabled) segments.Add("4:3");

            segments.Add("F4: HUD");
            return String.Join("  •  ", segments.ToArray());
        }

        /// <summary>
        /// Pushes the current graphics toggles to a running hardware engine and refreshes the
        /// overlay and HUD text. Only the PS4 path rewrites engine config. Other engines just get
        /// the UI refresh.
        /// </summary>
        private void ApplyExternalHdGraphicsLive(Boolean srChanged)
        {
            if (!IsHardwareEngineActive()) return;

            try
            {
                Boolean isPs4 = runningGame != null && runningGame.ConsoleTag == "PS4";
                if (isPs4 && !String.IsNullOrEmpty(activePs4EngineDir) && superScaler != null)
                {
                    // Maps the toggles onto the numeric scaler mode: 1 when pixel-sharp is set
                    // (even if smooth is too), 2 for smooth only, and 0 for neither.
                    Int32 scalerMode = pixelSharpEnabled ? 1 : (smoothBilinear ? 2 : 0);
                    superScaler.EnsureOptimalPs4Config(activePs4EngineDir, fsrSuperResEnabled, null, baseDir, frameGen2xEnabled, scalerMode, runningGame != null ? runningGame.FilePath : null);

                    // The live hotkey flips DLSS inside the engine rather than setting it.
                    // hdDlssLiveState records the state last sent, so a repeated call with the
                    // same setting sends no second key press and does not toggle DLSS back off.
                    if (srChanged && activePs4HasDlss && hdDlssLiveState != fsrSuperResEnabled)
                    {
                        hdDlssLiveState = fsrSuperResEnabled;
                        SendKeyToDockedEngine(0x24); // VK_HOME live hotkey
                    }
                }

                UpdateHdFxOverlay();
                if (txtHdHudSub != null) txtHdHudSub.Text = BuildHdHudSubLine();
            }
            catch { }
        }

        /// <summary>
        /// Timer callback that gathers engine telemetry off the UI thread and posts the formatted
        /// text back to the dispatcher. It also drives the pending external-audio retry and the
        /// periodic save-attribute cleanup.
        /// </summary>
        private void SampleHdTelemetryTick(Object state)
        {
            // Re-entrancy guard. If the previous tick is still sampling (GPU counter enumeration
            // can be slow), this tick returns at once. Every exit path, including the early
            // returns below, reaches the finally that resets the flag to 0.
            if (Interlocked.CompareExchange(ref hdTelemetrySampling, 1, 0) != 0) return;

            try
            {
                // Retry the pending external audio sync
                if (extAudioPending)
                {
                    try
                    {
                        Boolean success = ApplyExternalAudioNow(false);
                        // Audio routing may fail until the engine has created its audio session,
                        // so it is retried each tick. It stops on success, or after 121 failed
                        // attempts (the pre-increment must exceed 120), or on the first exception.
                        if (success || ++extAudioRetryTicks > 120)
                        {
                            extAudioPending = false;
                        }
                    }
                    catch { extAudioPending = false; }
                }

                // Copies the field once so a concurrent CloseDockedEngine setting it to null
                // cannot change the process object mid-sample.
                Process proc = dockedEngineProc;
                if (proc == null) return;

                Int32 cpuPct = 0; Double memGb = 0; Int32 gpuPct = 0;

                try
                {
                    if (proc.HasExited) return;
                    proc.Refresh();
                    Int32 procId = proc.Id;
                    memGb = proc.WorkingSet64 / (1024.0 * 1024 * 1024);

                    Double currentCpuMs = proc.TotalProcessorTime.TotalMilliseconds;
                    DateTime nowUtc = DateTime.UtcNow;
                    // CPU percent is the CPU-time delta divided by wall time across all cores.
                    // Example: 400 ms of CPU time over 500 ms on 8 cores is 400 / (500 × 8) × 100
                    // = 10%. The first sample only seeds the baseline, and gaps of 150 ms or less
                    // are skipped as too short to be meaningful.
                    Double elapsedMs = (nowUtc - hdLastCpuUtc).TotalMilliseconds;
                    if (hdLastCpuMs > 0 && elapsedMs > 150)
                        cpuPct = (Int32)Math.Max(0, Math.Min(100, ((currentCpuMs - hdLastCpuMs) / (elapsedMs * Environment.ProcessorCount)) * 100.0));
                    hdLastCpuMs = currentCpuMs;
                    hdLastCpuUtc = nowUtc;

                    // Hardware GPU 3D engine queue isolated directly for the engine's PID
                    try
                    {
                        // The lock serialises use of the counter list with any other code that
                        // locks hdGpuCounters. hdGpuRefreshTick also paces the save-attribute pass
                        // further down.
                        lock (hdGpuCounters)
                        {
                            hdGpuRefreshTick++;
                            // Counters are rebuilt when the engine PID changes. When none matched
                            // last time, they are retried only on every third tick (tick % 3 ==
                            // 1), because enumerating every GPU Engine instance is costly and the
                            // engine may not have created its 3D queue yet.
                            Boolean needsRebuild = (hdCachedGpuPid != procId) || (hdGpuCounters.Count == 0 && (hdGpuRefreshTick % 3 == 1));
                            if (needsRebuild)
                            {
                                foreach (var pc in hdGpuCounters)
                                {
                                    try { pc.Dispose(); } catch { }
                                }
                                hdGpuCounters.Clear();
                                hdCachedGpuPid = procId;

                                String pidPrefix = "pid_" + procId + "_";
                                var gpuCat = new PerformanceCounterCategory("GPU Engine");
                                foreach (String instName in gpuCat.GetInstanceNames())
                                {
                                    // Keeps only instances whose names start with this PID's
                                    // prefix and end in the 3D engine type, so other processes and
                                    // non-3D queues are excluded.
                                    if (instName.StartsWith(pidPrefix, StringComparison.OrdinalIgnoreCase) && instName.EndsWith("_engtype_3D", StringComparison.OrdinalIgnoreCase))
                                    {
                                        var pc = new PerformanceCounter("GPU Engine", "Utilization Percentage", instName, true);
                                        // The first NextValue on a rate counter only establishes a
                                        // baseline, so it is read once here so that the next tick
                                        // returns a real value.
                                        try { pc.NextValue(); } catch { }
                                        hdGpuCounters.Add(pc);
                                    }
                                }
                            }

                            // Utilisation is summed across all matching 3D instances and clamped
                            // to 0–100. Example: two instances at 30.4 and 25.3 give 55.7, which
                            // rounds to 56.
                            Single sum = 0f;
                            for (Int32 i = 0; i < hdGpuCounters.Count; i++)
                            {
                                try { sum += hdGpuCounters[i].NextValue(); } catch { }
                            }
                            gpuPct = (Int32)Math.Max(0, Math.Min(100, Math.Round(sum)));
                        }
                    }
                    catch { }

                    // PS4 save guard: every fifth tick clear read-only attributes on save files
                    try
                    {
                        // Runs on ticks where hdGpuRefreshTick % 5 == 1, and only for PS4-tagged
                        // games. It clears the read-only bit on every file under the save
                        // directory. Per-file failures are ignored so one locked file does not
                        // stop the rest.
                        if (runningGame != null && runningGame.ConsoleTag == "PS4" && (hdGpuRefreshTick % 5 == 1))
                        {
                            String savesDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KairoBox", "ps4_home", "1000", "savedata");
                            if (System.IO.Directory.Exists(savesDir))
                            {
                                foreach (String sf in System.IO.Directory.GetFiles(savesDir, "*", System.IO.SearchOption.AllDirectories))
                                {
                                    try
                                    {
                                        FileAttributes attrs = System.IO.File.GetAttributes(sf);
                                        if ((attrs & FileAttributes.ReadOnly) != 0)
                                        {
                                            System.IO.File.SetAttributes(sf, attrs & ~FileAttributes.ReadOnly);
                                        }
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                    catch { }
                }
                catch { return; }

                String subLine = BuildHdHudSubLine();
                String engineName = activeDockedTag != null ? activeDockedTag : "HD";
                String topLine = String.Format("GPU {0}%  •  CPU {1}%  •  RAM {2:0.0} GB", gpuPct, cpuPct, memGb);
                String pillText = String.Format("GPU {0}% • CPU {1}% • {2:0.0} GB • {3}", gpuPct, cpuPct, memGb, engineName);

                // Text is built here and only assigned on the UI thread. The lambda re-checks
                // gameplay view and the process field because the engine may have been closed
                // between sampling and dispatch.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!inGameplayView || dockedEngineProc == null) return;
                    if (txtStageFps != null) txtStageFps.Text = pillText;
                    if (txtHdHudTop != null) txtHdHudTop.Text = topLine;
                    if (txtHdHudSub != null) txtHdHudSub.Text = subLine;
                    if (hdOverlayHudWindow != null)
                    {
                        // The HUD window's visibility follows perfHudEnabled on each tick, so
                        // toggling the setting elsewhere takes effect within one sample interval.
                        if (perfHudEnabled && !hdOverlayHudWindow.IsVisible) { try { hdOverlayHudWindow.Show(); } catch { } }
                        else if (!perfHudEnabled && hdOverlayHudWindow.IsVisible) { try { hdOverlayHudWindow.Hide(); } catch { } }
                    }
                }));
            }
            catch { }
            finally
            {
                Interlocked.Exchange(ref hdTelemetrySampling, 0);
            }
        }

        /// <summary>
        /// Closes and forgets the quick-menu window. Nulling the field lets
        /// ToggleHdQuickOverlayWindow tell an open menu from none.
        /// </summary>
        private void CloseHdQuickOverlayWindow()
        {
            if (hdQuickOverlayWindow != null)
            {
                try { hdQuickOverlayWindow.Close(); }
                catch { }
                hdQuickOverlayWindow = null;
            }
        }

        /// <summary>
        /// F1 quick menu. A visible menu is closed and focus goes back to the engine. Otherwise a
        /// fresh topmost borderless window is built with game info and action buttons.
        /// </summary>
        private void ToggleHdQuickOverlayWindow()
        {
            if (hdQuickOverlayWindow != null && hdQuickOverlayWindow.IsVisible)
            {
                CloseHdQuickOverlayWindow();
                FocusDockedEngine();
                return;
            }

            // Clears any hidden leftover instance before building a new one, so at most one menu
            // window is referenced.
            CloseHdQuickOverlayWindow();
            if (!IsHardwareEngineActive()) return;

            Window ovl = new Window();
            ovl.Title = "KairoBox Quick Menu";
            ovl.Width = 360;
            ovl.Height = 520;
            ovl.WindowStyle = WindowStyle.None;
            ovl.AllowsTransparency = true;
            ovl.Background = Brushes.Transparent;
            ovl.Topmost = true;
            ovl.ShowInTaskbar = false;
            ovl.ResizeMode = ResizeMode.NoResize;

            try
            {
                // When maximized, the menu is placed at fixed screen offsets. Otherwise it is
                // offset from this window's corner. The Math.Max floors keep it at least 16 px
                // from the left and 48 px from the top when this window sits partly off-screen.
                ovl.Left = Math.Max(16, this.WindowState == WindowState.Maximized ? 24 : this.Left + 24);
                ovl.Top = Math.Max(48, this.WindowState == WindowState.Maximized ? 64 : this.Top + 64);
            }
            catch
            {
                ovl.Left = 24; ovl.Top = 64;
            }

            Border bg = new Border();
            bg.Background = new SolidColorBrush(Color.FromArgb(242, 13, 16, 23));
            bg.BorderBrush = new SolidColorBrush(Color.FromArgb(190, 0, 140, 255));
            bg.BorderThickness = new Thickness(1.5);
            bg.CornerRadius = new CornerRadius(14);
            bg.Padding = new Thickness(18);

            StackPanel panel = new StackPanel();

            TextBlock titleTxt = new TextBlock();
            titleTxt.FontFamily = FontDisplay;
            titleTxt.Text = "KAIROBOX SURƏTLİ PANEL (F1)";
            titleTxt.FontSize = 11.5;
            titleTxt.FontWeight = FontWeights.Bold;
            titleTxt.Foreground = new SolidColorBrush(SwitchFocus);
            titleTxt.Margin = new Thickness(0, 0, 0, 2);
            panel.Children.Add(titleTxt);

            TextBlock gameName = new TextBlock();
            gameName.FontFamily = FontDisplay;
            String curTitle = (runningGame != null && !String.IsNullOrEmpty(runningGame.Title)) ? runningGame.Title : "HD Konsol";
            gameName.Text = curTitle;
            gameName.FontSize = 16;
            gameName.FontWeight = FontWeights.Bold;
            gameName.Foreground = Brushes.White;
            gameName.TextTrimming = TextTrimming.CharacterEllipsis;
            gameName.Margin = new Thickness(0, 0, 0, 12);
            panel.Children.Add(gameName);

            // The control reminder panel appears only for PS4-tagged games.
            if (runningGame != null && runningGame.ConsoleTag == "PS4")
            {
                Border pad = new Border();
                pad.Background = new SolidColorBrush(Color.FromArgb(255, 22, 27, 38));
                pad.CornerRadius = new CornerRadius(8);
                pad.Padding = new Thickness(10, 8, 10, 8);
                pad.Margin = new Thickness(0, 0, 0, 12);

                TextBlock padTxt = new TextBlock();
                padTxt.Text = "PC İdarəetmə Yaddaşı:\n• E (toxun) = Qapı aç / Skaner  •  E (basılı) = Güc çək\n• R + E = İki barmaq (Maşın / Core)  •  X + Z = Sprey\n• Sol/Sağ Klik = Atəş/Nişan  •  Space = Tullan  •  Esc = Menyu";
                padTxt.FontSize = 11.5;
                padTxt.LineHeight = 17;
                padTxt.Foreground = new SolidColorBrush(Color.FromRgb(198, 210, 230));
                padTxt.TextWrapping = TextWrapping.Wrap;
                pad.Child = padTxt;
                panel.Children.Add(pad);
            }

            // Factory for the uniformly styled menu buttons. Each button simply invokes the
            // supplied action on click.
            Func<String, Color, Action, Button> mkBtn = (String label, Color accent, Action onClick) => {
                Button b = new Button();
                b.Content = label;
                b.HorizontalContentAlignment = HorizontalAlignment.Left;
                b.FontFamily = FontDisplay;
                b.FontSize = 13.5;
                b.FontWeight = FontWeights.SemiBold;
                b.Foreground = Brushes.White;
                b.Background = new SolidColorBrush(accent);
                b.BorderThickness = new Thickness(0);
                b.Padding = new Thickness(14, 9, 14, 9);
                b.Margin = new Thickness(0, 0, 0, 7);
                b.Cursor = Cursors.Hand;
                b.Click += (object s, RoutedEventArgs e) => { onClick(); };
                return b;
            };

            panel.Children.Add(mkBtn("Oyuna Qayıt (F1 / Esc)", Color.FromRgb(0, 85, 212), () => {
                CloseHdQuickOverlayWindow();
                FocusDockedEngine();
            }));

            // The label reflects the mute state at the moment the menu is built. It is not updated
            // while the menu stays open, which is harmless since the button closes the menu.
            panel.Children.Add(mkBtn("Səs: " + (extAudioMuted ? "Səssizdən Çıxar (Unmute)" : "Səssiz Et (Mute)"), Color.FromRgb(28, 34, 46), () => {
                ToggleQuickMute();
                CloseHdQuickOverlayWindow();
                FocusDockedEngine();
            }));

            panel.Children.Add(mkBtn("Performans HUD Aç / Bağla (F4)", Color.FromRgb(28, 34, 46), () => {
                TogglePerfHud();
                CloseHdQuickOverlayWindow();
                FocusDockedEngine();
            }));

            // A null result from CreateSnapshot is shown as the save folder not being found. The
            // menu is closed before the toast so the toast is not hidden behind it.
            panel.Children.Add(mkBtn("Save Ehtiyat Nüsxəsi Saxla (Snapshot)", Color.FromRgb(28, 34, 46), () => {
                string s = SaveRollbackManager.CreateSnapshot(baseDir, runningGame);
                CloseHdQuickOverlayWindow();
                ShowPs5Toast("Save Qoruyucu", s != null ? "Oyun yaddaşı ehtiyat nüsxəyə alındı!" : "Save qovluğu tapılmadı.", true);
                FocusDockedEngine();
            }));
            panel.Children.Add(mkBtn("Game Boost: Arxa Fon RAM Boşalt", Color.FromRgb(16, 118, 82), () => {
                string boostNote = SystemOptimizer.RunQuickGameBoost();
                CloseHdQuickOverlayWindow();
                ShowPs5Toast("Game Boost", boostNote, true);
                FocusDockedEngine();
            }));

            // Unlike most buttons, this one does not refocus the engine, because the remapper
            // dialog takes focus.
            panel.Children.Add(mkBtn("Klavye / Pult Düymələri...", Color.FromRgb(28, 34, 46), () => {
                CloseHdQuickOverlayWindow();
                OpenControlsRemapperDialog();
            }));

            panel.Children.Add(mkBtn("Oyundan Çıx (Kitabxanaya Qayıt)", Color.FromRgb(150, 32, 42), () => {
                CloseHdQuickOverlayWindow();
                ExitGameplayToLauncher();
            }));

            bg.Child = panel;
            ovl.Content = bg;

            // F1 and Escape close the menu from the keyboard. Marking the key handled keeps it
            // from reaching other handlers.
            ovl.KeyDown += (object ks, KeyEventArgs ke) => {
                if (ke.Key == Key.F1 || ke.Key == Key.Escape)
                {
                    ke.Handled = true;
                    CloseHdQuickOverlayWindow();
                    FocusDockedEngine();
                }
            };

            // The field is set before Show so that a close triggered during activation finds the
            // window.
            hdQuickOverlayWindow = ovl;
            ovl.Show();
            ovl.Activate();
        }

        /// <summary>
        /// Tears down the docked engine and its UI state. Fields are reset synchronously, while the
        /// process shutdown and the save snapshot run on a pool thread so the UI does not block for
        /// up to 1.5 s.
        /// </summary>
        private void CloseDockedEngine()
        {
            CloseHdQuickOverlayWindow();
            // The game is captured before teardown because runningGame may be reassigned by a
            // following launch while the pool thread still needs it.
            GameEntry closingGame = this.runningGame;
            StopHdTelemetryAndHideHud();
            if (host != null)
            {
                // Resumes the built-in host's background work and audio that
                // StartDockedHardwareEngine suspended.
                host.SuspendBackgroundActivity = false;
                if (host.AudioEngine != null) host.AudioEngine.SetSuspended(false);
            }
            if (dockWatchTimer != null)
            {
                dockWatchTimer.Stop();
            }
            // Undoes a previous AttachThreadInput so this UI thread no longer shares input state
            // with the engine's thread. The id is zeroed so it is detached only once.
            if (attachedEngineTid != 0)
            {
                try
                {
                    Win32.AttachThreadInput(Win32.GetCurrentThreadId(), attachedEngineTid, false);
                }
                catch
                {
                }
                attachedEngineTid = 0;
            }
            dockedEngineHwnd = IntPtr.Zero;
            activeDockedTag = "";
            if (dockedEngineProc != null)
            {
                Process procToClose = dockedEngineProc;
                // The field is cleared before the work item is queued, so the watch timer and
                // telemetry see no engine even while the old process is still shutting down.
                dockedEngineProc = null;
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        if (!procToClose.HasExited)
                        {
                            // Asks the engine to close gracefully and kills it only after 1.2 s.
                            // This gives it a chance to flush its saves before the snapshot below
                            // copies them.
                            try { procToClose.CloseMainWindow(); } catch { }
                            if (!procToClose.WaitForExit(1200))
                            {
                                try { procToClose.Kill(); } catch { }
                                try { procToClose.WaitForExit(300); } catch { }
                            }
                        }
                    }
                    catch { }
                    try { procToClose.Dispose(); } catch { }

                    // The snapshot is taken after the process has exited or been killed, so it
                    // captures the final save files.
                    if (closingGame != null)
                    {
                        try { SaveRollbackManager.CreateSnapshot(baseDir, closingGame); } catch { }
                    }
                });
            }
            if (!String.IsNullOrEmpty(this.mountedPs3IsoPath))
            {
                String toUnmount = this.mountedPs3IsoPath;
                this.mountedPs3IsoPath = "";
                try
                {
                    // The image path reaches PowerShell through an environment variable instead of
                    // the command text, so the path needs no quoting or escaping.
                    ProcessStartInfo dismPsi = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -Command \"Dismount-DiskImage -ImagePath $env:KAIROBOX_ISO_PATH | Out-Null\"");
                    dismPsi.UseShellExecute = false;
                    dismPsi.CreateNoWindow = true;
                    dismPsi.EnvironmentVariables["KAIROBOX_ISO_PATH"] = toUnmount;
                    Process.Start(dismPsi);
                }
                catch { }
            }
        }

        /// <summary>
        /// Fits the docked engine window to the viewport host. WPF layout is in device-independent
        /// units and SetWindowPos needs pixels, so offsets and sizes are scaled by the DPI
        /// transform. Example: at 1.5 scale, a host at (200, 40) sized 800×450 becomes (300, 60)
        /// sized 1200×675.
        /// </summary>
        private void ResizeDockedEngineViewport()
        {
            if (dockedEngineHwnd == IntPtr.Zero || !Win32.IsWindow(dockedEngineHwnd) || !this.inGameplayView)
            {
                return;
            }
            try
            {
                System.Windows.PresentationSource src = System.Windows.PresentationSource.FromVisual(this);
                Double dpiX = (src != null && src.CompositionTarget != null) ? src.CompositionTarget.TransformToDevice.M11 : 1.0;
                Double dpiY = (src != null && src.CompositionTarget != null) ? src.CompositionTarget.TransformToDevice.M22 : 1.0;
                // The offset is taken relative to this window, because after SetParent the engine
                // window's coordinates are relative to this window's client area.
                Point pt = cinemaViewportHost.TransformToAncestor(this).Transform(new Point(0.0, 0.0));
                Int32 x = Math.Max(0, (Int32)Math.Round(pt.X * dpiX));
                Int32 y = Math.Max(0, (Int32)Math.Round(pt.Y * dpiY));
                // A 64-pixel floor keeps the child from collapsing to zero size while layout is
                // not measured yet.
                Int32 width = Math.Max(64, (Int32)Math.Round(cinemaViewportHost.ActualWidth * dpiX));
                Int32 height = Math.Max(64, (Int32)Math.Round(cinemaViewportHost.ActualHeight * dpiY));

                // SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED | SWP_SHOWWINDOW
                Win32.SetWindowPos(dockedEngineHwnd, IntPtr.Zero, x, y, width, height, 0x0074u);
            }
            catch { }
        }

        /// <summary>
        /// Opts the process out of execution-speed power throttling. ControlMask selects which
        /// policy is being set, and a StateMask of 0 turns that policy off. The native call's
        /// result is not checked.
        /// </summary>
        private static void DisableProcessPowerThrottling(IntPtr hProcess)
        {
            if (hProcess == IntPtr.Zero) return;
            try
            {
                PROCESS_POWER_THROTTLING_STATE state = new PROCESS_POWER_THROTTLING_STATE();
                state.Version = 1; // PROCESS_POWER_THROTTLING_CURRENT_VERSION
                state.ControlMask = 1; // PROCESS_POWER_THROTTLING_EXECUTION_SPEED
                state.StateMask = 0; // Disable throttling: 0 = OFF (run continuous at max base/boost clocks)
                
                SetProcessInformation(hProcess, 4, ref state, System.Runtime.InteropServices.Marshal.SizeOf(state)); // ProcessPowerThrottling
            }
            catch
            {
            }
        }

        /// <summary>
        /// Launches an external engine and switches the window into gameplay mode. Any running
        /// built-in game and any previously docked engine are stopped first, so only one engine
        /// runs at a time.
        /// </summary>
        private void StartDockedHardwareEngine(GameEntry game, String exePath, String workDir, String args, String engineBadge)
        {
            if (host != null && host.IsGameRunning)
            {
                host.StopAndUnloadGame();
            }
            CloseDockedEngine();
            ProcessStartInfo procStart = new ProcessStartInfo(exePath);
            procStart.WorkingDirectory = workDir;
            procStart.Arguments = args;
            procStart.UseShellExecute = false;
            PlayBoxLog.Info("DOCK_START [" + engineBadge + "] exe=" + exePath + " args=" + args);
            try
            {
                // If Process.Start throws, the catch below logs, shows a message and returns
                // before any gameplay state is changed.
                dockedEngineProc = Process.Start(procStart);

                // Auto Power Boost: Apply selected performance priority process tier on start!
                try
                {
                    if (dockedEngineProc != null && !dockedEngineProc.HasExited)
                    {
                        // External hardware engines: maximum OS process execution boost to avoid game stutter
                        Boolean hwBoosted = (this.emulatorPowerMode != 0);
                        ProcessPriorityClass boostCls = hwBoosted ? ProcessPriorityClass.High : GetPowerModePriority(this.emulatorPowerMode);
                        dockedEngineProc.PriorityClass = boostCls;

                        if (hwBoosted)
                        {
                            // Remove CPU clock frequency down-climbing by Windows power scaling to avoid stutter (runs at constant base/boost frequency)
                            DisableProcessPowerThrottling(dockedEngineProc.Handle);
                        }
                    }

                    // A chosen output device is applied once immediately. extAudioPending stays
                    // set when a device is chosen, audio is muted, or system volume is off, so the
                    // telemetry tick keeps retrying until the engine's audio session accepts it.
                    this.extAudioPendingDevice = (this.extAudioDeviceWaveId >= 0);
                    this.extAudioRetryTicks = 0;
                    this.extAudioPending = this.extAudioPendingDevice || this.extAudioMuted || !this.useSystemVolume;
                    if (extAudioPendingDevice)
                    {
                        ApplyExternalAudioNow(true);
                        extAudioPendingDevice = false;
                    }

                    if (game != null)
                    {
                        // The per-game tweak is checked per launch. The boost runs on a pool
                        // thread so launch is not delayed.
                        if (HdGameTweaksManager.Load(baseDir, game.FilePath).AutoGameBoost)
                        {
                            ThreadPool.QueueUserWorkItem(delegate {
                                try { SystemOptimizer.RunQuickGameBoost(); } catch { }
                            });
                        }
                    }
                }
                catch { }
            }
            catch (Exception ex)
            {
                PlayBoxLog.Error("DOCK_START_FAIL: " + ex.Message);
                MessageBox.Show(ex.Message, "KairoBox", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            runningGame = game;
            activeDockedTag = engineBadge;
            writeableBmp = null;
            sharedGameImage.Source = null;
            if (game != null)
            {
                String statKey = LibraryHelper.GetGameStatKey(game.FilePath);
                GameStatRecord rec;
                // Stats are keyed by the game's stat key. A record is created on first play. The
                // timestamp is mirrored onto the entry and persisted right away.
                if (!gameStats.TryGetValue(statKey, out rec))
                {
                    rec = new GameStatRecord();
                    gameStats[statKey] = rec;
                }
                rec.LastPlayedUtcTicks = DateTime.UtcNow.Ticks;
                game.LastPlayedUtc = rec.LastPlayedUtcTicks;
                LibraryHelper.SaveStats(baseDir, gameStats);
            }
            if (host != null)
            {
                // Pauses the built-in host while the external engine owns the screen, and drops
                // its replay buffer because the buffered frames belong to the previous session.
                host.SuspendBackgroundActivity = true;
                if (host.AudioEngine != null) host.AudioEngine.SetSuspended(true);
                if (host.CaptureEngine != null) host.CaptureEngine.ClearReplayBuffer();
            }
            this.hdExplicitBezelEnabled = false;
            this.inGameplayView = true;
            SyncVSyncHook();
            
            // Native-window mode and PS4-tagged games are never docked (OnDockWatchTick returns
            // early for them), so this window is minimized to leave the engine's own window in
            // front.
            if (this.hdNativeWindowMode || (game != null && game.ConsoleTag == "PS4"))
            {
                try { this.WindowState = WindowState.Minimized; } catch { }
            }

            launcherView.Visibility = Visibility.Collapsed;
            gameplayView.Visibility = Visibility.Visible;
            UpdateConsoleBezelOverlay();
            UpdateDiscordPresenceForCurrentState();
            // game is null-checked here, like the guarded uses above.
            if (game != null)
            {
                txtStageTitle.Text = game.Title;
                txtStageTitle.ToolTip = game.Title;
            }
            UpdateStageBarForHardwareMode(true);
            StartHdTelemetryAndShowHud();
            txtStageFps.Text = engineBadge + " • " + superScaler.UpscalerShortName;
            
            if (game != null && game.ConsoleTag == "PS4")
            {
                ShowPs5Toast("PS4 PC İdarəetmə", "E=Qapı Aç / Güc Çək • Esc=Oyun Menyusu • Orta Klik/V=R1 • Sol/Sağ Klik=R2/L2 • Space=✕ • Shift=○ • C=□ • F=△", true);
            }
            NotifyStage(this.hdNativeWindowMode ? Loc.L("Oyun öz pəncərəsində açıldı (Vulkan/Klaviatura Tam Stabillik). Bitirəndə KairoBox avtomatik qayıdacaq.", "Game launched in native window (Full Vulkan/Keyboard stability). KairoBox will return automatically on exit.", "Oyun kendi penceresinde açıldı. Kapattığınızda KairoBox otomatik geri döner.", "Игра запущена в отдельном окне. После выхода KairoBox вернётся автоматически.", "Juego lanzado en ventana nativa. KairoBox volverá automáticamente al salir.") : Loc.T("Msg_StageHint"));

            // The watch timer is created and wired once, then reused. Creating one per launch
            // would attach OnDockWatchTick repeatedly.
            if (dockWatchTimer == null)
            {
                dockWatchTimer = new System.Windows.Threading.DispatcherTimer();
                dockWatchTimer.Interval = TimeSpan.FromMilliseconds(120);
                dockWatchTimer.Tick += OnDockWatchTick;
            }
            dockWatchTimer.Start();
        }

        /// <summary>
        /// Runs every 120 ms on the UI thread while an engine is active. It detects exit and
        /// returns to the launcher, or finds and docks the engine's main window and keeps it sized.
        /// </summary>
        private void OnDockWatchTick(Object sender, EventArgs e)
        {
            // No engine means the session ended elsewhere, so host activity is resumed and the
            // timer stops itself.
            if (dockedEngineProc == null)
            {
                if (host != null)
                {
                    host.SuspendBackgroundActivity = false;
                    if (host.AudioEngine != null) host.AudioEngine.SetSuspended(false);
                }
                if (dockWatchTimer != null) dockWatchTimer.Stop();
                return;
            }
            Boolean exited = false;
            // An exception reading HasExited is treated as exit, since the process object can no
            // longer be queried.
            try { exited = dockedEngineProc.HasExited; }
            catch { exited = true; }
            if (exited)
            {
                Int32 exitCode = -1;
                try { exitCode = dockedEngineProc.ExitCode; } catch { }
                PlayBoxLog.Warn("DOCK_EXITED [" + activeDockedTag + "] exitCode=" + exitCode);

                // Stats are saved before CloseDockedEngine so the session state is persisted
                // before teardown begins.
                LibraryHelper.SaveStats(baseDir, gameStats);
                CloseDockedEngine();
                
                if (inGameplayView)
                {
                    ExitGameplayToLauncher();
                }
                {
                    try
                    {
                        // Restores the window that was minimized for native-window or PS4 launches
                        // and brings it forward.
                        if (this.WindowState == WindowState.Minimized) { this.WindowState = WindowState.Normal; }
                        this.Activate();
                    }
                    catch { }
                }
                return;
            }

            // Engines that run in their own window are only watched for exit, never docked.
            Boolean isPs4Running = this.hdNativeWindowMode || (this.runningGame != null && this.runningGame.ConsoleTag == "PS4");
            if (isPs4Running)
            {
                return;
            }

            UInt32 targetPid = (UInt32)dockedEngineProc.Id;
            IntPtr selfHwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            IntPtr bestHwnd = IntPtr.Zero;
            Int32 bestArea = 0;
            // Picks the largest visible top-level window of the engine's PID that is at least
            // 240×180, which skips splash and tool windows. Example: 1280×720 (921,600) beats
            // 400×300 (120,000).
            Win32.EnumWindows(delegate(IntPtr hWnd, IntPtr lParam)
            {
                // The already-docked window is skipped. Once it is re-parented it is no longer
                // top-level, so later ticks fall through to the resize branch unless the engine
                // opens a new large window.
                if (hWnd == dockedEngineHwnd) return true;
                UInt32 pid;
                Win32.GetWindowThreadProcessId(hWnd, out pid);
                Win32.RECT r;
                if (pid == targetPid && Win32.IsWindowVisible(hWnd) && Win32.GetWindowRect(hWnd, out r))
                {
                    Int32 w = r.Right - r.Left;
                    Int32 h = r.Bottom - r.Top;
                    if (w >= 240 && h >= 180 && (w * h) > bestArea)
                    {
                        bestArea = w * h;
                        bestHwnd = hWnd;
                    }
                }
                return true;
            }, IntPtr.Zero);

            if (bestHwnd != IntPtr.Zero && selfHwnd != IntPtr.Zero)
            {
                Int32 style = Win32.GetWindowLong(bestHwnd, Win32.GWL_STYLE);
                // Strip WS_POPUP, WS_CAPTION and WS_THICKFRAME; add WS_CHILD and WS_VISIBLE
                style = (style & 0x7F33FFFF) | 0x40000000 | 0x10000000;
                Win32.SetWindowLong(bestHwnd, Win32.GWL_STYLE, style);
                // Turning the window into a child and re-parenting it embeds it in this window's
                // client area, which is why ResizeDockedEngineViewport works in client
                // coordinates.
                Win32.SetParent(bestHwnd, selfHwnd);
                dockedEngineHwnd = bestHwnd;
                PlayBoxLog.Info("DOCKED_HWND=" + bestHwnd + " area=" + bestArea);

                ResizeDockedEngineViewport();
                FocusDockedEngine();

                // A one-shot 450 ms timer focuses the engine again, in case the engine takes focus
                // back while it finishes creating its window.
                System.Windows.Threading.DispatcherTimer focusTimer = new System.Windows.Threading.DispatcherTimer();
                focusTimer.Interval = TimeSpan.FromMilliseconds(450);
                focusTimer.Tick += delegate(Object fs, EventArgs fe)
                {
                    focusTimer.Stop();
                    FocusDockedEngine();
                };
                focusTimer.Start();

                // The control hint toast appears only when the engine tag contains "PS3"
                // (case-insensitive).
                if (this.activeDockedTag != null && this.activeDockedTag.IndexOf("PS3", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    ShowPs5Toast("PS3 Controls", "WASD=Move • X/Z/C/V=✕/□/○/△ • Q/E=L1/R1 • R/T=L2/R2 • Enter=Start", true);
                }
            }
            else if (dockedEngineHwnd != IntPtr.Zero && Win32.IsWindow(dockedEngineHwnd))
            {
                // Resizing on every tick keeps the child aligned with the viewport after window
                // moves, resizes or layout changes.
                ResizeDockedEngineViewport();
            }
        }
    }
}

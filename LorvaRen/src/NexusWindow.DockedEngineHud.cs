/*
 * Maps console tags to libretro core DLL paths, and manages the helper windows shown while an
 * external hardware engine process runs. These are a small telemetry HUD and a screen-sized
 * effects overlay (scanlines, tint, 4:3 side bezels), both topmost, transparent, non-activating
 * windows that let the mouse pass through. StartHdTelemetryAndShowHud resets the sampling state,
 * builds and places the HUD, refreshes the effects overlay, starts a 1.2 s telemetry timer and,
 * for PS4 only, a gesture poller. StopHdTelemetryAndHideHud stops the poller and timer, disposes
 * the GPU counters and hides both windows. Whether the engine is alive is judged from
 * dockedEngineProc, while keyboard focus goes through dockedEngineHwnd. The PS4 poller runs on a
 * timer thread every 30 ms, reads global key state and synthesizes scan-code keys and mouse drags
 * through SendInput.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using System.Linq;

namespace LorvaRen {
    public partial class NexusWindow : Window {
        /// <summary>
        /// Resolves a DLL under baseDir\cores by exact, case-sensitive comparison of the tag,
        /// tested in order so the first match wins. Several tags share a core: GBA/GBC use mgba,
        /// SEGA/SMS/SEGACD/SG1000 use genesis_plus_gx, MSX/COLECO use bluemsx and A5200/A800 use
        /// atari800. Any unmatched tag, including null, falls through to mgba. Only the NDS branch
        /// checks that a file exists; every other path is returned whether or not the DLL is
        /// present, and romPath is read only for ATARI.
        /// </summary>
        private string GetCoreDll(string tag, string romPath = null) {
            string cores = Path.Combine(baseDir, "cores");
            if (tag == "PSP")          return Path.Combine(cores, "ppsspp_libretro.dll");
            if (tag == "DC")           return Path.Combine(cores, "flycast_libretro.dll");
            if (tag == "N64")          return Path.Combine(cores, "mupen64plus_next_libretro.dll");
            if (tag == "SAT")          return Path.Combine(cores, "yabause_libretro.dll");
            if (tag == "GBA" || tag == "GBC") return Path.Combine(cores, "mgba_libretro.dll");
            if (tag == "ARC")          return Path.Combine(cores, "fbneo_libretro.dll");
            if (tag == "PS1")          return Path.Combine(cores, "pcsx_rearmed_libretro.dll");
            if (tag == "NDS")          {
                // The melondsds build is preferred when its file is present; otherwise melonds is
                // returned without checking that it exists either.
                string dsFast = Path.Combine(cores, "melondsds_libretro.dll");
                if (!File.Exists(dsFast)) return Path.Combine(cores, "melonds_libretro.dll");
                return dsFast;
            }
            if (tag == "SNES")         return Path.Combine(cores, "snes9x_libretro.dll");
            if (tag == "SEGA" || tag == "SMS" || tag == "SEGACD") return Path.Combine(cores, "genesis_plus_gx_libretro.dll");
            if (tag == "SEGA32X")      return Path.Combine(cores, "picodrive_libretro.dll");
            if (tag == "SCUMM")        return Path.Combine(cores, "scummvm_libretro.dll");
            if (tag == "C64")          return Path.Combine(cores, "vice_x64_libretro.dll");
            if (tag == "AMIGA")        return Path.Combine(cores, "puae_libretro.dll");
            if (tag == "3DO")          return Path.Combine(cores, "opera_libretro.dll");
            if (tag == "JAGUAR")       return Path.Combine(cores, "virtualjaguar_libretro.dll");
            if (tag == "VB")           return Path.Combine(cores, "mednafen_vb_libretro.dll");
            if (tag == "NEOCD")        return Path.Combine(cores, "neocd_libretro.dll");
            if (tag == "MSX")          return Path.Combine(cores, "bluemsx_libretro.dll");
            if (tag == "ZXSPEC")       return Path.Combine(cores, "fuse_libretro.dll");
            if (tag == "A7800")        return Path.Combine(cores, "prosystem_libretro.dll");
            if (tag == "A5200" || tag == "A800") return Path.Combine(cores, "atari800_libretro.dll");
            if (tag == "COLECO")       return Path.Combine(cores, "bluemsx_libretro.dll");
            if (tag == "INTV")         return Path.Combine(cores, "freeintv_libretro.dll");
            if (tag == "VECTREX")      return Path.Combine(cores, "vecx_libretro.dll");
            if (tag == "ODYSSEY2")     return Path.Combine(cores, "o2em_libretro.dll");
            if (tag == "POKEMINI")     return Path.Combine(cores, "pokemini_libretro.dll");
            if (tag == "SUPERVISION")  return Path.Combine(cores, "potator_libretro.dll");
            if (tag == "SG1000")       return Path.Combine(cores, "genesis_plus_gx_libretro.dll"); 
            if (tag == "ATARIST")      return Path.Combine(cores, "hatari_libretro.dll");
            if (tag == "X68K")         return Path.Combine(cores, "px68k_libretro.dll");
            if (tag == "PC98")         return Path.Combine(cores, "np2kai_libretro.dll");
            if (tag == "TIC80")        return Path.Combine(cores, "tic80_libretro.dll");
            if (tag == "CPC")          return Path.Combine(cores, "cap32_libretro.dll");
            if (tag == "PCE")          return Path.Combine(cores, "mednafen_pce_fast_libretro.dll");
            if (tag == "DOS")          return Path.Combine(cores, "dosbox_pure_libretro.dll");
            if (tag == "ATARI")        {
                // Selector por rom: Lynx (.lnx) usa Handy, Atari 2600 usa Stella.
                if (!string.IsNullOrEmpty(romPath) && romPath.EndsWith(".lnx", StringComparison.OrdinalIgnoreCase))
                    return Path.Combine(cores, "handy_libretro.dll");
                // The extension test ignores case, so "GAME.LNX" also picks Handy; a null or empty
                // romPath, or any other extension, lands on Stella.
                return Path.Combine(cores, "stella_libretro.dll");
            }
            if (tag == "NGP")          return Path.Combine(cores, "mednafen_ngp_libretro.dll");
            if (tag == "WS")           return Path.Combine(cores, "mednafen_wswan_libretro.dll");
            if (tag == "NES")          return Path.Combine(cores, "fceumm_libretro.dll");
            // Default for unmatched tags, so an unknown tag still yields a path rather than null.
            return Path.Combine(cores, "mgba_libretro.dll"); 
        }

        // Detecta si hay BIOS PS2 instalada en bios folder (archivo >= 2MB = probablemente real).
        private bool HasPs2BiosInstalled(string pcsx2Dir) {
            // Only top-level files of pcsx2Dir\bios are checked, not subfolders. 2097152 bytes is
            // 2 × 1024 × 1024, so one file of at least 2 MiB is enough. Any exception, such as
            // denied access or a null pcsx2Dir making Path.Combine throw, is swallowed and
            // reported as no BIOS.
            try {
                string binDir = Path.Combine(pcsx2Dir, "bios");
                if (!Directory.Exists(binDir)) return false;
                foreach (string f in Directory.GetFiles(binDir)) {
                    var fi = new FileInfo(f);
                    if (fi.Length >= 2097152) return true; // BIOS real >= 2MB
                }
            } catch {}
            return false;
        }

        // Motor por hardware: usa el proceso directamente, no dockedEngineHwnd.
        private bool IsHardwareEngineActive() {
            // HasExited can throw when the process handle cannot be queried, so a query failure
            // counts as not active.
            try { return dockedEngineProc != null && !dockedEngineProc.HasExited; }
            catch { return false; }
        }

        /// <summary>
        /// Does nothing unless the handle is non-zero, still names a window and the gameplay view
        /// is showing. SetFocus only acts on windows tied to the calling thread's input queue, so
        /// the UI thread briefly attaches its input to the engine window's thread and detaches
        /// again in the finally block.
        /// </summary>
        private void FocusDockedEngine() {
            if (dockedEngineHwnd == IntPtr.Zero || !Win32.IsWindow(dockedEngineHwnd) || !inGameplayView) return;

            try {
                uint enginePid; uint engineTid = Win32.GetWindowThreadProcessId(dockedEngineHwnd, out enginePid);
                uint currentTid = Win32.GetCurrentThreadId();
                bool attached = false;
                // Attaching is skipped when the thread id is 0 (lookup failed) or already equals
                // the current thread; attached then stays false, so no detach follows.
                if (engineTid != 0 && engineTid != currentTid) attached = Win32.AttachThreadInput(currentTid, engineTid, true);

                try { Win32.SetFocus(dockedEngineHwnd); }
                finally { if (attached) Win32.AttachThreadInput(currentTid, engineTid, false); }
            } catch { }
        }

        /// <summary>
        /// When externalHd is true the save pod and the rewind, speed, record and replay buttons
        /// are collapsed; otherwise they are shown. The null checks let this run before those
        /// controls exist.
        /// </summary>
        private void UpdateStageBarForHardwareMode(bool externalHd) {
            Visibility vis = externalHd
                ? System.Windows.Visibility.Collapsed
                : System.Windows.Visibility.Visible;
            if (stagePodSaveWrap != null) stagePodSaveWrap.Visibility = vis;
            if (btnStageRewind != null) btnStageRewind.Visibility = vis;
            if (btnStageSpeed != null) btnStageSpeed.Visibility = vis;
            if (btnStageRec != null) btnStageRec.Visibility = vis;
            if (btnStageReplay != null) btnStageReplay.Visibility = vis;
        }

        /// <summary>
        /// Creates the HUD window once; later calls return at once and reuse it. The window sizes
        /// itself to its two text lines and never takes activation or hit tests.
        /// </summary>
        private void EnsureHdOverlayHudWindow() {
            if (hdOverlayHudWindow != null) return;

            hdOverlayHudWindow = new Window {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                Topmost = true,
                ShowInTaskbar = false,
                ShowActivated = false,
                Focusable = false,
                IsHitTestVisible = false,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight
            };

            Border shell = new Border {
                Background = new SolidColorBrush(Color.FromArgb(216, 8, 10, 16)),
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(10),
                Padding = new Thickness(11, 6, 11, 6),
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 16, ShadowDepth = 3, Opacity = 0.58 },
                IsHitTestVisible = false
            };

            StackPanel body = new StackPanel { IsHitTestVisible = false };
            // The dashes are placeholder values in the starting text of the top line.
            txtHdHudTop = new TextBlock {
                FontFamily = FontDisplay,
                Text = "GPU --%  •  CPU --%  •  RAM -- GB",
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromArgb(255, 80, 240, 170))
            };
            txtHdHudSub = new TextBlock {
                FontFamily = FontBody,
                Text = "PS4 Vulkan  •  FSR+RCAS ON  •  F10: FPS  •  F4: HUD",
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromArgb(215, 168, 182, 204)),
                Margin = new Thickness(0, 2, 0, 0)
            };
            body.Children.Add(txtHdHudTop);
            body.Children.Add(txtHdHudSub);
            shell.Child = body;
            hdOverlayHudWindow.Content = shell;

            // Extended styles can only be set once a window handle exists, which SourceInitialized
            // provides. Index -20 is GWL_EXSTYLE; 0x20 (WS_EX_TRANSPARENT) lets mouse input fall
            // through, 0x80 (WS_EX_TOOLWINDOW) keeps it out of Alt+Tab and 0x08000000
            // (WS_EX_NOACTIVATE) keeps it from taking focus.
            hdOverlayHudWindow.SourceInitialized += (s, e) => {
                try {
                    IntPtr h = new WindowInteropHelper(hdOverlayHudWindow).Handle;
                    if (h != IntPtr.Zero) {
                        int ex = Win32.GetWindowLong(h, -20);
                        Win32.SetWindowLong(h, -20, ex | 0x20 | 0x80 | 0x08000000);
                    }
                } catch { }
            };

            // With SizeToContent, each text change can resize the window, so it is re-pinned 8 px
            // right and 6 px down from the work-area corner on every size change.
            hdOverlayHudWindow.SizeChanged += (s, e) => {
                try {
                    Rect work = SystemParameters.WorkArea;
                    hdOverlayHudWindow.Left = work.Left + 8d;
                    hdOverlayHudWindow.Top = work.Top + 6d;
                } catch { }
            };
        }

        private void StartHdTelemetryAndShowHud() {
            // Reset CPU tracking so the first sample after launch doesn't compute
            // against a stale last-sample reference from a previous gameplay session.
            hdLastCpuMs = 0.0;
            hdLastCpuUtc = DateTime.UtcNow;
            // -1 marks that no GPU process id is cached for this session.
            hdCachedGpuPid = -1;
            hdGpuRefreshTick = 0;

            EnsureHdOverlayHudWindow();

            // The HUD is positioned even when it will stay hidden; perfHudEnabled alone decides
            // Show or Hide.
            if (hdOverlayHudWindow != null) {
                try {
                    Rect work = SystemParameters.WorkArea;
                    hdOverlayHudWindow.Left = work.Left + 8d;
                    hdOverlayHudWindow.Top = work.Top + 6d;
                    if (perfHudEnabled) {
                        if (!hdOverlayHudWindow.IsVisible) hdOverlayHudWindow.Show();
                    } else if (hdOverlayHudWindow.IsVisible) hdOverlayHudWindow.Hide();
                } catch { }
            }

            // Runs after the HUD is shown so that, when the effects overlay appears, its Topmost
            // toggle on the HUD keeps the HUD above it.
            UpdateHdFxOverlay();

            // Disposing any earlier timer keeps a repeated Start from leaving two sampling timers
            // running.
            if (hdTelemetryTimer != null) {
                try { hdTelemetryTimer.Dispose(); } catch { }
                hdTelemetryTimer = null;
            }

            // Cadencia baja para no gastar CPU: 1.2s.
            hdTelemetryTimer = new Timer(SampleHdTelemetryTick, null, 700, 1200);

            // Returns early for any game whose ConsoleTag is not "PS4", so other consoles get only
            // the HUD and timer.
            StartPs4GestureHelper();
        }

        private void StopHdTelemetryAndHideHud() {
            // Stopping the poller first releases a touch key it may still be holding, so the key
            // is not left down.
            StopPs4GestureHelper();

            if (hdTelemetryTimer != null) {
                try { hdTelemetryTimer.Dispose(); } catch { }
                hdTelemetryTimer = null;
            }

            // Timer.Dispose does not wait for a callback already in progress, so disposing and
            // clearing the counters under the list's lock keeps any code that also locks this list
            // from working on it mid-teardown.
            lock (hdGpuCounters) {
                for (int i = 0; i < hdGpuCounters.Count; i++) {
                    try { hdGpuCounters[i].Dispose(); } catch { }
                }
                hdGpuCounters.Clear();
                hdCachedGpuPid = -1;
            }

            if (hdOverlayHudWindow != null) {
                try { hdOverlayHudWindow.Hide(); } catch { }
            }

            // Both overlays are hidden, not closed, so the Ensure methods reuse the same windows
            // next session.
            if (hdFxOverlayWindow != null) {
                try { hdFxOverlayWindow.Hide(); } catch { }
            }
        }

        /// <summary>
        /// Creates the effects overlay once. Children are added tone, scanlines, then bezel grid,
        /// so the bezel draws on top. Its size and position are set on each UpdateHdFxOverlay call.
        /// </summary>
        private void EnsureHdFxOverlayWindow() {
            if (hdFxOverlayWindow != null) return;

            hdFxOverlayWindow = new Window {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                Topmost = true,
                ShowInTaskbar = false,
                ShowActivated = false,
                Focusable = false,
                IsHitTestVisible = false,
                ResizeMode = ResizeMode.NoResize
            };

            Grid root = new Grid {
                IsHitTestVisible = false,
                ClipToBounds = true
            };
            hdFxToneBorder = new Border {
                IsHitTestVisible = false,
                Background = Brushes.Transparent,
                Visibility = Visibility.Collapsed
            };
            root.Children.Add(hdFxToneBorder);
            hdFxCrtBorder = new Border {
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed
            };
            root.Children.Add(hdFxCrtBorder);

            // The 1:4:1 star columns are only a starting layout; UpdateHdFxOverlay replaces them
            // with pixel widths before showing the bezel.
            hdFxBezelGrid = new Grid {
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed,
            };
            hdFxBezelGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            hdFxBezelGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
            hdFxBezelGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Border leftBlack = new Border {
                Background = new SolidColorBrush(Color.FromArgb(255, 0, 0, 0)),
                BorderThickness = new Thickness(0)
            };
            DockPanel leftDock = new DockPanel();
            hdFxBezelLeftAccent = new Border {
                Width = 0,
                Background = Brushes.Transparent,
                Visibility = Visibility.Collapsed
            };
            // Docking the accent to the right puts it on the inner edge beside the picture. The
            // console label, added last, fills the rest because a DockPanel's last child fills by
            // default.
            DockPanel.SetDock(hdFxBezelLeftAccent, System.Windows.Controls.Dock.Right);
            leftDock.Children.Add(hdFxBezelLeftAccent);
            txtHdFxBezelConsole = new TextBlock {
                FontFamily = FontDisplay,
                Text = "PS4",
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromArgb(95, 210, 224, 245)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            leftDock.Children.Add(txtHdFxBezelConsole);
            leftBlack.Child = leftDock;
            Grid.SetColumn(leftBlack, 0);
            hdFxBezelGrid.Children.Add(leftBlack);

            Border rightBlack = new Border {
                Background = new SolidColorBrush(Color.FromArgb(255, 0, 0, 0)),
                BorderThickness = new Thickness(0)
            };
            DockPanel rightDock = new DockPanel();
            hdFxBezelRightAccent = new Border {
                Width = 0,
                Background = Brushes.Transparent,
                Visibility = Visibility.Collapsed
            };
            // Mirror of the left side: the accent docks left against the picture, and the right
            // side has no label.
            DockPanel.SetDock(hdFxBezelRightAccent, System.Windows.Controls.Dock.Left);
            rightDock.Children.Add(hdFxBezelRightAccent);
            rightBlack.Child = rightDock;
            Grid.SetColumn(rightBlack, 2);
            hdFxBezelGrid.Children.Add(rightBlack);

            root.Children.Add(hdFxBezelGrid);
            hdFxOverlayWindow.Content = root;

            // Same click-through, tool-window and no-activate flags as the HUD, so the
            // screen-sized overlay never catches input meant for the game.
            hdFxOverlayWindow.SourceInitialized += (s, e) => {
                try {
                    IntPtr h = new WindowInteropHelper(hdFxOverlayWindow).Handle;
                    if (h != IntPtr.Zero) {
                        int ex = Win32.GetWindowLong(h, -20);
                        Win32.SetWindowLong(h, -20, ex | 0x20 | 0x80 | 0x08000000);
                    }
                } catch { }
            };
        }

        /// <summary>
        /// Shows the overlay only while in gameplay view with a live engine and with CRT or
        /// explicit bezel on; otherwise it hides any existing window and returns. Each call
        /// rebuilds the scanline brush and recomputes the bezel layout.
        /// </summary>
        private void UpdateHdFxOverlay() {
            bool show = inGameplayView && IsHardwareEngineActive();
            bool wantCrt = show && (crtEnabled || hdExplicitBezelEnabled);

            if (!wantCrt) {
                if (hdFxOverlayWindow != null) {
                    try { if (hdFxOverlayWindow.IsVisible) hdFxOverlayWindow.Hide(); } catch { }
                }
                return;
            }

            try {
                EnsureHdFxOverlayWindow();

                // Borderless, native-window mode or a PS4 game covers the whole primary screen;
                // other cases use the work area, which excludes the taskbar.
                bool borderlessFullscreen = isBorderlessFullscreen || hdNativeWindowMode || (runningGame != null && runningGame.ConsoleTag == "PS4");
                Rect work = borderlessFullscreen
                    ? new Rect(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight)
                    : SystemParameters.WorkArea;
                hdFxOverlayWindow.Left = work.Left;
                hdFxOverlayWindow.Top = work.Top;
                hdFxOverlayWindow.Width = work.Width;
                hdFxOverlayWindow.Height = work.Height;

                if (hdFxCrtBorder != null) {
                    if (crtEnabled) {
                        // The step is clamped to 2–6 px and the alpha to 20–210. The dark band is
                        // 45% of a period: step 4 gives a 1.8 px band every 4 px. A step of 10
                        // clamps to 6, giving a 2.7 px band; a band is never under 1 px.
                        double step = Math.Max(2d, Math.Min(6d, crtScanlineStep));
                        byte a = (byte)Math.Max(20, Math.Min(210, crtScanlineAlpha));
                        DrawingGroup tile = new DrawingGroup();
                        tile.Children.Add(new GeometryDrawing(
                            new SolidColorBrush(Color.FromArgb(a, 0, 0, 0)),
                            null,
                            new RectangleGeometry(new Rect(0, 0, 8, Math.Max(1d, step * 0.45d)))));
                        DrawingBrush scan = new DrawingBrush(tile) {
                            TileMode = System.Windows.Media.TileMode.Tile,
                            Viewport = new Rect(0, 0, 8, step),
                            ViewportUnits = BrushMappingMode.Absolute,
                            Stretch = System.Windows.Media.Stretch.None
                        };
                        // Freezing makes the brush read-only, so WPF need not track it for
                        // changes.
                        scan.Freeze();
                        hdFxCrtBorder.Background = scan;
                        hdFxCrtBorder.Visibility = Visibility.Visible;
                    } else {
                        hdFxCrtBorder.Visibility = Visibility.Collapsed;
                    }
                }
                if (hdFxToneBorder != null) {
                    if (crtEnabled) {
                        // Alpha 14 of 255 gives only a faint bluish tint over the picture.
                        hdFxToneBorder.Background = new SolidColorBrush(Color.FromArgb(14, 4, 10, 18));
                        hdFxToneBorder.Visibility = Visibility.Visible;
                    } else {
                        hdFxToneBorder.Visibility = Visibility.Collapsed;
                    }
                }

                if (hdFxBezelGrid != null) {
                    if (hdExplicitBezelEnabled) {
                        // The middle column is a 4:3 frame at full height, with the rest split
                        // between the sides. On 1920×1080 the frame is 1440 px wide and each side
                        // 240 px.
                        double frameHeight = work.Height;
                        double frame4by3Width = frameHeight * 4.0 / 3.0;
                        double sideWidth = Math.Max(0d, (work.Width - frame4by3Width) / 2.0);

                        // Sides of 20 px or less hide the bezel; on a 1440×1080 screen the side
                        // width is 0.
                        if (sideWidth > 20d) {
                            hdFxBezelGrid.ColumnDefinitions[0].Width = new GridLength(sideWidth, GridUnitType.Pixel);
                            hdFxBezelGrid.ColumnDefinitions[1].Width = new GridLength(frame4by3Width, GridUnitType.Pixel);
                            hdFxBezelGrid.ColumnDefinitions[2].Width = new GridLength(sideWidth, GridUnitType.Pixel);

                            if (runningGame != null) {
                                SolidColorBrush accent = new SolidColorBrush(runningGame.BrandColor);
                                accent.Freeze();
                                if (hdFxBezelLeftAccent != null) hdFxBezelLeftAccent.Background = accent;
                                if (hdFxBezelRightAccent != null) hdFxBezelRightAccent.Background = accent;
                                // A null ConsoleTag shows "HD" on the label.
                                if (txtHdFxBezelConsole != null) txtHdFxBezelConsole.Text = (runningGame.ConsoleTag ?? "HD").ToUpperInvariant();
                            }
                            hdFxBezelGrid.Visibility = Visibility.Visible;
                        } else {
                            hdFxBezelGrid.Visibility = Visibility.Collapsed;
                        }
                    } else {
                        hdFxBezelGrid.Visibility = Visibility.Collapsed;
                    }
                }

                if (!hdFxOverlayWindow.IsVisible) hdFxOverlayWindow.Show();
                // Setting Topmost false then true puts the HUD back at the top of the topmost
                // windows, above the overlay just shown.
                if (hdOverlayHudWindow != null && hdOverlayHudWindow.IsVisible) {
                    hdOverlayHudWindow.Topmost = false;
                    hdOverlayHudWindow.Topmost = true;
                }
            } catch { }
        }

        /// <summary>
        /// Finds the engine's first visible top-level window in EnumWindows order, brings it to the
        /// foreground and posts WM_KEYDOWN (0x100) then WM_KEYUP (0x101) with vk as wParam and
        /// lParam 0. If no visible window is found, nothing is sent.
        /// </summary>
        private void SendKeyToDockedEngine(uint vk) {
            if (!IsHardwareEngineActive() || dockedEngineProc == null) return;

            try {
                uint targetPid = (uint)dockedEngineProc.Id;
                IntPtr foundHwnd = IntPtr.Zero;

                Win32.EnumWindows((hWnd, lParam) => {
                    uint windowPid;
                    Win32.GetWindowThreadProcessId(hWnd, out windowPid);
                    if (windowPid == targetPid && Win32.IsWindowVisible(hWnd)) {
                        foundHwnd = hWnd;
                        // Returning false stops the enumeration at the first match.
                        return false;
                    }
                    return true;
                }, IntPtr.Zero);

                if (foundHwnd != IntPtr.Zero) {
                    Win32.SetForegroundWindow(foundHwnd);
                    Win32.PostMessage(foundHwnd, 0x100, (IntPtr)vk, IntPtr.Zero);
                    Win32.PostMessage(foundHwnd, 0x101, (IntPtr)vk, IntPtr.Zero);
                }
            } catch { }
        }

        // --- PS4 helper GUI: SendInput para que PS4 Remote Play reciba la entrada por su ventana nativa ---
        private static void SendPs4ScanKey(ushort scanCode, bool keyUp) {
            // With wVk 0 and KEYEVENTF_SCANCODE, the system takes the key from the scan code.
            // SendInput goes to whichever window has focus, which is why the poller first checks
            // that the engine owns the foreground window.
            Ps4Input[] inputs = new Ps4Input[1];
            inputs[0].type = INPUT_KEYBOARD;
            inputs[0].U.ki.wVk = 0;
            inputs[0].U.ki.wScan = scanCode;
            inputs[0].U.ki.dwFlags = KEYEVENTF_SCANCODE | (keyUp ? KEYEVENTF_KEYUP : 0u);
            SendInput(1u, inputs, System.Runtime.InteropServices.Marshal.SizeOf(typeof(Ps4Input)));
        }

        /// <summary>
        /// No dx or dy is set, so the click lands at the current cursor position; callers move the
        /// cursor first.
        /// </summary>
        private static void SendPs4MouseButton(bool leftDown) {
            Ps4Input[] inputs = new Ps4Input[1];
            inputs[0].type = INPUT_MOUSE;
            inputs[0].U.mi.dwFlags = leftDown ? MOUSEEVENTF_LEFTDOWN : MOUSEEVENTF_LEFTUP;
            SendInput(1u, inputs, System.Runtime.InteropServices.Marshal.SizeOf(typeof(Ps4Input)));
        }

        /// <summary>
        /// Stopping first keeps a restart from leaving a second timer or a held key behind. The
        /// timer first fires after 400 ms, then every 30 ms.
        /// </summary>
        private void StartPs4GestureHelper() {
            StopPs4GestureHelper();
            if (runningGame == null || runningGame.ConsoleTag != "PS4") return;
            ps4PrevE = false;
            ps4EDownTick = 0;
            ps4EHoldingTouch = false;
            ps4PrevAltDir = false;
            ps4GestureTimer = new Timer(Ps4GesturePollTick, null, 400, 30);
        }

        private void StopPs4GestureHelper() {
            // A held touch key is released before the timer goes, since no later tick would send
            // the key-up.
            if (ps4EHoldingTouch) {
                try { SendPs4ScanKey(34, true); } catch { }
                ps4EHoldingTouch = false;
            }
            if (ps4GestureTimer != null) {
                try { ps4GestureTimer.Dispose(); } catch { }
                ps4GestureTimer = null;
            }
        }

        private void Ps4GesturePollTick(object state) {
            // CompareExchange sets the flag to 1 only if it was 0. A tick that fires while an
            // earlier one is still running (a gesture sleeps about 370 ms) returns at once instead
            // of overlapping it.
            if (Interlocked.CompareExchange(ref ps4GestureBusy, 1, 0) != 0) return;
            try {
                // Read once into a local so a field change on another thread cannot swap the
                // process mid-tick.
                Process engine = dockedEngineProc;
                if (engine == null || engine.HasExited) return;

                IntPtr fg = GetForegroundWindow();
                if (fg == IntPtr.Zero) return;

                uint fgPid;
                Win32.GetWindowThreadProcessId(fg, out fgPid);
                // While another window is in front, any held key is released and the edge flags
                // cleared, so a press made elsewhere is not read as a rising edge on return.
                if (fgPid != (uint)engine.Id) {
                    if (ps4EHoldingTouch) { SendPs4ScanKey(34, true); ps4EHoldingTouch = false; }
                    ps4PrevE = false;
                    ps4PrevF1 = false;
                    return;
                }

                // Bit 0x8000 means the key is down now. Only the rising edge of F1 counts, and the
                // menu toggle is posted to the UI thread because this runs on a thread-pool
                // thread.
                bool f1Down = (GetAsyncKeyState(VK_F1) & 0x8000) != 0;
                if (f1Down && !ps4PrevF1) {
                    this.Dispatcher.BeginInvoke((Action)(() => ToggleOverlayMenu()));
                }
                ps4PrevF1 = f1Down;

                bool eDown = (GetAsyncKeyState(VK_E) & 0x8000) != 0;
                bool alt = (GetAsyncKeyState(VK_MENU) & 0x8000) != 0;
                // Each direction needs Alt plus either its letter or its arrow key; without Alt
                // all four stay false.
                bool wDown = alt && ((GetAsyncKeyState(VK_W) & 0x8000) != 0 || (GetAsyncKeyState(VK_UP) & 0x8000) != 0);
                bool sDown = alt && ((GetAsyncKeyState(VK_S) & 0x8000) != 0 || (GetAsyncKeyState(VK_DOWN) & 0x8000) != 0);
                bool aDown = alt && ((GetAsyncKeyState(VK_A) & 0x8000) != 0 || (GetAsyncKeyState(VK_LEFT) & 0x8000) != 0);
                bool dDown = alt && ((GetAsyncKeyState(VK_D) & 0x8000) != 0 || (GetAsyncKeyState(VK_RIGHT) & 0x8000) != 0);
                bool altAnyDir = wDown || sDown || aDown || dDown;

                long now = Environment.TickCount;
                int flickDir = 0;
                int verticalDir = 0;

                // Pressing E records the tick. Holding it 220 ms or more sends the touch key-down
                // once. Releasing sends key-up if held, or counts as a tap to the right if
                // shorter. Example: pressed at 1000, released at 1150, 150 < 220, so flickDir
                // becomes 1.
                if (eDown && !ps4PrevE) {
                    ps4EDownTick = now;
                } else if (eDown && ps4PrevE) {
                    if (!ps4EHoldingTouch && (now - ps4EDownTick >= 220)) {
                        ps4EHoldingTouch = true;
                        SendPs4ScanKey(34, false);
                    }
                } else if (!eDown && ps4PrevE) {
                    if (ps4EHoldingTouch) {
                        SendPs4ScanKey(34, true);
                        ps4EHoldingTouch = false;
                    } else if (now - ps4EDownTick < 220) {
                        flickDir = 1;
                    }
                }

                // An Alt direction fires only on the tick it first appears, and never when an E
                // tap already chose a flick. D, A, W, S are checked in that order, so D wins over
                // A when both are down.
                if (flickDir == 0 && verticalDir == 0 && altAnyDir && !ps4PrevAltDir) {
                    if (dDown) flickDir = 1;
                    else if (aDown) flickDir = -1;
                    else if (wDown) verticalDir = -1;
                    else if (sDown) verticalDir = 1;
                }

                ps4PrevE = eDown;
                ps4PrevAltDir = altAnyDir;

                // Builds a drag through the window centre, a quarter of the size each way, at
                // least 160×120. For a 1280×720 window at (0,0): centre (640,360), w 320, h 180. A
                // right flick drags x 320→960 at y 360; W (verticalDir −1) drags y 540→180.
                if (flickDir != 0 || verticalDir != 0) {
                    Win32.RECT r;
                    // If the rectangle cannot be read, the gesture is dropped; the finally block
                    // still clears the busy flag.
                    if (!Win32.GetWindowRect(fg, out r)) return;
                    int cx = (r.Left + r.Right) / 2;
                    int cy = (r.Top + r.Bottom) / 2;
                    int w = Math.Max(160, (r.Right - r.Left) / 4);
                    int h = Math.Max(120, (r.Bottom - r.Top) / 4);

                    int fromX = cx - flickDir * w;
                    int fromY = cy - verticalDir * h;
                    int toX = cx + flickDir * w;
                    int toY = cy + verticalDir * h;

                    // Tecla flick
                    SendPs4ScanKey(20, false);
                    // The scan key is tapped with a 20 ms hold, then 45 ms pass before the drag
                    // starts.
                    Thread.Sleep(20);
                    SendPs4ScanKey(20, true);
                    Thread.Sleep(45);

                    // Touch: mouse down + arrastre + mouse up
                    SetCursorPos(fromX, fromY);
                    Thread.Sleep(20);
                    SendPs4MouseButton(true);
                    const int steps = 6;
                    // Six equal steps 38 ms apart; the integer division still ends exactly on the
                    // target because the last step has i equal to steps.
                    for (int i = 1; i <= steps; i++) {
                        int nx = fromX + (toX - fromX) * i / steps;
                        int ny = fromY + (toY - fromY) * i / steps;
                        SetCursorPos(nx, ny);
                        Thread.Sleep(38);
                    }
                    SendPs4MouseButton(false);
                    Thread.Sleep(35);

                    // The same key is tapped again once the drag ends.
                    SendPs4ScanKey(20, false);
                    Thread.Sleep(20);
                    SendPs4ScanKey(20, true);
                }
            } catch { }
            finally {
                // Runs on every exit path, early returns and swallowed exceptions included, so the
                // next tick can run.
                Interlocked.Exchange(ref ps4GestureBusy, 0);
            }
        }
    }
}

/*
 * Drives the game window's per-frame work: a VSync render hook that reads the gamepad, runs the
 * shelf's smooth scroll and copies the newest core frame into a WriteableBitmap, plus a slower
 * telemetry tick that tracks playtime, FPS, the performance HUD and controller toasts.
 * SyncVSyncHook adds or removes the render handler, and both the telemetry tick and the render
 * handler call it, so the hook is attached only while gameplay, an animation or a pad needs it.
 * Frames come from the host under host.FrameLock, and with 2x frame generation an interpolated
 * frame is shown first and the real one by OnFrameGenSubTick. Pad actions fire only on a button's
 * press edge, using the shared prevPad* flags.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;

namespace LorvaRen
{
    public partial class NexusWindow : Window
    {
        /// <summary>
        /// Attaches or detaches OnVSyncRender on CompositionTarget.Rendering so the handler runs
        /// once per rendered frame only while polling is needed; vsyncHooked tracks the state, so
        /// repeated calls never subscribe the handler twice.
        /// </summary>
        private void SyncVSyncHook()
        {
            // When a hardware engine is active, neither gameplay nor a connected pad keeps the
            // hook alive; only smooth scrolling still does.
            bool engineActive = IsHardwareEngineActive();
            // Poll the hardware gamepad on every VSync render frame while a pad is connected (unless a hardware engine is active)
            bool needsPolling = (inGameplayView && !engineActive) || isSmoothAnimating || (host != null && host.HardwareGamepadConnected && !engineActive);
            // Without the vsyncHooked check, a second += would add the same delegate again and run
            // the whole handler twice per frame.
            if (needsPolling && !vsyncHooked)
            {
                System.Windows.Media.CompositionTarget.Rendering += OnVSyncRender;
                vsyncHooked = true;
            }
            else if (!needsPolling && vsyncHooked)
            {
                System.Windows.Media.CompositionTarget.Rendering -= OnVSyncRender;
                vsyncHooked = false;
            }
        }

        // WPF CompositionTarget.Rendering VSync handler
        private void OnVSyncRender(object sender, EventArgs e)
        {
            // A minimized window skips all work but stays hooked; the next telemetry tick decides
            // whether to unhook.
            if (this.WindowState == WindowState.Minimized) return;
            
            // Only poll hardware pad or run animations on VSync if needed to save CPU
            if (!inGameplayView && !isSmoothAnimating && (host == null || !host.HardwareGamepadConnected))
            {
                // Nothing left to do on VSync, so this lets SyncVSyncHook detach the handler
                // before returning.
                SyncVSyncHook();
                return;
            }
            
            // 1. Poll hardware Gamepad/Controller on the main UI thread
            if (host != null && host.HardwareGamepadConnected)
            {
                // The home button is edge-detected through prevPsHome: during gameplay it exits a
                // hardware engine or toggles the overlay, and outside gameplay it launches or
                // resumes the selected game.
                bool isPsHome = host.PsHomeButtonPressed;
                if (isPsHome && !prevPsHome)
                {
                    if (inGameplayView)
                    {
                        if (IsHardwareEngineActive()) ExitGameplayToLauncher();
                        else ToggleOverlayMenu();
                    }
                    else
                    {
                        LaunchOrResumeSelectedGame();
                    }
                }
                // prevPsHome is updated on every polled frame, even when no action fired, so
                // holding the button triggers only once.
                prevPsHome = isPsHome;

                // Active modal / overlay menu receives full D-Pad & button directions
                if (activeModalPadHandler != null)
                {
                    // An open modal takes precedence over every other pad branch and receives
                    // symbolic direction and button names instead of direct actions.
                    bool padUpPressed = host.PadButtons[4];
                    bool padDownPressed = host.PadButtons[5];
                    bool padLeftPressed = host.PadButtons[6];
                    bool padRightPressed = host.PadButtons[7];
                    bool padL1Pressed = host.PadButtons[10];
                    bool padR1Pressed = host.PadButtons[11];
                    
                    // Button 0 and button 3 both count as confirm, so either one sends "OK".
                    bool padConfirmPressed = host.PadButtons[0] || host.PadButtons[3];
                    bool padCancelPressed = host.PadButtons[8];
                    bool padLoadPressed = host.PadButtons[1];
                    bool padFavPressed = host.PadButtons[9];
                    
                    // Each Invoke fires only when a button goes from released to pressed,
                    // comparing this frame's state with the prevPad* flags.
                    var handler = activeModalPadHandler;
                    if (padL1Pressed && !prevPadL1) handler.Invoke("L1");
                    if (padR1Pressed && !prevPadR1) handler.Invoke("R1");
                    if (padUpPressed && !prevPadUp) handler.Invoke("UP");
                    if (padDownPressed && !prevPadDown) handler.Invoke("DOWN");
                    if (padLeftPressed && !prevPadLeft) handler.Invoke("LEFT");
                    if (padRightPressed && !prevPadRight) handler.Invoke("RIGHT");
                    if (padConfirmPressed && !prevPadConfirm) handler.Invoke("OK");
                    if (padCancelPressed && !prevPadCancel) handler.Invoke("BACK");
                    if (padLoadPressed && !prevPadLoad) handler.Invoke("X");
                    if (padFavPressed && !prevPadFav) handler.Invoke("Y");
                    
                    // These prevPad* flags are shared with the overlay and launcher branches, so a
                    // button still held when the active branch changes does not fire again in the
                    // new one.
                    prevPadUp = padUpPressed; prevPadDown = padDownPressed; prevPadLeft = padLeftPressed; prevPadRight = padRightPressed;
                    prevPadL1 = padL1Pressed; prevPadR1 = padR1Pressed;
                    prevPadConfirm = padConfirmPressed; prevPadCancel = padCancelPressed; prevPadLoad = padLoadPressed; prevPadFav = padFavPressed;
                }
                else if (inGameplayView && !overlayOpen && !IsHardwareEngineActive() && gamepadHotkeysEnabled)
                {
                    // Gameplay hotkeys are chords: button 2 must be held together with the second
                    // button, and each chord is edge-detected separately from the plain prevPad*
                    // flags.
                    bool padSelect = host.PadButtons[2];
                    bool chordSave = padSelect && host.PadButtons[11];
                    bool chordLoad = padSelect && host.PadButtons[10];
                    bool chordMenu = padSelect && host.PadButtons[3];
                    bool chordHud = padSelect && host.PadButtons[9];
                    // Turbo is a hold chord rather than a press: it stays on while button 2 is
                    // held and the analog value at index 5 of PadAnalogP1 is above 14000.
                    bool chordTurbo = padSelect && host.PadAnalogP1[5] > 14000;

                    if (chordSave && !prevPadChordSave) SaveStateSlot();
                    if (chordLoad && !prevPadChordLoad) LoadStateSlot();
                    if (chordMenu && !prevPadChordMenu) ToggleOverlayMenu();
                    if (chordHud && !prevPadChordHud) TogglePerfHud();

                    // Speed and the notice change only when the chord state flips, so holding the
                    // chord sets 2x once and releasing it goes back to 1x once.
                    if (chordTurbo != padTurboChordHeld)
                    {
                        padTurboChordHeld = chordTurbo;
                        host.SpeedMultiplier = chordTurbo ? 2 : 1;
                        NotifyStage(chordTurbo ? "⚡ 2× TURBO (Pad)" : "1× Normal");
                    }

                    prevPadChordSave = chordSave;
                    prevPadChordLoad = chordLoad;
                    prevPadChordMenu = chordMenu;
                    prevPadChordHud = chordHud;
                }
                else if (inGameplayView && overlayOpen)
                {
                    // Only up, down, confirm and cancel are sent to the overlay, translated to the
                    // same keys the keyboard path uses in HandleOverlayKey.
                    bool padUp = host.PadButtons[4];
                    bool padDown = host.PadButtons[5];
                    bool padConfirm = host.PadButtons[0] || host.PadButtons[3];
                    bool padCancel = host.PadButtons[8];

                    if (padUp && !prevPadUp) HandleOverlayKey(Key.Up);
                    if (padDown && !prevPadDown) HandleOverlayKey(Key.Down);
                    if (padConfirm && !prevPadConfirm) HandleOverlayKey(Key.Enter);
                    if (padCancel && !prevPadCancel) HandleOverlayKey(Key.Escape);

                    prevPadUp = padUp; prevPadDown = padDown;
                    prevPadConfirm = padConfirm; prevPadCancel = padCancel;
                }
                else if (!inGameplayView)
                {
                    // In the launcher, L1 and R1 cycle filter tabs, the directions move pad focus
                    // between zones and within a zone, and button 2 is the only input that uses
                    // prevPadSelect.
                    bool padUp = host.PadButtons[4];
                    bool padDown = host.PadButtons[5];
                    bool padLeft = host.PadButtons[6];
                    bool padRight = host.PadButtons[7];
                    bool padL1 = host.PadButtons[10];
                    bool padR1 = host.PadButtons[11];
                    bool padConfirm = host.PadButtons[0] || host.PadButtons[3];
                    bool padCancel = host.PadButtons[8];
                    bool padFav = host.PadButtons[9];
                    bool padLoad = host.PadButtons[1];
                    bool padSelect = host.PadButtons[2];

                    if (padL1 && !prevPadL1) CycleFilterTab(-1);
                    if (padR1 && !prevPadR1) CycleFilterTab(1);
                    if (padUp && !prevPadUp) MovePadFocusZone(-1);
                    if (padDown && !prevPadDown) MovePadFocusZone(1);
                    if (padLeft && !prevPadLeft) MovePadFocusHorizontal(-1);
                    if (padRight && !prevPadRight) MovePadFocusHorizontal(1);
                    if (padConfirm && !prevPadConfirm) ActivatePadFocusedItem();
                    if (padCancel && !prevPadCancel) HandlePadMenuBack();
                    if (padFav && !prevPadFav) ToggleSelectedGameFavorite();
                    // Button 1 launches or resumes the selected game and then loads the state
                    // slot, in that order, within the same frame.
                    if (padLoad && !prevPadLoad) { LaunchOrResumeSelectedGame(); LoadStateSlot(); }
                    // The theme button is pressed by raising its ClickEvent, so its normal click
                    // handlers run as if it were clicked.
                    if (padSelect && !prevPadSelect && btnHomeTheme != null) { btnHomeTheme.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); }

                    prevPadUp = padUp; prevPadDown = padDown; prevPadLeft = padLeft; prevPadRight = padRight;
                    prevPadL1 = padL1; prevPadR1 = padR1; prevPadConfirm = padConfirm; prevPadCancel = padCancel; prevPadFav = padFav; prevPadLoad = padLoad; prevPadSelect = padSelect;
                }
            }

            // Run Smooth Scroll Lerp Animation inside the VSync loop
            if (!inGameplayView && isSmoothAnimating && shelfScroller != null)
            {
                // Smooth scroll eases toward smoothTargetOffset by 22% of the remaining distance
                // each frame: for example, current 400 and target 500 give 422, then about 439.2,
                // and so on.
                double currentOffset = shelfScroller.HorizontalOffset;
                double delta = smoothTargetOffset - currentOffset;
                // Once less than 0.8 pixels remain, the offset snaps to the target and the
                // animation ends, which lets the hook detach later.
                if (Math.Abs(delta) < 0.8)
                {
                    shelfScroller.ScrollToHorizontalOffset(smoothTargetOffset);
                    isSmoothAnimating = false;
                }
                else
                {
                    shelfScroller.ScrollToHorizontalOffset(currentOffset + (delta * 0.22));
                }
            }

            // Frame presentation needs a running game; pad polling and scrolling above still run
            // without one.
            if (host == null || !host.IsGameRunning) return;

            int w, h;
            int[] rawPixels;
            // The host's frame fields and FrontPixels are read and copied to the bitmap while
            // holding FrameLock, so width, height and pixels all belong to the same frame.
            lock (host.FrameLock)
            {
                // An unchanged FrameSequence means no new core frame, so a faster display refresh
                // does not redraw the same image; returning here still releases the lock.
                if (host.FrameSequence == lastRenderedSeq || host.FrameWidth <= 0 || host.FrameHeight <= 0) return;
                w = host.FrameWidth;
                h = host.FrameHeight;
                rawPixels = host.FrontPixels;

                // With frame generation on, each new core frame first shows a frame interpolated
                // between the cached reference and this frame, and sets showingSubFrame so the sub
                // tick presents the real frame.
                if (frameGen2xEnabled && !showingSubFrame)
                {
                    // Interpolate intermediate frame between cached previous frame and current frame
                    rawPixels = superScaler.GenerateIntermediateFrame(host.FrontPixels, w, h);
                    showingSubFrame = true; // The frame-gen sub tick will present the actual current core frame
                }
                else
                {
                    // The real frame is stored as the next reference for interpolation and is then
                    // presented directly.
                    superScaler.RecordReferenceFrame(host.FrontPixels, w, h);
                    showingSubFrame = false;
                }

                // Render to UI in real-time
                PresentProcessedPixels(rawPixels, w, h);
                // The sequence is recorded even when an interpolated frame was shown, so this core
                // frame is not processed again on the next VSync.
                lastRenderedSeq = host.FrameSequence;
            }
        }

        /// <summary>
        /// Second half of 2x frame generation: presents the current real core frame after an
        /// interpolated one has been shown, then clears showingSubFrame so it runs only once per
        /// core frame.
        /// </summary>
        private void OnFrameGenSubTick(object sender, EventArgs e)
        {
            // Nothing is presented while paused or when no interpolated frame is waiting, so the
            // tick is idle unless OnVSyncRender has just set showingSubFrame.
            if (!frameGen2xEnabled || !inGameplayView || host == null || !host.IsGameRunning || host.IsPaused || !showingSubFrame)
                return;

            lock (host.FrameLock)
            {
                if (host.FrameWidth > 0 && host.FrameHeight > 0)
                {
                    PresentProcessedPixels(host.FrontPixels, host.FrameWidth, host.FrameHeight);
                    showingSubFrame = false;
                }
            }
        }

        /// <summary>
        /// Copies a packed 32-bit pixel array into the shared WriteableBitmap and counts the frame
        /// for the present-FPS measurement; srcPixels must hold at least rawW × rawH values.
        /// </summary>
        private unsafe void PresentProcessedPixels(int[] srcPixels, int rawW, int rawH)
        {
            int w = rawW;
            int h = rawH;

            // The bitmap is rebuilt and reassigned to the image only when the frame size changes,
            // so normal frames reuse the same back buffer.
            if (writeableBmp == null || writeableBmp.PixelWidth != w || writeableBmp.PixelHeight != h)
            {
                writeableBmp = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
                sharedGameImage.Source = writeableBmp;
            }

            // Between Lock and Unlock the back buffer is written directly; the copy treats it as w
            // × h contiguous pixels.
            writeableBmp.Lock();
            int pixelCount = w * h;
            fixed (int* pSrc = srcPixels)
            {
                // Pixels are copied two at a time as 64-bit values: for 320 × 240 = 76800 pixels,
                // the loop runs 38400 times and nothing is left over.
                long* pSrc64 = (long*)pSrc;
                long* pDest64 = (long*)writeableBmp.BackBuffer.ToPointer();
                // For an odd count such as 3 × 3 = 9 pixels, half is 4, so 8 pixels go through the
                // loop and the last one is copied alone below.
                int half = pixelCount >> 1;
                for (int i = 0; i < half; i++)
                {
                    pDest64[i] = pSrc64[i];
                }
                // Handle odd leftover pixel
                if ((pixelCount & 1) != 0)
                {
                    ((int*)writeableBmp.BackBuffer.ToPointer())[pixelCount - 1] = pSrc[pixelCount - 1];
                }
            }
            // Marking the whole frame dirty tells WPF to re-render the full image after Unlock.
            writeableBmp.AddDirtyRect(new Int32Rect(0, 0, w, h));
            writeableBmp.Unlock();

            // OnTelemetryTick reads and resets this counter to compute the displayed present rate.
            presentedFrameCount++;
        }

        /// <summary>
        /// Periodic housekeeping: keeps the VSync hook in sync, updates clock, battery, present
        /// FPS, controller toasts, playtime and stats, and refreshes the stage FPS text and the
        /// performance HUD.
        /// </summary>
        private void OnTelemetryTick(object sender, EventArgs e)
        {
            SyncVSyncHook(); // Keep VSync hook synchronized

            txtClock.Text = FormatHomeClock(DateTime.Now);

            // Connected-device / battery indicator, refreshed every 30s.
            if ((DateTime.UtcNow - lastBatteryCheckUtc).TotalSeconds >= 30)
            {
                // Elapsed time is compared against lastBatteryCheckUtc, so the indicator refreshes
                // at most once every 30 seconds.
                UpdateBatteryIndicator();
            }
            
            // The present rate is averaged over windows of at least 400 ms: for example, 26 frames
            // in 420 ms gives round(61.9) = 62 FPS.
            double elapsedMs = presentFpsWatch.Elapsed.TotalMilliseconds;
            if (elapsedMs >= 400)
            {
                measuredPresentFps = (int)Math.Round(presentedFrameCount * 1000.0 / elapsedMs);
                presentedFrameCount = 0;
                presentFpsWatch.Restart();
            }

            // Hardware Gamepad connect / disconnect toast
            if (host != null)
            {
                // A toast is shown when the connection state changes, or when a still-connected
                // pad reports a different label; a null label counts as empty.
                bool padConnected = host.HardwareGamepadConnected;
                string padLabel = host.ConnectedPadLabel ?? "";
                if (padConnected != prevToastPadConnected || (padConnected && padLabel != prevToastPadLabel))
                {
                    prevToastPadConnected = padConnected;
                    prevToastPadLabel = padLabel;
                    
                    if (padConnected)
                        ShowPs5Toast(string.IsNullOrEmpty(padLabel) ? "Controller" : padLabel, "Connected • Ready", true);
                    else
                        ShowPs5Toast("Controller", "Disconnected", false);
                }
            }

            // The footer gets the pad label only while it shows exactly the localized ready text,
            // so other footer messages are left alone and the label is added only once.
            string readyMsg = Loc.L("Hazır", "Ready", "Hazır", "Готово", "Listo");
            if (!inGameplayView && host != null && host.HardwareGamepadConnected && txtFooterFps != null && txtFooterFps.Text == readyMsg)
            {
                txtFooterFps.Text = host.ConnectedPadLabel + "  •  " + readyMsg;
            }

            // Accumulate Playtime & Record Graph Performance Samples during active play
            if (inGameplayView && runningGame != null)
            {
                // Playtime counts only while the core is not paused (hardware engines always count).
                bool countable = !host.IsPaused || IsHardwareEngineActive();
                // While paused, a software core adds no playtime, but an active hardware engine
                // keeps counting.
                if (countable)
                {
                    // Playtime grows by one second every second counted tick, and the stats record
                    // and monthly history are updated at the same time.
                    playtimeTickAccum++;
                    if (playtimeTickAccum % 2 == 0)
                    {
                        // The running game's total is copied into the stats record under its stat
                        // key; a missing record is created first.
                        runningGame.PlaytimeSeconds++;
                        string statKey = LibraryHelper.GetGameStatKey(runningGame.FilePath);
                        if (!gameStats.TryGetValue(statKey, out var rec)) { rec = new GameStatRecord(); gameStats[statKey] = rec; }
                        rec.PlaytimeSeconds = runningGame.PlaytimeSeconds;
                        rec.LastPlayedUtcTicks = DateTime.UtcNow.Ticks;
                        GamingIdentityEngine.RecordMonthlySecond(monthlyPlaytimeHistory, runningGame.ConsoleTag);

                        // Save stats dictionary every 30 ticks
                        if (playtimeTickAccum % 30 == 0)
                        {
                            // Stats and monthly history are written to disk every 30 counted
                            // ticks, which also gives one performance sample.
                            LibraryHelper.SaveStats(baseDir, gameStats);
                            GamingIdentityEngine.SaveMonthlyHistory(baseDir, monthlyPlaytimeHistory);

                            // Record performance graph history entry — hardware engines self-measure (skipped there)
                            int fpsVal = host != null ? host.MeasuredFps : 60;
                            // A zero FPS reading is not recorded, and hardware engines are
                            // skipped; frame time is derived as 1000 / fps, for example 50 FPS
                            // gives 20 ms.
                            if (fpsVal > 0 && !IsHardwareEngineActive())
                            {
                                // The last argument is true only on every 120th counted tick.
                                PerformanceCenterEngine.RecordSample(baseDir, perfHistory, statKey, runningGame.Title, fpsVal, 1000.0 / Math.Max(1, fpsVal), (playtimeTickAccum % 120 == 0));
                            }
                        }
                    }
                }
            }

            if (inGameplayView && host != null && host.IsGameRunning)
            {
                // While rewinding, the stage label shows only the rewind notice and the HUD update
                // below is skipped.
                if (host.RewindActive)
                {
                    txtStageFps.Text = "⏮ " + Loc.T("Msg_Rewinding");
                    return;
                }
                // Paused shows 0 for both rates; the present rate falls back to the core rate
                // until a measurement exists.
                int coreFps = host.IsPaused ? 0 : host.MeasuredFps;
                int presentFps = host.IsPaused ? 0 : (measuredPresentFps > 0 ? measuredPresentFps : coreFps);

                if (host.CaptureEngine != null && host.CaptureEngine.IsRecording)
                {
                    var ts = host.CaptureEngine.RecordingElapsed;
                    // Recording time is shown as total minutes and seconds, so 65 minutes 3
                    // seconds reads "REC 65:03".
                    string recText = String.Format("REC {0:00}:{1:00}", (int)ts.TotalMinutes, ts.Seconds);
                    UpdateToolBtnLabel(btnStageRec, "\uE7C8", recText);
                }

                // With frame generation, the label shows the present rate and the core rate;
                // otherwise only the core rate.
                string fpsStr = frameGen2xEnabled
                    ? String.Format("{0} FPS {1} (Core {2})", presentFps, superScaler.FrameGenShortName, coreFps)
                    : String.Format("{0} FPS", coreFps);
                string fsrStr = fsrSuperResEnabled ? " • " + superScaler.UpscalerShortName : "";
                string padStr = host.HardwareGamepadConnected ? " • " + host.ConnectedPadLabel : "";
                string pad2Str = host.HardwareGamepad2Connected ? " + 2P" : "";
                txtStageFps.Text = String.Format("{0}{1}  ({2:0.00} ms){3}{4}", fpsStr, fsrStr, host.CoreFrameTimeMs, padStr, pad2Str);

                if (perfHudBorder != null)
                {
                    if (perfHudEnabled)
                    {
                        perfHudBorder.Visibility = Visibility.Visible;

                        // Frame time sample (use real core time when available, fall back to 1000/fps)
                        double frameMs = host.CoreFrameTimeMs > 0.05 ? host.CoreFrameTimeMs : (coreFps > 0 ? 1000.0 / coreFps : 16.67);
                        // Uses the real core frame time when it is above 0.05 ms, otherwise 1000 /
                        // fps, and 16.67 ms when fps is 0.
                        hudFrameTimes.Add(frameMs);
                        // The HUD keeps a rolling window of the newest 48 frame times, dropping
                        // the oldest each time.
                        if (hudFrameTimes.Count > 48) hudFrameTimes.RemoveAt(0);

                        // Draw frame-time graph polyline
                        PointCollection pts = new PointCollection();
                        for (int i = 0; i < hudFrameTimes.Count; i++)
                        {
                            // 48 points spaced 176 / 47 apart span x from 0 to 176, so a full
                            // window fills the graph's width exactly.
                            double x = i * (176.0 / 47.0);
                            double clamped = Math.Max(0.0, Math.Min(35.0, hudFrameTimes[i]));
                            // Frame times are clamped to 0–35 ms and mapped from y = 30 at 0 ms up
                            // to y = 2 at 35 ms; 16.67 ms lands near y = 16.66.
                            double y = 30.0 - ((clamped / 35.0) * 28.0);
                            pts.Add(new Point(x, y));
                        }
                        hudFrameGraph.Points = pts;

                        // CPU & RAM sample
                        int cpuPct = 0;
                        long ramMb = 0;
                        try
                        {
                            using (Process p = Process.GetCurrentProcess())
                            {
                                ramMb = p.WorkingSet64 / (1024 * 1024);
                                double totalCpuMs = p.TotalProcessorTime.TotalMilliseconds;
                                double timeDeltaMs = (DateTime.UtcNow - lastCpuSampleUtc).TotalMilliseconds;
                                // CPU is sampled at most every 200 ms; in between, cpuPct stays 0
                                // for that tick and the last sample is kept as the baseline.
                                if (timeDeltaMs > 200)
                                {
                                    // Process CPU time used since the last sample is divided by
                                    // wall time times core count: 100 ms of CPU over 250 ms on 4
                                    // cores gives 10%, clamped to 0–100.
                                    cpuPct = (int)Math.Max(0.0, Math.Min(100.0, ((totalCpuMs - lastCpuTotalMs) / (timeDeltaMs * Environment.ProcessorCount)) * 100.0));
                                    lastCpuTotalMs = totalCpuMs;
                                    lastCpuSampleUtc = DateTime.UtcNow;
                                }
                            }
                        }
                        catch { }

                        // Battery status for laptops (desktops show nothing)
                        string batteryStr = "";
                        try
                        {
                            SYSTEM_POWER_STATUS sps;
                            if (GetSystemPowerStatus(out sps))
                            {
                                // In the Windows power status, battery flag 128 means no system
                                // battery and percentages above 100 are unknown, so desktops show
                                // no battery text; ACLineStatus 1 adds the charging mark.
                                if ((sps.BatteryFlag & 128) == 0 && sps.BatteryLifePercent <= 100)
                                {
                                    batteryStr = "  •  BAT " + sps.BatteryLifePercent + "%" + (sps.ACLineStatus == 1 ? "⚡" : "");
                                }
                            }
                        }
                        catch { }

                        string speedStr = host.SpeedMultiplier > 1 ? ("  " + host.SpeedMultiplier + "×") : "";
                        txtHudFps.Text = String.Format("{0} FPS   {1:0.0} ms{2}", frameGen2xEnabled ? presentFps : coreFps, frameMs, speedStr);
                        txtHudStats.Text = String.Format("CPU {0}%  •  RAM {1} MB{2}", cpuPct, ramMb, batteryStr);
                        // Netplay shows the ping once a peer is connected, a waiting note while it
                        // is active without a peer, and nothing when inactive.
                        string netStr = host.Netplay != null && host.Netplay.IsActive ? (host.Netplay.IsPeerConnected ? ("  •  NET " + host.Netplay.PingMs + "ms") : "  •  NET WAIT") : "";
                        txtHudEngine.Text = String.Format("{0}  •  FSR {1}  •  FG {2}  •  CRT {3}{4}", runningGame != null ? runningGame.ConsoleTag : "CORE", fsrSuperResEnabled ? "ON" : "OFF", frameGen2xEnabled ? "2x" : "OFF", crtEnabled ? "ON" : "OFF", netStr);
                    }
                    else
                    {
                        perfHudBorder.Visibility = Visibility.Collapsed;
                    }
                }
            }
            else
            {
                if (perfHudBorder != null) perfHudBorder.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Opens a file picker for a game, adds the file to the library by copying it or
        /// registering its path, then rescans the library and launches the matching entry.
        /// </summary>
        private void OnOpenRomFile(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = Loc.T("Dlg_OpenRom"),
Filter = Loc.L("Bütün Konsol & PC Oyunları (60+ Sistem)", "All Console & PC Games (60+ Systems)", "Tüm Konsol ve PC Oyunları (60+ Sistem)", "Все игры консолей и ПК (60+ систем)", "Todos los juegos de Consola y PC (60+ sistemas)") + "|EBOOT.BIN;*.pkg;*.nsp;*.xci;*.vpk;*.xiso;*.apk;*.lnk;*.url;*.chd;*.zso;*.gz;*.cso;*.iso;*.pbp;*.bin;*.cue;*.m3u;*.cdi;*.gdi;*.z64;*.n64;*.v64;*.gcm;*.rvz;*.gcz;*.wbfs;*.dol;*.wad;*.3ds;*.cci;*.cxi;*.cia;*.wua;*.wux;*.wud;*.rpx;*.xex;*.zar;*.32x;*.scummvm;*.d64;*.t64;*.prg;*.crt;*.adf;*.lha;*.hdf;*.dms;*.ipf;*.j64;*.jag;*.vb;*.vboy;*.mx1;*.mx2;*.col;*.tzx;*.tap;*.z80;*.sna;*.a78;*.a52;*.atr;*.xfd;*.st;*.stx;*.msa;*.int;*.vec;*.o2;*.min;*.sv;*.sg;*.dim;*.xdf;*.hdm;*.fdi;*.hdi;*.nhd;*.d88;*.tic;*.dsk;*.cdt;*.neo;*.pce;*.sgx;*.sms;*.gg;*.dosz;*.a26;*.lnx;*.ngp;*.ngc;*.ws;*.wsc;*.elf;*.zip;*.gba;*.nds;*.dsi;*.nes;*.sfc;*.smc;*.md;*.gen;*.gb;*.gbc|" + Loc.L("Bütün Fayllar (*.*)", "All Files (*.*)", "Tüm Dosyalar (*.*)", "Все файлы (*.*)", "Todos los archivos (*.*)") + "|*.*"
            };

            if (dialog.ShowDialog(this) == true)
            {
                string filePath = dialog.FileName;
                string storedPath = filePath;

                try
                {
                    FileInfo finfo = new FileInfo(filePath);

                    // PlayStation content is recognised by a .pkg or .zar extension, a file named
                    // EBOOT.BIN, or a PS3_GAME folder in the path, and is never copied.
                    bool isPs3 = filePath.EndsWith(".pkg", StringComparison.OrdinalIgnoreCase) ||
                                 filePath.EndsWith(".zar", StringComparison.OrdinalIgnoreCase) ||
                                 string.Equals(finfo.Name, "EBOOT.BIN", StringComparison.OrdinalIgnoreCase) ||
                                 (filePath.IndexOf("PS3_GAME", StringComparison.OrdinalIgnoreCase) >= 0);

                    // Files under 64 MiB are copied into the roms folder, overwriting a same-named
                    // file; larger ones stay where they are.
                    if (!isPs3 && finfo.Length < 64L * 1024 * 1024)
                    {
                        // Small files are copied into the library's roms folder
                        storedPath = Path.Combine(baseDir, "roms", finfo.Name);
                        // Picking a file that is already in the roms folder skips the copy, since
                        // source and target would be the same file.
                        if (!string.Equals(filePath, storedPath, StringComparison.OrdinalIgnoreCase))
                        {
                            File.Copy(filePath, storedPath, true);
                        }
                    }
                    else
                    {
                        // Duplicate game prevention: compare PlayStation title IDs to avoid library duplicates
                        string srcTitleId = LibraryHelper.ExtractPlayStationTitleId(filePath);
                        // A file whose extracted title ID matches any game already in the library
                        // is not registered again; files without a title ID are never treated as
                        // duplicates.
                        bool isDuplicate = !string.IsNullOrEmpty(srcTitleId) && allGames.Exists(g =>
                            string.Equals(LibraryHelper.ExtractPlayStationTitleId(g.FilePath), srcTitleId, StringComparison.OrdinalIgnoreCase));

                        // Register large / PlayStation files into external_games.txt to ensure persistence after app restarts
                        if (!isDuplicate)
                        {
                            // external_games.txt keeps one path per line; the path is compared
                            // case-insensitively after trimming and is appended only if missing.
                            string extFile = Path.Combine(baseDir, "saves", "external_games.txt");
                            List<string> extPaths = File.Exists(extFile) ? new List<string>(File.ReadAllLines(extFile)) : new List<string>();

                            bool alreadyRegistered = false;
                            foreach (string p in extPaths)
                            {
                                if (string.Equals(p.Trim(), filePath, StringComparison.OrdinalIgnoreCase))
                                {
                                    alreadyRegistered = true;
                                    break;
                                }
                            }

                            if (!alreadyRegistered)
                            {
                                extPaths.Add(filePath);
                                File.WriteAllLines(extFile, extPaths.ToArray());
                            }
                        }
                    }
                }
                catch
                {
                    // If copying or registering throws, the original path is used, so the search
                    // below looks for the file where it was picked.
                    storedPath = filePath;
                }

                // Refresh library
                selectedFilter = "ALL";
                // The filter is reset to all games before rescanning so the new game is sure to be
                // visible on the shelf.
                ScanGamesAndLoadRealCovers();
                RebuildNavTabs();
                RebuildGameShelf();
                StartBackgroundBoxartScraper();

                // Highlight newly imported game in menu and launch
                string openedTitleId = LibraryHelper.ExtractPlayStationTitleId(storedPath);
                // The first game whose path matches, or whose title ID matches the opened file's,
                // is highlighted and launched; if none matches, nothing launches.
                foreach (var g in allGames)
                {
                    if (string.Equals(g.FilePath, storedPath, StringComparison.OrdinalIgnoreCase) ||
                        (!string.IsNullOrEmpty(openedTitleId) && string.Equals(LibraryHelper.ExtractPlayStationTitleId(g.FilePath), openedTitleId, StringComparison.OrdinalIgnoreCase)))
                    {
                        HighlightGameInMenu(g);
                        LaunchOrResumeSelectedGame();
                        break;
                    }
                }
            }
        }


        /// <summary>
        /// Builds the stage graphics badge from the upscaler and frame-generation flags, with four
        /// cases: both on, upscaler only, frame generation only, or the localized off text.
        /// </summary>
        private string GetStageGraphicsBadgeText()
        {
            if (fsrSuperResEnabled && frameGen2xEnabled) return superScaler.UpscalerShortName + " + " + superScaler.FrameGenShortName + " ▾";
            if (fsrSuperResEnabled) return superScaler.UpscalerShortName + " ▾";
            if (frameGen2xEnabled) return superScaler.FrameGenShortName + " 2x ▾";
            return Loc.F("Btn_FsrOff", superScaler.UpscalerShortName) + " ▾";
        }
    }
}

/*
 * Applies a game's saved graphics profile and manages audio volume, mute and output device for two
 * playback paths: the in-process audio engine on the host, and an external docked engine process
 * that is adjusted from outside. The `ext*` fields mirror the audio state for the external path,
 * so each audio change updates those fields, pushes the change to whichever engine is live, saves
 * it to small text files under `saves` and then refreshes the toolbar labels. It also takes
 * screenshots by one of three paths, tried in order, and toggles video recording. It saves state
 * slots with a PNG thumbnail read under the host's frame lock, and drives hold-to-rewind.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;
using DInput;
using System.Windows.Interop;

namespace LorvaRen {
    public partial class NexusWindow : Window {
        /// <summary>
        /// Reads the per-ROM profile and returns without changes if none exists. Otherwise it
        /// copies each flag into its window field and pushes it to the live component only when
        /// that component exists. It finishes by reapplying the viewport scaling mode and
        /// refreshing the graphics badge so the toolbar matches the new flags.
        /// </summary>
        private void ApplySavedGameProfile(string romPath)
        {
            GameGpuProfile prof = PerGameProfileStore.Load(baseDir, romPath);
            if (!prof.HasProfile) return;

            this.fsrSuperResEnabled = prof.FsrEnabled;
            if (host != null)
                host.EnableSuperRes = fsrSuperResEnabled;

            this.crtEnabled = prof.CrtEnabled;
            if (sharedCrtCanvas != null)
            {
                sharedCrtCanvas.Visibility = crtEnabled ? Visibility.Visible : Visibility.Collapsed;
                if (crtEnabled) DrawScanlines();
            }

            this.smoothBilinear = prof.BilinearEnabled;
            this.frameGen2xEnabled = prof.FrameGen2xEnabled;
            // The frame-generation timer is started or stopped here so the toggle takes effect
            // immediately rather than waiting for a later restart.
            if (frameGenTimer != null)
            {
                if (frameGen2xEnabled) frameGenTimer.Start();
                else frameGenTimer.Stop();
            }

            this.perfHudEnabled = prof.PerfHudEnabled;
            ApplyViewportScalingMode();

            if (btnStageFsr != null)
                UpdateToolBtnLabel(btnStageFsr, "\uE945", GetStageGraphicsBadgeText());
        }

        private string AudioVolumeCfgPath { get { return Path.Combine(baseDir, "saves", "audio_volume.cfg"); } }

        /// <summary>
        /// Device and volume are loaded in two separate try blocks, so an unreadable device file
        /// does not stop the volume settings from loading.
        /// </summary>
        private void LoadSavedAudioDevicePreference() {
            try {
                string devCfg = Path.Combine(baseDir, "saves", "audio_device.cfg");
                if (File.Exists(devCfg)) {
                    int savedDev;
                    // The device file holds a single integer id; text that does not parse leaves
                    // the current device untouched.
                    if (int.TryParse(File.ReadAllText(devCfg).Trim(), out savedDev)) {
                        extAudioDeviceWaveId = savedDev;
                        if (host != null && host.AudioEngine != null)
                            host.AudioEngine.SwitchOutputDevice(savedDev);
                    }
                }
            } catch { }
            try {
                string p = AudioVolumeCfgPath;
                // These defaults apply when the file is missing or has fewer than three fields:
                // unmuted, 100 percent, system volume mode.
                bool apMuted = false; int apVol = 100; bool apSys = true;
                if (File.Exists(p)) {
                    // The file format is "muted;volume;system", with 1 or 0 for the two flags. For
                    // example, "0;150;0" means unmuted, 150 percent, fixed level.
                    string[] parts = File.ReadAllText(p).Trim().Split(';');
                    if (parts.Length >= 3) {
                        apMuted = parts[0] == "1";
                        // If parsing fails, TryParse sets apVol to 0, and 0 is then treated as 100
                        // below.
                        int.TryParse(parts[1], out apVol);
                        apSys = parts[2] == "1";
                    }
                }
                if (apVol < 0) apVol = 0; if (apVol > 200) apVol = 200;
                useSystemVolume = apSys;
                if (apVol > 0) savedUnmutedVol = apVol;
                // The external path cannot boost above 100, so it is capped while the in-process
                // engine keeps the full value. With "0;150;0", extAudioVolume becomes 100, the
                // engine gets 150 and savedUnmutedVol is 150.
                extAudioMuted = apMuted; extAudioVolume = Math.Min(100, apVol <= 0 ? 100 : apVol);
                if (host != null && host.AudioEngine != null) {
                    host.AudioEngine.VolumePercent = (apVol <= 0) ? 100 : apVol;
                    host.AudioEngine.Muted = apMuted;
                }
                SyncAudioButtonsUI();
            } catch { }
        }

        /// <summary>
        /// The volume is read from whichever engine is live: the mirrored fields when the hardware
        /// engine is running or no in-process engine exists, otherwise the audio engine itself. In
        /// system mode the external path is saved as 100.
        /// </summary>
        private void SaveAudioVolumePreference() {
            try {
                bool curMuted; int curVol;
                if (IsHardwareEngineActive() || host == null || host.AudioEngine == null) {
                    curMuted = extAudioMuted; curVol = useSystemVolume ? 100 : extAudioVolume;
                } else {
                    curMuted = host.AudioEngine.Muted; curVol = host.AudioEngine.VolumePercent;
                }
                File.WriteAllText(AudioVolumeCfgPath, (curMuted ? "1" : "0") + ";" + curVol + ";" + (useSystemVolume ? "1" : "0"));
            } catch { }
        }

        /// <summary>
        /// Pushes the mirrored audio state to the docked engine process and returns false if the
        /// process is missing or has exited. It returns true only when at least one audio session
        /// accepted the volume.
        /// </summary>
        private bool ApplyExternalAudioNow(bool includeDevice) {
            Process p = dockedEngineProc;
            if (p == null) return false;
            try { if (p.HasExited) return false; } catch { return false; }

            if (includeDevice) {
                // A null endpoint id is passed on unchanged and is logged as "default". It stays
                // null when the automatic device (-1) is selected or when no render endpoint
                // matches the device name.
                string renderEpId = null;
                if (extAudioDeviceWaveId >= 0) {
                    try {
                        KeyValuePair<int, string>[] waveDevs = StudioAudioEngine.GetOutputDevices();
                        List<ExternalAudioControl.EndpointInfo> endpoints = ExternalAudioControl.GetRenderEndpoints();
                        // The waveOut id is matched to a render endpoint by device name. If
                        // several entries share the id, the last match wins.
                        foreach (KeyValuePair<int, string> wd in waveDevs) {
                            if (wd.Key == extAudioDeviceWaveId) {
                                ExternalAudioControl.EndpointInfo ep = ExternalAudioControl.MatchWaveOutName(endpoints, wd.Value);
                                if (ep != null) renderEpId = ep.Id;
                            }
                        }
                    } catch { }
                }
                bool okDev = ExternalAudioControl.SetProcessOutputDevice(p, renderEpId);
                PlayBoxLog.Info("EXT_AUDIO_DEVICE wave=" + extAudioDeviceWaveId + " ep=" + (renderEpId ?? "default") + " ok=" + okDev);
            }

            // In system mode the process session is set to 100 so that the Windows master volume
            // alone sets the level.
            int targetSysVol = useSystemVolume ? 100 : extAudioVolume;
            int endpointsOk = ExternalAudioControl.ApplySessionVolume(p, extAudioMuted, targetSysVol);
            return endpointsOk > 0;
        }

        /// <summary>
        /// This does nothing unless the hardware engine is active. If the immediate apply fails, it
        /// sets the pending flag and zeroes the retry counter so a fresh retry cycle starts.
        /// </summary>
        private void QueueExternalAudioApply(bool includeDevice) {
            if (!IsHardwareEngineActive()) return;
            bool applied = ApplyExternalAudioNow(includeDevice);
            if (!applied) {
                extAudioRetryTicks = 0;
                extAudioPending = true;
            }
        }

        /// <summary>
        /// Builds the audio menu from the current state of whichever engine is live. Every click
        /// handler goes through SetAudioVolumeLevel, SelectAudioOutputDevice or ToggleQuickMute, so
        /// the state is saved and the labels are refreshed in one place.
        /// </summary>
        private void OnAudioMenuClick(object sender, RoutedEventArgs e) {
            bool isHw = IsHardwareEngineActive();
            bool hasSw = (host != null && host.AudioEngine != null);
            if (!isHw && !hasSw) return;

            bool curMuted = isHw ? extAudioMuted : host.AudioEngine.Muted;
            int curVol = isHw ? extAudioVolume : host.AudioEngine.VolumePercent;
            int curDev = isHw ? extAudioDeviceWaveId : host.AudioEngine.ActiveDeviceId;

            ContextMenu menu = CreateOledContextMenu();

            MenuItem miMute = new MenuItem();
            miMute.Header = Loc.T("Audio_MuteToggle");
            miMute.FontFamily = FontDisplay; miMute.FontSize = 13.5;
            miMute.IsChecked = curMuted;
            miMute.Click += delegate { ToggleQuickMute(); };
            menu.Items.Add(miMute);

            menu.Items.Add(new Separator());

            MenuItem miSysVol = new MenuItem();
            miSysVol.Header = Loc.L("Sistem Səsi (Windows)", "System Volume (Windows)", "Sistem Sesi (Windows)", "Системный звук (Windows)", "Volumen del Sistema (Windows)");
            miSysVol.FontFamily = FontDisplay; miSysVol.FontSize = 13.5;
            // System mode shows as checked only while unmuted, so a muted state leaves every
            // volume entry unchecked.
            miSysVol.IsChecked = (!curMuted && useSystemVolume);
            miSysVol.Click += delegate { SetAudioVolumeLevel(100, true); };
            menu.Items.Add(miSysVol);

            // Boost presets above 100 are offered only for the in-process engine, because the
            // external path is capped at 100.
            int[] presets = isHw ? new int[] { 75, 50, 25 } : new int[] { 200, 150, 75, 50, 25 };
            foreach (int pv in presets) {
                int capVol = pv;
                MenuItem miV = new MenuItem();
                miV.Header = capVol > 100 ? ("Boost " + capVol + "%") : (capVol + "%");
                miV.FontFamily = FontDisplay; miV.FontSize = 13.5;
                // The checked state is captured when the menu is built. Clicking the preset that
                // is already active switches back to system mode at 100 instead of setting the
                // same level again.
                bool isThisVol = (!curMuted && !useSystemVolume && curVol == capVol);
                miV.IsChecked = isThisVol;
                miV.Click += delegate {
                    if (isThisVol) { SetAudioVolumeLevel(100, true); return; }
                    SetAudioVolumeLevel(capVol, false);
                };
                menu.Items.Add(miV);
            }

            menu.Items.Add(new Separator());

            MenuItem miDevDefault = new MenuItem();
            miDevDefault.Header = Loc.T("Audio_AutoDev");
            miDevDefault.FontFamily = FontDisplay; miDevDefault.FontSize = 13.5;
            bool isDefDev = (curDev == -1);
            miDevDefault.FontWeight = isDefDev ? FontWeights.Bold : FontWeights.Normal;
            miDevDefault.IsChecked = isDefDev;
            miDevDefault.Click += delegate { SelectAudioOutputDevice(-1); };
            menu.Items.Add(miDevDefault);

            // Each waveOut device is listed by its id, but it is shown with the friendly endpoint
            // name when a matching endpoint has one.
            KeyValuePair<int, string>[] devs = StudioAudioEngine.GetOutputDevices();
            List<ExternalAudioControl.EndpointInfo> endpoints = ExternalAudioControl.GetRenderEndpoints();
            foreach (KeyValuePair<int, string> kvd in devs) {
                int devId = kvd.Key; string devName = kvd.Value;
                ExternalAudioControl.EndpointInfo ep = ExternalAudioControl.MatchWaveOutName(endpoints, devName);
                if (ep != null && !string.IsNullOrEmpty(ep.FriendlyName)) devName = ep.FriendlyName;

                MenuItem miD = new MenuItem();
                miD.Header = devName;
                miD.FontFamily = FontDisplay; miD.FontSize = 13.5;
                bool devActive = (curDev == devId);
                miD.FontWeight = devActive ? FontWeights.Bold : FontWeights.Normal;
                miD.IsChecked = devActive;
                miD.Click += delegate {
                    // Clicking the device that is already active switches back to the automatic
                    // device (-1).
                    if (devActive) { SelectAudioOutputDevice(-1); return; }
                    SelectAudioOutputDevice(devId);
                };
                menu.Items.Add(miD);
            }

            menu.PlacementTarget = sender as UIElement;
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        /// <summary>
        /// systemMode only changes how the level is shown and saved. The in-process engine gets vol
        /// unclamped, up to 200, while the external mirror is clamped to 1..100. For example, 150
        /// gives the engine 150 and extAudioVolume 100. Selecting a level always unmutes.
        /// </summary>
        private void SetAudioVolumeLevel(int vol, bool systemMode) {
            useSystemVolume = systemMode;
            savedUnmutedVol = vol;
            extAudioMuted = false;
            extAudioVolume = Math.Max(1, Math.Min(100, vol));

            if (host != null && host.AudioEngine != null) {
                host.AudioEngine.Muted = false;
                host.AudioEngine.VolumePercent = vol;
            }
            QueueExternalAudioApply(false);
            SaveAudioVolumePreference();
            SyncAudioButtonsUI();
        }

        /// <summary>
        /// Stores the waveOut id, where -1 means automatic, and persists it as plain text. The
        /// external apply is queued with includeDevice true, so the process is re-routed as well as
        /// re-leveled. Choosing a device also unmutes.
        /// </summary>
        private void SelectAudioOutputDevice(int devId) {
            extAudioDeviceWaveId = devId;
            extAudioMuted = false;
            if (host != null && host.AudioEngine != null) {
                host.AudioEngine.Muted = false;
                host.AudioEngine.SwitchOutputDevice(devId);
            }
            try {
                string devCfg = Path.Combine(baseDir, "saves", "audio_device.cfg");
                File.WriteAllText(devCfg, devId.ToString());
            } catch { }
            QueueExternalAudioApply(true);
            SaveAudioVolumePreference();
            SyncAudioButtonsUI();
        }

        private void ToggleQuickMute() {
            // On the hardware path the mirrored mute flag is the source of truth, and it is copied
            // onto the in-process engine so both paths agree.
            if (IsHardwareEngineActive()) {
                extAudioMuted = !extAudioMuted;
                if (host != null && host.AudioEngine != null) {
                    host.AudioEngine.Muted = extAudioMuted;
                }

                QueueExternalAudioApply(false);
                SaveAudioVolumePreference();
                SyncAudioButtonsUI();
                return;
            }

            if (host == null || host.AudioEngine == null) return;
            bool goingMute = !host.AudioEngine.Muted;
            if (goingMute) {
                // The last non-zero level is remembered so that unmuting from volume 0 can restore
                // it rather than staying silent.
                if (host.AudioEngine.VolumePercent > 0) savedUnmutedVol = host.AudioEngine.VolumePercent;
                host.AudioEngine.Muted = true;
            } else {
                host.AudioEngine.Muted = false;
                if (host.AudioEngine.VolumePercent <= 0) host.AudioEngine.VolumePercent = savedUnmutedVol;
            }
            extAudioMuted = host.AudioEngine.Muted;
            SaveAudioVolumePreference();
            SyncAudioButtonsUI();
        }

        /// <summary>
        /// Steps the in-process engine through 0, 50, 100, 150 and 200. Any other level below 200
        /// jumps to 100, and 200 or above goes to 0 and mutes. For example, 75 becomes 100, and 200
        /// becomes muted 0. Unlike the other setters, this one does not save the preference.
        /// </summary>
        private void CycleVolume() {
            if (host == null || host.AudioEngine == null) return;
            int cur = host.AudioEngine.Muted ? 0 : host.AudioEngine.VolumePercent;
            int target;
            switch (cur) {
                case 0:   target = 50; break;
                case 50:  target = 100; break;
                case 100: target = 150; break;
                case 150: target = 200; break;
                default:  target = cur < 200 ? 100 : 0; break;
            }
            host.AudioEngine.VolumePercent = target;
            host.AudioEngine.Muted = (target == 0);
            if (target > 0) savedUnmutedVol = target;
            SyncAudioButtonsUI();
        }

        private void AdjustVolumeByKey(int delta) {
            // Hardware (PC-Mode) aktiv olduqda səs həcmini də hardware-dan idarə edirik
            if (IsHardwareEngineActive()) {
                // A key step always leaves system mode, so the new explicit level is the one that
                // gets saved and shown.
                useSystemVolume = false;
                int curVol = extAudioMuted ? 0 : extAudioVolume;
                int newVol = Math.Max(0, Math.Min(100, curVol + delta));
                extAudioMuted = (newVol == 0);
                // When the level reaches 0, extAudioVolume keeps the previous level so a later
                // unmute or key step starts from it. For example, 10 minus 10 mutes but keeps 10.
                if (newVol > 0) { extAudioVolume = newVol; savedUnmutedVol = newVol; }

                QueueExternalAudioApply(false);
                SaveAudioVolumePreference(); SyncAudioButtonsUI();
                NotifyStage(Loc.L("Səs: ", "Audio: ", "Ses: ", "Звук: ", "Audio: ") + newVol + "%");
                return;
            }

            if (host == null || host.AudioEngine == null) return;
            useSystemVolume = false;
            int curVol2 = host.AudioEngine.Muted ? 0 : host.AudioEngine.VolumePercent;
            // The in-process engine allows up to 200 here, while the hardware branch above stops
            // at 100.
            int newVol2 = Math.Max(0, Math.Min(200, curVol2 + delta));
            host.AudioEngine.VolumePercent = newVol2;
            host.AudioEngine.Muted = (newVol2 == 0);
            if (newVol2 > 0) savedUnmutedVol = newVol2;
            SaveAudioVolumePreference(); SyncAudioButtonsUI();
            NotifyStage(Loc.L("Səs: ", "Audio: ", "Ses: ", "Звук: ", "Audio: ") + newVol2 + "%");
        }

        /// <summary>
        /// Refreshes both volume buttons. On the in-process path a volume of 0 counts as muted even
        /// when the mute flag is clear, so the label never shows "0%".
        /// </summary>
        private void SyncAudioButtonsUI() {
            bool isHw = IsHardwareEngineActive();
            if (!isHw && (host == null || host.AudioEngine == null)) return;
            bool muted = isHw ? extAudioMuted : (host.AudioEngine.Muted || host.AudioEngine.VolumePercent <= 0);
            int vol = muted ? 0 : (isHw ? extAudioVolume : host.AudioEngine.VolumePercent);

            string vSys = Loc.L("Sistem ▾", "System ▾", "Sistem ▾", "Система ▾", "Sistema ▾");

            if (btnHomeMute != null) UpdateToolBtnLabel(btnHomeMute, muted ? "\uE74F" : "\uE767", muted ? Loc.T("Audio_MutedKey") : (useSystemVolume ? vSys : Loc.F("Audio_Vol", vol)));
            if (btnStageVol != null) UpdateToolBtnLabel(btnStageVol, muted ? "\uE74F" : "\uE767", muted ? Loc.T("Audio_Muted") : (useSystemVolume ? vSys : (vol + "% ▾")));

            // The labels can change width, for example from a percentage to the system text, so
            // the layout is recomputed after updating them.
            ApplyResponsiveLayout();
        }

        /// <summary>
        /// Stopping a running game takes priority. Only when no game is running does the back
        /// action clear a non-ALL filter and rebuild the tabs and shelf.
        /// </summary>
        private void HandleMenuBackOrStopAction() {
            if (runningGame != null && host != null && host.IsGameRunning) {
                StopRunningGameFromMenu(); return;
            }
            if (selectedFilter != "ALL") {
                selectedFilter = "ALL"; RebuildNavTabs(); RebuildGameShelf();
            }
        }


        private void StartOrToggleRecordingFromAnywhere() {
            // Outside gameplay the selected game is launched first. Recording toggles only if a
            // game is then running.
            if (!inGameplayView) LaunchOrResumeSelectedGame();
            if (host != null && host.IsGameRunning) ToggleVideoRecording();
        }

        private void SaveFromAnywhere() {
            // The footer also gets the message when not in gameplay view, where the stage
            // notification is not visible.
            if (host != null && host.IsGameRunning) { SaveStateSlot(); if (!inGameplayView && txtFooterFps != null) txtFooterFps.Text = Loc.F("Msg_Saved", activeSlot, DateTime.Now.ToString("HH:mm:ss")); }
            else if (txtFooterFps != null) txtFooterFps.Text = Loc.T("Msg_NoActiveSave");
        }

        private void LoadFromAnywhere() {
            // LoadStateSlot runs on the same line as the launch, outside the if, so it is called
            // whether or not a launch was needed.
            if (!inGameplayView) LaunchOrResumeSelectedGame(); LoadStateSlot();
        }

        /// <summary>
        /// Tries three capture paths in order. With the hardware engine in gameplay view it copies
        /// screen pixels, and any exception falls through. If the emulator has a frame, it copies
        /// that frame buffer. Otherwise it renders the window's own visual tree.
        /// </summary>
        private void TakeInstantScreenshot() {
            if (host == null || host.CaptureEngine == null) return;

            // === HD-PS4 & NATIVE WIN32 BLIT CAPTURE ===
            if (inGameplayView && IsHardwareEngineActive()) {
                try {
                    PresentationSource source = PresentationSource.FromVisual(this);
                    // The device transform gives the DPI scale, so sizes in device-independent
                    // units become physical pixels. For example, at 1.5 scale an 800x450 viewport
                    // captures as 1200x675.
                    double scaleX = (source != null && source.CompositionTarget != null) ? source.CompositionTarget.TransformToDevice.M11 : 1;
                    double scaleY = (source != null && source.CompositionTarget != null) ? source.CompositionTarget.TransformToDevice.M22 : 1;

                    // Full-screen capture is used in native window mode or for one particular
                    // console tag. Otherwise only the viewport's screen rectangle is copied.
                    bool captureFullScreen = hdNativeWindowMode || (runningGame != null && runningGame.ConsoleTag == "PS4");
                    int startX = 0, startY = 0;
                    int captureW = Math.Max(1, (int)Math.Round(SystemParameters.PrimaryScreenWidth * scaleX));
                    int captureH = Math.Max(1, (int)Math.Round(SystemParameters.PrimaryScreenHeight * scaleY));

                    if (!captureFullScreen) {
                        // PointToScreen already returns physical screen pixels, so only the width
                        // and height are multiplied by the scale.
                        Point absPos = cinemaViewportHost.PointToScreen(new Point(0, 0));
                        startX = (int)absPos.X; startY = (int)absPos.Y;
                        captureW = Math.Max(1, (int)Math.Round(cinemaViewportHost.ActualWidth * scaleX));
                        captureH = Math.Max(1, (int)Math.Round(cinemaViewportHost.ActualHeight * scaleY));
                    }

                    // Copies screen pixels into a compatible bitmap through a memory DC. The
                    // original object is selected back before the DC is deleted, so the bitmap is
                    // no longer selected when it is converted and deleted afterwards.
                    IntPtr hDesktop = Win32.GetDC(IntPtr.Zero);
                    IntPtr hDest = Win32.CreateCompatibleDC(hDesktop);
                    IntPtr hBitmap = Win32.CreateCompatibleBitmap(hDesktop, captureW, captureH);
                    IntPtr hOld = Win32.SelectObject(hDest, hBitmap);
                    const uint SRCCOPY = 0x00CC0020;
                    Win32.BitBlt(hDest, 0, 0, captureW, captureH, hDesktop, startX, startY, SRCCOPY);
                    Win32.SelectObject(hDest, hOld);
                    Win32.DeleteDC(hDest);
                    Win32.ReleaseDC(IntPtr.Zero, hDesktop);

                    BitmapSource bs = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                    // The bitmap handle is freed after the conversion, because the converted
                    // BitmapSource does not need the GDI handle.
                    Win32.DeleteObject(hBitmap);

                    string targetDir = Path.Combine(host.CaptureEngine.CapturesRootDir, "screenshots");
                    Directory.CreateDirectory(targetDir);
                    // The timestamp includes milliseconds so that rapid repeated shots do not
                    // overwrite each other.
                    string fileName = "KairoBox_Stage_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".png";
                    string fullPath = Path.Combine(targetDir, fileName);

                    using (FileStream fs = new FileStream(fullPath, FileMode.Create, FileAccess.Write)) {
                        PngBitmapEncoder enc = new PngBitmapEncoder();
                        enc.Frames.Add(BitmapFrame.Create(bs));
                        enc.Save(fs);
                    }
                    host.CaptureEngine.LastSavedPath = fullPath;
                    NotifyStage(Loc.F("Msg_ShotSaved", fileName));
                    return;
                } catch {}
            }

            // === EMULATOR FRONT PIXELS CAPTURE ===
            if (host.IsGameRunning && host.FrameWidth > 0 && host.FrameHeight > 0) {
                int[] snap = null;
                int w = 0, h = 0;
                // The frame is copied under FrameLock so the producer cannot change FrontPixels
                // partway through the copy. Encoding and saving happen afterwards, outside the
                // lock.
                lock (host.FrameLock) {
                    w = host.FrameWidth; h = host.FrameHeight;
                    snap = new int[w * h];
                    Array.Copy(host.FrontPixels, 0, snap, 0, w * h);
                }
                string gameTitle = runningGame != null ? runningGame.Title : "Game";
                string saved = host.CaptureEngine.SaveScreenshot(snap, w, h, gameTitle);
                if (saved != null) {
                    TriggerShutterFlash();
                    string fileName = Path.GetFileName(saved);
                    NotifyStage(Loc.F("Msg_ShotSaved", fileName));
                    txtFooterFps.Text = Loc.F("Msg_ShotSaved", fileName);
                }
                return;
            }

            // === FALLBACK Window UI RENDER CAPTURE ===
            try {
                // The fallback renders rootContainer at 96 DPI at the window's logical size, with
                // each dimension at least 1 so the bitmap constructor gets a valid size.
                int w = Math.Max(1, (int)ActualWidth), h = Math.Max(1, (int)ActualHeight);
                RenderTargetBitmap rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(rootContainer);
                string targetDir = Path.Combine(host.CaptureEngine.CapturesRootDir, "screenshots");
                Directory.CreateDirectory(targetDir);
                string fileName = "KairoBox_Menu_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".png";
                string fullPath = Path.Combine(targetDir, fileName);
                using (FileStream fs = new FileStream(fullPath, FileMode.Create, FileAccess.Write)) {
                    PngBitmapEncoder enc = new PngBitmapEncoder();
                    enc.Frames.Add(BitmapFrame.Create(rtb));
                    enc.Save(fs);
                }
                host.CaptureEngine.LastSavedPath = fullPath;
                txtFooterFps.Text = Loc.F("Msg_ShotSaved", fileName);
            } catch {}
        }

        /// <summary>
        /// Fades the flash overlay from 0.72 by 0.18 every 25 ms, giving 0.54, 0.36, 0.18 and then
        /// about 0, so it stops after four ticks, about 100 ms. The 0.01 threshold absorbs
        /// floating-point residue.
        /// </summary>
        private void TriggerShutterFlash() {
            if (flashOverlayBorder == null) return;
            flashOverlayBorder.Opacity = 0.72;
            DispatcherTimer fadeTimer = new DispatcherTimer();
            fadeTimer.Interval = TimeSpan.FromMilliseconds(25);
            fadeTimer.Tick += delegate {
                flashOverlayBorder.Opacity = Math.Max(0.0, flashOverlayBorder.Opacity - 0.18);
                if (flashOverlayBorder.Opacity <= 0.01) { flashOverlayBorder.Opacity = 0.0; fadeTimer.Stop(); }
            };
            fadeTimer.Start();
        }

        /// <summary>
        /// Recording starts at the current frame size and needs positive dimensions. The button
        /// label changes only if the engine returns a path, while stopping always resets the label
        /// and reports the returned file name.
        /// </summary>
        private void ToggleVideoRecording() {
            if (host == null || !host.IsGameRunning || host.CaptureEngine == null) return;
            if (!host.CaptureEngine.IsRecording) {
                int w = host.FrameWidth, h = host.FrameHeight;
                if (w <= 0 || h <= 0) return;
                string gameTitle = runningGame != null ? runningGame.Title : "Game";
                string started = host.CaptureEngine.StartRecording(w, h, gameTitle);
                if (started != null) {
                    UpdateToolBtnLabel(btnStageRec, "\uE7C8", "REC 00:00");
                    NotifyStage(Loc.T("Msg_RecStart"));
                }
            } else {
                string finalPath = host.CaptureEngine.StopRecording();
                UpdateToolBtnLabel(btnStageRec, "\uE7C8", "REC");
                string fileName = Path.GetFileName(finalPath);
                NotifyStage(Loc.F("Msg_RecSaved", fileName));
                txtFooterFps.Text = Loc.F("Msg_RecSaved", fileName);
            }
        }

        private void OpenCapturesFolder() {
            if (host == null || host.CaptureEngine == null) return;
            // The file dialog is used only to browse the captures folder; its result is ignored.
            new OpenFileDialog { Title = Loc.T("Dlg_Captures") + " (" + host.CaptureEngine.CapturesRootDir + ")", InitialDirectory = host.CaptureEngine.CapturesRootDir, Filter = Loc.L("Şəkil və Videolar", "Images & Videos", "Görseller ve Videolar", "Фото и видео", "Imágenes y vídeos") + " (*.png;*.avi)|*.png;*.avi|*.*|*.*" }.ShowDialog(this);
        }

        private void SaveStateSlot() {
            if (host == null || !host.IsGameRunning) return;
            // State files are named by ROM name and active slot, and the thumbnail shares the same
            // stem with a .png extension.
            string path = Path.Combine(baseDir, "saves", host.LoadedRomName + ".slot" + activeSlot + ".state");
            if (host.SaveStateToFile(path)) {
                try {
                    bool locked = false;
                    try {
                        // Monitor.Enter with a ref flag records whether the lock was taken, so the
                        // finally block releases it only if it was actually acquired.
                        System.Threading.Monitor.Enter(host.FrameLock, ref locked);
                        if (host.FrameWidth > 0 && host.FrameHeight > 0) {
                            string thumbPath = Path.Combine(baseDir, "saves", host.LoadedRomName + ".slot" + activeSlot + ".png");
                            WriteableBitmap wb = new WriteableBitmap(host.FrameWidth, host.FrameHeight, 96, 96, PixelFormats.Bgra32, null);
                            // FrontPixels holds one int per Bgra32 pixel, so the stride is width
                            // times 4 bytes.
                            wb.WritePixels(new Int32Rect(0, 0, host.FrameWidth, host.FrameHeight), host.FrontPixels, host.FrameWidth * 4, 0);
                            using (FileStream fs = new FileStream(thumbPath, FileMode.Create, FileAccess.Write)) {
                                PngBitmapEncoder enc = new PngBitmapEncoder();
                                enc.Frames.Add(BitmapFrame.Create(wb));
                                enc.Save(fs);
                            }
                        }
                    } finally {
                        if (locked) System.Threading.Monitor.Exit(host.FrameLock);
                    }
                } catch { }
                // A failed thumbnail is ignored. The notification depends only on the state file
                // itself being saved.
                NotifyStage(Loc.F("Msg_Saved", activeSlot, DateTime.Now.ToString("HH:mm:ss")));
            }
        }

        private void StartHoldRewind() {
            if (host == null || !host.IsGameRunning) return;
            // Rewind is enabled only when at least one snapshot exists. Otherwise the user is told
            // so and the flag stays off.
            if (host.RewindSnapshotsAvailable <= 0) {
                NotifyStage(Loc.T("Msg_NoRewind")); return;
            }
            host.RewindActive = true;
            NotifyStage("⏮ " + Loc.T("Msg_Rewinding"));
        }

        private void StopHoldRewind() { if (host != null) host.RewindActive = false; }

        /// <summary>
        /// Gives short key-cap labels to the keys listed, and falls back to the enum name for every
        /// other key.
        /// </summary>
        private static string FormatKeyCapLabel(Key k) {
            switch (k) {
                case Key.Return: return "Enter";
                case Key.RightShift: return "R-Shift";
                case Key.LeftShift: return "L-Shift";
                case Key.RightCtrl: return "R-Ctrl";
                case Key.LeftCtrl: return "L-Ctrl";
                case Key.Space: return "Space";
                case Key.Back: return "Bksp";
                case Key.Up: return "↑ Up";
                case Key.Down: return "↓ Down";
                case Key.Left: return "← Left";
                case Key.Right: return "→ Right";
                default: return k.ToString();
            }
        }

        /// <summary>
        /// Writes the input configuration into each of two engine folders found by FindEngineExe,
        /// skipping any that are not found. It does nothing without the scaler, and any error is
        /// swallowed so callers are never interrupted.
        /// </summary>
        private void SyncAllPs4InputConfigs(bool forceOverwrite) {
            try {
                if (superScaler == null) return;
                string exe1 = FindEngineExe("shadps4", "shadPS4.exe");
                if (!string.IsNullOrEmpty(exe1) && File.Exists(exe1)) superScaler.SyncPs4InputConfig(Path.GetDirectoryName(exe1), baseDir, forceOverwrite);
                string exe2 = FindEngineExe("shadps4-issn", "shadPS4.exe");
                if (!string.IsNullOrEmpty(exe2) && File.Exists(exe2)) superScaler.SyncPs4InputConfig(Path.GetDirectoryName(exe2), baseDir, forceOverwrite);
            } catch { }
        }
    }
}

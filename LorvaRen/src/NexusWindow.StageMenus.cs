/*
 * Builds the stage toolbar's pop-up menus for graphics filters, save slots and power mode, and
 * holds the handlers that those menus and hotkeys call. Each handler flips shared window fields
 * such as fsrSuperResEnabled, pixelSharpEnabled, smoothBilinear, crtEnabled and frameGen2xEnabled,
 * then pushes them out in roughly the same order: the host or frame-gen timer, the viewport
 * scaling mode, the external HD output, the toolbar labels, and finally a stage notification and
 * the per-game profile. Menu items read these fields only when a menu is built, so every opening
 * reflects the current state. The power mode path clamps its mode to 0–3 and derives process
 * priority, wake state, core resolution and upscaler settings from it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;


namespace LorvaRen
{
    public partial class NexusWindow : Window
    {
        /// <summary>
        /// Rebuilds the graphics menu from scratch on every click, so each check mark mirrors its
        /// field at that moment; nothing is kept between openings. The menu is anchored below the
        /// clicked element and opened only after every item has been added.
        /// </summary>
        private void OnStageGraphicsMenuClick(object sender, RoutedEventArgs e)
        {
            ContextMenu menu = CreateOledContextMenu();

            // ── ACTIVE GPU BADGE (always visible when engine is initialised) ──
            MenuItem gpuInfoItem = new MenuItem();
            // Disabled so the GPU badge shows as a plain label and cannot be clicked.
            gpuInfoItem.Header   = "GPU: " + superScaler.CompactGpuName();
            gpuInfoItem.FontFamily = FontDisplay;
            gpuInfoItem.FontWeight = FontWeights.Bold;
            gpuInfoItem.IsEnabled  = false;
            menu.Items.Add(gpuInfoItem);
            menu.Items.Add(new Separator());

            // ── ONE-CLICK VISUAL PRESETS ──
            MenuItem miPresets = new MenuItem
            {
                Header = Loc.L("1-Klik Vizual Profillər (Presets)", "One-Click Visual Presets", "Tek Tık Görsel Profiller", "Визуальные пресеты (1 клик)", "Perfiles Visuales (1 Clic)"),
                FontFamily = FontDisplay,
                FontWeight = FontWeights.SemiBold,
                FontSize = 13.5
            };
            // Local helper so that each preset entry captures its own VisualPresetId in its click
            // handler and is added inside the presets submenu rather than the top menu.
            Action<string, VisualPresetId> AddPreset = (label, pid) =>
            {
                MenuItem m = new MenuItem { Header = label, FontFamily = FontDisplay, FontSize = 13.0 };
                m.Click += (s, ev) => ApplyVisualPreset(pid);
                miPresets.Items.Add(m);
            };
            AddPreset("CRT Retro (Scanlines + 4:3 Bezel)", VisualPresetId.CrtRetro);
            AddPreset("Pixel Perfect (Sharp Nearest)", VisualPresetId.PixelPerfect);
            AddPreset("Smooth Image (Soft Bilinear)", VisualPresetId.SmoothImage);
            // Labels that depend on the engine embed the upscaler's short name, so the entry names
            // whichever engine superScaler reports.
            AddPreset("Enhanced Resolution (" + superScaler.UpscalerShortName + ")", VisualPresetId.EnhancedRes);
            AddPreset("Performance Mode (Fast Native)", VisualPresetId.Performance);
            AddPreset("Quality Mode (" + superScaler.UpscalerShortName + " + 2x FG)", VisualPresetId.Quality);
            menu.Items.Add(miPresets);
            menu.Items.Add(new Separator());

            // Upscaler Ultra (named for active engine)
            MenuItem miFsr = new MenuItem();
            miFsr.Header = superScaler.UpscalerShortName + " Ultra (F6)";
            miFsr.FontFamily = FontDisplay; miFsr.FontSize = 13.5;
            miFsr.IsChecked = fsrSuperResEnabled;
            miFsr.Click += (s, ev) => ToggleFsrSuperRes();
            menu.Items.Add(miFsr);

            // Frame Gen 2x — 120Hz — named for active engine
            MenuItem miFG = new MenuItem();
            miFG.Header = superScaler.FrameGenShortName + " 2x — 120Hz FPS (F7)";
            miFG.FontFamily = FontDisplay; miFG.FontSize = 13.5;
            miFG.IsChecked = frameGen2xEnabled;
            miFG.Click += (s, ev) => ToggleFrameGen2x();
            menu.Items.Add(miFG);
            menu.Items.Add(new Separator());

            // Pixel Perfect
            MenuItem miPixel = new MenuItem();
            miPixel.Header = Loc.T("Btn_Pixel"); miPixel.FontFamily = FontDisplay; miPixel.FontSize = 13.5;
            miPixel.IsChecked = pixelSharpEnabled;
            // Pixel and smooth are kept mutually exclusive: turning pixel on clears
            // smoothBilinear, but turning it off leaves both false, which ApplyViewportScalingMode
            // treats as Linear unless the upscaler is on.
            miPixel.Click += (s, ev) => {
                pixelSharpEnabled = !pixelSharpEnabled;
                if (pixelSharpEnabled) smoothBilinear = false;
                ApplyViewportScalingMode();
                // The filter handlers pass false to ApplyExternalHdGraphicsLive, while the preset,
                // disable-all and upscaler paths pass true.
                ApplyExternalHdGraphicsLive(false);
                NotifyStage(pixelSharpEnabled ? Loc.T("Btn_Pixel") : Loc.L("Orijinal (Filtrsiz)", "Native (No Filter)", "Orijinal (Filtresiz)", "Оригинал (Без фильтра)", "Nativo (Sin filtro)"));
                SaveCurrentGameProfile();
            };
            menu.Items.Add(miPixel);

            // Smooth Image
            MenuItem miSmooth = new MenuItem();
            miSmooth.Header = Loc.T("Btn_Smooth"); miSmooth.FontFamily = FontDisplay; miSmooth.FontSize = 13.5;
            miSmooth.IsChecked = smoothBilinear;
            // Mirror of the pixel handler: turning smooth on clears pixelSharpEnabled, and turning
            // it off leaves both filters off.
            miSmooth.Click += (s, ev) => {
                smoothBilinear = !smoothBilinear;
                if (smoothBilinear) pixelSharpEnabled = false;
                ApplyViewportScalingMode();
                ApplyExternalHdGraphicsLive(false);
                NotifyStage(smoothBilinear ? Loc.T("Btn_Smooth") : Loc.L("Orijinal (Filtrsiz)", "Native (No Filter)", "Orijinal (Filtresiz)", "Оригинал (Без фильтра)", "Nativo (Sin filtro)"));
                SaveCurrentGameProfile();
            };
            menu.Items.Add(miSmooth);

            // CRT Scanlines
            MenuItem miCrt = new MenuItem();
            miCrt.Header = "CRT Scanlines";
            miCrt.FontFamily = FontDisplay; miCrt.FontSize = 13.5;
            miCrt.IsChecked = crtEnabled;
            miCrt.Click += (s, ev) => ToggleCrt();
            menu.Items.Add(miCrt);

            // Shader Visual Tuner
            MenuItem miTuner = new MenuItem();
            miTuner.Header = Loc.L("Canlı Shader & Scanline Tənzimləyicisi...", "Live Shader & Scanline Tuner...", "Canlı Shader Ayarlayıcı...", "Настройка шейдеров и сканлайнов...", "Ajuste de Shaders en Vivo...");
            miTuner.FontFamily = FontDisplay; miTuner.FontSize = 13.5;
            miTuner.Click += (s, ev) => OpenVisualTunerDialog();
            menu.Items.Add(miTuner);

            // Console Bezel
            MenuItem miBezel = new MenuItem();
            miBezel.Header = Loc.L("4:3 Konsol Çərçivəsi (Bezel)", "4:3 Console Bezel", "4:3 Konsol Çerçevesi (Bezel)", "Рамка консоли 4:3 (Bezel)", "Marco de Consola 4:3");
            miBezel.FontFamily = FontDisplay; miBezel.FontSize = 13.5;
            // With the hardware engine active, the bezel state comes from hdExplicitBezelEnabled,
            // otherwise from consoleBezelEnabled. The click handler flips the same field it reads,
            // and only the non-hardware field is written to personalization settings.
            miBezel.IsChecked = IsHardwareEngineActive() ? hdExplicitBezelEnabled : consoleBezelEnabled;
            miBezel.Click += (s, ev) => { if (IsHardwareEngineActive()) { hdExplicitBezelEnabled = !hdExplicitBezelEnabled; UpdateConsoleBezelOverlay(); } else { consoleBezelEnabled = !consoleBezelEnabled; SavePersonalizationSettings(); UpdateConsoleBezelOverlay(); } };
            menu.Items.Add(miBezel);
            menu.Items.Add(new Separator());

            // Disable All Graphics (Native)
            MenuItem miOrij = new MenuItem();
            miOrij.Header = Loc.L("Hamısını Söndür (Orijinal)", "Disable All (Native)", "Tümünü Kapat (Orijinal)", "Выключить всё (Оригинал)", "Desactivar Todo (Nativo)");
            miOrij.FontFamily = FontDisplay; miOrij.FontSize = 13.5;
            // Checked only when all five filter flags are off; the bezel flags are not part of
            // this test, even though DisableAllGraphicsEffects clears them too.
            miOrij.IsChecked = !fsrSuperResEnabled && !frameGen2xEnabled && !pixelSharpEnabled && !smoothBilinear && !crtEnabled;
            miOrij.Click += (s, ev) => DisableAllGraphicsEffects();
            menu.Items.Add(miOrij);

            // Core Video Settings
            menu.Items.Add(new Separator());
            MenuItem miCoreVideo = new MenuItem();
            miCoreVideo.Header = Loc.L("Nüvə Video & Keyfiyyət Ayarları (1x–4x / NDS / PS1 / Rumble)...", "Core Video & Quality Settings (1x–4x / NDS / PS1 / Rumble)...", "Çekirdek Video & Kalite Ayarları...", "Настройки ядер (1x–4x / NDS / PS1 / Rumble)...", "Ajustes de Núcleos (1x–4x / NDS / PS1 / Rumble)...");
            miCoreVideo.FontFamily = FontDisplay; miCoreVideo.FontSize = 13.0;
            miCoreVideo.Click += (s, ev) => OpenCoreSettingsDialog();
            menu.Items.Add(miCoreVideo);

            // The as-cast gives a null target when the sender is not a UIElement.
            menu.PlacementTarget = sender as UIElement;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Lists slots 1 to 3 for the current game, each with the last-save time and a screenshot
        /// thumbnail when those files exist. The entry for activeSlot is checked and bold.
        /// </summary>
        private void OnStageSlotMenuClick(object sender, RoutedEventArgs e)
        {
            ContextMenu menu = CreateOledContextMenu();
            // Prefers the ROM name reported by the host, then falls back to the selected game's
            // file name. When neither exists the name is empty, which leaves both paths below
            // empty and skips every file lookup.
            string romName = host != null && !string.IsNullOrEmpty(host.LoadedRomName) ? host.LoadedRomName : (selectedGame != null ? Path.GetFileName(selectedGame.FilePath) : "");

            for (int i = 1; i <= 3; i++)
            {
                // Copies the loop counter so each click lambda captures its own slot number
                // instead of the shared variable, which would read 4 after the loop.
                int slotNum = i;
                MenuItem m = new MenuItem();
                // Paths follow baseDir/saves/<rom>.slot<N>.state and .png; for example, slot 2 of
                // game.sfc gives game.sfc.slot2.state next to game.sfc.slot2.png.
                string statePath = string.IsNullOrEmpty(romName) ? "" : Path.Combine(baseDir, "saves", romName + ".slot" + slotNum + ".state");
                string pngPath = string.IsNullOrEmpty(romName) ? "" : Path.Combine(baseDir, "saves", romName + ".slot" + slotNum + ".png");

                string timestamp = "";
                if (!string.IsNullOrEmpty(statePath) && File.Exists(statePath))
                {
                    FileInfo fi = new FileInfo(statePath);
                    // The state file's last write time serves as the save time, shown as day.month
                    // hour:minute.
                    timestamp = "  (" + fi.LastWriteTime.ToString("dd.MM HH:mm") + ")";
                }

                m.Header = Loc.F("Btn_Slot", slotNum) + timestamp;
                m.FontFamily = FontDisplay; m.FontSize = 13.5;
                m.IsChecked = activeSlot == slotNum;
                m.FontWeight = activeSlot == slotNum ? FontWeights.Bold : FontWeights.Normal;

                // Attach screenshot thumbnail if available
                if (!string.IsNullOrEmpty(pngPath) && File.Exists(pngPath))
                {
                    // Any failure while loading the thumbnail is swallowed, so the slot entry
                    // still appears, just without an icon.
                    try
                    {
                        var bmpThumb = new BitmapImage();
                        // OnLoad caching reads the whole file during EndInit, so the PNG is not
                        // held open afterwards. IgnoreImageCache forces a fresh read instead of
                        // reusing a cached image for the same URI, and Freeze makes the bitmap
                        // read-only.
                        bmpThumb.BeginInit(); bmpThumb.CacheOption = BitmapCacheOption.OnLoad; bmpThumb.CreateOptions = BitmapCreateOptions.IgnoreImageCache; bmpThumb.UriSource = new Uri(pngPath, UriKind.Absolute); bmpThumb.EndInit(); bmpThumb.Freeze();
                        m.Icon = new System.Windows.Controls.Image { Source = bmpThumb, Width = 36, Height = 26, Stretch = System.Windows.Media.Stretch.UniformToFill };
                    }
                    catch { }
                }

                // Choosing a slot only changes activeSlot, the toolbar label and the notification;
                // it neither loads nor saves a state.
                m.Click += (snd, ev) => {
                    activeSlot = slotNum;
                    UpdateToolBtnLabel(btnStageSlot, "", "S" + activeSlot + " ▾");
                    NotifyStage(Loc.F("Msg_SlotSel", activeSlot));
                };
                menu.Items.Add(m);
            }

            menu.PlacementTarget = sender as UIElement;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;

        }

        /// <summary>
        /// Sets WPF bitmap scaling on the shared game image in priority order: upscaler or smooth
        /// gives HighQuality, then pixel gives NearestNeighbor, otherwise Linear. For example, with
        /// both fsrSuperResEnabled and pixelSharpEnabled true, HighQuality wins. Does nothing until
        /// the image exists.
        /// </summary>
        private void ApplyViewportScalingMode()
        {
            if (sharedGameImage == null) return;

            if (fsrSuperResEnabled || smoothBilinear)
            {
                System.Windows.Media.RenderOptions.SetBitmapScalingMode(sharedGameImage, BitmapScalingMode.HighQuality);
            }
            else if (pixelSharpEnabled)
            {
                System.Windows.Media.RenderOptions.SetBitmapScalingMode(sharedGameImage, BitmapScalingMode.NearestNeighbor);
            }
            else
            {
                System.Windows.Media.RenderOptions.SetBitmapScalingMode(sharedGameImage, BitmapScalingMode.Linear);
            }
        }

        /// <summary>
        /// Writes the preset's filter fields, then applies them. Only CrtRetro and Performance
        /// touch consoleBezelEnabled, so the other presets keep the current bezel setting. An
        /// unknown id changes no field but still runs every apply step and notifies with an empty
        /// profile name.
        /// </summary>
        private void ApplyVisualPreset(VisualPresetId preset)
        {
            switch (preset)
            {
                case VisualPresetId.CrtRetro:
                    fsrSuperResEnabled = false; frameGen2xEnabled = false;
                    pixelSharpEnabled = true; smoothBilinear = false;
                    crtEnabled = true; consoleBezelEnabled = true;
                    break;
                case VisualPresetId.PixelPerfect:
                    fsrSuperResEnabled = false; frameGen2xEnabled = false;
                    pixelSharpEnabled = true; smoothBilinear = false;
                    crtEnabled = false;
                    break;
                case VisualPresetId.SmoothImage:
                    fsrSuperResEnabled = false; frameGen2xEnabled = false;
                    pixelSharpEnabled = false; smoothBilinear = true;
                    crtEnabled = false;
                    break;
                case VisualPresetId.EnhancedRes:
                    fsrSuperResEnabled = true; frameGen2xEnabled = false;
                    pixelSharpEnabled = false; smoothBilinear = false;
                    crtEnabled = false;
                    break;
                case VisualPresetId.Performance:
                    fsrSuperResEnabled = false; frameGen2xEnabled = false;
                    pixelSharpEnabled = false; smoothBilinear = false;
                    crtEnabled = false;
                    consoleBezelEnabled = false;
                    break;
                case VisualPresetId.Quality:
                    fsrSuperResEnabled = true; frameGen2xEnabled = true;
                    pixelSharpEnabled = false; smoothBilinear = false;
                    crtEnabled = false;
                    break;
            }

            string profileName;
            switch (preset)
            {
                case VisualPresetId.CrtRetro: profileName = "CRT Retro"; break;
                case VisualPresetId.PixelPerfect: profileName = "Pixel Perfect"; break;
                case VisualPresetId.SmoothImage: profileName = "Smooth Image"; break;
                case VisualPresetId.EnhancedRes: profileName = "Enhanced Resolution (" + superScaler.UpscalerShortName + ")"; break;
                case VisualPresetId.Performance: profileName = "Performance Mode"; break;
                case VisualPresetId.Quality: profileName = "Quality Mode (" + superScaler.UpscalerShortName + " + 2x FG)"; break;
                default: profileName = ""; break;
            }

            // Host and timer are null-checked here, so a preset can be applied before either has
            // been created.
            if (host != null) host.EnableSuperRes = fsrSuperResEnabled;
            if (frameGenTimer != null)
            {
                if (frameGen2xEnabled) frameGenTimer.Start(); else frameGenTimer.Stop();
            }

            if (sharedCrtCanvas != null)
            {
                sharedCrtCanvas.Visibility = crtEnabled ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                // Scanlines are drawn only when the overlay is being made visible.
                if (crtEnabled) DrawScanlines();
            }

            UpdateConsoleBezelOverlay();
            ApplyViewportScalingMode();
            ApplyExternalHdGraphicsLive(true);
            // Clears writeableBmp after the upscaler setting may have changed, as
            // ToggleFsrSuperRes also does.
            writeableBmp = null;

            string btnTxt = fsrSuperResEnabled ? Loc.F("Btn_FsrOn", superScaler.UpscalerShortName) : Loc.F("Btn_FsrOff", superScaler.UpscalerShortName);
            if (btnHomeFsr != null) UpdateToolBtnLabel(btnHomeFsr, "\uE790", btnTxt);
            if (btnStageFsr != null) UpdateToolBtnLabel(btnStageFsr, "\uE945", GetStageGraphicsBadgeText());

            ApplyResponsiveLayout();
            // Presets save both stores, because the bezel and pixel flags are not among the values
            // the per-game profile keeps.
            SavePersonalizationSettings();
            SaveCurrentGameProfile();
            NotifyStage(Loc.L("Vizual Profil: ", "Visual Preset: ", "Görsel Profil: ", "Пресет: ", "Perfil Visual: ") + profileName);
        }

        /// <summary>
        /// Clears every filter flag, including both bezel flags, and hides the CRT canvas without
        /// drawing it. Only the per-game profile is saved, not personalization settings.
        /// </summary>
        private void DisableAllGraphicsEffects()
        {
            fsrSuperResEnabled = false; frameGen2xEnabled = false;
            pixelSharpEnabled = false; smoothBilinear = false; crtEnabled = false;
            consoleBezelEnabled = false; hdExplicitBezelEnabled = false;

            if (frameGenTimer != null) frameGenTimer.Stop();
            if (sharedCrtCanvas != null) sharedCrtCanvas.Visibility = System.Windows.Visibility.Collapsed;

            UpdateConsoleBezelOverlay();
            ApplyViewportScalingMode();
            ApplyExternalHdGraphicsLive(true);

            if (btnHomeFsr != null) UpdateToolBtnLabel(btnHomeFsr, "\uE790", Loc.F("Btn_FsrOff", superScaler.UpscalerShortName));
            if (btnStageFsr != null) UpdateToolBtnLabel(btnStageFsr, "\uE945", GetStageGraphicsBadgeText());

            ApplyResponsiveLayout();
            NotifyStage(Loc.L("Bütün qrafik filtrlər söndürüldü (Orijinal)", "All graphics filters disabled (Native)", "Tüm grafik filtreleri kapatıldı (Orijinal)", "Все графические фильтры выключены", "Todos los filtros desactivados (Nativo)"));
            SaveCurrentGameProfile();
        }

        /// <summary>
        /// Flips the upscaler and forwards the new value to the host when there is one. The "on"
        /// message names the full upscaler title and the GPU. Outside the gameplay view the same
        /// message is also written to the footer FPS text.
        /// </summary>
        private void ToggleFsrSuperRes()
        {
            fsrSuperResEnabled = !fsrSuperResEnabled;
            if (host != null) host.EnableSuperRes = fsrSuperResEnabled;

            ApplyViewportScalingMode();
            ApplyExternalHdGraphicsLive(true);
            writeableBmp = null;

            string btnTxt = fsrSuperResEnabled ? Loc.F("Btn_FsrOn", superScaler.UpscalerShortName) : Loc.F("Btn_FsrOff", superScaler.UpscalerShortName);
            if (btnHomeFsr != null) UpdateToolBtnLabel(btnHomeFsr, "\uE790", btnTxt);
            if (btnStageFsr != null) UpdateToolBtnLabel(btnStageFsr, "\uE945", GetStageGraphicsBadgeText());

            ApplyResponsiveLayout();

            string notifyMsg = fsrSuperResEnabled ? Loc.F("Msg_FsrOn", superScaler.UpscalerFullTitle, superScaler.CompactGpuName()) : Loc.F("Msg_FsrOff", superScaler.UpscalerShortName);
            NotifyStage(notifyMsg);
            if (!inGameplayView && txtFooterFps != null) txtFooterFps.Text = notifyMsg;
            SaveCurrentGameProfile();
        }

        /// <summary>
        /// Flips frame generation and starts or stops frameGenTimer directly, so the timer must
        /// already exist when this runs.
        /// </summary>
        private void ToggleFrameGen2x()
        {
            frameGen2xEnabled = !frameGen2xEnabled;
            if (frameGen2xEnabled) frameGenTimer.Start(); else frameGenTimer.Stop();

            ApplyExternalHdGraphicsLive(false);

            if (btnStageFsr != null) UpdateToolBtnLabel(btnStageFsr, "\uE945", GetStageGraphicsBadgeText());

            string notifyMsg = frameGen2xEnabled ? Loc.F("Msg_FgOn", superScaler.FrameGenShortName, superScaler.CompactGpuName()) : Loc.F("Msg_FgOff", superScaler.FrameGenShortName);
            NotifyStage(notifyMsg);
            if (!inGameplayView && txtFooterFps != null) txtFooterFps.Text = notifyMsg;
            SaveCurrentGameProfile();
        }

        /// <summary>
        /// Takes one of two paths. With the hardware engine docked, it sends F9 to the engine's
        /// window and returns. Otherwise it toggles the host's pause flag and refreshes the pause
        /// button's glyph and tooltip.
        /// </summary>
        private void TogglePause()
        {
            // If EXE-bridged game window is detached/active, route pause/resume directly via virtual key F9
            if (IsHardwareEngineActive() && dockedEngineProc != null)
            {
                try
                {
                    uint targetPid = (uint)dockedEngineProc.Id;
                    IntPtr foundHwnd = IntPtr.Zero;
                    // Walks the top-level windows and stops at the first visible one owned by the
                    // docked engine's process id; returning false ends the enumeration early.
                    Win32.EnumWindows((hWnd, lParam) => {
                        uint wndPid;
                        Win32.GetWindowThreadProcessId(hWnd, out wndPid);
                        if (wndPid == targetPid && Win32.IsWindowVisible(hWnd))
                        {
                            foundHwnd = hWnd;
                            return false;
                        }
                        return true;
                    }, IntPtr.Zero);

                    if (foundHwnd != IntPtr.Zero)
                    {
                        // Brings the found window to the foreground, then posts the two key
                        // messages. If no visible window matched, nothing is posted, but the
                        // notification below still appears.
                        Win32.SetForegroundWindow(foundHwnd);
                        Win32.PostMessage(foundHwnd, 0x0100, (IntPtr)0x78, IntPtr.Zero);
                        Win32.PostMessage(foundHwnd, 0x0101, (IntPtr)0x78, IntPtr.Zero);
                    }
                    NotifyStage("Pause / Resume (F9)");
                }
                catch { }
                // Returns in every hardware-engine case, so the host's IsPaused flag is never
                // toggled while the external engine is docked.
                return;
            }

            if (host == null) return;
            host.IsPaused = !host.IsPaused;
            UpdateToolBtnLabel(btnStagePause, host.IsPaused ? "\uE768" : "\uE769", "");
            if (btnStagePause != null)
                btnStagePause.ToolTip = (host.IsPaused ? Loc.T("Btn_Resume") : Loc.T("Btn_Pause")) + " (P)";
            NotifyStage(host.IsPaused ? Loc.T("Msg_Paused") : Loc.T("Msg_Resumed"));
        }

        private void CycleTurbo()
        {
            if (host == null) return;
            // Cycles 1 → 2 → 4 → 1; any other current value, such as 3, maps back to 1.
            int next = host.SpeedMultiplier == 1 ? 2 : (host.SpeedMultiplier == 2 ? 4 : 1);
            host.SpeedMultiplier = next;
            UpdateToolBtnLabel(btnStageSpeed, "", next + "x");
            NotifyStage(Loc.F("Msg_Speed", next));
        }

        private void CycleSaveSlot()
        {
            // Wraps through 1 to 6: slot 6 gives (6 % 6) + 1 = 1, slot 3 gives 4, and a slot of 0
            // gives 1.
            activeSlot = (activeSlot % 6) + 1;
            UpdateToolBtnLabel(btnStageSlot, "", "S" + activeSlot + " ▾");
            NotifyStage(Loc.F("Msg_SlotSel", activeSlot));
        }

        /// <summary>
        /// Unlike the menu handlers, this flips only smoothBilinear and leaves pixelSharpEnabled
        /// unchanged; turning smooth off announces the pixel label whatever pixelSharpEnabled
        /// holds.
        /// </summary>
        private void ToggleScalingFilter()
        {
            smoothBilinear = !smoothBilinear;
            ApplyViewportScalingMode();
            NotifyStage(smoothBilinear ? Loc.T("Btn_Smooth") : Loc.T("Btn_Pixel"));
            SaveCurrentGameProfile();
        }

        private void ToggleCrt()
        {
            crtEnabled = !crtEnabled;
            // The WPF scanline canvas is shown only for the built-in engine. With the hardware
            // engine active the flag still flips, and ApplyExternalHdGraphicsLive runs in both
            // cases.
            sharedCrtCanvas.Visibility = crtEnabled && !IsHardwareEngineActive() ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            if (crtEnabled && !IsHardwareEngineActive()) DrawScanlines();
            ApplyExternalHdGraphicsLive(false);
            NotifyStage(crtEnabled ? Loc.T("") : "CRT Off");
            SaveCurrentGameProfile();
        }

        /// <summary>
        /// The in-window HUD border shows only for the built-in engine during gameplay, and the
        /// separate overlay window only for the hardware engine during gameplay, so at most one is
        /// visible. Errors from showing or hiding the overlay window are swallowed.
        /// </summary>
        private void TogglePerfHud()
        {
            perfHudEnabled = !perfHudEnabled;
            if (perfHudBorder != null)
                perfHudBorder.Visibility = perfHudEnabled && inGameplayView && !IsHardwareEngineActive() ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            if (hdOverlayHudWindow != null)
            {
                try
                {
                    if (perfHudEnabled && inGameplayView && IsHardwareEngineActive()) hdOverlayHudWindow.Show();
                    else hdOverlayHudWindow.Hide();
                }
                catch { }
            }
            NotifyStage(perfHudEnabled ? "Performans HUD: ON (F4)" : "Performans HUD: OFF");
            SaveCurrentGameProfile();
        }

        // ── Unified System Power Mode Methods ──

        private string GetPowerModeLabel(int mode)
        {
            // Modes 0, 2 and 3 have their own labels; 1 and any other value fall through to
            // Standard. The color and priority helpers below use the same mapping, so an
            // out-of-range mode reads as Standard in all three.
            switch (mode)
            {
                case 0:  return Loc.L("Səssiz", "Silent", "Sessiz", "Тихий", "Silencio");
                case 2:  return Loc.L("Performans", "Perf", "Performans", "Производ.", "Rendim.");
                case 3:  return "Turbo";
                default: return Loc.L("Standart", "Standard", "Standart", "Стандарт", "Estándar");
            }
        }

        private System.Windows.Media.Color GetPowerModeColor(int mode)
        {
            switch (mode)
            {
                case 0:  return System.Windows.Media.Color.FromArgb(255, 148, 163, 184);
                case 2:  return System.Windows.Media.Color.FromArgb(255, 34, 197, 94);
                case 3:  return NintendoRed;
                default: return SonyCobalt;
            }
        }

        private ProcessPriorityClass GetPowerModePriority(int mode)
        {
            // Priority climbs from BelowNormal for mode 0 to High for mode 3, with Normal for mode
            // 1 and any other value.
            switch (mode)
            {
                case 0:  return ProcessPriorityClass.BelowNormal;
                case 2:  return ProcessPriorityClass.AboveNormal;
                case 3:  return ProcessPriorityClass.High;
                default: return ProcessPriorityClass.Normal;
            }
        }

        private void ApplyEmulatorPowerMode(bool showToast)
        {
            // Clamps the mode and writes it back, so 7 becomes 3 and -1 becomes 0, and later reads
            // of emulatorPowerMode stay in range.
            int clampedMode = Math.Max(0, Math.Min(3, emulatorPowerMode));
            emulatorPowerMode = clampedMode;

            ProcessPriorityClass prio = GetPowerModePriority(clampedMode);

            // Priority is set on this process and, if it is still running, on the docked engine
            // process. Each has its own try block, so a failure on one does not skip the other.
            try { Process.GetCurrentProcess().PriorityClass = prio; } catch { }
            try
            {
                if (dockedEngineProc != null && !dockedEngineProc.HasExited)
                    dockedEngineProc.PriorityClass = prio;
            }
            catch { }

            try
            {
                // Turbo passes ES_CONTINUOUS with two extra flags, Performance with one, and the
                // other modes with ES_CONTINUOUS alone; any failure is swallowed.
                if (clampedMode == 3) SetThreadExecutionState(ES_CONTINUOUS | 0x00000002 | 0x00000001);
                else if (clampedMode == 2) SetThreadExecutionState(ES_CONTINUOUS | 0x00000001);
                else SetThreadExecutionState(ES_CONTINUOUS);
            }
            catch { }

            // ── Apply Graphics rules per mode ──
            // Silent (Mode 0): 1x Native resolution, BelowNormal CPU, no FSR/FG to minimize CPU/GPU stress
            // Standard (Mode 1): 2x HD texture resolution, Normal CPU, Balanced profile (UPSCALER ON, no FG)
            // Performance (Mode 2): 2x+ HD texture, AboveNormal CPU, UPSCALER ON, bilinear filtering OFF
            // Turbo (Mode 3): 3x+ Extreme HD texture, High CPU, UPSCALER + 2x Frame Gen 2x + Display Awake ON

            if (clampedMode == 0) // Silent Stock
            {
                // Silent forces resolution scale 1, turns off the upscaler and frame generation,
                // and silences menu sounds; the other modes restore ConsoleSfx.MenuSfxEnabled from
                // menuSfxEnabled.
                coreResScale = 1;
                fsrSuperResEnabled = false;
                if (host != null) host.EnableSuperRes = false;
                frameGen2xEnabled = false;
                if (frameGenTimer != null) frameGenTimer.Stop();
                ConsoleSfx.MenuSfxEnabled = false;
            }
            else if (clampedMode == 1) // Balanced Standard
            {
                coreResScale = 2;
                fsrSuperResEnabled = true;
                if (host != null) host.EnableSuperRes = true;
                frameGen2xEnabled = false;
                if (frameGenTimer != null) frameGenTimer.Stop();
                ConsoleSfx.MenuSfxEnabled = menuSfxEnabled;
            }
            else if (clampedMode == 2) // Performance
            {
                // Performance and Turbo only raise coreResScale to a floor: a scale of 4 stays 4,
                // while 1 becomes 2 here or 3 in Turbo. Standard sets exactly 2.
                coreResScale = Math.Max(2, coreResScale);
                fsrSuperResEnabled = true;
                if (host != null) host.EnableSuperRes = true;
                smoothBilinear = false;       // Sharper lines
                frameGen2xEnabled = false;
                if (frameGenTimer != null) frameGenTimer.Stop();
                ConsoleSfx.MenuSfxEnabled = menuSfxEnabled;
            }
            else // Turbo
            {
                coreResScale = Math.Max(3, coreResScale);
                fsrSuperResEnabled = true;
                if (host != null) host.EnableSuperRes = true;
                smoothBilinear = false;
                frameGen2xEnabled = true;
                // Turbo starts the timer only in the gameplay view; frameGen2xEnabled is set
                // either way.
                if (frameGenTimer != null && inGameplayView) frameGenTimer.Start();
                ConsoleSfx.MenuSfxEnabled = menuSfxEnabled;
            }

            // Applies and saves the core quality settings after coreResScale has been chosen, then
            // refreshes viewport scaling for the new smoothBilinear and upscaler values.
            ApplyCoreQualitySettings();
            SaveCoreQualitySettings();
            ApplyViewportScalingMode();

            string modeLabel = GetPowerModeLabel(clampedMode);
            System.Windows.Media.Color targetColor = GetPowerModeColor(clampedMode);

            if (btnHomePowerMode != null)
            {
                UpdateToolBtnLabel(btnHomePowerMode, "\uE945", modeLabel);
                btnHomePowerMode.Foreground = new SolidColorBrush(targetColor);
            }
            if (btnStagePowerMode != null)
            {
                UpdateToolBtnLabel(btnStagePowerMode, "\uE945", modeLabel);
                btnStagePowerMode.Foreground = new SolidColorBrush(targetColor);
            }

            // Sync Home & Stage FSR labels to match power mode
            if (btnHomeFsr != null) UpdateToolBtnLabel(btnHomeFsr, "\uE790", fsrSuperResEnabled ? Loc.F("Btn_FsrOn", superScaler.UpscalerShortName) : Loc.T(""));
            ApplyResponsiveLayout();
            if (btnStageFsr != null) UpdateToolBtnLabel(btnStageFsr, "\uE790", GetStageGraphicsBadgeText());

            // The toast detail text follows the same mode mapping, with 1 and any other value
            // shown as Balanced.
            if (showToast)
            {
                string detail;
                switch (clampedMode)
                {
                    case 0: detail = "CPU BelowNormal • 1x Native • Quiet"; break;
                    case 2: detail = "CPU AboveNormal • 2x+ HD • Upscaler ON"; break;
                    case 3: detail = "CPU High • 3x+ • Frame Gen 2x • Awake"; break;
                    default: detail = "CPU Normal • 2x HD • Balanced"; break;
                }
                ShowPs5Toast(modeLabel + " Mode", detail, true);
            }
        }

        /// <summary>
        /// modes and labels are parallel arrays read at the same index. Each click stores the mode,
        /// applies it with a toast, saves personalization settings and plays a tick, in that order.
        /// </summary>
        private void OnPowerModeMenuClick(object sender, RoutedEventArgs e)
        {
            ContextMenu menu = CreateOledContextMenu();
            int[] modes = { 0, 1, 2, 3 };
            string[] labels = {
                Loc.L("Səssiz (Silent — 1x, Aşağı CPU)", "Silent (1x Native, BelowNormal CPU)", "Sessiz (1x, Düşük CPU)", "Тихий (1x, низкий CPU)", "Silencio (1x, CPU Bajo)"),
                Loc.L("Standart (Balanslı — 2x HD)", "Standard (Balanced — 2x HD)", "Standart (Dengeli — 2x HD)", "Стандарт (Сбалансированный)", "Estándar (Equilibrado)"),
                Loc.L("Performans (Yüksək CPU + Upscaler)", "Performance (AboveNormal CPU + Upscaler)", "Performans (Yüksek CPU + Upscaler)", "Производительность (Высокий CPU)", "Rendimiento (CPU Alto + Escalador)"),
                Loc.L("Turbo (Maksimum CPU + 3x + 2x Frame Gen)", "Turbo (High CPU + 3x + 2x Frame Gen)", "Turbo (Maksimum CPU + 3x + Frame Gen)", "Turbo (Макс. CPU + 3x + Frame Gen)", "Turbo (CPU Máximo + 3x + Frame Gen)")
            };

            for (int i = 0; i < modes.Length; i++)
            {
                // Copied per iteration so each click handler keeps its own mode value.
                int capMode = modes[i];
                MenuItem m = new MenuItem
                {
                    Header = labels[i],
                    FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Display, Segoe UI"),
                    FontSize = 13.0,
                    IsChecked = emulatorPowerMode == capMode
                };
                m.Click += (s, ev) => {
                    emulatorPowerMode = capMode;
                    ApplyEmulatorPowerMode(true);
                    SavePersonalizationSettings();
                    ConsoleSfx.PlayTick(host);
                };
                menu.Items.Add(m);
            }

            // Sets placement only when the sender is a FrameworkElement; otherwise the menu opens
            // with its default placement.
            FrameworkElement fe = sender as FrameworkElement;
            if (fe != null)
            {
                menu.PlacementTarget = fe;
                menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            }
            menu.IsOpen = true;
        }

        /// <summary>
        /// Saves only while a running game has a file path, and keys the profile by that path. The
        /// stored values are the upscaler, CRT, smooth, frame-gen and HUD flags; pixelSharpEnabled
        /// and the bezel flags are not stored.
        /// </summary>
        private void SaveCurrentGameProfile()
        {
            if (runningGame == null || string.IsNullOrEmpty(runningGame.FilePath)) return;

            PerGameProfileStore.Save(baseDir, runningGame.FilePath, fsrSuperResEnabled, crtEnabled, smoothBilinear, frameGen2xEnabled, perfHudEnabled);
        }

    }
}

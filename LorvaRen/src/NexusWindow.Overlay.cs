/*
 * Builds and runs the in-game overlay menu for this window. RebuildOverlayItems fills
 * overlayActions with label and action pairs, then creates one clickable Border per pair in
 * overlayItemsPanel, so a panel child and an action share the same index. That shared index is
 * what overlaySel points at: PaintOverlaySelection highlights it, ActivateOverlayItem runs it, and
 * the mouse handlers and HandleOverlayKey move it. Toggle entries rebuild the list in place so
 * their labels show the new state, while dialog entries close the overlay and then set the host's
 * pause state back to overlayPrevPaused. PickCloudFolder stores a chosen folder, syncs at once,
 * and rebuilds the menu if the overlay is still open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace LorvaRen
{
    public partial class NexusWindow : Window
    {
        /// <summary>
        /// Rebuilds the in-game overlay list based on current slot and loaded content.
        /// </summary>
        private void RebuildOverlayItems()
        {
            // The list is cleared first because this method runs again after every in-menu toggle,
            // and without the clear each rebuild would append a second copy of every entry.
            overlayActions.Clear();
            // The folder is read once here only to decide the label: an empty value adds the "(!)"
            // marker to the cloud entry further down.
            string cloudFolder = CloudSync.LoadFolder(this.baseDir);

            // 1. Resume game
            Action<string, Action> add = (label, act) => { overlayActions.Add(new KeyValuePair<string, Action>(label, act)); };

            // Resume is always added first, so index 0 is Resume, and the selection lands here
            // whenever it is reset to 0 below.
            add(Loc.T("Menu_Resume"), () => { CloseOverlayMenu(true); });

            // 1b. Multi-disc swap
            int diskTotal = (this.host != null) ? this.host.GetDiskCount() : 0;
            // The swap entry exists only for multi-disc content; with no host the count is taken
            // as 0, so the entry is skipped and host is never dereferenced.
            if (diskTotal > 1)
            {
                int diskCur = this.host.GetCurrentDiskIndex();
                // The next disc wraps around to the first, e.g. 3 discs with current index 2 gives
                // (2+1)%3 = 0, and the label reads "3/3 → 1" because both numbers are shown
                // one-based.
                int nextDisk = (diskCur + 1) % diskTotal;
                add(Loc.L("Disk Dəyiş (Disk ", "Swap Disc (Disc ", "Disk Değiştir (Disk ", "Сменить диск (Диск ", "Cambiar Disco (Disco ") + (diskCur + 1) + "/" + diskTotal + " → " + (nextDisk + 1) + ")", () =>
                {
                    // The toast appears only when SwapToDisk reports success, but the menu closes
                    // either way.
                    if (this.host.SwapToDisk(nextDisk))
                        ShowPs5Toast("Multi-Disc", Loc.L("Disk ", "Disc ", "Disk ", "Диск ", "Disco ") + (nextDisk + 1) + " / " + diskTotal + Loc.L(" taxıldı", " inserted", " takıldı", " вставлен", " insertado"), true);
                    CloseOverlayMenu(true);
                });
            }

            // 2. Visual save slots
            add(Loc.L("Şəkilli Save Slotlar (1-6)  (F10)", "Visual Save Slots (1-6)  (F10)", "Görsel Kayıt Yuvaları (1-6)  (F10)", "Слоты сохранений (1-6)  (F10)", "Ranuras Visuales (1-6)  (F10)"), () =>
            {
                // The pattern shared by every dialog entry is to close the overlay with false,
                // open the dialog, and then set host.IsPaused back to overlayPrevPaused, the pause
                // state saved when the overlay was opened; the host check keeps this from throwing
                // when no core is loaded.
                CloseOverlayMenu(false);
                OpenSaveSlotsGallery();
                if (this.host != null) { this.host.IsPaused = overlayPrevPaused; }
            });

            // 3. Save / Load shortcuts
            add(Loc.T("Btn_Save") + "  (F5)", () => { CloseOverlayMenu(true); SaveFromAnywhere(); });
            // Save and Load close the overlay with true before calling the shared save and load
            // paths that the F5 and F8 hotkeys name.
            add(Loc.T("Btn_Load") + "  (F8)", () => { CloseOverlayMenu(true); LoadFromAnywhere(); });

            // 3b. Instant share clip
            add(Loc.L("PS5 Share: Son 15 Saniyəni Saxla  (Alt+F12)", "PS5 Share: Save Last 15s Clip  (Alt+F12)", "PS5 Share: Son 15sn Klip Kaydet  (Alt+F12)", "PS5 Share: Сохранить последние 15 сек  (Alt+F12)", "PS5 Share: Guardar últimos 15s  (Alt+F12)"), () =>
            {
                // The overlay is closed before the clip is saved.
                CloseOverlayMenu(true);
                SaveInstantReplayClip();
            });

            // 4. Cycle save slot
            add("Slot: S" + activeSlot + "  >", () => { CycleSaveSlot(); RebuildOverlayItems(); });

            // 4b. Performance HUD (F4)
            add(Loc.L("Performans HUD (F4)", "Performance HUD (F4)", "Performans HUD (F4)", "Монитор FPS / CPU (F4)", "HUD de Rendimiento (F4)") + (perfHudEnabled ? "  [ON]" : "  [OFF]"), () => { TogglePerfHud(); RebuildOverlayItems(); });

            // 5. CRT filter toggle
            add("CRT" + (crtEnabled ? "  [ON]" : "  [OFF]"), () => { CloseOverlayMenu(true); ToggleCrt(); });

            // 5b. FSR / super-resolution (F6)
            add("FSR / Super-Res  (F6)", () => { CloseOverlayMenu(true); ToggleFsrSuperRes(); });

            // 5c. Netplay 2P
            add("Netplay (2P Co-op)" + (this.host != null && this.host.Netplay != null && this.host.Netplay.IsActive ? "  [LIVE]" : ""), () =>
            {
                CloseOverlayMenu(false);
                OpenNetplayDialog();
                if (this.host != null) { this.host.IsPaused = overlayPrevPaused; }
            });

            // 5d. HD Engine Manager (PS2/PS3/PS4)
            add(Loc.L("HD Mühərrik Meneceri (PS2/PS3/PS4)", "HD Engine Manager (PS2/PS3/PS4)", "HD Motor Yöneticisi (PS2/PS3/PS4)", "Менеджер HD движков (PS2/PS3/PS4)", "Gestor de Motores HD (PS2/PS3/PS4)"), () =>
            {
                CloseOverlayMenu(false);
                OpenEngineManagerDialog();
                if (this.host != null) { this.host.IsPaused = overlayPrevPaused; }
            });

            // 5e. BIOS & Firmware Validator
            add(Loc.L("BIOS & Firmware Yoxlayıcısı (MD5)", "BIOS & Firmware Validator (MD5)", "BIOS & Firmware Doğrulayıcı (MD5)", "Проверка BIOS и прошивок (MD5)", "Validador de BIOS y Firmware (MD5)"), () =>
            {
                CloseOverlayMenu(false);
                OpenBiosValidatorDialog();
                if (this.host != null) { this.host.IsPaused = overlayPrevPaused; }
            });

            // 5e-2. PS5 Remote Play
            add("PS5 Remote Play (Chiaki-ng 1080p60)", () =>
            {
                CloseOverlayMenu(false);
                OpenPs5RemotePlayDialog();
                if (this.host != null) { this.host.IsPaused = overlayPrevPaused; }
            });

            // 5f. Android Engine Manager
            add(Loc.L("Android Oyunları (APK / scrcpy 120 FPS)", "Android Games (APK / scrcpy 120 FPS)", "Android Oyunları (APK / scrcpy 120 FPS)", "Игры Android (APK / scrcpy 120 FPS)", "Juegos Android (APK / scrcpy 120 FPS)"), () =>
            {
                CloseOverlayMenu(false);
                OpenAndroidEngineDialog(null);
                if (this.host != null) { this.host.IsPaused = overlayPrevPaused; }
            });

            // 5g. Check for Updates
            add(Loc.L("Yeniləmələri Yoxla", "Check for Updates", "Güncellemeleri Denetle", "Проверить обновления", "Buscar actualizaciones") + " (v3.0.0)", () =>
            {
                CloseOverlayMenu(false);
                OpenUpdateCheckerDialog();
                if (this.host != null) { this.host.IsPaused = overlayPrevPaused; }
            });

            // 5h. Stats / Profile dashboard
            add(Loc.L("KairoBox Statistika / Profil", "KairoBox Stats / Profile", "KairoBox İstatistik / Profil", "Статистика / Профиль KairoBox", "Estadísticas / Perfil KairoBox"), () =>
            {
                CloseOverlayMenu(false);
                OpenStatsDashboardDialog();
                if (this.host != null) { this.host.IsPaused = overlayPrevPaused; }
            });

            // 5i. Settings & Personalization
            add(Loc.L("Ayarlar & Fərdiləşdirmə (Səs / Tema / Açılış)", "Settings & Personalization (Audio / Theme / Boot)", "Ayarlar & Kişiselleştirme (Ses / Tema / Açılış)", "Настройки и персонализация (Звук / Тема / Запуск)", "Ajustes y Personalización (Sonido / Tema / Inicio)"), () =>
            {
                CloseOverlayMenu(false);
                OpenSettingsDialog();
                if (this.host != null) { this.host.IsPaused = overlayPrevPaused; }
            });

            // 5j. User Guide / Help
            add(Loc.L("İstifadə Qaydaları & Qısayollar (F1)", "User Guide & Hotkeys (F1)", "Kullanım Kılavuzu & Kısayollar (F1)", "Руководство и клавиши (F1)", "Guía de Uso y Atajos (F1)"), () =>
            {
                CloseOverlayMenu(false);
                OpenUserGuideDialog();
                if (this.host != null) { this.host.IsPaused = overlayPrevPaused; }
            });

            // 6. Toggles: RunAhead / Translator
            add(Loc.T("Menu_RunAhead") + (this.host != null && this.host.RunAheadEnabled ? "  [ON]" : "  [OFF]"), () =>
            {
                // RunAhead flips in place and the list is rebuilt without closing, so the menu
                // stays open with the label updated to [ON] or [OFF]; with no host, nothing
                // toggles but the list is still rebuilt.
                if (this.host != null) { this.host.RunAheadEnabled = !this.host.RunAheadEnabled; }
                RebuildOverlayItems();
            });

            // The overlay is closed before the live screen translation is triggered.
            add(Loc.T("Menu_Translate"), () => { CloseOverlayMenu(true); TriggerLiveScreenTranslation(); });

            // Live auto-subtitles toggle
            add(Loc.L("Canlı Subtitr İzləmə (Auto F9)", "Live Auto-Subtitles (Shift+F9)", "Canlı Otomatik Altyazı (Shift+F9)", "Авто-субтитры в реальном времени", "Subtítulos Automáticos (Shift+F9)") + (autoTranslateWatch ? "  [ON]" : "  [OFF]"), () =>
            {
                // Unlike RunAhead, this entry closes the menu before toggling, so its [ON]/[OFF]
                // label only changes on the next rebuild.
                CloseOverlayMenu(true);
                ToggleAutoTranslateWatch();
            });

            // 6b. Core Video & Quality Settings
            add(Loc.L("Nüvə Video & Keyfiyyət Ayarları (1x–4x / NDS / Rumble)", "Core Video & Quality Settings (1x–4x / NDS / Rumble)", "Çekirdek Video & Kalite Ayarları", "Настройки ядер (1x–4x / NDS / Rumble)", "Ajustes de Núcleos (1x–4x / NDS / Rumble)"), () =>
            {
                CloseOverlayMenu(false);
                OpenCoreSettingsDialog();
                if (this.host != null) { this.host.IsPaused = overlayPrevPaused; }
            });

            // 7. Cheats
            add(Loc.T("Btn_Cheats"), () =>
            {
                CloseOverlayMenu(false);
                OpenCheatsDialog();
                if (this.host != null) { this.host.IsPaused = overlayPrevPaused; }
            });

            // 7b. Controls / keyboard remapper
            add(Loc.T("Btn_Controls"), () =>
            {
                CloseOverlayMenu(false);
                OpenControlsRemapperDialog();
                if (this.host != null) { this.host.IsPaused = overlayPrevPaused; }
            });

            // 7c. RetroAchievements
            add(Loc.T("Menu_RA"), () =>
            {
                CloseOverlayMenu(false);
                OpenRetroAchievementsDialog();
                if (this.host != null) { this.host.IsPaused = overlayPrevPaused; }
            });

            // 8. Cloud sync
            add(Loc.T("Menu_Cloud") + (cloudFolder.Length > 0 ? "" : "  (!)"), () =>
            {
                // The folder is read again when clicked instead of reusing the value from the
                // build. If none is stored, the picker opens; otherwise a sync runs.
                string localCloud = CloudSync.LoadFolder(this.baseDir);
                CloseOverlayMenu(true);
                if (string.IsNullOrEmpty(localCloud)) { PickCloudFolder(); }
                else { RunCloudSync(true); }
            });

            // This entry always opens the picker, even when a folder is already stored, so the
            // user can change it.
            add(Loc.T("Menu_CloudPick"), () => { CloseOverlayMenu(true); PickCloudFolder(); });

            // 9. Exit game back to KairoBox library
            add(Loc.T("Menu_Exit"), () => { CloseOverlayMenu(false); ExitGameplayToLauncher(); });

            // Build WPF children
            overlayItemsPanel.Children.Clear();
            // One Border is created per action in the same order, which keeps panel child i
            // matched to overlayActions[i].
            for (int i = 0; i < overlayActions.Count; i++)
            {
                // A per-iteration copy is needed because a C# for-loop variable is shared across
                // iterations; capturing i directly would leave every handler with the final count.
                int idx = i;
                var it = new System.Windows.Controls.Border
                {
                    Padding = new Thickness(12, 9, 12, 9),
                    CornerRadius = new CornerRadius(10),
                    Margin = new Thickness(0, 0, 0, 4),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Background = System.Windows.Media.Brushes.Transparent,
                    Child = new System.Windows.Controls.TextBlock
                    {
                        FontFamily = FontDisplay,
                        Text = overlayActions[i].Key,
                        FontSize = 14,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = System.Windows.Media.Brushes.White
                    }
                };
                // Hovering moves the keyboard selection too, so mouse and keys always agree on one
                // highlighted item.
                it.MouseEnter += (s, e) => { overlaySel = idx; PaintOverlaySelection(); };
                // A click selects and runs the item; marking the event handled stops it from
                // bubbling to parent elements.
                it.MouseLeftButtonUp += (s, e) => { overlaySel = idx; ActivateOverlayItem(); e.Handled = true; };
                overlayItemsPanel.Children.Add(it);
            }
            // A rebuild can shrink the list, for example when the disc entry disappears, so an
            // index past the end is reset to Resume.
            if (overlaySel >= overlayActions.Count) { overlaySel = 0; }
            PaintOverlaySelection();
        }

        /// <summary>
        /// Repaints highlight on the in-game overlay list.
        /// </summary>
        private void PaintOverlaySelection()
        {
            // Every child is repainted: only the one at overlaySel gets the blue fill, and all
            // others are cleared to transparent, so no earlier highlight is left behind.
            for (int i = 0; i < overlayItemsPanel.Children.Count; i++)
            {
                var b = overlayItemsPanel.Children[i] as System.Windows.Controls.Border;
                if (b != null)
                {
                    b.Background = (i == overlaySel)
                        ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 0, 110, 170))
                        : System.Windows.Media.Brushes.Transparent;
                }
            }
        }

        /// <summary>
        /// Invokes the overlay option currently selected by the player.
        /// </summary>
        private void ActivateOverlayItem()
        {
            // An out-of-range index, including any index when the list is empty, makes activation
            // a no-op.
            if (overlaySel < 0 || overlaySel >= overlayActions.Count) { return; }
            // The delegate is fetched before it runs, so actions that call RebuildOverlayItems and
            // clear the list during the call do not disturb this invocation.
            overlayActions[overlaySel].Value();
        }

        /// <summary>
        /// Handles keyboard input for the in-game overlay menu.
        /// </summary>
        /// <param name="k">Pressed key.</param>
        private void HandleOverlayKey(System.Windows.Input.Key k)
        {
            // Escape, F1 and X all close the overlay with true, the same as the Resume entry.
            if (k == System.Windows.Input.Key.Escape || k == System.Windows.Input.Key.F1 || k == System.Windows.Input.Key.X) { CloseOverlayMenu(true); return; }
            // Down wraps from the last item to the first, e.g. with 28 entries index 27 becomes
            // (27+1)%28 = 0.
            if (k == System.Windows.Input.Key.Down) { overlaySel = (overlaySel + 1) % overlayActions.Count; PaintOverlaySelection(); return; }
            // Adding Count before subtracting one keeps the value non-negative, so Up from 0 with
            // 28 entries gives (0+27)%28 = 27, the last item.
            if (k == System.Windows.Input.Key.Up) { overlaySel = (overlaySel + overlayActions.Count - 1) % overlayActions.Count; PaintOverlaySelection(); return; }
            // Return, Z and Space all confirm the current selection.
            if (k == System.Windows.Input.Key.Return || k == System.Windows.Input.Key.Z || k == System.Windows.Input.Key.Space) { ActivateOverlayItem(); }
        }

        /// <summary>
        /// Opens the folder picker used to select the cloud sync folder.
        /// </summary>
        private void PickCloudFolder()
        {
            // The window's native handle is passed so the picker can be shown for this window.
            IntPtr h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            string chosen = LibraryHelper.ShowFolderPicker(h, Loc.T("Menu_CloudPick"));
            // A cancelled picker returns an empty result, and nothing is saved or synced.
            if (string.IsNullOrEmpty(chosen)) { return; }
            // A path that does not exist is ignored, so the stored cloud folder is never replaced
            // with a missing one.
            if (!Directory.Exists(chosen)) { return; }
            // The folder is saved before syncing so that RunCloudSync and later
            // CloudSync.LoadFolder calls see the new folder.
            CloudSync.SaveFolder(this.baseDir, chosen);
            RunCloudSync(true);
            // The rebuild runs only while the overlay is open; it refreshes the cloud label so the
            // "(!)" marker disappears.
            if (overlayOpen) { RebuildOverlayItems(); }
        }
    }
}

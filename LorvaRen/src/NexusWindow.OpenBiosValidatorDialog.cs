/*
 * Builds and shows a modal, borderless dialog that lists one card per console from
 * BiosValidator.ScanAll, each with a status badge, file or expected-path details, a note and
 * Import/Folder buttons. A local rebuildList delegate clears and refills both the summary strip
 * and the card list from a fresh scan. It runs once before the dialog opens and again after every
 * successful import, so each card's status is re-read from disk. The header is the drag handle and
 * holds the system-folder and close buttons. While open, the dialog installs its own
 * activeModalPadHandler and puts back the previous one on close if it is still its own.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LorvaRen
{
    public partial class NexusWindow : Window
    {
        // ==================== PREMIUM BIOS & FIRMWARE VALIDATOR MODAL ====================
        private void OpenBiosValidatorDialog()
        {
            // One font object is shared by the dialog title and every card's console name, so both
            // headings change together.
            FontFamily biosHeadFont = new FontFamily("Segoe UI Variable Display, Segoe UI");

            // With WindowStyle.None there is no system title bar, so the header below provides
            // dragging and a close button. Owner = this together with CenterOwner keeps the dialog
            // centred over, and tied to, this window.
            Window dlg = new Window
            {
                Title = StoreL("RenlaFen BIOS & Firmware Yoxlayıcısı", "RenlaFen BIOS & Firmware Validator", "RenlaFen BIOS & Firmware Doğrulayıcı", "Проверка BIOS и прошивок RenlaFen", "Validador de BIOS y Firmware RenlaFen"),
                Width = 780,
                Height = 590,
                WindowStyle = WindowStyle.None,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                Background = Brushes.Black,
                Foreground = Brushes.White,
                FontFamily = FontBody
            };

            Border outerBorder = new Border
            {
                Background = Brushes.Black,
                BorderBrush = new SolidColorBrush(Color.FromArgb(0xFF, 0x18, 0x1C, 0x24)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(22, 18, 22, 18)
            };

            // Rows 0 to 2 (header, description, KPI strip) size to their content; the star row 3
            // takes all remaining height, so only the card list scrolls.
            Grid mainLayout = new Grid();
            mainLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mainLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mainLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // The whole header strip is the drag handle for the borderless window.
            DockPanel header = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            // DragMove throws if the left button is no longer pressed when it runs; the empty
            // catch drops that so a quick click does nothing.
            header.MouseLeftButtonDown += (s, e) => { try { dlg.DragMove(); } catch { } };

            TextBlock title = new TextBlock
            {
                FontFamily = biosHeadFont,
                Text = StoreL("BIOS & Firmware Yoxlayıcısı (MD5 Validator)", "BIOS & Firmware Validator (MD5 Check)", "BIOS & Firmware Doğrulayıcı (MD5)", "Проверка BIOS и прошивок (MD5)", "Validador de BIOS y Firmware (MD5)"),
                FontSize = 17,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center
            };

            StackPanel headerControls = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            // "Open system\ Folder" button
            Border btnOpenFolder = new Border
            {
                Height = 28,
                Padding = new Thickness(11, 0, 11, 0),
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(0, 0, 8, 0),
                Background = new SolidColorBrush(Color.FromArgb(0xFF, 0x10, 0x13, 0x1A)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0xFF, 0x22, 0x28, 0x34)),
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = new TextBlock { Text = StoreL("system\\ Qovluğunu Aç", "Open system\\ Folder", "system\\ Klasörünü Aç", "Открыть system\\", "Abrir system\\"), FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center }
            };
            btnOpenFolder.MouseLeftButtonDown += (s, e) =>
            {
                // Marking the press handled keeps it from reaching the header's drag handler, so
                // clicking this button does not start a window drag.
                e.Handled = true;
                try
                {
                    string sysDir = System.IO.Path.Combine(baseDir, "system");
                    // CreateDirectory does nothing if the folder already exists and otherwise
                    // creates it, so Explorer always opens a real folder; any failure here or in
                    // Process.Start is silently ignored.
                    Directory.CreateDirectory(sysDir);
                    // The path is wrapped in quotes so a base directory containing spaces still
                    // reaches Explorer as one argument.
                    Process.Start("explorer.exe", "\"" + sysDir + "\"");
                }
                catch { }
            };

            // "✕" close button
            Border btnClose = new Border
            {
                Width = 28,
                Height = 28,
                CornerRadius = new CornerRadius(6),
                Background = new SolidColorBrush(Color.FromArgb(0xFF, 0x10, 0x13, 0x1A)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0xFF, 0x22, 0x28, 0x34)),
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = new TextBlock { FontFamily = new FontFamily("Segoe MDL2 Assets"), Text = "\uE8BB", FontSize = 10.5, Foreground = Brushes.White, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center }
            };
            btnClose.MouseLeftButtonDown += (s, e) =>
            {
                // Handled for the same reason as the folder button: a click on the close box must
                // not also begin a drag.
                e.Handled = true;
                dlg.Close();
            };

            headerControls.Children.Add(btnOpenFolder);
            headerControls.Children.Add(btnClose);
            // Docking the buttons right and adding the title last matters: a DockPanel's last
            // child fills the remaining space by default, so the title takes the left side.
            DockPanel.SetDock(headerControls, System.Windows.Controls.Dock.Right);
            header.Children.Add(headerControls);
            header.Children.Add(title);

            Grid.SetRow(header, 0);
            mainLayout.Children.Add(header);

            // Description text below header
            TextBlock desc = new TextBlock
            {
                Text = StoreL("Konsol BIOS/Firmware fayllarınızın mövcudluğunu və MD5 bütövlüyünü yoxlayın. Öz konsolunuzun BIOS faylını 1 kliklə düzgün qovluğa idxal edə bilərsiniz.",
                         "Verify presence and MD5 integrity of your console BIOS/firmware files. Import your own dumped BIOS into the exact required folder in 1 click.",
                         "Konsol BIOS/firmware dosyalarınızın varlığını ve MD5 bütünlüğünü kontrol edin. Kendi BIOS dosyanızı 1 tıkla doğru klasöre aktarın.",
                         "Проверьте наличие и целостность MD5 файлов BIOS/прошивок. Импортируйте собственный дамп BIOS в нужную папку в 1 клик.",
                         "Verifica la presencia e integridad MD5 de tus archivos BIOS/firmware. Importa tu propio BIOS a la carpeta exacta en 1 clic."),
                Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0x94, 0xA6, 0xC2)),
                FontSize = 12.0,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            };
            Grid.SetRow(desc, 1);
            mainLayout.Children.Add(desc);

            // KPI summary strip (Ready: X | Missing: Y | HLE-only: Z)
            StackPanel kpiStrip = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            Grid.SetRow(kpiStrip, 2);
            mainLayout.Children.Add(kpiStrip);

            // ScrollViewer containing the dynamic cards list
            StackPanel listSp = new StackPanel();
            // The card StackPanel grows with its content; inside this ScrollViewer in the star
            // row, a long list shows a vertical scrollbar only when it overflows.
            ScrollViewer scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = listSp
            };
            ApplyModernScrollBarStyle(scroll, true);
            Grid.SetRow(scroll, 3);
            mainLayout.Children.Add(scroll);

            // Helper to rebuild the card list (called on open and after each import so the
            // UI reflects the newly copied file + computed MD5 immediately, without reopening).
            Action rebuildList = null;
            // The delegate is declared null and assigned afterwards so the import handler inside
            // it can call rebuildList itself; C# would reject a lambda that names a variable still
            // being initialised.
            rebuildList = () =>
            {
                // Both panels are cleared first, so each rebuild replaces the old KPI pills and
                // cards instead of appending a second copy.
                kpiStrip.Children.Clear();
                listSp.Children.Clear();

                // The folders under baseDir are scanned again on every call, which is what lets a
                // rebuild pick up a file copied in by an import.
                List<BiosCheckResult> allResults = BiosValidator.ScanAll(baseDir);

                // Example: five results with two OK, one UnknownHash, one MissingRequired and one
                // of any other status give Ready 3, Missing 1, Optional 1.
                int readyCount = 0, missingCount = 0, hleCount = 0;
                foreach (BiosCheckResult res in allResults)
                {
                    // Every result lands in exactly one bucket, so the three counts always add up
                    // to the number of cards. OK and UnknownHash both count as ready; any status
                    // other than those and MissingRequired is counted as optional.
                    if (res.Status == BiosStatus.OK || res.Status == BiosStatus.UnknownHash) readyCount++;
                    else if (res.Status == BiosStatus.MissingRequired) missingCount++;
                    else hleCount++;
                }

                // Each call appends one pill to kpiStrip: a 7×7 dot, whose corner radius of half
                // its size makes it round, in the given colour, followed by the label text.
                Action<string, Color> addKpi = (label, col) =>
                {
                    StackPanel kp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                    kp.Children.Add(new Border { Width = 7, Height = 7, CornerRadius = new CornerRadius(3.5), Background = new SolidColorBrush(col), Margin = new Thickness(0, 0, 7, 0) });
                    kp.Children.Add(new TextBlock { Text = label, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White });
                    kpiStrip.Children.Add(new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 0, 8, 0), Background = new SolidColorBrush(Color.FromArgb(0xFF, 0x08, 0x09, 0x0C)), BorderBrush = new SolidColorBrush(Color.FromArgb(0xFF, 0x18, 0x1C, 0x26)), BorderThickness = new Thickness(1), Child = kp });
                };

                // The count is appended to the label after the prefix string, giving text such as
                // "Ready: 3".
                addKpi(StoreL("Hazır: ", "Ready: ", "Hazır: ", "Готово: ", "Listo: ") + readyCount, Color.FromArgb(0xFF, 0x22, 0xC5, 0x5E));
                addKpi(StoreL("Çatışmayan (Tələb): ", "Missing (Required): ", "Eksik (Gerekli): ", "Отсутствует (Важно): ", "Falta (Requerido): ") + missingCount, Color.FromArgb(0xFF, 0xEF, 0x44, 0x44));
                addKpi(StoreL("İxtiyari (HLE Hazır): ", "Optional (HLE Ready): ", "Opsiyonel (HLE Hazır): ", "Опционально (HLE): ", "Opcional (HLE): ") + hleCount, Color.FromArgb(0xFF, 0x60, 0xA5, 0xFA));

                // These two button captions are looked up once per rebuild and shared by every
                // card, not fetched inside the loop.
                string chooseFile = StoreL("Fayl Seç", "Import", "İçe Aktar", "Импорт", "Importar");
                string openFolder = StoreL("Qovluq", "Folder", "Klasör", "Папка", "Carpeta");

                foreach (BiosCheckResult result in allResults)
                {
                    // Every handler created below closes over this variable, so each card's
                    // buttons act on that card's own result.
                    BiosCheckResult capturedResult = result;

                    Color statusColor;
                    string statusLabel;

                    // These colours match the KPI dots, so a card's badge shares the hue of the
                    // bucket it was counted in; UnknownHash uses a slightly different green from
                    // OK but is still counted as ready.
                    if (capturedResult.Status == BiosStatus.OK)
                    {
                        statusColor = Color.FromArgb(0xFF, 0x22, 0xC5, 0x5E);
                        statusLabel = StoreL("MD5 TƏSDİQLƏNDİ", "MD5 VERIFIED", "MD5 DOĞRULANDI", "MD5 ПОДТВЕРЖДЁН", "MD5 VERIFICADO");
                    }
                    else if (capturedResult.Status == BiosStatus.UnknownHash)
                    {
                        statusColor = Color.FromArgb(0xFF, 0x34, 0xD3, 0x99);
                        statusLabel = StoreL("MÖVCUDDUR", "PRESENT", "MEVCUT", "НАЙДЕН", "PRESENTE");
                    }
                    else if (capturedResult.Status == BiosStatus.MissingRequired)
                    {
                        statusColor = Color.FromArgb(0xFF, 0xEF, 0x44, 0x44);
                        statusLabel = StoreL("TƏLƏB OLUNUR", "REQUIRED", "GEREKLİ", "ТРЕБУЕТСЯ", "REQUERIDO");
                    }
                    else
                    {
                        statusColor = Color.FromArgb(0xFF, 0x60, 0xA5, 0xFA);
                        statusLabel = StoreL("HLE HAZIR (İXTİYARİ)", "HLE READY (OPTIONAL)", "HLE HAZIR (OPSİYONEL)", "HLE ГОТОВ (ОПЦ.)", "HLE LISTO (OPC.)");
                    }

                    // Each card is a two-column grid: information stretches in column 0 and the
                    // buttons stay at their natural width in column 1.
                    Border card = new Border
                    {
                        CornerRadius = new CornerRadius(9),
                        Background = new SolidColorBrush(Color.FromArgb(0xFF, 0x08, 0x09, 0x0C)),
                        BorderBrush = new SolidColorBrush(Color.FromArgb(0xFF, 0x16, 0x19, 0x22)),
                        BorderThickness = new Thickness(1),
                        Padding = new Thickness(14, 10, 14, 10),
                        Margin = new Thickness(0, 0, 4, 7)
                    };

                    Grid rowLayout = new Grid();
                    rowLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    rowLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    StackPanel infoPanel = new StackPanel { Margin = new Thickness(0, 0, 14, 0) };

                    StackPanel titleRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                    titleRow.Children.Add(new TextBlock { FontFamily = biosHeadFont, Text = capturedResult.Spec.ConsoleName, FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center });

                    // The badge reuses the status colour three ways: nearly transparent (alpha
                    // 0x1A) for the fill, half-opaque (0x6E) for the outline and solid for the
                    // text.
                    Border statusBadge = new Border
                    {
                        CornerRadius = new CornerRadius(4),
                        Padding = new Thickness(7, 2, 7, 2),
                        Margin = new Thickness(8, 0, 0, 0),
                        Background = new SolidColorBrush(Color.FromArgb(0x1A, statusColor.R, statusColor.G, statusColor.B)),
                        BorderBrush = new SolidColorBrush(Color.FromArgb(0x6E, statusColor.R, statusColor.G, statusColor.B)),
                        BorderThickness = new Thickness(1),
                        Child = new TextBlock { Text = statusLabel, FontSize = 10.0, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(statusColor) }
                    };
                    titleRow.Children.Add(statusBadge);
                    infoPanel.Children.Add(titleRow);

                    // With a found file the line shows its name and, when a hash was computed, the
                    // first 12 MD5 characters followed by "..."; with none it shows where to put
                    // the file, e.g. folder "bios" with accepted ["a.bin", "b.bin"] gives
                    // "bios\a.bin | b.bin".
                    string technicalDetail = !string.IsNullOrEmpty(capturedResult.FoundFileName)
                        ? (capturedResult.FoundFileName + (!string.IsNullOrEmpty(capturedResult.ComputedMd5) ? "  •  MD5: " + capturedResult.ComputedMd5.Substring(0, 12) + "..." : ""))
                        : (capturedResult.Spec.RelativeFolder + "\\" + string.Join(" | ", capturedResult.Spec.AcceptedFiles));

                    infoPanel.Children.Add(new TextBlock
                    {
                        Text = technicalDetail,
                        FontFamily = new FontFamily("Consolas"),
                        FontSize = 11.0,
                        Foreground = new SolidColorBrush(!string.IsNullOrEmpty(capturedResult.FoundFileName) ? Color.FromArgb(0xFF, 0x86, 0xEF, 0xAC) : Color.FromArgb(0xFF, 0x8E, 0x98, 0xAC)),
                        Margin = new Thickness(0, 4, 0, 2),
                        TextTrimming = TextTrimming.CharacterEllipsis
                    });

                    infoPanel.Children.Add(new TextBlock
                    {
                        Text = capturedResult.Spec.GetNote(),
                        FontSize = 11.5,
                        Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0x72, 0x7C, 0x8E)),
                        TextWrapping = TextWrapping.Wrap
                    });

                    Grid.SetColumn(infoPanel, 0);
                    rowLayout.Children.Add(infoPanel);

                    // Action buttons
                    StackPanel actionsPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

                    // The Import button is a plain Border with a click handler rather than a
                    // Button control; it reacts on mouse-up, unlike the header buttons.
                    Border btnImport = new Border
                    {
                        Height = 29,
                        Padding = new Thickness(12, 0, 12, 0),
                        CornerRadius = new CornerRadius(6),
                        Margin = new Thickness(0, 0, 6, 0),
                        Background = new SolidColorBrush(Color.FromArgb(0xFF, 0x10, 0x13, 0x1A)),
                        BorderBrush = new SolidColorBrush(Color.FromArgb(0xFF, 0x2A, 0x30, 0x40)),
                        BorderThickness = new Thickness(1),
                        Cursor = System.Windows.Input.Cursors.Hand,
                        Child = new TextBlock { Text = chooseFile, Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center }
                    };
                    btnImport.MouseLeftButtonUp += (snd, evt) =>
                    {
                        // The dialog title names the console, and its file-type filter comes from
                        // that console's spec, so each card's picker can show different files.
                        Microsoft.Win32.OpenFileDialog picker = new Microsoft.Win32.OpenFileDialog
                        {
                            Title = capturedResult.Spec.ConsoleName + " — BIOS / Firmware",
                            Filter = capturedResult.Spec.ImportFilter
                        };
                        // Passing dlg as owner keeps the picker modal over the validator rather
                        // than the main window. ShowDialog returns a nullable bool, so only an
                        // explicit true counts as a chosen file; cancelling leaves everything
                        // unchanged.
                        bool? ok = picker.ShowDialog(dlg);
                        if (ok == true)
                        {
                            string destinationPath;
                            string errorMsg;
                            // ImportBiosFile reports success through its return value and the
                            // failure reason through errorMsg, which the else branch shows in a
                            // warning box.
                            if (BiosValidator.ImportBiosFile(baseDir, capturedResult.Spec, picker.FileName, out destinationPath, out errorMsg))
                            {
                                // Only the PS3 spec gets this extra notice after a successful
                                // copy, because its firmware still has to be installed from inside
                                // the emulator.
                                if (capturedResult.Spec.ConsoleTag == "PS3")
                                {
                                    MessageBox.Show(StoreL("PS3UPDAT.PUP faylı engines\\rpcs3 qovluğuna köçürüldü. İndi RPCS3 daxilində File → Install Firmware seçib quraşdırın.",
                                                      "PS3UPDAT.PUP copied to engines\\rpcs3. Now open RPCS3 → File → Install Firmware to finish setup.",
                                                      "PS3UPDAT.PUP engines\\rpcs3 klasörüne kopyalandı. Şimdi RPCS3 → File → Install Firmware ile kurun.",
                                                      "PS3UPDAT.PUP скопирован в engines\\rpcs3. Установите его через RPCS3 → File → Install Firmware.",
                                                      "PS3UPDAT.PUP copiado a engines\\rpcs3. Instálalo desde RPCS3 → File → Install Firmware."),
                                                    "RenlaFen BIOS Validator", MessageBoxButton.OK, MessageBoxImage.Information);
                                }
                                // Rebuild the whole card list so this console now shows its NEW status
                                // (e.g. "HLE HAZIR (opsiyonel)" → "MD5 DOĞRULANDI" with green accent)
                                // and the freshly computed MD5 — without forcing a dialog close/reopen.
                                rebuildList();
                            }
                            else
                            {
                                // On failure the list is not rebuilt, so every card keeps the
                                // status it had before the attempt.
                                MessageBox.Show(errorMsg, "RenlaFen BIOS Validator", MessageBoxButton.OK, MessageBoxImage.Warning);
                            }
                        }
                    };

                    Border btnOpenTarget = new Border
                    {
                        Height = 30,
                        Padding = new Thickness(10, 0, 10, 0),
                        CornerRadius = new CornerRadius(6),
                        Background = new SolidColorBrush(Color.FromArgb(0xFF, 0x1A, 0x21, 0x30)),
                        BorderBrush = new SolidColorBrush(Color.FromArgb(0x46, 0xFF, 0xFF, 0xFF)),
                        BorderThickness = new Thickness(1),
                        Cursor = System.Windows.Input.Cursors.Hand,
                        Child = new TextBlock { Text = openFolder, Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center }
                    };
                    // The folder comes from the scan result rather than the spec, and is created
                    // first if missing so Explorer has something to open; errors are swallowed
                    // just as in the header button.
                    btnOpenTarget.MouseLeftButtonUp += (snd, evt) =>
                    {
                        try
                        {
                            Directory.CreateDirectory(capturedResult.TargetFolderPath);
                            Process.Start("explorer.exe", "\"" + capturedResult.TargetFolderPath + "\"");
                        }
                        catch { }
                    };

                    actionsPanel.Children.Add(btnImport);
                    actionsPanel.Children.Add(btnOpenTarget);
                    Grid.SetColumn(actionsPanel, 1);
                    rowLayout.Children.Add(actionsPanel);

                    // The finished card is appended in the order ScanAll returned its results, so
                    // the list order follows that order.
                    card.Child = rowLayout;
                    listSp.Children.Add(card);
                }
            };

            // The first fill happens before ShowDialog, so the dialog opens with its counts and
            // cards already in place.
            rebuildList();

            // Escape closes the dialog from the keyboard, matching the close button and the
            // controller BACK command.
            dlg.KeyDown += (s, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Escape) dlg.Close();
            };

            // Controller navigation while modal is open
            Action<string> prevH = activeModalPadHandler;
            Action<string> handleBiosNav = cmd =>
            {
                // Only the BACK command is acted on; any other command string is ignored while
                // this dialog is open.
                if (cmd == "BACK") dlg.Close();
            };
            // From here until the dialog closes, commands routed through activeModalPadHandler go
            // to this dialog's handler.
            activeModalPadHandler = handleBiosNav;
            dlg.Closed += (s, e) =>
            {
                // The old handler is restored only if ours is still installed, so a handler set by
                // something else while the dialog was open is not overwritten.
                if (activeModalPadHandler == handleBiosNav)
                    activeModalPadHandler = prevH;
            };

            // The content tree is attached only after every part and handler is wired.
            outerBorder.Child = mainLayout;
            dlg.Content = outerBorder;
            // ShowDialog blocks until the dialog closes, so the method returns only after the
            // Closed handler above has restored the previous pad handler.
            dlg.ShowDialog();
        }
    }
}

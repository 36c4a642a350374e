/*
 * Builds and shows a modal dialog for keeping a local phrase pack and viewing translation history.
 * The user types an original phrase and a translation. A live explanation of the phrase updates as
 * they type. Adding an entry saves it through TranslatorStudioEngine to both the "az" local pack
 * and the history under baseDir. The list below is then rebuilt from disk. Nothing is cached
 * between rebuilds, so the list always reflects what the engine reloads.
 */
using Forms = System.Windows.Forms;
using System;
using System.IO;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.IO.Compression;
using Microsoft.Win32;

namespace LorvaRen {
    public partial class NexusWindow : Window {
        /// <summary>
        /// Runs synchronously: the caller is blocked until the dialog closes, because the method
        /// ends with ShowDialog.
        /// </summary>
        private void OpenTranslatorStudioDialog() {
            // The window has no system chrome and is transparent, so the rounded Border supplies
            // the visible frame. The header button and the Escape handler are the dialog's own
            // ways to close it.
            var dlg = new Window() { Title = "KairoBox AI Game Translator Studio", Width = 740, Height = 560, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this, Background = Brushes.Transparent, WindowStyle = WindowStyle.None, AllowsTransparency = true };
            ApplyOledDialogTheme(dlg); var root = new Border { CornerRadius = new CornerRadius(16), Background = new SolidColorBrush(Color.FromArgb(255, 8, 10, 16)), BorderBrush = new SolidColorBrush(Color.FromArgb(120, SwitchFocus.R, SwitchFocus.G, SwitchFocus.B)), BorderThickness = new Thickness(1.5), Padding = new Thickness(24, 20, 24, 20) };
            // There are three rows: header, pack editor and history. The first two size to their
            // content, and the star row gives the scrollable history all remaining height.
            var grid = new Grid(); grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            // The close button is docked right before the title is added, so the title TextBlock
            // takes the remaining space as the DockPanel's last, filling child.
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 12) }; var btnClose = new Button { Content = "✕", Width = 32, Height = 28, Background = Brushes.Transparent, Foreground = Brushes.White, BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand }; btnClose.Click += (s, e) => dlg.Close(); DockPanel.SetDock(btnClose, Dock.Right); header.Children.Add(btnClose); header.Children.Add(new TextBlock { FontFamily = FontDisplay, Text = "AI Game Translator Studio (Offline Packs & History)", FontSize = 18.5, FontWeight = FontWeights.Bold, Foreground = Brushes.White }); Grid.SetRow(header, 0); grid.Children.Add(header);
            // Local File Pack Section
            var packBorder = new Border { CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 0, 12), Background = new SolidColorBrush(Color.FromArgb(255, 14, 18, 28)), BorderBrush = new SolidColorBrush(Color.FromArgb(65, SwitchFocus.R, SwitchFocus.G, SwitchFocus.B)), BorderThickness = new Thickness(1) };
            var packSp = new StackPanel(); packSp.Children.Add(new TextBlock { Text = StoreL("Lokal Dil Paketi (Offline Tərcümə + İzah)", "Local Language Pack (0-API Offline Dictionary + Explanation)", "Yerel Dil Paketi", "Локальный языковой пакет", "Paquete de Idioma Local"), FontSize = 12.5, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(SwitchFocus), Margin = new Thickness(0, 0, 0, 8) });
            var inRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            var tbSrc = new TextBox { Width = 220, Height = 28, Margin = new Thickness(0, 0, 8, 0), ToolTip = "Original phrase (e.g. New Game)" }; var tbDst = new TextBox { Width = 220, Height = 28, Margin = new Thickness(0, 0, 8, 0), ToolTip = "Translation (e.g. Yeni Oyun)" };
            var btnAddPack = new Button { Content = StoreL("+ Lokal Paketə Əlavə Et", "+ Add to Local Pack", "+ Yerel Pakete Ekle", "+ В локальный пакет", "+ Añadir al Paquete"), Height = 28, Padding = new Thickness(10, 0, 10, 0), FontWeight = FontWeights.SemiBold };
            inRow.Children.Add(tbSrc); inRow.Children.Add(tbDst); inRow.Children.Add(btnAddPack); packSp.Children.Add(inRow);
            // Live Explanation Preview
            var tbExplain = new TextBlock { Text = TranslatorStudioEngine.ExplainGamingPhrase(""), FontSize = 11.5, Foreground = Brushes.LightGray, TextWrapping = TextWrapping.Wrap };
            // The explanation is recomputed on every keystroke, including when the add handler
            // clears the box, so the preview resets after each addition.
            tbSrc.TextChanged += (s, e) => { tbExplain.Text = TranslatorStudioEngine.ExplainGamingPhrase(tbSrc.Text); }; packSp.Children.Add(tbExplain);
            packBorder.Child = packSp; Grid.SetRow(packBorder, 1); grid.Children.Add(packBorder);
            // History & Pack List
            var histSp = new StackPanel();
            // Each rebuild clears the panel and re-adds the heading. It then lists every
            // local-pack entry in green, followed by every history record in white. Calling it
            // repeatedly therefore never duplicates rows.
            Action rebuild = () => {
                histSp.Children.Clear(); histSp.Children.Add(new TextBlock { FontFamily = FontDisplay, Text = StoreL("Tərcümə Tarixçəsi & Lokal Paket", "Translation History & Local Dictionary", "Çeviri Geçmişi", "История переводов", "Historial de Traducción"), FontSize = 14, FontWeight = FontWeights.Bold, Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 8) });
                // The language code is fixed to "az" here and in the add handler, so only that
                // pack is shown and written.
                var pack = TranslatorStudioEngine.LoadLocalPack(baseDir, "az");
                foreach (var item in pack) { histSp.Children.Add(new TextBlock { Text = "[LOCAL PACK]  " + item.Key + "  →  " + item.Value, FontSize = 12, Foreground = new SolidColorBrush(Color.FromArgb(255, 0, 210, 140)), Margin = new Thickness(0, 0, 0, 4) }); }
                var hist = TranslatorStudioEngine.LoadHistory(baseDir);
                foreach (var h in hist) { histSp.Children.Add(new TextBlock { Text = string.Format("[{0}] {1}  →  {2}", h.TargetLang, h.SourceText, h.TranslatedText), FontSize = 12, Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 4), TextTrimming = TextTrimming.CharacterEllipsis }); }
            };
            // Both boxes must contain non-whitespace text, or the click does nothing. The entry is
            // written to the pack first and then recorded in history. The boxes are cleared before
            // rebuild, so the new row appears from the reloaded data.
            btnAddPack.Click += (s, e) => { if (!string.IsNullOrWhiteSpace(tbSrc.Text) && !string.IsNullOrWhiteSpace(tbDst.Text)) { TranslatorStudioEngine.AddLocalPackEntry(baseDir, "az", tbSrc.Text, tbDst.Text); TranslatorStudioEngine.RecordTranslation(baseDir, "az", tbSrc.Text, tbDst.Text); tbSrc.Text = ""; tbDst.Text = ""; rebuild(); } };
            // rebuild runs once before the dialog is shown, so existing entries are visible on
            // open. The ScrollViewer wraps histSp, so rebuilds inside it need no re-attachment.
            rebuild(); var histScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = histSp }; Grid.SetRow(histScroll, 2); grid.Children.Add(histScroll);
            // The content is attached and Escape handling is wired before ShowDialog, because
            // ShowDialog does not return until the window closes.
            root.Child = grid; dlg.Content = root; dlg.KeyDown += (s, e) => { if (e.Key == Key.Escape) { dlg.Close(); } }; dlg.ShowDialog();
        }
    }
}

/*
 * Builds the "Wrapped" share image and the personal gaming museum dialogs for the main window.
 * ExportWrappedShareCard assembles a WPF element tree in code that is never shown on screen, lays
 * it out by hand, and writes it as a PNG under baseDir/saves/captures. The museum list dialog
 * shows allGames, filtered by the status or showcase flag stored in museumEntries under the key
 * LibraryHelper.GetGameStatKey(FilePath). Clicking a row opens the editor dialog, which writes the
 * entry back to museumEntries and persists the whole dictionary through
 * GamingIdentityEngine.SaveMuseum. The list is then rebuilt so the row shows the edit. Both
 * dialogs take their control styles from ApplyOledDialogTheme.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Diagnostics;
using System.IO;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Text.RegularExpressions;
using System.Windows.Input;
using System.Diagnostics.Eventing;

namespace LorvaRen
{
    public partial class NexusWindow : Window
    {
        /// <summary>
        /// Draws a 1200x675 summary card with header, four KPI tiles, the first five games of
        /// sortedGames in the order the caller gives, and a footer. It saves the card as a PNG,
        /// shows a toast and opens Explorer on the file. Any exception is caught and only logged,
        /// so the caller never sees a failure.
        /// </summary>
        private void ExportWrappedShareCard(IdentitySummary idSummary, long totalSecs, string topConsole, List<GameEntry> sortedGames)
        {
            try
            {
                // The same size is used for layout in device-independent units and for the bitmap
                // in pixels, so at 96 DPI one unit is one pixel.
                int w = 1200, h = 675;
                Border card = new Border
                {
                    Width = w, Height = h,
                    Background = new LinearGradientBrush(Color.FromArgb(255, 0, 0, 0), Color.FromArgb(255, 10, 14, 24), new Point(0, 0), new Point(1, 1)),
                    Padding = new Thickness(56, 48, 56, 48)
                };

                Grid grid = new Grid();
                // The loop creates four Auto rows and the assignments below overwrite them. In the
                // end rows 0, 1 and 3 size to content and row 2 takes the rest.
                for (int r = 0; r < 4; r++) grid.RowDefinitions.Add(new RowDefinition { Height = r == 1 ? GridLength.Auto : GridLength.Auto });
                grid.RowDefinitions[0].Height = GridLength.Auto;
                grid.RowDefinitions[1].Height = GridLength.Auto;
                // The star row takes the leftover height, so the top-games panel stretches and the
                // footer stays at the bottom edge.
                grid.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);
                grid.RowDefinitions[3].Height = GridLength.Auto;

                DockPanel head = new DockPanel { Margin = new Thickness(0, 0, 0, 28) };
                // Falls back to a fixed name when userDisplayName is null, empty or whitespace.
                string userNm = !string.IsNullOrWhiteSpace(userDisplayName) ? userDisplayName.Trim() : "KairoBox Gamer";
                TextBlock headerTb = new TextBlock { FontFamily = FontDisplay, Text = "KairoBox WRAPPED " + DateTime.Now.Year + "  •  LVL " + idSummary.Level + " " + idSummary.RankName, FontSize = 18, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(SwitchFocus), VerticalAlignment = VerticalAlignment.Center };
                // The right-docked header is added first, so the name TextBlock added last fills
                // the remaining width on the left.
                DockPanel.SetDock(headerTb, Dock.Right);
                head.Children.Add(headerTb);
                head.Children.Add(new TextBlock { FontFamily = FontDisplay, Text = userNm, FontSize = 36, FontWeight = FontWeights.Bold, Foreground = Brushes.White });
                Grid.SetRow(head, 0);
                grid.Children.Add(head);

                Grid kpi = new Grid { Margin = new Thickness(0, 0, 0, 28) };
                for (int k = 0; k < 4; k++) kpi.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // Adds one tile in column col with the label above a large value, and a border in
                // the accent colour at alpha 120. Columns 0 to 2 get a 16-unit right margin as the
                // gap, and column 3 gets none so the last tile ends flush.
                Action<int, string, string, Color> addKpi = (col, lbl, val, acc) =>
                {
                    Border bord = new Border
                    {
                        CornerRadius = new CornerRadius(14), Padding = new Thickness(20, 16, 20, 16),
                        Margin = new Thickness(0, 0, col < 3 ? 16 : 0, 0),
                        Background = new SolidColorBrush(Color.FromArgb(255, 14, 18, 28)),
                        BorderBrush = new SolidColorBrush(Color.FromArgb(120, acc.R, acc.G, acc.B)),
                        BorderThickness = new Thickness(1.5),
                        Child = new StackPanel { Children = { new TextBlock { Text = lbl, FontSize = 14, Foreground = new SolidColorBrush(Color.FromArgb(255, 150, 168, 198)) }, new TextBlock { FontFamily = FontDisplay, Text = val, FontSize = 30, FontWeight = FontWeights.Bold, Foreground = Brushes.White, Margin = new Thickness(0, 6, 0, 0) } } }
                    };
                    Grid.SetColumn(bord, col);
                    kpi.Children.Add(bord);
                };

                // One hour or more shows one decimal of hours, otherwise whole minutes by integer
                // division. For example, 5400 gives "1.5 hr", 3599 gives "59 min" and a negative
                // total is clamped to "0 min".
                string topTimeStr = totalSecs >= 3600 ? string.Format("{0:0.0} hr", totalSecs / 3600.0) : (Math.Max(0L, totalSecs / 60L) + " min");
                addKpi(0, "TOTAL PLAYTIME", topTimeStr, SwitchFocus);
                addKpi(1, "TOP CONSOLE", string.IsNullOrEmpty(topConsole) ? "—" : topConsole, Color.FromArgb(255, 168, 108, 255));
                // This counts the whole library (allGames), not just the games passed in
                // sortedGames.
                addKpi(2, "LIBRARY GAMES", allGames.Count.ToString(), Color.FromArgb(255, 0, 198, 132));
                addKpi(3, "ACHIEVEMENTS", idSummary.UnlockedCount + " / " + idSummary.TotalAchievements, Color.FromArgb(255, 255, 186, 20));

                Grid.SetRow(kpi, 1);
                grid.Children.Add(kpi);

                Border listBorder = new Border
                {
                    CornerRadius = new CornerRadius(16), Padding = new Thickness(24, 20, 24, 20),
                    Background = new SolidColorBrush(Color.FromArgb(255, 12, 16, 25)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(50, 255, 255, 255)), BorderThickness = new Thickness(1)
                };
                StackPanel topList = new StackPanel();
                topList.Children.Add(new TextBlock { FontFamily = FontDisplay, Text = "TOP PLAYED GAMES", FontSize = 16, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(SwitchFocus), Margin = new Thickness(0, 0, 0, 14) });
                // Shows at most five rows, or fewer if sortedGames is shorter. An empty list
                // leaves only the heading.
                for (int i = 0; i < Math.Min(5, sortedGames.Count); i++)
                {
                    GameEntry g = sortedGames[i];
                    // Strips every parenthesised group and the whitespace before it, so "Game
                    // (USA) (Rev 1)" becomes "Game". A null title is treated as "". If nothing is
                    // left, for example with "(Demo)", the row falls back to the raw title.
                    string cleanNm = Regex.Replace(g.Title ?? "", @"\s*\([^)]*\)", "").Trim();
                    string gt = g.PlaytimeSeconds >= 3600 ? string.Format("{0:0.0} hr", g.PlaytimeSeconds / 3600.0) : (Math.Max(0L, g.PlaytimeSeconds / 60L) + " min");
                    
                    // As in the header, the time is docked right first and the ellipsis-trimmed
                    // title fills what remains.
                    DockPanel rowPanel = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
                    TextBlock timeTb = new TextBlock { FontFamily = FontDisplay, Text = gt, FontSize = 16, FontWeight = FontWeights.Bold, Foreground = Brushes.White };
                    DockPanel.SetDock(timeTb, Dock.Right);
                    rowPanel.Children.Add(timeTb);
                    rowPanel.Children.Add(new TextBlock { FontFamily = FontDisplay, Text = string.Format("#{0}  [{1}]  {2}", i + 1, g.ConsoleTag, string.IsNullOrEmpty(cleanNm) ? g.Title : cleanNm), FontSize = 17, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis });
                    topList.Children.Add(rowPanel);
                }
                listBorder.Child = topList;
                Grid.SetRow(listBorder, 2);
                grid.Children.Add(listBorder);

                TextBlock foot = new TextBlock { FontFamily = FontDisplay, Text = "KairoBox v3.0.0  •  " + idSummary.Xp + " XP  •  60+ Consoles", FontSize = 14, Foreground = new SolidColorBrush(Color.FromArgb(255, 130, 148, 178)), Margin = new Thickness(0, 18, 0, 0) };
                Grid.SetRow(foot, 3);
                grid.Children.Add(foot);

                card.Child = grid;
                // The card is never placed in a window, so it gets no layout pass of its own.
                // Without Measure and Arrange the elements would have no size and render as
                // nothing.
                card.Measure(new Size(w, h));
                card.Arrange(new Rect(0, 0, w, h));
                card.UpdateLayout();

                // Renders at 96 DPI in premultiplied BGRA, giving exactly w by h pixels.
                RenderTargetBitmap rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(card);
                string outDir = Path.Combine(baseDir, "saves", "captures");
                Directory.CreateDirectory(outDir);
                // The timestamp has second resolution, so two exports in the same second resolve
                // to the same name and File.Create overwrites the first file.
                string outFile = Path.Combine(outDir, "KairoBox_Wrapped_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".png");
                using (FileStream fs = File.Create(outFile))
                {
                    // A PNG encoder with a single frame taken from the rendered bitmap, written
                    // straight into the open file stream.
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(rtb));
                    encoder.Save(fs);
                }
                // The toast shows only the file name; the full path goes to Explorer below.
                ShowPs5Toast("KairoBox Wrapped", Path.GetFileName(outFile), true);
                // Explorer's /select switch opens the folder with the new file highlighted. Its
                // failure is swallowed so that a saved image is not reported as a failed export.
                try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + outFile + "\""); } catch {}
            }
            catch (Exception ex) { PlayBoxLog.Error("Wrapped export failed: " + ex.Message); }
        }

        /// <summary>
        /// Sets the dialog font and merges a resource dictionary parsed from XAML into this dialog
        /// only. The implicit styles then restyle every Button, TextBox, ComboBox and CheckBox
        /// inside it. The Button style replaces the default chrome with a rounded border that
        /// changes colour on hover and press. A null dialog is ignored. A parse failure is
        /// swallowed, which leaves the default control look with only the font applied.
        /// </summary>
        private void ApplyOledDialogTheme(Window dlg)
        {
            if (dlg == null) return;
            dlg.FontFamily = FontBody;
            try
            {
                ResourceDictionary rd = (ResourceDictionary)XamlReader.Parse(
                    "<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>" +
                    "<Style TargetType='Button'>" +
                    "  <Setter Property='Background' Value='#141923'/>" +
                    "  <Setter Property='Foreground' Value='#F0F4FA'/>" +
                    "  <Setter Property='BorderBrush' Value='#283347'/>" +
                    "  <Setter Property='BorderThickness' Value='1'/>" +
                    "  <Setter Property='Padding' Value='12,5'/>" +
                    "  <Setter Property='Cursor' Value='Hand'/>" +
                    "  <Setter Property='Template'>" +
                    "    <Setter.Value><ControlTemplate TargetType='Button'>" +
                    "      <Border x:Name='bd' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='8' Padding='{TemplateBinding Padding}'>" +
                    "        <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>" +
                    "      </Border>" +
                    "      <ControlTemplate.Triggers>" +
                    "        <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bd' Property='Background' Value='#1D273A'/><Setter TargetName='bd' Property='BorderBrush' Value='#00A9E0'/></Trigger>" +
                    "        <Trigger Property='IsPressed' Value='True'><Setter TargetName='bd' Property='Background' Value='#0E3A54'/></Trigger>" +
                    "      </ControlTemplate.Triggers>" +
                    "    </ControlTemplate></Setter.Value>" +
                    "  </Setter>" +
                    "</Style>" +
                    "<Style TargetType='TextBox'>" +
                    "  <Setter Property='Background' Value='#0D1119'/>" +
                    "  <Setter Property='Foreground' Value='#F0F4FA'/>" +
                    "  <Setter Property='CaretBrush' Value='#00A9E0'/>" +
                    "  <Setter Property='BorderBrush' Value='#283347'/>" +
                    "  <Setter Property='BorderThickness' Value='1'/>" +
                    "  <Setter Property='Padding' Value='8,4'/>" +
                    "</Style>" +
                    "<Style TargetType='ComboBox'>" +
                    "  <Setter Property='Background' Value='#141923'/>" +
                    "  <Setter Property='Foreground' Value='#111111'/>" +
                    "  <Setter Property='BorderBrush' Value='#283347'/>" +
                    "  <Setter Property='Padding' Value='8,4'/>" +
                    "</Style>" +
                    "<Style TargetType='CheckBox'>" +
                    "  <Setter Property='Foreground' Value='#E6EDF7'/>" +
                    "</Style>" +
                    "</ResourceDictionary>");
                // Merging into the dialog's own Resources keeps these implicit styles out of the
                // main window and other dialogs.
                dlg.Resources.MergedDictionaries.Add(rd);
            }
            catch { }
        }

        /// <summary>
        /// Opens the modal museum list: a borderless, transparent window whose content is a rounded
        /// border holding a header, filter pills and a scrolling game list.
        /// </summary>
        private void OpenGamingMuseumDialog()
        {
            Window dlg = new Window
            {
                Title = StoreL("Şəxsi Oyun Muzeyi", "Personal Gaming Museum", "Kişisel Oyun Müzesi", "Личный музей игр", "Museo Personal de Juegos"),
                Width = 920, Height = 640, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this,
                Background = Brushes.Transparent, WindowStyle = WindowStyle.None, AllowsTransparency = true
            };
            // AllowsTransparency with WindowStyle None is what lets the rounded outer border show
            // without a rectangular window frame behind it.
            ApplyOledDialogTheme(dlg);
            Border outer = new Border
            {
                CornerRadius = new CornerRadius(16),
                Background = new SolidColorBrush(Color.FromArgb(255, 8, 10, 16)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(110, SwitchFocus.R, SwitchFocus.G, SwitchFocus.B)), BorderThickness = new Thickness(1.5),
                Padding = new Thickness(24, 20, 24, 20)
            };
            Grid grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            DockPanel head = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
            // With no system title bar, dragging the header moves the window. DragMove throws if
            // the left button is no longer down, hence the empty catch.
            head.MouseLeftButtonDown += (s, e) => { try { dlg.DragMove(); } catch { } };
            Button btnClose = new Button { Content = "✕", Width = 34, Height = 30, Background = Brushes.Transparent, Foreground = Brushes.White, BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
            btnClose.Click += (s, e) => dlg.Close();
            DockPanel.SetDock(btnClose, Dock.Right);
            head.Children.Add(btnClose);
            head.Children.Add(new TextBlock { FontFamily = FontDisplay, Text = StoreL("Şəxsi Oyun Muzeyi (Vitrin & Kolleksiya)", "Personal Gaming Museum (Showcase & Collection)", "Kişisel Oyun Müzesi", "Личный музей игр", "Museo Personal"), FontSize = 20, FontWeight = FontWeights.Bold, Foreground = Brushes.White });
            Grid.SetRow(head, 0);
            grid.Children.Add(head);

            // Captured by both the pill handlers and rebuildList, so a pill click changes the
            // filter that the next rebuild reads.
            string currentFilter = "ALL";
            StackPanel filterBar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
            StackPanel listSp = new StackPanel();
            // Declared as null first so the lambda can refer to itself; each row's click handler
            // calls rebuildList again.
            Action rebuildList = null;
            rebuildList = () =>
            {
                // Every rebuild discards all rows and recreates one per game in allGames, in
                // library order.
                listSp.Children.Clear();
                foreach (GameEntry g in allGames)
                {
                    string key = LibraryHelper.GetGameStatKey(g.FilePath);
                    MuseumEntry me;
                    museumEntries.TryGetValue(key, out me);
                    // A game with no museum entry passes only the ALL filter. Any code other than
                    // the four checked here also shows every game.
                    if (currentFilter == "SHOWCASE" && (me == null || !me.IsShowcase)) continue;
                    if (currentFilter == "PLAYING" && (me == null || me.Status != MuseumStatus.Playing)) continue;
                    if (currentFilter == "COMPLETED" && (me == null || me.Status != MuseumStatus.Completed)) continue;
                    if (currentFilter == "BACKLOG" && (me == null || me.Status != MuseumStatus.Backlog)) continue;

                    GameEntry cap = g;
                    // None, or a missing entry, shows a dash; other statuses show their enum name.
                    string statusSt = me == null || me.Status == MuseumStatus.None ? "—" : me.Status.ToString();
                    // Shows one star per rating point. Ratings of zero or below show nothing,
                    // which also keeps a negative count away from the string constructor.
                    string starsSt = me != null && me.Rating > 0 ? new string('★', me.Rating) : "";
                    string notesSt = me != null && !string.IsNullOrWhiteSpace(me.Notes) ? "  •  " + me.Notes : "";
                    Border row = new Border
                    {
                        CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 9, 12, 9), Margin = new Thickness(0, 0, 0, 7),
                        Background = new SolidColorBrush(Color.FromArgb(255, 16, 20, 30)),
                        BorderBrush = new SolidColorBrush(me != null && me.IsShowcase ? Color.FromArgb(140, 255, 186, 20) : Color.FromArgb(35, 255, 255, 255)), BorderThickness = new Thickness(1),
                        Cursor = Cursors.Hand
                    };
                    DockPanel rp = new DockPanel();
                    // Completed games show their status in green; every other status uses the
                    // SwitchFocus accent.
                    TextBlock tbStatus = new TextBlock { Text = (me != null && me.IsShowcase ? "★ " + StoreL("Vitrin", "Showcase", "Vitrin", "Витрина", "Vitrina") + "  " : "") + statusSt + (string.IsNullOrEmpty(starsSt) ? "" : "  " + starsSt), FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(me != null && me.Status == MuseumStatus.Completed ? Color.FromArgb(255, 0, 210, 140) : SwitchFocus), VerticalAlignment = VerticalAlignment.Center };
                    DockPanel.SetDock(tbStatus, Dock.Right);
                    rp.Children.Add(tbStatus);
                    rp.Children.Add(new TextBlock { Text = "[" + g.ConsoleTag + "] " + g.Title + notesSt, FontSize = 13, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis });
                    row.Child = rp;
                    // The editor's ShowDialog blocks until it closes, so the rebuild runs
                    // afterwards and picks up a saved change. After a cancel it just redraws the
                    // same data.
                    row.MouseLeftButtonUp += (s, e) => { OpenGameMuseumEditorDialog(cap); rebuildList(); };
                    listSp.Children.Add(row);
                }
            };
            // Adds one clickable pill that stores its code in currentFilter and rebuilds the list
            // immediately.
            Action<string, string> addPill = (code, label) =>
            {
                Border pill = new Border
                {
                    CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 0),
                    Background = new SolidColorBrush(Color.FromArgb(255, 20, 26, 40)), Cursor = Cursors.Hand,
                    Child = new TextBlock { Text = label, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White }
                };
                pill.MouseLeftButtonUp += (s, e) => { currentFilter = code; rebuildList(); };
                filterBar.Children.Add(pill);
            };
            addPill("ALL", StoreL("Hamısı", "All", "Tümü", "Все", "Todos"));
            addPill("SHOWCASE", StoreL("★ Vitrin", "★ Showcase", "★ Vitrin", "★ Витрина", "★ Vitrina"));
            addPill("PLAYING", "Playing");
            addPill("COMPLETED", "Completed");
            addPill("BACKLOG", "Backlog");
            Grid.SetRow(filterBar, 1);
            grid.Children.Add(filterBar);

            // Only the list scrolls; the header and filter bar stay fixed above it.
            ScrollViewer sv = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = listSp };
            Grid.SetRow(sv, 2);
            grid.Children.Add(sv);

            // Fills the list once with the ALL filter before the window is shown.
            rebuildList();
            outer.Child = grid;
            dlg.Content = outer;
            // Escape closes the dialog, standing in for the missing system close button along with
            // the ✕ button.
            dlg.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Escape) dlg.Close(); };
            dlg.ShowDialog();
        }

        /// <summary>
        /// Edits one game's museum entry. An existing entry is looked up by its stat key; otherwise
        /// a fresh one is built but not added to museumEntries. Controls only load values, and
        /// nothing changes until Save, so closing with Escape discards every edit, even for
        /// existing entries.
        /// </summary>
        private void OpenGameMuseumEditorDialog(GameEntry game)
        {
            if (game == null) return;
            string key = LibraryHelper.GetGameStatKey(game.FilePath);
            MuseumEntry me;
            if (!museumEntries.TryGetValue(key, out me)) me = new MuseumEntry { GameKey = key, Title = game.Title, ConsoleTag = game.ConsoleTag };

            Window dlg = new Window
            {
                Title = game.Title, Width = 460, Height = 400, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this,
                Background = new SolidColorBrush(Color.FromArgb(255, 10, 12, 18)), Foreground = Brushes.White, ResizeMode = ResizeMode.NoResize, WindowStyle = WindowStyle.None
            };
            ApplyOledDialogTheme(dlg);
            dlg.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Escape) dlg.Close(); };
            // The whole borderless window works as a drag handle, guarded because DragMove throws
            // when the button is not pressed.
            dlg.MouseLeftButtonDown += (s, e) => { try { dlg.DragMove(); } catch { } };
            StackPanel sp = new StackPanel { Margin = new Thickness(20) };
            sp.Children.Add(new TextBlock { FontFamily = FontDisplay, Text = "[" + game.ConsoleTag + "] " + game.Title, FontSize = 16, FontWeight = FontWeights.Bold, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 0, 14) });

            // Status selector
            sp.Children.Add(new TextBlock { Text = "Status", FontSize = 12, Foreground = Brushes.LightGray, Margin = new Thickness(0, 0, 0, 4) });
            ComboBox cbStatus = new ComboBox { Margin = new Thickness(0, 0, 0, 12) };
            // The item order must match the numeric values of MuseumStatus, because the selected
            // index is cast to and from the enum.
            cbStatus.Items.Add("None"); cbStatus.Items.Add("Playing"); cbStatus.Items.Add("Completed"); cbStatus.Items.Add("Backlog");
            cbStatus.SelectedIndex = (int)me.Status;
            sp.Children.Add(cbStatus);

            // Star Rating selector
            sp.Children.Add(new TextBlock { Text = StoreL("Şəxsi Reytinq (0–5 Ulduz)", "Personal Rating (0–5 Stars)", "Kişisel Puan (0–5)", "Личная оценка (0–5)", "Nota Personal (0–5)"), FontSize = 12, Foreground = Brushes.LightGray, Margin = new Thickness(0, 0, 0, 4) });
            ComboBox cbRating = new ComboBox { Margin = new Thickness(0, 0, 0, 12) };
            // Builds six items whose index equals the rating, with index 0 labelled as unrated.
            for (int r = 0; r <= 5; r++) cbRating.Items.Add(r == 0 ? "0 (Unrated)" : new string('★', r) + " (" + r + "/5)");
            // Clamps the stored rating into 0..5 before selecting it; for example, a stored 7
            // selects the five-star item.
            cbRating.SelectedIndex = Math.Max(0, Math.Min(5, me.Rating));
            sp.Children.Add(cbRating);

            // Showcase
            CheckBox chkShowcase = new CheckBox { Content = StoreL("Vitrinə əlavə et (Showcase)", "Pin to Showcase", "Vitrine Ekle", "Добавить на витрину", "Fijar en Vitrina"), IsChecked = me.IsShowcase, Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 12) };
            sp.Children.Add(chkShowcase);

            // Notes
            sp.Children.Add(new TextBlock { Text = StoreL("Şəxsi Qeydlər", "Personal Notes", "Kişisel Notlar", "Личные заметки", "Notas Personales"), FontSize = 12, Foreground = Brushes.LightGray, Margin = new Thickness(0, 0, 0, 4) });
            // AcceptsReturn is false, so notes stay on one logical line and wrapping is only
            // visual.
            TextBox tbNotes = new TextBox { Text = me.Notes ?? "", Height = 64, TextWrapping = TextWrapping.Wrap, AcceptsReturn = false, Margin = new Thickness(0, 0, 0, 16) };
            sp.Children.Add(tbNotes);

            Button btnSave = new Button { Content = StoreL("Yadda Saxla", "Save", "Kaydet", "Сохранить", "Guardar"), Height = 34, FontWeight = FontWeights.Bold };
            btnSave.Click += (s, e) =>
            {
                me.Title = game.Title;
                me.ConsoleTag = game.ConsoleTag;
                // Maps the selected index straight to the enum. No selection (-1) is clamped to 0,
                // the first status value.
                me.Status = (MuseumStatus)Math.Max(0, cbStatus.SelectedIndex);
                // The rating is the index itself, 0 to 5, with no selection clamped to 0.
                me.Rating = Math.Max(0, cbRating.SelectedIndex);
                me.IsShowcase = chkShowcase.IsChecked == true;
                me.Notes = tbNotes.Text ?? "";
                // Records the time of the save in UTC ticks.
                me.UpdatedUtcTicks = DateTime.UtcNow.Ticks;
                // The indexer inserts a new entry or replaces the existing one. Only then does the
                // whole dictionary get written to disk under baseDir.
                museumEntries[key] = me;
                GamingIdentityEngine.SaveMuseum(baseDir, museumEntries);
                ShowPs5Toast("Gaming Museum", game.Title, true);
                // Closing returns control to the list dialog, whose row click handler then
                // rebuilds the list.
                dlg.Close();
            };
            sp.Children.Add(btnSave);
            dlg.Content = sp;
            dlg.ShowDialog();
        }
    }
}

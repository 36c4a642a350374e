/*
 * Builds the game library view and sniffs disc images for a console signature. RebuildGameShelf
 * discards every card and rebuilds the view from allGames. It filters and sorts the games, then
 * stores the result in padShelfOrder. In bookshelf mode it groups the games into one collapsible
 * shelf per console tag. Each card gets a cover or a brand-colored fallback, a screenshot roll on
 * hover, and click handlers that call back into selection, launch and the context menu. The shared
 * state it reads or changes includes collapsedShelves, selectedGame and shelfDragMoved.
 * DetectDiscSystemSignature reads the start of a file and maps ASCII marker text to a console tag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Forms = System.Windows.Forms;

namespace LorvaRen
{
    public partial class NexusWindow : Window
    {
        /// <summary>
        /// Rebuilds everything from scratch on each call. The selection ring and the accent title
        /// color are fixed when a card is built, so a newly selected game only shows as selected
        /// after another rebuild.
        /// </summary>
        void RebuildGameShelf()
        {
            // All three panels are cleared, not just the current target, so switching between row,
            // grid and bookshelf leaves no stale cards in the panel that is no longer used.
            shelfRowPanel.Children.Clear();
            // The grid and bookshelf panels are null-checked, but the row panel is used as the
            // unconditional fallback target below.
            if (shelfGridPanel != null) shelfGridPanel.Children.Clear();
            if (shelfBookshelfPanel != null) shelfBookshelfPanel.Children.Clear();
            // Bookshelf = vertical console shelves built FROM the saved tile order.
            bool bookshelf = bookshelfMode && shelfBookshelfPanel != null;
            // Grid wrapping is turned off in bookshelf mode. The wrap flag also decides whether
            // cards get a bottom margin.
            bool wrap = IsEffectiveGridMode && !bookshelf;
            // If wrap mode is on but there is no grid panel, cards go to the row panel and still
            // carry the wrap-mode bottom margin.
            Panel target = bookshelf ? (Panel)shelfBookshelfPanel
                         : (wrap && shelfGridPanel != null ? (Panel)shelfGridPanel : shelfRowPanel);

            // Card dimensions follow the card size mode (small / medium / large).
            double tileW = cardSizeMode == 0 ? 166 : cardSizeMode == 2 ? 254 : 212;
            // Mode 0 gives 166x152 cards with 100px art and mode 2 gives 254x220 with 158px art.
            // Any other value gives 212x186 with 132px art. The label row gets what is left: a
            // medium card has 186 - 132 = 54px, minus the border.
            double tileH = cardSizeMode == 0 ? 152 : cardSizeMode == 2 ? 220 : 186;
            // artH is the fixed height of the art row (grid row 0). It is not the clip height,
            // which is artH2 below.
            double artH = cardSizeMode == 0 ? 100 : cardSizeMode == 2 ? 158 : 132;
            // Counts the cards placed; it is used only to decide whether the empty-state
            // placeholder is shown.
            int shown = 0;

            // Filtering keeps allGames order; the sort below then reorders the filtered list.
            List<GameEntry> visible = new List<GameEntry>();
            foreach (GameEntry g in allGames)
                if (MatchesLibraryFilter(g)) visible.Add(g);
            // PLAYTIME puts the largest PlaytimeSeconds first, e.g. 3600 before 600. Ties fall
            // back to title A–Z, case-insensitive. CONSOLE sorts by tag, then title.
            if (librarySortMode == "PLAYTIME")
                visible.Sort((a, b) => { int c = b.PlaytimeSeconds.CompareTo(a.PlaytimeSeconds); return c != 0 ? c : string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase); });
            else if (librarySortMode == "AZ")
                visible.Sort((a, b) => string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase));
            else if (librarySortMode == "CONSOLE")
                visible.Sort((a, b) => { int c = string.Compare(a.ConsoleTag, b.ConsoleTag, StringComparison.OrdinalIgnoreCase); return c != 0 ? c : string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase); });
            else
                // RECENT (default): favorites first, then most recently played,
                // then most-played — a fresh install still lands favorites on top.
                visible.Sort((a, b) => {
                    // Returning -1 puts the favorite first whichever side it is on, so all
                    // favorites precede all non-favorites before any date is compared.
                    if (a.IsFavorite != b.IsFavorite) return a.IsFavorite ? -1 : 1;
                    // Arguments are reversed (b against a), so the newer LastPlayedUtc comes
                    // first. Example: B played today and A yesterday gives B before A.
                    int c = b.LastPlayedUtc.CompareTo(a.LastPlayedUtc); if (c != 0) return c;
                    // Among games with equal last-played times, more playtime wins. The final
                    // tie-break is the case-insensitive title.
                    c = b.PlaytimeSeconds.CompareTo(a.PlaytimeSeconds);
                    return c != 0 ? c : string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase);
                });

            // The pad's Left/Right walk the cards in this order (MovePadFocusHorizontal).
            padShelfOrder = visible;

            // Console shelf headers (bookshelf mode): each shelf gets a
            // brand-colored label header and a collapsible body; `bookshelfTarget`
            // maps a console tag to its body panel for placement below.
            Dictionary<string, WrapPanel> bookshelfTarget = null;
            // Bookshelf grouping runs in two passes: this block counts games per shelf and builds
            // empty shelves, and the card loop then fills their bodies.
            if (bookshelf)
            {
                // Case-insensitive keys match the upper-cased normalization used again in the
                // placement step near the end of the card loop.
                bookshelfTarget = new Dictionary<string, WrapPanel>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, int> tagCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (GameEntry g in visible)
                {
                    // A blank or whitespace tag becomes "OTHER". Other tags are upper-cased, so
                    // "psx" and "PSX" share one shelf.
                    string t = string.IsNullOrWhiteSpace(g.ConsoleTag) ? "OTHER" : g.ConsoleTag.ToUpperInvariant();
                    if (!tagCounts.ContainsKey(t)) tagCounts[t] = 0;
                    tagCounts[t] = tagCounts[t] + 1;
                }
                // One shelf is built per distinct normalized tag. The count shown in the header is
                // the number of games that passed the filter.
                foreach (KeyValuePair<string, int> kv in tagCounts)
                {
                    string cTag = kv.Key;
                    int cCount = kv.Value;
                    // collapsedShelves is keyed by the normalized tag, the same key the header
                    // click toggles.
                    bool collapsed = collapsedShelves.Contains(cTag);
                    // The brand color tints the header edge, the chevron and the slab edge of this
                    // shelf.
                    Color brandC = GetBrandColor(cTag);
                    // The header + body travel together: returning this shelf's
                    // empty body lets the placement loop drop each card into it.
                    StackPanel shelf = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
                    // Faceplate header: deep graphite plate, brand-tinted edge,
                    // display title — tap to collapse.
                    Border header = new Border
                    {
                        CornerRadius = new CornerRadius(8),
                        Padding = new Thickness(12, 6, 12, 6),
                        Margin = new Thickness(0, 0, 0, collapsed ? 0 : 8),
                        Background = new SolidColorBrush(Color.FromArgb(255, 14, 18, 28)),
                        BorderBrush = new SolidColorBrush(Color.FromArgb(90, brandC.R, brandC.G, brandC.B)),
                        BorderThickness = new Thickness(1),
                        Cursor = Cursors.Hand
                    };
                    // DockPanel lets the chevron dock left while the title fills the rest of the
                    // row.
                    DockPanel hrow = new DockPanel();
                    // The chevron reflects the collapsed state read at build time; it is not
                    // updated in place.
                    TextBlock chev = new TextBlock
                    { Text = collapsed ? "▸" : "▾", FontSize = 13, FontWeight = FontWeights.Bold,
                      Foreground = new SolidColorBrush(brandC),
                      Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
                    DockPanel.SetDock(chev, Dock.Left);
                    hrow.Children.Add(chev);
                    // The header reads tag, bullet, count and a localized word for games, e.g.
                    // "PS1  •  12" followed by that word.
                    hrow.Children.Add(new TextBlock
                    { FontFamily = FontDisplay, Text = cTag + "  •  " + cCount + " " + Loc.L("oyun", "games", "oyun", "игр", "juegos"),
                      FontSize = 13.5, FontWeight = FontWeights.Bold,
                      Foreground = Brushes.White,
                      VerticalAlignment = VerticalAlignment.Center });
                    header.Child = hrow;
                    // The click toggles the tag in collapsedShelves and rebuilds the whole shelf.
                    // The header, chevron and body are recreated rather than having their
                    // visibility flipped.
                    header.MouseLeftButtonUp += (s, e) =>
                    {
                        if (collapsedShelves.Contains(cTag)) collapsedShelves.Remove(cTag);
                        else collapsedShelves.Add(cTag);
                        RebuildGameShelf();
                    };
                    shelf.Children.Add(header);
                    // A collapsed body is hidden, but its cards are still created and added in the
                    // placement step, so they exist without being shown.
                    WrapPanel body = new WrapPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible
                    };
                    shelf.Children.Add(body);
                    // The slab is added only for expanded shelves, matching the header's zero
                    // bottom margin when collapsed.
                    if (!collapsed)
                        // THEATER SLAB under each console row. Console color =
                        // faint brand edge only — the slab itself is a neutral
                        // graphite gradient.
                        shelf.Children.Add(new Border
                        {
                            Height = 9, Margin = new Thickness(4, 2, 4, 0),
                            CornerRadius = new CornerRadius(3),
                            Background = new LinearGradientBrush(
                                Color.FromArgb(255, 34, 42, 58), Color.FromArgb(255, 10, 12, 18),
                                new System.Windows.Point(0, 0), new System.Windows.Point(0, 1)),
                            BorderBrush = new SolidColorBrush(Color.FromArgb(75, brandC.R, brandC.G, brandC.B)),
                            BorderThickness = new Thickness(0, 1, 0, 0)
                        });
                    // Shelves are appended in the order the tagCounts loop enumerates them.
                    shelfBookshelfPanel.Children.Add(shelf);
                    // Maps each normalized tag to its body panel so the card loop can find it.
                    bookshelfTarget[cTag] = body;
                }
            }

            // Builds one card per visible game, in sorted order.
            foreach (GameEntry game in visible)
            {
                shown += 1;
                // Selection is matched by FilePath, not by object identity. An entry that was
                // reloaded with the same path still shows as selected.
                bool isSelected = selectedGame != null && selectedGame.FilePath == game.FilePath;

                // Instrument card: surface fill, 14px radius, faint graphite
                // edge — the selected card gets a thicker accent ring.
                Border card = new Border
                {
                    Width = tileW,
                    Height = tileH,
                    Margin = wrap ? new Thickness(0, 0, 14, 14) : new Thickness(0, 0, 14, 0),
                    Background = BrushSurface,
                    // Dark mode uses a faint white diagonal edge; light mode the line brush.
                    BorderBrush = isSelected ? new SolidColorBrush(GetAccentGlowColor()) : (isDarkMode
                        ? new LinearGradientBrush(
                            Color.FromArgb(95, 255, 255, 255), Color.FromArgb(22, 255, 255, 255),
                            new System.Windows.Point(0, 0), new System.Windows.Point(1, 1))
                        : (Brush)BrushLine),
                    BorderThickness = new Thickness(isSelected ? 2.5 : 1.0),
                    CornerRadius = new CornerRadius(14),
                    Cursor = Cursors.Hand,
                    ClipToBounds = true
                };

                // Inset by the border so the 2.5px selection ring can't touch the
                // art corners.
                double artW = isSelected ? tileW - 5 : tileW - 2;
                // The clip is inset by twice the border thickness: 2 x 2.5 = 5 when selected, 2 x
                // 1 = 2 otherwise. A selected medium card clips to 207x181, and the 12.5 radius
                // sits inside the 14px card corner.
                double artH2 = isSelected ? tileH - 5 : tileH - 2;
                // The rounded clip keeps the cover and the label gradient from drawing over the
                // card's corners.
                Grid innerGrid = new Grid
                {
                    Clip = new RectangleGeometry(new Rect(0, 0, artW, artH2), 12.5, 12.5)
                };
                // Row 0 holds the art at fixed height artH; the star row gives the label
                // everything left over.
                innerGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(artH) });
                innerGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.0, GridUnitType.Star) });

                // The art slab sits on the dark console color so covers with
                // letterboxing still read as a tile.
                Border artSlab = new Border { Background = new SolidColorBrush(ConsoleDark),
                    CornerRadius = new CornerRadius(12, 12, 0, 0), ClipToBounds = true };
                // Children stack in add order: cover or fallback, then gloss, badge and star, so
                // each later one draws on top.
                Grid framed = new Grid();
                // No cover: brand-only artwork — a tinted radial tile in the
                // console's brand color.
                if (game.CoverBitmap != null)
                {
                    // The cover fills the whole slot and zooms slightly on hover.
                    ScaleTransform coverZoom = new ScaleTransform(1.0, 1.0);
                    // UniformToFill crops the cover to fill the slot instead of letterboxing it.
                    Image coverImg = new Image
                    {
                        Source = game.CoverBitmap,
                        Stretch = Stretch.UniformToFill,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
                        RenderTransform = coverZoom
                    };
                    // High-quality scaling keeps downscaled covers and the hover zoom smooth.
                    RenderOptions.SetBitmapScalingMode(coverImg, BitmapScalingMode.HighQuality);
                    framed.Children.Add(coverImg);
                    // HOVER DEMO ROLL — cycles the saved slot{n}.png screenshots on a
                    // quiet loop while the pointer rests on the card.
                    GameEntry hoverCap = game;
                    // The timer and index are per-card locals captured by both handlers, so each
                    // card runs its own roll.
                    System.Windows.Threading.DispatcherTimer hoverTimer = null;
                    int hoverSnapIdx = 0;
                    // On mouse enter the cover zooms in and, if saved screenshots exist, a timer
                    // starts swapping them in.
                    card.MouseEnter += (s, ev) =>
                    {
                        try
                        {
                            // Slight zoom-in on hover (1.0 → 1.07).
                            var zoom = new System.Windows.Media.Animation.DoubleAnimation(1.07,
                                TimeSpan.FromMilliseconds(180));
                            // Both axes animate to 1.07 over 180 ms around the image center, set
                            // by RenderTransformOrigin.
                            coverZoom.BeginAnimation(ScaleTransform.ScaleXProperty, zoom);
                            coverZoom.BeginAnimation(ScaleTransform.ScaleYProperty, zoom);

                            // Screenshot names use only the game's file name. For example,
                            // "C:\roms\Foo.bin" looks for baseDir\saves\Foo.bin.slot1.png through
                            // slot6.png.
                            string bn = System.IO.Path.GetFileName(hoverCap.FilePath);
                            List<string> snaps = new List<string>();
                            // Only slots 1 to 6 are probed; missing slots are skipped. Existence
                            // is checked once per mouse enter.
                            for (int i = 1; i <= 6; i++)
                            {
                                string sp = System.IO.Path.Combine(baseDir, "saves", bn + ".slot" + i + ".png");
                                if (System.IO.File.Exists(sp)) snaps.Add(sp);
                            }
                            // With no screenshots only the zoom happens and the cover stays in
                            // place.
                            if (snaps.Count > 0)
                            {
                                hoverSnapIdx = 0;
                                // The first swap happens at the first tick, 1200 ms after
                                // entering; until then the cover is shown.
                                hoverTimer = new System.Windows.Threading.DispatcherTimer
                                { Interval = TimeSpan.FromMilliseconds(1200) };
                                hoverTimer.Tick += (ts, te) =>
                                {
                                    try
                                    {
                                        // The modulo makes the index wrap around, so with 3 snaps
                                        // it shows index 0, 1, 2, 0 and so on.
                                        string sp = snaps[hoverSnapIdx % snaps.Count];
                                        hoverSnapIdx++;
                                        var bhu = new System.Windows.Media.Imaging.BitmapImage();
                                        bhu.BeginInit();
                                        // OnLoad reads the file completely during EndInit, so the
                                        // image no longer depends on the file afterwards.
                                        bhu.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                                        // IgnoreImageCache makes a slot file rewritten at the same
                                        // path load fresh instead of from WPF's image cache.
                                        bhu.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
                                        // Decoding at 300px width limits memory for these
                                        // short-lived frames.
                                        bhu.DecodePixelWidth = 300;
                                        bhu.UriSource = new Uri(sp, UriKind.Absolute);
                                        bhu.EndInit();
                                        // Replaces the visible source; the mouse-leave handler
                                        // puts the cover back.
                                        coverImg.Source = bhu;
                                    }
                                    catch { }
                                };
                                hoverTimer.Start();
                            }
                        }
                        catch { }
                    };
                    // On mouse leave the zoom returns to 1.0, the roll stops and the original
                    // cover returns.
                    card.MouseLeave += (s, ev) =>
                    {
                        try
                        {
                            // Zoom back to normal size
                            var zoom = new System.Windows.Media.Animation.DoubleAnimation(1.0,
                                TimeSpan.FromMilliseconds(180));
                            coverZoom.BeginAnimation(ScaleTransform.ScaleXProperty, zoom);
                            coverZoom.BeginAnimation(ScaleTransform.ScaleYProperty, zoom);

                            // Clearing the reference lets the next mouse enter start a new timer.
                            if (hoverTimer != null) { hoverTimer.Stop(); hoverTimer = null; }
                            // Restores the cover, since the roll may have left a screenshot
                            // showing.
                            coverImg.Source = hoverCap.CoverBitmap;
                        }
                        catch { }
                    };
                }
                else
                {
                    // No-cover fallback: a self-contained brand tile fading from the
                    // console's brand color into a near-black edge.
                    Color brand = game.BrandColor;
                    // The center sits slightly above the middle at 0.45. Brand alpha goes from 115
                    // at the center to 30 at 0.65, then to opaque near-black at the edge.
                    RadialGradientBrush tile = new RadialGradientBrush
                    {
                        GradientOrigin = new System.Windows.Point(0.5, 0.45),
                        Center = new System.Windows.Point(0.5, 0.45),
                        RadiusX = 0.85, RadiusY = 0.85
                    };
                    tile.GradientStops.Add(new GradientStop(
                        Color.FromArgb(115, brand.R, brand.G, brand.B), 0));
                    tile.GradientStops.Add(new GradientStop(
                        Color.FromArgb(30, brand.R, brand.G, brand.B), 0.65));
                    tile.GradientStops.Add(new GradientStop(Color.FromArgb(255, 8, 10, 15), 1));
                    framed.Children.Add(new Border
                    {
                        Background = tile
                    });
                }

                // Gloss overlay: corner gloss and top gloss wash (neutral white only).
                framed.Children.Add(new Border
                {
                    IsHitTestVisible = false,
                    Background = new LinearGradientBrush(new GradientStopCollection()
                    {
                        new GradientStop(Color.FromArgb(44, 255, 255, 255), 0.00),
                        new GradientStop(Color.FromArgb(14, 255, 255, 255), 0.38),
                        new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.44),
                        new GradientStop(Color.FromArgb(0, 255, 255, 255), 1.00)
                    }, new System.Windows.Point(0, 0), new System.Windows.Point(0.85, 0.95))
                });

                // Colored console badge — brand identity stays as the sole color key.
                Border badge = new Border
                {
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(8),
                    Background = new SolidColorBrush(game.BrandColor),
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(6, 2, 6, 2)
                };
                // Multi-disc games show the disc count, e.g. "PS2 • 2D". The raw ConsoleTag is
                // shown, not the upper-cased shelf key.
                badge.Child = new TextBlock
                {
                    FontFamily = FontDisplay,
                    Text = game.DiscCount > 1 ? (game.ConsoleTag + " • " + game.DiscCount + "D") : game.ConsoleTag,
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.Bold,
                    FontSize = 10.5
                };
                framed.Children.Add(badge);

                // Favorite star indicator — top right overlay pill
                if (game.IsFavorite)
                {
                    // Dark translucent pill in the corner opposite the console badge.
                    Border starBadge = new Border
                    {
                        HorizontalAlignment = HorizontalAlignment.Right,
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(8),
                        Background = new SolidColorBrush(Color.FromArgb(215, 22, 24, 30)),
                        CornerRadius = new CornerRadius(10),
                        Padding = new Thickness(6, 2, 6, 2)
                    };
                    starBadge.Child = new TextBlock
                    {
                        FontFamily = FontDisplay,
                        Text = "★",
                        Foreground = new SolidColorBrush(Color.FromRgb(255, 200, 40)),
                        FontWeight = FontWeights.Bold,
                        FontSize = 11
                    };
                    framed.Children.Add(starBadge);
                }

                // Card body — the art slab on top, the label block below it.
                artSlab.Child = framed;
                Grid.SetRow(artSlab, 0);  // top half of the card
                innerGrid.Children.Add(artSlab);

                // Label block: title (accent color when selected) over a muted
                // genre / playtime line.
                Border labelBlock = new Border
                {
                    // Dark mode: a dark graphite gradient with a faint top hairline;
                    // light mode: a near-white gradient with the line brush.
                    Background = isDarkMode
                        ? new LinearGradientBrush(Color.FromArgb(238, 22, 27, 38),
                            Color.FromArgb(248, 13, 16, 23), new System.Windows.Point(0, 0), new System.Windows.Point(0, 1))
                        : new LinearGradientBrush(Color.FromArgb(245, 255, 255, 255),
                            Color.FromArgb(255, 244, 247, 252), new System.Windows.Point(0, 0), new System.Windows.Point(0, 1)),
                    BorderBrush = isDarkMode
                        ? new SolidColorBrush(Color.FromArgb(46, 255, 255, 255))
                        : (Brush)BrushLine,
                    BorderThickness = new Thickness(0, 1, 0, 0),
                    Padding = new Thickness(10, 6, 10, 6)
                };
                // Strip bracket/paren tags from the title, then collapse doubled
                // spaces until stable (nested "[USA] (Rev1)" too).
                string cleanTitle = System.Text.RegularExpressions.Regex.Replace(
                    game.Title ?? "", @"\s*[\(\[].*?[\)\]]", "").Trim();
                while (cleanTitle.Contains("  ")) cleanTitle = cleanTitle.Replace("  ", " ");

                // The title line comes first, then the genre and playtime line.
                StackPanel labelStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                // If stripping the tags leaves nothing, as with a title like "[Demo]", the raw
                // title is shown instead.
                labelStack.Children.Add(new TextBlock
                {
                    FontFamily = FontDisplay,
                    Text = string.IsNullOrEmpty(cleanTitle) ? game.Title : cleanTitle,
                    Foreground = isSelected ? (Brush)new SolidColorBrush(GetAccentGlowColor()) : (Brush)BrushInkPrimary,
                    FontWeight = FontWeights.Bold,
                    FontSize = 14,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
                // An empty playtime string means the second line shows the genre alone, with no
                // bullet.
                string playtimeStr = LibraryHelper.FormatPlaytime(game.PlaytimeSeconds);
                labelStack.Children.Add(new TextBlock
                {
                    Text = string.IsNullOrEmpty(playtimeStr)
                        ? game.Genre
                        : game.Genre + "  •  " + playtimeStr,
                    Foreground = BrushInkSecondary,
                    FontSize = 11.5,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
                labelBlock.Child = labelStack;
                Grid.SetRow(labelBlock, 1);  // bottom half of the card
                innerGrid.Children.Add(labelBlock);

                card.Child = innerGrid;

                // Card click → select game + update info panel. First click ONLY
                // selects; double-click launches.
                GameEntry captured = game;
                Border capturedTile = card;
                // Mouse-up only selects; HighlightGameInMenu is the shared selection entry point.
                card.MouseLeftButtonUp += (s, e) =>
                {
                    // shelfDragMoved marks that the press turned into a drag, so releasing over a
                    // card does not select it.
                    if (shelfDragMoved) return; // the click belonged to a drag
                    // Faint tick on selection.
                    ConsoleSfx.PlayTick(host);
                    // Selects the game through the menu highlight, which also updates the info
                    // panel.
                    HighlightGameInMenu(captured);
                    // Scroll the picked card into view.
                    capturedTile.BringIntoView();
                };
                // With ClickCount 2 this is the second press of a double-click; the first press's
                // mouse-up has already selected the game. Highlighting again makes sure
                // LaunchOrResumeSelectedGame acts on this card.
                card.MouseLeftButtonDown += (s, e) =>
                {
                    if (e.ClickCount == 2 && !shelfDragMoved)
                    {
                        HighlightGameInMenu(captured);
                        LaunchOrResumeSelectedGame();
                    }
                };

                // Right-click selects the game first so the context menu opens for the game it
                // targets.
                card.MouseRightButtonUp += (s, e) =>
                {
                    // Marking the event handled keeps the right-click from reaching handlers on
                    // the card's ancestors.
                    e.Handled = true;
                    HighlightGameInMenu(captured);
                    ShowGameCardContextMenu(captured, capturedTile);
                };

                // Each card is placed in the body of its shelf, using the same normalization as
                // the header pass.
                if (bookshelf && bookshelfTarget != null)
                {
                    // The key must match the one built in the shelf pass above ("OTHER" for a
                    // blank tag, otherwise upper-cased), or the card would miss its shelf.
                    string cTag = string.IsNullOrWhiteSpace(game.ConsoleTag) ? "OTHER" : game.ConsoleTag.ToUpperInvariant();
                    WrapPanel target2;
                    // A card with no matching shelf falls back to the target panel itself, outside
                    // any shelf.
                    if (bookshelfTarget.TryGetValue(cTag, out target2)) target2.Children.Add(card);
                    else target.Children.Add(card);
                }
                else target.Children.Add(card);
            }

            // No card passed the filter, so a clickable placeholder is shown in the current target
            // panel.
            if (shown == 0)
            {
                // Empty state: clickable placeholder that opens a ROM file
                Border place = new Border
                {
                    Width = 380,
                    Height = 180,
                    Background = BrushSurface,
                    BorderBrush = BrushLine,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(22),
                    Cursor = Cursors.Hand
                };
                // The placeholder opens a ROM on mouse down rather than on release.
                place.MouseLeftButtonDown += OnOpenRomFile;
                StackPanel stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                // The heading names the selected filter, or a localized word for console when the
                // filter is "ALL".
                stack.Children.Add(new TextBlock
                {
                    FontFamily = FontDisplay,
                    Text = Loc.F("Empty_Title", selectedFilter == "ALL" ? Loc.L("Konsol", "Console", "Konsol", "Консоль", "Consola") : selectedFilter),
                    Foreground = new SolidColorBrush(SonyCobalt),
                    FontWeight = FontWeights.Bold,
                    FontSize = 16,
                    Margin = new Thickness(0, 0, 0, 6)
                });
                stack.Children.Add(new TextBlock
                {
                    Text = Loc.T("Empty_Sub"),
                    Foreground = BrushInkSecondary,
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap
                });
                place.Child = stack;
                target.Children.Add(place);
            }
        }

        // Quick PSOne / Sony-family disc signature sniff.
        string DetectDiscSystemSignature(string discPath)
        {
            try
            {
                // A missing file returns null before any read is tried.
                FileInfo fi = new FileInfo(discPath);
                if (!fi.Exists) return null;
                // Reads at most 512 KiB (524288 bytes), so the int cast cannot overflow. A
                // 1000-byte file is read whole.
                int sample = (int)Math.Min(512 * 1024, fi.Length);
                // Files of 64 bytes or fewer are treated as having no signature.
                if (sample <= 64) return null;
                byte[] head = new byte[sample];
                // FileShare.ReadWrite lets the file open even while another process has it open
                // for writing.
                using (FileStream fs = new FileStream(discPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // A single Read may return fewer bytes than requested, so only the n bytes
                    // actually read are decoded.
                    int n = fs.Read(head, 0, sample);
                    // ASCII decoding turns non-ASCII bytes into '?', so any ASCII marker text
                    // inside the binary data can still be found with IndexOf.
                    string txt = System.Text.Encoding.ASCII.GetString(head, 0, n);
                    // Markers are checked in a fixed order, PS3, PSP, PS2 and then PS1, and the
                    // first hit wins. All matches ignore case.
                    if (txt.IndexOf("PS3VOLUME", StringComparison.OrdinalIgnoreCase) >= 0 || txt.IndexOf("PlayStation3", StringComparison.OrdinalIgnoreCase) >= 0 || txt.IndexOf("PS3_GAME", StringComparison.OrdinalIgnoreCase) >= 0) return "PS3";
                    if (txt.IndexOf("PSP_GAME", StringComparison.OrdinalIgnoreCase) >= 0 || txt.IndexOf("UMD_DATA.BIN", StringComparison.OrdinalIgnoreCase) >= 0 || txt.IndexOf("PSP GAME", StringComparison.OrdinalIgnoreCase) >= 0) return "PSP";
                    // The PS2 check comes before the looser "BOOT =" and "BOOT=" tests for PS1.
                    if (txt.IndexOf("BOOT2", StringComparison.OrdinalIgnoreCase) >= 0) return "PS2";
                    if (txt.IndexOf("BOOT =", StringComparison.OrdinalIgnoreCase) >= 0 || txt.IndexOf("BOOT=", StringComparison.OrdinalIgnoreCase) >= 0) return "PS1";
                }
            }
            catch { }
            // Null covers four cases: no marker found, a file too small, a missing file, or any
            // exception swallowed by the catch.
            return null;
        }
    }
}

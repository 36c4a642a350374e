/*
 * Builds three pieces of the library view: the flat key-prompt buttons on the rail, a per-game
 * filter test, and the row of console filter chips. MatchesLibraryFilter reads the shared fields
 * selectedFilter, activeGenreFilter, activeCollectionFilter and searchQuery. It also writes a
 * genre back onto any game that lacks one. CycleFilterTab and a chip click both change
 * selectedFilter, reset the shelf's smooth-scroll state and offset, then rebuild the chips before
 * the shelf. The id array in CycleFilterTab and the tab table in RebuildNavTabs are separate
 * copies that list the same ids in the same order.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.IO;
using System.Diagnostics;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using System.IO.Compression;
using Forms = System.Windows.Forms;

namespace LorvaRen {
    public partial class NexusWindow : Window {
        // Helper used everywhere the rail renders a key button.
        // When keyText is 1-2 chars (e.g. "A", "ZL", "L3") the badge is a
        // small circle; for 3+ chars (e.g. "ESC", "ENT") the badge gets
        // horizontal padding so the longer label still reads cleanly. The
        // WHOLE button — circle + verb text — is clickable, letting users
        // press the on-screen key instead of the physical one.
        private UIElement CreateSwitchKeyPrompt(string actionName, string keyText, Color badgeBg, Action onClickAction) {
            // The key prompt is a FLAT button — no border, no gradient, just
            // a circle/pill key badge next to the verb.
            var btn = new Button {
                Cursor                    = Cursors.Hand,
                Focusable                 = false,
                Background                = Brushes.Transparent,
                BorderThickness           = new Thickness(0),
                Margin                    = new Thickness(10, 0, 0, 0)
            };
            // The template replaces the default Button chrome with a Border named "outerBd". The
            // hover trigger targets that Border by name, so the name and the setter's target
            // string must match.
            var tmpl = new ControlTemplate(typeof(Button));
            var bd = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            bd.Name = "outerBd";
            bd.SetValue(System.Windows.Controls.Border.BackgroundProperty, Brushes.Transparent);
            bd.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(14));
            bd.SetValue(System.Windows.Controls.Border.PaddingProperty, new Thickness(7, 4, 9, 4));
            var contentPresenter = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
            contentPresenter.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            bd.AppendChild(contentPresenter);
            tmpl.VisualTree = bd;
            var trigger = new Trigger { Property = System.Windows.UIElement.IsMouseOverProperty, Value = true };
            // The setter value is a DynamicResourceExtension, so the hover fill is looked up from
            // the ThemeTrack resource at runtime and follows theme changes instead of being fixed
            // when the template is built.
            trigger.Setters.Add(new Setter(System.Windows.Controls.Border.BackgroundProperty, new DynamicResourceExtension("ThemeTrack"), "outerBd"));
            tmpl.Triggers.Add(trigger);
            btn.Template = tmpl;

            var panel = new StackPanel {
                Orientation       = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            // keyText must be non-null because its Length is read here. For "A" or "ZL" there is
            // no horizontal padding, so MinWidth 22 with CornerRadius 11 draws a circle. For "ESC"
            // there are 8 px on each side, which stretches the badge into a pill.
            bool isSingle = keyText.Length <= 2;
            var background = new Border {
                MinWidth            = 22,
                Height              = 22,
                Background          = new SolidColorBrush(badgeBg),
                CornerRadius        = new CornerRadius(11),
                Padding             = new Thickness(isSingle ? 0 : 8, 0, isSingle ? 0 : 8, 0),
                Margin              = new Thickness(0, 0, 6, 0)
            };
            // BlockLineHeight with LineHeight 12 fixes the text line to 12 px. The -1 top margin
            // then nudges the label up so it sits centred in the 22 px badge.
            background.Child    = new TextBlock {
                FontFamily          = FontBody,
                Text                = keyText,
                Foreground          = Brushes.White,
                FontWeight          = System.Windows.FontWeights.Bold,
                FontSize            = 11,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                LineHeight          = 12,
                TextAlignment       = TextAlignment.Center,
                Margin              = new Thickness(0, -1, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment   = VerticalAlignment.Center
            };

            var textBlock = new TextBlock {
                FontFamily        = FontDisplay,
                Text              = actionName,
                Foreground        = BrushInkPrimary,
                FontWeight        = System.Windows.FontWeights.SemiBold,
                FontSize          = 12.5,
                VerticalAlignment = VerticalAlignment.Center
            };

            // Assemble — key badge leads, verb trails ("A — Select").
            panel.Children.Add(background);
            panel.Children.Add(textBlock);
            btn.Content = panel;

            // With a null action the button still renders and shows the hover fill, but a click
            // does nothing.
            if (onClickAction != null) btn.Click += (s, e) => onClickAction();
            return btn;
        }

        /// <summary>
        /// Checks are applied in order: genre, then favourites or console, then collection, then
        /// search. The first one that fails returns false. Filling a blank Genre is a lasting side
        /// effect on the entry, so later calls skip the lookup and the search can match the stored
        /// genre.
        /// </summary>
        private bool MatchesLibraryFilter(GameEntry g) {
            if (g == null) return false;
            // Populate genre lazily from metadata cache or inference.
            if (string.IsNullOrWhiteSpace(g.Genre)) {
                GameMetadataRecord rec;
                // The metadata cache is keyed by GetGameStatKey of the file path. A cached record
                // whose genre is blank falls through to InferGenre, just like a cache miss does.
                if (metadataCache.TryGetValue(LibraryHelper.GetGameStatKey(g.FilePath), out rec) && !string.IsNullOrWhiteSpace(rec.Genre)) {
                    g.Genre = rec.Genre;
                } else {
                    g.Genre = GamingIdentityEngine.InferGenre(g.Title, g.ConsoleTag);
                }
            }
            // Genre pill filter — lives on top of the console-tab filter so
            // a user can pick SNES + JRPG simultaneously.
            if (!string.IsNullOrEmpty(activeGenreFilter)
                && !string.Equals(g.Genre, activeGenreFilter, StringComparison.OrdinalIgnoreCase)) return false;

            // "FAV" ignores the console and keeps only favourites. "ALL" passes any console. Any
            // other id must equal ConsoleTag exactly, using ordinal case-sensitive string
            // equality.
            if (selectedFilter == "FAV") { if (!g.IsFavorite) return false; }
            else if (selectedFilter != "ALL" && g.ConsoleTag != selectedFilter) return false;
            // User-created collection filter (strict: only games the
            // user explicitly added).
            if (!string.IsNullOrEmpty(activeCollectionFilter)) {
                // If the active collection name is missing from userCollections, every game is
                // excluded. A game counts as a member if the set holds either its stat key or just
                // its file name, for example "mario.sfc" for a path ending in that name.
                HashSet<string> members;
                string key = LibraryHelper.GetGameStatKey(g.FilePath);
                if (!userCollections.TryGetValue(activeCollectionFilter, out members)
                    || (!members.Contains(key) && !members.Contains(Path.GetFileName(g.FilePath)))) {
                    return false;
                }
            }
            // Cross-chip search. When the home search bar has text,
            // ONLY show matches across title / console / genre (case-insensitive
            // substring).
            if (!string.IsNullOrWhiteSpace(searchQuery)) {
                // A whitespace-only query skips the search entirely. Otherwise the trimmed query
                // is matched as a case-insensitive substring, so "rpg" matches a genre of "JRPG"
                // and "snes" matches the tag "SNES".
                string q = searchQuery.Trim();
                bool match = (g.Title ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                          || (g.ConsoleTag ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                          || (g.Genre ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
                if (!match) return false;
            }
            return true;
        }

        // Moves the console chip selection by delta, wrapping around at
        // either end. The order matches the nav tabs.
        private void CycleFilterTab(int delta) {
            // The 59 ids must match the tab ids in RebuildNavTabs, in the same order. Otherwise
            // cycling would skip chips or visit them in a different order from the one shown.
            string[] all = new string[] { "ALL", "FAV", "PC", "ANDROID", "PS4", "SWITCH", "PS3", "PS2",
                "X360", "XBOX", "PSVITA", "WIIU", "GC", "WII", "3DS", "PSP", "DC", "N64", "PS1", "SAT",
                "SEGACD", "SEGA32X", "NEOCD", "3DO", "JAGUAR", "NDS", "GBA", "GBC", "VB", "ARC",
                "SNES", "SEGA", "SMS", "SG1000", "PCE", "NES", "TIC80", "DOS", "SCUMM", "C64", "AMIGA",
                "MSX", "COLECO", "ZXSPEC", "ATARIST", "X68K", "PC98", "CPC", "A7800", "A5200", "A800", "ATARI",
                "INTV", "VECTREX", "ODYSSEY2", "POKEMINI", "SUPERVISION", "NGP", "WS" };
            // If selectedFilter is not in the list, idx stays 0, so cycling starts from "ALL".
            int idx = 0;
            for (int i = 0; i < all.Length; i++) { if (all[i] == selectedFilter) { idx = i; break; } }
            // Adding the array length keeps the sum non-negative when stepping left from the
            // start. For example, at index 0 with delta -1, (0 - 1 + 59) % 59 = 58, which selects
            // "WS". This only works for delta values no larger than the length.
            int nextIdx = (idx + delta + all.Length) % all.Length;
            selectedFilter = all[nextIdx];
            ConsoleSfx.PlayTab(host, delta);
            // The pending smooth-scroll target and any running animation are cleared, and the
            // scroller jumps to 0, so the new filter's shelf starts at its left edge.
            smoothTargetOffset = 0;
            isSmoothAnimating = false;
            if (shelfScroller != null) shelfScroller.ScrollToHorizontalOffset(0);
            // The chips are rebuilt first so the highlight moves to the new selection, then the
            // shelf is rebuilt for the new filter.
            RebuildNavTabs();
            RebuildGameShelf();
        }

        private void RebuildNavTabs() {
            // Every call throws away and recreates all chips. Their event handlers go with them,
            // so nothing here needs unsubscribing.
            navTabsPanel.Children.Clear();

            // The selected chip is brought into view once layout settles.
            Border selectedBorder = null;
            // Each entry pairs a filter id with its chip label. Only "ALL" and "FAV" go through
            // Loc.T; the other labels are fixed strings.
            string[][] tabs = new string[][] {
                new string[] { "ALL", Loc.T("Tab_All") },     new string[] { "FAV", Loc.T("Tab_Favs") },
                new string[] { "PC", "PC" },                  new string[] { "ANDROID", "Android" },
                new string[] { "PS4", "PS4" },                new string[] { "SWITCH", "Switch" },
                new string[] { "PS3", "PS3" },                new string[] { "PS2", "PS2" },
                new string[] { "X360", "Xbox 360" },          new string[] { "XBOX", "Xbox" },
                new string[] { "PSVITA", "PS Vita" },         new string[] { "WIIU", "Wii U" },
                new string[] { "GC", "GameCube" },            new string[] { "WII", "Wii" },
                new string[] { "3DS", "3DS" },                new string[] { "PSP", "PSP" },
                new string[] { "DC", "Dreamcast" },           new string[] { "N64", "N64" },
                new string[] { "PS1", "PS1" },                new string[] { "SAT", "Saturn" },
                new string[] { "SEGACD", "Sega CD" },
                new string[] { "SEGA32X", "Sega 32X" },  new string[] { "NEOCD", "Neo Geo CD" },
                new string[] { "3DO", "3DO" },                new string[] { "JAGUAR", "Jaguar" },
                // DS + handheld Nintendo
                new string[] { "NDS", "NDS" },                new string[] { "GBA", "GBA" },
                new string[] { "GBC", "GB / GBC" }, new string[] { "VB", "Virtual Boy" },
                new string[] { "ARC", "Arcade" },
                new string[] { "SNES", "SNES" },              new string[] { "SEGA", "Sega" },
                new string[] { "SMS", "SMS / GG" },     new string[] { "SG1000", "SG-1000" },
                new string[] { "PCE", "PC Engine" },          new string[] { "NES", "NES" },
                // Emulator-heavy / specialty home computers at the tail
                new string[] { "TIC80", "TIC-80" },      new string[] { "DOS", "DOS" },
                new string[] { "SCUMM", "ScummVM" },          new string[] { "C64", "C64" },
                new string[] { "AMIGA", "Amiga" },
                new string[] { "MSX", "MSX" },                new string[] { "COLECO", "ColecoVision" },
                new string[] { "ZXSPEC", "ZX Spectrum" },
                new string[] { "ATARIST", "Atari ST" },
                new string[] { "X68K", "X68000" },            new string[] { "PC98", "PC-98" },
                new string[] { "CPC", "Amstrad CPC" },
                new string[] { "A7800", "Atari 7800" },       new string[] { "A5200", "Atari 5200" },
                new string[] { "A800", "Atari 800" },         new string[] { "ATARI", "Atari" },
                new string[] { "INTV", "Intellivision" },
                new string[] { "VECTREX", "Vectrex" },        new string[] { "ODYSSEY2", "Odyssey 2" },
                new string[] { "POKEMINI", "Pokémon Mini" },  new string[] { "SUPERVISION", "Supervision" },
                new string[] { "NGP", "NGP" },                new string[] { "WS", "WonderSwan" }
            };

            foreach (string[] tab in tabs) {
                string tabId = tab[0];
                string labelTxt = tab[1];
                bool isSelected = (selectedFilter == tabId);

                // The selected chip is filled with the accent colour in dark mode and with
                // ConsoleDark otherwise, under white bold text. Unselected chips stay transparent.
                var tabBorder = new Border {
                    CornerRadius = new CornerRadius(7),
                    Padding      = new Thickness(11, 5, 11, 5),
                    Margin       = new Thickness(1, 0, 1, 0),
                    Cursor       = Cursors.Hand,
                    Background   = isSelected
                        ? (isDarkMode ? new SolidColorBrush(GetAccentPrimaryColor()) : new SolidColorBrush(ConsoleDark))
                        : Brushes.Transparent
                };
                if (isSelected) selectedBorder = tabBorder;

                var lbl = new TextBlock {
                    FontFamily        = FontDisplay,
                    Text              = labelTxt,
                    Foreground        = isSelected ? Brushes.White : BrushInkSecondary,
                    FontWeight        = isSelected ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.SemiBold,
                    FontSize          = 13,
                    VerticalAlignment = VerticalAlignment.Center
                };
                tabBorder.Child = lbl;
                // Only unselected chips get hover handlers, because the selected chip's label
                // stays white.
                if (!isSelected) {
                    tabBorder.MouseEnter += (s, e) => { lbl.Foreground = BrushInkPrimary; };
                    tabBorder.MouseLeave += (s, e) => { lbl.Foreground = BrushInkSecondary; };
                }
                // The panel was cleared at the start and the chip has not been added yet, so the
                // child count equals this tab's index in tabs.
                int capturedIdx = navTabsPanel.Children.Count;
                string captured = tabId;
                tabBorder.MouseLeftButtonUp += (s, e) => {
                    // Clicking the chip that is already selected is swallowed, with no sound and
                    // no rebuild.
                    if (selectedFilter == captured) { e.Handled = true; return; }
                    int oldIdx = 0;
                    for (int i = 0; i < tabs.Length; i++) if (tabs[i][0] == selectedFilter) { oldIdx = i; break; }
                    // The sound direction comes from comparing positions in tabs. For example,
                    // moving from SNES (index 30) to PS4 (index 4) plays -1.
                    ConsoleSfx.PlayTab(host, capturedIdx < oldIdx ? -1 : 1);
                    selectedFilter = captured;
                    smoothTargetOffset = 0;
                    isSmoothAnimating = false;
                    if (shelfScroller != null) shelfScroller.ScrollToHorizontalOffset(0);
                    // This rebuild clears the panel that holds the chip being clicked. The handler
                    // continues on its captured locals, and e.Handled is still set afterwards.
                    RebuildNavTabs();
                    RebuildGameShelf();
                    e.Handled = true;
                };
                navTabsPanel.Children.Add(tabBorder);
            }

            // Queuing the call at Loaded priority runs it after layout, so the new chip has a
            // position to scroll to. Any exception from BringIntoView is ignored.
            if (selectedBorder != null) {
                FrameworkElement toScroll = selectedBorder;
                this.Dispatcher.BeginInvoke(new Action(() => {
                    try { toScroll.BringIntoView(); } catch {}
                }), DispatcherPriority.Loaded);
            }
        }
    }
}

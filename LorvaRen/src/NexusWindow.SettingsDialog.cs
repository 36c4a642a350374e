/*
 * Builds and shows a borderless modal settings window, owned by the main window and constructed
 * entirely in code: a left sidebar of category and tool buttons, and a right area with a header
 * (title, search box, close) above a scrolling stack of setting cards. The card builders read each
 * value through a getter. They write through a setter that updates a field and calls
 * SavePersonalizationSettings, and they register a repaint action in refreshAllSettingPills so
 * that resets and accent changes can repaint every card at once. Cards are grouped into sections
 * by the order in which they are appended to the stack. The selected sidebar category and the
 * search query then decide which groups are visible. State shared between handlers lives in
 * captured locals, one-element arrays and a SettingsDialogState object that receives controls and
 * callbacks as they are built. ShowDialog blocks until the window closes, and closing restores the
 * previous controller handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using WF = System.Windows.Forms;

namespace LorvaRen
{
    public partial class NexusWindow : Window
    {
        /// <summary>
        /// The whole dialog is rebuilt on every call and nothing is cached between openings, so
        /// each card reads the current field values at the moment it is constructed.
        /// </summary>
        void OpenSettingsDialog()
        {
            // Each visible label is passed to StoreL as five variants, always in the same order
            // throughout this method, so a new label needs all five in that order. The fixed
            // 900x620 size with NoResize leaves 684 px beside the 216 px sidebar.
            var dlg = new Window
            {
                Title = StoreL("KairoBox Ayarlar & Fərdiləşdirmə", "KairoBox Settings & Personalization", "KairoBox Ayarlar & Kişiselleştirme", "Настройки и персонализация KairoBox", "Ajustes y Personalización de KairoBox"),
                Width = 900, Height = 620,
                WindowStyle = WindowStyle.None,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize,
                Background = new SolidColorBrush(Color.FromArgb(255, 7, 9, 14)),
                Foreground = Brushes.White,
                FontFamily = FontBody
            };
            // ctx collects controls and callbacks step by step below. Each ctx field is assigned
            // just before the line that subscribes or calls the ctx member that uses it.
            var ctx = new SettingsDialogState { owner = this, dlg = dlg };

            // This 1 px frame is the only window edge, because WindowStyle.None draws no system
            // border.
            var outerBorder = new Border { BorderBrush = new SolidColorBrush(Color.FromArgb(255, 30, 38, 54)), BorderThickness = new Thickness(1), Padding = new Thickness(0) };
            var dualGrid = new Grid();
            // The sidebar column has a fixed width of 216 px, and the content column takes the
            // remaining star share.
            dualGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(216) });
            dualGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Only the right edge has a border thickness, so the sidebar and the content area are
            // divided by a single vertical line.
            var sideBorder = new Border { Background = Brushes.Black, BorderBrush = new SolidColorBrush(Color.FromArgb(255, 24, 30, 42)), BorderThickness = new Thickness(0, 0, 1, 0), Padding = new Thickness(14, 18, 14, 16) };
            var sideGrid = new Grid();
            // Row 0 (Auto) takes the SETTINGS heading, which is added without Grid.SetRow and so
            // defaults to row 0. Row 1 (Star) takes the scrolling menu.
            sideGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            sideGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            sideBorder.Child = sideGrid;
            Grid.SetColumn(sideBorder, 0);
            dualGrid.Children.Add(sideBorder);

            // Row 0 holds the header panel and row 1 the ScrollViewer, so only the card list
            // scrolls and the header stays fixed.
            Grid mainArea = new Grid { Margin = new Thickness(24, 18, 22, 18) };
            mainArea.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mainArea.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(mainArea, 1);
            dualGrid.Children.Add(mainArea);
            
            // Content panel
            var headerPanel = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            // Clicking the header starts a drag, because the window has no system title bar
            // (WindowStyle.None).
            headerPanel.MouseLeftButtonDown += (s, e) => { if (e.ButtonState == MouseButtonState.Pressed) dlg.DragMove(); };
            
            var titleTxt = new TextBlock { FontFamily = FontDisplay, Text = StoreL("Ayarlar & Fərdiləşdirmə", "Settings & Personalization", "Ayarlar & Kişiselleştirme", "Настройки и персонализация", "Ajustes y Personalización"), FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
            
            // The close control is a Border rather than a Button, so it reacts only to mouse input
            // and never takes keyboard focus. The keyboard closes the dialog through the Escape
            // handling below.
            var closeBtn = new Border {
                Width = 30, Height = 30, CornerRadius = new CornerRadius(6),
                Background = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
                Cursor = Cursors.Hand
            };
            closeBtn.Child = new TextBlock { FontFamily = new FontFamily("Segoe MDL2 Assets"), Text = "\uE8BB", FontSize = 11, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // The dialog closes on mouse down, not on release.
            closeBtn.MouseLeftButtonDown += (s, e) => dlg.Close();
            DockPanel.SetDock(closeBtn, Dock.Right);
            headerPanel.Children.Add(closeBtn);

            // ── Search Bar ──
            var tbSetSearch = new TextBox { Background = Brushes.Transparent, Foreground = Brushes.White, CaretBrush = Brushes.White, BorderThickness = new Thickness(0), VerticalContentAlignment = VerticalAlignment.Center, FontSize = 12 };
            // IsHitTestVisible = false lets clicks pass through the hint to the TextBox stacked in
            // the same grid cell.
            var setSearchHint = new TextBlock { Text = StoreL("Ayar axtar... (Ctrl+F)", "Search settings... (Ctrl+F)", "Ayar ara... (Ctrl+F)", "Поиск настроек... (Ctrl+F)", "Buscar ajustes... (Ctrl+F)"), Foreground = new SolidColorBrush(Color.FromArgb(255, 118, 134, 162)), FontSize = 11.5, IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center };
            // The clear glyph starts collapsed. The TextChanged handler shows it only while the
            // trimmed query is non-empty.
            var btnClearSetSearch = new TextBlock { FontFamily = new FontFamily("Segoe MDL2 Assets"), Text = "\uE711", FontSize = 9.5, Foreground = new SolidColorBrush(Color.FromArgb(255, 150, 166, 194)), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0), Cursor = Cursors.Hand, Visibility = Visibility.Collapsed };
            // Setting the text to empty raises TextChanged, which hides the glyph and hands
            // visibility back to the category filter. Marking the event handled stops it from
            // bubbling on to the search pill's own mouse handler.
            btnClearSetSearch.MouseLeftButtonDown += (s, e) => { tbSetSearch.Text = ""; e.Handled = true; };
            
            // There are three columns: the magnifier glyph (Auto), the hint and text box overlay
            // (Star) and the clear glyph (Auto).
            var searchInnerGrid = new Grid();
            searchInnerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            searchInnerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            searchInnerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            
            var searchGlass = new TextBlock { FontFamily = new FontFamily("Segoe MDL2 Assets"), Text = "\uE721", FontSize = 11, Foreground = new SolidColorBrush(Color.FromArgb(255, 130, 148, 178)), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 7, 0) };
            Grid.SetColumn(searchGlass, 0);
            searchInnerGrid.Children.Add(searchGlass);
            
            // The hint and the TextBox share one cell. The hint is added first, so the transparent
            // TextBox draws over it and receives the clicks.
            var searchOverlayGrid = new Grid { VerticalAlignment = VerticalAlignment.Center };
            searchOverlayGrid.Children.Add(setSearchHint);
            searchOverlayGrid.Children.Add(tbSetSearch);
            Grid.SetColumn(searchOverlayGrid, 1);
            searchInnerGrid.Children.Add(searchOverlayGrid);
            
            Grid.SetColumn(btnClearSetSearch, 2);
            searchInnerGrid.Children.Add(btnClearSetSearch);
            
            // The fixed 225 px width keeps the search pill from growing with its text. Docked
            // right in the header, it sits just left of the close button.
            var setSearchWrap = new Border {
                Width = 225, Height = 30, CornerRadius = new CornerRadius(7),
                Margin = new Thickness(12, 0, 10, 0), Padding = new Thickness(10, 0, 9, 0),
                Background = new SolidColorBrush(Color.FromArgb(255, 14, 19, 30)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(52, 255, 255, 255)),
                BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center,
                Child = searchInnerGrid
            };
            // A click anywhere on the search pill focuses the TextBox, except a click on the clear
            // glyph. That click must reach the glyph's own handler, which empties the text.
            setSearchWrap.MouseLeftButtonDown += (s, e) => {
                // The comparison is by reference against the glyph itself, so the check only holds
                // when the glyph is the element that was hit.
                if (e.OriginalSource != btnClearSetSearch) { tbSetSearch.Focus(); e.Handled = true; }
            };
            // The hint is set to Hidden rather than Collapsed, so the overlay grid keeps its
            // height while the hint is invisible.
            tbSetSearch.GotFocus += (s, e) => { setSearchWrap.BorderBrush = accent; setSearchWrap.Background = new SolidColorBrush(Color.FromArgb(255, 18, 24, 38)); setSearchHint.Visibility = Visibility.Hidden; };
            // The hint comes back only when the raw text is empty. Text made only of spaces keeps
            // the hint hidden, even though the search treats it as an empty query.
            tbSetSearch.LostFocus += (s, e) => { setSearchWrap.BorderBrush = new SolidColorBrush(Color.FromArgb(52, 255, 255, 255)); setSearchWrap.Background = new SolidColorBrush(Color.FromArgb(255, 14, 19, 30)); if (string.IsNullOrEmpty(tbSetSearch.Text)) setSearchHint.Visibility = Visibility.Visible; };
            // Right-docked children stack from the right edge in the order they are added, so the
            // close button ends up outermost and the search pill sits to its left.
            DockPanel.SetDock(setSearchWrap, Dock.Right);
            headerPanel.Children.Add(setSearchWrap);

            // In a DockPanel the last child fills the remaining space. The title is therefore
            // added after the right-docked close button and search box, so that it takes what
            // space is left.
            headerPanel.Children.Add(titleTxt);
            Grid.SetRow(headerPanel, 0);
            mainArea.Children.Add(headerPanel);

            // sp receives every section header and card in creation order. The child indices of sp
            // are what syncNewToSection later uses to assign elements to sections.
            var sp = new StackPanel();
            
            // The no-match text starts collapsed. Both the empty-query path of the search and
            // selectCategory collapse it again.
            var txtNoSetMatch = new TextBlock { Text = StoreL("Uyğun ayar tapılmadı", "No matching settings found", "Eşleşen ayar bulunamadı", "Подходящие настройки не найдены", "No se encontraron ajustes"), Foreground = new SolidColorBrush(Color.FromArgb(255, 134, 150, 178)), FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 36, 0, 20), Visibility = Visibility.Collapsed };
            
            // Only vertical scrolling is enabled, so cards are laid out at the viewport width and
            // rely on wrapping panels for narrow content.
            var sv = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = sp };
            ApplyModernScrollBarStyle(sv, true);
            Grid.SetRow(sv, 1);
            mainArea.Children.Add(sv);

            // This is declared as null first so the lambda can call itself recursively. It walks
            // the visual tree, not the logical tree, so it only finds text in elements that have
            // already been templated and rendered.
            Action<DependencyObject, StringBuilder> collectTxt = null;
            collectTxt = (obj, sb) => {
                // A TextBlock still has its text appended after this branch, and its visual
                // children are walked too. A CheckBox contributes its Content string; if the
                // content is not a string, that is whatever ToString returns.
                if (obj is TextBlock tb) sb.Append(tb.Text + " ");
                else if (obj is CheckBox cb) sb.Append(cb.Content?.ToString() + " ");
                // Collapsed elements stay in the visual tree, so a hidden card's own TextBlocks
                // are still visited and can match a query.
                int count = VisualTreeHelper.GetChildrenCount(obj);
                for (int i = 0; i < count; i++) collectTxt(VisualTreeHelper.GetChild(obj, i), sb);
            };
            // The search controls, the card list and the text walker are handed to ctx before the
            // TextChanged handler below starts forwarding queries to ctx.OnSearchTextChanged.
            ctx.tbSetSearch = tbSetSearch; ctx.setSearchHint = setSearchHint; ctx.btnClearSetSearch = btnClearSetSearch; ctx.setSearchWrap = setSearchWrap; ctx.sp = sp; ctx.txtNoSetMatch = txtNoSetMatch; ctx.sv = sv; ctx.collectTxt = collectTxt;

            // This is declared here so the search handler can capture it, and it is assigned only
            // after every section exists. Until then the null check below skips it.
            Action applyCatFilter = null;
            // A non-empty query overrides the category filter. Every card of sp is matched against
            // the concatenated text of its TextBlocks and CheckBoxes (ctx.OnSearchTextChanged), and
            // a section header stays only while its section has hits. Clearing the query hands
            // visibility back to applyCatFilter. The match is a case-insensitive substring test,
            // so "sound" matches "Startup Boot Sound".
            tbSetSearch.TextChanged += (s, e) => {
                // The query is trimmed and lower-cased before matching. For example, "  Sound "
                // becomes "sound", and whitespace-only input counts as empty.
                string q = tbSetSearch.Text.Trim().ToLower();
                // The glyph follows the trimmed query, so typing only spaces keeps it hidden.
                btnClearSetSearch.Visibility = string.IsNullOrEmpty(q) ? Visibility.Collapsed : Visibility.Visible;
                if (string.IsNullOrEmpty(q))
                {
                    // With an empty query the no-match message is hidden, and visibility returns
                    // to whatever the active category allows.
                    txtNoSetMatch.Visibility = Visibility.Collapsed;
                    if (applyCatFilter != null) applyCatFilter();
                    return;
                }
                // A non-empty query goes to ctx, which receives the original sender and event
                // arguments.
                ctx.OnSearchTextChanged(s, e);
            };

            // PreviewKeyDown tunnels, so Escape and Ctrl+F work even while a TextBox has focus.
            // Escape first clears a non-empty query and closes the dialog only when the query is
            // empty. The KeyDown handler near the end only sees keys that were not handled here.
            dlg.PreviewKeyDown += (s, e) => {
                ctx.OnDialogKeyDown(s, e);
                if (!e.Handled && e.Key == Key.Escape) { dlg.Close(); e.Handled = true; }
            };

            // Each setting card is assigned to a section by its index in sp.Children.
            // sectionGroups[i] lists every element of the i-th addSection call, including its
            // header. The sidebar category index maps to that section index, so the five category
            // buttons rely on the four addSection calls appearing in this exact order.
            var sectionGroups = new List<List<UIElement>>();
            // These are one-element arrays rather than plain locals so that every lambda below
            // reads and writes the same shared cell. The -1 means no section has been opened yet,
            // which makes syncNewToSection a no-op until the first addSection.
            var activeSecRef = new int[] { -1 };
            // activeCatIdx starts at 0 and is written only by selectCategory. The keyboard and
            // controller handlers read it to step between categories 0 and 4.
            var activeCatIdx = new int[] { 0 };
            applyCatFilter = null;
            Action<string> addSection = null;
            // lastCount is the index of the first child of sp that has not yet been assigned to a
            // section. Everything added between two addSection calls lands in the earlier section.
            int lastCount = 0;
            // This moves every child added since the last sync into the currently open section. It
            // must run before a new section opens, and once more after the last card (line 1227),
            // or the trailing cards would belong to no section and never hide.
            Action syncNewToSection = () => {
                // Until the first addSection there is no group to fill, so any children already in
                // sp stay unassigned and lastCount does not move.
                if (activeSecRef[0] < 0) return;
                while (lastCount < sp.Children.Count) {
                    // Children are moved strictly in order from lastCount onward, so each element
                    // of sp lands in exactly one group, namely the one open when it was added.
                    sectionGroups[activeSecRef[0]].Add(sp.Children[lastCount]);
                    lastCount++;
                }
            };

            // The sync has to come first so that cards added before this header stay in the
            // previous section. The header TextBlock added here becomes the first element of the
            // new section, because the next sync picks it up.
            addSection = (title) => {
                // Trace: the first call finds activeSecRef at -1, so the sync does nothing. Group
                // 0 is created, and the header becomes sp child 0. The second call then moves
                // children 0..n-1 (that header and its cards) into group 0 before it opens group
                // 1.
                syncNewToSection();
                sectionGroups.Add(new List<UIElement>());
                // The new group is always the last entry of sectionGroups, so section indices
                // follow call order: 0, 1, 2, 3.
                activeSecRef[0] = sectionGroups.Count - 1;
                sp.Children.Add(new TextBlock { FontFamily = FontDisplay, Text = title, Foreground = new SolidColorBrush(Color.FromArgb(255, 136, 152, 178)), FontSize = 11, FontWeight = FontWeights.Bold, Margin = new Thickness(2, 10, 0, 8) });
            };

            // --- Interactive Glassmorphism Setting Widgets ---
            var refreshAllSettingPills = new List<Action>();
            // This builds a small clickable chip. It reads the accent brushes when it is built and
            // on hover, so chips created before an accent change keep their icon colour until they
            // are rebuilt. The click fires on mouse-up.
            Func<string, string, Action, Border> makeGlassChip = (icon, label, onClick) => {
                // Every chip gets a 4 px left margin by default. Callers that place chips side by
                // side override it with 6 or 8 px.
                var border = new Border { CornerRadius = new CornerRadius(7), Background = new SolidColorBrush(Color.FromArgb(255, 24, 30, 44)), BorderBrush = new SolidColorBrush(Color.FromArgb(65, 255, 255, 255)), BorderThickness = new Thickness(1), Cursor = Cursors.Hand, Padding = new Thickness(11, 0, 11, 0), Margin = new Thickness(4, 0, 0, 0) };
                var stack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                // The icon takes the accent brush when the chip is built, which is why later
                // accent changes leave it unchanged.
                var ic = new TextBlock { FontFamily = FontFluent, Text = icon, FontSize = 11, Foreground = accent, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0) };
                var txt = new TextBlock { Text = label, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromArgb(255, 210, 222, 244)), VerticalAlignment = VerticalAlignment.Center };
                stack.Children.Add(ic); stack.Children.Add(txt);
                border.Child = stack;
                // The brush is copied into a new SolidColorBrush, so the hover border does not
                // share a brush instance that may be frozen or replaced. This cast assumes accent
                // is a SolidColorBrush.
                border.MouseEnter += (s, e) => { border.Background = accentSoft; border.BorderBrush = new SolidColorBrush(((SolidColorBrush)accent).Color); };
                // Leaving the chip restores the fixed idle colours, not the accent, so a chip
                // never keeps its hover look.
                border.MouseLeave += (s, e) => { border.Background = new SolidColorBrush(Color.FromArgb(255, 24, 30, 44)); border.BorderBrush = new SolidColorBrush(Color.FromArgb(65, 255, 255, 255)); };
                // The click runs on button release over the chip, and the handler does not check
                // where the press started.
                border.MouseLeftButtonUp += (s, e) => { onClick(); };
                return border;
            };

            // This adds an On/Off card. getOn is the source of truth, and the pill flips whatever
            // it reports, not its own painted state. paintToggle is registered globally so that
            // accent or state changes elsewhere repaint it. If extra is given, it sits left of the
            // pill with an 8px gap.
            Action<string, string, Func<bool>, Action<bool>, UIElement> addSettingToggle = (title, sub, getOn, onToggle, extra) => {
                // This card style (a gradient, a faint border and a bottom margin of 8) is
                // repeated literally in every card builder and hand-built card, so a change to the
                // look must be made in each copy.
                var card = new Border
                {
                    CornerRadius = new CornerRadius(10),
                    Background = new LinearGradientBrush(Color.FromArgb(255, 19, 25, 38), Color.FromArgb(255, 14, 19, 30), new Point(0, 0), new Point(0, 1)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(44, 255, 255, 255)),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(15, 10, 15, 10),
                    Margin = new Thickness(0, 0, 4, 8)
                };

                var dock = new DockPanel();
                var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                // extra is added before the pill, so it sits left of the pill inside the
                // right-docked action row.
                if (extra != null) actions.Children.Add(extra);

                var togglePill = new Border { MinWidth = 64, Height = 30, CornerRadius = new CornerRadius(7), BorderThickness = new Thickness(1), Cursor = Cursors.Hand, Padding = new Thickness(12, 0, 12, 0), Margin = new Thickness(extra != null ? 8 : 0, 0, 0, 0) };
                var toggleTxt = new TextBlock { FontFamily = FontDisplay, FontSize = 11.5, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                togglePill.Child = toggleTxt;
                Action paintToggle = () => {
                    // The painted state always comes from getOn, so two pills bound to the same
                    // field stay in agreement after any repaint.
                    bool en = getOn();
                    togglePill.Background = en ? accentSoft : new SolidColorBrush(Color.FromArgb(255, 24, 30, 44));
                    togglePill.BorderBrush = en ? accent : new SolidColorBrush(Color.FromArgb(65, 255, 255, 255));
                    // The On and Off texts are looked up again on every paint.
                    toggleTxt.Text = en ? StoreL("Aktif", "On", "Aktif", "Вкл", "Activo") : StoreL("Sönülü", "Off", "Kapalı", "Выкл", "No");
                    toggleTxt.Foreground = en ? Brushes.White : new SolidColorBrush(Color.FromArgb(255, 136, 152, 178));
                };
                togglePill.MouseLeftButtonUp += (s, e) => {
                    // The pill is repainted after onToggle, so it reflects the stored value even
                    // if the handler refused or changed the new state.
                    onToggle(!getOn());
                    paintToggle();
                };
                // The first paint happens at construction, so the pill shows the stored value
                // before the dialog appears.
                paintToggle();
                // The registered repaint lets resets, accent changes and chip rows elsewhere
                // repaint this pill through one loop.
                refreshAllSettingPills.Add(paintToggle);
                actions.Children.Add(togglePill);
                // Docking the actions to the right and adding the text column last makes the text
                // column fill the remaining width, where its subtitle can wrap.
                DockPanel.SetDock(actions, Dock.Right);
                dock.Children.Add(actions);

                var textCol = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
                textCol.Children.Add(new TextBlock { FontFamily = FontDisplay, Text = title, FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Brushes.White });
                textCol.Children.Add(new TextBlock { Text = sub, FontSize = 11, Foreground = new SolidColorBrush(Color.FromArgb(255, 134, 150, 178)), Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap });
                dock.Children.Add(textCol);
                card.Child = dock;
                // The card is appended to sp and therefore joins whichever section is open at the
                // next sync.
                sp.Children.Add(card);
            };

            // This adds a multiple-choice card. getIdx returns the active option index, and -1 (no
            // option matches the stored value) leaves every pill unhighlighted. If customCard is
            // given, no pills are built and that element is docked right instead; options and
            // getIdx are then ignored.
            Action<string, string, string[], Func<int>, Action<int>, UIElement> addSettingOptions = (title, sub, options, getIdx, onSet, customCard) => {
                var card = new Border
                {
                    CornerRadius = new CornerRadius(10),
                    Background = new LinearGradientBrush(Color.FromArgb(255, 19, 25, 38), Color.FromArgb(255, 14, 19, 30), new Point(0, 0), new Point(0, 1)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(44, 255, 255, 255)),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(15, 10, 15, 10),
                    Margin = new Thickness(0, 0, 4, 8)
                };

                var dock = new DockPanel();

                // Build pills container
                var pillsWrap = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
                // allOptionPills keeps the same order as options, so a pill's list position is its
                // option index.
                var allOptionPills = new List<Border>();

                // Apply function: update all pills
                Action<int> applyOption = (idx) => {
                    // onSet runs first, and then the clicked index is highlighted directly rather
                    // than re-read through getIdx.
                    onSet(idx);
                    for (int i = 0; i < allOptionPills.Count; i++) {
                        var p = allOptionPills[i];
                        // The cast relies on each pill's Child being the TextBlock assigned when
                        // the pill is built.
                        var pTxt = (TextBlock)p.Child;
                        if (i == idx) {
                            p.Background = accentSoft;
                            p.BorderBrush = accent;
                            p.BorderThickness = new Thickness(1.5);
                            pTxt.Foreground = Brushes.White;
                        } else {
                            p.Background = new SolidColorBrush(Color.FromArgb(255, 12, 18, 30));
                            p.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 12, 18, 30));
                            p.BorderThickness = new Thickness(1);
                            pTxt.Foreground = new SolidColorBrush(Color.FromArgb(255, 118, 134, 162));
                        }
                    }
                };
                // Unlike applyOption, this re-reads getIdx, so it reflects changes made by other
                // cards, resets or the stored settings.
                Action refreshOptions = () => {
                    // Re-sync pills to latest active state (e.g. after reset or language switch)
                    for (int i = 0; i < allOptionPills.Count; i++) {
                        var p = allOptionPills[i];
                        var pTxt = (TextBlock)p.Child;
                        // getIdx is called once per pill. With -1, or with any value outside
                        // 0..Count-1, no pill matches and every pill is painted idle.
                        if (i == getIdx()) {
                            p.Background = accentSoft;
                            p.BorderBrush = accent;
                            p.BorderThickness = new Thickness(1.5);
                            pTxt.Foreground = Brushes.White;
                        } else {
                            p.Background = new SolidColorBrush(Color.FromArgb(255, 12, 18, 30));
                            p.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 12, 18, 30));
                            p.BorderThickness = new Thickness(1);
                            pTxt.Foreground = new SolidColorBrush(Color.FromArgb(255, 118, 134, 162));
                        }
                    }
                };

                // Pills are built only when no custom element is supplied. Every addSettingOptions
                // call in this method passes null.
                if (customCard == null) {
                    for (int i = 0; i < options.Length; i++) {
                        // The loop index is copied per iteration, so each click closure captures
                        // its own option index.
                        int capIdx = i;
                        // CornerRadius 18 on a pill with 7 px vertical padding gives the rounded
                        // capsule shape.
                        var pill = new Border
                        {
                            CornerRadius = new CornerRadius(18),
                            Padding = new Thickness(16, 7, 16, 7),
                            Margin = new Thickness(0, 0, 7, 7),
                            BorderThickness = new Thickness(1),
                            Cursor = Cursors.Hand
                        };
                        var pTxt = new TextBlock { Text = options[capIdx], FontSize = 11.5, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
                        pill.Child = pTxt;
                        // The shadow is applied after applyOption, so the click feedback appears
                        // even when onSet left the value unchanged.
                        pill.MouseLeftButtonUp += (s, e) => {
                            try {
                                applyOption(capIdx);
                                // This flashes an accent shadow on the card for 450 ms as click
                                // feedback. The timer stops itself on its first tick, so it fires
                                // once. Exceptions from onSet or the effect are swallowed here.
                                card.Effect = new DropShadowEffect { Color = accentColor, BlurRadius = 15, ShadowDepth = 2, Opacity = 0.22 };
                                var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
                                // The timer is captured by its own Tick handler, which stops it
                                // and removes the effect. Each click creates a new timer.
                                timer.Tick += (s2, e2) => { timer.Stop(); card.Effect = null; };
                                timer.Start();
                            } catch { }
                        };
                        allOptionPills.Add(pill);
                        pillsWrap.Children.Add(pill);
                    }
                    // The top margin separates the pill row from the subtitle in the text column,
                    // where the pills are placed below.
                    pillsWrap.Margin = new Thickness(0, 6, 0, 0);
                    // This paints the initial selection from stored state before the card is
                    // shown.
                    refreshOptions();
                    // The refresh is registered so that reset buttons and accent changes elsewhere
                    // repaint this card's pills.
                    refreshAllSettingPills.Add(refreshOptions);
                } else {
                    // A custom element would take the right-docked slot that the action row uses
                    // on other cards.
                    DockPanel.SetDock(customCard, Dock.Right);
                    dock.Children.Add(customCard);
                }

                var textCol = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                textCol.Children.Add(new TextBlock { FontFamily = FontDisplay, Text = title, FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Brushes.White });
                textCol.Children.Add(new TextBlock { Text = sub, FontSize = 11, Foreground = new SolidColorBrush(Color.FromArgb(255, 134, 150, 178)), Margin = new Thickness(0, 2, 0, 0) });
                // The pills go inside the text column, under the title and subtitle, rather than
                // in a right-side action area.
                if (customCard == null) textCol.Children.Add(pillsWrap);

                dock.Children.Add(textCol);
                card.Child = dock;
                sp.Children.Add(card);
            };

            // offLabel supplies the first option of the backdrop card, which matches the Off text
            // used by the toggles.
            string offLabel = StoreL("Sönülü", "Off", "Kapalı", "Выкл", "No");

            // This is section 0 and corresponds to sidebar category 0. Everything up to the next
            // addSection call belongs to it.
            addSection(StoreL("Açılış Ekranı & PlayStation Menyu Səsləri", "Boot Screen & PlayStation Menu Audio", "Açılış Ekranı & PlayStation Menü Sesleri", "Экран запуска и звуки меню PlayStation", "Pantalla de Inicio y Sonidos PlayStation"));
            // The chip receives ctx.ShowBootSplash as a method group, so the preview runs directly
            // from ctx.
            var btnPreviewBoot = makeGlassChip("\uE890", StoreL("Önizlə", "Preview", "Önizle", "Тест", "Probar"), ctx.ShowBootSplash);
            // The setter stores the flag and saves at once. There is no separate apply step, so
            // each click is persisted immediately.
            addSettingToggle(StoreL("Açılış Ekranı (Boot Splash)", "Cinematic Boot Screen", "Açılış Ekranı (Boot Splash)", "Анимация запуска", "Pantalla de Inicio"), StoreL("Tətbiq açılarkən konsol loqosu və salamlama animasiyası", "Console emblem & greeting animation on app startup", "Uygulama açılırken konsol logosu ve karşılama animasyonu", "Анимация логотипа и приветствия при запуске", "Animación del logotipo al iniciar la app"), () => bootSplashEnabled, (v) => {
                bootSplashEnabled = v;
                SavePersonalizationSettings();
            }, btnPreviewBoot);

            // The chip only plays a preview. It does not change bootSoundEnabled, which the toggle
            // next to it controls.
            var btnPlayChime = makeGlassChip("\uE768", StoreL("Dinlə", "Play", "Dinle", "Звук", "Oír"), () => PreviewBootSound());
            addSettingToggle(StoreL("Açılış Səsi (Boot Chime)", "Startup Boot Sound", "Açılış Sesi (Boot Chime)", "Звук запуска консоли", "Sonido de Inicio"), StoreL("PlayStation tipli stereo harmonik açılış melodiyası", "PlayStation-style stereo harmonic startup chime", "PlayStation tarzı stereo harmonik açılış melodisi", "Стерео-мелодия запуска в стиле PlayStation", "Melodía estéreo estilo PlayStation al iniciar"), () => bootSoundEnabled, (v) => {
                bootSoundEnabled = v;
                SavePersonalizationSettings();
            }, btnPlayChime);

            // Chosen media is copied into a per-kind library folder, and the returned copy's path
            // is what gets stored. Choosing the same file again therefore goes through
            // CopyToMediaLibrary each time.
            Func<string, string, string> copyToMediaLibrary = (sourcePath, kind) => CopyToMediaLibrary(sourcePath, kind);
            // This rebuilds the chip row of saved files for one media kind (ctx.soundsChoose):
            // clicking a chip stores that path, its ✕ deletes the file, and a current file from
            // outside the library is copied in first.
            Action<string, WrapPanel, Func<string>, Action<string>> refreshMediaChips = ctx.soundsChoose;
            // These helpers go to ctx before any picker flow or chip row that depends on them is
            // wired or run below.
            ctx.copyToMediaLibrary = copyToMediaLibrary; ctx.refreshMediaChips = refreshMediaChips; ctx.refreshAllSettingPills = refreshAllSettingPills; ctx.makeGlassChip = makeGlassChip;

            // --- Custom Startup Sound ---
            var bootSfxCard = new Border
            {
                CornerRadius = new CornerRadius(10),
                Background = new LinearGradientBrush(Color.FromArgb(255, 19, 25, 38), Color.FromArgb(255, 14, 19, 30), new Point(0, 0), new Point(0, 1)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(44, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(15, 10, 15, 10),
                Margin = new Thickness(0, 0, 4, 8)
            };
            var bootSfxDock = new DockPanel();
            // The custom file name is shown only when the stored path is non-blank and the file
            // still exists. A path to a deleted file falls back to the built-in text.
            Func<string> getBootSfxSubText = () => !string.IsNullOrWhiteSpace(customBootSoundPath) && File.Exists(customBootSoundPath) ? Path.GetFileName(customBootSoundPath) : StoreL("Daxili PS5 açılış səsi aktivdir • Öz MP3/WAV səsinizi seçə bilərsiniz", "Built-in PS5 chime • Pick your own MP3/WAV", "Dahili PS5 açılış sesi aktif • Kendi MP3/WAV sesinizi seçin", "Встроенный звук • Выберите свой MP3/WAV", "Sonido integrado • Elige tu MP3/WAV");
            var bootSfxSub = new TextBlock
            {
                Text = getBootSfxSubText(),
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromArgb(255, 134, 150, 178)),
                Margin = new Thickness(0, 2, 0, 0)
            };
            // ctx receives the getter together with the TextBlock, so a picker flow can recompute
            // the subtitle after it changes the path.
            ctx.getBootSfxSubText = getBootSfxSubText; ctx.bootSfxSub = bootSfxSub;
            // The chips are added left to right in the order Choose, Stop, Default, with 6 px gaps
            // after the first.
            var bootSfxActions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The picked sound is refused when it cannot be read or is 0.05 s or shorter; an
            // accepted one turns the boot sound on and is previewed.
            bootSfxActions.Children.Add(makeGlassChip("\uE8D6", StoreL("Səs Seç", "Choose", "Ses Seç", "Выбрать", "Elegir"), ctx.openCustomBootSoundPickerFlow));
            // Stop only halts a running preview and changes no setting.
            var btnStopBootSfx = makeGlassChip("\uE71A", StoreL("Dayandır", "Stop", "Durdur", "Стоп", "Detener"), () => StopBootSoundPreview());
            btnStopBootSfx.Margin = new Thickness(6, 0, 0, 0);
            bootSfxActions.Children.Add(btnStopBootSfx);
            var btnResetBootSfx = makeGlassChip("\uE711", StoreL("Sıfırla", "Default", "Sıfırla", "Сброс", "Restablecer"), () => {
                // An empty string means "use the built-in sound". Every subtitle check treats a
                // blank path as the default.
                customBootSoundPath = "";
                SavePersonalizationSettings();
                bootSfxSub.Text = getBootSfxSubText();
                // After a reset every registered refresh runs, including the saved-file chip rows,
                // so the row that marks the active file updates as well.
                foreach (var a in refreshAllSettingPills) a();
            });
            btnResetBootSfx.Margin = new Thickness(6, 0, 0, 0);
            bootSfxActions.Children.Add(btnResetBootSfx);
            DockPanel.SetDock(bootSfxActions, Dock.Right);
            bootSfxDock.Children.Add(bootSfxActions);

            var bootSfxTextCol = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            bootSfxTextCol.Children.Add(new TextBlock { FontFamily = FontDisplay, Text = StoreL("Özəl Açılış Səsi", "Custom Startup Sound", "Özel Açılış Sesi", "Свой звук запуска", "Sonido de Inicio Propio"), FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Brushes.White });
            bootSfxTextCol.Children.Add(bootSfxSub);
            bootSfxDock.Children.Add(bootSfxTextCol);

            // The row is filled by ctx.bootSfxPopulateSaved, which is handed this panel through
            // ctx.bootSfxSavedWrap.
            var bootSfxSavedWrap = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            ctx.bootSfxSavedWrap = bootSfxSavedWrap;
            // The populate action is registered for later refreshes and also run once now, so
            // saved files appear as soon as the card is shown.
            Action refreshBootSfxChips = ctx.bootSfxPopulateSaved;
            refreshAllSettingPills.Add(refreshBootSfxChips);
            refreshBootSfxChips();
            var bootSfxStack = new StackPanel();
            bootSfxStack.Children.Add(bootSfxDock);
            bootSfxStack.Children.Add(bootSfxSavedWrap);
            bootSfxCard.Child = bootSfxStack;
            // This hand-built card goes straight into sp, so it joins section 0 exactly like the
            // cards from the builders.
            sp.Children.Add(bootSfxCard);

            // The pill index maps one-to-one to this array, so the labels must stay in the same
            // order. A stored value that is not one of these presets leaves no pill highlighted.
            var bootLimitPresets = new int[] { 3, 6, 10, 15, 30, 60 };
            // The option index and the preset table must keep the same order. For example, index 2
            // selects 10 seconds.
            addSettingOptions(StoreL("Açılış Səsi Limiti", "Startup Sound Limit", "Açılış Sesi Limiti", "Лимит звука запуска", "Límite de Sonido"), StoreL("Açılış ekranı və səs limiti (saniyə)", "Boot splash and sound duration limit (seconds)", "Açılış ekranı ve ses sınırı (saniye)", "Длительность заставки и звука (секунды)", "Límite de pantalla y sonido (segundos)"), new string[] { "3s", "6s", "10s", "15s", "30s", "60s" }, () => Array.IndexOf(bootLimitPresets, customBootSoundLimitSeconds), (v) => {
                // Trace: a click on "15s" gives v = 3, and bootLimitPresets[3] stores 15. An index
                // outside the table changes nothing, although the settings are still saved.
                if (v >= 0 && v < bootLimitPresets.Length) customBootSoundLimitSeconds = bootLimitPresets[v];
                SavePersonalizationSettings();
            }, null);

            // Index 0 means stop and 1 means continue. The getter maps the stored flag back to 0
            // or 1, so one pill is always highlighted.
            addSettingOptions(StoreL("Limitə Çatanda", "When Limit Reached", "Limite Ulaşınca", "По достижении лимита", "Al alcanzar el límite"), StoreL("Qoyulan limitə çatanda mahnı dayansın yoxsa oxumağa davam etsin", "Stop the music at the limit or let it continue playing", "Belirlenen limite ulaşınca şarkı dursun mu devam mı etsin", "Остановить музыку на лимите или продолжить воспроизведение", "Detener la música al llegar al límite o continuar"), new string[] { StoreL("Dayansın", "Stop", "Dursun", "Остановить", "Detener"), StoreL("Davam etsin", "Continue", "Devam etsin", "Продолжить", "Continuar") }, () => customBootSoundContinueAfterLimit ? 1 : 0, (v) => {
                customBootSoundContinueAfterLimit = v == 1;
                SavePersonalizationSettings();
            }, null);

            // This uses the same 0 = stop, 1 = continue mapping, applied to skipping the boot
            // screen instead of reaching the limit.
            addSettingOptions(StoreL("Açılışı Keçəndə", "When Skipping Boot", "Açılışı Geçince", "При пропуске заставки", "Al omitir el inicio"), StoreL("Açılış ekranına basıb keçdikdə mahnı dayansın yoxsa davam etsin", "Stop the music or keep playing when clicking/skipping the boot screen", "Açılış ekranına basıp geçince şarkı dursun mu devam mı etsin", "Остановить музыку или продолжить при пропуске заставки", "Detener la música o continuar al omitir la pantalla de inicio"), new string[] { StoreL("Dayansın", "Stop", "Dursun", "Остановить", "Detener"), StoreL("Davam etsin", "Continue", "Devam etsin", "Продолжить", "Continuar") }, () => customBootSoundContinueOnSkip ? 1 : 0, (v) => {
                customBootSoundContinueOnSkip = v == 1;
                SavePersonalizationSettings();
            }, null);

            // --- Custom Startup Video ---
            var bootVidCard = new Border
            {
                CornerRadius = new CornerRadius(10),
                Background = new LinearGradientBrush(Color.FromArgb(255, 19, 25, 38), Color.FromArgb(255, 14, 19, 30), new Point(0, 0), new Point(0, 1)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(44, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(15, 10, 15, 10),
                Margin = new Thickness(0, 0, 4, 8)
            };
            var bootVidDock = new DockPanel();
            // The video subtitle is computed inline, not through a getter. The reset button below
            // writes the built-in text directly instead of recomputing it.
            var bootVidSub = new TextBlock
            {
                Text = !string.IsNullOrWhiteSpace(customBootVideoPath) && File.Exists(customBootVideoPath) ? Path.GetFileName(customBootVideoPath) + "  •  " + StoreL("Maks. 1 dəq (60s)", "Max 1 min (60s)", "Maks. 1 dk (60sn)", "Макс. 1 мин (60с)", "Máx. 1 min (60s)") : StoreL("Daxili PS5 animasiyası aktivdir • Öz açılış videonuzu seçə bilərsiniz (maks. 1 dəq)", "Built-in PS5 splash • Pick your own MP4/WMV/MOV/AVI (max 1 min)", "Dahili PS5 açılışı aktif • Kendi videonuzu seçin (maks. 1 dk)", "Встроенная заставка • Выберите своё видео (макс. 1 мин)", "Intro integrada • Elige tu video (máx. 1 min)"),
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromArgb(255, 134, 150, 178)),
                Margin = new Thickness(0, 2, 0, 0)
            };
            // ctx receives the subtitle so that the video picker flow can write the chosen file's
            // name into it.
            ctx.bootVidSub = bootVidSub;
            var bootVidActions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // A video that probes longer than 60 s is refused. An accepted one clears the startup
            // image, turns the splash on and previews it.
            bootVidActions.Children.Add(makeGlassChip("\uE714", StoreL("Video Seç", "Choose Video", "Video Seç", "Выбрать видео", "Elegir Video"), ctx.openCustomBootVideoPickerFlow));
            // Clearing the video path does not touch the image path. Only the pickers clear the
            // other kind of media.
            var btnResetBootVid = makeGlassChip("\uE711", StoreL("Sıfırla", "Default", "Sıfırla", "Сброс", "Restablecer"), () => {
                customBootVideoPath = "";
                SavePersonalizationSettings();
                bootVidSub.Text = StoreL("Daxili PS5 animasiyası aktivdir • Öz açılış videonuzu seçə bilərsiniz (maks. 1 dəq)", "Built-in PS5 splash • Pick your own MP4/WMV/MOV/AVI (max 1 min)", "Dahili PS5 açılışı aktif • Kendi videonuzu seçin (maks. 1 dk)", "Встроенная заставка • Выберите своё видео (макс. 1 мин)", "Intro integrada • Elige tu video (máx. 1 min)");
                foreach (var a in refreshAllSettingPills) a();
            });
            btnResetBootVid.Margin = new Thickness(6, 0, 0, 0);
            bootVidActions.Children.Add(btnResetBootVid);
            DockPanel.SetDock(bootVidActions, Dock.Right);
            bootVidDock.Children.Add(bootVidActions);

            var bootVidTextCol = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            bootVidTextCol.Children.Add(new TextBlock { FontFamily = FontDisplay, Text = StoreL("Özəl Açılış Videosu (Maks. 1 dəq)", "Custom Startup Video (Max 1 min)", "Özel Açılış Videosu (Maks. 1 dk)", "Своё видео запуска (Макс. 1 мин)", "Video de Inicio Propio (Máx. 1 min)"), FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Brushes.White });
            bootVidTextCol.Children.Add(bootVidSub);
            bootVidDock.Children.Add(bootVidTextCol);

            var bootVidSavedWrap = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            // The chip's setter writes the file name without checking that the file exists. Chips
            // come only from the library listing; deleting the active chip restores the built-in
            // splash.
            ctx.bootVidSavedWrap = bootVidSavedWrap;
            // As with the sound card, the chip row is registered for refreshes and filled once
            // straight away.
            Action refreshBootVidChips = ctx.bootVidPopulateSaved;
            refreshAllSettingPills.Add(refreshBootVidChips);
            refreshBootVidChips();
            var bootVidStack = new StackPanel();
            bootVidStack.Children.Add(bootVidDock);
            bootVidStack.Children.Add(bootVidSavedWrap);
            bootVidCard.Child = bootVidStack;
            sp.Children.Add(bootVidCard);

            // --- Custom Startup Image ---
            var bootImgCard = new Border
            {
                CornerRadius = new CornerRadius(10),
                Background = new LinearGradientBrush(Color.FromArgb(255, 19, 25, 38), Color.FromArgb(255, 14, 19, 30), new Point(0, 0), new Point(0, 1)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(44, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(15, 10, 15, 10),
                Margin = new Thickness(0, 0, 4, 8)
            };
            var bootImgDock = new DockPanel();
            // Like the sound subtitle, this checks both a non-blank path and an existing file, and
            // otherwise falls back to the built-in text.
            Func<string> getBootImgSubText = () => !string.IsNullOrWhiteSpace(customBootImagePath) && File.Exists(customBootImagePath) ? Path.GetFileName(customBootImagePath) : StoreL("Daxili açılış fonu aktivdir • Öz PNG/JPG şəklinizi seçə bilərsiniz", "Built-in boot backdrop • Pick your own PNG/JPG", "Dahili açılış arka planı aktif • Kendi PNG/JPG görselinizi seçin", "Встроенный фон заставки • Выберите своё PNG/JPG", "Fondo integrado • Elige tu PNG/JPG");
            var bootImgSub = new TextBlock
            {
                Text = getBootImgSubText(),
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromArgb(255, 134, 150, 178)),
                Margin = new Thickness(0, 2, 0, 0)
            };
            // The image picker flow in ctx uses this getter and this TextBlock to refresh the
            // subtitle after a selection.
            ctx.getBootImgSubText = getBootImgSubText; ctx.bootImgSub = bootImgSub;
            var bootImgActions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Picking an image clears the startup video, turns the splash on and previews it.
            bootImgActions.Children.Add(makeGlassChip("\uEB9F", StoreL("Şəkil Seç", "Choose Image", "Görsel Seç", "Выбрать фото", "Elegir Imagen"), ctx.openCustomBootImagePickerFlow));
            // The reset empties only the image path, saves it, and refreshes the subtitle and
            // every registered card.
            var btnResetBootImg = makeGlassChip("\uE711", StoreL("Sıfırla", "Default", "Sıfırla", "Сброс", "Restablecer"), () => {
                customBootImagePath = "";
                SavePersonalizationSettings();
                bootImgSub.Text = getBootImgSubText();
                foreach (var a in refreshAllSettingPills) a();
            });
            btnResetBootImg.Margin = new Thickness(6, 0, 0, 0);
            bootImgActions.Children.Add(btnResetBootImg);
            DockPanel.SetDock(bootImgActions, Dock.Right);
            bootImgDock.Children.Add(bootImgActions);

            var bootImgTextCol = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            bootImgTextCol.Children.Add(new TextBlock { FontFamily = FontDisplay, Text = StoreL("Özəl Açılış Şəkli", "Custom Startup Image", "Özel Açılış Görseli", "Своё изображение запуска", "Imagen de Inicio Propia"), FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Brushes.White });
            bootImgTextCol.Children.Add(bootImgSub);
            bootImgDock.Children.Add(bootImgTextCol);

            var bootImgSavedWrap = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            ctx.bootImgSavedWrap = bootImgSavedWrap;
            Action refreshBootImgChips = ctx.bootImgPopulateSaved;
            refreshAllSettingPills.Add(refreshBootImgChips);
            refreshBootImgChips();
            var bootImgStack = new StackPanel();
            bootImgStack.Children.Add(bootImgDock);
            bootImgStack.Children.Add(bootImgSavedWrap);
            bootImgCard.Child = bootImgStack;
            sp.Children.Add(bootImgCard);

            // Index 1 means muted. The flag is written as v == 1, so any other index stores "with
            // sound".
            addSettingOptions(StoreL("Açılış Videosu Səsi", "Startup Video Audio", "Açılış Videosu Sesi", "Звук видео запуска", "Audio del Video de Inicio"), StoreL("Özəl açılış videosu səsli yoxsa səssiz açılsın", "Play custom startup video with sound or muted", "Özel açılış videosu sesli mi sessiz mi açılsın", "Воспроизводить видео запуска со звуком или без звука", "Reproducir video de inicio con sonido o silenciado"), new string[] { StoreL("Səsli", "With Sound", "Sesli", "Со звуком", "Con sonido"), StoreL("Səssiz", "Muted", "Sessiz", "Без звука", "Silenciado") }, () => customBootVideoMuted ? 1 : 0, (v) => {
                customBootVideoMuted = v == 1;
                SavePersonalizationSettings();
            }, null);

            // Both the getter and the setter are method groups on the window, so the index mapping
            // for the song is handled there, not here.
            addSettingOptions(StoreL("Açılış Mahnısı Səsi", "Startup Song Audio", "Açılış Şarkısı Sesi", "Звук песни запуска", "Audio de Canción de Inicio"), StoreL("Özəl açılış mahnısı səsli yoxsa səssiz açılsın", "Play custom startup song with sound or muted", "Özel açılış şarkısı sesli mi sessiz mi açılsın", "Воспроизводить музыку запуска со звуком или без звука", "Reproducir canción de inicio con sonido o silenciada"), new string[] { StoreL("Səsli", "With Sound", "Sesli", "Со звуком", "Con sonido"), StoreL("Səssiz", "Muted", "Sessiz", "Без звука", "Silenciado") }, GetBootSoundMutedIndex, SetBootSoundMutedIndex, null);

            addSettingToggle(StoreL("Menyu Səsləri (UI SFX)", "Menu Navigation Sounds", "Menü Sesleri (UI SFX)", "Звуки навигации меню", "Sonidos de Menú"), StoreL("Oyun kartı, tab dəyişmə, açılış və geri dönüş səsləri", "Soft glass clicks on game select, tabs, confirm & back", "Kart seçimi, sekme geçişi, onay ve geri sesleri", "Мягкие звуки при выборе игр, вкладок и кнопок", "Sonidos suaves al navegar por juegos y pestañas"), () => menuSfxEnabled, (v) => {
                // The menu sound flag is stored and saved at once, in the same way as the other
                // toggles.
                menuSfxEnabled = v;
                SavePersonalizationSettings();
            }, null);

            // This builds a reusable picker card for one short UI sound kind. applyPath stores and
            // saves the path, then updates the subtitle; a blank or missing file shows sub.
            // refreshPicker re-reads getPath, so it also catches changes made elsewhere, and it is
            // registered in refreshAllSettingPills.
            Action<string, string, string, Func<string>, Action<string>, Action> addSoundPicker = (title, sub, kind, getPath, setPath, preview) => {
                // Each call builds an independent card with its own subtitle, chip row and refresh
                // action, all captured per call.
                var card = new Border
                {
                    CornerRadius = new CornerRadius(10),
                    Background = new LinearGradientBrush(Color.FromArgb(255, 19, 25, 38), Color.FromArgb(255, 14, 19, 30), new Point(0, 0), new Point(0, 1)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(44, 255, 255, 255)),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(15, 10, 15, 10),
                    Margin = new Thickness(0, 0, 4, 8)
                };
                var dock = new DockPanel();
                // The subtitle text is first set by the refreshPicker call near the end of this
                // builder.
                var subTxt = new TextBlock { FontSize = 11, Foreground = new SolidColorBrush(Color.FromArgb(255, 134, 150, 178)), Margin = new Thickness(0, 2, 0, 0) };
                var savedWrap = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };

                // applyPath is the setter given both to the chip row and to the card state, so
                // chip clicks and the Choose flow update the subtitle in the same way.
                Action<string> applyPath = (path) => {
                    setPath(path);
                    SavePersonalizationSettings();
                    // Trace: for an existing path ending in "click.wav" the subtitle becomes
                    // "click.wav". For an empty path, or a file that has been removed, the card's
                    // default subtitle is shown.
                    subTxt.Text = !string.IsNullOrWhiteSpace(path) && File.Exists(path) ? Path.GetFileName(path) : sub;
                };
                Action refreshPicker = () => {
                    string cur = getPath();
                    subTxt.Text = !string.IsNullOrWhiteSpace(cur) && File.Exists(cur) ? Path.GetFileName(cur) : sub;
                    // The chip row is rebuilt from the media library for this kind, with applyPath
                    // as the setter that a chip click uses.
                    refreshMediaChips(kind, savedWrap, getPath, applyPath);
                };

                // The card's Choose refuses sounds longer than 1.5 s; Default previews the built-in one.
                var cardCtx = new SoundCardState { settings = ctx, cardTitle = title, defaultSub = sub, saveBaseName = kind, setPath = applyPath, previewAct = preview, cSub = subTxt };
                var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                // After the Choose flow returns, the card refreshes from getPath, so it shows
                // whatever path was finally stored.
                actions.Children.Add(makeGlassChip("\uE8D6", StoreL("Səs Seç", "Choose", "Ses Seç", "Выбрать", "Elegir"), () => {
                    cardCtx.ChooseSound();
                    refreshPicker();
                }));
                // Play calls the preview passed in by the caller and changes no setting.
                var previewChip = makeGlassChip("\uE768", StoreL("Dinlə", "Play", "Dinle", "Звук", "Oír"), preview);
                previewChip.Margin = new Thickness(6, 0, 0, 0);
                actions.Children.Add(previewChip);
                // After the reset the card refreshes again from getPath, so both the subtitle and
                // the chip row follow the path the reset stored.
                var resetChip = makeGlassChip("\uE711", StoreL("Sıfırla", "Default", "Sıfırla", "Сброс", "Restablecer"), () => {
                    cardCtx.ResetSound();
                    refreshPicker();
                });
                resetChip.Margin = new Thickness(6, 0, 0, 0);
                actions.Children.Add(resetChip);
                DockPanel.SetDock(actions, Dock.Right);
                dock.Children.Add(actions);

                var textCol = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                textCol.Children.Add(new TextBlock { FontFamily = FontDisplay, Text = title, FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Brushes.White });
                textCol.Children.Add(subTxt);
                dock.Children.Add(textCol);

                refreshAllSettingPills.Add(refreshPicker);
                // The first refresh fills the subtitle and the chip row before the card is added
                // to sp.
                refreshPicker();

                var stack = new StackPanel();
                stack.Children.Add(dock);
                stack.Children.Add(savedWrap);
                card.Child = stack;
                sp.Children.Add(card);
            };

            // The kind string "custom_click_sfx" labels this sound in both the media library and
            // the card state. The setter only assigns the field, and applyPath adds the save and
            // the subtitle update.
            addSoundPicker(StoreL("Özəl Düymə / Klik Səsi (Maks. 1.5 san)", "Custom Button Click Sound (Max 1.5s)", "Özel Tuş / Tık Sesi (Maks. 1.5sn)", "Свой звук клика кнопок (Макс. 1.5с)", "Sonido de Botones Propio (Máx. 1.5s)"), StoreL("Daxili şüşə klik səsi • Öz qısa MP3/WAV klik səsinizi seçin", "Built-in glass click • Pick your own short MP3/WAV click", "Dahili cam tık sesi • Kendi kısa MP3/WAV sesinizi seçin", "Встроенный клик • Выберите свой короткий MP3/WAV", "Clic integrado • Elige tu MP3/WAV corto"), "custom_click_sfx", () => customClickSoundPath, (path) => { customClickSoundPath = path; }, () => PreviewClickSound());
            // This is the same builder used for the tab-switch sound, with its own kind label,
            // field and preview.
            addSoundPicker(StoreL("Özəl Tab Keçid Səsi — L1/R1 (Maks. 1.5 san)", "Custom Tab Switch Sound — L1/R1 (Max 1.5s)", "Özel Sekme Geçiş Sesi — L1/R1 (Maks. 1.5sn)", "Свой звук вкладок — L1/R1 (Макс. 1.5с)", "Sonido de Pestañas — L1/R1 (Máx. 1.5s)"), StoreL("Daxili kristal tab səsi • Öz qısa MP3/WAV səsinizi seçin", "Built-in crystal tab tone • Pick your own short MP3/WAV", "Dahili kristal sekme sesi • Kendi kısa MP3/WAV sesinizi seçin", "Встроенный звук вкладок • Выберите свой короткий MP3/WAV", "Tono cristal integrado • Elige tu MP3/WAV corto"), "custom_tab_sfx", () => customTabSoundPath, (path) => { customTabSoundPath = path; }, () => PreviewTabSound());

            // This is parallel to the labels 0%/30%/65%/95%. The getter searches its own identical
            // literal array, so both arrays must be changed together.
            var volSteps = new int[] { 0, 30, 65, 95 };
            // Trace: a stored sfxVolumePercent of 65 gives index 2, so the "65%" pill is lit. A
            // stored 50 gives -1, so no pill is lit until one is clicked.
            addSettingOptions(StoreL("Menyu Səs Səviyyəsi", "UI Sound Volume", "Menü Ses Seviyesi", "Громкость звуков меню", "Volumen de Interfaz"), StoreL("Açılış və menyu səslərinin gücü (oyun səsindən müstəqil)", "Volume for startup & menu SFX (independent of game audio)", "Açılış ve menü seslerinin şiddeti", "Громкость интерфейса (отдельно от игр)", "Volumen de inicio y menú"), new string[] { "0%", "30%", "65%", "95%" }, () => Array.IndexOf(new[] { 0, 30, 65, 95 }, sfxVolumePercent), (v) => {
                // The index guard prevents an out-of-range lookup. The settings are still saved
                // whatever index arrives.
                if (v >= 0 && v < volSteps.Length) sfxVolumePercent = volSteps[v];
                SavePersonalizationSettings();
            }, null);

            // This is section 1 and corresponds to sidebar category 1.
            addSection(StoreL("Görünüş & Fərdiləşdirmə", "Appearance & Personalization", "Görünüm & Kişiselleştirme", "Внешний вид и персонализация", "Apariencia y Personalización"));

            addSettingOptions(StoreL("İnterfeys Teması", "Interface Theme", "Arayüz Teması", "Тема интерфейса", "Tema de Interfaz"), StoreL("OLED Qaranlıq və ya Açıq rejim", "OLED Dark or Light mode", "OLED Karanlık veya Açık mod", "Тёмная OLED или светлая тема", "Modo Oscuro OLED o Claro"), new string[] { StoreL("Açıq", "Light", "Açık", "Светлая", "Claro"), StoreL("OLED Qaranlıq", "OLED Dark", "OLED Koyu", "OLED Тёмная", "OLED Oscuro") }, () => isDarkMode ? 1 : 0, (v) => {
                // ToggleDarkTheme flips the mode, so it is called only when the requested mode
                // differs from the current one. Calling it unconditionally would invert the mode
                // on every click, including a click on the already active pill.
                if ((v == 1) != isDarkMode) ToggleDarkTheme();
                // The settings are saved after the possible theme switch, so the stored mode
                // matches the mode now shown.
                SavePersonalizationSettings();
            }, null);

            // --- Accent Color ---
            var accentCard = new Border
            {
                CornerRadius = new CornerRadius(10),
                Background = new LinearGradientBrush(Color.FromArgb(255, 19, 25, 38), Color.FromArgb(255, 14, 19, 30), new Point(0, 0), new Point(0, 1)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(44, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(15, 10, 15, 10),
                Margin = new Thickness(0, 0, 4, 8)
            };
            var accentDock = new DockPanel();
            // swatchRow holds the five preset rings followed by the hex box, and it is docked to
            // the right of the card.
            var swatchRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Item1 is the code stored in accentPreset, Item2 the tooltip, Item3 the base
            // colour and Item4 the lighter colour. The swatch gradient runs from Item4 to Item3.
            var presets = new Tuple<string, string, Color, Color>[]
            {
                Tuple.Create("COBALT", "PS5 Blue", Color.FromArgb(255, 0, 112, 209), Color.FromArgb(255, 72, 184, 255)),
                Tuple.Create("CRIMSON", "Crimson", Color.FromArgb(255, 224, 28, 56), Color.FromArgb(255, 255, 96, 118)),
                Tuple.Create("EMERALD", "Emerald", Color.FromArgb(255, 12, 158, 104), Color.FromArgb(255, 64, 232, 168)),
                Tuple.Create("VIOLET", "Violet", Color.FromArgb(255, 124, 68, 240), Color.FromArgb(255, 184, 140, 255)),
                Tuple.Create("AMBER", "Amber", Color.FromArgb(255, 218, 130, 14), Color.FromArgb(255, 255, 198, 66))
            };
            // swRings keeps the preset order, so ring i corresponds to presets[i].
            var swRings = new List<Border>();
            // A preset ring is highlighted only when no custom hex is set. Once a hex accent is
            // active, no preset shows as selected even if its code is still stored.
            Action paintSwatches = () => {
                // The loop is bounded by both counts, so it cannot go past either the rings or the
                // preset table.
                for (int i = 0; i < swRings.Count && i < presets.Length; i++) {
                    bool isActive = string.IsNullOrWhiteSpace(customAccentHex) && presets[i].Item1 == accentPreset;
                    swRings[i].BorderBrush = isActive ? Brushes.White : Brushes.Transparent;
                }
            };
            foreach (var preset in presets)
            {
                // The preset code is copied per iteration, so each ring's click handler stores its
                // own code.
                string capCode = preset.Item1;
                var swatchDot = new Border
                {
                    Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
                    Background = new LinearGradientBrush(preset.Item4, preset.Item3, new Point(0.2, 0), new Point(0.8, 1)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(70, 255, 255, 255)),
                    BorderThickness = new Thickness(1)
                };
                // The sizes nest: 30 px minus a 2 px border and 2 px padding on each side leaves
                // 22 px, the size of the dot. The ring's transparent or white border is what marks
                // the selection.
                var swatchRing = new Border
                {
                    Width = 30, Height = 30, CornerRadius = new CornerRadius(15),
                    Padding = new Thickness(2), Margin = new Thickness(6, 0, 0, 0),
                    Background = new SolidColorBrush(Color.FromArgb(255, 10, 14, 24)),
                    BorderThickness = new Thickness(2),
                    Cursor = Cursors.Hand,
                    ToolTip = preset.Item2,
                    Child = swatchDot
                };
                swatchRing.MouseLeftButtonUp += (s, e) => {
                    // The code is stored first. The custom hex is then cleared, so the stored code
                    // becomes the active accent.
                    accentPreset = capCode;
                    // Choosing a preset clears the custom hex, so the preset wins at the next load
                    // and paintSwatches can highlight it.
                    customAccentHex = "";
                    // The theme brushes are refreshed first, and then the navigation tabs and the
                    // game shelf are rebuilt.
                    ApplyThemeBrushes(); RebuildNavTabs(); RebuildGameShelf();
                    SavePersonalizationSettings();
                    paintSwatches();
                    // The repaint loop re-runs every pill painter, and those painters read accent
                    // and accentSoft, so toggles and options take on the new colour.
                    foreach (var a in refreshAllSettingPills) a();
                };
                swRings.Add(swatchRing);
                swatchRow.Children.Add(swatchRing);
            }
            // The first paint marks the stored preset, unless a custom hex is active.
            paintSwatches();

            // MaxLength 7 fits "#RRGGBB". The box starts as "#" when no custom colour is stored.
            var tbHex = new TextBox { Text = string.IsNullOrWhiteSpace(customAccentHex) ? "#" : customAccentHex, Background = Brushes.Transparent, Foreground = Brushes.White, CaretBrush = Brushes.White, BorderThickness = new Thickness(0), FontFamily = new FontFamily("Consolas"), FontSize = 11.5, VerticalContentAlignment = VerticalAlignment.Center, MaxLength = 7 };
            var hexWrap = new Border { Width = 78, Height = 28, CornerRadius = new CornerRadius(7), Margin = new Thickness(10, 0, 0, 0),
                Background = new SolidColorBrush(Color.FromArgb(255, 9, 13, 22)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(55, 255, 255, 255)),
                BorderThickness = new Thickness(1), Padding = new Thickness(7, 0, 7, 0),
                ToolTip = StoreL("Özəl HEX rəng (məs. #00D4FF)", "Custom HEX color (e.g. #00D4FF)", "Özel HEX renk (örn. #00D4FF)", "Свой HEX цвет (напр. #00D4FF)", "Color HEX personalizado (ej. #00D4FF)"),
                Child = tbHex
            };
            // The colour is applied once the text parses as six hex digits, with or without "#"
            // (ctx.onHexTextChanged). It is stored as "#RRGGBB", the accent becomes CUSTOM, and the
            // theme, tabs, shelf, swatches and pills are repainted. Partial input is ignored while
            // typing.
            ctx.tbHex = tbHex; ctx.hexWrap = hexWrap; ctx.paintSwatches = paintSwatches;
            // The handler is subscribed after the initial Text is set, so building the box does
            // not apply or save a colour.
            tbHex.TextChanged += ctx.onHexTextChanged;
            swatchRow.Children.Add(hexWrap);
            DockPanel.SetDock(swatchRow, Dock.Right);
            accentDock.Children.Add(swatchRow);
            var accentTextCol = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            accentTextCol.Children.Add(new TextBlock { FontFamily = FontDisplay, Text = StoreL("Vurğu Rəngi (Accent Color)", "Accent Color", "Vurgu Rengi", "Акцентный цвет", "Color de Acento"), FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Brushes.White });
            accentTextCol.Children.Add(new TextBlock { Text = StoreL("Açılış parıltısı, aktiv tablar və vurğu elementləri", "Boot glow, active console tabs & highlights", "Açılış parıltısı, aktif sekmeler ve vurgular", "Свечение запуска, вкладки и акценты", "Brillo de inicio, pestañas y detalles"), FontSize = 11, Foreground = new SolidColorBrush(Color.FromArgb(255, 134, 150, 178)), Margin = new Thickness(0, 2, 0, 0) });
            accentDock.Children.Add(accentTextCol);
            accentCard.Child = accentDock;
            // The accent card joins section 1 at the next sync.
            sp.Children.Add(accentCard);

            // The option index is stored directly as backdropOpacityLevel, which ApplyThemeBrushes
            // applies. wpLabels is indexed with it, so WP_BG_LABELS must have at least three
            // entries.
            addSettingOptions(StoreL("Arxa Plan İşıqlandırması (Backdrop)", "Game Backdrop Ambience", "Arka Plan Parlaklığı", "Фоновая подсветка игр", "Ambiente de Fondo"), StoreL("Seçilmiş oyunun arxa plan şəklinin görünmə intensivliyi", "Background artwork intensity on the showcase card", "Seçili oyunun arka plan görsel yoğunluğu", "Интенсивность фоновой обложки на витрине", "Intensidad de la carátula de fondo"), new string[] { offLabel, StoreL("Yumşaq", "Balanced", "Dengeli", "Мягкий", "Suave"), StoreL("Güclü", "Rich", "Güçlü", "Яркий", "Intenso") }, () => backdropOpacityLevel, (v) => {
                // The index is stored as backdropOpacityLevel and saved before the brushes are
                // re-applied.
                backdropOpacityLevel = v;
                SavePersonalizationSettings();
                ApplyThemeBrushes();
                string[] wpLabels = StoreState.L4("WP_BG_LABELS");
                // Trace: choosing the third pill gives v = 2, so the toast shows wpLabels[2] after
                // "Backdrop: ".
                ShowPs5Toast("Backdrop: " + wpLabels[backdropOpacityLevel], StoreL("Ambiente dəyişdirildi", "Atmosphere updated", "Atmosfer güncellendi", "Атмосфера обновлена", "Ambiente actualizado"));
            }, null);

            // The toast reuses the shared On and Off labels, accQualOn and accQualOff.
            addSettingToggle(StoreL("4:3 Konsol Çərçivəsi (Bezel)", "4:3 Console Bezel Frame", "4:3 Konsol Çerçevesi (Bezel)", "Рамка консоли 4:3 (Bezel)", "Marco de Consola 4:3 (Bezel)"), StoreL("4:3 retro oyunlarda yan boşluqlarda konsola uyğun çərçivə (0% CPU)", "Console-branded matte frame on 4:3 retro games (0% CPU cost)", "4:3 retro oyunlarda yan boşluklarda konsol çerçevesi", "Стильная рамка консоли для игр 4:3 (0% CPU)", "Marco de consola para juegos retro 4:3 (0% CPU)"), () => consoleBezelEnabled, (v) => {
                consoleBezelEnabled = v;
                SavePersonalizationSettings();
                ShowPs5Toast("4:3 Bezel", v ? accQualOn : accQualOff);
            }, null);

            // The flag is saved before the presence is refreshed, and the toast shows the shared
            // On or Off label.
            addSettingToggle("Discord Rich Presence", StoreL("Discord profilində hansı konsolda hansı oyunu oynadığını canlı göstər", "Show active game & console live on your Discord profile (0% idle CPU)", "Discord profilinde aktif oyun ve konsolu canlı göster", "Показывать текущую игру и консоль в профиле Discord", "Mostrar juego y consola en tu perfil de Discord"), () => discordRpcEnabled, (v) => {
                discordRpcEnabled = v;
                // Saving hands the flag to DiscordRpc; the presence is then set for the current
                // view, or cleared when turned off.
                SavePersonalizationSettings();
                UpdateDiscordPresenceForCurrentState();
                ShowPs5Toast("Discord Rich Presence", v ? accQualOn : accQualOff);
            }, null);

            // The replay flag is stored and saved, and a toast confirms it. Nothing else here
            // starts or stops capture.
            addSettingToggle(StoreL("PS5 Share — Son 15 Saniyə Klipi (Alt+F12)", "PS5 Share — 15s Instant Replay (Alt+F12)", "PS5 Share — Son 15sn Klip (Alt+F12)", "PS5 Share — Повтор 15 сек (Alt+F12)", "PS5 Share — Clip 15s (Alt+F12)"), StoreL("Oyun zamanı son 15 saniyəni RAM-da saxlayır (~5 MB, 0% boş CPU)", "Buffers last 15s in RAM during gameplay (~5 MB, 0% idle CPU)", "Oyun sırasında son 15 saniyeyi RAM'de tutar (~5 MB)", "Хранит последние 15 сек игры в RAM (~5 МБ, 0% простоя)", "Guarda los últimos 15s en RAM (~5 MB, 0% en reposo)"), () => instantReplayEnabled, (v) => {
                instantReplayEnabled = v;
                // Saving hands the flag to the capture engine, which buffers frames only while it
                // is on.
                SavePersonalizationSettings();
                ShowPs5Toast("PS5 Share Instant Replay", v ? accQualOn : accQualOff);
            }, null);
            
            // --- Oyunçu Profil Adı ---
            var dnOuterBorder = new Border {
                CornerRadius = new CornerRadius(10),
                Background = new LinearGradientBrush(Color.FromArgb(255, 19, 25, 38), Color.FromArgb(255, 14, 19, 30), new Point(0, 0), new Point(0, 1)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(44, 255, 255, 255)),
                BorderThickness = new Thickness(1), Padding = new Thickness(15, 10, 15, 10), Margin = new Thickness(0, 0, 4, 8)
            };
            var nameDock = new DockPanel();
            
            // A null display name becomes an empty box. The name handler is subscribed only
            // afterwards, so this initial text is not saved again.
            var tbUser = new TextBox { Text = userDisplayName ?? "", Background = Brushes.Transparent, Foreground = Brushes.White, CaretBrush = Brushes.White, BorderThickness = new Thickness(0), VerticalContentAlignment = VerticalAlignment.Center, FontSize = 12.5 };
            // This is declared before the name box's handler so that the handler can call the
            // gate, which is assigned later once the voice card exists. The null check covers text
            // changes that happen before that.
            Action syncVoiceGreetGate = null;
            // Every keystroke trims, stores and saves the name and refreshes the profile badge,
            // then re-evaluates whether the voice greeting may be toggled.
            tbUser.TextChanged += ctx.onUserNameTextChanged;
            
            var tbWrap = new Border {
                Width = 210, Height = 32, CornerRadius = new CornerRadius(7),
                Background = new SolidColorBrush(Color.FromArgb(255, 9, 13, 22)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(55, 255, 255, 255)),
                BorderThickness = new Thickness(1), Padding = new Thickness(10, 0, 10, 0),
                Child = tbUser
            };
            // Focusing the name box gives it the accent border, like the search pill.
            tbUser.GotFocus += (s, e) => { tbWrap.BorderBrush = accent; tbWrap.Background = new SolidColorBrush(Color.FromArgb(255, 18, 24, 38)); };
            tbUser.LostFocus += (s, e) => { tbWrap.BorderBrush = new SolidColorBrush(Color.FromArgb(55, 255, 255, 255)); tbWrap.Background = new SolidColorBrush(Color.FromArgb(255, 9, 13, 22)); };
            // Leaving the box also prepares the spoken greeting for the new name.
            ctx.tbUser = tbUser; ctx.tbWrap = tbWrap;
            // LostFocus now has two handlers, which run in subscription order: the style restore
            // above first, then ctx.onUserNameLostFocus.
            tbUser.LostFocus += ctx.onUserNameLostFocus;
            DockPanel.SetDock(tbWrap, Dock.Right);
            nameDock.Children.Add(tbWrap);
            
            var dnTextCol = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            dnTextCol.Children.Add(new TextBlock { FontFamily = FontDisplay, Text = StoreL("İstifadəçi Adı (Açılış Salamlaması)", "Player Name (Boot Greeting)", "Oyuncu Adı (Açılış Selamı)", "Имя игрока (приветствие)", "Nombre de Jugador (Saludo)"), FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Brushes.White });
            dnTextCol.Children.Add(new TextBlock { Text = StoreL("Açılış ekranında 'Xoş gəldin, ...' kimi göstərilir", "Shown as 'Welcome back, ...' on the boot screen", "Açılış ekranında 'Hoş geldin, ...' olarak gösterilir", "Показывается на экране запуска", "Se muestra en la pantalla de inicio"), FontSize = 11, Foreground = new SolidColorBrush(Color.FromArgb(255, 134, 150, 178)), Margin = new Thickness(0, 2, 0, 0) });
            nameDock.Children.Add(dnTextCol);
            
            dnOuterBorder.Child = nameDock;
            sp.Children.Add(dnOuterBorder);

            var voiceGreetCard = new Border
            {
                CornerRadius = new CornerRadius(10),
                Background = new LinearGradientBrush(Color.FromArgb(255, 19, 25, 38), Color.FromArgb(255, 14, 19, 30), new Point(0, 0), new Point(0, 1)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(44, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(15, 10, 15, 10),
                Margin = new Thickness(0, 0, 4, 8)
            };
            var voiceGreetDock = new DockPanel();
            var voiceGreetSub = new TextBlock
            {
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromArgb(255, 134, 150, 178)),
                Margin = new Thickness(0, 2, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };

            var vgTogglesBlock = new StackPanel {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The gender pill has a fixed 30 px height and an 8 px right gap before the Test chip.
            // Its label is written by the ctx painter.
            var vgGenderPill = new Border { Height = 30, CornerRadius = new CornerRadius(7),
                Background = new SolidColorBrush(Color.FromArgb(255, 24, 30, 44)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(65, 255, 255, 255)), BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand, Padding = new Thickness(10, 0, 10, 0), Margin = new Thickness(0, 0, 8, 0)
            };
            var vgGenderTxt = new TextBlock { FontFamily = FontDisplay, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromArgb(255, 210, 222, 244)), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            vgGenderPill.Child = vgGenderTxt;
            // The voice cycles through the three personas (bootVoiceGender 0..2), and the greeting
            // is spoken in the new voice.
            ctx.vgGenderTxt = vgGenderTxt;
            // The painter is kept both locally and in ctx and run once, so the pill shows the
            // stored voice before any click.
            Action paintVgGender = ctx.paintVoiceGender;
            ctx.paintVgGender = paintVgGender;
            paintVgGender();
            vgGenderPill.MouseLeftButtonUp += ctx.onVoiceGenderClick;
            vgTogglesBlock.Children.Add(vgGenderPill);
            // The Test chip passes true to TrySpeakStartupVoiceGreeting, which is how this chip
            // asks for the greeting to be spoken on demand.
            var vgSpeedGlassBtn = makeGlassChip("\uE767", StoreL("Dinlə", "Test", "Dinle", "Тест", "Probar"), () => TrySpeakStartupVoiceGreeting(true));
            vgSpeedGlassBtn.Margin = new Thickness(0, 0, 8, 0);
            vgTogglesBlock.Children.Add(vgSpeedGlassBtn);

            var vgTogglePill = new Border { MinWidth = 64, Height = 30, CornerRadius = new CornerRadius(7), BorderThickness = new Thickness(1), Cursor = Cursors.Hand, Padding = new Thickness(12, 0, 12, 0) };
            var vgToggleTxt = new TextBlock { FontFamily = FontDisplay, FontSize = 11.5, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            vgTogglePill.Child = vgToggleTxt;
            Action paintVgToggle = () => {
                bool en = bootVoiceGreetingEnabled;
                // These colours are fixed values rather than the accent brushes, and this painter
                // is not registered in refreshAllSettingPills, so accent changes do not repaint
                // it.
                vgTogglePill.Background = new SolidColorBrush(en ? Color.FromArgb(129, 0, 134, 183) : Color.FromArgb(255, 24, 30, 44));
                vgTogglePill.BorderBrush = new SolidColorBrush(en ? Color.FromArgb(255, 0, 134, 183) : Color.FromArgb(65, 255, 255, 255));
                vgToggleTxt.Text = en ? StoreL("Aktif", "On", "Aktif", "Вкл", "Activo") : StoreL("Sönülü", "Off", "Kapalı", "Выкл", "No");
                vgToggleTxt.Foreground = new SolidColorBrush(en ? Colors.White : Color.FromArgb(255, 136, 152, 178));
            };
            // The gate disables the whole card when there is no name, so the pill takes no clicks
            // then; the Opacity check is a second guard against toggling the greeting without one.
            vgTogglePill.MouseLeftButtonUp += (s, e) => {
                if (vgTogglePill.Opacity < 0.5) return;
                // The flag is flipped directly, not through a getter, then saved and repainted,
                // and a toast states the new state.
                bootVoiceGreetingEnabled = !bootVoiceGreetingEnabled;
                SavePersonalizationSettings();
                paintVgToggle();
                ShowPs5Toast(StoreL("Səsli Açılış", "Voice Boot", "Sesli Açılış", "Голос при запуске", "Inicio con voz"), bootVoiceGreetingEnabled ? StoreL("Səsli salamlama aktivdir", "Voice ON", "Sesli etkin", "Голос ВКЛ", "Voz ON") : StoreL("Səsli salamlama sönülüdür", "Voice OFF", "Sesli kapalı", "Голос ВЫКЛ", "Voz OFF"));
            };
            vgTogglesBlock.Children.Add(vgTogglePill);
            DockPanel.SetDock(vgTogglesBlock, Dock.Right);
            voiceGreetDock.Children.Add(vgTogglesBlock);
            
            var vgTextCol = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            vgTextCol.Children.Add(new TextBlock { FontFamily = FontDisplay, Text = StoreL("Səsli Açılış Salamlaması", "Startup Voice Greeting", "Sesli Açılış Karşılaması", "Голосовое приветствие", "Saludo de Voz al Iniciar"), FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Brushes.White });
            vgTextCol.Children.Add(voiceGreetSub);
            voiceGreetDock.Children.Add(vgTextCol);
            
            voiceGreetCard.Child = voiceGreetDock;
            sp.Children.Add(voiceGreetCard);
            
            // The voice greeting card is usable only while the name, as it will be spoken, is not
            // blank. Without one the card is dimmed and disabled, and the subtitle says how to
            // unlock it; with one it shows the greeting sentence.
            ctx.voiceGreetCard = voiceGreetCard; ctx.voiceGreetSub = voiceGreetSub; ctx.paintVgToggle = paintVgToggle;
            // The gate comes from ctx, is stored back into ctx, and is assigned to the local that
            // the name handler refers to.
            syncVoiceGreetGate = ctx.syncVoiceGreetCard;
            ctx.syncVoiceGreetGate = syncVoiceGreetGate;
            // This first run sets the card's enabled state and subtitle to match the current name
            // before the dialog opens.
            syncVoiceGreetGate();

            // --- App Lock Control Panel ---
            var lockCard = new Border
            {
                CornerRadius = new CornerRadius(10),
                Background = new LinearGradientBrush(Color.FromArgb(255, 19, 25, 38), Color.FromArgb(255, 14, 19, 30), new Point(0, 0), new Point(0, 1)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(44, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(15, 10, 15, 10),
                Margin = new Thickness(0, 0, 4, 8)
            };
            var lockDock = new DockPanel();
            
            // The subtitle text and colour depend only on whether a password hash is stored, and
            // they are computed the same way in refreshLockCard below.
            var lockSub = new TextBlock
            {
                Text = !string.IsNullOrWhiteSpace(appPasswordHash) ? StoreL("Şifrə aktivdir • Açılışda tələb olunur", "Password active • Required on launch", "Şifre aktif • Açılışta istenir", "Пароль включён • Запрашивается при запуске", "Contraseña activa • Requerida al iniciar") : StoreL("Şifrə təyin edilməyib • İstəsəniz kilid qoya bilərsiniz", "No password set • Optional app lock", "Şifre ayarlanmadı • İsteğe bağlı kilit", "Пароль не задан • Необязательная блокировка", "Sin contraseña • Bloqueo opcional"),
                FontSize = 11,
                Foreground = new SolidColorBrush(!string.IsNullOrWhiteSpace(appPasswordHash) ? Color.FromArgb(255, 76, 226, 162) : Color.FromArgb(255, 134, 150, 178)),
                Margin = new Thickness(0, 2, 0, 0)
            };

            var lockActions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Both buttons start as null because refreshLockCard is defined before them. Its null
            // checks let it run before the buttons exist.
            Border btnRemoveLock = null;
            Border btnLockNow = null;
            // The Lock Now and Remove buttons appear only while a password hash is stored. This is
            // re-run after the password modal closes, because the modal may have set or cleared
            // the hash.
            Action refreshLockCard = () => {
                // hasPw drives the subtitle text, its colour and the visibility of both buttons
                // together.
                bool hasPw = !string.IsNullOrWhiteSpace(appPasswordHash);
                lockSub.Text = hasPw ? StoreL("Şifrə aktivdir • Açılışda tələb olunur", "Password active • Required on launch", "Şifre aktif • Açılışta istenir", "Пароль включён • Запрашивается при запуске", "Contraseña activa • Requerida al iniciar") : StoreL("Şifrə təyin edilməyib • İstəsəniz kilid qoya bilərsiniz", "No password set • Optional app lock", "Şifre ayarlanmadı • İsteğe bağlı kilit", "Пароль не задан • Необязательная блокировка", "Sin contraseña • Bloqueo opcional");
                lockSub.Foreground = new SolidColorBrush(hasPw ? Color.FromArgb(255, 76, 226, 162) : Color.FromArgb(255, 134, 150, 178));
                if (btnLockNow != null) btnLockNow.Visibility = hasPw ? Visibility.Visible : Visibility.Collapsed;
                if (btnRemoveLock != null) btnRemoveLock.Visibility = hasPw ? Visibility.Visible : Visibility.Collapsed;
            };
            // The card is refreshed after the modal returns, whatever the modal did to the hash.
            // unlockOnly is passed straight through to ctx.
            Action<bool> openPwModal = (unlockOnly) => {
                ctx.openPasswordModal(unlockOnly);
                refreshLockCard();
            };
            // Set Password always opens the modal with unlockOnly = false.
            lockActions.Children.Add(makeGlassChip("\uE72E", StoreL("Şifrə Qoy", "Set Password", "Şifre Koy", "Пароль", "Contraseña"), () => openPwModal(false)));
            
            btnLockNow = makeGlassChip("\uE785", StoreL("Kilidlə", "Lock Now", "Kilitle", "Блок", "Bloquear"), () => {
                // The settings dialog closes after locking, so it does not stay open over the
                // locked app.
                ShowAppLockOverlay();
                dlg.Close();
            });
            btnLockNow.Margin = new Thickness(6, 0, 0, 0);
            // The initial visibility repeats the hasPw rule, because refreshLockCard runs only
            // after the modal closes or the password is removed.
            btnLockNow.Visibility = !string.IsNullOrWhiteSpace(appPasswordHash) ? Visibility.Visible : Visibility.Collapsed;
            lockActions.Children.Add(btnLockNow);
            
            btnRemoveLock = makeGlassChip("\uE74D", StoreL("Sil", "Remove", "Sil", "Удалить", "Quitar"), () => {
                // An empty string is passed to SetAppPassword. The card is then refreshed so that
                // the subtitle and the two buttons follow the stored hash.
                SetAppPassword("");
                if (refreshLockCard != null) refreshLockCard();
                ShowPs5Toast("App Kilid", StoreL("Şifrə silindi", "Password removed", "Şifre kaldırıldı", "Пароль удалён", "Contraseña eliminada"));
            });
            btnRemoveLock.Margin = new Thickness(6, 0, 0, 0);
            btnRemoveLock.Visibility = !string.IsNullOrWhiteSpace(appPasswordHash) ? Visibility.Visible : Visibility.Collapsed;
            lockActions.Children.Add(btnRemoveLock);
            
            DockPanel.SetDock(lockActions, Dock.Right);
            lockDock.Children.Add(lockActions);
            
            var colStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            colStack.Children.Add(new TextBlock { FontFamily = FontDisplay, Text = StoreL("Tətbiq Şifrəsi (App Lock)", "App Lock Password", "Uygulama Şifresi", "Блокировка паролем", "Contraseña de Acceso"), FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Brushes.White });
            colStack.Children.Add(lockSub);
            lockDock.Children.Add(colStack);
            
            lockCard.Child = lockDock;
            sp.Children.Add(lockCard);

            // --- Avatar Profili Kartı ---
            var avCard = new Border
            {
                CornerRadius = new CornerRadius(10),
                Background = new LinearGradientBrush(Color.FromArgb(255, 19, 25, 38), Color.FromArgb(255, 14, 19, 30), new Point(0, 0), new Point(0, 1)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(44, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(15, 10, 15, 10),
                Margin = new Thickness(0, 0, 4, 8)
            };
            var avDock = new DockPanel();
            var avGrid = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            // Each entry pairs an avatar ID with its circle. paintAvs compares that ID with
            // profileAvatarId, not the list position.
            var avBtns = new List<Tuple<int, Border>>();
            Action paintAvs = () => {
                for (int i = 0; i < avBtns.Count; i++) {
                    var cap = avBtns[i].Item2; int capIdx = avBtns[i].Item1;
                    // Exactly one circle is highlighted when profileAvatarId is between 0 and 6.
                    // Any other value leaves all seven idle.
                    if (capIdx == profileAvatarId) {
                        cap.Background = accentSoft;
                        cap.BorderBrush = accent;
                        ((TextBlock)cap.Child).Foreground = accent;
                    } else {
                        cap.Background = new SolidColorBrush(Color.FromArgb(255, 14, 19, 30));
                        cap.BorderBrush = new SolidColorBrush(Color.FromArgb(55, 255, 255, 255));
                        ((TextBlock)cap.Child).Foreground = new SolidColorBrush(Color.FromArgb(255, 130, 146, 176));
                    }
                }
            };

            // IDs 0 through 6 are the built-in avatars. ID 0 shows a letter in the display font,
            // while 1 to 6 index BuiltInAvatarGlyphs, so that table needs at least 7 entries. ID 99
            // is a photo picked with the Photo chip below.
            for (int i = 0; i <= 6; i++) {
                // The ID is copied per iteration, so each click stores its own avatar.
                int capAid = i;
                var capBorder = new Border
                {
                    Width = 28, Height = 28, CornerRadius = new CornerRadius(14),
                    Margin = new Thickness(4, 0, 0, 0),
                    BorderThickness = new Thickness(1.5),
                    Cursor = Cursors.Hand
                };
                var capTxt = new TextBlock
                {
                    FontFamily = capAid == 0 ? FontDisplay : FontFluent,
                    Text = capAid == 0 ? "A" : BuiltInAvatarGlyphs[capAid],
                    FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                };
                capBorder.Child = capTxt;
                // A click stores and saves the ID, repaints the circles, then refreshes the avatar
                // shown elsewhere in the window.
                capBorder.MouseLeftButtonUp += (s, e) => {
                    profileAvatarId = capAid;
                    SavePersonalizationSettings();
                    paintAvs();
                    RefreshProfileAvatarUI();
                };
                avBtns.Add(Tuple.Create<int, Border>(capAid, capBorder));
                avGrid.Children.Add(capBorder);
            }

            // The photo is copied into saves as avatar 99; no button in avBtns carries that ID,
            // so none is highlighted afterwards.
            ctx.paintAvs = paintAvs;
            // The Photo chip is placed after the seven circles, 8 px to their right.
            var capPickImgBtn = makeGlassChip("\uEB9F", StoreL("Şəkil", "Photo", "Foto", "Фото", "Foto"), ctx.onPickCustomAvatarClick);
            capPickImgBtn.Margin = new Thickness(8, 0, 0, 0);
            avGrid.Children.Add(capPickImgBtn);
            // The first paint marks the stored avatar before the card is shown.
            paintAvs();
            
            DockPanel.SetDock(avGrid, Dock.Right);
            avDock.Children.Add(avGrid);
            
            var avTextCol = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            avTextCol.Children.Add(new TextBlock { FontFamily = FontDisplay, Text = StoreL("Profil Avatarı", "Profile Avatar", "Profil Avatarı", "Аватар профиля", "Avatar de Perfil"), FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Brushes.White });
            avTextCol.Children.Add(new TextBlock { Text = StoreL("Üst paneldə və açılış ekranında görünür", "Displayed in the top bar & boot splash", "Üst çubukta ve açılış ekranında görünür", "Отображается в шапке и на заставке", "Se muestra en la barra superior e inicio"), FontSize = 11, Foreground = new SolidColorBrush(Color.FromArgb(255, 134, 150, 178)), Margin = new Thickness(0, 2, 0, 0) });
            avDock.Children.Add(avTextCol);
            
            avCard.Child = avDock;
            sp.Children.Add(avCard);

            // --- Ana Ekran Divar Kağızı Kartı ---
            var wpCard = new Border
            {
                CornerRadius = new CornerRadius(10),
                Background = new LinearGradientBrush(Color.FromArgb(255, 19, 25, 38), Color.FromArgb(255, 14, 19, 30), new Point(0, 0), new Point(0, 1)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(44, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(15, 10, 15, 10),
                Margin = new Thickness(0, 0, 4, 8)
            };
            var wpDock = new DockPanel();
            
            // As on the other media cards, a file name is shown only when the path is non-blank
            // and the file exists.
            var wpSub = new TextBlock
            {
                Text = !string.IsNullOrWhiteSpace(customWallpaperPath) && File.Exists(customWallpaperPath) ? Path.GetFileName(customWallpaperPath) : StoreL("Dinamik oyun fonu aktivdir (0% CPU)", "Dynamic game backdrop active (0% CPU)", "Dinamik oyun arka planı aktif", "Динамический фон игр (0% CPU)", "Fondo dinámico activo (0% CPU)"),
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromArgb(255, 134, 150, 178)),
                Margin = new Thickness(0, 2, 0, 0)
            };

            var wpActions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            wpActions.Children.Add(makeGlassChip("\uEB9F", StoreL("Şəkil Seç", "Choose", "Seç", "Выбрать", "Elegir"), () => {
                var wpOfd = new WF.OpenFileDialog();
                // The filter offers PNG and JPEG first, with All Files as a second choice.
                wpOfd.Filter = "Image Files|*.png;*.jpg;*.jpeg|All Files|*.*";
                // The path is accepted only after OK, and only if the name is non-blank and the
                // file exists. Cancelling leaves the stored wallpaper unchanged.
                if (wpOfd.ShowDialog() == WF.DialogResult.OK && !string.IsNullOrWhiteSpace(wpOfd.FileName) && File.Exists(wpOfd.FileName)) {
                    customWallpaperPath = wpOfd.FileName;
                    SavePersonalizationSettings();
                    ApplyCustomWallpaper();
                    ShowPs5Toast("Divar Kağızı", StoreL("Özəl divar kağızı tətbiq edildi!", "Custom Wallpaper applied!", "Özel duvar kağıdı uygulandı!", "Обои установлены!", "¡Fondo de pantalla aplicado!"));
                }
                // The dialog object is disposed whatever the result, and the subtitle is
                // recomputed afterwards from the stored path.
                wpOfd.Dispose();
                if (wpSub != null) wpSub.Text = !string.IsNullOrWhiteSpace(customWallpaperPath) && File.Exists(customWallpaperPath) ? Path.GetFileName(customWallpaperPath) : StoreL("Dinamik oyun fonu aktivdir (0% CPU)", "Dynamic game backdrop active (0% CPU)", "Dinamik oyun arka planı aktif", "Динамический фон игр (0% CPU)", "Fondo dinámico activo (0% CPU)");
            }));
            
            var wpClearGlassBtn = makeGlassChip("\uE711", StoreL("Sıfırla", "Clear", "Temizle", "Сброс", "Quitar"), () => {
                // Clearing stores an empty path, saves it, applies it, and then sets the subtitle
                // to the dynamic backdrop text.
                customWallpaperPath = "";
                SavePersonalizationSettings();
                ApplyCustomWallpaper();
                ShowPs5Toast("Divar Kağızı", StoreL("Dinamik oyun fonu bərpa edildi", "Dynamic backdrop restored", "Dinamik oyun arka planı geri yüklendi", "Динамический фон рестартнут", "Fondo dinámico restaurado"));
                if (wpSub != null) wpSub.Text = StoreL("Dinamik oyun fonu aktivdir (0% CPU)", "Dynamic game backdrop active (0% CPU)", "Dinamik oyun arka planı aktif", "Динамический фон игр (0% CPU)", "Fondo dinámico activo (0% CPU)");
            });
            wpClearGlassBtn.Margin = new Thickness(6, 0, 0, 0);
            wpActions.Children.Add(wpClearGlassBtn);

            DockPanel.SetDock(wpActions, Dock.Right);
            wpDock.Children.Add(wpActions);
            
            var wpTextCol = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            wpTextCol.Children.Add(new TextBlock { FontFamily = FontDisplay, Text = StoreL("Özəl Divar Kağızı (Wallpaper)", "Custom Home Wallpaper", "Özel Duvar Kağıdı", "Свои обои (Wallpaper)", "Fondo de Pantalla Propio"), FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Brushes.White });
            wpTextCol.Children.Add(wpSub);
            wpDock.Children.Add(wpTextCol);
            
            wpCard.Child = wpDock;
            sp.Children.Add(wpCard);

            // --- Wallpaper Fit Mode (Stretch/Fill/Center) ---
            addSettingOptions(StoreL("Divar Kağızı Yerləşməsi", "Wallpaper Fit Mode", "Duvar Kağıdı Hizalama", "Масштаб обоев", "Ajuste de Fondo"), StoreL("Tam (kəsmədən), Uzat (ekrana tam) və ya Kəsərək doldur", "Full image (no crop), Stretch to screen, or Crop to fill", "Tam (kesmeden), Ekrana uzat veya Keserek doldur", "Целиком (без обрезки), Растянуть или Заполнить", "Completo (sin recorte), Estirar o Rellenar"), new string[] { StoreL("Tam Göstər", "Full (Fit)", "Tam Göster", "Целиком", "Completo"), StoreL("Uzat (Fill)", "Stretch", "Uzat", "Растянуть", "Estirar"), StoreL("Kəs (Crop)", "Crop", "Kırp", "Обрезать", "Recortar") }, () => wallpaperFitMode, (v) => {
                // 0 fits the whole image, 1 stretches it and 2 crops it to fill.
                if (v >= 0 && v <= 2) wallpaperFitMode = v;
                // After saving, the wallpaper is applied again so that the new fit mode takes
                // effect at once.
                SavePersonalizationSettings();
                ApplyCustomWallpaper();
                string[] fLbls = { StoreL("Tam", "Fit", "Tam", "Целиком", "Completo"), StoreL("Uzat", "Stretch", "Uzat", "Растянуть", "Estirar"), StoreL("Kəs", "Crop", "Kırp", "Обрезать", "Recortar") };
                ShowPs5Toast("Wallpaper Fit", fLbls[v]);
            }, null);

            // --- Wallpaper Opacity ---
            var wpOpSteps = new int[] { 35, 60, 85, 100 };
            // Trace: a stored 85 gives index 2, so "85%" is lit. Any value outside the four steps
            // lights no pill.
            addSettingOptions(StoreL("Divar Kağızı Parlaqlığı", "Wallpaper Brightness", "Duvar Kağıdı Parlaklığı", "Яркость обоев", "Brillo de Fondo"), StoreL("Susmaya görə 100% öz orijinal rəngi ilə görünür", "100% shows full original colors by default", "Varsayılan olarak %100 orijinal renklerle görünür", "По умолчанию 100% оригинальных цветов", "100% muestra los colores originales por defecto"), new string[] { "35%", "60%", "85%", "100%" }, () => Array.IndexOf(new[] { 35, 60, 85, 100 }, wallpaperOpacityPercent), (v) => {
                if (v >= 0 && v < wpOpSteps.Length) wallpaperOpacityPercent = wpOpSteps[v];
                SavePersonalizationSettings();
                ApplyCustomWallpaper();
                // The toast puts the percent sign before the number, for example "%85".
                ShowPs5Toast("Divar Kağızı Parlaqlığı", "%" + wallpaperOpacityPercent);
            }, null);

            // This is section 2 and corresponds to sidebar category 2.
            addSection(StoreL("Kitabxana & Başlanğıc", "Library Layout & Startup", "Kütüphane & Başlangıç", "Библиотека и запуск", "Biblioteca e Inicio"));
            addSettingOptions(StoreL("Kitabxana Görünüşü", "Library View Mode", "Kütüphane Görünümü", "Вид библиотеки", "Vista de Biblioteca"), StoreL("Tək sətirli PS5 rafı və ya çoxsətirli Grid (Tor)", "Single-row PS5 Shelf or multi-row Grid view", "Tek satırlı PS5 rafı veya çok satırlı Izgara", "Однострочная полка PS5 или сетка Grid", "Estante PS5 o cuadrícula múltiple"), new string[] { StoreL("Raf (Shelf)", "Shelf", "Raf", "Полка", "Estante"), StoreL("Tor (Grid)", "Grid", "Izgara", "Сетка", "Cuadrícula") }, () => libraryGridMode ? 1 : 0, (v) => {
                libraryGridMode = v == 1;
                // Choosing either layout also turns off bookshelfMode, so only the shelf or the
                // grid remains active.
                bookshelfMode = false;
                SavePersonalizationSettings();
                // This re-applies the layout and rebuilds the shelf for the current library tab,
                // so that the list is shown in the new layout.
                ApplyLibraryLayoutMode(); ApplyResponsiveLayout(); RebuildGameShelf();
                ShowPs5Toast("Library View", libraryGridMode ? "Grid" : "Shelf");
            }, null);

            addSettingOptions(StoreL("Oyun Kartı Ölçüsü", "Game Card Size", "Oyun Kartı Boyutu", "Размер карточек игр", "Tamaño de Tarjetas"), StoreL("Kitabxanadakı oyun kartlarının ölçüsü", "Tile dimensions across Shelf and Grid views", "Kütüphanedeki oyun kartlarının boyutu", "Размер плиток в полке и сетке", "Tamaño de tarjetas en biblioteca"), new string[] { StoreL("Kiçik", "Compact", "Küçük", "Компакт", "Compacto"), StoreL("Orta", "Normal", "Orta", "Обычный", "Normal"), StoreL("Böyük", "Large", "Büyük", "Крупный", "Grande") }, () => cardSizeMode, (v) => {
                // Only indices 0..2 are stored, but the label lookup below indexes with v
                // directly, so v must come from these three pills.
                if (v >= 0 && v <= 2) cardSizeMode = v;
                SavePersonalizationSettings();
                // Card size uses the same three refresh calls as the view mode, so the tiles are
                // rebuilt at the new size.
                ApplyLibraryLayoutMode(); ApplyResponsiveLayout(); RebuildGameShelf();
                string[] lbl = { StoreL("Kiçik", "Compact", "Küçük", "Компакт", "Compacto"), StoreL("Orta", "Normal", "Orta", "Обычный", "Normal"), StoreL("Böyük", "Large", "Büyük", "Крупный", "Grande") };
                ShowPs5Toast("Card Size", lbl[v]);
            }, null);

            addSettingToggle(StoreL("Zen Modu (Hero Banneri Gizlət)", "Zen Mode (Hide Hero Banner)", "Zen Modu (Hero Alanını Gizle)", "Режим Дзен (скрыть баннер)", "Modo Zen (Ocultar Banner)"), StoreL("Böyük yuxarı banneri gizlədib bütün ekranı oyunlara ayırır", "Hides top hero showcase to give full screen to your game library", "Üst vitrini gizleyip tüm ekranı oyunlara ayırır", "Скрывает верхний баннер, отдавая весь экран играм", "Oculta el banner superior para ver más juegos"), () => zenModeHideHero, (v) => {
                zenModeHideHero = v;
                // Here the layout is applied and the shelf rebuilt before saving, the reverse of
                // the order used by the view-mode card.
                ApplyLibraryLayoutMode(); RebuildGameShelf();
                SavePersonalizationSettings();
                ShowPs5Toast("Zen Mode", v ? accQualOn : accQualOff);
            }, null);

            // The startup codes follow the label order All, Favorites, Recent, so index v stores
            // startCodes[v].
            var startCodes = new string[] { "ALL", "FAVORITES", "RECENT" };
            // The getter searches its own literal copy of the codes, which must be kept in step
            // with startCodes.
            addSettingOptions(StoreL("Açılış Bölməsi (Startup Tab)", "Startup Tab", "Başlangıç Sekmesi", "Стартовая вкладка", "Pestaña de Inicio"), StoreL("KairoBox açılanda hansı bölmə avtomatik açılsın", "Default library view when KairoBox launches", "KairoBox açıldığında otomatik açılacak bölüm", "Раздел по умолчанию при запуске KairoBox", "Vista predeterminada al abrir KairoBox"), new string[] { StoreL("Hamısı", "All", "Tümü", "Все", "Todos"), StoreL("Sevimlilər", "Favorites", "Favoriler", "Избранное", "Favoritos"), StoreL("Son Oynanan", "Recent", "Son Oynanan", "Недавние", "Recientes") }, () => Array.IndexOf(new[] { "ALL", "FAVORITES", "RECENT" }, startupFilterMode), (v) => {
                if (v >= 0 && v <= 2) startupFilterMode = startCodes[v];
                SavePersonalizationSettings();
                string[] startLabels = { StoreL("Hamısı", "All", "Tümü", "Все", "Todos"), StoreL("Sevimlilər", "Favorites", "Favoriler", "Избранное", "Favoritos"), StoreL("Son Oynanan", "Recent", "Son Oynanan", "Недавние", "Recientes") };
                ShowPs5Toast(StoreL("Açılış Bölməsi", "Startup Tab", "Başlangıç Sekmesi", "Стартовая вкладка", "Pestaña de Inicio"), startLabels[v]);
            }, null);

            // This is section 3 and corresponds to sidebar category 3, the last section.
            addSection(StoreL("İdarəetmə & Üst Panel", "Controls & System Bar", "Kontroller & Üst Çubuk", "Управление и системная панель", "Controles y Barra Superior"));
            // The swap flag is stored and saved, and the toast shows the shared On or Off label.
            addSettingToggle(StoreL("Nintendo Düymə Dəyişimi (A↔B, X↔Y)", "Swap Nintendo Face Buttons (A↔B, X↔Y)", "Nintendo Tuş Değişimi (A↔B, X↔Y)", "Обмен кнопок Nintendo (A↔B, X↔Y)", "Intercambiar Botones Nintendo (A↔B, X↔Y)"), StoreL("PS5/Xbox pultunda GBA, SNES, NDS, N64 üçün A/B və X/Y yerini dəyiş", "Swaps A/B & X/Y layout when playing Nintendo consoles with PS/Xbox pad", "PS/Xbox kolunda Nintendo oyunları için A/B ve X/Y tuşlarını değiştir", "Меняет A/B и X/Y на геймпаде PS/Xbox для игр Nintendo", "Intercambia A/B y X/Y en mandos PS/Xbox para Nintendo"), () => swapNintendoFaceButtons, (v) => {
                swapNintendoFaceButtons = v;
                SavePersonalizationSettings();
                ShowPs5Toast(StoreL("Nintendo Swap", "Nintendo Swap", "Nintendo Swap", "Обмен Nintendo", "Nintendo Swap"), v ? accQualOn : accQualOff);
            }, null);

            // --- Keyboard Profile Options ---
            addSettingOptions(StoreL("Klaviatura Profili", "Keyboard Layout Profile", "Klavye Profili", "Профиль клавиатуры", "Perfil de Teclado"), StoreL("Standart Oxlar + Z/X və ya WASD + J/K/U/I/Q/E", "Standard Arrows + Z/X or WASD + J/K/U/I/Q/E comfort layout", "Standart Yön Tuşları + Z/X veya WASD + J/K/U/I/Q/E", "Стрелки + Z/X или раскладка WASD + J/K/U/I/Q/E", "Flechas + Z/X o distribución WASD + J/K/U/I/Q/E"), new string[] { "Arrows + Z/X", "WASD + J/K/U/I" }, () => wasdKeyProfile ? 1 : 0, (v) => {
                // Index 1 selects the WASD profile and index 0 the arrow profile. Any other index
                // leaves the flag unchanged.
                if (v >= 0 && v <= 1) wasdKeyProfile = v == 1;
                SavePersonalizationSettings();
                // The toast labels repeat the pill texts in the same order.
                string[] kLabels = { "Arrows + Z/X", "WASD + J/K/U/I" };
                ShowPs5Toast(StoreL("Klaviatura Profili", "Keyboard Profile", "Klavye Profili", "Профиль клавиатуры", "Perfil de Teclado"), kLabels[v]);
            }, null);

            // --- Clock Format Options ---
            addSettingOptions(StoreL("Üst Panel Saat Formatı", "Top Bar Clock Format", "Üst Çubuk Saat Formatı", "Формат часов", "Formato de Reloj"), StoreL("24 saatlıq (14:30) və ya 12 saatlıq (2:30 PM)", "24-hour (14:30) or 12-hour (2:30 PM) format", "24 saatlik (14:30) veya 12 saatlik (2:30 PM)", "24-часовой (14:30) или 12-часовой (2:30 PM)", "Formato de 24h (14:30) o 12h (2:30 PM)"), new string[] { "24h", "12h AM/PM" }, () => clockUse12Hour ? 1 : 0, (v) => {
                // Index 1 selects the 12-hour clock and index 0 the 24-hour clock.
                if (v >= 0 && v <= 1) clockUse12Hour = v == 1;
                // Saving also redraws the top bar clock in the new format.
                SavePersonalizationSettings();
                string[] cLabels = { "24h", "12h AM/PM" };
                ShowPs5Toast(StoreL("Üst Panel Saat", "Top Bar Clock", "Üst Çubuk Saat", "Часы", "Reloj"), cLabels[v]);
            }, null);

            addSettingToggle(StoreL("Batareya Göstəricisi (Noutbuk / Əl Konsolu)", "Battery Indicator (Laptop / Handheld)", "Pil Göstergesi (Laptop / El Konsolu)", "Индикатор батареи (Ноутбук / Портатив)", "Indicador de Batería (Portátil)"), StoreL("Batareyalı cihazlarda saatın yanında canlı faiz göstər (0% CPU)", "Shows live battery % & charging status next to clock (0% CPU)", "Pilli cihazlarda saatin yanında canlı yüzde gösterir", "Показывает заряд батареи рядом с часами (0% CPU)", "Muestra % de batería junto al reloj (0% CPU)"), () => showBatteryIndicator, (v) => {
                showBatteryIndicator = v;
                // The indicator is updated before saving, so it appears or disappears at once.
                UpdateBatteryIndicator();
                SavePersonalizationSettings();
                ShowPs5Toast(StoreL("Batareya Göstəricisi", "Battery Indicator", "Pil Göstergesi", "Индикатор батареи", "Indicador de Batería"), v ? accQualOn : accQualOff);
            }, null);

            addSettingToggle(StoreL("⚡ Quick Resume (Qaldığın Saniyədən Davam)", "⚡ Quick Resume (Instant Auto-Checkpoint)", "⚡ Quick Resume (Kaldığın Yerden Devam)", "⚡ Quick Resume (Быстрый возврат)", "⚡ Quick Resume (Reanudar al instante)"), StoreL("Oyundan çıxanda son səhnəni avtomatik saxlayır və ana ekranda Activity Card göstərir", "Auto-checkpoints last frame on exit & shows 1-click Quick Resume cards on Home", "Çıkışta son kareyi kaydedip ana ekranda Quick Resume kartı gösterir", "Сохраняет последний кадр при выходе для быстрого запуска", "Guarda el último momento al salir para reanudar en 1 clic"), () => quickResumeEnabled, (v) => {
                quickResumeEnabled = v;
                SavePersonalizationSettings();
                // Turning the feature on refreshes the activity cards for the selected game.
                // Turning it off only saves the flag.
                if (v) { UpdateHeroActivityCards(selectedGame); }
                ShowPs5Toast("Quick Resume", v ? accQualOn : accQualOff);
            }, null);

            addSettingToggle(StoreL("Oyun Kartı Önizləmə Musiqisi (PS5 BGM)", "Game Card Preview Music (PS5 BGM)", "Oyun Kartı Müziği (PS5 BGM)", "Музыка карточки игры (PS5 BGM)", "Música de Tarjeta (PS5 BGM)"), StoreL("Seçili oyunun özəl BGM musiqisi varsa ana ekranda yumşaq səsləndir", "Softly fades in per-game soundtrack audio on Home (set via Right-Click)", "Seçili oyunun müziği varsa ana ekranda yumuşak çalar", "Плавно играет музыку выбранной игры (ПКМ по игре)", "Reproduce música suave del juego seleccionado en Inicio"), () => cardPreviewMusicEnabled, (v) => {
                cardPreviewMusicEnabled = v;
                SavePersonalizationSettings();
                // Turning it off stops any preview music. Turning it on starts the selected game's
                // preview audio only when a game is selected and the gameplay view is not showing.
                if (!v) ConsoleSfx.StopCardPreviewMusic();
                else if (selectedGame != null && !inGameplayView) ConsoleSfx.PlayCardPreviewMusic(LibraryHelper.FindGamePreviewAudio(baseDir, selectedGame.FilePath));
                ShowPs5Toast(StoreL("Oyun Kartı Musiqisi", "Game Card Music", "Oyun Kartı Müziği", "Музыка карточки", "Música de Tarjeta"), v ? accQualOn : accQualOff);
            }, null);

            addSettingToggle(StoreL("Pult Hotkey Komboları (TV / Divan Rejimi)", "Controller Hotkey Combos (Couch Mode)", "Koltuk Modu Pult Kısayolları", "Комбинации геймпада (ТВ-режим)", "Atajos de Mando (Modo Sofá)"), StoreL("Select+R1 (Save), Select+L1 (Load), Select+R2 (2× Turbo), Select+Start (Menyu), Select+Y (HUD)", "Select+R1 (Save), Select+L1 (Load), Select+R2 (2× Turbo), Select+Start (Menu), Select+Y (HUD)", "Select+R1 (Kaydet), Select+L1 (Yükle), Select+R2 (2× Turbo), Select+Start (Menü)", "Select+R1 (Save), Select+L1 (Load), Select+R2 (2× Turbo), Select+Start (Меню)", "Select+R1 (Guardar), Select+L1 (Cargar), Select+R2 (2× Turbo), Select+Start (Menú)"), () => gamepadHotkeysEnabled, (v) => {
                gamepadHotkeysEnabled = v;
                SavePersonalizationSettings();
                ShowPs5Toast(StoreL("Pult Hotkeys", "Controller Hotkeys", "Pult Kısayolları", "Комбинации геймпада", "Atajos de Mando"), v ? accQualOn : accQualOff);
            }, null);

            addSettingOptions(StoreL("Emulator İş Rejimi (Güc Profili)", "Emulator Power Mode", "Emülatör Güç Modu", "Режим производительности", "Modo de Energía"), StoreL("CPU prioriteti, daxili keyfiyyət, upscaler və Frame Gen profili", "Controls CPU priority, internal resolution, upscaler, Frame Gen & quiet mode", "CPU önceliği, çözünürlük, upscaler ve Frame Gen profili", "Приоритет CPU, разрешение, апскейлер и Frame Gen", "Prioridad de CPU, resolución, escalador y Frame Gen"), new string[] { StoreL("Səssiz", "Silent", "Sessiz", "Тихий", "Silencio"), StoreL("Standart", "Standard", "Standart", "Стандарт", "Estándar"), StoreL("Performans", "Performance", "Performans", "Производ.", "Rendim."), "Turbo" }, () => emulatorPowerMode, (v) => {
                // The index 0..3 is stored directly with no range check. The four labels are
                // Silent, Standard, Performance and Turbo.
                emulatorPowerMode = v;
                // Saving also applies the new power mode.
                SavePersonalizationSettings();
            }, null);

            // This closes the last section (Controls & System Bar). Without it, the cards after
            // the final addSection would stay visible under every category filter.
            syncNewToSection();

            // The heading is added without Grid.SetRow, so it goes to row 0, the Auto row.
            sideGrid.Children.Add(new TextBlock { FontFamily = FontDisplay, Text = "SETTINGS", FontSize = 11, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromArgb(255, 100, 116, 142)), Margin = new Thickness(8, 0, 0, 10) });
            var sideMenu = new StackPanel();

            // catBorders keeps the order in which the category buttons are added, so its index is
            // the category index.
            var catBorders = new List<Border>();

            Action<int> selectCategory = null;
            // This does nothing while a search query is active, so the text search keeps control
            // of visibility. Index 4 is the "All Settings" button and shows every section; any
            // other index shows only the section with that number. For example, category 2 shows
            // only the Library & Startup cards.
            applyCatFilter = () => {
                // The query is checked in the same trimmed, lower-cased form as in the search
                // handler, so both agree on when a search is active.
                string q = tbSetSearch.Text.Trim().ToLower();
                if (!string.IsNullOrEmpty(q)) return;
                for (int i = 0; i < sectionGroups.Count; i++)
                    foreach (var el in sectionGroups[i])
                        el.Visibility = (activeCatIdx[0] == 4 || activeCatIdx[0] == i) ? Visibility.Visible : Visibility.Collapsed;
            };
            // Clearing the search text here fires TextChanged with an empty query, which already
            // calls applyCatFilter. The explicit call below still runs, so the filter is applied
            // twice, and that is harmless.
            selectCategory = (index) => {
                activeCatIdx[0] = index;
                // Clearing the search text before filtering means a category click always ends any
                // search in progress.
                tbSetSearch.Text = "";
                txtNoSetMatch.Visibility = Visibility.Collapsed;
                for (int i = 0; i < catBorders.Count; i++) {
                    bool isActive = i == index;
                    // The active button takes the accent fill and border, and every other button
                    // is reset to transparent.
                    catBorders[i].Background = isActive ? accentSoft : Brushes.Transparent;
                    catBorders[i].BorderBrush = isActive ? accent : Brushes.Transparent;
                    // This depends on the child order built in addCategoryBtn: the icon at index 0
                    // and the title at index 1.
                    var catDock = (DockPanel)catBorders[i].Child;
                    var ctxt = (TextBlock)catDock.Children[1];
                    var cicon = (TextBlock)catDock.Children[0];
                    ctxt.Foreground = isActive ? Brushes.White : new SolidColorBrush(Color.FromArgb(255, 74, 92, 84));
                    ctxt.FontWeight = isActive ? FontWeights.Bold : FontWeights.Medium;
                    cicon.Foreground = isActive ? accent : new SolidColorBrush(Color.FromArgb(255, 54, 70, 64));
                }
                if (applyCatFilter != null) applyCatFilter();
                // The list scrolls back to the top so that the new section starts at its header.
                sv.ScrollToTop();
            };

            Action<string, string, int> addCategoryBtn = (icon, title, index) => {
                // Every category button is 38 px high with a 6 px gap below it and a 1 px border,
                // which stays transparent until the button is hovered or selected.
                var bdr = new Border { CornerRadius = new CornerRadius(8), Height = 38, Padding = new Thickness(12, 0, 10, 0), Margin = new Thickness(0, 0, 0, 6), Cursor = Cursors.Hand, Background = Brushes.Transparent, BorderThickness = new Thickness(1) };

                var dock = new DockPanel();
                var ic = new TextBlock { FontFamily = FontFluent, Text = icon, FontSize = 12, Foreground = new SolidColorBrush(Color.FromArgb(255, 54, 70, 64)), VerticalAlignment = VerticalAlignment.Center, Width = 22 };
                var txt = new TextBlock { FontFamily = FontDisplay, Text = title, FontSize = 12.5, Foreground = new SolidColorBrush(Color.FromArgb(255, 74, 92, 84)), VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.Medium, Margin = new Thickness(3, 0, 0, 0) };
                // The icon is added first and the title second, which is the child order that
                // selectCategory's casts rely on.
                dock.Children.Add(ic);
                dock.Children.Add(txt);
                bdr.Child = dock;

                // While a search is active, sidebar hover effects are suppressed. The active
                // category keeps its accent highlight on mouse leave.
                bdr.MouseEnter += (s, e) => { if (!(tbSetSearch.Text.Length > 0)) { if (index != activeCatIdx[0]) { bdr.Background = new SolidColorBrush(Color.FromArgb(10, 255, 255, 255)); bdr.BorderBrush = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)); } } };
                bdr.MouseLeave += (s, e) => { if (!(tbSetSearch.Text.Length > 0)) { if (index != activeCatIdx[0]) { bdr.Background = Brushes.Transparent; bdr.BorderBrush = Brushes.Transparent; } else { bdr.Background = accentSoft; bdr.BorderBrush = accent; } } };
                bdr.MouseLeftButtonUp += (s, e) => {
                    try {
                        // Exceptions thrown while switching category are swallowed, so a failed
                        // switch leaves the dialog open.
                        selectCategory(index);
                    } catch {}
                };

                catBorders.Add(bdr);
                sideMenu.Children.Add(bdr);
            };

            // Indices 0 to 3 match the four addSection calls in order, and index 4 shows them all.
            addCategoryBtn("\uE7F5", StoreL("Açılış & Səs", "Boot & Audio", "Açılış & Ses", "Запуск и звук", "Inicio y Audio"), 0);
            addCategoryBtn("\uE790", StoreL("Tema & Arxa Fon", "Theme & Wallpaper", "Tema & Arka Plan", "Тема и обои", "Tema y Fondo"), 1);
            addCategoryBtn("\uE8A9", StoreL("Kitabxana & Görünüş", "Library & Layout", "Kütüphane", "Библиотека", "Biblioteca"), 2);
            addCategoryBtn("\uE7FC", StoreL("İdarəetmə & Panel", "Controls & System", "Kontroller", "Управление", "Controles"), 3);
            addCategoryBtn("\uE713", StoreL("Hamısı", "All Settings", "Tümü", "Все настройки", "Todos"), 4);

            // The TOOLS heading sits in the same scrolling menu, after the five category buttons.
            sideMenu.Children.Add(new TextBlock { Text = "TOOLS", FontSize = 10, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromArgb(255, 92, 106, 132)), Margin = new Thickness(8, 14, 0, 6) });
            // The tool buttons look like the category buttons but keep no selection state. Hover
            // simply turns the highlight on and off.
            Action<string, string, Action> sideMenuActionBtn = (icon, title, handler) => {
                var bdr = new Border { CornerRadius = new CornerRadius(8), Height = 38, Padding = new Thickness(12, 0, 10, 0), Margin = new Thickness(0, 0, 0, 6), Cursor = Cursors.Hand, Background = Brushes.Transparent, BorderThickness = new Thickness(1) };
                var dock = new DockPanel();
                var ic = new TextBlock { FontFamily = FontFluent, Text = icon, FontSize = 12, Foreground = new SolidColorBrush(Color.FromArgb(255, 54, 70, 64)), VerticalAlignment = VerticalAlignment.Center, Width = 22 };
                var txt = new TextBlock { FontFamily = FontDisplay, Text = title, FontSize = 12.5, Foreground = new SolidColorBrush(Color.FromArgb(255, 74, 92, 84)), VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.Medium, Margin = new Thickness(3, 0, 0, 0) };
                dock.Children.Add(ic);
                dock.Children.Add(txt);
                bdr.Child = dock;
                bdr.MouseEnter += (s, e) => {
                    bdr.Background = new SolidColorBrush(Color.FromArgb(10, 255, 255, 255));
                    bdr.BorderBrush = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255));
                };
                bdr.MouseLeave += (s, e) => {
                    bdr.Background = Brushes.Transparent;
                    bdr.BorderBrush = Brushes.Transparent;
                };
                bdr.MouseLeftButtonUp += (s, e) => {
                    // The settings dialog is closed before the tool runs, so the tool's own window
                    // is not stacked under this modal. Exceptions from the tool are swallowed.
                    try { dlg.Close(); handler(); } catch {}
                };
                sideMenu.Children.Add(bdr);
            };

            // Each tool opens its own dialog through the window method named in its handler.
            sideMenuActionBtn("\uE896", StoreL("İdxal", "Import", "İçe Aktar", "Импорт", "Importar"), () => OpenDownloadsImporterDialog());
            sideMenuActionBtn("\uE74E", StoreL("Yedəkləmə (.pbx)", "Backup (.pbx)", "Yedekleme", "Резервная копия", "Copia (.pbx)"), () => OpenBackupRestoreDialog());
            sideMenuActionBtn("\uE897", StoreL("Bələdçi", "Guide", "Kılavuz", "Гид", "Guía"), () => OpenUserGuideDialog());
            sideMenuActionBtn("\uE734", StoreL("Kuboklar (RA)", "Trophies (RA)", "Kupalar (RA)", "Трофеи (RA)", "Trofeos (RA)"), () => OpenRetroAchievementsDialog());
            sideMenuActionBtn("\uE950", StoreL("BIOS (MD5)", "BIOS (MD5)", "BIOS (MD5)", "BIOS (MD5)", "BIOS (MD5)"), () => OpenBiosValidatorDialog());
            sideMenuActionBtn("\uE7F4", StoreL("Nüvə Ayarları", "Core Settings", "Çekirdek", "Ядра", "Núcleos"), () => OpenCoreSettingsDialog());
            sideMenuActionBtn("\uE7FC", StoreL("HD Mühərriklər", "HD Engines", "HD Motorlar", "HD Движки", "Motores HD"), () => OpenEngineManagerDialog());
            sideMenuActionBtn("\uE895", StoreL("Yeniləmə", "Updates", "Güncelleme", "Обновления", "Actualizar"), () => OpenUpdateCheckerDialog());

            var sideScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = sideMenu };
            Grid.SetRow(sideScroll, 1);
            // The menu scrolls on its own, independent of the card list.
            sideGrid.Children.Add(sideScroll);

            // This selects the first category after all sections and category buttons exist.
            // Before this call every card is visible, because nothing has been collapsed yet.
            selectCategory(0);

            // Escape is already handled in PreviewKeyDown, so this branch runs only if that
            // handler did not mark the key handled. Arrow, W/S and Enter navigation is skipped
            // while any TextBox has focus, so typing in the search, hex or name box does not
            // switch categories. The categories are clamped to the range 0..4.
            dlg.KeyDown += (s, e) => {
                // Trace: with Library (2) active and no TextBox focused, Down selects 3, Up
                // selects 1, and Enter re-selects 2, which clears any query and scrolls to the
                // top. Enter and Space do nothing while All (4) is active.
                if (e.Key == Key.Escape) { dlg.Close(); e.Handled = true; }
                else if (Keyboard.FocusedElement is TextBox) return;
                else if ((e.Key == Key.S || e.Key == Key.Down) && activeCatIdx[0] < 4) selectCategory(activeCatIdx[0] + 1);
                else if ((e.Key == Key.W || e.Key == Key.Up) && activeCatIdx[0] > 0) selectCategory(activeCatIdx[0] - 1);
                else if ((e.Key == Key.Enter || e.Key == Key.Space) && activeCatIdx[0] >= 0 && activeCatIdx[0] <= 3) selectCategory(activeCatIdx[0]);
            };

            // The previous controller handler is saved and restored on Closed, so nested modals
            // give controller input back to whoever opened this dialog.
            var prevH = activeModalPadHandler;
            // Controller navigation mirrors the keyboard: UP/DOWN move through categories 0..4,
            // and BACK closes the dialog.
            Action<string> handleSetNav = (cmd) => {
                // UP stops at 0 and DOWN stops at 4. Any other command, apart from BACK, is
                // ignored.
                if (cmd == "UP" && activeCatIdx[0] > 0) selectCategory(activeCatIdx[0] - 1);
                else if (cmd == "DOWN" && activeCatIdx[0] < 4) selectCategory(activeCatIdx[0] + 1);
                else if (cmd == "BACK") dlg.Close();
            };
            // While the dialog is open, controller commands are routed to handleSetNav.
            activeModalPadHandler = handleSetNav;
            // This restores the previous controller handler when the dialog closes, by any path.
            dlg.Closed += (s, e) => { activeModalPadHandler = prevH; };

            outerBorder.Child = dualGrid;
            // The frame that wraps the two-column grid becomes the window's entire content.
            dlg.Content = outerBorder;
            // ShowDialog blocks until the dialog closes. All the closures above keep the dialog's
            // state alive only for that time.
            dlg.ShowDialog();
        }
    }
}

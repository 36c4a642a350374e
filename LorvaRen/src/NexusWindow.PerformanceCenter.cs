using System;
using System.Linq;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Media;
using LorvaRen;
namespace LorvaRen {
public partial class NexusWindow : Window {
    void OpenPerformanceCenterDialog()
    {
        // Resolve fonts once — apply to all headers/titles in this dialog.
        var perfHeadFont = new System.Windows.Media.FontFamily("Segoe UI Variable Display, Segoe UI");

        var dlg = new Window { Title = "KairoBox Advanced Performance Center", Width = 820, Height = 610,
            MinWidth = 720, MinHeight = 520,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this,
            Background = System.Windows.Media.Brushes.Black,
            WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.CanResize };
        ApplyOledDialogTheme(dlg);
        var border = new Border { CornerRadius = new CornerRadius(12), Background = System.Windows.Media.Brushes.Black, BorderBrush = new SolidColorBrush(Color.FromArgb(0xFF,0x18,0x1C,0x24)), BorderThickness = new Thickness(1), Padding = new Thickness(22,18,22,18) };
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // Header row: title on left, close on right
        var hdr = new DockPanel { Margin = new Thickness(0,0,0,14) };
        hdr.MouseLeftButtonDown += (s,e)=>{ try{ dlg.DragMove(); }catch{} };
        var close = new Button { Content = "✕", Width = 30, Height = 28, Background = System.Windows.Media.Brushes.Transparent, Foreground = System.Windows.Media.Brushes.White, BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand };
        close.Click += (s,e)=>dlg.Close();
        DockPanel.SetDock(close, Dock.Right);
        hdr.Children.Add(close);
        hdr.Children.Add(new TextBlock { FontFamily = perfHeadFont, Text = "Advanced Performance Center", FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = System.Windows.Media.Brushes.White, VerticalAlignment = VerticalAlignment.Center });
        Grid.SetRow(hdr, 0);
        root.Children.Add(hdr);

        // KPI cards — 4 equal columns
        var kpi = new Grid { Margin = new Thickness(0,0,0,12) };
        for(int i=0;i<4;i++) kpi.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Func<int, string, string, TextBlock> kpiCell = (col, lbl, initVal) => {
            var val = new TextBlock { FontFamily = perfHeadFont, Text = initVal, FontSize = 14.5, FontWeight = FontWeights.SemiBold, Foreground = System.Windows.Media.Brushes.White, Margin = new Thickness(0,4,0,0), TextTrimming = TextTrimming.CharacterEllipsis };
            var pill = new Border { CornerRadius = new CornerRadius(9), Padding = new Thickness(12,9,12,9), Margin = new Thickness(0,0,col<3?8:0,0), Background = new SolidColorBrush(Color.FromArgb(0xFF,0x08,0x09,0x0C)), BorderBrush = new SolidColorBrush(Color.FromArgb(0xFF,0x16,0x19,0x22)), BorderThickness = new Thickness(1), Child = new StackPanel { Children = { new TextBlock { Text = lbl, FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromArgb(0xFF,0x72,0x7C,0x8E)) }, val } } };
            Grid.SetColumn(pill, col);
            kpi.Children.Add(pill);
            return val;
        };
        int initFps = (host != null && host.MeasuredFps > 0) ? host.MeasuredFps : 60;
        var tbFps = kpiCell(0, "FPS / FRAME TIME", initFps + " FPS • " + (1000.0 / Math.Max(1, initFps)).ToString("0.0") + " ms");
        kpiCell(1, "GPU / SCALER", superScaler.CompactGpuName());
        var tbRam = kpiCell(2, "PROCESS RAM", "— MB");
        var tbCpu = kpiCell(3, "CPU USAGE", Environment.ProcessorCount + " Threads");
        Grid.SetRow(kpi, 1);
        root.Children.Add(kpi);

        // Live charts — Column 0 = FPS Telemetry, Column 1 = CPU Load
        var chartsGrid = new Grid { Margin = new Thickness(0,0,0,12) };
        chartsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        chartsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        chartsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        TextBlock fpsChartBadge = null, cpuChartBadge = null;
        Polyline fpsLine = null, cpuLine = null;
        Polygon fpsArea = null, cpuArea = null;
        Canvas fpsCanvas = null, cpuCanvas = null;

        Func<string, Color, bool, Border> sparkCard = (title, lineColor, isFpsChart) => {
            var badge = new TextBlock { FontFamily = perfHeadFont, Text = "—", FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(lineColor), VerticalAlignment = VerticalAlignment.Center };
            var hd = new DockPanel { Margin = new Thickness(0,0,0,8) };
            DockPanel.SetDock(badge, Dock.Right);
            hd.Children.Add(badge);
            hd.Children.Add(new TextBlock { FontFamily = perfHeadFont, Text = title, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = System.Windows.Media.Brushes.White, VerticalAlignment = VerticalAlignment.Center });

            var cvs = new Canvas { Height = 96, ClipToBounds = true, Background = new SolidColorBrush(Color.FromArgb(0xFF, 0x05, 0x06, 0x08)) };
            var pl = new Polyline { Stroke = new SolidColorBrush(lineColor), StrokeThickness = 1.8, StrokeLineJoin = PenLineJoin.Round };
            var pg = new Polygon { Fill = new SolidColorBrush(Color.FromArgb(0x26, lineColor.R, lineColor.G, lineColor.B)) };
            cvs.Children.Add(pg);
            cvs.Children.Add(pl);

            if (isFpsChart) { fpsChartBadge = badge; fpsLine = pl; fpsArea = pg; fpsCanvas = cvs; }
            else { cpuChartBadge = badge; cpuLine = pl; cpuArea = pg; cpuCanvas = cvs; }

            var cvsBorder = new Border { CornerRadius = new CornerRadius(6), BorderBrush = new SolidColorBrush(Color.FromArgb(0xFF, 0x12, 0x15, 0x1C)), BorderThickness = new Thickness(1), ClipToBounds = true, Child = cvs };
            var content = new StackPanel();
            content.Children.Add(hd);
            content.Children.Add(cvsBorder);
            return new Border { CornerRadius = new CornerRadius(9), Background = new SolidColorBrush(Color.FromArgb(0xFF, 0x08, 0x09, 0x0C)), BorderBrush = new SolidColorBrush(Color.FromArgb(0xFF, 0x16, 0x19, 0x22)), BorderThickness = new Thickness(1), Padding = new Thickness(12,10,12,10), Child = content };
        };

        var fpsCard = sparkCard("FPS Telemetry (Live)", Color.FromArgb(0xFF, 0xFF, 0x00, 0x00), true);
        var cpuCard = sparkCard("CPU Load % (Live)", Color.FromArgb(0xFF, 0x10, 0xB9, 0x81), false);
        Grid.SetColumn(fpsCard, 0); Grid.SetColumn(cpuCard, 2);
        chartsGrid.Children.Add(fpsCard); chartsGrid.Children.Add(cpuCard);
        Grid.SetRow(chartsGrid, 2);
        root.Children.Add(chartsGrid);

        // Rolling sample buffers
        var fpsSamples = new List<double>();
        var cpuSamples = new List<double>();

        // Unified drawSpark — always reads ActualWidth/ActualHeight live at draw time
        Action<Canvas, Polyline, Polygon, List<double>, double> drawSpark = (cvs, pl, pg, vals, maxVal) => {
            double cw = cvs.ActualWidth  > 10 ? cvs.ActualWidth  : 340.0;
            double ch = cvs.ActualHeight > 10 ? cvs.ActualHeight : 96.0;

            // Remove old gridlines (Line elements) from canvas
            for (int i = cvs.Children.Count - 1; i >= 0; i--)
                if (cvs.Children[i] is System.Windows.Shapes.Line) cvs.Children.RemoveAt(i);

            // Draw 3 horizontal gridlines at 25 / 50 / 75 %
            for (int gi = 1; gi <= 3; gi++) {
                double gy = Math.Round(ch * (gi / 4.0)) + 0.5;
                cvs.Children.Insert(0, new System.Windows.Shapes.Line {
                    X1 = 0, X2 = cw, Y1 = gy, Y2 = gy,
                    Stroke = new SolidColorBrush(Color.FromArgb(0xFF, 0x12, 0x15, 0x1C)),
                    StrokeThickness = 1,
                });
            }

            // Build line + area geometry
            var pts  = new PointCollection();
            var apts = new PointCollection();
            int n = vals.Count;
            if (n < 2) return;
            double step = cw / Math.Max(1, 39);
            double xOff = Math.Max(0, cw - (n - 1) * step);
            apts.Add(new System.Windows.Point(xOff, ch));
            for (int i = 0; i < n; i++) {
                double x = xOff + i * step;
                double norm = Math.Max(0, Math.Min(1.0, vals[i] / Math.Max(1.0, maxVal)));
                double y = ch - 6 - norm * (ch - 14);
                pts.Add(new System.Windows.Point(x, y));
                apts.Add(new System.Windows.Point(x, y));
            }
            apts.Add(new System.Windows.Point(xOff + (n - 1) * step, ch));
            pl.Points = pts;
            pg.Points = apts;
        };

        // Re-draw charts immediately when canvas is resized (dialog opened fresh → could be 0x0 at start)
        fpsCanvas.SizeChanged += (s,e) => drawSpark(fpsCanvas, fpsLine, fpsArea, fpsSamples, 120);
        cpuCanvas.SizeChanged += (s,e) => drawSpark(cpuCanvas, cpuLine, cpuArea, cpuSamples, 100);

        // CPU sampling state
        var proc = Process.GetCurrentProcess();
        TimeSpan prevCpu = proc.TotalProcessorTime;
        DateTime prevWall = DateTime.UtcNow;

        var perfTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        Action updateTelemetry = () => {
            try {
                proc.Refresh();
                long ramMb = proc.WorkingSet64 / (1024L * 1024L);
                tbRam.Text = ramMb + " MB";

                var wallNow = DateTime.UtcNow;
                var cpuNow = proc.TotalProcessorTime;
                double wallMs = Math.Max(1.0, (wallNow - prevWall).TotalMilliseconds);
                double cpuPct = Math.Max(0.0, Math.Min(100.0, (cpuNow - prevCpu).TotalMilliseconds / (wallMs * Environment.ProcessorCount) * 100.0));
                prevCpu = cpuNow; prevWall = wallNow;
                tbCpu.Text = cpuPct.ToString("0.0") + "% (" + Environment.ProcessorCount + "T)";

                int fps = (host != null && host.MeasuredFps > 0) ? host.MeasuredFps : 60;
                double fmt = 1000.0 / Math.Max(1, fps);
                tbFps.Text = fps + " FPS • " + fmt.ToString("0.0") + " ms";
                fpsChartBadge.Text = fps + " FPS (" + fmt.ToString("0.0") + " ms)";
                cpuChartBadge.Text = cpuPct.ToString("0.0") + "% • " + ramMb + " MB";

                fpsSamples.Add(fps);
                if (fpsSamples.Count > 40) fpsSamples.RemoveAt(0);
                cpuSamples.Add(cpuPct);
                if (cpuSamples.Count > 40) cpuSamples.RemoveAt(0);

                drawSpark(fpsCanvas, fpsLine, fpsArea, fpsSamples, 120);
                drawSpark(cpuCanvas, cpuLine, cpuArea, cpuSamples, 100);
            } catch {}
        };
        updateTelemetry();
        perfTimer.Tick += (s,e) => updateTelemetry();
        perfTimer.Start();

        // Optimal Profile Recommendation
        GameEntry gameForRec = runningGame ?? selectedGame;
        string sysForRec = gameForRec != null ? gameForRec.ConsoleTag : (selectedFilter != "ALL" && selectedFilter != "FAV" ? selectedFilter : "PS2");
        double avgFpsForRec = initFps;
        if (gameForRec != null && perfHistory.TryGetValue(LibraryHelper.GetGameStatKey(gameForRec.FilePath), out var recPh))
            avgFpsForRec = recPh.AvgFps;
        var recPreset = PerformanceCenterEngine.RecommendPreset(avgFpsForRec, sysForRec);

        var recCard = new Border { CornerRadius = new CornerRadius(9), Padding = new Thickness(14,9,14,9), Margin = new Thickness(0,0,0,12), Background = new SolidColorBrush(Color.FromArgb(0xFF,0x08,0x09,0x0C)), BorderBrush = new SolidColorBrush(Color.FromArgb(0xFF,0x16,0x19,0x22)), BorderThickness = new Thickness(1) };
        var recPanel = new DockPanel();
        var applyRecBtn = new Button { Content = StoreL("Tövsiyəni Tətbiq Et","Apply Optimal Preset","Öneriyi Uygula","Применить профиль","Aplicar Óptimo"), Height = 28, Padding = new Thickness(12,0,12,0), FontSize = 11.5, FontWeight = FontWeights.SemiBold };
        applyRecBtn.Click += (s,e)=>{ ApplyVisualPreset(recPreset); ShowPs5Toast("Optimal Profile Applied", recPreset.ToString(), true); };
        DockPanel.SetDock(applyRecBtn, Dock.Right);
        recPanel.Children.Add(applyRecBtn);
        var recInner = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        recInner.Children.Add(new Border { Width = 7, Height = 7, CornerRadius = new CornerRadius(3.5), Background = new SolidColorBrush(Color.FromArgb(0xFF, 0x10, 0xB9, 0x81)), Margin = new Thickness(0,0,9,0), VerticalAlignment = VerticalAlignment.Center });
        recInner.Children.Add(new TextBlock { Text = StoreL("Optimal Profil Tövsiyəsi: ","Optimal Profile Recommendation: ","Optimal Profil Önerisi: ","Рекомендуемый профиль: ","Perfil Óptimo: ") + recPreset.ToString() + " (" + sysForRec + ")", FontSize = 12.5, FontWeight = FontWeights.Medium, Foreground = System.Windows.Media.Brushes.White, VerticalAlignment = VerticalAlignment.Center });
        recPanel.Children.Add(recInner);
        recCard.Child = recPanel;
        Grid.SetRow(recCard, 3);
        root.Children.Add(recCard);

        // History card
        var hist = new StackPanel();
        hist.Children.Add(new TextBlock { FontFamily = perfHeadFont, Text = StoreL("Oyun üzrə Performans Tarixçəsi","Per-Game Performance History","Oyun Performans Geçmişi","История производительности по играм","Historial de Rendimiento"), FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = System.Windows.Media.Brushes.White, Margin = new Thickness(0,0,0,8) });
        if (perfHistory.Count == 0)
        {
            hist.Children.Add(new Border { CornerRadius = new CornerRadius(9), Padding = new Thickness(16,14,16,14), Background = new SolidColorBrush(Color.FromArgb(0xFF,0x08,0x09,0x0C)), BorderBrush = new SolidColorBrush(Color.FromArgb(0xFF,0x16,0x19,0x22)), BorderThickness = new Thickness(1), Child = new TextBlock { Text = StoreL("Oyun oynadıqca hər oyun üçün FPS və Frame Time qrafikləri burada toplanacaq.","Per-game FPS and Frame Time bars will appear here as you play.","Oynadıkça her oyun için FPS verileri burada görünecek.","Статистика FPS по играм появится во время игры.","El historial por juego aparecerá al jugar."), FontSize = 12, Foreground = new SolidColorBrush(Color.FromArgb(0xFF,0x78,0x82,0x94)) } });
        }
        else
        {
            foreach (var ph in perfHistory.Values)
            {
                double fpsFrac = Math.Max(0.05, Math.Min(1.0, ph.AvgFps / 120.0));
                var rowPanel = new StackPanel();
                var rowDock = new DockPanel();
                var rightValue = new TextBlock { Text = string.Format("{0:0.0} FPS • {1:0.0} ms ({2})", ph.AvgFps, ph.AvgFrameMs, ph.Samples), FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromArgb(0xFF,0xD2,0xDA,0xE8)) };
                DockPanel.SetDock(rightValue, Dock.Right);
                rowDock.Children.Add(rightValue);
                rowDock.Children.Add(new TextBlock { Text = string.IsNullOrEmpty(ph.Title) ? ph.GameKey : ph.Title, FontSize = 12.5, FontWeight = FontWeights.Medium, Foreground = System.Windows.Media.Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis });
                rowPanel.Children.Add(rowDock);
                var barGrid = new Grid { Height = 3.5, Margin = new Thickness(0,6,0,0) };
                barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(fpsFrac, GridUnitType.Star) });
                barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.001, 1.0 - fpsFrac), GridUnitType.Star) });
                var barBg = new Border { CornerRadius = new CornerRadius(2), Background = new SolidColorBrush(Color.FromArgb(0xFF,0x14,0x17,0x20)) };
                Grid.SetColumnSpan(barBg, 2);
                var barFill = new Border { CornerRadius = new CornerRadius(2), Background = new SolidColorBrush(NintendoRed) };
                Grid.SetColumn(barFill, 0);
                barGrid.Children.Add(barBg);
                barGrid.Children.Add(barFill);
                rowPanel.Children.Add(barGrid);
                hist.Children.Add(new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(12,8,12,8), Margin = new Thickness(0,0,0,6), Background = new SolidColorBrush(Color.FromArgb(0xFF,0x08,0x09,0x0C)), BorderBrush = new SolidColorBrush(Color.FromArgb(0xFF,0x16,0x19,0x22)), BorderThickness = new Thickness(1), Child = rowPanel });
            }
        }
        var histScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = hist };
        Grid.SetRow(histScroll, 4);
        root.Children.Add(histScroll);

        dlg.Closed += (s,e) => perfTimer.Stop();
        border.Child = root;
        dlg.Content = border;
        dlg.KeyDown += (s,e)=>{ if(e.Key == System.Windows.Input.Key.Escape) dlg.Close(); };
        dlg.ShowDialog();
    }
}
}

/*
 * Holds the window's shared mutable state for the other parts of the partial class: library data
 * and filters, personalization and core settings with their defaults, video, audio and
 * docked-engine bookkeeping, pad edge flags, timers, references to controls built at start-up, and
 * the theme palette. Apart from the static BuiltInAvatarGlyphs, every field belongs to one window,
 * and no field is guarded by a lock. The dialogs in this document read baseDir, allGames,
 * selectedGame, controllerProfiles and activeCustomTheme from here, and they write selectedFilter
 * and controllerProfiles.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace LorvaRen
{
    // The window's own state. Fields built from baseDir, the viewport pieces and the parts
    // made by BuildEditorialConsoleUI are created by the constructor and the UI builder.
    public partial class NexusWindow : Window
    {
        // Engine and paths
        private string baseDir;
        private string thumbsDir;
        private LibretroHost host;
        private SuperScalerEngine superScaler;

        // Library
        private List<GameEntry> allGames = new List<GameEntry>();
        /// <summary>
        /// May be null. RefreshLibraryAndSelect highlights this entry again when a freshly added
        /// path is not found in the rescanned list.
        /// </summary>
        private GameEntry selectedGame;
        /// <summary>
        /// Kept apart from selectedGame, so the highlighted entry and the running one can differ.
        /// </summary>
        private GameEntry runningGame;
        /// <summary>
        /// RefreshLibraryAndSelect forces this back to "ALL" before it rescans, so a newly added
        /// game is not filtered out of view.
        /// </summary>
        private string selectedFilter = "ALL";
        private string searchQuery = "";
        /// <summary>
        /// Starts null, while activeCollectionFilter starts as an empty string, so the two filters
        /// use different values for "no filter".
        /// </summary>
        private string activeGenreFilter;
        private string activeCollectionFilter = "";
        /// <summary>
        /// Maps a collection name to a set of member strings. The dictionary and the sets all use
        /// the default ordinal comparer, so names and members are case-sensitive, and a member
        /// added twice is stored once.
        /// </summary>
        private Dictionary<string, HashSet<string>> userCollections = new Dictionary<string, HashSet<string>>();
        /// <summary>
        /// Case-sensitive like userCollections. A shelf name is either present in the set or
        /// absent.
        /// </summary>
        private HashSet<string> collapsedShelves = new HashSet<string>();
        private string librarySortMode = "RECENT";
        /// <summary>
        /// These stores start null and are filled later. Each must be assigned before use: the
        /// TryGetValue call in OpenControllerStudioDialog, for example, throws a
        /// NullReferenceException on a null field.
        /// </summary>
        private Dictionary<string, GameStatRecord> gameStats;
        private Dictionary<string, GameMetadataRecord> metadataCache;
        private Dictionary<string, MuseumEntry> museumEntries;
        private Dictionary<string, long> monthlyPlaytimeHistory;
        private Dictionary<string, PerfHistoryEntry> perfHistory;
        /// <summary>
        /// Keyed by the scope strings "GAME:&lt;stat key&gt;", "CON:&lt;upper-case console tag&gt;"
        /// or "GLOBAL", as OpenControllerStudioDialog builds them.
        /// </summary>
        private Dictionary<string, ControllerProfileDef> controllerProfiles;
        private List<IPlayBoxExtension> loadedExtensions;
        private Key[] keyBindingsP1;
        /// <summary>
        /// Flags that mark long background jobs as running. Each is a plain bool with no lock.
        /// </summary>
        private bool boxartScrapeRunning;
        private bool metadataScrapeRunning;
        private bool ps4UnpackInProgress;
        private bool ps3MountInProgress;
        private string mountedPs3IsoPath;
        /// <summary>
        /// One instance is reused for every random pick, because Random objects created close
        /// together can share a time-based seed and repeat the same sequence. Random is not
        /// thread-safe, so calls from several threads at once can corrupt its state.
        /// </summary>
        private readonly Random rngRandom = new Random();

        // Personalization (saves\personalization.cfg). Keys read with "!= 0" default to on.
        private bool bootSplashEnabled = true;
        private bool bootSoundEnabled = true;
        private bool menuSfxEnabled = true;
        /// <summary>
        /// Starts at 65 percent.
        /// </summary>
        private int sfxVolumePercent = 65;
        private string accentPreset = "COBALT";
        private string customAccentHex = "";
        private string userDisplayName = "";
        private bool bootVoiceGreetingEnabled = true;
        private int bootVoiceGender;
        private string appPasswordHash = "";
        /// <summary>
        /// Several settings are small integer modes rather than enums. backdropOpacityLevel and
        /// cardSizeMode start at 1, while wallpaperFitMode and bootVoiceGender start at 0.
        /// </summary>
        private int backdropOpacityLevel = 1;
        private bool consoleBezelEnabled = true;
        private bool discordRpcEnabled = true;
        private bool instantReplayEnabled = true;
        private bool libraryGridMode;
        private bool bookshelfMode;
        private int cardSizeMode = 1;
        private bool swapNintendoFaceButtons;
        private bool wasdKeyProfile;
        private string customWallpaperPath = "";
        private int wallpaperFitMode;
        /// <summary>
        /// Percent; 100 starts the wallpaper fully opaque.
        /// </summary>
        private int wallpaperOpacityPercent = 100;
        private string customBootSoundPath = "";
        /// <summary>
        /// Seconds, starting at 10. The two continue flags after it default to false.
        /// </summary>
        private int customBootSoundLimitSeconds = 10;
        private bool customBootSoundContinueAfterLimit;
        private bool customBootSoundContinueOnSkip;
        private bool customBootVideoMuted;
        private bool customBootSoundMuted;
        private string customBootVideoPath = "";
        private string customBootImagePath = "";
        private string customClickSoundPath = "";
        private string customTabSoundPath = "";
        /// <summary>
        /// Starts at 0, the index of BuiltInAvatarGlyphs that is never shown.
        /// </summary>
        private int profileAvatarId;
        private string customAvatarPath = "";
        private bool clockUse12Hour;
        private bool showBatteryIndicator = true;
        /// <summary>
        /// Starts at "ALL", the same value selectedFilter starts with.
        /// </summary>
        private string startupFilterMode = "ALL";
        private bool zenModeHideHero;
        private bool quickResumeEnabled = true;
        private bool cardPreviewMusicEnabled = true;
        private bool gamepadHotkeysEnabled = true;
        private int emulatorPowerMode = 1;
        private int crtScanlineAlpha = 90;
        /// <summary>
        /// Null stands for the default theme. The marketplace's default button applies null, and
        /// while this field is null no theme row counts as active.
        /// </summary>
        private PlayBoxThemeDef activeCustomTheme;
        private bool isDarkMode;
        private bool hdNativeWindowMode;

        // Grid and bookshelf both lay the library out vertically.
        private bool IsEffectiveGridMode { get { return libraryGridMode || bookshelfMode; } }

        // Glyphs 1 to 6 are the built-in avatars; index 0 is never shown.
        private static readonly string[] BuiltInAvatarGlyphs = { "\uE77B", "\uE77B", "\uE7FC", "\uE734", "\uE945", "\uEB51", "\uE909" };

        // Core quality (saves\core_settings.cfg)
        private int coreResScale = 2;
        private string coreNdsLayout = "top-bottom";
        private bool corePs1Enhanced;
        private bool coreWidescreen;
        private bool coreGbaColorCorr;

        // Video and graphics
        private bool inGameplayView;
        private WriteableBitmap writeableBmp;
        /// <summary>
        /// Set to -1 before any frame is drawn, which is below any sequence number of zero or more.
        /// </summary>
        private long lastRenderedSeq = -1;
        private bool fsrSuperResEnabled;
        private bool frameGen2xEnabled;
        private bool pixelSharpEnabled;
        private bool smoothBilinear;
        private bool crtEnabled;
        /// <summary>
        /// A double, so the step can be fractional; starts at 3.
        /// </summary>
        private double crtScanlineStep = 3;
        private bool perfHudEnabled;
        private bool showingSubFrame;
        private bool vsyncHooked;
        private bool isBorderlessFullscreen;
        /// <summary>
        /// Slot numbering starts at 1 here, not 0.
        /// </summary>
        private int activeSlot = 1;
        private bool hdExplicitBezelEnabled;
        private List<double> hudFrameTimes = new List<double>();
        /// <summary>
        /// Started when the window object is built, so the first measured interval runs from
        /// construction, not from the first presented frame.
        /// </summary>
        private readonly Stopwatch presentFpsWatch = Stopwatch.StartNew();
        private int presentedFrameCount;
        private int measuredPresentFps;
        private int playtimeTickAccum;
        /// <summary>
        /// Also set at construction. The first CPU sample's time delta therefore spans from window
        /// creation, with lastCpuTotalMs still at 0.
        /// </summary>
        private DateTime lastCpuSampleUtc = DateTime.UtcNow;
        private double lastCpuTotalMs;
        /// <summary>
        /// Left at the default DateTime, the smallest possible value, so any elapsed-time check
        /// against it passes on the first look.
        /// </summary>
        private DateTime lastBatteryCheckUtc;

        // Audio of the external engines
        private bool useSystemVolume = true;
        private int extAudioVolume = 100;
        /// <summary>
        /// Starts at 100, equal to extAudioVolume.
        /// </summary>
        private int savedUnmutedVol = 100;
        private bool extAudioMuted;
        private int extAudioDeviceWaveId = -1;
        private bool extAudioPending;
        private bool extAudioPendingDevice;
        private int extAudioRetryTicks;

        // Docked HD engines
        private Process dockedEngineProc;
        /// <summary>
        /// IntPtr.Zero stands for no window handle.
        /// </summary>
        private IntPtr dockedEngineHwnd = IntPtr.Zero;
        private uint attachedEngineTid;
        private string activeDockedTag;
        private string activePs4EngineDir;
        private bool activePs4HasDlss;
        private bool hdDlssLiveState;
        private DispatcherTimer dockWatchTimer;
        private Window hdOverlayHudWindow;
        private Window hdQuickOverlayWindow;
        private Window hdFxOverlayWindow;
        private Grid hdFxBezelGrid;
        private Border hdFxBezelLeftAccent;
        private Border hdFxBezelRightAccent;
        private Border hdFxCrtBorder;
        private Border hdFxToneBorder;
        private TextBlock txtHdFxBezelConsole;
        private TextBlock txtHdHudTop;
        private TextBlock txtHdHudSub;
        /// <summary>
        /// A System.Threading.Timer runs its callbacks on pool threads, unlike the DispatcherTimer
        /// fields. Code in those callbacks cannot touch WPF controls directly and must go through
        /// the Dispatcher.
        /// </summary>
        private System.Threading.Timer hdTelemetryTimer;
        private int hdTelemetrySampling;
        /// <summary>
        /// readonly fixes only the list reference; counters can still be added to it and removed
        /// from it.
        /// </summary>
        private readonly List<PerformanceCounter> hdGpuCounters = new List<PerformanceCounter>();
        /// <summary>
        /// Set to -1 before any process id has been cached; real process ids are never negative.
        /// </summary>
        private int hdCachedGpuPid = -1;
        private int hdGpuRefreshTick;
        private double hdLastCpuMs;
        private DateTime hdLastCpuUtc = DateTime.UtcNow;
        /// <summary>
        /// Another pool-thread timer. The bool fields below it keep the previous state of each
        /// watched input, and the long holds a tick count.
        /// </summary>
        private System.Threading.Timer ps4GestureTimer;
        private int ps4GestureBusy;
        private bool ps4PrevE;
        private bool ps4PrevF1;
        private bool ps4PrevAltDir;
        private bool ps4EHoldingTouch;
        private long ps4EDownTick;

        // Pad edges (press fires on false -> true)
        private bool prevPadUp, prevPadDown, prevPadLeft, prevPadRight;
        private bool prevPadConfirm, prevPadCancel, prevPadLoad, prevPadFav;
        private bool prevPadL1, prevPadR1, prevPadSelect, prevPsHome;
        private bool prevPadChordSave, prevPadChordLoad, prevPadChordMenu, prevPadChordHud;
        private bool padTurboChordHeld;
        private bool prevToastPadConnected;
        private string prevToastPadLabel;
        private Action<string> activeModalPadHandler;

        // In-game overlay menu
        private StackPanel overlayItemsPanel;
        /// <summary>
        /// Label and action pairs in menu order. overlaySel indexes this list, so it must stay
        /// within 0 to Count - 1 whenever the list changes.
        /// </summary>
        private List<KeyValuePair<string, Action>> overlayActions = new List<KeyValuePair<string, Action>>();
        private int overlaySel;
        private bool overlayOpen;
        private bool overlayPrevPaused;

        // Timers
        private DispatcherTimer telemetryTimer;
        private DispatcherTimer frameGenTimer;
        private DispatcherTimer autoTranslateTimer;
        private DispatcherTimer subtitleHideTimer;
        private DispatcherTimer padToastTimer;
        private DispatcherTimer trophyBannerTimer;
        private DispatcherTimer stageToastTimer;
        private bool autoTranslateWatch;
        private long lastAutoTransHash;

        // Start-up, lock and banners
        private Grid bootSplashOverlay;
        private Action dismissBootSplashAction;
        private Grid appLockOverlay;
        private bool appLockActive;
        private bool startupVoiceGreetingSpoken;
        private Border trophyBannerBorder;

        // Shelf, tab strip and stage bar scrolling
        private bool isSmoothAnimating;
        private double smoothTargetOffset;
        private bool isDraggingScrubber;
        private bool isHoveringScrubber;
        /// <summary>
        /// Drag state comes in triples for the shelf, the tab strip and the stage bar: an active
        /// flag, the start point and the scroll offset at the start.
        /// </summary>
        private bool isDraggingShelf;
        private bool shelfDragMoved;
        private Point shelfDragStartPt;
        private double shelfDragStartOffset;
        private bool isDraggingNavTabs;
        private Point navTabsDragStart;
        private double navTabsStartOffset;
        private bool isDraggingStageBar;
        private Point stageBarDragStart;
        private double stageBarStartOffset;

        // Viewport pieces (created by the constructor)
        private Grid sharedViewportGrid;
        private Image sharedGameImage;
        private Canvas sharedCrtCanvas;
        private Grid consoleBezelOverlay;
        private Border bezelLeftAccent;
        private Border bezelRightAccent;
        private TextBlock txtBezelConsole;
        private Border perfHudBorder;
        private TextBlock txtHudFps;
        private TextBlock txtHudStats;
        private TextBlock txtHudEngine;
        private Polyline hudFrameGraph;
        private Border subtitleOverlayBorder;
        private Border stageToastBorder;
        private TextBlock txtStageNotice;
        private Border flashOverlayBorder;

        // Parts made by BuildEditorialConsoleUI
        private Grid rootContainer;
        private Grid launcherView;
        private Grid gameplayView;
        private RowDefinition launcherShowcaseRow;
        private RowDefinition launcherShelfRow;
        private Image homeWallpaperImage;
        private StackPanel brandBoxPanel;
        private TextBlock txtBrandWordmark;
        private TextBlock txtClock;
        private StackPanel batteryStatusBadge;
        private TextBlock txtBatteryIcon;
        private TextBlock txtBatteryPct;
        private ScrollViewer navTabsScroller;
        private StackPanel navTabsPanel;
        private Grid searchOverlayGrid;
        private TextBox txtLibrarySearch;
        private TextBlock txtSearchHint;
        private Button btnHomeOpenRom, btnHomeScanFolder, btnHomeStore, btnHomeImport, btnHomeCaptures;
        private Button btnHomeStats, btnHomeSort, btnHomeCollection, btnHomeViewMode, btnHomeZen;
        private Button btnHomeFsr, btnHomePowerMode, btnHomeMute, btnHomeControls, btnHomeLang;
        private Button btnHomeTheme, btnHomeSettings, btnHomeGuide, btnHomeRandom;
        private Border showcaseCardRef;
        private Border showcaseMonitorBezel;
        private DropShadowEffect monitorGlowEffect;
        private Image showcaseBackdropImage;
        private Image showcaseStaticCoverImage;
        private Border showcaseAmbientGlow;
        private Border showcaseGlassSheen;
        private Border showcaseConsoleBadge;
        private StackPanel showcaseFallbackBox;
        private TextBlock txtFallbackTag;
        private TextBlock txtFallbackTitle;
        private TextBlock txtShowcaseConsole;
        private TextBlock txtShowcaseTitle;
        private TextBlock txtShowcaseMeta;
        private TextBlock txtShowcaseDesc;
        private WrapPanel showcaseActivityPanel;
        private Border showcaseQuickHubCard;
        private Button btnShowcasePlay, btnShowcaseLoadSaved, btnShowcaseFav, btnShowcaseRemove, btnShowcaseStop;
        private Grid shelfAreaRef;
        private TextBlock lblShelfHeader;
        private TextBlock lblShelfSubHint;
        private ColumnDefinition shelfLeftCol;
        private ColumnDefinition shelfRightCol;
        private RowDefinition shelfScrubberRow;
        private Button shelfCirclePrev;
        private Button shelfCircleNext;
        private ScrollViewer shelfScroller;
        private StackPanel shelfRowPanel;
        private WrapPanel shelfGridPanel;
        private StackPanel shelfBookshelfPanel;
        private Border scrubberRail;
        private Border scrubberThumb;
        private Canvas scrubberTrackCanvas;
        private ScrollViewer footerPromptsScroller;
        private StackPanel footerKeyPromptsPanel;
        private TextBlock txtFooterFps;
        private Border cinemaViewportHost;
        private TextBlock txtStageTitle;
        private TextBlock txtStageFps;
        private Border stageFpsBadgeWrap;
        private Border stagePodSaveWrap;
        private ScrollViewer stageToolbarScroller;
        private Button btnStageBack, btnStagePause, btnStageRewind, btnStageSpeed, btnStageReset;
        private Button btnStageSave, btnStageLoad, btnStageSlot, btnStageShot, btnStageRec, btnStageReplay;
        private Button btnStageFsr, btnStagePowerMode, btnStagePerfHud, btnStageVol, btnStageCheats;
        private Button btnStageControls, btnStageFolder;

        // Theme. The light palette; ApplyThemeBrushes swaps in the dark one and recolours the
        // Brush* fields in place, so they stay mutable.
        private readonly Color BgShell = Color.FromArgb(255, 236, 239, 244);
        private readonly Color BgSurface = Color.FromArgb(255, 255, 255, 255);
        private readonly Color LineSubtle = Color.FromArgb(255, 218, 223, 232);
        private readonly Color InkPrimary = Color.FromArgb(255, 24, 28, 36);
        private readonly Color InkSecondary = Color.FromArgb(255, 90, 100, 116);
        private readonly Color SonyCobalt = Color.FromArgb(255, 0, 112, 209);
        private readonly Color NintendoRed = Color.FromArgb(255, 230, 0, 18);
        /// <summary>
        /// The store dialog uses this colour for each item's source line.
        /// </summary>
        private readonly Color SwitchFocus = Color.FromArgb(255, 0, 169, 224);
        private readonly Color ConsoleDark = Color.FromArgb(255, 24, 28, 38);
        private readonly SolidColorBrush BrushShell = new SolidColorBrush(Color.FromArgb(255, 236, 239, 244));
        private readonly SolidColorBrush BrushSurface = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
        private readonly SolidColorBrush BrushSurfaceAlt = new SolidColorBrush(Color.FromArgb(255, 244, 246, 250));
        private readonly SolidColorBrush BrushLine = new SolidColorBrush(Color.FromArgb(255, 218, 223, 232));
        private readonly SolidColorBrush BrushInkPrimary = new SolidColorBrush(Color.FromArgb(255, 24, 28, 36));
        private readonly SolidColorBrush BrushInkSecondary = new SolidColorBrush(Color.FromArgb(255, 90, 100, 116));
        private readonly SolidColorBrush BrushTrack = new SolidColorBrush(Color.FromArgb(255, 229, 233, 240));
        private readonly SolidColorBrush BrushAccent = new SolidColorBrush(Color.FromArgb(255, 0, 112, 209));
        /// <summary>
        /// Each family string lists fallbacks separated by commas; WPF uses the next name when a
        /// font is not installed.
        /// </summary>
        private readonly FontFamily FontDisplay = new FontFamily("Segoe UI Variable Display, Segoe UI");
        private readonly FontFamily FontBody = new FontFamily("Segoe UI Variable Text, Segoe UI");
        private readonly FontFamily FontFluent = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
    }
}

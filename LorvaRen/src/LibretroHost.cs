/*
 * Hosts a libretro core loaded from a DLL. It resolves the core's exports, registers the On*
 * callbacks, loads a ROM (extracting zips when needed) and runs retro_run on a worker thread paced
 * to the core's frame rate. UI requests that change core state are marshalled to that thread
 * through RunOnCoreThread, and coreExecLock serializes the calls into the core. OnVideoRefresh
 * converts frames into a back buffer that is swapped with FrontPixels under FrameLock; audio goes
 * to AudioEngine; input comes from key arrays plus XInput and joystick polling. Save states,
 * rewind, run-ahead, SRAM, cheats and disk swapping share the serialize and environment hooks, and
 * UnloadCurrentInternal tears them down.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Collections.Generic;

namespace LorvaRen
{
    public partial class LibretroHost : IDisposable
    {
        /// <summary>
        /// Every 12th frame of normal play is compressed into a rewind snapshot. With at most 75
        /// kept, the history covers 12 × 75 = 900 frames, about 15 seconds at 60 fps.
        /// </summary>
        private const int REWIND_INTERVAL_FRAMES = 12;
        /// <summary>
        /// When the list is full, the oldest snapshot is removed before a new one is appended, so
        /// the count never exceeds this value.
        /// </summary>
        private const int REWIND_MAX_SNAPSHOTS = 75;
        /// <summary>
        /// Module handle from Win32.LoadLibrary. Zero means no core is loaded, and
        /// UnloadCurrentInternal uses that to decide whether unload_game, deinit and FreeLibrary
        /// are due.
        /// </summary>
        private nint hDll = IntPtr.Zero;
        /// <summary>
        /// Held around calls into the core (run, serialize, cheats, disk control, load and unload)
        /// so the worker loop and other threads do not enter the core at the same time.
        /// </summary>
        private readonly object coreExecLock = new object();
        public string LoadedCoreName = "Ready";
        public string LoadedCoreVersion = "";
        public string LoadedRomName = "";
        /// <summary>
        /// Sets the pace of the worker loop. ApplyTimingInfo replaces it with the core's timing and
        /// falls back to 60 when the reported value is out of range.
        /// </summary>
        public double TargetFps = 60.0;
        /// <summary>
        /// Input rate handed to AudioEngine.SetInputSampleRate; it stays at 44100 until a core
        /// reports a plausible rate.
        /// </summary>
        public double CoreSampleRate = 44100.0;

        /// <summary>
        /// Pixel format announced through SET_PIXEL_FORMAT: 0 for 0RGB1555, 1 for XRGB8888, 2 for
        /// RGB565. It is reset to 0 before each load, which matches libretro's default format.
        /// </summary>
        public int PixelFormat;

        // libretro core entry points
        private proc_retro_init retro_init;
        private proc_retro_deinit retro_deinit;
        private proc_retro_get_system_info retro_get_system_info;
        private proc_retro_get_system_av_info retro_get_system_av_info;
        private proc_retro_set_environment retro_set_environment;
        private proc_retro_set_video_refresh retro_set_video_refresh;
        private proc_retro_set_audio_sample retro_set_audio_sample;
        private proc_retro_set_audio_sample_batch retro_set_audio_sample_batch;
        private proc_retro_set_input_poll retro_set_input_poll;
        private proc_retro_set_input_state retro_set_input_state;
        private proc_retro_set_controller_port_device retro_set_controller_port_device;
        private proc_retro_reset retro_reset;
        private proc_retro_run retro_run;
        private proc_retro_load_game retro_load_game;
        private proc_retro_unload_game retro_unload_game;
        /// <summary>
        /// The serialize functions back save states, rewind, run-ahead and netplay state transfer.
        /// Each may be null when the core does not export it, and every caller checks before use.
        /// </summary>
        private proc_retro_serialize_size retro_serialize_size;
        private proc_retro_serialize retro_serialize;
        private proc_retro_unserialize retro_unserialize;
        private proc_retro_get_memory_data retro_get_memory_data;
        private proc_retro_get_memory_size retro_get_memory_size;
        /// <summary>
        /// Null when the core lacks cheat support; ApplyCheats and ApplyCheatList then do nothing.
        /// </summary>
        private proc_retro_cheat_reset retro_cheat_reset;
        private proc_retro_cheat_set retro_cheat_set;

        // Callbacks handed to the core (kept alive as fields so the GC never collects them)
        private retro_environment_t cbEnvironment;
        private retro_video_refresh_t cbVideoRefresh;
        private retro_audio_sample_t cbAudioSample;
        private retro_audio_sample_batch_t cbAudioBatch;
        private retro_input_poll_t cbInputPoll;
        private retro_input_state_t cbInputState;
        private retro_set_rumble_state_t cbRumbleState;
        private retro_log_printf_t cbLogPrintf;

        /// <summary>
        /// SetCoreOption sets this flag and GET_VARIABLE_UPDATE reads and clears it, so the core is
        /// told once per batch of changes to re-query its variables.
        /// </summary>
        private volatile bool coreVarsDirty;

        // Disk control interface (multi-disc games)
        private retro_set_eject_state_t diskSetEject;
        /// <summary>
        /// Filled from the disk control interface the core registers. Each stays null when the core
        /// leaves the matching pointer empty, and all five are cleared on unload.
        /// </summary>
        private retro_get_eject_state_t diskGetEject;
        private retro_get_image_index_t diskGetIndex;
        private retro_set_image_index_t diskSetIndex;
        private retro_get_num_images_t diskGetCount;

        /// <summary>
        /// Map every 16-bit pixel value to opaque ARGB. They are built once in the static
        /// constructor, so OnVideoRefresh converts a pixel with one array read.
        /// </summary>
        private static readonly int[] LutRgb565;
        private static readonly int[] LutRgb1555;

        /// <summary>
        /// Native pointers for the rumble and log callbacks, handed to the core through
        /// GET_RUMBLE_INTERFACE and GET_LOG_INTERFACE.
        /// </summary>
        private nint fnRumblePtr = IntPtr.Zero;
        private nint fnLogPtr = IntPtr.Zero;
        /// <summary>
        /// ANSI copies of the system and save directory paths, written into the core's pointer slot
        /// by GET_SYSTEM_DIRECTORY and GET_SAVE_DIRECTORY. They are allocated in the constructor
        /// and freed in Dispose.
        /// </summary>
        private nint systemDirPtr = IntPtr.Zero;
        private nint saveDirPtr = IntPtr.Zero;
        /// <summary>
        /// ROM path and, for cores that take data in memory, the ROM bytes. Both stay allocated
        /// while the game is loaded and are freed at the end of UnloadCurrentInternal.
        /// </summary>
        private nint romPathPtr = IntPtr.Zero;
        private nint romDataPtr = IntPtr.Zero;
        /// <summary>
        /// Path of the .srm file for the loaded game; an empty value disables SRAM load and flush.
        /// </summary>
        private string currentSramFilePath = "";

        // Core değer ömrü (RetroArch ile aynı kavram): dictionary’deki her biri sabit yığın işaretçisi; değiştirmede eski serbest bırakılmaz
        private readonly object optLock = new object();
        /// <summary>
        /// Maps each option key to the native ANSI value pointer that GET_VARIABLE hands to the
        /// core; key lookups ignore case.
        /// </summary>
        private Dictionary<string, nint> optValuePtrs = new Dictionary<string, nint>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Managed copy of each option value, read by GetCoreOption without touching native memory.
        /// </summary>
        private Dictionary<string, string> optStringValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Replaced value pointers wait here and are freed only in Dispose, so a pointer the core
        /// already received stays readable until then.
        /// </summary>
        private List<nint> retiredOptPtrs = new List<nint>();

        // High performance double buffering synchronization frame surfaces
        public readonly object FrameLock = new object();
        /// <summary>
        /// 4194304 ints hold frames up to 2048 × 2048, and OnVideoRefresh rejects larger ones.
        /// FrontPixels is the array readers take under FrameLock. BackPixels is written by the
        /// conversion, and the two swap after each frame.
        /// </summary>
        public int[] FrontPixels = new int[4194304];
        private int[] BackPixels = new int[4194304];
        private int[] RawConvertBuf = new int[1048576];
        public volatile bool EnableSuperRes = true;

        // Hardware GL render (core draws into our own OpenGL context)
        public bool HwRenderEnabled = true;
        /// <summary>
        /// Status text such as "OpenGL 1920x1088", set after a load; it is empty when the core
        /// renders in software.
        /// </summary>
        public string HwRenderInfo = "";
        /// <summary>
        /// Native staging buffer for GL read-back. OnVideoRefresh grows it to width × height × 4
        /// bytes, and HwDestroyContext frees it.
        /// </summary>
        private nint hwReadPtr = IntPtr.Zero;
        /// <summary>
        /// context_reset and context_destroy pointers supplied by the core in SET_HW_RENDER. The
        /// first is called after the game loads, the second before it unloads.
        /// </summary>
        private nint hwResetFn = IntPtr.Zero;
        private nint hwDestroyFn = IntPtr.Zero;
        /// <summary>
        /// Non-null only while a hardware context exists; HwRenderActive and the run-ahead guard
        /// test it.
        /// </summary>
        private HwGlContext hwCtx;
        private int hwReadCap;
        /// <summary>
        /// Copied from the core's bottom_left_origin flag and passed to ReadFrame to choose the row
        /// order.
        /// </summary>
        private bool hwBottomLeft;
        /// <summary>
        /// The framebuffer and proc-address callbacks are stored in fields so the function pointers
        /// written into the core's struct stay backed by live delegates.
        /// </summary>
        private HwGetFbDel hwGetFbCb;
        private HwGetProcDel hwGetProcCb;

        // RetroArch-style core command queue: UI thread marshals side effects onto the core thread
        // (single core owner, avoids cross-thread races).
        private readonly object coreCmdLock = new object();
        /// <summary>
        /// The caller resets it and DrainCoreCmd sets it once the queued action has finished, which
        /// lets RunOnCoreThread block until then.
        /// </summary>
        private readonly System.Threading.ManualResetEventSlim coreCmdDone = new System.Threading.ManualResetEventSlim(false);
        /// <summary>
        /// Holds at most one pending action, because coreCmdLock admits callers one at a time.
        /// </summary>
        private System.Action pendingCoreCmd;

        /// <summary>İşlenen kare sayısı (probing için).</summary>
        public volatile int MeasuredFps = 60;
        /// <summary>
        /// Wall time in milliseconds of the last locked core step, including run-ahead and rewind
        /// capture.
        /// </summary>
        public double CoreFrameTimeMs = 0.4;

        public string ConnectedPadLabel = "";
        /// <summary>İkinci fiziksel pad (XInput Pad 2 veya ikinci DInput).</summary>
        public string ConnectedPad2Label = "";

        /// <summary>
        /// Its state callback is wired in the constructor; OnInputPoll publishes local input to it
        /// and OnInputState reads the peer's mask from it.
        /// </summary>
        public NetplayEngine Netplay = new NetplayEngine();

        /// <summary>
        /// Indexed by libretro joypad IDs 0–15: 0 B, 1 Y, 2 SELECT, 3 START, 4–7
        /// UP/DOWN/LEFT/RIGHT, 8 A, 9 X, 10/11 L/R, 12/13 L2/R2, 14/15 L3/R3. PollAllControllers
        /// writes the Pad* arrays, and a button counts as pressed when either the Key or the Pad
        /// array has it set.
        /// </summary>
        public bool[] KeyButtons = new bool[16];
        public bool[] PadButtons = new bool[16];
        public bool[] KeyButtonsP2 = new bool[16];
        public bool[] PadButtonsP2 = new bool[16];
        /// <summary>
        /// Analog slots: 0/1 are left stick X/Y, 2/3 right stick X/Y, 4/5 left and right trigger,
        /// all in libretro's signed 16-bit range.
        /// </summary>
        public short[] PadAnalogP1 = new short[6];
        public short[] PadAnalogP2 = new short[6];
        /// <summary>
        /// XInput user index assigned to each player in the last poll, or -1 when that player has
        /// no XInput pad; rumble output uses these.
        /// </summary>
        private int xinputSlotP1 = -1;
        private int xinputSlotP2 = -1;
        /// <summary>
        /// Last strong and weak rumble strength for ports 0 and 1, sent together in one
        /// XInputSetState call.
        /// </summary>
        private readonly ushort[] rumbleStrong = new ushort[2];
        private readonly ushort[] rumbleWeak = new ushort[2];
        public volatile bool RumbleEnabled = true;
        /// <summary>
        /// Turned off for good after the first exception from XInput; from then on only joystick
        /// polling runs and rumble output stops.
        /// </summary>
        private bool xinputAvailable = true;

        private readonly object rewindLock = new object();
        /// <summary>
        /// Deflate-compressed save states, oldest first. Guarded by rewindLock because
        /// RewindSnapshotsAvailable can read it from other threads.
        /// </summary>
        private readonly List<byte[]> rewindSnapshots = new List<byte[]>();
        /// <summary>
        /// Native buffer shared by capture and restore. It grows to the largest size needed and is
        /// freed in Dispose.
        /// </summary>
        private nint rewindScratchBuf = IntPtr.Zero;
        /// <summary>
        /// Limits rewind playback to one snapshot every 110 ms.
        /// </summary>
        private Stopwatch rewindStepWatch = Stopwatch.StartNew();
        public volatile bool RewindActive;
        /// <summary>
        /// Real frames since the last snapshot; ClearRewindBuffer resets it.
        /// </summary>
        private int rewindFrameTick;
        /// <summary>
        /// Result of retro_serialize_size, measured once after load. A value of 0 means unknown and
        /// disables both rewind capture and run-ahead.
        /// </summary>
        private int cachedSerializeSize;
        private int rewindScratchCap;
        /// <summary>
        /// Fast-forward factor. It divides the frame budget and thins the audio. At 1 (normal
        /// speed), adaptive audio pacing and run-ahead are active.
        /// </summary>
        public volatile int SpeedMultiplier = 1;
        /// <summary>
        /// Holds the state saved before the run-ahead frame; it grows together with runAheadCap.
        /// </summary>
        private nint runAheadBuf = IntPtr.Zero;
        public volatile bool IsGameRunning = false;
        public volatile bool IsPaused = false;
        public volatile bool RunAheadEnabled = false;   // RetroArch-style run-ahead 1 (costs an extra frame of CPU)

        /// <summary>Run-ahead geçici ilerlemesi — çıkış sesini kirletmesin diye true iken atlanır.</summary>
        private volatile bool suppressAudioCallback = false;

        /// <summary>Run-ahead için ayrılan buffer ve güncel kapasitesi (serialize_size değişebilir → yeniden ayır).</summary>
        private int runAheadCap = 0;

        private Thread workerThread;
        /// <summary>
        /// Set by Dispose to end DedicatedEmulationLoop after its current pass.
        /// </summary>
        private volatile bool stopWorker = false;
        private string baseDir;
        /// <summary>
        /// Folder under saves where zip contents are extracted, one subfolder per archive.
        /// </summary>
        private string tempExtractDir;

        // Gamepad input matrix
        public volatile bool HardwareGamepadConnected = false;
        public volatile bool HardwareGamepad2Connected = false;
        public volatile bool IsPlayStationPad = false;
        public volatile bool PsHomeButtonPressed = false;

        // Nintendo layout preference: swaps A<->B and X<->Y on the joypad face buttons.
        public bool SwapNintendoFaceButtons = false;

        // Shared audio backend
        public StudioAudioEngine AudioEngine = null;
        public MediaCaptureEngine CaptureEngine = null;

        // Lightgun / pointer state
        public volatile short PointerX = 0;
        public volatile short PointerY = 0;
        public volatile bool PointerPressed = false;

        // Scaling
        public SuperScalerEngine Scaler = null;
        public int FrameWidth = 0;
        public int FrameHeight = 0;
        /// <summary>
        /// Incremented on every buffer swap, so a reader can tell a new frame from one it has
        /// already seen.
        /// </summary>
        public long FrameSequence = 0;

        /// <summary>
        /// When set while no game runs, the worker loop sleeps 250 ms per pass and skips controller
        /// polling.
        /// </summary>
        public volatile bool SuspendBackgroundActivity;
        /// <summary>
        /// True during CaptureRomCoverPixels. Hardware rendering is declined, and frames are not
        /// sent to the capture engine.
        /// </summary>
        private volatile bool inCoverCapture = false;

        /// <summary>
        /// Expands each 5- or 6-bit channel to 8 bits with x × 255 / max, so the channel extremes
        /// become 0 and 255. Example for RGB565 value 0xF800: r5 = 31 becomes 255, g6 = 0 and b5 =
        /// 0, giving 0xFFFF0000. The 1555 table ignores bit 15, so two values that differ only
        /// there map to the same colour.
        /// </summary>
        static LibretroHost()
        {
            LutRgb565 = new int[65536];
            LutRgb1555 = new int[65536];
            for (int i = 0; i < 65536; i++)
            {
                int r5 = (i >> 11) & 0x1F;
                int g6 = (i >> 5) & 0x3F;
                int b5 = i & 0x1F;
                int r8 = (r5 * 255) / 31;
                int g8 = (g6 * 255) / 63;
                int b8 = (b5 * 255) / 31;
                LutRgb565[i] = (unchecked((int)0xFF000000)) | (r8 << 16) | (g8 << 8) | b8;

                // 0RGB1555 keeps red in bits 10–14, green in 5–9 and blue in 0–4, each 5 bits
                // wide.
                int r15 = (i >> 10) & 0x1F;
                int g15 = (i >> 5) & 0x1F;
                int b15 = i & 0x1F;
                int r8_1 = (r15 * 255) / 31;
                int g8_1 = (g15 * 255) / 31;
                int b8_1 = (b15 * 255) / 31;
                LutRgb1555[i] = (unchecked((int)0xFF000000)) | (r8_1 << 16) | (g8_1 << 8) | b8_1;
            }
        }

        public bool HwRenderActive => hwCtx != null;

        // Marshals an action onto the core thread and waits (RetroArch pattern: side effects happen on the owner thread)
        private void RunOnCoreThread(System.Action act)
        {
            // Runs the action inline when there is no worker, when it has exited, or when the
            // caller is already the worker, since waiting on itself would never finish. Otherwise
            // coreCmdLock admits one caller at a time: it resets the event, publishes the action
            // and blocks until DrainCoreCmd sets the event. DrainCoreCmd swallows exceptions from
            // the action, so callers that need the error catch it inside the action.
            var t = workerThread;
            if (t == null || !t.IsAlive || Thread.CurrentThread == t) { act(); return; }
            lock (coreCmdLock)
            {
                coreCmdDone.Reset();
                Volatile.Write(ref pendingCoreCmd, act);
                coreCmdDone.Wait();
            }
        }
        /// <summary>
        /// Called from the worker loop at the top of each pass and while it waits for a frame.
        /// Interlocked.Exchange takes the action and clears the slot in one step, so each queued
        /// action runs once. The event is set in finally, so the waiting caller is released even
        /// when the action throws.
        /// </summary>
        private void DrainCoreCmd()
        {
            System.Action a = Interlocked.Exchange(ref pendingCoreCmd, null);
            if (a != null) { try { a(); } catch { } finally { coreCmdDone.Set(); } }
        }

        // Make the emulator's OpenGL context current on the core thread while touching emulator objects
        private void HwBegin() { var c = hwCtx; if (c != null) c.MakeCurrent(); }
        private void HwEnd() { }  // stay current between calls; ended on dispose/unload

        /// <summary>
        /// Disposes the context, forgets the core's reset and destroy pointers and frees the
        /// read-back buffer. Afterwards HwRenderActive is false and OnVideoRefresh ignores hardware
        /// frames.
        /// </summary>
        private void HwDestroyContext()
        {
            var c = hwCtx;
            hwCtx = null;
            if (c != null) c.Dispose();
            hwResetFn = IntPtr.Zero;
            hwDestroyFn = IntPtr.Zero;
            if (hwReadPtr != IntPtr.Zero) { Marshal.FreeHGlobal(hwReadPtr); hwReadPtr = IntPtr.Zero; hwReadCap = 0; }
        }

        /// <summary>
        /// Sizes the framebuffer from the core's maximum geometry. A width or height below 64 or
        /// above 8192 falls back to 1920 × 1088: a 640 × 480 maximum is used as is, while a 0 × 0
        /// report becomes 1920 × 1088. Without a hardware context it does nothing.
        /// </summary>
        private void HwEnsureFboFromGeometry(uint maxW, uint maxH)
        {
            var c = hwCtx;
            if (c == null) return;
            int mw = (int)maxW, mh = (int)maxH;
            if (mw < 64 || mh < 64 || mw > 8192 || mh > 8192) { mw = 1920; mh = 1088; }   // fallback size for implausible geometry
            c.EnsureFbo(mw, mh);
        }

        public int RewindSnapshotsAvailable
        {
            get
            {
                lock (rewindLock) { return rewindSnapshots.Count; }
            }
        }

        /// <summary>
        /// Creates the system, saves and zip-cache folders under the base directory. It then
        /// preloads options, binds the callback delegates, creates the capture and audio engines
        /// and starts the worker thread, so the emulation loop is live before any core is loaded.
        /// </summary>
        public LibretroHost(string appBaseDir)
        {
            baseDir = appBaseDir;
            try
            {
                // Raises the process priority and switches the GC to sustained low latency to
                // reduce scheduling and collection pauses; failures are ignored.
                Process p = Process.GetCurrentProcess();
                p.PriorityClass = ProcessPriorityClass.AboveNormal;
                System.Runtime.GCSettings.LatencyMode = System.Runtime.GCLatencyMode.SustainedLowLatency;
            }
            catch { }

            // Sets the system timer resolution to 1 ms so Thread.Sleep(1) in the pacing loop
            // sleeps close to 1 ms. Dispose pairs it with timeEndPeriod.
            Win32.timeBeginPeriod(1);

            string sysPath = Path.Combine(baseDir, "system");
            string saveDir = Path.Combine(baseDir, "saves");
            tempExtractDir = Path.Combine(baseDir, "saves", "_zipcache");

            Directory.CreateDirectory(sysPath);
            Directory.CreateDirectory(saveDir);
            Directory.CreateDirectory(tempExtractDir);

            systemDirPtr = Marshal.StringToHGlobalAnsi(sysPath);
            saveDirPtr = Marshal.StringToHGlobalAnsi(saveDir);

            InitPerformanceCoreOptions();

            // Delegates are stored in fields before being passed to native code, so the GC keeps
            // them alive as long as the core may call them.
            cbEnvironment = OnEnvironment;
            cbVideoRefresh = OnVideoRefresh;
            cbAudioSample = OnAudioSample;
            cbAudioBatch = OnAudioSampleBatch;
            cbInputPoll = OnInputPoll;
            cbInputState = OnInputState;
            cbRumbleState = OnRumbleState;
            fnRumblePtr = Marshal.GetFunctionPointerForDelegate(cbRumbleState);
            cbLogPrintf = OnCoreLog;
            fnLogPtr = Marshal.GetFunctionPointerForDelegate(cbLogPrintf);

            CaptureEngine = new MediaCaptureEngine(baseDir);
            // Starts at 44100 Hz; ApplyTimingInfo changes the input rate once a core reports its
            // timing.
            AudioEngine = new StudioAudioEngine(44100.0);
            // Mixed PCM is forwarded to the recorder only while a recording runs.
            AudioEngine.OnPcmChunkMixed = delegate(short[] pcm, int count)
            {
                if (CaptureEngine != null && CaptureEngine.IsRecording)
                {
                    CaptureEngine.SubmitAudioPcm(pcm, count);
                }
            };

            // A background thread does not keep the process alive. Highest priority keeps frame
            // pacing steady.
            workerThread = new Thread(DedicatedEmulationLoop);
            workerThread.IsBackground = true;
            workerThread.Priority = ThreadPriority.Highest;
            workerThread.Name = "LibretroHardwareThread";
            workerThread.Start();

            if (Netplay != null)
            {
                // Received netplay states are applied through RestoreStateBytes on the netplay
                // engine's calling thread; coreExecLock keeps them apart from the worker's frame.
                Netplay.OnStateReceived = delegate(byte[] bytes) { RestoreStateBytes(bytes); };
            }
        }

        /// <summary>
        /// Serializes the running game into a new byte array. Returns null when no game runs,
        /// serialize is missing, the size is zero, the core reports failure or an exception occurs.
        /// </summary>
        public byte[] CaptureStateBytes()
        {
            if (!IsGameRunning || retro_serialize_size == null || retro_serialize == null) return null;

            lock (coreExecLock)
            {
                try
                {
                    // The size is capped at 8388608 bytes (8 MiB). A core needing more is handed
                    // the capped length, and if it reports failure, null is returned.
                    int size = (int)Math.Min(8388608L, (long)(ulong)retro_serialize_size());
                    if (size <= 0) return null;

                    IntPtr buffer = Marshal.AllocHGlobal(size);
                    try
                    {
                        if (retro_serialize(buffer, (UIntPtr)(uint)size))
                        {
                            byte[] bytes = new byte[size];
                            Marshal.Copy(buffer, bytes, 0, size);
                            return bytes;
                        }
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(buffer);
                    }
                }
                catch { }
            }

            return null;
        }

        /// <summary>
        /// Copies the bytes to native memory and lets the core unserialize them under coreExecLock.
        /// Returns false for null or empty input, when no game runs, or on any exception.
        /// </summary>
        public bool RestoreStateBytes(byte[] stateBytes)
        {
            if (!IsGameRunning || stateBytes == null || stateBytes.Length == 0 || retro_unserialize == null) return false;

            lock (coreExecLock)
            {
                try
                {
                    IntPtr ptr = Marshal.AllocHGlobal(stateBytes.Length);
                    try
                    {
                        Marshal.Copy(stateBytes, 0, ptr, stateBytes.Length);
                        return retro_unserialize(ptr, (UIntPtr)(uint)stateBytes.Length);
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(ptr);
                    }
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Seeds the option table before any core is loaded. Keys carry a per-core prefix, so each
        /// core finds only its own entries through GET_VARIABLE and never asks for the rest.
        /// </summary>
        private void InitPerformanceCoreOptions()
        {
            SetOpt("pcsx_rearmed_drc", "enabled");
            SetOpt("pcsx_rearmed_frameskip", "0");
            SetOpt("pcsx_rearmed_spu_interpolation", "gaussian");
            SetOpt("pcsx_rearmed_spu_reverb", "enabled");
            SetOpt("pcsx_rearmed_pad1type", "dualshock");
            SetOpt("pcsx_rearmed_pad2type", "dualshock");
            SetOpt("pcsx_rearmed_vibration", "enabled");
            SetOpt("ppsspp_cpu_core", "JIT");
            SetOpt("ppsspp_fast_memory", "enabled");

            // Hardware OpenGL: the core renders into our context.
            SetOpt("ppsspp_backend", "opengl");
            SetOpt("ppsspp_internal_resolution", "1440x816");
            SetOpt("reicast_internal_resolution", "1280x960");
            SetOpt("reicast_boot_to_bios", "disabled");
            SetOpt("reicast_hle_bios", "enabled");

            SetOpt("mupen64plus-cpucore", "dynamic_recompiler");
            // Hardware RDP path — GLideN64 (OpenGL)
            SetOpt("mupen64plus-rdp-plugin", "gliden64");
            SetOpt("mupen64plus-rsp-plugin", "hle");
            SetOpt("mupen64plus-43screensize", "960x720");
            // Framebuffer emulation with copy-to-RDRAM paths.
            SetOpt("mupen64plus-EnableFBEmulation", "True");
            SetOpt("mupen64plus-EnableCopyColorToRDRAM", "Async");
            SetOpt("mupen64plus-EnableCopyDepthToRDRAM", "Software");

            SetOpt("ppsspp_io_timing_method", "Fast");
            SetOpt("ppsspp_auto_frameskip", "disabled");
            SetOpt("ppsspp_frameskip", "disabled");
            SetOpt("mgba_frameskip", "0");
            SetOpt("mgba_idle_optimization", "remove");
            SetOpt("snes9x_audio_interpolation", "gaussian");
            // melonDS (NDS) — JIT, software renderer
            SetOpt("melonds_threaded_renderer", "enabled");
            SetOpt("melonds_render_mode", "software");
            SetOpt("melonds_touch_mode", "auto");
            SetOpt("melonds_show_cursor", "touching");             // shows the touch screen cursor
            SetOpt("melonds_jit_enable", "enabled");               // JIT ON
            SetOpt("melonds_jit_fast_memory", "enabled");
            SetOpt("melonds_jit_branch_optimisations", "enabled");
            SetOpt("melonds_jit_literal_optimisations", "enabled");
            // Suppress on-screen warning/status overlays drawn over the game frame.
            SetOpt("melonds_show_bios_warnings", "disabled");
            SetOpt("melonds_show_unsupported_features", "disabled");
            SetOpt("melonds_show_mic_state", "disabled");
            SetOpt("melonds_show_camera_state", "disabled");
            SetOpt("melonds_show_current_layout", "disabled");
            // YM2612 FM via the MAME implementation
            SetOpt("genesis_plus_gx_ym2612", "mame (ym2612)");
            SetOpt("fceumm_sndquality", "High");

            SetOpt("fbneo-diagnostic-input", "None");
            SetOpt("fbneo-fm-interpolation", "4-point 3rd order");
            SetOpt("fbneo-sample-interpolation", "4-point 3rd order");
        }

        private void SetOpt(string key, string val)
        {
            SetCoreOption(key, val);
        }

        /// <summary>
        /// Allocates a new ANSI copy of the value, retires any earlier pointer for that key, and
        /// marks options dirty so the next GET_VARIABLE_UPDATE reports a change. Empty keys and
        /// null values are ignored.
        /// </summary>
        public void SetCoreOption(string key, string val)
        {
            if (string.IsNullOrEmpty(key) || val == null) return;
            lock (optLock)
            {
                nint old;
                if (optValuePtrs.TryGetValue(key, out old) && old != IntPtr.Zero)
                    retiredOptPtrs.Add(old);
                optValuePtrs[key] = Marshal.StringToHGlobalAnsi(val);
                optStringValues[key] = val;
                coreVarsDirty = true;   // GET_VARIABLE_UPDATE then tells the core to re-read options (RetroArch pattern)
            }
        }

        /// <summary>
        /// Returns the last value set for the key, matched without regard to case, or the fallback
        /// when the key was never set.
        /// </summary>
        public string GetCoreOption(string key, string fallback)
        {
            lock (optLock)
            {
                string v;
                return optStringValues.TryGetValue(key, out v) ? v : fallback;
            }
        }

        /// <summary>
        /// Asks the core's disk interface for the image count. Returns 0 when no game runs, no
        /// interface is registered, or the call throws.
        /// </summary>
        public int GetDiskCount()
        {
            if (!IsGameRunning || diskGetCount == null) return 0;
            lock (coreExecLock)
            {
                try { return (int)diskGetCount(); } catch { return 0; }
            }
        }

        public int GetCurrentDiskIndex()
        {
            if (!IsGameRunning || diskGetIndex == null) return 0;
            lock (coreExecLock)
            {
                try { return (int)diskGetIndex(); } catch { return 0; }
            }
        }

        /// <summary>
        /// On the core thread it opens the virtual tray, selects the image and closes the tray
        /// again, the order the libretro disk interface expects. An index outside 0 to count − 1
        /// returns before ejecting and leaves ok false.
        /// </summary>
        public bool SwapToDisk(int targetIndex)
        {
            if (!IsGameRunning || diskSetEject == null || diskSetIndex == null || diskGetCount == null) return false;
            bool ok = false;
            RunOnCoreThread(delegate
            {
                lock (coreExecLock)
                {
                    try
                    {
                        uint totalDisks = diskGetCount();
                        if (targetIndex < 0 || targetIndex >= (int)totalDisks) return;
                        diskSetEject(true);
                        ok = diskSetIndex((uint)targetIndex);
                        diskSetEject(false);
                    }
                    catch { ok = false; }
                }
            });
            return ok;
        }

        /// <summary>
        /// Each pass services queued commands. It idles when suspended, stopped or paused;
        /// otherwise it waits for the next due time, polls input, then either steps rewind or runs
        /// one frame with optional run-ahead and periodic rewind capture. nextFrameDue is an
        /// absolute schedule in milliseconds on frameTimer, advanced by one budget per frame so
        /// rounding errors do not add up.
        /// </summary>
        private void DedicatedEmulationLoop()
        {
            Stopwatch frameTimer = Stopwatch.StartNew();
            Stopwatch fpsProbe = Stopwatch.StartNew();
            Stopwatch sramFlush = Stopwatch.StartNew();
            Stopwatch stepSw = new Stopwatch();
            int fpsCount = 0;
            double nextFrameDue = 0;

            while (!stopWorker)
            {
                DrainCoreCmd();   // service marshaled UI commands on the core/owner thread

                if (SuspendBackgroundActivity && !IsGameRunning)
                {
                    // Motors are stopped whenever the loop idles, so a vibration started by the
                    // core does not continue after a stop or pause.
                    if (rumbleStrong[0] != 0 || rumbleWeak[0] != 0 || rumbleStrong[1] != 0 || rumbleWeak[1] != 0) StopAllRumble();
                    Thread.Sleep(250);
                    // Re-anchoring the schedule while idle means the first frame after resuming
                    // runs at once instead of catching up on the idle time.
                    nextFrameDue = frameTimer.Elapsed.TotalMilliseconds;
                    continue;
                }

                if (!IsGameRunning || IsPaused)
                {
                    if (rumbleStrong[0] != 0 || rumbleWeak[0] != 0 || rumbleStrong[1] != 0 || rumbleWeak[1] != 0) StopAllRumble();
                    // Pads are still polled while paused so menus can read them. The sleep is
                    // shorter when a pad is connected to keep that input responsive.
                    PollAllControllers();
                    Thread.Sleep(HardwareGamepadConnected ? 16 : 50);
                    nextFrameDue = frameTimer.Elapsed.TotalMilliseconds;
                    continue;
                }

                int speedMul = SpeedMultiplier;
                // Example: TargetFps 60 gives 16.667 ms per frame; with SpeedMultiplier 2 it is
                // 8.333 ms.
                double frameBudget = 1000.0 / (TargetFps * speedMul);

                // Adaptive pacing: hold the audio buffer near its target fill by nudging the frame budget.
                // Only at normal speed.
                if (speedMul == 1 && AudioEngine != null && !AudioEngine.Muted)
                {
                    // Example at 60 fps: 4900 buffered frames lengthen the budget to 16.917 ms,
                    // 1000 shorten it to 16.467 ms, and anything from 1200 to 4800 leaves it
                    // unchanged.
                    int buf = AudioEngine.BufferedFrames;   // buffered audio frames
                    if (buf > 4800) frameBudget += 0.25;        // > 0.1 s ahead → slow slightly
                    else if (buf < 1200) frameBudget -= 0.20;   // < 25 ms → speed up slightly
                }

                double elapsed = frameTimer.Elapsed.TotalMilliseconds;
                if (elapsed < nextFrameDue)
                {
                    if (pendingCoreCmd != null) { DrainCoreCmd(); continue; }   // UI wants attention — don't sleep
                    double remainingUntilDue = nextFrameDue - elapsed;
                    // Sleeps only when more than 1.8 ms remain, because a 1 ms sleep can
                    // overshoot; closer to the deadline the thread spins briefly instead.
                    if (remainingUntilDue > 1.8)
                        Thread.Sleep(1);
                    else
                        Thread.SpinWait(80);
                    continue;
                }
                // A large hitch — re-anchor the schedule instead of bursting catch-up frames.
                if (elapsed - nextFrameDue > 40) nextFrameDue = elapsed;
                // Thanks to the re-anchor above, a 100 ms stall at 60 fps runs only the current
                // frame and sets the next one a budget later, instead of about six frames back to
                // back.
                nextFrameDue += frameBudget;

                PollAllControllers();

                // In rewind mode, one snapshot is restored every 110 ms. Snapshots are 12 frames
                // apart, so at 60 fps each step goes back 200 ms of play, about 1.8 times real
                // speed. Running out of snapshots ends rewind mode.
                if (RewindActive)
                {
                    if (rewindStepWatch.ElapsedMilliseconds >= 110)
                    {
                        rewindStepWatch.Restart();
                        lock (coreExecLock)
                        {
                            if (!PopAndRestoreRewindSnapshotInternal()) RewindActive = false;
                        }
                    }
                    Thread.Sleep(10);
                    nextFrameDue = frameTimer.Elapsed.TotalMilliseconds;
                }
                else
                {
                    // stepSw times only the locked core work, which feeds CoreFrameTimeMs.
                    stepSw.Restart();
                    lock (coreExecLock)
                    {
                        if (IsGameRunning && retro_run != null)
                        {
                            HwBegin();   // hardware renderer draws into our current GL context
                            try
                            {
                                retro_run();

                                // RUN-AHEAD (one frame): snapshot the state, run one extra frame without audio,
                                // then restore. Only for software-rendered cores at normal speed.
                                if (RunAheadEnabled && hwCtx == null && SpeedMultiplier == 1 && cachedSerializeSize > 0
                                    && cachedSerializeSize <= 1048576 && retro_serialize != null && retro_unserialize != null)
                                {
                                    // The buffer grows to cachedSerializeSize once and is then
                                    // reused; the 1 MiB limit in the condition above bounds its
                                    // size.
                                    if (runAheadCap < cachedSerializeSize)
                                    {
                                        if (runAheadBuf != IntPtr.Zero) Marshal.FreeHGlobal(runAheadBuf);
                                        runAheadBuf = Marshal.AllocHGlobal(cachedSerializeSize);
                                        runAheadCap = cachedSerializeSize;
                                    }
                                    // Saves the state after the real frame and runs a second frame
                                    // with audio suppressed, so the picture shown is one frame
                                    // ahead. It then restores the saved state so emulation
                                    // continues from the real frame. If serializing fails, the
                                    // extra frame is skipped.
                                    if (retro_serialize(runAheadBuf, (UIntPtr)(ulong)cachedSerializeSize))
                                    {
                                        suppressAudioCallback = true;
                                        try { retro_run(); }       // state N+1 — give video priority
                                        finally { suppressAudioCallback = false; }
                                        retro_unserialize(runAheadBuf, (UIntPtr)(ulong)cachedSerializeSize);
                                    }
                                }
                                // Counts only real frames; every REWIND_INTERVAL_FRAMES frames a
                                // snapshot is taken under the lock already held.
                                rewindFrameTick++;
                                if (rewindFrameTick >= REWIND_INTERVAL_FRAMES)
                                {
                                    rewindFrameTick = 0;
                                    CaptureRewindSnapshotInternal();
                                }
                            }
                            finally { HwEnd(); }
                        }
                    }
                    stepSw.Stop();
                    CoreFrameTimeMs = stepSw.Elapsed.TotalMilliseconds;
                    fpsCount++;
                    // Example: 30 frames counted over 500 ms give MeasuredFps = 60.
                    if (fpsProbe.ElapsedMilliseconds >= 500)
                    {
                        MeasuredFps = (int)Math.Round(fpsCount * 1000.0 / fpsProbe.Elapsed.TotalMilliseconds);
                        fpsCount = 0;
                        fpsProbe.Restart();
                    }
                    // SRAM is written to disk every 8 seconds while the game runs, in addition to
                    // the writes on save state and unload.
                    if (sramFlush.ElapsedMilliseconds >= 8000)
                    {
                        FlushBatterySramInternal();
                        sramFlush.Restart();
                    }
                }
            }
        }

        /// <summary>
        /// Assigns up to two physical pads to players. XInput users 0 and 1 come first; winmm
        /// joysticks 0–3 then fill any player still empty. The first pad found becomes player 1 and
        /// writes PadButtons and PadAnalogP1; the second writes the P2 arrays. A player whose pad
        /// was connected before but is missing now has its flags, label and arrays cleared, so no
        /// button stays held.
        /// </summary>
        private void PollAllControllers()
        {
            bool p1 = false;
            bool p2 = false;
            int aSlot1 = -1, aSlot2 = -1;

            if (xinputAvailable)
            {
                try
                {
                    // Only the first two XInput users are checked. If user 0 is absent, a pad on
                    // user 1 becomes player 1.
                    for (uint user = 0; user < 2; user++)
                    {
                        // Stack struct — no per-poll heap allocation.
                        uint xr = Win32.XInputGetState(user, out Win32.XINPUT_STATE state);
                        if (xr == 0)  // ERROR_SUCCESS
                        {
                            // p1 still false means this is the first pad of the poll, so it fills
                            // the player-1 arrays.
                            bool[] dst = p1 ? PadButtonsP2 : PadButtons;
                            short[] ana = p1 ? PadAnalogP2 : PadAnalogP1;

                            MapXInputToButtons(ref state, dst, ana);

                            if (!p1)
                            {
                                p1 = true;
                                aSlot1 = (int)user;
                                HardwareGamepadConnected = true;
                                IsPlayStationPad = false;
                                ConnectedPadLabel = "XInput Pad 1";
                                PsHomeButtonPressed = false;
                            }
                            else
                            {
                                p2 = true;
                                aSlot2 = (int)user;
                                HardwareGamepad2Connected = true;
                                ConnectedPad2Label = "XInput Pad 2";
                            }
                        }
                    }
                }
                catch { xinputAvailable = false; }
            }
            xinputSlotP1 = aSlot1;
            xinputSlotP2 = aSlot2;

            // Joysticks are read only when XInput left a player unfilled.
            if (!p1 || !p2)
            {
                try
                {
                    Win32.JOYINFOEX ji = new Win32.JOYINFOEX();
                    ji.dwSize = (uint)Marshal.SizeOf(typeof(Win32.JOYINFOEX));
                    ji.dwFlags = 0xFF;

                    for (uint joyId = 0; joyId < 4; joyId++)
                    {
                        if (Win32.joyGetPosEx(joyId, ref ji) == 0)
                        {
                            // isSony starts true, so a device whose capabilities cannot be read is
                            // mapped with the isSony button layout and default label.
                            bool isSony = true;
                            string padDisplayName = "PlayStation Controller";

                            try
                            {
                                Win32.JOYCAPSW caps = new Win32.JOYCAPSW();
                                if (Win32.joyGetDevCapsW(new UIntPtr(joyId), ref caps, (uint)Marshal.SizeOf(typeof(Win32.JOYCAPSW))) == 0)
                                {
                                    isSony = caps.wMid == 0x054C;
                                    if (isSony)
                                    {
                                        if (caps.wPid == 0x0CE6 || caps.wPid == 0x0DF2) padDisplayName = "PS5 DualSense";
                                        else if (caps.wPid == 0x05C4 || caps.wPid == 0x09CC) padDisplayName = "PS4 DualShock 4";
                                        else padDisplayName = "Sony PlayStation";
                                    }
                                    else if (!string.IsNullOrEmpty(caps.szPname))
                                        padDisplayName = caps.szPname;
                                }
                            }
                            catch { }

                            // With an XInput pad as player 1 and player 2 still open, only isSony
                            // devices are accepted as player 2; other joysticks are skipped.
                            if (p1 && !p2 && (ConnectedPadLabel == "XInput Pad 1") && !isSony) continue;

                            bool[] dst = p1 ? PadButtonsP2 : PadButtons;
                            short[] ana = p1 ? PadAnalogP2 : PadAnalogP1;
                            bool psHome = false;

                            MapJoyInfoToButtons(ref ji, isSony, dst, ana, out psHome);

                            if (!p1)
                            {
                                p1 = true;
                                HardwareGamepadConnected = true;
                                IsPlayStationPad = isSony;
                                ConnectedPadLabel = padDisplayName;
                                PsHomeButtonPressed = psHome;
                            }
                            else if (!p2)
                            {
                                p2 = true;
                                HardwareGamepad2Connected = true;
                                ConnectedPad2Label = padDisplayName + " (P2)";
                                // Scanning stops as soon as both players are filled.
                                break;
                            }
                        }
                    }
                }
                catch { }
            }

            // Clearing happens only on the change from connected to missing, not on every poll
            // without a pad.
            if (!p1 && HardwareGamepadConnected)
            {
                HardwareGamepadConnected = false;
                IsPlayStationPad = false;
                PsHomeButtonPressed = false;
                ConnectedPadLabel = "";
                Array.Clear(PadButtons, 0, 16);
                Array.Clear(PadAnalogP1, 0, 6);
            }
            if (!p2 && HardwareGamepad2Connected)
            {
                HardwareGamepad2Connected = false;
                ConnectedPad2Label = "";
                Array.Clear(PadButtonsP2, 0, 16);
                Array.Clear(PadAnalogP2, 0, 6);
            }
        }

        /// <summary>
        /// Returns 0 when the magnitude is below the deadzone and clamps to ±32767. Example: 3000
        /// with deadzone 3600 gives 0; 32768, which -ly produces from ly = -32768, is clamped to
        /// 32767.
        /// </summary>
        private static short ApplyStickDeadzone(int raw, int deadzone)
        {
            if (Math.Abs(raw) < deadzone) return 0;
            if (raw > 32767) return 32767;
            if (raw < -32767) return -32767;
            return (short)raw;
        }

        /// <summary>
        /// Sets libretro joypad IDs from XInput button bits. The d-pad also fires when the left
        /// stick passes ±14000, so the stick drives the digital directions. The Y axes are negated
        /// because XInput reports up as positive while libretro analog up is negative. Triggers
        /// count as L2/R2 above 45 of 255 and are scaled by 128, so full travel (255) gives 32640.
        /// </summary>
        private static void MapXInputToButtons(ref Win32.XINPUT_STATE st, bool[] dst, short[] analog)
        {
            ushort b = st.Gamepad.wButtons;
            short lx = st.Gamepad.sThumbLX, ly = st.Gamepad.sThumbLY, rx = st.Gamepad.sThumbRX, ry = st.Gamepad.sThumbRY;

            dst[4] = (b & 0x0001) != 0 || ly > 14000;    // RETRO_DEVICE_ID_JOYPAD_UP
            dst[5] = (b & 0x0002) != 0 || ly < -14000;   // RETRO_DEVICE_ID_JOYPAD_DOWN
            dst[6] = (b & 0x0004) != 0 || lx < -14000;   // RETRO_DEVICE_ID_JOYPAD_LEFT
            dst[7] = (b & 0x0008) != 0 || lx > 14000;    // RETRO_DEVICE_ID_JOYPAD_RIGHT
            dst[3] = (b & 0x0010) != 0;                  // START
            dst[2] = (b & 0x0020) != 0;                  // SELECT
            dst[14] = (b & 0x0040) != 0;                 // L3
            dst[15] = (b & 0x0080) != 0;                 // R3
            dst[10] = (b & 0x0100) != 0;                 // L1
            dst[11] = (b & 0x0200) != 0;                 // R1
            dst[12] = st.Gamepad.bLeftTrigger > 45;      // L2
            dst[13] = st.Gamepad.bRightTrigger > 45;     // R2
            dst[0] = (b & 0x1000) != 0;                  // B (bottom face)
            dst[8] = (b & 0x2000) != 0;                  // A (right face)
            dst[1] = (b & 0x4000) != 0;                  // Y (left face)
            dst[9] = (b & 0x8000) != 0;                  // X (top face)

            analog[0] = ApplyStickDeadzone(lx, 3600);
            analog[1] = ApplyStickDeadzone(-ly, 3600);
            analog[2] = ApplyStickDeadzone(rx, 3600);
            analog[3] = ApplyStickDeadzone(-ry, 3600);
            analog[4] = (short)(st.Gamepad.bLeftTrigger * 128);
            analog[5] = (short)(st.Gamepad.bRightTrigger * 128);
        }

        /// <summary>
        /// Maps winmm joystick data to libretro IDs. The POV hat is in hundredths of a degree, with
        /// 0xFFFF meaning centred; the ranges overlap, so diagonals press two directions (4500
        /// counts as both up and right). Axes run 0–65535 and are centred by subtracting 32768, and
        /// a direction also fires below 18000 or above 47500.
        /// </summary>
        private static void MapJoyInfoToButtons(ref Win32.JOYINFOEX ji, bool isSony, bool[] dst, short[] analog, out bool psHome)
        {
            uint hatPos = ji.dwPOV;
            uint rawButtons = ji.dwButtons;

            bool hatValid = hatPos != 0xFFFF && hatPos <= 35900;
            bool hatUp = hatValid && (hatPos >= 31500 || hatPos <= 4500);
            bool hatRight = hatValid && (hatPos >= 4500 && hatPos <= 13500);
            bool hatDown = hatValid && (hatPos >= 13500 && hatPos <= 22500);
            bool hatLeft = hatValid && (hatPos >= 22500 && hatPos <= 31500);

            dst[4] = hatUp || ji.dwYpos < 18000;
            dst[5] = hatDown || ji.dwYpos > 47500;
            dst[6] = hatLeft || ji.dwXpos < 18000;
            dst[7] = hatRight || ji.dwXpos > 47500;

            analog[0] = ApplyStickDeadzone((int)ji.dwXpos - 32768, 3600);
            // Low Y already means up here, as the d-pad test above shows, so Y is passed through
            // without negation.
            analog[1] = ApplyStickDeadzone((int)ji.dwYpos - 32768, 3600);
            analog[2] = ApplyStickDeadzone((int)ji.dwZpos - 32768, 3600);
            analog[3] = ApplyStickDeadzone((int)ji.dwRpos - 32768, 3600);

            // The button bit order differs between the isSony layout and the other layout, so each
            // branch assigns its own bits. Triggers are digital on this path, so the analog
            // trigger value is either 32767 or 0.
            if (isSony)
            {
                dst[1] = (rawButtons & 0x0001) != 0;  // Square
                dst[0] = (rawButtons & 0x0002) != 0;  // Cross
                dst[8] = (rawButtons & 0x0004) != 0;  // Circle
                dst[9] = (rawButtons & 0x0008) != 0;  // Triangle
                dst[10] = (rawButtons & 0x0010) != 0; // L1
                dst[11] = (rawButtons & 0x0020) != 0; // R1
                dst[12] = (rawButtons & 0x0040) != 0; // L2
                dst[13] = (rawButtons & 0x0080) != 0; // R2
                dst[2] = (rawButtons & 0x0100) != 0;  // SELECT/SHARE
                dst[3] = (rawButtons & 0x0200) != 0;  // START/OPTIONS
                dst[14] = (rawButtons & 0x0400) != 0; // L3
                dst[15] = (rawButtons & 0x0800) != 0; // R3
                psHome = (rawButtons & 0x1000) != 0;  // PS home button
                analog[4] = dst[12] ? (short)32767 : (short)0;
                analog[5] = dst[13] ? (short)32767 : (short)0;
            }
            else
            {
                dst[0] = (rawButtons & 0x0001) != 0;  // B
                dst[8] = (rawButtons & 0x0002) != 0;  // A
                dst[1] = (rawButtons & 0x0004) != 0;  // Y
                dst[9] = (rawButtons & 0x0008) != 0;  // X
                dst[10] = (rawButtons & 0x0010) != 0; // L1
                dst[11] = (rawButtons & 0x0020) != 0; // R1
                dst[2] = (rawButtons & 0x0040) != 0;  // SELECT
                dst[3] = (rawButtons & 0x0080) != 0;  // START
                dst[12] = (rawButtons & 0x0100) != 0; // L2
                dst[13] = (rawButtons & 0x0200) != 0; // R2
                dst[14] = (rawButtons & 0x0400) != 0; // L3
                dst[15] = (rawButtons & 0x0800) != 0; // R3
                psHome = false;
                analog[4] = dst[12] ? (short)32767 : (short)0;
                analog[5] = dst[13] ? (short)32767 : (short)0;
            }
        }

        /// <summary>
        /// Stores the strength for the port and effect (0 for the strong motor, 1 for the weak one)
        /// and sends both current values to that player's XInput slot. With rumble disabled or
        /// XInput unavailable, the strength is forced to 0. Returns true even when the port has no
        /// XInput pad, since the value was still stored.
        /// </summary>
        private bool OnRumbleState(uint port, uint effect, ushort strength)
        {
            // libretro allows arbitrary port values; forwarding other ports would IndexOutOfRange at rumbleStrong[port].
            if (port > 1) return false;
            if (!RumbleEnabled || !xinputAvailable) strength = 0;

            if (effect == 0) rumbleStrong[port] = strength;
            else if (effect == 1) rumbleWeak[port] = strength;
            else return false;

            int slot = port == 0 ? xinputSlotP1 : xinputSlotP2;
            if (slot < 0) return true;

            try
            {
                Win32.XINPUT_VIBRATION vibration = new Win32.XINPUT_VIBRATION
                {
                    wLeftMotorSpeed = rumbleStrong[port],
                    wRightMotorSpeed = rumbleWeak[port]
                };
                Win32.XInputSetState((uint)slot, ref vibration);
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Zeroes the stored strengths first, so a later OnRumbleState for one motor does not
        /// revive the other, then stops both assigned XInput slots.
        /// </summary>
        public void StopAllRumble()
        {
            rumbleStrong[0] = 0;
            rumbleWeak[0] = 0;
            rumbleStrong[1] = 0;
            rumbleWeak[1] = 0;

            if (!xinputAvailable) return;

            try
            {
                Win32.XINPUT_VIBRATION vibration = new Win32.XINPUT_VIBRATION { wLeftMotorSpeed = 0, wRightMotorSpeed = 0 };
                if (xinputSlotP1 >= 0) Win32.XInputSetState((uint)xinputSlotP1, ref vibration);
                if (xinputSlotP2 >= 0) Win32.XInputSetState((uint)xinputSlotP2, ref vibration);
            }
            catch { }
        }

        /// <summary>
        /// Returns the input path unchanged unless it is an existing .zip that contains a
        /// recognised game file. In that case it extracts the archive into a folder named after the
        /// zip and returns the extracted game file's path. Any exception also leaves the original
        /// path.
        /// </summary>
        public string ResolveOrExtractRom(string inputPath)
        {
            if (string.IsNullOrEmpty(inputPath) || !File.Exists(inputPath)) return inputPath;

            if (inputPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    using (ZipArchive archive = ZipFile.OpenRead(inputPath))
                    {
                        ZipArchiveEntry selected = null;
                        // The scan keeps the last matching entry, except that a .cue, a .pkg or
                        // eboot.bin ends the scan at once and is the one chosen.
                        foreach (ZipArchiveEntry entry in archive.Entries)
                        {
                            string ext = Path.GetExtension(entry.Name).ToLowerInvariant();
                            string nameLower = entry.Name != null ? entry.Name.ToLowerInvariant() : "";
                            if (nameLower == "eboot.bin" || ext == ".pkg" || ext == ".nsp" || ext == ".xci" || ext == ".vpk"
                                || ext == ".xiso" || ext == ".wux" || ext == ".wua" || ext == ".rpx"
                                || ext == ".rvz" || ext == ".cia" || ext == ".3ds" || ext == ".gcm" || ext == ".wbfs" || ext == ".xex"
                                || ext == ".cue" || ext == ".gba" || ext == ".nds" || ext == ".dsi" || ext == ".nes" || ext == ".fds"
                                || ext == ".sfc" || ext == ".smc" || ext == ".md" || ext == ".gen" || ext == ".smd" || ext == ".32x"
                                || ext == ".sms" || ext == ".gg" || ext == ".pce" || ext == ".sgx" || ext == ".z64" || ext == ".n64"
                                || ext == ".v64" || ext == ".cdi" || ext == ".gdi" || ext == ".a26" || ext == ".lnx" || ext == ".j64"
                                || ext == ".jag" || ext == ".vb" || ext == ".vboy" || ext == ".ngp" || ext == ".ngc" || ext == ".ws" || ext == ".wsc"
                                || ext == ".d64" || ext == ".t64" || ext == ".prg" || ext == ".crt" || ext == ".adf" || ext == ".lha"
                                || ext == ".hdf" || ext == ".dms" || ext == ".ipf" || ext == ".mx1" || ext == ".mx2" || ext == ".col"
                                || ext == ".tzx" || ext == ".tap" || ext == ".z80" || ext == ".sna" || ext == ".a78" || ext == ".a52"
                                || ext == ".atr" || ext == ".xfd" || ext == ".st" || ext == ".stx" || ext == ".msa" || ext == ".int"
                                || ext == ".vec" || ext == ".o2" || ext == ".min" || ext == ".sv" || ext == ".sg" || ext == ".dim" || ext == ".xdf"
                                || ext == ".hdm" || ext == ".fdi" || ext == ".hdi" || ext == ".nhd" || ext == ".d88" || ext == ".tic" || ext == ".dsk"
                                || ext == ".cdt" || ext == ".chd" || ext == ".cso" || ext == ".zso" || ext == ".elf" || ext == ".bin" || ext == ".iso" || ext == ".pbp"
                                || ext == ".gb" || ext == ".gbc")
                            {
                                selected = entry;
                                if (ext == ".cue" || ext == ".pkg" || nameLower == "eboot.bin") break;
                            }
                        }

                        if (selected != null)
                        {
                            string tempDestDir = Path.Combine(tempExtractDir, Path.GetFileNameWithoutExtension(inputPath));
                            Directory.CreateDirectory(tempDestDir);

                            // ZipSlip defence: refuse entries that resolve outside tempDestDir (path traversal in crafted ZIPs).
                            string destRootFull = Path.GetFullPath(tempDestDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                            // Every entry is extracted, not just the chosen one, so companion
                            // files such as tracks next to a .cue are present. Path.GetFileName
                            // drops folder names, so the archive is flattened. Files already
                            // present are kept, which reuses an earlier extraction, and among
                            // same-named entries the first one written stays.
                            foreach (ZipArchiveEntry e in archive.Entries)
                            {
                                string fileName = Path.GetFileName(e.Name);
                                if (string.IsNullOrEmpty(fileName)) continue;
                                string candidate = Path.GetFullPath(Path.Combine(tempDestDir, fileName));
                                if (!candidate.StartsWith(destRootFull, StringComparison.OrdinalIgnoreCase)) continue;
                                if (!File.Exists(candidate)) ZipFileExtensions.ExtractToFile(e, candidate, true);
                            }
                            // The returned path uses the flattened file name, which matches where
                            // the entry was extracted.
                            return Path.Combine(tempDestDir, Path.GetFileName(selected.Name));
                        }
                    }
                }
                catch { }
            }

            return inputPath;
        }

        // Win32.LoadLibrary ile yüklenen DLL'den tek bir libretro fonksiyon adresi çöz.
        private T GetProc<T>(string name) where T : class
        {
            // A missing export yields null instead of throwing, so callers can test optional
            // functions for null.
            IntPtr p = Win32.GetProcAddress(hDll, name);
            return p == IntPtr.Zero ? null : (Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T);
        }

        /// <summary>
        /// Oyun yüklü değilken core'u geçici olarak yükleyip birkaç yüz kare çalıştırır, başlık ekranının
        /// piksellerini okur ve core'u kapatır (kapak resmi yakalama). Bu sırada donanım render kapalıdır.
        /// </summary>
        public bool CaptureRomCoverPixels(string dllPath, string rawRomPath, out int[] pixelsOut, out int wOut, out int hOut)
        {
            // Runs on the caller's thread while holding coreExecLock, so the worker loop cannot
            // step the core meanwhile even though IsGameRunning is set below. Pixels are returned
            // only when the core produced a frame with a positive size.
            pixelsOut = null; wOut = 0; hOut = 0;
            string effectiveRomPath = ResolveOrExtractRom(rawRomPath);

            lock (coreExecLock)
            {
                // Ana motor hali hazırda bir oyun çalıştırıyorsa kapak resmi yakalama atlanır.
                if (IsGameRunning) return false;

                // Releases any core that is loaded without a running game before loading the one
                // used for the cover.
                UnloadCurrentInternal();

                if (!File.Exists(dllPath)) return false;
                if (!File.Exists(effectiveRomPath)) return false;

                hDll = Win32.LoadLibrary(dllPath);
                if (hDll == IntPtr.Zero) return false;

                retro_init = GetProc<proc_retro_init>("retro_init");
                retro_deinit = GetProc<proc_retro_deinit>("retro_deinit");
                retro_get_system_info = GetProc<proc_retro_get_system_info>("retro_get_system_info");
                retro_get_system_av_info = GetProc<proc_retro_get_system_av_info>("retro_get_system_av_info");
                retro_set_environment = GetProc<proc_retro_set_environment>("retro_set_environment");
                retro_set_video_refresh = GetProc<proc_retro_set_video_refresh>("retro_set_video_refresh");
                retro_set_audio_sample = GetProc<proc_retro_set_audio_sample>("retro_set_audio_sample");
                retro_set_audio_sample_batch = GetProc<proc_retro_set_audio_sample_batch>("retro_set_audio_sample_batch");
                retro_set_input_poll = GetProc<proc_retro_set_input_poll>("retro_set_input_poll");
                retro_set_input_state = GetProc<proc_retro_set_input_state>("retro_set_input_state");
                retro_run = GetProc<proc_retro_run>("retro_run");
                retro_load_game = GetProc<proc_retro_load_game>("retro_load_game");
                retro_unload_game = GetProc<proc_retro_unload_game>("retro_unload_game");
                retro_get_memory_data = GetProc<proc_retro_get_memory_data>("retro_get_memory_data");
                retro_get_memory_size = GetProc<proc_retro_get_memory_size>("retro_get_memory_size");

                // set_environment is called before get_system_info and retro_init, so options,
                // directories and the pixel format are negotiated before the core initialises.
                PixelFormat = 0;
                retro_set_environment(cbEnvironment);
                retro_get_system_info(out retro_system_info sys);
                retro_init();
                retro_set_video_refresh(cbVideoRefresh);
                retro_set_audio_sample(cbAudioSample);
                retro_set_audio_sample_batch(cbAudioBatch);
                retro_set_input_poll(cbInputPoll);
                retro_set_input_state(cbInputState);

                romPathPtr = Marshal.StringToHGlobalAnsi(effectiveRomPath);
                retro_game_info info = new retro_game_info();
                info.path = romPathPtr; info.meta = IntPtr.Zero;
                // need_fullpath cores read the file themselves and receive only its path and size;
                // all other cores receive the whole file copied into native memory.
                if (sys.need_fullpath) { FileInfo fi = new FileInfo(effectiveRomPath); info.data = IntPtr.Zero; info.size = (UIntPtr)(ulong)fi.Length; }
                else { byte[] rd = File.ReadAllBytes(effectiveRomPath); romDataPtr = Marshal.AllocHGlobal(rd.Length); Marshal.Copy(rd, 0, romDataPtr, rd.Length); info.data = romDataPtr; info.size = (UIntPtr)(ulong)rd.Length; }

                bool wasMuted = AudioEngine != null && AudioEngine.Muted;
                // Audio is muted during capture and the buffer is cleared afterwards so the cover
                // frames are not heard; the earlier mute state is restored.
                if (AudioEngine != null) AudioEngine.Muted = true;

                inCoverCapture = true;
                try
                {
                    if (retro_load_game(ref info))
                    {
                        retro_get_system_av_info(out retro_system_av_info av);

                        string romFileName = Path.GetFileName(effectiveRomPath);
                        currentSramFilePath = Path.Combine(baseDir, "saves", romFileName + ".srm");
                        LoadBatterySramInternal();

                        // FlushBatterySramInternal requires IsGameRunning; UnloadCurrentInternal
                        // in the finally block clears it again.
                        IsGameRunning = true;
                        // Step 340 frames (~5.7s) past the boot splash.
                        for (int i = 0; i < 340; i++) retro_run();

                        // Press START + A once to skip the intro towards the title screen.
                        KeyButtons[3] = true; KeyButtons[8] = true;          // START + A
                        // START (ID 3) and A (ID 8) are held for 8 frames and released, then 180
                        // more frames let the title appear: 528 frames in total before the blank
                        // check.
                        for (int i = 0; i < 8; i++) retro_run();
                        KeyButtons[3] = false; KeyButtons[8] = false;
                        for (int i = 0; i < 180; i++) retro_run();

                        // Blank frame fallback: press again while the frame is still mostly black/white
                        for (int attempt = 0; attempt < 4; attempt++)
                        {
                            // Up to four more presses follow, each with 226 frames, so at most 528
                            // + 904 = 1432 frames run.
                            bool mostlyBlank;
                            lock (FrameLock) { mostlyBlank = IsMostlyBlankFrame(FrontPixels, FrameWidth * FrameHeight); }
                            if (!mostlyBlank) break;
                            KeyButtons[3] = true; KeyButtons[8] = true;      // START + A again
                            for (int i = 0; i < 6; i++) retro_run();
                            KeyButtons[3] = false; KeyButtons[8] = false;
                            for (int i = 0; i < 220; i++) retro_run();
                        }

                        // Saves any SRAM the game wrote during capture before the core is
                        // unloaded.
                        FlushBatterySramInternal();

                        lock (FrameLock)
                        {
                            if (FrameWidth > 0 && FrameHeight > 0)
                            {
                                wOut = FrameWidth; hOut = FrameHeight;
                                pixelsOut = new int[wOut * hOut];
                                // Copied under FrameLock so a swap in OnVideoRefresh cannot
                                // replace FrontPixels in the middle of the copy.
                                Array.Copy(FrontPixels, 0, pixelsOut, 0, wOut * hOut);
                            }
                        }
                    }
                }
                finally
                {
                    inCoverCapture = false;
                    if (AudioEngine != null) { AudioEngine.ClearBuffer(); AudioEngine.Muted = wasMuted; }
                    UnloadCurrentInternal();
                }
                return pixelsOut != null;
            }
        }

        /// <summary>
        /// Loads on the core thread and waits for the result. Exceptions are turned into the error
        /// message here because DrainCoreCmd would otherwise swallow them.
        /// </summary>
        public bool LoadCoreAndRom(string dllPath, string rawRomPath, out string errorMsg)
        {
            // Full load/unload must run on the core thread — it owns run-phase side effects
            string err = "";
            bool res = false;
            RunOnCoreThread(() => { try { res = LoadCoreAndRomCore(dllPath, rawRomPath, out err); } catch (Exception ex) { err = ex.Message; } });
            errorMsg = err;
            return res;
        }
        /// <summary>
        /// Unloads any current core, loads the DLL, resolves exports, sets up environment and
        /// callbacks, and loads the game. It then prepares hardware rendering, controller devices,
        /// timing and SRAM, resets audio and rewind, marks the game running and runs one frame.
        /// Each early failure sets errorMsg and returns false, and a failed retro_load_game unloads
        /// the core again.
        /// </summary>
        private bool LoadCoreAndRomCore(string dllPath, string rawRomPath, out string errorMsg)
        {
            errorMsg = "";
            string effectiveRomPath = ResolveOrExtractRom(rawRomPath);
            lock (coreExecLock)
            {
                UnloadCurrentInternal();

                if (!File.Exists(dllPath))
                {
                    errorMsg = "Konsol nüvəsi (.dll) tapılmadı: " + dllPath;
                    return false;
                }

                if (!File.Exists(effectiveRomPath))
                {
                    errorMsg = "Oyun faylı tapılmadı: " + effectiveRomPath;
                    return false;
                }

                hDll = Win32.LoadLibrary(dllPath);
                if (hDll == IntPtr.Zero)
                {
                    errorMsg = "Konsol mühərriki yüklənə bilmədi (Win32 Kod " + Marshal.GetLastWin32Error() + ")";
                    return false;
                }

                retro_init = GetProc<proc_retro_init>("retro_init");
                retro_deinit = GetProc<proc_retro_deinit>("retro_deinit");
                retro_get_system_info = GetProc<proc_retro_get_system_info>("retro_get_system_info");
                retro_get_system_av_info = GetProc<proc_retro_get_system_av_info>("retro_get_system_av_info");
                retro_set_environment = GetProc<proc_retro_set_environment>("retro_set_environment");
                retro_set_video_refresh = GetProc<proc_retro_set_video_refresh>("retro_set_video_refresh");
                retro_set_audio_sample = GetProc<proc_retro_set_audio_sample>("retro_set_audio_sample");
                retro_set_audio_sample_batch = GetProc<proc_retro_set_audio_sample_batch>("retro_set_audio_sample_batch");
                retro_set_input_poll = GetProc<proc_retro_set_input_poll>("retro_set_input_poll");
                retro_set_input_state = GetProc<proc_retro_set_input_state>("retro_set_input_state");
                retro_set_controller_port_device = GetProc<proc_retro_set_controller_port_device>("retro_set_controller_port_device");
                retro_reset = GetProc<proc_retro_reset>("retro_reset");
                retro_run = GetProc<proc_retro_run>("retro_run");
                retro_load_game = GetProc<proc_retro_load_game>("retro_load_game");
                retro_unload_game = GetProc<proc_retro_unload_game>("retro_unload_game");
                retro_serialize_size = GetProc<proc_retro_serialize_size>("retro_serialize_size");  // run-ahead + rewind
                retro_serialize = GetProc<proc_retro_serialize>("retro_serialize");
                retro_unserialize = GetProc<proc_retro_unserialize>("retro_unserialize");
                retro_get_memory_data = GetProc<proc_retro_get_memory_data>("retro_get_memory_data");
                retro_get_memory_size = GetProc<proc_retro_get_memory_size>("retro_get_memory_size");
                retro_cheat_reset = GetProc<proc_retro_cheat_reset>("retro_cheat_reset");
                retro_cheat_set = GetProc<proc_retro_cheat_set>("retro_cheat_set");

                PixelFormat = 0;
                retro_set_environment(cbEnvironment);
                retro_get_system_info(out retro_system_info sys);
                // Falls back to the DLL file name and "1.0" when the core reports null strings.
                LoadedCoreName = Marshal.PtrToStringAnsi(sys.library_name) ?? Path.GetFileNameWithoutExtension(dllPath);
                LoadedCoreVersion = Marshal.PtrToStringAnsi(sys.library_version) ?? "1.0";

                retro_init();
                retro_set_video_refresh(cbVideoRefresh);
                retro_set_audio_sample(cbAudioSample);
                retro_set_audio_sample_batch(cbAudioBatch);
                retro_set_input_poll(cbInputPoll);
                retro_set_input_state(cbInputState);

                romPathPtr = Marshal.StringToHGlobalAnsi(effectiveRomPath);
                retro_game_info info = new retro_game_info();
                info.path = romPathPtr;
                info.meta = IntPtr.Zero;

                if (sys.need_fullpath)
                {
                    FileInfo fi = new FileInfo(effectiveRomPath);
                    info.data = IntPtr.Zero;
                    info.size = (UIntPtr)(ulong)fi.Length;
                }
                else
                {
                    byte[] rd = File.ReadAllBytes(effectiveRomPath);
                    romDataPtr = Marshal.AllocHGlobal(rd.Length);
                    Marshal.Copy(rd, 0, romDataPtr, rd.Length);
                    info.data = romDataPtr;
                    info.size = (UIntPtr)(ulong)rd.Length;
                }

                bool loaded = retro_load_game(ref info);
                if (!loaded)
                {
                    errorMsg = LoadedCoreName + " bu oyun faylını aça bilmədi. Faylın zədələnmədiyindən əmin olun.";
                    UnloadCurrentInternal();
                    return false;
                }

                // For hardware renderers: size the FBO from the core geometry and fire context_reset
                if (hwCtx != null)
                {
                    // hwCtx exists only if the core asked for SET_HW_RENDER during load. Its FBO
                    // is sized from the maximum geometry before context_reset, so the core builds
                    // its GL objects against that size.
                    retro_get_system_av_info(out retro_system_av_info _avhw);
                    HwEnsureFboFromGeometry(_avhw.geometry.max_width, _avhw.geometry.max_height);
                    if (hwResetFn != IntPtr.Zero)
                        try
                        {
                            ((HwCtxDel)Marshal.GetDelegateForFunctionPointer(hwResetFn, typeof(HwCtxDel)))();
                        }
                        catch { }
                    HwRenderInfo = "OpenGL " + hwCtx.FboWidth + "x" + hwCtx.FboHeight;
                }
                else HwRenderInfo = "";

                if (retro_set_controller_port_device != null)
                {
                    try
                    {
                        // Device 5 (analog) or 1 (joypad) is set on ports 0 and 1. A core whose
                        // name contains the checked substring gets analog, which OnInputState
                        // answers with stick values.
                        bool psx = LoadedCoreName != null && LoadedCoreName.IndexOf("PCSX", StringComparison.OrdinalIgnoreCase) >= 0;
                        uint dev = psx ? 5u : 1u;   // analog for PSX, joypad for everything else
                        retro_set_controller_port_device(0u, dev);
                        retro_set_controller_port_device(1u, dev);
                    }
                    catch { }
                }

                retro_get_system_av_info(out retro_system_av_info av);
                // The frame size is taken from the base geometry only when both values are
                // positive; otherwise the earlier values remain until the first frame arrives.
                if (av.geometry.base_width > 0 && av.geometry.base_height > 0)
                {
                    FrameWidth = (int)av.geometry.base_width;
                    FrameHeight = (int)av.geometry.base_height;
                }
                ApplyTimingInfo(av.timing);

                // The .srm file is named after the ROM file plus .srm, so game.sfc gives
                // saves/game.sfc.srm.
                LoadedRomName = Path.GetFileName(effectiveRomPath);
                currentSramFilePath = Path.Combine(baseDir, "saves", LoadedRomName + ".srm");

                LoadBatterySramInternal();

                if (CaptureEngine != null && CaptureEngine.IsRecording)
                {
                    CaptureEngine.StopRecording();
                }

                // Audio from any earlier game and the old rewind history are dropped before play
                // starts.
                if (AudioEngine != null) AudioEngine.ClearBuffer();
                ClearRewindBuffer();
                // Serialize boyutunu oyun açılışında bir kez ölçüp saklıyoruz — run-ahead ve rewind her karede yeniden sormaz.
                cachedSerializeSize = retro_serialize_size != null ? (int)Math.Min(0x7FFFFFFF, (long)(ulong)retro_serialize_size()) : 0;
                MeasuredFps = (int)Math.Round(TargetFps);   // replaced by the probe once frames start flowing
                IsPaused = false;
                IsGameRunning = true;

                if (retro_run != null) try { retro_run(); } catch { }   // hardware cores draw their first frames on the context

                HwEnd();
                return true;
            }
        }

        /// <summary>
        /// Example: fps 59.73 is kept, while 0 or 144 becomes 60. A sample rate of 32040.5 is kept,
        /// while 0 becomes 44100.
        /// </summary>
        private void ApplyTimingInfo(retro_system_timing timing)
        {
            TargetFps = (timing.fps > 15.0 && timing.fps < 120.0) ? timing.fps : 60.0;
            double rate = timing.sample_rate;
            CoreSampleRate = (rate > 4000.0 && rate < 192000.0) ? rate : 44100.0;
            if (AudioEngine != null) AudioEngine.SetInputSampleRate(CoreSampleRate);
        }

        /// <summary>
        /// Copies the .srm file into the core's save RAM, at most the RAM size. Example: 8 KiB of
        /// RAM and a 32 KiB file copy the first 8 KiB; a 2 KiB file fills only the first 2 KiB. A
        /// missing file, missing exports or a zero size do nothing.
        /// </summary>
        private void LoadBatterySramInternal()
        {
            try
            {
                if (string.IsNullOrEmpty(currentSramFilePath) || !File.Exists(currentSramFilePath)) return;
                if (retro_get_memory_data == null || retro_get_memory_size == null) return;

                // Memory ID 0 is libretro's save RAM region.
                IntPtr ptr = retro_get_memory_data(0);
                int size = (int)(ulong)retro_get_memory_size(0);

                if (ptr != IntPtr.Zero && size > 0)
                {
                    byte[] diskData = File.ReadAllBytes(currentSramFilePath);
                    int copyLen = Math.Min(size, diskData.Length);
                    Marshal.Copy(diskData, 0, ptr, copyLen);
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes the core's save RAM to the .srm file when a game runs and the RAM is between 1
        /// byte and 16 MiB. All errors are ignored, so a failed write does not stop emulation.
        /// </summary>
        private void FlushBatterySramInternal()
        {
            try
            {
                if (!IsGameRunning || string.IsNullOrEmpty(currentSramFilePath)) return;
                if (retro_get_memory_data == null || retro_get_memory_size == null) return;

                IntPtr ptr = retro_get_memory_data(0);
                int size = (int)(ulong)retro_get_memory_size(0);

                if (ptr != IntPtr.Zero && size > 0 && size <= 16 * 1024 * 1024)
                {
                    byte[] mem = new byte[size];
                    Marshal.Copy(ptr, mem, 0, size);
                    File.WriteAllBytes(currentSramFilePath, mem);
                }
            }
            catch { }
        }

        /// <summary>
        /// On the core thread, under coreExecLock: stops any recording, unloads the core and clears
        /// queued audio.
        /// </summary>
        public void StopAndUnloadGame()
        {
            RunOnCoreThread(() =>
            {
                lock (coreExecLock)
                {
                    if (CaptureEngine != null && CaptureEngine.IsRecording)
                    {
                        CaptureEngine.StopRecording();
                    }
                    UnloadCurrentInternal();
                    if (AudioEngine != null) AudioEngine.ClearBuffer();
                }
            });
        }

        /// <summary>
        /// Resets the running game on the core thread with the GL context current, then clears
        /// queued audio so sound from before the reset is not played after it.
        /// </summary>
        public void ResetGame()
        {
            RunOnCoreThread(() =>
            {
                lock (coreExecLock)
                {
                    if (IsGameRunning && retro_reset != null)
                    {
                        HwBegin();   // hardware cores rebuild state on the emulator GL context
                        try
                        {
                            retro_reset();
                        }
                        finally { HwEnd(); }
                        if (AudioEngine != null) AudioEngine.ClearBuffer();
                    }
                }
            });
        }

        /// <summary>
        /// Also ends rewind mode and restarts the capture interval; called on load and unload.
        /// </summary>
        public void ClearRewindBuffer()
        {
            RewindActive = false;
            rewindFrameTick = 0;
            lock (rewindLock)
            {
                rewindSnapshots.Clear();
            }
        }

        /// <summary>
        /// Serializes into the reusable scratch buffer, copies the bytes out, compresses them with
        /// Deflate at the fastest level and appends the result. States larger than 4 MiB are never
        /// captured. Example: 100 KiB states that compress to 30 KiB use up to 75 × 30 KiB ≈ 2.2
        /// MiB.
        /// </summary>
        private void CaptureRewindSnapshotInternal()
        {
            if (!IsGameRunning || retro_serialize == null || cachedSerializeSize <= 0 || cachedSerializeSize > 4194304) return;

            try
            {
                // Scratch buffer reused frame to frame instead of Alloc/Free per serialize.
                if (rewindScratchCap < cachedSerializeSize)
                {
                    if (rewindScratchBuf != IntPtr.Zero) Marshal.FreeHGlobal(rewindScratchBuf);
                    rewindScratchBuf = Marshal.AllocHGlobal(cachedSerializeSize);
                    rewindScratchCap = cachedSerializeSize;
                }
                if (!retro_serialize(rewindScratchBuf, (UIntPtr)(ulong)cachedSerializeSize)) return;
                byte[] raw = new byte[cachedSerializeSize];
                Marshal.Copy(rewindScratchBuf, raw, 0, cachedSerializeSize);

                using (MemoryStream ms = new MemoryStream())
                {
                    // leaveOpen true keeps ms usable after the DeflateStream is disposed;
                    // disposing it writes the final block before ToArray reads the bytes.
                    using (DeflateStream ds = new DeflateStream(ms, CompressionLevel.Fastest, true))
                    {
                        ds.Write(raw, 0, raw.Length);
                    }
                    byte[] compressed = ms.ToArray();

                    lock (rewindLock)
                    {
                        if (rewindSnapshots.Count >= REWIND_MAX_SNAPSHOTS)
                        {
                            rewindSnapshots.RemoveAt(0);
                        }
                        rewindSnapshots.Add(compressed);
                    }
                }
            }
            catch { }
        }

        private bool PopAndRestoreRewindSnapshotInternal()
        {
            HwBegin();   // unserialize and retro_run repaint on the emulator GL context
            try { return PopAndRestoreCore(); }
            finally { HwEnd(); }
        }
        /// <summary>
        /// Takes the newest snapshot, inflates it and unserializes it. On success, audio is cleared
        /// and one frame runs so the screen shows the restored state. The snapshot is removed
        /// before decoding, so one that fails to restore is gone.
        /// </summary>
        private bool PopAndRestoreCore()
        {
            if (!IsGameRunning || retro_unserialize == null || retro_run == null) return false;

            byte[] compressed = null;
            lock (rewindLock)
            {
                if (rewindSnapshots.Count == 0) return false;
                compressed = rewindSnapshots[rewindSnapshots.Count - 1];
                rewindSnapshots.RemoveAt(rewindSnapshots.Count - 1);
            }

            if (compressed == null) return false;

            try
            {
                using (MemoryStream ms = new MemoryStream(compressed))
                using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Decompress))
                using (MemoryStream outMs = new MemoryStream())
                {
                    ds.CopyTo(outMs);
                    byte[] raw = outMs.ToArray();

                    // Reuses the scratch buffer, growing it when needed.
                    if (rewindScratchCap < raw.Length)
                    {
                        if (rewindScratchBuf != IntPtr.Zero) Marshal.FreeHGlobal(rewindScratchBuf);
                        rewindScratchBuf = Marshal.AllocHGlobal(raw.Length);
                        rewindScratchCap = raw.Length;
                    }
                    Marshal.Copy(raw, 0, rewindScratchBuf, raw.Length);

                    if (retro_unserialize(rewindScratchBuf, (UIntPtr)(ulong)raw.Length))
                    {
                        if (AudioEngine != null) AudioEngine.ClearBuffer();
                        retro_run();
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Steps back one snapshot on the core thread. Returns false when none remain or the
        /// restore fails.
        /// </summary>
        public bool StepSingleRewind()
        {
            bool ok = false;
            RunOnCoreThread(() => { lock (coreExecLock) { ok = PopAndRestoreRewindSnapshotInternal(); } });
            return ok;
        }

        /// <summary>
        /// Replaces the core's cheat list: reset, then one retro_cheat_set per non-blank line with
        /// its enabled flag. Indexes count only non-blank lines, so three lines with a blank second
        /// line use indexes 0 and 1.
        /// </summary>
        public bool ApplyCheats(List<KeyValuePair<bool, string>> cheatLines)
        {
            lock (coreExecLock)
            {
                if (!IsGameRunning || retro_cheat_reset == null || retro_cheat_set == null) return false;
                try
                {
                    retro_cheat_reset();
                    uint idx = 0;
                    if (cheatLines != null)
                    {
                        foreach (KeyValuePair<bool, string> item in cheatLines)
                        {
                            if (!string.IsNullOrWhiteSpace(item.Value))
                            {
                                // Each code string is freed right after its set call returns.
                                IntPtr codePtr = Marshal.StringToHGlobalAnsi(item.Value.Trim());
                                try
                                {
                                    retro_cheat_set(idx++, item.Key, codePtr);
                                }
                                finally
                                {
                                    Marshal.FreeHGlobal(codePtr);
                                }
                            }
                        }
                    }
                    return true;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Runs on the caller's thread under coreExecLock. SRAM is flushed first so the .srm file
        /// on disk matches the moment of the state. Unlike CaptureStateBytes, no size cap applies.
        /// </summary>
        public bool SaveStateToFile(string filePath)
        {
            lock (coreExecLock)
            {
                FlushBatterySramInternal();

                if (!IsGameRunning || retro_serialize_size == null || retro_serialize == null) return false;
                ulong stateSize = (ulong)retro_serialize_size();
                if (stateSize == 0) return false;
                IntPtr ptr = Marshal.AllocHGlobal((int)stateSize);
                try
                {
                    if (retro_serialize(ptr, (UIntPtr)stateSize))
                    {
                        byte[] data = new byte[(int)stateSize];
                        Marshal.Copy(ptr, data, 0, (int)stateSize);
                        File.WriteAllBytes(filePath, data);
                        return true;
                    }
                }
                finally { Marshal.FreeHGlobal(ptr); }
                return false;
            }
        }

        public bool LoadStateFromFile(string filePath)
        {
            // retro_unserialize on the core thread: hardware renderers must use their own GL context
            bool res = false;
            RunOnCoreThread(() => { res = LoadStateFromFileCore(filePath); });
            return res;
        }
        /// <summary>
        /// Returns false when no game runs, the file is missing or the core lacks unserialize. On
        /// success, queued audio is dropped.
        /// </summary>
        private bool LoadStateFromFileCore(string filePath)
        {
            lock (coreExecLock)
            {
                if (!IsGameRunning || !File.Exists(filePath) || retro_unserialize == null) return false;
                byte[] data = File.ReadAllBytes(filePath);
                IntPtr ptr = Marshal.AllocHGlobal(data.Length);
                try
                {
                    Marshal.Copy(data, 0, ptr, data.Length);
                    HwBegin();
                    bool res;
                    try
                    {
                        res = retro_unserialize(ptr, (UIntPtr)(ulong)data.Length);
                    }
                    finally { HwEnd(); }
                    if (res && AudioEngine != null) AudioEngine.ClearBuffer();
                    return res;
                }
                finally { Marshal.FreeHGlobal(ptr); }
            }
        }
        /// <summary>
        /// Log callback handed out through GET_LOG_INTERFACE; it discards every message.
        /// </summary>
        private void OnCoreLog(int level, IntPtr fmt) { }

        /// <summary>
        /// Answers the core's environment requests. Returning true tells the core the command was
        /// handled, false that it is unsupported; any command not listed returns false.
        /// </summary>
        private bool OnEnvironment(uint cmd, IntPtr data)
        {
            uint actualCmdNumber = cmd & 0xFFFEFFFF;   // strip the EXPERIMENTAL flag

            switch (actualCmdNumber)
            {
                case 3: // GET_CAN_DUPE
                    // Allowing duplicate frames lets the core pass a null frame, which
                    // OnVideoRefresh treats as repeating the last one.
                    if (data != IntPtr.Zero) Marshal.WriteByte(data, (byte)1);
                    return true;

                case 8: // SET_PERFORMANCE_LEVEL
                    if (data != IntPtr.Zero) Marshal.WriteByte(data, (byte)0);
                    return true;

                case 9: // GET_SYSTEM_DIRECTORY
                    if (data != IntPtr.Zero) Marshal.WriteIntPtr(data, systemDirPtr);
                    return true;

                // SET_PIXEL_FORMAT
                case 10:
                    if (data != IntPtr.Zero)
                    {
                        int fmt = Marshal.ReadInt32(data);
                        // Formats outside 0–2 are refused, and PixelFormat keeps its earlier
                        // value.
                        if (fmt >= 0 && fmt <= 2)
                        {
                            PixelFormat = fmt;
                            return true;
                        }
                    }
                    return false;

                case 13: // SET_DISK_CONTROL_INTERFACE
                case 58: // SET_DISK_CONTROL_EXT_INTERFACE
                    if (data != IntPtr.Zero)
                    {
                        try
                        {
                            // Only the first five function pointers are read; the basic and
                            // extended disk interfaces share them in the same order.
                            retro_disk_control_callback dc = (retro_disk_control_callback)Marshal.PtrToStructure(data, typeof(retro_disk_control_callback));
                            diskSetEject = dc.set_eject_state != IntPtr.Zero ? (retro_set_eject_state_t)Marshal.GetDelegateForFunctionPointer(dc.set_eject_state, typeof(retro_set_eject_state_t)) : null;
                            diskGetEject = dc.get_eject_state != IntPtr.Zero ? (retro_get_eject_state_t)Marshal.GetDelegateForFunctionPointer(dc.get_eject_state, typeof(retro_get_eject_state_t)) : null;
                            diskGetIndex = dc.get_image_index != IntPtr.Zero ? (retro_get_image_index_t)Marshal.GetDelegateForFunctionPointer(dc.get_image_index, typeof(retro_get_image_index_t)) : null;
                            diskSetIndex = dc.set_image_index != IntPtr.Zero ? (retro_set_image_index_t)Marshal.GetDelegateForFunctionPointer(dc.set_image_index, typeof(retro_set_image_index_t)) : null;
                            diskGetCount = dc.get_num_images != IntPtr.Zero ? (retro_get_num_images_t)Marshal.GetDelegateForFunctionPointer(dc.get_num_images, typeof(retro_get_num_images_t)) : null;
                            return true;
                        }
                        catch { }
                    }
                    return false;

                // SET_HW_RENDER — OpenGL cores render into our own context
                case 14:
                    if (data == IntPtr.Zero || inCoverCapture || !HwRenderEnabled) return false;   // cover capture / disabled → software fallback
                    // Offsets follow retro_hw_render_callback with 8-byte pointers: context_type
                    // at 0, context_reset at 8, get_current_framebuffer at 16, get_proc_address at
                    // 24, depth at 32, stencil at 33, bottom_left_origin at 34, version_major at
                    // 36, version_minor at 40 and context_destroy at 48.
                    uint ctxType = (uint)Marshal.ReadInt32(data, 0);
                    if (ctxType != 1 /* OPENGL */ && ctxType != 3 /* OPENGL_CORE */) return false; // other context types declined
                    bool depthWanted = Marshal.ReadByte(data, 32) != 0, stencilWanted = Marshal.ReadByte(data, 33) != 0;
                    uint vMajor = (uint)Marshal.ReadInt32(data, 36), vMinor = (uint)Marshal.ReadInt32(data, 40);
                    // Any earlier context is destroyed first, so at most one exists. If creation
                    // fails, the core is told hardware rendering is unavailable.
                    HwDestroyContext();
                    var ctx = new HwGlContext();
                    if (!ctx.Create(ctxType, vMajor, vMinor, depthWanted, stencilWanted)) { ctx.Dispose(); return false; }
                    hwCtx = ctx;
                    hwBottomLeft = Marshal.ReadByte(data, 34) != 0;   // bottom_left_origin
                    hwResetFn = Marshal.ReadIntPtr(data, 8);
                    hwDestroyFn = Marshal.ReadIntPtr(data, 48);
                    hwGetFbCb = () => hwCtx != null ? hwCtx.Fbo : 0u;
                    hwGetProcCb = (IntPtr n) => { var c = hwCtx; return (c != null && n != IntPtr.Zero) ? c.GetProc(Marshal.PtrToStringAnsi(n)) : IntPtr.Zero; };
                    // The core calls back through these two pointers to get the framebuffer to
                    // draw into and to resolve GL functions from our context.
                    Marshal.WriteIntPtr(data, 16, Marshal.GetFunctionPointerForDelegate(hwGetFbCb));
                    Marshal.WriteIntPtr(data, 24, Marshal.GetFunctionPointerForDelegate(hwGetProcCb));
                    ctx.EnsureFbo(1920, 1088);     // default size until the core reports its geometry
                    return true;

                case 15: // GET_VARIABLE
                    if (data != IntPtr.Zero)
                    {
                        // Known keys return their stored pointer, which stays valid until Dispose.
                        // Unknown keys get a null value and false, so the core uses its default.
                        retro_variable var = (retro_variable)Marshal.PtrToStructure(data, typeof(retro_variable));
                        string key = var.key != IntPtr.Zero ? Marshal.PtrToStringAnsi(var.key) : null;
                        IntPtr valuePtr = IntPtr.Zero;
                        bool found = false;
                        if (key != null)
                        {
                            lock (optLock)
                            {
                                found = optValuePtrs.TryGetValue(key, out valuePtr);
                            }
                        }
                        if (found)
                        {
                            var.value = valuePtr;
                            Marshal.StructureToPtr(var, data, false);
                            return true;
                        }
                        else
                        {
                            var.value = IntPtr.Zero;
                            Marshal.StructureToPtr(var, data, false);
                        }
                    }
                    return false;

                case 16: // SET_VARIABLES
                    // Option definitions announced by the core are accepted but not stored; values
                    // come only from SetCoreOption.
                    return true;

                case 17: // GET_VARIABLE_UPDATE — tells the core if options changed since the last query
                    if (data != IntPtr.Zero)
                    {
                        bool dirty = coreVarsDirty;
                        coreVarsDirty = false;
                        Marshal.WriteByte(data, dirty ? (byte)1 : (byte)0);   // bool = 1 byte
                    }
                    return true;

                case 23: // GET_RUMBLE_INTERFACE
                    if (data != IntPtr.Zero && fnRumblePtr != IntPtr.Zero)
                    {
                        Marshal.WriteIntPtr(data, fnRumblePtr);
                        return true;
                    }
                    return false;

                case 27: // GET_LOG_INTERFACE
                    if (data != IntPtr.Zero && fnLogPtr != IntPtr.Zero)
                    {
                        Marshal.WriteIntPtr(data, fnLogPtr);
                        return true;
                    }
                    return false;

                case 31: // GET_SAVE_DIRECTORY
                    if (data != IntPtr.Zero) Marshal.WriteIntPtr(data, saveDirPtr);
                    return true;

                // The core can change its AV info at runtime; timing and FBO size are applied
                // again from the new values.
                case 32: // SET_SYSTEM_AV_INFO
                    if (data != IntPtr.Zero)
                    {
                        retro_system_av_info av = (retro_system_av_info)Marshal.PtrToStructure(data, typeof(retro_system_av_info));
                        ApplyTimingInfo(av.timing);
                        HwEnsureFboFromGeometry(av.geometry.max_width, av.geometry.max_height);
                        return true;
                    }
                    return false;

                case 37: // SET_GEOMETRY (dynamic screen size)
                    // Software cores need nothing here, because OnVideoRefresh takes each frame's
                    // size as it arrives.
                    if (data != IntPtr.Zero && hwCtx != null)
                    {
                        retro_game_geometry geom = (retro_game_geometry)Marshal.PtrToStructure(data, typeof(retro_game_geometry));
                        HwEnsureFboFromGeometry(geom.max_width, geom.max_height);
                    }
                    return true;

                case 39: // GET_LANGUAGE
                    if (data != IntPtr.Zero) Marshal.WriteInt32(data, Loc.GetRetroLanguageId());
                    return true;

                case 52: // GET_CORE_OPTIONS_VERSION
                    // Version 0 makes the core announce options through SET_VARIABLES and read
                    // them with GET_VARIABLE rather than the newer option structures.
                    if (data != IntPtr.Zero) Marshal.WriteInt32(data, 0);
                    return true;

                case 56: // GET_PREFERRED_HW_RENDER
                    if (data != IntPtr.Zero && HwRenderEnabled && !inCoverCapture)
                    {
                        Marshal.WriteInt32(data, 1);   // OpenGL
                        return true;
                    }
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Pushes interleaved stereo frames to AudioEngine and always reports every frame as
        /// consumed. In fast-forward it keeps every speedMul-th frame: 800 frames at speed 2 push
        /// 400 (frames 0, 2, 4 and so on). The thinned copy lives on the stack, limited to 4096
        /// frames (16 KiB); larger reductions are not pushed.
        /// </summary>
        private unsafe UIntPtr OnAudioSampleBatch(IntPtr data, UIntPtr frames)
        {
            // Run-ahead geçici karelerinin sesi çıkışa gönderilmez.
            if (suppressAudioCallback) return frames;

            if (AudioEngine == null || data == IntPtr.Zero) return frames;

            int count = (int)(ulong)frames;
            if (count <= 0) return frames;

            int speedMul = SpeedMultiplier;
            if (speedMul <= 1)
            {
                AudioEngine.PushCoreStereoFrames((short*)data.ToPointer(), count);
            }
            else
            {
                short* src = (short*)data.ToPointer();
                int reduced = count / speedMul;
                if (reduced > 0 && reduced <= 4096)
                {
                    short* alloc = stackalloc short[reduced * 2];
                    for (int i = 0; i < reduced; i++)
                    {
                        alloc[i * 2] = src[(i * speedMul) * 2];
                        alloc[i * 2 + 1] = src[(i * speedMul) * 2 + 1];
                    }
                    AudioEngine.PushCoreStereoFrames(alloc, reduced);
                }
            }

            return frames;
        }

        /// <summary>
        /// Counts single-sample callbacks for fast-forward thinning. It keeps counting across
        /// frames and is never reset.
        /// </summary>
        private int audioSampleTick;

        /// <summary>
        /// Example at speed 3: ticks 1 and 2 are dropped and tick 3 is pushed, so one sample in
        /// three is kept.
        /// </summary>
        private unsafe void OnAudioSample(short left, short right)
        {
            if (suppressAudioCallback || AudioEngine == null) return;

            // Fast-forward keeps every SpeedMultiplier-th sample, as the batch path does.
            int speedMul = SpeedMultiplier;
            if (speedMul > 1 && (++audioSampleTick % speedMul) != 0) return;

            short* frame = stackalloc short[2];
            frame[0] = left;
            frame[1] = right;
            AudioEngine.PushCoreStereoFrames(frame, 1);
        }

        /// <summary>
        /// Converts one core frame to opaque ARGB in BackPixels, then swaps it to FrontPixels.
        /// There are three sources: the GL framebuffer for hardware frames, 32-bit XRGB rows, or
        /// 16-bit rows through a lookup table. Frames with zero size or more than 4194304 pixels
        /// leave the front buffer as it is.
        /// </summary>
        private unsafe void OnVideoRefresh(IntPtr data, uint width, uint height, UIntPtr pitch)
        {
            int w = (int)width, h = (int)height;

            // data == NULL is a duplicate frame (GET_CAN_DUPE): the front buffer stays as it is.
            if (data != IntPtr.Zero && w > 0 && h > 0 && (long)w * h <= BackPixels.Length)
            {
                // The conversion writes into BackPixels without a lock, since only this callback
                // uses the back buffer.
                int[] dst = BackPixels;
                int n = w * h;
                fixed (int* pd = dst)
                {
                    if (data == (IntPtr)(-1))   // RETRO_HW_FRAME_BUFFER_VALID: the frame is in our GL framebuffer
                    {
                        var c = hwCtx;
                        if (c == null) return;
                        // Example: a 640 × 480 frame needs 1228800 bytes. The buffer only ever
                        // grows.
                        if (hwReadCap < n * 4)
                        {
                            if (hwReadPtr != IntPtr.Zero) Marshal.FreeHGlobal(hwReadPtr);
                            hwReadPtr = Marshal.AllocHGlobal(n * 4);
                            hwReadCap = n * 4;
                        }
                        // GL reads rows bottom-up, so a core drawing with a bottom-left origin needs the flip.
                        c.ReadFrame(w, h, hwReadPtr, hwBottomLeft);
                        int* ps = (int*)hwReadPtr;
                        for (int i = 0; i < n; i++) pd[i] = ps[i] | unchecked((int)0xFF000000);   // FBO alpha is not opacity
                    }
                    else
                    {
                        byte* src = (byte*)data.ToPointer();
                        // pitch is the row stride in bytes and may exceed width × pixel size, so
                        // each row is addressed from its own start. Example: a 256-wide RGB565
                        // frame with pitch 512 has no padding, while pitch 1024 skips 512 bytes
                        // per row.
                        long stride = (long)(ulong)pitch;
                        if (PixelFormat == 1)   // XRGB8888
                        {
                            for (int y = 0; y < h; y++)
                            {
                                int* row = (int*)(src + y * stride);
                                int* o = pd + y * w;
                                // The unused top byte of XRGB8888 is forced to 0xFF so every pixel
                                // is opaque.
                                for (int x = 0; x < w; x++) o[x] = row[x] | unchecked((int)0xFF000000);
                            }
                        }
                        else   // 0 = 0RGB1555, 2 = RGB565
                        {
                            int[] lut = PixelFormat == 2 ? LutRgb565 : LutRgb1555;
                            for (int y = 0; y < h; y++)
                            {
                                ushort* row = (ushort*)(src + y * stride);
                                int* o = pd + y * w;
                                for (int x = 0; x < w; x++) o[x] = lut[row[x]];
                            }
                        }
                    }
                }

                // Swap the finished back buffer to the front; the window reads FrontPixels under FrameLock.
                lock (FrameLock)
                {
                    // Swapping arrays instead of copying makes the earlier front buffer the next
                    // write target, so readers must finish with FrontPixels before releasing
                    // FrameLock.
                    BackPixels = FrontPixels;
                    FrontPixels = dst;
                    FrameWidth = w;
                    FrameHeight = h;
                    FrameSequence++;
                }
            }

            // One frame per emulated frame (duplicates included) keeps the recording's 30 fps and the
            // replay's 15 fps in step; run-ahead and cover-capture frames are not captured.
            var cap = CaptureEngine;
            if (cap != null && !suppressAudioCallback && !inCoverCapture && FrameWidth > 0 && FrameHeight > 0)
            {
                cap.SubmitVideoFrame(FrontPixels, FrameWidth, FrameHeight);
                cap.SubmitReplayFrame(FrontPixels, FrameWidth, FrameHeight);
            }
        }

        /// <summary>
        /// Same reset-then-set sequence as ApplyCheats, but the index is the entry's position in
        /// the list, so blank entries leave their indexes unused. A null list only resets the
        /// cheats.
        /// </summary>
        public void ApplyCheatList(List<CheatEntry> cheats)
        {
            if (!IsGameRunning || retro_cheat_reset == null || retro_cheat_set == null) return;
            lock (coreExecLock)
            {
                try
                {
                    retro_cheat_reset();
                    if (cheats == null) return;
                    for (uint i = 0; i < cheats.Count; i++)
                    {
                        CheatEntry cheat = cheats[(int)i];
                        if (string.IsNullOrWhiteSpace(cheat.Code)) continue;
                        IntPtr codePtr = Marshal.StringToHGlobalAnsi(cheat.Code.Trim());
                        try
                        {
                            retro_cheat_set(i, cheat.Enabled, codePtr);
                        }
                        finally
                        {
                            Marshal.FreeHGlobal(codePtr);
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Kare boş sayılır mı? Örneklenen piksellerin %5'inden azı ne neredeyse siyah ne de neredeyse beyazsa
        /// kare boş (blank) kabul edilir.
        /// </summary>
        public static bool IsMostlyBlankFrame(int[] px, int count)
        {
            if (px == null || count <= 0) return true;
            int n = Math.Min(count, px.Length), nonBlank = 0, sampled = 0;
            // Samples about 4096 evenly spaced pixels. Example: 640 × 480 = 307200 pixels gives
            // step 75 and 4096 samples. The frame counts as blank when fewer than 205 of them
            // (under 5%) are neither near-black (all channels ≤ 12) nor near-white (all ≥ 244).
            int step = Math.Max(1, n / 4096);
            for (int i = 0; i < n; i += step)
            {
                sampled++;
                int argb = px[i];
                int r = (argb >> 16) & 255, g = (argb >> 8) & 255, b = argb & 255;
                bool bright = r >= 244 && g >= 244 && b >= 244;
                bool dark = r <= 12 && g <= 12 && b <= 12;
                if (!bright && !dark) nonBlank++;
            }
            return sampled == 0 || (nonBlank * 100) / sampled < 5;
        }

        /// <summary>
        /// Called by the core before it reads input. Without active netplay nothing happens,
        /// because OnInputState reads the button arrays directly.
        /// </summary>
        private void OnInputPoll()
        {
            // Netplay: publish local input on every poll; the peer's input is read in OnInputState.
            if (Netplay != null && Netplay.IsActive)
                Netplay.LocalButtonsMask = NetplayEngine.PackButtons(KeyButtons, PadButtons);
        }

        // Nintendo layout: swap A<->B and X<->Y so physical keys match expectations.
        private uint MapFaceButtonId(uint id)
        {
            if (!SwapNintendoFaceButtons) return id;
            // IDs 0 (B) and 8 (A) swap, as do 1 (Y) and 9 (X); every other ID passes through
            // unchanged.
            if (id == 0) return 8; else if (id == 8) return 0;
            if (id == 1) return 9; else if (id == 9) return 1;
            return id;
        }

        /// <summary>
        /// Answers input queries per port: analog values from the PadAnalog arrays, pointer state,
        /// and joypad buttons as 0 or 1 from the key and pad arrays or from the netplay remote
        /// mask. Face-button swapping applies to joypad IDs and to digital buttons read through the
        /// analog device. Ports other than 0 and 1 and unknown devices return 0.
        /// </summary>
        private short OnInputState(uint port, uint device, uint index, uint id)
        {
            // device & 0xff strips the device subclass bits (e.g. JOYPAD|0x100)
            uint baseDev = device & 0xff;
            uint mappedId = (baseDev == 1 || baseDev == 0 || (baseDev == 5 && index == 2)) ? MapFaceButtonId(id) : id;
            if (port == 0)
            {
                if (baseDev == 5) // Standard RETRO_DEVICE_ANALOG mapping
                {
                    if (index == 0) // Left Stick
                    {
                        if (id == 1) return PadAnalogP1[1];      // Vertical
                        if (id == 0) return PadAnalogP1[0];      // Horizontal
                        return 0;
                    }
                    else if (index == 1) // Right Stick
                    {
                        if (id == 1) return PadAnalogP1[3];      // Vertical
                        if (id == 0) return PadAnalogP1[2];      // Horizontal
                        return 0;
                    }
                    else if (index == 2) // Digital Buttons in ANALOG structs
                    {
                        // Analog triggers are answered before the button table, so IDs 12 and 13
                        // return the trigger value instead of 32767.
                        if (id == 12) return PadAnalogP1[4];     // L2 Analog
                        if (id == 13) return PadAnalogP1[5];     // R2 Analog
                        // Other digital buttons read through the analog device return full scale,
                        // 32767, when pressed.
                        if (mappedId < 16)
                        {
                            if (KeyButtons[mappedId] || PadButtons[mappedId]) return 32767;
                            return 0;
                        }
                    }
                    return 0;
                }
                if (baseDev == 6) // Standard RETRO_DEVICE_POINTER mapping
                {
                    if (index > 0) return 0;
                    if (id == 0) return PointerX;       // X
                    if (id == 1) return PointerY;       // Y
                    if (id == 2) return PointerPressed ? (short)1 : (short)0;  // Press
                    if (id == 3) return PointerPressed ? (short)1 : (short)0;  // Trigger
                    return 0;
                }
                if ((baseDev == 1 || baseDev == 0) && mappedId < 16)
                {
                    // Netplay client: P1 input comes from the host machine
                    if (Netplay != null && Netplay.IsActive && Netplay.IsPeerConnected && !Netplay.IsHost)
                    {
                        // Bit mappedId of the peer's mask decides the button; for example, mask
                        // 0x0108 presses START (3) and A (8).
                        if ((Netplay.RemoteButtonsMask & (1 << (int)mappedId)) == 0) return 0;
                        return 1;
                    }
                    if (!KeyButtons[mappedId] && !PadButtons[mappedId]) return 0;
                    return 1;
                }
            }
            else if (port == 1)
            {
                if (baseDev == 5) // P2 Analog
                {
                    if (index == 0) // Left Stick
                    {
                        if (id == 1) return PadAnalogP2[1];
                        if (id == 0) return PadAnalogP2[0];
                        return 0;
                    }
                    else if (index == 1) // Right Stick
                    {
                        if (id == 1) return PadAnalogP2[3];
                        if (id == 0) return PadAnalogP2[2];
                        return 0;
                    }
                    else if (index == 2) // Digital Buttons in ANALOG structs
                    {
                        if (id == 12) return PadAnalogP2[4];
                        if (id == 13) return PadAnalogP2[5];
                        if (mappedId < 16)
                        {
                            if (KeyButtonsP2[mappedId] || PadButtonsP2[mappedId]) return 32767;
                            return 0;
                        }
                    }
                    return 0;
                }
                if ((baseDev == 1 || baseDev == 0) && mappedId < 16)
                {
                    // With a connected peer, the host takes player 2 from the peer's mask, while
                    // the client's own keyboard and pad drive player 2. Without netplay, the P2
                    // arrays are used.
                    if (Netplay != null && Netplay.IsActive && Netplay.IsPeerConnected)
                    {
                        // Netplay: host reads P2 from the peer, client plays P2 locally
                        if (Netplay.IsHost)
                        {
                            if ((Netplay.RemoteButtonsMask & (1 << (int)mappedId)) == 0) return 0;
                            return 1;
                        }
                        else
                        {
                            if (!KeyButtons[mappedId] && !PadButtons[mappedId]) return 0;
                            return 1;
                        }
                    }
                    if (!KeyButtonsP2[mappedId] && !PadButtonsP2[mappedId]) return 0;
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Tears everything down in order. It stops rumble and replay, drops the disk callbacks and
        /// flushes SRAM while the core's memory is still mapped. It then clears rewind and marks
        /// the game stopped. With the GL context current it calls context_destroy, unload_game and
        /// deinit, then destroys the context, frees the DLL and last the ROM buffers. With nothing
        /// loaded it only resets state.
        /// </summary>
        private void UnloadCurrentInternal()
        {
            StopAllRumble();

            if (CaptureEngine != null)
            {
                CaptureEngine.ClearReplayBuffer();
            }

            diskSetEject = null;
            diskGetEject = null;
            diskGetIndex = null;
            diskSetIndex = null;
            diskGetCount = null;

            // Must run before retro_unload_game, because the save RAM pointer belongs to the
            // loaded core.
            FlushBatterySramInternal();

            ClearRewindBuffer();
            cachedSerializeSize = 0;
            IsGameRunning = false;
            currentSramFilePath = "";
            if (hDll != IntPtr.Zero)
            {
                HwBegin();   // hardware cores release their objects on our context
                try
                {
                    if (hwDestroyFn != IntPtr.Zero)
                        try
                        {
                            ((HwCtxDel)Marshal.GetDelegateForFunctionPointer(hwDestroyFn, typeof(HwCtxDel)))();
                        }
                        catch { }
                    hwDestroyFn = IntPtr.Zero;
                    if (retro_unload_game != null) retro_unload_game();
                    if (retro_deinit != null) retro_deinit();
                }
                catch { }
                HwDestroyContext();   // destroys the OpenGL context owned by the core
                Win32.FreeLibrary(hDll);
                hDll = IntPtr.Zero;
            }
            else HwDestroyContext();
            // The ROM buffers are freed only after the core has been unloaded and its DLL
            // released.
            if (romPathPtr != IntPtr.Zero) { Marshal.FreeHGlobal(romPathPtr); romPathPtr = IntPtr.Zero; }
            if (romDataPtr != IntPtr.Zero) { Marshal.FreeHGlobal(romDataPtr); romDataPtr = IntPtr.Zero; }
        }

        /// <summary>
        /// Unloads through the core thread, stops the worker and waits up to 500 ms, then unloads
        /// again under the lock in case the worker was already gone. It then disposes the engines,
        /// frees the native allocations made by the constructor and the options, and ends the 1 ms
        /// timer period.
        /// </summary>
        public void Dispose()
        {
            try { StopAndUnloadGame(); } catch { }
            stopWorker = true;
            if (workerThread != null && workerThread.IsAlive) workerThread.Join(500);

            // Hold the same lock the emulation loop uses while touching unmanaged structures
            lock (coreExecLock)
            {
                UnloadCurrentInternal();
            }

            if (Netplay != null) { Netplay.Dispose(); Netplay = null; }
            if (CaptureEngine != null)
            {
                CaptureEngine.Dispose();
                CaptureEngine = null;
            }
            if (AudioEngine != null)
            {
                AudioEngine.Dispose();
                AudioEngine = null;
            }

            lock (optLock)
            {
                // Frees both live and retired option pointers; this is the only place either kind
                // is released.
                foreach (nint ptr in optValuePtrs.Values) if (ptr != IntPtr.Zero) Marshal.FreeHGlobal(ptr);
                optValuePtrs.Clear();
                foreach (nint p in retiredOptPtrs)
                    if (p != IntPtr.Zero) Marshal.FreeHGlobal(p);
                retiredOptPtrs.Clear();
            }

            if (systemDirPtr != IntPtr.Zero) Marshal.FreeHGlobal(systemDirPtr);
            if (saveDirPtr != IntPtr.Zero) Marshal.FreeHGlobal(saveDirPtr);
            if (rewindScratchBuf != IntPtr.Zero) Marshal.FreeHGlobal(rewindScratchBuf);

            Win32.timeEndPeriod(1);
        }

        /// <summary>
        /// Cdecl matches the calling convention of the C callbacks exchanged with the core through
        /// SET_HW_RENDER.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void HwCtxDel();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint HwGetFbDel();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate nint HwGetProcDel(nint name);
    }
}

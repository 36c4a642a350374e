/*
 * Sends Rich Presence updates to a local Discord client over its numbered IPC named pipes.
 * UpdatePresenceAsync and ClearPresenceAsync queue their work on the thread pool, while Shutdown
 * runs inline. All work takes rpcLock, which guards the shared pipe, the handshake flag and the
 * retry deadline. A send first calls EnsureConnectedLocked, which connects and does the handshake
 * if needed, then WriteFrameLocked and TryDrainResponseLocked. A failed connect or send blocks new
 * attempts for 60 seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace LorvaRen
{
    /// <summary>
    /// Suporte mínimo ao IPC do Discord (named pipes discord-ipc-0 a discord-ipc-3) para Rich Presence.
    /// Se o Discord não estiver aberto, fica em silêncio — não trava o launcher.
    /// </summary>
    public static class DiscordRpc
    {
        /// <summary>App ID do Discord usado como fallback se saves/discord_appid.txt não existir ou for inválido.</summary>
        private const string DefaultClientId = "YOUR_DISCORD_APP_ID";

        /// <summary>
        /// Null means the id has not been read yet; once set it is kept until ResetCachedClientId.
        /// </summary>
        private static string cachedClientId = null;

        /// <summary>
        /// volatile, so each read sees the latest value written by any thread; when false,
        /// UpdatePresenceAsync clears the presence instead of sending it.
        /// </summary>
        public static volatile bool Enabled = true;

        private static readonly object rpcLock = new object();
        private static NamedPipeClientStream pipe;
        private static bool handshakeOk = false;
        /// <summary>
        /// UTC tick count before which connection attempts are skipped; 0 allows an immediate
        /// attempt.
        /// </summary>
        private static long nextConnectRetryTicks = 0;

        /// <summary>
        /// Makes the next GetClientId read the file again.
        /// </summary>
        public static void ResetCachedClientId() {
            cachedClientId = null;
        }

        /// <summary>
        /// Checks three process names; any failure during the lookup reports false.
        /// </summary>
        public static bool IsDiscordRunning()
        {
            try {
                return Process.GetProcessesByName("Discord").Length > 0 ||
                       Process.GetProcessesByName("DiscordPTB").Length > 0 ||
                       Process.GetProcessesByName("DiscordCanary").Length > 0;
            } catch { return false; }
        }

        private static string GetClientId(string baseDir)
        {
            if (cachedClientId != null) return cachedClientId;
            try
            {
                if (!string.IsNullOrEmpty(baseDir))
                {
                    string path = Path.Combine(baseDir, "saves", "discord_appid.txt");
                    if (File.Exists(path))
                    {
                        string id = File.ReadAllText(path, Encoding.UTF8).Trim();
                        // Only 15 to 24 characters after trimming are accepted. Anything else
                        // falls through to the default, which is cached too, so a file added later
                        // is not seen until ResetCachedClientId.
                        if (id.Length >= 15 && id.Length <= 24) { cachedClientId = id; return cachedClientId; }
                    }
                }
            }
            catch { }
            cachedClientId = DefaultClientId;
            return cachedClientId;
        }

        public static void UpdatePresenceAsync(string baseDir, string details, string state, long startUnixSec)
        {
            // When disabled, this queues a clear, which also closes the pipe.
            if (!Enabled) { ClearPresenceAsync(); return; }
            // Escaping happens on the caller's thread before queuing, so the queued delegate
            // captures finished strings.
            string dEsc = EscapeJson(details ?? "KairoBox Console");
            string sEsc = EscapeJson(state ?? "60+ Consoles • Native Windows x64");
            // Resolved before queuing; it is used only when a new handshake is needed.
            string appId = GetClientId(baseDir);
            ThreadPool.QueueUserWorkItem(delegate {
                lock (rpcLock)
                {
                    // Returns without sending if connecting fails or the retry window is still
                    // open.
                    if (!EnsureConnectedLocked(appId)) return;
                    try
                    {
                        int pid = Process.GetCurrentProcess().Id;
                        // The start timestamp is sent only when positive; 0 or a negative value
                        // leaves out the timestamps object.
                        string ts = startUnixSec > 0 ? ",\"timestamps\":{\"start\":" + startUnixSec + "}" : "";
                        string inner = "{\"cmd\":\"SET_ACTIVITY\",\"args\":{\"pid\":" + pid + ",\"activity\":{\"details\":\"" + dEsc + "\",\"state\":\"" + sEsc + "\"" + ts +
                            ",\"assets\":{\"large_text\":\"KairoBox v3.0.0 • 60+ Consoles\"}}},\"nonce\":\"" + Guid.NewGuid().ToString("N") + "\"}";
                        // Opcode 1 carries commands; opcode 0 is used only for the handshake.
                        WriteFrameLocked(1, inner);
                        TryDrainResponseLocked();
                    }
                    catch { ClosePipeLocked(); nextConnectRetryTicks = DateTime.UtcNow.AddSeconds(60).Ticks; }
                }
            });
        }

        /// <summary>
        /// Sends a null activity only when already connected, then always closes the pipe. It never
        /// opens a connection and leaves the retry deadline unchanged, so the next update can
        /// reconnect at once.
        /// </summary>
        public static void ClearPresenceAsync()
        {
            ThreadPool.QueueUserWorkItem(delegate {
                lock (rpcLock)
                {
                    try
                    {
                        if (pipe != null && pipe.IsConnected && handshakeOk) {
                            int pid = Process.GetCurrentProcess().Id;
                            string inner = "{\"cmd\":\"SET_ACTIVITY\",\"args\":{\"pid\":" + pid + ",\"activity\":null},\"nonce\":\"" + Guid.NewGuid().ToString("N") + "\"}";
                            WriteFrameLocked(1, inner);
                            TryDrainResponseLocked();
                        }
                    } catch { }
                    finally { ClosePipeLocked(); }
                }
            });
        }

        /// <summary>
        /// Runs on the calling thread and may wait behind queued work holding rpcLock; it sends
        /// without reading a reply.
        /// </summary>
        public static void Shutdown()
        {
            lock (rpcLock)
            {
                try
                {
                    if (pipe != null && pipe.IsConnected && handshakeOk) {
                        int pid = Process.GetCurrentProcess().Id;
                        string inner = "{\"cmd\":\"SET_ACTIVITY\",\"args\":{\"pid\":" + pid + ",\"activity\":null},\"nonce\":\"bye\"}";
                        WriteFrameLocked(1, inner);
                    }
                } catch { }
                finally { ClosePipeLocked(); }
            }
        }

        private static bool EnsureConnectedLocked(string clientId)
        {
            if (pipe != null && pipe.IsConnected && handshakeOk) return true;
            if (DateTime.UtcNow.Ticks < nextConnectRetryTicks) return false;
            // Drops any half-open pipe before trying the slots.
            ClosePipeLocked();

            // Tries slots 0 to 3 in order; the first pipe that connects within 80 ms and accepts
            // the handshake write is kept.
            for (int slot = 0; slot < 4; slot++)
            {
                NamedPipeClientStream p = null;
                try
                {
                    p = new NamedPipeClientStream(".", "discord-ipc-" + slot, PipeDirection.InOut, PipeOptions.None);
                    p.Connect(80);
                    pipe = p;
                    string hs = "{\"v\":1,\"client_id\":\"" + EscapeJson(clientId) + "\"}";
                    WriteFrameLocked(0, hs);
                    // The reply is read but not inspected; the handshake counts as done once the
                    // write succeeded.
                    TryDrainResponseLocked();
                    handshakeOk = true;
                    return true;
                }
                catch
                {
                    try { if (p != null) p.Dispose(); } catch { }
                    pipe = null;
                }
            }
            // Reached only when all four slots failed.
            nextConnectRetryTicks = DateTime.UtcNow.AddSeconds(60).Ticks;
            return false;
        }

        /// <summary>
        /// A frame is a 4-byte opcode, a 4-byte body length, then the UTF-8 JSON, with BitConverter
        /// using the machine's byte order. Example: a 100-byte body gives a 108-byte buffer with
        /// length 100 at offset 4.
        /// </summary>
        private static void WriteFrameLocked(int opCode, string json)
        {
            if (pipe == null || !pipe.IsConnected) return;
            byte[] body = Encoding.UTF8.GetBytes(json);
            byte[] buf = new byte[8 + body.Length];
            BitConverter.GetBytes(opCode).CopyTo(buf, 0);
            BitConverter.GetBytes(body.Length).CopyTo(buf, 4);
            Buffer.BlockCopy(body, 0, buf, 8, body.Length);
            pipe.Write(buf, 0, buf.Length);
            pipe.Flush();
        }

        /// <summary>
        /// Reads one reply so it does not pile up in the pipe, and throws the body away. A short
        /// header read skips the body, lengths outside 1 to 65535 are not read, and a read
        /// returning 0 stops early.
        /// </summary>
        private static void TryDrainResponseLocked()
        {
            try
            {
                if (pipe == null || !pipe.IsConnected) return;
                byte[] hdr = new byte[8];
                int n = pipe.Read(hdr, 0, 8);
                if (n == 8)
                {
                    int len = BitConverter.ToInt32(hdr, 4);
                    if (len > 0 && len < 65536)
                    {
                        byte[] dump = new byte[len];
                        int got = 0;
                        while (got < len)
                        {
                            int r = pipe.Read(dump, got, len - got);
                            if (r <= 0) break;
                            got += r;
                        }
                    }
                }
            }
            catch { }
        }

        private static void ClosePipeLocked()
        {
            // Every path that gives up the pipe comes through here, so the flag and the pipe are
            // cleared together.
            handshakeOk = false;
            if (pipe != null) { try { pipe.Dispose(); } catch { } pipe = null; }
        }

        private static string EscapeJson(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Backslashes are escaped before quotes so the added backslashes are not doubled, and
            // CR and LF become spaces. Example: a"b becomes a\"b.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", " ").Replace("\n", " ");
        }

        public static long NowUnixSeconds()
        {
            // Whole seconds since the Unix epoch, with the fraction dropped by the cast; this is
            // the form startUnixSec expects.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }
    }
}

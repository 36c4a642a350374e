/*
 * Runs a single background thread that acts either as a host, accepting one peer at a time, or as
 * a guest, connecting once, and then exchanges fixed 6-byte frames over TCP. In each cycle it
 * first sends any queued state snapshot, using an "ST" header with a 4-byte little-endian length,
 * then sends the local button mask with a 16-bit send time and a "PB" marker, then reads one
 * 6-byte frame. The public volatile fields are shared between the caller's thread and the network
 * thread. StartHost and JoinHost both call Stop and wait for the previous thread before starting a
 * new one. The host goes back to accepting after a peer leaves, while the guest's thread ends
 * after one session.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace LorvaRen
{
    /// <summary>
    /// Peer-to-Peer Netplay Engine — TCP host/join, state snapshot transfer, and low-latency per-frame input exchange.
    /// Each frame: SEND local 2-byte input mask, recv remote 2-byte mask, everyone sees peer joypad inputs.
    /// A queued save state snapshot can be streamed to the peer.
    /// </summary>
    public class NetplayEngine : IDisposable
    {
        /// <summary>
        /// Guards the handoff of pendingStateToSend between the thread that queues it and the
        /// network thread.
        /// </summary>
        private readonly object stateTxLock = new object();
        public string StatusText = "Offline";
        public volatile bool IsActive;
        public volatile bool IsHost;
        public volatile bool IsPeerConnected;
        public volatile int PingMs;
        public volatile ushort LocalButtonsMask;    // sent to the peer each frame
        public volatile ushort RemoteButtonsMask;   // host sees guest buttons here; guest sees host buttons here
        public Action<byte[]> OnStateReceived;      // optional full state snapshot (bytes)
        /// <summary>
        /// This is a single slot, so a newer snapshot replaces an older one that has not yet been
        /// sent.
        /// </summary>
        private byte[] pendingStateToSend;

        public void QueueStateSync(byte[] stateBytes)
        {
            // Snapshots are ignored while no peer is connected, so nothing waits to be sent to a
            // later connection.
            if (stateBytes == null || stateBytes.Length == 0 || !IsPeerConnected) return;
            lock (stateTxLock)
            {
                pendingStateToSend = stateBytes;
            }
        }

        private TcpListener listener;
        private TcpClient client;
        private Thread netThread;
        private volatile bool stopFlag;

        public string GetLocalLanIp()
        {
            try
            {
                var entry = Dns.GetHostEntry(Dns.GetHostName());
                foreach (var ip in entry.AddressList)
                    if (ip.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip))
                        return ip.ToString();
            }
            catch { }
            return "127.0.0.1";
        }

        public void StartHost(int port)
        {
            // Stop closes the old sockets so the previous thread's loops exit, and the Join keeps
            // that thread from changing shared fields after the new session starts. The
            // current-thread check avoids the thread waiting on itself.
            Stop();
            if (netThread != null && netThread != Thread.CurrentThread) netThread.Join();
            // stopFlag must be cleared only after the join; otherwise the new thread would see the
            // old stop request and exit at once.
            stopFlag = false;
            IsHost = true;
            IsActive = true;
            IsPeerConnected = false;
            StatusText = "Hosting on " + GetLocalLanIp() + ":" + port + " (waiting P2)...";

            netThread = new Thread(() =>
            {
                try
                {
                    listener = new TcpListener(IPAddress.Any, port);
                    listener.Start();
                    while (!stopFlag)
                    {
                        // Polling Pending every 40 ms, instead of blocking in Accept, lets the
                        // loop notice stopFlag.
                        if (!listener.Pending()) { Thread.Sleep(40); continue; }
                        client = listener.AcceptTcpClient();
                        client.NoDelay = true;
                        IsPeerConnected = true;
                        StatusText = "P2 Connected (" + client.Client.RemoteEndPoint + ")";
                        // This call blocks until the peer leaves. The mask is then cleared so its
                        // last buttons do not stay held, and the loop waits for the next peer.
                        RunExchangeLoop(client);
                        IsPeerConnected = false;
                        RemoteButtonsMask = 0;
                        StatusText = "P2 Disconnected — waiting...";
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions that follow a Stop, such as from the closed listener, are
                    // expected, so the status Stop set is left in place.
                    if (!stopFlag) StatusText = "Host error: " + ex.Message;
                }
            });
            netThread.IsBackground = true;
            netThread.Start();
        }

        public void JoinHost(string hostIp, int port)
        {
            Stop();
            if (netThread != null && netThread != Thread.CurrentThread) netThread.Join();
            stopFlag = false;
            IsHost = false;
            IsActive = true;
            IsPeerConnected = false;
            StatusText = "Connecting to " + hostIp + ":" + port + "...";

            netThread = new Thread(() =>
            {
                try
                {
                    client = new TcpClient();
                    client.NoDelay = true;
                    // The connect blocks, and closing the client from Stop is what interrupts it.
                    client.Connect(hostIp, port);
                    IsPeerConnected = true;
                    StatusText = "Connected to Host (" + hostIp + ":" + port + ")";
                    RunExchangeLoop(client);
                }
                catch (Exception ex)
                {
                    if (!stopFlag) StatusText = "Connect failed: " + ex.Message;
                }
                finally
                {
                    // Runs whether the session ended normally or failed. There is no reconnect, so
                    // the guest thread ends here.
                    IsPeerConnected = false;
                    RemoteButtonsMask = 0;
                }
            });
            netThread.IsBackground = true;
            netThread.Start();
        }

        private void RunExchangeLoop(TcpClient tcp)
        {
            // Only the low 16 bits of the elapsed milliseconds fit in the send-time field.
            byte[] txBuf = new byte[6]; // [0-1]=inputMask LE | [2-3]=sendTimeMs LE | [4-5]='P','B' marker
            byte[] rxBuf = new byte[6];
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                NetworkStream stream = tcp.GetStream();
                // A peer that stays silent for 3 seconds makes Read throw; the catch below absorbs
                // it and the session ends.
                stream.ReadTimeout = 3000;
                stream.WriteTimeout = 3000;

                while (!stopFlag && tcp.Connected)
                {
                    // Optional one-shot full state snapshot queued for the peer.
                    byte[] stateChunk = null;
                    lock (stateTxLock)
                    {
                        // Taking and clearing the slot under the lock sends each queued snapshot
                        // at most once.
                        stateChunk = pendingStateToSend;
                        pendingStateToSend = null;
                    }
                    // Snapshots larger than 8 MiB are dropped, since the slot has already been
                    // cleared.
                    if (stateChunk != null && stateChunk.Length > 0 && stateChunk.Length <= (8 * 1024 * 1024))
                    {
                        byte[] hdr = new byte[6];
                        hdr[0] = (byte)'S'; hdr[1] = (byte)'T'; // STate magic
                        // The length is little-endian, e.g. 0x00012345 is sent as 45 23 01 00.
                        hdr[2] = (byte)(stateChunk.Length & 0xFF);
                        hdr[3] = (byte)((stateChunk.Length >> 8) & 0xFF);
                        hdr[4] = (byte)((stateChunk.Length >> 16) & 0xFF);
                        hdr[5] = (byte)((stateChunk.Length >> 24) & 0xFF);
                        stream.Write(hdr, 0, 6);
                        // The snapshot goes out ahead of this cycle's input frame, so the peer
                        // reads its header in place of a 6-byte input frame and then the payload.
                        stream.Write(stateChunk, 0, stateChunk.Length);
                    }

                    ushort localMask = LocalButtonsMask;
                    long sendMs = sw.ElapsedMilliseconds;
                    txBuf[0] = (byte)(localMask & 0xFF);
                    txBuf[1] = (byte)((localMask >> 8) & 0xFF);
                    txBuf[2] = (byte)(sendMs & 0xFF);
                    txBuf[3] = (byte)((sendMs >> 8) & 0xFF);
                    txBuf[4] = (byte)'P'; // input frame marker
                    txBuf[5] = (byte)'B';
                    stream.Write(txBuf, 0, 6);

                    int total = 0;
                    // Read may return fewer bytes than asked, so it is repeated until six arrive;
                    // a return of zero means the peer closed and ends the session.
                    while (total < 6 && !stopFlag)
                    {
                        int n = stream.Read(rxBuf, total, 6 - total);
                        if (n <= 0) return;
                        total += n;
                    }

                    // State snapshot packet?
                    if (rxBuf[0] == (byte)'S' && rxBuf[1] == (byte)'T')
                    {
                        // When a snapshot is read in a cycle, no input frame is consumed, so
                        // RemoteButtonsMask and PingMs keep their previous values until a later
                        // cycle.
                        int len = rxBuf[2] | (rxBuf[3] << 8) | (rxBuf[4] << 16) | (rxBuf[5] << 24);
                        if (len > 0 && len <= (8 * 1024 * 1024))
                        {
                            byte[] data = new byte[len];
                            int got = 0;
                            while (got < len && !stopFlag)
                            {
                                int n = stream.Read(data, got, len - got);
                                if (n <= 0) return;
                                got += n;
                            }
                            // The callback runs on the network thread, so handlers must marshal
                            // any work that belongs to another thread.
                            if (OnStateReceived != null) OnStateReceived(data);
                        }
                    }
                    // Normal input + ping frame
                    else if (rxBuf[4] == (byte)'P' && rxBuf[5] == (byte)'B')
                    {
                        ushort remoteMask = (ushort)(rxBuf[0] | (rxBuf[1] << 8));
                        RemoteButtonsMask = remoteMask;
                        // The delay is measured on the local clock only, from this side's send
                        // until the peer's frame has been read, and clamped to 1–999, e.g. 0 ms
                        // shows 1 and 1500 ms shows 999.
                        long recvDelta = sw.ElapsedMilliseconds - sendMs;
                        PingMs = (int)Math.Max(1, Math.Min(999, recvDelta));
                    }
                    // The 12 ms pause caps the exchange at under about 83 cycles per second,
                    // before I/O time is added.
                    Thread.Sleep(12);
                }
            }
            catch
            {
                /* transport closed; exit quietly */
            }
        }

        public static ushort PackButtons(bool[] keys, bool[] pad)
        {
            ushort m = 0;
            // Each non-null array must have at least 16 entries, and bit i is set if either source
            // has index i pressed, e.g. keys[0] and pad[3] give 0x0009.
            for (int i = 0; i < 16; i++)
            {
                if ((keys != null && keys[i]) || (pad != null && pad[i])) m |= (ushort)(1 << i);
            }
            return m;
        }

        public void Stop()
        {
            // stopFlag is set before the sockets are closed so the worker's loops see the stop.
            // Closing the sockets unblocks a pending Read or Connect, which then throws inside the
            // worker's catch.
            stopFlag = true;
            IsActive = false;
            IsPeerConnected = false;
            RemoteButtonsMask = 0;
            PingMs = 0;
            StatusText = "Offline";
            try
            {
                if (client != null) client.Close();
            }
            catch { }
            try
            {
                if (listener != null) listener.Stop();
            }
            catch { }
            // The fields are cleared because StartHost and JoinHost create new sockets rather than
            // reuse these.
            client = null;
            listener = null;
        }

        /// <summary>
        /// Disposing only stops the engine and does not wait for the network thread to finish.
        /// </summary>
        public void Dispose() { Stop(); }
    }
}

/*
 * TCP listener that accepts connections on Address:Port while Active and reads each one
 * asynchronously into a TCPPumpAsyncState. The accumulated bytes are cut into messages, each
 * raised through OnEvent with the sender's IP. Setting Active to true creates a cancellation token
 * and starts the listener; AcceptCallback re-arms itself and hands each socket to
 * StartMessagePump. The receive callback appends data and calls ProcessMessage under recvlock.
 * Errors arrive as OnEvent(null, exception), and exceptions thrown by handlers go to the log
 * delegate. Address and Port can only be changed while inactive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;

namespace HardwareUtility
{
    internal class OldEventSink : IDisposable
    {
        private LogDelegate log;
        internal OldEventSink(LogDelegate l)
        {
            log = l;
        }
        /// <summary>
        /// Logging must never throw into socket callbacks, so a failing log delegate is only
        /// reported to the debug output.
        /// </summary>
        private void Log(string msg, Exception err = null)
        {
            if (log != null)
            {
                try
                {
                    log(msg, err);
                }
                catch (Exception ex)
                {
                    Debug.Print("OldEventSink Log()" + ex.Message);
                }
            }
        }

        private TcpListener listener;
        private CancellationTokenSource worktoken;
        private IPAddress address;
        public IPAddress Address
        {
            get
            { return address; }
            set
            {
                if (active) throw new InvalidOperationException();
                address = value;
            }
        }
        private int port;
        public int Port
        {
            get
            { return port; }
            set
            {
                if (active) throw new InvalidOperationException();
                port = value;
            }
        }
        private bool active;
        internal bool Active
        {
            get
            {
                lock (activelock)
                {
                    return active;
                }
            }
            // SetActive runs inside activelock, so concurrent start/stop requests are serialised.
            // Setting the current value again does nothing.
            set
            {
                lock (activelock)
                {
                    if (active != value)
                    {
                        SetActive(value);
                    }
                }
            }
        }
        internal event OldEventSinkDelegate OnEvent;
        private object activelock = new object();
        /// <summary>
        /// active is assigned last, so if TcpListener creation or Start throws, the object stays
        /// inactive and the exception reaches the setter's caller.
        /// </summary>
        private void SetActive(bool a)
        {
            if (a)
            {
                worktoken = new CancellationTokenSource();
                listener = new TcpListener(address, port);
                listener.Start();                
                listener.BeginAcceptSocket(new AsyncCallback(AcceptCallback), null);
            }
            else
            {
                // Cancelling makes each open connection close its socket on its next receive
                // completion instead of reading. Stopping the listener completes the pending
                // accept, whose EndAcceptSocket then throws and is reported through OnEvent.
                if (worktoken != null) worktoken.Cancel();
                listener.Stop();
            }
            active = a;
        }
        private void AcceptCallback(IAsyncResult r)
        {
            Socket s = null;
            try
            {
                s = listener.EndAcceptSocket(r);
                // The next accept is armed before this socket is processed, so further clients can
                // connect while this one starts.
                listener.BeginAcceptSocket(new AsyncCallback(AcceptCallback), null);
            }
            catch (Exception err)
            {
                if (OnEvent != null)
                {
                    try
                    {
                        OnEvent(null, err);
                    }
                    catch (Exception errr)
                    {
                        Log("Ошибка OnEvent в AcceptCallback()", errr);
                    }
                }
            }
            if (s != null)
            {
                StartMessagePump(s);
            }
        }
        private void StartMessagePump(Socket sock)
        {
            try
            {
                TCPPumpAsyncState s = new TCPPumpAsyncState();
                s.Socket = sock;
                // The connection keeps the token of the activation it was accepted under.
                s.Token = worktoken.Token;
                s.Socket.BeginReceive(s.Buffer, 0, s.Buffer.Length, SocketFlags.None, new AsyncCallback(MessagePumpCallback), s);
            }
            catch (Exception err)
            {
                if (OnEvent != null)
                {
                    try
                    {
                        OnEvent(null, err);
                    }
                    catch (Exception errr)
                    {
                        Log("Ошибка OnEvent в StartMessagePump()", errr);
                    }
                }
            }
        }
        private object recvlock = new object();
        /// <summary>
        /// The token is checked before EndReceive, so a cancelled connection is closed without
        /// consuming data. A zero byte count means the peer closed the connection.
        /// </summary>
        private void MessagePumpCallback(IAsyncResult r)
        {
            try
            {
                TCPPumpAsyncState s = (TCPPumpAsyncState)r.AsyncState;
                if (!s.Token.IsCancellationRequested)
                {
                    int bytecount = s.Socket.EndReceive(r);
                    if (bytecount > 0)
                    {
                        // One lock for all connections, so ProcessMessage and the OnEvent handlers
                        // it calls never run concurrently.
                        lock (recvlock)
                        {
                            s.StockReceived(bytecount);
                            ProcessMessage(ref s.Received, ref s.Socket);
                        }
                        // Reading resumes only after processing, so each connection has at most
                        // one receive outstanding.
                        s.Socket.BeginReceive(s.Buffer, 0, s.Buffer.Length, SocketFlags.None, new AsyncCallback(MessagePumpCallback), s);
                    }
                    else
                    {
                        s.Socket.Close();
                    }
                }
                else
                {
                    s.Socket.Close();
                }
            }
            catch (Exception err)
            {
                ((TCPPumpAsyncState)r.AsyncState).Socket.Close();
                if (OnEvent != null)
                {
                    try
                    {
                        OnEvent(null, err);
                    }
                    catch (Exception errr)
                    {
                        Log("Ошибка OnEvent в MessagePumpCallback()", errr);
                    }
                }
            }
        }
        /// <summary>
        /// Splits the buffer into messages whose bytes sum to zero modulo 256, so each one passes
        /// IntelCSValid. Each message starts at the earliest possible byte and is the shortest such
        /// run. Consumed bytes are removed, and a trailing incomplete part stays for the next read.
        /// </summary>
        private void ProcessMessage(ref List<byte> list, ref Socket socket)
        {
            // prefix[k] is the sum of the first k bytes modulo 256. A run [i, j) sums to zero
            // exactly when prefix[i] == prefix[j].
            int n = list.Count;
            byte[] prefix = new byte[n + 1];
            for (int k = 0; k < n; k++) prefix[k + 1] = (byte)(prefix[k] + list[k]);
            int[] next = new int[n + 1];
            int[] seen = new int[256];
            for (int v = 0; v < seen.Length; v++) seen[v] = -1;
            // Scanning backwards leaves in seen the smallest later index with the same prefix
            // value, so next[k] is the end of the shortest zero-sum run from k, or -1.
            for (int k = n; k >= 0; k--)
            {
                next[k] = seen[prefix[k]];
                seen[prefix[k]] = k;
            }
            int start = 0;
            // For {0x01,0xFF,0x05} the prefixes are {0,1,0,5}. next[0] = 2 emits {0x01,0xFF} and
            // the loop jumps to 2. Index 2 has no match, so {0x05} is kept. A lone 0x00 byte forms
            // a one-byte message.
            for (int i = 0; i < n; i++)
            {
                // A byte that starts no zero-sum run is skipped here. It is removed later only if
                // a message after it is emitted.
                if (next[i] < 0) continue;
                int end = next[i];
                if (OnEvent != null)
                {
                    OldEvent evt = new OldEvent();
                    evt.Event = list.GetRange(i, end - i).ToArray();
                    evt.SourceAddress = ((IPEndPoint)socket.RemoteEndPoint).Address;
                    try
                    {
                        OnEvent(evt, null);
                    }
                    catch (Exception errr)
                    {
                        Log("Ошибка OnEvent в Process()", errr);
                    }
                }
                start = end;
                // Jumps to end, since the loop increment follows.
                i = end - 1;
            }
            // Bytes from start onward are kept for the next read.
            if (start > 0) list.RemoveRange(0, start);
        }
        /// <summary>
        /// Stops the listener if it is running, then disposes the current token.
        /// </summary>
        public void Dispose()
        {
            Active = false;
            if (worktoken != null) worktoken.Dispose();
        }
    }
    /// <summary>
    /// Event holds one message's bytes, which sum to zero modulo 256. SourceAddress is the remote
    /// IP of the connection it came from.
    /// </summary>
    internal class OldEvent
    {
        internal byte[] Event;
        internal IPAddress SourceAddress;
    }
}

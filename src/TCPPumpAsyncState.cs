/*
 * Per-connection receive state: the socket, the activation's cancellation token, a 65535-byte read
 * buffer, and Received, which accumulates bytes until ProcessMessage removes complete messages.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

namespace HardwareUtility
{
    internal class TCPPumpAsyncState
    {
        internal Socket Socket;
        internal CancellationToken Token;
        internal byte[] Buffer = new byte[65535];
        internal List<byte> Received = new List<byte>();

        internal void StockReceived(int count)
        {
            // Only the first count bytes are new, since the buffer keeps stale data from earlier
            // reads.
            Received.AddRange(Buffer.Take(count));
        }
    }
}

// Part of the stand-in of the cloud hosts (CloudServer.cs): the network time server (SNTP, RFC 4330) that
// Quatetec.NTPServerRequest asks, on UDP 127.0.0.1 at the HTTP port's number.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace CloudHost
{
    internal class SntpResponder
    {
        private UdpClient m_aUdp;

        public void Start(int nPort)
        {
            m_aUdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, nPort));
            Task.Run(_Serve);
        }

        public void Stop()
        {
            m_aUdp?.Close();
            m_aUdp = null;
        }

        private async Task _Serve()
        {
            UdpClient aUdp = m_aUdp;
            while (true)
            {
                UdpReceiveResult aRequest;
                try
                {
                    aRequest = await aUdp.ReceiveAsync();
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException)
                {
                    if (aUdp.Client == null)
                        return;
                    continue;
                }

                byte[] vbRequest = aRequest.Buffer;
                if (vbRequest.Length < 48 || (vbRequest[0] & 0x07) != 3)
                    continue;       // client requests (mode 3) only

                DateTime dtNow = DateTime.UtcNow;
                byte[] vbReply = new byte[48];
                vbReply[0] = (byte)((vbRequest[0] & 0x38) | 4);     // LI 0, the client's version, mode 4 (server)
                vbReply[1] = 1;                                     // stratum 1: a reference clock
                vbReply[2] = vbRequest[2];                          // poll interval
                vbReply[3] = unchecked((byte)-20);                  // precision about 1 microsecond
                vbReply[12] = (byte)'L';                            // reference id "LOCL"
                vbReply[13] = (byte)'O';
                vbReply[14] = (byte)'C';
                vbReply[15] = (byte)'L';
                _WriteTimestamp(vbReply, 16, dtNow);                // reference
                Array.Copy(vbRequest, 40, vbReply, 24, 8);          // originate = the client's transmit
                _WriteTimestamp(vbReply, 32, dtNow);                // receive
                _WriteTimestamp(vbReply, 40, dtNow);                // transmit
                try
                {
                    await aUdp.SendAsync(vbReply, vbReply.Length, aRequest.RemoteEndPoint);
                }
                catch (Exception)
                {
                    // the client went away, or the responder stopped
                }
            }
        }

        /// <summary>Seconds and fraction since 1900-01-01 UTC, big-endian.</summary>
        private static void _WriteTimestamp(byte[] vb, int i, DateTime dtUtc)
        {
            TimeSpan aSince1900 = dtUtc - new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            ulong nSeconds = (ulong)(aSince1900.Ticks / TimeSpan.TicksPerSecond);
            ulong nFraction = (ulong)(aSince1900.Ticks % TimeSpan.TicksPerSecond) * 0x100000000UL / TimeSpan.TicksPerSecond;
            ulong nValue = (nSeconds << 32) | nFraction;
            for (int n = 7; n >= 0; n--)
            {
                vb[i + n] = (byte)nValue;
                nValue >>= 8;
            }
        }
    }
}

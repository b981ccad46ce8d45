using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Galvira.AppBase;

namespace Quatetec
{
    /// <summary>
    /// Network time (SNTP, RFC 4330) for the save and sync time stamps, so that devices with
    /// wrong clocks agree on which copy of a file is newer.
    /// </summary>
    internal static class NTPServerRequest
    {
        private const int TIMEOUT_MS = 1000;

        /// <summary>
        /// The current UTC time from the SNTP server named by the "NTPServer" preference
        /// ("host" or "host:port"; the host and port of the "CloudServer" server when that is
        /// set), or the device clock when none is set or the server does not answer in time.
        /// </summary>
        public static DateTime Get()
        {
            try
            {
                AppSettings aSettings = App.Singleton.Settings;
                string sServer = aSettings.GetValue("NTPServer");
                string sCloudServer = aSettings.GetValue("CloudServer");
                if (!string.IsNullOrEmpty(sCloudServer))
                    sServer = new Uri(sCloudServer).Authority;
                if (string.IsNullOrEmpty(sServer))
                    throw new InvalidOperationException("No time server set");

                int nPort = 123;
                int iColon = sServer.LastIndexOf(':');
                if (iColon > 0)
                {
                    nPort = int.Parse(sServer.Substring(iColon + 1));
                    sServer = sServer.Substring(0, iColon);
                }
                return _Request(sServer, nPort);
            }
            catch (Exception)
            {
                return DateTimeOffset.FromUnixTimeMilliseconds(Java.Lang.JavaSystem.CurrentTimeMillis()).UtcDateTime;
            }
        }

        private static DateTime _Request(string sServer, int nPort)
        {
            // Client request: LI 0, version 3, mode 3 (client); the rest of the 48 bytes stay 0.
            byte[] vbData = new byte[48];
            vbData[0] = 0x1B;

            using (UdpClient aClient = new UdpClient())
            {
                aClient.Client.ReceiveTimeout = TIMEOUT_MS;
                aClient.Connect(sServer, nPort);
                Stopwatch aWatch = Stopwatch.StartNew();
                aClient.Send(vbData, vbData.Length);
                IPEndPoint aRemote = null;
                byte[] vbReply = aClient.Receive(ref aRemote);
                aWatch.Stop();

                // Mode 4 (server) with a transmit time stamp, else the answer is unusable.
                if (vbReply.Length < 48 || (vbReply[0] & 0x07) != 4)
                    throw new InvalidOperationException("No SNTP server reply");

                // Transmit time stamp: seconds and fraction since 1900-01-01 UTC, big-endian.
                ulong nSeconds = _ReadUInt32(vbReply, 40);
                ulong nFraction = _ReadUInt32(vbReply, 44);
                if (nSeconds == 0)
                    throw new InvalidOperationException("No SNTP server time");
                double nMilliseconds = nSeconds * 1000.0 + nFraction * 1000.0 / 0x100000000L;

                // Half the round trip is the likely way back from the server.
                DateTime dtEpoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                return dtEpoch.AddMilliseconds(nMilliseconds + aWatch.Elapsed.TotalMilliseconds / 2);
            }
        }

        private static uint _ReadUInt32(byte[] vb, int i)
        {
            return (uint)vb[i] << 24 | (uint)vb[i + 1] << 16 | (uint)vb[i + 2] << 8 | vb[i + 3];
        }
    }
}

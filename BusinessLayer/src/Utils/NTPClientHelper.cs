using System;
using System.Net;
using System.Net.Sockets;

namespace BusinessLayer.Utils
{
    public class NTPClientHelper
    {
        public class NtpClient
        {
            /// <summary>
            /// Falls back to time.windows.com when no server is given.
            /// </summary>
            public static DateTime GetNetworkTime()
            {
                return GetNetworkTime("time.windows.com");
            }

            /// <summary>
            /// Any failure, including DNS resolution or socket errors, returns the local
            /// DateTime.Now, so callers cannot tell network time from local time.
            /// </summary>
            public static DateTime GetNetworkTime(string ntpServer)
            {
                try
                {
                    // NTP uses UDP, The UDP port for NTP is 123.
                    IPAddress[] addresses = Dns.GetHostEntry(ntpServer).AddressList;
                    if (addresses == null || addresses.Length == 0)
                    {
                        throw new ArgumentException("Could not resolve ip address from '" + ntpServer + "'.", "ntpServer");
                    }

                    // Only the first resolved address is tried.
                    IPEndPoint ep = new IPEndPoint(addresses[0], 123);
                    return GetNetworkTime(ep);
                }
                catch
                {
                    return DateTime.Now;
                }             
            }
            /// <summary>
            /// Blocks on Receive with no timeout. This overload does not catch exceptions.
            /// </summary>
            public static DateTime GetNetworkTime(IPEndPoint ep)
            {                
                // Connect the server
                Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                socket.Connect(ep);

                // NTP Data Structure is 48 bytes in size
                byte[] buffer = new byte[48];

                // LI = 0 (no warning), VN = 3 (version), Mode = 3 (client)
                buffer[0] = 0x1B;

                // Clear the rest
                for (int i = 1; i < 48; ++i) buffer[i] = 0;

                // Send the request
                socket.Send(buffer);
                socket.Receive(buffer);

                // Transmit Timestamp coded in bytes from 40 to 43
                byte offset = 40;

                ulong ipart = 0, fpart = 0;
                // The integer part holds big-endian seconds since 1900.
                for (int i = 0; i <= 3; i++) ipart = 256 * ipart + buffer[offset + i]; // int part

                for (int i = 4; i <= 7; i++) fpart = 256 * fpart + buffer[offset + i]; // fraction part

                // The fraction is in units of 1/2^32 second. For example, a fraction of 0x80000000
                // adds 500 ms.
                ulong millisec = (ipart * 1000 + (fpart * 1000) / 0x100000000L);
                socket.Close();

                // One tick is 100 nanoseconds, so a millisecond is 10000 ticks.
                TimeSpan span = TimeSpan.FromTicks((long)millisec * 10000);

                // NTP time is counted from 1 January 1900.
                DateTime date = new DateTime(1900, 1, 1);

                // Add time span to DateTime to get the actual.
                date += span;

                // Calculate timezone time span
                TimeSpan tzone = TimeZone.CurrentTimeZone.GetUtcOffset(date);

                // Finally calculate the exact time with timezone.
                DateTime time = date + tzone;
                // The result is local time, found by adding the UTC offset for that date.
                return time;
            }
        }
    }

}

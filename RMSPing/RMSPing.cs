/*
 * Pings a host once with a five-second timeout and returns the reply status as text, or "Fail" if
 * sending throws.
 */
using System;
using System.Net.NetworkInformation;

namespace RMSPing
{
    public class RMSPing
    {
        /// <summary>
        /// One Ping object is shared by every RMSPing instance.
        /// </summary>
        static Ping ping = new Ping();

        public string PingGo(String RMS)
        {
            int timeout = 5000;  // 5 seconds
            string response = "Fail";
            try
            {
                PingReply reply = ping.Send(RMS, timeout);
                response = Convert.ToString(reply.Status);
            }
            catch (Exception) { }
            return response;
        }
    }
}

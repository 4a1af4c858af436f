/*
 * Tests of host facts: Config.getLocalIp, the time-window check in CollectSyslogInfo and the way
 * WriteEventLog appends to a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Xunit;

namespace eventlogsrv_common.Tests
{
    public class HostFactsTests
    {
        [Fact]
        public void LocalIpIsAnIpv4AddressOfThisMachine()
        {
            List<string> own = new List<string>();
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation address in adapter.GetIPProperties().UnicastAddresses)
                {
                    own.Add(address.Address.ToString());
                }
            }

            // The address must be IPv4 and appear among this machine's unicast addresses; loopback
            // counts, since own lists every adapter.
            string ip = Config.getLocalIp();
            Assert.Equal(AddressFamily.InterNetwork, IPAddress.Parse(ip).AddressFamily);
            Assert.Contains(ip, own);
        }

        [Fact]
        public void TimeConditionHoldsOnlyInsideTheTimespan()
        {
            DateTime target = DateTime.Now;
            // The window includes its edge. With m_nTimespan = 60, for example, target − 60 s
            // passes and target − 61 s fails.
            Assert.True(CollectSyslogInfo.MeetsTimeCondition(target, target.AddSeconds(-Config.m_nTimespan)));
            Assert.False(CollectSyslogInfo.MeetsTimeCondition(target, target.AddSeconds(-Config.m_nTimespan - 1)));
        }

        [Fact]
        public void WriteEventLogAppendsTimeStampedMessagesAndIgnoresEmptyOnes()
        {
            string path = Path.GetTempFileName();
            try
            {
                CollectSyslogInfo.WriteEventLog(path, "<first/>");
                // An empty message and an empty path each write nothing, so only two lines are
                // expected.
                CollectSyslogInfo.WriteEventLog(path, "");
                CollectSyslogInfo.WriteEventLog("", "<lost/>");
                CollectSyslogInfo.WriteEventLog(path, "<second/>");

                string[] lines = File.ReadAllLines(path);
                Assert.Equal(2, lines.Length);
                // Each line must be a parseable timestamp within a minute of now, then " message:
                // ", then the message.
                Assert.InRange(DateTime.Now - DateTime.Parse(lines[0].Substring(0, lines[0].IndexOf(" message: "))), TimeSpan.Zero, TimeSpan.FromMinutes(1));
                Assert.EndsWith(" message: <first/>", lines[0]);
                Assert.EndsWith(" message: <second/>", lines[1]);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}

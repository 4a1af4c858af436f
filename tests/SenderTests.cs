/*
 * Checks that SendXMLToServer returns 0 and delivers the exact XML over TCP to a listening port,
 * then returns -1 once nothing listens there.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace eventlogsrv_common.Tests
{
    public class SenderTests
    {
        [Fact]
        public void SendXmlToServerDeliversOverTcpOrGivesMinusOne()
        {
            // Port 0 lets the system choose a free port, which is read back from the bound
            // endpoint.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            try
            {
                Assert.Equal(0, CollectSyslogInfo.SendXMLToServer("<asset_discover>x</asset_discover>", "127.0.0.1", port));
                // ReadToEnd returns only once the sender closes its side, so the whole message is
                // compared.
                using (TcpClient accepted = listener.AcceptTcpClient())
                using (StreamReader reader = new StreamReader(accepted.GetStream(), Encoding.UTF8))
                {
                    Assert.Equal("<asset_discover>x</asset_discover>", reader.ReadToEnd());
                }
            }
            finally
            {
                listener.Stop();
            }

            // The listener is stopped by now, so a connection to the same port is refused.
            Assert.Equal(-1, CollectSyslogInfo.SendXMLToServer("<asset_discover/>", "127.0.0.1", port));
        }
    }
}

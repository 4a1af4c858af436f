/*
 * Declares an empty Public class holding AgentInfo, a settable record of addresses, IDs, device
 * type, port and frequency, and a nested OSType; Program's comparisons name the namespace-level
 * OSType instead.
 */
namespace eventlogsrv_common
{
    class Public
    {
        public Public()
        {

        }

        public class AgentInfo
        {
            public AgentInfo()
            {

            }

            public string szLocalIp { get; set; }
            public string szAgentId { get; set; }
            public string szBusinessid { get; set; }
            public string szDeviceType { get; set; }
            public string szServerIp { get; set; }
            public int nServerPort { get; set; }
            public int nFrequence { get; set; }
        }

        public enum OSType { Unknown = 0, Unix = 1, Windows = 2 }

    }
}

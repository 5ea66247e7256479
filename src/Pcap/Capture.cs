using SharpPcap;

namespace Pcap
{
    class Capture
    {
        public static void Start(LivePcapDevice device)
        {

        }
    }
}

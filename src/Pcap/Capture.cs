/*
 * Start accepts a LibPcapLiveDevice and has an empty body, so calling it does nothing.
 */
using SharpPcap.LibPcap;

namespace Pcap
{
    class Capture
    {
        public static void Start(LibPcapLiveDevice device)
        {

        }
    }
}

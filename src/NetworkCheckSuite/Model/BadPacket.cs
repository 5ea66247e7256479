/*
 * Wraps one captured TCP packet for display. Addresses, ports, payload size and hex payload are
 * read from the stored packet on each access. Construction starts two reverse DNS lookups, whose
 * callbacks later fill NameSource and NameDestination, or set "(unresolved)" on failure. Each name
 * setter raises PropertyChanged so that bound views update. ToString joins all fields with tabs,
 * giving one text line per packet.
 */
using PacketDotNet;
using SharpPcap;
using System;
using System.Net;
using System.ComponentModel;
using Helper;

namespace NetworkCheckSuite.Model
{
    class BadPacket : System.ComponentModel.INotifyPropertyChanged
    {
        private string _nameSource;
        private string _nameDestination;
        private DateTime _timeStamp;

        /// <summary>
        /// LastPacket must be set before the lookups start, because SourceAddress and
        /// DestinationAddress read through it; the timestamp is taken once from the capture time.
        /// </summary>
        public BadPacket(TcpPacket packet, PosixTimeval timeval)
        {
            LastPacket = packet;

            _timeStamp = timeval.Date;

            // Each lookup gets this object as its state, and the callback casts it back; until a
            // callback runs, its name property stays null.
            Dns.BeginGetHostEntry(SourceAddress, getHostEntryCallbackSource, this);
            Dns.BeginGetHostEntry(DestinationAddress, getHostEntryCallbackDestination, this);
        }

        public override string ToString()
        {
            // Field order is time, then source address, port and name, then destination address,
            // port and name, then payload size, hex payload and the packet's own text.
            return string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8}\t{9}", 
                Timestamp, SourceAddress, SourcePort, NameSource, 
                DestinationAddress, DestinationPort, NameDestination,
                Size, Data, LastPacket);
        }

        /// <summary>
        /// Runs when the source lookup completes; EndGetHostEntry throws on a failed lookup, and
        /// the catch turns that into a fixed placeholder.
        /// </summary>
        static void getHostEntryCallbackSource(IAsyncResult result)
        {
            BadPacket state = (BadPacket)result.AsyncState;
            try
            {
                IPHostEntry entry = Dns.EndGetHostEntry(result);
                state.NameSource = entry.HostName;
            }
            catch
            {
                state.NameSource = "(unresolved)";
            }
        }

        /// <summary>
        /// Same as the source callback, applied to the destination name.
        /// </summary>
        static void getHostEntryCallbackDestination(IAsyncResult result)
        {
            BadPacket state = (BadPacket)result.AsyncState;
            try
            {
                IPHostEntry entry = Dns.EndGetHostEntry(result);
                state.NameDestination = entry.HostName;
            }
            catch
            {
                state.NameDestination = "(unresolved)";
            }
        }

        public string Timestamp
        {
            get
            {
                // Round-trip "o" format: ISO 8601 with seven fractional-second digits.
                return _timeStamp.ToString("o");
            }
        }

        public int Size
        {
            get
            {
                // Counts payload only: every byte after the TCP header, whether or not
                // PacketDotNet parsed those bytes as a nested packet.
                return LastPacket.HeaderSegment.NextSegment().Length;
            }
        }

        public string Data
        {
            get
            {
                // Dash-separated hex pairs, for example bytes 0x45 and 0x00 become "45-00". The bytes
                // after the TCP header, as Size counts them.
                return BitConverter.ToString(LastPacket.HeaderSegment.NextSegment().ActualBytes());
            }
        }

        public IPAddress SourceAddress
        {
            get
            {
                // Casts the parent packet to IPPacket on every read; nothing is cached here.
                return ((IPPacket)LastPacket.ParentPacket).SourceAddress;
            }
        }

        public IPAddress DestinationAddress
        {
            get
            {
                return ((IPPacket)LastPacket.ParentPacket).DestinationAddress;
            }
        }

        public int SourcePort
        {
            get
            {
                return LastPacket.SourcePort;
            }
        }

        public int DestinationPort
        {
            get
            {
                return LastPacket.DestinationPort;
            }
        }


        public string NameSource
        {
            get { return _nameSource;  }
            set
            {
                _nameSource = value;
                // Can be raised from the DNS callback's thread, which need not be the UI thread.
                NotifyPropertyChanged("NameSource");
            }
        }

        public string NameDestination
        {
            get { return _nameDestination; }
            set
            {
                _nameDestination = value;
                NotifyPropertyChanged("NameDestination");
            }
        }

        public TcpPacket LastPacket { get; private set; }

        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}

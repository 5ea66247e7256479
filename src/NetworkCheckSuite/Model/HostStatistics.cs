/*
 * Keeps a per-IP traffic tally that the capture window updates and a list view binds to. Byte and
 * packet counters and sorted, de-duplicated port sets are changed from outside. Each setter raises
 * PropertyChanged for its own property and for any string property derived from it, so the
 * formatted columns refresh together with the raw value. The constructor starts a reverse DNS
 * lookup whose callback later fills Name, or sets "(unresolved)" on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ComponentModel;
using System.Windows.Documents;
using Helper;

namespace NetworkCheckSuite.Model
{
    class HostStatistics : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Address is set before the lookup starts; the callback receives this object as its state.
        /// </summary>
        public HostStatistics(IPAddress ip)
        {
            Address = ip;
            Dns.BeginGetHostEntry(ip, getHostEntryCallback, this);
        }

        public IPAddress Address
        {
            get { return _address; }
            private set 
            {
                _address = value;
                NotifyPropertyChanged("Address");
                // AddressString is computed from Address, so it is announced too.
                NotifyPropertyChanged("AddressString");
            }
        }

        public string Name
        {
            get { return _name; }
            set 
            {
                _name = value;
                NotifyPropertyChanged("Name");
            }
        }

        public string AddressString
        {
            get
            {
                return Helper.AddressFormat.ToString(Address);
            }
        }

        public string IncomingPorts
        {
            // Ports are kept sorted, so 8080, 443 and 80, added in any order, read 80,443,8080.
            get { return string.Join(",", _portsIn.Select(x => x.ToString()).ToArray()); }
        }

        public string OutgoingPorts
        {
            get { return string.Join(",", _portsOut.Select(x => x.ToString()).ToArray()); }
        }

        public string IncomingBytesString
        {
            get
            {
                // Formatted on each read; for example, 2048 bytes reads 2.00KB.
                return Helper.ByteCountFormat.ToUnits(_inBytes);
            }
        }

        public string OutgoingBytesString
        {
            get
            {
                return Helper.ByteCountFormat.ToUnits(_outBytes);
            }
        }

        public long IncomingBytes
        {
            get { return _inBytes; }
            set
            {
                _inBytes = value;
                NotifyPropertyChanged("IncomingBytes");
                // The string column depends on this counter, so both are announced; without the
                // second notice, the formatted text would keep its old value.
                NotifyPropertyChanged("IncomingBytesString");
            }
        }

        public long OutgoingBytes
        {
            get { return _outBytes; }
            set 
            {
                _outBytes = value;
                NotifyPropertyChanged("OutgoingBytes");
                NotifyPropertyChanged("OutgoingBytesString");
            }
        }

        public long IncomingPackets
        {
            get { return _inPackets; }
            set 
            {
                _inPackets = value;
                NotifyPropertyChanged("IncomingPackets");
            }
        }

        public long OutgoingPackets
        {
            get { return _outPackets; }
            set 
            {
                _outPackets = value;
                NotifyPropertyChanged("OutgoingPackets");
            }
        }

        /// <summary>
        /// A port already present is ignored and raises nothing; a new port is appended, the list
        /// is re-sorted and IncomingPorts is announced.
        /// </summary>
        public void AddInPort(int port)
        {
            if (!_portsIn.Contains(port))
            {
                _portsIn.Add(port);
                _portsIn.Sort();
                NotifyPropertyChanged("IncomingPorts");
            }
        }

        /// <summary>
        /// Follows the same rules as AddInPort, applied to the outgoing set.
        /// </summary>
        public void AddOutPort(int port)
        {
            if (!_portsOut.Contains(port))
            {
                _portsOut.Add(port);
                _portsOut.Sort();
                NotifyPropertyChanged("OutgoingPorts");
            }
        }

        public override string ToString()
        {
            // Uses raw counts and byte totals, not the unit strings, then both port lists; Name is
            // null until the lookup finishes.
            return string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}", Address, Name, IncomingPackets, OutgoingPackets, IncomingBytes, OutgoingBytes, IncomingPorts, OutgoingPorts);
        }

        static void getHostEntryCallback(IAsyncResult result)
        {
            HostStatistics state = (HostStatistics)result.AsyncState;
            try
            {
                IPHostEntry entry = Dns.EndGetHostEntry(result);
                // Runs when the lookup completes, possibly off the UI thread, so the Name setter
                // raises PropertyChanged there.
                state.Name = entry.HostName;
            }
            catch
            {
                state.Name = "(unresolved)";
            }
        }

        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Both lists start empty and only grow; nothing in this class removes a port.
        /// </summary>
        private List<int> _portsIn = new List<int>();
        private List<int> _portsOut = new List<int>();

        private IPAddress _address;
        private string _name;
        private long _inBytes = 0;
        private long _outBytes = 0;
        private long _inPackets = 0;
        private long _outPackets = 0;
    }
}

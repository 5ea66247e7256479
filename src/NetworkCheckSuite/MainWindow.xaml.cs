using Microsoft.Win32;
using NetworkCheckSuite.Model;
using PacketDotNet;
using SharpPcap;
using SharpPcap.LibPcap;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Documents;

namespace NetworkCheckSuite
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Devices ticked on the Interfaces tab. Start opens and captures on exactly these, and
        /// Stop closes them, so the list must not change while capturing.
        /// </summary>
        private List<LibPcapLiveDevice> _devices = new List<LibPcapLiveDevice>();
        private bool _running = false;
        /// <summary>
        /// Indexes the rows of _hostCollection by address so each address gets a single row; the
        /// two must always be cleared together.
        /// </summary>
        private Dictionary<IPAddress, HostStatistics> _hosts = new Dictionary<IPAddress, HostStatistics>();
        private ObservableCollection<HostStatistics> _hostCollection = new ObservableCollection<HostStatistics>();
        private ObservableCollection<BadPacket> _badPackets = new ObservableCollection<BadPacket>();
        private Brush _oldBrush;
        /// <summary>
        /// Static so the static IsLocalIpAddress helpers can read it. It is filled once in the
        /// constructor, so addresses the machine gains later are not treated as local.
        /// </summary>
        private static IPAddress[] _localIPs;

        public MainWindow()
        {
            InitializeComponent();

            labelStatus.Content = string.Format("Using SharpPcap v{0}, {1} (VNC and Terminal Services packets are filtered out)", SharpPcap.Pcap.SharpPcapVersion, SharpPcap.Pcap.Version);

            // Must be set before any capture starts, because OnPacketArrival reads _localIPs for
            // every packet.
            _localIPs = System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName());

            // One binding serves both lists: Ctrl+C copies the selected rows' ToString text, one
            // row per line.
            var cmd = new CommandBinding(ApplicationCommands.Copy, CopyCmdExecuted, CopyCmdCanExecute);

            tcpHostList.ItemsSource = _hostCollection;
            tcpBadPacketList.ItemsSource = _badPackets;

            tcpHostList.CommandBindings.Add(cmd);
            tcpBadPacketList.CommandBindings.Add(cmd);

        }

        /// <summary>
        /// The target is the ListView the binding was added to, so SelectedItems belongs to the
        /// list that has focus.
        /// </summary>
        private void CopyCmdExecuted(object target, ExecutedRoutedEventArgs e)
        {
            var source = target as ListView;
            string output = string.Empty;

            foreach (var item in source.SelectedItems)
            {
                output += item.ToString();
                output += Environment.NewLine;
            }

            Clipboard.SetText(output);
        }

        /// <summary>
        /// Copy is offered only while at least one row is selected.
        /// </summary>
        private void CopyCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var source = sender as ListView;
            if (source.SelectedItems.Count > 0)
            {
                e.CanExecute = true;
            }
            else
            {
                e.CanExecute = false;
            }
        }

        /// <summary>
        /// Sends a single echo with a 32-byte payload and a 1000 ms timeout; the host may be a name
        /// or an address literal.
        /// </summary>
        private void pingGo(object sender, RoutedEventArgs e)
        {
            //here is the "ping me!" code
            Ping p = new Ping();
            string host = pingHost.Text;
            byte[] buffer = new byte[32];
            int timeout = 1000;
            PingOptions po = new PingOptions();
            p.PingCompleted += myPing_PingCompleted;
            p.SendAsync(host, timeout, buffer, po);
        }

        /// <summary>
        /// SendAsync raises this through the caller's synchronization context, so it runs on the UI
        /// thread and can set pingResult directly. When Error is set, Reply is not used, hence the
        /// early return.
        /// </summary>
        private void myPing_PingCompleted(object sender, PingCompletedEventArgs e)
        {
            // Each click makes its own Ping, which is done with once its answer is in.
            ((Ping)sender).Dispose();
            if (e.Error != null)
            {
                pingResult.Text = string.Format("Exception: {0}", e.Error.Message);
                return;
            }

            var reply = e.Reply;

            switch (reply.Status)
            {
                case IPStatus.Success:
                    pingResult.Text = string.Format("Answer within {0}ms received", reply.RoundtripTime);
                    break;
                case IPStatus.TimedOut:
                    pingResult.Text = "Ping request timeout...";
                    break;
                default:
                    pingResult.Text = string.Format("Ping request error {0}...", reply.Status);
                    break;
            }
        }

        /// <summary>
        /// One checkbox per capture device, with the device kept in Tag so the click handler can
        /// find it again.
        /// </summary>
        private void windowLoaded(object sender, RoutedEventArgs e)
        {
            // populate the network interface list
            var devices = LibPcapLiveDeviceList.Instance;
            foreach (var device in devices)
            {
                var sp = new StackPanel();
                sp.Orientation = Orientation.Horizontal;

                var checkbox = new CheckBox();
                checkbox.Content = sp;
                checkbox.Tag = device;
                checkbox.Click += deviceCheckBox_Click;

                var label = new Label();
                label.Content = device.Description;
                sp.Children.Add(label);

                listBoxInterfaces.Items.Add(checkbox);
            }
        }

        private void deviceCheckBox_Click(object sender, RoutedEventArgs e)
        {
            var checkbox = sender as CheckBox;
            var device = checkbox.Tag as LibPcapLiveDevice;
            if (checkbox.IsChecked.GetValueOrDefault())
            {
                _devices.Add(device);
            }
            else
            {
                _devices.Remove(device);
            }

            // Start is enabled only while at least one device is ticked.
            buttonStartStop.IsEnabled = _devices.Count != 0;
        }

        /// <summary>
        /// _running flips only at the end, so an early return on a bad filter leaves the window in
        /// the not-running state.
        /// </summary>
        private void buttonStartStop_Click(object sender, RoutedEventArgs e)
        {
            if (!_running)
            {
                // open the device(s)
                // register our handler as the packet arrival event handler
                // start capture packets
                foreach (var device in _devices)
                {
                    // The handler is attached before StartCapture so no packet is missed, and
                    // detached on every path that closes the device.
                    device.OnPacketArrival +=device_OnPacketArrival;

                    // - pcap_open parameters:
                    //   promiscuous mode
                    //   Read timeout 1000ms
                    device.Open(DeviceModes.Promiscuous, 1000);

                    // try to set the user defined filter and inform when an error with the filter expression occurs
                    try
                    {
                        // Filter throws when the expression does not compile; the box turns red
                        // and starting is abandoned.
                        device.Filter = tcpFilter.Text;
                    }
                    catch
                    {
                        // Keeps the colour from before the first failure, not the red of a later one.
                        _oldBrush = _oldBrush ?? tcpFilter.BorderBrush;
                        tcpFilter.BorderBrush = Brushes.Red;
                        device.Close();
                        device.OnPacketArrival -=device_OnPacketArrival;
                        // The devices before this one already capture; stop and close them as Stop
                        // would, since the window stays in the not-running state.
                        foreach (var started in _devices.TakeWhile(d => d != device))
                        {
                            try
                            {
                                started.StopCapture();
                            }
                            catch { }
                            started.Close();
                            started.OnPacketArrival -= device_OnPacketArrival;
                        }
                        return;
                    }

                    device.StartCapture();

                    // Restores the border colour saved when an earlier filter failed.
                    if (_oldBrush != null) tcpFilter.BorderBrush = _oldBrush;
                }
            }
            else
            {
                // - stop captures on all devices
                // - close the pcap devices
                // - remove our handler as the packet arrival event handler
                foreach (var device in _devices)
                {
                    try
                    {
                        // Bounds how long StopCapture waits for the capture thread; errors are
                        // swallowed so the device is still closed.
                        device.StopCaptureTimeout = TimeSpan.FromMilliseconds(2000);
                        device.StopCapture();
                    }
                    catch { }
                    device.Close();
                    device.OnPacketArrival -= device_OnPacketArrival;
                }
            }
            // Label, filter box and device list are set from the old value before it flips: while
            // capturing the button reads Stop and neither the filter nor the ticked devices can be
            // edited.
            buttonStartStop.Content = _running ? "Start" : "Stop";
            tcpFilter.IsEnabled = _running;
            listBoxInterfaces.IsEnabled = _running;
            _running = !_running;
        }


        /// <summary>
        /// Runs on the UI thread. Packets with neither end local go to the Bad packets list before
        /// the port check, so VNC and Remote Desktop traffic still shows there.
        /// </summary>
        private void OnPacketArrival(TcpPacket packet, PosixTimeval timeval)
        {
            var ipPacket = (IPPacket)packet.ParentPacket;
            if (!IsLocalIpAddress(ipPacket.SourceAddress) &&
                !IsLocalIpAddress(ipPacket.DestinationAddress))
            {
                _badPackets.Add(new BadPacket(packet, timeval));
                return;
            }

            int srcPort = packet.SourcePort;
            int dstPort = packet.DestinationPort;

            if (srcPort == 5900 || dstPort == 5900) return; // Ignore VNC packets
            if (srcPort == 3389 || dstPort == 3389) return; // Ignore Windows Remote Desktop packets

            IPAddress src = ipPacket.SourceAddress;
            // Mirror updates: a 100-byte payload from A:1234 to B:80 adds 100 to A's bytes out and
            // port 1234 to A's ports out, and 100 to B's bytes in and port 80 to B's ports in.
            // Only payload bytes are counted: all bytes after the TCP header, also when PacketDotNet
            // parses them as a packet of their own (PayloadData is null then).
            int payloadLength = packet.HeaderSegment.NextSegment().Length;
            UpdateHost(src, 0, payloadLength, false, true, srcPort, packet);
                
            IPAddress dst = ipPacket.DestinationAddress;
            UpdateHost(dst, payloadLength, 0, true, false, dstPort, packet);
        }

        /// <summary>
        /// True for loopback or any address the host name resolved to at startup.
        /// </summary>
        public static bool IsLocalIpAddress(IPAddress ip)
        {
            if (IPAddress.IsLoopback(ip)) return true;

            return _localIPs.Contains(ip);
        }

        /// <summary>
        /// Any lookup failure counts as not local.
        /// </summary>
        public static bool IsLocalIpAddress(string host)
        {
            try
            {
                // get host IP addresses
                IPAddress[] hostIPs = Dns.GetHostAddresses(host);
                // check the existability of the address among the local IP addresses
                foreach (IPAddress address in hostIPs)
                {
                    if (IsLocalIpAddress(address)) return true;
                }
            }
            catch
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// read goes to IncomingBytes and write to OutgoingBytes; inPack and outPack pick which
        /// packet counter and port list receive port. The row is created the first time an address
        /// is seen.
        /// </summary>
        private void UpdateHost(IPAddress ip, int read, int write, bool inPack, bool outPack, int port, TcpPacket packet)
        {
            if (!_hosts.ContainsKey(ip))
            {
                _hosts.Add(ip, new HostStatistics(ip));
                _hostCollection.Add(_hosts[ip]);
            }
            var host = _hosts[ip];
            host.IncomingBytes += read;
            host.OutgoingBytes += write;
            if (inPack)
            {
                host.IncomingPackets++;
                host.AddInPort(port);
            }
            if (outPack)
            {
                host.OutgoingPackets++;
                host.AddOutPort(port);
            }
        }

        /// <summary>
        /// Raised on the capture thread. Dispatcher.Invoke moves the work to the UI thread, because
        /// the collections bound to the lists may only change there, and capture waits until it is
        /// done. Non-TCP packets are dropped.
        /// </summary>
        private void device_OnPacketArrival(object sender, PacketCapture e)
        {
            // handle TCP packets only; e can't be captured in the lambda, so the raw capture is
            // taken first
            var raw = e.GetPacket();
            var packet = raw.GetPacket().Extract<TcpPacket>();
            if (packet != null)
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    OnPacketArrival(packet, raw.Timeval);
                }));
            }
        }

        /// <summary>
        /// Stops and closes the devices before the window goes away.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_running)
            {
                buttonStartStop_Click(null, null);
            }            
        }

        /// <summary>
        /// All three must be cleared together; an address left in _hosts without its row would be
        /// counted but never shown.
        /// </summary>
        private void buttonClear_Click(object sender, RoutedEventArgs e)
        {
            _hosts.Clear();
            _hostCollection.Clear();
            _badPackets.Clear();
        }

        private GridViewColumnHeader _currentSortCol = null;
        private SortAdorner _currentAdorner = null;

        /// <summary>
        /// The header Tag names the property to sort by. Clicking the same header again flips the
        /// direction, and a new header starts ascending. Only one sort and one arrow exist at a
        /// time.
        /// </summary>
        private void tcpHostListClick(object sender, RoutedEventArgs e)
        {
            var headerClicked = sender as GridViewColumnHeader;
            string tag = headerClicked.Tag as string;

            if (_currentSortCol != null)
            {
                AdornerLayer.GetAdornerLayer(_currentSortCol).Remove(_currentAdorner);
                tcpHostList.Items.SortDescriptions.Clear();
            }

            var direction = ListSortDirection.Ascending;
            // _currentAdorner is always set together with _currentSortCol, so it is non-null here.
            if (_currentSortCol == headerClicked && _currentAdorner.Direction == direction)
            {
                direction = ListSortDirection.Descending;
            }


            _currentSortCol = headerClicked;
            _currentAdorner = new SortAdorner(_currentSortCol, direction);
            AdornerLayer.GetAdornerLayer(_currentSortCol).Add(_currentAdorner);
            tcpHostList.Items.SortDescriptions.Add(new SortDescription(tag, direction));
        }

        /// <summary>
        /// Draws a small triangle at the right edge of the sorted column header.
        /// </summary>
        public class SortAdorner : Adorner
        {
            private static readonly Geometry _AscGeometry =
                Geometry.Parse("M 0,0 L 10,0 L 5,5 Z");

            private static readonly Geometry _DescGeometry =
                Geometry.Parse("M 0,5 L 10,5 L 5,0 Z");

            public ListSortDirection Direction { get; private set; }

            public SortAdorner(UIElement element, ListSortDirection dir)
                : base(element)
            {
                this.Direction = dir;
            }

            protected override void OnRender(DrawingContext drawingContext)
            {
                base.OnRender(drawingContext);

                // The triangle is 10 px wide and drawn 15 px from the right edge, so headers
                // narrower than 20 px get none.
                if (AdornedElement.RenderSize.Width < 20)
                    return;

                // (Height - 5) / 2 centres the 5 px high triangle vertically.
                drawingContext.PushTransform(
                  new TranslateTransform(
                      AdornedElement.RenderSize.Width - 15,
                      (AdornedElement.RenderSize.Height - 5) / 2));

                drawingContext.DrawGeometry(Brushes.Black, null,
                  this.Direction == ListSortDirection.Ascending ?
                      _AscGeometry : _DescGeometry);

                drawingContext.Pop();
            }
        }
    }
}

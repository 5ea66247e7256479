/*
 * Exercises the row models behind the capture window. HostStatistics is fed packets the way the
 * main window updates a host. The test then checks its formatted columns, sorted port lists,
 * change notifications and tab-separated export, after its reverse DNS name arrives in the
 * background. BadPacket is built from a TCP frame that is serialized and re-parsed through
 * RawCapture, so its addresses, ports, payload size and hex dump come from real parsing, including
 * empty and nested payloads.
 */
using NetworkCheckSuite.Model;
using PacketDotNet;
using SharpPcap;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using Xunit;

namespace NetworkCheckSuite.Tests
{
    public class ModelTests
    {
        [Fact]
        public void HostsRowCountsBothDirectionsAndCopiesRawCounts()
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            var host = new HostStatistics(IPAddress.Loopback);

            var watch = Stopwatch.StartNew();
            // The name is resolved asynchronously, so this polls every 50 ms for up to ten seconds
            // before comparing it with a synchronous lookup.
            while (host.Name == null && watch.Elapsed < TimeSpan.FromSeconds(10))
            {
                Thread.Sleep(50);
            }
            Assert.Equal(Dns.GetHostEntry(IPAddress.Loopback).HostName, host.Name);

            var changed = new List<string>();
            // Subscribing after the name has arrived means only the updates below are recorded.
            host.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            // As MainWindow.UpdateHost does: one packet out from port 1234, three in to 443, 80, 443.
            host.OutgoingBytes += 100;
            host.OutgoingPackets++;
            host.AddOutPort(1234);
            foreach (var packet in new[] { new[] { 443, 1000 }, new[] { 80, 536 }, new[] { 443, 0 } })
            {
                // Incoming bytes total 1000 + 536 + 0 = 1536, which formats as 1.50KB.
                host.IncomingBytes += packet[1];
                host.IncomingPackets++;
                host.AddInPort(packet[0]);
            }

            Assert.Equal("127.000.000.001", host.AddressString);
            Assert.Equal("80,443", host.IncomingPorts);
            Assert.Equal("1234", host.OutgoingPorts);
            Assert.Equal("1.50KB", host.IncomingBytesString);
            Assert.Equal("100 B", host.OutgoingBytesString);
            // The second 443 repeats a known port and raises no change, while the zero-byte packet
            // still raises IncomingBytesString, hence 2 and 3.
            Assert.Equal(2, changed.FindAll(n => n == "IncomingPorts").Count);
            Assert.Equal(3, changed.FindAll(n => n == "IncomingBytesString").Count);
            Assert.Contains("OutgoingBytesString", changed);
            Assert.Contains("IncomingPackets", changed);
            Assert.Contains("OutgoingPackets", changed);
            // Export columns are the unpadded address, name, incoming and outgoing packet counts,
            // raw byte counts, then the two port lists.
            Assert.Equal("127.0.0.1\t" + host.Name + "\t3\t1\t1536\t100\t80,443\t1234", host.ToString());
        }

        [Fact]
        public void BadPacketRowIsReadFromTheCapturedPacket()
        {
            var time = new PosixTimeval(1700000000, 250000);

            var bad = new BadPacket(CapturedTcpPacket(new byte[] { 0x45, 0x00 }, time), time);

            // 250000 microseconds become the .25 second fraction in the UTC round-trip format.
            Assert.Equal("2023-11-14T22:13:20.2500000Z", bad.Timestamp);
            Assert.Equal(IPAddress.Parse("127.0.0.1"), bad.SourceAddress);
            Assert.Equal(IPAddress.Parse("127.0.0.2"), bad.DestinationAddress);
            Assert.Equal(1234, bad.SourcePort);
            Assert.Equal(80, bad.DestinationPort);
            Assert.Equal(2, bad.Size);
            Assert.Equal("45-00", bad.Data);
            // The names arrive in the background, so their columns are blanked before comparing.
            string[] columns = bad.ToString().Split('\t');
            // Columns 3 and 6 hold the source and destination names.
            columns[3] = columns[6] = "";
            Assert.Equal(bad.Timestamp + "\t127.0.0.1\t1234\t\t127.0.0.2\t80\t\t2\t45-00\t" + bad.LastPacket, string.Join("\t", columns));

            var empty = new BadPacket(CapturedTcpPacket(new byte[0], time), time);
            Assert.Equal(0, empty.Size);
            Assert.Equal("", empty.Data);

            // A payload that PacketDotNet parses as a DRDA packet still counts as payload bytes.
            var drda = new BadPacket(CapturedTcpPacket(new byte[] { 0x00, 0x0A, 0xD0, 0x01, 0x00, 0x01, 0x00, 0x04, 0x10, 0x41 }, time), time);
            // The payload is parsed into a child packet, yet Size and Data still cover all ten
            // bytes.
            Assert.True(drda.LastPacket.HasPayloadPacket);
            Assert.Equal(10, drda.Size);
            Assert.Equal("00-0A-D0-01-00-01-00-04-10-41", drda.Data);
            Assert.Contains("\t10\t00-0A-D0-01-00-01-00-04-10-41\t", drda.ToString());
        }

        /// <summary>
        /// Parses the frame's bytes as the capture handler does.
        /// </summary>
        private static TcpPacket CapturedTcpPacket(byte[] payload, PosixTimeval time)
        {
            // Ports 1234 and 80 and the two loopback addresses are the values the assertions above
            // expect.
            var tcp = new TcpPacket(1234, 80) { PayloadData = payload };
            var ip = new IPv4Packet(IPAddress.Parse("127.0.0.1"), IPAddress.Parse("127.0.0.2")) { PayloadPacket = tcp };
            var mac = new PhysicalAddress(new byte[6]);
            var frame = new EthernetPacket(mac, mac, EthernetType.IPv4) { PayloadPacket = ip };
            // Recomputes the length fields so the serialized frame parses back with its payload
            // intact.
            frame.UpdateCalculatedValues();
            var raw = new RawCapture(LinkLayers.Ethernet, time, frame.Bytes);
            // Re-parsing from raw bytes gives the packet the same layered structure a live capture
            // produces.
            return raw.GetPacket().Extract<TcpPacket>();
        }
    }
}

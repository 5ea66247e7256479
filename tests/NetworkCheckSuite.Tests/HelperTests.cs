/*
 * Checks the Helper formatters: byte counts step through B, KB, MB and GB by 1024 with two
 * decimals, and only IPv4 addresses get zero-padded octets.
 */
using Helper;
using System.Globalization;
using System.Net;
using Xunit;

namespace NetworkCheckSuite.Tests
{
    public class HelperTests
    {
        [Fact]
        public void ByteCountFormatStepsBy1024UpToGB()
        {
            // Invariant culture makes the decimal separator a dot on any machine.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

            Assert.Equal("1023 B", ByteCountFormat.ToUnits(1023));
            Assert.Equal("1.00KB", ByteCountFormat.ToUnits(1024));
            // 1536 / 1024 = 1.5, shown with two decimals.
            Assert.Equal("1.50KB", ByteCountFormat.ToUnits(1536));
            Assert.Equal("1.00MB", ByteCountFormat.ToUnits(1024 * 1024));
            Assert.Equal("1.00GB", ByteCountFormat.ToUnits(1024L * 1024 * 1024));
        }

        [Fact]
        public void AddressFormatPadsIPv4Only()
        {
            Assert.Equal("010.000.000.001", AddressFormat.ToString(IPAddress.Parse("10.0.0.1")));
            Assert.Equal("fe80::1", AddressFormat.ToString(IPAddress.Parse("fe80::1")));
        }
    }
}

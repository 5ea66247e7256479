/*
 * Turns raw numbers into display text: ToUnits divides a byte count by 1024 up to three times and
 * adds a unit suffix, and AddressFormat pads IPv4 octets to three digits.
 */
using System.Net;

namespace Helper
{
    class ByteCountFormat
    {
        public static string ToUnits(long bytes)
        {
            if (bytes < 1024)
            {
                return string.Format("{0:0} B", bytes);
            }

            double tmp = bytes;
            tmp /= 1024;

            // 1536 bytes gives 1.5 here, printed as 1.50KB; GB is the last unit, however large the
            // count.
            if (tmp < 1024)
            {
                return string.Format("{0:0.00}KB", tmp);
            }

            tmp /= 1024;

            if (tmp < 1024)
            {
                return string.Format("{0:0.00}MB", tmp);
            }

            tmp /= 1024;

            return string.Format("{0:0.00}GB", tmp);
        }
    }

    class AddressFormat
    {
        public static string ToString(IPAddress ip)
        {
            byte[] bytes = ip.GetAddressBytes();
            if (bytes.Length == 4)
            {
                return string.Format("{0:000}.{1:000}.{2:000}.{3:000}", bytes[0], bytes[1], bytes[2], bytes[3]);
            }
            else
            {
                return ip.ToString();
            }
        }
    }
}

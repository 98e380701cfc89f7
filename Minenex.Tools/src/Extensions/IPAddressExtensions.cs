using System;
using System.Linq;
using System.Net;

namespace Minenex.Tools.Extensions
{
    public static class IPAddressExtensions
    {
        public static Int32 ToInt32(this IPAddress pIpAddress)
        {
            return BitConverter.ToInt32(pIpAddress.GetAddressBytes(), 0);
        }
        /// <summary>
        /// BitConverter.ToInt64 needs eight bytes, so a 4-byte IPv4 address is padded with zeros.
        /// </summary>
        public static Int64 ToInt64(this IPAddress pIpAddress)
        {
            return BitConverter.ToInt64(pIpAddress.GetAddressBytes().Concat(new byte[4]).ToArray(), 0);
        }
    }
}

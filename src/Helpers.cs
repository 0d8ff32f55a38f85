/*
 * Static conversions used around the library: text to unsigned integers, strings of byte-valued
 * characters to spaced hex and back, IPv4 and MAC addresses to text, and hex-digit checks. Strings
 * here carry one byte value per character, so each character's code becomes two hex digits, and
 * ReadablePathReprToPath rebuilds a path through Serialize.pack_usint. GetAllLocalIPv4 reads the
 * local network interfaces.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Diagnostics;

namespace LibEtherNetIPV2
{
    public class Helpers 
    {
        // See if we can convert a string to an appropriate type ...
        public static bool ParseInto(string s, Object type, out Object value)
        {
            // The runtime type of the boxed sample passed as type picks the target, and is matches
            // only that exact type, so an int sample gives false and leaves value as a boxed int
            // 0. A lower-case 0x prefix switches to hex: ParseInto("0x1F", (ushort)0, out v)
            // yields 31, while "0X1F" goes to the decimal parse and fails. On a failed parse,
            // value is zero of the chosen type.
            bool res = false;
            value = 0;

            if (type is byte)
            {
                byte t = 0;
                if (s.StartsWith("0x"))
                {
                    res = Byte.TryParse(s.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out t);
                    value = t;
                    return res;
                }
                else
                {
                    res = Byte.TryParse(s, out t);
                    value = t;
                    return res;
                }
            }

            if (type is ushort)
            {
                ushort t = 0;
                if (s.StartsWith("0x"))
                {
                    res = UInt16.TryParse(s.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out t);
                    value = t;
                    return res;
                }
                else
                {
                    res = UInt16.TryParse(s, out t);
                    value = t;
                    return res;
                }
            }

            if (type is UInt32)
            {
                UInt32 t = 0;
                if (s.StartsWith("0x"))
                {
                    res = UInt32.TryParse(s.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out t);
                    value = t;
                    return res;
                }
                else
                {
                    res = UInt32.TryParse(s, out t);
                    value = t;
                    return res;
                }
            }

            if (type is UInt64)
            {
                UInt64 t = 0;
                if (s.StartsWith("0x"))
                {
                    res = UInt64.TryParse(s.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out t);
                    value = t;
                    return res;
                }
                else
                {
                    res = UInt64.TryParse(s, out t);
                    value = t;
                    return res;
                }
            }

            return false;
        }


        // Convert a message to something at least semi-human readable ...
        public static string MessageToHumanReadableString(String msg) 
        {
            // Each character's code becomes at least two upper-case hex digits and a space, with a
            // line break after every 16th, so "AB" gives "41 42 ".
            String ret = "";
            int nlcount = 0;
            foreach (Char c in msg)
            {
                ret += ((int)c).ToString("X2") + " ";
                ++nlcount;
                if ((nlcount > 0) && (nlcount % 16 == 0)) ret += Environment.NewLine;
            }
            return ret;
        }

        // Convert a path to more human readable form (hex bytes separated by spaces) ...
        public static string PathToReadablePathRepr(string path) 
        {
            // Same digits as MessageToHumanReadableString but with no trailing space and no line
            // breaks, the form ReadablePathReprToPath reads back: characters 0x20 and 0x06 become
            // "20 06".
            String ret = "";

            for (int i=0;i<path.Length;++i)
            {
                Char c = path[i];
                ret += ((int)c).ToString("X2");
                if (i < path.Length - 1)
                {
                    ret += " ";
                }
            }

            return ret;
        }

        // Convert a readable path representation to something we can handle internally ...
        public static string ReadablePathReprToPath(string path) 
        {
            string[] parts;

            // Splitting on single spaces means that a double, leading or trailing space yields an
            // empty part, which fails to parse. An empty input fails the same way. Any of these,
            // or a part with a 0x prefix, returns String.Empty rather than a partial path.
            parts = path.Split(new char[] { ' ' });
            String newpath = String.Empty;

            foreach (String s in parts) 
            {
                byte value;
                if (!Byte.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out value))
                {
                    return String.Empty;
                }
                newpath += Serialize.pack_usint(value);
            }

            return newpath;
        }

        // Convert value to a hex number ...
        public static String hexify(int value)
        {
            // Upper-case with no padding: 255 gives 0xFF, and a negative value shows its two's
            // complement, so -1 gives 0xFFFFFFFF.
            return ("0x" + value.ToString("X"));
        }

        /// <summary>
        /// Most significant byte first: 3232235780 is 0xC0A80104 and prints as 192.168.1.4.
        /// </summary>
        public static string IPaddressify(uint value)
        {
            return (((value >> 24) & 0xFF).ToString() + "." +
                    ((value >> 16) & 0xFF).ToString() + "." +
                    ((value >> 8) & 0xFF).ToString() + "." +
                    ((value >> 0) & 0xFF).ToString());
        }
        /// <summary>
        /// Uses the first four elements, index 0 printed first; a shorter array throws.
        /// </summary>
        public static string IPaddressify(byte[] value)
        {
            return (value[0].ToString() + "." +
                    value[1].ToString() + "." +
                    value[2].ToString() + "." +
                    value[3].ToString());
        }

        // Convert human readable representation of IPAddress to 4byte uint  (192.168.1.4 -> 3232235780)
        public static uint IPAddresstoUint(string ip)
        {
            IPAddress ipaddr;
            // The parse result is checked only by Debug.Assert, which does nothing in release
            // builds. The value comes from the split below, which needs the dotted four-part
            // decimal form; otherwise Substring or Byte.Parse throws.
            if (!IPAddress.TryParse(ip, out ipaddr)) Debug.Assert(false);
            string p1 = ip.Substring(0, ip.IndexOf('.'));
            ip = ip.Substring(ip.IndexOf('.') + 1);
            string p2 = ip.Substring(0, ip.IndexOf('.'));
            ip = ip.Substring(ip.IndexOf('.') + 1);
            string p3 = ip.Substring(0, ip.IndexOf('.'));
            ip = ip.Substring(ip.IndexOf('.') + 1);
            string p4 = ip;

            return (((uint)Byte.Parse(p1)) << 24) +
                    (((uint)(Byte.Parse(p2))) << 16) +
                    (((uint)(Byte.Parse(p3))) << 8) +
                    (((uint)(Byte.Parse(p4))));
        }
 

        // Convert MAC address (sequence of 6 bytes) to human readable layout ...
        // http://en.wikipedia.org/wiki/MAC_address
        // A MAC address is usually represented as six groups of two hexadecimal digits, separated by hyphens (-) or colons (:), in transmission order
        public static string MACaddressify(byte[] mac)
        {
            // Lower-case digits joined by colons from the first six bytes, so 0A 1B 2C 3D 4E 5F
            // gives 0a:1b:2c:3d:4e:5f; fewer than six bytes throws.
            string mac_str = "";
            for (int i = 0; i < 6; ++i)
            {
                mac_str += mac[i].ToString("x2");
                if (i < 5) mac_str += ":";
            }
            return mac_str;
        }


        // Retrieve all IPv4 unicast addresses of the local network interfaces that are up ...
        public static List<UnicastIPAddressInformation> GetAllLocalIPv4()
        {
            // Returns the address information objects rather than bare addresses, so callers can
            // also read fields such as the IPv4 mask; the list is empty when no interface
            // qualifies.
            List<UnicastIPAddressInformation> ipList = new List<UnicastIPAddressInformation>();
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (n.OperationalStatus == OperationalStatus.Up)
                {
                    foreach (UnicastIPAddressInformation ip in n.GetIPProperties().UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            ipList.Add(ip);
                        }
                    }
                }
            }
            return ipList;
        }

        public static bool IsValidHexChar(char c)
        {
            // Char.IsDigit accepts any Unicode decimal digit, not only 0–9.
            if (Char.IsDigit(c)) return true;

            // Lower-casing lets A–F pass the same test as a–f.
            c = Char.ToLower(c);

            if (c == 'a' || c == 'b' ||
                 c == 'c' || c == 'd' ||
                 c == 'e' || c == 'f')
                return true;

            return false;
        }

        public static bool IsValidHexString(string s)
        {
            // An empty string passes; a 0x prefix fails because x is not a hex digit.
            foreach (Char c in s)
            {
                if (!IsValidHexChar(c)) return false;
            }

            return true;
        }
    }
}

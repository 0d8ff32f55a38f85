using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

using System.Timers;

namespace LibEtherNetIPV2
{
#if true
    public static class Serialize
    {
        public static string byteArrayToString(byte[] source)
        {
            string res = string.Empty;
            if (source != null)
            {
                foreach (var item in source)
                {
                    res += ((char)item).ToString();
                }
            }
            return res;
        }

        public static string byteArrayToString(byte[] source, int count)
        {
            string res = null;
            if (source != null)
            {
                for ( int i = 0; i < count; i ++ )
                {
                    var item = source[i];
                    res += ((char)item).ToString();
                }
            }
            return res;
        }

        static public byte[] stringToByteArray(string s)
        {
            var sb = new byte[s.Length];

            for (int i = 0; i < s.Length; ++i)
            {
                Debug.Assert(s[i] <= 255);
                sb[i] = (byte)s[i];
            }

            return sb;
        }

        static public string pack_usint(byte val)
        {
            var tmpBuffer = new byte[1];
            tmpBuffer[0] = val;

            return Serialize.byteArrayToString(tmpBuffer);
        }

        static public string pack_uint(UInt16 val)
        {
            var tmpBuffer = BitConverter.GetBytes(val);

            return Serialize.byteArrayToString(tmpBuffer);
        }

		static public string pack_int(Int16 val)
		{
			var tmpBuffer = BitConverter.GetBytes(val);

			return Serialize.byteArrayToString(tmpBuffer);
		}


		static public string pack_uint_reverse(UInt16 val)
        {
            var tmpBuffer = BitConverter.GetBytes(val);

            Array.Reverse(tmpBuffer);

            return Serialize.byteArrayToString(tmpBuffer);
        }

        static public string pack_udint(UInt32 val)
        {
            var tmpBuffer = BitConverter.GetBytes(val);

            return Serialize.byteArrayToString(tmpBuffer);
        }

        static public string pack_udint_reverse(UInt32 val)
        {
            var tmpBuffer = BitConverter.GetBytes(val);

            Array.Reverse(tmpBuffer);

            return Serialize.byteArrayToString(tmpBuffer);
        }

        static public string pack_ulint(UInt64 val)
        {
            var tmpBuffer = BitConverter.GetBytes(val);

            return Serialize.byteArrayToString(tmpBuffer);
        }

        static public string pack_ulint_reverse(UInt64 val)
        {
            var tmpBuffer = BitConverter.GetBytes(val);

            Array.Reverse(tmpBuffer);

            return Serialize.byteArrayToString(tmpBuffer);
        }

        static public string pack(string fmt, UInt64 arg)
        {
            Debug.Assert(fmt[0] == '=');
            Debug.Assert(fmt.Length == 2);

            switch (fmt[1])
            {
                case 'B':
                    Debug.Assert(arg <= 0xff);
                    return pack_usint((byte)arg);
                case 'H':
                    Debug.Assert(arg <= 0xffff);
                    return pack_uint((UInt16)arg);
                case 'L':
                    Debug.Assert(arg <= 0xffffffff);
                    return pack_udint((UInt32)arg);
                case 'Q':
                    return pack_ulint(arg);
                default:
                    break;
            }

            Debug.Assert(false);
            return null;
        }

        public static byte unpack_usint(ref string stream)
        {
            var portion = stream.Substring(0, 1);

            stream = stream.Substring(1);

            var bytes = stringToByteArray(portion);

            return bytes[0];
        }

        static public UInt16 unpack_uint(ref string stream)
        {
            var portion = stream.Substring(0, 2);

            stream = stream.Substring(2);

            var bytes = stringToByteArray(portion);

            return System.BitConverter.ToUInt16(bytes, 0);
        }

        static public Int16 unpack_int(ref string stream)
        {
            var portion = stream.Substring(0, 2);

            stream = stream.Substring(2);

            var bytes = stringToByteArray(portion);

            return System.BitConverter.ToInt16(bytes, 0);
        }

        static public UInt32 unpack_udint(ref string stream)
        {
            var portion = stream.Substring(0, 4);

            stream = stream.Substring(4);

            var bytes = stringToByteArray(portion);

            return System.BitConverter.ToUInt32(bytes, 0);
        }

        static public Int32 unpack_dint(ref string stream)
        {
            var portion = stream.Substring(0, 4);

            stream = stream.Substring(4);

            var bytes = stringToByteArray(portion);

            return System.BitConverter.ToInt32(bytes, 0);
        }

        static public UInt64 unpack_ulint(ref string stream)
        {
            var portion = stream.Substring(0, 8);

            stream = stream.Substring(8);

            var bytes = stringToByteArray(portion);

            return System.BitConverter.ToUInt64(bytes, 0);
        }

        static public Int64 unpack_lint(ref string stream)
        {
            var portion = stream.Substring(0, 8);

            stream = stream.Substring(8);

            var bytes = stringToByteArray(portion);

            return System.BitConverter.ToInt64(bytes, 0);
        }


        public static string unpack_stringi(ref string stream)
        {
            byte len = unpack_usint(ref stream);
            string result = string.Empty;

            for (int i = 0; i < len; i++)
            {
                // language_identifier
                byte iso0 = unpack_usint(ref stream);
                byte iso1 = unpack_usint(ref stream);
                byte iso2 = unpack_usint(ref stream);

                // record type
                byte uString = unpack_usint(ref stream);
                if (uString != 0xda)
                {
                    return null;
                }

                // char count
                UInt16 cnt = unpack_uint(ref stream);
                if (cnt != 4)
                {
                    return null;
                }

                // char type
                byte t = unpack_usint(ref stream);
                for (int j = 0; j < t; ++j)
                {
                	result += ((char)(unpack_usint(ref stream))).ToString();
				}

                break;
            }

            return result;
        }
    }
#endif
}

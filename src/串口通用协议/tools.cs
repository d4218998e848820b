/*
 * Static helpers for the serial tool: hex text to bytes and back, the one-byte additive checksum
 * used by the main window's frames, a reflected CRC-16 and a frame check built on it, and decimal
 * input parsers with range checks. The parsers report failure by returning false or null, and
 * several also show an error message box.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;

namespace 串口通用协议
{
    class tools
    {
        public static byte[] HexStringToByteArray(string s)
        {
            s = s.Replace(" ", "");
            // An odd-length string or a bad pair shows a message and returns null, so no partial
            // frame is sent.
            byte[] buffer = new byte[s.Length / 2];
            for (int i = 0; i < s.Length; i += 2)
            {
                try
                {
                    // Each pair is parsed as base 16, so "aB" and "AB" both give 0xAB.
                    buffer[i / 2] = Convert.ToByte(s.Substring(i, 2), 16);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("输入数据错误", "ERROR");
                    return null;
                }
            }
            return buffer;
        }

        /// <summary>
        /// Accepts only one or two hex digits; anything else returns false with dout left at 0.
        /// </summary>
        public static bool HexStringToByte(string s, out byte dout)
        {
            dout = 0;
            if (s.Length > 2 || s.Length == 0)
            {
                return false;
            }
            try
            {
                dout = Convert.ToByte(s, 16);
            }
            catch (Exception ex)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Each byte becomes two hex digits and a space, then the whole string is uppercased, e.g.
        /// {0x05, 0xAB} gives "05 AB " with a trailing space.
        /// </summary>
        public static string ByteArrayToHexString(byte[] data)
        {
            StringBuilder sb = new StringBuilder(data.Length * 3);
            foreach (byte b in data)
            {
                sb.Append(Convert.ToString(b, 16).PadLeft(2, '0').PadRight(3, ' '));
            }
            return sb.ToString().ToUpper();
        }

        /// <summary>
        /// Reads 2 bytes when len is 2 and 4 otherwise, in the machine's byte order, and prints at
        /// least four hex digits after 0x.
        /// </summary>
        public static string BytesToHex(byte[] data, int start, int len = 4)
        {
            UInt32 temp;
            if (len == 2)
            {
                temp = BitConverter.ToUInt16(data, start);
            }
            else
                temp = BitConverter.ToUInt32(data, start);
            return string.Format("0x{0:X4}", temp);
        }

        /// <summary>
        /// CRC-16 using 0x8408, the bit-reversed form of polynomial 0x1021. It starts from 0xFFFF,
        /// processes each bit with a right shift and inverts the result at the end; only the first
        /// len bytes count.
        /// </summary>
        public static int Crc16_IEC13239(byte[] data, int len)
        {
            int wCRC = 0xffff;
            for(int L = 0; L < len; L++)
            {
                wCRC ^= data[L];
                for(int R = 0; R < 8; R++)
                {
                    int flag = wCRC & 0x0001;
                    wCRC >>= 1;
                    if (flag == 1)
                    {
                        wCRC ^= 0x8408;
                    }
                }
            }
            wCRC ^= 0xffff;

            return wCRC;
        }

        /// <summary>
        /// Sums the first len bytes; byte addition wraps modulo 256, e.g. 0xF0 + 0x20 gives 0x10.
        /// </summary>
        public  static byte checksum(byte[] data, int len)
        {
            byte sum = 0;
            for (int i = 0; i < len; i++)
            {
                sum += data[i];
            }
            return sum;
        }

        /// <summary>
        /// Expects byte 2 to hold the payload count plus 5 bytes of overhead, so 3 payload bytes
        /// means a length of 8, and the frame ends with the CRC-16 stored low byte first. Returns 0
        /// on a match and -1 for short data, a wrong length or a bad CRC.
        /// </summary>
        public static int check_data(byte[] data)
        {
            int len = data.Length;
            if (len < 5)
            {
                return -1;
            }

            //长度不一致
            if ((data[2] + 5) != len)
            {
                return -1;
            }

            int checkSum1 = data[len - 1] * 256 + data[len-2];
            int checkSum2 = Crc16_IEC13239(data, len - 2);
            if(checkSum1 == checkSum2)
            {
                return 0;
            }
            return -1;
        }

        /// <summary>
        /// Parses decimal text; 255 is accepted whatever min and max are. On failure bout stays
        /// 0xFF and a message box is shown.
        /// </summary>
        public static bool TextBoxToByte(string text, int max, int min, out byte bout)
        {
            bout = 0XFF;
            int itemp;
            try
            {
                itemp = int.Parse(text);
            }
            catch (Exception ex)
            {
                MessageBox.Show("输入数据错误", "ERROR");
                return false;
            }
            if (itemp == 0XFF)
            {
                return true;
            }
            if (itemp > max || itemp < min)
            {
                MessageBox.Show("输入数据错误", "ERROR");
                return false;
            }
            bout = (byte)itemp;
            return true;
        }

        //16位，32位
        public static bool TextBoxToBytes(string text, int max, int min, out byte[] bout, int n = 2)
        {
            bout = new byte[n];
            int itemp;
            try
            {
                itemp = int.Parse(text);
            }
            catch (Exception ex)
            {
                MessageBox.Show("输入数据错误", "ERROR");
                return false;
            }
            // 65535 is accepted even outside min to max.
            if (itemp > max || itemp < min)
            {
                if (itemp != 0XFFFF)
                {
                    MessageBox.Show("输入数据错误", "ERROR");
                    return false;
                }
            }
            // Keeps the first n bytes of the int in the machine's byte order, e.g. 300 with n = 2
            // gives {0x2C, 0x01} on little-endian hardware.
            bout = BitConverter.GetBytes(itemp).Skip(0).Take(n).ToArray();
            return true;
        }
    }
}

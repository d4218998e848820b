/*
 * xUnit tests for the static tools helpers: a wrapping checksum over a frame prefix, parsing hex
 * text into one byte with a success flag, and formatting bytes as log text. Each test is
 * independent and shares no state.
 */
using Xunit;

namespace 串口通用协议.Tests
{
    public class tools_tests
    {
        [Fact]
        public void checksum_wraps_and_covers_only_len_bytes()
        {
            // 读取状态帧 55 FF FF 02 00 04，后面多出的一个字节不计入
            byte[] frame = { 0x55, 0xFF, 0xFF, 0x02, 0x00, 0x04, 0x59 };
            // The six bytes sum to 0x259. Only the low byte 0x59 is expected, so the sum wraps at
            // 256.
            Assert.Equal(0x59, tools.checksum(frame, 6));
        }

        [Fact]
        public void hex_string_to_byte_takes_one_or_two_digits()
        {
            byte dout;
            Assert.True(tools.HexStringToByte("A", out dout));
            Assert.Equal(0x0A, dout);
            Assert.True(tools.HexStringToByte("ff", out dout));
            Assert.Equal(0xFF, dout);
        }

        [Fact]
        public void hex_string_to_byte_refuses_empty_long_and_non_hex_text()
        {
            byte dout;
            Assert.False(tools.HexStringToByte("", out dout));
            // A failed parse still sets the out value to 0.
            Assert.Equal(0, dout);
            // Three digits are refused even though the value fits in a byte.
            Assert.False(tools.HexStringToByte("00A", out dout));
            Assert.Equal(0, dout);
            Assert.False(tools.HexStringToByte("zz", out dout));
            Assert.Equal(0, dout);
        }

        [Fact]
        public void byte_array_to_hex_string_gives_log_format()
        {
            // Every byte gets two uppercase digits and a space, the last one included.
            Assert.Equal("0A FF ", tools.ByteArrayToHexString(new byte[] { 0x0A, 0xFF }));
        }
    }
}

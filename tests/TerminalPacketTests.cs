using System;
using Proxy.Mono.Common.TerminalDataStream;
using Xunit;

namespace Tests
{
    public class TerminalPacketTests
    {
        static int PayloadLength(byte[] packet) => BitConverter.ToInt32(packet, 1);

        [Fact]
        public void EachPacketTypeRoundTrips()
        {
            byte[] text = new TerminalPacketDataText("héllo").Serialize();
            Assert.Equal((byte)TerminalPacketDefs.TerminalPacketType.TerminalDataText, text[0]);
            Assert.Equal(6, PayloadLength(text));
            Assert.Equal("héllo", TerminalPacketDataText.Deserialize(text, 5, PayloadLength(text)).terminal_data_text);

            byte[] config = new TerminalPacketConfiguration(132, 43).Serialize();
            Assert.Equal((byte)TerminalPacketDefs.TerminalPacketType.TerminalConfiguration, config[0]);
            var configBack = TerminalPacketConfiguration.Deserialize(config, 5, PayloadLength(config));
            Assert.Equal((132, 43), (configBack.width, configBack.height));

            byte[] error = new TerminalPacketError(-5, "bad").Serialize();
            Assert.Equal(16, error.Length);
            Assert.Equal(11, PayloadLength(error));
            var errorBack = TerminalPacketError.Deserialize(error, 5, PayloadLength(error));
            Assert.Equal((-5, "bad"), (errorBack.error_code, errorBack.error_text));

            byte[] reset = new TerminalPacketReset().Serialize();
            Assert.Equal(new byte[] { 0x35, 0, 0, 0, 0 }, reset);
            Assert.Equal((int)TerminalPacketDefs.TerminalPacketType.TerminalReset, TerminalPacketReset.Deserialize(reset, 5, 0).msg_type);
        }

        [Fact]
        public void BadLengthsAreRejected()
        {
            Assert.Throws<ArgumentException>(() => TerminalPacketConfiguration.Deserialize(new byte[7], 0, 7));
            Assert.Throws<ArgumentException>(() => TerminalPacketError.Deserialize(new byte[7], 0, 7));

            // The inner text length claims more bytes than the payload holds.
            byte[] error = new TerminalPacketError(1, "abc").Serialize();
            Assert.Throws<ArgumentException>(() => TerminalPacketError.Deserialize(error, 5, 10));
            BitConverter.GetBytes(uint.MaxValue).CopyTo(error, 9);
            Assert.Throws<ArgumentException>(() => TerminalPacketError.Deserialize(error, 5, 11));

            Assert.Throws<ArgumentException>(() => TerminalPacketReset.Deserialize(new byte[1], 0, 1));
        }
    }
}

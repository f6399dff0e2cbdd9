using FlashProgrammer;
using Xunit;

namespace FlashProgrammer.Tests
{
    public class StellarisPacketTests
    {
        // The packets ProcessorEth2 writes: [length, checksum, command, data...].
        [Fact]
        public void PacketsCarryLengthChecksumCommandAndData()
        {
            Assert.Equal(new byte[] { 3, 0x20, 0x20 }, StellarisPacket.GetPingPacket());
            Assert.Equal(new byte[] { 3, 0x23, 0x23 }, StellarisPacket.GetStatusPacket());
            Assert.Equal(new byte[] { 3, 0x25, 0x25 }, StellarisPacket.GetResetPacket());

            // address and size high byte first; checksum 0x21 + 0x12 + 0x34 + 0x56 + 0x78 + 0x01
            Assert.Equal(new byte[] { 11, 0x36, 0x21, 0x12, 0x34, 0x56, 0x78, 0x00, 0x00, 0x01, 0x00 },
                StellarisPacket.GetDownloadPacket(0x12345678, 0x100));

            // 0x24 + 0xF0 + 0x20 = 0x134 wraps to 0x34
            Assert.Equal(new byte[] { 5, 0x34, 0x24, 0xF0, 0x20 },
                StellarisPacket.GetSendPacket(new byte[] { 0xF0, 0x20 }));
        }
    }
}

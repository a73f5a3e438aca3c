using As226;
using Xunit;

namespace SerialDebugTool.Tests
{
    public class CommandTests
    {
        // Preset buttons: each loads HexUtil.ByteToHexString(Protocol.X(...)) into the command box.
        [Fact]
        public void PresetButtonsLoadFramedCommands()
        {
            // 12 main: framing, length and checksum of buildCommand.
            Assert.Equal("0x55 0x00 0x2F 0x00 0x03 0x01 0x00 0x33 0xAA ",
                HexUtil.ByteToHexString(Protocol.queryState(0)));
            // 22 mk 1: 15 and 15 as hundredths (1500 = 0x05DC), low byte first.
            Assert.Equal("0x55 0x01 0x23 0x00 0x09 0x01 0x03 0x01 0xDC 0x05 0xDC 0x05 0x01 0xF4 0xAA ",
                HexUtil.ByteToHexString(Protocol.setCalibrationParams(1, 0x01, 15, 15)));
            // 43 open: temperature 50 in tenths (500 = 0x01F4), duration 60.
            Assert.Equal("0x55 0x01 0x42 0x00 0x07 0x01 0xF4 0x01 0x3C 0x00 0x01 0x7C 0xAA ",
                HexUtil.ByteToHexString(Protocol.rgControl(1, 50, 60)));
            // 45 send: 2010, 5010 and 60 in two bytes each, the step temperature 0.01 in one byte.
            Assert.Equal("0x55 0x01 0x44 0x00 0x09 0xDA 0x07 0x92 0x13 0x3C 0x00 0x01 0x02 0x11 0xAA ",
                HexUtil.ByteToHexString(Protocol.mkRongJieParamsSend(20.1f, 50.1f, 60, 0.01f)));
        }

        [Fact]
        public void UpgradePacketIsPaddedTo512BytesWithPacketNumberHighByteFirst()
        {
            byte[] packet = Protocol.upgradeStep3(new byte[] { 1, 2, 3 }, 0x0102);
            Assert.Equal(4 + 512, packet.Length);
            Assert.Equal(new byte[] { 0xFF, 0x22, 0x01, 0x02, 1, 2, 3, 0xFF }, packet[..8]);
            Assert.All(packet[7..], b => Assert.Equal(0xFF, b));
        }

        // Typed command: SendCommand hands the box's text to HexUtil.HexStringToBytes.
        [Fact]
        public void TypedHexTextBecomesBytes()
        {
            Assert.Equal(new byte[] { 0x55, 0xAA }, HexUtil.HexStringToBytes("0x55 AA"));
            Assert.Equal(new byte[] { 0x55, 0xAA }, HexUtil.HexStringToBytes("55aa"));
            Assert.Equal(new byte[] { 0x55 }, HexUtil.HexStringToBytes("55A"));
            Assert.Null(HexUtil.HexStringToBytes(""));
        }
    }
}

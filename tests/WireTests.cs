/*
 * Checks the packet framing on a MemoryStream. A sent packet reads back as a kind byte followed by
 * UTF-8 JSON. A zero length or an oversized length makes Packet throw InvalidDataException. Equal
 * compares whole strings.
 */
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace PocketCamera.Tests
{
    public class WireTests
    {
        [Fact]
        public async Task SentPacketReadsBack()
        {
            var stream = new MemoryStream();
            await Wire.Send(stream, 3, new { op = "ok" });
            stream.Position = 0;
            byte[] packet = await Wire.Packet(stream);
            Assert.Equal(3, packet[0]);
            Assert.Equal("{\"op\":\"ok\"}", System.Text.Encoding.UTF8.GetString(packet, 1, packet.Length - 1));
        }

        [Theory]
        [InlineData(new byte[] { 0, 0, 0, 0 })]
        [InlineData(new byte[] { 1, 0, 0, 1 })]
        public async Task ZeroOrOversizedLengthIsRefused(byte[] head)
        {
            await Assert.ThrowsAsync<InvalidDataException>(() => Wire.Packet(new MemoryStream(head)));
        }

        [Fact]
        public void EqualComparesWholeStrings()
        {
            Assert.True(Wire.Equal("123456", "123456"));
            // A null string counts as equal to the empty string.
            Assert.True(Wire.Equal(null, ""));
            Assert.False(Wire.Equal("123456", "12345"));
            Assert.False(Wire.Equal("123456", "123457"));
        }
    }
}

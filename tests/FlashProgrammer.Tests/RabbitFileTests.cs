using System.IO;
using FlashProgrammer;
using Xunit;

namespace FlashProgrammer.Tests
{
    public class RabbitFileTests
    {
        private static string WriteFile(byte[] content)
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, content);
            return path;
        }

        // As ProcessorRABBIT sends the cold loader: triplets up to the end marker, then again.
        [Fact]
        public void ColdLoadFileGivesTripletsUpToTheEndMarker()
        {
            ColdLoadFile file = new ColdLoadFile();
            file.Load(WriteFile(new byte[] { 1, 2, 3, 4, 5, 6, 0x80, 0x24, 0x80, 7, 8, 9 }));

            Assert.True(file.FilePresent);
            Assert.Equal(3, file.GetTripleCount());
            Assert.Equal(new byte[] { 1, 2, 3 }, file.GetNextTriplet());
            Assert.Equal(new byte[] { 4, 5, 6 }, file.GetNextTriplet());
            Assert.Equal(new byte[] { 0x80, 0x24, 0x80 }, file.GetNextTriplet());
            Assert.Null(file.GetNextTriplet());

            file.ResetFilePos();
            Assert.Equal(new byte[] { 1, 2, 3 }, file.GetNextTriplet());

            file.Load(WriteFile(new byte[16 * 1024 + 3]));
            Assert.False(file.FilePresent);
        }

        // As ProcessorRABBIT sends the pilot: the 7-byte header, then the body after the first 0xCC.
        [Fact]
        public void PilotFileHeaderFollowsTheFirstTerminator()
        {
            // two bytes before the first 0xCC, so the size is 0x1C7 - 2 = 0x1C5
            byte[] content = new byte[0x1C7];
            content[2] = 0xCC;
            content[10] = 0xCC;

            PilotFile file = new PilotFile();
            file.Load(WriteFile(content));

            Assert.True(file.FilePresent);
            Assert.Equal(0x4000u, file.Header._location);
            Assert.Equal(0x1C5, file.Header._size);
            // 0x40 + 0xC5 + 0x01 = 0x106 wraps to 0x06
            Assert.Equal(new byte[] { 0x00, 0x40, 0x00, 0x00, 0xC5, 0x01, 0x06 }, file.HeaderBuffer);
            Assert.Equal(0x06, file.Header._checksum);

            file.Load(Path.Combine(Path.GetTempPath(), "no-such-dir", "pilot.bin"));
            Assert.False(file.FilePresent);
        }
    }
}

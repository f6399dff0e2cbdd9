/*
 * Tests MOTFile by writing S-record lines to a temporary file, loading them, and reading pages
 * back into 256-byte buffers preset to a fill value. Whatever the page does not take from the
 * records keeps that fill value. The tests also check that a page with no data returns null and
 * leaves its buffer untouched, and that bad records or an unreachable path make the load return
 * false.
 */
using System.IO;
using System.Linq;
using FlashProgrammer;
using Xunit;

namespace FlashProgrammer.Tests
{
    public class MOTFileTests
    {
        private static string WriteMot(params string[] lines)
        {
            // GetTempFileName creates an empty file, which WriteAllLines then overwrites.
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, lines);
            return path;
        }

        // As ProcessorM16C and ProcessorR8C use it: load, then pages preset to 0xFF.
        [Fact]
        public void S2RecordsFillTheirPagesAndAnEmptyPageGivesNull()
        {
            MOTFile file = new MOTFile();
            // The S0 and S8 records pass the count and checksum checks but load no data: their
            // type digits give address lengths of 1 and 9, which fall outside 2 to 4.
            Assert.True(file.MakeImageMOT(WriteMot(
                "S00600004844521B",      // header, no data
                "S2080010FC1122334441",  // 0x0010FC: 11 22 33 44
                "S20600120055662C",      // 0x001200: 55 66
                "S2060012FF7788E9",      // 0x0012FF: 77 88, across into page 0x13
                "S804000000FB")));       // start address, no data

            byte[] page = Enumerable.Repeat((byte)0xFF, 256).ToArray();
            // Page 0x10 covers 0x1000 to 0x10FF, so the 4 bytes at 0x10FC land on offsets 0xFC to
            // 0xFF.
            Assert.NotNull(file.GetPage(ref page, 0x10));
            Assert.Equal(new byte[] { 0x11, 0x22, 0x33, 0x44 }, page.Skip(0xFC));
            Assert.All(page.Take(0xFC), b => Assert.Equal(0xFF, b));

            byte[] empty = Enumerable.Repeat((byte)0xA5, 256).ToArray();
            // The first record ends at 0x10FC + 4 = 0x1100, which is the start of page 0x11, so no
            // record overlaps this page.
            Assert.Null(file.GetPage(ref empty, 0x11));
            Assert.All(empty, b => Assert.Equal(0xA5, b));

            page = Enumerable.Repeat((byte)0xFF, 256).ToArray();
            Assert.NotNull(file.GetPage(ref page, 0x12));
            Assert.Equal(new byte[] { 0x55, 0x66 }, page.Take(2));
            // The record at 0x12FF puts 0x77 on offset 0xFF; its 0x88 would fall on offset 0x100,
            // so it is left for page 0x13.
            Assert.Equal(0x77, page[0xFF]);
            Assert.All(page.Skip(2).Take(0xFD), b => Assert.Equal(0xFF, b));

            page = Enumerable.Repeat((byte)0xFF, 256).ToArray();
            Assert.NotNull(file.GetPage(ref page, 0x13));
            Assert.Equal(0x88, page[0]);
            Assert.Null(file.GetPage(ref page, 0x14));
        }

        [Fact]
        public void BadRecordsAndMissingFilesAreRefused()
        {
            // One instance is reused, since each load clears the image before reading.
            MOTFile file = new MOTFile();
            // wrong checksum
            Assert.False(file.MakeImageMOT(WriteMot("S2080010FC1122334442")));
            // count byte that does not match the record's length
            Assert.False(file.MakeImageMOT(WriteMot("S2090010FC1122334440")));
            // not an S-record
            Assert.False(file.MakeImageMOT(WriteMot("0010FC11223344")));
            // The directory does not exist, so reading the file throws, and MakeImageMOT catches
            // that and returns false.
            Assert.False(file.MakeImageMOT(Path.Combine(Path.GetTempPath(), "no-such-dir", "missing.mot")));
        }
    }
}

using System;
using System.Collections.Generic;

using System.IO;

namespace FlashProgrammer
{
    /// <summary>
    /// What one S1, S2 or S3 record holds: the address of its first data byte and its data bytes.
    /// </summary>
    class LineImage
    {
        public LineImage(long address, byte[] data)
        {
            this.Address = address;
            this.Data = data;
        }

        public long Address { get; private set; }

        public byte[] Data { get; private set; }
    }

    /// <summary>
    /// Holds the image of a Motorola S-record (.mot) file as its data records, read back one
    /// 256-byte page at a time.
    /// </summary>
    class MOTFile
    {
        private List<LineImage> _lines = new List<LineImage>();

        public MOTFile() { }

        // load the .mot file from the file path; false when it can't be read or a record is bad.
        public bool MakeImageMOT(String filePath)
        {
            // The image is cleared before the try, so a failed load leaves no data of an earlier
            // file.
            this._lines.Clear();

            try
            {
                foreach (String text in File.ReadAllLines(filePath))
                {
                    String line = text.Trim();
                    if (line.Length == 0)
                        continue;

                    // a record is 'S', its type digit and then hex byte pairs.
                    if (line.Length < 4 || line[0] != 'S' || !Char.IsDigit(line[1]) || (line.Length % 2) != 0)
                        return false;

                    byte[] bytes = new byte[(line.Length - 2) / 2];
                    for (int x = 0; x < bytes.Length; x++)
                        bytes[x] = Convert.ToByte(line.Substring(2 + x * 2, 2), 16);

                    // the count byte covers the address, the data and the checksum.
                    if (bytes[0] != bytes.Length - 1)
                        return false;

                    // the checksum is the ones' complement of the low byte of the sum of the
                    // count, address and data bytes.
                    byte sum = 0;
                    for (int x = 0; x < bytes.Length - 1; x++)
                        sum += bytes[x];
                    if ((byte)~sum != bytes[bytes.Length - 1])
                        return false;

                    // S1, S2 and S3 carry a 2-, 3- or 4-byte address; other records hold no data.
                    int addressLength = line[1] - '0' + 1;
                    if (addressLength < 2 || addressLength > 4)
                        continue;
                    if (bytes.Length < addressLength + 2)
                        return false;

                    long address = 0;
                    for (int x = 1; x <= addressLength; x++)
                        address = (address << 8) | bytes[x];

                    byte[] data = new byte[bytes.Length - addressLength - 2];
                    Array.Copy(bytes, 1 + addressLength, data, 0, data.Length);

                    this._lines.Add(new LineImage(address, data));
                }
            }
            catch (Exception)
            {
                // an unreadable file or a pair that is not hex.
                this._lines.Clear();
                return false;
            }

            return true;
        }

        // copies the image bytes of the page into page; null, with page untouched, when it has none.
        public LineImage GetPage(ref byte[] page, int pageNumber)
        {
            long pageStart = (long)pageNumber * 256;
            LineImage found = null;

            foreach (LineImage line in this._lines)
            {
                // skip the records that end before the page or start after it.
                if (line.Address + line.Data.Length <= pageStart || line.Address >= pageStart + 256)
                    continue;

                for (int x = 0; x < line.Data.Length; x++)
                {
                    long offset = line.Address + x - pageStart;
                    if (offset >= 0 && offset < 256)
                    {
                        page[offset] = line.Data[x];
                        found = line;
                    }
                }
            }

            return found;
        }
    }
}

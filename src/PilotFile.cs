using System;
using System.Linq;

using System.IO;

namespace FlashProgrammer
{
    class PilotHeader
    {
        /// <summary>
        /// Holds the load address written into the header; Load always sets it to 0x4000.
        /// </summary>
        public UInt32 _location;
        public UInt16 _size;
        public Byte _checksum;
    }

    class PilotFile
    {

        private PilotHeader _header = new PilotHeader();
        private Boolean _isFilePresent;
        private byte[] _fileBuffer;
        private byte[] _headerBuffer;

        public PilotFile() { }

        public void Load(String filePath)
        {
            try
            {
                // Open the file.
                using (FileStream pilotFile = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // load the entire file; BinaryReader reads on until every byte has arrived.
                    this._fileBuffer = new BinaryReader(pilotFile).ReadBytes((int)pilotFile.Length);

                    // scan for the terminator 0xCC.
                    for (int x = 0; x < this._fileBuffer.Length; x++)
                    {
                        // check for the terminator.
                        if (this._fileBuffer[x] == 0xCC)
                        {
                            // calculate the file size from the location of the terminator.
                            this._header._size = (UInt16)(pilotFile.Length - x);
                            // Only the first 0xCC counts; if none is found, the size stays at its
                            // previous value (zero on a fresh instance).
                            break;
                        }
                    }

                    // set the location of the header.
                    this._header._location = 0x4000;

                    // reset the checksum bits.
                    this._header._checksum = 0;

                    // allocate space for the header.
                    this._headerBuffer = new byte[7];

                    // Bytes 0 to 3 encode the location 0x4000 little-endian (0x00, 0x40, 0x00,
                    // 0x00), so these must change together with _location.
                    this._headerBuffer[0] = 0;
                    this._headerBuffer[1] = 64;
                    this._headerBuffer[2] = 0;
                    this._headerBuffer[3] = 0;
                    // Size is stored little-endian in bytes 4 and 5, for example 0x0123 gives 0x23
                    // then 0x01.
                    this._headerBuffer[4] = (Byte)this._header._size;
                    this._headerBuffer[5] = (Byte)(this._header._size >> 8);

                    // calculate the checksum.
                    for (int x = 0; x < (this._headerBuffer.Length - 1); x++)
                        this._header._checksum += this._headerBuffer[x];

                    // The checksum is the byte sum of bytes 0 to 5, wrapping past 255; with size
                    // 0x0123 it is 0x40 + 0x23 + 0x01 = 0x64.
                    this._headerBuffer[6] = this._header._checksum;

                    // mark the file as present.
                    this._isFilePresent = true;
                }
            }
            catch (Exception)
            {
                // On any failure the buffers may still hold data from an earlier load, so callers
                // must check FilePresent first.
                this._isFilePresent = false;
            }
        }

        public PilotHeader Header
        {
            get { return this._header; }
        }

        public byte[] HeaderBuffer
        {
            get { return this._headerBuffer; }
        }

        public byte[] FileBuffer
        {
            get { return this._fileBuffer; }
        }

        public Boolean FilePresent
        {
            get { return this._isFilePresent; }
        }
    }
}

using System;

using System.IO;

namespace FlashProgrammer
{
    /// <summary>
    /// Reads the main program image whole, with no size limit or parsing.
    /// </summary>
    class ProgramFile
    {
        private Boolean _isFilePresent;
        private byte[] _fileBuffer;

        public ProgramFile() { }

        public void Load(String filePath)
        {
            try
            {
                // Open the file.
                using (FileStream file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // read the whole file; BinaryReader reads on until every byte has arrived.
                    this._fileBuffer = new BinaryReader(file).ReadBytes((int)file.Length);

                    // mark the file as present.
                    this._isFilePresent = true;
                }
            }
            catch (Exception)
            {
                // A failed load leaves any buffer from an earlier successful load in place, so
                // FilePresent is the only reliable indicator.
                this._isFilePresent = false;
            }
        }

        // accessor that returns the file buffer.
        public byte[] FileBuffer
        {
            get { return this._fileBuffer; }
        }

        // accessor that returns the file presence.
        public Boolean FilePresent
        {
            get { return this._isFilePresent; }
        }
    }
}

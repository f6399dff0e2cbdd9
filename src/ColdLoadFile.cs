using System;
using System.Collections.Generic;
using System.Linq;

using System.IO;

namespace FlashProgrammer
{
    /// <summary>
    /// Holds a cold-load image as an ordered list of 3-byte triplets keyed by their position, read
    /// back one at a time through an internal cursor.
    /// </summary>
    class ColdLoadFile
    {
        private Boolean _isFilePresent;
        Dictionary<int, byte[]> _triplets = new Dictionary<int, byte[]>();
        int _index;

        public ColdLoadFile() { }

        // load the hex file from the file path.
        public void Load(String filePath)
        {
            // clear the file position.
            this._index = 0;

            // clear the cold load triplets.
            this._triplets.Clear();

            // The cursor and triplets are cleared before the try, so a failed load leaves an empty
            // list rather than the previous file's contents.
            try
            {
                // Open the file.
                using (FileStream file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // ensure the hex file isn't too big.
                    if (file.Length > (16 * 1024))
                    {
                        // Files over 16 KB are rejected without reading any triplets.
                        this._isFilePresent = false;
                        return;
                    }

                    // parse the entire hex file into triples.
                    while (file.Position < file.Length)
                    {
                        // create a temp buffer.
                        byte[] triple = new byte[3];

                        // read the next triple.
                        file.Read(triple, 0, 3);

                        // add the new triple.
                        this._triplets.Add(this._index++, triple);

                        // check for the end of the file indicator.
                        if (triple[0] == 0x80 && triple[1] == 0x24 && triple[2] == 0x80)
                            break;
                    }

                    // clear the file position.
                    this._index = 0;

                    // mark the file as present.
                    this._isFilePresent = true;
                }
            }
            catch (Exception)
            {
                // Triplets read before the failure stay in the list even though the file is marked
                // absent.
                this._isFilePresent = false;
            }
        }

        // clears the triple index.
        public void ResetFilePos()
        {
            // set the index to 0.
            this._index = 0;
        }

        // return the triplet count.
        public int GetTripleCount()
        {
            // The count includes the end marker 0x80 0x24 0x80 when it was found, since it is
            // added before the check; bytes after the marker are never read.
            return this._triplets.Count;
        }

        // returns the next triplet.
        public Byte[] GetNextTriplet()
        {
            // check to see if the index terminates.
            if (this._index >= this._triplets.Count)
                return null;

            // return the next triplet in the sequence.
            return this._triplets[this._index++];
        }

        // accessor that returns that file presence.
        public Boolean FilePresent
        {
            get { return this._isFilePresent; }
        }
    }
}

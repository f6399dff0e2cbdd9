/*
 * Holds one set of public fields and no methods, so callers set and read each field directly; the
 * byte-array fields start allocated at fixed lengths.
 */
using System;

namespace FlashProgrammer
{
    class SysIDBlockType
    {
        public short tableVersion;
        public short productID;
        public short vendorID;
        public Int32 flashID;
        public short flashType;
        public short flashSize;
        public short sectorSize;
        public short numSectors;
        public short flashSpeed;
        /// <summary>
        /// These second flash fields repeat the first group's types in the same order.
        /// </summary>
        public Int32 flash2ID;
        public short flash2Type;
        public short flash2Size;
        public short sector2Size;
        public short num2Sectors;
        public short flash2Speed;
        public Int32 ramID;
        public short ramSize;
        public short ramSpeed;
        public short cpuID;
        public Int32 crystalFreq;
        public Byte reserved;
        public Int32 idBlockSize;
        public short userBlockSize;
        public short userBlockLoc;
        public UInt16 idBlockCRC;
        /// <summary>
        /// Each array starts at its length with every byte zero, so it can be indexed before any
        /// write.
        /// </summary>
        public Byte[] timestamp = new Byte[7];
        public Byte[] macAddr = new Byte[6];
        public Byte[] serialNumber = new Byte[24];
        public Byte[] productName = new Byte[30];
        public Byte[] marker = new Byte[6];
    }
}

using System;
using System.Linq;
using System.Text;

namespace FlashProgrammer
{
    /// <summary>
    /// Packets are laid out as [length, checksum, command, data...], where length counts the whole
    /// packet including these three header bytes.
    /// </summary>
    public static class StellarisPacket
    {
        /// <summary>
        /// Create common packet.
        /// </summary>
        /// <param name="cmd">Command</param>
        /// <param name="data">Data</param>
        /// <param name="packet">Packet</param>
        /// <returns>True on success, false on fail.</returns>
        public static bool TryCreatePacket(StellarisCommand cmd, byte[] data, out byte[] packet)
        {
            // With no data the packet is only the three header bytes, and the checksum is the
            // command byte by itself.
            if (data == null || data.Length == 0)
            {
                packet = new byte[3];
                packet[0] = (byte)packet.Length;
                packet[1] = StellarisPacket.Checksum(cmd, data);
                packet[2] = (byte)cmd;

                return true;
            }

            packet = new byte[data.Length + 3];
            // The length is cast to a byte, so it only fits for data of up to 252 bytes.
            packet[0] = (byte)packet.Length;
            packet[1] = StellarisPacket.Checksum(cmd, data);
            packet[2] = (byte)cmd;

            Array.Copy(data, 0, packet, 3, data.Length);

            return true;
        }

        /// <summary>
        /// The checksum is the 8-bit sum of the command and all data bytes and wraps on overflow;
        /// for example, Ping (0x20) with data {0xF0, 0x20} gives 0x30.
        /// </summary>
        private static byte Checksum(StellarisCommand cmd, byte[] data)
        {
            byte csum = (byte)cmd;
            if (data == null || data.Length == 0)
                return csum;

            foreach (byte b in data)
                csum += b;

            return csum;
        }

        /// <summary>
        /// Get synchronisation packet.
        /// </summary>
        /// <returns>Synchronisation packet.</returns>
        public static byte[] GetSyncPacket()
        {
            byte[] sync = new byte[2];
            sync[0] = 0x55;
            sync[1] = 0x55;

            return sync;
        }

        /// <summary>
        /// Get ack packet.
        /// </summary>
        /// <returns>Ack packet.</returns>
        public static byte[] GetAckPacket()
        {
            return new byte[] { (byte)StellarisCommand.Ack };
        }

        /// <summary>
        /// Return download packet.
        /// 0-3: Start address 
        /// 4-7: Image size
        /// </summary>
        /// <param name="address">Load destination address.</param>
        /// <param name="size">Size of the incoming .bin data file.</param>
        /// <returns>Download packet.</returns>
        public static byte[] GetDownloadPacket(int address, int size)
        {
            // MSB first
            byte[] addr = BitConverter.GetBytes(address);
            byte[] sz = BitConverter.GetBytes(size);
            // BitConverter follows machine byte order, so reversing the arrays gives MSB first
            // only on little-endian hosts.
            Array.Reverse(addr);
            Array.Reverse(sz);

            // The first four bytes hold the start address and the last four hold the image size.
            byte[] data = new byte[8];
            Array.Copy(addr, 0, data, 0, 4);
            Array.Copy(sz, 0, data, 4, 4);

            byte[] pkt;
            if (StellarisPacket.TryCreatePacket(StellarisCommand.Download, data, out pkt))
                return pkt;

            return null;
        }

        /// <summary>
        /// Return get status packet.
        /// </summary>
        /// <returns>Get status packet.</returns>
        public static byte[] GetStatusPacket()
        {
            byte[] pkt;
            // TryCreatePacket always returns true, so the result is not checked here.
            StellarisPacket.TryCreatePacket(StellarisCommand.GetStatus, null, out pkt);
            return pkt;
        }

        /// <summary>
        /// Send software reset packet.
        /// </summary>
        /// <returns>Reset packet.</returns>
        public static byte[] GetResetPacket()
        {
            byte[] pkt;
            StellarisPacket.TryCreatePacket(StellarisCommand.Reset, null, out pkt);
            return pkt;
        }

        /// <summary>
        /// Send ping packet.
        /// </summary>
        /// <returns>Ping packet.</returns>
        public static byte[] GetPingPacket()
        {
            byte[] pkt;
            StellarisPacket.TryCreatePacket(StellarisCommand.Ping, null, out pkt);
            return pkt;
        }

        /// <summary>
        /// Downloads incoming .bin data file. 
        /// After the "Download" command has been accepted, the data is sent using one or more “SendData” packets. 
        /// </summary>
        /// <param name="data">Data buffer. Size of the buffer cannot exceed 64 bytes.</param>
        /// <returns>Download packet.</returns>
        public static byte[] GetSendPacket(byte[] data)
        {
            byte[] pkt;
            StellarisPacket.TryCreatePacket(StellarisCommand.SendData, data, out pkt);
            return pkt;
        }
    }
}

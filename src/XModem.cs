using System;
using System.IO.Ports;
using System.IO;

namespace FlashProgrammer
{
    class XModem
    {
        /// <summary>
        /// Send file via xmodem, in blocks of 128 bytes or of 1024 bytes
        /// </summary>
        /// <param name="filebuff">Buffer with file content</param>
        /// <param name="port">Open com port</param>
        /// <param name="parent">Processor that receives status and progress</param>
        /// <param name="useChecksum">8-bit checksum (the receiver sent NAK), else CRC-16 ('C')</param>
        /// <param name="use1k">1024-byte blocks behind STX, else 128-byte blocks behind SOH</param>
        /// <returns>True when the receiver acknowledged every block and EOT</returns>
        public bool XModem_Send(byte[] filebuff, SerialPort port, IProcessor parent, bool useChecksum, bool use1k)
        {
            int blockSize = use1k ? 1024 : 128;
            // Each frame is SOH or STX, block number, inverted block number, the data, and a
            // 1-byte checksum or a 2-byte CRC.
            byte[] Buff = new byte[3 + blockSize + (useChecksum ? 1 : 2)];
            int blocks = (filebuff.Length + blockSize - 1) / blockSize;

            parent.Status = "Sending File";
            DateTime startTime = DateTime.Now;

            port.DiscardOutBuffer();
            try
            {
                // Block numbers start at 1 and are cast to a byte, so they wrap after 255.
                for (int x = 1; x < blocks + 1; x++)
                {
                    Buff[0] = (byte)(use1k ? 2 : 1);
                    Buff[1] = (byte)x;
                    Buff[2] = (byte)(~x);

                    // The last block is padded with 0x1A.
                    int BytesToSend = Math.Min(blockSize, filebuff.Length - (x - 1) * blockSize);
                    Array.Copy(filebuff, (x - 1) * blockSize, Buff, 3, BytesToSend);
                    for (int i = 3 + BytesToSend; i < 3 + blockSize; i++)
                        Buff[i] = 0x1A;

                    if (useChecksum)
                    {
                        // Arithmetic sum of the data bytes, low byte only.
                        byte sum = 0;
                        for (int i = 3; i < 3 + blockSize; i++)
                            sum += Buff[i];
                        Buff[3 + blockSize] = sum;
                    }
                    else
                    {
                        // CRC-16 of the data bytes, high byte first.
                        ushort crc = XModem1k.Xmodem_calc_CRC(Buff, 3, blockSize);
                        Buff[3 + blockSize] = (byte)(crc >> 8);
                        Buff[4 + blockSize] = (byte)crc;
                    }

                    if (!SendUntilAck(Buff, port, parent))
                        return false;

                    XModem1k.ShowProgress(parent, x, blocks, startTime);
                }

                // EOT after the last block, answered by ACK like a block.
                byte[] eot = { 4 };
                return SendUntilAck(eot, port, parent);
            }
            catch (IOException)
            {
                // Only IOException is caught; a read timeout propagates to the caller.
                return false;
            }
        }

        /// <summary>
        /// Writes the frame and reads the answer: ACK (0x06) ends with true, NAK (0x15) writes the
        /// same frame again, other bytes are passed over. A cleared Continue ends with false.
        /// </summary>
        private bool SendUntilAck(byte[] frame, SerialPort port, IProcessor parent)
        {
            while (parent.Continue)
            {
                port.Write(frame, 0, frame.Length);

                int answer;
                do
                {
                    answer = port.ReadByte();
                } while (answer != 0x06 && answer != 0x15 && parent.Continue);

                if (answer == 0x06)
                    return true;
            }
            return false;
        }
    }
}

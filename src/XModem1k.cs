/*
 * Sends a byte buffer over an already open serial port using XMODEM-1K with a CRC-16 check, and
 * reports progress to an IProcessor. Xmodem_1k_Send builds each 1029-byte frame, gets its checksum
 * from Xmodem_calc_CRC and calls ShowProgress after every ACK or NAK it reads. The parent's
 * Continue flag is polled before each frame and while waiting for replies, so clearing it
 * elsewhere makes the send return false.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.IO;
using System.Threading;

namespace FlashProgrammer
{
    class XModem1k
    {
        /// <summary>
        /// Send file via xmodem 1k
        /// </summary>
        /// <param name="filebuff">Buffer with file content</param>
        /// <param name="port">Open com port</param>
        /// <param name="parent">Processor that receives status and progress</param>
        /// <returns></returns>
        public bool Xmodem_1k_Send(byte[] filebuff, SerialPort port, IProcessor parent)
        {
            // Frame layout: STX, block number, its one's complement, 1024 data bytes, then the CRC
            // high and low bytes.
            byte[] Buff = new byte[1024 + 5];
            int x, blocks;
            int num_bytes = filebuff.Length;
            int bytesSent = 0;

            // Rounds up to whole blocks, e.g. 1500 bytes gives 2 blocks; an empty buffer gives 0
            // blocks, so only the EOT is sent.
            if ((filebuff.Length % 1024) > 0)
                blocks = (num_bytes / 1024) + 1;
            else
                blocks = (num_bytes / 1024);

            //File transmission in 1024 bytes blocks for xmodem 1k
            parent.Status = "Sending File";
            int BytesToSend = 0;
            DateTime startTime = DateTime.Now;

            port.DiscardOutBuffer();
            try
            {
                // Block numbers start at 1; the byte casts below wrap them modulo 256.
                for (x = 1; x < blocks + 1; x++)
                {
                    ushort crc;
                    bool NeedsFrameResend;
                    
                    //Clear Frame every time
                    for (int j = 0; j < Buff.Length; j++)
                        Buff[j] = 0;

                    //End if button was pressed
                    if (!parent.Continue)
                        return false;

                    //Transfer type selection (STX)
                    Buff[0] = 2;

                    //Frame number
                    Buff[1] = ((byte)(x));

                    //Frame number check
                    Buff[2] = ((byte)(~x));

                    //Data fill in the frame
                    BytesToSend = Math.Min(1024, (filebuff.Length - bytesSent));
                    Array.Copy(filebuff, bytesSent, Buff, 3, BytesToSend);
                    bytesSent = bytesSent + BytesToSend;

                    //In case last frame and file need less data then frame can hold
                    if (BytesToSend < 1024)
                    {
                        // This counts one byte past the data field, e.g. 476 data bytes pad
                        // indices 479 to 1027, but index 1027 is then overwritten by the CRC high
                        // byte.
                        int partleft = 1024 - BytesToSend + 1;
                        for (int i = 0; i < partleft; i++)
                            Buff[3 + BytesToSend + i] = 0x1A;
                    }

                    // The CRC covers only the 1024 data bytes and is stored most significant byte
                    // first.
                    crc = Xmodem_calc_CRC(Buff, 3, 1024);
                    Buff[1027] = (byte)((crc & 0xFF00) >> 8);
                    Buff[1028] = (byte)(crc & 0xFF);

                    NeedsFrameResend = true;
                    // The same frame is rewritten after each NAK until it is ACKed or Continue is
                    // cleared.
                    while (NeedsFrameResend && parent.Continue)
                    {
                        port.Write(Buff, 0, Buff.Length);

                        byte[] reply;
                        bool acked = false;
                        NeedsFrameResend = false;

                        //Wait for response
                        do
                        {
                            reply = new byte[20];
                            // Only the first byte of each read is checked; any other value leaves
                            // the loop waiting for another read.
                            port.Read(reply, 0, 20);
                            // ACK
                            if (reply[0] == 6)
                                acked = true;

                            // NAK
                            if (reply[0] == 0x15)
                                NeedsFrameResend = true;
                        } while (!acked && (!NeedsFrameResend) && parent.Continue);

                        // This also runs after a NAK, so progress can be reported before the block
                        // has been accepted.
                        ShowProgress(parent, x, blocks, startTime);
                    }
                }

                //After last block, must send eot but only if was succesful
                if (parent.Continue == true)
                {
                    // No reply to the EOT is read; the pauses before and after it are fixed.
                    Thread.Sleep(1000);
                    // EOT
                    byte[] eot = { 4 };
                    port.Write(eot, 0, 1);
                    Thread.Sleep(50);
                }
                else
                    return false;
            }
            catch (IOException)
            {
                // Only IOException is caught here; other exceptions from the port reach the
                // caller.
                return false;
            }


            return true;
        }

        /// <summary>
        /// Sets Progress, TimeLeftStr and Status on parent after block x of blocks was answered.
        /// </summary>
        internal static void ShowProgress(IProcessor parent, int x, int blocks, DateTime startTime)
        {
            // Progress is the fraction of answered blocks times 100, e.g. block 4 of 10 gives 40.
            parent.Progress = 100.0 / blocks * x;

            // Calculate left time
            TimeSpan elapsed = DateTime.Now - startTime;
            TimeSpan timePerBlock = TimeSpan.FromMilliseconds(elapsed.TotalMilliseconds / x);
            // The remaining time counts one block more than remain: 10 blocks, x 4, 8 s elapsed
            // gives 2 s per block and 7 blocks, shown as 00:00:14.
            TimeSpan leftTime = TimeSpan.FromMilliseconds((blocks + 1 - x) * timePerBlock.TotalMilliseconds);
            string status = "Sending File";
            for (int i = 0; i < 3; i++)
            {
                // Zero to three dots cycle every 12 blocks, padded with spaces to a fixed width; x
                // 7 gives two dots and one space.
                if (i < (x % 12) / 3)
                    status += ".";
                else
                    status += " ";
            }

            parent.TimeLeftStr = leftTime.Hours.ToString("D2") + ":" + leftTime.Minutes.ToString("D2") + ":" + leftTime.Seconds.ToString("D2");
            parent.Status = status;
        }

        /// <summary>
        /// Bitwise CRC-16 with polynomial 0x1021 and initial value 0, processing the most
        /// significant bit of each byte first.
        /// </summary>
        internal static ushort Xmodem_calc_CRC(byte[] buffer, int offset, int count)
        {
            ushort crc = 0;
            for (int i = offset; i < offset + count; ++i)
            {
                crc ^= (ushort)(buffer[i] << 8);
                for (int j = 0; j < 0x8; ++j)
                {
                    if ((crc & 0x8000) > 0)
                    {
                        crc = (ushort)((crc << 1) ^ 0x1021);
                    }
                    else
                    {
                        crc <<= 1;
                    }
                }
            }
            return crc;
        }
    }
}

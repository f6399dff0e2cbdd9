/*
 * Tests the XModem and XModem1k senders over a SerialPair. A background task plays the receiver:
 * it captures every frame and answers each with a byte chosen by the frame's number, while the
 * sender runs on the test thread. Once the transfer ends, the captured frames are checked for
 * header, block number and checksum or CRC. Their data is compared with the file padded to whole
 * blocks with 0x1A. NAKing the first frame tests resending, and clearing Continue tests that the
 * sender stops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using FlashProgrammer;
using Xunit;

namespace FlashProgrammer.Tests
{
    public class XModemTests
    {
        private const byte SOH = 0x01, STX = 0x02, EOT = 0x04, ACK = 0x06, NAK = 0x15;

        /// <summary>
        /// Plays the receiver: reads frames until EOT, which it answers with ACK, or until a read
        /// times out. answer(n) is the answer to the nth frame.
        /// </summary>
        private static Task<List<byte[]>> Receive(SerialPair pair, bool useChecksum, Func<int, byte> answer)
        {
            // The receiver runs on the thread pool, so it reads while the blocking send call runs
            // on the test thread.
            return Task.Run(() =>
            {
                List<byte[]> frames = new List<byte[]>();
                try
                {
                    while (true)
                    {
                        // The first byte decides the frame: EOT ends the transfer, STX means a
                        // 1024-byte block, and anything else is read as a 128-byte block.
                        byte head = pair.ReadReceiver(1)[0];
                        if (head == EOT)
                        {
                            pair.Receiver.Write(new[] { ACK }, 0, 1);
                            frames.Add(new[] { head });
                            return frames;
                        }
                        int size = head == STX ? 1024 : 128;
                        // After the header come the block number, its inverse, the data and 1 or 2
                        // check bytes; in CRC mode with SOH that is 2 + 128 + 2 = 132 bytes.
                        frames.Add(new[] { head }.Concat(pair.ReadReceiver(2 + size + (useChecksum ? 1 : 2))).ToArray());
                        // frames.Count is the 1-based number of the frame just read, so answer(1)
                        // answers the first frame; a NAKed frame and its resend both stay in the
                        // list.
                        pair.Receiver.Write(new[] { answer(frames.Count) }, 0, 1);
                    }
                }
                catch (TimeoutException)
                {
                    // A timeout returns the frames captured so far instead of failing the task;
                    // the Continue test relies on this.
                    return frames;
                }
            });
        }

        /// <summary>
        /// Checks each frame's header, block number (from 1, as a byte) and checksum or CRC, and
        /// returns the data that the frames carry.
        /// </summary>
        private static byte[] Rebuild(IEnumerable<byte[]> frames, byte head, bool useChecksum)
        {
            List<byte> data = new List<byte>();
            int block = 1;
            foreach (byte[] frame in frames)
            {
                int size = head == STX ? 1024 : 128;
                Assert.Equal(head, frame[0]);
                // Block numbers are compared as bytes, so block 256 expects 0 and block 257
                // expects 1.
                Assert.Equal((byte)block, frame[1]);
                Assert.Equal((byte)~block, frame[2]);
                if (useChecksum)
                {
                    // The int sum cast to byte keeps its low byte, which matches the sender's
                    // wrapping byte sum.
                    Assert.Equal((byte)frame.Skip(3).Take(size).Sum(b => b), frame[3 + size]);
                }
                else
                {
                    ushort crc = XModem1k.Xmodem_calc_CRC(frame, 3, size);
                    // The CRC is sent high byte first and must be the frame's last two bytes.
                    Assert.Equal(new[] { (byte)(crc >> 8), (byte)crc }, frame.Skip(3 + size));
                }
                data.AddRange(frame.Skip(3).Take(size));
                block++;
            }
            return data.ToArray();
        }

        private static byte[] Padded(byte[] file, int blockSize)
        {
            // The block count rounds up; for example, 1500 bytes in 1024-byte blocks gives 2
            // blocks plus 548 bytes of 0x1A.
            int blocks = (file.Length + blockSize - 1) / blockSize;
            return file.Concat(Enumerable.Repeat((byte)0x1A, blocks * blockSize - file.Length)).ToArray();
        }

        // ProcessorEth3's upload: 128-byte blocks in the mode the receiver's start signal chose.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task XModemSendRebuildsTheFileAndResendsANakedBlock(bool useChecksum)
        {
            // CRC-16 with polynomial 0x1021 and initial 0: the standard check value.
            Assert.Equal(0x31C3, XModem1k.Xmodem_calc_CRC(Encoding.ASCII.GetBytes("123456789"), 0, 9));

            // 257 blocks, so the block number wraps past 255.
            byte[] file = new byte[256 * 128 + 100];
            // The fixed seed makes the data the same on every run.
            new Random(7).NextBytes(file);

            using (SerialPair pair = new SerialPair())
            {
                TestProcessor parent = new TestProcessor();
                Task<List<byte[]>> receiver = Receive(pair, useChecksum, n => n == 1 ? NAK : ACK);

                Assert.True(new XModem().XModem_Send(file, pair.Sender, parent, useChecksum, false));
                List<byte[]> frames = await receiver;

                // frames[0] is the NAKed copy of block 1, and frames[1] is its identical resend.
                Assert.Equal(frames[0], frames[1]);
                Assert.Equal(new[] { EOT }, frames.Last());
                // Skip(1) drops the NAKed copy and SkipLast(1) drops the EOT; 256 × 128 + 100
                // bytes gives 257 blocks.
                Assert.Equal(Padded(file, 128), Rebuild(frames.Skip(1).SkipLast(1), SOH, useChecksum));
                Assert.Equal(100, parent.Progress);
            }
        }

        // A Stop clears Continue: the transfer ends with false, and the NAKed block is not sent again.
        [Fact]
        public async Task XModemSendEndsWhenContinueIsCleared()
        {
            using (SerialPair pair = new SerialPair())
            {
                // A 1 s timeout ends the receiver soon after the sender stops writing.
                pair.Receiver.ReadTimeout = 1000;
                TestProcessor parent = new TestProcessor();
                // Continue is cleared before NAK is returned, so once the sender reads the NAK its
                // loop ends with false and writes nothing more. Only 1 of the 3 blocks of 300
                // bytes is sent.
                Task<List<byte[]>> receiver = Receive(pair, false, n => { parent.Continue = false; return NAK; });

                Assert.False(new XModem().XModem_Send(new byte[300], pair.Sender, parent, false, false));
                Assert.Single(await receiver);
            }
        }

        [Fact]
        public async Task Xmodem1kSendResendsANakedFrame()
        {
            // 1500 bytes gives two 1024-byte blocks, so the frames are the NAKed block 1, its
            // resend, block 2 and EOT, 4 in all.
            byte[] file = new byte[1500];
            new Random(3).NextBytes(file);

            using (SerialPair pair = new SerialPair())
            {
                Task<List<byte[]>> receiver = Receive(pair, false, n => n == 1 ? NAK : ACK);

                Assert.True(new XModem1k().Xmodem_1k_Send(file, pair.Sender, new TestProcessor()));
                List<byte[]> frames = await receiver;

                Assert.Equal(4, frames.Count);
                Assert.Equal(frames[0], frames[1]);
                Assert.Equal(new[] { EOT }, frames[3]);
                // Take(2) keeps the resend and block 2 and leaves out the EOT, whose frames are
                // checked as STX frames with a CRC.
                Assert.Equal(Padded(file, 1024), Rebuild(frames.Skip(1).Take(2), STX, false));
            }
        }
    }
}

/*
 * Checks frame building and the receive queue without any device: image records, routing and
 * tunnelling memory-write frames, splitting data into write frames, and filtering queued frames by
 * address. Expected frames are concatenated from their fields so each part can be read off.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using KnxCommunication;
using Xunit;

namespace KnxCommunication.Tests
{
    public class FrameTests
    {
        [Fact]
        public void ImageToByteGivesIndexedRecordsAndAClosingRecord()
        {
            // 8 x 12 pixels: one band of 12 bytes, one full record and a last one holding 4.
            Bitmap image = new Bitmap(8, 12);
            using (Graphics g = Graphics.FromImage(image))
            {
                g.Clear(Color.White);
            }
            image.SetPixel(0, 0, Color.Black);
            image.SetPixel(7, 11, Color.Black);

            byte[] records = ImageConvert.ImageToByte(0x0102, image, 8, 12);

            // Pixel (0,0) sets the top bit of the first band byte (0x80), and pixel (7,11) sets
            // the low bit of the twelfth. The second record holds band bytes 8 to 11 followed by
            // zeros, so 0x01 is its fourth data byte.
            Assert.Equal(new byte[] { 0x01, 0x02, 0x00, 0x00, 0x80, 0, 0, 0, 0, 0, 0, 0,
                                      0x01, 0x02, 0xFF, 0xF4, 0, 0, 0, 0x01, 0, 0, 0, 0 }, records);
        }

        [Fact]
        public void RoutingMemoryWriteCarriesAddressesSequenceAndData()
        {
            // TPCI 4E is 0x40 plus sequence 3 shifted left two (0x0C) plus 0x02 from the write
            // code, and 84 holds count 4. Length 0x17 is 6 + 8 + 1 + 8 bytes.
            string frame = new Send().SendWriteMemory(0x1001, 0x1101, 3, 0x0100, 4, "11223344");

            // header, cEMI (L_Data.ind 29, ctrl 80 60, source, destination), length 7,
            // T_Data_Connected seq 3 + A_Memory_Write count 4, start address, data
            Assert.Equal("061005300017" + "290080601001" + "1101" + "074E84" + "0100" + "11223344", frame);
        }

        [Fact]
        public void TunnellingMemoryWriteCarriesChannelAndSequence()
        {
            Send.ChannelID = 0x07;
            string frame = new Send().SendWriteMemoryWithTunnling(0x1001, 0x1101, 0, 0x0000, 2, "ABCD", 5);

            Assert.Equal("061004200019" + "04070500" + "110080601001" + "1101" + "054282" + "0000" + "ABCD", frame);
        }

        [Fact]
        public void GetWriteNumSplitsIntoBlocksOfTwelve()
        {
            string data = new string('A', 60);
            List<string> frames = new Send().GetWriteNum(0x1001, 0x1101, 30, 0x0000, data);

            Assert.Equal(3, frames.Count);
            // count octet after the TPCI, sequence 0, 1, 2 in the TPCI
            Assert.Equal("0F428C", frames[0].Substring(28, 6));
            Assert.Equal("0F468C", frames[1].Substring(28, 6));
            Assert.Equal("094A86", frames[2].Substring(28, 6));
            Assert.EndsWith("0000" + new string('A', 12), frames[2]);
        }

        [Fact]
        public void ReceiveKeepsTheMatchingFrameAndDropsOthers()
        {
            byte[] other = GlobalClass.HexToByte("06 10 05 30 00 10 29 00 80 60 11 02 10 01 00 C2");
            byte[] match = GlobalClass.HexToByte("06 10 05 30 00 10 29 00 80 60 11 01 10 01 00 C6");
            UDPReceive.ClearQueueData();
            UDPReceive.OnReceive(other);
            UDPReceive.OnReceive(match);

            byte[] data = null;
            // Skips the frame from 11 02 and takes the one from 11 01 to 10 01.
            Assert.True(UDPReceive.Receive(ref data, 300, 0x1001, 0x1101));
            Assert.Same(match, data);

            UDPReceive.OnReceive(other);
            Assert.False(UDPReceive.Receive(ref data, 100, 0x1001, 0x1101));

            // frames the receiving thread queues while the download takes them all arrive
            ManualResetEvent started = new ManualResetEvent(false);
            Thread receiving = new Thread(() =>
            {
                for (int i = 0; i < 1000000; i++)
                {
                    UDPReceive.OnReceive(match);
                    if (i == 0)
                        started.Set();
                }
            });
            receiving.Start();
            started.WaitOne();
            int taken = 0;
            while (UDPReceive.Receive(ref data, 300, 0x1001, 0x1101))
                taken++;
            // Receive keeps returning frames until the queue stays empty for its wait, so all
            // million frames are counted.
            Assert.Equal(1000000, taken);
        }
    }
}

/*
 * Pins down the byte layouts the driver and module exchange. These are the big-endian and swapped
 * conversions in ChngType, the field offsets of the Usb2Struct and ModuleComm records, and the
 * header that reads little-endian and writes big-endian. The ImageBuffer ring is checked for slot
 * bounds and wrap-around reads. Values pass through Wire, so a comparison sees only the low byte
 * of each char, as on the pipe. The assembly attribute turns off test parallelization, so the
 * module-session tests in the other files also run one at a time.
 */
using System;
using System.Linq;
using CALMELIO;
using ModuleComm;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class LayoutTests
    {
        // What the pipe carries: SentCommand and the reads keep one byte per char.
        static char[] Wire(char[] data)
        {
            // Cuts each char to its low byte, so high bits from sign or wider values don't take
            // part in a comparison.
            return Array.ConvertAll(data, c => (char)(byte)c);
        }

        [Fact]
        public void ChngTypeBigEndianAndSwappedOrders()
        {
            Assert.Equal(0x12345678UL, ChngType.AryCharToLong(new char[] { (char)0x12, (char)0x34, (char)0x56, (char)0x78 }));
            Assert.Equal(0x1234, ChngType.AryCharToShort(new char[] { (char)0x12, (char)0x34 }));
            Assert.Equal(new char[] { (char)0x12, (char)0x34, (char)0x56, (char)0x78 }, ChngType.LongToAryChar(0x12345678UL));
            Assert.Equal(new char[] { (char)0x12, (char)0x34 }, ChngType.ShortToAryChar(0x1234));
            // A ulong becomes four chars and a ushort two, high byte first: 0x1234 gives 00 00 12
            // 34, and 0xFF gives 00 FF.
            Assert.Equal(new char[] { '\0', '\0', (char)0x12, (char)0x34, '\0', (char)0xFF }, ChngType.AryLongToAryChar(new ulong[] { 0x1234 }, 1).Concat(ChngType.AryShortToAryChar(new ushort[] { 0xFF }, 1)).ToArray());
            Assert.Equal(new ushort[] { 0x0102, 0x0304 }, ChngType.AryCharToAryShort(new char[] { (char)1, (char)2, (char)3, (char)4 }, 2));

            Assert.Equal(0x1234, ChngType.AryCharToShortWithSwap(new char[] { (char)0x34, (char)0x12 }));
            Assert.Equal(0x12345678UL, ChngType.AryCharToLongWithSwap(new char[] { (char)0x78, (char)0x56, (char)0x34, (char)0x12 }));
            // Compared after Wire, so only the low byte of each char has to match.
            Assert.Equal(new char[] { (char)0x34, (char)0x12 }, Wire(ChngType.ShortToAryCharWithSwap(0x1234)));
        }

        [Fact]
        public void ChngTypeDoubleRoundTripsBigEndian()
        {
            // 1.0 as IEEE 754 is 0x3FF0000000000000, laid out high byte first.
            Assert.Equal(new char[] { (char)0x3F, (char)0xF0, '\0', '\0', '\0', '\0', '\0', '\0' }, ChngType.DoubleToAryChar(1.0));
            // The values take in zero, a negative, a tiny value and double.MaxValue, and each must
            // round-trip exactly.
            foreach (double d in new[] { 0.0, -273.15, 5000.0, 1e-9, double.MaxValue })
            {
                Assert.Equal(d, ChngType.AryCharToDouble(ChngType.DoubleToAryChar(d)));
            }
        }

        [Fact]
        public void Usb2StructRecordsKeepTheirOffsets()
        {
            // Six 32-char strings in order: vender at 0, product 32, serial 64, firmware 96,
            // driver 128, library 160 to 191.
            Assert.Equal(192, Usb2Struct.CModuleInformation.GetSize());
            var info = new Usb2Struct.CModuleInformation { vender = new string('v', 32), product = new string('p', 32), serial = new string('s', 32), firmware = "1.05".PadRight(32), driver = new string('d', 32), library = new string('l', 32) };
            char[] buf = new char[192];
            info.GetArrayChar(ref buf);
            Assert.Equal('p', buf[32]);
            Assert.Equal('1', buf[96]);
            Assert.Equal('l', buf[191]);
            var back = new Usb2Struct.CModuleInformation();
            back.SetArrayChar(buf);
            Assert.Equal(info.firmware, back.firmware);
            Assert.Equal(info.library, back.library);

            Assert.Equal(24, Usb2Struct.CSpectroInformation.GetSize());
            // Unit takes the first 8 chars, and sensor starts at 8.
            var spectro = new Usb2Struct.CSpectroInformation { unit = "F3".PadRight(8), sensor = "S".PadRight(16) };
            buf = new char[24];
            spectro.GetArrayChar(ref buf);
            Assert.Equal('S', buf[8]);

            Assert.Equal(24, Usb2Struct.CModuleProperty.GetSize());
            var prop = new Usb2Struct.CModuleProperty { pixel = 1024, resolution = 16, triggerpolarity = 3 };
            buf = new char[24];
            prop.GetArrayChar(ref buf);
            buf = Wire(buf);
            // Byte 2 holds 0x04, the high byte of pixel 1024 = 0x0400.
            Assert.Equal((char)4, buf[2]);
            var propBack = new Usb2Struct.CModuleProperty();
            propBack.SetArrayChar(buf);
            Assert.Equal(1024, propBack.pixel);
            Assert.Equal(16, propBack.resolution);
            Assert.Equal(3, propBack.triggerpolarity);

            Assert.Equal(48, Usb2Struct.CExposureProperty.GetSize());
            var exp = new Usb2Struct.CExposureProperty { lowertime = 10, uppertime = 1e7, cyclestep = 0.5 };
            buf = new char[48];
            exp.GetArrayChar(ref buf);
            var expBack = new Usb2Struct.CExposureProperty();
            // The doubles must survive being cut to one byte per char.
            expBack.SetArrayChar(Wire(buf));
            Assert.Equal(1e7, expBack.uppertime);
            Assert.Equal(0.5, expBack.cyclestep);

            Assert.Equal(8, Usb2Struct.CWaveLengthProperty.GetSize());
            Assert.Equal(24, Usb2Struct.CCoolingProperty.GetSize());
            Assert.Equal(220, Usb2Struct.Reserved.GetSize());
        }

        [Fact]
        public void HeaderInfoReadsLittleEndianFields()
        {
            Assert.Equal(512, Usb2Struct.HeaderInfo.GetSize());
            char[] raw = new char[512];
            // x is read little-endian from bytes 2 and 3, so 0x00, 0x04 gives 0x0400 = 1024.
            raw[2] = (char)0x00; raw[3] = (char)0x04;   // x = 1024
            raw[4] = (char)0x01;                         // y = 1
            raw[68] = (char)0x02;                        // transmit = 2
            raw[112] = (char)0x01;                       // data[0] = 1
            // data[1] starts at 116; putting 1 in its fourth byte gives 0x01000000 little-endian.
            raw[116 + 3] = (char)0x01;                   // data[1] = 0x01000000
            var info = new Usb2Struct.HeaderInfo();
            info.SetArrayChar(raw);
            Assert.Equal(1UL, info.data[0]);
            Assert.Equal(0x01000000UL, info.data[1]);
            Assert.Equal(0UL, info.data[2]);

            char[] stored = new char[512];
            info.GetArrayChar(ref stored);
            // Written back big-endian at the same offsets, as CamDevice.GetImageHeader reads it.
            Assert.Equal(new ushort[] { 0, 1024, 1 }, ChngType.AryCharToAryShort(stored, 3));
            // transmit = 2 sits at 68 as a big-endian short, so its low byte is at 69.
            Assert.Equal((char)2, stored[69]);
        }

        [Fact]
        public void ModuleCommRecordsKeepTheirOffsets()
        {
            var comm = new CAMERA_COMM_FORMAT { dwCommand = (uint)COMMAND.USB2_SET_GAIN, dwLen = 3, byData = new char[] { 'a', 'b', 'c' } };
            char[] buf = new char[11];
            comm.GetArrayChar(buf);
            // A 4-byte big-endian command code (37 for USB2_SET_GAIN here), then a 4-byte
            // big-endian length of 3, then the data chars.
            Assert.Equal(new char[] { '\0', '\0', '\0', (char)37, '\0', '\0', '\0', (char)3, 'a', 'b', 'c' }, Wire(buf));

            Assert.Equal(6, CAMERA_READOUT_TIME.GetSize());
            var time = new CAMERA_READOUT_TIME();
            // Three big-endian shorts: status 0x0480, then the low and high time words.
            time.SetArrayChar(new char[] { (char)0x04, (char)0x80, '\0', (char)1, '\0', (char)2 });
            Assert.Equal(0x0480, time.wSTATUS);
            Assert.Equal(1, time.wTimeL);
            Assert.Equal(2, time.wTimeH);

            Assert.Equal(12, CAMERA_BINNING.GetSize());
            var bin = new CAMERA_BINNING { wBinX = 2, wBinY = 1, wPosX = 0x0102, wPosY = 0, wSizeX = 512, wSizeY = 1 };
            buf = new char[12];
            bin.GetArrayChar(ref buf);
            buf = Wire(buf);
            // Six shorts high byte first: wPosX = 0x0102 fills bytes 4 and 5.
            Assert.Equal((char)1, buf[4]);
            Assert.Equal((char)2, buf[5]);
            var binBack = new CAMERA_BINNING();
            binBack.SetArrayChar(buf);
            Assert.Equal(0x0102, binBack.wPosX);
            Assert.Equal(512, binBack.wSizeX);
            Assert.Equal(1, binBack.wSizeY);
        }

        [Fact]
        public void ImageBufferRingKeepsSlotsAndWraps()
        {
            var ring = new ImageBuffer();
            char[] frame = { (char)0x34, (char)0x12, (char)0x78, (char)0x56 };   // two pixels, little-endian
            // Before AlocBuffer there are no slots, so storing and reading both fail.
            Assert.False(ring.SetData(0, 0, (char[])frame.Clone(), 2, 7));
            Assert.False(ring.GetData(0, 1, new char[4], 2, new ulong[1], 1));

            // The image size is set to 2 pixels, matching the 4-byte frames below.
            ring.m_nImageDataSize = 2;
            Assert.True(ring.AlocBuffer(3, 1));
            // A count of 0 is refused and keeps the 3 slots already allocated.
            Assert.False(ring.AlocBuffer(0, 1));
            Assert.Equal(3u, ring.m_nBufferCount);
            for (uint slot = 0; slot < 3; slot++)
            {
                // Two little-endian pixels per slot: slot s gives 0x000s and 0x1s00.
                char[] f = { (char)slot, (char)0, (char)0, (char)(0x10 + slot) };
                Assert.True(ring.SetData(slot, 0, f, 2, 100 + slot));
                char[] h = new char[512];
                h[0] = (char)(0x40 + slot);
                Assert.True(ring.SetHeader(slot, h, 512));
            }
            // Slot 3 is past the 3 slots, for data and for headers.
            Assert.False(ring.SetData(3, 0, (char[])frame.Clone(), 2, 0));
            Assert.False(ring.SetHeader(3, new char[512], 512));

            // Slot 2 then slot 0: the read wraps at the buffer count; data is stored big-endian.
            char[] two = new char[8];
            ulong[] time = new ulong[1];
            Assert.True(ring.GetData(2, 1, two, 2, time, 2));
            // Slot 2 gives 0x0002 and 0x1200, and slot 0 gives 0x0000 and 0x1000, so the
            // little-endian input comes back as big-endian shorts.
            Assert.Equal(new ushort[] { 0x0002, 0x1200, 0x0000, 0x1000 }, ChngType.AryCharToAryShort(two, 4));
            // time[0] ends as 100, the timestamp given to slot 0.
            Assert.Equal(100UL, time[0]);
            char[] headers = new char[1024];
            Assert.True(ring.GetHeader(2, headers, 512, 2));
            Assert.Equal((char)0x42, headers[0]);
            // The headers come in the same order: slot 2's 0x42, then slot 0's 0x40 at 512.
            Assert.Equal((char)0x40, headers[512]);

            // A read that starts outside the ring, or asks for more images (4) than there are
            // slots (3), fails.
            Assert.False(ring.GetData(3, 1, two, 2, time, 1));
            Assert.False(ring.GetData(0, 1, new char[16], 2, time, 4));
            Assert.True(ring.ReleaseBuffer());
            // After ReleaseBuffer no slot can be read.
            Assert.False(ring.GetHeader(0, headers, 512, 1));
        }
    }
}

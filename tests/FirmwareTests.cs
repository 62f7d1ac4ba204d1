/*
 * Builds Motorola S-record files on disk and checks how SformatFile loads them into an image and
 * checks a word sum, then drives firmware downloads through a live module session. SFile.Record
 * makes one record line. SFile.Firmware puts a version record and a 256-byte code block in a temp
 * file, and the driver tests feed that path to USB2_downloadFirmware. The progress test instead
 * sends the ROM and writer commands one by one through the CamDevice that the fixture digs out. It
 * then reads how GetFirmUpStatus maps the module's reports to percentages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CALMELIO;
using ModuleComm;
using Xunit;

namespace Tests
{
    // S-record files written by the tests themselves.
    static class SFile
    {
        /// <summary>
        /// Returns one record as text: "S", the type, then hex for the count byte, the address
        /// bytes high byte first, the data and the checksum. For example, type '1' at 0x0010 with
        /// data 12 34 gives count 2+2+1 = 5 and byte sum 0x5B, so the checksum is 0xA4.
        /// </summary>
        public static string Record(char type, uint address, byte[] data)
        {
            // Type '1' has a 16-bit address and '2' a 24-bit one; every other type char gets 32
            // bits.
            int addressBytes = type == '1' ? 2 : type == '2' ? 3 : 4;
            // The count byte covers the address, the data and the checksum byte, but not itself.
            var bytes = new List<byte> { (byte)(data.Length + addressBytes + 1) };
            for (int i = addressBytes - 1; i >= 0; i--)
            {
                bytes.Add((byte)(address >> (8 * i)));
            }
            bytes.AddRange(data);
            // The checksum is the low byte of the ones' complement of the sum of the count,
            // address and data bytes.
            bytes.Add((byte)~bytes.Sum(b => b));
            return "S" + type + string.Concat(bytes.Select(b => b.ToString("X2")));
        }

        // Firmware with version major.minor at 0x10172 and 256 bytes at 0x30000, whose sum
        // word at 0x300FE makes 0x30000..0x7FFFF add up to 0xFFFF unless badSum is set.
        public static string Firmware(int major, int minor, bool badSum = false)
        {
            byte[] code = Enumerable.Range(0, 256).Select(i => (byte)(i * 7)).ToArray();
            // Sums big-endian 16-bit words over the whole range, with ushort wrap-around, as the
            // image would hold them after loading.
            ushort sum = 0;
            for (uint address = 0x30000; address < 0x80000; address += 2)
            {
                // Only words below 0x300FE come from the code bytes. The sum-word slot and
                // everything past the code count as 0xFFFF fill.
                bool inCode = address < 0x30100 && address < 0x300FE;
                sum += inCode ? (ushort)(code[address - 0x30000] << 8 | code[address - 0x30000 + 1]) : (ushort)0xFFFF;
            }
            // The sum word replaces one 0xFFFF word of the fill.
            ushort word = (ushort)(0xFFFF - (ushort)(sum - 0xFFFF) + (badSum ? 1 : 0));
            code[254] = (byte)(word >> 8);
            code[255] = (byte)word;

            string path = Path.Combine(Path.GetTempPath(), "firmware-" + Guid.NewGuid() + ".mot");
            // The version record starts at 0x10170 with two zero bytes, so major lands at 0x10172
            // and minor at 0x10173.
            var lines = new List<string> { "S0030000FC", Record('2', 0x10170, new byte[] { 0, 0, (byte)major, (byte)minor }) };
            // Four S3 records of 64 bytes each cover the 256 code bytes.
            for (int i = 0; i < 256; i += 64)
            {
                lines.Add(Record('3', 0x30000 + (uint)i, code.Skip(i).Take(64).ToArray()));
            }
            lines.Add("S804000000FB");
            File.WriteAllLines(path, lines);
            return path;
        }
    }

    public class SformatFileTests
    {
        [Fact]
        public void ReadsRecordsIntoTheBlankImage()
        {
            // The mixed lines test three address widths, a line that is not a record, and a blank
            // line.
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, new[] {
                SFile.Record('1', 0x0010, new byte[] { 0x12, 0x34 }),
                "garbage",
                SFile.Record('2', 0x10172, new byte[] { 3, 9 }),
                SFile.Record('3', 0x00070000, new byte[] { 0xAB }),
                "",
                SFile.Record('1', 0x0020, new byte[] { 0x55 }) });
            var file = new SformatFile();
            Assert.True(file.ReadSfile(path, 0x80000));
            // 5 bytes is 2 + 2 + 1 from the three records before the blank line, so the 0x55
            // record after it is not loaded.
            Assert.Equal(5u, file.GetDataSize());

            long major = 0, minor = 0;
            Assert.True(file.GetFirmVersion(0x10172, ref major, ref minor));
            Assert.Equal(new long[] { 3, 9 }, new[] { major, minor });
            Assert.True(file.GetFirmVersion(0x10, ref major, ref minor));
            Assert.Equal(new long[] { 0x12, 0x34 }, new[] { major, minor });
            Assert.True(file.GetFirmVersion(0x20, ref major, ref minor));   // after the blank line
            // Bytes that no record wrote keep the image's blank value 0xFF.
            Assert.Equal(new long[] { 0xFF, 0xFF }, new[] { major, minor });
            Assert.True(file.GetFirmVersion(0x70000, ref major, ref minor));
            Assert.Equal(new long[] { 0xAB, 0xFF }, new[] { major, minor });
            Assert.False(file.ReadSfile(path + ".missing", 0x80000));
        }

        [Fact]
        public void ChecksTheSumOfARange()
        {
            var file = new SformatFile();
            Assert.True(file.ReadSfile(SFile.Firmware(2, 0), 0x80000));
            Assert.True(file.CheckFileSum(0x30000, 0x7FFFF));
            // Starting at 0x20000 adds 0x8000 fill words of 0xFFFF. Under the helper's word sum
            // that adds 0x8000 mod 0x10000 and leaves 0x7FFF.
            Assert.False(file.CheckFileSum(0x20000, 0x7FFFF));
            // The image was read with size 0x80000, so an end of 0x80001 is refused.
            Assert.False(file.CheckFileSum(0x30000, 0x80001));              // past the image
            Assert.True(file.ReadSfile(SFile.Firmware(2, 0, badSum: true), 0x80000));
            Assert.False(file.CheckFileSum(0x30000, 0x7FFFF));
        }
    }

    public class FirmwareTests : ModuleFixture
    {
        /// <summary>
        /// Parses the module's firmware string, with 0xFF padding trimmed, into numbers split on
        /// '.'; for example "1.05" gives { 1, 5 }.
        /// </summary>
        long[] Firmware()
        {
            var info = new Usb2Struct.CModuleInformation();
            Assert.Equal(Ok, driver.USB2_getModuleInformation(Id, ref info));
            return info.firmware.TrimEnd('\u00FF').Split('.').Select(long.Parse).ToArray();
        }

        [Fact]
        public void DownloadANewerFirmware()
        {
            long[] before = Firmware();
            // One major version above the module's, so the download is accepted.
            string path = SFile.Firmware((int)before[0] + 1, 2);

            // Other calls are refused while the download runs, opening another module too.
            long during = Ok, opening = Ok;
            var other = new Thread(() =>
            {
                var info = new Usb2Struct.CModuleInformation();
                // Polls every 5 ms, up to 2000 times, until a call sees DCMERR_FIRMUPDATE. It then
                // tries to open module 1 while the download still runs.
                for (int i = 0; i < 2000 && during != (long)ERROR.DCMERR_FIRMUPDATE; i++)
                {
                    Thread.Sleep(5);
                    during = driver.USB2_getModuleInformation(Id, ref info);
                }
                opening = driver.USB2_open(1);
            });
            other.Start();
            Assert.Equal(Ok, driver.USB2_downloadFirmware(Id, path, 0));
            other.Join();
            Is(ERROR.DCMERR_FIRMUPDATE, during);
            Is(ERROR.DCMERR_FIRMUPDATE, opening);
            // Once the download returns, opening another module works again.
            Assert.Equal(Ok, driver.USB2_open(1));
            Assert.Equal(Ok, driver.USB2_close(1));

            // Reads the driver's private progress dialog and its bar through reflection, to check
            // that progress reached 100.
            var dialog = (Form)typeof(CYVEBEX).GetField("g_paFirmVerUp", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(driver);
            var bar = (ProgressBar)typeof(FirmVerUp).GetField("progressBar1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog);
            Assert.Equal(100, bar.Value);
            Assert.Equal(new[] { before[0] + 1, 2 }, Firmware());
        }

        [Fact]
        public void DownloadRefusals()
        {
            long[] now = Firmware();
            // A last argument of 1 is refused as a parameter error.
            Is(ERROR.DCMERR_PARAMETER, driver.USB2_downloadFirmware(Id, SFile.Firmware((int)now[0] + 1, 0), 1));
            // The same version as the module's is refused.
            Is(ERROR.DCMERR_CANTUPFW_VERSION, driver.USB2_downloadFirmware(Id, SFile.Firmware((int)now[0], (int)now[1]), 0));
            Is(ERROR.DCMERR_PARAMETER, driver.USB2_downloadFirmware(Id, SFile.Firmware((int)now[0] + 1, 0, badSum: true), 0));
            // A missing file and an empty path both fail as driver errors.
            Is(ERROR.DCMERR_DRIVER, driver.USB2_downloadFirmware(Id, "/nonexistent/firmware.mot", 0));
            Is(ERROR.DCMERR_DRIVER, driver.USB2_downloadFirmware(Id, "", 0));
            // None of the refused downloads changed the module's version.
            Assert.Equal(now, Firmware());
        }

        [Fact]
        public void FirmwareUpdateStatusIsMappedToProgress()
        {
            CamDevice device = Device(driver, (int)Id);
            char[] reply = new char[2];
            ulong length = 0;
            // Before any ROM data is sent, the status has no ROM id and maps to -1.
            Assert.Equal(-1, device.GetFirmUpStatus(1280));                // running: no ROM id

            // Ten 128-byte blocks, then the writer program; the module then reports its update.
            Assert.True(device.SentCommand((uint)COMMAND.USB2_SET_ROM_DATA_START, null, 0, ref reply, 2, ref length));
            for (uint address = 0x30000; address < 0x30000 + 1280; address += 128)
            {
                char[] line = SFile.Record('2', address, new byte[128]).ToCharArray();
                Assert.True(device.SentCommand((uint)COMMAND.USB2_SET_ROM_DATA, line, (uint)line.Length, ref reply, 2, ref length));
            }
            Assert.True(device.SentCommand((uint)COMMAND.USB2_SET_FIRM_RW_START, null, 0, ref reply, 2, ref length));
            char[] none = null;
            // The control request takes no reply, so it passes a null buffer with length 0.
            Assert.True(device.SentCommand((uint)COMMAND.USB2_GET_FIRM_RW_CTL, null, 0, ref none, 0, ref length));

            // Transfer: percentage + 1; check: 5 + 90 / blocks * blocks checked; then 100.
            var progress = Enumerable.Range(0, 8).Select(_ => device.GetFirmUpStatus(1280)).ToArray();
            // With 1280 bytes in 128-byte blocks, 90 / 10 = 9 per checked block. So 1, 41 and 81
            // are transfers of 0, 40 and 80 percent, and 5, 23, 50 and 68 mean 0, 2, 5 and 7
            // blocks checked.
            Assert.Equal(new long[] { 1, 41, 81, 5, 23, 50, 68, 100 }, progress);
        }
    }
}

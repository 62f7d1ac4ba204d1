/*
 * Checks driver state, module listing, opening and closing, and identity reads through separate
 * CYVEBEX instances on a two-module setup. Each test initializes its own driver and uninitializes
 * it in a finally block. This leaves the modules free for the next test and for a second instance
 * created inside a test. Error codes are compared as long values because every USB2_ call returns
 * a long. One test also uses ModuleFixture.Device to reach the per-module object for the firmware
 * version and for sending a raw command.
 */
using System;
using CALMELIO;
using ModuleComm;
using Xunit;

namespace Tests
{
    // Runs on the stand-in with two modules (USBSTUB_MODULES=2, as `make test` sets it).
    public class ConnectionTests
    {
        /// <summary>
        /// DCMERR_NOERROR widened to long so it compares directly with USB2_ return codes.
        /// </summary>
        static long Ok = (long)ERROR.DCMERR_NOERROR;

        [Fact]
        public void FindAndListModules()
        {
            var driver = new CYVEBEX();
            short[] list = new short[8];
            ushort number = 0;
            // Listing modules before USB2_initialize returns DCMERR_NOT_INITIALIZED.
            Assert.Equal((long)ERROR.DCMERR_NOT_INITIALIZED, driver.USB2_getModuleConnectionList(list, ref number));

            Assert.Equal(Ok, driver.USB2_initialize());
            try
            {
                // A second initialize on the same instance returns DCMERR_DEVICEBUSY and leaves
                // the first one in force.
                Assert.Equal((long)ERROR.DCMERR_DEVICEBUSY, driver.USB2_initialize());
                Assert.Equal(Ok, driver.USB2_getModuleConnectionList(list, ref number));
                Assert.Equal(2, number);
                // Module ids come back in order, starting at 0.
                Assert.Equal(new short[] { 0, 1 }, new[] { list[0], list[1] });

                // Another caller's initialize leaves out the module that this one holds open.
                Assert.Equal(Ok, driver.USB2_open(0));
                var other = new CYVEBEX();
                // The second instance is initialized while module 0 is open on the first, which is
                // what makes module 0 disappear from its list.
                Assert.Equal(Ok, other.USB2_initialize());
                Assert.Equal(Ok, other.USB2_getModuleConnectionList(list, ref number));
                Assert.Equal(1, number);
                Assert.Equal(1, list[0]);
                Assert.Equal(Ok, other.USB2_uninitialize());
                // One instance can initialize again after uninitializing.
                Assert.Equal(Ok, other.USB2_initialize());
                Assert.Equal(Ok, other.USB2_uninitialize());
                // Module 0 is closed before the finally block runs, because uninitialize with a
                // module still open returns DCMERR_OPENFLAG.
                Assert.Equal(Ok, driver.USB2_close(0));
            }
            finally
            {
                Assert.Equal(Ok, driver.USB2_uninitialize());
            }
        }

        [Fact]
        public void OpenAndCloseModules()
        {
            var driver = new CYVEBEX();
            Assert.Equal(Ok, driver.USB2_initialize());
            try
            {
                // Id 5 lies beyond the two modules, so it returns DCMERR_DEVICEID. Opening or
                // closing the same module twice returns the same code.
                Assert.Equal((long)ERROR.DCMERR_DEVICEID, driver.USB2_open(5));
                Assert.Equal(Ok, driver.USB2_open(1));
                Assert.Equal((long)ERROR.DCMERR_DEVICEID, driver.USB2_open(1));
                // The refused uninitialize keeps the driver state, so the close on the next line
                // still succeeds.
                Assert.Equal((long)ERROR.DCMERR_OPENFLAG, driver.USB2_uninitialize());
                Assert.Equal(Ok, driver.USB2_close(1));
                Assert.Equal((long)ERROR.DCMERR_DEVICEID, driver.USB2_close(1));
            }
            finally
            {
                Assert.Equal(Ok, driver.USB2_uninitialize());
            }

            // The module is free again for the next caller.
            Assert.Equal(Ok, driver.USB2_initialize());
            // After uninitialize the same instance can initialize again and reopen module 1.
            Assert.Equal(Ok, driver.USB2_open(1));
            Assert.Equal(Ok, driver.USB2_close(1));
            Assert.Equal(Ok, driver.USB2_uninitialize());
        }

        [Fact]
        public void ReadModuleIdentity()
        {
            var driver = new CYVEBEX();
            Assert.Equal(Ok, driver.USB2_initialize());
            Assert.Equal(Ok, driver.USB2_open(1));
            try
            {
                var info = new Usb2Struct.CModuleInformation();
                Assert.Equal(Ok, driver.USB2_getModuleInformation(1, ref info));
                // Text fields are padded with trailing 0xFF chars, so they are trimmed before
                // comparing. The driver and library fields are compared untrimmed.
                Assert.Equal("Stand-in", info.vender.TrimEnd('\u00FF'));
                Assert.Equal("S0000002", info.serial.TrimEnd('\u00FF'));
                Assert.Equal("1.00", info.driver);
                Assert.Equal("1.00", info.library);

                // The version the driver parsed when it opened the module is the one reported.
                string[] firmware = info.firmware.TrimEnd('\u00FF').Split('.');
                long major = 0, minor = 0;
                // GetFirmVer returns the major and minor numbers, compared with the two parts of
                // the firmware string split at '.'.
                ModuleFixture.Device(driver, 1).GetFirmVer(ref major, ref minor);
                Assert.Equal(long.Parse(firmware[0]), major);
                Assert.Equal(long.Parse(firmware[1]), minor);

                var spectro = new Usb2Struct.CSpectroInformation();
                Assert.Equal(Ok, driver.USB2_getSpectroInformation(1, ref spectro));
                // The unit field is trimmed of spaces only before it is compared with the
                // Usb2Struct constant.
                Assert.Equal(Usb2Struct.D_TYPE_CMOS_1024PIXEL, spectro.unit.TrimEnd());

                string boot = "";
                Assert.Equal(Ok, driver.USB2_GetBootVersion(1, ref boot));
                // The boot string must be at least five chars long, or boot[4] throws.
                Assert.Equal('3', boot[4]);

                // A command that fails on the way leaves the pipes free for another thread.
                char[] none = null;
                ulong length = 0;
                // With a null reply array the send must return false. The thread that follows then
                // checks that this failure left no lock held.
                Assert.False(ModuleFixture.Device(driver, 1).SentCommand((uint)COMMAND.USB2_GET_MODULE_INFO, null, 0, ref none, 2, ref length));
                long code = -1;
                // If the failed command had kept the pipes held, this thread would block and
                // Join(5000) would fail. IsBackground keeps a stuck thread from holding the test
                // process open.
                var other = new System.Threading.Thread(() => code = driver.USB2_getModuleInformation(1, ref info)) { IsBackground = true };
                other.Start();
                Assert.True(other.Join(5000));
                Assert.Equal(Ok, code);
            }
            finally
            {
                // Return codes are ignored here so cleanup also runs after a failed assertion.
                driver.USB2_close(1);
                driver.USB2_uninitialize();
            }
        }
    }
}

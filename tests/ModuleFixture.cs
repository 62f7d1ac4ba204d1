/*
 * Gives each test class a driver with module Id opened in the constructor, and closes and
 * uninitializes it in Dispose without checking the results. Device reaches the private
 * g_paCamDevice array by reflection, and Is compares an expected ERROR with a raw long result.
 */
using System;
using System.Reflection;
using CALMELIO;
using ModuleComm;
using Xunit;

namespace Tests
{
    // A caller's session: initialize, open module Id; close and uninitialize afterwards.
    public abstract class ModuleFixture : IDisposable
    {
        protected const long Id = 0;
        /// <summary>
        /// The driver returns codes as long, so the ERROR value is kept as a long for comparison.
        /// </summary>
        protected static readonly long Ok = (long)ERROR.DCMERR_NOERROR;
        protected readonly CYVEBEX driver = new CYVEBEX();

        protected ModuleFixture()
        {
            Assert.Equal(Ok, driver.USB2_initialize());
            Assert.Equal(Ok, driver.USB2_open(Id));
        }

        public virtual void Dispose()
        {
            // Results are ignored here, so tests that left the module in an odd state still tear
            // down.
            driver.USB2_close(Id);
            driver.USB2_uninitialize();
        }

        // The CamDevice the driver keeps for a module's slot.
        internal static CamDevice Device(CYVEBEX driver, int slot)
        {
            // Indexes the private array directly, so the slot must exist in it.
            var devices = (Array)typeof(CYVEBEX).GetField("g_paCamDevice", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(driver);
            return (CamDevice)devices.GetValue(slot);
        }

        protected static void Is(ERROR expected, long actual)
        {
            Assert.Equal(expected, (ERROR)actual);
        }
    }
}

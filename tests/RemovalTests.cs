/*
 * Fakes Windows device-change messages to check that a module notices its own removal and return,
 * and only its own. Broadcast fills unmanaged memory like a device-interface broadcast and calls
 * the module window's protected WndProc by reflection. The test sends a removal for another path,
 * then for its own path in upper case, then an arrival.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using CALMELIO;
using ModuleComm;
using Xunit;

namespace Tests
{
    public class RemovalTests : ModuleFixture
    {
        // Windows' part: a DEV_BROADCAST_DEVICEINTERFACE (header with size and type 5, class
        // GUID, UTF-16 name) handed to the module's window as WM_DEVICECHANGE.
        static void Broadcast(USBRemovableCheck window, int change, string name)
        {
            // The device name is UTF-16 and ends in a NUL.
            byte[] text = Encoding.Unicode.GetBytes(name + "\0");
            // 28 bytes come before the name: the size, the device type, a reserved int and the
            // 16-byte class GUID.
            int size = 28 + text.Length;
            IntPtr memory = Marshal.AllocHGlobal(size + 512);
            try
            {
                // Zeroes the whole block, including 512 spare bytes past the name.
                Marshal.Copy(new byte[size + 512], 0, memory, size + 512);
                Marshal.WriteInt32(memory, 0, size);
                Marshal.WriteInt32(memory, 4, SetupAPI.DBT_DEVTYP_DEVICEINTERFACE);
                // The class GUID goes at offset 12, after the three header ints.
                Marshal.Copy(new Guid(SetupAPI.D_FENRAREL29_USB1DEVICE_GUID).ToByteArray(), 0, memory + 12, 16);
                Marshal.Copy(text, 0, memory + 28, text.Length);
                var args = new object[] { Message.Create(window.Handle, SetupAPI.WM_DEVICECHANGE, (IntPtr)change, memory) };
                typeof(USBRemovableCheck).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, args);
            }
            finally
            {
                // Freed only after WndProc returns, since the message points into this memory.
                Marshal.FreeHGlobal(memory);
            }
        }

        [Fact]
        public void RemovedModuleIsNoticed()
        {
            CamDevice device = Device(driver, (int)Id);
            string path = device.winusb.m_devicePath;
            var info = new Usb2Struct.CModuleInformation();

            // A removal that names slot 1's device must not mark this module as removed.
            Broadcast(device.m_USBRMVCHK, SetupAPI.DBT_DEVICEREMOVECOMPLETE, Device(driver, 1).winusb.m_devicePath);
            Assert.False(device.IsRemoveDevice());

            // The path is sent in upper case, so the match has to ignore case.
            Broadcast(device.m_USBRMVCHK, SetupAPI.DBT_DEVICEREMOVECOMPLETE, path.ToUpperInvariant());
            Assert.True(device.IsRemoveDevice());
            Is(ERROR.DCMERR_DRIVER, driver.USB2_getModuleInformation(Id, ref info));
            Is(ERROR.DCMERR_DRIVER, driver.USB2_setExposureTime(Id, 5000));
            // Other modules keep working while this one counts as removed.
            Assert.Equal(Ok, driver.USB2_getModuleInformation(1, ref info));

            // Arrival of the same path clears the removed state, and calls work again.
            Broadcast(device.m_USBRMVCHK, SetupAPI.DBT_DEVICEARRIVAL, path);
            Assert.False(device.IsRemoveDevice());
            Assert.Equal(Ok, driver.USB2_getModuleInformation(Id, ref info));
        }
    }
}

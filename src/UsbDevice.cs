/*
 * Counts present devices that expose one device-interface class GUID, by opening a SetupAPI list
 * of present interfaces of that class and probing its indices one at a time.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace CALMELIO
{
    class UsbDevice
    {
		public UsbDevice( )
        {
        }

        public int getDeviceList()
        {
            bool status = true;
            SetupAPI.SP_DEVICE_INTERFACE_DATA devInterfaceData;
            devInterfaceData = new SetupAPI.SP_DEVICE_INTERFACE_DATA();

            IntPtr devInfo = IntPtr.Zero;
            int devCount = 0;

            Guid interfaceGuid = new Guid( "63275336-530B-4069-92b6-5f8ae3465462" );

            devInfo = SetupAPI.SetupDiGetClassDevs(ref interfaceGuid, IntPtr.Zero,
                                                   IntPtr.Zero, SetupAPI.DIGCF_PRESENT | SetupAPI.DIGCF_DEVICEINTERFACE);
            if( devInfo != (IntPtr)(-1) )
            {
                status = true;
            }

            // Every index from 0 to 126 is tried and each success counted, so the count tops out
            // at 127; with two devices present, indices 0 and 1 succeed and the rest fail, giving
            // 2.
            for (int i = 0; i < 127; i++)
            {
                devInterfaceData.cbSize = Marshal.SizeOf(devInterfaceData);
                status = SetupAPI.SetupDiEnumDeviceInterfaces(devInfo, IntPtr.Zero, ref interfaceGuid, i, ref devInterfaceData);
                if( status == true )
                {
                    devCount++;
                }
            }

            // -1 is the invalid-handle value returned when the list cannot be built.
            if( devInfo != (IntPtr)(-1) )
            {
                SetupAPI.SetupDiDestroyDeviceInfoList(devInfo);
            }

            return devCount;

        }

    }
}

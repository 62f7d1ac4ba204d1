/*
 * Declares the Win32 SetupAPI and user32 entry points, structures and constants used to find USB
 * device interfaces and to receive device arrival and removal notifications. The usual flow opens
 * a device set with SetupDiGetClassDevs using the DIGCF flags, walks it with
 * SetupDiEnumDeviceInterfaces, calls SetupDiGetDeviceInterfaceDetail once for the size and again
 * for the path, and frees the set with SetupDiDestroyDeviceInfoList. For notifications,
 * RegisterDeviceNotification takes a DEV_BROADCAST_DEVICEINTERFACE filter, and WM_DEVICECHANGE
 * messages carry DBT codes with a DEV_BROADCAST_HDR at the front. The class holds no state or
 * logic.
 */
using System;
using System.Runtime.InteropServices;

namespace CALMELIO {
    internal sealed class SetupAPI {

        /// <summary>
        /// Notification filter passed to RegisterDeviceNotification as a pointer; dbcc_name only
        /// marks where the variable-length name would begin.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class DEV_BROADCAST_DEVICEINTERFACE {
            internal int dbcc_size;
            internal int dbcc_devicetype;
            internal int dbcc_reserved;
            internal System.Guid dbcc_classguid;
            internal short dbcc_name;
        }

        /// <summary>
        /// Fixed-size layout for reading a received broadcast, with the GUID as 16 raw bytes and
        /// the name as up to 255 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        internal class DEV_BROADCAST_DEVICEINTERFACE_1 {
            internal int dbcc_size;
            internal int dbcc_devicetype;
            internal int dbcc_reserved;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = UnmanagedType.U1)]
            internal byte[] dbcc_classguid;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 255)]
            internal char[] dbcc_name;
        }

        /// <summary>
        /// Common header of every broadcast; dbch_devicetype decides which larger structure the
        /// message actually holds.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class DEV_BROADCAST_HDR {
            internal int dbch_size;
            internal int dbch_devicetype;
            internal int dbch_reserved;
        }

        /// <summary>
        /// cbSize must be set to the marshaled size of this struct before it is passed to
        /// SetupDiEnumDeviceInterfaces.
        /// </summary>
        internal struct SP_DEVICE_INTERFACE_DATA {
            internal int cbSize;
            internal Guid InterfaceClassGuid;
            internal int Flags;
            internal IntPtr Reserved;
        }

        internal struct SP_DEVICE_INTERFACE_DETAIL_DATA {
            internal int cbSize;
            internal string DevicePath;
        }

        internal struct SP_DEVINFO_DATA {
            internal int cbSize;
            internal Guid ClassGuid;
            internal int DevInst;
            internal int Reserved;
        }

        /// <summary>
        /// Returns a notification handle, or zero on failure with the error available through
        /// SetLastError; the handle is freed with UnregisterDeviceNotification.
        /// </summary>
        [DllImport("user32.dll", 
            CallingConvention=CallingConvention.Winapi, 
            CharSet=CharSet.Auto, 
            EntryPoint="RegisterDeviceNotification", 
            SetLastError=true)]
        internal static extern IntPtr RegisterDeviceNotification(
            IntPtr hRecipient,
            IntPtr NotificationFilter,
            int Flags
            );

        [DllImport("setupapi.dll", 
            SetLastError=true, 
            CallingConvention=CallingConvention.Winapi, 
            EntryPoint="SetupDiCreateDeviceInfoList")]
        internal static extern int SetupDiCreateDeviceInfoList(
            ref Guid ClassGuid,
            int hwndParent
            );

        [DllImport("setupapi.dll", 
             SetLastError=true,
             CallingConvention=CallingConvention.Winapi, 
             EntryPoint="SetupDiDestroyDeviceInfoList")]
        internal static extern int SetupDiDestroyDeviceInfoList(
            IntPtr DeviceInfoSet
        );

        [DllImport("setupapi.dll", 
            SetLastError=true, 
            CallingConvention=CallingConvention.Winapi, 
            EntryPoint="SetupDiEnumDeviceInterfaces")]
        internal static extern bool SetupDiEnumDeviceInterfaces(
            IntPtr DeviceInfoSet,
            IntPtr DeviceInfoData,
            ref Guid InterfaceClassGuid,
            int MemberIndex,
            ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData
            );

        /// <summary>
        /// On failure this returns INVALID_HANDLE_VALUE, matching D_INVALID_HANDLE_VALUE below.
        /// </summary>
        [DllImport("setupapi.dll", 
            SetLastError=true, 
            CallingConvention=CallingConvention.Winapi, 
            CharSet=CharSet.Auto, 
            EntryPoint="SetupDiGetClassDevs")]
        internal static extern IntPtr SetupDiGetClassDevs(
            ref Guid ClassGuid,
            IntPtr Enumerator,
            IntPtr hwndParent,
            int Flags
            );

        /// <summary>
        /// With a null detail buffer and size 0 it fails with ERROR_INSUFFICIENT_BUFFER and writes
        /// the needed size to RequiredSize.
        /// </summary>
        [DllImport("setupapi.dll", 
            SetLastError=true, 
            CallingConvention=CallingConvention.Winapi, 
            CharSet=CharSet.Auto, 
            EntryPoint="SetupDiGetDeviceInterfaceDetail")]
        internal static extern bool SetupDiGetDeviceInterfaceDetail(
            IntPtr DeviceInfoSet,
            ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData,
            IntPtr DeviceInterfaceDetailData,
            int DeviceInterfaceDetailDataSize,
            ref int RequiredSize,
            IntPtr DeviceInfoData
            );

        [DllImport("user32.dll",
            SetLastError=true,
            CallingConvention=CallingConvention.Winapi,
            EntryPoint="UnregisterDeviceNotification")]
        internal static extern bool UnregisterDeviceNotification(
            IntPtr Handle
            );

        /// <summary>
        /// Text form of the interface class GUID; it must be turned into a Guid before being passed
        /// to the ref Guid parameters.
        /// </summary>
        internal const string D_FENRAREL29_USB1DEVICE_GUID = "63275336-530b-4069-92b6-5f8ae3465462";
        /// <summary>
        /// Win32 ERROR_INSUFFICIENT_BUFFER, the expected result of the size-query call to
        /// SetupDiGetDeviceInterfaceDetail.
        /// </summary>
        internal const int D_WIN32_LASTERROR_INSUFFICIENT_BUFFER = 0x7a;
        internal const int D_WIN32_LASTERROR_SUCCESS = 0;
        internal const int DBT_DEVICEARRIVAL = 0x8000;
        internal const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        internal const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        internal const int DBT_DEVTYP_HANDLE = 6;
        internal const int DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 4;
        internal const int DEVICE_NOTIFY_SERVICE_HANDLE = 1;
        internal const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;
        /// <summary>
        /// Combined with DIGCF_PRESENT to list only interfaces of devices currently attached.
        /// </summary>
        internal const int DIGCF_DEVICEINTERFACE = 0x10;
        internal const int DIGCF_PRESENT = 2;
        internal const int D_INVALID_HANDLE_VALUE = -1;
        internal const int WM_DEVICECHANGE = 0x219;
    }
}

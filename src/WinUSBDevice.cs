/*
 * Declares the winusb.dll and kernel32.dll entry points this code calls, together with the
 * structures they fill. A caller opens the device path with CreateFile and hands the
 * SafeFileHandle to WinUsb_Initialize to get an interface handle. It then queries the device
 * descriptor, the interface settings and each pipe. Data then moves through WinUsb_ReadPipe,
 * WinUsb_WritePipe and WinUsb_ControlTransfer on the pipe ids found. WinUsb_Free must run on the
 * interface handle before the file handle is closed. SetLastError on every import lets
 * Marshal.GetLastWin32Error report why a call returned false.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace CALMELIO
{
    /// <summary>
    /// P/Invoke declarations of winusb.dll and the USB structures it fills, laid out as Windows
    /// lays them out.
    /// </summary>
    internal sealed class WinUSBDevice
    {
        /// <summary>
        /// Values match the Windows USBD_PIPE_TYPE enum, which WinUsb_QueryPipe reports in
        /// PipeType. Bulk pipes report 2.
        /// </summary>
        internal enum USBD_PIPE_TYPE
        {
            UsbdPipeTypeControl = 0,
            UsbdPipeTypeIsochronous = 1,
            UsbdPipeTypeBulk = 2,
            UsbdPipeTypeInterrupt = 3
        }

        /// <summary>
        /// Pack = 1 keeps the 18-byte USB device descriptor layout with no padding, so BufferLength
        /// can be the struct size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct USB_DEVICE_DESCRIPTOR
        {
            internal byte bLength;
            internal byte bDescriptorType;
            /// <summary>
            /// The bcdUSB and bcdDevice fields hold binary-coded decimal versions.
            /// </summary>
            internal ushort bcdUSB;
            internal byte bDeviceClass;
            internal byte bDeviceSubClass;
            internal byte bDeviceProtocol;
            internal byte bMaxPacketSize0;
            internal ushort idVendor;
            internal ushort idProduct;
            internal ushort bcdDevice;
            internal byte iManufacturer;
            internal byte iProduct;
            internal byte iSerialNumber;
            internal byte bNumConfigurations;
        }

        /// <summary>
        /// This is the 9-byte standard interface descriptor, byte for byte.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct USB_INTERFACE_DESCRIPTOR
        {
            internal byte bLength;
            internal byte bDescriptorType;
            internal byte bInterfaceNumber;
            internal byte bAlternateSetting;
            /// <summary>
            /// The endpoint count bounds the PipeIndex values passed to WinUsb_QueryPipe: 0 to
            /// bNumEndpoints - 1.
            /// </summary>
            internal byte bNumEndpoints;
            internal byte bInterfaceClass;
            internal byte bInterfaceSubClass;
            internal byte bInterfaceProtocol;
            internal byte iInterface;
        }

        /// <summary>
        /// Default alignment is kept here because WinUSB lays this struct out unpacked. The 4-byte
        /// enum sits at offset 0, PipeId at 4, MaximumPacketSize at 6 and Interval at 8.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct WINUSB_PIPE_INFORMATION
        {
            internal USBD_PIPE_TYPE PipeType;
            /// <summary>
            /// Under the USB endpoint address rules, bit 7 of PipeId is set for IN pipes and clear
            /// for OUT pipes.
            /// </summary>
            internal byte PipeId;
            internal ushort MaximumPacketSize;
            internal byte Interval;
        }

        /// <summary>
        /// This is the 8-byte USB setup packet. WinUsb_ControlTransfer takes it by value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct WINUSB_SETUP_PACKET
        {
            /// <summary>
            /// Bit 7 of RequestType gives the direction: 1 for device to host, 0 for host to
            /// device.
            /// </summary>
            internal byte RequestType;
            internal byte Request;
            internal ushort Value;
            internal ushort Index;
            /// <summary>
            /// Length is the byte count of the data stage and must not exceed the buffer passed
            /// with the packet.
            /// </summary>
            internal ushort Length;
        }

        /// <summary>
        /// On success InterfaceHandle receives the handle that every other WinUsb_ call takes and
        /// that WinUsb_Free releases.
        /// </summary>
        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern bool WinUsb_Initialize(SafeFileHandle DeviceHandle, ref IntPtr InterfaceHandle);

        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern bool WinUsb_Free(IntPtr InterfaceHandle);

        /// <summary>
        /// Descriptor type 1 with index 0 and language 0 reads the device descriptor.
        /// LengthTransferred reports how many bytes arrived.
        /// </summary>
        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern bool WinUsb_GetDescriptor(IntPtr InterfaceHandle, byte DescriptorType, byte Index, ushort LanguageID, ref USB_DEVICE_DESCRIPTOR Buffer, uint BufferLength, ref uint LengthTransferred);

        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern bool WinUsb_QueryInterfaceSettings(IntPtr InterfaceHandle, byte AlternateInterfaceNumber, ref USB_INTERFACE_DESCRIPTOR UsbAltInterfaceDescriptor);

        /// <summary>
        /// The AlternateInterfaceNumber and PipeIndex given here select which endpoint's type, id
        /// and packet size are returned.
        /// </summary>
        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern bool WinUsb_QueryPipe(IntPtr InterfaceHandle, byte AlternateInterfaceNumber, byte PipeIndex, ref WINUSB_PIPE_INFORMATION PipeInformation);

        /// <summary>
        /// Passing IntPtr.Zero for Overlapped makes the read synchronous. LengthTransferred can
        /// come back smaller than BufferLength.
        /// </summary>
        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern bool WinUsb_ReadPipe(IntPtr InterfaceHandle, byte PipeID, byte[] Buffer, uint BufferLength, ref uint LengthTransferred, IntPtr Overlapped);

        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern bool WinUsb_WritePipe(IntPtr InterfaceHandle, byte PipeID, byte[] Buffer, uint BufferLength, ref uint LengthTransferred, IntPtr Overlapped);

        /// <summary>
        /// WinUSB.WinUSB_resetPipe passes a third, zero pointer after the pipe id.
        /// </summary>
        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern bool WinUsb_ResetPipe(IntPtr InterfaceHandle, byte PipeID, IntPtr Overlapped);

        /// <summary>
        /// The buffer carries the data stage in the direction that RequestType gives. It may be
        /// null when Length is 0.
        /// </summary>
        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern bool WinUsb_ControlTransfer(IntPtr InterfaceHandle, WINUSB_SETUP_PACKET SetupPacket, byte[] Buffer, uint BufferLength, ref uint LengthTransferred, IntPtr Overlapped);
    }

    /// <summary>
    /// P/Invoke declarations of kernel32.dll file handles.
    /// </summary>
    internal sealed class FileIO
    {
        internal const uint FILE_SHARE_READ = 0x00000001;
        internal const uint FILE_SHARE_WRITE = 0x00000002;
        /// <summary>
        /// OPEN_EXISTING makes CreateFile fail rather than create anything when the device path is
        /// absent.
        /// </summary>
        internal const uint OPEN_EXISTING = 3;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, int dwFlagsAndAttributes, int hTemplateFile);

        /// <summary>
        /// Closes the device handle returned by CreateFile, after WinUsb_Free has released the
        /// interface handle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(SafeFileHandle hObject);
    }
}

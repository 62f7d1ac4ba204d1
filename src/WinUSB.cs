/*
 * Drives one WinUSB device, chosen by its position among present interfaces of a fixed class GUID.
 * WinUSB_init opens the device file through openDevice and getDevicePath, initializes WinUSB on
 * it, reads the device and interface descriptors, and sorts the endpoints of interface 0 into bulk
 * and interrupt OUT and IN tables. The pipe read, write, reset and control methods then use the
 * WinUSB handle set there, so WinUSB_init must return SUCCESS first. WinUSB_close frees both
 * handles. The two control-request methods share a lock that serializes their transfers.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace CALMELIO
{
    class WinUSB
    {
        /// <summary>
        /// Device file handle from CreateFile; null until WinUSB_init opens the device.
        /// </summary>
        private SafeFileHandle hUsb;
        /// <summary>
        /// WinUSB interface handle filled by WinUsb_Initialize and used by every pipe and control
        /// call.
        /// </summary>
        private IntPtr hWinUsb;
        /// <summary>
        /// Four pipe-ID tables of eight slots each, filled in endpoint order; a slot still holding
        /// 0xff has no endpoint, and its max-packet-size slot stays 0.
        /// </summary>
        private char[] bulkOutPipeId;
        private char[] bulkInPipeId;
        private char[] interOutPipeId;
        private char[] interInPipeId;
        private ushort[] bulkOutPipeMaxPktSize;
        private ushort[] bulkInPipeMaxPktSize;
        private ushort[] interOutPipeMaxPktSize;
        private ushort[] interInPipeMaxPktSize;

        private const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;
        private const uint FILE_FLAG_OVERLAPPED = 0x40000000;

        private const uint ERROR_INSUFFICIENT_BUFFER = 122;
        private const byte USB_DEVICE_DESCRIPTOR_TYPE = 1;
        private const byte USB_ENDPOINT_DIRECTION_MASK = 0x80;
        //
        // The message of error meaning.
        //
        private static int SUCCESS = 1000;
        /// <summary>
        /// Status codes returned by WinUSB_init and WinUSB_close: 1000 means success, and each
        /// later value names the step that failed.
        /// </summary>
        private static int DEVICE_NOT_FOUND = 1001;
        private static int WINUSB_INITIALIZE_ERROR = 1002;
        private static int DEVICE_DESCRIPTOR_NOT_FOUND = 1003;
        private static int INTERFACE_DESCRIPTOR_NOT_FOUND = 1004;
        private static int ENDPOINT_ANALYSIS_ERROR = 1005;
        private static int WINUSB_CLOSE_ERROR = 1006;
        private static int DEVICE_CLOSE_ERROR = 1007;
        /// <summary>
        /// Held across each control transfer and its 20 ms wait, so two threads cannot interleave
        /// requests.
        /// </summary>
        private object m_syncObject;
        /// <summary>
        /// Zero-based position of the device among present interfaces of the class; getDevicePath
        /// opens this index.
        /// </summary>
        public int nDevnum;
        /// <summary>
        /// Path of the opened device, empty until openDevice finds one.
        /// </summary>
        public string m_devicePath;

        public WinUSB( int nDevIndex )
        {
            m_syncObject = new object();

            nDevnum = nDevIndex;

            hUsb = null;
            bulkOutPipeId = new char[8];
            bulkInPipeId = new char[8];
            interOutPipeId = new char[8];
            interInPipeId = new char[8];
            bulkOutPipeMaxPktSize = new ushort[8];
            bulkInPipeMaxPktSize = new ushort[8];
            interOutPipeMaxPktSize = new ushort[8];
            interInPipeMaxPktSize = new ushort[8];

            // Marks every slot empty before any endpoint is recorded.
            for( int i = 0; i < 8; i++ )
            {
                bulkOutPipeId[i] = (char)0xff;
                bulkInPipeId[i] = (char)0xff;
                interOutPipeId[i] = (char)0xff;
                interInPipeId[i] = (char)0xff;
                bulkOutPipeMaxPktSize[i] = 0;
                bulkInPipeMaxPktSize[i] = 0;
                interOutPipeMaxPktSize[i] = 0;
                interInPipeMaxPktSize[i] = 0;
            }

            m_devicePath = "";
        }

        ~WinUSB()
        {
        }

        /// <summary>
        /// Each failure after the device opens releases what was acquired so far and returns its
        /// own code; on SUCCESS both handles stay open for later calls.
        /// </summary>
        public int WinUSB_init()
        {
            bool status = false;

            WinUSBDevice.USB_INTERFACE_DESCRIPTOR bDesc = new WinUSBDevice.USB_INTERFACE_DESCRIPTOR();
            WinUSBDevice.WINUSB_PIPE_INFORMATION pipeInfo = new WinUSBDevice.WINUSB_PIPE_INFORMATION();
            int bulkOutNum = 0;
            int bulkInNum = 0;
            int interOutNum = 0;
            int interInNum = 0;

            // デバイスハンドル取得
            hUsb = openDevice( false );

            // openDevice returns null when no interface exists at index nDevnum.
            if( hUsb == null )
            {
                return DEVICE_NOT_FOUND;
            }

            status = WinUSBDevice.WinUsb_Initialize( hUsb, ref hWinUsb );

            if( !status )
            {
                FileIO.CloseHandle( hUsb );
                return WINUSB_INITIALIZE_ERROR;
            }

            WinUSBDevice.USB_DEVICE_DESCRIPTOR usbDeviceDesc = new WinUSBDevice.USB_DEVICE_DESCRIPTOR();
            uint nbReadBytes = 0;

            // Requests the standard device descriptor (type 1, index 0); on failure WinUSB is
            // freed and the file closed.
            status = WinUSBDevice.WinUsb_GetDescriptor( hWinUsb,
                                                        USB_DEVICE_DESCRIPTOR_TYPE,
                                                        0,
                                                        0x409,
                                                        ref usbDeviceDesc,
                                                        (uint)Marshal.SizeOf( usbDeviceDesc ),
                                                        ref nbReadBytes );
            if( !status )
            {
                WinUSBDevice.WinUsb_Free( hWinUsb );
                hUsb.Close();
                return DEVICE_DESCRIPTOR_NOT_FOUND;
            }

            // Interface 0, alternate setting 0, supplies bNumEndpoints, which bounds the endpoint
            // loop.
            status = WinUSBDevice.WinUsb_QueryInterfaceSettings( hWinUsb, 0, ref bDesc );

            if( !status )
            {
                WinUSBDevice.WinUsb_Free( hWinUsb );
                hUsb.Close();
                return INTERFACE_DESCRIPTOR_NOT_FOUND;
            }



            // Each bulk or interrupt pipe goes into the next free slot of its table by direction.
            // Example: bulk 0x01, bulk 0x81 and interrupt 0x83 give bulkOutPipeId[0]=0x01,
            // bulkInPipeId[0]=0x81 and interInPipeId[0]=0x83.
            for( int index = 0; index < bDesc.bNumEndpoints; index++ )
            {
                status = WinUSBDevice.WinUsb_QueryPipe( hWinUsb, 0, (byte)index, ref pipeInfo );

                if( !status )
                {
                    // status stays false, so the check after the loop reports
                    // ENDPOINT_ANALYSIS_ERROR.
                    break;
                }

                if( WinUSBDevice.USBD_PIPE_TYPE.UsbdPipeTypeBulk == pipeInfo.PipeType &&
                    true == UsbEndpointDirection_Out( pipeInfo.PipeId ))
                {
                    bulkOutPipeId[bulkOutNum] = (char)pipeInfo.PipeId;
                    bulkOutPipeMaxPktSize[bulkOutNum] = pipeInfo.MaximumPacketSize;
                    bulkOutNum++;
                }
                else if( WinUSBDevice.USBD_PIPE_TYPE.UsbdPipeTypeBulk == pipeInfo.PipeType &&
                   true == UsbEndpointDirection_In( pipeInfo.PipeId ) )
                {
                    bulkInPipeId[bulkInNum] = (char)pipeInfo.PipeId;
                    bulkInPipeMaxPktSize[bulkInNum] = pipeInfo.MaximumPacketSize;
                    bulkInNum++;
                }
                else if( WinUSBDevice.USBD_PIPE_TYPE.UsbdPipeTypeInterrupt == pipeInfo.PipeType &&
                   true == UsbEndpointDirection_Out( pipeInfo.PipeId ) )
                {
                    interOutPipeId[interOutNum] = (char)pipeInfo.PipeId;
                    interOutPipeMaxPktSize[interOutNum] = pipeInfo.MaximumPacketSize;
                    interOutNum++;
                }
                else if( WinUSBDevice.USBD_PIPE_TYPE.UsbdPipeTypeInterrupt == pipeInfo.PipeType &&
                   true == UsbEndpointDirection_In( pipeInfo.PipeId ) )
                {
                    interInPipeId[interInNum] = (char)pipeInfo.PipeId;
                    interInPipeMaxPktSize[interInNum] = pipeInfo.MaximumPacketSize;
                    interInNum++;
                }
                else
                {
                    // A pipe type other than bulk or interrupt aborts the analysis.
                    status = false;
                    break;
                }
            }

            if( !status )
            {
                WinUSBDevice.WinUsb_Free( hWinUsb );
                hUsb.Close();
                return ENDPOINT_ANALYSIS_ERROR;
            }
            return SUCCESS;
        }

        /// <summary>
        /// Copies the first bufferLength bytes of buffer into a new array, so buffer must hold at
        /// least that many; on return bufferLength holds the number of bytes actually written.
        /// </summary>
        public bool WinUSB_writePipe( byte pipeId, byte[] buffer, ref uint bufferLength, IntPtr overlapped )
        {
            bool status = true;
            uint NumBytesWritten = 0;

            byte[]  dataBuffer = new byte[bufferLength];
            for( int i = 0; i < (int)bufferLength; i++ )
            {
                dataBuffer[i] = buffer[i];
            }

            status = WinUSBDevice.WinUsb_WritePipe( hWinUsb, pipeId, dataBuffer, bufferLength, ref NumBytesWritten, overlapped );
            bufferLength = NumBytesWritten;

            return status;

        }

        /// <summary>
        /// Reads up to bufferLength bytes into a temporary array, copies only the NumBytesRead
        /// received into buffer, and reports that count through bufferLength; buffer must be at
        /// least bufferLength long.
        /// </summary>
        public bool WinUSB_readPipe( byte pipeId, byte[] buffer, ref uint bufferLength, IntPtr overlapped )
        {
            bool status = true;
            uint NumBytesRead = 0;
            byte[]  dataBuffer = new byte[bufferLength];

            status = WinUSBDevice.WinUsb_ReadPipe( hWinUsb, pipeId, dataBuffer, bufferLength, ref NumBytesRead, overlapped );

            for( int i = 0; i < (int)NumBytesRead; i++ )
            {
                buffer[i] = dataBuffer[i];
            }

            bufferLength = NumBytesRead;

            return status;
        }

        public bool WinUSB_resetPipe( byte pipeId )
        {
            // A zero IntPtr passes no overlapped structure.
            bool status = WinUSBDevice.WinUsb_ResetPipe( hWinUsb, pipeId, new IntPtr() );

            return status;
        }

        /// <summary>
        /// WinUSB is freed before the file handle it was built on; a failed free returns at once
        /// and leaves the file open.
        /// </summary>
        public int WinUSB_close()
        {
            if( !WinUSBDevice.WinUsb_Free( hWinUsb ) )
            {
                return WINUSB_CLOSE_ERROR;
            }

            if( hUsb != null )
            {
                hUsb.Close();
                if( hUsb.IsClosed == false )
                {
                    return DEVICE_CLOSE_ERROR;
                }
            }

            return SUCCESS;
        }

        /// <summary>
        /// Re-queries interface 0 settings as a probe of the WinUSB handle and returns that call's
        /// result.
        /// </summary>
        public bool WinUSB_checkDevice()
        {
            bool status = true;
            WinUSBDevice.USB_INTERFACE_DESCRIPTOR bDesc = new WinUSBDevice.USB_INTERFACE_DESCRIPTOR();
            status = WinUSBDevice.WinUsb_QueryInterfaceSettings( hWinUsb, 0, ref bDesc );

            return status;
        }

        /// <summary>
        /// Returns the pipe ID in slot pipeNum, or 0xff if no endpoint filled it; pipeNum must be 0
        /// to 7.
        /// </summary>
        public byte WinUSB_getBulkOutPipeId( int pipeNum )
        {
            return (byte)bulkOutPipeId[pipeNum];
        }

        public byte WinUSB_getBulkInPipeId( int pipeNum )
        {
            return (byte)bulkInPipeId[pipeNum];
        }

        public byte WinUSB_getInterOutPipeId( int pipeNum )
        {
            return (byte)interOutPipeId[pipeNum];
        }

        public byte WinUSB_getInterInPipeId( int pipeNum )
        {
            return (byte)interInPipeId[pipeNum];
        }

        /// <summary>
        /// Vendor IN request. hDeviceHandle is only tested against -1, and the transfer itself goes
        /// through hWinUsb. Returns 0 on success, 1 for a -1 handle, and 2 when the call fails,
        /// throws, or moves a byte count other than usLength.
        /// </summary>
        public ushort USB_ControlInRequest( IntPtr hDeviceHandle, byte byRequest, ushort usValue, ushort usIndex, ushort usLength, ref byte[] arybyBuffer )
        {
            bool bWinUSBStatus;
            uint ulLengthTransferred = 0;

            try
            {
                Monitor.Enter(m_syncObject);

                // 正常性チェック
                if (hDeviceHandle == (IntPtr)(-1))
                {
                    return 1; // Invalid Parameter
                }

                // ベンダ固有リクエストInコマンド送信

                    WinUSBDevice.WINUSB_SETUP_PACKET SetupPacket = new WinUSBDevice.WINUSB_SETUP_PACKET();
                // 0xC3 is 1100 0011: bit 7 set for device-to-host, bits 6-5 = 10 for vendor, bits
                // 4-0 = 3 for recipient other.
                SetupPacket.RequestType = 0xC3;
                SetupPacket.Request = byRequest;
                SetupPacket.Value = usValue;
                SetupPacket.Index = usIndex;
                SetupPacket.Length = usLength;

                // arybyBuffer receives the data and must hold at least usLength bytes.
                bWinUSBStatus = WinUSBDevice.WinUsb_ControlTransfer(hWinUsb, SetupPacket, arybyBuffer, usLength, ref ulLengthTransferred, new IntPtr());

                // ファームウェアのビジー待ちの追加、0.02秒処理要求を出した後、USBが送信処理している時間分待つ
                Thread.Sleep(20);

                // USB送受信結果のエラーチェック
                if (!bWinUSBStatus)
                {
                    return 2; // WinUSB API エラー
                }

                // 送受信バイト数のエラーチェック
                if (usLength != ulLengthTransferred)
                {
                    return 2; // WinUSB API エラー
                }
            }
            catch (Exception)
            {
                return 2; // WinUSB API エラー
            }
            finally
            {
                // Exit runs on every return path, including the early returns inside try.
                Monitor.Exit(m_syncObject);
            }

            return 0;
        }

        /// <summary>
        /// Vendor OUT counterpart with the same return codes, except the transferred length is not
        /// checked, so a short write still returns 0.
        /// </summary>
        public ushort USB_ControlOutRequest( IntPtr hDeviceHandle, byte byRequest, ushort usValue, ushort usIndex, ushort usLength, ref byte[] arybyBuffer )
        {
            bool bWinUSBStatus;
            uint ulLengthTransferred = 0;

            try
            {
                Monitor.Enter(m_syncObject);

                // 正常性チェック
                if (hDeviceHandle == (IntPtr)(-1))
                {
                    return 1; // Invalid Parameter
                }


                // ベンダ固有リクエストOutコマンド送信

                WinUSBDevice.WINUSB_SETUP_PACKET SetupPacket = new WinUSBDevice.WINUSB_SETUP_PACKET();
                // 0x43 is 0100 0011: host-to-device, vendor, recipient other.
                SetupPacket.RequestType = 0x43;
                SetupPacket.Request = byRequest;
                SetupPacket.Value = usValue;
                SetupPacket.Index = usIndex;
                SetupPacket.Length = usLength;

                bWinUSBStatus = WinUSBDevice.WinUsb_ControlTransfer(hWinUsb, SetupPacket, arybyBuffer, usLength, ref ulLengthTransferred, new IntPtr());

                // ファームウェアのビジー待ちの追加、0.02秒処理要求を出した後、USBが送信処理している時間分待つ
                Thread.Sleep(20);

                // USB送受信結果のエラーチェック
                if (!bWinUSBStatus)
                {
                    return 2;   // WinUSB API エラー
                }
            }
            catch (Exception)
            {
                return 2; // WinUSB API エラー
            }
            finally
            {
                Monitor.Exit(m_syncObject);
            }

                return 0;
         }

    /// <summary>
    /// bSync false adds FILE_FLAG_OVERLAPPED, which WinUSB_init always asks for. 0xC0000000 is
    /// GENERIC_READ | GENERIC_WRITE, and both share modes let other handles open the same device.
    /// Returns null if getDevicePath fails.
    /// </summary>
    private SafeFileHandle openDevice( bool bSync )
        {
            SafeFileHandle hUsb = null;
            string devicePath = null;
            bool   bResult = true;
            uint   dwFlgOverlapped = FILE_ATTRIBUTE_NORMAL;

            Guid interfaceGuid = new Guid( "63275336-530B-4069-92b6-5f8ae3465462" );

            bResult = getDevicePath( interfaceGuid, ref devicePath, 261 );

            if( bResult )
            {
                if( bSync == false )
                {
                    dwFlgOverlapped |= FILE_FLAG_OVERLAPPED;
                }

                hUsb = FileIO.CreateFile(devicePath, 0xC0000000, FileIO.FILE_SHARE_READ | FileIO.FILE_SHARE_WRITE, IntPtr.Zero, FileIO.OPEN_EXISTING, (int)dwFlgOverlapped, 0);
                m_devicePath = devicePath;
            }

            return hUsb;
        }

        /// <summary>
        /// Uses the two-call SetupAPI pattern. The first detail call with no buffer only reports
        /// the size needed and must fail with ERROR_INSUFFICIENT_BUFFER. The second fills an
        /// allocated buffer from which the path string is read. Any other outcome of the first call
        /// returns false.
        /// </summary>
        private bool getDevicePath( Guid interfaceGuid, ref string devicePath, int bufLen )
        {
            bool status = true;
            IntPtr devInfo = IntPtr.Zero;

            SetupAPI.SP_DEVICE_INTERFACE_DATA devInterfaceData;
            devInterfaceData = new SetupAPI.SP_DEVICE_INTERFACE_DATA();

            IntPtr devDetailData = IntPtr.Zero;

            IntPtr pData = IntPtr.Zero;
            int    DevInterfaceDetailDataSize = 0;
            int    reqSize = 0;

            devInfo = SetupAPI.SetupDiGetClassDevs(ref interfaceGuid , IntPtr.Zero,
                                                   IntPtr.Zero,       SetupAPI.DIGCF_PRESENT | SetupAPI.DIGCF_DEVICEINTERFACE);

            if (status == true)
            {
                devInterfaceData.cbSize = Marshal.SizeOf(devInterfaceData);
                // nDevnum picks the interface: 0 is the first present one, 1 the second; an index
                // past the end makes this call fail.
                status = SetupAPI.SetupDiEnumDeviceInterfaces(devInfo, IntPtr.Zero, ref interfaceGuid, nDevnum, ref devInterfaceData);
            }

            if (status == true)
            {
                status = SetupAPI.SetupDiGetDeviceInterfaceDetail(devInfo, ref devInterfaceData, IntPtr.Zero, 0, ref DevInterfaceDetailDataSize, IntPtr.Zero);
                if ((status == false) && ((uint)Marshal.GetLastWin32Error() == ERROR_INSUFFICIENT_BUFFER))
                {
                    status = true;
                }
                else
                {
                    status = false;
                }
            }

            if (status == true)
            {

                devDetailData = Marshal.AllocHGlobal(DevInterfaceDetailDataSize);
                // cbSize must equal the native SP_DEVICE_INTERFACE_DETAIL_DATA size, not the
                // buffer size. On 32-bit that is 4 plus one character (6 with 2-byte characters);
                // on 64-bit it is 8 because of padding.
                Marshal.WriteInt32(devDetailData, ((IntPtr.Size == 4) ? (4 + Marshal.SystemDefaultCharSize) : 8));

                status = SetupAPI.SetupDiGetDeviceInterfaceDetail(devInfo, ref devInterfaceData, devDetailData, DevInterfaceDetailDataSize, ref reqSize, IntPtr.Zero);

                // The path begins right after the 4-byte cbSize field.
                pData = new IntPtr(devDetailData.ToInt64() + 4);

                devicePath = Marshal.PtrToStringAuto(pData);
            }

            // Cleanup runs on every path, success or failure.
            if (devInfo != (IntPtr)(-1))
            {
                SetupAPI.SetupDiDestroyDeviceInfoList(devInfo);
            }

            if (devDetailData != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(devDetailData);
            }

            devDetailData = IntPtr.Zero;
            pData = IntPtr.Zero;

            return status;

        }

        /// <summary>
        /// Bit 7 of an endpoint address gives its direction: 0x02 &amp; 0x80 = 0 means OUT and
        /// returns true, while 0x82 gives 0x80 and returns false.
        /// </summary>
        private bool UsbEndpointDirection_Out( byte addr )
        {
            byte masked;
            bool result = false;

            masked = (byte)(addr & USB_ENDPOINT_DIRECTION_MASK);

            if( masked == 0 )
            {
                result = true;
            }

            return result;
        }

        private bool UsbEndpointDirection_In( byte addr )
        {
            byte masked;
            bool result = true;

            masked = (byte)(addr & USB_ENDPOINT_DIRECTION_MASK);

            if( masked != 0 )
            {
                result = true;
            }

            return result;
        }
    }
}

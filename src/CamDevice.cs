/*
 * Drives a USB camera module over WinUSB pipes and stages its image frames in an ImageBuffer ring
 * for callers to read. SentCommand builds a command packet, writes it on eOut and optionally reads
 * a reply on eIn1 while holding a mutex shared by all instances; OpenDevice, GetDeviceInfo,
 * InitializeBoard, GetFirmUpStatus and CaptureStop all go through it. RecImageData runs the
 * receive loop: a start status on eIn1, a header and frame data on eIn2, then a readout status on
 * eIn1, storing each set in slot m_nCaptureIndex and signalling the events. Callers then poll
 * GetCaptureStatus and fetch with GetImageData, which adds m_lADOffset to every pixel.
 * SetImageSize must come before AlocImageBuffer and RecImageData, and winusb and the pipe ids must
 * be assigned before any I/O.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text;

namespace CALMELIO
{
    internal class CamDevice
    {
        public const uint REC_STATUS_START = 0x0100;
        public const string MUTEX_KEY = "CYVEBEXCLR";
        /// <summary>
        /// Caps the frame loop in RecImageData, which indexes Info.data with its counter, so one
        /// header can describe at most 100 frames.
        /// </summary>
        private const int REPEAT_MAX_TIME = 100;

        private const int MAX_DATA_INDEX = 100;
        /// <summary>
        /// Threshold compared with m_dExposureTime in the same unit; at or above it, RecImageData
        /// tolerates failed status reads instead of ending at the first one.
        /// </summary>
        private const int D_RETRY_EXPOSURETIME = 7000000;
        /// <summary>
        /// Counter frequency and start count used to timestamp frames: ms = (counter -
        /// m_lStartTime) * 1000 / m_lFreq, e.g. freq 10,000,000 and a delta of 25,000,000 gives
        /// 2500 ms; a zero frequency throws and ends the capture with the error flag set.
        /// </summary>
        public long m_lFreq;
        public long m_lStartTime;

        public bool m_bBoardType;                   //BUFFER = 1 BOARD : true  BUFFER = 4 BOARD : false
        public long m_lReadOutTime;                 //カメラの読出し時間
        public bool m_bFirmCurrupted;               //ファーム破壊状態フラグ
        /// <summary>
        /// 0 receives one data set of m_nDataCount frames and stops, 1 repeats sets of m_nTransmit
        /// frames, and any other value repeats sets of m_nDataCount frames.
        /// </summary>
        public long m_lCaptureMode;
        /// <summary>
        /// Written by SetCaptureFlag and cleared by AbortCapture, by trigger-mode completion and on
        /// every exit from RecImageData.
        /// </summary>
        public bool m_bCaptureFlag;
        public long m_lSerialNo;                    //シリアル番号

        /// <summary>
        /// Starts at -1 so the first header received lands in slot 0; wraps to 0 on reaching
        /// m_nCaptureFrame, e.g. with 4 slots it runs 0,1,2,3,0.
        /// </summary>
        public long m_nCaptureIndex;                //最後に画像を取り込んだバッファインデックス
        /// <summary>
        /// Used as the ring length for both buffer indices and returned to callers as
        /// nReservedBufferNo by GetCaptureStatus.
        /// </summary>
        public long m_nCaptureFrame;                //取り込み予定フレーム数
        /// <summary>
        /// Frames per data set in trigger mode and modes other than 1; the byte count for a set is
        /// X * Y * m_nDataCount * 2.
        /// </summary>
        public long m_nDataCount;                   //撮り込みデータ数
        /// <summary>
        /// Frames per buffer slot; it scales the sizes in GetImageData, AlocImageBuffer and the
        /// mode-1 data set, and defaults to 1.
        /// </summary>
        public long m_nTransmit;                    //DMAs転送回数
        public long m_nSendFrameCount;              //バッファから送信したフレーム数

        /// <summary>
        /// Advances only when a readout-complete status (1152) arrives, so it trails
        /// m_nCaptureIndex while a set is still being received.
        /// </summary>
        public long m_nCapturedIndex;               //画像取込作業をしているバッファインデックス
        /// <summary>
        /// Set on any failed pipe read, unexpected status, lost frame or exception in RecImageData;
        /// cleared at the start of RecImageData and by SetCaptureFlag(true).
        /// </summary>
        public bool m_bCaptureErrFlag;              //キャプチャーエラー発生で賢者モード強制突入フラグ
        public double m_dExposureCycle;
        public double m_dExposureTime;

        public long m_nCaptureMode;
        /// <summary>
        /// The constructor sets exposure limits of 1.0 to 10,000,000.0 and cycle limits of 600.0 to
        /// 10,000,000.0.
        /// </summary>
        public double m_dUpperExposure;
        public double m_dLowerExposure;
        public double m_dUpperCycle;
        public double m_dLowerCycle;
        /// <summary>
        /// Counts readout-complete statuses; GetCaptureStatus subtracts m_nSendFrameCount from it
        /// to report frames not yet fetched.
        /// </summary>
        private long m_nCapturedFrame;              //画像取込済みフレーム数

        private ImageBuffer m_cImageBuffer;         //ImageBufferクラスのインスタンス
        public Mutex m_hDevMutex;

        /// <summary>
        /// Signed, so a negative value lowers pixels; GetImageData clamps each result to 0..65535.
        /// </summary>
        public long m_lADOffset;                     //加算用AD Offset値

        /// <summary>
        /// Filled in place by GetModuleProperty during OpenDevice; its pixel count is the width
        /// reported by GetCCDSize.
        /// </summary>
        private Usb2Struct.CModuleProperty m_stModuleProperty;
        private Usb2Struct.CModuleInformation m_stModuleInfo;

        private Usb2Struct.CSpectroInformation m_stSpectroInfo;

        private Usb2Struct.CDataPositionProperty m_stDataPositionProperty;
        private Usb2Struct.CDataTriggerOffsetProperty m_stDataTriggerOffsetProperty;
        private Usb2Struct.CExposureProperty m_stExposureProperty;
        private Usb2Struct.CAdOffsetProperty m_stAdOffsetProperty;
        private Usb2Struct.CCoolingProperty m_stCoolingProperty;
        private Usb2Struct.CWaveLengthProperty m_stWaveLengthProperty;
        private Usb2Struct.Reserved m_stReserved;

        /// <summary>
        /// Set only through SetImageSize; every buffer and byte count in this class derives from X
        /// * Y, so both must be nonzero before allocating or capturing.
        /// </summary>
        private long m_lImageSizeX;                 //画像サイズX
        private long m_lImageSizeY;                 //画像サイズY

        private long m_lFirmMajor;                  //ファームバージョン上位
        private long m_lFirmMinor;                  //ファームバージョン下位

        public long m_nTrrigerMode;

        /// <summary>
        /// Static, so commands from all CamDevice instances are serialized in SentCommand.
        /// </summary>
        private static Mutex m_mutex;
        /// <summary>
        /// Carries all pipe I/O; it is not created here and must be assigned before OpenDevice,
        /// CheckDevice or RecImageData.
        /// </summary>
        public WinUSB winusb;
        public USBRemovableCheck m_USBRMVCHK;
        /// <summary>
        /// Pipe ids: eOut carries commands, eIn1 carries replies and status words, eIn2 carries
        /// headers and image data.
        /// </summary>
        public byte eOut;
        public byte eIn1;
        public byte eIn2;
        //シグナルハンドル
        private ManualResetEvent m_hEventImgReady;       //画像完了シグナル
        /// <summary>
        /// These events are manual-reset and this class only ever calls Set on them, so whoever
        /// waits must reset them.
        /// </summary>
        private ManualResetEvent m_hEventValidBegin;     //転送開始通知
        private ManualResetEvent m_hEventLostFrame;      //ロストフレーム通知

        /// <summary>
        /// Performance-counter calls used by the Wrap methods to timestamp frames.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool QueryPerformanceFrequency(out long lpFrequency);
        [DllImport("kernel32.dll")]
        private static extern bool QueryPerformanceCounter(out long lpPerformanceCount);

        /// <summary>
        /// Set on a lost frame; GetCaptureStatus returns false once for it and clears it.
        /// </summary>
        private bool m_bAbortCapture;

        /// <summary>
        /// Only its first two characters are read, by IsInGaAs and Is30000BootSize.
        /// </summary>
        private string m_strUnitID;
        private Usb2Struct.HeaderInfo m_Info;

        /// <summary>
        /// Any exception during setup is swallowed, leaving the fields not yet set at their
        /// language defaults.
        /// </summary>
        public CamDevice()
        {
            try
            {
                m_cImageBuffer = new ImageBuffer();     //ImageBufferクラスのインスタンス生成

                // Each module has its own events; SetEventHandle swaps them for caller-owned events.
                m_hEventImgReady = new ManualResetEvent(false);
                m_hEventValidBegin = new ManualResetEvent(false);
                m_hEventLostFrame = new ManualResetEvent(false);

                //デフォルト値の設定
                m_lFirmMajor = 0;
                m_lFirmMinor = 0;
                m_lSerialNo = 0;
                m_nCapturedFrame = 0;
                m_lImageSizeX = 0;
                m_lImageSizeY = 0;
                m_lCaptureMode = 0;
                m_lReadOutTime = 0;

                m_bCaptureFlag = false;
                m_bBoardType = true;
                m_bFirmCurrupted = false;

                m_stModuleProperty = new Usb2Struct.CModuleProperty();

                m_nCaptureFrame = 0;
                // Both ring indices start at -1 so the first increment selects slot 0.
                m_nCaptureIndex = -1;
                m_nCapturedIndex = -1;

                m_nTransmit = 1;
                m_dUpperExposure = 10000000.0;
                m_dLowerExposure = 1.0;
                m_dUpperCycle = 10000000.0;
                m_dLowerCycle = 600.0;

                m_bAbortCapture = false;
                m_nSendFrameCount = 0;
                m_bCaptureErrFlag = false;

                m_lADOffset = 0;

                m_lFreq = 0;
                m_lStartTime = 0;
                m_nTrrigerMode = 0;

                // One mutex for every instance, made by the first.
                if (m_mutex == null)
                {
                    m_mutex = new Mutex();
                }

                m_Info = new Usb2Struct.HeaderInfo();
            }
            catch (System.Exception)
            {

            }
        }

        //CCD縦横サイズ取得
        public bool GetCCDSize(ref long x, ref long y)
        {
            // Height is always reported as 1; width is zero until OpenDevice has loaded the module
            // property.
            x = m_stModuleProperty.pixel;
            y = 1;

            return true;
        }

		//バッファ数取得
        public long GetBufferSize()
        {
            return m_cImageBuffer.m_nBufferCount;
        }

        //Header情報取得
        public bool GetImageHeader(long nBufferNo, ushort[] pBuffer, long frame)
        {
            bool fResult = false;
            long lRecvlen = 0;

            char[] cBuffer = null;

            // One header per frame, so the char buffer holds frame * header size characters.
            lRecvlen = frame * Usb2Struct.HeaderInfo.GetSize();

            try
            {
                cBuffer = new char[(lRecvlen)];

                fResult = m_cImageBuffer.GetHeader((uint)(nBufferNo), cBuffer, (uint)Usb2Struct.HeaderInfo.GetSize(), frame);

                // Converts pairs of chars into shorts; pBuffer.Length bounds the conversion, so an
                // oversized array reads past the filled data.
                ChngType.AryCharToAryShort(cBuffer, pBuffer, pBuffer.Length);
            }
            catch (System.Exception)
            {
                return false;
            }

            return fResult;
        }

        //取込みバッファから撮り込んだ画像を取得
        public bool GetImageData(long nBufferNo, ushort[] pBuffer, long frame, ulong[] pTime)
        {
            bool fResult = false;

            char[] cBuffer = null;

            long ulWork = 0;

            try
            {
                // Two chars per 16-bit pixel, e.g. X=1024, Y=1, frame=2, m_nTransmit=1 gives 4096
                // chars for 2048 pixels.
                cBuffer = new char[(m_lImageSizeX * m_lImageSizeY * frame * m_nTransmit * 2)];

                // ImageBuffer fills pTime with the timestamps RecImageData stored alongside each
                // frame.
                fResult = m_cImageBuffer.GetData((uint)(nBufferNo),
                                                (uint)m_nTransmit,
                                                cBuffer,
                                                (uint)(m_lImageSizeX * m_lImageSizeY * m_nTransmit),
                                                pTime,
                                                frame);

                // pBuffer must hold at least X * Y * frame * m_nTransmit elements or the
                // conversion throws and the method returns false.
                ChngType.AryCharToAryShort(cBuffer, pBuffer,
                   (int)(m_lImageSizeX * m_lImageSizeY * frame * m_nTransmit));

                // GetCaptureStatus subtracts this running total to report frames waiting to be
                // fetched.
                m_nSendFrameCount = m_nSendFrameCount + frame;

                //アナログオフセット設定値と実際に設定されたADOffset値を加算する
                for (int i = 0; i < m_lImageSizeX * m_lImageSizeY * frame * m_nTransmit; i++)
                {
                    ulWork = pBuffer[i];
                    ulWork = ulWork + m_lADOffset;

                    if (ulWork < 0)
                    {
                        ulWork = 0;
                    }
                    if (ulWork > 65535)
                    {
                        ulWork = 65535;
                    }

                    pBuffer[i] = (ushort)ulWork;
                }

            }
            catch (System.Exception)
            {
                return false;
            }

            return fResult;
        }

        //ファーム書き込み進捗ステータスチェック
        public long GetFirmUpStatus(uint dwDataSize)
        {
            // Returns -1 on failure, 100 when the check passed, and a progress value otherwise.
            char[] lpRecBuffer = null;
            char[] cWork = null;
            uint dwNumberOfBytesRead = 0;
            uint dwRecData = 0;
            ulong lpNumberOfBytesRead = 0;
            ushort usRomId = 0;
            ushort usStatus = 0;
            ushort usPercentage = 0;
            long fResult = 0;

            try
            {
                lpRecBuffer = new char[32];
                cWork = new char[2];

                // The size is scaled down by 128 before being compared with the percentage field
                // while the check runs.
                dwDataSize = dwDataSize / 128;
                dwRecData = 6; // ROM_Id[2bytes] Status[2bytes] Percentage[2bytes]

                // Command 0 with a 6-byte reply; the same command is used by InitializeBoard.
                if (!SentCommand(0, null, 0, ref lpRecBuffer, dwRecData, ref lpNumberOfBytesRead))
                {
                    return -1;
                }

                //受信データ取得
                dwNumberOfBytesRead = (uint)lpNumberOfBytesRead;
                // Anything other than a complete 6-byte reply counts as failure.
                if (dwNumberOfBytesRead != 6)
                {
                    return -1;
                }

                Array.Copy(lpRecBuffer, 0, cWork, 0, 2);
                usRomId = ChngType.AryCharToShort(cWork);

                Array.Copy(lpRecBuffer, 2, cWork, 0, 2);
                usStatus = ChngType.AryCharToShort(cWork);

                Array.Copy(lpRecBuffer, 4, cWork, 0, 2);
                usPercentage = ChngType.AryCharToShort(cWork);

                // The ROM id field must carry this marker or the reply is rejected.
                if (usRomId != 0x55AA)
                {
                    return -1;
                }

                // Transfer reports percentage + 1; checking maps into 5..95, e.g. size 12800
                // scales to 100 and percentage 50 gives 5 + 0.9 * 50 = 50; once the percentage
                // reaches the scaled size it reports 99.
                switch (usStatus)
                {
                    case 0:                     //ファーム転送中
                        fResult = usPercentage + 1;
                        break;
                    case 1:                     //ファームチェック中
                        if (dwDataSize > usPercentage)
                        {
                            fResult = 5 + (long)((double)90 / dwDataSize * usPercentage);
                        }
                        else
                        {
                            fResult = 99;
                        }
                        break;
                    case 0x8000:                //チェックNG
                        fResult = -1;
                        break;
                    case 0xffff:                //チェックOK
                        fResult = 100;
                        break;
                    default:
                        fResult = -1;
                        break;
                }

            }
            catch (System.Exception)
            {
                fResult = -1;
            }

            return fResult;
        }

        //シグナルハンドルを設定
        public bool SetEventHandle(long nId, ManualResetEvent hEvent)
        {
            // Only ids 0, 1 and 2 are accepted; any other id returns false and changes nothing. A
            // null event is stored as given and makes a later Set throw inside RecImageData, which
            // ends the capture with the error flag.
            bool fResult = false;
            try
            {
                switch (nId)
                {
                    case 0:     //画像完了シグナル
                        m_hEventImgReady = hEvent;
                        fResult = true;
                        break;
                    case 1:     //転送開始通知
                        m_hEventValidBegin = hEvent;
                        fResult = true;
                        break;
                    case 2:     //ロストフレーム通知
                        m_hEventLostFrame = hEvent;
                        fResult = true;
                        break;
                }
            }
            catch (System.Exception)
            {
                return false;
            }

            return fResult;
        }

        //撮り込み画像のサイズを取得
        public bool GetImageSize(ref long x, ref long y)
        {
            x = m_lImageSizeX;
            y = m_lImageSizeY;
            return true;
        }

        //撮り込み画像のサイズを設定
        public bool SetImageSize(long x, long y)
        {
            m_lImageSizeX = x;
            m_lImageSizeY = y;
            return true;
        }

        //撮り込みステータスを取得
        public bool GetCaptureStatus(ref long nFrame, ref long nNewBufferNo, ref long nReservedBufferNo)
        {
            // Frames captured but not yet fetched, e.g. 7 captured and 5 sent gives 2.
            nFrame = m_nCapturedFrame - m_nSendFrameCount;
            nNewBufferNo = m_nCapturedIndex;
            nReservedBufferNo = m_nCaptureFrame;

            // A lost frame is reported once: this call returns false and clears the flag, so the
            // next call returns true.
            if (m_bAbortCapture == true)
            {
                m_bAbortCapture = false;
                return false;
            }

            return true;
        }

        //撮り込み動作を強制あぼーとする
        public bool AbortCapture()
        {
            // Only the flag is cleared; the receive loop in RecImageData does not test it.
            m_bCaptureFlag = false;

            return true;
        }

        //撮り込みステータス用のフラグをチェックする
        public bool SetCaptureFlag(bool bFlag)
        {
            m_bCaptureFlag = bFlag;

            // Starting a capture zeroes the counters and puts both ring indices back to -1;
            // passing false only clears the flag.
            if (m_bCaptureFlag == true)
            {
                //画像取込済みフレーム数を監視ステータスを初期化
                m_nCapturedFrame = 0;
                m_nCaptureIndex = -1;
                m_nCapturedIndex = -1;
                m_nSendFrameCount = 0;
                m_bCaptureErrFlag = false;
            }

            return true;
        }

        //撮り込み動作を設定
        public bool SetCaptureMode(long lCaptureMode)
        {
            m_lCaptureMode = lCaptureMode;
            return true;
        }

        //撮り込み速度で撮影した画像を取り込むW.Sスレッド用ループ関数
        public long RecImageData()
        {
            // Returns 1 only when a trigger-mode data set completes; every other exit, including
            // cancel, error and device loss, returns -1.
            long fResult = -1;

            uint dwNumberOfBytesRead = 0;
            uint dwNumberOfBytesWork = 0;
            Usb2Struct.HeaderInfo Info = null;
            ushort usSendData = 0;
            long ulDataSize = 0;
            int nRetExpTime = 0;
            long lTimeout = 0;
            long ulTime = 0;
            bool bCaptureEnd = false;

            //転送データ構造体準備
            ModuleComm.CAMERA_READOUT_TIME cSTtime = null;

            char[] pcRecBuffer;     //受信用画像バッファ
            try
            {
                cSTtime = new ModuleComm.CAMERA_READOUT_TIME();

                // Receive area for a single frame of X * Y 16-bit pixels.
                pcRecBuffer = new char[m_lImageSizeX * m_lImageSizeY * 2];
                Info = new Usb2Struct.HeaderInfo();
            }
            catch (OutOfMemoryException)
            {
                return -1;
            }

            if (pcRecBuffer == null)
            {
                return -1;
            }

            // Stays -1 until a readout-complete status arrives.
            m_lReadOutTime = -1;

            m_bCaptureErrFlag = false;

            if (m_lCaptureMode == 0)            //トリガモード
            {
                // Bytes still expected in the current data set, e.g. X=1024, Y=1, m_nDataCount=3
                // gives 6144 bytes, three frames of 2048.
                ulDataSize = m_lImageSizeX * m_lImageSizeY * m_nDataCount * 2;
            }
            else if (m_lCaptureMode == 1)       //連続モード
            {
                ulDataSize = m_lImageSizeX * m_lImageSizeY * m_nTransmit * 2;
            }
            else
            {
                ulDataSize = m_lImageSizeX * m_lImageSizeY * m_nDataCount * 2;
            }

            try
            {
                // Each pass handles one cycle: wait for the start status, read one header, read
                // the frames it lists, then wait for the readout status.
                do
                {
                    usSendData = 0;

                    // Waits on eIn1 for a 2-byte status word; only exact 2-byte reads are judged
                    // below.
                    while (true)
                    {
                        dwNumberOfBytesRead = 2;

                        char[] cWork = new char[2];
                        cWork = ChngType.ShortToAryChar(usSendData);

                        //受信待ちを開始する
                        byte[] bBuffer = Encoding.Default.GetBytes(cWork);
                        // The byte array only serves as the receive area; its initial content is
                        // overwritten by the read.
                        if (!winusb.WinUSB_readPipe(eIn1, bBuffer, ref dwNumberOfBytesRead, (IntPtr)0))
                        {
                            //リード失敗

                            // リトライ
                            // 露光時間 < 7秒　→　NG
                            // 露光時間 >= 7秒　→　3回リトライまで
                            if (m_lCaptureMode != 2 && m_dExposureTime < D_RETRY_EXPOSURETIME)
                            {
                                m_bCaptureErrFlag = true;
                                bCaptureEnd = true;
                                break;
                            }
                            else if (m_dExposureTime >= D_RETRY_EXPOSURETIME)
                            {
                                if (nRetExpTime == 3)
                                {
                                    nRetExpTime = 0;
                                    m_bCaptureErrFlag = true;
                                    bCaptureEnd = true;
                                    break;
                                }
                                nRetExpTime++;
                            }
                        }
                        else //デバイスからの読み出しが成功した場合
                        {
                            // 露光7秒超えた場合はリトライカウンタクリア
                            if (m_dExposureTime >= D_RETRY_EXPOSURETIME)
                            {
                                nRetExpTime = 0;
                            }
                            for (int i = 0; i < (int)dwNumberOfBytesRead; i++)
                            {
                                cWork[i] = Convert.ToChar(bBuffer[i]);
                            }
                        }

                        usSendData = ChngType.AryCharToShort(cWork);

                        dwNumberOfBytesWork = dwNumberOfBytesRead;
                        if (dwNumberOfBytesWork == 2)
                        {
                            // 640 moves on to the header, 384 ends quietly without the error flag,
                            // 128 and 896 keep waiting, and any other word ends with the error
                            // flag.
                            if (usSendData == 640)  //0x0280 データ取得開始通知
                            {
                                m_hEventValidBegin.Set();
                                break;
                            }
                            else if (usSendData == 384) // 0x0180 キャンセル通知
                            {
                                bCaptureEnd = true;
                                break;
                            }
                            else if (usSendData == 128 || usSendData == 896) // 0x0080 エラー / 0x0380 中断通知
                            {
                                //受信待ちを継続する
                            }
                            else
                            {
                                m_bCaptureErrFlag = true;
                                bCaptureEnd = true;
                                break;
                            }
                        }

                        // Yields the time slice so the polling loop does not monopolize the CPU.
                        Thread.Sleep(0);

                    }

                    if (bCaptureEnd)
                    {
                        break;
                    }

                    //取り出しデータのヘッダーを取得

                    for (lTimeout = 0; lTimeout < REPEAT_MAX_TIME; lTimeout++)
                    {
                        dwNumberOfBytesRead = (uint)(Usb2Struct.HeaderInfo.GetSize());

                        char[] cBufferWork = new char[dwNumberOfBytesRead];
                        byte[] bBuffer = Encoding.Default.GetBytes(cBufferWork);
                        //受信待ちを開始する
                        if (!winusb.WinUSB_readPipe(eIn2, bBuffer, ref dwNumberOfBytesRead, (IntPtr)0))
                        {
                            bCaptureEnd = true;
                            break;
                        }

                        for (int i = 0; i < (int)dwNumberOfBytesRead; i++)
                        {
                            cBufferWork[i] = Convert.ToChar(bBuffer[i]);
                        }
                        Info.SetArrayChar(cBufferWork);

                        break;
                    }

                    if (bCaptureEnd)
                    {
                        break;
                    }

                    // リトライ回数オーバ
                    if (lTimeout == REPEAT_MAX_TIME)
                    {
                        m_bCaptureErrFlag = true;
                        break;
                    }

                    dwNumberOfBytesWork = dwNumberOfBytesRead;
                    // Only a full-size header advances the ring slot and reads frames; a short
                    // header skips straight to the readout-status wait.
                    if ((int)dwNumberOfBytesRead == Usb2Struct.HeaderInfo.GetSize())
                    {
                        m_nCaptureIndex++;
                        if (m_nCaptureIndex >= m_nCaptureFrame)
                        {
                            m_nCaptureIndex = 0;
                        }

                        char[] cBufferWork = new char[Usb2Struct.HeaderInfo.GetSize()];
                        Info.GetArrayChar(ref cBufferWork);
                        //受信したヘッダー情報を格納する
                        m_cImageBuffer.SetHeader((uint)(m_nCaptureIndex),
                                                 cBufferWork,
                                                 (uint)(Usb2Struct.HeaderInfo.GetSize()));

                        // Info.data[n] nonzero marks frame n as present; reading stops at the
                        // first zero entry, when the set is complete, or after REPEAT_MAX_TIME
                        // entries.
                        for (lTimeout = 0; lTimeout < REPEAT_MAX_TIME; lTimeout++)
                        {
                            if (Info.data[lTimeout] == 0 || ulDataSize <= 0)
                            {
                                break;
                            }

                            // Each read requests exactly one frame of X * Y * 2 bytes.
                            dwNumberOfBytesRead = (uint)(m_lImageSizeX * m_lImageSizeY * 2);

                            byte[] bBuffer = Encoding.Default.GetBytes(pcRecBuffer);
                            //受信待ちを開始する
                            if (!winusb.WinUSB_readPipe(eIn2, bBuffer, ref dwNumberOfBytesRead, (IntPtr)0))
                            {
                                dwNumberOfBytesWork = dwNumberOfBytesRead;
                                m_bCaptureErrFlag = true;
                                bCaptureEnd = true;
                                break;
                            }
                            else
                            {
                                for (int i = 0; i < (int)dwNumberOfBytesRead; i++)
                                {
                                    pcRecBuffer[i] = Convert.ToChar(bBuffer[i]);
                                }

                            }

                            QueryPerformanceCounterWrap(ref ulTime);

                            // Milliseconds since m_lStartTime, stored with the frame so
                            // GetImageData can hand it back in pTime.
                            ulong ulTime2 = (ulong)((ulTime - m_lStartTime) * 1000 / m_lFreq);

                            // Frame n of the header goes into sub-index n of the current slot.
                            m_cImageBuffer.SetData((uint)(m_nCaptureIndex),
                                                  (uint)(lTimeout),
                                                  pcRecBuffer,
                                                  (uint)(m_lImageSizeX * m_lImageSizeY),
                                                  ulTime2);
                            dwNumberOfBytesWork = dwNumberOfBytesRead;
                            // A short frame read treats the set as finished: zeroing ulDataSize
                            // makes the completion step below run.
                            if (dwNumberOfBytesRead != m_lImageSizeX * m_lImageSizeY * 2)
                            {
                                ulDataSize = 0;
                                break;
                            }

                            // For example 6144 - 2048 leaves 4096 bytes, two more frames.
                            ulDataSize = ulDataSize - dwNumberOfBytesWork;
                        }

                        if (bCaptureEnd)
                        {
                            break;
                        }
                    }

                    // Waits on eIn1 for the readout status: 384 ends with the error flag, 128
                    // moves on, 1152 records the readout time and advances the captured counters,
                    // 1408 is a lost frame, and anything else keeps waiting.
                    for (; ; )
                    {
                        dwNumberOfBytesRead = (uint)(ModuleComm.CAMERA_READOUT_TIME.GetSize());

                        char[] cBufferWork3 = new char[dwNumberOfBytesRead];
                        byte[] bBuffer = Encoding.Default.GetBytes(cBufferWork3);

                        //受信待ちを開始する
                        if (!winusb.WinUSB_readPipe(eIn1, bBuffer, ref dwNumberOfBytesRead, (IntPtr)0))
                        {
                            m_bCaptureErrFlag = true;
                            bCaptureEnd = true;
                            break;
                        }
                        else
                        {
                            for (int i = 0; i < (int)dwNumberOfBytesRead; i++)
                            {
                                cBufferWork3[i] = Convert.ToChar(bBuffer[i]);
                            }

                            cSTtime.SetArrayChar(cBufferWork3);

                        }

                        dwNumberOfBytesWork = dwNumberOfBytesRead;
                        if (dwNumberOfBytesWork >= 2)
                        {
                            if (cSTtime.wSTATUS == 384)
                            //取り込みがキャンセルされたら中断
                            {
                                m_bCaptureErrFlag = true;
                                bCaptureEnd = true;
                                break;
                            }
                            else if (cSTtime.wSTATUS == 128)
                            {
                                break;
                            }
                            else if (cSTtime.wSTATUS == 1152)
                            {
                                m_lReadOutTime = (cSTtime.wTimeL << 16) | cSTtime.wTimeH;
                                m_nCapturedFrame++;
                                m_nCapturedIndex++;
                                // The captured index wraps at the same ring length as the capture
                                // index.
                                if (m_nCapturedIndex >= m_nCaptureFrame)
                                {
                                    m_nCapturedIndex = 0;
                                }
                                break;
                            }
                            else
                            {
                                if (cSTtime.wSTATUS == 1408)
                                //ロストフレームを検出
                                {
                                    // Signals the caller, makes the next GetCaptureStatus return
                                    // false and ends the loop.
                                    m_hEventLostFrame.Set();
                                    m_bAbortCapture = true;
                                    m_bCaptureErrFlag = true;
                                    bCaptureEnd = true;
                                    break;
                                }
                            }

                        }
                        Thread.Sleep(0);
                    }

                    if (bCaptureEnd)
                    {
                        break;
                    }

                    // Once the set is complete, the ready event fires; trigger mode returns 1,
                    // while the other modes reload the byte count and continue.
                    if (ulDataSize <= 0)
                    {
                        if (m_lCaptureMode == 0)
                        {
                            m_bCaptureFlag = false;
                        }

                        //CPUから画像取り込み完了シグナルをセット
                        m_hEventImgReady.Set();

                        //トリガモードの場合ここで処理終了
                        if (m_lCaptureMode == 0)
                        {
                            fResult = 1;
                            break;
                        }
                        else if (m_lCaptureMode == 1)
                        {
                            ulDataSize = m_lImageSizeX * m_lImageSizeY * m_nTransmit * 2;
                        }
                        else
                        {
                            ulDataSize = m_lImageSizeX * m_lImageSizeY * m_nDataCount * 2;
                        }
                    }

                }
                while (CheckDevice() == true && (m_lCaptureMode != 0 || ulDataSize != 0));
            }
            catch (System.Exception)
            {
                m_bCaptureErrFlag = true;
            }
            finally
            {
                // Runs on every exit path, including exceptions, so callers always see the capture
                // as stopped.
                m_bCaptureFlag = false;
            }

            return fResult;

        }

        //ImageBufferのバッファを確保
        public bool AlocImageBuffer(long nBuffer)
        {
            bool bResult = false;

            // Slot size in pixels is X * Y * m_nTransmit, so SetImageSize must precede this call.
            m_cImageBuffer.m_nImageDataSize = (uint)(m_lImageSizeX * m_lImageSizeY * m_nTransmit);

            //バッファ確保
            bResult = m_cImageBuffer.AlocBuffer((uint)nBuffer, m_nTransmit);

            return bResult;
        }

        //ファームバージョン取得
        public void GetFirmVer(ref long rlMajor, ref long rlMinor)
        {
            rlMajor = m_lFirmMajor;
            rlMinor = m_lFirmMinor;
        }

        //デバイスの状態チェック
        public bool CheckDevice()
        {
            bool fResult = false;

            if (winusb.WinUSB_checkDevice())
            {
                fResult = true;
            }

            return fResult;
        }

        //USBデバイスに送信する
        public bool SentCommand(uint dwCommand, char[] lpWriteBuffer, uint nNumberOfBytesToWrite, ref char[] lpRecBuffer, uint nNumberOfBytesToRead, ref ulong lpNumberOfBytesRead)
        {
            bool fResult = false;

            uint dwNumberOfBytesWrite = 0;
            uint dwNumberOfBytesRead = 0;

            // The packet is 8 bytes longer than the payload, e.g. a 4-byte payload is sent as 12
            // bytes.
            uint dwSendSize = nNumberOfBytesToWrite + 8;

            ModuleComm.CAMERA_COMM_FORMAT cComm = null;
            char[] cBuffer;
            byte[] bBuffer;

            try
            {

                // One static mutex covers every instance, so one command and its reply run at a
                // time; a command that throws releases it in the catch below.
                m_mutex.WaitOne();

                cComm = new ModuleComm.CAMERA_COMM_FORMAT();

                if (cComm != null)
                {
                    cComm.dwCommand = dwCommand;
                    cComm.dwLen = nNumberOfBytesToWrite;

                    // The payload array is sized to the write length; with a null write buffer it
                    // stays zero-filled.
                    Array.Resize(ref cComm.byData, (int)nNumberOfBytesToWrite);
                    if (lpWriteBuffer != null)
                    {
                        Array.Copy(lpWriteBuffer, 0, cComm.byData, 0, (int)nNumberOfBytesToWrite);
                    }

                    dwNumberOfBytesWrite = dwSendSize;
                    cBuffer = new char[dwNumberOfBytesWrite];
                    cComm.GetArrayChar(cBuffer);
                    // The out pipe is reset before every write, and eIn1 before every read further
                    // down.
                    winusb.WinUSB_resetPipe(eOut);

                    bBuffer = new byte[cBuffer.Length];
                    for (int n = 0; n < cBuffer.Length; n++)
                    {
                        bBuffer[n] = (byte)(cBuffer[n]);
                    }
                    if (winusb.WinUSB_writePipe(eOut, bBuffer, ref dwNumberOfBytesWrite, (IntPtr)0))
                    {
                        // With no reply expected, a successful write alone is success.
                        if (nNumberOfBytesToRead > 0)
                        {
                            dwNumberOfBytesRead = nNumberOfBytesToRead;
                            winusb.WinUSB_resetPipe(eIn1);
                            // lpRecBuffer must be non-null here; its length, not
                            // nNumberOfBytesToRead, sizes the receive array, and the whole array
                            // is copied back.
                            bBuffer = new byte[lpRecBuffer.Length];
                            for (int n = 0; n < lpRecBuffer.Length; n++)
                            {
                                bBuffer[n] = (byte)(lpRecBuffer[n]);
                            }
                            if (winusb.WinUSB_readPipe(eIn1, bBuffer, ref dwNumberOfBytesRead, (IntPtr)0))
                            {
                                // Only a successful read sets success, but the byte count below is
                                // returned either way.
                                fResult = true;
                            }

                            int i = 0;
                            foreach (byte ch in bBuffer)
                            {
                                lpRecBuffer[i++] = (char)ch;
                            }

                            lpNumberOfBytesRead = dwNumberOfBytesRead;
                        }
                        else
                        {
                            fResult = true;
                        }
                    }

                }

                m_mutex.ReleaseMutex();
            }
            catch (System.Exception)
            {
                m_mutex.ReleaseMutex();
                return false;
            }

            return fResult;
        }


        //デバイスをオープン
        public bool OpenDevice(string strDeviceName)
        {
            bool fResult = false;

            // The name is only checked for null; it is not used further.
            if (strDeviceName == null)
            {
                return false;
            }

            InitializeBoard();

            m_bFirmCurrupted = false;

            // Success depends on GetDeviceInfo alone; the module property is then loaded into
            // m_stModuleProperty.
            if (GetDeviceInfo())// GetDeviceInfo
            {
                GetModuleProperty(m_stModuleProperty);

                m_bFirmCurrupted = true;
                fResult = true;
            }
            else
            {
                fResult = false;
            }

            return fResult;
        }

        //USB-HSS3ストップ
        public long CaptureStop()
        {
            // Returns 0 when command 49 is sent, and 3 on failure or exception.
            long fResult = 3;
            ulong lpNumberOfBytesRead = 0;
            char[] lpRecBuffer = null;
            try
            {
                if (SentCommand(49, null, 0, ref lpRecBuffer, 0, ref lpNumberOfBytesRead))
                {
                    fResult = 0;
                }
                else
                {
                    fResult = 3;
                }

                return fResult;
            }
            catch (System.Exception)
            {
                fResult = 3;
            }


            return fResult;
        }

        //unitID 設定
        public void SetUnitID(String strUnitID)
        {
            m_strUnitID = strUnitID;
        }

        /// <summary>
        /// unitIDフィールドからGaAs判定結果を返す
        /// </summary>
        public bool IsInGaAs()
        {
            String splitUnitID;
            bool fResult = false;
            try
            {
                // A null or one-character unit id throws here and is reported as false.
                splitUnitID = m_strUnitID.Substring(0, 2);
                if (splitUnitID == "G2")
                {
                    fResult = true;
                }
                else
                {
                    fResult = false;
                }
            }
            catch
            {
                fResult = false;
            }

            return fResult;
        }

        /// <summary>
        /// CU30000判定結果を返す
        /// </summary>
        public bool Is30000BootSize()
        {
            String splitUnitID;
            bool fResult = false;
            try
            {
                splitUnitID = m_strUnitID.Substring(0, 2);
                // True for units whose id begins with F4 or F3.
                if (splitUnitID == "F4" || splitUnitID == "F3")
                {
                    fResult = true;
                }
                else
                {
                    fResult = false;
                }
            }
            catch
            {
                fResult = false;
            }

            return fResult;
        }

        /// <summary>
        /// 高速カウンタ周波数を取得
        /// </summary>
        public bool QueryPerformanceFrequencyWrap(ref long lFreq)
        {
            long freq = 0;
            // The API result is ignored, so the method always returns true.
            QueryPerformanceFrequency(out freq);
            lFreq = freq;
            return true;
        }

        /// <summary>
        /// 高速カウンタ値を取得
        /// </summary>
        public bool QueryPerformanceCounterWrap(ref long lCounter)
        {
            long nCounter = 0;
            QueryPerformanceCounter(out nCounter);
            lCounter = nCounter;
            return true;
        }

        //バッファ解放
        public bool ReleaseBuffer()
        {
            return m_cImageBuffer.ReleaseBuffer();
        }

        //デバイス情報取得（ファームバージョン解析）
        public bool GetDeviceInfo()
        {
            bool fResult = false;
            Usb2Struct.CModuleInformation cModuleInfo = null;
            char[] lpRecBuffer = null;
            ulong lpNumberOfBytesRead = 0;
            string strFirmware = "";
            string strMajor = "";

            try
            {
                cModuleInfo = new Usb2Struct.CModuleInformation();
                lpRecBuffer = new char[Usb2Struct.CModuleInformation.GetSize()];

                // Command 1; the reply requested is 64 bytes shorter than the structure that
                // parses it.
                if (SentCommand(1, null, 0, ref lpRecBuffer, (uint)(Usb2Struct.CModuleInformation.GetSize() - 64), ref lpNumberOfBytesRead))
                {
                    cModuleInfo.SetArrayChar(lpRecBuffer);
                    // Trailing 0xFF bytes are trimmed, then the major version is the text before
                    // the first dot, e.g. "2.15" gives major 2 and minor 15.
                    strFirmware = cModuleInfo.firmware.TrimEnd(new char[] { '\u00FF' });

                    //メジャーバージョン取得
                    for (int i = 0; i < strFirmware.IndexOf('.'); i++)
                    {
                        strMajor = strMajor + strFirmware[i];
                    }

                    if (strMajor.Length > 0)
                    {
                        try
                        {
                            m_lFirmMajor = long.Parse(strMajor);
                        }
                        catch (System.Exception)
                        {
                            // Non-numeric version text resets both parts to 0 but still counts as
                            // success.
                            m_lFirmMajor = 0;
                            m_lFirmMinor = 0;
                            return true;
                        }

                        //マイナーバージョン取得
                        if (strFirmware.Length > strMajor.Length + 1)
                        {
                            string strMinor = "";
                            for (int i = strMajor.Length + 1; i < strFirmware.Length; i++)
                            {
                                strMinor = strMinor + strFirmware[i];
                            }

                            if (strMinor.Length > 0)
                            {
                                try
                                {
                                    m_lFirmMinor = long.Parse(strMinor);
                                }
                                catch (System.Exception)
                                {
                                    m_lFirmMajor = 0;
                                    m_lFirmMinor = 0;
                                    return true;
                                }
                            }
                        }
                        else
                        {
                            m_lFirmMinor = 0;
                        }
                    }

                    fResult = true;
                }
                else
                {
                    fResult = false;
                }
            }
            catch (System.Exception)
            {
                fResult = false;
            }

            return fResult;
        }

        //デバイスの取り外しチェック
        public bool IsRemoveDevice()
        {
            bool fResult = false;

            // Without a removal checker the device is reported as still attached.
            if (m_USBRMVCHK != null)
            {
                fResult = m_USBRMVCHK.IsRemoveDevice();
            }

            return fResult;
        }

        //モジュールプロパティ取得
        private bool GetModuleProperty(Usb2Struct.CModuleProperty CModuleProperty)
        {
            bool fResult = false;
            ulong lpNumberOfBytesRead = 0;

            try
            {
                Usb2Struct.CModuleProperty cProperty = new Usb2Struct.CModuleProperty();
                char[] lpRecBuffer = new char[Usb2Struct.CModuleProperty.GetSize()];

                // Command 3; only the six listed fields are copied into the caller's object, which
                // is updated in place.
                if (SentCommand(3, null, 0, ref lpRecBuffer, (uint)Usb2Struct.CModuleInformation.GetSize(), ref lpNumberOfBytesRead))
                {
                    cProperty.SetArrayChar(lpRecBuffer);

                    CModuleProperty.binningmode = cProperty.binningmode;
                    CModuleProperty.capturemode = cProperty.capturemode;
                    CModuleProperty.pixel = cProperty.pixel;
                    CModuleProperty.resolution = cProperty.resolution;
                    CModuleProperty.triggermode = cProperty.triggermode;
                    CModuleProperty.triggerpolarity = cProperty.triggerpolarity;

                    fResult = true;
                }
            }
            catch (System.Exception)
            {
                return false;
            }

            return fResult;
        }

        //ボード初期化
        private long InitializeBoard()
        {
            // Returns 0 for status 1, -1 for the 0x55AA status, a send failure or an exception,
            // and -99 for any other status.
            long fResult = -99;
            ushort usStatus = 0;
            ulong lpNumberOfBytesRead = 0;

            try
            {
                char[] lpRecBuffer = new char[2];

                if (SentCommand(0, null, 0, ref lpRecBuffer, 2, ref lpNumberOfBytesRead))
                {
                    usStatus = ChngType.AryCharToShort(lpRecBuffer);
                    if (usStatus == 1)
                    {
                        fResult = 0;
                    }
                    else if (usStatus == 0x55AA)
                    {
                        fResult = -1;
                    }
                }
                else
                {
                    return -1;
                }
            }
            catch (System.Exception)
            {
                fResult = -1;
            }

            return fResult;
        }

        public struct LARGE_INTEGER
        {
            public uint LowPart;        // offset 00(00H)
            public Int32 HighPart;      // offset 04(04H)
            public Int32 QuadPart;
        };

    }
}

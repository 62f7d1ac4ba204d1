using System;
using CALMELIO;

namespace ModuleComm
{
    /// <summary>
    /// Return code of every USB2_ call. DCMERR_NOERROR (0) is a call that did its work;
    /// DCMERR_SUCCESS is USB2_reserved's answer for a parameter block it takes.
    /// </summary>
    public enum ERROR
    {
        DCMERR_NOERROR = 0,
        DCMERR_DRIVER = 1,
        DCMERR_DEVICEID = 2,
        DCMERR_DEVICEBUSY = 3,
        DCMERR_NOT_INITIALIZED = 4,
        DCMERR_OPENFLAG = 5,
        DCMERR_EXECPROHIBIT = 6,
        DCMERR_FIRMUPDATE = 7,
        DCMERR_FIRMCURRUPTED = 8,
        DCMERR_FIRMWARE_UPDATE_REQUIRED = 9,
        DCMERR_PARAMETER = 10,
        DCMERR_OUTOFRANGE = 11,
        DCMERR_HIGHOUTOFRANGE = 12,
        DCMERR_LOWOUTOFRANGE = 13,
        DCMERR_TRIGGER_MODE = 14,
        DCMERR_TRIGGER_POLARITY = 15,
        DCMERR_TRIGGER_OUTPUT = 16,
        DCMERR_SUBARRAY_ERROR = 17,
        DCMERR_SUBARRAY_POSITION = 18,
        DCMERR_SUBARRAY_SIZE = 19,
        DCMERR_ECGAIN_OUTOFRANGE = 20,
        DCMERR_AD_OFFSET = 21,
        DCMERR_INDEX = 22,
        DCMERR_TEMP_LOWERLIMITOVER = 23,
        DCMERR_TEMP_UPPERLIMITOVER = 24,
        DCMERR_INVALID_MEMORY = 25,
        DCMERR_CAPTURE_FRAME = 26,
        DCMERR_BUFFERING = 27,
        DCMERR_CAPTURING = 28,
        DCMERR_CAPTURING_ERROR = 29,
        DCMERR_EVENT_ID = 30,
        DCMERR_GETIMAGE = 31,
        DCMERR_FREE = 32,
        DCMERR_EEPROM = 33,
        DCMERR_NULLPOINTER = 34,
        DCMERR_CANTUPFW = 35,
        DCMERR_CANTUPFW_VERSION = 36,
        DCMERR_CANTDOWNLOADATT = 37,
        DCMERR_SUCCESS = 38
    }

    /// <summary>
    /// Command numbers sent in CAMERA_COMM_FORMAT.dwCommand. CamDevice sends some as plain
    /// numbers: 0 asks the board status (and the firmware-update status), 1 the module
    /// information, 3 the module property and 49 stops a capture.
    /// </summary>
    public enum COMMAND
    {
        USB2_GET_MODULE_INFO = 1,
        USB2_GET_SPECTRO_INFO = 2,
        USB2_GET_MODULE_PROP = 3,
        USB2_GET_DATA_POSITION_PROP = 4,
        USB2_GET_ENTRY_COUNT_PROP = 5,
        USB2_GET_ENTRY_TRANS_PROP = 6,
        USB2_GET_TIMING_OFFSET_PROP = 7,
        USB2_GET_EXPOSURE_PROP = 8,
        USB2_GET_GAIN_PROP = 9,
        USB2_GET_OFFSET_PROP = 10,
        USB2_GET_COOLING_PROP = 11,
        USB2_GET_WAVE_LENGTH_PROP = 12,
        USB2_GET_IMAGE_SIZE = 13,
        USB2_GET_CAPTURE_MODE = 14,
        USB2_SET_CAPTURE_MODE = 15,
        USB2_GET_DATA_POSITION = 16,
        USB2_SET_DATA_POSITION = 17,
        USB2_GET_ENTRY_COUNT = 18,
        USB2_SET_ENTRY_COUNT = 19,
        USB2_GET_ENTRY_TRANS = 20,
        USB2_SET_ENTRY_TRANS = 21,
        USB2_GET_TIMING_OFFSET = 22,
        USB2_SET_TIMING_OFFSET = 23,
        USB2_GET_EXPOSURE_TIME = 24,
        USB2_SET_EXPOSURE_TIME = 25,
        USB2_GET_EXPOSURE_CYCLE = 26,
        USB2_SET_EXPOSURE_CYCLE = 27,
        USB2_GET_TRIGGER_MODE = 28,
        USB2_SET_TRIGGER_MODE = 29,
        USB2_GET_TRIGGER_POLARITY = 30,
        USB2_SET_TRIGGER_POLARITY = 31,
        USB2_GET_TRIGGER_OUTPUT = 32,
        USB2_SET_TRIGGER_OUTPUT = 33,
        USB2_GET_SUBARRAY = 34,
        USB2_SET_SUBARRAY = 35,
        USB2_GET_GAIN = 36,
        USB2_SET_GAIN = 37,
        USB2_GET_OFFSET = 38,
        USB2_SET_OFFSET = 39,
        USB2_GET_COEF = 40,
        USB2_SET_COEF = 41,
        USB2_GET_TEMPERATURE = 42,
        USB2_SET_TEMPERATURE = 43,
        USB2_GET_COOLMODE = 44,
        USB2_SET_COOLMODE = 45,
        USB2_GET_AMBIENT = 46,
        USB2_START_CAPTURE = 48,
        USB2_FIRE_TRIGGER = 50,
        USB2_READ_EEPROM = 51,
        USB2_WRITE_EEPROM = 52,
        USB2_GET_STATUS_REQ = 53,
        USB2_GET_DEFECTIVE = 54,
        USB2_GET_STATUS_DATA = 55,
        USB2_SHUT_DOWN_PELTIER = 56,
        USB2_SET_ROM_DATA_START = 57,
        USB2_SET_ROM_DATA = 58,
        USB2_SET_FIRM_RW_START = 59,
        USB2_SET_FIRM_RW_DATA = 60,
        USB2_GET_FIRM_RW_CTL = 61,
        USB2_GET_BOOT_VERSION = 62
    }

    public enum GAIN_MODE
    {
        GAIN_MODE_NORMAL = Usb2Struct.Usb2GainMode.GAIN_MODE_SENSOR,
        GAIN_MODE_HIGH = Usb2Struct.Usb2GainMode.GAIN_MODE_CIRCUIT,
        GAIN_MODE_MAX = Usb2Struct.Usb2GainMode.GAIN_MODE_END
    }

    /// <summary>
    /// CamDevice.RecImageData reads 0 as single, 1 as continuous and 2 as waiting for a trigger.
    /// </summary>
    public enum CAPTURE_MODE
    {
        CAPTURE_STANDARD = 0,
        CAPTURE_FAST = 1,
        CAPTURE_BULB_LOW = 2,
        CAPTURE_BULB_HIGH = 3
    }

    /// <summary>
    /// The event ids that CamDevice.SetEventHandle takes.
    /// </summary>
    public enum CAPTURE_EVENT
    {
        CAPTURE_EVENT_END_CAPTURE = Usb2Struct.USB2_IDEVENT_IMAGEREADY,
        CAPTURE_EVENT_END_TRANSFER = Usb2Struct.USB2_IDEVENT_VVALIDBEGIN,
        CAPTURE_EVENT_PERIODIC_INTERVAL = Usb2Struct.USB2_IDEVENT_LOSTFRAME
    }

    /// <summary>
    /// Sensor gain levels; visible-light units take GAIN1 or GAIN2, InGaAs units GAIN1 to GAIN4.
    /// </summary>
    public enum ELECTRIC_GAIN
    {
        GAIN_GAIN1 = Usb2Struct.Usb2IngassGainMode.D_SENOSORGAINMODE_PF1,
        GAIN_GAIN2 = Usb2Struct.Usb2IngassGainMode.D_SENOSORGAINMODE_PF2,
        GAIN_GAIN4 = Usb2Struct.Usb2IngassGainMode.D_SENOSORGAINMODE_PF4
    }

    public enum TRIGGER_MODE
    {
        TRIGGER_NOWAIT = 0,
        TRIGGER_BULB = 1,
        TRIGGER_MAX = 2
    }

    public enum TRIGGER_POLARITY
    {
        TRIGGER_NEGATIVE = (int)Usb2Struct.EDGE_TRIGGER_LOW,
        TRIGGER_POSITIVE = (int)Usb2Struct.EDGE_TRIGGER_HIGH
    }

    public enum TRIGGER_OUTPUT
    {
        TRIGGER_OUT_D = (int)Usb2Struct.USB2_TRIGGER_OUTPUT_OFF,
        TRIGGER_OUT_M1 = (int)Usb2Struct.USB2_TRIGGER_OUTPUT_ON
    }

    public enum RESPOND_STATUS
    {
        RESPOND_STATUS_SUCCESS = 1
    }

    public enum CALIB_VALUE_NUM
    {
        CALIB_VALUE_NUM_MAX = 6
    }

    /// <summary>
    /// One command on the out pipe: command at offset 0 and payload length at 4, both 4 chars
    /// big-endian, then the payload from offset 8.
    /// </summary>
    public class CAMERA_COMM_FORMAT
    {
        public uint dwCommand;
        public uint dwLen;
        public char[] byData;

        /// <summary>
        /// data must hold at least 8 + dwLen chars.
        /// </summary>
        public void GetArrayChar(char[] data)
        {
            Array.Copy(ChngType.LongToAryChar(dwCommand), 0, data, 0, 4);
            Array.Copy(ChngType.LongToAryChar(dwLen), 0, data, 4, 4);
            if (byData != null)
            {
                Array.Copy(byData, 0, data, 8, dwLen);
            }
        }
    }

    /// <summary>
    /// Status record that ends each capture cycle on eIn1: status at 0, wTimeL at 2 and wTimeH
    /// at 4, each 2 chars big-endian, 6 chars in all.
    /// </summary>
    public class CAMERA_READOUT_TIME
    {
        public ushort wSTATUS;
        public ushort wTimeL;
        public ushort wTimeH;

        public static int GetSize()
        {
            return (2/*		wSTATUS		*/
                + 2/*		wTimeL		*/
                + 2/*		wTimeH		*/
                );
        }

        public void SetArrayChar(char[] data)
        {
            try
            {
                char[] work = new char[2];
                Array.Copy(data, 0, work, 0, 2);
                wSTATUS = ChngType.AryCharToShort(work);
                Array.Copy(data, 2, work, 0, 2);
                wTimeL = ChngType.AryCharToShort(work);
                Array.Copy(data, 4, work, 0, 2);
                wTimeH = ChngType.AryCharToShort(work);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Binning and subarray: six ushorts, 2 chars each big-endian, at offsets 0, 2, 4, 6, 8 and
    /// 10, for a total of 12 chars.
    /// </summary>
    public class CAMERA_BINNING
    {
        public ushort wBinX;
        public ushort wBinY;
        public ushort wPosX;
        public ushort wPosY;
        public ushort wSizeX;
        public ushort wSizeY;

        public static int GetSize()
        {
            return (2/*		wBinX		*/
                + 2/*		wBinY		*/
                + 2/*		wPosX		*/
                + 2/*		wPosY		*/
                + 2/*		wSizeX		*/
                + 2/*		wSizeY		*/
                );
        }

        public void SetArrayChar(char[] data)
        {
            try
            {
                char[] work = new char[2];
                Array.Copy(data, 0, work, 0, 2);
                wBinX = ChngType.AryCharToShort(work);
                Array.Copy(data, 2, work, 0, 2);
                wBinY = ChngType.AryCharToShort(work);
                Array.Copy(data, 4, work, 0, 2);
                wPosX = ChngType.AryCharToShort(work);
                Array.Copy(data, 6, work, 0, 2);
                wPosY = ChngType.AryCharToShort(work);
                Array.Copy(data, 8, work, 0, 2);
                wSizeX = ChngType.AryCharToShort(work);
                Array.Copy(data, 10, work, 0, 2);
                wSizeY = ChngType.AryCharToShort(work);
            }
            catch (Exception)
            {
            }
        }

        public void GetArrayChar(ref char[] data)
        {
            try
            {
                Array.Copy(ChngType.ShortToAryChar(wBinX), 0, data, 0, 2);
                Array.Copy(ChngType.ShortToAryChar(wBinY), 0, data, 2, 2);
                Array.Copy(ChngType.ShortToAryChar(wPosX), 0, data, 4, 2);
                Array.Copy(ChngType.ShortToAryChar(wPosY), 0, data, 6, 2);
                Array.Copy(ChngType.ShortToAryChar(wSizeX), 0, data, 8, 2);
                Array.Copy(ChngType.ShortToAryChar(wSizeY), 0, data, 10, 2);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Model name of the module, as GetModelNo searches it.
    /// </summary>
    public class CAMERA_DEVICEID_FORMAT
    {
        public string stModel = string.Empty;
    }
}

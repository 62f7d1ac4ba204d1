/*
 * Collects constants, enums and nested record classes, and packs each record to and from a flat
 * char array at fixed offsets. Each packable record pairs a static GetSize, the total char width
 * of its layout, with SetArrayChar and GetArrayChar. SetArrayChar copies each slice of the input
 * into a scratch buffer and converts it through ChngType. GetArrayChar converts each field back
 * and copies it to the same offset. Both methods swallow any exception, so an array shorter than
 * GetSize leaves the record or the output only partly updated, with no error reported.
 */
using System;

namespace CALMELIO
{	
    /// <summary>
    /// Serves as a container: every constant and nested type is reached through it, for example
    /// Usb2Struct.CModuleProperty or Usb2Struct.ReturnValue.USBDEV_SUCCESS.
    /// </summary>
    public class Usb2Struct
    {
        /// <summary>
        /// Equals 2^31 - 1, the largest signed 32-bit value, held here in a 64-bit long.
        /// </summary>
        public const long LONG_MAX = 2147483647;	/*	32bit性LONG	*/
        /// <summary>
        /// Evaluates to 1,000,000.0. Because it is a double, any scaling by it is done in floating
        /// point, so integer inputs are not cut down by integer division.
        /// </summary>
        public const double USB2_MICRO_SEC = 1.0 * 1000 * 1000;	/* for the conversion to msec unit(msec -> usec) */

        /******************************/
        /* device info ids */
        /******************************/
        /* image ready event */
        public const int USB2_IDEVENT_IMAGEREADY = 0;			/* Event of read image												*/
        /* start valid time event */
        public const int USB2_IDEVENT_VVALIDBEGIN = 1;			/* Event of the vertcal sync signal active							*/
        /* lost packet event */
        public const int USB2_IDEVENT_LOSTFRAME = 2;			/* Event of the lost frame											*/

        /******************************/
        /* module infomation strings	*/
        /******************************/
        public const string USB2_MODULE_INFO_DRIVER             = "1.00";   /* character max 32bytes */
        /// <summary>
        /// Both the driver and library strings are written into 32-char slots by
        /// CModuleInformation.GetArrayChar, and their short values sit well inside that width.
        /// </summary>
        public const string USB2_MODULE_INFO_LIBRARY            = "1.00";	/* character max 32bytes */

        /******************************/
        /* module setting file string   */
        /******************************/
        // MSocket header
        public const string D_TYPE_CMOS_2048PIXEL = "F4";
        /// <summary>
        /// Each sensor-type code is a distinct two-character string, so a two-character code
        /// matches at most one of these constants.
        /// </summary>
        public const string D_TYPE_CMOS_1024PIXEL = "F3";
        public const string D_TYPE_CCD_2048PIXEL = "B4";
        public const string D_TYPE_INGAS_512PIXEL = "G2";
        public const string D_TYPE_INGAS_OLD_512PIXEL = "C2";
        public const string D_TYPE_COOLED_INGAS_256PIXEL = "D1";
        public const string D_TYPE_COOLED_INGAS_512PIXEL = "E2";

        /******************************/
        /* Trigger output modes      */
        /******************************/
        public const uint USB2_TRIGGER_OUTPUT_OFF = (1);
        /// <summary>
        /// The off and on values are 1 and 3, not 0 and 1, so comparisons must use these constants.
        /// The values 0 and 2 have no name here.
        /// </summary>
        public const uint USB2_TRIGGER_OUTPUT_ON = (3);

        /******************************/
        /* Trigger Edge modes         */
        /******************************/
        public const uint EDGE_TRIGGER_LOW = (1);
        /// <summary>
        /// These use the same 1 and 3 pairing as the trigger output modes, so a low edge and an
        /// output-off setting share the number 1.
        /// </summary>
        public const uint EDGE_TRIGGER_HIGH = (3);

        /******************************/
        /* Gain modes					*/
        /******************************/
        public const uint GAIN_SENSOR_LOW = 0;
        public const uint GAIN_SENSOR_HIGH = 1;
        /// <summary>
        /// This shares the value 1 with GAIN_SENSOR_HIGH, so a bare 1 cannot tell which gain kind
        /// was meant without knowing the gain mode in use.
        /// </summary>
        public const uint GAIN_CIRCUIT_MIN = 1;

        /// <summary>
        /// Packs six text fields as consecutive 32-char slots, 192 chars in all: vender at 0,
        /// product at 32, serial at 64, firmware at 96, driver at 128 and library at 160.
        /// </summary>
        public class CModuleInformation
        {
            public string vender;
            public string product;
            public string serial;
            public string firmware;
            public string driver;
            public string library;

            /// <summary>
            /// Copies the six string references from ModuleInfo. Strings are immutable, so the two
            /// objects can share them, and reassigning a field on one does not change the other. A
            /// null ModuleInfo throws a NullReferenceException, which is not caught here.
            /// </summary>
            public void Set(CModuleInformation ModuleInfo)
            {
                this.vender = ModuleInfo.vender;
                this.product = ModuleInfo.product;
                this.serial = ModuleInfo.serial;
                this.firmware = ModuleInfo.firmware;
                this.driver = ModuleInfo.driver;
                this.library = ModuleInfo.library;
            }
            /// <summary>
            /// Returns 6 × 32 = 192, the minimum array length for SetArrayChar and GetArrayChar to
            /// reach every field.
            /// </summary>
            public static int GetSize()
            {
                return (32/*		vender		*/
                    + 32/*		product		*/
                    + 32/*		serial		*/
                    + 32/*		firmware	*/
                    + 32/*		driver		*/
                    + 32/*		library		*/
                    );
            }

            public void SetArrayChar(char[] data)
            {
                try
                {
                    // One 32-char buffer is reused for all six slots. Each Array.Copy overwrites
                    // all 32 positions, so nothing from the previous field carries into the next.
                    char[] work = new char[32];

                    // If data holds fewer than 192 chars, the first copy that runs past its end
                    // throws, and the catch ends the method. With 100 chars, vender, product and
                    // serial are set from offsets 0 to 95, but the copy at 96 fails, so firmware,
                    // driver and library keep their old values.
                    Array.Copy(data, 0, work, 0, 32);

                    this.vender = ChngType.AryCharToString(work, 32);

                    Array.Copy(data, 32, work, 0, 32);

                    this.product = ChngType.AryCharToString(work, 32);

                    Array.Copy(data, 64, work, 0, 32);

                    this.serial = ChngType.AryCharToString(work, 32);

                    Array.Copy(data, 96, work, 0, 32);

                    this.firmware = ChngType.AryCharToString(work, 32);

                    Array.Copy(data, 128, work, 0, 32);

                    this.driver = ChngType.AryCharToString(work, 32);

                    Array.Copy(data, 160, work, 0, 32);

                    this.library = ChngType.AryCharToString(work, 32);
                }
                catch (Exception)
                {
                }
            }
            /// <summary>
            /// Fills data in place. The ref is never reassigned, so the caller's array must already
            /// exist with at least 192 chars.
            /// </summary>
            public void GetArrayChar(ref char[] data)
            {
                try
                {
                    // This first buffer is replaced by each StringToAryChar result. Array.Copy
                    // then needs that result to hold at least 32 chars; otherwise the exception is
                    // swallowed and the later slots stay unwritten.
                    char[] work = new char[32];

                    work = ChngType.StringToAryChar(this.vender, 32);

                    Array.Copy(work, 0, data, 0, 32);

                    work = ChngType.StringToAryChar(this.product, 32);

                    Array.Copy(work, 0, data, 32, 32);

                    work = ChngType.StringToAryChar(this.serial, 32);

                    Array.Copy(work, 0, data, 64, 32);

                    work = ChngType.StringToAryChar(this.firmware, 32);

                    Array.Copy(work, 0, data, 96, 32);

                    work = ChngType.StringToAryChar(this.driver, 32);

                    Array.Copy(work, 0, data, 128, 32);

                    work = ChngType.StringToAryChar(this.library, 32);

                    Array.Copy(work, 0, data, 160, 32);

                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Packs two text fields: unit in chars 0 to 7 and sensor in chars 8 to 23, 24 chars in
        /// all.
        /// </summary>
        public class CSpectroInformation
        {
            public string unit;
            public string sensor;
            public static int GetSize()
            {
                return
                    (8/*			unit			*/
                    + 16/*			sensor			*/
                    );
            }

            public void SetArrayChar(char[] data)
            {
                try
                {
                    // Sized 16 to fit the longer sensor slice. For unit, only the first 8
                    // positions are filled and only 8 are passed to the converter.
                    char[] work = new char[16];
                    Array.Copy(data, 0, work, 0, 8);
                    unit = ChngType.AryCharToString(work, 8);
                    Array.Copy(data, 8, work, 0, 16);
                    sensor = ChngType.AryCharToString(work, 16);
                }
                catch (Exception)
                {
                }
                
            }
            /// <summary>
            /// data must already hold at least 24 chars. On any failure the exception is swallowed
            /// and the remaining slot is left as it was.
            /// </summary>
            public void GetArrayChar(ref char[] data)
            {
                try
                {
                    char[] work = new char[16];
                    work = ChngType.StringToAryChar(unit, 8);
                    Array.Copy(work, 0, data, 0, 8);
                    work = ChngType.StringToAryChar(sensor, 16);
                    Array.Copy(work, 0, data, 8, 16);
                }
                catch (Exception)
                {
                }
                
            }
        }

        /// <summary>
        /// Packs six int settings as consecutive 4-char slots at offsets 0, 4, 8, 12, 16 and 20, 24
        /// chars in all.
        /// </summary>
        public class CModuleProperty
        {
            public int pixel;
            public int resolution;
            public int capturemode;
            public int binningmode;
            public int triggermode;
            public int triggerpolarity;

            /// <summary>
            /// Sets every field to 0, which C# would already give them, so the starting values are
            /// stated explicitly.
            /// </summary>
            public CModuleProperty()
            {
                pixel = 0;
                resolution = 0;
                capturemode = 0;
                binningmode = 0;
                triggermode = 0;
                triggerpolarity = 0;
            }

            public static int GetSize()
            {
                return (4/*			pixel			*/
                    + 4/*			resolution		*/
                    + 4/*			capturemode		*/
                    + 4/*			binningmode		*/
                    + 4/*			triggermode		*/
                    + 4/*			triggerpolarity	*/
                    );
            }

            /// <summary>
            /// A data array shorter than 24 chars stops at the first slice that overruns. For
            /// example, 10 chars sets pixel and resolution from chars 0 to 7 and leaves the other
            /// four fields unchanged.
            /// </summary>
            public void SetArrayChar(char[] data)
            {
                try
                {
                    char[] work = new char[4];
                    Array.Copy(data, 0, work, 0, 4);
                    // The long from AryCharToLong is narrowed by a cast that is unchecked by
                    // default, so any bits above the low 32 are dropped instead of raising an
                    // error.
                    pixel = (int)ChngType.AryCharToLong(work);
                    Array.Copy(data, 4, work, 0, 4);
                    resolution = (int)ChngType.AryCharToLong(work);
                    Array.Copy(data, 8, work, 0, 4);
                    capturemode = (int)ChngType.AryCharToLong(work);
                    Array.Copy(data, 12, work, 0, 4);
                    binningmode = (int)ChngType.AryCharToLong(work);
                    Array.Copy(data, 16, work, 0, 4);
                    triggermode = (int)ChngType.AryCharToLong(work);
                    Array.Copy(data, 20, work, 0, 4);
                    triggerpolarity = (int)ChngType.AryCharToLong(work);
                }
                catch (Exception)
                {
                }
            }
            public void GetArrayChar(ref char[] data)
            {
                try
                {
                    char[] work = new char[4];
                    // Casting a negative int to ulong sign-extends it, so -1 reaches LongToAryChar
                    // as 0xFFFFFFFFFFFFFFFF. Only the first four chars of the returned array are
                    // copied into the slot.
                    work = ChngType.LongToAryChar((ulong)pixel);
                    Array.Copy(work, 0, data, 0, 4);
                    work = ChngType.LongToAryChar((ulong)resolution);
                    Array.Copy(work, 0, data, 4, 4);
                    work = ChngType.LongToAryChar((ulong)capturemode);
                    Array.Copy(work, 0, data, 8, 4);
                    work = ChngType.LongToAryChar((ulong)binningmode);
                    Array.Copy(work, 0, data, 12, 4);
                    work = ChngType.LongToAryChar((ulong)triggermode);
                    Array.Copy(work, 0, data, 16, 4);
                    work = ChngType.LongToAryChar((ulong)triggerpolarity);
                    Array.Copy(work, 0, data, 20, 4);
                }
                catch (Exception)
                {
                }

            }
        }

        /// <summary>
        /// Packs lower and upper positions at offsets 0 and 4, 8 chars in all, with the same
        /// narrowing on read and sign extension on write as CModuleProperty.
        /// </summary>
        public class CDataPositionProperty
        {
            public int lowerposition;
            public int upperposition;

            public static int GetSize()
            {
                return (4/*		lowerposition	*/
                    + 4/*		upperposition	*/
                    );
            }

            /// <summary>
            /// Reads lower from chars 0 to 3 and upper from chars 4 to 7. With 4 to 7 chars only
            /// lower changes, and with fewer than 4 neither does.
            /// </summary>
            public void SetArrayChar(char[] data)
            {
                try
                {
                    char[] work = new char[4];
                    Array.Copy(data, 0, work, 0, 4);
                    lowerposition = (int)ChngType.AryCharToLong(work);
                    Array.Copy(data, 4, work, 0, 4);
                    upperposition = (int)ChngType.AryCharToLong(work);
                }
                catch (Exception)
                {
                }
            }
            public void GetArrayChar(ref char[] data)
            {
                try
                {
                    char[] work = new char[4];
                    work = ChngType.LongToAryChar((ulong)lowerposition);
                    Array.Copy(work, 0, data, 0, 4);
                    work = ChngType.LongToAryChar((ulong)upperposition);
                    Array.Copy(work, 0, data, 4, 4);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Uses the same two-int, 8-char layout as CDataPositionProperty: lower at offset 0 and
        /// upper at 4.
        /// </summary>
        public class CDataTriggerOffsetProperty
        {
            public int lower;
            public int upper;

            public static int GetSize()
            {
                return (4/*		lower			*/
                    + 4/*		upper			*/
                    );
            }

            public void SetArrayChar(char[] data)
            {
                try
                {
                    char[] work = new char[4];
                    Array.Copy(data, 0, work, 0, 4);
                    lower = (int)ChngType.AryCharToLong(work);
                    Array.Copy(data, 4, work, 0, 4);
                    upper = (int)ChngType.AryCharToLong(work);
                }
                catch (Exception)
                {
                }
            }
            public void GetArrayChar(ref char[] data)
            {
                try
                {
                    char[] work = new char[4];
                    work = ChngType.LongToAryChar((ulong)lower);
                    Array.Copy(work, 0, data, 0, 4);
                    work = ChngType.LongToAryChar((ulong)upper);
                    Array.Copy(work, 0, data, 4, 4);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Packs six doubles as consecutive 8-char slots: the times at offsets 0, 8 and 16 and the
        /// cycles at 24, 32 and 40, 48 chars in all.
        /// </summary>
        public class CExposureProperty
        {
            public double lowertime;
            public double uppertime;
            public double timestep;
            public double lowercycle;
            public double uppercycle;
            public double cyclestep;

            public static int GetSize()
            {
                return (8/*		lowertime		*/
                    + 8/*		uppertime		*/
                    + 8/*		timestep		*/
                    + 8/*		lowercycle		*/
                    + 8/*		uppercycle		*/
                    + 8/*		cyclestep		*/
                    );
            }

            public void SetArrayChar(char[] data)
            {
                try
                {
                    // Each slice is copied whole into the 8-char buffer before conversion, so the
                    // buffer always holds exactly one field. A data array under 48 chars stops at
                    // the first slice that overruns, leaving the later fields unchanged.
                    char[] work = new char[8];
                    Array.Copy(data, 0, work, 0, 8);
                    lowertime = ChngType.AryCharToDouble(work);
                    Array.Copy(data, 8, work, 0, 8);
                    uppertime = ChngType.AryCharToDouble(work);
                    Array.Copy(data, 16, work, 0, 8);
                    timestep = ChngType.AryCharToDouble(work);
                    Array.Copy(data, 24, work, 0, 8);
                    lowercycle = ChngType.AryCharToDouble(work);
                    Array.Copy(data, 32, work, 0, 8);
                    uppercycle = ChngType.AryCharToDouble(work);
                    Array.Copy(data, 40, work, 0, 8);
                    cyclestep = ChngType.AryCharToDouble(work);
                }
                catch (Exception)
                {
                }
            }
            public void GetArrayChar(ref char[] data)
            {
                try
                {
                    char[] work = new char[8];
                    work = ChngType.DoubleToAryChar(lowertime);
                    Array.Copy(work, 0, data, 0, 8);
                    work = ChngType.DoubleToAryChar(uppertime);
                    Array.Copy(work, 0, data, 8, 8);
                    work = ChngType.DoubleToAryChar(timestep);
                    Array.Copy(work, 0, data, 16, 8);
                    work = ChngType.DoubleToAryChar(lowercycle);
                    Array.Copy(work, 0, data, 24, 8);
                    work = ChngType.DoubleToAryChar(uppercycle);
                    Array.Copy(work, 0, data, 32, 8);
                    work = ChngType.DoubleToAryChar(cyclestep);
                    Array.Copy(work, 0, data, 40, 8);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Packs lower and upper ints at chars 0 and 4; the layout and conversions match
        /// CDataTriggerOffsetProperty.
        /// </summary>
        public class CAdOffsetProperty
        {
            public int lower;
            public int upper;

            public static int GetSize()
            {
                return (4/*		lower			*/
                    + 4/*		upper			*/
                    );
            }

            public void SetArrayChar(char[] data)
            {
                try
                {
                    char[] work = new char[4];
                    Array.Copy(data, 0, work, 0, 4);
                    lower = (int)ChngType.AryCharToLong(work);
                    Array.Copy(data, 4, work, 0, 4);
                    upper = (int)ChngType.AryCharToLong(work);

                }
                catch (Exception)
                {
                }
            }
            public void GetArrayChar(ref char[] data)
            {
                try
                {
                    char[] work = new char[4];
                    work = ChngType.LongToAryChar((ulong)lower);
                    Array.Copy(work, 0, data, 0, 4);
                    work = ChngType.LongToAryChar((ulong)upper);
                    Array.Copy(work, 0, data, 4, 4);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Packs three doubles at offsets 0, 8 and 16, 24 chars in all, one 8-char slot per field,
        /// as in CExposureProperty.
        /// </summary>
        public class CCoolingProperty
        {
            public double lower;
            public double upper;
            public double step;

            public static int GetSize()
            {
                return (8/*		lower			*/
                    + 8/*		upper			*/
                    + 8/*		step			*/
                    );
            }

            public void SetArrayChar(char[] data)
            {
                try
                {
                    char[] work = new char[8];
                    Array.Copy(data, 0, work, 0, 8);
                    lower = ChngType.AryCharToDouble(work);
                    Array.Copy(data, 8, work, 0, 8);
                    upper = ChngType.AryCharToDouble(work);
                    Array.Copy(data, 16, work, 0, 8);
                    step = ChngType.AryCharToDouble(work);
                }
                catch (Exception)
                {
                }
            }
            public void GetArrayChar(ref char[] data)
            {
                try
                {
                    char[] work = new char[8];
                    work = ChngType.DoubleToAryChar(lower);
                    Array.Copy(work, 0, data, 0, 8);
                    work = ChngType.DoubleToAryChar(upper);
                    Array.Copy(work, 0, data, 8, 8);
                    work = ChngType.DoubleToAryChar(step);
                    Array.Copy(work, 0, data, 16, 8);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Packs lower and upper wavelength ints at chars 0 and 4, 8 chars in all, with the same
        /// int narrowing and sign extension as the other int records.
        /// </summary>
        public class CWaveLengthProperty
        {
            public int lowerwavelength;
            public int upperwavelength;

            public static int GetSize()
            {
                return (4/*		lowerwavelength	*/
                    + 4/*		upperwavelength	*/
                    );
            }

            public void SetArrayChar(char[] data)
            {
                try
                {
                    char[] work = new char[4];
                    Array.Copy(data, 0, work, 0, 4);
                    lowerwavelength = (int)ChngType.AryCharToLong(work);
                    Array.Copy(data, 4, work, 0, 4);
                    upperwavelength = (int)ChngType.AryCharToLong(work);
                }
                catch (Exception)
                {
                }
            }
            public void GetArrayChar(ref char[] data)
            {
                try
                {
                    char[] work = new char[4];
                    work = ChngType.LongToAryChar((ulong)lowerwavelength);
                    Array.Copy(work, 0, data, 0, 4);
                    work = ChngType.LongToAryChar((ulong)upperwavelength);
                    Array.Copy(work, 0, data, 4, 4);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Holds fifteen public fields whose only packing support is GetSize. There is no
        /// SetArrayChar or GetArrayChar, so callers fill and read the fields directly.
        /// </summary>
        public class Reserved
        {
            public string parameterA;
            public string parameterB;
            public string parameterC;
            public string parameterD;
            public string parameterE;
            public int parameterF;
            public int parameterG;
            public int parameterH;
            public int parameterI;
            public int parameterJ;
            public double parameterK;
            public double parameterL;
            public double parameterM;
            public double parameterN;
            public double parameterO;

            /// <summary>
            /// Totals 5 × 32 for the strings, 5 × 4 for the ints and 5 × 8 for the doubles: 160 +
            /// 20 + 40 = 220 chars.
            /// </summary>
            public static int GetSize()
            {
                return (32/*		parameterA		*/
                    + 32/*		parameterB		*/
                    + 32/*		parameterC		*/
                    + 32/*		parameterD		*/
                    + 32/*		parameterE		*/
                    + 4/*		parameterF		*/
                    + 4/*		parameterG		*/
                    + 4/*		parameterH		*/
                    + 4/*		parameterI		*/
                    + 4/*		parameterJ		*/
                    + 8/*		parameterK		*/
                    + 8/*		parameterL		*/
                    + 8/*		parameterM		*/
                    + 8/*		parameterN		*/
                    + 8/*		parameterO		*/
                    );                   
            }
        }

        /// <summary>
        /// Holds a fixed 512-char header. Eleven ushort fields and two reserve arrays of 2-char
        /// values fill offsets 0 to 107, a 4-char header sits at 108, and 100 four-char data values
        /// run from 112 to 511.
        /// </summary>
        public class HeaderInfo
        {
            private ushort state;			        /* Status*/
            private ushort x;					        /* Size of x direction（horizontal）*/
            private ushort y;					        /* Size of y direction（vertical）*/
            private ushort packet;				    /* Size of one packet */
            private ushort mode;				        /* Capture mode */
            private ushort trigger;				    /* Trigger mode */
            private ushort polarity;			        /* Trigger polarity*/
            /// <summary>
            /// SetArrayChar replaces this with the array its converter returns, so this first
            /// allocation only matters if the record is packed before any read.
            /// </summary>
            private ushort[] reserve = new ushort[25];	/* Reserved                          */
            private ushort start;				        /* Information on start ofvalid video */
            private ushort num;				            /* Information on number ofvalid video*/
            private ushort transmit;			        /* Transmit method */
            private ushort offset;                       /* X direction offset */
            private ushort[] reserve2 = new ushort[18]; /* Reserved*/
            public ulong header;                         /* Image header  */
            /// <summary>
            /// Starts null. The constructor allocates 100 elements; if that throws, the exception
            /// is swallowed and the field stays null.
            /// </summary>
            public ulong[] data = null;                   /* CCD data (100UL:400byte) */

            public HeaderInfo()
            {
                try
                {
                    data = new ulong[100];
                }
                catch (Exception)
                {
                }
            }

            /// <summary>
            /// The parameter data hides the data field, which is why the field is always written as
            /// this.data. A plain data in this method means the input array.
            /// </summary>
            public void SetArrayChar(char[] data)
            {
                try
                {
                    /* バッファ準備 */
                    char[] work = new char[612];

                    /* State */
                    Array.Copy(data, 0, work, 0, 2);
                    this.state = ChngType.AryCharToShortWithSwap(work);

                    /* X size for image data */
                    Array.Copy(data, 2, work, 0, 2);
                    this.x = ChngType.AryCharToShortWithSwap(work);
                    /* Y size for image data */
                    Array.Copy(data, 4, work, 0, 2);
                    this.y = ChngType.AryCharToShortWithSwap(work);

                    /* Packet size for image data	*/
                    Array.Copy(data, 6, work, 0, 2);
                    this.packet = ChngType.AryCharToShortWithSwap(work);

                    /* Mode for image data */
                    Array.Copy(data, 8, work, 0, 2);
                    this.mode = ChngType.AryCharToShortWithSwap(work);

                    /* Trigger Mode for image data */
                    Array.Copy(data, 10, work, 0, 2);
                    this.trigger = ChngType.AryCharToShortWithSwap(work);

                    /* Trigger Polarity for image data */
                    Array.Copy(data, 12, work, 0, 2);
                    this.polarity = ChngType.AryCharToShortWithSwap(work);

                    /* Reserved */
                    Array.Copy(data, 14, work, 0, 2 * 25);
                    // Reads 50 chars from offset 14 as 25 values and replaces the reserve
                    // reference with the converter's result.
                    this.reserve = ChngType.AryCharToAryShortWithSwap(work, 25);

                    /* Start for Valid video */
                    Array.Copy(data, 64, work, 0, 2);
                    this.start = ChngType.AryCharToShortWithSwap(work);

                    /* Number for Valid video */
                    Array.Copy(data, 66, work, 0, 2);
                    this.num = ChngType.AryCharToShortWithSwap(work);

                    /* Transmit for valid video */
                    Array.Copy(data, 68, work, 0, 2);
                    this.transmit = ChngType.AryCharToShortWithSwap(work);

                    /* X direction offset */
                    Array.Copy(data, 70, work, 0, 2);
                    this.offset = ChngType.AryCharToShortWithSwap(work);

                    /* Reserved2 */
                    Array.Copy(data, 72, work, 0, 2 * 18);
                    this.reserve2 = ChngType.AryCharToAryShortWithSwap(work, 18);

                    /* Image Header */
                    Array.Copy(data, 108, work, 0, 4);
                    // Only 4 chars are read for header, even though the field is a 64-bit ulong,
                    // matching the 4 chars counted for it in GetSize.
                    this.header = ChngType.AryCharToLongWithSwap(work);

                    /* CCD Data (100UL:400byte)*/
                    Array.Copy(data, 112, work, 0, 4 * 100);
                    // The 400-char slice at offset 112 becomes 100 values of 4 chars each. The
                    // 612-char scratch buffer is larger than this biggest slice.
                    this.data = ChngType.AryCharToAryLongWithSwap(work, 100);

                }
                catch (Exception)
                {
                }
            }
            /// <summary>
            /// Writes the fields back to the offsets SetArrayChar reads. data must already hold at
            /// least 512 chars; on a failure the exception is swallowed and the later offsets are
            /// left untouched.
            /// </summary>
            public void GetArrayChar(ref char[] data)
            {
                try
                {
                    /* バッファ準備 */
                    char[] work = new char[612];

                    /* State */
                    work = ChngType.ShortToAryChar(this.state);
                    Array.Copy(work, 0, data, 0, 2);

                    /* X size for image data */
                    work = ChngType.ShortToAryChar(this.x);
                    Array.Copy(work, 0, data, 2, 2);
                    /* Y size for image data */
                    work = ChngType.ShortToAryChar(this.y);
                    Array.Copy(work, 0, data, 4, 2);

                    /* Packet size for image data	*/
                    work = ChngType.ShortToAryChar(this.packet);
                    Array.Copy(work, 0, data, 6, 2);

                    /* Mode for image data */
                    work = ChngType.ShortToAryChar(this.mode);
                    Array.Copy(work, 0, data, 8, 2);

                    /* Trigger Mode for image data */
                    work = ChngType.ShortToAryChar(this.trigger);
                    Array.Copy(work, 0, data, 10, 2);

                    /* Trigger Polarity for image data */
                    work = ChngType.ShortToAryChar(this.polarity);
                    Array.Copy(work, 0, data, 12, 2);

                    /* Reserved */
                    work = ChngType.AryShortToAryChar(this.reserve, 25);
                    Array.Copy(work, 0, data, 14, 2 * 25);

                    /* Start for Valid video */
                    work = ChngType.ShortToAryChar(this.start);
                    Array.Copy(work, 0, data, 64, 2);

                    /* Number for Valid video */
                    work = ChngType.ShortToAryChar(this.num);
                    Array.Copy(work, 0, data, 66, 2);

                    /* Transmit for valid video */
                    work = ChngType.ShortToAryChar(this.transmit);
                    Array.Copy(work, 0, data, 68, 2);

                    /* X direction offset */
                    work = ChngType.ShortToAryChar(this.offset);
                    Array.Copy(work, 0, data, 70, 2);

                    /* Reserved2 */
                    work = ChngType.AryShortToAryChar(this.reserve2, 18);
                    Array.Copy(work, 0, data, 72, 2 * 18);

                    /* Image Header */
                    work = ChngType.LongToAryChar(this.header);
                    // Copies just the first 4 chars of the header conversion, the same width
                    // SetArrayChar reads.
                    Array.Copy(work, 0, data, 108, 4);

                    /* CCD Data (100UL:400byte)*/
                    work = ChngType.AryLongToAryChar(this.data, 100);
                    // Here this.data is the field being packed and data is the caller's output
                    // array. The copy needs the converter to return at least 400 chars.
                    Array.Copy(work, 0, data, 112, 4 * 100);
                }
                catch (Exception)
                {
                }
            }

            /// <summary>
            /// Sums 7 × 2 + 50 + 4 × 2 + 36 + 4 + 400 = 14 + 50 + 8 + 36 + 4 + 400 = 512. Each term
            /// lines up with the offsets the pack methods use.
            /// </summary>
            public static int GetSize()
            {
                return 
                    (   2/*		state			*/
                     +  2/*		x				*/
                     +  2/*		y				*/
                     +  2/*		packet			*/
                     +  2/*		mode			*/
                     +  2/*		trigger			*/
                     +  2/*		polarity		*/
                     +  2*25/*	reserve			*/
                     +  2/*		start			*/
                     +  2/*		num				*/
                     +  2/*		transmit		*/
                     +  2/*		offset			*/
                     +  2*18/*	reserve2		*/
                     +  4/*		header			*/
                     +  4*100/*	data			*/
                    );
            }
        }

        /********************************/
        /* common data                  */
        /********************************/
        public class UNIT_PARAMETER
        {
            /// <summary>
            /// Defaults are an integration time of 1.0 and gain, trigger edge and trigger mode of
            /// 0. The uint constants above widen implicitly to these long fields, so assigning them
            /// needs no cast.
            /// </summary>
            public double dblIntegrationTime = 1.0;
            public long lGain = 0;
            public long lTriggerEdge = 0;
            public long lTriggerMode = 0;
        }

        /// <summary>
        /// START aliases the first real member and END is one past the last, so a valid mode v
        /// satisfies GAIN_MODE_START &lt;= v &lt; GAIN_MODE_END, here 0 &lt;= v &lt; 2.
        /// </summary>
        public enum Usb2GainMode
        {
            GAIN_MODE_START = 0,
            GAIN_MODE_SENSOR = 0,
            GAIN_MODE_CIRCUIT = 1,
            GAIN_MODE_END = (GAIN_MODE_CIRCUIT + 1)
        }
        public enum Usb2IngassGainMode
        {
            D_SENOSORGAINMODE_PF1 = 0x00,		// ピーキング1
            D_SENOSORGAINMODE_PF2 = 0x01,		// ピーキング2
            D_SENOSORGAINMODE_PF3 = 0x02,		// ピーキング3
            D_SENOSORGAINMODE_PF4 = 0x03,		// ピーキング4
            /// <summary>
            /// 0xff lies well outside the 0 to 3 range of the four real modes, so it cannot be
            /// mistaken for one of them.
            /// </summary>
            D_SENOSORGAINMODE_NOTHING = 0xff	// モード変更を行わない
        }
        /// <summary>
        /// Follows the same START/END pattern: END is UNKNOWN6 + 1 = 10, so the ten values 0 to 9
        /// are in range, including the six UNKNOWN members.
        /// </summary>
        public enum Usb2CaptureMode
        {
            CAPTURE_MDOE_START = 0,
            CAPTURE_MDOE_SINGLE_SHOT = 0,
            CAPTURE_MDOE_FREE_RUN = 1,
            CAPTURE_MDOE_TRIGGER = 2,
            CAPTURE_MDOE_EDGE = 3,
            CAPTURE_MDOE_UNKNOWN1 = 4,
            CAPTURE_MDOE_UNKNOWN2 = 5,
            CAPTURE_MDOE_UNKNOWN3 = 6,
            CAPTURE_MDOE_UNKNOWN4 = 7,
            CAPTURE_MDOE_UNKNOWN5 = 8,
            CAPTURE_MDOE_UNKNOWN6 = 9,
            CAPTURE_MDOE_END = (CAPTURE_MDOE_UNKNOWN6 + 1)
        }
        /// <summary>
        /// END is SYNCHRO_EXTERNAL_PULSE + 1 = 8, giving eight modes from 0 to 7, with START as an
        /// alias of 0.
        /// </summary>
        public enum Usb2TriggerMode
        {
            TRIGGER_MDOE_START = 0,
            TRIGGER_MDOE_SYNCHRO_INTERNAL = 0,							//同期/内部
            TRIGGER_MDOE_ASYNCHRONOUS_SOFTWARE = 1,						//非同期/ソフトウェア
            TRIGGER_MDOE_SYNCHRO_SOFTWARE = 2,							//同期/ソフトウェア
            TRIGGER_MDOE_ASYNCHRONOUS_EXTERNAL_EDGE_SENSE = 3,			//非同期/外部(立ち上がりエッジ)
            TRIGGER_MDOE_ASYNCHRONOUS_EXTERNAL_LEVEL_SENSE = 4,			//非同期/外部(ロウレベル)
            TRIGGER_MDOE_SYNCHRO_EXTERNAL_EDGE_SENSE = 5,				//同期/外部(立ち上がりエッジ)
            TRIGGER_MDOE_SYNCHRO_EXTERNAL_LEVEL_SENSE = 6,				//同期/外部(ロウレベル)
            TRIGGER_MDOE_SYNCHRO_EXTERNAL_PULSE = 7,					//同期/外部(パルス幅可変)
            TRIGGER_MDOE_END = (TRIGGER_MDOE_SYNCHRO_EXTERNAL_PULSE + 1)
        }
        /// <summary>
        /// Codes are grouped by range: 0 to 3 general results, 11 to 15 connection checks, 20 to 23
        /// bulk transfer (22 is not assigned), 31 to 33 converter setting, 101 to 106 setting
        /// errors and 201 to 204 EEPROM access.
        /// </summary>
        public static class ReturnValue
        {
            /* Error Code */
            public const ushort USBDEV_SUCCESS = 0;			//処理が正常終了した場合
            public const ushort USBDEV_INVALID_HANDLE = 1;			//無効な関数IDが渡された場合
            public const ushort USBDEV_UNSUCCESS = 2;			//処理が正常に終了しなかった場合
            public const ushort USBDEV_INVALID_VALUE = 3;			//無効な値が渡された場合
            /* check error */
            public const ushort USBDEV_CHECK_NORMAL = 11;			//デバイスとの接続が確立している場合
            public const ushort USBDEV_CHECK_INVALID = 12;			//現在、ドライバハンドルが無効（ただし、I/O処理中でない場合）
            public const ushort USBDEV_CHECK_REMOVE = 13;			//デバイスケーブルが外されている場合
            public const ushort USBDEV_CHECK_OTHER = 14;			//デバイスが電源OFFなどの場合
            public const ushort USBDEV_RESET_ERROR = 15;			//リセット処理ができなかった場合
            /* bulk error */
            public const ushort USBDEV_BULK_SIZE_ERROR = 20;			//転送データサイズが 0 の場合
            public const ushort USBDEV_BULK_READ_ERROR = 21;			//USBポート読み込みエラーの場合
            public const ushort USBDEV_BULK_NOT_UPDATED = 23;			//現在、レジストリ内容が初期化されていない場合
            /* AD123 Setting error */
            public const ushort USBDEV_ADC_OUTPUT_ERROR = 31;
            public const ushort USBDEV_ADC_OUTPUT_OK = 32;
            public const ushort USBDEV_ADC_NO_FUNCTION = 33;
            /* irreversible error */
            public const ushort USBDEV_TIME_OVER_ERROR = 101;		//設定値が、積分時間最大値を超えている場合
            public const ushort USBDEV_TIME_UNDER_ERROR = 102;		//設定値が、積分時間最小値を超えている場合
            public const ushort USBDEV_TIME_SET_ERROR = 103;		//デバイス制御要求が正常に終了しない場合
            public const ushort USBDEV_SET_GAIN_ERROR = 104;		//ゲインの設定が受け付けられない場合
            public const ushort USBDEV_GET_TEMP_ERROR = 105;		//デバイス制御要求要求が正常に終了しない場合
            public const ushort USBDEV_SET_TRIGGER_ERROR = 106;		//トリガー設定が受け付けられない場合

            /* EEPROM error */
            public const ushort USBDEV_RW_EEP_ADDR_ERROR = 201;		//EEPROMのアドレスが0xFFFF以上の場合
            public const ushort USBDEV_RW_EEP_SIZE_ERROR = 202;		//EEPROMのサイズが0x8を超えている場合
            public const ushort USBDEV_RW_EEP_OVER_ERROR = 203;		//EEPROMのリード/ライトサイズが用意したサイズを超えて場合
            public const ushort USBDEV_RW_EEP_ERROR = 204;		//EEPROMのアクセスに失敗した場合		

            /// <summary>
            /// Unlike the ushort codes above, this is an int equal to -1. No ushort can hold -1, so
            /// it cannot be passed where a ushort code is expected.
            /// </summary>
            public const int INVALID_HANDLE_VALUE = -1;
        }

        /// <summary>
        /// Values run without gaps from 0x00 to 0x2A, 43 members. They overlap ReturnValue's codes
        /// with different meanings: 0x02 is usb2Err_notList here but 2 is USBDEV_UNSUCCESS there,
        /// so the two sets must not be mixed.
        /// </summary>
        public enum Cusb2Err
        {
            usb2Success = 0x00,
            usb2Err_unsuccess = 0x01,
            usb2Err_notList = 0x02,
            usb2Err_notAccess = 0x03,
            usb2Err_notFrame = 0x04,
            usb2Err_notAcPower = 0x05,
            usb2Err_notImage = 0x06,
            usb2Err_notBuffer = 0x07,
            usb2Err_notData = 0x08,
            usb2Err_notDownload = 0x09,
            usb2Err_invalidDeviceIndex = 0x0a,
            usb2Err_invalidMode = 0x0b,
            usb2Err_invalidParameter = 0x0c,
            usb2Err_invalidTriggermode = 0x0d,
            usb2Err_invalidTriggerpolarity = 0x0e,
            usb2Err_invalidTriggeroutput = 0x0f,
            usb2Err_invalidBinning = 0x10,
            usb2Err_invalidPosition = 0x11,
            usb2Err_invalidSize = 0x12,
            usb2Err_invalidGain = 0x13,
            usb2Err_invalidOffset = 0x14,
            usb2Err_invalidCoolingstatus = 0x15,
            usb2Err_invalidFrame = 0x16,
            usb2Err_invalidEventID = 0x17,
            usb2Err_invalidEventhandle = 0x18,
            usb2Err_invalidData = 0x19,
            usb2Err_invalidIndex = 0x1a,
            usb2Err_invalidNumber = 0x1b,
            usb2Err_invalidAddress = 0x1c,
            usb2Err_invalidLength = 0x1d,
            usb2Err_overTime = 0x1e,
            usb2Err_underTime = 0x1f,
            usb2Err_overTemperature = 0x20,
            usb2Err_underTemperature = 0x21,
            usb2Err_overArea = 0x22,
            usb2Err_nowCapturing = 0x23,
            usb2Err_nowFirmUpdate = 0x24,
            usb2Err_initialized = 0x25,
            usb2Err_opened = 0x26,
            usb2Err_existDevice = 0x27,
            usb2Err_FirmCorrupted = 0x28,
            usb2Err_ReadImageStatus = 0x29,
            usb2Err_InvalidEepromParameter = 0x2A
        }
    }
}

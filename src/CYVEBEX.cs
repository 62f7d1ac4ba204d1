/*
 * Drives up to eight USB spectrometer modules through a numbered call interface that answers ERROR
 * codes as Int64. USB2_initialize enumerates modules with AddCamDevice into the slot arrays, and
 * every later call turns its id into a slot with ChangeSerialToDeviceNo, which first drops any
 * module that has been unplugged. Most calls then pass a shared gate (no firmware download
 * running, m_bFirmCurrupted true, no capture running, module present) and exchange one COMMAND
 * with the module through CamDevice.SentCommand, packing and unpacking char buffers with ChngType.
 * A named mutex per slot number marks a slot as open, and both enumeration and USB2_open skip or
 * refuse a slot whose mutex already exists. USB2_captureStart needs a buffer from
 * USB2_allocateBuffer and hands the receive work to CaptureThread; USB2_uninitialize refuses while
 * any slot is open or capturing.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.IO;
using System.Windows.Forms;
using System.Security.AccessControl;
using System.Reflection;
using System.Drawing;
using CALMELIO;
using ModuleComm;

namespace CALMELIO
{
    /// <summary>
    /// One instance holds the state of every slot in parallel arrays indexed by device number.
    /// Public methods answer ERROR codes as Int64, and nearly all wrap their work in a catch that
    /// answers DCMERR_DRIVER, while the internal helpers answer false or swallow the exception.
    /// Only USB2_captureStart takes a lock; every other method reads and writes the shared arrays
    /// without one.
    /// </summary>
    public class CYVEBEX
    {
        /// <summary>
        /// Number of slots. Every per-slot array has this length, and device numbers and mutex
        /// names run from 0 to 7. If enumeration lists more modules, AddCamDevice indexes past the
        /// arrays, its catch answers false, and modules beyond the eighth are not used.
        /// </summary>
        const int MAX_CAMERA_DEVICE = 8;

        /// <summary>
        /// Offset added to every user-area EEPROM address before the raw read or write, so user
        /// address 0 reaches raw address 384 and user address 10 reaches 394.
        /// </summary>
        const int USER_AREA_TOP = 384;

        /// <summary>
        /// Upper bound in chars for the model-name buffer and for the ini file path that GetModelNo
        /// builds; a path that would reach this length is refused.
        /// </summary>
        const int MAX_PATH = 260;

        /// <summary>
        /// File name appended to g_szMyPath in GetModelNo; the leading backslash separates folder
        /// and file, so the name adds 13 chars to the path length.
        /// </summary>
        const string STR_INIFILE_NAME = "\\HUSBDCAM.ini";

	    /// <summary>
	    /// Enumerator created fresh by each AddCamDevice; only its getDeviceList count is used, and
	    /// DeleteObject drops it.
	    /// </summary>
	    UsbDevice usbDevices = null;

        /// <summary>
        /// Win32 ini reader, called only by GetModelNo to look up a firmware model entry under the
        /// key "FW".
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern int GetPrivateProfileString(char[] lpAppName,char[] lpKeyName,char[] lpDefault,char[] lpReturnedString,ulong nSize,char[] lpFileName);

        /// <summary>
        /// Folder prefix for the ini path in GetModelNo; while it holds its initial empty value the
        /// path is STR_INIFILE_NAME alone.
        /// </summary>
        private String g_szMyPath = "";

        /// <summary>
        /// Slot table indexed by device number. A null entry marks a slot with no usable module:
        /// never listed, skipped because its mutex existed during enumeration, or dropped by
        /// UpdateDeviceState.
        /// </summary>
        private CamDevice[] g_paCamDevice = null;

        /// <summary>
        /// Id per slot as callers see it. After USB2_initialize a present slot holds its own index
        /// and an empty or removed slot holds -1, a value ChangeSerialToDeviceNo never matches.
        /// </summary>
        private Int64[] g_alSerialNo = null;

        /// <summary>
        /// Device number per slot, the value ChangeSerialToDeviceNo hands back for a matched id.
        /// AddCamDevice sets it to the slot index and USB2_initialize writes -1 into empty slots.
        /// </summary>
        private Int64[] g_alDeviceNo = null; 

        /// <summary>
        /// Open flag per slot, set as the last step of USB2_open and cleared before the mutex
        /// release in USB2_close; USB2_uninitialize refuses while any entry is true.
        /// </summary>
        private bool[] g_bOpen = null; 

        /// <summary>
        /// Module count written by AddCamDevice and lowered by one for each module
        /// UpdateDeviceState drops. Zero means not initialized: USB2_initialize refuses while it is
        /// non-zero and USB2_getModuleConnectionList refuses while it is zero.
        /// </summary>
        private int g_nConnectCamCount = 0; 
 
        /// <summary>
        /// Start handshake between USB2_captureStart and CaptureThread: reset before the thread
        /// starts, set by the thread as its first step, waited on by the starter.
        /// </summary>
        private ManualResetEvent g_hThreadStart = null;

        /// <summary>
        /// True only while USB2_downloadFirmware is transferring; nearly every API call tests it
        /// right after the id lookup and answers DCMERR_FIRMUPDATE.
        /// </summary>
        private bool g_bFirmUpdate = false; 
 
        /// <summary>
        /// Capture thread per slot; each successful USB2_captureStart creates a new one and
        /// overwrites the previous reference.
        /// </summary>
        private Thread[] g_hCapThread = null;

        /// <summary>
        /// Id handed to CaptureThread, which takes no parameters and reads this field after it
        /// signals the start event.
        /// </summary>
        private Int64 m_nSerialNo = 0; 

        /// <summary>
        /// Progress dialog shown by USB2_downloadFirmware and fed percentages by SentRomData and by
        /// the ROM status loop.
        /// </summary>
        private FirmVerUp g_paFirmVerUp = null; 

        /// <summary>
        /// Lock object taken only by USB2_captureStart.
        /// </summary>
        private object m_syncObject = null;

	    ////////////////////////////////////////////////////////////////////////////////////////////
	    public CYVEBEX()
	    {
            // Allocates every slot array at MAX_CAMERA_DEVICE length, the start event, the
            // progress dialog and the lock; an exception here is swallowed and leaves the fields
            // not yet assigned at null.
            try{
		
		        g_paCamDevice = new CamDevice[MAX_CAMERA_DEVICE];
		        g_alSerialNo = new Int64[MAX_CAMERA_DEVICE];
		        g_alDeviceNo = new Int64[MAX_CAMERA_DEVICE];
                g_bOpen = new bool[MAX_CAMERA_DEVICE];

                g_bFirmUpdate = false;

		        g_hThreadStart = new ManualResetEvent(false);

		        g_hCapThread = new Thread[MAX_CAMERA_DEVICE];

                g_paFirmVerUp = new FirmVerUp();

                m_syncObject = new object();

            }
		    catch(Exception){}

	    }

	    ////////////////////////////////////////////////////////////////////////////////////////////
	    ~CYVEBEX()
	    {
	    }

	    ////////////////////////////////////////////////////////////////////////////////////////////
	    internal void DeleteObject()
	    {
            // Closes and forgets every module and resets the count to zero, which is what lets
            // USB2_initialize run again. g_alSerialNo, g_alDeviceNo and g_bOpen keep their values;
            // USB2_initialize rewrites both id arrays, and g_bOpen is cleared only by USB2_close.
            try
            {
                for (int ii = 0; ii < MAX_CAMERA_DEVICE; ii++)
                {
                    if (g_paCamDevice[ii] != null)
                    {
                        // The WinUSB handle is closed before the reference is dropped, since once
                        // the slot is null nothing else can reach it.
                        g_paCamDevice[ii].winusb.WinUSB_close();
                        g_paCamDevice[ii] = null;
                    }
                }
                usbDevices = null;
                g_nConnectCamCount = 0;
            }
		    catch(Exception){} 
	    }

	    ////////////////////////////////////////////////////////////////////////////////////////////
	    internal bool AddCamDevice(ref int rnCameraCount)
	    {
	    
            // Enumerates modules and sets up each listed slot whose named mutex does not yet
            // exist: WinUSB handle, removal watcher, pipe ids, then A/D offset, unit id, exposure
            // time, exposure cycle and trigger mode read from the module into the CamDevice.
            // bResult is reassigned for every slot rather than combined, so the answer reflects
            // only the slot set up last. rnCameraCount receives the raw listed count, including
            // slots skipped for an existing mutex, whether the answer is true or false.
            bool bResult = false;

		    bool bNewFlg = true; 

		    String szMutexName;
            String szOpenDevice = "";
            String strDevice;

		    int nCount = 0;

		    Int64 lADOffset = 0;

		    int nDeviceCnt=0;
		
		    Usb2Struct.CSpectroInformation pSpectroInformation = null;



            try
            {
		
                // Create SpectroInformation
                if ((pSpectroInformation = new Usb2Struct.CSpectroInformation()) == null)
                {
                    return false;
                }

                // A fresh enumerator each call; slot n is built from WinUSB(n), the same index the
                // list count runs over.
                usbDevices = new UsbDevice();
                nDeviceCnt = usbDevices.getDeviceList();

                if (nDeviceCnt > 0)
			    {
				    // Search for the connect module
				    for (nCount=0; nCount<nDeviceCnt; nCount++ )
				    {
					    // Identify Camera existence
					    g_paCamDevice[nCount] = new CamDevice();

					    // Generate Mutex in order to distinguish done device
					    bNewFlg = true;
					    // Name is the fixed prefix plus the slot number, e.g. slot 2 gives
					    // "CYVEBEXCLR 2". USB2_open creates the same name, so a slot that is
					    // currently open is skipped here.
					    szMutexName = String.Format("{0} {1}", "CYVEBEXCLR", nCount);
					
					    // A device whose Mutex already exists is in use
					    try
					    {
						    // If the named mutex already exists, bNewFlg stays true and this slot
						    // is not set up: it is left empty, as an unused slot.
						    Mutex.OpenExisting(szMutexName).Close();
						    g_paCamDevice[nCount] = null;
					    }
					    catch (WaitHandleCannotBeOpenedException)
					    {
						    // WaitHandleCannotBeOpenedException means no mutex of that name
						    // exists, so the slot is free and set up below. Any other exception
						    // from OpenExisting reaches the outer catch and ends the whole
						    // enumeration with false.
						    bNewFlg = false;
					    }
					
					    // Device recognition System
					    // If no Mutex exists yet
					    if (!bNewFlg)
					    {
						    // Driver low-order creation 
						    g_paCamDevice[nCount].winusb = new WinUSB(nCount);
						    g_paCamDevice[nCount].winusb.WinUSB_init();

                            g_paCamDevice[nCount].m_USBRMVCHK = new USBRemovableCheck();
                            // The removal watcher gets the device path of this slot's WinUSB
                            // object, so later removal checks refer to this module.
                            strDevice = g_paCamDevice[nCount].winusb.m_devicePath;
                            g_paCamDevice[nCount].m_USBRMVCHK.SetDevicePath(strDevice);


						    // Serial number acquisition 
						    g_alSerialNo[nCount] = g_paCamDevice[nCount].winusb.nDevnum;
						    // The device number is the slot index. The getters called below look
						    // the slot up through g_alSerialNo[nCount], so that entry has to
						    // resolve back to this slot before they can succeed.
						    g_alDeviceNo[nCount] = nCount;

						    // Both pipe unknown ID acquisitions
						    g_paCamDevice[nCount].eIn1 = g_paCamDevice[nCount].winusb.WinUSB_getBulkInPipeId(0);
						    g_paCamDevice[nCount].eIn2 = g_paCamDevice[nCount].winusb.WinUSB_getBulkInPipeId(1);
						    g_paCamDevice[nCount].eOut = g_paCamDevice[nCount].winusb.WinUSB_getBulkOutPipeId(0);
						    //-----
						    // Parameter acquisition (basic)

						    // Version acquisition 
						    if(g_paCamDevice[nCount].GetDeviceInfo())
						    {
							    // Once device info is read, the id becomes the slot index: slot 0
							    // then resolves through the id-0 branch of ChangeSerialToDeviceNo
							    // and the other slots through its search loop.
							    g_alSerialNo[nCount] = nCount;
							    bResult = true;
						    }


						    g_paCamDevice[nCount].OpenDevice(szOpenDevice);

						    // AD offset acquisition 
						    if(USB2_getAdOffset(g_alSerialNo[nCount], ref lADOffset) == (long)ERROR.DCMERR_NOERROR)
						    {
							    g_paCamDevice[nCount].m_lADOffset = lADOffset;
                                bResult = true;
						    }
						    else
						    {
							    bResult = false;
						    }

						    // Spectrometer information acquisition
						    if(bResult == true)
						    {
							    // The unit id is cached on the CamDevice; USB2_setGain refreshes
							    // it the same way before choosing its gain range.
							    if(USB2_getSpectroInformation(g_alSerialNo[nCount], ref pSpectroInformation) == (long)ERROR.DCMERR_NOERROR)
							    {
								    g_paCamDevice[nCount].SetUnitID(pSpectroInformation.unit); // Structure change check
								    bResult =true;
							    }
							    else
							    {
								    bResult = false;
							    }
						    }

						    // Exposure time acquisition 
						    if(bResult == true)
						    {
							    // The CamDevice field itself is the ref argument, so the getter
							    // writes the exposure time straight into it and a failed read
							    // leaves the field untouched.
							    if(USB2_getExposureTime(g_alSerialNo[nCount], ref g_paCamDevice[nCount].m_dExposureTime) != (long)ERROR.DCMERR_NOERROR)
							    {
								    bResult = false;
							    }
						    }
						    // Exposure Cycle acquisition 
						    if(bResult == true)
						    {
							    // USB2_getExposureCycle also stores m_dExposureCycle itself;
							    // USB2_setExposureTime compares new times against this cached
							    // cycle.
							    if(USB2_getExposureCycle(g_alSerialNo[nCount], ref g_paCamDevice[nCount].m_dExposureCycle) != (long)ERROR.DCMERR_NOERROR)
							    {
								    bResult = false;
							    }
						    }
						    // Trigger mode 
						    if(bResult == true)
						    {
							    // m_nTrrigerMode filled here is what USB2_captureStart tests for
							    // its bulb-trigger case.
							    if(USB2_getTriggerMode(g_alSerialNo[nCount], ref g_paCamDevice[nCount].m_nTrrigerMode) != (long)ERROR.DCMERR_NOERROR)
							    {
								    bResult = false;
							    }
						    }
					    }
				    }
			    }
			    // Output of count module
			    rnCameraCount = nDeviceCnt;
            }
		    catch(Exception){return false;} 

		    return bResult;
	    }

	    ////////////////////////////////////////////////////////////////////////////////////////////
	    // Subroutine for the serial number in order to ask for a tag No from
	    internal bool ChangeSerialToDeviceNo(Int64 lSerial, ref Int32 riDeviceNo)
	    {
            // Maps a caller id to a device number after UpdateDeviceState has dropped unplugged
            // modules, so a removed module's id fails here. Id 0 maps to slot 0 only while that
            // slot holds a device; other ids are matched against g_alSerialNo in slot order and
            // the first match wins. Example: modules in slots 0 and 3 after USB2_initialize have
            // ids 0 and 3; id 3 gives device number 3, while id 5 answers false and riDeviceNo
            // keeps its old value.
            bool bResult = false;

            try
            {
                // Updating of Device State 
                UpdateDeviceState();

                // Specification of -1 (invalid)
                if (lSerial == -1)
                {
                    // -1 is turned away before the search because it is the marker in every empty
                    // or removed slot, and a match on it would hand back a slot with no device.
                    return bResult;
                }

                // Specification of 0 (Only one object)
                if (lSerial == 0)
                {
                    // Id 0 is answered from slot 0 directly rather than by search, so it fails
                    // when slot 0 is empty even if another slot stores 0.
                    if (g_paCamDevice[0] != null)
                    {
                        riDeviceNo = 0;
                        bResult = true;
                    }
                }
                // Correspondence serial number examination
                else
                {
                    for (int iii = 0; iii < MAX_CAMERA_DEVICE; iii++)
                    {
                        if (g_alSerialNo[iii] == lSerial) // Abstract successful
                        {
                            riDeviceNo = (Int32)g_alDeviceNo[iii];
                            bResult = true;
                            break;
                        }
                    }
                }
            }
		    catch(Exception){return false;}
		    
		    return bResult;
	    }

	    ////////////////////////////////////////////////////////////////////////////////////////////
	    // Updating of Device State 
	    internal void UpdateDeviceState()
	    {

            // Asks CheckDevice of every occupied slot; a module that fails is closed, its slot
            // nulled, its id set to -1 and the connection count lowered. ChangeSerialToDeviceNo
            // calls this, so nearly every API call performs the sweep before its own work.
            try
            {
                for (int nCount = 0; nCount < MAX_CAMERA_DEVICE; nCount++)
                {
                    if (g_paCamDevice[nCount] != null)
                    {
                        // Because the sweep runs on each lookup, a module unplugged between two
                        // calls is noticed by the second one.
                        if (!g_paCamDevice[nCount].CheckDevice())
                        {
                            g_paCamDevice[nCount].winusb.WinUSB_close();
                            g_paCamDevice[nCount] = null;

                            // The -1 id is what stops later lookups from matching the dropped
                            // slot; g_alDeviceNo keeps its old value.
                            g_alSerialNo[nCount] = -1;
                            // Removals can bring the count to zero, after which
                            // USB2_getModuleConnectionList answers DCMERR_NOT_INITIALIZED and
                            // USB2_initialize may run again.
                            g_nConnectCamCount--;
                        }
                    }
                }
            }
		    catch(Exception){}

	    }

	    ////////////////////////////////////////////////////////////////////////////////////////////
	    internal Int64 RecImageData(Int64 lSirialNo)
	    {
		    // Runs the slot's receive loop on the calling thread, which is CaptureThread. The
		    // answer is the CamDevice's own result, DCMERR_DEVICEID for an id that does not
		    // resolve, or -1 when an exception escapes.
		    Int64 n64_Ret = -1; // Difference distinction 
		    int nDeviceNo = 0;

            try
            {
                if (!ChangeSerialToDeviceNo(lSirialNo, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                n64_Ret = g_paCamDevice[nDeviceNo].RecImageData();
            }
		    catch(Exception){return -1;}

		    return n64_Ret;
	    }

    //----------------------------------------------------------------------------------------
    //
    // Standard function of applicationUSB2
    //
    //----------------------------------------------------------------------------------------
	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // API　Initialization
	    public Int64 USB2_initialize()
	    {
		    // Rebuilds the module table: DeleteObject clears the old slots, AddCamDevice
		    // enumerates, and each present slot is then given its index as id and asked for its
		    // firmware versions. It refuses with DCMERR_DEVICEBUSY while g_nConnectCamCount is
		    // non-zero, so a second call needs USB2_uninitialize, or every module removed, in
		    // between. When AddCamDevice answers false the result is DCMERR_DRIVER, yet the slots
		    // it did set up stay in place.
		    Int64 nDllReturn = (Int64)ERROR.DCMERR_DRIVER;
		    int ii = 0;
		    Int64 lDrvVer = 0;
		    Int64 lFwVer=0;
		    bool bUpdateFlag = false;


            if (g_nConnectCamCount != 0)
            {
                return (Int64)ERROR.DCMERR_DEVICEBUSY;
            }

            try
            {
                // Destruction of data
				
                DeleteObject();

                //----------------
                // Exploration of module
                //----------------

                if (AddCamDevice(ref g_nConnectCamCount))
                {
                    //----------------
                    // Generation data of module
                    //----------------
                    for (ii = 0; ii < MAX_CAMERA_DEVICE; ii++)
                    {
                        // Present slots end with their own index as id, overriding the CamDevice
                        // serial stored just before; empty slots get -1 in both id arrays so
                        // lookups and the connection list skip them.
                        if (g_paCamDevice[ii] != null)
                        {
                            // Serial number complete register for device No. record 
                            g_alSerialNo[ii] = g_paCamDevice[ii].m_lSerialNo;

                            //-----
                            // Optimization of investigation tag 

                            g_alSerialNo[ii] = ii;

                            //-----

                            // Firmware version acquisition 
                            g_paCamDevice[ii].GetFirmVer(ref lDrvVer, ref lFwVer);
                            // Both versions zero marks a module needing firmware; one such slot
                            // turns the whole result into DCMERR_FIRMWARE_UPDATE_REQUIRED.
                            if (lDrvVer == 0 && lFwVer == 0)
                            {
                                bUpdateFlag = true;
                            }
                        }
                        else
                        {
                            g_alSerialNo[ii] = -1;
                            g_alDeviceNo[ii] = -1;
                        }
                    }
                    // Check of the conviction mark during renewal 
                    if (bUpdateFlag)
                    {
                        // The table stays built in this case, so the ids resolve and
                        // USB2_downloadFirmware can be called on them.
                        nDllReturn = (Int64)ERROR.DCMERR_FIRMWARE_UPDATE_REQUIRED;	
                    }
                    else
                    {
                        nDllReturn = (Int64)ERROR.DCMERR_NOERROR;// exploration success
                    }
                }
else
			    {
				    // AddCamDevice's false covers both no usable module and a failed read on the
				    // slot set up last; g_nConnectCamCount was still set to the listed count, so
				    // it may be non-zero afterwards.
				    nDllReturn = (Int64)ERROR.DCMERR_DRIVER;// exploration is impossible
			    }
            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 
		    
		    return nDllReturn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Device GetParameter
	    public Int64 USB2_GetParameter(Int64 id)
	    {
		    // Resolves the slot, then issues one zero-length control-out and one zero-length
		    // control-in transfer through its WinUSB object, both with request, value and index 0
		    // and a default IntPtr handle. Nothing from the transfers is read back; after a
		    // successful lookup the method answers nDllReturn as initialized.
		    Int64			nDllReturn = (Int64)ERROR.DCMERR_DRIVER;
		    Int32           deviceno = 0;

            try
            {

                if (!(this.ChangeSerialToDeviceNo(id, ref deviceno)))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }


                byte[] TestData = new byte[20];

                IntPtr handle = new IntPtr();
                byte request = 0x00;
                ushort value = 0x0000;
                ushort index = 0x00;
                ushort length = 0;

                g_paCamDevice[deviceno].winusb.USB_ControlOutRequest(handle, request, value, index, length, ref TestData);
                g_paCamDevice[deviceno].winusb.USB_ControlInRequest(handle, request, value, index, length, ref TestData);

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;}
		    
		    return nDllReturn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Connection list of module acquisition
	    public Int64 USB2_getModuleConnectionList(short[] list, ref ushort number)
	    {
		    // Fills list with the id of every present slot, in slot order, and number with how
		    // many were written. It refuses while any module is capturing and sweeps removals
		    // before filling, so modules unplugged since initialization are left out. list needs
		    // room for every present id, up to eight; a shorter array throws and the call answers
		    // DCMERR_DRIVER. Example: modules in slots 0 and 2 give list[0] = 0, list[1] = 2 and
		    // number = 2.
		    int ii = 0;
		    int jj = 0;
		    int nDeviceNo = 0;

            if (g_nConnectCamCount == 0)
            {
                return (Int64)ERROR.DCMERR_NOT_INITIALIZED;
            }

            try
            {
                //------
                // Correspondence actuation in cancellation
                // Whether all of Driver are vacant 
                for (ii = 0; ii < MAX_CAMERA_DEVICE; ii++)
                {
                    // ChangeSerialToDeviceNo turns away -1 entries, so only present slots are
                    // tested for a running capture.
                    if (ChangeSerialToDeviceNo(g_alSerialNo[ii], ref nDeviceNo))
                    {
                        if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                        {
                            return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                        }
                    }
                }

                // renewal module
                UpdateDeviceState();

                // Supply of serial number
                jj = 0;
                for (ii = 0; ii < MAX_CAMERA_DEVICE; ii++)
                {
                    if (g_alSerialNo[ii] != -1)
                    {
                        // Ids are narrowed to short; after USB2_initialize they are slot indexes 0
                        // to 7, which fit.
                        list[jj] = (short)g_alSerialNo[ii];
                        jj++;
                    }
                }
                number = (ushort)jj;
            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return (Int64)ERROR.DCMERR_NOERROR;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Device Open
	    public Int64 USB2_open(Int64 id)
	    {
		    // Claims a slot by creating a named mutex owned by the calling thread, then reads the
		    // exposure property so the slot's exposure time and cycle limits are cached. It
		    // refuses when the name already exists, during a download or during capture.
		    // USB2_close later releases the mutex, and ReleaseMutex throws on a thread that does
		    // not own it, so the close has to run on the thread that opened.
		    int nDeviceNo = 0;
		    String szMutexName;
		    bool bNewFlg = true; 

            //-----
            Usb2Struct.CExposureProperty pExposureProperty = null;
            pExposureProperty = new Usb2Struct.CExposureProperty();
            //-----

		    // Whether method Serial No is correct
            try
            {
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }

                // Same name format as AddCamDevice, keyed by device number, so enumeration skips a
                // slot held open here.
                szMutexName = String.Format("{0} {1}", "CYVEBEXCLR", nDeviceNo);
                try
                {
                    // Only a probe: the handle of an earlier open stays in m_hDevMutex.
                    Mutex.OpenExisting(szMutexName).Close();
                }
                catch (WaitHandleCannotBeOpenedException)
                {
                    // initiallyOwned is true, so the calling thread owns the new mutex;
                    // m_hDevMutex holds the handle, and the name exists while some handle to it
                    // stays open.
                    g_paCamDevice[nDeviceNo].m_hDevMutex = new Mutex(true, szMutexName);
                    bNewFlg = false;
                }


                // Open check (Mutex already existed)
                if (bNewFlg)
                {
                    // bNewFlg still true means OpenExisting found the name, so the slot is already
                    // held; nothing was created here, so nothing is released.
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Ascending exclusion control 
                if (g_bOpen[nDeviceNo])
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                // A refused open releases the mutex it created, so the module stays free.
                if (g_bFirmUpdate)
                {
                    g_paCamDevice[nDeviceNo].m_hDevMutex.ReleaseMutex();
                    g_paCamDevice[nDeviceNo].m_hDevMutex.Close();
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    g_paCamDevice[nDeviceNo].m_hDevMutex.ReleaseMutex();
                    g_paCamDevice[nDeviceNo].m_hDevMutex.Close();
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                //-------
                // Exposure property acquisition 
                USB2_getExposureProperty(id, ref pExposureProperty);
                //-------
                g_bOpen[nDeviceNo] = true;
            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return (Int64)ERROR.DCMERR_NOERROR;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Device close
	    public Int64 USB2_close(Int64 id)
	    {

		    // Reverses USB2_open for one slot: it refuses unless the slot is open, no download
		    // runs and no capture runs, then clears g_bOpen and releases and closes the mutex so
		    // the name disappears and the slot can be opened or enumerated again. If the release
		    // throws, for example on a thread other than the opener, the answer is DCMERR_DRIVER
		    // with g_bOpen already false and m_hDevMutex still set.
		    int nDeviceNo = 0;


            try
            {

                // Dissent 
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }

                // Decision Open 
                if (!g_bOpen[nDeviceNo])
                {
                    // A slot never opened, or already closed, answers DCMERR_DEVICEID rather than
                    // a code of its own.
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                //-------
                // Ascending reset
                g_bOpen[nDeviceNo] = false;
                // Ownership is released first, then the handle closed, then the reference dropped.
                g_paCamDevice[nDeviceNo].m_hDevMutex.ReleaseMutex();
                g_paCamDevice[nDeviceNo].m_hDevMutex.Close();
                g_paCamDevice[nDeviceNo].m_hDevMutex = null;
            }
            catch (Exception)
            {
                return (Int64)ERROR.DCMERR_DRIVER;
            }

            return (Int64)ERROR.DCMERR_NOERROR;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    //Dll termination processing
	    public Int64 USB2_uninitialize()
	    { 
		    // Tears down every slot through DeleteObject, but only when no slot is open
		    // (DCMERR_OPENFLAG) and none is capturing (DCMERR_EXECPROHIBIT); the first offending
		    // slot decides the answer. Afterwards g_nConnectCamCount is zero, so USB2_initialize
		    // may run again.
		    int ii = 0;
		    int nDeviceNo = 0;	

            try
            {
                // Decision Open 
                for (ii = 0; ii < MAX_CAMERA_DEVICE; ii++)
                {
                    if (g_bOpen[ii])
                    {
                        return (Int64)ERROR.DCMERR_OPENFLAG;
                    }
                }

                // Decision capturing result execution during
                for (ii = 0; ii < MAX_CAMERA_DEVICE; ii++)
                {
                    nDeviceNo = 0;
                    if (ChangeSerialToDeviceNo(g_alSerialNo[ii], ref nDeviceNo))
                    {
                        if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                        {
                            return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                        }
                    }
                }

                // Destruction of camera object
                DeleteObject();
            }
		    catch(Exception){return (Int64)(ERROR.DCMERR_DRIVER);} 


		    return (Int64)(ERROR.DCMERR_NOERROR);
	    } 

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    //Information on module acquisition
	    public Int64 USB2_getModuleInformation(Int64 id, ref Usb2Struct.CModuleInformation information)
	    {

		    // Reads the module information block. Like the other accessors it runs the gate in a
		    // fixed order: id lookup, download running, m_bFirmCurrupted, capture running, module
		    // removed; the first failing test picks the error, so a removed module that is also
		    // capturing answers DCMERR_EXECPROHIBIT. The m_bFirmCurrupted test passes only while
		    // that flag is true.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    int nDeviceNo = 0;
		    UInt64 uiLength = 0;

            try
            {
                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }

                // The buffer has the full structure size, but the command asks for 64 chars fewer;
                // the driver and library strings are then set to fixed text here.
                char[] szFirmModelName = new char[Usb2Struct.CModuleInformation.GetSize()];

                if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_GET_MODULE_INFO, null, 0,
                    ref szFirmModelName, 
                    (uint)(Usb2Struct.CModuleInformation.GetSize() - 64),
                    ref uiLength))
                {
                    // SetArrayChar runs before the two strings are assigned, so the fixed text
                    // replaces whatever the parse put in those fields.
                    information.SetArrayChar(szFirmModelName);
                    information.driver = "1.00";
                    information.library = "1.00";

                    nRtn = (Int64)ERROR.DCMERR_NOERROR;
                }

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    //Information on spectrometer acquisition
	    public Int64 USB2_getSpectroInformation(Int64 id, ref Usb2Struct.CSpectroInformation information)
	    {

		    // Reads the spectrometer information block into information. Unlike most accessors it
		    // skips the m_bFirmCurrupted test, so AddCamDevice and USB2_setGain can call it to
		    // refresh the unit id regardless of that flag. A failed send leaves information as it
		    // was and answers DCMERR_DRIVER.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    int nDeviceNo = 0;
		    UInt64 uiLength = 0;

            try
            {

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }

                // Spectrometer information acquisition
                char[] bySp = new char[Usb2Struct.CSpectroInformation.GetSize()];


                if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_GET_SPECTRO_INFO, null, 0, 
                    ref bySp, 
                    (uint)Usb2Struct.CSpectroInformation.GetSize(),ref uiLength))
                {
                    // The reply is parsed straight into the caller's instance, so every field
                    // SetArrayChar writes is replaced on success.
                    information.SetArrayChar(bySp);
                    nRtn = (Int64)ERROR.DCMERR_NOERROR;
                }

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 
            

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Equipment characteristics acquisition
	    public Int64 USB2_getModuleProperty(Int64 id, ref Usb2Struct.CModuleProperty CModuleProperty)
	    {
		    // Reads the module property block and copies six of its fields to the caller's
		    // instance, only after a successful send; uiLength is not examined. Skips the
		    // m_bFirmCurrupted test.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    int nDeviceNo = 0;
		    UInt64 uiLength = 0;

		    Usb2Struct.CModuleProperty pModuleProperty = null;

            try
            {

                //** Examination of character of device 
                pModuleProperty = new Usb2Struct.CModuleProperty();

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }

                char[] pbyModuleProperty = new char[Usb2Struct.CModuleProperty.GetSize()];

                // Acquisition of module
                if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_GET_MODULE_PROP, null, 0, 
                    ref pbyModuleProperty, 
                    (uint)Usb2Struct.CModuleProperty.GetSize(),ref uiLength))
                {

                    // Parsing into a scratch instance and copying the listed fields leaves any
                    // other fields of the caller's object alone.
                    pModuleProperty.SetArrayChar(pbyModuleProperty);
                    CModuleProperty.binningmode = pModuleProperty.binningmode;
                    CModuleProperty.capturemode = pModuleProperty.capturemode;
                    CModuleProperty.pixel = pModuleProperty.pixel;
                    CModuleProperty.resolution = pModuleProperty.resolution;
                    CModuleProperty.triggermode = pModuleProperty.triggermode;
                    CModuleProperty.triggerpolarity = pModuleProperty.triggerpolarity;
                    nRtn = (Int64)ERROR.DCMERR_NOERROR;

                }
            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 


		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Acquisition of presupposition area
	    public Int64 USB2_getDataPositionProperty(Int64 id, ref Usb2Struct.CDataPositionProperty CDataPositionProperty)
	    {
		    // Reads the lower and upper data position bounds that USB2_setDataPosition checks
		    // against. Skips the m_bFirmCurrupted test; the caller's object changes only after a
		    // successful send.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    int nDeviceNo = 0;
		    UInt64 uiLength = 0;
		    Usb2Struct.CDataPositionProperty pDataPositionProperty = null;
            char[] pbyDataPositionProperty = null;

            try
            {
                //** Examination of data value region 
                pDataPositionProperty = new Usb2Struct.CDataPositionProperty();

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }
                // Check of character of data value region 
                pbyDataPositionProperty = new char[Usb2Struct.CDataPositionProperty.GetSize()];

                // Acquisition of data value region
                if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_GET_DATA_POSITION_PROP, null, 0, 
                    ref pbyDataPositionProperty, 
                    (uint)Usb2Struct.CDataPositionProperty.GetSize(),ref uiLength))
                {

                    pDataPositionProperty.SetArrayChar(pbyDataPositionProperty);
                    CDataPositionProperty.lowerposition = pDataPositionProperty.lowerposition;
                    CDataPositionProperty.upperposition = pDataPositionProperty.upperposition;
                    nRtn = (Int64)ERROR.DCMERR_NOERROR;

                }
            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Entry number character acquisition
	    public Int64 USB2_getDataCountProperty(Int64 id, ref Int64 DataCountProperty)
	    {

		    // Reads the entry count property, the upper bound USB2_setDataCount accepts. The
		    // 4-char reply is decoded with ChngType.AryCharToLong whatever uiLength reports.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    int nDeviceNo = 0;
		    UInt64 uiLength=0;
		    Int64 ln64data = 0;

            try
            {

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }
                //** Check of entry number character 
                char[] p_bydatacounta = new char[sizeof(Int32)];

                // Acquisition of entry number 
                if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_GET_ENTRY_COUNT_PROP, 
                    null, 0, 
                    ref p_bydatacounta, 
                    sizeof(Int32),ref uiLength))
                {
                    ln64data = (Int64)ChngType.AryCharToLong(p_bydatacounta);
                    DataCountProperty = ln64data;
                    nRtn = (Int64)ERROR.DCMERR_NOERROR;
                }

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    //Entry transfer entry number character acquisition
	    public Int64 USB2_getDataTransmitProperty(Int64 id, ref Int64 DataTransmitProperty)
	    {
		    // Same exchange as USB2_getDataCountProperty with the entry-transmit command.
		    // USB2_setDataTransmit does not use this value; it bounds its argument by
		    // USB2_getDataCount instead.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    int nDeviceNo = 0;
		    UInt64 uiLength = 0;
		    Int64 ln64data = 0;

            try
            {

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }
                // Correspondence entry transfer entry number character 
                //** Check of entry number character 
                char[] p_bydatacounta = new char[sizeof(Int32)];

                // Acquisition of entry transfer entry number 
                if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_GET_ENTRY_TRANS_PROP, null, 
                    0, ref p_bydatacounta, 
                    sizeof(Int32),ref uiLength))
                {
                    ln64data = (Int64)ChngType.AryCharToLong(p_bydatacounta);
                    DataTransmitProperty = ln64data;
                    nRtn = (Int64)ERROR.DCMERR_NOERROR;
                }

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Trigger more difference value character acquisition
	    public Int64 USB2_getDataTriggerOffsetProperty(Int64 id, ref Usb2Struct.CDataTriggerOffsetProperty CDataTriggerOffsetProperty)
	    {

		    // Reads the lower and upper trigger offset limits that USB2_setDataTriggerOffset
		    // enforces; skips the m_bFirmCurrupted test.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    int nDeviceNo = 0;
		    UInt64 uiLength = 0;
		    Usb2Struct.CDataTriggerOffsetProperty pDataTriggerOffsetProperty = null;
            char[] pbyDataTriggerOffsetProperty = null;

            try
            {

                //** Trigger more difference character examination 
                pDataTriggerOffsetProperty = new Usb2Struct.CDataTriggerOffsetProperty();

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }
                // Trigger more difference character examination 

                pbyDataTriggerOffsetProperty = new char[Usb2Struct.CDataTriggerOffsetProperty.GetSize()];

                // Acquisition of data value region
                if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_GET_TIMING_OFFSET_PROP, null, 
                    0, ref pbyDataTriggerOffsetProperty, 
                    (uint)Usb2Struct.CDataTriggerOffsetProperty.GetSize(),ref uiLength))
                {

                    // Scratch parse, then only lower and upper are copied to the caller.
                    pDataTriggerOffsetProperty.SetArrayChar(pbyDataTriggerOffsetProperty);
                    CDataTriggerOffsetProperty.lower = pDataTriggerOffsetProperty.lower;
                    CDataTriggerOffsetProperty.upper = pDataTriggerOffsetProperty.upper;
                    nRtn = (Int64)ERROR.DCMERR_NOERROR;

                }
            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Exposure property acquisition 
	    public Int64 USB2_getExposureProperty(Int64 id, ref Usb2Struct.CExposureProperty CExposureProperty)
	    {
		    // Reads exposure limits and steps, copies six fields to the caller and also caches the
		    // time and cycle limits on the CamDevice. USB2_open calls this, and
		    // USB2_setExposureTime and USB2_setExposureCycle test against the cached limits, so a
		    // failed read leaves those tests on whatever limits were cached before.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    int nDeviceNo = 0;
		    UInt64 uiLength = 0;

		    Usb2Struct.CExposureProperty pExposureProperty = null;

            try
            {

                //** Exposure property examination
                pExposureProperty = new Usb2Struct.CExposureProperty();

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }
                // Clear of character of exposure property 
                char[] pbyExposureProperty = new char[Usb2Struct.CExposureProperty.GetSize()];


                // Exposure property acquisition
                if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_GET_EXPOSURE_PROP, null, 
                    0, ref pbyExposureProperty, 
                    (uint)Usb2Struct.CExposureProperty.GetSize(), ref uiLength))
                {

                    // The four cached limits are refreshed on every successful call, not only
                    // during USB2_open.
                    pExposureProperty.SetArrayChar(pbyExposureProperty);
                    CExposureProperty.cyclestep = pExposureProperty.cyclestep;
                    CExposureProperty.timestep = pExposureProperty.timestep;
                    CExposureProperty.lowercycle = pExposureProperty.lowercycle;
                    CExposureProperty.uppercycle = pExposureProperty.uppercycle;
                    CExposureProperty.lowertime = pExposureProperty.lowertime;
                    CExposureProperty.uppertime = pExposureProperty.uppertime;

                    //-----
                    // property
                    // Upper limit value and lower limit value of exposure time
                    g_paCamDevice[nDeviceNo].m_dUpperExposure = CExposureProperty.uppertime;
                    g_paCamDevice[nDeviceNo].m_dLowerExposure = CExposureProperty.lowertime;
                    // Upper limit value and lower limit value of exposure cycle
                    g_paCamDevice[nDeviceNo].m_dUpperCycle = CExposureProperty.uppercycle;
                    g_paCamDevice[nDeviceNo].m_dLowerCycle = CExposureProperty.lowercycle;
                    //-----

                    nRtn = (Int64)ERROR.DCMERR_NOERROR;

                }

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Gain property acquisition
	    public Int64 USB2_getGainProperty(Int64 id, Int64 mode, ref Int64 GainProperty)
	    {
		    // Answers the gain property as a number. mode is only range-checked: the request
		    // carries no payload, so the mode does not reach the module. Example: mode equal to
		    // GAIN_MODE_MAX answers DCMERR_PARAMETER before any transfer.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    int nDeviceNo = 0;
		    UInt64 uiLength = 0;
		    Int64 ln64data = 0;

            try
            {

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }

                //Mode difference check 

                if (mode < (int)GAIN_MODE.GAIN_MODE_NORMAL || mode >= (int)GAIN_MODE.GAIN_MODE_MAX)
                {
                    return (Int64)ERROR.DCMERR_PARAMETER;
                }

                //** Check of gain 
                char[] p_bygaina = new char[sizeof(Int32)];

                // Gain property acquisition
                if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_GET_GAIN_PROP, 
                    null, 
                    0, ref p_bygaina, 
                    sizeof(Int32),ref uiLength))
                {
                    ln64data = (Int64)ChngType.AryCharToLong(p_bygaina);
                    GainProperty = ln64data;
                    nRtn = (Int64)ERROR.DCMERR_NOERROR;

                }
            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // A/D Offset property acquisition
	    public Int64 USB2_getAdOffsetProperty(Int64 id, ref Usb2Struct.CAdOffsetProperty CAdOffsetProperty)
	    {

		    // Reads the A/D offset limits that USB2_setAdOffset enforces; skips the
		    // m_bFirmCurrupted test.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    int nDeviceNo = 0;
		    UInt64 uiLength = 0;
		    Usb2Struct.CAdOffsetProperty pAdOffsetProperty = null;

            try
            {

                //** AD Offset property examination 
                pAdOffsetProperty = new Usb2Struct.CAdOffsetProperty();

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }

                // AD Offset property examination 

                char[] pbyAdOffsetProperty = new char[Usb2Struct.CAdOffsetProperty.GetSize()];

                // AD Offset property acquisition
                if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_GET_OFFSET_PROP, null, 0, 
                    ref pbyAdOffsetProperty, 
                    (uint)Usb2Struct.CAdOffsetProperty.GetSize(),ref uiLength))
                {

                    pAdOffsetProperty.SetArrayChar(pbyAdOffsetProperty);
                    CAdOffsetProperty.lower = pAdOffsetProperty.lower;
                    CAdOffsetProperty.upper = pAdOffsetProperty.upper;
                    nRtn = (Int64)ERROR.DCMERR_NOERROR;

                }
            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 
		    
		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    //Cooling property acquisition
	    public Int64 USB2_getCoolingProperty(Int64 id, ref Usb2Struct.CCoolingProperty CCoolingProperty)
	    {

		    // Reads cooling temperature limits and step after first asking the cooling status. A
		    // status of 255 answers DCMERR_OUTOFRANGE, and any error from the status call,
		    // DCMERR_FIRMCURRUPTED included, answers DCMERR_DRIVER, so this getter in effect also
		    // needs m_bFirmCurrupted true.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    Int64 lCoolingState = 0;
		    int nDeviceNo = 0;
		    UInt64 uiLength = 0;
		    Usb2Struct.CCoolingProperty pCoolingProperty = null;

            try
            {

                // Cooling property examination 
                pCoolingProperty = new Usb2Struct.CCoolingProperty();

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }

                // Decision cooling equipment 
                if (USB2_getCoolingStatus(id, ref lCoolingState) == (Int64)ERROR.DCMERR_NOERROR)
                {
                    if (lCoolingState == 255)
                    {
                        return (Int64)ERROR.DCMERR_OUTOFRANGE;
                    }
                }
                else
                {
                    return nRtn;
                }

                // Cooling of property examination 
                char[] pbyCoolingProperty = new char[Usb2Struct.CCoolingProperty.GetSize()];

                // Clear of cooling property
                if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_GET_COOLING_PROP, null, 
                    0, ref pbyCoolingProperty, 
                    (uint)Usb2Struct.CCoolingProperty.GetSize(), ref uiLength))
                {

                    pCoolingProperty.SetArrayChar(pbyCoolingProperty);
                    CCoolingProperty.lower = pCoolingProperty.lower;
                    CCoolingProperty.step = pCoolingProperty.step;
                    CCoolingProperty.upper = pCoolingProperty.upper;
                    nRtn = (Int64)ERROR.DCMERR_NOERROR;

                }
            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return  nRtn;

	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    //Wavelength property acquisition
	    public Int64 USB2_getWaveLengthProperty(Int64 id, ref Usb2Struct.CWaveLengthProperty CWaveLengthProperty)
	    {
		    // Reads the lower and upper wavelength into the caller's object; no other method in
		    // this class uses them.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    int nDeviceNo = 0;
		    UInt64 uiLength = 0;
		    Usb2Struct.CWaveLengthProperty pWaveLengthProperty = null;

            try
            {

                // Wavelength property examination 
                pWaveLengthProperty = new Usb2Struct.CWaveLengthProperty();

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }

                // Wavelength of property examination 
                char[] pbyWaveLengthProperty = new char[Usb2Struct.CWaveLengthProperty.GetSize()];

                // Clear of wavelength property
                if (g_paCamDevice[nDeviceNo].SentCommand(
                   (uint)COMMAND.USB2_GET_WAVE_LENGTH_PROP, 
                    null, 0, ref pbyWaveLengthProperty, 
                    (uint)Usb2Struct.CWaveLengthProperty.GetSize(),ref uiLength))
                {
                    pWaveLengthProperty.SetArrayChar(pbyWaveLengthProperty);
                    CWaveLengthProperty.lowerwavelength = pWaveLengthProperty.lowerwavelength;
                    CWaveLengthProperty.upperwavelength = pWaveLengthProperty.upperwavelength;
                    nRtn = (Int64)ERROR.DCMERR_NOERROR;

                }
            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Check of sensor size
	    public Int64 USB2_getImageSize(Int64 id, ref Int64 sizeX, ref Int64 sizeY)
	    {
		    // Reads image width and height from one 8-char reply, chars 0 to 3 for X and 4 to 7
		    // for Y, and caches them with SetImageSize. It skips both the download and
		    // m_bFirmCurrupted tests. USB2_allocateBuffer and USB2_captureStart call it before
		    // sizing or starting.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    char[] bySizeData = new char[8];
		    UInt64 uiLength = 0;
		    int nDeviceNo = 0;

            try
            {

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }

                // Acquisition of device size
                if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_GET_IMAGE_SIZE, null, 0, 
                    ref bySizeData, 8, ref uiLength))
                {
                    // Exactly 8 chars are required; a reply of another length leaves sizeX, sizeY
                    // and the cache untouched and answers DCMERR_DRIVER.
                    if (uiLength == 8)
                    {
                        char[] TempData = new char[4];
                        // TempData is reused; the second copy overwrites all 4 chars, so nothing
                        // of X remains when Y is decoded.
                        Array.Copy(bySizeData, 0, TempData, 0, 4);
                        Int64 x = (Int64)ChngType.AryCharToLong(TempData);
                        sizeX = x;

                        Array.Copy(bySizeData, 4, TempData, 0, 4);
                        Int64 y = (Int64)ChngType.AryCharToLong(TempData);
                        sizeY = y;

                        g_paCamDevice[nDeviceNo].SetImageSize(sizeX, sizeY);
                        nRtn = (Int64)ERROR.DCMERR_NOERROR;
                    }
                }

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;

	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Stabilization time acquisition of module
	    public Int64	USB2_getModuleReadoutTime( Int64 id,  ref double sec)
	    {
		    // Answers from the cached m_lReadOutTime without a transfer; a negative cached value
		    // answers DCMERR_DRIVER and leaves sec unchanged. The full gate still applies, so a
		    // removed or capturing module is refused.
		    Int64	nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    Int64	lReadOut = 0;
		    int		nDeviceNo = 0;

            try
            {

                //---
                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }
                // ---
                // Acquisition of stabilization time 
                lReadOut = g_paCamDevice[nDeviceNo].m_lReadOutTime;
                if (0 <= lReadOut)
                {
                    sec = lReadOut / Usb2Struct.USB2_MICRO_SEC; // Microseconds to seconds
                    nRtn = (Int64)ERROR.DCMERR_NOERROR;
                }
                else
                {
                    nRtn = (Int64)ERROR.DCMERR_DRIVER;
                }
            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Mode acquisition of measuring
	    public Int64 USB2_getCaptureMode(Int64 id, ref Int64 mode)
	    {
		    // Reads the capture mode as a 4-char value; the cached m_nCaptureMode is not updated
		    // here.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    UInt64 uiLength = 0;
		    int nDeviceNo = 0;
		    Int64 iData =0;

            try
            {

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Exam of execution permission 

                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }

                // Acquisition of method Modes of the measuring method

                char[] pbyCaptureMode = new char[sizeof(Int32)];

                // Measuring mode acquisition
                if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_GET_CAPTURE_MODE, null, 0, 
                    ref pbyCaptureMode, 
                    sizeof(Int32),ref uiLength))
                {
                    iData = (Int64)ChngType.AryCharToLong(pbyCaptureMode);
                    mode = iData;
                    nRtn = (Int64)ERROR.DCMERR_NOERROR;
                }

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Mode setting up of measuring
	    public Int64 USB2_setCaptureMode(Int64 id, Int64 mode)
	    {
		    // Sends mode as a 2-char value after checking it lies from CAPTURE_STANDARD to
		    // CAPTURE_BULB_LOW. m_nCaptureMode is stored as soon as the send succeeds, before the
		    // reply is examined, so a mode the module refuses still changes that field. The reply
		    // length then chooses between the module's verdict and the local fallback below.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    UInt64 uiLength = 0;
		    int nDeviceNo = 0;
		    ushort wData = 0;
		    ushort wReceiveData = 0;

            try
            {

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }

                // Check of Capture Mode
                if (mode < (int)CAPTURE_MODE.CAPTURE_STANDARD || mode > (int)CAPTURE_MODE.CAPTURE_BULB_LOW)
                {
                    return (Int64)ERROR.DCMERR_PARAMETER;
                }

                wData = (ushort)mode;


                char[] pbyTmp = new char[2];
			    char[] pbyReceiveData = new char[2];
			
				pbyTmp = ChngType.ShortToAryChar(wData);

				if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_SET_CAPTURE_MODE, pbyTmp, sizeof(short), 
                    ref pbyReceiveData, 
                    sizeof(short), ref uiLength))
				{
					g_paCamDevice[nDeviceNo].m_nCaptureMode = mode;
					// Exactly 2 chars back returns here with the module's verdict: 1 applies the
					// mode through SetCaptureMode and succeeds, any other value answers
					// DCMERR_PARAMETER.
					if (uiLength == sizeof(short)) 
					{
						wReceiveData = ChngType.AryCharToShort(pbyReceiveData);
						if(wReceiveData == 1)
						{
							g_paCamDevice[nDeviceNo].SetCaptureMode(mode);
							nRtn = (Int64)ERROR.DCMERR_NOERROR;
						}
						else
						{
							nRtn = (Int64)ERROR.DCMERR_PARAMETER;
						}
						return nRtn;
					}
				}

				// Fallback for a failed send or a reply of another length: any of the four listed
				// modes is applied locally with SetCaptureMode and answered as success, other
				// values answer DCMERR_PARAMETER.
				switch(mode) 
				{
				case (long)CAPTURE_MODE.CAPTURE_STANDARD:		// center
				case (long)CAPTURE_MODE.CAPTURE_FAST:			//High-speed
				case (long)CAPTURE_MODE.CAPTURE_BULB_LOW:		// Continuation corresponding 1/Fast speed of 8
				case (long)CAPTURE_MODE.CAPTURE_BULB_HIGH:		// The continuation corresponds all pixels
					g_paCamDevice[nDeviceNo].SetCaptureMode(mode);
					nRtn = (Int64)ERROR.DCMERR_NOERROR;
					break;

				default : //Case that   honors any condition impossible
					nRtn = (Int64)ERROR.DCMERR_PARAMETER;
					break;
				}

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Data position acquisition 
	    public Int64 USB2_getDataPosition(Int64 id, ref Int64 position)
	    {		
		    // Reads the current data position as a 4-char value; nothing is cached.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    UInt64 uiLength = 0;
		    int nDeviceNo = 0;
		    Int64 iDataPosition = 0;

            try
            {

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }
                //===
                char[] pbyDataPositionProperty = new char[sizeof(Int32)];

                // Data position aquisition
                if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_GET_DATA_POSITION,
                     null, 0, 
                    ref pbyDataPositionProperty, 
                    sizeof(Int32),ref uiLength))
                {
                    iDataPosition = (Int64)ChngType.AryCharToLong(pbyDataPositionProperty);
                    position = iDataPosition;
                    nRtn = (Int64)ERROR.DCMERR_NOERROR;

                }

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    //Data position setting up 
	    public Int64 USB2_setDataPosition(Int64 id, Int64 position)
	    {		
		    // Bounds position by the module's data position property before sending it as 4 chars.
		    // The property call's code is not checked, so if it fails the bounds are those of a
		    // freshly constructed CDataPositionProperty. USB2_captureStart calls this with 1 for
		    // bulb capture under bulb trigger.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    UInt64 uiLength = 0;
		    int nDeviceNo = 0;
		    Usb2Struct.CDataPositionProperty pProperty = null;


            //---
            pProperty = new Usb2Struct.CDataPositionProperty();

            try
            {
		    // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }
                // Dissent of data value region 
                USB2_getDataPositionProperty(id, ref pProperty);
                // Both bounds are inclusive: with lower 1 and upper 10, positions 1 and 10 pass
                // while 0 and 11 answer DCMERR_OUTOFRANGE.
                if (position < pProperty.lowerposition || position > pProperty.upperposition)
                {
                    return (Int64)ERROR.DCMERR_OUTOFRANGE;
                }
                //===

                char[] pbyRecieve = new char[sizeof(Int32)];
                char[] pbyTemp = new char[sizeof(Int32)];

                pbyTemp = ChngType.LongToAryChar((ulong)position);
			
                // Setting up of data position
			    if(g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_SET_DATA_POSITION, pbyTemp, 
                    sizeof(Int32), ref pbyRecieve, 
                    sizeof(Int32), ref uiLength))
			    {
				    nRtn = (Int64)ERROR.DCMERR_NOERROR;
			    }
            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Entry number acquisition 
	    public Int64 USB2_getDataCount(Int64 id, ref Int64 count)
	    {		
		    // Reads the entry count and caches it in m_nDataCount; USB2_setDataTransmit calls this
		    // to bound its argument.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    UInt64 uiLength = 0;
		    int nDeviceNo = 0;
		    Int64 ln64data = 0;

            try
            {

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }
                //===

                char[] pbyDataCount = new char[sizeof(Int32)];

                // Entry number acquisition 
                if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_GET_ENTRY_COUNT, 
                    null, 0, ref pbyDataCount, 
                    sizeof(Int32), ref uiLength))
                {
                    ln64data = (Int64)ChngType.AryCharToLong(pbyDataCount);
                    count = ln64data;
                    // USB2_setDataCount writes the same cache field.
                    g_paCamDevice[nDeviceNo].m_nDataCount = count;
                    nRtn = (Int64)ERROR.DCMERR_NOERROR;
                }

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Entry number setting up 
	    public Int64 USB2_setDataCount(Int64 id, Int64 count)
	    {		
		    // Accepts counts from 1 to the entry count property inclusive and sends the count as 4
		    // chars. Example: a property of 100 allows 1 to 100, while 0 and 101 answer
		    // DCMERR_OUTOFRANGE. If the property read fails, ln64WK stays 0 and every count is
		    // refused.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    Int64 ln64WK = 0 ;
		    UInt64 uiLength = 0;
		    int nDeviceNo = 0;

            try
            {

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }
                // Entry number acquisition 

                USB2_getDataCountProperty(id, ref ln64WK);

                // Dissent of parameter
				
                if (count < 1 || count > ln64WK)
                {
                    nRtn = (Int64)ERROR.DCMERR_OUTOFRANGE;
                    return nRtn;
                }
                //===

                char[] pbyRecieve = new char[sizeof(Int32)];
                char[] pbyTemp = new char[sizeof(Int32)];
                pbyTemp = ChngType.LongToAryChar((ulong)count);

                // Entry number setting up 
                if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_SET_ENTRY_COUNT, 
                    pbyTemp, sizeof(Int32), ref pbyRecieve, 
                    sizeof(Int32), ref uiLength))
                {
                    // count is rebuilt from the 4 chars that were sent, not from the reply, so the
                    // cache holds the value in the form the module received.
                    count = (Int64)ChngType.AryCharToLong(pbyTemp);
                    g_paCamDevice[nDeviceNo].m_nDataCount = count;
                    nRtn = (Int64)ERROR.DCMERR_NOERROR;
                }

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 


		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Entry Transmitted Data Cone Count acquisition 
	    public Int64 USB2_getDataTransmit(Int64 id, ref Int64 transmit)
	    {		
            // Reads the transmit count and caches it in m_nTransmit.
            Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    UInt64 uiLength = 0;
		    int nDeviceNo = 0;
		    Int64 ln64data = 0;

            try
            {
                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }
                //===

                char[] pbyDataCount = new char[sizeof(Int32)];

			    // Acquisition of entry transfer entry number 
                if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_GET_ENTRY_TRANS, null, 
                    0, ref pbyDataCount, 
                    sizeof(Int32), ref uiLength))
                {
                    ln64data = (Int64)ChngType.AryCharToLong(pbyDataCount);
                    transmit = ln64data;
                    g_paCamDevice[nDeviceNo].m_nTransmit = transmit;
                    nRtn = (Int64)ERROR.DCMERR_NOERROR;
                }
            }
        catch (Exception) { return (Int64)ERROR.DCMERR_DRIVER; }

            return nRtn;
        }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Entry Transmitted Data Cone Count setting up 
	    public Int64 USB2_setDataTransmit(Int64 id, Int64 transmit)
	    {		
		    // Bounds transmit by the current entry count, read fresh with USB2_getDataCount, which
		    // also refreshes m_nDataCount; a transmit above the count is refused until the count
		    // is raised. On success ReleaseBuffer is called on the slot, the same call
		    // USB2_releaseBuffer makes, before the new value is cached.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;

            Int64 ln64WK = 0;
		    UInt64 uiLength = 0;
		    int nDeviceNo = 0;
		    ln64WK = 0;

            try
            {
                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }

                // Entry Transmitted Data Cone Count
                USB2_getDataCount(id, ref ln64WK);

                // Dissent of parameter
                if (transmit < 1 || transmit > ln64WK)
                {
                    // Example: with a current count of 10, transmit 1 to 10 passes and 0 or 11
                    // lands here; if USB2_getDataCount fails, ln64WK stays 0 and every value lands
                    // here.
                    nRtn = (Int64)ERROR.DCMERR_OUTOFRANGE;
                    return nRtn;
                }
                //===

                char[] pbyRecieve = new char[sizeof(Int32)];
                char[] pbyTemp = new char[sizeof(Int32)];
                pbyTemp = ChngType.LongToAryChar((ulong)transmit);

			    // Setting up of entry transfer entry number 
                if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_SET_ENTRY_TRANS, 
                    pbyTemp, sizeof(Int32), ref pbyRecieve, 
                    sizeof(Int32), ref uiLength))
				{
                    // ReleaseBuffer's result is not checked, so the call still answers success
                    // when it returns false.
                    g_paCamDevice[nDeviceNo].ReleaseBuffer();
                    transmit = (Int64)ChngType.AryCharToLong(pbyTemp);
					g_paCamDevice[nDeviceNo].m_nTransmit = transmit;
					nRtn = (Int64)ERROR.DCMERR_NOERROR;
				}

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
    	// Trigger offset hour acquisition 
	    public Int64 USB2_getDataTriggerOffset(Int64 id, ref Int64 offset)
	    {
		    // Reads the trigger offset as a 4-char value; nothing is cached.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    UInt64 uiLength = 0;
		    int nDeviceNo = 0;
		    Int64 ln64data = 0;

            try
            {

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }
                //===

                //** Method Trigger offset value to use 
                char[] pbyDataOffset = new char[sizeof(Int32)];

                //=== Set firmware data value ===//
                // Acquisition of trigger offset value 
                if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_GET_TIMING_OFFSET, null, 
                    0, ref pbyDataOffset, 
                    sizeof(Int32), ref uiLength))
                {
                    ln64data = (Int64)ChngType.AryCharToLong(pbyDataOffset);
                    offset = ln64data;
                    nRtn = (Int64)ERROR.DCMERR_NOERROR;
                }

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Entry difference hour setting up 
	    public Int64 USB2_setDataTriggerOffset(Int64 id, Int64 offset )
	    {
                // Checks offset against the trigger offset property limits, then sends it as 4
                // chars. A failed property read leaves the limits of a fresh
                // CDataTriggerOffsetProperty in place.
                Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
                UInt64 uiLength = 0;
                int nDeviceNo = 0;
                Usb2Struct.CDataTriggerOffsetProperty pOffsetProperty = null;

                try
                {
                    // Whether method Serial No is correct
                    if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                    {
                        return (Int64)ERROR.DCMERR_DEVICEID;
                    }
                    // Revision ready judgment 
                    if (g_bFirmUpdate)
                    {
                        return (Int64)ERROR.DCMERR_FIRMUPDATE;
                    }
                    // Boot information check 
                    if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                    {
                        return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                    }
                    // Decision capturing result execution during 
                    if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                    {
                        return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                    }
                    // Decision module removal
                    if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                    {
                        return (Int64)ERROR.DCMERR_DRIVER;
                    }
                    // Acquisition Trigger offset value character 
                    pOffsetProperty = new Usb2Struct.CDataTriggerOffsetProperty();
                    USB2_getDataTriggerOffsetProperty(id, ref pOffsetProperty);
                    //===

                    // Dissent Trigger offset value 
                    if (offset < pOffsetProperty.lower || offset > pOffsetProperty.upper)
                    {
                        // Both limits are inclusive, so offsets equal to lower or upper are sent.
                        return (Int64)ERROR.DCMERR_OUTOFRANGE;
                    }
                    //===

                    char[] pbyRecieve = new char[sizeof(Int32)];
                    char[] pbyTemp = new char[sizeof(Int32)];
                    pbyTemp = ChngType.LongToAryChar((ulong)offset);

                    // Setting up of trigger offset value 
                    if(g_paCamDevice[nDeviceNo].SentCommand(
                        (uint)COMMAND.USB2_SET_TIMING_OFFSET, 
                        pbyTemp, sizeof(Int32), ref pbyRecieve, 
                        sizeof(Int32),ref uiLength))
				    {
					    nRtn = (Int64)ERROR.DCMERR_NOERROR;
				    }
                }
                catch (Exception) { return (Int64)ERROR.DCMERR_DRIVER; }

                return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Exposure time acquisition 
	    public Int64 USB2_getExposureTime(Int64 id, ref double sec)
	    {
		    // Reads the exposure time as an 8-char double. This call does not cache it:
		    // AddCamDevice fills m_dExposureTime by passing that field as the ref argument, and
		    // USB2_setExposureTime updates it after a successful set.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    UInt64 uiLength = 0;
		    int nDeviceNo = 0;
		    double dData = 0;

            try
            {

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }
                //===

                //** Method exposure time value to use 
                char[] pbyExposure = new char[sizeof(Int64)];

                //=== Set firmware data value ===//
                // Exposure time acquisition
                if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_GET_EXPOSURE_TIME, 
                    null, 0, ref pbyExposure, 
                    sizeof(double), ref uiLength))
                {
                    // The 8 chars are decoded with ChngType.AryCharToDouble; uiLength is not
                    // compared with 8.
                    dData = ChngType.AryCharToDouble(pbyExposure);
                    sec = dData;
                    nRtn = (Int64)ERROR.DCMERR_NOERROR;
                }

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Exposure setting up of time
	    public Int64 USB2_setExposureTime(Int64 id, double sec)
	    {
		    // Tests sec against the cached upper limit, lower limit and exposure cycle, in that
		    // order, then sends it as an 8-char double and caches it. The cycle test keeps the
		    // time no longer than the cycle: with a cycle of 0.1, sec 0.2 answers
		    // DCMERR_OUTOFRANGE even inside the limits. USB2_setExposureCycle enforces the mirror
		    // rule, so lengthening both means setting the cycle first and shortening both means
		    // setting the time first.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    UInt64 uiLength = 0;
		    int nDeviceNo = 0;
		    double dData = 0;
		
            try
            {
                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }
                //===

                //** Dissent of exposure time 	
                if (sec > g_paCamDevice[nDeviceNo].m_dUpperExposure)
                {
                    nRtn = (Int64)ERROR.DCMERR_HIGHOUTOFRANGE;
                }
                else if (sec < g_paCamDevice[nDeviceNo].m_dLowerExposure)
                {
                    nRtn = (Int64)ERROR.DCMERR_LOWOUTOFRANGE;
                }
                else if (sec > g_paCamDevice[nDeviceNo].m_dExposureCycle)
                {
                    // Tested after the limits, so a value beyond a limit gets the HIGH or LOW code
                    // even when it also exceeds the cycle.
                    nRtn = (Int64)ERROR.DCMERR_OUTOFRANGE;
                }
                else
                {

                    //** Method exposure time value to use 
                    dData = sec;

                    //=========================
                    char[] pbyExposure = new char[sizeof(Int64)];
                    char[] pbyRecieve = new char[sizeof(Int64)];
                    pbyExposure = ChngType.DoubleToAryChar(dData);

                    //=== Setting up of exposure time ===//
                    if (g_paCamDevice[nDeviceNo].SentCommand(
                        (uint)COMMAND.USB2_SET_EXPOSURE_TIME, 
                        pbyExposure,sizeof(double), ref pbyRecieve, 
                        sizeof(double), ref uiLength))
                    {
                        nRtn = (Int64)ERROR.DCMERR_NOERROR;
                        // The cache changes only after the send succeeded; USB2_setExposureCycle
                        // compares new cycles against it.
                        g_paCamDevice[nDeviceNo].m_dExposureTime = sec;
                    }
                }
            }
            catch (Exception) { return (Int64)ERROR.DCMERR_DRIVER; }
		
            return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    //Exposure value acquisition of cycle
	    public Int64 USB2_getExposureCycle(Int64 id, ref double sec)
	    {
		    // Reads the exposure cycle and caches it in m_dExposureCycle, the value
		    // USB2_setExposureTime tests against.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    UInt64 uiLength = 0;
		    int nDeviceNo = 0;
		    double dData = 0.0;

            try
            {

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT; 
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }

                //** Method exposure time value to use 
                char[] pbyExposure = new char[sizeof(Int64)];


                //=== Set firmware data value ===//
                // Exposure cycle acquisition
                if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_GET_EXPOSURE_CYCLE, 
                    null, 0, ref pbyExposure, 
                    sizeof(double), ref uiLength))
                {
                    dData = ChngType.AryCharToDouble(pbyExposure);
                    sec = dData;
                    g_paCamDevice[nDeviceNo].m_dExposureCycle = sec;
                    nRtn = (Int64)ERROR.DCMERR_NOERROR;
                }

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Exposure cycle hour setting up 
	    public Int64 USB2_setExposureCycle(Int64 id, double sec)
	    {
		    // Same pattern as USB2_setExposureTime using the cycle limits, plus the rule that the
		    // cycle may not be shorter than the cached exposure time. Example: with a time of
		    // 0.05, a cycle of 0.04 answers DCMERR_OUTOFRANGE, while 0.05 passes because the
		    // comparison is strict.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    UInt64 uiLength = 0;
		    int nDeviceNo = 0;
		    double dData = 0;

            try
            {

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }

                //** Dissent of exposure cycle 
                if (sec > g_paCamDevice[nDeviceNo].m_dUpperCycle)
                {
                    nRtn = (Int64)ERROR.DCMERR_HIGHOUTOFRANGE;
                }
                else if (sec < g_paCamDevice[nDeviceNo].m_dLowerCycle)
                {
                    nRtn = (Int64)ERROR.DCMERR_LOWOUTOFRANGE;
                }
                else if (sec < g_paCamDevice[nDeviceNo].m_dExposureTime)
                {
                    // Tested after both limits, so a limit violation wins over this code.
                    nRtn = (Int64)ERROR.DCMERR_OUTOFRANGE;
                }
                else
                {

                    //** Method exposure time value to use 
                    dData = sec;


                    //===
                    char[] pbyExposure = new char[sizeof(Int64)];
                    char[] pbyRecieve = new char[sizeof(Int64)];
                    pbyExposure = ChngType.DoubleToAryChar(dData);

                    //=== Setting up of exposure cycle ===//
                    if (g_paCamDevice[nDeviceNo].SentCommand(
                        (uint)COMMAND.USB2_SET_EXPOSURE_CYCLE, 
                        pbyExposure,sizeof(double), ref pbyRecieve, 
                        sizeof(double), ref uiLength ) )
                    {
                        g_paCamDevice[nDeviceNo].m_dExposureCycle = sec;
                        nRtn = (Int64)ERROR.DCMERR_NOERROR;
                    }
                }

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Mode acquisition of trigger
	    public Int64 USB2_getTriggerMode(Int64 id, ref Int64 mode)
	    {
		    // Reads the trigger mode as a 4-char value; m_nTrrigerMode is refreshed only through
		    // AddCamDevice, which passes that field here by ref, and by USB2_setTriggerMode.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    UInt64 uiLength = 0;
		    int nDeviceNo = 0;
		    Int64 iData = 0;

            try
            {

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }

                // Acquisition of Trigger mode;

                //=== Set firmware data value ===//
                char[] pbyTriggerMode = new char[sizeof(Int32)];

                // Acquisition of Trigger mode
                if (g_paCamDevice[nDeviceNo].SentCommand((uint)COMMAND.USB2_GET_TRIGGER_MODE, 
                    null, 0, ref pbyTriggerMode, 
                    sizeof(Int32),ref uiLength))
                {
                    iData = (Int64)ChngType.AryCharToLong(pbyTriggerMode);
                    mode = iData;
                    nRtn = (Int64)ERROR.DCMERR_NOERROR;
                }

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Trigger Mode setting up
	    public Int64 USB2_setTriggerMode(Int64 id, Int64 mode)
	    {
		    // Accepts TRIGGER_NOWAIT up to but not including TRIGGER_MAX, otherwise
		    // DCMERR_TRIGGER_MODE, and caches the mode after a successful send; USB2_captureStart
		    // reads that cache for its bulb case.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    UInt64 uiLength = 0;
		    int nDeviceNo = 0;

            try
            {

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }
                //=========================

                // Check of Trigger mode
                if (mode < (int)TRIGGER_MODE.TRIGGER_NOWAIT || mode >= (int)TRIGGER_MODE.TRIGGER_MAX)
                {
                    return (Int64)ERROR.DCMERR_TRIGGER_MODE;
                }

                // Method Trigger mode to use (DWORD conversion)
                char[] pbyRecieve = new char[sizeof(Int32)];
                char[] pbyTemp = new char[sizeof(Int32)];
                pbyTemp = ChngType.LongToAryChar((ulong)mode);

				// Setting up of Trigger mode
                if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_SET_TRIGGER_MODE, pbyTemp, 
                    sizeof(Int32), ref pbyRecieve, 
                    sizeof(Int32), ref uiLength))
				{
					g_paCamDevice[nDeviceNo].m_nTrrigerMode = mode;
					nRtn = (Int64)ERROR.DCMERR_NOERROR;
				}

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Minus trigger polarity acquisition
	    public Int64 USB2_getTriggerPolarity(Int64 id, ref Int64 polarity)
	    {
		    // Reads trigger polarity as a 4-char value; not cached.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    UInt64 uiLength = 0;
		    int nDeviceNo = 0;
		    Int64 iData = 0;

            try
            {

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }
                //=========================


                //=== Set firmware data value ===//
                char[] pbyTriggerPolarity = new char[sizeof(Int32)];

                //** Acquisition of Timing polarity *//
                if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_GET_TRIGGER_POLARITY, null, 
                    0, ref pbyTriggerPolarity, 
                    sizeof(Int32),ref uiLength))
                {
                    iData = (Int64)ChngType.AryCharToLong(pbyTriggerPolarity);
                    polarity = iData;
                    nRtn = (Int64)ERROR.DCMERR_NOERROR;
                }

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Trigger polarity setting up
	    public Int64 USB2_setTriggerPolarity(Int64 id, Int64 polarity)
	    {
		    // Accepts only TRIGGER_NEGATIVE or TRIGGER_POSITIVE; anything else answers
		    // DCMERR_TRIGGER_POLARITY without a transfer. The reply content is not examined.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    UInt64 uiLength = 0;
		    int nDeviceNo = 0;


            try
            {

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }
                //=========================

                //** Check of Timing polarity *//
                if (polarity != (int)TRIGGER_POLARITY.TRIGGER_NEGATIVE && polarity != (int)TRIGGER_POLARITY.TRIGGER_POSITIVE)
                {
                    return (Int64)ERROR.DCMERR_TRIGGER_POLARITY;
                }

                //=== Set firmware data value ===//
                char[] pbyRecieve = new char[sizeof(Int32)];
                char[] pbyTemp = new char[sizeof(Int32)];
                pbyTemp = ChngType.LongToAryChar((ulong)polarity);

				// Timing polarity setting up
                if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_SET_TRIGGER_POLARITY, 
                    pbyTemp, sizeof(Int32), ref pbyRecieve, 
                    sizeof(Int32), ref uiLength))
				{
					nRtn = (Int64)ERROR.DCMERR_NOERROR;
				}

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Exit signal method acquisition
	    public Int64 USB2_getTriggerOutput(Int64 id, ref Int64 output)
	    {
		    // Reads the trigger output selection as a 4-char value; not cached.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    UInt64 uiLength = 0;
		    int nDeviceNo = 0;
		    Int64 iData = 0;

            try
            {

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }
                //=========================

                //=== Set firmware data value ===//
                char[] pbyTriggerOutput = new char[sizeof(Int32)];

                // Exit signal method acquisition
                if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_GET_TRIGGER_OUTPUT, null, 
                    0, ref pbyTriggerOutput, 
                    sizeof(Int32), ref uiLength))
                {
                    iData = (Int64)ChngType.AryCharToLong(pbyTriggerOutput);
                    output = iData ;
                    nRtn = (Int64)ERROR.DCMERR_NOERROR;
                }

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Exit signal method setting up
	    public Int64 USB2_setTriggerOutput(Int64 id, Int64 output)
	    {
		    // Accepts only TRIGGER_OUT_M1 or TRIGGER_OUT_D, otherwise DCMERR_TRIGGER_OUTPUT; only
		    // the send result decides success.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    UInt64 uiLength = 0;
		    int nDeviceNo = 0;

            try
            {

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }
                //=========================

                // Check of parameter
                if (output != (int)TRIGGER_OUTPUT.TRIGGER_OUT_M1 && output != (int)TRIGGER_OUTPUT.TRIGGER_OUT_D)
                {
                    return (Int64)ERROR.DCMERR_TRIGGER_OUTPUT;
                }

                //=== Set firmware data value ===//
                char[] pbyRecieve = new char[sizeof(Int32)];
                char[] pbyTemp = new char[sizeof(Int32)];

                pbyTemp = ChngType.LongToAryChar((ulong)output);

                // Exit signal method setting up
                if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_SET_TRIGGER_OUTPUT, 
                    pbyTemp, sizeof(Int32), ref pbyRecieve, 
                    sizeof(Int32), ref uiLength))
                {
                    nRtn = (Int64)ERROR.DCMERR_NOERROR;
                }

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Acquisition of bin befitting corresponding sub array 
	    public Int64 USB2_getBinningSubarray(Int64 id, ref Int64 binningX, ref Int64 binningY, ref Int64 positionX, ref Int64 positionY, ref Int64 sizeX, ref Int64 sizeY)
	    {
		    // Reads binning, position and size as one CAMERA_BINNING block. The reply must have
		    // exactly the structure's size, otherwise all six outputs stay unchanged and the call
		    // answers DCMERR_DRIVER.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    UInt64 uiLength = 0;
		    int nDeviceNo = 0;
		    CAMERA_BINNING pWK = null;

            try
            {

                // Exam of execution permission 
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }
                // Acquisition of bin befitting sub array 

                pWK = new CAMERA_BINNING();

                char[] pbyBinning = new char[CAMERA_BINNING.GetSize()];

                if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_GET_SUBARRAY, null, 0, 
                    ref pbyBinning, 
                    (uint)CAMERA_BINNING.GetSize(), ref uiLength)
                && (Int64)uiLength == CAMERA_BINNING.GetSize())
                {
                    // Each field is narrowed to short before widening to Int64, so a field above
                    // 32767 comes out negative: 40000 becomes -25536.
                    pWK.SetArrayChar(pbyBinning);
                    //-----
                    binningX = (short)pWK.wBinX;
                    binningY = (short)pWK.wBinY;
                    positionX = (short)pWK.wPosX;
                    positionY = (short)pWK.wPosY;
                    sizeX = (short)pWK.wSizeX;
                    sizeY = (short)pWK.wSizeY;
                    //-----
                    nRtn = (Int64)ERROR.DCMERR_NOERROR;
                }

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Correspondence sub array bin clothes befitting setting up 
	    public Int64 USB2_setBinningSubarray(Int64 id, Int64 binningX, Int64 binningY, Int64 positionX, Int64 positionY, Int64 sizeX, Int64 sizeY)
	    {
		    // Validates and rounds a subarray request, then sends it as one CAMERA_BINNING block.
		    // binningX must be 1, 2, 4, 8, 16 or 32, otherwise DCMERR_SUBARRAY_ERROR; binningY is
		    // not range-checked here. Position must lie inside the CCD and position plus size must
		    // not exceed it; sizes are then rounded down to the board's step. The module's first
		    // reply char must be 1, and the image size is re-read before success is answered.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;

		    Int64 n64_CCD_SizeX = 0;
    		
		    Int64 n64_CCD_SizeY = 0;
		    ulong uiLength = 0;
		    ushort usTemp = 0;
		    int nDeviceNo = 0;

            char[] chBin16RecTemp = new char[2];
            CAMERA_BINNING pWK = new CAMERA_BINNING();

            try
            {

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }
                // Dissent of sub array bin befitting 
                if (binningX == 1 || binningX == 2 || binningX == 4 || binningX == 8
                    || binningX == 16 || binningX == 32)
                {

                    //** Method sub array bin clothes befitting to use 

                    // Support CCD the size to need (method X and Y)
                    g_paCamDevice[nDeviceNo].GetCCDSize(ref n64_CCD_SizeX, ref n64_CCD_SizeY);

                    // Setting up method sub array bin befitting 
                    pWK.wBinX = (ushort)binningX;
                    // Every value is narrowed to ushort before the bounds tests, so the tests see
                    // the truncated numbers: 65537 becomes 1 and -1 becomes 65535.
                    pWK.wBinY = (ushort)binningY;
                    pWK.wPosX = (ushort)positionX;
                    pWK.wPosY = (ushort)positionY;
                    pWK.wSizeX = (ushort)sizeX;
                    pWK.wSizeY = (ushort)sizeY;

                    // Valid positions run from 0 to size - 1: on a 1024-wide CCD, wPosX 1023
                    // passes and 1024 answers DCMERR_SUBARRAY_POSITION.
                    if (pWK.wPosX >= n64_CCD_SizeX)
                    {
                        nRtn = (Int64)ERROR.DCMERR_SUBARRAY_POSITION;
                        return nRtn;
                    }
                    if (pWK.wPosY >= n64_CCD_SizeY)
                    {
                        nRtn = (Int64)ERROR.DCMERR_SUBARRAY_POSITION;
                        return nRtn;
                    }
                    // ushort operands are added as int, so the sum cannot wrap: position 1000 plus
                    // size 100 on a 1024-wide CCD gives 1100 and DCMERR_SUBARRAY_SIZE.
                    if (pWK.wPosX + pWK.wSizeX > n64_CCD_SizeX)
                    {
                        nRtn = (Int64)ERROR.DCMERR_SUBARRAY_SIZE;
                        return nRtn;
                    }
                    if (pWK.wPosY + pWK.wSizeY > n64_CCD_SizeY)
                    {
                        nRtn = (Int64)ERROR.DCMERR_SUBARRAY_SIZE;
                        return nRtn;
                    }

                    // Both correction of size 
                    if (g_paCamDevice[nDeviceNo].m_bBoardType)
                    {
                        //-----

                        // At the time of board 1
                        usTemp = (ushort)(pWK.wSizeX % (binningX * 4));
                        // With m_bBoardType true the width is rounded down to a multiple of
                        // binningX × 4: binningX 2 and width 1002 give 1002 % 8 = 2, so 1000 is
                        // sent, and a width below one step becomes 0. Rounding comes after the
                        // bounds tests and only shrinks, so the request stays inside the CCD.
                        if (usTemp != 0)
                        {
                            pWK.wSizeX -= usTemp;
                        }
                        // Height is rounded with binningX as well: height 513 with binningX 2
                        // becomes 512.
                        usTemp = (ushort)(pWK.wSizeY % binningX);
                        if (usTemp != 0)
                        {
                            pWK.wSizeY -= usTemp;
                        }
                        //-----
                    }
                    else
                    {
                        //-----

                        // In the case of at the time of and even board 2
                        usTemp = (ushort)(pWK.wSizeX % (binningX * 8));
                        // With m_bBoardType false the width step is binningX × 8: binningX 2 and
                        // width 1002 give 1002 % 16 = 10, so 992 is sent.
                        if (usTemp != 0)
                        {
                            pWK.wSizeX -= usTemp;
                        }
                        usTemp = (ushort)(pWK.wSizeY % binningX);
                        if (usTemp != 0)
                        {
                            pWK.wSizeY -= usTemp;
                        }
                        //-----

                    }

                    char[] pbyBinning = new char[CAMERA_BINNING.GetSize()];
                    // GetArrayChar serializes the adjusted fields, so the module receives the
                    // rounded sizes rather than the caller's.
                    pWK.GetArrayChar(ref pbyBinning);
                    //-----

                    if (g_paCamDevice[nDeviceNo].SentCommand(
                        (uint)COMMAND.USB2_SET_SUBARRAY, 
                        pbyBinning, (uint)CAMERA_BINNING.GetSize(), ref chBin16RecTemp, 
                        2, ref uiLength))
                    {
                        // Only the first reply char is examined. After an accepted subarray,
                        // CamDevice.GetImageSize must also return true, otherwise nRtn stays
                        // DCMERR_DRIVER.
                        if (chBin16RecTemp[0] == 1)
                        {
                            Int64 tmpX = 0;
                            Int64 tmpY = 0;
                            if (g_paCamDevice[nDeviceNo].GetImageSize(ref tmpX, ref tmpY))
                            {
                                nRtn = (Int64)ERROR.DCMERR_NOERROR;
                            }
                        }
                        else
                        {
                            // A first reply char other than 1 is a refusal from the module.
                            nRtn = (Int64)ERROR.DCMERR_SUBARRAY_ERROR;
                        }
                    }
				
                }
                else
                {
                    // Reached for any binningX outside the six allowed values, before the CCD size
                    // is read.
                    nRtn = (Int64)ERROR.DCMERR_SUBARRAY_ERROR;
                }

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Gain acquisition
	    public Int64 USB2_getGain(Int64 id, Int64 mode, ref Int64 gain)
	    {
		    // Unlike USB2_getGainProperty, this getter sends mode as a 4-char payload, so the
		    // module is asked for the gain of that mode.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    UInt64 uiLength = 0;
		    int nDeviceNo = 0;
		    Int64 iData = 0;

            try
            {

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }

                //** Gain to need mode difference character check 
                if (mode < (int)GAIN_MODE.GAIN_MODE_NORMAL || mode >= (int)GAIN_MODE.GAIN_MODE_MAX)
                {
                    return (Int64)ERROR.DCMERR_PARAMETER;
                }

                //=== Set firmware data value ===//
                char[] pbyGain = new char[sizeof(Int32)];
                char[] pbyGainTemp = new char[sizeof(Int32)];
                // Same 4-char encoding USB2_setGain uses for the first half of its payload.
                pbyGainTemp = ChngType.LongToAryChar((ulong)mode);

                //-------
                if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_GET_GAIN, pbyGainTemp, 
                    sizeof(Int32), ref pbyGain, 
                    sizeof(Int32), ref uiLength))
                {
                    iData = (Int64)ChngType.AryCharToLong(pbyGain);
                    gain = iData;
                    nRtn = (Int64)ERROR.DCMERR_NOERROR;
                }

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Gain setting up
	    public Int64 USB2_setGain(Int64 id, Int64 mode, Int64 gain)
	    {
		    // Validates gain per mode, then sends mode and gain together as 8 chars, mode in chars
		    // 0 to 3 and gain in chars 4 to 7. In normal mode the unit id is refreshed first, and
		    // IsInGaAs then selects GAIN1 to GAIN4 or only GAIN1 and GAIN2; high mode needs at
		    // least GAIN2; any other valid mode sends gain unchecked. Range failures answer
		    // DCMERR_ECGAIN_OUTOFRANGE.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    UInt64 uiLength = 0;
		    int nDeviceNo = 0;
		    Usb2Struct.CSpectroInformation pSpectroInformation = null;


            try
            {

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }

                // Dissent of gain mode difference character 
                if (mode < (int)GAIN_MODE.GAIN_MODE_NORMAL || mode >= (int)GAIN_MODE.GAIN_MODE_MAX)
                {
                    return (Int64)ERROR.DCMERR_PARAMETER;
                }

                // Gain acquisition 
                if (mode == (int)GAIN_MODE.GAIN_MODE_NORMAL)
                {
                    // Acquisition of unit ID 
                    pSpectroInformation = new Usb2Struct.CSpectroInformation();
                    if (pSpectroInformation == null)
                    {
                        return (Int64)ERROR.DCMERR_SUCCESS;
                    }
                    // If this read fails, the unit id from the last refresh stays in place and the
                    // range chosen below follows that older id.
                    if (USB2_getSpectroInformation(id, ref pSpectroInformation) == (Int64)ERROR.DCMERR_NOERROR)
                    {
                        g_paCamDevice[nDeviceNo].SetUnitID(pSpectroInformation.unit);
                    }

                    // In the case of infra-red spectrometer the low sensing magnification 
                    if (g_paCamDevice[nDeviceNo].IsInGaAs())
                    {
                        // Comparisons use the enum's integer values, so GAIN1 through GAIN4 and
                        // anything between them pass.
                        if (gain < (int)ELECTRIC_GAIN.GAIN_GAIN1 || gain > (int)ELECTRIC_GAIN.GAIN_GAIN4)
                        {
                            nRtn = (Int64)ERROR.DCMERR_ECGAIN_OUTOFRANGE;
                            return nRtn;
                        }
                    }
                    // The ultraviolet ray, visible light spectrometer low sensing magnification 0 or 1
                    else
                    {
                        // Only the two exact values pass in this branch.
                        if (gain != (int)ELECTRIC_GAIN.GAIN_GAIN1 && gain != (int)ELECTRIC_GAIN.GAIN_GAIN2)
                        {
                            nRtn = (Int64)ERROR.DCMERR_ECGAIN_OUTOFRANGE;
                            return nRtn;
                        }
                    }
                }
                // The conviction high sensing magnification 
                else if (mode == (int)GAIN_MODE.GAIN_MODE_HIGH)
                {
                    // High mode has only a lower bound here.
                    if (gain < (int)ELECTRIC_GAIN.GAIN_GAIN2)
                    {
                        nRtn = (Int64)ERROR.DCMERR_ECGAIN_OUTOFRANGE;
                        return nRtn;
                    }
                }

                //=== Set firmware data value ===//
                char[] pbyRecieve = new char[sizeof(Int32)];
                char[] pbyGainTemp = new char[2 * sizeof(Int32)];
                char[] pbyTemp = new char[sizeof(Int32)];
                pbyTemp = ChngType.LongToAryChar((ulong)mode);
                Array.Copy(pbyTemp, 0, pbyGainTemp, 0, sizeof(Int32));
                pbyTemp = ChngType.LongToAryChar((ulong)gain);
                Array.Copy(pbyTemp, 0, pbyGainTemp, sizeof(Int32), sizeof(Int32));

                // ** Setting up of gain 
                if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_SET_GAIN, 
                    pbyGainTemp, 2 * sizeof(Int32), ref pbyRecieve, 
                    sizeof(Int32), ref uiLength))
                {
                    nRtn = (Int64)ERROR.DCMERR_NOERROR;
                }

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 
		    
		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Hour acquisition offset of A/D
	    public Int64 USB2_getAdOffset(Int64 id, ref Int64 offset)
	    {
		    // Reads the A/D offset and caches it in m_lADOffset; AddCamDevice calls this while
		    // setting up each slot.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    UInt64 uiLength = 0;
		    int nDeviceNo = 0;
		    Int64 ln64data = 0;

            try
            {

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }
                //=========================

                //** Method the A/D Offset property to use 
                char[] pbyOffset = new char[sizeof(Int32)];

                //=== Set firmware data value ===//
                // Acquisition of A/D offset value
                if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_GET_OFFSET, null, 0, 
                    ref pbyOffset, 
                    sizeof(Int32), ref uiLength))
                {
                    ln64data = (Int64)ChngType.AryCharToLong(pbyOffset);
                    offset = ln64data;
                    g_paCamDevice[nDeviceNo].m_lADOffset = offset;
                    nRtn = (Int64)ERROR.DCMERR_NOERROR;
                }

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 
		    
		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Hour setting up offset of A/D
	    public Int64 USB2_setAdOffset(Int64 id, Int64 offset)
	    {
		    // Bounds offset by the A/D offset property, inclusive, answering DCMERR_AD_OFFSET
		    // rather than DCMERR_OUTOFRANGE, then sends it as 4 chars and caches it on success. A
		    // failed property read leaves the limits of a fresh CAdOffsetProperty.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    UInt64 uiLength = 0;
		    int nDeviceNo = 0;
		    Usb2Struct.CAdOffsetProperty pOffsetProperty = null;

            try
            {

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }

                // A/D Offset property acquisition
                pOffsetProperty = new Usb2Struct.CAdOffsetProperty();
                USB2_getAdOffsetProperty(id, ref pOffsetProperty);

                // Check of A/D offset value
                if (offset < pOffsetProperty.lower || offset > pOffsetProperty.upper)
                {
                    return (Int64)ERROR.DCMERR_AD_OFFSET;
                }

                //=====
                //=== Set firmware data value ===//
                char[] pbyRecieve = new char[sizeof(Int32)];
                char[] pbyTemp = new char[sizeof(Int32)];

                pbyTemp = ChngType.LongToAryChar((ulong)offset);


				// Setting up of A/D offset value
                if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_SET_OFFSET, 
                    pbyTemp, sizeof(Int32), ref pbyRecieve, 
                    sizeof(Int32), ref uiLength))
                {
                    nRtn = (Int64)ERROR.DCMERR_NOERROR;
                    g_paCamDevice[nDeviceNo].m_lADOffset = offset;
                }

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 


		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Calibration of coefficient acquisition
	    public Int64 USB2_getCalibrationCoefficient(Int64 id, Int64 index, double[] coefficient)
	    {
		    // Fetches six doubles for calibration set 0 or 1 into coefficient. The command is sent
		    // twice with the same index; the first exchange's reply and result are discarded, and
		    // only the second decides the answer. Coefficient ii comes from chars ii × 8 to ii × 8
		    // + 7 of the 48-char reply, so coefficient[2] comes from chars 16 to 23.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;

		    UInt64 uiLength = 0;
		    int nDeviceNo = 0;
		    double dData = 0;


            try
            {
                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }

                // Dissent of index
                if (index < 0 || index > 1)
                {
                    nRtn = (Int64)ERROR.DCMERR_INDEX;
                    return nRtn;
                }

                //** Method coefficient value to use 
                char[] pbyCofficient = new char[6 * sizeof(double)];
                char[] pbyTemp = new char[sizeof(Int32)];

                pbyTemp = ChngType.LongToAryChar((ulong)index);
                // Clear of acquisition all null
                // empty number acquisition of division 
                g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_GET_COEF, 
                    pbyTemp, sizeof(Int32), 
                    ref pbyCofficient, 
                    48, ref uiLength);

                // After this clear, any chars the second reply does not fill read as zero rather
                // than as data from the first reply.
                Array.Clear(pbyCofficient, 0, 48);
                Array.Clear(pbyTemp, 0, sizeof(Int32));

                // nso two hours acquisition 
                pbyTemp = ChngType.LongToAryChar((ulong)index);

                if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_GET_COEF, 
                    pbyTemp, sizeof(Int32),
                    ref pbyCofficient, 
                    48, ref uiLength))
                {
                    char[] pbyTemp2 = new char[sizeof(double)];
                    for (int ii = 0; ii < 6; ii++)
                    {
                        Array.Copy(pbyCofficient, ii * sizeof(double), pbyTemp2, 0, sizeof(double));
                        dData = ChngType.AryCharToDouble(pbyTemp2);
                        // coefficient needs at least six entries; a shorter array throws and the
                        // call answers DCMERR_DRIVER.
                        coefficient[ii] = dData;
                    }
                    nRtn = (Int64)ERROR.DCMERR_NOERROR;
                }
            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Calibration of coefficient setting up
	    public Int64 USB2_SetCalibrationCoefficient(Int64 id,Int64 index, double[] coefficient)
	    {		
		    // Packs a calibration set index and its coefficients into one payload, index in chars
		    // 0 to 3 and each double in 8 chars from char 4 on. coefficient needs at least
		    // CALIB_VALUE_NUM_MAX entries. Only the send result decides success; the reply is not
		    // examined.
		    Int64			nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    int				nDeviceNo = 0;
		    int				iii,ii;
		    UInt64			uiLength = 0;

            try
            {
                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)(ERROR.DCMERR_DEVICEID);
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }


                // Dissent of index
                if (index < 0 || index > 1)
                {
                    nRtn = (Int64)ERROR.DCMERR_INDEX;
                    return nRtn;
                }

                char[] pbyRecieve = new char[sizeof(Int32)];
                char[] pbyTemp = new char[sizeof(Int32)];
                char[] pbyTemp2 = new char[sizeof(Int64)];
                char[] pbyCofficient = new char[7 * sizeof(Int64)];


                pbyTemp = ChngType.LongToAryChar((ulong)index);
                Array.Copy(pbyTemp, 0, pbyCofficient, 0, sizeof(Int32));

                //--- Method Coefficient Ran list pun to use 
                iii = sizeof(Int32);
                // iii starts at 4 and steps by 8: coefficient[0] lands in chars 4 to 11 and
                // coefficient[5] in chars 44 to 51.
                for (ii = 0; ii < (int)CALIB_VALUE_NUM.CALIB_VALUE_NUM_MAX; ii++)
                {
                    pbyTemp2 = ChngType.DoubleToAryChar(coefficient[ii]);
                    Array.Copy(pbyTemp2, 0, pbyCofficient, iii, sizeof(double));
                    iii += 8;
                }

                // 52 = 4 index chars + 6 × 8 coefficient chars; the buffer holds 56, and chars
                // past 52 are not sent.
                if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_SET_COEF, pbyCofficient, 52, 
                    ref pbyRecieve, sizeof(Int32), ref uiLength))
                {
                    nRtn = (Int64)ERROR.DCMERR_NOERROR;
                }

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Cooling temperature acquisition

        public Int64 USB2_getCoolingTemperature(Int64 id, ref double temperature)
	    {
		    // Reads the cooling set temperature; the reply must be exactly 8 chars, otherwise
		    // DCMERR_INVALID_MEMORY.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    UInt64 uiLength = 0;
		    int nDeviceNo = 0;
		    double dData = 0;

            try
            {
                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }
                //=========================


                //=== Method temperature value to use 
                char[] pbyTemperature = new char[sizeof(double)];

                //=== Set firmware data value ===//
                if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_GET_TEMPERATURE, 
                    null, 0, 
                    ref pbyTemperature, 
                    sizeof(double), ref uiLength))
                {
                    if (uiLength == sizeof(double))
                    {
                        dData = ChngType.AryCharToDouble(pbyTemperature);
                        temperature = dData;
                        nRtn = (Int64)ERROR.DCMERR_NOERROR;
                    }
                    else
                    {
                        nRtn = (Int64)ERROR.DCMERR_INVALID_MEMORY;
                    }
                }

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Cooling temperature setting up of
	    public Int64 USB2_setCoolingTemperature(Int64 id, double temperature)
	    {
		    // Checks temperature against the cooling property limits, lower first, then sends it
		    // as an 8-char double and needs an 8-char reply. The property call's code is ignored,
		    // so when it fails, for example on a cooling status of 255, the limits are those of a
		    // freshly constructed CCoolingProperty.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    UInt64 uiLength = 0;
		    int nDeviceNo = 0;

		    Usb2Struct.CCoolingProperty pProperty = null;
		    //=====
		    double dtempLower = 0;
		    double dtempUpper = 0;

            char[] pbyRecieve = null;

            try
            {

                pbyRecieve = new char[8];

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }
                //=====
                pProperty = new Usb2Struct.CCoolingProperty();

                USB2_getCoolingProperty(id, ref pProperty);

                dtempLower = pProperty.lower;
                dtempUpper = pProperty.upper;


                // Minimum boundary hour check 
                if (temperature < dtempLower)
                {
                    // Example: limits -20 and 10 let -20 and 10 through; -20.5 answers here and
                    // 10.5 answers DCMERR_TEMP_UPPERLIMITOVER.
                    nRtn = (Int64)ERROR.DCMERR_TEMP_LOWERLIMITOVER;
                    return nRtn;
                }
                // Maximum boundary hour check 
                if (temperature > dtempUpper)
                {
                    nRtn = (Int64)ERROR.DCMERR_TEMP_UPPERLIMITOVER;
                    return nRtn;
                }



                char[] pbyTemperature = new char[sizeof(double)];
                pbyTemperature = ChngType.DoubleToAryChar(temperature);

                //=== Firmware setting up of temperature
                if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_SET_TEMPERATURE, 
                    pbyTemperature, sizeof(double), 
                    ref pbyRecieve, 8, 
                    ref uiLength) && uiLength == 8)
                {
                    // Success needs both the send and an 8-char reply; the reply content is not
                    // examined.
                    nRtn = (Int64)ERROR.DCMERR_NOERROR;
                }

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Switching of cooling acquisition
	    public Int64 USB2_getCoolingStatus(Int64 id, ref Int64 on_off )
	    {
		    // Reads the cooling switch as a 4-char value; a reply of another length answers
		    // DCMERR_INVALID_MEMORY. USB2_getCoolingProperty calls this first and refuses when the
		    // value is 255.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    UInt64 uiLength = 0;
		    int nDeviceNo = 0;
		    char[] pbyTmp16 = new char[sizeof(Int32)];

            Int64 tmpVar = 0;

            try
            {
                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }


                if (g_paCamDevice[nDeviceNo].SentCommand(
                        (uint)COMMAND.USB2_GET_COOLMODE, null, 0, 
                        ref pbyTmp16, 
                        sizeof(Int32), ref uiLength))
                {
                    if (uiLength == sizeof(Int32))
                    {
                        tmpVar = (Int64)ChngType.AryCharToLong(pbyTmp16);
                        on_off = tmpVar ;
                        nRtn = (Int64)ERROR.DCMERR_NOERROR;
                    }
                    else
                    {
                        nRtn = (Int64)ERROR.DCMERR_INVALID_MEMORY;
                    }
                }

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Switching of cooling setting up
	    public Int64 USB2_setCoolingStatus(Int64 id, Int64 on_off)
	    {
		    // Sends on_off as 4 chars and asks for 4 back, but success needs uiLength to equal 2;
		    // the 4-char buffer is then decoded and must be non-zero, else DCMERR_INVALID_MEMORY.
		    // A 4-char reply therefore leaves nRtn at DCMERR_DRIVER.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    UInt64 uiLength = 0;
		    int nDeviceNo = 0;
		    char[] pbyTmp16 = null;
		    int iTmp32=0;

            try
            {
                pbyTmp16 = new char[sizeof(Int32)];

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }

                char[] pbyTemp = new char[sizeof(Int32)];
                pbyTemp = ChngType.LongToAryChar((ulong)on_off);

                // Setting up of cooling switch
                if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_SET_COOLMODE, 
                    pbyTemp, sizeof(Int32), ref pbyTmp16, 
                    sizeof(Int32), ref uiLength)
                    && uiLength == sizeof(short))
                {
                    iTmp32 = (int)ChngType.AryCharToLong(pbyTmp16);
                    if (iTmp32 != 0)
                    {
                        nRtn = (Int64)ERROR.DCMERR_NOERROR;
                    }
                    else
                    {
                        nRtn = (Int64)ERROR.DCMERR_INVALID_MEMORY;
                    }
                }

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Ambient temperature acquisition
	    public Int64 USB2_getCurrentTemperature(Int64 id, ref double temperature)
	    {
		    // Reads the ambient temperature under the same 8-char length rule as
		    // USB2_getCoolingTemperature.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    UInt64 uiLength = 0;
		    int nDeviceNo = 0;
		    double dData = 0;

            try
            {

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }
                //=========================

                //** Method temperature value to use 
                char[] pbyTemperature = new char[sizeof(double)];


                //=== Set firmware data value ===//
                if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_GET_AMBIENT, 
                    null, 0, ref pbyTemperature, 
                    sizeof(double), ref uiLength))
                {
                    if (uiLength == sizeof(double))
                    {
                        dData = ChngType.AryCharToDouble(pbyTemperature);
                        temperature = dData;
                        nRtn = (Int64)ERROR.DCMERR_NOERROR;
                    }
                    else
                    {
                        nRtn = (Int64)ERROR.DCMERR_INVALID_MEMORY;
                    }
                }

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
    	// Buffer assurance of image 
	    public Int64 USB2_allocateBuffer(Int64 id, Int64 frame)
	    {
		    // Allocates room for frame images and records frame as m_nCaptureFrame; frame must be
		    // at least 1, else DCMERR_CAPTURE_FRAME. USB2_captureStart compares its own frame
		    // against GetBufferSize and answers DCMERR_BUFFERING when the buffer is smaller.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    int nDeviceNo = 0;

            try
            {
                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }
                //=========================

                //** Illegal hour check of parameter 
                // Check of capture frame
                if (frame > 0)
                {
                    // Decision capturing result
                    if (!g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                    {
                        // The slots are sized from the image size, so it is read first.
                        Int64 n64_SensorX = 0;
                        Int64 n64_SensorY = 0;
                        USB2_getImageSize(id, ref n64_SensorX, ref n64_SensorY);
                        // frame is recorded only when AlocImageBuffer returns true; a false
                        // answers DCMERR_DRIVER and keeps the old m_nCaptureFrame.
                        if (g_paCamDevice[nDeviceNo].AlocImageBuffer(frame))
                        {
                            // method capture number of sheets 
                            g_paCamDevice[nDeviceNo].m_nCaptureFrame = frame;
                            nRtn = (Int64)ERROR.DCMERR_NOERROR;
                        }
                        else
                        {
                            nRtn = (Int64)ERROR.DCMERR_DRIVER;
                        }
                    }
                    else
                    {
                        nRtn = (Int64)ERROR.DCMERR_EXECPROHIBIT;
                    }
                }
                else
                {
                    nRtn = (Int64)ERROR.DCMERR_CAPTURE_FRAME;
                }

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Start of capturing
	    public Int64 USB2_captureStart(Int64 id, Int64 frame)
	    {
		    // Starts a capture on one slot while holding m_syncObject. After the gate it needs a
		    // buffer of at least frame images, refreshes the image size, applies the bulb case,
		    // marks the slot as capturing, sends the start command with m_lCaptureMode, and on a
		    // success status launches CaptureThread and waits until it has signalled. frame itself
		    // is not checked for being positive here.
		    Int64			nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    int				nDeviceNo = 0;
		    ushort			wData = 0;
		    UInt64			uiLength = 0;
		    ushort			wReceiveData = 0;
		    Int64			n64_SensorX = 0;
		    Int64			n64_SensorY = 0;

            try
            {
                // Each early return below calls Monitor.Exit before returning, and so does the
                // catch; a new exit path has to do the same or the lock stays held.
                System.Threading.Monitor.Enter(this.m_syncObject);

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    System.Threading.Monitor.Exit(this.m_syncObject);
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    System.Threading.Monitor.Exit(this.m_syncObject);
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    System.Threading.Monitor.Exit(this.m_syncObject);
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Capture number of sheets it is at least more than needed image assurance capacity 
                if (g_paCamDevice[nDeviceNo].GetBufferSize() < frame)
                {
                    System.Threading.Monitor.Exit(this.m_syncObject);
                    return (Int64)ERROR.DCMERR_BUFFERING;
                }

                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    System.Threading.Monitor.Exit(this.m_syncObject);
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    System.Threading.Monitor.Exit(this.m_syncObject);
                    return (Int64)ERROR.DCMERR_DRIVER;
                }

                // Acquisition of pixel character 
                if (USB2_getImageSize(id, ref n64_SensorX, ref n64_SensorY) != (int)ERROR.DCMERR_NOERROR)
                {
                    System.Threading.Monitor.Exit(this.m_syncObject);
                    // A failed size read answers DCMERR_EXECPROHIBIT here, not the size call's own
                    // code.
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }

                // Special handling for bulb capture with bulb trigger
                if (g_paCamDevice[nDeviceNo].m_nCaptureMode == (int)CAPTURE_MODE.CAPTURE_BULB_LOW
                    && g_paCamDevice[nDeviceNo].m_nTrrigerMode == (int)TRIGGER_MODE.TRIGGER_BULB)
                {
                    // USB2_getImageSize and USB2_setDataPosition both refuse during capture, so
                    // both run before SetCaptureFlag(true); after it they would answer
                    // DCMERR_EXECPROHIBIT. The bulb case starts from data position 1, and the
                    // result of that set is not checked.
                    USB2_setDataPosition(id, 1);
                }

                // In order to execute capturing result
                g_paCamDevice[nDeviceNo].SetCaptureFlag(true);

                // Capture mode setting
                wData = (ushort)g_paCamDevice[nDeviceNo].m_lCaptureMode;

                // SetCaptureFlag(true) has run before the start command is sent; it is undone with
                // SetCaptureFlag(false) unless nRtn ends as DCMERR_NOERROR.
                char[] pbyRecieve = new char[sizeof(short)];
                char[] pbyTemp = new char[sizeof(short)];
			    
                // The mode is sent byte-swapped with ShortToAryCharWithSwap, whereas
                // USB2_setCaptureMode uses ShortToAryChar.
                pbyTemp = ChngType.ShortToAryCharWithSwap(wData);

                long lFreq = 0;
                long lTimeStart = 0;

                // Frequency and counter are read just before the start command and stored on the
                // CamDevice, as m_lFreq and m_lStartTime, only when the start succeeds.
                g_paCamDevice[nDeviceNo].QueryPerformanceFrequencyWrap(ref lFreq);
                g_paCamDevice[nDeviceNo].QueryPerformanceCounterWrap(ref lTimeStart);

                // Send capturing result order
                bool bCommandResult = g_paCamDevice[nDeviceNo].SentCommand(
                        (uint)COMMAND.USB2_START_CAPTURE,
                        pbyTemp,sizeof(short),
                        ref pbyRecieve, 
                        sizeof(short), ref uiLength);
                if(bCommandResult)
                {
                    // frame is recorded as m_nCaptureFrame once the send succeeds, whatever status
                    // the module returns; only RESPOND_STATUS_SUCCESS goes on to start the thread.
                    wReceiveData = ChngType.AryCharToShort(pbyRecieve);

                    // Capture number of sheets 
                    g_paCamDevice[nDeviceNo].m_nCaptureFrame = frame;

                    // Dissent 
                    if (wReceiveData == (int)RESPOND_STATUS.RESPOND_STATUS_SUCCESS)
                    {
                        // The id reaches the new thread through this shared field, written under
                        // the lock before the thread starts.
                        m_nSerialNo = id;

                        // Packet trucking start
                        g_hCapThread[nDeviceNo] = new Thread(this.CaptureThread);
                        
                        g_paCamDevice[nDeviceNo].m_lFreq = lFreq;
                        g_paCamDevice[nDeviceNo].m_lStartTime = lTimeStart;

                        // Reset before Start so the WaitOne below cannot return on a signal left
                        // over from an earlier capture.
                        g_hThreadStart.Reset();                        
                        g_hCapThread[nDeviceNo].Start();

                        if (g_hCapThread[nDeviceNo] != null)
                        {
                            // Returns once CaptureThread has called Set, its first step, before it
                            // enters RecImageData.
                            g_hThreadStart.WaitOne();
                            nRtn = (Int64)ERROR.DCMERR_NOERROR;
                        }

                    }

                }
                // A start the module refused or did not answer leaves no capture running.
                if (nRtn != (Int64)ERROR.DCMERR_NOERROR)
                {
                    g_paCamDevice[nDeviceNo].SetCaptureFlag(false);
                }

            }
		    catch(Exception){
                System.Threading.Monitor.Exit(this.m_syncObject);
                // The lock taken at the top of the try is released here as well.
                return (int)ERROR.DCMERR_DRIVER;} 

            System.Threading.Monitor.Exit(this.m_syncObject);
		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Trigger ratio transmission of
	    public Int64 USB2_fireTrigger(Int64 id)
	    {
		    // Sends a software trigger only while the slot is capturing with m_lCaptureMode equal
		    // to CAPTURE_BULB_LOW; in any other state nothing is sent and the answer is
		    // DCMERR_DRIVER. The command has no payload and asks for no reply.
		    Int64           nRtn = (int)ERROR.DCMERR_DRIVER;
		    int             nDeviceNo = 0;
		    char[]			pbyRecieve = null;
		    UInt64			uiLength = 0;

		    pbyRecieve = new char[1];

            try
            {
                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }

                // Decision whether execution capturing result situation and mode bulb 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag && g_paCamDevice[nDeviceNo].m_lCaptureMode ==
                   (int)CAPTURE_MODE.CAPTURE_BULB_LOW)
                {
                    // Send ratio transmitted Trigger order
                    if (g_paCamDevice[nDeviceNo].SentCommand(
                            (uint)COMMAND.USB2_FIRE_TRIGGER, null, 
                            0, ref pbyRecieve, 
                            0, ref uiLength))
                    {
                        nRtn = (Int64)ERROR.DCMERR_NOERROR;
                    }
                }
            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Event response transmission of
	    public Int64 USB2_setEventHandle(Int64 id , Int64 eventid, ManualResetEvent hEvent)
	    {
		    // Registers a caller-owned ManualResetEvent for one of three capture events on the
		    // slot's CamDevice; an unknown eventid answers DCMERR_EVENT_ID. Registration is
		    // refused during capture, so events are set before USB2_captureStart.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    int nDeviceNo = 0;

            try
            {

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }

                // Transmission of event handle 
                switch (eventid)
                {
                    case (int)CAPTURE_EVENT.CAPTURE_EVENT_END_CAPTURE:
                        g_paCamDevice[nDeviceNo].SetEventHandle((int)CAPTURE_EVENT.CAPTURE_EVENT_END_CAPTURE, hEvent);
                        nRtn = (Int64)ERROR.DCMERR_NOERROR;
                        break;
                    case (int)CAPTURE_EVENT.CAPTURE_EVENT_END_TRANSFER:
                        g_paCamDevice[nDeviceNo].SetEventHandle((int)CAPTURE_EVENT.CAPTURE_EVENT_END_TRANSFER, hEvent);
                        nRtn = (Int64)ERROR.DCMERR_NOERROR;
                        break;
                    case (int)CAPTURE_EVENT.CAPTURE_EVENT_PERIODIC_INTERVAL:
                        g_paCamDevice[nDeviceNo].SetEventHandle((int)CAPTURE_EVENT.CAPTURE_EVENT_PERIODIC_INTERVAL, hEvent);
                        nRtn = (Int64)ERROR.DCMERR_NOERROR;
                        break;
                    default:
                        nRtn = (Int64)ERROR.DCMERR_EVENT_ID;
                        break;
                }

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 


		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Acquisition of capture state
	    public Int64 USB2_getCaptureStatus(Int64 id, ref Int64 frame, ref Int64 index)
	    {
		    // Polls capture progress and, unlike most calls, does not refuse while capturing. A
		    // capture error flag answers DCMERR_CAPTURING_ERROR first, a false from
		    // GetCaptureStatus answers DCMERR_BUFFERING, and zero frames so far answer
		    // DCMERR_CAPTURING with frame and index unchanged; otherwise frame and index receive
		    // the count and nowIndex.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    int nDeviceNo = 0;
		    Int64 iMaxFrame = 0;
		    Int64 iNowFrame = 0;
		    Int64 nowIndex = 0;

            try
            {

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }

                // Decision capton error generating 
                if (g_paCamDevice[nDeviceNo].m_bCaptureErrFlag)
                {
                    return (Int64)ERROR.DCMERR_CAPTURING_ERROR;
                }

                if (!g_paCamDevice[nDeviceNo].GetCaptureStatus(ref iNowFrame, ref nowIndex, ref iMaxFrame))
                {
                    return (Int64)ERROR.DCMERR_BUFFERING;
                }

                if (iNowFrame > 0)
                {
                    frame = iNowFrame;
                    index = nowIndex;
                    nRtn = (Int64)ERROR.DCMERR_NOERROR;
                }
                else
                {
                    nRtn = (Int64)ERROR.DCMERR_CAPTURING;
                }

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    //  Data acquisition of image
	    public Int64 USB2_getImageData(Int64 id,
                ref ushort[] imageData, Int64 index, Int64 frame, ref UInt64[] time)
	    {
		    // Copies images starting at index into imageData and their times into time through
		    // CamDevice.GetImageData; the arrays are passed through as they are. index must be
		    // below the frame maximum from GetCaptureStatus, whose own result is not checked, and
		    // the image size read here is not used. No capture gate, so it can run during capture.
		    Boolean bRet = false;

		    int nDeviceNo = 0;
		    Int64 iMaxFrame = 0;
		    Int64 iNowFrame = 0;
		    Int64 px = 0;
		    Int64 py = 0;
		    Int64 nowIndex = 0;

            try
            {
                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }

                // Acquisition of many books and index of obtainful image from the present 
                g_paCamDevice[nDeviceNo].GetCaptureStatus(ref iNowFrame, ref nowIndex, ref iMaxFrame);

                // Acquisition of size of image 
                g_paCamDevice[nDeviceNo].GetImageSize(ref px, ref py);

                // Dissent of index
                if (index >= iMaxFrame)
                {
                    // Example: with iMaxFrame 10, indexes up to 9 pass and 10 answers
                    // DCMERR_INDEX; negative indexes are not turned away here.
                    return (Int64)ERROR.DCMERR_INDEX;
                }

                // Acquisition of image data 
                bRet = g_paCamDevice[nDeviceNo].GetImageData(index, imageData, frame, time);
                if (!bRet)
                {
                    return (Int64)ERROR.DCMERR_GETIMAGE;

                }

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return (Int64)ERROR.DCMERR_NOERROR;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
    	// Data acquisition of image the header folded in 
	    public Int64 USB2_getImageHeaderData(Int64 id,ref ushort[] headerData, ref ushort[] imageData, Int64 index, Int64 frame, ref UInt64[] time)
	    {
		    // Same as USB2_getImageData, then fetches the headers for the same index and frame
		    // count. Either part failing answers DCMERR_GETIMAGE.
		    bool bRet=false;

		    int nDeviceNo = 0;
		    Int64 iMaxFrame = 0;
		    Int64 iNowFrame = 0;
		    Int64 px = 0;
		    Int64 py = 0;
		    Int64 nowIndex = 0;

            try
            {
                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }

                // Acquisition of many books and index of obtainful image from the present 
                g_paCamDevice[nDeviceNo].GetCaptureStatus(ref iNowFrame,ref nowIndex ,ref iMaxFrame);

                // Acquisition of size of image 
                g_paCamDevice[nDeviceNo].GetImageSize(ref px, ref py);

                // Dissent of index
                if (index >= iMaxFrame)
                {
                    return (Int64)ERROR.DCMERR_INDEX;
                }

                // Acquisition of image data 
                bRet = g_paCamDevice[nDeviceNo].GetImageData(index, imageData, frame, time);
                if (!bRet)
                {
                    return (Int64)ERROR.DCMERR_GETIMAGE;
                }

                // Acquisition of stamp data of image 
                bRet = g_paCamDevice[nDeviceNo].GetImageHeader(index, headerData, frame);
                // The header is fetched only after the image data succeeded, and image data
                // already copied stays in imageData when the header part fails.
                if (!bRet)
                {
                    return (Int64)ERROR.DCMERR_GETIMAGE;
                }

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return (Int64)ERROR.DCMERR_NOERROR;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Completion of capturing
	    public Int64 USB2_captureStop(Int64 id)
	    {
		    // Stops a capture: AbortCapture first, then CaptureStop, whose status becomes the
		    // answer. There is no capture gate, so it runs whether or not a capture is active.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    int nDeviceNo = 0;

            try
            {

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }
                // Scavenging 
                g_paCamDevice[nDeviceNo].AbortCapture();

                // Order Send, end 
                nRtn = g_paCamDevice[nDeviceNo].CaptureStop();

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Buffer clearance of image 
	    public Int64 USB2_releaseBuffer(Int64 id)
	    {
		    // Frees the slot's image buffer; a false from ReleaseBuffer answers DCMERR_FREE.
		    // Refused during capture.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    int nDeviceNo = 0;

            try
            {
                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }

                // Decision capturing result
                if (!g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    if (g_paCamDevice[nDeviceNo].ReleaseBuffer())
                    {
                        nRtn = (Int64)ERROR.DCMERR_NOERROR;
                    }
                    else
                    {
                        nRtn = (Int64)ERROR.DCMERR_FREE;
                    }
                }
                else
                {
                    nRtn = (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Computation of user disc area and reading 
	    public Int64 USB2_readEepromUserArea(Int64 id, UInt16 address, ref char[] data, UInt32 length)
	    {
		    // Reads from the user area by adding USER_AREA_TOP to address and calling
		    // USB2_readEeprom, which repeats the same gate. The sum is narrowed to ushort, so
		    // address 10 reaches raw 394 and address 65200 wraps to raw 48.
		    int	nDeviceNo = 0;

            try
            {
                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }


            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    // The raw address is passed on without checking address + length against any end of
		    // the user area.
		    return USB2_readEeprom(id, (ushort)(address + USER_AREA_TOP), ref data, length);
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    //Document computation and the disc area for user writing 
	    public Int64 USB2_writeEepromUserArea(Int64 id,UInt16 address, ref char[] data, UInt32 length)
	    {
		    // Writes to the user area by adding USER_AREA_TOP to address and calling
		    // USB2_writeEeprom, with the same ushort narrowing as the read.
		    int	nDeviceNo = 0;

            try
            {
                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }


            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

            return USB2_writeEeprom(id, (ushort)(address + USER_AREA_TOP), ref data, length);
        }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Acquisition of Eeprom value 
	    public Int64 USB2_readEeprom(Int64 id,UInt16 address, ref char[] data, UInt32 length)
	    {
		    // Reads length chars of EEPROM at address. The 4-char request holds the address, then
		    // the word count length / 2, so an odd length asks for fewer chars than it copies:
		    // length 7 asks for 3 words. data needs at least length chars.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    UInt64 uiLength = 0;
		    int nDeviceNo = 0;
		    char[] pbyFwEeprom = null;
		    ushort[] wEeprom = null;

            try
            {
                pbyFwEeprom = new char[length];
                wEeprom = new ushort[2];

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }

                wEeprom[0] = address;
                wEeprom[1] = (ushort)(length / 2);

                char[] pbyTmp4 = new char[4];
                // Both ushorts are packed in array order, address first.
                pbyTmp4 = ChngType.AryShortToAryChar(wEeprom, 2);

                // Acquisition of Eeprom value 
                if (pbyFwEeprom != null)
                {
                    if (g_paCamDevice[nDeviceNo].SentCommand(
                        (uint)COMMAND.USB2_READ_EEPROM, pbyTmp4, 
                        4, 
                        ref pbyFwEeprom, length, ref uiLength))
                    {
                        // length chars are copied from the reply buffer whatever uiLength reports.
                        Array.Copy(pbyFwEeprom, data, length);
                        nRtn = (Int64)ERROR.DCMERR_NOERROR;
                    }
                    else
                    {
                        nRtn = (Int64)ERROR.DCMERR_EEPROM;
                    }
                }

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Setting up of Eeprom value 
	    public Int64 USB2_writeEeprom(Int64 id, UInt16 address, ref char[] data, UInt32 length)
	    {
		    // Writes length chars of data at address. The payload is a 4-char header, address then
		    // word count length / 2, followed by the data, length + 4 chars in all; data needs at
		    // least length chars. A failed send or a non-zero reply answers DCMERR_EEPROM.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;

		    UInt64 uiLength = 0;
		    int nDeviceNo = 0;
		    char[] pbyTmp16 = null;
		    char[] pbyFwEeprom = null;
		    ushort[] wEeprom = new ushort[2];

            try
            {
                pbyTmp16 = new char[2];
                pbyFwEeprom = new char[length + 4];
                wEeprom[0] = address;
                wEeprom[1] = (ushort)(length / 2);

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }

                if (pbyFwEeprom != null)
                {
                    Array.Copy(ChngType.ShortToAryChar(wEeprom[0]), 0, pbyFwEeprom, 0, 2);
                    Array.Copy(ChngType.ShortToAryChar(wEeprom[1]), 0, pbyFwEeprom, 2, 2);
                    Array.Copy(data, 0, pbyFwEeprom, 4, length);



                    // Setting up of Eeprom value 
                    if (g_paCamDevice[nDeviceNo].SentCommand(
                        (uint)COMMAND.USB2_WRITE_EEPROM, pbyFwEeprom, 
                        length + 4, ref pbyTmp16, 
                        sizeof(short), ref uiLength))
                    {
                        // Here a reply of 0 means accepted, whereas the capture-mode and ROM start
                        // commands treat 1 as accepted.
                        ushort wReceiveData;
                        wReceiveData = ChngType.AryCharToShort(pbyTmp16);
                        if (wReceiveData == 0)
                        {
                            nRtn = (Int64)ERROR.DCMERR_NOERROR;
                        }
                        else
                        {
                            nRtn = (Int64)ERROR.DCMERR_EEPROM;
                        }
                    }
                    else
                    {
                        nRtn = (Int64)ERROR.DCMERR_EEPROM;
                    }
                }

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // DownLoad state of request of firmware
	    public Int64 USB2_GetStatusRequest(Int64 id, ref Char flag)
	    {
		    // Returns the first char of a 2-char reply in flag; the second char is dropped. No
		    // capture gate.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    UInt64 uiLength = 0;
		    int nDeviceNo = 0;


            try
            {
                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }

                char[] pbyTemp = new char[2];


                // Acquisition of state of file reading 
                if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_GET_STATUS_REQ, null, 
                    0, ref pbyTemp, 
                    2, ref uiLength))
                {
                    flag = pbyTemp[0];
                    nRtn = (Int64)ERROR.DCMERR_NOERROR;
                }

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // The defective pixel acquisition 
	    public Int64 USB2_GetDefectivePixel(Int64 id, ref int[] hlDefectivePixel) 
	    {
		    // Fills hlDefectivePixel[0] to [2] from a 12-char reply cut into three 4-char values;
		    // the array needs at least three entries, and a reply of another length answers
		    // DCMERR_INVALID_MEMORY. No capture gate.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    int nDeviceNo = 0;
		    int nTemp =0;
		
		    UInt64 uiLength = 0;

            try
            {
                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }


                char[] pbyTmp16 = new char[12];
                char[] pbyTmp1 = new char[4];
                char[] pbyTmp2 = new char[4];

                if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_GET_DEFECTIVE, 
                    null, 0, ref pbyTmp16, 
                    12, ref uiLength ))
                {
                    if (uiLength == 12)
                    {
                        // The first value is decoded from the whole buffer; the other two from
                        // 4-char copies taken at offsets 4 and 8.
                        nTemp = (int)ChngType.AryCharToLong(pbyTmp16);
                        hlDefectivePixel[0] = nTemp;

                        Array.Copy(pbyTmp16, 4, pbyTmp1, 0, 4);
                        nTemp = (int)ChngType.AryCharToLong(pbyTmp1);
                        hlDefectivePixel[1] = nTemp;

                        Array.Copy(pbyTmp16, 8, pbyTmp2, 0, 4);
                        nTemp = (int)ChngType.AryCharToLong(pbyTmp2);
                        hlDefectivePixel[2] = nTemp;

                        nRtn = (Int64)ERROR.DCMERR_NOERROR;
                    }
                    else
                    {
                        nRtn = (Int64)ERROR.DCMERR_INVALID_MEMORY;
                    }
                }

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
    	// Acquisition of state (of spectrometer check in period) 
	    public Int64 USB2_GetStatusData(Int64 id, ref UInt16 usMode, ref UInt16 usPeltier, ref UInt16 usThermistor, ref UInt16 usFan, ref UInt16 usScounter)
	    {
		    // Splits a 10-char reply into five 2-char values at offsets 0, 2, 4, 6 and 8, in the
		    // order usMode, usPeltier, usThermistor, usFan, usScounter. A reply of another length
		    // answers DCMERR_INVALID_MEMORY and leaves all five outputs unchanged.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    int nDeviceNo = 0;
		    UInt64 uiLength = 0;

            try
            {
                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }


                char[] pbyTemp = new char[10];
                char[] pbyWk = new char[2];


                if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_GET_STATUS_DATA, null, 0, ref pbyTemp, 
                    10, ref uiLength ))
                {
                    if (uiLength == 10)
                    {
                        // usMode is decoded from the whole 10-char buffer; the rest come from
                        // 2-char copies.
                        usMode = ChngType.AryCharToShort(pbyTemp);

                        // pbyWk is reused for each field, and every copy overwrites both its
                        // chars.
                        pbyWk = new char[2];
                        Array.Copy(pbyTemp, 2, pbyWk, 0, 2);
                        usPeltier = ChngType.AryCharToShort(pbyWk);

                        Array.Copy(pbyTemp, 4, pbyWk, 0, 2);
                        usThermistor = ChngType.AryCharToShort(pbyWk);

                        Array.Copy(pbyTemp, 6, pbyWk, 0, 2);
                        usFan = ChngType.AryCharToShort(pbyWk);

                        Array.Copy(pbyTemp, 8, pbyWk, 0, 2);
                        usScounter = ChngType.AryCharToShort(pbyWk);


                        nRtn = (Int64)ERROR.DCMERR_NOERROR;
                    }
                    else
                    {
                        nRtn = (Int64)ERROR.DCMERR_INVALID_MEMORY;
                    }
                }

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Both On flag setting up of Peltier element 
	    public Int64 USB2_ShutDownPeltiter(Int64 id, Char cEnable)
	    {		
		    // Sends cEnable in the first char of a 2-char payload whose second char stays '\0';
		    // the reply is not examined. No capture gate.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    int nDeviceNo = 0;
		    UInt64 uiLength = 0;

            try
            {
                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Boot information check 
                if (!g_paCamDevice[nDeviceNo].m_bFirmCurrupted)
                {
                    return (Int64)ERROR.DCMERR_FIRMCURRUPTED;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }

                char[] pbyTemp = new char[2];
                char[] rxdata = new char[2];

                rxdata[0] = cEnable;

                // Setting up of Peltier On signal
                if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_SHUT_DOWN_PELTIER, rxdata, 
                    sizeof(short), ref pbyTemp, 
                    sizeof(short), ref uiLength))
                {
                    nRtn = (Int64)ERROR.DCMERR_NOERROR;
                }

            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Firmware loading 
    	
	    public Int64 USB2_downloadFirmware(Int64 id, string path,Int64 flag)
	    {		
		    // Updates a module's firmware in three phases with g_bFirmUpdate true: SentRomData
		    // sends the file line by line, SentRomRWSoft sends an embedded table, and a status
		    // loop waits for completion. It first refuses during capture, for a non-zero flag, a
		    // failed boot size query, an empty or unreadable path, a failed sum check, a model
		    // mismatch, or a file version not newer than the module's. Most exits pass EXIT, which
		    // clears g_bFirmUpdate; the removal check and the catch return directly.
		    const uint      FW_FILESIZE = 524288;
		    // The two smaller sizes are passed as the first argument of CheckFileSum, chosen by
		    // boot size; FW_FILESIZE bounds the file read and gives the second argument.
		    const uint      FILESIZE_B30000 = 196608;
		    const uint      FILESIZE_B20000 = 131072;

		    Int64        lDllReturn = (int)ERROR.DCMERR_DRIVER;
		    int             nDeviceNo = 0;       
		    UInt64			ulLength = 0;
		    SformatFile		FileU = null;
		    string		    szModelName = "";
		    int	            nDialogFlag =1;
		    
		    int				nBootSize = 0;
		    bool			bB30000 = false;

            try
            {
		
                // Generation thing
                FileU = new SformatFile();

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    lDllReturn = (Int64)ERROR.DCMERR_DEVICEID;
                    goto EXIT;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    lDllReturn = (Int64)ERROR.DCMERR_EXECPROHIBIT;
                    goto EXIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    // This exit bypasses EXIT; at this point the dialog has not been shown and
                    // g_bFirmUpdate has not been set by this call.
                    return (Int64)ERROR.DCMERR_DRIVER;
                }

                //V110 Modify for SpectroUpdate is already active Check
                if (flag != 0)
                {
                    // Only flag 0 passes, so the version check further down always runs.
                    lDllReturn = (Int64)ERROR.DCMERR_PARAMETER;
                    goto EXIT;
                }

                // Appearance of the dialog box of renewal
                g_paFirmVerUp.Show();
		
                // Acquisition of size in the boot part
                lDllReturn = GetBootSize(id, ref nBootSize);
                // GetBootSize passes back the boot version call's code; any non-zero code ends the
                // download with that code.
                if (lDllReturn != 0)
                {
                    goto EXIT;
                }
                // Back to the default, so the exits below that set no code answer DCMERR_DRIVER.
                lDllReturn = (Int64)ERROR.DCMERR_DRIVER;
                // Only 30000 selects the larger layout; every other boot size uses the smaller
                // one.
                if (nBootSize == 30000)
                {
                    bB30000 = true;
                }
                else
                {
                    bB30000 = false;
                }





                // Confirming empty path
                if (path == string.Empty)
                {
                    // An empty path ends with DCMERR_DRIVER, the value restored just above.
                    goto EXIT;
                }

                // In order to download file character row read 
                if (!FileU.ReadSfile(path, FW_FILESIZE))
                {
                    goto EXIT;
                }

                // In order to both download both max decision character address 
                {
                    // Only a module with m_bBoardType true can be updated; otherwise
                    // DCMERR_PARAMETER. The file sum is checked with the boot-size value as first
                    // bound and FW_FILESIZE - 1 as the second.
                    if (g_paCamDevice[nDeviceNo].m_bBoardType)
                    {
                        if (bB30000)
                        {
                            if (!FileU.CheckFileSum(FILESIZE_B30000, FW_FILESIZE - 1))
                            {
                                lDllReturn = (Int64)ERROR.DCMERR_PARAMETER;
                                goto EXIT;
                            }
                        }
                        else
                        {
                            if (!FileU.CheckFileSum(FILESIZE_B20000, FW_FILESIZE - 1))
                            {
                                lDllReturn = (Int64)ERROR.DCMERR_PARAMETER;
                                goto EXIT;
                            }
                        }
                    }
                    else
                    {
                        lDllReturn = (Int64)ERROR.DCMERR_PARAMETER;
                        goto EXIT;
                    }
                }

                // part character model, method file character model to use 
                if (GetModelNo(nDeviceNo, ref szModelName, 10) && path.IndexOf(szModelName) != 0)
                {
                    // Refused only when GetModelNo found a name and path does not begin with it;
                    // when GetModelNo answers false, this check is skipped.
                    lDllReturn = (Int64)ERROR.DCMERR_CANTUPFW;
                    goto EXIT;
                }

                if (flag == 0)
                {
                    //--------------------------------------
                    // File Version V type
                    long lFileVerMajor = 0;
                    long lFileVerMinor = 0;

                    // Module Version V type
                    long lDeviceVerMajor = 0;
                    long lDeviceVerMinor = 0;

                    // Equipment version acquisition 
                    FileU.GetFirmVersion(0x10172, ref lFileVerMajor, ref lFileVerMinor);
                    g_paCamDevice[nDeviceNo].GetFirmVer(ref lDeviceVerMajor, ref lDeviceVerMinor);

                    // Permitted Version examination 
                    // Comparison firmware with firmware of file that screw is early 
                    if (lFileVerMajor < lDeviceVerMajor ||
                        (lFileVerMajor == lDeviceVerMajor && lFileVerMinor <= lDeviceVerMinor))
                    {
                        // Reached when the file is not strictly newer: device 1.05 with file 1.05
                        // or 1.04 lands here, while file 1.06, or file 2.00 against device 1.99,
                        // goes on.
                        lDllReturn = (Int64)ERROR.DCMERR_CANTUPFW_VERSION;
                        goto EXIT;
                    }
                    //--------------------------------------
                }
		
                // Beginning of renewal
                g_bFirmUpdate = true;


                // Acquisition of whole data size
                ulLength = FileU.GetDataSize();

                // Data download
                if (!(SentRomData(nDeviceNo, path, nDialogFlag)))
                {
                    // From here g_bFirmUpdate is true, so every call that tests it answers
                    // DCMERR_FIRMUPDATE until EXIT clears it; a failed line transfer ends with
                    // DCMERR_DRIVER.
                    goto EXIT;
                }

                //V112 Modify for DownloadFirmware new function Support
                {   // Check of R/W area in transmission
                    bool bRet = SentRomRWSoft(nDeviceNo, bB30000);

                    // The result is 1 or 0 here; 0 becomes DCMERR_CANTDOWNLOADATT in the failure
                    // branch, and if the status loop reports -1 the call ends with this raw 1.
                    lDllReturn = bRet ? 1 : 0;

                    if (bRet == true)
                    {
                        Int64 lProgress = 0;
                        Int64 lParsent = 0;

                        // ROM Control method
                        do
                        {
                            // Progress fills the last tenth of the bar: lParsent = 0.1 × progress
                            // + 90, truncated, so progress 0 shows 90, 55 shows 95 and 100 shows
                            // 100 and ends the loop. Each poll sleeps 100 ms.
                            lProgress = g_paCamDevice[nDeviceNo].GetFirmUpStatus((uint)ulLength);
                            if (lProgress == -1)
                            {
                                goto EXIT;
                            }

                            lParsent = (Int64)(0.1 * lProgress) + 90;
                            if (nDialogFlag != 0)
                            {
                                g_paFirmVerUp.FirmUpDlg_SetParsent((int)lParsent);
                            }

                            System.Threading.Thread.Sleep(100);

                        } while (lParsent < 100);

                        lDllReturn = (Int64)ERROR.DCMERR_NOERROR;

                        if (nDialogFlag != 0)
                        {
                            g_paFirmVerUp.FirmUpDlg_SetParsent((int)lParsent);
                        }

                        // After 100 percent is shown, the call blocks for 10 seconds before
                        // reaching EXIT.
                        System.Threading.Thread.Sleep(10000);
                    }
                    else
                    {
                        if (lDllReturn == 0)
                        {
                            lDllReturn = (Int64)ERROR.DCMERR_CANTDOWNLOADATT;
                        }

                        // DFUが止まるのでゴミが残らないように
                        goto EXIT;
                    }

                }
                
            }
		    catch(Exception){return (Int64)ERROR.DCMERR_DRIVER;} 

        EXIT:

            // Hide the dialog box of renewal 
            if (lDllReturn != 0)
            {
                g_paFirmVerUp.Hide();
            }

            // 終了
            g_bFirmUpdate = false;

            return lDllReturn;
        }

        /////////////////////////////////////////////////////////////////////////////////////////////
        // Check of extreme setting up 
        public Int64 USB2_reserved(Usb2Struct.Reserved reserved)
        {
            // Only tests its argument for null; no slot is looked up and no module is touched.
            if (reserved == null)
            {
                return (Int64)ERROR.DCMERR_NULLPOINTER;
            }

            return (Int64)ERROR.DCMERR_SUCCESS;
        }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Version acquisition of functional check program 
	    public Int64 USB2_GetBootVersion(Int64 id, ref string strVersion)
	    {
		    // Reads a 32-char boot version string; GetBootSize reads its fifth char. Skips the
		    // m_bFirmCurrupted test, so that flag does not gate it.
		    Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;
		    int nDeviceNo = 0;
		    UInt64 uiLength = 0;


            try
            {

                // Whether method Serial No is correct
                if (!ChangeSerialToDeviceNo(id, ref nDeviceNo))
                {
                    return (Int64)ERROR.DCMERR_DEVICEID;
                }
                // Revision ready judgment 
                if (g_bFirmUpdate)
                {
                    return (Int64)ERROR.DCMERR_FIRMUPDATE;
                }
                // Decision capturing result execution during 
                if (g_paCamDevice[nDeviceNo].m_bCaptureFlag)
                {
                    return (Int64)ERROR.DCMERR_EXECPROHIBIT;
                }
                // Decision module removal
                if (g_paCamDevice[nDeviceNo].IsRemoveDevice())
                {
                    return (Int64)ERROR.DCMERR_DRIVER;
                }

                char[] szWorkVersion = new char[32];

                // Acquisition of firmware version
                if (g_paCamDevice[nDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_GET_BOOT_VERSION, null, 
                    0, ref szWorkVersion,
                    32, ref uiLength ))
                {
                    // The whole 32-char buffer is converted whatever uiLength reports.
                    strVersion = ChngType.AryCharToString(szWorkVersion, 32);
                    nRtn = (Int64)ERROR.DCMERR_NOERROR;
                }

            }
		    catch(Exception){nRtn = (Int64)ERROR.DCMERR_DRIVER;} 

		    return nRtn;
	    }

        /////////////////////////////////////////////////////////////////////////////////////////////
        // Size acquisition of the boot part
        internal Int64 GetBootSize(Int64 id, ref Int32 nBootSize)
        {
            // Picks boot size 30000 or 20000 from the fifth char of the boot version: '3' gives
            // 30000, '2' gives 20000, anything else asks the user in a Yes/No message box, Yes
            // meaning 30000. A failed version read returns that code with nBootSize unchanged; a
            // version shorter than five chars throws and answers DCMERR_DRIVER.
            Int64 nRtn = (Int64)ERROR.DCMERR_DRIVER;

            string strFwVersion = null;

            try
            {
                strFwVersion = "";
                nRtn = USB2_GetBootVersion(id, ref strFwVersion);
            }
            catch (Exception)
            {
                nRtn = (Int64)ERROR.DCMERR_DRIVER;
            }

            // Zero counts as success here, and USB2_downloadFirmware tests this method's result
            // the same way.
            if (nRtn != 0)
            {
                return nRtn;
            }

            try
            {
                if (strFwVersion[4] == '3')
                {
                    nBootSize = 30000;
                }
                else if (strFwVersion[4] == '2')
                {
                    nBootSize = 20000;
                }
                else if (MessageBox.Show("Is the size in the boot part 30000?",
                       "FirmUpdate",
                       MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    nBootSize = 30000;
                }
                else
                {
                    nBootSize = 20000;
                }
            }
            catch (Exception)
            {
                nRtn = (Int64)ERROR.DCMERR_DRIVER;
                return nRtn;
            }

            return nRtn;
        }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // The Binary information reception thread 
	    internal void CaptureThread() 
	    {
            // Body of each capture thread: it signals g_hThreadStart, releasing USB2_captureStart,
            // then runs the receive loop for the id in m_nSerialNo. Exceptions end the thread
            // silently.
            try
            {
                // Signalling before the receive call lets USB2_captureStart return without waiting
                // for RecImageData to finish.
                g_hThreadStart.Set();
                RecImageData(m_nSerialNo);
            }
		    catch(Exception){}
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Model acquisition 
	    internal bool GetModelNo(int iDeviceNo, ref String pszFirmModelName, uint dwBufferSize)
	    {
		    // Looks up a firmware model name in the ini file. The text of stDeviceFormat.stModel
		    // is searched for the prefix that matches m_bBoardType; the first nine chars of the
		    // match become both the ini section and the default value, with key "FW". It answers
		    // false when the prefix is missing, dwBufferSize is below 10, fewer than ten chars
		    // follow the match, or the ini path would reach MAX_PATH.
		    CAMERA_DEVICEID_FORMAT stDeviceFormat = new CAMERA_DEVICEID_FORMAT();
		    char[] cDummy = new char[10];
		    string szWkChar = "";
		    string szWk = "";


            char[] szFirmModelName = new char[MAX_PATH];

            char[] fn = new char[MAX_PATH];

            try
            {
                String szWkCharSt = ""; int iK = -1;


                if (g_paCamDevice[iDeviceNo].m_bBoardType)
                {
                    // The match runs from the prefix to the end of the converted text.
                    szWkCharSt = Convert.ToString(stDeviceFormat.stModel);
                    iK = szWkCharSt.IndexOf("C9732");
                    if (iK != -1)
                    {
                        szWkChar = szWkCharSt.Substring(iK);
                    }
                }
                else
                {
                    szWkCharSt = Convert.ToString(stDeviceFormat.stModel);
                    iK = szWkCharSt.IndexOf("C9260");
                    if (iK != -1)
                    {
                        szWkChar = szWkCharSt.Substring(iK);
                    }
                }
                if (iK == -1)
                {
                    return false;
                }

                // dwBufferSize is also the output size handed to GetPrivateProfileString; values
                // below 10 are refused.
                if (dwBufferSize < 10)
				{
					return false;
				}
				
				// Operation at short buffer size
                cDummy = szWkChar.ToCharArray(0, 10);
                // ToCharArray(0, 10) throws when fewer than ten chars follow the match, which ends
                // in the catch with false; forcing char 9 to '\0' cuts the section name to nine
                // chars.
                cDummy[9] = '\0';

                // The folder is copied up to its own length, at most MAX_PATH chars.
                for (int i = 0; i < MAX_PATH && i < g_szMyPath.Length; i++) fn[i] = g_szMyPath[i];
                // TrimEnd drops the unused '\0' tail of fn, leaving only the folder text.
                szWk = new string(fn).TrimEnd('\0');

				// Example: a 250-char folder plus the 13-char file name gives 263, at least
				// MAX_PATH, and is refused.
				if(szWk.Length + STR_INIFILE_NAME.Length >= MAX_PATH)
				{
					return false;
				}
				szWk += STR_INIFILE_NAME;


                char[] ca = new char[2];
                ca = "FW".ToCharArray();
				// Section and default are the same nine-char name, so when the ini has no entry
				// the output receives that name back.
				GetPrivateProfileString(cDummy,ca,cDummy,szFirmModelName,dwBufferSize,szWk.ToCharArray());
                // The whole MAX_PATH buffer becomes the string, so pszFirmModelName is 260 chars
                // long with '\0' padding after the name.
                pszFirmModelName = new string(szFirmModelName, 0, MAX_PATH);

            }
		    catch(Exception){return false;} 

		    return true;

	    }

    	
	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Transmission of file 
	    internal bool SentRomData(int iDeviceNo,string stPath, Int64 nDialogFlag)
	    {
		    // Sends a firmware file line by line after a start command. The file is read twice:
		    // once to count lines for the progress bar, then from the start to send each line,
		    // without its line ending, as one USB2_SET_ROM_DATA command. It answers false for a
		    // null or missing path, a start reply other than 1, or any failed send; the file is
		    // closed at EXIT on every path, including the catch, which falls through to it.
		    bool			bReturn=false;
		    UInt64			uiLength = 0;
		    System.IO.StreamReader		pFile = null;
            string            szWk;
            int             iCount;
		    UInt16			wRet=0;


            try
            {

                // Confirming Null Pointer
                if (stPath == null)
                {
                    goto EXIT;
                }
                // Check of existence of file
                if (!System.IO.File.Exists(stPath))
                {
                    goto EXIT;
                }

                // File reading 
                pFile = new System.IO.StreamReader(new System.IO.FileStream(stPath, System.IO.FileMode.Open));
                if (pFile == null)
                {
                    goto EXIT;
                }

                // Count line number
                iCount = 0;
                // Counting pass; iCount becomes the divisor for the progress percentage.
                while ((szWk = pFile.ReadLine()) != null)
                {
                    iCount++;
                }

                // File transmission preparation order
                char[] pbyRecieve = new char[sizeof(UInt16)];

                if (g_paCamDevice[iDeviceNo].SentCommand(
                    (uint)COMMAND.USB2_SET_ROM_DATA_START, 
                    null, 0, ref pbyRecieve, 
                    sizeof(UInt16), ref uiLength))
                {
                    // The module must answer 1 to permit the download; any other value or a failed
                    // send ends with false before any line is sent.
                    wRet = ChngType.AryCharToShort(pbyRecieve);
                    if (wRet != 1) // DL start Judgment of permission 
                    {
                        goto EXIT;
                    }
                }
                else
                {
                    goto EXIT;
                }

                // Plateful file reading 
                pFile.BaseStream.Seek(0, System.IO.SeekOrigin.Begin);
                // The stream has been rewound, so the second ReadLine loop starts again from the
                // first line.
                int ii = 0;
                char[] pbyTemp2;
                try
                {
                    // each transmission in case of maximum data length
                    pbyTemp2 = new char[1024];
                }
                catch (OutOfMemoryException)
                {
                    bReturn = false;
                    goto EXIT;
                }

                while ((szWk = pFile.ReadLine()) != null)
                {
                    // each transmission in case of but included data length
                    Array.Resize(ref pbyTemp2, szWk.Length);

    				// Data transmission of 1 line 
                    pbyTemp2 = ChngType.StringToAryChar(szWk, szWk.Length);

                    // Only SentCommand's result is tested for each line; the reply value is not.
                    if(!(g_paCamDevice[iDeviceNo].SentCommand(
                        (uint)COMMAND.USB2_SET_ROM_DATA, 
                        pbyTemp2, (uint)pbyTemp2.Length, 
                        ref pbyRecieve, 
                        sizeof(UInt16), ref uiLength)))
				    {
					    goto EXIT;
				    }
				
				    // Progress postings of dialog box
                    if (nDialogFlag != 0)
                    {
                        // Percent for line ii is 90 / iCount × ii with ii counted from 0: for 300
                        // lines each step is 0.3, the first line shows 0 and the last 89.7, cast
                        // down to 89. An empty file sends only the start command and returns true,
                        // so this division never runs with iCount 0.
                        g_paFirmVerUp.FirmUpDlg_SetParsent((int)((double)(90.0 / iCount) * ii++));
                    }

                    // Sleep(0) gives up the rest of the time slice between lines without adding a
                    // fixed delay.
                    System.Threading.Thread.Sleep(0);

                }
			
			    bReturn = true;
            }
		    catch(Exception){bReturn = false;} 

        EXIT:

            if (pFile != null)
            {
                pFile.Close();
            }

            return bReturn;
	    }

	    /////////////////////////////////////////////////////////////////////////////////////////////
	    // Check of R/W area of Rom 
	    internal bool SentRomRWSoft(int iDeviceNo, bool b30000)
	    {
		    // Sends one of two embedded tables of FWriteR18u, chosen by b30000, in chunks after a
		    // start command, then sends a closing control command. Every start and chunk reply
		    // must decode as 1; any other value, a failed send or an exception answers false.
		    bool			bRet=false;
		    UInt32			ulLength=0;
		    UInt16			wRet=0;
		    uint			ulCulDataLen=0;
		    char[]			pbyData=null;
		    UInt64			uiLength = 0;
		    uint	        ulFwDataLen;
		    FWriteR18u		cFWrite18USB2=null;

            try
            {

                //V108 Modify for write FirmWare Data transforination
                pbyData = new char[1024];
                cFWrite18USB2 = new FWriteR18u();

                // File transmission preparation order
                char[] pbyRecieve = new char[sizeof(UInt16)];

                if (g_paCamDevice[iDeviceNo].SentCommand((uint)COMMAND.USB2_SET_FIRM_RW_START, null, 0, ref pbyRecieve, sizeof(UInt16), ref uiLength))
                {
                    wRet = ChngType.AryCharToShort(pbyRecieve);
                    if (wRet != 1)
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }

                ulCulDataLen = 0;
                // Table length in chars; the loop below runs until all of it has been sent.
                ulFwDataLen = (uint)(b30000 ? cFWrite18USB2.byFWriteR18u30000.Length : cFWrite18USB2.byFWriteR18u.Length);

                while (ulCulDataLen < ulFwDataLen)
                {

                    // Chunks are at most 1024 - 9 = 1015 chars: a 2500-char table goes out as
                    // 1015, 1015 and 470.
                    if ((ulFwDataLen - ulCulDataLen) > 1024 - 9)
                    {
                        ulLength = 1024 - 9;
                    }
                    else
                    {
                        ulLength = ulFwDataLen - ulCulDataLen;
                    }
                    if (b30000)
                    {
                        Array.Copy(cFWrite18USB2.byFWriteR18u30000,
                            ulCulDataLen, pbyData, 0, ulLength);
                    }
                    else
                    {
                        Array.Copy(cFWrite18USB2.byFWriteR18u,
                            ulCulDataLen, pbyData, 0, ulLength);
                    }

                    // pbyData is reused; a shorter last chunk leaves older chars after its end,
                    // but only ulLength chars are sent.
                    ulCulDataLen += ulLength;

    				// Data transmission
                    pbyRecieve = new char[sizeof(UInt16)];

                    if (g_paCamDevice[iDeviceNo].SentCommand((uint)COMMAND.USB2_SET_FIRM_RW_DATA, pbyData, ulLength, ref pbyRecieve, sizeof(UInt16), ref uiLength))
                    {
                        wRet = ChngType.AryCharToShort(pbyRecieve);
                        if (wRet != 1)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }

                // Verification of file
                char[] byTemp = null;
                // Closing command with no payload and a zero-length reply; only its send result
                // decides the outcome.
                if (!g_paCamDevice[iDeviceNo].SentCommand((uint)COMMAND.USB2_GET_FIRM_RW_CTL, null, 0, ref byTemp, 0, ref uiLength))
                {
                    return false;
                }

                bRet = true;
                    
            }
		    catch(Exception){return false;} 

		    return bRet;

	    }

        ////////////////////////////////////////////////////////////////////////////////////////////
    }
}

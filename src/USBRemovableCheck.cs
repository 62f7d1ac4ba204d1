/*
 * Tracks whether one USB device interface has been unplugged by watching window messages on a
 * form. The constructor creates the window and registers it for device-interface notifications of
 * one interface class GUID. WndProc passes each WM_DEVICECHANGE to OnDeviceChange, which sets
 * m_bRemove when IsDeviceNameMatch finds that the broadcast name begins with the path given
 * through SetDevicePath. Callers poll IsRemoveDevice; until SetDevicePath is called no message can
 * match, so the flag stays false. Dispose or the finalizer releases the registration.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

namespace CALMELIO
{
    public class USBRemovableCheck : System.Windows.Forms.Form
    {
        /// <summary>
        /// Path prefix that a broadcast device name must begin with; while it is null every name
        /// comparison fails.
        /// </summary>
        private string m_devicePath;
        /// <summary>
        /// Set to true by a matching removal and back to false by a matching arrival.
        /// </summary>
        private bool   m_bRemove;
        private byte   m_notifyId;
        /// <summary>
        /// Registration handle from RegisterDeviceNotification, released in Dispose or the
        /// finalizer.
        /// </summary>
        private IntPtr m_deviceNotificationHandle;

        /// <summary>
        /// For WM_DEVICECHANGE the event kind arrives in wParam, and for arrival or removal lParam
        /// points to a broadcast header whose device type 5 marks a device-interface record.
        /// </summary>
        public const int WM_DEVICECHANGE = 0x219;
        public const int WM_SHNOTIFY = 0x401;
        public const int DBT_DEVICEARRIVAL = 0x8000;
        public const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        public const int DBT_DEVTYP_DEVICEINTERFACE = 0x05;    
        
        /// <summary>
        /// Source flags for SHChangeNotifyRegister; RegisterChangeNotify passes SHCNF_TYPE.
        /// </summary>
        public enum SHCNF
        {
          SHCNF_IDLIST    = 0x0000,
          SHCNF_PATHA     = 0x0001,
          SHCNF_PRINTERA  = 0x0002,
          SHCNF_DWORD     = 0x0003,
          SHCNF_PATHW     = 0x0005,
          SHCNF_PRINTERW  = 0x0006,
          SHCNF_TYPE      = 0x00FF,
          SHCNF_FLUSH     = 0x1000,
          SHCNF_FLUSHNOWAIT = 0x2000
        }

        public enum SHCNE
        {
          SHCNE_MEDIAINSERTED = 0x00000020,
          SHCNE_MEDIAREMOVED  = 0x00000040,
        }

        /// <summary>
        /// Managed copy of the device-interface broadcast record with fixed-size buffers, so
        /// PtrToStructure can copy the 16-byte class GUID and up to 255 name bytes in one step.
        /// </summary>
        [StructLayoutAttribute(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        internal struct DEV_BROADCAST_DEVICEINTERFACE_1
        {
            internal int dbcc_size;
            internal int dbcc_devicetype;
            internal int dbcc_reserved;
            [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U1, SizeConst = 16)]
            internal byte[] dbcc_classguid;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 255)]
            internal byte[] dbcc_name;
        }

        /// <summary>
        /// Both fields are private and never assigned, so every instance passes a zero item pointer
        /// and false.
        /// </summary>
        internal struct SHChangeNotifyEntry
        {
            private IntPtr pIdl;
            [MarshalAs(UnmanagedType.Bool)]
            private Boolean Recursively;
        }

        /// <summary>
        /// Both shell32 functions are imported by ordinal, as EntryPoint gives a number rather than
        /// a name.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("shell32.dll", EntryPoint = "#2", CharSet = CharSet.Auto)]
        internal static extern UInt32 SHChangeNotifyRegister(IntPtr hWnd, SHCNF fSources, SHCNE fEvents, uint wMsg, Int32 cEntries, SHChangeNotifyEntry pFsne);
        [System.Runtime.InteropServices.DllImport("shell32.dll", EntryPoint = "#4", CharSet = CharSet.Auto)]
        internal static extern bool SHChangeNotifyUnregister(byte hNotify);

        /// <summary> 
        /// 必要なデザイナ変数です。
        /// </summary>
        private System.ComponentModel.IContainer components;
        
        /// <summary>
        /// RegisterForDeviceNotifications reads this.Handle, which forces the window handle to be
        /// created here, so the window can receive WM_DEVICECHANGE even if the form is never shown.
        /// </summary>
        public USBRemovableCheck()
        {
          InitializeComponent();

          m_devicePath = null;
          m_bRemove    = false;

          RegisterForDeviceNotifications();
        }

        /// <summary>
        /// Must be lower case to match, because IsDeviceNameMatch lower-cases only the broadcast
        /// name before a case-sensitive comparison.
        /// </summary>
        public void SetDevicePath(string devicePath)
        {
            m_devicePath = devicePath;
        }

        public bool IsRemoveDevice()
        {
          return m_bRemove;
        }

        ~USBRemovableCheck()
        {
          SetupAPI.UnregisterDeviceNotification(m_deviceNotificationHandle);
        }

        /// <summary>
        /// Exceptions from handling or from the base procedure are swallowed so none escapes the
        /// message loop; device-change messages are inspected before the base class sees them.
        /// </summary>
        protected override void WndProc( ref Message m )
        {
            try
            {
                if( m.Msg == WM_DEVICECHANGE )
                {
                    OnDeviceChange( m );
                }

                base.WndProc( ref m );
            }
            catch( Exception )
            {
            }
        }

        /// <summary>
        /// Only arrival and removal-complete events for the watched path move m_bRemove; other
        /// wParam values and events for other devices leave it unchanged. Example: unplugging the
        /// device sets true, plugging it back sets false.
        /// </summary>
        private void OnDeviceChange( Message msg )
        {
            try
            {
                IntPtr wParam = msg.WParam;

                if( wParam.ToInt32() == DBT_DEVICEARRIVAL )
                {
                    if( true == IsDeviceNameMatch( msg ) )
                    {
                        m_bRemove = false;
                    }
                }

                else if( msg.WParam.ToInt32() == DBT_DEVICEREMOVECOMPLETE )
                {
                    if( true == IsDeviceNameMatch( msg ) )
                    {
                        m_bRemove = true;
                    }
                }
            }
            catch( Exception )
            {
            }
        }

        /// <summary>
        /// The header is read first, so lParam is reinterpreted as an interface record only when
        /// its device type is 5; any other type returns false.
        /// </summary>
        private bool IsDeviceNameMatch( Message msg )
        {
            bool bMatch = false;
            string strDevName = null;
            string strSearch = null;

            try
            {
                SetupAPI.DEV_BROADCAST_HDR broadcast_dev;
                broadcast_dev = (SetupAPI.DEV_BROADCAST_HDR)msg.GetLParam(typeof(SetupAPI.DEV_BROADCAST_HDR));

                if( broadcast_dev.dbch_devicetype == DBT_DEVTYP_DEVICEINTERFACE )
                {
                    DEV_BROADCAST_DEVICEINTERFACE_1 info;

                    // A struct is copied out whole: the name arrives in the 255 bytes its layout
                    // declares.
                    info = (DEV_BROADCAST_DEVICEINTERFACE_1)Marshal.PtrToStructure(msg.LParam, typeof(DEV_BROADCAST_DEVICEINTERFACE_1));

                    // The name bytes are decoded with the system default code page before being
                    // turned into a string.
                    char[] byteData = Encoding.Default.GetChars(info.dbcc_name);
                    strDevName = ChngType.AryCharToStringNotNull(byteData, info.dbcc_name.Length);

                    // Keeps only the first m_devicePath.Length characters: with a 40-character
                    // stored path, characters 0 to 39 of the name are compared. A name shorter
                    // than the path throws, and the catch turns that into false.
                    strSearch = strDevName.Substring(0, m_devicePath.Length);
                    strSearch = strSearch.ToLower();

                    // string.Compare is case-sensitive here, which is why the broadcast side is
                    // lower-cased.
                    if( 0 == string.Compare(m_devicePath, strSearch) )
                    {
                        bMatch = true;
                    }
                    else
                    {
                        bMatch = false;
                    }
                 }
            }
            catch( Exception )
            {
                // Also reached for a null m_devicePath, whose Length throws.
                bMatch = false;
            }

            return bMatch;
        }

        /// <summary>
        /// Builds a filter for one interface class GUID in unmanaged memory and registers this
        /// window for it; the final 0 asks for delivery to a window handle. Returns false only if
        /// an exception is thrown.
        /// </summary>
        private bool RegisterForDeviceNotifications()
        {
            int nDevBroadcastSize = 0;

            try
            {
                SetupAPI.DEV_BROADCAST_DEVICEINTERFACE dbh = new SetupAPI.DEV_BROADCAST_DEVICEINTERFACE();
                // dbcc_size must hold the marshaled size of the structure itself.
                nDevBroadcastSize = Marshal.SizeOf(dbh);

                dbh.dbcc_size = nDevBroadcastSize;
                dbh.dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE;
                dbh.dbcc_reserved = 0;
                dbh.dbcc_classguid = new Guid("63275336-530B-4069-92b6-5f8ae3465462");

                IntPtr devBroadCastInterface = Marshal.AllocHGlobal(nDevBroadcastSize);
                Marshal.StructureToPtr(dbh, devBroadCastInterface, false);

                m_deviceNotificationHandle = SetupAPI.RegisterDeviceNotification(this.Handle, devBroadCastInterface, 0);
                Marshal.FreeHGlobal(devBroadCastInterface);
            }
            catch( Exception )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Asks the shell to post WM_SHNOTIFY to this window on media insertion or removal, with
        /// one entry; returns the registration id, or 0 if the call throws.
        /// </summary>
        private uint RegisterChangeNotify()
        {
            uint ret = 0;
            try
            {
                ret = SHChangeNotifyRegister(
                                            this.Handle,
                                            SHCNF.SHCNF_TYPE,
                                            SHCNE.SHCNE_MEDIAINSERTED | SHCNE.SHCNE_MEDIAREMOVED,
                                            USBRemovableCheck.WM_SHNOTIFY, 1,new SHChangeNotifyEntry());
            }
            catch( Exception )
            {
            }
            return ret;
        }

        #region Windows フォーム デザイナで生成されたコード 

        /// <summary> 
        /// デザイナ サポートに必要なメソッドです。このメソッドの内容を 
        /// コード エディタで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(292, 266);
            this.Name = "USBRemovableCheck";
            this.Text = "USBRemovableCheck";
            this.ResumeLayout(false);

        }
        #endregion

        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if( components != null )
                {
                    components.Dispose();
                }
                // The finalizer that would release the registration is suppressed by Dispose.
                SetupAPI.UnregisterDeviceNotification(m_deviceNotificationHandle);
            }
            base.Dispose( disposing );
        }
    }
}

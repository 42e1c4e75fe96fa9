/*
 * Runs a single-instance Windows Forms firmware updater as a wizard. Main blocks a second copy
 * with a named mutex built from the product name, then runs appContextDevice until its forms are
 * done. appContextDevice reads the device's identifiers and old and new firmware versions from
 * DeviceInterface and stores them in the shared Common.updateInfo. It then creates a DeviceUpdater
 * and shows its forms one after another, moving to the next when each closes. StateHandler is the
 * event hub that the updater and the first form share by reference, and UpdateInfo holds the run's
 * identifiers, versions, result flags and retry counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CustomerFirmwareUpdater
{
    /// <summary>
    /// Application context whose message loop lasts for the whole wizard; Application.Run returns
    /// only after ExitThread is called from OnFormClosed.
    /// </summary>
    class appContextDevice : ApplicationContext
    {
        protected DeviceUpdater deviceUpdater;
        protected StateHandler stateHandler;
        protected DeviceListener deviceListener;
        /// <summary>
        /// Forms in display order; currIdx is the position of currForm in this list and only ever
        /// moves forward.
        /// </summary>
        protected List<Form> deviceForms;
        protected Form currForm;
        protected int currIdx;

        private string strVID;
        private string strPID;
        private string strHeadsetBLVID;
        private string strHeadsetBLPID;
        private string strDongleVID;
        private string strDonglePID;
        private string strDongleBLVID;
        private string strDongleBLPID;
        private string strdevtype;
        private string strfwtype;
        private string strProduct;
        private string strDeviceName;
        private System.Drawing.Image m_Product_Image;
        private UInt16 m_Firmware_Version;
        private UInt16 m_Firmware_Version_Old;


        /// <summary>
        /// Native import using ANSI string marshaling; takes a vendor ID and product ID string and
        /// returns a bool.
        /// </summary>
        [DllImport("HeadsetDll.dll", CharSet = CharSet.Ansi)]
        internal static extern bool DevExist(string vid, string pid);


        protected System.Drawing.Image PRODUCT_IMAGE
        {
            get
            {
                return m_Product_Image;
            }
            set
            {
                m_Product_Image = value;
            }
        }

        protected UInt16 FIRMWARE_VERSION
        {
            get
            {
                return m_Firmware_Version;
            }
            set
            {
                m_Firmware_Version = value;
            }
        }

        protected UInt16 FIRMWARE_VERSION_OLD
        {
            get
            {
                return m_Firmware_Version_Old;
            }
            set
            {
                m_Firmware_Version_Old = value;
            }
        }

        /// <summary>
        /// Field initializers run before the constructor body, so this instance already exists when
        /// InitializeDevice queries it.
        /// </summary>
        public DeviceInterface device = new DeviceInterface();

        /// <summary>
        /// InitializeDevice must run first, because InitializeUI reads strProduct, the versions,
        /// deviceUpdater and the collections it creates. Both methods are virtual and called from
        /// this constructor, so an override runs before any derived constructor body.
        /// </summary>
        public appContextDevice()
        {
			InitializeDevice();
            InitializeUI();
        }

        public virtual void InitializeDevice()
        {
            stateHandler = new StateHandler();
            deviceListener = new DeviceListener();
            deviceForms = new List<Form>();

            strVID = device.GetDevVid();
            strPID = device.GetDevPid();
            strHeadsetBLVID = device.GetHsBLVid();
            strHeadsetBLPID = device.GetHsBLPid();
            strDongleVID = device.GetDockVid();
            strDonglePID = device.GetDockPid();
            strDongleBLVID = device.GetDockBLVID();
            strDongleBLPID = device.GetDockBLPID();
            strProduct = device.GetDevProductName();
            strdevtype = device.GetDevType();
            strfwtype = device.GetFirmwareType();
            strDeviceName = device.GetDevName();
            // Convert.ToByte keeps each version within 0–255 before it is widened to UInt16. A
            // value above 255 throws OverflowException and aborts construction.
            m_Firmware_Version_Old = Convert.ToByte(device.GetOldFWVer());
            m_Firmware_Version = Convert.ToByte(device.GetNewFWVer());

            // Published through a static member so that forms and other code can read the run's
            // data without a reference to this context. The constructor takes the dongle IDs
            // before the two bootloader pairs, and this argument order follows it.
            Common.updateInfo = new UpdateInfo(
                strVID,
                strPID,
                strDeviceName,
                strProduct,
                strdevtype,
                strfwtype,
                m_Firmware_Version_Old,
                m_Firmware_Version,
                strDongleVID,
                strDonglePID,
                strHeadsetBLVID,
                strHeadsetBLPID,
                strDongleBLVID,
                strDongleBLPID);

            // Passed by ref, so the updater works with the same StateHandler and DeviceInterface
            // objects as this context and the forms.
            deviceUpdater = new DeviceUpdater(ref stateHandler, ref device);
        }

        protected virtual void InitializeUI()
        {
            // Localization settings are looked up per product name, and the UI culture is set
            // before any form is built so their resources load in that culture.
            CLocalization.getInstance().retrieveRegistry(strProduct);
            Thread.CurrentThread.CurrentUICulture = CLocalization.getInstance().getCulture();
            Common.updateInfo.SetUpdateFirmwareVersion(m_Firmware_Version);
            Common.updateInfo.SetOldFirmwareVersion(m_Firmware_Version_Old);
            Common.KnockOutSysTray();

            // The first step gets the shared updater, state handler and listener; the closing form
            // only needs the product name.
            deviceForms.Add(new frmDeviceUpdaterStep1(strProduct, m_Product_Image, ref deviceUpdater, ref stateHandler, ref deviceListener));

            deviceForms.Add(new frmDeviceUpdaterEND(strProduct));

            // Only the first form is subscribed here; OnFormClosed subscribes each later form when
            // it is reached.
            currForm = deviceForms.First();
            currIdx = deviceForms.IndexOf(currForm);
            currForm.Closed += OnFormClosed;
            currForm.Show();
        }

        /// <summary>
        /// Returns the default value of Theme; being virtual, a derived context can supply its own.
        /// </summary>
        protected virtual Theme SetTheme()
        {
            Theme device_theme = default(Theme);
            return device_theme;
        }

        /// <summary>
        /// Advances the wizard when the current form closes. The position is read before Dispose so
        /// the next form opens where the last one was. With the two forms built in InitializeUI,
        /// closing step 1 moves currIdx from 0 to 1 and shows the END form. Closing that form makes
        /// currIdx 2, which is not below Count, so ExitThread ends Application.Run in Main.
        /// </summary>
        protected void OnFormClosed(object sender, EventArgs e)
        {
            System.Drawing.Point PreviousPosition = currForm.Location;
            currForm.Dispose();
            ++currIdx;
            if (currIdx < deviceForms.Count)
            {
                currForm = deviceForms.ElementAt(currIdx);
                if (currForm != null)
                {
                    // When Common.IsExiting is set, the method returns without showing the next
                    // form and without calling ExitThread.
                    if (Common.IsExiting == true)
                        return;
                    currForm.Closed += OnFormClosed;
                    currForm.Location = PreviousPosition;
                    currForm.Show();
                }
                else
                {
                    // A null entry in the list ends the wizard like reaching its end.
                    ExitThread();
                }
            }
            else
            {
                ExitThread();
            }
        }
    }

    /// <summary>
    /// Carries one eEvent value to RaiseUpdaterEvent subscribers; it cannot change after
    /// construction.
    /// </summary>
    public class UpdaterEvent : EventArgs
    {
        private eEvent evt;
        public UpdaterEvent(eEvent evt)
        {
            this.evt = evt;
        }
        public eEvent Get()
        {
            return evt;
        }
    }

    /// <summary>
    /// Carries the new eState to RaiseStateEvent subscribers.
    /// </summary>
    public class StateEvent : EventArgs
    {
        private eState evt;
        public StateEvent(eState evt)
        {
            this.evt = evt;
        }
        public eState Get()
        {
            return evt;
        }
    }


    /// <summary>
    /// Carries a progress value to RaiseProgressEvent subscribers; its scale is whatever DoProgress
    /// callers pass.
    /// </summary>
    public class ProgressEvent : EventArgs
    {
        private float fPercent;
        public ProgressEvent(float fPercent)
        {
            this.fPercent = fPercent;
        }
        public float Get()
        {
            return fPercent;
        }
    }


    /// <summary>
    /// Records the current state and broadcasts state changes, updater events and progress.
    /// Handlers run synchronously on whichever thread calls DoState, DoEvent or DoProgress.
    /// </summary>
    public class StateHandler
    {
        private eState curstate;

        public event EventHandler<UpdaterEvent> RaiseUpdaterEvent;
        public event EventHandler<ProgressEvent> RaiseProgressEvent;
        public event EventHandler<StateEvent> RaiseStateEvent;

        public eState GetCurState()
        {
            return curstate;
        }

        /// <summary>
        /// curstate is set before the event is raised, so a handler that calls GetCurState sees the
        /// new state.
        /// </summary>
        public void DoState(eState evt)
        {
            curstate = evt;
            OnRaiseStateEventEvent(new StateEvent(evt));
        }

        public void DoEvent(eEvent evt)
        {
            OnRaiseUpdaterEvent(new UpdaterEvent(evt));
        }

        /// <summary>
        /// Any exception from an updater-event handler is swallowed here. A throwing handler also
        /// stops the handlers after it in the invocation list. Progress and state handlers have no
        /// such catch, so their exceptions reach the caller.
        /// </summary>
        void OnRaiseUpdaterEvent(UpdaterEvent evt)
        {
            try
            {
                // Copy to a temporary variable to be thread-safe.
                EventHandler<UpdaterEvent> raiseEvent = RaiseUpdaterEvent;
                if (raiseEvent != null)
                {
                    raiseEvent(this, evt);
                }
            }
            catch (Exception)
            {
            }
        }

        public void DoProgress(float newPercent)
        {
            OnRaiseProgressEvent(new ProgressEvent(newPercent));
        }


        void OnRaiseProgressEvent(ProgressEvent evt)
        {
            // Copy to a temporary variable to be thread-safe.
            EventHandler<ProgressEvent> raiseEvent = RaiseProgressEvent;
            if (raiseEvent != null)
            {
                raiseEvent(this, evt);
            }
        }

        void OnRaiseStateEventEvent(StateEvent evt)
        {
            // Copy to a temporary variable to be thread-safe.
            EventHandler<StateEvent> raiseEvent = RaiseStateEvent;
            if (raiseEvent != null)
            {
                raiseEvent(this, evt);
            }
        }
    }

    static class Program
    {
        /// <summary>
        /// Kept in a static field so the mutex stays referenced for the whole run and
        /// ReleaseInstance can reach it.
        /// </summary>
        static Mutex deviceMutex;

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Points at the parent of the executable's folder; the trailing separator is kept in
            // the stored path.
            Common.SysTrayPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Application.ExecutablePath), "..\\");
            DeviceInterface dev = new DeviceInterface();
            string device_name = dev.GetDevName();

            if (!CheckFirstInstance())
            {
                string product_name = dev.GetDevProductName();
                // The caption includes the product name so the user can tell which updater is
                // already open.
                MessageBox.Show("Another instance is already running.", string.Format("Ixtelin {0} Device Updater", product_name));
                return;
            }
            else
            {
                // Blocks until the context calls ExitThread; only then is the mutex released.
                Application.Run(new appContextDevice());
                ReleaseInstance();
            }
        }

        /// <summary>
        /// The mutex name includes the product name, so updaters for different products can run
        /// side by side while a second copy for the same product is refused. If the mutex already
        /// exists, createdNew is false and this process does not own it.
        /// </summary>
        static bool CheckFirstInstance()
        {
            bool createdNew;
            DeviceInterface dev = new DeviceInterface();
            string product_name = dev.GetDevProductName();
            string deviceMutexName = string.Format("Ixtelin{0}DeviceUpdater", product_name);
            deviceMutex = new Mutex(true, deviceMutexName, out createdNew);
            return createdNew;
        }


        /// <summary>
        /// ReleaseMutex must run on the thread that acquired the mutex; Main calls both
        /// CheckFirstInstance and this method on its own thread. The end marker is logged even if
        /// releasing throws.
        /// </summary>
        static void ReleaseInstance()
        {
            if (deviceMutex == null) return;
            try
            {
                deviceMutex.ReleaseMutex();
                deviceMutex.Close();
            }
            finally
            {
                Logger.getInstance().writeLog("------------------ End ------------------", (int)Logger.LogLevel.LL_NONE);
            }
        }
    }


    /// <summary>
    /// Holds one update run's data, shared through Common.updateInfo. Version fields start at 0 and
    /// flags at false until set. The retry counters are public fields and also have increment, read
    /// and clear methods.
    /// </summary>
    public class UpdateInfo
    {
        /// <summary>
        /// Retry limit exposed for callers; no method in this class compares a counter with it.
        /// </summary>
        public const uint RETRY_TIMES = 3;
        private string strVID;
        private string strPID;
        private string strHeadsetBLVID;
        private string strheadsetBLPID;
        private string strDongleVID;
        private string strDonglePID;
        private string strDongleBLVID;
        private string strDongleBLPID;
        private string strDeviceName;
        private string strProductName;
        /// <summary>
        /// Target version, filled from the constructor's newver; fOldFirmwareVersion is the version
        /// before the update and fCurFirmwareVersion is set separately.
        /// </summary>
        private UInt16 fFirmwareVersion;
        private UInt16 fOldFirmwareVersion;
        private UInt16 fCurFirmwareVersion;
        private UInt16 fOldDongleFirmwareVersion;
        private UInt16 fCurDongleFirmwareVersion;
        private bool fFinished;
        private bool fFailed;
        private bool bSameVersion;
        private bool bDongleSameVersion;
        private string devtype;
        private string fwtype;
        public int dongleupdateretry;
        public int headsetupdateretry;
        public int pairretry;
        /// <summary>
        /// Parameter order differs from the field order: dongle VID and PID come before the headset
        /// bootloader pair, then the dongle bootloader pair, so callers must pass them in that
        /// order.
        /// </summary>
        public UpdateInfo(
            string strVID,
            string strPID,
            string strDeviceName,
            string strProductName,
            string devtype,
            string fwtype,
            UInt16 oldver,
            UInt16 newver,
            string strdonglevid,
            string strdonglepid,
            string strheadsetblvid,
            string strheadsetblpid,
            string strdongleblvid,
            string strdongleblpid)
        {
            this.strVID = strVID;
            this.strPID = strPID;
            this.strDeviceName = strDeviceName;
            this.strProductName = strProductName;
            this.fFinished = false;
            this.fFailed = false;
            this.devtype = devtype;
            this.fwtype = fwtype;
            this.fOldFirmwareVersion = oldver;
            this.fFirmwareVersion = newver;
            this.strDongleVID = strdonglevid;
            this.strDonglePID = strdonglepid;
            this.strHeadsetBLVID = strheadsetblvid;
            this.strheadsetBLPID = strheadsetblpid;
            this.strDongleBLVID = strdongleblvid;
            this.strDongleBLPID = strdongleblpid;
        }
        public string GetVID()
        {
            return strVID;
        }

        public string GetPID()
        {
            return strPID;
        }
        public string GetHeadsetBLVID()
        {
            return strHeadsetBLVID;
        }
        public string GetHeadsetBLPID()
        {
            return strheadsetBLPID;
        }
        public string GetDongleVID()
        {
            return strDongleVID;
        }
        public string GetDonglePID()
        {
            return strDonglePID;
        }
        public string GetDongleBLVID()
        {
            return strDongleBLVID;
        }
        public string GetDongleBLPID()
        {
            return strDongleBLPID;
        }
        public string GetDeviceName()
        {
            return strDeviceName;
        }

        public string GetProductName()
        {
            return strProductName;
        }

        public UInt16 GetFirmwareVersion()
        {
            return fFirmwareVersion;
        }

        public UInt16 GetOldFirmwareVersion()
        {
            return fOldFirmwareVersion;
        }
        public UInt16 GetCurFirmwareVersion()
        {
            return fCurFirmwareVersion;
        }

        public bool IsUpdateFinished()
        {
            return fFinished;
        }

        public bool IsUpdateFailed()
        {
            return fFailed;
        }

        /// <summary>
        /// Reads the same flag as GetSameVersion.
        /// </summary>
        public bool IsSameVersion()
        {
            return bSameVersion;
        }

        public void SetUpdateFirmwareVersion(UInt16 fVer)
        {
            this.fFirmwareVersion = fVer;
        }

        public void SetOldFirmwareVersion(UInt16 fVer)
        {
            this.fOldFirmwareVersion = fVer;
        }
        public void SetCurFirmwareVersion(UInt16 fVer)
        {
            this.fCurFirmwareVersion = fVer;
        }
        public void SetOldDongleFirmwareVersion(UInt16 fVer)
        {
            this.fOldDongleFirmwareVersion = fVer;
        }
        public void SetCurDongleFirmwareVersion(UInt16 fVer)
        {
            this.fCurDongleFirmwareVersion = fVer;
        }
        public UInt16 GetCurDongleFirmwareVersion()
        {
            return fCurDongleFirmwareVersion;
        }
        public void SetUpdateFinished(bool fFinished)
        {
            this.fFinished = fFinished;
        }

        public void SetUpdateFailed(bool fFailed)
        {
            this.fFailed = fFailed;
        }
        public void SetSameVersion(bool bSame)
        {
            this.bSameVersion = bSame;
        }

        public bool GetSameVersion()
        {
            return bSameVersion;
        }

        public void SetDongleSameVersion(bool bSame)
        {
            this.bDongleSameVersion = bSame;
        }

        public bool GetDongleSameVersion()
        {
            return bDongleSameVersion;
        }

        /// <summary>
        /// Replaces the PID given at construction; later GetPID calls return the new value.
        /// </summary>
        public void SetDevPID(string pid)
        {
            this.strPID = pid;
        }
        public void SetProductName(string productname)
        {
            this.strProductName = productname;
        }

        public string GetDevType()
        {
            return devtype;
        }

        public string GetFWType()
        {
            return fwtype;
        }

        /// <summary>
        /// Counts without any upper bound; each call adds one to the public dongle counter.
        /// </summary>
        public void AddDongleRetry()
        {
            dongleupdateretry++;
            return;
        }

        public int Getdongleretry()
        {
            return dongleupdateretry;
        }

        public void ClearDongleRetry()
        {
            dongleupdateretry = 0;
            return;
        }

        public void AddHeadsetRetry()
        {
            headsetupdateretry++;
            return;
        }

        public int Getheadsetretry()
        {
            return headsetupdateretry;
        }

        /// <summary>
        /// Resets only the headset counter; the dongle and pair counters are left unchanged.
        /// </summary>
        public void ClearHeadsetRetry()
        {
            headsetupdateretry = 0;
            return;
        }

        /// <summary>
        /// Counts pairing attempts without any upper bound.
        /// </summary>
        public void AddPairRetry()
        {
            pairretry++;
            return;
        }

        public int GetPairretry()
        {
            return pairretry;
        }
    }

}

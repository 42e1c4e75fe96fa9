using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using CustomProgressBar;

namespace CustomerFirmwareUpdater
{
    /// <summary>
    /// The first window. It initialises the device library when shown, says which devices it
    /// found, and runs the update from its Update button, showing each step and its progress.
    /// Closing it with its close button ends the program.
    /// </summary>
    internal class frmDeviceUpdaterStep1 : Form
    {
        private Label labelHeader;
        private PictureBox pictureProduct;
        private Label labelStatus;
        private FlatProgressBar progressBar;
        private MyButton buttonUpdate;
        private MyButton buttonClose;

        private StateHandler stateHandler;
        private bool dongleFound;
        private bool headsetFound;
        /// <summary>
        /// Set from the Update button until the update fails, so that a device arriving meanwhile
        /// does not offer Update again.
        /// </summary>
        private bool updating;
        /// <summary>
        /// Client coordinates of the last mouse-down, from which MouseMove drags the window.
        /// </summary>
        private Point lastPoint;

        private void InitializeComponent()
        {
            this.labelHeader = new System.Windows.Forms.Label();
            this.pictureProduct = new System.Windows.Forms.PictureBox();
            this.labelStatus = new System.Windows.Forms.Label();
            this.progressBar = new CustomProgressBar.FlatProgressBar();
            this.buttonUpdate = new CustomerFirmwareUpdater.MyButton();
            this.buttonClose = new CustomerFirmwareUpdater.MyButton();
            this.SuspendLayout();
            // 
            // labelHeader
            // 
            this.labelHeader.BackColor = System.Drawing.Color.Transparent;
            this.labelHeader.Location = new System.Drawing.Point(20, 16);
            this.labelHeader.Name = "labelHeader";
            this.labelHeader.Size = new System.Drawing.Size(440, 28);
            this.labelHeader.MouseDown += new System.Windows.Forms.MouseEventHandler(this.frmDeviceUpdaterStep1_MouseDown);
            this.labelHeader.MouseMove += new System.Windows.Forms.MouseEventHandler(this.frmDeviceUpdaterStep1_MouseMove);
            // 
            // pictureProduct
            // 
            this.pictureProduct.BackColor = System.Drawing.Color.Transparent;
            this.pictureProduct.Location = new System.Drawing.Point(20, 56);
            this.pictureProduct.Name = "pictureProduct";
            this.pictureProduct.Size = new System.Drawing.Size(96, 96);
            this.pictureProduct.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            // 
            // labelStatus
            // 
            this.labelStatus.BackColor = System.Drawing.Color.Transparent;
            this.labelStatus.Location = new System.Drawing.Point(20, 170);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new System.Drawing.Size(440, 24);
            // 
            // progressBar
            // 
            this.progressBar.BackColor = System.Drawing.Color.Gainsboro;
            this.progressBar.ForeColor = System.Drawing.Color.SteelBlue;
            this.progressBar.Location = new System.Drawing.Point(20, 204);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(440, 16);
            // 
            // buttonUpdate
            // 
            this.buttonUpdate.BackgroundImage = global::CustomerFirmwareUpdater.Properties.Resources.button_close_normal;
            this.buttonUpdate.Cursor = System.Windows.Forms.Cursors.Hand;
            this.buttonUpdate.EnabledSet = false;
            this.buttonUpdate.FlatAppearance.BorderSize = 0;
            this.buttonUpdate.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonUpdate.Location = new System.Drawing.Point(248, 250);
            this.buttonUpdate.Name = "buttonUpdate";
            this.buttonUpdate.Size = new System.Drawing.Size(96, 32);
            this.buttonUpdate.TabStop = false;
            this.buttonUpdate.Text = "Update";
            this.buttonUpdate.UseVisualStyleBackColor = false;
            this.buttonUpdate.Click += new System.EventHandler(this.buttonUpdate_Click);
            // 
            // buttonClose
            // 
            this.buttonClose.BackgroundImage = global::CustomerFirmwareUpdater.Properties.Resources.button_close_normal;
            this.buttonClose.Cursor = System.Windows.Forms.Cursors.Hand;
            this.buttonClose.EnabledSet = true;
            this.buttonClose.FlatAppearance.BorderSize = 0;
            this.buttonClose.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonClose.Location = new System.Drawing.Point(364, 250);
            this.buttonClose.Name = "buttonClose";
            this.buttonClose.Size = new System.Drawing.Size(96, 32);
            this.buttonClose.TabStop = false;
            this.buttonClose.Text = "Close";
            this.buttonClose.UseVisualStyleBackColor = false;
            this.buttonClose.Click += new System.EventHandler(this.buttonClose_Click);
            // 
            // frmDeviceUpdaterStep1
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.BackColor = System.Drawing.SystemColors.ControlDarkDark;
            this.BackgroundImage = global::CustomerFirmwareUpdater.Properties.Resources.PSD_08;
            this.ClientSize = new System.Drawing.Size(480, 300);
            this.Controls.Add(this.labelHeader);
            this.Controls.Add(this.pictureProduct);
            this.Controls.Add(this.labelStatus);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.buttonUpdate);
            this.Controls.Add(this.buttonClose);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.Name = "frmDeviceUpdaterStep1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Shown += new System.EventHandler(this.frmDeviceUpdaterStep1_Shown);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.frmDeviceUpdaterStep1_MouseDown);
            this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.frmDeviceUpdaterStep1_MouseMove);
            this.ResumeLayout(false);
        }

        public frmDeviceUpdaterStep1(string productName, Image image, ref DeviceUpdater deviceUpdater, ref StateHandler stateHandler, ref DeviceListener deviceListener)
        {
            InitializeComponent();
            Text = string.Format("Ixtelin {0} Device Updater", productName);
            labelHeader.Text = Text;
            pictureProduct.Image = image;
            this.stateHandler = stateHandler;
            // The window's handlers come first, so that each step is shown before DeviceUpdater
            // runs it.
            stateHandler.RaiseUpdaterEvent += new EventHandler<UpdaterEvent>(HandleUpdaterEvent);
            stateHandler.RaiseStateEvent += new EventHandler<StateEvent>(HandleStateEvent);
            deviceUpdater.SubscribeEvents(ref deviceListener);
        }

        /// <summary>
        /// Runs one step of the flow on a background thread, so that the window keeps painting
        /// and a closed window does not keep the process alive.
        /// </summary>
        private void RunInBackground(ThreadStart work)
        {
            Thread worker = new Thread(work);
            worker.IsBackground = true;
            worker.Start();
        }

        /// <summary>
        /// Changes the window from whichever thread raised the event, while the window is open.
        /// </summary>
        private void OnWindow(MethodInvoker change)
        {
            if (IsHandleCreated)
                BeginInvoke(change);
        }

        private void ShowStatus(string text)
        {
            OnWindow(delegate { labelStatus.Text = text; });
        }

        private void frmDeviceUpdaterStep1_Shown(object sender, EventArgs e)
        {
            labelStatus.Text = "Looking for the dongle and the headset...";
            RunInBackground(delegate { stateHandler.DoEvent(eEvent.EVENT_INIT_DLL); });
        }

        private void HandleUpdaterEvent(object sender, UpdaterEvent evt)
        {
            switch (evt.Get())
            {
                case eEvent.EVENT_DONGLE_CONNECT:
                    dongleFound = true;
                    ShowDevicesFound();
                    break;

                case eEvent.EVENT_HEADSET_CONNECT:
                    headsetFound = true;
                    ShowDevicesFound();
                    break;

                case eEvent.EVENT_WAITING_DEVCONNECT:
                    ShowStatus("Waiting for the dongle and the headset to be plugged in...");
                    break;

                case eEvent.EVENT_INITDLL_END:
                    ShowStatus("hostapi_vmi.dll lost or broken");
                    break;

                case eEvent.EVENT_UPDATE_PROGRESS:
                    byte progress = DeviceUpdater.Progress;
                    OnWindow(delegate { progressBar.Value = progress; });
                    break;

                case eEvent.EVENT_UPDATE_END:
                    Finish();
                    break;
            }
        }

        private void ShowDevicesFound()
        {
            if (updating)
                return;
            string found = dongleFound && headsetFound ? "Dongle and headset found." : dongleFound ? "Dongle found." : "Headset found.";
            OnWindow(delegate
            {
                labelStatus.Text = found + " Press Update to start.";
                buttonUpdate.EnabledSet = true;
            });
        }

        /// <summary>
        /// Starts what the version check found to be needed, shows each step, and tries a failed
        /// part again.
        /// </summary>
        private void HandleStateEvent(object sender, StateEvent e)
        {
            UpdateInfo info = Common.updateInfo;
            switch (e.Get())
            {
                case eState.STATE_GETFWVER_END:
                    // A check of this round that failed has ended the round already, and a closed
                    // window ends it too.
                    if (info.IsUpdateFailed() || Common.fExiting)
                        break;
                    if (!info.GetDongleSameVersion())
                        stateHandler.DoEvent(eEvent.EVENT_PROCESSFW_START);
                    else if (!info.GetSameVersion())
                        stateHandler.DoEvent(eEvent.EVENT_PROCESSHEADSETFW_START);
                    else
                        Finish();
                    break;

                case eState.STATE_PROCESSING_DATA:
                    ShowStatus("Updating the dongle...");
                    break;

                case eState.STATE_VERIFY_DATA:
                    ShowStatus("Verifying the dongle...");
                    break;

                case eState.STATE_PROCESSINGHEADSET_DATA:
                    ShowStatus("Updating the headset...");
                    break;

                case eState.STATE_VERIFYHEADSET_DATA:
                    ShowStatus("Verifying the headset...");
                    break;

                case eState.STATE_CHECKVER_PAIRDEV:
                    ShowStatus("Pairing the headset with the dongle...");
                    break;

                case eState.STATE_CHECKVER_PAIRDEVEND:
                    stateHandler.DoState(eState.STATE_PAIRING_DEV);
                    break;

                case eState.STATE_PROCESSINGDATA_FAIL:
                case eState.STATE_DOWNLOADING_FAIL:
                case eState.STATE_VERIFY_FAIL:
                    info.AddDongleRetry();
                    Retry(info.Getdongleretry(), delegate { stateHandler.DoEvent(eEvent.EVENT_PROCESSFW_START); });
                    break;

                case eState.STATE_PROCESSINGHEADSETDATA_FAIL:
                case eState.STATE_DOWNLOADINGHEADSET_FAIL:
                case eState.STATE_VERIFYHEADSET_FAIL:
                    info.AddHeadsetRetry();
                    Retry(info.Getheadsetretry(), delegate { stateHandler.DoEvent(eEvent.EVENT_PROCESSHEADSETFW_START); });
                    break;

                case eState.STATE_PAIRING_FAIL:
                    info.AddPairRetry();
                    Retry(info.GetPairretry(), delegate { stateHandler.DoState(eState.STATE_PAIRING_DEV); });
                    break;

                case eState.STATE_GETFWVER_FAIL:
                    stateHandler.DoState(eState.STATE_FAILED);
                    ShowStatus("The firmware version could not be read: the update failed.");
                    break;

                case eState.STATE_FAILED:
                    info.SetUpdateFailed(true);
                    updating = false;
                    OnWindow(delegate
                    {
                        labelStatus.Text = "The update failed. Press Update to try again.";
                        buttonUpdate.EnabledSet = true;
                    });
                    break;
            }
        }

        /// <summary>
        /// Starts a failed part again until it has had UpdateInfo.RETRY_TIMES attempts in all.
        /// </summary>
        private void Retry(int retries, MethodInvoker again)
        {
            if (retries < UpdateInfo.RETRY_TIMES)
                again();
            else
                stateHandler.DoState(eState.STATE_FAILED);
        }

        /// <summary>
        /// Closes the window, so that appContextDevice opens the END window where it was.
        /// </summary>
        private void Finish()
        {
            Common.updateInfo.SetUpdateFinished(true);
            OnWindow(Close);
        }

        private void buttonUpdate_Click(object sender, EventArgs e)
        {
            updating = true;
            buttonUpdate.EnabledSet = false;
            progressBar.Value = 0;
            labelStatus.Text = "Checking the firmware versions...";
            Common.updateInfo.ClearDongleRetry();
            Common.updateInfo.ClearHeadsetRetry();
            Common.updateInfo.SetUpdateFailed(false);
            RunInBackground(delegate { stateHandler.DoEvent(eEvent.EVENT_VERSION_CURRENT); });
        }

        private void buttonClose_Click(object sender, EventArgs e)
        {
            // Both flags are set before Close(): appContextDevice then opens no END window, and a
            // running version check stops its retries.
            Common.IsExiting = true;
            Common.fExiting = true;
            Close();
            Application.ExitThread();
        }

        private void frmDeviceUpdaterStep1_MouseDown(object sender, MouseEventArgs e)
        {
            lastPoint = e.Location;
        }

        private void frmDeviceUpdaterStep1_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                Location += new Size(e.X - lastPoint.X, e.Y - lastPoint.Y);
            }
        }
    }
}

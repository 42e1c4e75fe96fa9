using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace CustomerFirmwareUpdater
{
    public class DeviceListenerEvent : EventArgs
    {
        private Common.VidPid vidPid;
        private bool connected;

        public DeviceListenerEvent(Common.VidPid vidPid, bool connected)
        {
            this.vidPid = vidPid;
            this.connected = connected;
        }

        public Common.VidPid GetVidPid()
        {
            return vidPid;
        }

        public bool IsConnected()
        {
            return connected;
        }
    }

    /// <summary>
    /// About once a second asks the device library whether each of the four IDs in
    /// Common.updateInfo (headset, headset bootloader, dongle, dongle bootloader) is present, and
    /// raises one event for each ID that came or went. The first check only records what is
    /// present: those devices are reported by EVENT_INIT_DLL.
    /// </summary>
    internal class DeviceListener
    {
        public event EventHandler<DeviceListenerEvent> RaiseDeviceEvent;

        private readonly Timer timer = new Timer();
        private Dictionary<Common.VidPid, bool> present;

        /// <summary>
        /// The timer ticks on the thread that creates the listener, once its message loop runs.
        /// </summary>
        public DeviceListener()
        {
            timer.Interval = 1000;
            timer.Tick += new EventHandler(timer_Tick);
            timer.Start();
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            UpdateInfo info = Common.updateInfo;
            Common.VidPid[] ids =
            {
                new Common.VidPid(info.GetVID(), info.GetPID()),
                new Common.VidPid(info.GetHeadsetBLVID(), info.GetHeadsetBLPID()),
                new Common.VidPid(info.GetDongleVID(), info.GetDonglePID()),
                new Common.VidPid(info.GetDongleBLVID(), info.GetDongleBLPID())
            };
            Dictionary<Common.VidPid, bool> now = new Dictionary<Common.VidPid, bool>();
            foreach (Common.VidPid id in ids)
            {
                now[id] = appContextDevice.DevExist(id.GetVID(), id.GetPID());
            }
            Dictionary<Common.VidPid, bool> before = present;
            present = now;
            if (before == null)
                return;
            foreach (KeyValuePair<Common.VidPid, bool> id in now)
            {
                if (before[id.Key] != id.Value && RaiseDeviceEvent != null)
                    RaiseDeviceEvent(this, new DeviceListenerEvent(id.Key, id.Value));
            }
        }
    }
}

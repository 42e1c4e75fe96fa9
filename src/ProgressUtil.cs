/*
 * Declares two enums naming the progress states and events of an update run for a dongle and a
 * headset, plus a struct that groups images, fonts, colors and coordinates for a themed window;
 * none of it holds logic.
 */
using System;
using System.Windows.Forms;
using CustomerFirmwareUpdater;

namespace CustomerFirmwareUpdater
{
    /// <summary>
    /// Values are numbered from 0 in declaration order, so inserting a member shifts the value of
    /// every state after it.
    /// </summary>
    public enum eState
    {
        STATE_NULL,
        STATE_NODEVICE_DETECT,
        STATE_GETFWVER_FAIL,
        STATE_GETFWVER_END,
        STATE_DETECTBL_FAIL,
        STATE_PROCESSING_DATA,
        STATE_PROCESSINGDATA_FAIL,
        STATE_DOWNLOADING_DATA,
        STATE_DOWNLOADING_FAIL,
        STATE_VERIFY_DATA,
        STATE_VERIFY_FAIL,
        STATE_PROCESSINGHEADSET_DATA,
        STATE_PROCESSINGHEADSETDATA_FAIL,
        STATE_DOWNLOADINGHEADSET_DATA,
        STATE_DOWNLOADINGHEADSET_FAIL,
        STATE_VERIFYHEADSET_DATA,
        STATE_VERIFYHEADSET_FAIL,
        STATE_CHECKVER_PAIRDEV,
        STATE_CHECKVER_PAIRDEVEND,
        STATE_PAIRING_DEV,
        STATE_PAIRING_FAIL,
        STATE_UPDATE_END,
        STATE_FAILED,
        /// <summary>
        /// STATE_LAST takes STATE_FAILED's value (22), so NUM_STATES continues from it and equals
        /// 23, the number of distinct states.
        /// </summary>
        STATE_LAST = STATE_FAILED,
        NUM_STATES
    }

    /// <summary>
    /// EVENT_NULL is 0, so default(eEvent) and an uninitialized eEvent field are EVENT_NULL.
    /// </summary>
    public enum eEvent
    {
        EVENT_NULL,
        EVENT_INIT_DLL,
        EVENT_INITDLL_END,
        EVENT_WAITING_DEVCONNECT,
        EVENT_HEADSET_CONNECT,
        EVENT_HEADSET_REMOVED,
        EVENT_DONGLE_CONNECT,
        EVENT_DONGLE_REMOVED,
        EVENT_UPDATE_START,
        EVENT_VERSION_CURRENT,
        EVENT_PROCESSFW_START,
        EVENT_PROGRAMFW_START,
        EVENT_VERIFYFW_START,
        EVENT_PROCESSHEADSETFW_START,
        EVENT_PROGRAMHEADSETFW_START,
        EVENT_VERIFYHEADSETFW_START,
        EVENT_PAIRING_START,
        EVENT_UPDATE_PROGRESS,
        EVENT_UPDATE_END
    }

    /// <summary>
    /// As a value type, assigning a Theme copies its fields, but the Image and Font fields are
    /// references, so copies share the same objects. A default Theme has null images and fonts,
    /// false flags, Color.Empty colors and zero coordinates.
    /// </summary>
    public struct Theme
    {
        public bool UseDefaultTheme;
        private System.Drawing.Image _productImage;
        public System.Drawing.Image ProductImage;

        public System.Drawing.Image Background;
        public System.Drawing.Image ButtonImage;
        public System.Drawing.Image CloseButtonImage;
        public System.Drawing.Image UsbImage;
        public System.Drawing.Font DefaultFont;
        public System.Drawing.Font CustomFont;
        public bool UseCustomFontAlways;
        public System.Drawing.Color ProgressBarColor;
        public System.Drawing.Color ProgressBorderColor;
        public System.Drawing.Color ProgressBackColor;
        public System.Drawing.Color ButtonForeColor;
        public System.Drawing.Color HeaderForeColor;
        public System.Boolean TrimBorders;
        public int CloseButtonLocationX;
        public int CloseButtonLocationY;
        public int UpdateButtonLocationX;
        public int UpdateButtonLocationY;
        public int HeaderX;
        public int HeaderY;

    }
}

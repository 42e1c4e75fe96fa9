using System;
using System.Windows.Forms;

namespace CustomerFirmwareUpdater
{
    /// <summary>
    /// A button that, with EnabledSet false, keeps its art but ignores clicks, where a disabled
    /// Button would be drawn grey.
    /// </summary>
    public class MyButton : Button
    {
        private bool enabledSet = true;

        public bool EnabledSet
        {
            get
            {
                return enabledSet;
            }
            set
            {
                enabledSet = value;
            }
        }

        protected override void OnClick(EventArgs e)
        {
            if (enabledSet)
                base.OnClick(e);
        }
    }
}
